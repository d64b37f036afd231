/*
 * Holds a static table of player stats. Each entry pairs a stat key with its display block, a
 * localization key with an English fallback, and a unit with a decimal count. ForBlock yields
 * entries in table order, and TryGet uses a dictionary built once at type initialization.
 * SpendableAttributeKeys names the eight attribute keys, and AttributeDescription returns
 * localized description text for exactly those keys and an empty string for any other.
 */
using System.Collections.Generic;

/// <summary>
/// Pairs a localization key with the text used when that key has no translation; used only to build
/// catalog entries.
/// </summary>
public readonly struct PlayerStatLabelSpec
{
    public readonly string Key;
    public readonly string Fallback;

    public PlayerStatLabelSpec(string key, string fallback)
    {
        Key = key;
        Fallback = fallback;
    }
}

/// <summary>
/// Pairs a unit with a decimal count; the catalog pairs Flat and PercentFromFraction with 0,
/// Seconds and Multiplier with 2, and the other units with 1.
/// </summary>
public readonly struct PlayerStatFormatSpec
{
    public readonly PlayerStatUnit Unit;
    public readonly int Decimals;

    public PlayerStatFormatSpec(PlayerStatUnit unit, int decimals)
    {
        Unit = unit;
        Decimals = decimals;
    }
}

/// <summary>
/// Copies both specs into flat readonly fields, so callers read LabelKey or Unit directly without
/// holding the spec structs.
/// </summary>
public readonly struct PlayerStatCatalogEntry
{
    public readonly PlayerStatKey Key;
    public readonly PlayerStatBlock Block;
    public readonly string LabelKey;
    public readonly string LabelFallback;
    public readonly PlayerStatUnit Unit;
    public readonly int Decimals;

    public PlayerStatCatalogEntry(PlayerStatKey key, PlayerStatBlock block, PlayerStatLabelSpec label,
        PlayerStatFormatSpec format)
    {
        Key = key;
        Block = block;
        LabelKey = label.Key;
        LabelFallback = label.Fallback;
        Unit = format.Unit;
        Decimals = format.Decimals;
    }
}

