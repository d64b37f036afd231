/*
 * Turns player, rebirth, training and milestone values into numbers and display text.
 * ProgressionFormat prints levels, rebirths and EXP. ProgressionLimits holds the tuning constants
 * and pure functions for EXP curves, level points, quality caps, rebirth carry-over and the 27
 * rebirth milestones. RequiredExpForLevel is the core curve: LevelFromExp inverts it, and the
 * rebirth and quest helpers scale from it. Results that overflow are capped at long.MaxValue,
 * which Compact prints as "MAX".
 */
using System;
using System.Globalization;

public static class ProgressionFormat
{
    public static string Level(int value)
    {
        // Invariant culture keeps the comma grouping whatever the device locale: 1234 prints as "L
        // 1,234".
        return "L " + value.ToString("#,##0", CultureInfo.InvariantCulture);
    }

    public static string Rebirth(int value)
    {
        return "R " + value.ToString("#,##0", CultureInfo.InvariantCulture);
    }

    public static string Exp(long value)
    {
        return Compact(value);
    }

    // Up to 999,999 is written in full; above that as M, B or T with two decimals.
    public static string Compact(long value)
    {
        // long.MaxValue is the saturated result of FloorToLong, so it is shown as a cap rather
        // than a number.
        if (value == long.MaxValue) return "MAX";
        if (value < 0L) return value.ToString("#,##0", CultureInfo.InvariantCulture);

        decimal amount = value;
        if (amount <= 999999m) return value.ToString("#,##0", CultureInfo.InvariantCulture);

        string suffix = "M";
        decimal unit = 1000000m;
        if (amount >= 1000000000000m)
        {
            suffix = "T";
            unit = 1000000000000m;
        }
        else if (amount >= 1000000000m)
        {
            suffix = "B";
            unit = 1000000000m;
        }

        // Example: 1,234,567 / 1,000,000 rounds to 1.23, giving "1.23M"; 2,500,000 gives "2.5M"
        // because "0.##" drops trailing zeros.
        decimal scaled = Math.Round(amount / unit, 2, MidpointRounding.AwayFromZero);
        // Rounding can reach the next unit: 999,995,000 becomes 999.995M, which rounds to 1000.00
        // and is shown as "1B".
        if (scaled >= 1000m && suffix != "T")
        {
            scaled /= 1000m;
            suffix = suffix == "M" ? "B" : "T";
        }
        return scaled.ToString("0.##", CultureInfo.InvariantCulture) + suffix;
    }
}

public static class ProgressionLimits
{
    public const int VERSION = 4;

    public const int MAX_REBIRTH = 9000;
    public const int PVP_REBIRTH_CAP = 40;
    public const int TITLE_REBIRTH_MILESTONE_BASE = 2000;
    public const int MILESTONE_TITLE_COUNT = 27;
    public const int MILESTONE_ICON_COUNT = 9;
    public const int LEVEL_CAP_BELOW_REBIRTH_30 = 150;
    public const int MAX_PLAYER_LEVEL_CAP = 9000;
    public const int OLD_LEVEL_CAP = 300;

    public const int LEVEL_POINTS_PER_LEVEL = 3;
    public const int REBIRTH_POINTS_PER_REBIRTH = 10;

    public const int MAX_STAT_TRAINING = 9000;
    public const int TRAINING_LEVELS_PER_ORB = 1;
    public const int TRAINING_ORB_START_REBIRTH = 30;
    public const double TRAINING_EXP_BASE = 1000.0;
    public const double TRAINING_EXP_EXPONENT = 2.2;
    public const int TRAINING_EXP_GAIN_MULTIPLIER = 10;
    public const float TRAINING_DEX_WEIGHT = 20f;
    public const float TRAINING_AGI_WEIGHT = 10f;

    public const int FUNNEL_CAP_BASIS_POINTS = 5000;

    /// <summary>
    /// AGI weighs 10, DEX 20, and every other stat 1.
    /// </summary>
    public static float TrainingStatWeight(int stat)
    {
        if (stat == PlayerStats.AsInt(PlayerStats.stat_names.AGI)) return TRAINING_AGI_WEIGHT;
        if (stat == PlayerStats.AsInt(PlayerStats.stat_names.DEX)) return TRAINING_DEX_WEIGHT;
        return 1f;
    }
    public const int TRAINING_MOD_MIN_ID = 38;
    public const int TRAINING_MOD_MAX_ID = 45;
    public const int MAX_BULK_CONSUME = 200;

