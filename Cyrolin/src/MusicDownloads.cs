/*
 * Downloads non-bundled music albums over HTTPS into a folder under persistent data, resuming
 * partial files and checking size and SHA-256 before a track counts as present. Boot scans the
 * catalog for complete files and loads their clips. ResumeWanted then either probes the host or
 * restarts every album stored as wanted in player preferences. Download starts one Run coroutine
 * per album on a hidden persistent host object. Run fetches missing tracks in catalog order into
 * .part files, validates them off the main thread, renames them and loads the clip. Static
 * collections keyed by album hold running coroutines, live requests and progress, and changes call
 * MusicLibrary.NotifyChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public sealed class MusicDownloads : MonoBehaviour
{
    public const string FolderName = "music";
    public const string WantedKey = "music.download.wanted";
    private const int MinTimeoutSeconds = 120;
    /// <summary>
    /// The timeout is the track size divided by this rate: a 4 MiB track (4194304 bytes) gets 256
    /// seconds, while a 1 MiB track gets 64, which is raised to the 120-second minimum.
    /// </summary>
    private const long MinBytesPerSecond = 16 * 1024;
    /// <summary>
    /// A failed request or file error leaves the attempt loop at once, so a second try only follows
    /// a part file that failed validation and was deleted.
    /// </summary>
    private const int Attempts = 2;

    /// <summary>
    /// Read on every check, so a changed value makes CanDownload false until the new URL has been
    /// probed.
    /// </summary>
    public static Func<string> BaseUrlSource = DefaultBaseUrl;

    private static readonly HashSet<string> onDisk = new HashSet<string>(StringComparer.Ordinal);
    private static readonly Dictionary<string, Coroutine> running =
        new Dictionary<string, Coroutine>(StringComparer.Ordinal);
    private static readonly Dictionary<string, UnityWebRequest> requests =
        new Dictionary<string, UnityWebRequest>(StringComparer.Ordinal);
    private static readonly Dictionary<string, long> received =
        new Dictionary<string, long>(StringComparer.Ordinal);
    private static readonly HashSet<string> failed = new HashSet<string>(StringComparer.Ordinal);
    private static MusicDownloads instance;
    private static AudioCatalog catalog;
    /// <summary>
    /// Set only when the probe succeeded or got an HTTP status code, so a request with no response
    /// leaves it unchanged and Probe may try the same URL again.
    /// </summary>
    private static string probedUrl;
    private static bool hostOk;
    private static bool probing;

    public static string Folder
        => Path.Combine(Application.persistentDataPath, FolderName);

    private static string DefaultBaseUrl()
    {
        var helper = ObjectHelper.Current;
        string baseUrl = helper != null ? helper._endpoint_base : null;
        // Trailing slashes are trimmed before the fixed suffix is added; a blank base gives null,
        // which AllowedUrl rejects.
        if (!string.IsNullOrWhiteSpace(baseUrl))
            return baseUrl.TrimEnd('/') + "/dl/music/";
        return null;
    }

    public static bool CanDownload
    {
        get
        {
            string url = BaseUrlSource?.Invoke();
            // A successful probe, of the URL the source returns right now, and that URL being
            // absolute HTTPS.
            return hostOk && url == probedUrl && AllowedUrl(url);
        }
    }

    public static void Boot(AudioCatalog source)
    {
        // Downloads of the previous catalog are stopped, and all per-track bookkeeping is rebuilt
        // from the files on disk.
        StopAll();
        catalog = source;
        onDisk.Clear();
        failed.Clear();
        received.Clear();
        if (catalog == null || catalog.music == null || catalog.music.Length == 0) return;

        // The host object survives scene loads so the coroutines keep running; it is created only
        // when the catalog has music.
        if (instance == null)
        {
            var host = new GameObject("MusicDownloads");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<MusicDownloads>();
        }
        try
        {
            foreach (var track in catalog.music)
            {
                if (track == null || track.bundled) continue;
                var info = new FileInfo(PathFor(track));
                // A file counts as downloaded only at exactly the catalog byte size; no hash is
                // checked here, and shorter or longer files are ignored.
                if (!info.Exists || info.Length != track.bytes) continue;
                onDisk.Add(track.id);
                if (track.clip == null) instance.StartCoroutine(LoadClip(track, info.FullName));
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
        // The host is probed even with no album wanted, or no download could ever be offered.
        ResumeWanted();
    }

    public static void ResumeWanted()
    {
        // Without a usable host nothing starts now; a successful probe calls back into this
        // method.
        if (!CanDownload) { Probe(); return; }
        foreach (string album in Wanted())
            Download(album);
    }

    private static void Probe()
    {
        string url = BaseUrlSource?.Invoke();
        // Skips when no host object exists, a probe is already running, this URL was already
        // settled, or the URL is not HTTPS.
        if (instance == null || probing || url == probedUrl || !AllowedUrl(url)) return;
        probing = true;
        instance.StartCoroutine(ProbeRoutine(url));
    }

    private static IEnumerator ProbeRoutine(string url)
    {
        using (var request = UnityWebRequest.Get(url + "music_catalog.json"))
        {
            request.timeout = 8;
            yield return request.SendWebRequest();
            hostOk = request.result == UnityWebRequest.Result.Success;
            if (hostOk || request.responseCode > 0) probedUrl = url;
        }
        probing = false;
        MusicLibrary.NotifyChanged();
        if (hostOk) ResumeWanted();
    }

    public static bool Running(string album) => album != null && running.ContainsKey(album);

    public static bool Downloaded(AudioCatalog.MusicTrack track)
        => track != null && onDisk.Contains(track.id);

    public static AlbumState State(string album, AudioCatalog source = null)
    {
        var state = new AlbumState
        {
            Running = running.ContainsKey(album),
            Failed = failed.Contains(album),
        };
        source = source != null ? source : catalog;
        if (source == null || source.music == null) return state;

        foreach (var t in source.music)
        {
            if (t == null || t.album != album) continue;
            state.Songs++;
            if (t.bundled) { state.InGame++; continue; }
            state.PackBytes += t.bytes;
            if (onDisk.Contains(t.id)) { state.Downloaded++; continue; }
            state.Missing++;
            state.MissingBytes += t.bytes;
        }
        // Progress covers only the track in flight, since Run resets it to 0 after each track; an
        // album with no entry reads as 0.
        received.TryGetValue(album, out state.ReceivedBytes);
        return state;
    }

    public static void Download(string album)
    {
        if (instance == null || catalog == null || album == null || running.ContainsKey(album) || !CanDownload)
            return;
        // An album with nothing missing, such as one made only of bundled or complete tracks, is
        // dropped from the wanted list instead of started.
        if (State(album).Missing == 0)
        {
            SetWanted(album, false);
            return;
        }
        // Stored as wanted before starting, so an interrupted download resumes on a later
        // ResumeWanted.
        SetWanted(album, true);
        failed.Remove(album);
        received[album] = 0;
        running[album] = instance.StartCoroutine(Run(album));
        MusicLibrary.NotifyChanged();
    }

    public static void Cancel(string album)
    {
        SetWanted(album, false);
        // Stop aborts the request, but removeFileOnAbort is false, so the .part file stays and a
        // later Download resumes it with a Range request.
        Stop(album);
        MusicLibrary.NotifyChanged();
    }

    public static void Remove(string album)
    {
        Cancel(album);
        if (catalog == null || catalog.music == null) return;
        bool current = false;
        foreach (var t in catalog.music)
        {
            if (t == null || t.bundled || t.album != album) continue;
            // Clips and on-disk marks are cleared, and the player skips ahead if needed, before
            // any file is deleted; a LoadClip finishing later finds the mark gone and drops its
            // clip.
            if (t == MusicLibrary.Current) current = true;
            t.clip = null;
            onDisk.Remove(t.id);
        }
        if (current) GameAudio.NextMusicTrack();
        foreach (var t in catalog.music)
        {
            if (t == null || t.bundled || t.album != album) continue;
            try
            {
                string path = PathFor(t);
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".part")) File.Delete(path + ".part");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }
        MusicLibrary.NotifyChanged();
    }

    private static IEnumerator Run(string album)
    {
        foreach (var track in catalog.music)
        {
            if (track == null || track.bundled || track.album != album || onDisk.Contains(track.id)) continue;
            bool ok = false;
            for (int attempt = 0; attempt < Attempts && !ok; attempt++)
            {
                string path = PathFor(track);
                string part = path + ".part";
                long offset = 0;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // An existing part file sets the resume offset. One longer than the catalog
                    // size is discarded. One exactly at size skips the request and goes straight
                    // to validation.
                    if (File.Exists(part)) offset = new FileInfo(part).Length;
                    if (offset > track.bytes) { File.Delete(part); offset = 0; }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    break;
                }
                if (offset < track.bytes)
                {
                    string url = BaseUrlSource?.Invoke();
                    if (!AllowedUrl(url)) break;
                    var request = new UnityWebRequest(url + track.file, UnityWebRequest.kHttpVerbGET)
                    {
                        downloadHandler = new DownloadHandlerFile(part, offset > 0)
                        {
                            removeFileOnAbort = false
                        },
                        timeout = (int)Math.Max(MinTimeoutSeconds, track.bytes / MinBytesPerSecond),
                    };
                    if (offset > 0) request.SetRequestHeader("Range", $"bytes={offset}-");
                    requests[album] = request;
                    var operation = request.SendWebRequest();
                    while (!operation.isDone)
                    {
                        // Resumed offset plus bytes received by this request, updated once per
                        // frame.
                        received[album] = offset + (long)request.downloadedBytes;
                        yield return null;
                    }
                    bool success = request.result == UnityWebRequest.Result.Success;
                    requests.Remove(album);
                    request.Dispose();
                    if (!success)
                        break;
                }
                // Hashing runs on a worker task while the coroutine yields each frame; a faulted
                // task counts as a mismatch, and the part file is deleted so the next attempt
                // starts from zero.
                var check = Valid(part, track);
                while (!check.IsCompleted) yield return null;
                if (check.Status != TaskStatus.RanToCompletion || !check.Result)
                {
                    try { File.Delete(part); }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                }
                else
                {
                    try
                    {
                        // The existing target is deleted first because File.Move does not
                        // overwrite.
                        if (File.Exists(path)) File.Delete(path);
                        File.Move(part, path);
                        ok = true;
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        break;
                    }
                    onDisk.Add(track.id);
                    instance.StartCoroutine(LoadClip(track, path));
                }
            }
            // A track that fails every attempt marks the album failed and skips its remaining
            // tracks.
            if (!ok) { failed.Add(album); break; }
            received[album] = 0;
        }
        running.Remove(album);
        // Completed albums leave the wanted list; failed ones stay on it and are retried by a
        // later ResumeWanted.
        if (!failed.Contains(album)) SetWanted(album, false);
        MusicLibrary.NotifyChanged();
    }

    private static IEnumerator LoadClip(AudioCatalog.MusicTrack track, string path)
    {
        using (var request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
        {
            ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;
            yield return request.SendWebRequest();
            // Checking onDisk after loading keeps a clip from reattaching to a track whose album
            // was removed meanwhile.
            if (request.result != UnityWebRequest.Result.Success || !onDisk.Contains(track.id))
                yield break;
            var clip = DownloadHandlerAudioClip.GetContent(request);
            if (clip == null) yield break;
            clip.name = track.id;
            track.clip = clip;
            MusicLibrary.NotifyChanged();
        }
    }

    private static Task<bool> Valid(string path, AudioCatalog.MusicTrack track)
        => Task.Run(() =>
        {
            try
            {
                // Size is compared before hashing; BitConverter yields dash-separated hex, so the
                // dashes are removed and case is ignored when comparing.
                if (!File.Exists(path) || new FileInfo(path).Length != track.bytes) return false;
                using (var stream = File.OpenRead(path))
                using (var sha = SHA256.Create())
                    return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""),
                        track.sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
        });

    public static string PathFor(AudioCatalog.MusicTrack track)
        => Path.Combine(Folder, track.file.Replace('/', Path.DirectorySeparatorChar));

    private static bool AllowedUrl(string url)
    {
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttps;
    }

    private static List<string> Wanted()
    {
        var result = new List<string>();
        // Stored as one comma-joined string; empty pieces, as from an empty stored value, are
        // dropped.
        foreach (string part in PlayerPrefs.GetString(WantedKey, "").Split(','))
            if (part.Length > 0) result.Add(part);
        return result;
    }

    private static void SetWanted(string album, bool wanted)
    {
        var list = Wanted();
        // Nothing is written when the album is already in the requested state, so duplicates never
        // appear.
        if (list.Contains(album) == wanted) return;
        if (wanted) list.Add(album); else list.Remove(album);
        PlayerPrefs.SetString(WantedKey, string.Join(",", list));
        PlayerPrefs.Save();
    }

    private static void Stop(string album)
    {
        if (running.TryGetValue(album, out var coroutine) && instance != null && coroutine != null)
            instance.StopCoroutine(coroutine);
        running.Remove(album);
        if (requests.TryGetValue(album, out var request))
        {
            request.Abort();
            request.Dispose();
        }
        requests.Remove(album);
        received.Remove(album);
    }

    private static void StopAll()
    {
        // Keys are copied because Stop removes entries from running during the loop.
        foreach (var album in new List<string>(running.Keys)) Stop(album);
    }

    private void OnDestroy()
    {
        // Only the registered host clears the shared state, so destroying any other instance
        // changes nothing.
        if (instance != this) return;
        StopAll();
        instance = null;
        probing = false;
    }

    /// <summary>
    /// PackBytes sums every non-bundled track of the album, while MissingBytes counts only those
    /// not on disk.
    /// </summary>
    public struct AlbumState
    {
        public int Songs;
        public int InGame;
        public int Downloaded;
        public int Missing;
        public long MissingBytes;
        public long ReceivedBytes;
        public long PackBytes;
        public bool Running;
        public bool Failed;
    }
}
