/*
 * Serializable reply shapes for daily-login server calls. Each has a success flag and an error
 * string. The single-record reply holds its payload as a raw string.
 */
using System;

// =============================================================================
// SERVER RESPONSE MODELS
// =============================================================================

[Serializable]
public class DailyLoginDataResponse
{
    public bool success;
    public string data;
    public string error;
}

[Serializable]
public class DailyLoginAllSeasonsResponse
{
    public bool success;
    public DailyLoginSeasonRecord[] seasons;
    public string error;
}

[Serializable]
public class DailyLoginSeasonRecord
{
    /// <summary>
    /// One entry per season, with that season's streak-day and week totals.
    /// </summary>
    public int season;
    public int totalStreakDays;
    public int totalWeeksCompleted;
}
