// Stand-in for UnityEngine.Rigidbody2D: a 2D body; each physics step moves it by its velocity (and gravity).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Rigidbody2D : Component
    {
        internal static readonly List<Rigidbody2D> s_All = new List<Rigidbody2D>();
        Vector2? m_MoveTo;

        public Rigidbody2D() => s_All.Add(this);

        public Vector2 linearVelocity { get; set; }

        public Vector2 velocity
        {
            get => linearVelocity;
            set => linearVelocity = value;
        }

        public float angularVelocity { get; set; }

        public float linearDamping { get; set; }

        public float drag
        {
            get => linearDamping;
            set => linearDamping = value;
        }

        public float mass { get; set; } = 1f;

        public float gravityScale { get; set; } = 1f;

        public bool simulated { get; set; } = true;

        public bool freezeRotation { get; set; }

        public RigidbodyType2D bodyType { get; set; }

        public bool isKinematic
        {
            get => bodyType == RigidbodyType2D.Kinematic;
            set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;
        }

        public RigidbodyInterpolation2D interpolation { get; set; }

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        public float rotation
        {
            get => transform.eulerAngles.z;
            set => transform.rotation = Quaternion.Euler(0f, 0f, value);
        }

        // Reaches the position at the next physics step.
        public void MovePosition(Vector2 position) => m_MoveTo = position;

        /// <summary>
        /// Does nothing here; in Unity it puts the body to sleep until something wakes it.
        /// </summary>
        public void Sleep()
        {
        }

        /// <summary>
        /// Only gravity, damping and velocity are applied; bodies never collide or push each other
        /// here, unlike Unity's physics.
        /// </summary>
        internal void Step(float dt)
        {
            if (!simulated || bodyType == RigidbodyType2D.Static || !gameObject.activeInHierarchy) return;
            if (bodyType == RigidbodyType2D.Dynamic)
            {
                linearVelocity += Physics2D.gravity * (gravityScale * dt);
                if (linearDamping > 0f) linearVelocity *= 1f / (1f + dt * linearDamping);
            }
            if (m_MoveTo.HasValue) position = m_MoveTo.Value;
            else if (linearVelocity != Vector2.zero) position += linearVelocity * dt;
            if (!freezeRotation && angularVelocity != 0f) rotation += angularVelocity * dt;
            m_MoveTo = null;
        }
    }
}
