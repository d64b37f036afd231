/*
 * Defines the account sheet's tables: each group maps to an ordered array of rows, and each row
 * pairs a stat with a label key and an English fallback. Parallel maps hold each group's label key
 * and fallback, and a fixed array sets the order of the groups. Parked features are filtered once,
 * while the static tables are first initialized, by dropping the Dungeons and Arena rows from the
 * PvP and Progression arrays. The rare-monster row is filtered later and lazily: Groups builds a
 * filtered copy on demand. It rebuilds that copy whenever OrbRewardRules.RareOn differs from the
 * value the cached copy was built with.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// One row of the account sheet: the stat, its localization key and the
/// English text used when the key has no translation.
public readonly struct AccountStatRow
{
    /// <summary>
    /// The stat the row displays; the rare filter and the parked filter read it to decide which
    /// rows to drop.
    /// </summary>
    public readonly StatType Stat;
    /// <summary>
    /// The full localization key; most rows build it from KP plus a lowercase suffix, but the
    /// rare-kill row uses a key outside that prefix.
    /// </summary>
    public readonly string LabelKey;
    public readonly string LabelFallback;
    public AccountStatRow(StatType stat, string labelKey, string labelFallback)
    {
        Stat = stat;
        LabelKey = labelKey;
        LabelFallback = labelFallback;
    }
}

/// Which rows the account sheet shows. The visible groups are rebuilt when the
/// rare monster gate changes.
public static class AccountStatCatalog
{
    /// <summary>
    /// Common prefix for row label keys, joined while the table is built, so "mobskilled" becomes
    /// "ui.playerstats.account.stat.mobskilled".
    /// </summary>
    private const string KP = "ui.playerstats.account.stat.";

    /// <summary>
    /// Master table of every row per group, in display order within each group. Two of the arrays
    /// pass through WithoutParked while this initializer runs, so the parked flags are read once
    /// for the life of the type, and flipping them afterwards leaves these arrays as they were. The
    /// rare-kill row is kept here in every case and is removed only in the copy that Groups
    /// returns.
    /// </summary>
    private static readonly Dictionary<AccountStatGroup, AccountStatRow[]> AllGroups = new()
    {
        { AccountStatGroup.Combat, new[] {
            new AccountStatRow(StatType.MobsKilled,            KP+"mobskilled",       "Monsters killed"),
            new AccountStatRow(StatType.BossesKilled,          KP+"bosseskilled",     "Bosses killed"),
            new AccountStatRow(StatType.RareMonstersKilled,    "ui.stats.rarekilled", "Gilded monsters slain"),
            new AccountStatRow(StatType.Deaths,                KP+"deaths",           "Deaths"),
            new AccountStatRow(StatType.DamageDone,            KP+"damagedone",       "Damage done"),
            new AccountStatRow(StatType.DamageTaken,           KP+"damagetaken",      "Damage taken"),
            new AccountStatRow(StatType.CriticalHits,          KP+"criticalhits",     "Critical hits"),
            new AccountStatRow(StatType.SkillsUsed,            KP+"skillsused",       "Skills used"),
            new AccountStatRow(StatType.ComboKills,            KP+"combokills",       "Best kill combo"),
        } },
        { AccountStatGroup.PvP, WithoutParked(new[] {
            new AccountStatRow(StatType.ArenaKills,                                    KP+"arenakills",         "Arena kills"),
            new AccountStatRow(StatType.OpenPvpKills,                                  KP+"openpvpkills",       "Open world kills"),
            new AccountStatRow(StatType.TotalPvpKills,                                 KP+"totalpvpkills",      "Total PvP kills"),
            new AccountStatRow(StatType.LongestKillStreak,                             KP+"longestkillstreak",  "Longest kill streak"),
            new AccountStatRow(StatType.OverkillDamage,                                KP+"overkilldamage",     "Overkill damage"),
            new AccountStatRow(StatType.GuildPvpKillsAsAttacker_AnyTarget,             KP+"guildpvpkills",      "Guild PvP kills"),
            new AccountStatRow(StatType.GuildPvpKillsAsAttacker_GuildedTarget,         KP+"guildvsguildkills",  "Guild vs guild kills"),
            new AccountStatRow(StatType.GuildPvpDeaths_VictimWasGuilded,               KP+"guildpvpdeaths",     "Guild PvP deaths"),
            new AccountStatRow(StatType.GuildPvpDeathsTo_GuildedAttacker,              KP+"guildvsguilddeaths", "Guild vs guild deaths"),
        }) },
        { AccountStatGroup.Economy, new[] {
            new AccountStatRow(StatType.GoldEarned,                KP+"goldearned",        "Gold earned"),
            new AccountStatRow(StatType.ItemsBought,               KP+"itemsbought",       "Items bought"),
            new AccountStatRow(StatType.ItemsSold,                 KP+"itemssold",         "Items sold"),
            new AccountStatRow(StatType.ItemsCollected,            KP+"itemscollected",    "Items collected"),
            new AccountStatRow(StatType.TradesSuccessful,          KP+"tradessuccessful",  "Trades completed"),
            new AccountStatRow(StatType.TradesCancelled,           KP+"tradescancelled",   "Trades cancelled"),
            new AccountStatRow(StatType.GoldSpentOnBroker,         KP+"goldspentonbroker", "Gold spent at Trade Post"),
            new AccountStatRow(StatType.BrokerPurchases,           KP+"brokerpurchases",   "Trade Post purchases"),
            new AccountStatRow(StatType.ItemsSalvaged,             KP+"itemssalvaged",     "Items salvaged"),
            new AccountStatRow(StatType.BrokerListings,            KP+"brokerlistings",    "Trade Post listings"),
            new AccountStatRow(StatType.BrokerFees,                KP+"brokerfees",        "Trade Post listing fees"),
        } },
        { AccountStatGroup.Consumables, new[] {
            new AccountStatRow(StatType.HpPotionsUsed,             KP+"hppotionsused",     "HP potions used"),
            new AccountStatRow(StatType.MpPotionsUsed,             KP+"mppotionsused",     "MP potions used"),
            new AccountStatRow(StatType.TotalPotionsUsed,          KP+"totalpotionsused",  "Total potions used"),
        } },
        { AccountStatGroup.Progression, WithoutParked(new[] {
            new AccountStatRow(StatType.QuestsDone,                KP+"questsdone",        "Quests completed"),
            new AccountStatRow(StatType.QuestsAbandoned,           KP+"questsabandoned",   "Quests abandoned"),
            new AccountStatRow(StatType.DungeonsJoined,            KP+"dungeonsjoined",    "Dungeons joined"),
            new AccountStatRow(StatType.DungeonsCompleted,         KP+"dungeonscompleted", "Dungeons completed"),
            new AccountStatRow(StatType.MinutesPlayed,             KP+"minutesplayed",     "Minutes played"),
            new AccountStatRow(StatType.LevelsGained,              KP+"levelsgained",      "Levels gained"),
            new AccountStatRow(StatType.RebirthsCompleted,         KP+"rebirthscompleted", "Rebirths completed"),
            new AccountStatRow(StatType.TeleportsUsed,             KP+"teleportsused",     "Teleports used"),
            new AccountStatRow(StatType.ClassChanges,              KP+"classchanges",      "Class changes"),
            new AccountStatRow(StatType.DailyLoginStreak,          KP+"dailyloginstreak",  "Longest login streak"),
            new AccountStatRow(StatType.ConsecutiveDaysAlive,      KP+"consecutivedaysalive", "Longest streak without dying"),
            new AccountStatRow(StatType.DifficultyKills,           KP+"difficultykills",     "Qualifying kills at top tier"),
            new AccountStatRow(StatType.DifficultyUnlocks,         KP+"difficultyunlocks",   "Difficulty tiers unlocked"),
        }) },
        { AccountStatGroup.Fishing, new[] {
            new AccountStatRow(StatType.FishCaught,                KP+"fishcaught",        "Fish caught"),
            new AccountStatRow(StatType.FishingCasts,              KP+"fishingcasts",      "Fishing casts"),
            new AccountStatRow(StatType.FishLost,                  KP+"fishlost",          "Fish lost"),
            new AccountStatRow(StatType.PerfectCatches,            KP+"perfectcatches",    "Perfect catches"),
            new AccountStatRow(StatType.TreasuresFound,            KP+"treasuresfound",    "Treasures found"),
        } },
        { AccountStatGroup.Towns, new[] {
            new AccountStatRow(StatType.HarbourTotemsCaptured,     KP+"harbourtotems",     "Harbour totems captured"),
            new AccountStatRow(StatType.DesertTotemsCaptured,      KP+"deserttotems",      "Desert totems captured"),
            new AccountStatRow(StatType.RynthiaTotemsCaptured,     KP+"rynthiatotems",     "Rynthia totems captured"),
            new AccountStatRow(StatType.VolcanoTotemsCaptured,     KP+"volcanototems",     "Cinderhold totems captured"),
            new AccountStatRow(StatType.CemeteryTotemsCaptured,    KP+"cemeterytotems",    "Kings' Graveyard totems captured"),
            new AccountStatRow(StatType.AbyssTotemsCaptured,       KP+"abysstotems",       "Grimhold totems captured"),
        } },
        { AccountStatGroup.PotionInfusion, new[] {
            new AccountStatRow(StatType.PotionInfusionAttempts,     KP+"infusionattempts",     "Infusion attempts"),
            new AccountStatRow(StatType.PotionInfusionSuccesses,    KP+"infusionsuccesses",    "Infusion successes"),
            new AccountStatRow(StatType.PotionInfusionFailures,     KP+"infusionfailures",     "Infusion failures"),
            new AccountStatRow(StatType.PotionInfusionDebuffsRolled, KP+"infusiondebuffsrolled", "Infusion debuffs rolled"),
            new AccountStatRow(StatType.PotionInfusionGoldSpent,    KP+"infusiongoldspent",    "Gold spent on infusion"),
            new AccountStatRow(StatType.PotionInfusionCatalystsUsed, KP+"infusioncatalystsused", "Catalysts used"),
        } },
    };

    /// <summary>
    /// Cached filtered copy handed out by Groups; it is null until the first read.
    /// </summary>
    private static Dictionary<AccountStatGroup, AccountStatRow[]> _visibleGroups;
    /// <summary>
    /// The RareOn value the cache was built for; it only means something once _visibleGroups is
    /// non-null.
    /// </summary>
    private static bool _visibleRare;

    /// <summary>
    /// Rows to show per group, honouring the current rare-monster gate. Every caller receives the
    /// same cached dictionary, so any change made to it would be seen by all other callers until
    /// the next rebuild.
    /// </summary>
    public static Dictionary<AccountStatGroup, AccountStatRow[]> Groups
    {
        get
        {
            // Read once per access, so the check and the filter below use the same value.
            bool rare = OrbRewardRules.RareOn;
            // Rebuilds on the first access or when the gate has flipped since the last build;
            // otherwise the same instance is returned with no allocation.
            if (_visibleGroups == null || rare != _visibleRare)
            {
                _visibleRare = rare;
                // Copies every group into a new dictionary with new arrays and leaves AllGroups
                // untouched. With rare on, every row passes; with it off, only the
                // RareMonstersKilled row is dropped, so Combat goes from 9 rows to 8 and the other
                // groups keep their counts. A dictionary handed out before a rebuild keeps its old
                // contents.
                _visibleGroups = AllGroups.ToDictionary(pair => pair.Key,
                    pair => pair.Value.Where(row => rare || row.Stat != StatType.RareMonstersKilled).ToArray());
            }
            return _visibleGroups;
        }
    }

    /// Drops the Dungeons rows while dungeons are parked, and the Arena row while
    /// Arena is parked.
    private static AccountStatRow[] WithoutParked(AccountStatRow[] rows)
    {
        // Keeps a row unless its feature is parked: with dungeons parked, DungeonsJoined and
        // DungeonsCompleted fail the test, and with Arena parked, ArenaKills fails it.
        // Array.FindAll returns a new array in the original order, so Progression drops from 13
        // rows to 11 with dungeons parked and PvP drops from 9 to 8 with Arena parked. Rows for
        // any other stat always pass.
        return Array.FindAll(rows, r => (!DungeonPark.Parked || (r.Stat != StatType.DungeonsJoined && r.Stat != StatType.DungeonsCompleted)) && (!ArenaPark.Parked || r.Stat != StatType.ArenaKills));
    }

    /// <summary>
    /// Localization key for each group heading, keyed by the same eight groups as AllGroups;
    /// GroupLabelFallbacks supplies the text when a key has no translation.
    /// </summary>
    public static readonly Dictionary<AccountStatGroup, string> GroupLabelKeys = new()
    {
        { AccountStatGroup.Combat,      "ui.playerstats.account.group.combat" },
        { AccountStatGroup.PvP,         "ui.playerstats.account.group.pvp" },
        { AccountStatGroup.Economy,     "ui.playerstats.account.group.economy" },
        { AccountStatGroup.Consumables, "ui.playerstats.account.group.consumables" },
        { AccountStatGroup.Progression, "ui.playerstats.account.group.progression" },
        { AccountStatGroup.Fishing,     "ui.playerstats.account.group.fishing" },
        { AccountStatGroup.Towns,       "ui.playerstats.account.group.towns" },
        { AccountStatGroup.PotionInfusion, "ui.playerstats.account.group.potioninfusion" },
    };

    /// English group labels, used when a key has no translation.
    public static readonly Dictionary<AccountStatGroup, string> GroupLabelFallbacks = new()
    {
        { AccountStatGroup.Combat,      "Combat" },
        { AccountStatGroup.PvP,         "PvP" },
        { AccountStatGroup.Economy,     "Economy" },
        { AccountStatGroup.Consumables, "Consumables" },
        { AccountStatGroup.Progression, "Progression" },
        { AccountStatGroup.Fishing,     "Fishing" },
        { AccountStatGroup.Towns,       "Towns" },
        { AccountStatGroup.PotionInfusion, "Potion infusion" },
    };

    /// <summary>
    /// Display order for the groups, because the dictionaries above are looked up by key and give
    /// no enumeration order to rely on. It lists the same eight groups that key AllGroups and both
    /// label maps, so a group added to one of these tables needs an entry in all four.
    /// </summary>
    public static readonly AccountStatGroup[] GroupOrder =
    {
        AccountStatGroup.Combat,
        AccountStatGroup.PvP,
        AccountStatGroup.Economy,
        AccountStatGroup.Consumables,
        AccountStatGroup.Progression,
        AccountStatGroup.Fishing,
        AccountStatGroup.Towns,
        AccountStatGroup.PotionInfusion,
    };
}
