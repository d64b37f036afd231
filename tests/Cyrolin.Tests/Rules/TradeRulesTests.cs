/// <summary>
/// Pins the order fee: no fee at zero or below, 1 for 10, 3 for 100, and 10,000 for a million.
/// </summary>
public class TradeRulesTests
{
    [Theory]
    [InlineData(0L, 0)]
    [InlineData(-100L, 0)]
    [InlineData(10L, 1)]
    [InlineData(100L, 3)]
    [InlineData(1_000_000L, 10_000)]
    public void An_order_fee_is_3_percent_at_least_1_and_capped(long reserved, int fee)
    {
        Assert.Equal(fee, TradeRules.OrderFee(reserved));
    }
}
