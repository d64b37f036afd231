/*
 * Spawns seasonal dressing props for the current map while Christmas mode is on, and removes them
 * otherwise. Tick runs each frame. HasProps answers from a one-map cache whether the table lists
 * the map, and only for listed maps does EventOn read the mode, re-checking at most once a second
 * unless its inputs change. When the wanted map differs from the one built, or the built root has
 * been destroyed, Show drops the old root and spawns one object per table entry for that map. Each
 * spawned object is named after its sprite, and ChristmasEasterEggs reads Shown and matches those
 * names to find pines and figures.
 */
using System;
using UnityEngine;

/// <summary>The dressing some maps get during the Christmas event.</summary>
public static class ChristmasProps
{
    /// <summary>
    /// One table row holds the scene it belongs to, the foot point, and the atlas sprite name,
    /// which also becomes the spawned object's name.
    /// </summary>
    public readonly struct Prop
    {
        /// <summary>
        /// This is compared with the map string passed to Tick.
        /// </summary>
        public readonly string Map;
        /// <summary>Where the picture's feet are, in map units.</summary>
        public readonly Vector2 Foot;
        /// <summary>The picture its art row holds, xmas_ prefix and all.</summary>
        public readonly string Sprite;

        public Prop(string map, float x, float y, string sprite)
        {
            Map = map;
            Foot = new Vector2(x, y);
            Sprite = sprite;
        }
    }

