using UnityEngine;

/// <summary>
/// Configuration component for a fishing spot.
/// Attach this to fishing spot prefabs/objects in the world.
/// </summary>
public class FishingSpotData : MonoBehaviour
{
    [Header("Fishing Spot Configuration")]
    [Tooltip("The biome type for this fishing spot. Determines which fish can be caught here.")]
    public string biome = "River";

    /// <summary>
    /// Range only limits the inspector slider; values set from code are not clamped.
    /// </summary>
    [Tooltip("Maximum number of fish this spot can hold.")]
    [Range(10, 500)]
    public int maxFishCount = 100;

    [Tooltip("Starting fish count when the spot spawns. Set to -1 to use maxFishCount.")]
    public int initialFishCount = -1;

    [Header("Visual Settings")]
    [Tooltip("Optional custom display name for this fishing spot.")]
    public string displayName = "";

    [Tooltip("Icon identifier for the biome (used by client for visual display).")]
    public string biomeIcon = "fish_icon";

    #region Server Methods

    /// <summary>
    /// Get the initial fish count for this spot
    /// </summary>
    public int GetInitialFishCount()
    {
        // Any value of zero or below falls back: 0 with max 100 gives 100. Values above max are
        // returned unchanged.
        return initialFishCount <= 0 ? maxFishCount : initialFishCount;
    }

    /// <summary>
    /// Get display name, falling back to biome name if not set
    /// </summary>
    public string GetDisplayName()
    {
        if (!string.IsNullOrEmpty(displayName))
            return displayName;
        // A null or empty name both fall back: biome "River" gives "River Fishing Spot".
        return biome + " Fishing Spot";
    }

    #endregion
}
