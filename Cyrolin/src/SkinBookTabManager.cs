/*
 * Tracks which skin-book tab is selected and mirrors that state onto UI Toolkit buttons. SetupTabs
 * finds buttons by name under the root and wires their clicks to the Select methods. Each Select
 * method updates the view flags and filters, restyles the buttons through UpdateTabStates, then
 * raises OnTabChanged so listeners can re-read the public state. Featured, wardrobe, dyes and
 * class form one exclusive row. The type filter is set apart from that row and is left unchanged
 * when the row changes. After CleanupTabs the buttons stop responding until SetupTabs runs again.
 */
using UnityEngine.UIElements;
using System;
using System.Collections.Generic;

public class SkinBookTabManager
{
    /// <summary>
    /// USS class switched on for the button of each active tab and off for the others.
    /// </summary>
    private const string SelectedTab = "ll-tab-selected";

    private readonly VisualElement _root;
    
    // Tab Elements
    private Button _tabFeatured;
    private Button _tabWardrobe;
    private Button _tabDyes;
    private Button _tabTypeAll;
    /// <summary>
    /// Holds only buttons actually found in the tree, so a missing element simply has no entry and
    /// is never styled.
    /// </summary>
    private readonly Dictionary<SkinBookClass, Button> _classTabs = new Dictionary<SkinBookClass, Button>();
    private readonly Dictionary<SkinType, Button> _typeTabs = new Dictionary<SkinType, Button>();
    
    // State
    private bool _isFeaturedView = true;
    private bool _isWardrobeView = false;
    /// <summary>
    /// Set only together with the wardrobe flag (see SelectDyesTab), so IsWardrobeView is also true
    /// while the dyes view is showing.
    /// </summary>
    private bool _isDyesView = false;
    public bool IsFeaturedView => _isFeaturedView;
    public bool IsWardrobeView => _isWardrobeView;
    public bool IsDyesView => _isDyesView;
    /// <summary>
    /// Null means no class filter. Every Select method except the class and type ones resets it to
    /// null.
    /// </summary>
    private SkinBookClass? _currentClassFilter = null;
    /// <summary>
    /// Null means all types and lights the all-types button.
    /// </summary>
    private SkinType? _currentTypeFilter = null;
    public SkinBookClass? CurrentClassFilter => _currentClassFilter;
    public SkinType? CurrentTypeFilter => _currentTypeFilter;
    
    // Callbacks
    public event Action OnTabChanged;

    public SkinBookTabManager(VisualElement root)
    {
        _root = root;
    }

    public void SetupTabs()
    {
        // Emptied first so buttons from an earlier call are not kept. Any button not found by name
        // is skipped and left unwired.
        _classTabs.Clear();
        _typeTabs.Clear();

        _tabFeatured = _root.Q<Button>("tab-featured");
        if (_tabFeatured != null)
            _tabFeatured.clicked += OnFeaturedClicked;

        _tabWardrobe = _root.Q<Button>("tab-wardrobe");
        if (_tabWardrobe != null)
            _tabWardrobe.clicked += SelectWardrobeTab;

        _tabDyes = _root.Q<Button>("tab-dyes");
        if (_tabDyes != null)
        {
            // The button is hidden unless the dev flag is set, but its handler is still attached;
            // SelectDyesTab checks the flag again.
            _tabDyes.style.display = PlayerAnimatorC.DyeDevEnabled
                ? DisplayStyle.Flex : DisplayStyle.None;
            _tabDyes.clicked += SelectDyesTab;
        }

        // Class tabs
        SetupClassTab(SkinBookClass.Warrior, "tab-warrior");
        SetupClassTab(SkinBookClass.Hunter, "tab-hunter");
        SetupClassTab(SkinBookClass.Wizard, "tab-wizard");
        SetupClassTab(SkinBookClass.Paladin, "tab-paladin");

        _tabTypeAll = _root.Q<Button>("tab-type-all");
        if (_tabTypeAll != null)
            _tabTypeAll.clicked += () => SelectTypeTab(null);

        SetupTypeTab(SkinType.Body, "tab-body");
        SetupTypeTab(SkinType.Weapon, "tab-weapon");

        UpdateTabStates();
    }

