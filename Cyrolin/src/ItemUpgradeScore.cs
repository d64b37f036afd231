using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Decides whether a backpack item is a character upgrade. The one score the arrow, the card hint
/// and the detail box must agree on lives here: every changed stat adds its relative change, mod and
/// element rows at half weight, and pinned stats count double.
/// </summary>
public static class ItemUpgradeScore
{
    public readonly struct Result
    {
        /// <summary>False for non-gear rows: the hint and arrow do not apply to materials or potions.</summary>
        public readonly bool Gear;
        /// <summary>False when this character cannot wear the item (level, rebirth, class).</summary>
        public readonly bool Usable;
        /// <summary>Positive when the item is better than the piece it fills; zero or below otherwise.</summary>
        public readonly float Score;

        /// <summary>The score the verdict rests on; equals Score unless given separately.</summary>
        public readonly float VerdictScore;

        /// <summary>
        /// All three conditions must hold. A score of exactly zero is neutral, not an upgrade.
        /// </summary>
        public bool IsUpgrade => Gear && Usable && Score > 0f;
        public bool IsBetter => IsUpgrade;

        // Sort group: upgrades, other usable gear, unusable gear, non-gear.
        public int Group => Gear ? (Usable ? (IsUpgrade ? 0 : 1) : 2) : 3;

        /// <summary>
        /// VerdictScore defaults to Score.
        /// </summary>
        public Result(bool gear, bool usable, float score)
            : this(gear, usable, score, score)
        {
        }

        public Result(bool gear, bool usable, float score, float verdictScore)
        {
            Gear = gear;
            Usable = usable;
            Score = score;
            VerdictScore = verdictScore;
        }
    }

    // Main stats for weapon and armour slots.
    private static readonly string[] WeaponMain = { "base:0", "base:1", "base:2" };
    /// <summary>
    /// Per the base table in ItemStatDeltas, weapons rank physical damage, crit chance and magical
    /// damage. Armour ranks physical defense, magical defense and max health.
    /// </summary>
    private static readonly string[] ArmorMain = { "base:5", "base:6", "base:3" };

    // Weight of mod and element rows against main-stat rows.
    private const float AccessoryWeight = 0.5f;

    public static Result Evaluate(InventoryItem instance, Item item, Inventory inventory, int season)
        => EvaluateWithPinReader(instance, item, inventory, season, CharacterPins.Load);

    /// <summary>
    /// Evaluates with an injected pin reader, so a test can supply a deterministic pin list;
    /// Evaluate passes CharacterPins.Load.
    /// </summary>
    internal static Result EvaluateWithPinReader(InventoryItem instance, Item item, Inventory inventory, int season, System.Func<List<PlayerStatKey>> readPins)
    {
        var gear = item != null && InventoryBackpackView.CategoryOf(item) == "Gear";
        var stats = inventory != null ? inventory.PlayerStats : null;
        // Missing instance or stats, or a failed requirement, gives usable false and score 0,
        // which lands in sort group 2. Non-gear lands in group 3.
        if (!gear || instance == null || stats == null || RequirementsFailed(item, instance, stats))
            return new Result(gear, false, 0.0f);

        // With nothing worn in that slot, any usable piece is an upgrade.
        var equipped = inventory.EquippedList != null ? inventory.FetchItemWithUseAs(item.useAs, inventory.EquippedList) : null;
        if (equipped == null)
            return new Result(gear, true, 1.0f);
        // Choosing an item already worn in that slot is a valid comparison (equip treats it as a
        // no-op), so it is neutral, not better; only a different worn piece makes an item better.
        if (equipped.itemUniqueID == instance.itemUniqueID)
            return new Result(gear, true, 0.0f);

        bool compared;
        // Without a comparison the result is neutral, not an upgrade.
        var rows = InventoryDetailPresentation.CompareEntries(inventory, item, instance, season, out compared);
        if (!compared)
            return new Result(true, true, 0.0f);
        // Main stats only narrow the score when the comparison changes one of them; otherwise
        // every row counts.
        var main = item.useAs == Item.UseAs.RightHand || item.useAs == Item.UseAs.LeftHand ? WeaponMain
            : item.useAs == Item.UseAs.Neck || item.useAs == Item.UseAs.Ring ? null
            : ArmorMain;
        // If neither side has any main stat, every row counts. Neck and ring slots never narrow.
        if (main != null && !rows.Any(r => main.Contains(r.Id) && (r.Value != 0.0f || r.Previous != 0.0f)))
            main = null;

        var pins = readPins();
        var score = 0.0f;
        // Rows are grouped by id, so repeated ids are summed before the relative change is taken.
        // Quality is never scored.
        foreach (var group in rows.Where(r => r.DeltaApplicable && r.Id != "quality").GroupBy(r => r.Id))
        {
            var entry = group.First();
            var accessory = entry.Group == "mod" || entry.Group == "element";
            // Mod and element rows always count. Other rows count only if they are main stats, and
            // only while narrowing is active.
            if (!accessory && main != null && !main.Contains(entry.Id))
                continue;
            var weight = accessory ? AccessoryWeight : 1.0f;
            // A pinned mod row weighs 1.0 and a pinned main row weighs 2.0.
            if (pins.Contains(ItemStatDeltas.StatOf(entry)))
                weight *= 2.0f;
            // Each id adds at most plus or minus its weight. For example, 120 against 100 adds
            // 20/120, about 0.17, at weight 1.
            score += weight * Relative(group.Sum(r => r.CompareValue), group.Sum(r => r.ComparePrevious));
        }

        return new Result(true, true, score);
    }

