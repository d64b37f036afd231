using System;
using System.Collections.Generic;

// Pure fishing-profession rules. No Unity API.
//
// Flag-gated via `fishing_levels_v1`.
public static class FishingSkillRules
{
    public const string FLAG = "fishing_levels_v1";
    /// <summary>
    /// Read at call time: while false, no legacy save is converted and skill XP never grows.
    /// </summary>
    public static bool On;

    public const int DEFAULT_XP_MULTIPLIER = 10;
    public const int DEFAULT_MIN_CAST_SECONDS = 10;

    public const float CAST_FLOOR_MARGIN_SECONDS = 0.5f;

    public const float TREASURE_CHANCE = 0.06f;
    public const float CATCH_BONUS_PER_LEVEL = 0.01f;

    // AFK catches cannot push fishing above 50.
    public const int AFK_XP_LEVEL_CAP = 50;
    // Legacy levels transfer as level * 4; the bar shows skill level / 4.
    public const int TRANSFER_LEVEL_FACTOR = 4;
    public const int CONVERSION_VERSION = 1;
    public const int STAFF_REPORT_EVERY = 5;
    // Fishing minigame minimum client build, compared numerically.
    public const int MIN_CLIENT_BUILD = 400291;

    /// <summary>
    /// Mutable at runtime. CatchXp reads it on every call, so a change applies to the next catch.
    /// </summary>
    public static int XpMultiplier = DEFAULT_XP_MULTIPLIER;
    public static int MinCastSeconds = DEFAULT_MIN_CAST_SECONDS;

    // Fishing level needed per species id; unknown species need 100.
    public static readonly Dictionary<int, int> NeededLevels =
        new Dictionary<int, int>
        {
            { 1, 3 }, { 2, 8 }, { 3, 11 }, { 4, 22 }, { 5, 24 },
            { 6, 26 }, { 7, 29 }, { 8, 42 }, { 9, 46 }, { 10, 54 },
            { 11, 64 }, { 12, 65 }, { 13, 82 }, { 14, 77 }, { 15, 13 },
            { 16, 1 }, { 17, 4 }, { 18, 6 }, { 19, 16 }, { 20, 9 },
            { 21, 14 }, { 22, 18 }, { 23, 19 }, { 24, 21 }, { 25, 32 },
            { 26, 31 }, { 27, 37 }, { 28, 39 }, { 29, 27 }, { 30, 41 },
            { 31, 36 }, { 32, 34 }, { 33, 57 }, { 34, 51 }, { 35, 62 },
            { 36, 59 }, { 37, 55 }, { 38, 52 }, { 39, 44 }, { 40, 47 },
            { 41, 49 }, { 42, 60 }, { 43, 72 }, { 44, 79 }, { 45, 75 },
            { 46, 74 }, { 47, 69 }, { 48, 84 }, { 49, 70 }, { 50, 80 },
            { 150, 97 }, { 151, 67 }, { 152, 88 }, { 153, 100 }, { 154, 93 },
            { 155, 90 }, { 156, 98 }, { 157, 85 }, { 158, 95 }, { 159, 87 },
            { 160, 92 }
        };

    public static int NeededLevel(int speciesId)
    {
        int level;
        return NeededLevels.TryGetValue(speciesId, out level) ? level : 100;
    }

    /// <summary>
    /// Zero at or below the needed level. E.g. level 30 on species 1 (needs 3) gives 27 * 0.01 =
    /// 0.27.
    /// </summary>
    public static float CatchBonus(int level, int speciesId)
    {
        return Math.Max(0, level - NeededLevel(speciesId)) * CATCH_BONUS_PER_LEVEL;
    }

