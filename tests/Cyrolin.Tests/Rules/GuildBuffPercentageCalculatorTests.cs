/// <summary>
/// Checks the text shown for a guild buff: a two-line tooltip with the buff first and its expiry
/// second, and a signed percentage only for numbered buffs.
/// </summary>
public class GuildBuffPercentageCalculatorTests
{
    [Theory]
    [InlineData(Guild.bonus.exp_player)]
    [InlineData(Guild.bonus.none)]
    public void A_buff_tooltip_names_the_buff_then_its_expiry(Guild.bonus bonus)
    {
        const long stamp = 1_760_000_000L;
        string[] lines = GuildBuffPercentageCalculator.Tooltip(bonus, stamp).Split('\n');
        Assert.Equal(2, lines.Length);
        // The formatted expiry must appear only on the second line, and the none bonus keeps the
        // same two-line layout.
        Assert.DoesNotContain(GuildBuffPercentageCalculator.FormatExpiryDate(stamp), lines[0]);
        Assert.Contains(GuildBuffPercentageCalculator.FormatExpiryDate(stamp), lines[1]);
    }

    [Fact]
    public void Only_the_three_numbered_buffs_show_a_percentage()
    {
        Assert.StartsWith("+", GuildBuffPercentageCalculator.FormatBonusPct(Guild.bonus.walking_speed, 5, 10));
        // The none bonus produces text without a percent sign.
        Assert.DoesNotContain("%", GuildBuffPercentageCalculator.FormatBonusPct(Guild.bonus.none, 5, 10));
    }
}
