/*
 * Runs a fishing minigame in a UI Toolkit overlay. It moves through the Idle, Casting, Waiting,
 * Reeling and Result phases, and SetPhase switches between them by giving one state container the
 * "active" class and then running that phase's setup. Update does the per-frame work: the swinging
 * power bar while casting, the hook window after a bite, and the tap physics, fish movement,
 * progress and treasure while reeling. An optional AFK mode casts, hooks, taps and continues on
 * its own. When a player, a real hook and a fishing spot are present, the server owns the session:
 * a start command goes out, StartMinigameWithServerFish supplies the fish, and the outcome comes
 * back through ShowServerResult, HandleServerError or HandleServerCancellation. A 30-second reply
 * deadline and a discard flag make late replies be ignored, and a catch is held back until the
 * server's minimum cast time has passed.
 */
using Assets.SimpleLocalization;
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

/// <summary>
/// Fishing minigame controller for Stardew Valley-style mobile fishing mechanics.
/// </summary>
public class FishingMinigameController : MonoBehaviour
{
    /// <summary>
    /// Created in InitializeUI with RefreshFishingChrome as its refresh callback; every text set in
    /// this class goes through its Bind calls, so labels re-resolve when the language changes. It
    /// is disposed before being re-created and again in OnDestroy.
    /// </summary>
    Assets.SimpleLocalization.LocalizedVisualTree _localization;

    // ==================== INSPECTOR SETTINGS ====================
    
    [Header("UI Document")]
    [Tooltip("Reference to the UIDocument component")]
    [SerializeField] private UIDocument uiDocument;
    
    /// <summary>
    /// Cloned into the document root by InitializeUI; if it or the UIDocument is missing, Awake
    /// skips all UI setup.
    /// </summary>
    [Header("UXML Asset")]
    [Tooltip("The UXML visual tree asset for the fishing minigame")]
    [SerializeField] private VisualTreeAsset fishingAsset;
    
    /// <summary>
    /// The charge speed is used both for filling and for draining the bar, so at 1.2 one sweep from
    /// 0 to 1 takes about 0.83 seconds.
    /// </summary>
    [Header("Phase 1: Power Casting (Stardew Style)")]
    [Tooltip("How fast the power bar charges (0-1 per second)")]
    [SerializeField] private float powerChargeSpeed = 1.2f;
    /// <summary>
    /// This only sets the floor of the downward swing in UpdateCastingPhase. The first upward sweep
    /// starts at 0, so releasing early can give a cast distance below this value.
    /// </summary>
    [Tooltip("Minimum cast distance (0-1, affects fish difficulty)")]
    [SerializeField] private float minCastDistance = 0.1f;
    /// <summary>
    /// For local fish, fishDifficulty = 1 + castDistance × this value; a cast of 0.5 gives 1.25,
    /// which scales fish speed and sinking speed.
    /// </summary>
    [Tooltip("Fish difficulty increase per cast distance (multiplier)")]
    [SerializeField] private float difficultyPerDistance = 0.5f;
    /// <summary>
    /// The catch bar is multiplied by Lerp(this, 1, castDistance): 1.5 at distance 0, 1.25 at 0.5
    /// and 1 at a full cast.
    /// </summary>
    [Tooltip("Catch bar size bonus for short casts (multiplier)")]
    [SerializeField] private float shortCastBarBonus = 1.5f;

    [Header("Phase 2: Hook Tuning")]
    [Tooltip("Minimum wait time before bite (seconds)")]
    [SerializeField] private float minBiteWait = 1.5f;
    /// <summary>
    /// WaitForBite lerps from maxBiteWait at distance 0 to minBiteWait at distance 1, then
    /// randomises by ±30%. A 0.5 cast gives a base of 2.75 s and an actual wait between 1.925 and
    /// 3.575 s.
    /// </summary>
    [Tooltip("Maximum wait time before bite (seconds)")]
    [SerializeField] private float maxBiteWait = 4f;
    /// <summary>
    /// Loaded into biteWindowTimer when the bite shows. UpdateBiteWindow counts it down, and
    /// reaching zero without a tap calls OnFailedHook.
    /// </summary>
    [Tooltip("Time window to tap after bite (seconds)")]
    [SerializeField] private float hookWindowSeconds = 0.8f;
    
    /// <summary>
    /// Vertical positions count up from the bottom of the water column because they are written to
    /// style.bottom. Gravity therefore lowers the velocity and taps raise it.
    /// </summary>
    [Header("Phase 3: Mobile Tap Physics")]
    [Tooltip("Gravity - how fast bar falls (pixels/sec^2)")]
    [SerializeField] private float gravity = 400f;
    /// <summary>
    /// With the defaults, one tap takes a resting bar to +450 px/s. Gravity alone takes 1.125 s to
    /// cancel that.
    /// </summary>
    [Tooltip("Upward impulse per tap (pixels/sec added to velocity)")]
    [SerializeField] private float tapImpulse = 450f;
    [Tooltip("Maximum falling velocity")]
    [SerializeField] private float maxFallVelocity = 300f;
    [Tooltip("Maximum rising velocity")]
    [SerializeField] private float maxRiseVelocity = 600f;
    /// <summary>
    /// On reaching either end, the velocity is reflected and scaled. A bar hitting the bottom at
    /// −300 px/s leaves it at +90 px/s.
    /// </summary>
    [Tooltip("Bounce dampening when hitting bounds (0-1)")]
    [Range(0f, 1f)]
    [SerializeField] private float bounceDampening = 0.3f;
    /// <summary>
    /// Shared by real taps and SimulateAFKTap through lastTapTime, so AFK tapping obeys the same
    /// spacing.
    /// </summary>
    [Tooltip("Minimum time between taps to prevent spam (seconds)")]
    [SerializeField] private float tapCooldown = 0.08f;
    [Tooltip("Base height of the catch bar in pixels (for beginners)")]
    [SerializeField] private float baseCatchBarHeight = 80f;
    [Tooltip("Maximum catch bar height at max fishing skill")]
    [SerializeField] private float maxCatchBarHeight = 140f;
    
    /// <summary>
    /// Multiplied by fishDifficulty and serverSpeedMultiplier and capped at 400 px/s in
    /// UpdateFishBehavior; for example 120 × 1.25 × 1 = 150.
    /// </summary>
    [Header("Phase 3: Fish Behavior Types")]
    [Tooltip("Base speed of fish movement (pixels/sec)")]
    [SerializeField] private float baseFishSpeed = 120f;
    /// <summary>
    /// A fish at the 150 px/s example darts at 270 px/s.
    /// </summary>
    [Tooltip("Speed multiplier for Dart fish type")]
    [SerializeField] private float dartSpeedMultiplier = 1.8f;
    /// <summary>
    /// Randomised by 0.9–1.3× per dart; the pause below is randomised by 0.9–1.1×, giving 1.08–1.32
    /// s with the default.
    /// </summary>
    [Tooltip("How long Dart fish darts before pausing (seconds)")]
    [SerializeField] private float dartDuration = 0.5f;
    [Tooltip("How long Dart fish pauses between darts (seconds)")]
    [SerializeField] private float dartPauseDuration = 1.2f;
    /// <summary>
    /// Speed in the fish's favoured direction, multiplied by fishDifficulty: downward for Sinker
    /// and upward for Floater. The other direction uses half the general speed.
    /// </summary>
    [Tooltip("Sinker fish sink speed (pixels/sec)")]
    [SerializeField] private float sinkerSpeed = 80f;
    
    /// <summary>
    /// Both rates act on progress as a 0–1 fraction per second. At 0.2, a fish kept in the bar from
    /// the starting 0.15 reaches 1 in 4.25 s; at 0.12, a full bar drains in about 8.3 s.
    /// </summary>
    [Header("Phase 3: Progress")]
    [Tooltip("Progress gain rate when fish is in catch bar (% per second)")]
    [SerializeField] private float progressGainRate = 0.2f;
    [Tooltip("Progress decay rate when fish is outside catch bar (% per second)")]
    [SerializeField] private float progressDecayRate = 0.12f;
    
    /// <summary>
    /// This chance only decides treasure for locally generated fish; server fish take
    /// treasureSpawned from the minigame data.
    /// </summary>
    [Header("Phase 3: Treasure System")]
    [Tooltip("Chance to spawn treasure (0-1)")]
    [Range(0f, 1f)]
    [SerializeField] private float treasureSpawnChance = 0.25f;
    /// <summary>
    /// The treasure travels at this speed and turns around at the bottom and at 40 px below the
    /// column top.
    /// </summary>
    [Tooltip("Treasure movement speed (pixels/sec)")]
    [SerializeField] private float treasureSpeed = 60f;
    /// <summary>
    /// treasureProgress rises 0.25 per second while the treasure centre is inside the bar and falls
    /// 0.1 per second outside it, so 0.8 needs at least 3.2 s of overlap.
    /// </summary>
    [Tooltip("Progress needed on treasure to catch it (0-1)")]
    [SerializeField] private float treasureCatchThreshold = 0.8f;
    /// <summary>
    /// When this runs out, hasTreasure is cleared even if the treasure was partly filled, and the
    /// result then shows no treasure line.
    /// </summary>
    [Tooltip("How long treasure stays before disappearing (seconds)")]
    [SerializeField] private float treasureDuration = 8f;

    [Header("AFK Mode Settings")]
    [Tooltip("Base success rate for AFK mode (0-1). Lure quality adds to this.")]
    [Range(0f, 1f)]
    [SerializeField] private float afkBaseSuccessRate = 0.6f;
    /// <summary>
    /// Lerp factor that pulls the AFK target toward the fish at each decision. At 1 the target
    /// jumps straight to the fish; at 0 it never moves.
    /// </summary>
    [Tooltip("How well the AFK AI tracks the fish (0=terrible, 1=perfect)")]
    [Range(0f, 1f)]
    [SerializeField] private float afkTrackingAccuracy = 0.7f;
    /// <summary>
    /// The error is drawn uniformly in ±this range at every AFK decision, before the accuracy lerp.
    /// </summary>
    [Tooltip("Random error in AFK tap timing (pixels offset from fish center)")]
    [SerializeField] private float afkPositionError = 40f;
    /// <summary>
    /// Sets how often UpdateAFKReeling decides whether to tap. At 6, a decision comes every 1/6 s
    /// (about 0.167 s), which is longer than tapCooldown.
    /// </summary>
    [Tooltip("How often the AFK AI taps per second")]
    [SerializeField] private float afkTapRate = 6f;
    /// <summary>
    /// Both delays below run on the shared afkDelayTimer, which is reset whenever a result is shown
    /// or Continue is pressed.
    /// </summary>
    [Tooltip("Delay before auto-continuing after result (seconds)")]
    [SerializeField] private float afkContinueDelay = 2f;
    [Tooltip("Delay before auto-casting when in idle (seconds)")]
    [SerializeField] private float afkIdleDelay = 1f;
    
    [Header("Audio (Placeholders)")]
    [Tooltip("Sound when casting line")]
    [SerializeField] private AudioSource castSound;
    [Tooltip("Sound when fish bites")]
    [SerializeField] private AudioSource splashSound;
    /// <summary>
    /// Started when reeling begins and stopped on catch, snap or Hide through PlayLoopingSound; the
    /// other events play sounds by name through trigger_SFX_UI.
    /// </summary>
    [Tooltip("Looping sound while reeling")]
    [SerializeField] private AudioSource reelLoopSound;
    [Tooltip("Sound on successful catch")]
    [SerializeField] private AudioSource catchSuccessSound;
    [Tooltip("Sound when line snaps")]
    [SerializeField] private AudioSource lineSnapSound;
    
    /// <summary>
    /// Working list of hooks shown in the grid. RefreshLuresFromFishingData rebuilds it from the
    /// player's FishingData, and its order matches the grid children index by index.
    /// </summary>
    [Header("Test Lures (MVP Mock Inventory)")]
    [SerializeField] private List<LureData> testLures = new List<LureData>();

    // Sprite caches
    private Dictionary<string, Sprite> fishSpriteCache = new Dictionary<string, Sprite>();
    /// <summary>
    /// Keyed by material id. Failed lookups are stored as null too, so a missing sprite is not
    /// searched for again.
    /// </summary>
    private Dictionary<int, Sprite> materialSpriteCache = new Dictionary<int, Sprite>();
    /// <summary>
    /// Keyed by the built atlas key, with nulls cached the same way, so each fallback path is
    /// looked up at most once.
    /// </summary>
    private Dictionary<string, Sprite> biomeBackgroundCache = new Dictionary<string, Sprite>();
    
    // UI Elements
    private VisualElement root;
    /// <summary>
    /// Its inline display style acts as the open/closed flag: the Escape check in Update and
    /// StartMinigameWithServerFish both require it to be Flex.
    /// </summary>
    private VisualElement overlay;
    
    // Left panel (inventory & AFK)
    private Button closeButton;
    private VisualElement lureGrid;
    private Toggle afkToggle;
    
    // Center (main game display)
    private VisualElement stateIdle;
    /// <summary>
    /// SetPhase removes "active" from all five containers and adds it to the one for the new phase.
    /// </summary>
    private VisualElement stateCasting;
    private VisualElement stateWaiting;
    private VisualElement stateReeling;
    private VisualElement stateResult;
    private Button castButton;
    private VisualElement idleWaterSprite;
    
    // Casting phase UI (Stardew-style power bar)
    private VisualElement powerBar;
    private VisualElement powerBarBg;
    /// <summary>
    /// Its width is castPower as a percentage; the fill element inside only carries the sprite.
    /// </summary>
    private VisualElement powerBarFillContainer;
    private VisualElement powerBarFill;
    private Label castDistanceLabel;
    
    // Waiting phase UI
    private VisualElement bobber;
    private VisualElement bobberSprite;
    private Label biteText;
    
    // Reeling phase UI
    private VisualElement waterColumn;
    private VisualElement waterColumnBg;
    /// <summary>
    /// The fish icon and catch bar are placed with style.bottom and top set to auto, so their Y
    /// values are measured from the column bottom.
    /// </summary>
    private VisualElement fishIcon;
    private VisualElement catchBar;
    private VisualElement hookSprite;
    private VisualElement progressBarFill;
    private Label progressPercent;
    private VisualElement treasureIcon;
    private VisualElement treasureSprite;
    private VisualElement treasureProgressContainer;
    private VisualElement treasureProgressFill;
    private Label fishTypeLabel;
    private Label perfectCatchLabel;

    // Reel UI
    private VisualElement reelContainer;
    private VisualElement reelBg;
    private VisualElement reelFilling;
    /// <summary>
    /// Its height is progress × 290 px, which uncovers the gradient beneath as the catch fills.
    /// </summary>
    private VisualElement reelFillingMask;
    private VisualElement reelFillingGradient;
    private VisualElement reelHandle;
    /// <summary>
    /// In degrees, kept within about ±360 by UpdateReelHandleRotation.
    /// </summary>
    private float reelHandleAngle;
    private float reelHandleTargetAngle;
    /// <summary>
    /// Degrees per second the handle turns, in the negative direction, while progress is rising.
    /// </summary>
    private const float REEL_HANDLE_ROTATE_SPEED = 720f;
    /// <summary>
    /// Degrees per second the handle drifts the other way while progress is flat or falling.
    /// </summary>
    private const float REEL_HANDLE_RETURN_SPEED = 180f;
    
    // Result phase UI
    private Label resultTitle;
    private Label resultMessage;
    private VisualElement resultFishSprite;
    private Label resultFishName;
    private Button continueButton;
    private Button releaseButton;
    
    // Fish Tooltip Popup (first catch celebration)
    private VisualElement fishTooltipPopup;
    private VisualElement fishTooltipSprite;
    private Label fishTooltipName;
    private Label fishTooltipRarity;
    private Label fishTooltipDescription;
    private Label fishTooltipWeight;
    private Label fishTooltipLength;
    private Label fishTooltipQuality;
    private Label fishTooltipXP;
    private Button fishTooltipCloseButton;
    
