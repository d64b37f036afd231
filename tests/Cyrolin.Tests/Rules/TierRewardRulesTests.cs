/*
 * Tests quality ceilings, rebirth requirements to equip, loot rolls from 0 to 9999, payout
 * scaling, set bands, and the floor-then-top preview kept by TierQualityState.
 * DifficultySwitchesCollection.With sets two switches for the length of its callback: the first is
 * the late flag and the second is the quality-ranges flag. The Collection attribute puts these
 * tests in one xUnit collection, so they run one after another rather than in parallel while the
 * switches are set.
 */
using System;

[Collection("Difficulty switches")]
public class TierRewardRulesTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void The_best_quality_a_rebirth_count_drops_is_the_best_it_can_wear(bool ranges)
    {
        var chest = new Item(100, Item.UseAs.Chest);
        DifficultySwitchesCollection.With(false, ranges, () =>
        {
            // For every count from 0 to 40, the drop ceiling must be wearable with exactly that
            // many rebirths, and one quality more must need one more rebirth.
            for (int rebirths = 0; rebirths <= 40; rebirths++)
            {
                int top = TierRewardRules.QualityMaxForRebirth(rebirths);
                Assert.Equal(rebirths, TierRewardRules.RebirthRequiredToEquip(chest, top));
                Assert.Equal(rebirths + 1, TierRewardRules.RebirthRequiredToEquip(chest, top + 1));
            }
        });
    }

    [Theory]
    [InlineData(true, 100, Item.UseAs.Chest, 110, false, 53)]
    [InlineData(false, 100, Item.UseAs.Chest, 30, false, 0)]
    [InlineData(false, 99, Item.UseAs.Chest, 90, false, 40)]
    [InlineData(false, 100, Item.UseAs.HPPotion, 50, false, 0)]
    [InlineData(false, 99, Item.UseAs.Chest, 50, true, 25)]
    public void Wearing_a_quality_needs_the_ladders_rebirths_on_late_tier_gear_and_the_general_rule_elsewhere(bool late, int level, Item.UseAs slot, int quality, bool rebirth25, int rebirths)
    {
        // With late rules, a level-100 chest at quality 110 needs 53 rebirths. Without them, low
        // quality needs none, quality 90 on a level-99 chest needs 40, and potions need none. The
        // rebirth_25 restriction sets 25 at quality 50.
        var item = new Item(1, slot, null, null, level, rebirth25 ? new[] { Item.Restrictions.rebirth_25_required } : new Item.Restrictions[0]);
        DifficultySwitchesCollection.With(late, late, () =>
            Assert.Equal(rebirths, TierRewardRules.RebirthRequiredToEquip(item, quality)));
    }

    /// <summary>
    /// The top quality is kept for the last 125 rolls, 9875 to 9999. Without ranges, tier 28 gives
    /// 64 up to 9874 and 65 from 9875. With ranges, tier 50 steps from 88 to 89 between 3086 and
    /// 3087, reaches 96 at 9874 and reaches 97 at 9999.
    /// </summary>
    [Theory]
    [InlineData(false, 28, 9874, 64)]
    [InlineData(false, 28, 9875, 65)]
    [InlineData(true, 50, 3086, 88)]
    [InlineData(true, 50, 3087, 89)]
    [InlineData(true, 50, 9874, 96)]
    [InlineData(true, 50, 9999, 97)]
    public void A_loot_roll_picks_within_the_tiers_quality_range_with_the_top_kept_for_the_last_rolls(bool ranges, int tier, int roll, int quality)
    {
        DifficultySwitchesCollection.With(false, ranges, () =>
            Assert.Equal(quality, TierRewardRules.RollQuality(tier, roll)));
    }

    [Fact]
    public void A_wide_late_tier_range_is_walked_in_order_from_its_lowest_quality_to_its_top()
    {
        DifficultySwitchesCollection.With(true, true, () =>
        {
            int min = TierRewardRules.QualityMin(60), top = TierRewardRules.QualityDropMax(60);
            Assert.True(top - min + 1 > 10);
            Assert.Equal(min, TierRewardRules.RollQuality(60, 0));
            // Consecutive rolls may rise by at most one quality, so the walk from the minimum to
            // the top skips no value.
            for (int roll = 1; roll < 10000; roll++)
                Assert.InRange(TierRewardRules.RollQuality(60, roll) - TierRewardRules.RollQuality(60, roll - 1), 0, 1);
            Assert.Equal(top - 1, TierRewardRules.RollQuality(60, 9874));
            Assert.Equal(top, TierRewardRules.RollQuality(60, 9875));
        });
    }

    [Theory]
    [InlineData(15, 20f, 1.8)]
    [InlineData(40, 150f, 3.0)]
    [InlineData(10, -10f, 1.5)]
    public void Rewards_scale_down_below_the_selectable_tier_and_never_above_it(int tier, float bonus, double equipmentAtTop)
    {
        // 5 rebirths with 30 unlocked make tier 15 selectable.
        DifficultySwitchesCollection.With(false, false, () =>
        {
            // Below the selectable tier the payout is a fixed fraction; from tier 15 up it stays
            // at 1.0, so tier 40 earns no more than tier 15.
            double below = Math.Exp(0.904931613797938 - 1.4430551602380697);
            double payout = tier >= 15 ? 1.0 : below;
            Assert.Equal(payout, TierRewardRules.Payout(tier, 5, 30), 6);
            // Equipment is the payout times a value that the bonus lifts from 1.5: 20 percent
            // gives 1.8, 150 percent stops at 3.0, and a negative bonus leaves 1.5.
            Assert.Equal(equipmentAtTop * payout, TierRewardRules.Equipment(tier, 5, 30, bonus), 4);
        });
    }

    /// <summary>
    /// Band thresholds scale with the multiplier. At 1x, roll 39 is under the best band, 40 drops
    /// to band 2, and 4000 fits none and gives -1. At 2x, roll 79 still reaches band 3.
    /// </summary>
    [Theory]
    [InlineData(39, 1f, 3)]
    [InlineData(40, 1f, 2)]
    [InlineData(200, 1f, 1)]
    [InlineData(800, 1f, 0)]
    [InlineData(4000, 1f, -1)]
    [InlineData(79, 2f, 3)]
    public void A_set_band_is_the_best_one_the_roll_falls_under(int roll, float multiplier, int band)
    {
        Assert.Equal(band, TierRewardRules.SetBand(roll, multiplier));
    }

    [Fact]
    public void Two_floor_commits_on_one_tier_preview_the_top_until_the_top_lands_or_the_tier_changes()
    {
        DifficultySwitchesCollection.With(false, false, () =>
        {
            // At tier 28 the preview shows the floor 64 until two commits of 64, then the top 65.
            // Committing 65 clears the count, so the preview returns to 64.
            var state = new TierQualityState();
            Assert.Equal(64, state.Preview(28, 0));
            Assert.Equal(65, state.Preview(28, 7));
            state.Commit(28, 64);
            Assert.Equal(64, state.Preview(28, 0));
            state.Commit(28, 64);
            Assert.Equal(65, state.Preview(28, 0));
            state.Commit(28, 65);
            Assert.Equal(64, state.Preview(28, 0));
            state.Commit(28, 64);
            state.Commit(28, 64);
            state.Commit(29, 65);
            Assert.Equal(65, state.Preview(29, 0));
        });
    }

    [Fact]
    public void With_quality_ranges_only_the_drop_top_clears_the_floor_count()
    {
        // Under ranges, 88 and 90 both count as floor commits because neither is the drop top 97.
        // Only committing 97 sends the preview back to 88.
        DifficultySwitchesCollection.With(false, true, () =>
        {
            var state = new TierQualityState();
            state.Commit(50, 88);
            state.Commit(50, 90);
            Assert.Equal(97, state.Preview(50, 0));
            state.Commit(50, 97);
            Assert.Equal(88, state.Preview(50, 0));
        });
    }

    /// <summary>
    /// Half the item level, capped at 45, tops a five-wide band, and the roll is clamped into that
    /// band. Level 60 spans 26 to 30 and level 200 caps to 41 to 45. Level 4 with roll 9 lands on
    /// its top of 2.
    /// </summary>
    [Theory]
    [InlineData(60, 100, 30)]
    [InlineData(60, -5, 26)]
    [InlineData(200, 0, 41)]
    [InlineData(4, 9, 2)]
    public void A_lower_quality_stays_in_the_five_below_half_the_item_level_capped_at_45(int itemLevel, int roll, int quality)
    {
        Assert.Equal(quality, TierRewardRules.LowerQuality(itemLevel, roll));
    }
}
