/// <summary>
/// What the trash menu does with the marked items; the server gets the value as an int.
/// </summary>
public enum InventoryTrashAction
{
    Salvage,
    Sell,
    Destroy,
}
