/*
 * Keeps one verified copy of a front-door video on disk in step with an HTTPS manifest, publishing
 * a new version only after its size and SHA-256 match. Begin runs CheckCoroutine, which waits for
 * any earlier background save, reads current.json and previous.json, offers the cached video
 * through the callback, then fetches the manifest and, when its hash differs, runs
 * DownloadCoroutine. Each response lands in a per-hash .response file with its status and
 * Content-Range recorded beside it. KeepResponseFiles merges that file into a .part file on a
 * worker thread, so an interrupted download resumes with a Range request on a later check. Publish
 * moves the finished file into place and swaps the manifest files, and CloseRequest saves partial
 * bytes however a check ends.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>One atomic front-door version. Old bytes survive until success.</summary>
public sealed class FrontDoorVideoCache : MonoBehaviour
{
    /// <summary>
    /// Shape of the remote manifest and of the stored current.json and previous.json; only
    /// ParseManifest checks its fields.
    /// </summary>
    [Serializable]
    public sealed class Manifest
    {
        public string version;
        public string url;
        public string sha256;
        public long bytes;
    }

    /// <summary>
    /// Must be an absolute HTTPS URL; when it is blank, only the already cached video is offered.
    /// </summary>
    public string ManifestUrl;
    public string CurrentPath { get; private set; }
    public string PreviousPath { get; private set; }
    public bool IsChecking { get; private set; }
    public string LastError { get; private set; }
    /// <summary>
    /// Counts download requests this component started, resumed ones included.
    /// </summary>
    public int Downloads { get; private set; }
    public string DirectoryPath;
    /// <summary>
    /// The request timeout is the larger of 180 seconds and the size at 100 KiB/s: a 50 MiB video
    /// gives 52428800 / 102400 = 512 seconds.
    /// </summary>
    private const int DownloadSecondsPerVisit = 180;
    private const long MinBytesPerSecond = 102400;
    private const string ResponseMetadataSuffix = ".json";
    // The latest background save of a response; a new check waits for it.
    private static Task<bool> pendingKeep = Task.FromResult(false);
    /// <summary>
    /// The one live request, manifest or video; KeepResponse and CloseRequest dispose it and set it
    /// to null.
    /// </summary>
    private UnityWebRequest request;
    private Action<string> available;
    private Manifest current;
    /// <summary>
    /// The per-hash download-&lt;sha&gt;.part holds accepted bytes; download-&lt;sha&gt;.response
    /// receives the current response, with its headers kept beside it in a .json file.
    /// </summary>
    private string partialPath, responsePath;
    /// <summary>
    /// downloadOffset is the Range start requested; downloadBytes is the manifest size, read later
    /// by KeepResponse.
    /// </summary>
    private long downloadOffset, downloadBytes;

    /// <summary>
    /// Ignored while a check runs. The callback can fire twice in one check: once for a verified
    /// cached video and again after a newer one is published.
    /// </summary>
    public void Begin(Action<string> onAvailable)
    {
        if (IsChecking)
            return;
        available = onAvailable;
        if (string.IsNullOrEmpty(DirectoryPath))
            DirectoryPath = Path.Combine(Application.persistentDataPath, "FrontDoorVideo");
        StartCoroutine(CheckCoroutine());
    }

    private IEnumerator DownloadCoroutine(Manifest next)
    {
        // Inspect interrupted bytes off the player loop.
        partialPath = Path.Combine(DirectoryPath, "download-" + next.sha256 + ".part");
        responsePath = Path.Combine(DirectoryPath, "download-" + next.sha256 + ".response");
        downloadBytes = next.bytes;
        string part = partialPath, response = responsePath;
        // Folds a .response left by an interrupted earlier run into .part before the offset is
        // measured; it is stored in pendingKeep so a new check also waits for it.
        Task<bool> recovery = pendingKeep = Task.Run(() => RecoverResponse(part, response, next.bytes));
        while (!recovery.IsCompleted)
            yield return null;
        // A .part already holding every byte skips the request and goes straight to validation.
        downloadOffset = ResumeOffset(next);
        if (downloadOffset < next.bytes)
        {
            if (!CreateDownload(next, downloadOffset))
                yield break;
            Downloads++;
            object downloadOperation = LoginCapture.SendCapturedWebRequest(request, "no");
            bool recorded = false;
            while (!LoginCapture.IsDone(downloadOperation))
            {
                // Headers are saved as soon as a 200 or 206 status is known, so a download cut off
                // mid-way can still be recovered on the next check.
                if (!recorded && TryReadResponseHeaders(out ResponseHeaders headers))
                {
                    RecordResponseHeaders(headers);
                    recorded = true;
                }
                yield return null;
            }
            // Read before KeepResponse disposes the request.
            bool success = request.result == UnityWebRequest.Result.Success;
            // Moves received bytes into .part even on failure, so the next check can resume with a
            // Range request.
            Task<bool> keep = KeepResponse();
            while (!keep.IsCompleted)
                yield return null;
            if (keep.Status != TaskStatus.RanToCompletion || !keep.Result || !success)
            { LastError = "Video download incomplete."; yield break; }
        }

        Task<bool> validation = ValidateAsync(partialPath, next);
        while (!validation.IsCompleted)
            yield return null;
        if (validation.Status != TaskStatus.RanToCompletion || !validation.Result)
        {
            RemovePartial();
            LastError = "Video checksum or size differs.";
            yield break;
        }

        if (!Publish(next))
            yield break;
        available?.Invoke(CurrentPath);
    }

    /// <summary>
    /// Saved beside a .response file; offset is the Range start this client asked for, and range is
    /// the server's Content-Range, present only for 206.
    /// </summary>
    [Serializable]
    private sealed class ResponseHeaders
    {
        public long status, offset; public string range;
    }

    private bool PrepareDirectory()
    {
        try { Directory.CreateDirectory(DirectoryPath); return true; }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        { LastError = "Video storage unavailable."; return false; }
    }

    /// <summary>
    /// Deletes every download* file except this hash's .part, after recovery has already folded any
    /// .response into it. For a 1000-byte manifest, a 400-byte .part resumes at 400, while a
    /// 1200-byte or empty one is deleted and the download restarts at 0; file errors also give 0.
    /// </summary>
    private long ResumeOffset(Manifest next)
    {
        try
        {
            foreach (string path in Directory.GetFiles(DirectoryPath, "download*"))
                if (path != partialPath)
                    File.Delete(path);
            if (!File.Exists(partialPath))
                return 0;
            long existing = new FileInfo(partialPath).Length;
            if (existing > 0 && existing <= next.bytes)
                return existing;
            File.Delete(partialPath);
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        { }
        return 0;
    }

    private bool TryReadResponseHeaders(out ResponseHeaders headers)
    {
        headers = null;
        long status = request.responseCode;
        // Local file URIs report status 0, so a successful one is treated as 200.
        if (status == 0 && request.result == UnityWebRequest.Result.Success && request.uri.IsFile)
            status = 200;
        if (status != 200 && status != 206)
            return false;
        string range = status == 206 ? request.GetResponseHeader("Content-Range") : null;
        // A 206 without Content-Range cannot be placed in the file, so nothing is recorded.
        if (status == 206 && string.IsNullOrEmpty(range))
            return false;
        headers = new ResponseHeaders { status = status, offset = downloadOffset, range = range };
        return true;
    }

    // Written once per response, staged and then moved so a reader never
    // sees a partial description.
    private void RecordResponseHeaders(ResponseHeaders headers)
    {
        string target = responsePath + ResponseMetadataSuffix;
        string staged = target + ".next";
        try
        {
            // The first record for a response wins; a later call returns once the .json exists,
            // and write failures are ignored.
            if (File.Exists(target))
                return;
            File.WriteAllText(staged, JsonUtility.ToJson(headers));
            File.Move(staged, target);
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        { }
    }

    /// <summary>
    /// Runs on a worker thread for a .response from an interrupted run, using the headers saved
    /// during it; without both files, or with metadata that fails to parse, nothing is kept and
    /// ResumeOffset deletes the leftovers.
    /// </summary>
    private static bool RecoverResponse(string part, string response, long bytes)
    {
        string metadata = response + ResponseMetadataSuffix;
        try
        {
            if (!File.Exists(response) || !File.Exists(metadata))
                return false;
            return KeepResponseFiles(JsonUtility.FromJson<ResponseHeaders>(
                File.ReadAllText(metadata)), part, response, bytes);
        }
        catch (Exception exception) when (
            exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException)
        { return false; }
    }

    private bool CreateDownload(Manifest next, long offset)
    {
        try
        {
            request = new UnityWebRequest(next.url, UnityWebRequest.kHttpVerbGET);
            // Bytes land in .response, not .part, so .part only grows through KeepResponseFiles;
            // removeFileOnAbort false keeps them after an abort.
            request.downloadHandler = new DownloadHandlerFile(responsePath) { removeFileOnAbort = false };
            // Resuming at 400 sends "Range: bytes=400-".
            if (offset > 0)
                request.SetRequestHeader("Range", "bytes=" + offset + "-");
            request.timeout = (int)Math.Max(DownloadSecondsPerVisit, next.bytes / MinBytesPerSecond);
            return true;
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        { LastError = "Video storage unavailable."; return false; }
    }

    /// <summary>
    /// Returns pendingKeep when there is nothing to keep, so callers still wait on the latest save.
    /// Clearing responsePath makes a second call, such as CloseRequest after DownloadCoroutine, do
    /// the same.
    /// </summary>
    private Task<bool> KeepResponse()
    {
        if (request == null || responsePath == null)
            return pendingKeep;
        bool recorded = TryReadResponseHeaders(out ResponseHeaders headers);
        if (recorded)
            RecordResponseHeaders(headers);
        // The handler owns the final bytes until the request has fully stopped.
        request.Dispose();
        request = null;
        string part = partialPath, answer = responsePath;
        long bytes = downloadBytes;
        responsePath = null;
        // Freshly read headers go straight to KeepResponseFiles; otherwise the headers recorded
        // during the download are read back from disk.
        return pendingKeep = Task.Run(() => recorded
            ? KeepResponseFiles(headers, part, answer, bytes)
            : RecoverResponse(part, answer, bytes));
    }

    /// <summary>
    /// Merges one response into .part and, in every case, deletes the response and its .json
    /// afterwards.
    /// </summary>
    private static bool KeepResponseFiles(ResponseHeaders headers, string partialPath, string responsePath, long bytes)
    {
        try
        {
            // An offset at or past the manifest size means there was nothing left to fetch.
            if (headers == null || headers.offset < 0 || headers.offset >= bytes ||
                !File.Exists(responsePath))
                return false;
            long existing = File.Exists(partialPath)
                ? new FileInfo(partialPath).Length : 0;
            long received = new FileInfo(responsePath).Length;
            // A 206 is appended past any overlap. Asked from 400 with .part now 450 and 300 bytes
            // received under "bytes 400-699/1000", copying starts at position 50 of the response
            // and .part grows to 700.
            if (headers.status == 206 && received > 0 &&
                MatchesRange(headers, received, bytes) &&
                existing >= headers.offset && existing <= headers.offset + received)
            {
                using (FileStream output = new FileStream(partialPath, FileMode.Append))
                using (FileStream input = File.OpenRead(responsePath))
                {
                    input.Position = existing - headers.offset;
                    input.CopyTo(output);
                }
                return true;
            }
            // A 200 carries the file from byte 0, so it replaces .part only when it is longer than
            // what is already kept and no larger than the manifest.
            if (headers.status == 200 && received > existing && received <= bytes)
            {
                if (File.Exists(partialPath))
                    File.Delete(partialPath);
                File.Move(responsePath, partialPath);
                return true;
            }
            return false;
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        { return false; }
        finally
        {
            // Leftover headers or bytes are normal after an interruption. Never
            // let this cleanup turn into an error after a valid restart.
            try { File.Delete(responsePath); File.Delete(responsePath + ResponseMetadataSuffix); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            { }
        }
    }

    /// <summary>
    /// Accepts only "bytes &lt;offset&gt;-&lt;to&gt;/&lt;total&gt;" with total equal to the
    /// manifest size, to inside it, and no more bytes received than the range spans. With offset
    /// 400 and 1000 bytes, "bytes 400-999/1000" allows up to 600; a "*" total fails to parse.
    /// </summary>
    private static bool MatchesRange(ResponseHeaders headers, long received, long bytes)
    {
        string expected = "bytes " + headers.offset + "-";
        string range = headers.range;
        if (range == null || !range.StartsWith(expected, StringComparison.OrdinalIgnoreCase))
            return false;
        int slash = range.IndexOf('/', expected.Length);
        long to, total;
        return slash > expected.Length && long.TryParse(range.Substring(expected.Length, slash - expected.Length), out to) &&
            long.TryParse(range.Substring(slash + 1), out total) && total == bytes && to < total &&
            to >= headers.offset && received <= to - headers.offset + 1;
    }

    /// <summary>
    /// Moves .part to video-&lt;sha&gt;&lt;ext&gt;, then writes current.next.json and swaps it in
    /// with File.Replace, which moves the old current.json to previous.json; the first publish just
    /// moves it. PreviousPath takes the old CurrentPath only after both steps succeed.
    /// </summary>
    private bool Publish(Manifest next)
    {
        try
        {
            string destination = PathFor(next);
            if (File.Exists(destination))
                File.Delete(destination);
            File.Move(partialPath, destination);
            // The .part has been moved away, so RemovePartial must not touch this path.
            partialPath = null;
            string currentFile = Path.Combine(DirectoryPath, "current.json");
            string staged = Path.Combine(DirectoryPath, "current.next.json");
            string old = Path.Combine(DirectoryPath, "previous.json");
            File.WriteAllText(staged, JsonUtility.ToJson(next));
            if (File.Exists(currentFile))
                File.Replace(staged, currentFile, old);
            else
                File.Move(staged, currentFile);
            PreviousPath = CurrentPath;
            CurrentPath = destination;
            current = next;
            return true;
        }
        catch (Exception exception) when (
            exception is IOException || exception is UnauthorizedAccessException)
        { LastError = "Video could not be saved."; return false; }
    }

    /// <summary>
    /// Deletes video-* files other than the current and previous ones; until this runs, older files
    /// stay on disk.
    /// </summary>
    public void ConfirmPlayback()
    {
        try
        {
            foreach (string path in Directory.GetFiles(DirectoryPath, "video-*"))
                if (path != CurrentPath && path != PreviousPath)
                    File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        { LastError = "Old video cleanup deferred."; }
    }

    /// <summary>
    /// The extension comes from the URL path, so a path ending in intro.mp4 gives
    /// video-&lt;sha&gt;.mp4 and any query is ignored.
    /// </summary>
    private string PathFor(Manifest value)
    {
        string extension = Path.GetExtension(new Uri(value.url).AbsolutePath);
        return Path.Combine(DirectoryPath, "video-" + value.sha256 + extension);
    }

    /// <summary>
    /// Checks only presence and size, not the hash; it is used for the previous video.
    /// </summary>
    private string ExistingPath(Manifest value)
    {
        if (value == null)
            return null;
        try
        {
            string candidate = PathFor(value);
            return File.Exists(candidate) && new FileInfo(candidate).Length == value.bytes
                ? candidate : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Parsed without a base URL, so a stored url must already be absolute.
    /// </summary>
    private Manifest ReadManifest(string path)
    {
        try { return File.Exists(path) ? ParseManifest(File.ReadAllText(path)) : null; }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        { return null; }
    }

    private static Manifest ParseManifest(string json, string baseUrl = null)
    {
        try
        {
            // JsonUtility throws ArgumentException on malformed JSON, which is caught below and
            // reported as no manifest.
            Manifest value = JsonUtility.FromJson<Manifest>(json);
            // A relative url resolves against the manifest's URL: "v2.webm" next to a manifest at
            // /front/manifest.json becomes /front/v2.webm on the same host.
            if (value != null && !string.IsNullOrEmpty(baseUrl) &&
                Uri.TryCreate(new Uri(baseUrl), value.url, out Uri resolved))
                value.url = resolved.AbsoluteUri;
            // Rejects a missing version, a non-HTTPS url, sizes outside 1 byte to 100 MiB
            // (104857600 bytes), and a hash that is not 64 characters.
            if (value == null ||
                string.IsNullOrWhiteSpace(value.version) ||
                !AllowedUrl(value.url) ||
                value.bytes <= 0 || value.bytes > 100L * 1024 * 1024 ||
                value.sha256 == null || value.sha256.Length != 64)
                return null;
            for (int i = 0; i < value.sha256.Length; i++)
                if (!Uri.IsHexDigit(value.sha256[i])) return null;
            string extension = Path.GetExtension(new Uri(value.url).AbsolutePath).ToLowerInvariant();
            if (extension != ".mp4" && extension != ".webm")
                return null;
            // Lowercased to match ValidateAsync's digest and the file names built from it.
            value.sha256 = value.sha256.ToLowerInvariant();
            return value;
        }
        catch (ArgumentException) { return null; }
    }

    private static bool AllowedUrl(string url)
    {
        Uri value;
        if (!Uri.TryCreate(url, UriKind.Absolute, out value))
            return false;
        if (value.Scheme == Uri.UriSchemeHttps)
            return true;
        return false;
    }

    /// <summary>
    /// Runs on a worker thread; the size test skips hashing a file of the wrong length, and the
    /// digest is formatted as 64 lowercase hex characters to compare with the manifest.
    /// </summary>
    private static Task<bool> ValidateAsync(string path, Manifest value)
    {
        return Task.Run(() =>
        {
            try
            {
                if (!File.Exists(path) || new FileInfo(path).Length != value.bytes)
                    return false;
                using (FileStream stream = File.OpenRead(path))
                using (SHA256 hash = SHA256.Create())
                    return BitConverter.ToString(hash.ComputeHash(stream))
                        .Replace("-", "").ToLowerInvariant() == value.sha256;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            { return false; }
        });
    }

    /// <summary>
    /// Waits for any pending save, offers a verified cached video before touching the network, then
    /// fetches the manifest and downloads when the hash differs.
    /// </summary>
    private IEnumerator CheckCoroutine()
    {
        IsChecking = true;
        LastError = null;
        try
        {
            // Same-launch retry waits for the interrupted response to close.
            while (!pendingKeep.IsCompleted)
                yield return null;
            if (!PrepareDirectory())
                yield break;
            current = ReadManifest(Path.Combine(DirectoryPath, "current.json"));
            Manifest old = ReadManifest(Path.Combine(DirectoryPath, "previous.json"));
            PreviousPath = ExistingPath(old);
            if (current != null)
            {
                Task<bool> currentPath = ValidateAsync(PathFor(current), current);
                while (!currentPath.IsCompleted)
                    yield return null;
                if (currentPath.Status == TaskStatus.RanToCompletion && currentPath.Result)
                {
                    CurrentPath = PathFor(current);
                    available?.Invoke(CurrentPath);
                }
            }

            if (string.IsNullOrWhiteSpace(ManifestUrl))
                yield break;
            if (!AllowedUrl(ManifestUrl))
            { LastError = "Video manifest requires HTTPS."; yield break; }
            // Eight-second timeout, and no-cache so an HTTP cache does not serve a stale copy of
            // the manifest.
            request = UnityWebRequest.Get(ManifestUrl);
            request.timeout = 8;
            request.SetRequestHeader("Cache-Control", "no-cache");
            yield return LoginCapture.SendCapturedWebRequest(request, "no");
            if (request.result != UnityWebRequest.Result.Success)
            { LastError = "Video manifest unavailable."; yield break; }
            Manifest next = ParseManifest(request.downloadHandler.text, ManifestUrl);
            // Disposed before the download reuses the request field.
            request.Dispose(); request = null;
            if (next == null)
            { LastError = "Video manifest invalid."; yield break; }
            // Skips the download when CurrentPath is set and the stored manifest has the new
            // manifest's hash.
            if (CurrentPath != null && current.sha256 == next.sha256)
                yield break;
            yield return DownloadCoroutine(next);
        }
        finally
        {
            // Runs however the check ends, saving the bytes of an interrupted download and
            // clearing IsChecking so Begin works again.
            CloseRequest();
            IsChecking = false;
        }
    }

    private void CloseRequest()
    {
        // Aborted first so the handler stops writing before KeepResponse disposes it and reads the
        // file.
        request?.Abort();
        // Keep whatever the stopped response already wrote to disk.
        KeepResponse();
        request?.Dispose();
        request = null;
    }

    private void RemovePartial()
    {
        try { if (partialPath != null && File.Exists(partialPath)) File.Delete(partialPath); }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        { }
        partialPath = null;
    }

    /// <summary>
    /// Keeps the bytes already received if the component goes away mid-download.
    /// </summary>
    private void OnDestroy() { CloseRequest(); }
}
