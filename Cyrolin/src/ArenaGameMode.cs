/// <summary>
/// Arena match rules.
/// </summary>
public enum ArenaGameMode
{
    Deathmatch,
    TeamDeathmatch,
    ZoneControl,
}
