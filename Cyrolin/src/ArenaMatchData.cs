/// <summary>
/// What the match-found prompt shows about an arena match.
/// </summary>
public class ArenaMatchData
{
    public string MatchId;
    public ArenaGameMode GameMode;
    public int TeamSize;
}
