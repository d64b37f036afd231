/*
 * Checks the tier-driven rules for personal element hazards. Tiers map to a phase and a chaser
 * gap, and a roll picks the chaser kind. Several helpers turn a hit into damage, cap it against
 * health, and test whether a move crosses a beam or a point lies in a cone. Because the class
 * shares the "Difficulty switches" collection, xUnit never runs it alongside other classes that
 * change those switches.
 */
using UnityEngine;

[Collection("Difficulty switches")]
public class PersonalElementRulesTests
{
    // Each ten tiers run phases 0 (1-4), 1 (5-7) and 2 (8-10); tiers past 50 count as 50.
    [Theory]
    [InlineData(0, 0, 30f)]
    [InlineData(4, 0, 30f)]
    [InlineData(5, 1, 20f)]
    [InlineData(7, 1, 20f)]
    [InlineData(8, 2, 10f)]
    [InlineData(10, 2, 10f)]
    [InlineData(11, 0, 30f)]
    [InlineData(63, 2, 10f)]
    public void Tiers_cycle_through_three_phases_that_shorten_the_chaser_gap(int tier, int phase, float shortestGap)
    {
        // Tier 11 restarts at phase 0, and tier 63 is read as tier 50, which ends a ten like tier
        // 10.
        Assert.Equal(phase, PersonalElementRules.Phase(tier));
        // With -1 as the second argument, the gap is the phase's shortest: 30, 20 or 10.
        Assert.Equal(shortestGap, PersonalElementRules.ChaserGap(tier, -1f));
    }

    [Theory]
    [InlineData(4, 0.24f, PersonalHazardKind.StormChaser)]
    [InlineData(4, 0.25f, PersonalHazardKind.TriangleChasers)]
    [InlineData(4, 0.625f, PersonalHazardKind.LinkedChasers)]
    [InlineData(3, 0.9f, PersonalHazardKind.Chaser)]
    public void A_quarter_of_chasers_are_storm_packs_and_the_rest_link_up_only_with_four_attackers(int attackers, float roll, PersonalHazardKind kind)
    {
        // A roll below 0.25 gives a storm chaser. Four attackers link up from 0.25 on, as
        // triangles below 0.625 and linked chasers from 0.625. Three attackers get a plain chaser
        // even at 0.9.
        Assert.Equal(kind, PersonalElementRules.SelectChaser(attackers, roll));
    }

    [Theory]
    [InlineData(100f, 0.5f, 0.2f, 40f)]
    [InlineData(float.NaN, 0.5f, 0.2f, 0f)]
    [InlineData(-100f, 0.5f, 0.2f, 0f)]
    [InlineData(100f, 0.5f, float.PositiveInfinity, 0f)]
    [InlineData(100f, -0.5f, 0.2f, 0f)]
    [InlineData(100f, 0.5f, 1.5f, 0f)]
    public void Element_damage_is_zero_for_broken_inputs_and_resist_never_heals(float baseDamage, float share, float resist, float damage)
    {
        // 100 × 0.5 × (1 − 0.2) = 40. A NaN or negative base, an infinite resist, a negative share
        // or a resist above 1 all give 0 rather than a negative hit.
        Assert.Equal(damage, PersonalElementRules.Damage(baseDamage, 0, share, resist), 4);
    }

    // Tier 10 asks 0.25 resist; each missing point adds 20 times the hit.
    [Theory]
    [InlineData(10, 0.05f, 475f)]
    [InlineData(10, 0.3f, 70f)]
    [InlineData(120, 0.08f, 276f)]
    public void A_hazard_hits_harder_for_each_point_of_resistance_below_the_tiers_need(int tier, float resist, float damage)
    {
        // All three fit base × (1 − resist) × (1 + 20 × shortfall). 100 × 0.95 × (1 + 20 × 0.20) =
        // 475, and resist 0.3 has no shortfall, so 100 × 0.7 = 70. Tier 120's 276 is 92 × 3, a
        // shortfall of 0.10.
        Assert.Equal(damage, PersonalElementRules.HazardDamage(100f, tier, 1f, resist), 3);
    }

