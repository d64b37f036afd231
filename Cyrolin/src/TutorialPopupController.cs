/*
 * Runs one UI Toolkit popup in two roles: plain tutorial or help windows opened through the Show
 * overloads, and a guided-step card for new heroes that is worked out again and again. Update
 * calls RefreshQuestGuidance every GUIDANCE_SCAN_INTERVAL seconds. That call reads the quest log,
 * the tutorial marks, the hero's zone and the harbour tour, picks one step id, and opens it
 * through ShowDestination with guidanceOwnsWindow set. LateUpdate keeps the guidance document
 * sorted above other windows and redraws a walking trail toward the step's NPC, monster, drop or
 * point. A pulsing pointer on a screen-space canvas sits over the step's target, which is resolved
 * as a HUD element, a window button or a world sprite projected to the screen. Hide and
 * ClearPresentation undo the picking modes, the borrowed panel settings, the sort orders and the
 * button listeners.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cyrolin.UI.Hud;
using UnityEngine;
using Assets.SimpleLocalization;
using UnityEngine.UIElements;

/// <summary>
/// Needs a UIDocument, taken from this GameObject when none is assigned, and tutorialPopupAsset to
/// be set. Without both, Awake builds no UI, and ShowCore then logs an error and returns.
/// </summary>
public class TutorialPopupController : MonoBehaviour
{
    [Header("UI Document")]
    [Tooltip("Reference to the UIDocument component that contains the tutorial UI")]
    public UIDocument uiDocument;

    [Header("UXML Asset")]
    [Tooltip("The UXML visual tree asset for the tutorial popup")]
    public VisualTreeAsset tutorialPopupAsset;

    [Header("Highlight Settings")]
    [Tooltip("Prefab for the highlight overlay (will be created if not assigned)")]
    public GameObject highlightPrefab;

    /// <summary>
    /// Read only in ApplyPulse, and only for a highlight that has a Graphic but no
    /// TutorialPointerGraphic. Its alpha is replaced on every pulse by PulseAlpha.
    /// </summary>
    [Tooltip("Colour of a highlight prefab only. The built-in pointer takes its gold from the UI tokens.")]
    public Color highlightColor = new Color(1f, 1f, 0f, 0.5f);

    /// <summary>
    /// Multiplied by PointerScale in HighlightPaddingPixels and added on every side in
    /// PlaceHighlight. With the default 10 and a scale of 2, the outline is 20 pixels wider on each
    /// side, so 40 wider in all.
    /// </summary>
    [Tooltip("Space between the target and the ring, in pixels of a 1080-pixel-high screen. It follows the HUD size.")]
    public float highlightPadding = 10f;

    /// <summary>
    /// PulseHighlight never uses a cycle shorter than GUIDANCE_SCAN_INTERVAL, so 0 or a negative
    /// value becomes 0.2 seconds.
    /// </summary>
    [Tooltip("Duration of one pulse cycle in seconds")]
    public float pulseDuration = 1f;

    /// <summary>
    /// PulseAlpha raises this to at least MIN_VISIBLE_PULSE_ALPHA, so the default 0.3 actually
    /// works as 0.6.
    /// </summary>
    [Tooltip("Minimum alpha value during pulse")]
    [UnityEngine.Range(0f, 1f)]
    public float minPulseAlpha = 0.3f;

    /// <summary>
    /// PulseAlpha raises this to at least MIN_VISIBLE_PULSE_PEAK, so the default 0.7 actually peaks
    /// at 1.
    /// </summary>
    [Tooltip("Maximum alpha value during pulse")]
    [UnityEngine.Range(0f, 1f)]
    public float maxPulseAlpha = 0.7f;

    /// <summary>
    /// Written into the copied panel settings by RaiseAboveWindows. RefreshGuidanceOrder can only
    /// raise the order from there.
    /// </summary>
    public const float HELP_SORTING_ORDER = 400f;
    /// <summary>
    /// How long MoveGuideText reuses its built string when neither the control nor the language has
    /// changed.
    /// </summary>
    public const float MOVE_TEXT_SECONDS = 0.5f;
    /// <summary>
    /// World units. In MoveStepWaits, a jump from the recorded start longer than this counts as a
    /// teleport and restarts the walk measurement.
    /// </summary>
    public const float MOVE_TELEPORT_DISTANCE = 10f;
    /// <summary>
    /// Floor for the low end of every pulse, however low minPulseAlpha is set.
    /// </summary>
    public const float MIN_VISIBLE_PULSE_ALPHA = 0.6f;
    /// <summary>
    /// Floor for the peak of every pulse. It also must not fall below the raised low end.
    /// </summary>
    public const float MIN_VISIBLE_PULSE_PEAK = 1f;
    /// <summary>
    /// Inclusive: a new hero at exactly level 10 still gets the first-quest guide.
    /// </summary>
    public const int FIRST_QUEST_GUIDE_MAX_LEVEL = 10;
    /// <summary>
    /// Seconds between guidance rescans in Update, counted in real time. It is also the shortest
    /// pulse cycle.
    /// </summary>
    public const float GUIDANCE_SCAN_INTERVAL = 0.2f;
    /// <summary>
    /// Display time of the timed notices sent by AnnounceHarbourTip and AnnounceRynthiaHint.
    /// </summary>
    private const float HINT_NOTICE_SECONDS = 6f;
    /// <summary>
    /// Used both as a step id given to GuidanceId and as a key that RefreshGuidanceText checks to
    /// pick the go-back text.
    /// </summary>
    private const string ReturnToWakefieldsId = "tutorial_return_to_wakefields";
    /// <summary>
    /// Element name searched in the HUD tree for the move step. MoveControlElement returns it for
    /// both the joystick and the dpad control.
    /// </summary>
    private const string MOVE_HUD_ELEMENT = "joystick";

    private VisualElement overlay;
    private VisualElement popupContainer;
    private Label titleLabel;
    private Label contentLabel;
    private Button closeButton;
    private Button actionButton;
    /// <summary>
    /// Screen width from ApplyTutorialViewport. LayoutClose divides it by the document's width to
    /// get pixels per document unit.
    /// </summary>
    private float closeViewport;
    /// <summary>
    /// The last pixel ratio passed to InventoryPresentation.LayoutClose. Together with closeDpi it
    /// lets LayoutClose skip unchanged layouts.
    /// </summary>
    private float closePixels;
    private bool closePhone;
    /// <summary>
    /// A negative value means LayoutClose reads Screen.dpi live. Zero or more is used as given.
    /// </summary>
    private float captureDpi = -1f;
    /// <summary>
    /// The last dpi sent to the close-button layout. It starts at -1 so the first real layout is
    /// never skipped.
    /// </summary>
    private float closeDpi = -1f;
    /// <summary>
    /// The side length LayoutClose last got back. It sets the close row's minimum height outside
    /// guidance, never below 48.
    /// </summary>
    private float closeSide = 48f;

    private GameObject currentHighlightObject;
    /// <summary>
    /// Either the GameObject passed to Show or, in world guidance, the pointer target's GameObject
    /// set by TryWorldGuidanceScreenRect.
    /// </summary>
    private GameObject currentTargetObject;
    /// <summary>
    /// Non-null only when the pointed-at UI element renders above the overlay.
    /// UpdateHighlightTransform then lifts the highlight canvas to the top sort order.
    /// </summary>
    private VisualElement currentTargetElement;
    /// <summary>
    /// Set by each resolver just before PlaceHighlight. It decides whether the pointer graphic
    /// draws a round ring or a bar outline.
    /// </summary>
    private bool currentTargetRound;
    private float pulseElapsed;
    /// <summary>
    /// The named target from ShowDestination. A non-null value makes UpdateHighlightTransform
    /// resolve a screen rect by name or step instead of from currentTargetObject.
    /// </summary>
    private string currentDestination;
    private Canvas highlightCanvas;
    private Coroutine pulseCoroutine;
    private Canvas targetButtonCanvas;
    /// <summary>
    /// Sort order of the highlighted GameObject's canvas from before CreateHighlight raised it.
    /// ClearHighlight restores it.
    /// </summary>
    private int originalSortOrder;
    /// <summary>
    /// The document's own sort order, saved before CreateHighlight sets it to -1, and put back by
    /// ClearHighlight.
    /// </summary>
    private float originalUIDocumentSortOrder;

    /// <summary>
    /// True only while a shown window has a target or destination that must be activated. It shows
    /// the action button and turns on tap-through.
    /// </summary>
    private bool isRequireButtonClick;
    private UnityEngine.UI.Button targetButton;
    /// <summary>
    /// The listener added to targetButton. It is kept so the same delegate instance can be removed
    /// in OnTargetButtonClicked or ClearHighlight.
    /// </summary>
    private UnityEngine.Events.UnityAction tempButtonAction;
    /// <summary>
    /// Runs once on Hide. OnDisable drops it without running it.
    /// </summary>
    private System.Action onDismissCallback;
    private Coroutine countdownCoroutine;
    /// <summary>
    /// Copied by ShowCore so CountdownCoroutine, which takes no arguments, can read the length.
    /// </summary>
    private float countdownSeconds;
    /// <summary>
    /// The label the action button gets back when a countdown ends. RefreshTutorialText relocalizes
    /// it for default and bound windows.
    /// </summary>
    private string readyButtonText;
    private LocalizedVisualTree localization;
    /// <summary>
    /// The help topic bound through BindTutorial. ShowCore clears it, so a binding must come after
    /// Show.
    /// </summary>
    private string tutorialId;
    /// <summary>
    /// Whole seconds left on the countdown, kept so a language change can redraw the button
    /// mid-countdown.
    /// </summary>
    private int secondsLeft;
    /// <summary>
    /// Records which texts came from localization defaults rather than from the caller, so
    /// RefreshTutorialText relocalizes only those.
    /// </summary>
    private bool emptyContent;
    private bool defaultTitle;
    private bool defaultAction;
    /// <summary>
    /// Update re-fits the overlay only when the screen size or the safe area differs from these.
    /// </summary>
    private Vector2 lastScreenSize;
    private Rect lastSafeArea;
    /// <summary>
    /// Original picking modes of the overlay's descendants, saved while tap-through is on so they
    /// can be restored exactly.
    /// </summary>
    private readonly Dictionary<VisualElement, PickingMode> requiredPickingModes =
        new Dictionary<VisualElement, PickingMode>();

    /// <summary>
    /// Source and player bound by RefreshQuestGuidance(PlayerQuestInfo, PlayerGeneral). Every
    /// guidance decision reads them.
    /// </summary>
    private PlayerQuestInfo guidanceSource;
    private PlayerGeneral guidancePlayer;
    /// <summary>
    /// Quest, task and log entry of the current step. All three are null for tour, stats, move,
    /// exit and bag-less UI steps.
    /// </summary>
    private Quest guidanceQuest;
    private QuestTask guidanceTask;
    private QuestLogs guidanceLog;
    /// <summary>
    /// Key of the step whose window was last opened, in the form "marker:taskId". A rescan with the
    /// same key leaves the window alone.
    /// </summary>
    private string shownGuidance;
    /// <summary>
    /// The real-time moment of the next guidance rescan.
    /// </summary>
    private float guidanceNextScan;
    /// <summary>
    /// True while the window shows a guidance step rather than a plain tutorial or help window.
    /// Hide and ShowCore clear it.
    /// </summary>
    private bool guidanceOwnsWindow;
    /// <summary>
    /// A runtime copy of the document's panel settings, so sort order can change without touching
    /// the shared asset. guidanceOriginalSettings is restored when the copy is released.
    /// </summary>
    private PanelSettings guidanceSettings;
    private PanelSettings guidanceOriginalSettings;
    /// <summary>
    /// Set by RefreshGuidancePresentation. They feed GuidanceCardShown and GuidanceWaits.
    /// </summary>
    private bool guidanceStrip;
    private bool guidanceWaiting;
    /// <summary>
    /// Last hint id sent as a notice, so each distinct hint is announced once.
    /// </summary>
    private string announcedHint;
    /// <summary>
    /// Set once a potion of that kind is found in the bag during this binding. It lets a potion
    /// that later leaves the bag count as handled.
    /// </summary>
    private bool sawHealth;
    private bool sawMana;
    /// <summary>
    /// Taken once, when the server load finishes: whether quest 1004 was already logged before this
    /// session.
    /// </summary>
    private bool potionClaimKnown;
    private bool claimedBeforeSession;
    /// <summary>
    /// Snapshot of whether quest 1005 was logged at load, so a change to logged later in the
    /// session can be noticed once.
    /// </summary>
    private bool finalClaimKnown;
    private bool finalClaimedBefore;

    /// <summary>
    /// Shared buffer for GetWorldCorners, so highlighting does not allocate every frame.
    /// </summary>
    private static readonly Vector3[] targetCorners = new Vector3[4];
    /// <summary>
    /// Style tokens read from the overlay to colour the pointer and the trail. When a token does
    /// not resolve, the graphic's defaults stay.
    /// </summary>
    private static readonly CustomStyleProperty<Color> pointerGoldToken =
        new CustomStyleProperty<Color>("--ui-accent-strong");
    private static readonly CustomStyleProperty<Color> pointerDarkToken =
        new CustomStyleProperty<Color>("--ui-background");

    // The same server-selected mover as movement, reconciled below only while the prompt is waiting.
    private CustomJoystick.PlayerManualMov guidanceMover;
    /// <summary>
    /// Hero position when the move measurement began. It is only meaningful while moveStarted is
    /// true.
    /// </summary>
    private Vector2 moveStart;
    private bool moveStarted;
    /// <summary>
    /// Cached move instruction. Its cache keys are the control, the language and the expiry time
    /// below.
    /// </summary>
    private string moveText;
    private string moveTextControl;
    private string moveTextLanguage;
    private float moveTextNext;
    /// <summary>
    /// True from the moment the stats lesson starts until a spent point completes it. While true,
    /// the baseline fields below hold.
    /// </summary>
    private bool statsStarted;
    private bool statsWindowSeen;
    /// <summary>
    /// Set while building the add-step text. True when the points page shows a stat other than the
    /// class's main stat.
    /// </summary>
    private bool statsSelectRecommended;
    /// <summary>
    /// Spent-point total and last server result captured when the lesson began. A later change to
    /// either means a point was spent.
    /// </summary>
    private int statsSpentAtStart;
    private StatSpendResultDto statsResultAtStart;

    /// <summary>The help topic shown in the plain window, or null while guidance owns it.</summary>
    public string HelpTopicId
    {
        get
        {
            // Null during guidance, so callers do not treat a guided step as an open help topic.
            if (!IsVisible() || guidanceOwnsWindow)
            {
                return null;
            }
            return tutorialId;
        }
    }

    /// <summary>
    /// False when any link from ObjectHelper.Current to PlayerInventory is missing. The body text
    /// then leaves out the part this switch controls.
    /// </summary>
    private static bool SmithBarsOn =>
        ObjectHelper.Current != null && ObjectHelper.Current.Inventory != null
        && ObjectHelper.Current.Inventory.PlayerInventory != null
        && ObjectHelper.Current.Inventory.PlayerInventory.SmithUpgradeServerOn;

    private static bool SmithKitsOn =>
        ObjectHelper.Current != null && ObjectHelper.Current.Inventory != null
        && ObjectHelper.Current.Inventory.PlayerInventory != null
        && ObjectHelper.Current.Inventory.PlayerInventory.SmithKitsServerOn;

    /// <summary>
    /// Reopens a tutorial topic from its stable ID. Used by HelpController.
    /// </summary>
    public bool ShowHelpTopic(string topicId)
    {
        // HasTutorial is checked first, so an unknown id yields null and a warning instead of a
        // lookup.
        TutorialConfig.TutorialData topic =
            TutorialConfig.HasTutorial(topicId) ? TutorialConfig.GetTutorial(topicId) : null;
        if (topic == null)
        {
            Debug.LogWarning(
                $"[WARNING][{gameObject.scene.name}][TutorialPopupController][ShowHelpTopic] Topic '{topicId}' is not configured");
            return false;
        }

        // Order matters. ShowCore clears tutorialId and releases any copied panel settings, so
        // BindTutorial and RaiseAboveWindows must run after Show.
        Show(topic.Title, TutorialConfig.Body(topic, SmithBarsOn, SmithKitsOn), topic.ButtonText);
        BindTutorial(topicId);
        RaiseAboveWindows();
        // False when the UI was never initialized, because ShowCore then returns without showing
        // anything.
        return IsVisible();
    }

    /// <summary>
    /// Help topics sit on their own copy of the panel settings, at a fixed order above the other windows.
    /// </summary>
    private void RaiseAboveWindows()
    {
        if (uiDocument == null || uiDocument.panelSettings == null)
        {
            return;
        }
        // An existing copy is reused, so repeated help topics do not stack copies.
        // ReleaseGuidanceSettings destroys it when the window hides.
        if (guidanceSettings == null)
        {
            guidanceOriginalSettings = uiDocument.panelSettings;
            // Instantiate clones the PanelSettings asset, so changing sortingOrder affects only
            // this document.
            guidanceSettings = Instantiate(guidanceOriginalSettings);
            // Keeps the runtime copy out of anything saved with the scene.
            guidanceSettings.hideFlags = HideFlags.DontSave;
            uiDocument.panelSettings = guidanceSettings;
        }
        guidanceSettings.sortingOrder = HELP_SORTING_ORDER;
    }

    /// <summary>
    /// Asks TutorialConfig for the control name, given whether the UI is in phone scale and the
    /// mode number from MoveMode.
    /// </summary>
    public string MoveControl =>
        TutorialConfig.MoveControl(UiScale.Phone, MoveMode());

    /// <summary>
    /// Runs when the player is rebound. It drops the old measurement and the cached text, because
    /// both belong to the previous hero.
    /// </summary>
    private void BindMoveGuide()
    {
        guidanceMover = guidancePlayer == null
            ? null
            : guidancePlayer.GetComponent<CustomJoystick.PlayerManualMov>();
        moveStarted = false;
        moveText = null;
    }

    /// <summary>
    /// Gives 2 when the player has the joystick disabled, 0 when the joystick is on and the mover
    /// has its dpad enabled, and 1 otherwise, including when no player is bound.
    /// </summary>
    private int MoveMode()
    {
        if (guidancePlayer == null)
        {
            return 1;
        }
        if (!guidancePlayer.joystickenabled)
        {
            return 2;
        }
        return guidanceMover != null && guidanceMover.Dpad_enabled
            ? 0
            : 1;
    }

    /// <summary>
    /// The first accept or return step of a new hero waits until the hero has walked a short way.
    /// A jump longer than a walk restarts the measurement.
    /// </summary>
    private bool MoveStepWaits(string nextId, Quest quest)
    {
        // Only accept or return markers of a quest without a prerequisite count as the intro. Any
        // other step ends the move wait at once.
        bool isintro = nextId != null && quest != null
            && quest.quest_id_completed_required <= 0
            && (nextId.StartsWith("tutorial_welcome_return_", StringComparison.Ordinal)
                || nextId.StartsWith("tutorial_welcome_accept_", StringComparison.Ordinal));
        // A hero past the first-quest guide, or one already marked for moving, is never held back.
        if (!isintro || !NeedsFirstQuestGuide(guidancePlayer)
            || guidancePlayer.HasCompletedTutorial("tutorial_welcome_move"))
        {
            moveStarted = false;
            return false;
        }
        // While the loading screen shows, the step keeps waiting and the measurement is dropped,
        // so the spawn position is not taken as the start.
        if (FrontDoorLoad.Get(guidancePlayer.ObjectHelper).Visible)
        {
            moveStarted = false;
            return true;
        }
        // The position is cast to Vector2, so only horizontal and vertical map movement counts.
        Vector2 here = guidancePlayer.transform.position;
        float walked = moveStarted ? (here - moveStart).magnitude : 0f;
        // The first call only records the start. A later jump of more than 10 units, for example
        // 12, records a new start instead of passing the step.
        if (!moveStarted || walked > MOVE_TELEPORT_DISTANCE)
        {
            moveStarted = true;
            moveStart = here;
            return true;
        }
        // A walk between 1.5 and 10 units passes. For example, 3 units marks tutorial_welcome_move
        // complete and lets the real step show.
        if (walked < 1.5f)
        {
            return true;
        }
        guidancePlayer.MarkTutorialComplete("tutorial_welcome_move");
        moveStarted = false;
        return false;
    }

    /// <summary>The control the prompt refers to, or null when several elements answer it.</summary>
    private string MoveControlElement()
    {
        // Both joystick and dpad answer to the single HUD element named by MOVE_HUD_ELEMENT. Any
        // other control has no single element to point at.
        string control = MoveControl;
        return control == MOVE_HUD_ELEMENT || control == "dpad" ? MOVE_HUD_ELEMENT : null;
    }

    /// <summary>
    /// The text is rebuilt only when the control or the language changes, or after a short pause.
    /// </summary>
    private string MoveGuideText()
    {
        string control = MoveControl;
        string language = LocalizationManager.Language;
        float now = Time.unscaledTime;
        // Called on every text refresh. The string is rebuilt at most every MOVE_TEXT_SECONDS
        // unless the control or the language changes first.
        if (moveText != null && control == moveTextControl && language == moveTextLanguage
            && now < moveTextNext)
        {
            return moveText;
        }
        moveTextControl = control;
        moveTextLanguage = language;
        moveTextNext = now + MOVE_TEXT_SECONDS;
        // The key depends on the control. For example, control "keys" reads
        // ui.tutorial.guide.move.keys, with TutorialConfig's fallback text when the key is
        // missing.
        string text = ArmoryLocalizationHelper.LocalizeWithFallback(
            $"ui.tutorial.guide.move.{control}", TutorialConfig.MoveGuideFallback(control));
        if (control == "keys")
        {
            // The keys text takes four placeholders in the order up, left, down, right, filled
            // from the player's current bindings.
            text = string.Format(text,
                MoveKey("move_up", "W"), MoveKey("move_left", "A"),
                MoveKey("move_down", "S"), MoveKey("move_right", "D"));
        }
        moveText = text;
        return moveText;
    }

    private static string MoveKey(string action, string fallback)
    {
        // The WASD letters stand in when no key manager exists or an action is bound to
        // KeyCode.None.
        if (KeyBindManager.Instance == null)
        {
            return fallback;
        }
        KeyBindEntry binding = KeyBindManager.Instance.GetBinding(action);
        return binding.Key == KeyCode.None ? fallback : binding.ToString();
    }

    /// <summary>
    /// The stat steps, resolved from what the server has answered: open the stats window, add a
    /// point, then save it. A point already spent completes the lesson.
    /// </summary>
    private string ResolveStatsStep(bool guidedStart)
    {
        PlayerStats stats = guidancePlayer.PlayerStats;
        PlayerStatsCache cache = PlayerStatsCache.Instance;
        // Any of these ends the lesson for now and clears statsStarted: not a guided start, no
        // stats, any rebirth, spent points not yet loaded, or the lesson already marked.
        if (!guidedStart || stats == null || stats.Total_rebirths != 0 || cache.LevelPointsSpent == null
            || guidancePlayer.HasCompletedTutorial("tutorial_welcome_stats"))
        {
            statsStarted = false;
            return null;
        }

        // The sum over every spendable attribute. Either it or the last spend result shows whether
        // a point went in.
        int spent = SpentLevelPoints(cache);
        if (!statsStarted)
        {
            // A hero who already spent a point before the lesson began is marked done and never
            // shown the steps.
            if (spent > 0)
            {
                guidancePlayer.MarkTutorialComplete("tutorial_welcome_stats");
                return null;
            }
            // The lesson waits for level 2 or more, at least one free point, no combat and no
            // loading screen.
            if (stats.PlayerLevel < 2 || cache.FreeLevelPoints <= 0
                || guidancePlayer.IsInCombat
                || FrontDoorLoad.Get(guidancePlayer.ObjectHelper).Visible)
            {
                return null;
            }
            // The baseline is taken once per lesson. The result is compared by reference later, so
            // a new answer object counts even when its contents match.
            statsStarted = true;
            statsWindowSeen = false;
            statsSpentAtStart = spent;
            statsResultAtStart = cache.LastSpendResult;
        }

        StatSpendResultDto result = cache.LastSpendResult;
        // Either the saved count moving or a new accepted result counts as a point spent.
        if (spent > statsSpentAtStart ||
            result != null && !ReferenceEquals(result, statsResultAtStart) && result.accepted)
        {
            statsStarted = false;
            guidancePlayer.MarkTutorialComplete("tutorial_welcome_stats");
            return null;
        }
        // With the window closed, the step asks the player to open it. Clearing statsWindowSeen
        // makes the next opening preselect again.
        if (!PlayerStatsPanelController.IsOpen)
        {
            statsWindowSeen = false;
            return "tutorial_welcome_stats";
        }
        // On the first frame the window is open, it jumps to the points page and selects the
        // class's main stat once. After that the player can choose freely.
        if (!statsWindowSeen)
        {
            statsWindowSeen = true;
            PlayerStatsPanelController.ShowPointsPage();
            PlayerStatsPanelController.SelectPointsStat(MainStatIndex(stats.PlayerSelectedClass_now));
        }
        // Pending unsaved points move the lesson from the add step to the save step.
        return PlayerStatsPanelController.HasPendingPoints
            ? "tutorial_welcome_stats_save" : "tutorial_welcome_stats_add";
    }

    private static int SpentLevelPoints(PlayerStatsCache cache)
    {
        int spent = 0;
        // For example, spent counts of 1, 0 and 2 add up to 3. Any positive total means points
        // were spent at some time.
        for (int i = 0; i < cache.LevelPointsSpent.Length; i++)
        {
            spent += cache.LevelPointsSpent[i];
        }
        return spent;
    }

    /// <summary>Where a point goes by default: the attribute this class is built around.</summary>
    public static int MainStatIndex(PlayerStats.PlayerClass playerClass)
    {
        // "INT" maps to the Int key and every other main stat maps to Str. The result is that
        // key's index in SpendableAttributeKeys, or -1 when it is absent.
        string attribute = LevelHundredSets.MainStat(playerClass);
        PlayerStatKey key = attribute == "INT" ? PlayerStatKey.Int : PlayerStatKey.Str;
        return System.Array.IndexOf(PlayerStatCatalog.SpendableAttributeKeys, key);
    }

    /// <summary>
    /// The add step names the class's main stat; the target is suggested, never required.
    /// </summary>
    private string StatsGuideText(string id, PlayerStats stats, out string title)
    {
        // Takes title and text from the id. Only the add step is then rewritten to name the
        // class's main stat.
        string text = StatsGuideText(id, out title);
        if (id != "tutorial_welcome_stats_add" || stats == null)
        {
            return text;
        }

        int main = MainStatIndex(stats.PlayerSelectedClass_now);
        // Side effect: TryStatsControlRect reads this flag to decide which control to point at and
        // to notice when the text is stale.
        statsSelectRecommended = PlayerStatsPanelController.PointsPageShown
            && PlayerStatsPanelController.SelectedPointsStat != main;
        string class_stat = PlayerStatsV3UI.AttributeLabel(PlayerStatCatalog.SpendableAttributeKeys[main]);
        if (statsSelectRecommended)
        {
            return string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.tutorial.stats.add.select", "Select {0}."), class_stat);
        }
        return string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.tutorial.stats.add.class", "Tap +1 to add a point to {0}: the main stat of your class."), class_stat);
    }

    private static string StatsGuideText(string id, out string title)
    {
        // StatsPart turns the step id into a part name, and both localization keys are built from
        // it with their own fallbacks.
        string part = TutorialConfig.StatsPart(id);
        title = ArmoryLocalizationHelper.LocalizeWithFallback(
            $"ui.tutorial.stats.{part}.title", TutorialConfig.StatsTitleFallback(part));
        return ArmoryLocalizationHelper.LocalizeWithFallback(
            $"ui.tutorial.stats.{part}.text", TutorialConfig.StatsTextFallback(part));
    }

    /// <summary>
    /// The control under the current step: the tab until the points page is open, then the one
    /// stat to add to, then Save once there is something to send.
    /// </summary>
    private bool TryStatsControlRect(out Rect rect)
    {
        rect = default;
        bool page = PlayerStatsPanelController.PointsPageShown;
        int class_stat = -1;
        // Only the add step needs the class stat. For other steps class_stat stays -1.
        if (GuidanceId == "tutorial_welcome_stats_add" && guidancePlayer.PlayerStats != null)
        {
            class_stat = MainStatIndex(guidancePlayer.PlayerStats.PlayerSelectedClass_now);
            // When the live page and selection disagree with the flag the text was built from, the
            // text is rebuilt, which also resets the flag.
            if ((page && PlayerStatsPanelController.SelectedPointsStat != class_stat)
                != statsSelectRecommended)
            {
                RefreshGuidanceText();
            }
        }
        // Target order: the points tab until the page opens, the Save button on the save step, the
        // class's stat row while another stat is selected, and otherwise the +1 button.
        VisualElement target = !page
            ? PlayerStatsPanelController.GuideControl("ps-tab-points")
            : GuidanceId == "tutorial_welcome_stats_save"
                ? PlayerStatsPanelController.GuideControl("ps-points-save-btn")
                : class_stat >= 0 && statsSelectRecommended
                    ? PlayerStatsPanelController.GuidePointsStat(class_stat)
                : PlayerStatsPanelController.GuideControl("ps-spend-plus1");
        UIDocument document = PlayerStatsPanelController.GuideDocument;
        // A target that is missing, detached, not laid out, or hidden with display none gets no
        // pointer this frame.
        if (target == null || document == null || document.panelSettings == null
            || target.panel == null || target.worldBound.width <= 0 || target.resolvedStyle.display == DisplayStyle.None)
        {
            return false;
        }
        currentTargetElement = target;
        currentTargetRound = false;
        Rect bounds = target.worldBound;
        float scale = document.panelSettings.scale;
        // Panel units are scaled to pixels, and y is flipped because screen y grows upward. With
        // scale 2 on a 1080 screen, bounds y 100 and height 40 (yMax 140) become y 800 and height
        // 80.
        rect = new Rect(
            bounds.x * scale,
            Screen.height - bounds.yMax * scale,
            bounds.width * scale,
            bounds.height * scale);
        return true;
    }

    /// <summary>
    /// World units, compared as squared distance, so 4 becomes 16 and no square root is taken.
    /// </summary>
    public const float HARBOUR_SQUARE_RANGE = 4f;
    /// <summary>
    /// Hero-to-NPC distance, in world units, at which the tap or click hint is added. It is
    /// compared squared.
    /// </summary>
    public const float NPC_TAP_RANGE = 2f;
    /// <summary>
    /// New log entries needed during step 7 before the step completes by quest count.
    /// </summary>
    public const int HARBOUR_QUESTS_ENOUGH = 2;
    /// <summary>
    /// Quest-log entries in any status other than logged. Reaching this count also completes step
    /// 7, because no more quests can be taken.
    /// </summary>
    public const int ACTIVE_QUEST_CAP = 20;
    /// <summary>
    /// Cache lifetime for the bag-skip and takeable-quest checks, which walk the whole bag or the
    /// whole quest database.
    /// </summary>
    public const float HARBOUR_BAG_SECONDS = 0.5f;
    public const float TUTORIAL_COMPLETE_SECONDS = 8f;

    /// <summary>
    /// NPC id of the quest giver counted by the step-7 clerk checks and found by FindStepObjects.
    /// </summary>
    private const int HARBOUR_GIVER_ID = 1;
    /// <summary>
    /// The item whose purchase completes step 3. Its price is also checked when deciding whether
    /// step 3 can be taught.
    /// </summary>
    private const int HARBOUR_POTION_ITEM_ID = 2701;
    private const string TAP_HINT = "ui.tutorial.harbour.hint.";
    private const string BAG_FULL_TEXT = "ui.tutorial.harbour.3.bagfull";

    /// <summary>The Harbour tour, step by step; 0 when it is not this client's run.</summary>
    public int HarbourStep { get; private set; }

    /// <summary>
    /// Events sent by other windows through NoteHarbourSignal. Each one only matters at the tour
    /// step that listens for it.
    /// </summary>
    public enum HarbourSignal
    {
        None,
        VendorOpened,
        BankOpened,
        Bought,
        SaleSent,
        MassSaleSent,
        Sold,
        Deposited,
        OffersReceived,
    }

    /// <summary>
    /// Which cached UI lookup TryCachedUiGuidanceRect performs: the move control, the experience
    /// bar, or the bag row or bag button.
    /// </summary>
    private enum GuidanceTargetKind
    {
        None,
        Move,
        Level,
        Equip,
    }

    /// <summary>
    /// Step-7 state: whether the quest snapshot has been taken and whether the clerk has shown
    /// offers since.
    /// </summary>
    private bool tourQuestsCounted;
    private bool tourOffersSeen;
    /// <summary>
    /// Sale counting for steps 3 and 4. A pending sale becomes tourSold once the server's
    /// sold-items total rises by more than the sales counted elsewhere.
    /// </summary>
    private bool tourSalePending;
    private bool tourSold;
    private bool tourBagSkip;
    private bool tourNear;
    private bool tourBagFull;
    /// <summary>
    /// tourSaleBase is the ItemsSold total when counting began. tourSaleOther counts sales sent
    /// outside the counting steps, so they are not taken for the tour's sale.
    /// </summary>
    private long tourSaleBase, tourSaleOther;
    private PlayerStatistics tourStats;
    /// <summary>
    /// Cache for HarbourBagSkips: its expiry, the step it was computed for, and the answer.
    /// </summary>
    private float tourBagNext;
    private int tourBagStep;
    /// <summary>
    /// Cache for HarbourTakeableQuests. -1 means the inputs were not loaded when it was last
    /// computed.
    /// </summary>
    private int tourTakeable;
    private float tourTakeableNext;
    /// <summary>
    /// Quest-log ids present when step 7 began. Entries missing from it count as taken during the
    /// tour.
    /// </summary>
    private readonly HashSet<int> tourQuestsAtStart = new HashSet<int>();

    private string tourText;
    /// <summary>
    /// Cache keys for HarbourGuideText. Step -1 forces the first build.
    /// </summary>
    private int tourTextStep = -1;
    private string tourTextName, tourTextLanguage;
    private bool tourTextNear, tourTextPhone, tourTextBagFull;

    /// <summary>How many times the closing line of the tour was announced.</summary>
    public int TutorialCompleteNotices { get; private set; }

    /// <summary>Signals from the vendor, bank and quest windows that move the Harbour tour on.</summary>
    public void NoteHarbourSignal(HarbourSignal signal, GameObject npc = null, int itemId = -1)
    {
        // Signals outside a tour, or before a player is bound, are dropped.
        if (HarbourStep == 0 || guidancePlayer == null)
        {
            return;
        }
        switch (signal)
        {
            case HarbourSignal.VendorOpened:
                // Any NPC whose type contains "Potion", matched case-insensitively, completes step
                // 2 when its vendor window opens.
                if (HarbourStep == 2 && IsNpcType(npc, "Potion"))
                {
                    CompleteHarbourStep(2);
                }
                break;

            case HarbourSignal.Bought:
                // Only a purchase of the configured potion completes step 3. Other purchases are
                // ignored.
                if (HarbourStep == 3 && itemId == HARBOUR_POTION_ITEM_ID)
                {
                    CompleteHarbourStep(3);
                }
                break;

            case HarbourSignal.SaleSent:
            case HarbourSignal.MassSaleSent:
                // A sent sale completes nothing by itself. Completion waits for the server's
                // sold-items statistic, checked in NoteHarbourSale.
                tourStats = guidancePlayer.GetComponent<PlayerStatistics>();
                if (tourStats == null)
                {
                    break;
                }
                // Counting starts on step 4, or on step 3 once the bag is full and a sale is
                // needed to make room.
                if (HarbourStep == 4 || HarbourStep == 3 && HarbourBagFull())
                {
                    // Only the first sale of a counting window sets the baseline. Later sales in
                    // the same window do not move it.
                    if (!tourSalePending)
                    {
                        tourSalePending = true;
                        tourSaleBase = tourStats.GetTotal(StatType.ItemsSold);
                        tourSaleOther = 0;
                    }
                }
                else if (tourSalePending)
                {
                    // Sales sent while counting but outside those steps are added to the offset.
                    // For a mass sale the itemId argument is taken as the number of items, floored
                    // at 0.
                    tourSaleOther += signal == HarbourSignal.SaleSent ? 1 : Math.Max(itemId, 0);
                }
                break;

            case HarbourSignal.Sold:
                // The Sold signal completes step 4 directly, without waiting for the statistic.
                if (HarbourStep == 4)
                {
                    CompleteHarbourStep(4);
                }
                break;

            case HarbourSignal.BankOpened:
                if (HarbourStep == 5)
                {
                    CompleteHarbourStep(5);
                }
                break;

            case HarbourSignal.Deposited:
                if (HarbourStep == 6)
                {
                    CompleteHarbourStep(6);
                }
                break;

            case HarbourSignal.OffersReceived:
                if (HarbourStep == 7)
                {
                    // This only records that offers were seen. HarbourQuestsTaken then requires
                    // every current offer to be taken.
                    tourOffersSeen = true;
                }
                break;
        }
    }

    /// <summary>A new hero of level 15 and under.</summary>
    public static bool NeedsHarbourTour(PlayerStats stats, bool newHeroMarked)
    {
        // Written as not greater than 15, so level 15 still qualifies. Null stats fail inside
        // IsNewHero.
        return IsNewHero(stats, newHeroMarked) && !(stats.PlayerLevel > 15);
    }

    public static bool NeedsHarbourTour(PlayerGeneral player)
    {
        return player != null && NeedsHarbourTour(player.PlayerStats, NewHeroMarked(player));
    }

    /// <summary>
    /// The tour is only due after the final welcome quest is logged and while the hero still
    /// qualifies.
    /// </summary>
    public static bool TourStarts(PlayerStats stats, bool newHeroMarked, bool finalQuestLogged)
    {
        return finalQuestLogged && NeedsHarbourTour(stats, newHeroMarked);
    }

    /// <summary>
    /// True while any guidance step is active, or while a qualifying hero has not finished step 8.
    /// </summary>
    public static bool InGuidedStart(PlayerGeneral player)
    {
        if (player == null)
        {
            return false;
        }
        TutorialPopupController popup = player.ObjectHelper != null ? player.ObjectHelper.tutorialPopup : null;
        if (popup != null && popup.HasQuestGuidance)
        {
            return true;
        }
        return NeedsHarbourTour(player) && !player.HasCompletedTutorial(TutorialConfig.HarbourId(8));
    }

    private int ResolveHarbourStep(bool finalQuestLogged)
    {
        // Cleared first, so every early return below leaves no tour step current.
        HarbourStep = 0;
        if (!TourStarts(guidancePlayer.PlayerStats, NewHeroMarked(guidancePlayer), finalQuestLogged)
            || guidancePlayer.HasCompletedTutorial(TutorialConfig.HarbourId(8)))
        {
            return 0;
        }
        // No tour step while the loading screen shows. The next scan decides again.
        if (FrontDoorLoad.Get(guidancePlayer.ObjectHelper).Visible)
        {
            return 0;
        }
        Vector2 hero = guidancePlayer.transform.position;
        int zone = ZoneExits.ZoneAt(hero.x, hero.y);
        int harbour = TutorialConfig.HarbourZone;
        // Finds the first unmarked step. For example, with marks on steps 1 and 2 the tour resumes
        // at step 3.
        int step = 1;
        while (step <= 8 && guidancePlayer.HasCompletedTutorial(TutorialConfig.HarbourId(step)))
        {
            step++;
        }
        if (zone != harbour)
        {
            // Leaving the harbour on the last step completes the tour.
            if (step == 8 && zone >= 0)
            {
                CompleteHarbourStep(step);
            }
            // Leaving the harbour cancels any sale counting, because the sale step has to start
            // over there.
            tourSold = tourSalePending = false;
            return 0;
        }
        // Inside the harbour, marked steps are skipped and steps whose goal is already met are
        // completed in a chain. For example, at step 3 with too little gold, steps 3 and then 4
        // are checked in the same scan.
        while (step <= 8)
        {
            if (!guidancePlayer.HasCompletedTutorial(TutorialConfig.HarbourId(step)))
            {
                if (!HarbourStepDone(step, hero))
                {
                    break;
                }
                CompleteHarbourStep(step);
            }
            step++;
        }
        if (step > 8)
        {
            return 0;
        }
        // The step-7 snapshot is dropped on any other step, so coming back to step 7 counts from a
        // fresh log.
        if (step != 7)
        {
            tourQuestsCounted = tourOffersSeen = false;
        }
        // Sale counting only survives steps 3 and 4.
        if (step != 3 && step != 4)
        {
            tourSalePending = tourSold = false;
        }
        HarbourStep = step;
        return step;
    }

    /// <summary>Steps which complete from state that is already true.</summary>
    private bool HarbourStepDone(int step, Vector2 hero)
    {
        // Checks for goals already met. Steps 2, 5 and 8 have none here and move on only through
        // signals, or for step 8 by leaving the zone.
        switch (step)
        {
            case 1:
                Vector2 square;
                // Step 1 passes within HARBOUR_SQUARE_RANGE of the square, or never when the
                // square is not configured.
                return TutorialConfig.TryHarbourSquare(out square)
                    && (hero - square).sqrMagnitude <= HARBOUR_SQUARE_RANGE * HARBOUR_SQUARE_RANGE;

            case 3:
                // Step 3 cannot be taught when the hero cannot pay for the potion. The pending
                // sale is updated first, so a sale made here still counts for step 4.
                NoteHarbourSale();
                return !CanBuyHarbourPotion();

            case 4:
                NoteHarbourSale();
                // Step 4 passes once a sale was counted, or when the bag holds nothing that could
                // be sold.
                return tourSold || HarbourBagSkips(step);

            case 6:
                // Step 6 is skipped only when the bag is empty.
                return HarbourBagSkips(step);

            case 7:
                return HarbourQuestsTaken();

            default:
                return false;
        }
    }

    private void CompleteHarbourStep(int step)
    {
        // Completing a step is idempotent. A marked step returns at once, so the closing notice
        // and calendar run once per tour.
        string id = TutorialConfig.HarbourId(step);
        if (guidancePlayer.HasCompletedTutorial(id))
        {
            return;
        }
        guidancePlayer.MarkTutorialComplete(id);
        if (step == 8)
        {
            AnnounceTutorialComplete();
            QueueTourCalendar();
        }
    }

    private void QueueTourCalendar()
    {
        // Nothing is queued when the helper or the calendar UI is missing.
        DailyLoginUIController calendar = guidancePlayer.ObjectHelper != null ? guidancePlayer.ObjectHelper.DailyLoginUI : null;
        if (calendar != null)
        {
            calendar.QueueTourCalendar(guidancePlayer);
        }
    }

    /// <summary>Closing line after the last step of the tour.</summary>
    private void AnnounceTutorialComplete()
    {
        TutorialCompleteNotices++;
        UIWarningsHandlers messages = guidancePlayer.ObjectHelper != null
            ? guidancePlayer.ObjectHelper.NotificationHandler : null;
        if (messages == null)
        {
            return;
        }
        // Shown for TUTORIAL_COMPLETE_SECONDS through the game's notice handler.
        messages.UpdateLocalizedInfoTimed(
            () => ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.tutorial.complete",
                "Tutorial complete. Your quests are in Quests. Good hunting!"),
            TUTORIAL_COMPLETE_SECONDS);
    }

    /// <summary>Counted off the server's sold-items statistic, never off the sale request.</summary>
    private void NoteHarbourSale()
    {
        // Both a pending window and a statistics component are needed. Otherwise the sale stays
        // uncounted.
        if (!tourSalePending || tourStats == null)
        {
            return;
        }
        long total = tourStats.GetTotal(StatType.ItemsSold);
        // A sale counts only when the total rose by more than the other sales sent meanwhile. For
        // example, base 40 and one other sale: a total of 41 is not enough, 42 is.
        if (total - tourSaleBase <= tourSaleOther)
        {
            return;
        }
        tourSalePending = false;
        tourSold = true;
    }

    private bool HarbourBagFull()
    {
        PlayerInventory pi = guidancePlayer.PlayerInventory;
        // An unloaded inventory or one of size 0 never reads as full, so an unknown bag does not
        // change step 3's text.
        return pi != null && pi.Inventory != null && pi.invSize > 0 && !(pi.inventoryFreeSpaces() > 0);
    }

    /// <summary>Whether the hero's own gold would buy one starter potion; true when it cannot be known.</summary>
    private bool CanBuyHarbourPotion()
    {
        ObjectHelper helper = guidancePlayer.ObjectHelper;
        // With anything unknown this answers true, so step 3 is not skipped because of missing
        // data.
        if (helper == null || helper.ItemDatabase == null || guidancePlayer.PlayerInventory == null)
        {
            return true;
        }
        Item potion = helper.ItemDatabase.FetchItemByID(HARBOUR_POTION_ITEM_ID);
        // An unknown potion also counts as affordable. For example, 30 gold against a price of 50
        // gives false, and step 3 is completed as unteachable.
        return potion == null || !(guidancePlayer.PlayerInventory.Gold < helper.getItemBuyPrice(potion));
    }

    /// <summary>
    /// True when nothing is left to sell or deposit, so the step would teach working an empty bag.
    /// </summary>
    private bool HarbourBagSkips(int step)
    {
        float now = Time.unscaledTime;
        // The answer is reused for HARBOUR_BAG_SECONDS for the same step. A different step
        // recomputes at once.
        if (step == tourBagStep && now < tourBagNext)
        {
            return tourBagSkip;
        }
        tourBagStep = step;
        tourBagNext = now + HARBOUR_BAG_SECONDS;

        ObjectHelper helper = guidancePlayer.ObjectHelper;
        // Missing data means no skip, so the step is shown rather than silently passed.
        tourBagSkip = false;
        if (helper == null || helper.Inventory == null || helper.ItemDatabase == null)
        {
            return false;
        }
        List<InventoryItem> items = helper.Inventory.InventoryList;
        // Step 6 only needs something to deposit, so any item at all prevents the skip.
        if (step == 6)
        {
            tourBagSkip = items.Count == 0;
            return tourBagSkip;
        }
        // For the sale step the bag is skippable until one sellable item turns up: known, not
        // premium, not upgraded, not locked, and not marked NOT_tradeable. The loop stops at the
        // first one.
        tourBagSkip = true;
        for (int i = 0; i < items.Count && tourBagSkip; i++)
        {
            Item item = items[i] == null ? null : helper.ItemDatabase.FetchItemByID(items[i].itemID);
            if (item != null && !item.isPremium && items[i].itemUpgrade == 0
                && !helper.Inventory.locked_items_UID.Contains(items[i].itemUniqueID)
                && Array.IndexOf(item.restrictions, Item.Restrictions.NOT_tradeable) < 0)
            {
                tourBagSkip = false;
            }
        }
        return tourBagSkip;
    }

    /// <summary>
    /// At least two quests taken during this tour, the active cap reached, or every offered quest taken.
    /// </summary>
    private bool HarbourQuestsTaken()
    {
        List<QuestLogs> logs = guidanceSource.QuestLogs;
        // The first call of a step-7 visit snapshots the current log ids and clears the offers
        // flag.
        if (!tourQuestsCounted)
        {
            tourQuestsCounted = true;
            tourOffersSeen = false;
            tourQuestsAtStart.Clear();
            for (int q = 0; q < logs.Count; q++)
            {
                tourQuestsAtStart.Add(logs[q].id);
            }
        }

        int taken = 0;
        int active = 0;
        for (int q = 0; q < logs.Count; q++)
        {
            // Active means any status other than logged. Taken means an id missing from the
            // snapshot.
            if (logs[q].log != QuestLogs.status.logged)
            {
                active++;
            }
            if (!tourQuestsAtStart.Contains(logs[q].id))
            {
                taken++;
            }
        }
        // For example, a snapshot of {1, 2} and a current log of {1, 2, 7, 9} counts 2 taken,
        // which completes the step.
        if (taken >= HARBOUR_QUESTS_ENOUGH || active >= ACTIVE_QUEST_CAP)
        {
            return true;
        }

        // Nothing offered yet: the step completes only when the clerk has nothing left to offer.
        if (!tourOffersSeen)
        {
            // -1, meaning not loaded, is not 0, so the step keeps waiting until the count is
            // known.
            return HarbourTakeableQuests() == 0;
        }

        // Once offers were seen, every offer with available_in 0 must appear in the log with a
        // status other than failed. The two parallel lists are walked to the shorter length.
        for (int o = 0; o < guidanceSource.data.Count && o < guidanceSource.available_in.Count; o++)
        {
            if (guidanceSource.available_in[o] == 0)
            {
                int id = guidanceSource.data[o];
                bool taken_this_offer = false;
                for (int l = 0; l < logs.Count && !taken_this_offer; l++)
                {
                    taken_this_offer = logs[l].id == id && logs[l].log != QuestLogs.status.t_fail;
                }
                if (!taken_this_offer)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Quests the Harbour clerk would still offer this hero; -1 while the inputs are not loaded.
    /// </summary>
    private int HarbourTakeableQuests()
    {
        float now = Time.unscaledTime;
        // Reused for HARBOUR_BAG_SECONDS, because counting walks the whole quest database.
        if (now < tourTakeableNext)
        {
            return tourTakeable;
        }
        tourTakeableNext = now + HARBOUR_BAG_SECONDS;
        // Stays -1 when the quest centre, its database or the stats are missing.
        tourTakeable = -1;

        QuestsCenter centre = guidancePlayer.ObjectHelper != null ? guidancePlayer.ObjectHelper.QuestsCenter : null;
        PlayerStats stats = guidancePlayer.PlayerStats;
        if (centre == null || centre.QuestDatabase == null || stats == null)
        {
            return tourTakeable;
        }

        List<QuestLogs> logs = guidanceSource.QuestLogs;
        tourTakeable = CountHarbourTakeableQuests(
            centre.QuestDatabase, stats.PlayerLevel, stats.Total_rebirths, logs, guidancePlayer);
        return tourTakeable;
    }

    private static bool? HarbourWelcomeNewHeroMarked(PlayerGeneral player)
    {
        // Null unless both switches are on and tutorial progress is restored. The null is passed
        // to WelcomeClaimed as "unknown".
        return CodeSwitches.QuestLadderOldHeroExceptionOn
            && CodeSwitches.NewHeroMarkerOn
            && player?._tutorialProgress?.IsRestored == true
            ? player.HasCompletedTutorial("tutorial_new_hero")
            : null;
    }

    public static int CountHarbourTakeableQuests(List<Quest> database, int level, int rebirths,
        List<QuestLogs> logs, PlayerGeneral player)
    {
        // -1 signals that nothing could be counted, unlike 0, which means nothing is left.
        if (database == null)
        {
            return -1;
        }
        // Works out once, before the loop, whether the welcome chain counts as claimed, from
        // level, rebirths, whether quest 1012 is logged and the new-hero mark.
        bool welcomed = QuestsCenter.WelcomeClaimed(
            level, rebirths, QuestLogged(logs, 1012),
            HarbourWelcomeNewHeroMarked(player));
        int takeable = 0;
        foreach (Quest quest in database)
        {
            // A quest counts only when it is from the harbour giver, not of the tier category,
            // offered before log checks, within its level range, and within the rebirth
            // requirement.
            if (NPCquestReception.GiverFor(quest) == HARBOUR_GIVER_ID
                && quest.category != Quest.quest_categories.tier
                && QuestsCenter.OfferedBeforeLogChecks(quest, welcomed, level, CodeSwitches.EarlyDailiesOn)
                && level >= quest.min_level_required
                && level <= quest.max_level_allowed
                && rebirths >= quest.required_rebirths)
            {
                int prerequisite = quest.quest_id_completed_required;
                // Once welcomed, non-welcome quests whose prerequisite lies from 1001 to 1012 are
                // treated as unlocked without looking at the log.
                bool claimed_awaits = welcomed && quest.category != Quest.quest_categories.welcome
                    && prerequisite >= 1001
                    && prerequisite <= 1012;
                // Unlocked means no prerequisite, a waived one, or a logged one.
                if (prerequisite <= 0 || claimed_awaits || QuestLogged(logs, prerequisite))
                {
                    bool taken = false;
                    // An id already in the log in any status, failed included, counts as taken and
                    // is not offered.
                    if (logs != null)
                    {
                        for (int l = 0; l < logs.Count && !taken; l++)
                        {
                            taken = logs[l].id == quest._quest_ID;
                        }
                    }
                    if (!taken)
                    {
                        takeable++;
                    }
                }
            }
        }
        return takeable;
    }

    private static bool QuestLogged(List<QuestLogs> logs, int id)
    {
        // A null log holds nothing, and only entries with status logged match.
        if (logs == null)
        {
            return false;
        }
        for (int i = 0; i < logs.Count; i++)
        {
            if (logs[i].id == id && logs[i].log == QuestLogs.status.logged)
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsNpcType(GameObject npc, string type)
    {
        // Missing NPCs, missing details and a null type all fail. The type is searched as a
        // substring, ignoring case.
        if (npc == null || !npc.TryGetComponent(out NPCdetails details) || details.NPC_type == null)
        {
            return false;
        }
        return details.NPC_type.IndexOf(type, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>NPC_type word the step needs, or null where there is no NPC to tap.</summary>
    private static string HarbourNpcType(int step)
    {
        // Steps 2 to 4 need the potion vendor, steps 5 and 6 the bank, and steps 1, 7 and 8 have
        // no NPC type.
        if (step < 2 || step > 4)
        {
            return step == 5 || step == 6
                ? "Bank" : null;
        }
        return "Potion";
    }

    /// <summary>Where the hero should walk for the current step.</summary>
    private Vector3? HarbourDestination(int step)
    {
        // Tried in this order: the square for step 1, the configured NPC place, the square again
        // for step 7, and the nearest gate from the hero for step 8. Otherwise null.
        Vector2 square;
        if (step == 1 && TutorialConfig.TryHarbourSquare(out square))
        {
            return new Vector3(square.x, square.y, 0f);
        }
        Vector2 place;
        if (TutorialConfig.TryHarbourNpcPlace(step, out place))
        {
            return new Vector3(place.x, place.y, 0f);
        }
        if (step == 7 && TutorialConfig.TryHarbourSquare(out Vector2 notice))
        {
            return new Vector3(notice.x, notice.y, 0f);
        }
        if (step == 8
            && TutorialConfig.TryHarbourGate(guidancePlayer.transform.position, out Vector2 gate))
        {
            return new Vector3(gate.x, gate.y, 0f);
        }
        return null;
    }

    /// <summary>The name of the NPC actually walked to, else the configured one.</summary>
    private string HarbourNpcName(int step)
    {
        // The live NPC's name is used only when the tracked walk object belongs to the current
        // step. Otherwise the configured name is used.
        if (walkObject != null && walkStepId == GuidanceId)
        {
            NPCdetails details;
            if (walkObject.TryGetComponent(out details) && !string.IsNullOrEmpty(details.NPC_name))
            {
                return details.NPC_name;
            }
            // Falls back to a child named "Name" holding TextMeshPro text when the NPC details
            // have no name.
            Transform name = walkObject.Find("Name");
            TMPro.TMP_Text text;
            if (name != null && name.TryGetComponent(out text) && !string.IsNullOrEmpty(text.text))
            {
                return text.text;
            }
        }
        return ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.tutorial.harbour.npc." + step, TutorialConfig.HarbourNpcFallback(step));
    }

    private string HarbourGuideText(out string title)
    {
        int step = HarbourStep;
        // The title is localized on every call. Only the body text below is cached.
        title = ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.tutorial.harbour." + step + ".title", TutorialConfig.HarbourTitleFallback(step));

        // Steps 2, 5 and 7 talk to an NPC, and their text puts the NPC's name into placeholder
        // {0}.
        bool speak = step == 2 || step == 5 || step == 7;
        bool phone = UiScale.Phone;
        string name = speak ? HarbourNpcName(step) : null;
        string language = LocalizationManager.Language;
        bool near = speak && tourNear;
        bool bag_full = step == 3 && tourBagFull;
        // The cached text is reused while step, name, nearness, phone layout, language and
        // full-bag state all match.
        if (tourText != null && step == tourTextStep && name == tourTextName && near == tourTextNear
            && phone == tourTextPhone && language == tourTextLanguage
            && bag_full == tourTextBagFull)
        {
            return tourText;
        }
        tourTextStep = step;
        tourTextName = name;
        tourTextNear = near;
        tourTextPhone = phone;
        tourTextLanguage = language;
        tourTextBagFull = bag_full;

        // A full bag gives the reason and the way out in one sentence.
        string text = bag_full
            ? ArmoryLocalizationHelper.LocalizeWithFallback(BAG_FULL_TEXT, "Bag full. Sell one item first.")
            : ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.tutorial.harbour." + step + ".text", TutorialConfig.HarbourTextFallback(step));
        if (speak)
        {
            text = string.Format(text, name);
        }
        if (near)
        {
            // Near the NPC, a hint is appended, worded as tap on phones and click elsewhere.
            text += " " + string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(
                TAP_HINT + (phone ? "tap" : "click"), phone
                    ? "Tap {0}." : "Click {0}."), name);
        }
        tourText = text;
        return tourText;
    }

    /// <summary>
    /// Rewrites the line the moment the hero reaches the NPC or the bag fills up.
    /// </summary>
    private void RefreshHarbourNear()
    {
        // Near means within NPC_TAP_RANGE of the tracked walk object, compared squared, so 2 units
        // becomes 4.
        bool near = HarbourStep > 0 && walkObject != null
            && ((Vector2)walkObject.position - (Vector2)guidancePlayer.transform.position).sqrMagnitude
                <= NPC_TAP_RANGE * NPC_TAP_RANGE;
        bool bag_full = HarbourStep == 3 && HarbourBagFull();
        // The text is rebuilt only when nearness or the full-bag state flips, not on every
        // retarget.
        if (near == tourNear && bag_full == tourBagFull)
        {
            return;
        }
        tourNear = near;
        tourBagFull = bag_full;
        RefreshGuidanceText();
    }

    /// <summary>
    /// The step's button in the merchant's or bank's window.
    /// </summary>
    private bool TryHarbourControlRect(ObjectHelper helper, out Rect rect)
    {
        rect = default;
        string control = HarbourControlElement();
        // Only steps 3, 4 and 6 have a window button. The vendor menu must be shown; the flag asks
        // for the bank's menu on step 6.
        if (control == null || !NpcVendorController.MenuShown(helper, HarbourStep == 6))
        {
            return false;
        }
        VisualElement button = HarbourButton(control);
        if (button == null)
        {
            return false;
        }
        currentTargetElement = button;
        currentTargetRound = false;
        Rect bounds = button.worldBound;
        // Document space scales up to screen pixels, and Unity's screen y grows upwards.
        float scale = harbourDocument.panelSettings.scale;
        rect = new Rect(
            bounds.x * scale,
            Screen.height - bounds.yMax * scale,
            bounds.width * scale,
            bounds.height * scale);
        return true;
    }

    private VisualElement harbourButton;
    private UIDocument harbourDocument;
    private int harbourButtonStep;

    /// <summary>
    /// Searched once per step rather than every scan: this walks every document's visual tree.
    /// </summary>
    private VisualElement HarbourButton(string control)
    {
        // The cached button is kept while it is still attached, laid out and from the same step.
        if (HarbourButtonUsable(harbourButton, harbourDocument) && harbourButtonStep == HarbourStep)
        {
            return harbourButton;
        }
        harbourButton = null;
        harbourDocument = null;
        // Searches the active documents in no set order and takes the first with a usable element
        // of that name.
        foreach (UIDocument document in FindObjectsByType<UIDocument>(
            FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            VisualElement root = document.rootVisualElement;
            VisualElement candidate = root == null ? null : root.Q(control);
            if (!HarbourButtonUsable(candidate, document))
            {
                continue;
            }
            harbourButton = candidate;
            harbourDocument = document;
            harbourButtonStep = HarbourStep;
            break;
        }
        return harbourButton;
    }

    private static bool HarbourButtonUsable(VisualElement button, UIDocument document)
    {
        // Usable means attached to a panel, laid out with positive width, and in a document with
        // panel settings, which the screen conversion needs.
        return button != null && button.panel != null && button.worldBound.width > 0
            && document != null && document.panelSettings != null;
    }

    private string HarbourControlElement()
    {
        // Step 6 points at the element named vendor-menu-sell as well. Steps without a control
        // return null and are guided by walking.
        switch (HarbourStep)
        {
            case 3:
                return "vendor-menu-buy";
            case 4:
                return "vendor-menu-sell";
            case 6:
                return "vendor-menu-sell";
        }
        return null;
    }

    /// <summary>Where the hero should walk; drives the on-screen guide line.</summary>
    public Vector3? GuidanceWalkTarget { get; private set; }

    /// <summary>Walk title suffix in metres, or null when the target is on-screen or unknown.</summary>
    public string GuidanceDistance { get; private set; }

    public GuidanceTrail WalkTrail => walkTrail;
    private GuidanceTrail walkTrail;
    /// <summary>
    /// Route corners in world space. Index 0 is the hero, and the last point is the target while
    /// the route is complete.
    /// </summary>
    private readonly List<Vector2> walkCorners = new List<Vector2>(32);
    /// <summary>
    /// Created on the first search, with WalkBlocked as its obstacle test.
    /// </summary>
    private GuidanceRoute walkRoute;

    /// <summary>
    /// Reads as straight until a route has been built.
    /// </summary>
    public bool WalkRouteStraight => walkRoute == null || walkRoute.Straight;

    public bool GuidanceViaExit => walkHasTarget && walkViaExit;

    private ContactFilter2D walkFilter;
    /// <summary>
    /// The contact filter is built on first use. ResetWalkingGuidance clears the flag so the hero's
    /// layer is read again.
    /// </summary>
    private bool walkFilterReady;
    /// <summary>
    /// -1 means no distance is shown. SetWalkDistance compares against it to skip reformatting.
    /// </summary>
    private int walkMetres = -1;
    /// <summary>
    /// Converts world units to shown metres. For example, a 16-unit walk shows as 50 m.
    /// </summary>
    public const float UNITS_PER_METRE = 0.32f;

    public const float WALK_REFRESH_SECONDS = 0.5f;
    public const float WALK_REROUTE_DISTANCE = 0.6f;
    /// <summary>
    /// Even a standing hero gets a new route search at least this often.
    /// </summary>
    public const float WALK_FORCE_ROUTE_SECONDS = 3f;
    /// <summary>
    /// How often the route's memory is cleared with Forget before a search.
    /// </summary>
    public const float WALK_FORGET_SECONDS = 6f;
    /// <summary>
    /// Radius of the circle WalkBlocked slides along a segment.
    /// </summary>
    public const float WALK_CLEARANCE = 0.06f;
    /// <summary>
    /// One slot is enough, because WalkBlocked only asks whether anything was hit.
    /// </summary>
    private static readonly RaycastHit2D[] walkHits = new RaycastHit2D[1];
    private Transform walkObject;
    /// <summary>
    /// walkTarget is the nearest matching object, for walking. pointerTarget is the nearest whose
    /// sprite is on screen, for the pointer. The two can differ.
    /// </summary>
    private Component walkTarget;
    private Component pointerTarget;
    private SpriteRenderer walkSprite;
    private SpriteRenderer pointerSprite;
    /// <summary>
    /// Values from the last retarget. A change in step, task, player or camera forces
    /// RefreshWalkTarget to resolve again.
    /// </summary>
    private PlayerGeneral walkPlayer;
    private Camera walkCamera;
    /// <summary>
    /// The fixed destination used when no object was found. walkExitPoint is the portal used when
    /// the target is in another zone.
    /// </summary>
    private Vector2 walkPoint;
    private Vector2 walkExitPoint;
    private bool walkHasTarget;
    /// <summary>
    /// Kill and collection targets count as creatures. They get no ring, and on screen no route.
    /// </summary>
    private bool walkCreature;
    private bool walkRing;
    private bool walkViaExit;
    private string walkStepId;
    private QuestTask walkStepTask;
    private float walkNextResolve;
    private float walkNextRoute;
    private float walkForceRoute;
    private float walkNextForget;
    private Vector2 walkRoutedFrom;
    private Vector2 walkRoutedTo;
    private string walkLanguage;
    private string walkTitle;
    private string walkTitleTarget;
    private string walkTitleDistance;
    /// <summary>
    /// Cached in ResolveWalkTarget for WalkHidden, which checks them every frame.
    /// </summary>
    private HudRuntimeController walkHud;
    private PlayerDeath walkDeath;

    public string GuidanceTitle
    {
        get
        {
            // Without a distance the title is the target name alone, and null when there is no
            // target.
            if (GuidanceDistance == null || GuidanceTarget == null)
            {
                return GuidanceTarget;
            }
            // Rebuilt only when the target or the distance changes, as the target, " · ", then the
            // distance.
            if (walkTitleTarget != GuidanceTarget || walkTitleDistance != GuidanceDistance)
            {
                walkTitleTarget = GuidanceTarget;
                walkTitleDistance = GuidanceDistance;
                walkTitle = GuidanceTarget + " · " + GuidanceDistance;
            }
            return walkTitle;
        }
    }

    /// <summary>Re-derives the walking trail towards the tracked target on every frame.</summary>
    public void RefreshWalkingGuidance()
    {
        // Without a step, a player or a tracked camera, every tracked object is dropped and the
        // trail is hidden.
        ObjectHelper helper = GuidanceId != null && guidancePlayer != null
            ? guidancePlayer.ObjectHelper : null;
        Camera camera = helper == null ? null : helper.GetTrackedMainCamera(guidancePlayer);
        if (camera == null)
        {
            walkStepId = null;
            walkStepTask = null;
            walkPlayer = null;
            walkCamera = null;
            walkTarget = pointerTarget = null;
            walkObject = null;
            walkSprite = pointerSprite = null;
            ClearWalk();
            return;
        }
        float now = Time.unscaledTime;
        RefreshWalkTarget(helper, camera, now);

        if (!walkHasTarget)
        {
            ClearWalk();
            return;
        }
        Vector2 hero = (Vector2)guidancePlayer.transform.position;
        // With another zone in between, the trail leads to the portal first.
        Vector2 target = walkViaExit ? walkExitPoint : WalkPoint();
        GuidanceWalkTarget = new Vector3(target.x, target.y, 0f);
        bool onscreen = OnScreen(camera, target);
        bool hidden = WalkHidden();

        // Hidden windows also stop the route's own work.
        bool routed = !hidden && (walkViaExit || !walkCreature || !onscreen);
        if (routed)
        {
            RouteWalk(hero, target, now);
        }

        // A partial route is dropped: drawing it would point the player into a wall.
        Vector2 direct_walk = target - hero;
        float heroDistance = direct_walk.magnitude;
        // This checks walkRoute, which exists whenever routed is still true because RouteWalk
        // creates it.
        if (routed && !walkRoute.Complete)
        {
            routed = false;
        }
        // The distance shown follows the route when one is drawn. Otherwise it is the straight
        // line.
        float walk = routed ? RouteLength() : heroDistance;
        // A distance shows only for targets off screen, and never on the move step.
        bool estimate = !onscreen && GuidanceId != "tutorial_welcome_move";
        SetWalkDistance(estimate
            ? Mathf.RoundToInt(walk / UNITS_PER_METRE)
            : -1);

        // With a menu open or the hero dead, the distance is still kept current while the trail
        // hides.
        if (hidden)
        {
            if (walkTrail != null)
            {
                walkTrail.Hide();
            }
            return;
        }
        if (walkTrail == null)
        {
            walkTrail = CreateWalkTrail();
        }
        GuidanceTrailFrame frame = new GuidanceTrailFrame
        {
            Route = walkCorners,
            Destination = target,
            View = WalkView(camera),
            Time = now,
            ArrowAt = !walkViaExit && walkSprite != null && walkObject != null
                ? new Vector2(target.x, walkSprite.bounds.max.y + 0.08f)
                : target + Vector2.up * 0.5f,
            Chevrons = routed,
            Ring = (walkRing || walkViaExit) && onscreen,
            Dim = guidancePlayer.IsInCombat,
            Still = HudRuntimeController.ReducedMotion
        };
        frame.Arrow = frame.Ring;
        walkTrail.Render(in frame);
    }

    public void ResetWalkingGuidance()
    {
        // Forces a retarget, a new route, a Forget and a new contact filter on the next frames.
        walkStepId = null;
        walkNextRoute = 0f;
        walkNextForget = 0f;
        walkFilterReady = false;
    }

    // Retargets on a step change, a camera change, a lost target, or every half second.
    private void RefreshWalkTarget(ObjectHelper helper, Camera camera, float now)
    {
        // A step, task or player change counts as a new step and also clears the old route.
        bool first = walkStepId != GuidanceId || walkStepTask != guidanceTask
            || walkPlayer != guidancePlayer;
        // Otherwise the last result is kept until the camera changes, half a second passes, or a
        // tracked object is lost.
        if (!first && walkCamera == camera && now < walkNextResolve
            && !StepObjectLost(walkTarget) && !StepObjectLost(pointerTarget))
        {
            return;
        }
        if (first)
        {
            walkCorners.Clear();
        }
        walkStepId = GuidanceId;
        walkStepTask = guidanceTask;
        walkPlayer = guidancePlayer;
        walkCamera = camera;
        walkNextResolve = now + WALK_REFRESH_SECONDS;
        ResolveWalkTarget(helper, camera);
        // Computed after the targets resolve, because the exit depends on the point being walked
        // to.
        walkViaExit = walkHasTarget
            && TryWalkExit(guidancePlayer.transform.position, WalkPoint(), out walkExitPoint);
        // Retargeting is also where the harbour near and full-bag line gets refreshed.
        RefreshHarbourNear();
    }

    /// <summary>True when the tracked thing was destroyed, hidden, killed, or its drop taken.</summary>
    private static bool StepObjectLost(Component target)
    {
        // The cast compares the raw reference: a target that was never set is not lost. The Unity
        // null check below then catches destroyed objects.
        if ((object)target == null)
        {
            return false;
        }
        if (target == null || !target.gameObject.activeInHierarchy)
        {
            return true;
        }
        if (target is EnemyStats enemy)
        {
            return enemy.CurrentHP <= 0;
        }
        if (target is droppedItemInfo drop)
        {
            // A drop counts as gone once it no longer holds material, that is, when it carries an
            // item id or no amount is left.
            return drop.itemID != 0 || !(drop.matAmount > 0);
        }
        return false;
    }

    /// <summary>
    /// The nearest matching NPC, monster or drop, and the nearest one whose sprite is on screen.
    /// </summary>
    private void FindStepObjects(Camera camera)
    {
        // All distances are squared, which is enough for ordering.
        Vector3 hero = guidancePlayer.transform.position;
        float nearest = float.PositiveInfinity, nearestVisible = float.PositiveInfinity;
        // Keeps two winners at once: the nearest match overall and the nearest match with a usable
        // on-screen sprite.
        void Consider(Component candidate, bool matches)
        {
            if (!matches || !candidate.gameObject.activeInHierarchy)
            {
                return;
            }
            float distance = (candidate.transform.position - hero).sqrMagnitude;
            // A candidate no closer than both winners cannot replace either, so it is skipped
            // before the sprite lookup.
            if (distance >= nearest && distance >= nearestVisible)
            {
                return;
            }
            // The art is looked up on a child named "Sprite". Without one, the object can be
            // walked to but not pointed at.
            Transform sprite = candidate.transform.Find("Sprite");
            SpriteRenderer art = sprite != null ? sprite.GetComponent<SpriteRenderer>() : null;
            if (distance < nearest)
            {
                nearest = distance;
                walkTarget = candidate;
                walkSprite = art;
            }
            if (distance >= nearestVisible || !PointerSpriteReady(art) || !PointerBoundsOnScreen(camera, art.bounds))
            {
                return;
            }
            nearestVisible = distance;
            pointerTarget = candidate;
            pointerSprite = art;
        }
        // Tour steps are searched only by NPC type or clerk id, and never fall through to the
        // quest searches.
        if (HarbourStep > 0 && GuidanceId == TutorialConfig.HarbourId(HarbourStep))
        {
            // Type, not name: names differ between maps.
            string type = HarbourNpcType(HarbourStep);
            if (type != null)
            {
                foreach (NPCdetails npc in FindObjectsByType<NPCdetails>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    Consider(npc, npc.NPC_type != null
                        && npc.NPC_type.IndexOf(type, StringComparison.OrdinalIgnoreCase) >= 0);
                }
            }
            else if (HarbourStep == 7)
            {
                foreach (NPCdata clerk in FindObjectsByType<NPCdata>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    Consider(clerk, clerk.NPCID == HARBOUR_GIVER_ID);
                }
            }
            return;
        }
        if (guidanceTask == null)
        {
            // Without a task the step is an accept, return or claim, so the quest's giver is
            // searched. A giver of -1 means nothing to find.
            int giver = guidanceQuest != null ? NPCquestReception.GiverFor(guidanceQuest) : -1;
            if (giver < 0)
            {
                return;
            }
            // A return to a quest outside the welcome chain names the harbour giver only.
            bool local_harbour_only = GuidanceId.StartsWith("tutorial_welcome_return_", StringComparison.Ordinal)
                && !TutorialConfig.IsGuidedQuest(guidanceQuest._quest_ID);
            foreach (NPCdata npc in FindObjectsByType<NPCdata>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                Consider(npc, npc.NPCID == giver
                    && (!local_harbour_only || npc.gameObject.scene.name == "18_harbour"));
            }
            return;
        }
        if (guidanceTask.task_type == QuestTask.task_types.npc_talk)
        {
            foreach (NPCdata npc in FindObjectsByType<NPCdata>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Task id 20011 is matched to the quest's giver. Every other talk task uses the
                // task's own NPC match.
                Consider(npc, guidanceTask.task_id == 20011 && guidanceQuest != null
                    ? npc.NPCID == NPCquestReception.GiverFor(guidanceQuest)
                    : guidanceTask.Matches(npc.NPCID, 0));
            }
        }
        else if (guidanceTask.task_type == QuestTask.task_types.pve_kill_x_y_times)
        {
            foreach (EnemyStats enemy in FindObjectsByType<EnemyStats>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Only living monsters that the task counts are considered.
                Consider(enemy, enemy.CurrentHP > 0 && guidanceTask.Matches(enemy.MobID, 0));
            }
        }
        else if (guidanceTask.task_type == QuestTask.task_types.material_collection)
        {
            // The same refusal the pickup would get, so the bracket never outlasts the drop.
            PlayerAccountInfo account = guidancePlayer.PlayerAccountInfo;
            if (account == null)
            {
                return;
            }
            string nickname = account.PlayerNickname;
            string party = guidancePlayer._partyID;
            // Bit 0 of League is passed to the pickup check as the subscribed flag.
            bool subscribed = (account.League & 1) != 0;
            foreach (droppedItemInfo drop
                in FindObjectsByType<droppedItemInfo>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Only material drops the task counts, and that the pickup check would accept, are
                // considered.
                Consider(drop, drop.itemID == 0 && drop.matAmount > 0 && guidanceTask.Matches(drop.materialID, 0)
                    && PlayerInventory.PickupRefusal(drop, false, nickname, party, subscribed, 0) == null);
            }
        }
    }

    private static bool PointerSpriteReady(SpriteRenderer sprite)
    {
        // A sprite can be pointed at only while enabled, active and holding a sprite.
        return sprite != null && sprite.enabled && sprite.gameObject.activeInHierarchy && sprite.sprite != null;
    }

    private static bool PointerBoundsOnScreen(Camera camera, Bounds bounds)
    {
        Vector3 min = camera.WorldToViewportPoint(bounds.min);
        Vector3 max = camera.WorldToViewportPoint(bounds.max);
        // An overlap test: some part of the bounds lies inside the viewport, and min.z > 0 keeps
        // anything behind the camera out.
        return min.z > 0 && max.x > 0 && min.x < 1 && max.y > 0 && min.y < 1;
    }

    /// <summary>
    /// True when the pointer is not drawn and the world trail's ring marks the goal instead.
    /// UpdateHighlightTransform hides the pointer in that case.
    /// </summary>
    private bool GuidanceWalksToMarker()
    {
        if (GuidanceId == null)
        {
            return false;
        }
        // Bag, potion, stats and claim steps are answered in the UI, so they never walk to a
        // marker.
        if (GuidanceId == "tutorial_welcome_bag" || GuidanceId == "tutorial_welcome_health"
            || TutorialConfig.IsStatsStep(GuidanceId) || GuidanceId == "tutorial_welcome_mana"
            || GuidanceId.StartsWith("tutorial_welcome_claim_", StringComparison.Ordinal))
        {
            return false;
        }
        if (GuidanceId == "tutorial_welcome_move")
        {
            return false;
        }
        if (HarbourStep > 0 && GuidanceId == TutorialConfig.HarbourId(HarbourStep))
        {
            // A tour step walks only when it has no window button to point at.
            return HarbourControlElement() == null;
        }
        // Talk, accept and return steps walk, unless the quest window is open and the pointer
        // should sit on its action.
        return (guidanceTask == null || guidanceTask.task_type == QuestTask.task_types.npc_talk)
            && (guidancePlayer == null || QuestsPanelController.Find(guidancePlayer.ObjectHelper)?.IsOpen != true);
    }

    private void ResolveWalkTarget(ObjectHelper helper, Camera camera)
    {
        walkTarget = pointerTarget = null;
        walkObject = null;
        walkSprite = pointerSprite = null;
        walkHasTarget = walkCreature = walkRing = false;
        // Cached here so WalkHidden does not look them up every frame.
        walkHud = helper.GetComponent<HudRuntimeController>();
        walkDeath = guidancePlayer.GetComponent<PlayerDeath>();
        var taskType = guidanceTask?.task_type;
        // UI-only steps, and level or equip tasks, get no walk target at all.
        if (GuidanceId == "tutorial_welcome_bag" || GuidanceId == "tutorial_welcome_health" || TutorialConfig.IsStatsStep(GuidanceId)
            || GuidanceId == "tutorial_welcome_mana" || GuidanceId.StartsWith("tutorial_welcome_claim_", StringComparison.Ordinal)
            || taskType == QuestTask.task_types.level_reached
            || taskType == QuestTask.task_types.item_equipped)
        {
            return;
        }
        FindStepObjects(camera);
        if (walkTarget != null)
        {
            walkObject = walkTarget.transform;
            // With no candidate on screen, the nearest object's sprite is still offered to the
            // pointer. PointerBoundsOnScreen then rejects it until it comes into view.
            if (pointerTarget == null && PointerSpriteReady(walkSprite))
            {
                pointerTarget = walkTarget;
                pointerSprite = walkSprite;
            }
            walkCreature = taskType == QuestTask.task_types.pve_kill_x_y_times || taskType == QuestTask.task_types.material_collection;
            walkHasTarget = true;
            walkRing = !walkCreature;
        }
        else if (GuidanceDestination.HasValue)
        {
            // No object found: the configured destination becomes the goal and always gets a ring.
            walkPoint = GuidanceDestination.Value;
            walkRing = walkHasTarget = true;
        }
    }

    private Vector2 WalkPoint()
    {
        if (walkObject == null)
        {
            // Without an object the fixed point is the goal.
            return walkPoint;
        }
        // What the player sees, not the transform: the foot of the sprite.
        if (walkSprite != null && walkSprite.sprite != null)
        {
            Bounds bounds = walkSprite.bounds;
            return new Vector2(bounds.center.x, bounds.min.y);
        }
        // Falls back to the transform when there is no drawable sprite.
        return walkObject.position;
    }

    /// <summary>Hidden while the hero is dead or a menu or full-screen window is open.</summary>
    private bool WalkHidden()
    {
        if (walkDeath != null && walkDeath.isPlayerDead)
        {
            return true;
        }
        if (walkHud != null && walkHud.View != null)
        {
            string panel = walkHud.View.OpenPanel;
            // Only the menu and exit panels of the HUD hide the trail. Other panels leave it up.
            if (panel == "menu" || panel == "exit")
            {
                return true;
            }
        }
        return ItemsWindowController.IsOpen || PlayerStatsPanelController.IsOpen;
    }

    /// <summary>
    /// The portal to walk to first when the target lies in another zone.
    /// </summary>
    private bool TryWalkExit(Vector2 hero, Vector2 destination, out Vector2 exit)
    {
        exit = default;
        int here = ZoneExits.ZoneAt(hero.x, hero.y);
        // An unknown zone (-1) never routes through an exit.
        if (here < 0)
        {
            return false;
        }
        int heading = ZoneExits.ZoneAt(destination.x, destination.y);
        bool going_home = heading == TutorialConfig.StartZone;
        // Leading back to the start zone from elsewhere needs the harbour_return_v1 feature to be
        // on for this player.
        if (going_home && here != heading && !guidancePlayer.FeatureOn("harbour_return_v1"))
        {
            return false;
        }
        int level = guidancePlayer.PlayerStats != null ? guidancePlayer.PlayerStats.PlayerLevel : 0;
        // The player's level is passed, so the first hop can depend on it. A negative result means
        // no hop.
        int portal = ZoneExits.FirstHop(here, heading, hero.x, hero.y, level);
        if (portal < 0)
        {
            return false;
        }
        exit = new Vector2(ZoneExits.All[portal].X, ZoneExits.All[portal].Y);
        return true;
    }

    private void RouteWalk(Vector2 hero, Vector2 target, float now)
    {
        float move_threshold = 0.36f;
        // 0.36 is 0.6 squared, so a move of more than 0.6 units at either end counts.
        bool moved_ends = (hero - walkRoutedFrom).sqrMagnitude > move_threshold ||
            (target - walkRoutedTo).sqrMagnitude > move_threshold;
        // Since && binds tighter than ||, a search runs when there is no route or no corners, or
        // when the refresh time has passed and either an end moved or the forced interval ran out.
        if (walkRoute == null || walkCorners.Count == 0 || now >= walkNextRoute
            && (moved_ends || now >= walkForceRoute))
        {
            if (walkRoute == null)
            {
                walkRoute = new GuidanceRoute(WalkBlocked);
            }
            // Forget runs at most every WALK_FORGET_SECONDS, and only together with a search.
            if (now >= walkNextForget)
            {
                walkRoute.Forget();
                walkNextForget = now + WALK_FORGET_SECONDS;
            }
            walkRoute.Find(hero, target, walkCorners);
            walkRoutedFrom = hero;
            walkRoutedTo = target;
            walkNextRoute = now + WALK_REFRESH_SECONDS;
            walkForceRoute = now + WALK_FORCE_ROUTE_SECONDS;
            return;
        }
        // Between searches the route still follows the hero and the target.
        walkCorners[0] = hero;
        // The last corner follows the target only on a complete route. A partial route's end is
        // not the target.
        if (walkRoute.Complete && walkCorners.Count > 1)
        {
            walkCorners[walkCorners.Count - 1] = target;
        }
        // The first turn is dropped once the hero is within 0.32 units of it (0.1024 is 0.32
        // squared), so the trail does not point backward. At least two points always remain.
        if (walkCorners.Count > 2
            && (walkCorners[1] - hero).sqrMagnitude < 0.1024f)
        {
            walkCorners.RemoveAt(1);
        }
    }

    private float RouteLength()
    {
        float length = 0f;
        // For example, corners (0,0), (3,0), (3,4) give 3 + 4 = 7 units.
        for (int i = 0; i + 1 < walkCorners.Count; i++)
        {
            length += (walkCorners[i + 1] - walkCorners[i]).magnitude;
        }
        return length;
    }

    /// <summary>The hero's own movement mask: whatever the layer matrix lets them collide with.</summary>
    public static int WalkMask(int heroLayer)
    {
        // Reads Unity's 2D layer collision matrix, so the route avoids what the hero's layer
        // collides with.
        return Physics2D.GetLayerCollisionMask(heroLayer);
    }

    /// <summary>A line is walkable when a small circle slides along it without touching anything.</summary>
    private bool WalkBlocked(Vector2 from, Vector2 to)
    {
        if (!walkFilterReady)
        {
            walkFilterReady = true;
            walkFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = WalkMask(guidancePlayer.gameObject.layer),
                useTriggers = false
            };
        }
        Vector2 move = to - from;
        float distance = move.magnitude;
        // A segment shorter than 0.0001 is never blocked, which also avoids dividing by zero for
        // the direction. Triggers are ignored.
        return distance >= 0.0001f
            && Physics2D.CircleCast(from, WALK_CLEARANCE, move / distance, walkFilter, walkHits, distance) > 0;
    }

    private void SetWalkDistance(int metres)
    {
        string language = LocalizationManager.Language;
        // Formats only when the metres or the language change. For example, -1 sets
        // GuidanceDistance to null.
        if (metres == walkMetres && language == walkLanguage)
        {
            return;
        }
        walkMetres = metres;
        walkLanguage = language;
        GuidanceDistance = metres < 0 ? null : string.Format(
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.tutorial.guide.distance",
                "{0} m"), metres);
    }

    private void ClearWalk()
    {
        GuidanceWalkTarget = null;
        walkHasTarget = false;
        // Reset only when a distance was shown, so SetWalkDistance is not called every frame with
        // nothing to clear.
        if (GuidanceDistance != null)
        {
            SetWalkDistance(-1);
        }
        if (walkTrail != null)
        {
            walkTrail.Hide();
        }
    }

    private void DestroyWalk()
    {
        if (walkTrail != null)
        {
            // Destroying the trail's GameObject also destroys the trail. The next frame creates a
            // fresh one.
            Destroy(walkTrail.gameObject);
        }
        walkTrail = null;
    }

    private GuidanceTrail CreateWalkTrail()
    {
        // The trail's colours come from the overlay's style tokens when they resolve, the same
        // source as the pointer, and otherwise from the pointer graphic's defaults.
        Color gold = TutorialPointerGraphic.DefaultGold;
        Color dark = TutorialPointerGraphic.DefaultDark;
        if (overlay != null)
        {
            if (overlay.customStyle.TryGetValue(pointerGoldToken, out Color token))
            {
                gold = token;
            }
            if (overlay.customStyle.TryGetValue(pointerDarkToken, out Color underlay))
            {
                dark = underlay;
            }
        }
        return GuidanceTrail.Create(gold, dark);
    }

    private static bool OnScreen(Camera camera, Vector2 point)
    {
        Vector3 viewport = camera.WorldToViewportPoint(point);
        // Inclusive on all four edges, and false for points behind the camera.
        return viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f;
    }

    /// <summary>The camera's orthographic extent, with a margin.</summary>
    private static Rect WalkView(Camera camera)
    {
        if (!camera.orthographic)
        {
            // A perspective camera gets a rectangle so large it never clips.
            return new Rect(-1e5f, -1e5f, 2e5f, 2e5f);
        }
        const float margin = 0.5f;
        // For example, orthographic size 5 and aspect 16:9 give a half-height of 5.5 and a
        // half-width of about 9.39 around the camera.
        float height = camera.orthographicSize + margin, width = camera.orthographicSize * camera.aspect + margin;
        Vector3 at = camera.transform.position;
        return new Rect(at.x - width, at.y - height, width * 2f, height * 2f);
    }

    /// <summary>
    /// How many times the cached UI target had to be searched for again.
    /// </summary>
    public int PointerTargetSearches { get; private set; }

    public Vector3? GuidanceDestination { get; private set; }
    public string GuidanceId { get; private set; }
    public string GuidanceTarget { get; private set; }

    /// <summary>The current objective in the player's own language, count and all.</summary>
    public string GuidanceInstruction { get; private set; }
    public bool HasQuestGuidance => GuidanceId != null;

    /// <summary>
    /// A step exists but the window is not showing it, because it was closed to the side or another
    /// window is up.
    /// </summary>
    public bool GuidanceMinimised => GuidanceId != null && !guidanceOwnsWindow;

    public bool GuidanceCardShown => guidanceOwnsWindow && IsVisible() && guidanceStrip && !guidanceWaiting;

    public bool GuidanceWaits => guidanceOwnsWindow && IsVisible() && guidanceWaiting;
    public string GuidanceHintId { get; private set; }
    /// <summary>
    /// The text exists only on the last tour step, where GuidanceHintId is set.
    /// </summary>
    public string GuidanceHint => GuidanceHintId != null ? HarbourTipText() : null;
    /// <summary>
    /// Non-null while a potion lesson is owed. The items window shows its instruction from this.
    /// </summary>
    public Item.UseAs? PendingInventoryPotion { get; private set; }

    private static string HarbourTipText()
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.tutorial.harbour.tip", "Teleport Scrolls: Misc Vendor by the bank.");
    }

    private static string RynthiaHintText()
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.tutorial.rynthia.hint",
            "Rynthia Highlands: level 70 recommended. Use Unstuck in the game menu for Cyrolin Harbour.");
    }

    /// <summary>True while a window is up that waits for the player.</summary>
    public bool RequiresInput => IsVisible() && (!guidanceOwnsWindow || isRequireButtonClick);

    public QuestTask.task_types? GuidanceTaskType => guidanceTask?.task_type;

    /// <summary>The thing the player must speak to, fight, or collect.</summary>
    public int GuidanceObjectiveId
    {
        get
        {
            if (guidanceTask == null)
            {
                // Without a task the objective is the quest giver, or -1 with no quest. With a
                // task it is the first objective value.
                return guidanceQuest != null ? NPCquestReception.GiverFor(guidanceQuest) : -1;
            }
            return guidanceTask.objectives_meta_data[0];
        }
    }

    /// <summary>
    /// Binds the guidance to the local player's quest log and refreshes it.
    /// </summary>
    public void RefreshQuestGuidance(PlayerQuestInfo source, PlayerGeneral player)
    {
        // A new source or player hides this controller's own step and clears every guidance and
        // tour state.
        if (guidanceSource != source || guidancePlayer != player)
        {
            if (guidanceOwnsWindow)
            {
                Hide();
            }
            guidanceSource = source;
            guidancePlayer = player;
            BindMoveGuide();
            ClearGuidance();
        }
        RefreshQuestGuidance();
    }

    /// <summary>
    /// Brings back a guidance message that was closed to the side.
    /// </summary>
    public void RestoreGuidance()
    {
        if (GuidanceId == null || guidanceOwnsWindow)
        {
            return;
        }
        // Clearing the key makes the next refresh reopen the window even though the step is
        // unchanged.
        shownGuidance = null;
        RefreshQuestGuidance();
    }

    private void ClearGuidance()
    {
        // The window is left as it is. Callers hide their own window first.
        GuidanceId = GuidanceInstruction = GuidanceHintId = null;
        shownGuidance = null;
        sawHealth = sawMana = false;
        potionClaimKnown = claimedBeforeSession = false;
        finalClaimKnown = finalClaimedBefore = false;
        // Goes through the setter, so an open items window drops its potion instruction.
        SetPendingInventoryPotion(null);
        HarbourStep = 0;
        statsStarted = false;
        // Makes the next takeable-quest count recompute rather than reuse the old cache.
        tourTakeableNext = 0;
    }

    /// <summary>
    /// Works out the current guided step from the quest log, the tutorial marks and where the hero stands.
    /// </summary>
    private void RefreshQuestGuidance()
    {
        // Unbound guidance hides its window and forgets everything.
        if (guidanceSource == null || guidancePlayer == null)
        {
            if (guidanceOwnsWindow)
            {
                Hide();
            }
            ClearGuidance();
            return;
        }
        // Only the local player's own quest source drives guidance.
        if (guidancePlayer.ObjectHelper == null || guidancePlayer.ObjectHelper.LocalPlayerObject != guidanceSource.gameObject)
        {
            if (guidanceOwnsWindow)
            {
                Hide();
            }
            ClearGuidance();
            return;
        }
        // Until both the quest log and the tutorial progress are restored, nothing changes, so the
        // previous step stays as it was.
        if (!guidanceSource.HasRestoredQuestLog || guidancePlayer._tutorialProgress?.IsRestored != true)
        {
            return;
        }
        // A hero who counts as new without the mark gets the mark once, so later checks treat them
        // as new.
        if (CodeSwitches.NewHeroMarkerOn && IsNewHero(guidancePlayer.PlayerStats, false)
            && !guidancePlayer.HasCompletedTutorial("tutorial_new_hero"))
        {
            guidancePlayer.MarkTutorialComplete("tutorial_new_hero");
        }

        Vector2 hero = guidancePlayer.transform.position;
        int heroZone = ZoneExits.ZoneAt(hero.x, hero.y);
        // An unknown zone is treated as the start zone.
        bool start_zone = heroZone < 0 || heroZone == TutorialConfig.StartZone;
        AnnounceRynthiaHint(heroZone);
        Quest welcomeQuest = null;
        QuestTask welcomeTask = null;
        QuestLogs welcomeLog = null;
        QuestLogs completedLog = null;
        string welcomeMarker = null;
        foreach (QuestLogs log in guidanceSource.QuestLogs)
        {
            // Only guided quests count, and failed entries are skipped.
            if (!TutorialConfig.IsGuidedQuest(log.id) || log.Quest == null || log.log == QuestLogs.status.t_fail)
            {
                continue;
            }
            bool done = log.log == QuestLogs.status.done || log.log == QuestLogs.status.logged;
            List<QuestTask> tasks = log.Quest._tasks_to_complete;
            // A quest whose progress meets every task requirement counts as done even before the
            // server changes its status.
            if (!done && log.tp != null && log.tp.Count >= tasks.Count)
            {
                done = true;
                for (int i = 0; i < tasks.Count; i++)
                {
                    if (log.tp[i] < tasks[i].RequiredAmount(log.ds))
                    {
                        done = false;
                    }
                }
            }
            string marker = TutorialConfig.WelcomeId(log.id);
            // Of the quests in status done, not yet claimed, the one with the lowest id is kept.
            if (log.log == QuestLogs.status.done && (completedLog == null || log.id < completedLog.id))
            {
                completedLog = log;
            }
            if (done)
            {
                if (!guidancePlayer.HasCompletedTutorial(marker))
                {
                    guidancePlayer.MarkTutorialComplete(marker);
                }
            }
            else if (!guidancePlayer.HasCompletedTutorial(marker) && log.tp != null && log.tp.Count >= tasks.Count
                && (welcomeLog == null || welcomeLog.id > log.id))
            {
                for (int t = 0; t < tasks.Count; t++)
                {
                    if (log.tp[t] < tasks[t].RequiredAmount(log.ds))
                    {
                        // The step names the task still needed, not the quest's first task.
                        welcomeQuest = log.Quest;
                        welcomeTask = tasks[t];
                        welcomeLog = log;
                        welcomeMarker = marker;
                        break;
                    }
                }
            }
        }
        if (welcomeTask == null && completedLog != null)
        {
            welcomeQuest = completedLog.Quest;
            // With nothing left to do but a finished quest, the step is a return when the hero is
            // away from the giver and a claim otherwise.
            welcomeMarker = (NPCquestReception.AwayFromGiver(completedLog.Quest)
                ? "tutorial_welcome_return_" : "tutorial_welcome_claim_") + completedLog.id;
        }
        else if (welcomeTask == null)
        {
            // Otherwise the lowest guided quest currently offered, not marked and not in the log,
            // that qualifies as a first offer becomes an accept step.
            for (int i = 0; i < guidanceSource.data.Count && i < guidanceSource.available_in.Count; i++)
            {
                int id = guidanceSource.data[i];
                if (TutorialConfig.IsGuidedQuest(id) && guidanceSource.available_in[i] == 0
                    && !guidancePlayer.HasCompletedTutorial(TutorialConfig.WelcomeId(id))
                    && !guidanceSource.QuestLogs.Exists(log => log.id == id && log.log != QuestLogs.status.t_fail))
                {
                    Quest fresh = guidancePlayer.ObjectHelper.QuestsCenter.FetchQuestByID(id);
                    if (fresh != null && (welcomeQuest == null || id < welcomeQuest._quest_ID)
                        && FirstOfferCard(fresh, guidancePlayer))
                    {
                        welcomeQuest = fresh;
                        welcomeMarker = "tutorial_welcome_accept_" + id;
                    }
                }
            }

            // Still nothing: counting up from 1001 while the ids stay guided, the first quest that
            // is unmarked, not in the log and unlocked becomes a return step. The loop stops as
            // soon as a marker is set.
            for (int order = 1001;
                 welcomeMarker == null && TutorialConfig.IsGuidedQuest(order); order++)
            {
                if (guidancePlayer.HasCompletedTutorial(TutorialConfig.WelcomeId(order))
                    || guidanceSource.QuestLogs.Exists(log => log.id == order && log.log != QuestLogs.status.t_fail))
                {
                    continue;
                }
                Quest quest = guidancePlayer.ObjectHelper.QuestsCenter.FetchQuestByID(order);
                if (quest == null)
                {
                    continue;
                }
                bool eligible = quest.quest_id_completed_required > 0
                    ? guidanceSource.QuestLogs.Exists(log => log.id == quest.quest_id_completed_required
                        && log.log == QuestLogs.status.logged)
                    : NeedsFirstQuestGuide(guidancePlayer);
                if (eligible)
                {
                    welcomeQuest = quest;
                    welcomeMarker = "tutorial_welcome_return_" + order;
                }
            }
        }
        if (!start_zone)
        {
            // Away from the start zone the welcome chain is not guided.
            welcomeMarker = null;
            welcomeQuest = null;
            welcomeTask = null;
            welcomeLog = null;
        }

        if (welcomeMarker == null)
        {
            // Outside the welcome chain, a claimable harbour quest still gets a claim or return
            // step.
            QuestLogs harbourClaim = TutorialConfig.HarbourClaimLog(guidanceSource.QuestLogs);
            if (harbourClaim != null)
            {
                welcomeQuest = harbourClaim.Quest;
                welcomeMarker = (NPCquestReception.AwayFromGiver(harbourClaim.Quest)
                    ? "tutorial_welcome_return_" : "tutorial_welcome_claim_") + harbourClaim.id;
            }
        }

        if (welcomeMarker == null && guidancePlayer.HasCompletedTutorial(TutorialConfig.HarbourId(8)))
        {
            QuestsCenter centre = guidancePlayer.ObjectHelper.QuestsCenter;
            // After the tour, a return quest chosen by TutorialConfig for this level can still
            // guide the hero.
            int returnQuest = TutorialConfig.HarbourReturnQuest(
                guidanceSource.QuestLogs, centre.FetchQuestByID, guidancePlayer.PlayerStats.PlayerLevel);
            if (returnQuest > 0)
            {
                welcomeQuest = centre.FetchQuestByID(returnQuest);
                welcomeMarker = "tutorial_welcome_return_" + returnQuest;
            }
        }

        if (MoveStepWaits(welcomeMarker, welcomeQuest))
        {
            // The move lesson takes the intro's place until the hero has walked.
            welcomeMarker = "tutorial_welcome_move";
        }

        bool final_claim_logged = QuestLogged(guidanceSource.QuestLogs, 1005);
        // The first scan after the server load only records whether quest 1005 was logged.
        if (!finalClaimKnown && guidancePlayer.server_load_finish)
        {
            finalClaimKnown = true;
            finalClaimedBefore = final_claim_logged;
        }
        else if (finalClaimKnown && final_claim_logged && !finalClaimedBefore)
        {
            finalClaimedBefore = true;
            bool new_hero_path = IsNewHero(guidancePlayer.PlayerStats, NewHeroMarked(guidancePlayer));
            if (new_hero_path && !NeedsHarbourTour(guidancePlayer))
            {
                QueueTourCalendar();
            }
        }

        // A new hero who reached the harbour before finishing the welcome chain is sent back.
        bool return_to_wakefields = heroZone >= 0 && heroZone == TutorialConfig.HarbourZone
            && !final_claim_logged && NeedsHarbourTour(guidancePlayer);
        // Going back overrides the steps above.
        if (return_to_wakefields)
        {
            welcomeMarker = ReturnToWakefieldsId;
        }

        // A current tour step overrides everything so far and carries no quest or task.
        int harbour_step = ResolveHarbourStep(final_claim_logged);
        if (harbour_step > 0)
        {
            welcomeMarker = TutorialConfig.HarbourId(harbour_step);
            welcomeQuest = null;
            welcomeTask = null;
            welcomeLog = null;
        }

        bool tour_pending = NeedsHarbourTour(guidancePlayer)
            && !guidancePlayer.HasCompletedTutorial(TutorialConfig.HarbourId(8));
        // When nothing else is due, a hero in the start zone with the welcome chain done and the
        // tour still ahead is sent to the exit.
        bool exit_step = welcomeMarker == null && tour_pending && final_claim_logged
            && heroZone >= 0 && heroZone == TutorialConfig.StartZone;
        if (exit_step)
        {
            welcomeMarker = "tutorial_welcome_exit";
        }

        // An equip task is preceded by opening the bag, unless that step is already marked.
        bool bag = welcomeTask != null && welcomeTask.task_type == QuestTask.task_types.item_equipped
            && !guidancePlayer.HasCompletedTutorial("tutorial_welcome_bag");
        if (bag)
        {
            welcomeMarker = "tutorial_welcome_bag";
        }

        // Taken once, at server load, so PotionTipShows can tell a potion claimed in an earlier
        // session from one not claimed yet.
        if (!potionClaimKnown && guidancePlayer.server_load_finish)
        {
            potionClaimKnown = true;
            claimedBeforeSession = guidanceSource.QuestLogs.Exists(
                log => log.id == 1004 && log.log == QuestLogs.status.logged);
        }
        bool potion_quest_logged = guidanceSource.QuestLogs.Exists(
            log => log.id == 1004 && log.log == QuestLogs.status.logged);
        // Potion lessons apply only while quest 1004 is logged.
        SetPendingInventoryPotion(potion_quest_logged ? PendingPotionTip() : null);

        // The stats lesson runs for qualifying heroes in the start zone or the harbour, but not
        // during the move step or going back.
        string stats_step = welcomeMarker == "tutorial_welcome_move" || return_to_wakefields
            ? null
            : ResolveStatsStep(NeedsHarbourTour(guidancePlayer.PlayerStats, true)
                && (start_zone || heroZone == TutorialConfig.HarbourZone));
        // A stats step overrides everything, including the tour, so the tour's hint, destination
        // and bag flags do not apply this scan.
        if (stats_step != null)
        {
            welcomeMarker = stats_step;
            welcomeQuest = null;
            welcomeTask = null;
            welcomeLog = null;
            bag = exit_step = false;
            harbour_step = 0;
        }

        // The harbour tip belongs to the last tour step only.
        GuidanceHintId = harbour_step == 8 ? "tutorial_harbour_tip" : null;
        AnnounceHarbourTip();

        // Recomputed on every scan, so a stale destination never carries over to another step.
        GuidanceDestination = null;
        if (harbour_step > 0)
        {
            GuidanceDestination = HarbourDestination(harbour_step);
        }
        if (return_to_wakefields)
        {
            bool starter_at_harbour = TownQuestRoster.StarterAtHarbour(NPCquestReception.LocalScene());
            foreach (QuestGiverLocation giver in QuestGiverLocations.All)
            {
                // Picks where the starter giver stands, by roster switches: the harbour giver when
                // the starter is at the harbour, otherwise the start-zone giver, whose id depends
                // on the roster switch. The first match is used.
                bool match = starter_at_harbour
                    ? giver.NpcId == 1 && giver.Scene == "18_harbour"
                    : giver.NpcId == (CodeSwitches.TownQuestRosterOn ? 11 : 1) && giver.Scene == "39_starting_zone";
                if (match)
                {
                    GuidanceDestination = new Vector3(giver.X, giver.Y, 0f);
                    break;
                }
            }
        }
        // The exit step leads to the harbour square, when it is configured.
        if (exit_step && TutorialConfig.TryHarbourSquare(out Vector2 square))
        {
            GuidanceDestination = new Vector3(square.x, square.y, 0f);
        }

        // Return and move steps lead to the nearest known spot of the quest's giver. For a quest
        // outside the guided chain, only harbour spots count.
        if (welcomeMarker != null
            && (welcomeMarker.StartsWith("tutorial_welcome_return_") || welcomeMarker == "tutorial_welcome_move"))
        {
            float nearest = float.PositiveInfinity;
            bool on_harbour_map = !TutorialConfig.IsGuidedQuest(welcomeQuest._quest_ID);
            foreach (QuestGiverLocation giver in QuestGiverLocations.All)
            {
                if (giver.NpcId == NPCquestReception.GiverFor(welcomeQuest)
                    && (!on_harbour_map || giver.Scene == "18_harbour"))
                {
                    Vector3 spot = new Vector3(giver.X, giver.Y, 0f);
                    float distance = (spot - guidancePlayer.transform.position).sqrMagnitude;
                    if (distance < nearest)
                    {
                        nearest = distance;
                        GuidanceDestination = spot;
                    }
                }
            }
        }

        // The chosen step is stored before any window work, so the public properties are right
        // even when no window opens.
        guidanceQuest = welcomeQuest;
        guidanceTask = welcomeTask;
        guidanceLog = welcomeLog;
        GuidanceId = welcomeMarker;
        if (welcomeMarker == null)
        {
            if (guidanceOwnsWindow)
            {
                Hide();
            }
            shownGuidance = GuidanceInstruction = null;
            return;
        }
        // The key combines the marker with the task id. A marker with no task keeps an empty task
        // part.
        string shown = welcomeMarker + ":" + welcomeTask?.task_id;
        // The texts are refreshed on every scan, even when the window is not reopened.
        RefreshGuidanceText();
        if (shownGuidance == shown)
        {
            return;
        }
        // Another controller's window is left alone.
        if (IsVisible() && !guidanceOwnsWindow)
        {
            return;
        }
        // No window during loading. shownGuidance stays unchanged, so a later scan opens it.
        if (FrontDoorLoad.Get(guidancePlayer.ObjectHelper).Visible)
        {
            return;
        }
        if (guidanceOwnsWindow)
        {
            Hide();
        }
        string confirm = LocalizationManager.Localize("ui.tutorial.confirm");
        bool claimable = welcomeMarker.StartsWith("tutorial_welcome_claim_");
        // Destination by step: the bag button for the bag step, the quest window for claims, the
        // stats button for the first stats step, and otherwise the marker itself, which
        // UpdateHighlightTransform resolves through TryGuidanceScreenRect.
        string destination = bag ? "OpenBag" :
            claimable ? "Quests" : welcomeMarker == "tutorial_welcome_stats"
                ? "MyStats" : welcomeMarker;
        // Title and content stay empty here because RefreshGuidanceText fills them. Only the bag
        // step requires a tap.
        ShowDestination("", "", confirm, destination, bag);
        // Set after ShowDestination, because ShowCore clears it.
        guidanceOwnsWindow = true;
        shownGuidance = shown;
        SetGuidanceLayout(true);
        // The hero should still see the world, not a dimmed screen over it.
        overlay.style.backgroundColor = Color.clear;
        overlay.pickingMode = PickingMode.Ignore;
        // In guidance the whole card lets taps through to the world. Outside the bag step, the two
        // buttons are made clickable again right after.
        ApplyRequiredTapThrough(true);
        if (!bag)
        {
            closeButton.pickingMode = PickingMode.Position;
            actionButton.pickingMode = PickingMode.Position;
        }
        RefreshGuidanceText();
    }

    /// <summary>
    /// Whether this popup still owns the shared guidance window's layout.
    /// </summary>
    private bool IsGuidanceMode => guidanceOwnsWindow || (overlay != null && overlay.ClassListContains("tutorial-guided"));

    /// <summary>Switches the window between its shared presentation and the inline guidance layout.</summary>
    private void SetGuidanceLayout(bool guided)
    {
        overlay.EnableInClassList("tutorial-guided", guided);
        if (guided)
        {
            SmallDialogStyle.Clear(overlay);
        }
        // The content label moves between the guided container and the scroll view, so one label
        // serves both layouts.
        VisualElement target = guided ? overlay.Q("guided-content")
            : overlay.Q<ScrollView>("content-scroll").contentContainer;
        if ((VisualElement)contentLabel.parent != target)
        {
            target.Add(contentLabel);
        }
        // Raised above the other windows only once this layout is its own.
        if (guided && guidanceSettings == null && uiDocument.panelSettings != null)
        {
            guidanceOriginalSettings = uiDocument.panelSettings;
            guidanceSettings = Instantiate(guidanceOriginalSettings);
            guidanceSettings.hideFlags = HideFlags.DontSave;
            uiDocument.panelSettings = guidanceSettings;
            RefreshGuidanceOrder();
        }
        // Leaving the guided layout gives the document its original panel settings back.
        if (!guided)
        {
            ReleaseGuidanceSettings();
        }
        RefreshGuidancePresentation();
    }

    /// <summary>
    /// Chooses between the strip and the quiet guidance presentation once the window is up.
    /// </summary>
    private void RefreshGuidancePresentation()
    {
        if (overlay == null)
        {
            return;
        }
        // Only an owned window in the guided layout picks a presentation. Any other state clears
        // both classes.
        bool mode = guidanceOwnsWindow && overlay.ClassListContains("tutorial-guided");
        ObjectHelper helper = guidancePlayer != null ? guidancePlayer.ObjectHelper : null;
        bool strip = mode && MessageOrder.WindowOpen(helper, uiDocument);
        bool waiting = mode && MessageOrder.StepWaits(helper);
        guidanceStrip = strip;
        guidanceWaiting = waiting;
        // The card shows when the strip's window is open and nothing waits. Every other guided
        // state uses the quiet layout.
        bool card = mode && strip && !waiting;
        bool driving = mode && !card;
        // Classes are written only when they change, because this runs every frame.
        if (overlay.ClassListContains("tutorial-guided-strip") == card
            && overlay.ClassListContains("tutorial-guided-quiet") == driving)
        {
            return;
        }
        overlay.EnableInClassList("tutorial-guided-strip", card);
        overlay.EnableInClassList("tutorial-guided-quiet", driving);
        if (closeButton != null)
        {
            // The close button shows in guidance or while a tap is required, and the row's minimum
            // height is dropped in guidance.
            closeButton.style.display = mode || isRequireButtonClick ? DisplayStyle.Flex : DisplayStyle.None;
            closeButton.parent.style.minHeight = mode
                ? new StyleLength(StyleKeyword.Null) : Mathf.Max(48f, closeSide);
        }
    }

    private void LateUpdate()
    {
        // Runs after Update's scan, so order and presentation follow any window that opened this
        // frame.
        if (guidanceOwnsWindow && IsVisible())
        {
            RefreshGuidanceOrder();
            RefreshGuidancePresentation();
        }
        RefreshWalkingGuidance();
    }

    /// <summary>
    /// Keeps the guidance document above the stats page and the open inventory window.
    /// Re-read every frame because those windows can open after the step began.
    /// </summary>
    private void RefreshGuidanceOrder()
    {
        if (guidanceSettings == null)
        {
            return;
        }
        UIDocument stats = PlayerStatsPanelController.GuideDocument;
        // The order is only ever raised, to one above the stats document. For example, stats at 10
        // and guidance at 5 become 11.
        if (stats != null && stats != uiDocument && stats.panelSettings != null
            && guidanceSettings.sortingOrder <= stats.panelSettings.sortingOrder)
        {
            guidanceSettings.sortingOrder = stats.panelSettings.sortingOrder + 1f;
        }
        UIDocument inventory = ItemsUiHost.InventoryDocument;
        // The inventory counts only while active, with settings and its Items/Window element
        // present.
        if (inventory == null || inventory == uiDocument || !inventory.isActiveAndEnabled
            || inventory.panelSettings == null || inventory.rootVisualElement.Q("Items/Window") == null)
        {
            return;
        }
        if (guidanceSettings.sortingOrder <= inventory.panelSettings.sortingOrder)
        {
            guidanceSettings.sortingOrder = inventory.panelSettings.sortingOrder + 1f;
        }
    }

    private void ReleaseGuidanceSettings()
    {
        if (guidanceSettings == null)
        {
            return;
        }
        if (uiDocument != null)
        {
            // The document gets its original settings back before the copy is destroyed.
            uiDocument.panelSettings = guidanceOriginalSettings;
        }
        Destroy(guidanceSettings);
        guidanceSettings = guidanceOriginalSettings = null;
    }

    /// <summary>
    /// Re-reads the current step's title and instruction into the window's labels, when a window
    /// for it is up. Called on every refresh and whenever the language changes.
    /// </summary>
    private void RefreshGuidanceText()
    {
        // Defaults come first, and each later block overrides title and text for its kind of step,
        // so the last matching block wins.
        bool bag = GuidanceId == "tutorial_welcome_bag";
        GuidanceTarget = LocalizationManager.Localize(
            bag ? "ui.game_menu.OpenBag.name" : "ui.tutorial.target.npc");
        string text = LocalizationManager.Localize(
            bag ? "ui.tutorial.guide.bag" : "ui.tutorial.guide.talk");
        if (guidanceTask != null && !bag)
        {
            // Task steps show the task's localized text and its progress, for example "… · 2 / 5".
            GuidanceTarget = TutorialConfig.GuidanceTarget(guidanceTask);
            // The task's index in its quest picks the matching entry in the log's progress list.
            int o = guidanceLog.Quest._tasks_to_complete.IndexOf(guidanceTask);
            text = LocalizationManager.Localize("quest.task." + guidanceTask.task_id)
                + " · " + guidanceLog.tp[o] + " / "
                + guidanceTask.RequiredAmount(guidanceLog.ds);
        }
        if (guidanceTask?.task_type == QuestTask.task_types.level_reached)
        {
            // The level step fills the required level from the first objective value.
            text = string.Format(LocalizationManager.Localize("ui.tutorial.guide.level"), guidanceTask.objectives_meta_data[0]);
        }
        bool harbour_step = HarbourStep > 0 && GuidanceId == TutorialConfig.HarbourId(HarbourStep);
        if (GuidanceId == ReturnToWakefieldsId || GuidanceId.StartsWith("tutorial_welcome_return_"))
        {
            GuidanceTarget = LocalizationManager.Localize("ui.tutorial.target.npc");
            // The first quest of the chain says to talk. Later returns name the harbour or the
            // start zone.
            bool initial_quest = guidanceQuest != null && guidanceQuest.quest_id_completed_required <= 0;
            bool on_harbour_map = guidanceQuest != null && !TutorialConfig.IsGuidedQuest(guidanceQuest._quest_ID)
                || GuidanceId == ReturnToWakefieldsId
                    && TownQuestRoster.StarterAtHarbour(NPCquestReception.LocalScene());
            text = initial_quest ? LocalizationManager.Localize("ui.tutorial.guide.talk")
                : on_harbour_map ? ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.tutorial.guide.return_harbour", "Return to the quest giver in Cyrolin Harbour.")
                : ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.tutorial.guide.return", "Return to the quest giver in Wakefields.");
        }
        if (GuidanceId == "tutorial_welcome_exit")
        {
            GuidanceTarget = ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.tutorial.harbour.1.title", TutorialConfig.HarbourTitleFallback(1));
            text = ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.tutorial.guide.exit", "Follow the arrows to the teleport. It takes you to Cyrolin Harbour.");
        }
        if (GuidanceId.StartsWith("tutorial_welcome_claim_"))
        {
            GuidanceTarget = ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.tutorial.target.claim", "Quest complete");
            text = ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.tutorial.guide.claim", "Open Quests and tap Complete.");
        }
        if (GuidanceId == "tutorial_welcome_move")
        {
            GuidanceTarget = ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.tutorial.target.move", "How to move");
            text = MoveGuideText();
        }

        if (harbour_step)
        {
            string title;
            text = HarbourGuideText(out title);
            GuidanceTarget = title;
        }
        if (TutorialConfig.IsStatsStep(GuidanceId))
        {
            string title;
            text = StatsGuideText(GuidanceId, guidancePlayer?.PlayerStats, out title);
            GuidanceTarget = title;
        }

        // Published even when no window shows, so other readers of GuidanceInstruction stay
        // current.
        GuidanceInstruction = text;
        if (!guidanceOwnsWindow || !IsVisible() || titleLabel == null || contentLabel == null)
        {
            return;
        }
        string shown = GuidanceTitle;
        // Labels are written only on change, so a rescan does not trigger a relayout.
        if (titleLabel.text != shown || titleLabel.tooltip != shown)
        {
            titleLabel.text = titleLabel.tooltip = shown;
        }
        if (contentLabel.text != text)
        {
            contentLabel.text = text;
        }
    }

    /// <summary>
    /// Whether a hero still needs the first-quest guide: a new hero up to level 10.
    /// </summary>
    public static bool NeedsFirstQuestGuide(PlayerStats stats, bool newHeroMarked)
    {
        // Level 10 still qualifies. Null stats fail inside IsNewHero.
        return IsNewHero(stats, newHeroMarked) && stats.PlayerLevel <= FIRST_QUEST_GUIDE_MAX_LEVEL;
    }

    /// <summary>This machine's answer for <see cref="NeedsFirstQuestGuide(PlayerStats, bool)"/>.</summary>
    public static bool NeedsFirstQuestGuide(PlayerGeneral player)
    {
        return player != null && NeedsFirstQuestGuide(player.PlayerStats, NewHeroMarked(player));
    }

    /// <summary>
    /// A hero who has never rebirthed and is either level one or carries the new-hero mark.
    /// </summary>
    public static bool IsNewHero(PlayerStats stats, bool newHeroMarked)
    {
        // For example, a level-1 hero with no rebirth is new whatever the mark says, a level-5
        // hero needs the mark, and any rebirth rules a hero out.
        return stats != null && stats.Total_rebirths == 0 && stats.PlayerLevel >= 1
            && (stats.PlayerLevel == 1 || newHeroMarked);
    }

    private static bool NewHeroMarked(PlayerGeneral player)
    {
        // Treated as marked when the switch is off or progress is not restored, so the level alone
        // does not exclude a hero.
        return CodeSwitches.NewHeroMarkerOn && player._tutorialProgress?.IsRestored == true
            ? player.HasCompletedTutorial("tutorial_new_hero") : true;
    }

    /// <summary>
    /// Whether a quest offer is shown to this hero as a first card.
    /// </summary>
    public static bool FirstOfferCard(Quest quest, PlayerGeneral player)
    {
        // A follow-up quest always shows as a card. A first quest shows only to a new hero.
        return quest.quest_id_completed_required > 0
            || (player != null && IsNewHero(player.PlayerStats, NewHeroMarked(player)));
    }

    private void SetPendingInventoryPotion(Item.UseAs? potion)
    {
        // The items window is told only when the value changes.
        if (PendingInventoryPotion == potion)
        {
            return;
        }
        PendingInventoryPotion = potion;
        ItemsWindowController.RefreshOpenPotionInstruction();
    }

    /// <summary>The starter lesson (health, else mana) while that prompt is still owed.</summary>
    private Item.UseAs? PendingPotionTip()
    {
        Item.UseAs? pending = null;
        // Health is checked before mana, and only the first owed kind is returned. Finished
        // lessons are marked along the way.
        for (int index = 0; index < 2; index++)
        {
            string marker = index == 0 ? "tutorial_welcome_health" : "tutorial_welcome_mana";
            if (guidancePlayer.HasCompletedTutorial(marker))
            {
                continue;
            }
            Item.UseAs potion = index == 0 ? Item.UseAs.HPPotion : Item.UseAs.MPPotion;
            ObjectHelper helper = guidancePlayer.ObjectHelper;
            bool equipped = HasPotion(helper, potion, helper?.Inventory?.EquippedList);
            bool in_bag = HasPotion(helper, potion, helper?.Inventory?.InventoryList);
            // A potion seen in the bag is remembered, so its later absence can complete the
            // lesson.
            if (in_bag)
            {
                MarkPotionSeen(potion);
            }
            bool seen = PotionSeen(potion);
            if (PotionTipDone(equipped, in_bag, guidancePlayer.server_load_finish, seen, claimedBeforeSession))
            {
                guidancePlayer.MarkTutorialComplete(marker);
            }
            else if (pending == null && PotionTipShows(equipped, in_bag, seen, claimedBeforeSession))
            {
                pending = potion;
            }
        }
        return pending;
    }

    /// <summary>
    /// Whether the hero should be asked to open the bag and equip a potion of this kind.
    /// </summary>
    public static bool PotionTipShows(bool equipped, bool inBag, bool seen, bool claimedBeforeSession)
    {
        // Shown when nothing is equipped and either a potion is in the bag, or none was ever seen
        // and none was claimed before this session.
        return !equipped && (inBag || !seen && !claimedBeforeSession);
    }

    /// <summary>
    /// Whether the potion lesson is answered: the potion is equipped, or a loaded bag no longer
    /// holds one that was seen or already claimed.
    /// </summary>
    public static bool PotionTipDone(bool equipped, bool inBag, bool bagLoaded, bool seen, bool claimedBeforeSession)
    {
        // Done once equipped, or once a loaded bag holds none after one was seen or claimed
        // before. For example, unequipped, not in the bag, loaded, seen: done.
        return equipped || bagLoaded && !inBag && (seen || claimedBeforeSession);
    }

    private bool PotionSeen(Item.UseAs potion)
    {
        return potion == Item.UseAs.HPPotion ? sawHealth : sawMana;
    }

    private void MarkPotionSeen(Item.UseAs potion)
    {
        if (potion == Item.UseAs.HPPotion) sawHealth = true;
        else sawMana = true;
    }

    private static bool HasPotion(ObjectHelper helper, Item.UseAs use, List<InventoryItem> items)
    {
        // A missing helper, list or database reads as no potion.
        if (helper == null || items == null || helper.ItemDatabase == null) return false;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] != null)
            {
                Item item = helper.ItemDatabase.FetchItemByID(items[i].itemID);
                if (item != null && item.useAs == use) return true;
            }
        }
        return false;
    }

    private void AnnounceHarbourTip()
    {
        // Each distinct hint is sent once, and only after the server load.
        if (GuidanceHintId == null || GuidanceHintId == announcedHint || !guidancePlayer.server_load_finish)
        {
            return;
        }
        announcedHint = GuidanceHintId;
        UIWarningsHandlers messages = guidancePlayer.ObjectHelper.NotificationHandler;
        if (messages != null)
        {
            messages.UpdateLocalizedInfoTimed(HarbourTipText, HINT_NOTICE_SECONDS);
        }
    }

    /// <summary>One system message, once per hero, when the hint is due.</summary>
    private void AnnounceRynthiaHint(int heroZone)
    {
        if (!CodeSwitches.RynthiaHintOn || !guidancePlayer.server_load_finish || guidancePlayer.PlayerStats == null)
        {
            return;
        }
        // TutorialConfig decides from zone, level and the existing mark. Marking happens before
        // sending, so the notice never repeats.
        if (!TutorialConfig.RynthiaHintDue(heroZone, guidancePlayer.PlayerStats.PlayerLevel,
            guidancePlayer.HasCompletedTutorial("tutorial_rynthia_hint")))
        {
            return;
        }
        guidancePlayer.MarkTutorialComplete("tutorial_rynthia_hint");
        UIWarningsHandlers messages = guidancePlayer.ObjectHelper.NotificationHandler;
        if (messages != null)
        {
            messages.UpdateLocalizedInfoTimed(RynthiaHintText, HINT_NOTICE_SECONDS);
        }
    }

    private void Awake()
    {
        // Handle automatic dependencies
        if (uiDocument == null)
        {
            uiDocument = GetComponent<UIDocument>();
        }

        // Both references are required. Otherwise the popup stays unbuilt and ShowCore refuses to
        // show.
        if (tutorialPopupAsset != null && uiDocument != null)
        {
            InitializeUI();
        }
        else
        {
            Debug.LogError("TutorialPopupController: Missing UIDocument or tutorialPopupAsset reference!");
        }
    }

    /// <summary>
    /// Initialize all UI components and event handlers
    /// </summary>
    private void InitializeUI()
    {
        var root = uiDocument.rootVisualElement;
        // Disposing the old localization and clearing the root let this run again without
        // duplicate trees or handlers.
        localization?.Dispose();
        root.Clear();

        // Instantiate the UXML asset and add it to the document
        tutorialPopupAsset.CloneTree(root);
        // The root passes pointer events through to the overlay inside it.
        root.pickingMode = PickingMode.Ignore;
        MenuTextStyles.Attach(root);

        // Get references to all the UI elements from the cloned UXML
        overlay = root.Q<VisualElement>("overlay");
        popupContainer = root.Q<VisualElement>("popup-container");
        titleLabel = root.Q<Label>("title");
        PanelWindowSizing.HeaderIdentity(titleLabel, "InfoBtn");
        contentLabel = root.Q<Label>("content");
        closeButton = root.Q<Button>("close-button");
        actionButton = root.Q<Button>("action-button");
        // The localization helper calls RefreshTutorialText, so the labels and buttons are looked
        // up before it is created.
        localization = new LocalizedVisualTree(root, RefreshTutorialText);
        localization.Refresh();
        ApplyTutorialChrome();

        // The first layout has no pixel or dpi data. LayoutClose redoes it once geometry is known.
        InventoryPresentation.LayoutClose(
            closeButton, 0f, 0f, 52f);
        if (closeButton != null)
        {
            closeButton.style.marginLeft = StyleKeyword.Null;
        }

        root.RegisterCallback<GeometryChangedEvent>(OnRootGeometry);

        // Register click event handlers for the buttons
        if (closeButton != null)
        {
            // Both buttons close the window, which also runs any dismiss callback.
            closeButton.clicked += Hide;
        }
        if (actionButton != null)
        {
            actionButton.clicked += Hide;
        }

        // Start hidden
        Hide();
    }

    private void Start()
    {
        // Hiding again in Start covers anything shown between Awake and Start.
        Hide();
        // Escape belongs to this popup only while it is visible with its close button displayed,
        // in the overlay layer, ordered by the document's sort order.
        MenuEscape.Register(this, EscapeLayer.Overlay,
            () => IsVisible() && closeButton != null && closeButton.style.display == DisplayStyle.Flex,
            Hide, () => MenuEscape.SortingOrderOf(uiDocument), null);
    }

    private void Update()
    {
        // Escape closes only when MenuEscape gives this popup the key, so one press closes one
        // layer.
        if (IsVisible() && closeButton != null && closeButton.style.display == DisplayStyle.Flex
            && Input.GetKeyDown(KeyCode.Escape) && MenuEscape.TryTakeEscape(this, EscapeLayer.Overlay))
        {
            Hide();
        }
        // Real time, so the rescan does not stop when the game's time scale is 0.
        float now = Time.realtimeSinceStartup;
        if (now >= guidanceNextScan)
        {
            guidanceNextScan = now + GUIDANCE_SCAN_INTERVAL;
            RefreshQuestGuidance();
        }
        Vector2 screen = new Vector2(Screen.width, Screen.height);
        // The overlay is re-fitted only when the screen size or the safe area changes.
        if (screen == lastScreenSize && Screen.safeArea == lastSafeArea)
        {
            return;
        }
        lastScreenSize = screen;
        lastSafeArea = Screen.safeArea;
        ApplyTutorialViewport(lastSafeArea, screen, Application.isMobilePlatform);
    }

    /// <summary>
    /// Fits the overlay to the screen's safe area.
    /// </summary>
    public void ApplyTutorialViewport(Rect safeArea, Vector2 screenSize, bool phone)
    {
        // A zero or negative screen size is ignored, which also avoids dividing by zero.
        if (overlay == null || screenSize.x <= 0f || screenSize.y <= 0f)
        {
            return;
        }
        overlay.EnableInClassList("tutorial-phone", phone);
        closeViewport = screenSize.x;
        closePhone = phone;
        LayoutClose();
        // Insets are percentages of the screen. For example, a safe xMin of 60 on a 1920-wide
        // screen sets left to 3.125%. Top and bottom are swapped because screen y grows upward.
        overlay.style.left = Length.Percent(100f * safeArea.xMin / screenSize.x);
        overlay.style.right = Length.Percent(100f * (screenSize.x - safeArea.xMax) / screenSize.x);
        overlay.style.top = Length.Percent(100f * (screenSize.y - safeArea.yMax) / screenSize.y);
        overlay.style.bottom = Length.Percent(100f * safeArea.yMin / screenSize.y);
        // The small-dialog style applies only to plain windows.
        if (IsGuidanceMode)
        {
            SmallDialogStyle.Clear(overlay);
        }
        else if (uiDocument != null && uiDocument.panelSettings != null)
        {
            SmallDialogStyle.Apply(overlay, uiDocument.panelSettings.scale);
        }
    }

    /// <summary>
    /// Gives the action button the same chrome as the other buttons, repainted against the tokens.
    /// </summary>
    private void ApplyTutorialChrome()
    {
        InventoryPresentation.Sprite(actionButton, "button");
        // The class doubles as a marker, so the style callback is registered once however often
        // the chrome is applied.
        if (!actionButton.ClassListContains("tutorial-token-chrome"))
        {
            actionButton.AddToClassList("tutorial-token-chrome");
            actionButton.RegisterCallback<CustomStyleResolvedEvent>(
                evt => RefreshActionFill(), TrickleDown.NoTrickleDown);
        }
        RefreshActionFill();
    }

    private void RefreshActionFill()
    {
        // The fill follows the --guide-panel token and repaints whenever custom styles resolve.
        // Without the token, the button keeps its sprite.
        if (actionButton.customStyle.TryGetValue(
            new CustomStyleProperty<Color>("--guide-panel"), out Color panel))
        {
            InventoryButtonFill.Apply(actionButton, panel, 1f);
        }
    }

    private void OnRootGeometry(GeometryChangedEvent evt)
    {
        LayoutClose();
    }

    private void LayoutClose()
    {
        // Runs from geometry changes and from viewport updates, and does nothing until both widths
        // are known.
        float width = uiDocument.rootVisualElement.worldBound.width;
        if (closeButton == null || !(width > 0f) || !(closeViewport > 0f))
        {
            return;
        }
        // Screen pixels per document unit times the parent's scale. For example, a 1920 screen
        // over a 960-wide root at scale 1 gives 2.
        float pixels = closeViewport / width
            * closeButton.parent.worldTransform.lossyScale.x;
        // Dpi matters only on phones. Zero, negative or infinite values become 0.
        float dpi = closePhone ? captureDpi >= 0f ? captureDpi : Screen.dpi : 0f;
        if (!(dpi > 0f) || float.IsInfinity(dpi))
        {
            dpi = 0f;
        }
        if (pixels == closePixels && dpi == closeDpi)
        {
            return;
        }
        closePixels = pixels;
        closeDpi = dpi;
        float side = closeSide = InventoryPresentation.LayoutClose(
            closeButton, pixels, dpi, 52f);
        // Outside guidance the close row is at least as tall as the button and never below 48.
        closeButton.parent.style.minHeight = overlay != null
            && overlay.ClassListContains("tutorial-guided")
            ? new StyleLength(StyleKeyword.Null) : Mathf.Max(48f, side);
        closeButton.style.marginLeft = StyleKeyword.Null;
    }

    /// <summary>
    /// Show the tutorial popup with custom title and content
    /// </summary>
    /// <param name="title">The title of the tutorial popup</param>
    /// <param name="content">The content/message of the tutorial popup</param>
    public void Show(string title, string content)
    {
        Show(title, content, LocalizationManager.Localize("ui.tutorial.confirm"));
        // Set after the inner Show, because ShowCore resets it. A language change then relocalizes
        // the button.
        defaultAction = true;
    }

    /// <summary>
    /// Show the tutorial popup with custom title, content and button text
    /// </summary>
    /// <param name="title">The title of the tutorial popup</param>
    /// <param name="content">The content/message of the tutorial popup</param>
    /// <param name="buttonText">The text to display on the action button</param>
    public void Show(string title, string content, string buttonText)
    {
        Show(title, content, buttonText, null, false, 0f, null, false);
    }

    /// <summary>
    /// Full method that handles all parameters
    /// </summary>
    /// <param name="title">Popup title</param>
    /// <param name="content">Popup content</param>
    /// <param name="buttonText">Action button text</param>
    /// <param name="toHighlight">GameObject to highlight, and pulse, otherwise null</param>
    /// <param name="requireButtonClick">If true, highlights target button and activates it</param>
    public void Show(string title, string content, string buttonText, GameObject toHighlight,
        bool requireButtonClick = false, float countdownSeconds = 0f, System.Action onDismiss = null, bool hideCloseButton = false)
    {
        ShowCore(title, content, buttonText, toHighlight, null, requireButtonClick,
            countdownSeconds, onDismiss, hideCloseButton);
    }

    /// <summary>
    /// Shows the popup pointing at a named destination element rather than a <see cref="GameObject"/>.
    /// </summary>
    public void ShowDestination(string title, string content, string buttonText,
        string destination, bool requireButtonClick = true, float countdownSeconds = 0f,
        System.Action onDismiss = null, bool hideCloseButton = false)
    {
        ShowCore(title, content, buttonText, null, destination, requireButtonClick,
            countdownSeconds, onDismiss, hideCloseButton);
    }

    private void ShowCore(string title, string content, string buttonText, GameObject toHighlight,
        string destination, bool requireButtonClick, float countdownSeconds,
        System.Action onDismiss, bool hideCloseButton)
    {
        if (overlay == null)
        {
            Debug.LogError("TutorialPopupController: UI not initialized!");
            return;
        }
        // A plain window replacing a guidance step clears the key, so guidance can open its step
        // again later.
        if (guidanceOwnsWindow)
        {
            shownGuidance = null;
        }
        // Hide also runs the previous window's dismiss callback before the new one is stored.
        Hide(); // Hide will clear any current highlight
        guidanceOwnsWindow = false;
        SetGuidanceLayout(false);

        tutorialId = null;
        defaultTitle = defaultAction = false;
        // Whitespace counts as empty and shows the localized empty text, which RefreshTutorialText
        // keeps current.
        emptyContent = string.IsNullOrWhiteSpace(content);
        readyButtonText = buttonText;
        if (titleLabel != null)
        {
            titleLabel.text = title;
            titleLabel.tooltip = title;
        }
        if (contentLabel != null)
        {
            contentLabel.text = string.IsNullOrWhiteSpace(content)
                ? LocalizationManager.Localize("ui.tutorial.empty") : content;
        }
        if (actionButton != null)
        {
            actionButton.text = buttonText;
            actionButton.SetEnabled(true);
        }

        // A required click without a target or destination is ignored, because nothing could be
        // clicked.
        isRequireButtonClick = requireButtonClick
            && (toHighlight != null || !string.IsNullOrEmpty(destination));

        overlay.EnableInClassList("tutorial-interactive", isRequireButtonClick);

        var scrollView = overlay.Q<ScrollView>("content-scroll");
        if (scrollView != null)
        {
            scrollView.scrollOffset = Vector2.zero;
        }

        ApplyTutorialChrome();
        // The layout is re-fitted on every show, because the screen may have changed while hidden.
        ApplyTutorialViewport(Screen.safeArea, new Vector2(Screen.width, Screen.height), Application.isMobilePlatform);

        onDismissCallback = onDismiss;
        this.countdownSeconds = countdownSeconds;
        if (actionButton != null)
        {
            // The action button shows only when a tap is required. Other windows close through the
            // close button.
            actionButton.style.display = isRequireButtonClick ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (closeButton != null)
        {
            // The close button hides only when asked to and no tap is required.
            closeButton.style.display = isRequireButtonClick || !hideCloseButton ? DisplayStyle.Flex : DisplayStyle.None;
        }

        if (countdownSeconds > 0 && actionButton != null)
        {
            if (countdownCoroutine != null)
            {
                StopCoroutine(countdownCoroutine);
            }
            countdownCoroutine = StartCoroutine(CountdownCoroutine());
        }

        // Show the overlay
        overlay.style.display = DisplayStyle.Flex;

        // With a target, the overlay is transparent and lets pointer events through. Without one,
        // it dims the screen by half and takes the pointer.
        if (toHighlight != null || !string.IsNullOrEmpty(destination))
        {
            overlay.style.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0.0f));
            overlay.pickingMode = PickingMode.Ignore; // Allow pointer events through the overlay while highlighting
            CreateHighlight(toHighlight, requireButtonClick, destination);
        }
        else
        {
            overlay.style.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0.5f));
            overlay.pickingMode = PickingMode.Position;
            ClearHighlight();
        }
        ApplyRequiredTapThrough(isRequireButtonClick);
    }

    /// <summary>
    /// Lets the target behind the guide receive a required tap: every element of the guide
    /// ignores the pointer until the modes are restored.
    /// </summary>
    private void ApplyRequiredTapThrough(bool required)
    {
        // The saved modes are restored first, so a second call does not record Ignore as an
        // original mode.
        foreach (KeyValuePair<VisualElement, PickingMode> restore in requiredPickingModes)
        {
            restore.Key.pickingMode = restore.Value;
        }
        requiredPickingModes.Clear();
        if (!required || overlay == null)
        {
            return;
        }
        overlay.Query<VisualElement>().ForEach(element =>
        {
            // The overlay's own mode is set by its callers, so it is excluded here.
            if (element == overlay)
            {
                return;
            }
            requiredPickingModes[element] = element.pickingMode;
            element.pickingMode = PickingMode.Ignore;
        });
    }

    /// <summary>
    /// Show the tutorial popup with default title
    /// </summary>
    /// <param name="content">The content/message of the tutorial popup</param>
    public void Show(string content)
    {
        Show(LocalizationManager.Localize("ui.tutorial.title"), content);
        // Set after the inner Show, because ShowCore resets it.
        defaultTitle = true;
    }

    /// <summary>
    /// Hide the tutorial popup
    /// </summary>
    public void Hide()
    {
        guidanceOwnsWindow = false;

        // The callback is taken and cleared before it runs, so it runs once even if it calls Hide
        // itself.
        System.Action dismiss = onDismissCallback;
        onDismissCallback = null;
        dismiss?.Invoke();

        ClearPresentation();
    }

    private void OnDisable()
    {
        // The callback is dropped, not run.
        onDismissCallback = null;
        guidanceOwnsWindow = false;
        ClearPresentation();
        if (walkTrail != null)
        {
            walkTrail.Hide();
        }
    }

    private void ClearPresentation()
    {
        if (countdownCoroutine != null)
        {
            StopCoroutine(countdownCoroutine);
            countdownCoroutine = null;
        }

        if (overlay != null)
        {
            ApplyRequiredTapThrough(false);
            // Hide the overlay
            overlay.style.display = DisplayStyle.None;
            // Releasing the copied settings here means every hide returns the document to its
            // original order.
            ReleaseGuidanceSettings();

            overlay.pickingMode = PickingMode.Position;
        }
        if (closeButton != null)
        {
            closeButton.style.display = DisplayStyle.None;
        }
        if (actionButton != null)
        {
            actionButton.style.display = DisplayStyle.None;
            actionButton.SetEnabled(true);
        }

        ClearHighlight();
    }

    /// <summary>
    /// Toggle the visibility of the tutorial popup
    /// </summary>
    public void Toggle()
    {
        if (overlay != null)
        {
            if (overlay.style.display == DisplayStyle.Flex)
            {
                Hide();
            }
            else
            {
                // Shows the default title with the localized empty text.
                Show("");
            }
        }
    }

    /// <summary>
    /// Check if the popup is currently visible
    /// </summary>
    /// <returns>True if visible, false otherwise</returns>
    public bool IsVisible()
    {
        return overlay != null && overlay.style.display == DisplayStyle.Flex;
    }

    /// <summary>Binds the shown window to a tutorial record so its text follows the language.</summary>
    public void BindTutorial(string id)
    {
        // The text follows the topic from now on, through RefreshTutorialText.
        tutorialId = id;
        localization.Refresh();
    }

    private void RefreshTutorialText()
    {
        closeButton.tooltip = LocalizationManager.Localize("ui.tutorial.close");
        // In guidance the step texts are rebuilt instead of the plain labels.
        if (guidanceOwnsWindow)
        {
            RefreshGuidanceText();
            return;
        }
        // Unbound windows relocalize only the parts that came from defaults. The button waits
        // until a countdown ends.
        if (tutorialId == null)
        {
            if (defaultTitle)
            {
                titleLabel.text = titleLabel.tooltip = LocalizationManager.Localize("ui.tutorial.title");
            }
            if (emptyContent)
            {
                contentLabel.text = LocalizationManager.Localize("ui.tutorial.empty");
            }
            if (defaultAction)
            {
                readyButtonText = LocalizationManager.Localize("ui.tutorial.confirm");
                if (countdownCoroutine == null)
                {
                    actionButton.text = readyButtonText;
                }
            }
            return;
        }

        var tutorial = TutorialConfig.GetTutorial(tutorialId);
        if (tutorial == null)
        {
            return;
        }
        titleLabel.text = titleLabel.tooltip = tutorial.Title;
        contentLabel.text = TutorialConfig.Body(tutorial, SmithBarsOn, SmithKitsOn);
        readyButtonText = tutorial.ButtonText;
        // Mid-countdown the button keeps the countdown text, localized with the seconds left.
        actionButton.text = countdownCoroutine != null
            ? LocalizationManager.Localize("ui.tutorial.countdown", secondsLeft) : readyButtonText;
    }

    /// <summary>
    /// The action control of the open quest window.
    /// </summary>
    private bool TryQuestActionRect(QuestsPanelController quests, out Rect rect)
    {
        rect = default;
        VisualElement action;
        UIDocument document;
        // The quest window reports its own action element and document.
        if (quests == null || !quests.TryGuideAction(out action, out document))
        {
            return false;
        }
        currentTargetElement = action;
        currentTargetRound = false;
        Rect bounds = action.worldBound;
        // Same conversion as TryStatsControlRect: scale to pixels, then flip y.
        float scale = document.panelSettings.scale;
        rect = new Rect(
            bounds.x * scale,
            Screen.height - bounds.yMax * scale,
            bounds.width * scale,
            bounds.height * scale);
        return true;
    }

    private bool TryGuidanceScreenRect(out Rect rect)
    {
        rect = default;
        // Cleared first, so a failed lookup leaves no stale target behind.
        currentTargetObject = null;
        currentTargetElement = null;
        currentTargetRound = false;
        ObjectHelper helper = guidancePlayer.ObjectHelper;
        // Tour steps, stats steps, move and level steps, equip steps and quest-window steps are
        // tried in this order. What remains points at the world.
        if (HarbourStep > 0 && GuidanceId == TutorialConfig.HarbourId(HarbourStep))
        {
            return TryHarbourControlRect(helper, out rect);
        }
        if (TutorialConfig.IsStatsStep(GuidanceId))
        {
            return TryStatsControlRect(out rect);
        }
        bool level_step = guidanceTask?.task_type == QuestTask.task_types.level_reached;
        bool move_step = GuidanceId == "tutorial_welcome_move";
        if (move_step || level_step)
        {
            return TryCachedUiGuidanceRect(helper,
                move_step ? GuidanceTargetKind.Move : GuidanceTargetKind.Level, out rect);
        }
        // The equip steps are answered in the bag.
        if (guidanceTask?.task_type == QuestTask.task_types.item_equipped)
        {
            return TryCachedUiGuidanceRect(helper, GuidanceTargetKind.Equip, out rect);
        }
        else if (GuidanceId != null && (guidanceTask == null || guidanceTask.task_type == QuestTask.task_types.npc_talk
            || GuidanceId.StartsWith("tutorial_welcome_claim_", StringComparison.Ordinal)))
        {
            QuestsPanelController quests = QuestsPanelController.Find(helper);
            if (quests != null && quests.IsOpen)
            {
                return TryQuestActionRect(quests, out rect);
            }
        }
        Camera camera = helper.GetTrackedMainCamera(guidancePlayer);
        if (camera == null)
        {
            return false;
        }
        return TryWorldGuidanceScreenRect(helper, camera, Time.unscaledTime, out rect);
    }

    private bool TryWorldGuidanceScreenRect(ObjectHelper helper, Camera camera, float now, out Rect rect)
    {
        rect = default;
        // Shares the walk retarget, so the pointer and the trail follow the same objects.
        RefreshWalkTarget(helper, camera, now);
        if (!PointerSpriteReady(pointerSprite))
        {
            return false;
        }
        Bounds bounds = pointerSprite.bounds;
        if (!PointerBoundsOnScreen(camera, bounds))
        {
            return false;
        }
        currentTargetObject = pointerTarget.gameObject;
        Vector3 min = camera.WorldToScreenPoint(bounds.min);
        Vector3 max = camera.WorldToScreenPoint(bounds.max);
        // A camera rendering into a texture shorter than the screen is offset by the difference.
        // For example, a 900-high texture on a 1080 screen adds 180.
        float top = camera.targetTexture != null ? Screen.height - camera.targetTexture.height : 0;
        rect = Rect.MinMaxRect(min.x, min.y + top, max.x, max.y + top);
        return true;
    }

    private void CreateHighlight(GameObject target, bool requireClick = false, string destination = null)
    {
        // Nothing to highlight means no canvas and no pulse are created.
        if (target == null && string.IsNullOrEmpty(destination))
        {
            return;
        }
        ClearHighlight();

        isRequireButtonClick = requireClick;
        currentTargetObject = target;
        currentDestination = destination;

        if (uiDocument != null && uiDocument.panelSettings != null)
        {
            originalUIDocumentSortOrder = uiDocument.sortingOrder;
            // The popup document drops to order -1 while highlighting. ClearHighlight restores the
            // saved order.
            uiDocument.sortingOrder = -1f;
        }

        // The target's canvas is raised above the others while it is highlighted.
        targetButtonCanvas = target != null ? target.GetComponentInParent<Canvas>() : null;
        if (targetButtonCanvas != null)
        {
            originalSortOrder = targetButtonCanvas.sortingOrder;
            // The target's canvas goes to order 32766, just below the highlight canvas's 32767.
            targetButtonCanvas.sortingOrder = 32766;
        }

        // The canvas is created once and reused. OnDestroy removes it.
        if (highlightCanvas == null)
        {
            GameObject canvasObject = new GameObject("TutorialHighlightCanvas");
            highlightCanvas = canvasObject.AddComponent<Canvas>();
            highlightCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvasObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
        }

        if (highlightPrefab != null)
        {
            currentHighlightObject = Instantiate(highlightPrefab, highlightCanvas.transform);
        }
        else
        {
            currentHighlightObject = CreateDefaultHighlight();
        }

        UpdateHighlightTransform();
        if (pulseCoroutine != null)
        {
            StopCoroutine(pulseCoroutine);
        }
        // A running pulse is stopped before a new one starts, so only one coroutine moves the
        // highlight.
        pulseCoroutine = StartCoroutine(PulseHighlight());

        if (requireClick && target != null)
        {
            // Fallback to direct button control
            targetButton = target.GetComponent<UnityEngine.UI.Button>();
            if (targetButton != null)
            {
                // Create a temporary action
                tempButtonAction = () => OnTargetButtonClicked();
                targetButton.onClick.AddListener(tempButtonAction);
            }
            else
            {
                Debug.LogError("[ERROR][TutorialPopupController][HighlightTarget] requireButtonClick is true but target has no Button component!");
            }
        }
    }

    private void OnTargetButtonClicked()
    {
        // Clean up temporary action
        if (targetButton != null && tempButtonAction != null)
        {
            // The listener is removed before Hide, so the target button keeps no leftover handler.
            targetButton.onClick.RemoveListener(tempButtonAction);
            targetButton = null;
            tempButtonAction = null;
        }

        Hide();
    }

    /// <summary>
    /// A destination element was activated. Opening the bag completes the bag step.
    /// </summary>
    public void NotifyDestinationActivated(string id)
    {
        // Opening the bag completes the bag step directly, and only for the local player's
        // guidance.
        if (GuidanceId == "tutorial_welcome_bag" && id == "OpenBag"
            && guidancePlayer != null && guidanceSource != null
            && guidancePlayer.ObjectHelper.LocalPlayerObject == guidanceSource.gameObject)
        {
            guidancePlayer.MarkTutorialComplete("tutorial_welcome_bag");
            if (guidanceOwnsWindow)
            {
                Hide();
            }
            return;
        }
        // Other destinations close the window only when a tap was required on that same id.
        if (isRequireButtonClick && currentDestination != null && currentDestination == id)
        {
            OnTargetButtonClicked();
        }
    }

    /// <summary>
    /// The highlighted target was activated by other means than its button listener.
    /// </summary>
    public void NotifyTargetActivated(GameObject target)
    {
        // Only a highlight with a button listener reacts, and only for the highlighted object.
        if (targetButton != null && target != null && target == currentTargetObject)
        {
            OnTargetButtonClicked();
        }
    }

    /// <summary>
    /// Whether a target reads as a round button rather than a bar.
    /// </summary>
    private static bool IsRoundTarget(VisualElement element)
    {
        if (element == null || element.panel == null)
        {
            return false;
        }
        // A hud-round class on the element or any descendant decides at once.
        if (element.ClassListContains("hud-round") || element.Q(null, "hud-round") != null)
        {
            return true;
        }
        Rect bounds = element.worldBound;
        float shorter = Mathf.Min(bounds.width, bounds.height);
        // Otherwise it must be near-square, within 10%, with a corner radius of at least 45% of
        // the shorter side. For example, 60 by 58 passes with a radius of 27.
        return shorter > 0
            && Mathf.Abs(bounds.width - bounds.height) <= shorter * 0.1f
            && element.resolvedStyle.borderTopLeftRadius >= shorter * 0.45f;
    }

    /// <summary>
    /// The pointer's render scale for the current screen.
    /// </summary>
    public static float PointerScale()
    {
        // Follows screen height, the HUD factor and dpi, the same inputs as the HUD.
        return TutorialPointerGraphic.PointerScale(Screen.height, UiScale.HudFactor, Screen.dpi);
    }

    /// <summary>
    /// Gap between a target and its pointer, in native pixels.
    /// </summary>
    public float HighlightPaddingPixels => highlightPadding * PointerScale();

    private GameObject CreateDefaultHighlight()
    {
        GameObject highlight = new GameObject("HighlightOverlay");
        highlight.transform.SetParent(highlightCanvas.transform, false);
        RectTransform rect = highlight.AddComponent<RectTransform>();
        // Zero anchors make position and size plain canvas pixels, which PlaceHighlight sets.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.zero;
        rect.pivot = new Vector2(0.5f, 0.5f);
        TutorialPointerGraphic graphic = highlight.AddComponent<TutorialPointerGraphic>();
        // The pointer ignores raycasts, so taps reach the target under it.
        graphic.raycastTarget = false;
        if (overlay != null)
        {
            if (overlay.customStyle.TryGetValue(pointerGoldToken, out Color gold))
            {
                graphic.Gold = gold;
            }
            if (overlay.customStyle.TryGetValue(pointerDarkToken, out Color dark))
            {
                graphic.Dark = dark;
            }
        }
        graphic.Scale = PointerScale();
        // The pointer starts at wave 0 before the first pulse frame.
        ApplyPulse(highlight, 0f);
        return highlight;
    }

    /// <summary>
    /// Scales and positions a highlight over a screen-space rectangle.
    /// </summary>
    private void PlaceHighlight(Rect target)
    {
        RectTransform rect = (RectTransform)currentHighlightObject.transform;
        float padding = HighlightPaddingPixels;
        // For example, a target at (100, 200) sized 80 by 40 with padding 10 gives an outline at
        // (90, 190) sized 100 by 60, centred at (140, 220).
        Rect outline = new Rect(
            target.x - padding,
            target.y - padding,
            target.width + padding * 2f,
            target.height + padding * 2f);
        rect.position = outline.center;
        rect.sizeDelta = outline.size;

        TutorialPointerGraphic graphic;
        if (!currentHighlightObject.TryGetComponent(out graphic))
        {
            return;
        }
        float scale = PointerScale();
        // Vertices are rebuilt only when the shape or the scale changes.
        if (graphic.Round != currentTargetRound || !Mathf.Approximately(graphic.Scale, scale))
        {
            graphic.Round = currentTargetRound;
            graphic.Scale = scale;
            graphic.SetVerticesDirty();
        }
        graphic.Point(outline, new Vector2(Screen.width, Screen.height));
    }

    /// <summary>
    /// Sets colour and position
    /// of the highlight overlay object
    /// </summary>
    private void UpdateHighlightTransform()
    {
        if (currentHighlightObject == null)
        {
            return;
        }

        Rect screenRect;
        screenRect = new Rect();
        bool visible = false;
        if (currentDestination != null)
        {
            // A step destination asks the guidance resolvers, unless the step walks to a marker
            // instead.
            if (currentDestination == GuidanceId && guidancePlayer != null)
            {
                visible = !GuidanceWalksToMarker() && TryGuidanceScreenRect(out screenRect);
            }
            else if (currentDestination == "Quests" && guidancePlayer != null
                && QuestsPanelController.Find(guidancePlayer.ObjectHelper)?.IsOpen == true)
            {
                visible = TryQuestActionRect(
                    QuestsPanelController.Find(guidancePlayer.ObjectHelper), out screenRect);
            }
            else
            {
                currentTargetElement = null;
                VisualElement resolved;
                // Any other name is looked up among the HUD's lead elements, and its shape decides
                // round or bar.
                visible = HudRuntimeController.TryLeadScreenElement(
                    ObjectHelper.Current, currentDestination, out screenRect, out resolved);
                currentTargetRound = visible && IsRoundTarget(resolved);
            }
        }
        // Targets drawn above the overlay lift the highlight canvas to 32767. Otherwise it sits at
        // 0.
        highlightCanvas.sortingOrder = currentTargetElement != null ? 32767 : 0;
        if (currentDestination != null)
        {
            // Named destinations hide the pointer while unresolved and bring it back when found.
            if (currentHighlightObject.activeSelf != visible)
            {
                currentHighlightObject.SetActive(visible);
            }
            if (!visible)
            {
                return;
            }
            PlaceHighlight(screenRect);
            return;
        }

        if (currentTargetObject == null)
        {
            return;
        }

        RectTransform objTransform = currentTargetObject.GetComponent<RectTransform>();
        // A GameObject target needs a RectTransform. Otherwise the highlight is removed.
        if (objTransform == null)
        {
            Debug.LogError("[ERROR][TutorialPopupController][UpdateHighlightTransform] Target object must have a RectTransform to be highlighted!");
            ClearHighlight();
            return;
        }

        // GetWorldCorners returns corners in a specific order: bottom-left, top-left, top-right, bottom-right.
        objTransform.GetWorldCorners(targetCorners);

        Vector2 min = targetCorners[0];
        Vector2 max = targetCorners[0];

        // The min and max over all four corners also cover rotated targets.
        for (int i = 1; i < 4; i++)
        {
            min = Vector2.Min(min, targetCorners[i]);
            max = Vector2.Max(max, targetCorners[i]);
        }

        currentTargetRound = false;
        PlaceHighlight(Rect.MinMaxRect(min.x, min.y, max.x, max.y));
    }

    /// <summary>
    /// The highlight's alpha between the serialized bounds, never below the visible floor.
    /// </summary>
    public static float PulseAlpha(float serializedMin, float serializedMax, float phase)
    {
        // For example, the defaults 0.3 and 0.7 become a range of 0.6 to 1, so phase 0.5 gives
        // 0.8.
        float low = Mathf.Max(serializedMin, MIN_VISIBLE_PULSE_ALPHA);
        float high = Mathf.Max(serializedMax, MIN_VISIBLE_PULSE_PEAK, low);
        return Mathf.Lerp(low, high, Mathf.Clamp01(phase));
    }

    /// <summary>
    /// Animates the pointer, or tints a prefab highlight; under reduced motion both hold still.
    /// </summary>
    private void ApplyPulse(GameObject highlight, float wave)
    {
        bool reduced = HudRuntimeController.ReducedMotion;
        TutorialPointerGraphic pointer;
        if (highlight.TryGetComponent(out pointer))
        {
            // The pointer moves with the wave and fades opposite to it. Under reduced motion it
            // holds still at full alpha.
            pointer.Animate(reduced ? 0f : wave, reduced ? 0f : wave,
                reduced ? 1f : PulseAlpha(minPulseAlpha, maxPulseAlpha, 1f - wave));
            return;
        }
        UnityEngine.UI.Graphic graphic = highlight.GetComponent<UnityEngine.UI.Graphic>();
        if (graphic == null)
        {
            return;
        }
        Color color = highlightColor;
        // A prefab highlight keeps its colour and only pulses alpha. Reduced motion holds it at
        // the peak.
        color.a = PulseAlpha(minPulseAlpha, maxPulseAlpha, reduced ? 1f : wave);
        graphic.color = color;
    }

    private IEnumerator PulseHighlight()
    {
        if (currentHighlightObject == null)
        {
            yield break;
        }

        pulseElapsed = 0f;
        // For example, pulseDuration 0.1 is raised to 0.2.
        float duration = Mathf.Max(GUIDANCE_SCAN_INTERVAL, pulseDuration);

        while (currentHighlightObject != null)
        {
            pulseElapsed += Time.unscaledDeltaTime;
            // For example, with a 1-second cycle, 0.25 seconds in gives phase 0.25 and wave 1. At
            // 0.75 seconds the wave is 0.
            float phase = (pulseElapsed % duration) / duration;
            float wave = (Mathf.Sin(phase * Mathf.PI * 2f) + 1f) / 2f;

            ApplyPulse(currentHighlightObject, wave);

            // Update highlight transform, as the target can be moving (e.g., dynamic UI elements)
            UpdateHighlightTransform();
            yield return null;
        }
    }

    private void ClearHighlight()
    {
        if (pulseCoroutine != null)
        {
            StopCoroutine(pulseCoroutine);
            pulseCoroutine = null;
        }
        if (currentHighlightObject != null)
        {
            // Deactivated before the deferred Destroy, so it vanishes this frame.
            currentHighlightObject.SetActive(false);
            Destroy(currentHighlightObject);
            currentHighlightObject = null;
        }

        // Clean up any button listeners
        if (targetButton != null && tempButtonAction != null)
        {
            targetButton.onClick.RemoveListener(tempButtonAction);
            targetButton = null;
            tempButtonAction = null;
        }

        // Reset sort orders
        if (targetButtonCanvas != null)
        {
            targetButtonCanvas.sortingOrder = originalSortOrder;
            targetButtonCanvas = null;
        }

        if (uiDocument != null)
        {
            // Restored even when no highlight saved a value, which puts back the last saved order.
            uiDocument.sortingOrder = originalUIDocumentSortOrder;
        }

        isRequireButtonClick = false;
        currentTargetObject = null;
        currentTargetElement = null;
        currentTargetRound = false;
        currentDestination = null;
        // Dropping the cache also removes its event subscriptions.
        ClearGuidanceTargetCache();
    }

    // ── Guidance-target resolution cache ──────────────────────────────
    // The resolved HUD or bag element is reused across frames and invalidated by the HUD view,
    // inventory and items-window events, or when the step, control, bar position, selection or
    // scroll changes.
    private GuidanceTargetKind cachedTargetKind = GuidanceTargetKind.None;
    private string cachedTargetGuidanceId;
    private QuestTask cachedTargetTask;
    private string cachedTargetMoveControl;
    private int cachedTargetSelectedUid = -1;
    private int cachedTargetExpBarPosition = -1;
    private bool cachedTargetHudVisible;
    private ObjectHelper cachedTargetHelper;
    private HudRuntimeController cachedTargetHud;
    private HudView cachedTargetHudView;
    private VisualElement cachedTargetElement;
    private VisualElement cachedTargetBagWindow;
    private float cachedTargetBagScroll;
    private PanelSettings cachedTargetPanelSettings;
    private bool cachedTargetRound;
    private bool cachedTargetAboveOverlay;
    private bool cachedTargetValid;
    private bool cachedTargetSubscriptionsActive;
    private Action invalidateGuidanceTargetCache;

    private HudRuntimeController ResolveGuidanceHud(ObjectHelper helper)
    {
        // ReferenceEquals avoids Unity's null overload for the helper. The lookup repeats when the
        // cached HUD has been destroyed.
        if (ReferenceEquals(helper, cachedTargetHelper) && cachedTargetHud != null)
        {
            return cachedTargetHud;
        }
        cachedTargetHelper = helper;
        cachedTargetHud = helper != null ? helper.GetComponent<HudRuntimeController>() : null;
        return cachedTargetHud;
    }

    private void BindGuidanceHudView(HudView view)
    {
        if (cachedTargetHudView == view)
        {
            return;
        }
        // Handlers move from the old view to the new one, and binding a view drops the cached
        // element.
        if (cachedTargetHudView != null && invalidateGuidanceTargetCache != null)
        {
            cachedTargetHudView.NoticePlacementChanged -= invalidateGuidanceTargetCache;
            cachedTargetHudView.PanelChanged -= invalidateGuidanceTargetCache;
        }
        cachedTargetHudView = view;
        cachedTargetValid = false;
        if (cachedTargetHudView != null)
        {
            if (invalidateGuidanceTargetCache == null)
            {
                // The delegate is stored once, so the same instance can be removed later.
                invalidateGuidanceTargetCache = InvalidateGuidanceTargetCache;
            }
            cachedTargetHudView.NoticePlacementChanged += invalidateGuidanceTargetCache;
            cachedTargetHudView.PanelChanged += invalidateGuidanceTargetCache;
        }
    }

    private void EnsureGuidanceTargetSubscriptions()
    {
        // The static events are subscribed once. ClearGuidanceTargetCache unsubscribes them.
        if (cachedTargetSubscriptionsActive)
        {
            return;
        }
        if (invalidateGuidanceTargetCache == null)
        {
            invalidateGuidanceTargetCache = InvalidateGuidanceTargetCache;
        }
        Inventory.ListsChanged += invalidateGuidanceTargetCache;
        ItemsWindowController.VisibilityChanged += invalidateGuidanceTargetCache;
        ItemsWindowController.GuideLayoutChanged += invalidateGuidanceTargetCache;
        cachedTargetSubscriptionsActive = true;
    }

    /// <summary>Drops the memoized element so the next refresh re-resolves from live HUD state.</summary>
    private void InvalidateGuidanceTargetCache()
    {
        cachedTargetValid = false;
    }

    private void ClearGuidanceTargetCache()
    {
        BindGuidanceHudView(null);
        if (cachedTargetSubscriptionsActive && invalidateGuidanceTargetCache != null)
        {
            Inventory.ListsChanged -= invalidateGuidanceTargetCache;
            ItemsWindowController.VisibilityChanged -= invalidateGuidanceTargetCache;
            ItemsWindowController.GuideLayoutChanged -= invalidateGuidanceTargetCache;
            cachedTargetSubscriptionsActive = false;
        }
        MoveStripAwayFrom(null);
        cachedTargetKind = GuidanceTargetKind.None;
        cachedTargetGuidanceId = null;
        cachedTargetTask = null;
        cachedTargetMoveControl = null;
        cachedTargetExpBarPosition = -1;
        cachedTargetHudVisible = false;
        cachedTargetHelper = null;
        cachedTargetHud = null;
        cachedTargetElement = null;
        cachedTargetBagWindow = null;
        cachedTargetPanelSettings = null;
        cachedTargetRound = false;
        cachedTargetAboveOverlay = false;
        cachedTargetValid = false;
    }

    /// <summary>Whether the bag's window is shown and its parent not faded out.</summary>
    private static bool IsBagWindowVisible(VisualElement window)
    {
        return window != null && window.panel != null
            && window.resolvedStyle.display != DisplayStyle.None
            && (window.parent == null || window.parent.resolvedStyle.opacity > 0f);
    }

    /// <summary>Display and visibility are both checked up the whole parent chain.</summary>
    private static bool IsElementVisible(VisualElement element)
    {
        if (element == null || element.panel == null || !(element.worldBound.width > 0f))
        {
            return false;
        }
        // Display none or visibility hidden anywhere up the chain hides the element.
        for (VisualElement node = element; node != null; node = node.parent)
        {
            if (node.resolvedStyle.display == DisplayStyle.None
                || node.resolvedStyle.visibility == Visibility.Hidden)
            {
                return false;
            }
        }
        return true;
    }

    private static PanelSettings FindDocumentPanelSettings(VisualElement element)
    {
        if (element == null)
        {
            return null;
        }
        // The first active document whose tree contains the element supplies the scale.
        foreach (UIDocument document in FindObjectsByType<UIDocument>(
            FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (document != null && document.rootVisualElement != null
                && document.panelSettings != null && document.rootVisualElement.Contains(element))
            {
                return document.panelSettings;
            }
        }
        return null;
    }

    private bool IsCachedTargetLive(GuidanceTargetKind kind)
    {
        if (cachedTargetElement == null || cachedTargetElement.panel == null
            || cachedTargetPanelSettings == null)
        {
            return false;
        }
        // Equip targets are checked against the bag window. The bag button, which has no window,
        // is checked against itself.
        if (kind == GuidanceTargetKind.Equip)
        {
            if (cachedTargetBagWindow == null)
            {
                return IsElementVisible(cachedTargetElement);
            }
            return IsBagWindowVisible(cachedTargetBagWindow);
        }
        return true;
    }

    private bool TryBuildCachedTargetRect(out Rect rect)
    {
        rect = default;
        Rect bounds = cachedTargetElement.worldBound;
        if (bounds.width <= 0f)
        {
            return false;
        }
        // currentTargetElement is set only for targets drawn above the overlay, which lifts the
        // highlight canvas.
        currentTargetElement = cachedTargetAboveOverlay ? cachedTargetElement : null;
        currentTargetRound = cachedTargetRound;
        float scale = cachedTargetPanelSettings.scale;
        rect = new Rect(
            bounds.x * scale,
            Screen.height - bounds.yMax * scale,
            bounds.width * scale,
            bounds.height * scale);
        return true;
    }

    /// <summary>
    /// Cached resolution of the move control, the experience bar, or the bag row / bag button
    /// for an equip step.
    /// </summary>
    private bool TryCachedUiGuidanceRect(ObjectHelper helper, GuidanceTargetKind kind, out Rect rect)
    {
        rect = default;
        string control = null;
        if (kind == GuidanceTargetKind.Move)
        {
            control = MoveControl;
            // Only the joystick and dpad have a HUD element. Other controls get no pointer.
            if (control != MOVE_HUD_ELEMENT && control != "dpad")
            {
                return false;
            }
        }
        HudRuntimeController hud = ResolveGuidanceHud(helper);
        HudView view = hud != null ? hud.View : null;
        BindGuidanceHudView(view);
        if (kind == GuidanceTargetKind.Equip)
        {
            EnsureGuidanceTargetSubscriptions();
        }
        int bar = kind == GuidanceTargetKind.Level && view?.Data != null
            ? view.Data.expBarPosition : -1;
        // The HUD counts as visible when its root is attached, displayed and laid out.
        bool hudVisible = view?.Root != null && view.Root.panel != null
            && view.Root.resolvedStyle.display != DisplayStyle.None
            && view.Root.worldBound.width > 0f;
        // The cache holds while the kind, step, task and HUD visibility match, together with the
        // control, the bar position, or the selected item and bag scroll for each kind.
        bool live = cachedTargetValid
            && cachedTargetKind == kind
            && string.Equals(cachedTargetGuidanceId, GuidanceId, StringComparison.Ordinal)
            && cachedTargetTask == guidanceTask
            && cachedTargetHudVisible == hudVisible
            && (kind != GuidanceTargetKind.Move || string.Equals(cachedTargetMoveControl, control, StringComparison.Ordinal))
            && (kind != GuidanceTargetKind.Level || cachedTargetExpBarPosition == bar)
            && (kind != GuidanceTargetKind.Equip
                || (cachedTargetSelectedUid == ItemsWindowController.SelectedGearUid
                    && cachedTargetBagScroll == ItemsWindowController.BagScrollY));
        if (live)
        {
            // A cached miss answers false without searching again.
            if (cachedTargetElement == null)
            {
                return false;
            }
            if (IsCachedTargetLive(kind))
            {
                return TryBuildCachedTargetRect(out rect);
            }
        }

        // Every full search is counted.
        PointerTargetSearches++;
        cachedTargetKind = kind;
        cachedTargetGuidanceId = GuidanceId;
        cachedTargetTask = guidanceTask;
        cachedTargetMoveControl = control;
        cachedTargetExpBarPosition = bar;
        cachedTargetSelectedUid = kind == GuidanceTargetKind.Equip
            ? ItemsWindowController.SelectedGearUid : -1;
        cachedTargetBagScroll = kind == GuidanceTargetKind.Equip
            ? ItemsWindowController.BagScrollY : 0f;
        cachedTargetHudVisible = hudVisible;
        cachedTargetElement = null;
        cachedTargetBagWindow = null;
        MoveStripAwayFrom(null);
        cachedTargetPanelSettings = null;
        cachedTargetRound = false;
        cachedTargetAboveOverlay = false;
        cachedTargetValid = false;

        if (kind == GuidanceTargetKind.Move || kind == GuidanceTargetKind.Level)
        {
            if (view == null || !hudVisible)
            {
                // Misses are cached too, so an absent HUD is not searched every frame until
                // something invalidates the cache.
                cachedTargetValid = true;
                return false;
            }
            VisualElement target = kind == GuidanceTargetKind.Move
                ? view.Root.Q(MOVE_HUD_ELEMENT)
                : view.ExperienceShown;
            if (target == null || target.panel == null)
            {
                cachedTargetValid = true;
                return false;
            }
            // The view's own settings are used first, then those of the document that contains the
            // element.
            PanelSettings settings = view.Settings ?? FindDocumentPanelSettings(target);
            if (settings == null)
            {
                cachedTargetValid = true;
                return false;
            }
            cachedTargetElement = target;
            cachedTargetPanelSettings = settings;
            // A joystick reads as round, a dpad does not. The bar is measured.
            cachedTargetRound = kind == GuidanceTargetKind.Move
                ? control == MOVE_HUD_ELEMENT
                : IsRoundTarget(target);
            cachedTargetAboveOverlay = true;
            cachedTargetValid = true;
            return TryBuildCachedTargetRect(out rect);
        }

        // The row of the matching item, while the bag window is open.
        int uid = FindMatchingBagItemUid(helper);
        if (uid >= 0 && ItemsWindowController.TryGetOpenEquipGuideTarget(
            uid, out VisualElement row, out VisualElement bagWindow, out PanelSettings bagSettings))
        {
            cachedTargetElement = row;
            MoveStripAwayFrom(row);
            cachedTargetBagWindow = bagWindow;
            cachedTargetPanelSettings = bagSettings;
            cachedTargetRound = IsRoundTarget(row);
            cachedTargetAboveOverlay = true;
            cachedTargetValid = true;
            return TryBuildCachedTargetRect(out rect);
        }
        if (ItemsWindowController.IsShownForGuide)
        {
            // Bag open but the row could not resolve: no pointer.
            cachedTargetValid = true;
            return false;
        }
        // The bag is closed: point at the button that opens it.
        if (!HudRuntimeController.TryLeadScreenElement(
            helper, "OpenBag", out rect, out VisualElement bagButton) || bagButton == null)
        {
            cachedTargetValid = true;
            return false;
        }
        PanelSettings guideSettings = view?.Settings ?? FindDocumentPanelSettings(bagButton);
        bool wasRound = IsRoundTarget(bagButton);
        if (guideSettings != null)
        {
            cachedTargetElement = bagButton;
            cachedTargetBagWindow = null;
            cachedTargetPanelSettings = guideSettings;
            cachedTargetRound = wasRound;
            cachedTargetAboveOverlay = false;
            cachedTargetValid = true;
        }
        currentTargetElement = null;
        currentTargetRound = wasRound;
        return true;
    }

    private void MoveStripAwayFrom(VisualElement target)
    {
        if (overlay == null)
        {
            return;
        }
        // When the target is the primary quick slot, the strip moves to the top so it does not
        // cover the row.
        bool belowWeapon = target != null && target.name == "Items/Quick/Primary";
        overlay.style.justifyContent = belowWeapon
            ? new StyleEnum<Justify>(Justify.FlexStart) : new StyleEnum<Justify>(StyleKeyword.Null);
    }

    /// <summary>
    /// The bag's item which the current equip task asks for, matched as the server matches it.
    /// </summary>
    private int FindMatchingBagItemUid(ObjectHelper helper)
    {
        List<InventoryItem> bag = helper != null ? helper.Inventory?.InventoryList : null;
        ItemDatabase database = helper != null ? helper.ItemDatabase : null;
        // Needs the bag, the database, an equip task and its log.
        if (bag == null || database == null || guidanceTask == null || guidanceLog == null)
        {
            return -1;
        }
        for (int i = 0; i < bag.Count; i++)
        {
            Item candidate = database.FetchItemByID(bag[i].itemID);
            // Items are matched by use type through the task's own rule, and only types mapped to
            // the first ten armory slots count. The first match in bag order wins.
            if (candidate != null && guidanceTask.Matches((int)candidate.useAs, guidanceLog.ds))
            {
                int slot = Array.IndexOf(ArmorySlotMapping.Slots, candidate.useAs);
                if (slot >= 0 && slot < 10)
                {
                    return bag[i].itemUniqueID;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Release bound native resources.
    /// </summary>
    private void OnDestroy()
    {
        // Every resource this popup created or borrowed is released: localization, panel settings
        // copy, highlight, trail and canvas.
        localization?.Dispose();
        ReleaseGuidanceSettings();
        ClearHighlight();
        DestroyWalk();
        if (highlightCanvas != null)
        {
            Destroy(highlightCanvas.gameObject);
        }
    }

    private IEnumerator CountdownCoroutine()
    {
        if (actionButton == null)
        {
            yield break;
        }

        float remainingTime = countdownSeconds;
        // The button is disabled until the countdown ends.
        actionButton.SetEnabled(false);

        while (remainingTime > 0)
        {
            // Rounded up, so 2.1 seconds shows as 3. Scaled time is used, so a time scale of 0
            // holds the countdown.
            secondsLeft = Mathf.CeilToInt(remainingTime);
            actionButton.text = string.Format(LocalizationManager.Localize("ui.tutorial.countdown"), secondsLeft);
            yield return null;
            remainingTime -= Time.deltaTime;
        }

        actionButton.SetEnabled(true);
        actionButton.text = readyButtonText;
        // Cleared last, so RefreshTutorialText knows the countdown is over.
        countdownCoroutine = null;
    }
}
