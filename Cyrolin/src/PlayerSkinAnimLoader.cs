/*
 * Loads sprite atlases through Addressables by skin key, holds them in a SkinAnimCache, and cuts
 * named animation sheets out of whichever atlas is currently resident. Load resolves the key to a
 * location, loads the first match and records its handle. Unload destroys every sprite cut for
 * that key and then releases the handle. Sheet and HeroSheet only read what the cache already
 * holds, and memoize results per key so repeated calls return the same arrays until that atlas
 * unloads. Callers must Request or Subscribe first, or the lookups return null.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.U2D;

/// <summary>
/// Resolves animation sheets off a skin's Addressable sprite atlas. One load per skin key through SkinAnimCache;
/// sprites handed out from an atlas are destroyed when it unloads.
/// </summary>
public static class PlayerSkinAnimLoader
{
    /// <summary>
    /// HookLowMemory wraps construction so the Application.lowMemory subscription happens once,
    /// inside the static initializer, and flushes the cache's idle entries whenever Unity raises
    /// it.
    /// </summary>
    private static readonly SkinAnimCache<SpriteAtlas> cache = HookLowMemory(
        new SkinAnimCache<SpriteAtlas>(Load, Unload, 8));
    /// <summary>
    /// Written as soon as the asset load starts, before it completes, so Unload can release the
    /// exact handle even for a load that failed.
    /// </summary>
    private static readonly Dictionary<string, AsyncOperationHandle<SpriteAtlas>> handles = new Dictionary<string, AsyncOperationHandle<SpriteAtlas>>();
    /// <summary>
    /// Entries are created lazily by SheetsOf and removed only in Unload, which also destroys the
    /// sprites they hold.
    /// </summary>
    private static readonly Dictionary<string, AtlasSheets> sheets = new Dictionary<string, AtlasSheets>();

    /// <summary>Per-atlas memo: by-name keeps empty sheets cached; indexed serves hero sheets without
    /// building the sheet name or doing a string lookup.</summary>
    private sealed class AtlasSheets
    {
        public readonly Dictionary<string, Sprite[]> ByName = new Dictionary<string, Sprite[]>();
        /// <summary>
        /// Both arrays are indexed by (int)PlayerSkinFrames.Sheet, so every sheet value must cast
        /// below 12. Resolved separates a sheet not yet looked up from one that was looked up and
        /// came back null.
        /// </summary>
        public readonly Sprite[][] Indexed = new Sprite[12][];
        public readonly bool[] Resolved = new bool[12];
    }

    private static SkinAnimCache<SpriteAtlas> HookLowMemory(SkinAnimCache<SpriteAtlas> c)
    {
        Application.lowMemory += c.FlushIdle;
        return c;
    }

    public static int IdleCap { get => cache.IdleCap; set => cache.IdleCap = value; }
    public static int IdleCount => cache.IdleCount;
    public static void FlushIdle() => cache.FlushIdle();
    public static void Request(string key, System.Action<SpriteAtlas> onLoaded) => cache.Request(key, onLoaded);
    public static void Release(string key) => cache.Release(key);
    public static void Subscribe(string key, System.Action<SpriteAtlas> onLoaded, out System.IDisposable subscription) => cache.Subscribe(key, onLoaded, out subscription);

    /// <summary>Sheet sprites off a resident atlas; synchronous and never triggers a load. Null when the atlas
    /// lacks the sheet or no atlas is resident. Entries may be null; consumers guard.</summary>
    public static Sprite[] Sheet(string key, string name, int cells)
    {
        var atlas = cache.Get(key);
        return atlas != null ? Named(atlas, SheetsOf(key), name, cells) : null;
    }
    public static Sprite[] HeroSheet(string key, string skinId, PlayerSkinFrames.Sheet sheet)
    {
        var atlas = cache.Get(key);
        if (atlas == null) return null;
        var loaded = SheetsOf(key);
        int i = (int)sheet;
        // The first call for a sheet builds its name and runs Named, which may return null.
        // Resolved[i] is then true, so a second call returns the cached result, even a null,
        // without rebuilding the name.
        if (!loaded.Resolved[i])
        {
            loaded.Indexed[i] = Named(atlas, loaded, PlayerSkinFrames.SheetName(skinId, sheet), PlayerSkinFrames.CellCount(sheet));
            loaded.Resolved[i] = true;
        }
        return loaded.Indexed[i];
    }

    private static AtlasSheets SheetsOf(string key)
    {
        if (!sheets.TryGetValue(key, out var loaded)) sheets[key] = loaded = new AtlasSheets();
        return loaded;
    }

    private static Sprite[] Named(SpriteAtlas atlas, AtlasSheets loaded, string name, int cells)
    {
        // A hit returns even a cached null. After the first call for a name, cells is ignored, so
        // a later call with a different count still gets the first array.
        if (loaded.ByName.TryGetValue(name, out var sprites)) return sprites;
        sprites = new Sprite[cells];
        bool any = false;
        // Cells are looked up as "{name}_{i}". For example, name "run" with cells 3 fetches run_0,
        // run_1 and run_2. Missing cells stay null inside the array.
        for (int i = 0; i < cells; i++) { sprites[i] = atlas.GetSprite($"{name}_{i}"); any |= sprites[i] != null; }
        // A sheet with no cells in the atlas is cached as null, so later lookups skip it.
        loaded.ByName[name] = any ? sprites : null;
        return loaded.ByName[name];
    }

    private static void Load(string key, System.Action<SpriteAtlas> done)
    {
        Addressables.LoadResourceLocationsAsync(key, typeof(SpriteAtlas)).Completed += locations =>
        {
            // On a failed lookup or no match, the cache is told null and the locations handle is
            // still released.
            if (locations.Status != AsyncOperationStatus.Succeeded || locations.Result.Count == 0)
            {
                Addressables.Release(locations);
                done(null);
                return;
            }
            // Only the first location is used when several match. The locations handle is released
            // right after the asset load starts.
            var handle = Addressables.LoadAssetAsync<SpriteAtlas>(locations.Result[0]);
            Addressables.Release(locations);
            handles[key] = handle;
            handle.Completed += loaded =>
            {
                if (loaded.Status != AsyncOperationStatus.Succeeded)
                    Debug.LogWarning($"[WARNING][{nameof(PlayerSkinAnimLoader)}][Load] {key}: {loaded.OperationException?.Message}");
                // On failure the handle stays in handles, so Unload still releases it.
                done(loaded.Status == AsyncOperationStatus.Succeeded ? loaded.Result : null);
            };
        };
    }

    private static void Unload(string key, SpriteAtlas atlas)
    {
        // Sprites are destroyed before the atlas handle is released.
        if (sheets.Remove(key, out var loaded))
        {
            foreach (var sprites in loaded.ByName.Values)
                if (sprites != null)
                    foreach (var s in sprites) if (s != null) Object.Destroy(s); // GetSprite hands out clones
        }
        if (handles.Remove(key, out var handle)) Addressables.Release(handle);
    }
}
