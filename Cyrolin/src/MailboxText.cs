/*
 * Turns mail subjects, bodies and status codes into display text. System text is unwrapped from
 * "Returned: " and "Checked: " prefixes. Keys starting with "server." are looked up in the loaded
 * localization tables, and pipe-separated arguments are formatted in. Tradepost and dungeon keys
 * are resolved the same way, and their sanitized result is cached in one fixed slot per known key.
 * Status maps a result code to a fixed English sentence.
 */
using Assets.SimpleLocalization;

public static class MailboxText
{
    private const string ReturnedPrefix = "Returned: ";
    private const string CheckedPrefix = "Checked: ";

    /// <summary>
    /// Only system mail whose subject starts with the exact, case-sensitive prefix counts as
    /// returned.
    /// </summary>
    public static bool IsReturned(string source, string subject) =>
        source == "system" && subject != null && subject.StartsWith(ReturnedPrefix,
            System.StringComparison.Ordinal);

    /// <summary>
    /// Callers pass a non-empty value; an empty one would go straight to the fallback translator.
    /// </summary>
    private static string SystemContent(string value)
    {
        if (value.StartsWith(ReturnedPrefix, System.StringComparison.Ordinal))
            return string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.mailbox.returnedSubject", "Returned: {0}"),
                value.Substring(ReturnedPrefix.Length));
        // The rest is resolved recursively, so "Checked: Returned: x" nests both localized
        // wrappers around x.
        if (value.StartsWith(CheckedPrefix, System.StringComparison.Ordinal))
            return string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.mailbox.checkedSubject", "Checked: {0}"),
                SystemContent(value.Substring(CheckedPrefix.Length)));
        // Text without the "server." prefix is not a table key and goes to the English fallback
        // translator instead.
        if (!value.StartsWith("server.", System.StringComparison.Ordinal))
            return EnglishFallbackText.Translate(value);
        // The first part is the key and the rest are format arguments: "server.k|Bob|5" looks up
        // "server.k" and fills {0} with Bob and {1} with 5.
        var parts = value.Split(new[] { '|' });
        // Loads the tables on first use so the lookup below does not miss only because nothing was
        // read yet.
        if (LocalizationManager.Dictionary.Count == 0) LocalizationManager.Read(true);
        string translation = Translation(LocalizationManager.Language, parts[0]);
        // A key missing in both the current language and English is shown as the raw value.
        if (translation == null) return value;
        string text = LocalizationManager.sanitizeString(translation);
        if (parts.Length == 1) return text;
        object[] args = new object[parts.Length - 1];
        System.Array.Copy(parts, 1, args, 0, args.Length);
        // A translation whose placeholders do not match the arguments throws here; the raw value
        // is shown instead of the error escaping.
        try { return string.Format(text, args); }
        catch (System.FormatException) { return value; }
    }

    public static string Content(string source, string value)
    {
        if (source == "system" && !string.IsNullOrEmpty(value)) return SystemContent(value);
        // Any source other than system or tradepost, and any empty value, passes through
        // unchanged, with null turned into an empty string.
        if (source != "tradepost" || string.IsNullOrEmpty(value)) return value ?? "";
        // Only the 22 known keys have a cache slot; any other tradepost value is shown as it is,
        // unlocalized.
        int slot = ContentSlot(value);
        if (slot < 0) return value;
        if (LocalizationManager.Dictionary.Count == 0) LocalizationManager.Read(true);
        string language = LocalizationManager.Language;
        string raw = Translation(language, value);
        if (raw == null) return value;
        // A slot is reused only when both the language and the raw translation match what was
        // cached, so a language switch or changed table sanitizes again instead of returning stale
        // text.
        ContentEntry entry = contentCache[slot];
        if (string.Equals(entry.language, language, System.StringComparison.Ordinal) &&
            string.Equals(entry.raw, raw, System.StringComparison.Ordinal)) return entry.text;
        string text = LocalizationManager.sanitizeString(raw);
        contentCache[slot] = new ContentEntry { language = language, raw = raw, text = text };
        return text;
    }

    /// <summary>
    /// Tries the current language first, then English; blank or whitespace-only entries count as
    /// missing in both.
    /// </summary>
    private static string Translation(string language, string key)
    {
        System.Collections.Generic.Dictionary<string, string> localized;
        string text;
        if (LocalizationManager.Dictionary.TryGetValue(language, out localized) &&
            localized.TryGetValue(key, out text) && !string.IsNullOrWhiteSpace(text)) return text;
        if (LocalizationManager.Dictionary.TryGetValue("English", out localized) &&
            localized.TryGetValue(key, out text) && !string.IsNullOrWhiteSpace(text)) return text;
        return null;
    }

    /// <summary>
    /// Each index here must stay below the contentCache length and be used by one key only, or
    /// entries would overwrite each other.
    /// </summary>
    private static int ContentSlot(string key)
    {
        switch (key)
        {
            case "server.tradepost.mail.bought.subject": return 0;
            case "server.tradepost.mail.bought.body": return 1;
            case "server.tradepost.mail.sold.subject": return 2;
            case "server.tradepost.mail.sold.body": return 3;
            case "server.tradepost.mail.removed.subject": return 4;
            case "server.tradepost.mail.removed.body": return 5;
            case "server.tradepost.mail.expired.subject": return 6;
            case "server.tradepost.mail.expired.body": return 7;
            case "server.tradepost.mail.gm_removed.subject": return 8;
            case "server.tradepost.mail.gm_removed.body": return 9;
            case "server.tradepost.mail.order_bought.subject": return 10;
            case "server.tradepost.mail.order_bought.body": return 11;
            case "server.tradepost.mail.order_sold.subject": return 12;
            case "server.tradepost.mail.order_sold.body": return 13;
            case "server.tradepost.mail.order_cancelled.subject": return 14;
            case "server.tradepost.mail.order_cancelled.body": return 15;
            case "server.tradepost.mail.order_expired.subject": return 16;
            case "server.tradepost.mail.order_expired.body": return 17;
            case "server.tradepost.mail.order_gm_cancelled.subject": return 18;
            case "server.tradepost.mail.order_gm_cancelled.body": return 19;
            case "server.dungeon.mail.reward.subject": return 20;
            case "server.dungeon.mail.reward.body": return 21;
            default: return -1;
        }
    }

    /// <summary>
    /// Codes map to fixed English sentences, not to localization keys.
    /// </summary>
    public static string Status(string code)
    {
        switch (code)
        {
            case "ready": return "Open your inbox or write a message.";
            case "waiting": return "Please wait for the server.";
            case "unknown": return "Result unknown. Retry the same request. Do not send a new message.";
            case "busy": return "Mail is busy. Try again in a moment.";
            case "duplicate_request": return "Request already recorded. Original result unavailable. Refresh your inbox. Check with the recipient before you send another copy.";
            case "ok": return "Done.";
            case "sent": return "Mail sent.";
            case "block_saved": return "Player blocked.";
            case "unblock_saved": return "Player unblocked.";
            case "disabled": return "Mail is unavailable on this server.";
            case "invalid_request": return "Check the recipient, subject, message and attachments.";
            case "level_too_low": return "Reach level 10 to send mail.";
            case "too_many_items": return "Too many attached items for your VIP tier.";
            case "gold_over_limit": return "Attached gold exceeds your VIP limit.";
            case "insufficient_gold": return "Not enough gold for the attachment and fee.";
            case "item_unavailable": return "An attached item is unavailable. Remove it and try again.";
            case "item_equipped": return "Equipped items cannot be attached.";
            case "item_bound": return "Bound items cannot be attached.";
            case "item_in_trade": return "An attached item is in a trade.";
            case "stale_session": return "Log in again before you use mail.";
            case "already_collected": return "Attachments already collected. Tap Inbox to refresh.";
            case "no_receiver": return "Player not found. Check the name.";
			case "reply_sender_closed": return "That hero's account has been deleted. Nothing was sent and no fee was taken.";
            case "self": return "You cannot send mail to yourself.";
            case "blocked": return "This player does not accept your mail.";
            case "daily_limit": return "Daily mail limit reached.";
            case "not_found": return "Mail not found. Tap Inbox to refresh.";
            case "expired": return "This mail expired. Its gold and items went back to the sender. Tap Inbox to refresh.";
            case "has_attachments": return "Collect all attachments before you delete this mail.";
            case "uncollected_gold": return "Collect the gold before you delete this mail.";
            case "under_check": return "An item in this mail is under check. You cannot delete this mail yet.";
            case "request_conflict": return "Request conflict. Reopen the mailbox before you try again.";
            case "forbidden": return "This mail action is not allowed.";
            case "error": return "Mail request failed. Refresh your inbox before you try again.";
            // Unknown or null codes fall back to the generic error text; "error" has its own case,
            // so the recursion stops after one call.
            default: return Status("error");
        }
    }

    /// <summary>
    /// Sized to match the 22 slots from ContentSlot; entries start empty, so the first lookup of
    /// each key always misses.
    /// </summary>
    private static readonly ContentEntry[] contentCache = new ContentEntry[22];
    private struct ContentEntry { public string language, raw, text; }
}
