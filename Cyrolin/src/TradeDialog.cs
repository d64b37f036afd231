/// <summary>
/// Names which trade-screen dialog is open; None, value 0, means no dialog.
/// </summary>
public enum TradeDialog
{
    None,
    Confirm,
    Filters,
    Remove,
    SellPick,
    SellConfirm,
    SellGone,
    CancelOrder,
    NewOrder,
    MailLink,
    Mailbox,
}
