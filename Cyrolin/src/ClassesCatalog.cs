/*
 * Holds fixed data for the class selection screen as parallel arrays. Every per-class array has
 * four entries indexed like Names, so one index picks a class's name, wire name, description,
 * difficulty, rating row and skill list. The stat arrays and each Ratings row have twelve entries
 * in one shared order.
 */
using UnityEngine;

/// <summary>
/// Static data for the class selection screen.
/// </summary>
internal static class ClassesCatalog
{
    /// <summary>
    /// Display names; each position is the class index that every other per-class array uses.
    /// </summary>
    internal static readonly string[] Names = { "Warrior", "Wizard", "Hunter", "Paladin" };

    /// <summary>
    /// Text keys that match the English Descriptions by index.
    /// </summary>
    internal static readonly string[] DescriptionKeys =
    {
        "ui.autogen.Withtheirswordandshi",
        "ui.autogen.Adeptinmagicalattack",
        "ui.autogen.Properkitingandhitti",
        "ui.autogen.Paladinsareblessedby"
    };

    /// <summary>
    /// Kept in the same order as StatNames and StatIcons; reordering one of the three without the
    /// others mislabels stats.
    /// </summary>
    internal static readonly string[] StatKeys =
    {
        "generic.stats.0", "generic.stats.2",
        "ui.autogen.Range", "ui.autogen.Speed",
        "ui.autogen.CriticalChance", "ui.autogen.CriticalDamage", "ui.autogen.AttackSpeed",
        "ui.autogen.MaxHealth", "ui.autogen.MaxMana", "ui.autogen.MagicalDefense",
        "generic.stats.5", "generic.stats.7"
    };

    /// <summary>
    /// Differs from Names at some indices, e.g. index 1 is shown as Wizard but named Mage here.
    /// </summary>
    internal static readonly string[] WireNames = { "Warrior", "Mage", "Archer", "Support" };

    internal static readonly string[] Descriptions =
    {
        "With their sword and shield they provide outstanding offense and defense.",
        "Adept in magical attacks and crowd control",
        "Proper kiting and hitting the enemy's weak point is their key to success.",
        "Paladins are blessed by the gods with invaluable healing and support magic"
    };

    /// <summary>
    /// One value per class, in Names order.
    /// </summary>
    internal static readonly float[] Difficulty = { 0.5f, 0.64f, 0.35f, 0.83f };

    internal static readonly string[] StatNames =
    {
        "Physical Damage", "Magical Damage", "Range", "Speed", "Critical Chance", "Critical Damage", "Attack Speed",
        "Max Health", "Max Mana", "Magical Defense", "Physical Defense", "Dodge Chance"
    };

    internal static readonly string[] StatIcons =
    {
        "stat_physical_damage", "stat_magical_damage", "stat_attack_range", "stat_movement_speed",
        "stat_critical_chance", "stat_critical_damage", "stat_attack_speed",
        "stat_health", "stat_mana", "stat_magical_defense", "stat_physical_defense", "stat_dodge_chance"
    };

    /// <summary>
    /// One row per class; column k rates the stat at StatNames[k], with values from 0.167 to 1.00.
    /// </summary>
    internal static readonly float[][] Ratings =
    {
        new[]{1.00f, 0.167f, 0.333f, 0.50f,  0.333f, 0.667f, 0.50f, 1.00f, 0.167f, 0.167f, 1.00f, 0.333f},
        new[]{0.167f,1.00f,  0.667f, 0.667f, 0.667f, 0.667f, 0.167f,0.167f,1.00f,  1.00f,  0.167f,0.667f},
        new[]{0.667f,0.167f, 1.00f,  1.00f,  1.00f,  0.667f, 1.00f, 0.50f, 0.50f,  0.50f,  0.50f, 1.00f},
        new[]{0.167f,0.667f, 0.333f, 0.50f,  0.50f,  0.667f, 0.667f,0.833f,0.833f, 0.833f, 0.833f,0.50f}
    };

    // Skill ids per class, in the order of Names.
    internal static readonly int[][] Skills =
    {
        new[]{ 61001,61004,61016,61024,61025,61006,61008,61013,61026,61027,61003,61010,61020,61028,61029 },
        new[]{ 62001,62002,62003,62004,62005,62006,62007,62008,62009,62010,62011,62012,62013,62014,62015 },
        new[]{ 63001,63002,63003,63004,63005,63006,63007,63008,63009,63010,63011,63012,63013,63014,63015 },
        new[]{ 64001,64002,64003,64004,64005,64006,64007,64008,64009,64010,64011,64012,64013,64014,64015 }
    };
}