    public const float REBIRTH_STAT_MULTIPLIER = 0.04f;

    public const double EXP_BASE = 1000.0;
    public const double EXP_EXPONENT = 1.65;
    public const double EXP_EXPONENT_PER_REBIRTH = 0.03;
    public const int EXP_CURVE_FREEZE_REBIRTH = 30;
    public const int EXP_CURVE_V3_PIVOT_LEVEL = 150;
    public const double MOB_EXP_BASE = 100.0;
    public const double MOB_EXP_COEF = 8.0;
    public const double MOB_EXP_POWER = 1.5;
    public const double MOB_EXP_REWARD_SCALE = 0.0971;
    public const double KNOB_EXP_STEP = 1.03;
    public const double KNOB_HP_STEP = 1.02;
    public const int KNOB_STEPS = 50;

    public const double REBIRTH_LP_CONVERSION_RATE = 0.10;
    public const int REBIRTH_LP_CONVERSION_CAP = 150;
    public const int QUALITY_BASE_CAP = 80;
    public const int QUALITY_PER_REBIRTH = 1;
    public const int QUALITY_UNLOCK_START_REBIRTH = 30;
    public const int QUALITY_ABSOLUTE_MAX = 9050;
    public const int REBIRTH_LP_CONVERSION_START_REBIRTH = 30;

    /// <summary>
    /// Each of the three id ranges maps its eight ids to stat indexes 0..7; for example, 29313
    /// gives 3. Any other id gives -1.
    /// </summary>
    public static int TrainingOrbStatIndex(int itemId)
    {
        if (itemId >= 29200 && itemId <= 29207) return itemId - 29200;
        if (itemId >= 29300 && itemId <= 29307) return itemId - 29300;
        if (itemId >= 29310 && itemId <= 29317) return itemId - 29310;
        return -1;
    }

    // Ten 10-step milestones, nine 100-step milestones, eight 1,000-step milestones.
    public static int MilestoneTierForRebirth(int rebirths)
    {
        // Rebirths 10..100 map to tiers 0..9, so 100 lands here as tier 9.
        if (rebirths > 0 && rebirths <= 100 && rebirths % 10 == 0) return rebirths / 10 - 1;
        // The bound 200 comes from MAX_BULK_CONSUME; rebirths 200..1000 map to tiers 10..18.
        if (rebirths >= MAX_BULK_CONSUME && rebirths <= 1000 && rebirths % 100 == 0) return 10 + rebirths / 100 - 2;
        // Rebirths 2000..9000 map to tiers 19..26; any other count, such as 150 or 1500, gives -1.
        if (rebirths >= TITLE_REBIRTH_MILESTONE_BASE && rebirths <= 9000 && rebirths % 1000 == 0)
            return 10 + 9 + rebirths / 1000 - 2;
        return -1;
    }

    // Inverse of the tier layout above (0..26). Out-of-range tiers mean "none".
    public static int MilestoneRebirthForTier(int tier)
    {
        if (tier < 0 || tier >= MILESTONE_TITLE_COUNT) return 0;
        if (tier < 10) return (tier + 1) * 10;
        if (tier < 19) return (tier - 9 + 1) * 100;
        // Example: tier 19 gives (19 - 17) * 1000 = 2000, and tier 26 gives 9000.
        return (tier - 17) * 1000;
    }

    public static int MilestoneTitleId(int tier)
    {
        // Title ids run from 2000 for tier 0 to 2026 for tier 26.
        return tier >= 0 && tier < MILESTONE_TITLE_COUNT ? TITLE_REBIRTH_MILESTONE_BASE + tier : 0;
    }

    public static int MilestoneIconIndex(int tier)
    {
        // 27 / 9 = 3, so each icon covers three consecutive tiers: tier 10 uses icon 3.
        return tier >= 0 && tier < MILESTONE_TITLE_COUNT ? tier / (MILESTONE_TITLE_COUNT / MILESTONE_ICON_COUNT) : -1;
    }

