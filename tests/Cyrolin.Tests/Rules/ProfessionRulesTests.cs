/// <summary>
/// Checks the profession skill math: total XP per level and its inverse, the cap tier to level, XP
/// capped at a tier, success chance and the roll test.
/// </summary>
public class ProfessionRulesTests
{
    [Theory]
    [InlineData(1, 0L)]
    [InlineData(8, 1000L)]
    [InlineData(15, 3000L)]
    [InlineData(0, 0L)]
    [InlineData(150, 18_088_403L)]
    public void Total_xp_doubles_every_seven_levels_from_zero_at_level_1(int level, long xp)
    {
        // Levels 1 to 8 add 1000 and 8 to 15 add 2000 more. Level 0 also gives 0.
        Assert.Equal(xp, ProfessionRules.TotalXpForLevel(level));
    }

    [Theory]
    [InlineData(999L, 7)]
    [InlineData(1000L, 8)]
    [InlineData(-5L, 1)]
    [InlineData(long.MaxValue, 100)]
    public void The_level_is_the_highest_whose_total_xp_is_reached(long xp, int level)
    {
        // Negative XP still gives level 1, and any XP beyond the top stops at level 100.
        Assert.Equal(level, ProfessionRules.LevelForXp(xp));
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(3, 6)]
    [InlineData(80, 100)]
    public void The_skill_cap_is_two_levels_a_tier_between_1_and_100(int tier, int cap)
    {
        // Tier 3 gives 6. Tier 0 is raised to 1, and tier 80 is held at 100.
        Assert.Equal(cap, ProfessionRules.SkillCap(tier));
    }

    [Theory]
    [InlineData(5, 3)]
    [InlineData(6, 3)]
    [InlineData(-4, 0)]
    public void The_tier_for_a_level_rounds_up(int level, int tier)
    {
        // 5 / 2 rounds up to 3, and negative levels give 0.
        Assert.Equal(tier, ProfessionRules.TierForLevel(level));
    }

    // Tier 3 caps the skill at level 6, which totals 641 XP.
    [Theory]
    [InlineData(0L, 50L, 50L)]
    [InlineData(600L, 100L, 641L)]
    [InlineData(700L, 100L, 700L)]
    [InlineData(10L, -5L, 10L)]
    public void Xp_gains_stop_at_the_cap_and_never_lower_xp(long current, long gain, long after)
    {
        // 600 + 100 stops at 641. XP already above the cap stays 700, and a negative gain changes
        // nothing.
        Assert.Equal(after, ProfessionRules.CappedXp(current, gain, 3));
    }

    [Theory]
    [InlineData(9, 10, 0.05, 0.9, 0.0)]
    [InlineData(10, 10, 0.05, 0.9, 0.6)]
    [InlineData(12, 10, 0.05, 0.9, 0.7)]
    [InlineData(30, 10, 0.05, 0.9, 0.9)]
    [InlineData(30, 10, 0.05, 1.5, 0.99)]
    [InlineData(30, 10, double.NaN, 0.9, 0.0)]
    public void Success_needs_the_level_and_climbs_to_the_lower_of_max_and_99_percent(int level, int needed, double perLevel, double max, double chance)
    {
        // At the needed level the chance is the 0.6 base. Each level above adds perLevel: 12 gives
        // 0.7, and 30 reaches 1.6, capped at max 0.9 or at 0.99 when max is 1.5. Below the needed
        // level, or with NaN perLevel, the chance is 0.
        Assert.Equal(chance, ProfessionRules.SuccessChance(level, needed, 0.6, perLevel, max), 9);
    }

    [Fact]
    public void A_roll_equal_to_the_chance_fails()
    {
        // Success needs a roll strictly below the chance.
        Assert.False(ProfessionRules.Succeeds(0.5, 0.5));
        Assert.True(ProfessionRules.Succeeds(0.5, 0.4999));
    }
}
