/// <summary>
/// Classes in the skin book. Each class owns a block of 100 skin ids (Warrior 271xx, Hunter 272xx, ...), so the order is fixed.
/// </summary>
public enum SkinBookClass
{
    Warrior,
    Hunter,
    Wizard,
    Paladin,
}
