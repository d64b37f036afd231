/*
 * Builds an in-memory catalogue of player titles the first time any member is used, then answers
 * lookups against it. Every public accessor goes through EnsureInitialized, which on the first
 * call runs Initialize to fill two shared static maps: one keyed by title ID, and one grouping the
 * same TitleData objects by category. RegisterTitle is the only code that adds to them, so the two
 * maps stay in step. Initialize registers a long fixed list of titles, warns about any of them in
 * the rebirth milestone ID range, and then generates one milestone title per tier from
 * ProgressionLimits. Query methods either read the maps directly or filter all titles with LINQ,
 * and every list-returning method hands back a newly built list. Once the flag is set, nothing in
 * this class rebuilds or resets the catalogue.
 */
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Static registry of all title definitions,
/// indexed by ID and grouped by category
/// </summary>
public static class TitleDefinitions
{
    /// <summary>
    /// Dictionary of all titles, indexed by title ID
    /// </summary>
    private static Dictionary<int, TitleData> _titles;

    /// <summary>
    /// Titles grouped by category for easier lookup
    /// </summary>
    private static Dictionary<TitleCategory, List<TitleData>> _titlesByCategory;

    /// <summary>
    /// All registered titles (read-only)
    /// </summary>
    public static IReadOnlyDictionary<int, TitleData> All
    {
        get
        {
            // The catalogue is built before the field is returned, so callers never receive the
            // unassigned null dictionary. What they get is the internal map itself seen through
            // the read-only interface, not a snapshot, so it reflects the registry directly.
            EnsureInitialized();
            return _titles;
        }
    }

    /// <summary>
    /// Total number of registered titles
    /// </summary>
    public static int Count
    {
        get
        {
            EnsureInitialized();
            // The total counts the generated milestone titles as well as the fixed list. Any entry
            // that RegisterTitle rejected because its ID was already taken is not counted.
            return _titles.Count;
        }
    }

    /// <summary>
    /// Get a title by its ID
    /// </summary>
    public static TitleData GetTitle(int id)
    {
        EnsureInitialized();
        // A single TryGetValue does both the existence check and the fetch. An ID that was never
        // registered, or whose registration was rejected as a duplicate, gives null rather than an
        // exception, so callers must check for null.
        if (_titles.TryGetValue(id, out TitleData title))
        {
            return title;
        }
        return null;
    }

    /// <summary>
    /// Get all titles in a specific category
    /// </summary>
    public static List<TitleData> GetByCategory(TitleCategory category)
    {
        EnsureInitialized();
        // A category appears as a key only after its first title has been registered, because
        // RegisterTitle creates each group list lazily. A category that no title uses therefore
        // misses here and falls through to the empty-list return below.
        if (_titlesByCategory.TryGetValue(category, out List<TitleData> titles))
        {
            // Copying the list lets callers sort, filter or remove entries without touching the
            // shared group list. The TitleData objects inside are the same instances held by the
            // registry. Their order is the order in which Initialize registered them.
            return new List<TitleData>(titles);
        }
        // An unused category gives a fresh empty list, never null, so callers can iterate the
        // result without a null check.
        return new List<TitleData>();
    }

    /// <summary>
    /// Get all collectible titles
    /// </summary>
    public static List<TitleData> GetCollectibleTitles()
    {
        EnsureInitialized();
        // Which titles count as collectible is decided by TitleData.IsCollectible, not in this
        // class. The scan covers every registered title, the generated milestone titles included,
        // and builds a new list on each call.
        return _titles.Values.Where(t => t.IsCollectible()).ToList();
    }

    /// <summary>
    /// Get all premium titles
    /// </summary>
    public static List<TitleData> GetPremiumTitles()
    {
        EnsureInitialized();
        // This filters the whole ID map by category instead of reading the grouping map. It
        // returns the same titles that GetByCategory(TitleCategory.Premium) returns, but their
        // order follows the dictionary's enumeration rather than the registration order kept in
        // the group list.
        return _titles.Values.Where(t => t.category == TitleCategory.Premium).ToList();
    }

    /// <summary>
    /// Get all VIP titles
    /// </summary>
    public static List<TitleData> GetVIPTitles()
    {
        EnsureInitialized();
        // This uses the same whole-map filter as the premium query, applied to the VIP category.
        // In the fixed list, four entries (IDs 79 to 82) carry that category.
        return _titles.Values.Where(t => t.category == TitleCategory.VIP).ToList();
    }

    /// <summary>
    /// Get all titles
    /// </summary>
    public static List<TitleData> GetAllTitles()
    {
        EnsureInitialized();
        // Returns a snapshot of every fixed and generated title. Adding to or removing from the
        // returned list leaves the registry unchanged.
        return _titles.Values.ToList();
    }

