/*
 * Fills one row of a guild kill log from a single entry. It shows how long ago the kill happened
 * as a short age, both participants through the shared guild participant formatter, and the map
 * with rounded coordinates. Each label is optional and is skipped when left unassigned.
 */
using System;
using TMPro;
using UnityEngine;

public class GuildKillLogRow : MonoBehaviour
{
    [Header("Labels (TMP)")]
    public TMP_Text timeText;
    public TMP_Text victimText;
    public TMP_Text killerText;
    public TMP_Text locationText;

    public void Bind(Guild.GuildKillLogEntry entry)
    {
        if (timeText != null)
        {
            timeText.text = FormatRelativeTime(entry.timestampUtc);
        }
        if (victimText != null)
        {
            victimText.text = GuildUiLocalization.FormatParticipant(
                entry.victimNickname,
                entry.victimGuildAcro,
                entry.victimGuildName
            );
        }
        if (killerText != null)
        {
            killerText.text = GuildUiLocalization.FormatParticipant(
                entry.killerNickname,
                entry.killerGuildAcro,
                entry.killerGuildName
            );
        }
        if (locationText != null)
        {
            // Coordinates are rounded to whole numbers, so worldX 12.6 and worldY -3.2 print as
            // "(13,-3)". A null map name leaves just the bracketed pair after a space.
            locationText.text = string.Format(
                "{0} ({1:0},{2:0})",
                entry.mapSceneName ?? string.Empty,
                entry.worldX,
                entry.worldY
            );
        }
    }

    /// <summary>
    /// Ages are truncated toward zero within the largest fitting unit, so 90 seconds reads "1m",
    /// 3599 seconds "59m" and 25 hours "1d".
    /// </summary>
    private static string FormatRelativeTime(long unixSeconds)
    {
        try
        {
            DateTimeOffset then = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
            TimeSpan delta = DateTimeOffset.UtcNow - then;
            if (delta.TotalSeconds < 60)
            {
                // A timestamp in the future gives a negative delta, which lands here and is
                // clamped to "0s".
                return string.Format("{0}s", Mathf.Max(0, (int)delta.TotalSeconds));
            }
            if (delta.TotalMinutes < 60)
            {
                return string.Format("{0}m", (int)delta.TotalMinutes);
            }
            if (delta.TotalHours < 24)
            {
                return string.Format("{0}h", (int)delta.TotalHours);
            }
            return string.Format("{0}d", (int)delta.TotalDays);
        }
        catch
        {
            // An out-of-range timestamp makes FromUnixTimeSeconds throw, which leaves the label
            // blank.
            return string.Empty;
        }
    }
}
