/// <summary>
/// What TargetOperateInventory does with an item in the bag; the server sends it as an int.
/// </summary>
public enum CommandCode
{
    REMOVE,
    REPAIR,
    CHANGE,
}
