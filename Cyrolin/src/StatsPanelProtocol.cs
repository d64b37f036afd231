/*
 * Defines the numeric stat identifiers used by the stats panel, along with fixed timing and
 * version constants for its exchange. Every StatType member has an explicit number, so a stored or
 * transmitted value stays tied to the same stat even if members are reordered. Some numbers, such
 * as 6, 12 or 32, name no member.
 */
using Newtonsoft.Json;

public enum StatType
{
    /// <summary>
    /// None is 0, so it is the value of any StatType field that was never assigned.
    /// </summary>
    None = 0,
    MobsKilled = 1,
    BossesKilled = 2,
    Deaths = 3,
    DamageDone = 4,
    DamageTaken = 5,
    CriticalHits = 7,
    SkillsUsed = 8,
    ComboKills = 9,
    ArenaKills = 10,
    OpenPvpKills = 11,
    TotalPvpKills = 13,
    LongestKillStreak = 14,
    OverkillDamage = 15,
    GuildPvpKillsAsAttacker_AnyTarget = 16,
    GuildPvpKillsAsAttacker_GuildedTarget = 17,
    GuildPvpDeaths_VictimWasGuilded = 18,
    GuildPvpDeathsTo_GuildedAttacker = 19,
    GoldEarned = 20,
    ItemsBought = 21,
    ItemsSold = 22,
    ItemsCollected = 23,
    TradesSuccessful = 24,
    TradesCancelled = 25,
    GoldSpentOnBroker = 26,
    BrokerPurchases = 27,
    ItemsSalvaged = 28,
    BrokerListings = 29,
    HpPotionsUsed = 30,
    MpPotionsUsed = 31,
    TotalPotionsUsed = 33,
    QuestsDone = 40,
    QuestsAbandoned = 41,
    DungeonsJoined = 42,
    DungeonsCompleted = 43,
    MinutesPlayed = 44,
    LevelsGained = 45,
    RebirthsCompleted = 46,
    TeleportsUsed = 47,
    ClassChanges = 48,
    DailyLoginStreak = 49,
    FishCaught = 60,
    FishingCasts = 61,
    FishLost = 62,
    PerfectCatches = 63,
    TreasuresFound = 64,
    BrokerFees = 71,
    ConsecutiveDaysAlive = 81,
    ChatMessagesSent = 82,
    ChatThrottled = 83,
    MonstersKilled = 91,
    QuestsCompleted = 92,
    PotionInfusionAttempts = 100,
    PotionInfusionSuccesses = 101,
    PotionInfusionFailures = 102,
    PotionInfusionDebuffsRolled = 103,
    PotionInfusionGoldSpent = 104,
    PotionInfusionCatalystsUsed = 105,
    DifficultyKills = 110,
    DifficultyUnlocks = 111,
    HarbourTotemsCaptured = 120,
    DesertTotemsCaptured = 121,
    RynthiaTotemsCaptured = 122,
    VolcanoTotemsCaptured = 123,
    CemeteryTotemsCaptured = 124,
    AbyssTotemsCaptured = 125,
    QuestLadderWeek = 130,
    QuestLadderRung = 131,
    QuestLadderRungAt = 132,
    QuestLadderBestRung = 133,
    QuestLadderWins = 134,
    QuestLadderLeague = 135,
    RareMonstersKilled = 136,
    BestiaryDropsFound = 140,
    BestiaryMonstersComplete = 141,
    BestiaryMapsComplete = 142,
}

/// <summary>
/// These are compile-time constants, so code in other assemblies copies their values in at build
/// time and must be rebuilt to see a change. The interval values are in seconds: 0.5 means at most
/// two actions of that kind per second, and 1.0 means at most one.
/// </summary>
public static class StatsPanelProtocol
{
    public const int VERSION = 1;
    public const float SHEET_MIN_INTERVAL_SECONDS = 0.5f;
    public const float ELEMENTS_MIN_INTERVAL_SECONDS = 1.0f;
    public const float BUFFS_MIN_INTERVAL_SECONDS = 0.5f;
    public const float SUBSCRIBE_MIN_INTERVAL_SECONDS = 1.0f;
    public const float SAVE_TIMEOUT_SECONDS = 10f;
    public const int PLAYER_STAT_KEY_COUNT = 31;
}
