using Mirror;
using UnityEngine;

namespace CustomJoystick
{
    /// <summary>
    /// Moves the local hero by hand: the bound move keys, or the HUD stick through OutsideMove.
    /// Keys win over the stick. With the d-pad on, directions snap to the eight ways. The speed
    /// and the right to move come from PlayerMPSync; the NetworkTransform carries the position.
    /// </summary>
    public class PlayerManualMov : MonoBehaviour
    {
        public bool Dpad_enabled;

        /// <summary>True while the hero moved by hand in the last fixed step.</summary>
        public bool ManualMoveNow { get; private set; }

        private PlayerMPSync sync;
        private Rigidbody2D body;
        private NetworkIdentity identity;
        private Vector2 stick;

        private void Awake()
        {
            sync = GetComponent<PlayerMPSync>();
            body = GetComponent<Rigidbody2D>();
            identity = GetComponent<NetworkIdentity>();
        }

        /// <summary>The stick direction for the next fixed step.</summary>
        public void OutsideMove(Vector2 movement)
        {
            stick = movement;
        }

        private void OnDisable()
        {
            stick = Vector2.zero;
            ManualMoveNow = false;
        }

        private void FixedUpdate()
        {
            Vector2 input = KeyBindManager.Instance != null
                ? new Vector2(KeyBindManager.Instance.GetAxis("Horizontal"), KeyBindManager.Instance.GetAxis("Vertical"))
                : Vector2.zero;
            if (input.sqrMagnitude < 0.0001f) input = stick;
            stick = Vector2.zero;
            ManualMoveNow = identity != null && identity.isLocalPlayer && sync != null && sync.PlayerCanMove
                && body != null && input.sqrMagnitude >= 0.0001f;
            if (!ManualMoveNow) return;
            if (Dpad_enabled)
            {
                // Nearest of the eight directions.
                float angle = Mathf.Round(Mathf.Atan2(input.y, input.x) / (Mathf.PI / 4f)) * (Mathf.PI / 4f);
                input = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            }
            else if (input.sqrMagnitude > 1f)
            {
                input.Normalize();
            }
            body.MovePosition(body.position + input * sync.PlayerSpeed * Time.fixedDeltaTime);
        }
    }
}
