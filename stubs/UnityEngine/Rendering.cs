// Stand-in for Unity's rendering objects. No renderer: shaders, materials, textures, meshes,
// renderers, lines, particles, cameras and animators keep their state so it can be read back.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static Shader _hdrpUnlit;
        internal readonly HashSet<string> Properties = new HashSet<string>();
        /// <summary>Only HDRP's unlit shader is in this build; any other name finds nothing.</summary>
        public static Shader Find(string name)
        {
            if (name != "HDRP/Unlit") return null;
            if (_hdrpUnlit == null)
            {
                _hdrpUnlit = new Shader { name = name };
                foreach (string p in new[] { "_UnlitColor", "_UnlitColorMap", "_SurfaceType", "_BlendMode", "_SrcBlend", "_DstBlend",
                    "_AlphaSrcBlend", "_AlphaDstBlend", "_ZWrite", "_AlphaCutoffEnable" }) _hdrpUnlit.Properties.Add(p);
            }
            return _hdrpUnlit;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string property) => shader != null && shader.Properties.Contains(property);
        public void SetColor(string property, Color value) => _colors[property] = value;
        public void SetTexture(string property, Texture value) => _textures[property] = value;
        public void SetFloat(string property, float value) => _floats[property] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        static Texture2D _white;
        internal Color32[] Pixels;
        public TextureFormat format;
        public bool isReadable = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            Pixels = new Color32[width * height];
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4) { name = "UnityWhite" };
                for (int i = 0; i < _white.Pixels.Length; i++) _white.Pixels[i] = new Color32(255, 255, 255, 255);
                return _white;
            }
        }
        public void SetPixel(int x, int y, Color color) => Pixels[y * width + x] = color;
        public void SetPixels(Color[] colors) { for (int i = 0; i < Pixels.Length && i < colors.Length; i++) Pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Nothing reads isReadable here, so SetPixel and SetPixels keep working afterwards. Unity
        /// releases the CPU copy and throws on them.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        internal void Load(int w, int h, Color32[] pixels) { width = w; height = h; Pixels = pixels; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPG bytes into the texture, resizing it; false when the bytes
        /// are no image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var pixels = new Color32[image.Width * image.Height];
            // Unity's rows run bottom-up; the decoder's run top-down.
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            // Any image kind the stb decoder reads succeeds here, while Unity's LoadImage takes
            // only PNG and JPG. The format field also stays as it was, where Unity sets it from
            // the image.
            tex.Load(image.Width, image.Height, pixels);
            if (markNonReadable) tex.isReadable = false;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// These plain fields share their arrays with the caller, so editing an element edits the
        /// mesh. Unity's vertices, normals, uv and triangles properties hand out and take copies.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        /// <summary>Each vertex normal is the normalised sum of its triangles' face normals.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 n = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                sums[a] += n; sums[b] += n; sums[c] += n;
            }
            normals = sums.Select(n => n.normalized).ToArray();
        }
        /// <summary>The stand-in keeps no bounds: nothing reads them.</summary>
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Transform[] bones = new Transform[0]; }

    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1 }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[2];
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public bool useWorldSpace = true;
        public LineAlignment alignment;
        public int numCapVertices, numCornerVertices;
        public LineTextureMode textureMode;
        public Gradient colorGradient = new Gradient();
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
        internal override void OnCloned() => _positions = (Vector3[])_positions.Clone();
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        /// <summary>
        /// The arrays are stored as given rather than copied as Unity's Gradient does, and Unity's
        /// limit of eight keys is not enforced.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale = 2f, velocityScale;
    }

    public class ParticleSystem : Component
    {
        bool _playOnAwake = true, _loop = true, _emission = true, _shape = true, _playing;
        ParticleSystemSimulationSpace _space;
        int _maxParticles = 1000;
        float _gravity;
        List<(EmitParams p, float until)> _alive = new List<(EmitParams, float)>();
        /// <summary>Stand-in only: how many particles Emit has emitted in all.</summary>
        public int EmittedCount { get; private set; }

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public float startSize, startLifetime;
            public Color32 startColor;
        }
        public struct MainModule
        {
            readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public bool playOnAwake { get => _s._playOnAwake; set => _s._playOnAwake = value; }
            public bool loop { get => _s._loop; set => _s._loop = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._space; set => _s._space = value; }
            public int maxParticles { get => _s._maxParticles; set => _s._maxParticles = value; }
            public float gravityModifier { get => _s._gravity; set => _s._gravity = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._emission; set => _s._emission = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._shape; set => _s._shape = value; }
        }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public bool isPlaying => _playing;
        public int particleCount { get { _alive.RemoveAll(a => a.until <= Time.time); return _alive.Count; } }

        /// <summary>
        /// Play only sets the flag and nothing emits over time, so particles appear only through
        /// Emit. A playing Unity system emits by its emission settings.
        /// </summary>
        public void Play() => _playing = true;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            _playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _alive.Clear();
        }
        /// <summary>Emits up to maxParticles alive; each lives for its start lifetime.</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && particleCount < _maxParticles; i++)
            {
                _alive.Add((emitParams, Time.time + emitParams.startLifetime));
                EmittedCount++;
            }
        }
        internal override void OnAdded() { if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>(); }
        internal override void OnCloned() => _alive = new List<(EmitParams, float)>();
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
    }

    public enum HumanBodyBones { Hips = 0, Spine = 7, Chest = 8, Neck = 9, Head = 10 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        /// <summary>The controller's parameters; the stand-in's owner sets them.</summary>
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        /// <summary>The stand-in's animators carry no humanoid avatar, so there are no
        /// humanoid bones.</summary>
        public bool isHuman => false;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        public void SetBool(string name, bool value)
        {
            if (parameters.Any(p => p.name == name && p.type == AnimatorControllerParameterType.Bool)) _bools[name] = value;
        }
        public bool GetBool(string name) => _bools.TryGetValue(name, out bool v) && v;
    }
}
