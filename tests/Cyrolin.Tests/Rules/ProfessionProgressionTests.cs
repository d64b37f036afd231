/*
 * Checks the progression numbers: compact number text, rebirth milestone tiers, level points,
 * quality cap, carried exp, the exp curve, training levels, and which orb ids train which stat.
 * Several pairs are inverses, checked against each other: tier and rebirth count, cap and needed
 * rebirths, level and required exp.
 */
using System.Linq;

public class ProfessionProgressionTests
{
    [Theory]
    [InlineData(999_999L, "999,999")]
    [InlineData(1_234_567L, "1.23M")]
    [InlineData(1_500_000L, "1.5M")]
    [InlineData(999_995_000L, "1B")]
    [InlineData(999_999_995_000L, "1T")]
    [InlineData(2_500_000_000L, "2.5B")]
    [InlineData(long.MaxValue - 1, "9223372.04T")]
    [InlineData(long.MaxValue, "MAX")]
    [InlineData(-1_234_567L, "-1,234,567")]
    public void Large_numbers_shorten_to_the_suffix_they_round_into(long value, string text)
    {
        // 1,234,567 shows two decimals as 1.23M, and 1.50M drops its trailing zero. 999,995,000
        // rounds to 1000M, so it moves up to 1B. long.MaxValue prints MAX, and negatives are never
        // shortened.
        Assert.Equal(text, ProgressionFormat.Compact(value));
    }

    [Theory]
    [InlineData(10, 0)]
    [InlineData(100, 9)]
    [InlineData(200, 10)]
    [InlineData(1000, 18)]
    [InlineData(2000, 19)]
    [InlineData(9000, 26)]
    [InlineData(150, -1)]
    [InlineData(0, -1)]
    [InlineData(1500, -1)]
    public void Rebirth_milestones_fall_on_tens_hundreds_and_thousands(int rebirths, int tier)
    {
        // Tens 10 to 100 are tiers 0 to 9, hundreds 200 to 1000 are 10 to 18, and thousands 2000
        // to 9000 are 19 to 26. 150, 0 and 1500 are not milestones.
        Assert.Equal(tier, ProgressionLimits.MilestoneTierForRebirth(rebirths));
    }

    [Fact]
    public void Every_milestone_tier_maps_back_to_its_rebirth_count()
    {
        var tiers = Enumerable.Range(0, ProgressionLimits.MILESTONE_TITLE_COUNT);
        Assert.All(tiers, t => Assert.Equal(t, ProgressionLimits.MilestoneTierForRebirth(ProgressionLimits.MilestoneRebirthForTier(t))));
        // Tier 27 is past the last milestone and maps to 0.
        Assert.Equal(0, ProgressionLimits.MilestoneRebirthForTier(27));
        Assert.Equal(-1, ProgressionLimits.HighestMilestoneTierReached(9));
        // 250 has passed 200, which is tier 10.
        Assert.Equal(10, ProgressionLimits.HighestMilestoneTierReached(250));
        Assert.Equal(26, ProgressionLimits.HighestMilestoneTierReached(50_000));
    }

    [Theory]
    [InlineData(-5, 0)]
    [InlineData(150, 450)]
    [InlineData(151, 451)]
    [InlineData(300, 600)]
    [InlineData(305, 601)]
    [InlineData(1000, 740)]
    [InlineData(1050, 741)]
    [InlineData(20_000, 900)]
    public void Level_points_thin_out_by_band(int level, int points)
    {
        // There are 3 points a level to 150 (450). After that there is one a level to 300 (600),
        // then one per 5 levels to 1000 (600 + 700 / 5 = 740), then one per 50 levels (1050 gives
        // 741). The total stops at 900, and negative levels give 0.
        Assert.Equal(points, ProgressionLimits.LevelPointsAtLevel(level));
    }