    // Header XP Bar UI
    private Label fishingLevelLabel;
    private VisualElement xpBarContainer;
    private VisualElement xpBarFill;
    private Label xpBarText;
    
    // Level-Up Popup UI
    private VisualElement levelUpPopup;
    private Label levelUpTitle;
    private Label levelUpReward;
    private Button levelUpCloseButton;
    
    // Biome Background UI
    private VisualElement biomeBackground;
    private VisualElement biomeOverlay;
    private string currentBiome;

    // Cached species so we can re-resolve localized name if language changes mid-fish.
    private FishSpecies currentFishSpecies;
    
    // ==================== STATE ====================
    
    public enum FishingPhase
    {
        Idle,
        Casting,
        Waiting,
        Reeling,
        Result
    }
    
    /// <summary>
    /// Local fish get one from DetermineFishType; server fish have their pattern mapped through
    /// ConvertMovementPattern.
    /// </summary>
    public enum FishBehaviorType
    {
        Smooth,      // Smooth random movement
        Sinker,      // Deceptive sudden drops
        Floater,     // Deceptive sudden rises
        Dart,        // Fast dart then pause
        Mixed        // Alternates behaviors
    }
    
    /// <summary>
    /// Changed through SetPhase, except in ShowServerBiteAnimation. That method sets Waiting
    /// directly so the waiting setup, and its start command, do not run a second time.
    /// </summary>
    private FishingPhase currentPhase;
    /// <summary>
    /// Holds a reference into testLures, so the local path's count decrement is what the grid's
    /// count label reads.
    /// </summary>
    private LureData selectedLure;
    private int selectedLureIndex = -1;
    /// <summary>
    /// Mirrors afkToggle. Every path that stops AFK also sets the toggle to false so the two stay
    /// in step.
    /// </summary>
    private bool isAFKMode;
    
    // PHASE 1: Power Casting
    private float castPower;
    private bool powerGoingUp = true;
    /// <summary>
    /// −1 means no pointer is charging. Only the pointer that pressed can release the cast, and
    /// SetPhase resets this on every phase change.
    /// </summary>
    private int castingPointerId = -1; // POINTER ID FIX: Track specific pointer
    /// <summary>
    /// A value from 0 to 1, taken from castPower on release or fixed at 0.5 in AFK. It drives bite
    /// wait, difficulty, bar size, fish type and the server start request.
    /// </summary>
    private float castDistance;

    // PHASE 2: Waiting for bite
    private Coroutine waitingCoroutine;
    private Coroutine bobberShakeCoroutine;
    /// <summary>
    /// Gates both the hook tap and the bite-window countdown in Update.
    /// </summary>
    private bool biteOccurred;
    private float biteWindowTimer;
    
    // PHASE 3: Enhanced Reel
    private float catchBarY;
    /// <summary>
    /// Bottom edge of the catch bar in pixels above the column bottom. Its velocity below is in
    /// px/s, with positive meaning upward.
    /// </summary>
    private float catchBarVelocity;
    private float fishY;
    /// <summary>
    /// Bottom of the 40 px fish sprite; every overlap test uses its centre, fishY + 20.
    /// </summary>
    private float fishTargetY;
    private float progress;
    /// <summary>
    /// Counts down from 1.5 s at reel start. While positive, progress is held at 0.1 or above and
    /// the perfect streak cannot be lost.
    /// </summary>
    private float gracePeriodTimer;
    /// <summary>
    /// Time.time of the last accepted tap; reset to 0 when reeling starts, so the first tap is
    /// never blocked.
    /// </summary>
    private float lastTapTime;
    /// <summary>
    /// The default is replaced in StartReelingPhase by the level-based bar size times the distance
    /// bonus.
    /// </summary>
    private float currentCatchBarHeight = 100f;
    /// <summary>
    /// Reset to 450 at reel start, then replaced each frame by the laid-out column height when that
    /// height is usable.
    /// </summary>
    private float waterColumnHeight = 350f;
    
    // Fish behavior
    private FishBehaviorType currentFishType;
    /// <summary>
    /// Counts down every frame in UpdateFishBehavior. It means retarget time for most types and
    /// dart or pause time for Dart.
    /// </summary>
    private float fishBehaviorTimer;
    private float fishDifficulty = 1f;
    private bool fishIsDarting;
    private float fishDartDirection = 1f;
    private float serverSpeedMultiplier = 1f;
    /// <summary>
    /// Both server multipliers are reset to 1 for local fish, so only server data changes speed and
    /// gravity.
    /// </summary>
    private float serverGravityMultiplier = 1f;
    
    // Treasure system
    private bool hasTreasure;
    /// <summary>
    /// Cleared when the treasure timer runs out, which hides the icon and removes the
    /// missed-treasure line.
    /// </summary>
    private float treasureY;
    private float treasureDirection = 1f;
    private float treasureProgress;
    private float treasureTimer;
    private bool treasureCaught;
    
    private bool isPerfectCatch = true;
    /// <summary>
    /// Adds up across the whole reel and is only reset when reeling starts. Several short slips
    /// therefore together reach the 0.1 s limit that ends a perfect catch.
    /// </summary>
    private float timeOutsideCatchBar;

    // AFK state
    private float afkTapTimer;
    /// <summary>
    /// The catch-bar bottom position the AFK player is steering toward.
    /// </summary>
    private float afkTargetY;
    /// <summary>
    /// Shared by the Idle and Result steps of AFK mode.
    /// </summary>
    private float afkDelayTimer;
    /// <summary>
    /// Both AFK counters are reset when the toggle turns AFK on, and shown in the result message
    /// while AFK is active.
    /// </summary>
    private int afkFishCaught;
    private int afkFishLost;

    // Cast fairness: the catch is only sent after the server's minimum cast time has passed.
    private float castAcceptedRealtime;
    /// <summary>
    /// The coroutine that delays the catch command; ClearPendingCatch stops it.
    /// </summary>
    private Coroutine pendingCatchSend;

    // True while a catch reply from the server is outstanding.
    private bool catchAwaitingServer;
    // Deadline for the outstanding server reply; once it expires, late replies are discarded.
    private double _fishingReplyDeadline;
    /// <summary>
    /// Set when the reply deadline passes. While set, results and cancellations are dropped; only a
    /// fresh bite while waiting, or a retry-style refusal, is let through and clears it.
    /// </summary>
    private bool _discardExpiredCatchReplies;
    /// <summary>
    /// 0 means no spot. Show clears it, so a server cast then stops at the "move to a spot" result.
    /// </summary>
    private uint currentFishingSpotNetId;
    /// <summary>
    /// Set by the release button so that a later failure reply from the server is shown as a
    /// release rather than an escape.
    /// </summary>
    private bool releaseRequested;
    /// <summary>
    /// Progress from the previous visual update; comparing against it decides which way the reel
    /// handle turns.
    /// </summary>
    private float lastProgress;
    
    // Server-controlled fish data
    private FishingMinigameData serverFishData;
    /// <summary>
    /// True from the start request until a result, error, cancel, release or failed hook ends the
    /// server session.
    /// </summary>
    private bool isServerControlled;

    // Explicit capture DPI for close-button layout (negative = auto)
    private float captureDpi = -1f;
    
    // Touch detection helper
    private static bool AnyTouchBeganThisFrame()
    {
        // Only touches in the Began phase count, so a held finger does not tap on every frame.
        for (int i = 0; i < UnityEngine.Input.touchCount; i++)
        {
            if (UnityEngine.Input.GetTouch(i).phase == TouchPhase.Began)
                return true;
        }
        return false;
    }
    
    // ==================== UNITY LIFECYCLE ====================
    
    void Awake()
    {
        // Falls back to a UIDocument on the same GameObject when none is assigned.
        if (uiDocument == null)
        {
            uiDocument = GetComponent<UIDocument>();
        }
        
        if (fishingAsset != null && uiDocument != null)
        {
            InitializeUI();
        }
        else
        {
            Debug.LogWarning("[WARNING][FishingMinigame] Missing UIDocument or fishingAsset reference!");
        }
        
        // Only fills lures when the inspector list is empty; later refreshes rebuild the list
        // anyway.
        if (testLures.Count == 0)
        {
            InitializeTestLures();
        }
    }
    
    /// <summary>
    /// The grid is filled first, which also selects the first hook, before the Idle screen shows.
    /// </summary>
    void Start()
    {
        PopulateLureGrid();
        SetPhase(FishingPhase.Idle);
    }

    void Update()
    {
        // Escape closes only while the overlay is shown and MenuEscape grants this window's layer.
        // ResetInputAxes then clears input for the rest of the frame so the same press is not
        // handled again.
        if (overlay != null && overlay.style.display == DisplayStyle.Flex && UnityEngine.Input.GetKeyDown(KeyCode.Escape)
            && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            Hide();
            UnityEngine.Input.ResetInputAxes();
            return;
        }

        // The reply deadline is checked before any phase work, so an expired wait turns into the
        // timeout screen in the same frame.
        if (_fishingReplyDeadline > 0d)
        {
            ExpireFishingReply(Time.realtimeSinceStartupAsDouble);
        }

        // AFK runs before the phase update, so a simulated tap or hook takes effect this frame.
        if (isAFKMode)
        {
            UpdateAFKMode();
        }

        // Casting and Reeling return early; the bite window only counts down in Waiting after a
        // bite.
        if (currentPhase == FishingPhase.Casting)
        {
            UpdateCastingPhase();
            return;
        }

        if (currentPhase == FishingPhase.Reeling)
        {
            UpdateReelingPhase();
            return;
        }

        if (currentPhase == FishingPhase.Waiting && biteOccurred)
        {
            UpdateBiteWindow();
        }
    }

    /// <summary>
    /// Disabling the object goes through Hide, which can cancel an active server session and stop
    /// coroutines.
    /// </summary>
    void OnDisable()
    {
        Hide();
    }

    /// <summary>
    /// StopAllCoroutines keeps the bite, shake and delayed-catch coroutines from running after
    /// destruction.
    /// </summary>
    void OnDestroy()
    {
        _localization?.Dispose();
        StopAllCoroutines();
    }

    // ==================== AFK MODE ====================

    private void UpdateAFKMode()
    {
        // AFK stands in for the player in each phase: cast after a delay in Idle, hook at once on
        // a bite, steer while reeling, and continue after a delay on the result.
        float dt = Time.deltaTime;
        switch (currentPhase)
        {
            case FishingPhase.Idle:
                afkDelayTimer += dt;
                if (afkDelayTimer >= afkIdleDelay)
                {
                    afkDelayTimer = 0f;
                    // Casts when the selected hook has stock; otherwise it reloads lures and picks
                    // another, which can switch AFK off when none remain.
                    if (selectedLure != null && selectedLure.count > 0)
                    {
                        OnCastButtonClicked();
                    }
                    else
                    {
                        SelectNextAvailableLure();
                    }
                }
                break;
            case FishingPhase.Waiting:
                // Hooks on the first frame after a bite, so AFK never lets the hook window expire.
                if (biteOccurred)
                {
                    OnSuccessfulHook();
                }
                break;
            case FishingPhase.Reeling:
                UpdateAFKReeling(dt);
                break;
            // The timer is cleared before OnContinueClicked runs. If a server reply is still
            // pending, Continue returns early and AFK tries again after another full delay.
            case FishingPhase.Result:
                afkDelayTimer += dt;
                if (afkDelayTimer >= afkContinueDelay)
                {
                    afkDelayTimer = 0f;
                    OnContinueClicked();
                }
                break;
        }
    }

    private void UpdateAFKReeling(float dt)
    {
        // Example with a 100 px bar: fish at fishY 200 has centre 220, so the aim is 170 plus
        // error. The tap test below, centre < target + 30, is the same as catchBarY < target − 20,
        // so AFK taps only when the bar sits more than 20% of its height below the aim.
        float fishHeight = 40f;
        float fishCenter = fishY + fishHeight / 2f;
        afkTapTimer += dt;
        if (afkTapTimer >= 1f / afkTapRate)
        {
            afkTapTimer = 0f;
            float error = UnityEngine.Random.Range(-afkPositionError, afkPositionError);
            // The lerp keeps part of the previous aim each time, so with accuracy below 1 the
            // target lags a moving fish.
            afkTargetY = Mathf.Lerp(afkTargetY, fishCenter - currentCatchBarHeight / 2f + error, afkTrackingAccuracy);
            if (catchBarY + currentCatchBarHeight / 2f < afkTargetY + currentCatchBarHeight * 0.3f)
            {
                SimulateAFKTap();
            }
        }
    }

    /// <summary>
    /// Adds the same impulse as a real tap and respects tapCooldown through the shared lastTapTime.
    /// </summary>
    private void SimulateAFKTap()
    {
        if (Time.time - lastTapTime >= tapCooldown)
        {
            catchBarVelocity += tapImpulse;
            lastTapTime = Time.time;
        }
    }

    /// <summary>
    /// Lure counts are reloaded before the search, so it works from current FishingData rather than
    /// stale counts.
    /// </summary>
    private void SelectNextAvailableLure()
    {
        RefreshLuresFromFishingData();
        for (int i = 0; i < testLures.Count; i++)
        {
            if (testLures[i].count > 0)
            {
                SelectLure(i);
                return;
            }
        }
        // No hooks left: stop AFK mode
        isAFKMode = false;
        if (afkToggle != null)
        {
            afkToggle.value = false;
        }
    }

    // ==================== INITIALIZATION ====================

