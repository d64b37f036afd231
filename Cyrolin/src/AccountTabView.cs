/*
 * Drives the account statistics tab, which has two views of the same lifetime data. Bind wires a
 * named KPI grid and a collapsible grouped ListView; BuildV3 builds a paged layout with selectable
 * highlight cards, a per-category catalog and category and edit modals. Refresh stores the cache
 * and pushes it to both views: KPIs, the flat list rows, the "Updated" text and the paged
 * highlight and catalog values. Bind must run before Refresh, because Refresh and RefreshV3Account
 * use its labels and list. BuildV3 must run before LayoutV3 or BuildPcCategories, which use the
 * hosts and pagers it creates. The highlight selection holds at most eight keys and is stored in
 * PlayerPrefs as a comma-joined string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;
/// <summary>Account-scoped statistics (lifetime totals): KPI grid plus grouped stat list.</summary>
public sealed class AccountTabView
{
    /// <summary>
    /// PlayerPrefs key for the saved highlight selection; LoadHighlightPreferences can switch to
    /// another key, and SaveHighlights writes to whichever key was loaded last.
    /// </summary>
    public const string HIGHLIGHTS_PREFERENCE = "PlayerStats.AccountHighlights.v1";
    /// <summary>
    /// Eight keys, equal to the selection limit. They are used when no preference is stored and on
    /// Reset. HoursPlayed, TotalRebirths and TownsCaptured are computed keys; the rest are parsed
    /// as StatType names in RefreshHighlights.
    /// </summary>
    static readonly string[] DefaultHighlights = { "HoursPlayed", "MobsKilled", "BossesKilled", "Deaths", "GoldEarned", "TotalRebirths", "TotalPvpKills", "TownsCaptured" };
    /// <summary>
    /// State of the "Edit highlights" modal and of its nested category picker, which filters the
    /// choice grid.
    /// </summary>
    VisualElement _highlightModal, _highlightCategoryModal; PlayerStatsV3Pages _highlightChoicePages; Label _highlightCount, _highlightMessage, _highlightEmpty; Button _highlightCategory;
    /// <summary>
    /// HighlightsReservedUnits is subtracted from the account root height to cap how far highlight
    /// rows may grow on a non-phone desktop (see GrowLimit in BuildV3).
    /// </summary>
    string _highlightPreference; VisualElement _v3AccountRoot, _v3HighlightsHost, _v3CatalogHost, _v3GroupModal; PlayerStatsV3Pages _v3HighlightPages, _v3AccountPages, _v3GroupPages; Button _v3GroupButton; AccountStatGroup _v3Group; AccountStatGroup? _v3RenderedGroup; bool _v3CatalogSelected, _v3Desktop; Label _v3Updated; LocalizedVisualTree _v3RowsLocalization; const float HighlightsReservedUnits = 280f;
    /// <summary>
    /// Filled only by BuildPcCategories; RefreshV3Account uses it to mark the selected category
    /// button.
    /// </summary>
    readonly Dictionary<AccountStatGroup, Button> _pcCategories = new Dictionary<AccountStatGroup, Button>();
    /// <summary>
    /// _highlights is the ordered selection. _highlightLabels and _highlightGroups cover every
    /// selectable key, with a null group meaning the Summary set. _highlightValues holds the value
    /// label of each current card and is rebuilt with the cards. _highlightChoices holds one toggle
    /// button per selectable key.
    /// </summary>
    readonly List<string> _highlights = new List<string>(); readonly Dictionary<string, string> _highlightLabels = new Dictionary<string, string>(); readonly Dictionary<string, AccountStatGroup?> _highlightGroups = new Dictionary<string, AccountStatGroup?>(); readonly Dictionary<string, Label> _highlightValues = new Dictionary<string, Label>(); readonly Dictionary<string, Button> _highlightChoices = new Dictionary<string, Button>();
    /// <summary>
    /// Keys whose highlight card shows the exact figure instead of the compact one, toggled per
    /// card.
    /// </summary>
    readonly HashSet<string> _exactHighlights = new HashSet<string>();
    /// <summary>
    /// One catalog row plus the last value written to it; Valid false forces the first write, and
    /// Known records whether account data existed for that write.
    /// </summary>
    sealed class CatalogRowState { public AccountStatRow Entry; public VisualElement Row; public Label Value; public long LastValue; public bool Known, Valid; }
    readonly List<CatalogRowState> _v3CatalogRows = new List<CatalogRowState>();

    /// <summary>
    /// Number of legacy KPI cells; indexes 0 to 7 follow the order used in RefreshKpi and
    /// WireKpiLongPress.
    /// </summary>
    const int KPI_COUNT = 8;

    Label _hoursValue;
    Label _monstersValue;
    Label _bossesValue;
    Label _deathsValue;
    Label _goldValue;
    Label _rebirthsValue;
    Label _pvpValue;
    Label _townsValue;
    VisualElement _goldIcon;
    ListView _list;
    Label _newHint;
    Label _updatedLabel;
    PlayerStatsCache _lastCache;
    /// <summary>
    /// KPI cells are compact grouped by default ("76k"); a long press on a cell
    /// flips it to the exact figure ("76327"). The state is per-cell and kept
    /// across refreshes, which otherwise rebuild every label.
    /// </summary>
    readonly bool[] _kpiExpanded = new bool[KPI_COUNT];
    /// <summary>
    /// Last text state written per KPI cell, so SetKpi can skip identical writes.
    /// </summary>
    readonly KpiValueState[] _kpiValues = new KpiValueState[KPI_COUNT];
    struct KpiValueState { public Label Label; public long Value; public bool Expanded, Valid; }

    /// <summary>Group headers, and stat rows for expanded groups only. Every group starts collapsed.</summary>
    readonly HashSet<AccountStatGroup> _expandedGroups = new HashSet<AccountStatGroup>();
    /// <summary>
    /// The ListView's itemsSource. The same list instance is cleared and refilled in place, so the
    /// binding set in Bind stays valid.
    /// </summary>
    readonly List<RowModel> _flatRows = new List<RowModel>();

    /// <summary>
    /// Row kinds for the flat list: a group header, or a stat row with its label and value already
    /// formatted.
    /// </summary>
    abstract class RowModel { }
    sealed class HeaderRow : RowModel { public AccountStatGroup Group; }
    sealed class StatRow : RowModel { public string Label; public string Value; }

    /// <summary>
    /// Rearranges the catalog host into a category column plus a values column. The catalog pager's
    /// grid and pager are moved into the new layout, which is inserted after the catalog toolbar at
    /// index 1. The group button's parent must already exist, so BuildV3 has to run first. Each
    /// category except PotionInfusion gets a button that selects the group and refreshes the
    /// catalog.
    /// </summary>
    public void BuildPcCategories()
    {
        var layout=PlayerStatsV3UI.Element("ps-pc-catalog-layout","ps-pc-catalog-layout");
        var categories=PlayerStatsV3UI.Element("ps-pc-categories","ps-pc-categories");
        _v3GroupButton.parent.AddToClassList("ps-pc-category-heading");
        _v3CatalogHost.Insert(1,layout);layout.Add(categories);
        var values=PlayerStatsV3UI.Element("ps-pc-catalog-values","v3-grow");
        layout.Add(values);values.Add(_v3AccountPages.Grid);values.Add(_v3AccountPages.Pager);
        foreach(var group in AccountStatCatalog.GroupOrder.Where(g=>g!=AccountStatGroup.PotionInfusion))
        {
            var selected=group;var button=AccountStatIcons.CategoryButton(Localization,()=>L(AccountStatCatalog.GroupLabelKeys[group],AccountStatCatalog.GroupLabelFallbacks[group]),"ps-pc-category-"+group,()=>
            {
                _v3Group=selected;RefreshV3Account();
                // Only the clicked button keeps v3-selected, so exactly one category shows as
                // selected.
                foreach(var current in _pcCategories){current.Value.EnableInClassList("v3-selected",current.Key==selected);}
            },group);
            button.AddToClassList("ps-pc-category");categories.Add(button);
            button.EnableInClassList("v3-selected",group==_v3Group);_pcCategories[group]=button;
        }
        // Resolved styles are only known after layout, so the fit check runs on geometry changes
        // of both host and column and once on the next scheduler tick.
        _v3CatalogHost.RegisterCallback<GeometryChangedEvent>(_=>LayoutPcCategories());
        categories.RegisterCallback<GeometryChangedEvent>(_=>LayoutPcCategories());
        _v3CatalogHost.schedule.Execute(LayoutPcCategories);
    }

    /// <summary>
    /// Decides whether the category buttons fit vertically. It adds the layout's top padding and
    /// border to each button's min-height and vertical margins. When the total exceeds the host's
    /// content height, the host gets ps-pc-category-selector. Example: 8 padding plus ten buttons
    /// of min-height 48 and margins 4 and 4 gives 568; a 500-high host gets the class.
    /// </summary>
    void LayoutPcCategories()
    {
        // No buttons yet, or the host has not been laid out or is hidden, so there is nothing to
        // measure.
        if(_pcCategories.Count==0||_v3CatalogHost.contentRect.height<=0f){return;}
        var layout=_v3CatalogHost.Q("ps-pc-catalog-layout");
        var required=layout.resolvedStyle.paddingTop+layout.resolvedStyle.borderTopWidth;
        foreach(var button in _pcCategories.Values)
        {
            var minimum=button.resolvedStyle.minHeight.value;
            // An unresolved min-height would make the sum too small, so the class is left
            // unchanged until styles resolve.
            if(float.IsNaN(minimum)||minimum<=0f){return;}
            required+=minimum+button.resolvedStyle.marginTop+button.resolvedStyle.marginBottom;
        }
        _v3CatalogHost.EnableInClassList("ps-pc-category-selector",required>_v3CatalogHost.contentRect.height);
    }
    /// <summary>
    /// Registers every selectable highlight key and builds the highlight UI: the empty hint, the
    /// edit button and the edit modal. The edit modal holds a category button, a count, paged
    /// choice toggles, a Reset footer and a message line. A second modal picks which category the
    /// choice grid shows. It ends by loading the saved selection and showing the Summary choices.
    /// </summary>
    void BuildHighlights(VisualElement root)
    {
        // The three computed keys get a null group, so they appear under Summary in the picker.
        AddHighlight("HoursPlayed",L("ui.playerstats.account.kpi.hours","Hours played"),null);AddHighlight("TotalRebirths",L("ui.playerstats.account.kpi.rebirths","Rebirths"),null);AddHighlight("TownsCaptured",L("ui.playerstats.account.kpi.towns","Towns captured"),null);
        // A later AddHighlight for the same key overwrites its label and group, so a stat listed
        // in several groups shows under the last one.
        foreach(var group in AccountStatCatalog.GroupOrder.Where(g=>g!=AccountStatGroup.PotionInfusion))foreach(var entry in AccountStatCatalog.Groups[group])AddHighlight(entry.Stat.ToString(),L(entry.LabelKey,entry.LabelFallback),group);
        _highlightEmpty=PlayerStatsV3UI.LocalizedLabel(Localization,()=>L("ui.playerstats.highlights.empty","Choose statistics to track here."),"v3-empty");_v3HighlightsHost.Add(_highlightEmpty);_v3AccountRoot.Q("ps-v3-account-toolbar").Add(PlayerStatsV3UI.LocalizedButton(Localization,()=>L("ui.playerstats.highlights.edit","Edit highlights"),"ps-highlights-edit",ShowHighlights));
        _highlightModal=HighlightModal(root,"ps-highlights-modal",()=>L("ui.playerstats.highlights.edit","Edit highlights"),out var card);var toolbar=PlayerStatsV3UI.Element("","v3-toolbar");card.Add(toolbar);
        _highlightCategory=PlayerStatsV3UI.LocalizedButton(Localization,()=>L("ui.playerstats.highlights.summary","Summary"),"ps-highlights-category",()=>{_highlightCategoryModal.style.display=DisplayStyle.Flex;_highlightCategoryModal.BringToFront();});
        toolbar.Add(_highlightCategory);_highlightCount=PlayerStatsV3UI.Label("","v3-count");toolbar.Add(_highlightCount);
        _highlightChoicePages=new PlayerStatsV3Pages(card,"ps-highlight-choices",new Vector2(240,48),2){RowGap=0f};_highlightChoicePages.Localization=Localization;
        foreach(var pair in _highlightLabels)
        {
            // The check label is named "check" so RebuildHighlights can find it. The text label is
            // added last so RefreshLanguage can update it through the last Label.
            var key=pair.Key;var row=PlayerStatsV3UI.Button("","ps-highlight-choice-"+key,()=>ToggleHighlight(key));row.AddToClassList("v3-choice");var check=PlayerStatsV3UI.Label("□","");check.name="check";row.Add(check);row.Add(AccountStatIcons.Create(key));row.Add(PlayerStatsV3UI.Label(pair.Value,""));_highlightChoices[key]=row;
        }
        // Reset restores the default eight keys and saves, which also rebuilds the cards and check
        // marks.
        var footer=PlayerStatsV3UI.Element("","v3-footer");card.Add(footer);footer.Add(PlayerStatsV3UI.LocalizedButton(Localization,()=>L("ui.playerstats.highlights.reset","Reset"),"ps-highlights-reset",()=>{_highlights.Clear();_highlights.AddRange(DefaultHighlights);SaveHighlights();}));footer.Add(_highlightChoicePages.Pager);
        _highlightMessage=PlayerStatsV3UI.Label("","v3-message");card.Add(_highlightMessage);
        _highlightCategoryModal=HighlightModal(root,"ps-highlight-categories",()=>L("ui.playerstats.v3.categories","Statistics categories"),out var categoryCard);var groups=PlayerStatsV3UI.Element("","v3-group-choices");categoryCard.Add(groups);
        groups.Add(PlayerStatsV3UI.LocalizedButton(Localization,()=>L("ui.playerstats.highlights.summary","Summary"),"ps-highlight-group-Summary",()=>ShowHighlightGroup(null)));
        foreach(var group in AccountStatCatalog.GroupOrder.Where(g=>g!=AccountStatGroup.PotionInfusion))
        {
            var selected=group;var button=AccountStatIcons.CategoryButton(Localization,()=>L(AccountStatCatalog.GroupLabelKeys[group],AccountStatCatalog.GroupLabelFallbacks[group]),"ps-highlight-group-"+group,()=>ShowHighlightGroup(selected),group);
            groups.Add(button);
        }
        // Loading filters saved keys against _highlightLabels, so it must come after all
        // AddHighlight calls above.
        LoadHighlightPreferences(HIGHLIGHTS_PREFERENCE);ShowHighlightGroup(null);
    }
    void AddHighlight(string key,string label,AccountStatGroup? group){_highlightLabels[key]=label;_highlightGroups[key]=group;}
    /// <summary>
    /// Creates a hidden modal shell on root, with a backdrop and a × button that both hide it.
    /// Returns the shell and hands back the inner card through the out parameter for content.
    /// </summary>
    VisualElement HighlightModal(VisualElement root,string name,Func<string> title,out VisualElement card)
    {
        var shell=PlayerStatsV3UI.Element(name,"ll-modal-shell");shell.style.display=DisplayStyle.None; var backdrop=PlayerStatsV3UI.Element("","ll-modal-backdrop");backdrop.AddManipulator(new Clickable(()=>shell.style.display=DisplayStyle.None));shell.Add(backdrop);
        card=PlayerStatsV3UI.Element("","v3-modal v3-selection-card");PlayerStatsV3UI.Frame(card,"panel");shell.Add(card);var toolbar=PlayerStatsV3UI.Element("","v3-toolbar");toolbar.Add(PlayerStatsV3UI.LocalizedLabel(Localization,title,"v3-title"));toolbar.Add(PlayerStatsV3UI.Button("×",name+"-close",()=>shell.style.display=DisplayStyle.None));card.Add(toolbar);root.Add(shell);return shell;
    }
    /// <summary>
    /// Selects the preference key and rebuilds the selection. A missing key gives the defaults.
    /// Otherwise stored keys are kept in order only when they are known, not repeated and fewer
    /// than eight are held. Example: "Deaths,Foo,Deaths,MobsKilled" becomes Deaths then MobsKilled.
    /// </summary>
    public void LoadHighlightPreferences(string preference)
    {
        _highlightPreference=preference;_highlights.Clear();
        if(!PlayerPrefs.HasKey(preference)){_highlights.AddRange(DefaultHighlights);RebuildHighlights();return;}
        foreach(var key in PlayerPrefs.GetString(preference).Split(',')){if(_highlights.Count<8&&_highlightLabels.ContainsKey(key)&&!_highlights.Contains(key))_highlights.Add(key);}RebuildHighlights();
    }
    /// <summary>
    /// Removes a selected key or adds an unselected one. At eight selected it only shows the limit
    /// message and saves nothing. Unknown keys are ignored.
    /// </summary>
    void ToggleHighlight(string key)
    {
        if(!_highlightLabels.ContainsKey(key))return;if(_highlights.Contains(key))_highlights.Remove(key);else if(_highlights.Count<8)_highlights.Add(key);else{Localization.Bind(_highlightMessage,()=>L("ui.playerstats.highlights.limit","Remove a statistic before you add another."));return;}
        // A successful toggle clears the limit message and unbinds it so a language change does
        // not bring it back.
        Localization.Unbind(_highlightMessage);_highlightMessage.text="";SaveHighlights();
    }
    /// <summary>
    /// Persists immediately and rebuilds, so the cards, count and check marks always match the
    /// stored selection.
    /// </summary>
    void SaveHighlights(){PlayerPrefs.SetString(_highlightPreference,string.Join(",",_highlights));PlayerPrefs.Save();RebuildHighlights();}
    /// <summary>
    /// Recreates one card per selected key in selection order. Value labels start as "—" and are
    /// filled by the RefreshHighlights call at the end. Any card resize re-lays out the highlight
    /// pages because card heights depend on wrapped text.
    /// </summary>
    void RebuildHighlights()
    {
        var cards=new List<VisualElement>();_highlightValues.Clear();
        foreach(var selected in _highlights)
        {
            var key=selected;var card=PlayerStatsV3UI.Element("ps-highlight-"+key,"v3-card v3-highlight");PlayerStatsV3UI.Frame(card,"panel");card.Add(AccountStatIcons.Create(key));var copy=PlayerStatsV3UI.Element("","v3-highlight-copy");card.Add(copy);copy.Add(PlayerStatsV3UI.LocalizedLabel(Localization,()=>HighlightLabel(key),"v3-highlight-label"));var value=PlayerStatsV3UI.Label("—","v3-value");value.name="ps-highlight-value-"+key;copy.Add(value);_highlightValues[key]=value;
            copy.RegisterCallback<GeometryChangedEvent>(_=>_v3HighlightPages.Layout());value.RegisterCallback<GeometryChangedEvent>(_=>_v3HighlightPages.Layout());
            // held is reset on pointer down and set by a long press, so the click that ends a long
            // press does not toggle the card a second time. Keyboard and gamepad submit toggle
            // directly.
            var held=false;Action toggle=()=>{if(!_exactHighlights.Add(selected))_exactHighlights.Remove(selected);RefreshHighlights();}; card.focusable=true;card.RegisterCallback<PointerDownEvent>(_=>held=false);card.AddManipulator(new LLLongPress(_=>{held=true;toggle();}));card.RegisterCallback<ClickEvent>(_=>{if(!held)toggle();});card.RegisterCallback<NavigationSubmitEvent>(e=>{toggle();e.StopPropagation();});
            cards.Add(card);
        }
        // The count reads "n / 8", and the empty hint is shown only when nothing is selected.
        _v3HighlightPages.SetItems(cards);_highlightEmpty.style.display=cards.Count==0?DisplayStyle.Flex:DisplayStyle.None;_highlightCount.text=_highlights.Count+" / 8";
        foreach(var pair in _highlightChoices){var selected=_highlights.Contains(pair.Key);pair.Value.Q<Label>("check").text=selected?"✓":"□";pair.Value.EnableInClassList("v3-selected",selected);}RefreshHighlights();
    }
    /// <summary>
    /// Writes each card's value. HoursPlayed is whole hours, so 125 minutes gives 2. TotalRebirths
    /// comes from the cache itself and still shows without account data. TownsCaptured sums six
    /// totem stats. Any other key is parsed as a StatType name. Without a cache, or without account
    /// data for keys other than TotalRebirths, the card shows "—".
    /// </summary>
    void RefreshHighlights()
    {
        foreach(var pair in _highlightValues){var key=pair.Key;var data=_lastCache?.Account;if(_lastCache==null||(data==null&&key!="TotalRebirths")){pair.Value.text="—";continue;}var value=key=="HoursPlayed"?data.Get(StatType.MinutesPlayed)/60L:key=="TotalRebirths"?_lastCache.TotalRebirths:key=="TownsCaptured"?data.Get(StatType.HarbourTotemsCaptured)+data.Get(StatType.DesertTotemsCaptured)+data.Get(StatType.RynthiaTotemsCaptured)+data.Get(StatType.VolcanoTotemsCaptured)+data.Get(StatType.CemeteryTotemsCaptured)+data.Get(StatType.AbyssTotemsCaptured):data.Get((StatType)Enum.Parse(typeof(StatType),key));pair.Value.text=_exactHighlights.Contains(key)?PlayerStatsFormat.Flat(value):PlayerStatsFormat.Compact(value);}
    }
    void ShowHighlights()
    {
        // The choice grid is laid out on the next tick, once the modal is displayed and has a
        // size.
        _highlightModal.style.display=DisplayStyle.Flex;_highlightModal.BringToFront();_highlightChoicePages.Grid.schedule.Execute(_highlightChoicePages.Layout);
    }
    /// <summary>
    /// Shows only the choices tagged with the given group, where null means the Summary keys. It
    /// relabels the category button to match and closes the category picker.
    /// </summary>
    void ShowHighlightGroup(AccountStatGroup? group)
    {
        PlayerStatsV3UI.Bind(Localization,_highlightCategory,()=>group.HasValue?L(AccountStatCatalog.GroupLabelKeys[group.Value],AccountStatCatalog.GroupLabelFallbacks[group.Value]):L("ui.playerstats.highlights.summary","Summary"));
        _highlightChoicePages.SetItems(_highlightChoices.Where(p=>_highlightGroups[p.Key]==group).Select(p=>p.Value));
        if(_highlightCategoryModal!=null)_highlightCategoryModal.style.display=DisplayStyle.None;
    }
    void HideHighlightModals()
    {
        if(_highlightModal!=null)_highlightModal.style.display=DisplayStyle.None;if(_highlightCategoryModal!=null)_highlightCategoryModal.style.display=DisplayStyle.None;
    }
    /// <summary>
    /// Builds the paged account view inside page. Existing children are hidden rather than removed,
    /// and KPI cards found under page get the card classes and frame. Creates a toolbar with
    /// Highlights and All statistics view switches, the highlights host and pager, the catalog
    /// host, group button and pager, then the modals. Clearing the catalog rows first means a
    /// second build starts from page 0 with fresh rows.
    /// </summary>
    public void BuildV3(VisualElement page,VisualElement root)
    {
        ClearV3CatalogRows();_v3RenderedGroup=null;
        _v3AccountRoot=page;
        var existingRows=page.Query<VisualElement>(classes: "ps-kpi-card").ToList();foreach(var child in page.Children())child.AddToClassList("v3-hidden");
        // The view switches only set _v3CatalogSelected and re-run LayoutV3 with the last desktop
        // flag, which decides which host is visible.
        var toolbar=PlayerStatsV3UI.Element("ps-v3-account-toolbar","v3-toolbar");toolbar.Add(PlayerStatsV3UI.LocalizedButton(Localization,()=>L("ui.playerstats.v3.highlights","Highlights"),"ps-v3-highlights",()=>{_v3CatalogSelected=false;LayoutV3(_v3Desktop);}));toolbar.Add(PlayerStatsV3UI.LocalizedButton(Localization,()=>L("ui.playerstats.v3.all","All statistics"),"ps-v3-all-statistics",()=>{_v3CatalogSelected=true;LayoutV3(_v3Desktop);}));_v3Updated=PlayerStatsV3UI.Label("","v3-muted");toolbar.Add(_v3Updated);page.Add(toolbar);
        _v3HighlightsHost=PlayerStatsV3UI.Element("ps-v3-highlights-host","v3-grow");page.Add(_v3HighlightsHost);
        _v3HighlightPages=new PlayerStatsV3Pages(_v3HighlightsHost,"ps-v3-highlights-grid",new Vector2(165,96),4){ShortRowHeight=52f,FitShortRowsToContent=true,FillShortRows=true};_v3HighlightPages.Localization=Localization;
        foreach(var source in existingRows){source.AddToClassList("v3-card");source.AddToClassList("v3-highlight");PlayerStatsV3UI.Frame(source,"panel");}
        // GrowLimit lets highlight rows grow only on a non-phone desktop, up to the root height
        // minus HighlightsReservedUnits; elsewhere it returns 0.
        _v3HighlightPages.ItemContentHeight=HighlightContentHeight;_v3HighlightPages.ItemContentWidth=HighlightContentWidth;_v3HighlightPages.GrowLimit=()=>_v3Desktop&&!MenuTextStyles.PhoneFloorOn(_v3AccountRoot)?_v3AccountRoot.contentRect.height-HighlightsReservedUnits:0f;
        _v3CatalogHost=PlayerStatsV3UI.Element("ps-v3-account-catalog","v3-grow");page.Add(_v3CatalogHost);
        var catalogTools=PlayerStatsV3UI.Element("","v3-toolbar");_v3CatalogHost.Add(catalogTools);
        // Opening the group modal also sizes its controls, which only has an effect on phones
        // where paged choices exist.
        _v3GroupButton=PlayerStatsV3UI.LocalizedButton(Localization,()=>L(AccountStatCatalog.GroupLabelKeys[_v3Group],AccountStatCatalog.GroupLabelFallbacks[_v3Group]),"ps-v3-account-group",()=>{_v3GroupModal.style.display=DisplayStyle.Flex;_v3GroupModal.BringToFront();LayoutV3Groups();});catalogTools.Add(_v3GroupButton);catalogTools.Add(PlayerStatsV3UI.LocalizedLabel(Localization,()=>L("ui.playerstats.account.all","Account statistics"),"v3-heading"));
        _v3AccountPages=new PlayerStatsV3Pages(_v3CatalogHost,"ps-v3-account-rows",new Vector2(310,48),2){RowGap=0f};
        _v3AccountPages.Localization=Localization;_v3AccountPages.ItemContentHeight=AccountRowContentHeight;
        // BuildHighlights adds its edit button to the toolbar created above and fills
        // _v3HighlightPages, so it must come after both.
        BuildV3Groups(root);BuildHighlights(root);
    }
    /// <summary>
    /// Builds the category modal for the catalog. On phones the choices go into a paged grid;
    /// otherwise they sit in a plain container inside the card. Choosing a category stores it,
    /// closes the modal and refreshes the catalog.
    /// </summary>
    void BuildV3Groups(VisualElement root)
    {
        _v3GroupModal=PlayerStatsV3UI.Element("ps-v3-account-groups","ll-modal-shell");_v3GroupModal.style.display=DisplayStyle.None;var backdrop=PlayerStatsV3UI.Element("","ll-modal-backdrop");_v3GroupModal.Add(backdrop);backdrop.AddManipulator(new Clickable(()=>_v3GroupModal.style.display=DisplayStyle.None));var card=PlayerStatsV3UI.Element("",UiScale.Phone?"v3-modal v3-account-group-card":"v3-modal");PlayerStatsV3UI.Frame(card,"panel");_v3GroupModal.Add(card);
        var groupToolbar=PlayerStatsV3UI.Element("","v3-toolbar");groupToolbar.Add(PlayerStatsV3UI.LocalizedLabel(Localization,()=>L("ui.playerstats.v3.categories","Statistics categories"),"v3-title"));groupToolbar.Add(PlayerStatsV3UI.Button("×","ps-v3-groups-close",()=>_v3GroupModal.style.display=DisplayStyle.None));card.Add(groupToolbar);var groups=PlayerStatsV3UI.Element("","v3-group-choices");if(UiScale.Phone){_v3GroupPages=new PlayerStatsV3Pages(card,"ps-v3-account-group-choices",new Vector2(310,48),2){Localization=Localization};}else card.Add(groups);
        foreach(var group in AccountStatCatalog.GroupOrder.Where(g=>g!=AccountStatGroup.PotionInfusion))
        {
            var selected=group;var button=AccountStatIcons.CategoryButton(Localization,()=>L(AccountStatCatalog.GroupLabelKeys[group],AccountStatCatalog.GroupLabelFallbacks[group]),"ps-v3-account-group-"+group,()=>{_v3Group=selected;_v3GroupModal.style.display=DisplayStyle.None;RefreshV3Account();},group);
            groups.Add(button);
        }
        // On phones the container is never added to the card; its buttons are handed to the pager.
        if(_v3GroupPages!=null)_v3GroupPages.SetItems(groups.Children().ToList());
        card.RegisterCallback<GeometryChangedEvent>(_=>LayoutV3Groups());
        root.Add(_v3GroupModal);
    }
    /// <summary>
    /// Sizes the phone category modal's toolbar, pager and buttons as squares. It divides 48 by the
    /// physical pixels per point, from the panel scale and any world scaling of the host, and never
    /// goes below 48 points. Example: 0.5 pixels per point gives 96; 2 gives 24, which is raised to
    /// 48.
    /// </summary>
    void LayoutV3Groups()
    {
        if(_v3GroupPages==null||_v3GroupModal.panel==null)return;
        var host=_v3GroupPages.Grid.parent;var scale=host.layout.height>0f?host.worldBound.height/host.layout.height:1f;var pixels=Mathf.Max(.01f,_v3GroupModal.panel.scaledPixelsPerPoint*scale);var size=Mathf.Max(48f,Mathf.Ceil(48f/pixels));
        var toolbar=host.Q(classes:"v3-toolbar");toolbar.style.height=toolbar.style.minHeight=size;_v3GroupPages.Pager.style.height=_v3GroupPages.Pager.style.minHeight=size;foreach(var button in toolbar.Query<Button>().ToList().Concat(_v3GroupPages.Pager.Query<Button>().ToList())){button.style.height=button.style.minHeight=size;button.style.width=size;}_v3GroupPages.ContentRowHeight=size;_v3GroupPages.Layout();
    }
    /// <summary>
    /// Applies the current form factor. A non-phone desktop shows highlights and catalog together;
    /// otherwise one of them is shown according to _v3CatalogSelected. Phone tabs and the edit
    /// button follow that choice. On PC, row heights scale with floor units only when the phone
    /// floor is on. Example: 30 units gives highlight rows of max(88, 120) = 120 and catalog rows
    /// of max(32, 90) = 90. All pagers are then laid out again.
    /// </summary>
    public void LayoutV3(bool desktop)
    {
        if(_v3AccountRoot==null)return;
        _v3Desktop=desktop;var phone=MenuTextStyles.PhoneFloorOn(_v3AccountRoot);var shortDesktop=desktop&&!phone;var toolbar=_v3AccountRoot.Q("ps-v3-account-toolbar");toolbar.EnableInClassList("v3-account-desktop-toolbar",shortDesktop);_v3HighlightsHost.style.display=shortDesktop||!_v3CatalogSelected?DisplayStyle.Flex:DisplayStyle.None;_v3CatalogHost.style.display=shortDesktop||_v3CatalogSelected?DisplayStyle.Flex:DisplayStyle.None;_v3HighlightsHost.EnableInClassList("v3-highlights-band",shortDesktop);
        // StyleKeyword.Null removes the inline display so the stylesheet decides again on desktop.
        if(phone){toolbar.Q<Button>("ps-v3-highlights").EnableInClassList("ll-tab-selected",!_v3CatalogSelected);toolbar.Q<Button>("ps-v3-all-statistics").EnableInClassList("ll-tab-selected",_v3CatalogSelected);toolbar.Q<Button>("ps-highlights-edit").style.display=_v3CatalogSelected?DisplayStyle.None:DisplayStyle.Flex;}else if(desktop){toolbar.Q<Button>("ps-highlights-edit").style.display=StyleKeyword.Null;}
        if(!PlayerStatsV3UI.IsPc(_v3AccountRoot))LayoutV3PhoneToolbar();
        if(PlayerStatsV3UI.IsPc(_v3AccountRoot)){_v3HighlightPages.MaximumColumns=phone?3:4;var pcUnit=phone?MenuTextStyles.FloorUnits(_v3AccountRoot.panel?.scaledPixelsPerPoint??0f):0;_v3HighlightPages.PcRowHeight=Mathf.Max(88,4*pcUnit);_highlightChoicePages.PcRowHeight=60;_highlightChoicePages.RowGap=8f;_v3AccountPages.PcRowHeight=Mathf.Max(32,3*pcUnit);}
        _v3CatalogHost.EnableInClassList("v3-phone-category-selector",UiScale.Phone);
        LayoutPcCategories();_v3HighlightPages.Layout();_v3AccountPages.Layout();LayoutV3Groups();
    }
    /// <summary>
    /// The first call moves the group button into the account toolbar at index 2, after the two
    /// view switches. It also hides the catalog's own toolbar and moves the catalog pager into the
    /// account toolbar. The parent check keeps the move to one time. Every call then shows the
    /// group button and pager only in catalog view.
    /// </summary>
    void LayoutV3PhoneToolbar()
    {
        var toolbar=_v3AccountRoot.Q("ps-v3-account-toolbar");
        if(_v3GroupButton.parent!=toolbar){_v3GroupButton.parent.style.display=DisplayStyle.None;toolbar.Insert(2,_v3GroupButton);_v3Updated.AddToClassList("v3-account-updated");toolbar.Add(_v3AccountPages.Pager);}
        _v3AccountRoot.Q<Button>("ps-v3-highlights").EnableInClassList("v3-selected",!_v3CatalogSelected);_v3AccountRoot.Q<Button>("ps-v3-all-statistics").EnableInClassList("v3-selected",_v3CatalogSelected);_v3GroupButton.style.display=_v3CatalogSelected?DisplayStyle.Flex:DisplayStyle.None;_v3AccountPages.Pager.style.display=_v3CatalogSelected?new StyleEnum<DisplayStyle>(StyleKeyword.Null):DisplayStyle.None;
        var edit=toolbar.Q<Button>("ps-highlights-edit");if(edit!=null)edit.style.display=_v3CatalogSelected?DisplayStyle.None:DisplayStyle.Flex;
    }
    /// <summary>
    /// Pushes cached data into the paged view. It copies the updated text, refreshes highlight
    /// values and labels the selected group. Catalog rows are rebuilt only when the group, the
    /// localization or the entries changed. A value label is written only when its value or known
    /// state changed. Without account data every row shows "—".
    /// </summary>
    void RefreshV3Account()
    {
        if(_v3AccountRoot==null)return;
        _v3Updated.text=_updatedLabel.text;RefreshHighlights();
        _v3GroupButton.text=L(AccountStatCatalog.GroupLabelKeys[_v3Group],AccountStatCatalog.GroupLabelFallbacks[_v3Group]);
        foreach(var pair in _pcCategories)pair.Value.EnableInClassList("v3-selected",pair.Key==_v3Group);
        var entries=AccountStatCatalog.Groups[_v3Group];
        if(!V3CatalogRowsMatch(entries))RebuildV3CatalogRows(entries);
        var data=_lastCache?.Account;
        foreach(var cell in _v3CatalogRows)
        {
            var known=data!=null;var value=data?.Get(cell.Entry.Stat)??0L;
            if(!cell.Valid||cell.Known!=known||cell.LastValue!=value){cell.Value.text=known?PlayerStatsFormat.Flat(value):"—";cell.LastValue=value;cell.Known=known;cell.Valid=true;}
        }
    }
    /// <summary>
    /// True only when the rendered rows belong to the same group and localization and match the
    /// entries one by one in stat, label key and fallback.
    /// </summary>
    bool V3CatalogRowsMatch(AccountStatRow[] entries)
    {
        if(_v3RenderedGroup!=_v3Group||_v3RowsLocalization!=Localization||_v3CatalogRows.Count!=entries.Length)return false;
        for(var i=0;i<entries.Length;i++){var rendered=_v3CatalogRows[i].Entry;if(rendered.Stat!=entries[i].Stat||rendered.LabelKey!=entries[i].LabelKey||rendered.LabelFallback!=entries[i].LabelFallback)return false;}
        return true;
    }
    /// <summary>
    /// Recreates the catalog rows for entries. The current page is kept when the group is
    /// unchanged, for example after a language change; a new group starts on page 0. Label resizes
    /// re-run the pager layout because rows wrap.
    /// </summary>
    void RebuildV3CatalogRows(AccountStatRow[] entries)
    {
        var preservedPage=_v3RenderedGroup==_v3Group?_v3AccountPages.CurrentPage:0;
        ClearV3CatalogRows();_v3RowsLocalization=Localization;var rows=new List<VisualElement>();
        foreach(var entry in entries)
        {
            var row=PlayerStatsV3UI.Element("ps-account-stat-"+entry.Stat,"v3-account-row");row.Add(AccountStatIcons.Create(entry.Stat.ToString()));row.Add(PlayerStatsV3UI.LocalizedLabel(Localization,()=>L(entry.LabelKey,entry.LabelFallback),"v3-account-label"));
            var value=PlayerStatsV3UI.Label("—","v3-value");row.Add(value);rows.Add(row);row.ElementAt(1).RegisterCallback<GeometryChangedEvent>(_=>_v3AccountPages.Layout());
            _v3CatalogRows.Add(new CatalogRowState{Entry=entry,Row=row,Value=value});
        }
        _v3AccountPages.SetItems(rows);_v3AccountPages.CurrentPage=preservedPage;_v3RenderedGroup=_v3Group;
    }
    /// <summary>
    /// Unbinds through the localization instance the rows were built with, which may differ from
    /// the current one.
    /// </summary>
    void ClearV3CatalogRows()
    {
        foreach(var cell in _v3CatalogRows)_v3RowsLocalization?.Unbind(cell.Row);
        _v3CatalogRows.Clear();_v3RowsLocalization=null;
    }
    /// <summary>
    /// Height of the tallest label in a catalog row, wrapped at that label's width, plus the row's
    /// top and bottom borders.
    /// </summary>
    static float AccountRowContentHeight(VisualElement row){var height=0f;foreach(var child in row.Children())if(child is Label label)height=Mathf.Max(height,PlayerStatsV3UI.TextHeight(label,label.contentRect.width));return height+row.resolvedStyle.borderTopWidth+row.resolvedStyle.borderBottomWidth;}
    /// <summary>
    /// Needed height of a highlight card: each label in the copy area wrapped at its width, with
    /// margins, plus the card's vertical padding and borders, rounded up. Returns 0 before the copy
    /// area has a width.
    /// </summary>
    static float HighlightContentHeight(VisualElement card)
    {
        var copy=card.Q(classes:"v3-highlight-copy");if(copy==null||copy.contentRect.width<=0)return 0f;var required=0f;foreach(var child in copy.Children())if(child is Label label)required+=PlayerStatsV3UI.TextHeight(label,copy.contentRect.width)+label.resolvedStyle.marginTop+label.resolvedStyle.marginBottom;
        var style=card.resolvedStyle;return Mathf.Ceil(required+style.paddingTop+style.paddingBottom+style.borderTopWidth+style.borderBottomWidth);
    }
    /// <summary>
    /// Needed width for the value to fit on one line: the card's width outside the copy area plus
    /// the unwrapped value width, rounded up, plus one. Example: card 165, copy 100, value 80 gives
    /// 146. Returns 0 before layout.
    /// </summary>
    static float HighlightContentWidth(VisualElement card)
    {
        var copy=card.Q(classes:"v3-highlight-copy");var value=copy?.Q<Label>(classes:"v3-value");if(value==null||card.layout.width<=0f||copy.contentRect.width<=0f)return 0f;var measured=value.MeasureTextSize(value.text,0f,VisualElement.MeasureMode.Undefined,0f,VisualElement.MeasureMode.Undefined).x;return Mathf.Ceil(card.layout.width-copy.contentRect.width+measured)+1f;
    }
    /// <summary>
    /// Closes the edit modal, its category picker and the catalog group modal.
    /// </summary>
    public void HideV3Groups(){HideHighlightModals();if(_v3GroupModal!=null)_v3GroupModal.style.display=DisplayStyle.None;}
    /// <summary>
    /// Returns a new array on each read, holding whichever pagers exist at that moment.
    /// </summary>
    public PlayerStatsV3Pages[] LocalizationPages=>new[]{_v3HighlightPages,_v3AccountPages,_highlightChoicePages};
    /// <summary>
    /// The keys are copied first because the loop writes back into the dictionary. Each label is
    /// recomputed, the choice button text is updated and the cards are rebuilt.
    /// </summary>
    public void RefreshLanguage(){if(_v3AccountRoot==null)return;foreach(var key in new List<string>(_highlightLabels.Keys)){var label=HighlightLabel(key);_highlightLabels[key]=label;_highlightChoices[key].Query<Label>().ToList().Last().text=label;}RebuildHighlights();}
    /// <summary>
    /// Resolves the computed keys first, then searches every catalog group, including
    /// PotionInfusion. An unmatched key is returned unchanged.
    /// </summary>
    string HighlightLabel(string key){if(key=="HoursPlayed")return L("ui.playerstats.account.kpi.hours","Hours played");if(key=="TotalRebirths")return L("ui.playerstats.account.kpi.rebirths","Rebirths");if(key=="TownsCaptured")return L("ui.playerstats.account.kpi.towns","Towns captured");foreach(var entries in AccountStatCatalog.Groups.Values)foreach(var entry in entries)if(entry.Stat.ToString()==key)return L(entry.LabelKey,entry.LabelFallback);return key;}

    /// <summary>
    /// Used for every label binding. Assigning a different instance causes RefreshV3Account to
    /// rebuild the catalog rows.
    /// </summary>
    public LocalizedVisualTree Localization { get; set; }

    /// <summary>
    /// Binds the legacy view to elements named in the tree under root. Labels that are missing are
    /// skipped, but the list and the account labels are used without checks by later calls.
    /// </summary>
    public void Bind(VisualElement root)
    {
        BindKpiLabels(root);
        SetText(root.Q<Label>("ps-kpi-hours-label"), "ui.playerstats.account.kpi.hours", "Hours played");
        SetText(root.Q<Label>("ps-kpi-monsters-label"), "ui.playerstats.account.kpi.monsters", "Monsters killed");
        SetText(root.Q<Label>("ps-kpi-bosses-label"), "ui.playerstats.account.kpi.bosses", "Bosses killed");
        SetText(root.Q<Label>("ps-kpi-deaths-label"), "ui.playerstats.account.kpi.deaths", "Deaths");
        SetText(root.Q<Label>("ps-kpi-gold-label"), "ui.playerstats.account.kpi.gold", "Gold earned");
        SetText(root.Q<Label>("ps-kpi-rebirths-label"), "ui.playerstats.account.kpi.rebirths", "Rebirths");
        SetText(root.Q<Label>("ps-kpi-pvp-label"), "ui.playerstats.account.stat.totalpvpkills", "Total PvP kills");
        SetText(root.Q<Label>("ps-kpi-towns-label"), "ui.playerstats.account.kpi.towns", "Towns captured");
        _goldIcon = root.Q<VisualElement>("ps-kpi-gold-icon");
        WireKpiLongPress(root);
        _newHint = root.Q<Label>("ps-account-new-hint");
        SetText(_newHint, "ui.playerstats.account.new", "New adventurer");
        _updatedLabel = root.Q<Label>("ps-account-updated");
        _list = root.Q<ListView>("ps-account-list");
        _list.makeItem = MakeRow;
        _list.bindItem = BindRow;
        // Every group starts collapsed so the account tab opens on a quiet list
        // of group headers instead of one long scroll; refreshes preserve it.
        _list.itemsSource = _flatRows;
    }

    /// <summary>
    /// A null cache is ignored, so the last data stays on screen. The new-adventurer hint shows
    /// when there is no account data or it has no stats. Both views are refreshed from the same
    /// cache.
    /// </summary>
    public void Refresh(PlayerStatsCache cache)
    {
        if (cache == null)
        {
            return;
        }
        _lastCache = cache;
        RefreshKpi(cache);
        var empty = cache.Account == null || cache.Account.Stats == null || cache.Account.Stats.Count == 0;
        _newHint.style.display = empty ? DisplayStyle.Flex : DisplayStyle.None;
        RebuildFlatRows(cache);
        _list.RefreshItems();
        RefreshUpdatedLabel();
        RefreshV3Account();
    }

    /// <summary>
    /// Keeps the "Updated {ago}" text current while the panel is open: the time
    /// ago is computed when the text is set, so it only moves on another
    /// <see cref="Refresh"/> or this tick. Cheap and safe to call every frame.
    /// </summary>
    public void RefreshUpdatedLabel()
    {
        if (_lastCache == null || _updatedLabel == null)
        {
            return;
        }
        // The ago text is formatted first and then substituted into the localized "Updated {0}"
        // pattern.
        var text = L(
            "ui.playerstats.account.updated",
            "Updated {0}",
            FormatAgo(_lastCache.AccountUpdatedUtc));
        // Skipping identical text avoids rewriting the labels every frame when called from an
        // update loop.
        if (_updatedLabel.text == text)
        {
            return;
        }
        _updatedLabel.text = text;
        if (_v3Updated != null)_v3Updated.text=text;
    }

    /// <summary>
    /// Clears the cached KPI state so labels bound anew are always written on the next refresh.
    /// </summary>
    void BindKpiLabels(VisualElement root)
    {
        Array.Clear(_kpiValues, 0, _kpiValues.Length);
        _hoursValue = root.Q<Label>("ps-kpi-hours-value");
        _monstersValue = root.Q<Label>("ps-kpi-monsters-value");
        _bossesValue = root.Q<Label>("ps-kpi-bosses-value");
        _deathsValue = root.Q<Label>("ps-kpi-deaths-value");
        _goldValue = root.Q<Label>("ps-kpi-gold-value");
        _rebirthsValue = root.Q<Label>("ps-kpi-rebirths-value");
        _pvpValue = root.Q<Label>("ps-kpi-pvp-value");
        _townsValue = root.Q<Label>("ps-kpi-towns-value");
    }

    /// <summary>
    /// Makes the parent cell of each value label toggle between compact and exact figures. index is
    /// copied per loop step so each handler flips its own cell; cells with no label or parent are
    /// skipped.
    /// </summary>
    void WireKpiLongPress(VisualElement root)
    {
        var cells = new[] { _hoursValue, _monstersValue, _bossesValue, _deathsValue,
            _goldValue, _rebirthsValue, _pvpValue, _townsValue };
        for (var i = 0; i < cells.Length; i++)
        {
            var index = i;
            var cell = cells[i]?.parent;
            if (cell == null)
            {
                continue;
            }
            // Mouse, touch and stylus all route through LLLongPress (hold), and
            // the ClickEvent covers keyboard/gamepad activation.
            var held = false;
            cell.focusable = true;
            // A new press clears held, so the click that ends a long press is ignored while a
            // plain click still toggles.
            cell.RegisterCallback<PointerDownEvent>(_ => held = false);
            Action toggle = () =>
            {
                _kpiExpanded[index] = !_kpiExpanded[index];
                RefreshKpi(_lastCache);
            };
            cell.AddManipulator(new LLLongPress(_ =>
            {
                held = true;
                toggle();
            }));
            cell.RegisterCallback<ClickEvent>(_ =>
            {
                if (!held)
                {
                    toggle();
                }
            });
            cell.RegisterCallback<NavigationSubmitEvent>(evt =>
            {
                toggle();
                evt.StopPropagation();
            });
        }
    }

    /// <summary>
    /// Missing account data counts as 0 for each KPI, unlike the highlight cards, which show "—".
    /// Hours are whole hours from minutes by integer division, and towns sum the six totem stats.
    /// </summary>
    void RefreshKpi(PlayerStatsCache cache)
    {
        if (cache == null)
        {
            return;
        }
        var data = cache.Account;
        var minutesPlayed = data?.Get(StatType.MinutesPlayed) ?? 0L;
        SetKpi(_hoursValue, 0, minutesPlayed / 60L);
        SetKpi(_monstersValue, 1, data?.Get(StatType.MobsKilled) ?? 0L);
        SetKpi(_bossesValue, 2, data?.Get(StatType.BossesKilled) ?? 0L);
        SetKpi(_deathsValue, 3, data?.Get(StatType.Deaths) ?? 0L);
        SetKpi(_goldValue, 4, data?.Get(StatType.GoldEarned) ?? 0L);
        SetKpi(_rebirthsValue, 5, cache.TotalRebirths);
        SetKpi(_pvpValue, 6, data?.Get(StatType.TotalPvpKills) ?? 0L);
        SetKpi(_townsValue, 7, (data?.Get(StatType.HarbourTotemsCaptured) ?? 0L)
            + (data?.Get(StatType.DesertTotemsCaptured) ?? 0L)
            + (data?.Get(StatType.RynthiaTotemsCaptured) ?? 0L)
            + (data?.Get(StatType.VolcanoTotemsCaptured) ?? 0L)
            + (data?.Get(StatType.CemeteryTotemsCaptured) ?? 0L)
            + (data?.Get(StatType.AbyssTotemsCaptured) ?? 0L));
        ApplyGoldIcon();
    }

    /// <summary>
    /// Writes compact or exact text for one KPI. It skips the write when the label, value and mode
    /// equal the last write for that index.
    /// </summary>
    void SetKpi(Label label, int index, long value)
    {
        if (label == null)
        {
            return;
        }
        var expanded = _kpiExpanded[index];
        var state = _kpiValues[index];
        // Refresh runs on panel open and periodic cache refresh; rewriting identical
        // text rebuilds the text system while refreshing Account/Overview is in flight.
        if (state.Valid && state.Label == label && state.Value == value && state.Expanded == expanded)
        {
            return;
        }
        label.text = expanded ? PlayerStatsFormat.Flat(value) : PlayerStatsFormat.Compact(value);
        _kpiValues[index] = new KpiValueState { Label = label, Value = value, Expanded = expanded, Valid = true };
    }

    /// <summary>
    /// Looks up the gold sprite from the resource database singleton each refresh and passes null
    /// when the database is not present.
    /// </summary>
    void ApplyGoldIcon()
    {
        if (_goldIcon == null)
        {
            return;
        }
        var sprite = list_of_resourcesDB.instance != null
            ? list_of_resourcesDB.instance.getSpriteFromAllAtlas("quest_gold_reward_icon")
            : null;
        AtlasIcon.Set(_goldIcon, sprite, true);
    }

    /// <summary>
    /// Builds the list model: one header per group except PotionInfusion, and stat rows only under
    /// expanded groups. Each stat value is formatted flat, with 0 when there is no data.
    /// </summary>
    void RebuildFlatRows(PlayerStatsCache cache)
    {
        _flatRows.Clear();
        var data = cache.Account;
        foreach (var group in AccountStatCatalog.GroupOrder)
        {
            // Potion/infusion statistics are class scoped; see AccountStatCatalog.
            if (group == AccountStatGroup.PotionInfusion)
            {
                continue;
            }
            _flatRows.Add(new HeaderRow { Group = group });
            if (!_expandedGroups.Contains(group))
            {
                continue;
            }
            foreach (var entry in AccountStatCatalog.Groups[group])
            {
                var value = data?.Get(entry.Stat) ?? 0L;
                _flatRows.Add(new StatRow
                {
                    Label = L(entry.LabelKey, entry.LabelFallback),
                    Value = PlayerStatsFormat.Flat(value),
                });
            }
        }
    }

    /// <summary>
    /// Every slot holds both a header shell and a stat shell. BindRow shows one and hides the
    /// other, so the ListView can reuse any slot for either row kind.
    /// </summary>
    VisualElement MakeRow()
    {
        var row = new VisualElement();
        // Header shell
        var header = new VisualElement();
        header.AddToClassList("ps-account-group-header");
        var chevron = new Label();
        chevron.AddToClassList("ps-account-group-header__chevron");
        var headerLabel = new Label();
        headerLabel.AddToClassList("ps-account-group-header__label");
        header.Add(chevron);
        header.Add(headerLabel);
        // Stat shell (label left, value right)
        var stat = new VisualElement();
        stat.AddToClassList("ll-grid__row");
        stat.AddToClassList("ps-account-row");
        var statLabel = new Label();
        statLabel.AddToClassList("ll-grid__cell");
        statLabel.AddToClassList("ll-grid__cell--strong");
        var statValue = new Label();
        statValue.AddToClassList("ll-grid__cell");
        statValue.AddToClassList("ll-grid__cell--right");
        statValue.AddToClassList("ps-account-row__value");
        stat.Add(statLabel);
        stat.Add(statValue);
        row.Add(header);
        row.Add(stat);
        return row;
    }

    /// <summary>
    /// Binds a slot to row index; out-of-range indexes leave the slot unchanged.
    /// </summary>
    void BindRow(VisualElement element, int index)
    {
        if (index < 0 || index >= _flatRows.Count)
        {
            return;
        }
        var header = element[0];
        var stat = element[1];
        var model = _flatRows[index];
        if (model is HeaderRow hr)
        {
            header.style.display = DisplayStyle.Flex;
            stat.style.display = DisplayStyle.None;
            var expanded = _expandedGroups.Contains(hr.Group);
            var chevron = (Label)header[0];
            var headerLabel = (Label)header[1];
            chevron.text = expanded ? "▾" : "▸";
            headerLabel.text = L(AccountStatCatalog.GroupLabelKeys[hr.Group], AccountStatCatalog.GroupLabelFallbacks[hr.Group]);
            headerLabel.EnableInClassList("ps-account-group-header__label--expanded", expanded);
            // Header click toggles the group. Use header.userData to know which group this slot is.
            header.userData = hr.Group;
            // Slots are recycled, so the handler is removed before being added to avoid stacking
            // several toggles on one header.
            header.UnregisterCallback<ClickEvent>(OnGroupHeaderClicked);
            header.RegisterCallback<ClickEvent>(OnGroupHeaderClicked);
        }
        else if (model is StatRow sr)
        {
            header.style.display = DisplayStyle.None;
            stat.style.display = DisplayStyle.Flex;
            ((Label)stat[0]).text = sr.Label;
            ((Label)stat[1]).text = sr.Value;
        }
    }

    /// <summary>
    /// Flips the group whose id was stored in the header's userData, then rebuilds the rows.
    /// Headers only exist after Refresh received a non-null cache, so _lastCache is set here.
    /// </summary>
    void OnGroupHeaderClicked(ClickEvent evt)
    {
        if ((evt.currentTarget as VisualElement)?.userData is AccountStatGroup group)
        {
            if (!_expandedGroups.Remove(group))
            {
                _expandedGroups.Add(group);
            }
            RebuildFlatRows(_lastCache);
            _list.RefreshItems();
        }
    }

    /// <summary>
    /// Relative age of the last account update. The default DateTime reads "never"; under one
    /// minute reads "just now", which includes a timestamp in the future. Under an hour shows whole
    /// minutes; otherwise whole hours with no upper unit. Example: 150 minutes gives "2h ago".
    /// </summary>
    static string FormatAgo(DateTime updatedUtc)
    {
        if (updatedUtc == default)
        {
            return ArmoryLocalizationHelper.LocalizeWithFallback("ui.playerstats.account.updated.never", "never");
        }
        var difference = DateTime.UtcNow - updatedUtc;
        if (difference.TotalMinutes < 1)
        {
            return ArmoryLocalizationHelper.LocalizeWithFallback("ui.playerstats.account.updated.now", "just now");
        }
        if (difference.TotalHours < 1)
        {
            return string.Format(
                ArmoryLocalizationHelper.LocalizeWithFallback("ui.playerstats.account.updated.min", "{0} min ago"),
                (int)difference.TotalMinutes);
        }
        return string.Format(
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.playerstats.account.updated.hour", "{0}h ago"),
            (int)difference.TotalHours);
    }

    /// <summary>
    /// Binds the label to a text function so it can be re-evaluated with the current language; null
    /// labels are skipped.
    /// </summary>
    void SetText(Label label, string key, string fallback)
    {
        if (label != null)
        {
            PlayerStatsV3UI.Bind(Localization,label,()=>L(key,fallback));
        }
    }

    /// <summary>
    /// Without args the localized text is returned unchanged, so braces in it are left alone. With
    /// args it is formatted using the invariant culture.
    /// </summary>
    static string L(string key, string fallback, params object[] args)
    {
        var text = ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
        return args == null || args.Length == 0
            ? text
            : string.Format(CultureInfo.InvariantCulture, text, args);
    }
}
