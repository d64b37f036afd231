/*
 * Serves sprites, sprite sequences and animator controllers from inspector-assigned atlases to the
 * rest of the game. Frame sequences are read as "{name}_{index}" from index 0 up to the first
 * miss, then either cached per atlas or copied into shared reusable arrays, depending on useCache.
 * Single-icon lookups turn item IDs, materials, mods, enchants and achievement names into sprite
 * names and atlases, mostly through per-atlas name caches. Awake must run before the instance
 * lookups, since it registers the per-atlas sequence caches, builds the shared result arrays and
 * publishes the static instance.
 */
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.U2D;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

public class list_of_resourcesDB : MonoBehaviour
{
	/// <summary>
	/// Flag sprites by name, filled whatever useCache says, with failed lookups stored as null.
	/// </summary>
	private readonly Dictionary<string, Sprite> flagSprites = new Dictionary<string, Sprite>();

	public static ObjectHelper ObjectHelper;

	/// <summary>
	/// Set in Awake; if several of these components exist, the last one to wake is the one reached
	/// here.
	/// </summary>
	public static list_of_resourcesDB instance;

	public List<RuntimeAnimatorController> RuntimeAnimatorControllers = new List<RuntimeAnimatorController>();

	public SpriteAtlas player_skins_armor_atlas;
	public SpriteAtlas player_skins_weapon_L_atlas;
	public SpriteAtlas player_skins_weapon_R_atlas;
	public SpriteAtlas player_skins_v2_body_atlas;
	public SpriteAtlas player_skins_v2_weapon_r_atlas;
	public SpriteAtlas player_skins_v2_weapon_l_atlas;
	public SpriteAtlas pet_ui_atlas;
	public SpriteAtlas pet_thumbnails_atlas;

    public SpriteAtlas all_atlas;
    public SpriteAtlas ui_atlas;
    public SpriteAtlas ui2_atlas;
    public SpriteAtlas ui_flags_atlas;

    // Buffers & Configuration
    private const int MaxFrames = 192;
    /// <summary>
    /// Decides whether sequence and single-sprite lookups are kept in the dictionaries below;
    /// pet_ui_atlas sequences and flag sprites are cached either way.
    /// </summary>
    public bool useCache;  // Can be toggled in Inspector

    /// <summary>
    /// Per-atlas sequence cache; only atlases registered in InitializeCaches have an entry, and
    /// GetSpritesFromAtlas indexes it without checking.
    /// </summary>
    private readonly Dictionary<SpriteAtlas, Dictionary<string, Sprite[]>> spriteArrayCache =
        new Dictionary<SpriteAtlas, Dictionary<string, Sprite[]>>();

    private Dictionary<string, Sprite> cachedAllAtlasSprites = new();
    private Dictionary<string, Sprite> cachedUiAtlasSprites = new();
    private Dictionary<string, Sprite> cachedUi2AtlasSprites = new();
    private readonly Dictionary<string, Sprite[]> petThumbnailCache = new();

    /// <summary>
    /// Static, so these are shared by every caller and survive across instances; keyed by atlas
    /// plus sprite name so the same name in two atlases stays distinct.
    /// </summary>
    private static readonly Dictionary<(SpriteAtlas atlas, string name), Sprite[]> gatheringNodeFrames = new();
    private static readonly Dictionary<(SpriteAtlas atlas, string name), Sprite> activityIcons = new();

    // Temporary storage for retrieving sprites
    private readonly Sprite[] tempBuffer = new Sprite[MaxFrames];
    /// <summary>
    /// Static flags so each fallback warning prints once per run, not once per call or per
    /// instance.
    /// </summary>
    private static bool hasLoggedUiAtlasCacheDisabled;
    private static bool hasLoggedUi2AtlasCacheDisabled;

    // Final storage: arrays of exact needed size
    private Sprite[][] finalBuffers;

    /// <summary>
    /// Looks up "activity_{key}" and remembers only successful results, so a missing icon is asked
    /// of the atlas again on every call; a cached entry that has since been destroyed compares
    /// equal to null and is fetched again too.
    /// </summary>
    public static Sprite GetActivityIcon(SpriteAtlas atlas, string key)
    {
        if (atlas == null || key == null) return null;
        var spriteName = "activity_" + key;
        if (activityIcons.TryGetValue((atlas, spriteName), out var icon) && icon != null) return icon;
        icon = atlas.GetSprite(spriteName);
        if (icon != null) activityIcons[(atlas, spriteName)] = icon;
        return icon;
    }

