/*
 * Builds icon elements for account sheet rows and category buttons. A string key, matched against
 * the Icons table, selects one or two sprite names and the atlas to load them from. Create makes a
 * square element and either sets one sprite on it or adds two child parts, one per sprite.
 * SetSprite fetches each sprite through list_of_resourcesDB.instance and passes the result to
 * AtlasIcon.Set, which receives null when the key or the database is missing. CategoryButton
 * builds a localized button, and AddCategoryIcon puts a representative stat's icon in front of its
 * label.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;

/// The sheet's icon per stat, from the shared atlases. A row may draw two
/// artworks together for a single stat, as for total potions and class
/// changes. Category buttons reuse the icon of a chosen stat of their group.
public static class AccountStatIcons
{
    /// <summary>
    /// Sprite names for one stat: Primary is always set and Secondary only for double artwork,
    /// while AllAtlas picks the atlas for both.
    /// </summary>
    private readonly struct Artwork
    {
        public readonly string Primary;
        public readonly string Secondary;
        public readonly bool AllAtlas;
        public Artwork(string primary, bool allAtlas, string secondary = null)
        { Primary = primary; AllAtlas = allAtlas; Secondary = secondary; }
    }

    /// <summary>
    /// Keyed by stat name as a string. Most keys spell a StatType member used in the catalog, and a
    /// few have no catalog row, such as TownsCaptured, which AddCategoryIcon uses. Lookups use the
    /// default string comparer, so they are case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, Artwork> Icons = new()
    {
        { "MobsKilled",                              new Artwork("statistics_monsters", false) },
        { "BossesKilled",                            new Artwork("statistics_bosses", false) },
        { "RareMonstersKilled",                      new Artwork("statistics_bosses", false) },
        { "Deaths",                                  new Artwork("death_v3_skull", false) },
        { "DamageDone",                              new Artwork("stat_physical_damage", false) },
        { "DamageTaken",                             new Artwork("stat_physical_defense", false) },
        { "CriticalHits",                            new Artwork("stat_critical_chance", false) },
        { "SkillsUsed",                              new Artwork("statistics_skills", false) },
        { "ComboKills",                              new Artwork("statistics_streak", false) },
        { "ArenaKills",                              new Artwork("statistics_pvp", false) },
        { "OpenPvpKills",                            new Artwork("statistics_pvp", false) },
        { "TotalPvpKills",                           new Artwork("statistics_pvp", false) },
        { "LongestKillStreak",                       new Artwork("statistics_streak", false) },
        { "OverkillDamage",                          new Artwork("stat_critical_damage", false) },
        { "GuildPvpKillsAsAttacker_AnyTarget",       new Artwork("statistics_pvp", false) },
        { "GuildPvpKillsAsAttacker_GuildedTarget",   new Artwork("statistics_pvp", false) },
        { "GuildPvpDeaths_VictimWasGuilded",         new Artwork("death_v3_skull", false) },
        { "GuildPvpDeathsTo_GuildedAttacker",        new Artwork("death_v3_skull", false) },
        { "GoldEarned",                              new Artwork("7700", true) },
        { "ItemsBought",                             new Artwork("statistics_trade", false) },
        { "ItemsSold",                               new Artwork("statistics_trade", false) },
        { "ItemsCollected",                          new Artwork("stat_item_drop_chance", false) },
        { "TradesSuccessful",                        new Artwork("statistics_trade", false) },
        { "TradesCancelled",                         new Artwork("statistics_trade", false) },
        { "GoldSpentOnBroker",                       new Artwork("7700", true) },
        { "BrokerPurchases",                         new Artwork("statistics_trade", false) },
        { "ItemsSalvaged",                           new Artwork("inventory_action_salvage", false) },
        { "BrokerListings",                          new Artwork("statistics_trade", false) },
        { "BrokerFees",                              new Artwork("7700", true) },
        { "HpPotionsUsed",                           new Artwork("2701", true) },
        { "MpPotionsUsed",                           new Artwork("2801", true) },
        { "TotalPotionsUsed",                        new Artwork("2701", true, "2801") },
        { "PotionInfusionAttempts",                  new Artwork("2701", true) },
        { "PotionInfusionSuccesses",                 new Artwork("2701", true) },
        { "PotionInfusionFailures",                  new Artwork("2701", true) },
        { "PotionInfusionDebuffsRolled",             new Artwork("stat_poison_damage", false) },
        { "PotionInfusionGoldSpent",                 new Artwork("7700", true) },
        { "PotionInfusionCatalystsUsed",             new Artwork("icon_inventory_gem_blue", false) },
        { "QuestsDone",                              new Artwork("statistics_quests", false) },
        { "QuestsAbandoned",                         new Artwork("statistics_quests", false) },
        { "DungeonsJoined",                          new Artwork("statistics_dungeons", false) },
        { "DungeonsCompleted",                       new Artwork("statistics_dungeons", false) },
        { "MinutesPlayed",                           new Artwork("statistics_time", false) },
        { "LevelsGained",                            new Artwork("stat_player_level", false) },
        { "RebirthsCompleted",                       new Artwork("stat_rebirth_count", false) },
        { "TeleportsUsed",                           new Artwork("29010", true) },
        { "ClassChanges",                            new Artwork("classes_v3_warrior", false, "classes_v3_wizard") },
        { "DailyLoginStreak",                        new Artwork("statistics_login", false) },
        { "ConsecutiveDaysAlive",                    new Artwork("stat_health", false) },
        { "DifficultyKills",                         new Artwork("stat_difficulty_tier", false) },
        { "DifficultyUnlocks",                       new Artwork("stat_difficulty_tier", false) },
        { "FishCaught",                              new Artwork("fish_12", true) },
        { "FishingCasts",                            new Artwork("146_0", true) },
        { "FishLost",                                new Artwork("fish_12", true) },
        { "PerfectCatches",                          new Artwork("fish_12", true) },
        { "TreasuresFound",                          new Artwork("4000", true) },
        { "HarbourTotemsCaptured",                   new Artwork("statistics_towns", false) },
        { "DesertTotemsCaptured",                    new Artwork("statistics_towns", false) },
        { "RynthiaTotemsCaptured",                   new Artwork("statistics_towns", false) },
        { "VolcanoTotemsCaptured",                   new Artwork("statistics_towns", false) },
        { "CemeteryTotemsCaptured",                  new Artwork("statistics_towns", false) },
        { "AbyssTotemsCaptured",                     new Artwork("statistics_towns", false) },
        { "HoursPlayed",                             new Artwork("statistics_time", false) },
        { "TotalRebirths",                           new Artwork("stat_rebirth_count", false) },
        { "TownsCaptured",                           new Artwork("statistics_towns", false) },
    };

    /// <summary>
    /// Returns a new icon element for `key`. An unknown key still yields an element, with a null
    /// sprite, and the square-sizing callback is registered in every case.
    /// </summary>
    public static VisualElement Create(string key)
    {
        // The element name embeds the key, so two icons for the same key share a name.
        VisualElement icon = PlayerStatsV3UI.Element("ps-account-icon-" + key, "v3-icon v3-account-icon");
        // Ignores pointer events so that clicks pass through to the row or button that contains
        // the icon.
        icon.pickingMode = PickingMode.Ignore;
        // Keep the icon square by matching its height to its laid-out width.
        float syncedWidth = -1f;
        icon.RegisterCallback<GeometryChangedEvent>(evt =>
        {
            float width = evt.newRect.width;
            // Skips elements that are not laid out yet and elements that are already square, for
            // example width 40 with height 40.
            if (width <= 0f || UnityEngine.Mathf.Approximately(width, evt.newRect.height)) return;
            // Setting the height fires another geometry change, and remembering the last width
            // applied stops repeated writes for the same width. For example, width 40 with height
            // 32 sets the height to 40 once, and the follow-up event then finds the width equal to
            // the height.
            if (UnityEngine.Mathf.Approximately(width, syncedWidth)) return;
            syncedWidth = width;
            icon.style.height = width;
        });
        // An unknown key gets a null sprite from AtlasIcon.Set and no child parts.
        if (!Icons.TryGetValue(key, out Artwork artwork)) { AtlasIcon.Set(icon, null, true); return icon; }
        if (artwork.Secondary == null)
        {
            SetSprite(icon, artwork.Primary, artwork.AllAtlas);
        }
        else
        {
            // Double artwork: the parent gets no sprite of its own, each child carries one sprite,
            // and the class names tell the first part from the second.
            VisualElement first = PlayerStatsV3UI.Element("", "v3-account-icon-part v3-account-icon-first");
            VisualElement second = PlayerStatsV3UI.Element("", "v3-account-icon-part v3-account-icon-second");
            first.pickingMode = second.pickingMode = PickingMode.Ignore;
            SetSprite(first, artwork.Primary, artwork.AllAtlas);
            // Both parts load from the same atlas, because Artwork has a single AllAtlas flag.
            SetSprite(second, artwork.Secondary, artwork.AllAtlas);
            // Added in order, so the first part comes before the second among the icon's children.
            icon.Add(first);
            icon.Add(second);
        }
        return icon;
    }

    private static void SetSprite(VisualElement icon, string name, bool allAtlas)
    {
        list_of_resourcesDB db = list_of_resourcesDB.instance;
        // With no database instance the sprite is null; otherwise AllAtlas chooses between
        // getSpriteFromAllAtlas and getCachedSpriteFromUi2Atlas.
        UnityEngine.Sprite sprite = db == null ? null : (allAtlas ? db.getSpriteFromAllAtlas(name) : db.getCachedSpriteFromUi2Atlas(name));
        AtlasIcon.Set(icon, sprite, true);
    }


    /// <summary>
    /// Makes a button that runs `action`, with a label whose text comes from `resolve` within
    /// `scope`, and then prepends the group's icon when the group has one.
    /// </summary>
    public static Button CategoryButton(LocalizedVisualTree scope, Func<string> resolve, string name, Action action, AccountStatGroup group)
    {
        // The button text is left empty; the visible text comes from the localized label added
        // next.
        Button button = PlayerStatsV3UI.Button(string.Empty, name, action);
        button.Add(PlayerStatsV3UI.LocalizedLabel(scope, resolve, ""));
        AddCategoryIcon(button, group);
        return button;
    }

    /// <summary>
    /// Chooses one stat per group whose artwork stands for the whole group: Combat shows
    /// DamageDone's icon, Consumables the two-part TotalPotionsUsed icon, and Towns the
    /// TownsCaptured icon. Any group without a case, PotionInfusion among them, returns early, so
    /// its button gets neither an icon nor the v3-account-category class.
    /// </summary>
    private static void AddCategoryIcon(Button button, AccountStatGroup group)
    {
        string key;
        switch (group)
        {
            case AccountStatGroup.Combat:      key = "DamageDone"; break;
            case AccountStatGroup.PvP:         key = "TotalPvpKills"; break;
            case AccountStatGroup.Economy:     key = "GoldEarned"; break;
            case AccountStatGroup.Consumables: key = "TotalPotionsUsed"; break;
            case AccountStatGroup.Progression: key = "LevelsGained"; break;
            case AccountStatGroup.Fishing:     key = "FishingCasts"; break;
            case AccountStatGroup.Towns:       key = "TownsCaptured"; break;
            default: return;
        }

        button.AddToClassList("v3-account-category");
        // Inserted at index 0 so the icon comes before the label added in CategoryButton.
        button.Insert(0, Create(key));
    }
}
