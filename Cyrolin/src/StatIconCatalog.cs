/*
 * Turns stat, modifier, enchant and character-sheet identifiers into icon sprite names, and
 * applies those names as UI Toolkit background images. The lookups return a name or null.
 * ApplyIcon is the one place a name becomes a sprite, so any null along the way clears the
 * element's image instead of failing. Enchant borrows names from the modifier and base tables.
 * ModifierKey produces exactly the localization keys that the Labels table maps back to icons, so
 * feeding ModifierKey(id) to LocalizationKey gives Modifier(id) for every id. Label goes the other
 * way: it localizes every table key and compares normalized text against a displayed label.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

// Stat/Modifier/Enchant icon lookup for the inventory hover card and the library
// detail panel. Sprites resolve through list_of_resourcesDB.
public static class StatIconCatalog {
    /// <summary>Enchant/gem icon name; null for missing or unknown ids. Corrupted
    /// variants share their base stone's artwork.</summary>
    public static string Enchant(int id) {
        // Either the current ObjectHelper or its enchant database may be absent; the
        // null-conditional chain then yields null, handled the same as an unknown id.
        var enchant = ObjectHelper.Current?.enchantsDB?.FetchEnchantBase(id);
        if (enchant == null) return null;
        // Lazuli and jade reuse Modifier 8 and 9 (stat_health, stat_mana), saphire and siderite
        // reuse 14 and 15 (the on-kill health and mana icons), and gypsum reuses Base(0),
        // stat_physical_damage; any other base gives null.
        return enchant.ench_base switch {
            enchant.enchant_base.lazuli or enchant.enchant_base.corrupted_lazuli => Modifier(8),
            enchant.enchant_base.jade or enchant.enchant_base.corrupted_jade => Modifier(9),
            enchant.enchant_base.saphire or enchant.enchant_base.corrupted_saphire =>
                Modifier(14),
            enchant.enchant_base.siderite or enchant.enchant_base.corrupted_siderite =>
                Modifier(15),
            enchant.enchant_base.gypsum or enchant.enchant_base.corrupted_gypsum => Base(0),
            _ => null,
        };
    }

    /// <summary>
    /// An id outside 1..45 gives a null name, which ApplyIcon turns into a cleared background.
    /// </summary>
    public static void ApplyModifier(VisualElement element, int id)
        => ApplyIcon(element, Modifier(id));

    // Looks the sprite up in the shared atlas first, then in the cached UI atlases;
    // an unknown name clears the background image.
    public static void ApplyIcon(VisualElement element, string spriteName) {
        var resources = list_of_resourcesDB.instance;
        Sprite sprite = null;
        // With no resources instance or a null name, sprite stays null and the element's image is
        // cleared below.
        if (resources != null && spriteName != null) {
            // getSpriteFromAllAtlas is called only when all_atlas is set; a miss there, or no
            // atlas at all, falls through to the UI atlas and then the UI2 atlas, first hit wins.
            if (resources.all_atlas != null) sprite = resources.getSpriteFromAllAtlas(spriteName);
            sprite = sprite ?? resources.getCachedSpriteFromUiAtlas(spriteName)
                ?? resources.getCachedSpriteFromUi2Atlas(spriteName);
        }
        // StyleKeyword.None removes any previous image, so an element reused for an unknown stat
        // does not keep the old icon.
        element.style.backgroundImage = sprite != null
            ? new StyleBackground(sprite)
            : new StyleBackground(StyleKeyword.None);
        // The scale mode is set on both branches, so the sprite keeps its aspect ratio inside the
        // element's box.
        element.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
    }

    // Negative ids wear the danger color on border and tint.
    public static void ApplyEnchant(VisualElement element, int id) {
        ApplyIcon(element, Enchant(id));
        // Only the sign of the id picks the palette key: -3 gives --ui-danger, while 0 or 7 give
        // the badge text color.
        var key = id < 0 ? "--ui-danger" : "--ui-item-quality-badge-text";
        InventoryPresentation.Palette(element, "border", key);
        // The bound callback receives the resolved color; only negative ids use it as tint, and
        // others reset the tint to white, which leaves the sprite's own colors unchanged.
        InventoryPresentation.BindPalette(element, "enchant-tint", key, color =>
            element.style.unityBackgroundImageTintColor = id < 0 ? color : Color.white);
        // A 1-pixel border on all four sides and a 16-pixel radius on all four corners are applied
        // whatever the id's sign.
        element.style.borderLeftWidth = element.style.borderRightWidth =
            element.style.borderTopWidth = element.style.borderBottomWidth = 1f;
        element.style.borderTopLeftRadius = element.style.borderTopRightRadius =
            element.style.borderBottomLeftRadius = element.style.borderBottomRightRadius = 16f;
    }

    /// <summary>
    /// Valid indexes are 0 through 8; negatives and anything above 8 give null.
    /// </summary>
    public static string Base(int index) => index switch {
        0 => "stat_physical_damage",
        1 => "stat_critical_chance",
        2 => "stat_magical_damage",
        3 => "stat_health",
        4 => "stat_mana",
        5 => "stat_physical_defense",
        6 => "stat_magical_defense",
        7 => "stat_dodge_chance",
        8 => "stat_luck",
        _ => null,
    };

    /// <summary>
    /// Ids run 1 through 45 without gaps; 0, negatives and larger ids give null. Several names also
    /// appear in Base and Player, so one sprite serves a stat from each source.
    /// </summary>
    public static string Modifier(int id) => id switch {
        1 => "stat_strength",
        2 => "stat_dexterity",
        3 => "stat_intelligence",
        4 => "stat_wisdom",
        5 => "stat_stamina",
        6 => "stat_defense_attribute",
        7 => "stat_magic_defense_attribute",
        8 => "stat_health",
        9 => "stat_mana",
        10 => "stat_dodge_chance",
        11 => "stat_reflect_damage",
        12 => "stat_attack_speed",
        13 => "stat_health_regeneration",
        14 => "stat_health_on_kill",
        15 => "stat_mana_on_kill",
        16 => "stat_critical_chance",
        17 => "stat_critical_damage",
        18 => "stat_movement_speed",
        19 => "stat_casting_speed",
        20 => "stat_item_drop_chance",
        21 => "stat_gold_drop_bonus",
        22 => "stat_experience_bonus",
        23 => "stat_cooldown_reduction",
        24 => "stat_agility",
        25 => "stat_fire_damage",
        26 => "stat_ice_damage",
        27 => "stat_poison_damage",
        28 => "stat_blood_damage",
        29 => "stat_chaos_damage",
        30 => "stat_soul_damage",
        31 => "stat_fire_resistance",
        32 => "stat_ice_resistance",
        33 => "stat_poison_resistance",
        34 => "stat_blood_resistance",
        35 => "stat_chaos_resistance",
        36 => "stat_soul_resistance",
        37 => "stat_all_resistances",
        38 => "stat_training_strength",
        39 => "stat_training_dexterity",
        40 => "stat_training_intelligence",
        41 => "stat_training_stamina",
        42 => "stat_training_wisdom",
        43 => "stat_training_defense",
        44 => "stat_training_magic_defense",
        45 => "stat_training_agility",
        _ => null,
    };

    // Character sheet rows; stats without an entry get no icon.
    public static string Player(PlayerStatKey key) => key switch {
        PlayerStatKey.MaxHp => "stat_health",
        PlayerStatKey.MaxMp => "stat_mana",
        PlayerStatKey.HpRegen => "stat_health_regeneration",
        PlayerStatKey.MpRegen => "stat_mana_regeneration",
        PlayerStatKey.PhysicalDamage => "stat_physical_damage",
        PlayerStatKey.MagicalDamage => "stat_magical_damage",
        PlayerStatKey.CritChance => "stat_critical_chance",
        PlayerStatKey.CritDamage => "stat_critical_damage",
        PlayerStatKey.AttackSpeed => "stat_attack_speed",
        PlayerStatKey.CastSpeed => "stat_casting_speed",
        PlayerStatKey.CooldownReduction => "stat_cooldown_reduction",
        PlayerStatKey.SkillRange => "stat_skill_range",
        PlayerStatKey.AttackRange => "stat_attack_range",
        PlayerStatKey.PhysicalDefense => "stat_physical_defense",
        PlayerStatKey.MagicalDefense => "stat_magical_defense",
        PlayerStatKey.Dodge => "stat_dodge_chance",
        PlayerStatKey.Reflect => "stat_reflect_damage",
        PlayerStatKey.HpOnKill => "stat_health_on_kill",
        PlayerStatKey.MpOnKill => "stat_mana_on_kill",
        PlayerStatKey.MoveSpeed => "stat_movement_speed",
        PlayerStatKey.DropBonus => "stat_item_drop_chance",
        PlayerStatKey.GoldBonus => "stat_gold_drop_bonus",
        PlayerStatKey.ExpBonus => "stat_experience_bonus",
        PlayerStatKey.Str => "stat_strength",
        PlayerStatKey.Dex => "stat_dexterity",
        PlayerStatKey.Int => "stat_intelligence",
        PlayerStatKey.Sta => "stat_stamina",
        PlayerStatKey.Wis => "stat_wisdom",
        PlayerStatKey.Def => "stat_defense_attribute",
        PlayerStatKey.Mdef => "stat_magic_defense_attribute",
        PlayerStatKey.Agi => "stat_agility",
        _ => null,
    };

    /// <summary>
    /// Same id range as Modifier, and each key here is also a key in Labels: ModifierKey(8) is
    /// "items.mods.maxhp", which LocalizationKey maps to "stat_health", equal to Modifier(8). Ids 1
    /// and 2 use an "item." prefix and the rest "items."; Labels holds the identical strings, so a
    /// key changed here must change there too.
    /// </summary>
    public static string ModifierKey(int id) => id switch {
        1 => "item.mods.str",
        2 => "item.mods.dex",
        3 => "items.mods.int",
        4 => "items.mods.wis",
        5 => "items.mods.sta",
        6 => "items.mods.def",
        7 => "items.mods.mdef",
        8 => "items.mods.maxhp",
        9 => "items.mods.maxmp",
        10 => "items.mods.dodgechance",
        11 => "items.mods.reflectchance",
        12 => "items.mods.attackspeed",
        13 => "items.mods.hpregen",
        14 => "items.mods.hponkill",
        15 => "items.mods.mponkill",
        16 => "items.mods.critchance",
        17 => "items.mods.critdamage",
        18 => "items.mods.movspeed",
        19 => "items.mods.castspeed",
        20 => "items.mods.itemdropchance",
        21 => "items.mods.golddropbonus",
        22 => "items.mods.expbonus",
        23 => "items.mods.cdredux",
        24 => "items.mods.agi",
        25 => "items.mods.firedamage",
        26 => "items.mods.icedamage",
        27 => "items.mods.poisondamage",
        28 => "items.mods.blooddamage",
        29 => "items.mods.chaosdamage",
        30 => "items.mods.souldamage",
        31 => "items.mods.fireresist",
        32 => "items.mods.iceresist",
        33 => "items.mods.poisonresist",
        34 => "items.mods.bloodresist",
        35 => "items.mods.chaosresist",
        36 => "items.mods.soulresist",
        37 => "items.mods.allresist",
        38 => "items.mods.training.str",
        39 => "items.mods.training.dex",
        40 => "items.mods.training.int",
        41 => "items.mods.training.sta",
        42 => "items.mods.training.wis",
        43 => "items.mods.training.def",
        44 => "items.mods.training.mdef",
        45 => "items.mods.training.agi",
        _ => null,
    };

    // Icon name of a localization key, looked up in the label table.
    public static string LocalizationKey(string key) {
        // Linear scan with ordinal, case-sensitive equality; the first matching entry wins, and
        // since no entry has a null key, a null or unlisted key returns null.
        foreach (var pair in Labels)
            if (pair.Item1 == key) return pair.Item2;
        return null;
    }

    // Maps a rendered stat label back to its icon by comparing it with the localized
    // text of every key in the table. Keys without a translation are skipped; a label
    // that matches keys with different icons gets none.
    public static string Label(string label) {
        // Normalizing first means a label with markup or a leading percent sign compares equal to
        // the plain localized text.
        var wanted = Normalize(label);
        // Null, whitespace or a bare "%" all normalize to empty and return null before any
        // localization runs.
        if (wanted.Length == 0) return null;
        // Holds the icon of the first matching key; every later match must agree with it.
        string result = null;
        foreach (var pair in Labels) {
            // A result equal to the key is treated as untranslated and skipped on the next line,
            // so a label that reads like a raw key never matches.
            var rendered = ArmoryLocalizationHelper.LocalizeWithFallback(pair.Item1, pair.Item1);
            if (rendered == pair.Item1 || Normalize(rendered) != wanted) continue;
            // Matching keys that share an icon, such as generic.stats.3 and items.mods.maxhp both
            // giving stat_health, are not ambiguous; only a differing icon returns null, without
            // checking the remaining entries.
            if (result != null && result != pair.Item2) return null; // ambiguous: no icon
            result = pair.Item2;
        }
        // Null when no translated key matched the label.
        return result;
    }

    // Strips rich-text tags and a leading percent sign, then compares case-insensitively.
    private static string Normalize(string text) {
        // Traced: "<b>% Crit Chance</b>" loses its tags to give "% Crit Chance"; every leading '%'
        // is then trimmed, the space after it is trimmed, and lowercasing gives "crit chance". A
        // trailing '%' is kept.
        return Regex.Replace(text ?? string.Empty, "<[^>]+>", string.Empty).Trim()
            .TrimStart('%').Trim().ToLowerInvariant();
    }

    // Localization key -> icon name.
    private static readonly (string, string)[] Labels = {
        ("generic.stats.0", "stat_physical_damage"),
        ("generic.stats.1", "stat_critical_chance"),
        ("items.mods.critchance", "stat_critical_chance"),
        ("generic.stats.2", "stat_magical_damage"),
        ("generic.stats.3", "stat_health"),
        ("items.mods.maxhp", "stat_health"),
        ("generic.stats.4", "stat_mana"),
        ("items.mods.maxmp", "stat_mana"),
        ("generic.stats.5", "stat_physical_defense"),
        ("generic.stats.6", "stat_magical_defense"),
        ("generic.stats.7", "stat_dodge_chance"),
        ("items.mods.dodgechance", "stat_dodge_chance"),
        ("generic.stats.8", "stat_luck"),
        ("item.mods.str", "stat_strength"),
        ("item.mods.dex", "stat_dexterity"),
        ("items.mods.int", "stat_intelligence"),
        ("items.mods.wis", "stat_wisdom"),
        ("items.mods.sta", "stat_stamina"),
        ("items.mods.reflectchance", "stat_reflect_damage"),
        ("items.mods.attackspeed", "stat_attack_speed"),
        ("items.mods.hpregen", "stat_health_regeneration"),
        ("items.mods.hponkill", "stat_health_on_kill"),
        ("items.mods.mponkill", "stat_mana_on_kill"),
        ("items.mods.critdamage", "stat_critical_damage"),
        ("items.mods.movspeed", "stat_movement_speed"),
        ("items.mods.castspeed", "stat_casting_speed"),
        ("items.mods.itemdropchance", "stat_item_drop_chance"),
        ("items.mods.golddropbonus", "stat_gold_drop_bonus"),
        ("items.mods.expbonus", "stat_experience_bonus"),
        ("items.mods.cdredux", "stat_cooldown_reduction"),
        ("items.mods.agi", "stat_agility"),
        ("items.mods.firedamage", "stat_fire_damage"),
        ("items.mods.icedamage", "stat_ice_damage"),
        ("items.mods.poisondamage", "stat_poison_damage"),
        ("items.mods.blooddamage", "stat_blood_damage"),
        ("items.mods.chaosdamage", "stat_chaos_damage"),
        ("items.mods.souldamage", "stat_soul_damage"),
        ("items.mods.fireresist", "stat_fire_resistance"),
        ("items.mods.iceresist", "stat_ice_resistance"),
        ("items.mods.poisonresist", "stat_poison_resistance"),
        ("items.mods.bloodresist", "stat_blood_resistance"),
        ("items.mods.chaosresist", "stat_chaos_resistance"),
        ("items.mods.soulresist", "stat_soul_resistance"),
        ("items.mods.allresist", "stat_all_resistances"),
        ("items.mods.training.str", "stat_training_strength"),
        ("items.mods.training.dex", "stat_training_dexterity"),
        ("items.mods.training.int", "stat_training_intelligence"),
        ("items.mods.training.sta", "stat_training_stamina"),
        ("items.mods.training.wis", "stat_training_wisdom"),
        ("items.mods.training.def", "stat_training_defense"),
        ("items.mods.training.mdef", "stat_training_magic_defense"),
        ("items.mods.training.agi", "stat_training_agility"),
        ("items.mods.def", "stat_defense_attribute"),
        ("items.mods.mdef", "stat_magic_defense_attribute"),
    };
}
