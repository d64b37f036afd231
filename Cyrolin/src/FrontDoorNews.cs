/*
 * Chooses the news feeds for each language, decides whether a translated feed may replace the
 * English one, and checks that text is readable before showing it. A translation starts with a
 * marker holding the SHA-256 of its English source. Pick accepts the translation only when that
 * digest matches and the body passes IsReadableNews. Sprite tags are rebuilt from the approved
 * Icons list, and any rich-text tag outside NewsTags makes text unreadable. Per-owner Message
 * state holds the accepted text, the failure resolver, and the download and retry flags, and
 * MarkShown persists accepted text under CacheKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

public static partial class FrontDoorNews
{
    public const string CacheKey = "frontdoor.news.last_shown.v1";
    public const string GuideSiteUrl = "";
    private static readonly Regex WikiTargetQuery = new Regex(@"(?:^|[?&])target=wiki(?:&|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex SourceMark = new Regex(@"^\uFEFF?[ \t]*<!--[ \t]*en:([0-9A-Fa-f]{64})[ \t]*-->[ \t]*(?:\r\n?|\n)?", RegexOptions.CultureInvariant);
    private sealed class Message { public string accepted; public string shown; public bool failed; public bool running; public bool retry; public bool requesting; public int completedDownloads; public Func<string> resolve = () => ""; }
    private static readonly ConditionalWeakTable<ObjectHelper, Message> messages = new ConditionalWeakTable<ObjectHelper, Message>();

    public static bool IsWikiUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        Uri uri;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)) return false;
        // The official wiki.
        if (string.Equals(uri.Host, "wiki.gamesite.example", StringComparison.OrdinalIgnoreCase)) return true;
        // The website wiki route. Keep this to the marked wiki target instead of guessing article paths.
        return string.Equals(uri.Host, "gamesite.example", StringComparison.OrdinalIgnoreCase) &&
               uri.AbsolutePath.TrimEnd('/').Equals("/links", StringComparison.OrdinalIgnoreCase) &&
               WikiTargetQuery.IsMatch(uri.Query ?? string.Empty);
    }
    public static string ResolveNewsLinkUrl(string url)
    {
        // Wiki links map to GuideSiteUrl, or to null while it is blank. Any other URL passes
        // through unchanged.
        if (!IsWikiUrl(url)) return url;
        return string.IsNullOrWhiteSpace(GuideSiteUrl) ? null : GuideSiteUrl;
    }
    public static string[] FeedPaths(string language)
    {
        // The English feed always comes first, and the two listed languages add their own feed
        // after it.
        if (language == "PortugueseBR") return new[] { "/news.php", "/news_pt.php" };
        if (language == "Spanish") return new[] { "/news.php", "/news_es.php" };
        return new[] { "/news.php" };
    }
    public static string Pick(string english, string translation)
    {
        // A null translation, a missing marker, or a digest that differs from the current English
        // all return the English text.
        Match mark = translation == null ? Match.Empty : SourceMark.Match(translation);
        if (!mark.Success || !string.Equals(mark.Groups[1].Value, SourceDigest(english), StringComparison.OrdinalIgnoreCase)) return english;
        // The marker, together with its optional BOM, spaces and one line break, is cut off before
        // the body is checked.
        string body = translation.Substring(mark.Length);
        return IsReadableNews(body) ? body : english;
    }
    public static string SourceDigest(string english)
    {
        // The BOM, line endings and outer whitespace are normalized first, so the same English
        // hashes alike with CRLF or LF. The result is 64 lowercase hex digits, the form the marker
        // pattern expects.
        string source = (english ?? "").TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", "").ToLowerInvariant();
    }
    public static void Write(ObjectHelper owner, Func<string> resolve)
    {
        messages.GetOrCreateValue(owner).resolve = resolve;
    }
    public static readonly string[] Icons = { "bug_report_v3", "guild_modpanel_discord" };
    // Match tags as tokens, not by finding the next > later in the document.
    private static readonly Regex SpriteTags = new Regex(@"<[ \t]*/?[ \t]*sprite(?![A-Za-z0-9_-])(?:[^<>\r\n]*>|(?:[ \t]*(?:[A-Za-z0-9_-]+[ \t]*)?=[ \t]*(?:""[^""<>\r\n]*""|[^\s<>]+))*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex ApprovedSprite = new Regex(@"^<[ \t]*sprite[ \t]+name[ \t]*=[ \t]*(?<quote>""?)(?<name>[A-Za-z0-9_]+)\k<quote>[ \t]*/?[ \t]*>$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static string SpriteName(string tag)
    {
        // A tag that does not match gives an empty name, which is not in Icons, so the method
        // returns null.
        string name = ApprovedSprite.Match(tag).Groups["name"].Value;
        return Array.IndexOf(Icons, name) >= 0 ? name : null;
    }
    private static string SanitizeSprites(string text, bool forDisplay = false)
    {
        // Unapproved sprite tags are removed and approved ones are rebuilt in a fixed form. For
        // example, <sprite name=bug_report_v3/> becomes <sprite name="bug_report_v3">, wrapped in
        // size=100% when forDisplay is set.
        return SpriteTags.Replace(text, tag =>
        {
            string name = SpriteName(tag.Value);
            if (name == null) return string.Empty;
            string value = "<sprite name=\"" + name + "\">";
            return forDisplay ? "<size=100%>" + value + "</size>" : value;
        });
    }
    internal static string FormatForDisplay(string text)
    {
        return NormalizeLines(SanitizeSprites(text, true));
    }
    private static readonly Regex NewsTag = new Regex(@"<\s*/?\s*([A-Za-z!][A-Za-z0-9\-]*)[^<>]*>|<");
    private static readonly HashSet<string> NewsTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "align", "size", "color", "link", "b", "i", "u", "s", "br", "sprite", "mark", "indent", "line-height", "nobr", "sub", "sup", "alpha", "cspace", "font", "font-weight", "margin", "pos", "space", "style", "voffset", "width", "uppercase", "lowercase", "smallcaps", "mspace", "noparse", "line-indent", "strikethrough", "underline" };
    private static readonly Regex NewsError = new Regex(@"^(?:[45]\d\d\s*[-:]?\s*)?(?:service unavailable|temporarily unavailable|internal server error|bad gateway|gateway timeout|database error|access denied|forbidden|not found|please try again)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static bool IsFeedTitle(string line) { return Array.IndexOf(FrontDoor.NewsParser.Titles, line) >= 0; }
    /// <summary>
    /// Readable text uses only known rich-text tags, does not open with a server error and has a
    /// line besides the feed titles. A lone '&lt;' counts as plain text.
    /// </summary>
    private static bool IsReadableSanitizedNews(string text)
    {
        bool foreign = false;
        string plain = NewsTag.Replace(text, tag =>
        {
            if (!tag.Groups[1].Success) return tag.Value;
            // One tag name outside NewsTags makes the whole text unreadable. Known tags are
            // stripped so that only visible text is tested.
            if (!NewsTags.Contains(tag.Groups[1].Value)) foreign = true;
            return string.Empty;
        });
        if (foreign) return false;
        bool first = true;
        foreach (string raw in NormalizeLines(plain).Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            // Only the first non-empty line is tested for a server error phrase. For example, a
            // first line of "503 Service Unavailable" rejects the text.
            if (first && NewsError.IsMatch(line)) return false;
            first = false;
            if (!IsFeedTitle(line)) return true;
        }
        return false;
    }
    public static bool IsReadableNews(string text)
    {
        return IsReadableSanitizedNews(SanitizeSprites(text ?? ""));
    }
    private static readonly Regex NewsLineBreak = new Regex("<br\\s*/?>|\\r\\n?|\\n", RegexOptions.IgnoreCase);
    internal static string NormalizeLines(string text)
    {
        return NewsLineBreak.Replace(text, "\n");
    }

    public static bool Accept(ObjectHelper owner, string text)
    {
        // The text is sanitized before storing, so accepted holds the cleaned form that MarkShown
        // later persists.
        text = SanitizeSprites(text ?? "");
        if (!IsReadableSanitizedNews(text)) return false;
        Message state = messages.GetOrCreateValue(owner);
        // Any change of accepted text resets the start gate, so menu entry waits on the news
        // again.
        if (state.accepted != text) FrontDoorStartGate.Reset();
        state.accepted = text;
        state.failed = false;
        return true;
    }
    public static void Fail(ObjectHelper owner, Func<string> reason)
    {
        Message state = messages.GetOrCreateValue(owner);
        // When nothing is accepted yet, the cached last-shown news is tried. An empty or
        // unreadable cache leaves accepted null, and FailureText then shows the reason.
        if (state.accepted == null) Accept(owner, FrontDoorPreferences.Read(CacheKey));
        state.resolve = reason;
        state.failed = true;
    }
    public static bool HasFailed(ObjectHelper owner)
    {
        return messages.GetOrCreateValue(owner).failed;
    }
    public static string FailureText(ObjectHelper owner)
    {
        return messages.GetOrCreateValue(owner).resolve() ?? "";
    }
    public static void MarkShown(ObjectHelper owner)
    {
        Message state = messages.GetOrCreateValue(owner);
        string text = state.accepted;
        // Returns early when nothing is accepted or this text was already marked. It skips the
        // write when the cache already holds the text, which avoids repeated PlayerPrefs saves.
        if (text == null || state.shown == text) return;
        state.shown = text;
        if (FrontDoorPreferences.Read(CacheKey) == text) return;
        FrontDoorPreferences.Write(CacheKey, text);
        PlayerPrefs.Save();
    }
    public static bool BeginDownload(ObjectHelper owner)
    {
        Message state = messages.GetOrCreateValue(owner);
        // Acts as a single-run lock: a false result tells the caller a download is already
        // running.
        if (state.running) return false;
        state.running = true;
        return true;
    }
    public static void EndDownload(ObjectHelper owner)
    {
        messages.GetOrCreateValue(owner).running = false;
    }
    public static void BeginRequest(ObjectHelper owner)
    {
        messages.GetOrCreateValue(owner).requesting = true;
    }
    public static void EndRequest(ObjectHelper owner)
    {
        messages.GetOrCreateValue(owner).requesting = false;
    }
    public static bool IsRequesting(ObjectHelper owner)
    {
        return messages.GetOrCreateValue(owner).requesting;
    }
    public static int CompletedDownloads(ObjectHelper owner)
    {
        return messages.GetOrCreateValue(owner).completedDownloads;
    }
    public static void CompleteDownload(ObjectHelper owner)
    {
        messages.GetOrCreateValue(owner).completedDownloads++;
    }
    public static bool RequestRetry(ObjectHelper owner)
    {
        Message state = messages.GetOrCreateValue(owner);
        state.retry = true;
        // Always records the request. A true result means the caller may start a download now;
        // otherwise the flag stays set for RetryRequested until ConsumeRetry.
        return !state.running;
    }
    public static bool RetryRequested(ObjectHelper owner)
    {
        return messages.GetOrCreateValue(owner).retry;
    }
    public static void ConsumeRetry(ObjectHelper owner)
    {
        messages.GetOrCreateValue(owner).retry = false;
    }
    public static bool HasAccepted(ObjectHelper owner)
    {
        return messages.GetOrCreateValue(owner).accepted != null;
    }
    public static Func<string> Capture(ObjectHelper owner)
    {
        Message state = messages.GetOrCreateValue(owner);
        string accepted = state.accepted;
        Func<string> resolve = state.resolve;
        // Accepted text wins, and it is captured as a fixed value so later Accept calls do not
        // change the returned function. Without accepted text, the current resolver is returned.
        return accepted == null ? resolve : (Func<string>)(() => accepted);
    }
    public static string Resolve(ObjectHelper owner)
    {
        Message state = messages.GetOrCreateValue(owner);
        // Uses the same precedence as Capture: accepted text, then the resolver's result, then
        // empty.
        return state.accepted ?? state.resolve() ?? "";
    }
}
