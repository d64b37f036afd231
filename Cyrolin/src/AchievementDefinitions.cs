/*
 * Holds the game's fixed achievement catalogue in memory in three tables: character achievements
 * keyed by ID, a separate guild-achievement table whose IDs overlap the character ones, and a
 * reverse index from tracked stat to the character achievement IDs that watch it. Every public
 * accessor first calls EnsureInitialized, so the first access of any kind builds all three tables.
 * Initialize fills the character table through RegisterAchievement, which also feeds the stat
 * index, then sets the initialized flag, then adds the guild entries through
 * RegisterGuildAchievement. Unknown IDs give null and unindexed stats give an empty list, never an
 * exception. Reinitialize throws everything away and rebuilds it, re-reading the flags that decide
 * whether some entries are hidden.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Static definitions of all achievements in the game
/// Achievements are grouped by category and include their goals
/// </summary>
public static class AchievementDefinitions
{
    /// <summary>
    /// Character achievements keyed by their id. After Initialize it holds 50 entries: ids 1–25,
    /// 30–39 and 42–56. The numbering has gaps at 26–29, 40 and 41, so lookups for those IDs return
    /// null.
    /// </summary>
    private static Dictionary<int, AchievementData> _achievements;
    /// <summary>
    /// Guild achievements live in their own table, so guild ID 1 and character ID 1 coexist without
    /// tripping the duplicate check in either register method. Nothing in this table is added to
    /// the stat index.
    /// </summary>
    private static Dictionary<int, AchievementData> _guild_achievements;
    /// <summary>
    /// Reverse index built as a side effect of RegisterAchievement. Each stat maps to the character
    /// achievement IDs that track it, in registration order. StatType.None never gets a key.
    /// </summary>
    private static Dictionary<StatType, List<int>> _achievementsByStatType;
    /// <summary>
    /// Guards the lazy build. It becomes true part-way through Initialize, before the guild entries
    /// are added, and only Reinitialize clears it.
    /// </summary>
    private static bool _initialized = false;

    /// <summary>
    /// Gets all achievement definitions
    /// </summary>
    public static Dictionary<int, AchievementData> All
    {
        get
        {
            // Runs the one-time build if nothing has touched the class yet, so All never returns
            // the null field.
            EnsureInitialized();
            // The live dictionary is returned, not a copy. A caller that adds or removes entries
            // changes the catalogue for every later lookup, including Count and GetAchievement.
            return _achievements;
        }
    }

    // Cache for performance - stores achievements grouped by stat type
    /// <summary>
    /// Gets all achievements for a specific stat type (cached for performance)
    /// </summary>
    public static List<int> GetAchievementsByStatType(StatType statType)
    {
        EnsureInitialized();
        // A single dictionary probe; the index was filled once during Initialize, so no scan over
        // all achievements happens per call.
        if (_achievementsByStatType.TryGetValue(statType, out List<int> achievements))
        {
            // The cached list itself is returned, so appending to it would add IDs to the index
            // seen by later callers. With the current definitions every tracked stat has exactly
            // one ID; for example, StatType.Deaths yields [4].
            return achievements;
        }
        // A stat with no registered achievement falls through to a new empty list on each call,
        // and so does StatType.None, which is never indexed. Callers can iterate the result
        // without a null check.
        return new List<int>();
    }

    /// <summary>
    /// Gets an achievement by ID
    /// </summary>
    public static AchievementData GetAchievement(int id)
    {
        EnsureInitialized();
        // Only the character table is searched. A guild ID passed here returns whatever character
        // achievement shares that number: guild 19, Three Banners, resolves to character 19, Gold
        // Digger. A gap such as 26 returns null.
        if (_achievements.TryGetValue(id, out AchievementData achievement))
        {
            return achievement;
        }
        return null;
    }

    /// <summary>
    /// Register a guild achievement definition. Guild achievements live
    /// in a separate table from character achievements.
    /// </summary>
    public static void RegisterGuildAchievement(AchievementData data)
    {
        // If this is the first access to the class, the full build runs first. Entries registered
        // from outside therefore land in an already populated table in which guild IDs 1–19 are
        // already taken.
        EnsureInitialized();
        // data must be non-null, because data.id is read before any check. For a repeated id the
        // first definition wins; a later one is logged as an error and dropped without replacing
        // it.
        if (_guild_achievements.ContainsKey(data.id))
        {
            Debug.LogError($"[AchievementDefinitions] Duplicate guild achievement ID: {data.id}");
            return;
        }
        // Only the guild table changes and no stat index entry is made, so guild achievements
        // never come back from GetAchievementsByStatType.
        _guild_achievements[data.id] = data;
    }

    /// <summary>
    /// Returns the guild-achievement definition or null if not found.
    /// </summary>
    public static AchievementData GetGuildAchievement(int id)
    {
        EnsureInitialized();
        // Searches the guild table alone, so character IDs 42–56 return null here even though they
        // exist in All.
        if (_guild_achievements.TryGetValue(id, out AchievementData data))
        {
            return data;
        }
        // Unknown IDs, including 0 and negatives, return null rather than throwing.
        return null;
    }

    /// <summary>
    /// Full guild-achievement registry.
    /// </summary>
    public static System.Collections.Generic.Dictionary<int, AchievementData> AllGuild
    {
        // Returns the live guild dictionary. Count reports only the character table, so
        // AllGuild.Count is the guild total.
        get { EnsureInitialized(); return _guild_achievements; }
    }

    /// <summary>
    /// Gets the total number of achievements defined
    /// </summary>
    public static int Count => All.Count;

    private static void EnsureInitialized()
    {
        // Once the flag is true this is a single flag check, which keeps every accessor cheap
        // after the first call.
        if (!_initialized)
        {
            Initialize();
        }
    }

    /// <summary>
    /// Builds every table from scratch. The order matters: character entries first, then
    /// _initialized = true, then the guild entries.
    /// </summary>
    private static void Initialize()
    {
        // New dictionaries replace any earlier ones. This is how Reinitialize discards both the
        // old definitions and guild entries added at runtime.
        _achievements = new Dictionary<int, AchievementData>();
        _guild_achievements = new Dictionary<int, AchievementData>();
        // The stat index is created empty here and filled only as RegisterAchievement runs for
        // each character entry below.
        _achievementsByStatType = new Dictionary<StatType, List<int>>();

        // COMBAT ACHIEVEMENTS - PvM
        RegisterAchievement(new AchievementData(
            id: 1,
            name: "Monster Slayer",
            description: "Slay monsters throughout Cyrolin.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Common,
            goals: new long[] { 100, 10000, 50000 },
            trackedStat: StatType.MobsKilled,
            iconId: "skill_iconset_45",
            soundId: 24
        ));

        // Each goals array lists its thresholds in ascending order, and the length varies from one
        // achievement to another. This one has three (5, 25, 50); elsewhere counts run from one
        // (Quitter) to four (Reborn).
        RegisterAchievement(new AchievementData(
            id: 2,
            name: "Boss Hunter",
            description: "Defeat powerful bosses.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 5, 25, 50 },
            trackedStat: StatType.BossesKilled,
            iconId: "skill_iconset_77",
            soundId: 38
        ));

        // COMBAT ACHIEVEMENTS - PvP
        RegisterAchievement(new AchievementData(
            id: 3,
            name: "Silent Killer",
            description: "Eliminate players in open PvP.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Epic,
            goals: new long[] { 1, 10, 50 },
            trackedStat: StatType.OpenPvpKills,
            secretLevel: AchievementSecretLevel.HintVisible,
            secretHint: "Strike from the shadows...",
            iconId: "skill_iconset_102"
        ));

        // Two thresholds only; nothing in the registration code requires a fixed number of tiers.
        RegisterAchievement(new AchievementData(
            id: 4,
            name: "Death Friendly",
            description: "Die many times in your adventures.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 10, 50 },
            trackedStat: StatType.Deaths,
            iconId: "skill_iconset_120",
            soundId: 37
        ));

        // goals is long[], so thresholds are not limited to int range. The underscores are digit
        // separators only; the top tier is one hundred million.
        RegisterAchievement(new AchievementData(
            id: 5,
            name: "God of War",
            description: "Deal massive amounts of damage.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Legendary,
            goals: new long[] { 1_000_000, 10_000_000, 100_000_000 },
            trackedStat: StatType.DamageDone,
            iconId: "skill_iconset_46",
            soundId: 40
        ));

        // The stat index keys on trackedStat alone, so DamageTaken and DamageDone (id 5) get
        // separate index lists even though both measure damage.
        RegisterAchievement(new AchievementData(
            id: 6,
            name: "Knife Catcher",
            description: "Take massive amounts of damage and survive.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 100_000, 1_000_000 },
            trackedStat: StatType.DamageTaken,
            iconId: "skill_iconset_121",
            soundId: 41
        ));

        RegisterAchievement(new AchievementData(
            id: 7,
            name: "The Butcher",
            description: "Eliminate players in any PvP mode.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Epic,
            goals: new long[] { 100, 1000, 2000 },
            trackedStat: StatType.TotalPvpKills,
            iconId: "skill_iconset_103",
            soundId: 42
        ));

        // The secret level is chosen once, while Initialize runs: FullyHidden if ArenaPark.Parked
        // is true, otherwise None. Changing that flag later has no effect until Reinitialize
        // rebuilds the table.
        RegisterAchievement(new AchievementData(
            id: 8,
            name: "Gladiator",
            description: "Prove your worth in the arena.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 50, 200, 500 },
            trackedStat: StatType.ArenaKills,
            secretLevel: ArenaPark.Parked ? AchievementSecretLevel.FullyHidden : AchievementSecretLevel.None,
            iconId: "skill_iconset_104",
            soundId: 22
        ));

        // COMBAT ACHIEVEMENTS - Combat
        RegisterAchievement(new AchievementData(
            id: 9,
            name: "Combo Master",
            description: "Chain kills together in rapid succession.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 25, 100, 500 },
            trackedStat: StatType.ComboKills,
            iconId: "skill_iconset_105",
            soundId: 27
        ));

        // ECONOMY ACHIEVEMENTS
        RegisterAchievement(new AchievementData(
            id: 10,
            name: "Trader",
            description: "Complete successful trades with other players.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 10, 100, 300 },
            trackedStat: StatType.TradesSuccessful,
            iconId: "skill_iconset_426",
            soundId: 43
        ));

        // Category is stored as given and is not used by any lookup in this class; only id and
        // trackedStat affect the indexes.
        RegisterAchievement(new AchievementData(
            id: 11,
            name: "Collector",
            description: "Collect items from the ground.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Common,
            goals: new long[] { 100, 500 },
            trackedStat: StatType.ItemsCollected,
            iconId: "skill_iconset_485",
            soundId: 8
        ));

        RegisterAchievement(new AchievementData(
            id: 12,
            name: "Shopper",
            description: "Buy items from NPCs.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Common,
            goals: new long[] { 50, 100 },
            trackedStat: StatType.ItemsBought,
            iconId: "skill_iconset_427",
            soundId: 6
        ));

        RegisterAchievement(new AchievementData(
            id: 13,
            name: "Sold!",
            description: "Sell items to NPCs.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 100, 1000 },
            trackedStat: StatType.ItemsSold,
            iconId: "skill_iconset_428",
            soundId: 7
        ));

        RegisterAchievement(new AchievementData(
            id: 14,
            name: "Cold Feet",
            description: "Cancel trades at the last moment.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 10, 50 },
            trackedStat: StatType.TradesCancelled,
            secretLevel: AchievementSecretLevel.HintVisible,
            secretHint: "Sometimes deals fall through...",
            iconId: "skill_iconset_429",
            soundId: 45
        ));

        // No soundId is passed, so the constructor's default for that optional parameter applies.
        // Ids 18, 19, 24, 25, 33, 35 and the fishing entries 44–46 do the same.
        RegisterAchievement(new AchievementData(
            id: 15,
            name: "Critical Striker",
            description: "Land critical hits on your enemies.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 500, 5000, 50000 },
            trackedStat: StatType.CriticalHits,
            iconId: "skill_iconset_106"
        ));

        RegisterAchievement(new AchievementData(
            id: 16,
            name: "Spell Weaver",
            description: "Cast skills in combat.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 1000, 10000, 100000 },
            trackedStat: StatType.SkillsUsed,
            iconId: "skill_iconset_107",
            soundId: 29
        ));

        RegisterAchievement(new AchievementData(
            id: 17,
            name: "Unstoppable",
            description: "Achieve impressive kill streaks.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 25, 100, 250 },
            trackedStat: StatType.LongestKillStreak,
            iconId: "skill_iconset_108",
            soundId: 59
        ));

        // Ids must be unique but do not follow the grouping comments: combat entries 15–18 sit in
        // the middle of the economy block.
        RegisterAchievement(new AchievementData(
            id: 18,
            name: "Overkill",
            description: "Deal excessive damage beyond what's needed.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 50_000, 500_000, 5_000_000 },
            trackedStat: StatType.OverkillDamage,
            iconId: "skill_iconset_109"
        ));


        RegisterAchievement(new AchievementData(
            id: 19,
            name: "Gold Digger",
            description: "Accumulate wealth from all sources.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 50_000, 500_000, 5_000_000 },
            trackedStat: StatType.GoldEarned,
            iconId: "skill_iconset_430"
        ));

        // The potion entries track separate stats. HpPotionsUsed and MpPotionsUsed (id 21) each
        // index only their own achievement, and TotalPotionsUsed (id 23) has its own key.
        RegisterAchievement(new AchievementData(
            id: 20,
            name: "Red Stuff",
            description: "Consume HP potions to stay alive.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Common,
            goals: new long[] { 50, 100 },
            trackedStat: StatType.HpPotionsUsed,
            iconId: "skill_iconset_509",
            soundId: 4
        ));

        RegisterAchievement(new AchievementData(
            id: 21,
            name: "Mana Drinker",
            description: "Consume MP potions to fuel your magic.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Common,
            goals: new long[] { 50, 100 },
            trackedStat: StatType.MpPotionsUsed,
            iconId: "skill_iconset_510",
            soundId: 3
        ));

        RegisterAchievement(new AchievementData(
            id: 22,
            name: "Big Spender",
            description: "Spend gold on the broker market.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 25_000, 250_000, 2_500_000 },
            trackedStat: StatType.GoldSpentOnBroker,
            iconId: "skill_iconset_431",
            soundId: 60
        ));

        // Registering TotalPotionsUsed separately means a stat update that raises the HP counter
        // reaches id 20 through the index but not id 23 unless TotalPotionsUsed is looked up too.
        RegisterAchievement(new AchievementData(
            id: 23,
            name: "Potionholic",
            description: "Consume a massive amount of potions.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 1000, 5000 },
            trackedStat: StatType.TotalPotionsUsed,
            iconId: "skill_iconset_500",
            soundId: 44
        ));

        // The broker entries 24 and 25 share identical goals (25, 100, 500) but track different
        // stats, so each sits in its own index list.
        RegisterAchievement(new AchievementData(
            id: 24,
            name: "Broker Regular",
            description: "Purchase items from the broker market.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 25, 100, 500 },
            trackedStat: StatType.BrokerPurchases,
            iconId: "skill_iconset_432"
        ));

        RegisterAchievement(new AchievementData(
            id: 25,
            name: "Listing Agent",
            description: "List items on the broker market.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 25, 100, 500 },
            trackedStat: StatType.BrokerListings,
            iconId: "skill_iconset_433"
        ));

        // PROGRESSION ACHIEVEMENTS - Quests
        RegisterAchievement(new AchievementData(
            id: 30,
            name: "Quest Master",
            description: "Complete quests for the people of Cyrolin.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 10, 100, 500 },
            trackedStat: StatType.QuestsDone,
            iconId: "skill_iconset_508",
            soundId: 25
        ));

        // A single threshold of 5. HintVisible entries pass a secretHint string alongside the
        // secret level, as do ids 3 and 14.
        RegisterAchievement(new AchievementData(
            id: 31,
            name: "Quitter",
            description: "Abandon quests you've started.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 5 },
            trackedStat: StatType.QuestsAbandoned,
            secretLevel: AchievementSecretLevel.HintVisible,
            secretHint: "Some heroes give up...",
            iconId: "skill_iconset_507",
            soundId: 39
        ));

        // PROGRESSION ACHIEVEMENTS - Playtime
        RegisterAchievement(new AchievementData(
            id: 32,
            name: "Veteran",
            description: "Spend time adventuring in Cyrolin.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 600, 6000, 60000 },  // 10h, 100h, 1000h in minutes
            trackedStat: StatType.MinutesPlayed,
			iconId: "skill_iconset_501",
			soundId: 35
        ));

        // PROGRESSION ACHIEVEMENTS - Dungeons
        RegisterAchievement(new AchievementData(
            id: 33,
            name: "Dungeon Crawler",
            description: "Enter dungeons to face their challenges.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 25, 100, 500 },
            trackedStat: StatType.DungeonsJoined,
            secretLevel: DungeonPark.Parked ? AchievementSecretLevel.FullyHidden : AchievementSecretLevel.None,
            iconId: "skill_iconset_503"
        ));

        // Both dungeon entries, 33 and 34, read DungeonPark.Parked at build time, so they are
        // hidden or shown together. A flag change needs Reinitialize to take effect.
        RegisterAchievement(new AchievementData(
            id: 34,
            name: "Dungeon Delver",
            description: "Successfully complete dungeons.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 10, 50, 200 },
            trackedStat: StatType.DungeonsCompleted,
            secretLevel: DungeonPark.Parked ? AchievementSecretLevel.FullyHidden : AchievementSecretLevel.None,
            iconId: "skill_iconset_504",
            soundId: 61
        ));

        // PROGRESSION ACHIEVEMENTS - Character Progress
        RegisterAchievement(new AchievementData(
            id: 35,
            name: "Power Leveler",
            description: "Gain levels across all your characters.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 100, 500, 2000 },
            trackedStat: StatType.LevelsGained,
			iconId: "skill_iconset_505"
        ));

        // Four thresholds (1, 10, 20, 30), like ids 54 and 55. Tier counts are set per entry, not
        // by rarity.
        RegisterAchievement(new AchievementData(
            id: 36,
            name: "Reborn",
            description: "Complete the rebirth cycle.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Epic,
            goals: new long[] { 1, 10, 20, 30 },
            trackedStat: StatType.RebirthsCompleted,
			iconId: "skill_iconset_506",
            soundId: 26
        ));

        RegisterAchievement(new AchievementData(
            id: 37,
            name: "Globetrotter",
            description: "Travel across Cyrolin using teleports.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Common,
            goals: new long[] { 100, 500, 2000 },
            trackedStat: StatType.TeleportsUsed,
            iconId: "skill_iconset_110",
			soundId: 63
        ));

        RegisterAchievement(new AchievementData(
            id: 38,
            name: "Class Hopper",
            description: "Try different classes throughout your journey.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 4, 12, 24 },
            trackedStat: StatType.ClassChanges,
            iconId: "skill_iconset_111",
            soundId: 64
        ));

        // SOCIAL ACHIEVEMENTS
        RegisterAchievement(new AchievementData(
            id: 39,
            name: "Dedicated",
            description: "Log in consecutively every day.",
            category: AchievementCategory.Social,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 7, 30, 100 },
            trackedStat: StatType.DailyLoginStreak,
            iconId: "skill_iconset_113",
            soundId: 65
        ));

        // Ids jump from 39 to 42, and 40 and 41 stay unregistered, so GetAchievement(40) returns
        // null.
        RegisterAchievement(new AchievementData(
            id: 42,
            name: "Survivor",
            description: "Stay alive for consecutive days.",
            category: AchievementCategory.Social,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 3, 7, 30 },
            trackedStat: StatType.ConsecutiveDaysAlive,
            iconId: "skill_iconset_114",
            soundId: 66
        ));

        // Social entries, like all character entries, still go through the stat index because they
        // carry a trackedStat.
        RegisterAchievement(new AchievementData(
            id: 43,
            name: "Chatterbox",
            description: "Send messages in chat.",
            category: AchievementCategory.Social,
            rarity: AchievementRarity.Common,
            goals: new long[] { 100, 1000, 10000 },
            trackedStat: StatType.ChatMessagesSent,
            iconId: "skill_iconset_115",
			soundId: 67
        ));

        // PROGRESSION - FISHING
        RegisterAchievement(new AchievementData(
            id: 44,
            name: "Angler",
            description: "Catch fish in the waters of Cyrolin.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Common,
            goals: new long[] { 25, 100, 500 },
            trackedStat: StatType.FishCaught,
            iconId: "skill_iconset_116"
        ));

        RegisterAchievement(new AchievementData(
            id: 45,
            name: "Cast Away",
            description: "Cast your fishing line many times.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Common,
            goals: new long[] { 50, 250, 1000 },
            trackedStat: StatType.FishingCasts,
            iconId: "skill_iconset_117"
        ));

        // FullyHidden with no secretHint passed, unlike the HintVisible entries that supply one.
        RegisterAchievement(new AchievementData(
            id: 46,
            name: "The One That Got Away",
            description: "Sometimes they escape...",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Common,
            goals: new long[] { 5 },
            trackedStat: StatType.FishLost,
            secretLevel: AchievementSecretLevel.FullyHidden,
            iconId: "skill_iconset_118"
        ));

        RegisterAchievement(new AchievementData(
            id: 47,
            name: "Perfect Catch",
            description: "Achieve perfect catches while fishing.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 10, 50, 200 },
            trackedStat: StatType.PerfectCatches,
            iconId: "skill_iconset_119",
			soundId: 112
        ));

        // iconId values may repeat across entries (this one is reused by id 54, and
        // skill_iconset_45 and skill_iconset_110 also appear twice). Only id has to be unique.
        RegisterAchievement(new AchievementData(
            id: 48,
            name: "Treasure Hunter",
            description: "Find treasures while fishing.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 5, 25, 100 },
            trackedStat: StatType.TreasuresFound,
            iconId: "skill_iconset_122",
            soundId: 113
        ));

        // TOTEM CAPTURE ACHIEVEMENTS (town guild-vs-guild ownership)
        RegisterAchievement(new AchievementData(
            id: 49,
            name: "Harbour Conqueror",
            description: "Deal damage to the Harbour totem and help your guild capture it.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Epic,
            goals: new long[] { 1, 10, 50 },
            trackedStat: StatType.HarbourTotemsCaptured,
            iconId: "guild_buff_totem_harbour"
        ));

        // Each totem entry tracks its own stat, so the five totem achievements never share an
        // index list. The stat name need not match the display name: Sandguard Wastes uses
        // DesertTotemsCaptured.
        RegisterAchievement(new AchievementData(
            id: 50,
            name: "Sandguard Wastes Conqueror",
            description: "Deal damage to the totem in Sandguard Wastes and help your guild capture it.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Epic,
            goals: new long[] { 1, 10, 50 },
            trackedStat: StatType.DesertTotemsCaptured,
            iconId: "guild_buff_totem_desert"
        ));

        RegisterAchievement(new AchievementData(
            id: 51,
            name: "Rynthia Highlands Conqueror",
            description: "Deal damage to the Rynthia Highlands totem and help your guild capture it.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Epic,
            goals: new long[] { 1, 10, 50 },
            trackedStat: StatType.RynthiaTotemsCaptured,
            iconId: "guild_buff_totem_rynthia"
        ));

        RegisterAchievement(new AchievementData(
            id: 52,
            name: "Cinderhold Conqueror",
            description: "Deal damage to the Cinderhold totem and help your guild capture it.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Epic,
            goals: new long[] { 1, 10, 50 },
            trackedStat: StatType.VolcanoTotemsCaptured,
            iconId: "guild_buff_totem_volcano"
        ));

        RegisterAchievement(new AchievementData(
            id: 53,
            name: "Kings' Graveyard Conqueror",
            description: "Deal damage to the Kings' Graveyard totem and help your guild capture it.",
            category: AchievementCategory.Combat,
            rarity: AchievementRarity.Epic,
            goals: new long[] { 1, 10, 50 },
            trackedStat: StatType.CemeteryTotemsCaptured,
            iconId: "guild_buff_totem_cemetery"
        ));

        // BESTIARY ACHIEVEMENTS
        RegisterAchievement(new AchievementData(
            id: 54,
            name: "Drop Hunter",
            description: "Find drops from monsters for your Bestiary.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 25, 100, 250, 500 },
            trackedStat: StatType.BestiaryDropsFound,
            iconId: "skill_iconset_122",
            soundId: 175
        ));

        // The three bestiary entries track drops found, monsters completed and maps completed as
        // separate stats.
        RegisterAchievement(new AchievementData(
            id: 55,
            name: "Monster Scholar",
            description: "Find every drop of a monster in your Bestiary.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Epic,
            goals: new long[] { 1, 10, 25, 50 },
            trackedStat: StatType.BestiaryMonstersComplete,
            iconId: "skill_iconset_45",
            soundId: 176
        ));

        RegisterAchievement(new AchievementData(
            id: 56,
            name: "Map Master",
            description: "Complete every monster of a map in your Bestiary.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Legendary,
            goals: new long[] { 1, 3, 6 },
            trackedStat: StatType.BestiaryMapsComplete,
            iconId: "skill_iconset_110",
            soundId: 177
        ));

        // This must come before the guild block. RegisterGuildAchievement calls EnsureInitialized,
        // and if the flag were still false it would re-enter Initialize, recreate the dictionaries
        // and recurse without end.
        _initialized = true;

        // ── Guild achievements (registered AFTER _initialized so
        //    RegisterGuildAchievement's EnsureInitialized is a no-op). ──
        RegisterGuildAchievement(new AchievementData(
            id: 1,
            name: "Patron",
            description: "Donate 1,000,000 gold to the guild bank.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 1_000_000 },
            iconId: "guild_ach_treasury_patron"
        ));
        // Guild entries pass no trackedStat, and RegisterGuildAchievement never touches the stat
        // index anyway. Each has one goal, and a series grows tier by tier: 1,000,000 → 10,000,000
        // → 100,000,000 for ids 1–3.
        RegisterGuildAchievement(new AchievementData(
            id: 2,
            name: "Treasury",
            description: "Donate 10,000,000 gold to the guild bank.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 10_000_000 },
            iconId: "guild_ach_treasury_treasury"
        ));
        RegisterGuildAchievement(new AchievementData(
            id: 3,
            name: "Pillar of Gold",
            description: "Donate 100,000,000 gold to the guild bank.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Epic,
            goals: new long[] { 100_000_000 },
            iconId: "guild_ach_treasury_pillar_of_gold"
        ));

        // ── Guild Halls (dungeon team-runs) ──
        RegisterGuildAchievement(new AchievementData(
            id: 4, name: "Dungeon Crew",
            description: "Clear 100 dungeons across guild members.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 100 },
            iconId: "guild_ach_halls_dungeon_crew"
        ));
        // Several named arguments share a line here; argument order does not matter because every
        // argument is passed by name.
        RegisterGuildAchievement(new AchievementData(
            id: 5, name: "Vault Breakers",
            description: "Clear 1,000 dungeons across guild members.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 1_000 },
            iconId: "guild_ach_halls_vault_breakers"
        ));
        RegisterGuildAchievement(new AchievementData(
            id: 6, name: "Apex Crew",
            description: "Clear 10,000 dungeons across guild members.",
            category: AchievementCategory.Progression,
            rarity: AchievementRarity.Epic,
            goals: new long[] { 10_000 },
            iconId: "guild_ach_halls_apex_crew"
        ));

        // ── Banners Raised (guild buff usage) ──
        RegisterGuildAchievement(new AchievementData(
            id: 7, name: "Standard Bearers",
            description: "Spend 50,000,000 gold on guild buffs.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 50_000_000 },
            iconId: "guild_ach_banners_standard_bearers"
        ));
        RegisterGuildAchievement(new AchievementData(
            id: 8, name: "Bannermen",
            description: "Spend 100,000,000 gold on guild buffs.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 100_000_000 },
            iconId: "guild_ach_banners_bannermen"
        ));
        RegisterGuildAchievement(new AchievementData(
            id: 9, name: "War Chest",
            description: "Spend 300,000,000 gold on guild buffs.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Epic,
            goals: new long[] { 300_000_000 },
            iconId: "guild_ach_banners_war_chest"
        ));
        // Rarity climbs with each tier of a series, from Uncommon at id 7 to Legendary at id 10,
        // while goals go 50, 100, 300 and 600 million.
        RegisterGuildAchievement(new AchievementData(
            id: 10, name: "Sanctum Keepers",
            description: "Spend 600,000,000 gold on guild buffs.",
            category: AchievementCategory.Economy,
            rarity: AchievementRarity.Legendary,
            goals: new long[] { 600_000_000 },
            iconId: "guild_ach_banners_sanctum_keepers"
        ));

        // ── Citadel (guild member cap milestones) ──
        RegisterGuildAchievement(new AchievementData(
            id: 11, name: "Recruitment Drive",
            description: "Reach a guild member cap of 22.",
            category: AchievementCategory.Social,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 22 },
            iconId: "guild_ach_citadel_recruitment_drive"
        ));
        RegisterGuildAchievement(new AchievementData(
            id: 12, name: "Grand Hall",
            description: "Reach a guild member cap of 25.",
            category: AchievementCategory.Social,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 25 },
            iconId: "guild_ach_citadel_grand_hall"
        ));
        RegisterGuildAchievement(new AchievementData(
            id: 13, name: "Mega Roster",
            description: "Reach a guild member cap of 28.",
            category: AchievementCategory.Social,
            rarity: AchievementRarity.Epic,
            goals: new long[] { 28 },
            iconId: "guild_ach_citadel_mega_roster"
        ));
        // The member-cap series ends at 30, the same value as the top goal of the Veteran Roll
        // Call series (id 18).
        RegisterGuildAchievement(new AchievementData(
            id: 14, name: "Citadel",
            description: "Reach a guild member cap of 30.",
            category: AchievementCategory.Social,
            rarity: AchievementRarity.Legendary,
            goals: new long[] { 30 },
            iconId: "guild_ach_citadel_citadel"
        ));

        // ── Veteran Roll Call (guild R30+ online presence) ──
        // Goal = simultaneous R30+ guild members online.
        RegisterGuildAchievement(new AchievementData(
            id: 15, name: "Veteran Roll Call",
            description: "Have 5 R30+ guild members online simultaneously.",
            category: AchievementCategory.Social,
            rarity: AchievementRarity.Uncommon,
            goals: new long[] { 5 },
            iconId: "guild_ach_veteran_roll_call"
        ));
        RegisterGuildAchievement(new AchievementData(
            id: 16, name: "Champion Assembly",
            description: "Have 10 R30+ guild members online simultaneously.",
            category: AchievementCategory.Social,
            rarity: AchievementRarity.Rare,
            goals: new long[] { 10 },
            iconId: "guild_ach_veteran_champion_assembly"
        ));
        RegisterGuildAchievement(new AchievementData(
            id: 17, name: "Elite Convergence",
            description: "Have 15 R30+ guild members online simultaneously.",
            category: AchievementCategory.Social,
            rarity: AchievementRarity.Epic,
            goals: new long[] { 15 },
            iconId: "guild_ach_veteran_elite_convergence"
        ));
        RegisterGuildAchievement(new AchievementData(
            id: 18, name: "Legend Roundtable",
            description: "Have 30 R30+ guild members online simultaneously.",
            category: AchievementCategory.Social,
            rarity: AchievementRarity.Legendary,
            goals: new long[] { 30 },
            iconId: "guild_ach_veteran_legend_roundtable"
        ));

        // ── Triple-Banner (empire size) ──
        RegisterGuildAchievement(new AchievementData(
            id: 19, name: "Three Banners",
            description: "Control at least 3 town totems at the same time across all servers.",
            category: AchievementCategory.Social,
            rarity: AchievementRarity.Legendary,
            goals: new long[] { 3 },
            iconId: "guild_ach_banners_sanctum_keepers"
        ));
    }

    /// <summary>
    /// Only Initialize calls this, after the dictionaries exist. It does not call EnsureInitialized
    /// itself, so any earlier call would hit null tables.
    /// </summary>
    private static void RegisterAchievement(AchievementData achievement)
    {
        // First registration wins. A repeated id is logged and returns early, before both the main
        // table and the stat index are touched, so the later duplicate leaves no trace in either.
        if (_achievements.ContainsKey(achievement.id))
        {
            Debug.LogError($"[AchievementDefinitions] Duplicate achievement ID: {achievement.id}");
            return;
        }

        // Indexer assignment rather than Add; the ContainsKey check above is what keeps an
        // existing entry from being overwritten.
        _achievements[achievement.id] = achievement;

        // Build the stat type lookup cache
        if (achievement.trackedStat != StatType.None)
        {
            // The list is created on the first achievement for a stat, and later ones with the
            // same stat append. A second achievement on MobsKilled, say id n, would turn [1] into
            // [1, n].
            if (!_achievementsByStatType.ContainsKey(achievement.trackedStat))
            {
                _achievementsByStatType[achievement.trackedStat] = new List<int>();
            }
            _achievementsByStatType[achievement.trackedStat].Add(achievement.id);
        }
    }

    /// <summary>
    /// Force re-initialization (useful for hot reload during development)
    /// </summary>
    public static void Reinitialize()
    {
        // Clearing the flag makes EnsureInitialized run Initialize again, which replaces all three
        // dictionaries. References previously handed out by All, AllGuild or
        // GetAchievementsByStatType still point at the old collections, and guild entries
        // registered from outside Initialize are lost.
        _initialized = false;
        EnsureInitialized();
    }
}
