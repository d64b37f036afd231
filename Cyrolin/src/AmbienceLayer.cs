/*
 * Draws ambience that follows the camera over the scene: drifting particles, tiled overlay sheets,
 * passing critter flocks and a colour tone, all read from a profile. There is one layer for the
 * current map and a second for map weather or town snow. Static setters store the map, weather,
 * snow and quality, then call Apply. Apply resolves each id to a profile, through ProfileSource or
 * an Addressables load that calls Apply again when it lands, and hands each layer to Place. Show
 * swaps profiles and Build makes disabled renderers. Tick, driven from LateUpdate, waits for
 * atlases, binds frames, fades strength toward target, lays out again when needed and moves every
 * part.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

/// <summary>
/// Instances are created only by Place and kept in the two static slots. Each one owns all the
/// child renderers under its transform.
/// </summary>
public sealed class AmbienceLayer : MonoBehaviour {

    /// <summary>
    /// PlayerPrefs key that the Quality property reads and writes.
    /// </summary>
    public const string QualityKey = "ambience.quality";
    public const string PROFILE_FOLDER = "Assets/resources_in_atlas/ambience_profiles";

    /// <summary>
    /// LateUpdate runs after every Update, so the camera has already moved for this frame.
    /// Camera.main is looked up again each frame until one exists.
    /// </summary>
    void LateUpdate() {
        if (cam == null) {
            cam = Camera.main;
            if (cam == null) return;
        }
        Tick(cam, Time.time, Time.deltaTime);
    }

    /// <summary>
    /// Strength this layer fades toward. Apply sets it to 0 for the map layer while a weather
    /// profile is shown.
    /// </summary>
    float target = 1f;
    /// <summary>
    /// Strength last pushed to the sheets, flocks and tone by Fade. Setting it to -1 makes the next
    /// comparison in Tick differ, so Fade runs again.
    /// </summary>
    float applied = -1f;
    /// <summary>
    /// Whether the children are active. Tick flips it only when strength crosses zero.
    /// </summary>
    bool visible = true;

    AmbienceProfile profile;
    Kind[] kinds;
    Sheet[] sheets;
    Flock[] flocks;
    SpriteRenderer tone;
    Camera cam;
    bool ready;
    bool lit;
    bool shaded;
    /// <summary>
    /// Camera half extents at the last Layout. Other methods zero halfHeight to ask for a new
    /// Layout on the next Tick.
    /// </summary>
    float halfWidth;
    float halfHeight;
    AmbienceQuality laidOut;
    /// <summary>
    /// Current fade level, multiplied into every alpha the layer sets.
    /// </summary>
    float strength;
    /// <summary>
    /// Set when Place fades the layer out. Once strength reaches zero, Tick deactivates the
    /// GameObject.
    /// </summary>
    bool leaving;

    /// <summary>
    /// For example, map id "harbor" gives the address "ambience/harbor".
    /// </summary>
    public static string ProfileAddress(string mapId) { return "ambience/" + mapId; }

    /// <summary>
    /// Sorting orders within the AlwaysAbovePlayer layer: sheets at the bottom, then the tone,
    /// particles, their lights, and critters on top.
    /// </summary>
    const int SHEET_ORDER = 60;
    const int TONE_ORDER = 61;
    const int PARTICLE_ORDER = 62;
    const int LIGHT_ORDER = 63;
    const int CRITTER_ORDER = 64;
    /// <summary>
    /// Turns a cell width in pixels into world units. A 64 px cell at scale 1 becomes 1.28 units.
    /// </summary>
    const float UNITS_PER_PX = 0.02f;
    const float TAU = 6.2831855f;
    /// <summary>
    /// Each flock member after the first sits 0.9 units further behind and 0.45 units higher than
    /// the one before it.
    /// </summary>
    const float FLOCK_BEHIND = 0.9f;
    const float FLOCK_BESIDE = 0.45f;

    /// <summary>The two layers, made on the first use and then only retargeted.</summary>
    static AmbienceLayer instance;
    static AmbienceLayer weatherLayer;
    /// <summary>
    /// Landed checks all three ids to decide whether a newly arrived profile is still wanted.
    /// </summary>
    static string mapId;
    static string weatherId;
    static string townSnowId;

    /// <summary>
    /// Returns null when the layer was never built or was deactivated after fading out.
    /// </summary>
    public static AmbienceLayer Current {
        get { return instance != null && instance.gameObject.activeSelf ? instance : null; }
    }

    public static AmbienceLayer Weather {
        get { return weatherLayer != null && weatherLayer.gameObject.activeSelf ? weatherLayer : null; }
    }

    /// <summary>
    /// Only map weather counts here. Town snow alone leaves this false.
    /// </summary>
    public static bool Storming { get { return weatherId != null && Quality != AmbienceQuality.Off; } }

    /// <summary>
    /// One white sprite, shared by every tone renderer and created by the first Build that needs
    /// one.
    /// </summary>
    static UnityEngine.Sprite toneSprite;

    /// <summary>Null asks the effect library; otherwise this supplies the frames.</summary>
    public static System.Func<VfxDef, VfxPart, int, UnityEngine.Sprite[]> ArtSource;
    /// <summary>
    /// Target strength for the weather layer when it shows town snow rather than map weather.
    /// </summary>
    static float townSnowStrength = 1f;

    /// <summary>Null loads the profile through Addressables; otherwise this supplies it by id.</summary>
    public static System.Func<string, AmbienceProfile> ProfileSource;
    /// <summary>
    /// When set, sheet cells use this material in place of the library's shadow material.
    /// </summary>
    public static Material StagedShadowMaterial;
    /// <summary>
    /// A value of -1 means the preference has not been read yet.
    /// </summary>
    static int qualityPref = -1;

    public static AmbienceQuality Quality {
        get {
            // An out-of-range stored int is clamped into 0..Off, so a corrupt negative value reads
            // as the first quality.
            if (qualityPref < 0) qualityPref = Mathf.Clamp(PlayerPrefs.GetInt(QualityKey, 0), 0, (int)AmbienceQuality.Off);
            return (AmbienceQuality)qualityPref;
        }
        set {
            // The value is saved at once and both layers are applied again. Choosing Off hides
            // them at once, because Apply treats Off as atOnce.
            qualityPref = (int)value;
            PlayerPrefs.SetInt(QualityKey, qualityPref);
            PlayerPrefs.Save();
            Apply(false);
        }
    }

    /// <summary>
    /// After the key is deleted, the next read falls back to the default of 0.
    /// </summary>
    public static void ResetQuality() {
        PlayerPrefs.DeleteKey(QualityKey);
        PlayerPrefs.Save();
        ReloadQuality();
    }

    /// <summary>The next read of the quality goes back to the stored preference.</summary>
    public static void ReloadQuality() {
        // Forces the Quality getter to read PlayerPrefs again.
        qualityPref = -1;
        Apply(false);
    }

    /// <summary>
    /// Moving to a different map swaps the layers with no fade. Calling again for the same map
    /// fades instead. Passing no weather clears weatherId.
    /// </summary>
    public static void SetMap(string id, MapWeatherKind weather = MapWeatherKind.None) {
        bool changed = id != mapId;
        mapId = id;
        weatherId = id != null && weather != MapWeatherKind.None ? Ambience.WeatherId(id, weather.ToString()) : null;
        Apply(changed);
    }

    /// <summary>
    /// A null areaId clears the town snow. A call that changes neither the id nor the strength
    /// returns early and does not apply again.
    /// </summary>
    public static void SetTownSnow(string areaId, float strength = 1f, bool atOnce = false) {
        string wanted = areaId != null ? Ambience.WeatherId(areaId, "Snow") : null;
        if (wanted == townSnowId && strength == townSnowStrength) return;
        townSnowId = wanted;
        townSnowStrength = strength;
        Apply(atOnce);
    }

    /// <summary>
    /// When quality is Off, both profiles are null and atOnce is true, so both layers deactivate at
    /// once. Map weather takes priority over town snow.
    /// </summary>
    static void Apply(bool atOnce = false) {
        bool enabled = Quality != AmbienceQuality.Off;
        AmbienceProfile with = enabled ? Profile(mapId) : null;
        string storm = weatherId ?? townSnowId;
        AmbienceProfile weather = enabled && storm != null ? Profile(storm) : null;
        // The map layer fades to 0 whenever a weather profile is present, so the weather replaces
        // the map's own ambience rather than stacking on it.
        Place(ref instance, "AmbienceLayer", with, weather != null ? 0f : 1f, atOnce || !enabled);
        // Map weather always runs at full strength. Town snow uses its own stored strength.
        Place(ref weatherLayer, "WeatherLayer", weather, weatherId != null ? 1f : townSnowStrength, atOnce || !enabled);
    }

    /// <summary>
    /// One layer's share of the above: retargeting it when it was built, building it when it
    /// has something to show, fading it out when nothing is asked of it.
    /// </summary>
    static void Place(ref AmbienceLayer layer, string name, AmbienceProfile wanted, float target, bool atOnce) {
        // When nothing is wanted, a layer that was never built stays unbuilt.
        if (wanted == null) {
            if (layer == null) return;
            // With atOnce the layer is hidden now. Otherwise Tick fades it to zero and then
            // deactivates it because leaving is set.
            if (atOnce) layer.gameObject.SetActive(false);
            else {
                layer.target = 0f;
                layer.leaving = true;
            }
            return;
        }
        if (layer == null) {
            GameObject obj = new GameObject(name);
            // DontDestroyOnLoad works only in play mode, so in the editor the object is left as it
            // is.
            if (Application.isPlaying) DontDestroyOnLoad(obj);
            layer = obj.AddComponent<AmbienceLayer>();
        }
        layer.Show(wanted, target);
    }

    /// <summary>
    /// Also caches null for ids whose load failed or had no address, so those ids are never
    /// retried.
    /// </summary>
    static readonly Dictionary<string, AmbienceProfile> profiles = new Dictionary<string, AmbienceProfile>();
    /// <summary>
    /// Ids with a load in flight. A second request for the same id returns null without starting
    /// another load.
    /// </summary>
    static readonly HashSet<string> loading = new HashSet<string>();

    /// <summary>
    /// One map's profile from its Addressable: started once, empty until it lands, and when
    /// it lands the layers are applied again. A map with no address has nothing.
    /// </summary>
    static AmbienceProfile Profile(string id) {
        if (id == null) return null;
        // A supplied source skips both the cache and Addressables.
        if (ProfileSource != null) return ProfileSource(id);
        AmbienceProfile ready;
        if (profiles.TryGetValue(id, out ready)) return ready;
        if (!loading.Add(id)) return null;
        string address = ProfileAddress(id);
        // Looking up locations first lets an id with no Addressable resolve to null quietly,
        // rather than failing an asset load.
        Addressables.LoadResourceLocationsAsync(address, typeof(AmbienceProfileAsset)).Completed += (AsyncOperationHandle<IList<IResourceLocation>> locations) => {
            if (locations.Status != AsyncOperationStatus.Succeeded || locations.Result.Count == 0) {
                Addressables.Release(locations);
                Landed(id, null);
                return;
            }
            // Only the first matching location is loaded. The locations handle is released right
            // after, while the asset handle is kept.
            AsyncOperationHandle<AmbienceProfileAsset> handle = Addressables.LoadAssetAsync<AmbienceProfileAsset>(locations.Result[0]);
            Addressables.Release(locations);
            handle.Completed += (AsyncOperationHandle<AmbienceProfileAsset> loaded) => {
                if (loaded.Status != AsyncOperationStatus.Succeeded) {
                    Debug.LogWarning("[WARNING][AmbienceLayer][Profile] " + address + " load failed: " + loaded.OperationException?.Message);
                }
                // A failed load stores null, so the layer shows nothing for that id.
                Landed(id, loaded.Status == AsyncOperationStatus.Succeeded ? loaded.Result.Profile : null);
            };
        };
        return null;
    }

    /// <summary>
    /// Caches the result even when it is null. Apply runs again only if the id is still one of the
    /// three in use, so a profile for a map already left is cached but not shown.
    /// </summary>
    static void Landed(string id, AmbienceProfile profile) {
        loading.Remove(id);
        profiles[id] = profile;
        if (id == mapId || id == weatherId || id == townSnowId) Apply();
    }

    /// <summary>
    /// Called with the same profile, this keeps the existing children and only resets the fade and
    /// target.
    /// </summary>
    void Show(AmbienceProfile wanted, float wantedStrength) {
        if (profile != wanted || !gameObject.activeSelf) strength = 0f; // a fresh profile comes in from nothing
        target = wantedStrength;
        leaving = false;
        // Children are destroyed from the last index down, so indexes stay valid when
        // DestroyImmediate removes them one at a time.
        if (profile != wanted) {
            for (int i = transform.childCount - 1; i >= 0; i--) {
                GameObject kid = transform.GetChild(i).gameObject;
                if (Application.isPlaying) Destroy(kid);
                else DestroyImmediate(kid);
            }
            profile = wanted;
            Build();
        }
        halfHeight = 0f; // laid out again on the next tick
        gameObject.SetActive(true);
    }

    /// <summary>Building means nothing is loaded yet and the art arrives in a frame or two; Tick waits for it.</summary>
    bool Loaded()
    {
        // An ArtSource supplies frames directly, so there is no atlas to wait for.
        if (ArtSource != null) return true;
        foreach (Kind kind in kinds) if (kind.Def != null && !VfxLibrary.IsLoaded(kind.Def.AtlasFamily)) return false;
        foreach (Sheet sheet in sheets) if (sheet.Def != null && !VfxLibrary.IsLoaded(sheet.Def.AtlasFamily)) return false;
        foreach (Flock flock in flocks) if (flock.Def != null && !VfxLibrary.IsLoaded(flock.Def.AtlasFamily)) return false;
        return true;
    }

    /// <summary>
    /// Runs once the atlases are loaded. Each particle row gets its own frame strip, from the
    /// Ground part for ground kinds or the HitSparks part otherwise, plus a matching Lights strip.
    /// </summary>
    void Bind()
    {
        foreach (Kind kind in kinds)
        {
            if (kind.Def == null) continue;
            kind.Frames = new Sprite[kind.Def.Rows][];
            kind.LightFrames = new Sprite[kind.Def.Rows][];
            for (int row = 0; row < kind.Def.Rows; row++)
            {
                kind.Frames[row] = Frames(kind.Def, kind.OnGround ? VfxPart.Ground : VfxPart.HitSparks, row);
                kind.LightFrames[row] = Frames(kind.Def, VfxPart.Lights, row);
            }
        }
        foreach (Sheet sheet in sheets)
        {
            // A sheet tiles the first frame of row 0. A null tile leaves the sheet undrawn in
            // Layout.
            Sprite[] tile = sheet.Def != null ? Frames(sheet.Def, VfxPart.Ground, 0) : null;
            sheet.Tile = tile != null ? tile[0] : null;
        }
        foreach (Flock flock in flocks)
        {
            if (flock.Def != null) flock.Frames = Frames(flock.Def, VfxPart.HitSparks, 0);
        }
        // Forces a Layout, so the cells are created with the newly bound tiles.
        halfHeight = 0f;
    }

    /// <summary>
    /// Public so a caller can drive it with any camera and clock. LateUpdate passes Camera.main and
    /// the frame time.
    /// </summary>
    public void Tick(Camera cam, float time, float deltaTime)
    {
        if (!ready)
        {
            // Nothing moves or shows until every atlas is loaded. The check is repeated each
            // frame.
            if (!Loaded()) return;
            Bind();
            ready = true;
        }
        // The light material may become available after Build, so the glows are switched to it
        // once it appears.
        if (!lit && VfxLibrary.LightMaterial != null)
        {
            lit = true;
            foreach (Kind kind in kinds)
                foreach (SpriteRenderer glow in kind.Glow)
                    if (glow != null) glow.sharedMaterial = VfxLibrary.LightMaterial;
        }
        // A shadow material that appears late forces a Layout, which assigns it to every sheet
        // cell.
        if (!shaded && ShadowMaterial != null)
        {
            shaded = true;
            halfHeight = 0f;
        }
        if (strength != target) strength = Ambience.FadeStep(strength, target, deltaTime);
        if (strength > 0f != visible)
        {
            visible = strength > 0f;
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.SetActive(visible);
            halfHeight = 0f;
        }
        if (!visible)
        {
            // Once fully faded and leaving, the object deactivates and LateUpdate stops. Show
            // activates it again.
            if (leaving && target <= 0f) gameObject.SetActive(false);
            return;
        }
        // orthographicSize is half the view height, so width and height here are half extents.
        float height = cam.orthographicSize;
        float width = height * cam.aspect;
        AmbienceQuality quality = Quality;
        if (height != halfHeight || width != halfWidth || quality != laidOut) Layout(width, height, quality);
        Vector2 centre = cam.transform.position;
        // The wrap box reaches 0.6 units past each edge. A half height of 5 gives a box height of
        // 11.2.
        float boxWidth = (width + 0.6f) * 2f;
        float boxHeight = (height + 0.6f) * 2f;
        if (strength != applied) Fade();
        foreach (Kind kind in kinds) Drift(kind, centre, time, boxWidth, boxHeight, strength);
        if (quality == AmbienceQuality.On)
        {
            foreach (Sheet sheet in sheets)
            {
                if (sheet.Size <= 0f) continue;
                AmbienceSheet spec = sheet.Data;
                // follow = 1 - Parallax. A parallax of 1 makes the pattern ignore the camera, and
                // 0 makes it move with the camera.
                float follow = 1f - spec.Parallax;
                float half = sheet.Size * 0.5f;
                sheet.Root.localPosition = new Vector3(
                    Ambience.FirstTile(centre.x - width + half, spec.DriftX * time + centre.x * follow, sheet.Size),
                    Ambience.FirstTile(centre.y - height + half, spec.DriftY * time + centre.y * follow, sheet.Size),
                    0f);
            }
        }
        // Passing target > 0 stops new flights while fading out. A flock already in the air
        // finishes its pass.
        foreach (Flock flock in flocks) Fly(flock, centre, time, deltaTime, width, height, target > 0f);
        // The tone stays centred on the camera. Layout scales it to cover the box.
        if (tone != null) tone.transform.localPosition = centre;
    }

    /// <summary>
    /// Covers the sheets, flocks and tone. Particle alphas are set slot by slot in Drift. For
    /// example, a sheet alpha of 0.5 at strength 0.4 gives cells an alpha of 0.2.
    /// </summary>
    void Fade()
    {
        applied = strength;
        foreach (Sheet sheet in sheets)
        {
            Color cellColor = new Color(1f, 1f, 1f, sheet.Data.Alpha * strength);
            foreach (SpriteRenderer cell in sheet.Cells) cell.color = cellColor;
        }
        Color color = new Color(1f, 1f, 1f, strength);
        foreach (Flock flock in flocks)
            foreach (SpriteRenderer body in flock.Body) body.color = color;
        if (tone != null) tone.color = new Color(profile.ToneR, profile.ToneG, profile.ToneB, profile.ToneAlpha * strength);
    }

    static UnityEngine.Sprite[] Frames(VfxDef def, VfxPart part, int row)
    {
        return ArtSource != null ? ArtSource(def, part, row) : VfxLibrary.Frames(def, part, row);
    }

    /// <summary>
    /// A missing effect gives a null def, so that part gets zero slots or zero size. A found effect
    /// starts its atlas load, which Loaded then waits for.
    /// </summary>
    static VfxDef Find(string effect)
    {
        VfxDef def = VfxTable.Find(effect);
        if (def == null)
            Debug.LogWarning("[WARNING][AmbienceLayer][Find] no effect " + effect + "; that part of the ambience stays hidden");
        else if (ArtSource == null)
            VfxLibrary.Preload(def.AtlasFamily);
        return def;
    }

    /// <summary>
    /// Clearing ready and lit makes Tick wait for the atlases again and reassign the light material
    /// to the new glows.
    /// </summary>
    void Build()
    {
        ready = false;
        lit = false;
        visible = true;
        tone = null;
        kinds = new Kind[profile.Particles.Length];
        for (int index = 0; index < kinds.Length; index++)
        {
            AmbienceParticles spec = profile.Particles[index];
            VfxDef def = Find(spec.Effect);
            int slots = def != null ? spec.Max : 0;
            // An effect with no HitSparks part counts as ground. It uses Ground frames and draws
            // in the Default sorting layer at order 6.
            bool ground = def != null && !def.HasPart(VfxPart.HitSparks);
            Kind kind = kinds[index] = new Kind
            {
                OnGround = ground, Data = spec, Def = def,
                At = new Transform[slots], Body = new SpriteRenderer[slots], Glow = new SpriteRenderer[slots],
                SeedX = new float[slots], SeedY = new float[slots], Phase = new float[slots], Speed = new float[slots],
                Alpha = new float[slots], Shown = new int[slots]
            };
            // A glow child is made only when the profile asks for light and the effect has a
            // Lights part.
            bool light = def != null && spec.Light && def.HasPart(VfxPart.Lights);
            for (int slot = 0; slot < slots; slot++)
            {
                kind.Body[slot] = Renderer(spec.Effect, transform, PARTICLE_ORDER);
                if (ground) { kind.Body[slot].sortingLayerName = "Default"; kind.Body[slot].sortingOrder = 6; }
                kind.At[slot] = kind.Body[slot].transform;
                if (light) kind.Glow[slot] = Renderer("light", kind.At[slot], LIGHT_ORDER);
                // Each slot takes four hashes keyed index*4 + 0..3, so different kinds do not
                // share seeds. Kind 2 uses keys 8 to 11.
                kind.SeedX[slot] = Ambience.Hash01(slot, index * 4);
                kind.SeedY[slot] = Ambience.Hash01(slot, index * 4 + 1);
                kind.Phase[slot] = Ambience.Hash01(slot, index * 4 + 2);
                // A hash of 0.75 with a spread of 0.2 gives a speed of 1 + 0.5 * 0.2 = 1.1.
                kind.Speed[slot] = 1f + (Ambience.Hash01(slot, index * 4 + 3) * 2f - 1f) * spec.SpeedSpread;
                kind.Alpha[slot] = 1f;
                // A value of -1 matches no frame, so the first Drift always assigns a sprite.
                kind.Shown[slot] = -1;
            }
        }
        sheets = new Sheet[profile.Sheets.Length];
        for (int index = 0; index < sheets.Length; index++)
        {
            AmbienceSheet spec = profile.Sheets[index];
            VfxDef def = Find(spec.Effect);
            Transform root = new GameObject(spec.Effect).transform;
            root.SetParent(transform, false);
            // Size is CellW * 0.02 * Scale, so 128 px at scale 0.5 gives 1.28 units. A missing def
            // gives 0, and Tick then skips the sheet. Cells are made later, in Layout.
            sheets[index] = new Sheet { Data = spec, Def = def, Root = root, Size = def != null ? def.CellW * UNITS_PER_PX * spec.Scale : 0f };
        }
        flocks = new Flock[profile.Critters.Length];
        for (int index = 0; index < flocks.Length; index++)
        {
            AmbienceCritters spec = profile.Critters[index];
            VfxDef def = Find(spec.Effect);
            // A flock always has at least one slot, even when the profile asks for none.
            int slots = def != null ? Mathf.Max(1, spec.Flock) : 0;
            Flock flock = flocks[index] = new Flock { Data = spec, Def = def, At = new Transform[slots], Body = new SpriteRenderer[slots] };
            for (int slot = 0; slot < slots; slot++)
            {
                flock.Body[slot] = Renderer(spec.Effect, transform, CRITTER_ORDER);
                flock.At[slot] = flock.Body[slot].transform;
            }
        }
        // A tone renderer exists only when the profile has a visible tone alpha.
        if (profile.ToneAlpha > 0f)
        {
            if (toneSprite == null)
            {
                Texture2D white = Texture2D.whiteTexture;
                // Setting pixels-per-unit to the texture width makes the sprite 1 by 1 unit, which
                // Layout then scales to the box.
                toneSprite = UnityEngine.Sprite.Create(white, new Rect(0, 0, white.width, white.height), new Vector2(0.5f, 0.5f), white.width);
            }
            tone = Renderer("tone", transform, TONE_ORDER);
            tone.sprite = toneSprite;
            tone.enabled = true;
        }
    }

    /// <summary>
    /// Every renderer starts disabled. Layout or Fly enables the ones in use.
    /// </summary>
    static SpriteRenderer Renderer(string name, Transform parent, int order)
    {
        SpriteRenderer renderer = new GameObject(name).AddComponent<SpriteRenderer>();
        renderer.transform.SetParent(parent, false);
        renderer.sortingLayerName = "AlwaysAbovePlayer";
        renderer.sortingOrder = order;
        renderer.enabled = false;
        return renderer;
    }

    /// <summary>
    /// The box here is the bare camera view, with no margin. Particle counts and sheet tile counts
    /// are sized to it.
    /// </summary>
    void Layout(float width, float height, AmbienceQuality quality)
    {
        halfWidth = width;
        halfHeight = height;
        laidOut = quality;
        applied = -1f; // the strength held across the rebuild was applied to renderers that this is about to replace
        float boxWidth = width * 2f;
        float boxHeight = height * 2f;
        foreach (Kind kind in kinds)
        {
            kind.Live = kind.Def != null ? Ambience.Count(kind.Data, boxWidth, boxHeight, quality) : 0;
            for (int slot = 0; slot < kind.Body.Length; slot++)
            {
                kind.Body[slot].enabled = slot < kind.Live;
                // Glows show only at the On quality.
                if (kind.Glow[slot] != null) kind.Glow[slot].enabled = slot < kind.Live && quality == AmbienceQuality.On;
            }
        }
        foreach (Sheet sheet in sheets)
        {
            bool drawn = quality == AmbienceQuality.On && sheet.Tile != null;
            sheet.Root.gameObject.SetActive(drawn);
            if (!drawn) continue;
            int columnCount = Ambience.Tiles(boxWidth, sheet.Size);
            int rowCount = Ambience.Tiles(boxHeight, sheet.Size);
            // Cells only ever grow. A 3 by 2 grid needs 6 cells, and any extra cells from an
            // earlier, larger grid are disabled below.
            if (sheet.Cells.Length < columnCount * rowCount)
            {
                int old = sheet.Cells.Length;
                System.Array.Resize(ref sheet.Cells, columnCount * rowCount);
                for (int slot = old; slot < sheet.Cells.Length; slot++)
                {
                    SpriteRenderer cell = sheet.Cells[slot] = Renderer("tile", sheet.Root, SHEET_ORDER);
                    cell.sprite = sheet.Tile;
                    cell.transform.localScale = new Vector3(sheet.Data.Scale, sheet.Data.Scale, 1f);
                }
            }
            Material material = ShadowMaterial;
            for (int slot = 0; slot < sheet.Cells.Length; slot++)
            {
                if (material != null) sheet.Cells[slot].sharedMaterial = material;
                sheet.Cells[slot].enabled = slot < columnCount * rowCount;
                // Cells form a grid under Root. With 3 columns, slot 4 sits at column 1, row 1.
                // Tick moves Root to keep the grid covering the view.
                sheet.Cells[slot].transform.localPosition = new Vector3((slot % columnCount) * sheet.Size, (slot / columnCount) * sheet.Size, 0f);
            }
        }
        if (tone != null) tone.transform.localScale = new Vector3(boxWidth, boxHeight, 1f);
    }

    static Material ShadowMaterial { get { return StagedShadowMaterial != null ? StagedShadowMaterial : VfxLibrary.ShadowMaterial; } }

    /// <summary>
    /// Frames advance with time / Ms, and each slot is offset by its index so the slots do not
    /// animate in step. With Ms 100 and time 2.35, tick is 23. Slot 1 with 8 frames then shows
    /// frame 0.
    /// </summary>
    static void Drift(Kind kind, Vector2 centre, float time, float boxWidth, float boxHeight, float strength)
    {
        if (kind.Live == 0) return;
        AmbienceParticles spec = kind.Data;
        int tick = (int)(time * 1000f / kind.Def.Ms);
        int variants = kind.Def.Frames;
        int rows = kind.Def.Rows;
        for (int slot = 0; slot < kind.Live; slot++)
        {
            int shown = (tick + slot) % variants;
            if (shown != kind.Shown[slot])
            {
                kind.Shown[slot] = shown;
                // Slots are spread across the def's rows by index.
                int row = slot % rows;
                if (kind.Frames[row] != null) kind.Body[slot].sprite = kind.Frames[row][shown];
                if (kind.Glow[slot] != null && kind.LightFrames[row] != null) kind.Glow[slot].sprite = kind.LightFrames[row][shown];
                if (spec.Hop)
                {
                    // A fresh place each time round the animation.
                    int cycle = (tick + slot) / variants;
                    kind.SeedX[slot] = Ambience.Hash01(cycle, slot * 2);
                    kind.SeedY[slot] = Ambience.Hash01(cycle, slot * 2 + 1);
                }
            }
            float speed = kind.Speed[slot];
            float phase = kind.Phase[slot];
            // The sway is a sine with period SwaySeconds and amplitude SwayUnits, offset by each
            // slot's phase.
            float sway = spec.SwaySeconds > 0f ? spec.SwayUnits * Mathf.Sin((time / spec.SwaySeconds + phase) * TAU) : 0f;
            // Subtracting centre times Parallax lets the particles lag the camera. The result is
            // wrapped to the margin box around the centre.
            kind.At[slot].localPosition = new Vector3(
                centre.x + Ambience.Wrap(kind.SeedX[slot], spec.DriftX * speed * time + sway - centre.x * spec.Parallax, boxWidth),
                centre.y + Ambience.Wrap(kind.SeedY[slot], spec.DriftY * speed * time - centre.y * spec.Parallax, boxHeight),
                0f);
            // Colours are written only when the alpha changes.
            float alpha = Ambience.Fade(time, spec.FadeSeconds, phase) * strength;
            if (alpha != kind.Alpha[slot])
            {
                kind.Alpha[slot] = alpha;
                Color color = new Color(1f, 1f, 1f, alpha);
                kind.Body[slot].color = color;
                if (kind.Glow[slot] != null) kind.Glow[slot].color = color;
            }
        }
    }

    /// <summary>
    /// Each flock makes one pass at a time. While it is grounded, only the wait for the next start
    /// is tracked.
    /// </summary>
    static void Fly(Flock flock, Vector2 centre, float time, float deltaTime, float width, float height, bool mayStart)
    {
        if (flock.Frames == null) return;
        AmbienceCritters spec = flock.Data;
        if (flock.Flying == 0)
        {
            if (!mayStart) { flock.NextAt = -1f; return; } // nothing goes up while the layer is fading out
            // The first gap is shorter, between a quarter of MinGap and MinGap. Later gaps are set
            // between Min and Max when a pass ends.
            if (flock.NextAt < 0f) flock.NextAt = time + Random.Range(spec.MinGapSeconds * 0.25f, spec.MinGapSeconds);
            if (time < flock.NextAt) return;
            float sign = Random.value < 0.5f ? -1f : 1f;
            // The integer Random.Range excludes its upper bound, so between 1 and Body.Length
            // members fly.
            flock.Flying = Random.Range(1, flock.Body.Length + 1);
            flock.Velocity = new Vector2(sign * spec.Speed, Random.Range(-0.12f, 0.12f) * spec.Speed); // roughly level, not a line
            // The flock starts 0.6 units beyond the side it flies away from. When sign is 1 it
            // starts on the left and flies right.
            Vector2 start = new Vector2(centre.x - sign * (width + 0.6f), centre.y + Random.Range(-0.8f, 0.8f) * height);
            for (int slot = 0; slot < flock.Flying; slot++)
            {
                flock.At[slot].localPosition = new Vector3(start.x - sign * slot * FLOCK_BEHIND, start.y + slot * FLOCK_BESIDE, 0f);
                flock.Body[slot].flipX = sign < 0f;
                flock.Body[slot].enabled = true;
            }
            // A value of -1 makes the first step assign every member's sprite.
            flock.Shown = -1;
        }
        Vector3 moved = flock.Velocity * deltaTime;
        // Each member then offsets this shared tick by its slot, so the wingbeats are staggered.
        int tick = (int)(time * 1000f / flock.Def.Ms) % flock.Def.Frames;
        for (int slot = 0; slot < flock.Flying; slot++)
        {
            flock.At[slot].localPosition += moved;
            if (tick != flock.Shown) flock.Body[slot].sprite = flock.Frames[(tick + slot) % flock.Frames.Length];
        }
        flock.Shown = tick;
        // The last member trails the flock. Its x position and the vertical span of the flock
        // decide when the whole flock is off screen, and the allowed width grows with the flock's
        // length.
        float past = flock.At[flock.Flying - 1].localPosition.x - centre.x;
        float lo = flock.At[0].localPosition.y - centre.y;
        float hi = flock.At[flock.Flying - 1].localPosition.y - centre.y;
        if (!Ambience.FlockGone(past, Mathf.Min(lo, hi), Mathf.Max(lo, hi), width + flock.Flying * FLOCK_BEHIND, height)) return;
        for (int slot = 0; slot < flock.Flying; slot++) flock.Body[slot].enabled = false;
        flock.Flying = 0;
        flock.NextAt = time + Random.Range(spec.MinGapSeconds, spec.MaxGapSeconds);
    }

    /// <summary>
    /// Parallel arrays, one entry per slot. Only the first Live slots are drawn.
    /// </summary>
    sealed class Kind { public AmbienceParticles Data; public VfxDef Def; public Sprite[][] Frames, LightFrames; public Transform[] At; public SpriteRenderer[] Body, Glow; public float[] SeedX, SeedY, Phase, Speed, Alpha; public int[] Shown; public int Live; public bool OnGround; }
    /// <summary>
    /// The grid of cells is positioned under Root.
    /// </summary>
    sealed class Sheet { public AmbienceSheet Data; public VfxDef Def; public Transform Root; public Sprite Tile; public float Size; public SpriteRenderer[] Cells = new SpriteRenderer[0]; }
    /// <summary>
    /// Flying is the number of members in the air, and 0 means the flock is grounded. NextAt of -1
    /// means no start time has been picked yet.
    /// </summary>
    sealed class Flock { public AmbienceCritters Data; public VfxDef Def; public Sprite[] Frames; public Transform[] At; public SpriteRenderer[] Body; public Vector2 Velocity; public int Flying; public float NextAt = -1f; public int Shown = -1; }
}
