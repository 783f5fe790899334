// Stand-in for the Unity engine's Transform, physics queries and navigation mesh
// (UnityEngine.dll, UnityEngine.AI): a real transform hierarchy; raycasts and overlaps
// against box, sphere and capsule colliders (a capsule is treated as its bounding box);
// the navigation mesh is the ground plane y = 0. No physics simulation runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentField;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal Transform() { }

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentField?.children.Remove(this);
            parentField = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = p is null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public Vector3 position
        {
            get => parentField is null ? localPosition : parentField.TransformPoint(localPosition);
            set => localPosition = parentField is null ? value : parentField.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentField is null ? localRotation : parentField.rotation * localRotation;
            set => localRotation = parentField is null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }
        public Vector3 lossyScale => parentField is null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => Divide(Quaternion.Inverse(rotation) * v, lossyScale);
        public Vector3 InverseTransformPoint(Vector3 p) => InverseTransformVector(p - position);
        static Vector3 Divide(Vector3 v, Vector3 s) => new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);

        public bool IsChildOf(Transform t)
        {
            for (var x = this; !(x is null); x = x.parentField) if (x == t) return true;
            return false;
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public int value;
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static implicit operator int(LayerMask m) => m.value;
    }

    public struct Bounds
    {
        public Vector3 center;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
        public Transform transform => collider.transform;
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        public Vector3 center;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// Only the world centre is filled, since this Bounds holds nothing else; Unity's bounds
        /// also give the size and extents of the world box.
        /// </summary>
        public Bounds bounds => new Bounds { center = transform.TransformPoint(center) };

        // Local half extents of the box the queries test against.
        internal virtual Vector3 Half => Vector3.one * 0.5f;

        public Vector3 ClosestPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p) - center;
            var h = Half;
            return transform.TransformPoint(center + new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }

        // Distance along the ray (origin and a unit direction in world space), or -1.
        internal virtual float Hit(Vector3 origin, Vector3 dir)
        {
            var o = transform.InverseTransformPoint(origin) - center;
            var d = transform.InverseTransformVector(dir);
            var h = Half;
            // Because near starts at 0, an origin inside the box gives a hit at distance 0, and
            // the sphere's Hit does the same through c <= 0, whereas Unity's raycasts never report
            // a collider that contains the origin.
            float near = 0f, far = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, hi = i == 0 ? h.x : i == 1 ? h.y : h.z;
                if (Math.Abs(di) < 1e-8f) { if (oi < -hi || oi > hi) return -1f; continue; }
                float a = (-hi - oi) / di, b = (hi - oi) / di;
                if (a > b) (a, b) = (b, a);
                near = Math.Max(near, a);
                far = Math.Min(far, b);
                if (near > far) return -1f;
            }
            return near;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        internal override Vector3 Half => size * 0.5f;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        internal override Vector3 Half => Vector3.one * radius;
        internal override float Hit(Vector3 origin, Vector3 dir)
        {
            var o = transform.InverseTransformPoint(origin) - center;
            var d = transform.InverseTransformVector(dir);
            float a = Vector3.Dot(d, d), b = 2f * Vector3.Dot(o, d), c = Vector3.Dot(o, o) - radius * radius;
            float disc = b * b - 4f * a * c;
            if (disc < 0f) return -1f;
            float t = (-b - (float)Math.Sqrt(disc)) / (2f * a);
            return t >= 0f ? t : c <= 0f ? 0f : -1f;
        }
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Vector3 Half
        {
            get
            {
                float l = Mathf.Max(height / 2f, radius);
                return direction == 0 ? new Vector3(l, radius, radius) : direction == 2 ? new Vector3(radius, radius, l) : new Vector3(radius, l, radius);
            }
        }
    }

    public class Joint : Component { }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public Vector3 velocity, angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }

        public void AddExplosionForce(float force, Vector3 explosionPosition, float radius, float upwardsModifier, ForceMode mode)
        {
            var dir = position - explosionPosition;
            float falloff = radius > 0f ? 1f - Mathf.Clamp01(dir.magnitude / radius) : 1f;
            var push = (dir.normalized + Vector3.up * upwardsModifier).normalized * force * falloff;
            // Unlike Unity, the push goes into velocity at once with no time step, kinematic
            // bodies are moved too, and upwardsModifier tilts the direction upward instead of
            // lowering the apparent explosion point; Force and Impulse both divide by mass.
            velocity += mode == ForceMode.VelocityChange || mode == ForceMode.Acceleration ? push : push / Mathf.Max(0.001f, mass);
        }
    }

    public static class Physics
    {
        internal static readonly List<Collider> Colliders = new List<Collider>();
        public const int DefaultRaycastLayers = ~(1 << 2);

        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q) => Colliders.Where(c =>
            c && c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
            && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Live(layerMask, queryTriggerInteraction).ToList())
            {
                float t = c.Hit(origin, dir);
                if (t >= 0f && t <= maxDistance) hits.Add(new RaycastHit { collider = c, distance = t, point = origin + dir * t });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Live(layerMask, queryTriggerInteraction).Where(c => Vector3.Distance(c.ClosestPoint(position), position) <= radius).ToArray();
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// areaMask is ignored and any point within maxDistance of the plane counts, whereas Unity
        /// samples only the areas the mask names.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
            return Math.Abs(sourcePosition.y) <= maxDistance;
        }
    }
}
