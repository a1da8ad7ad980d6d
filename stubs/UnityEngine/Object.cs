// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject): identity, destroyed-equals-null, components, activation and Instantiate.
// Not the engine: no native side, one scene, objects live until destroyed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public class Object
    {
        static int _nextId;
        int _id = ++_nextId;
        internal bool _destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        static bool Alive(Object o) => (object)o != null && !o._destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Takes effect at the end of the frame, or once the delay has passed.</summary>
        public static void Destroy(Object obj, float t = 0f) { if (Alive(obj)) Engine.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) Engine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Unity's DontDestroyOnLoad only works on root GameObjects and warns for others. This
            // stub sets the flag on a child object as well.
            if (go != null) go._persistent = true;
        }
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.Objects.ToArray())
            {
                if (go.transform.root.gameObject._prefab || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go._components) if (c is T t && !c._destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        /// <summary>Copies a GameObject hierarchy (or a component's) with its components and
        /// their fields; references inside the copied hierarchy point at the copies.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Any other kind of Object, such as a Material or a ScriptableObject, also ends up
            // here and throws. Unity would return a copy of it.
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CloneTree(source, null, map);
            copy.name = source.name + "(Clone)";
            foreach (Object o in map.Values.ToArray())
                if (o is Component c && !(c is Transform)) Remap(c, map);
            Engine.Activate(copy, false);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            dst._activeSelf = src._activeSelf;
            map[src] = dst; map[src.transform] = dst.transform;
            Transform t = dst.transform;
            t._parent = parent; parent?._children.Add(t);
            t.localPosition = src.transform.localPosition; t.localRotation = src.transform.localRotation; t.localScale = src.transform.localScale;
            foreach (Component c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                // MemberwiseClone copies every field, including private and non-serialized ones,
                // and the clone shares any list or other reference object with the original. Unity
                // copies only serialized fields and gives the clone its own copies of them.
                var clone = (Component)c.MemberwiseClone();
                clone._id = ++_nextId; clone._destroyed = false; clone.gameObject = dst;
                if (clone is MonoBehaviour mb) { mb._awoken = false; mb._started = false; }
                clone.OnCloned();
                dst._components.Add(clone); map[c] = clone;
            }
            foreach (Transform child in src.transform._children.ToArray()) CloneTree(child.gameObject, t, map);
            return dst;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type type = c.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "<gameObject>k__BackingField") continue;
                    object value = f.GetValue(c);
                    // Only single references and plain arrays are remapped. A List of objects
                    // keeps pointing at the originals, while Unity also remaps references inside
                    // serialized lists.
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                    else if (value is Object[] array && f.FieldType.GetElementType() is Type element)
                    {
                        var copy = Array.CreateInstance(element, array.Length);
                        for (int i = 0; i < array.Length; i++)
                            copy.SetValue(array[i] != null && map.TryGetValue(array[i], out Object m) ? m : array[i], i);
                        f.SetValue(c, copy);
                    }
                }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true, _persistent, _prefab;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
            Engine.Objects.Add(this);
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && !_prefab &&
            (transform._parent == null || transform._parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = Engine.Subtree(this).Select(g => (g, g.activeInHierarchy)).ToList();
            _activeSelf = value;
            foreach (var (g, was) in before) Engine.NotifyActivation(g, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            _components.Add(c);
            c.OnAdded();
            if (c is MonoBehaviour mb && activeInHierarchy) Engine.Wake(mb);
            return c;
        }

        public T GetComponent<T>() => Live().OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Engine.Subtree(this).Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Live().OfType<T>()).ToArray();
        /// <summary>
        /// This walk looks at every ancestor, active or not, starting with this object. Unity's
        /// GetComponentInParent skips inactive objects unless it is asked to include them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t._parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        IEnumerable<Component> Live() => _components.Where(c => !c._destroyed);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<MeshCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        /// <summary>Stand-in hooks: after AddComponent, and on a copy made by Instantiate.</summary>
        internal virtual void OnAdded() { }
        internal virtual void OnCloned() { }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                bool wasActive = isActiveAndEnabled;
                _enabled = value;
                if (this is MonoBehaviour mb && wasActive != isActiveAndEnabled)
                    Engine.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started;
    }
}
