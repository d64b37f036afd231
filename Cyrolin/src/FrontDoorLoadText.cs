/*
 * Replaces the load-tier word at the start of a server population text with its localized form,
 * and detects the full tier, after skipping any leading markup tags. Both methods find the text
 * start with MarkupEnd and then compare ordinally.
 */
using System;

/// <summary>
/// Localizes the tier word of service-supplied population texts, keeping their leading markup.
/// </summary>
public static class FrontDoorLoadText
{
    private static readonly string[] Words = { "Ideal", "Medium", "High", "Full" };
    private static readonly string[] Keys =
    {
        "ui.server.load.ideal",
        "ui.server.load.medium",
        "ui.server.load.high",
        "ui.server.load.full",
    };

    public static bool IsFull(string population)
    {
        if (population == null) return false;
        // Full only when "Full (" sits exactly at the text start: for "<color=red>Full (120)" the
        // start is 11 and IndexOf returns 11.
        int start = MarkupEnd(population);
        return population.IndexOf("Full (", start, StringComparison.Ordinal) == start;
    }

    /// <summary>
    /// Skips consecutive leading tags and returns the index after them: "&lt;b&gt;&lt;i&gt;High"
    /// gives 6. An unclosed '&lt;' stops the scan at that '&lt;'.
    /// </summary>
    private static int MarkupEnd(string text)
    {
        int i = 0;
        while (i < text.Length && text[i] == '<')
        {
            int close = text.IndexOf('>', i);
            if (close < 0) break;
            i = close + 1;
        }
        return i;
    }

    public static string Resolve(string population)
    {
        string text = population ?? string.Empty;
        int start = MarkupEnd(text);
        for (int i = 0; i < Words.Length; i++)
        {
            int end = start + Words[i].Length;
            // A tier word counts only at a word boundary, so "Highest" is left unchanged while
            // "High (40)" matches.
            if (end > text.Length
                || string.CompareOrdinal(text, start, Words[i], 0, Words[i].Length) != 0
                || end < text.Length && char.IsLetter(text[end]))
                continue;
            // Markup before the word and everything after it are kept as they were.
            return text.Substring(0, start)
                + ArmoryLocalizationHelper.LocalizeWithFallback(Keys[i], Words[i])
                + text.Substring(end);
        }
        return text;
    }
}