    public static int HighestMilestoneTierReached(int rebirths)
    {
        int highest = -1;
        for (int tier = 0; tier < MILESTONE_TITLE_COUNT; tier++)
        {
            // The loop can stop early because tier rebirth counts only increase. Example: 250
            // rebirths reaches tier 10 (200) but not tier 11 (300), so the result is 10. Zero
            // rebirths returns -1.
            if (MilestoneRebirthForTier(tier) > rebirths) break;
            highest = tier;
        }

        return highest;
    }

    public static long CarriedExpOnRebirth(long currentExp, int rebirthsBefore)
    {
        // Below 30 rebirths nothing carries over; from 30 on, only the EXP beyond the level-150
        // requirement at the current rebirth count is kept.
        if (rebirthsBefore < EXP_CURVE_FREEZE_REBIRTH) return 0L;
        long pivotExp = RequiredExpForLevel(EXP_CURVE_V3_PIVOT_LEVEL, rebirthsBefore);
        return currentExp > pivotExp ? currentExp - pivotExp : 0L;
    }

    public static long ExpAfterRebirth(long currentExp, int rebirthsBefore)
    {
        // A base of 1001 is just above RequiredExpForLevel(1) = 1000 and below the level-2
        // requirement, so a rebirth with no carry starts at level 1.
        return 1001L + CarriedExpOnRebirth(currentExp, rebirthsBefore);
    }

    public static int QualityCapForRebirth(int rebirths)
    {
        // Rebirths are clamped to 0..9000. At 9000 the cap is 80 + 8970 = 9050, exactly
        // QUALITY_ABSOLUTE_MAX; at 130 it is 180.
        int effectiveRebirths = Math.Max(0, Math.Min(rebirths, MAX_PLAYER_LEVEL_CAP));
        int unlocked = Math.Max(0, effectiveRebirths - QUALITY_UNLOCK_START_REBIRTH);
        return Math.Min(QUALITY_ABSOLUTE_MAX, QUALITY_BASE_CAP + unlocked * QUALITY_PER_REBIRTH);
    }

    public static int RebirthRequiredForQuality(int quality)
    {
        // This inverts QualityCapForRebirth above 80: quality 180 needs 30 + 100 = 130 rebirths.
        return quality <= QUALITY_BASE_CAP ? 0 : QUALITY_UNLOCK_START_REBIRTH + quality - QUALITY_BASE_CAP;
    }

    public static int RebirthConversionPoints(int level, int rebirthsBefore)
    {
        if (rebirthsBefore < REBIRTH_LP_CONVERSION_START_REBIRTH) return 0;
        // Only points earned beyond level 150 (450 points) count. Example: level 300 has 600
        // points, so 150 extra, and 10% of that floors to 15.
        int extraPoints = Math.Max(0, LevelPointsAtLevel(level) - LevelPointsAtLevel(LEVEL_CAP_BELOW_REBIRTH_30));
        return Math.Min(REBIRTH_LP_CONVERSION_CAP, (int)Math.Floor(extraPoints * REBIRTH_LP_CONVERSION_RATE));
    }

    /// <summary>
    /// The long cast happens before the multiply: 40 rebirths allows (40 - 30) * 150 = 1500.
    /// </summary>
    public static long RebirthConversionLimit(int rebirths) { return (long)Math.Max(0, rebirths - REBIRTH_LP_CONVERSION_START_REBIRTH) * REBIRTH_LP_CONVERSION_CAP; }

    // Three points per level through 150, one per level through 300,
    // one per five levels through 1,000, then one per fifty levels.
    public static int LevelPointsAtLevel(int level)
    {
        int remaining = Math.Max(0, Math.Min(level, MAX_PLAYER_LEVEL_CAP));
        if (remaining <= LEVEL_CAP_BELOW_REBIRTH_30) return remaining * LEVEL_POINTS_PER_LEVEL;
        if (remaining <= OLD_LEVEL_CAP) return 450 + (remaining - LEVEL_CAP_BELOW_REBIRTH_30);

        int points = 600;
        // Example: level 1000 gives 600 + 700 / 5 = 740, and level 2000 adds 1000 / 50, for 760.
        points += (Math.Min(remaining, 1000) - OLD_LEVEL_CAP) / 5;
        if (remaining > 1000) points += (remaining - 1000) / 50;

        return points;
    }

