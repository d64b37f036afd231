using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.U2D;
using Assets.SimpleLocalization;

/// <summary>
/// Lazy loads monster sprite animations from addressable sprite atlases, kept in an in memory
/// cache that drops them when idle.
/// </summary>
public static class MonsterArtLoader
{
    private sealed class Art
    {
        public Sprite[] Sprites;
        public readonly Dictionary<string, Sprite[]> Animations = new Dictionary<string, Sprite[]>();
    }

    private static readonly SkinAnimCache<Art> cache = HookLowMemory(new SkinAnimCache<Art>(Load, Unload, 8));
    private static readonly Dictionary<string, AsyncOperationHandle<SpriteAtlas>> handles = new Dictionary<string, AsyncOperationHandle<SpriteAtlas>>();

    public const int LOAD_TRIES = 3;                       // the first load, two retries
    private const float RETRY_SECONDS = 1f;                // pause before each retry

    public const string DAMAGED_FILES_NOTICE_KEY = "ui.monsterart.files_damaged";
    private const float DAMAGED_FILES_NOTICE_SECONDS = 8f; // how long the UI notice stays on
    private static bool damagedFilesNoticeShown;           // one UI notice per game session

    /// <summary>
    /// The low memory hook is set up in the field initializer, so it exists as soon as the cache
    /// does.
    /// </summary>
    private static SkinAnimCache<Art> HookLowMemory(SkinAnimCache<Art> c)
    { Application.lowMemory += c.FlushIdle; return c; }

    public static int IdleCap { get => cache.IdleCap; set => cache.IdleCap = value; }
    public static int IdleCount => cache.IdleCount;
    public static void FlushIdle() => cache.FlushIdle();

    /// <summary>
    /// Kinds with the same visual profile share one key, so they share one cache entry and one
    /// atlas handle.
    /// </summary>
    public static string Key(int kind) => "monster-art/" + SpriteManager.VisualProfile(kind);

    public static void Request(int kind, System.Action<bool> ready) =>
        cache.Request(Key(kind), art => ready?.Invoke(art != null));

    public static void Release(int kind) =>
        cache.Release(Key(kind));

    public static void Subscribe(int kind, System.Action<bool> ready, out System.IDisposable subscription) =>
        cache.Subscribe(Key(kind), art => ready?.Invoke(art != null), out subscription);

    public static bool IsReady(int kind) => cache.Get(Key(kind)) != null;

    /// <summary>Test support: whether an art has been loaded or is loading under this key.</summary>
    public static bool HasHandle(int kind) => handles.ContainsKey(Key(kind));

    public static int LoadedFrameCount(int kind) => cache.Get(Key(kind))?.Sprites.Length ?? 0;

    public static Dictionary<string, Sprite[]> Animations(int kind) => cache.Get(Key(kind))?.Animations;

    private static void Load(string key, System.Action<Art> done)
    {
        // With LOAD_TRIES 3 and RETRY_SECONDS 1, a kind that never loads is reported after two one
        // second waits.
        LoadWithRetry<Art>(key, LOAD_TRIES, LoadOnce, WaitThen, art =>
        {
            // every try failed: a client file is missing or not a monster atlas, report the
            // damaged install
            if (art == null) ReportNoArt(key, ShowDamagedFilesNotice);
            done(art);
        });
    }

    /// <summary>A monster asset that failed every retry is a damaged client install: warn in the
    /// log and, once per session, show a UI notice through <paramref name="notify"/>, which
    /// returns whether the notice was shown.</summary>
    public static void ReportNoArt(string key, System.Func<bool> notify)
    {
        Debug.LogWarning("[WARNING][MonsterArtLoader][Load] " +
            $"{key}: no art after {LOAD_TRIES} tries, these monsters stay hidden; " +
            "the game files are damaged, the player must install the game again");
        // When notify returns false (no handler yet), the flag stays off and the next failed load
        // tries the notice again.
        if (!damagedFilesNoticeShown) damagedFilesNoticeShown = notify();
    }

    /// <summary>Session boundary: the next no-art load warns the player again.</summary>
    public static void ResetDamagedFilesNotice() => damagedFilesNoticeShown = false;

    /// <summary>Shows the damaged files notice through the warnings handler, when there is one.</summary>
    private static bool ShowDamagedFilesNotice()
    {
        var current = ObjectHelper.Current;
        // The notice counts as shown only when the handler returns true. With no current object or
        // handler this returns false.
        return current != null && current.NotificationHandler != null && current.NotificationHandler
            .UpdateLocalizedWarningOnce(DAMAGED_FILES_NOTICE_KEY, () => LocalizationManager.Localize(DAMAGED_FILES_NOTICE_KEY), DAMAGED_FILES_NOTICE_SECONDS, 600f) == true;
    }

    /// <summary>Tries the load, asking after RETRY_SECONDS for each failed try, up to tries in
    /// total. start must report null on failure. Tests inject an immediate wait.</summary>
    public static void LoadWithRetry<T>(string key, int tries, System.Action<string, System.Action<T>> start,
        System.Action<System.Action> wait, System.Action<T> done) where T : class =>
        start(key, value =>
        {
            // A tries value of 0 or less still makes one start call. For example, tries 3 runs
            // start, wait, start, wait, start, then done.
            if (value != null || tries <= 1) { done(value); return; }
            wait(() => LoadWithRetry(key, tries - 1, start, wait, done));
        });

