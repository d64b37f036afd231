/// <summary>
/// Result code of equipping a loadout, sent by the server as an int.
/// </summary>
public enum ArmoryEquipResult
{
    Success,
    Partial,
    EmptyLoadout,
    InventoryFull,
    Restricted,
}
