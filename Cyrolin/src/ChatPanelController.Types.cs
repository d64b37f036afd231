/*
 * Supports the chat panel with three helpers: a focus keeper for text fields, a sender parser for
 * chat lines, and a link builder for chat text. Parse strips leading badge sprite tags into Sprite
 * icons and splits the line into a name, an optional context and a body. It also unwraps cyan "**
 * ... **" announcements into the same shape. CacheBadges must see a line before Parse can turn its
 * sprite tags into icons, and Parse calls it itself. Linkify turns portal addresses into TMP link
 * tags outside existing links, and Open checks a URL with IsSafe before any prompt or browser
 * call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

public sealed partial class ChatPanelController : MonoBehaviour
{
    /// <summary>
    /// Holds one tab's channel identifiers, type, unread count and pinned or dismissed flags as a
    /// single value.
    /// </summary>
    private struct TabInput
    {
        public IRC_UI.ChatChannels channel; public string irc, name, id;
        public IRC_UI.channel_type type; public int unread; public bool pinned, dismissed;
    }

    private sealed partial class StableTextField
    {
        // Gives focus back to a field that loses it while the player is typing in it.
        readonly TextField field;
        /// <summary>
        /// Each callback lives in a field so that Unwatch can pass the same delegate instance to
        /// UnregisterCallback; a fresh lambda there would not match and would stay registered.
        /// </summary>
        readonly EventCallback<FocusInEvent> focus;
        readonly EventCallback<FocusOutEvent> blur;
        readonly EventCallback<KeyDownEvent> key;
        readonly EventCallback<PointerDownEvent> pointer;
        readonly EventCallback<InputEvent> edit;
        readonly EventCallback<DetachFromPanelEvent> detach;
        /// <summary>
        /// The pending re-focus job, kept so a later event can pause it before it runs.
        /// </summary>
        IVisualElementScheduledItem recovery;
        /// <summary>
        /// Tracked from FocusIn and FocusOut events and read when the scheduled recovery runs.
        /// </summary>
        bool focused;

        internal StableTextField(TextField field)
        {
            this.field = field;
            focus = _ => focused = true;
            blur = e => { focused = false; OnBlur(e); };
            key = OnKey; pointer = OnPointer; edit = OnEdit; detach = OnDetach;
            field.RegisterCallback(focus); field.RegisterCallback(blur);
            // Key and pointer handlers run in the trickle-down phase, so the field sees these
            // events on their way to its inner input element; Unwatch must pass the same phase to
            // remove them.
            field.RegisterCallback(key, TrickleDown.TrickleDown);
            field.RegisterCallback(pointer, TrickleDown.TrickleDown);
            field.RegisterCallback(edit); field.RegisterCallback(detach);
        }

        // On the next tick, a field still on its panel but without focus takes it back.
        void RecoverFocus()
        {
            // Only one recovery is pending at a time, so a burst of keys or edits reschedules
            // instead of stacking jobs.
            CancelRecovery();
            // With no delay given, the job runs on a later scheduler tick rather than inside the
            // current event.
            recovery = field.schedule.Execute(() =>
            {
                recovery = null;
                // A field that has left its panel is never refocused.
                if (!focused && field.panel != null) field.Focus();
            });
        }

        void CancelRecovery()
        {
            recovery?.Pause();
            recovery = null;
        }

        /// <summary>
        /// Losing focus drops any pending recovery.
        /// </summary>
        internal void OnBlur(FocusOutEvent _) => CancelRecovery();
        internal void OnKey(KeyDownEvent _) => RecoverFocus();
        internal void OnPointer(PointerDownEvent _) => RecoverFocus();
        internal void OnEdit(InputEvent _) => RecoverFocus();
        /// <summary>
        /// A detached field has no panel, so any pending recovery is dropped.
        /// </summary>
        internal void OnDetach(DetachFromPanelEvent _) => CancelRecovery();

        /// <summary>
        /// Removes every handler the constructor added, using the same delegates and phases, and
        /// stops any pending job.
        /// </summary>
        internal void Unwatch()
        {
            CancelRecovery();
            field.UnregisterCallback(focus); field.UnregisterCallback(blur);
            field.UnregisterCallback(key, TrickleDown.TrickleDown);
            field.UnregisterCallback(pointer, TrickleDown.TrickleDown);
            field.UnregisterCallback(edit); field.UnregisterCallback(detach);
        }
    }

}

public sealed class ChatSenderPresentation : IDisposable
{
    public sealed class Message
    {
        /// <summary>
        /// Empty strings by default, so a line with no recognised sender still yields non-null
        /// fields.
        /// </summary>
        public string Name = "", NameMarkup = "", Body = "", Context = "";
        public Sprite[] Badges = Array.Empty<Sprite>();
        /// <summary>
        /// True whenever a name was parsed, except the name "Server" with context "#System";
        /// "Server" with any other context still counts.
        /// </summary>
        public bool IsPlayer => Name.Length > 0 && (Name != "Server" || Context != "#System");
    }

    /// <summary>
    /// Maps "assetName/index" to the sprite for that glyph.
    /// </summary>
    readonly Dictionary<string, Sprite> badges = new Dictionary<string, Sprite>();
    /// <summary>
    /// Only sprites built here with Sprite.Create; sprites taken straight from a glyph belong to
    /// their asset and are not listed.
    /// </summary>
    readonly List<Sprite> ownedBadges = new List<Sprite>();

    public Message Parse(string content, bool front = false)
    {
        content = content ?? "";
        // The announcement form is tried only when front is false and the line starts with the
        // cyan "** " marker. Sender may carry leading color, size or sprite tags, and body must
        // end in " **</color>".
        var announcement = !front && content.StartsWith("<#00ffff>** ", StringComparison.Ordinal)
            ? Regex.Match(content, @"\A<#00ffff>\*\* (?<sender>(?:(?:</?(?:color|size)[^>]*>|<sprite[^>]*>)|\s)*[\p{L}\p{N}_-]+(?:</color>)*) (?<body>[\s\S]*) \*\*</color>\z")
            : Match.Empty;
        if (announcement.Success)
        {
            // Appending "> " lets the plain name pattern match the sender. The sender group cannot
            // begin with the "<#" marker, so this recursive call never re-enters the announcement
            // branch.
            var message = Parse(announcement.Groups["sender"].Value + "> ");
            message.NameMarkup = "<color=#00ffff>** " + message.NameMarkup + "</color>";
            // Red inside the body becomes a lighter red, and the closing " **" is restored inside
            // the cyan color.
            message.Body = "<color=#00ffff>" + announcement.Groups["body"].Value.Replace("<color=red>", "<color=#ff8b8b>") + " **</color>";
            return message;
        }
        // Caching first means every sprite tag in this line can be resolved in the prefix step
        // below.
        CacheBadges(content);
        if (front)
        {
            // In front mode, one color tag wrapping the whole line is removed.
            var style = Regex.Match(content, @"^<color=#[^>]+>(.*)</color>$");
            if (style.Success) content = style.Groups[1].Value;
        }
        var result = new Message();
        var icons = new List<Sprite>();
        // The prefix is the leading run of color, size and sprite tags, whitespace and "**".
        var prefix = Regex.Match(content, @"^(?:(?:</?(?:color|size)[^>]*>|<sprite[^>]*>)|\s|\*\*)+");
        if (prefix.Success)
        {
            // Within the prefix, cached sprite tags move to icons and vanish, unknown sprite tags
            // stay as text, size tags are dropped and color tags kept. The rest of the line is
            // then appended and leading whitespace trimmed. With "badges/3" cached,
            // "<sprite="badges" index=3> Alice: hi" becomes "Alice: hi" with one icon.
            content = (Regex.Replace(Regex.Replace(prefix.Value, @"<sprite=""([^""]+)"" index=(\d+)>", badge =>
            {
                if (!badges.TryGetValue(badge.Groups[1].Value + "/" + badge.Groups[2].Value, out var sprite)) return badge.Value;
                icons.Add(sprite);
                return "";
            }), @"</?size[^>]*>", "") + content.Substring(prefix.Length)).TrimStart();
        }
        // Front mode also accepts " #channel" or " (private)" between the name and the closing ">"
        // or ":".
        var pattern = front
            ? @"^(?<open>(?:<color=[^>]+>\s*)*)\s*(?<name>[\p{L}\p{N}_-]+)(?<close>(?:</color>)*)(?<context> (?:#[^:>]+|\(private\)))?[>:]\s+"
            : @"^(?<open>(?:<color=[^>]+>\s*)*)\s*(?<name>[\p{L}\p{N}_-]+)(?<close>(?:</color>)*)[>:]\s+";
        var name = Regex.Match(content, pattern);
        if (name.Success)
        {
            result.Name = name.Groups["name"].Value;
            result.Context = name.Groups["context"].Value.Trim();
            var prefixColors = name.Groups["open"].Value;
            // Compares color tags opened before the name with those closed right after it.
            var opened = Regex.Matches(prefixColors, "<color=").Count;
            var closed = Regex.Matches(name.Groups["close"].Value, "</color>").Count;
            // NameMarkup closes every opened color, so it is balanced on its own.
            result.NameMarkup = prefixColors + result.Name + string.Concat(Enumerable.Repeat("</color>", opened));
            content = content.Substring(name.Length);
            // Colors left open after the name should tint the body, so the first (opened - closed)
            // opening tags are put back. "<color=#f00><color=#0f0>Bob</color>: hey" gives opened 2
            // and closed 1, so the body becomes "<color=#f00>hey".
            if (opened > closed)
            {
                content = string.Concat(Regex.Matches(prefixColors, "<color=[^>]+>")
                    .Cast<Match>().Take(opened - closed).Select(m => m.Value)) + content;
            }
        }
        result.Badges = icons.ToArray();
        result.Body = content.Replace("<color=red>", "<color=#ff8b8b>");
        return result;
    }

    /// <summary>
    /// Resolves each sprite tag against the named TMP sprite asset and caches its glyph. Keys
    /// already cached, unparsable indexes, missing assets and out-of-range indexes are skipped.
    /// </summary>
    public void CacheBadges(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        foreach (Match match in Regex.Matches(text, @"<sprite=""([^""]+)"" index=(\d+)>"))
        {
            var key = match.Groups[1].Value + "/" + match.Groups[2].Value;
            if (badges.ContainsKey(key) || !int.TryParse(match.Groups[2].Value, out var index)) continue;
            var asset = list_of_resourcesDB.instance?.tmp_sprite_assets.Find(a => a != null && a.name == match.Groups[1].Value);
            if (asset == null || index < 0 || index >= asset.spriteCharacterTable.Count) continue;
            CacheBadge(key, asset, asset.spriteCharacterTable[index].glyph as TMP_SpriteGlyph);
        }
    }

    void CacheBadge(string key, TMP_SpriteAsset asset, TMP_SpriteGlyph glyph)
    {
        if (badges.ContainsKey(key) || glyph == null) return;
        var sprite = glyph.sprite;
        // When a glyph has no sprite but the sheet is a Texture2D and its rect is non-empty, a
        // centre-pivot sprite is cut from the sheet and owned here.
        if (sprite == null && asset.spriteSheet is Texture2D sheet && glyph.glyphRect.width > 0 && glyph.glyphRect.height > 0)
        {
            var rect = glyph.glyphRect;
            sprite = Sprite.Create(sheet, new Rect(rect.x, rect.y, rect.width, rect.height), new Vector2(0.5f, 0.5f));
            ownedBadges.Add(sprite);
        }
        if (sprite != null) badges[key] = sprite;
    }

    public void Dispose()
    {
        // Only the sprites built here are destroyed; asset-owned sprites are just dropped from the
        // map.
        foreach (var sprite in ownedBadges) if (sprite != null) Object.Destroy(sprite);
        ownedBadges.Clear(); badges.Clear();
    }
}

public static class ChatWebLinks
{
    const string TrailingPunctuation = ".,!?;:)";
    /// <summary>
    /// Matches a whole &lt;noparse&gt; region, non-greedy and across lines, or else any single tag.
    /// </summary>
    static readonly Regex Markup = new Regex(@"<noparse>.*?</noparse>|<[^<>]*>",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// The lookbehind and lookahead stop the match inside a longer word, host or e-mail address.
    /// Any number of subdomain labels is allowed before the portal domain, and the optional path
    /// takes only URL characters.
    /// </summary>
    static readonly Regex Address = new Regex(@"(?<![A-Za-z0-9@./:_-])(?:https?://)?(?<host>(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)*game-portal\.example)(?![A-Za-z0-9_-]|\.[A-Za-z0-9])(?<path>/[A-Za-z0-9._~/?=&%#+-]*)?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string Linkify(string text)
    {
        // Returns quickly, and unchanged, when the portal domain does not appear at all.
        if (string.IsNullOrEmpty(text) || text.IndexOf("game-portal.example", StringComparison.OrdinalIgnoreCase) < 0) return text;
        var output = new StringBuilder(text.Length + 64);
        var copied = 0;
        // Depth of open <link> tags; while above zero, text and noparse regions are copied
        // verbatim so that no link is nested in another.
        var unsafeLink = 0;
        foreach (Match match in Markup.Matches(text))
        {
            if (unsafeLink == 0) output.Append(Wrap(text.Substring(copied, match.Index - copied)));
            else output.Append(text, copied, match.Index - copied);
            var tag = match.Value;
            // The substring drops the 9-character opening tag and the 10-character closing tag.
            if (tag.StartsWith("<noparse>", StringComparison.Ordinal) && tag.EndsWith("</noparse>", StringComparison.Ordinal) && unsafeLink == 0)
                output.Append(WrapLiteral(tag.Substring(9, tag.Length - 9 - 10)));
            else
            {
                output.Append(tag);
                if (tag.StartsWith("<link=", StringComparison.Ordinal)) unsafeLink++;
                else if (tag == "</link>" && unsafeLink > 0) unsafeLink--;
            }
            copied = match.Index + match.Length;
        }
        // Text after the last tag gets the same treatment as text between tags.
        if (unsafeLink == 0) output.Append(Wrap(text.Substring(copied)));
        else output.Append(text, copied, text.Length - copied);
        return output.ToString();
    }

    static string Wrap(string plain) =>
        plain.Length > 0 ? Address.Replace(plain, LinkFor) : plain;

    // The plain portions inside a complete original parser region remain verbatim. An inserted
    // region has no closing tag or sibling <noparse> element that a colliding message can reuse.
    static string WrapLiteral(string literal)
    {
        var output = new StringBuilder(literal.Length + 64);
        var copied = 0;
        foreach (Match match in Address.Matches(literal))
        {
            var replacement = LinkFor(match);
            // A match refused by LinkFor stays inside the surrounding noparse text.
            if (replacement == match.Value) continue;
            if (match.Index > copied) output.Append("<noparse>").Append(literal, copied, match.Index - copied).Append("</noparse>");
            output.Append(replacement);
            copied = match.Index + match.Length;
        }
        // With no link made, the literal goes back as one region. Otherwise "see X ok" becomes
        // noparse "see ", the link, and noparse " ok".
        if (copied == 0) return "<noparse>" + literal + "</noparse>";
        if (copied < literal.Length) output.Append("<noparse>").Append(literal, copied, literal.Length - copied).Append("</noparse>");
        return output.ToString();
    }

    static string LinkFor(Match match)
    {
        var matchedUrl = match.Value;
        // Leaves trailing sentence punctuation outside the link.
        var trimmed = "";
        // For "site/page).", the loop moves ")." into trimmed and leaves "site/page" as the
        // visible link text.
        while (matchedUrl.Length > 0 && TrailingPunctuation.IndexOf(matchedUrl[matchedUrl.Length - 1]) >= 0)
        {
            trimmed = matchedUrl[matchedUrl.Length - 1] + trimmed;
            matchedUrl = matchedUrl.Substring(0, matchedUrl.Length - 1);
        }
        var host = match.Groups["host"].Value.ToLowerInvariant();
        var path = match.Groups["path"].Success ? match.Groups["path"].Value : "";
        // Trimmed characters can only have come from the end of the path, since a host always ends
        // in a letter.
        path = path.Substring(0, Math.Max(0, path.Length - trimmed.Length));
        // The target is always https with a lower-cased host, whatever scheme or case was typed;
        // the visible text keeps what was typed.
        var url = "https://" + host + path;
        // A rejected URL leaves the original text untouched.
        if (!IsSafe(url)) return match.Value;
        return "<link=\"link@" + url + "\"><u>" + matchedUrl + "</u></link>" + trimmed;
    }

    public static bool IsSafe(string url)
    {
        if (string.IsNullOrEmpty(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeHttps) return false;
        // Rejects embedded credentials and any explicit non-default port.
        if (parsed.UserInfo.Length > 0 || !parsed.IsDefaultPort) return false;
        var host = parsed.Host.ToLowerInvariant();
        // Hosts with punycode labels are refused outright.
        if (host.Contains("xn--")) return false;
        // Only the portal domain, its subdomains and one other fixed host pass.
        return host == "game-portal.example" || host.EndsWith(".game-portal.example", StringComparison.Ordinal) ||
               host == "discord.gg";
    }

    public static string Shown(string url)
    {
        // For the prompt, the scheme and one trailing slash are dropped.
        var shown = url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url.Substring(8) : url;
        return shown.EndsWith("/") ? shown.Substring(0, shown.Length - 1) : shown;
    }

    public static void Open(ObjectHelper owner, string url)
    {
        // An unsafe URL is only logged; nothing opens and no prompt appears.
        if (!IsSafe(url))
        {
            Debug.LogWarning("[WARNING][ChatWebLinks][Open] Refused a link to another site: " + url);
            return;
        }
        // Without an owner, or when no prompt can be shown, the link opens directly.
        if (owner == null || !SharedPopupController.Show(owner, () => new SharedPopupController.Content
        {
            Title = LocalizeOr("ui.chat.weblink.title", "Open link"),
            Message = string.Format(LocalizeOr("ui.chat.weblink.message", "Open {0} in your browser?"), Shown(url)),
            Confirm = LocalizeOr("ui.chat.weblink.open", "Open"),
            Cancel = LocalizeOr("ui.cancel", "Cancel"),
        }, () => Application.OpenURL(url)))
        {
            Application.OpenURL(url);
        }
    }

    /// <summary>
    /// Each prompt string uses its localization key, with the given English text as the fallback.
    /// </summary>
    static string LocalizeOr(string key, string fallback) =>
        ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
}
