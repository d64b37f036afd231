/*
 * Runs a skin-collection window built with UI Toolkit, as a singleton that queries named elements
 * under "skinbook-root" and builds tab, filter, modal, card, grid, shop and wardrobe helpers.
 * Those helpers share the player's skin data through lambdas and report back through events that
 * refresh the view. The window can appear through GameObject activation (OnEnable/OnDisable) or
 * through Show/Hide, which toggle the window while the object stays active. Changes that arrive
 * while the window is hidden only set a flag, so the next Show does a full refresh. Window bounds
 * and close-button sizing are recomputed on a 100 ms schedule but skip all work while their inputs
 * are unchanged.
 */
using System;
using System.Collections;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;
using TMPro;
using UnityEngine.Serialization;

public class SkinBookPanelController : MonoBehaviour {
    /// <summary>
    /// Set in Awake by the first instance; a later duplicate destroys its own GameObject. Cleared
    /// in OnDestroy only if it still points here.
    /// </summary>
    public static SkinBookPanelController Instance { get; private set; }

    [HeaderAttribute("UI References")]
    [SerializeField][FormerlySerializedAs("uiDocument")] private UIDocument _uiDocument;
    /// <summary>
    /// FormerlySerializedAs keeps values that were serialized under the older field names.
    /// </summary>
    [SerializeField][FormerlySerializedAs("ObjectHelper")] private ObjectHelper _objectHelper;

    public UIDocument UiDocument { get { return _uiDocument; } }
    public ObjectHelper ObjectHelperRef { get { return _objectHelper; } }

    /// <summary>Shop view accessor for other screens.</summary>
    public SkinShopView ShopView { get { return _shopView; } }

    /// <summary>Wardrobe view accessor for other screens.</summary>
    public SkinWardrobeView WardrobeView { get { return _wardrobeView; } }

    /// <summary>True while the window element is shown and the GameObject is active.</summary>
    public bool IsShown { get { return gameObject.activeSelf && _shown; } }

    /// <summary>True when the panel is active, wired up and attached to its panel while its
    /// window is not shown.</summary>
    public static bool IsBuilt {
        get {
            // The chain short-circuits, so Instance is null-checked before any member is read, and
            // _root before its panel.
            return Instance != null
                && Instance.gameObject.activeSelf
                && Instance._isInitialized
                && !Instance._shown
                && Instance._root != null
                && Instance._root.panel != null;
        }
    }

    /// <summary>
    /// Starts as an empty object so lookups work before any player is found; OnEnable, Show and
    /// UpdateSkinData replace it. Most helpers read it through () =&gt; _playerSkinData and so see
    /// each replacement, but the card builder receives the object itself and is reconfigured on
    /// every RefreshUI.
    /// </summary>
    private PlayerSkinBookData _playerSkinData = new PlayerSkinBookData();

    private SkinBookPreviewController _previewController;
    private SkinBookCardBuilder _cardBuilder;
    private SkinBookAnimationPreview _animationPreview;
    private SkinBookFilterManager _filterManager;
    private SkinBookTabManager _tabManager;
    private SkinBookModalManager _modalManager;
    private SkinBookGridController _gridController;
    private SkinShopView _shopView;
    private SkinWardrobeView _wardrobeView;
    /// <summary>
    /// Set at the end of InitializeUI and cleared by CleanupEventHandlers in OnDisable, so each
    /// activation re-queries the elements and builds new managers.
    /// </summary>
    private bool _isInitialized;

    // Visual states
    private bool _isMinimized;

    // UI Element references
    private VisualElement _root;
    private VisualElement _skinbookGrid;
    private ScrollView _skinbookScroll;
    private Button _closeButton;
    private VisualElement _minimizedBar;
    private Label _minimizedPreviewLabel;
    private Button _minimizedClosePreviewButton;
    private Button _minimizedBackToShopButton;
    private Label _globalProgressLabel;
    private VisualElement _globalProgressFill;
    private VisualElement _classProgressContainer;
    private Label _gemCountLabel;

    /// <summary>
    /// OnFilterChanged sets this just before it switches the class tab, so the OnTabChanged that
    /// follows keeps the search text; OnTabChanged then resets it.
    /// </summary>
    private bool _preserveSearchOnTabChange;

    /// <summary>
    /// Used in place of Screen.dpi by LayoutClose on phones when the panel renders to a target
    /// texture.
    /// </summary>
    private float _closeCaptureDpi;

