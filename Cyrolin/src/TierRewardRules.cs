using System;

/// <summary>
/// Converts a kill's character level into a reward tier and draws its loot quality.
/// </summary>
public static class TierRewardRules
{
    public const string QUALITY_RANGES_FLAG = "quality_ranges_v1";
    public static bool QualityRangesOn;
    public const int QUALITY_ROLL_COUNT = 10000;
    /// <summary>Extra useful qualities at the far end of every toggled quality range.</summary>
    public static int QualityTopOffset => QualityRangesOn ? QUALITY_TOP_OFFSET : 0;
    public const int QUALITY_TOP_OFFSET = 7;
    const int TIER_50_TOP_QUALITY = 97;
    const int LATE_TIER_EQUIP_OFFSET = 57;
    public const int MaximumRecordedQuality = 247;
    const int TIER_50_WIDTH = 10;
    const double TIER_50_STEP = 0.7;
    /// <summary>Largest stat ratio between the top and bottom of a quality range.</summary>
    public const double QUALITY_TOP_SPREAD = 1.155;
    /// <summary>
    /// Ten plus rebirths, where negative rebirths count as zero, capped at CombatCap. 5 rebirths
    /// give tier 15.
    /// </summary>
    public static int RebirthTier(int rebirths) =>
        TIER_50_WIDTH + Math.Min(DifficultyTable.CombatCap - TIER_50_WIDTH, Math.Max(0, rebirths));

    /// <summary>Ordinary equipment quality cap for a tier.</summary>
    public static int QualityMax(int tier) => LegacyQualityMax(tier) + (QualityRangesOn ? Math.Max(0, Math.Min(tier, DifficultyTable.CombatCap) - 50) : 0);
    /// <summary>The v1 per-tier ladder before the tier-50 quality-range expansion.</summary>
    public static int LegacyQualityMax(int tier) => 45 + 9 * Math.Max(0, Math.Min(50, tier) - TIER_50_WIDTH) / 8;
    /// <summary>Highest useful quality from a kill-loot drop.</summary>
    public static int QualityDropMax(int tier) => QualityMax(tier) + QualityTopOffset;
    /// <summary>
    /// With ranges off, 18 rebirths give tier 28 and quality 45 + 9*18/8 = 65 after integer
    /// division.
    /// </summary>
    public static int QualityMaxForRebirth(int rebirths) => QualityDropMax(RebirthTier(rebirths));

    /// <summary>Lowest quality in the tier's rarity range.</summary>
    public static int QualityMin(int tier)
    {
        // With ranges off, the range is just the top quality and the one below it.
        if (!QualityRangesOn)
            return QualityMax(tier) - 1;

        var maximumTierQuality = QualityDropMax(tier);
        return maximumTierQuality - QualityWidth(tier) + 1;
    }

    /// <summary>Number of consecutive ordinary qualities at the tier's top.</summary>
    public static int QualityWidth(int tier)
    {
        // Starts at ten wide and widens until the top and bottom stat factors differ by at least
        // 1.155. Tops of 97 or less stay ten wide.
        int maxQuality = QualityDropMax(tier);
        int width = TIER_50_WIDTH;
        if (maxQuality <= TIER_50_TOP_QUALITY)
            return width;

        double topFactor = StatFactor(maxQuality);
        while (topFactor / StatFactor(maxQuality - width + 1) < QUALITY_TOP_SPREAD)
            width++;
        return width;
    }

    static double StatFactor(int quality) => 1.0 + QualityVariables.GetStatMultiplierForQuality(quality) / 100.0;

