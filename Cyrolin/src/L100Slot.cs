/// <summary>
/// The eight pieces of a level-100 set, in the armory's gear slot order.
/// </summary>
public enum L100Slot
{
    Weapon,
    OffHand,
    Helmet,
    Chest,
    Gloves,
    Belt,
    Pants,
    Boots,
}
