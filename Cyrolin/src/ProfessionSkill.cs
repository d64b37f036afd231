/// <summary>
/// Profession skills kept in ProfessionData, numbered from 1; fishing keeps its level elsewhere. Travels as an int.
/// </summary>
public enum ProfessionSkill
{
    Mining = 1,
    Smithing,
    Herbalism,
    Alchemy,
    Tailoring,
    Cooking,
}