    /// <summary>
    /// Fetches exactly count frames named "{sheet}_{clip}_{i}". If any index is missing, frames
    /// already fetched by this call are destroyed and null is returned without caching, so a later
    /// call retries; e.g. count 4 with frame 2 absent destroys frames 0 and 1. A cached array is
    /// returned as is even if count differs from the first call.
    /// </summary>
    public static Sprite[] GetGatheringNodeFrames(SpriteAtlas atlas, string sheet, string clip, int count)
    {
        if (atlas == null || sheet == null || clip == null) return null;
        var key = (atlas, sheet + "_" + clip);
        if (gatheringNodeFrames.TryGetValue(key, out var cached)) return cached;
        var frames = new Sprite[count];
        for (var i = 0; i < count; i++)
        {
            frames[i] = atlas.GetSprite(key.Item2 + "_" + i);
            if (frames[i] == null)
            {
                for (var j = 0; j < i; j++) Object.Destroy(frames[j]);
                return null;
            }
        }

        gatheringNodeFrames.Add(key, frames);
        return frames;
    }

    private void Awake()
    {
        instance = this;

        // Must precede any sequence lookup, since GetSpritesFromAtlas expects its atlas to already
        // have a cache entry.
        InitializeCaches();

        // One slot larger so a count of MaxFrames can index its own array; this preallocates 192
        // arrays of lengths 1 to 192.
        finalBuffers = new Sprite[MaxFrames + 1][];
        for (var i = 1; i <= MaxFrames; i++)
        {
            finalBuffers[i] = new Sprite[i];
        }
    }

    /// <summary>
    /// The three base skin atlases and pet_ui_atlas are registered unconditionally, the V2 atlases
    /// only when assigned, which is why GetSpritesFromAtlasV2 checks ContainsKey.
    /// </summary>
    private void InitializeCaches()
    {
        spriteArrayCache[player_skins_armor_atlas] = new Dictionary<string, Sprite[]>();
        spriteArrayCache[player_skins_weapon_L_atlas] = new Dictionary<string, Sprite[]>();
        spriteArrayCache[player_skins_weapon_R_atlas] = new Dictionary<string, Sprite[]>();
        if (player_skins_v2_body_atlas != null)
            spriteArrayCache[player_skins_v2_body_atlas] = new Dictionary<string, Sprite[]>();
        if (player_skins_v2_weapon_r_atlas != null)
            spriteArrayCache[player_skins_v2_weapon_r_atlas] = new Dictionary<string, Sprite[]>();
        if (player_skins_v2_weapon_l_atlas != null)
            spriteArrayCache[player_skins_v2_weapon_l_atlas] = new Dictionary<string, Sprite[]>();
        spriteArrayCache[pet_ui_atlas] = new Dictionary<string, Sprite[]>();
    }

    /// <summary>
    /// Reads "{name}_0", "{name}_1", … into tempBuffer until the first missing index or limit,
    /// which must not exceed MaxFrames; e.g. "knight" with knight_0 to knight_5 present gives count
    /// 6.
    /// </summary>
    private Sprite[] GetSpritesFromAtlas(string name, SpriteAtlas atlas, int limit = MaxFrames)
    {
        // pet_ui_atlas sequences are cached even when useCache is off.
        var cache = useCache || atlas == pet_ui_atlas;

        // Check if sprites are cached first
        if (cache && spriteArrayCache[atlas].TryGetValue(name, out var cachedSprites))
            return cachedSprites; // No need for array copy or clearing!

        var count = 0;

        // Populate temp buffer
        for (var i = 0; i < limit; i++)
        {
            var sprite = atlas.GetSprite($"{name}_{i}");
            if (sprite == null) break;

            tempBuffer[i] = sprite;
            count++;
        }

        // No frame 0 means nothing to return; the miss is not cached, so the lookup repeats on
        // later calls.
        if (count == 0)
        {
            Debug.LogWarning($"[WARNING] Sprite sequence '{name}' not found in atlas '{atlas.name}'");
            return null;
        }

        // Ensure we copy only the required sprites to a perfectly sized array
        Sprite[] resultArray;
        if (cache)
        {
            // Cached results get their own array, so later lookups cannot overwrite them.
            resultArray = new Sprite[count];
            Array.Copy(tempBuffer, resultArray, count);
            spriteArrayCache[atlas][name] = resultArray;
        }
        else
        {
            // Uncached results reuse the shared array for this count: two uncached 6-frame
            // sequences come back as the same array instance holding whichever was loaded last.
            resultArray = finalBuffers[count];
            Array.Copy(tempBuffer, resultArray, count);
        }

        // Clear the buffer AFTER storing the results
        Array.Clear(tempBuffer, 0, count);

        return resultArray;
    }