    /// <summary>
    /// Tuple equality compares slot by slot, so the names here don't matter: LayoutClose stores
    /// chromeInsets in the fourth slot and dragMinHeight in the fifth.
    /// </summary>
    private (float scale, float dpi, bool phone, float dragMinHeight, float paddingRight) _closeInputs;

    /// <summary>
    /// The button LayoutClose last handled; a different button means the elements were re-queried,
    /// so a GeometryChanged callback is registered on its drag bar.
    /// </summary>
    private Button _laidOutClose;

    // Re-runs the window layout periodically while the panel is shown.
    private IVisualElementScheduledItem _closeLayout;

    // The window layout's last inputs; the layout is redone only when one of them changes.
    private (VisualElement root, Vector2 refDlc, Rect safeArea, float scale, bool phone, bool minimized) _windowInputs;

    // Owned when the scene's settings don't render to a target texture.
    private PanelSettings _originalSettings;
    /// <summary>
    /// Created by EnsureWindowSettings. OnDestroy destroys it and puts _originalSettings back if
    /// the document still uses this copy.
    /// </summary>
    private PanelSettings _ownedSettings;

    /// <summary>
    /// Differs from gameObject.activeSelf because Hide leaves the GameObject active; set in
    /// OnEnable and Show, cleared in OnDisable and Hide.
    /// </summary>
    private bool _shown;

    // Set when changes arrive while the window is hidden, so the next Show() refreshes.
    private bool _changedWhileHidden;


