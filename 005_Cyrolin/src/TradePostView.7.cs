public sealed partial class TradePostView
{
}
