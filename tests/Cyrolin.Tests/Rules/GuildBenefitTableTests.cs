/// <summary>
/// Checks how guild bonuses are computed from guild level and capacity and how a bonus is shown as
/// a percent.
/// </summary>
public class GuildBenefitTableTests
{
    [Theory]
    [InlineData(Guild.bonus.exp_player, 100, 20, 0.30f)]
    [InlineData(Guild.bonus.exp_player, 300, 101, 1f)]
    [InlineData(Guild.bonus.exp_training, 1, 0, 1f)]
    [InlineData(Guild.bonus.walking_speed, 100, 10, 0.182f)]
    [InlineData(Guild.bonus.walking_speed, 100, 30, 0.2f)]
    [InlineData(Guild.bonus.damage, 100, 10, 0f)]
    public void Guild_bonuses_grow_with_level_and_capacity_up_to_their_caps(Guild.bonus type, int level, int capacity, float bonus)
    {
        // Player experience reaches its cap of 1 and walking speed its cap of 0.2. Training
        // experience is already 1 at level 1 with no capacity, and damage yields 0 in this row.
        Assert.Equal(bonus, GuildBenefitTable.CalculateBonus(type, level, capacity), 4);
    }

    [Fact]
    public void A_bonus_reads_as_a_percent_with_two_decimals()
    {
        // The walking-speed bonus of 0.182 at level 100 and capacity 10 reads as 18.2.
        Assert.Equal(18.2f, GuildBenefitTable.CalculatePercentage(Guild.bonus.walking_speed, 100, 10), 4);
    }
}
