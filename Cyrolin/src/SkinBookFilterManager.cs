/*
 * Holds the skin book's filter, sort and search state and wires it to UI Toolkit buttons,
 * dropdowns and a search field, all looked up by name under the root element. Each user action
 * writes one state field, restyles the matching controls through the active-filter or active-sort
 * classes and raises OnFilterChanged. Listeners then read the public properties and call
 * MatchesSearch and ApplySort on their skin lists. The Setup methods must run before the controls
 * react, and CleanupFilters detaches what they attached. Dropdown popups are restyled one
 * scheduler tick after a pointer press, once the popup exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public class SkinBookFilterManager
{
    private readonly VisualElement _root;
    private readonly Dictionary<string, Button> _ownershipFilters = new Dictionary<string, Button>();
    private readonly Dictionary<SkinRarity, Button> _rarityFilters = new Dictionary<SkinRarity, Button>();
    private readonly Dictionary<SkinSortMode, Button> _sortButtons = new Dictionary<SkinSortMode, Button>();

    // Dropdown controls
    private TextField _searchField;
    private Button _rarityAllButton;
    private DropdownField _rarityDropdown;  // rarity picker
    private DropdownField _sortDropdown;    // sort-mode picker
    /// <summary>
    /// Set to the last dropdown that received a pointer press, so RefreshOpenMenuText knows which
    /// choices to relabel.
    /// </summary>
    private DropdownField _openDropdown;    // popup currently styled (for live refresh)

    private const float MENU_ROW = 48f;     // item height
    private const float MENU_EDGE = 16f;    // minimum distance from screen edges

    /// <summary>
    /// Rebuilt on every access, so it always reflects the current localization. Index 0 means no
    /// rarity filter and index i maps to (SkinRarity)(i - 1), so "Rare" at index 3 becomes
    /// (SkinRarity)2.
    /// </summary>
    private static List<string> RarityChoices => new List<string>
        { CollectionText.Localize("ui.collections.all.rarities", "All Rarities"), CollectionText.Localize("ui.collections.common", "Common"), CollectionText.Localize("ui.collections.uncommon", "Uncommon"), CollectionText.Localize("ui.collections.rare", "Rare"), CollectionText.Localize("ui.collections.epic", "Epic"), CollectionText.Localize("ui.collections.legendary", "Legendary") };
    /// <summary>
    /// The index of each entry is cast directly to SkinSortMode in both directions, so this order
    /// must match the enum's numeric values.
    /// </summary>
    private static List<string> SortChoices => new List<string>
        { CollectionText.Localize("ui.collections.name", "Name"), CollectionText.Localize("ui.collections.rarity", "Rarity"), CollectionText.Localize("ui.collections.newest", "Newest") };

    public event Action OnFilterChanged;

    // Filter state
    private string _searchText = "";
    private SkinBookClass? _currentClassFilter = null;
    private SkinType? _currentTypeFilter = null;
    private SkinRarity? _currentRarityFilter = null;
    private SkinSortMode _currentSortMode = SkinSortMode.ByRarity;
    private bool? _ownershipFilter = null; // null = all, true = owned, false = not owned
    /// <summary>
    /// Independent of _ownershipFilter, so the "available" button can be highlighted together with
    /// one ownership button.
    /// </summary>
    private bool _showOnlyForSale = false;
    private bool _isFeaturedView = true;

    // Public properties
    public SkinBookClass? CurrentClassFilter => _currentClassFilter;
    public SkinType? CurrentTypeFilter => _currentTypeFilter;
    public SkinRarity? CurrentRarityFilter => _currentRarityFilter;
    public SkinSortMode CurrentSortMode => _currentSortMode;
    public bool? OwnershipFilter => _ownershipFilter;
    public bool ShowOnlyForSale => _showOnlyForSale;
    public bool IsFeaturedView => _isFeaturedView;
    public string SearchText => _searchText;

    public SkinBookFilterManager(VisualElement root)
    {
        _root = root;
    }

    #region Setup Methods

    /// <summary>
    /// Buttons missing from the UXML are stored as null and skipped when handlers are registered.
    /// The "available" button toggles the for-sale flag instead of setting the ownership value.
    /// </summary>
    public void SetupOwnershipFilters()
    {
        _ownershipFilters.Clear();
        _ownershipFilters["all"] = _root.Q<Button>("filter-ownership-all");
        _ownershipFilters["owned"] = _root.Q<Button>("filter-ownership-owned");
        _ownershipFilters["notowned"] = _root.Q<Button>("filter-ownership-notowned");
        _ownershipFilters["available"] = _root.Q<Button>("filter-ownership-available");
        
        RegisterOwnershipHandler("all", () => OnOwnershipFilterChanged(null));
        RegisterOwnershipHandler("owned", () => OnOwnershipFilterChanged(true));
        RegisterOwnershipHandler("notowned", () => OnOwnershipFilterChanged(false));
        RegisterOwnershipHandler("available", OnForSaleFilterClicked);
        
        UpdateOwnershipFilterStates();
    }
    
    public void SetupRarityFilters()
    {
        _rarityFilters.Clear();
        _rarityAllButton = _root.Q<Button>("filter-rarity-all");
        // Kept outside _rarityFilters because it stands for the null filter, which the
        // dictionary's SkinRarity keys cannot hold.
        if (_rarityAllButton is not null)
            _rarityAllButton.clicked += () => OnRarityFilterChanged(null);
        SetupRarityButton(SkinRarity.Common, "filter-rarity-common");
        SetupRarityButton(SkinRarity.Uncommon, "filter-rarity-uncommon");
        SetupRarityButton(SkinRarity.Rare, "filter-rarity-rare");
        SetupRarityButton(SkinRarity.Epic, "filter-rarity-epic");
        SetupRarityButton(SkinRarity.Legendary, "filter-rarity-legendary");

        // SetupDropdown returns null when the element is absent, so every later use of
        // _rarityDropdown goes through a null check.
        _rarityDropdown = SetupDropdown("rarity-dropdown", RarityChoices, OnRarityDropdownChanged);
        UpdateRarityFilterStates();
    }

    public void SetupSortButtons()
    {
        _sortButtons.Clear();
        SetupSortButton(SkinSortMode.ByName, "sort-name");
        SetupSortButton(SkinSortMode.ByRarity, "sort-rarity");
        SetupSortButton(SkinSortMode.ByNewest, "sort-newest");

        _sortDropdown = SetupDropdown("sort-dropdown", SortChoices, OnSortDropdownChanged);
        UpdateSortStates();
    }

    public void SetupSearchField()
    {
        _searchField = _root.Q<TextField>("search-field");
        if (_searchField is null) return;

        // Input is held while the field has focus and released when focus leaves, so the two
        // callbacks must stay paired.
        _searchField.RegisterCallback<FocusInEvent>(_ => {
            SetUiToolkitInputActive(true);
        });
        _searchField.RegisterCallback<FocusOutEvent>(_ => {
            SetUiToolkitInputActive(false);
        });

        _searchField.RegisterValueChangedCallback(OnSearchValueChanged);
    }

    #endregion

    #region State Management

    /// <summary>
    /// Only stores the values; it neither restyles controls nor raises OnFilterChanged, so the
    /// caller must trigger its own refresh.
    /// </summary>
    public void SetTabState(bool isFeaturedView, SkinBookClass? classFilter, SkinType? typeFilter)
    {
        _isFeaturedView = isFeaturedView;
        _currentClassFilter = classFilter;
        _currentTypeFilter = typeFilter;
    }
    
    public void SetForSaleFilter(bool enabled)
    {
        SetForSaleFilter(enabled, notify: true);
    }

    /// <summary>
    /// With notify false the state and button highlight still change but no listener is told, which
    /// lets a caller batch several changes.
    /// </summary>
    public void SetForSaleFilter(bool enabled, bool notify)
    {
        _showOnlyForSale = enabled;
        UpdateOwnershipFilterStates();
        if (notify)
            OnFilterChanged?.Invoke();
    }

    #endregion

    #region Sort & Search

    /// <summary>
    /// Returns a new list and leaves the input untouched; a null input yields an empty list. The
    /// default branch serves ByRarity and any unlisted mode: highest rarity value first, then by
    /// name. ByNewest puts larger itemId values first.
    /// </summary>
    public List<SkinBookData> ApplySort(List<SkinBookData> skins)
    {
        if (skins is null) return new List<SkinBookData>();

        return _currentSortMode switch
        {
            SkinSortMode.ByName => skins.OrderBy(s => SkinCollectionText.Name(s)).ToList(),
            SkinSortMode.ByNewest => skins.OrderByDescending(s => s.itemId).ToList(),
            _ => skins.OrderByDescending(s => (int)s.rarity).ThenBy(s => SkinCollectionText.Name(s)).ToList()
        };
    }
    
    /// <summary>
    /// SetValueWithoutNotify keeps OnSearchValueChanged from firing, so OnFilterChanged is raised
    /// at most once, and only when notify is true.
    /// </summary>
    public void SetSearchText(string text, bool notify)
    {
        _searchText = text ?? "";

        if (_searchField is not null)
            _searchField.SetValueWithoutNotify(_searchText);

        if (notify)
            OnFilterChanged?.Invoke();
    }

    /// <summary>
    /// Never raises OnFilterChanged; callers clearing the search as part of a larger change must
    /// refresh on their own.
    /// </summary>
    public void ClearSearch()
    {
        _searchText = "";

        if (_searchField is not null)
            _searchField.SetValueWithoutNotify("");
    }

    /// <summary>
    /// An empty search matches everything, even a null skin, because that check runs first. The
    /// tests run in this order: the display name contains the text, the localized or raw set name
    /// contains it, then the item id's digits start with it. For example, "12" matches id 1203 but
    /// not 512.
    /// </summary>
    public bool MatchesSearch(SkinBookData skin)
    {
        if (string.IsNullOrEmpty(_searchText)) return true;
        if (skin is null) return false;

        if (SkinCollectionText.Name(skin) is not null &&
            SkinCollectionText.Name(skin).IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        if (!string.IsNullOrEmpty(skin.skinSetName))
        {
            if (SkinCollectionText.SetName(skin.skinSetName).IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                skin.skinSetName.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }

        // This prefix test uses the default culture-sensitive StartsWith, unlike the ordinal
        // case-insensitive checks above.
        if (skin.itemId.ToString().StartsWith(_searchText)) return true;

        return false;
    }

    #endregion

    #region Cleanup

    /// <summary>
    /// Clicks added with clicked += live on each button's Clickable manipulator, so setting
    /// clickable to null drops them. Input is released first in case the search field still has
    /// focus. The dictionaries are cleared so the Setup methods can run again.
    /// </summary>
    public void CleanupFilters()
    {
        SetUiToolkitInputActive(false);

        foreach (var button in _ownershipFilters.Values)
            if (button is not null) button.clickable = null;

        foreach (var button in _rarityFilters.Values)
            if (button is not null) button.clickable = null;

        if (_rarityAllButton is not null)
            _rarityAllButton.clickable = null;

        foreach (var button in _sortButtons.Values)
            if (button is not null) button.clickable = null;

        if (_searchField is not null)
            _searchField.UnregisterValueChangedCallback(OnSearchValueChanged);

        _rarityDropdown?.UnregisterValueChangedCallback(OnRarityDropdownChanged);
        _rarityDropdown?.UnregisterCallback<PointerDownEvent>(OnDropdownPointerDown);
        _sortDropdown?.UnregisterValueChangedCallback(OnSortDropdownChanged);
        _sortDropdown?.UnregisterCallback<PointerDownEvent>(OnDropdownPointerDown);

        _ownershipFilters.Clear();
        _rarityFilters.Clear();
        _sortButtons.Clear();
    }

    #endregion

    /// <summary>
    /// null shows all skins, true only owned skins and false only skins not owned.
    /// </summary>
    public void OnOwnershipFilterChanged(bool? filter)
    {
        _ownershipFilter = filter;
        UpdateOwnershipFilterStates();
        OnFilterChanged?.Invoke();
    }
    
    /// <summary>
    /// Toggles the for-sale flag, so a second click turns the filter off.
    /// </summary>
    public void OnForSaleFilterClicked()
    {
        SetForSaleFilter(!_showOnlyForSale, notify: true);
    }
    
    public void OnRarityFilterChanged(SkinRarity? filter)
    {
        _currentRarityFilter = filter;
        UpdateRarityFilterStates();
        OnFilterChanged?.Invoke();
    }
    
    public void OnSortChanged(SkinSortMode mode)
    {
        _currentSortMode = mode;
        UpdateSortStates();
        OnFilterChanged?.Invoke();
    }
    
    private void OnSearchValueChanged(ChangeEvent<string> evt)
    {
        _searchText = evt.newValue ?? "";
        OnFilterChanged?.Invoke();
    }

    /// <summary>
    /// The manager passes itself as the key to both calls, so the hold and the release match up.
    /// </summary>
    private void SetUiToolkitInputActive(bool isActive)
    {
        if (isActive)
        {
            KeyBindManager.HoldInput(this);
        }
        else
        {
            KeyBindManager.ReleaseInput(this, true);
        }
    }

    /// <summary>
    /// Reassigning choices picks up new translations, and the Update calls then reselect the
    /// current value by index, so the displayed label changes language too.
    /// </summary>
    public void RefreshLocalizedControls()
    {
        if (_rarityDropdown != null)
        {
            _rarityDropdown.choices = RarityChoices;
        }

        if (_sortDropdown != null)
        {
            _sortDropdown.choices = SortChoices;
        }

        UpdateRarityFilterStates();
        UpdateSortStates();
        RefreshOpenMenuText();

        if (_searchField != null)
        {
            _searchField.textEdition.placeholder = CollectionText.Localize(
                "ui.collections.search.skins",
                "Search skins...");
        }
    }

    #region Dropdown controls

    private DropdownField SetupDropdown(string elementName, List<string> choices,
        EventCallback<ChangeEvent<string>> onChanged)
    {
        var dd = _root.Q<DropdownField>(elementName);
        if (dd is null) return null;
        dd.choices = choices;
        dd.RegisterValueChangedCallback(onChanged);
        dd.RegisterCallback<PointerDownEvent>(OnDropdownPointerDown);
        return dd;
    }

    private void OnRarityDropdownChanged(ChangeEvent<string> evt)
    {
        var i = RarityChoices.IndexOf(evt.newValue);
        // IndexOf gives -1 for a label that no longer matches the current language and 0 for
        // "All"; both clear the rarity filter.
        OnRarityFilterChanged(i > 0 ? (SkinRarity?)(i - 1) : null);
    }

    private void OnSortDropdownChanged(ChangeEvent<string> evt)
    {
        var i = SortChoices.IndexOf(evt.newValue);
        // Unknown labels are ignored, so the sort mode stays unchanged.
        if (i >= 0) OnSortChanged((SkinSortMode)i);
    }

    private void OnDropdownPointerDown(PointerDownEvent evt)
    {
        // the popup is created after this event; style it on the next frame
        var field = evt.currentTarget as DropdownField;
        if (field is null) return;
        _openDropdown = field;
        // Execute without a delay runs on the panel scheduler's next update, after the popup has
        // been built.
        _root.schedule.Execute(() => StyleDropdownMenu(field));
    }

    // Re-label items of the open popup from the localization table.
    private void RefreshOpenMenuText()
    {
        if (_openDropdown is null) return;
        // The popup is found by its USS class in the panel tree. Only a popup that
        // StyleDropdownMenu has already tagged with skinbook-menu is relabelled.
        var menu = _root.panel?.visualTree.Q(null, "unity-base-dropdown");
        if (menu is null || !menu.ClassListContains("skinbook-menu")) return;

        var items = menu.Query(null, "unity-base-dropdown__item").ToList();
        // Bounded by both counts, so a popup and a choices list of different lengths cannot index
        // out of range.
        for (var i = 0; i < items.Count && i < _openDropdown.choices.Count; i++)
        {
            var label = items[i].Q<Label>();
            if (label is not null) label.text = _openDropdown.choices[i];
        }
    }

    // Absolutely positioned at the field (so it opens above the table rows), styled to
    // the skin-set cards, laid out in a two-column grid for longer menus.
    private void StyleDropdownMenu(DropdownField field)
    {
        var menu = _root.panel?.visualTree.Q(null, "unity-base-dropdown");
        var outer = menu?.Q(null, "unity-base-dropdown__container-outer");
        var scroll = menu?.Q<ScrollView>();
        if (outer is null || scroll is null) return;

        // class styles for .skinbook-menu live on the UXML root and its ancestors; resolve
        // them on this (popup-level) element by attaching their style sheets.
        menu.AddToClassList("skinbook-menu");
        // Walks from the root up through its ancestors, copying each style sheet onto the popup.
        // The Contains check stops repeated opens from adding duplicates.
        for (var ctx = (VisualElement)_root; ctx is not null; ctx = ctx.parent)
            for (var i = 0; i < ctx.styleSheets.count; i++)
                if (menu.styleSheets.Contains(ctx.styleSheets[i]) == false)
                    menu.styleSheets.Add(ctx.styleSheets[i]);

        // Rarity has 6 choices, which gives 2 columns, 3 rows, width 320 and height 3 * 48 + 2 =
        // 146. Sort has 3 choices, which gives 1 column at the field's width, 3 rows and the same
        // 146 height.
        var cols = field.choices.Count > 3 ? 2 : 1;   // short menus keep a single column

        var rows = (float)Math.Ceiling((float)field.choices.Count / cols);
        var rootBound = _root.worldBound;
        var width = cols > 1 ? 320f : field.worldBound.width;
        var height = rows * MENU_ROW + 2f;

        outer.style.position = Position.Absolute;
        // Prefers the field's left edge, pulled back so the menu ends MENU_EDGE before the root's
        // right side. Max is applied last, so if the root is narrower than the menu, the left
        // margin wins.
        outer.style.left = Math.Max(rootBound.xMin + MENU_EDGE,
            Math.Min(field.worldBound.xMin, rootBound.xMax - MENU_EDGE - width));
        // Opens 4 units below the field, moved up if it would pass the root's bottom margin, but
        // never above the top margin.
        outer.style.top = Math.Max(rootBound.yMin + MENU_EDGE,
            Math.Min(field.worldBound.yMax + 4f, rootBound.yMax - MENU_EDGE - height));
        // Setting width, min and max to the same value fixes the size, so the popup's own layout
        // cannot stretch or shrink it.
        outer.style.width = outer.style.minWidth = outer.style.maxWidth = width;
        outer.style.height = outer.style.minHeight = outer.style.maxHeight = height;

        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;   // no scrollbar clutter
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        // Two units smaller than the container, matching the extra 2f added to height, so the rows
        // fit without scrolling.
        scroll.style.height = height - 2f;
        scroll.contentContainer.style.width = width - 2f;
        scroll.contentContainer.style.flexDirection = FlexDirection.Row;
        scroll.contentContainer.style.flexWrap = Wrap.Wrap;

        foreach (var item in menu.Query(null, "unity-base-dropdown__item").ToList())
        {
            // Each item takes an equal share of the width; with the row-wrap flex set above, items
            // fill the columns left to right.
            item.style.width = (width - 2f) / cols;
            item.style.minHeight = item.style.height = MENU_ROW;
            item.style.marginTop = item.style.marginBottom = 0f;
        }
    }

    #endregion

    // Setup UI elements
    private void SetupRarityButton(SkinRarity rarity, string elementName)
    {
        var button = _root.Q<Button>(elementName);
        if (button is null) return;
        
        _rarityFilters[rarity] = button;
        button.clicked += () => OnRarityFilterChanged(rarity);
    }
    
    private void SetupSortButton(SkinSortMode mode, string elementName)
    {
        var button = _root.Q<Button>(elementName);
        if (button is null) return;
        
        _sortButtons[mode] = button;
        button.clicked += () => OnSortChanged(mode);
    }
    
    private void RegisterOwnershipHandler(string key, Action handler)
    {
        if (_ownershipFilters.ContainsKey(key) && _ownershipFilters[key] != null)
            _ownershipFilters[key].clicked += handler;
    }

    // Visual state updates
    private void UpdateOwnershipFilterStates()
    {
        foreach (var button in _ownershipFilters.Values)
            if (button != null) button.RemoveFromClassList("active-filter");
        
        // Maps the ownership value to its button key: null to "all", true to "owned", false to
        // "notowned".
        string activeKey = _ownershipFilter == null ? "all" : (_ownershipFilter.Value ? "owned" : "notowned");
        if (_ownershipFilters.ContainsKey(activeKey) && _ownershipFilters[activeKey] != null)
            _ownershipFilters[activeKey].AddToClassList("active-filter");

        if (_showOnlyForSale && _ownershipFilters.ContainsKey("available") && _ownershipFilters["available"] != null)
            _ownershipFilters["available"].AddToClassList("active-filter");
    }
    
    private void UpdateRarityFilterStates()
    {
        // The inverse of the dropdown handler's mapping: no filter selects index 0, and
        // (SkinRarity)2 selects index 3.
        _rarityDropdown?.SetValueWithoutNotify(
            RarityChoices[_currentRarityFilter.HasValue ? (int)_currentRarityFilter.Value + 1 : 0]);

        if (_rarityAllButton != null)
            _rarityAllButton.RemoveFromClassList("active-filter");
        foreach (var button in _rarityFilters.Values)
            if (button != null) button.RemoveFromClassList("active-filter");

        if (!_currentRarityFilter.HasValue)
        {
            if (_rarityAllButton != null)
                _rarityAllButton.AddToClassList("active-filter");
        }
        else if (_rarityFilters.ContainsKey(_currentRarityFilter.Value) && _rarityFilters[_currentRarityFilter.Value] != null)
        {
            _rarityFilters[_currentRarityFilter.Value].AddToClassList("active-filter");
        }
    }
    
    private void UpdateSortStates()
    {
        // This assumes SortChoices has an entry for every SkinSortMode value.
        _sortDropdown?.SetValueWithoutNotify(SortChoices[(int)_currentSortMode]);
        foreach (var button in _sortButtons.Values)
            if (button != null) button.RemoveFromClassList("active-sort");

        if (_sortButtons.ContainsKey(_currentSortMode) && _sortButtons[_currentSortMode] != null)
            _sortButtons[_currentSortMode].AddToClassList("active-sort");
    }
}
