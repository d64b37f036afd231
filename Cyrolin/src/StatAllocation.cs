using UnityEngine;

/// <summary>
/// Single source of truth for how spendable level points and rebirth points translate
/// into character stats.
/// </summary>
public static class StatAllocation
{
    /// <summary>Version of the per-point weight table below.</summary>
    public const int VERSION = 1;

    /// <summary>Number of allocatable stats in the point arrays (stat indices 0-8).</summary>
    public const int STAT_COUNT = 9;

    /// <summary>Number of spendable stats.</summary>
    public const int SPENDABLE_STAT_COUNT = 8;

    /// <summary>Per-point weight for Dexterity (stat index 1). Worth 80 generic level points.</summary>
    public const float DEX_POINT_WEIGHT = 80f;

    /// <summary>Per-point weight for Agility (stat index 7). Worth 40 generic level points.</summary>
    public const float AGI_POINT_WEIGHT = 40f;

    /// <summary>
    /// Per-point weight for Defence (stat index 5) and Magic Defence (stat index 6).
    /// Worth 4 generic level points each, so 25 DEF or 25 MDEF points is worth 100 points.
    /// </summary>
    public const float DEF_POINT_WEIGHT = 4f;
    public const float MDEF_POINT_WEIGHT = 4f;

    /// <summary>Default training divisor per level.</summary>
    public const float DEFAULT_TRAINING_DIVISOR_PER_LEVEL = 5f;

    /// <summary>Per-point weight for a stat index; 1 for any stat not listed above.</summary>
    public static float PointWeight(int stat)
    {
        switch (stat)
        {
            case 1: return DEX_POINT_WEIGHT;
            case 5: return DEF_POINT_WEIGHT;
            case 6: return MDEF_POINT_WEIGHT;
            case 7: return AGI_POINT_WEIGHT;
            default: return 1f;
        }
    }

    /// <summary>Per-stat contribution as (levelPoints + rebirthPoints) * PointWeight(stat).</summary>
    public static float Contribution(int stat, int levelPoints, int rebirthPoints)
    {
        // The long sum keeps two large point counts from wrapping before the float product.
        // int.MaxValue plus 1 in int would turn negative.
        return (levelPoints + (long)rebirthPoints) * PointWeight(stat);
    }

    /// <summary>
    /// Final displayed value for stat index stat:
    /// round((points + training) * (rebirths * mult + 1) + mods)
    /// </summary>
    public static float TotalStat(int stat, StatTotalInputs inputs)
    {
        // Training is added before rebirth scaling, so rebirths multiply it too, while mods are
        // added unscaled. Points 10 at weight 1, training 2, 3 rebirths at 0.5 and mods 4 give 34.
        float training = TrainingMultiplier(inputs.trainingLevel, inputs.trainingDivisorPerLevel, stat);
        // Mathf.Round sends an exact .5 to the even neighbour.
        return Mathf.Round((Contribution(stat, inputs.levelPoints, inputs.rebirthPoints) + training) * (inputs.rebirths * inputs.rebirthMultiplier + 1f) + inputs.mods);
    }

    /// <summary>
    /// Final displayed value for stat index stat under PvP formula:
    /// round((points + training) * (rebirths * mult + 1) + mods)
    /// </summary>
    public static float TotalStatPvp(int stat, StatTotalInputs inputs)
    {
        // inputs is a struct copy, so this cap does not reach the caller.
        inputs.rebirths = PvpRebirthCount(inputs.rebirths);

        return TotalStat(stat, inputs);
    }

    /// <summary>
    /// Server's PvP rebirth multiplier rule: rebirths are capped at 40.
    /// </summary>
    public static int PvpRebirthCount(int rebirths)
    {
        // Negative counts pass through unchanged.
        return Mathf.Min(rebirths, 40);
    }

    /// <summary>
    /// Training level over the divisor per level, times the stat's training weight.
    /// </summary>
    public static float TrainingMultiplier(float trainingLevel, float divisorPerLevel, int statIndex)
    {
        // A zero divisor gives an infinite result, or NaN at training level zero.
        return (trainingLevel / divisorPerLevel) * ProgressionLimits.TrainingStatWeight(statIndex);
    }

    /// <summary>Weight one spendable point adds without training, before multiplication by the rebirth factor.</summary>
    public static float PointGain(int stat, int rebirths, float rebirthMultiplier) =>
        PointWeight(stat) * (rebirths * rebirthMultiplier + 1f);

    public struct StatTotalInputs
    {
        public int levelPoints;
        public int rebirthPoints;
        public int rebirths;
        public int trainingLevel;
        public float trainingDivisorPerLevel;
        public float rebirthMultiplier;
        public float mods;
    }

}
