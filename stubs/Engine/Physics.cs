// Stand-in of the engine's physics queries (UnityEngine): sphere, capsule, box and mesh-bounds colliders on
// game objects, layers, and ray, sphere and capsule casts against every live collider in the scene, traced
// along each collider's exact distance. No simulation runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicsMaterial : Object
    {
        public float staticFriction = 0.6f;
        public float dynamicFriction = 0.6f;
        public PhysicsMaterialCombine frictionCombine;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
    }

    public abstract class Collider : Component
    {
        private PhysicsMaterial instance;

        public bool enabled = true;
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;

        /// <summary>Reading it gives this collider its own copy of the shared material, as the engine does.</summary>
        public PhysicsMaterial material
        {
            get
            {
                if (instance == null)
                {
                    var s = sharedMaterial;
                    instance = new PhysicsMaterial { name = (s != null ? s.name : "Default") + " (Instance)" };
                    if (s != null) { instance.staticFriction = s.staticFriction; instance.dynamicFriction = s.dynamicFriction; instance.frictionCombine = s.frictionCombine; }
                }
                return instance;
            }
            set => instance = value;
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>Signed distance from a world point to the collider's surface (negative inside).</summary>
        internal abstract float Distance(Vector3 p);

        public Vector3 ClosestPoint(Vector3 p)
        {
            float d = Distance(p);
            return d <= 0f ? p : p - Physics.Normal(this, p) * d;
        }

        protected float MaxScale
        {
            get { var s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override float Distance(Vector3 p) => (p - transform.TransformPoint(center)).magnitude - radius * MaxScale;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction = 1;

        internal override float Distance(Vector3 p)
        {
            Vector3 axis = Vector3.zero;
            axis[direction] = Math.Max(0f, height * 0.5f - radius);
            Vector3 a = transform.TransformPoint(center + axis), b = transform.TransformPoint(center - axis);
            return Physics.SegmentDistance(p, a, b) - radius * MaxScale;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override float Distance(Vector3 p) => Physics.BoxDistance(transform, center, size, p);
    }

    /// <summary>Traced as the box of its mesh's bounds.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        internal override float Distance(Vector3 p)
        {
            // A missing mesh is traced here as a box of zero size at the object's origin, which
            // sphere and capsule casts can still hit, unlike Unity, where a mesh collider without
            // a mesh collides with nothing.
            var b = sharedMesh != null ? sharedMesh.bounds : default;
            return Physics.BoxDistance(transform, b.center, b.size, p);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net",
            "character_ghost", "hitbox", "character_noenv", "vehicle", "item", "viewblock", "pathblocker", "smoke"
        };

        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (var n in names)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        private const float Skin = 0.0005f;

        internal static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            float t = len < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
            return (p - (a + ab * t)).magnitude;
        }

        internal static float BoxDistance(Transform t, Vector3 center, Vector3 size, Vector3 world)
        {
            Vector3 local = t.InverseTransformPoint(world) - center;
            Vector3 s = t.lossyScale;
            Vector3 q = new Vector3(Math.Abs(local.x) - size.x * 0.5f, Math.Abs(local.y) - size.y * 0.5f, Math.Abs(local.z) - size.z * 0.5f);
            q = Vector3.Scale(q, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 outside = new Vector3(Math.Max(q.x, 0f), Math.Max(q.y, 0f), Math.Max(q.z, 0f));
            return outside.magnitude + Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0f);
        }

        internal static Vector3 Normal(Collider c, Vector3 p)
        {
            const float e = 0.001f;
            var n = new Vector3(
                c.Distance(p + new Vector3(e, 0f, 0f)) - c.Distance(p - new Vector3(e, 0f, 0f)),
                c.Distance(p + new Vector3(0f, e, 0f)) - c.Distance(p - new Vector3(0f, e, 0f)),
                c.Distance(p + new Vector3(0f, 0f, e)) - c.Distance(p - new Vector3(0f, 0f, e)));
            return n.normalized;
        }

        /// <summary>
        /// UseGlobal leaves triggers out in this stub, unlike Unity, where UseGlobal follows
        /// Physics.queriesHitTriggers, which is true by default, so triggers are hit.
        /// </summary>
        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
            => GameObject.All.ToArray().Where(g => g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
                .SelectMany(g => g.GetComponents<Collider>())
                .Where(c => c.enabled && (!c.isTrigger || q == QueryTriggerInteraction.Collide));

        /// <summary>Sweeps a capsule (a == b for a sphere, radius 0 for a ray) along dir against one collider.</summary>
        private static bool Sweep(Collider c, Vector3 a, Vector3 b, float radius, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            int samples = a == b ? 1 : 2 + (int)Math.Min(30f, (b - a).magnitude / Math.Max(radius, 0.05f));
            float Gap(float t, out Vector3 at)
            {
                float best = float.PositiveInfinity;
                at = a;
                for (int i = 0; i < samples; i++)
                {
                    Vector3 p = (samples == 1 ? a : Vector3.Lerp(a, b, i / (float)(samples - 1))) + dir * t;
                    float d = c.Distance(p) - radius;
                    if (d < best) { best = d; at = p; }
                }
                return best;
            }
            float travelled = 0f;
            float gap = Gap(0f, out var centre);
            // Every query here reports a collider it starts inside, rays and CapsuleCast included,
            // unlike Unity, where rays and CapsuleCast skip such a collider and only the sphere
            // and capsule sweeps that return many hits report the overlap.
            if (gap <= 0f)
            {
                // A cast starting inside the collider: distance 0, no point, the normal against the cast.
                hit = new RaycastHit { point = Vector3.zero, normal = -dir, distance = 0f, collider = c };
                return true;
            }
            for (int i = 0; i < 512; i++)
            {
                if (gap <= Skin)
                {
                    Vector3 n = Normal(c, centre);
                    hit = new RaycastHit { point = centre - n * (radius + gap), normal = n, distance = travelled, collider = c };
                    return true;
                }
                travelled += Math.Max(gap, Skin);
                if (travelled > maxDistance) return false;
                gap = Gap(travelled, out centre);
            }
            return false;
        }

        private static List<RaycastHit> All(Vector3 a, Vector3 b, float radius, Vector3 dir, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(mask, q))
                if (Sweep(c, a, b, radius, dir, maxDistance, out var h)) hits.Add(h);
            return hits;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Nearest(All(origin, origin, 0f, direction, maxDistance, layerMask, q), out hit);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(All(origin, origin, 0f, direction, maxDistance, layerMask, q), results);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(All(origin, origin, radius, direction, maxDistance, layerMask, q), results);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hit,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Nearest(All(point1, point2, radius, direction, maxDistance, layerMask, q), out hit);
    }
}
