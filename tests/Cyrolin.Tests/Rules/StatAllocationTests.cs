/// <summary>
/// Checks the stat total formula against worked rows, the floating-point sum that keeps huge point
/// counts from wrapping, and the PvP cap of 40 rebirths. In the first row, 34 = 12 * (3 * 0.5 + 1)
/// + 4, so weighted points plus training come to 12 before the rebirth factor.
/// </summary>
public class StatAllocationTests
{
    // (points * weight + training) * (rebirths * multiplier + 1) + mods, rounded.
    [Theory]
    [InlineData(0, 10, 0, 10, 4f, 34f)]
    [InlineData(5, 10, 0, 10, 4f, 109f)]
    [InlineData(1, 1, 1, 0, 0f, 400f)]
    [InlineData(7, 1, 0, 5, -2f, 123f)]
    public void A_stat_weighs_its_points_adds_training_scales_both_by_rebirths_then_adds_mods(int stat, int levelPoints, int rebirthPoints, int trainingLevel, float mods, float total)
    {
        var inputs = new StatAllocation.StatTotalInputs
        {
            levelPoints = levelPoints, rebirthPoints = rebirthPoints, rebirths = 3, rebirthMultiplier = 0.5f,
            trainingLevel = trainingLevel, trainingDivisorPerLevel = 5f, mods = mods,
        };
        Assert.Equal(total, StatAllocation.TotalStat(stat, inputs));
    }

    [Fact]
    public void Two_huge_point_counts_do_not_wrap_around()
    {
        // In int arithmetic this sum would wrap; as a float it lands on 2^31.
        Assert.Equal(2147483648f, StatAllocation.Contribution(0, int.MaxValue, 1));
    }

    [Fact]
    public void PvP_counts_at_most_40_rebirths_without_changing_the_callers_inputs()
    {
        // One inputs object serves both calls. Capped at 40 rebirths it gives 10 * (40 * 0.1 + 1)
        // = 50, and the later uncapped call still sees 50 rebirths and gives 60.
        var inputs = new StatAllocation.StatTotalInputs { levelPoints = 10, rebirths = 50, rebirthMultiplier = 0.1f, trainingDivisorPerLevel = 5f };
        Assert.Equal(50f, StatAllocation.TotalStatPvp(0, inputs));
        Assert.Equal(60f, StatAllocation.TotalStat(0, inputs));
    }
}
