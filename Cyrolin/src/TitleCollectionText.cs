/// <summary>
/// Builds localized display text for titles. The 27 titles with ids 2000 to 2026 are milestone
/// titles whose text comes from a tier key and a rebirth number; every other title uses per-id
/// content keys, with its own strings as fallbacks.
/// </summary>
public static class TitleCollectionText
{
    public static string Name(TitleData title)
    {
        if(title==null)return CollectionText.Localize("ui.collections.unknown.title","Unknown Title");
        // Ids 2000 to 2026 are milestone titles; any other id gives a value outside 0 to 26 and
        // takes the content path.
        int milestone=title.id-2000;
        // Every three milestones share a tier key. For example, id 2007 gives milestone 7 and the
        // key "ui.titles.milestone.tier.2", with the first word of titleString as the fallback.
        // The rebirth number comes from MilestoneRebirthForTier(7).
        if(milestone>=0 && milestone<27)return CollectionText.Format("ui.titles.milestone.name","{0} R{1}",
            CollectionText.Localize("ui.titles.milestone.tier."+(milestone/3)
                ,title.titleString.Split(' ')[0]),ProgressionLimits.MilestoneRebirthForTier(milestone));
        return CollectionText.Localize("ui.titles.content."+title.id+".name",title.titleString);
    }
    public static string Description(TitleData title)
    {
        if(title==null)return "";
        int milestone=title.id-2000;
        if(milestone>=0 && milestone<27)return CollectionText.Format("ui.titles.milestone.description","Reached rebirth {0}",ProgressionLimits.MilestoneRebirthForTier(milestone));
        return CollectionText.Localize("ui.titles.content."+title.id+".description",title.description);
    }
    /// <summary>
    /// A title without hint text yields an empty string and never looks up a key.
    /// </summary>
    public static string Hint(TitleData title) { return title!=null && !string.IsNullOrEmpty(title.hintText)?CollectionText.Localize("ui.titles.content."+title.id+".hint",title.hintText):""; }
    /// <summary>
    /// The key is the enum name in lower case under "ui.collections.", and the raw name is the
    /// fallback.
    /// </summary>
    public static string Rarity(TitleRarity rarity) { return CollectionText.Localize("ui.collections."+rarity.ToString().ToLowerInvariant(),rarity.ToString()); }
}
