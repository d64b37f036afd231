// Stand-in for UnityEngine.CharacterController: moves its object by the given motion (no collisions).
namespace UnityEngine
{
    public class CharacterController : Component
    {
        public bool enabled { get; set; } = true;

        public Vector3 velocity { get; private set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public CollisionFlags Move(Vector3 motion)
        {
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
            return CollisionFlags.None;
        }
    }
}
