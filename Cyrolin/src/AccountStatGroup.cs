/// <summary>
/// Groups of the account stat sheet, in the order the sheet lists them.
/// </summary>
public enum AccountStatGroup
{
    Combat,
    PvP,
    Economy,
    Consumables,
    Progression,
    Fishing,
    Towns,
    PotionInfusion,
}