    // Change relative to the larger magnitude of both sides, clamped to [-1, 1].
    private static float Relative(float value, float previous)
    {
        // Dividing by the larger side keeps the result in [-1, 1]. 0 against 50 gives -1, 50
        // against 0 gives +1, and 0 against 0 gives 0 with no division.
        var scale = Mathf.Max(Mathf.Abs(value), Mathf.Abs(previous));
        return scale > 0.0f ? Mathf.Clamp((value - previous) / scale, -1.0f, 1.0f) : 0.0f;
    }

    /// <summary>One equip gate for both the backpack score and the item panel's equip button:
    /// level, rebirth tier and class.</summary>
    public static bool RequirementsFailed(Item item, InventoryItem instance, PlayerStats stats)
    {
        // Missing inputs do not count as a failure. Callers decide what absent data means.
        if (item == null || instance == null || stats == null)
            return false;
        return stats.PlayerLevel < item.ItemLevel
            || stats.Total_rebirths < TierRewardRules.RebirthRequiredToEquip(item, instance.quality)
            || !ClassAllowed(item, stats);
    }

    /// <summary>Whether the character's current class may wear the item.</summary>
    public static bool ClassAllowed(Item item, PlayerStats stats)
    {
        // Unlike RequirementsFailed, missing data here means not allowed.
        if (stats == null || item == null)
            return false;
        var requiredClass = item.requiredClass;
        // An empty list, or any NoClass entry, opens the item to every class.
        if (requiredClass == null || requiredClass.Length == 0)
            return true;
        for (var i = 0; i < requiredClass.Length; ++i)
            if (requiredClass[i] == PlayerStats.PlayerClass.Any || requiredClass[i] == stats.PlayerSelectedClass_now)
                return true;
        return false;
    }

    /// <summary>The exact, player-readable reason an item cannot be worn right now (equip button
    /// tooltip): each failed gate named, several joined; empty when the item would equip.</summary>
    public static string EquipFailure(Item item, InventoryItem instance, PlayerStats stats)
    {
        if (item == null || instance == null || stats == null)
            return string.Empty;
        var classOk = ClassAllowed(item, stats);
        var rebirthRequired = TierRewardRules.RebirthRequiredToEquip(item, instance.quality);
        // These are the same three gates as RequirementsFailed, and both must stay in step so the
        // tooltip matches the button. An empty string means the item would equip, or that input is
        // missing.
        if (classOk && stats.PlayerLevel >= item.ItemLevel && stats.Total_rebirths >= rebirthRequired)
            return string.Empty;
        var parts = new List<string>();
        if (!classOk)
            parts.Add(L("ui.item.class", "Class") + ": " + string.Join("/", item.requiredClass.Select(c => L("class." + c.ToString().ToLowerInvariant(), c.ToString()))));
        if (stats.PlayerLevel < item.ItemLevel)
            parts.Add(L("ui.item.level.required", "Required level") + ": " + item.ItemLevel);
        if (stats.Total_rebirths < rebirthRequired)
            parts.Add(string.Format(L("ui.item.rebirth.required", "Rebirth {0} required"), rebirthRequired));
        return string.Join(" · ", parts);
    }

    internal static string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
}
