/*
 * A singleton MonoBehaviour that runs the character stats panel. It finds or creates a UIDocument,
 * binds the panel tree once, and rebuilds it into a rail-and-main layout with seven pages: stats,
 * elements, points, training, account, difficulty and rebirth. Opening takes a PlayerStatsCache
 * subscription, and the cache's Changed events mark pages dirty. A 250 ms schedule then refreshes
 * only the active dirty page while the panel is shown. Point edits live in a PointsSpendModel
 * until a save command is sent, and the cache's spend result or a timeout ends the save. Rebirth
 * reads live player components, shows a confirmation modal, sends the command, and waits for the
 * rebirth count to rise or for a mapped refusal notice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;

/// <summary>
/// The in-game character panel. It owns the read-only cache subscription, pending spend
/// buffer, refresh schedule, discard confirmation, and save timeout.
///
/// It stays invisible until something shows it: the cache subscription is taken
/// on open and the refresh loop runs only while visible.
/// </summary>
public sealed class PlayerStatsPanelController : MonoBehaviour
{
    /// <summary>
    /// Awake sets this and destroys any later duplicate, OnDestroy clears it, and GetOrCreate finds
    /// or creates the component when it is null.
    /// </summary>
    public static PlayerStatsPanelController Instance { get; private set; }
    /// <summary>
    /// The rebirth footer button. RefreshRebirth enables it only when the snapshot is eligible, no
    /// point save is running and no rebirth reply is awaited.
    /// </summary>
    Button _rebirthAction;

    /// <summary>
    /// The point rows' name buttons, added in SpendableAttributeKeys order by BuildV3Points, so an
    /// index here is the stat index GuidePointsStat takes.
    /// </summary>
    readonly List<Button> _v3PointNames = new List<Button>();
    /// <summary>
    /// Every pager made by CardPages and BuildV3Details. LayoutV3 lays each one out, and
    /// RefreshLanguage restores each one's current page after a language switch.
    /// </summary>
    readonly List<PlayerStatsV3Pages> _v3Pages = new List<PlayerStatsV3Pages>();
    /// <summary>
    /// Each point name's content width at the last floor pass. OnPointNameGeometry compares against
    /// these to skip a refloor when nothing moved.
    /// </summary>
    float[] _v3PointNameWidths = new float[0];
    /// <summary>
    /// Starts at long.MinValue so the first RefreshV3Karma call always writes the karma text.
    /// </summary>
    long _v3KarmaShown = long.MinValue;

    /// <summary>
    /// _pcReady makes PreparePcPresentation run its body only once.
    /// </summary>
    bool _pcCapture, _pcReady;

    /// <summary>
    /// Index 2 is the Points slot in both _tabButtons and _tabContents as BindTabs orders them. The
    /// three names are element names looked up in the panel tree; POINTS_SAVE_NAME is moved into
    /// the points footer by BuildV3Points.
    /// </summary>
    public const int POINTS_PAGE = 2;
    public const string POINTS_TAB_NAME = "ps-tab-points";
    public const string POINTS_PLUS_NAME = "ps-spend-plus1";
    public const string POINTS_SAVE_NAME = "ps-points-save-btn";

    /// <summary>
    /// Shell elements created by BuildV3Frame: the framed container, the left rail, the main
    /// column, and the identity block at the top of the rail.
    /// </summary>
    VisualElement _v3Frame;
    VisualElement _v3Rail, _v3Main, _v3Identity;
    Button _v3Help;
    /// <summary>
    /// _v3PointsList is the row column of the Points page; _v3PointsFocus is the spend card beside
    /// it, looked up again by SizeV3PointsSplit whenever it moves.
    /// </summary>
    VisualElement _v3PointsList, _v3PointsFocus;
    /// <summary>
    /// The touch floor last used for the point rows; zero until the first LayoutV3 pass, which
    /// keeps OnPointNameGeometry idle until then.
    /// </summary>
    float _v3PointsTouch;
    /// <summary>
    /// Encodes the list width and column mode of the last split write (see SizeV3PointsSplit); zero
    /// forces the next write.
    /// </summary>
    float _v3PointsSplitSignature;
    Label _v3Title, _v3Name, _v3Points, _v3Vip, _v3VipEnd;
    /// <summary>
    /// Runs RefreshV3Vip every 60 seconds. It is paused at build and runs only between
    /// SetWindowShown(true) and SetWindowShown(false).
    /// </summary>
    IVisualElementScheduledItem _vipSchedule;
    /// <summary>
    /// Mirrors UsesPcPresentation on each LayoutV3 pass and is pushed into every pager's Desktop
    /// flag.
    /// </summary>
    bool _v3Desktop;

    /// <summary>
    /// Toggled on the root by LayoutV3 when the phone floor is on. SizeV3PointsRail,
    /// OnPointNameGeometry and the CustomStyleResolved check read it back as the current floor
    /// state.
    /// </summary>
    internal const string FloorRailClass = "v3-floor-rail";
    const float FloorRailTabShare = 0.46f; // keeps every tab label readable at the floor
    /// <summary>
    /// The controls that receive the touch-floor minimum size. BuildV3Frame gathers them once,
    /// after every page is built.
    /// </summary>
    Button[] _v3FloorButtons;
    /// <summary>
    /// The last minimum size applied to _v3FloorButtons; an equal value makes SizeV3FloorButtons
    /// return early.
    /// </summary>
    float _v3FloorTouch;
    /// <summary>
    /// Whether the point pads currently sit under the row list rather than in the detail card.
    /// </summary>
    bool _v3PadsBelowPointRows;
    /// <summary>
    /// The full label of each tab. It is kept apart from the button text because LayoutV3 blanks
    /// most button texts on short windows and on the phone floor, then restores them from here.
    /// </summary>
    string[] _v3TabLabels;

    (Rect, Rect, float, float, int, int, Rect, (string, bool, float, int, float)) _v3LayoutKey;
    /// <summary>
    /// Counts LayoutV3 runs, including the ones that return early for a zero-width root.
    /// </summary>
    internal int V3LayoutPasses;

    (float, float, bool, string) _v3PointRowsKey;

    /// <summary>
    /// The gap between the row list and the spend card. SizeV3PointsSplit subtracts it once from
    /// the available width.
    /// </summary>
    const float PointsRowGapUnits = 16f;
    const float PointsFocusFloor = 300f;        // the spend card's readable floor
    const float PointsListMaxShare = 0.4f;      // 960px content: a 384px board, 300px detail
    /// <summary>
    /// In two-column mode the row list takes this share of the split's width, for example round(960
    /// × 0.62) = 595 px.
    /// </summary>
    const float PointsListTwoColumnShare = 0.62f;
    const float PointsListMinUnits = 280f;      // the two-column floor
    /// <summary>
    /// The icon's top offset in a one-column row. Two-column rows centre the icon inside the touch
    /// height instead.
    /// </summary>
    const float PointsRowIconTopUnits = 10f;
    /// <summary>
    /// Icon height used to centre the icon: with a 72 touch floor the top is (72 − 28) / 2 = 22.
    /// </summary>
    const float PointIconUnits = 28f;
    /// <summary>
    /// Row height at scale 1. A touch floor above it switches the list to two columns, and rows
    /// never go below max(60, touch + 2).
    /// </summary>
    const float PointsRowUnits = 60f;
    /// <summary>
    /// The karma button's minimum height. LayoutV3 raises it to the touch floor plus one scaled
    /// point when that is larger.
    /// </summary>
    const float KarmaRowMinHeight = 66f;
    // units are CSS px recorded at scale 1. Every floor grows past its unit size
    // while the UI scale pushes it below the touch floor.
    Button _v3Karma;
    /// <summary>
    /// The language of the last karma write, so a language switch rewrites the line even when the
    /// karma value is unchanged.
    /// </summary>
    string _v3KarmaLanguage;

    /// <summary>
    /// Pager for the rebirth requirement or outcome rows. It is null until BuildRebirth, and
    /// several rebirth methods return early while it is null.
    /// </summary>
    PlayerStatsV3Pages _rebirthPages;
    VisualElement _rebirthModal;
    Label _rebirthCount, _rebirthStatus, _rebirthConfirmText, _rebirthMeasure;
    Button _rebirthRequirementsButton, _rebirthChangesButton;
    Button _rebirthConfirm, _rebirthCancel, _rebirthConfirmClose;
    /// <summary>
    /// The intro label's font size at the last row layout. RefreshRebirth re-lays the rows when the
    /// resolved size differs, because row heights are measured with that font.
    /// </summary>
    float _rebirthLaidFont;
    /// <summary>
    /// False shows the requirement rows and true shows the outcome rows; the two toolbar buttons
    /// set it.
    /// </summary>
    bool _rebirthChanges;
    /// <summary>
    /// True from SubmitRebirth until the rebirth count rises or a mapped refusal notice arrives.
    /// While true, the rebirth schedule keeps running even after the panel hides.
    /// </summary>
    bool _rebirthWaiting;
    IVisualElementScheduledItem _rebirthSchedule;
    /// <summary>
    /// _rebirthSubmittedCount is the count at submit; success is seen once the live count exceeds
    /// it. _rebirthConfirmedCount is the count the review was opened at, and the confirmation text
    /// is built from it.
    /// </summary>
    int _rebirthSubmittedCount, _rebirthConfirmedCount;
    /// <summary>
    /// The player seen when the review opened. SubmitRebirth closes the review if the local player
    /// has changed since then.
    /// </summary>
    PlayerStats _rebirthConfirmedPlayer;
    bool _rebirthReviewOpen;
    /// <summary>
    /// Unscaled time of the submit, compared with REBIRTH_REPLY_TIMEOUT_SECONDS.
    /// </summary>
    float _rebirthSubmittedAt;
    /// <summary>
    /// After 20 seconds without a reply, the wait message switches to "unconfirmed" and one state
    /// request is sent.
    /// </summary>
    const float REBIRTH_REPLY_TIMEOUT_SECONDS = 20f;
    /// <summary>
    /// Makes RefreshRebirth send at most one state request per wait; it is cleared when the wait
    /// ends or the panel is not shown.
    /// </summary>
    bool _rebirthStateRequested;
    (int?, int?, long?, bool?, long?, bool)? _rebirthFingerprint;
    (int?, int?, long?, bool?, long?, bool, bool, (bool, bool, Func<string>, bool, int, string))? _rebirthTextKey;
    /// <summary>
    /// The notification handler currently subscribed for server notices. It is tracked so the
    /// handler is removed from the same source it was added to.
    /// </summary>
    UIWarningsHandlers _rebirthNoticeSource;
    /// <summary>
    /// The text of the last refusal. While set and no save is running, it replaces the availability
    /// line. The next review or submit clears it.
    /// </summary>
    Func<string> _rebirthRefusal;
    /// <summary>
    /// One snapshot reused by every ReadRebirth call, which overwrites it. A result held across a
    /// later ReadRebirth call changes under its holder.
    /// </summary>
    readonly RebirthSnapshot _rebirthLive = new RebirthSnapshot();

    VisualElement _v3SaveStatus;
    Label _v3SaveTitle, _v3SaveMessage;
    Button _v3SaveReturn;
    /// <summary>
    /// True while the save-status modal is showing the in-progress state. When saving ends,
    /// RefreshV3SaveStatus hides the modal only in this case, so a failure message stays up.
    /// </summary>
    bool _v3Waiting;

    /// <summary>
    /// _v3OwnedSettings is a clone made for this panel, and _v3OriginalSettings is what it
    /// replaced. ReleaseV3PanelSettings puts the original back and destroys the clone.
    /// </summary>
    PanelSettings _v3OwnedSettings, _v3OriginalSettings;
    /// <summary>
    /// The screen size and UI scale factor at the last scale configuration; UpdateV3PanelScale
    /// skips the work while both are unchanged.
    /// </summary>
    Vector2Int _v3ScaleViewport;
    float _v3ScaleFactor;

    /// <summary>A shrunk floor forfeits this much of the title's width to its
    /// own spacing.</summary>
    public const float TrainingTitleSlack = 1f;

    /// <summary>
    /// When the card's full title cannot fit the header beside the help icon
    /// and close button, scales the font down so it does. Returns
    /// <paramref name="font"/> unchanged when it already fits or when the
    /// measurements are not meaningful yet.
    /// </summary>
    public static float TrainingTitleFont(float font, float width, float room)
    {
        // Inputs that are zero or negative, room at or below the slack, or a title that already
        // fits all return the font unchanged.
        if (font <= 0f || width <= 0f || room <= TrainingTitleSlack || width <= room)
        {
            return font;
        }
        // Scales by the usable room over the measured width and rounds down, never below 1. For
        // example font 20, width 200 and room 151 give floor(20 × 150 / 200) = 15.
        return Mathf.Max(1f, Mathf.Floor(font * (room - TrainingTitleSlack) / width));
    }

    /// <summary>
    /// EnsureRuntimeDocument loads a VisualTreeAsset of this name from Resources when the document
    /// has none.
    /// </summary>
    const string PANEL_ASSET_NAME = "PlayerStatsPanel";

    /// <summary>
    /// How long the spinner may run with nothing arriving before it switches to
    /// the no-reply message with a retry button.
    /// </summary>
    const float FIRST_LOAD_TIMEOUT_SECONDS = 10f;
    /// <summary>
    /// The period of both the dirty-page refresh schedule and the rebirth schedule.
    /// </summary>
    const long REFRESH_INTERVAL_MS = 250L;
    /// <summary>
    /// Bindings of element text to localized strings; its refresh callback is RefreshLanguage. It
    /// is created in BindDetachedTree and disposed in OnDestroy.
    /// </summary>
    LocalizedVisualTree _localization;
    UIDocument _uiDocument;
    VisualElement _root;
    PlayerStatsCache _cache;
    Button[] _tabButtons;
    VisualElement[] _tabContents;
    int _activeTab;
    /// <summary>
    /// One dirty flag per page index 0..6. MarkTabDirty sets them, and OnScheduledRefresh and
    /// SwitchTab clear them for the page they refresh.
    /// </summary>
    readonly bool[] _tabDirty = new bool[7];

    VisualElement _loadingSpinner, _loadingSpinnerIcon;
    Label _loadingSpinnerLabel;
    Button _loadingRetryBtn;
    // Set once this player's stat sheet has arrived; until then the spinner shows.
    bool _sheetEverArrived;
    /// <summary>
    /// The running timeout coroutine. StopLoadingTimeout stops it and clears this field.
    /// </summary>
    Coroutine _loadingTimeoutRoutine;

    VisualElement _discardModal;
    Label _discardTitle, _discardBody;
    Button _discardConfirmBtn, _discardCancelBtn;
    /// <summary>
    /// What runs after the discard modal's confirm button has discarded pending points; for example
    /// closing the panel or requesting a rebirth.
    /// </summary>
    Action _pendingDiscardAction;

    VisualElement _largeSpendModal;
    Label _largeSpendTitle, _largeSpendBody;
    Button _largeSpendConfirmBtn, _largeSpendCancelBtn;

    /// <summary>
    /// The pending point spend buffer. Its state, Idle or Saving, gates tab switching, closing,
    /// rebirth and reclamping.
    /// </summary>
    readonly PointsSpendModel _pointsSpendModel = new PointsSpendModel();

    readonly PlayerStatsHeaderView _header = new PlayerStatsHeaderView();
    readonly StatsTabView _statsTab = new StatsTabView();
    /// <summary>
    /// True when the stats page needs a full refresh. When only vitals changed, OnScheduledRefresh
    /// updates the header and vitals alone.
    /// </summary>
    bool _statsFullDirty = true;
    readonly ElementsTabView _elementsTab = new ElementsTabView();
    readonly PointsTrainingTabView _pointsTrainingTab = new PointsTrainingTabView();
    readonly AccountTabView _accountTab = new AccountTabView();
    readonly PlayerStatsBreakdownView _breakdown = new PlayerStatsBreakdownView();
    /// <summary>
    /// Set only after BindDetachedTree returns without throwing; Setup and OpenInternal stop early
    /// while it is false.
    /// </summary>
    bool _bound;

    /// <summary>
    /// Guards against adding OnCacheChanged to the cache's Changed event twice.
    /// </summary>
    bool _subscribedToCacheEvents;
    /// <summary>
    /// _shown is the current visibility. _hasBeenShown becomes true on the first show.
    /// _changedWhileHidden makes the next OpenInternal do a full refresh.
    /// </summary>
    bool _shown, _hasBeenShown, _changedWhileHidden;
    /// <summary>
    /// Schedules created paused in BindDetachedTree. The refresh runs every 250 ms, the save
    /// timeout check every 500 ms, the spinner every 50 ms, and the countdown every second.
    /// </summary>
    IVisualElementScheduledItem _refreshSchedule;
    IVisualElementScheduledItem _saveTimeoutSchedule;
    IVisualElementScheduledItem _spinSchedule;
    IVisualElementScheduledItem _countdownSchedule;
    float _spinnerAngle;

    /// <summary>
    /// The four details modals. BindDetails expects a "-close" button, a "-backdrop" element and a
    /// "-title" label for each name.
    /// </summary>
    static readonly string[] DetailNames = new string[] { "ps-stats-details", "ps-buffs-list", "ps-point-details", "ps-account-details" };

    public static void OpenCharacterPage(int index)
    {
        // GetOrCreate activates the component if needed. OpenInternal keeps the current page, so
        // RequestSwitchTab then moves to the asked page; during a save it refuses and the page
        // stays.
        var controller = GetOrCreate();
        controller.OpenInternal(PlayerStatsCache.Instance);
        controller.RequestSwitchTab(index);
    }

    void BuildCharacterFrame()
    {
        // Turns the five-tab panel into seven pages: the tab strip and body are wrapped in a
        // layout, the elements tab moves into the stats page, and difficulty and rebirth pages are
        // added. BindTabs calls this before attaching click handlers, so all seven buttons get
        // one.
        _root.AddToClassList("character-frame");
        var content = _root.Q<VisualElement>(null, "ps-body");
        var rail = _root.Q<VisualElement>(null, "ps-tab-strip");
        var layout = new VisualElement { name = "character-layout" };
        layout.AddToClassList("character-layout");
        // The layout is inserted at the body's old position before the body moves into it, so the
        // new wrapper takes the body's slot.
        content.parent.Insert(content.parent.IndexOf(content), layout);
        layout.Add(rail);
        layout.Add(content);
        rail.RemoveFromClassList("ll-tab-bar--horizontal");
        rail.AddToClassList("character-rail");

        var statsActions = new VisualElement();
        statsActions.AddToClassList("character-stats-actions");
        // The elements tab button leaves the rail and becomes an action on the stats page;
        // BuildV3Overview later moves it again, into that page's footer.
        statsActions.Add(_tabButtons[1]);
        _tabContents[0].Insert(0, statsActions);

        var elementsBack = new Button(() => RequestSwitchTab(0));
        SetText(elementsBack, "ui.playerstats.tab.stats", "Stats");
        elementsBack.AddToClassList("ll-btn");
        elementsBack.AddToClassList("ll-v3-button");
        _tabContents[1].Insert(0, elementsBack);

        // Tab 4 is relabelled Statistics here; BindLocalization later binds its text to a key of
        // its own.
        SetText(_tabButtons[4], "ui.guild.tab.statistics", "Statistics");
        var difficulty = new VisualElement { name = "character-difficulty" };
        var rebirth = new VisualElement { name = "character-rebirth" };
        difficulty.AddToClassList("ps-tab-content");
        rebirth.AddToClassList("ps-tab-content");
        content.Add(difficulty);
        content.Add(rebirth);
        var difficultyTab = new Button { name = "character-tab-difficulty" };
        var rebirthTab = new Button { name = "character-tab-rebirth" };
        SetText(difficultyTab, "ui.difficulty.title", "Difficulty");
        SetText(rebirthTab, "ui.guild.members.col.rebirth", "Rebirth");
        foreach (var button in new[] { difficultyTab, rebirthTab })
        {
            button.AddToClassList("ll-btn");
            button.AddToClassList("ll-v3-button");
            button.AddToClassList("ll-tab-button");
        }
        // Difficulty tier picker is gated to late-tier characters; rebirth is reachable
        // from this panel at every rebirth count, so its tab stays unconditional.
        difficultyTab.style.display = DisplayStyle.None;
        rail.Insert(3, difficultyTab);
        rail.Insert(4, rebirthTab);
        // Array.Resize keeps the five existing entries and adds two null slots, which the next two
        // lines fill.
        Array.Resize(ref _tabButtons, 7);
        Array.Resize(ref _tabContents, 7);
        _tabButtons[5] = difficultyTab; _tabButtons[6] = rebirthTab;
        _tabContents[5] = difficulty; _tabContents[6] = rebirth;
        // Only the stats page starts visible; _activeTab starts at 0 to match.
        for (var i = 0; i < _tabContents.Length; i++)
        {
            _tabContents[i].style.display = i == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }
        // The rebirth page is built before the V3 frame, so BuildV3Frame's queries find its
        // buttons.
        BuildRebirth(rebirth);
        BuildV3Frame();
        // Runs on the next scheduler tick. ApplyCharacterIcons returns without icons if the
        // resource database instance is still null.
        _root.schedule.Execute(ApplyCharacterIcons);
    }

    /// <summary>
    /// Uses the cache's total rebirths, or 0 without a cache, as input to
    /// DifficultyTable.CanSelectTier.
    /// </summary>
    bool HasTierPanelAccess => DifficultyTable.CanSelectTier(_cache?.TotalRebirths ?? 0);

    void RefreshTierPanelAccess()
    {
        // Returns until BuildCharacterFrame has grown the tab array past index 5.
        if (_tabButtons == null || _tabButtons.Length <= 5)
        {
            return;
        }
        _tabButtons[5].style.display = HasTierPanelAccess ? DisplayStyle.Flex : DisplayStyle.None;
        // A page that loses access falls back to the stats page through SwitchTab, which skips the
        // saving check in RequestSwitchTab.
        if (!HasTierPanelAccess && _activeTab == 5)
        {
            SwitchTab(0);
        }
    }

    void ApplyCharacterIcons()
    {
        var icons = list_of_resourcesDB.instance;
        if (icons == null)
        {
            return;
        }
        // One sprite name per tab index 0..6, so the seven entries must stay in tab order.
        var spriteNames = new[] { "player_stats_v3_tab_overview", "element_mix",
            "stat_level_points", "stat_training_intelligence",
            "player_stats_v3_tab_statistics", "stat_difficulty_tier",
            "stat_rebirth_count" };
        for (var i = 0; i < _tabButtons.Length; i++)
        {
            // Any earlier icon is removed first, so calling this again never stacks icons. The
            // elements tab loses its icon and gets none back.
            _tabButtons[i].Q<VisualElement>(null, "ps-game-icon")?.RemoveFromHierarchy();
            if (_tabButtons[i].name == "ps-tab-elements")
            {
                continue;
            }
            // A sprite missing from the atlas leaves that tab with its text only.
            var sprite = icons.getCachedSpriteFromUi2Atlas(spriteNames[i]);
            if (sprite == null)
            {
                continue;
            }
            var iconElement = new VisualElement { pickingMode = PickingMode.Ignore };
            iconElement.AddToClassList("ps-game-icon");
            iconElement.AddToClassList("v3-icon");
            iconElement.style.backgroundImage = new StyleBackground(sprite);
            _tabButtons[i].AddToClassList("ps-icon-label");
            _tabButtons[i].Add(iconElement);
        }
    }

    void RefreshCharacterPage(int index)
    {
        RefreshV3Frame(index);
        // The overview tab stays highlighted while the elements page is shown, because that page
        // is opened from the overview.
        _tabButtons[0].EnableInClassList("ll-tab-selected", index == 0 || index == 1);
        if (index == 5)
        {
            // The difficulty panel is embedded into page 5 every time that page is shown.
            DifficultyPanelController.Embed(_tabContents[5]);
        }
        if (index == 6)
        {
            RefreshRebirth();
        }
    }

    /// <summary>
    /// EnsureRuntimeDocument adds a UIDocument when none is found, so after it runs this is true.
    /// </summary>
    bool UsesPcPresentation => _uiDocument != null;

    /// <summary>
    /// Prepares the document-sized presentation once.
    /// </summary>
    void PreparePcPresentation()
    {
        if (_pcReady || !UsesPcPresentation)
        {
            return;
        }
        // Set before any callback is registered, so the callbacks below are registered once for
        // the object's life.
        _pcReady = true;
        _root.AddToClassList("ps-pc");
        // One relayout once the custom styles are resolved.
        _root.RegisterCallback<CustomStyleResolvedEvent>(_ => LayoutV3());
        foreach (var button in _tabButtons)
        {
            // Tab text widths feed the rail's minimum width, so any tab resize recomputes it.
            button.RegisterCallback<GeometryChangedEvent>(_ => SizeV3PointsRail());
        }
        // The document root's geometry events go through OnV3Geometry, which lays out again only
        // when the layout key changed.
        _uiDocument.rootVisualElement.RegisterCallback<GeometryChangedEvent>(_ => OnV3Geometry());
        _accountTab.BuildPcCategories();
        // Keep the two-line class/level block together at its natural width.
        var classLevel = PlayerStatsV3UI.Element("ps-pc-class-level", "ps-pc-class-level");
        // Inserted after the name label, which BuildV3Frame added first; the class and level
        // labels then move out of the identity block into it.
        _v3Identity.Insert(1, classLevel);
        classLevel.Add(_root.Q("ps-header-class-name"));
        classLevel.Add(_root.Q("ps-header-level-value"));
    }
    void LayoutPcPresentation()
    {
        var panel = _uiDocument.panelSettings;
        // The size comes from the render texture when there is one, and from the screen otherwise.
        var width = panel.targetTexture != null ? panel.targetTexture.width : Screen.width;
        var height = panel.targetTexture != null ? panel.targetTexture.height : Screen.height;
        // Before the first layout the document root has no height, so placement waits for a later
        // pass.
        if (_uiDocument.rootVisualElement.layout.height <= 0f || height <= 0)
        {
            return;
        }
        _root.RemoveFromClassList("ps-pc-small");
        var target = new Vector2(width, height);
        // The safe area applies only to screen rendering; a render texture uses its whole
        // rectangle.
        var available = panel.targetTexture != null ? new Rect(Vector2.zero, target) : Screen.safeArea;
        PanelWindowSizing.PlacePixels(_root, available, target, panel.scale);
    }
    float PcToken(string name, float fallback) =>
        _root.customStyle.TryGetValue(new CustomStyleProperty<float>("--pspc-" + name), out var value) ? value : fallback;

    /// <summary>
    /// Every details modal gets the same close path: its ×, its dim area.
    /// Every detail button opens exactly its one target.
    /// </summary>
    void BindDetails()
    {
        // Each iteration's lambdas capture that iteration's modal, so each close button and
        // backdrop hides only its own modal.
        foreach (var name in DetailNames)
        {
            var modal = _root.Q<VisualElement>(name);
            _root.Q<Button>(name + "-close").clicked += () => modal.style.display = DisplayStyle.None;
            _root.Q<VisualElement>(name + "-backdrop").RegisterCallback<ClickEvent>(_ => modal.style.display = DisplayStyle.None);
        }
        BindDetailAction("ps-show-details", "ps-stats-details", "ui.playerstats.details.more", "More stats & sources");
        BindDetailAction("ps-show-buffs", "ps-buffs-list", "ui.playerstats.block.buffs", "Buffs");
        // The account tab's own affordance, so the All-account group list is reachable
        // from the tab that owns it.
        BindDetailAction("ps-show-account-details", "ps-account-details", "ui.playerstats.account.all", "All account statistics");
        // Points are spent inline; this is only the how-it-works note.
        SetText(_root.Q<Label>("ps-point-details-title"), "ui.playerstats.points.details", "Allocate points");

        // The three stat groups; group buttons and detail pages are found by these names.
        foreach (var group in new[] { "combat", "attributes", "utility" })
        {
            var captured = group;
            SetText(_root.Q<Button>("ps-detail-" + group), "ui.playerstats.details." + group, group);
            _root.Q<Button>("ps-detail-" + group).clicked += () => ShowStatGroup(captured);
        }
        _root.Q<Button>("ps-breakdown-modal-close").clicked += _breakdown.Hide;
        _root.Q<Button>("ps-buff-modal-close").clicked += _statsTab.HideBuffModal;
        // The combat group is selected when the panel is bound.
        ShowStatGroup("combat");
    }

    void BindDetailAction(string buttonName, string modalName, string key, string fallback)
    {
        var button = _root.Q<Button>(buttonName);
        SetText(button, key, fallback);
        SetText(_root.Q<Label>(modalName + "-title"), key, fallback);
        // The modal is looked up on each click, not captured when the button is bound.
        button.clicked += () =>
        {
            // Brought to the front so it paints above anything a tab switch left stacked.
            var modal = _root.Q<VisualElement>(modalName);
            modal.BringToFront();
            modal.style.display = DisplayStyle.Flex;
        };
    }

    void ShowStatGroup(string selected)
    {
        // Exactly one group is shown and selected; a name outside the three hides them all.
        foreach (var group in new[] { "combat", "attributes", "utility" })
        {
            _root.Q<VisualElement>("ps-details-" + group).style.display = group == selected ? DisplayStyle.Flex : DisplayStyle.None;
            _root.Q<Button>("ps-detail-" + group).EnableInClassList("ll-tab-selected", group == selected);
        }
    }

    /// <summary>
    /// Hidden on every content switch: a detail page left behind would otherwise
    /// reappear when the player returns to the tab.
    /// </summary>
    void HideDetails()
    {
        // Callable before binding: HideModals runs from Setup and CloseInternal, and both can run
        // before the root exists.
        if (_root == null)
        {
            return;
        }
        foreach (var name in DetailNames)
        {
            var modal = _root.Q<VisualElement>(name);
            if (modal != null)
            {
                modal.style.display = DisplayStyle.None;
            }
        }
        // This also drops the rebirth notice subscription. RefreshRebirth takes it again while a
        // reply is awaited and the panel is shown.
        HideRebirthConfirmation();
        _statsTab.HideV3Selection();
        _accountTab.HideV3Groups();
        _breakdown.Hide();
        _statsTab.HideBuffModal();
    }

    /// <summary>Whether the Points page is the current page.</summary>
    public static bool PointsPageShown => IsOpen && Instance._activeTab == POINTS_PAGE;

    /// <summary>Whether the panel holds points the user spent but has not saved.</summary>
    public static bool HasPendingPoints => Instance != null && Instance._pointsSpendModel.HasPending();

    /// <summary>Switches the open panel to the Points page.</summary>
    public static void ShowPointsPage()
    {
        if (IsOpen)
        {
            // Goes through RequestSwitchTab, so it is refused with a warning while a save is
            // running.
            Instance.RequestSwitchTab(POINTS_PAGE);
        }
    }

    /// <summary>Selects the point row the way a player does. Spends nothing on its own.</summary>
    public static void SelectPointsStat(int stat)
    {
        if (IsOpen)
        {
            // Goes through the points view's own selection, as a player's click does.
            Instance._pointsTrainingTab.Points.Select(stat);
        }
    }

    /// <summary>The stat the open panel has selected, or -1 when the panel is closed.</summary>
    public static int SelectedPointsStat => IsOpen ? Instance._pointsTrainingTab.Points.SelectedStat : -1;

    /// <summary>The open panel's document, or null.</summary>
    public static UIDocument GuideDocument
    {
        get
        {
            if (!IsOpen)
            {
                return null;
            }
            return Instance._uiDocument;
        }
    }

    /// <summary>The attribute's row in the open panel, for aiming a guide arrow. Null
    /// unless the Points page is shown, or for a stat the points page does not offer.</summary>
    public static VisualElement GuidePointsStat(int stat)
    {
        // Null unless the Points page is active and the stat is inside the row list built by
        // BuildV3Points.
        if (!PointsPageShown || stat < 0 || stat >= Instance._v3PointNames.Count)
        {
            return null;
        }
        return Instance._v3PointNames[stat];
    }

    public static VisualElement GuideControl(string name)
    {
        // A name query on the panel root; null when the panel is closed or no element has that
        // name.
        return IsOpen ? Instance._root.Q(name) : null;
    }

    /// <summary>
    /// Reskins the character shell without changing the panel's page
    /// ownership. New controls are composed from existing widgets; no data or
    /// validation path is duplicated.
    /// </summary>
    void BuildV3Frame()
    {
        _root.AddToClassList("ps-v3");
        _root.RemoveFromClassList("character-frame");
        // Takes every tab's current text as its full label, seven entries after
        // BuildCharacterFrame; entry 0 is then replaced with the Overview label.
        _v3TabLabels = _tabButtons.Select(button => button.text).ToArray();
        _v3TabLabels[0] = PlayerStatsV3UI.Localize("ui.playerstats.overview.tab", "Overview");
        _v3Frame = _root.Q<VisualElement>(null, "ll-panel-frame");
        _v3Frame.AddToClassList("v3-shell");
        var content = _root.Q<VisualElement>(null, "ps-body");
        var header = _root.Q<VisualElement>(null, "ps-header");
        var layout = _root.Q("character-layout");
        _v3Rail = _root.Q<VisualElement>(null, "character-rail");
        _v3Rail.AddToClassList("v3-rail");
        _v3Main = PlayerStatsV3UI.Element("ps-v3-main", "v3-main");
        // Main is added first and the rail is inserted before it, so the rail sits on the left.
        _v3Frame.Add(_v3Main);
        _v3Frame.Insert(0, _v3Rail);
        _v3Main.Add(header);
        _v3Main.Add(content);
        // The wrapper from BuildCharacterFrame is empty once the rail and body have moved out, and
        // it is removed.
        layout.RemoveFromHierarchy();
        // The title and close row already identify this utility screen; no second logotype.

        _v3Identity = PlayerStatsV3UI.Element("ps-v3-identity", "v3-identity");
        // Empty here; RefreshV3Frame fills it with the cache's display name.
        _v3Name = PlayerStatsV3UI.Label(string.Empty, "v3-title");
        _v3Identity.Add(_v3Name);
        foreach (var name in new[] { "ps-header-class-name", "ps-header-level-value", "ps-header-rebirth-value" })
        {
            _v3Identity.Add(_root.Q<Label>(name));
        }
        // Copied to an array first because removal changes the child list being walked. Only pills
        // with no children are removed.
        foreach (var pill in _root.Q(null, "ps-header__pills").Children().ToArray())
        {
            if (pill.childCount == 0)
            {
                pill.RemoveFromHierarchy();
            }
        }
        // Rail order from the top: identity at 0, VIP block at 1, karma button at 2, then the
        // tabs, and the points line added at the end.
        _v3Rail.Insert(0, _v3Identity);
        var vipBlock = PlayerStatsV3UI.Element("ps-v3-vip-block", "v3-vip-block");
        // The rail is a flex column; the VIP status keeps its height.
        vipBlock.style.flexShrink = 0f;
        vipBlock.style.paddingLeft = 4f;
        vipBlock.style.paddingRight = 4f;
        vipBlock.style.marginBottom = 8f;
        // Two one-line rows, not one wrapping line, so a long active-VIP line does not
        // wrap at a guessed width and overflow the block.
        _v3Vip = PlayerStatsV3UI.Label(string.Empty, "v3-vip");
        _v3Vip.name = "ps-v3-vip";
        vipBlock.Add(_v3Vip);
        _v3VipEnd = PlayerStatsV3UI.Label(string.Empty, "v3-vip-end");
        _v3VipEnd.name = "ps-v3-vip-end";
        vipBlock.Add(_v3VipEnd);
        foreach (var line in new[] { _v3Vip, _v3VipEnd })
        {
            line.style.whiteSpace = WhiteSpace.Normal;
            line.style.flexShrink = 0f;
        }
        _v3VipEnd.style.fontSize = 14f;
        _v3Rail.Insert(1, vipBlock);
        _v3Karma = PlayerStatsV3UI.Button(string.Empty, "ps-v3-karma", ShowKarmaRules);
        foreach (var name in new[] { "ll-btn", "ll-v3-button", "ll-tab-button", "v3-karma" })
        {
            _v3Karma.AddToClassList(name);
        }
        _v3Rail.Insert(2, _v3Karma);
        // Runs every second even while hidden. RefreshV3Karma returns early when the value and
        // language are unchanged.
        _v3Karma.schedule.Execute(RefreshV3Karma).Every(1000);
        _vipSchedule = vipBlock.schedule.Execute(RefreshV3Vip).Every(60_000);
        // Paused until SetWindowShown(true) resumes it.
        _vipSchedule.Pause();
        _v3Points = PlayerStatsV3UI.Label(string.Empty, "v3-rail-points");
        _v3Rail.Add(_v3Points);
        // The points line's width feeds the rail's minimum width.
        _v3Points.RegisterCallback<GeometryChangedEvent>(_ => SizeV3PointsRail());

        _v3Title = PlayerStatsV3UI.LocalizedLabel(_localization,
            () => PlayerStatsV3UI.Localize("ui.playerstats.overview.tab", "Overview"), "v3-title");
        header.Insert(0, _v3Title);
        PanelWindowSizing.HeaderIdentity(_v3Title, "MyStats");
        _v3Help = PanelWindowSizing.HeaderHelp(_v3Title, "tutorial_stat_points");
        // Removes the class icon together with its parent container.
        _root.Q<VisualElement>("ps-header-class-icon").parent.RemoveFromHierarchy();
        foreach (var tab in _tabButtons)
        {
            tab.AddToClassList("v3-navigation");
            PlayerStatsV3UI.Frame(tab);
        }
        foreach (var button in _root.Query<Button>().ToList())
        {
            PlayerStatsV3UI.Frame(button);
        }
        // ApplyV3Chrome finds close buttons by this glyph or by the ll-close-button class.
        _root.Q<Button>("ps-close-btn").text = "×";

        // The pages are built before PreparePcPresentation and ApplyV3Chrome, so those two see and
        // frame the new elements.
        BuildV3Overview();
        BuildV3Secondary();
        BuildV3Details();
        BuildV3SaveStatus();
        PreparePcPresentation();
        ApplyV3Chrome();

        // Collects every control that takes the touch floor: rail tabs, pool toggles, the points
        // footer, spend buttons, the account toolbar, every pager button and some named buttons.
        // Missing names are dropped, and Distinct sizes a button found by more than one query only
        // once.
        _v3FloorButtons = _tabButtons.Where(button => button.parent == _v3Rail)
            .Concat(_root.Q("ps-v3-pools").Query<Button>().ToList())
            .Concat(_root.Q("ps-v3-points-footer").Query<Button>().ToList())
            .Concat(_root.Q("ps-points-focus").Query<Button>(null, "ps-spend-panel__btn").ToList())
            .Concat(_root.Q("ps-v3-account-toolbar").Query<Button>().ToList())
            .Concat(_root.Query(null, "v3-pager").ToList().SelectMany(pager => pager.Query<Button>().ToList()))
            .Concat(new[] { "ps-close-btn", "ps-stats-edit", "ps-show-buffs",
                "ps-tab-elements", "ps-v3-elements-back", "ps-v3-account-group" }
                .Select(name => _root.Q<Button>(name)))
            .Where(button => button != null)
            .Distinct().ToArray();
        _root.RegisterCallback<GeometryChangedEvent>(_ => OnV3Geometry());
        _root.RegisterCallback<CustomStyleResolvedEvent>(_ =>
        {
            // The token is on this panel root, so the first pass cannot see the
            // phone floor until the root cascade resolves.
            if (_root.ClassListContains(FloorRailClass) != MenuTextStyles.PhoneFloorOn(_root))
            {
                LayoutV3();
            }
        }, TrickleDown.NoTrickleDown);
        // The first layout is deferred one tick so the root has a resolved size when it runs.
        _root.schedule.Execute(LayoutV3);
    }

    void ApplyV3Chrome()
    {
        PlayerStatsV3UI.Frame(_root);
        foreach (var close in _root.Query<Button>().ToList())
        {
            // A button counts as a close button when its text is the × glyph or it has the
            // ll-close-button class.
            if (close.text == "×" || close.ClassListContains("ll-close-button"))
            {
                PlayerStatsV3UI.Close(close);
            }
        }
        // These card classes get the panel frame, including the modals built by the tab views.
        foreach (var className in new[] { "ps-details-card", "ps-confirm-modal", "ps-breakdown-card",
            "ps-buff-modal-card", "v3-loading-card" })
        {
            foreach (var panel in _root.Query<VisualElement>(null, className).ToList())
            {
                PlayerStatsV3UI.Frame(panel, "panel");
            }
        }
        // Card titles and point row names are plain text, not framed labels.
        foreach (var title in _root.Query<Button>(null, "v3-card-title")
            .ToList().Concat(_root.Query<Button>(null, "ps-points-row-name").ToList()))
        {
            title.style.backgroundImage = StyleKeyword.None;
            title.RemoveFromClassList("v3-framed");
        }
    }

    (Rect, Rect, float, float, int, int, Rect, (string, bool, float, int, float)) V3LayoutKey() =>
        (_root.layout,
         _uiDocument != null && _uiDocument.rootVisualElement != null
            ? _uiDocument.rootVisualElement.layout : new Rect(),
         _uiDocument != null && _uiDocument.panelSettings != null ? _uiDocument.panelSettings.scale : 0f,
         UiScale.TextFactor, Screen.width, Screen.height, Screen.safeArea,
         (Assets.SimpleLocalization.LocalizationManager.Language, UsesPcPresentation,
          UiScale.Factor, _activeTab,
          _root.panel != null ? _root.panel.scaledPixelsPerPoint : 0f));

    void OnV3Geometry()
    {
        var previous = _v3LayoutKey;
        var current = V3LayoutKey();
        // Compares field by field. LayoutV3 stores the key it used, so the geometry events caused
        // by its own changes find the same key and stop here instead of looping.
        if (previous.Item1 == current.Item1 && previous.Item2 == current.Item2
            && previous.Item3 == current.Item3 && previous.Item4 == current.Item4
            && previous.Item5 == current.Item5 && previous.Item6 == current.Item6
            && previous.Item7 == current.Item7 && previous.Item8.Item1 == current.Item8.Item1
            && previous.Item8.Item2 == current.Item8.Item2 && previous.Item8.Item3 == current.Item8.Item3
            && previous.Item8.Item4 == current.Item8.Item4 && previous.Item8.Item5 == current.Item8.Item5)
        {
            return;
        }
        LayoutV3();
    }

    void LayoutV3()
    {
        // The panel scale is updated before anything is measured, because placement and touch
        // floors depend on it.
        UpdateV3PanelScale();
        V3LayoutPasses++;
        if (UsesPcPresentation)
        {
            LayoutPcPresentation();
        }
        else
        {
            ApplyV3SafeArea();
        }
        // With no width yet the key is reset to default, so the next geometry event is sure to
        // differ and lays out again.
        if (_root.layout.width <= 0f)
        {
            _v3LayoutKey = default;
            return;
        }
        _v3LayoutKey = V3LayoutKey();
        var phoneFloor = MenuTextStyles.PhoneFloorOn(_root);
        _root.EnableInClassList(FloorRailClass, phoneFloor);
        // Adding one scaled point keeps every floored control at least the touch
        // floor's physical size.
        if (_uiDocument.panelSettings != null)
        {
            // Example: at panel scale 0.5 a phone-floor button gets touch + 2 units, one physical
            // point past the floor. The Max with 0.01 keeps a zero scale from dividing by zero.
            var scale = _uiDocument.panelSettings.scale;
            var touch = UiScale.TouchFloor(scale);
            SizeV3FloorButtons(phoneFloor
                ? touch + 1f / Mathf.Max(scale, 0.01f)
                : 0f);
            if (_v3Help != null)
            {
                _v3Help.style.minWidth = _v3Help.style.minHeight = touch;
            }
            // The row floor, split, and rebirth controls take the bare touch floor, without the
            // extra point.
            FloorV3PointRows(touch);
            SizeV3PointsSplit();
            FloorRebirthButtons(touch);
            if (_v3Karma != null)
            {
                _v3Karma.style.minHeight = Mathf.Max(KarmaRowMinHeight,
                    touch + 1f / Mathf.Max(scale, 0.01f));
            }
        }
        // Only the screen-rendered presentation uses the short layout, below 500 units of root
        // height.
        var shortWindow = !UsesPcPresentation && _root.layout.height < 500f;
        _v3Desktop = UsesPcPresentation;
        _root.EnableInClassList("v3-short", shortWindow);
        _root.EnableInClassList("v3-desktop", _v3Desktop);
        SizeV3PointsRail();
        for (var index = 0; index < _tabButtons.Length; index++)
        {
            // On short windows and the phone floor the rail tabs show icons only, while the
            // tooltip keeps the full label. Index 1 keeps its text because that button sits in the
            // overview footer, not in the rail.
            _tabButtons[index].text = (shortWindow || phoneFloor) && index != 1 ? string.Empty : _v3TabLabels[index];
            _tabButtons[index].tooltip = _v3TabLabels[index];
            // The active tab gets the button frame. The overview tab keeps it while the elements
            // page is active.
            PlayerStatsV3UI.Frame(_tabButtons[index], index == _activeTab
                || (index == 0 && _activeTab == 1) ? "button" : "panel");
        }
        if (UsesPcPresentation || phoneFloor)
        {
            // Measured again after the tab texts above changed, because tab widths feed the rail's
            // minimum width.
            SizeV3PointsRail();
        }
        foreach (var pages in _v3Pages)
        {
            pages.Desktop = _v3Desktop;
            pages.Layout();
        }
        LayoutRebirthRows();
        _statsTab.LayoutV3(_uiDocument.panelSettings != null ? _uiDocument.panelSettings.scale : 0f);
        _accountTab.LayoutV3(_v3Desktop);
    }

    void OnPointNameGeometry()
    {
        // Zero until the first floor pass, so geometry events before LayoutV3 do nothing.
        if (_v3PointsTouch <= 0f)
        {
            return;
        }
        var key = (_v3PointsTouch, UiScale.TextFactor,
            _root.ClassListContains(FloorRailClass),
            Assets.SimpleLocalization.LocalizationManager.Language);
        // Refloors only when the floor, text scale, floor class, language or any name's width
        // differs from the last pass. Refloor changes heights and raises more geometry events, and
        // this check ends that chain.
        var changed = key != _v3PointRowsKey || _v3PointNameWidths.Length != _v3PointNames.Count;
        for (var index = 0; !changed && index < _v3PointNames.Count; index++)
        {
            changed = _v3PointNameWidths[index] != _v3PointNames[index].contentRect.width;
        }
        if (!changed)
        {
            return;
        }
        FloorV3PointRows(_v3PointsTouch);
    }

    void RememberPointRowsInputs()
    {
        // The same key tuple OnPointNameGeometry builds, recorded together with each name's
        // current width.
        _v3PointRowsKey = (_v3PointsTouch, UiScale.TextFactor,
            _root.ClassListContains(FloorRailClass),
            Assets.SimpleLocalization.LocalizationManager.Language);
        if (_v3PointNameWidths.Length != _v3PointNames.Count)
        {
            _v3PointNameWidths = new float[_v3PointNames.Count];
        }
        for (var index = 0; index < _v3PointNames.Count; index++)
        {
            _v3PointNameWidths[index] = _v3PointNames[index].contentRect.width;
        }
    }

    /// <summary>
    /// Holds every floored button at the touch size, or clears the floor when
    /// there is none.
    /// </summary>
    void SizeV3FloorButtons(float touch)
    {
        // An equal value does nothing, so repeated layout passes do not rewrite styles.
        if (Mathf.Approximately(_v3FloorTouch, touch))
        {
            return;
        }
        _v3FloorTouch = touch;
        // A zero floor writes StyleKeyword.Null, which clears the inline minimum and lets the
        // stylesheet value apply again.
        var minimum = touch > 0f ? new StyleLength(touch) : new StyleLength(StyleKeyword.Null);
        foreach (var button in _v3FloorButtons)
        {
            button.style.minWidth = button.style.minHeight = minimum;
        }
    }

    /// <summary>
    /// Large widths keep each point's meaning beside its own row. An optional
    /// second column appears only when the touch floor exceeds the row size.
    /// </summary>
    void FloorV3PointRows(float touch)
    {
        if (_v3PointsList == null)
        {
            return;
        }
        // This is a presentation fork: it does not change any point value,
        // selection, save command, or track ownership.
        var twoColumns = touch > PointsRowUnits;
        _v3PointsList.EnableInClassList("v3-points-two-columns", twoColumns);
        var rowUnits = Mathf.Max(PointsRowUnits, touch + 2f);
        var centeredIconTop = Mathf.Max(0f, (touch - PointIconUnits) * 0.5f);
        var iconTop = new StyleLength(twoColumns ? centeredIconTop : PointsRowIconTopUnits);
        StackV3PointControls(twoColumns, _root.ClassListContains(FloorRailClass));
        // Two-column units are finger/text floors, not the one-column row cell.
        // Stretching them back to rowUnits recreates the dead band between rows.
        var rowHeight = twoColumns ? new StyleLength(StyleKeyword.Auto) : new StyleLength(touch);
        // Stored before the loop, with the widths recorded, so the geometry events raised by these
        // style writes find matching inputs.
        _v3PointsTouch = touch;
        RememberPointRowsInputs();
        foreach (var name in _v3PointNames)
        {
            // In two columns a name can wrap, so its height is measured at its current content
            // width and can exceed the touch floor.
            var textHeight = twoColumns
                ? PlayerStatsV3UI.TextHeight(name, name.contentRect.width) : 0f;
            name.style.minHeight = Mathf.Max(touch, textHeight);
            name.style.height = rowHeight;
            // The row's minimum height is the larger of the row units and the name's text height
            // plus two.
            name.parent.style.minHeight = Mathf.Max(rowUnits, textHeight + 2f);
            name.parent.style.height = StyleKeyword.Auto;
            name.parent.style.flexGrow = 0f;
            name.parent.style.flexShrink = 0f;
            var icon = name.Q(null, "v3-icon");
            if (icon != null)
            {
                icon.style.top = iconTop;
            }
        }
    }

    /// <summary>
    /// Moves the point pads below the rows when stacked, or into the detail card
    /// otherwise; on the phone floor the small pads go to the footer. Moving the
    /// controls keeps labels localized and does not change point operations or their
    /// disabled state.
    /// </summary>
    void StackV3PointControls(bool stacked, bool phoneFloor)
    {
        // The Points split container; its parent is the page, and that page also holds the footer.
        var controls = _v3PointsList.parent;
        if (controls == null)
        {
            return;
        }
        var placeBelow = stacked && !phoneFloor;
        // Nothing moves when the stacked class and the pad placement already match the request.
        if (controls.ClassListContains("v3-points-stacked") == stacked && _v3PadsBelowPointRows == placeBelow)
        {
            return;
        }
        var detail = controls.Q(null, "ps-points-focus");
        if (detail == null)
        {
            return;
        }
        controls.EnableInClassList("v3-points-stacked", stacked);
        _v3PadsBelowPointRows = placeBelow;
        var target = placeBelow ? _v3PointsList : detail;
        // Searches from the page, since earlier passes may have moved pads into the list, the
        // detail card or the footer.
        foreach (var pads in controls.parent.Query(null, "ps-points-pad").ToList())
        {
            // On the phone floor the small pads go to the front of the points footer whatever the
            // stacking.
            if (phoneFloor && pads.ClassListContains("ps-points-pad-small"))
            {
                controls.parent.Q("ps-v3-points-footer").Insert(0, pads);
            }
            else if (pads.parent != target)
            {
                target.Add(pads);
            }
        }
    }

    /// <summary>
    /// Splits the Points width between the row list and the spend card, keeping
    /// the card at its readable floor.
    /// </summary>
    void SizeV3PointsSplit()
    {
        if (_v3PointsList == null)
        {
            return;
        }
        var controls = _v3PointsList.parent;
        if (controls == null || controls.layout.width <= 1f)
        {
            return;
        }
        // The column mode comes from the class FloorV3PointRows set, so this runs after that
        // method in LayoutV3.
        var twoColumns = _v3PointsList.ClassListContains("v3-points-two-columns");
        var available = controls.layout.width;
        // Twice the width, plus one in two-column mode, so a mode change at the same width still
        // counts as a change.
        var contentWidth = available * 2f + (twoColumns ? 1f : 0f);
        // The spend card is looked up again when it is missing or has moved out of the split. Its
        // geometry callback is registered on each newly found card, and the signature reset forces
        // the next write.
        if (_v3PointsFocus == null || _v3PointsFocus.parent != controls)
        {
            _v3PointsFocus = controls.Q(null, "ps-points-focus");
            if (_v3PointsFocus != null)
            {
                _v3PointsFocus.RegisterCallback<GeometryChangedEvent>(_ => SizeV3PointsSplit());
            }
            _v3PointsSplitSignature = 0f;
        }
        if (_v3PointsFocus == null)
        {
            return;
        }
        // Example at 960 px in one column: 430 is clamped to at most round(960 × 0.4) = 384, the
        // card gets max(300, 960 − 384 − 16) = 560. At 700 px the list is 280 and the card 404.
        var listWidth = twoColumns
            ? Mathf.Round(available * PointsListTwoColumnShare)
            : Mathf.Clamp(430f, PointsListMinUnits, Mathf.Round(available * PointsListMaxShare));
        // The list also gives way so the card keeps its 300 floor plus the gap; the list never
        // goes below zero.
        listWidth = Mathf.Max(0f, Mathf.Min(listWidth,
            Mathf.Round(available) - PointsRowGapUnits - PointsFocusFloor));
        var focusWidth = Mathf.Max(PointsFocusFloor, available - listWidth - PointsRowGapUnits);
        // Skips when both resolved widths are within 1 px and the signature matches, so this
        // method's own geometry callbacks do not loop.
        if (Mathf.Abs(_v3PointsList.resolvedStyle.width - listWidth) <= 1f
            && Mathf.Abs(_v3PointsFocus.resolvedStyle.width - focusWidth) <= 1f
            && Mathf.Approximately(contentWidth, _v3PointsSplitSignature))
        {
            return;
        }
        _v3PointsSplitSignature = contentWidth;
        _v3PointsList.style.minWidth = 0f;
        _v3PointsList.style.width = _v3PointsList.style.maxWidth = listWidth;
        _v3PointsList.style.flexShrink = 0f;
        _v3PointsFocus.style.flexGrow = 1f;
        _v3PointsFocus.style.flexBasis = 0f;
        _v3PointsFocus.style.minWidth = PointsFocusFloor;
    }

    void ApplyV3SafeArea()
    {
        // Only screen rendering is inset; a render texture target keeps its full rectangle.
        if (_uiDocument.panelSettings == null || _uiDocument.panelSettings.targetTexture != null)
        {
            return;
        }
        if (Screen.width <= 0 || Screen.height <= 0)
        {
            return;
        }
        // Screen.safeArea counts y from the bottom, so the top inset is height − yMax. Example:
        // height 1080 with yMax 1040 gives a 3.7% top inset.
        var safe = Screen.safeArea;
        _root.style.left = Length.Percent(100f * safe.xMin / Screen.width);
        _root.style.right = Length.Percent(100f * (Screen.width - safe.xMax) / Screen.width);
        _root.style.top = Length.Percent(100f * (Screen.height - safe.yMax) / Screen.height);
        _root.style.bottom = Length.Percent(100f * safe.yMin / Screen.height);
    }

    void RefreshV3Frame(int index)
    {
        if (_v3Title == null)
        {
            return;
        }
        // The overview page has its own longer title; every other page shows its tab label.
        _v3Title.text = index == 0
            ? PlayerStatsV3UI.Localize("ui.playerstats.overview.title", "Player overview")
            : _v3TabLabels[index];
        // The tier picker class is on only for page 5, and only when late tiers are on.
        _root.EnableInClassList("v3-tier-picker", index == 5 && DifficultyTable.LateTiersOn);
        _v3Name.text = _cache?.PlayerDisplayName ?? string.Empty;
        RefreshV3Vip();
        RefreshV3Karma();
        RefreshV3Points();
        // The active tab is part of the layout key, so a page change always gets a fresh layout
        // pass.
        LayoutV3();
    }

    void RefreshV3Karma()
    {
        if (_v3Karma == null)
        {
            return;
        }
        var karma = KarmaText.OwnKarma();
        var language = LocalizationManager.Language;
        // Only a new karma value or a new language rewrites the line.
        if (karma == _v3KarmaShown && language == _v3KarmaLanguage)
        {
            return;
        }
        _v3KarmaShown = karma;
        _v3KarmaLanguage = language;
        _v3Karma.text = KarmaText.Line(karma);
    }

    void ShowKarmaRules()
    {
        KarmaText.ShowRules(ObjectHelper.Current, KarmaText.OwnKarma(), 0);
    }

    void RefreshV3Vip()
    {
        if (_v3Vip == null)
        {
            return;
        }
        // The VIP line and the warning flag are recomputed from the VIP end time and time zone
        // against the current time.
        var (vipUntil, timeZone) = VipStatusText.Source();
        var now = VipStatusText.Now();
        var shown = VipStatusText.Shown(vipUntil);
        _v3Vip.text = VipStatusText.Line(vipUntil, timeZone, now);
        _v3Vip.EnableInClassList("v3-vip--off", !shown);
        _v3Vip.EnableInClassList("v3-vip--warn", shown && VipStatusText.Warn(vipUntil, timeZone, now));
        _v3VipEnd.text = VipStatusText.EndLine(vipUntil, timeZone, now);
        // The end line is hidden when it has no text.
        _v3VipEnd.style.display = _v3VipEnd.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void RefreshV3Points()
    {
        // The save status is refreshed first, so it updates even before the points line exists.
        RefreshV3SaveStatus();
        if (_v3Points == null)
        {
            return;
        }
        var pending = 0;
        // Sums pending points over the eight stat slots. Example: 12 free LP plus 3 free RP with 5
        // pending shows 10; the shown value never drops below zero.
        for (var stat = 0; stat < 8; stat++)
        {
            pending += _pointsSpendModel.TotalPending(stat);
        }
        _v3Points.text = _cache == null ? "—" : string.Format(
            PlayerStatsV3UI.Localize("ui.playerstats.v3.pointsavailable", "{0} points available"),
            Mathf.Max(0, _cache.FreeLevelPoints + _cache.FreeRebirthPoints - pending));
        SizeV3PointsRail();
    }

    /// <summary>
    /// The shell gives auto-width children an equal share. The state line
    /// needs its own column width so it reaches the visible panel edge without
    /// changing the fixed navigation column.
    /// </summary>
    void SizeV3PointsRail()
    {
        if (_v3Points == null || _v3Rail == null)
        {
            return;
        }
        var phoneFloor = _root.ClassListContains(FloorRailClass);
        // A short window that is not on the phone floor drops the rail minimum and lets the
        // stylesheet size it.
        if (!phoneFloor && _root.ClassListContains("v3-short"))
        {
            _v3Rail.style.minWidth = StyleKeyword.Null;
            return;
        }
        var pointsWidth = PlayerStatsV3UI.Measure(_v3Points, _v3Points.text).x;
        var markerStyle = _v3Points.resolvedStyle;
        var railStyle = _v3Rail.resolvedStyle;
        var markerChrome = markerStyle.paddingLeft + markerStyle.paddingRight
            + markerStyle.borderLeftWidth + markerStyle.borderRightWidth
            + markerStyle.marginLeft + markerStyle.marginRight;
        var railChrome = railStyle.paddingLeft + railStyle.paddingRight
            + railStyle.borderLeftWidth + railStyle.borderRightWidth;
        // The minimum is the points line's text width plus its padding, border and margin, plus
        // the rail's padding and border.
        var required = pointsWidth + markerChrome + railChrome;
        if (phoneFloor)
        {
            // On the phone floor the tab needs 46% of the rail width. Example: a 46-unit floor
            // needs 46 / 0.46 = 100 plus the rail chrome.
            required = Mathf.Max(required, _v3FloorTouch / FloorRailTabShare + railChrome);
        }
        if (UsesPcPresentation)
        {
            // Every tab label in the rail stays whole.
            foreach (var tab in _tabButtons)
            {
                if (tab.parent != _v3Rail)
                {
                    continue;
                }
                var tabWidth = PlayerStatsV3UI.Measure(tab, tab.text).x;
                // A width that is not finite is skipped, so it cannot poison the maximum.
                if (float.IsNaN(tabWidth) || float.IsInfinity(tabWidth))
                {
                    continue;
                }
                var tabStyle = tab.resolvedStyle;
                var tabChrome = tabStyle.paddingLeft + tabStyle.paddingRight
                    + tabStyle.borderLeftWidth + tabStyle.borderRightWidth
                    + tabStyle.marginLeft + tabStyle.marginRight;
                required = Mathf.Max(required, tabWidth + tabChrome + railChrome);
            }
        }
        // Rounded up, so the rounding cannot cut the widest label.
        _v3Rail.style.minWidth = Mathf.Ceil(required);
    }

    void BuildV3Overview()
    {
        var page = _tabContents[0];
        // The original rows are collected before the footer is added, so only they get the hidden
        // class.
        var rows = page.Children().ToArray();
        var footer = PlayerStatsV3UI.Element("ps-v3-overview-footer", "v3-footer");
        footer.Add(_tabButtons[1]);
        footer.Add(_root.Q<Button>("ps-show-buffs"));
        // The details button is hidden here; the new overview view built by the stats tab takes
        // its place.
        _root.Q<Button>("ps-show-details").style.display = DisplayStyle.None;
        foreach (var row in rows)
        {
            row.AddToClassList("v3-hidden");
        }
        _statsTab.BuildV3(page, footer, _root);
        page.Add(footer);
    }

    void BuildV3Details()
    {
        var groups = new[] { "combat", "attributes", "utility" };
        for (var groupIndex = 0; groupIndex < groups.Length; groupIndex++)
        {
            var group = groups[groupIndex];
            var detail = _root.Q("ps-details-" + group);
            // The combat group takes every catalog entry that is not in the attributes or utility
            // block.
            var entries = PlayerStatCatalog.Entries.Where(entry =>
                group == "attributes" ? entry.Block == PlayerStatBlock.Attributes
                : group == "utility" ? entry.Block == PlayerStatBlock.Utility
                : entry.Block != PlayerStatBlock.Attributes && entry.Block != PlayerStatBlock.Utility);
            var rows = new List<VisualElement>();
            foreach (var entry in entries)
            {
                // Each row is found by its stat key in lower case, with a "-label" child named
                // after the row.
                var row = _root.Q("ps-row-" + entry.Key.ToString().ToLowerInvariant());
                PlayerStatsV3UI.Bind(_localization,
                    row.Q<Label>(row.name + "-label"), () => PlayerStatsV3UI.StatLabel(entry));
                row.AddToClassList("v3-detail-stat");
                rows.Add(row);
                // Each line is a tap target naming the spec it is computed from,
                // so the wording lives next to the number. The gain line's own
                // button is a child and wins its taps.
                row.AddManipulator(new Clickable(() => _statsTab.ShowV3Source(entry.Key)));
            }
            // Detail pages use cells of 280 × 48 in two columns, with no gap between rows.
            var pages = new PlayerStatsV3Pages(detail, "ps-v3-detail-" + group,
                new Vector2(PointsListMinUnits, 48f), 2) { RowGap = 0f };
            pages.Localization = _localization;
            pages.SetItems(rows);
            _v3Pages.Add(pages);
        }
        // Each close button moves into its modal's title row, so the heading carries its own ×.
        var breakdownTitle = _root.Q("ps-breakdown-title").parent;
        breakdownTitle.Add(_root.Q<Button>("ps-breakdown-modal-close"));
        breakdownTitle.AddToClassList("v3-breakdown-heading");
        var buffTitle = _root.Q("ps-buff-modal-name").parent;
        buffTitle.Add(_root.Q<Button>("ps-buff-modal-close"));
        buffTitle.AddToClassList("v3-breakdown-heading");
    }

    void BuildV3Secondary()
    {
        // The points page is built before the training, elements and account pages; BuildV3Frame
        // gathers floor buttons only after all of them.
        BuildV3Points();
        BuildV3Training();
        BuildV3Elements();
        _accountTab.BuildV3(_tabContents[4], _root);
    }

    PlayerStatsV3Pages CardPages(VisualElement page, string name, float height, int columns = 4)
    {
        // Cells are 190 wide in three columns and 165 otherwise. Desktop heights: 138 becomes 170,
        // 136 becomes 160 and any other height 140; short rows are 88 or 96.
        var pages = new PlayerStatsV3Pages(page, name,
            new Vector2(columns == 3 ? 190f : 165f, height), columns);
        pages.Localization = _localization;
        pages.DesktopHeight = height == 138f ? 170 : height == 136f ? 160 : 140;
        pages.ShortRowHeight = columns == 3 ? 88 : 96;
        pages.FillShortRows = true;
        _v3Pages.Add(pages);
        return pages;
    }

    /// <summary>
    /// The size helper for each training card, keyed by the card element, read when the training
    /// pager asks for a card's height.
    /// </summary>
    readonly Dictionary<VisualElement, TrainingCardFit> _trainingCardFits = new Dictionary<VisualElement, TrainingCardFit>();

    void BuildV3Points()
    {
        var page = _tabContents[2];
        // One point card per spendable attribute, looked up by its key in lower case.
        var cards = PlayerStatCatalog.SpendableAttributeKeys
            .Select(key => _root.Q("ps-point-card-" + key.ToString().ToLowerInvariant())).ToList();
        var toolbar = PlayerStatsV3UI.Element("ps-v3-pools", "v3-toolbar");
        toolbar.Add(_root.Q<Button>("ps-pool-lp-option"));
        toolbar.Add(_root.Q<Button>("ps-pool-rp-option"));
        var footer = PlayerStatsV3UI.Element("ps-v3-points-footer", "v3-footer");
        foreach (var name in new[] { "ps-points-pending-summary", "ps-points-discard-btn", POINTS_SAVE_NAME, "ps-points-save-spinner" })
        {
            footer.Add(_root.Q(name));
        }
        // The page's original children are hidden before the toolbar, split and footer are added,
        // so only the new elements show.
        foreach (var child in page.Children())
        {
            child.style.display = DisplayStyle.None;
        }
        var split = PlayerStatsV3UI.Element("ps-points-split", "ps-points-split");
        var listColumns = PlayerStatsV3UI.Element("ps-points-list", "ps-points-list");
        page.Add(toolbar);
        page.Add(split);
        split.Add(listColumns);
        page.Add(footer);
        split.RegisterCallback<GeometryChangedEvent>(_ => SizeV3PointsSplit());
        listColumns.RegisterCallback<GeometryChangedEvent>(_ => SizeV3PointsSplit());
        _v3PointsList = listColumns;
        // The spend card is not in the split yet; clearing the field and the signature makes
        // SizeV3PointsSplit look it up and write widths later.
        _v3PointsFocus = null;
        _v3PointsSplitSignature = 0f;
        foreach (var card in cards)
        {
            card.RemoveFromClassList("ll-stat-card");
            card.RemoveFromClassList("ps-point-card");
            card.AddToClassList("ps-points-row");
            var name = card.Q<Button>(card.name + "-name");
            name.AddToClassList("ps-points-row-name");
            _v3PointNames.Add(name);
            name.RegisterCallback<GeometryChangedEvent>(_ => OnPointNameGeometry());
            // The icon is chosen by the card's index, which matches the key order the cards were
            // built in.
            name.Insert(0, PlayerStatsV3UI.Icon(PlayerStatsV3UI.StatIcon(
                PlayerStatCatalog.SpendableAttributeKeys[cards.IndexOf(card)])));
            var value = card.Q<Label>(card.name + "-value");
            var caption = card.Q<Label>(card.name + "-caption");
            var badge = card.Q<Label>(card.name + "-badge");
            // Copied to an array because the Add calls below move children while this loop walks
            // them.
            foreach (var child in card.Children().ToArray())
            {
                child.style.display = DisplayStyle.None;
            }
            if (caption != null)
            {
                caption.AddToClassList("ll-v3-note");
            }
            var numbers = PlayerStatsV3UI.Element("", "ps-points-row-numbers");
            numbers.Add(value);
            if (caption != null)
            {
                numbers.Add(caption);
            }
            // Add moves each existing element to the end, so the card becomes name, numbers,
            // badge.
            card.Add(name);
            card.Add(numbers);
            card.Add(badge);
            // The row's name and numbers are shown again after the loop above hid
            // every original child.
            name.style.display = DisplayStyle.Flex;
            numbers.style.display = DisplayStyle.Flex;
            value.style.display = DisplayStyle.Flex;
            if (caption != null)
            {
                caption.style.display = DisplayStyle.Flex;
            }
            // Cards join the list in key order, which keeps _v3PointNames and the rows aligned.
            listColumns.Add(card);
        }
        _pointsTrainingTab.Points.EnableV3();
        // Pending edits update the rail's points line and the save status.
        _pointsTrainingTab.Points.PresentationChanged = RefreshV3Points;
    }

    void BuildV3Training()
    {
        var page = _tabContents[3];
        var cards = PlayerStatCatalog.SpendableAttributeKeys
            .Select(key => _root.Q("ps-training-card-" + key.ToString().ToLowerInvariant())).ToList();
        foreach (var child in page.Children())
        {
            child.style.display = DisplayStyle.None;
        }
        // The hint depends on CombatTraining.ClientRulesOn; only the non-fight wording adds the
        // 9000 training cap note.
        var text = PlayerStatsV3UI.LocalizedLabel(_localization, () => CombatTraining.ClientRulesOn
            ? PlayerStatsV3UI.Localize("ui.playerstats.v3.traininghint.fights",
                "Kills train stats from your fight actions · Select an attribute for details.")
            : PlayerStatsV3UI.Localize("ui.playerstats.v3.traininghint",
                  "Training gains and EXP progress · Select an attribute for details.")
              + " · " + string.Format(
                  PlayerStatsV3UI.Localize("ui.playerstats.v3.trainingcap", "Max training level {0}"),
                  9000), "v3-description");
        text.name = "ps-v3-training-description";
        page.Add(text);
        var pages = CardPages(page, "ps-v3-training-grid", 136f);
        pages.SetItems(cards);
        foreach (var card in cards)
        {
            card.AddToClassList("v3-card");
            PlayerStatsV3UI.Frame(card, "panel");
            var name = card.Q<Label>(card.name + "-name");
            name.AddToClassList("v3-card-title");
            // An icon name of the form stat_X_attribute becomes X, and the heading uses
            // stat_training_X.
            var icon = PlayerStatsV3UI.StatIcon(PlayerStatCatalog.SpendableAttributeKeys[cards.IndexOf(card)])
                .Substring("stat_".Length).Replace("_attribute", "");
            var heading = PlayerStatsV3UI.Element("", "v3-card-heading");
            heading.Add(PlayerStatsV3UI.Icon("stat_training_" + icon));
            heading.Add(name);
            card.Insert(0, heading);
            var body = PlayerStatsV3UI.Element("", "v3-attribute-body");
            var current = PlayerStatsV3UI.Element("", "v3-attribute-current");
            var preview = PlayerStatsV3UI.Element("", "v3-attribute-preview");
            current.Add(card.Q<Label>(card.name + "-level"));
            current.Add(card.Q(null, "ll-progress-bar"));
            preview.Add(card.Q<Label>(card.name + "-gained"));
            preview.Add(card.Q<Label>(card.name + "-funnel"));
            body.Add(current);
            body.Add(preview);
            card.Add(body);
            // The fit keeps the heading, title and three rows, so the card's height can be
            // measured from them.
            _trainingCardFits[card] = new TrainingCardFit(card, heading, name,
                card.Q<Label>(card.name + "-level"), card.Q<Label>(card.name + "-gained"),
                card.Q<Label>(card.name + "-funnel"));
        }
        // The pager asks each card its height through TrainingCardContentHeight.
        pages.ItemContentHeight = TrainingCardContentHeight;
        if (cards.Count > 0)
        {
            // The funnel row's height tracks its wrapped width, which is known only at
            // layout time: when the cap note wraps, the row grows under the button and
            // hides the first attribute behind the pager.
            cards[0].Q<Label>(cards[0].name + "-funnel").RegisterCallback<GeometryChangedEvent>(_ => pages.Layout());
        }
    }

    /// <summary>
    /// Grows one training card to its rows' natural height plus its own frame, so a
    /// card whose funnel line wraps is taller than its siblings instead of pushing
    /// its last rows behind the page's pager. Zero for a card that is not fitted.
    /// </summary>
    float TrainingCardContentHeight(VisualElement card)
    {
        // A card without a registered fit reports zero.
        return _trainingCardFits.TryGetValue(card, out var fit) ? fit.ContentHeight() : 0f;
    }

    sealed class TrainingCardFit
    {
        readonly VisualElement card, heading;
        readonly Label title, level, gained, funnel;
        /// <summary>
        /// Record when the last shrink was made; a null fitText means the title is at its natural
        /// font.
        /// </summary>
        float fitFactor, fitRoom;
        string fitText;

        public TrainingCardFit(VisualElement card, VisualElement heading, Label title,
            Label level, Label gained, Label funnel)
        {
            this.card = card;
            this.heading = heading;
            this.title = title;
            this.level = level;
            this.gained = gained;
            this.funnel = funnel;
            title.RegisterCallback<GeometryChangedEvent>(_ => FitTitle());
        }

        /// <summary>
        /// Shrinks the title only when geometry proves it spilling out of its header.
        /// </summary>
        void FitTitle()
        {
            // The room is the heading's width to the right of where the title starts.
            var room = heading.layout.width - title.layout.x;
            if (fitText != null)
            {
                // A shrink made under the same text scale, text and room, give or take half a
                // unit, stays.
                if (fitFactor == UiScale.TextFactor && fitText == title.text && Mathf.Abs(fitRoom - room) < 0.5f)
                {
                    return;
                }
                // A font set by a previous fit is restored; the next geometry pass
                // judges the title again.
                title.style.fontSize = StyleKeyword.Null;
                fitText = null;
                return;
            }
            // Reached only with no shrink active, so the measurement is taken at the title's
            // natural font.
            var font = title.resolvedStyle.fontSize;
            var width = PlayerStatsV3UI.Measure(title, title.text).x;
            var shrunk = PlayerStatsPanelController.TrainingTitleFont(font, width, room);
            // A title that already fits is left unstyled.
            if (shrunk >= font)
            {
                return;
            }
            title.style.fontSize = shrunk;
            fitFactor = UiScale.TextFactor;
            fitRoom = room;
            fitText = title.text;
        }

        /// <summary>
        /// The laid-out height of <paramref name="element"/> plus its vertical margins.
        /// </summary>
        static float Outer(VisualElement element) => element.layout.height
            + element.resolvedStyle.marginTop + element.resolvedStyle.marginBottom;

        public float ContentHeight()
        {
            // Runs FitTitle first so the heading height reflects any shrink.
            FitTitle();
            var style = card.resolvedStyle;
            // Padding and border of the card plus the outer heights of the heading and three rows,
            // rounded up.
            return Mathf.Ceil(style.paddingTop + style.paddingBottom
                + style.borderTopWidth + style.borderBottomWidth
                + Outer(heading) + Outer(level) + Outer(gained) + Outer(funnel));
        }
    }

    void BuildV3Elements()
    {
        var page = _tabContents[1];
        var banner = _root.Q(null, "ps-elements-banner");
        // Six element cards; each reads its damage label, icon and the damage and resistance
        // sources by these names.
        var names = new[] { "fire", "ice", "poison", "blood", "chaos", "soul" };
        var cards = new List<VisualElement>();
        foreach (var element in names)
        {
            var card = PlayerStatsV3UI.Element("ps-v3-element-" + element, "v3-card v3-element-card");
            PlayerStatsV3UI.Frame(card, "panel");
            var heading = PlayerStatsV3UI.Element("", "v3-card-heading");
            heading.Add(PlayerStatsV3UI.Icon("stat_" + element + "_damage"));
            // The heading copies the damage label's text once, at build time.
            heading.Add(PlayerStatsV3UI.Label(_root.Q<Label>("ps-elem-dmg-" + element + "-label").text, "v3-heading"));
            card.Add(heading);
            var actions = PlayerStatsV3UI.Element("", "v3-element-actions");
            card.Add(actions);
            foreach (var kind in new[] { "dmg", "res" })
            {
                var source = _root.Q("ps-elem-" + kind + "-" + element);
                source.AddToClassList("v3-element-source");
                // The moved source's label is relabelled "Damage" or "Resistance" and shown, and
                // its own icon is hidden, since the card heading carries the element icon.
                source.Q<Label>(source.name + "-label").text = PlayerStatsV3UI.Localize(kind == "dmg" ? "ui.playerstats.v3.damage" : "ui.playerstats.v3.resistance", kind == "dmg" ? "Damage" : "Resistance");
                source.Q<Label>(source.name + "-label").style.display = DisplayStyle.Flex;
                source.Q(source.name + "-icon").AddToClassList("v3-hidden");
                actions.Add(source);
            }
            cards.Add(card);
        }
        foreach (var row in page.Children())
        {
            row.style.display = DisplayStyle.None;
        }
        banner.style.display = DisplayStyle.Flex;
        banner.AddToClassList("v3-element-banner");
        banner.Add(_root.Q<Label>("ps-title-elem-resist"));
        // Three columns of 108-unit cards; CardPages maps this height to 140 on desktop.
        var pages = CardPages(page, "ps-v3-elements-grid", 108f, 3);
        pages.SetItems(cards);
        var footer = PlayerStatsV3UI.Element("", "v3-footer");
        footer.Add(PlayerStatsV3UI.LocalizedButton(_localization,
            () => PlayerStatsV3UI.Localize("ui.playerstats.v3.back", "Back to Overview"),
            "ps-v3-elements-back", () => RequestSwitchTab(0)));
        footer.Add(_root.Q<Label>("ps-elements-empty-hint"));
        page.Add(footer);
        // The pager is appended after the back button and empty hint, so it ends the footer.
        footer.Add(pages.Pager);
    }

    static string R(string key, string fallback, params object[] args)
    {
        // Prefixes the key with the rebirth namespace and formats the localized or fallback text
        // with the arguments.
        return string.Format(PlayerStatsV3UI.Localize("ui.playerstats.rebirth." + key, fallback), args);
    }

    RebirthSnapshot ReadRebirth()
    {
        var data = _rebirthLive;
        var player = DifficultyPanelController.FindLocalPlayerStats();
        data.Player = player;
        // Every field is reset first. Without a player all values stay null and Dead stays false,
        // so Eligible is false.
        data.Level = data.Rebirths = null;
        data.Gold = data.Exp = null;
        data.InInstance = null;
        data.Dead = false;
        if (player == null)
        {
            return data;
        }
        var inventory = player.GetComponent<PlayerInventory>();
        var guild = player.GetComponent<PlayerGuild>();
        var death = player.GetComponent<PlayerDeath>();
        data.Level = player.PlayerLevel;
        data.Rebirths = player.Total_rebirths;
        data.Exp = player.CurrentEXP;
        // A missing inventory leaves Gold null and a missing guild leaves InInstance null; both
        // make Eligible false. A missing death component counts as alive.
        data.Gold = inventory == null ? (long?)null : inventory.Gold;
        data.InInstance = guild == null ? (bool?)null : guild.is_map_instance;
        data.Dead = death != null && death.isPlayerDead;
        return data;
    }

    void BuildRebirth(VisualElement page)
    {
        // The tier rule intro; it also measures the rows' font.
        _rebirthMeasure = PlayerStatsV3UI.LocalizedLabel(_localization,
            () => DifficultyPanelDetails.RebirthTierRule(DifficultyPanelDetails.StoryHuntsOn()),
            "v3-rebirth-intro");
        page.Add(_rebirthMeasure);
        var toolbar = PlayerStatsV3UI.Element("", "v3-toolbar");
        page.Add(toolbar);
        _rebirthRequirementsButton = PlayerStatsV3UI.LocalizedButton(_localization,
            () => R("requirements", "Requirements"), "ps-rebirth-requirements",
            () => { _rebirthChanges = false; _rebirthPages.CurrentPage = 0; _rebirthFingerprint = null; RefreshRebirth(); });
        toolbar.Add(_rebirthRequirementsButton);
        _rebirthChangesButton = PlayerStatsV3UI.LocalizedButton(_localization,
            () => R("changes", "What changes"), "ps-rebirth-changes",
            () => { _rebirthChanges = true; _rebirthPages.CurrentPage = 0; _rebirthFingerprint = null; RefreshRebirth(); });
        toolbar.Add(_rebirthChangesButton);
        _rebirthCount = PlayerStatsV3UI.Label(string.Empty, "v3-count");
        toolbar.Add(_rebirthCount);
        // Rebirth rows use cells of 250 × 64 in two columns; LayoutRebirthRows changes the row
        // height later.
        _rebirthPages = new PlayerStatsV3Pages(page, "ps-rebirth-rows", new Vector2(250f, 64f), 2);
        _rebirthPages.Localization = _localization;
        var footer = PlayerStatsV3UI.Element("", "v3-footer");
        page.Add(footer);
        _rebirthAction = PlayerStatsV3UI.LocalizedButton(_localization, () => R("action", "Rebirth"),
            "ps-rebirth-action", RequestRebirth);
        footer.Add(_rebirthAction);
        _rebirthStatus = PlayerStatsV3UI.Label(string.Empty, "v3-rebirth-status");
        footer.Add(_rebirthStatus);
        footer.Add(_rebirthPages.Pager);
        _rebirthModal = PlayerStatsV3UI.Element("ps-rebirth-confirm-modal", "ll-modal-shell");
        _rebirthModal.style.display = DisplayStyle.None;
        var backdrop = PlayerStatsV3UI.Element("", "ll-modal-backdrop");
        _rebirthModal.Add(backdrop);
        var card = PlayerStatsV3UI.Element("", "v3-modal");
        PlayerStatsV3UI.Frame(card, "panel");
        _rebirthModal.Add(card);
        var title = PlayerStatsV3UI.Element("", "v3-toolbar");
        card.Add(title);
        title.Add(PlayerStatsV3UI.LocalizedLabel(_localization, () => R("confirm", "Confirm rebirth"), "v3-title"));
        _rebirthConfirmClose = PlayerStatsV3UI.Button("×", "ps-rebirth-confirm-close", HideRebirthConfirmation);
        title.Add(_rebirthConfirmClose);
        _rebirthConfirmText = PlayerStatsV3UI.Label(string.Empty, "v3-rebirth-confirm-copy");
        card.Add(_rebirthConfirmText);
        var actions = PlayerStatsV3UI.Element("", "v3-footer");
        card.Add(actions);
        _rebirthCancel = PlayerStatsV3UI.LocalizedButton(_localization, () => R("cancel", "Cancel"),
            "ps-rebirth-cancel", HideRebirthConfirmation);
        actions.Add(_rebirthCancel);
        _rebirthConfirm = PlayerStatsV3UI.LocalizedButton(_localization, () => R("confirm", "Confirm rebirth"),
            "ps-rebirth-submit", SubmitRebirth);
        actions.Add(_rebirthConfirm);
        _root.Add(_rebirthModal);
        // Only the root's own detach drops the notice subscription; detach events from descendants
        // are ignored.
        _root.RegisterCallback<DetachFromPanelEvent>(evt =>
        {
            if (evt.target == _root)
            {
                StopObservingRebirthNotices();
            }
        });
        _rebirthPages.Grid.RegisterCallback<GeometryChangedEvent>(_ => LayoutRebirthRows());
        // Ticks every 250 ms while resumed but does work only on the rebirth page or while a reply
        // is awaited. It starts paused and SetWindowShown resumes it.
        _rebirthSchedule = page.schedule.Execute(() =>
        {
            if (_activeTab == 6 || _rebirthWaiting)
            {
                RefreshRebirth();
            }
        }).Every(REFRESH_INTERVAL_MS);
        _rebirthSchedule.Pause();
    }

    void RefreshRebirth()
    {
        if (_rebirthPages == null)
        {
            return;
        }
        // Nothing refreshes while the panel is closed, unless a reply is still outstanding.
        if (!_rebirthWaiting && !_shown)
        {
            return;
        }
        var data = ReadRebirth();
        // Success is a count above the one submitted, for example 5 read after 4 was submitted. A
        // null count compares false and keeps the wait.
        if (_rebirthWaiting && data.Rebirths > _rebirthSubmittedCount)
        {
            _rebirthWaiting = false;
            _rebirthRefusal = null;
            HideRebirthConfirmation();
            if (!_shown)
            {
                _rebirthSchedule?.Pause();
            }
            ArmoryLocalizationHelper.ShowWarning(ObjectHelper.Current,
                R("done", "Rebirth {0} complete.", PlayerStatsFormat.Flat(data.Rebirths.Value)));
        }
        // While shown and waiting, the notice subscription is kept, and one state request is sent
        // once 20 seconds pass.
        if (_rebirthWaiting && _root.panel != null && _shown)
        {
            ObserveRebirthNotices();
            if (!_rebirthStateRequested
                && Time.unscaledTime - _rebirthSubmittedAt > REBIRTH_REPLY_TIMEOUT_SECONDS)
            {
                _rebirthStateRequested = true;
                RequestRebirthState();
            }
        }
        else
        {
            _rebirthStateRequested = false;
        }
        // Confirm also needs no pending points, because the point buffer must be saved or
        // discarded before the rebirth is sent.
        var saving = _pointsSpendModel.State == SpendModelState.Saving;
        _rebirthAction.SetEnabled(data.Eligible && !saving && !_rebirthWaiting);
        _rebirthConfirm.SetEnabled(data.Eligible && !saving && !_rebirthWaiting
            && !_pointsSpendModel.HasPending());
        // Texts are rebuilt only when this key changes. It holds the snapshot, the wait and
        // timeout state, the saving flag, the refusal delegate, the review flag, the confirmed
        // count and the language.
        var textKey = (data.Level, data.Rebirths, data.Gold, data.InInstance, data.Exp, data.Dead,
            _rebirthWaiting, (_rebirthWaiting && Time.unscaledTime - _rebirthSubmittedAt > REBIRTH_REPLY_TIMEOUT_SECONDS, saving,
            _rebirthRefusal, _rebirthReviewOpen, _rebirthConfirmedCount, LocalizationManager.Language));
        if (textKey != _rebirthTextKey)
        {
            _rebirthTextKey = textKey;
            // Priority: the wait message, then the saving note, then a refusal, then the
            // availability reason.
            _rebirthStatus.text = _rebirthWaiting ? RebirthWaitMessage()
                : saving ? R("saving", "Wait for point changes to save.")
                : _rebirthRefusal?.Invoke() ?? RebirthAvailabilityMessage(data);
            _rebirthCount.text = data.Rebirths.HasValue
                ? R("count", "Rebirth {0}", PlayerStatsFormat.Flat(data.Rebirths.Value)) : "—";
            // The confirmation text is updated only while the review is open or a reply is
            // awaited.
            if (_rebirthReviewOpen || _rebirthWaiting)
            {
                _rebirthConfirmText.text = RebirthConfirmationText(data);
            }
        }
        _rebirthRequirementsButton.EnableInClassList("v3-selected", !_rebirthChanges);
        _rebirthChangesButton.EnableInClassList("v3-selected", _rebirthChanges);
        // The rows depend only on these values and the view; an equal fingerprint keeps them and
        // only lays out again if the font changed.
        var fingerprint = (data.Level, data.Rebirths, data.Gold, data.InInstance, data.Exp, _rebirthChanges);
        if (_rebirthFingerprint.Equals(fingerprint))
        {
            if (_rebirthMeasure.resolvedStyle.fontSize != _rebirthLaidFont)
            {
                LayoutRebirthRows();
            }
            return;
        }
        _rebirthFingerprint = fingerprint;
        var rows = new List<VisualElement>();
        if (_rebirthChanges)
        {
            BuildRebirthOutcomes(data, rows);
        }
        else
        {
            rows.Add(RebirthRow("level", R("level", "Level 150"),
                data.Level.HasValue ? data.Level.Value + " / 150" : "—",
                data.Level.HasValue
                    ? (data.Level.Value >= 150 ? R("met", "Requirement met")
                        : R("needlevel", "Gain {0} more levels", 150 - data.Level.Value))
                    : R("unavailable", "Unavailable")));
            rows.Add(RebirthRow("gold", R("gold", "250,000 gold"),
                data.Gold.HasValue ? PlayerStatsFormat.Flat(data.Gold.Value) : "—",
                data.Gold.HasValue
                    ? (data.Gold.Value >= 250000 ? R("met", "Requirement met")
                        : R("needgold", "Need {0} more gold", PlayerStatsFormat.Flat(250000 - data.Gold.Value)))
                    : R("goldunknown", "Gold balance unavailable")));
        }
        // SetItems can reset the pager, so the page shown before is restored. One more layout runs
        // next tick, after the new rows have a size.
        var page = _rebirthPages.CurrentPage;
        _rebirthPages.SetItems(rows);
        LayoutRebirthRows();
        _rebirthPages.CurrentPage = page;
        _rebirthPages.Grid.schedule.Execute(LayoutRebirthRows);
    }

    string RebirthAvailabilityMessage(RebirthSnapshot data)
    {
        // Reasons are checked in this order: dead, level, gold, rebirth maximum, location.
        // Example: level 149 alive gives "Gain 1 more levels". The review prompt appears only when
        // every check passes.
        if (data.Dead)
        {
            return R("dead", "You cannot rebirth while dead.");
        }
        if (!data.Level.HasValue)
        {
            return R("unavailable", "Unavailable");
        }
        if (data.Level.Value < 150)
        {
            return R("needlevel", "Gain {0} more levels", 150 - data.Level.Value);
        }
        if (!data.Gold.HasValue)
        {
            return R("goldunknown", "Gold balance unavailable");
        }
        if (data.Gold.Value < 250000)
        {
            return R("needgold", "Need {0} more gold", PlayerStatsFormat.Flat(250000 - data.Gold.Value));
        }
        if (!data.Rebirths.HasValue)
        {
            return R("unavailable", "Unavailable");
        }
        if (data.Rebirths >= 9000)
        {
            return R("maximum", "Maximum reached");
        }
        if (!data.InInstance.HasValue)
        {
            return R("locationunknown", "Location unavailable");
        }
        if (data.InInstance.Value)
        {
            return R("leave", "Leave the instance first");
        }
        return R("review", "Review the changes before you confirm.");
    }

    /// <summary>
    /// Holds every rebirth control at the touch floor; a row holding one keeps
    /// that floor only when it exceeds 52.
    /// </summary>
    void FloorRebirthButtons(float touch)
    {
        if (_rebirthPages == null)
        {
            return;
        }
        _rebirthPages.SetPagerTouchFloor(touch);
        // Rows keep a touch-floor minimum only above 52; a smaller floor clears the row minimum
        // and leaves the stylesheet value.
        var minimum = touch > 52f ? new StyleLength(touch) : new StyleLength(StyleKeyword.Null);
        foreach (var button in new[] { _rebirthRequirementsButton, _rebirthChangesButton,
            _rebirthAction, _rebirthCancel, _rebirthConfirm, _rebirthConfirmClose })
        {
            button.style.minHeight = touch;
            button.parent.style.minHeight = minimum;
        }
        _rebirthConfirmClose.style.minWidth = touch;
    }

    void LayoutRebirthRows()
    {
        if (_rebirthPages == null)
        {
            return;
        }
        var width = _rebirthPages.Grid.contentRect.width;
        // The rows wrap their long money line, so the step and the row height
        // depend on the text measuring against a real font size.
        if (width <= 0f || _rebirthMeasure == null || _rebirthMeasure.resolvedStyle.fontSize <= 0f)
        {
            return;
        }
        _rebirthLaidFont = _rebirthMeasure.resolvedStyle.fontSize;
        // Columns are floor(width / 250) clamped to 1..2. Example: width 520 gives 2 columns of
        // (520 − 8) / 2 = 256; width 400 gives 1 column of 400.
        var columns = Mathf.Clamp(Mathf.FloorToInt(width / 250f), 1, 2);
        var cellWidth = (width - 8 * (columns - 1)) / columns;
        _rebirthPages.RowGap = UsesPcPresentation ? 8f : 0f;
        // The row height is the tallest row as its labels wrap at the cell width,
        // never below the presentation's floor.
        var height = UsesPcPresentation ? 80f : 64f;
        foreach (var row in _rebirthPages.Grid.Children())
        {
            // Each row starts from 4 (short window) or 8 and adds each label's measured height,
            // rounded up, plus 2.
            var measured = _root.ClassListContains("v3-short") ? 4f : 8f;
            foreach (var label in row.Query<Label>().ToList())
            {
                // Measured with the intro label's font at the cell width.
                measured += Mathf.Ceil(_rebirthMeasure.MeasureTextSize(label.text, cellWidth,
                    VisualElement.MeasureMode.Exactly, 0f, VisualElement.MeasureMode.Undefined).y) + 2f;
            }
            height = Mathf.Max(height, measured);
        }
        _rebirthPages.ContentRowHeight = height;
        _rebirthPages.Layout();
    }

    VisualElement RebirthRow(string name, string label, string value, string reason = null)
    {
        var row = PlayerStatsV3UI.Element("ps-rebirth-row-" + name, "v3-rebirth-row");
        row.Add(PlayerStatsV3UI.Label(label, "v3-muted"));
        row.Add(PlayerStatsV3UI.Label(value, ""));
        if (reason != null)
        {
            row.Add(PlayerStatsV3UI.Label(reason, "v3-muted"));
        }
        return row;
    }

    void BuildRebirthOutcomes(RebirthSnapshot data, List<VisualElement> rows)
    {
        // A further rebirth is shown only with a known count below 9000; a known count at the
        // maximum says no further rebirth.
        var available = data.Rebirths.HasValue && data.Rebirths < 9000;
        var current = data.Rebirths ?? 0;
        var next = current + 1;
        var unknown = R("unavailable", "Unavailable");
        var nofurther = R("nofurther", "No further rebirth");
        rows.Add(RebirthRow("next", R("next", "Next rebirth"),
            available ? PlayerStatsFormat.Flat(next) : data.Rebirths.HasValue ? nofurther : unknown));
        rows.Add(RebirthRow("quality", R("quality", "Quality cap"), available
            ? TierRewardRules.QualityMaxForRebirth(current) + " → " + TierRewardRules.QualityMaxForRebirth(next)
            : unknown));
        rows.Add(RebirthRow("points", R("points", "Rebirth points"),
            available ? R("basepoints", "{0} base points", 10) : unknown));
        // The multiplier is 1 + 0.04 per rebirth; example: from 5 rebirths it reads 1.20× → 1.24×.
        rows.Add(RebirthRow("multiplier", R("multiplier", "Attribute multiplier"),
            available ? R("multipliervalue", "{0}× → {1}× before gear mods",
                (1d + current * (double)0.04f).ToString("F2"),
                (1d + next * (double)0.04f).ToString("F2")) : unknown));
        rows.Add(RebirthRow("retained", R("retained", "What stays"),
            R("retainedvalue", "Rebirth-point allocations and training stay.")));
        rows.Add(RebirthRow("conversion", R("conversion", "Extra point conversion"),
            R("conversionrule",
                "After rebirth 30: 10% of level points above level 150; maximum 150.")));
        // The carried EXP and the resulting level need both a further rebirth and a known EXP;
        // otherwise the general rule text is shown.
        rows.Add(RebirthRow("carry", R("carry", "EXP carry"),
            available && data.Exp.HasValue ? PlayerStatsFormat.Flat(
                ProgressionLimits.CarriedExpOnRebirth(data.Exp.Value, current))
                : R("carryrule", "From rebirth 30, EXP above one level-150 cost carries forward.")));
        rows.Add(RebirthRow("resultlevel", R("resultlevel", "Level after rebirth"),
            available && data.Exp.HasValue ? PlayerStatsFormat.Flat(ProgressionLimits.LevelFromExp(
                ProgressionLimits.ExpAfterRebirth(data.Exp.Value, current), next))
                : R("expunknown", "EXP preview unavailable")));
        rows.Add(RebirthRow("levelpoints", R("levelpoints", "Level points"),
            R("levelpointsrule", "Allocations reset. Your new level sets the point pool.")));
        rows.Add(RebirthRow("equipment", R("equipment", "Equipment and location"),
            R("equipmentrule", "Gear is unequipped. Return to the first teleport stone.")));
        var milestone = R("nomilestone", "No title or icon milestone");
        if (available)
        {
            // A negative tier means the next rebirth reaches no milestone, and the default text
            // stays.
            var tier = ProgressionLimits.MilestoneTierForRebirth(next);
            if (tier >= 0)
            {
                var title = TitleDefinitions.GetTitle(ProgressionLimits.MilestoneTitleId(tier));
                milestone = title != null ? TitleCollectionText.Name(title) : unknown;
                // The icon note appears when the next milestone's icon index differs from the icon
                // of the highest tier reached at the current count.
                if (ProgressionLimits.MilestoneIconIndex(ProgressionLimits.HighestMilestoneTierReached(current))
                    != ProgressionLimits.MilestoneIconIndex(tier))
                {
                    milestone += " · " + R("iconchange", "Nameplate icon changes");
                }
            }
        }
        rows.Add(RebirthRow("milestone", R("milestone", "Milestone reward"), available ? milestone : unknown));
        rows.Add(RebirthRow("gems", R("gems", "Gems"), R("nogems", "No gem reward")));
    }

    string RebirthWaitMessage()
    {
        // The same 20-second threshold RefreshRebirth uses, so the status and the modal agree.
        return Time.unscaledTime - _rebirthSubmittedAt > REBIRTH_REPLY_TIMEOUT_SECONDS
            ? R("unconfirmed", "No rebirth update received. The request is unconfirmed.")
            : R("waiting", "Waiting for the server reply…");
    }

    string RebirthConfirmationText(RebirthSnapshot data)
    {
        if (_rebirthWaiting)
        {
            return RebirthWaitMessage();
        }
        if (_rebirthRefusal != null)
        {
            return _rebirthRefusal();
        }
        // Uses the count recorded at review, not the live one, so the text describes the rebirth
        // the player chose to review.
        var current = _rebirthConfirmedCount;
        return R("confirmcost", "Spend 250,000 gold to reach rebirth {0}?", current + 1) + "\n"
            + R("confirmbenefit", "Quality cap {0} → {1} · {2} base rebirth points",
                TierRewardRules.QualityMaxForRebirth(current),
                TierRewardRules.QualityMaxForRebirth(current + 1),
                10) + "\n"
            + R("confirmchanges", "Level-point allocations reset. Gear is unequipped. Return to the first teleport stone.") + "\n"
            + (data.Exp.HasValue ? R("resultlevelvalue", "Level after rebirth: {0}",
                ProgressionLimits.LevelFromExp(ProgressionLimits.ExpAfterRebirth(data.Exp.Value, current), current + 1)) : R("expunknown", "EXP preview unavailable"));
    }

    void RequestRebirth()
    {
        if (_rebirthWaiting)
        {
            return;
        }
        if (_pointsSpendModel.State == SpendModelState.Saving) { WarnSavingInProgress(); return; }
        // Pending points open the discard modal; confirming it discards them and runs this method
        // again.
        if (_pointsSpendModel.HasPending()) { ShowDiscardModal(RequestRebirth); return; }
        var data = ReadRebirth();
        if (!data.Eligible)
        {
            // An ineligible snapshot just refreshes the page, so the reason appears in the status
            // line.
            RefreshRebirth();
            return;
        }
        _rebirthRefusal = null;
        // Notices are observed from the review on, so a refusal that arrives quickly after submit
        // is not missed.
        ObserveRebirthNotices();
        _rebirthConfirmedPlayer = data.Player;
        _rebirthConfirmedCount = data.Rebirths.Value;
        _rebirthReviewOpen = true;
        // Bound, so a language change re-renders the open review from live data.
        _localization.Bind(_rebirthConfirmText, () => RebirthConfirmationText(ReadRebirth()));
        _rebirthModal.style.display = DisplayStyle.Flex;
        _rebirthModal.BringToFront();
        RefreshRebirth();
    }

    void SubmitRebirth()
    {
        // Submits only from an open review with no wait, no save and no pending points.
        if (!_rebirthReviewOpen || _rebirthWaiting || _pointsSpendModel.State == SpendModelState.Saving
            || _pointsSpendModel.HasPending())
        {
            return;
        }
        var data = ReadRebirth();
        // The player or count must still match what was reviewed; otherwise the review closes and
        // the page shows the current state.
        if (!data.Eligible || data.Player != _rebirthConfirmedPlayer
            || data.Rebirths != _rebirthConfirmedCount)
        {
            HideRebirthConfirmation();
            RefreshRebirth();
            return;
        }
        ObserveRebirthNotices();
        _rebirthRefusal = null;
        // The wait fields are set before the command is sent, so the reply checks in
        // RefreshRebirth have a baseline.
        _rebirthWaiting = true;
        _rebirthSubmittedAt = Time.unscaledTime;
        _rebirthSubmittedCount = data.Rebirths.Value;
        _rebirthStateRequested = false;
        if (data.Player != null)
        {
            data.Player.CmdRebirthNow(0);
        }
        _rebirthConfirmText.text = R("waiting", "Waiting for the server reply…");
        RefreshRebirth();
    }

    void RequestRebirthState()
    {
        // The request goes to the player recorded at review, with the submitted count.
        if (_rebirthConfirmedPlayer != null)
        {
            _rebirthConfirmedPlayer.CmdRequestRebirthState(_rebirthSubmittedCount);
        }
    }

    void ResetRebirthSession()
    {
        // Clears every rebirth wait and review field and closes the modal.
        _rebirthWaiting = false;
        _rebirthRefusal = null;
        _rebirthConfirmedPlayer = null;
        _rebirthFingerprint = null;
        _rebirthStateRequested = false;
        HideRebirthConfirmation();
    }

    void ObserveRebirthNotices()
    {
        var source = ObjectHelper.Current?.NotificationHandler;
        // Does nothing when already subscribed to the current handler; otherwise it moves the
        // subscription to the current one, which may be null.
        if (_rebirthNoticeSource == source)
        {
            return;
        }
        StopObservingRebirthNotices();
        _rebirthNoticeSource = source;
        if (_rebirthNoticeSource != null)
        {
            _rebirthNoticeSource.ServerNoticeReceived += OnRebirthServerNotice;
        }
    }

    void StopObservingRebirthNotices()
    {
        if (_rebirthNoticeSource != null)
        {
            _rebirthNoticeSource.ServerNoticeReceived -= OnRebirthServerNotice;
        }
        _rebirthNoticeSource = null;
    }

    void OnRebirthServerNotice(string key, Func<string> resolve)
    {
        // Only a notice in the mapped rebirth refusal set ends the wait.
        if (!_rebirthWaiting || resolve == null)
        {
            return;
        }
        var refusal = RebirthRefusalText(key, resolve);
        if (refusal == null)
        {
            return;
        }
        _rebirthWaiting = false;
        // A hidden panel no longer needs the rebirth schedule once the wait is over.
        if (!_shown)
        {
            _rebirthSchedule?.Pause();
        }
        _rebirthRefusal = refusal;
        RefreshRebirth();
    }

    static Func<string> RebirthRefusalText(string key, Func<string> resolve)
    {
        // Each key is one the server rejects the rebirth command with; any other
        // notice this client hears is not treated as a rebirth refusal.
        switch (key)
        {
            // Most keys pass the server's resolved text through. hunt_required, notcharged,
            // unavailable and travel_blocked use local rebirth texts instead.
            case "ui.rebirth.error.hunt_required": return () => R("unavailable", "Unavailable");
            case "ui.rebirth.error.dead": return resolve;
            case "ui.rebirth.error.level_low": return resolve;
            case "ui.rebirth.error.gold_low": return resolve;
            case "ui.rebirth.error.in_instance": return resolve;
            case "ui.rebirth.error.maximum": return resolve;
            case "ui.inventory.full": return resolve;
            // The charge was refused: this rebirth failed, and the warning replaces the
            // perpetual Waiting.
            case "ui.playerstats.rebirth.notcharged": return () => R("notcharged", "Rebirth failed. Not charged. Try again.");
            case "server.gold.ledger.not_saved": return resolve;
            case "ui.playerstats.rebirth.unavailable": return () => R("blocked", "You cannot rebirth right after a fight with a player. Wait a moment, then try again.");
            case "ui.orb.travel_blocked": return () => R("orbs", "You cannot rebirth while you carry orbs. Deliver them first.");
            default: return null;
        }
    }

    void HideRebirthConfirmation()
    {
        // Closing the review also drops the notice subscription; RefreshRebirth takes it again
        // while a reply is awaited.
        StopObservingRebirthNotices();
        _rebirthReviewOpen = false;
        if (_rebirthModal != null)
        {
            _rebirthModal.style.display = DisplayStyle.None;
        }
    }
    void TickCountdown()
    {
        // Runs each second while the stats page is active, as set by SetCountdownActive.
        _statsTab.TickCountdown(_cache);
    }

    void SetCountdownActive(bool active)
    {
        // The schedule may still be null before binding, hence the null checks.
        if (active) _countdownSchedule?.Resume();
        else _countdownSchedule?.Pause();
    }


    void BindTabs()
    {
        // The five base tabs in page order; BuildCharacterFrame grows both arrays to seven before
        // the click handlers below are attached.
        _tabButtons = new[]
        {
            _root.Q<Button>("ps-tab-stats"),
            _root.Q<Button>("ps-tab-elements"),
            _root.Q<Button>(POINTS_TAB_NAME),
            _root.Q<Button>("ps-tab-training"),
            _root.Q<Button>("ps-tab-account")
        };
        _tabContents = new[]
        {
            _root.Q<VisualElement>("ps-content-stats"),
            _root.Q<VisualElement>("ps-content-elements"),
            _root.Q<VisualElement>("ps-content-points"),
            _root.Q<VisualElement>("ps-content-training"),
            _root.Q<VisualElement>("ps-content-account")
        };
        SetText(_tabButtons[0], "ui.playerstats.tab.stats", "Stats");
        SetText(_tabButtons[1], "ui.playerstats.tab.elements", "Elements");
        SetText(_tabButtons[2], "ui.playerstats.tab.points.short", "Points");
        SetText(_tabButtons[3], "ui.playerstats.subview.training", "Training");
        SetText(_tabButtons[4], "ui.playerstats.tab.account", "Account");
        BuildCharacterFrame();
        for (var index = 0; index < _tabButtons.Length; index++)
        {
            // A copy of the index per iteration, so each click handler opens its own page.
            var capturedIndex = index;
            _tabButtons[index].clicked += () => RequestSwitchTab(capturedIndex);
        }
    }

    void BindLocalization()
    {
        // One localization key per tab index 0..6, in the order of _tabButtons.
        var keys = new[] { "ui.playerstats.overview.tab", "ui.playerstats.tab.elements", "ui.playerstats.tab.points.short", "ui.playerstats.subview.training", "ui.guild.tab.statistics", "ui.difficulty.title", "ui.guild.members.col.rebirth" };
        for (var index = 0; index < _tabButtons.Length; index++)
        {
            var captured = index; var fallback = _v3TabLabels[index];
            // Each bound text function also stores its result in _v3TabLabels, which LayoutV3 uses
            // when it sets or blanks the button text.
            _localization.Bind(_tabButtons[index], () => _v3TabLabels[captured] = PlayerStatsV3UI.Localize(keys[captured], fallback));
        }
        // Applies every binding at once, so the labels are localized before the first show.
        _localization.Refresh();
    }

    void RefreshLanguage()
    {
        if (_v3Title == null)
        {
            return;
        }
        // Every pager's current page is saved before refreshing, because rebuilding their items
        // can reset them.
        var pageBearing = new List<PlayerStatsV3Pages>(_v3Pages);
        pageBearing.AddRange(_statsTab.LocalizationPages);
        pageBearing.AddRange(_accountTab.LocalizationPages);
        if (_rebirthPages != null) { pageBearing.Add(_rebirthPages); }
        var pages = pageBearing.ConvertAll(page => page.CurrentPage);
        // The cached summary decodes at Setup, so a live switch re-renders from the
        // cache.
        _statsTab.InvalidateLocalizedCache();
        RefreshCachedTabs();
        RefreshV3Frame(_activeTab);
        _statsTab.RefreshLanguage();
        _elementsTab.RefreshLanguage();
        _pointsTrainingTab.Points.RefreshLanguage();
        _pointsTrainingTab.Training.RefreshLanguage();
        _accountTab.RefreshLanguage();
        _breakdown.RefreshLanguage();
        // Both rebirth keys are cleared so the texts and rows are rebuilt in the new language.
        _rebirthFingerprint = null;
        _rebirthTextKey = null;
        RefreshRebirth();
        // Each pager returns to the page it showed before the switch.
        for (var index = 0; index < pages.Count; index++) { pageBearing[index].CurrentPage = pages[index]; }
        // Close buttons get a localized tooltip after every language switch.
        foreach (var close in _root.Query<Button>(null, "v3-close").ToList())
        {
            close.tooltip = PlayerStatsV3UI.Localize("ui.beta.close", "Close");
        }
    }

    /// <summary>
    /// One entry for tab navigation. A save in flight keeps the open page.
    /// </summary>
    void RequestSwitchTab(int index)
    {
        // Asking for the page already shown does nothing, not even a refresh.
        if (index == _activeTab)
        {
            return;
        }
        if (_pointsSpendModel.State == SpendModelState.Saving) { WarnSavingInProgress(); return; }
        SwitchTab(index);
    }

    /// <summary>
    /// Show one content area and hide every other by index, clearing anything a
    /// detail page left stacked above.
    /// </summary>
    void SwitchTab(int index)
    {
        // The difficulty page without tier access falls back to the stats page.
        if (index == 5 && !HasTierPanelAccess)
        {
            index = 0;
        }
        // Details are hidden before the page changes, so no modal from the old page shows above
        // the new one.
        HideDetails();
        _activeTab = index;
        for (var i = 0; i < _tabButtons.Length; i++)
        {
            _tabButtons[i].EnableInClassList("ll-tab-selected", i == index);
            _tabContents[i].style.display = i == index ? DisplayStyle.Flex : DisplayStyle.None;
        }
        RefreshActiveTab();
        // The page was just refreshed, so its dirty flag is cleared.
        if (index < _tabDirty.Length) { _tabDirty[index] = false; }
        RefreshCharacterPage(index);
        // The countdown ticks only on the stats page.
        SetCountdownActive(index == 0);
    }

    void OnCacheChanged(PlayerStatsCacheSection section)
    {
        // While hidden, changes only set a flag; the next OpenInternal does a full refresh.
        if (!_shown)
        {
            _changedWhileHidden = true;
            return;
        }
        RefreshTierPanelAccess();
        MarkTabDirty(section);
        if (section == PlayerStatsCacheSection.Points)
        {
            // Unsaved edits are reclamped into the new pool only while no save is running.
            if (_pointsSpendModel.State == SpendModelState.Idle)
            {
                // Pending edits are clamped to the new free level and rebirth pools, but only
                // while no save is in flight.
                _pointsSpendModel.Reclamp(_cache.FreeLevelPoints, _cache.FreeRebirthPoints);
            }
            RefreshV3Points();
        }
        // The spinner ends when this player's own stat sheet exists.
        if (section == PlayerStatsCacheSection.Sheet && !_sheetEverArrived)
        {
            _sheetEverArrived = true;
            HideLoadingSpinner();
            RefreshAll();
        }
        // A new spend result ends the save in HandleSpendResult.
        if (section == PlayerStatsCacheSection.SpendResult) { HandleSpendResult(); }
    }

    void MarkTabDirty(PlayerStatsCacheSection section)
    {
        // Each cache section dirties only the pages that show it. A sheet change dirties stats and
        // points; buff changes need a full stats refresh; vitals need only a light one.
        switch (section)
        {
            case PlayerStatsCacheSection.Sheet:
                _tabDirty[0] = true;
                _statsFullDirty = true;
                _tabDirty[2] = true;
                break;
            case PlayerStatsCacheSection.SkillBuffs:
            case PlayerStatsCacheSection.ScrollBuffs:
                _tabDirty[0] = true;
                _statsFullDirty = true;
                break;
            case PlayerStatsCacheSection.Vitals:
                _tabDirty[0] = true;
                break;
            case PlayerStatsCacheSection.Elements:
                _tabDirty[1] = true;
                break;
            case PlayerStatsCacheSection.Points:
            case PlayerStatsCacheSection.Training:
                _tabDirty[2] = true;
                _tabDirty[3] = true;
                break;
            case PlayerStatsCacheSection.Account:
                _tabDirty[4] = true;
                break;
            default:
                // An unlisted section dirties every page and forces a full stats refresh.
                for (var index = 0; index < _tabDirty.Length; index++) { _tabDirty[index] = true; }
                _statsFullDirty = true;
                break;
        }
    }

    void OnScheduledRefresh()
    {
        // The account page's "updated" label is refreshed on every tick, dirty or not.
        if (_activeTab == 4) { _accountTab.RefreshUpdatedLabel(); }
        if (_activeTab >= _tabDirty.Length) { return; }
        if (!_tabDirty[_activeTab]) { return; }
        _tabDirty[_activeTab] = false;
        // A stats page dirtied only by vitals updates the header and vitals alone, without a full
        // stats rebuild.
        if (_activeTab == 0 && !_statsFullDirty)
        {
            RefreshHeader();
            _statsTab.RefreshVitals(_cache);
            _breakdown.RefreshLanguage();
            return;
        }
        RefreshActiveTab();
    }

    void RefreshAll()
    {
        // Tier access is checked before the pages refresh, so a lost difficulty page falls back
        // first.
        RefreshTierPanelAccess();
        RefreshCachedTabs();
        RefreshCharacterPage(_activeTab);
    }

    void RefreshCachedTabs()
    {
        RefreshHeader();
        _statsTab.Refresh(_cache);
        _statsFullDirty = false;
        _elementsTab.Refresh(_cache);
        _pointsTrainingTab.RefreshBoth(_cache);
        _accountTab.Refresh(_cache);
        _breakdown.RefreshLanguage();
        // Every page was just refreshed, so every dirty flag is cleared.
        Array.Clear(_tabDirty, 0, _tabDirty.Length);
    }

    void RefreshHeader()
    {
        _header.Refresh(_cache, false);
        // The header shows its updating state while the cache reports a protocol mismatch.
        _header.SetUpdating(_cache != null && _cache.ProtocolMismatch);
    }

    void RefreshActiveTab()
    {
        RefreshHeader();
        // Pages 5 and 6 have no case; for them only the header and breakdown refresh here.
        switch (_activeTab)
        {
            case 0: _statsTab.Refresh(_cache); _statsFullDirty = false; break;
            case 1: _elementsTab.Refresh(_cache); break;
            case 2: _pointsTrainingTab.Refresh(_cache); break;
            case 3: _pointsTrainingTab.Training.Refresh(_cache); break;
            case 4: _accountTab.Refresh(_cache); break;
        }
        _breakdown.RefreshLanguage();
    }

    /// <summary>
    /// Restores the one-time shell at the session boundary without changing any
    /// remembered preference. The next explicit entry rebuilds from cache.
    /// </summary>
    public static void CloseForSessionEnd()
    {
        if (Instance == null)
        {
            return;
        }
        // Does nothing when no panel exists.
        Instance.CloseForSessionEndInternal();
    }

    void BindLoadingSpinner()
    {
        _loadingSpinner = _root.Q<VisualElement>("ps-loading-spinner");
        _loadingSpinnerIcon = _root.Q<VisualElement>("ps-loading-spinner-icon");
        _loadingSpinnerLabel = _root.Q<Label>("ps-loading-spinner-label");
        _loadingRetryBtn = _root.Q<Button>("ps-loading-retry-btn");
        SetText(_loadingRetryBtn, "ui.playerstats.loading.retry", "Retry");
        _loadingRetryBtn.clicked += OnRetryClicked;
        // Every 50 ms; paused until ShowLoadingSpinner resumes it.
        _spinSchedule = _root.schedule.Execute(SpinIcon).Every(50);
        _spinSchedule.Pause();
    }

    void ShowLoadingSpinner()
    {
        if (_loadingSpinner == null) { return; }
        // Brought to the front so the loader sits above any layer that claimed
        // the top of this document.
        _loadingSpinner.BringToFront();
        _loadingSpinner.style.display = DisplayStyle.Flex;
        _loadingRetryBtn.style.display = DisplayStyle.None;
        SetText(_loadingSpinnerLabel, "ui.playerstats.loading", "Loading your stats...");
        // Any earlier timeout is stopped before a new one starts, so only one runs.
        StopLoadingTimeout();
        _loadingTimeoutRoutine = StartCoroutine(LoadingTimeoutRoutine());
        _spinSchedule?.Resume();
    }

    void SpinIcon()
    {
        if (_loadingSpinnerIcon == null) { return; }
        // A protocol mismatch replaces the spinner with the update message and stops it.
        if (_cache != null && _cache.ProtocolMismatch) { ShowProtocolMismatchMessage(); return; }
        // Example: 18° per 50 ms tick is 20 ticks, one full turn per second.
        _spinnerAngle = (_spinnerAngle + 18f) % 360f;
        _loadingSpinnerIcon.style.rotate = new StyleRotate(new Rotate(new Angle(_spinnerAngle, AngleUnit.Degree)));
    }

    /// <summary>
    /// The first open of a session has nothing on the client until the sheet arrives, and
    /// this coroutine is the only thing that ends the spinner when it never does.
    /// </summary>
    IEnumerator LoadingTimeoutRoutine()
    {
        // Realtime wait, so a paused time scale does not stretch the timeout.
        yield return new WaitForSecondsRealtime(FIRST_LOAD_TIMEOUT_SECONDS);
        _loadingTimeoutRoutine = null;
        // A sheet that arrived in time leaves the spinner alone; OnCacheChanged has already hidden
        // it.
        if (_sheetEverArrived) { yield break; }
        if (_cache != null && _cache.ProtocolMismatch)
        {
            ShowProtocolMismatchMessage();
            yield break;
        }
        SetText(_loadingSpinnerLabel, "ui.playerstats.loading.timeout", "No server reply. Try again.");
        _loadingRetryBtn.style.display = DisplayStyle.Flex;
    }

    void ShowProtocolMismatchMessage()
    {
        StopLoadingTimeout();
        _spinSchedule?.Pause();
        _loadingRetryBtn.style.display = DisplayStyle.None;
        SetText(_loadingSpinnerLabel, "ui.playerstats.protocolmismatch", "Update your game to continue.");
    }

    void OnRetryClicked()
    {
        // Renews the cache subscription before the spinner and timeout restart.
        _cache?.Resubscribe(Time.unscaledTime);
        ShowLoadingSpinner();
    }

    void HideLoadingSpinner()
    {
        StopLoadingTimeout();
        _spinSchedule?.Pause();
        if (_loadingSpinner != null) { _loadingSpinner.style.display = DisplayStyle.None; }
    }

    void StopLoadingTimeout()
    {
        if (_loadingTimeoutRoutine != null)
        {
            StopCoroutine(_loadingTimeoutRoutine);
            _loadingTimeoutRoutine = null;
        }
    }

    void OnSaveRequested()
    {
        // Spends the model flags as large open a confirm modal first; its Spend button calls
        // SaveNow.
        if (_pointsSpendModel.NeedsConfirm())
        {
            ShowLargeSpendModal();
            return;
        }
        SaveNow();
    }

    void SaveNow()
    {
        var player = DifficultyPanelController.FindLocalPlayerStats();
        if (player == null)
        {
            Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerStatsPanelController][SaveNow] No local PlayerStats found.");
            return;
        }
        // The save starts before the command is sent. CheckSaveTimeout and a spend result are the
        // two ways it ends.
        _pointsSpendModel.BeginSave(Time.unscaledTime);
        _pointsSpendModel.BuildCommandArrays(out int[] lvl, out int[] rebirth);
        player.CmdSaveCustomStats(lvl, rebirth);
        _saveTimeoutSchedule?.Resume();
        RefreshActiveTab();
    }

    void CheckSaveTimeout()
    {
        // The model decides whether the save has run too long; until then each 500 ms tick does
        // nothing.
        if (!_pointsSpendModel.CheckTimedOut(Time.unscaledTime))
        {
            return;
        }
        _saveTimeoutSchedule?.Pause();
        RefreshActiveTab(); // buttons re-enable, reconcile still in progress
        // The warning uses text resolved once, while the save-failure modal binds a function so it
        // can re-localize.
        var message = ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.playerstats.save.timeout", "No server reply. Try again.");
        ShowV3SaveFailure(() => ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.playerstats.save.timeout", "No server reply. Try again."));
        ArmoryLocalizationHelper.ShowWarning(ObjectHelper.Current, message, true);
    }

    /// <summary>
    /// The spend result last handled. ReconcileSaveState compares against it so a reopen does not
    /// apply an old result twice.
    /// </summary>
    StatSpendResultDto _handledSpendResult;

    void HandleSpendResult()
    {
        // Nothing happens without a result in the cache.
        var result = _cache.LastSpendResult;
        if (result == null)
        {
            return;
        }
        // The last LP/RP result stays in the cache until replaced; remembering it lets
        // a reopen tell an old reply from a new one.
        _handledSpendResult = result;
        _saveTimeoutSchedule?.Pause();
        // The result's accepted flag and free pools complete the save in the model.
        _pointsSpendModel.CompleteSave(result.accepted, result.freeLevelPoints, result.freeRebirthPoints);
        RefreshActiveTab();
        var message = result.accepted
            ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.stats.save.cofirmed", "Saved")
            : ArmoryLocalizationHelper.LocalizeWithFallback(result.reasonKey, "The spend was refused.");
        if (!result.accepted)
        {
            ShowV3SaveFailure(() => ArmoryLocalizationHelper.LocalizeWithFallback(
                result.reasonKey, "The spend was refused."));
        }
        ArmoryLocalizationHelper.ShowWarning(ObjectHelper.Current, message, !result.accepted);
    }

    void OnDiscardClicked()
    {
        // With nothing pending the discard button does nothing.
        if (!_pointsSpendModel.HasPending())
        {
            return;
        }
        ShowDiscardModal(RefreshActiveTab);
    }

    void BindDiscardModal()
    {
        _discardModal = _root.Q<VisualElement>("ps-discard-modal");
        _discardTitle = _root.Q<Label>("ps-discard-title");
        _discardBody = _root.Q<Label>("ps-discard-body");
        _discardConfirmBtn = _root.Q<Button>("ps-discard-confirm-btn");
        _discardCancelBtn = _root.Q<Button>("ps-discard-cancel-btn");
        SetText(_discardTitle, "ui.playerstats.discard.title", "Discard unsaved points?");
        SetText(_discardBody, "ui.playerstats.discard.body", "Your pending LP/RP changes have not been saved.");
        SetText(_discardConfirmBtn, "ui.playerstats.discard.confirm", "Discard");
        SetText(_discardCancelBtn, "ui.playerstats.discard.cancel", "Keep editing");
        _discardConfirmBtn.clicked += () =>
        {
            // The modal closes and points are discarded before the continuation runs, so the
            // continuation sees an empty buffer.
            _discardModal.style.display = DisplayStyle.None;
            _pointsSpendModel.Discard();
            _pendingDiscardAction?.Invoke();
        };
        _discardCancelBtn.clicked += () => _discardModal.style.display = DisplayStyle.None;
    }

    void ShowDiscardModal(Action onConfirmed)
    {
        // A newer request replaces any earlier continuation.
        _pendingDiscardAction = onConfirmed;
        _discardModal.style.display = DisplayStyle.Flex;
    }

    void WarnSavingInProgress()
    {
        ArmoryLocalizationHelper.ShowWarning(ObjectHelper.Current,
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.playerstats.save.inprogress", "Saving... please wait."));
    }
    void ReconcileSaveState()
    {
        // Only matters when the panel reopens during a save.
        if (_pointsSpendModel.State != SpendModelState.Saving)
        {
            return;
        }
        var result = _cache?.LastSpendResult;
        // A result that arrived while the panel was hidden completes the save now.
        if (result != null && result != _handledSpendResult)
        {
            HandleSpendResult();
            return;
        }
        // CloseInternal paused the timeout check, so it resumes for the save still in flight.
        _saveTimeoutSchedule?.Resume();
    }


    void CloseForSessionEndInternal()
    {
        // Rebirth state and pending points are cleared before the window closes.
        ResetRebirthSession();
        ResetPointsSpendModel();
        HideModals();
        CloseInternal();
        // Marks the session changed, so the next OpenInternal rebuilds from the cache.
        _changedWhileHidden = true;
    }

    /// <summary>
    /// Inner windows only. They are self-scoping to this document, so the close
    /// path reaches them no matter which page they were opened from.
    /// </summary>
    void HideModals()
    {
        // The save status is hidden and its waiting flag cleared; RefreshV3SaveStatus shows it
        // again if a save is still running.
        if (_v3SaveStatus != null) { _v3SaveStatus.style.display = DisplayStyle.None; }
        _v3Waiting = false;
        HideDetails();
        // Clearing the continuation means a discard modal closed here cannot later run a stale
        // action.
        _pendingDiscardAction = null;
        if (_discardModal != null) { _discardModal.style.display = DisplayStyle.None; }
        if (_largeSpendModal != null) { _largeSpendModal.style.display = DisplayStyle.None; }
        _breakdown.Hide();
        _statsTab.HideBuffModal();
    }

    void BindLargeSpendModal()
    {
        _largeSpendModal = _root.Q<VisualElement>("ps-largespend-modal");
        _largeSpendTitle = _root.Q<Label>("ps-largespend-title");
        _largeSpendBody = _root.Q<Label>("ps-largespend-body");
        _largeSpendConfirmBtn = _root.Q<Button>("ps-largespend-confirm-btn");
        _largeSpendCancelBtn = _root.Q<Button>("ps-largespend-cancel-btn");
        SetText(_largeSpendTitle, "ui.playerstats.largespend.title", "Confirm spend");
        SetText(_largeSpendConfirmBtn, "ui.playerstats.largespend.confirm", "Spend");
        SetText(_largeSpendCancelBtn, "ui.playerstats.largespend.cancel", "Cancel");
        _largeSpendConfirmBtn.clicked += () =>
        {
            _largeSpendModal.style.display = DisplayStyle.None;
            SaveNow();
        };
        _largeSpendCancelBtn.clicked += () => _largeSpendModal.style.display = DisplayStyle.None;
    }

    void ShowLargeSpendModal()
    {
        var total = 0;
        // Sums pending level and rebirth points over the eight stat slots; example: 3 LP and 2 RP
        // pending on one stat give 5.
        for (var stat = 0; stat < 8; stat++)
        {
            total += _pointsSpendModel.PendingLevel(stat) + _pointsSpendModel.PendingRebirth(stat);
        }
        // Bound so the count is formatted again on a language change; invariant culture keeps the
        // number format fixed.
        _localization.Bind(_largeSpendBody, () => string.Format(
            CultureInfo.InvariantCulture,
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.stats.confirm.large", "Spend {0} points?"),
            total));
        _largeSpendModal.style.display = DisplayStyle.Flex;
    }

    void SetText(TextElement element, string key, string fallback)
    {
        // A missing element is skipped, so an absent name in the tree does not stop the binding.
        if (element != null)
        {
            _localization.Bind(element, () => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback));
        }
    }

    void BuildV3SaveStatus()
    {
        _v3SaveStatus = PlayerStatsV3UI.Element("ps-v3-save-status", "ll-modal-shell");
        _v3SaveStatus.style.display = DisplayStyle.None;
        _v3SaveStatus.Add(PlayerStatsV3UI.Element("", "ll-modal-backdrop"));
        var card = PlayerStatsV3UI.Element("", "v3-modal");
        _v3SaveStatus.Add(card);
        PlayerStatsV3UI.Frame(card, "panel");
        _v3SaveTitle = PlayerStatsV3UI.Label(string.Empty, "v3-title");
        card.Add(_v3SaveTitle);
        _v3SaveMessage = PlayerStatsV3UI.Label(string.Empty, "v3-description");
        card.Add(_v3SaveMessage);
        // The return button only closes the modal; it is hidden while a save is in progress.
        _v3SaveReturn = PlayerStatsV3UI.LocalizedButton(_localization,
            () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.playerstats.tab.points.short", "Points"),
            "ps-v3-save-return", () => _v3SaveStatus.style.display = DisplayStyle.None);
        card.Add(_v3SaveReturn);
        _root.Add(_v3SaveStatus);
    }

    void RefreshV3SaveStatus()
    {
        if (_v3SaveStatus == null)
        {
            return;
        }
        var saving = _pointsSpendModel.State == SpendModelState.Saving;
        // While saving, the modal shows the in-progress text without a return button, in front of
        // other layers.
        if (saving)
        {
            _localization.Bind(_v3SaveTitle, () => ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.playerstats.points.save", "Save"));
            _v3SaveMessage.text = ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.playerstats.save.inprogress", "Saving... please wait.");
            _v3SaveReturn.style.display = DisplayStyle.None;
            _v3SaveStatus.BringToFront();
            _v3SaveStatus.style.display = DisplayStyle.Flex;
        }
        else if (_v3Waiting)
        {
            _v3SaveStatus.style.display = DisplayStyle.None;
        }
        _v3Waiting = saving;
    }

    void ShowV3SaveFailure(Func<string> message)
    {
        if (_v3SaveStatus == null)
        {
            return;
        }
        // The failure modal is not the waiting state, so RefreshV3Save status leaves it up until
        // the return button closes it.
        _v3Waiting = false;
        _localization.Bind(_v3SaveTitle, () => ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.playerstats.points.save", "Save"));
        _localization.Bind(_v3SaveMessage, message);
        _v3SaveReturn.style.display = DisplayStyle.Flex;
        _v3SaveStatus.BringToFront();
        _v3SaveStatus.style.display = DisplayStyle.Flex;
    }

    void EnsureV3PanelSettings()
    {
        if (_uiDocument == null || _uiDocument.panelSettings == null)
        {
            return;
        }
        // A render-texture target keeps the shared settings; only screen rendering gets its own
        // clone.
        if (_uiDocument.panelSettings.targetTexture != null)
        {
            return;
        }
        // A clone is made once per distinct original settings asset; an older clone is released
        // first.
        if (_uiDocument.panelSettings != _v3OwnedSettings)
        {
            ReleaseV3PanelSettings();
            _v3OriginalSettings = _uiDocument.panelSettings;
            _v3OwnedSettings = UiScale.CreateSettings(_v3OriginalSettings);
            _v3OwnedSettings.name = "Player Stats display settings";
            // DontSave keeps the runtime clone out of saved scenes and assets.
            _v3OwnedSettings.hideFlags = HideFlags.DontSave;
            ConfigureV3PanelScale(_v3OwnedSettings, Screen.width, Screen.height);
            _uiDocument.panelSettings = _v3OwnedSettings;
        }
        UpdateV3PanelScale();
    }

    void UpdateV3PanelScale()
    {
        if (_v3OwnedSettings == null)
        {
            return;
        }
        var viewport = new Vector2Int(Screen.width, Screen.height);
        // Reconfigures only when the screen size or UI factor changed since the last call.
        if (viewport == _v3ScaleViewport && Mathf.Approximately(_v3ScaleFactor, UiScale.Factor))
        {
            return;
        }
        _v3ScaleViewport = viewport;
        _v3ScaleFactor = UiScale.Factor;
        ConfigureV3PanelScale(_v3OwnedSettings, viewport.x, viewport.y);
    }

    static void ConfigureV3PanelScale(PanelSettings settings, int width, int height)
    {
        // Only the width is used to configure the menu scale.
        UiScale.ConfigureMenu(settings, width);
    }

    void ReleaseV3PanelSettings()
    {
        if (_v3OwnedSettings == null)
        {
            return;
        }
        // The original settings come back only if the document still uses the clone.
        if (_uiDocument != null && _uiDocument.panelSettings == _v3OwnedSettings)
        {
            _uiDocument.panelSettings = _v3OriginalSettings;
        }
        Destroy(_v3OwnedSettings);
        _v3OwnedSettings = null;
        _v3OriginalSettings = null;
        _v3ScaleViewport = default;
    }

    void Awake()
    {
        // A second instance destroys its own GameObject and leaves the first as Instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        EnsureRuntimeDocument();
    }

    void OnDisable()
    {
        // The rebirth schedule is paused even during a wait, and the cache events are dropped; the
        // changed flag forces a full refresh on the next open.
        CloseInternal();
        _rebirthSchedule?.Pause();
        UnsubscribeCacheEvents();
        _changedWhileHidden = true;
    }

    void OnDestroy()
    {
        ReleaseV3PanelSettings();
        _localization?.Dispose();
        // Releases this object's cache subscription and event handler before the singleton clears.
        _cache?.ReleaseSubscription(this);
        UnsubscribeCacheEvents();
        if (Instance == this) { Instance = null; }
    }

    /// <summary>Clears the panel's saved per-character choices (visible stat rows and
    /// account category highlights) so the next setup shows the defaults again. Writes
    /// PlayerPrefs directly rather than calling the tab Clear, so it needs no panel to be
    /// open; an open panel is told to reload through ReloadSavedChoices.</summary>
    public static void ResetSavedChoices()
    {
        PlayerPrefs.DeleteKey("PlayerStats.VisibleStats.v1");
        PlayerPrefs.DeleteKey("PlayerStats.AccountHighlights.v1");
        PlayerPrefs.Save();
        // Character pins are reset along with the PlayerPrefs keys; ReloadSavedChoices then
        // reloads them and, if bound, the two tabs.
        CharacterPins.Reset();
        ReloadSavedChoices();
    }

    public static void ReloadSavedChoices()
    {
        CharacterPins.Reload();
        // Pins reload always; the stats and account tabs reload only when the panel has been
        // bound.
        if (Instance == null || !Instance._bound)
        {
            return;
        }
        Instance._statsTab.LoadPreferences("PlayerStats.VisibleStats.v1");
        Instance._accountTab.LoadHighlightPreferences("PlayerStats.AccountHighlights.v1");
    }

    /// <summary>
    /// Opens with the global cache, keeping the current page.
    /// </summary>
    public static void Open() => GetOrCreate().OpenInternal(PlayerStatsCache.Instance);

    public static void Close()
    {
        // Closes directly, with no unsaved-points prompt; pending edits stay in the spend model.
        if (Instance != null) { Instance.CloseInternal(); }
    }

    /// <summary>The × the panel's own Close button runs, in either presentation.</summary>
    public static void RequestClose()
    {
        // The same path the × button takes, asking first about unsaved points.
        if (Instance != null) { Instance.OnCloseClicked(); }
    }

    /// <summary>True only while the panel is shown.</summary>
    public static bool IsOpen => Instance != null && Instance._root != null && Instance._shown;

    /// <summary>The panel is bound, has been shown at least once, is hidden now,
    /// and its root is still attached to a panel.</summary>
    public static bool IsBuilt =>
        Instance != null && Instance._bound && Instance._hasBeenShown
            && !Instance._shown && Instance._root != null && Instance._root.panel != null;

    /// <summary>
    /// Shows or hides without tearing down the panel. It stays queryable and
    /// keeps its working draft across a hide / show cycle.
    /// </summary>
    void SetWindowShown(bool shown)
    {
        // The flag is set even when there is no root yet, so the open state stays consistent with
        // the caller.
        _shown = shown;
        if (_root == null)
        {
            return;
        }
        var keptParent = _root.parent;
        if (shown)
        {
            _root.style.display = DisplayStyle.Flex;
            // Marked only once the root is visible; IsBuilt reads this flag.
            _hasBeenShown = true;
            KeptWindow.Show(keptParent);
            _vipSchedule?.Resume();
            _rebirthSchedule?.Resume();
        }
        else
        {
            _vipSchedule?.Pause();
            // A hidden panel keeps the rebirth schedule running while a reply is awaited, so the
            // result is still seen.
            if (!_rebirthWaiting)
            {
                _rebirthSchedule?.Pause();
            }
            KeptWindow.Hide(keptParent);
        }
    }

    void Update()
    {
        // Escape closes only the open panel instance, and only while the items window is closed
        // and this window wins the escape claim.
        if (Instance == this && IsOpen && !ItemsWindowController.IsOpen && Input.GetKeyDown(KeyCode.Escape)
            && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
        {
            OnCloseClicked();
        }
    }

    public void Setup(PlayerStatsCache cache, int[] presetPendingLevel = null, int[] presetPendingRebirth = null)
    {
        // Unlike OpenInternal, this resets the draft and modals, applies the presets, and always
        // starts on the stats page.
        EnsureRuntimeDocument();
        BindOnce();
        if (!_bound)
        {
            return;
        }
        ResetPointsSpendModel();
        HideModals();
        // Changing caches drops the old Changed handler first, so SubscribeCacheEvents attaches to
        // the new cache.
        if (_cache != cache) { UnsubscribeCacheEvents(); }
        _cache = cache;
        SubscribeCacheEvents();
        // The sheet counts as arrived when the cache's main damage is non-zero.
        _sheetEverArrived = cache != null && cache.SheetMainDamage != 0;
        HideLoadingSpinner();
        ApplyPendingPreset(cache, presetPendingLevel, presetPendingRebirth);
        _pointsTrainingTab.ResetToPoints();
        RefreshAll();
        SwitchTab(0);
        SetWindowShown(true);
    }

    /// <summary>
    /// The panel's own close: unsaved points ask before closing.
    /// </summary>
    void OnCloseClicked()
    {
        CloseWithAction(null);
    }

    void CloseWithAction(Action next)
    {
        // A save in flight refuses to close; pending points ask first, and the continuation runs
        // only after the discard.
        if (_pointsSpendModel.State == SpendModelState.Saving) { WarnSavingInProgress(); return; }
        if (_pointsSpendModel.HasPending()) { ShowDiscardModal(() => { CloseInternal(); next?.Invoke(); }); return; }
        CloseInternal(); next?.Invoke();
    }

    static PlayerStatsPanelController GetOrCreate()
    {
        if (Instance == null)
        {
            // Looks for an existing panel, inactive ones included, before creating a new
            // GameObject.
            Instance = FindFirstObjectByType<PlayerStatsPanelController>(
                FindObjectsInactive.Include);
        }
        if (Instance == null)
        {
            Instance = new GameObject("PlayerStatsPanelRuntime").AddComponent<PlayerStatsPanelController>();
        }
        // A found panel may be inactive; it is activated before use.
        if (!Instance.gameObject.activeSelf)
        {
            Instance.gameObject.SetActive(true);
        }
        return Instance;
    }

    /// <summary>
    /// Clears the model through CompleteSave(true, 0, 0).
    /// </summary>
    void ResetPointsSpendModel() => _pointsSpendModel.CompleteSave(true, 0, 0);

    void ApplyPendingPreset(PlayerStatsCache cache, int[] presetLevel, int[] presetRebirth)
    {
        if (cache == null)
        {
            return;
        }
        // Covers the eight stat slots; null arrays, short arrays and zeros are skipped, and each
        // value is set against the current free pool.
        for (var i = 0; i < 8; i++)
        {
            if (presetLevel != null && i < presetLevel.Length && presetLevel[i] != 0)
            {
                _pointsSpendModel.SetPendingLevel(i, presetLevel[i], cache.FreeLevelPoints);
            }
            if (presetRebirth != null && i < presetRebirth.Length && presetRebirth[i] != 0)
            {
                _pointsSpendModel.SetPendingRebirth(i, presetRebirth[i], cache.FreeRebirthPoints);
            }
        }
    }

    void EnsureRuntimeDocument()
    {
        // Order matters: the document, then shared panel settings, then the owned clone, then the
        // tree asset.
        if (_uiDocument == null) { _uiDocument = GetComponent<UIDocument>(); }
        if (_uiDocument == null) { _uiDocument = gameObject.AddComponent<UIDocument>(); }
        if (_uiDocument.panelSettings == null) { _uiDocument.panelSettings = ObjectHelper.FindSharedPanelSettings(); }
        EnsureV3PanelSettings();
        if (_uiDocument.visualTreeAsset == null) { _uiDocument.visualTreeAsset = Resources.Load<VisualTreeAsset>(PANEL_ASSET_NAME); }
        if (_uiDocument.visualTreeAsset == null)
        {
            Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerStatsPanelController][EnsureRuntimeDocument] PlayerStatsPanel.uxml was not found.");
        }
        // Sorting order 100 for the panel document.
        _uiDocument.sortingOrder = 100;
    }

    void BindOnce()
    {
        if (_bound)
        {
            // Later calls only put the retained tree back under the document root.
            RestoreRetainedTree();
            return;
        }
        // The panel root is the element named ps-panel in the document; without it nothing is
        // bound and _bound stays false.
        _root = _uiDocument.rootVisualElement.Q<VisualElement>("ps-panel");
        if (_root == null)
        {
            Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerStatsPanelController][BindOnce] ps-panel root not found.");
            return;
        }
        // Bound detached from the document, then put back at its slot.
        var host = _root.parent;
        var slot = host.IndexOf(_root);
        _root.RemoveFromHierarchy();
        try
        {
            BindDetachedTree();
            _bound = true;
        }
        finally
        {
            // Reinsert even when the bind fails: the document root must never lose
            // its child while this panel object lives.
            host.Insert(slot, _root);
        }
    }

    /// <summary>
    /// Puts the retained panel back under the document root when it was removed,
    /// replacing any fresh copy there. The old panel keeps its working draft.
    /// </summary>
    void RestoreRetainedTree()
    {
        var host = _uiDocument.rootVisualElement;
        // Already attached means nothing to do.
        if (host.Contains(_root))
        {
            return;
        }
        // A fresh ps-panel in the document is replaced at its slot by the retained one; with none,
        // the retained root is appended to the document root.
        var keeping = host.Q<VisualElement>("ps-panel");
        var restored = keeping?.parent ?? host;
        var slot = keeping != null ? restored.IndexOf(keeping) : restored.childCount;
        if (keeping != null)
        {
            keeping.RemoveFromHierarchy();
        }
        restored.Insert(slot, _root);
    }

    void BindDetachedTree()
    {
        // Hidden until something shows it.
        _root.style.display = DisplayStyle.None;
        // Created first, because every SetText and view binding below registers with it.
        _localization = new LocalizedVisualTree(_root, RefreshLanguage);
        _statsTab.Localization = _localization;
        _elementsTab.Localization = _localization;
        _pointsTrainingTab.Points.Localization = _localization;
        _pointsTrainingTab.Training.Localization = _localization;
        _accountTab.Localization = _localization;
        _header.Bind(_root);
        // The views read the cache through delegates, so a later cache swap reaches them without
        // rebinding.
        _statsTab.SetCacheProvider(() => _cache);
        _statsTab.Bind(_root, _breakdown);
        _elementsTab.Bind(_root, _breakdown, () => _cache);
        var context = new PointsSubViewContext(
            _pointsSpendModel,
            () => _cache,
            OnSaveRequested,
            OnDiscardClicked);
        _pointsTrainingTab.Bind(_root, context, _breakdown);
        _accountTab.Bind(_root);
        _breakdown.Bind(_root, null);
        // BindTabs runs after the views are bound; its frame rebuild moves and queries their
        // elements.
        BindTabs();
        BindLocalization();
        BindDetails();
        BindLoadingSpinner();
        BindDiscardModal();
        BindLargeSpendModal();
        _root.Q<Button>("ps-close-btn").clicked += OnCloseClicked;
        // Every schedule is created paused; OpenInternal, ShowLoadingSpinner, SaveNow and
        // SetCountdownActive resume them.
        _refreshSchedule = _root.schedule.Execute(OnScheduledRefresh).Every(REFRESH_INTERVAL_MS);
        _refreshSchedule.Pause();
        _saveTimeoutSchedule = _root.schedule.Execute(CheckSaveTimeout).Every(500);
        _saveTimeoutSchedule.Pause();
        _countdownSchedule = _root.schedule.Execute(TickCountdown).Every(1000);
        _countdownSchedule.Pause();
    }

    void OpenInternal(PlayerStatsCache cache)
    {
        EnsureRuntimeDocument();
        BindOnce();
        if (!_bound)
        {
            return;
        }
        // Decided before _cache changes: first show, changes while hidden, or a different cache
        // mean a full refresh.
        var openNewSession = !_hasBeenShown || _changedWhileHidden || _cache != cache;
        _shown = true;
        if (_cache != cache) { UnsubscribeCacheEvents(); }
        _cache = cache;
        // The display name comes from the local player's account component when present. The cache
        // is dereferenced directly, so callers pass a live PlayerStatsCache.
        if (NetworkClient.localPlayer != null)
        {
            var account = NetworkClient.localPlayer.GetComponent<PlayerAccountInfo>();
            if (account != null)
            {
                cache.SetPlayerDisplayName(account.PlayerNickname);
            }
        }
        // A session that is already hydrated shows its real state immediately. Only a
        // session with no sheet yet shows the spinner.
        _sheetEverArrived = cache.SheetMainDamage != 0;
        // Runs before the subscription, so a spend result that arrived while hidden is applied
        // first.
        ReconcileSaveState();
        SubscribeCacheEvents();
        // Pairs with ReleaseSubscription in CloseInternal and OnDestroy.
        cache.AcquireSubscription(this);
        _refreshSchedule?.Resume();
        SetCountdownActive(_activeTab == 0);
        if (_sheetEverArrived)
        {
            HideLoadingSpinner();
            // A reopen with nothing changed keeps the pages as they were and refreshes only tier
            // access and the difficulty or rebirth page.
            if (openNewSession)
            {
                RefreshAll();
            }
            else
            {
                RefreshTierPanelAccess();
                if (_activeTab == 5 || _activeTab == 6) { RefreshCharacterPage(_activeTab); }
            }
        }
        else
        {
            ShowLoadingSpinner();
        }
        _changedWhileHidden = false;
        SetWindowShown(true);
    }

    void CloseInternal()
    {
        // Modals close first, then the window hides and every schedule and the timeout stop. The
        // Changed handler stays attached, so changes while hidden set _changedWhileHidden.
        HideModals();
        SetWindowShown(false);
        _refreshSchedule?.Pause();
        _saveTimeoutSchedule?.Pause();
        _spinSchedule?.Pause();
        _countdownSchedule?.Pause();
        StopLoadingTimeout();
        _cache?.ReleaseSubscription(this);
    }

    /// <summary>
    /// For a sibling window that opens over this one. An open panel closes the way
    /// its own × does, asking first about unsaved points, and then runs
    /// <paramref name="next"/>; a closed one runs it at once.
    /// </summary>
    internal static void CloseForNavigation(Action next)
    {
        // An open panel closes through the unsaved-points prompt before running next; a closed one
        // runs next at once.
        if (IsOpen) { Instance.CloseWithAction(next); return; }
        next?.Invoke();
    }

    void SubscribeCacheEvents()
    {
        // No double subscription, and nothing to subscribe without a cache.
        if (_subscribedToCacheEvents || _cache == null)
        {
            return;
        }
        _cache.Changed += OnCacheChanged;
        _subscribedToCacheEvents = true;
    }

    void UnsubscribeCacheEvents()
    {
        // Only a subscribed handler is removed, from the current cache.
        if (!_subscribedToCacheEvents || _cache == null)
        {
            return;
        }
        _cache.Changed -= OnCacheChanged;
        _subscribedToCacheEvents = false;
    }

    sealed class RebirthSnapshot
    {
        public PlayerStats Player;
        public int? Level;
        public int? Rebirths;
        public long? Gold;
        public long? Exp;
        public bool? InInstance;
        public bool Dead;
        /// <summary>
        /// Lifted comparisons on null are false, so any unknown value makes the player ineligible.
        /// InInstance must be known to be false.
        /// </summary>
        public bool Eligible => Level >= 150 && Rebirths < 9000 && Gold >= 250000 && InInstance == false
            && !Dead;
    }

    /// <summary>Opens the Overview's inventory pins, so a test can assert the layout
    /// without clicking the small production button by a measured position.</summary>
    public void OpenInventoryPins()
    {
        // Does nothing before the panel is bound.
        if (_bound)
        {
            _statsTab.ShowInventoryPins();
        }
    }
}
