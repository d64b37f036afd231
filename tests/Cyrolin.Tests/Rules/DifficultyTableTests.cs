/*
 * Checks the static difficulty rules: the step a first life reaches, how far a player may select,
 * how monster, experience, drop and hazard numbers grow per step, and which element a spawn takes.
 * Tests that depend on the two global switches go through DifficultySwitchesCollection.With. With
 * sets both switches, runs the test body and puts the old values back even when an assertion
 * throws. Tests that never set the switches call the table directly.
 */
using System;

// The late-tier and quality-range switches are shared statics, so the tests that set them run alone.
[CollectionDefinition("Difficulty switches", DisableParallelization = true)]
public class DifficultySwitchesCollection
{
    public static void With(bool lateTiers, bool qualityRanges, Action body)
    {
        // Both old values are read before either is changed, so the finally block can restore them
        // exactly as they were.
        bool late = DifficultyTable.LateTiersOn, ranges = TierRewardRules.QualityRangesOn;
        DifficultyTable.LateTiersOn = lateTiers;
        TierRewardRules.QualityRangesOn = qualityRanges;
        // The restore sits in finally so a failing assertion inside body cannot leave late tiers
        // or quality ranges switched on for the next test.
        try { body(); }
        finally { DifficultyTable.LateTiersOn = late; TierRewardRules.QualityRangesOn = ranges; }
    }
}

[Collection("Difficulty switches")]
public class DifficultyTableTests
{
    /// <summary>
    /// Level 129 still yields step 9 while 130 yields 10, and levels past that stay at step 10, so
    /// the rows pin both the exact boundary and the ceiling.
    /// </summary>
    [Theory]
    [InlineData(9, 0)]
    [InlineData(10, 1)]
    [InlineData(129, 9)]
    [InlineData(130, 10)]
    [InlineData(500, 10)]
    public void The_first_life_reaches_the_best_tier_its_level_has_passed(int level, int step)
    {
        Assert.Equal(step, DifficultyTable.FirstLifeStep(level));
    }

    /// <summary>
    /// With late tiers off, the limit is the smallest of the unlocked steps and 10 plus rebirths,
    /// capped at 50. So 30 unlocked with 5 rebirths gives 15, 8 unlocked gives 8, negative unlocks
    /// give 0, and negative rebirths count as none, giving 10. With late tiers on, the cap of 50
    /// lifts, so 150 rebirths allow 160, and a claimed late tier of 120 pulls the limit down to
    /// 119.
    /// </summary>
    [Theory]
    [InlineData(false, 30, 5, 0, 15)]
    [InlineData(false, 8, 5, 0, 8)]
    [InlineData(false, -3, 5, 0, 0)]
    [InlineData(false, 30, -2, 0, 10)]
    [InlineData(false, 200, 150, 0, 50)]
    [InlineData(true, 200, 150, 0, 160)]
    [InlineData(true, 200, 150, 120, 119)]
    public void A_selectable_tier_is_held_by_unlocks_rebirths_the_combat_cap_and_a_late_tier_claimed_this_life(bool late, int unlocked, int rebirths, int claimed, int limit)
    {
        DifficultySwitchesCollection.With(late, false, () =>
            Assert.Equal(limit, DifficultyTable.SelectableLimit(unlocked, rebirths, claimed)));
    }

    [Fact]
    public void The_rebirths_a_tier_requires_are_exactly_those_that_make_it_selectable()
    {
        DifficultySwitchesCollection.With(true, false, () =>
        {
            for (int step = 11; step <= DifficultyTable.HARD_CAP_STEP; step++)
            {
                // For each late step, the rebirth count that RequiredRebirth reports must open
                // that step exactly, and one rebirth fewer must stop one step below it, so the two
                // functions cannot drift apart.
                Assert.Equal(step, DifficultyTable.SelectableLimit(step, DifficultyTable.RequiredRebirth(step), 0));
                Assert.Equal(step - 1, DifficultyTable.SelectableLimit(step, DifficultyTable.RequiredRebirth(step) - 1, 0));
            }
        });
    }

