/*
 * Serializable bug report body, with the limits it is checked against and the scrubbing applied to
 * its text. IsValid tests the filled fields and FitsWire tests the serialized JSON. SanitizeLog
 * builds the log field by running each line through SanitizeLine and keeping the newest lines
 * within LogLinesMax and LogBytesMax, so its output passes the log check in IsValid.
 */
using System;

[Serializable]
public sealed class BugReportRequest
{
    public int player_id;
    public string type;
    public string player_name;
    public string category;
    public string title;
    public string text;
    public BugReportDevice device;
    public string screenshot;
    public string log;
    public bool log_truncated;
    public string context;
    public string captured_utc;
    public string target_name;
    public const string Feedback = "feedback";
    public const string NetDebugTag = "netdebug";

    public const int ScreenshotMax = 1_048_576;
    public const int ChunkSize = 15360;
    public const int LogLinesMax = 200;
    public const int LogBytesMax = 8192;
    public const int ContextBytesMax = 1024;
    public const int CapturedUtcMax = 40;
    public const int TargetNameMax = 32;
    public const int JsonCharsMax = 12_000;
    public const int JsonBytesMax = 15360;
    public const int AnswerMax = 500;

    /// <summary>
    /// One IPv6 group of one to four hex digits, spliced into the Ipv6 pattern.
    /// </summary>
    const string Hex = "[0-9A-Fa-f]{1,4}";
    static readonly System.Text.RegularExpressions.Regex
        Bearer = new(@"(?i)\bbearer\s+[A-Za-z0-9._~+/=-]+");
    /// <summary>
    /// The lookahead skips a value that is a complete quoted string. SecretValue handles that case
    /// and replaces just the quoted part.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex
        CredentialHeader = new(@"(?i)(""?\b(?:proxy-authorization|authorization|set-cookie|cookie)""?\s*[:=]\s*)(?!""[^""]*"")\S.*$");
    static readonly System.Text.RegularExpressions.Regex
        SecretValue = new(@"(?i)(""?\b(?:access_token|token|password|passwd|pwd|session\w*|secret|api[_-]?key|authorization|set-cookie|cookie)""?\s*[:=]\s*)(""[^""]*""|[^\s,;&]+)");
    static readonly System.Text.RegularExpressions.Regex
        Jwt = new(@"\b[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b");
    static readonly System.Text.RegularExpressions.Regex
        Ipv4 = new(@"\b(?:\d{1,3}\.){3}\d{1,3}\b");
    /// <summary>
    /// This matches a full eight-group address, a form compressed with :: after one to six groups,
    /// or a form that starts with ::. The lookarounds stop a match inside a longer run of word
    /// characters or colons.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex
        Ipv6 = new(@$"(?<![\w:])(?:(?:{Hex}:){{7}}{Hex}|(?:{Hex}:){{1,6}}:(?:{Hex}(?::{Hex}){{0,5}})?|::{Hex}(?::{Hex}){{0,6}})(?![\w:])");
    /// <summary>
    /// This matches runs of 32 or more id characters that contain at least one digit, with up to
    /// two = of padding. The lookbehind keeps a match from starting partway through such a run.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex
        LongId = new(@"(?<![A-Za-z0-9+/_-])(?=[A-Za-z0-9+/_-]*\d)[A-Za-z0-9+/_-]{32,}={0,2}");

    public bool IsValid()
    {
        // A null or unlisted category fails, while a null or empty type is allowed.
        if (Array.IndexOf(new[] { "bug", "ui", "performance", "crash", "other", "player" }, category) < 0)
            return false;
        if (!string.IsNullOrEmpty(type) && type != "bug" &&
            type != "idea" && type != Feedback)
            return false;
        // Title and text must both be non-blank, with title at most 80 characters and text at most
        // 2000.
        if (string.IsNullOrWhiteSpace(title) || title.Length > 80 ||
            string.IsNullOrWhiteSpace(text) || text.Length > 2_000)
            return false;
        // The device is required, but each of its strings may be null.
        if (device == null || !Fits(device.model, 64) || !Fits(device.os, 64) ||
            !Fits(device.screen, TargetNameMax) || !Fits(device.client_version, TargetNameMax) ||
            !Fits(device.client_build, 48) ||
            !Fits(device.server, TargetNameMax) || !Fits(device.perf, BugReportDevice.PerfMax))
            return false;
        // A log or context past the limit is rejected wholesale rather than
        // truncated.
        if (log != null && (log.Split('\n').Length > LogLinesMax ||
            System.Text.Encoding.UTF8.GetByteCount(log) > LogBytesMax))
            return false;
        if (context != null && System.Text.Encoding.UTF8.GetByteCount(context) > ContextBytesMax)
            return false;
        // Both fields are optional but bounded when present.
        return Fits(captured_utc, CapturedUtcMax) && Fits(target_name, TargetNameMax);
    }