    /// <summary>
    /// A name of "-1" becomes a dash plus the class enum name, e.g. Hunter gives "-Hunter", picking
    /// a per-class default sequence; the weapon getters below do the same.
    /// </summary>
    public Sprite[] get_player_skins_armor(string name, PlayerStats.PlayerClass playerclass)
    {
        if (name == "-1")
        {
            name = $"-{playerclass}";
        }

        return GetSpritesFromAtlas(name, player_skins_armor_atlas);
    }

    public Sprite[] get_player_skins_weapon_L(string name, PlayerStats.PlayerClass playerclass)
    {
        if (name == "-1")
        {
            name = $"-{playerclass}";
        }

        return GetSpritesFromAtlas(name, player_skins_weapon_L_atlas);
    }

    public Sprite[] get_player_skins_weapon_R(string name, PlayerStats.PlayerClass playerclass)
    {
        if (name == "-1")
        {
            name = $"-{playerclass}";
        }

        return GetSpritesFromAtlas(name, player_skins_weapon_R_atlas);
    }

    /// <summary>
    /// Like GetSpritesFromAtlas but capped at V2MaxFrames frames and always returning a freshly
    /// allocated array, so results are never shared; caching needs both useCache and an atlas
    /// registered in InitializeCaches.
    /// </summary>
    private Sprite[] GetSpritesFromAtlasV2(string name, SpriteAtlas atlas)
    {
        if (atlas == null)
        {
            Debug.LogWarning($"[V2] Atlas is null when loading sprites for {name}");
            return null;
        }

        // Check cache first
        if (useCache && spriteArrayCache.ContainsKey(atlas) &&
            spriteArrayCache[atlas].TryGetValue(name, out var cachedSprites))
        {
            return cachedSprites;
        }

        var count = 0;
        // Populate temp buffer with V2 naming convention ({skinId}_{index})
        for (var i = 0; i < V2MaxFrames; i++)
        {
            var sprite = atlas.GetSprite($"{name}_{i}");
            if (sprite == null) break;

            tempBufferV2[i] = sprite;
            count++;
        }

        if (count == 0)
        {
            Debug.LogWarning($"[V2] Sprite sequence '{name}' not found in atlas '{atlas.name}'");
            return null;
        }

        // Create properly sized array
        var resultArray = new Sprite[count];
        Array.Copy(tempBufferV2, resultArray, count);

        // Cache if enabled
        if (useCache && spriteArrayCache.ContainsKey(atlas))
        {
            spriteArrayCache[atlas][name] = resultArray;
        }

        // Clear temp buffer
        Array.Clear(tempBufferV2, 0, count);

        return resultArray;
    }

    #region V2 Skin API

    /// <summary>
    /// Each V2 getter returns null with a warning when its atlas is unassigned, before touching the
    /// cache.
    /// </summary>
    public Sprite[] get_player_skins_v2_body(string skinId)
    {
        if (player_skins_v2_body_atlas == null)
        {
            Debug.LogWarning("[V2] Body atlas not assigned");
            return null;
        }
        return GetSpritesFromAtlasV2(skinId, player_skins_v2_body_atlas);
    }

    public Sprite[] get_player_skins_v2_weapon_r(string skinId)
    {
        if (player_skins_v2_weapon_r_atlas == null)
        {
            Debug.LogWarning("[V2] Weapon R atlas not assigned");
            return null;
        }
        return GetSpritesFromAtlasV2(skinId, player_skins_v2_weapon_r_atlas);
    }

