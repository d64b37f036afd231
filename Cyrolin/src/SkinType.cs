/// <summary>
/// Which part a skin dresses.
/// </summary>
public enum SkinType
{
    Body,
    Weapon,
}
