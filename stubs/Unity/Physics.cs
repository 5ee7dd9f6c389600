// Stand-in for Unity's physics queries: rays and boxes tested geometrically against the stand-in colliders; no simulation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class PhysicsMaterial : Object
    {
    }

    public struct Ray
    {
        private Vector3 originField, directionField;
        public Ray(Vector3 origin, Vector3 direction) { originField = origin; directionField = direction.normalized; }
        public Vector3 origin { get => originField; set => originField = value; }
        public Vector3 direction { get => directionField; set => directionField = value.normalized; }
        public Vector3 GetPoint(float distance) => originField + directionField * distance;
        public override string ToString() => "Origin: " + originField + ", Dir: " + directionField;
    }

    public struct RaycastHit
    {
        internal Collider colliderField;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => colliderField;
        public Transform transform => colliderField == null ? null : colliderField.transform;
        public Rigidbody rigidbody => colliderField == null ? null : colliderField.attachedRigidbody;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        /// <summary>World-space box around the collider's shape.</summary>
        public Bounds bounds => Renderer.WorldBox(transform, LocalBounds(0f));
        internal virtual Bounds LocalBounds(float inflate) => default;
        /// <summary>Distance along the ray to the shape grown by radius, or -1; the normal is the surface's there.</summary>
        internal virtual float Cast(Ray ray, float radius, out Vector3 normal)
        {
            // Meshes and any collider without its own Cast are hit as their local bounding box
            // here, unlike Unity, which tests the real mesh triangles.
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Ray local = new Ray(toLocal.MultiplyPoint3x4(ray.origin), toLocal.MultiplyVector(ray.direction));
            Bounds box = LocalBounds(radius);
            normal = Vector3.zero;
            if (box.Contains(local.origin) || !box.IntersectRay(local, out float d)) return -1f;
            Vector3 hit = local.GetPoint(d), n = Vector3.zero;
            Vector3 rel = hit - box.center, e = box.extents;
            float best = -1f;
            for (int i = 0; i < 3; i++)
            {
                float f = e[i] > 0f ? Mathf.Abs(rel[i]) / e[i] : 1f;
                if (f > best) { best = f; n = Vector3.zero; n[i] = Mathf.Sign(rel[i]); }
            }
            normal = transform.TransformDirection(n).normalized;
            return Vector3.Distance(ray.origin, transform.TransformPoint(hit));
        }
        /// <summary>
        /// This stub returns the nearest point on the world bounding box, so spheres, capsules and
        /// rotated boxes give points off their surface, unlike Unity, which uses the collider's
        /// true shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            float d = Cast(ray, 0f, out Vector3 n);
            if (d < 0f || d > maxDistance) return false;
            hitInfo = new RaycastHit { colliderField = this, distance = d, point = ray.GetPoint(d), normal = n };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds(float inflate)
        {
            Vector3 s = transform.lossyScale;
            Vector3 grow = new Vector3(s.x == 0 ? 0 : inflate / Mathf.Abs(s.x), s.y == 0 ? 0 : inflate / Mathf.Abs(s.y), s.z == 0 ? 0 : inflate / Mathf.Abs(s.z));
            return new Bounds(center, size + grow * 2f);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds(float inflate)
        {
            Bounds b = sharedMesh?.bounds ?? default;
            b.Expand(inflate * 2f / Mathf.Max(transform.lossyScale.x, 1e-6f));
            return b;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private float WorldRadius() { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); }
        internal override Bounds LocalBounds(float inflate) => new Bounds(center, Vector3.one * (radius * 2f));
        internal override float Cast(Ray ray, float extra, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center);
            return CastSphere(ray, c, WorldRadius() + extra, out normal);
        }
        internal static float CastSphere(Ray ray, Vector3 c, float r, out Vector3 normal)
        {
            normal = Vector3.zero;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r;
            if (q <= 0f) return -1f;
            float disc = b * b - q;
            if (disc < 0f || b > 0f) return -1f;
            float t = -b - Mathf.Sqrt(disc);
            normal = (ray.GetPoint(t) - c).normalized;
            return t;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds(float inflate)
        {
            Vector3 size = Vector3.one * (radius * 2f);
            size[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
        internal override float Cast(Ray ray, float extra, out Vector3 normal)
        {
            Vector3 s = transform.lossyScale;
            float r = radius * Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3])) + extra;
            Vector3 axis = Vector3.zero; axis[direction] = Mathf.Max(0f, height / 2f - radius);
            Vector3 a = transform.TransformPoint(center - axis), b = transform.TransformPoint(center + axis);
            // Marches to the first point within r of the segment (a plain test, accurate to a thousandth of the radius).
            normal = Vector3.zero;
            if (SegmentDistance(ray.origin, a, b) <= r) return -1f;
            float far = Vector3.Distance(ray.origin, (a + b) / 2f) + Vector3.Distance(a, b) + r;
            float t = 0f, step = Mathf.Max(r * 0.25f, 1e-4f);
            while (t <= far)
            {
                float d = SegmentDistance(ray.GetPoint(t), a, b) - r;
                if (d <= r * 1e-3f)
                {
                    Vector3 p = ray.GetPoint(t);
                    normal = (p - Closest(p, a, b)).normalized;
                    return t;
                }
                t += Mathf.Max(d, step * 0.01f);
            }
            return -1f;
        }
        private static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return a + ab * t;
        }
        private static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b) => Vector3.Distance(p, Closest(p, a, b));
    }

    /// <summary>
    /// This Rigidbody has no members, so there is no mass, velocity or force, unlike Unity's.
    /// </summary>
    public class Rigidbody : Component { }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            return Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (triggers || !c.isTrigger) && (layerMask & (1 << c.gameObject.layer)) != 0);
        }

        private static RaycastHit[] Cast(Ray ray, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                float d = c.Cast(ray, radius, out Vector3 n);
                if (d < 0f || d > maxDistance) continue;
                hits.Add(new RaycastHit { colliderField = c, distance = d, point = ray.GetPoint(d) - n * radius, normal = n });
            }
            // Hits are sorted nearest first for every query here, while Unity gives
            // RaycastNonAlloc results in no set order.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = Cast(ray, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(ray, 0f, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(new Ray(origin, direction), 0f, maxDistance, layerMask, queryTriggerInteraction), results);
        private static int Fill(RaycastHit[] hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, n);
            return n;
        }

        /// <summary>Overlap of the box's world-space bounds with each collider's world-space bounds.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            Bounds query = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                query.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            // Both sides are axis-aligned boxes, so a rotated box or a sphere can count as
            // overlapping without touching, unlike Unity's exact shape test.
            return Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(query)).ToArray();
        }
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Length > 0;
    }
}
