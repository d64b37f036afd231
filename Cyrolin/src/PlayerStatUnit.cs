/// <summary>
/// How a stat value is shown.
/// </summary>
public enum PlayerStatUnit
{
    Flat,
    Percent,
    PercentFromFraction,
    PercentPerSecond,
    Seconds,
    Meters,
    Multiplier,
}
