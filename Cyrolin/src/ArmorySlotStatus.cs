/// <summary>
/// State of a saved loadout slot.
/// </summary>
public enum ArmorySlotStatus
{
    Empty,
    Ready,
    Outdated,
}
