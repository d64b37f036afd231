/*
 * Maps each integer pet kind to the address "pet-art/<kind>" and delegates loading, sharing and
 * idle eviction to a SkinAnimCache built with Load, Unload and an idle cap of 8. Load starts an
 * Addressables atlas load, records its handle in handles, and returns the atlas's numbered frames.
 * Unload destroys those frames and releases the handle. The low-memory event flushes idle entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.U2D;

// Loads pet sprite sheets from addressable atlases and keeps them in an idle-capped cache.
public static class PetSheetLoader
{
    const string AddressPrefix = "pet-art/";

    static SkinAnimCache<Sprite[]> HookLowMemory(SkinAnimCache<Sprite[]> c)
    {
        Application.lowMemory += c.FlushIdle;
        return c;
    }

    public static int IdleCap { get => cache.IdleCap; set => cache.IdleCap = value; }
    public static int IdleCount => cache.IdleCount;

    public static void FlushIdle() => cache.FlushIdle();

    static string Key(int kind) => AddressPrefix + kind.ToString(CultureInfo.InvariantCulture);

    public static void Request(int kind, Action<Sprite[]> ready) => cache.Request(Key(kind), ready);
    public static void Release(int kind) => cache.Release(Key(kind));
    public static bool IsLoaded(int kind) => cache.Get(Key(kind)) != null;
    public static int LoadedFrameCount(int kind) => cache.Get(Key(kind))?.Length ?? 0;
    public static bool HasHandle(int kind) => handles.ContainsKey(Key(kind)); // loading or loaded

    static readonly SkinAnimCache<Sprite[]> cache = HookLowMemory(new SkinAnimCache<Sprite[]>(Load, Unload, 8));
    static readonly Dictionary<string, AsyncOperationHandle<SpriteAtlas>> handles = new Dictionary<string, AsyncOperationHandle<SpriteAtlas>>();

    static void Load(string key, Action<Sprite[]> done)
    {
        var handle = Addressables.LoadAssetAsync<SpriteAtlas>(key);
        // Dictionary.Add throws on a key that is already present, so a key must be unloaded before
        // it is loaded again.
        handles.Add(key, handle);
        handle.Completed += (AsyncOperationHandle<SpriteAtlas> loaded) =>
        {
            // A failed load reports null frames but leaves the handle recorded, so HasHandle stays
            // true until Unload.
            if (loaded.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogWarning("[WARNING][PetSheetLoader] " + key + ": " + loaded.OperationException?.Message);
                done(null);
                return;
            }
            // Frames are looked up by name, <kind>_0, <kind>_1, ..., up to the first missing one.
            string prefix = key.Substring(AddressPrefix.Length) + "_";
            SpriteAtlas atlas = loaded.Result;
            List<Sprite> frames = new List<Sprite>(atlas.spriteCount);
            // For kind 12, sprites named 12_0, 12_1 and 12_3 yield two frames, because 12_2 is
            // missing.
            for (int i = 0; i < atlas.spriteCount; i++)
            {
                // GetSprite returns a copy of the sprite, which is why Unload destroys every
                // frame.
                Sprite frame = atlas.GetSprite(prefix + i);
                if (frame == null) break;
                frames.Add(frame);
            }
            done(frames.ToArray());
        };
    }

    static void Unload(string key, Sprite[] frames)
    {
        // Destroy is not allowed outside play mode, so the editor path uses DestroyImmediate.
        if (frames != null)
            foreach (Sprite frame in frames)
                if (Application.isPlaying) UnityEngine.Object.Destroy(frame);
                else UnityEngine.Object.DestroyImmediate(frame);
        // Releases the atlas only if a handle was recorded for this key.
        if (handles.Remove(key, out AsyncOperationHandle<SpriteAtlas> handle))
            Addressables.Release(handle);
    }
}
