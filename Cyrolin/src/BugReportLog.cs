/*
 * Keeps a bounded in-memory ring of recent Unity log entries, each stamped with a UTC time and
 * severity and scrubbed or dropped before storage, and hands out tails of it for bug reports.
 * Record is the entry point: it filters, cleans and caps one entry, then appends it under Gate and
 * trims by line count, byte count and age. Init must run before Persist. Init sets the folder and
 * adopts a fresh previous-session file that passes Resanitized; Persist rewrites that file through
 * a temporary file, keyed by the hashed account set in Bind. Combine and FitWire merge previous
 * and current tails and shrink them by whole entries until the report fits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>The build's own console, bounded to what is worth mailing.</summary>
public static class BugReportLog
{
    /// <summary>
    /// Ring-wide caps: Trim evicts the oldest entries until both totals are at or below these, and
    /// Snapshot, SnapshotSince and Persist read up to them.
    /// </summary>
    public const int RingLinesMax = 600;
    public const int RingBytesMax = 32768;
    /// <summary>
    /// An error entry keeps at most this many non-blank stack frames, and an ellipsis line marks
    /// the rest.
    /// </summary>
    public const int StackFramesMax = 8;
    /// <summary>
    /// Running sums of Entry.Lines and Entry.Bytes over Ring, changed only under Gate when entries
    /// are added, trimmed or cleared.
    /// </summary>
    private static int _lines;
    private static int _bytes;
    /// <summary>
    /// Increasing id for each new Entry; Clear does not reset it, so a value from Mark stays valid
    /// across a Clear.
    /// </summary>
    private static long _nextSequence;

    // Guards against re-entry while a line is being recorded.
    [ThreadStatic] private static bool _inside;
    /// <summary>
    /// Set whenever the ring or binding changes and cleared by Persist, so an unchanged ring is not
    /// rewritten.
    /// </summary>
    private static bool _dirty;
    /// <summary>
    /// Makes PersistDue true as soon as an error, assert or exception is stored, without waiting
    /// for PersistEvery.
    /// </summary>
    private static bool _errorPending;

    /// <summary>The carrier the previous session left behind.</summary>
    public const string TailFileName = "bug-report-previous-log.txt";
    /// <summary>
    /// Prefix of the header line Combine writes, which DropOldest looks for so it can keep that
    /// header.
    /// </summary>
    public const string PreviousMark = "--- previous session";
    public const string CurrentMark = "--- this session ---";
    /// <summary>
    /// First header field; Init deletes any file whose first field differs.
    /// </summary>
    private const string TailHeader = "cyrolin-bug-log-1";

    /// <summary>
    /// Age limit measured against the time passed to Trim, not the wall clock.
    /// </summary>
    public static readonly TimeSpan RingAge = TimeSpan.FromMinutes(10);
    /// <summary>How long the previous session's tail may matter.</summary>
    public static readonly TimeSpan TailAge = TimeSpan.FromHours(24);
    public static readonly TimeSpan PersistEvery = TimeSpan.FromSeconds(30);

    static string _folder;
    /// <summary>
    /// Holds the hashed AccountKey, never the raw name.
    /// </summary>
    static string _account;
    static string _previous;
    static string _previousAccount;
    /// <summary>
    /// The last raw name given to Bind, so repeat calls skip hashing.
    /// </summary>
    static string _boundName;
    /// <summary>
    /// Capture time from the file header; _persistedUtc is the last Persist or Init time and drives
    /// PersistDue.
    /// </summary>
    static DateTime _previousUtc;
    static DateTime _persistedUtc;

    /// <summary>
    /// Guards Ring, the counters, _nextSequence, _dirty and _errorPending.
    /// </summary>
    static readonly object Gate = new object();
    static readonly LinkedList<Entry> Ring = new LinkedList<Entry>();

    // Home folders on macOS, Linux and Windows.
    static readonly Regex UserPath = new Regex(
        @"(?i)(/Users/|/home/|[A-Z]:[\\/](?:Users|Documents and Settings)[\\/])[^/\\\s:]+");
    /// <summary>
    /// Any hit drops the whole line in Record and the whole value in Context rather than masking
    /// it.
    /// </summary>
    static readonly Regex Suspicious = new Regex(
        @"(?i)pass(?:word|wd|phrase)|\bpwd\b|secret|token|bearer|authori[sz]|\bauth\b|cookie|session|credential|private[ _-]?key|api[_ -]?key|hwid|unique[_ ]?identifier|device[_ ]?id|receipt|purchase|e-?mail|[^\s@]+@[^\s@]+\.[A-Za-z]{2,}|login|log[ _-]?in|sign[ _-]?in|register|user[_ ]?name|account|nick|player[_ ]?name|whisper|privmsg|\bchat|\bparty\b|\bguild ?member|\btarget\s*[=:]|\bfriend|vendor|\bsay\b|\{""|<\?xml|response:|payload|://[^/\s]*@");
    static readonly Regex Query = new Regex(@"(\w+://[^\s?#]+)[?#][^\s]*");
    // Long tokens mixing letters and digits.
    static readonly Regex MixedId = new Regex(
        @"(?<![A-Za-z0-9_-])(?=[A-Za-z0-9_-]*\d)(?=[A-Za-z0-9_-]*[A-Za-z])[A-Za-z0-9_-]{16,}");
    /// <summary>
    /// Matches a whole line from one of three client warnings ending in host, ip and port; head is
    /// reused verbatim and detail is scrubbed.
    /// </summary>
    static readonly Regex ConnectionRecord = new Regex(
        @"\A(?<head>\[WARNING\]\[Client\]\[IRC_engine\](?:\[tryConnecting\] (?:connect failed: |connect timeout after )|\[ReconnectFreshRoutine\] manual reconnect failed))(?<detail>[^\r\n]*), host=(?<host>[^\s,]+) ip=(?<ip>[^\s,]+) port=(?<port>[0-9]{1,5})\z");
    static readonly Regex ServerHost = new Regex(@"\A[a-zA-Z0-9](?:[a-zA-Z0-9.-]*[a-zA-Z0-9])?\z");
    /// <summary>
    /// The time and severity prefix Record writes, which Resanitized strips before rechecking a
    /// connection line.
    /// </summary>
    static readonly Regex SavedPrefix = new Regex(
        @"\A[0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3}Z \[(?:ERR|WRN|LOG)\] ");
    static readonly Regex ConnectionChat = new Regex(
        @"(?i)privmsg|notice|whisper|\bchat|\bparty\b|\bguild ?member|\btarget\s*[=:]|\bfriend|vendor|\bsay\b|\{""|<\?xml|response:|payload");
    /// <summary>
    /// Replaces the key, separator and whole value of secret-like pairs, including quoted values.
    /// </summary>
    static readonly Regex ConnectionSecret = new Regex(
        @"(?i)\b(?:access_token|token|pass(?:word|wd|phrase)?|pwd|session\w*|secret|api[_ -]?key|credential|private[_ -]?key)\s*[:=]\s*(?:""[^""]*""|'[^']*'|[^\s,;&]+)");
    /// <summary>
    /// A header name masks everything to line end; bearer masks only the following token.
    /// </summary>
    static readonly Regex ConnectionHeader = new Regex(
        @"(?i)\b(?:proxy-authorization|authorization|set-cookie|cookie)\s*[:=].*$|\bbearer\s+\S+");
    static readonly Regex OtherHost = new Regex(
        @"(?i)(?<![\w-])(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z]{2,}(?![\w-])");
    /// <summary>
    /// Every field before text is a fixed vocabulary or digits, so only host, the address lists and
    /// text need checking.
    /// </summary>
    static readonly Regex ConnectionStep = new Regex(
        @"\A(?<head>\[(?:INFO|WARNING)\]\[Client\]\[IRC_engine\]\[Connection\] step=(?:attempt|skip|dns|tcp-start|tcp-end|tls-start|tls-end|registration) attempt=[0-9]+ reason=(?:initial|manual|automatic|inactive|already-connected|in-progress|reconnect-owned|empty-nickname|superseded|none) nickLength=[0-9]+) host=(?<host>[^\s]+) addresses=(?<addresses>[^\s]+) chosen=(?<chosen>[^\s]+) family=(?<family>none|InterNetwork|InterNetworkV6) elapsedMs=(?<elapsed>[0-9]+) result=(?<result>start|ok|empty|exception|connected|timeout|refused|disconnected|skipped|001|433|464|465) text=(?<text>[^\r\n]*)\z");
    static readonly Regex UserAddress = new Regex(@"[^\s:!]+![^\s]+|[^\s@]+@[^\s]+");

    /// <summary>
    /// One Record call, possibly several lines; Bytes counts one newline per line.
    /// </summary>
    sealed class Entry
    {
        public long Sequence;
        public DateTime Utc;
        public string Text;
        public int Lines;
        public int Bytes;
    }

    /// <summary>The allow-list connection row, or null when the input is not
    /// one or must stay hidden.</summary>
    public static string SanitizeIrcConnection(string raw)
    {
        // Gives null both for input that is not a connection row and for a recognised row that is
        // rejected.
        return raw != null && TryCleanConnection(raw, out string clean) ? clean : null;
    }

    /// <summary>
    /// False means not a step row; true with a null clean means recognised but rejected; true with
    /// a value is the scrubbed row.
    /// </summary>
    static bool TryCleanConnectionStep(string raw, out string clean)
    {
        clean = null;
        Match m = ConnectionStep.Match(raw);
        if (!m.Success) return false;
        string host = m.Groups["host"].Value;
        // A host of "-" means none and skips the host checks.
        if (host != "-")
        {
            if (host.Length > 253 || !ServerHost.IsMatch(host) ||
                Uri.CheckHostName(host) == UriHostNameType.Unknown ||
                MixedId.IsMatch(host)) return true;
        }
        // Each comma-separated entry must parse as an IP address, and a scope id marked by %
        // rejects the row.
        foreach (string name in new[] { "addresses", "chosen" })
        {
            string text = m.Groups[name].Value;
            if (text == "-") continue;
            foreach (string part in text.Split(','))
            {
                IPAddress parsed;
                if (part.IndexOf('%') >= 0 || !IPAddress.TryParse(part, out parsed)) return true;
            }
        }
        // Chat-like text rejects the row outright; otherwise headers, secrets and user addresses
        // are masked before Clean, and a null from Clean rejects it.
        string chat = m.Groups["text"].Value;
        if (ConnectionChat.IsMatch(chat)) return true;
        chat = ConnectionSecret.Replace(ConnectionHeader.Replace(chat, "[redacted]"),
            "[redacted]");
        chat = Clean(UserAddress.Replace(chat, "[redacted]"));
        if (chat == null) return true;
        // Any [token] marker becomes [redacted] and remaining host names become [host] before the
        // final Suspicious check.
        chat = OtherHost.Replace(chat.Replace("[token]", "[redacted]"), "[host]");
        if (Suspicious.IsMatch(chat)) return true;
        // The part before text= is kept verbatim since each of its fields passed validation above.
        clean = raw.Substring(0, m.Groups["text"].Index) + chat;
        return true;
    }

    /// <summary>
    /// Uses the same return convention as TryCleanConnectionStep, trying step rows first.
    /// </summary>
    static bool TryCleanConnection(string raw, out string clean)
    {
        clean = null;
        if (TryCleanConnectionStep(raw, out clean)) return true;
        Match m = ConnectionRecord.Match(raw);
        if (!m.Success) return false;
        string host = m.Groups["host"].Value;
        string ip = m.Groups["ip"].Value;
        string head = m.Groups["head"].Value;
        string detailRaw = m.Groups["detail"].Value;
        // Timeout detail must be exactly digits plus " ms" (5000 ms passes, 5000ms rejects);
        // manual reconnect must have no detail; connect-failed detail is free text.
        if (head.EndsWith("connect timeout after ", StringComparison.Ordinal)
                ? !Regex.IsMatch(detailRaw, @"\A[0-9]+ ms\z")
                : head.EndsWith("manual reconnect failed", StringComparison.Ordinal) &&
                  detailRaw.Length > 0)
        {
            return true;
        }
        int port;
        IPAddress parsedIp;
        if (host.Length > 253 || !ServerHost.IsMatch(host) ||
            Uri.CheckHostName(host) == UriHostNameType.Unknown ||
            !IPAddress.TryParse(ip, out parsedIp) || ip.IndexOf('%') >= 0 ||
            !int.TryParse(m.Groups["port"].Value, out port) || port < 1 || port > 65535 ||
            MixedId.IsMatch(host) || ConnectionChat.IsMatch(m.Groups["detail"].Value)) return true;
        // Scrubbed in the same order as step text: headers, then secrets, then Clean.
        string detail = ConnectionSecret.Replace(
            ConnectionHeader.Replace(m.Groups["detail"].Value, "[redacted]"),
            "[redacted]");
        detail = Clean(detail);
        if (detail == null) return true;
        string chat = detail.Replace("[token]", "[redacted]");
        if (Suspicious.IsMatch(chat)) return true;
        chat = OtherHost.Replace(chat, "[host]");
        // Rebuilt from the validated head, host, ip and port around the scrubbed detail.
        clean = m.Groups["head"].Value + chat +
            ", host=" + host + " ip=" + ip + " port=" + m.Groups["port"].Value;
        return true;
    }

    /// <summary>Unity's log handler.</summary>
    public static void Record(string condition, string stackTrace, LogType type)
    {
        Record(condition, stackTrace, type, DateTime.UtcNow);
    }

    /// <summary>
    /// The explicit time stamps the prefix and is the reference for age trimming.
    /// </summary>
    public static void Record(string condition, string stackTrace, LogType type, DateTime utc)
    {
        if (_inside || condition == null) return;
        _inside = true;
        try
        {
        // A recognised connection line that fails its allow-list is dropped;
        // anything else is dropped when it looks sensitive.
        string connection;
        if (TryCleanConnection(condition, out connection) ? connection == null :
            Suspicious.IsMatch(condition)) return;
        // Bad entries get the ERR tag, stack frames and an early persist through _errorPending.
        bool bad = type == LogType.Error || type == LogType.Assert
                   || type == LogType.Exception;
        var raw = new List<string>();
        // E.g. a warning at 14:03:07.250 UTC gets "14:03:07.250Z [WRN] ".
        string prefix = utc.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "Z " +
                        (bad ? "[ERR] " : type == LogType.Warning ? "[WRN] " : "[LOG] ");
        bool first = true;
        // Continuation lines are indented two spaces, which DropOldest relies on to drop an entry
        // whole; a null from Clean on any line drops the entire entry.
        foreach (string line in (connection ?? condition).Split('\n'))
        {
            // A connection row that passed its allow-list is stored as rewritten, without Clean.
            string clean = connection != null ? line : Clean(line);
            if (clean == null) return;
            raw.Add(first ? prefix + clean : "  " + clean);
            first = false;
        }
        if (bad && !string.IsNullOrEmpty(stackTrace))
        {
            int frames = 0;
            // Blank frames do not count; reaching the frame limit appends an ellipsis and stops.
            foreach (string frame in stackTrace.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(frame)) continue;
                if (frames == StackFramesMax) { raw.Add("  …"); break; }
                string clean = Clean(frame.Trim());
                if (clean == null) return;
                raw.Add("  at " + clean);
                frames++;
            }
        }
        // Caps one entry at 199 lines and 8184 bytes, one newline counted per line, leaving room
        // for the 6-byte ellipsis line so the entry stays within Freeze's 200 lines and 8192
        // bytes.
        int count = 0, byteCount = 0;
        while (count < raw.Count && count < 200 - 1)
        {
            int gain = Encoding.UTF8.GetByteCount(raw[count]) + 1;
            if (byteCount + gain > 8192 - 8) break;
            byteCount += gain;
            count++;
        }
        // Zero means even the first line was too long, so the entry is dropped.
        if (count == 0) return;
        if (count < raw.Count)
        {
            raw.RemoveRange(count, raw.Count - count);
            raw.Add("  …");
            byteCount += Encoding.UTF8.GetByteCount("  …") + 1;
        }
        string text = string.Join("\n", raw.ToArray());
        lock (Gate)
        {
            Ring.AddLast(new Entry { Sequence = _nextSequence++, Utc = utc, Text = text,
                Lines = raw.Count, Bytes = byteCount });
            _lines += raw.Count;
            _bytes += byteCount;
            Trim(utc);
            _dirty = true;
            _errorPending |= bad;
        }
        // Never let the recorder fault.
        }
        catch { /* drop the line rather than kill the log pump */ }
        finally { _inside = false; }
    }

    static string Clean(string raw)
    {
        string line = BugReportRequest.SanitizeLine(raw);
        if (line == null) return null;
        line = UserPath.Replace(line, "$1[user]");
        line = Query.Replace(line, "$1?[query]");
        return MixedId.Replace(line, "[id]");
    }

    /// <summary>
    /// Removes from the front while any limit is exceeded; a stale oldest entry goes even when the
    /// counts fit.
    /// </summary>
    static void Trim(DateTime utc)
    {
        while (Ring.Count > 0 && (_lines > RingLinesMax || _bytes > RingBytesMax
                                  || utc - Ring.First.Value.Utc > RingAge))
        {
            _lines -= Ring.First.Value.Lines;
            _bytes -= Ring.First.Value.Bytes;
            Ring.RemoveFirst();
        }
    }

    /// <summary>The bounded tail a report uses, without clearing it.</summary>
    public static string Freeze(out bool truncated)
    {
        return Freeze(DateTime.UtcNow, out truncated);
    }

    /// <summary>
    /// Uses the report cap of 200 lines and 8192 bytes.
    /// </summary>
    public static string Freeze(DateTime utc, out bool truncated)
    {
        return Tail(utc, 200, 8192, out truncated);
    }

    public static string Snapshot()
    {
        bool _;
        return Tail(DateTime.UtcNow, RingLinesMax, RingBytesMax, out _);
    }

    /// <summary>
    /// Entries recorded after this call have Sequence at or above the returned value.
    /// </summary>
    public static long Mark()
    {
        lock (Gate) return _nextSequence;
    }

    public static string SnapshotSince(long minSequence)
    {
        bool _;
        return Tail(DateTime.UtcNow, RingLinesMax, RingBytesMax, out _, minSequence);
    }

    /// <summary>
    /// Takes the newest contiguous run of entries that fits; the first entry that would overflow
    /// stops the walk, so nothing older is skipped over.
    /// </summary>
    static string Tail(DateTime utc, int linesMax, int bytesMax, out bool truncated,
                       long minSequence = 0)
    {
        truncated = false;
        var kept = new List<string>();
        int lines = 0, bytes = 0;
        lock (Gate)
        {
            Trim(utc);
            // Walk back from the newest entry and reverse once at the end.
            for (LinkedListNode<Entry> node = Ring.Last; node != null; node = node.Previous)
            {
                Entry entry = node.Value;
                // Sequences rise along the list, so every earlier entry is older too.
                if (entry.Sequence < minSequence) break;
                // Entry.Bytes counts a newline after each line, but the joined text lacks one
                // after its last line, hence the +1 allowance.
                if (lines + entry.Lines > linesMax || bytes + entry.Bytes > bytesMax + 1)
                {
                    truncated = true;
                    break;
                }
                kept.Add(entry.Text);
                lines += entry.Lines;
                bytes += entry.Bytes;
            }
        }
        // Null when nothing is kept, which Persist treats as a request to delete the file.
        if (kept.Count == 0) return null;
        kept.Reverse();
        return string.Join("\n", kept.ToArray());
    }

    public static void Clear()
    {
        // Marks the ring dirty so a later Persist deletes the saved file.
        lock (Gate) { Ring.Clear(); _lines = 0; _bytes = 0; _dirty = true; }
    }

    static string TailPath
    {
        get { return Path.Combine(_folder, TailFileName); }
    }

    /// <summary>Adopts the last tail from disk when it is fresh and clean.</summary>
    public static void Init(string folder, DateTime utc)
    {
        // Resets binding and previous state so a repeat Init starts clean, and delays the first
        // periodic persist by PersistEvery.
        _folder = folder;
        _account = null;
        _boundName = null;
        _previous = null;
        _previousAccount = null;
        _persistedUtc = utc;
        try
        {
            if (!File.Exists(TailPath)) return;
            // The file holds one header line "cyrolin-bug-log-1|<round-trip UTC>|<account key>" and
            // then the body. The limit of 2 keeps the body's newlines intact.
            string[] parts = File.ReadAllText(TailPath, Encoding.UTF8).Split(new[] { '\n' }, 2);
            string[] head = parts[0].Split('|');
            DateTime stored;
            // Accepts only a well-formed header, a timestamp at most TailAge old and at most 5
            // minutes ahead, and a body that passes Resanitized; anything else is deleted.
            if (parts.Length == 2 && head.Length == 3 && head[0] == TailHeader &&
                DateTime.TryParse(head[1], CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out stored) &&
                utc - stored <= TailAge && stored <= utc.AddMinutes(5) &&
                Resanitized(parts[1]))
            {
                _previous = parts[1];
                _previousUtc = stored;
                _previousAccount = head[2];
                return;
            }
            File.Delete(TailPath);
        }
        catch (Exception) { _previous = null; }
    }

    /// <summary>Re-applies today's rules to a saved tail instead of trusting
    /// the bytes on disk.</summary>
    static bool Resanitized(string text)
    {
        // An empty body or one beyond the ring caps is rejected.
        if (text.Length == 0 || Encoding.UTF8.GetByteCount(text) > RingBytesMax) return false;
        string[] lines = text.Split('\n');
        if (lines.Length > RingLinesMax) return false;
        foreach (string raw in lines)
        {
            // A connection line must carry the handler's prefix and come
            // back from its allow-list unchanged.
            string rest = SavedPrefix.Replace(raw, "");
            string connection;
            if (TryCleanConnection(rest, out connection))
            {
                if (rest == raw || connection == null || connection != rest) return false;
            }
            else if (Clean(raw) != raw ||
                     (!raw.StartsWith("  at ") && Suspicious.IsMatch(raw))) return false;
        }
        return true;
    }

    public static bool PersistDue(DateTime utc)
    {
        // False before Init.
        return _folder != null && (_errorPending || utc - _persistedUtc >= PersistEvery);
    }

    public static string Account { get { return _account; } }

    /// <summary>Idempotent. Re-homes the ring on a different account so a
    /// shared machine never reads one player's session as another's.</summary>
    public static void Bind(string account)
    {
        // Switching to another account clears the live ring, but a first bind keeps lines recorded
        // before it; the previous tail survives only if its key matches.
        if (string.IsNullOrEmpty(account) || account == _boundName) return;
        _boundName = account;
        string key = AccountKey(account);
        if (key == _account) return;
        if (_account != null) Clear(); // live lines belong to the old account
        if (_previousAccount != key) _previous = null;
        _account = key;
        lock (Gate) { _dirty = true; }
    }

    /// <summary>Bind and atomically write the ring. A no-op before Init.</summary>
    public static void Persist(string account, DateTime utc)
    {
        // Bind runs first so the key written is current; _errorPending clears even when nothing is
        // written.
        if (_folder == null) return;
        Bind(account);
        _persistedUtc = utc;
        string body;
        lock (Gate)
        {
            _errorPending = false;
            if (!_dirty || _account == null) return;
            _dirty = false;
        }
        bool _;
        body = Tail(utc, RingLinesMax, RingBytesMax, out _);
        // Writing a temporary file, then replacing or moving it, means the header Init parses is
        // never half written.
        string tmp = TailPath + ".tmp";
        try
        {
            if (body == null) { File.Delete(TailPath); return; }
            File.WriteAllText(tmp, TailHeader + "|" + utc.ToString("O", CultureInfo.InvariantCulture) +
                "|" + _account + "\n" + body, new UTF8Encoding(false));
            if (File.Exists(TailPath)) File.Replace(tmp, TailPath, null);
            else File.Move(tmp, TailPath);
        }
        catch (Exception)
        {
            try { File.Delete(tmp); } catch (Exception) { } // leave the last good tail in place
        }
    }

    /// <summary>The previous session's tail for the account reading it, naming
    /// when it was captured. Null when absent, foreign or stale.</summary>
    public static string Previous(string account, DateTime utc, out string capturedUtc)
    {
        capturedUtc = null;
        // Needs the same account key and a capture within TailAge of utc; the returned time has
        // minute precision.
        if (_previous == null || string.IsNullOrEmpty(account) ||
            AccountKey(account) != _previousAccount || utc - _previousUtc > TailAge)
            return null;
        capturedUtc = _previousUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        return _previous;
    }

    /// <summary>A stable key for the account; the name itself stays off disk.</summary>
    static string AccountKey(string account)
    {
        // SHA-256 of the prefixed UTF-8 name, of which the first 8 bytes become 16 uppercase hex
        // characters.
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(
                Encoding.UTF8.GetBytes("cyrolin-bug-log:" + account)), 0, 8).Replace("-", "");
    }

    /// <summary>The previous session first, then this one, under the 200/8 KiB
    /// log cap; the oldest entries go when the sum does not fit.</summary>
    public static string Combine(string current, string previous, string previousUtc,
                                 out bool truncated)
    {
        truncated = false;
        // With no previous tail, current is returned untouched and truncated stays false.
        if (previous == null) return current;
        // Current is first squeezed to half the budget so the previous session keeps room; the
        // marker lines then count toward the full cap.
        while (current != null && !Fits(current, 100, 4096)) { current = DropOldest(current); truncated = true; }
        string combined = "--- previous session, captured " + previousUtc +
            " UTC; may miss the final moments ---\n" + previous +
            (current == null ? "" : "\n--- this session ---\n" + current);
        while (combined != null && !Fits(combined, 200, 8192)) { combined = DropOldest(combined); truncated = true; }
        return combined;
    }

    static bool Fits(string log, int lines, int bytes)
    {
        // Lines are counted by splitting on newline, so a log without any has one line.
        return log.Split('\n').Length <= lines && Encoding.UTF8.GetByteCount(log) <= bytes;
    }

    /// <summary>One whole entry off the front, never a fragment.</summary>
    static string DropOldest(string log)
    {
        // E.g. a previous header, then A, then "  at x", then B becomes the header and B. The
        // header is dropped once the next text is the current mark, and null means nothing
        // remains.
        string mark = null;
        if (log.StartsWith(PreviousMark))
        {
            int end = log.IndexOf('\n');
            if (end < 0) return null;
            mark = log.Substring(0, end);
            log = log.Substring(end + 1);
        }
        int cut = log.IndexOf('\n');
        log = cut < 0 ? null : log.Substring(cut + 1);
        // An entry's indented continuation lines drop with it.
        while (log != null && log.StartsWith("  "))
        {
            cut = log.IndexOf('\n');
            log = cut < 0 ? null : log.Substring(cut + 1);
        }
        return mark != null && log != null && !log.StartsWith(CurrentMark)
            ? mark + "\n" + log : log;
    }

    /// <summary>Named state for the request's context field. Empty fields are
    /// omitted, every value passes the same cleaning as a log line, and a
    /// value that looks sensitive is dropped. Bounded to 1 KiB.</summary>
    public static string Context(params (string, string)[] fields)
    {
        var context = new StringBuilder();
        int bytes = 0;
        foreach ((string, string) field in fields)
        {
            string value;
            if (string.IsNullOrEmpty(field.Item2)) continue;
            // Empty, cleaned-away or suspicious values are skipped; keys are written as given.
            if ((value = Clean(BugReportRequest.Cut(field.Item2, 160))) == null || Suspicious.IsMatch(value)) continue;
            string addition = (context.Length > 0 ? "\n" : "") + field.Item1 + "=" + value;
            int more = Encoding.UTF8.GetByteCount(addition);
            // The first field that would pass 1 KiB ends the loop, so later small fields are lost
            // too.
            if (bytes + more > 1024) break;
            context.Append(addition);
            bytes += more;
        }
        return context.Length == 0 ? null : context.ToString();
    }

    /// <summary>Drops whole log entries, then the context, until the request
    /// without its screenshot fits the wire. The screenshot is restored before
    /// returning. False when even the fixed fields overflow.</summary>
    public static bool FitWire(BugReportRequest request)
    {
        // The screenshot is detached so it is left out of the wire size check.
        string screenshot = request.screenshot;
        request.screenshot = null;
        try
        {
            while (!BugReportRequest.FitsWire(JsonUtility.ToJson(request)) ||
                   (request.log != null && !Fits(request.log, 200, 8192)))
            {
                // Log entries go first, one at a time; once the log is exhausted, the context goes
                // next.
                if (!string.IsNullOrEmpty(request.log))
                {
                    request.log = DropOldest(request.log);
                    request.log_truncated = true;
                    continue;
                }
                if (request.context != null) { request.context = null; continue; }
                // Log and context are gone and the fixed fields still overflow.
                return false;
            }
        }
        finally { request.screenshot = screenshot; }
        return true;
    }
}