    private static async void WaitThen(System.Action next)
    {
        // Outside play mode there is no pause, and the retry runs at once.
        if (Application.isPlaying)
        {
            try { await Awaitable.WaitForSecondsAsync(RETRY_SECONDS); }
            catch (System.OperationCanceledException) { return; }
            // If play mode ended during the pause, the chain stops here and done is never called.
            if (!Application.isPlaying) return;
        }
        next();
    }

    private static void LoadOnce(string key, System.Action<Art> done)
    {
        // load pacing: time until the sprite atlas is signaled, then the work of reading its
        // sprites into an animation dictionary
        float started = Time.realtimeSinceStartup;
        var handle = Addressables.LoadAssetAsync<SpriteAtlas>(key);
        // This is recorded before the load completes, so Unload can release a load that is still
        // running.
        handles[key] = handle;
        handle.Completed += loaded =>
        {
            float load = Time.realtimeSinceStartup;
            if (loaded.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogWarning("[WARNING][MonsterArtLoader][Load] " + key + ": " + loaded.OperationException?.Message);
                // still current: unload may already have dropped the handle
                if (handles.TryGetValue(key, out var current) && current.Equals(handle))
                {
                    handles.Remove(key);
                    Addressables.Release(handle);
                }
                done(null);
                return;
            }

            done(ReadAtlas(loaded.Result));
            // The string is built after done returns, so readyWorkMs covers ReadAtlas plus the
            // caller's ready work.
            LogFrame($"[INFO][MonsterArtLoader][Load] {key} loadMs={(load - started) * 1000f:F0} readyWorkMs={Ms(load)}");
        };
    }

    /// <summary>
    /// Returns milliseconds since a realtimeSinceStartup mark, for example 0.012 s gives "12".
    /// </summary>
    private static string Ms(float since) => ((Time.realtimeSinceStartup - since) * 1000f).ToString("F0");

    /// <summary>Logs the length of the frame that follows an atlas being signaled or released.</summary>
    private static async void LogFrame(string line)
    {
        if (!Application.isPlaying) return;
        await Awaitable.NextFrameAsync();
        // Uses the unscaled delta, so a time scale of 0 does not hide the cost of the frame.
        Debug.Log($"{line} frameMs={Time.unscaledDeltaTime * 1000f:F0}");
    }

    private static Art ReadAtlas(SpriteAtlas atlas)
    {
        var art = new Art { Sprites = new Sprite[atlas.spriteCount] };
        // GetSprites fills the array with sprite copies. That is why the "(Clone)" suffix is
        // stripped below and Unload destroys every sprite.
        atlas.GetSprites(art.Sprites);

        // "{basename}_{animation}_{frame}": everything between the first and the last
        // underscore is the animation key, the last part the frame number
        var animations = new Dictionary<string, SortedDictionary<int, Sprite>>();
        foreach (var sprite in art.Sprites)
        {
            if (sprite == null) continue;
            var name = sprite.name.Replace("(Clone)", "");
            int first = name.IndexOf('_'), last = name.LastIndexOf('_');
            // For example, "orc_walk_left_3" gives animation "walk_left" and frame 3. Names with
            // fewer than two underscores, or with a non-number tail, are skipped.
            if (first < 0 || last <= first || !int.TryParse(name.Substring(last + 1), out var frame)) continue;
            var part = name.Substring(first + 1, last - first - 1);
            if (!animations.TryGetValue(part, out var frames)) animations[part] = frames = new SortedDictionary<int, Sprite>();
            // If a frame number appears twice, the later sprite wins.
            frames[frame] = sprite;
        }
        foreach (var animation in animations)
        {
            var frames = new List<Sprite>();
            // Frames are taken from 0 up to the first gap. Frames 0, 1 and 3 keep only 0 and 1,
            // and an animation without frame 0 is dropped.
            for (int frame = 0; animation.Value.TryGetValue(frame, out var sprite); frame++) frames.Add(sprite);
            if (frames.Count > 0) art.Animations[animation.Key] = frames.ToArray();
        }
        return art;
    }

    private static void Unload(string key, Art art)
    {
        float unloadStarted = Time.realtimeSinceStartup;

        // A null art is tolerated, and the atlas handle is still released below.
        if (art != null)
        {
            art.Animations.Clear();
            foreach (var sprite in art.Sprites)
            {
                if (sprite == null) continue;
                // Destroy is only allowed in play mode, so edit mode needs DestroyImmediate.
                if (Application.isPlaying) UnityEngine.Object.Destroy(sprite);
                else UnityEngine.Object.DestroyImmediate(sprite);
            }
        }

        // The handle may already be gone, since a failed load removes its own.
        if (handles.Remove(key, out var handle))
        {
            Addressables.Release(handle);
        }

        LogFrame("[INFO][MonsterArtLoader][Unload] " + key + " unloadMs=" + Ms(unloadStarted));
    }
}