    /// <summary>Every spot dressed, map by map.</summary>
    public static readonly Prop[] All =
    {
        new Prop("18_harbour", -41.6f, -487.6f, "xmas_snowman_a"),
        new Prop("18_harbour", -38.4f, -487.6f, "xmas_xmastree_a"),
        new Prop("18_harbour", -45.6f, -486.4f, "xmas_gifts_a"),
        new Prop("21_v2_new_rynthia", 286.2f, -500.5f, "xmas_snowman_b"),
        new Prop("21_v2_new_rynthia", 292.3f, -501.0f, "xmas_xmastree_b"),
        new Prop("21_v2_new_rynthia", 293.6f, -504.0f, "xmas_lantern_a"),
        new Prop("21_v2_new_rynthia", 269.76f, -495.04f, "xmas_xmastree_b"),
        new Prop("21_v2_new_rynthia", 268.48f, -496f, "xmas_gifts_a"),
        new Prop("21_v2_new_rynthia", 269.76f, -493.12f, "xmas_snowpile_b"),
        new Prop("21_v2_new_rynthia", 271.68f, -527.68f, "xmas_lantern_a"),
        new Prop("21_v2_new_rynthia", 273.28f, -527.68f, "xmas_snowman_b"),
        new Prop("21_v2_new_rynthia", 269.44f, -527.68f, "xmas_xmastree_a"),
        new Prop("21_v2_new_rynthia", 302.08f, -489.6f, "xmas_gifts_b"),
        new Prop("21_v2_new_rynthia", 303.68f, -490.56f, "xmas_snowpile_a"),
        new Prop("21_v2_new_rynthia", 298.88f, -489.28f, "xmas_lantern_b"),
        new Prop("21_v2_new_rynthia", 302.72f, -522.56f, "xmas_snowman_a"),
        new Prop("21_v2_new_rynthia", 304.0f, -523.84f, "xmas_xmastree_b"),
        new Prop("21_v2_new_rynthia", 303.04f, -520.96f, "xmas_gifts_a"),
        new Prop("21_v2_new_rynthia", 284.8f, -544.64f, "xmas_snowpile_b"),
        new Prop("21_v2_new_rynthia", 285.44f, -542.4f, "xmas_lantern_a"),
        new Prop("21_v2_new_rynthia", 282.88f, -545.28f, "xmas_snowman_b"),
        new Prop("7_S1", 53.44f, -530.88f, "xmas_snowman_a"),
        new Prop("7_S1", 53.76f, -532.48f, "xmas_xmastree_b"),
        new Prop("7_S1", 51.84f, -531.52f, "xmas_gifts_a"),
        new Prop("7_S1", 32.64f, -553.28f, "xmas_snowpile_b"),
        new Prop("7_S1", 31.68f, -551.04f, "xmas_lantern_a"),
        new Prop("7_S1", 31.68f, -554.56f, "xmas_snowman_b"),
        new Prop("7_S1", 45.76f, -544.32f, "xmas_xmastree_a"),
        new Prop("7_S1", 43.84f, -544.64f, "xmas_gifts_b"),
        new Prop("7_S1", 44.48f, -542.72f, "xmas_snowpile_a"),
        new Prop("7_S1", 67.52f, -548.8f, "xmas_lantern_b"),
        new Prop("7_S1", 69.12f, -551.36f, "xmas_snowman_a"),
        new Prop("7_S1", 67.84f, -547.2f, "xmas_xmastree_b"),
        new Prop("7_S1", 67.52f, -562.88f, "xmas_gifts_a"),
        new Prop("7_S1", 66.56f, -561.6f, "xmas_snowpile_b"),
        new Prop("7_S1", 65.92f, -563.52f, "xmas_lantern_a"),
        new Prop("7_S1", 70.4f, -535.68f, "xmas_snowman_b"),
        new Prop("7_S1", 70.08f, -537.28f, "xmas_xmastree_a"),
        new Prop("7_S1", 71.68f, -536.64f, "xmas_gifts_b"),
        new Prop("7_S1", 96.96f, -522.88f, "xmas_snowpile_a"),
        new Prop("7_S1", 95.68f, -524.16f, "xmas_lantern_b"),
        new Prop("7_S1", 98.24f, -524.48f, "xmas_snowman_a"),
        new Prop("7_S1", 105.6f, -547.84f, "xmas_sandman_a"),
        new Prop("7_S1", 107.52f, -547.84f, "xmas_cactus_a"),
        new Prop("7_S1", 103.68f, -547.84f, "xmas_sandpile_a"),
        new Prop("7_S1", 103.36f, -553.92f, "xmas_sandman_b"),
        new Prop("7_S1", 102.4f, -555.84f, "xmas_cactus_b"),
        new Prop("7_S1", 104.32f, -556.16f, "xmas_sandpile_b"),
        new Prop("19_obs", 510.4f, -591.68f, "xmas_xmastree_a"),
        new Prop("19_obs", 508.16f, -592f, "xmas_gifts_b"),
        new Prop("19_obs", 507.52f, -590.08f, "xmas_snowpile_a"),
        new Prop("19_obs", 503.36f, -600f, "xmas_gifts_a"),
        new Prop("19_obs", 499.84f, -598.72f, "xmas_snowpile_b"),
        new Prop("19_obs", 505.6f, -600.32f, "xmas_lantern_a"),
        new Prop("8_snow_labyrinth_novendors", 412.8f, -533.76f, "xmas_lantern_b"),
        new Prop("8_snow_labyrinth_novendors", 411.52f, -532.48f, "xmas_snowman_a"),
        new Prop("8_snow_labyrinth_novendors", 409.92f, -534.08f, "xmas_xmastree_b"),
        new Prop("8_snow_labyrinth_novendors", 391.68f, -518.72f, "xmas_snowman_b"),
        new Prop("8_snow_labyrinth_novendors", 392f, -520.64f, "xmas_xmastree_a"),
        new Prop("8_snow_labyrinth_novendors", 392.32f, -517.12f, "xmas_gifts_b"),
        new Prop("volcano_open_world", 863.68f, -532.8f, "xmas_ashman_a"),
        new Prop("volcano_open_world", 865.28f, -532.48f, "xmas_lavatree_a"),
        new Prop("volcano_open_world", 863.36f, -535.68f, "xmas_coalpile_a"),
        new Prop("volcano_open_world", 863.04f, -549.44f, "xmas_ashman_b"),
        new Prop("volcano_open_world", 860.8f, -549.12f, "xmas_lavatree_b"),
        new Prop("volcano_open_world", 863.04f, -547.84f, "xmas_coalpile_b"),
        new Prop("cemetery_open_world", 992.64f, -538.56f, "xmas_boneman_a"),
        new Prop("cemetery_open_world", 991.04f, -536.64f, "xmas_tombstone_a"),
        new Prop("cemetery_open_world", 989.12f, -538.88f, "xmas_cryptlantern_a"),
        new Prop("cemetery_open_world", 973.44f, -551.04f, "xmas_boneman_b"),
        new Prop("cemetery_open_world", 977.28f, -551.68f, "xmas_tombstone_b"),
        new Prop("cemetery_open_world", 976f, -552.96f, "xmas_cryptlantern_b"),
        new Prop("abyss_open_world", 1119.04f, -542.72f, "xmas_boneman_a"),
        new Prop("abyss_open_world", 1120.64f, -542.72f, "xmas_tombstone_a"),
        new Prop("abyss_open_world", 1117.12f, -542.72f, "xmas_cryptlantern_a"),
        new Prop("abyss_open_world", 1099.2f, -558.72f, "xmas_boneman_b"),
        new Prop("abyss_open_world", 1096.96f, -557.44f, "xmas_tombstone_b"),
        new Prop("abyss_open_world", 1098.56f, -557.12f, "xmas_cryptlantern_b"),
    };

    /// <summary>
    /// Seconds between re-checks of the event state when none of its inputs change.
    /// </summary>
    private const float CLOCK_EVERY = 1f;

