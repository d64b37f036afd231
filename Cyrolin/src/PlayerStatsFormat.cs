/*
 * Turns raw stat numbers into display strings using the invariant culture: values with unit
 * suffixes, flat numbers with thousands separators, trimmed decimals, compact large numbers
 * through ProgressionFormat, and countdown timers.
 */
using System;
using System.Globalization;
using UnityEngine;

public static class PlayerStatsFormat
{
    // Display value for a stat with unit conventions; raw is the server value.
    public static string FormatValue(PlayerStatUnit unit, float raw, int decimals)
    {
        switch (unit)
        {
            case PlayerStatUnit.Percent:
                return Decimal(raw, decimals) + "%";
            case PlayerStatUnit.PercentPerSecond:
                return Decimal(raw, decimals) + "%/s";
            case PlayerStatUnit.PercentFromFraction:
                // The value is a 0–1 fraction scaled to percent, so 0.125 with one decimal becomes
                // "12.5%".
                return Decimal(raw * 100f, decimals) + "%";
            case PlayerStatUnit.Seconds:
                return Decimal(raw, decimals) + "s";
            case PlayerStatUnit.Meters:
                return Decimal(raw, decimals) + "m";
            case PlayerStatUnit.Multiplier:
                return "×" + Decimal(raw, decimals);
            default:
                // Any other unit is rounded to a whole number with separators.
                return Flat(raw);
        }
    }

    public static string Flat(float value)
    {
        // Mathf.Round sends halves to the even number, so 2.5 gives "2" and 1234.6 gives "1,235".
        return Mathf.Round(value).ToString("N0", CultureInfo.InvariantCulture);
    }

    public static string Flat(long value)
    {
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    // Invariant culture keeps decimal points consistent across locales.
    public static string Decimal(float value, int decimals)
    {
        // Each '#' drops a trailing zero, so with 2 decimals 3.10 shows as "3.1" and 3.0 as "3";
        // zero or negative decimals round to an integer.
        var format = decimals == 1 ? "0.#" : decimals == 2 ? "0.##" : decimals > 0 ? "0." + new string('#', decimals) : "0";
        return value.ToString(format, CultureInfo.InvariantCulture);
    }

    // Compact large numbers.
    public static string Compact(long value)
    {
        return ProgressionFormat.Compact(value);
    }

    public static string CountdownFromMs(long remainingMs)
    {
        if (remainingMs <= 0)
            return "0:00";

        // Integer division truncates, so 59,999 ms shows "0:59" and 3,725,000 ms shows "1:02:05".
        var totalSeconds = remainingMs / 1000L;
        var hours = totalSeconds / 3600L;
        var minutes = (totalSeconds % 3600L) / 60L;
        var seconds = totalSeconds % 60L;
        return hours > 0
            ? $"{hours}:{minutes:00}:{seconds:00}"
            : $"{minutes}:{seconds:00}";
    }

    public static string FormatLimit(PlayerStatUnit unit, float limit, int decimals)
    {
        return FormatValue(unit, limit, decimals);
    }
}