    /// <summary>
    /// Singleton guard: a second copy removes its whole GameObject and returns before touching
    /// Instance.
    /// </summary>
    private void Awake() {
        if (Instance != null && Instance != this) {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    /// <summary>
    /// The order matters: the preview controller is resolved before InitializeUI because
    /// CreateManagers hands it to the card builder, animation preview and grid. The settings are
    /// swapped before LayoutWindow reads them. _shown is set first so the RefreshUI at the end
    /// renders instead of only flagging a change.
    /// </summary>
    private void OnEnable() {
        _shown = true;
        ResolvePreviewController();
        EnsureWindowSettings();
        InitializeUI();
        if (_uiDocument != null) KeptWindow.Show(_uiDocument.rootVisualElement);
        LayoutWindow();
        // Pause any earlier schedule before a new one is queued.
        _closeLayout?.Pause();
        // Every(100) re-runs LayoutWindow every 100 ms; the earlier schedule is paused so two
        // loops never run side by side.
        if (_root != null) _closeLayout = _root.schedule.Execute(LayoutWindow).Every(100);
        RestorePanel();
        var player = FindLocalPlayer();
        // Without a local player the current data, empty or left from before, is still rendered.
        if (player == null) {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][SkinBookPanelController][OnEnable] Local player not found.");
            RefreshUI();
            return;
        }
        // A player with no data object keeps whatever _playerSkinData already holds.
        if (player.skinBookData != null) {
            _playerSkinData = player.skinBookData;
        }
        // While claim mode is active it drives the window instead of the normal grid refresh.
        if (SkinBookClaimMode.IsActive) RefreshClaimMode();
        else RefreshUI();
        _changedWhileHidden = false;
    }

    /// <summary>
    /// Unlike Hide, this always exits claim mode, unsubscribes every handler and clears
    /// _isInitialized, so the next OnEnable rebuilds the whole UI.
    /// </summary>
    private void OnDisable() {
        _shown = false;
        _changedWhileHidden = true;
        _animationPreview?.Close();
        _shopView?.Release();
        _wardrobeView?.Release();
        _closeLayout?.Pause();

        SkinBookClaimMode.Exit();

        if (_previewController != null && _previewController.IsPreviewActive) _previewController.RevertPreview();

        RestorePanel();

        // This has to run before the next InitializeUI; otherwise SubscribeEvents would add the
        // same handlers to the buttons a second time.
        CleanupEventHandlers();

        if (_root != null) {
            _root.style.display = DisplayStyle.None;
        }
        SkinBookPanelUiHelper.SetMinimizedBarVisible(_minimizedBar, false);
    }

    /// <summary>
    /// Closes the animation preview and releases the text bindings for _root before the singleton
    /// slot is cleared.
    /// </summary>
    private void OnDestroy() {
        _animationPreview?.Close();
        CollectionText.Dispose(_root);
        if (Instance == this) Instance = null;
        // Only settings created here are destroyed; the scene's own asset stays untouched.
        if (_ownedSettings == null) return;
        if (_uiDocument != null && _uiDocument.panelSettings == _ownedSettings)
            _uiDocument.panelSettings = _originalSettings;
        Destroy(_ownedSettings);
    }

    /// <summary>
    /// Runs at most once. It returns if a copy already exists, if there is no document or settings,
    /// or if the settings render to a texture. Otherwise it swaps in a copy configured through
    /// UiScale.ConfigureMenu, so the scene asset is never edited; DontSave keeps the runtime copy
    /// out of saved data.
    /// </summary>
    private void EnsureWindowSettings() {
        if (_ownedSettings != null || _uiDocument == null || _uiDocument.panelSettings == null
            || _uiDocument.panelSettings.targetTexture != null) return;
        _originalSettings = _uiDocument.panelSettings;
        _ownedSettings = UiScale.CreateSettings(_originalSettings);
        _ownedSettings.name = "Skin Collection display settings";
        _ownedSettings.hideFlags = HideFlags.DontSave;
        UiScale.ConfigureMenu(_ownedSettings, 0f);
        _uiDocument.panelSettings = _ownedSettings;
    }

    // A rebuild runs only when an input actually changes.
    private void LayoutWindow() {
        // refDlc is the render size in pixels: the texture size, or the screen size when there is
        // no texture. With a texture, the whole texture counts as the safe area.
        if (_root == null) return;
        var settings = _uiDocument.panelSettings;
        var targetTexture = settings.targetTexture;
        var refDlc = targetTexture != null
            ? new Vector2(targetTexture.width, targetTexture.height)
            : new Vector2(Screen.width, Screen.height);
        var safeArea = targetTexture != null
            ? new Rect(Vector2.zero, refDlc)
            : Screen.safeArea;
        var scale = settings.scale;
        var inputs = (root: _root, refDlc, safeArea, scale, phone: UiScale.Phone, minimized: _isMinimized);
        var last = _windowInputs;
        // Each input is compared, and the root by reference, so a re-queried root forces a new
        // layout even when the sizes are equal.
        if (ReferenceEquals(inputs.root, last.root) && inputs.refDlc == last.refDlc
            && inputs.safeArea == last.safeArea && inputs.scale == last.scale
            && inputs.phone == last.phone && inputs.minimized == last.minimized) return;
        _windowInputs = inputs;

        // Pixels are divided by the panel scale to get panel units; for example, a 1920x1080
        // screen at scale 2 gives a 960x540 reference. While minimized, bounds are not applied,
        // because MinimizePanelForPreview cleared them.
        if (!_isMinimized) PanelWindowSizing.ApplyBounds(_root, new Rect(safeArea.position / scale, safeArea.size / scale), refDlc / scale);
        LayoutClose();
    }

    // The panel scale is the render width over the laid-out root width; without a root
    // rect yet, the raw width formula stands in.
    private void LayoutClose() {
        // Returns early when there is no close button; otherwise it sizes the button, its drag bar
        // and the tab row from the effective on-screen scale.
        if (_closeButton == null) return;

        bool phone = UiScale.Phone;
        var settings = _uiDocument.panelSettings;
        float captureWidth = phone
            ? (settings != null && settings.targetTexture != null ? _closeCaptureDpi : Screen.dpi)
            : 0f;
        // captureWidth holds a DPI value on phones and 0 elsewhere; a zero, negative or infinite
        // reading also becomes 0.
        if (captureWidth <= 0f || float.IsInfinity(captureWidth)) captureWidth = 0f;
        var rt = settings != null ? settings.targetTexture : null;
        float rtWidth = rt != null ? rt.width : Screen.width;
        float panelScale;
        var tree = _root.panel?.visualTree;
        // Example: a 1920-pixel render width over a visual tree laid out 960 wide gives panelScale
        // 2. Before the first layout, the width is 0 and UiScale.PanelScale(rtWidth) is used
        // instead.
        if (tree == null || tree.layout.width <= 0f) panelScale = UiScale.PanelScale(rtWidth);
        else panelScale = rtWidth / tree.layout.width;
        // The world transform's scale is folded into the panel scale.
        var worldScale = _root.parent?.parent ?? _closeButton.parent;
        Vector3 worldScaleValue = worldScale.worldTransform.lossyScale;
        float layoutCorrection = Mathf.Min(Mathf.Abs(worldScaleValue.x), Mathf.Abs(worldScaleValue.y));
        float scale = panelScale * layoutCorrection;
        var dragBar = _closeButton.parent;
        float dragMinHeight = 0f;
        // The drag bar's vertical padding and borders, added back to its min height so the content
        // area still fits the button badge.
        float chromeInsets = dragBar.resolvedStyle.paddingTop + dragBar.resolvedStyle.paddingBottom
            + dragBar.resolvedStyle.borderTopWidth + dragBar.resolvedStyle.borderBottomWidth;
        var inputs = (scale, captureWidth, phone, chromeInsets, dragMinHeight);
        if (_laidOutClose == _closeButton && inputs.Equals(_closeInputs)) return;
        if (_laidOutClose != _closeButton)
            dragBar.RegisterCallback<GeometryChangedEvent>(_ => LayoutClose(), TrickleDown.NoTrickleDown);
        _laidOutClose = _closeButton;
        _closeInputs = inputs;

        // Tabs are held to at least the touch floor.
        var tabFloor = (StyleLength)UiScale.TouchFloor(scale);
        var tabRow = _root.Q<VisualElement>("navigation-tabs");
        tabRow?.Query<Button>().ForEach(tab => tab.style.minHeight = tabFloor);

        // Clearing the inline padding lets the stylesheet values apply again before the button is
        // sized.
        dragBar.style.paddingTop = StyleKeyword.Null;
        dragBar.style.paddingRight = StyleKeyword.Null;
        float badge = InventoryPresentation.LayoutClose(_closeButton, scale, captureWidth, 52f);
        // The returned badge height plus the chrome becomes the bar's min height; a 40 px badge
        // with 8+8 padding and 1+1 border gives 58 px.
        dragBar.style.minHeight = badge + chromeInsets;
    }

    public void Toggle() {
        // An inactive panel is brought up instead; OnEnable shows it.
        if (!gameObject.activeSelf) { gameObject.SetActive(true); return; }
        if (_shown) Hide(); else Show();
    }

    /// <summary>
    /// Shows the window, activating the GameObject first if needed, and refreshes either fully or
    /// only the cheap parts depending on pending changes.
    /// </summary>
    public void Show() {
        if (!gameObject.activeSelf) {
            gameObject.SetActive(true);
            return;
        }
        if (_shown) return;
        if (!_isInitialized) InitializeUI();
        // A failed initialization, such as a missing document or root, returns here and leaves
        // _shown false.
        if (!_isInitialized) return;
        _shown = true;
        if (_uiDocument != null) KeptWindow.Show(_uiDocument.rootVisualElement);
        _closeLayout?.Resume();
        RestorePanel();

        // Picks up the local player's current skin data if it was swapped while hidden.
        var player = FindLocalPlayer();
        // The reference comparison catches a player whose data object was replaced while the
        // window was hidden.
        if (player != null && player.skinBookData != null
            && !ReferenceEquals(player.skinBookData, _playerSkinData)) {
            _playerSkinData = player.skinBookData;
            _changedWhileHidden = true;
        }
        if (SkinBookClaimMode.IsActive) RefreshClaimMode();
        else if (_changedWhileHidden) RefreshUI();
        else {
            // With nothing pending, only the cheap parts run: the gem count and the shop/wardrobe
            // visibility for the current tab, since Hide released both views.
            UpdateGemCount();
            _shopView?.SetShown(_tabManager.IsFeaturedView);
            _wardrobeView?.SetShown(_tabManager.IsWardrobeView, _tabManager.IsDyesView);
        }
        _changedWhileHidden = false;
    }

    /// <summary>
    /// Unlike OnDisable, this leaves the GameObject active and the managers subscribed, and only
    /// pauses the layout schedule, so Show can resume without rebuilding anything.
    /// </summary>
    public void Hide() {
        if (!_shown) return;
        _shown = false;
        _animationPreview?.Close();
        _shopView?.Release();
        _wardrobeView?.Release();
        // Active claim mode is exited; any running preview is reverted before the window is
        // restored from its minimized state.
        if (SkinBookClaimMode.IsActive) SkinBookClaimMode.Exit();

        if (_previewController != null && _previewController.IsPreviewActive) _previewController.RevertPreview();

        RestorePanel();
        _modalManager?.HideModals();
        _closeLayout?.Pause();
        SkinBookPanelUiHelper.SetMinimizedBarVisible(_minimizedBar, false);
        if (_uiDocument != null) KeptWindow.Hide(_uiDocument.rootVisualElement);
    }

    /// <summary>
    /// Opens the window straight onto a class/type view — the contextual entry point from
    /// other screens.
    /// </summary>
    public void Browse(PlayerStats.PlayerClass playerClass, SkinType type) {
        // An inactive object is activated, which runs OnEnable; an active one goes through Show.
        // The class tab is chosen before the type tab, and an unmapped class leaves the current
        // class tab as it is.
        if (!gameObject.activeSelf) gameObject.SetActive(true); else Show();
        RestorePanel();
        var cls = KeyToClass(playerClass);
        if (cls.HasValue) _tabManager?.SelectClassTab(cls.Value);
        _tabManager?.SelectTypeTab(type);
    }

    /// <summary>
    /// Maps the four named classes; any other value gives null.
    /// </summary>
    private static SkinBookClass? KeyToClass(PlayerStats.PlayerClass key) {
        switch (key) {
            case PlayerStats.PlayerClass.Warrior: return SkinBookClass.Warrior;
            case PlayerStats.PlayerClass.Hunter: return SkinBookClass.Hunter;
            case PlayerStats.PlayerClass.Wizard: return SkinBookClass.Wizard;
            case PlayerStats.PlayerClass.Paladin: return SkinBookClass.Paladin;
            default: return null;
        }
    }

    public void MinimizePanelForPreview(int skinId) {
        // The helper sets _isMinimized and fills the bar label with the skin name from the lambda.
        SkinBookPanelUiHelper.MinimizePanel(
            new SkinBookPanelMinimizeRefs {
                Root = _root,
                MinimizedBar = _minimizedBar,
                MinimizedLabel = _minimizedPreviewLabel
            },
            ref _isMinimized,
            () => SkinBookPanelUiHelper.ResolveSkinName(skinId));
        // Bounds are cleared so the minimized bar is not held to the full-window rectangle.
        PanelWindowSizing.ClearBounds(_root);
    }

    /// <summary>
    /// Brings the grid back from the minimized preview bar and re-lays out the window.
    /// </summary>
    public void RestorePanel() {
        // The minimized flag is one of LayoutWindow's inputs, so restoring from the bar re-applies
        // the window bounds.
        SkinBookPanelUiHelper.RestorePanel(_root, _minimizedBar, ref _isMinimized);
        LayoutWindow();
    }

    public void UpdateSkinData(PlayerSkinBookData data) {
        // A null argument becomes a fresh empty object. The modal manager is told about the sync
        // before the grid refresh, and its look result is refreshed after it.
        _playerSkinData = data ?? new PlayerSkinBookData();
        _modalManager?.OnSkinsSynced();
        RefreshUI();
        _modalManager?.RefreshLookResult();
        // The gem count is read again one frame later.
        if (isActiveAndEnabled) StartCoroutine(RefreshGemCountDeferredRoutine());
    }

    private IEnumerator RefreshGemCountDeferredRoutine() {
        // Waits one frame, then reads the gem count again.
        yield return null;
        UpdateGemCount();
    }

    /// <summary>
    /// Guarded by _isInitialized. It needs the document and the root element; the root is only set
    /// to Flex after every manager is wired up.
    /// </summary>
    private void InitializeUI() {
        if (_isInitialized) return;

        if (_uiDocument == null) {
            Debug.LogError($"[ERROR][{gameObject.scene.name}][SkinBookPanelController][InitializeUI] UIDocument is null.");
            return;
        }

        if (!QueryUIElements()) return;

        CreateManagers();
        SubscribeEvents();
        // The filter manager receives the initial tab state before any tab event can fire.
        _filterManager?.SetTabState(_tabManager.IsFeaturedView, _tabManager.CurrentClassFilter, _tabManager.CurrentTypeFilter);
        SkinBookPanelUiHelper.SetMinimizedBarVisible(_minimizedBar, false);

        _isInitialized = true;

        _root.style.display = DisplayStyle.Flex;
    }

    private bool QueryUIElements() {
        // Retain receives the previous root together with the one just queried.
        _root = CollectionText.Retain(_root, _uiDocument.rootVisualElement.Q<VisualElement>("skinbook-root"));
        if (_root == null) {
            Debug.LogError($"[ERROR][{gameObject.scene.name}][SkinBookPanelController][InitializeUI] Root 'skinbook-root' not found.");
            return false;
        }
        // RefreshLocalizedControls is registered here as the language-change callback.
        CollectionText.Initialize(_root, RefreshLocalizedControls);
        CollectionCaptions.SkinBook(_root);
        _root.AddToClassList("skinbook-phone");
        _skinbookScroll = _root.Q<ScrollView>("skinbook-scroll");
        // The grid is looked up inside the scroll view when one exists, otherwise directly under
        // the root.
        _skinbookGrid = _skinbookScroll != null
            ? _skinbookScroll.Q<VisualElement>("skinbook-grid")
            : _root.Q<VisualElement>("skinbook-grid");
        _closeButton = _root.Q<Button>("close-button");
        CollectionText.Tooltip(_closeButton, () => CollectionText.Localize("ui.collections.close", "Close"));
        _minimizedBar = _root.Q<VisualElement>("minimized-preview-bar");
        _minimizedPreviewLabel = _root.Q<Label>("minimized-preview-label");
        _minimizedClosePreviewButton = _root.Q<Button>("minimized-close-preview-button");
        _minimizedBackToShopButton = _root.Q<Button>("minimized-back-to-shop-button");
        _globalProgressLabel = _root.Q<Label>("global-progress");
        _globalProgressFill = _root.Q<VisualElement>("global-progress-fill");
        _classProgressContainer = _root.Q<VisualElement>("class-progress-container");
        _gemCountLabel = _root.Q<Label>("gem-count");
        SkinBookCurrencyHelper.SetGemIconArt(_root.Q<VisualElement>("gem-icon"));
        return true;
    }

    /// <summary>
    /// The order matters: tabs come first because the filter state, grid and progress read them.
    /// The modal manager comes before the card builder, whose callbacks are built from it. The
    /// animation preview comes after the card builder so its Open can be wired in.
    /// </summary>
    private void CreateManagers() {
        _tabManager = new SkinBookTabManager(_root);
        _tabManager.SetupTabs();

        _filterManager = new SkinBookFilterManager(_root);
        _filterManager.SetupOwnershipFilters();
        _filterManager.SetupRarityFilters();
        _filterManager.SetupSortButtons();
        _filterManager.SetupSearchField();

        var panelContext = new SkinBookPanelFactoryContext {
            FindLocalPlayer = FindLocalPlayer,
            RefreshUI = RefreshUI,
            SetEquippedSkin = SetEquippedSkinInData,
            ClearEquippedSkin = ClearEquippedSkinInData,
            GetPreviewController = () => _previewController,
            OnTryNowPreviewStarted = MinimizePanelForPreview,
            GetPlayerSkinData = () => _playerSkinData,
            StartCoroutine = StartCoroutine,
            StopCoroutine = c => { if (c != null) StopCoroutine(c); }
        };

        _modalManager = new SkinBookModalManager(SkinBookPanelFactory.BuildModalDependencies(panelContext));

        _modalManager.InitializeModals(_root);

        _cardBuilder = new SkinBookCardBuilder(_previewController);
        _cardBuilder.Configure(SkinBookPanelFactory.CreateCardCallbacks(_modalManager),
            SkinBookPlayerHelper.GetClassName,
            _playerSkinData);
        _animationPreview = new SkinBookAnimationPreview(_root, _objectHelper, _previewController);
        _cardBuilder.OnAnimationPreview = _animationPreview.Open;

        var gridDependencies = new SkinBookGridDependencies {
            SkinbookGrid = _skinbookGrid,
            TabManager = _tabManager,
            FilterManager = _filterManager,
            CardBuilder = _cardBuilder,
            PreviewController = _previewController,
            FindLocalPlayer = FindLocalPlayer,
            GetPlayerSkinData = () => _playerSkinData
        };

        _gridController = new SkinBookGridController(gridDependencies);

        // Shop purchases go through BuyShopLook to the purchase modal. Wardrobe equips go through
        // the modal manager, and its last callback switches to the featured tab.
        _shopView = new SkinShopView(_root, _objectHelper, () => _playerSkinData,
            () => SkinBookPlayerHelper.GetLocalPlayerClass(FindLocalPlayer()),
            BuyShopLook);
        _wardrobeView = new SkinWardrobeView(_root, _objectHelper, () => _playerSkinData,
            () => SkinBookPlayerHelper.GetLocalPlayerClass(FindLocalPlayer()),
            (id, type) => _modalManager?.OnEquipClicked(id, type),
            () => _tabManager?.SelectFeaturedTab());
    }

    /// <summary>
    /// Each += here has a matching -= in CleanupEventHandlers.
    /// </summary>
    private void SubscribeEvents() {
        if (_closeButton != null)
            _closeButton.clicked += OnCloseButtonClicked;

        if (_minimizedClosePreviewButton != null)
            _minimizedClosePreviewButton.clicked += OnMinimizedClosePreviewClicked;

        if (_minimizedBackToShopButton != null)
            _minimizedBackToShopButton.clicked += OnMinimizedBackToShopClicked;

        _tabManager.OnTabChanged += OnTabChanged;
        _filterManager.OnFilterChanged += OnFilterChanged;
    }

    /// <summary>
    /// Unsubscribes every handler and cleans up the managers; the grid controller is dropped and
    /// CreateManagers makes a new one on the next initialization.
    /// </summary>
    private void CleanupEventHandlers() {
        if (_closeButton != null)
            _closeButton.clicked -= OnCloseButtonClicked;

        if (_minimizedClosePreviewButton != null)
            _minimizedClosePreviewButton.clicked -= OnMinimizedClosePreviewClicked;

        if (_minimizedBackToShopButton != null)
            _minimizedBackToShopButton.clicked -= OnMinimizedBackToShopClicked;

        if (_tabManager != null) {
            _tabManager.OnTabChanged -= OnTabChanged;
            _tabManager.CleanupTabs();
        }

        if (_filterManager != null) {
            _filterManager.OnFilterChanged -= OnFilterChanged;
            _filterManager.CleanupFilters();
        }

        if (_modalManager != null)
            _modalManager.CleanupModals();

        _gridController = null;
        _isInitialized = false;
    }

    /// <summary>
    /// Re-render the open panel after a language change; a hidden panel refreshes on its
    /// next Show().
    /// </summary>
    private void RefreshLocalizedControls() {
        _filterManager?.RefreshLocalizedControls();
        if (!_shown) { _changedWhileHidden = true; return; }
        _shopView?.Refresh();
        _wardrobeView?.Refresh();
        if (_isInitialized) RefreshSkinGrid();
    }

    /// <summary>
    /// The card builder is reconfigured on every call, so cards use the current _playerSkinData
    /// even after it was replaced.
    /// </summary>
    private void RefreshUI() {
        if (!_isInitialized) return;
        if (!_shown) {
            _changedWhileHidden = true;
            return;
        }

        _cardBuilder.Configure(
            SkinBookPanelFactory.CreateCardCallbacks(_modalManager),
            SkinBookPlayerHelper.GetClassName,
            _playerSkinData);

        UpdateProgressCounters();
        UpdateGemCount();
        RefreshSkinGrid();
    }

    /// <summary>
    /// Unscaled time keeps the previews animating when the time scale is 0. Escape is only handled
    /// while the window is shown and MenuEscape hands it the window layer.
    /// </summary>
    private void Update() {
        if (!_shown) return;
        _animationPreview?.Advance(Time.unscaledDeltaTime);
        _wardrobeView?.Advance(Time.unscaledDeltaTime);

        if (MenuEscape.MayTakeBack && Input.GetKeyDown(KeyCode.Escape)
            && MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
            CloseTopLayer();
    }

    /// <summary>Escape closes exactly one layer, innermost first — never the whole panel.</summary>
    private void CloseTopLayer() {
        // A modal counts as open only when its inline display is Flex; modals come first, then the
        // preview, then the animation preview.
        bool purchaseModalOpen = _root?.Q("purchase-modal")?.style.display.value == DisplayStyle.Flex;
        bool exchangeModalOpen = _root?.Q("exchange-modal")?.style.display.value == DisplayStyle.Flex;
        if (purchaseModalOpen || exchangeModalOpen) {
            _modalManager?.HideModals();
        } else if (_previewController != null && _previewController.IsPreviewActive) {
            OnMinimizedClosePreviewClicked();
        } else if (_animationPreview?.IsOpen ?? false) {
            _animationPreview.Close();
        } else {
            OnCloseButtonClicked();               // the panel itself closes last
        }
        // Clears input state so the same Escape press is not handled again elsewhere in this
        // frame.
        Input.ResetInputAxes();
    }

    /// <summary>
    /// Passes the progress label, fill and per-class container to the helper along with the tab
    /// manager and the current data.
    /// </summary>
    private void UpdateProgressCounters() {
        SkinBookPanelUiHelper.UpdateProgressCounters(
            new SkinBookProgressRefs {
                GlobalProgressLabel = _globalProgressLabel,
                GlobalProgressFill = _globalProgressFill,
                ClassProgressContainer = _classProgressContainer
            },
            _tabManager,
            _playerSkinData);
    }

    /// <summary>
    /// Shows the local player's gem balance in the header.
    /// </summary>
    private void UpdateGemCount() {
        // A missing player is passed through to the helper as null.
        SkinBookPanelUiHelper.UpdateGemCount(_gemCountLabel, FindLocalPlayer());
    }

    /// <summary>
    /// Refreshes the grid and then re-applies shop/wardrobe visibility for the active tab.
    /// </summary>
    private void RefreshSkinGrid() {
        _gridController?.RefreshGrid();
        _shopView?.SetShown(_tabManager.IsFeaturedView);
        _wardrobeView?.SetShown(_tabManager.IsWardrobeView, _tabManager.IsDyesView);
    }

    /// <summary>
    /// The set name is built lazily from the localized format; title T and class name C give "T C
    /// Set" with the fallback text.
    /// </summary>
    private void BuyShopLook(SkinShopSet set, int[] skinIds) {
        _modalManager?.ShowPurchaseModal(
            skinIds,
            () => CollectionText.Format("ui.skinbook.set.name", "{0} {1} Set",
                set.Title, SkinBookPlayerHelper.GetClassName(set.Class)),
            set.Price);
    }

    /// <summary>
    /// Hands the window to the claim-equip mode — see SkinBookClaimMode.
    /// </summary>
    public void RefreshClaimMode() {
        SkinBookClaimMode.Refresh(_root, _tabManager, FindLocalPlayer(), () => RefreshUI());
    }

    /// <summary>
    /// Any type other than Body writes the weapon slot.
    /// </summary>
    private void SetEquippedSkinInData(int skinId, SkinType type) {
        if (_playerSkinData == null) return;
        if (type == SkinType.Body) _playerSkinData.equippedBodySkinId = skinId;
        else _playerSkinData.equippedWeaponSkinId = skinId;
    }

    private void ClearEquippedSkinInData(SkinType type) {
        if (_playerSkinData == null) return;
        // 0 is written to mean no skin is equipped in that slot.
        if (type == SkinType.Body) _playerSkinData.equippedBodySkinId = 0;
        else _playerSkinData.equippedWeaponSkinId = 0;
    }

    private PlayerGeneral FindLocalPlayer() => SkinBookPlayerHelper.FindLocalPlayer(_objectHelper);

    /// <summary>
    /// Prefer the preview controller's own Instance over a scene search.
    /// </summary>
    private void ResolvePreviewController() {
        // Once a controller is found it is cached, and later calls return here.
        if (_previewController != null) return;

        _previewController = SkinBookPreviewController.Instance ?? FindObjectOfType<SkinBookPreviewController>();
    }

    /// <summary>
    /// Clears the search unless the tab switch came from OnFilterChanged, then passes the new tab
    /// state to the filters and does a full refresh.
    /// </summary>
    private void OnTabChanged() {
        if (_filterManager == null || _tabManager == null) return;

        if (!_preserveSearchOnTabChange) {
            _filterManager.ClearSearch();
        }

        _preserveSearchOnTabChange = false;

        _filterManager.SetTabState(_tabManager.IsFeaturedView, _tabManager.CurrentClassFilter, _tabManager.CurrentTypeFilter);

        RefreshUI();
    }

    private void OnFilterChanged() {
        // When the helper picks a class, switching the tab raises OnTabChanged, which does the
        // full refresh while keeping the search.
        if (SkinBookAutoSwitchHelper.TryGetAutoSwitchTargetClass(_tabManager, _filterManager, FindLocalPlayer(), out var targetClass)) {
            _preserveSearchOnTabChange = true;
            _tabManager.SelectClassTab(targetClass);
            return;
        }

        // Otherwise only the grid and view visibility refresh; the progress and gem counts stay as
        // they are.
        RefreshSkinGrid();
    }

    /// <summary>
    /// Reverts any live preview and restores the panel before hiding it, so the next Show starts
    /// from the full window.
    /// </summary>
    private void OnCloseButtonClicked() {
        if (_previewController != null && _previewController.IsPreviewActive) _previewController.RevertPreview();
        RestorePanel();
        Hide();
    }

    /// <summary>
    /// Ends the preview but keeps the window open, then does a full refresh.
    /// </summary>
    private void OnMinimizedClosePreviewClicked() {
        if (_previewController != null && _previewController.IsPreviewActive) _previewController.RevertPreview();
        RestorePanel();
        RefreshUI();
    }

    /// <summary>
    /// Leaves any preview running, returns from the bar to the full window, and refreshes.
    /// </summary>
    private void OnMinimizedBackToShopClicked() {
        RestorePanel();
        RefreshUI();
    }
}
