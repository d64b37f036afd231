/*
 * Applies frame pacing once when the component wakes.
 */
using UnityEngine;

public class PlayerFPS : MonoBehaviour
{
    void Awake() => FramePacing.Apply(true);
}
