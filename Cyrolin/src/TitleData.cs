/*
 * Serializable description of a player title: its text, rarity, category, source, visibility,
 * hint, linked achievement, optional gem price and persistence. The constructor's defaults match
 * the field initializers. Collectibility is decided purely by category, and the display color
 * purely by rarity.
 */
using UnityEngine;
using System;

[System.Serializable]
public class TitleData
{
    public int id;
    public string titleString;
    public string description;
    public TitleRarity rarity;
    public TitleCategory category;
    public TitleSource source;
    public TitleVisibility visibility;
    public string hintText;
    /// <summary>
    /// Defaults to -1 both here and in the constructor.
    /// </summary>
    public int linkedAchievementID = -1;
    /// <summary>
    /// Null by default; nullable, so a missing price is distinct from a price of zero.
    /// </summary>
    public int? gemPrice = null;
    /// <summary>
    /// ShouldPersist returns this directly.
    /// </summary>
    public bool isPersistent = true;

    public TitleData(int id,
        string titleString,
        string description,
        TitleRarity rarity,
        TitleCategory category,
        TitleSource source,
        TitleVisibility visibility = TitleVisibility.AlwaysVisible,
        string hintText = "",
        int linkedAchievementID = -1,
        int? gemPrice = null,
        bool isPersistent = true)
    {
        this.id = id;
        this.titleString = titleString;
        this.description = description;
        this.rarity = rarity;
        this.category = category;
        this.source = source;
        this.visibility = visibility;
        this.hintText = hintText;
        this.linkedAchievementID = linkedAchievementID;
        this.gemPrice = gemPrice;
        this.isPersistent = isPersistent;
    }

    // Check if title can be collected (available for inventory)
    public bool IsCollectible()
    {
        // Six categories are collectible, and any other category value returns false.
        return category == TitleCategory.Combat ||
               category == TitleCategory.Economy ||
               category == TitleCategory.Progression ||
               category == TitleCategory.Exploration ||
               category == TitleCategory.Social ||
               category == TitleCategory.Event;
    }

    // Check if title should remain equipped after logout
    public bool ShouldPersist()
    {
        return isPersistent;
    }

    public string GetRarityColorHex()
    {
        // Uses the same hex codes as SkinRarityExtensions.ToColor, but the fallback is a hex code
        // where ToColor returns the name "white".
        switch (rarity)
        {
            case TitleRarity.Common: return "#CCCCCC";
            case TitleRarity.Uncommon: return "#18CE00";
            case TitleRarity.Rare: return "#197EFF";
            case TitleRarity.Epic: return "#AC49EF";
            case TitleRarity.Legendary: return "#FF8C19";
            default: return "#FFFFFF";
        }
    }
}
