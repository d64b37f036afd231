/*
 * Keeps a client-side registry of travel and return portal visuals keyed by portal id, built from
 * network messages. Receive creates or replaces a view, ReceiveOpened plays its open sound once,
 * and Remove or expiry in Update tears it down with a close sound, while Clear drops every view
 * silently. Skin 0 views play a shared VFX effect only while near the local player; other skins
 * animate sprite frames anchored at per-frame feet points. Portals owned by the local player are
 * tinted white and others dimmed.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public sealed class PlayerPortalView : MonoBehaviour
{
    const int MAX_SKIN_FRAMES = 16;
    const float EFFECT_PIXEL = 0.02f;
    const float SHOW_DISTANCE = 16f;
    const float CHECK_SECONDS = 0.5f;

    // feet tip of each teleport frame, in pixels (y up)
    static readonly Vector2[][] SkinFeet =
    {
        null,
        new[] { new Vector2(2.5f, 23f), new Vector2(8f, 23f), new Vector2(17.5f, 23f), new Vector2(27f, 23f),
                new Vector2(32f, 23f), new Vector2(31f, 7f), new Vector2(30.5f, 0f), new Vector2(21f, 5f),
                new Vector2(21f, 10f), new Vector2(19f, 13f), new Vector2(20.5f, 16f), new Vector2(21f, 19f) },
        new[] { new Vector2(8f, 0f), new Vector2(8f, 2f), new Vector2(8f, 2f), new Vector2(8f, 0f), new Vector2(8f, 0f),
                new Vector2(8f, 2f), new Vector2(8f, 3f), new Vector2(8f, 5f), new Vector2(8f, 8f) },
    };

    public static readonly Color OtherPlayerTint = new(0.5f, 0.55f, 0.65f, 0.5f);

    public static GameObject Prefab;

    /// <summary>
    /// Static registry of live views by portal id, shared by every message handler and by
    /// OnDestroy.
    /// </summary>
    static readonly Dictionary<uint, PlayerPortalView> Views = new();

    public uint OwnerNetId { get; private set; }
    public bool IsReturn { get; private set; }
    public Transform LabelAnchor { get; private set; }

    public bool IsOwn => NetworkClient.localPlayer != null && NetworkClient.localPlayer.netId == OwnerNetId;
    public static int Count => Views.Count;

    SpriteRenderer art;
    Sprite[] frames;
    VfxHandle effect;
    bool effectClosing;
    bool playedOpenSound;
    double expiresAt;
    int skinId;
    /// <summary>
    /// Starts at -1 so the first ApplyOwnLook always applies a tint; afterwards it holds 1 for own
    /// portals and 0 otherwise.
    /// </summary>
    int ownLook = -1;
    int shownFrame = -1;
    uint portalId;
    float nextCheck;

    public const string OpenSound = "action_portal_open";
    public const string CloseSound = "action_portal_close";

    /// <summary>
    /// Plays the open sound at most once per view; unknown ids, destroyed views, or views that
    /// already played it are ignored.
    /// </summary>
    public static void ReceiveOpened(PortalTravelOpenedMessage message)
    {
        if (!Views.TryGetValue(message.portalId, out PlayerPortalView view) || view == null || view.playedOpenSound)
            return;

        view.playedOpenSound = true;
        GameAudio.Play(OpenSound, view.transform.position);
    }

    public static void Receive(PortalTravelMessage message)
    {
        // The played flag is read before the old view is removed, so a re-sent portal does not
        // replay its open sound.
        bool opened = Views.TryGetValue(message.portalId, out PlayerPortalView oldView)
            && oldView != null && oldView.playedOpenSound;

        // Replacing an existing portal passes false, so no close sound plays and its prompt is not
        // dismissed.
        RemoveView(message.portalId, false);

        GameObject target = Prefab != null ? Instantiate(Prefab) : new GameObject();
        target.name = message.isReturn ? "ReturnPortal" : "TravelPortal";
        target.transform.position = message.position;

        // The prefab may lack this component, and without a prefab the object is empty, so the
        // component is added when missing.
        PlayerPortalView view = target.GetComponent<PlayerPortalView>();
        if (view == null)
            view = target.AddComponent<PlayerPortalView>();

        view.portalId = message.portalId;
        view.playedOpenSound = opened;
        view.OwnerNetId = message.ownerNetId;
        view.IsReturn = message.isReturn;
        view.skinId = message.skinId;
        view.expiresAt = message.expiresAt;
        view.art = target.GetComponentInChildren<SpriteRenderer>();
        view.LabelAnchor = new GameObject("LabelAnchor").transform;
        view.LabelAnchor.SetParent(target.transform, false);
        view.LabelAnchor.localPosition = new Vector3(0f, 1.3f, 0f);
        Views.Add(message.portalId, view);
        view.StartArt();
        // Runs after StartArt so a freshly started effect, which begins with the other-player
        // tint, gets the correct tint.
        view.ApplyOwnLook();
    }

    public static void Remove(PortalTravelRemoveMessage message)
    {
        RemoveView(message.portalId, true);
    }

    /// <summary>
    /// Removes the registry entry before destroying, so OnDestroy's own lookup finds nothing to
    /// remove.
    /// </summary>
    static void RemoveView(uint portalId, bool closeSound)
    {
        if (closeSound)
            PlayerPortalPrompt.DismissForPortal(portalId);

        if (!Views.TryGetValue(portalId, out PlayerPortalView view))
            return;

        Views.Remove(portalId);
        if (view == null)
            return;

        if (closeSound)
            GameAudio.Play(CloseSound, view.transform.position);

        view.StopEffect(false);
        DestroyView(view.gameObject);
    }

    public static void Clear()
    {
        PlayerPortalPrompt.DismissAll();

        foreach (PlayerPortalView view in Views.Values)
        {
            if (view == null)
                continue;

            view.StopEffect(immediate: true);
            DestroyView(view.gameObject);
        }

        // Views are destroyed silently and their effects stopped immediately, with no close
        // sounds.
        Views.Clear();
    }

    static void DestroyView(GameObject target)
    {
        // Outside play mode Destroy is not allowed, so the object is destroyed immediately
        // instead.
        if (Application.isPlaying)
            Destroy(target);
        else
            DestroyImmediate(target);
    }

    void StartArt()
    {
        // skin-0 portals loop the shared portal effect instead of loading
        // the skin sprites
        if (skinId == 0)
        {
            if (art != null)
                art.enabled = false;

            PollLoopArt();
            return;
        }

        if (art == null)
        {
            GameObject artObject = new("Art");
            artObject.transform.SetParent(transform, false);
            art = artObject.AddComponent<SpriteRenderer>();
        }

        art.sortingLayerName = "AlwaysAbovePlayer";
        art.sortingOrder = -1;
        LoadSkinFrames();
    }

    void PollLoopArt()
    {
        // Throttles checks to one every CHECK_SECONDS; nextCheck starts at 0, so the first call
        // from StartArt always runs.
        if (Time.unscaledTime < nextCheck)
            return;

        nextCheck = Time.unscaledTime + CHECK_SECONDS;

        // Drops a handle the VFX player no longer reports as active, so the effect can be
        // restarted.
        if (effect.IsValid && !VfxPlayer.Instance.IsActive(effect))
            effect = VfxHandle.None;

        Transform player = VfxPlayer.Instance.LocalPlayer;
        // With no local player the effect always shows; otherwise only within SHOW_DISTANCE units,
        // and it is stopped when the player moves farther away.
        bool shouldShow = player == null || Vector2.Distance(player.position, transform.position) <= SHOW_DISTANCE;

        if (!effect.IsValid)
        {
            if (shouldShow)
                PlayLoopArt();

            return;
        }

        if (shouldShow)
            return;

        VfxPlayer.Instance.Stop(effect, true);
        effect = VfxHandle.None;
    }

    void PlayLoopArt()
    {
        Vector3 p = transform.position;
        VfxDef def = VfxTable.Find("portal");
        // Shifts the effect so its ground centre lands on the portal; for example a ground centre
        // of (40, 10) pixels gives an offset of (0.8, 0.2) units.
        Vector2 ground = def != null
            ? new Vector2(def.GroundCentreX, def.GroundCentreY) * EFFECT_PIXEL
            : Vector2.zero;

        VfxSpot spot = new()
        {
            Position = new Vector2(p.x, p.y) - ground,
            Anchor = VfxAnchor.World,
        };
        effect = VfxPlayer.Instance.Play("portal", in spot, -1f);

        if (effect.IsValid)
            VfxPlayer.Instance.SetTint(effect, LookTint);
    }

    Color LookTint => ownLook == 1 ? Color.white : OtherPlayerTint;

    void StopEffect(bool immediate)
    {
        if (!effect.IsValid)
            return;

        // Marks the stop so OnDestroy does not stop the same effect a second time.
        effectClosing = true;
        VfxPlayer.Instance.Stop(effect, immediate);
    }

    void LoadSkinFrames()
    {
        list_of_resourcesDB db = list_of_resourcesDB.instance;
        if (db == null)
            return;

        List<Sprite> loaded = new(MAX_SKIN_FRAMES);
        // Loads Teleport{skin}_{i} sprites in order and stops at the first missing index, so a gap
        // cuts the animation short.
        for (int i = 0; i < MAX_SKIN_FRAMES; i++)
        {
            Sprite sprite = db.getSpriteFromAllAtlas("Teleport" + skinId + "_" + i);
            if (sprite == null)
                break;

            loaded.Add(sprite);
        }

        frames = loaded.Count > 0 ? loaded.ToArray() : null;
        shownFrame = -1;
        if (frames != null)
            ShowSkinFrame(0);
    }

    // re-anchor at the animation's feet tip (where the player stands)
    void ShowSkinFrame(int index)
    {
        Sprite sprite = frames[index];
        shownFrame = index;
        art.sprite = sprite;
        if (skinId > 0 && skinId < SkinFeet.Length && index < SkinFeet[skinId].Length)
        {
            Vector2 tip = SkinFeet[skinId][index];
            // The x divisor is 48 for skin 1 and SHOW_DISTANCE for other skins. Skin 1 frame 0
            // with tip (2.5, 23), a 48x48 rect, pivot (24, 0) and 100 pixels per unit gives (21.5,
            // -23) / 100 = (0.215, -0.23), putting the tip on the view's origin.
            Vector2 normalized = new(tip.x / (skinId == 1 ? 48f : SHOW_DISTANCE), tip.y / 48f);
            art.transform.localPosition = (sprite.pivot - Vector2.Scale(normalized, sprite.rect.size))
                / sprite.pixelsPerUnit;
        }
    }

    void Update()
    {
        // Expiry is checked only while the client is active and goes through Remove, so the close
        // sound plays and the prompt is dismissed.
        if (NetworkClient.active && NetworkTime.time >= expiresAt)
        {
            Remove(new PortalTravelRemoveMessage { portalId = portalId });
            return;
        }

        ApplyOwnLook();

        if (skinId == 0)
        {
            PollLoopArt();
            return;
        }

        // Retries loading every frame until the resource database yields at least one sprite.
        if (frames == null)
            LoadSkinFrames();

        if (frames != null && frames.Length > 0)
            AdvanceSkinFrame(Time.unscaledTime);
    }

    void AdvanceSkinFrame(float now)
    {
        // Runs at 8 frames per second on unscaled time; at 2.3 s with 12 frames, floor(18.4) = 18
        // and 18 % 12 gives frame 6.
        int index = Mathf.FloorToInt(now * 8f) % frames.Length;
        if (index != shownFrame)
            ShowSkinFrame(index);
    }

    void ApplyOwnLook()
    {
        int owner = IsOwn ? 1 : 0;
        if (owner == ownLook)
            return;

        ownLook = owner;
        Color tint = LookTint;
        if (effect.IsValid)
            VfxPlayer.Instance.SetTint(effect, tint);

        if (art != null)
            art.color = tint;
    }

    void OnDestroy()
    {
        // Removes the entry only if it is still this instance, since Receive may already have
        // registered a replacement under the same id.
        if (Views.TryGetValue(portalId, out PlayerPortalView view) && view == this)
            Views.Remove(portalId);

        if (effect.IsValid && !effectClosing)
            VfxPlayer.Instance.Stop(effect, true);
    }
}
