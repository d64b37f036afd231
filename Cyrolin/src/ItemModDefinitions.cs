/*
 * Defines the item mod IDs and how they turn into numbers. It lists which IDs may roll at a given
 * quality and gives each ID a raw base value, mostly from the item level. Each ID also has a grade
 * class, which picks the divisor and cap for its quality multiplier. ResolveFinalValue looks up a
 * temper multiplier, then ResolveFinalValueWithTemperMultiplier combines the base, the grade
 * multiplier, that temper multiplier and the elemental damage scale before handing off to
 * TemperTiers. PvP and boss jewelry IDs are checked before the built-in tables.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ItemModDefinitions
{
    /// <summary>
    /// These never enter the rolling pool, but TryGetRawBaseValue still gives them a base and
    /// GradeClassFor gives them the None class.
    /// </summary>
    public static readonly HashSet<int> RETIRED_FROM_ROLLING_MOD_IDS = new HashSet<int> { 18, 20, 21, 22 };
    /// <summary>
    /// Rollable only at quality 35 or higher. This covers 12, 17, 19 and 23 in the normal range and
    /// every training ID, 38 to 45.
    /// </summary>
    public static readonly HashSet<int> MASTERWORK_LOCKED_MOD_IDS = new HashSet<int> { 12, 17, 19, 23, 38, 39, 40, 41, 42, 43, 44, 45 };
    public static readonly HashSet<int> INTEGER_CLASS_MOD_IDS = new HashSet<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 24 };
    /// <summary>
    /// Index i of this array and of the resist array both map to element code i + 1.
    /// </summary>
    static readonly int[] ELEMENTAL_DAMAGE_MOD_IDS = new int[] { 25, 26, 27, 28, 29, 30 };
    static readonly int[] ELEMENTAL_RESIST_MOD_IDS = new int[] { 31, 32, 33, 34, 35, 36 };

    public enum ModGradeClass { None, Flat, Percent, Resist, Pool }

    public const int MOD_COUNT = 66;
    public const int NORMAL_MOD_MAX_ID = 24;
    public const int TRAINING_MOD_MIN_ID = 38;
    public const int TRAINING_MOD_MAX_ID = 45;
    public const int MASTERWORK_QUALITY_FLOOR = 35;
    public const int SUPREME_QUALITY_FLOOR = 50;

    // The item level is capped before the level-derived value is calculated.
    const int LEVEL_CLAMP_VALUE = 100;

    public const int ALL_RESIST_MOD_ID = 37;
    public const int ELEMENTAL_MOD_MIN_ID = 25;
    /// <summary>
    /// Equal to ALL_RESIST_MOD_ID, so 25..37 spans damage, per-element resist and all-resist.
    /// </summary>
    public const int ELEMENTAL_MOD_MAX_ID = 37;

    /// <summary>
    /// Each grade multiplier is 1 + steps / 100 / divisor, capped. With 600 steps, Flat gives 3,
    /// Percent gives 1.5 and Resist gives 1.25.
    /// </summary>
    const float FLAT_DIVISOR = 3f;
    const float FLAT_CAP = 5f;
    const float PERCENT_DIVISOR = 12f;
    const float PERCENT_CAP = 2f;
    const float RESIST_DIVISOR = 24f;
    const float RESIST_CAP = 1.5f;
    const float POOL_DIVISOR = 24f;
    const float POOL_CAP = 1.5f;
    /// <summary>
    /// Applied only to damage mods 25..30, on top of the grade and temper multipliers.
    /// </summary>
    const float ELEMENTAL_DAMAGE_SCALE = 3f;

    /// <summary>
    /// Builds an ascending list. At quality 34 it holds 16 IDs: 1 to 11, 13 to 16, and 24. At
    /// quality 35 it adds 12, 17, 19 and 23 plus the eight training IDs, for 28, before hidden mods
    /// are removed.
    /// </summary>
    public static List<int> GetNormalModCandidatePool(int quality)
    {
        List<int> pool = new List<int>();
        bool includeMasterworkLocked = quality >= MASTERWORK_QUALITY_FLOOR;
        for (int i = 1; i <= NORMAL_MOD_MAX_ID; i++)
            if (!RETIRED_FROM_ROLLING_MOD_IDS.Contains(i) &&
                (includeMasterworkLocked || !MASTERWORK_LOCKED_MOD_IDS.Contains(i)))
                pool.Add(i);

        // Below quality 35 this loop adds nothing, because every training ID is masterwork-locked.
        for (int i = TRAINING_MOD_MIN_ID; i <= TRAINING_MOD_MAX_ID; i++)
            if (includeMasterworkLocked || !MASTERWORK_LOCKED_MOD_IDS.Contains(i))
                pool.Add(i);

        // Mods hidden by the reward rules never roll from the normal pool.
        pool.RemoveAll(OrbRewardRules.IsModHidden);
        return pool;
    }

    public static int ClampItemLevel(int itemLevel)
    {
        // Only the upper bound is applied, so zero or negative levels pass through unchanged.
        return Mathf.Min(itemLevel, LEVEL_CLAMP_VALUE);
    }

    public static int ComputeModResult(int itemLevel)
    {
        int clampedItemLevel = ClampItemLevel(itemLevel);
        // Levels below 10 give 1. Otherwise the result is level / 10 + 1, rounded: level 37 gives
        // 5, and level 200 is capped to 100 and gives 11.
        return clampedItemLevel >= 10 ? Mathf.RoundToInt((clampedItemLevel / 10f) + 1f) : 1;
    }

    // Raw base value of a mod before the grade, temper and elemental multipliers.
    // Returns false for mods without a known base.
    public static bool TryGetRawBaseValue(int mod, int itemLevel, out float value)
    {
        value = 0f;
        // These checks run first, so their values take precedence over the switch below.
        if (PvpItemMods.IsMod(mod)) { value = PvpItemMods.BaseValue(mod); return true; }
        if (BossJewelry.IsMod(mod)) { value = BossJewelry.Amount(BossJewelry.Power(mod)); return true; }
        int clampedItemLevel = ClampItemLevel(itemLevel);
        int result = ComputeModResult(itemLevel);

        switch (mod)
        {
            // Integer mods scaled by item level.
            case 1:
            case 3:
            case 4:
            case 5:
            case 6:
            case 7:
                value = result;
                return true;

            case 2: // Eight extra points relative to the other level-scaled mods.
            case 24:
                value = result + 8;
                return true;

            case 8: // Armor uses the item level plus the masterwork floor.
                // Level 20 gives 55, and mod 9 at the same level gives 33.
                value = clampedItemLevel + MASTERWORK_QUALITY_FLOOR;
                return true;

            case 9: // 60% of the armor base.
                value = (clampedItemLevel + MASTERWORK_QUALITY_FLOOR) * 0.6f;
                return true;

            // Fixed bases.
            case 10: value = 1.5f; return true;
            case 11: value = 2.5f; return true;
            case 12: value = 2.5f; return true;
            case 13: value = 1f; return true;
            case 14: value = 2f; return true;
            case 15: value = 2f; return true;
            case 16: value = 1.5f; return true;
            case 17: value = 1.25f; return true;
            case 19: value = 2.5f; return true;
            case 23: value = 1.25f; return true;

            // Retired mods still resolve a base value even though they no longer roll.
            case 18: value = 2.5f; return true;
            case 20: value = 4f; return true;
            case 21: value = 4f; return true;
            case 22: value = 3f; return true;

            // Elemental damage scales with the item level.
            case 25:
            case 26:
            case 27:
            case 28:
            case 29:
            case 30:
                // Level 20 gives 19.25, before the threefold elemental damage scale.
                value = 0.35f * (clampedItemLevel + MASTERWORK_QUALITY_FLOOR);
                return true;

            // Elemental resistances.
            case 31:
            case 32:
            case 33:
            case 34:
            case 35:
            case 36:
                value = 3f;
                return true;

            case ALL_RESIST_MOD_ID:
                value = 1f;
                return true;

            // Training mods.
            case 38:
            case 39:
            case 40:
            case 41:
            case 42:
            case 43:
            case 44:
            case 45:
                value = 2f;
                return true;

            // Unknown IDs leave value at 0.
            default:
                return false;
        }
    }

    // Weapon elementals belong to right-hand gear; resistances to every other piece.
    public static bool IsWeaponSlot(Item.UseAs useAs) { return useAs == Item.UseAs.RightHand; }

    public static IReadOnlyList<int> GetElementalPool(bool isWeapon, bool includeAllResist = false)
    {
        // Clones keep callers from changing the static arrays.
        if (isWeapon) return (int[])ELEMENTAL_DAMAGE_MOD_IDS.Clone();
        if (!includeAllResist) return (int[])ELEMENTAL_RESIST_MOD_IDS.Clone();

        // Off-weapon with all-resist, the result is 31 to 36 followed by 37, seven entries.
        var pool = new int[ELEMENTAL_RESIST_MOD_IDS.Length + 1];
        ELEMENTAL_RESIST_MOD_IDS.CopyTo(pool, 0);
        pool[ELEMENTAL_RESIST_MOD_IDS.Length] = ALL_RESIST_MOD_ID;
        return pool;
    }

    // Elemental damage mods are valid only on weapons, resistances only off them.
    public static bool IsValidElementalPairing(IEnumerable<int> mods, bool isWeapon)
    {
        // IDs outside 25..37 are ignored, and an empty list is valid. Damage IDs 25..30 need
        // isWeapon true, while 31..37 need it false.
        foreach (int mod in mods)
        {
            if (mod < ELEMENTAL_MOD_MIN_ID || mod > ALL_RESIST_MOD_ID) continue;
            bool isDamageMod = mod >= ELEMENTAL_MOD_MIN_ID && mod <= 30;
            if (isWeapon != isDamageMod) return false;
        }
        return true;
    }

    // Elemental damage mods 25..30 and resistance mods 31..36 share the element codes 1..6.
    public static int ElementCodeForMod(int mod)
    {
        // For example, 27 gives 3 and 33 gives 3. All-resist 37 and non-elemental IDs give -1.
        if (mod >= ELEMENTAL_MOD_MIN_ID && mod <= 30) return mod - NORMAL_MOD_MAX_ID;
        if (mod >= 31 && mod <= 36) return mod - 30;
        return -1;
    }

    public static ModGradeClass GradeClassFor(int mod)
    {
        // PvP and boss checks come first. Any ID not listed below gets None, and therefore a
        // multiplier of 1.
        if (PvpItemMods.IsMod(mod)) return ModGradeClass.Percent;
        if (BossJewelry.IsMod(mod)) return ModGradeClass.Flat;
        switch (mod)
        {
            case 18:
            case 20:
            case 21:
            case 22:
                return ModGradeClass.None;
            case 8:
            case 9:
                return ModGradeClass.Pool;
            case 1: case 2: case 3: case 4: case 5:
            case 6: case 7: case 14: case 15: case 24:
            case 25: case 26: case 27: case 28: case 29: case 30:
            case 38: case 39: case 40: case 41: case 42: case 43: case 44: case 45:
                return ModGradeClass.Flat;
            case 10: case 11: case 12: case 13: case 16:
            case 17: case 19: case 23:
                return ModGradeClass.Percent;
            case 31: case 32: case 33: case 34: case 35: case 36: case 37:
                return ModGradeClass.Resist;
            default:
                return ModGradeClass.None;
        }
    }

    // Quality is clamped at 9050 before calculating this multiplier.
    public static float GetGradeMultiplier(int mod, int quality)
    {
        // Negative quality becomes 0.
        int fullGradeQuality = Mathf.Clamp(quality, 0, 9050);
        ModGradeClass gradeClass = GradeClassFor(mod);
        if (gradeClass == ModGradeClass.None) return 1f;

        float rawGradeSteps = QualityVariables.GetStatMultiplierForQuality(fullGradeQuality);
        switch (gradeClass)
        {
            case ModGradeClass.Flat:
                // The Flat cap of 5 is reached at 1200 steps. Percent caps at 2 from 1200 steps,
                // and Resist caps at 1.5 from 1200 steps.
                return Mathf.Min(1f + (rawGradeSteps / 100f / FLAT_DIVISOR), FLAT_CAP);
            case ModGradeClass.Percent:
                return Mathf.Min(1f + (rawGradeSteps / 100f / PERCENT_DIVISOR), PERCENT_CAP);
            case ModGradeClass.Resist:
            // Pool mods 8 and 9 share the resist divisor and cap, 24 and 1.5.
            case ModGradeClass.Pool:
                return Mathf.Min(1f + (rawGradeSteps / 100f / RESIST_DIVISOR), RESIST_CAP);
            default:
                return 1f;
        }
    }

    // Final value = raw base * grade multiplier * temper multiplier * elemental damage scale,
    // applied through the temper tiers' mod value rule.
    public static bool ResolveFinalValue(int mod, int itemLevel, int quality, int temperTier, out float value)
    {
        float temperMultiplier = TemperTiers.MultiplierFor(temperTier);
        return ResolveFinalValueWithTemperMultiplier(mod, itemLevel, quality, temperMultiplier, out value);
    }

    public static bool ResolveFinalValueWithTemperMultiplier(int mod, int itemLevel, int quality,
        float temperMultiplier, out float value)
    {
        value = 0f;
        // An unknown base returns false with value 0, before any multiplier is looked up.
        if (!TryGetRawBaseValue(mod, itemLevel, out float baseValue)) return false;

        float gradeMultiplier = GetGradeMultiplier(mod, quality);
        // Boss jewelry ignores temper and keeps only its grade multiplier.
        float totalMultiplier = gradeMultiplier * (BossJewelry.IsMod(mod) ? 1f : temperMultiplier);
        bool hasElementalScalar = mod >= ELEMENTAL_MOD_MIN_ID && mod <= 30;
        if (hasElementalScalar) totalMultiplier *= ELEMENTAL_DAMAGE_SCALE;
        value = TemperTiers.ApplyMultiplierToModValue(mod, baseValue, totalMultiplier);
        return true;
    }
}
