using Assets.SimpleLocalization;
using Mirror;
using TMPro;
using UnityEngine;

/// <summary>
/// Network component that syncs fishing spot data between server and clients.
/// Server handles fishing logic, clients display visual state.
/// </summary>
public class FishingSpot : NetworkBehaviour, ISlowTickable
{
    /// <summary>
    /// The hook keeps the plate and water effect in step whenever the server changes the count.
    /// </summary>
    [SyncVar(hook = nameof(OnFishCountChanged))]
    public int fishCount = 0;

    [SyncVar]
    public int maxFishCount = 100;

    [SyncVar]
    public string biome = "River";

    [SyncVar]
    public string displayName = "";

    [SyncVar]
    public string biomeIcon = "fish_icon";

    /// <summary>World position of the spot at spawn. Synced so clients place the spot at the
    /// correct position when it starts on the client.</summary>
    [SyncVar]
    public Vector3 syncedPosition;

    TextMeshPro plateName;
    SpriteRenderer[] plateBar;
    float plateTextHeight;

    /// <summary>
    /// -1 makes the next ShowPlate place the bar whatever fill it computes.
    /// </summary>
    int plateLit = -1;

    const float SPOT_EFFECT_RANGE = 16f;

    Transform localPlayerTransform;
    bool isRegisteredWithTickManager;
    VfxHandle _spotEffect;

    #region Server/Client Setup

    void OnEnable()
    {
        // Re-enabling restarts the effect that OnDisable stopped; the guards skip this before the
        // object is spawned on a client.
        if (NetworkClient.active && netIdentity != null && isClient)
            UpdateSpotEffect();
    }

    void OnDisable()
    {
        StopSpotEffect();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        // Set before the plate and effect so the range check and effect position use the synced
        // spot.
        transform.position = syncedPosition;
        ShowPlate();
        LocalizationManager.LocalizationChanged += ShowPlate;
        UpdateSpotEffect();
        // Guards against registering twice if OnStartClient runs again on the same object.
        if (!isRegisteredWithTickManager)
        {
            TickManager.Instance.RegisterSlowTickable(this);
            isRegisteredWithTickManager = true;
        }
    }

    public override void OnStopClient()
    {
        LocalizationManager.LocalizationChanged -= ShowPlate;
        StopSpotEffect();
        base.OnStopClient();
    }

    void OnDestroy()
    {
        StopSpotEffect();
        LocalizationManager.LocalizationChanged -= ShowPlate;
        if (isRegisteredWithTickManager)
        {
            // The tick manager may already be gone during teardown, so a null instance is skipped.
            TickManager.Instance?.UnregisterSlowTickable(this);
            isRegisteredWithTickManager = false;
        }
    }

    public void OnSlowTick(float deltaTime)
    {
        if (isClient)
            UpdateSpotEffect();
    }

    Transform LocalPlayerTransform()
    {
        if (localPlayerTransform == null)
        {
            var lp = NetworkClient.localPlayer;
            if (lp != null)
                localPlayerTransform = lp.transform;
        }
        return localPlayerTransform;
    }

    bool IsLocalHeroInRange(float range)
    {
        var t = LocalPlayerTransform();
        // Only x and y count: (0,0,0) to (12,9,50) is 15, inside a range of 16.
        return t != null && Vector2.Distance(transform.position, t.position) <= range;
    }

    /// <summary>
    /// Set the plate text and bar fill. Each is only updated when it actually has to change.
    /// </summary>
    void ShowPlate()
    {
        // The plate is built once, on first show, and reused.
        if (plateName == null)
        {
            plateName = GatheringFeel.MakeSpotName(transform);
            plateBar = GatheringFeel.MakeSpotBar(transform);
        }

        var text = FishingLocalization.SpotName(displayName, biome);
        if (plateName.text != text)
        {
            plateName.text = text;
            // The height is measured only when the text changes, not on every count update.
            plateTextHeight = plateName.GetPreferredValues(text).y;
            plateLit = -1;     // a new name means a new wrap, so the bar has to be moved along
        }

        // The bar is moved only when its lit pixel count changes, not on every fish.
        var lit = GatheringFeel.SpotBarPixels(FishPercentage);
        if (lit == plateLit)
            return;

        GatheringFeel.PlaceSpotBar(plateBar, plateTextHeight, lit);
        plateLit = lit;
    }

    void OnFishCountChanged(int oldCount, int newCount)
    {
        // Count updates before the plate exists leave building it to OnStartClient.
        if (plateName != null)
            ShowPlate();
        UpdateSpotEffect();
    }

    /// <summary>
    /// Start or stop the looping water-spot aura while the spot has fish and the
    /// local player is in range.
    /// </summary>
    void UpdateSpotEffect()
    {
        // A disabled spot never starts the effect; OnEnable checks again.
        if (!isActiveAndEnabled)
            return;

        var want = fishCount > 0 &&
                   IsLocalHeroInRange(SPOT_EFFECT_RANGE);

        // A valid handle means the effect is playing, so only changes of state call Play or Stop.
        if (want == _spotEffect.IsValid)
            return;

        if (want)
        {
            var spot = new VfxSpot { Position = transform.position, Anchor = VfxAnchor.World };
            _spotEffect = VfxPlayer.Instance.Play("fi_spot", spot, -1f);
        }
        else
        {
            VfxPlayer.Instance.Stop(_spotEffect, false);
            _spotEffect = VfxHandle.None;
        }
    }

    void StopSpotEffect()
    {
        if (!_spotEffect.IsValid)
            return;

        VfxPlayer.Instance.Stop(_spotEffect, true);
        _spotEffect = VfxHandle.None;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Check if spot has fish remaining
    /// </summary>
    public bool HasFish => fishCount > 0;

    /// <summary>
    /// Get the percentage of fish remaining (0-1)
    /// </summary>
    public float FishPercentage => maxFishCount > 0 ? (float)fishCount / maxFishCount : 0f;

    /// <summary>
    /// Get the network ID of this spot (for easy access when setting selection)
    /// </summary>
    public uint NetId => netId;

    #endregion
}
