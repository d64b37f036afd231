// Stand-in for A* Pathfinding's Pathfinding.AIPath: moves its object toward its destination each frame, in a straight
// line in the x-y plane (no graph is searched here), and stops within endReachedDistance of it.
using UnityEngine;

namespace Pathfinding
{
    public class AIPath : MonoBehaviour
    {
        public float maxSpeed = 1f;
        public bool canMove = true;
        public float endReachedDistance = 0.2f;

        // No destination while it is not a finite point.
        public Vector3 destination { get; set; } = Vector3.positiveInfinity;

        public Vector3 velocity { get; private set; }

        // Paths are never searched for, so none is ever pending.
        public bool pathPending => false;

        // A null path stops the current movement.
        public void SetPath(Path path)
        {
            if (path == null) velocity = Vector3.zero;
        }

        void Update()
        {
            velocity = Vector3.zero;
            Vector3 target = destination;
            if (!canMove || !float.IsFinite(target.x) || !float.IsFinite(target.y)) return;
            Vector3 position = transform.position;
            Vector2 toTarget = new Vector2(target.x - position.x, target.y - position.y);
            float distance = toTarget.magnitude;
            if (distance <= endReachedDistance || Time.deltaTime <= 0f) return;
            Vector2 step = toTarget / distance * Mathf.Min(maxSpeed * Time.deltaTime, distance);
            transform.position = new Vector3(position.x + step.x, position.y + step.y, position.z);
            velocity = new Vector3(step.x, step.y, 0f) / Time.deltaTime;
        }
    }
}
