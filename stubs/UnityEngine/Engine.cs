// Stand-in for Unity's player loop and frame services (Time, Debug, Screen, Event, GUI, Input).
// Engine is the stand-in's own entry point: one Frame() call advances one frame in Unity's order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<(Object obj, float at)> Pending = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Time, Start, Update, LateUpdate, camera rendering, OnGUI (Layout, then
        /// Repaint), then the destroys that are due.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour mb in Running())
                if (!mb._started) { mb._started = true; Call(mb, "Start"); }
            foreach (MonoBehaviour mb in Running()) if (mb._started) Call(mb, "Update");
            foreach (MonoBehaviour mb in Running()) if (mb._started) Call(mb, "LateUpdate");
            foreach (Camera cam in Object.FindObjectsOfType<Camera>())
                if (cam.isActiveAndEnabled) RenderPipelineManager.RaiseBeginCameraRendering(cam);
            GUI.Drawn.Clear();
            foreach (EventType type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = type };
                // Only Layout and Repaint are sent. Unity also calls OnGUI once for each input
                // event, such as a key or mouse press.
                foreach (MonoBehaviour mb in Running()) if (mb._started) Call(mb, "OnGUI");
            }
            Event.current = null;
            // Destroys with no delay wait until here, after OnGUI. Unity carries them out after
            // the Update loop and before rendering.
            foreach (var entry in Pending.ToArray())
                if (entry.at <= Time.time) { Pending.Remove(entry); DestroyNow(entry.obj); }
        }

        static IEnumerable<MonoBehaviour> Running() =>
            Objects.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g._components.OfType<MonoBehaviour>().ToArray())
                .Where(mb => mb.isActiveAndEnabled).ToArray();

        /// <summary>Calls a message method by name, private ones too; an exception is logged and
        /// the loop goes on, as Unity does.</summary>
        internal static void Call(MonoBehaviour mb, string method)
        {
            Type type = mb.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            if (info == null || mb._destroyed) return;
            // A message method that returns an iterator, such as IEnumerator Start, is invoked but
            // never stepped, so none of its body runs. Unity runs such a Start as a coroutine.
            try { info.Invoke(mb, null); }
            catch (TargetInvocationException ex) { Debug.LogError(ex.InnerException); }
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (!mb._awoken) { mb._awoken = true; Call(mb, "Awake"); }
            if (mb.isActiveAndEnabled) Call(mb, "OnEnable");
        }

        internal static IEnumerable<GameObject> Subtree(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.transform._children.ToArray())
                foreach (GameObject g in Subtree(child.gameObject)) yield return g;
        }

        /// <summary>Runs Awake/OnEnable or OnDisable where a subtree's activity changed.</summary>
        internal static void NotifyActivation(GameObject go, bool wasActive)
        {
            if (go.activeInHierarchy == wasActive) return;
            foreach (MonoBehaviour mb in go._components.OfType<MonoBehaviour>().ToArray())
            {
                if (!mb.enabled) continue;
                if (go.activeInHierarchy) Wake(mb); else Call(mb, "OnDisable");
            }
        }

        internal static void Activate(GameObject root, bool wasActive)
        {
            foreach (GameObject g in Subtree(root).ToArray()) NotifyActivation(g, wasActive);
        }

        internal static void ScheduleDestroy(Object obj, float delay) => Pending.Add((obj, Time.time + Mathf.Max(0f, delay)));

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (GameObject g in Subtree(go).Reverse().ToArray()) DestroyObject(g);
                go.transform._parent?._children.Remove(go.transform);
                go.transform._parent = null;
            }
            else if (obj is Component c && !(c is Transform))
            {
                if (c is MonoBehaviour mb && mb.isActiveAndEnabled) Call(mb, "OnDisable");
                if (c is MonoBehaviour m) Call(m, "OnDestroy");
                c.gameObject._components.Remove(c);
                c._destroyed = true;
            }
            else if (!(obj is Transform)) obj._destroyed = true;
        }

        static void DestroyObject(GameObject g)
        {
            bool active = g.activeInHierarchy;
            foreach (MonoBehaviour mb in g._components.OfType<MonoBehaviour>().ToArray())
            {
                if (active && mb.enabled) Call(mb, "OnDisable");
                Call(mb, "OnDestroy");
            }
            foreach (Component c in g._components) c._destroyed = true;
            g._destroyed = true;
            Objects.Remove(g);
        }

        /// <summary>Destroys every root object not kept by DontDestroyOnLoad, as a single scene
        /// load does.</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject g in Objects.ToArray())
                if (!g._destroyed && g.transform._parent == null && !g._persistent && !g._prefab) DestroyNow(g);
        }
    }

    public static class Time
    {
        static double _time;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            frameCount++; _time += dt;
            // There is no timeScale, so unscaledTime always equals time. In Unity the two differ
            // whenever timeScale is not 1.
            time = unscaledTime = (float)_time; deltaTime = dt;
        }
    }

    /// <summary>Unity's log; printed as BepInEx's console shows the "Unity Log" source.</summary>
    public static class Debug
    {
        /// <summary>
        /// This is fixed to false. Unity returns true in the Editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;
        static void Write(string level, object message) => Console.WriteLine($"[{level,-7}:{"Unity Log",10}] {message}");
        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080. Unity reports the actual size of the window or
        /// screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8 }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
    }

    /// <summary>What GUI drew in a frame's Repaint pass, kept so it can be read back.</summary>
    public sealed class GuiDraw
    {
        public string Kind, Text;
        public Rect Rect;
        public Color Color;
        public Texture Texture;
        public int Depth;
        public override string ToString() => Kind + " " + Rect + (Text != null ? " \"" + Text + "\"" : "") + " color " + Color;
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static int depth;
        /// <summary>Stand-in only: the draws of the last frame.</summary>
        public static readonly List<GuiDraw> Drawn = new List<GuiDraw>();
        static void Record(string kind, Rect rect, string text, Texture texture)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint)
                Drawn.Add(new GuiDraw { Kind = kind, Rect = rect, Text = text, Texture = texture, Color = color, Depth = depth });
        }
        public static void Box(Rect position, string text) => Record("box", position, text, null);
        public static void Label(Rect position, string text) => Record("label", position, text, null);
        public static void DrawTexture(Rect position, Texture image) => Record("texture", position, null, image);
    }

    /// <summary>The legacy input manager; the game reads input through the Input System, so no
    /// button is ever down here.</summary>
    public static class Input
    {
        public static bool GetMouseButton(int button) => false;
    }
}
