/// <summary>
/// Damage over time an NPC ability leaves; None for abilities that leave none.
/// </summary>
public enum NpcDot
{
    None,
    Burn,
    Bleed,
    Poison,
}
