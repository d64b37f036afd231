using UnityEngine;

/// <summary>
/// Orbs lying on the floor, dropped by a carrier. The server spawns the prefab and hands the
/// orbs to whoever touches it; the client only shows it.
/// </summary>
public class OrbPickup : MonoBehaviour
{
}