    /// <summary>Converts one uniform deterministic kill loot roll into a quality.</summary>
    public static int RollQuality(int tier, int roll)
    {
        // Expects roll in 0..9999.
        int minQuality = QualityMin(tier);
        int range = QualityDropMax(tier) - minQuality + 1;
        // Ten-wide ranges use fixed thresholds. Rolls 0..3086 give the lowest quality, and rolls
        // of 9875 or more give the top one.
        if (range == TIER_50_WIDTH)
        {
            for (int i = 0; i < QUALITY_ROLL_THRESHOLDS.Length; i++)
                if (roll < QUALITY_ROLL_THRESHOLDS[i])
                    return minQuality + i;
            return QualityDropMax(tier);
        }
        int commonThreshold = QUALITY_ROLL_THRESHOLDS[QUALITY_ROLL_THRESHOLDS.Length - 1];
        // Each quality's share is ratio times the one below it. Ratio is chosen so a ten-wide
        // range would step by 0.7. The qualities below the top split the first 9875 rolls, and the
        // top keeps the rest. At range two the loop is skipped, so rolls below 9875 give the lower
        // quality.
        double ratio = Math.Pow(TIER_50_STEP, (TIER_50_WIDTH - 2.0) / (range - 2));
        double denominator = 1.0 - Math.Pow(ratio, range - 1);
        for (int offset = 0; offset < range - 2; offset++)
        {
            double cumulative = commonThreshold * (1.0 - Math.Pow(ratio, offset + 1)) / denominator;
            if (roll < Math.Round(cumulative)) return minQuality + offset;
        }
        return roll < commonThreshold ? minQuality + range - 2 : QualityDropMax(tier);
    }

    /// <summary>
    /// Needs weapon through ring2 to be contiguous in Item.UseAs.
    /// </summary>
    public static bool IsEquipment(Item.UseAs slot) => slot >= Item.UseAs.RightHand && slot <= Item.UseAs.Ring;

    /// <summary>Minimum rebirths to equip an item of the given quality.</summary>
    public static int RebirthRequiredToEquip(Item item, int quality)
    {
        if (item != null && item.ItemLevel >= SmithingRules.SALVAGE_BAR_ITEM_LEVEL && IsEquipment(item.useAs))
        {
            // Late tiers need quality minus 57 rebirths, so quality 110 needs 53.
            if (QualityRangesOn && DifficultyTable.LateTiersOn && quality > TIER_50_TOP_QUALITY)
                return quality - LATE_TIER_EQUIP_OFFSET;
            // Inverts the tier ladder with rounding up and never goes below 0. Quality 65 with no
            // offset gives (160 + 8) / 9 = 18 rebirths.
            return (int)Math.Max(0L, ((quality - 45L - QualityTopOffset) * 8L + 8L) / 9L);
        }
        var required = ProgressionLimits.RebirthRequiredForQuality(quality);
        // The rebirth_25 restriction raises the requirement to at least 25.
        var special = item?.restrictions != null && Array.IndexOf(item.restrictions,
            Item.Restrictions.rebirth_25_required) >= 0 ? 25 : 0;
        return Math.Max(special, required);
    }

    /// <summary>
    /// The maximum is half the item level, capped at 45, and covers five qualities down to the
    /// minimum. Level 60 gives 26..30, and the roll is clamped into that band.
    /// </summary>
    public static int LowerQualityMax(int itemLevel) => Math.Min(45, Math.Max(0, itemLevel) / 2);
    public static int LowerQualityMin(int itemLevel) => Math.Max(0, LowerQualityMax(itemLevel) - 4);
    public static int LowerQuality(int itemLevel, int roll)
    {
        int min = LowerQualityMin(itemLevel);
        int max = LowerQualityMax(itemLevel);
        return min + Math.Max(0, Math.Min(max - min, roll));
    }

    /// <summary>Unlocked levels a character can actually receive and use.</summary>
    public static int Selectable(int unlocked, int rebirths) =>
        Math.Max(0, Math.Min(unlocked, RebirthTier(rebirths)));

    /// <summary>
    /// Fraction of a monster's experience paid by the player's character.
    /// </summary>
    public static double Payout(int tier, int rebirths, int unlocked)
    {
        // The ratio of the two tiers' strengths, with both capped at the table's tier 50. The tier
        // is clamped to selectable, so a growing table keeps the payout at 1 or less.
        int selectable = Math.Min(50, Selectable(unlocked, rebirths));
        tier = Math.Max(0, Math.Min(selectable, tier));
        return Math.Exp(REWARD_LOG[tier] - REWARD_LOG[selectable]);
    }

    public static int PaidTier(int ownTier, int monsterTier) =>
        Math.Max(0, Math.Min(ownTier, monsterTier));

    /// <summary>
    /// A payout of 1 or more passes every roll below 1.
    /// </summary>
    public static bool PassesPayout(double payout, float roll) => roll < payout;

