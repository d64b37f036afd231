/*
 * Shows a UI Toolkit overlay that inspects another player's build. A caller starts with
 * BeginInspection or ShowLoading, which mount a loading state and start a timeout. ShowSnapshot or
 * ShowPendingInspectionFailure later replace it with either the snapshot view or an unavailable
 * message. Every state change goes through Mount, which clears the document, clones the template
 * again, builds a new InspectionPilotView and reapplies the safe area. Clicks on the view return
 * through OnPresentationAction, which either previews an equipped slot or sends a social action
 * for the local player. Update handles Escape, keeps the action buttons in step each frame and
 * follows screen or scale changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class BuildViewerController : MonoBehaviour
{
    /// <summary>
    /// Seconds the loading state may last before SpinnerSafetyTimeoutRoutine replaces it with the
    /// unavailable message.
    /// </summary>
    private const float SPINNER_TIMEOUT_SECONDS = 10f;

    /// <summary>
    /// The single live instance: Awake destroys any later duplicate, and OnDestroy clears the
    /// reference only if it still points here.
    /// </summary>
    public static BuildViewerController Instance { get; private set; }

    /// <summary>
    /// Yields the document only while the backdrop is attached to a panel and not hidden, so
    /// callers get null when the viewer is closed or was never mounted.
    /// </summary>
    internal static UIDocument ShownDocument
    {
        get
        {
            return Instance != null
                && Instance._backdrop?.panel != null
                && Instance._backdrop.style.display.value != DisplayStyle.None
                ? Instance._uiDocument
                : null;
        }
    }

    [SerializeField] private UIDocument _uiDocument;
    [SerializeField] private ObjectHelper _objectHelper;

    /// <summary>
    /// Panel settings produced in Awake from the scene's settings; this component destroys them in
    /// OnDestroy.
    /// </summary>
    private PanelSettings _viewerSettings;
    /// <summary>
    /// Template captured in Awake; Mount clones it again on every state change.
    /// </summary>
    private VisualTreeAsset _template;
    private InspectionPilotView _view;
    private InspectionPilotData _presentation;
    /// <summary>
    /// Maps slot numbers of the current snapshot to their items so tile clicks can be resolved to
    /// previews; it is emptied for loading and unavailable states.
    /// </summary>
    private Dictionary<int, ArmorySnapshotItem> _snapshotItemsBySlot = new Dictionary<int, ArmorySnapshotItem>();
    private PlayerStatsCache _comparisonCache;
    private VisualElement _backdrop;
    /// <summary>
    /// Safe area, screen size and panel scale last seen; Update compares against them so the safe
    /// area is reapplied only on change.
    /// </summary>
    private Rect _safeArea;
    private Vector2 _screenSize;
    private float _panelScale;
    private bool _hasSnapshot;
    /// <summary>
    /// True only while the loading state is shown; ShowPendingInspectionFailure and the timeout act
    /// only when it is set.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set by OnClosePanel so late results are ignored by ShowUnavailable and ShowSnapshot until
    /// ShowLoading clears it.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Player name from the shown snapshot header, used as the target of every social action.
    /// </summary>
    private string _actionTarget;
    /// <summary>
    /// Trimmed nickname given to BeginInspection; ShowSnapshot drops snapshots for other names, and
    /// IsShowing compares against it.
    /// </summary>
    private string _requestedTarget;
    private Coroutine _spinnerTimeoutCoroutine;
    private Action<Component, string, string> _actionBinding = DispatchRuntimeAction;
    private VisualElement _actionButtonRoot;
    /// <summary>
    /// Buttons named "action-0", "action-1" and so on in the current tree; index i stands for
    /// InspectionSnapshotAdapter.Actions[i].
    /// </summary>
    private Button[] _actionButtons;
    /// <summary>
    /// Last availability pushed to each button, compared each frame so buttons are touched only on
    /// change.
    /// </summary>
    private bool[] _actionAvailability;
    private bool _actionsApplied;
    /// <summary>
    /// Guest lock value in effect when the buttons were last updated.
    /// </summary>
    private bool _actionsGuest;
    private bool _sessionGuestLocked;
    private bool _guestStateSubscribed;
    /// <summary>
    /// Local player whose components are cached below; a different player resets the cache.
    /// </summary>
    private PlayerGeneral _actionLocal;
    private PlayerFriendsController _actionFriends;
    private PlayerInventory _actionInventory;
    private PlayerGuild _actionGuild;

    public event Action InspectionClosed;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        if (_objectHelper == null)
        {
            _objectHelper = ObjectHelper.Current;
        }

        if (_uiDocument == null)
        {
            _uiDocument = GetComponent<UIDocument>();
        }

        if (_uiDocument == null)
        {
            return;
        }

        // Gives this document sorting order -10, which MenuEscape also reads through
        // SortingOrderOf.
        _uiDocument.sortingOrder = -10;
        if (_uiDocument.panelSettings == null)
        {
            return;
        }

        // Replaces the document's panel settings with ones built by UiScale.CreateSettings; those
        // are the ones destroyed in OnDestroy.
        _viewerSettings = UiScale.CreateSettings(_uiDocument.panelSettings);
        _viewerSettings.name = "BuildViewerPanelSettings";
        // Only panels drawn to the screen, with no target texture, get the menu configuration.
        if (_viewerSettings.targetTexture == null)
        {
            ConfigureViewerPanel(_viewerSettings, UiScale.Phone ? ItemsUiHost.PhoneDensity() : UiScale.Factor);
        }

        _uiDocument.panelSettings = _viewerSettings;
        _template = _uiDocument.visualTreeAsset;
    }

    private void OnEnable()
    {
        if (_uiDocument != null)
        {
            // The root stays hidden until Mount shows it.
            _uiDocument.rootVisualElement.style.display = DisplayStyle.None;
        }

        // The first delegate reports whether the overlay is open, the second closes it and resets
        // input axes so the key state is cleared for the rest of the frame, and the third gives
        // the sorting order used to rank overlays.
        MenuEscape.Register(this, EscapeLayer.Overlay, delegate()
        {
            return _backdrop != null && _backdrop.style.display.value != DisplayStyle.None;
        }, delegate()
        {
            OnClosePanel();
            Input.ResetInputAxes();
        }, delegate()
        {
            return MenuEscape.SortingOrderOf(_uiDocument);
        });
    }

    private void OnDisable()
    {
        MenuEscape.Unregister(this);
        UnsubscribeGuestState();
        // Closing here also raises InspectionClosed, even if the panel was already closed; the
        // view is then disposed and the next Mount builds a fresh one.
        OnClosePanel();
        if (_view != null)
        {
            _view.Dispose();
            _view = null;
        }
    }

    private void OnDestroy()
    {
        MenuEscape.Unregister(this);
        UnsubscribeGuestState();
        if (_viewerSettings != null)
        {
            Destroy(_viewerSettings);
        }

        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void RefreshGuestSessionLock()
    {
        _sessionGuestLocked = GuestAccount.IsSessionLocked(_objectHelper);
    }

    /// <summary>
    /// Guarded so repeated calls never unsubscribe twice; the subscription itself is made in Mount.
    /// </summary>
    private void UnsubscribeGuestState()
    {
        if (!_guestStateSubscribed)
        {
            return;
        }
        GuestAccount.StateChanged -= RefreshGuestSessionLock;
        _guestStateSubscribed = false;
    }

    private void Update()
    {
        // Escape closes the viewer only while the backdrop is visible and MenuEscape hands the
        // overlay layer to this component.
        if (Input.GetKeyDown(KeyCode.Escape) && _backdrop != null && _backdrop.style.display.value != DisplayStyle.None && MenuEscape.TryTakeEscape(this, EscapeLayer.Overlay))
        {
            OnClosePanel();
            Input.ResetInputAxes();
            return;
        }

        // Runs every frame, also for render-texture panels, before the early return below.
        RefreshActionAvailability();
        // Safe-area tracking applies only to panels drawn to the screen.
        if (_uiDocument == null || _uiDocument.panelSettings == null || _uiDocument.panelSettings.targetTexture != null)
        {
            return;
        }

        Vector2 currentSize = new Vector2(Screen.width, Screen.height);
        if (_safeArea != Screen.safeArea || _screenSize != currentSize || !Mathf.Approximately(_panelScale, _uiDocument.panelSettings.scale))
        {
            ApplyViewerSafeArea(Screen.safeArea, currentSize);
        }
    }

    public static void ConfigureViewerPanel(PanelSettings settings, float density)
    {
        // Keep viewer overlays independent of runtime reference-width changes.
        UiScale.ConfigureMenu(settings);
    }

    /// <summary>
    /// Stores the values even when it cannot apply them, so a later Mount on a render-texture panel
    /// can reuse them. Pixels are turned into panel units by dividing by the panel scale: a safe
    /// area at x 60, width 2280 with scale 2 becomes x 30, width 1140.
    /// </summary>
    public void ApplyViewerSafeArea(Rect safeArea, Vector2 screenSize)
    {
        _safeArea = safeArea;
        _screenSize = screenSize;
        if (_view == null || _uiDocument?.panelSettings == null || screenSize.y <= 0f)
        {
            return;
        }

        float scale = _uiDocument.panelSettings.scale;
        _panelScale = scale;
        _view.SetSafeArea(new Rect(safeArea.x / scale, safeArea.y / scale, safeArea.width / scale, safeArea.height / scale));
    }

    /// <summary>
    /// True only while the viewer is open, active, its root shown as Flex, the backdrop attached
    /// and visible, and the requested nickname matches after trimming, ignoring case: " Ayla "
    /// matches a request for "ayla". A viewer opened through ShowLoading alone has no requested
    /// target and never reports showing.
    /// </summary>
    public bool IsShowing(string nickname)
    {
        return !_closed
            && isActiveAndEnabled
            && _uiDocument != null
            && _uiDocument.rootVisualElement?.style.display.value == DisplayStyle.Flex
            && _backdrop != null
            && _backdrop.panel != null
            && _backdrop.style.display.value != DisplayStyle.None
            && !string.IsNullOrEmpty(_requestedTarget)
            && string.Equals(_requestedTarget, nickname?.Trim(), StringComparison.OrdinalIgnoreCase);
    }
    public void BeginInspection(string targetNickname)
    {
        ShowLoading();
        // Set after ShowLoading because ShowLoading clears _requestedTarget.
        _requestedTarget = targetNickname?.Trim();
    }
    public void ShowLoading()
    {
        _closed = false;
        _requestedTarget = null;
        ShowState("ui.inspection.loading", "Loading inspection...");
        // Set after ShowState, whose StopLoading call clears the flag and stops any earlier
        // timeout, so only one timeout runs.
        _loading = true;
        _spinnerTimeoutCoroutine = StartCoroutine(SpinnerSafetyTimeoutRoutine());
    }

    public void ShowUnavailable()
    {
        if (_closed)
        {
            return;
        }

        ShowState("ui.inspection.unavailable", "Inspection unavailable");
    }
    /// <summary>
    /// Replaces only a pending loading state; a snapshot already on screen stays.
    /// </summary>
    public void ShowPendingInspectionFailure()
    {
        if (!_closed && _loading)
        {
            ShowUnavailable();
        }
    }

    public void ShowSnapshot(ArmorySnapshotData data)
    {
        if (_closed)
        {
            return;
        }

        // A missing snapshot or header is shown as unavailable.
        if (data?.header == null)
        {
            ShowUnavailable();
            return;
        }

        // A snapshot for a different player than the requested one is dropped and the loading
        // state keeps running; with no requested target any snapshot is accepted.
        if (!string.IsNullOrEmpty(_requestedTarget) && !string.Equals(_requestedTarget, data.header.playerName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        StopLoading();
        ClosePreview();
        _hasSnapshot = true;
        _actionTarget = data.header.playerName;
        _snapshotItemsBySlot = InspectionSnapshotAdapter.Slots(data);
        // The comparison cache is acquired before Mount, and RefreshComparison runs after it so
        // the fresh presentation gets the comparison bound.
        AcquireComparison();
        Mount(InspectionSnapshotAdapter.Build(data, _objectHelper));
        RefreshComparison(PlayerStatsCacheSection.Sheet);
        _view.Root.Q("stats").tooltip = InspectionSnapshotAdapter.Text("ui.inspection.stats-snapshot", "Stats at the time of inspection.");
        RefreshActionAvailability();
    }

    /// <summary>
    /// Mounts the view with no snapshot data, hides its three content sections and overlays a
    /// status label, so loading and failure share one layout.
    /// </summary>
    private void ShowState(string key, string fallback)
    {
        ReleaseComparison();
        StopLoading();
        ClosePreview();
        _hasSnapshot = false;
        _actionTarget = null;
        _snapshotItemsBySlot.Clear();
        Mount(InspectionSnapshotAdapter.Build(null, _objectHelper));
        foreach (string name in new string[] { "equipment", "loadout", "stats" })
        {
            _view.Root.Q(name).style.visibility = Visibility.Hidden;
        }

        Label status = new Label(InspectionSnapshotAdapter.Text(key, fallback)) { name = "inspectionStatus" };
        status.AddToClassList("inspection-status");
        _view.Root.Add(status);
        _view.SetStatus(key, fallback);
        RefreshActionAvailability();
    }

    private void Mount(InspectionPilotData data)
    {
        _presentation = data;
        if (_view != null)
        {
            _view.Dispose();
        }
        if (_template == null)
        {
            _template = _uiDocument.visualTreeAsset;
        }
        // Clearing and cloning again makes every old element reference stale, which is why the
        // action button root is reset below and ActionButtons queries the new tree.
        _uiDocument.rootVisualElement.Clear();
        _template.CloneTree(_uiDocument.rootVisualElement);
        _uiDocument.rootVisualElement.style.display = DisplayStyle.Flex;
        _backdrop = _uiDocument.rootVisualElement.Q("buildviewer-backdrop");
        _view = new InspectionPilotView(_uiDocument.rootVisualElement, data, OnPresentationAction, "BuildViewer");
        _actionButtonRoot = null;
        _actionsApplied = false;
        // Subscribed once; UnsubscribeGuestState removes it on disable or destroy.
        if (!_guestStateSubscribed)
        {
            GuestAccount.StateChanged += RefreshGuestSessionLock;
            _guestStateSubscribed = true;
        }
        RefreshGuestSessionLock();
        _view.Root.Q("close").tooltip = InspectionSnapshotAdapter.Text("ui.inspection.close", "Close");
        // Screen panels read the current screen, while render-texture panels reuse the values
        // stored by the last ApplyViewerSafeArea call.
        if (_uiDocument.panelSettings.targetTexture == null)
        {
            ApplyViewerSafeArea(Screen.safeArea, new Vector2(Screen.width, Screen.height));
        }
        else
        {
            ApplyViewerSafeArea(_safeArea, _screenSize);
        }
    }

    private void OnPresentationAction(string action)
    {
        if (action == "Close")
        {
            OnClosePanel();
            return;
        }

        // An action string that equals a slot's tile name selects that slot; -1 means no tile
        // matched, so the string is treated as an action id.
        int slot = -1;
        foreach (int key in _snapshotItemsBySlot.Keys)
        {
            if (InspectionSnapshotAdapter.TileName(key) == action)
            {
                slot = key;
                break;
            }
        }

        if (slot >= 0)
        {
            PreviewSlot(slot);
        }
        else
        {
            DispatchInspectedAction(action);
        }
    }

    /// <summary>
    /// Does nothing without a snapshot, for an empty slot, or when the item id is not in the item
    /// database.
    /// </summary>
    private void PreviewSlot(int slot)
    {
        ArmorySnapshotItem item;
        if (!_hasSnapshot || !_snapshotItemsBySlot.TryGetValue(slot, out item))
        {
            return;
        }

        Item catalog = _objectHelper?.ItemDatabase?.FetchItemByID(item.itemId);
        if (catalog == null)
        {
            return;
        }

        ClosePreview();
        _view?.ShowItemDetails(catalog, InspectionSnapshotAdapter.Reconstruct(item), _objectHelper, InspectionSnapshotAdapter.TileName(slot));
    }

    /// <summary>
    /// Checked again at click time because availability may have changed since the buttons were
    /// last updated.
    /// </summary>
    private bool CanDispatchAction(PlayerGeneral local, string id)
    {
        if (!_hasSnapshot || string.IsNullOrWhiteSpace(_actionTarget) || local == null)
        {
            return false;
        }

        CacheActionComponents(local);
        return IsActionAvailable(local, IsGuildActionAvailable(local), id);
    }

    /// <summary>
    /// A change of local player drops the cached components and marks the buttons stale; components
    /// that are still null are looked up again on each call.
    /// </summary>
    private void CacheActionComponents(PlayerGeneral local)
    {
        if (local != _actionLocal)
        {
            _actionLocal = local;
            _actionFriends = null;
            _actionInventory = null;
            _actionGuild = null;
            _actionsApplied = false;
        }

        if (local == null)
        {
            return;
        }

        if (_actionFriends == null)
        {
            _actionFriends = local.GetComponent<PlayerFriendsController>();
        }
        if (_actionInventory == null)
        {
            _actionInventory = local.GetComponent<PlayerInventory>();
        }
        if (_actionGuild == null)
        {
            _actionGuild = local.GetComponent<PlayerGuild>();
        }
    }

    /// <summary>
    /// Guild invites are offered only when the local player is the one registered on its
    /// ObjectHelper and its PlayerGuild is the same component cached from GetComponent.
    /// </summary>
    private bool IsGuildActionAvailable(PlayerGeneral local)
    {
        return local != null
            && local.ObjectHelper != null
            && local.ObjectHelper.PlayerGeneral == local
            && local.PlayerGuild != null
            && local.PlayerGuild == _actionGuild;
    }

    /// <summary>
    /// Party is available whenever a selection exists; any unknown id is unavailable.
    /// </summary>
    private bool IsActionAvailable(PlayerGeneral local, bool guildAvailable, string id)
    {
        switch (id)
        {
            case "whisper":
                return local.ObjectHelper != null && _actionFriends != null;
            case "friend":
                return _actionFriends != null;
            case "party":
                return true;
            case "trade":
                return _actionInventory != null;
            case "guild":
                return guildAvailable;
        }

        return false;
    }
    private void DispatchInspectedAction(string id)
    {
        // For trade, ExplainLock returning true ends the click here.
        if (id == "trade" && GuestAccount.ExplainLock(_objectHelper))
        {
            return;
        }
        PlayerGeneral local = ArmoryIconHelper.FindLocalPlayer(_objectHelper);
        if (!CanDispatchAction(local, id))
        {
            // A refused action refreshes the buttons so a stale enabled state is corrected.
            RefreshActionAvailability();
            return;
        }

        _actionBinding(local, id, _actionTarget);
        if (id == "whisper")
        {
            OnClosePanel();
        }
    }

    /// <summary>
    /// Default action sender; each id calls the matching component of the local player, and an
    /// unknown id does nothing.
    /// </summary>
    private static void DispatchRuntimeAction(Component player, string id, string target)
    {
        PlayerGeneral local = (PlayerGeneral)player;
        switch (id)
        {
            case "whisper":
                local.GetComponent<PlayerFriendsController>().whispToPlayer(target);
                break;
            case "friend":
                local.GetComponent<PlayerFriendsController>().CmdaddFriend(target);
                break;
            case "party":
                local.InviteToParty(target);
                break;
            case "trade":
                local.GetComponent<PlayerInventory>().CmdSendTradeRequest_name(target);
                break;
            case "guild":
                local.ObjectHelper.invite_to_guild(target);
                break;
        }
    }

    /// <summary>
    /// Called every frame from Update, it rebuilds the availability flags but updates the buttons
    /// only when a flag, the guest lock or the button set changed.
    /// </summary>
    private void RefreshActionAvailability()
    {
        if (_view == null || !IsActionPresentationVisible())
        {
            return;
        }

        Button[] buttons = ActionButtons();
        if (buttons == null)
        {
            return;
        }

        PlayerGeneral local = ArmoryIconHelper.FindLocalPlayer(_objectHelper);
        CacheActionComponents(local);
        bool hasSelection = _hasSnapshot && !string.IsNullOrWhiteSpace(_actionTarget) && local != null;
        bool guildAvailable = IsGuildActionAvailable(local);
        bool guest = _sessionGuestLocked;
        bool changed = !_actionsApplied || _actionsGuest != guest;
        for (int index = 0; index < buttons.Length; index++)
        {
            bool available = hasSelection && IsActionAvailable(local, guildAvailable, InspectionSnapshotAdapter.Actions[index]);
            if (_actionAvailability[index] != available)
            {
                _actionAvailability[index] = available;
                changed = true;
            }
        }

        if (!changed)
        {
            return;
        }

        string tooltip = InspectionSnapshotAdapter.Text("ui.inspection.action.unavailable", "Action unavailable");
        for (int index = 0; index < buttons.Length; index++)
        {
            buttons[index].SetEnabled(_actionAvailability[index]);
            buttons[index].tooltip = _actionAvailability[index] ? string.Empty : tooltip;
            if (InspectionSnapshotAdapter.Actions[index] == "trade")
            {
                // When guest-locked, an available trade button stays enabled but is styled as
                // locked, so a click still reaches ExplainLock.
                bool lockedTrade = guest && _actionAvailability[index];
                buttons[index].EnableInClassList("ll-btn-locked", lockedTrade);
                PanelWindowSizing.CraftLock(buttons[index], lockedTrade, false);
            }
        }
        _actionsGuest = guest;
        _actionsApplied = true;
    }

    /// <summary>
    /// The button array is reused while the view root is unchanged and queried again after a Mount;
    /// both arrays are sized once from InspectionSnapshotAdapter.Actions.
    /// </summary>
    private Button[] ActionButtons()
    {
        if (_actionButtons != null && ReferenceEquals(_actionButtonRoot, _view.Root))
        {
            return _actionButtons;
        }

        _actionButtonRoot = _view.Root;
        if (_actionButtons == null)
        {
            _actionButtons = new Button[InspectionSnapshotAdapter.Actions.Length];
        }
        if (_actionAvailability == null)
        {
            _actionAvailability = new bool[_actionButtons.Length];
        }
        for (int index = 0; index < _actionButtons.Length; index++)
        {
            _actionButtons[index] = _actionButtonRoot.Q<Button>("action-" + index);
        }
        _actionsApplied = false;
        return _actionButtons;
    }

    /// <summary>
    /// Walks from the backdrop up through its parents and reports false if any of them is set to
    /// DisplayStyle.None, taking the inline value when set and the resolved style otherwise.
    /// </summary>
    private bool IsActionPresentationVisible()
    {
        if (_backdrop == null)
        {
            return false;
        }

        for (VisualElement current = _backdrop; current != null; current = current.parent)
        {
            StyleEnum<DisplayStyle> display = current.style.display;
            DisplayStyle value = display.keyword == StyleKeyword.Undefined ? display.value : current.resolvedStyle.display;
            if (value == DisplayStyle.None)
            {
                return false;
            }
        }
        return true;
    }

    private void OnClosePanel()
    {
        ReleaseComparison();
        _closed = true;
        _requestedTarget = null;
        _actionTarget = null;
        _hasSnapshot = false;
        // Runs after the target is cleared but before the backdrop is hidden, so the buttons are
        // disabled while still counted as visible.
        RefreshActionAvailability();
        StopLoading();
        ClosePreview();
        if (_backdrop != null)
        {
            _backdrop.style.display = DisplayStyle.None;
        }
        if (InspectionClosed != null)
        {
            InspectionClosed();
        }
    }

    /// <summary>
    /// Subscribes to Changed only when no cache is held; AcquireSubscription is called on every
    /// snapshot.
    /// </summary>
    private void AcquireComparison()
    {
        if (_comparisonCache == null)
        {
            _comparisonCache = PlayerStatsCache.Instance;
            _comparisonCache.Changed += RefreshComparison;
        }
        _comparisonCache.AcquireSubscription(this);
    }

    /// <summary>
    /// Only Sheet changes matter, and only while a snapshot is shown.
    /// </summary>
    private void RefreshComparison(PlayerStatsCacheSection section)
    {
        if (section != PlayerStatsCacheSection.Sheet || _presentation == null || !_hasSnapshot)
        {
            return;
        }

        InspectionSnapshotAdapter.BindComparison(_presentation, _comparisonCache);
        _view?.RefreshStats();
    }

    private void ReleaseComparison()
    {
        if (_comparisonCache == null)
        {
            return;
        }

        _comparisonCache.Changed -= RefreshComparison;
        _comparisonCache.ReleaseSubscription(this);
        _comparisonCache = null;
    }

    private void ClosePreview()
    {
        _view?.HideItemDetails();
    }

    private void StopLoading()
    {
        _loading = false;
        if (_spinnerTimeoutCoroutine != null)
        {
            StopCoroutine(_spinnerTimeoutCoroutine);
            _spinnerTimeoutCoroutine = null;
        }
    }

    /// <summary>
    /// The handle is cleared before ShowUnavailable so its StopLoading call does not stop this
    /// finished coroutine.
    /// </summary>
    private IEnumerator SpinnerSafetyTimeoutRoutine()
    {
        yield return new WaitForSeconds(SPINNER_TIMEOUT_SECONDS);

        if (_loading)
        {
            _spinnerTimeoutCoroutine = null;
            ShowUnavailable();
        }
    }
}