    public Sprite[] get_player_skins_v2_weapon_l(string skinId)
    {
        if (player_skins_v2_weapon_l_atlas == null)
        {
            Debug.LogWarning("[V2] Weapon L atlas not assigned");
            return null;
        }
        return GetSpritesFromAtlasV2(skinId, player_skins_v2_weapon_l_atlas);
    }

    #endregion

    /// <summary>
    /// Linear search by controller name; null when none matches, the first match when names repeat.
    /// </summary>
    public RuntimeAnimatorController get_run_anim_controller(string name)
    {
        return RuntimeAnimatorControllers.Find(x => x.name == name);
    }

    /// <summary>
    /// Accepts "ui_pet_{pet}" or the bare pet name and returns a one-element array with the
    /// "{pet}_0" thumbnail, so "ui_pet_7" and "7" both read "7_0" and share a cache entry. Misses
    /// are not cached.
    /// </summary>
    public Sprite[] get_pet_ui_sprites(string name)
    {
        var petName = name.StartsWith("ui_pet_", StringComparison.Ordinal) ? name.Substring("ui_pet_".Length) : name;
        if (petThumbnailCache.TryGetValue(petName, out var cached)) return cached;
        var thumb = pet_thumbnails_atlas != null ? pet_thumbnails_atlas.GetSprite(petName + "_0") : null;
        if (thumb == null) return null;
        var sprites = new Sprite[] { thumb };
        petThumbnailCache[petName] = sprites;
        return sprites;
    }

    /// <summary>
    /// Uncached lookup of "pet_bg_{biome}" in pet_ui_atlas.
    /// </summary>
    public Sprite get_pet_preview_background(string biome)
    {
        return pet_ui_atlas.GetSprite("pet_bg_" + biome);
    }

    /// <summary>
    /// Unlike get_player_skins_weapon_L, no "-1" substitution is applied.
    /// </summary>
    public Sprite[] get_weapon_left_sprites(string name)
    {  
        return GetSpritesFromAtlas(name, player_skins_weapon_L_atlas);
    }

    public Sprite[] get_weapon_right_sprites(string name)
    {
        return GetSpritesFromAtlas(name, player_skins_weapon_R_atlas);
    }

    /// <summary>
    /// With useCache on, misses are stored as null too, so an absent name returns null from the
    /// cache without asking all_atlas again.
    /// </summary>
    Sprite GetCachedSprite(string spriteName)
    {
        if (useCache)
        {
            if (cachedAllAtlasSprites.TryGetValue(spriteName, out var cachedSprite))
                return cachedSprite;

            var newSprite = all_atlas.GetSprite(spriteName);
            cachedAllAtlasSprites[spriteName] = newSprite;
            return newSprite;
        }

        return all_atlas.GetSprite(spriteName);
    }

    /// <summary>
    /// useAs is ignored; the result is the same as the ID overload.
    /// </summary>
    public Sprite getItemIcon(Item.UseAs useAs, int ItemID)
    {
        return getItemIcon(ItemID);
    }

    /// <summary>
    /// Order matters: the ID is first mapped through PvpEquipment.SourceItemId and IconItemId, then
    /// pets, minion bag expansions, satchels, material bundles and fixed minion items each take
    /// precedence over the numeric switch.
    /// </summary>
    public Sprite getItemIcon(int ItemID)
    {
        ItemID = IconItemId(PvpEquipment.SourceItemId(ItemID));
        if (PixelPetCatalog.Find(ItemID) != null)
            return get_pet_ui_sprites("ui_pet_" + ItemID)?[0];
        if (craftingRecipesDatabase.MinionExpansionIndex(ItemID) >= 0 || ItemID == craftingRecipesDatabase.MINION_BANK_EXPANSION_ITEM)
            return getCachedSpriteFromUi2Atlas("menu_v3_openbag");
        if (craftingRecipesDatabase.SatchelIndex(ItemID) >= 0)
            return GetCachedSprite(29810.ToString());
        if (MaterialBoxes.TryGetBundle(ItemID, out material.material_translation bundleMat))
            return getItemIcon(bundleMat) ?? GetCachedSprite("bundle");
        if (ItemID == 29814 || ItemID == 29815) return GetCachedSprite(MINION_CAGE_ICON);
        if (ItemID == 29816) return GetCachedSprite(WORK_MEAL_ICON);
        if (ItemID == 29818) return GetCachedSprite(WAKE_TREAT_ICON);
        if (ItemID == 29819) return GetCachedSprite(TRAINING_TREAT_ICON);

        // Example: 29312 falls in 29310 to 29317 and maps to sprite "29302"; 29817 uses "5200";
        // any unlisted ID uses its own number as the sprite name.
        var spriteName = ItemID switch
        {
            29321 => "sealed_orb",
            29817 => "5200",
            >= 29310 and <= 29317 => (ItemID - 10).ToString(),
            29320 => "SkinBody_NOT_tradeable",
            _ => ItemID.ToString()
        };

        return GetCachedSprite(spriteName);
    }

