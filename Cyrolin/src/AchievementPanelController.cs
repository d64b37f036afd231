using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Controls the Achievement Panel UI using UI Toolkit.
/// Displays achievements organized by category with progress tracking.
/// </summary>
public class AchievementPanelController : MonoBehaviour
{
    [Header("UI References")]
    [SerializeField] private UIDocument uiDocument;
    [SerializeField] private VisualTreeAsset achievementPanelAsset;
    
    // UI Elements
    private VisualElement _root;
    private VisualElement _overlay;
    private VisualElement _achievementList;
    private Button _closeButton;
    private Toggle _hideLockedToggle;
    private Toggle _hideCompletedToggle;
    private VisualElement _sortButtons;
    private Label _progressLabel;
    private VisualElement _filterContainer;
    private readonly Dictionary<VisualElement, EventCallback<ClickEvent>> _clickCallbacks = new Dictionary<VisualElement, EventCallback<ClickEvent>>();
    private Dictionary<int, Button> _categoryTabs = new Dictionary<int, Button>();
    private AchievementDesktopPresentation _desktop;
    private bool _pcCapture;

    // State
    private int _selectedCategory = -1; // -1 = all categories
    private bool _showLocked = true; // Show locked achievements by default
    private bool _showCompleted = true; // Show completed achievements by default
    private List<ClientAchievementData> _filteredAchievements = new List<ClientAchievementData>();
    /// <summary>
    /// Kept across list rebuilds and filter changes, so cards stay expanded when they are rebuilt.
    /// </summary>
    private HashSet<int> _expandedAchievements = new HashSet<int>(); // Track expanded multi-tier achievements
    
    // Keyboard activation dedup. An Enter keydown and a NavigationSubmit can arrive in the same
    // frame for one key press; whichever arrives first activates the row and records a
    // frame-scoped token, and the late duplicate is consumed.
    private int _navSubmitFrame = -1;
    private int _navSubmitId = -1;
    private int _keySubmitFrame = -1;
    private int _keySubmitId = -1;
    private int _keyTabFrame = -1;
    private int _activeTierAchievementId = -1;
    private VisualElement _activeTierDetails;
    private VisualElement _tierFocusInputRoot;
    private VisualElementFocusRing _tierFocusRing;
    private IVisualElementScheduledItem _tierFocusSchedule;
    private int _hiddenTierAchievementId = -1;

    // Sorting options - built on each access so translations stay current
    private static List<string> SortOptions => new List<string>
    {
        CollectionText.Localize("ui.achievements.sort.rarity.desc", "Rarity (High → Low)"),
        CollectionText.Localize("ui.achievements.sort.rarity.asc", "Rarity (Low → High)"),
        CollectionText.Localize("ui.achievements.sort.progress", "Close to Completion"),
        CollectionText.Localize("ui.achievements.sort.name.asc", "Name (A → Z)"),
        CollectionText.Localize("ui.achievements.sort.name.desc", "Name (Z → A)")
    };
    
    private int _currentSortOption = 0;

    // Category tab keys, ordered to match AchievementCategory
    private static readonly string[] CategoryTabNames = { "combat", "economy", "progression", "exploration", "social" };
    
    // Sprite cache for achievement icons
    private Dictionary<string, Sprite> _spriteCache = new Dictionary<string, Sprite>();

    // Track if data changed while panel was hidden - triggers rebuild on next Show()
    private bool _changedWhileHidden = true;
    private bool _listBuilt;
    private PlayerGeneral _listPlayer;
    
    // Const for "All" category to improve readability and maintainability
    private const int AllCategory = -1;

    // ==================== LIFECYCLE ====================

    // Singleton instance for easy access from other scripts
    public static AchievementPanelController Instance { get; private set; }