    /// <summary>
    /// Setting clickable to null removes the manipulator that raises clicked, which drops the
    /// handlers from SetupTabs. Only _tabTypeAll is also nulled; the other main-tab fields keep
    /// their references.
    /// </summary>
    public void CleanupTabs()
    {
        if (_tabFeatured != null) _tabFeatured.clickable = null;
        if (_tabWardrobe != null) _tabWardrobe.clickable = null;
        if (_tabDyes != null) _tabDyes.clickable = null;
        if (_tabTypeAll != null) { _tabTypeAll.clickable = null; _tabTypeAll = null; }

        foreach (var t in _classTabs.Values) if (t != null) t.clickable = null;
        foreach (var t in _typeTabs.Values) if (t != null) t.clickable = null;

        _classTabs.Clear();
        _typeTabs.Clear();
    }

    public void SelectFeaturedTab()
    {
        _isFeaturedView = true;
        _isWardrobeView = false;
        _isDyesView = false;
        _currentClassFilter = null;
        UpdateTabStates();
        OnTabChanged?.Invoke();
    }

    public void SelectWardrobeTab()
    {
        _isFeaturedView = false;
        _isWardrobeView = true;
        _isDyesView = false;
        _currentClassFilter = null;
        UpdateTabStates();
        OnTabChanged?.Invoke();
    }

    /// <summary>Dev-only view: dye assignment.</summary>
    public void SelectDyesTab()
    {
        // The guard also blocks calls made from code when the flag is off, leaving the state
        // unchanged.
        if (!PlayerAnimatorC.DyeDevEnabled) return;
        _isFeaturedView = false;
        // Dyes is treated as a sub-mode of the wardrobe, so both flags are true; UpdateTabStates
        // uses the dyes flag to keep the wardrobe button unlit.
        _isWardrobeView = true;
        _isDyesView = true;
        _currentClassFilter = null;
        UpdateTabStates();
        OnTabChanged?.Invoke();
    }

    public void SelectClassTab(SkinBookClass playerClass)
    {
        _isFeaturedView = false;
        _isWardrobeView = false;
        _isDyesView = false;
        _currentClassFilter = playerClass;
        UpdateTabStates();
        OnTabChanged?.Invoke();
    }

    /// <summary>
    /// Changes only the type filter, so it combines with whichever view in the exclusive row is
    /// active.
    /// </summary>
    public void SelectTypeTab(SkinType? skinType)
    {
        _currentTypeFilter = skinType;
        UpdateTabStates();
        OnTabChanged?.Invoke();
    }

    private void SetupClassTab(SkinBookClass classId, string elementName)
    {
        var tab = _root.Q<Button>(elementName);
        if (tab == null) return;
        _classTabs[classId] = tab;
        // The lambda captures classId, so each button selects its own class.
        tab.clicked += () => SelectClassTab(classId);
    }

    private void SetupTypeTab(SkinType type, string elementName)
    {
        var tab = _root.Q<Button>(elementName);
        if (tab == null) return;
        _typeTabs[type] = tab;
        tab.clicked += () => SelectTypeTab(type);
    }

    private void UpdateTabStates()
    {
        // Update main tabs
        if (_tabFeatured != null)
            _tabFeatured.EnableInClassList(SelectedTab, _isFeaturedView);

        // Example: in the dyes view both flags are true, so the wardrobe button is unlit and the
        // dyes button is lit.
        _tabWardrobe?.EnableInClassList(SelectedTab, _isWardrobeView && !_isDyesView);
        _tabDyes?.EnableInClassList(SelectedTab, _isDyesView);

        // Update class tabs
        foreach (var kvp in _classTabs)
        {
            // A class button lights only when neither featured nor wardrobe (and therefore not
            // dyes) is active and its key equals the filter.
            if (kvp.Value != null)
                kvp.Value.EnableInClassList(SelectedTab, !_isFeaturedView && !_isWardrobeView && _currentClassFilter == kvp.Key);
        }

        // Update Type tabs
        if (_tabTypeAll != null)
            _tabTypeAll.EnableInClassList(SelectedTab, _currentTypeFilter == null);

        foreach (var kvp in _typeTabs)
        {
            if (kvp.Value != null)
                kvp.Value.EnableInClassList(SelectedTab, _currentTypeFilter == kvp.Key);
        }
    }

    private void OnFeaturedClicked() => SelectFeaturedTab();
}
