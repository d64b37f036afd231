/*
 * Looks up per-class combat-training weights and per-stat level caps. Points reads a flat table
 * whose row is class times five plus event and whose column is one of eight stats. TrainsStat
 * scans the five event rows of one class. FixedSplit reads a separate one-row-per-class table.
 * CapLevel divides a tier-indexed cap by a stat weight from ProgressionLimits. TrainingTotal
 * scales experience by five without overflowing.
 */
using System;

/// <summary>
/// Combat training weights and point caps.
/// </summary>
public static class CombatTraining
{
    public const int VERSION = 1;
    /// <summary>
    /// Also the row stride of POINTS, so its 20 rows are four classes of five event rows each, in
    /// the order of the Event enum.
    /// </summary>
    public const int EVENT_COUNT = 5;
    public const int TRAINING_PER_EXP = 5;
    public const float MIN_FIGHT_EVENTS = 1f;
    public const int CLASS_COUNT = 4;

    // Event order:
    // HIT_DEALT, HIT_TAKEN, DODGE, CAST, CRIT.
    private static readonly float[][] POINTS =
    {
        new[] { 0.314813f, 0.0000907833f, 0f, 0f, 0f, 0f, 0f, 0f },
        new[] { 0f, 0f, 0f, 0.628596974f, 0f, 0.628596974f, 0.628596974f, 0.000198309f },
        new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.0288177f },
        new[] { 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f },
        new[] { 0f, 0.00321003f, 0f, 0f, 0f, 0f, 0f, 0f },
        new[] { 0f, 0.00007671741179f, 0.2660362879f, 0f, 0f, 0f, 0f, 0f },
        new[] { 0f, 0f, 0f, 0.44084898f, 0f, 0.44084898f, 0.44084898f, 0.000139079f },
        new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.0145977f },
        new[] { 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f },
        new[] { 0f, 0.00265728f, 0f, 0f, 0f, 0f, 0f, 0f },
        new[] { 0f, 0.000135184f, 0.468783894f, 0f, 0f, 0f, 0f, 0f },
        new[] { 0f, 0f, 0f, 1f, 0f, 1f, 1f, 0.000315479f },
        new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.0749538946f },
        new[] { 0f, 0f, 0f, 0f, 0.8892273315f, 0f, 0f, 0f },
        new[] { 0f, 0.007422016974f, 0f, 0f, 0f, 0f, 0f, 0f },
        new[] { 0.2368298348f, 0.000068295f, 0f, 0f, 0f, 0f, 0f, 0f },
        new[] { 0f, 0f, 0f, 0.4184954552f, 0f, 0.4184954552f, 0.4184954552f, 0.0001320258236f },
        new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.03183031005f },
        new[] { 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f },
        new[] { 0f, 0.0040042f, 0f, 0f, 0f, 0f, 0f, 0f }
    };

    /// <summary>
    /// One row per class and eight stat columns, with no event dimension; FixedSplit indexes it
    /// directly by class.
    /// </summary>
    private static readonly float[][] FIXED_SPLIT =
    {
        new[] { 1f, 0.0013732f, 0f, 1f, 1f, 1f, 1f, 0.00630957f },
        new[] { 0f, 0.0013732f, 1f, 1f, 1f, 1f, 1f, 0.00630957f },
        new[] { 0f, 0.0013732f, 1f, 1f, 1f, 1f, 1f, 0.00630957f },
        new[] { 1f, 0.0013732f, 0f, 1f, 1f, 1f, 1f, 0.00630957f }
    };

    /// <summary>
    /// The numeric values are the event indexes passed to Points as ints, and they match the row
    /// order listed above POINTS.
    /// </summary>
    public enum Event
    {
        HitDealt = 0,
        HitTaken = 1,
        Dodge = 2,
        Cast = 3,
        Critical = 4
    }

    /// <summary>
    /// 51 entries indexed by hero tier; CapLevel clamps tiers past the end to the last entry.
    /// </summary>
    private static readonly int[] CAP_WEIGHT1_LEVEL =
    {
        247, 247, 247, 247, 247, 247, 247, 247, 247, 247, 247, 250, 254, 257, 261,
        264, 268, 271, 275, 279, 283, 286, 290, 294, 298, 302, 306, 311, 315, 319,
        323, 328, 332, 337, 341, 346, 351, 355, 360, 365, 370, 375, 380, 385, 390,
        396, 401, 406, 412, 418, 423
    };

    public static bool ClientRulesOn = false;

    public static float Points(int classIndex, int trainingEvent, int stat)
    {
        // Any out-of-range class, event or stat yields 0 rather than an exception; stat must be 0
        // to 7 to match the eight columns.
        if (classIndex < 0 || classIndex >= CLASS_COUNT ||
            trainingEvent < 0 || trainingEvent >= EVENT_COUNT ||
            stat < 0 || stat >= 8)
        {
            return 0f;
        }
        // Example: class 2 with Dodge (2) reads row 2*5+2 = 12.
        return POINTS[classIndex * EVENT_COUNT + trainingEvent][stat];
    }

    /// <summary>Whether any training event lane sends points to this stat.</summary>
    public static bool TrainsStat(int classIndex, int stat)
    {
        for (int trainingEvent = 0; trainingEvent < EVENT_COUNT; trainingEvent++)
        {
            // Only a positive weight counts. An invalid class index makes every Points call return
            // 0, so the method returns false.
            if (Points(classIndex, trainingEvent, stat) > 0f) return true;
        }
        return false;
    }

    /// <summary>Class/stat lane weight used by shared fixed-point systems.</summary>
    public static float FixedSplit(int classIndex, int stat)
    {
        if (classIndex < 0 || classIndex >= CLASS_COUNT ||
            stat < 0 || stat >= 8)
        {
            return 0f;
        }
        return FIXED_SPLIT[classIndex][stat];
    }

    public static int HeroTier(int difficultyUnlocked, int rebirths)
    {
        // Any value returned here is accepted by CapLevel, which clamps a hero tier into the cap
        // table's range.
        return TierRewardRules.Selectable(difficultyUnlocked, rebirths);
    }

    /// <summary>
    /// total = min(9000, floor(WEIGHT1_LEVEL[tier] / statWeight)), at least 1.
    /// </summary>
    public static int CapLevel(int heroTier, int stat)
    {
        // Example: tier -3 becomes 0 and tier 80 becomes 50, the last index.
        int tier = Math.Max(0, Math.Min(CAP_WEIGHT1_LEVEL.Length - 1, heroTier));
        // The float quotient is truncated by the int cast. Example: tier 11 reads 250, and a stat
        // weight of 0.5 gives 500.
        int cap = (int)(CAP_WEIGHT1_LEVEL[tier] / ProgressionLimits.TrainingStatWeight(stat));
        // Keeps the cap between 1 and 9000. Example: 423 divided by a weight of 0.02 is 21150,
        // which becomes 9000.
        return Math.Max(1, Math.Min(9000, cap));
    }

    /// <summary>5x training per stat exp.</summary>
    public static long TrainingTotal(long exp)
    {
        // Zero or negative experience gives no training.
        if (exp <= 0) return 0;
        // Any exp above long.MaxValue / 5 would overflow and wrap negative, so the total saturates
        // at long.MaxValue instead.
        return exp <= long.MaxValue / TRAINING_PER_EXP
            ? exp * TRAINING_PER_EXP : long.MaxValue;
    }
}
