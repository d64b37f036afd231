/// <summary>
/// What an NPC does for the player, shown as a badge over its head (NpcJobIcon).
/// </summary>
public enum NpcJob
{
    None,
    Quests,
    Vendor,
    Bank,
    Broker,
    Tempering,
    Minions,
}