public static class PlayerStatCatalog
{
    /// <summary>
    /// Order within a block is the order ForBlock yields. The table holds 31 entries: 4 Resources,
    /// 9 Offense, 6 Defense, 4 Utility and 8 Attributes; the attribute labels use short-name keys
    /// instead of ui.stat.name keys.
    /// </summary>
    public static readonly PlayerStatCatalogEntry[] Entries = new[]
    {
        new PlayerStatCatalogEntry(PlayerStatKey.MaxHp, PlayerStatBlock.Resources,
            new PlayerStatLabelSpec("ui.stat.name.maxhp", "Max HP"), new PlayerStatFormatSpec(PlayerStatUnit.Flat, 0)),
        new PlayerStatCatalogEntry(PlayerStatKey.MaxMp, PlayerStatBlock.Resources,
            new PlayerStatLabelSpec("ui.stat.name.maxmp", "Max MP"), new PlayerStatFormatSpec(PlayerStatUnit.Flat, 0)),
        new PlayerStatCatalogEntry(PlayerStatKey.HpRegen, PlayerStatBlock.Resources,
            new PlayerStatLabelSpec("ui.stat.name.hpregen", "HP regen"),
            new PlayerStatFormatSpec(PlayerStatUnit.PercentPerSecond, 1)),
        new PlayerStatCatalogEntry(PlayerStatKey.MpRegen, PlayerStatBlock.Resources,
            new PlayerStatLabelSpec("ui.stat.name.mpregen", "MP regen"),
            new PlayerStatFormatSpec(PlayerStatUnit.PercentPerSecond, 1)),

        new PlayerStatCatalogEntry(PlayerStatKey.PhysicalDamage, PlayerStatBlock.Offense,
            new PlayerStatLabelSpec("ui.stat.name.physicaldamage", "Physical damage"),
            new PlayerStatFormatSpec(PlayerStatUnit.Flat, 0)),
        new PlayerStatCatalogEntry(PlayerStatKey.MagicalDamage, PlayerStatBlock.Offense,
            new PlayerStatLabelSpec("ui.stat.name.magicaldamage", "Magical damage"),
            new PlayerStatFormatSpec(PlayerStatUnit.Flat, 0)),
        new PlayerStatCatalogEntry(PlayerStatKey.CritChance, PlayerStatBlock.Offense,
            new PlayerStatLabelSpec("ui.stat.name.critchance", "Critical chance"),
            new PlayerStatFormatSpec(PlayerStatUnit.Percent, 1)),
        new PlayerStatCatalogEntry(PlayerStatKey.CritDamage, PlayerStatBlock.Offense,
            new PlayerStatLabelSpec("ui.stat.name.critdamage", "Critical damage"),
            new PlayerStatFormatSpec(PlayerStatUnit.PercentFromFraction, 0)),
        new PlayerStatCatalogEntry(PlayerStatKey.AttackSpeed, PlayerStatBlock.Offense,
            new PlayerStatLabelSpec("ui.stat.name.attackspeed", "Attack speed"),
            new PlayerStatFormatSpec(PlayerStatUnit.Seconds, 2)),
        new PlayerStatCatalogEntry(PlayerStatKey.CastSpeed, PlayerStatBlock.Offense,
            new PlayerStatLabelSpec("ui.stat.name.castspeed", "Cast speed"),
            new PlayerStatFormatSpec(PlayerStatUnit.Percent, 1)),
        new PlayerStatCatalogEntry(PlayerStatKey.CooldownReduction, PlayerStatBlock.Offense,
            new PlayerStatLabelSpec("ui.stat.name.cooldownreduction", "Cooldown reduction"),
            new PlayerStatFormatSpec(PlayerStatUnit.Percent, 1)),
        new PlayerStatCatalogEntry(PlayerStatKey.SkillRange, PlayerStatBlock.Offense,
            new PlayerStatLabelSpec("ui.stat.name.skillrange", "Skill range"),
            new PlayerStatFormatSpec(PlayerStatUnit.Meters, 1)),
        new PlayerStatCatalogEntry(PlayerStatKey.AttackRange, PlayerStatBlock.Offense,
            new PlayerStatLabelSpec("ui.stat.name.attackrange", "Attack range"),
            new PlayerStatFormatSpec(PlayerStatUnit.Meters, 1)),

        new PlayerStatCatalogEntry(PlayerStatKey.PhysicalDefense, PlayerStatBlock.Defense,
            new PlayerStatLabelSpec("ui.stat.name.physicaldefense", "Physical defense"),
            new PlayerStatFormatSpec(PlayerStatUnit.Flat, 0)),
        new PlayerStatCatalogEntry(PlayerStatKey.MagicalDefense, PlayerStatBlock.Defense,
            new PlayerStatLabelSpec("ui.stat.name.magicaldefense", "Magical defense"),
            new PlayerStatFormatSpec(PlayerStatUnit.Flat, 0)),
        new PlayerStatCatalogEntry(PlayerStatKey.Dodge, PlayerStatBlock.Defense,
            new PlayerStatLabelSpec("ui.stat.name.dodge", "Dodge"),
            new PlayerStatFormatSpec(PlayerStatUnit.Percent, 1)),
        new PlayerStatCatalogEntry(PlayerStatKey.Reflect, PlayerStatBlock.Defense,
            new PlayerStatLabelSpec("ui.stat.name.reflect", "Reflect"),
            new PlayerStatFormatSpec(PlayerStatUnit.Percent, 1)),
        new PlayerStatCatalogEntry(PlayerStatKey.HpOnKill, PlayerStatBlock.Defense,
            new PlayerStatLabelSpec("ui.stat.name.hponkill", "HP on kill"),
            new PlayerStatFormatSpec(PlayerStatUnit.Percent, 1)),
        new PlayerStatCatalogEntry(PlayerStatKey.MpOnKill, PlayerStatBlock.Defense,
            new PlayerStatLabelSpec("ui.stat.name.mponkill", "MP on kill"),
            new PlayerStatFormatSpec(PlayerStatUnit.Percent, 1)),

        new PlayerStatCatalogEntry(PlayerStatKey.MoveSpeed, PlayerStatBlock.Utility,
            new PlayerStatLabelSpec("ui.stat.name.movespeed", "Move speed"),
            new PlayerStatFormatSpec(PlayerStatUnit.Multiplier, 2)),
        new PlayerStatCatalogEntry(PlayerStatKey.DropBonus, PlayerStatBlock.Utility,
            new PlayerStatLabelSpec("ui.stat.name.dropbonus", "Drop bonus"),
            new PlayerStatFormatSpec(PlayerStatUnit.Percent, 1)),
        new PlayerStatCatalogEntry(PlayerStatKey.GoldBonus, PlayerStatBlock.Utility,
            new PlayerStatLabelSpec("ui.stat.name.goldbonus", "Gold bonus"),
            new PlayerStatFormatSpec(PlayerStatUnit.Percent, 1)),
        new PlayerStatCatalogEntry(PlayerStatKey.ExpBonus, PlayerStatBlock.Utility,
            new PlayerStatLabelSpec("ui.stat.name.expbonus", "EXP bonus"),
            new PlayerStatFormatSpec(PlayerStatUnit.Percent, 1)),

        new PlayerStatCatalogEntry(PlayerStatKey.Str, PlayerStatBlock.Attributes,
            new PlayerStatLabelSpec("ui.playerstats.attr.short.str", "STR"), new PlayerStatFormatSpec(PlayerStatUnit.Flat, 0)),
        new PlayerStatCatalogEntry(PlayerStatKey.Dex, PlayerStatBlock.Attributes,
            new PlayerStatLabelSpec("ui.playerstats.attr.short.dex", "DEX"), new PlayerStatFormatSpec(PlayerStatUnit.Flat, 0)),
        new PlayerStatCatalogEntry(PlayerStatKey.Int, PlayerStatBlock.Attributes,
            new PlayerStatLabelSpec("ui.playerstats.attr.short.int", "INT"), new PlayerStatFormatSpec(PlayerStatUnit.Flat, 0)),
        new PlayerStatCatalogEntry(PlayerStatKey.Sta, PlayerStatBlock.Attributes,
            new PlayerStatLabelSpec("ui.playerstats.attr.short.sta", "STA"), new PlayerStatFormatSpec(PlayerStatUnit.Flat, 0)),
        new PlayerStatCatalogEntry(PlayerStatKey.Wis, PlayerStatBlock.Attributes,
            new PlayerStatLabelSpec("ui.playerstats.attr.short.wis", "WIS"), new PlayerStatFormatSpec(PlayerStatUnit.Flat, 0)),
        new PlayerStatCatalogEntry(PlayerStatKey.Def, PlayerStatBlock.Attributes,
            new PlayerStatLabelSpec("ui.playerstats.attr.short.def", "DEF"), new PlayerStatFormatSpec(PlayerStatUnit.Flat, 0)),
        new PlayerStatCatalogEntry(PlayerStatKey.Mdef, PlayerStatBlock.Attributes,
            new PlayerStatLabelSpec("ui.playerstats.attr.short.mdef", "MDEF"), new PlayerStatFormatSpec(PlayerStatUnit.Flat, 0)),
        new PlayerStatCatalogEntry(PlayerStatKey.Agi, PlayerStatBlock.Attributes,
            new PlayerStatLabelSpec("ui.playerstats.attr.short.agi", "AGI"), new PlayerStatFormatSpec(PlayerStatUnit.Flat, 0)),
    };