    // True if the serialized body fits the character and byte limits.
    public static bool FitsWire(string json)
    {
        // Non-ASCII text can pass the 12000-character limit and still fail on bytes. For example,
        // 8000 characters of two UTF-8 bytes each make 16000 bytes, above 15360.
        return json != null && json.Length <= JsonCharsMax &&
            System.Text.Encoding.UTF8.GetByteCount(json) <= JsonBytesMax;
    }

    public static string Cut(string value, int max)
    {
        // Null or empty input returns "" rather than null. max must not be negative, or Substring
        // throws.
        if (string.IsNullOrEmpty(value)) return "";
        return value.Substring(0, Math.Min(value.Length, max));
    }

    /// <summary>
    /// Null counts as fitting, so every field checked this way is optional.
    /// </summary>
    private static bool Fits(string value, int max) =>
        value == null || value.Length <= max;

    // Redacts visible secret material, addresses and long ids from one line.
    public static string SanitizeLine(string line)
    {
        if (line == null) return null;
        // A line naming a private key is omitted whole.
        if (line.IndexOf("PRIVATE KEY", StringComparison.OrdinalIgnoreCase) >= 0)
            return null;
        // Line breaks become spaces so the result stays one line and the trailing .*$ in
        // CredentialHeader covers the rest of the text.
        line = line.Replace('\r', ' ').Replace('\n', ' ');
        line = Bearer.Replace(line, "Bearer [redacted]");
        // The entire remainder of a credential header value is omitted,
        // including a malformed quoted remainder, rather than revealing a
        // quote as a plausible secret prefix.
        line = CredentialHeader.Replace(line, "$1[redacted]");
        // For example, "token=abc123; x" becomes "token=[redacted]; x".
        line = SecretValue.Replace(line, "$1[redacted]");
        line = Jwt.Replace(line, "[token]");
        line = Ipv4.Replace(line, "[ip]");
        line = Ipv6.Replace(line, "[ip]");
        // This runs last, after earlier patterns have put bracketed markers in place of matched
        // values. A 40-character hex string containing a digit becomes [id], while 40 letters with
        // no digit are kept.
        return LongId.Replace(line, "[id]");
    }

    // The diagnostic log is the newest complete lines, capped before being
    // written so the preview copy matches what is submitted.
    public static string SanitizeLog(string log, out bool truncated)
    {
        truncated = false;
        if (log == null) return null;
        var lines = log.Split('\n');
        var kept = new System.Collections.Generic.List<string>();
        int bytes = 0;
        bool inPem = false;
        // Walking from the end keeps the newest lines when a limit cuts in.
        for (int i = lines.Length - 1; i >= 0; i--) {
            if (lines[i].IndexOf("PRIVATE KEY",
                    StringComparison.OrdinalIgnoreCase) >= 0) {
                // Walking backwards, a key's footer starts the omission and
                // its header ends it.
                inPem = lines[i].IndexOf("-----END",
                    StringComparison.Ordinal) >= 0;
                continue;
            }
            // Once a footer has set inPem, every earlier line is skipped until a line naming a
            // private key without END clears it. The key lines themselves are always dropped.
            if (inPem) continue;
            string kept_line = SanitizeLine(lines[i]);
            if (kept_line == null) continue;
            // Each kept line after the first adds one byte for the newline that will join it.
            // Lines "a" then "bb" are walked as 2 and then 1+1, a total of 4, which is the size of
            // "a\nbb".
            int size = System.Text.Encoding.UTF8.GetByteCount(kept_line) +
                (kept.Count > 0 ? 1 : 0);
            // The first line that does not fit stops the walk, so kept stays a contiguous tail of
            // the newest lines even if older lines are shorter.
            if (kept.Count == LogLinesMax || bytes + size > LogBytesMax) {
                truncated = true;
                break;
            }
            kept.Add(kept_line);
            bytes += size;
        }
        // Reversing restores oldest-first order before joining.
        kept.Reverse();
        return string.Join("\n", kept);
    }
}
