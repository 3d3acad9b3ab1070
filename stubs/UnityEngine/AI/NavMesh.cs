// Stand-in for UnityEngine.AI.NavMesh and its query types: sampling, paths and edges over the baked surfaces.
using System.Collections.Generic;
using Unity.AI.Navigation;

namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;
        // How far a position may lie from the walkable area and still be taken onto it.
        internal const float Probe = 2f;

        // The nearest walkable point within max over the baked surfaces (all of them are the Walkable area, bit 0).
        internal static bool Sample(Vector3 p, float max, int areaMask, out NavGrid grid, out Vector3 at, out float dist, out int cell)
        {
            grid = null;
            at = default;
            dist = max;
            cell = -1;
            if ((areaMask & 1) == 0) return false;
            foreach (var s in NavMeshSurface.s_Surfaces)
                if (s.m_Grid != null && s.isActiveAndEnabled && s.m_Grid.Sample(p, dist, out var q, out var d, out int c))
                {
                    grid = s.m_Grid;
                    at = q;
                    dist = d;
                    cell = c;
                }
            return grid != null;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            bool found = Sample(sourcePosition, maxDistance, areaMask, out _, out var at, out _, out _);
            hit = found ? new NavMeshHit(at) : default;
            return found;
        }

        // True with a complete or a partial path (to the nearest reachable point), as in Unity.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.m_Corners.Clear();
            path.status = NavMeshPathStatus.PathInvalid;
            if (!Sample(sourcePosition, Probe, areaMask, out var grid, out var from, out _, out int start)
                || !grid.Sample(targetPosition, Probe, out var to, out _, out int goal)) return false;
            path.status = grid.Path(from, start, to, goal, path.m_Corners) ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = default;
            if (!Sample(sourcePosition, Probe, areaMask, out var grid, out var at, out _, out _)
                || !grid.Edge(at, 20f, out var edge, out _)) return false;
            hit = new NavMeshHit(edge);
            return true;
        }
    }

    public class NavMeshPath
    {
        internal readonly List<Vector3> m_Corners = new List<Vector3>();

        public NavMeshPath() { }

        public Vector3[] corners => m_Corners.ToArray();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public struct NavMeshHit
    {
        internal NavMeshHit(Vector3 position) { this.position = position; }

        public Vector3 position { get; }
    }

    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public enum NavMeshCollectGeometry { PhysicsColliders = 1 }
    public enum ObstacleAvoidanceType { LowQualityObstacleAvoidance = 1, HighQualityObstacleAvoidance = 4 }
}
