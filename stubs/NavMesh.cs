// Stand-in for UnityEngine.AI (the engine's navigation mesh), written by hand: no mesh is baked
// here, so every point counts as walkable and a path is the straight line to its end.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public class NavMeshPath
    {
        public Vector3[] corners { get; set; } = new Vector3[0];
        public NavMeshPathStatus status { get; set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private static readonly string[] Areas = { "Walkable", "Not Walkable", "Jump", "PropertyInterior" };

        public static int GetAreaFromName(string areaName) => System.Array.IndexOf(Areas, areaName);

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // Unity returns false when no mesh lies within maxDistance and otherwise gives the
            // nearest mesh point; this stub ignores maxDistance and the mask and gives the source
            // point itself, with distance 0.
            hit = new NavMeshHit { position = sourcePosition, hit = true };
            return true;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
            => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            // The filter is ignored; Unity would return false, or a partial or invalid status, for
            // a target it cannot reach.
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public partial class NavMeshAgent : Behaviour
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool hasPath => _path != null;
        public bool isOnNavMesh { get; set; } = true;
        public bool isOnOffMeshLink { get; set; }
        public bool isStopped { get; set; }
        public Vector3 nextPosition { get => transform.position; set => transform.position = value; }
        public NavMeshPathStatus pathStatus => _path?.status ?? NavMeshPathStatus.PathInvalid;
        public float remainingDistance => _path == null ? 0f : Vector3.Distance(transform.position, _path.corners[_path.corners.Length - 1]);
        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public Vector3 velocity { get; set; }
        private NavMeshPath _path;

        public bool SetPath(NavMeshPath path)
        {
            _path = path != null && path.status == NavMeshPathStatus.PathComplete && path.corners.Length > 0 ? path : null;
            return _path != null;
        }

        public void ResetPath() => _path = null;

        /// <summary>Moves the agent; it stands on the NavMesh again where the point is walkable.</summary>
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            ResetPath();
            return isOnNavMesh = NavMesh.SamplePosition(newPosition, out _, 0f, areaMask);
        }
    }
}
