/// <summary>
/// Arena queue a player waits in. Travels as an int.
/// </summary>
public enum ArenaQueueType
{
    None,
    OneVsOne,
    Team,
}
