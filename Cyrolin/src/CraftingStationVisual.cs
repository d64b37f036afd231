using System.Collections.Generic;
using Assets.SimpleLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.U2D;

/// <summary>
/// Animated sheet over a placed crafting-station NPC: an idle loop, and a work loop while any hero
/// works there. The station's name label is localized and kept above the sprite.
/// </summary>
public sealed class CraftingStationVisual : MonoBehaviour
{
    /// <summary>
    /// Art pixels per world unit; every post and strike offset below is in sprite pixels and goes
    /// through Art.
    /// </summary>
    private const float PPU = 50f;
    private const float IDLE_FPS = 6f;  // 4 frames: one shimmer per ~0.7s
    private const float WORK_FPS = 10f; // 6 frames per strike

    public CraftingStations.Station Kind { get; private set; }

    /// <summary>
    /// Index i of ForgeSpots pairs with index i of ForgeStrikes, so both arrays must keep the same
    /// length and order.
    /// </summary>
    private static readonly Vector2[] ForgeSpots = {
        new Vector2(31f, 11f), new Vector2(-11f, -2f), new Vector2(-31f, 4f),
        new Vector2(9f, -4f), new Vector2(-24f, -24f), new Vector2(24f, -24f),
    };

    // the forge point struck from each of the work posts above
    private static readonly Vector2[] ForgeStrikes = {
        new Vector2(20f, 17f), new Vector2(0f, 4f), new Vector2(-20f, 10f),
        new Vector2(-2f, 2f), new Vector2(-13f, -18f), new Vector2(13f, -18f),
    };
    /// <summary>
    /// Every station other than the forge uses these posts.
    /// </summary>
    private static readonly Vector2[] TableSpots =
    {
        new Vector2(32f, 0f),   new Vector2(-32f, 0f),
        new Vector2(12f, -24f), new Vector2(-12f, -24f),
    };

    /// <summary>
    /// Set, so the same hero working twice counts once; the station shows its work loop while this
    /// is non-empty.
    /// </summary>
    private readonly HashSet<PlayerGeneral> workers = new HashSet<PlayerGeneral>();
    private int shownFrame = -1;

    public bool InUse => workers.Count > 0;

    // sprite pixels -> art units, free of transform scale or spriteScale
    private static Vector2 Art(Vector2 px)
    {
        // For example, the post (31, 11) px becomes (0.62, 0.22) world units from the station's
        // position.
        return px / PPU;
    }

    // the point struck from the station's first work post
    public UnityEngine.Vector2 StrikePoint => StrikePointFor((Vector2)transform.position + Art(Spots[0]));

    public UnityEngine.Vector2 StrikePointFor(Vector2 foot)
    {
        // Only the forge aims per post; the alchemy table strikes (13, 17) px and every other kind
        // strikes (0, 14) px, wherever the hero stands.
        if (Kind != CraftingStations.Station.Forge)
        {
            return (UnityEngine.Vector2)transform.position + Art(Kind == CraftingStations.Station.AlchemyTable
                ? new UnityEngine.Vector2(13f, 17f) : new UnityEngine.Vector2(0f, 14f));
        }
        // Nearest forge post to the foot. The comparison is strict, so on a tie the lower index
        // keeps the post.
        var n = 0;
        for (var i = 1; i < ForgeSpots.Length; i++)
            if (Vector2.Distance(foot, (UnityEngine.Vector2)transform.position + Art(ForgeSpots[i]))
                < Vector2.Distance(foot, (UnityEngine.Vector2)transform.position + Art(ForgeSpots[n])))
                n = i;
        // The nearest post's index picks the matching strike point.
        return (UnityEngine.Vector2)transform.position + Art(ForgeStrikes[n]);
    }

    private UnityEngine.Vector2[] Spots => Kind == CraftingStations.Station.Forge
        ? ForgeSpots : TableSpots;

