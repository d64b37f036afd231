/*
 * Masks listed words in chat text with "***". The word list is parsed lazily from a text resource,
 * one entry per line, skipping blank lines and lines starting with '#'. Each entry is normalized
 * the same way as the text: accents stripped, lowercased, and digit or symbol substitutes mapped
 * to letters. Apply scans runs of word characters. It tries the whole run, then the run without
 * leading and trailing '!', and then each '!'-separated piece inside it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>Shared chat word filter: masks listed words, including common character substitutions.</summary>
public static class ChatWordFilter
{
    public const string ResourcePath = "ChatWordFilter";
    public const string Mask = "***";
    private static HashSet<string> _words;
    /// <summary>
    /// Loaded and parsed on first use. A missing resource gives an empty set, which makes Apply
    /// return the text unchanged.
    /// </summary>
    private static HashSet<string> Words { get { return _words ?? (_words = Parse(UnityEngine.Resources.Load<TextAsset>(ResourcePath)?.text)); } }
    public static HashSet<string> Parse(string list) { var words = new HashSet<string>(); if (string.IsNullOrEmpty(list)) return words; string[] lines = list.Split('\n'); for (int i = 0; i < lines.Length; i++) { string trimmed = lines[i].Trim(); if (trimmed.Length > 0 && trimmed[0] != '#') words.Add(Normalize(trimmed, 0, trimmed.Length)); } return words; }
    public static string Apply(string text) { return Apply(text, Words); }

    // One forward pass; the output is built only when a mask fires.
    public static string Apply(string text, HashSet<string> words)
    {
        if (string.IsNullOrEmpty(text) || words == null || words.Count == 0) return text;
        StringBuilder output = null;
        int copied = 0;
        // Appends the untouched text since the last mask, then the mask, and moves copied past the
        // masked range. The builder is created on the first hit only.
        void MaskRange(int a, int h) { if (output == null) output = new StringBuilder(text.Length); output.Append(text, copied, a - copied).Append(Mask); copied = h; }
        int pos = 0;
        while (pos < text.Length)
        {
            if (!IsWordChar(text[pos])) { pos++; continue; }
            int end = pos;
            while (end < text.Length && IsWordChar(text[end])) end++;
            // Stripping '!' at both ends lets "!!bad!!" match as "bad", and only the core is
            // masked, so the outer '!' stay visible.
            int coreStart = pos;
            int coreEnd = end;
            while (coreStart < coreEnd && text[coreStart] == '!') coreStart++;
            while (coreEnd > coreStart && text[coreEnd - 1] == '!') coreEnd--;
            if (words.Contains(Normalize(text, pos, end)) || (coreEnd > coreStart && words.Contains(Normalize(text, coreStart, coreEnd)))) MaskRange(coreStart, coreEnd);
            else
            {
                int internalStart = coreStart;
                while (internalStart < coreEnd)
                {
                    if (text[internalStart] == '!') { internalStart++; continue; }
                    int internalEnd = internalStart;
                    while (internalEnd < coreEnd && text[internalEnd] != '!') internalEnd++;
                    // A piece as long as the whole core is skipped because the core was already
                    // checked. For example, "a!bad" tests "a" and "bad" and masks only "bad".
                    if (internalEnd - internalStart < coreEnd - coreStart && words.Contains(Normalize(text, internalStart, internalEnd))) MaskRange(internalStart, internalEnd);
                    internalStart = internalEnd;
                }
            }
            pos = end;
        }
        // Returns the original string instance when nothing matched; otherwise appends the tail
        // after the last mask.
        return output == null ? text : output.Append(text, copied, text.Length - copied).ToString();
    }
    private static bool IsWordChar(char c) { return char.IsLetterOrDigit(c) || c == '@' || c == '$' || c == '!' || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark; }
    private static string Normalize(string text, int start, int end)
    {
        var normalized = new StringBuilder(end - start);
        string decomposed = text.Substring(start, end - start).Normalize(NormalizationForm.FormD);
        for (int i = 0; i < decomposed.Length; i++)
        {
            char c = decomposed[i];
            // Combining accents split off by FormD are dropped, so "é" normalizes to "e".
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            switch (c)
            {
                case '0': normalized.Append('o'); break;
                case '1':
                // '!' reads as 'i' here, though Apply also uses it to split pieces.
                case '!': normalized.Append('i'); break;
                case '3': normalized.Append('e'); break;
                case '4':
                case '@': normalized.Append('a'); break;
                case '5':
                case '$': normalized.Append('s'); break;
                case '7': normalized.Append('t'); break;
                default: normalized.Append(char.ToLowerInvariant(c)); break;
            }
        }
        return normalized.ToString();
    }
}
