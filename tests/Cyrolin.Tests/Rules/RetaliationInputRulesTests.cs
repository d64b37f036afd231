/// <summary>
/// Checks which move distances count as walking: only finite moves of at least 0.3 units count.
/// </summary>
public class RetaliationInputRulesTests
{
    [Theory]
    [InlineData(0.29f, false)]
    [InlineData(0.3f, true)]
    [InlineData(float.NaN, false)]
    [InlineData(float.PositiveInfinity, false)]
    public void Only_a_finite_move_of_at_least_0_3_counts_as_walking(float distance, bool walk)
    {
        Assert.Equal(walk, RetaliationInputRules.CountsAsWalk(distance));
    }
}
