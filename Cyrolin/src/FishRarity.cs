/// <summary>
/// Rarity of a fish species, from Common up.
/// </summary>
public enum FishRarity
{
    Common,
    Uncommon,
    Rare,
    Legendary,
    Mythic,
}