    // The hero's own position if already standing at a post, else the first post no other player
    // stands at; the first post when all are taken.
    public UnityEngine.Vector2 FreeSpot(UnityEngine.Transform self)
    {
        var spots = Spots;
        // A hero already within SPOT_TAKEN of any post keeps their place rather than being moved
        // to another post.
        foreach (var spot in spots)
            if (Vector2.Distance(self.position, (UnityEngine.Vector2)transform.position + Art(spot)) < SPOT_TAKEN)
                return self.position;
        // Scans every PlayerGeneral in the scene on each call.
        var players = FindObjectsByType<PlayerGeneral>(FindObjectsSortMode.None);
        foreach (var spot in spots)
        {
            UnityEngine.Vector2 world = (UnityEngine.Vector2)transform.position + Art(spot);
            var taken = false;
            foreach (var w in players)
                if (w != null && w.transform != self && Vector2.Distance(w.transform.position, world) < SPOT_TAKEN)
                { taken = true; break; }
            if (!taken)
                return world;
        }
        // Every post is taken, so the hero shares the first one.
        return (UnityEngine.Vector2)transform.position + Art(spots[0]);
    }

    /// <summary>
    /// 0.16 world units is 8 art pixels at PPU 50.
    /// </summary>
    private const float SPOT_TAKEN = 0.16f;

    private const float LABEL_GAP = 0.08f; // a few px between the sprite's head and the name
    /// <summary>
    /// High order on the above-player layer, so the name draws over what shares that layer.
    /// </summary>
    private const int LABEL_ORDER = 32710;

    // the forge's name rides a little lower than the other stations'
    private const float FORGE_LABEL_SINK = 0.12f;

    private SpriteRenderer picture;
    private TextMeshPro label;
    private Sprite[] idle, work;
    /// <summary>
    /// A station found in this scene gives no map, and TownSheet then searches every town.
    /// </summary>
    private const string BootstrapScene = "0_mainScene";
    private Sprite[] shownLoop;

    public static SpriteAtlas Atlas { get; private set; }

    public static string Key(CraftingStations.Station station)
    {
        switch (station)
        {
            case CraftingStations.Station.Forge:
                return "forge";
            case CraftingStations.Station.AlchemyTable:
                return "alchemy";
            case CraftingStations.Station.Loom:
                return "loom";
            case CraftingStations.Station.CookingFire:
                return "cooking";
            default:
                // None or an unknown kind has no key; Name then falls back to "Forge" for its
                // english text.
                return null;
        }
    }

    public static ProfessionSkill Skill(CraftingStations.Station station)
    {
        switch (station)
        {
            case CraftingStations.Station.AlchemyTable:
                return ProfessionSkill.Alchemy;
            case CraftingStations.Station.Loom:
                return ProfessionSkill.Tailoring;
            case CraftingStations.Station.CookingFire:
                return ProfessionSkill.Cooking;
            default:
                // None also maps to Smithing, so Skill and ForSkill are not inverses for None.
                return ProfessionSkill.Smithing;
        }
    }

    // the station a profession crafts at
    public static CraftingStations.Station ForSkill(ProfessionSkill skill)
    {
        switch (skill)
        {
            case ProfessionSkill.Smithing:
                return CraftingStations.Station.Forge;
            case ProfessionSkill.Alchemy:
                return CraftingStations.Station.AlchemyTable;
            case ProfessionSkill.Tailoring:
                return CraftingStations.Station.Loom;
            case ProfessionSkill.Cooking:
                return CraftingStations.Station.CookingFire;
            default:
                return CraftingStations.Station.None;
        }
    }

    public static CraftingStations.Station FromNpcType(string npcType)
    {
        // Walks the enum values from Forge to CookingFire in order, so a kind outside that range
        // is never matched.
        for (var station = CraftingStations.Station.Forge; station <= CraftingStations.Station.CookingFire; station++)
            if (CraftingStations.NpcType(station) == npcType)
                return station;
        return CraftingStations.Station.None;
    }

