/// <summary>
/// Checks the fishing skill rules: the catch bonus against each species' level need, conversion of
/// saves from the old XP table, and per-catch XP with its AFK and tier caps. It also covers the
/// minimum supported build, the cast floor and the bar level shown for a skill level. Each rule is
/// a static call tested on its own, with no shared state.
/// </summary>
public class FishingSkillRulesTests
{
    [Theory]
    [InlineData(30, 1, 0.27f)]
    [InlineData(2, 1, 0f)]
    [InlineData(99, 999, 0f)]
    public void The_catch_bonus_counts_levels_above_the_species_need_and_unknown_species_need_100(int level, int species, float bonus)
    {
        // Species 999 is unknown, so it needs level 100 and level 99 earns nothing, just as level
        // 2 earns nothing below species 1's need.
        Assert.Equal(bonus, FishingSkillRules.CatchBonus(level, species), 4);
    }

    // Old table: level n totals 352 n², so level 10 to 11 takes 7392 XP and level 12 starts at 50688.
    [Theory]
    [InlineData(1, 0, 0, false, 0L)]
    [InlineData(1, 0, 0, true, 346L)]
    [InlineData(25, 0, 220_000, true, 18_088_403L)]
    [InlineData(10, 3696, 38_896, true, 49_026L)]
    [InlineData(10, 99_999, 35_200, true, 51_500L)]
    [InlineData(5, 0, 50_788, true, 104_127L)]
    public void A_legacy_save_keeps_its_progress_through_the_current_level(int saved, int xpInLevel, int total, bool fished, long xp)
    {
        // In the 38,896 row, the total is level 10's start of 35,200 plus 3,696, exactly halfway
        // through the 7,392-XP level, and it converts to 49,026. In the last row, the total passes
        // level 12's start by 100 although the saved level is 5. The never-fished row converts to
        // 0.
        Assert.Equal(xp, FishingSkillRules.ConvertLegacy(saved, xpInLevel, total, fished));
    }

    [Fact]
    public void Catch_xp_is_halved_when_afk_and_never_negative()
    {
        int m = FishingSkillRules.XpMultiplier;
        Assert.Equal(7L * m, FishingSkillRules.CatchXp(7, false));
        // Halving happens after the multiplier, as integer division of 7 × XpMultiplier by 2.
        Assert.Equal(7L * m / 2, FishingSkillRules.CatchXp(7, true));
        Assert.Equal(0L, FishingSkillRules.CatchXp(-7, false));
    }

    // Level 50 totals 127000 XP and level 60 343550; tier 50 caps the skill at level 100.
    [Fact]
    public void Afk_catches_stop_at_level_50_and_xp_past_a_cap_is_kept()
    {
        Assert.Equal(126_999L + FishingSkillRules.CatchXp(1000, false), FishingSkillRules.XpAfterCatch(126_999L, 1000, false, 50));
        // AFK XP stops at 127,000, the level-50 total, even though the catch would add more. XP
        // already past that, at 343,550, is neither raised nor cut.
        Assert.Equal(127_000L, FishingSkillRules.XpAfterCatch(126_999L, 1000, true, 50));
        Assert.Equal(343_550L, FishingSkillRules.XpAfterCatch(343_550L, 1000, true, 50));
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData("400290", false)]
    [InlineData("400291", true)]
    [InlineData("4.0.3", true)]
    [InlineData("-1", true)]
    [InlineData("99999999999", true)]
    public void Only_a_plain_build_number_below_the_minimum_is_refused(string build, bool supported)
    {
        // The plain number 400290 is refused and 400291 is accepted. Null is refused, while dotted
        // text, a negative number and an eleven-digit number are all let through.
        Assert.Equal(supported, FishingSkillRules.BuildSupports(build));
    }

    [Fact]
    public void The_new_cast_floor_never_drops_below_the_minimum_cast()
    {
        float min = FishingSkillRules.MinCastSeconds;
        // With the floor on, a cast shorter than MinCastSeconds is raised to it; with the floor
        // off, the shorter time passes through unchanged.
        Assert.Equal(min, FishingSkillRules.CastFloor(true, min - 5));
        Assert.Equal(min + 2, FishingSkillRules.CastFloor(true, min + 2));
        Assert.Equal(min - 5, FishingSkillRules.CastFloor(false, min - 5));
    }

    [Theory]
    [InlineData(100, 25)]
    [InlineData(8, 2)]
    [InlineData(7, 1)]
    [InlineData(0, 1)]
    public void The_bar_shows_a_quarter_of_the_level_and_at_least_1(int level, int bar)
    {
        // Level 7 gives 1 through integer division by 4, and level 0 is raised to 1.
        Assert.Equal(bar, FishingSkillRules.BarLevel(level));
    }
}