    [Theory]
    [InlineData(30, 80, 0)]
    [InlineData(100, 150, 100)]
    [InlineData(20_000, 9050, 9000)]
    public void The_quality_cap_opens_one_point_a_rebirth_after_30(int rebirths, int cap, int needed)
    {
        // The cap is 80 up to rebirth 30, then adds one per rebirth: 100 gives 150. It stops at
        // 9050, reached at rebirth 9000.
        Assert.Equal(cap, ProgressionLimits.QualityCapForRebirth(rebirths));
        Assert.Equal(needed, ProgressionLimits.RebirthRequiredForQuality(cap));
    }

    [Fact]
    public void Rebirth_carries_exp_and_points_only_from_rebirth_30()
    {
        // The pivot is the exp needed for level 150 at rebirth 30; only exp above it carries over.
        long pivot = ProgressionLimits.RequiredExpForLevel(150, 30);
        Assert.Equal(0L, ProgressionLimits.CarriedExpOnRebirth(pivot * 2, 29));
        Assert.Equal(0L, ProgressionLimits.CarriedExpOnRebirth(pivot - 1, 30));
        Assert.Equal(500L, ProgressionLimits.CarriedExpOnRebirth(pivot + 500, 30));
        Assert.Equal(0, ProgressionLimits.RebirthConversionPoints(300, 29));
        // Level 300 converts to 15 points at rebirth 30, but to none at rebirth 29.
        Assert.Equal(15, ProgressionLimits.RebirthConversionPoints(300, 30));
    }

    [Theory]
    [InlineData(10, 0, 44_668L)]
    [InlineData(0, 0, 0L)]
    [InlineData(9000, 9000, long.MaxValue)]
    public void Required_exp_grows_with_rebirths_and_saturates(int level, int rebirths, long exp)
    {
        // Level 9000 at 9000 rebirths saturates to long.MaxValue instead of overflowing.
        Assert.Equal(exp, ProgressionLimits.RequiredExpForLevel(level, rebirths));
    }

    [Fact]
    public void The_level_from_exp_follows_the_curve_and_caps_at_150_before_rebirth_30()
    {
        Assert.Equal(0, ProgressionLimits.LevelFromExp(999, 0));
        Assert.Equal(1, ProgressionLimits.LevelFromExp(1000, 0));
        // At rebirth 0, even huge exp stops at level 150.
        Assert.Equal(150, ProgressionLimits.LevelFromExp(long.MaxValue / 2, 0));
        long at200 = ProgressionLimits.RequiredExpForLevel(200, 31);
        Assert.Equal(200, ProgressionLimits.LevelFromExp(at200, 31));
        // Past rebirth 30 the level passes 150: exactly the level 200 exp gives 200, and one less
        // gives 199.
        Assert.Equal(199, ProgressionLimits.LevelFromExp(at200 - 1, 31));
    }

    [Theory]
    [InlineData(999L, 0)]
    [InlineData(1000L, 1)]
    [InlineData(4593L, 1)]
    [InlineData(4594L, 2)]
    [InlineData(long.MaxValue, 9000)]
    public void The_training_level_is_the_highest_whose_exp_is_reached(long exp, int level)
    {
        // Level 1 starts at 1000 exp and level 2 at 4594, and long.MaxValue stops at level 9000.
        Assert.Equal(level, ProgressionLimits.TrainingLevelFromExp(exp));
    }

    [Theory]
    [InlineData(29207, 7)]
    [InlineData(29305, 5)]
    [InlineData(29317, 7)]
    [InlineData(29208, -1)]
    [InlineData(29199, -1)]
    public void Training_orbs_map_three_id_ranges_to_stat_indexes(int itemId, int stat)
    {
        // The three ranges map 29207 and 29317 to stat 7 and 29305 to stat 5. 29208 and 29199 fall
        // outside them and give -1.
        Assert.Equal(stat, ProgressionLimits.TrainingOrbStatIndex(itemId));
    }
}