    // Total skill XP a player who earned `savedLevel`/`xpInLevel` over the old
    // 25-level table keeps on the 100-level table.
    //
    // The conversion preserves *progress through the current level*, not raw XP,
    // because the two tables have different scales.
    public static long ConvertLegacy(int savedLevel, int xpInLevel, int totalXp, bool fishedBefore)
    {
        // A save that never fished converts to 0 rather than to the XP of a converted level 1.
        if (savedLevel <= 1 && xpInLevel <= 0 && totalXp <= 0 && !fishedBefore)
        {
            return 0;
        }
        const int legacyMax = 25;
        int level = Math.Max(1, Math.Min(legacyMax, savedLevel));

        // A total XP that implies a higher level than the saved one wins, and the
        // remainder is then taken from the total.
        int recoverLevel = FishingConfig.GetLevelFromTotalXP(Math.Max(0, totalXp));
        long remainder = xpInLevel;
        if (recoverLevel > level)
        {
            level = recoverLevel;
            remainder = (long)totalXp - FishingConfig.GetTotalXPForLevel(level);
        }

        int targetLevel = Math.Min(
            100, level * TRANSFER_LEVEL_FACTOR);
        long keptTotal = ProfessionRules.TotalXpForLevel(targetLevel);
        // At the legacy cap, or once the target reaches 100, partial progress is dropped and the
        // player lands exactly on the level.
        if (level >= legacyMax || targetLevel >= 100)
        {
            return keptTotal;
        }

        long required = FishingConfig.GetXPRequiredForLevel(level + 1);
        // Clamped to required - 1 so the carried share can never complete the next level; a
        // negative remainder becomes 0. E.g. legacy level 10 with half its 10→11 XP maps to level
        // 40 plus half the 40→41 gap.
        remainder = Math.Max(0, Math.Min(required - 1, remainder));
        long newRequired = ProfessionRules.TotalXpForLevel(targetLevel + 1) - keptTotal;
        // Floor, so no level is ever created by rounding up.
        return keptTotal + remainder * newRequired / required;
    }

    // Base * multiplier, halved when the catch was AFK.
    public static long CatchXp(int baseXp, bool afk)
    {
        long gross = (long)Math.Max(0, baseXp) * XpMultiplier;
        // Negative base XP gives 0. With the default multiplier 10, baseXp 7 gives 70, or 35 when
        // AFK; an odd gross floors.
        return afk ? (long)Math.Floor(gross * 0.5) : gross;
    }

    // Total XP after one catch, where `currentXp` is the cumulative skill XP.
    //
    // Gains stop at the XP of the skill cap for `highestTier`, and for AFK
    // catches also at AFK_XP_LEVEL_CAP.
    public static long XpAfterCatch(long currentXp, int baseXp, bool afk, int highestTier)
    {
        int cap = ProfessionRules.SkillCap(highestTier);
        if (afk)
        {
            cap = Math.Min(cap, AFK_XP_LEVEL_CAP);
        }
        long capTotal = ProfessionRules.TotalXpForLevel(cap);
        // XP already at or past the cap is returned as is, never cut back.
        if (currentXp >= capTotal)
        {
            return currentXp;
        }
        // A catch cannot overshoot the cap even if the gain is larger than the gap left in it.
        return Math.Min(capTotal, currentXp + CatchXp(baseXp, afk));
    }

    // With the new rules the floor is at least MinCastSeconds.
    public static float CastFloor(bool newRules, float oldFloor)
    {
        return newRules ? Math.Max(oldFloor, (float)MinCastSeconds) : oldFloor;
    }

    public static bool BuildSupports(string build)
    {
        if (string.IsNullOrEmpty(build))
        {
            return false;
        }
        int value;
        // Only a plain digit string is compared. A build that doesn't parse this way, such as one
        // with letters, a sign or too many digits, is accepted.
        return !int.TryParse(build, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out value)
            || value >= MIN_CLIENT_BUILD;
    }

    // The /4 bar, clamped to at least 1.
    public static int BarLevel(int level)
    {
        // E.g. level 100 shows 25, 8 shows 2, and 0 to 7 show 1.
        return Math.Max(1, level / TRANSFER_LEVEL_FACTOR);
    }
}