    // Names resolve through the localization dictionaries, with the english name as fallback.
    public static string Name(CraftingStations.Station station)
    {
        var key = "ui.station.name." + Key(station);
        var fallback = station == CraftingStations.Station.AlchemyTable ? "Alchemy Table"
                     : station == CraftingStations.Station.Loom ? "Loom"
                     : station == CraftingStations.Station.CookingFire ? "Cooking Fire" : "Forge";
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    // The sheet variant of the town a point lies in: snow in Rynthia, desert on the ruins map,
    // the default elsewhere. A known map restricts the lookup to that map's town areas.
    public static string TownSheet(Vector2 at, string map = null)
    {
        // An empty or bootstrap map searches all towns. The first town whose outline holds the
        // point decides.
        var mapped = !string.IsNullOrEmpty(map) && map != BootstrapScene;
        foreach (var town in TownSafeAreas.ALL)
            if ((!mapped || map == town.Map) && TownSafeAreas.Inside(TownSafeAreas.Outline(town), at))
                return town.Map == "21_v2_new_rynthia" ? "_snow" : town.Map == "7_S1" ? "_desert" : "";
        return "";
    }

    // The map a placed station stands on: its own loaded scene, else the player's current scene
    // when that one is loaded.
    private static string MapOf(GameObject station)
    {
        var scene = station.scene;
        // Objects moved to DontDestroyOnLoad or left in the bootstrap scene don't name their map,
        // so they fall back to the player's scene.
        if (scene.IsValid() && scene.isLoaded
            && scene.name != BootstrapScene && scene.name != "DontDestroyOnLoad")
            return scene.name;

        var active = ObjectHelper.Current?.PlayerGeneral?.PlayerGuild?.player_location_scene_name;
        // Null when any link is missing or the scene isn't loaded, which widens TownSheet to every
        // town.
        return !string.IsNullOrEmpty(active) && SceneManager.GetSceneByName(active).isLoaded ? active : null;
    }

    public static bool Attach(NPCdetails npc, SpriteAtlas atlas)
    {
        var kind = FromNpcType(npc.NPC_type);
        var key = Key(kind);
        var town = TownSheet(npc.transform.position, MapOf(npc.gameObject));
        // Four idle and six work frames. If either sheet is missing, Attach returns false before
        // touching the NPC, so the NPC keeps its own body.
        var idle = list_of_resourcesDB.GetGatheringNodeFrames(atlas, "station_" + key + town, "idle", 4);
        var work = list_of_resourcesDB.GetGatheringNodeFrames(atlas, "station_" + key + town, "work", 6);
        if (idle == null || work == null) return false;

        // Set only after a successful attach.
        Atlas = atlas;
        var visual = npc.gameObject.AddComponent<CraftingStationVisual>();
        visual.Kind = kind;
        visual.idle = idle;
        visual.work = work;

        // the placeholder body and its idle sheet stay hidden; the new one plays in its place
        if (npc.Animator != null)
            npc.Animator.enabled = false;
        if (npc.Sprite != null)
            npc.Sprite.enabled = false;

        // Created before the label is placed, because the label reads this sprite's bounds.
        visual.picture = visual.Part("station", idle[0], 0);

        // the station's footprint collider
        if (npc.TryGetComponent(out BoxCollider2D body))
        {
            // 0.8 high with a 0.4 offset, so the box spans from the pivot up to 0.8 units.
            body.size = new Vector2(0.9f, 0.8f);
            body.offset = new Vector2(0f, 0.4f);
        }

        // The NPC's name text shows the localized station name, set directly on the text object.
        if (npc.npcname != null)
        {
            var text = npc.npcname;
            visual.label = text;
            // AddComponent already ran OnEnable while label and Kind were unset, so that refresh
            // did nothing. The first text has to be set here.
            text.text = Name(kind);
            text.color = Color.white;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.outlineWidth = 0.609f;
            text.outlineColor = Color.black;

            // carry the text to the layer above the players
            var renderer = text.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderer.sortingLayerName = "AlwaysAbovePlayer";
                renderer.sortingOrder = LABEL_ORDER;
            }

            // place the label just above the sprite's head, a little lower for the forge
            var head = visual.picture.bounds.max.y - (kind == CraftingStations.Station.Forge
                ? FORGE_LABEL_SINK : 0f);
            // For example, a forge whose sprite top is at y = 2.0 gets its name at 2.0 - 0.12 +
            // 0.08 = 1.96.
            text.transform.position = new Vector3(text.transform.position.x, head + LABEL_GAP, 0f);
        }

        if (npc.type != null)
            npc.type.gameObject.SetActive(false);
        return true;
    }

