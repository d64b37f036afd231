/*
 * Maps quest ids 1501–1520 to ladder rungs and their kill targets, and places ladder steps into
 * five leagues with per-league title and chest ids. It also converts dates into a yyyyww ISO-week
 * stamp and turns a stamp into a localized week-range label.
 */
using System;
using System.Globalization;

public static class QuestLadder
{
    public const int RUNGS = 20;

    public const int FIRST_QUEST_ID = 1501;

    public const int KILLS_PER_RUNG = 200;

    public const int LEAGUES = 5;

    public const int FIRST_WINNER_TITLE_ID = 165;

    public const int FIRST_WINNER_CHEST_ID = 2240;

    public const int PVP_VICTIM_MAX_LEVEL_GAP = 20;

    public static readonly string[] LEAGUE_KEYS = { "bronze", "silver", "gold", "platinum", "diamond" };

    public static int QuestId(int rung)
    {
        return 1500 + rung;
    }

    /// <summary>
    /// This is the inverse of QuestId for rungs 1–20; any id outside 1501–1520 gives 0.
    /// </summary>
    public static int RungOf(int questId)
    {
        if (questId <= 1500 || questId > 1520) return 0;
        return questId - 1500;
    }

    public static int KillsForRung(int rung)
    {
        return KILLS_PER_RUNG * rung;
    }

    /// <summary>
    /// Each league spans ten steps: steps 1–10 give 0, step 25 gives 2, and step 41 and above give
    /// 4. Step 0 or below clamps to 0.
    /// </summary>
    public static int LeagueOf(int step)
    {
        return Math.Max(0, Math.Min(LEAGUES - 1, (step - 1) / 10));
    }

    public static int WinnerTitleId(int league)
    {
        return FIRST_WINNER_TITLE_ID + league;
    }

    public static int WinnerChestId(int league)
    {
        return FIRST_WINNER_CHEST_ID + league;
    }

    public static int IsoWeekStamp(DateTime utc)
    {
        // ISO 8601 week of year: weeks start Monday, week 1 holds Jan 4th, and the year key is the
        // week's Thursday's year
        int isoDay = ((int)utc.DayOfWeek + 6) % 7; // Mon=0 .. Sun=6

        DateTime thursday = utc.Date.AddDays(3 - isoDay);
        int week = (thursday.DayOfYear - 1) / 7 + 1;
        // Example: Friday 1 Jan 2021 moves to Thursday 31 Dec 2020, which is day 366, so the week
        // is 53 and the stamp is 202053.
        return thursday.Year * 100 + week;
    }

    public static string FormatWeekRange(string stamp, string language)
    {
        if (!int.TryParse(stamp, NumberStyles.None, CultureInfo.InvariantCulture, out int key)) return "";

        int isoYear = key / 100;
        int week = key % 100;
        if (isoYear < 1 || isoYear > 9999 || week < 1 || week > 53) return "";

        // ISO week 1 holds Jan 4th, Monday-based; the last week's Sunday must not overflow
        // DateTime.MaxValue
        DateTime jan4 = new DateTime(isoYear, 1, 4);
        DateTime week1Monday = jan4.AddDays(-(((int)jan4.DayOfWeek + 6) % 7));
        int offsetDays = (week - 1) * 7;
        if (offsetDays + 6 > (DateTime.MaxValue.Date - week1Monday).Days) return "";

        DateTime monday = week1Monday.AddDays(offsetDays);
        // Rejects week 53 in a year that has only 52 weeks, because that Monday's Thursday falls
        // in the next year.
        if (monday.AddDays(3).Year != isoYear) return "";

        DateTime sunday = monday.AddDays(6);
        CultureInfo culture = CultureInfo.GetCultureInfo(language == "PortugueseBR" ? "pt-BR" : language == "Spanish" ? "es-ES" : "en-US");

        // The Monday shows its year or month only where they differ from the Sunday, giving "28
        // Dec 2020–3 Jan 2021" or "4–10 Jan 2021". "%d" makes a lone d a custom day format.
        string mondayPart = monday.Year != sunday.Year ? "d MMM yyyy" : monday.Month != sunday.Month ? "d MMM" : "%d";
        return monday.ToString(mondayPart, culture) + "–" + sunday.ToString("d MMM yyyy", culture);
    }
}
