using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Pure bridging code for the backpack stat-change feature. The comparison itself stays where
/// InventoryDetailPresentation builds it; this maps the displayed change rows to PlayerStatKeys,
/// orders them, and totals the character bonus. Deliberately Unity-free so the rules stay testable
/// and the view layer cannot make up its own numbers.
/// </summary>
public static class ItemStatDeltas
{
    public const int CardRows = 3;

    // Modifier-catalog kept numbers that display as a stat, matching item.txt.
    private static readonly Dictionary<int, PlayerStatKey> ModifierStats = new Dictionary<int, PlayerStatKey>
    {
        { 1, PlayerStatKey.PhysicalDamagePercentage },
        { 2, PlayerStatKey.CastingSpeed },
        { 3, PlayerStatKey.CooldownReduction },
        { 4, PlayerStatKey.Agility },
        { 5, PlayerStatKey.Wisdom },
        { 6, PlayerStatKey.Stamina },
        { 7, PlayerStatKey.Luck },
        { 8, PlayerStatKey.Dexterity },
        { 9, PlayerStatKey.Strength },
        { 10, PlayerStatKey.Soul },
        { 11, PlayerStatKey.Chaos },
        { 12, PlayerStatKey.Health },
        { 13, PlayerStatKey.Intelligence },
        { 14, PlayerStatKey.Blood },
        { 15, PlayerStatKey.Poison },
        { 16, PlayerStatKey.Mana },
        { 17, PlayerStatKey.Defense },
        { 18, PlayerStatKey.Ice },
        { 19, PlayerStatKey.Fire },
        { 20, PlayerStatKey.HealthRegeneration },
        { 21, PlayerStatKey.ManaRegeneration },
        { 22, PlayerStatKey.MovementSpeed },
        { 23, PlayerStatKey.MagicDefense },
        { 24, PlayerStatKey.ReflectDamage }
    };

    // base:0..7 is PlayerBaseStats codes 0..7: PhysicalDamage, CritChance, MagicalDamage, Max
    // health, Max mana, PhysicalDefense, MagicalDefense, Dodge.
    private static readonly PlayerStatKey[] BaseStats =
    {
        PlayerStatKey.PhysicalDamage,
        PlayerStatKey.CritChance,
        PlayerStatKey.MagicalDamage,
        PlayerStatKey.MaxHp,
        PlayerStatKey.MaxMp,
        PlayerStatKey.PhysicalDefense,
        PlayerStatKey.MagicalDefense,
        PlayerStatKey.Dodge
    };

    /// <summary>
    /// The character stat a row stands for, or None for quality and unknown ids. This is the whole
    /// mapping; extend the tables above, never a row id in the view.
    /// </summary>
    public static PlayerStatKey StatOf(InventoryDetailPresentation.Entry row)
    {
        // Ids take the form "prefix:number". An id with no colon or with a non-numeric suffix maps
        // to None, and that covers "quality". For example, "base:3" gives MaxHp and "mod:12" gives
        // Health.
        int colon = row.Id.IndexOf(':');
        int key;
        if (colon < 0 || !int.TryParse(row.Id.Substring(colon + 1), out key))
            return PlayerStatKey.None;

        // A base code outside 0..7 gives None instead of an index error.
        if (row.Id.StartsWith("base:"))
            return key >= 0 && key < BaseStats.Length ? BaseStats[key] : PlayerStatKey.None;

        PlayerStatKey stat;
        // Any other prefix, or a mod number missing from the table, gives None.
        return row.Id.StartsWith("mod:") && ModifierStats.TryGetValue(key, out stat) ? stat : PlayerStatKey.None;
    }

    public static float Change(InventoryDetailPresentation.Entry row, bool compared)
    {
        // Zero stands for "no change to show", both when nothing is compared and when the row's
        // delta does not apply.
        return compared && row.DeltaApplicable ? row.Delta : 0f;
    }

    /// <summary>
    /// The rows worth folding, biggest change first; without a worn piece to compare, the item's
    /// largest values instead.
    /// </summary>
    public static List<InventoryDetailPresentation.Entry> Largest(IList<InventoryDetailPresentation.Entry> rows, bool compared, int count)
    {
        // Quality never takes a slot. Rows are ordered by magnitude, so a -5 ranks ahead of a +3.
        // The sort is stable, so ties keep row order, and fewer than count candidates returns
        // fewer rows.
        var candidates = rows.Where(r => r.Id != "quality");
        return (compared
            ? candidates.Where(r => Change(r, true) != 0f).OrderByDescending(r => Math.Abs(Change(r, true)))
            : candidates.Where(r => r.Value != 0f).OrderByDescending(r => Math.Abs(r.Value)))
            .Take(count)
            .ToList();
    }

    /// <summary>
    /// The bonus a piece adds to a pinned character stat: signed changes from every displayed row
    /// backing that stat, summed per value kind (flat and percent totals stay separate).
    /// </summary>
    public static List<ValueTuple<PlayerStatKey, float, bool>> PinnedChanges(IList<InventoryDetailPresentation.Entry> rows, bool compared, ICollection<PlayerStatKey> pins)
    {
        var totals = new List<ValueTuple<PlayerStatKey, float, bool>>();
        foreach (var row in rows)
        {
            var key = StatOf(row);
            var delta = Change(row, compared);
            if (key == PlayerStatKey.None || delta == 0f || !pins.Contains(key))
                continue;
            // Crit chance (base:1) and dodge (base:7) always total as percent, even when the row
            // is not flagged Percent.
            var percent = row.Percent || row.Id == "base:1" || row.Id == "base:7";
            // Totals are keyed by stat and kind together, so +10 flat and +2% on the same stat
            // stay as two entries.
            var index = totals.FindIndex(r => r.Item1 == key && r.Item3 == percent);
            if (index >= 0)
                totals[index] = new ValueTuple<PlayerStatKey, float, bool>(key, totals[index].Item2 + delta, percent);
            else
                totals.Add(new ValueTuple<PlayerStatKey, float, bool>(key, delta, percent));
        }
        // Rows that cancel out, such as +4 and -4, are dropped, so a pinned stat appears only with
        // a nonzero net.
        totals.RemoveAll(delta => delta.Item2 == 0f);
        return totals;
    }

    public static string SignedText(float change, bool percent)
    {
        // Invariant culture keeps a dot as the separator. "0.##" allows at most two decimals. Zero
        // and negatives get no "+": 0.5 percent gives "+0.5%" and -2 gives "-2".
        return (change > 0f ? "+" : "") + change.ToString("0.##", CultureInfo.InvariantCulture) + (percent ? "%" : "");
    }
}
