/*
 * Turns achievement categories and rarities into display text through CollectionText.Localize,
 * with English text as the fallback, and gives each rarity a fixed hex colour string. Categories
 * not listed fall back to the "Other" text. Rarities not listed are treated as Common for both the
 * name and the colour.
 */
using UnityEngine;

public static class AchievementHelpers
{
    /// <summary>
    /// Any category value without its own case, including a number cast to the enum, gets the
    /// "ui.collections.other" key.
    /// </summary>
    public static string GetCategoryName(AchievementCategory category)
    {
        switch (category)
        {
            case AchievementCategory.Combat:
                return CollectionText.Localize("ui.collections.combat", "Combat");
            case AchievementCategory.Economy:
                return CollectionText.Localize("ui.collections.economy", "Economy");
            case AchievementCategory.Progression:
                return CollectionText.Localize("ui.collections.progression", "Progression");
            case AchievementCategory.Exploration:
                return CollectionText.Localize("ui.collections.exploration", "Exploration");
            case AchievementCategory.Social:
                return CollectionText.Localize("ui.collections.social", "Social");
            default:
                return CollectionText.Localize("ui.collections.other", "Other");
        }
    }

    /// <summary>
    /// Rarity names share the "ui.collections." key prefix with category names. The default case
    /// reuses the Common key, so an unlisted rarity reads as Common.
    /// </summary>
    public static string GetRarityName(AchievementRarity rarity)
    {
        switch (rarity)
        {
            case AchievementRarity.Common:
                return CollectionText.Localize("ui.collections.common", "Common");
            case AchievementRarity.Uncommon:
                return CollectionText.Localize("ui.collections.uncommon", "Uncommon");
            case AchievementRarity.Rare:
                return CollectionText.Localize("ui.collections.rare", "Rare");
            case AchievementRarity.Epic:
                return CollectionText.Localize("ui.collections.epic", "Epic");
            case AchievementRarity.Legendary:
                return CollectionText.Localize("ui.collections.legendary", "Legendary");
            default:
                return CollectionText.Localize("ui.collections.common", "Common");
        }
    }

    /// <summary>
    /// Returns a "#RRGGBB" string, not a Color, and is not localized. The default matches Common,
    /// so names and colours agree for unlisted rarities.
    /// </summary>
    public static string GetRarityColor(AchievementRarity rarity)
    {
        switch (rarity)
        {
            case AchievementRarity.Common:
                return "#C8C8C8";
            case AchievementRarity.Uncommon:
                return "#18CE00";
            case AchievementRarity.Rare:
                return "#197EFF";
            case AchievementRarity.Epic:
                return "#AC49EF";
            case AchievementRarity.Legendary:
                return "#FF8C19";
            default:
                return "#C8C8C8";
        }
    }
}
