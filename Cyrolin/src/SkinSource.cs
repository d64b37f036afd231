/// <summary>
/// How a player got a skin. Only purchased and migrated skins can be exchanged.
/// </summary>
public enum SkinSource
{
    Purchase,
    Migration,
}
