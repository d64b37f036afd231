/// <summary>
/// Where a loadout slot came from. Kept in saved slots; nothing reads it yet.
/// </summary>
public enum ArmorySlotSource
{
}