    // Growth starts at step 2; steps past 50 hold the step-50 row; steps outside 0..200 are neutral.
    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 0)]
    [InlineData(2, 1)]
    [InlineData(50, 49)]
    [InlineData(120, 49)]
    [InlineData(-1, 0)]
    [InlineData(201, 0)]
    public void Monster_multipliers_compound_per_step_from_step_two(int step, int rungs)
    {
        DifficultySwitchesCollection.With(false, false, () =>
        {
            // Step 50 compounds 49 times, so damage reaches 1.04^49, while drops grow linearly to
            // 1 + 0.02 × 49 = 1.98.
            Assert.Equal(Math.Pow(1.04, rungs), DifficultyTable.MonsterDamageMult(step), 4);
            Assert.Equal(Math.Pow(1.02, rungs), DifficultyTable.EffectiveHpMult(step), 4);
            Assert.Equal(Math.Pow(1.03, rungs), DifficultyTable.ExpMult(step), 4);
            Assert.Equal(step is < 0 or > 200 ? 1 : 1 + 0.02 * rungs, DifficultyTable.DropRateMult(step), 4);
        });
    }

    [Theory]
    [InlineData(51, 3.5620568f, 7.075224f, 5.578702f)]
    [InlineData(200, 23.37738f, 118.726776f, 32.355316f)]
    public void With_late_tiers_on_steps_51_to_200_read_their_own_row_and_keep_the_step_50_drops(int step, float hp, float damage, float exp)
    {
        DifficultySwitchesCollection.With(true, false, () =>
        {
            Assert.Equal(hp, DifficultyTable.EffectiveHpMult(step), 4);
            Assert.Equal(damage, DifficultyTable.MonsterDamageMult(step), 4);
            Assert.Equal(exp, DifficultyTable.ExpMult(step), 4);
            // Drops ignore the late-tier rows and stay at the step-50 value, 1 + 0.02 × 49 = 1.98.
            Assert.Equal(1.98, DifficultyTable.DropRateMult(step), 4);
            // Switching late tiers on must not change step 50 itself, and step 201 stays outside
            // the table and neutral.
            Assert.Equal(Math.Pow(1.04, 49), DifficultyTable.MonsterDamageMult(50), 4);
            Assert.Equal(1f, DifficultyTable.MonsterDamageMult(201));
        });
    }

    [Theory]
    [InlineData(0, 0f)]
    [InlineData(10, 0.25f)]
    [InlineData(40, 0.37f)]
    [InlineData(41, 0.18f)]
    [InlineData(120, 0.18f)]
    [InlineData(201, 0f)]
    public void Hazard_resistance_need_ramps_to_tier_10_climbs_slowly_to_40_and_is_flat_on_mixed_tiers(int step, float need)
    {
        // The need rises to 0.25 at step 10 and only to 0.37 at step 40. It then falls back to a
        // flat 0.18 from step 41, the first step whose spawns roll any element. Steps outside the
        // table need none.
        Assert.Equal(need, DifficultyTable.HazardResistNeed(step), 4);
    }

    [Fact]
    public void Hazard_hits_scale_with_a_clamped_level_and_one_percent_a_rebirth()
    {
        float hit = DifficultyTable.HazardHit(10, 100, 0);
        // Step 10 at level 100 with no rebirths is expected to equal 15800 × 0.0121 × 1.134^9,
        // checked to one decimal place.
        Assert.Equal(15800 * 0.0121 * Math.Pow(1.134, 9), hit, 1);
        // Levels 300 and 900 give the same hit, as do levels 1 and -4, so the level is clamped at
        // both ends before use.
        Assert.Equal(DifficultyTable.HazardHit(10, 300, 0), DifficultyTable.HazardHit(10, 900, 0));
        Assert.Equal(DifficultyTable.HazardHit(10, 1, 0), DifficultyTable.HazardHit(10, -4, 0));
        // Ten rebirths add 1% each, so the hit is 1.1 times the base. Negative rebirths count as
        // none, and steps past 50 reuse the step-50 hit.
        Assert.Equal(hit * 1.1f, DifficultyTable.HazardHit(10, 100, 10), 2);
        Assert.Equal(hit, DifficultyTable.HazardHit(10, 100, -3));
        Assert.Equal(DifficultyTable.HazardHit(50, 100, 0), DifficultyTable.HazardHit(120, 100, 0));
        Assert.Equal(0f, DifficultyTable.HazardHit(0, 100, 0));
        Assert.Equal(0f, DifficultyTable.HazardHit(201, 100, 0));
    }

    [Theory]
    [InlineData(0, ElementType.Neutral)]
    [InlineData(10, ElementType.Fire)]
    [InlineData(11, ElementType.Ice)]
    [InlineData(30, ElementType.Poison)]
    [InlineData(40, ElementType.Blood)]
    [InlineData(-1, ElementType.Neutral)]
    public void Spawns_below_the_mixed_tiers_take_their_bands_element(int step, ElementType element)
    {
        // Step 10 takes Fire and step 11 the next band's Ice, so a band boundary is checked on its
        // last and first step; negative steps are neutral.
        Assert.Equal(element, DifficultyTable.RollElementForSpawn(step));
    }

    [Fact]
    public void Spawns_from_tier_41_roll_any_element_but_neutral()
    {
        var seen = new bool[7];
        // Each roll marks the slot indexed by the element's numeric value. After 500 rolls at step
        // 41, the seven-slot array must show slot 0 never hit and slots 1 to 6 all hit. The check
        // relies on 500 rolls reaching all six values.
        for (int i = 0; i < 500; i++) seen[(int)DifficultyTable.RollElementForSpawn(41)] = true;
        Assert.Equal(new[] { false, true, true, true, true, true, true }, seen);
    }
}