    /// <summary>
    /// Count how many collectible titles are in a specific category
    /// </summary>
    public static int GetCollectibleCount(TitleCategory category)
    {
        EnsureInitialized();
        // GetByCategory already returns a copy, so this count runs over a snapshot. A category
        // with no titles gives 0, because the fallback list is empty.
        return GetByCategory(category).Count(t => t.IsCollectible());
    }

    /// <summary>
    /// Check if a title ID is a collectible (shop) title
    /// </summary>
    public static bool IsCollectible(int titleId)
    {
        // GetTitle builds the catalogue itself when needed, which is why this method does not call
        // EnsureInitialized first.
        TitleData title = GetTitle(titleId);
        // The null-conditional call yields a nullable bool, which is null when the ID is unknown.
        // Comparing it with true turns both null and false into false, so an unregistered ID reads
        // as not collectible instead of throwing.
        return title?.IsCollectible() == true;
    }

    #region Initialization

    /// <summary>
    /// This flag is set only on the last line of Initialize, after every fixed and milestone title
    /// has been registered. Nothing in this class ever clears it again.
    /// </summary>
    private static bool _initialized = false;

    private static void EnsureInitialized()
    {
        // The first accessor call pays the full cost of building the catalogue. Every later call
        // returns after this single flag test.
        if (!_initialized)
        {
            // If Initialize throws before its final line, the flag stays false and the next
            // accessor call starts a full rebuild. That rebuild begins cleanly because Initialize
            // replaces both maps with new empty ones.
            Initialize();
        }
    }