    private SpriteRenderer Part(string name, Sprite sprite, int order)
    {
        var renderer = new GameObject(name).AddComponent<SpriteRenderer>();
        renderer.transform.SetParent(transform, false);
        renderer.sprite = sprite;
        renderer.sortingLayerName = "PlayerEnem";
        renderer.sortingOrder = order;
        renderer.spriteSortPoint = SpriteSortPoint.Pivot;
        // A null sprite leaves the renderer off.
        renderer.enabled = sprite != null;
        return renderer;
    }

    private void OnEnable()
    {
        // The guard keeps a re-enabled station listed once.
        if (!All.Contains(this)) All.Add(this);
        // Removing first keeps a single handler across repeated enables.
        LocalizationManager.LocalizationChanged -= RefreshLabel;
        LocalizationManager.LocalizationChanged += RefreshLabel;
        RefreshLabel();
    }

    private void OnDisable()
    {
        LocalizationManager.LocalizationChanged -= RefreshLabel;
        All.Remove(this);
        // A disabled station forgets its workers and starts idle when enabled again.
        workers.Clear();
    }

    private void RefreshLabel()
    {
        if (label != null && Kind != CraftingStations.Station.None)
            label.text = Name(Kind);
    }

    private void Update()
    {
        // Unity's null check drops destroyed heroes before the work loop is chosen.
        if (workers.Count > 0)
            workers.RemoveWhere(w => w == null);

        if (picture == null) return;

        var striking = workers.Count > 0;
        var loop = striking ? work : idle;
        var frame = FrameAt(loop, Time.time, striking ? WORK_FPS : IDLE_FPS);
        // Nothing is assigned while off-screen; the first visible frame then catches up to the
        // current frame.
        if (!MustStore(loop, frame, shownLoop, shownFrame, picture.isVisible)) return;
        shownLoop = loop;
        shownFrame = frame;
        picture.sprite = loop[frame];
    }

    // the frame the loop is on: -1 for a missing or empty loop
    public static int FrameAt(Sprite[] loop, float time, float fps)
    {
        // For example, 2.5 s at 10 fps gives frame 25 % 6 = 1 of the work loop.
        return loop == null || loop.Length == 0 ? -1 : (int)(time * fps) % loop.Length;
    }

    // whether the sprite must be reassigned: only while visible, and only when the loop or frame changed
    public static bool MustStore(Sprite[] loop, int frame, Sprite[] shownLoop, int shownFrame, bool visible)
    {
        return visible && loop != null && frame >= 0 && (loop != shownLoop || frame != shownFrame);
    }

    public void SetWorking(PlayerGeneral hero, bool working)
    {
        if (hero == null) return;
        if (working) workers.Add(hero);
        else workers.Remove(hero);
    }

    public static readonly List<CraftingStationVisual> All = new List<CraftingStationVisual>();

    // the nearest station of a kind (any kind for None) within range of a point
    public static CraftingStationVisual Nearest(CraftingStations.Station kind, Vector2 at, float range)
    {
        CraftingStationVisual nearest = null;
        // The search starts at range, and <= lets a station exactly at range count; on equal
        // distances the later station in All wins.
        var best = range;
        foreach (var station in All)
        {
            if (station == null) continue;
            if (kind != CraftingStations.Station.None && station.Kind != kind) continue;
            var distance = Vector2.Distance(station.transform.position, at);
            if (distance <= best)
            {
                nearest = station;
                best = distance;
            }
        }
        return nearest;
    }

    // The station whose crafting panel the player has open.
    public static CraftingStationVisual Open { get; set; }
}
