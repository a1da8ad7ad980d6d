// Stand-in for Unity's physics queries: colliders (box, sphere, mesh), layers and raycasts
// against the enabled colliders of active objects. No simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct LayerMask
    {
        /// <summary>
        /// The layer names are fixed here. Unity reads them from the project's layer settings, so
        /// any layer missing from this table gives -1 or an empty name.
        /// </summary>
        static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            [0] = "Default", [1] = "TransparentFX", [2] = "Ignore Raycast", [4] = "Water", [5] = "UI",
            [6] = "Props", [22] = "ScanNode",
        };
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        public static int NameToLayer(string layerName)
        {
            foreach (var pair in Names) if (pair.Value == layerName) return pair.Key;
            return -1;
        }
        public static string LayerToName(int layer) => Names.TryGetValue(layer, out string name) ? name : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames) { int layer = NameToLayer(name); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        /// <summary>
        /// This stub always returns the collider's own transform. Unity returns the transform of
        /// the attached Rigidbody when there is one.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Rigidbody : Component { }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>Entry distance along a unit ray, or false when the ray misses or starts inside.</summary>
        internal abstract bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            // In the box's scaled local space the ray keeps the same parameter, so t is metres.
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformVector(direction);
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z };
            float[] min = { center.x - size.x / 2, center.y - size.y / 2, center.z - size.z / 2 };
            float[] max = { center.x + size.x / 2, center.y + size.y / 2, center.z + size.z / 2 };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int axis = -1; float sign = 0;
            distance = 0; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-12f)
                {
                    if (oo[i] < min[i] || oo[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - oo[i]) / dd[i], t2 = (max[i] - oo[i]) / dd[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter) { enter = near; axis = i; sign = dd[i] > 0 ? -1 : 1; }
                exit = Math.Min(exit, far);
            }
            if (axis < 0 || enter > exit || enter < 0) return false;
            var local = new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0);
            Vector3 s = transform.lossyScale;
            normal = (transform.rotation * new Vector3(local.x / s.x, local.y / s.y, local.z / s.z)).normalized;
            distance = enter;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = .5f;

        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            Vector3 s = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 c = transform.TransformPoint(center), m = origin - c;
            float b = Vector3.Dot(m, direction), q = m.sqrMagnitude - r * r, disc = b * b - q;
            distance = 0; normal = Vector3.zero;
            if (q <= 0 || b > 0 || disc < 0) return false;
            distance = -b - (float)Math.Sqrt(disc);
            normal = (origin + direction * distance - c).normalized;
            return true;
        }
    }

    /// <summary>Mesh colliders are not traced by the stand-in; every caller removes them.</summary>
    public class MeshCollider : Collider
    {
        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            distance = 0; normal = Vector3.zero;
            return false;
        }
    }

    public static class Physics
    {
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0) return hits;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                if (c.Raycast(origin, dir, out float distance, out Vector3 normal) && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = distance, normal = normal, point = origin + dir * distance });
            }
            // Hits come back sorted nearest first. Unity gives RaycastAll and RaycastNonAlloc
            // results in no set order.
            return hits.OrderBy(h => h.distance).ToList();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
    }
}
