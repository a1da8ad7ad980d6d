// Stand-in for UnityEngine.Rendering (render pipeline events, volumes) and HDRP's volume
// components and camera data. Nothing is rendered: volumes keep their parameters to be read back.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        internal static void RaiseBeginCameraRendering(Camera camera) => beginCameraRendering?.Invoke(new ScriptableRenderContext(), camera);
    }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public VolumeParameter(T value = default, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public virtual void Override(T x) { overrideState = true; value = x; }
    }

    public class ClampedFloatParameter : VolumeParameter<float>
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        /// <summary>
        /// Only Override clamps here. Assigning value directly stores it as given, while Unity's
        /// clamped parameters also clamp in the value setter.
        /// </summary>
        public override void Override(float x) => base.Override(Mathf.Clamp(x, min, max));
    }

    public class MinFloatParameter : VolumeParameter<float>
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        /// <summary>
        /// As with the clamped parameter, a direct value assignment skips this floor, unlike in
        /// Unity.
        /// </summary>
        public override void Override(float x) => base.Override(Mathf.Max(x, min));
    }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Exists(c => c is T)) throw new InvalidOperationException("Component already exists in the volume");
            // The overrides argument is ignored, so parameters keep their own overrideState. Unity
            // sets every parameter of the new component to that argument.
            T component = CreateInstance<T>();
            components.Add(component);
            return component;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum DepthOfFieldMode { Off = 0, UsePhysicalCamera = 1, Manual = 2 }

    public class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode>
    {
        public DepthOfFieldModeParameter(DepthOfFieldMode value) : base(value) { }
    }

    /// <summary>A quality level, or a custom setting when the override flag is set.</summary>
    public class ScalableSettingLevelParameter : VolumeParameter<int>
    {
        public bool useOverride;
        public ScalableSettingLevelParameter(int level) : base(level) { }
        public (int level, bool useOverride) levelAndOverride
        {
            get => (value, useOverride);
            set { this.value = value.level; useOverride = value.useOverride; }
        }
    }

    public class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter focusMode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public MinFloatParameter nearFocusStart = new MinFloatParameter(0f, 0f);
        public MinFloatParameter nearFocusEnd = new MinFloatParameter(4f, 0f);
        public MinFloatParameter farFocusStart = new MinFloatParameter(10f, 0f);
        public MinFloatParameter farFocusEnd = new MinFloatParameter(20f, 0f);
        public ScalableSettingLevelParameter quality = new ScalableSettingLevelParameter(1);
    }

    public class ChannelMixer : VolumeComponent
    {
        public ClampedFloatParameter redOutRedIn = new ClampedFloatParameter(100f, -200f, 200f);
        public ClampedFloatParameter greenOutGreenIn = new ClampedFloatParameter(100f, -200f, 200f);
        public ClampedFloatParameter blueOutBlueIn = new ClampedFloatParameter(100f, -200f, 200f);
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public LayerMask volumeLayerMask = 1;
    }
}