    private void InitializeUI()
    {
        // The root is cleared before cloning, so running this again does not stack a second copy
        // of the tree.
        root = uiDocument.rootVisualElement;
        root.Clear();
        
        fishingAsset.CloneTree(root);
        MenuTextStyles.Attach(root);
        PanelWindowSizing.HeaderIdentity(root.Q<Label>("title"), "Fishing");

        _localization?.Dispose();
        // Any earlier localization tree is disposed first, and the new one calls
        // RefreshFishingChrome whenever it refreshes.
        _localization = new LocalizedVisualTree(root, RefreshFishingChrome);
        // Each Bind pairs an element with a localization key and the fallback text used when the
        // key has no entry.
        _localization.Bind(root.Q<TextElement>("title"), "ui.fishing.fishing", "Fishing");
        _localization.Bind(root.Q<TextElement>("fishing-level-label"), "ui.fishing.level.1", "Level 1");
        _localization.Bind(root.Q<TextElement>("fishing-caption-1"), "ui.fishing.select.hook", "Select Hook");
        _localization.Bind(root.Q<TextElement>("empty-lures"), "ui.fishing.no.hooks.available.craft.hooks.to.fish", "No hooks available. Craft hooks to fish.");
        _localization.Bind(root.Q<TextElement>("fishing-caption-2"), "ui.fishing.plays.automatically.consumes.hooks", "Fishes for you. Uses hooks.");
        _localization.Bind(root.Q<TextElement>("cast-button"), "ui.fishing.cast.line", "Cast line");
        _localization.Bind(root.Q<TextElement>("fishing-caption-3"), "ui.fishing.hold.to.charge.release.to.cast", "Hold to charge. Release to cast.");
        _localization.Bind(root.Q<TextElement>("cast-distance-label"), "ui.fishing.distance.short.0", "Distance: Short (0%)");
        _localization.Bind(root.Q<TextElement>("fishing-caption-4"), "ui.fishing.short.cast.easier.fish.bigger.bar", "Short cast: easier fish, bigger bar.");
        _localization.Bind(root.Q<TextElement>("fishing-caption-5"), "ui.fishing.far.cast.harder.fish.smaller.bar.better.loot", "Far cast: harder fish, smaller bar, better loot.");
        _localization.Bind(root.Q<TextElement>("fishing-caption-6"), "ui.fishing.wait.for.a.bite", "Wait for a bite...");
        _localization.Bind(root.Q<TextElement>("fishing-caption-7"), "ui.fishing.fish", "Fish: ");
        _localization.Bind(root.Q<TextElement>("fish-type-label"), "ui.fishing.smooth", "Smooth");
        _localization.Bind(root.Q<TextElement>("perfect-catch-label"), "ui.fishing.perfect", "PERFECT");
        _localization.Bind(root.Q<TextElement>("fishing-caption-8"), "ui.fishing.tap.to.bounce.the.bar.up", "TAP to bounce the bar up!");
        _localization.Bind(root.Q<TextElement>("fishing-caption-9"), "ui.fishing.treasure", "Treasure");
        _localization.Bind(root.Q<TextElement>("reel-hint"), "ui.fishing.tap.repeatedly.to.keep.the.fish.in.the.green.bar", "Tap repeatedly to keep the fish in the green bar!");
        _localization.Bind(root.Q<TextElement>("release-button"), "ui.fishing.release.fish", "Release fish");
        _localization.Bind(root.Q<TextElement>("continue-button"), "ui.fishing.continue", "Continue");
        _localization.Bind(root.Q<TextElement>("fish-tooltip-name"), "ui.fishing.fish.name", "Fish name");
        _localization.Bind(root.Q<TextElement>("fish-tooltip-rarity"), "ui.fishing.common", "Common");
        _localization.Bind(root.Q<TextElement>("fishing-caption-10"), "ui.fishing.weight", "Weight");
        _localization.Bind(root.Q<TextElement>("fishing-caption-11"), "ui.fishing.length", "Length");
        _localization.Bind(root.Q<TextElement>("fishing-caption-12"), "ui.fishing.quality", "Quality");
        _localization.Bind(root.Q<TextElement>("level-up-title"), "ui.fishing.level.up", "Level Up!");
        _localization.Bind(root.Q<TextElement>("level-up-reward"), "ui.fishing.2.5px.fishing.bar", "Higher fishing levels increase the catch bar size.");
        _localization.Bind(root.Q<TextElement>("level-up-close"), "ui.fishing.continue", "Continue");
        _localization.Bind((TextElement)root.Q<Label>("fishing-xp-caption"), "ui.fishing.xp", "XP");
        
        // Core elements
        overlay = root.Q<VisualElement>("overlay");
        closeButton = root.Q<Button>("close-button");
        
        // Left panel
        lureGrid = root.Q<VisualElement>("lure-grid");
        afkToggle = root.Q<Toggle>("afk-toggle");
        
        // Center - state containers
        stateIdle = root.Q<VisualElement>("state-idle");
        stateCasting = root.Q<VisualElement>("state-casting");
        stateWaiting = root.Q<VisualElement>("state-waiting");
        stateReeling = root.Q<VisualElement>("state-reeling");
        stateResult = root.Q<VisualElement>("state-result");
        
        // Buttons
        castButton = root.Q<Button>("cast-button");
        
        // Visual elements
        idleWaterSprite = root.Q<VisualElement>("idle-water-sprite");
        
        // Casting UI (Stardew-style power bar)
        powerBar = root.Q<VisualElement>("power-bar");
        powerBarBg = root.Q<VisualElement>("power-bar-bg");
        powerBarFillContainer = root.Q<VisualElement>("power-bar-fill-container");
        powerBarFill = root.Q<VisualElement>("power-bar-fill");
        castDistanceLabel = root.Q<Label>("cast-distance-label");
        
        // Waiting UI
        bobber = root.Q<VisualElement>("bobber");
        bobberSprite = root.Q<VisualElement>("bobber-sprite");
        biteText = root.Q<Label>("bite-text");
        
        // Reel UI
        waterColumn = root.Q<VisualElement>("water-column");
        waterColumnBg = root.Q<VisualElement>("water-column-bg");
        fishIcon = root.Q<VisualElement>("fish-icon");
        catchBar = root.Q<VisualElement>("catch-bar");
        hookSprite = root.Q<VisualElement>("hook-sprite");
        progressBarFill = root.Q<VisualElement>("progress-bar-fill");
        progressPercent = root.Q<Label>("progress-percent");
        treasureIcon = root.Q<VisualElement>("treasure-icon");
        treasureSprite = root.Q<VisualElement>("treasure-sprite");
        treasureProgressContainer = root.Q<VisualElement>("treasure-progress-container");
        treasureProgressFill = root.Q<VisualElement>("treasure-progress-fill");
        fishTypeLabel = root.Q<Label>("fish-type-label");
        perfectCatchLabel = root.Q<Label>("perfect-catch-label");
        reelContainer = root.Q<VisualElement>("reel-container");
        reelBg = root.Q<VisualElement>("reel-bg");
        reelFilling = root.Q<VisualElement>("reel-filling");
        reelFillingMask = root.Q<VisualElement>("reel-filling-mask");
        reelFillingGradient = root.Q<VisualElement>("reel-filling-gradient");
        reelHandle = root.Q<VisualElement>("reel-handle");

        // Result UI
        resultTitle = root.Q<Label>("result-title");
        resultMessage = root.Q<Label>("result-message");
        resultFishSprite = root.Q<VisualElement>("result-fish-sprite");
        resultFishName = root.Q<Label>("result-fish-name");
        continueButton = root.Q<Button>("continue-button");
        releaseButton = root.Q<Button>("release-button");
        
        // Fish Tooltip Popup
        fishTooltipPopup = root.Q<VisualElement>("fish-tooltip-popup");
        // When the UXML has no popup, fishTooltipPopup stays null and ShowFishTooltip returns
        // without showing anything.
        if (fishTooltipPopup == null)
        {
            CreateFishTooltipPopup(); // Fallback: create if not in UXML
        }
        else
        {
            SetupFishTooltipReferences(); // Use UXML element
        }
        
        // Header XP Bar
        fishingLevelLabel = root.Q<Label>("fishing-level-label");
        xpBarContainer = root.Q<VisualElement>("header-xp-bar");
        xpBarFill = root.Q<VisualElement>("header-xp-bar-fill");
        xpBarText = root.Q<Label>("header-xp-text");
        
        // Level-Up Popup
        levelUpPopup = root.Q<VisualElement>("level-up-popup");
        // The level-up popup starts hidden; only its close button is wired here.
        if (levelUpPopup != null)
        {
            levelUpTitle = levelUpPopup.Q<Label>("level-up-title");
            levelUpReward = levelUpPopup.Q<Label>("level-up-reward");
            levelUpCloseButton = levelUpPopup.Q<Button>("level-up-close");
            levelUpPopup.style.display = DisplayStyle.None;
        }
        
        // Biome Background references
        biomeBackground = root.Q<VisualElement>("biome-background");
        biomeOverlay = root.Q<VisualElement>("biome-overlay");
        
        // The level text and background are set once the labels exist; handlers and chrome follow,
        // after every reference has been queried.
        UpdateFishingLevelDisplay();
        UpdateBiomeBackground();

        LoadUISprites();
        
        SetupEventHandlers();
        ApplyV3Chrome();
        RefreshFishingChrome();
    }

