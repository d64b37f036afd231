/*
 * Holds one skin's catalog row and works out, for a given UTC time and a list of limited-time sale
 * windows, whether it can be bought now, what label to show, why it cannot be bought, and how long
 * a sale has left. IsCurrentlyPurchasable is the shared gate: GetAvailabilityLabel and
 * GetUnavailableReason both call it, and its seasonal branch defers to IsInSeasonalWindow.
 * Seasonal bounds are month/day pairs applied to the year of the passed time, so they repeat every
 * year. Limited-time windows live in separate SkinLimitedTimeEntry rows matched by skinId, and one
 * skin may have several.
 */
using System;
using System.Collections.Generic;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public class SkinBookData
{
    public int itemId;
    public string displayName;
    public SkinRarity rarity;
    public SkinBookClass playerClass;
    public SkinType skinType;
    public SkinAvailability availability;

    public int price;
    public int exchangeValue;

    // Seasonal window (UTC, month+day boundaries)
    public int seasonStartMonth;
    public int seasonStartDay;
    public int seasonEndMonth;
    public int seasonEndDay;

    // Set grouping
    public string skinSetName;

    /// <summary>
    /// Base of the profession body skin ID range; each class value takes a block of 100 IDs above
    /// it.
    /// </summary>
    private const int FirstProfessionBodySkinId = 27181;

    /// <summary>
    /// Returns the item ID created by the running game for this profession/class pair.
    /// </summary>
    public static int ProfessionBodySkinId(
        ProfessionSkill skill,
        SkinBookClass playerClass)
    {
        // Values outside either enum throw before any ID is computed.
        if (!Enum.IsDefined(typeof(ProfessionSkill), skill) || !Enum.IsDefined(typeof(SkinBookClass), playerClass))
            throw new ArgumentOutOfRangeException();

        // Skill value 1 maps to offset 0. Example: class 2 with skill 3 gives 27181 + 200 + 2 =
        // 27383.
        return FirstProfessionBodySkinId + (int)playerClass * 100 + (int)skill - 1;
    }

    /// <summary>
    /// Season fields default to 0, and IsInSeasonalWindow treats any zero field as having no
    /// window.
    /// </summary>
    public SkinBookData(int itemId, string displayName, SkinRarity rarity, SkinBookClass playerClass, SkinType skinType,
                        SkinAvailability availability, int price = 365, int exchangeValue = 183,
                        int seasonStartMonth = 0, int seasonStartDay = 0,
                        int seasonEndMonth = 0, int seasonEndDay = 0,
                        string skinSetName = "")
    {
        this.itemId = itemId;
        this.displayName = displayName;
        this.rarity = rarity;
        this.playerClass = playerClass;
        this.skinType = skinType;
        this.availability = availability;
        this.price = price;
        this.exchangeValue = exchangeValue;
        this.seasonStartMonth = seasonStartMonth;
        this.seasonStartDay = seasonStartDay;
        this.seasonEndMonth = seasonEndMonth;
        this.seasonEndDay = seasonEndDay;
        this.skinSetName = skinSetName;
    }

    public bool IsCurrentlyPurchasable(DateTime utcNow, List<SkinLimitedTimeEntry> limitedTimeEntries)
    {
        switch (availability)
        {
            case SkinAvailability.Purchasable:
                return true;
            case SkinAvailability.Seasonal:
                return IsInSeasonalWindow(utcNow);
            case SkinAvailability.LimitedTime:
                // With no list, a LimitedTime skin is never purchasable.
                if (limitedTimeEntries == null) return false;
                for (int i = 0; i < limitedTimeEntries.Count; i++)
                {
                    var lt = limitedTimeEntries[i];
                    // Both ends of the window are inclusive, and the first matching row is enough.
                    if (lt.skinId == this.itemId && lt.startDate <= utcNow && utcNow <= lt.endDate)
                        return true;
                }
                return false;
            // Exclusive also reaches this default and returns false.
            case SkinAvailability.Hidden:
            default:
                return false;
        }
    }

    public bool IsInSeasonalWindow(DateTime utcNow)
    {
        // A zero or negative field in any of the four bounds turns the window off.
        if (seasonStartMonth <= 0 || seasonStartDay <= 0 || seasonEndMonth <= 0 || seasonEndDay <= 0)
            return false;

        // Months above 12 are rejected here, while days above a month's length are clamped below.
        if (seasonStartMonth > 12 || seasonEndMonth > 12)
            return false;

        int currentYear = utcNow.Year;
        // Clamping uses the current year, so a 30 February end becomes 28 in 2023 and 29 in 2024.
        int startDay = Math.Min(seasonStartDay, DateTime.DaysInMonth(currentYear, seasonStartMonth));
        int endDay = Math.Min(seasonEndDay, DateTime.DaysInMonth(currentYear, seasonEndMonth));

        // Dates are encoded as month*100+day, so 5 March becomes 305 and compares in calendar
        // order.
        int current = utcNow.Month * 100 + utcNow.Day;
        int start = seasonStartMonth * 100 + startDay;
        int end = seasonEndMonth * 100 + endDay;

        if (seasonStartMonth <= seasonEndMonth)
            return current >= start && current <= end;

        // Start month after end month means the season wraps past New Year: 1 December to 15
        // February gives start 1201 and end 215, so 10 January (110) passes the second test.
        return current >= start || current <= end;
    }

    public string GetAvailabilityLabel(DateTime utcNow, List<SkinLimitedTimeEntry> limitedTimeEntries)
    {
        switch (availability)
        {
            case SkinAvailability.Purchasable:
                return "Buy for " + price;

            case SkinAvailability.Seasonal:
                if (IsInSeasonalWindow(utcNow))
                    return "Buy for " + price;

                // Only the start month is shown, formatted with the current culture, and the start
                // day is ignored.
                string seasonHint = "Unknown";
                if (seasonStartMonth >= 1 && seasonStartMonth <= 12)
                    seasonHint = new DateTime(utcNow.Year, seasonStartMonth, 1).ToString("MMMM");

                return "Seasonal — Available in " + seasonHint;

            case SkinAvailability.LimitedTime:
                // Purchasability is re-checked against the same entry list, so label and buy state
                // agree.
                if (!IsCurrentlyPurchasable(utcNow, limitedTimeEntries))
                    return "Limited Edition — Currently unavailable";
                return "Buy for " + price;

            case SkinAvailability.Exclusive:
                return "Exclusive — Not for sale";

            case SkinAvailability.Hidden:
            default:
                return "";
        }
    }

    public string GetUnavailableReason(DateTime utcNow, List<SkinLimitedTimeEntry> limitedTimeEntries)
    {
        // Purchasable always passes this check, so it never reaches the switch below.
        if (IsCurrentlyPurchasable(utcNow, limitedTimeEntries))
            return string.Empty;

        switch (availability)
        {
            case SkinAvailability.Seasonal:
                return BuildSeasonalUnavailableReason(utcNow);

            case SkinAvailability.LimitedTime:
                return BuildLimitedTimeUnavailableReason(utcNow, limitedTimeEntries);

            case SkinAvailability.Exclusive:
                return "This skin is exclusive and can only be earned from rewards or special events.";

            case SkinAvailability.Hidden:
                return "This skin is unreleased.";

            case SkinAvailability.Purchasable:
            default:
                return string.Empty;
        }
    }

    public string GetRarityColorHex()
    {
        return rarity.ToColor();
    }

    /// <summary>
    /// Uses the same inclusive window test as IsCurrentlyPurchasable and returns the time left in
    /// the first active window found. It returns null for other availability types, for a null
    /// list, or when no window is active.
    /// </summary>
    public TimeSpan? GetLimitedTimeRemaining(DateTime utcNow, List<SkinLimitedTimeEntry> limitedTimeEntries)
    {
        if (availability != SkinAvailability.LimitedTime || limitedTimeEntries == null)
            return null;

        for (int i = 0; i < limitedTimeEntries.Count; i++)
        {
            SkinLimitedTimeEntry entry = limitedTimeEntries[i];
            if (entry.skinId == this.itemId && entry.startDate <= utcNow && utcNow <= entry.endDate)
                return entry.endDate - utcNow;
        }

        return null;
    }

    private string BuildSeasonalUnavailableReason(DateTime utcNow)
    {
        // Only checks that the bounds are positive; a month above 12 is instead turned into "an
        // unknown date" by FormatMonthDay.
        if (seasonStartMonth <= 0 || seasonStartDay <= 0 || seasonEndMonth <= 0 || seasonEndDay <= 0)
            return "This seasonal skin is not available right now.";

        string startLabel = FormatMonthDay(utcNow.Year, seasonStartMonth, seasonStartDay);
        string endLabel = FormatMonthDay(utcNow.Year, seasonEndMonth, seasonEndDay);
        return "This set only sells from " + startLabel + " to " + endLabel + ".";
    }

    private string BuildLimitedTimeUnavailableReason(DateTime utcNow, List<SkinLimitedTimeEntry> limitedTimeEntries)
    {
        if (limitedTimeEntries == null || limitedTimeEntries.Count == 0)
            return "This limited set is not on sale right now.";

        // nextEntry keeps the earliest future start and lastEntry keeps the latest past end.
        // Windows active right now fit neither, but that case is already purchasable.
        SkinLimitedTimeEntry nextEntry = null;
        SkinLimitedTimeEntry lastEntry = null;
        for (int i = 0; i < limitedTimeEntries.Count; i++)
        {
            SkinLimitedTimeEntry entry = limitedTimeEntries[i];
            if (entry.skinId != this.itemId)
                continue;

            if (entry.startDate > utcNow)
            {
                if (nextEntry == null || entry.startDate < nextEntry.startDate)
                    nextEntry = entry;
            }
            else if (entry.endDate < utcNow)
            {
                if (lastEntry == null || entry.endDate > lastEntry.endDate)
                    lastEntry = entry;
            }
        }

        // An upcoming sale is reported in preference to a finished one.
        if (nextEntry != null)
            return string.Format("This limited set goes on sale {0:MMMM d} UTC.", nextEntry.startDate);

        if (lastEntry != null)
            return string.Format("This limited sale ended {0:MMMM d} UTC.", lastEntry.endDate);

        return "This limited set is not on sale right now.";
    }

    private string FormatMonthDay(int year, int month, int day)
    {
        if (month < 1 || month > 12)
            return "an unknown date";

        // Same day clamp as IsInSeasonalWindow, so a day beyond the month's end shows as its last
        // day.
        int clampedDay = Math.Min(day, DateTime.DaysInMonth(year, month));
        return new DateTime(year, month, clampedDay).ToString("MMMM d");
    }
}

[Serializable]
public class SkinLimitedTimeEntry
{
    /// <summary>
    /// Matched against SkinBookData.itemId.
    /// </summary>
    public int skinId;
    /// <summary>
    /// Compared inclusively with the UTC time passed in, with no check of the DateTime kind.
    /// </summary>
    public DateTime startDate;
    public DateTime endDate;
}
