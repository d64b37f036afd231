/*
 * Maps a base stat to the aggregate stats it feeds, such as both kill stats feeding TotalPvpKills.
 * Unmapped stats get an empty array. IsComputedStat recognises only TotalPvpKills and
 * TotalPotionsUsed.
 */
using System;
using System.Collections.Generic;

public static class StatTypeExtensions
{
    static readonly Dictionary<StatType, StatType[]> ComputedStatMap = new()
    {
        { StatType.ArenaKills, new[] { StatType.TotalPvpKills } },
        { StatType.OpenPvpKills, new[] { StatType.TotalPvpKills } },
        { StatType.HpPotionsUsed, new[] { StatType.TotalPotionsUsed } },
        { StatType.MpPotionsUsed, new[] { StatType.TotalPotionsUsed } },
        { StatType.MonstersKilled, new[] { StatType.MobsKilled } },
        { StatType.QuestsCompleted, new[] { StatType.QuestsDone } }
    };

    public static StatType[] GetComputedStats(this StatType stat)
    {
        // Returns the map's own array instance, so a caller modifying it changes the shared map.
        return ComputedStatMap.TryGetValue(stat, out var values)
            ? values
            : Array.Empty<StatType>();
    }

    public static bool IsComputedStat(this StatType stat)
    {
        return stat == StatType.TotalPvpKills ||
               stat == StatType.TotalPotionsUsed;
    }
}
