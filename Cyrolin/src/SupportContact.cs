/*
 * Builds and routes player support requests, choosing between a server-hosted support page, a
 * prefilled email or an in-game popup based on the first login feed's page switch and support
 * address. Email text comes from a SupportContext gathered at runtime. Free-form values, server
 * replies and log lines pass through SanitizeLine or a token allowlist before they reach a
 * subject, body, file or upload. A lock-guarded ring holds the last few sanitized server replies
 * and is emptied when the account identity changes or a signed-out boundary begins. With an
 * authenticated player, a coroutine first uploads a bug report bundle and waits for its issue
 * number; DispatchMessage then composes the mail, writes a temporary log file when logs were not
 * uploaded, and opens a mail handler or a copyable popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

public static class SupportContact
{
    /// <summary>
    /// Input to Compose and BuildLogUploadRequest. Values may be raw: Compose sanitizes or slugs
    /// each one itself, so callers can pass text straight from the server or the device.
    /// </summary>
    public sealed class SupportContext
    {
        public string ReasonCode;
        public string RefusalCode;
        public string RefusalText;
        /// <summary>
        /// Empty or unusable values make SafeReference generate a fresh "SUP-" id.
        /// UploadThenDispatch overwrites this with "BR-&lt;issue&gt;" after a successful upload.
        /// </summary>
        public string ReferenceId;
        public string OriginalRequestId;
        /// <summary>
        /// Null means Compose stamps the current UTC time. A value is converted with
        /// ToUniversalTime before formatting.
        /// </summary>
        public DateTime? UtcTime;

        // Public support address from the server feed; empty means no email contact.
        public string SupportEmail;
        public string ClientVersion;
        public string ClientBuild;
        public string Platform;
        public string DeviceModel;
        public string DeviceOs;
        public string ServerName;
        public string HeroName;
        public string AccountReference;
        /// <summary>
        /// True only when BuildRuntimeContext found an authenticated, owned local player with
        /// account info. It decides whether Hero/Account lines or "Signed in: no" appear.
        /// </summary>
        public bool SignedIn;
        /// <summary>
        /// When true and IncludeLogs is set, Compose writes only an upload reference line instead
        /// of replies and log text, and DispatchMessage skips the temp log file.
        /// </summary>
        public bool LogsUploaded;

        // Raw recent log lines/history; Compose applies the redaction/truncation rules.
        public string RecentLogText;
        /// <summary>
        /// Usually the snapshot of the reply ring. Compose and the upload note re-sanitize each
        /// entry, so lines that fail the filter are dropped there as well.
        /// </summary>
        public string[] LastServerReplies;
        /// <summary>
        /// False suppresses the log excerpt, the reply list in the body and the raw log in the
        /// upload bundle.
        /// </summary>
        public bool IncludeLogs = true;
    }

    /// <summary>
    /// Result of Compose. DispatchMessage adds LogFilePath afterwards. Email may be empty when the
    /// context address failed validation, giving a mailto with no recipient.
    /// </summary>
    public sealed class SupportMessage
    {
        public string Email;
        public string Subject;
        public string Body;
        public string MailtoUri;
        public string ReferenceId;
        public string ReasonCode;
        public bool LogsUploaded;
        /// <summary>
        /// Path of the sanitized temp log written by DispatchMessage. It stays null when logs were
        /// uploaded, nothing survived sanitizing, or the write failed.
        /// </summary>
        public string LogFilePath;
    }

    public const string SupportPagePath = "/support/";
    /// <summary>
    /// Also fixed in the text of RecentLogHeader; the header's text would need to change with this
    /// value.
    /// </summary>
    public const int FallbackLogLinesMax = 50;

    /// <summary>
    /// Upper bound for the mailto body; longer bodies keep their head and the tail of the log excerpt.
    /// </summary>
    public const int MaxMailtoBodyChars = 7500;
    /// <summary>
    /// Real-time seconds UploadThenDispatch waits for the server's bug report result before mailing
    /// anyway.
    /// </summary>
    public const float UploadTimeoutSeconds = 8f;

    /// <summary>
    /// Number of recent sanitized server replies kept for support context.
    /// </summary>
    public const int RecentServerRepliesMax = 5;

    /// <summary>
    /// Culture-invariant matching keeps IgnoreCase and \b behaving the same on every device locale.
    /// </summary>
    private const RegexOptions Opts = RegexOptions.CultureInvariant;

    /// <summary>
    /// Flag and string-kind values passed to AssocQueryStringW to ask for the executable registered
    /// for a protocol.
    /// </summary>
    private const uint AssocFlagsNone = 0;
    private const uint AssocStrExecutable = 2;
    private const uint SOk = 0;
    private const int SwShowNormal = 1;
    /// <summary>
    /// ShellExecuteW reports success with a value greater than this; smaller values are error
    /// codes.
    /// </summary>
    private const long ShellExecuteSuccessThreshold = 32;

    /// <summary>
    /// Compose writes this header before the log excerpt, and TruncateForMailto searches for the
    /// same string to find where the log starts.
    /// </summary>
    private const string RecentLogHeader = "--- Recent log (last 50 lines) ---";

    /// <summary>
    /// Guards RecentReplies, _replyOwnerKey and _signedOutLogMark, since replies may be noted from
    /// other threads than the one composing.
    /// </summary>
    private static readonly object ReplyGate = new object();
    /// <summary>
    /// Holds at most RecentServerRepliesMax entries, each already sanitized and time-stamped by
    /// NoteServerReply.
    /// </summary>
    private static readonly Queue<string> RecentReplies = new Queue<string>();

    // RichText markup never belongs in a user log excerpt (it can forge layout/colour tags).
    private static readonly Regex RichTextTag = new Regex("<[^>]+>", Opts);

    // Login grant tokens are bearer credentials; never echo them if a payload ever carried one.
    private static readonly Regex LoginGrantToken = new Regex(
        @"(?i)\bwelcome-access-granted,[^,\s]+", Opts);
    /// <summary>
    /// Store order numbers ("GPA." followed by digit groups) become "[order-redacted]" wherever
    /// they appear in a line.
    /// </summary>
    private static readonly Regex GoogleOrderId = new Regex(
        @"\bGPA\.[0-9]{4}-[0-9]{4}-[0-9]{4}-[0-9]{4,6}\b", Opts);
    /// <summary>
    /// Group 1 keeps the field name and its ":" or "=" separator. The value, whether double-quoted,
    /// single-quoted or bare up to whitespace, comma, semicolon, ampersand or brace, becomes
    /// "[redacted]". For example, order_id=12345 turns into order_id=[redacted].
    /// </summary>
    private static readonly Regex PurchaseReceiptField = new Regex(
        @"(?i)(""?\b(?:receipt|purchase[_ ]?token|order[_ ]?id|transaction[_ ]?id|id[_ ]?token|google[_ ]?id[_ ]?token|login[_ ]?token|refresh[_ ]?token|firebase[_ ]?token|signature|payload|store[_ ]?receipt)""?\s*[:=]\s*)(""[^""]*""|'[^']*'|[^\s,;&}]+)",
        Opts);
    /// <summary>
    /// Lines naming private messages or other players are dropped entirely, both before and after
    /// the other scrubbing steps.
    /// </summary>
    private static readonly Regex AlwaysDropLineKeyword = new Regex(
        @"(?i)\b(?:whisper|privmsg|chat_msg|other[_ ]?player)\b", Opts);
    /// <summary>
    /// Any of these words keeps its line only when the text right after it is an already-redacted
    /// placeholder. Otherwise SanitizeLine drops the whole line.
    /// </summary>
    private static readonly Regex SensitiveLineKeyword = new Regex(
        @"(?i)\b(?:password|passwd|pwd|id_token|google_id_token|login_token|refresh_token|firebase_token|purchase_token|receipt|bearer|authorization|set-cookie|cookie|private[_ -]?key)\b",
        Opts);
    /// <summary>
    /// Accepted follow-ups to a sensitive keyword: "=[redacted]", ": \"[token]\"", ": Bearer
    /// [redacted]" or " [redacted]". For example, "password=abc" matches none of them, so its line
    /// is dropped.
    /// </summary>
    private static readonly Regex RedactedSecretAfterKeyword = new Regex(
        @"^(?:""?\s*[:=]\s*""?\[(?:redacted|token|order-redacted)\]|""?\s*:\s*Bearer\s+\[(?:redacted|token)\]|\s+\[(?:redacted|token)\])",
        Opts | RegexOptions.IgnoreCase);
    /// <summary>
    /// Lets "receipt validation failed" diagnostics through even though "receipt" is a sensitive
    /// keyword.
    /// </summary>
    private static readonly Regex SafeReceiptDiagnostic = new Regex(
        @"^receipt\s+validation\s+failed\b", Opts | RegexOptions.IgnoreCase);

    // Broad RFC-shaped check.
    private static readonly Regex ValidEmail = new Regex(
        @"^[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}$", Opts);

    // Reason codes and reference ids are opaque tokens; keep only [A-Za-z0-9._-].
    private static readonly Regex SafeTokenChars = new Regex(@"[^A-Za-z0-9._\-]", Opts);

    /// <summary>
    /// Trimmed key of the account whose replies are in the ring. Null after a clear, so the next
    /// BindAccount always resets the ring.
    /// </summary>
    private static string _replyOwnerKey;

    // Log marker (BugReportLog.Mark) for the signed-out log slice.
    private static long _signedOutLogMark;

    #region Account key helpers

    /// <summary>
    /// Null account yields null. Non-empty reference text wins; otherwise the key is derived from
    /// the numeric id or the account name by the overload below.
    /// </summary>
    public static string AccountKeyFor(PlayerAccountInfo account)
    {
        if (account == null)
            return null;

        if (!string.IsNullOrEmpty(account.AccountReferenceText))
            return account.AccountReferenceText;

        return AccountKeyFor(account.PlayerAccount, account.PlayerNickname, account.AccountReferenceId);
    }

    /// <summary>
    /// Account key: AccountReferenceId when positive, otherwise the trimmed account text
    /// (anonymous accounts yield null).
    /// </summary>
    public static string AccountKeyFor(string playerAccount, string playerNickname, long accountReferenceId)
    {
        // Example: id 42 gives "42". Id 0 with account " bob " gives "bob". Id 0 with a blank
        // account, or the exact literal "Anonimo", gives null.
        if (accountReferenceId > 0)
            return AccountReferenceFor(accountReferenceId);
        if (!string.IsNullOrWhiteSpace(playerAccount)
            && !string.Equals(playerAccount, "Anonimo", StringComparison.Ordinal))
            return playerAccount.Trim();
        return null;
    }

    /// <summary>
    /// Support account reference: the reference text when present, otherwise the
    /// AccountReferenceId rendered as decimal.
    /// </summary>
    public static string AccountReferenceFor(PlayerAccountInfo account)
    {
        if (account == null)
            return null;
        if (!string.IsNullOrEmpty(account.AccountReferenceText))
            return account.AccountReferenceText;
        return AccountReferenceFor(account.AccountReferenceId);
    }

    /// <summary>Null unless a positive id exists.</summary>
    public static string AccountReferenceFor(long accountReferenceId)
    {
        if (accountReferenceId <= 0)
            return null;
        return accountReferenceId.ToString(CultureInfo.InvariantCulture);
    }

    #endregion

    #region In-game button label / feed resolution

    /// <summary>
    /// Also used as the title of every popup shown here.
    /// </summary>
    public static string ButtonLabel()
    {
        return L("ui.support.contact.button", "Get help");
    }

    /// <summary>
    /// Server-supplied support email; null when missing, too long or malformed.
    /// </summary>
    public static string ResolveEmail(RemoteData feed)
    {
        string email = feed != null ? feed.support_email?.Trim() : null;
        if (!string.IsNullOrEmpty(email) && email.Length <= 128 && ValidEmail.IsMatch(email))
            return email;

        return null;
    }

    /// <summary>
    /// Maps a reason code to one of three fixed page slugs, so the raw code never reaches the URL.
    /// Payment codes give "payment", a ban gives "ban", a server notice or a null/empty code adds
    /// no slug, and every other code falls into "access".
    /// </summary>
    public static string PageReason(string reasonCode)
    {
        switch (reasonCode)
        {
            case "purchase_failed":
            case "purchase_timeout":
            case "verification_failed":
            case "vip_voucher_unsupported":
                return "payment";
            case "account_banned":
                return "ban";
            case "server_support_notice":
            case "":
            case null:
                return null;
            default:
                return "access";
        }
    }

    /// <summary>
    /// These two reasons skip mail and page flows and open the in-game bug report panel instead.
    /// </summary>
    public static bool IsBugReason(string reasonCode)
    {
        return reasonCode == "chat_bugreport"
            || reasonCode == "bug_report_delivery";
    }

    /// <summary>
    /// Example: root "&lt;server&gt;/" with reason "account_banned" gives
    /// "&lt;server&gt;/support/?lang=&lt;code&gt;&amp;r=ban". The trailing slash is trimmed first
    /// so the path does not double it. The language part is whatever MenuLanguageControl.Code
    /// returns, lower-cased.
    /// </summary>
    public static string PageUrl(string loginServer, string reasonCode, string language)
    {
        string root = (loginServer ?? string.Empty).TrimEnd('/');
        string pageLanguage = MenuLanguageControl.Code(language).ToLowerInvariant();
        string page = root + SupportPagePath + "?lang=" + pageLanguage;
        string safe = PageReason(reasonCode);
        return safe == null ? page : page + "&r=" + safe;
    }

    /// <summary>Server switch for the support page, read from the login feed.</summary>
    public static bool PageOn(ObjectHelper owner = null)
    {
        // A missing feed counts as off.
        return CurrentFeed(owner)?.support_page_on ?? false;
    }

    /// <summary>
    /// Email contact is used only when the support page is off and a public email exists.
    /// </summary>
    public static bool MailOn(ObjectHelper owner = null)
    {
        // The page takes priority: with the page on, email is never offered, even when an address
        // exists.
        return !PageOn(owner) && CurrentEmail(owner) != null;
    }

    public static string CurrentEmail(ObjectHelper owner)
    {
        return ResolveEmail(CurrentFeed(owner));
    }

    private static RemoteData CurrentFeed(ObjectHelper owner)
    {
        // Only the first feed in the list is consulted. A null owner falls back to
        // ObjectHelper.Current.
        List<RemoteData> feeds = owner != null ? owner.RemoteData_list : ObjectHelper.Current?.RemoteData_list;
        return feeds != null && feeds.Count > 0 ? feeds[0] : null;
    }

    #endregion

    #region Recent server reply ring

    /// <summary>
    /// Records the last few sanitized server replies with a UTC time stamp and their source.
    /// </summary>
    public static void NoteServerReply(string source, string rawReply)
    {
        // The reply is sanitized before it is stored, so the ring never holds unfiltered text.
        // Replies that sanitize to nothing are not recorded.
        string safe = SanitizeLine(rawReply);
        if (string.IsNullOrWhiteSpace(safe))
            return;

        string origin = string.IsNullOrWhiteSpace(source)
            ? "reply"
            : SafeReasonCode(source);
        // Example entry: "14:03:22Z [login] <reply text cut at 160>". A blank source becomes
        // "reply"; otherwise the source is slugged by SafeReasonCode.
        string entry = UtcNow().ToString("HH:mm:ss", CultureInfo.InvariantCulture)
            + "Z [" + origin + "] " + BugReportRequest.Cut(safe, 160);

        lock (ReplyGate)
        {
            // Dequeues down to four before enqueuing, so the ring never exceeds
            // RecentServerRepliesMax entries.
            while (RecentReplies.Count >= RecentServerRepliesMax)
                RecentReplies.Dequeue();
            RecentReplies.Enqueue(entry);
        }
    }

    public static void ClearServerReplies()
    {
        lock (ReplyGate)
        {
            RecentReplies.Clear();
            _replyOwnerKey = null;
        }
    }

    /// <summary>
    /// Signed-out boundary: captures the log marker, then clears the reply ring.
    /// </summary>
    public static void BeginSignedOutLogBoundary()
    {
        // The mark is taken before the lock; the log boundary and the ring reset are then
        // published together under the lock.
        long mark = BugReportLog.Mark();
        lock (ReplyGate)
        {
            RecentReplies.Clear();
            _replyOwnerKey = null;
            _signedOutLogMark = mark;
        }
    }

    private static long SignedOutLogMark()
    {
        lock (ReplyGate)
            return _signedOutLogMark;
    }

    /// <summary>
    /// Drop context replies from any prior owner as soon as a new account identity is known.
    /// </summary>
    public static void BindAccount(string accountKey)
    {
        // A blank key does not change the owner and leaves the ring untouched.
        if (string.IsNullOrWhiteSpace(accountKey))
            return;
        string normalized = accountKey.Trim();
        lock (ReplyGate)
        {
            // The same account (compared after trimming) keeps its replies. A different one starts
            // with an empty ring.
            if (string.Equals(_replyOwnerKey, normalized, StringComparison.Ordinal))
                return;
            RecentReplies.Clear();
            _replyOwnerKey = normalized;
        }
    }

    /// <summary>
    /// Returns a copy, so callers can read it after the lock is released while new replies keep
    /// arriving.
    /// </summary>
    public static string[] SnapshotServerReplies()
    {
        lock (ReplyGate)
            return RecentReplies.ToArray();
    }

    #endregion

    #region Composition

    /// <summary>
    /// "SUP-" plus the first 8 hex digits of a new GUID, upper-cased, for example "SUP-3F9A0C1B".
    /// </summary>
    public static string GenerateReferenceId()
    {
        return "SUP-"
            + Guid.NewGuid().ToString("N").Substring(0, 8)
                .ToUpperInvariant();
    }

    private static DateTime UtcNow()
    {
        return DateTime.UtcNow;
    }

    /// <summary>
    /// Drops whole secret-bearing lines and strips secret values. Never removes the
    /// key: "receipt validation failed" and similar diagnostics must survive.
    /// </summary>
    public static string SanitizeLine(string raw)
    {
        // Returns an empty string rather than null for any input that is dropped, so callers test
        // Length instead of null.
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        // Line breaks and <br> become spaces first so a tag cannot be split across lines, then
        // every <...> markup tag is removed and the result trimmed.
        string notag = RichTextTag.Replace(
            raw.Replace("<br>", " ")
                .Replace('\r', ' ')
                .Replace('\n', ' '),
            string.Empty).Trim();
        if (notag.Length == 0)
            return string.Empty;

        if (AlwaysDropLineKeyword.IsMatch(notag))
            return string.Empty;

        string scrubbed = LoginGrantToken.Replace(notag,
            "welcome-access-granted,[redacted]");
        scrubbed = GoogleOrderId.Replace(scrubbed, "[order-redacted]");
        // Each replacement leaves a placeholder that RedactedSecretAfterKeyword accepts, so these
        // lines survive the keyword check below.
        scrubbed = PurchaseReceiptField.Replace(scrubbed, "$1[redacted]");

        // A second, shared sanitizer runs on the scrubbed text; its empty result drops the line.
        // The drop-keyword check is repeated on its output.
        string lineScrubbedSelf = BugReportRequest.SanitizeLine(scrubbed);
        if (string.IsNullOrEmpty(lineScrubbedSelf))
            return string.Empty;
        if (AlwaysDropLineKeyword.IsMatch(lineScrubbedSelf))
            return string.Empty;

        // Every occurrence of a sensitive word must pass. One unredacted occurrence drops the line
        // even if others were redacted.
        foreach (Match match in SensitiveLineKeyword.Matches(lineScrubbedSelf))
        {
            // The match is tested in place: text starting at the keyword for the diagnostic
            // exemption, text after it for a placeholder.
            string tail = lineScrubbedSelf.Substring(match.Index);
            if (SafeReceiptDiagnostic.IsMatch(tail))
                continue;
            string rest = lineScrubbedSelf.Substring(match.Index + match.Length);
            if (!RedactedSecretAfterKeyword.IsMatch(rest))
                return string.Empty;
        }

        return lineScrubbedSelf.Trim();
    }

    /// <summary>Last `maxLines` sanitized non-empty lines (order preserved) from raw log text.</summary>
    public static string LastLogLines(string logSnapshot, int maxLines = FallbackLogLinesMax)
    {
        // Blank input or a non-positive limit gives an empty string.
        if (string.IsNullOrWhiteSpace(logSnapshot) || maxLines <= 0)
            return string.Empty;

        // CRLF, then lone CR, are normalized to LF so every platform's line endings split the same
        // way.
        string[] lines = logSnapshot.Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n');

        List<string> tail = new List<string>(Math.Min(maxLines, lines.Length));
        for (int i = lines.Length - 1; i >= 0 && tail.Count < maxLines; i--)
        {
            string safe = SanitizeLine(lines[i]);
            if (safe.Length > 0)
                tail.Add(safe);
        }

        if (tail.Count == 0)
            return string.Empty;

        // Lines were collected newest-first; reversing restores log order.
        tail.Reverse();
        return string.Join("\n", tail);
    }

    /// <summary>
    /// Unlike LastLogLines this keeps every surviving line, and it returns null rather than empty
    /// when nothing survives, which leaves the upload's log field null.
    /// </summary>
    public static string SanitizeUploadedLog(string rawLog)
    {
        if (string.IsNullOrWhiteSpace(rawLog))
            return null;

        string normalized = rawLog.Replace("\r\n", "\n")
            .Replace('\r', '\n');
        string[] lines = normalized.Split('\n');
        List<string> safeLines = new List<string>(lines.Length);
        for (int i = 0; i < lines.Length; i++)
        {
            string safe = SanitizeLine(lines[i]);
            if (safe.Length > 0)
                safeLines.Add(safe);
        }

        return safeLines.Count > 0 ? string.Join("\n", safeLines) : null;
    }

    /// <summary>Opaque slug allowlisted to [A-Za-z0-9._-], max 40 chars.</summary>
    public static string SafeReasonCode(string reasonCode)
    {
        if (string.IsNullOrWhiteSpace(reasonCode))
            return "support";

        // Example: " Purchase Failed! " becomes "purchase failed!", then "purchase_failed_", and
        // the trimmed underscores leave "purchase_failed". Input made only of disallowed
        // characters falls back to "support".
        string slug = SafeTokenChars.Replace(reasonCode.Trim().ToLowerInvariant(),
            "_").Trim('_');
        return slug.Length == 0
            ? "support"
            : BugReportRequest.Cut(slug, 40);
    }

    /// <summary>
    /// Disallowed characters are removed rather than replaced. The result is passed to
    /// BugReportRequest.Cut with 24; a blank or fully stripped value gets a freshly generated
    /// "SUP-" id.
    /// </summary>
    private static string SafeReference(string referenceId)
    {
        if (string.IsNullOrWhiteSpace(referenceId))
            return GenerateReferenceId();

        string slug = SafeTokenChars.Replace(referenceId.Trim(), string.Empty);
        return slug.Length == 0
            ? GenerateReferenceId()
            : BugReportRequest.Cut(slug, 24);
    }

    /// <summary>
    /// Same stripping as SafeReference with a limit of 48, but missing ids stay empty instead of
    /// being generated, so Compose can omit the line.
    /// </summary>
    private static string SafeOptionalId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        string slug = SafeTokenChars.Replace(value.Trim(), string.Empty);
        return slug.Length == 0
            ? string.Empty
            : BugReportRequest.Cut(slug, 48);
    }

    /// <summary>
    /// Composes the support email. Detail keys are English.
    /// </summary>
    public static SupportMessage Compose(SupportContext context)
    {
        // A null context is replaced by an empty one, so every field below takes its default or
        // runtime fallback.
        SupportContext ctx = context ?? new SupportContext();
        // The address is re-validated here. An invalid one leaves Email empty and the mailto
        // without a recipient; the body is still composed.
        string address = !string.IsNullOrEmpty(ctx.SupportEmail)
                       && ValidEmail.IsMatch(ctx.SupportEmail.Trim())
            ? ctx.SupportEmail.Trim()
            : string.Empty;

        string reason = SafeReasonCode(ctx.ReasonCode);
        string reference = SafeReference(ctx.ReferenceId);
        // The same value feeds the Time line; ToUniversalTime converts a local-kind time supplied
        // by the caller.
        DateTime now = (ctx.UtcTime ?? UtcNow()).ToUniversalTime();

        string subject = "[Cyrolin support] "
                       + reason + " " + reference;

        // Null fields fall back to live Unity values. Empty strings do not, because ?? only
        // replaces null.
        string version = SanitizeLine(ctx.ClientVersion ?? Application.version);
        string build = SanitizeLine(ctx.ClientBuild ?? BuildInfo.Identity);
        string platform = SanitizeLine(ctx.Platform ?? Application.platform.ToString());
        string device = SanitizeLine(ctx.DeviceModel ?? SystemInfo.deviceModel);
        string os = SanitizeLine(ctx.DeviceOs ?? SystemInfo.operatingSystem);
        string server = SanitizeLine(ctx.ServerName);
        // ServerName has no runtime fallback, so a missing or fully redacted name reads "not
        // connected".
        if (string.IsNullOrEmpty(server))
            server = "not connected";

        string refusalCode = SanitizeLine(ctx.RefusalCode);
        string refusalText = SanitizeLine(ctx.RefusalText);

        StringBuilder sb = new StringBuilder(1024);
        sb.AppendLine(L("ui.support.email.intro", "Tap Send to send this message to Cyrolin Online support."));
        sb.AppendLine(L("ui.support.email.describe", "Add any extra details here (optional):"));
        // Two blank lines give the player space to type above the details block.
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine("--- Support details (English) ---");
        sb.AppendLine("Reference ID: " + reference);
        string originalRequestId = SafeOptionalId(ctx.OriginalRequestId);
        if (originalRequestId.Length > 0)
            sb.AppendLine("Original report request ID: " + originalRequestId);
        sb.AppendLine("Reason code: " + reason);
        if (0 < refusalCode.Length)
            sb.AppendLine("Refusal code: " + refusalCode);
        if (0 < refusalText.Length)
            sb.AppendLine("Refusal text: " + refusalText);
        sb.AppendLine("Time (UTC): "
            + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            + " UTC");
        sb.AppendLine("Client: "
            + version + (string.IsNullOrEmpty(build)
                ? string.Empty
                : " (" + build + ")"));
        sb.AppendLine("Platform: " + platform);
        sb.AppendLine("Device: " + device);
        sb.AppendLine("OS: " + os);
        sb.AppendLine("Server: " + server);

        string hero = SanitizeLine(ctx.HeroName);
        // A hero chosen from the hero list still prints while signed out. "Signed in: no" appears
        // only when there is neither a session nor a hero.
        if (ctx.SignedIn || hero.Length > 0)
        {
            // AccountReference is null when signed out and sanitizes to empty, so no account line
            // appears in that case.
            string account = SanitizeLine(ctx.AccountReference);
            if (0 < hero.Length)
                sb.AppendLine("Hero: " + hero);
            if (0 < account.Length)
                sb.AppendLine("Account ref: " + account);
        }
        else
        {
            sb.AppendLine("Signed in: no");
        }

        if (!ctx.IncludeLogs)
        {
            sb.AppendLine("Logs: not included");
        }
        else if (ctx.LogsUploaded)
        {
            sb.AppendLine("Logs: uploaded with reference " + reference);
        }
        else
        {
            // Only without an upload do replies and log lines go into the body itself.
            string replies = FormatReplies(ctx.LastServerReplies);
            if (0 < replies.Length)
            {
                sb.AppendLine();
                sb.AppendLine("--- Recent server replies ---");
                sb.AppendLine(replies);
            }

            // RecentLogHeader precedes the excerpt so TruncateForMailto can find where the log
            // starts.
            string log = LastLogLines(ctx.RecentLogText, FallbackLogLinesMax);
            if (0 < log.Length)
            {
                sb.AppendLine();
                sb.AppendLine(RecentLogHeader);
                sb.AppendLine(log);
            }
            else
            {
                sb.AppendLine("Logs: none available");
            }
        }

        // Truncation runs before URL escaping, so the escaped mailto can still be longer than
        // MaxMailtoBodyChars.
        string body = TruncateForMailto(sb.ToString(), MaxMailtoBodyChars);
        string mailto = "mailto:"
            + address + "?subject="
            + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body);

        return new SupportMessage
        {
            Email = address,
            Subject = subject,
            Body = body,
            MailtoUri = mailto,
            ReferenceId = reference,
            ReasonCode = reason,
            LogsUploaded = ctx.LogsUploaded,
        };
    }

    /// <summary>
    /// Null, empty or fully dropped input gives an empty string, which callers use to skip the
    /// section heading.
    /// </summary>
    private static string FormatReplies(string[] replies)
    {
        if (replies == null || replies.Length == 0)
            return string.Empty;

        List<string> safeLines = new List<string>(replies.Length);
        foreach (string reply in replies)
        {
            string safe = SanitizeLine(reply);
            if (safe.Length > 0)
                safeLines.Add(safe);
        }

        return safeLines.Count > 0
            ? string.Join("\n", safeLines)
            : string.Empty;
    }

    /// <summary>
    /// Keeps the details head intact and trims the oldest log lines when possible.
    /// </summary>
    private static string TruncateForMailto(string body, int maxChars)
    {
        if (string.IsNullOrEmpty(body) || body.Length <= maxChars)
            return body ?? string.Empty;

        const string MarkerHeader = RecentLogHeader;
        int marker = body.IndexOf(MarkerHeader, StringComparison.Ordinal);
        // The log header must exist and start at least 120 characters before the limit; otherwise
        // the body is simply cut at maxChars.
        if (0 <= marker && marker < maxChars - 120)
        {
            string head = body.Substring(0, marker);
            string tailSource = body.Substring(marker + MarkerHeader.Length);
            // The 32 characters of slack cover the 19-character truncation marker. Example with
            // maxChars 7500, a head of 1000 and the 34-character header: room is 6434, and the
            // result is 1000 + 34 + 19 + 6434 = 7487 characters.
            int room = maxChars - head.Length - MarkerHeader.Length - 32;
            // When the log tail already fits (room at least its length), it is kept whole even
            // though the body exceeded the limit through other sections.
            if (0 < room && room < tailSource.Length)
                tailSource = "\n[...truncated...]\n"
                    + tailSource.Substring(tailSource.Length - room);
            return head + MarkerHeader + tailSource;
        }

        return body.Substring(0, maxChars);
    }

    #endregion

    #region Unity integration: collect runtime context, dispatch, fallback popup

    /// <summary>Collects context without opening mail or touching the network.</summary>
    public static SupportContext BuildRuntimeContext(
        ObjectHelper owner,
        string reasonCode,
        string refusalCode,
        string refusalText,
        string originalRequestId = null,
        bool includeLogs = true,
        string heroListHero = null)
    {
        // Only reads state apart from BindAccount, which resets the reply ring when a new
        // signed-in account is seen, before the ring is snapshotted below.
        ObjectHelper helper = owner ?? ObjectHelper.Current;
        PlayerGeneral player = CurrentAuthenticatedPlayer(helper);
        PlayerAccountInfo account = player != null ? player.GetComponent<PlayerAccountInfo>() : null;
        // Signed in needs both an authenticated, owned player and its PlayerAccountInfo component.
        bool signedIn = player != null && account != null;
        if (signedIn)
            BindAccount(AccountKeyFor(account));

        SupportContext context = new SupportContext
        {
            ReasonCode = reasonCode,
            RefusalCode = refusalCode,
            RefusalText = refusalText,
            OriginalRequestId = originalRequestId,
            SupportEmail = CurrentEmail(helper),
            ClientVersion = Application.version,
            ClientBuild = BuildInfo.Identity,
            Platform = Application.platform.ToString(),
            DeviceModel = SystemInfo.deviceModel,
            DeviceOs = SystemInfo.operatingSystem,
            ServerName = CurrentServerName(helper),
            SignedIn = signedIn,
            HeroName = signedIn
                ? account.PlayerNickname
                : heroListHero,
            AccountReference = signedIn ? AccountReferenceFor(account) : null,
            LastServerReplies = SnapshotServerReplies(),
            IncludeLogs = includeLogs,
            RecentLogText = !includeLogs
                ? null
                : signedIn
                    ? BugReportLog.Snapshot()
                    : BugReportLog.SnapshotSince(SignedOutLogMark()),
        };

        return context;
    }

    /// <summary>
    /// Opens the support page when enabled; otherwise gathers context and, with an authenticated
    /// player, uploads the log bundle first before dispatching the email.
    /// </summary>
    public static void StartSupportFlow(
        ObjectHelper owner,
        string reasonCode,
        string refusalCode,
        string refusalText,
        string originalRequestId = null,
        bool includeLogs = true,
        string heroListHero = null)
    {
        // Order: page, then the no-mail fallbacks, then mail. Bug-report reasons reach the bug
        // panel from either the page path or the no-mail path.
        ObjectHelper helper = owner ?? ObjectHelper.Current;
        if (PageOn(helper))
        {
            OpenSupportPage(helper, reasonCode);
            return;
        }

        if (!MailOn(helper))
        {
            if (IsBugReason(reasonCode))
            {
                OpenBugReport();
                return;
            }

            ShowUnavailablePopup(helper);
            return;
        }

        SupportContext context = BuildRuntimeContext(
            helper,
            reasonCode,
            refusalCode,
            refusalText,
            originalRequestId,
            includeLogs,
            heroListHero);

        // Coroutines need an active, enabled component, so an inactive helper or a missing session
        // falls back to dispatching straight away without an upload.
        if (helper != null && helper.isActiveAndEnabled && CurrentAuthenticatedPlayer(helper) != null)
        {
            // A second request while an upload is waiting is ignored entirely: no mail, no popup.
            if (_inFlight)
                return;
            helper.StartCoroutine(UploadThenDispatch(helper, context));
        }
        else
        {
            DispatchMessage(helper, context);
        }
    }

    /// <summary>
    /// Set and cleared only by UploadThenDispatch, in a try/finally around its whole body.
    /// </summary>
    private static bool _inFlight;

    public static string OpenSupportPage(ObjectHelper owner, string reasonCode)
    {
        if (IsBugReason(reasonCode))
        {
            OpenBugReport();
            return null;
        }

        // A null owner gives an empty root, producing a relative URL that TryOpenUrl will refuse.
        string url = PageUrl(owner != null ? owner._endpoint_LoginServer : null, reasonCode, LocalizationManager.Language);
        TryOpenUrl(url);
        // The popup is shown whether or not the browser opened, so the player can always copy the
        // link.
        ShowPageFallbackPopup(owner, url);
        return url;
    }

    private static void OpenBugReport()
    {
        BugReportPanelController.Instance?.OpenFromSettings(null);
    }

    public static bool ShowUnavailablePopup(ObjectHelper owner)
    {
        if (owner == null)
            return false;

        return SharedPopupController.Show(owner, () => new SharedPopupController.Content
        {
            Title = ButtonLabel(),
            Message = L("ui.support.unavailable",
                "Help is not available now. Try again later."),
            HideConfirm = true,
            Cancel = L("ui.frontdoor.close", "Close"),
        }, null, null);
    }

    private static bool TryOpenUrl(string url)
    {
        // Only https URLs are passed to the OS; anything else returns false and relies on the
        // popup.
        if (!url.StartsWith("https://", StringComparison.Ordinal))
            return false;
        try
        {
            Application.OpenURL(url);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool ShowPageFallbackPopup(ObjectHelper owner, string url)
    {
        if (owner == null || string.IsNullOrEmpty(url))
            return false;

        // The content factory is a lambda, so the popup builds its localized text itself. The
        // confirm action copies the URL and shows a timed notice.
        return SharedPopupController.Show(owner, () => new SharedPopupController.Content
        {
            Title = ButtonLabel(),
            Message = L("ui.support.page.message",
                "Open this page in your browser:"),
            Subject = url,
            Confirm = L("ui.support.fallback.copy",
                "Copy"),
            Cancel = L("ui.frontdoor.close", "Close"),
            ConfirmFirst = true,
        }, () => CopyToClipboard(owner, url,
            () => L("ui.support.page.copied",
                "Link copied.")), null);
    }

    /// <summary>
    /// Builds the account-bound bug report bundle carrying the sanitized log and support context.
    /// </summary>
    public static BugReportRequest BuildLogUploadRequest(
        ObjectHelper helper,
        SupportContext context,
        string rawLogOverride = null)
    {
        // Updated by BugReportLog.Freeze only when no override is given. An override always
        // reports not truncated.
        bool truncated = false;
        string raw = context.IncludeLogs
            ? (rawLogOverride ?? BugReportLog.Freeze(out truncated))
            : null;
        // With logs excluded the raw text is null, so the bundle carries a null log.
        string safeLog = SanitizeUploadedLog(raw);

        string replies = FormatReplies(context.LastServerReplies);
        string server = CurrentServerName(helper);
        string safeOriginal = SafeOptionalId(context.OriginalRequestId);
        // Plain-text note for support staff: reason slug, original id, sanitized refusal code and
        // text, and recent replies, each added only when present.
        string note = "Support contact request."
            + "\n"
            + "Reason: "
            + SafeReasonCode(context.ReasonCode)
            + (safeOriginal.Length == 0
                ? string.Empty
                : "\nOriginal report request ID: " + safeOriginal)
            + (string.IsNullOrEmpty(context.RefusalCode)
                ? string.Empty
                : "\nCode: " + SanitizeLine(context.RefusalCode))
            + (string.IsNullOrEmpty(context.RefusalText)
                ? string.Empty
                : "\nMessage: " + SanitizeLine(context.RefusalText))
            + (string.IsNullOrEmpty(replies)
                ? string.Empty
                : "\n\nRecent server replies:\n" + replies);

        BugReportRequest request = new BugReportRequest
        {
            category = "other",
            title = BugReportRequest.Cut(
                "[Support] " + SafeReasonCode(context.ReasonCode),
                80),
            text = BugReportRequest.Cut(note, 2000),
            device = new BugReportDevice
            {
                model = BugReportRequest.Cut(SystemInfo.deviceModel, 64),
                os = BugReportRequest.Cut(SystemInfo.operatingSystem, 64),
                screen = Screen.width + "x" + Screen.height,
                client_version = BugReportRequest.Cut(Application.version, 32),
                client_build = BugReportRequest.Cut(BuildInfo.Identity, 48),
                server = BugReportRequest.Cut(server, 32),
            },
            log = safeLog,
            log_truncated = truncated,
            context = BugReportLog.Context(
                ("platform",
                    Application.platform.ToString()),
                ("reason",
                    SafeReasonCode(context.ReasonCode))),
            captured_utc = BugReportRequest.Cut(
                UtcNow().ToString("O",
                    CultureInfo.InvariantCulture),
                40),
        };
        // Runs on the finished request so it sees every field at once.
        BugReportLog.FitWire(request);
        return request;
    }

    /// <summary>Composes the message, then routes to email or the fallback popup.</summary>
    public static SupportMessage DispatchMessage(ObjectHelper owner, SupportContext context)
    {
        // Logs are written to a temp file only when they were not uploaded, so an uploaded bundle
        // is not duplicated on disk.
        SupportMessage message = Compose(context);
        if (!message.LogsUploaded)
            message.LogFilePath = TryWriteSanitizedLogFile(message.ReferenceId,
                context != null ? context.RecentLogText : null);

        // Falls back to ObjectHelper.Current for the popup when no owner was passed.
        if (!TryOpenEmailOrShare(message))
            ShowFallbackPopup(owner ?? ObjectHelper.Current, message);

        return message;
    }

    private static string TryWriteSanitizedLogFile(string referenceId, string rawLogText)
    {
        // The file gets the same 50 sanitized lines as the mail excerpt, never the full raw log.
        string lines = LastLogLines(rawLogText, FallbackLogLinesMax);
        if (string.IsNullOrEmpty(lines))
            return null;

        try
        {
            string directory = Application.temporaryCachePath;
            if (string.IsNullOrEmpty(directory))
                return null;

            Directory.CreateDirectory(directory);
            // The name uses SafeReference, so only [A-Za-z0-9._-] reach the path, for example
            // "cyrolin-support-SUP-3F9A0C1B.txt".
            string path = Path.Combine(directory, "cyrolin-support-" + SafeReference(referenceId) + ".txt");

            // UTF-8 without a byte-order mark. Any IO failure below returns null rather than
            // throwing into the support flow.
            File.WriteAllText(path, lines, new UTF8Encoding(false));
            return path;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Check the handler before launch; never launch without one.</summary>
    public static bool TryOpenWithHandlerCheck(Func<bool> hasMailHandler, Func<bool> launchMail)
    {
        // Missing delegates count as "no handler". Exceptions from either delegate are also turned
        // into false.
        if (null == hasMailHandler || null == launchMail)
            return false;

        try
        {
            if (!hasMailHandler())
                return false;
            return launchMail();
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool TryOpenEmailOrShare(SupportMessage message)
    {
        if (message == null || string.IsNullOrEmpty(message.MailtoUri))
            return false;

        // Only the Windows association check and ShellExecute route is used here.
        return TryOpenWindowsMailto(message.MailtoUri);
    }

    /// <summary>
    /// Checks that the system has an application registered to open mailto links.
    /// </summary>
    private static bool HasWindowsMailtoHandler()
    {
        // First call passes a null buffer so the API reports the required length in size. A zero
        // length means no executable is registered for the mailto "open" verb.
        uint size = 0;
        AssocQueryStringW(
            AssocFlagsNone,
            AssocStrExecutable,
            "mailto",
            "open",
            null,
            ref size);
        if (size == 0)
            return false;
        // Second call fills a buffer of exactly the reported size. Success needs an OK result and
        // a non-empty path.
        StringBuilder value = new StringBuilder((int) size);
        return AssocQueryStringW(
                AssocFlagsNone,
                AssocStrExecutable,
                "mailto",
                "open",
                value,
                ref size) == SOk
            && 0 < value.Length;
    }

    private static bool TryOpenWindowsMailto(string mailtoUri)
    {
        return TryOpenWithHandlerCheck(
            HasWindowsMailtoHandler,
            () =>
            {
                IntPtr result = ShellExecuteW(
                    IntPtr.Zero,
                    "open",
                    mailtoUri,
                    null,
                    null,
                    SwShowNormal);
                return result.ToInt64() > ShellExecuteSuccessThreshold;
            });
    }

    /// <summary>
    /// Native iOS compose first when a log file exists; otherwise the standard mailto.
    /// Never substitutes a different address.
    /// </summary>
    public static bool TryDispatchIosMail(
        SupportMessage message,
        Func<bool> canSendMail,
        Func<string, string, string, string, bool> composeMail,
        Func<bool> canOpenMailto,
        Func<string, bool> openMailto,
        Func<string, bool> fileExists = null)
    {
        // An address is required here, so a mailto without a recipient is never opened on this
        // path.
        if (message == null || string.IsNullOrEmpty(message.Email)
            || string.IsNullOrEmpty(message.MailtoUri))
            return false;

        // The attachment route is tried only when the log was not uploaded and its temp file still
        // exists. fileExists can be replaced to test this without disk access.
        bool hasLog = !message.LogsUploaded
                      && !string.IsNullOrEmpty(message.LogFilePath)
                      && (fileExists ?? File.Exists)(message.LogFilePath);
        if (hasLog && TryOpenWithHandlerCheck(
                canSendMail,
                () => composeMail != null && composeMail(
                    message.Email,
                    message.Subject,
                    message.Body,
                    message.LogFilePath)))
            return true;

        // Reached when there is no log file or native compose was unavailable or failed; uses the
        // same mailto with the same address.
        return TryOpenWithHandlerCheck(
            canOpenMailto,
            () => openMailto != null && openMailto(message.MailtoUri));
    }

    /// <summary>
    /// No mail handler: contact popup with a copy action.
    /// </summary>
    public static bool ShowFallbackPopup(ObjectHelper owner, SupportMessage message)
    {
        if (owner == null || message == null)
            return false;

        // The copied text carries recipient, subject, reference and the full body, so the player
        // can paste it into any mail client.
        string clipboardText = "To: "
                             + message.Email + "\n"
                             + "Subject: " + message.Subject + "\n"
                             + "Reference ID: " + message.ReferenceId
                             + "\n\n"
                             + message.Body;

        return SharedPopupController.Show(owner, () => new SharedPopupController.Content
        {
            Title = L("ui.support.fallback.title",
                "Contact support"),
            Message = L("ui.support.fallback.message",
                "No email app was found. Send an email to this address with your reference ID."),
            Subject = message.Email,
            Detail = string.Format(L("ui.support.fallback.ref",
                "Reference ID: {0}"), message.ReferenceId),
            Confirm = L("ui.support.fallback.copy",
                "Copy"),
            Cancel = L("ui.frontdoor.close",
                "Close"),
            ConfirmFirst = true,
        }, () => CopyToClipboard(owner, clipboardText,
            () => L("ui.support.fallback.copied",
                "Support details copied.")), null);
    }

    private static void CopyToClipboard(ObjectHelper owner, string text, Func<string> notice)
    {
        // The copy always happens; only the notice needs an owner.
        GUIUtility.systemCopyBuffer = text;
        // The object cast makes this a plain reference check instead of Unity's overloaded
        // equality, which treats destroyed objects as null.
        if ((object) owner != null)
            owner.NotificationHandler?.UpdateLocalizedInfoTimed(notice,
                4f);
    }

    #endregion

    #region Gathering helpers (read-only)

    private static PlayerGeneral CurrentAuthenticatedPlayer(ObjectHelper helper)
    {
        // Requires a connected and authenticated Mirror client before looking at the local player.
        NetworkConnection connection = NetworkClient.connection;
        if (!NetworkClient.isConnected || connection == null || !connection.isAuthenticated)
            return null;

        GameObject local = helper != null ? helper.LocalPlayerObject : null;
        if (local == null)
            return null;
        if (!local.TryGetComponent(out PlayerGeneral player)
            || !local.TryGetComponent(out NetworkIdentity identity))
            return null;

        // Returns the player only when this client owns its NetworkIdentity.
        return identity.isOwned ? player : null;
    }

    private static string CurrentServerName(ObjectHelper helper)
    {
        // Any missing link in the feed chain gives an empty name, which Compose shows as "not
        // connected".
        if (helper == null || helper.RemoteData_list == null
                           || helper.RemoteData_list.Count == 0
                           || helper.RemoteData_list[0]?.all_worlds == null)
            return string.Empty;

        // Returns the first server in feed order that the helper reports as current; a null name
        // becomes empty.
        foreach (RemoteData.Worlds world in helper.RemoteData_list[0].all_worlds)
        {
            if (world?.servers == null) continue;
            foreach (RemoteData.Servers server in world.servers)
            {
                if (helper.IsCurrentServer(server))
                    return server.name ?? string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>Detects text that mentions contacting support.</summary>
    public static bool MentionsSupport(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Case-insensitive substring checks against fixed English, Portuguese and Spanish phrases.
        // Any single hit is enough.
        return text.IndexOf("contact support",
                   StringComparison.OrdinalIgnoreCase) >= 0
               || text.IndexOf("ask support",
                   StringComparison.OrdinalIgnoreCase) >= 0
               || text.IndexOf("fale com o suporte",
                   StringComparison.OrdinalIgnoreCase) >= 0
               || text.IndexOf("contacta con soporte",
                   StringComparison.OrdinalIgnoreCase) >= 0
               || text.IndexOf("contacta con el soporte",
                   StringComparison.OrdinalIgnoreCase) >= 0
               || text.IndexOf("consulta al soporte",
                   StringComparison.OrdinalIgnoreCase) >= 0
               || text.IndexOf("pide al soporte",
                   StringComparison.OrdinalIgnoreCase) >= 0
               || text.IndexOf(
                   "ponte en contacto con soporte",
                   StringComparison.OrdinalIgnoreCase) >= 0
               || text.IndexOf(
                   "ponte en contacto con el soporte",
                   StringComparison.OrdinalIgnoreCase) >= 0
               || text.IndexOf("get help",
                   StringComparison.OrdinalIgnoreCase) >= 0
               || text.IndexOf("obter ajuda",
                   StringComparison.OrdinalIgnoreCase) >= 0
               || text.IndexOf("obtener ayuda",
                   StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string L(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    #endregion

    #region Native mail handler bridge

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint AssocQueryStringW(uint flags, uint str, string pszAssoc, string pszExtra, StringBuilder pszOut, ref uint pcchOut);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr ShellExecuteW(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);

    #endregion

    #region Upload waiting coroutine

    /// <summary>
    /// Collects one bug report result. UploadThenDispatch polls its done flag from the coroutine.
    /// </summary>
    private sealed class BugReportRequestContinuation
    {
        public string requestId;
        public string resultCode;
        public int issueNumber;
        public bool done;

        internal void Complete(string id, string code, int issue)
        {
            // Results for other request ids are ignored, so another report from the same player
            // cannot complete this wait.
            if (id != requestId) return;
            resultCode = code; issueNumber = issue; done = true;
        }
    }

    /// <summary>
    /// With an authenticated session, upload one account-bound bug report and wait up to 8 s for
    /// its result before opening mailto/fallback.
    /// </summary>
    private static IEnumerator UploadThenDispatch(ObjectHelper helper, SupportContext context)
    {
        // Cleared in the outer finally on every exit, so StartSupportFlow accepts new requests
        // again afterwards.
        _inFlight = true;
        try
        {
            // Re-checked because the session may have changed between StartSupportFlow and the
            // coroutine's first step. Without a player, mail is dispatched with no upload.
            PlayerGeneral player = CurrentAuthenticatedPlayer(helper);
            if (player != null)
            {
                BugReportRequestContinuation pending = new BugReportRequestContinuation();
                pending.requestId = Guid.NewGuid().ToString("N");
                pending.done = false;
                pending.resultCode = null;
                pending.issueNumber = 0;
                // Subscribes before submitting so a result arriving in the same frame is not
                // missed.
                player.BugReportResult += pending.Complete;
                try
                {
                    BugReportRequest request = BuildLogUploadRequest(helper, context);
                    player.SubmitBugReport(pending.requestId, request, null);
                    double deadline = Time.realtimeSinceStartupAsDouble
                        + UploadTimeoutSeconds;
                    // Waits one frame per loop until the result arrives, 8 real seconds pass
                    // (unaffected by time scale), or the authenticated player changes or
                    // disconnects.
                    while (!pending.done
                           && Time.realtimeSinceStartupAsDouble < deadline
                           && CurrentAuthenticatedPlayer(helper) == player)
                        yield return null;
                }
                finally
                {
                    // Unsubscribes on every exit from the wait, so late results do not touch a
                    // finished continuation.
                    player.BugReportResult -= pending.Complete;
                }

                // Only a "created" result with a positive issue number counts. Otherwise the
                // context keeps its reference and logs go into the mail. Example: issue 417 gives
                // "BR-417", which SafeReference passes unchanged.
                if (pending.done && pending.resultCode == "created"
                    && pending.issueNumber > 0)
                {
                    context.ReferenceId = "BR-" + pending.issueNumber;
                    context.LogsUploaded = true;
                }
            }

            DispatchMessage(helper, context);
        }
        finally
        {
            _inFlight = false;
        }
    }

    #endregion
}
