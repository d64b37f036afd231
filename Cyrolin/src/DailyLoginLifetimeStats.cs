using System;
using System.Collections.Generic;

/// <summary>
/// Cumulative DailyLogin stats that survive a character wipe.
/// </summary>
[Serializable]
public class DailyLoginLifetimeStats
{
    // Streak days earned per season.
    public Dictionary<int, int> streakDaysBySeason;

    public int totalWeeksCompletedAllTime;

    public DailyLoginLifetimeStats()
    {
        // Keyed by season number. A season with no streak days yet has no entry at all, so reads
        // must handle a missing key.
        streakDaysBySeason = new Dictionary<int, int>();
        totalWeeksCompletedAllTime = 0;
    }
}
