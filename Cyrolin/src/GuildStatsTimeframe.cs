/// <summary>
/// Guild statistics timeframe wire codes, 0 to 4, in GuildStatisticsView.Period's order.
/// </summary>
public enum GuildStatsTimeframe
{
    Week,
    Month,
    ThreeMonths,
    AllTime,
    Day,
}
