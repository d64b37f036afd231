/// <summary>
/// Outcome of an arena match for the receiving player's side; any other value is a draw.
/// </summary>
public enum ArenaMatchResult
{
    TeamAWins,
    TeamBWins,
}