    [Fact]
    public void Hazard_hits_past_tier_50_grow_only_with_late_tiers_on_and_stop_past_200()
    {
        // Read before any switch is set, with 0 as the last argument rather than 40.
        float tier50 = DifficultyTable.HazardHit(50, 100, 0);
        // With the first flag off, tier 150 hits exactly like tier 50 for the same arguments, and
        // tier 201 deals nothing.
        DifficultySwitchesCollection.With(false, false, () =>
        {
            Assert.Equal(DifficultyTable.HazardHit(50, 100, 40), PersonalElementRules.HazardFullHit(150, 100, 40, 1000f));
            Assert.Equal(0f, PersonalElementRules.HazardFullHit(201, 100, 40, 1000f));
        });
        // With the first flag on, tier 150 grows tier 50's hit by 1.4 × 1.175 and adds 1000 × 0.03
        // × 100 / 140 ≈ 21.43, compared to two decimals.
        DifficultySwitchesCollection.With(true, false, () =>
            Assert.Equal(tier50 * 1.4f * 1.175f + 1000f * 0.03f * 100f / 140f, PersonalElementRules.HazardFullHit(150, 100, 40, 1000f), 2));
    }

    [Fact]
    public void Hits_round_up_to_40_percent_of_health_and_tier_hits_round_down_to_35_spread_over_ticks()
    {
        // The cap is taken from the second argument: 0.4 × 101 = 40.4 rounds up to 41.
        Assert.Equal(41f, PersonalElementRules.CapToHealth(100f, 101f));
        // 0.35 × 101 = 35.35 rounds down to 35.
        Assert.Equal(35f, PersonalElementRules.CapTierHit(100f, 101f));
        // A zero second argument leaves the hit uncapped.
        Assert.Equal(100f, PersonalElementRules.CapToHealth(100f, 0f));
        // The 40 cap is spread over 5 ticks, giving 8 per tick.
        Assert.Equal(8f, PersonalElementRules.CapDotTick(100f, 100f, 5f));
        // The tier cap of 35 over 5 ticks gives 7 per tick.
        Assert.Equal(7f, PersonalElementRules.CapTierDotTick(100f, 100f, 5f));
        // Half a tick does not raise a tick above the whole cap of 35.
        Assert.Equal(35f, PersonalElementRules.CapTierDotTick(100f, 100f, 0.5f));
        // A tick of 3 is already under its cap of 7, so it is kept.
        Assert.Equal(3f, PersonalElementRules.CapTierDotTick(3f, 100f, 5f));
    }

    [Theory]
    [InlineData(0f, -1f, 0f, 1f, 0f, true)]
    [InlineData(0f, 2f, 1f, 2f, 0.5f, false)]
    [InlineData(0f, 0.3f, 1f, 0.3f, 0.5f, true)]
    [InlineData(3f, -1f, 3f, 1f, 0.5f, false)]
    public void A_move_crosses_a_beam_when_the_paths_cross_or_pass_within_its_radius(float fx, float fy, float tx, float ty, float radius, bool crosses)
    {
        // The beam runs from (-1, 0) to (1, 0). The path at y = 0.3 passes within the 0.5 radius,
        // and the one at y = 2 does not. The move at x = 3 crosses the beam's line beyond its end,
        // which does not count.
        Assert.Equal(crosses, PersonalElementRules.CrossesBeam(new Vector2(fx, fy), new Vector2(tx, ty), new Vector2(-1f, 0f), new Vector2(1f, 0f), radius));
    }

    /// <summary>
    /// (5.6, 0) lies straight down the aim but past the 5.5 length. (5, 1.5), about 5.2 away, is
    /// inside both the angle and the length.
    /// </summary>
    [Theory]
    [InlineData(5f, 1.5f, true)]
    [InlineData(4f, 2f, false)]
    [InlineData(5.6f, 0f, false)]
    public void The_cone_spans_25_degrees_each_side_up_to_its_length(float x, float y, bool inside)
    {
        // (5, 1.5) lies about 16.7 degrees off the aim, (4, 2) about 26.6.
        Assert.Equal(inside, PersonalElementRules.InCone(new Vector2(x, y), Vector2.zero, new Vector2(100f, 0f), 5.5f));
    }
}
