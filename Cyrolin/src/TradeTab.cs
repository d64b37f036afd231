/// <summary>
/// Trade screen tabs, along with the kinds of trade operation and the progress states of an
/// operation.
/// </summary>
public enum TradeTab
{
    Buy,
    Sell,
    Orders,
}

public enum TradeOpKind
{
    Buy,
    List,
    Remove,
    OrderPost,
    OrderSell,
    OrderCancel,
}

public enum TradeOpState
{
    Pending,
    Unresolved,
    Rejected,
    Done,
}