    /// <summary>
    /// Lists the same eight keys as the Attributes block and as the cases handled by
    /// AttributeDescription; keep all three in step when adding an attribute.
    /// </summary>
    public static readonly PlayerStatKey[] SpendableAttributeKeys =
    {
        PlayerStatKey.Str, PlayerStatKey.Dex, PlayerStatKey.Int, PlayerStatKey.Sta,
        PlayerStatKey.Wis, PlayerStatKey.Def, PlayerStatKey.Mdef, PlayerStatKey.Agi,
    };

    /// <summary>
    /// Static field initializers run in textual order, so this must stay below Entries; placed
    /// above it, BuildLookup would read a null array.
    /// </summary>
    private static readonly Dictionary<PlayerStatKey, PlayerStatCatalogEntry> _byKey = BuildLookup();

    private static Dictionary<PlayerStatKey, PlayerStatCatalogEntry> BuildLookup()
    {
        var lookup = new Dictionary<PlayerStatKey, PlayerStatCatalogEntry>(Entries.Length);
        // Indexer assignment means a duplicated key does not throw; the later entry silently
        // replaces the earlier one in lookups, while ForBlock still yields both.
        foreach (var entry in Entries) lookup[entry.Key] = entry;
        return lookup;
    }

    /// <summary>
    /// Returns false with a default entry for any key that has no catalog row.
    /// </summary>
    public static bool TryGet(PlayerStatKey key, out PlayerStatCatalogEntry entry)
    {
        return _byKey.TryGetValue(key, out entry);
    }

    /// <summary>
    /// Lazy iterator that rescans the whole table each time it is enumerated; an unused block
    /// yields nothing.
    /// </summary>
    public static IEnumerable<PlayerStatCatalogEntry> ForBlock(PlayerStatBlock block)
    {
        foreach (var entry in Entries)
        {
            if (entry.Block == block) yield return entry;
        }
    }

    public static string AttributeDescription(PlayerStatKey key)
    {
        // Only the eight attribute keys have English fallbacks; every other key maps to null.
        string fallback = key switch
        {
            PlayerStatKey.Str => "Increases physical damage.",
            PlayerStatKey.Dex => "Increases critical chance.",
            PlayerStatKey.Int => "Increases magical damage.",
            PlayerStatKey.Sta => "Increases maximum HP.",
            PlayerStatKey.Wis => "Increases maximum MP.",
            PlayerStatKey.Def => "Increases physical defense.",
            PlayerStatKey.Mdef => "Increases magical defense.",
            PlayerStatKey.Agi => "Increases dodge chance.",
            _ => null,
        };
        // Keys without a fallback return an empty string and skip the localization lookup
        // entirely.
        if (fallback == null) return string.Empty;
        // The lookup key is built from the lowercase enum name, so Str becomes
        // "ui.playerstats.points.description.str".
        return ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.playerstats.points.description." + key.ToString().ToLowerInvariant(), fallback);
    }
}
