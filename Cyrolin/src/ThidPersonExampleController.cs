using CnControls;
using UnityEngine;

// Moves a character relative to the main camera using the on-screen input axes
[RequireComponent(typeof(CharacterController))]
public class ThidPersonExampleController : MonoBehaviour
{
    public float MovementSpeed = 10f;

    private Transform _mainCameraTransform;
    private Transform _transform;
    private CharacterController _characterController;

    /// <summary>
    /// Caches the camera and components on each enable, so Camera.main must exist by then.
    /// </summary>
    private void OnEnable()
    {
        _mainCameraTransform = Camera.main.GetComponent<Transform>();
        _characterController = GetComponent<CharacterController>();
        _transform = GetComponent<Transform>();
    }

    public void Update()
    {
        Vector3 input = new Vector3(CnInputManager.GetAxis("Horizontal"), CnInputManager.GetAxis("Vertical"));
        Vector3 movement = Vector3.zero;

        // Stick movement under about 0.03 counts as none, so a zero vector is never normalized or
        // used as the facing, and the last facing is kept.
        if (input.sqrMagnitude > 0.001f)
        {
            // Turn the input into a flat direction seen from the camera and face it
            movement = _mainCameraTransform.TransformDirection(input);
            movement.y = 0f;
            // After normalizing, the move is MovementSpeed units per second at any stick deflection.
            movement.Normalize();
            _transform.forward = movement;
            movement *= MovementSpeed;
        }

        // Gravity is added as a fixed velocity each frame and does not build up over time.
        movement += Physics.gravity;
        _characterController.Move(movement * Time.deltaTime);
    }
}