    /// <summary>
    /// Deterministic kill experience rate.
    /// </summary>
    public static double Experience(int tier, int rebirths, int unlocked)
    {
        // Late tiers pay their flat rate. Earlier tiers scale the rate by the payout.
        int selectable = Math.Min(tier, Selectable(unlocked, rebirths));
        if (DifficultyTable.UsesLateTier(selectable))
            return DifficultyTable.ExpMult(selectable);

        return DifficultyTable.ExpMult(Math.Min(50, RebirthTier(rebirths)))
            * Payout(selectable, rebirths, unlocked);
    }

    /// <summary>
    /// Equipment effect multiplier: 1.5 raised by the bonus percent (0-100), scaled by the tier's strength
    /// relative to the selectable tier.
    /// </summary>
    public static float Equipment(int tier, int rebirths, int unlocked, float bonus)
    {
        var selectable = Math.Min(50, Selectable(unlocked, rebirths));
        tier = Math.Max(0, Math.Min(selectable, tier));
        // The bonus is clamped to 0..100, so the multiplier runs from 1.5 to 3. A bonus of 20
        // gives 1.8.
        double bonusMultiplier = 1.5 * (1 + Math.Min(100, Math.Max(0, bonus)) / 100.0);
        return (float)(bonusMultiplier * Math.Exp(DROP_LOG[tier] - DROP_LOG[selectable]));
    }

    /// <summary>Band for a 10,000-bucket roll at the given multiplier.</summary>
    public static int SetBand(int roll, float multiplier)
    {
        // Checks from the best band down. At a multiplier of 1, rolls below 40 give band 3 and
        // rolls of 4000 or more give -1.
        if (roll < 40d * multiplier) return 3;
        if (roll < 200d * multiplier) return 2;
        if (roll < 800d * multiplier) return 1;
        return roll < 4000d * multiplier ? 0 : -1;
    }

    // Natural logs of the tier strengths, tier 0 through 50.
    static readonly double[] DROP_LOG = new[] {
        0.0,
        0.2041319887991308, 0.2812888746428137, 0.35819842008197894, 0.4351251422787069, 0.5122141682451062,
        0.5894104668253085, 0.6664889155260761, 0.7459050479907589, 0.8252270904852281, 0.904931613797938,
        1.1156713291628815, 1.1965109123847077, 1.2786426017258594, 1.3610188479641272, 1.4430551602380697,
        1.5248486622724002, 1.608141856730664, 1.6911381658377949, 1.7746950040207834, 1.8578413411667896,
        2.1062158560369086, 2.188923955028569, 2.273135212998304, 2.3569270996194254, 2.4405454412875383,
        2.525341531571152, 2.609160833518078, 2.693972981799372, 2.777634505459013, 2.8621955014436673,
        3.095086488472442, 3.1788260488531, 3.2624201114374127, 3.3470979718867926, 3.430744016575724,
        3.515462563740447, 3.5999688168413564, 3.68347783938146, 3.768273351167913, 3.851768718414412,
        3.9067815582238836, 3.9911053134394017, 4.075221170467635, 4.158279922849063, 4.242466413061177,
        4.326716494222202, 4.409575756390861, 4.491154814870288, 4.571552638803182, 4.650857924604725
    };

    /// <summary>
    /// Rewards and drops share one strength table.
    /// </summary>
    static readonly double[] REWARD_LOG = DROP_LOG;

    /// <summary>Cumulative thresholds out of 10,000 for the first nine qualities of a ten-wide range.</summary>
    static readonly int[] QUALITY_ROLL_THRESHOLDS = new[] { 3087, 5248, 6761, 7820, 8561, 9080, 9443, 9697, 9875 };
}

/// <summary>
/// Counts consecutive non-top quality commits for one reward tier, up to two.
/// </summary>
public sealed class TierQualityState
{
    int tier = -1;
    int floors;

    /// <summary>
    /// &amp;&amp; binds before ||. Any nonzero roll, or two non-top commits on the same tier,
    /// previews the top quality; otherwise it shows the minimum.
    /// </summary>
    public int Preview(int rewardTier, int roll) =>
        tier == rewardTier && floors >= 2 || roll != 0 ? TierRewardRules.QualityDropMax(rewardTier) : TierRewardRules.QualityMin(rewardTier);

    public void Commit(int rewardTier, int quality)
    {
        // A new tier restarts the count.
        if (tier != rewardTier)
        {
            tier = rewardTier;
            floors = 0;
        }

        // Hitting the top quality clears the count.
        floors = quality == TierRewardRules.QualityDropMax(rewardTier) ? 0 : Math.Min(2, floors + 1);
    }
}