    public static long RequiredExpForLevel(int level, int rebirths)
    {
        if (level <= 0) return 0L;

        int effectiveRebirths = Math.Min(MAX_PLAYER_LEVEL_CAP, Math.Max(0, rebirths));
        // The exponent rises by 0.03 per rebirth. At rebirth 0, level 10 needs 1000 * 10^1.65,
        // about 44,668.
        double exponent = EXP_EXPONENT + effectiveRebirths * EXP_EXPONENT_PER_REBIRTH;
        return FloorToLong(EXP_BASE * Math.Pow(level, exponent));
    }

    public static long QuestExpForRebirth(long baseExp, int rebirths)
    {
        if (baseExp <= 0L || rebirths <= 0) return Math.Max(0L, baseExp);

        // Scale quest EXP by how much the level-150 requirement grew with rebirths.
        double multiplier = (double)RequiredExpForLevel(EXP_CURVE_V3_PIVOT_LEVEL, rebirths) / RequiredExpForLevel(EXP_CURVE_V3_PIVOT_LEVEL, 0);
        return FloorToLong(baseExp * multiplier);
    }

    public static int LevelFromExp(long current, int rebirths)
    {
        if (current <= 0L) return 0;

        int effectiveRebirths = Math.Min(MAX_PLAYER_LEVEL_CAP, Math.Max(0, rebirths));
        // Players below 30 rebirths cannot pass level 150.
        int levelCap = effectiveRebirths < EXP_CURVE_FREEZE_REBIRTH
            ? LEVEL_CAP_BELOW_REBIRTH_30 : MAX_PLAYER_LEVEL_CAP;
        // At up to 30 rebirths the level comes from the closed-form float inverse. Example:
        // 1,000,000 EXP at rebirth 0 floors 1000^(1/1.65) ≈ 65.8 to 65.
        if (effectiveRebirths <= EXP_CURVE_FREEZE_REBIRTH)
            return Math.Min(levelCap, LegacyFloatLevelFromExp(current, effectiveRebirths));

        // Highest level whose exact required EXP is reached; no extra tolerance.
        int low = 0, high = levelCap;
        while (low < high)
        {
            // The midpoint rounds up, so setting low = mid always makes progress and the loop
            // ends.
            int mid = low + (high - low + 1) / 2;
            if (RequiredExpForLevel(mid, effectiveRebirths) <= current) low = mid;
            else high = mid - 1;
        }
        while (low < levelCap && RequiredExpForLevel(low + 1, effectiveRebirths) <= current) low++;
        while (low > 0 && RequiredExpForLevel(low, effectiveRebirths) > current) low--;
        return low;
    }

    private static int LegacyFloatLevelFromExp(long current, int rebirths)
    {
        float currentF = current, requiredBase = 1000f, exponent = 1.65f;
        return (int)UnityEngine.Mathf.Floor(UnityEngine.Mathf.Pow(currentF / requiredBase,
            1f / (exponent + rebirths * (float)EXP_EXPONENT_PER_REBIRTH)));
    }

    public static long TrainingExpForLevel(int level)
    {
        if (level <= 0) return 0L;
        int cappedLevel = Math.Min(level, MAX_STAT_TRAINING);
        // Example: level 10 needs 1000 * 10^2.2, about 158,489.
        return FloorToLong(TRAINING_EXP_BASE * Math.Pow(cappedLevel, TRAINING_EXP_EXPONENT));
    }

    public static int TrainingLevelFromExp(long exp)
    {
        if (exp <= 0L) return 0;

        // Binary search over 0..9000, like LevelFromExp; any EXP below 1000 gives level 0.
        int low = 0, high = MAX_STAT_TRAINING;
        while (low < high)
        {
            int mid = low + (high - low + 1) / 2;
            if (TrainingExpForLevel(mid) <= exp) low = mid;
            else high = mid - 1;
        }
        return low;
    }

    private static long FloorToLong(double value)
    {
        if (value <= 0.0 || double.IsNaN(value)) return 0L;
        // A double cannot hold long.MaxValue exactly, so this literal is 2^63; larger results,
        // including infinite ones from Pow, saturate instead of overflowing the cast.
        if (value >= 9223372036854775807.0) return long.MaxValue;
        return (long)Math.Floor(value);
    }
}