    private static void Initialize()
    {
        // Both maps must exist before the first RegisterTitle call, because that method reads and
        // writes each of them.
        _titles = new Dictionary<int, TitleData>();
        _titlesByCategory = new Dictionary<TitleCategory, List<TitleData>>();

        // ==================== SOCIAL ====================

        RegisterTitle(new TitleData( 1, "I am", "You changed your name",
            TitleRarity.Common, TitleCategory.Social, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // Only two properties of each TitleData are read in this class: id, which keys the main
        // map, and category, which picks the group list. The other constructor arguments are
        // stored on the object and only used by code that reads TitleData.
        RegisterTitle(new TitleData( 2, "Friendly", "Nice! 20 online friends",
            TitleRarity.Common, TitleCategory.Social, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // This entry sits under the social heading but passes TitleCategory.Event, so
        // GetByCategory lists it under Event. Grouping always follows the category argument, never
        // the heading comments.
        RegisterTitle(new TitleData(84, "Giveaway Winner", "Given to those who won an official giveaway",
            TitleRarity.Rare, TitleCategory.Event, TitleSource.Event,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // ==================== ECONOMY ====================

        RegisterTitle(new TitleData( 3, "Mana Drinker", "Used 100 mana potions",
            TitleRarity.Common, TitleCategory.Economy, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // IDs do not need to be consecutive or ordered by section. ID 5, for example, appears
        // nowhere in the fixed list, so a GetTitle call with 5 has nothing in the fixed list to
        // match.
        RegisterTitle(new TitleData( 4, "Red Stuff", "Used 100 health potions",
            TitleRarity.Common, TitleCategory.Economy, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData( 6, "Shopper", "You bought 100 items",
            TitleRarity.Uncommon, TitleCategory.Economy, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData( 7, "Sold", "You sold over 1,000 items",
            TitleRarity.Common, TitleCategory.Economy, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData( 8, "Collector", "Collected more than 500 items",
            TitleRarity.Common, TitleCategory.Economy, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(30, "Goldilocks", "You own 15,000,000+ gold",
            TitleRarity.Legendary, TitleCategory.Economy, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // Hidden Economy Titles
        RegisterTitle(new TitleData(43, "Merchant", "Secret revealed",
            TitleRarity.Epic, TitleCategory.Economy, TitleSource.Achievement,
            TitleVisibility.HintVisible, "Master of trade", -1, default, true
        ));

        // Each HintVisible entry passes a non-empty string in the eighth position, while the
        // AlwaysVisible and FullyHidden entries pass an empty string there. Keep that pairing when
        // adding hidden titles.
        RegisterTitle(new TitleData(44, "Potaholic", "Secret revealed",
            TitleRarity.Uncommon, TitleCategory.Economy, TitleSource.Achievement,
            TitleVisibility.HintVisible, "Potions... lots of potions", -1, default, true
        ));

        RegisterTitle(new TitleData(45, "Deal Breaker", "Secret revealed",
            TitleRarity.Common, TitleCategory.Economy, TitleSource.Achievement,
            TitleVisibility.HintVisible, "Break some deals", -1, default, true
        ));

        // ==================== COMBAT ====================

        RegisterTitle(new TitleData(20, "Superhero", "Reached 2,500 karma",
            TitleRarity.Rare, TitleCategory.Combat, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(21, "Anti-hero", "Reached -2,500 karma",
            TitleRarity.Rare, TitleCategory.Combat, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // ArenaPark.Parked is read only once, while the catalogue is being built. Because the
        // catalogue is never rebuilt, changing that flag later does not change this title's
        // visibility. When the flag is set, the title is still registered as FullyHidden, so
        // GetTitle and the category and collectible queries still return it.
        RegisterTitle(new TitleData(22, "Gladiator", "500 honorable kills in the arena",
            TitleRarity.Epic, TitleCategory.Combat, TitleSource.Achievement,
            ArenaPark.Parked ? TitleVisibility.FullyHidden : TitleVisibility.AlwaysVisible,
            "", -1, default, true
        ));

        RegisterTitle(new TitleData(24, "Exterminator", "50,000 monsters exterminated!",
            TitleRarity.Epic, TitleCategory.Combat, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // Hidden Combat Titles
        RegisterTitle(new TitleData(37, "Death's Friend", "Does it hurt?",
            TitleRarity.Epic, TitleCategory.Combat, TitleSource.Achievement,
            TitleVisibility.HintVisible, "Die... a lot", -1, default, true
        ));

        RegisterTitle(new TitleData(38, "Boss Hunter", "They fear you now",
            TitleRarity.Legendary, TitleCategory.Combat, TitleSource.Achievement,
            TitleVisibility.HintVisible, "Hunt the biggest prey", -1, default, true
        ));

        // The hint string is the eighth argument and the description the third. Both are carried
        // on TitleData untouched, because nothing in this class reads them.
        RegisterTitle(new TitleData(40, "God Of War", "A lot of damage done",
            TitleRarity.Epic, TitleCategory.Combat, TitleSource.Achievement,
            TitleVisibility.HintVisible, "Deal massive damage", -1, default, true
        ));

        RegisterTitle(new TitleData(41, "Knife Catcher", "Secret revealed",
            TitleRarity.Epic, TitleCategory.Combat, TitleSource.Achievement,
            TitleVisibility.HintVisible, "Catch something sharp", -1, default, true
        ));

        RegisterTitle(new TitleData(46, "Bloodthirsty", "Secret revealed",
            TitleRarity.Legendary, TitleCategory.Combat, TitleSource.Achievement,
            TitleVisibility.HintVisible, "Unleash your fury", -1, default, true
        ));

        // This entry is listed among the hidden combat titles but passes TitleCategory.Event and
        // TitleSource.Event, so it is grouped with ID 84 under Event, not Combat.
        RegisterTitle(new TitleData(47, "Maniac", "GM-killer event 07/07/2018",
            TitleRarity.Epic, TitleCategory.Event, TitleSource.Event,
            TitleVisibility.HintVisible, "Special event participation", -1, default, true
        ));

        // ==================== PROGRESSION ====================

        RegisterTitle(new TitleData(25, "Industrious", "Good job! 500 quests finished",
            TitleRarity.Epic, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(26, "Immortal", "30 rebirths completed",
            TitleRarity.Legendary, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(31, "Necromancer", "For reaching level 150 as a Wizard",
            TitleRarity.Rare, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(32, "Rogue", "For Reaching level 150 as a Hunter",
            TitleRarity.Rare, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(33, "Cavalier", "For Reaching level 150 as a Warrior",
            TitleRarity.Rare, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(34, "Persecutor", "For Reaching level 150 as a Paladin",
            TitleRarity.Rare, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // A hidden title in the progression section. Its visibility comes only from the
        // TitleVisibility argument, not from where it sits in the list.
        RegisterTitle(new TitleData(35, "Veteran", "You deserve it",
            TitleRarity.Legendary, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.HintVisible, "Prove your dedication", -1, default, true
        ));

        RegisterTitle(new TitleData(39, "Quitter", "Come on! 5 quests abandoned",
            TitleRarity.Common, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.HintVisible, "Give up on some quests", -1, default, true
        ));

        RegisterTitle(new TitleData(42, "Conqueror", "Secret revealed",
            TitleRarity.Legendary, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.HintVisible, "Conquer everything", -1, default, true
        ));

        // This entry passes TitleSource.Quest, unlike the achievement titles around it. Source is
        // stored on the title, but no query in this class filters by it.
        RegisterTitle(new TitleData(58, "Ready to Grind", "Finished the welcome quests",
            TitleRarity.Common, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.HintVisible, "Finish the welcome quests", -1, default, true
        ));

        // ==================== GUILD ====================

        RegisterTitle(new TitleData(15, "Guild Leader", "Sir, yes sir!",
            TitleRarity.Rare, TitleCategory.Guild, TitleSource.Guild,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(16, "Guild Moderator", "Keep it under control",
            TitleRarity.Uncommon, TitleCategory.Guild, TitleSource.Guild,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(17, "Guild Officer", "Train those maggots recruits!",
            TitleRarity.Uncommon, TitleCategory.Guild, TitleSource.Guild,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // This title is FullyHidden but still registered, so guild-category queries include it
        // alongside the visible guild titles.
        RegisterTitle(new TitleData(18, "1st GvG Champions", "Congratulations ANN! 28.04.2018",
            TitleRarity.Legendary, TitleCategory.Guild, TitleSource.Guild,
            TitleVisibility.FullyHidden, "", -1, default, true
        ));

        // ==================== VIP ====================

        RegisterTitle(new TitleData(79, "Silver V.I.P", "Silver Tier subscriber, thanks!",
            TitleRarity.Epic, TitleCategory.VIP, TitleSource.VIP,
            TitleVisibility.AlwaysVisible, "", -1, default, false
        ));

        // The VIP entries are the only ones in this class whose final constructor argument is
        // false. Every other fixed entry, and every generated milestone title, passes true.
        RegisterTitle(new TitleData(80, "Gold V.I.P", "Golden Tier subscriber, thanks!",
            TitleRarity.Legendary, TitleCategory.VIP, TitleSource.VIP,
            TitleVisibility.AlwaysVisible, "", -1, default, false
        ));

        RegisterTitle(new TitleData(81, "Platinum V.I.P", "Platinum Tier subscriber, thanks!",
            TitleRarity.Legendary, TitleCategory.VIP, TitleSource.VIP,
            TitleVisibility.AlwaysVisible, "", -1, default, false
        ));

        RegisterTitle(new TitleData(82, "V.I.P", "A V.I.P subscriber, thanks!",
            TitleRarity.Rare, TitleCategory.VIP, TitleSource.VIP,
            TitleVisibility.AlwaysVisible, "", -1, default, false
        ));

        // ==================== STAFF ====================

        RegisterTitle(new TitleData(49, "Bug Squad", "For a #bugfree L.O.",
            TitleRarity.Epic, TitleCategory.Staff, TitleSource.Staff,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(68, "Council Member", "Given to those who assisted with game development",
            TitleRarity.Legendary, TitleCategory.Staff, TitleSource.Staff,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // FullyHidden staff entries are kept in the ID and category maps like any other title.
        // Hiding is expressed only through the visibility value they carry.
        RegisterTitle(new TitleData(69, "Debugging", "Use this title to get debug messages from server",
            TitleRarity.Common, TitleCategory.Staff, TitleSource.Staff,
            TitleVisibility.FullyHidden, "", -1, default, true
        ));

        RegisterTitle(new TitleData(78, "Server Guardian", "Thanks for your support!",
            TitleRarity.Legendary, TitleCategory.Staff, TitleSource.Staff,
            TitleVisibility.FullyHidden, "", -1, default, true
        ));

        RegisterTitle(new TitleData(83, "Made in Russia", "Thanks for your hunt.",
            TitleRarity.Epic, TitleCategory.Staff, TitleSource.Staff,
            TitleVisibility.FullyHidden, "", -1, default, true
        ));

        // ==================== PREMIUM (COMMON - 25-50 gems) ====================

        RegisterTitle(new TitleData(52, "Broke", "Spent all gems on this...",
            TitleRarity.Common, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 25, true
        ));

        // Every premium entry uses TitleSource.Purchase and passes a number as its tenth argument
        // instead of default. Each of those numbers falls inside the gem range in its section
        // heading; in this band, for example, the values run from 25 to 50.
        RegisterTitle(new TitleData(53, "Skill Issue", "Git gud scrub",
            TitleRarity.Common, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 25, true
        ));

        RegisterTitle(new TitleData(121, "AFK", "I'll be right back... eventually",
            TitleRarity.Common, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 25, true
        ));

        // The entry is Uncommon although it is listed in the common band. Rarity comes from the
        // argument, so the band headings group entries only loosely.
        RegisterTitle(new TitleData(122, "Lag Lord", "It's not me, it's the server",
            TitleRarity.Uncommon, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 35, true
        ));

        RegisterTitle(new TitleData(123, "Professional Noob", "Working hard at being bad",
            TitleRarity.Common, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 25, true
        ));

        RegisterTitle(new TitleData(124, "Certified Gamer", "I have a certificate and everything",
            TitleRarity.Uncommon, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 35, true
        ));

        RegisterTitle(new TitleData(125, "RNG Victim", "The dice hate me",
            TitleRarity.Uncommon, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 40, true
        ));

        RegisterTitle(new TitleData(126, "Panic Clicker", "*clicks intensify*",
            TitleRarity.Common, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 30, true
        ));

        RegisterTitle(new TitleData(127, "One More Quest", "Then I'll log off... I swear",
            TitleRarity.Uncommon, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 45, true
        ));

        RegisterTitle(new TitleData(128, "Sleep Deprived", "Who needs sleep anyway?",
            TitleRarity.Uncommon, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 50, true
        ));

        // ==================== PREMIUM (RARE - 100-200 gems) ====================

        RegisterTitle(new TitleData( 9, "Touch Grass", "Go outside... please",
            TitleRarity.Rare, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 100, true
        ));

        // Premium IDs are scattered across unrelated runs, such as 9 to 14 and 121 to 143. An ID's
        // value says nothing about its category, so never infer the category from the number.
        RegisterTitle(new TitleData(10, "Main Character", "Everyone else is an NPC",
            TitleRarity.Rare, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 120, true
        ));

        RegisterTitle(new TitleData(11, "Big Brain", "200 IQ plays only",
            TitleRarity.Rare, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 150, true
        ));

        RegisterTitle(new TitleData(12, "Menace to Society", "Chaos is a ladder",
            TitleRarity.Rare, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 150, true
        ));

        // Price bands and rarities line up in this band: every entry is Rare and passes a value
        // between 100 and 200.
        RegisterTitle(new TitleData(48, "Patron Saint", "Blessing the devs with gems",
            TitleRarity.Rare, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 175, true
        ));

        RegisterTitle(new TitleData(50, "Goblin Mode", "Activated",
            TitleRarity.Rare, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 125, true
        ));

        RegisterTitle(new TitleData(51, "NPC Energy", "Have you heard of the High Elves?",
            TitleRarity.Rare, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 100, true
        ));

        RegisterTitle(new TitleData(54, "Built Different", "Simply superior genetics",
            TitleRarity.Rare, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 175, true
        ));

        RegisterTitle(new TitleData(56, "Couch Warrior", "Fighting from comfort",
            TitleRarity.Rare, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 100, true
        ));

        RegisterTitle(new TitleData(129, "Plot Armor", "Can't kill main characters",
            TitleRarity.Rare, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 150, true
        ));

        RegisterTitle(new TitleData(130, "Trust Fund Kid", "Daddy's gems",
            TitleRarity.Rare, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 200, true
        ));

        RegisterTitle(new TitleData(131, "Error 404", "Skill not found",
            TitleRarity.Rare, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 125, true
        ));

        // ==================== PREMIUM (EPIC - 350-500 gems) ====================

        RegisterTitle(new TitleData(70, "Shadow Walker", "Moving through darkness",
            TitleRarity.Epic, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 350, true
        ));

        // The epic band follows the same pattern: every entry is Epic with a value between 350 and
        // 500.
        RegisterTitle(new TitleData(71, "Doomslayer", "Rip and tear",
            TitleRarity.Epic, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 400, true
        ));

        RegisterTitle(new TitleData(72, "Sigma Grinder", "On that grindset",
            TitleRarity.Epic, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 400, true
        ));

        RegisterTitle(new TitleData(73, "Danger Noodle", "Snek but deadly",
            TitleRarity.Epic, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 350, true
        ));

        RegisterTitle(new TitleData(74, "Tryhard", "Sweating profusely",
            TitleRarity.Epic, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 420, true
        ));

        RegisterTitle(new TitleData(75, "Void Walker", "Between dimensions",
            TitleRarity.Epic, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 450, true
        ));

        RegisterTitle(new TitleData(76, "Pixel Perfect", "Frame-perfect execution",
            TitleRarity.Epic, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 400, true
        ));

        RegisterTitle(new TitleData(77, "Keyboard Warrior", "Typing furiously",
            TitleRarity.Epic, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 350, true
        ));

        RegisterTitle(new TitleData(132, "No Life", "Touched grass in 2019",
            TitleRarity.Epic, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 420, true
        ));

        RegisterTitle(new TitleData(133, "Graveyard Shift", "Playing at 3 AM",
            TitleRarity.Epic, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 400, true
        ));

        RegisterTitle(new TitleData(134, "CEO of Dying", "Professional respawner",
            TitleRarity.Epic, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 500, true
        ));

        RegisterTitle(new TitleData(135, "Risk Taker", "YOLO enchanting",
            TitleRarity.Epic, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 450, true
        ));

        // ==================== PREMIUM (LEGENDARY - 750-1000 gems) ====================

        RegisterTitle(new TitleData(13, "The Emperor", "Bow before me",
            TitleRarity.Legendary, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 850, true
        ));

        RegisterTitle(new TitleData(14, "Lord of Memes", "Dankness incarnate",
            TitleRarity.Legendary, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 750, true
        ));

        // Values inside a band do not need to be round numbers. This one, 777, still lies within
        // the 750 to 1000 range.
        RegisterTitle(new TitleData(136, "Whale Watcher", "I see whales everywhere",
            TitleRarity.Legendary, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 777, true
        ));

        RegisterTitle(new TitleData(137, "Final Boss", "You're not ready",
            TitleRarity.Legendary, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 900, true
        ));

        RegisterTitle(new TitleData(138, "The Chosen One", "Prophecy fulfilled... kinda",
            TitleRarity.Legendary, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 850, true
        ));

        RegisterTitle(new TitleData(139, "Apex Predator", "Top of the food chain",
            TitleRarity.Legendary, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 950, true
        ));

        RegisterTitle(new TitleData(140, "Living Legend", "Stories are told about me",
            TitleRarity.Legendary, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 900, true
        ));

        RegisterTitle(new TitleData(141, "Galaxy Brain", "5D chess player",
            TitleRarity.Legendary, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 1000, true
        ));

        RegisterTitle(new TitleData(142, "Eternal Simp", "Simping since day one",
            TitleRarity.Legendary, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 750, true
        ));

        RegisterTitle(new TitleData(143, "Raid Boss", "Bring your whole guild",
            TitleRarity.Legendary, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 999, true
        ));

        // ==================== PREMIUM (MYTHICAL - 1500-2500 gems) ====================

        RegisterTitle(new TitleData(85, "Ascended One", "Beyond mortal limits",
            TitleRarity.Mythical, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 1500, true
        ));

        // The mythical band uses TitleRarity.Mythical with values from 1500 to 2500. The highest
        // ones, 2500, appear on IDs 92 and 94.
        RegisterTitle(new TitleData(86, "Gem Enjoyer", "I like spending money",
            TitleRarity.Mythical, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 1750, true
        ));

        RegisterTitle(new TitleData(87, "Dark Sovereign", "Supreme ruler of shadows",
            TitleRarity.Mythical, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 1800, true
        ));

        RegisterTitle(new TitleData(88, "Wallet Warrior", "Pay to win? Pay to SLAY",
            TitleRarity.Mythical, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 2000, true
        ));

        RegisterTitle(new TitleData(89, "Celestial Being", "Among the stars",
            TitleRarity.Mythical, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 1800, true
        ));

        RegisterTitle(new TitleData(90, "Elder God", "Before time itself",
            TitleRarity.Mythical, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 2200, true
        ));

        RegisterTitle(new TitleData(91, "Infinity Lord", "Beyond all limits",
            TitleRarity.Mythical, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 2000, true
        ));

        RegisterTitle(new TitleData(92, "Omega Entity", "The end of all things",
            TitleRarity.Mythical, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 2500, true
        ));

        RegisterTitle(new TitleData(93, "Divine Presence", "Godlike aura",
            TitleRarity.Mythical, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 2200, true
        ));

        RegisterTitle(new TitleData(94, "Eternal Monarch", "Timeless ruler",
            TitleRarity.Mythical, TitleCategory.Premium, TitleSource.Purchase,
            TitleVisibility.AlwaysVisible, "", -1, 2500, true
        ));

        // ==================== FREE EARNABLE & OTHERS ====================

        RegisterTitle(new TitleData(27, "Combo Master", "Chain kills like a pro",
            TitleRarity.Epic, TitleCategory.Combat, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(29, "Spell Weaver", "Master of magical arts",
            TitleRarity.Epic, TitleCategory.Combat, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(59, "Unstoppable", "Your kill streak is legendary",
            TitleRarity.Legendary, TitleCategory.Combat, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(60, "Big Spender", "Money flows through you",
            TitleRarity.Epic, TitleCategory.Economy, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // DungeonPark.Parked is read once at build time, just as the arena flag is above. The
        // visibility chosen here stays fixed for the life of the catalogue.
        RegisterTitle(new TitleData(61, "Dungeon Delver", "Conqueror of the depths",
            TitleRarity.Epic, TitleCategory.Progression, TitleSource.Achievement,
            DungeonPark.Parked ? TitleVisibility.FullyHidden : TitleVisibility.AlwaysVisible,
            "", -1, default, true
        ));

        RegisterTitle(new TitleData(63, "Globetrotter", "You've been everywhere",
            TitleRarity.Rare, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(64, "Jack of All Trades", "Master of versatility",
            TitleRarity.Epic, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // Sections below this heading mix categories freely. This one is Social and the entries
        // before it are Combat, Economy and Progression, and each lands in the group its own
        // argument names.
        RegisterTitle(new TitleData(65, "Dedicated", "Your loyalty is unmatched",
            TitleRarity.Legendary, TitleCategory.Social, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(66, "Survivor", "Death cannot find you",
            TitleRarity.Rare, TitleCategory.Social, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(67, "Chatterbox", "Always something to say",
            TitleRarity.Uncommon, TitleCategory.Social, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(112, "Master Angler", "The fish bow to you",
            TitleRarity.Epic, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(113, "Treasure Hunter", "Fortune favors the patient",
            TitleRarity.Rare, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // ---------------- Quest Titles ----------------

        RegisterTitle(new TitleData(150, "Proven", "Unlocked difficulty tier 5",
            TitleRarity.Uncommon, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // This class only stores the difficulty titles. The tier numbers appear only in the
        // description text, and no method here checks a player's progress against them.
        RegisterTitle(new TitleData(151, "Seasoned", "Unlocked difficulty tier 10",
            TitleRarity.Rare, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(152, "Ascendant", "Unlocked difficulty tier 15",
            TitleRarity.Rare, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(153, "Relentless", "Unlocked difficulty tier 20",
            TitleRarity.Epic, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(154, "Unyielding", "Unlocked difficulty tier 25",
            TitleRarity.Epic, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(155, "Dreadnought", "Unlocked difficulty tier 30",
            TitleRarity.Epic, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(156, "Mythbreaker", "Unlocked difficulty tier 35",
            TitleRarity.Legendary, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(157, "Worldshaker", "Unlocked difficulty tier 40",
            TitleRarity.Legendary, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(158, "Paragon", "Unlocked difficulty tier 45",
            TitleRarity.Legendary, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(159, "Apex", "Unlocked difficulty tier 50",
            TitleRarity.Mythical, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // This is the second title whose visibility depends on ArenaPark.Parked, and both are
        // decided in the same single build. ID 160 is skipped in the quest range.
        RegisterTitle(new TitleData(161, "Arena Regular", "Finished the weekly arena quest",
            TitleRarity.Uncommon, TitleCategory.Combat, TitleSource.Quest,
            ArenaPark.Parked ? TitleVisibility.FullyHidden : TitleVisibility.AlwaysVisible,
            "", -1, default, true
        ));

        RegisterTitle(new TitleData(162, "Warpath", "Finished the weekly open-world PvP quest",
            TitleRarity.Rare, TitleCategory.Combat, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // ---------------- Quest Ladder Progression ----------------

        RegisterTitle(new TitleData(163, "Climber", "Reached rung 10 of the Quest Ladder",
            TitleRarity.Rare, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(164, "Summit", "Reached rung 20 of the Quest Ladder",
            TitleRarity.Epic, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // The weekly ladder champion titles, IDs 165 to 169, are all Mythical. The two rung titles
        // before them are Rare and Epic.
        RegisterTitle(new TitleData(165, "Bronze Champion", "Won the Bronze league of the weekly Quest Ladder",
            TitleRarity.Mythical, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(166, "Silver Champion", "Won the Silver league of the weekly Quest Ladder",
            TitleRarity.Mythical, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(167, "Gold Champion", "Won the Gold league of the weekly Quest Ladder",
            TitleRarity.Mythical, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(168, "Platinum Champion", "Won the Platinum league of the weekly Quest Ladder",
            TitleRarity.Mythical, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(169, "Diamond Champion", "Won the Diamond league of the weekly Quest Ladder",
            TitleRarity.Mythical, TitleCategory.Progression, TitleSource.Quest,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // ==================== FORUM-LINKED ====================

        RegisterTitle(new TitleData(170, "Bug Spotter", "1 confirmed bug report",
            TitleRarity.Common, TitleCategory.Social, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // The bug-report titles rise in rarity as the count in their descriptions grows: Common,
        // Uncommon, Rare, then Epic for IDs 170 to 173.
        RegisterTitle(new TitleData(171, "Bug Hunter", "5 confirmed bug reports",
            TitleRarity.Uncommon, TitleCategory.Social, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(172, "Bug Slayer", "15 confirmed bug reports",
            TitleRarity.Rare, TitleCategory.Social, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(173, "Bug Legend", "40 confirmed bug reports",
            TitleRarity.Epic, TitleCategory.Social, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(174, "Idea Smith", "3 accepted ideas",
            TitleRarity.Rare, TitleCategory.Social, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // ==================== BESTIARY ====================

        RegisterTitle(new TitleData(175, "Keen Eye", "Found 500 Bestiary drops",
            TitleRarity.Epic, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // The bestiary titles are achievements in the Progression category, so GetByCategory for
        // Progression includes them.
        RegisterTitle(new TitleData(176, "Bestiary Scholar", "Found every drop of 50 monsters",
            TitleRarity.Legendary, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(177, "Cartographer", "Completed every monster of 6 maps",
            TitleRarity.Legendary, TitleCategory.Progression, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // ==================== VOTING ====================

        RegisterTitle(new TitleData(178, "Honest Voice", "Voted on 20 days",
            TitleRarity.Common, TitleCategory.Social, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        // The voting titles follow the same rising-rarity pattern as the bug-report ones, from
        // Common at ID 178 to Epic at ID 181.
        RegisterTitle(new TitleData(179, "Town Crier", "Voted on 50 days",
            TitleRarity.Uncommon, TitleCategory.Social, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(180, "Royal Advisor", "Voted on 100 days",
            TitleRarity.Rare, TitleCategory.Social, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));

        RegisterTitle(new TitleData(181, "Voice of Rynthia", "Voted on 200 days",
            TitleRarity.Epic, TitleCategory.Social, TitleSource.Achievement,
            TitleVisibility.AlwaysVisible, "", -1, default, true
        ));


        // ==================== MILESTONE LADDER ====================
        // Ids 2000-2099 are reserved for rebirth milestone titles;
        // warn if a static title was registered in that range.
        for (int probe = 2000; probe < 2100; probe++)
        {
            // This check runs after all fixed titles are registered and before any milestone title
            // is generated, so only fixed titles can trigger it. All 100 IDs in the range are
            // probed one at a time.
            if (_titles.ContainsKey(probe))
            {
                // A collision only produces a warning; the fixed title stays in place. If a
                // milestone title later gets that same ID, RegisterTitle drops the milestone title
                // as a duplicate and keeps the earlier fixed one.
                UnityEngine.Debug.LogWarning(
                    "[WARNING][TitleDefinitions][Initialize] Static title ID " +
                    probe + " collides with the rebirth milestone range.");
            }
        }
        // One title per milestone tier; the name carries a word per
        // block of three tiers plus the rebirth (e.g. "Exalted R40").
        for (int tier = 0; tier < 27; tier++)
        {
            // The rebirth value comes from ProgressionLimits and is used twice, in both the
            // generated name and the description, so the two always agree.
            int rebirth = ProgressionLimits.MilestoneRebirthForTier(tier);
            // Integer division puts three consecutive tiers in each rarity step, and Min caps the
            // step at 5. Tiers 0 to 2 give 0, tiers 3 to 5 give 1, and tiers 15 to 26 all give 5,
            // because 26 / 3 = 8 is capped. The cast relies on TitleRarity having members with
            // those numeric values.
            TitleRarity rarity = (TitleRarity)System.Math.Min(
                5, tier / 3);
            // The ID comes from ProgressionLimits.MilestoneTitleId, and the same tier / 3 index
            // picks a word from TIER_WORDS. With 27 tiers the index runs from 0 to 8, which
            // matches the nine words, so tier 26 takes the last word. Adding tiers past 26 would
            // need more words.
            RegisterTitle(new TitleData(
                ProgressionLimits.MilestoneTitleId(tier),
                TIER_WORDS[tier / 3] + " R" + rebirth,
                "Reached rebirth " + rebirth,
                rarity, TitleCategory.Progression, TitleSource.Achievement,
                TitleVisibility.AlwaysVisible, "", -1, default, true));
        }

        // The flag is set only after every registration has finished, so no accessor can treat a
        // half-built catalogue as complete through this flag.
        _initialized = true;
    }

    // Word per block of three rebirth tiers (index = tier / 3)
    private static readonly string[] TIER_WORDS =
    {
        "Ascendant", "Exalted", "Mythic", "Eternal",
        "Transcendent", "Sovereign", "Celestial", "Infinite", "Paragon"
    };

    #endregion

    #region Registration

    /// <summary>
    /// Register a title and add it to the appropriate category
    /// </summary>
    private static void RegisterTitle(TitleData title)
    {
        // A duplicate ID is rejected, and the first registration wins. The later title is never
        // put into either map, so the ID map and category lists cannot disagree about it.
        if (_titles.ContainsKey(title.id))
        {
            UnityEngine.Debug.LogWarning("[TitleDefinitions] Duplicate title ID: " + title.id);
            // Returning before any write keeps the ID map and the category group lists in step.
            // The only trace of the rejected title is the logged warning.
            return;
        }

        // The duplicate check above has already ruled out an existing key, so this indexer
        // assignment always adds a new entry and never overwrites one.
        _titles[title.id] = title;

        if (!_titlesByCategory.ContainsKey(title.category))
        {
            // Each category's list is created the first time a title of that category arrives.
            // Categories no title uses never get a key, which GetByCategory handles with its
            // empty-list fallback.
            _titlesByCategory[title.category] = new List<TitleData>();
        }
        // Titles are appended in registration order, so each group list, and every copy
        // GetByCategory returns, keeps the order in which Initialize registered them.
        _titlesByCategory[title.category].Add(title);
    }

    #endregion
}