    /// <summary>
    /// Applies the shared button/text styling to this minigame's controls.
    /// </summary>
    private void ApplyV3Chrome()
    {
        // Buttons that were not found are skipped, so a trimmed UXML still gets styled.
        var buttons = new Button[] { castButton, continueButton, releaseButton, levelUpCloseButton };
        foreach (var b in buttons)
        {
            if (b == null) continue;
            b.AddToClassList("ll-btn");
            b.AddToClassList("ll-v3-button");
        }
        if (closeButton != null)
        {
            closeButton.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.close.fishing", "Close fishing");
        }
        if (fishTooltipCloseButton != null)
        {
            fishTooltipCloseButton.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.close.fish.details", "Close fish details");
        }
        // Lays out the close glyphs now and again after every geometry change of the root, since
        // their size depends on the rendered width.
        LayoutCloses();
        root.RegisterCallback<GeometryChangedEvent>(_ => LayoutCloses());
        if (afkToggle != null)
        {
            // The ON/OFF indicator ignores picking so clicks pass through to the toggle it sits
            // in.
            var indicator = new Label { name = "afk-state", pickingMode = PickingMode.Ignore };
            indicator.AddToClassList("afk-indicator");
            afkToggle.Add(indicator);
            _localization.Bind(indicator, () => afkToggle.value
                ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.on", "ON")
                : ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.off", "OFF"));
            // On every value change the indicator is bound again, so its text follows the new
            // toggle value as well as the language.
            afkToggle.RegisterValueChangedCallback(evt =>
            {
                _localization.Bind(indicator, () => afkToggle.value
                   ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.on", "ON")
                    : ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.off", "OFF"));
            });
        }
        // The decorative stage layers ignore picking so they do not swallow clicks meant for the
        // controls above them.
        var stage = new[] { idleWaterSprite, biomeBackground, biomeOverlay };
        foreach (var s in stage)
        {
            if (s != null) s.pickingMode = PickingMode.Ignore;
        }
    }

    private void LayoutCloses()
    {
        // Close glyphs follow the rendered resolution; an explicit captureDpi wins when set.
        var target = uiDocument.panelSettings != null ? uiDocument.panelSettings.targetTexture : null;
        float paintedWidth = target != null ? target.width : Screen.width;
        // Physical pixels per panel unit. For example, 1920 painted pixels over a 960-unit-wide
        // root gives 2; a root not yet laid out gives 0.
        float physicalPerPanel = root.worldBound.width > 0f ? paintedWidth / root.worldBound.width : 0f;
        float dpi = captureDpi >= 0f ? captureDpi : (UiScale.Phone ? Screen.dpi : 0f);
        // A missing, zero, negative, NaN or infinite DPI falls back to 160; the negated test also
        // catches NaN.
        if (!(dpi > 0f) || float.IsInfinity(dpi)) dpi = 160f;
        InventoryPresentation.LayoutClose(closeButton, physicalPerPanel, dpi, 52f);
        InventoryPresentation.LayoutClose(fishTooltipCloseButton, physicalPerPanel, dpi, 52f);
    }

    /// <summary>
    /// Load UI sprite images from list_of_resourcesDB
    /// </summary>
    private void LoadUISprites()
    {
        // Without the resource database no sprites are set, and the elements keep their UXML
        // styling.
        if (list_of_resourcesDB.instance == null)
        {
            Debug.LogWarning("[WARNING][FishingMinigame] list_of_resourcesDB not available, sprites won't load");
            return;
        }
        
        // Load idle water background
        Sprite idleWater = list_of_resourcesDB.instance.getSpriteFromAllAtlas("fishing_idle_art");
        if (idleWater != null && idleWaterSprite != null)
        {
            idleWaterSprite.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(idleWater);
        }
        
        // Load bobber sprite
        Sprite bobberSpriteImg = list_of_resourcesDB.instance.getSpriteFromAllAtlas("bobber");
        if (bobberSpriteImg != null && bobberSprite != null)
        {
            bobberSprite.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(bobberSpriteImg);
        }
        
        // Load power bar background
        Sprite powerBarBgSprite = list_of_resourcesDB.instance.getSpriteFromAllAtlas("power_casting_bar");
        if (powerBarBgSprite != null && powerBarBg != null)
        {
            powerBarBg.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(powerBarBgSprite);
        }
        
        // Load power bar filling
        Sprite powerBarFillSprite = list_of_resourcesDB.instance.getSpriteFromAllAtlas("power_casting_filling");
        if (powerBarFillSprite != null && powerBarFill != null)
        {
            powerBarFill.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(powerBarFillSprite);
        }
        
        // Load blue water column background
        Sprite waterColBgSprite = list_of_resourcesDB.instance.getSpriteFromAllAtlas("blue_water_column_background");
        if (waterColBgSprite != null && waterColumnBg != null)
        {
            waterColumnBg.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(waterColBgSprite);
        }
        
        // Load hook sprite
        Sprite hookSpriteImg = list_of_resourcesDB.instance.getSpriteFromAllAtlas("fishing_hook_1");
        // Hook and treasure go through AtlasIcon.Set, unlike the plain background assignments
        // around them.
        AtlasIcon.Set(hookSprite, hookSpriteImg, true);
        
        // Load treasure sprite
        Sprite treasureSpriteImg = list_of_resourcesDB.instance.getSpriteFromAllAtlas("fishing_treasure_1");
        AtlasIcon.Set(treasureSprite, treasureSpriteImg, true);
        
        // Load reel sprite
        Sprite reelSprite = list_of_resourcesDB.instance.getSpriteFromAllAtlas("fishing_reel");
        if (reelSprite != null && reelBg != null)
        {
            reelBg.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(reelSprite);
        }
        
        // Load reel filling gradient
        Sprite reelFillingGradientSprite = list_of_resourcesDB.instance.getSpriteFromAllAtlas("fishing_reel_filling_gradient");
        if (reelFillingGradientSprite != null && reelFillingGradient != null)
        {
            reelFillingGradient.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(reelFillingGradientSprite);
        }
        
        // Load reel handle sprite
        Sprite reelHandleSprite = list_of_resourcesDB.instance.getSpriteFromAllAtlas("fishing_reel_handle");
        if (reelHandleSprite != null && reelHandle != null)
        {
            reelHandle.style.backgroundImage = new UnityEngine.UIElements.StyleBackground(reelHandleSprite);
        }
    }

    /// <summary>
    /// Each handler is attached only when its element was found, so a missing element simply
    /// disables that feature.
    /// </summary>
    private void SetupEventHandlers()
    {
        if (closeButton != null)
            closeButton.clicked += Hide;

        if (castButton != null)
            castButton.clicked += OnCastButtonClicked;

        if (stateCasting != null)
        {
            // Press and release are tracked on the whole casting panel rather than on a button, so
            // holding anywhere on it charges the cast.
            stateCasting.RegisterCallback<PointerDownEvent>(OnCastingPointerDown);
            stateCasting.RegisterCallback<PointerUpEvent>(OnCastingPointerUp);
            stateCasting.RegisterCallback<PointerCancelEvent>(OnCastingPointerCancel);
        }

        if (continueButton != null)
            continueButton.clicked += OnContinueClicked;

        if (releaseButton != null)
            releaseButton.clicked += OnReleaseButtonClicked;

        if (afkToggle != null)
        {
            // Turning AFK on resets its caught/lost counters and its delay timer, so AFK waits a
            // full delay before casting.
            afkToggle.RegisterValueChangedCallback(evt =>
            {
                isAFKMode = evt.newValue;
                if (isAFKMode)
                {
                    afkFishCaught = 0;
                    afkFishLost = 0;
                    afkDelayTimer = 0f;
                }
            });
        }

        // A click anywhere on the waiting panel counts as the hook tap; OnWaitingTap ignores it
        // before a bite.
        if (stateWaiting != null)
            stateWaiting.RegisterCallback<ClickEvent>(OnWaitingTap);

        if (levelUpCloseButton != null)
            levelUpCloseButton.clicked += HideLevelUpPopup;
    }
    
    /// <summary>
    /// Create fish tooltip popup UI element (fallback if not in UXML)
    /// </summary>
    private void CreateFishTooltipPopup()
    {
    }
    
    /// <summary>
    /// Setup references to fish tooltip popup elements from UXML
    /// </summary>
    private void SetupFishTooltipReferences()
    {
        // Does nothing without the popup. Otherwise it caches the inner elements, wires the close
        // button and starts the popup hidden.
        if (fishTooltipPopup == null) return;
        
        fishTooltipSprite = fishTooltipPopup.Q<VisualElement>("fish-tooltip-sprite");
        fishTooltipName = fishTooltipPopup.Q<Label>("fish-tooltip-name");
        fishTooltipRarity = fishTooltipPopup.Q<Label>("fish-tooltip-rarity");
        fishTooltipDescription = fishTooltipPopup.Q<Label>("fish-tooltip-description");
        fishTooltipWeight = fishTooltipPopup.Q<Label>("fish-tooltip-weight");
        fishTooltipLength = fishTooltipPopup.Q<Label>("fish-tooltip-length");
        fishTooltipQuality = fishTooltipPopup.Q<Label>("fish-tooltip-quality");
        fishTooltipXP = fishTooltipPopup.Q<Label>("fish-tooltip-xp");
        fishTooltipCloseButton = fishTooltipPopup.Q<Button>("fish-tooltip-close");
        
        if (fishTooltipCloseButton != null)
        {
            fishTooltipCloseButton.clicked += HideFishTooltip;
        }
        
        fishTooltipPopup.style.display = DisplayStyle.None; // Hidden by default
    }

    /// <summary>
    /// Show fish tooltip popup on first catch
    /// </summary>
    private void ShowFishTooltip(FishSpecies species, float weight, float length, float quality, int xpGained)
    {
        // Retries the reference lookup once if the popup is missing, then gives up silently.
        if (fishTooltipPopup == null || species == null)
        {
            SetupFishTooltipReferences();
            if (fishTooltipPopup == null) return;
        }
        
        if (fishTooltipSprite != null)
        {
            // The popup shows the sprite untinted, unlike the reeling sprite, which stays black
            // for species not yet caught.
            Sprite fishSprite = AtlasIcon.Resolve(GetFishSprite(species.IconReference));
            if (fishSprite != null)
            {
                AtlasIcon.Set(fishTooltipSprite, fishSprite, true);
                fishTooltipSprite.style.unityBackgroundImageTintColor = new StyleColor(Color.white);
            }
        }
        
        if (fishTooltipName != null)
        {
            // The labels bind closures over the species and values, so a language change
            // re-renders them with the same numbers.
            _localization.Bind(fishTooltipName, () => FishingLocalization.Name(species));
        }
        
        if (fishTooltipRarity != null)
        {
            _localization.Bind(fishTooltipRarity, () => FishingLocalization.Rarity(species.Rarity));
            fishTooltipRarity.RemoveFromClassList("rarity-common");
            fishTooltipRarity.RemoveFromClassList("rarity-uncommon");
            fishTooltipRarity.RemoveFromClassList("rarity-rare");
            fishTooltipRarity.RemoveFromClassList("rarity-legendary");
            fishTooltipRarity.RemoveFromClassList("rarity-mythic");
            // Earlier rarity classes are removed first, so reusing the popup leaves one class; for
            // example, a rarity named Rare gives "rarity-rare".
            fishTooltipRarity.AddToClassList("rarity-" + species.Rarity.ToString().ToLowerInvariant());
        }

        if (fishTooltipDescription != null)
        {
            _localization.Bind(fishTooltipDescription, () => FishingLocalization.Description(species));
        }
        
        if (fishTooltipWeight != null)
        {
            // Weight shows two decimals, length one and quality none, e.g. 1.234 kg becomes "1.23
            // kg".
            _localization.Bind(fishTooltipWeight, () => $"{weight:F2} kg");
        }
        
        if (fishTooltipLength != null)
        {
            _localization.Bind(fishTooltipLength, () => $"{length:F1} cm");
        }
        
        if (fishTooltipQuality != null)
        {
            _localization.Bind(fishTooltipQuality, () => $"{quality:F0}/100");
        }
        
        if (fishTooltipXP != null)
        {
            _localization.Bind(fishTooltipXP, () => $"+{xpGained}");
        }
        
        fishTooltipPopup.style.display = DisplayStyle.Flex;
    }
    
    /// <summary>
    /// Hide fish tooltip popup
    /// </summary>
    private void HideFishTooltip()
    {
        if (fishTooltipPopup != null)
        {
            fishTooltipPopup.style.display = DisplayStyle.None;
        }
    }

    // ==================== XP / LEVEL DISPLAY ====================

    private void UpdateFishingLevelDisplay()
    {
        // Without FishingData it shows level 1 with 0 XP. The legacy path uses FishingConfig
        // thresholds and a cap of 25.
        FishingData data = ObjectHelper.Current?.PlayerGeneral?._fishingData;
        int level = data != null ? data.FishingLevel : 1;
        long currentXP = data != null ? data.FishingXP : 0;
        long xpForNextLevel = FishingConfig.GetXPRequiredForLevel(level + 1);
        float levelProgress = data?.GetLevelProgress() ?? 0f;
        int maxLevel = 25;

        // With skill rules on, level and XP come from total skill XP and the cap is 100. For
        // example, 1500 total XP with level bases of 1000 and 2000 shows 500 / 1000 and a
        // half-full bar.
        if (FishingSkillRules.On && data != null)
        {
            long totalXp = data.SkillTotalXp();
            level = ProfessionRules.LevelForXp(totalXp);
            maxLevel = 100;
            long levelBaseXp = ProfessionRules.TotalXpForLevel(level);
            currentXP = totalXp - levelBaseXp;
            xpForNextLevel = ProfessionRules.TotalXpForLevel(level + 1) - levelBaseXp;
            // At the cap, or when the next threshold is not above the current one, the bar is
            // shown full instead of dividing.
            levelProgress = level >= maxLevel || xpForNextLevel <= 0L ? 1f : (float)currentXP / (float)xpForNextLevel;
        }

        if (fishingLevelLabel != null)
        {
            if (level >= maxLevel)
            {
                _localization.Bind(fishingLevelLabel, () => string.Format(
                    ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.level.0.max", "Level {0} (MAX)"), level));
            }
            else
            {
                _localization.Bind(fishingLevelLabel, () => string.Format(
                    ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.level.0", "Level {0}"), level));
            }
        }

        if (xpBarFill != null)
        {
            xpBarFill.style.width = Length.Percent(levelProgress * 100f);
        }

        if (xpBarText != null)
        {
            // At the cap the XP text shows MAX LEVEL and the method returns, since there is no
            // next threshold to show.
            if (level >= maxLevel)
            {
                _localization.Bind(xpBarText, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.max.level", "MAX LEVEL"));
                return;
            }
            _localization.Bind(xpBarText, () => string.Format(
                ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.0.1.xp", "{0} / {1} XP"), currentXP, xpForNextLevel));
        }
    }

    private void HideLevelUpPopup()
    {
        if (levelUpPopup != null)
        {
            levelUpPopup.style.display = DisplayStyle.None;
        }
    }

    // ==================== BIOME BACKGROUND ====================

    private void UpdateBiomeBackground()
    {
        // The active scene name serves as the biome key, together with the current time of day and
        // season from FishingConfig.
        if (biomeBackground == null) return;
        string biome = SceneManager.GetActiveScene().name;
        FishingConfig.TimeOfDay timeOfDay = FishingConfig.GetCurrentTimeOfDay();
        FishingConfig.Season season = FishingConfig.GetCurrentSeason();
        ApplyBiomeBackground(biome, timeOfDay, season);
    }

    private void ApplyBiomeBackground(string biome, FishingConfig.TimeOfDay timeOfDay, FishingConfig.Season season)
    {
        if (biomeBackground == null) return;

        Sprite background = LoadBiomeBackground(biome, timeOfDay, season);
        // With no sprite found, the background image is cleared and both layers are made fully
        // transparent.
        biomeBackground.style.backgroundImage = background != null
            ? new StyleBackground(background)
            : new StyleBackground(StyleKeyword.None);
        biomeBackground.style.opacity = background != null ? 1f : 0f;
        if (biomeOverlay != null)
        {
            biomeOverlay.style.opacity = background != null ? 1f : 0f;
        }

        // The overlay is a black tint whose strength depends on time of day: lightest in the
        // afternoon at 0.15, darkest at night at 0.45.
        if (biomeOverlay != null)
        {
            float alpha;
            switch (timeOfDay)
            {
                case FishingConfig.TimeOfDay.Dawn: alpha = 0.25f; break;
                case FishingConfig.TimeOfDay.Morning: alpha = 0.2f; break;
                case FishingConfig.TimeOfDay.Afternoon: alpha = 0.15f; break;
                case FishingConfig.TimeOfDay.Sunset: alpha = 0.3f; break;
                case FishingConfig.TimeOfDay.Night: alpha = 0.45f; break;
                default: alpha = 0.3f; break;
            }
            biomeOverlay.style.backgroundColor = new Color(0f, 0f, 0f, alpha);
        }
    }

    private Sprite LoadBiomeBackground(string biome, FishingConfig.TimeOfDay timeOfDay, FishingConfig.Season season)
    {
        list_of_resourcesDB db = list_of_resourcesDB.instance;
        if (db == null) return null;

        // The fallback list from FishingConfig is copied so a season-specific river default can be
        // inserted ahead of the generic river default.
        var paths = new List<string>(FishingConfig.GetBiomeBackgroundFallbacks(biome, timeOfDay, season));
        int defaultIndex = paths.IndexOf("Fishing/Backgrounds/River/Default");
        paths.Insert(defaultIndex, $"Fishing/Backgrounds/River/{season}_Default");

        foreach (string path in paths)
        {
            // Paths become atlas keys by dropping the common prefix, turning slashes into
            // underscores and lowercasing; "Fishing/Backgrounds/River/Default" becomes
            // "fishing_background_river_default".
            string key = "fishing_background_" + path.Substring("Fishing/Backgrounds/".Length).Replace('/', '_').ToLowerInvariant();
            if (!biomeBackgroundCache.TryGetValue(key, out Sprite sprite))
            {
                sprite = db.getSpriteFromAllAtlas(key);
                biomeBackgroundCache[key] = sprite;
            }
            // The first path whose sprite exists wins, so the list order sets the priority.
            if (sprite != null)
            {
                return sprite;
            }
        }
        return null;
    }

    private void UpdateFishSprite()
    {
        // The fish sprite is queried each time rather than cached, and nothing happens before a
        // species is known.
        VisualElement fishSprite = root?.Q<VisualElement>("fish-sprite");
        if (fishSprite == null || currentFishSpecies == null) return;

        Sprite sprite = AtlasIcon.Resolve(GetFishSprite(currentFishSpecies.IconReference));
        if (sprite != null)
        {
            AtlasIcon.Set(fishSprite, sprite, true);
            bool caughtBefore = false;
            PlayerGeneral player = ObjectHelper.Current?.PlayerGeneral;
            if (player != null && player._fishingData != null)
            {
                caughtBefore = player._fishingData.HasCaughtSpecies(currentFishSpecies.ID);
            }
            // Unknown species are shown as a silhouette
            fishSprite.style.unityBackgroundImageTintColor = caughtBefore ? Color.white : Color.black;
        }
    }

    // ==================== LURES ====================

    private void InitializeTestLures()
    {
        // Only hook ids 1 to 4 with a positive count are listed, so hooks the player has none of
        // do not appear.
        testLures.Clear();
        FishingData data = ObjectHelper.Current?.PlayerGeneral?._fishingData;
        if (data != null)
        {
            for (int lureId = 1; lureId <= 4; lureId++)
            {
                int count = data.GetLureCount(lureId);
                if (count > 0)
                {
                    testLures.Add(new LureData { name = FishingConfig.GetLureName(lureId), count = count, materialId = lureId });
                }
            }
        }
        else
        {
            Debug.LogWarning("[WARNING][FishingMinigame] Could not load FishingData, using fallback test lures");
            testLures.Add(new LureData { name = "Copper Hook", count = 50, materialId = 1 });
            testLures.Add(new LureData { name = "Silver Lure", count = 20, materialId = 2 });
            testLures.Add(new LureData { name = "Enchanted Lure", count = 5, materialId = 3 });
            testLures.Add(new LureData { name = "Celestial Lure", count = 1, materialId = 4 });
        }
    }

    private void PopulateLureGrid()
    {
        if (lureGrid == null) return;

        // Bindings under the grid are released before its children are discarded and rebuilt.
        _localization.Unbind(lureGrid);
        lureGrid.Clear();

        for (int i = 0; i < testLures.Count; i++)
        {
            LureData lure = testLures[i];
            // A per-iteration copy of the index, so each click handler selects its own item rather
            // than the loop's last value.
            int index = i;

            var item = new VisualElement();
            item.AddToClassList("lure-item");

            var icon = new VisualElement();
            icon.AddToClassList("lure-icon");
            AtlasIcon.Set(icon, GetMaterialSprite(lure.materialId), true);
            item.Add(icon);

            Label nameLabel = LocalizedLabel(() => FishingLocalization.Hook(lure.materialId));
            nameLabel.AddToClassList("lure-name");

            var copy = new VisualElement();
            copy.AddToClassList("lure-copy");
            var heading = new VisualElement();
            heading.AddToClassList("lure-heading");
            heading.Add(nameLabel);
            copy.Add(heading);
            item.Add(copy);

            // The count is read when the label renders, so RefreshLureGrid and language refreshes
            // pick up the current count.
            Label countLabel = LocalizedLabel(() => $"x{lure.count}");
            countLabel.AddToClassList("lure-count");
            item.Add(countLabel);

            // A hint line is added only when the hook has hint text.
            if (!string.IsNullOrEmpty(FishingLocalization.HookHint(lure.materialId)))
            {
                Label hintLabel = LocalizedLabel(() => FishingLocalization.HookHint(lure.materialId));
                hintLabel.AddToClassList("lure-rarity-hint");
                copy.Add(hintLabel);
            }

            item.RegisterCallback<ClickEvent>(evt => SelectLure(index));
            lureGrid.Add(item);
        }

        Label emptyLabel = root.Q<Label>("empty-lures");
        if (emptyLabel != null)
        {
            // The empty-state message shows only when no hooks are listed, and casting is disabled
            // in that case.
            emptyLabel.style.display = testLures.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        castButton?.SetEnabled(testLures.Count > 0);
        _localization.Refresh();

        // Selecting the first item here means a hook is always selected after a rebuild when any
        // exist; RefreshLuresFromFishingData may then move the selection.
        if (testLures.Count > 0)
        {
            SelectLure(0);
        }
    }

    private Sprite GetMaterialSprite(int materialId)
    {
        // Ids of zero or below return null without caching.
        if (materialId <= 0) return null;
        if (materialSpriteCache.TryGetValue(materialId, out Sprite cached)) return cached;

        Sprite sprite = null;
        if (list_of_resourcesDB.instance != null)
        {
            // Hook ids use the "fishing_hook_{id}" atlas name, e.g. 2 becomes "fishing_hook_2";
            // other ids are looked up as item icons.
            if (FishingConfig.IsValidLure(materialId))
            {
                sprite = list_of_resourcesDB.instance.getSpriteFromAllAtlas($"fishing_hook_{materialId}");
            }
            else
            {
                sprite = list_of_resourcesDB.instance.getItemIcon((material.material_translation)materialId);
            }
        }
        materialSpriteCache[materialId] = sprite;
        return sprite;
    }

    private Sprite GetFishSprite(string iconReference)
    {
        // Empty references return null uncached; found and missing sprites are both cached under
        // the reference string.
        if (string.IsNullOrEmpty(iconReference)) return null;
        if (fishSpriteCache.TryGetValue(iconReference, out Sprite cached)) return cached;

        Sprite sprite = null;
        if (list_of_resourcesDB.instance != null)
        {
            sprite = list_of_resourcesDB.instance.getSpriteFromAllAtlas(iconReference);
        }
        fishSpriteCache[iconReference] = sprite;
        return sprite;
    }

    private void SelectLure(int index)
    {
        // Out-of-range indexes are ignored, leaving the current selection unchanged.
        if (index < 0 || index >= testLures.Count) return;

        selectedLureIndex = index;
        selectedLure = testLures[index];

        int i = 0;
        // Highlights by child position, which relies on the grid children being in testLures
        // order.
        foreach (VisualElement child in lureGrid.Children())
        {
            if (i == index)
                child.AddToClassList("selected");
            else
                child.RemoveFromClassList("selected");
            i++;
        }
    }

    private void RefreshLureGrid()
    {
        int i = 0;
        // Only the count labels are rebound; the items are not rebuilt, so the selection and
        // handlers stay in place.
        foreach (VisualElement child in lureGrid.Children())
        {
            if (i < testLures.Count)
            {
                Label countLabel = child.Q<Label>(className: "lure-count");
                if (countLabel != null)
                {
                    LureData lure = testLures[i];
                    _localization.Bind(countLabel, () => $"x{lure.count}");
                }
            }
            i++;
        }
    }

    // ==================== PHASES ====================

    private void SetPhase(FishingPhase phase)
    {
        // Any held cast pointer is dropped on every phase change, so a stale press cannot fire a
        // cast later.
        castingPointerId = -1;
        currentPhase = phase;

        // Animation is played before the containers switch; the Result phase skips it because
        // ShowResult picks catch or none itself.
        if (TryAnimPhase(phase, out PlayerSkinFrames.FishPhase anim))
        {
            PlayFishingAnimation(anim);
        }

        stateIdle?.RemoveFromClassList("active");
        stateCasting?.RemoveFromClassList("active");
        stateWaiting?.RemoveFromClassList("active");
        stateReeling?.RemoveFromClassList("active");
        stateResult?.RemoveFromClassList("active");

        // Setup runs after the class switch. StartWaitingPhase can itself call ShowResult, which
        // re-enters SetPhase with Result.
        switch (phase)
        {
            case FishingPhase.Idle:
                stateIdle?.AddToClassList("active");
                break;
            case FishingPhase.Casting:
                stateCasting?.AddToClassList("active");
                StartCastingPhase();
                break;
            case FishingPhase.Waiting:
                stateWaiting?.AddToClassList("active");
                StartWaitingPhase();
                break;
            case FishingPhase.Reeling:
                stateReeling?.AddToClassList("active");
                StartReelingPhase();
                break;
            case FishingPhase.Result:
                stateResult?.AddToClassList("active");
                break;
        }
    }

    /// <summary>
    /// Idle maps to None and still returns true, so entering Idle stops the fishing animation; only
    /// Result returns false.
    /// </summary>
    public static bool TryAnimPhase(FishingPhase phase, out PlayerSkinFrames.FishPhase anim)
    {
        switch (phase)
        {
            case FishingPhase.Casting:
                anim = PlayerSkinFrames.FishPhase.Cast;
                break;
            case FishingPhase.Waiting:
                anim = PlayerSkinFrames.FishPhase.Wait;
                break;
            case FishingPhase.Reeling:
                anim = PlayerSkinFrames.FishPhase.Reel;
                break;
            default:
                anim = PlayerSkinFrames.FishPhase.None;
                break;
        }
        return phase != FishingPhase.Result;
    }

    private void PlayFishingAnimation(PlayerSkinFrames.FishPhase anim)
    {
        PlayerAnimatorC animator = ObjectHelper.Current?.PlayerGeneral?.PlayerAnimatorC;
        if (animator == null) return;

        Vector3? spotPosition = null;
        // NetworkClient.spawned is Mirror's client-side table of spawned identities. If the spot
        // is not spawned locally, the animation plays without a target position.
        if (currentFishingSpotNetId != 0u && NetworkClient.spawned.TryGetValue(currentFishingSpotNetId, out NetworkIdentity spot))
        {
            spotPosition = spot.transform.position;
        }
        animator.PlayFishing(anim, spotPosition);
    }

    private void OnCastButtonClicked()
    {
        // Casting needs a selected hook with a positive count.
        if (selectedLure == null || selectedLure.count <= 0) return;

        ObjectHelper.Current?.trigger_SFX_UI("fishing_cast");

        // AFK skips the power bar and casts at a fixed middle distance of 0.5.
        if (isAFKMode)
        {
            castDistance = 0.5f;
            SetPhase(FishingPhase.Waiting);
            return;
        }
        SetPhase(FishingPhase.Casting);
    }

    private void StartCastingPhase()
    {
        // Power restarts at 0 and rises, and the label shows the hold-and-release hint until the
        // first frame replaces it.
        castPower = 0f;
        castingPointerId = -1;
        powerGoingUp = true;
        UpdatePowerBarVisual();
        if (castDistanceLabel != null)
        {
            _localization.Bind(castDistanceLabel, () => ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.fishing.hold.to.charge.release.to.cast.0de7e53f", "HOLD to charge, RELEASE to cast!"));
        }
    }

    /// <summary>
    /// The power swings between minCastDistance and 1 until release. For example, from 0 it reaches
    /// 1 after about 0.83 s, then falls back to 0.1 in 0.75 s.
    /// </summary>
    private void UpdateCastingPhase()
    {
        float dt = Time.deltaTime;
        if (powerGoingUp)
        {
            castPower += powerChargeSpeed * dt;
            if (castPower >= 1f)
            {
                castPower = 1f;
                powerGoingUp = false;
            }
        }
        else
        {
            castPower -= powerChargeSpeed * dt;
            if (castPower <= minCastDistance)
            {
                castPower = minCastDistance;
                powerGoingUp = true;
            }
        }
        UpdatePowerBarVisual();
    }

    private void OnCastingPointerDown(PointerDownEvent evt)
    {
        // Only the primary button of a touch or mouse pointer starts charging, and a second
        // pointer is ignored while one is held.
        if (currentPhase != FishingPhase.Casting || castingPointerId != -1 || evt.button != 0) return;
        if (evt.pointerType != PointerType.touch && evt.pointerType != PointerType.mouse) return;
        castingPointerId = evt.pointerId;
    }

    private void OnCastingPointerUp(PointerUpEvent evt)
    {
        // Only the same pointer that pressed can release. Its current power becomes the cast
        // distance and the line goes out.
        if (currentPhase != FishingPhase.Casting || castingPointerId == -1 || evt.pointerId != castingPointerId || evt.button != 0) return;
        castingPointerId = -1;
        castDistance = castPower;
        SetPhase(FishingPhase.Waiting);
    }

    private void OnCastingPointerCancel(PointerCancelEvent evt)
    {
        // A cancelled pointer frees the slot without casting; the bar keeps swinging and a new
        // press can take over.
        if (evt.pointerId == castingPointerId)
        {
            castingPointerId = -1;
        }
    }

    private void UpdatePowerBarVisual()
    {
        if (powerBarFillContainer != null)
        {
            powerBarFillContainer.style.width = Length.Percent(castPower * 100f);
        }

        if (castDistanceLabel != null && currentPhase == FishingPhase.Casting)
        {
            // Power is bucketed into labels: below 0.3 Short, below 0.6 Medium, below 0.85 Far,
            // else MAX!. 0.72 shows "Far (72%)".
            Func<string> distanceText = () => castPower < 0.3f
                ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.short", "Short")
                : castPower < 0.6f
                    ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.medium", "Medium")
                    : castPower < 0.85f
                        ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.far", "Far")
                        : ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.max", "MAX!");
            _localization.Bind(castDistanceLabel, () => string.Format(
                ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.distance.0.1.f0", "Distance: {0} ({1:F0}%)"),
                distanceText(), castPower * 100f));
        }
    }

    private void StartWaitingPhase()
    {
        // A release flag left over from an earlier session is cleared before a new cast.
        releaseRequested = false;
        PlayerGeneral player = ObjectHelper.Current?.PlayerGeneral;

        // Server-controlled fishing: the server decides when the fish bites
        if (player != null && selectedLure != null && selectedLure.materialId > 0)
        {
            // Server fishing needs a spot id; without one the cast ends at once in a non-escape
            // failure.
            if (currentFishingSpotNetId == 0u)
            {
                Debug.LogWarning("[WARNING][FishingMinigame] No fishing spot selected! Cannot fish without a spot.");
                ShowResult(false, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.move.to.a.spot.to.fish", "Move to a fishing spot to fish."), null, false, null);
                return;
            }
            // The hook count is not decremented here; counts are reloaded from FishingData after
            // the server answers.
            SendStartFishing(player, selectedLure.materialId, castDistance, currentFishingSpotNetId, "");
            biteOccurred = false;
            biteWindowTimer = 0f;
            return;
        }

        // Local fallback
        if (selectedLure != null && selectedLure.count > 0)
        {
            selectedLure.count--;
            RefreshLureGrid();
        }

        biteOccurred = false;
        biteWindowTimer = 0f;
        bobber?.RemoveFromClassList("bobber-shake");
        biteText?.RemoveFromClassList("visible");
        if (biteText != null)
        {
            _localization.Bind(biteText, () => "");
        }

        // A previous bite coroutine is stopped so only one timer can raise a bite.
        if (waitingCoroutine != null)
        {
            StopCoroutine(waitingCoroutine);
        }
        waitingCoroutine = StartCoroutine(WaitForBite());
    }

    private IEnumerator WaitForBite()
    {
        // Longer casts get bites faster
        float baseWait = Mathf.Lerp(maxBiteWait, minBiteWait, castDistance);
        // The wait is randomised within ±30% of the base; for a cast of 1 the base is minBiteWait,
        // 1.5 s, giving 1.05–1.95 s.
        float wait = UnityEngine.Random.Range(baseWait * 0.7f, baseWait * 1.3f);
        yield return new WaitForSeconds(wait);

        biteOccurred = true;
        // Arms the hook window; Update's UpdateBiteWindow counts it down from here.
        biteWindowTimer = hookWindowSeconds;
        ObjectHelper.Current?.trigger_SFX_UI("fishing_bite");
        bobber?.AddToClassList("bobber-shake");

        if (bobberShakeCoroutine != null)
        {
            StopCoroutine(bobberShakeCoroutine);
        }
        bobberShakeCoroutine = StartCoroutine(ShakeBobber());

        if (biteText != null)
        {
            _localization.Bind(biteText, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.bite", "BITE!"));
            biteText.AddToClassList("visible");
        }

        // AFK hooks after 0.1 s. UpdateAFKMode may already have hooked on the previous frame,
        // which stops this coroutine first.
        if (isAFKMode)
        {
            yield return new WaitForSeconds(0.1f);
            OnSuccessfulHook();
        }
    }

    private IEnumerator ShakeBobber()
    {
        if (bobber == null) yield break;

        float elapsed = 0f;
        // Shakes for one second with sine offsets of up to 8 px across and 5 px down, on slightly
        // different frequencies so the path is not a straight line.
        float shakeDuration = 1f;
        float shakeSpeed = 30f;
        // The loop also ends as soon as the phase leaves Waiting, and the bobber is then put back
        // to its rest position.
        while (elapsed < shakeDuration && currentPhase == FishingPhase.Waiting)
        {
            elapsed += Time.deltaTime;
            float offsetX = Mathf.Sin(elapsed * shakeSpeed) * 8f;
            float offsetY = Mathf.Sin(elapsed * shakeSpeed * 1.3f) * 5f;
            bobber.style.translate = new Translate(offsetX, offsetY);
            yield return null;
        }

        if (bobber != null)
        {
            bobber.style.translate = new Translate(0f, 0f);
        }
    }

    private void UpdateBiteWindow()
    {
        biteWindowTimer -= Time.deltaTime;
        // Missing the window ends the attempt through OnFailedHook, which also reports failure to
        // the server when it owns the session.
        if (biteWindowTimer <= 0f)
        {
            OnFailedHook();
        }
    }

    private void OnWaitingTap(ClickEvent evt)
    {
        // Taps before the bite are ignored rather than penalised.
        if (currentPhase != FishingPhase.Waiting) return;
        if (biteOccurred)
        {
            OnSuccessfulHook();
        }
    }

    private void OnSuccessfulHook()
    {
        // The bite coroutine is stopped so its AFK auto-hook cannot hook a second time.
        if (waitingCoroutine != null)
        {
            StopCoroutine(waitingCoroutine);
            waitingCoroutine = null;
        }

        // Reeling is set up before the server is told, so StartReelingPhase sees the server fish
        // data already stored.
        SetPhase(FishingPhase.Reeling);

        if (isServerControlled)
        {
            ObjectHelper.Current?.PlayerGeneral?.CmdFishingReel();
        }

        if (isAFKMode)
        {
            // The AFK aim starts at the middle of the column, 225 px with the 450 px reset height.
            afkTargetY = waterColumnHeight / 2f;
            afkTapTimer = 0f;
        }
    }

    private void OnFailedHook()
    {
        if (waitingCoroutine != null)
        {
            StopCoroutine(waitingCoroutine);
            waitingCoroutine = null;
        }

        // A missed hook is reported to the server as a failed catch, and the session is marked no
        // longer server-controlled.
        if (isServerControlled)
        {
            PlayerGeneral player = ObjectHelper.Current?.PlayerGeneral;
            if (player != null)
            {
                player.CmdCompleteFishing(false, false, false);
            }
            isServerControlled = false;
        }

        // Marked as an escape, so the escape animation plays.
        ShowResult(false, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.too.slow.the.fish.escaped", "Too slow! The fish escaped."), null, true, null);
    }

    private void StartReelingPhase()
    {
        waterColumnHeight = 450f;

        // Server fish keep the difficulty, type, multipliers and species set by
        // StartMinigameWithServerFish; only local fish are generated here.
        if (!isServerControlled)
        {
            serverSpeedMultiplier = 1f;
            serverGravityMultiplier = 1f;
            fishDifficulty = 1f + castDistance * difficultyPerDistance;
            currentFishType = DetermineFishType();

            // With no hook selected, species for hook 1 are used. An empty candidate list falls
            // back to species id 1.
            List<FishSpecies> candidates = FishingConfig.GetFishForLure(selectedLure?.materialId ?? 1);
            if (candidates != null && candidates.Count > 0)
            {
                currentFishSpecies = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            }
            else
            {
                currentFishSpecies = FishingConfig.GetFishSpecies(1);
            }
        }

        UpdateFishSprite();

        int barLevel = 1;
        PlayerGeneral player = ObjectHelper.Current?.PlayerGeneral;
        if (player?._fishingData != null)
        {
            // With skill rules on, the bar level is derived from skill level; otherwise the plain
            // fishing level is used.
            barLevel = FishingSkillRules.On
                ? FishingSkillRules.BarLevel(player._fishingData.SkillLevel())
                : player._fishingData.FishingLevel;
        }

        float barSize = FishingConfig.GetBarSizeForLevel(barLevel);
        float distanceBonus = Mathf.Lerp(shortCastBarBonus, 1f, castDistance);
        // Example: a level bar of B pixels at cast distance 0.5 gives B × 1.25.
        currentCatchBarHeight = barSize * distanceBonus;

        fishBehaviorTimer = 0f;
        fishIsDarting = false;

        // The bar starts 30% up the column (135 px of 450) at rest, and the fish starts somewhere
        // between 30% and 70%.
        catchBarY = waterColumnHeight * 0.3f;
        catchBarVelocity = 0f;
        lastTapTime = 0f;

        fishY = UnityEngine.Random.Range(waterColumnHeight * 0.3f, waterColumnHeight * 0.7f);
        fishTargetY = fishY;

        // Progress starts at 0.15 so a fish does not escape on the first frames.
        progress = 0.15f;
        isPerfectCatch = true;
        timeOutsideCatchBar = 0f;
        gracePeriodTimer = 1.5f;

        // Server fish take treasure only from the stored server data; a missing record means no
        // treasure.
        hasTreasure = isServerControlled
            ? serverFishData != null && serverFishData.treasureSpawned
            : UnityEngine.Random.value < treasureSpawnChance;
        treasureY = waterColumnHeight / 2f;
        treasureDirection = 1f;
        treasureProgress = 0f;
        treasureTimer = treasureDuration;
        treasureCaught = false;

        if (catchBar != null)
        {
            catchBar.style.height = currentCatchBarHeight;
        }

        reelHandleAngle = 0f;
        // Starting lastProgress equal to progress keeps the first frame from counting as reeling
        // in.
        lastProgress = progress;
        if (reelHandle != null)
        {
            reelHandle.style.rotate = new Rotate(new Angle(0f));
        }

        UpdateFishTypeVisual();
        UpdateTreasureVisual();
        UpdatePerfectCatchVisual();
        UpdateReelingVisuals();

        // The reel loop starts only if it is not already playing and has a clip.
        PlayLoopingSound(reelLoopSound, true);
    }

    private FishBehaviorType DetermineFishType()
    {
        // Longer casts shrink the Smooth and Sinker bands. At distance 0 the odds are Smooth 25%,
        // Sinker 25%, Floater 20%, Dart 20%, Mixed 10%; at distance 1 the first two cut-offs fall
        // to 0.13 and 0.44.
        float roll = UnityEngine.Random.value;
        float distanceFactor = castDistance * 0.6f;

        if (roll < 0.25f - distanceFactor * 0.2f) return FishBehaviorType.Smooth;
        if (roll < 0.5f - distanceFactor * 0.1f) return FishBehaviorType.Sinker;
        if (roll < 0.7f) return FishBehaviorType.Floater;
        if (roll < 0.9f) return FishBehaviorType.Dart;
        return FishBehaviorType.Mixed;
    }

    private void UpdateReelingPhase()
    {
        float dt = Time.deltaTime;

        if (waterColumn != null)
        {
            float resolvedHeight = waterColumn.resolvedStyle.height;
            // The laid-out height replaces the 450 px guess only when it is above 100 px and
            // differs by more than 10 px, which avoids chasing small layout jitter.
            if (resolvedHeight > 100f && Mathf.Abs(resolvedHeight - waterColumnHeight) > 10f)
            {
                waterColumnHeight = resolvedHeight;
            }
        }

        // With touches present only new touches count; otherwise a left mouse press does.
        bool tapped = UnityEngine.Input.touchCount > 0 ? AnyTouchBeganThisFrame() : UnityEngine.Input.GetMouseButtonDown(0);
        if (tapped && Time.time - lastTapTime >= tapCooldown)
        {
            catchBarVelocity += tapImpulse;
            lastTapTime = Time.time;
        }

        // Gravity scaled by the server multiplier is applied before the velocity clamp and the
        // move, so a single frame never exceeds the velocity limits.
        catchBarVelocity -= gravity * serverGravityMultiplier * dt;
        catchBarVelocity = Mathf.Clamp(catchBarVelocity, -maxFallVelocity, maxRiseVelocity);
        catchBarY += catchBarVelocity * dt;

        float minY = 0f;
        // The top limit leaves room for the bar's full height inside the column.
        float maxY = waterColumnHeight - currentCatchBarHeight;
        if (catchBarY <= minY)
        {
            catchBarY = minY;
            catchBarVelocity = Mathf.Abs(catchBarVelocity) * bounceDampening;
        }
        else if (catchBarY >= maxY)
        {
            catchBarY = maxY;
            catchBarVelocity = -Mathf.Abs(catchBarVelocity) * bounceDampening;
        }

        // The fish moves after the bar, so the overlap test below uses both positions from this
        // frame.
        UpdateFishBehavior(dt);

        float fishHeight = 40f;
        float fishCenter = fishY + fishHeight / 2f;
        float barBottom = catchBarY;
        float barTop = catchBarY + currentCatchBarHeight;

        // The overlap is inclusive at both edges and tested on the fish centre.
        if (fishCenter >= barBottom && fishCenter <= barTop)
        {
            progress += progressGainRate * dt;
        }
        else
        {
            progress -= progressDecayRate * dt;
            // Time outside the bar counts toward losing the perfect streak only after the grace
            // period.
            if (gracePeriodTimer <= 0f)
            {
                timeOutsideCatchBar += dt;
                if (timeOutsideCatchBar > 0.1f)
                {
                    isPerfectCatch = false;
                    UpdatePerfectCatchVisual();
                }
            }
        }
        progress = Mathf.Clamp01(progress);

        if (hasTreasure && !treasureCaught)
        {
            // Treasure runs only while it exists and is not yet caught. The bar's lower and upper
            // edges are passed in that order.
            UpdateTreasure(dt, barBottom, barTop);
        }

        if (gracePeriodTimer > 0f)
        {
            gracePeriodTimer -= dt;
            // The floor is applied after the clamp, so during grace progress cannot drop below 0.1
            // and the escape test below cannot trigger.
            progress = Mathf.Max(progress, 0.1f);
        }

        if (progress >= 1f)
        {
            PlayLoopingSound(reelLoopSound, false);
            ObjectHelper.Current?.trigger_SFX_UI("fishing_catch");
            // Server catches wait for the server's verdict: the catch is sent after the minimum
            // cast time and a processing screen shows until a reply arrives.
            if (isServerControlled)
            {
                PlayerGeneral player = ObjectHelper.Current?.PlayerGeneral;
                if (player != null)
                {
                    SendCatchAfterFloor(player, isPerfectCatch, treasureCaught);
                }
                ShowProcessing(false);
                return;
            }
            ShowResult(true, BuildResultMessage, null, true, null);
            return;
        }

        // Escape needs empty progress after the grace period. Server sessions report it as a
        // failed catch and wait for the reply.
        if (progress <= 0f && gracePeriodTimer <= 0f)
        {
            PlayLoopingSound(reelLoopSound, false);
            ObjectHelper.Current?.trigger_SFX_UI("fishing_snap");
            if (isServerControlled)
            {
                PlayerGeneral player = ObjectHelper.Current?.PlayerGeneral;
                if (player != null)
                {
                    BeginCatchReplyWait();
                    player.CmdCompleteFishing(false, false, false);
                }
                ShowProcessing(false);
                return;
            }
            ShowResult(false, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.the.fish.got.away", "The fish got away!"), null, true, null);
            return;
        }

        UpdateReelingVisuals();
    }

    // ==================== FISH BEHAVIOR ====================

    private void UpdateFishBehavior(float dt)
    {
        float fishHeight = 40f;
        // Speed is capped at 400 px/s whatever the difficulty or server multiplier.
        float speed = Mathf.Min(baseFishSpeed * fishDifficulty * serverSpeedMultiplier, 400f);
        // The timer is lowered before dispatch for every behaviour type.
        fishBehaviorTimer -= dt;

        switch (currentFishType)
        {
            case FishBehaviorType.Smooth:
                UpdateSmoothFish(dt, speed, fishHeight);
                break;
            case FishBehaviorType.Sinker:
                UpdateSinkerFish(dt, speed, fishHeight);
                break;
            case FishBehaviorType.Floater:
                UpdateFloaterFish(dt, speed, fishHeight);
                break;
            case FishBehaviorType.Dart:
                UpdateDartFish(dt, speed, fishHeight);
                break;
            case FishBehaviorType.Mixed:
                UpdateMixedFish(dt, speed, fishHeight);
                break;
        }
    }

    private void UpdateSmoothFish(float dt, float speed, float fishHeight)
    {
        // A new target is picked when the fish is within 5 px of the old one, or within 20 px once
        // the timer has run out.
        float distance = Mathf.Abs(fishTargetY - fishY);
        if (distance <= 5f || (fishBehaviorTimer <= 0f && distance <= 20f))
        {
            fishTargetY = UnityEngine.Random.Range(0f, waterColumnHeight - fishHeight);
            fishBehaviorTimer = UnityEngine.Random.Range(1.5f, 3f);
        }
        // Dividing by the distance makes the lerp move about speed × 0.6 per second while the
        // target is at least 50 px away, e.g. 90 px/s at speed 150, and ease in proportionally
        // below that.
        float lerpSpeed = speed * 0.6f / Mathf.Max(distance, 50f);
        fishY = Mathf.Lerp(fishY, fishTargetY, lerpSpeed * dt);
        fishY = Mathf.Clamp(fishY, 0f, waterColumnHeight - fishHeight);
    }

    private void UpdateSinkerFish(float dt, float speed, float fishHeight)
    {
        float delta = fishTargetY - fishY;
        float distance = Mathf.Abs(delta);
        // 70% of new targets lie 50–150 px lower and the rest 80–200 px higher, both kept inside
        // the column.
        if (distance <= 5f || (fishBehaviorTimer <= 0f && distance <= 20f))
        {
            if (UnityEngine.Random.value < 0.7f)
                fishTargetY = Mathf.Max(0f, fishY - UnityEngine.Random.Range(50f, 150f));
            else
                fishTargetY = Mathf.Min(waterColumnHeight - fishHeight, fishY + UnityEngine.Random.Range(80f, 200f));
            fishBehaviorTimer = UnityEngine.Random.Range(0.8f, 2f);
        }
        // Moving down uses sinkerSpeed × difficulty, and moving up uses half the general speed.
        // Mathf.Sign returns 1 for zero, so a fish exactly on target counts as moving up.
        float moveSpeed = Mathf.Sign(delta) < 0f ? sinkerSpeed * fishDifficulty : speed * 0.5f;
        float lerpSpeed = moveSpeed / Mathf.Max(distance, 30f);
        fishY = Mathf.Lerp(fishY, fishTargetY, lerpSpeed * dt);
        fishY = Mathf.Clamp(fishY, 0f, waterColumnHeight - fishHeight);
    }

    private void UpdateFloaterFish(float dt, float speed, float fishHeight)
    {
        float delta = fishTargetY - fishY;
        float distance = Mathf.Abs(delta);
        // Mirror of the Sinker: 70% of targets are 50–150 px higher and the rest 80–200 px lower.
        if (distance <= 5f || (fishBehaviorTimer <= 0f && distance <= 20f))
        {
            if (UnityEngine.Random.value < 0.7f)
                fishTargetY = Mathf.Min(waterColumnHeight - fishHeight, fishY + UnityEngine.Random.Range(50f, 150f));
            else
                fishTargetY = Mathf.Max(0f, fishY - UnityEngine.Random.Range(80f, 200f));
            fishBehaviorTimer = UnityEngine.Random.Range(0.8f, 2f);
        }
        // The fast direction is upward here. Because Mathf.Sign(0) is 1, a fish exactly on target
        // uses the fast speed.
        float moveSpeed = Mathf.Sign(delta) > 0f ? sinkerSpeed * fishDifficulty : speed * 0.5f;
        float lerpSpeed = moveSpeed / Mathf.Max(distance, 30f);
        fishY = Mathf.Lerp(fishY, fishTargetY, lerpSpeed * dt);
        fishY = Mathf.Clamp(fishY, 0f, waterColumnHeight - fishHeight);
    }

    private void UpdateDartFish(float dt, float speed, float fishHeight)
    {
        // While darting the fish moves at a constant speed with no target; within 20 px of an edge
        // it is clamped and turned back.
        if (fishIsDarting)
        {
            fishY += fishDartDirection * speed * dartSpeedMultiplier * dt;

            float edgeMargin = 20f;
            if (fishY <= edgeMargin)
            {
                fishY = Mathf.Max(0f, fishY);
                if (fishDartDirection < 0f) fishDartDirection = 1f;
            }
            else if (fishY >= waterColumnHeight - fishHeight - edgeMargin)
            {
                fishY = Mathf.Min(waterColumnHeight - fishHeight, fishY);
                if (fishDartDirection > 0f) fishDartDirection = -1f;
            }

            // When the dart timer ends, a pause of about dartPauseDuration follows. The timer
            // starts at 0 when reeling begins, so the first dart starts on the first frame.
            if (fishBehaviorTimer <= 0f)
            {
                fishIsDarting = false;
                fishBehaviorTimer = dartPauseDuration * UnityEngine.Random.Range(0.9f, 1.1f);
            }
        }
        else if (fishBehaviorTimer <= 0f)
        {
            fishIsDarting = true;
            // In the bottom 30% the fish always darts up, in the top 30% always down, and in
            // between it picks at random.
            if (fishY < waterColumnHeight * 0.3f)
                fishDartDirection = 1f;
            else if (fishY > waterColumnHeight * 0.7f)
                fishDartDirection = -1f;
            else
                fishDartDirection = UnityEngine.Random.value > 0.5f ? 1f : -1f;
            fishBehaviorTimer = dartDuration * UnityEngine.Random.Range(0.9f, 1.3f);
        }
    }

    private void UpdateMixedFish(float dt, float speed, float fishHeight)
    {
        float distance = Mathf.Abs(fishTargetY - fishY);
        // Retargets within 30 px once the timer is done, choosing a random spot, a move away from
        // the nearer half, a drop or a rise.
        if (distance <= 5f || (fishBehaviorTimer <= 0f && distance <= 30f))
        {
            switch (UnityEngine.Random.Range(0, 4))
            {
                case 0:
                    fishTargetY = UnityEngine.Random.Range(0f, waterColumnHeight - fishHeight);
                    break;
                case 1:
                    if (fishY < waterColumnHeight * 0.5f)
                        fishTargetY = Mathf.Min(waterColumnHeight - fishHeight, fishY + UnityEngine.Random.Range(80f, 150f));
                    else
                        fishTargetY = Mathf.Max(0f, fishY - UnityEngine.Random.Range(80f, 150f));
                    break;
                case 2:
                    fishTargetY = Mathf.Max(0f, fishY - UnityEngine.Random.Range(80f, 180f));
                    break;
                case 3:
                    fishTargetY = Mathf.Min(waterColumnHeight - fishHeight, fishY + UnityEngine.Random.Range(80f, 180f));
                    break;
            }
            fishBehaviorTimer = UnityEngine.Random.Range(0.6f, 1.5f);
        }
        // Moves at the full speed while at least 40 px from the target, then eases in.
        float lerpSpeed = speed / Mathf.Max(distance, 40f);
        fishY = Mathf.Lerp(fishY, fishTargetY, lerpSpeed * dt);
        fishY = Mathf.Clamp(fishY, 0f, waterColumnHeight - fishHeight);
    }

    private void UpdateTreasure(float dt, float catchBarTop, float catchBarBottom)
    {
        // When the timer runs out the treasure vanishes and its icon and progress bar hide.
        treasureTimer -= dt;
        if (treasureTimer <= 0f)
        {
            hasTreasure = false;
            UpdateTreasureVisual();
            return;
        }

        // The treasure bounces between the bottom and 40 px below the column top at a constant
        // speed.
        treasureY += treasureDirection * treasureSpeed * dt;
        if (treasureY <= 0f)
        {
            treasureY = 0f;
            treasureDirection = 1f;
        }
        else if (treasureY >= waterColumnHeight - 40f)
        {
            treasureY = waterColumnHeight - 40f;
            treasureDirection = -1f;
        }

        float treasureCenter = treasureY + 20f;
        // Given the arguments from UpdateReelingPhase, this tests whether the 40 px treasure's
        // centre lies between the bar's lower and upper edges.
        if (treasureCenter >= catchBarTop && treasureCenter <= catchBarBottom)
        {
            treasureProgress += 0.25f * dt;
            if (treasureProgress >= treasureCatchThreshold)
            {
                // Once caught the flag stays set; UpdateReelingPhase stops calling this method and
                // the treasure hides.
                treasureCaught = true;
            }
        }
        else
        {
            treasureProgress -= 0.1f * dt;
        }
        treasureProgress = Mathf.Clamp01(treasureProgress);
        UpdateTreasureVisual();
    }

    private string BuildResultMessage()
    {
        string message = ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.you.caught.a.fish", "You caught a fish!");
        // A perfect catch replaces the base message rather than adding to it; treasure lines are
        // then added to whichever message was chosen.
        if (isPerfectCatch)
        {
            message = ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.perfect.catch.bonus.xp", "PERFECT CATCH!\n+Bonus XP!");
        }
        if (treasureCaught)
        {
            message += ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.treasure.obtained", "\nTreasure obtained!");
        }
        else if (hasTreasure)
        {
            message += ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.missed.the.treasure", "\n(Missed the treasure...)");
        }
        return message;
    }

    // ==================== REELING VISUALS ====================

    private void UpdateFishTypeVisual()
    {
        if (fishTypeLabel == null) return;

        // All behaviour classes are removed before the current one is added, so the label carries
        // exactly one.
        fishTypeLabel.RemoveFromClassList("fish-smooth");
        fishTypeLabel.RemoveFromClassList("fish-sinker");
        fishTypeLabel.RemoveFromClassList("fish-floater");
        fishTypeLabel.RemoveFromClassList("fish-dart");
        fishTypeLabel.RemoveFromClassList("fish-mixed");

        switch (currentFishType)
        {
            case FishBehaviorType.Smooth:
                _localization.Bind(fishTypeLabel, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.smooth", "Smooth"));
                fishTypeLabel.AddToClassList("fish-smooth");
                break;
            case FishBehaviorType.Sinker:
                _localization.Bind(fishTypeLabel, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.sinker", "Sinker"));
                fishTypeLabel.AddToClassList("fish-sinker");
                break;
            case FishBehaviorType.Floater:
                _localization.Bind(fishTypeLabel, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.floater", "Floater"));
                fishTypeLabel.AddToClassList("fish-floater");
                break;
            case FishBehaviorType.Dart:
                _localization.Bind(fishTypeLabel, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.dart", "Dart!"));
                fishTypeLabel.AddToClassList("fish-dart");
                break;
            case FishBehaviorType.Mixed:
                _localization.Bind(fishTypeLabel, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.difficulty.element.mix", "Mixed"));
                fishTypeLabel.AddToClassList("fish-mixed");
                break;
        }
    }

    private void UpdateTreasureVisual()
    {
        if (treasureIcon != null)
        {
            // The icon shows only while treasure exists and is uncaught, and it is placed from the
            // bottom like the fish.
            treasureIcon.style.display = hasTreasure && !treasureCaught ? DisplayStyle.Flex : DisplayStyle.None;
            treasureIcon.style.bottom = treasureY;
            treasureIcon.style.top = StyleKeyword.Auto;
            // The glow class marks treasure that is more than half filled.
            if (treasureProgress > 0.5f)
                treasureIcon.AddToClassList("treasure-glowing");
            else
                treasureIcon.RemoveFromClassList("treasure-glowing");
        }

        if (treasureProgressContainer != null)
        {
            if (hasTreasure && !treasureCaught)
                treasureProgressContainer.AddToClassList("visible");
            else
                treasureProgressContainer.RemoveFromClassList("visible");
        }

        if (treasureProgressFill != null)
        {
            treasureProgressFill.style.width = Length.Percent(treasureProgress * 100f);
        }
    }

    private void UpdatePerfectCatchVisual()
    {
        if (perfectCatchLabel == null) return;

        // While perfect the label shows PERFECT with its active class; otherwise both its text and
        // the class are cleared.
        if (isPerfectCatch)
        {
            _localization.Bind(perfectCatchLabel, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.perfect", "PERFECT"));
            perfectCatchLabel.AddToClassList("perfect-active");
            return;
        }
        _localization.Bind(perfectCatchLabel, () => "");
        perfectCatchLabel.RemoveFromClassList("perfect-active");
    }

    private void UpdateReelingVisuals()
    {
        if (catchBar != null)
        {
            // Height is reapplied every frame so a change of bar size shows without a separate
            // call.
            catchBar.style.bottom = catchBarY;
            catchBar.style.top = StyleKeyword.Auto;
            catchBar.style.height = currentCatchBarHeight;
        }

        if (fishIcon != null)
        {
            fishIcon.style.bottom = fishY;
            fishIcon.style.top = StyleKeyword.Auto;
        }

        if (progressBarFill != null)
        {
            progressBarFill.style.height = Length.Percent(progress * 100f);
            progressBarFill.RemoveFromClassList("low");
            progressBarFill.RemoveFromClassList("medium");
            progressBarFill.RemoveFromClassList("high");
            // Progress colour bands: below 0.33 low, below 0.66 medium, otherwise high.
            if (progress < 0.33f)
                progressBarFill.AddToClassList("low");
            else if (progress < 0.66f)
                progressBarFill.AddToClassList("medium");
            else
                progressBarFill.AddToClassList("high");
        }

        if (progressPercent != null)
        {
            _localization.Bind(progressPercent, () => $"{progress * 100f:F0}%");
        }

        if (reelFillingMask != null)
        {
            float maxFillHeight = 290f;
            reelFillingMask.style.height = new Length(progress * maxFillHeight, LengthUnit.Pixel);
        }

        UpdateReelHandleRotation();
    }

    private void UpdateReelHandleRotation()
    {
        if (reelHandle == null) return;

        float dt = Time.deltaTime;
        // Compared against the last visual update rather than the last physics step, so the handle
        // spins only while progress is actually rising.
        bool reelingIn = progress > lastProgress;
        lastProgress = progress;

        if (reelingIn)
            reelHandleAngle -= REEL_HANDLE_ROTATE_SPEED * dt;
        else
            reelHandleAngle += REEL_HANDLE_RETURN_SPEED * dt;

        // Wrapping by 360 keeps the angle bounded without changing how the handle looks.
        if (reelHandleAngle > 360f) reelHandleAngle -= 360f;
        if (reelHandleAngle < -360f) reelHandleAngle += 360f;

        reelHandle.style.rotate = new Rotate(new Angle(reelHandleAngle));
    }

    // ==================== RESULT ====================

    private void ShowResult(bool success, Func<string> message, Func<string> fishName = null, bool escaped = true, Func<string> title = null)
    {
        // Switching to Result runs first, and its animation skip lets this method choose catch or
        // no animation below.
        SetPhase(FishingPhase.Result);

        // Only failures marked as escapes play the escape animation. Errors, cancellations and
        // missing spots pass false.
        if (!success && escaped)
        {
            ObjectHelper.Current?.PlayerGeneral?.PlayerAnimatorC?.PlayFishingEscape();
        }
        PlayFishingAnimation(success ? PlayerSkinFrames.FishPhase.Catch : PlayerSkinFrames.FishPhase.None);

        // The AFK continue delay restarts from each result, and AFK tallies are updated before the
        // message is built so the summary includes this attempt.
        afkDelayTimer = 0f;
        if (isAFKMode)
        {
            if (success)
                afkFishCaught++;
            else
                afkFishLost++;
        }

        if (resultTitle != null)
        {
            resultTitle.RemoveFromClassList("success");
            resultTitle.RemoveFromClassList("failure");
            if (success)
            {
                _localization.Bind(resultTitle, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.catch", "CATCH!"));
                resultTitle.AddToClassList("success");
            }
            else if (title != null)
            {
                _localization.Bind(resultTitle, title);
            }
            else
            {
                _localization.Bind(resultTitle, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.failed", "FAILED"));
                resultTitle.AddToClassList("failure");
            }
        }

        if (resultMessage != null)
        {
            // In AFK the message is wrapped with the running caught/lost totals.
            if (isAFKMode)
            {
                _localization.Bind(resultMessage, () => string.Format(
                    ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.0.afk.1.caught.2.lost", "{0}\n\nAFK: {1} caught, {2} lost"),
                    message(), afkFishCaught, afkFishLost));
            }
            else
            {
                _localization.Bind(resultMessage, () => message());
            }
        }

        if (resultFishName != null)
        {
            // A success without a supplied name shows a generic fish name; failures show no name.
            _localization.Bind(resultFishName, () => success
                ? (fishName != null ? fishName() : ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.common.fish", "Common Fish"))
                : "");
        }

        // The fish display is visible only on success.
        VisualElement fishDisplay = root.Q<VisualElement>("result-fish-display");
        if (fishDisplay != null)
        {
            fishDisplay.style.display = success ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    private void ShowProcessing(bool timedOut = false)
    {
        // Shows a waiting state in the Result container. With timedOut, the title is cleared and
        // the message reports the timeout.
        SetPhase(FishingPhase.Result);

        if (resultTitle != null)
        {
            resultTitle.RemoveFromClassList("success");
            resultTitle.RemoveFromClassList("failure");
            _localization.Bind(resultTitle, () => timedOut
                ? string.Empty
                : ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.processing", "Processing..."));
        }

        if (resultMessage != null)
        {
            _localization.Bind(resultMessage, () => timedOut
                ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.fishing.session.timed.out", "Fishing session timed out.")
                : ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.waiting.for.server", "Waiting for server..."));
        }

        VisualElement fishDisplay = root.Q<VisualElement>("result-fish-display");
        if (fishDisplay != null)
        {
            fishDisplay.style.display = DisplayStyle.None;
        }
    }

    private void OnContinueClicked()
    {
        // Continue does nothing while a catch reply is pending; SetCatchAwaitingServer also
        // disables the button then.
        if (catchAwaitingServer) return;

        HideFishTooltip();
        // The level display refreshes here so XP gained from the last catch appears before the
        // next cast.
        UpdateFishingLevelDisplay();
        afkDelayTimer = 0f;
        SetPhase(FishingPhase.Idle);
    }

    private void OnReleaseButtonClicked()
    {
        // Release only works while reeling.
        if (currentPhase != FishingPhase.Reeling) return;

        // The server is told about a failed catch, and releaseRequested lets a failure reply that
        // arrives later keep the release wording.
        if (isServerControlled)
        {
            PlayerGeneral player = ObjectHelper.Current?.PlayerGeneral;
            if (player != null)
            {
                player.CmdCompleteFishing(false, false, false);
            }
        }

        releaseRequested = true;
        ShowResult(false,
            () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.you.released.the.fish", "You released the fish."),
            () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.released", "Released"),
            true,
            () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.released", "Released"));
        // Server control ends immediately, so Hide and a later cast do not treat the released fish
        // as still active.
        isServerControlled = false;
    }

    // ==================== AUDIO ====================

    private void PlaySound(AudioSource source)
    {
        if (source != null && source.clip != null)
        {
            source.Play();
        }
    }

    private void PlayLoopingSound(AudioSource source, bool play)
    {
        if (source == null) return;

        if (play)
        {
            // A playing loop is not restarted, and a source without a clip is left silent.
            if (!source.isPlaying && source.clip != null)
            {
                source.loop = true;
                source.Play();
            }
        }
        else
        {
            source.Stop();
        }
    }

    // ==================== SHOW / HIDE ====================

    public void Show()
    {
        // Opening without a spot clears the spot id, so a server cast from this view ends at the
        // "move to a spot" result.
        currentFishingSpotNetId = 0u;
        if (overlay != null)
        {
            overlay.style.display = DisplayStyle.Flex;
        }
        RefreshLuresFromFishingData();
        UpdateFishingLevelDisplay();
        SetPhase(FishingPhase.Idle);
    }

    public void ShowWithFishingSpot(uint fishingSpotNetId)
    {
        // Opening from a spot keeps its network id for the start request and for aiming the player
        // animation.
        currentFishingSpotNetId = fishingSpotNetId;
        if (overlay != null)
        {
            overlay.style.display = DisplayStyle.Flex;
        }
        RefreshLuresFromFishingData();
        UpdateFishingLevelDisplay();
        SetPhase(FishingPhase.Idle);
    }

    public void Hide()
    {
        // Popups are hidden and AFK turned off first, so nothing automatic acts during the
        // teardown that follows.
        HideFishTooltip();
        HideLevelUpPopup();

        if (isAFKMode)
        {
            isAFKMode = false;
            if (afkToggle != null)
            {
                afkToggle.value = false;
            }
        }

        // The server session is cancelled only when one is live mid-attempt or a catch reply is
        // pending; Idle and Result close without a cancel.
        if (CancelOnClose(isServerControlled, currentPhase, catchAwaitingServer))
        {
            PlayerGeneral player = ObjectHelper.Current?.PlayerGeneral;
            if (player != null)
            {
                player.CmdCancelFishing();
            }
            isServerControlled = false;
        }

        // Any delayed catch and reply deadline are dropped, so closing during the wait cannot send
        // a catch later.
        ClearPendingCatch();
        biteOccurred = false;
        biteWindowTimer = 0f;
        releaseRequested = false;
        SetPhase(FishingPhase.Idle);
        PlayFishingAnimation(PlayerSkinFrames.FishPhase.None);
        currentFishingSpotNetId = 0u;

        if (overlay != null)
        {
            overlay.style.display = DisplayStyle.None;
        }

        // All coroutines, including bite, shake and delayed catch, stop after the phase reset; the
        // reel loop is silenced last.
        StopAllCoroutines();
        PlayLoopingSound(reelLoopSound, false);
    }

    public void Toggle()
    {
        // Uses the resolved style, so a hidden overlay opens and any other state closes; a missing
        // overlay is treated as open and Hide runs.
        bool hidden = overlay != null && overlay.resolvedStyle.display == DisplayStyle.None;
        if (hidden)
        {
            Show();
            return;
        }
        Hide();
    }

    // ==================== SERVER INTEGRATION ====================

    public void StartMinigameWithServerFish(FishingMinigameData fishData)
    {
        // Fish data is ignored while the overlay is closed.
        if (!(overlay != null && overlay.style.display == DisplayStyle.Flex)) return;

        // After a timeout, only a bite for a cast still waiting under server control is accepted;
        // anything else is a late reply and is dropped.
        if (_discardExpiredCatchReplies)
        {
            if (!isServerControlled || currentPhase != FishingPhase.Waiting) return;
        }

        _discardExpiredCatchReplies = false;
        _fishingReplyDeadline = 0d;
        // The acceptance time is recorded in real time; SendCatchAfterFloor measures the minimum
        // cast time from it.
        castAcceptedRealtime = Time.realtimeSinceStartup;

        serverFishData = fishData;
        isServerControlled = true;
        currentFishSpecies = FishingConfig.GetFishSpecies(fishData.speciesId);
        RefreshLuresFromFishingData();

        // The server's difficulty, movement pattern, treasure and speed and gravity multipliers
        // replace the local values that StartReelingPhase would otherwise roll.
        fishDifficulty = fishData.difficultyModifier;
        currentFishType = ConvertMovementPattern(fishData.movementPattern);
        hasTreasure = fishData.treasureSpawned;
        serverSpeedMultiplier = fishData.baseSpeed;
        serverGravityMultiplier = fishData.gravityMultiplier;

        UpdateFishSprite();
        // Lure counts are reloaded above because the server has now used a hook; the bite
        // animation then runs as a coroutine.
        StartCoroutine(ShowServerBiteAnimation());
    }

    private IEnumerator ShowServerBiteAnimation()
    {
        // Sets Waiting without SetPhase so the start request in StartWaitingPhase is not sent
        // again, and shows the waiting container by hand.
        currentPhase = FishingPhase.Waiting;
        stateIdle?.RemoveFromClassList("active");
        stateCasting?.RemoveFromClassList("active");
        stateWaiting?.AddToClassList("active");
        stateReeling?.RemoveFromClassList("active");
        stateResult?.RemoveFromClassList("active");

        biteOccurred = false;
        biteWindowTimer = 0f;
        bobber?.RemoveFromClassList("bobber-shake");
        biteText?.RemoveFromClassList("visible");
        if (biteText != null)
        {
            _localization.Bind(biteText, () => "");
        }

        // The server bite follows a short random delay of 0.3–0.8 s, much shorter than the local
        // wait.
        yield return new WaitForSeconds(UnityEngine.Random.Range(0.3f, 0.8f));

        biteOccurred = true;
        biteWindowTimer = hookWindowSeconds;
        ObjectHelper.Current?.trigger_SFX_UI("fishing_bite");
        bobber?.AddToClassList("bobber-shake");

        if (bobberShakeCoroutine != null)
        {
            StopCoroutine(bobberShakeCoroutine);
        }
        bobberShakeCoroutine = StartCoroutine(ShakeBobber());

        if (biteText != null)
        {
            _localization.Bind(biteText, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.bite", "BITE!"));
            biteText.AddToClassList("visible");
        }

        if (isAFKMode)
        {
            yield return new WaitForSeconds(0.1f);
            // Unlike the local path, AFK re-checks that the phase is still Waiting with a bite
            // before hooking, since a hook may already have happened during the delay.
            if (currentPhase == FishingPhase.Waiting && biteOccurred)
            {
                OnSuccessfulHook();
            }
        }
    }

    private FishBehaviorType ConvertMovementPattern(int movementPattern)
    {
        // Several server patterns collapse onto one local behaviour: Dart and Dash both dart,
        // Jitter and Mixed both mix, and SlowSine and unknown values move smoothly.
        switch ((FishMovementPattern)movementPattern)
        {
            case FishMovementPattern.Sinker:
                return FishBehaviorType.Sinker;
            case FishMovementPattern.Floater:
                return FishBehaviorType.Floater;
            case FishMovementPattern.Dart:
            case FishMovementPattern.Dash:
                return FishBehaviorType.Dart;
            case FishMovementPattern.Jitter:
            case FishMovementPattern.Mixed:
                return FishBehaviorType.Mixed;
            case FishMovementPattern.SlowSine:
            default:
                return FishBehaviorType.Smooth;
        }
    }

    public void ShowServerResult(bool success, int fishSpeciesId, float weight, float length, float qualityScore, int expGained, bool perfectCatch, bool treasureCaught, bool isNewRecord)
    {
        // Replies that arrive after the deadline has expired are dropped.
        if (_discardExpiredCatchReplies) return;

        // Clearing the pending catch also ends the reply deadline and re-enables Continue before
        // the result shows.
        ClearPendingCatch();
        FishingData data = ObjectHelper.Current?.PlayerGeneral?._fishingData;
        UpdateFishingLevelDisplay();

        if (success)
        {
            FishSpecies species = FishingConfig.GetFishSpecies(fishSpeciesId);
            Func<string> fishName = () => species != null
                ? FishingLocalization.Name(species)
                : string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.fish.0", "Fish #{0}"), fishSpeciesId);
            Func<string> message = () =>
            {
                // The message builds weight, length, quality and XP, then adds a line for each
                // flag that is set.
                string text = $"{weight:F2}kg, {length:F1}cm\n";
                text += string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.quality.0.f0.100", "Quality: {0:F0}/100\n"), qualityScore);
                text += string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.0.xp", "+{0} XP"), expGained);
                if (perfectCatch)
                    text += ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.perfect.catch", "\nPERFECT CATCH!");
                if (treasureCaught)
                    text += ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.treasure.caught", "\nTreasure caught!");
                if (isNewRecord)
                    text += ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.new.record", "\nNEW RECORD!");
                return text;
            };

            if (resultFishSprite != null && species != null)
            {
                Sprite sprite = AtlasIcon.Resolve(GetFishSprite(species.IconReference));
                if (sprite != null)
                {
                    AtlasIcon.Set(resultFishSprite, sprite, true);
                    resultFishSprite.style.unityBackgroundImageTintColor = Color.white;
                }
            }

            ShowResult(true, message, fishName, true, null);

            // First catch of this species: show the details popup
            if (species != null && data?.FishCaught != null
                && data.FishCaught.TryGetValue(fishSpeciesId, out int caughtCount) && caughtCount == 1)
            {
                ShowFishTooltip(species, weight, length, qualityScore, expGained);
            }
        }
        else if (releaseRequested)
        {
            ShowResult(false,
                () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.you.released.the.fish", "You released the fish."),
                () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.released", "Released"),
                true,
                () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.released", "Released"));
        }
        else
        {
            ShowResult(false,
                () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.the.fish.got.away", "The fish got away!"),
                () => "???",
                true,
                null);
        }

        // The release flag, server control and lure counts are all reset after every server
        // result.
        releaseRequested = false;
        isServerControlled = false;
        RefreshLuresFromFishingData();
    }

    private void SendCatchAfterFloor(PlayerGeneral playerGeneral, bool perfect, bool treasure)
    {
        // With skill rules on, the catch is held until MinCastSeconds plus 0.5 s after acceptance.
        // For example, accepted at 10.0 with a minimum of M and caught at 11.0, the wait is M −
        // 0.5 s; zero or less sends at once.
        float wait = FishingSkillRules.On
            ? castAcceptedRealtime + FishingSkillRules.MinCastSeconds + 0.5f - Time.realtimeSinceStartup
            : 0f;
        // Continue is disabled from this moment, before the possibly delayed send.
        SetCatchAwaitingServer(true);
        if (wait <= 0f)
        {
            SendCatch(playerGeneral, perfect, treasure);
            return;
        }
        pendingCatchSend = StartCoroutine(SendCatchLater(playerGeneral, wait, perfect, treasure));
    }

    private void ClearPendingCatch()
    {
        // Stops a delayed send, disarms the deadline and re-enables Continue; it is safe to call
        // with nothing pending.
        if (pendingCatchSend != null)
        {
            StopCoroutine(pendingCatchSend);
            pendingCatchSend = null;
        }
        _fishingReplyDeadline = 0d;
        SetCatchAwaitingServer(false);
    }

    private IEnumerator SendCatchLater(PlayerGeneral playerGeneral, float wait, bool perfect, bool treasure)
    {
        // Real-time wait, so time-scale changes do not shorten the delay the server expects.
        yield return new WaitForSecondsRealtime(wait);
        pendingCatchSend = null;
        SendCatch(playerGeneral, perfect, treasure);
    }

    private void SendCatch(PlayerGeneral playerGeneral, bool perfect, bool treasure)
    {
        // The 30-second reply deadline is armed just before the command, so a lost reply ends in
        // the timeout screen.
        BeginCatchReplyWait();
        if (playerGeneral != null)
        {
            playerGeneral.CmdCompleteFishing(true, perfect, treasure);
        }
    }

    private void BeginCatchReplyWait()
    {
        SetCatchAwaitingServer(true);
        ArmFishingReplyDeadline();
    }

    private void ArmFishingReplyDeadline()
    {
        // The deadline is 30 seconds of real time after now; Update checks it every frame while it
        // is above zero.
        _fishingReplyDeadline = Time.realtimeSinceStartupAsDouble + 30d;
    }

    private void ExpireFishingReply(double now)
    {
        // Nothing happens while the deadline is unarmed (zero) or still in the future.
        if (_fishingReplyDeadline <= 0d || now < _fishingReplyDeadline) return;

        // The discard flag is set first so that replies arriving during or after this teardown are
        // ignored; the server session is then cancelled and the timeout screen shown.
        _discardExpiredCatchReplies = true;
        ClearPendingCatch();
        CancelServerFishing();
        releaseRequested = false;
        afkDelayTimer = 0f;
        PlayFishingAnimation(PlayerSkinFrames.FishPhase.None);
        ShowProcessing(true);
    }

    private bool IsRetryCastRefusal(string errorCode)
    {
        // These codes are treated as refusals of a fresh cast, and only while the session is
        // server-controlled and still waiting. HandleServerError lets them through even after a
        // timeout.
        return isServerControlled && currentPhase == FishingPhase.Waiting
            && (errorCode == "too_fast"
                || errorCode == "rate_limited"
                || errorCode == "fishing_already_active"
                || errorCode == "fishing_system_unavailable"
                || errorCode == "spot_depleted"
                || errorCode == "Fishing spot not found."
                || errorCode == "invalid_lure"
                || errorCode == "invalid_bait"
                || errorCode == "no_lure"
                || errorCode == "no_bait"
                || errorCode == "fishing_level_low"
                || errorCode == "no_fish_available"
                || errorCode == "server.material.cap.full"
                || errorCode == "material_room_retry");
    }

    public static bool CancelOnClose(bool serverControlled, FishingPhase phase, bool catchAwaitingServer)
    {
        // True only for a server session that is awaiting a catch reply or is in Casting, Waiting
        // or Reeling. Example: server-controlled in Result with no pending reply gives false.
        return serverControlled && (catchAwaitingServer || (phase != FishingPhase.Idle && phase != FishingPhase.Result));
    }

    private void SetCatchAwaitingServer(bool awaiting)
    {
        // The Continue button's enabled state always follows this flag.
        catchAwaitingServer = awaiting;
        continueButton?.SetEnabled(!awaiting);
    }

    public void HandleServerError(string errorCode)
    {
        // After a timeout only retry-style refusals are handled; other errors are late replies and
        // are dropped.
        if (_discardExpiredCatchReplies && !IsRetryCastRefusal(errorCode)) return;

        _discardExpiredCatchReplies = false;
        ClearPendingCatch();

        // This code returns to Idle quietly with no error screen, ending server control.
        if (errorCode == "material_room_retry")
        {
            isServerControlled = false;
            releaseRequested = false;
            SetPhase(FishingPhase.Idle);
            return;
        }

        Debug.LogWarning("[WARNING][FishingMinigame] Server error: " + errorCode);

        Func<string> message = () =>
        {
            switch (errorCode)
            {
                case "fishing_system_unavailable":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.fishing.is.temporarily.unavailable", "Fishing is temporarily unavailable.");
                case "server.material.cap.full":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("server.material.cap.full", "This material is full. Use some first.");
                case "spot_depleted":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.no.fish.remain.at.this.spot", "No fish remain at this spot.");
                case "invalid_fish_species":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.this.fish.is.unavailable", "This fish is unavailable.");
                case "fishing_already_active":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.already.fishing", "Already fishing!");
                case "invalid_lure":
                case "invalid_bait":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.invalid.lure.selected", "Invalid hook selected.");
                case "no_lure":
                case "no_bait":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.no.lures.available.craft.some.lures.first", "No hooks available! Craft some hooks first.");
                case "no_fish_available":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.no.fish.bite.in.this.area", "This hook catches nothing here. Try another hook or distance.");
                case "no_active_session":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.fishing.session.expired", "Fishing session expired.");
                case "rate_limited":
                case "too_fast":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.please.wait.before.casting.again", "Please wait before casting again.");
                case "session_timeout":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.fishing.session.timed.out", "Fishing session timed out.");
                case "session_expired":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.fishing.session.expired", "Fishing session expired.");
                case "fishing_level_low":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.level.too.low", "Your Fishing level is too low for these fish.");
                case "cast_too_fast":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.cast.too.fast", "Too fast. The fish got away.");
                case "suspicious_activity":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.suspicious.activity.detected", "Suspicious activity detected.");
                case "Fishing spot not found.":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.spot.not.found", "This fishing spot is gone.");
                case "Too far from the fishing spot.":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.too.far.from.the.spot", "You are too far from the fishing spot.");
                case "player_dead":
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.cannot.fish.while.dead", "You cannot fish while you are dead.");
                default:
                    return ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.fishing.failed", "Fishing failed. Try again.");
            }
        };

        // Errors that AFK mode cannot recover from stop AFK
        if (errorCode == "no_lure" || errorCode == "no_bait" || errorCode == "invalid_lure" || errorCode == "invalid_bait"
            || errorCode == "fishing_level_low" || errorCode == "no_fish_available")
        {
            if (isAFKMode)
            {
                isAFKMode = false;
                if (afkToggle != null)
                {
                    afkToggle.value = false;
                }
            }
        }

        // Errors are not escapes, so no escape animation plays; server control and the release
        // flag are reset after the result is shown.
        ShowResult(false, message, null, false, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.error", "Error"));
        isServerControlled = false;
        releaseRequested = false;
    }

    public void HandleServerCancellation()
    {
        // Cancellations that arrive after a timeout are ignored.
        if (_discardExpiredCatchReplies) return;

        ClearPendingCatch();
        // A server cancellation always stops AFK and ends the session, showing a Stopped result.
        if (isAFKMode)
        {
            isAFKMode = false;
            if (afkToggle != null)
            {
                afkToggle.value = false;
            }
        }
        isServerControlled = false;
        releaseRequested = false;
        ShowResult(false,
            () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.fishing.stopped", "Fishing stopped. The hook was used."),
            null,
            false,
            () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.stopped", "Stopped"));
    }

    private void SendResultToServer(bool success, bool perfectCatch, bool treasureCaught)
    {
        // Only sends while the server owns the session; without a player it logs an error instead.
        if (!isServerControlled) return;

        PlayerGeneral player = ObjectHelper.Current?.PlayerGeneral;
        if (player != null)
        {
            player.CmdCompleteFishing(success, perfectCatch, treasureCaught);
            return;
        }
        Debug.LogError("[FishingMinigame] Cannot send result - PlayerGeneral not found!");
    }

    public void RequestStartFishing(int baitMaterialId, float castDistance, uint fishingSpotNetId, string weather)
    {
        PlayerGeneral player = ObjectHelper.Current?.PlayerGeneral;
        if (player != null)
        {
            // The public entry point reaches the same send as a normal cast, so it also marks the
            // session server-controlled.
            SendStartFishing(player, baitMaterialId, castDistance, fishingSpotNetId, weather);
            return;
        }
        Debug.LogError("[FishingMinigame] Cannot start fishing - PlayerGeneral not found!");
    }

    private void SendStartFishing(PlayerGeneral playerGeneral, int lureId, float distance, uint spotNetId, string weather)
    {
        // Marks server control before sending. After a timeout a new deadline is armed too, so a
        // fresh cast is still bounded while the discard flag is set.
        isServerControlled = true;
        if (_discardExpiredCatchReplies)
        {
            ArmFishingReplyDeadline();
        }
        playerGeneral.CmdStartFishing(lureId, distance, spotNetId, weather, isAFKMode);
    }

    public void CancelServerFishing()
    {
        // Does nothing unless the server owns the session; server control is cleared even when no
        // player was found.
        if (!isServerControlled) return;

        PlayerGeneral player = ObjectHelper.Current?.PlayerGeneral;
        if (player != null)
        {
            player.CmdCancelFishing();
        }
        isServerControlled = false;
    }

    public void RefreshLuresFromFishingData()
    {
        // The previous hook is remembered by material id, since the list is rebuilt and old
        // indexes and references no longer apply.
        int previousLureId = selectedLure?.materialId ?? -1;
        selectedLure = null;
        selectedLureIndex = -1;

        // The list is rebuilt from current counts, and the grid rebuild selects the first hook by
        // default.
        InitializeTestLures();
        PopulateLureGrid();

        if (previousLureId > 0)
        {
            // The same hook is reselected if it is still stocked; otherwise the first hook stays
            // selected.
            for (int i = 0; i < testLures.Count; i++)
            {
                if (testLures[i].materialId == previousLureId)
                {
                    SelectLure(i);
                    return;
                }
            }
        }

        if (testLures.Count > 0)
        {
            SelectLure(0);
        }
    }

    /// <summary>
    /// Same as RefreshLuresFromFishingData.
    /// </summary>
    public void RefreshBaitFromInventory()
    {
        RefreshLuresFromFishingData();
    }
    
    /// <summary>
    /// Sets the texts that are not covered by Bind: the two close-button tooltips and the AFK
    /// toggle's own label. It runs from InitializeUI and on every localization refresh.
    /// </summary>
    private void RefreshFishingChrome()
    {
        if (closeButton != null)
        {
            closeButton.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.close.fishing", "Close fishing");
        }
        if (fishTooltipCloseButton != null)
        {
            fishTooltipCloseButton.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.close.fish.details", "Close fish details");
        }
        if (afkToggle?.labelElement != null)
        {
            afkToggle.labelElement.text = ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.afk.mode", "AFK Mode");
        }
    }

    /// <summary>
    /// Creates a label whose text comes from the resolver and is re-read on every localization
    /// refresh.
    /// </summary>
    private Label LocalizedLabel(Func<string> resolve)
    {
        var label = new Label();
        _localization.Bind(label, resolve);
        return label;
    }
}
