/*
 * Runs a UI Toolkit panel that lists title definitions against the local player's owned titles,
 * with category tabs, owned and rarity filters, two progress bars and an equipped-title section.
 * OnEnable builds the view from the UIDocument, binds buttons and loads the player's title data.
 * Every later change (tab or filter click, server update, request timeout) goes through RefreshUI
 * or RefreshTitleGrid, which rebuild the derived widgets from playerTitleData and the filter
 * fields. Equip and unequip call CmdSetTitleInUse and then hold one pending request until
 * UpdateTitleData delivers new data or ten seconds pass. Closing hides the retained element and
 * keeps the object active when the element has a parent, so Toggle can show it again without
 * rebuilding.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;
using System;
using System.Linq;
using Mirror;

/// <summary>
/// Controller for the Titles Collection Panel.
/// Displays owned titles, category tabs, progress counters, and equip/unequip.
/// </summary>
public class TitlesPanelController : MonoBehaviour
{
    [Header("UI References")]
    public UIDocument uiDocument;
    public VisualTreeAsset titleCardTemplate;
    /// <summary>
    /// Assigned in the inspector. LoadPlayerDataAndRefresh looks here first for the local player,
    /// and RequestTitle takes its player only from this helper.
    /// </summary>
    public ObjectHelper ObjectHelper;

    // Elements
    private VisualElement root;
    /// <summary>
    /// Container the cards are rebuilt into on every RefreshTitleGrid; if it is not found, the grid
    /// refresh does nothing.
    /// </summary>
    private VisualElement titlesGrid;
    private ScrollView scrollView;
    /// <summary>
    /// Label and fill pairs for the two progress bars; UpdateProgressBar skips a bar unless both of
    /// its elements were found.
    /// </summary>
    private Label progressLabelUnlockable;
    private VisualElement progressBarFillUnlockable;
    private Label progressLabelPremium;
    private VisualElement progressBarFillPremium;
    private Label equippedTitleNameLabel;
    /// <summary>
    /// Queried in InitializeUI before BindActionButtons runs, and BindActionButtons relies on it
    /// already being set.
    /// </summary>
    private Button unequipButton;
    private Button closeButton;
    private Button openShopButton;

    // Category tabs
    private Dictionary<TitleCategory, Button> categoryTabs = new Dictionary<TitleCategory, Button>();
    /// <summary>
    /// The All tab is kept apart from categoryTabs because it maps to a null currentCategory rather
    /// than to a TitleCategory.
    /// </summary>
    private Button allCategoryTab;

    // Filter tabs
    private Dictionary<string, Button> rarityFilters = new Dictionary<string, Button>();

    /// <summary>
    /// Maps UXML button names to categories. Both the static HideEmptyCategoryTabs and
    /// SetupCategoryTabs read it, so they see the same set of tabs.
    /// </summary>
    private static readonly Dictionary<string, TitleCategory> CategoryTabNames = new Dictionary<string, TitleCategory>
    {
        { "tab-combat", TitleCategory.Combat },
        { "tab-economy", TitleCategory.Economy },
        { "tab-progression", TitleCategory.Progression },
        { "tab-exploration", TitleCategory.Exploration },
        { "tab-social", TitleCategory.Social },
        { "tab-event", TitleCategory.Event },
        { "tab-guild", TitleCategory.Guild },
        { "tab-premium", TitleCategory.Premium },
        { "tab-vip", TitleCategory.VIP },
        { "tab-staff", TitleCategory.Staff },
    };

    /// <summary>
    /// Null means the All tab: RefreshTitleGrid then starts from every definition instead of one
    /// category.
    /// </summary>
    private TitleCategory? currentCategory = null;
    /// <summary>
    /// Null means no rarity restriction. It is also reset to null when the All or Owned filter is
    /// picked.
    /// </summary>
    private TitleRarity? currentRarityFilter = null;
    /// <summary>
    /// Starts true, so a fresh panel opens on the Owned filter. SetupRarityFilters marks Owned
    /// active whenever this is set, whatever the rarity field holds.
    /// </summary>
    private bool showOwnedOnly = true;

    // State
    private PlayerTitleData playerTitleData = new PlayerTitleData();
    /// <summary>
    /// Set at the end of a successful InitializeUI and cleared by CleanupEventHandlers; RefreshUI
    /// and Toggle both check it.
    /// </summary>
    private bool isInitialized = false;

    /// <summary>
    /// Measured against Time.realtimeSinceStartup, so the wait is in unscaled seconds.
    /// </summary>
    private const float TitleRequestTimeoutSeconds = 10f;
    /// <summary>
    /// -1 means no request is in flight, 0 is a pending unequip and any positive value is a pending
    /// equip, which is why the checks read &gt;= 0.
    /// </summary>
    private int pendingTitleId = -1;
    private float pendingTitleSince = 0f;
    private Label titleNotice;

    /// <summary>
    /// Tracks whether the panel is open; it can be false while the object stays active after Hide.
    /// </summary>
    private bool _shown;
    /// <summary>
    /// Set when server data arrives while hidden. Reshow then reloads from the player before
    /// showing.
    /// </summary>
    private bool _changedWhileHidden;

    /// <summary>
    /// Singleton instance for easy access.
    /// </summary>
    public static TitlesPanelController Instance { get; private set; }

    /// <summary>
    /// Needs both the flag and an active hierarchy, because a hidden panel keeps its object active.
    /// </summary>
    public bool IsShown => _shown && gameObject.activeInHierarchy;

    /// <summary>
    /// True only for an initialized, self-active instance that is not shown and whose root is
    /// attached to a panel, which is the state in which Toggle takes the Reshow path.
    /// </summary>
    public static bool IsBuilt =>
        Instance != null
        && Instance.isInitialized
        && Instance.gameObject.activeSelf
        && !Instance._shown
        && Instance.root != null
        && Instance.root.panel != null;

    /// <summary>
    /// Keeps one instance: a second copy destroys its own GameObject and returns before touching
    /// Instance.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    /// <summary>
    /// Runs each time the object becomes active, so the view is rebuilt and the player data
    /// reloaded every time. InitializeUI must come first so that RefreshUI sees isInitialized.
    /// </summary>
    private void OnEnable()
    {
        InitializeUI();
        _shown = true;
        _changedWhileHidden = false;
        // KeptWindow.Show takes the root's parent, so the call is skipped when root was not found
        // or is detached.
        if (root != null && root.parent != null)
        {
            KeptWindow.Show(root.parent);
        }
        LoadPlayerDataAndRefresh();
    }

    /// <summary>
    /// Finds the local player in three steps: the assigned ObjectHelper, then any ObjectHelper in
    /// the scene, then a scan of every PlayerGeneral for the one whose isLocalPlayer is set. If
    /// none is found, or the player has no titleData, RefreshUI still runs against whatever
    /// playerTitleData already holds, which on the first open is the empty PlayerTitleData created
    /// with the field.
    /// </summary>
    private void LoadPlayerDataAndRefresh()
    {
        PlayerGeneral localPlayer = null;

        if (ObjectHelper != null && ObjectHelper.LocalPlayerObject != null)
        {
            localPlayer = ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>();
        }

        if (localPlayer == null)
        {
            ObjectHelper objHelper = FindObjectOfType<ObjectHelper>();
            // Covers a panel whose ObjectHelper field is empty or points at a helper without a
            // local player object.
            if (objHelper != null && objHelper.LocalPlayerObject != null)
            {
                localPlayer = objHelper.LocalPlayerObject.GetComponent<PlayerGeneral>();
            }
        }

        if (localPlayer == null)
        {
            // FindObjectsOfType returns only active objects, so a disabled local player is not
            // found here.
            var players = FindObjectsOfType<PlayerGeneral>();
            foreach (var p in players)
            {
                if (p.isLocalPlayer)
                {
                    localPlayer = p;
                    break;
                }
            }
        }

        if (localPlayer == null)
        {
            Debug.LogWarning("[WARNING][TitlesPanelController] Could not find local player!");
            RefreshUI();
            return;
        }

        if (localPlayer.titleData == null)
        {
            Debug.LogWarning("[WARNING][TitlesPanelController] titleData is NULL on PlayerGeneral!");
            RefreshUI();
            return;
        }

        this.playerTitleData = localPlayer.titleData;
        RefreshUI();
    }

    /// <summary>
    /// Exits at once while hidden, so neither Escape nor the timeout is handled for a hidden panel.
    /// </summary>
    private void Update()
    {
        if (!_shown)
            return;

        // Escape is left to the title shop while it is open and enabled; otherwise
        // MenuEscape.TryTakeEscape decides whether this window claims the key.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (TitleShopController.Instance == null || !TitleShopController.Instance.isActiveAndEnabled)
            {
                if (MenuEscape.TryTakeEscape(this, EscapeLayer.Window))
                {
                    OnCloseButtonClicked();
                    // ResetInputAxes clears button state for the rest of this frame, so other
                    // scripts reading Escape in the same frame do not react to it as well.
                    Input.ResetInputAxes();
                    return;
                }
            }
        }

        // A request without a server answer in time is dropped so the panel recovers.
        if (pendingTitleId >= 0 && Time.realtimeSinceStartup - pendingTitleSince >= TitleRequestTimeoutSeconds)
        {
            // Example: a request sent at 100.0 s is dropped in the first frame at or after 110.0
            // s, and the refresh below re-enables the equip and unequip buttons.
            pendingTitleId = -1;
            ShowNotice(() => CollectionText.Localize(
                "ui.titles.timeout",
                "No answer from the server. The title was not changed."));
            RefreshUI();
        }
    }

    /// <summary>
    /// Tears down the view: any pending request is forgotten, root is hidden and handlers are
    /// removed. Removing the handlers also clears isInitialized, so the next OnEnable rebuilds.
    /// </summary>
    private void OnDisable()
    {
        _shown = false;
        pendingTitleId = -1;
        if (root != null)
        {
            root.style.display = DisplayStyle.None;
        }
        CleanupEventHandlers();
    }

    /// <summary>
    /// Unsubscribes event handlers before panel refresh while retaining the element.
    /// </summary>
    private void CleanupEventHandlers()
    {
        // Named handlers are removed with -=. The tab and filter handlers are lambdas that -=
        // cannot match, so those buttons have their clickable set to null instead.
        if (closeButton != null)
        {
            closeButton.clicked -= OnCloseButtonClicked;
        }

        if (openShopButton != null)
        {
            openShopButton.clicked -= OnOpenShopButtonClicked;
        }

        if (allCategoryTab != null)
        {
            allCategoryTab.clickable = null;
        }

        foreach (var tab in categoryTabs.Values)
        {
            if (tab != null)
            {
                tab.clickable = null;
            }
        }

        foreach (var filter in rarityFilters.Values)
        {
            if (filter != null)
            {
                filter.clickable = null;
            }
        }

        if (unequipButton != null)
        {
            unequipButton.clicked -= OnUnequipButtonClicked;
        }

        // Dropping the references and clearing the maps keeps the later Setup calls from reusing
        // buttons from an earlier tree. isInitialized stays false until InitializeUI completes
        // again.
        allCategoryTab = null;
        categoryTabs.Clear();
        rarityFilters.Clear();
        isInitialized = false;
    }

    /// <summary>
    /// Clears earlier bindings first so repeated OnEnable calls do not stack handlers. Any early
    /// return leaves isInitialized false, which makes RefreshUI log and skip.
    /// </summary>
    private void InitializeUI()
    {
        CleanupEventHandlers();

        if (uiDocument == null)
        {
            Debug.LogError("[TitlesPanelController] UIDocument is null!");
            return;
        }

        // root is reassigned from CollectionText.Retain, which is given the previous root and a
        // fresh query of the document. A null result stops initialization.
        root = CollectionText.Retain(
            root,
            uiDocument.rootVisualElement.Q<VisualElement>("titles-collection-root"));

        if (root == null)
        {
            Debug.LogError("[TitlesPanelController] Could not find root element 'titles-collection-root'");
            return;
        }

        // Set back to Flex because OnDisable sets it to None.
        root.style.display = DisplayStyle.Flex;
        CollectionText.Initialize(root, () => TitlesPresentation.RefreshLocalizedText(root));
        CollectionCaptions.Titles(root);

        PanelWindowSizing.HeaderIdentity(root.Q<Label>("titles-header-label"), "Titles");

        titlesGrid = root.Q<VisualElement>("titles-grid");
        scrollView = root.Q<ScrollView>("titles-scroll-view");

        progressLabelUnlockable = root.Q<Label>("progress-label-unlockable");
        progressBarFillUnlockable = root.Q<VisualElement>("progress-bar-fill-unlockable");
        progressLabelPremium = root.Q<Label>("progress-label-premium");
        progressBarFillPremium = root.Q<VisualElement>("progress-bar-fill-premium");

        equippedTitleNameLabel = root.Q<Label>("equipped-title-name");
        unequipButton = root.Q<Button>("unequip-button");

        // Notice line for the outcome of equip/unequip requests.
        titleNotice = root.Q<Label>("titles-notice");
        // When the UXML has no notice label, one is built in code. It is placed just before the
        // equipped section inside that section's parent, or appended to root if that section is
        // missing.
        if (titleNotice == null)
        {
            titleNotice = new Label { name = "titles-notice" };
            titleNotice.AddToClassList("titles-notice");
            titleNotice.style.whiteSpace = WhiteSpace.Normal;
            titleNotice.style.paddingLeft = 16;
            titleNotice.style.paddingRight = 16;
            var anchor = root.Q<VisualElement>("equipped-section");
            if (anchor?.parent != null)
            {
                anchor.parent.Insert(anchor.parent.IndexOf(anchor), titleNotice);
            }
            else
            {
                root.Add(titleNotice);
            }
        }

        // Starts hidden: ShowNotice(null) sets empty text and display None.
        ShowNotice(null);

        // Binding runs after all element queries, since BindActionButtons uses the unequipButton
        // found above.
        BindActionButtons();
        SetupCategoryTabs();
        SetupRarityFilters();


        // The flag is set before TitlesPresentation.Initialize, so it is already true during that
        // call.
        isInitialized = true;

        TitlesPresentation.Initialize(root, uiDocument);
    }

    /// <summary>
    /// A missing close button is logged as an error, while a missing shop or unequip button is
    /// skipped without a message.
    /// </summary>
    private void BindActionButtons()
    {
        closeButton = root.Q<Button>("close-button");
        if (closeButton != null)
        {
            closeButton.clicked += OnCloseButtonClicked;
        }
        else
        {
            Debug.LogError("[TitlesPanelController] Could not find close-button!");
        }

        openShopButton = root.Q<Button>("open-shop-button");
        if (openShopButton != null)
        {
            openShopButton.clicked += OnOpenShopButtonClicked;
        }

        if (unequipButton != null)
        {
            unequipButton.clicked += OnUnequipButtonClicked;
        }
    }

    /// <summary>
    /// Hides a category tab that holds no title. Shared by the standalone panel and the embedded collections panel.
    /// </summary>
    public static void HideEmptyCategoryTabs(VisualElement root)
    {
        // A tab is shown only if TitleDefinitions has at least one title in its category, whatever
        // the player owns. Tab names missing from this root are skipped.
        foreach (var pair in CategoryTabNames)
        {
            var tab = root.Q<Button>(pair.Key);
            if (tab != null)
            {
                bool hasTitles = TitleDefinitions.GetByCategory(pair.Value).Count > 0;
                tab.style.display = hasTitles ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }
    }

    /// <summary>
    /// Registers only tabs that HideEmptyCategoryTabs left visible, so categoryTabs never holds a
    /// tab for an empty category, and hidden tabs get no click handler.
    /// </summary>
    private void SetupCategoryTabs()
    {
        categoryTabs.Clear();

        allCategoryTab = root.Q<Button>("tab-all");
        if (allCategoryTab != null)
        {
            allCategoryTab.clicked += () => OnAllCategoryTabClicked();
        }

        HideEmptyCategoryTabs(root);

        foreach (var pair in CategoryTabNames)
        {
            var tabButton = root.Q<Button>(pair.Key);
            if (tabButton != null && tabButton.style.display != DisplayStyle.None)
            {
                categoryTabs[pair.Value] = tabButton;
                var category = pair.Value;
                tabButton.clicked += () => OnCategoryTabClicked(category);
            }
        }

        // Restores the highlight for the remembered selection: the All tab when no category is
        // set, otherwise that category's tab if it was registered.
        if (allCategoryTab != null && !currentCategory.HasValue)
        {
            allCategoryTab.AddToClassList("active-tab");
        }
        else if (currentCategory.HasValue && categoryTabs.ContainsKey(currentCategory.Value))
        {
            categoryTabs[currentCategory.Value].AddToClassList("active-tab");
        }

    }

    /// <summary>
    /// Clears the highlight from every tab, marks All and resets currentCategory to null. Only the
    /// grid is rebuilt, because progress and the equipped section do not depend on the tab.
    /// </summary>
    private void OnAllCategoryTabClicked()
    {
        if (allCategoryTab != null)
        {
            allCategoryTab.RemoveFromClassList("active-tab");
        }
        foreach (var tab in categoryTabs.Values)
        {
            tab.RemoveFromClassList("active-tab");
        }

        if (allCategoryTab != null)
        {
            allCategoryTab.AddToClassList("active-tab");
        }

        currentCategory = null;
        RefreshTitleGrid();
    }

    #region Rarity Filters

    /// <summary>
    /// Keys are lowercase rarity names, so the active key can be derived from the current
    /// TitleRarity with ToString().ToLowerInvariant(). A missing button stays in the map as null
    /// and is skipped wherever the map is used.
    /// </summary>
    private void SetupRarityFilters()
    {
        rarityFilters.Clear();
        rarityFilters["all"] = root.Q<Button>("filter-all");
        rarityFilters["owned"] = root.Q<Button>("filter-owned");
        rarityFilters["common"] = root.Q<Button>("filter-common");
        rarityFilters["uncommon"] = root.Q<Button>("filter-uncommon");
        rarityFilters["rare"] = root.Q<Button>("filter-rare");
        rarityFilters["epic"] = root.Q<Button>("filter-epic");
        rarityFilters["legendary"] = root.Q<Button>("filter-legendary");
        rarityFilters["mythical"] = root.Q<Button>("filter-mythical");

        if (rarityFilters["all"] != null) rarityFilters["all"].clicked += () => OnFilterClicked("all");
        if (rarityFilters["owned"] != null) rarityFilters["owned"].clicked += () => OnFilterClicked("owned");
        if (rarityFilters["common"] != null) rarityFilters["common"].clicked += () => OnFilterClicked("common");
        if (rarityFilters["uncommon"] != null) rarityFilters["uncommon"].clicked += () => OnFilterClicked("uncommon");
        if (rarityFilters["rare"] != null) rarityFilters["rare"].clicked += () => OnFilterClicked("rare");
        if (rarityFilters["epic"] != null) rarityFilters["epic"].clicked += () => OnFilterClicked("epic");
        if (rarityFilters["legendary"] != null) rarityFilters["legendary"].clicked += () => OnFilterClicked("legendary");
        if (rarityFilters["mythical"] != null) rarityFilters["mythical"].clicked += () => OnFilterClicked("mythical");

        foreach (var filter in rarityFilters.Values)
        {
            if (filter != null) filter.RemoveFromClassList("active-filter");
        }

        // Example: showOwnedOnly true gives "owned". Otherwise a currentRarityFilter of Epic gives
        // "epic", and null gives "all".
        string activeKey = showOwnedOnly ? "owned" : (currentRarityFilter.HasValue ? currentRarityFilter.Value.ToString().ToLowerInvariant() : "all");
        if (rarityFilters.TryGetValue(activeKey, out var activeButton) && activeButton != null)
        {
            activeButton.AddToClassList("active-filter");
        }
    }

    /// <summary>
    /// Owned and the rarity filters exclude each other: picking Owned clears the rarity, and
    /// picking any other key turns owned-only off.
    /// </summary>
    private void OnFilterClicked(string filterKey)
    {
        foreach (var filter in rarityFilters.Values)
        {
            if (filter != null) filter.RemoveFromClassList("active-filter");
        }

        if (rarityFilters.ContainsKey(filterKey) && rarityFilters[filterKey] != null)
        {
            rarityFilters[filterKey].AddToClassList("active-filter");
        }

        showOwnedOnly = (filterKey == "owned");

        if (filterKey == "all" || filterKey == "owned")
        {
            currentRarityFilter = null;
        }
        else
        {
            // An unknown key maps to null, which behaves like All.
            currentRarityFilter = filterKey switch
            {
                "common" => TitleRarity.Common,
                "uncommon" => TitleRarity.Uncommon,
                "rare" => TitleRarity.Rare,
                "epic" => TitleRarity.Epic,
                "legendary" => TitleRarity.Legendary,
                "mythical" => TitleRarity.Mythical,
                _ => null
            };
        }

        RefreshTitleGrid();
    }

    #endregion

    /// <summary>
    /// Mirrors OnAllCategoryTabClicked. The highlight is added only if the tab was registered, but
    /// currentCategory is set either way.
    /// </summary>
    private void OnCategoryTabClicked(TitleCategory category)
    {
        if (allCategoryTab != null)
        {
            allCategoryTab.RemoveFromClassList("active-tab");
        }
        foreach (var tab in categoryTabs.Values)
        {
            tab.RemoveFromClassList("active-tab");
        }

        if (categoryTabs.ContainsKey(category))
        {
            categoryTabs[category].AddToClassList("active-tab");
        }

        currentCategory = category;
        RefreshTitleGrid();
    }

    /// <summary>
    /// Merges a server-owned title update into the local panel state.
    /// </summary>
    public void UpdateTitleData(PlayerTitleData newData)
    {
        // The data is stored before the shown check, so a hidden panel still holds the latest
        // state for later refreshes.
        playerTitleData = newData;

        // While hidden, the notice and refresh are deferred and Reshow reloads when it sees the
        // flag. A pending request cannot reach this point, because Hide clears it.
        if (!_shown)
        {
            _changedWhileHidden = true;
            return;
        }

        // Any data that arrives while a request is pending ends that request, whatever change the
        // data reports.
        if (pendingTitleId >= 0 && newData != null)
        {
            // Example: requesting 0 and receiving equippedTitleId 0 shows Title removed;
            // requesting 12 and receiving 12 shows Title equipped; receiving 7 for a request of 12
            // shows the not-owned notice.
            int requested = pendingTitleId;
            pendingTitleId = -1;
            // An equipped title other than the requested one means the server rejected the request.
            if (newData.equippedTitleId != requested)
            {
                ShowNotice(() => CollectionText.Localize("ui.titles.not.owned", "You do not own this title."));
            }
            else if (requested == 0)
            {
                ShowNotice(() => CollectionText.Localize("ui.titles.unequipped.ok", "Title removed."));
            }
            else
            {
                ShowNotice(() => CollectionText.Localize("ui.titles.equipped.ok", "Title equipped."));
            }
        }

        RefreshUI();
    }

    /// <summary>
    /// Runs progress, the equipped section, tab visibility and then the grid. The grid must come
    /// after UpdateCategoryTabVisibility, which may reset currentCategory to All.
    /// </summary>
    private void RefreshUI()
    {
        if (!isInitialized || playerTitleData == null)
        {
            Debug.LogWarning($"[WARNING][TitlesPanelController] RefreshUI skipped: isInitialized={isInitialized}, playerTitleData null={playerTitleData == null}");
            return;
        }

        UpdateProgressBar();
        UpdateEquippedSection();
        UpdateCategoryTabVisibility();
        RefreshTitleGrid();
    }

    /// <summary>
    /// Example: 3 owned out of 8 collectible titles gives 37.5, shown as 3/8 (37.5%) and used as a
    /// 37.5% bar width. A total of 0 gives 0% instead of a division by zero.
    /// </summary>
    private void UpdateProgressBar()
    {
        if (progressLabelUnlockable != null && progressBarFillUnlockable != null)
        {
            // The first bar counts GetCollectibleProgress; the second counts all Premium titles
            // through GetAllCategoryProgress.
            var unlockableProgress = playerTitleData.GetCollectibleProgress();
            int ownedUnlockable = unlockableProgress.unlocked;
            int totalUnlockable = unlockableProgress.total;
            float percentageUnlockable = totalUnlockable > 0 ? (float)ownedUnlockable / totalUnlockable * 100f : 0f;
            CollectionText.Set(
                progressLabelUnlockable,
                () => CollectionText.Format(
                    "ui.titles.progress.unlockable",
                    "Unlockable: {0}/{1} ({2:F1}%)",
                    ownedUnlockable,
                    totalUnlockable,
                    percentageUnlockable));
            progressBarFillUnlockable.style.width = Length.Percent(percentageUnlockable);
        }

        // Premium progress (owned/total Premium titles)
        if (progressLabelPremium != null && progressBarFillPremium != null)
        {
            var premiumProgress = playerTitleData.GetAllCategoryProgress(TitleCategory.Premium);
            int ownedPremium = premiumProgress.unlocked;
            int totalPremium = premiumProgress.total;
            float percentagePremium = totalPremium > 0 ? (float)ownedPremium / totalPremium * 100f : 0f;
            CollectionText.Set(
                progressLabelPremium,
                () => CollectionText.Format(
                    "ui.titles.progress.premium",
                    "Premium: {0}/{1} ({2:F1}%)",
                    ownedPremium,
                    totalPremium,
                    percentagePremium));
            progressBarFillPremium.style.width = Length.Percent(percentagePremium);
        }
    }

    /// <summary>
    /// An id of 0 or below means nothing is equipped. A positive id that is missing from
    /// TitleDefinitions shows Unknown Title and keeps the label's previous color. Unequip is
    /// enabled only when something is equipped and no request is pending.
    /// </summary>
    private void UpdateEquippedSection()
    {
        if (equippedTitleNameLabel == null || unequipButton == null) return;

        if (playerTitleData.equippedTitleId > 0)
        {
            var equippedTitleData = TitleDefinitions.GetTitle(playerTitleData.equippedTitleId);
            if (equippedTitleData != null)
            {
                CollectionText.Set(equippedTitleNameLabel, () => TitleCollectionText.Name(equippedTitleData));
                equippedTitleNameLabel.style.color = new StyleColor(HexToColor(equippedTitleData.GetRarityColorHex()));
            }
            else
            {
                CollectionText.Set(
                    equippedTitleNameLabel,
                    () => CollectionText.Localize("ui.collections.unknown.title", "Unknown Title"));
            }
            unequipButton.SetEnabled(pendingTitleId < 0);
        }
        else
        {
            CollectionText.Set(
                equippedTitleNameLabel,
                () => CollectionText.Localize("ui.collections.none", "None"));
            equippedTitleNameLabel.style.color = new StyleColor(Color.white);
            unequipButton.SetEnabled(false);
        }
    }

    /// <summary>
    /// VIP and Staff tabs are shown only when the player owns at least one title in them. This
    /// overrides the definitions-based display set by HideEmptyCategoryTabs, and only registered
    /// tabs are touched.
    /// </summary>
    private void UpdateCategoryTabVisibility()
    {
        if (categoryTabs.ContainsKey(TitleCategory.VIP))
        {
            var ownedVIPTitles = playerTitleData.GetOwnedByCategory(TitleCategory.VIP);
            categoryTabs[TitleCategory.VIP].style.display = ownedVIPTitles.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (categoryTabs.ContainsKey(TitleCategory.Staff))
        {
            var ownedStaffTitles = playerTitleData.GetOwnedByCategory(TitleCategory.Staff);
            categoryTabs[TitleCategory.Staff].style.display = ownedStaffTitles.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // If current category tab is now hidden, fall back to All
        if (currentCategory.HasValue && categoryTabs.TryGetValue(currentCategory.Value, out var currentTab) && currentTab.style.display == DisplayStyle.None)
        {
            // Example: while the Staff tab is selected, if the player no longer owns any Staff
            // title, the tab hides and the grid that RefreshUI builds next shows all categories.
            currentCategory = null;
            foreach (var tab in categoryTabs.Values) tab.RemoveFromClassList("active-tab");
            allCategoryTab?.AddToClassList("active-tab");
        }
    }

    /// <summary>
    /// Rebuilds every card from scratch. Filters apply in this order: one category or all
    /// definitions, owned-only, rarity, then visibility. An unowned title whose visibility is
    /// neither AlwaysVisible nor HintVisible therefore never appears.
    /// </summary>
    private void RefreshTitleGrid()
    {
        if (titlesGrid == null || playerTitleData == null) return;

        TitlesPresentation.Apply(root);
        // Unbind is called while the old cards are still children of the grid, and Clear then
        // removes them.
        CollectionText.Unbind(titlesGrid);
        titlesGrid.Clear();

        List<TitleData> displayTitles;
        if (currentCategory.HasValue)
        {
            displayTitles = TitleDefinitions.GetByCategory(currentCategory.Value);
        }
        else
        {
            displayTitles = TitleDefinitions.GetAllTitles();
        }

        if (showOwnedOnly)
        {
            displayTitles = displayTitles.Where(t => playerTitleData.HasTitle(t.id)).ToList();
        }

        // Apply rarity filter
        if (currentRarityFilter.HasValue)
        {
            displayTitles = displayTitles.Where(t => t.rarity == currentRarityFilter.Value).ToList();
        }

        // Unowned hidden titles are left out; a title the player owns is always listed.
        displayTitles = displayTitles
            .Where(t => t.visibility == TitleVisibility.AlwaysVisible || t.visibility == TitleVisibility.HintVisible || playerTitleData.HasTitle(t.id))
            .ToList();

        // Owned titles sort first, then higher (int)rarity, then lower id. Example: an unowned
        // title of the highest rarity still sorts after every owned title.
        displayTitles = displayTitles
            .OrderByDescending(t => playerTitleData.HasTitle(t.id))
            .ThenByDescending(t => (int)t.rarity)
            .ThenBy(t => t.id)
            .ToList();

        foreach (var titleData in displayTitles)
        {
            CreateTitleCard(titleData);
        }

        // The empty message depends on owned-only, not on which category or rarity emptied the
        // list.
        if (displayTitles.Count == 0)
        {
            var noDataLabel = CollectionText.Label(
                () => showOwnedOnly
                    ? CollectionText.Localize("ui.collections.no.owned.titles.in.this.category", "No owned titles in this category")
                    : CollectionText.Localize("ui.collections.no.titles.available", "No titles available"));
            noDataLabel.AddToClassList("no-data-label");
            titlesGrid.Add(noDataLabel);
        }
    }

    /// <summary>
    /// Each card gets either the owned or the locked class, plus equipped for the current title.
    /// Name and description show when the title is owned, is Premium, or is AlwaysVisible;
    /// otherwise the name is ??? and a HintVisible title adds its hint when the hint is non-empty.
    /// </summary>
    private void CreateTitleCard(TitleData titleData)
    {
        bool isOwned = playerTitleData.HasTitle(titleData.id);
        bool isEquipped = playerTitleData.equippedTitleId == titleData.id;

        var card = new VisualElement();
        card.AddToClassList("title-card");

        if (isOwned)
        {
            card.AddToClassList("owned");
        }

        if (isEquipped)
        {
            card.AddToClassList("equipped");
        }

        if (!isOwned)
        {
            card.AddToClassList("locked");
        }

        var headerRow = new VisualElement();
        headerRow.AddToClassList("title-card-header");

        var rarityLabel = CollectionText.Label(() => TitleCollectionText.Rarity(titleData.rarity));
        rarityLabel.AddToClassList("title-rarity-label");
        // The class uses the lowercase rarity name, e.g. rarity-legendary for Legendary.
        rarityLabel.AddToClassList("rarity-" + titleData.rarity.ToString().ToLower());
        headerRow.Add(rarityLabel);

        if (isOwned)
        {
            var ownedBadge = new VisualElement();
            ownedBadge.AddToClassList("title-owned-badge");
            headerRow.Add(ownedBadge);
        }

        card.Add(headerRow);

        bool showFullDetails = isOwned || titleData.category == TitleCategory.Premium
            || titleData.visibility == TitleVisibility.AlwaysVisible;

        var nameLabel = CollectionText.Label(() => showFullDetails ? TitleCollectionText.Name(titleData) : "???");
        nameLabel.AddToClassList("title-name-label");
        if (isOwned)
        {
            // Only owned names get the rarity color; other names keep the style sheet color.
            nameLabel.style.color = new StyleColor(HexToColor(titleData.GetRarityColorHex()));
        }
        card.Add(nameLabel);

        if (showFullDetails)
        {
            var descLabel = CollectionText.Label(() => TitleCollectionText.Description(titleData));
            descLabel.AddToClassList("title-description-label");
            card.Add(descLabel);
        }
        else if (titleData.visibility == TitleVisibility.HintVisible && !string.IsNullOrEmpty(TitleCollectionText.Hint(titleData)))
        {
            var hintLabel = CollectionText.Label(() => TitleCollectionText.Hint(titleData));
            hintLabel.AddToClassList("title-hint-label");
            card.Add(hintLabel);
        }

        // Only owned titles get a button. The current title shows Equipped, and the pending title
        // shows a disabled Equipping…. Every other owned title gets an Equip button that is
        // enabled only while no request is pending.
        if (isOwned)
        {
            var equipButton = new Button();
            equipButton.AddToClassList("title-equip-button");

            if (isEquipped)
            {
                CollectionText.Set(equipButton, () => CollectionText.Localize("ui.collections.equipped", "Equipped"));
                equipButton.AddToClassList("button-equipped");
            }
            else if (pendingTitleId == titleData.id)
            {
                CollectionText.Set(equipButton, () => CollectionText.Localize("ui.titles.equipping", "Equipping…"));
                equipButton.SetEnabled(false);
            }
            else
            {
                CollectionText.Set(equipButton, () => CollectionText.Localize("ui.collections.equip", "Equip"));
                int titleId = titleData.id;
                equipButton.clicked += () => OnEquipButtonClicked(titleId);
                equipButton.SetEnabled(pendingTitleId < 0);
            }

            card.Add(equipButton);
        }

        TitlesPresentation.Card(card);
        titlesGrid.Add(card);
    }

    private void OnEquipButtonClicked(int titleId)
    {
        RequestTitle(titleId, nameof(OnEquipButtonClicked));
    }

    private void OnUnequipButtonClicked()
    {
        RequestTitle(0, nameof(OnUnequipButtonClicked));
    }

    /// <summary>
    /// Allows one request at a time: a click while a request is pending does nothing. The player
    /// comes only from ObjectHelper.PlayerGeneral, not from the fallbacks LoadPlayerDataAndRefresh
    /// uses.
    /// </summary>
    private void RequestTitle(int titleId, string source)
    {
        if (pendingTitleId >= 0)
        {
            return;
        }

        PlayerGeneral player = ObjectHelper != null ? ObjectHelper.PlayerGeneral : null;
        if (player == null)
        {
            Debug.LogWarning("[WARNING][TitlesPanelController] " + source + ": ObjectHelper or PlayerGeneral is null!");
            return;
        }

        // Pending state is recorded only after the call. When no player is found, nothing is sent
        // and no pending state is set.
        player.CmdSetTitleInUse(titleId);

        BeginTitleRequest(titleId);
    }

    /// <summary>
    /// Clears any earlier notice and refreshes, so the new pending state disables the buttons and
    /// the requested card shows Equipping….
    /// </summary>
    private void BeginTitleRequest(int titleId)
    {
        pendingTitleId = titleId;
        pendingTitleSince = Time.realtimeSinceStartup;
        ShowNotice(null);
        RefreshUI();
    }

    /// <summary>
    /// Takes a text factory rather than a string; null hides the line and sets empty text. Does
    /// nothing when the notice label was never set.
    /// </summary>
    private void ShowNotice(Func<string> text)
    {
        if (titleNotice == null)
        {
            return;
        }
        CollectionText.Set(titleNotice, text ?? (() => string.Empty));
        titleNotice.style.display = text == null ? DisplayStyle.None : DisplayStyle.Flex;
    }

    #region Panel control

    /// <summary>
    /// Toolbar toggle. Reuses the live element: Hide keeps it parented so reopening is immediate.
    /// </summary>
    public void Toggle()
    {
        // Four cases: an inactive object is activated, which runs OnEnable; an active but
        // uninitialized one is deactivated; a shown panel is hidden; a hidden one is shown again.
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
            return;
        }

        if (!isInitialized)
        {
            gameObject.SetActive(false);
            return;
        }

        if (_shown)
        {
            Hide();
            return;
        }

        Reshow();
    }

    /// <summary>Hides the retained element, or deactivates the panel when it has no host.</summary>
    private void Hide()
    {
        // With no parent there is nothing to hide, so the panel falls back to deactivation, which
        // runs OnDisable. Otherwise the object stays active and Update idles because _shown is
        // false.
        VisualElement host = root != null ? root.parent : null;
        if (host == null)
        {
            gameObject.SetActive(false);
            return;
        }

        _shown = false;
        pendingTitleId = -1;
        KeptWindow.Hide(host);
    }

    /// <summary>Restores the retained element and refreshes live state.</summary>
    private void Reshow()
    {
        // With no parent it returns without changing _shown, so the panel stays hidden.
        VisualElement host = root != null ? root.parent : null;
        if (host == null)
        {
            return;
        }

        _shown = true;
        // The reload runs before KeptWindow.Show, so the element is current when it reappears.
        ShowNotice(null);
        if (_changedWhileHidden)
        {
            _changedWhileHidden = false;
            LoadPlayerDataAndRefresh();
        }
        KeptWindow.Show(host);
    }

    /// <summary>
    /// The close button and the Escape key both end here, so both keep the retained element rather
    /// than deactivating it.
    /// </summary>
    private void OnCloseButtonClicked()
    {
        Hide();
    }


    /// <summary>
    /// Tries the shop singleton first, then a TitleShopController reached through any ObjectHelper
    /// in the scene. This panel is left as it is in both cases.
    /// </summary>
    private void OnOpenShopButtonClicked()
    {
        if (TitleShopController.Instance != null)
        {
            TitleShopController.Instance.gameObject.SetActive(true);
            return;
        }

        ObjectHelper objHelper = FindObjectOfType<ObjectHelper>();
        if (objHelper?.TitleShopController != null)
        {
            objHelper.TitleShopController.gameObject.SetActive(true);
            return;
        }

        Debug.LogWarning("[WARNING][TitlesPanelController] TitleShopController not found!");
    }

    #endregion

    /// <summary>
    /// Accepts six hex digits with or without a leading #. Example: #FFAA00 becomes (255, 170, 0)
    /// with full alpha. Any other length returns white, and non-hex digits make Convert.ToByte
    /// throw FormatException.
    /// </summary>
    private Color HexToColor(string hex)
    {
        if (hex.StartsWith("#"))
        {
            hex = hex.Substring(1);
        }

        if (hex.Length == 6)
        {
            byte r = Convert.ToByte(hex.Substring(0, 2), 16);
            byte g = Convert.ToByte(hex.Substring(2, 2), 16);
            byte b = Convert.ToByte(hex.Substring(4, 2), 16);
            return new Color32(r, g, b, 255);
        }

        return Color.white;
    }

    /// <summary>
    /// Instance is cleared only by its owner, because a duplicate destroyed in Awake also runs
    /// OnDestroy and must not clear the live instance.
    /// </summary>
    private void OnDestroy()
    {
        CollectionText.Dispose(root);
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
