/*
 * Builds town portals from a server message and keeps one live view per accepted map in a static
 * registry. Receive wipes the old set, then creates one GameObject per known map with a tinted
 * minimap marker and a label anchor. Each view then polls the local player's distance at a fixed
 * interval and starts or stops a tinted portal effect, adding itself to the world-label list only
 * while that effect runs. Clear, OnDisable and OnDestroy undo this, so a new message fully
 * replaces the previous portals.
 */
using System.Collections.Generic;
using Cyrolin.UI.Hud;
using Mirror;
using UnityEngine;

/// <summary>Portal to a server scene, placed from the server's message with a minimap marker and an effect shown near the local player.</summary>
public sealed class TownMapPortalView : MonoBehaviour
{
    const float EFFECT_PIXEL = 0.02f;
    const float SHOW_DISTANCE = 16f;
    const float CHECK_SECONDS = .5f;
    const float LABEL_HEIGHT = 1.3f;
    const int MINIMAP_LAYER = 12;
    const int MINIMAP_ORDER = 30000;
    const float MINIMAP_SCALE = 3f;
    const string MINIMAP_SPRITE = "load-ol";
    const string FIRE_CAVE = "firecave";

    /// <summary>
    /// Five map names have a tint; TryTint gives white and false to any other name, null included.
    /// </summary>
    static readonly Color ABYSS_TINT = new Color(.75f, .43f, 1f);
    static readonly Color CEMETERY_TINT = new Color(.43f, 1f, .35f);
    static readonly Color VOLCANO_TINT = new Color(1f, .43f, .16f);
    static readonly Color HARBOUR_TINT = new Color(.32f, .78f, 1f);
    static readonly Color FIRE_CAVE_TINT = new Color(1f, .82f, .30f);
    static readonly List<TownMapPortalView> Views = new List<TownMapPortalView>(13);

    VfxHandle effect;
    SpriteRenderer marker;
    float nextCheck;

    public string Map { get; private set; }
    public Color Tint { get; private set; } = Color.white;
    public Transform LabelAnchor { get; private set; }
    /// <summary>
    /// Harbour and the fire cave use their own name keys; every other map is looked up as the map
    /// name plus "_open_world".
    /// </summary>
    public string DisplayName => NewMapsMapNames.MapName(Map == "harbour" ? "18_harbour" : Map == FIRE_CAVE ? "2_big_laby_cave" : Map + "_open_world");
    public bool EffectShown => effect.IsValid;
    public static int Count => Views.Count;
    public static IReadOnlyList<TownMapPortalView> All => Views;

    public static void Register() => NetworkClient.RegisterHandler<TownMapPortalsMessage>(Receive, true);
    public static bool TryTint(string map, out Color tint)
    {
        tint = map == "abyss" ? ABYSS_TINT : map == "cemetery" ? CEMETERY_TINT : map == "volcano" ? VOLCANO_TINT : map == "harbour" ? HARBOUR_TINT : map == FIRE_CAVE ? FIRE_CAVE_TINT : Color.white;
        return map == "abyss" || map == "cemetery" || map == "volcano" || map == "harbour" || map == FIRE_CAVE;
    }

    public static void Receive(TownMapPortalsMessage message)
    {
        // Old portals are always cleared first, so a message with missing arrays leaves no
        // portals.
        Clear();
        if (message.maps == null || message.positions == null) return;
        // The arrays are paired by index, and extra entries in the longer one are ignored: three
        // maps with two positions make at most two portals.
        int count = Mathf.Min(message.maps.Length, message.positions.Length);
        for (int i = 0; i < count; i++)
        {
            // Only the five tinted names get past this check, so the name below always has a first
            // character to upper-case.
            if (!TryTint(message.maps[i], out Color tint))
            {
                Debug.LogWarning("[WARNING][TownMapPortalView][Receive] unknown map '" + message.maps[i] + "'; portal skipped.");
                continue;
            }
            TownMapPortalView portal = new GameObject("TownPortalTo" + char.ToUpperInvariant(message.maps[i][0]) + message.maps[i].Substring(1)) { transform = { position = message.positions[i] } }.AddComponent<TownMapPortalView>();
            portal.Map = message.maps[i]; portal.Tint = tint; portal.Build(); Views.Add(portal);
        }
    }