    public Sprite getItemIcon(material.material_translation mat)
    {
        // 1. Handle Renaming (Switch)
        string spriteName = mat switch
        {
            material.material_translation.H_of_ice_skeleton => "h_of_ice_skeleton",
            material.material_translation.orb_charge => "sealed_orb",
            _ => mat.ToString() // Default: Use the Enum name
        };

        return GetCachedSprite(spriteName);
    }

    // Helper to map class to string suffix cleanly
    private string GetClassSuffix(PlayerStats.PlayerClass playerClass)
    {
        // Unlisted classes get no suffix, leaving e.g. plain "SkillMain".
        return playerClass switch
        {
            PlayerStats.PlayerClass.Hunter => "_h",
            PlayerStats.PlayerClass.Wizard => "_wiz",
            PlayerStats.PlayerClass.Paladin => "_p",
            PlayerStats.PlayerClass.Warrior => "_war",
            _ => "" // Default/Universal
        };
    }

    /// <summary>
    /// Skins and skill items map to generic category sprites, V2 skins split by whether
    /// restrictions contains tradeable. Skill items read requiredClass[0], so they need at least
    /// one required class. Anything else falls through to the ID overload.
    /// </summary>
    public Sprite getItemIcon(Item item)
    {
        string spriteName = item.useAs switch
        {
            // Case 1: No class suffix needed
            Item.UseAs.SkinBody => "SkinBody",
            Item.UseAs.SkinWeapon => "SkinWeapon",
            Item.UseAs.SkinBodyV2 => "SkinBody" + (item.restrictions.Contains(Item.Restrictions.tradeable) ? "_tradeable" : "_NOT_tradeable"),
            Item.UseAs.SkinWeaponV2 => "SkinWeapon" + (item.restrictions.Contains(Item.Restrictions.tradeable) ? "_tradeable" : "_NOT_tradeable"),

            // Case 2: Needs the first class from the list appended
            Item.UseAs.SkillMain => "SkillMain" + GetClassSuffix(item.requiredClass[0]),
            Item.UseAs.SkillSecondary => "SkillSecondary" + GetClassSuffix(item.requiredClass[0]),

            // Fallback for anything else (like Equip/Consumables handled by base method)
            _ => null
        };

        return spriteName != null ? GetCachedSprite(spriteName) : getItemIcon(item.ItemID);
    }

    /// <summary>
    /// Only skill items get a name, their item ID as text; null for a null or non-skill item, which
    /// getSkillItemIcon treats as the signal to fall back.
    /// </summary>
    public static string SkillItemSpriteName(Item item)
    {
        if (item == null || (item.useAs != Item.UseAs.SkillMain && item.useAs != Item.UseAs.SkillSecondary)) return null;
        return item.ItemID.ToString();
    }

    /// <summary>
    /// Rarity names are offset by one step: a Red egg uses "gold", a Gold egg "silver", anything
    /// else "bronze", e.g. body 3 red gives "minion_seed_3_gold". Body 0 or no all_atlas gives
    /// null.
    /// </summary>
    public Sprite GetMinionSeedIcon(int body, bool red, bool gold)
    {
        if (body == 0 || all_atlas == null) return null;
        var rarity = MinionRules.EggRarityOf(red, gold) switch
        {
            MinionRules.EggRarity.Red => "gold",
            MinionRules.EggRarity.Gold => "silver",
            _ => "bronze"
        };
        return GetCachedSprite($"minion_seed_{body}_{rarity}");
    }

