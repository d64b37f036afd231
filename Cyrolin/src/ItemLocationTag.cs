/// <summary>
/// Where the player keeps an item, found by its unique id. An item in none of the player's own
/// lists is Unknown, which is also read as Missing.
/// </summary>
public enum ItemLocationTag
{
    Unknown,
    Missing = Unknown,
    Equipped,
    Inventory,
    Bank,
}
