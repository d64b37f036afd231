using UnityEngine;

/// <summary>
/// A place's ambience profile as an asset, so it can be loaded through Addressables.
/// </summary>
[CreateAssetMenu(menuName = "Cyrolin/Ambience profile")]
public sealed class AmbienceProfileAsset : ScriptableObject
{
    /// <summary>
    /// Initialised so a newly created asset never holds a null profile.
    /// </summary>
    public AmbienceProfile Profile = new AmbienceProfile();
}