    /// <summary>
    /// For item 29817 with a readable seed in instance, the seed portrait wins; otherwise skill
    /// items use their ID sprite and all others the item icon path.
    /// </summary>
    public Sprite getSkillItemIcon(Item item, InventoryItem instance = null)
    {
        if (item.ItemID == 29817)
        {
            var seed = instance?.ReadMinionSeed();
            if (seed != null)
            {
                var portrait = GetMinionSeedIcon(seed.body, seed.red, seed.gold);
                if (portrait != null) return portrait;
            }
        }
        string spriteName = SkillItemSpriteName(item);
        if (!string.IsNullOrEmpty(spriteName)) return GetCachedSprite(spriteName);

        return getItemIcon(item);
    }

    /// <summary>
    /// PlayerClass is ignored; the sprite name is the skill ID.
    /// </summary>
    public Sprite getSkillIcon(int SkillID,PlayerStats.PlayerClass PlayerClass)
    {
        return GetCachedSprite(SkillID.ToString());
    }

    /// <summary>
    /// Positive IDs give e.g. "enchanted_5", negative ones keep the sign, e.g. "corrupted_-3", and
    /// zero gives "enchanted".
    /// </summary>
    public Sprite getEnchantIcon(int enchant_id)
    {
        var spriteName = enchant_id > 0 ? $"enchanted_{enchant_id}" :
            enchant_id < 0 ? $"corrupted_{enchant_id}" : $"enchanted";
        return GetCachedSprite(spriteName);
    }

    /// <summary>
    /// Boss jewelry mods use the neutral follower sprite, 31 to 37 use ui2 stat icons, 38 to 45 are
    /// remapped to rune numbers (41 gives "RuneStone5", 45 gives "RuneStone24"), and other IDs are
    /// used as is.
    /// </summary>
    public Sprite getModsIcon(int mod_id)
    {
        if (BossJewelry.IsMod(mod_id)) return getSpriteFromAllAtlas(UniqueEquipmentArt.FollowerSprite(ElementType.Neutral));
        if (mod_id >= 31 && mod_id <= 37)
            return getCachedSpriteFromUi2Atlas(StatIconCatalog.Modifier(mod_id));
        switch (mod_id)
        {
            case 38: mod_id = 1; break;
            case 39: mod_id = 2; break;
            case 40: mod_id = 3; break;
            case 41: mod_id = 5; break;
            case 42: mod_id = 4; break;
            case 43: mod_id = 6; break;
            case 44: mod_id = 7; break;
            case 45: mod_id = 24; break;
        }
        return GetCachedSprite($"RuneStone{mod_id}");
    }


    /// <summary>
    /// Empty or default names become "skill_iconset_45"; "guild_ach_" names read all_atlas,
    /// "guild_buff_totem_" names go to ui2_atlas (which tries the guild loader first), the rest
    /// ui_atlas.
    /// </summary>
    public Sprite getAchievementIcon(string name)
    {
        if (string.IsNullOrEmpty(name) || name == "achievement_default") name = "skill_iconset_45";
        return name.StartsWith("guild_ach_", StringComparison.Ordinal)
            ? getSpriteFromAllAtlas(name)
            : name.StartsWith("guild_buff_totem_", StringComparison.Ordinal)
                ? getCachedSpriteFromUi2Atlas(name)
                : getCachedSpriteFromUiAtlas(name);
    }

    public Sprite getEffectIcon(string name)
    {
        return GetCachedSprite(name);
    }

    public Sprite getSpriteFromAllAtlas(string sprite_name)
    {
        return GetCachedSprite(sprite_name);
    }

    /// <summary>
    /// Direct lookup with no caching; null when ui_atlas is unassigned.
    /// </summary>
    public Sprite getSpriteFromUiAtlas(string sprite_name)
    {
        if (ui_atlas == null)
            return null;

        return ui_atlas.GetSprite(sprite_name);
    }

