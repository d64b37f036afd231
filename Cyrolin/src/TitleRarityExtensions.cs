// Display colour for each title rarity.
public static class TitleRarityExtensions
{
    /// <summary>
    /// Maps each of the six named rarities to a hex colour string. Any other value falls back to
    /// the colour name "white", so every input gets a non-null string.
    /// </summary>
    public static string ToColor(this TitleRarity rarity)
    {
        switch (rarity)
        {
            case TitleRarity.Common: return "#CCCCCC";
            case TitleRarity.Uncommon: return "#18CE00";
            case TitleRarity.Rare: return "#197EFF";
            case TitleRarity.Epic: return "#AC49EF";
            case TitleRarity.Legendary: return "#FF8C19";
            case TitleRarity.Mythical: return "#FF338B";
            default: return "white";
        }
    }
}
