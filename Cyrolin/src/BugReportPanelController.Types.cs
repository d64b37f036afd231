/*
 * Supports an in-game bug and suggestion report panel, plus two unrelated static helpers.
 * BugReportScreenshot captures the screen and shrinks it until its JPEG fits a byte budget.
 * BugReportStatusRules parses server JSON replies and maps each report status to a chip, a
 * progress track and a rank on a count ladder. WorldDrawProbe counts how often one watched camera
 * renders and logs whether it still draws to the screen. ChatMentions wraps the local player's
 * nick in colour tags inside rich text, leaving link labels untouched and keeping noparse spans
 * literal.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using static IRC_UI;

/// <summary>Live Bug & Suggestion report panel controller.</summary>
public sealed partial class BugReportPanelController : MonoBehaviour
{
    /// <summary>
    /// Plain mutable state for one report; every field starts at its default (null, false, 0), so a
    /// null string means the value was never set.
    /// </summary>
    private sealed class Draft
    {
        public Evidence Evidence;
        public string Title;
        public string Text;
        public string Category;
        public string Target;
        public string Screens;
        public string Action;
        public string RequestId;
        public string Type;
        public bool Resend;
        public bool RetryFailed;
        public bool Attach;
        public bool IncludeLog;
        public bool IncludePrevious;
        public bool Sending;
        public bool Unresolved;
        public double Deadline;
        public (string, string, object[]) Status;
    }

    private enum Page
    {
        Ask,
        Form,
        Mine,
        One,
    }

    private struct PlacementCandidate
    {
        public VisualElement Element;
        public PlacementRole Role;
        public int Order;
        public int End;
    }

    /// <summary>
    /// Each role is a separate bit, so roles combine with OR; for example Window|Protected is 5,
    /// and None (0) means no role at all.
    /// </summary>
    [Flags]
    private enum PlacementRole : byte
    {
        None = 0,
        Window = 1,
        Exclusion = 2,
        Protected = 4,
        Action = 8,
    }
}

/// <summary>A downscaled JPEG screenshot with its preview texture.</summary>
public sealed class BugReportScreenshot : IDisposable
{
    /// <summary>
    /// Owned by this object and destroyed in Dispose.
    /// </summary>
    public Texture2D Preview { get; private set; }
    /// <summary>
    /// Holds the bytes returned by EncodeToJPG, so the content is JPEG data.
    /// </summary>
    public byte[] Png { get; private set; }
    public const int JpegBytesMax = 98304;
    private const int MinWidth = 160;
    public static BugReportScreenshot Capture() => CaptureWithin(JpegBytesMax);
    /// <summary>
    /// Returns null when the capture yields no texture; the source texture is destroyed in finally
    /// whether encoding returns or throws.
    /// </summary>
    public static BugReportScreenshot CaptureWithin(int maxBytes)
    {
        Texture2D source = ScreenCapture.CaptureScreenshotAsTexture();
        if (source == null) return null;
        try { return EncodeWithin(source, maxBytes); }
        finally { UnityEngine.Object.Destroy(source); }
    }
    public static BugReportScreenshot Encode(Texture2D source) => EncodeWithin(source, JpegBytesMax);
    /// <summary>
    /// Each pass scales the source on the GPU, reads the pixels back and tries JPEG quality 80,
    /// then 70, then 60, returning the first encoding within budget. If none fits, the width
    /// shrinks to three quarters, never below the floor. A 1920-wide source is tried at 1280, 960,
    /// 720, 540, 405, 303, 227, 170 and 160, and the method returns null after 160 fails.
    /// </summary>
    public static BugReportScreenshot EncodeWithin(Texture2D source, int maxBytes)
    {
        if (source == null || maxBytes <= 0) return null;
        // A caller can lower the budget but never raise it above JpegBytesMax.
        maxBytes = Mathf.Min(maxBytes, JpegBytesMax);
        // The floor is MinWidth unless the starting width is already narrower, in which case that
        // width is the only one tried.
        int width = Mathf.Min(source.width, 1280), floor = Mathf.Min(width, MinWidth);
        while (true)
        {
            // Keeps the aspect ratio, with a minimum of 1; for example a 1920x1080 source at width
            // 1280 gets height 720.
            int height = Mathf.Max(1, Mathf.RoundToInt(source.height * (float)width / source.width));
            RenderTexture scaled = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            // ReadPixels reads from RenderTexture.active, so the previous target is saved here and
            // restored in finally.
            RenderTexture previous = RenderTexture.active;
            Texture2D image = null;
            bool kept = false;
            try
            {
                Graphics.Blit(source, scaled);
                RenderTexture.active = scaled;
                // RGB24 drops alpha; Apply uploads the pixels so the texture can be shown as
                // Preview.
                image = new Texture2D(width, height, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                image.Apply();
                // Never relax the pixel floor to squeeze a small desktop.
                for (int q = 80; q >= 60; q -= 10)
                {
                    byte[] jpeg = image.EncodeToJPG(q);
                    // Exact limit is acceptable.
                    if (jpeg == null || jpeg.Length == 0 || jpeg.Length > maxBytes) continue;
                    // Marks that ownership of the image passes to the returned object, so finally
                    // must not destroy it.
                    kept = true;
                    return new BugReportScreenshot { Preview = image, Png = jpeg };
                }
            }
            finally
            {
                // Runs on every exit, including the successful return, so the temporary texture is
                // never left active or unreleased.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(scaled);
                if (!kept && image != null) UnityEngine.Object.Destroy(image);
            }
            // Legibility is the floor: nothing smaller than MinWidth.
            if (width == floor) return null;
            width = Mathf.Max(floor, width * 3 / 4);
        }
    }

    /// <summary>
    /// A second call does nothing harmful, because Preview is null-checked and both properties are
    /// cleared.
    /// </summary>
    public void Dispose()
    {
        if (Preview != null) UnityEngine.Object.Destroy(Preview);
        Preview = null;
        Png = null;
    }
}

/// <summary>Pure rules for status UI.</summary>
public static class BugReportStatusRules
{
    /// <summary>
    /// The lower-case field names must match the JSON keys, because JsonUtility maps fields by
    /// name.
    /// </summary>
    [Serializable]
    public sealed class Row
    {
        public int issue;
        public string type;
        public string title;
        public string status;
        public long created;
        public int build;
        public bool question;
        public bool changed;
        public string question_text;
        public string answer_text;
        public long question_at;
        public long answer_until;
        public long answer_at;
        public bool answer_screenshot;
        public string text;
        public string category;
        public string picture;
        public string reason;
        public bool IsOldVersion => reason == "old_version";
        public bool IsIdea => type == "idea";
        public bool IsFeedback => type == "feedback";
    }
    [Serializable]
    public sealed class Counts
    {
        public int bugs;
        public int ideas;
    }
    [Serializable]
    public sealed class ListReply
    {
        public bool ok;
        public string error;
        public int page;
        public int pages;
        public int total;
        public int waiting;
        public bool changed;
        public Counts counts;
        public int ideas_left;
        public int ideas_day;
        public Row[] reports;
    }
    [Serializable]
    public sealed class OpenReply
    {
        public bool ok;
        public string error;
        public Row report;
    }
    public const string OldVersion = "old_version";
    public const int TitleFromTextMax = 60;
    public const int RowsPerView = 7;
    public const int RowsPerViewTight = 5;
    public const int RowsPerServerPage = 20;

    /// <summary>
    /// JsonUtility throws ArgumentException on malformed JSON; that is caught and returns null. A
    /// null json is parsed as an empty string. A reply with ok false also returns null. On success,
    /// counts and reports are filled in, so callers need no null checks.
    /// </summary>
    public static ListReply ParseList(string json)
    {
        ListReply reply = null;
        try { reply = JsonUtility.FromJson<ListReply>(json ?? ""); }
        catch (ArgumentException) { }
        if (reply == null || !reply.ok) return null;
        reply.counts ??= new Counts();
        reply.reports ??= Array.Empty<Row>();
        return reply;
    }
    /// <summary>
    /// Also rejects a reply with no report or a report whose issue number is zero or negative.
    /// </summary>
    public static Row ParseOpen(string json)
    {
        OpenReply reply = null;
        try { reply = JsonUtility.FromJson<OpenReply>(json ?? ""); }
        catch (ArgumentException) { }
        return reply != null && reply.ok && reply.report != null && reply.report.issue > 0 ? reply.report : null;
    }
    /// <summary>
    /// Turns line breaks into spaces and trims. A 70-character line is cut to its first 60
    /// characters, and any trailing spaces from the cut are removed. Null gives an empty string.
    /// </summary>
    public static string TitleFromText(string text)
    {
        string one = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return one.Length > TitleFromTextMax ? one.Substring(0, TitleFromTextMax).TrimEnd() : one;
    }
    /// <summary>
    /// Returns a key, a fallback text and a kind. Only the fixed fallback has a {0} slot to format.
    /// A null or unknown status falls through to Sent.
    /// </summary>
    public static (string Key, string Fallback, string Kind) Chip(string status)
    {
        switch (status)
        {
            case "seen": return ("statusSeen", "Seen", "seen");
            case "need_info": return ("statusNeedInfo", "Need more info", "ask");
            case "confirmed": return ("statusConfirmed", "Confirmed", "ok");
            case "accepted": return ("statusAccepted", "Accepted", "ok");
            case "fixed": return ("statusFixed", "Fixed in update {0}", "ok");
            case "not_a_bug": return ("statusNotBug", "Not a bug", "off");
            case "not_now": return ("statusNotNow", "Not now", "off");
            case "known": return ("statusKnown", "Already known", "off");
            case "read": return ("statusRead", "Read", "off");
            default: return ("statusSent", "Sent", "sent");
        }
    }
    // Receipt path, step index and terminality for a status.
    public static (string[] Path, int Index, bool Terminal) Track(string status, bool idea)
    {
        // The third step is named accepted for ideas and confirmed for bugs. For example,
        // Track("need_info", false) gives sent, seen, need_info, confirmed at index 2. Closing
        // statuses such as not_now get a three-step path ending in that status at index 2, yet
        // only fixed is marked Terminal.
        string accepted = idea ? "accepted" : "confirmed";
        switch (status)
        {
            case "seen": return (new[] { "sent", "seen", accepted, "fixed" }, 1, false);
            case "need_info": return (new[] { "sent", "seen", "need_info", accepted }, 2, false);
            case "confirmed": case "accepted": return (new[] { "sent", "seen", accepted, "fixed" }, 2, false);
            case "fixed": return (new[] { "sent", "seen", accepted, "fixed" }, 3, true);
            case "not_a_bug": case "not_now": case "known": case "read":
                return (new[] { "sent", "seen", status }, 2, false);
            default: return (new[] { "sent", "seen", accepted, "fixed" }, 0, false);
        }
    }
    /// <summary>
    /// The bug entries are sorted by ascending Min; Rank and NextRank rely on that order and skip
    /// entries marked Idea.
    /// </summary>
    public static readonly (int Id, int Min, bool Idea, string Name)[] Ladder =
    {
        (170, 1, false, "Bug Spotter"), (171, 5, false, "Bug Hunter"), (172, 15, false, "Bug Slayer"),
        (173, 40, false, "Bug Legend"), (174, 3, true, "Idea Smith"),
    };
    /// <summary>
    /// Scans from the top for the highest bug rank whose Min has been reached; 7 bugs gives index 1
    /// (Min 5), and 0 bugs gives -1.
    /// </summary>
    public static int Rank(int bugs)
    {
        for (int i = Ladder.Length - 1; i >= 0; i--)
            if (!Ladder[i].Idea && bugs >= Ladder[i].Min) return i;
        return -1;
    }
    /// <summary>
    /// Returns the first bug rank not yet reached; 7 bugs gives index 2. At 40 or more it returns
    /// -1, because the last entry is an idea rank and is skipped.
    /// </summary>
    public static int NextRank(int bugs)
    {
        for (int i = 0; i < Ladder.Length; i++)
            if (!Ladder[i].Idea && bugs < Ladder[i].Min) return i;
        return -1;
    }
    /// <summary>
    /// Ceiling division with a minimum of one view; a total of 15 at 7 per view gives (15+6)/7 = 3,
    /// and a total of 0 gives 1.
    /// </summary>
    public static int Views(int total, int perView = RowsPerView)
    {
        return Mathf.Max(1, (total + perView - 1) / perView);
    }
}

public static class WorldDrawProbe
{
    // Frames without a draw after which the world camera counts as stalled.
    private const int STALL_FRAMES = 30;
    /// <summary>
    /// Shared static state that tracks a single camera at a time; it is updated from the render
    /// callback and read by State and Report.
    /// </summary>
    private static Camera watched;
    private static int lastRenderFrame = -1;
    private static int renders;
    private static bool hooked;
    private static int checkId;

    /// <summary>
    /// Subscribes to beginCameraRendering only once, which scriptable render pipelines raise for
    /// each camera they draw. Switching to a different camera resets the frame and draw counters.
    /// </summary>
    private static void Watch(Camera world)
    {
        if (!hooked)
        {
            hooked = true;
            RenderPipelineManager.beginCameraRendering += (_, camera) =>
            {
                if (camera != null && camera == watched) { lastRenderFrame = Time.frameCount; renders++; }
            };
        }
        if (world != watched)
        {
            watched = world;
            lastRenderFrame = -1;
            renders = 0;
        }
    }

    /// <summary>
    /// A camera that has never drawn counts as stalled; for example, at frame 100 with the last
    /// draw at frame 60, the gap is 40 &gt; 30, so it is stalled.
    /// </summary>
    private static bool Stalled =>
        lastRenderFrame < 0 || Time.frameCount - lastRenderFrame > STALL_FRAMES;

    /// <summary>
    /// Builds a single diagnostic line. Numbers use the invariant culture, so the output is the
    /// same in every locale. Because it calls Watch first, passing a different camera resets the
    /// draw counters before they are printed.
    /// </summary>
    public static string State(Camera world)
    {
        Watch(world);
        var text = new StringBuilder();
        if (world == null) text.Append("none");
        else
        {
            Vector3 p = world.transform.position;
            // "inactive" means the component is enabled but not active in the hierarchy, for
            // example because its GameObject is inactive.
            text.Append(world.isActiveAndEnabled ? "on" : world.enabled ? "inactive" : "off")
                .Append(" drawn=").Append(lastRenderFrame < 0 ? "never" : (Time.frameCount - lastRenderFrame) + "f_ago")
                .Append(" draws=").Append(renders)
                .Append(" at=").Append(p.x.ToString("0", CultureInfo.InvariantCulture)).Append(',')
                .Append(p.y.ToString("0", CultureInfo.InvariantCulture)).Append(',')
                .Append(p.z.ToString("0.#", CultureInfo.InvariantCulture))
                .Append(" mask=").Append(world.cullingMask.ToString("x"))
                .Append(" depth=").Append(world.depth.ToString("0", CultureInfo.InvariantCulture))
                .Append(" out=").Append(world.targetTexture != null ? "tex" : "scr");
        }
        text.Append(" scenes=");
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            Scene scene = SceneManager.GetSceneAt(i);
            if (i > 0) text.Append('|');
            // Scenes are listed by build index, and a trailing ~ marks a scene that is not loaded.
            text.Append(scene.buildIndex).Append(scene.isLoaded ? "" : "~");
        }
        text.Append(" active=").Append(SceneManager.GetActiveScene().buildIndex);
        text.Append(" cams=");
        Camera[] cameras = Camera.allCameras;
        for (int i = 0; i < cameras.Length; i++)
        {
            Camera camera = cameras[i];
            if (i > 0) text.Append('|');
            // Spaces in camera names become underscores, so each camera stays one token in the
            // space-separated line.
            text.Append(camera.name.Replace(' ', '_')).Append(':')
                .Append(camera.depth.ToString("0", CultureInfo.InvariantCulture)).Append(':')
                .Append(camera.targetTexture != null ? "tex" : "scr");
        }
        return text.ToString();
    }

    /// <summary>
    /// Each call takes a new id; an older check that wakes up finds the id changed and stops, so
    /// only the latest check logs. It reports at 1 s and 5 s of real time, so it is not slowed by
    /// Time.timeScale.
    /// </summary>
    public static IEnumerator Check(ObjectHelper helper, string map)
    {
        int id = ++checkId;
        Watch(helper != null ? helper.GetTrackedMainCamera(null) : null);
        yield return new WaitForSecondsRealtime(1f);
        if (id != checkId) yield break;
        Report(helper, map, "1s");
        yield return new WaitForSecondsRealtime(4f);
        if (id != checkId) yield break;
        Report(helper, map, "5s");
    }

    internal static bool DrawsToScreen(Camera world, bool stalled) =>
        world != null && !stalled && world.targetTexture == null;

    /// <summary>
    /// State runs before Stalled is read. If the tracked camera changed since Check started,
    /// State's Watch call resets lastRenderFrame to -1, so this report counts as stalled and logs a
    /// warning.
    /// </summary>
    private static void Report(ObjectHelper helper, string map, string when)
    {
        Camera world = helper != null ? helper.GetTrackedMainCamera(null) : null;
        string state = State(world);
        if (DrawsToScreen(world, Stalled))
        {
            Debug.Log("[INFO][WorldDrawProbe][Check] map=" + map + " t=" + when + " world=" + state);
            return;
        }
        Debug.LogWarning("[WARNING][WorldDrawProbe][Check] world camera does not draw to the screen"
            + " map=" + map + " t=" + when + " world=" + state);
    }
}

public static class ChatMentions
{
    public const string MentionColorTag = "<color=#FFD54F>";
    public const string MentionCloseTag = "</color>";
    private const string NoparseOpen = "<noparse>";
    private const string NoparseClose = "</noparse>";

    /// <summary>
    /// Null channels, whispers and a channel named system (in any letter case) are not public.
    /// </summary>
    public static bool IsPublicChannel(ChatChannels channel) =>
        channel != null &&
        channel.chan_type != channel_type.whisp &&
        !string.Equals(channel.irc_chan, "system", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null context matches neither string, so it counts as public.
    /// </summary>
    public static bool IsPublicFrontContext(string context) =>
        !string.Equals(context, "(private)", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(context, "#System", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only player lines where both nicks are present qualify, and the local player's own lines are
    /// excluded by a trimmed, case-insensitive comparison.
    /// </summary>
    public static bool CanMention(string senderNick, string localNick, bool isPlayerLine)
    {
        if (!isPlayerLine || string.IsNullOrWhiteSpace(localNick) || string.IsNullOrWhiteSpace(senderNick))
            return false;
        return !string.Equals(senderNick.Trim(), localNick.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks the rich text tag by tag. Plain runs are scanned for the nick, noparse spans are
    /// rebuilt around any match, other tags are copied unchanged, and nothing inside a link is
    /// touched. It returns false with the text unchanged when nothing matched.
    /// </summary>
    public static bool TryHighlight(string text, string localNick, out string highlighted)
    {
        highlighted = text;
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(localNick))
            return false;

        string nick = localNick.Trim();
        // Nicks cannot contain tags, and a manufactured close-tag inside a nick
        // would prematurely end our colour span. Refuse that one input.
        if (nick.IndexOf('<') >= 0 || nick.IndexOf('>') >= 0)
            return false;
        // Quick case-insensitive rejection before any tag parsing.
        if (text.IndexOf(nick, StringComparison.OrdinalIgnoreCase) < 0)
            return false;

        // output stays null until the first match; copied marks how much of text has already been
        // written to output.
        StringBuilder output = null;
        int copied = 0;
        // Counts nested open links, so a nick anywhere inside a link label is left as it is.
        int linkDepth = 0;
        int p = 0;
        int n = text.Length;
        while (p < n)
        {
            int lt = text.IndexOf('<', p);
            if (lt < 0)
            {
                if (linkDepth == 0)
                    ScanPlain(text, p, n, nick, ref output, ref copied);
                break;
            }

            if (lt > p && linkDepth == 0)
                ScanPlain(text, p, lt, nick, ref output, ref copied);

            // The noparse content runs to the first closing tag, or to the end of the text when
            // the tag never closes.
            if (StartsWithIgnoreCase(text, lt, NoparseOpen))
            {
                int innerStart = lt + NoparseOpen.Length;
                int closeAt = text.IndexOf(NoparseClose, innerStart, StringComparison.OrdinalIgnoreCase);
                int innerEnd = closeAt < 0 ? n : closeAt;
                int spanEnd = closeAt < 0 ? n : closeAt + NoparseClose.Length;
                if (linkDepth == 0)
                    ScanNoparse(text, innerStart, innerEnd, lt, spanEnd, nick, ref output, ref copied);
                p = spanEnd;
                continue;
            }

            // Any other tag passes through verbatim.
            int gt = text.IndexOf('>', lt + 1);
            if (gt < 0)
            {
                // A '<' that never closes is literal text.
                if (linkDepth == 0)
                    ScanPlain(text, lt, n, nick, ref output, ref copied);
                break;
            }
            // For example, in "a <b <i>", the first '<' has no '>' before the next '<', so "<b "
            // is scanned as plain text and the loop resumes at "<i>".
            int reOpen = text.IndexOf('<', lt + 1, gt - lt - 1);
            if (reOpen >= 0)
            {
                // "<" opening a new tag while this one never closed.
                if (linkDepth == 0)
                    ScanPlain(text, lt, reOpen, nick, ref output, ref copied);
                p = reOpen;
                continue;
            }
            // Link depth never goes negative; a stray closing link tag is ignored.
            if (StartsWithIgnoreCase(text, lt, "<link="))
                linkDepth++;
            else if (EqualsSliceIgnoreCase(text, lt, gt - lt + 1, "</link>") && linkDepth > 0)
                linkDepth--;
            p = gt + 1;
        }

        if (output == null)
            return false;
        // Copies whatever follows the last rewritten piece.
        if (copied < n)
            output.Append(text, copied, n - copied);
        highlighted = output.ToString();
        return true;
    }

    private static void ScanPlain(string text, int start, int end, string nick,
        ref StringBuilder output, ref int copied)
    {
        int cursor = start;
        while (cursor < end)
        {
            int hit = text.IndexOf(nick, cursor, end - cursor, StringComparison.OrdinalIgnoreCase);
            if (hit < 0)
                return;
            int after = hit + nick.Length;
            if (TryMatchBounds(text, start, end, hit, after, out int tokenStart))
            {
                output ??= new StringBuilder(text.Length + 32);
                if (tokenStart > copied) output.Append(text, copied, tokenStart - copied);
                output.Append(MentionColorTag).Append(text, tokenStart, after - tokenStart).Append(MentionCloseTag);
                copied = after;
                cursor = after;
                continue;
            }
            cursor = hit + 1;
        }
    }

    /// <summary>
    /// Colour tags inside noparse would be shown as literal text, so the span is split. For
    /// example, "&lt;noparse&gt;hi Ann!&lt;/noparse&gt;" becomes "&lt;noparse&gt;hi
    /// &lt;/noparse&gt;", then the coloured Ann, then "&lt;noparse&gt;!&lt;/noparse&gt;". The
    /// method returns early when the span is shorter than the nick or does not contain it.
    /// </summary>
    private static void ScanNoparse(string text, int innerStart, int innerEnd, int tagStart, int tagEnd,
        string nick, ref StringBuilder output, ref int copied)
    {
        int width = innerEnd - innerStart;
        if (width < nick.Length || text.IndexOf(nick, innerStart, width, StringComparison.OrdinalIgnoreCase) < 0)
            return;

        // The tag may only close after its colour span does, or the span ends
        // with the nick still open and everything after renders coloured.
        int litStart = innerStart;
        bool matchedHere = false;
        int segStart = innerStart;
        while (segStart < innerEnd)
        {
            int linkAt = FindLinkStart(text, segStart, innerEnd);
            int segEnd = linkAt >= 0 ? linkAt : innerEnd;
            ScanNoparseSegment(text, segStart, segEnd, tagStart, nick, ref output, ref copied,
                ref litStart, ref matchedHere);
            if (linkAt < 0)
                break;
            // A nick inside a link label belongs to the user's markup, not to us.
            int closeAt = text.IndexOf("</link>", linkAt, innerEnd - linkAt, StringComparison.OrdinalIgnoreCase);
            segStart = closeAt < 0 ? innerEnd : closeAt + "</link>".Length;
        }

        // With no match, copied is unchanged, so the original span is later copied as it was.
        if (!matchedHere) return;
        if (litStart < innerEnd)
            output.Append(NoparseOpen).Append(text, litStart, innerEnd - litStart).Append(NoparseClose);
        // The whole original span, including its closing tag, has been replaced; an unclosed span
        // still gets a closing tag added here.
        copied = tagEnd;
    }

    /// <summary>
    /// On the first match in a span, the text is flushed only up to the opening tag, because the
    /// original noparse tags are dropped and rebuilt piece by piece.
    /// </summary>
    private static void ScanNoparseSegment(string text, int segStart, int segEnd, int tagStart,
        string nick, ref StringBuilder output, ref int copied, ref int litStart, ref bool matchedHere)
    {
        int cursor = segStart;
        while (cursor < segEnd)
        {
            int hit = text.IndexOf(nick, cursor, segEnd - cursor, StringComparison.OrdinalIgnoreCase);
            if (hit < 0)
                return;
            int after = hit + nick.Length;
            if (TryMatchBounds(text, segStart, segEnd, hit, after, out int tokenStart))
            {
                if (!matchedHere)
                {
                    output ??= new StringBuilder(text.Length + 48);
                    if (tagStart > copied)
                        output.Append(text, copied, tagStart - copied);
                    matchedHere = true;
                }
                if (tokenStart > litStart)
                    output.Append(NoparseOpen).Append(text, litStart, tokenStart - litStart).Append(NoparseClose);
                output.Append(MentionColorTag).Append(text, tokenStart, after - tokenStart).Append(MentionCloseTag);
                litStart = after;
                cursor = after;
                continue;
            }
            cursor = hit + 1;
        }
    }

    // TMP writes links as <link="id">, with the id double-quoted.
    private static int FindLinkStart(string text, int start, int end) =>
        text.IndexOf("<link=\"", start, end - start, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The edges of the span count as word boundaries, and characters outside the span are never
    /// examined. A preceding @ joins the token unless a word character comes before it, so "x@Ann"
    /// is rejected.
    /// </summary>
    private static bool TryMatchBounds(string text, int spanStart, int spanEnd, int hit, int hitEnd, out int tokenStart)
    {
        tokenStart = hit;
        if (hitEnd < spanEnd && IsWordChar(text[hitEnd]))
            return false;
        if (hit > spanStart)
        {
            char before = text[hit - 1];
            // A direct @ mention keeps its @; an address like name@host is no mention.
            if (before == '@')
            {
                if (hit - 1 > spanStart && IsWordChar(text[hit - 2]))
                    return false;
                tokenStart = hit - 1;
                return true;
            }
            if (IsWordChar(before))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Hyphen and underscore count as word characters, so the nick "Ann" does not match inside
    /// "Ann-2" or "Ann_x".
    /// </summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '-';

    /// <summary>
    /// Bounds-checked ordinal comparison, so a tag prefix near the end of the text cannot read past
    /// it.
    /// </summary>
    private static bool StartsWithIgnoreCase(string text, int index, string value) =>
        index + value.Length <= text.Length &&
        string.Compare(text, index, value, 0, value.Length, StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>
    /// Requires exactly the same length, so a tag like "&lt;/link &gt;" does not close a link.
    /// </summary>
    private static bool EqualsSliceIgnoreCase(string text, int index, int length, string value) =>
        length == value.Length && index + length <= text.Length &&
        string.Compare(text, index, value, 0, length, StringComparison.OrdinalIgnoreCase) == 0;
}
