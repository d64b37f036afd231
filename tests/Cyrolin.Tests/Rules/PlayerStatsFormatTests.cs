/// <summary>
/// Checks how PlayerStatsFormat turns raw stat values into text: each unit gets its suffix, and
/// countdowns in milliseconds become a clock string.
/// </summary>
public class PlayerStatsFormatTests
{
    [Theory]
    [InlineData(PlayerStatUnit.Percent, 12.5f, 1, "12.5%")]
    [InlineData(PlayerStatUnit.PercentPerSecond, 1.25f, 2, "1.25%/s")]
    [InlineData(PlayerStatUnit.PercentFromFraction, 0.255f, 1, "25.5%")]
    [InlineData(PlayerStatUnit.Seconds, 3f, 2, "3s")]
    [InlineData(PlayerStatUnit.Meters, 3.14159f, 3, "3.142m")]
    [InlineData(PlayerStatUnit.Multiplier, 1.6f, 0, "×2")]
    [InlineData(PlayerStatUnit.Flat, 12345.6f, 2, "12,346")]
    public void Each_unit_keeps_its_suffix_and_drops_trailing_zeros_in_invariant_digits(PlayerStatUnit unit, float raw, int decimals, string shown)
    {
        // PercentFromFraction multiplies by 100, and Multiplier rounds 1.6 to ×2 at 0 decimals.
        // Flat shows 12345.6 as the whole grouped 12,346 despite 2 decimals.
        Assert.Equal(shown, PlayerStatsFormat.FormatValue(unit, raw, decimals));
    }

    [Theory]
    [InlineData(0L, "0:00")]
    [InlineData(-5000L, "0:00")]
    [InlineData(65999L, "1:05")]
    [InlineData(3725999L, "1:02:05")]
    public void A_countdown_shows_whole_seconds_and_hours_only_when_there_are_any(long ms, string shown)
    {
        // 65999 ms truncates to 65 s, which is 1:05. 3725999 ms is 3725 s, which is 1:02:05. A
        // negative time shows 0:00.
        Assert.Equal(shown, PlayerStatsFormat.CountdownFromMs(ms));
    }
}
