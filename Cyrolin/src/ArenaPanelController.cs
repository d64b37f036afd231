/*
 * Drives the UI Toolkit arena panel and keeps it in step with the local player's 1v1 queue. Button
 * clicks send join or leave commands through the local player's ArenaQueueProtocol component. A
 * pending flag then locks both buttons until a queue callback such as OnQueueJoined or OnQueueLeft
 * clears it, or a 10-second real-time timeout does. While searching, the full overlay collapses
 * into a draggable minimized bar, and Update advances one shared timer string shown in both
 * places. InitializeUI may rebuild every element binding, so the queue fields stay the source of
 * truth and RefreshQueueView repaints them onto new elements.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;

/// <summary>
/// Controller for the Arena UI.
/// Handles visibility toggling, the minimized queue bar, and queue system UI.
/// </summary>


public class ArenaPanelController : MonoBehaviour
{
    /// <summary>
    /// Owns every text binding on the current tree. It is disposed and recreated each time
    /// InitializeUI rebinds, so no binding outlives the elements it points at.
    /// </summary>
    private LocalizedVisualTree _localization;
    [SerializeField] private UIDocument _uiDocument;
    [SerializeField] private VisualTreeAsset _panelAsset;

    // UI Elements
    private VisualElement _root;
    private VisualElement _overlay;
    
    // Queue Cards
    private VisualElement _card1v1;
    
    // 1v1 Queue States
    private VisualElement _idleState1v1;
    private VisualElement _searchState1v1;
    private VisualElement _queueMinimizedBar;
    private Button _btnQueue1v1;
    private Button _btnCancel1v1;
    private Button _closeBtn;
    private Button _queueMinimizedOpenBtn;
    private Label _searchTimer1v1;
    private Label _count1v1Label;
    private Label _statusText;
    private Label _queueMinimizedLabel;
    private Label _queueMinimizedTimer;
    
    // Queue State
    private ArenaQueueType _activeQueue = ArenaQueueType.None;
    /// <summary>
    /// Seconds spent searching, advanced by Update only while _isSearching is true and reset to
    /// zero on each join or leave.
    /// </summary>
    private float _searchElapsed = 0f;
    /// <summary>
    /// Last whole second written to the timer labels. A value of -1 means nothing is shown yet, so
    /// the next UpdateSearchTimerDisplay always writes.
    /// </summary>
    private int _displayedSearchSecond = -1;
    /// <summary>
    /// Shared by the panel timer and the minimized-bar timer. Their bindings read this field, so a
    /// text refresh shows the current value rather than a stale one.
    /// </summary>
    private string _searchTimerText = "0:00";
    /// <summary>
    /// Last known queue size, kept so RefreshQueueView can redraw the count after the tree is
    /// rebuilt.
    /// </summary>
    private int _queueCount = 0;
    private bool _isSearching = false;
    private bool _isVisible = false;
    private bool _isMinimized;
    /// <summary>
    /// Guards against adding OnOverlayDeclined to the overlay's event twice, and tells OnDestroy
    /// whether there is anything to remove.
    /// </summary>
    private bool _overlaySubscribed;
    /// <summary>
    /// True between sending a join or leave command and getting a reply or timeout; both click
    /// handlers ignore clicks while it is set.
    /// </summary>
    private bool _queueRequestPending;
    /// <summary>
    /// Handle of the running timeout coroutine, kept so a reply can stop it before it reports an
    /// error.
    /// </summary>
    private Coroutine _queueReplyTimeout;

    /// <summary>Seconds a queue request may wait for the server reply.</summary>
    public const float QUEUE_REPLY_TIMEOUT = 10f;

    private string _sceneName;

    // Minimized bar drag state
    private bool _isDraggingBar;
    /// <summary>
    /// Pointer position inside the bar at press time, in the bar's local space, subtracted on each
    /// move so the bar does not jump to the pointer.
    /// </summary>
    private Vector2 _dragOffset;
    /// <summary>
    /// Parent whose resize events re-clamp the bar. It is stored separately so it can be
    /// unregistered even after the bar's parent has changed.
    /// </summary>
    private VisualElement _barDragParent;
    
    public static ArenaPanelController Instance { get; private set; }
    
    public bool IsVisible => _isVisible;

    #region Unity Lifecycle

    private void Awake()
    {
        // A second controller destroys its own GameObject and leaves the existing Instance
        // untouched; its OnDestroy only clears Instance when it is itself.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // OnEnable runs right after Awake and calls InitializeUI again. The early-return check in
        // InitializeUI makes that second call a no-op when the root and overlay are unchanged.
        InitializeUI();
        _sceneName = gameObject.scene.name;
    }

    private void Start()
    {
        EnsureOverlaySubscription();
    }

    private void Update()
    {
        if (_isVisible && Input.GetKeyDown(KeyCode.Escape))
        {
            // Escape is left alone while the match-found overlay is open, and the panel only
            // closes if MenuEscape grants it the Window layer.
            if (ArenaMatchFoundOverlay.Instance == null || !ArenaMatchFoundOverlay.Instance.IsVisible)
            {
                if (MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
                {
                    Hide();
                    // Clears input state so the same Escape press is not seen again by other
                    // handlers this frame.
                    Input.ResetInputAxes();
                }
            }
        }

        if (_isSearching)
        {
            _searchElapsed += Time.deltaTime;
            
            // Called every frame, but it only writes to the labels when the whole-second value
            // changes.
            UpdateSearchTimerDisplay();
        }
    }

    private void OnEnable()
    {
        if (_uiDocument != null)
        {
            InitializeUI();
        }
    }

    private void OnDisable()
    {
        // Only hides the UI; queue state, bindings and click handlers are kept for the next
        // enable.
        HidePresentation();
    }

    private void HidePresentation()
    {
        // SetDisplay on the bar also ends any drag in progress, so a hidden bar never keeps
        // pointer capture.
        SetDisplay(_overlay, DisplayStyle.None);
        SetDisplay(_queueMinimizedBar, DisplayStyle.None);
        _isVisible = false;
        _isMinimized = false;
    }

    private void ReleaseUIBindings()
    {
        // Click handlers are removed before new ones are added in BindControls; without this, a
        // rebuilt tree could fire each handler twice.
        _localization?.Dispose();
        _localization = null;
        if (_btnQueue1v1 != null) _btnQueue1v1.clicked -= OnQueue1v1Clicked;
        if (_btnCancel1v1 != null) _btnCancel1v1.clicked -= OnCancel1v1Clicked;
        if (_closeBtn != null) _closeBtn.clicked -= OnCloseClicked;
        if (_queueMinimizedOpenBtn != null) _queueMinimizedOpenBtn.clicked -= OnQueueMinimizedOpenClicked;
        UnregisterBarDrag();
    }

    private void OnDestroy()
    {
        HidePresentation();
        ReleaseUIBindings();
        // The overlay may already be destroyed, so the unsubscribe is skipped when its Instance is
        // null.
        if (_overlaySubscribed && ArenaMatchFoundOverlay.Instance != null)
        {
            ArenaMatchFoundOverlay.Instance.OnDeclined -= OnOverlayDeclined;
            _overlaySubscribed = false;
        }
        if (Instance == this) Instance = null;
    }

    #endregion

    #region Public API

    public void Show()
    {
        // Rebinds first if the UIDocument root was replaced. Because InitializeUI calls
        // HidePresentation, the visibility flags are set again below.
        InitializeUI();

        if (_overlay == null)
        {
            Debug.LogWarning($"[WARNING][{_sceneName}][ArenaPanelController][Show] arena-overlay not found");
            return;
        }

        _overlay.style.display = DisplayStyle.Flex;
        SetDisplay(_queueMinimizedBar, DisplayStyle.None);
        _isVisible = true;
        _isMinimized = false;
        Debug.Log($"[INFO][{_sceneName}][ArenaPanelController][Show] Arena panel opened");
    }

    public void Hide()
    {
        if (_overlay == null)
        {
            Debug.LogWarning($"[WARNING][{_sceneName}][ArenaPanelController][Hide] arena-overlay not found");
            return;
        }

        // Closing while queued collapses to the minimized bar instead, so the search stays visible
        // and can be reopened.
        if (_isSearching)
        {
            CollapseToQueueStatus();
            return;
        }

        _overlay.style.display = DisplayStyle.None;
        SetDisplay(_queueMinimizedBar, DisplayStyle.None);
        _isVisible = false;
        _isMinimized = false;
        Debug.Log($"[INFO][{_sceneName}][ArenaPanelController][Hide] Arena panel closed");
    }

    /// <summary>
    /// Closes arena UI and clears queue state (e.g. on zone transition / server departure).
    /// </summary>
    public void ForceHide()
    {
        // Resets the panel to idle locally only; no leave command is sent to the server here.
        OnQueueLeft();
        _isSearching = false;
        if (_overlay != null)
        {
            _overlay.style.display = DisplayStyle.None;
        }

        SetDisplay(_queueMinimizedBar, DisplayStyle.None);
        _isVisible = false;
        _isMinimized = false;
        Debug.Log($"[INFO][{_sceneName}][ArenaPanelController][ForceHide] Panel force-hidden (server transition)");
    }

    public void Toggle()
    {
        if (_isVisible) Hide();
        else Show();
    }

    public void OnQueueJoined(ArenaQueueType queueType, int count)
    {
        // A join reply ends the pending request and stops its timeout before the search state is
        // shown.
        SetQueueRequestPending(false);
        _activeQueue = queueType;
        _isSearching = true;
        _searchElapsed = 0f;
        // Forces the timer to redraw "0:00" even if the previous search also stopped on second 0.
        _displayedSearchSecond = -1;
        _queueCount = count;

        if (queueType == ArenaQueueType.OneVsOne)
        {
            SetDisplay(_searchState1v1, DisplayStyle.Flex);
            SetDisplay(_idleState1v1, DisplayStyle.None);

            if (_statusText != null)
            {
                _localization.Bind(_statusText, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.searching.for.a.1v1.match.no.exp.gold.item.or.karma.loss", "Searching for a 1v1 match. No EXP, gold, item, or karma loss."));
                _statusText.RemoveFromClassList("queue-status-error");
            }
            if (_count1v1Label != null)
            {
                // The lambda captures this call's count, so a later language refresh re-formats
                // the same number. For example, count 4 gives "4 in queue".
                _localization.Bind(_count1v1Label, () => string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.0.in.queue", "{0} in queue"), count));
            }
        }

        UpdateSearchTimerDisplay();
        // Joining immediately hides the full panel and shows the minimized bar with the running
        // timer.
        CollapseToQueueStatus();

        Debug.Log($"[INFO][{_sceneName}][ArenaPanelController][OnQueueJoined] Joined {queueType} queue with count {count}");
    }

    public void OnQueueLeft()
    {
        _activeQueue = ArenaQueueType.None;
        _isSearching = false;
        _searchElapsed = 0f;
        _displayedSearchSecond = -1;
        UpdateSearchTimerDisplay();
        UpdateMinimizedQueueDisplay();

        SetDisplay(_idleState1v1, DisplayStyle.Flex);
        SetDisplay(_searchState1v1, DisplayStyle.None);
        // Re-enables the card's buttons; SetQueueRequestPending below also enables both queue
        // buttons and stops any timeout.
        SetCardDisabled(_card1v1, false);
        SetQueueRequestPending(false);

        if (_statusText != null)
        {
            _localization.Bind(_statusText, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.expect.issues.no.exp.gold.item.or.karma.loss", "Expect issues. No EXP, gold, item, or karma loss."));
            _statusText.RemoveFromClassList("queue-status-error");
        }

        SetDisplay(_queueMinimizedBar, DisplayStyle.None);
        _isMinimized = false;
        Debug.Log($"[INFO][{_sceneName}][ArenaPanelController][OnQueueLeft] Queue state reset to idle");
    }

    public void OnQueueRejected(string reason)
    {
        // The rejection first resets to idle, then overwrites the idle status text with the
        // localized reason in error style.
        OnQueueLeft();
        // The reason is resolved inside a lambda, so the message follows later language changes.
        ShowQueueError(() => ArenaClientProtocol.LocalizeReason(reason));
        Debug.LogWarning($"[WARNING][{_sceneName}][ArenaPanelController][OnQueueRejected] Queue rejected: {reason}");
    }

    public void OnMatchFound(ArenaMatchData matchPreview)
    {
        _isSearching = false;
        // Both the panel and the bar are hidden, so only the match-found overlay is on screen.
        SetDisplay(_overlay, DisplayStyle.None);
        SetDisplay(_searchState1v1, DisplayStyle.None);
        SetDisplay(_idleState1v1, DisplayStyle.Flex);
        _isVisible = false;
        SetDisplay(_queueMinimizedBar, DisplayStyle.None);
        _isMinimized = false;
        // The overlay may not have existed at Start, so the decline subscription is attempted
        // again before showing it.
        EnsureOverlaySubscription();

        if (ArenaMatchFoundOverlay.Instance != null)
        {
            ArenaMatchFoundOverlay.Instance.Show(matchPreview);
        }
        else
        {
            Debug.LogWarning($"[WARNING][{_sceneName}][ArenaPanelController][OnMatchFound] ArenaMatchFoundOverlay instance is null");
        }

        if (_statusText != null)
        {
            _localization.Bind(_statusText, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.match.found.no.exp.gold.item.or.karma.loss", "Match found. No EXP, gold, item, or karma loss."));
        }
        Debug.Log($"[INFO][{_sceneName}][ArenaPanelController][OnMatchFound] Match found overlay opened");
    }

    public void OnQueueCountUpdate(int count)
    {
        _queueCount = count;
        // In every branch the minimized label is rebuilt. Only the non-Team paths rewrite the 1v1
        // card count.
        if (_activeQueue == ArenaQueueType.OneVsOne)
        {
            if (_count1v1Label != null)
            {
                _localization.Bind(_count1v1Label, () => string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.0.in.queue", "{0} in queue"), count));
            }
            UpdateMinimizedQueueDisplay();
        }
        else if (_activeQueue == ArenaQueueType.Team)
        {
            UpdateMinimizedQueueDisplay();
        }
        else
        {
            if (_count1v1Label != null)
            {
                _localization.Bind(_count1v1Label, () => string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.0.in.queue", "{0} in queue"), count));
            }
            UpdateMinimizedQueueDisplay();
        }
    }

    #endregion

    #region UI Initialization

    private void InitializeUI()
    {
        if (_uiDocument == null)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ArenaPanelController][InitializeUI] UIDocument is null");
            return;
        }

        var root = _uiDocument.rootVisualElement;
        if (root == null)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ArenaPanelController][InitializeUI] Root visual element is null");
            return;
        }

        // Nothing to rebuild when bindings exist, the root is the same object and its
        // arena-overlay is the element already bound.
        if (_localization != null && ReferenceEquals(root, _root) && root.Q("arena-overlay") == _overlay)
        {
            return;
        }

        // Hides and unbinds the old elements before _root changes; the later HidePresentation acts
        // on the newly bound ones.
        HidePresentation();
        ReleaseUIBindings();
        _root = root;

        // Instantiate the actual visual tree from the asset if needed
        if (_panelAsset != null && _root.Q("arena-overlay") == null)
        {
            // Clear removes whatever the root held before the asset is cloned in; this runs only
            // when the tree has no arena-overlay element.
            _root.Clear();
            _panelAsset.CloneTree(_root);
        }

        ArenaUIStyle.Bind(_uiDocument);
        // Creates the new LocalizedVisualTree; BindControls depends on it, so this call must come
        // first.
        BindStaticText();

        // Bind UI elements
        BindControls();
        
        // Hide all panels initially
        HidePresentation();
        
        // Repaints the kept queue state onto the new elements, such as the search view, count,
        // timer and button locks.
        RefreshQueueView();
    }

    private void BindStaticText()
    {
        _localization = new LocalizedVisualTree(_root, RefreshArenaText);
        _localization.Bind(_root.Q<TextElement>("arena-caption-1"), "ui.arena.arena", "Arena");
        _localization.Bind(_root.Q<TextElement>("arena-caption-2"), "ui.arena.beta", "Beta");
        _localization.Bind(_root.Q<TextElement>("card-1v1-avail"), "ui.arena.available.now", "Available now");
        _localization.Bind(_root.Q<TextElement>("card-1v1-title"), "ui.arena.1v1.deathmatch", "1v1 Deathmatch");
        _localization.Bind(_root.Q<TextElement>("card-1v1-count"), "ui.arena.0.in.queue.2d9800bc", "0 in queue");
        _localization.Bind(_root.Q<TextElement>("btn-queue-1v1"), "ui.arena.find.match", "Find match");
        _localization.Bind(_root.Q<TextElement>("arena-caption-3"), "ui.arena.search.time", "Search time");
        _localization.Bind(_root.Q<TextElement>("btn-cancel-1v1"), "ui.arena.cancel.search", "Cancel search");
        _localization.Bind(_root.Q<TextElement>("queue-minimized-open-button"), "ui.arena.open", "Open");
    }

    private void BindControls()
    {
        // QueryAndWarn searches _root, so these lookups are only valid after _root has been set in
        // InitializeUI.
        _overlay = this.QueryAndWarn<VisualElement>("arena-overlay");
        _closeBtn = this.QueryAndWarn<Button>("close-button");
        _queueMinimizedBar = this.QueryAndWarn<VisualElement>("queue-minimized-bar");
        _queueMinimizedOpenBtn = this.QueryAndWarn<Button>("queue-minimized-open-button");

        // Queue Cards
        _card1v1 = this.QueryAndWarn<VisualElement>("queue-card-1v1");

        // 1v1 Queue States
        _idleState1v1 = this.QueryAndWarn<VisualElement>("idle-state-1v1");
        _btnQueue1v1 = this.QueryAndWarn<Button>("btn-queue-1v1");
        _searchState1v1 = this.QueryAndWarn<VisualElement>("search-state-1v1");
        _searchTimer1v1 = this.QueryAndWarn<Label>("search-timer-1v1");
        _btnCancel1v1 = this.QueryAndWarn<Button>("btn-cancel-1v1");

        _statusText = this.QueryAndWarn<Label>("queue-status-text");
        _count1v1Label = this.QueryAndWarn<Label>("card-1v1-count");
        _queueMinimizedLabel = this.QueryAndWarn<Label>("queue-minimized-label");
        _queueMinimizedTimer = this.QueryAndWarn<Label>("queue-minimized-timer");

        if (_searchTimer1v1 != null) _localization.Bind(_searchTimer1v1, () => _searchTimerText);
        if (_queueMinimizedTimer != null) _localization.Bind(_queueMinimizedTimer, () => _searchTimerText);
        if (_queueMinimizedLabel != null) _localization.Bind(_queueMinimizedLabel, ResolveMinimizedQueueText);

        var card1v1Title = this.QueryAndWarn<Label>("card-1v1-title");
        var card1v1Desc = this.QueryAndWarn<Label>("card-1v1-desc");
        if (card1v1Desc != null)
        {
            // The kill count is a fixed 3 passed into the localized format, giving "First to 3
            // kills".
            _localization.Bind(card1v1Desc, () => string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.first.to.0.kills", "First to {0} kills"), 3));
        }

        var card1v1Avail = this.QueryAndWarn<Label>("card-1v1-avail");

        // Binding events
        if (_btnQueue1v1 != null) _btnQueue1v1.clicked += OnQueue1v1Clicked;
        if (_btnCancel1v1 != null) _btnCancel1v1.clicked += OnCancel1v1Clicked;
        if (_closeBtn != null) _closeBtn.clicked += OnCloseClicked;
        if (_queueMinimizedOpenBtn != null) _queueMinimizedOpenBtn.clicked += OnQueueMinimizedOpenClicked;

        // Called after the bar is found, since drag callbacks are attached to that element and its
        // parent.
        RegisterBarDrag();
    }

    private void RefreshQueueView()
    {
        // Only a 1v1 search shows the search view; any other state, including a Team search, shows
        // the idle view.
        bool searching1v1 = _isSearching && _activeQueue == ArenaQueueType.OneVsOne;
        SetDisplay(_searchState1v1, searching1v1 ? DisplayStyle.Flex : DisplayStyle.None);
        SetDisplay(_idleState1v1, searching1v1 ? DisplayStyle.None : DisplayStyle.Flex);

        if (_statusText != null)
        {
            _localization.Bind(_statusText, () => searching1v1
                ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.searching.for.a.1v1.match.no.exp.gold.item.or.karma.loss", "Searching for a 1v1 match. No EXP, gold, item, or karma loss.")
                : ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.expect.issues.no.exp.gold.item.or.karma.loss", "Expect issues. No EXP, gold, item, or karma loss."));
            _statusText.RemoveFromClassList("queue-status-error");
        }

        // Reuses the count handler to redraw both the card count and the minimized label from
        // _queueCount.
        OnQueueCountUpdate(_queueCount);
        // Forces the timer labels on the new elements to receive the current elapsed time.
        _displayedSearchSecond = -1;
        UpdateSearchTimerDisplay();
        // Reapplies the button lock state. If a request is pending, this stops the timeout and
        // starts it again with a full 10 seconds.
        SetQueueRequestPending(_queueRequestPending);
    }

    #endregion

    #region Queue Button Handlers

    private void OnQueue1v1Clicked()
    {
        if (_queueRequestPending)
            return;

        ArenaQueueProtocol protocol = GetLocalArenaProtocol();

        if (protocol == null)
        {
            // With no local player or protocol component, no command is sent. The error shows at
            // once and the pending flag is not set.
            ShowQueueError(NoReplyText);
            return;
        }

        SetQueueRequestPending(true);
        // The pending flag is set before the command is sent, so a second click during the round
        // trip is ignored.
        protocol.CmdArenaJoinQueue(1);
    }

    private void OnCancel1v1Clicked()
    {
        if (_queueRequestPending)
            return;

        ArenaQueueProtocol protocol = GetLocalArenaProtocol();

        if (protocol == null)
        {
            ShowQueueError(NoReplyText);
            return;
        }

        SetQueueRequestPending(true);
        // Same flow as joining: the buttons stay locked until OnQueueLeft or the timeout clears
        // the flag.
        protocol.CmdArenaLeaveQueue();
    }

    private void SetQueueRequestPending(bool pending)
    {
        _queueRequestPending = pending;
        if (_btnQueue1v1 != null) _btnQueue1v1.SetEnabled(!pending);
        if (_btnCancel1v1 != null) _btnCancel1v1.SetEnabled(!pending);

        // Any earlier timeout is stopped first, so at most one timeout runs and a reply cancels
        // the one in progress.
        if (_queueReplyTimeout != null)
        {
            StopCoroutine(_queueReplyTimeout);
            _queueReplyTimeout = null;
        }

        // Coroutines can only start on an active, enabled behaviour; if the object is inactive, no
        // timeout is scheduled.
        if (pending && isActiveAndEnabled)
        {
            _queueReplyTimeout = StartCoroutine(QueueReplyTimeoutRoutine());
        }
    }

    private IEnumerator QueueReplyTimeoutRoutine()
    {
        // Real-time wait so the timeout still fires while Time.timeScale is 0 (pause menu open).
        yield return new WaitForSecondsRealtime(QUEUE_REPLY_TIMEOUT);
        // The handle is cleared first, so SetQueueRequestPending does not try to stop the
        // coroutine that is calling it.
        _queueReplyTimeout = null;
        SetQueueRequestPending(false);
        ShowQueueError(NoReplyText);
        Debug.LogWarning($"[WARNING][{_sceneName}][ArenaPanelController][QueueReplyTimeoutRoutine] No queue reply in {QUEUE_REPLY_TIMEOUT}s");
    }

    private static string NoReplyText()
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.no.reply", "No answer from the server. Try again.");
    }

    /// <summary>
    /// Takes a function rather than a string so the binding can re-localize the message. It is
    /// called once more for the notification text.
    /// </summary>
    private void ShowQueueError(Func<string> text)
    {
        if (_statusText != null && _localization != null)
        {
            _localization.Bind(_statusText, text);
            _statusText.AddToClassList("queue-status-error");
        }
        // Closed HUD has no status label; local player clicks still get feedback.
        if (!_isVisible && ObjectHelper.Current != null && ObjectHelper.Current.NotificationHandler != null)
        {
            ObjectHelper.Current.NotificationHandler.UpdateInfo(text());
        }
    }

    private void OnOverlayDeclined()
    {
        // Declining a found match returns the panel to idle locally.
        OnQueueLeft();
    }

    private void OnCloseClicked()
    {
        Hide();
    }

    private void OnQueueMinimizedOpenClicked()
    {
        Show();
    }

    private void EnsureOverlaySubscription()
    {
        if (_overlaySubscribed)
            return;

        if (ArenaMatchFoundOverlay.Instance == null)
            return;

        ArenaMatchFoundOverlay.Instance.OnDeclined += OnOverlayDeclined;
        _overlaySubscribed = true;
    }

    private void SetCardDisabled(VisualElement card, bool disabled)
    {
        if (card == null) return;
        if (disabled) card.AddToClassList("queue-card-disabled");
        else card.RemoveFromClassList("queue-card-disabled");
        
        // Every button inside the card follows the card's disabled state, not only the queue
        // button.
        foreach (var btn in card.Query<Button>().ToList())
        {
            btn.SetEnabled(!disabled);
        }
    }
    
    private string FormatTimer(float seconds)
    {
        // Example: 125 seconds gives min 2 and sec 5, so the text is "2:05". Minutes are not
        // capped, so 3600 gives "60:00".
        int min = Mathf.FloorToInt(seconds / 60f);
        int sec = Mathf.FloorToInt(seconds % 60f);
        return $"{min}:{sec:D2}";
    }

    private void UpdateSearchTimerDisplay()
    {
        // Fractional time is floored. For example, 3.7 seconds becomes 3, and nothing is rewritten
        // until the value reaches 4.
        int elapsed = Mathf.FloorToInt(_searchElapsed);
        if (elapsed == _displayedSearchSecond)
            return;

        _displayedSearchSecond = elapsed;
        _searchTimerText = FormatTimer(elapsed);

        // Labels are written directly here; the bindings on the same labels read _searchTimerText
        // for later refreshes.
        if (_searchTimer1v1 != null)
            _searchTimer1v1.text = _searchTimerText;
        if (_queueMinimizedTimer != null)
            _queueMinimizedTimer.text = _searchTimerText;
    }

    private void CollapseToQueueStatus()
    {
        if (_overlay != null)
        {
            _overlay.style.display = DisplayStyle.None;
        }

        SetDisplay(_queueMinimizedBar, DisplayStyle.Flex);
        // Only places the bar if it has no inline left or top yet, so a position the player
        // dragged to is kept across collapses.
        SetDefaultMinimizedBarPosition();

        _isVisible = false;
        _isMinimized = true;
        UpdateMinimizedQueueDisplay();
        Debug.Log($"[INFO][{_sceneName}][ArenaPanelController][CollapseToQueueStatus] Arena panel minimized while queued");
    }

    private void SetDefaultMinimizedBarPosition()
    {
        if (_queueMinimizedBar == null)
            return;

        // StyleKeyword.Null means no inline value, which is true before the first drag; after a
        // drag, both left and top hold pixel values.
        if (_queueMinimizedBar.style.left == new StyleLength(StyleKeyword.Null)
            && _queueMinimizedBar.style.top == new StyleLength(StyleKeyword.Null))
        {
            // Lower-left.
            _queueMinimizedBar.style.left = new Length(1f, LengthUnit.Percent);
            // Percent offsets keep the default spot relative to the parent's size; a dragged
            // position is stored in pixels instead.
            _queueMinimizedBar.style.bottom = new Length(14f, LengthUnit.Percent);
            _queueMinimizedBar.style.right = StyleKeyword.Auto;
            _queueMinimizedBar.style.top = StyleKeyword.Auto;
        }
    }

    private void RegisterBarDrag()
    {
        if (_queueMinimizedBar == null)
            return;

        _queueMinimizedBar.RegisterCallback<PointerDownEvent>(OnBarPointerDown);
        _queueMinimizedBar.RegisterCallback<PointerMoveEvent>(OnBarPointerMove);
        _queueMinimizedBar.RegisterCallback<PointerUpEvent>(OnBarPointerUp);
        _queueMinimizedBar.RegisterCallback<PointerCancelEvent>(OnBarPointerCancel);
        _queueMinimizedBar.RegisterCallback<PointerCaptureOutEvent>(OnBarPointerCaptureOut);
        _queueMinimizedBar.RegisterCallback<DetachFromPanelEvent>(OnBarDetach);
        _queueMinimizedBar.RegisterCallback<GeometryChangedEvent>(OnBarGeometryChanged);

        _barDragParent = _queueMinimizedBar.parent;
        // The bar's own geometry events do not fire when only the window grows or shrinks, so the
        // parent is watched as well.
        _barDragParent?.RegisterCallback<GeometryChangedEvent>(OnBarGeometryChanged);
    }

    private void UnregisterBarDrag()
    {
        // Any active pointer capture is released before the callbacks are removed, so no capture
        // is left on an element being dropped.
        CancelBarDrag();
        _barDragParent?.UnregisterCallback<GeometryChangedEvent>(OnBarGeometryChanged);
        _barDragParent = null;

        if (_queueMinimizedBar == null)
            return;

        _queueMinimizedBar.UnregisterCallback<PointerDownEvent>(OnBarPointerDown);
        _queueMinimizedBar.UnregisterCallback<PointerMoveEvent>(OnBarPointerMove);
        _queueMinimizedBar.UnregisterCallback<PointerUpEvent>(OnBarPointerUp);
        _queueMinimizedBar.UnregisterCallback<PointerCancelEvent>(OnBarPointerCancel);
        _queueMinimizedBar.UnregisterCallback<PointerCaptureOutEvent>(OnBarPointerCaptureOut);
        _queueMinimizedBar.UnregisterCallback<DetachFromPanelEvent>(OnBarDetach);
        _queueMinimizedBar.UnregisterCallback<GeometryChangedEvent>(OnBarGeometryChanged);
    }

    /// <summary>
    /// Re-clamp bar position when the root is resized (e.g. game window maximized).
    /// </summary>
    private void OnBarGeometryChanged(GeometryChangedEvent evt)
    {
        // Only a dragged position is re-clamped: the early return skips any side set by keyword or
        // in non-pixel units, such as the default percent and Auto layout.
        VisualElement bar = _queueMinimizedBar;
        VisualElement parent = bar?.parent;
        if (parent == null)
            return;

        StyleLength leftStyle = bar.style.left;
        StyleLength topStyle = bar.style.top;
        if (leftStyle.keyword != StyleKeyword.Undefined || topStyle.keyword != StyleKeyword.Undefined
            || leftStyle.value.unit != LengthUnit.Pixel || topStyle.value.unit != LengthUnit.Pixel)
        {
            return;
        }

        float rootW = parent.resolvedStyle.width;
        float rootH = parent.resolvedStyle.height;
        float barW = bar.resolvedStyle.width;
        float barH = bar.resolvedStyle.height;
        // Before the first layout pass, resolved sizes can be zero or NaN. NaN fails the
        // greater-than-zero test, so such frames are skipped.
        if (!ResolvedBarSize(rootW) || !ResolvedBarSize(rootH) || !ResolvedBarSize(barW) || !ResolvedBarSize(barH))
            return;

        float left = leftStyle.value.value;
        float top = topStyle.value.value;
        if (float.IsNaN(left) || float.IsInfinity(left) || float.IsNaN(top) || float.IsInfinity(top))
            return;

        // Example: parent width 1920, bar width 300, left 1800; the limit is 1620, so left becomes
        // 1620. If the bar is wider than the parent, the limit is 0.
        float clampedLeft = Mathf.Clamp(left, 0f, Mathf.Max(0f, rootW - barW));
        float clampedTop = Mathf.Clamp(top, 0f, Mathf.Max(0f, rootH - barH));
        // Styles are only written when clamping changed a value, which avoids starting another
        // layout pass for nothing.
        if (left != clampedLeft)
            bar.style.left = clampedLeft;
        if (top != clampedTop)
            bar.style.top = clampedTop;
    }

    private static bool ResolvedBarSize(float size)
    {
        return size > 0f && !float.IsInfinity(size);
    }

    private void OnBarPointerDown(PointerDownEvent evt)
    {
        if (_isDraggingBar)
            return;

        // Primary button only.
        if (evt.button != 0)
            return;

        var clicked = evt.target as VisualElement;
        // Presses on the Open button or its children are ignored, so the button still gets its
        // click instead of starting a drag.
        if (clicked == _queueMinimizedOpenBtn || (_queueMinimizedOpenBtn != null && _queueMinimizedOpenBtn.Contains(clicked)))
            return;

        _isDraggingBar = true;
        _barPointerId = evt.pointerId;
        _dragOffset = new Vector2(evt.localPosition.x, evt.localPosition.y);
        // Capturing the pointer keeps move and up events arriving while the pointer is outside the
        // bar.
        _queueMinimizedBar.CapturePointer(_barPointerId);
        evt.StopPropagation();
    }

    private void OnBarPointerMove(PointerMoveEvent evt)
    {
        // Moves from a different pointer, or after capture was lost, are ignored.
        if (!_isDraggingBar || evt.pointerId != _barPointerId || !_queueMinimizedBar.HasPointerCapture(evt.pointerId))
            return;

        VisualElement rootParent = _queueMinimizedBar.parent;
        float rootW = rootParent.resolvedStyle.width;
        float rootH = rootParent.resolvedStyle.height;
        // The bar is positioned in its parent's space, so the pointer is converted there before
        // the offset is subtracted.
        Vector2 localPos = rootParent.WorldToLocal(evt.position);

        var barW = _queueMinimizedBar.resolvedStyle.width;
        var barH = _queueMinimizedBar.resolvedStyle.height;
        float left = localPos.x - _dragOffset.x;
        // Example: pressed at (40, 10) inside the bar, pointer now at (500, 300) in the parent;
        // the bar goes to left 460, top 290 before clamping.
        float top = localPos.y - _dragOffset.y;

        left = Mathf.Clamp(left, 0f, Mathf.Max(0f, rootW - barW));
        top = Mathf.Clamp(top, 0f, Mathf.Max(0f, rootH - barH));

        _queueMinimizedBar.style.left = left;
        _queueMinimizedBar.style.top = top;
        // Right and bottom are reset so the bottom value from the default position no longer pulls
        // the bar down.
        _queueMinimizedBar.style.right = StyleKeyword.Auto;
        _queueMinimizedBar.style.bottom = StyleKeyword.Auto;
        evt.StopPropagation();
    }

    private void OnBarPointerUp(PointerUpEvent evt)
    {
        if (!_isDraggingBar || evt.pointerId != _barPointerId)
            return;

        CancelBarDrag();
        evt.StopPropagation();
    }

    private void OnBarPointerCancel(PointerCancelEvent evt)
    {
        if (!_isDraggingBar || evt.pointerId != _barPointerId)
            return;

        CancelBarDrag();
        evt.StopPropagation();
    }

    private void OnBarPointerCaptureOut(PointerCaptureOutEvent evt)
    {
        // Capture can be lost without a pointer-up event, for example when another element takes
        // the pointer, so the drag is ended here too.
        if (evt.target == _queueMinimizedBar && evt.pointerId == _barPointerId)
        {
            CancelBarDrag();
        }
    }

    private void OnBarDetach(DetachFromPanelEvent evt)
    {
        // A bar removed from its panel cannot receive the pointer-up event, so the drag state is
        // cleared now.
        if (evt.target == _queueMinimizedBar)
        {
            CancelBarDrag();
        }
    }

    private void CancelBarDrag()
    {
        // The id is copied before it is reset to -1, so the capture that is still held can be
        // released.
        int pointerId = _barPointerId;
        _isDraggingBar = false;
        _barPointerId = -1;
        _dragOffset = Vector2.zero;

        if (_queueMinimizedBar != null
            && pointerId >= 0
            && _queueMinimizedBar.HasPointerCapture(pointerId))
        {
            _queueMinimizedBar.ReleasePointer(pointerId);
        }
    }

    private void UpdateMinimizedQueueDisplay()
    {
        if (_queueMinimizedLabel != null)
        {
            _queueMinimizedLabel.text = ResolveMinimizedQueueText();
        }
    }

    private string ResolveMinimizedQueueText()
    {
        if (!_isSearching || _activeQueue == ArenaQueueType.None)
            return ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.not.queued", "Not queued");

        string queueName = _activeQueue == ArenaQueueType.OneVsOne
            ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.1v1.queue", "1v1 queue")
            : ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.team.queue", "Team queue");
        // The count is added only for a 1v1 search while the card's count label exists. For
        // example, 4 players gives "1v1 queue · 4 in queue"; a Team search shows only "Team
        // queue".
        string queueCount = _activeQueue == ArenaQueueType.OneVsOne && _count1v1Label != null
            ? string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.0.in.queue", "{0} in queue"), _queueCount)
            : string.Empty;
        if (!string.IsNullOrEmpty(queueCount))
            return $"{queueName} · {queueCount}";

        return queueName;
    }

    private T QueryAndWarn<T>(string name) where T : VisualElement
    {
        var element = _root.Q<T>(name);
        if (element == null) Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ArenaPanelController][InitializeUI] {name} not found");
        return element;
    }

    private void SetDisplay(VisualElement element, DisplayStyle display)
    {
        // Hiding the bar ends any drag on it, so a hidden element never keeps pointer capture.
        if (element == _queueMinimizedBar && display == DisplayStyle.None)
        {
            CancelBarDrag();
        }

        if (element != null)
            element.style.display = display;
    }

    private ArenaQueueProtocol GetLocalArenaProtocol()
    {
        // Returns null when there is no local player object, or when that object has no
        // ArenaQueueProtocol component; the click handlers then show the no-reply error.
        GameObject gameObject = ObjectHelper.Current != null ? ObjectHelper.Current.LocalPlayerObject : null;
        if (gameObject == null)
            return null;

        return gameObject.GetComponent<ArenaQueueProtocol>();
    }

    /// <summary>
    /// Passed to LocalizedVisualTree as its refresh callback. It covers the tooltip and the
    /// composed bar label, which are not set through single-key bindings.
    /// </summary>
    private void RefreshArenaText()
    {
        if (_closeBtn != null)
        {
            _closeBtn.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.close.arena", "Close Arena");
        }
        UpdateMinimizedQueueDisplay();
    }

    #endregion

    /// <summary>
    /// Id of the pointer captured by a drag; -1 means no capture is held.
    /// </summary>
    private int _barPointerId = -1;
}