    public static void Clear()
    {
        // A copy is iterated because DestroyImmediate runs OnDestroy at once, and that removes the
        // portal from Views while the loop is still running.
        foreach (TownMapPortalView portal in Views.ToArray())
            if (portal != null) { portal.HideEffect(); if (Application.isPlaying) Destroy(portal.gameObject); else DestroyImmediate(portal.gameObject); }
        // Deferred Destroy only removes entries at frame end, so the list is emptied here right
        // away.
        Views.Clear();
    }

    void Update()
    {
        // Unscaled time keeps the check running when the time scale is zero; each check is at
        // least CHECK_SECONDS apart.
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + CHECK_SECONDS;
        // Retries the sprite in case the resource database was not ready when Build ran.
        if (marker != null && marker.sprite == null) LoadMarkerSprite();
        // An effect the player has already ended is dropped here, so the distance test can start a
        // new one.
        if (effect.IsValid && !VfxPlayer.Instance.IsActive(effect)) HideEffect();
        Transform local = VfxPlayer.Instance.LocalPlayer;
        bool inside = local != null && Vector2.Distance(local.position, transform.position) <= SHOW_DISTANCE;
        if (inside && !effect.IsValid) ShowEffect();
        else if (!inside && effect.IsValid) HideEffect();
    }

    void OnDisable() => HideEffect();
    void OnDestroy() => Views.Remove(this);

    void Build()
    {
        GameObject labelRoot = new GameObject("Label");
        labelRoot.transform.SetParent(transform, false);
        labelRoot.transform.localPosition = new Vector3(0, LABEL_HEIGHT, 0);
        LabelAnchor = labelRoot.transform;
        GameObject icon = new GameObject("Minimap");
        icon.layer = MINIMAP_LAYER;
        icon.transform.SetParent(transform, false);
        icon.transform.localScale = new Vector3(MINIMAP_SCALE, MINIMAP_SCALE, 1);
        marker = icon.AddComponent<SpriteRenderer>();
        marker.sortingOrder = MINIMAP_ORDER;
        marker.color = Tint;
        icon.AddComponent<MinimapMarker>();
        LoadMarkerSprite();
    }

    void LoadMarkerSprite()
    {
        list_of_resourcesDB assets = list_of_resourcesDB.instance;
        if (assets != null) marker.sprite = assets.getCachedSpriteFromUi2Atlas(MINIMAP_SPRITE);
    }

    void ShowEffect()
    {
        Vector3 position = transform.position;
        VfxDef portalEffect = VfxTable.Find("portal");
        // The effect's ground centre is given in pixels; scaling by EFFECT_PIXEL turns it into
        // world units, so (50, 10) becomes (1.0, 0.2). Subtracting that places the ground centre
        // on the portal.
        Vector2 pivot = portalEffect != null ? new Vector2(portalEffect.GroundCentreX, portalEffect.GroundCentreY) * EFFECT_PIXEL : Vector2.zero;
        VfxSpot spot = new VfxSpot { Position = new Vector2(position.x, position.y) - pivot, Anchor = VfxAnchor.World, Local = true, Tint = Tint };
        effect = VfxPlayer.Instance.Play("portal", spot);
        if (effect.IsValid && LabelAnchor != null) HudWorldLabelSource.Live.Add(this);
    }

    void HideEffect()
    {
        // The label is removed even when no effect is held, so a stale label entry cannot outlive
        // the effect.
        HudWorldLabelSource.Live.Remove(this);
        if (!effect.IsValid) return;
        VfxPlayer.Instance.Stop(effect, true);
        effect = VfxHandle.None;
    }
}
