using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.U2D;

/// <summary>
/// Loads the guild panel sprite atlas through Addressables and indexes its
/// sprites by name. The handle is held until Release.
/// </summary>
public static class GuildArtLoader
{
    private const string Address = "guild-panel-art";
    private static readonly SkinAnimCache<Dictionary<string, Sprite>> cache =
        new SkinAnimCache<Dictionary<string, Sprite>>(Load, Unload, 0);

    static AsyncOperationHandle<SpriteAtlas> handle;

    public static void Request(Action<bool> ready)
    {
        cache.Request(Address, art => ready(art != null));
    }

    /// Releases the atlas and its sprites through the cache.
    public static void Release()
    {
        cache.Release(Address);
    }

    public static bool IsLoaded { get { return cache.Get(Address) != null; } }

    public static int LoadedSpriteCount
    {
        get
        {
            Dictionary<string, Sprite> art = cache.Get(Address);
            return art == null ? 0 : art.Count;
        }
    }

    public static Sprite GetSprite(string name)
    {
        Dictionary<string, Sprite> art = cache.Get(Address);
        Sprite sprite;
        return art != null && art.TryGetValue(name, out sprite) ? sprite : null;
    }

    /// Catalogue name of a sprite this loader owns, for handing it to other
    /// screens by name. Null when the sprite is not one of the loaded atlas entries.
    internal static string LoadedName(Sprite sprite)
    {
        if (sprite == null)
        {
            return null;
        }
        // Sprites taken from an atlas come back as clones whose names end in "(Clone)". The suffix
        // is stripped so they match the names Load stored.
        string name = sprite.name.Replace("(Clone)", "");
        // Compared by reference, so a sprite with the same name that did not come from this atlas
        // returns null.
        return GetSprite(name) == sprite ? name : null;
    }

    static void Load(string address, Action<Dictionary<string, Sprite>> done)
    {
        // One static handle serves the single address this loader uses.
        handle = Addressables.LoadAssetAsync<SpriteAtlas>(address);
        handle.Completed += loaded =>
        {
            if (loaded.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogWarning("[WARNING][GuildArtLoader] " + address + ": " + loaded.OperationException?.Message);
                // A null result makes Request report false.
                done(null);
                return;
            }
            Sprite[] found = new Sprite[loaded.Result.spriteCount];
            loaded.Result.GetSprites(found);
            Dictionary<string, Sprite> atlas = new Dictionary<string, Sprite>(found.Length);
            foreach (Sprite sprite in found)
            {
                if (sprite != null)
                {
                    // Two sprites whose names match after stripping keep the first one found.
                    string key = sprite.name.Replace("(Clone)", "");
                    if (!atlas.ContainsKey(key))
                    {
                        atlas.Add(key, sprite);
                    }
                }
            }
            done(atlas);
        };
    }

    static void Unload(string address, Dictionary<string, Sprite> art)
    {
        if (art != null)
        {
            foreach (Sprite sprite in art.Values)
            {
                if (Application.isPlaying)
                {
                    // Destroy is deferred in play mode. In edit mode only DestroyImmediate removes
                    // the object.
                    UnityEngine.Object.Destroy(sprite);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(sprite);
                }
            }
        }
        if (handle.IsValid())
        {
            Addressables.Release(handle);
        }
    }
}
