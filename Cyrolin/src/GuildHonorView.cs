/*
 * Turns the server's JSON for the guild honor tab into a view object: JsonUtility fills private
 * DTOs, and FromJson copies them into the public nested types. Along the way, integer flags become
 * booleans, timestamp strings become UTC DateTimes through ParseUtc, and leaderboard arrays become
 * lists through MapRows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// Plain read model for the guild honor tab, parsed from JSON through
// serializable DTOs with JsonUtility.
public sealed class GuildHonorView
{
    /// <summary>
    /// Field names mirror the JSON keys exactly because JsonUtility matches by name; keys absent
    /// from the JSON leave these fields at 0 or null.
    /// </summary>
    [Serializable]
    class HonorTabDto
    {
        public int tokenPending; public string nextTickUtc;
        public int receivedLifetime; public int givenLifetime; public int receivedThisWeek;
        public int guildHonorsThisWeek;
        public RowDto[] weeklyTopRecipients; public RowDto[] weeklyTopGivers;
        public RowDto[] monthlyTopRecipients;
        public string serverTimeUtc; public int nudgeMuted;
    }
    [Serializable]
    class RowDto { public int rank; public string nickname; public int count; }

    /// <summary>
    /// ready is derived from tokenPending, and nextTickUtc stays default(DateTime) when the JSON
    /// carried no timestamp.
    /// </summary>
    public sealed class TokenState { public bool ready; public DateTime nextTickUtc; }
    public sealed class PersonalStats
    { public int receivedLifetime; public int givenLifetime; public int receivedThisWeek; }
    public sealed class LeaderboardRow { public int rank; public string nickname; public int count; }

    public TokenState token;
    public PersonalStats personal;
    public int guildHonorsThisWeek;
    public List<LeaderboardRow> weeklyTopRecipients, weeklyTopGivers, monthlyTopRecipients;
    public DateTime serverTimeUtc;
    public bool nudgeMuted;

    /// <summary>
    /// Flags count as true only when exactly 1, so 0, 2 or a missing key all give false.
    /// </summary>
    public static GuildHonorView FromJson(string json)
    {
        HonorTabDto d = JsonUtility.FromJson<HonorTabDto>(json);
        // A null DTO yields null rather than an empty view, so callers must check the result.
        if (d == null) return null;
        return new GuildHonorView
        {
            token = new TokenState { ready = d.tokenPending == 1, nextTickUtc = ParseUtc(d.nextTickUtc) },
            personal = new PersonalStats { receivedLifetime = d.receivedLifetime,
                givenLifetime = d.givenLifetime, receivedThisWeek = d.receivedThisWeek },
            guildHonorsThisWeek = d.guildHonorsThisWeek,
            serverTimeUtc = ParseUtc(d.serverTimeUtc),
            nudgeMuted = d.nudgeMuted == 1,
            weeklyTopRecipients = MapRows(d.weeklyTopRecipients),
            weeklyTopGivers = MapRows(d.weeklyTopGivers),
            monthlyTopRecipients = MapRows(d.monthlyTopRecipients),
        };
    }

    // Timestamps without a zone are taken as UTC and the result is UTC.
    // Empty -> default(DateTime).
    static DateTime ParseUtc(string s)
    {
        if (string.IsNullOrEmpty(s)) return default(DateTime);
        // AdjustToUniversal converts an explicit offset, e.g. 10:00+02:00 becomes 08:00 with Kind
        // Utc; text Parse cannot read throws FormatException out of FromJson.
        return DateTime.Parse(s, CultureInfo.InvariantCulture,
                              DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }

    static List<LeaderboardRow> MapRows(RowDto[] dtos)
    {
        List<LeaderboardRow> list = new List<LeaderboardRow>();
        // A missing array becomes an empty list, so the view's three lists are never null after
        // FromJson.
        if (dtos == null) return list;
        foreach (RowDto r in dtos)
            list.Add(new LeaderboardRow { rank = r.rank, nickname = r.nickname ?? string.Empty, count = r.count });
        return list;
    }
}