    void Awake()
    {
        // Register as singleton
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    void Start()
    {
        InitializeUI();
        // Panel starts hidden; data will be refreshed when Show() is called.
    }

    void Update()
    {
        // Escape closes the panel only while it is visible and only if the window escape layer is
        // granted to this panel.
        if (Input.GetKeyDown(KeyCode.Escape) && IsVisible && MenuEscape.TryTakeEscape(this, EscapeLayer.Window)) Hide();
    }

    void OnDisable()
    {
        Hide();
    }

    void OnDestroy()
    {
        ReleaseUI();
    }
    
    /// <summary>
    /// Releases the focus trap first, because it holds handlers on the panel's visual tree, then
    /// unhooks every callback, then drops the element references.
    /// </summary>
    private void ReleaseUI()
    {
        ReleaseTierFocusTrap();
        _hiddenTierAchievementId = -1;
        _layoutSchedule?.Pause();
        _layoutSchedule = null;
        foreach (var callback in _clickCallbacks)
            callback.Key.UnregisterCallback(callback.Value);
        _clickCallbacks.Clear();
        _closeButton?.UnregisterCallback<NavigationSubmitEvent>(OnCloseSubmitted);
        _closeButton = null;
        _hideLockedToggle?.UnregisterValueChangedCallback(OnHideLockedChanged);
        _hideCompletedToggle?.UnregisterValueChangedCallback(OnHideCompletedChanged);
        _root?.UnregisterCallback<GeometryChangedEvent>(OnPanelGeometryChanged);
        _filterContainer?.UnregisterCallback<GeometryChangedEvent>(OnPanelGeometryChanged);
        _desktop?.Dispose();
        _desktop = null;
        CollectionText.Dispose(_root);
        _categoryTabs.Clear();
        _root = _overlay = _achievementList = _filterContainer = null;
        _sortButtons = null;
        _hideLockedToggle = _hideCompletedToggle = null;
        _progressLabel = null;
    }
    
    private void OnPanelGeometryChanged(GeometryChangedEvent evt)
    {
        AchievementNotificationController.LayoutNotifications(_root);
    }
    
    /// <summary>
    /// Show the achievement panel.
    /// </summary>
    public void Show()
    {
        InitializeUI();
        if (_overlay == null) return;
        var player = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();
        // The list is rebuilt when data changed while hidden, when it was never built, or when the
        // local player object differs from the one it was built for.
        if (_changedWhileHidden || !_listBuilt || player != _listPlayer)
        {
            RefreshAchievementList();
            UpdateProgressLabel();
            _listPlayer = player;
            _listBuilt = true;
            _changedWhileHidden = false;
        }
        _overlay.style.display = DisplayStyle.Flex;
        KeptWindow.Show(_overlay);
        _shown = true;
        // Brings back keyboard focus to the ladder that was open when the panel was hidden.
        RestoreTierFocus(_hiddenTierAchievementId);
        _hiddenTierAchievementId = -1;
        _layoutSchedule?.Pause();
        // Layout runs on the next scheduler tick, after the display change takes effect. Any
        // earlier pending layout is paused first, so only one is ever queued.
        _layoutSchedule = _root.schedule.Execute(() =>
        {
            AchievementNotificationController.LayoutNotifications(_root);
            _desktop?.RefreshLayout();
        });
    }
    
    /// <summary>
    /// Hide the achievement panel.
    /// </summary>
    public void Hide()
    {
        // Recorded only when the panel was shown. A second Hide (OnDisable after a close, for
        // example) would otherwise overwrite the saved id with the -1 left by the earlier release.
        if (_shown) _hiddenTierAchievementId = _activeTierAchievementId;
        _shown = false;
        ReleaseTierFocusTrap();
        if (_overlay != null)
        {
            KeptWindow.Hide(_overlay);
            _layoutSchedule?.Pause();
            _layoutSchedule = _root.schedule.Execute(() =>
            {
                AchievementNotificationController.LayoutNotifications(_root);
                _desktop?.RefreshLayout();
            });
        }
    }

    IVisualElementScheduledItem _layoutSchedule;

    bool _shown;

    /// <summary>True while the panel is shown.</summary>
    public bool IsVisible => _shown && _overlay != null;

    /// <summary>
    /// True while the panel is attached to the UI tree with its list built but not shown.
    /// </summary>
    public static bool IsBuilt =>
        Instance != null && Instance._overlay != null && Instance._overlay.panel != null &&
        Instance._listBuilt && !Instance._shown;

    /// <summary>
    /// Toggle panel visibility.
    /// </summary>
    public void Toggle()
    {
        if (IsVisible)
            Hide();
        else
            Show();
    }
    
    /// <summary>
    /// Called when achievement data is received from the server.
    /// </summary>
    public void OnAchievementDataReceived()
    {
        // While hidden, updates only mark the list stale; the rebuild happens on the next Show.
        if (!IsVisible)
        {
            _changedWhileHidden = true;
            return;
        }
        if (IsVisible)
        {
            RefreshAchievementList();
            UpdateProgressLabel();
        }
    }
    
    /// <summary>
    /// Called when an achievement's progress is updated.
    /// </summary>
    public void OnAchievementProgressUpdated(int achievementID)
    {
        if (!IsVisible) { _changedWhileHidden = true; return; }
        if (IsVisible)
        {
            UpdateAchievementRow(achievementID);
            UpdateProgressLabel();
        }
    }
    
    /// <summary>
    /// Called when an achievement is unlocked.
    /// </summary>
    public void OnAchievementUnlocked(int achievementID, int tier)
    {
        if (!IsVisible) { _changedWhileHidden = true; return; }
        if (IsVisible)
        {
            UpdateAchievementRow(achievementID);
            UpdateProgressLabel();
        }
    }
    
    // ==================== UI INITIALIZATION ====================
    
    private void InitializeUI()
    {
        if (uiDocument == null)
        {
            Debug.LogError("[AchievementPanelController] UIDocument not assigned!");
            return;
        }

        var root = uiDocument.rootVisualElement;
        var overlay = root?.Q("achievement-overlay");
        // The same root with the same overlay still present means the tree is intact, so no
        // rebuild is needed.
        if (_root == root && _overlay != null && _overlay == overlay) return;
        ReleaseUI();
        _shown = false;
        _listBuilt = false;
        _listPlayer = null;
        _changedWhileHidden = true;
        _root = root;
        if (_root == null) return;

        // Without a panel asset, the document's existing content is used as it is.
        if (achievementPanelAsset != null)
        {
            CollectionText.Unbind(_root);
            _root.Clear();
            achievementPanelAsset.CloneTree(_root);
        }
        CollectionText.Initialize(_root, RefreshAchievementLanguage);
        CollectionCaptions.Achievements(_root);
        PanelWindowSizing.HeaderIdentity(_root.Q<Label>("locale-achievements-0"), "Achivements");

        // Query UI elements
        CacheElements();
        AchievementNotificationController.LayoutNotifications(_root);

        // Setup
        SetupPresentation();
        SetupEventHandlers();
        SetupCategoryTabs();
        ApplyV3Controls();

        // Panel starts hidden
        if (_overlay != null) _overlay.style.display = DisplayStyle.None;
    }
    
    private void CacheElements()
    {
        _overlay = _root.Q("achievement-overlay");
        _achievementList = _root.Q("achievement-list");
        _closeButton = _root.Q<Button>("close-button");
        _hideLockedToggle = _root.Q<Toggle>("hide-locked-toggle");
        _hideCompletedToggle = _root.Q<Toggle>("hide-completed-toggle");
        _sortButtons = _root.Q("sort-buttons");
        _progressLabel = _root.Q<Label>("progress-label");
        _root.RegisterCallback<GeometryChangedEvent>(OnPanelGeometryChanged);
        _filterContainer = _root.Q(null, "achievement-filters");
        _filterContainer?.RegisterCallback<GeometryChangedEvent>(OnPanelGeometryChanged);
    }

    /// <summary>
    /// A PanelSettings object selects the desktop presentation; without one, the phone classes are
    /// applied and rows are built here.
    /// </summary>
    private void SetupPresentation()
    {
        // The panel asset carries both layout contracts; the PC contract is the default.
        if (uiDocument.panelSettings != null)
        {
            _root.RemoveFromClassList("achievements-phone");
            _desktop = new AchievementDesktopPresentation(
                _root,
                uiDocument.panelSettings,
                GetAchievementIcon,
                CreateTierDetailsPanel,
                WireAchievementRow);
        }
        else
        {
            _root.RemoveFromClassList("achievements-pc");
            _root.RemoveFromClassList("achievements-pc-small");
            _root.AddToClassList("achievements-phone");
        }
    }

    private void SetupEventHandlers()
    {
        BindClick(_closeButton, evt => Hide());
        _closeButton?.RegisterCallback<NavigationSubmitEvent>(OnCloseSubmitted);

        if (_hideLockedToggle != null)
        {
            // The toggles mean "hide", so their values are the inverse of the show flags.
            _hideLockedToggle.SetValueWithoutNotify(!_showLocked);
            _hideLockedToggle.RegisterValueChangedCallback(OnHideLockedChanged);
        }
        
        if (_hideCompletedToggle != null)
        {
            _hideCompletedToggle.SetValueWithoutNotify(!_showCompleted);
            _hideCompletedToggle.RegisterValueChangedCallback(OnHideCompletedChanged);
        }
        
        SetupSortButtons();
    }

    /// <summary>
    /// Each element may be bound only once between builds, because the dictionary Add throws on a
    /// duplicate key. ReleaseUI unregisters and clears every entry.
    /// </summary>
    private void BindClick(VisualElement element, EventCallback<ClickEvent> callback)
    {
        if (element == null) return;
        _clickCallbacks.Add(element, callback);
        element.RegisterCallback(callback);
    }

    // ==================== EVENT CALLBACKS ====================
    
    private void OnCloseSubmitted(NavigationSubmitEvent evt)
    {
        Hide();
    }
    
    private void OnHideLockedChanged(ChangeEvent<bool> evt)
    {
        _showLocked = !evt.newValue;
        RefreshAchievementList();
    }
    
    private void OnHideCompletedChanged(ChangeEvent<bool> evt)
    {
        _showCompleted = !evt.newValue;
        RefreshAchievementList();
    }
    
    private void SetupSortButtons()
    {
        if (_sortButtons != null)
        {
            _sortButtons.Clear();
            for (int i = 0; i < SortOptions.Count; i++)
            {
                int optionIndex = i; // Capture for closure
                // Both the label and the tooltip are read through delegates, so a language change
                // updates them without rebuilding the buttons.
                var button = new Button { name = $"sort-{i}" }; CollectionText.Set(button, () => SortButtonLabels()[optionIndex]); CollectionText.Tooltip(button, () => SortOptions[optionIndex]);
                button.AddToClassList("sort-button");
                BindClick(button, evt =>
                {
                    _currentSortOption = optionIndex;
                    UpdateSortButtons();
                    RefreshAchievementList();
                });

                _sortButtons.Add(button);
            }
            UpdateSortButtons();
        }
    }

    private void UpdateSortButtons()
    {
        if (_sortButtons == null) return;

        for (int i = 0; i < _sortButtons.childCount; i++)
        {
            var child = _sortButtons[i];
            child.EnableInClassList("sort-selected", i == _currentSortOption);
        }
    }
    
    /// <summary>
    /// Hides category tabs that have no achievements assigned.
    /// </summary>
    public static void HideEmptyCategoryTabs(VisualElement root)
    {
        for (int i = 0; i < CategoryTabNames.Length; i++)
        {
            var tab = root.Q<Button>("tab-" + CategoryTabNames[i]);
            if (tab == null) continue;
            
            bool hasAchievements = false;
            foreach (var kvp in AchievementDefinitions.All)
            {
                if ((int)kvp.Value.category == i)
                {
                    hasAchievements = true;
                    break;
                }
            }
            
            tab.style.display = hasAchievements ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    private void SetupCategoryTabs()
    {
        _categoryTabs.Clear();

        // Wire "All" tab
        var allTab = _root.Q<Button>("tab-all");
        if (allTab != null)
        {
            _categoryTabs[AllCategory] = allTab;
            BindClick(allTab, evt => SelectCategory(AllCategory));
        }

        // Hide category tabs with no achievements
        HideEmptyCategoryTabs(_root);

        // Wire category tabs (only those still visible)
        for (int i = 0; i < CategoryTabNames.Length; i++)
        {
            var tab = _root.Q<Button>("tab-" + CategoryTabNames[i]);
            // Tabs hidden because their category is empty are never wired, so _categoryTabs holds
            // only the visible category tabs plus "All".
            if (tab != null && tab.style.display != DisplayStyle.None)
            {
                int category = i;
                _categoryTabs[category] = tab;
                BindClick(tab, evt => SelectCategory(category));
            }
        }

        // Update active states
        foreach (var kvp in _categoryTabs)
        {
            kvp.Value.AddToClassList("ll-btn");
            kvp.Value.AddToClassList("ll-v3-button");
            kvp.Value.EnableInClassList("tab-selected", kvp.Key == _selectedCategory);
            kvp.Value.EnableInClassList("ll-tab-selected", kvp.Key == _selectedCategory);
        }
    }

    private void ApplyV3Controls()
    {
        // The desktop presentation manages its own scroller, so these scroll settings apply only
        // to the phone layout.
        var scroll = _root.Q<ScrollView>(null, "achievement-list-container");
        if (scroll != null && _desktop == null)
        {
            InventoryPresentation.SlimScroll(scroll, 1f);
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        }
        var close = _closeButton;
        InventoryPresentation.BindFlowClose(close, null, 52f);
        if (close != null)
        {
            close.style.position = Position.Relative;
            CollectionText.Tooltip(close, () => CollectionText.Localize("ui.collections.close.achievements", "Close Achievements"));
        }
    }
    
    private void SelectCategory(int category)
    {
        _selectedCategory = category;
        
        foreach (var kvp in _categoryTabs)
        {
            if (kvp.Key == category)
            {
                kvp.Value.AddToClassList("tab-selected");
                kvp.Value.AddToClassList("ll-tab-selected");
            }
            else
            {
                kvp.Value.RemoveFromClassList("tab-selected");
                kvp.Value.RemoveFromClassList("ll-tab-selected");
            }
        }
        
        ApplyV3Controls();
        RefreshAchievementList();
    }
    
    // ==================== ACHIEVEMENT LIST ====================

    private void RefreshAchievementLanguage()
    {
        if (_achievementList == null) return;
        // Re-sorted because the name sorts depend on the localized display name. In the phone
        // layout the rows are reordered, not rebuilt: each BringToFront moves a row to the end, so
        // the final order matches the sorted list.
        _filteredAchievements = ApplySorting(_filteredAchievements);
        if (_desktop != null)
            _desktop.RefreshLanguage(_filteredAchievements);
        else
            foreach (var achievement in _filteredAchievements)
                _achievementList.Q($"achievement-{achievement.id}")?.BringToFront();
    }
    
    private void RefreshAchievementList()
    {
        if (_achievementList == null) return;
        // Saved before the release below resets it, so the same ladder can be trapped again after
        // the rows are rebuilt.
        int previousTierAchievementId = _activeTierAchievementId;
        ReleaseTierFocusTrap();

        // Text bindings of the old rows are dropped before the elements are cleared, so no binding
        // stays on a removed label.
        CollectionText.Unbind(_achievementList);
        _achievementList.Clear();
        _filteredAchievements.Clear();
        
        // Get local player
        var player = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();
        if (player == null || player.AchievementProgress == null)
        {
            var label = CollectionText.Label(() => CollectionText.Localize("ui.collections.no.achievement.data.available", "No achievement data available."));
            label.AddToClassList("no-data-label");
            _achievementList.Add(label);
            _desktop?.Render(_filteredAchievements,
                () => CollectionText.Localize("ui.collections.no.achievement.data.available", "No achievement data available."));
            return;
        }
        
        // Filter achievements by category
        foreach (var kvp in player.AchievementProgress)
        {
            var achievement = kvp.Value;
            if (ShouldIncludeAchievement(achievement))
            {
                _filteredAchievements.Add(achievement);
            }
        }
        
        // Apply sorting based on current sort option
        _filteredAchievements = ApplySorting(_filteredAchievements);
        
        if (_desktop != null)
        {
            _desktop.Render(_filteredAchievements, null);
            RestoreTierFocus(previousTierAchievementId);
            return;
        }

        // Create rows for each achievement
        foreach (var achievement in _filteredAchievements)
        {
            var row = CreateAchievementRow(achievement);
            _achievementList.Add(row);
        }
        RestoreTierFocus(previousTierAchievementId);
        
        // Show "no achievements" message if filtered list is empty
        if (_filteredAchievements.Count == 0)
        {
            var label = CollectionText.Label(() => CollectionText.Localize("ui.collections.no.achievements.match.your.filters", "No achievements match your filters."));
            label.AddToClassList("no-data-label");
            _achievementList.Add(label);
        }
    }
    
    /// <summary>
    /// Check if an achievement should be included in the current display.
    /// </summary>
    private bool ShouldIncludeAchievement(ClientAchievementData achievement)
    {
        // Check visibility settings
        if (!achievement.IsVisibleInUI(_showLocked))
            return false;
        
        // Check completion filter
        if (!_showCompleted && achievement.IsFullyCompleted)
            return false;
            
        // Check category filter
        if (_selectedCategory >= 0 && (int)achievement.category != _selectedCategory)
            return false;
            
        return true;
    }
    
    /// <summary>
    /// Helper method to get localized text for a given key.
    /// </summary>
    /// <param name="key">Localization key</param>
    /// <param name="fallback">Fallback text if key is not found</param>
    /// <returns>Localized string or fallback</returns>
    private static string GetLocalizedText(string key, string fallback)
    {
        string localized = LocalizationManager.Localize(key);
        
        // If localization fails or returns the key itself, use fallback
        if (string.IsNullOrEmpty(localized) || localized == key)
            return fallback;
        
        return localized;
    }

    // ==================== SORTING ====================
    
    /// <summary>
    /// Apply sorting to achievements based on current sort option.
    /// </summary>
    private List<ClientAchievementData> ApplySorting(List<ClientAchievementData> achievements)
    {
        // Case numbers must stay in the same order as SortOptions and SortButtonLabels. The rarity
        // sorts always put unlocked achievements before locked ones. An out-of-range option
        // returns the input list unchanged.
        switch (_currentSortOption)
        {
            case 0: // Rarity (High to Low)
                return achievements
                    .OrderByDescending(a => a.IsUnlocked)
                    .ThenByDescending(a => a.rarity)
                    .ThenBy(a => a.GetDisplayName())
                    .ToList();
                
            case 1: // Rarity (Low to High) - Reverse rarity
                return achievements
                    .OrderByDescending(a => a.IsUnlocked)
                    .ThenBy(a => a.rarity)
                    .ThenBy(a => a.GetDisplayName())
                    .ToList();
                
            case 2: // Close to Completion
                // Show unlocked achievements that aren't complete first, sorted by progress
                // Then locked achievements close to unlock (first tier completion)
                return achievements
                    .OrderByDescending(a => a.IsUnlocked && !a.IsFullyCompleted) // Active achievements first
                    .ThenByDescending(a => !a.IsFullyCompleted) // Then locked but closest to unlock
                    .ThenByDescending(a => a.GetProgressPercent()) // By progress percentage
                    .ThenBy(a => GetRemainingProgress(a)) // By remaining progress
                    .ThenBy(a => a.GetDisplayName())
                    .ToList();
                
            case 3: // Name (A to Z)
                return achievements
                    .OrderBy(a => a.GetDisplayName())
                    .ToList();
                
            case 4: // Name (Z to A)
                return achievements
                    .OrderByDescending(a => a.GetDisplayName())
                    .ToList();
                
            default:
                return achievements;
        }
    }
    
    /// <summary>
    /// Calculate remaining progress for sorting.
    /// </summary>
    private long GetRemainingProgress(ClientAchievementData achievement)
    {
        if (achievement.IsFullyCompleted)
            return long.MaxValue; // Put completed at end
        
        long nextMilestone = achievement.GetNextMilestone();
        return nextMilestone - achievement.progress;
    }
    
    // ==================== ACHIEVEMENT ROW ====================
    
    /// <summary>
    /// Create a visual row element for an achievement.
    /// </summary>
    private VisualElement CreateAchievementRow(ClientAchievementData achievement)
    {
        var container = new VisualElement();
        container.name = $"achievement-{achievement.id}";
        container.AddToClassList("achievement-container");
        
        // Main achievement row
        var row = new VisualElement();
        row.AddToClassList("achievement-row");
        row.AddToClassList($"rarity-{achievement.rarity}"); // Use AddToClassList for proper chaining
        VisualElement frame;
        
        // Apply unlocked/locked visual state
        if (achievement.IsUnlocked)
        {
            row.AddToClassList("achievement-unlocked");
        }
        else
        {
            row.AddToClassList("achievement-locked");
        }
        
        // Icon - fits inside 3D frame like inventory items
        var icon = new VisualElement();
        icon.AddToClassList("achievement-icon");
        
        // If achievement is hidden (secret level > 0) and NOT unlocked, use mystery icon
        if (!achievement.IsUnlocked && achievement.secretLevel > 0)
        {
            icon.AddToClassList("achievement-icon-hidden");
        }
        else
        {
            // Get icon sprite from the icon lookup
            Sprite iconSprite = GetAchievementIcon(achievement.iconName);
            AtlasIcon.Set(icon, iconSprite, true);
        }
        
        // Create 3D frame container for icon (framing is skin-driven by quality class)
        frame = new VisualElement { pickingMode = PickingMode.Ignore };
        frame.AddToClassList("achievement-icon-frame");
        
        // Ensure icon and label don't interfere with parent clicks
        icon.pickingMode = PickingMode.Ignore;
        
        frame.Add(icon);
        
        // Info area holding the description text
        var infoSection = new VisualElement();
        infoSection.AddToClassList("achievement-info");
        
        // Name row with expand indicator for multi-tier achievements
        var nameRow = new VisualElement();
        nameRow.AddToClassList("achievement-name-row");
        
        // Add Name
        var nameLabel = new Label(achievement.GetDisplayName()) { tooltip = achievement.GetDisplayName() };
        CollectionText.Set(nameLabel, () => achievement.GetDisplayName()); CollectionText.Tooltip(nameLabel, () => achievement.GetDisplayName());
        nameLabel.AddToClassList("achievement-name");
        nameRow.Add(nameLabel);
        
        // Add expand indicator for multi-tier achievements
        if (achievement.TierCount > 1)
        {
            bool isExpanded = _expandedAchievements.Contains(achievement.id);
            // The arrow is fixed when the row is built. ToggleAchievementExpansion rebinds it with
            // the new state.
            var expandIcon = CollectionText.Label(() => isExpanded ? "▼" : "▶");
            expandIcon.AddToClassList("achievement-expand-indicator");
            nameRow.Add(expandIcon);
        }
        
        var descriptionSection = new VisualElement();
        descriptionSection.AddToClassList("achievement-main");
        descriptionSection.Add(nameRow);
        
        // Add the icon frame and the main section to the row
        row.Add(frame);
        row.Add(descriptionSection);
        
        var bodySection = new VisualElement();
        bodySection.AddToClassList("achievement-body");
        
        // Add Description
        var descriptionLabel = CollectionText.Label(() => achievement.GetDisplayDescription());
        descriptionLabel.AddToClassList("achievement-description");
        infoSection.Add(descriptionLabel);
        
        
        bodySection.Add(infoSection);
        
        // Metadata
        var metadataSection = new VisualElement();
        metadataSection.AddToClassList("achievement-metadata");
        
        // Badges container - displays tier badges and rarity badge side by side
        var badgesContainer = new VisualElement();
        badgesContainer.AddToClassList("achievement-badges-row");
        nameRow.Add(badgesContainer);
        
        bodySection.Add(metadataSection);
        
        descriptionSection.Add(bodySection);
        
        // Progress bar
        var progressContainer = new VisualElement();
        progressContainer.AddToClassList("achievement-progress-container");
        
        var progressBar = new VisualElement();
        progressBar.AddToClassList("achievement-progress-bar");
        
        var progressFill = new VisualElement();
        progressFill.AddToClassList("achievement-progress-fill");
        
        // Set progress fill width
        bool isComplete = achievement.IsFullyCompleted && achievement.IsUnlocked;
        if (isComplete)
        {
            // Ensure complete achievements show full bar (using Length type)
            progressFill.style.width = new StyleLength(new Length(100, LengthUnit.Percent));
            progressFill.AddToClassList("achievement-progress-fill-completed");
            progressBar.AddToClassList("achievement-progress-bar-completed");
        }
        else
        {
            // Scaled by 100, so a returned 0.8 draws an 80% fill.
            progressFill.style.width = new StyleLength(new Length(achievement.GetProgressPercent() * 100, LengthUnit.Percent));
        }
        
        progressBar.Add(progressFill);
        progressContainer.Add(progressBar);
        
        // Progress text (e.g., "80 / 100")
        if (isComplete)
        {
            // Achievement complete indicator
            var completeLabel = CollectionText.Label(() => CollectionText.Localize("ui.collections.complete", "✓ Complete"));
            completeLabel.AddToClassList("achievement-progress-text");
            completeLabel.AddToClassList("achievement-progress-completed");
            metadataSection.Add(completeLabel);
        }
        else
        {
            // Show progress towards next milestone
            long nextMilestone = achievement.GetNextMilestone();
            var progressLabel = CollectionText.Label(() => $"{achievement.progress:N0} / {nextMilestone:N0}");
            progressLabel.AddToClassList("achievement-progress-text");
            metadataSection.Add(progressLabel);
        }
        
        descriptionSection.Add(progressContainer);
        
        // Add tier badges inside badges container
        if (achievement.TierCount >= 1)
        {
            var tierBadges = new VisualElement();
            tierBadges.AddToClassList("achievement-tier-badges");
            
            // Get badge configuration (handles single-tier special cases)
            var badgeConfig = GetBadgeConfiguration(achievement.TierCount);
            
            // Display appropriate number of badges
            for (int i = 0; i < badgeConfig.Length; i++)
            {
                int tierNumber = i + 1;
                var (tierClass, romanNumeral) = badgeConfig[i];
                
                var badge = CollectionText.Label(() => romanNumeral);
                badge.AddToClassList("tier-badge");
                badge.AddToClassList(tierClass);
                
                // Mark as unlocked if this tier has been reached
                if (achievement.currentTier >= tierNumber)
                {
                    badge.AddToClassList("tier-badge-unlocked");
                }
                
                tierBadges.Add(badge);
            }
            
            badgesContainer.Add(tierBadges);
        }
        
        // Add rarity badge to the same badges container
        var rarityLabel = CollectionText.Label(() => AchievementHelpers.GetRarityName(achievement.rarity));
        rarityLabel.AddToClassList("achievement-rarity");
        rarityLabel.AddToClassList($"rarity-{(int)achievement.rarity}");
        badgesContainer.Add(rarityLabel);
        
        // Add row to container
        container.Add(row);

        // For multi-tier achievements, keep the tier ladder in the same panel-level
        // focus order as every other achievement card.
        if (achievement.TierCount > 1)
        {
            int achievementId = achievement.id;
            row.focusable = true;
            row.tabIndex = 0;
            WireAchievementRow(row, achievementId);
            row.AddToClassList("achievement-row-clickable");

            var tierDetails = CreateTierDetailsPanel(achievement, true);
            tierDetails.name = $"tier-details-{achievementId}";
            tierDetails.style.display = _expandedAchievements.Contains(achievementId) ? DisplayStyle.Flex : DisplayStyle.None;
            container.EnableInClassList("achievement-expanded", _expandedAchievements.Contains(achievementId));
            container.Add(tierDetails);
        }

        return container;
    }
    
    /// <summary>
    /// Creates a detailed tier breakdown panel for multi-tier achievements.
    /// </summary>
    private VisualElement CreateTierDetailsPanel(ClientAchievementData achievement, bool enableKeyboard)
    {
        var panel = new VisualElement();
        panel.AddToClassList("tier-details-panel");
        
        // Header
        var header = CollectionText.Label(() => CollectionText.Localize("ui.collections.tier.milestones", "Tier Milestones"));
        header.AddToClassList("tier-details-header");
        panel.Add(header);
        
        // Create a row for each tier
        long previousMilestone = 0;
        bool foundCurrent = false;
        
        for (int tierIndex = 0; tierIndex < achievement.TierCount; tierIndex++)
        {
            int tierNum = tierIndex + 1;
            // Requires progressMilestones to hold at least TierCount entries.
            long milestone = achievement.progressMilestones[tierIndex];
            // Completion here comes from progress against the milestone, not from currentTier, so
            // the ladder and the tier badges are worked out independently.
            bool tierCompleted = achievement.progress >= milestone;
            
            var tierRow = new VisualElement();
            tierRow.AddToClassList("tier-row");
            if (enableKeyboard)
            {
                // Tier ladders remain keyboard-focusable from the expanded panel.
                tierRow.focusable = true;
                tierRow.tabIndex = 0;
                WireAchievementKeyboard(tierRow, achievement.id);
            }
            
            // Add state classes
            if (tierCompleted)
            {
                tierRow.AddToClassList("tier-completed");
            }
            else if (!foundCurrent)
            {
                tierRow.AddToClassList("tier-current");
                foundCurrent = true;
            }
            
            // Status icon (checkmark or circle)
            var statusIcon = CollectionText.Label(() => tierCompleted ? "✓" : "○");
            statusIcon.AddToClassList("tier-status-icon");
            if (tierCompleted)
                statusIcon.AddToClassList("tier-status-completed");
            tierRow.Add(statusIcon);
            
            // Tier info column
            var tierInfo = new VisualElement();
            tierInfo.AddToClassList("tier-info");
            
            // Tier name with level number
            var tierName = new Label(achievement.GetDisplayName() + " " + GetRomanNumeral(tierNum)) { tooltip = achievement.GetDisplayName() + " " + GetRomanNumeral(tierNum) };
            CollectionText.Set(tierName, () => achievement.GetDisplayName() + " " + GetRomanNumeral(tierNum)); CollectionText.Tooltip(tierName, () => achievement.GetDisplayName() + " " + GetRomanNumeral(tierNum));
            tierName.AddToClassList("tier-name");

            // Summary line holding name, goal and progress text
            var tierSummary = new VisualElement();
            tierSummary.AddToClassList("tier-summary");
            tierSummary.Add(tierName);
            
            // Goal text (inline with name)
            var goalText = CollectionText.Label(() => CollectionText.Format("ui.achievements.reach", "Reach {0:N0}", milestone));
            goalText.AddToClassList("tier-goal");
            tierSummary.Add(goalText);
            tierInfo.Add(tierSummary);
            
            // Progress bar for this specific tier
            var tierProgressContainer = new VisualElement();
            tierProgressContainer.AddToClassList("tier-progress-container");
            
            var tierProgressBar = new VisualElement();
            tierProgressBar.AddToClassList("tier-progress-bar");
            
            var tierProgressFill = new VisualElement();
            tierProgressFill.AddToClassList("tier-progress-fill");
            
            // Calculate progress within this tier (from previous milestone to current)
            long tierStartMilestone = previousMilestone;
            long tierEndMilestone = milestone;
            long tierGoal = tierEndMilestone - tierStartMilestone;
            
            if (tierCompleted)
            {
                // Full bar for completed tiers
                tierProgressFill.style.width = new StyleLength(new Length(100, LengthUnit.Percent));
                tierProgressFill.AddToClassList("tier-progress-fill-completed");
                tierProgressBar.AddToClassList("tier-progress-bar-completed");
            }
            else
            {
                // Show progress specifically within this tier
                // This tier starts at 'tierStartMilestone' and ends at 'tierEndMilestone'
                // Progress in this tier = current progress - start (at least 0)
                long progressInThisTier = System.Math.Max(0, achievement.progress - tierStartMilestone);
                // Progress is measured only within this tier's span. With milestones 10, 50 and
                // 100 and a progress of 30, tier II spans 40, has 20 done, and shows 50%. Tier III
                // clamps to 0%. A zero-width span shows 0% instead of dividing by zero.
                float tierPercent = tierGoal > 0 ? (float)progressInThisTier / tierGoal * 100 : 0;
                
                tierProgressFill.style.width = new StyleLength(new Length(tierPercent, LengthUnit.Percent));
            }
            
            tierProgressBar.Add(tierProgressFill);
            tierProgressContainer.Add(tierProgressBar);
            
            // Progress text (in the summary line)
            if (tierCompleted)
            {
                var completedLabel = CollectionText.Label(() => "✓");
                completedLabel.AddToClassList("tier-progress-text");
                completedLabel.AddToClassList("tier-progress-text-completed");
                tierSummary.Add(completedLabel);
            }
            else
            {
                var progressLabel = CollectionText.Label(() => $"{achievement.progress:N0} / {milestone:N0}");
                progressLabel.AddToClassList("tier-progress-text");
                tierSummary.Add(progressLabel);
            }
            
            tierInfo.Add(tierProgressContainer);
            
            tierRow.Add(tierInfo);
            
            panel.Add(tierRow);
            previousMilestone = milestone;
        }
        
        return panel;
    }

    private void WireAchievementRow(VisualElement row, int achievementId)
    {
        // Register on the bubble-up phase
        row.RegisterCallback<ClickEvent>(evt =>
        {
            ActivateAchievementRow(achievementId);
        }, TrickleDown.NoTrickleDown);
        WireAchievementKeyboard(row, achievementId);
    }

    private void WireAchievementKeyboard(VisualElement row, int achievementId)
    {
        row.RegisterCallback<NavigationSubmitEvent>(evt => OnAchievementRowSubmit(achievementId, evt));
        row.RegisterCallback<KeyDownEvent>(evt => OnAchievementRowKeyDown(achievementId, evt));
    }

    /// <summary>
    /// Handles NavigationSubmit on a row. If an Enter keydown for the same achievement already
    /// activated it this frame, the submit is swallowed and the keydown token is cleared. Otherwise
    /// this submit records its own frame token, so the trailing keydown is dropped instead of
    /// toggling the row back.
    /// </summary>
    private void OnAchievementRowSubmit(int achievementId, NavigationSubmitEvent evt)
    {
        // If a keydown already activated the row this frame, consume the submit
        // and keep it from double-activating.
        if (_keySubmitFrame == Time.frameCount && _keySubmitId == achievementId)
        {
            _keySubmitFrame = -1;
            evt.StopPropagation();
            evt.PreventDefault();
            return;
        }

        _navSubmitFrame = Time.frameCount;
        _navSubmitId = achievementId;
        evt.StopPropagation();
        evt.PreventDefault();
        ActivateAchievementRow(achievementId);
    }

    /// <summary>
    /// Return, KeypadEnter and Space activate the row. Every other key passes through untouched, so
    /// Tab and the arrow keys keep their normal navigation.
    /// </summary>
    private void OnAchievementRowKeyDown(int achievementId, KeyDownEvent evt)
    {
        if (evt.keyCode != KeyCode.Return
            && evt.keyCode != KeyCode.KeypadEnter
            && evt.keyCode != KeyCode.Space)
        {
            return;
        }

        // A submit already activated this row in the same frame: consume the keydown.
        if (evt.imguiEvent != null && _navSubmitFrame == Time.frameCount && _navSubmitId == achievementId)
        {
            _navSubmitFrame = -1;
            evt.StopPropagation();
            evt.PreventDefault();
            evt.imguiEvent.Use();
            return;
        }

        if (evt.imguiEvent != null)
        {
            _keySubmitFrame = Time.frameCount;
            _keySubmitId = achievementId;
            evt.imguiEvent.Use();
        }
        evt.StopPropagation();
        evt.PreventDefault();
        ActivateAchievementRow(achievementId);
    }

    private void ActivateAchievementRow(int achievementId)
    {
        // The phone layout expands rows inline; the desktop layout hands activation to its
        // presentation.
        if (_desktop == null)
        {
            ToggleAchievementExpansion(achievementId);
            return;
        }

        // When Activate returns no panel and this card's tiers were the open ones, focus goes back
        // to the card itself instead of being left on a removed element.
        bool wasOpen = _activeTierAchievementId == achievementId;
        ReleaseTierFocusTrap();
        var tierDetails = _desktop.Activate(achievementId);
        if (tierDetails != null)
            CaptureTierFocus(achievementId, tierDetails);
        else if (wasOpen)
            _achievementList.Q($"achievement-{achievementId}")?.Focus();
    }

    /// <summary>
    /// Flips membership in the expanded set even when the row is not in the current list. A
    /// filtered-out row therefore comes back in its new state the next time it is built.
    /// </summary>
    private void ToggleAchievementExpansion(int achievementId)
    {
        bool isExpanded;
        if (_expandedAchievements.Contains(achievementId))
        {
            _expandedAchievements.Remove(achievementId);
            isExpanded = false;
        }
        else
        {
            _expandedAchievements.Add(achievementId);
            isExpanded = true;
        }
        
        // Find the achievement container
        var container = _achievementList?.Q<VisualElement>($"achievement-{achievementId}");
        if (container == null) return;
        
        var row = container.Q<VisualElement>(className: "achievement-row");
        var tierDetails = container.Q<VisualElement>($"tier-details-{achievementId}");
        var expandIndicator = container.Q<Label>(className: "achievement-expand-indicator");
        
        if (tierDetails != null)
        {
            tierDetails.style.display = isExpanded ? DisplayStyle.Flex : DisplayStyle.None;
            container.EnableInClassList("achievement-expanded", isExpanded);
            
            if (expandIndicator != null)
                CollectionText.Set(expandIndicator, () => isExpanded ? "▼" : "▶");
            
            // Keep newly revealed tier rows in the same keyboard order as other achievements.
            if (isExpanded)
            {
                // One-shot handler: it scrolls the card into view once its expanded size is known,
                // then unregisters itself.
                container.RegisterCallback<GeometryChangedEvent>(ScrollOpenCardIntoView);
                CaptureTierFocus(achievementId, tierDetails);
            }
            else if (_activeTierAchievementId == achievementId)
            {
                // Worked out before ReleaseTierFocusTrap clears the ladder reference. Focus goes
                // back to the row only if it was inside the ladder being collapsed, so focus
                // elsewhere is not taken away.
                bool focusWithdrawn = _activeTierDetails != null &&
                    _activeTierDetails.Contains(_activeTierDetails.focusController?.focusedElement as VisualElement);
                ReleaseTierFocusTrap();
                if (focusWithdrawn && CanFocusElement(_root, row)) row.Focus();
            }
        }
    }

    /// <summary>
    /// A negative id means nothing was open. The ladder is looked up again because the element that
    /// held focus before a rebuild or Hide is no longer the one on screen.
    /// </summary>
    private void RestoreTierFocus(int achievementId)
    {
        if (achievementId < 0) return;
        var tierDetails = _desktop != null
            ? _desktop.GetOpenTiers(achievementId)
            : _expandedAchievements.Contains(achievementId)
                ? _achievementList?.Q<VisualElement>($"tier-details-{achievementId}")
                : null;
        if (tierDetails != null)
            CaptureTierFocus(achievementId, tierDetails);
    }

    /// <summary>
    /// Traps keyboard focus inside one tier ladder. Any previous trap is released first, so at most
    /// one ladder holds focus. Nothing is trapped when the ladder is null or the panel is not
    /// attached to a UI panel.
    /// </summary>
    private void CaptureTierFocus(int achievementId, VisualElement tierDetails)
    {
        ReleaseTierFocusTrap();
        if (tierDetails == null || _root?.panel == null) return;

        _activeTierAchievementId = achievementId;
        _activeTierDetails = tierDetails;
        _tierFocusInputRoot = _root.panel.visualTree;
        _tierFocusRing = new VisualElementFocusRing(tierDetails);
        // Registered on the panel's visual tree in the trickle-down phase, so Tab and navigation
        // moves are seen before the default focus navigation can take focus out of the ladder.
        _tierFocusInputRoot.RegisterCallback<NavigationMoveEvent>(OnTierFocusMove, TrickleDown.TrickleDown);
        _tierFocusInputRoot.RegisterCallback<KeyDownEvent>(OnTierFocusKeyDown, TrickleDown.TrickleDown);
        // If the ladder is removed from the tree (row rebuilt, list cleared), the trap releases
        // itself instead of keeping handlers on the panel root.
        _activeTierDetails.RegisterCallback<DetachFromPanelEvent>(OnActiveTierDetached);

        // Move focus onto one of the tier rows so Tab cycles within the open
        // ladder rather than passing through the whole panel.
        var currentFocus = _activeTierDetails.focusController?.focusedElement as VisualElement;
        if (currentFocus == null || !_activeTierDetails.Contains(currentFocus))
        {
            var firstTier = NextTierRow(null, false);
            firstTier?.Focus();
            // Focus can fail while the new ladder has not been laid out yet. In that case it is
            // retried once on the next scheduler tick, and only if the trap is still active and
            // focus is still outside the ladder.
            if (firstTier != null && _activeTierDetails.focusController?.focusedElement != firstTier)
            {
                _tierFocusSchedule = _activeTierDetails.schedule.Execute(() =>
                {
                    _tierFocusSchedule = null;
                    if (!IsTierFocusTrapActive()) return;
                    var focused = _activeTierDetails.focusController?.focusedElement as VisualElement;
                    if (focused == null || !_activeTierDetails.Contains(focused))
                        NextTierRow(null, false)?.Focus();
                });
            }
        }
    }

    private bool IsTierFocusTrapActive()
    {
        // The trap only acts while the panel is shown and the ladder is attached and displayed. A
        // collapsed or detached ladder never captures Tab.
        return IsVisible && _activeTierDetails != null && _activeTierDetails.panel != null &&
               _activeTierDetails.style.display != DisplayStyle.None;
    }

    private void OnTierFocusMove(NavigationMoveEvent evt)
    {
        if (evt.direction != NavigationMoveEvent.Direction.Next &&
            evt.direction != NavigationMoveEvent.Direction.Previous) return;

        // Tab and Shift+Tab both produce a keydown and this later navigation
        // event in the same frame. One native key event must map to exactly one
        // logical tier move.
        if (_keyTabFrame == Time.frameCount)
        {
            _keyTabFrame = -1;
            if (IsTierFocusTrapActive())
            {
                _activeTierDetails.focusController?.IgnoreEvent(evt);
                evt.PreventDefault();
                evt.StopPropagation();
            }
            return;
        }

        MoveTierFocus(evt, evt.direction == NavigationMoveEvent.Direction.Previous);
    }

    private void OnTierFocusKeyDown(KeyDownEvent evt)
    {
        if (evt.keyCode != KeyCode.Tab) return;
        // The frame token is only recorded when the keydown actually moved focus inside an active
        // trap. A Tab outside the trap leaves the later navigation event free to act.
        if (!MoveTierFocus(evt, evt.shiftKey)) return;

        // Mark the key as consumed for this frame so the matching navigation
        // event does not move focus a second time.
        if (evt.imguiEvent != null)
        {
            _keyTabFrame = Time.frameCount;
            evt.imguiEvent.Use();
        }
    }

    /// <summary>
    /// Moves focus one step inside the open tier ladder and consumes the event. Returns false,
    /// leaving the event untouched, when no trap is active or the event targets something outside
    /// this panel's tree.
    /// </summary>
    private bool MoveTierFocus(EventBase evt, bool backwards)
    {
        if (!IsTierFocusTrapActive()) return false;
        // Only events targeting the panel root or an element inside this panel are handled.
        var targetVisual = evt.target as VisualElement;
        if (targetVisual != _tierFocusInputRoot &&
            (_root == null || !_root.Contains(targetVisual))) return false;

        var current = _activeTierDetails.focusController?.focusedElement as VisualElement;
        // When focus has already left the ladder, the event target is used as the starting point
        // only if it lies inside the ladder. Otherwise the search starts from nothing, so the
        // first or last row is chosen.
        if (current == null || !_activeTierDetails.Contains(current)) current = _activeTierDetails.Contains(targetVisual) ? targetVisual : null;
        VisualElement next = null;
        if (_tierFocusRing != null)
        {
            using var direction = _tierFocusRing.GetFocusChangeDirection(current, evt);
            if (direction != FocusChangeDirection.none)
                next = _tierFocusRing.GetNextFocusable(current, direction) as VisualElement;
        }
        // Falls back to plain row cycling when the focus ring gives no candidate, or gives one
        // outside the ladder. This keeps Tab from escaping the trap.
        if (next == null || !_activeTierDetails.Contains(next)) next = NextTierRow(current, backwards);
        // Tells the focus controller to skip its own handling of this event, so focus is not moved
        // a second time after the explicit Focus call below.
        _activeTierDetails.focusController?.IgnoreEvent(evt);
        evt.PreventDefault();
        evt.StopPropagation();
        next?.Focus();
        return true;
    }

    /// <summary>
    /// Cycles through the focusable, enabled, visible tier rows with wraparound. With three rows,
    /// forward from the third gives the first, and backward from the first gives the third. An
    /// unknown or null current gives the first row, or the last when going backwards.
    /// </summary>
    private VisualElement NextTierRow(VisualElement current, bool backwards)
    {
        if (_activeTierDetails == null) return null;
        var rows = _activeTierDetails.Query<VisualElement>(className: "tier-row")
            .ToList()
            .Where(e => e.focusable && e.enabledInHierarchy && e.visible)
            .ToList();
        if (rows.Count == 0) return null;
        int currentIndex = current != null ? rows.IndexOf(current) : -1;
        if (currentIndex < 0) return backwards ? rows[rows.Count - 1] : rows[0];
        int nextIndex = currentIndex + (backwards ? -1 : 1);
        if (nextIndex < 0) nextIndex = rows.Count - 1;
        else if (nextIndex >= rows.Count) nextIndex = 0;
        return rows[nextIndex];
    }

    private void OnActiveTierDetached(DetachFromPanelEvent evt)
    {
        if (evt.target == _activeTierDetails) ReleaseTierFocusTrap();
    }

    /// <summary>
    /// Safe to call repeatedly. It cancels a pending focus retry, unhooks the panel-root handlers,
    /// and resets the active id to -1. Hide, list rebuilds and ReleaseUI rely on this to leave no
    /// handlers behind.
    /// </summary>
    private void ReleaseTierFocusTrap()
    {
        _tierFocusSchedule?.Pause();
        _tierFocusSchedule = null;
        if (_tierFocusInputRoot != null)
        {
            _tierFocusInputRoot.UnregisterCallback<NavigationMoveEvent>(OnTierFocusMove, TrickleDown.TrickleDown);
            _tierFocusInputRoot.UnregisterCallback<KeyDownEvent>(OnTierFocusKeyDown, TrickleDown.TrickleDown);
            _tierFocusInputRoot = null;
        }
        _activeTierDetails?.UnregisterCallback<DetachFromPanelEvent>(OnActiveTierDetached);
        _activeTierDetails = null;
        _activeTierAchievementId = -1;
        _tierFocusRing = null;
    }

    // True when the control can take focus and it and every ancestor up to scope are displayed.
    private static bool CanFocusElement(VisualElement scope, VisualElement control)
    {
        if (scope == null || control == null || !control.canGrabFocus || control.panel != scope.panel) return false;
        for (var current = control; current != null; current = current.parent)
        {
            if (!current.visible || current.style.display == DisplayStyle.None ||
                current.resolvedStyle.display == DisplayStyle.None)
                return false;
            if (current == scope) return true;
        }
        return false;
    }

    // Lay-out is deferred, so the card at the end of the list draws past the
    // bottom of the scroller until its tier panel participates in scrolling.
    private void ScrollOpenCardIntoView(GeometryChangedEvent evt)
    {
        var card = (VisualElement)evt.target;
        card.UnregisterCallback<GeometryChangedEvent>(ScrollOpenCardIntoView);
        var scroll = _root?.Q<ScrollView>(null, "achievement-list-container");
        if (scroll == null) return;
        scroll.schedule.Execute(() =>
        {
            if (card.panel == null || _achievementList == null) return;
            float top = _achievementList.layout.y + card.layout.y;
            float bottom = top + card.layout.height;
            float viewport = scroll.contentViewport.layout.height;
            float offset = scroll.scrollOffset.y;
            if (bottom > offset + viewport) offset = bottom - viewport;
            if (top < offset) offset = top;
            scroll.scrollOffset = new Vector2(scroll.scrollOffset.x, offset);
        });
    }

    // ==================== HELPER METHODS ====================
    
    /// <summary>
    /// Convert a number to Roman numeral (used for tier badges).
    /// </summary>
    private string GetRomanNumeral(int number)
    {
        switch (number)
        {
            case 1: return "I";
            case 2: return "II";
            case 3: return "III";
            case 4: return "IV";
            case 5: return "V";
            case 6: return "VI";
            case 7: return "VII";
            case 8: return "VIII";
            case 9: return "IX";
            case 10: return "X";
            // Tiers above 10 fall back to plain digits.
            default: return number.ToString();
        }
    }
    
    /// <summary>
    /// Returns the badge configuration for an achievement based on its tier count.
    /// Handles special cases for single-tier and two-tier achievements to display
    /// the most appropriate badge colors.
    /// Returns array of (CSS class, Roman numeral) tuples.
    /// </summary>
    private (string tierClass, string romanNumeral)[] GetBadgeConfiguration(int tierCount)
    {
        // Define badge classes in order of progression: Bronze → Silver → Gold → Platinum → Emerald → Diamond
        string[] badgeClasses = {
            "tier-badge-bronze",
            "tier-badge-silver",
            "tier-badge-gold",
            "tier-badge-platinum",
            "tier-badge-emerald",
            "tier-badge-diamond"
        };
        
        // Create badge configuration array
        var config = new (string tierClass, string romanNumeral)[tierCount];
        
        // Determine starting index in the badge progression
        int startBadgeIndex;
        switch (tierCount)
        {
            case 1:
                // Single-tier achievements jump straight to Gold (highest tier achievement)
                startBadgeIndex = 2; // Gold
                break;
            case 2:
                // Two-tier achievements skip Bronze (highest tiers are Silver and Gold)
                startBadgeIndex = 1; // Start at Silver
                break;
            default:
                // Normal progression from Bronze for 3+ tiers
                startBadgeIndex = 0; // Start at Bronze
                break;
        }
        
        // Fill configuration with badges
        for (int i = 0; i < tierCount; i++)
        {
            int badgeIndex = startBadgeIndex + i;
            // Cap at maximum badge (Diamond) for very high tier counts
            if (badgeIndex >= badgeClasses.Length)
                badgeIndex = badgeClasses.Length - 1;
            
            config[i] = (badgeClasses[badgeIndex], GetRomanNumeral(i + 1));
        }
        
        return config;
    }
    
    /// <summary>
    /// Gets the achievement icon sprite via list_of_resourcesDB, caching the result.
    /// </summary>
    private Sprite GetAchievementIcon(string iconName)
    {
        if (string.IsNullOrEmpty(iconName))
            return null;
        
        // Check cache first
        if (_spriteCache.TryGetValue(iconName, out Sprite cachedSprite))
            return cachedSprite;
        
        Sprite icon = null;
        
        // Use list_of_resourcesDB for icon lookup
        if (list_of_resourcesDB.instance != null)
        {
            icon = list_of_resourcesDB.instance.getAchievementIcon(iconName);
        }
        
        // Cache the result (even if null, to avoid repeated lookups)
        _spriteCache[iconName] = icon;
        return icon;
    }
    
    private void UpdateAchievementRow(int achievementID)
    {
        if (_desktop != null)
        {
            // The desktop presentation has no per-row update here, so any change rebuilds the
            // whole list.
            RefreshAchievementList();
            return;
        }
        var rowContainer = _achievementList?.Q<VisualElement>($"achievement-{achievementID}");
        if (rowContainer != null)
        {
            var player = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();
            if (player != null && player.AchievementProgress.TryGetValue(achievementID, out var achievement))
            {
                // Read before the old container is removed: detaching it fires
                // OnActiveTierDetached, which releases the trap and resets the active id to -1.
                bool openTiersHadKeyboardFocus = _activeTierAchievementId == achievementID;
                
                // Remove old row
                int index = _achievementList.IndexOf(rowContainer);
                _achievementList.Remove(rowContainer);
                
                // Insert updated row
                var newRow = CreateAchievementRow(achievement);
                _achievementList.Insert(index, newRow);
                if (openTiersHadKeyboardFocus && _expandedAchievements.Contains(achievementID))
                {
                    var updatedDetails = newRow.Q<VisualElement>($"tier-details-{achievementID}");
                    CaptureTierFocus(achievementID, updatedDetails);
                }
            }
        }
    }
    
    /// <summary>
    /// Update the overall achievement progress label.
    /// </summary>
    private void UpdateProgressLabel()
    {
        if (_progressLabel == null) return;
        
        var player = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();
        if (player == null || player.AchievementProgress == null)
        {
            CollectionText.Set(_progressLabel, () => CollectionText.Format("ui.achievements.progress", "{0} / {1} Achievements", 0, 0));
            return;
        }
        
        // Unlocked counts every entry, while the total counts only those visible with locked
        // achievements shown.
        int unlocked = player.AchievementProgress.Count(kvp => kvp.Value.IsUnlocked);
        int total = player.AchievementProgress.Values.Count(a => a.IsVisibleInUI(true));
        
        CollectionText.Set(_progressLabel, () => CollectionText.Format("ui.achievements.progress", "{0} / {1} Achievements", unlocked, total));
    }


    /// <summary>
    /// Short button labels, kept in the same index order as SortOptions and the ApplySorting cases.
    /// </summary>
    internal static string[] SortButtonLabels()
    {
return new[]{CollectionText.Localize("ui.collections.rarity.186", "Rarity ↓"), CollectionText.Localize("ui.collections.rarity.187", "Rarity ↑"), CollectionText.Localize("ui.collections.near.completion", "Near completion"), CollectionText.Localize("ui.collections.name.a.z", "Name A–Z"), CollectionText.Localize("ui.collections.name.z.a", "Name Z–A")};}

}
