/*
 * Holds the fishing system's fixed data and the pure functions that read it: lure and bait ID
 * constants, biome name strings, XP and bar-size constants, and a table of 61 species keyed by ID.
 * Clock helpers turn a UTC hour or month into a time-of-day period or season. Those values,
 * together with a scene name reduced to a biome, build background lookup paths. XP helpers use a
 * quadratic threshold curve of 352·level², and the minigame bar height grows linearly with level.
 * Species helpers index or scan AllFishSpecies and convert between lure IDs 1–4 and the older bait
 * IDs, so either kind of ID can find the fish it catches.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Central configuration for the fishing system.
/// Contains fish definitions, rarity tables, and game constants.
/// </summary>
public static class FishingConfig
{
    #region Lure Constants (New System)
    
    /// <summary>
    /// Lure IDs run 1–4 in tier order, and each one pairs with exactly one bait constant in
    /// LegacyBaitToLureId and LureToLegacyBaitId. GetLureName and GetLureRarityHint also switch on
    /// these values, so a new lure needs an entry in each of those switches and in ValidLures.
    /// </summary>
    public const int LURE_COPPER = 1;
    /// <summary>
    /// Paired with BAIT_SEAWEED, the material that every Uncommon species in the table requires.
    /// </summary>
    public const int LURE_SILVER = 2;
    /// <summary>
    /// Paired with BAIT_TENTACLES, the material that every Rare species in the table requires.
    /// </summary>
    public const int LURE_ENCHANTED = 3;
    /// <summary>
    /// Paired with BAIT_FRUIT, which every Legendary and Mythic species in the table requires.
    /// </summary>
    public const int LURE_CELESTIAL = 4;
    
    /// <summary>
    /// IsValidLure scans this array, and IsValidBait also accepts its members through IsValidLure,
    /// so a lure left out of it is rejected by both checks.
    /// </summary>
    public static readonly int[] ValidLures = { LURE_COPPER, LURE_SILVER, LURE_ENCHANTED, LURE_CELESTIAL };
    
    #endregion
    
    #region Bait Constants
    
    /// <summary>
    /// None of the bait material IDs falls in 1–4, so a value can always be told apart from a lure
    /// ID. This is also why both conversion methods can safely return any unmatched value
    /// unchanged. Their tier order, as the conversion switches pair them with lures, is worm,
    /// seaweed, tentacles, fruit, which is not their numeric order.
    /// </summary>
    public const int BAIT_WORM = 7;
    /// <summary>
    /// Seaweed is numerically above tentacles (28 against 27) even though it pairs with the lower
    /// lure tier. Code that needs a tier must go through the conversion switches rather than
    /// compare these numbers.
    /// </summary>
    public const int BAIT_SEAWEED = 28;
    /// <summary>
    /// Pairs with LURE_ENCHANTED; it is the required material of every Rare species in the table.
    /// </summary>
    public const int BAIT_TENTACLES = 27;
    /// <summary>
    /// The required material of every Legendary and Mythic species in the table, so a lookup by
    /// this bait returns both tiers.
    /// </summary>
    public const int BAIT_FRUIT = 14;
    
    /// <summary>
    /// IsValidBait compares against the four constants directly rather than reading this array, so
    /// the array and that expression must be changed together when a bait is added.
    /// </summary>
    public static readonly int[] ValidBaitMaterials = { BAIT_WORM, BAIT_SEAWEED, BAIT_TENTACLES, BAIT_FRUIT };
    
    #endregion
    
    #region Biome Constants
    
    /// <summary>
    /// Appears only in species 159's AllowedBiomes. No method in this class compares against it,
    /// and NormalizeBiomeName never returns it.
    /// </summary>
    public const string BIOME_ANY = "Any";
    /// <summary>
    /// Also serves as the default biome: NormalizeBiomeName returns it for null, empty or unmatched
    /// names, and the background fallback list always includes River folders.
    /// </summary>
    public const string BIOME_RIVER = "River";
    public const string BIOME_OCEAN = "Ocean";
    /// <summary>
    /// This value is distinct from the literal "Cave" that NormalizeBiomeName returns for cave
    /// scenes. Species biome lists and background folder names therefore use different strings for
    /// caves.
    /// </summary>
    public const string BIOME_CAVE = "CaveWater";
    public const string BIOME_SWAMP = "Swamp";
    public const string BIOME_FROZEN = "Frozen";
    
    #endregion
    
    #region Game Constants
    
    public const float BASE_XP_MULTIPLIER = 1f;
    /// <summary>
    /// Common and Uncommon species use this value as their perfect-catch multiplier. In the table,
    /// Rare species set 1.75, Legendary species 2.0, and Mythic species 2.5, except species 159 at
    /// 3.0.
    /// </summary>
    public const float PERFECT_CATCH_XP_BONUS = 1.5f;
    public const int TREASURE_XP_BONUS = 25;
    /// <summary>
    /// GetLevelFromTotalXP starts its downward scan here, so levels above 25 can never be returned;
    /// at level 25 the total XP threshold is 220000. Bar sizing clamps to this value and divides by
    /// it minus one, so it must stay above 1.
    /// </summary>
    public const int MAX_FISHING_LEVEL = 25;
    public const float AFK_XP_PENALTY = 0.5f; // XP reduction when auto-catching
    
    // Minigame zone sizing (bar height in pixels)
    public const float BASE_BAR_HEIGHT = 80f;
    /// <summary>
    /// The 60px range between the two heights is spread over 24 level steps, which gives 2.5px per
    /// level, the value GetBarSizePerLevel returns.
    /// </summary>
    public const float MAX_BAR_HEIGHT = 140f; // Levels 1-25, linear scaling
    
    #endregion
    
    #region Seasonal and Time of Day System
    
    /// <summary>
    /// GetTimeOfDay derives these periods from a UTC hour, so the hour ranges in the member
    /// comments are UTC hours. Member names are also written into background paths by string
    /// interpolation, so renaming a member changes which files are looked up.
    /// </summary>
    public enum TimeOfDay
    {
        /// <summary>
        /// GetTimeOfDay gives this period for hours 5, 6 and 7, using half-open bounds, so 8:00
        /// already counts as Morning.
        /// </summary>
        Dawn,       // 5-7 AM
        /// <summary>
        /// Hours 8 through 11; noon starts Afternoon.
        /// </summary>
        Morning,    // 8-11 AM
        /// <summary>
        /// Hour 16 is the last Afternoon hour, and hour 17 starts Sunset.
        /// </summary>
        Afternoon,  // 12-4 PM
        /// <summary>
        /// Hours 17, 18 and 19.
        /// </summary>
        Sunset,     // 5-7 PM
        /// <summary>
        /// Covers hours 20–23 and 0–4. It is the only period that wraps past midnight, and it is
        /// also the fallthrough result for any hour the earlier checks miss.
        /// </summary>
        Night       // 8 PM - 4 AM
    }
    
    /// <summary>
    /// GetSeason derives this from the UTC month. As with TimeOfDay, member names appear in
    /// background paths, so renaming one changes the files that are requested.
    /// </summary>
    public enum Season
    {
        /// <summary>
        /// Month numbers 3 to 5, tested with inclusive bounds.
        /// </summary>
        Spring,     // March-May
        Summer,     // June-August
        Autumn,     // September-November
        /// <summary>
        /// Months 12, 1 and 2. Winter is the fallthrough case in GetSeason and the only season that
        /// spans the year boundary.
        /// </summary>
        Winter      // December-February
    }
    
    /// <summary>
    /// Gets the current time of day based on system time.
    /// </summary>
    /// <returns>Current TimeOfDay period</returns>
    public static TimeOfDay GetCurrentTimeOfDay()
    {
        // UtcNow carries Kind Utc, so GetTimeOfDay reads its Hour with no conversion. The result
        // follows the real clock, so two calls made either side of an hour boundary can return
        // different periods.
        return GetTimeOfDay(DateTime.UtcNow);
    }
    
    /// <summary>
    /// Gets time of day for a specific UTC time.
    /// </summary>
    public static TimeOfDay GetTimeOfDay(DateTime utcNow)
    {
        // The value held here is a UTC hour. A Local-kind input is converted to UTC first, while
        // Utc and Unspecified inputs are read as they are, so an Unspecified time is treated as
        // already being UTC. Example: 09:00 Local in a zone at UTC+2 becomes 07:00 UTC and maps to
        // Dawn, not Morning.
        int localHour = utcNow.Kind == DateTimeKind.Local 
            ? utcNow.ToUniversalTime().Hour 
            : utcNow.Hour;
        
        // The checks run over ascending half-open ranges, so each hour from 0 to 23 falls in
        // exactly one period. For example, hour 7 returns Dawn and hour 8 reaches the Morning
        // check.
        if (localHour >= 5 && localHour < 8) return TimeOfDay.Dawn;
        if (localHour >= 8 && localHour < 12) return TimeOfDay.Morning;
        // The upper bound 17 is exclusive, so hour 16 (4 PM) is the last hour that returns
        // Afternoon.
        if (localHour >= 12 && localHour < 17) return TimeOfDay.Afternoon;
        if (localHour >= 17 && localHour < 20) return TimeOfDay.Sunset;
        // Reached for hours 20–23 and 0–4, so those hours need no explicit range check of their
        // own.
        return TimeOfDay.Night; // 8 PM - 4 AM
    }
    
    /// <summary>
    /// Gets the current season based on system date.
    /// </summary>
    public static Season GetCurrentSeason()
    {
        // UtcNow has Kind Utc, so GetSeason uses its Month directly; near a month boundary the
        // result changes with the UTC date, not the player's local date.
        return GetSeason(DateTime.UtcNow);
    }

    /// <summary>
    /// Gets season for a specific UTC time.
    /// </summary>
    public static Season GetSeason(DateTime utcNow)
    {
        // A Local-kind input is converted to UTC before its month is read, so near a month
        // boundary the UTC date decides the season. Example: a Local time just after midnight at
        // the start of month 3, in a zone ahead of UTC, reads as month 2 and gives Winter.
        int month = utcNow.Kind == DateTimeKind.Local 
            ? utcNow.ToUniversalTime().Month 
            : utcNow.Month;
        
        // Three-month blocks with inclusive bounds. Month 12 and months 1 and 2 fail all three
        // checks and fall to Winter.
        if (month >= 3 && month <= 5) return Season.Spring;
        if (month >= 6 && month <= 8) return Season.Summer;
        if (month >= 9 && month <= 11) return Season.Autumn;
        // Reached for months 12, 1 and 2, and for no other month.
        return Season.Winter;
    }
    
    /// <summary>
    /// Gets the background image path based on biome, time of day, and season.
    /// </summary>
    public static string GetBiomeBackgroundPath(string biome, TimeOfDay timeOfDay, Season season)
    {
        // Normalize biome name
        string normalizedBiome = NormalizeBiomeName(biome);
        
        // Build Resources path: Fishing/Backgrounds/{Biome}/{Season}_{TimeOfDay}
        string resourcesPath = $"Fishing/Backgrounds/{normalizedBiome}/{season}_{timeOfDay}";
        
        // This just returns the preferred path - actual loading happens in UI layer
        return resourcesPath;
    }
    
    /// <summary>
    /// Gets ordered list of background paths to try (most specific to least specific).
    /// </summary>
    public static string[] GetBiomeBackgroundFallbacks(string biome, TimeOfDay timeOfDay, Season season)
    {
        // The name is normalized once and reused for the three biome-specific entries, so all of
        // them share one folder name.
        string normalizedBiome = NormalizeBiomeName(biome);
        
        // Always returns six entries, ordered from exact biome, season and time, through
        // biome-only and River fallbacks, to a final path with no biome at all. The first entry
        // equals GetBiomeBackgroundPath's result for the same arguments. When the biome normalizes
        // to River, entries four and five repeat entries one and three. Example: "FrozenLake" with
        // Winter and Night gives Frozen/Winter_Night, Frozen/Winter_Default, Frozen/Default,
        // River/Winter_Night, River/Default and then Default, all under Fishing/Backgrounds.
        return new string[]
        {
            $"Fishing/Backgrounds/{normalizedBiome}/{season}_{timeOfDay}",
            $"Fishing/Backgrounds/{normalizedBiome}/{season}_Default",
            $"Fishing/Backgrounds/{normalizedBiome}/Default",
            $"Fishing/Backgrounds/River/{season}_{timeOfDay}",
            $"Fishing/Backgrounds/River/Default",
            "Fishing/Backgrounds/Default"
        };
    }
    
    /// <summary>
    /// Normalizes biome/scene names to standard biome names.
    /// </summary>
    private static string NormalizeBiomeName(string sceneName)
    {
        // Null or empty names go to River, the same result as a name that matches no keyword at
        // the end.
        if (string.IsNullOrEmpty(sceneName)) return BIOME_RIVER;
        
        // Invariant lowercasing makes the keyword checks case-insensitive and independent of the
        // current culture's casing rules.
        string lower = sceneName.ToLowerInvariant();
        
        // The groups are tested in a fixed order and the first match wins, so a name with keywords
        // from two groups takes the earlier group: "SeaCave" becomes Ocean, not Cave. Matching is
        // by substring, so "sea" also matches inside longer words.
        if (lower.Contains("ocean") || lower.Contains("beach") || lower.Contains("coast") || lower.Contains("sea"))
            return BIOME_OCEAN;
        // Returns the literal "Cave" rather than BIOME_CAVE, so cave backgrounds are looked up
        // under a Cave folder. "IceCave" lands here because the cave group is tested before the
        // frozen group.
        if (lower.Contains("cave") || lower.Contains("underground") || lower.Contains("dungeon"))
            return "Cave";
        // Tested before the frozen group, so a name holding both kinds of keyword, such as
        // "FrozenMarsh", becomes Swamp.
        if (lower.Contains("swamp") || lower.Contains("marsh") || lower.Contains("bog"))
            return BIOME_SWAMP;
        // "ice" is a substring test, so any name containing those three letters in a row, even
        // inside another word, is treated as Frozen unless an earlier group matched first.
        if (lower.Contains("frozen") || lower.Contains("ice") || lower.Contains("snow") || lower.Contains("arctic"))
            return BIOME_FROZEN;
        // Gives the same result as the fallthrough below, so names with these keywords and names
        // with none are treated alike.
        if (lower.Contains("river") || lower.Contains("forest") || lower.Contains("lake") || lower.Contains("pond"))
            return BIOME_RIVER;
            
        // Any name that matches no group, such as "Desert", also maps to River.
        return BIOME_RIVER; // Default
    }
    
    #endregion

    #region XP and Leveling Configuration
    
    /// <summary>
    /// Total cumulative XP required to reach a specific level.
    /// </summary>
    public static int GetTotalXPForLevel(int level)
    {
        // Level 1 and anything below it, including zero and negative values, needs no XP. This
        // zero threshold is what lets GetLevelFromTotalXP always stop by level 1 for non-negative
        // XP.
        if (level <= 1) return 0;
        
        // C scales a quadratic curve: the threshold for level n is 352·n², so level 2 needs 1408
        // total XP, level 10 needs 35200, and level 25 needs 220000.
        int C = 352;
        // The product is computed as int. From level 2470 upward it exceeds int.MaxValue and, in
        // the default unchecked context, wraps around; levels up to MAX_FISHING_LEVEL stay far
        // below that point.
        return C * level * level;
    }
    
    /// <summary>
    /// XP needed to advance from current level to the next level.
    /// </summary>
    public static int GetXPRequiredForLevel(int level)
    {
        // Returns the gap between the thresholds for level−1 and level, which is the XP spent
        // climbing into the given level. Level 2 gives 1408 because level 1's threshold is 0
        // rather than 352. From level 3 on, the gap is 352·(2n−1): for example, 1760 for level 3
        // and 17248 for level 25.
        if (level <= 1) return 0;
        
        // XP to next level = Total for this level - Total for previous level
        return GetTotalXPForLevel(level) - GetTotalXPForLevel(level - 1);
    }
    
    /// <summary>
    /// Reverses GetTotalXPForLevel within 1..MAX_FISHING_LEVEL by returning the highest level whose
    /// threshold the XP meets. XP beyond the level-25 threshold of 220000 still returns 25.
    /// </summary>
    public static int GetLevelFromTotalXP(int totalXP)
    {
        // Scanning downward stops at the first threshold met, which is the highest level reached,
        // after at most 25 threshold calls. Example: 5000 XP fails levels 25 down to 4 (level 4
        // needs 5632) and stops at level 3, whose threshold is 3168.
        for (int level = MAX_FISHING_LEVEL; level >= 1; level--)
        {
            // Level 1's threshold is 0, so any non-negative total ends the loop by level 1 at the
            // latest.
            if (totalXP >= GetTotalXPForLevel(level))
            {
                return level;
            }
        }
        // Reached only when totalXP is negative, because every other value meets level 1's zero
        // threshold inside the loop; negative input therefore reports level 1.
        return 1;
    }

    /// <summary>
    /// Bar height in pixels for a given fishing level.
    /// Levels 1-25: 80px to 140px (linear scaling)
    /// </summary>
    public static float GetBarSizeForLevel(int level)
    {
        // Clamping comes first, so level 0 or a negative level sizes like level 1 (80px), and
        // levels past 25 size like level 25 (140px).
        level = Math.Max(1, Math.Min(level, MAX_FISHING_LEVEL));
        // The cast to float before dividing keeps the fraction; integer division would give 0 for
        // every level below 25. progress runs from 0 at level 1 to 1 at level 25, for example 0.5
        // at level 13.
        float progress = (float)(level - 1) / (MAX_FISHING_LEVEL - 1);
        // Linear interpolation between the two heights, so level 13 gives 80 + 0.5·60 = 110px. The
        // divisor above is MAX_FISHING_LEVEL − 1, so this relies on the maximum level staying
        // above 1.
        return BASE_BAR_HEIGHT + (progress * (MAX_BAR_HEIGHT - BASE_BAR_HEIGHT));
    }
    
    /// <summary>
    /// UI size increase per level (for animations)
    /// </summary>
    public static float GetBarSizePerLevel()
    {
        // (140 − 80) / 24 = 2.5px, which matches the step between consecutive GetBarSizeForLevel
        // results, so adding this amount per level lands on the same heights. The float cast keeps
        // the fractional part.
        return (MAX_BAR_HEIGHT - BASE_BAR_HEIGHT) / (float)(MAX_FISHING_LEVEL - 1);
    }
    
    #endregion
    
    #region Fish Species Definitions
    
    /// <summary>
    /// Complete database of all fish species.
    /// </summary>
    public static readonly Dictionary<int, FishSpecies> AllFishSpecies = new Dictionary<int, FishSpecies>
    {
        {
            1, new FishSpecies {
                ID = 1,
                DisplayName = "Pondling",
                LoreDescription = "A tiny creature that darts through shallow waters. Every angler's first catch.",
                Rarity = FishRarity.Common,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_WORM,
                MinCastDistance = 0.0f,   // Works at any range (close/shallow)
                MaxCastDistance = 1f,
                MinWeight = 0.1f, MaxWeight = 0.5f,
                MinLength = 8f, MaxLength = 20f,
                MovementPattern = FishMovementPattern.Smooth,
                MovementSpeed = 0.8f, GravityWeight = 1f,
                BaseDifficulty = 0.7f, ExperienceYield = 10,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            2, new FishSpecies {
                ID = 2,
                DisplayName = "Murkfin",
                LoreDescription = "A hardy dweller of murky shallows. Not much to look at, but reliable.",
                Rarity = FishRarity.Common,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_WORM,
                MinCastDistance = 0.0f,
                MaxCastDistance = 1f,
                MinWeight = 0.5f, MaxWeight = 3f,
                MinLength = 15f, MaxLength = 50f,
                MovementPattern = FishMovementPattern.Sinker,
                MovementSpeed = 0.9f, GravityWeight = 1.1f,
                BaseDifficulty = 0.8f, ExperienceYield = 12,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            3, new FishSpecies {
                ID = 3,
                DisplayName = "Streamdancer",
                LoreDescription = "A lively fish that loves to dart between currents. Feisty but easy to reel in.",
                Rarity = FishRarity.Common,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_WORM,
                MinCastDistance = 0.0f,
                MaxCastDistance = 1f,
                MinWeight = 0.2f, MaxWeight = 1.5f,
                MinLength = 12f, MaxLength = 35f,
                MovementPattern = FishMovementPattern.Smooth,
                MovementSpeed = 1f, GravityWeight = 1f,
                BaseDifficulty = 0.9f, ExperienceYield = 15,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            4, new FishSpecies {
                ID = 4,
                DisplayName = "Snapjaw",
                LoreDescription = "An aggressive hunter known for its fierce bite. Puts up quite a fight.",
                Rarity = FishRarity.Uncommon,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_SEAWEED,
                AlternativeLureMaterials = new List<int> { BAIT_WORM },
                MinCastDistance = 0f,
                MaxCastDistance = 1f,
                MinWeight = 1f, MaxWeight = 5f,
                MinLength = 25f, MaxLength = 60f,
                MovementPattern = FishMovementPattern.Dart,
                MovementSpeed = 1.2f, GravityWeight = 1f,
                BaseDifficulty = 1.1f, ExperienceYield = 25,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            5, new FishSpecies {
                ID = 5,
                DisplayName = "Deepwhisker",
                LoreDescription = "A bottom-dwelling creature that senses prey through murky depths.",
                Rarity = FishRarity.Uncommon,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_SEAWEED,
                MinCastDistance = 0f,
                MaxCastDistance = 1f,
                MinWeight = 2f, MaxWeight = 15f,
                MinLength = 30f, MaxLength = 90f,
                MovementPattern = FishMovementPattern.Sinker,
                MovementSpeed = 0.9f, GravityWeight = 1.3f,
                BaseDifficulty = 1.2f, ExperienceYield = 30,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            6, new FishSpecies {
                ID = 6,
                DisplayName = "Razorfin",
                LoreDescription = "A fearsome predator with teeth like daggers. Handle with extreme care!",
                Rarity = FishRarity.Uncommon,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_SEAWEED,
                MinCastDistance = 0f,
                MaxCastDistance = 1f,
                MinWeight = 3f, MaxWeight = 20f,
                MinLength = 50f, MaxLength = 120f,
                MovementPattern = FishMovementPattern.Dart,
                MovementSpeed = 1.4f, GravityWeight = 1.1f,
                BaseDifficulty = 1.3f, ExperienceYield = 35,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            7, new FishSpecies {
                ID = 7,
                DisplayName = "Sandskimmer",
                LoreDescription = "A peculiar creature that glides along the seafloor, nearly invisible against the sand.",
                Rarity = FishRarity.Uncommon,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_SEAWEED,
                MinCastDistance = 0.3f,
                MaxCastDistance = 0.7f,
                MinWeight = 0.5f, MaxWeight = 4f,
                MinLength = 20f, MaxLength = 50f,
                MovementPattern = FishMovementPattern.Floater,
                MovementSpeed = 0.8f, GravityWeight = 0.9f,
                BaseDifficulty = 1.0f, ExperienceYield = 22,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            8, new FishSpecies {
                ID = 8,
                DisplayName = "Rivercrest",
                LoreDescription = "A powerful swimmer that battles against the strongest currents. Highly prized.",
                Rarity = FishRarity.Rare,
                AllowedBiomes = new List<string> { BIOME_RIVER, BIOME_OCEAN },
                RequiredLureMaterial = BAIT_TENTACLES,
                AlternativeLureMaterials = new List<int> { BAIT_SEAWEED },
                MinCastDistance = 0.5f,
                MaxCastDistance = 1f,
                MinWeight = 3f, MaxWeight = 15f,
                MinLength = 50f, MaxLength = 100f,
                MovementPattern = FishMovementPattern.Mixed,
                MovementSpeed = 1.3f, GravityWeight = 1f,
                BaseDifficulty = 1.4f, ExperienceYield = 50,
                PerfectCatchXPMultiplier = 1.75f
            }
        },
        {
            9, new FishSpecies {
                ID = 9,
                DisplayName = "Elder Scale",
                LoreDescription = "An ancient creature that has swum these waters since the world was young.",
                Rarity = FishRarity.Rare,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_TENTACLES,
                MinCastDistance = 0.6f,
                MaxCastDistance = 1f,
                MinWeight = 10f, MaxWeight = 100f,
                MinLength = 100f, MaxLength = 300f,
                MovementPattern = FishMovementPattern.Sinker,
                MovementSpeed = 1f, GravityWeight = 1.5f,
                BaseDifficulty = 1.5f, ExperienceYield = 75,
                PerfectCatchXPMultiplier = 1.75f
            }
        },
        {
            10, new FishSpecies {
                ID = 10,
                DisplayName = "Gloomslither",
                LoreDescription = "A serpentine creature from lightless depths. Its body emits an eerie glow.",
                Rarity = FishRarity.Rare,
                AllowedBiomes = new List<string> { BIOME_CAVE },
                RequiredLureMaterial = BAIT_TENTACLES,
                MinCastDistance = 0.4f,
                MaxCastDistance = 0.9f,
                MinWeight = 1f, MaxWeight = 8f,
                MinLength = 40f, MaxLength = 150f,
                MovementPattern = FishMovementPattern.Jitter,
                MovementSpeed = 1.5f, GravityWeight = 0.8f,
                BaseDifficulty = 1.6f, ExperienceYield = 60,
                PerfectCatchXPMultiplier = 1.75f
            }
        },
        {
            11, new FishSpecies {
                ID = 11,
                DisplayName = "Bladefin",
                LoreDescription = "A swift ocean hunter with a blade-like snout. Few can match its speed.",
                Rarity = FishRarity.Rare,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_TENTACLES,
                MinCastDistance = 0.7f,
                MaxCastDistance = 1f,
                MinWeight = 20f, MaxWeight = 200f,
                MinLength = 150f, MaxLength = 400f,
                MovementPattern = FishMovementPattern.Dash,
                MovementSpeed = 1.8f, GravityWeight = 1.2f,
                BaseDifficulty = 1.7f, ExperienceYield = 100,
                PerfectCatchXPMultiplier = 1.75f
            }
        },
        {
            12, new FishSpecies {
                ID = 12,
                DisplayName = "Fortunescale",
                LoreDescription = "A legendary creature said to bring prosperity. Its scales shimmer with inner light.",
                Rarity = FishRarity.Legendary,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_FRUIT,
                AlternativeLureMaterials = new List<int> { BAIT_TENTACLES },
                MinCastDistance = 0.8f,
                MaxCastDistance = 1f,
                MinWeight = 5f, MaxWeight = 25f,
                MinLength = 50f, MaxLength = 100f,
                MovementPattern = FishMovementPattern.Mixed,
                MovementSpeed = 1.6f, GravityWeight = 1f,
                BaseDifficulty = 1.8f, ExperienceYield = 150,
                PerfectCatchXPMultiplier = 2f
            }
        },
        {
            13, new FishSpecies {
                ID = 13,
                DisplayName = "Phantomfang",
                LoreDescription = "A spectral predator from the abyss. Some say it exists between worlds.",
                Rarity = FishRarity.Legendary,
                AllowedBiomes = new List<string> { BIOME_OCEAN, BIOME_CAVE },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 0.9f,
                MaxCastDistance = 1f,
                MinWeight = 50f, MaxWeight = 300f,
                MinLength = 200f, MaxLength = 500f,
                MovementPattern = FishMovementPattern.Dash,
                MovementSpeed = 2.0f, GravityWeight = 1.3f,
                BaseDifficulty = 2.0f, ExperienceYield = 200,
                PerfectCatchXPMultiplier = 2f
            }
        },
        {
            14, new FishSpecies {
                ID = 14,
                DisplayName = "Frostweaver",
                LoreDescription = "A crystalline creature that thrives in frozen waters. Its touch chills the soul.",
                Rarity = FishRarity.Legendary,
                AllowedBiomes = new List<string> { BIOME_FROZEN },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 0.7f,
                MaxCastDistance = 1f,
                MinWeight = 3f, MaxWeight = 15f,
                MinLength = 40f, MaxLength = 80f,
                MovementPattern = FishMovementPattern.Jitter,
                MovementSpeed = 1.7f, GravityWeight = 0.9f,
                BaseDifficulty = 1.9f, ExperienceYield = 175,
                PerfectCatchXPMultiplier = 2f
            }
        },
        {
            // ==================== MYTHIC TIER ====================
            150, new FishSpecies {
                ID = 150,
                DisplayName = "The Leviathan",
                LoreDescription = "A mythical sea serpent of impossible size. Few have seen it, fewer have lived to tell.",
                Rarity = FishRarity.Mythic,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 1.0f,
                MaxCastDistance = 1f,
                MinWeight = 500f, MaxWeight = 5000f,
                MinLength = 1000f, MaxLength = 5000f,
                MovementPattern = FishMovementPattern.Dash,
                MovementSpeed = 2.5f, GravityWeight = 2f,
                BaseDifficulty = 2.5f, ExperienceYield = 500,
                PerfectCatchXPMultiplier = 2.5f
            }
        },
        {
            151, new FishSpecies {
                ID = 151,
                DisplayName = "Lunarwisp",
                LoreDescription = "A luminescent being that appears only under moonlight. Its glow rivals the stars.",
                Rarity = FishRarity.Legendary,
                AllowedBiomes = new List<string> { BIOME_RIVER, BIOME_OCEAN },
                RequiredLureMaterial = BAIT_FRUIT,
                ActiveTimeStartUTC = 20, // 8 PM UTC
                ActiveTimeEndUTC = 4,    // 4 AM UTC
                MinCastDistance = 0.9f,
                MaxCastDistance = 1f,
                MinWeight = 2f, MaxWeight = 10f,
                MinLength = 30f, MaxLength = 70f,
                MovementPattern = FishMovementPattern.Floater,
                MovementSpeed = 1.8f, GravityWeight = 0.5f,
                BaseDifficulty = 1.85f, ExperienceYield = 175,
                PerfectCatchXPMultiplier = 2f
            }
        },
        {
            152, new FishSpecies {
                ID = 152,
                DisplayName = "The Nameless",
                LoreDescription = "Something that should not exist. It stares back from beyond the void.",
                Rarity = FishRarity.Mythic,
                AllowedBiomes = new List<string> { BIOME_CAVE },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 1.0f,
                MaxCastDistance = 1f,
                MinWeight = 100f, MaxWeight = 1000f,
                MinLength = 200f, MaxLength = 800f,
                MovementPattern = FishMovementPattern.Mixed,
                MovementSpeed = 2.2f, GravityWeight = 1.8f,
                BaseDifficulty = 2.3f, ExperienceYield = 400,
                PerfectCatchXPMultiplier = 2.5f
            }
        },
        
        {
            15, new FishSpecies {
                ID = 15,
                DisplayName = "Puddlefish",
                LoreDescription = "A tiny creature found in the shallowest pools. Often used as bait.",
                Rarity = FishRarity.Common,
                AllowedBiomes = new List<string> { BIOME_SWAMP },
                RequiredLureMaterial = BAIT_WORM,
                MinCastDistance = 0.0f, MaxCastDistance = 0.5f,
                MinWeight = 0.05f, MaxWeight = 0.2f,
                MinLength = 3f, MaxLength = 10f,
                MovementPattern = FishMovementPattern.Smooth,
                MovementSpeed = 0.7f, GravityWeight = 0.9f,
                BaseDifficulty = 0.5f, ExperienceYield = 5,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            16, new FishSpecies {
                ID = 16,
                DisplayName = "Speckle",
                LoreDescription = "A quick little creature beloved by young anglers. Easy to catch, hard to forget.",
                Rarity = FishRarity.Common,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_WORM,
                MinCastDistance = 0.0f, MaxCastDistance = 0.6f,
                MinWeight = 0.1f, MaxWeight = 0.4f,
                MinLength = 5f, MaxLength = 15f,
                MovementPattern = FishMovementPattern.Dart,
                MovementSpeed = 1.0f, GravityWeight = 0.9f,
                BaseDifficulty = 0.6f, ExperienceYield = 8,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            17, new FishSpecies {
                ID = 17,
                DisplayName = "Nibbler",
                LoreDescription = "A plump creature with an insatiable appetite. Will bite almost anything.",
                Rarity = FishRarity.Common,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_WORM,
                MinCastDistance = 0.0f, MaxCastDistance = 0.7f,
                MinWeight = 0.3f, MaxWeight = 1.0f,
                MinLength = 10f, MaxLength = 25f,
                MovementPattern = FishMovementPattern.Smooth,
                MovementSpeed = 0.8f, GravityWeight = 1.0f,
                BaseDifficulty = 0.7f, ExperienceYield = 10,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            18, new FishSpecies {
                ID = 18,
                DisplayName = "Glimmerling",
                LoreDescription = "Its scales catch the light beautifully. A favorite among casual anglers.",
                Rarity = FishRarity.Common,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_WORM,
                MinCastDistance = 0.0f, MaxCastDistance = 0.8f,
                MinWeight = 0.2f, MaxWeight = 0.8f,
                MinLength = 8f, MaxLength = 22f,
                MovementPattern = FishMovementPattern.Floater,
                MovementSpeed = 0.9f, GravityWeight = 0.8f,
                BaseDifficulty = 0.75f, ExperienceYield = 11,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            19, new FishSpecies {
                ID = 19,
                DisplayName = "Stonehide",
                LoreDescription = "A bottom-dweller that blends in with rocky terrain. Surprisingly tasty.",
                Rarity = FishRarity.Common,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_WORM,
                MinCastDistance = 0.0f, MaxCastDistance = 0.5f,
                MinWeight = 0.05f, MaxWeight = 0.3f,
                MinLength = 4f, MaxLength = 12f,
                MovementPattern = FishMovementPattern.Sinker,
                MovementSpeed = 0.6f, GravityWeight = 1.2f,
                BaseDifficulty = 0.65f, ExperienceYield = 7,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            20, new FishSpecies {
                ID = 20,
                DisplayName = "Rustscale",
                LoreDescription = "A common catch with distinctive markings. Satisfying to reel in.",
                Rarity = FishRarity.Common,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_WORM,
                MinCastDistance = 0.0f, MaxCastDistance = 0.9f,
                MinWeight = 0.4f, MaxWeight = 1.5f,
                MinLength = 15f, MaxLength = 35f,
                MovementPattern = FishMovementPattern.Smooth,
                MovementSpeed = 0.85f, GravityWeight = 1.0f,
                BaseDifficulty = 0.8f, ExperienceYield = 13,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            21, new FishSpecies {
                ID = 21,
                DisplayName = "Bogminnow",
                LoreDescription = "A resilient creature that thrives in stagnant water. Not pretty, but plentiful.",
                Rarity = FishRarity.Common,
                AllowedBiomes = new List<string> { BIOME_SWAMP },
                RequiredLureMaterial = BAIT_WORM,
                MinCastDistance = 0.0f, MaxCastDistance = 0.4f,
                MinWeight = 0.02f, MaxWeight = 0.1f,
                MinLength = 2f, MaxLength = 6f,
                MovementPattern = FishMovementPattern.Jitter,
                MovementSpeed = 0.7f, GravityWeight = 0.9f,
                BaseDifficulty = 0.5f, ExperienceYield = 6,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            22, new FishSpecies {
                ID = 22,
                DisplayName = "Prickler",
                LoreDescription = "A spiny creature from cold streams. Handle with care to avoid the barbs.",
                Rarity = FishRarity.Common,
                AllowedBiomes = new List<string> { BIOME_FROZEN },
                RequiredLureMaterial = BAIT_WORM,
                MinCastDistance = 0.0f, MaxCastDistance = 0.6f,
                MinWeight = 0.2f, MaxWeight = 0.7f,
                MinLength = 8f, MaxLength = 20f,
                MovementPattern = FishMovementPattern.Sinker,
                MovementSpeed = 0.75f, GravityWeight = 1.1f,
                BaseDifficulty = 0.85f, ExperienceYield = 12,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            23, new FishSpecies {
                ID = 23,
                DisplayName = "Flickerfin",
                LoreDescription = "A curious creature whose fins seem to dance with inner light.",
                Rarity = FishRarity.Uncommon,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_SEAWEED,
                MinCastDistance = 0.2f, MaxCastDistance = 0.8f,
                MinWeight = 0.5f, MaxWeight = 2.5f,
                MinLength = 15f, MaxLength = 40f,
                MovementPattern = FishMovementPattern.Dart,
                MovementSpeed = 1.1f, GravityWeight = 1.0f,
                BaseDifficulty = 1.0f, ExperienceYield = 20,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            24, new FishSpecies {
                ID = 24,
                DisplayName = "Duskswimmer",
                LoreDescription = "A schooling creature most active at twilight. Its scales shift with the fading light.",
                Rarity = FishRarity.Uncommon,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_SEAWEED,
                MinCastDistance = 0.1f, MaxCastDistance = 0.7f,
                MinWeight = 0.1f, MaxWeight = 0.5f,
                MinLength = 5f, MaxLength = 15f,
                MovementPattern = FishMovementPattern.Mixed,
                MovementSpeed = 1.2f, GravityWeight = 0.9f,
                BaseDifficulty = 1.05f, ExperienceYield = 22,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            25, new FishSpecies {
                ID = 25,
                DisplayName = "Shellcrawler",
                LoreDescription = "An armored creature that scuttles along the bottom. Prized for its meat.",
                Rarity = FishRarity.Uncommon,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_SEAWEED,
                MinCastDistance = 0.0f, MaxCastDistance = 0.5f,
                MinWeight = 0.3f, MaxWeight = 2.0f,
                MinLength = 10f, MaxLength = 30f,
                MovementPattern = FishMovementPattern.Sinker,
                MovementSpeed = 0.6f, GravityWeight = 1.4f,
                BaseDifficulty = 1.1f, ExperienceYield = 24,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            26, new FishSpecies {
                ID = 26,
                DisplayName = "Tendrilsnake",
                LoreDescription = "A serpentine creature with sensory whiskers. Said to predict storms.",
                Rarity = FishRarity.Uncommon,
                AllowedBiomes = new List<string> { BIOME_SWAMP },
                RequiredLureMaterial = BAIT_SEAWEED,
                AlternativeLureMaterials = new List<int> { BAIT_WORM },
                MinCastDistance = 0.1f, MaxCastDistance = 0.6f,
                MinWeight = 0.2f, MaxWeight = 1.0f,
                MinLength = 15f, MaxLength = 40f,
                MovementPattern = FishMovementPattern.Jitter,
                MovementSpeed = 1.0f, GravityWeight = 1.0f,
                BaseDifficulty = 1.0f, ExperienceYield = 23,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            27, new FishSpecies {
                ID = 27,
                DisplayName = "Tidefighter",
                LoreDescription = "An aggressive coastal dweller with a fierce bite. Popular in local cuisine.",
                Rarity = FishRarity.Uncommon,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_SEAWEED,
                MinCastDistance = 0.3f, MaxCastDistance = 0.8f,
                MinWeight = 1.0f, MaxWeight = 6.0f,
                MinLength = 25f, MaxLength = 55f,
                MovementPattern = FishMovementPattern.Dart,
                MovementSpeed = 1.15f, GravityWeight = 1.0f,
                BaseDifficulty = 1.15f, ExperienceYield = 28,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            28, new FishSpecies {
                ID = 28,
                DisplayName = "Marshgulper",
                LoreDescription = "A grotesque swamp dweller with bulging eyes. Its meat is surprisingly delicate.",
                Rarity = FishRarity.Uncommon,
                AllowedBiomes = new List<string> { BIOME_SWAMP },
                RequiredLureMaterial = BAIT_SEAWEED,
                MinCastDistance = 0.2f, MaxCastDistance = 0.7f,
                MinWeight = 2.0f, MaxWeight = 8.0f,
                MinLength = 30f, MaxLength = 60f,
                MovementPattern = FishMovementPattern.Sinker,
                MovementSpeed = 0.85f, GravityWeight = 1.25f,
                BaseDifficulty = 1.2f, ExperienceYield = 30,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            29, new FishSpecies {
                ID = 29,
                DisplayName = "Chillspawn",
                LoreDescription = "A tiny creature that thrives in near-freezing water. Adapted to extreme cold.",
                Rarity = FishRarity.Uncommon,
                AllowedBiomes = new List<string> { BIOME_FROZEN },
                RequiredLureMaterial = BAIT_SEAWEED,
                AlternativeLureMaterials = new List<int> { BAIT_WORM },
                MinCastDistance = 0.0f, MaxCastDistance = 0.5f,
                MinWeight = 0.05f, MaxWeight = 0.3f,
                MinLength = 3f, MaxLength = 10f,
                MovementPattern = FishMovementPattern.Smooth,
                MovementSpeed = 0.9f, GravityWeight = 0.95f,
                BaseDifficulty = 0.95f, ExperienceYield = 20,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            30, new FishSpecies {
                ID = 30,
                DisplayName = "Dartwing",
                LoreDescription = "A sleek hunter known for explosive bursts of speed. Dangerous in open water.",
                Rarity = FishRarity.Uncommon,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_SEAWEED,
                MinCastDistance = 0.4f, MaxCastDistance = 0.9f,
                MinWeight = 5.0f, MaxWeight = 25.0f,
                MinLength = 60f, MaxLength = 150f,
                MovementPattern = FishMovementPattern.Dash,
                MovementSpeed = 1.5f, GravityWeight = 1.0f,
                BaseDifficulty = 1.35f, ExperienceYield = 38,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            31, new FishSpecies {
                ID = 31,
                DisplayName = "Grottolurker",
                LoreDescription = "An armored creature from underground lakes. Walks more than it swims.",
                Rarity = FishRarity.Uncommon,
                AllowedBiomes = new List<string> { BIOME_CAVE },
                RequiredLureMaterial = BAIT_SEAWEED,
                MinCastDistance = 0.0f, MaxCastDistance = 0.4f,
                MinWeight = 0.5f, MaxWeight = 3.0f,
                MinLength = 15f, MaxLength = 40f,
                MovementPattern = FishMovementPattern.Sinker,
                MovementSpeed = 0.5f, GravityWeight = 1.5f,
                BaseDifficulty = 1.1f, ExperienceYield = 26,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            32, new FishSpecies {
                ID = 32,
                DisplayName = "Shimmerscale",
                LoreDescription = "A brilliantly colored reef dweller. Each one displays unique patterns.",
                Rarity = FishRarity.Uncommon,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_SEAWEED,
                MinCastDistance = 0.2f, MaxCastDistance = 0.6f,
                MinWeight = 0.3f, MaxWeight = 2.0f,
                MinLength = 12f, MaxLength = 35f,
                MovementPattern = FishMovementPattern.Mixed,
                MovementSpeed = 1.1f, GravityWeight = 0.95f,
                BaseDifficulty = 1.05f, ExperienceYield = 25,
                PerfectCatchXPMultiplier = PERFECT_CATCH_XP_BONUS
            }
        },
        {
            33, new FishSpecies {
                ID = 33,
                DisplayName = "Shadowmaw",
                LoreDescription = "A massive hunter that appears from nowhere. A master of ambush.",
                Rarity = FishRarity.Rare,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_TENTACLES,
                MinCastDistance = 0.5f, MaxCastDistance = 1.0f,
                MinWeight = 15.0f, MaxWeight = 80.0f,
                MinLength = 80f, MaxLength = 200f,
                MovementPattern = FishMovementPattern.Dash,
                MovementSpeed = 1.3f, GravityWeight = 1.3f,
                BaseDifficulty = 1.5f, ExperienceYield = 65,
                PerfectCatchXPMultiplier = 1.75f
            }
        },
        {
            34, new FishSpecies {
                ID = 34,
                DisplayName = "Toxinspine",
                LoreDescription = "Beautiful but deadly. Its spines carry a potent venom. Handle with care.",
                Rarity = FishRarity.Rare,
                AllowedBiomes = new List<string> { BIOME_OCEAN, BIOME_SWAMP },
                RequiredLureMaterial = BAIT_TENTACLES,
                MinCastDistance = 0.4f, MaxCastDistance = 0.9f,
                MinWeight = 1.0f, MaxWeight = 5.0f,
                MinLength = 20f, MaxLength = 50f,
                MovementPattern = FishMovementPattern.Jitter,
                MovementSpeed = 1.2f, GravityWeight = 0.9f,
                BaseDifficulty = 1.45f, ExperienceYield = 55,
                PerfectCatchXPMultiplier = 1.75f
            }
        },
        {
            35, new FishSpecies {
                ID = 35,
                DisplayName = "Stormscale",
                LoreDescription = "A fierce predator crackling with elemental energy. Shocking to the touch.",
                Rarity = FishRarity.Rare,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_TENTACLES,
                AlternativeLureMaterials = new List<int> { BAIT_SEAWEED },
                MinCastDistance = 0.6f, MaxCastDistance = 1.0f,
                MinWeight = 8.0f, MaxWeight = 40.0f,
                MinLength = 60f, MaxLength = 150f,
                MovementPattern = FishMovementPattern.Dash,
                MovementSpeed = 1.6f, GravityWeight = 1.1f,
                BaseDifficulty = 1.6f, ExperienceYield = 80,
                PerfectCatchXPMultiplier = 1.75f
            }
        },
        {
            36, new FishSpecies {
                ID = 36,
                DisplayName = "Voidscale",
                LoreDescription = "A creature from the deepest caverns. Its scales are harder than stone.",
                Rarity = FishRarity.Rare,
                AllowedBiomes = new List<string> { BIOME_CAVE },
                RequiredLureMaterial = BAIT_TENTACLES,
                MinCastDistance = 0.5f, MaxCastDistance = 0.9f,
                MinWeight = 3.0f, MaxWeight = 15.0f,
                MinLength = 30f, MaxLength = 70f,
                MovementPattern = FishMovementPattern.Sinker,
                MovementSpeed = 0.9f, GravityWeight = 1.6f,
                BaseDifficulty = 1.55f, ExperienceYield = 70,
                PerfectCatchXPMultiplier = 1.75f
            }
        },
        {
            37, new FishSpecies {
                ID = 37,
                DisplayName = "Mirecoil",
                LoreDescription = "A serpentine creature lurking in the deepest bogs. Impossible to grip.",
                Rarity = FishRarity.Rare,
                AllowedBiomes = new List<string> { BIOME_SWAMP },
                RequiredLureMaterial = BAIT_TENTACLES,
                MinCastDistance = 0.4f, MaxCastDistance = 0.8f,
                MinWeight = 5.0f, MaxWeight = 25.0f,
                MinLength = 100f, MaxLength = 250f,
                MovementPattern = FishMovementPattern.Jitter,
                MovementSpeed = 1.4f, GravityWeight = 0.85f,
                BaseDifficulty = 1.5f, ExperienceYield = 62,
                PerfectCatchXPMultiplier = 1.75f
            }
        },
        {
            38, new FishSpecies {
                ID = 38,
                DisplayName = "Prismfin",
                LoreDescription = "A creature with crystalline fins that refract light into dazzling patterns.",
                Rarity = FishRarity.Rare,
                AllowedBiomes = new List<string> { BIOME_FROZEN, BIOME_CAVE },
                RequiredLureMaterial = BAIT_TENTACLES,
                MinCastDistance = 0.5f, MaxCastDistance = 0.9f,
                MinWeight = 1.0f, MaxWeight = 6.0f,
                MinLength = 25f, MaxLength = 55f,
                MovementPattern = FishMovementPattern.Floater,
                MovementSpeed = 1.1f, GravityWeight = 0.7f,
                BaseDifficulty = 1.45f, ExperienceYield = 58,
                PerfectCatchXPMultiplier = 1.75f
            }
        },
        {
            39, new FishSpecies {
                ID = 39,
                DisplayName = "Steelback",
                LoreDescription = "A heavily armored creature that can survive almost anything. Prized by collectors.",
                Rarity = FishRarity.Rare,
                AllowedBiomes = new List<string> { BIOME_RIVER },
                RequiredLureMaterial = BAIT_TENTACLES,
                MinCastDistance = 0.4f, MaxCastDistance = 0.8f,
                MinWeight = 5.0f, MaxWeight = 20.0f,
                MinLength = 40f, MaxLength = 90f,
                MovementPattern = FishMovementPattern.Sinker,
                MovementSpeed = 0.8f, GravityWeight = 1.7f,
                BaseDifficulty = 1.5f, ExperienceYield = 68,
                PerfectCatchXPMultiplier = 1.75f
            }
        },
        {
            40, new FishSpecies {
                ID = 40,
                DisplayName = "Illusionist",
                LoreDescription = "A creature that bends light around itself. Hard to see, harder to catch.",
                Rarity = FishRarity.Rare,
                AllowedBiomes = new List<string> { BIOME_OCEAN, BIOME_RIVER },
                RequiredLureMaterial = BAIT_TENTACLES,
                MinCastDistance = 0.6f, MaxCastDistance = 1.0f,
                MinWeight = 2.0f, MaxWeight = 10.0f,
                MinLength = 30f, MaxLength = 70f,
                MovementPattern = FishMovementPattern.Mixed,
                MovementSpeed = 1.5f, GravityWeight = 0.8f,
                BaseDifficulty = 1.65f, ExperienceYield = 85,
                PerfectCatchXPMultiplier = 1.75f
            }
        },
        {
            41, new FishSpecies {
                ID = 41,
                DisplayName = "Skullswimmer",
                LoreDescription = "A skeletal creature from dark waters. Prized by alchemists for its bones.",
                Rarity = FishRarity.Rare,
                AllowedBiomes = new List<string> { BIOME_CAVE, BIOME_SWAMP },
                RequiredLureMaterial = BAIT_TENTACLES,
                MinCastDistance = 0.3f, MaxCastDistance = 0.7f,
                MinWeight = 2.0f, MaxWeight = 12.0f,
                MinLength = 35f, MaxLength = 80f,
                MovementPattern = FishMovementPattern.Smooth,
                MovementSpeed = 1.0f, GravityWeight = 1.1f,
                BaseDifficulty = 1.4f, ExperienceYield = 52,
                PerfectCatchXPMultiplier = 1.75f
            }
        },
        {
            42, new FishSpecies {
                ID = 42,
                DisplayName = "Northlight",
                LoreDescription = "A creature whose scales dance with ethereal lights reminiscent of the northern sky.",
                Rarity = FishRarity.Rare,
                AllowedBiomes = new List<string> { BIOME_FROZEN },
                RequiredLureMaterial = BAIT_TENTACLES,
                MinCastDistance = 0.5f, MaxCastDistance = 0.9f,
                MinWeight = 4.0f, MaxWeight = 18.0f,
                MinLength = 50f, MaxLength = 110f,
                MovementPattern = FishMovementPattern.Dart,
                MovementSpeed = 1.35f, GravityWeight = 1.0f,
                BaseDifficulty = 1.55f, ExperienceYield = 72,
                PerfectCatchXPMultiplier = 1.75f
            }
        },
        {
            43, new FishSpecies {
                ID = 43,
                DisplayName = "Cosmoscale",
                LoreDescription = "A creature that seems to contain the cosmos within its body. Truly otherworldly.",
                Rarity = FishRarity.Legendary,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_FRUIT,
                AlternativeLureMaterials = new List<int> { BAIT_TENTACLES },
                MinCastDistance = 0.8f, MaxCastDistance = 1.0f,
                MinWeight = 3.0f, MaxWeight = 12.0f,
                MinLength = 35f, MaxLength = 75f,
                MovementPattern = FishMovementPattern.Floater,
                MovementSpeed = 1.4f, GravityWeight = 0.5f,
                BaseDifficulty = 1.85f, ExperienceYield = 160,
                PerfectCatchXPMultiplier = 2.0f
            }
        },
        {
            44, new FishSpecies {
                ID = 44,
                DisplayName = "Depthwyrm",
                LoreDescription = "A serpentine creature of immense size. Some believe it kin to dragons.",
                Rarity = FishRarity.Legendary,
                AllowedBiomes = new List<string> { BIOME_OCEAN, BIOME_CAVE },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 0.9f, MaxCastDistance = 1.0f,
                MinWeight = 30.0f, MaxWeight = 150.0f,
                MinLength = 300f, MaxLength = 800f,
                MovementPattern = FishMovementPattern.Mixed,
                MovementSpeed = 1.7f, GravityWeight = 1.2f,
                BaseDifficulty = 1.95f, ExperienceYield = 185,
                PerfectCatchXPMultiplier = 2.0f
            }
        },
        {
            45, new FishSpecies {
                ID = 45,
                DisplayName = "Infernokin",
                LoreDescription = "A creature with scales that burn eternally. Handle with extreme care.",
                Rarity = FishRarity.Legendary,
                AllowedBiomes = new List<string> { BIOME_CAVE },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 0.7f, MaxCastDistance = 1.0f,
                MinWeight = 10.0f, MaxWeight = 50.0f,
                MinLength = 80f, MaxLength = 180f,
                MovementPattern = FishMovementPattern.Dash,
                MovementSpeed = 1.8f, GravityWeight = 1.1f,
                BaseDifficulty = 1.9f, ExperienceYield = 170,
                PerfectCatchXPMultiplier = 2.0f
            }
        },
        {
            46, new FishSpecies {
                ID = 46,
                DisplayName = "Blightfin",
                LoreDescription = "A corrupted creature that taints the water around it. Valued by dark practitioners.",
                Rarity = FishRarity.Legendary,
                AllowedBiomes = new List<string> { BIOME_SWAMP },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 0.6f, MaxCastDistance = 0.9f,
                MinWeight = 5.0f, MaxWeight = 20.0f,
                MinLength = 40f, MaxLength = 90f,
                MovementPattern = FishMovementPattern.Jitter,
                MovementSpeed = 1.5f, GravityWeight = 1.0f,
                BaseDifficulty = 1.85f, ExperienceYield = 165,
                PerfectCatchXPMultiplier = 2.0f
            }
        },
        {
            47, new FishSpecies {
                ID = 47,
                DisplayName = "Celestine",
                LoreDescription = "A divine creature said to be blessed by the gods. Its beauty is unmatched.",
                Rarity = FishRarity.Legendary,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_FRUIT,
                AlternativeLureMaterials = new List<int> { BAIT_TENTACLES },
                MinCastDistance = 0.7f, MaxCastDistance = 1.0f,
                MinWeight = 1.0f, MaxWeight = 5.0f,
                MinLength = 20f, MaxLength = 45f,
                MovementPattern = FishMovementPattern.Floater,
                MovementSpeed = 1.3f, GravityWeight = 0.6f,
                BaseDifficulty = 1.75f, ExperienceYield = 145,
                PerfectCatchXPMultiplier = 2.0f
            }
        },
        {
            48, new FishSpecies {
                ID = 48,
                DisplayName = "Oceanlord",
                LoreDescription = "The undisputed king of the deep. Landing one is a badge of honor.",
                Rarity = FishRarity.Legendary,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 0.9f, MaxCastDistance = 1.0f,
                MinWeight = 100.0f, MaxWeight = 500.0f,
                MinLength = 250f, MaxLength = 600f,
                MovementPattern = FishMovementPattern.Dash,
                MovementSpeed = 2.0f, GravityWeight = 1.3f,
                BaseDifficulty = 2.0f, ExperienceYield = 200,
                PerfectCatchXPMultiplier = 2.0f
            }
        },
        {
            49, new FishSpecies {
                ID = 49,
                DisplayName = "Spiritfin",
                LoreDescription = "A translucent being that exists between worlds. Touching it feels... strange.",
                Rarity = FishRarity.Legendary,
                AllowedBiomes = new List<string> { BIOME_CAVE, BIOME_SWAMP },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 0.8f, MaxCastDistance = 1.0f,
                MinWeight = 0.5f, MaxWeight = 3.0f,
                MinLength = 15f, MaxLength = 40f,
                MovementPattern = FishMovementPattern.Floater,
                MovementSpeed = 1.6f, GravityWeight = 0.3f,
                BaseDifficulty = 1.8f, ExperienceYield = 155,
                PerfectCatchXPMultiplier = 2.0f
            }
        },
        {
            50, new FishSpecies {
                ID = 50,
                DisplayName = "Frostmonarch",
                LoreDescription = "An enormous creature encased in ever-present ice. Ancient beyond measure.",
                Rarity = FishRarity.Legendary,
                AllowedBiomes = new List<string> { BIOME_FROZEN },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 0.8f, MaxCastDistance = 1.0f,
                MinWeight = 50.0f, MaxWeight = 200.0f,
                MinLength = 150f, MaxLength = 350f,
                MovementPattern = FishMovementPattern.Sinker,
                MovementSpeed = 1.2f, GravityWeight = 1.8f,
                BaseDifficulty = 1.95f, ExperienceYield = 190,
                PerfectCatchXPMultiplier = 2.0f
            }
        },
        
        // ========== MYTHIC TIER FISH (8 new) ==========
        {
            153, new FishSpecies {
                ID = 153,
                DisplayName = "Worldcoil",
                LoreDescription = "A creature of legend said to encircle the world. Catching even a fragment is miraculous.",
                Rarity = FishRarity.Mythic,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 1.0f, MaxCastDistance = 1.0f,
                MinWeight = 1000.0f, MaxWeight = 10000.0f,
                MinLength = 5000f, MaxLength = 20000f,
                MovementPattern = FishMovementPattern.Mixed,
                MovementSpeed = 2.3f, GravityWeight = 2.2f,
                BaseDifficulty = 2.6f, ExperienceYield = 600,
                PerfectCatchXPMultiplier = 2.5f
            }
        },
        {
            154, new FishSpecies {
                ID = 154,
                DisplayName = "Ashborn",
                LoreDescription = "A creature reborn from flames. It dies and resurrects endlessly in the catch.",
                Rarity = FishRarity.Mythic,
                AllowedBiomes = new List<string> { BIOME_CAVE },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 1.0f, MaxCastDistance = 1.0f,
                MinWeight = 10.0f, MaxWeight = 50.0f,
                MinLength = 60f, MaxLength = 140f,
                MovementPattern = FishMovementPattern.Dash,
                MovementSpeed = 2.4f, GravityWeight = 0.8f,
                BaseDifficulty = 2.4f, ExperienceYield = 450,
                PerfectCatchXPMultiplier = 2.5f
            }
        },
        {
            155, new FishSpecies {
                ID = 155,
                DisplayName = "Voidcaller",
                LoreDescription = "A creature from the space between dimensions. Its light hypnotizes the unwary.",
                Rarity = FishRarity.Mythic,
                AllowedBiomes = new List<string> { BIOME_CAVE },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 1.0f, MaxCastDistance = 1.0f,
                MinWeight = 20.0f, MaxWeight = 100.0f,
                MinLength = 80f, MaxLength = 200f,
                MovementPattern = FishMovementPattern.Jitter,
                MovementSpeed = 2.0f, GravityWeight = 1.5f,
                BaseDifficulty = 2.35f, ExperienceYield = 420,
                PerfectCatchXPMultiplier = 2.5f
            }
        },
        {
            156, new FishSpecies {
                ID = 156,
                DisplayName = "Stormharbinger",
                LoreDescription = "A massive creature that brings storms wherever it surfaces. Never forgotten.",
                Rarity = FishRarity.Mythic,
                AllowedBiomes = new List<string> { BIOME_OCEAN },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 1.0f, MaxCastDistance = 1.0f,
                MinWeight = 2000.0f, MaxWeight = 15000.0f,
                MinLength = 3000f, MaxLength = 10000f,
                MovementPattern = FishMovementPattern.Sinker,
                MovementSpeed = 1.8f, GravityWeight = 2.5f,
                BaseDifficulty = 2.5f, ExperienceYield = 550,
                PerfectCatchXPMultiplier = 2.5f
            }
        },
        {
            157, new FishSpecies {
                ID = 157,
                DisplayName = "Dreamweaver",
                LoreDescription = "A creature that exists only in dreams. Or does it?",
                Rarity = FishRarity.Mythic,
                AllowedBiomes = new List<string> { BIOME_RIVER, BIOME_SWAMP },
                RequiredLureMaterial = BAIT_FRUIT,
                ActiveTimeStartUTC = 0, // Midnight UTC
                ActiveTimeEndUTC = 6,   // 6 AM UTC
                MinCastDistance = 1.0f, MaxCastDistance = 1.0f,
                MinWeight = 1.0f, MaxWeight = 8.0f,
                MinLength = 25f, MaxLength = 60f,
                MovementPattern = FishMovementPattern.Floater,
                MovementSpeed = 2.1f, GravityWeight = 0.2f,
                BaseDifficulty = 2.25f, ExperienceYield = 380,
                PerfectCatchXPMultiplier = 2.5f
            }
        },
        {
            158, new FishSpecies {
                ID = 158,
                DisplayName = "Icebound Terror",
                LoreDescription = "A tentacled horror from beneath the ice. Its touch freezes anything instantly.",
                Rarity = FishRarity.Mythic,
                AllowedBiomes = new List<string> { BIOME_FROZEN },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 1.0f, MaxCastDistance = 1.0f,
                MinWeight = 200.0f, MaxWeight = 1500.0f,
                MinLength = 400f, MaxLength = 1200f,
                MovementPattern = FishMovementPattern.Mixed,
                MovementSpeed = 2.2f, GravityWeight = 1.7f,
                BaseDifficulty = 2.45f, ExperienceYield = 480,
                PerfectCatchXPMultiplier = 2.5f
            }
        },
        {
            159, new FishSpecies {
                ID = 159,
                DisplayName = "The Primordial",
                LoreDescription = "The first. The last. It has existed since water touched the world.",
                Rarity = FishRarity.Mythic,
                AllowedBiomes = new List<string> { BIOME_ANY },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 1.0f, MaxCastDistance = 1.0f,
                MinWeight = 50.0f, MaxWeight = 500.0f,
                MinLength = 100f, MaxLength = 400f,
                MovementPattern = FishMovementPattern.Smooth,
                MovementSpeed = 1.9f, GravityWeight = 1.0f,
                BaseDifficulty = 2.55f, ExperienceYield = 700,
                PerfectCatchXPMultiplier = 3.0f
            }
        },
        {
            160, new FishSpecies {
                ID = 160,
                DisplayName = "Swamp Matriarch",
                LoreDescription = "An ancient ruler of the marshes. All swamp creatures bow before her.",
                Rarity = FishRarity.Mythic,
                AllowedBiomes = new List<string> { BIOME_SWAMP },
                RequiredLureMaterial = BAIT_FRUIT,
                MinCastDistance = 1.0f, MaxCastDistance = 1.0f,
                MinWeight = 150.0f, MaxWeight = 800.0f,
                MinLength = 250f, MaxLength = 600f,
                MovementPattern = FishMovementPattern.Sinker,
                MovementSpeed = 1.6f, GravityWeight = 2.0f,
                BaseDifficulty = 2.4f, ExperienceYield = 440,
                PerfectCatchXPMultiplier = 2.5f
            }
        }
    };
    
    #endregion
    
    #region Helper Methods
    
    /// <summary>
    /// Get fish species by ID. Returns null if not found.
    /// </summary>
    public static FishSpecies GetFishSpecies(int speciesID)
    {
        // TryGetValue avoids the KeyNotFoundException that the indexer would throw. IDs outside
        // the table, such as 0 or 51–149, return null, so callers must check the result. The
        // object returned is the instance stored in AllFishSpecies, so changing its properties
        // changes the table for every caller. A duplicate key anywhere in the table's initializer
        // throws while the class initializes, surfacing as a TypeInitializationException.
        return AllFishSpecies.TryGetValue(speciesID, out var species) ? species : null;
    }
    
    /// <summary>
    /// Get list of fish species by rarity tier.
    /// </summary>
    public static List<FishSpecies> GetFishByRarity(FishRarity rarity)
    {
        // A new list is built on every call, so callers may add or remove items without touching
        // the table; the species inside are still the shared instances.
        var result = new List<FishSpecies>();
        // A full scan over all 61 entries. Results follow the dictionary's enumeration order,
        // which Dictionary does not promise to match ID order or insertion order.
        foreach (var species in AllFishSpecies.Values)
        {
            // An exact enum comparison. A rarity that no species has produces an empty list, not
            // null.
            if (species.Rarity == rarity)
                result.Add(species);
        }
        return result;
    }
    
    /// <summary>
    /// Check if a lure ID is valid
    /// </summary>
    public static bool IsValidLure(int lureId)
    {
        // A linear scan over ValidLures, so the answer depends on what that array holds rather
        // than on the four constants themselves; with four entries the scan is short.
        foreach (int lure in ValidLures)
        {
            if (lure == lureId) return true;
        }
        return false;
    }
    
    /// <summary>
    /// Check if a bait material ID is valid
    /// </summary>
    public static bool IsValidBait(int materialID)
    {
        // Accepts eight values: the four bait constants, checked directly, plus any lure ID
        // through IsValidLure. Both legacy bait IDs and lure IDs therefore pass, which matches the
        // conversion methods accepting either kind.
        return materialID == BAIT_WORM || materialID == BAIT_SEAWEED || materialID == BAIT_TENTACLES || materialID == BAIT_FRUIT || IsValidLure(materialID);
    }
    
    /// <summary>
    /// Convert legacy bait ID to new lure ID for backward compatibility.
    /// </summary>
    public static int LegacyBaitToLureId(int baitMaterialId)
    {
        // Maps each bait to the lure of the same tier. Any other value, including the lure IDs 1–4
        // themselves, is returned unchanged. Because the two ID sets do not overlap, converting an
        // already converted ID does nothing: 27 becomes 3, then 3 stays 3.
        switch (baitMaterialId)
        {
            case BAIT_WORM: return LURE_COPPER;
            case BAIT_SEAWEED: return LURE_SILVER;
            // 27 maps to 3: tentacles are the third lure tier even though their bait number is
            // lower than seaweed's.
            case BAIT_TENTACLES: return LURE_ENCHANTED;
            case BAIT_FRUIT: return LURE_CELESTIAL;
            // Unknown IDs also pass through, so the result is not guaranteed to be a valid lure;
            // GetLureName turns such values into "Unknown Hook".
            default: return baitMaterialId;
        }
    }
    
    /// <summary>
    /// Get the required hook/lure name based on fish's material requirement.
    /// </summary>
    public static string GetRequiredHookName(int requiredLureMaterial)
    {
        // Species store bait IDs in RequiredLureMaterial, so converting first lets the lure-name
        // switch handle them. Passing a lure ID also works, because lure IDs pass through
        // unchanged. Example: BAIT_TENTACLES (27) becomes LURE_ENCHANTED (3), which is named
        // "Platinum Hook".
        int lureId = LegacyBaitToLureId(requiredLureMaterial);
        return GetLureName(lureId);
    }
    
    /// <summary>
    /// Convert new lure ID to legacy bait ID for material requirements.
    /// </summary>
    public static int LureToLegacyBaitId(int lureId)
    {
        // The inverse of LegacyBaitToLureId. Bait IDs and unknown values are returned as given,
        // which is why GetFishForLure accepts either a lure ID or a bait ID.
        switch (lureId)
        {
            case LURE_COPPER: return BAIT_WORM;
            case LURE_SILVER: return BAIT_SEAWEED;
            case LURE_ENCHANTED: return BAIT_TENTACLES;
            case LURE_CELESTIAL: return BAIT_FRUIT;
            default: return lureId;
        }
    }
    
    /// <summary>
    /// Get fish species that are catchable with a specific lure.
    /// </summary>
    public static List<FishSpecies> GetFishForLure(int lureId)
    {
        // Converting to the bait ID is needed because species requirements are stored as bait IDs;
        // without it, a lure ID such as 2 would match no species at all.
        int legacyBait = LureToLegacyBaitId(lureId);
        return GetFishForBait(legacyBait);
    }
    
    /// <summary>
    /// Get fish species that are catchable with a specific bait.
    /// </summary>
    public static List<FishSpecies> GetFishForBait(int baitMaterialID)
    {
        // Returns a fresh list. Each species is added at most once, because the alternative check
        // sits in an else branch, even if its alternatives also list the required material.
        var result = new List<FishSpecies>();
        foreach (var species in AllFishSpecies.Values)
        {
            // In the table, each species' required material follows its rarity tier: worm for
            // Common, seaweed for Uncommon, tentacles for Rare, and fruit for both Legendary and
            // Mythic. The required-material match alone therefore returns one tier, or two tiers
            // for fruit.
            if (species.RequiredLureMaterial == baitMaterialID)
            {
                result.Add(species);
            }
            else if (species.AlternativeLureMaterials != null && species.AlternativeLureMaterials.Contains(baitMaterialID))
            {
                // Alternative materials let a species appear under a lower-tier bait as well. Worm
                // also returns Snapjaw, Tendrilsnake and Chillspawn; seaweed adds Rivercrest and
                // Stormscale; tentacles adds Fortunescale, Cosmoscale and Celestine. The null
                // check lets a species without an alternatives list be skipped instead of
                // throwing.
                result.Add(species);
            }
        }
        return result;
    }
    
    /// <summary>
    /// Get total number of fish species in the database.
    /// </summary>
    public static int GetTotalFishSpeciesCount()
    {
        // Counts the entries, 61 with the table as written. IDs run 1–50 and 150–160, so the count
        // is not the highest ID and cannot be used as a loop bound over IDs.
        return AllFishSpecies.Count;
    }
    
    /// <summary>
    /// Get lure-specific rarity hint (new system)
    /// </summary>
    public static string GetLureRarityHint(int lureId)
    {
        // Lure IDs get fixed tier text here. Any other value goes to GetBaitRarityHint, so a
        // legacy bait ID yields the same text as its matching lure, and anything else yields an
        // empty string.
        switch (lureId)
        {
            case LURE_COPPER: return "Attracts Common fish";
            case LURE_SILVER: return "Attracts Uncommon fish";
            case LURE_ENCHANTED: return "Attracts Rare fish";
            case LURE_CELESTIAL: return "Attracts Legendary fish";
            default: return GetBaitRarityHint(lureId); // Fallback for legacy
        }
    }

    /// <summary>
    /// Get the display name of a lure by ID.
    /// </summary>
    public static string GetLureName(int lureId)
    {
        // Display names come only from this switch and do not follow the constant names:
        // LURE_COPPER shows as "Iron Hook" and LURE_CELESTIAL as "Golden Hook". Bait IDs are not
        // converted here and fall to the default, so callers holding a bait ID go through
        // GetRequiredHookName instead.
        switch (lureId)
        {
            case LURE_COPPER: return "Iron Hook";
            case LURE_SILVER: return "Silver Hook";
            case LURE_ENCHANTED: return "Platinum Hook";
            case LURE_CELESTIAL: return "Golden Hook";
            default: return "Unknown Hook";
        }
    }

    /// <summary>
    /// Get legacy bait-specific rarity hint
    /// </summary>
    public static string GetBaitRarityHint(int baitMaterialID)
    {
        // Takes bait IDs only; lure IDs 1–4 hit the default case. This is why GetLureRarityHint
        // handles lure IDs itself before delegating here.
        switch (baitMaterialID)
        {
            case BAIT_WORM: return "Attracts Common fish";
            case BAIT_SEAWEED: return "Attracts Uncommon fish";
            case BAIT_TENTACLES: return "Attracts Rare fish";
            case BAIT_FRUIT: return "Attracts Legendary fish";
            default: return "";
        }
    }
    #endregion
}
