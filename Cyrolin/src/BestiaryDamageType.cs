/// <summary>
/// Which damage stat a monster attacks with.
/// </summary>
public enum BestiaryDamageType
{
    Physical,
    Magical,
}