    /// <summary>
    /// The map whose dressing is built, or null when none is wanted.
    /// </summary>
    private static string shownMap;
    /// <summary>
    /// Together with propMapHas, this is a one-entry cache for HasProps: the last map asked and its
    /// answer.
    /// </summary>
    private static string propMap;
    private static bool propMapHas;
    private static bool eventOn;
    /// <summary>
    /// The unscaled time after which EventOn recomputes even if nothing else changed.
    /// </summary>
    private static float nextClock;
    private static GameObject root;
    /// <summary>
    /// -1 forces the first EventOn call to compute.
    /// </summary>
    private static long seenStart = -1L;
    private static long seenEnd = -1L;
    private static int seenMode = -1;

    /// <summary>The dressing on screen, null between maps.</summary>
    public static Transform Shown => root != null ? root.transform : null;

    /// <summary>True when any dressing belongs to this map at all.</summary>
    public static bool HasProps(string map)
    {
        // Repeated calls for the same map skip the table scan.
        if (map == propMap) return propMapHas;
        propMap = map;
        // A null map has no dressing; otherwise the whole table is scanned once per new map.
        propMapHas = map != null && Array.Exists(All, p => p.Map == map);
        return propMapHas;
    }

    private static bool EventOn()
    {
        long start = CodeSwitches.ChristmasStartUnix;
        long end = CodeSwitches.ChristmasEndUnix;
        float now = Time.unscaledTime;
        int mode = TownSnow.ModeVersion;
        // The cached answer stands while start, end and mode version are unchanged and the clock
        // has not run out.
        if (start == seenStart && end == seenEnd && mode == seenMode && now < nextClock)
            return eventOn;
        seenStart = start;
        seenEnd = end;
        seenMode = mode;
        long ticks = CodeSwitches.UnixNow();
        // The answer itself is only TownSnow.ChristmasMode; start and end only decide how soon to
        // look again.
        eventOn = TownSnow.ChristmasMode;
        float wait = CLOCK_EVERY; // re-checked far sooner near the window edge
        if (eventOn && start > 0 && end > ticks)
            wait = Mathf.Max(0f, Mathf.Min(CLOCK_EVERY, end - ticks - 1));
        nextClock = now + wait;
        return eventOn;
    }

    /// <summary>Once a frame from PlayerEnemyControls; cheap on every other map.</summary>
    public static void Tick(string map)
    {
        // EventOn only runs for maps listed in the table.
        string want = HasProps(map) && EventOn() ? map : null;
        // Nothing changes when the same map is still wanted and its root still exists. A root
        // destroyed elsewhere reads as null under Unity's equality and is rebuilt.
        if (want == shownMap && (want == null || root != null)) return;
        Show(want);
    }

    private static void Show(string map)
    {
        if (root != null)
        {
            // Destroying the old root also removes everything parented under it, including any
            // borrowed figure or Santa.
            if (Application.isPlaying) UnityEngine.Object.Destroy(root);
            else UnityEngine.Object.DestroyImmediate(root);
        }
        root = null;
        shownMap = map;
        if (map == null) return;
        root = new GameObject("ChristmasProps");
        list_of_resourcesDB atlases = list_of_resourcesDB.instance;
        for (int i = 0; i < All.Length; i++)
        {
            if (All[i].Map != map) continue;
            // Without the resource database, every entry is skipped with a warning.
            Sprite sprite = atlases == null ? null : atlases.getSpriteFromAllAtlas(All[i].Sprite);
            if (sprite == null)
            {
                Debug.LogWarning("[WARNING][ChristmasProps][Show] no atlas picture '"
                    + All[i].Sprite + "' for " + map);
                // A missing sprite drops only that entry; the rest still spawn.
                continue;
            }
            Spawn(root.transform, All[i], sprite);
        }
    }

    /// <summary>Plants one picture's feet on the ground.</summary>
    public static GameObject Spawn(Transform parent, Prop prop, Sprite sprite)
    {
        // ChristmasEasterEggs matches this name to find pines and figures, and reads its _b
        // suffix.
        GameObject obj = new GameObject(prop.Sprite);
        obj.transform.SetParent(parent, false);
        // The Vector2 foot becomes a world position with z 0, set after parenting.
        obj.transform.position = prop.Foot;
        // Each prop gets its own sorting group on the PlayerEnem layer, so its children sort as
        // one unit.
        UnityEngine.Rendering.SortingGroup sort = obj.AddComponent<UnityEngine.Rendering.SortingGroup>();
        sort.sortingLayerName = "PlayerEnem";
        sort.sortingOrder = 0;
        GameObject art = new GameObject("picture");
        SpriteRenderer renderer = art.AddComponent<SpriteRenderer>();
        art.transform.SetParent(obj.transform, false);
        renderer.sprite = sprite;
        // Raising the picture by minus its lowest point puts the sprite's bottom edge on the foot.
        // For example, bounds starting 0.4 below the pivot lift it by 0.4.
        art.transform.localPosition = new Vector3(0f, -sprite.bounds.min.y, 0f);
        return obj;
    }
}