    /// <summary>
    /// Same caching rules as GetCachedSprite, stored nulls included, but for ui_atlas; with
    /// useCache off it warns once per run and reads the atlas directly.
    /// </summary>
    public Sprite getCachedSpriteFromUiAtlas(string sprite_name)
    {
        if (ui_atlas == null)
            return null;

        if (useCache)
        {
            if (cachedUiAtlasSprites.TryGetValue(sprite_name, out var cachedSprite))
                return cachedSprite;

            var newSprite = ui_atlas.GetSprite(sprite_name);
            cachedUiAtlasSprites[sprite_name] = newSprite;
            return newSprite;
        }

        if (!hasLoggedUiAtlasCacheDisabled)
        {
            hasLoggedUiAtlasCacheDisabled = true;
            Debug.LogWarning(
                $"[WARNING][{gameObject.scene.name}][list_of_resourcesDB][getCachedSpriteFromUiAtlas] useCache is false -- falling back to the uncached ui_atlas.GetSprite path, which leaks one cloned Sprite per call. Re-enable useCache on this component.");
        }

        return ui_atlas.GetSprite(sprite_name);
    }

    /// <summary>
    /// Always caches, whatever useCache says, so a missing flag stays null without asking the atlas
    /// again.
    /// </summary>
    public Sprite GetFlagSprite(string sprite_name)
    {
        if (ui_flags_atlas == null) return null;
        if (!flagSprites.TryGetValue(sprite_name, out var sprite)) flagSprites[sprite_name] = sprite = ui_flags_atlas.GetSprite(sprite_name);
        return sprite;
    }

    public Sprite getSpriteFromUi2Atlas(string sprite_name)
    {
        if (ui2_atlas == null)
            return null;

        return ui2_atlas.GetSprite(sprite_name);
    }

    /// <summary>
    /// Names starting with "guild_" try GuildArtLoader first and reach the atlas only when it
    /// returns null; loader results are not stored in cachedUi2AtlasSprites.
    /// </summary>
    public Sprite getCachedSpriteFromUi2Atlas(string sprite_name)
    {
        if (sprite_name != null && sprite_name.StartsWith("guild_", StringComparison.Ordinal))
        {
            var loaded = GuildArtLoader.GetSprite(sprite_name);
            if (loaded != null) return loaded;
        }

        if (ui2_atlas == null)
            return null;

        if (useCache)
        {
            if (cachedUi2AtlasSprites.TryGetValue(sprite_name, out var cachedSprite))
                return cachedSprite;

            var newSprite = ui2_atlas.GetSprite(sprite_name);
            cachedUi2AtlasSprites[sprite_name] = newSprite;
            return newSprite;
        }

        if (!hasLoggedUi2AtlasCacheDisabled)
        {
            hasLoggedUi2AtlasCacheDisabled = true;
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][list_of_resourcesDB][getCachedSpriteFromUi2Atlas] useCache is false -- falling back to the uncached ui2_atlas.GetSprite path, which leaks one cloned Sprite per call. Re-enable useCache on this component.");
        }

        return ui2_atlas.GetSprite(sprite_name);
    }

    /// <summary>
    /// Sprite names in all_atlas for minion items.
    /// </summary>
    public const string MINION_CAGE_ICON = "minion_cage";
    public const string MINION_CAGE_ICON_SMALL = "minion_cage_small";
    public const string WORK_MEAL_ICON = "work_meal";
    public const string WAKE_TREAT_ICON = "wake_treat";
    public const string TRAINING_TREAT_ICON = "training_treat";

    public const int VIP_STREAK_BOX_ITEM = 4020;

    /// <summary>
    /// The VIP streak box (4020) is shown as item 29817, whose sprite is "5200", only when a local
    /// PlayerGeneral exists with feature "minion_services_v1" on; otherwise the ID is unchanged.
    /// </summary>
    internal static int IconItemId(int itemID) => itemID == VIP_STREAK_BOX_ITEM && (global::ObjectHelper.LocalPlayerComponent<PlayerGeneral>()?.FeatureOn("minion_services_v1") ?? false) ? 29817 : itemID;

    public List<TMP_SpriteAsset> tmp_sprite_assets = new List<TMP_SpriteAsset>();

    /// <summary>
    /// Scratch buffer for V2 reads; its length must stay equal to V2MaxFrames, which bounds the
    /// read loop.
    /// </summary>
    private readonly Sprite[] tempBufferV2 = new Sprite[32];
    private const int V2MaxFrames = 32;
}
