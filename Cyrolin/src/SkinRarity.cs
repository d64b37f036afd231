/// <summary>
/// Skin rarity, from Common up; the skin book's rarity filter lists them in this order.
/// </summary>
public enum SkinRarity
{
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary,
}
