/*
 * Defines the profession skill curve and action odds. Total XP per level follows a doubling curve
 * that LevelForXp inverts by scanning upward. Tiers map to required levels two per tier, and these
 * set the skill cap that CappedXp enforces. SuccessChance and Succeeds turn a level gap and a
 * caller-supplied roll into an outcome.
 */
using System;
using UnityEngine;

public static class ProfessionRules
{
    public const int MIN_LEVEL = 1;
    public const int MAX_LEVEL = 100;
    public const int LEVELS_PER_TIER = 2;
    public const double XP_DOUBLING_LEVELS = 7.0;
    public const double XP_BASE = 1000.0;

    public const double MAX_SUCCESS_CHANCE = 0.99;
    public const double ACTION_SUCCESS_AT_NEEDED = 0.60;
    public const double ACTION_SUCCESS_MAX = 0.95;
    public const int FREE_UPGRADE_MAX_LEVEL = 5;
    public const int TIER_ZERO_CAP = 10;
    public const string TIER_ZERO_SWITCH = "profession_tier0";
    /// <summary>
    /// Mutable static: when set, the skill cap never falls below 10 instead of 1.
    /// </summary>
    public static bool TierZeroOn = false;

    // Total XP doubles every XP_DOUBLING_LEVELS levels, rounded to the nearest integer.
    public static long TotalXpForLevel(int level)
    {
        // Out-of-range levels are clamped to 1..100, so level 1 always needs 0 XP. Level 8 needs
        // 1000, level 15 needs 3000, and level 100 needs about 18.09 million.
        level = Math.Max(1, Math.Min(MAX_LEVEL, level));
        double exact = XP_BASE * (Math.Pow(2.0, (level - 1) / XP_DOUBLING_LEVELS) - 1.0);
        return (long)Math.Round(exact);
    }

    public static int LevelForXp(long xp)
    {
        int level = 1;
        while (level < MAX_LEVEL && xp >= TotalXpForLevel(level + 1)) level++;
        return level;
    }

    public static int NeededLevel(int tier) { return Math.Max(0, Math.Min(MAX_LEVEL, LEVELS_PER_TIER * tier)); }

    public static int SkillCap(int highestTier)
    {
        return Math.Max(TierZeroOn ? TIER_ZERO_CAP : 1, NeededLevel(highestTier));
    }

    /// <summary>
    /// Rounds up: levels 5 and 6 are both tier 3, and level 0 or below is tier 0.
    /// </summary>
    public static int TierForLevel(int level) { return (Math.Max(0, level) + LEVELS_PER_TIER - 1) / LEVELS_PER_TIER; }

    // XP gains stop at the total XP of the skill cap.
    public static long CappedXp(long currentXp, long gain, int highestTier)
    {
        long capped = TotalXpForLevel(SkillCap(highestTier));
        // XP already above the cap is returned unchanged, not reduced, and a zero or negative gain
        // changes nothing.
        if (currentXp >= capped || gain <= 0L) return currentXp;
        return Math.Min(capped, currentXp + gain);
    }

    public static double SuccessChance(int level, int neededLevel, double atNeeded, double perLevel, double max)
    {
        if (level < neededLevel) return 0.0;
        double chance = atNeeded + perLevel * (level - neededLevel);
        if (double.IsNaN(chance)) return 0.0;
        // The result never exceeds 0.99, even when a larger max is passed.
        return Math.Max(0.0, Math.Min(Math.Min(max, MAX_SUCCESS_CHANCE), chance));
    }

    // Deterministic rng: 0 <= roll < 1 ; chance is the exact success chance.
    public static bool Succeeds(double chance, double roll) { return roll < chance; }
}
