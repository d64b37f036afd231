/*
 * Builds the bestiary window from a UXML tree and keeps three paged columns in step with a
 * BestiaryClientModel: a rail of places, a grid of the monsters in the chosen place, and a detail
 * page. Every navigation entry point (SelectPlace, SelectMonster, ShowMaterial, ShowItem, search
 * hits, the Back button and the rows built on pages) only sets a few selection fields and then
 * calls Refresh. Refresh picks the browse or the search layout and then builds one page, chosen in
 * this order: crafted result, item, material, monster. Monster art is taken from MonsterArtLoader
 * with Request and handed back with Release, both by Refresh and by each picture as it attaches
 * and detaches. All text goes through LocalizedVisualTree bindings, so a subtree is unbound before
 * it is cleared, and Dispose unhooks the model and the input hold and releases all held art.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>The bestiary window (BestiaryPanel.uxml): places on the left, the
/// monsters living there in the middle and the selected page on the right,
/// with a search over monsters, places, items and materials.</summary>
public sealed class BestiaryWindowView : IDisposable
{
    /// <summary>
    /// Resource name handed to Resources.Load in the constructor. The constructor throws if no
    /// VisualTreeAsset is found under this name.
    /// </summary>
    public const string ASSET = "BestiaryPanel";

    /// <summary>
    /// Shared key for every unknown name: unrevealed monsters, hidden drops and hidden rarity
    /// words. Each lookup pairs it with the fallback "???".
    /// </summary>
    public const string HIDDEN_NAME_KEY = "ui.bestiary.hidden.name";
    /// <summary>
    /// Item drops are packed into row containers of at most this many children. When a row is full,
    /// BuildItemDrops starts a new container under the same rarity title.
    /// </summary>
    private const int ITEMS_PER_ROW = 2;
    /// <summary>
    /// Every new item row gets this class. BuildItemDrops removes it from the last row of each
    /// rarity group, so only rows followed by another row of the same rarity keep it.
    /// </summary>
    private const string TIGHT_ROW_CLASS = "bst-drops--tight";
    /// <summary>
    /// Width, height and minimum size of every icon tile built by Slot. These tiles are not
    /// pickable, so ApplyTouch never raises them to the touch floor.
    /// </summary>
    private const float SLOT_SIZE = 44f;

    /// <summary>
    /// Owns every text binding in the window. Text and Bind register closures that are evaluated
    /// again on each Refresh, and Clear unbinds a subtree before emptying it.
    /// </summary>
    private readonly LocalizedVisualTree localization;
    private readonly BestiaryClientModel model;
    /// <summary>
    /// Invoked each time the Stats card text is evaluated, so the "hits you for" line uses the tier
    /// current at that evaluation and not the tier at construction.
    /// </summary>
    private readonly Func<int> tier;
    private readonly VisualElement root;
    private readonly VisualElement header;
    private readonly VisualElement rail;
    private readonly VisualElement places;
    private readonly VisualElement grid;
    private readonly VisualElement page;
    private readonly VisualElement middle;
    /// <summary>
    /// Each PagedFlow wraps one column. Content is the element the rows are added to, and Rebuilt
    /// is called after every rebuild of that content.
    /// </summary>
    private readonly PagedFlow placesFlow;
    private readonly PagedFlow gridFlow;
    private readonly PagedFlow pageFlow;
    private readonly Label placeTitle;
    private readonly Label matches;
    private readonly Label bookTotal;
    private readonly Button close;
    /// <summary>
    /// The scenes listed in the rail while browsing, rebuilt by BuildBrowse. MonsterSource reads it
    /// to choose a place. During a search it keeps the last browse list.
    /// </summary>
    private readonly List<string> placeScenes = new List<string>();
    private readonly Button searchClear;
    private readonly Button searchToggle;
    private readonly TextField search;

    // The room a touch target has to fill, re-dealt when the page is resized
    // (SetViewport).
    private float touch = 52f;
    /// <summary>
    /// Whether the header shows the search field. It is separate from the query: the field can be
    /// open with nothing typed. SetQuery forces it open when a query is present, and only
    /// ToggleSearch closes it.
    /// </summary>
    private bool searchOpen;

    /// <summary>
    /// Results of the last BestiarySearch.Run. ResultRow closures capture indexes into this list,
    /// so it is only replaced inside BuildSearch, which rebuilds those rows in the same pass.
    /// </summary>
    private List<BestiarySearch.Hit> hits = new List<BestiarySearch.Hit>();
    private string query = string.Empty;
    /// <summary>
    /// -1 means no hit is chosen yet. SetQuery resets it, so every new query falls back to
    /// DefaultHit.
    /// </summary>
    private int hitIndex = -1;
    /// <summary>
    /// False during a search with no hits or whose chosen hit is a place; Refresh then leaves the
    /// page empty. BuildBrowse sets it back to true.
    /// </summary>
    private bool pageShown = true;
    /// <summary>
    /// Key of the subject last built on the page, such as "monster " followed by its id. Refresh
    /// compares it to decide whether the page flow is rebuilt as a new subject.
    /// </summary>
    private string pageSubject;
    /// <summary>
    /// True from focus-in until ReleaseSearch runs. Both focus-out and detach call ReleaseSearch,
    /// and this flag makes sure ReleaseInput follows each HoldInput only once.
    /// </summary>
    private bool searchFocused;

    /// <summary>
    /// Scene of the browsed place. It is null when no scene has any monster.
    /// </summary>
    private string place;
    /// <summary>
    /// Mob id of the selected monster; 0 means none. BuildBrowse replaces it with the place's first
    /// monster when it does not live in the current place.
    /// </summary>
    private int monster;
    /// <summary>
    /// With shownMaterial, marks the material page. Refresh only uses it when no crafted result and
    /// no item page take precedence.
    /// </summary>
    private bool materialShown;
    private material.material_translation shownMaterial;
    /// <summary>
    /// Item id of the item page; 0 means no item page.
    /// </summary>
    private int shownItem;
    /// <summary>
    /// Set only by ShowUseResult. Every other navigation clears it, and while it is set it wins
    /// over every other page.
    /// </summary>
    private BestiaryUses.Use? craftedResult;
    /// <summary>
    /// Mob ids whose art the last Refresh requested and still holds. Refresh replaces it with the
    /// new pass's set after releasing the ids that dropped out.
    /// </summary>
    private HashSet<int> heldArt = new HashSet<int>();

    // The inventory's item inspector, laid over the page when a crafted item
    // result is opened.
    private ItemDetailsPanel itemDetails;

    /// <summary>
    /// Raised by the close button. The view does not hide or dispose itself on close.
    /// </summary>
    public Action CloseRequested;

    public VisualElement Root { get { return root; } }
    public string Place { get { return place; } }
    public int Monster { get { return monster; } }
    public bool MaterialPageOpen { get { return materialShown; } }
    /// <summary>
    /// Reflects shownItem only. A crafted-result page for an item still leaves shownItem at 0.
    /// </summary>
    public bool ItemPageOpen { get { return shownItem != 0; } }
    /// <summary>
    /// A query that folds to nothing does not count as a search, even if the field holds text.
    /// Every browse-or-search decision goes through this property.
    /// </summary>
    private bool Searching { get { return BestiarySearch.Fold(query).Length > 0; } }

    /// <summary>
    /// Set first in Dispose. After that, Refresh returns at once, whatever event reaches it.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// All lookups in this view go through QuestsPanelView.L with the given key and fallback text.
    /// </summary>
    private static string L(string key, string fallback = "")
    {
        return QuestsPanelView.L(key, fallback);
    }

    // A button carrying the base and v3 button classes, its text left empty
    // and marked when selected.
    private static Button F3Button(string name, string style, bool selected = false)
    {
        Button button = new Button {name = name};
        // The text is emptied because the content comes from child elements and bound labels added
        // by the caller.
        button.text = string.Empty;
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.AddToClassList(style);
        button.EnableInClassList("ll-tab-selected", selected);
        return button;
    }

    /// <summary>
    /// The order of steps matters. The tree is cloned and root found before any query, localization
    /// exists before the first Bind, and the model is subscribed just before the first Refresh.
    /// </summary>
    public BestiaryWindowView(VisualElement parent, BestiaryClientModel model, Func<int> tier)
    {
        if (model == null) { throw new ArgumentNullException("model"); }
        this.model = model;
        // A missing tier source reads as tier 0 rather than failing later in the Stats card.
        this.tier = tier != null ? tier : () => 0;

        VisualTreeAsset asset = Resources.Load<VisualTreeAsset>(ASSET);
        if (asset == null) { throw new InvalidOperationException("BestiaryPanel UXML not found"); }
        asset.CloneTree(parent);
        // Everything else is found under this root, so the UXML must name its elements with these
        // "Bestiary/..." names.
        root = parent.Q("Bestiary/Root");

        // On each localization refresh this callback applies the search placeholder and the two
        // tooltips again.
        localization = new LocalizedVisualTree(root, delegate
        {
            search.textEdition.placeholder = L("ui.bestiary.search.hint", "Search");
            searchToggle.tooltip = L("ui.search", "Search");
            searchClear.tooltip = L("ui.bestiary.search.clear", "Clear");
        });

        header = root.Q("Bestiary/Header");
        rail = root.Q("Bestiary/Places");
        placesFlow = new PagedFlow(rail, null);
        gridFlow = new PagedFlow(root.Q("Bestiary/Grid"), "bst-tiles");
        pageFlow = new PagedFlow(root.Q("Bestiary/Page"), null);
        places = placesFlow.Content;
        grid = gridFlow.Content;
        page = pageFlow.Content;
        middle = root.Q("Bestiary/Middle");
        placeTitle = root.Q<Label>("Bestiary/PlaceTitle");
        matches = root.Q<Label>("Bestiary/Matches");
        bookTotal = root.Q<Label>("Bestiary/Total");

        Label title = root.Q<Label>("Bestiary/Title");
        localization.Bind(title, delegate { return L("ui.bestiary.title", "Bestiary"); });

        close = root.Q<Button>("Bestiary/Close");
        // The close button gets its flow binding here and is left out of ApplyTouch, so that
        // binding sets its size.
        InventoryPresentation.BindFlowClose(close, null, 52f);
        close.clicked += delegate { if (CloseRequested != null) { CloseRequested(); } };

        searchClear = root.Q<Button>("Bestiary/SearchClear");
        search = root.Q<TextField>("Bestiary/Search");
        search.textEdition.placeholder = L("ui.bestiary.search.hint", "Search");
        // SetQuery changes the field without notification, so the value-changed callback does not
        // run. Refresh must be called here, and the focus returns to the field so typing can go
        // on.
        searchClear.clicked += delegate { SetQuery(string.Empty); Refresh(); search.Focus(); };

        searchToggle = root.Q<Button>("Bestiary/SearchToggle");
        VisualElement glyph = new VisualElement {pickingMode = PickingMode.Ignore};
        glyph.AddToClassList("ll-v3-icon-button__glyph");
        AtlasIcon.SetUi2(glyph, "items_icon_search");
        searchToggle.Add(glyph);
        // The glyph is marked not pickable so clicks reach the toggle button under it.
        InventoryBackpackView.WirePixelGlyph(searchToggle, glyph);
        searchToggle.clicked += delegate { ToggleSearch(); };

        search.RegisterValueChangedCallback(delegate (ChangeEvent<string> e)
        {
            // Each keystroke sets the query and rebuilds. SetQuery resets hitIndex, so the default
            // hit is chosen again for the new text.
            SetQuery(e.newValue);
            Refresh();
        });
        // HoldInput keeps the key bindings away from the field while the
        // player is typing into it.
        search.RegisterCallback<FocusInEvent>(delegate
        {
            searchFocused = true;
            KeyBindManager.HoldInput(this);
        });
        search.RegisterCallback<FocusOutEvent>(delegate { ReleaseSearch(); });
        // Detaching while focused gives no focus-out, so the input hold is also released when the
        // field leaves the panel.
        search.RegisterCallback<DetachFromPanelEvent>(delegate { ReleaseSearch(); });

        // These closures run on each localization refresh. MatchLine and TotalLine read hits and
        // the query at that moment, so the strip follows each Refresh.
        localization.Bind(matches, delegate { return MatchLine(); });
        localization.Bind(bookTotal, delegate { return TotalLine(); });
        PanelWindowSizing.Header(header, 48f);
        localization.Bind(placeTitle, delegate { return PlaceName(place); });
        // Sets the header's open class and resets hitIndex before the first build.
        SetQuery(string.Empty);
        // Unsubscribed in Dispose. Any model change rebuilds the whole window.
        model.Changed += Refresh;
        Refresh();
    }

    /// <summary>
    /// Empty outside a search and when a search finds nothing; the rail then shows its own "Nothing
    /// found." note. For example, 3 hits for "  wolf " read as 3 matches for "wolf", because the
    /// query is trimmed.
    /// </summary>
    private string MatchLine()
    {
        if (!Searching || hits.Count == 0) { return string.Empty; }
        return string.Format(L("ui.bestiary.search.matches", "{0} matches for \"{1}\""), hits.Count, query.Trim());
    }

    // Outside a search, and only in discovery mode, the strip shows how much
    // of the book has been found.
    private string TotalLine()
    {
        // Hidden during a search and outside discovery mode.
        if (Searching || !model.Discovery) { return string.Empty; }
        int revealed, complete;
        // The returned total fills {0} with group separators. The two out values fill {1} and {2}
        // in the order BookTotals gives them.
        int total = model.BookTotals(out revealed, out complete);
        return string.Format(L("ui.bestiary.total", "{0} drops found · {1} of {2} monsters complete"),
            Number(total), revealed, complete);
    }

    // Gives the input back once the search field loses focus or leaves the panel.
    private void ReleaseSearch()
    {
        // Nothing to release unless focus-in took the hold.
        if (!searchFocused) { return; }
        searchFocused = false;
        KeyBindManager.ReleaseInput(this, true);
    }

    private void SetQuery(string value)
    {
        // A null value is stored as the empty string, so Searching never sees null.
        query = value != null ? value : string.Empty;
        // Without notification, the value-changed callback does not run. That callback would call
        // SetQuery and Refresh again.
        search.SetValueWithoutNotify(query);
        // This only opens the field; a query that empties leaves it as it was.
        if (Searching) { searchOpen = true; }
        header.EnableInClassList("ll-v3-search--open", searchOpen);
        // Any change to the query drops the chosen hit, so BuildSearch chooses DefaultHit for the
        // new results.
        hitIndex = -1;
    }

    private void ToggleSearch()
    {
        searchOpen = !searchOpen;
        // Only closing during an active search changes what is shown. Clearing the query then
        // needs a Refresh to return to the browse layout. Opening, or closing an empty field, only
        // changes the header class.
        bool clear = !searchOpen && Searching;
        // Opening keeps the current query; closing always discards it.
        SetQuery(searchOpen ? query : string.Empty);
        if (clear) { Refresh(); }
        if (searchOpen) { search.Focus(); }
    }

    // Sets the window's size from pixels and re-deals the room a touch target
    // has to fill.
    public void SetViewport(Vector2 pixels, Rect safe, float scale)
    {
        // The window is placed in pixels inside the safe area. The touch floor is then worked out
        // again for the new scale and applied at once.
        PanelWindowSizing.PlacePixels(root, safe, pixels, scale);
        touch = UiScale.TouchFloor(scale);
        ApplyTouch();
    }

    // Every pickable button but the close button, and the search input, keep
    // the touch floor; reapplied on each Refresh because the content is rebuilt.
    private void ApplyTouch()
    {
        // The query is copied to a list before styles change. Slot tiles are Buttons too, but Slot
        // sets them to PickingMode.Ignore, so they keep SLOT_SIZE.
        foreach (Button button in root.Query<Button>().ToList())
        {
            if (button != close && button.pickingMode != PickingMode.Ignore)
            {
                button.style.minWidth = button.style.minHeight = touch;
            }
        }
        // The text field's inner input element is found by its USS class; only its height gets the
        // floor.
        search.Q(null, TextField.inputUssClassName).style.minHeight = touch;
    }

    public void SelectPlace(string scene)
    {
        // Each selection entry point clears the crafted result and leaves any search, because
        // Refresh would otherwise build the search layout or the crafted page instead.
        craftedResult = null;
        if (Searching) { SetQuery(string.Empty); }
        place = scene;
        // Monster 0 lets BuildBrowse choose the first monster living in the new place.
        monster = 0;
        materialShown = false;
        shownItem = 0;
        Refresh();
    }

    public void SelectMonster(int mobId)
    {
        craftedResult = null;
        if (Searching) { SetQuery(string.Empty); }
        // The place is kept. If the monster does not live there, BuildBrowse replaces it with the
        // place's first monster; MonsterSource sets the place first for that reason.
        monster = mobId;
        materialShown = false;
        shownItem = 0;
        Refresh();
    }

    // A material's page: where it comes from, what makes it and what it is
    // made into and used in.
    public void ShowMaterial(material.material_translation kind)
    {
        craftedResult = null;
        if (Searching) { SetQuery(string.Empty); }
        // The monster selection stays, so Back from this page returns to the same monster.
        shownMaterial = kind;
        materialShown = true;
        shownItem = 0;
        Refresh();
    }

    // An item's page: which monsters drop it.
    public void ShowItem(int itemId)
    {
        craftedResult = null;
        if (Searching) { SetQuery(string.Empty); }
        // materialShown is cleared, but shownMaterial keeps its value for later pages.
        shownItem = itemId;
        materialShown = false;
        Refresh();
    }

    private void Refresh()
    {
        // Model events or queued UI callbacks can still arrive after Dispose; they do nothing.
        if (disposed) { return; }
        // Collects the mob ids whose art this pass needs. BuildBrowse or BuildSearch fills it and
        // requests the ids not already held.
        HashSet<int> wanted = new HashSet<int>();
        if (Searching) { BuildSearch(wanted); }
        else { BuildBrowse(wanted); }

        // The page is cleared on every Refresh, even when the same subject is rebuilt.
        Clear(page);
        string subject = string.Empty;
        if (pageShown)
        {
            // The page shown follows this precedence: crafted result, then item, then material,
            // then monster.
            if (craftedResult != null)
            {
                BestiaryUses.Use result = craftedResult.Value;
                // The key joins item id, lure and infusion id, so different uses get different
                // keys. A null infusion adds an empty string, for example "crafted 0 3 ".
                subject = "crafted " + result.ItemId + " " + result.Lure + " " +
                          (result.Infusion == null ? null : (int?)result.Infusion.ID);
                BuildCraftedResult(result);
            }
            else if (shownItem != 0)
            {
                subject = "item " + shownItem;
                BuildItemPage(shownItem);
            }
            else if (materialShown)
            {
                subject = "material " + (int)shownMaterial;
                BuildMaterialPage(shownMaterial);
            }
            else if (model.FindMonster(monster) != null)
            {
                subject = "monster " + monster;
                BuildMonsterPage(model.FindMonster(monster));
            }
        }
        // The page window is replaced when a different subject replaces the one
        // on screen; the same subject rebuilt in place keeps the window and its place.
        pageFlow.Rebuilt(null, subject != pageSubject);
        pageSubject = subject;
        // Evaluates all bindings made during this build, which fills every new label.
        localization.Refresh();
        // The rows were just rebuilt, so their buttons need the touch floor again.
        ApplyTouch();

        // Release runs only after this pass's requests. An id held before and still wanted is
        // neither released nor requested again, so its art never drops out between passes.
        foreach (int art in heldArt)
        {
            if (!wanted.Contains(art)) { MonsterArtLoader.Release(art); }
        }
        heldArt = wanted;
    }

    private void BuildBrowse(HashSet<int> keep)
    {
        pageShown = true;
        middle.style.display = DisplayStyle.Flex;
        // Removes the search styling the rail gets in BuildSearch.
        rail.RemoveFromClassList("bst-rail-search");

        // Only scenes with at least one monster are listed.
        placeScenes.Clear();
        // Only scenes with at least one catalogue monster are listed, in the order ByScene
        // enumerates them.
        foreach (KeyValuePair<string, (string, string)> entry in WorldMapDisplayNames.ByScene)
        {
            int revealed;
            if (CountIn(entry.Key, out revealed) > 0) { placeScenes.Add(entry.Key); }
        }
        // A missing or unlisted place falls back to the first listed scene, or to null when none
        // is listed.
        if (place == null || !placeScenes.Contains(place))
        {
            place = placeScenes.Count > 0 ? placeScenes[0] : null;
        }

        List<BestiaryCatalogueEntry> living = MonstersIn(place);
        // The selected monster must live in the current place. Otherwise the place's first monster
        // is chosen, or 0 when the place is empty.
        if (model.FindMonster(monster) == null || !living.Contains(model.FindMonster(monster)))
        {
            monster = living.Count > 0 ? living[0].MobId : 0;
        }

        foreach (BestiaryCatalogueEntry entry in living) { keep.Add(entry.MobId); }
        // The selected monster is kept even if it is not in the list, so its page picture keeps
        // its art.
        if (monster != 0) { keep.Add(monster); }
        foreach (int wanted in keep)
        {
            if (!heldArt.Contains(wanted)) { MonsterArtLoader.Request(wanted, null); }
        }

        // Each place row's count is worked out once, when the row is built. The selected place's
        // row is handed to Rebuilt.
        Clear(places);
        VisualElement located = null;
        foreach (string scene in placeScenes)
        {
            VisualElement row = PlaceRow(scene);
            if (scene == place) { located = row; }
            places.Add(row);
        }
        placesFlow.Rebuilt(located, false);

        // The grid is built in catalogue order, and the selected monster's tile is handed to
        // Rebuilt.
        Clear(grid);
        VisualElement shown = null;
        foreach (BestiaryCatalogueEntry entry in living)
        {
            VisualElement tile = Tile(entry);
            if (entry.MobId == monster) { shown = tile; }
            grid.Add(tile);
        }
        gridFlow.Rebuilt(shown, false);
    }

    // In a search the middle column is hidden and the rail lists the hits,
    // grouped by kind.
    private void BuildSearch(HashSet<int> keep)
    {
        // The middle column is hidden and the grid emptied, so no tiles from the browse layout
        // stay behind the search.
        middle.style.display = DisplayStyle.None;
        rail.AddToClassList("bst-rail-search");
        Clear(grid);
        gridFlow.Rebuilt(null, false);

        hits = BestiarySearch.Run(model, query);
        // A valid hitIndex survives a Refresh, for example after a model change. An invalid one is
        // replaced by DefaultHit.
        if (hitIndex < 0 || hitIndex >= hits.Count) { hitIndex = DefaultHit(); }
        // A chosen place hit, or no hits at all, leaves the page empty.
        pageShown = hits.Count > 0 && hits[hitIndex].Kind != BestiarySearch.Kind.Places;
        // The hit is applied again on every Refresh, so the selection fields follow the chosen hit
        // even if the results changed.
        if (hits.Count > 0) { ApplyHit(hits[hitIndex]); }
        foreach (BestiarySearch.Hit hit in hits)
        {
            // Only monster hits hold art; material, item and place hits show icons.
            if (hit.Kind == BestiarySearch.Kind.Monsters)
            {
                keep.Add(hit.MobId);
                if (!heldArt.Contains(hit.MobId)) { MonsterArtLoader.Request(hit.MobId, null); }
            }
        }
        // The selected monster's art stays held even when it is not among the hits.
        if (monster != 0) { keep.Add(monster); }

        Clear(places);
        // With no hits, the item and material pages are cleared, so leaving the search does not
        // open a page from earlier results.
        if (hits.Count == 0)
        {
            materialShown = false;
            shownItem = 0;
            places.Add(Text(delegate { return L("ui.bestiary.search.empty", "Nothing found."); }, "ll-v3-note", true));
            placesFlow.Rebuilt(null, false);
            return;
        }

        VisualElement located = null;
        BestiarySearch.Kind? group = null;
        // A divider is added whenever the kind changes from the previous hit. If one kind appears
        // in two separate runs of the list, it gets two dividers.
        for (int i = 0; i < hits.Count; i++)
        {
            if (group != hits[i].Kind)
            {
                group = hits[i].Kind;
                // Copied to a local so the label closure keeps this group's kind, not the variable
                // that changes in the loop.
                BestiarySearch.Kind shown = group.Value;
                Label divider = Text(delegate { return GroupName(shown); }, "ll-v3-label-tab");
                divider.AddToClassList("ll-v3-paged__lead");
                places.Add(divider);
            }
            // The chosen hit's row is marked selected and handed to Rebuilt.
            VisualElement row = ResultRow(hits[i], i, i == hitIndex);
            if (i == hitIndex) { located = row; }
            places.Add(row);
        }
        placesFlow.Rebuilt(located, false);
    }

    /// <summary>
    /// Chooses the first hit that is not a place. For example, [Place, Place, Monster] gives 2. If
    /// all hits are places, or there are none, it returns 0; BuildSearch checks the count before
    /// using the index.
    /// </summary>
    private int DefaultHit()
    {
        for (int i = 0; i < hits.Count; i++)
        {
            if (hits[i].Kind != BestiarySearch.Kind.Places) { return i; }
        }
        return 0;
    }

    private void ApplyHit(BestiarySearch.Hit hit)
    {
        // The kind decides the page. A material hit also sets shownMaterial, and a monster hit
        // sets monster. A place or monster hit clears the material and item pages.
        craftedResult = null;
        materialShown = hit.Kind == BestiarySearch.Kind.Materials;
        shownItem = hit.Kind == BestiarySearch.Kind.Items ? hit.ItemId : 0;
        if (materialShown) { shownMaterial = hit.Material; }
        else if (hit.Kind == BestiarySearch.Kind.Monsters) { monster = hit.MobId; }
    }

    // Selecting a hit only moves the mark and opens its page; a place hit
    // leaves the search and browses that place.
    private void SelectHit(int index)
    {
        // Out-of-range indexes are ignored; indexes come from rows built on the current hits list.
        if (index < 0 || index >= hits.Count) { return; }
        // A place hit does not move the mark. It leaves the search and browses that place.
        if (hits[index].Kind == BestiarySearch.Kind.Places) { BrowsePlace(hits[index].Scene); return; }
        hitIndex = index;
        ApplyHit(hits[index]);
        Refresh();
    }

    private void BrowsePlace(string scene)
    {
        craftedResult = null;
        // SetQuery always clears here, even without an active search, and also resets hitIndex.
        SetQuery(string.Empty);
        place = scene;
        monster = 0;
        materialShown = false;
        shownItem = 0;
        Refresh();
    }

    private static string GroupName(BestiarySearch.Kind kind)
    {
        // Any kind other than the three named ones reads as Materials.
        switch (kind)
        {
            case BestiarySearch.Kind.Monsters: return L("ui.bestiary.tab.monsters", "Monsters");
            case BestiarySearch.Kind.Places: return L("ui.bestiary.tab.places", "Places");
            case BestiarySearch.Kind.Items: return L("ui.bestiary.tab.items", "Items");
            default: return L("ui.bestiary.tab.materials", "Materials");
        }
    }

    private VisualElement ResultRow(BestiarySearch.Hit hit, int index, bool selected)
    {
        Button row = F3Button("Bestiary/Result/" + hit.Id, "bst-result", selected);
        // The row's index is captured at build time. It stays valid because hits and rows are
        // always rebuilt together.
        row.clicked += delegate { SelectHit(index); };

        if (hit.Kind == BestiarySearch.Kind.Monsters)
        {
            BestiaryCatalogueEntry entry = model.FindMonster(hit.MobId);
            int mobId = hit.MobId;
            // The kill count is read once per build. The row shows it only when above zero, with
            // group separators.
            int kills = model.KillsOf(mobId);
            row.Add(Picture(mobId, "bst-result-picture"));
            row.Add(Text(delegate { return MonsterName(entry); }, "bst-row-name", true));
            if (kills > 0) { row.Add(Count(delegate { return kills.ToString("N0", CultureInfo.CurrentCulture); })); }
        }
        else if (hit.Kind == BestiarySearch.Kind.Materials)
        {
            material.material_translation kind = hit.Material;
            row.Add(Slot(kind, true));
            // The material's enum name is the fallback when its key has no text.
            row.Add(Text(delegate { return L(BestiarySearch.MaterialKey(kind), kind.ToString()); }, "bst-row-name", true));
        }
        else if (hit.Kind == BestiarySearch.Kind.Items)
        {
            int item = hit.ItemId;
            row.Add(ItemSlot(item));
            row.Add(Text(delegate { return L(BestiarySearch.ItemKey(item), ""); }, "bst-row-name", true));
        }
        else
        {
            string scene = hit.Scene;
            row.Add(Text(delegate { return PlaceName(scene); }, "bst-row-name", true));
            // This count is worked out when the binding is evaluated, so it follows the model on
            // each localization refresh.
            row.Add(Count(delegate
            {
                int revealed;
                int total = CountIn(scene, out revealed);
                return revealed + " / " + total;
            }));
        }
        return row;
    }

    // Drops the subtree's localization bindings before clearing it.
    private void Clear(VisualElement host)
    {
        // Unbinding first stops the localization tree from keeping closures of elements that are
        // about to be dropped.
        localization.Unbind(host);
        host.Clear();
    }

    private List<BestiaryCatalogueEntry> MonstersIn(string scene)
    {
        List<BestiaryCatalogueEntry> living = new List<BestiaryCatalogueEntry>();
        // A null scene, such as when no place exists, gives an empty list. Entries with no MapIds
        // never match.
        if (scene == null) { return living; }
        foreach (BestiaryCatalogueEntry entry in model.Catalogue)
        {
            if (entry.MapIds != null && Array.IndexOf(entry.MapIds, scene) >= 0)
            {
                living.Add(entry);
            }
        }
        return living;
    }

    // How many monsters live in a scene, and how many of them are revealed.
    private int CountIn(string scene, out int revealed)
    {
        // For example, a scene with 5 catalogue monsters, 2 of them revealed, returns 5 with
        // revealed 2, which reads "2 / 5" in the rail.
        revealed = 0;
        List<BestiaryCatalogueEntry> living = MonstersIn(scene);
        foreach (BestiaryCatalogueEntry entry in living)
        {
            if (model.IsRevealed(entry.MobId)) { revealed++; }
        }
        return living.Count;
    }

    private static string PlaceName(string scene)
    {
        if (scene == null) { return string.Empty; }
        (string, string) names;
        // Item1 is the localization key and Item2 its fallback. A scene with no display name reads
        // as an empty string.
        return WorldMapDisplayNames.TryGet(scene, out names) ? L(names.Item1, names.Item2) : string.Empty;
    }

    // A monster that is not revealed yet reads as the hidden name ("???").
    private string MonsterName(BestiaryCatalogueEntry entry)
    {
        if (!model.IsRevealed(entry.MobId)) { return L(HIDDEN_NAME_KEY, "???"); }
        // A revealed monster's catalogue Name is the fallback when its localization key has no
        // text.
        return L("mob.name." + entry.MobId, entry.Name);
    }

    private Label Text(Func<string> value, string style = null, bool wrap = false)
    {
        // Rich text is off, so names show as plain text. The label ignores picking, so clicks go
        // to the row or tile button under it.
        Label label = new Label {enableRichText = false, pickingMode = PickingMode.Ignore};
        localization.Bind(label, value);
        if (style != null) { label.AddToClassList(style); }
        if (wrap) { label.AddToClassList("bst-wrap"); }
        return label;
    }

    private Label Count(Func<string> value)
    {
        // A count label: the note style plus the row-count class.
        Label label = Text(value, "ll-v3-note");
        label.AddToClassList("bst-row-count");
        return label;
    }

    // A place with how many of its monsters are revealed.
    private VisualElement PlaceRow(string scene)
    {
        Button row = F3Button("Bestiary/Place/" + scene, "bst-place", scene == place);
        row.clicked += delegate { SelectPlace(scene); };
        row.Add(Text(delegate { return PlaceName(scene); }, "bst-row-name", true));
        int revealed;
        int total = CountIn(scene, out revealed);
        // revealed and total are computed when the row is built. They stay fixed until the next
        // Refresh rebuilds the rail.
        row.Add(Count(delegate { return revealed + " / " + total; }));
        return row;
    }

    // A monster's tile: its picture, its name, a "Done" mark once complete and
    // the kill count.
    private VisualElement Tile(BestiaryCatalogueEntry entry)
    {
        int mobId = entry.MobId;
        // The tile is marked selected only while its monster's own page is showing, not while a
        // material or item page is open.
        Button tile = F3Button("Bestiary/Tile/" + mobId, "bst-tile", mobId == monster && !materialShown && shownItem == 0);
        tile.clicked += delegate { SelectMonster(mobId); };
        tile.Add(Picture(mobId, "bst-tile-picture"));
        Label name = Text(delegate { return MonsterName(entry); }, "ll-v3-small", true);
        name.AddToClassList("bst-tile-name");
        tile.Add(name);
        // The fitter is not stored. The geometry callbacks it registers on the tile and label keep
        // it alive as long as they are.
        new TileNameFit(tile, name);
        if (model.IsComplete(mobId))
        {
            Label done = Text(delegate { return L("ui.bestiary.complete.short", "Done"); }, "ll-v3-label-tab");
            done.AddToClassList("bst-tile-complete");
            // The "Done" mark uses the Uncommon rarity colour.
            done.AddToClassList(RarityStyle(BestiaryRules.Rarity.Uncommon));
            tile.Add(done);
        }
        int kills = model.KillsOf(mobId);
        if (kills > 0)
        {
            Label record = Text(delegate { return kills.ToString("N0", CultureInfo.CurrentCulture); }, "ll-v3-label-tab");
            record.AddToClassList("bst-tile-kills");
            tile.Add(record);
        }
        return tile;
    }

    // A tile name keeps its font size unless its widest word does not fit the
    // room, in which case it drops to the size at which it does.
    public const float TILE_NAME_SLACK = 2f;

    /// <summary>
    /// A font, word width or room that is NaN or not positive, or a room within the slack, returns
    /// the font unchanged. For example, font 14, widest word 80 and room 62: 80 exceeds 60, so the
    /// result is floor(14 × 60 / 80) = 10, and never less than 1.
    /// </summary>
    public static float TileNameFont(float font, float widestWord, float room)
    {
        if (!(font > 0f) || !(widestWord > 0f) || !(room > TILE_NAME_SLACK)
            || widestWord <= room - TILE_NAME_SLACK) { return font; }
        return Mathf.Max(1f, Mathf.Floor(font * (room - TILE_NAME_SLACK) / widestWord));
    }

    // The widest word of the text as the label prints it. Zero when there is
    // nothing to measure.
    public static float WidestWordWidth(Label label, string text)
    {
        // A null label or empty text returns 0.
        if (label == null || string.IsNullOrEmpty(text)) { return 0f; }
        float widest = 0f;
        int start = 0;
        // The loop runs one step past the end so the last word is measured. Runs of whitespace
        // give i == start and are skipped; "Cave Bat" measures "Cave" and "Bat".
        for (int i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && !char.IsWhiteSpace(text[i])) { continue; }
            if (i > start)
            {
                float width = label.MeasureTextSize(text.Substring(start, i - start),
                    0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                // NaN widths are ignored, so an unmeasurable word cannot become the widest.
                if (!float.IsNaN(width) && width > widest) { widest = width; }
            }
            start = i + 1;
        }
        return widest;
    }

    // The width the tile has for its name: the tile's content width less the
    // label's horizontal margin and padding. Zero while the tile has no width yet.
    private static float TileNameRoom(VisualElement tile, Label label)
    {
        // A tile not yet laid out has a NaN or zero width and gives 0, which makes Fit wait.
        float width = tile.contentRect.width;
        if (float.IsNaN(width) || width <= 0f) { return 0f; }
        IResolvedStyle resolved = label.resolvedStyle;
        float room = width - resolved.marginLeft - resolved.marginRight - resolved.paddingLeft - resolved.paddingRight;
        // A NaN room caused by unresolved style values also reads as 0.
        return float.IsNaN(room) ? 0f : room;
    }

    // Refits a tile's name whenever the tile or the label changes geometry; a
    // fitted size is kept while the text factor, text and room stay the same,
    // and otherwise reset so the next pass measures the unfitted size.
    private sealed class TileNameFit
    {
        private readonly VisualElement tile;
        private readonly Label label;
        /// <summary>
        /// fitFactor, fitRoom and fitText record the conditions under which the inline font size
        /// was set. A null fitText means no fitted size is applied.
        /// </summary>
        private float fitFactor;
        private float fitRoom;
        private string fitText;

        public TileNameFit(VisualElement tile, Label label)
        {
            this.tile = tile;
            this.label = label;
            tile.RegisterCallback<GeometryChangedEvent>(delegate { Fit(); });
            // Both elements are watched, because a font size change resizes the label without
            // resizing the tile.
            label.RegisterCallback<GeometryChangedEvent>(delegate { Fit(); });
        }

        /// <summary>
        /// Fit runs in two passes. While a fitted size is applied and anything has changed, it
        /// clears the inline size and returns. The next geometry change then measures at the
        /// stylesheet size and fits again if needed.
        /// </summary>
        private void Fit()
        {
            float room = TileNameRoom(tile, label);
            // Fit waits until the tile has more room than the slack.
            if (!(room > TILE_NAME_SLACK)) { return; }
            string word = label.text;
            if (fitText != null)
            {
                // The fit is kept while the text factor and text are the same and the room moved
                // by less than half a unit.
                if (fitFactor == UiScale.TextFactor && fitText == word
                    && Mathf.Abs(fitRoom - room) < 0.5f) { return; }
                label.style.fontSize = StyleKeyword.Null;
                fitText = null;
                return;
            }

            // This is the resolved size, so without an inline size it is the stylesheet size.
            float font = label.resolvedStyle.fontSize;
            float wide = TileNameFont(font, WidestWordWidth(label, word), room);
            // When the name already fits, nothing is recorded and fitText stays null.
            if (wide >= font) { return; }
            label.style.fontSize = wide;
            // Records the text factor, room and text this size was fitted for.
            fitFactor = UiScale.TextFactor;
            fitRoom = room;
            fitText = word;
        }
    }

    // The monster's first idle or walk frame, a silhouette while it is not
    // revealed, holding the art while it is on the panel (released on
    // DetachFromPanel, re-requested on attach).
    private Image Picture(int mobId, string style)
    {
        Image picture = new Image {scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore};
        picture.AddToClassList(style);
        // An unrevealed monster gets the silhouette class, but it still loads its art.
        picture.EnableInClassList("ll-v3-silhouette", !model.IsRevealed(mobId));
        // Counts attach and detach events. A load callback only applies its sprite if no other
        // attach or detach came after its own request.
        int request = 0;
        picture.RegisterCallback<AttachToPanelEvent>(delegate
        {
            int current = ++request;
            MonsterArtLoader.Request(mobId, delegate (bool ready)
            {
                // A failed load, a picture already off the panel, or a newer request ends here
                // without setting a sprite.
                if (!ready || picture.panel == null || current != request) { return; }
                Dictionary<string, Sprite[]> strips = MonsterArtLoader.Animations(mobId);
                if (strips == null) { return; }
                // Animation names are tried in this order, and the first non-null frame of the
                // first non-empty strip is used.
                string[] names = { "idle_down", "idledown", "idle", "walkdown", "walk" };
                foreach (string name in names)
                {
                    Sprite[] strip;
                    if (strips.TryGetValue(name, out strip) && strip.Length > 0 && strip[0] != null)
                    {
                        picture.sprite = strip[0];
                        return;
                    }
                }
            });
        });
        picture.RegisterCallback<DetachFromPanelEvent>(delegate
        {
            // Bumping the counter makes any load still pending ignore its result once the picture
            // has left the panel.
            ++request;
            picture.sprite = null;
            // Pairs with the Request made on attach, so each attach holds the art once.
            MonsterArtLoader.Release(mobId);
        });
        return picture;
    }

    private VisualElement Card(Func<string> tab)
    {
        VisualElement card = new VisualElement();
        card.AddToClassList("ll-v3-card");
        card.Add(Text(tab, "ll-v3-label-tab"));
        // Unlike Part, a card goes on the page at once, so cards appear in the order they are
        // created.
        page.Add(card);
        return card;
    }

    // A section is built in a container that keeps its lead's text; EndPart
    // places it on the page.
    private static VisualElement Part(Func<string> tab)
    {
        // The lead text is kept in userData until EndPart. Parts reach the page in the order
        // EndPart is called, not the order they are created.
        return new VisualElement {userData = tab};
    }

    private static string NotFoundYet()
    {
        return L("ui.bestiary.source.notfound", "Not found yet. Kill monsters to reveal who drops it.");
    }

    // Called once the section holds everything it ever will: an empty part
    // shows its lead beside an empty note, a filled one its lead followed by
    // its rows.
    private void EndPart(VisualElement part, Func<string> none = null)
    {
        // The cast relies on the part having come from Part.
        Func<string> tab = (Func<string>)part.userData;
        if (part.childCount == 0)
        {
            VisualElement placeholder = new VisualElement();
            placeholder.AddToClassList("bst-empty");
            placeholder.Add(Text(tab, "ll-v3-label-tab"));
            // Without a none text, an empty section shows the generic "none" note.
            Func<string> nothingYet = none != null ? none : delegate { return L("ui.bestiary.source.none", "none"); };
            Label placeholderText = Text(nothingYet, "ll-v3-note", true);
            placeholderText.name = "Bestiary/Empty";
            placeholderText.style.flexShrink = 1f;
            placeholder.Add(placeholderText);
            page.Add(placeholder);
            return;
        }
        Label lead = Text(tab, "ll-v3-label-tab");
        lead.AddToClassList("ll-v3-paged__lead");
        page.Add(lead);
        // Add takes the child out of the part, so part[0] is always the next row and the loop ends
        // once the part is empty.
        while (part.childCount > 0) { page.Add(part[0]); }
    }

    // The page's head: the picture (on a stage, or after a back button) and
    // the identity column with the name.
    private VisualElement Head(VisualElement picture, Func<string> name, out VisualElement identity,
        bool onStage = true)
    {
        VisualElement head = new VisualElement();
        head.AddToClassList("bst-head");
        // Off the stage, a Back button comes first, then the picture; the pages for items,
        // materials and crafted results use this layout.
        if (!onStage)
        {
            head.Add(Back());
            head.Add(picture);
        }
        else { AddStage(head, picture); }
        identity = new VisualElement();
        identity.AddToClassList("bst-identity");
        identity.Add(Text(name, "ll-v3-heading", true));
        head.Add(identity);
        page.Add(head);
        return head;
    }

    // The shared stage: the picture with a stand under it.
    private static void AddStage(VisualElement head, VisualElement picture)
    {
        VisualElement stage = new VisualElement();
        stage.AddToClassList("ll-v3-stage");
        stage.AddToClassList("bst-stage");
        stage.Add(picture);
        // The stand is a decoration and ignores picking.
        VisualElement boards = new VisualElement {pickingMode = PickingMode.Ignore};
        boards.AddToClassList("ll-v3-stage__stand");
        stage.Add(boards);
        head.Add(stage);
    }

    private void BuildMonsterPage(BestiaryCatalogueEntry entry)
    {
        int wanted = entry.MobId;
        VisualElement identity;
        Head(Picture(wanted, "bst-stage-picture"), delegate { return MonsterName(entry); }, out identity);

        // An unrevealed monster's page has only its head and a hint; no record, stats or drops are
        // built.
        if (!model.IsRevealed(wanted))
        {
            identity.Add(Text(delegate { return L("ui.bestiary.hidden.page", "Kill one to learn about it."); }, "ll-v3-note", true));
            return;
        }

        VisualElement badges = new VisualElement();
        badges.AddToClassList("bst-line");
        Label level = Text(delegate { return L("ui.bestiary.field.level", "Level") + " " + entry.Level; }, "ll-v3-chip");
        level.AddToClassList("ll-v3-chip--gold");
        badges.Add(level);
        badges.Add(Text(delegate { return entry.IsBoss ? L("ui.bestiary.field.boss", "Boss") : L("ui.bestiary.field.ordinary", "Ordinary"); }, "ll-v3-note"));
        identity.Add(badges);
        // One chip per named place the monster lives in.
        VisualElement where = new VisualElement();
        where.AddToClassList("bst-line");
        if (entry.MapIds != null)
        {
            // Scenes without a display name get no chip.
            foreach (string scene in entry.MapIds)
            {
                (string, string) names;
                if (!WorldMapDisplayNames.TryGet(scene, out names)) { continue; }
                where.Add(Text(delegate { return PlaceName(scene); }, "ll-v3-chip"));
            }
        }
        identity.Add(where);

        VisualElement found = new VisualElement();
        // The found line is built in every mode but only displayed in discovery mode.
        found.style.display = model.Discovery ? DisplayStyle.Flex : DisplayStyle.None;
        found.AddToClassList("bst-line");
        int slots;
        int revealed = model.FoundSlots(wanted, out slots);
        found.Add(Text(delegate { return string.Format(L("ui.bestiary.found", "{0} of {1} found"), revealed, slots); }, "ll-v3-note"));
        // Complete needs at least one slot and every slot found. 4 of 4 gets the chip; 0 of 0 does
        // not.
        if (slots > 0 && revealed == slots)
        {
            Label complete = Text(delegate { return L("ui.bestiary.complete", "Complete"); }, "ll-v3-chip");
            complete.name = "Bestiary/Complete";
            complete.AddToClassList(RarityStyle(BestiaryRules.Rarity.Uncommon));
            found.Add(complete);
        }
        identity.Add(found);

        VisualElement record = Card(delegate { return L("ui.bestiary.section.record", "Your record"); });
        BestiaryMonsterRow counters = model.FindCounters(wanted);
        VisualElement timesRow = Row(record);
        timesRow.Add(Fact(delegate { return string.Format(L("ui.bestiary.record.kills", "Killed {0}"), Number(counters.Kills)); }));
        timesRow.Add(Fact(delegate { return string.Format(L("ui.bestiary.record.deaths", "Died {0}"), Number(counters.Deaths)); }));
        // FirstKillUtc is in seconds since the Unix epoch. Only positive values are shown, as a
        // local short date.
        if (counters.FirstKillUtc > 0)
        {
            timesRow.Add(Fact(delegate { return string.Format(L("ui.bestiary.record.firstkill", "First kill {0}"),
                DateTimeOffset.FromUnixTimeSeconds(counters.FirstKillUtc).LocalDateTime.ToString("d", CultureInfo.CurrentCulture)); }));
        }
        // A negative HighestStep hides the best-tier fact.
        if (counters.HighestStep >= 0)
        {
            timesRow.Add(Fact(delegate { return string.Format(L("ui.bestiary.record.besttier", "Best tier {0}"), counters.HighestStep); }));
        }

        VisualElement stats = Row(Card(delegate { return L("ui.bestiary.section.stats", "Stats"); }));
        stats.Add(Fact(delegate { return L("ui.bestiary.field.hp", "HP") + " " + Number(Mathf.RoundToInt(entry.Hp)); }, "ll-v3-swatch--health"));
        stats.Add(Fact(delegate { return DamageTypeName(entry.DamageType) + " " + Number(Mathf.RoundToInt(entry.BaseDamage)); }, "ll-v3-swatch--attack"));
        // What the monster hits for at the current tier, labelled with that tier.
        stats.Add(Fact(delegate { return string.Format(L("ui.bestiary.field.hitsyou", "Hits you for about {0} (tier {1})"), Number(HitAtTier(entry, tier.Invoke())), tier.Invoke()); }));

        VisualElement drops = Card(delegate { return L("ui.bestiary.section.drops", "Drops"); });
        VisualElement materialRows = new VisualElement();
        materialRows.AddToClassList("bst-drops");
        drops.Add(materialRows);
        // Kills decide which material drop rarities are revealed outside discovery mode.
        int kills = model.KillsOf(wanted);
        BestiaryDropEntry[] materials = model.GetMaterialDrops(wanted);
        for (int i = 0; i < materials.Length; i++)
        {
            // Each drop's index names the hidden rows, so hidden entries get distinct element
            // names.
            materialRows.Add(DropRow(materials[i], kills, i));
        }
        // A null ItemIds list gives a single "Gear of this place" row. Otherwise the item drops
        // are added to the page after the Drops card.
        if (entry.ItemIds == null)
        {
            VisualElement gear = new VisualElement {name = "Bestiary/Gear"};
            gear.AddToClassList("ll-v3-row");
            gear.AddToClassList("bst-drop");
            gear.Add(Text(delegate { return L("ui.bestiary.source.gear", "Gear of this place"); }, "bst-row-name", true));
            materialRows.Add(gear);
        }
        else { BuildItemDrops(entry); }
    }

    // Item drops grouped under their rarity's title, two per row; items hidden
    // outside discovery mode are summed up in one placeholder row at the end.
    private void BuildItemDrops(BestiaryCatalogueEntry entry)
    {
        // For example, rarities [Common, Common, Common, Rare] build a Common title, a row of two,
        // a row of one, a Rare title and a row of one. Only the first Common row keeps the tight
        // class.
        VisualElement group = null;
        int shownRarity = -1;
        bool hidden = false;
        for (int i = 0; i < entry.ItemIds.Length; i++)
        {
            int item = entry.ItemIds[i];
            // A non-positive id is an unknown item. Outside discovery mode it is not listed on its
            // own but counted into the one placeholder at the end.
            if (item <= 0 && !model.Discovery) { hidden = true; continue; }
            // The rarity comes from the slot's position in ItemIds, not from the item id.
            BestiaryRules.Rarity rarity = BestiaryClientModel.ItemRarity(entry, i);
            if ((int)rarity != shownRarity)
            {
                // A new rarity closes the previous group's last row, so that row loses the tight
                // class.
                if (group != null) { group.RemoveFromClassList(TIGHT_ROW_CLASS); }
                group = null;
                shownRarity = (int)rarity;
                Label title = Word(rarity, true);
                title.AddToClassList("bst-group");
                title.AddToClassList("ll-v3-paged__lead");
                page.Add(title);
            }
            if (group == null || group.childCount >= ITEMS_PER_ROW)
            {
                group = new VisualElement {name = "Bestiary/ItemRow/" + i};
                group.AddToClassList("bst-drops");
                group.AddToClassList(TIGHT_ROW_CLASS);
                page.Add(group);
            }
            // In discovery mode an unknown item gets its own row, with the hidden name in its
            // rarity colour.
            if (item <= 0)
            {
                VisualElement row = new VisualElement {name = "Bestiary/Item/hidden-" + i};
                row.AddToClassList("ll-v3-row");
                row.AddToClassList("bst-drop");
                row.Add(Slot("Bestiary/Slot/hidden-item-" + i, null));
                Label hiddenItem = Hidden(rarity, "bst-row-name");
                hiddenItem.AddToClassList("bst-slot-hidden");
                row.Add(hiddenItem);
                group.Add(row);
                continue;
            }
            Button opens = F3Button("Bestiary/Item/" + item, "bst-drop");
            // A row opens its item's page.
            opens.clicked += delegate { ShowItem(item); };
            opens.Add(ItemSlot(item));
            opens.Add(Text(delegate { return L(BestiarySearch.ItemKey(item), ""); }, "bst-row-name", true));
            group.Add(opens);
        }
        // The very last row also loses the tight class.
        if (group != null) { group.RemoveFromClassList(TIGHT_ROW_CLASS); }
        if (!hidden) { return; }
        VisualElement placeholder = new VisualElement {name = "Bestiary/Item/hidden"};
        placeholder.AddToClassList("ll-v3-row");
        placeholder.AddToClassList("bst-drop");
        placeholder.AddToClassList("bst-source");
        placeholder.Add(Slot("Bestiary/Slot/hidden-item", null));
        placeholder.Add(Text(delegate { return L(HIDDEN_NAME_KEY, "???"); }, "bst-row-name"));
        // shown is false, so this word reads as the hidden name with no rarity colour.
        placeholder.Add(Word(BestiaryRules.Rarity.Mythic, false));
        page.Add(placeholder);
    }

    // The hidden name in the rarity's colour.
    private Label Hidden(BestiaryRules.Rarity rarity, string style)
    {
        Label label = Text(delegate { return L(HIDDEN_NAME_KEY, "???"); }, style);
        label.AddToClassList(RarityStyle(rarity));
        return label;
    }

    // What this monster hits for at a given tier: its base damage scaled by
    // the tier's monster damage multiplier.
    public static int HitAtTier(BestiaryCatalogueEntry entry, int step)
    {
        // For example, a base damage of 20 with a tier multiplier of 1.5 gives RoundToInt(30) =
        // 30.
        return Mathf.RoundToInt(entry.BaseDamage * DifficultyTable.MonsterDamageMult(step));
    }

    public static string DamageTypeName(BestiaryDamageType type)
    {
        // Only Magical gets the magical name; every other damage type reads as physical.
        return type == BestiaryDamageType.Magical
            ? L("ui.stat.name.magicaldamage", "Magical damage")
            : L("ui.stat.name.physicaldamage", "Physical damage");
    }

    // Counts written with the current culture's group separator.
    private static string Number(int value) { return value.ToString("N0", CultureInfo.CurrentCulture); }

    private static VisualElement Row(VisualElement card)
    {
        // A row is added to its card immediately and returned for filling.
        VisualElement row = new VisualElement();
        row.AddToClassList("bst-card-row");
        card.Add(row);
        return row;
    }

    // A value, optionally beside a colour swatch.
    private VisualElement Fact(Func<string> value, string swatch = null)
    {
        VisualElement fact = new VisualElement();
        fact.AddToClassList("bst-fact");
        if (swatch != null)
        {
            VisualElement mark = new VisualElement {pickingMode = PickingMode.Ignore};
            mark.AddToClassList("ll-v3-swatch");
            mark.AddToClassList(swatch);
            fact.Add(mark);
        }
        // The value label wraps and has no style class of its own.
        fact.Add(Text(value, null, true));
        return fact;
    }

    // The text colour class for a rarity.
    private static string RarityStyle(BestiaryRules.Rarity rarity)
    {
        switch (rarity)
        {
            // VeryRare maps to the epic class. Every rarity not listed, Mythic included, maps to
            // legendary.
            case BestiaryRules.Rarity.Common: return "ll-rarity-text--common";
            case BestiaryRules.Rarity.Uncommon: return "ll-rarity-text--uncommon";
            case BestiaryRules.Rarity.Rare: return "ll-rarity-text--rare";
            case BestiaryRules.Rarity.VeryRare: return "ll-rarity-text--epic";
            default: return "ll-rarity-text--legendary";
        }
    }

    private Label Word(BestiaryRules.Rarity rarity, bool shown)
    {
        // When not shown, the word reads as the hidden name and only the base rarity class is
        // added, so no rarity colour gives the rarity away.
        Label label = Text(delegate { return shown ? L(BestiaryRules.Key(rarity), BestiaryRules.WordOf(rarity)) : L(HIDDEN_NAME_KEY, "???"); }, "bst-word");
        label.AddToClassList("ll-rarity-text");
        if (shown)
        {
            label.AddToClassList(RarityStyle(rarity));
        }
        return label;
    }

    // A material's tile; the icon is only shown for a revealed drop.
    private static VisualElement Slot(material.material_translation kind, bool shown)
    {
        // A hidden drop, or no resource database, passes a null icon, and Slot falls back to
        // AtlasIcon.Resolve(null).
        list_of_resourcesDB database = list_of_resourcesDB.instance;
        return Slot("Bestiary/Slot/" + (int)kind,
            shown && database != null ? database.getItemIcon(kind) : null);
    }

    private static VisualElement ItemSlot(int itemId)
    {
        list_of_resourcesDB database = list_of_resourcesDB.instance;
        return Slot("Bestiary/ItemSlot/" + itemId, database != null ? database.getItemIcon(itemId) : null);
    }

    // The inventory's tile without its count, at a fixed size and never
    // pickable or focusable, so it does not interfere with the row button
    // around it.
    private static VisualElement Slot(string name, Sprite icon)
    {
        Button tile = InventoryGridView.BuildCountTile(name, icon != null ? icon : AtlasIcon.Resolve(null), 0, "Items/Tile/Count");
        // The count label is removed when present; the null-conditional call allows a tile without
        // one.
        tile.Q<Label>("Items/Tile/Count")?.RemoveFromHierarchy();
        tile.AddToClassList("items-bag-tile");
        tile.AddToClassList("bst-slot");
        tile.style.width = tile.style.height = tile.style.minWidth = tile.style.minHeight = SLOT_SIZE;
        // The margins are cleared after ApplyFlow, so any inline margins it set go back to the
        // stylesheet values.
        InventoryTilePresentation.ApplyFlow(tile, true, true, false, null, 0f);
        tile.style.marginTop = tile.style.marginRight = tile.style.marginBottom =
            tile.style.marginLeft = StyleKeyword.Null;
        tile.focusable = false;
        tile.pickingMode = PickingMode.Ignore;
        // Each descendant is made non-pickable and non-focusable too, so a press anywhere on the
        // icon goes to the row.
        tile.Query<VisualElement>().ForEach(delegate (VisualElement child)
        {
            child.pickingMode = PickingMode.Ignore;
            child.focusable = false;
        });
        return tile;
    }

    // A material drop row: a revealed drop opens the material's page, a hidden
    // one shows the hidden name.
    private VisualElement DropRow(BestiaryDropEntry drop, int kills, int index)
    {
        BestiaryRules.Rarity rarity = drop.Rarity;
        // A drop flagged Hidden is never shown. Otherwise it is shown in discovery mode, or when
        // BestiaryRules says its rarity is revealed at this kill count.
        bool shown = !drop.Hidden && (model.Discovery || BestiaryRules.IsRarityRevealed(rarity, kills));
        material.material_translation kind = drop.Material;

        VisualElement row;
        string dropName;
        if (shown)
        {
            dropName = "Bestiary/Drop/" + (int)kind;
            Button opens = F3Button(dropName, "bst-drop");
            opens.clicked += delegate { ShowMaterial(kind); };
            row = opens;
        }
        else
        {
            // Hidden rows are named by index, so their names never use the material id.
            dropName = "Bestiary/Drop/hidden-" + index;
            row = new VisualElement {name = dropName};
            row.AddToClassList("ll-v3-row");
            row.AddToClassList("bst-drop");
        }

        VisualElement slot = Slot(kind, shown);
        if (!shown) { slot.name = "Bestiary/Slot/hidden-" + index; }
        row.Add(slot);
        if (shown)
        {
            row.Add(Text(delegate { return L("material.name." + (int)kind, string.Empty); }, "bst-row-name", true));
        }
        else
        {
            // In discovery mode a hidden drop shows the hidden name in its rarity colour;
            // otherwise the plain hidden name.
            row.Add(model.Discovery ? Hidden(rarity, "bst-row-name")
                : Text(delegate { return L(HIDDEN_NAME_KEY, "???"); }, "bst-row-name"));
        }
        // In discovery mode the rarity word is shown even for hidden drops.
        row.Add(Word(rarity, shown || model.Discovery));
        return row;
    }

    // Back from a crafted result to its material, out of a search, or else to
    // the monster page.
    private Button Back()
    {
        Button back = F3Button("Bestiary/Back", "bst-back");
        localization.Bind(back, delegate { return L("ui.back", "Back"); });
        back.clicked += delegate
        {
            // A crafted result was opened from a material page, and shownMaterial still holds that
            // material, so Back returns there.
            if (craftedResult != null)
            {
                ShowMaterial(shownMaterial);
                return;
            }
            // During a search, Back drops the query and the material and item pages, and Refresh
            // returns to browsing.
            if (Searching) { SetQuery(string.Empty); materialShown = false; shownItem = 0; Refresh(); return; }
            // Otherwise Back reopens the current monster's page.
            SelectMonster(monster);
        };
        return back;
    }

    private void BuildItemPage(int itemId)
    {
        VisualElement identity;
        Head(ItemSlot(itemId), delegate { return L(BestiarySearch.ItemKey(itemId), ""); },
            out identity, false);
        if (itemId == 29817)
        {
            // The egg lists its rarities.
            identity.Add(Text(
                delegate { return string.Format(L("ui.bestiary.seed.rarities", "Eggs: {0} / {1} / {2}"),
                    ItemInspectorBlocks.EggRarityName(MinionRules.EggRarity.Normal),
                    ItemInspectorBlocks.EggRarityName(MinionRules.EggRarity.Gold),
                    ItemInspectorBlocks.EggRarityName(MinionRules.EggRarity.Red)); },
                "bst-row-name", true));
        }

        VisualElement monsters = Part(delegate { return L("ui.bestiary.section.frommonsters", "From monsters"); });
        foreach (BestiaryCatalogueEntry entry in model.Catalogue)
        {
            // Only the first slot holding the item counts, and that slot's rarity is shown.
            // Unrevealed monsters are skipped.
            int slot = entry.ItemIds != null ? System.Array.IndexOf(entry.ItemIds, itemId) : -1;
            if (slot < 0 || !model.IsRevealed(entry.MobId)) { continue; }
            monsters.Add(MonsterSource(entry, BestiaryClientModel.ItemRarity(entry, slot)));
        }
        // An empty list reads as NotFoundYet in discovery mode and as the generic "none"
        // otherwise.
        EndPart(monsters, model.Discovery ? (Func<string>)NotFoundYet : null);
    }

    // The lowest fishing level needed for any fish caught with the lure, at
    // most 100.
    private static int HookLevel(int lure)
    {
        // For example, fish needing levels 30 and 45 give 30. A lure with no fish gives 100.
        int level = 100;
        foreach (FishSpecies fish in FishingConfig.GetFishForLure(lure))
        {
            level = Math.Min(level, FishingSkillRules.NeededLevel(fish.ID));
        }
        return level;
    }

    // A material's page: the monsters that drop it, gathering, fishing, what
    // makes it, what it is made into and what it is used in.
    private void BuildMaterialPage(material.material_translation kind)
    {
        VisualElement identity;
        Head(Slot(kind, true), delegate { return L("material.name." + (int)kind, string.Empty); },
            out identity, false);

        VisualElement sources = Part(delegate { return L("ui.bestiary.section.frommonsters", "From monsters"); });
        // Each matching drop adds its own row, so a monster dropping the material twice is listed
        // twice.
        foreach (BestiaryCatalogueEntry entry in model.Catalogue)
        {
            foreach (BestiaryDropEntry drop in model.GetMaterialDrops(entry.MobId))
            {
                if (drop.Hidden || drop.Material != kind) { continue; }
                // Sources not yet revealed to the player are withheld.
                if (!(model.Discovery ? model.IsRevealed(entry.MobId)
                        : BestiaryRules.IsMaterialSourceRevealed(drop.Rarity, model.KillsOf(entry.MobId)))) { continue; }
                sources.Add(MonsterSource(entry, drop.Rarity));
            }
        }

        VisualElement gathered = Part(delegate { return L("ui.bestiary.section.fromgathering", "From gathering"); });
        foreach (GatheringNodeKind node in GatheringNodeKinds.AllWithFibres)
        {
            if (node.Item != kind || node.Id == 2) { continue; }
            // The row reads as the profession's name, the needed level and the named places of the
            // node's maps.
            gathered.Add(Source(delegate { return ProfessionsView.Name(node.Skill.ToString().ToLowerInvariant()) + " "
                + node.NeededLevel + MapList(node.Maps); }));
        }

        VisualElement plucked = Part(delegate { return L("ui.bestiary.section.fromfishing", "From fishing"); });
        foreach (int lure in model.TreasureLuresOf(kind))
        {
            // Each lure that can fish this material up as treasure adds a row with the lowest
            // level needed for that lure.
            int level = HookLevel(lure);
            plucked.Add(Source(delegate { return ProfessionsView.Name("fishing") + " " + level + " · "
                + FishingLocalization.Hook(lure) + " · " + L("ui.fishing.treasure", "Treasure"); }));
        }

        VisualElement made = Part(delegate { return L("ui.bestiary.section.madeby", "Made by"); });
        // Made by collects smelting, tailoring grades, stocks, draughts, alchemy extracts,
        // essences and salvage. Each matching recipe adds a row, so duplicate rows are possible.
        foreach (craftingRecipe recipe in craftingRecipesDatabase.SmeltRecipes)
        {
            if (recipe.material_crafted_result != kind) { continue; }
            AddMadeBy(made, "smithing", recipe.profession_level_required);
        }
        foreach ((string _, material.material_translation __, material.material_translation output, int level, int ___, int ____) in craftingRecipesDatabase.TailoringGrades)
        {
            if (output != kind) { continue; }
            AddMadeBy(made, "tailoring", level);
        }
        foreach ((string _t0, material.material_translation base_, int level, int __, craftingRecipesDatabase.StockColour ___) in craftingRecipesDatabase.StockRecipes(true))
        {
            if (base_ != kind) { continue; }
            AddMadeBy(made, "cooking", level);
        }
        foreach ((craftingRecipesDatabase.StockColour _c, material.material_translation base_, int level, int __, int ___) in craftingRecipesDatabase.DraughtRecipes(true))
        {
            if (base_ != kind) { continue; }
            AddMadeBy(made, "cooking", level);
        }
        // Tiers are tried from 1 while ValidTier holds. A tier whose extract is this material
        // shows the lowest level of the herbs serving it, at most 100.
        for (int tier = 1; AlchemyRules.ValidTier(tier); tier++)
        {
            if (AlchemyRules.Extract(tier) != kind) { continue; }
            int level = 100;
            foreach (AlchemyRules.Herb herb in AlchemyRules.Herbs)
            {
                if (herb.Serves(tier)) { level = Math.Min(level, herb.Level); }
            }
            AddMadeBy(made, "alchemy", level);
        }
        ObjectHelper helper = ObjectHelper.Current;
        // Without the object helper or its recipe list, no essence is found.
        List<craftingRecipe> recipes = helper?.craftingRecipesDatabase?.craftingRecipes_list;
        bool essence = recipes != null && recipes.Exists(delegate (craftingRecipe recipe)
        {
            return CraftingData.IsEssence(recipe) && recipe.material_crafted_result == kind;
        });
        if (essence)
        {
            // Essence shows its alchemy level once essence crafting is shown to
            // the player, and the plain crafting card otherwise.
            if (CraftingData.EssenceShown(helper.PlayerGeneral))
            {
                AddMadeBy(made, "alchemy", 48);
            }
            else { made.Add(Source(delegate { return CraftingSource(); })); }
        }
        // Temper residue always comes from salvage; a bar only while smithing
        // is on at the server and the bar is within the salvage range.
        if (kind == material.material_translation.temper_residue
            || (helper?.Inventory?.PlayerInventory?.SmithingServerOn == true
                && IsSalvageBar(kind)))
        {
            made.Add(Source(delegate { return L("ui.prof.unlock.salvage", "Salvage gear"); }));
        }
        // The EndPart calls set the page order: monsters, gathering, fishing, made by. The
        // monsters section uses NotFoundYet only in discovery mode and only for materials that can
        // drop from monsters.
        EndPart(sources, model.Discovery && BestiaryRules.DropsFromMonsters(kind)
            ? (Func<string>)NotFoundYet : null);
        EndPart(gathered, null);
        EndPart(plucked, null);
        EndPart(made, null);

        // Every material this one is an input for, each row opening the
        // material it makes.
        VisualElement into = Part(delegate { return L("ui.bestiary.section.madeinto", "Made into"); });
        foreach ((string _, material.material_translation input, material.material_translation output, int level, int ___, int ____) in craftingRecipesDatabase.MiningGrades)
        {
            if (input != kind) { continue; }
            AddMadeInto(into, "smithing", level, output);
        }
        foreach ((string _, material.material_translation input, material.material_translation output, int level, int ___, int ____) in craftingRecipesDatabase.TailoringGrades)
        {
            if (input != kind) { continue; }
            AddMadeInto(into, "tailoring", level, output);
        }
        foreach (AlchemyRules.Herb herb in AlchemyRules.Herbs)
        {
            if (herb.Item != kind) { continue; }
            // One row per tier the herb serves. For example, MinTier 2 and MaxTier 4 add three
            // rows, each opening that tier's extract.
            for (int tier = herb.MinTier; tier <= herb.MaxTier; tier++) { AddMadeInto(into, "alchemy", herb.Level, AlchemyRules.Extract(tier)); }
        }
        EndPart(into, null);

        VisualElement used = Part(delegate { return L("ui.bestiary.section.usedin", "Used in"); });
        List<BestiaryUses.Use> uses = BestiaryUses.Of(kind);
        for (int i = 0; i < uses.Count; i++)
        {
            // The use is declared inside the loop, so each row's closure opens its own use.
            BestiaryUses.Use use = uses[i];
            Button row = F3Button("Bestiary/Used/" + i, "bst-drop");
            row.AddToClassList("bst-source");
            row.clicked += delegate { ShowUseResult(use); };
            row.Add(UseSlot(use));
            row.Add(Text(delegate { return UseSkill(use) + " · " + UseName(use); }, "bst-row-name", true));
            used.Add(row);
        }
        EndPart(used, null);
    }

    // A "Made by" row: the profession and the level it needs.
    private void AddMadeBy(VisualElement made, string skill, int level)
    {
        // The row reads as the profession's name followed by the level, and opens nothing.
        made.Add(Source(delegate { return ProfessionsView.Name(skill) + " " + level; }));
    }

    // A "Made into" row that opens the material it makes.
    private void AddMadeInto(VisualElement into, string skill, int level, material.material_translation result)
    {
        Button row = F3Button("Bestiary/Into/" + (int)result, "bst-drop");
        row.AddToClassList("bst-source");
        row.clicked += delegate { ShowMaterial(result); };
        row.Add(Slot(result, true));
        // The row reads as the profession, the level and the resulting material's name.
        row.Add(Text(delegate { return ProfessionsView.Name(skill) + " " + level + " · "
            + L("material.name." + (int)result, ""); }, "bst-row-name", true));
        into.Add(row);
    }

    // The card a source without a profession of its own reads as.
    private static string CraftingSource()
    {
        // The title is read through CraftingData with "Crafting" as the fallback.
        return CraftingData.Text("title", "Crafting");
    }

    // The profession and level of a use, or the crafting card when it has no skill.
    private static string UseSkill(BestiaryUses.Use use)
    {
        // For example, a use with skill and level 12 reads as the profession's name and "12". A
        // level of 0 shows the name alone, and no skill gives the crafting title.
        return use.Skill != null
            ? ProfessionsView.Name(use.Skill) + (use.Level > 0 ? " " + use.Level : string.Empty)
            : CraftingSource();
    }

    // What a use makes: an item's name, a hook's name, an infusion's name or
    // the resulting material's name.
    private static string UseName(BestiaryUses.Use use)
    {
        // The precedence is item, then lure, then infusion, then material. UseSlot follows the
        // same order, so the icon and the name always agree.
        return use.ItemId > 0
            ? L(BestiarySearch.ItemKey(use.ItemId), "")
            : use.Lure > 0
            ? FishingLocalization.Hook(use.Lure)
            : use.Infusion != null
            ? PotionInfusionPresentation.Name(use.Infusion)
            : L("material.name." + (int)use.Result, "");
    }

    private static VisualElement UseSlot(BestiaryUses.Use use)
    {
        // A hook's icon comes from the atlas sprite named after its lure, and an infusion's from
        // its emblem. A missing source gives a null icon and the fallback.
        return use.ItemId > 0 ? ItemSlot(use.ItemId)
            : use.Lure > 0 ? Slot("Bestiary/Hook/" + use.Lure,
                list_of_resourcesDB.instance?.getSpriteFromAllAtlas("fishing_hook_" + use.Lure))
            : use.Infusion != null ? Slot("Bestiary/Infusion/" + use.Infusion.ID,
                PotionInfusionPresentation.Emblem(ObjectHelper.Current?.PlayerGeneral?.potionInfusionData, use.Infusion))
            : Slot(use.Result, true);
    }

    // A material result opens that material's page; an item, hook or infusion
    // result opens a crafted-result page, and an item also opens the item
    // inspector over it.
    private void ShowUseResult(BestiaryUses.Use use)
    {
        // A use that makes only a material opens that material's page instead of a crafted page.
        if (use.ItemId <= 0 && use.Lure <= 0 && use.Infusion == null)
        {
            ShowMaterial(use.Result);
            return;
        }
        if (Searching) { SetQuery(string.Empty); }
        // Set after the search is cleared; Refresh then builds the crafted page, since it takes
        // precedence.
        craftedResult = use;
        Refresh();
        // Only item results also open the inspector; hooks and infusions stop here.
        if (use.ItemId <= 0) { return; }
        Item item = ObjectHelper.Current?.ItemDatabase?.FetchItemByID(use.ItemId);
        if (item == null) { return; }
        // A default inventory entry for the item, so the inspector can build its quick data.
        InventoryItem owned = new InventoryItem(use.ItemId, 0, new System.Collections.Generic.List<int>(), 0, 0, 0, 0, 0, "");
        // The inspector is created once on the window's parent and reused. It is disposed with the
        // view.
        itemDetails = itemDetails ?? new ItemDetailsPanel(root.parent);
        itemDetails.Show(ItemQuickData.Build(item, owned, null), null, null);
    }

    private void BuildCraftedResult(BestiaryUses.Use use)
    {
        VisualElement identity;
        Head(UseSlot(use), delegate { return UseName(use); }, out identity, false);
        // A hook shows its hint and an infusion its range under the name.
        if (use.Lure > 0)
        {
            identity.Add(Text(
                delegate { return FishingLocalization.HookHint(use.Lure); },
                "bst-row-name", true));
        }
        else if (use.Infusion != null)
        {
            identity.Add(Text(delegate { return PotionInfusionPresentation.Range(use.Infusion); }, "bst-row-name", true));
        }

        VisualElement made = Part(delegate { return L("ui.bestiary.section.madeby", "Made by"); });
        made.Add(Source(delegate { return UseSkill(use); }));
        if (use.Lure > 0)
        {
            // The output per craft is shown as at least 1.
            made.Add(Source(delegate { return CraftingData.Text("output", "Output per craft:")
                + " " + Math.Max(1, use.HookAmount); }));
        }
        // With no none text, an empty section would read "none"; here it always has the skill row.
        EndPart(made);
    }

    // Every named place of the scenes, once each, joined by commas after a
    // separator; empty when none has a name.
    private static string MapList(string[] maps)
    {
        // For example, scenes whose names are Forest, Cave and Forest give " · Forest, Cave".
        // Unnamed scenes are skipped, and null or all-unnamed lists give an empty string.
        if (maps == null) { return string.Empty; }
        List<string> names = new List<string>();
        foreach (string scene in maps)
        {
            string word = PlaceName(scene);
            if (word.Length > 0 && !names.Contains(word)) { names.Add(word); }
        }
        return names.Count > 0 ? " · " + string.Join(", ", names) : string.Empty;
    }

    // Whether the material is the bar of a smithing grade between the first
    // rebirth tier and the combat cap.
    private static bool IsSalvageBar(material.material_translation kind)
    {
        // The range runs from the grade of the first rebirth tier to the grade at the combat cap,
        // both included. If low is above high, nothing matches.
        int low = SmithingRules.Grade(TierRewardRules.RebirthTier(0));
        int high = SmithingRules.Grade(DifficultyTable.CombatCap);
        for (int grade = low; grade <= high; grade++)
        {
            if (SmithingRules.BarMaterial(grade, out material.material_translation bar)
                && bar == kind) { return true; }
        }
        return false;
    }

    // A row that opens nothing.
    private VisualElement Source(Func<string> text)
    {
        // Same styling as a drop row, but a plain element, so it is not pickable or clickable and
        // ApplyTouch does not touch it.
        VisualElement row = new VisualElement();
        row.AddToClassList("ll-v3-row");
        row.AddToClassList("bst-drop");
        row.AddToClassList("bst-source");
        row.Add(Text(text, "bst-row-name", true));
        return row;
    }

    // A monster that drops something, with its places and the drop's rarity;
    // it opens the monster's page in the first listed place it lives in.
    private VisualElement MonsterSource(BestiaryCatalogueEntry entry, BestiaryRules.Rarity rarity)
    {
        int mobId = entry.MobId;
        Button row = F3Button("Bestiary/Source/" + mobId, "bst-drop");
        row.AddToClassList("bst-source");
        // The place is set to the first listed scene the monster lives in before SelectMonster.
        // Otherwise BuildBrowse would switch to the place's first monster. If no listed scene
        // matches, the place stays as it is.
        row.clicked += delegate
        {
            foreach (string scene in placeScenes)
            {
                if (entry.MapIds != null && Array.IndexOf(entry.MapIds, scene) >= 0)
                {
                    place = scene;
                    break;
                }
            }
            SelectMonster(mobId);
        };
        row.Add(Text(delegate { return MonsterName(entry) + MapList(entry.MapIds); }, "bst-row-name", true));
        row.Add(Word(rarity, true));
        return row;
    }

    public void Dispose()
    {
        if (disposed) { return; }
        // Set first, so the calls below, and any event they cause, find Refresh closed.
        disposed = true;
        // Gives back the input hold if the search field still had focus.
        ReleaseSearch();
        model.Changed -= Refresh;
        if (itemDetails != null) { itemDetails.Dispose(); }
        localization.Dispose();
        // Removing the tree detaches the pictures, and each releases its own hold. The loop below
        // then hands back the holds Refresh took.
        root.RemoveFromHierarchy();
        foreach (int mobId in heldArt) { MonsterArtLoader.Release(mobId); }
        // Emptied so no id can be released twice.
        heldArt.Clear();
    }
}
