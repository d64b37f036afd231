using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.U2D;

// Client cache of effect sprites, one Addressables atlas per family under
// "vfx/<family>". Each run of frames is looked up in its atlas once and
// shared by every caller that asks for it afterwards.
public static class VfxLibrary
{
    public const string LIGHT_MATERIAL_ADDRESS = "vfx/light_material";

    public static Material LightMaterial => lightMaterial;
    public const string SHADOW_MATERIAL_ADDRESS = "vfx/shadow_material";

    public static Material ShadowMaterial => shadowMaterial;

    // Length of a flight run when the def carries no projectile frame count.
    const int MAX_FLIGHT_FRAMES = 64;

    // Fires once a family atlas has landed and its sprites are servable, so
    // any view that is already up can resolve what it was missing.
    public static event System.Action<string> FamilyLoaded;

    // Fires once the light material has landed.
    public static event System.Action LightMaterialLoaded;

    public static bool IsLoaded(string family) => landed.Contains(family);

    public static void Preload(string family)
    {
        // A family is requested at most once, even when its load fails, so repeat calls from every
        // draw return here.
        if (string.IsNullOrEmpty(family) || !requested.Add(family))
        {
            return;
        }

        cache.Request(AddressOf(family), atlas => OnLanded(family, atlas));
        // The light and shadow materials ride on the first family preload. RequestLightMaterial
        // guards itself, so later calls add nothing.
        RequestLightMaterial();
    }

    // The run of one part and row of a layered effect. The result is kept
    // per def, part and row once the family atlas is loaded; null when the
    // atlas is not loaded yet or carries none of those sprites.
    public static Sprite[] Frames(VfxDef def, VfxPart part, int row)
    {
        (VfxDef, int, int) key = (def, (int)part, row);

        if (frameCache.TryGetValue(key, out Sprite[] frames))
        {
            return frames;
        }

        // PartNames is indexed by the enum value, so it must follow VfxPart's order. Def "fire",
        // part front, row 2 reads sprites "fire_front_2_0" up to "fire_front_2_" plus (Frames -
        // 1).
        frames = SpriteRun(def.AtlasFamily, $"{def.Id}_{PartNames[(int)part]}_{row}_",
            def.Frames, out bool atlasLoaded);

        // Nothing is kept while the atlas is still loading, so a call after it lands resolves the
        // run.
        if (atlasLoaded)
        {
            frameCache[key] = frames;
        }

        return frames;
    }

    // The run of a loose piece, named <effect_id>@<piece>_<part>_<row>_.
    // Requests the family atlas when the def has one. Null when the atlas is
    // not loaded yet or carries none of those sprites.
    public static Sprite[] PieceFrames(VfxDef def, VfxPieceDef piece, string part, int row)
    {
        if (def.Atlas != null)
        {
            Preload(def.AtlasFamily);
        }

        return SpriteRun(def.AtlasFamily, $"{def.Id}@{piece.Name}_{part}_{row}_",
            piece.Frames, out _);
    }

    // The flight strip of a projectile for one row. Its length is the
    // projectile's frame count, or else the impact frame capped at
    // MAX_FLIGHT_FRAMES.
    public static Sprite[] FlightFrames(VfxDef def, int row)
    {
        // With no projectile and ImpactFrame 80 the strip is 64 frames. With ImpactFrame 0 it is
        // none.
        int frames = def.Projectile != null ? def.Projectile.Frames : Mathf.Min(def.ImpactFrame, MAX_FLIGHT_FRAMES);

        if (frames <= 0)
        {
            return null;
        }

        return SpriteRun(def.AtlasFamily, $"{def.Id}_flight_{row}_", frames, out _);
    }

    // A single sprite from the core atlas. Null until core is loaded; this
    // does not request it.
    public static Sprite Glyph(string spriteName)
    {
        // After core is loaded, a missing name is stored as null and found here, so it is not
        // looked up again.
        if (singles.TryGetValue(spriteName, out Sprite sprite))
        {
            return sprite;
        }

        // The core lookup is not kept until core has loaded, so early calls retry every time.
        SpriteAtlas core = cache.Get(AddressOf("core"));

        if (core == null)
        {
            return null;
        }

        sprite = core.GetSprite(spriteName);
        singles[spriteName] = sprite;
        return sprite;
    }

    static Sprite[] SpriteRun(string family, string prefix, int count, out bool atlasLoaded)
    {
        // Runs are keyed by name prefix alone, so the count first asked for a prefix is the one
        // kept.
        string key = prefix;

        // Entries exist only for runs resolved from a loaded atlas, so a hit counts as loaded.
        atlasLoaded = true;

        if (arrays.TryGetValue(key, out Sprite[] run))
        {
            return run;
        }

        SpriteAtlas atlas = cache.Get(AddressOf(family));
        atlasLoaded = atlas != null;

        if (atlas == null)
        {
            return null;
        }

        Sprite[] sprites = new Sprite[count];
        bool any = false;

        for (int i = 0; i < count; i++)
        {
            sprites[i] = atlas.GetSprite($"{prefix}{i}");
            // A run with some frames missing keeps null gaps at those indices.
            any |= sprites[i] != null;
        }

        arrays[key] = any ? sprites : null;
        return arrays[key];
    }

