/// <summary>
/// Area an NPC ability covers.
/// </summary>
public enum NpcShape
{
    Target,
    Line,
    Ally,
    Circle,
    Self,
}
