/*
 * Turns English display text sent by the server into the client's selected language. Translate
 * first swaps fixed or older English texts for the current English rows, then checks the text
 * against patterns that Build makes from the English rows under the listed key prefixes. The first
 * pattern that matches supplies its captured placeholder values to the same key's row in the
 * selected language. The cached patterns and the row count they were built from are static state
 * shared by these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using Mirror;
using UnityEngine;

// Resolves server-authored English display templates through the client's own
// localization table.
public static class EnglishFallbackText
{
    /// <summary>
    /// Keys that start with any of these strings become templates; full keys such as the countdown
    /// entries also pass the StartsWith check.
    /// </summary>
    static readonly string[] Prefixes = {"server.mail.", "server.vip.voucher.", "server.staff.title.", "server.restart.countdown", "server.shutdown.countdown", "server.guild.purchase.gone", "server.karma.already_zero", "ui.skills.migrated", "server.tp.town_only", "server.minionbox.allowned"};
    static List<Template> templates;
    /// <summary>
    /// -1 never equals a real row count, so the first call always builds.
    /// </summary>
    static int loadedRows = -1;
    const string OLD_GIFT_SUBJECT = "Special Minion seed waiting";
    static readonly Regex OldGiftBody = new Regex(@"^A (.+?) seed waits for a free awakening slot\. Free a slot and open Minions or relog to receive it\.$", RegexOptions.Singleline | RegexOptions.CultureInvariant);

    sealed class Template
    {
        public string key;
        public Regex pattern;
        public int arguments;
    }

    public static string Translate(string english)
    {
        if (string.IsNullOrEmpty(english))
            return english;
        // Load the localization table if it hasn't been read yet.
        if (LocalizationManager.Dictionary.Count == 0)
            LocalizationManager.Read(true);
        // Without an English table there is nothing to match against, so the input comes back
        // unchanged.
        if (!LocalizationManager.Dictionary.TryGetValue("English", out var rows))
            return english;
        // Known fixed texts are replaced by their current English rows.
        if (english == "This voucher would reduce your active VIP tier or paid time."
            && rows.TryGetValue("server.vip.voucher.downgrade", out string vetted) && !string.IsNullOrWhiteSpace(vetted))
            english = LocalizationManager.sanitizeString(vetted);
        if (english == "Start in town."
            && rows.TryGetValue("server.tp.town_only", out string boxed) && !string.IsNullOrWhiteSpace(boxed))
            english = LocalizationManager.sanitizeString(boxed);
        // This runs before template matching so that old gift mail can match the current body
        // template.
        english = CurrentGiftMailText(english, rows);
        // Rebuilding depends only on the row count, so rows edited in place without a change in
        // count keep the old patterns.
        if (templates == null || loadedRows != rows.Count)
            Build(rows);

        // The first matching template is resolved through the selected language's
        // row. Missing rows or invalid placeholders keep the delivered English.
        foreach (var t in templates)
        {
            var m = t.pattern.Match(english);
            if (!m.Success) continue;
            // The first match decides the result; a missing or blank row in the selected language
            // returns the English text and no later template is tried.
            if (!LocalizationManager.Dictionary.TryGetValue(LocalizationManager.Language, out var selected)
                || !selected.TryGetValue(t.key, out string localized)
                || string.IsNullOrWhiteSpace(localized))
                return english;
            var args = new object[t.arguments];
            // Group names a0, a1 and so on come from Build; an index skipped in the row, such as
            // only {1}, has no group, and a missing group reads as an empty string.
            for (int a = 0; a < args.Length; a++) args[a] = m.Groups["a" + a].Value;
            // The minion seed mail carries the English species name; translate it
            // through the item name rows.
            if (t.key == "server.mail.minion_seed_waiting.body" && args.Length > 0)
                args[0] = LocalizeMinionKindName(rows, selected, (string)args[0]);
            // Formatting can fail if the selected language's placeholders do not fit the argument
            // count, for example {2} when only two arguments exist.
            try { return string.Format(LocalizationManager.sanitizeString(localized), args); }
            catch (FormatException) { return english; }
        }
        return english;
    }

    // Maps the old gift mail subject and body to the current English rows.
    static string CurrentGiftMailText(string english, Dictionary<string, string> rows)
    {
        // The old subject only matches exactly; if no current subject row exists it stays as sent.
        if (english == OLD_GIFT_SUBJECT)
            return rows.TryGetValue("server.mail.minion_seed_waiting.subject", out string subject)
                && !string.IsNullOrWhiteSpace(subject) ? LocalizationManager.sanitizeString(subject) : english;
        // Group 1 holds the species name, which fills {0} in the current body row.
        var match = OldGiftBody.Match(english);
        if (!match.Success || !rows.TryGetValue("server.mail.minion_seed_waiting.body", out string body)
            || string.IsNullOrWhiteSpace(body))
            return english;
        try { return string.Format(LocalizationManager.sanitizeString(body), match.Groups[1].Value); }
        catch (FormatException) { return english; }
    }

    // Finds the species whose English item name matches and returns its name in
    // the selected language; otherwise the English name stays.
    static string LocalizeMinionKindName(Dictionary<string, string> englishRows, Dictionary<string, string> selectedRows, string englishName)
    {
        // Matching is ordinal against the sanitized English item name, so casing must be
        // identical.
        if (string.IsNullOrEmpty(englishName) || englishRows == null || selectedRows == null) return englishName;
        foreach (var body in MinionRules.BODIES)
        {
            string key = "item.name." + body.Id.ToString(CultureInfo.InvariantCulture);
            if (englishRows.TryGetValue(key, out string candidate) && !string.IsNullOrWhiteSpace(candidate)
                && string.Equals(LocalizationManager.sanitizeString(candidate), englishName, StringComparison.Ordinal))
                return selectedRows.TryGetValue(key, out string target) && !string.IsNullOrWhiteSpace(target) ? LocalizationManager.sanitizeString(target) : englishName;
        }
        return englishName;
    }

    /// <summary>
    /// Every English row is compiled into an anchored regex, and the previous template list is
    /// replaced.
    /// </summary>
    static void Build(Dictionary<string, string> rows)
    {
        templates = new List<Template>();
        loadedRows = rows.Count;
        foreach (var original in rows)
        {
            bool owned = false;
            // A key is used if it starts with at least one prefix.
            foreach (string prefix in Prefixes) owned |= original.Key.StartsWith(prefix, StringComparison.Ordinal);
            if (!owned || string.IsNullOrWhiteSpace(original.Value)) continue;
            string localizedText = LocalizationManager.sanitizeString(original.Value);
            var sb = new StringBuilder("^");
            var seen = new HashSet<int>();
            int cursor = 0, highest = -1;
            // Example: "Restart in {0} min" becomes ^Restart\ in\ (?<a0>.+?)\ min$ with one
            // argument.
            foreach (Match m in Regex.Matches(localizedText, @"\{(\d+)\}"))
            {
                sb.Append(Regex.Escape(localizedText.Substring(cursor, m.Index - cursor)));
                int index = int.Parse(m.Groups[1].Value);
                // The first use of an index captures lazily; a repeated index becomes a
                // backreference, so both places must contain the same text.
                sb.Append(seen.Add(index) ? "(?<a" + index + ">.+?)" : @"\k<a" + index + ">");
                if (index > highest) highest = index;
                cursor = m.Index + m.Length;
            }
            // The literal text after the last placeholder is escaped, and the $ anchor requires
            // the pattern to match the entire input.
            sb.Append(Regex.Escape(localizedText.Substring(cursor))).Append('$');
            templates.Add(new Template
            {
                key = original.Key,
                pattern = new Regex(sb.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant),
                arguments = highest + 1
            });
        }
    }
}
