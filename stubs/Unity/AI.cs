// Stand-in for Unity's navigation (UnityEngine.AI): walkable areas are boxes the stand-in is given; paths are straight lines across them.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private static readonly List<Bounds> areas = new List<Bounds>();
        /// <summary>Stand-in only: makes a box of the world walkable.</summary>
        public static void AddWalkableArea(Bounds area) => areas.Add(area);
        /// <summary>Stand-in only: forgets every walkable area.</summary>
        public static void ClearWalkableAreas() => areas.Clear();
        internal static bool OnMesh(Vector3 p) => areas.Any(a => a.Contains(p));

        /// <summary>
        /// The area mask is ignored, and a hit always gets an up normal and mask 1; the point found
        /// is the closest point of any given box, not of a real navigation mesh.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (areas.Count == 0) return false;
            Vector3 best = areas.Select(a => a.ClosestPoint(sourcePosition)).OrderBy(p => (p - sourcePosition).sqrMagnitude).First();
            float d = Vector3.Distance(best, sourcePosition);
            if (d > maxDistance) return false;
            hit = new NavMeshHit { position = best, distance = d, normal = Vector3.up, mask = 1, hit = true };
            return true;
        }

        /// <summary>A straight path, complete when both ends and the midpoint are on walkable areas.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!OnMesh(sourcePosition)) return false;
            bool whole = OnMesh(targetPosition) && OnMesh((sourcePosition + targetPosition) / 2f);
            // Unity routes around obstacles and ends a partial path at the nearest reachable
            // point; here a partial path still runs straight to the target, and only the midpoint
            // between the ends is checked.
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = whole ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        private Vector3? destinationField;
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool isStopped { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.OnMesh(transform.position);
        public Vector3 velocity { get; set; }
        public Vector3 destination { get => destinationField ?? transform.position; set => SetDestination(value); }
        public NavMeshPath path { get; private set; } = new NavMeshPath();
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            destinationField = target;
            NavMesh.CalculatePath(transform.position, target, areaMask, path);
            return true;
        }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => isOnNavMesh && NavMesh.CalculatePath(transform.position, targetPosition, areaMask, path) && path.status != NavMeshPathStatus.PathInvalid;
        public void ResetPath() { destinationField = null; path.ClearCorners(); velocity = Vector3.zero; }

        /// <summary>Each frame the agent walks straight toward its destination at its speed.</summary>
        internal void Advance(float dt)
        {
            if (!destinationField.HasValue || isStopped || !isActiveAndEnabled || !updatePosition) { velocity = Vector3.zero; return; }
            Vector3 to = destinationField.Value - transform.position;
            if (to.magnitude <= Mathf.Max(stoppingDistance, 1e-4f)) { velocity = Vector3.zero; return; }
            // Moves at full speed from the first frame in a straight line, ignoring acceleration,
            // path corners and walkable areas, unlike Unity's agent, which accelerates and follows
            // its path.
            Vector3 step = Vector3.ClampMagnitude(to, speed * dt);
            velocity = dt > 0f ? step / dt : Vector3.zero;
            transform.position += step;
        }
    }
}
