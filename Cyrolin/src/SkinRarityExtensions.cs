/// <summary>
/// Maps each of the five skin rarities to a hex color string for display, and any other enum value
/// to the named color "white" instead of a hex code.
/// </summary>
public static class SkinRarityExtensions
{
    public static string ToColor(this SkinRarity rarity)
    {
        switch (rarity)
        {
            case SkinRarity.Common:
                return "#CCCCCC";
            case SkinRarity.Uncommon:
                return "#18CE00";
            case SkinRarity.Rare:
                return "#197EFF";
            case SkinRarity.Epic:
                return "#AC49EF";
            case SkinRarity.Legendary:
                return "#FF8C19";
            default: return "white";
        }
    }
}