    static string AddressOf(string family) => "vfx/" + family;

    static void OnLanded(string family, SpriteAtlas atlas)
    {
        if (atlas == null)
        {
            Debug.LogWarning($"[WARNING][VfxLibrary][OnLanded] family {family} has no atlas, its effects stay invisible");
            return;
        }

        // Only a successful load counts as landed and raises FamilyLoaded.
        landed.Add(family);
        Debug.Log($"[INFO][VfxLibrary][OnLanded] family {family} loaded, sprites {atlas.spriteCount}");
        FamilyLoaded?.Invoke(family);
    }

    static void RequestLightMaterial()
    {
        if (lightRequested)
        {
            return;
        }

        // Set before the requests go out, so a second call made before they finish does not
        // request again.
        lightRequested = true;
        RequestMaterial(LIGHT_MATERIAL_ADDRESS, loaded =>
        {
            lightMaterial = loaded;
            LightMaterialLoaded?.Invoke();
        });
        RequestMaterial(SHADOW_MATERIAL_ADDRESS, loaded => shadowMaterial = loaded);
    }

    // Resolves the address to a location first, then loads the material.
    static void RequestMaterial(string address, System.Action<Material> done)
    {
        Addressables.LoadResourceLocationsAsync(address, typeof(Material)).Completed += locations =>
        {
            if (locations.Status != AsyncOperationStatus.Succeeded || locations.Result.Count == 0)
            {
                Debug.LogWarning($"[WARNING][VfxLibrary][RequestMaterial] no address {address}");
                // The location handle is released on every path, including failure.
                Addressables.Release(locations);
                return;
            }

            AsyncOperationHandle<Material> handle = Addressables.LoadAssetAsync<Material>(locations.Result[0]);
            // The location list is not needed once loading has started from its first entry.
            Addressables.Release(locations);

            handle.Completed += loaded =>
            {
                if (loaded.Status != AsyncOperationStatus.Succeeded)
                {
                    Debug.LogWarning($"[WARNING][VfxLibrary][RequestMaterial] {address} load failed: {loaded.OperationException?.Message}");
                    // On failure done is not called, so the material stays null and
                    // LightMaterialLoaded does not fire.
                    return;
                }

                Debug.Log($"[INFO][VfxLibrary][RequestMaterial] {address} loaded");
                done(loaded.Result);
            };
        };
    }

    static void Load(string key, System.Action<SpriteAtlas> done)
    {
        Addressables.LoadResourceLocationsAsync(key, typeof(SpriteAtlas)).Completed += locations =>
        {
            if (locations.Status != AsyncOperationStatus.Succeeded || locations.Result.Count == 0)
            {
                Addressables.Release(locations);
                // Any failure reports null, which OnLanded logs and does not mark as landed.
                done(null);
                return;
            }

            AsyncOperationHandle<SpriteAtlas> handle = Addressables.LoadAssetAsync<SpriteAtlas>(locations.Result[0]);
            Addressables.Release(locations);
            // Kept before the load completes, so Unload can release a handle that is still in
            // flight.
            handles[key] = handle;

            handle.Completed += loaded =>
            {
                if (loaded.Status != AsyncOperationStatus.Succeeded)
                {
                    Debug.LogWarning($"[WARNING][VfxLibrary][Load] {key}: {loaded.OperationException?.Message}");
                }

                done(loaded.Status == AsyncOperationStatus.Succeeded ? loaded.Result : null);
            };
        };
    }

    static void Unload(string key, SpriteAtlas atlas)
    {
        if (handles.Remove(key, out AsyncOperationHandle<SpriteAtlas> handle))
        {
            Addressables.Release(handle);
        }
    }

    static readonly string[] PartNames = { "ground", "back", "front", "above", "light" };

    static readonly SkinAnimCache<SpriteAtlas> cache = new SkinAnimCache<SpriteAtlas>(Load, Unload, 0);

    static readonly Dictionary<string, AsyncOperationHandle<SpriteAtlas>> handles = new();
    static readonly HashSet<string> requested = new();
    static readonly HashSet<string> landed = new();

    // Each unique run is resolved from its atlas once; null records that the
    // atlas carries none, so the lookup is not re-made every draw.
    static readonly Dictionary<string, Sprite[]> arrays = new();
    static readonly Dictionary<(VfxDef, int, int), Sprite[]> frameCache = new();
    static readonly Dictionary<string, Sprite> singles = new();

    static Material lightMaterial;
    static Material shadowMaterial;
    static bool lightRequested;
}
