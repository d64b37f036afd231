/// <summary>
/// Crafting window tabs, in tab order. General holds recipes no profession claims.
/// </summary>
public enum CraftingProfession
{
    Smithing,
    Alchemy,
    Mining,
    Herbalism,
    Fishing,
    Tailoring,
    Cooking,
    General,
}
