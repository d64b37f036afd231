/*
 * Keeps a static catalogue of skin definitions keyed by item id. It is built once, on first use,
 * and every lookup after that is a LINQ filter over its values. Every public query calls
 * EnsureInitialized first, which runs Initialize only while _initialized is false. Initialize
 * calls LaunchRelease.BeginDefinitions, creates the dictionary and fills it through the Register*
 * groups. Each group stores entries through RegisterSkin and its duplicate-id check, and set skins
 * also pass through RegisterSetSkin, which reports them to LaunchRelease. The queries filter by
 * class, type, set key and availability, and GetFeaturedSkins builds an ordered list from
 * time-gated limited and seasonal skins plus a capped pad of purchasable ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Static with no instance state, so the whole program shares one catalogue. The dictionary and the
/// flag below are its only state: _skins is written only in Initialize and RegisterSkin, and
/// _initialized only in Initialize.
/// </summary>
public static class SkinBookDefinitions
{
    /// <summary>
    /// Maps itemId to its definition and stays null until Initialize runs, so every read must come
    /// after EnsureInitialized. Keys are unique because RegisterSkin throws rather than overwrite
    /// an existing entry.
    /// </summary>
    private static Dictionary<int, SkinBookData> _skins;
    /// <summary>
    /// Set only after every Register* group has finished. If a registration throws partway, the
    /// flag stays false and the next query reruns Initialize from a fresh dictionary.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// Public, so a caller can build the catalogue before the first query instead of inside it.
    /// Once _initialized is true, further calls return without doing any work.
    /// </summary>
    public static void EnsureInitialized()
    {
        // Tests the flag rather than _skins for null, so a dictionary left half-filled by a
        // throwing Initialize is rebuilt instead of being served.
        if (!_initialized)
            Initialize();
    }

    public static SkinBookData GetSkin(int itemId)
    {
        EnsureInitialized();
        // TryGetValue does a single lookup, and an unregistered itemId yields null rather than an
        // exception, so callers must null-check. Because the method can return null, SkinBookData
        // is a reference type, and the object handed back is the instance stored in the
        // dictionary.
        return _skins.TryGetValue(itemId, out SkinBookData skin) ? skin : null;
    }

    public static List<SkinBookData> GetSkinsByClass(SkinBookClass playerClass)
    {
        EnsureInitialized();
        // Scans every definition on each call. ToList builds a new list every time, so callers may
        // reorder or trim it without touching the catalogue, but its elements are the shared
        // definitions. No match gives an empty list, never null.
        return _skins.Values.Where(s => s.playerClass == playerClass).ToList();
    }

    public static List<SkinBookData> GetSkinsByType(SkinType type)
    {
        EnsureInitialized();
        // Same scan-and-copy shape as GetSkinsByClass, keyed on skinType. Among the skins
        // registered in Initialize, Body and Weapon are the only types that occur.
        return _skins.Values.Where(s => s.skinType == type).ToList();
    }

    public static List<SkinBookData> GetSkinsByClassAndType(SkinBookClass playerClass, SkinType type)
    {
        EnsureInitialized();
        // Both conditions must hold. Example: Warrior plus Weapon returns 17 skins from Initialize
        // alone: the Santa, Royal Knight, Celestial and Celestial Ivory weapons, plus one weapon
        // from each of the thirteen named sets.
        return _skins.Values
            .Where(s => s.playerClass == playerClass && s.skinType == type)
            .ToList();
    }

    public static List<SkinBookData> GetSkinsBySet(string setName)
    {
        EnsureInitialized();
        // Uses string ==, which is ordinal and case-sensitive, so the caller must pass the exact
        // set key a definition carries. For example, the keys registered here are written without
        // spaces, such as "IronJarl". A key no skin uses gives an empty list.
        return _skins.Values
            .Where(s => s.skinSetName == setName)
            .ToList();
    }

    public static List<SkinBookData> GetSkinsBySet(string setName, SkinBookClass playerClass)
    {
        EnsureInitialized();
        // Narrows GetSkinsBySet to one class. For each named set registered in RegisterSetSkins,
        // that leaves one body and one weapon.
        return _skins.Values
            .Where(s => s.skinSetName == setName && s.playerClass == playerClass)
            .ToList();
    }

    public static SkinBookData GetWeaponForSet(string setName, SkinBookClass playerClass)
    {
        EnsureInitialized();
        // FirstOrDefault returns null when the class has no weapon in that set. If more than one
        // weapon ever matched, the one returned would depend on dictionary enumeration order, so
        // each set should keep a single weapon per class, as every group registered here does.
        return _skins.Values
            .FirstOrDefault(s => s.skinSetName == setName
                && s.playerClass == playerClass
                && s.skinType == SkinType.Weapon);
    }

    public static List<SkinBookData> GetBodySkinsForSet(string setName, SkinBookClass playerClass)
    {
        EnsureInitialized();
        // Returns a list because a set can hold several bodies per class. The Santa, Celestial and
        // Celestial Ivory groups each register an M and an F body per class, while Royal Knight
        // and the named sets register one.
        return _skins.Values
            .Where(s => s.skinSetName == setName
                && s.playerClass == playerClass
                && s.skinType == SkinType.Body)
            .ToList();
    }

    public static List<string> GetUniqueSkinSets()
    {
        EnsureInitialized();
        // Null or empty set keys are dropped before Distinct, so skins outside any set never add a
        // blank entry. Distinct uses the default string comparer, so keys that differ only in case
        // would both appear. Initialize alone yields 17 keys: Santa, RoyalKnight, Celestial,
        // CelestialIvory and the thirteen named sets.
        return _skins.Values
            .Where(s => !string.IsNullOrEmpty(s.skinSetName))
            .Select(s => s.skinSetName)
            .Distinct()
            .ToList();
    }

    // ==================== STORE / SHOP QUERIES ====================

    public static List<SkinBookData> GetSkinsByAvailability(SkinAvailability availability)
    {
        // Matches one availability value exactly. Passing Hidden here lists the skins that the
        // visible queries below leave out.
        EnsureInitialized();
        return _skins.Values
            .Where(s => s.availability == availability)
            .ToList();
    }

    public static List<SkinBookData> GetVisibleSkins()
    {
        EnsureInitialized();
        // Visible means anything other than Hidden, so Exclusive, Seasonal and LimitedTime skins
        // are all included. Unlike GetFeaturedSkins, no date or window check is applied here.
        return _skins.Values
            .Where(s => s.availability != SkinAvailability.Hidden)
            .ToList();
    }

    public static List<SkinBookData> GetVisibleSkinsByClass(SkinBookClass playerClass)
    {
        EnsureInitialized();
        // Per-class version of GetVisibleSkins. GetVisibleCountByClass applies the same predicate,
        // so its count matches this list's Count for the same class.
        return _skins.Values
            .Where(s => s.playerClass == playerClass && s.availability != SkinAvailability.Hidden)
            .ToList();
    }

    /// <summary>
    /// Builds an ordered list in three tiers. First come limited-time skins that
    /// IsCurrentlyPurchasable accepts, then seasonal skins inside their window, then at most 12
    /// Purchasable skins. Each tier is sorted by itemId descending, and the tiers are appended one
    /// after another rather than interleaved, so limited-time skins always lead. Exclusive and
    /// Hidden skins never appear. A null playerClass means no class filter. utcNow and
    /// limitedTimeEntries are passed straight to the SkinBookData checks, which decide what counts
    /// as current.
    /// </summary>
    public static List<SkinBookData> GetFeaturedSkins(
        DateTime utcNow,
        List<SkinLimitedTimeEntry> limitedTimeEntries,
        SkinBookClass? playerClass = null)
    {
        EnsureInitialized();

        // Insertion order into result is the output order, and nothing re-sorts the list before it
        // is returned.
        List<SkinBookData> result = new List<SkinBookData>();
        // Keeps any id from appearing twice in result, even if later edits make the tiers overlap.
        // With the current filters each skin has a single availability value, so the three tiers
        // select disjoint skins.
        HashSet<int> addedIds = new HashSet<int>();

        // Currently-purchasable limited-time skins, highest itemId first.
        List<SkinBookData> limitedTime = _skins.Values
            .Where(s => (!playerClass.HasValue || s.playerClass == playerClass.Value)
                && s.availability == SkinAvailability.LimitedTime
                && s.IsCurrentlyPurchasable(utcNow, limitedTimeEntries))
            .OrderByDescending(s => s.itemId)
            .ToList();

        // Example with playerClass Warrior, assuming IsCurrentlyPurchasable accepts every
        // Celestial Ivory Warrior entry: this tier adds 28104, 27107 and 27106 in that order. The
        // weapon comes first because weapon ids start with 28.
        for (int i = 0; i < limitedTime.Count; i++)
        {
            SkinBookData skin = limitedTime[i];
            // HashSet.Add returns false for an id already present, so a repeat is skipped and the
            // first placement keeps its position.
            if (addedIds.Add(skin.itemId))
                result.Add(skin);
        }

        // Active seasonal skins
        List<SkinBookData> seasonal = _skins.Values
            .Where(s => (!playerClass.HasValue || s.playerClass == playerClass.Value)
                && s.availability == SkinAvailability.Seasonal
                && s.IsInSeasonalWindow(utcNow))
            .OrderByDescending(s => s.itemId)
            .ToList();

        // The seasonal tier is appended after every limited-time skin. IsInSeasonalWindow alone
        // decides inclusion, and limitedTimeEntries plays no part here. Outside the window the
        // Santa skins drop out and the list goes straight from the limited-time tier to the
        // purchasable pad.
        for (int i = 0; i < seasonal.Count; i++)
        {
            SkinBookData skin = seasonal[i];
            if (addedIds.Add(skin.itemId))
                result.Add(skin);
        }

        // Pad with up to 12 purchasable skins, highest itemId first
        List<SkinBookData> purchasable = _skins.Values
            .Where(s => (!playerClass.HasValue || s.playerClass == playerClass.Value)
                && s.availability == SkinAvailability.Purchasable)
            .OrderByDescending(s => s.itemId)
            .Take(12)
            .ToList();

        // Take(12) runs after the sort, so the pad is the 12 highest Purchasable ids, and the cap
        // applies no matter how many skins the earlier tiers added. Example: with no class filter
        // the pad is 28417 down to 28406, all Paladin weapons. With Warrior it is 28117 down to
        // 28106. Bodies (27xxx ids) are never reached while at least 12 weapons with higher ids
        // qualify.
        for (int i = 0; i < purchasable.Count; i++)
        {
            SkinBookData skin = purchasable[i];
            if (addedIds.Add(skin.itemId))
                result.Add(skin);
        }

        // Empty when no tier matches anything, for example for a class with no registered skins.
        // The method never returns null.
        return result;
    }

    public static List<SkinBookData> GetAllSkins()
    {
        EnsureInitialized();
        // Returns a fresh list of every definition, 148 after Initialize alone. Element order
        // follows dictionary enumeration, not id or set.
        return _skins.Values.ToList();
    }

    public static int GetVisibleCount()
    {
        EnsureInitialized();
        // Counts without building a list, using the same predicate as GetVisibleSkins. No skin
        // registered in Initialize is Hidden, so right after initialization this returns the full
        // total of 148.
        return _skins.Values.Count(s => s.availability != SkinAvailability.Hidden);
    }

    public static int GetVisibleCountByClass(SkinBookClass playerClass)
    {
        EnsureInitialized();
        // Uses the same predicate as GetVisibleSkinsByClass. From Initialize alone each class has
        // 37 skins: 3 Santa, 2 Royal Knight, 3 Celestial, 3 Celestial Ivory and 26 from the named
        // sets.
        return _skins.Values.Count(s => s.playerClass == playerClass && s.availability != SkinAvailability.Hidden);
    }

    // ==================== INITIALIZATION ====================

    private static void Initialize()
    {
        // Called before the dictionary is created, so it comes before every
        // LaunchRelease.TrackSetSkin call that RegisterSetSkins makes. It is called again if
        // Initialize reruns after a failed attempt.
        LaunchRelease.BeginDefinitions();
        // A new dictionary on every run, so a rerun after a throw starts empty instead of
        // colliding with entries left by the failed attempt.
        _skins = new Dictionary<int, SkinBookData>();

        // Groups run in this order. A duplicate id in any group throws out of Initialize before
        // the flag below is set.
        RegisterSeasonalSkins();
        RegisterExclusiveSkins();
        RegisterCelestialSkins();
        RegisterCelestialIvorySkins();
        RegisterSetSkins();

        // Set last, so the catalogue counts as ready only once every group has registered without
        // error.
        _initialized = true;
    }

    /// <summary>
    /// Registers twelve Seasonal entries: an M body, an F body and a weapon for each of the four
    /// classes, all carrying the "Santa" set key. In GetFeaturedSkins they appear only while
    /// IsInSeasonalWindow accepts utcNow.
    /// </summary>
    private static void RegisterSeasonalSkins()
    {
        // Ids follow one pattern throughout this class. They start with 27 for bodies or 28 for
        // weapons, then a class digit (1 Warrior, 2 Hunter, 3 Wizard, 4 Paladin), then a two-digit
        // sequence within that class. A new entry must take an unused sequence number, because
        // RegisterSkin throws on any repeat.
        RegisterSkin(new SkinBookData(27101, "Santa Warrior Body M", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Seasonal,
            365, 183, 12, 1, 12, 31, "Santa"));
        RegisterSkin(new SkinBookData(27102, "Santa Warrior Body F", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Seasonal,
            365, 183, 12, 1, 12, 31, "Santa"));
        RegisterSkin(new SkinBookData(27201, "Santa Hunter Body M", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Seasonal,
            365, 183, 12, 1, 12, 31, "Santa"));
        RegisterSkin(new SkinBookData(27202, "Santa Hunter Body F", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Seasonal,
            365, 183, 12, 1, 12, 31, "Santa"));
        RegisterSkin(new SkinBookData(27301, "Santa Wizard Body M", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Seasonal,
            365, 183, 12, 1, 12, 31, "Santa"));
        RegisterSkin(new SkinBookData(27302, "Santa Wizard Body F", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Seasonal,
            365, 183, 12, 1, 12, 31, "Santa"));
        RegisterSkin(new SkinBookData(27401, "Santa Paladin Body M", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Seasonal,
            365, 183, 12, 1, 12, 31, "Santa"));
        RegisterSkin(new SkinBookData(27402, "Santa Paladin Body F", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Seasonal,
            365, 183, 12, 1, 12, 31, "Santa"));
        // Santa is the first weapon group, so its weapons take sequence 01 in the 28 range, while
        // its bodies already used 01 and 02 in the 27 range.
        RegisterSkin(new SkinBookData(28101, "Santa Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Seasonal,
            365, 183, 12, 1, 12, 31, "Santa"));
        RegisterSkin(new SkinBookData(28201, "Santa Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Seasonal,
            365, 183, 12, 1, 12, 31, "Santa"));
        RegisterSkin(new SkinBookData(28301, "Santa Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Seasonal,
            365, 183, 12, 1, 12, 31, "Santa"));
        RegisterSkin(new SkinBookData(28401, "Santa Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Seasonal,
            365, 183, 12, 1, 12, 31, "Santa"));
    }

    /// <summary>
    /// Registers eight Exclusive entries: one male body and one weapon per class. GetVisibleSkins
    /// includes Exclusive skins, but no GetFeaturedSkins tier ever selects them.
    /// </summary>
    private static void RegisterExclusiveSkins()
    {
        // Body sequence 03 follows the two Santa bodies, and the weapon ids in this group use
        // sequence 02.
        RegisterSkin(new SkinBookData(27103, "Royal Knight Warrior Body M", SkinRarity.Epic, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Exclusive,
            365, 183, 0, 0, 0, 0, "RoyalKnight"));
        RegisterSkin(new SkinBookData(27203, "Royal Knight Hunter Body M", SkinRarity.Epic, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Exclusive,
            365, 183, 0, 0, 0, 0, "RoyalKnight"));
        RegisterSkin(new SkinBookData(27303, "Royal Knight Wizard Body M", SkinRarity.Epic, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Exclusive,
            365, 183, 0, 0, 0, 0, "RoyalKnight"));
        RegisterSkin(new SkinBookData(27403, "Royal Knight Paladin Body M", SkinRarity.Epic, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Exclusive,
            365, 183, 0, 0, 0, 0, "RoyalKnight"));
        RegisterSkin(new SkinBookData(28102, "Royal Knight Warrior Weapon", SkinRarity.Epic, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Exclusive,
            365, 183, 0, 0, 0, 0, "RoyalKnight"));
        RegisterSkin(new SkinBookData(28202, "Royal Knight Hunter Weapon", SkinRarity.Epic, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Exclusive,
            365, 183, 0, 0, 0, 0, "RoyalKnight"));
        RegisterSkin(new SkinBookData(28302, "Royal Knight Wizard Weapon", SkinRarity.Epic, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Exclusive,
            365, 183, 0, 0, 0, 0, "RoyalKnight"));
        RegisterSkin(new SkinBookData(28402, "Royal Knight Paladin Weapon", SkinRarity.Epic, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Exclusive,
            365, 183, 0, 0, 0, 0, "RoyalKnight"));
    }

    /// <summary>
    /// Registers twelve Purchasable entries: M and F bodies plus a weapon per class. They are
    /// stored through RegisterSkin directly, so unlike the named sets below they never reach
    /// LaunchRelease.TrackSetSkin. As Purchasable skins they compete for the 12-skin pad in
    /// GetFeaturedSkins.
    /// </summary>
    private static void RegisterCelestialSkins()
    {
        RegisterSkin(new SkinBookData(27104, "Celestial Warrior Body M", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Celestial"));
        RegisterSkin(new SkinBookData(27105, "Celestial Warrior Body F", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Celestial"));
        RegisterSkin(new SkinBookData(27204, "Celestial Hunter Body M", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Celestial"));
        RegisterSkin(new SkinBookData(27205, "Celestial Hunter Body F", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Celestial"));
        RegisterSkin(new SkinBookData(27304, "Celestial Wizard Body M", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Celestial"));
        RegisterSkin(new SkinBookData(27305, "Celestial Wizard Body F", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Celestial"));
        RegisterSkin(new SkinBookData(27404, "Celestial Paladin Body M", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Celestial"));
        RegisterSkin(new SkinBookData(27405, "Celestial Paladin Body F", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Celestial"));
        RegisterSkin(new SkinBookData(28103, "Celestial Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Celestial"));
        RegisterSkin(new SkinBookData(28203, "Celestial Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Celestial"));
        RegisterSkin(new SkinBookData(28303, "Celestial Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Celestial"));
        RegisterSkin(new SkinBookData(28403, "Celestial Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Celestial"));
    }

    /// <summary>
    /// Registers twelve LimitedTime entries in the same M/F/weapon layout as Celestial, but with
    /// Epic rarity and numeric arguments that differ from the 365 and 183 used by the other groups.
    /// GetFeaturedSkins lists them only when IsCurrentlyPurchasable accepts them for the given time
    /// and limitedTimeEntries.
    /// </summary>
    private static void RegisterCelestialIvorySkins()
    {
        // Bodies use sequences 06 and 07 because the Celestial M and F bodies took 04 and 05. The
        // weapons below use 04.
        RegisterSkin(new SkinBookData(27106, "Celestial Ivory Warrior Body M", SkinRarity.Epic, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.LimitedTime,
            500, 250, 0, 0, 0, 0, "CelestialIvory"));
        RegisterSkin(new SkinBookData(27107, "Celestial Ivory Warrior Body F", SkinRarity.Epic, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.LimitedTime,
            500, 250, 0, 0, 0, 0, "CelestialIvory"));
        RegisterSkin(new SkinBookData(27206, "Celestial Ivory Hunter Body M", SkinRarity.Epic, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.LimitedTime,
            500, 250, 0, 0, 0, 0, "CelestialIvory"));
        RegisterSkin(new SkinBookData(27207, "Celestial Ivory Hunter Body F", SkinRarity.Epic, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.LimitedTime,
            500, 250, 0, 0, 0, 0, "CelestialIvory"));
        RegisterSkin(new SkinBookData(27306, "Celestial Ivory Wizard Body M", SkinRarity.Epic, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.LimitedTime,
            500, 250, 0, 0, 0, 0, "CelestialIvory"));
        RegisterSkin(new SkinBookData(27307, "Celestial Ivory Wizard Body F", SkinRarity.Epic, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.LimitedTime,
            500, 250, 0, 0, 0, 0, "CelestialIvory"));
        RegisterSkin(new SkinBookData(27406, "Celestial Ivory Paladin Body M", SkinRarity.Epic, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.LimitedTime,
            500, 250, 0, 0, 0, 0, "CelestialIvory"));
        RegisterSkin(new SkinBookData(27407, "Celestial Ivory Paladin Body F", SkinRarity.Epic, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.LimitedTime,
            500, 250, 0, 0, 0, 0, "CelestialIvory"));
        RegisterSkin(new SkinBookData(28104, "Celestial Ivory Warrior Weapon", SkinRarity.Epic, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.LimitedTime,
            500, 250, 0, 0, 0, 0, "CelestialIvory"));
        RegisterSkin(new SkinBookData(28204, "Celestial Ivory Hunter Weapon", SkinRarity.Epic, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.LimitedTime,
            500, 250, 0, 0, 0, 0, "CelestialIvory"));
        RegisterSkin(new SkinBookData(28304, "Celestial Ivory Wizard Weapon", SkinRarity.Epic, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.LimitedTime,
            500, 250, 0, 0, 0, 0, "CelestialIvory"));
        RegisterSkin(new SkinBookData(28404, "Celestial Ivory Paladin Weapon", SkinRarity.Epic, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.LimitedTime,
            500, 250, 0, 0, 0, 0, "CelestialIvory"));
    }

    /// <summary>
    /// Registers thirteen named sets, each with one body and one weapon per class, 104 Purchasable
    /// entries in all. Every entry goes through RegisterSetSkin, so each one is passed to
    /// LaunchRelease.TrackSetSkin before it is stored. Body sequences start at 08 and weapon
    /// sequences at 05, rising by one per set in the order written here.
    /// </summary>
    private static void RegisterSetSkins()
    {
        // ==================== VOID SET ====================
        RegisterSetSkin(new SkinBookData(27108, "Void Warrior Body", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Void"));
        // In each set, the weapon's sequence number is three lower than the body's (for example
        // 27108 pairs with 28105). Queries pair a body with its weapon by set key and class, not
        // by this id arithmetic, so GetWeaponForSet does not depend on it.
        RegisterSetSkin(new SkinBookData(28105, "Void Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Void"));

        RegisterSetSkin(new SkinBookData(27208, "Void Hunter Body", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Void"));
        RegisterSetSkin(new SkinBookData(28205, "Void Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Void"));

        RegisterSetSkin(new SkinBookData(27308, "Void Wizard Body", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Void"));
        RegisterSetSkin(new SkinBookData(28305, "Void Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Void"));

        RegisterSetSkin(new SkinBookData(27408, "Void Paladin Body", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Void"));
        RegisterSetSkin(new SkinBookData(28405, "Void Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Void"));

        // ==================== PLAGUE SET ====================
        RegisterSetSkin(new SkinBookData(27109, "Plague Warrior Body", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Plague"));
        RegisterSetSkin(new SkinBookData(28106, "Plague Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Plague"));

        RegisterSetSkin(new SkinBookData(27209, "Plague Hunter Body", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Plague"));
        RegisterSetSkin(new SkinBookData(28206, "Plague Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Plague"));

        RegisterSetSkin(new SkinBookData(27309, "Plague Wizard Body", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Plague"));
        RegisterSetSkin(new SkinBookData(28306, "Plague Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Plague"));

        RegisterSetSkin(new SkinBookData(27409, "Plague Paladin Body", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Plague"));
        RegisterSetSkin(new SkinBookData(28406, "Plague Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Plague"));

        // ==================== RADIANT SET ====================
        RegisterSetSkin(new SkinBookData(27110, "Radiant Warrior Body", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Radiant"));
        RegisterSetSkin(new SkinBookData(28107, "Radiant Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Radiant"));

        RegisterSetSkin(new SkinBookData(27210, "Radiant Hunter Body", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Radiant"));
        RegisterSetSkin(new SkinBookData(28207, "Radiant Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Radiant"));

        RegisterSetSkin(new SkinBookData(27310, "Radiant Wizard Body", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Radiant"));
        RegisterSetSkin(new SkinBookData(28307, "Radiant Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Radiant"));

        RegisterSetSkin(new SkinBookData(27410, "Radiant Paladin Body", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Radiant"));
        RegisterSetSkin(new SkinBookData(28407, "Radiant Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Radiant"));

        // ==================== STORM SET ====================
        RegisterSetSkin(new SkinBookData(27111, "Storm Warrior Body", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Storm"));
        RegisterSetSkin(new SkinBookData(28108, "Storm Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Storm"));

        RegisterSetSkin(new SkinBookData(27211, "Storm Hunter Body", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Storm"));
        RegisterSetSkin(new SkinBookData(28208, "Storm Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Storm"));

        RegisterSetSkin(new SkinBookData(27311, "Storm Wizard Body", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Storm"));
        RegisterSetSkin(new SkinBookData(28308, "Storm Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Storm"));

        RegisterSetSkin(new SkinBookData(27411, "Storm Paladin Body", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Storm"));
        RegisterSetSkin(new SkinBookData(28408, "Storm Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Storm"));

        // ==================== ASTRAL SET ====================
        RegisterSetSkin(new SkinBookData(27112, "Astral Warrior Body", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Astral"));
        RegisterSetSkin(new SkinBookData(28109, "Astral Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Astral"));

        RegisterSetSkin(new SkinBookData(27212, "Astral Hunter Body", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Astral"));
        RegisterSetSkin(new SkinBookData(28209, "Astral Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Astral"));

        RegisterSetSkin(new SkinBookData(27312, "Astral Wizard Body", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Astral"));
        RegisterSetSkin(new SkinBookData(28309, "Astral Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Astral"));

        RegisterSetSkin(new SkinBookData(27412, "Astral Paladin Body", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Astral"));
        RegisterSetSkin(new SkinBookData(28409, "Astral Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Astral"));

        // ==================== INFERNAL SET ====================
        RegisterSetSkin(new SkinBookData(27113, "Infernal Warrior Body", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Infernal"));
        RegisterSetSkin(new SkinBookData(28110, "Infernal Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Infernal"));

        RegisterSetSkin(new SkinBookData(27213, "Infernal Hunter Body", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Infernal"));
        RegisterSetSkin(new SkinBookData(28210, "Infernal Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Infernal"));

        RegisterSetSkin(new SkinBookData(27313, "Infernal Wizard Body", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Infernal"));
        RegisterSetSkin(new SkinBookData(28310, "Infernal Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Infernal"));

        RegisterSetSkin(new SkinBookData(27413, "Infernal Paladin Body", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Infernal"));
        RegisterSetSkin(new SkinBookData(28410, "Infernal Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Infernal"));

        // ==================== FROST SET ====================
        RegisterSetSkin(new SkinBookData(27114, "Frost Warrior Body", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Frost"));
        RegisterSetSkin(new SkinBookData(28111, "Frost Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Frost"));

        RegisterSetSkin(new SkinBookData(27214, "Frost Hunter Body", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Frost"));
        RegisterSetSkin(new SkinBookData(28211, "Frost Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Frost"));

        RegisterSetSkin(new SkinBookData(27314, "Frost Wizard Body", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Frost"));
        RegisterSetSkin(new SkinBookData(28311, "Frost Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Frost"));

        RegisterSetSkin(new SkinBookData(27414, "Frost Paladin Body", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Frost"));
        RegisterSetSkin(new SkinBookData(28411, "Frost Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Frost"));

        // ==================== GRAVE SET ====================
        RegisterSetSkin(new SkinBookData(27115, "Grave Warrior Body", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Grave"));
        RegisterSetSkin(new SkinBookData(28112, "Grave Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Grave"));

        RegisterSetSkin(new SkinBookData(27215, "Grave Hunter Body", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Grave"));
        RegisterSetSkin(new SkinBookData(28212, "Grave Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Grave"));

        RegisterSetSkin(new SkinBookData(27315, "Grave Wizard Body", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Grave"));
        RegisterSetSkin(new SkinBookData(28312, "Grave Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Grave"));

        RegisterSetSkin(new SkinBookData(27415, "Grave Paladin Body", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Grave"));
        RegisterSetSkin(new SkinBookData(28412, "Grave Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Grave"));

        // ==================== AMETHYST SET ====================
        RegisterSetSkin(new SkinBookData(27116, "Amethyst Warrior Body", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Amethyst"));
        RegisterSetSkin(new SkinBookData(28113, "Amethyst Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Amethyst"));

        RegisterSetSkin(new SkinBookData(27216, "Amethyst Hunter Body", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Amethyst"));
        RegisterSetSkin(new SkinBookData(28213, "Amethyst Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Amethyst"));

        RegisterSetSkin(new SkinBookData(27316, "Amethyst Wizard Body", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Amethyst"));
        RegisterSetSkin(new SkinBookData(28313, "Amethyst Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Amethyst"));

        RegisterSetSkin(new SkinBookData(27416, "Amethyst Paladin Body", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Amethyst"));
        RegisterSetSkin(new SkinBookData(28413, "Amethyst Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Amethyst"));

        // ==================== BRONZE LEGION SET ====================
        RegisterSetSkin(new SkinBookData(27117, "Bronze Legion Warrior Body", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "BronzeLegion"));
        RegisterSetSkin(new SkinBookData(28114, "Bronze Legion Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "BronzeLegion"));

        RegisterSetSkin(new SkinBookData(27217, "Bronze Legion Hunter Body", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "BronzeLegion"));
        RegisterSetSkin(new SkinBookData(28214, "Bronze Legion Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "BronzeLegion"));

        RegisterSetSkin(new SkinBookData(27317, "Bronze Legion Wizard Body", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "BronzeLegion"));
        RegisterSetSkin(new SkinBookData(28314, "Bronze Legion Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "BronzeLegion"));

        RegisterSetSkin(new SkinBookData(27417, "Bronze Legion Paladin Body", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "BronzeLegion"));
        RegisterSetSkin(new SkinBookData(28414, "Bronze Legion Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "BronzeLegion"));

        // ==================== GILDED SET ====================
        RegisterSetSkin(new SkinBookData(27118, "Gilded Warrior Body", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Gilded"));
        RegisterSetSkin(new SkinBookData(28115, "Gilded Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Gilded"));

        RegisterSetSkin(new SkinBookData(27218, "Gilded Hunter Body", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Gilded"));
        RegisterSetSkin(new SkinBookData(28215, "Gilded Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Gilded"));

        RegisterSetSkin(new SkinBookData(27318, "Gilded Wizard Body", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Gilded"));
        RegisterSetSkin(new SkinBookData(28315, "Gilded Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Gilded"));

        RegisterSetSkin(new SkinBookData(27418, "Gilded Paladin Body", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Gilded"));
        RegisterSetSkin(new SkinBookData(28415, "Gilded Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "Gilded"));

        // ==================== IRON JARL SET ====================
        RegisterSetSkin(new SkinBookData(27119, "Iron Jarl Warrior Body", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "IronJarl"));
        RegisterSetSkin(new SkinBookData(28116, "Iron Jarl Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "IronJarl"));

        RegisterSetSkin(new SkinBookData(27219, "Iron Jarl Hunter Body", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "IronJarl"));
        RegisterSetSkin(new SkinBookData(28216, "Iron Jarl Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "IronJarl"));

        RegisterSetSkin(new SkinBookData(27319, "Iron Jarl Wizard Body", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "IronJarl"));
        RegisterSetSkin(new SkinBookData(28316, "Iron Jarl Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "IronJarl"));

        RegisterSetSkin(new SkinBookData(27419, "Iron Jarl Paladin Body", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "IronJarl"));
        RegisterSetSkin(new SkinBookData(28416, "Iron Jarl Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "IronJarl"));

        // ==================== WINE GUARD SET ====================
        RegisterSetSkin(new SkinBookData(27120, "Wine Guard Warrior Body", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "WineGuard"));
        RegisterSetSkin(new SkinBookData(28117, "Wine Guard Warrior Weapon", SkinRarity.Rare, SkinBookClass.Warrior, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "WineGuard"));

        RegisterSetSkin(new SkinBookData(27220, "Wine Guard Hunter Body", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "WineGuard"));
        RegisterSetSkin(new SkinBookData(28217, "Wine Guard Hunter Weapon", SkinRarity.Rare, SkinBookClass.Hunter, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "WineGuard"));

        RegisterSetSkin(new SkinBookData(27320, "Wine Guard Wizard Body", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "WineGuard"));
        RegisterSetSkin(new SkinBookData(28317, "Wine Guard Wizard Weapon", SkinRarity.Rare, SkinBookClass.Wizard, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "WineGuard"));

        RegisterSetSkin(new SkinBookData(27420, "Wine Guard Paladin Body", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Body, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "WineGuard"));
        // Last entry of the catalogue. Wine Guard uses body sequence 20 and weapon sequence 17 in
        // each class, so the next set would start at 21 and 18.
        RegisterSetSkin(new SkinBookData(28417, "Wine Guard Paladin Weapon", SkinRarity.Rare, SkinBookClass.Paladin, SkinType.Weapon, SkinAvailability.Purchasable,
            365, 183, 0, 0, 0, 0, "WineGuard"));
    }

    /// <summary>
    /// Single place where a definition is stored. A repeated itemId throws
    /// InvalidOperationException naming the id, which aborts Initialize and leaves _initialized
    /// false. It writes into _skins, so it only works after Initialize has created the dictionary.
    /// </summary>
    private static void RegisterSkin(SkinBookData skin)
    {
        if (_skins.ContainsKey(skin.itemId))
            throw new InvalidOperationException($"Duplicate skin itemId in SkinBookDefinitions: {skin.itemId}");

        // The indexer alone would silently replace an existing entry. It is the ContainsKey check
        // above that turns a repeat into an error.
        _skins[skin.itemId] = skin;
    }

    /// <summary>
    /// Internal, so other code in the assembly can call it as well. Such a caller needs _skins to
    /// exist, which means initialization must already have run. Entries added after initialization
    /// appear in every query at once, because all queries read _skins directly.
    /// </summary>
    internal static void RegisterSetSkin(SkinBookData skin)
    {
        // Tracking comes before the duplicate check. A set skin whose id is already taken has
        // therefore been handed to LaunchRelease.TrackSetSkin by the time RegisterSkin throws.
        LaunchRelease.TrackSetSkin(skin);
        RegisterSkin(skin);
    }
}
