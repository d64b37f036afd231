using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

// NPC store, bank, buyback, sale confirmation, and item selection panel.
public sealed class NpcVendorView : IDisposable
{
    /// <summary>
    /// Physical-pixel size for a bank tile touch target; SizeBankTiles divides it by the panel's
    /// scaledPixelsPerPoint and rounds up, e.g. 53 / 2 = 26.5, so quick.TouchUnits becomes 27
    /// points.
    /// </summary>
    private const float BankTouchPixels = 53f;
    private VisualElement bankControls, bankFooter, bankRarities, bankSort;
    private ScrollView bankGrid;
    private TextField bankSearch;
    private Label bankCapacity, bankExpansionRule;
    private SlotExpansionBlock bankBlock;
    /// <summary>
    /// Caps the empty placeholder wells in both grids, e.g. 100 free slots still draw 40 wells;
    /// ShowBank also uses twice this value (80) as the base capacity at which the gold expansion
    /// button disappears.
    /// </summary>
    private const int BankMaxEmptyWells = 40;
    /// <summary>
    /// bankWellsWanted is set by RenderBank before any trimming; bankColumns and bankRowsFit come
    /// from the last SizeBankTiles measurement and stay 0 until the viewport has a height, which
    /// makes WellsThatFit return the wanted count untrimmed.
    /// </summary>
    private int bankWellsWanted, bankColumns, bankRowsFit;
    private Button bankGold, bankGems, bankRarity, bankDirection, bankMinions;
    /// <summary>
    /// Null until a sort button is pressed; the direction button swaps null for
    /// InventorySort.Keys[0] through DirectionSortKey before flipping the order.
    /// </summary>
    private string bankSortKey;
    /// <summary>
    /// bankSizeQueued lets a burst of geometry events schedule a single SizeBankTiles call;
    /// bankGridShown is the flag IsBankGrid reports, while bank only marks the bank menu or grid
    /// mode.
    /// </summary>
    private bool bankAscending, bankGridShown, bankSizeQueued;
    private int bankCapacityValue;
    /// <summary>
    /// BankMaxSize is passed to the slot expansion block as the upper capacity limit; the two
    /// prices are shown on the gold and gem expansion buttons.
    /// </summary>
    public const int BankGoldPrice = 7500, BankGemPrice = 100, BankMaxSize = 300;
    /// <summary>
    /// The gold and gem ids pick the currency icon and tooltip name on the expansion buttons and
    /// the header coin; BankExpansionItemId is the item whose owned count feeds the expansion
    /// block.
    /// </summary>
    private const int BankGoldItemId = 7700, BankGemItemId = 7701, BankExpansionItemId = craftingRecipesDatabase.BANK_EXPANSION_ITEM;
    /// <summary>
    /// Static, so it is shared by every instance; it is true only while the bank grid is open at a
    /// physical bank NPC, and LeaveBankView, Dispose and ClearBankShown reset it.
    /// </summary>
    public static bool BankShown { get; private set; }
    /// <summary>
    /// True while the search field holds KeyBindManager input for this view, so ReleaseBankSearch
    /// releases the hold once per focus rather than on every call.
    /// </summary>
    private bool bankSearchFocused;
    private const int BankBagTabBag = 0, BankBagTabWorn = 1;
    private VisualElement bankBag;
    private ScrollView bankBagGrid;
    private Label bankBagCount, bankBagHint, bankBagEmpty;
    private Button bankBagBagTab, bankBagWornTab;
    /// <summary>
    /// Holds BankBagTabBag or BankBagTabWorn and selects whether RenderBankBag reads the inventory
    /// list or the equipped list.
    /// </summary>
    private int bankBagTab;
    private bool bankBagShown, bankBagSizeQueued;
    private int bankBagColumns, bankBagRowsFit, bankBagWellsWanted;
    private bool desktop;
    private Button desktopBack;
    private readonly LocalizedVisualTree localization;

    public void ClearBankShown() => BankShown = false;

    public bool IsBankGrid => bankGridShown;
    /// <summary>
    /// One filter state shared by the group chips, search box and rarity list; RenderBank reads
    /// Group, Search and Rarity from it on every render.
    /// </summary>
    private readonly InventoryGridView.FilterState bankFilter = new InventoryGridView.FilterState();
    /// <summary>
    /// Unfiltered bank contents with nulls removed; the capacity label, the empty-well count and
    /// stale-tile removal all work from this list, not from the filtered entries.
    /// </summary>
    private readonly List<InventoryItem> bankItems = new List<InventoryItem>();
    /// <summary>
    /// Tiles keyed by itemUniqueID, so a re-sort or filter change moves and updates existing
    /// buttons instead of rebuilding them.
    /// </summary>
    private readonly Dictionary<int, Button> bankTiles = new Dictionary<int, Button>();
    private readonly List<VisualElement> bankWells = new List<VisualElement>();
    /// <summary>
    /// Starts at -1 so the first ShowBankWells call is never skipped by its "count unchanged"
    /// check, even when zero wells are wanted; the bag counter below works the same way.
    /// </summary>
    private int bankWellsShown = -1;
    private int bankBagWellsShown = -1;
    private readonly List<InventoryItem> bankBagItems = new List<InventoryItem>();
    private readonly Dictionary<int, Button> bankBagTiles = new Dictionary<int, Button>();
    private readonly List<Button> bankBagRows = new List<Button>();
    private readonly List<VisualElement> bankBagWells = new List<VisualElement>();
    private float desktopScale = 1f;
    /// <summary>
    /// Formats with the current culture's group separator, e.g. 7500 becomes "+7,500" under an
    /// English culture.
    /// </summary>
    public static string BankPriceText(int price) => "+" + price.ToString("N0");

    // Every piece of inventory becomes a grid tile (clothing/weapons/cosmetics too).
    public void ShowBank(List<InventoryItem> values, int capacity, int baseCapacity)
    {
        // EnsureBankControls returns at once when bankGrid already exists, so the search, chips,
        // grid and footer are built only on the first bank opening.
        EnsureBankControls();
        // Setting bankGridShown switches Select, the quick-card actions, the buy button and
        // PlaceNotice into their bank behaviour through IsBankGrid.
        bankGridShown = bank = true;
        // Opening the grid away from a physical bank NPC leaves BankShown false and also hides the
        // Minions button below.
        BankShown = IsAtBankNpc(helper);
        buyback = false;
        // Re-docks the quick card in the detail column before tiles exist, so a card left floating
        // from the store list cannot stay open over the grid.
        DockCard();
        // Copies the caller's list minus nulls; later changes to that list do not reach the grid
        // until ShowBank runs again.
        bankItems.Clear(); bankItems.AddRange(values.Where(i => i != null));
        Root.RemoveFromClassList("vendor-shop");
        Root.RemoveFromClassList("vendor-menu");
        Root.AddToClassList("vendor-bank");
        Visible(store, true); Visible(menu, false); Visible(back, true);
        Visible(details, false);
        // Built after the details column is hidden, because EnsureBankBag inserts the bag directly
        // before details inside vendor-body.
        EnsureBankBag();
        Visible(Root.Q("vendor-list-heading"), false); Visible(list, false);
        Visible(bankControls, true); Visible(bankGrid, true); Visible(bankFooter, true);
        Visible(bankBag, true);
        ShowBankBag();
        localization.Bind(title, "ui.bank", "Bank");
        bankCapacityValue = capacity;
        // Needs bankCapacityValue assigned on the line above and bankItems already filled, since
        // both go into the label text and the full marker.
        RefreshBankCapacity();
        bankCapacity.tooltip = Text("ui.bank", "Bank");
        // With the tailoring_v1 feature on, the gold and gem expansion buttons are replaced by the
        // slot expansion block.
        var ascension = helper?.PlayerGeneral?.FeatureOn("tailoring_v1") == true;
        Visible(bankMinions, ShouldShowBankMinions(helper));
        // Gold expansion stays available only while the feature is off and the base capacity is
        // below 80, e.g. base 60 shows it and base 80 hides it regardless of the current capacity.
        Visible(bankGold, !ascension && baseCapacity < BankMaxEmptyWells * 2);
        Visible(bankExpansionRule, false);
        Visible(bankGems, !ascension);
        Visible(bankBlock.Root, ascension);
        Visible(bankBlock.Note, false);
        // The block receives the current capacity, the 300-slot limit and how many expansion items
        // the player owns.
        bankBlock.Update(capacity, BankMaxSize, SlotExpansionBlock.Owned(BankExpansionItemId));
        bankBlock.Layout(1f, true);
        bankBlock.Root.style.flexShrink = 1f; bankBlock.Root.style.flexWrap = Wrap.Wrap;
        // Rendered last so the empty-well count sees the new capacity and items.
        RenderBank();
    }

    /// <summary>
    /// Reverses ShowBank's layout and is called first by ShowMenu and ShowEntries, so every switch
    /// away from the grid passes through here.
    /// </summary>
    private void LeaveBankView() {
        // The touch floor was set for bank tiles by SizeBankTiles, so it is cleared only when the
        // grid was actually showing.
        if (bankGridShown) { quick.TouchUnits = 0f; quick.HideCard(); }
        bankGridShown = false;
        BankShown = false;
        Root.RemoveFromClassList("vendor-bank");
        HideBankBag();
        // These controls are null until the bank has been opened once, hence the per-element null
        // check.
        foreach (var element in new VisualElement[] { bankControls, bankGrid, bankFooter, bankRarities })
            if (element != null) Visible(element, false);
        if (bankBlock != null) Visible(bankBlock.Note, false);
        Visible(Root.Q("vendor-list-heading"), true);
        Visible(list, true);
        Visible(details, true);
        // Drops the keyboard hold if the search box still had focus when the view changed.
        ReleaseBankSearch();
    }

    // Filter chips, search and a slot counter; Minions are feature-gated and visible only at the Bank NPC.
    private void EnsureBankControls()
    {
        if (bankGrid != null) return;
        var catalog = Root.Q("vendor-catalog");
        bankControls = Box("bank-controls", "bank-controls");
        // Inserted at index 0 of the catalog so the controls sit above the list heading, list and
        // empty label.
        catalog.Insert(0, bankControls);
        var groups = Box("bank-groups", "bank-control-row"); bankControls.Add(groups);
        // Indexed by the same position as InventoryGridView.Filters in the loop below, so this
        // array needs at least as many entries as Filters.
        var groupKeys = new[] { "ui.temper.rail.filter.all", "ui.beta.gear",
            "ui.inventory.equipped.skills.menu", "ui.items.filter.other" };
        for (var g = 0; g < InventoryGridView.Filters.Length; g++)
        {
            // A per-iteration copy so each chip's lambdas use their own index instead of the
            // loop's final value.
            var index = g;
            groups.Add(Button("bank-group-" + g, () => Text(groupKeys[index], InventoryGridView.Filters[index]),
                () => { bankFilter.Group = index; ApplyBankFilter(); }, "bank-group"));
        }
        // The third group chip is created but hidden, so Group 2 cannot be chosen from this row.
        Visible(groups.Q("bank-group-2"), false);
        var toolbar = Box("bank-toolbar", "bank-control-row");
        bankControls.Add(toolbar);
        bankSearch = new TextField { name = "bank-search" };
        bankSearch.AddToClassList("bank-search");
        bankSearch.textEdition.placeholder = Text("ui.search", "Search") + "...";
        // Every keystroke updates the shared filter and re-renders, which also scrolls back to the
        // top.
        bankSearch.RegisterValueChangedCallback(e => { bankFilter.Search = e.newValue; ApplyBankFilter(); });
        bankSearch.RegisterCallback<FocusInEvent>(_ => {
            bankSearchFocused = true;
            // Holds input for this view so key bindings do not react while typing; the hold is
            // returned by ReleaseBankSearch on focus out, detach, SuspendInput, LeaveBankView or
            // Dispose.
            KeyBindManager.HoldInput(this);
        });
        bankSearch.RegisterCallback<FocusOutEvent>(_ => ReleaseBankSearch());
        bankSearch.RegisterCallback<DetachFromPanelEvent>(_ => ReleaseBankSearch());
        toolbar.Add(bankSearch);
        bankRarity = Button("bank-rarity", () => RarityToggleText(-1), () =>
        {
            // Places the rarity dropdown directly under the toolbar by converting the toolbar's
            // bottom-left world point into the catalog's local space.
            bankRarities.style.top = catalog.WorldToLocal(new Vector2(toolbar.worldBound.xMin, toolbar.worldBound.yMax)).y;
            // Acts as a toggle: the list opens when hidden and closes when shown.
            Visible(bankRarities, bankRarities.style.display.value == DisplayStyle.None);
        }, "bank-filter");
        toolbar.Add(bankRarity);
        toolbar.Add(Button("bank-sort-toggle", () => Text("ui.items.sort", "Sort"),
            () => Visible(bankSort, bankSort.style.display.value == DisplayStyle.None), "bank-filter"));
        bankSort = Box("bank-sort", "bank-control-row");
        bankControls.Add(bankSort);
        Visible(bankSort, false);
        // English fallback labels matched by position to InventorySort.Keys, so the array needs at
        // least as many entries as Keys.
        var sortLabels = new[] { "Level", "Rarity", "Quality", "Type", "Class" };
        for (var k = 0; k < InventorySort.Keys.Length; k++)
        {
            var key = InventorySort.Keys[k];
            int k2 = k;
            // A key K yields the button name "bank-sort-K", which RenderBank compares with
            // bankSortKey to highlight the active sort, and the lowercased key forms the
            // localization key.
            bankSort.Add(Button("bank-sort-" + key, () => Text("ui.inventory.sort." + key.ToLowerInvariant(), sortLabels[k2]),
                () => { bankSortKey = key; ApplyBankFilter(); }, "bank-sort-key"));
        }
        // The fixed down arrow is the initial text only; RenderBank rebinds it from bankAscending
        // after every render.
        bankDirection = Button("bank-sort-direction", () => "↓", () =>
        {
            // Toggling direction with no key chosen yet first selects InventorySort.Keys[0], so
            // the flip always applies to a concrete sort.
            bankSortKey = DirectionSortKey(bankSortKey);
            bankAscending = !bankAscending;
            ApplyBankFilter();
        }, "bank-direction");
        bankSort.Add(bankDirection);
        bankGrid = new ScrollView(ScrollViewMode.Vertical) { name = "bank-grid" };
        bankGrid.AddToClassList("bank-grid");
        bankGrid.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        InventoryPresentation.SlimScroll(bankGrid, 1f);
        // Several geometry events in one frame schedule one SizeBankTiles call; the flag is
        // cleared inside the scheduled callback before resizing.
        bankGrid.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => {
            if (bankSizeQueued) return;
            bankSizeQueued = true;
            bankGrid.schedule.Execute(() => {
                bankSizeQueued = false;
                SizeBankTiles();
            });
        });
        // First layout pass can read a slightly wrong grid width; re-measure once attached.
        bankGrid.RegisterCallback<AttachToPanelEvent>(_ => { ItemsUiFlags.DetailedSlotsChanged += RefreshBankSlots; RefreshBankSlots(); });
        bankGrid.RegisterCallback<DetachFromPanelEvent>(_ => ItemsUiFlags.DetailedSlotsChanged -= RefreshBankSlots);
        catalog.Add(bankGrid);
        bankFooter = Box("bank-footer", "bank-control-row");
        catalog.Add(bankFooter);
        // Starts blank; RefreshBankCapacity binds the real count text each time the bank is shown.
        bankCapacity = Label("bank-capacity", () => "", "bank-capacity");
        bankFooter.Add(bankCapacity);
        // OpenMinions checks the feature and bank NPC gate again, so a stale visible button cannot
        // open the window elsewhere.
        bankMinions = Button("bank-minions", () => Text("ui.minions.title", "Minions"), OpenMinions, "bank-minions");
        bankFooter.Add(bankMinions);
        bankExpansionRule = new Label { name = "bank-expansion-rule" };
        bankExpansionRule.AddToClassList("vendor-balance");
        bankExpansionRule.style.whiteSpace = WhiteSpace.Normal;
        bankExpansionRule.style.flexShrink = 1f;
        MenuTextStyles.SetFontSize(bankExpansionRule, 16f, 0f);
        localization.Bind(bankExpansionRule, "ui.tailoring.bank.help", "Use a Bank Expansion from your bag to add slots.");
        bankFooter.Add(bankExpansionRule);
        // Both expansion buttons only route an action name; the purchase and capacity change
        // happen in the caller, which then calls ShowBank again.
        bankGold = BankExpansion("bank-expand-gold", "expand-bank-gold", BankGoldItemId, BankGoldPrice);
        bankFooter.Add(bankGold);
        bankGems = BankExpansion("bank-expand-gems", "expand-bank-gems", BankGemItemId, BankGemPrice);
        bankFooter.Add(bankGems);
        // The tailoring block's action goes to the same "expand-bank-gems" route as the gem
        // button.
        bankBlock = new SlotExpansionBlock("bank-tailoring", null, BankGemPrice,
            BankExpansionItemId, () => route("expand-bank-gems"));
        bankFooter.Add(bankBlock.Root);
        // The note is parented to the catalog rather than the footer; ShowBank and LeaveBankView
        // keep it hidden.
        catalog.Add(bankBlock.Note);
        bankRarities = Box("bank-rarities", "bank-rarities");
        catalog.Add(bankRarities);
        Visible(bankRarities, false);
        // Rarity is NOT sort order: these options only filter.
        for (var r = 0; r < InventoryGridView.Rarities.Length; r++)
        {
            // Chip r filters rarity r - 1, so the first chip is -1 (All) and, for example, chip 3
            // sets Rarity 2 and is labelled with Rarities[3].
            var rarity = r - 1;
            bankRarities.Add(Button("bank-rarity-" + rarity, () => RarityName(rarity),
                () =>
                {
                    bankFilter.Rarity = rarity;
                    // Rebinds the toggle so its caption shows the chosen rarity, or "Rarity" again
                    // for All.
                    localization.Bind(bankRarity, () => RarityToggleText(bankFilter.Rarity));
                    Visible(bankRarities, false);
                    ApplyBankFilter();
                }, "bank-rarity-choice"));
        }
        localization.Bind(bankRarity, () => RarityToggleText(bankFilter.Rarity));
        foreach (var toolbarElement in new VisualElement[] { bankControls, bankFooter, bankRarities }) UseV3Buttons(toolbarElement);
        // Trickle-down runs before the target's own handlers; presses on the list or its toggle
        // are excluded, leaving the toggle's click to open or close it, and any other press closes
        // the list.
        Root.RegisterCallback<PointerDownEvent>(e =>
        {
            if (!KeepsRarityListOpen(e.target as VisualElement, bankRarities, bankRarity)) Visible(bankRarities, false);
        }, TrickleDown.TrickleDown);
    }


    /// <summary>
    /// Any missing link in the chain yields false.
    /// </summary>
    public static bool IsAtBankNpc(ObjectHelper helper) => helper?.Inventory?.IsAtPhysicalBankNpc == true;

    /// <summary>
    /// Requires both the minions_window feature and a physical bank NPC; a null helper yields
    /// false.
    /// </summary>
    public static bool ShouldShowBankMinions(ObjectHelper helper) => helper?.PlayerGeneral?.FeatureOn("minions_window") == true && IsAtBankNpc(helper);

    internal void OpenMinions()
    {
        if (!ShouldShowBankMinions(helper)) return;
        var owner = helper;
        // Leaves the vendor before opening the minion window on its Bank tab, passing the same
        // helper to both calls.
        NpcVendorController.Leave(owner);
        MinionWindowController.TryOpen(owner, false, MinionWindowView.Tab.Bank);
    }

    // Registers the shared tactile class on every button in one completed panel scope.
    public static void UseV3Buttons(VisualElement scope)
    {
        // Snapshots the buttons present at call time, so buttons added later need another call, as
        // EnsureBankBag does for its tabs.
        foreach (var button in scope.Query<Button>().ToList())
        {
            var element = button as VisualElement;
            element.AddToClassList("ll-btn");
            element.AddToClassList("ll-v3-button");
        }
    }

    // Explicit selection is the active filter/sort display state, independent of hover.
    private static void Tab(VisualElement button, bool on)
    {
        // Both selection classes are switched together so the bank and shared tab styles stay in
        // step.
        button.EnableInClassList("bank-selected", on);
        button.EnableInClassList("ll-tab-selected", on);
    }

    private void RefreshBankCapacity()
    {
        // Marked full when the count reaches or passes capacity, e.g. 40 / 40 or 41 / 40.
        bankCapacity.EnableInClassList("bank-full", bankItems.Count >= bankCapacityValue);
        localization.Bind(bankCapacity, () => BankCapacityText(bankItems.Count, bankCapacityValue));
    }

    /// <summary>
    /// For count 12 and capacity 40 this gives "Bank 12 / 40"; at 40 / 40 it appends " · Bank is
    /// full" (English fallback text).
    /// </summary>
    public static string BankCapacityText(int count, int capacity) =>
        Text("ui.bank", "Bank") + " " + count + " / " + capacity
        + (count >= capacity ? " · " + Text("ui.bank.full", "Bank is full") : "");

    /// <summary>
    /// A null target returns false; Contains also matches descendants, so presses on a chip's inner
    /// label keep the list open.
    /// </summary>
    public static bool KeepsRarityListOpen(VisualElement target, VisualElement list, VisualElement toggle) =>
        target != null && (target == list || target == toggle || list.Contains(target) || toggle.Contains(target));

    public void SuspendInput()
    {
        // bankSearch and bankRarities stay null until the bank grid is first built, so both are
        // null-checked here.
        bankSearch?.Blur();
        ReleaseBankSearch();
        if (bankRarities != null) Visible(bankRarities, false);
    }

    // Dispose is the final guarantee for a removed panel that still owns the text request.
    private void ReleaseBankSearch()
    {
        // Returns early when no hold is held, so repeated calls from focus out, detach and Dispose
        // release input once.
        if (!bankSearchFocused) return;
        bankSearchFocused = false;
        KeyBindManager.ReleaseInput(this, true);
    }

    // Empty value restores the Rarity label; the chips already carry their own color.
    public static string RarityToggleText(int rarity) => rarity < 0
        ? Text("ui.inventory.sort.rarity", "Rarity") : RarityName(rarity);

    // Reuses the legacy Item.Rarity wire value plus the grid's display names: -1 all / 0-5 rarity.
    private static string RarityName(int rarity) =>
        rarity < 0 ? Text("ui.temper.rail.filter.all", "All")
            : Text("ui.items.rarity." + InventoryGridView.Rarities[rarity + 1].ToLowerInvariant(), InventoryGridView.Rarities[rarity + 1]);

    private Button BankExpansion(string name, string action, int currency, int price)
    {
        // The button's own text is empty; the price label and currency icon added below make up
        // its content.
        var button = Button(name, () => "", () => route(action), "bank-expansion");
        void Tip() => button.tooltip = Text("ui.bank", "Bank") + " · " + Text("item.name." + currency,
            currency == BankGoldItemId ? "Gold" : "Gems");
        // The bound lambda runs Tip for its side effect and returns an empty string, so each
        // localization refresh re-translates the tooltip while the button text stays blank.
        Tip(); localization.Bind(button, () => { Tip(); return ""; });
        var icon = Box(name + "-icon", "bank-currency");
        // The icon and price label ignore picking so presses land on the button and trigger its
        // route.
        icon.pickingMode = PickingMode.Ignore;
        Art(icon, helper.list_of_resourcesDB.getItemIcon(helper.ItemDatabase.FetchItemByID(currency)));
        button.Add(new Label(BankPriceText(price)) { pickingMode = PickingMode.Ignore });
        button.Add(icon);
        return button;
    }

    public static string DirectionSortKey(string key) => key ?? InventorySort.Keys[0];

    // Re-sorts/refilters client-side.
    private void ApplyBankFilter()
    {
        // Jumps back to the top so the start of the new filtered or re-sorted result is visible.
        bankGrid.scrollOffset = Vector2.zero;
        RenderBank();
    }

    private void RenderBank()
    {
        // The whole bank is ordered before filtering, so entries keeps the chosen order among the
        // items that match.
        var ordered = InventorySort.Order(bankItems, bankSortKey, bankAscending);
        // entries and rows are shared with the store list; in bank mode they hold the matching
        // bank items and their tiles, which Select, ShowSelectedCard and RefreshLocalizedDetails
        // then index.
        entries.Clear();
        rows.Clear();
        entries.AddRange(ordered.Where(i => InventoryGridView.Matches(helper.ItemDatabase.FetchItemByID(i.itemID), i, bankFilter))
            .Select(i => new Entry { Item = helper.ItemDatabase.FetchItemByID(i.itemID), Instance = i }));
        // Keyed tile reuse so a 300-item sort does not tear down and rebuild the whole grid.
        foreach (var tile in bankTiles.Values) Visible(tile, false);
        // Each matching entry gets its tile updated, shown and placed at position i, while
        // unmatched tiles stay hidden from the loop above.
        for (var i = 0; i < entries.Count; i++)
        {
            var instance = entries[i].Instance;
            var id = instance.itemUniqueID;
            // A tile is built once per unique item id and appended; later renders reuse it and
            // only refresh its content.
            if (!bankTiles.TryGetValue(id, out var tile))
            {
                tile = InventoryGridView.BuildTile(instance, "bank-item-" + id, helper.ItemDatabase.FetchItemByID);
                tile.AddToClassList("bank-item"); tile.AddToClassList("items-bag-tile");
                tile.clicked += () => TapBankTile(id);
                bankTiles.Add(id, tile);
                bankGrid.Add(tile);
            }
            InventoryGridView.UpdateTile(tile, instance, helper.ItemDatabase.FetchItemByID);
            Visible(tile, true);
            tile.tooltip = Text("item.name." + entries[i].Item.ItemID, entries[i].Item.ItemID.ToString());
            var order = bankGrid.contentContainer;
            // Moves a tile only when it is not already at index i, e.g. tiles already ordered A, B
            // for entries A, B are left in place.
            if (i >= order.childCount || order[i] != tile) bankGrid.Insert(i, tile);
            rows.Add(tile);
        }
        // Drop tiles for items that left the bank.
        var held = new HashSet<int>(bankItems.Select(i => i.itemUniqueID));
        // Stale means gone from bankItems, not merely filtered out, so hidden tiles of filtered
        // items survive for reuse.
        foreach (var stale in bankTiles.Keys.Where(id => !held.Contains(id)).ToArray())
        {
            bankTiles[stale].RemoveFromHierarchy();
            bankTiles.Remove(stale);
        }
        // Empty-slot count = capacity - items in this view (unfiltered view shows every unused slot).
        var unfiltered = bankFilter.Group == 0 && string.IsNullOrEmpty(bankFilter.Search) && bankFilter.Rarity < 0;
        // Capacity 40 with 12 items gives 28 wells, 100 with 10 gives 90 clamped to 40, and any
        // active group, search or rarity filter gives 0.
        bankWellsWanted = unfiltered ? Mathf.Clamp(bankCapacityValue - bankItems.Count, 0, BankMaxEmptyWells) : 0;
        // The wanted count is then trimmed so wells only fill the rows that fit the measured
        // viewport.
        var wells = ShowBankWells(BankWellsThatFit(bankWellsWanted));
        // The empty label appears only when no tile matches and no well is drawn, e.g. a full bank
        // with a search that matches nothing.
        Visible(empty, entries.Count == 0 && wells == 0);
        // The text distinguishes an empty bank from a filter with no matches.
        localization.Bind(empty, () => bankItems.Count == 0
            ? Text("ui.vendor.bank.empty", "No items in the bank.")
            : Text("ui.items.search.empty", "No matching items."));
        // Highlights the active group chip, sort key and rarity chip from the current filter state
        // after every render.
        for (var g = 0; g < InventoryGridView.Filters.Length; g++) Tab(Root.Q("bank-group-" + g), bankFilter.Group == g);
        foreach (var sort in bankSort.Children().OfType<Button>()) Tab(sort, sort.name == "bank-sort-" + bankSortKey);
        foreach (var rarity in bankRarities.Children().OfType<Button>()) Tab(rarity, rarity.name == "bank-rarity-" + bankFilter.Rarity);
        localization.Bind(bankDirection, () => bankAscending ? "↑" : "↓");
        // Clears the selection after each render because entry indexes may have moved.
        Select(-1);
    }

    private void RefreshBankSlots()
    {
        // Does nothing once the grid has been left; otherwise resizes tiles and redraws an open
        // legend so it reflects the new slot style.
        if (!bankGridShown) return;
        SizeBankTiles();
        if (quick.LegendOpen) quick.ShowLegend();
    }

    // Only the whole rows that fit the grid viewport, so empty wells never spill past it.
    private int BankWellsThatFit(int wanted) => WellsThatFit(wanted, bankColumns, bankRowsFit, entries.Count);

    /// <summary>
    /// Unmeasured grids return the wanted count unchanged; otherwise wells fill the free cells of
    /// the visible rows, e.g. 5 columns × 4 rows with 12 items allows min(28, 8) = 8, and with 25
    /// items allows 0.
    /// </summary>
    private static int WellsThatFit(int wanted, int columns, int rowsFit, int items) =>
        columns <= 0 || rowsFit <= 0 ? wanted : Mathf.Min(wanted, Mathf.Max(0, columns * rowsFit - items));

    // Fit the start of the whole rows, including the marker reserved above the content border.
    public static int BankRowsThatFit(float height, float clearance, float size, float gap) =>
        Mathf.Max(1, Mathf.FloorToInt((height - clearance) / (size + gap) + 0.001f));

    /// <summary>
    /// Removes the scrollbar width and the clearance on both sides, e.g. 400 − 10 − 2 × 3 = 384.
    /// </summary>
    public static float BankGridWidth(float scrollViewWidth, float scrollBarWidth, float clearance) =>
        scrollViewWidth - scrollBarWidth - 2f * clearance;

    /// <summary>
    /// Each column needs a tile plus its gap, e.g. 384 / (52 + 8) = 6.4 gives 6 columns; the result
    /// is at least 1.
    /// </summary>
    public static int GridColumns(float width, float minimum, float gap) =>
        Mathf.Max(1, Mathf.FloorToInt(width / (minimum + gap)));

    /// <summary>
    /// Snaps the tile side down to whole device pixels, e.g. width 385, gap 8, 6 columns at scale
    /// 1.5: (385 − 48) / 6 = 56.17, × 1.5 = 84.25, floored to 84, / 1.5 = 56; a nonpositive scale
    /// is treated as 1.
    /// </summary>
    public static float GridTileSide(float width, float gap, int columns, float pixelScale)
    {
        var scale = pixelScale > 0f ? pixelScale : 1f;
        return Mathf.Floor(((width - gap * columns) / columns) * scale) / scale;
    }

    private int ShowBankWells(int wells)
    {
        // Skips work when the visible well count is unchanged since the last call.
        if (wells == bankWellsShown) return wells;
        bankWellsShown = wells;
        // Wells are created lazily and kept; surplus wells are hidden rather than removed.
        while (bankWells.Count < wells)
        {
            var well = InventoryBackpackGridLayout.CreateEmptyWell();
            well.name = "bank-empty-" + bankWells.Count;
            bankWells.Add(well);
        }
        for (var i = 0; i < bankWells.Count; i++)
        {
            var well = bankWells[i];
            if (i >= wells) { Visible(well, false); continue; }
            if (well.parent != bankGrid.contentContainer) bankGrid.Add(well);
            // BringToFront moves each visible well to the end of the grid content, after the item
            // tiles that RenderBank inserts at the front.
            well.BringToFront();
            Visible(well, true);
        }
        return wells;
    }

    private void SizeBankTiles()
    {
        // Waits until the grid is shown and its viewport has a positive width; the negated
        // comparison also rejects a NaN width.
        if (!bankGridShown || !(bankGrid.contentViewport.contentRect.width > 0f)) return;
        var scale = bankGrid.panel?.scaledPixelsPerPoint ?? 0f;
        // With no panel scale available the touch floor is cleared to 0.
        quick.TouchUnits = scale > 0f ? Mathf.Ceil(BankTouchPixels / scale) : 0f;
        var width = BankGridWidth(bankGrid.contentRect.width, bankGrid.verticalScroller.style.width.value.value,
            DesktopToken("--bank-marker-clearance", 3f));
        // Minimum tile width comes from the --bank-tile token, else 76 on desktop or 52 elsewhere,
        // and is raised to the touch floor.
        var minimum = Mathf.Max(DesktopToken("--bank-tile", desktop ? 76 : 52), quick.TouchUnits);
        var gap = DesktopToken("--bank-gap", 8f);
        var columns = GridColumns(width, minimum, gap);
        var pixel = scale > 0f ? scale : 1f;
        // Columns were counted with the raw gap; the gap used for sizing is snapped to at least
        // one whole device pixel, e.g. 8 at scale 1.5 stays 8 (12 px), while 0.3 at scale 1
        // becomes 1.
        gap = Mathf.Max(1f, Mathf.Round(gap * pixel)) / pixel;
        var side = GridTileSide(width, gap, columns, pixel);
        // A nonpositive side, e.g. columns whose gaps exceed the width, stops before any style is
        // written.
        if (side <= 0f) return;
        var height = bankGrid.contentViewport.contentRect.height;
        // Row count and well trimming are updated only once the viewport has a real height;
        // earlier passes keep the previous measurement.
        if (height > 1f)
        {
            bankColumns = columns;
            bankRowsFit = BankRowsThatFit(height, DesktopToken("--bank-marker-clearance", 3f), side, gap);
            ShowBankWells(BankWellsThatFit(bankWellsWanted));
        }
        // rows holds only the tiles placed by the last RenderBank, so hidden filtered tiles keep
        // their old sizes until they reappear.
        foreach (var tile in rows)
        {
            tile.style.width = side;
            tile.style.marginRight = tile.style.marginBottom = gap;
            InventoryTilePresentation.ApplyFlow(tile, true, false, false, null, 0f);
        }
        // Wells are sized square with the same side and gap as the item tiles.
        foreach (var well in bankWells)
        {
            well.style.width = well.style.height = side;
            well.style.marginRight = well.style.marginBottom = gap;
        }
    }

    /// <summary>
    /// Set by a bank or bag tile tap immediately before its route call, so the caller can read
    /// which item to move.
    /// </summary>
    public InventoryItem PendingBankMove { get; private set; }

    /// <summary>
    /// Returns the parked item and clears it, so a second call returns false until another tile is
    /// tapped.
    /// </summary>
    public bool TakePendingBankMove(out InventoryItem item)
    {
        item = PendingBankMove;
        PendingBankMove = null;
        return item != null;
    }

    // The player's bag beside the bank grid: tapping a bag tile deposits it.
    private void EnsureBankBag()
    {
        // Built once, and only when the vendor-body container exists to host it.
        if (bankBag != null || Root.Q("vendor-body") == null) return;
        bankBag = Box("bank-bag", "vendor-details");
        bankBag.AddToClassList("bank-bag");
        var tabs = Box("bank-bag-tabs", "bank-bag-tabs");
        bankBag.Add(tabs);
        bankBagBagTab = Button("bank-bag-tab-bag", () => Text("ui.bag", "Bag"), () => SetBankBagTab(BankBagTabBag), "bank-bag-tab");
        bankBagWornTab = Button("bank-bag-tab-worn", () => Text("ui.equipment", "Equipment"), () => SetBankBagTab(BankBagTabWorn), "bank-bag-tab");
        tabs.Add(bankBagBagTab);
        tabs.Add(bankBagWornTab);
        bankBagCount = Label("bank-bag-count", () => "", "bank-bag-count");
        bankBagCount.AddToClassList("vendor-list-price");
        tabs.Add(bankBagCount);
        // Starts with the bag hint; RenderBankBag rebinds hint, empty text and counter for the
        // active tab on each render.
        bankBagHint = Label("bank-bag-hint", BankBagHintText, "bank-bag-hint");
        bankBagHint.AddToClassList("vendor-rule");
        bankBag.Add(bankBagHint);
        bankBagGrid = new ScrollView(ScrollViewMode.Vertical) { name = "bank-bag-grid" };
        bankBagGrid.AddToClassList("bank-grid");
        bankBagGrid.AddToClassList("bank-bag-grid");
        bankBagGrid.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        InventoryPresentation.SlimScroll(bankBagGrid, 1f);
        bankBagGrid.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => {
            if (bankBagSizeQueued) return;
            bankBagSizeQueued = true;
            bankBagGrid.schedule.Execute(() => {
                bankBagSizeQueued = false;
                SizeBankBagTiles();
            });
        });
        bankBagGrid.RegisterCallback<AttachToPanelEvent>(_ => { ItemsUiFlags.DetailedSlotsChanged += RefreshBankBagSlots; RefreshBankBagSlots(); });
        bankBagGrid.RegisterCallback<DetachFromPanelEvent>(_ => ItemsUiFlags.DetailedSlotsChanged -= RefreshBankBagSlots);
        bankBag.Add(bankBagGrid);
        bankBagEmpty = Label("bank-bag-empty", BankBagEmptyText, "vendor-empty");
        bankBag.Add(bankBagEmpty);
        UseV3Buttons(tabs);
        var body = Root.Q("vendor-body");
        // Placed immediately before the details column inside vendor-body, so it occupies that
        // column while details is hidden.
        body.Insert(body.IndexOf(details), bankBag);
        Visible(bankBag, false);
    }

    private void SetBankBagTab(int tab)
    {
        bankBagTab = tab;
        RenderBankBag();
    }

    private static string BankBagHintText() => Text("ui.bank.bag.hint", "Tap an item to move it.");

    private static string BankBagEmptyText() => Text("ui.tradepost.text.your.bag.is.empty.sentence", "Your bag is empty.");

    private string BankBagWornEmptyText() => Text("ui.bank.worn.empty", "Nothing is worn.");

    private string BankBagWornHintText() => Text("ui.bank.worn.hint", "Take a piece off in your bag before you store it.");

    private int BankBagCapacity()
    {
        // Uses the inventory's size clamped at 0 when PlayerInventory is present, otherwise the
        // current list length, otherwise 0.
        if (helper?.Inventory?.PlayerInventory != null) return Mathf.Max(0, helper.Inventory.PlayerInventory.invSize);
        return helper?.Inventory?.InventoryList?.Count ?? 0;
    }

    private void ShowBankBag()
    {
        bankBagShown = true;
        // Removing before adding keeps a single subscription when ShowBank runs repeatedly.
        Inventory.ListsChanged -= RenderBankBag;
        Inventory.ListsChanged += RenderBankBag;
        RenderBankBag();
    }

    private void HideBankBag()
    {
        bankBagShown = false;
        Inventory.ListsChanged -= RenderBankBag;
        if (bankBag != null) Visible(bankBag, false);
        quick?.HideCard();
    }

    private void RenderBankBag()
    {
        // Ignores inventory change events while the bag panel is hidden or not yet built.
        if (bankBag == null || !bankBagShown) return;
        var inventory = helper != null ? helper.Inventory : null;
        // A null helper or inventory leaves source null and renders an empty list.
        var source = inventory == null ? null : bankBagTab == BankBagTabWorn ? inventory.EquippedList : inventory.InventoryList;
        bankBagItems.Clear();
        bankBagRows.Clear();
        if (source != null) bankBagItems.AddRange(source.Where(i => i != null));
        // Same keyed reuse as the bank grid, with the target position being the number of tiles
        // already placed in this pass.
        foreach (var item in bankBagItems)
        {
            var uid = item.itemUniqueID;
            if (!bankBagTiles.TryGetValue(uid, out var tile))
            {
                tile = InventoryGridView.BuildTile(item, "bag-item-" + uid, helper.ItemDatabase.FetchItemByID);
                tile.AddToClassList("bank-bag-tile"); tile.AddToClassList("items-bag-tile");
                tile.clicked += () => TapBankBagTile(uid);
                bankBagTiles.Add(uid, tile);
                bankBagGrid.Add(tile);
            }
            InventoryGridView.UpdateTile(tile, item, helper.ItemDatabase.FetchItemByID);
            Visible(tile, true);
            tile.tooltip = Text("item.name." + item.itemID, item.itemID.ToString());
            var order = bankBagGrid.contentContainer;
            var position = bankBagRows.Count;
            if (position >= order.childCount || order[position] != tile) bankBagGrid.Insert(position, tile);
            bankBagRows.Add(tile);
        }
        // Stale is judged against the current tab's list, so switching tabs removes the other
        // list's tiles and rebuilds them when switching back.
        var held = new HashSet<int>(bankBagItems.Select(i => i.itemUniqueID));
        foreach (var stale in bankBagTiles.Keys.Where(id => !held.Contains(id)).ToArray())
        {
            bankBagTiles[stale].RemoveFromHierarchy();
            bankBagTiles.Remove(stale);
        }
        // The worn tab uses its own count as capacity, so it never draws wells; e.g. a bag with
        // invSize 30 and 22 items wants 8.
        var capacity = bankBagTab == BankBagTabBag ? BankBagCapacity() : bankBagItems.Count;
        bankBagWellsWanted = bankBagTab == BankBagTabBag ? Mathf.Clamp(capacity - bankBagItems.Count, 0, BankMaxEmptyWells) : 0;
        var wells = ShowBankBagWells(WellsThatFit(bankBagWellsWanted, bankBagColumns, bankBagRowsFit, bankBagItems.Count));
        Visible(bankBagEmpty, bankBagItems.Count == 0 && wells == 0);
        localization.Bind(bankBagEmpty, () => PlainText(bankBagTab == BankBagTabWorn ? BankBagWornEmptyText() : BankBagEmptyText()));
        localization.Bind(bankBagHint, () => PlainText(bankBagTab == BankBagTabWorn ? BankBagWornHintText() : BankBagHintText()));
        // The worn tab shows a plain count; the bag shows count over capacity, raised to the count
        // when it exceeds it, e.g. 22 / 30, or 35 / 35 for 35 items in a 30-slot bag.
        localization.Bind(bankBagCount, () => PlainText(bankBagTab == BankBagTabWorn
            ? bankBagItems.Count.ToString()
            : bankBagItems.Count + " / " + Mathf.Max(BankBagCapacity(), bankBagItems.Count)));
        Tab(bankBagBagTab, bankBagTab == BankBagTabBag);
        Tab(bankBagWornTab, bankBagTab == BankBagTabWorn);
        SizeBankBagTiles();
    }

    private void TapBankBagTile(int uid)
    {
        // Looks the uid up in the last rendered list; a tile whose item has gone does nothing.
        var item = bankBagItems.Find(i => i != null && i.itemUniqueID == uid);
        if (item == null) return;
        // Worn items cannot be deposited from here, so the tap shows the informational notice and
        // routes nothing.
        if (bankBagTab == BankBagTabWorn)
        {
            ShowLocalizedNotice("ui.bank.worn.hint", "Take a piece off in your bag before you store it.", true);
            return;
        }
        // Parks the item before routing so the deposit handler can claim it through
        // TakePendingBankMove.
        PendingBankMove = item;
        route("bank-deposit");
    }

    private void TapBankTile(int uid)
    {
        // Mirrors the bag tap for the bank grid: the tapped item is parked and the withdraw route
        // is raised.
        var item = bankItems.Find(i => i != null && i.itemUniqueID == uid);
        if (item == null) return;
        PendingBankMove = item;
        route("bank-withdraw");
    }

    private void RefreshBankBagSlots()
    {
        // Ignores slot style changes while the bag panel is hidden.
        if (!bankBagShown) return;
        SizeBankBagTiles();
        if (quick.LegendOpen) quick.ShowLegend();
    }

    private void SizeBankBagTiles()
    {
        // Same sizing as SizeBankTiles, except it reads quick.TouchUnits instead of setting it,
        // using the value left by SizeBankTiles or ApplyPhoneHitAreas.
        if (!bankBagShown || !(bankBagGrid.contentViewport.contentRect.width > 0f)) return;
        var scale = bankBagGrid.panel?.scaledPixelsPerPoint ?? 0f;
        var width = BankGridWidth(bankBagGrid.contentRect.width, bankBagGrid.verticalScroller.style.width.value.value,
            DesktopToken("--bank-marker-clearance", 3f));
        var minimum = Mathf.Max(DesktopToken("--bank-tile", desktop ? 76 : 52), quick.TouchUnits);
        var gap = DesktopToken("--bank-gap", 8f);
        var columns = GridColumns(width, minimum, gap);
        var pixel = scale > 0f ? scale : 1f;
        gap = Mathf.Max(1f, Mathf.Round(gap * pixel)) / pixel;
        var side = GridTileSide(width, gap, columns, pixel);
        if (side <= 0f) return;
        var height = bankBagGrid.contentViewport.contentRect.height;
        if (height > 1f)
        {
            bankBagColumns = columns;
            bankBagRowsFit = BankRowsThatFit(height, DesktopToken("--bank-marker-clearance", 3f), side, gap);
            ShowBankBagWells(WellsThatFit(bankBagWellsWanted, bankBagColumns, bankBagRowsFit, bankBagItems.Count));
        }
        foreach (var tile in bankBagRows)
        {
            tile.style.width = side;
            tile.style.marginRight = tile.style.marginBottom = gap;
            InventoryTilePresentation.ApplyFlow(tile, true, false, false, null, 0f);
        }
        foreach (var well in bankBagWells)
        {
            well.style.width = well.style.height = side;
            well.style.marginRight = well.style.marginBottom = gap;
        }
    }

    private int ShowBankBagWells(int wells)
    {
        // Same lazy create-and-hide scheme as ShowBankWells; these wells are plain elements with
        // the empty tile classes and ignore picking.
        if (wells == bankBagWellsShown) return wells;
        bankBagWellsShown = wells;
        while (bankBagWells.Count < wells)
        {
            var well = new VisualElement { name = "bank-bag-empty-" + bankBagWells.Count, pickingMode = PickingMode.Ignore };
            well.AddToClassList("items-inventory-tile");
            well.AddToClassList("items-inventory-tile--empty");
            well.AddToClassList("items-bag-tile");
            well.AddToClassList("bank-bag-tile");
            bankBagWells.Add(well);
        }
        for (var i = 0; i < bankBagWells.Count; i++)
        {
            var well = bankBagWells[i];
            if (i >= wells) { Visible(well, false); continue; }
            if (well.parent != bankBagGrid.contentContainer) bankBagGrid.Add(well);
            well.BringToFront();
            Visible(well, true);
        }
        return wells;
    }

    public void SetDesktop(bool enabled, float sourceScale)
    {
        var was = desktop;
        desktop = enabled;
        // Clamped to at least 0.01 so LayoutDesktop and the touch math never divide by zero or a
        // negative scale.
        desktopScale = Mathf.Max(.01f, sourceScale);
        Root.EnableInClassList("vendor-desktop", desktop);
        if (!desktop)
        {
            Root.RemoveFromClassList("vendor-desktop-small");
            // Inline placement styles are cleared only when desktop was on before, returning
            // layout to the stylesheet.
            if (!was) return;
            Root.style.transformOrigin = StyleKeyword.Null;
            Root.style.scale = StyleKeyword.Null;
            Root.style.width = Root.style.height = StyleKeyword.Null;
            Root.style.top = Root.style.bottom = Root.style.left = Root.style.right = StyleKeyword.Null;
        }
    }

    /// <summary>
    /// Reads a custom USS property as text and parses it with LengthToken; an absent property gives
    /// the fallback.
    /// </summary>
    private float DesktopToken(string key, float fallback) =>
        Root.customStyle.TryGetValue(new CustomStyleProperty<string>(key), out var text)
            ? LengthToken(text, fallback)
            : fallback;

    /// <summary>
    /// Strips one trailing "px" and parses with the invariant culture, e.g. "8px" and "8" give 8,
    /// while "12em", an empty string or a NaN or infinite value give the fallback; negative values
    /// pass through.
    /// </summary>
    public static float LengthToken(string text, float fallback)
    {
        if (string.IsNullOrEmpty(text)) return fallback;
        if (text.EndsWith("px", StringComparison.Ordinal)) text = text.Substring(0, text.Length - 2);
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
               && !float.IsNaN(value) && !float.IsInfinity(value)
            ? value : fallback;
    }

    private void LayoutDesktop(int width, int height)
    {
        Root.RemoveFromClassList("vendor-desktop-small");
        // Places the root in a viewport scaled down by desktopScale, e.g. 1920 × 1080 at scale 1.5
        // becomes 1280 × 720.
        PanelWindowSizing.Place(Root, new Rect(0f, 0f, (float)width / desktopScale, (float)height / desktopScale),
            new Vector2(width, height) / desktopScale);
    }

    public VisualElement Root { get; }
    public Entry Selected => selected;
    /// <summary>
    /// Counts entries, which in bank mode are the filtered bank items rather than store stock.
    /// </summary>
    public int Count => entries.Count;
    public bool IsBuyback => buyback;

    // Active UI localization, with the canonical English copy available for fallback.
    public static string Text(string key, string fallback) =>
        ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);

    private static VisualElement Box(string name, string style)
    {
        // Creates a named element carrying one style class.
        var e = new VisualElement { name = name };
        e.AddToClassList(style);
        return e;
    }

    // Rich-text tags are not rendered here; the live text binding strips them.
    private Label Label(string name, Func<string> value, string style)
    {
        var l = new Label { name = name };
        // Labels ignore picking so presses reach the row or button beneath them.
        l.enableRichText = false; l.pickingMode = PickingMode.Ignore;
        localization.Bind(l, () => PlainText(value()));
        l.AddToClassList(style);
        return l;
    }

    private Button Button(string name, Func<string> text, Action action, string style = null)
    {
        // Button text comes from the bound lambda, so it is re-evaluated on each localization
        // refresh.
        var b = new Button(action) { name = name };
        localization.Bind(b, text);
        if (style != null) b.AddToClassList(style);
        InventoryPresentation.Sprite(b, "button");
        b.style.backgroundImage = StyleKeyword.None;
        return b;
    }

    /// <summary>
    /// Display none also removes the element from layout, unlike changing visibility or opacity.
    /// </summary>
    private static void Visible(VisualElement e, bool show) => e.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    private static void Art(VisualElement e, Sprite sprite) => AtlasIcon.Set(e, sprite, true);

    private readonly ObjectHelper helper;
    /// <summary>
    /// Receives action names; the caller decides what each one does.
    /// </summary>
    private readonly Action<string> route;
    private readonly Action<Entry> purchase;
    private readonly ItemDetailsPanel itemDetails;
    private readonly ItemQuickView quick;
    private readonly VisualElement quickCard;
    /// <summary>
    /// While true, quick-card actions report disabled and Invoke refuses them.
    /// </summary>
    private bool waiting;
    /// <summary>
    /// Minimum touch size in points for store rows on phone and for the quick card's touch floor.
    /// </summary>
    private const float PanelTouch = 52f;
    private const float DefaultDesktopRowHeight = 72f;
    private Button shopBack;
    private readonly VisualElement panel, store, menu, detailHost, details, priceRow, actionRow, saleOverlay;
    private readonly Label saleMessage, vipTooltip;
    private readonly Button vip, saleAccept, saleCancel;
    private readonly ScrollView list;
    private readonly Label title, balance, listTitle, rule, empty, price, notice;
    private readonly Button back, buy;
    /// <summary>
    /// Always an element of entries or null; Select is the only place that sets it to an entry.
    /// </summary>
    private Entry selected;
    private bool buyback, bank, large;
    /// <summary>
    /// Null until SetPhoneDensity; ApplyPhoneHitAreas then falls back to Screen.dpi.
    /// </summary>
    private float? phoneDensity;
    private readonly List<Entry> entries = new List<Entry>();
    /// <summary>
    /// Parallel to entries by index: store rows in list mode, visible bank tiles in grid mode.
    /// </summary>
    private readonly List<Button> rows = new List<Button>();
    /// <summary>
    /// Store tiles only, resized by ApplyTile when slot details change.
    /// </summary>
    private readonly List<Button> tiles = new List<Button>();
    private float viewportFactor = 1f;

    public NpcVendorView(VisualElement host, ObjectHelper owner, Action<string> action, Action<Entry> onPurchase)
    {
        // All callbacks are stored first because the builder lambdas below capture route and
        // purchase.
        helper = owner; route = action; purchase = onPurchase;
        Root = host.Q("npcVendor");
        // Created before any Label or Button call, since those helpers bind their text through it;
        // RefreshLocalizedDetails runs on each language refresh.
        localization = new LocalizedVisualTree(Root, RefreshLocalizedDetails);
        PopupBackdropSkin.Apply(Root);
        panel = Box("vendor-panel", "vendor-panel");
        Root.Add(panel);

        var header = Box("vendor-header", "vendor-header");
        panel.Add(header);
        // The back arrow returns to the menu and is hidden again while the menu is showing.
        back = Button("vendor-back", () => "‹", () => route("menu"), "vendor-close");
        header.Add(back);
        title = Label("vendor-title", () => Text("ui.store", "Store"), "vendor-title");
        header.Add(title);
        PanelWindowSizing.HeaderIdentity(title, "OpenBag");
        PanelWindowSizing.HeaderHelp(title,
            () => PanelWindowSizing.OpenHelpTopic(bank ? "tutorial_bank" : "tutorial_npc_shop"));
        vip = Button("vendor-vip", () => "V.I.P", () => ShowSubscription(true), "vendor-vip");
        header.Add(vip);
        vip.RegisterCallback<PointerEnterEvent>(e =>
        {
            // Hover opens the VIP tooltip only for mouse pointers and only when MenuTooltipHost
            // wants tooltips for the current scale.
            if (MenuTooltipHost.Wanted(UiScale.Phone) && e.pointerType == PointerType.mouse) ShowSubscription(true);
        });
        vip.RegisterCallback<PointerLeaveEvent>(_ => ShowSubscription(false));
        vip.RegisterCallback<BlurEvent>(_ => ShowSubscription(false));
        var wallet = Box("vendor-wallet", "vendor-balance");
        header.Add(wallet);
        var coin = Box("vendor-gold-icon", "vendor-gold-icon");
        wallet.Add(coin);
        // The wallet coin uses the same gold item icon as the gold expansion button.
        Art(coin, helper.list_of_resourcesDB.getItemIcon(helper.ItemDatabase.FetchItemByID(BankGoldItemId)));
        // Bound to GoldText, and SetGold also writes the text directly, so the amount updates
        // without waiting for a refresh.
        balance = Label("vendor-gold", GoldText, "vendor-balance-value");
        wallet.Add(balance);
        var close = Button("vendor-close", () => "", () => route("close"), "vendor-close");
        close.tooltip = Text("ui.close", "Close");
        header.Add(close);
        // Initial close layout; ApplyPhoneHitAreas recomputes it with density and tokens.
        InventoryPresentation.LayoutCloseInPanel(close, -1f, PanelTouch);

        store = Box("vendor-store", "vendor-store");
        panel.Add(store);
        var body = Box("vendor-body", "vendor-body");
        store.Add(body);
        var catalog = Box("vendor-catalog", "vendor-catalog");
        body.Add(catalog);
        var heading = Box("vendor-list-heading", "vendor-list-heading");
        catalog.Add(heading);
        listTitle = Label("vendor-list-title", () => "", "vendor-list-title");
        heading.Add(listTitle);
        rule = Label("vendor-rule", () => Text("ui.vendor.buyback.duration", "5 minutes"), "vendor-rule");
        heading.Add(rule);
        heading.Add(Label("vendor-list-price", () => Text("ui.price", "Price"), "vendor-list-price"));
        list = new ScrollView(ScrollViewMode.Vertical) { name = "vendor-list" };
        list.AddToClassList("vendor-list");
        catalog.Add(list);
        InventoryPresentation.SlimScroll(list);
        list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        empty = Label("vendor-empty", () => "", "vendor-empty");
        catalog.Add(empty);

        details = Box("vendor-details", "vendor-details");
        body.Add(details);
        detailHost = Box("vendor-detail-host", "vendor-detail-host");
        details.Add(detailHost);
        priceRow = Box("vendor-detail-price", "vendor-detail-price");
        details.Add(priceRow);
        priceRow.Add(Label("vendor-price-label", () => Text("ui.price", "Price"), ""));
        price = Label("vendor-price", () => "", "vendor-detail-value");
        priceRow.Add(price);
        actionRow = Box("vendor-detail-actions", "vendor-detail-actions");
        details.Add(actionRow);
        // With a selection, the bank grid routes a withdraw and the store hands the entry to the
        // purchase callback; with none the button does nothing.
        buy = Button("vendor-purchase", () => Text("ui.buy", "Buy"), () =>
        {
            if (selected != null) { if (IsBankGrid) route("withdraw-item"); else purchase(selected); }
        }, "vendor-purchase");
        actionRow.Add(buy);

        menu = Box("vendor-menu", "vendor-menu-body");
        panel.Add(menu);
        var menuRow0 = Box("vendor-menu-first", "vendor-menu-row");
        menu.Add(menuRow0);
        var menuRow1 = Box("vendor-menu-second", "vendor-menu-row");
        menu.Add(menuRow1);
        // The route is read from the bank flag at click time, so the same button means withdraw or
        // buy, and the second row's button deposit or sell.
        menuRow0.Add(Button("vendor-menu-buy", () => "", () => route(bank ? "withdraw" : "buy"), "vendor-menu-action"));
        menuRow0.Add(Button("vendor-menu-buyback", () => Text("ui.buyback.5mins", "Buyback (5 minutes)"),
            () => route("buyback"), "vendor-menu-action"));
        menuRow1.Add(Button("vendor-menu-sell", () => "", () => route(bank ? "deposit" : "sell"), "vendor-menu-action"));
        menuRow1.Add(Button("vendor-menu-mass", () => Text("ui.sell.unlocked", "Sell unlocked"),
            () => route("sell-unlocked"), "vendor-menu-action"));

        notice = Label("vendor-notice", () => "", "vendor-notice");
        panel.Add(notice);
        // The notice starts hidden; PlaceNotice later moves it into the details column or back
        // above the overlay.
        Visible(notice, false);

        saleOverlay = Box("vendor-sale-overlay", "vendor-sale-overlay");
        panel.Add(saleOverlay);
        var saleDialog = Box("vendor-sale-dialog", "vendor-sale-dialog");
        saleOverlay.Add(saleDialog);
        saleDialog.Add(Label("vendor-sale-title", () => Text("ui.sell.unlocked", "Sell unlocked items"), "vendor-sale-title"));
        saleMessage = Label("vendor-sale-message", () => "", "vendor-sale-message");
        saleDialog.Add(saleMessage);
        var saleActions = Box("vendor-sale-actions", "vendor-sale-actions");
        saleDialog.Add(saleActions);
        saleCancel = Button("vendor-sale-cancel", () => Text("ui.autogen.Cancel", "Cancel"),
            () => route("cancel-sale"));
        saleActions.Add(saleCancel);
        saleAccept = Button("vendor-sale-confirm", () => Text("ui.confirm", "Confirm"),
            () => route("confirm-sale"));
        saleActions.Add(saleAccept);
        // Hidden until ShowSaleConfirmation; it is added after the notice, so PlaceNotice can
        // insert the notice before it.
        Visible(saleOverlay, false);

        // Hit areas are recomputed whenever the root's geometry or resolved custom styles change,
        // since both feed the tokens and scale used there.
        Root.RegisterCallback<GeometryChangedEvent>(_ => ApplyPhoneHitAreas());
        Root.RegisterCallback<CustomStyleResolvedEvent>(_ => ApplyPhoneHitAreas());
        header.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            ApplyPhoneHitAreas();
            // Keeps the VIP tooltip directly below the header as the header grows.
            vipTooltip.style.top = header.layout.yMax;
        });
        vipTooltip = Label("vendor-vip-tooltip", SubscriptionText, "vendor-vip-tooltip");
        vipTooltip.pickingMode = PickingMode.Ignore;
        panel.Add(vipTooltip);
        quickCard = ItemQuickView.CreateCard(panel);
        // In the bank grid the card offers withdraw and link; elsewhere a single buy or buy-back
        // action with its price. Every action is enabled only with a selection and no pending
        // request.
        quick = new ItemQuickView(quickCard, null, new ItemQuickContext
        {
            ReadActions = () => IsBankGrid
                ? new List<ItemActionState>
                {
                    new ItemActionState("withdraw", Text("ui.withdraw", "Withdraw"), selected != null && !waiting),
                    new ItemActionState("link", Text("ui.linktochat", "Link"), selected != null && !waiting)
                }
                : new List<ItemActionState> { new ItemActionState("buy", PurchaseText(), selected != null && !waiting) },
            Invoke = id => {
            // Rechecked at invoke time because the card's enabled states may be older than the
            // current selection or waiting flag.
            if (selected == null || waiting) return false;
            if (IsBankGrid)
            {
                if (id == "withdraw") { route("withdraw-item"); return true; }
                if (id == "link") { route("bank-link"); return true; }
                return false;
            }
            if (id != "buy") return false;
            purchase(selected);
            return true; },
            OpenInfo = OpenFull,
            FetchItem = id => helper.ItemDatabase.FetchItemByID(id),
            IsLocked = _ => false
        });
        itemDetails = new ItemDetailsPanel(panel);

        // Clicking outside any reachable surface leaves none of that surface open.
        Root.RegisterCallback<PointerDownEvent>(e =>
        {
            // Presses outside the VIP button hide its tooltip; a floating quick card closes on
            // presses outside it, while a docked card is left alone.
            if (!(e.target is VisualElement source)) return;
            if (source != vip && !vip.Contains(source)) ShowSubscription(false);
            if (!quick.Panel && quick.CardOpen && source != quickCard && !quickCard.Contains(source)) quick.HideCard();
        }, TrickleDown.TrickleDown);
        // Docks the card into the detail host before anything can show it.
        DockCard();
        // Removed again in Dispose, since the event is static.
        ItemsUiFlags.DetailedSlotsChanged += RefreshTiles;
        // Only a floating card is repositioned on panel geometry changes; a docked card moves with
        // its column.
        panel.RegisterCallback<GeometryChangedEvent>(_ => {
            if (!quick.Panel && quick.CardOpen) ShowSelectedCard(); });
        RefreshSubscription();
        // Starts on the store menu; SetGold(0) equals the initial amount and returns early,
        // leaving the bound balance text at 0.
        ShowMenu(false);
        SetGold(0);
    }

    public void SetViewport(int width, int height)
    {
        viewportFactor = UiScale.Factor;
        // Wide means non-desktop with aspect at least 1.95 and height at most 1080, e.g. 2340 ×
        // 1080 (2.17) is wide while 1920 × 1080 (1.78) is not; large is non-desktop with height of
        // 1400 or more.
        var wide = !desktop && width / (float)height >= 1.95f && height <= 1080;
        large = !desktop && height >= 1400;
        if (desktop) LayoutDesktop(width, height);
        Root.EnableInClassList("npc-vendor-wide", wide);
        Root.EnableInClassList("npc-vendor-large", large);
        ApplyPhoneHitAreas();
    }

    public void SetPhoneDensity(float densityDpi)
    {
        // Negative, NaN and infinite densities throw; zero is accepted and makes the density count
        // as unknown in ApplyPhoneHitAreas.
        if (densityDpi < 0f || float.IsNaN(densityDpi) || float.IsInfinity(densityDpi))
            throw new ArgumentOutOfRangeException(nameof(densityDpi));
        phoneDensity = densityDpi; ApplyPhoneHitAreas();
    }

    // The original touch requirement has a density floor; phone hit size never affects desktop.
    private void ApplyPhoneHitAreas()
    {
        // Looks up the header close button by name; the back button only shares its style class,
        // not its name.
        var close = Root.Q<Button>("vendor-close");
        // On phone the goal is the known density or -1 when unknown; on desktop it is 0.
        var visualGoal = UiScale.Phone ? (phoneDensity ?? -1f) : 0f;
        var layout = InventoryPresentation.LayoutCloseInPanel(close, visualGoal,
            desktop ? 48f : VendorLengthToken("--vendor-hit-layout-floor", 48f));
        // Rows stay relative to their equal-height parent; only the scaled button gets a floor.
        close.style.position = Position.Relative;
        // The header row is given the close layout size as its minimum height.
        close.parent.style.minHeight = layout;
        PanelWindowSizing.Header(close.parent, layout);
        // Notices and confirmation use the same corrected header boundary as the panel.
        saleOverlay.style.top = Mathf.Max(layout, close.parent.layout.yMax);
        var content = Root.Q("vendor-body");
        // The layout corrects its own header; its border box must not move the body either.
        content.style.paddingTop = content.style.paddingBottom = desktop
            ? new StyleLength(Mathf.Max(0f, VendorLengthToken("--vendorpc-pad", 16f) - (layout - 48f) * .5f))
            : new StyleLength(StyleKeyword.Null);
        // An explicit density from SetPhoneDensity wins over Screen.dpi.
        var density = phoneDensity ?? Screen.dpi;
        var densityKnown = density > 0f && !float.IsNaN(density) && !float.IsInfinity(density);
        // Ratio of drawn width to layout width, e.g. a root scaled to half size gives 0.5; with no
        // layout width yet it is 1.
        var layoutFactor = Root.layout.width > 0f ? Root.worldBound.width / Root.layout.width : 1f;
        var viewportScale = (Root.panel?.scaledPixelsPerPoint ?? desktopScale) * layoutFactor;
        // Row height starts from the --vendor-row token (72 on desktop, 52 elsewhere) and is
        // raised to the touch target for the current scale.
        var row = Mathf.Max(VendorLengthToken("--vendor-row", desktop ? DefaultDesktopRowHeight : PanelTouch),
            InventoryPresentation.TouchTargetSize(viewportScale));
        // With a known density, a 48 dp target is converted to points, e.g. 480 dpi at viewport
        // scale 2 gives ceil(48 × 3 / 2) = 72.
        if (densityKnown && viewportScale > 0f)
            row = Mathf.Max(row, Mathf.Ceil(48f * density / 160f / viewportScale));

        // Desktop strips the phone minimums once, when the phone class is still present, and gives
        // store rows a minimum height only while UiScale reports a phone.
        if (desktop)
        {
            quick.TouchUnits = 0f;
            back.style.minHeight = back.style.minWidth = layout;
            if (Root.ClassListContains("vendor-phone-hit"))
            {
                Root.RemoveFromClassList("vendor-phone-hit");
                foreach (var button in Root.Query<Button>().ToList())
                    if (PhoneHitControl(button) && button != back)
                        button.style.minHeight = button.style.minWidth = StyleKeyword.Null;
                Root.Q("vendor-header").style.minHeight = StyleKeyword.Null;
                panel.style.maxHeight = StyleKeyword.Null;
            }
            var desktopRowMin = UiScale.Phone ? new StyleLength(row) : new StyleLength(StyleKeyword.Null);
            foreach (var item in rows)
                if (item.ClassListContains("vendor-item"))
                {
                    item.style.minHeight = desktopRowMin;
                    item.style.height = StyleKeyword.Null;
                }
            return;
        }
        // Scale used for phone touch sizes; a zero, NaN or infinite value leaves the previous
        // sizes untouched.
        var touch = desktopScale * UiScale.Factor / viewportFactor * layoutFactor;
        if (touch <= 0f || float.IsNaN(touch) || float.IsInfinity(touch)) return;
        var pointer = VendorLengthToken("--vendor-hit-layout-floor", 48f);
        // For example 320 dpi at touch scale 1 gives ceil(48 × 2) = 96, above the 48 pointer
        // floor, so buttons get at least 96.
        var floor = densityKnown ? Mathf.Max(pointer, Mathf.Ceil(48f * density / 160f / touch)) : pointer;
        var rowMin = Mathf.Max(floor, row);
        Root.EnableInClassList("vendor-phone-hit", true);
        // The quick card's touch floor never falls below PanelTouch (52).
        quick.TouchUnits = Mathf.Max(floor, PanelTouch);
        foreach (var button in Root.Query<Button>().ToList())
        {
            // Only vendor and bank controls are enlarged; the close button keeps the size from
            // LayoutCloseInPanel.
            if (!PhoneHitControl(button) || button == close) continue;
            button.style.minWidth = floor;
            // Menu action buttons get at least the --vendor-menu-touch height, 64 by default.
            button.style.minHeight = Mathf.Max(floor,
                button.ClassListContains("vendor-menu-action") ? VendorLengthToken("--vendor-menu-touch", 64f) : 0f);
            // Store rows use the larger of the touch floor and the row height, with a fixed height
            // cleared so they can grow.
            if (button.ClassListContains("vendor-item"))
            {
                button.style.minHeight = rowMin;
                button.style.height = StyleKeyword.Null;
            }
        }
        // The header sizes from its row buttons; close.parent is that row and could not raise it.
        Root.Q("vendor-header").style.minHeight = Mathf.Max(floor + 1f, layout);
        // The sale overlay starts below the raised header.
        saleOverlay.style.top = Mathf.Max(close.parent.layout.yMax,
            Mathf.Max(layout, Mathf.Max(floor + 1f, VendorLengthToken("--vendor-header", 48f))));
        // In menu mode the panel's height limit grows by three times the floor's excess over
        // --vendor-touch, e.g. floor 60 and touch 48 give 330 + 36 = 366.
        panel.style.maxHeight = Root.ClassListContains("vendor-menu")
            ? new StyleLength(VendorLengthToken("--vendor-menu-height", 330f) + 3f * Mathf.Max(0f, floor - VendorLengthToken("--vendor-touch", 48f)))
            : new StyleLength(StyleKeyword.Null);
    }

    private float VendorLengthToken(string key, float fallback)
    {
        // An absent token gives the fallback, but a present one is strict: it must be a finite,
        // nonnegative value ending in "px", e.g. "48px" gives 48 while "48" or "-4px" throw naming
        // the key and value.
        if (!Root.customStyle.TryGetValue(new CustomStyleProperty<string>(key), out var text)) return fallback;
        if (text.EndsWith("px", StringComparison.Ordinal) && float.TryParse(
                text.Substring(0, text.Length - 2), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && value >= 0f && !float.IsNaN(value) && !float.IsInfinity(value)) return value;
        throw new InvalidOperationException("Vendor length token must use a finite nonnegative px value: " + key + "=" + text);
    }

    /// <summary>
    /// Bank item tiles are excluded by class; bag tiles are named "bag-item-", so they match
    /// neither prefix and keep their grid size.
    /// </summary>
    private static bool PhoneHitControl(Button button) => button.name.StartsWith("vendor-")
        || (button.name.StartsWith("bank-") && !button.ClassListContains("bank-item"));

    public void SetSafeArea(Rect safe, Vector2 viewport)
    {
        PanelWindowSizing.Place(Root, safe, viewport);
    }

    /// <summary>
    /// Thousands-separated with the current culture, e.g. 1250000 becomes "1,250,000" under an
    /// English culture.
    /// </summary>
    private string GoldText() => goldAmount.ToString("N0");

    private long goldAmount;

    public void SetGold(long gold)
    {
        // Skips the label write when the amount is unchanged.
        if (goldAmount == gold) return;
        goldAmount = gold;
        balance.text = GoldText();
    }

    public void ShowMenu(bool bankMenu)
    {
        // Leaves the bank grid first so bank controls, the bag and the search hold are released
        // before the menu appears.
        LeaveBankView(); ShowSubscription(false);
        // vendor-shop marks the store menu and is removed for the bank menu.
        Root.EnableInClassList("vendor-shop", !bankMenu);
        bank = bankMenu;
        Root.AddToClassList("vendor-menu");
        Visible(store, false); Visible(menu, true); Visible(back, false);
        ShowNotice("");
        quick.HideCard();
        itemDetails.Hide();
        // Menu mode has no item selection, so the card and details are closed and selected
        // cleared.
        selected = null;
        localization.Bind(title, () => bank ? Text("ui.bank", "Bank") : Text("ui.store", "Store"));
        localization.Bind(menu.Q<Button>("vendor-menu-buy"), () => bank ? Text("ui.withdraw", "Withdraw") : Text("ui.buy", "Buy"));
        localization.Bind(menu.Q<Button>("vendor-menu-sell"), () => bank ? Text("ui.deposit", "Deposit") : Text("ui.individ.sell", "Sell items"));
        // Buyback and mass selling belong to the store only.
        Visible(menu.Q("vendor-menu-buyback"), !bank);
        Visible(menu.Q("vendor-menu-mass"), !bank);
        ApplyPhoneHitAreas();
    }

    public void ShowStock(int[] ids)
    {
        // Each id is wrapped in a new InventoryItem holding only that id, with zero and empty
        // values elsewhere; ids the database cannot resolve give a null Item and are dropped by
        // ShowEntries.
        ShowEntries(ids.Select(id => new Entry { Item = helper.ItemDatabase.FetchItemByID(id), Instance = new InventoryItem(id, 0, new List<int>(), 0, 0, 0, 0, 0, string.Empty) }).ToList(), false);
    }

    public void ShowBuyback(List<InventoryItem> values)
    {
        // Buyback keeps the player's actual item instances, so prices can use them.
        ShowEntries(values.Select(item => new Entry { Item = helper.ItemDatabase.FetchItemByID(item.itemID), Instance = item }).ToList(), true);
    }

    public void ShowEntries(List<Entry> values, bool returning)
    {
        LeaveBankView();
        ShowSubscription(false); DockCard(); quick.HideCard();
        // Store and buyback modes both clear the bank flag and any selection from the previous
        // view.
        buyback = returning; bank = false; selected = null;
        itemDetails.Hide();
        entries.Clear();
        // Parked PvP and admin-reserved rewards are never available through ordinary stock.
        entries.AddRange(values.Where(e => e.Item != null && (returning
            || (!PvpEquipment.IsParked(e.Item.ItemID) && !OrbRewardRules.IsHidden(e.Item.ItemID)))));
        // vendor-shop is added here even for buyback, and the menu class removed, so styles treat
        // both as the list view.
        Root.AddToClassList("vendor-shop"); Root.RemoveFromClassList("vendor-menu");
        Visible(store, true); Visible(menu, false); Visible(back, true);
        ShowNotice("");
        localization.Bind(title, () => returning ? Text("ui.buyback", "Buyback") : Text("ui.buy", "Buy"));
        localization.Bind(listTitle, () => returning
            ? Text("ui.buyback", "Buyback") : Text("ui.vendor.stock", "Items for sale"));
        // The duration rule shows only for a non-empty buyback list.
        Visible(rule, returning && entries.Count > 0);
        Visible(empty, entries.Count == 0);
        localization.Bind(empty, () => returning
            ? Text("ui.vendor.empty.buyback", "No items to buy back.\nEligible items appear here after a sale.")
            : Text("ui.vendor.empty.stock", "No items available.\nCheck this store again later."));
        // Tile + price option (not whole row as Button) so the panel lists match catalog slots.
        localization.Unbind(list);
        // entries, rows and tiles are rebuilt together so their indexes stay aligned.
        list.Clear(); rows.Clear(); tiles.Clear();
        for (var i = 0; i < entries.Count; i++)
        {
            // Per-row copies so each row's lambdas keep their own index and entry.
            var index = i; var entry = entries[i];
            var row = Button("vendor-item-" + i, () => "", () => Select(index), "vendor-item");
            row.tooltip = Text("item.name." + entry.Item.ItemID, entry.Item.ItemID.ToString());
            var tile = InventoryGridView.BuildTile(entry.Instance, "vendor-tile-" + i,
                id => helper.ItemDatabase.FetchItemByID(id), _ => false);
            tile.AddToClassList("items-bag-tile");
            var tileHost = Box("vendor-tile-host-" + i, "vendor-tile-host");
            row.Add(tileHost);
            tileHost.Add(tile);
            tiles.Add(tile);
            // Resizes the tile only when its host's size actually changes.
            tileHost.RegisterCallback<GeometryChangedEvent>(e => {
                if (e.oldRect.size != e.newRect.size) ApplyTile(tile); });
            // The tile, its host and every descendant ignore picking, so presses reach the row
            // button, whose click calls Select.
            tile.pickingMode = PickingMode.Ignore;
            tileHost.pickingMode = PickingMode.Ignore;
            tile.Query<VisualElement>().ForEach(e => e.pickingMode = PickingMode.Ignore);
            var copy = Box("vendor-copy-" + i, "vendor-item-copy");
            copy.pickingMode = PickingMode.Ignore;
            row.Add(copy);
            var name = Label("vendor-name-" + i, () => Text("item.name." + entry.Item.ItemID, entry.Item.ItemID.ToString()), "vendor-item-name");
            name.style.unityTextAlign = TextAnchor.MiddleLeft;
            copy.Add(name);
            copy.Add(Label("vendor-part-" + i, () => Text("item.useas." + entry.Item.useAs.ToString().ToLowerInvariant(), entry.Item.useAs.ToString()) + " · " + string.Format(Text("ui.inventory.levelshort", "Lv. {0}"), entry.Item.ItemLevel), "vendor-item-part"));
            // The row price uses the same Price rule as the purchase text, with buyback pricing
            // when returning.
            row.Add(Label("vendor-price-" + i, () => Price(entry, returning).ToString("N0"), "vendor-item-price"));
            list.Add(row);
            rows.Add(row);
        }
        ApplyPhoneHitAreas();
        // Clears selection and highlights, then shows the top of the new list.
        Select(-1);
        list.scrollOffset = Vector2.zero;
    }

    public void Select(int index)
    {
        quick.HideCard();
        // Any out-of-range index, including -1, clears the selection.
        selected = index >= 0 && index < entries.Count ? entries[index] : null;
        for (var i = 0; i < rows.Count; i++) rows[i].EnableInClassList("vendor-item-selected", i == index);
        Visible(priceRow, selected != null && !IsBankGrid); Visible(actionRow, selected != null);
        if (IsBankGrid)
        {
            // In bank mode tiles are matched by the unique id of the InventoryItem stored in their
            // userData, then resized so the selection styling fits.
            foreach (var tile in rows)
                tile.EnableInClassList("is-selected",
                    (tile.userData as InventoryItem)?.itemUniqueID == selected?.Instance.itemUniqueID);
            SizeBankTiles();
        }
        ApplyPhoneHitAreas();
        // With no selection the details panel closes and nothing else is shown.
        if (selected == null) { itemDetails.Hide(); return; }
        itemDetails.Hide();
        Visible(priceRow, false); Visible(actionRow, false);
        // Panel is always the detail surface now; page still turns inside the detail only (no float card).
        ShowSelectedCard();
    }

    /// <summary>
    /// For example "Buy · 1,250", or "Buy back item · 900" in buyback mode; without a selection
    /// only the verb is shown.
    /// </summary>
    private string PurchaseText() => (buyback ? Text("ui.vendor.buyback.item", "Buy back item") : Text("ui.buy", "Buy")) + (selected == null ? "" : " · " + Price(selected, buyback).ToString("N0"));
    /// <summary>
    /// Buyback passes the item instance and its normal buy price to
    /// PlayerBuyingFromNPC.BuybackPrice; store stock uses the buy price directly.
    /// </summary>
    public int Price(Entry entry, bool returning) => returning
        ? PlayerBuyingFromNPC.BuybackPrice(entry.Instance, helper.getItemBuyPrice(entry.Item))
        : helper.getItemBuyPrice(entry.Item);

    // Same cap-width rule as catalog so the list matches the vendor grid, not wide bars.
    private void ApplyTile(Button tile)
    {
        // Waits until the tile's host has a positive width.
        var width = tile.parent?.contentRect.width ?? 0f;
        if (width <= 0f) return;
        var r = tile.panel?.scaledPixelsPerPoint ?? 1f;
        // Snaps the width down to whole device pixels, e.g. 57.3 at scale 2 gives floor(114.6) =
        // 114, so 57; the width never drops below one pixel.
        if (r > 0f) width = Mathf.Max(1f, Mathf.Floor(width * r)) / r;
        // maxHeight mirrors maxWidth so the width cap cannot stretch a tile per panel width.
        tile.style.maxWidth = tile.style.maxHeight = width;
        // Minimum, maximum and actual width and height all take the same value, making the tile a
        // fixed square.
        tile.style.minWidth = tile.style.minHeight = width;
        tile.style.width = tile.style.height = width;
        InventoryTilePresentation.ApplyFlow(tile, true, false, false, null, 0f);
    }

    private void RefreshTiles()
    {
        // Runs on slot style changes; every store tile is resized before the open card or full
        // details are rebuilt.
        foreach (var tile in tiles) ApplyTile(tile);
        // No page rebuild while the legend is open: that would silently close it.
        if (selected == null || quick.LegendOpen) return;
        if (itemDetails.IsOpen) OpenFull();
        else ShowSelectedCard();
    }

    // Parks the quick card inside the detail column as its panel surface.
    private void DockCard()
    {
        // Returns when the card is already docked in the detail host; otherwise it is taken out of
        // panel mode, stripped of floating position styles and reparented.
        if (quick.Panel && quickCard.parent == detailHost) return;
        quick.Panel = false;
        quick.HideCard();
        quickCard.style.left = quickCard.style.top = quickCard.style.bottom = quickCard.style.right = StyleKeyword.Null;
        quickCard.style.maxWidth = quickCard.style.maxHeight = StyleKeyword.Null;
        quickCard.style.position = StyleKeyword.Null;
        quickCard.style.visibility = StyleKeyword.Null;
        quickCard.AddToClassList("inv-card--panel");
        detailHost.Add(quickCard);
        // Panel mode is restored only after the card sits in detailHost, and the card stays closed
        // until ShowSelectedCard opens it.
        quick.Panel = true;
        quick.HideCard();
    }

    private void ShowSelectedCard()
    {
        DockCard();
        // The anchor is the row or tile at the selected entry's index; a missing or out-of-range
        // index closes the card.
        var index = entries.IndexOf(selected);
        if (selected == null || index < 0 || index >= rows.Count) { quick.HideCard(); return; }
        quick.ShowCard(ItemQuickData.Build(selected.Item, selected.Instance, helper.Inventory), rows[index], panel);
        ApplyPhoneHitAreas();
    }

    public void OpenFull()
    {
        if (selected == null) return;
        quick.HideCard();
        // A docked card is hidden with display none so the full details panel takes its place.
        if (quick.Panel) quickCard.style.display = DisplayStyle.None;
        itemDetails.Show(ItemQuickData.Build(selected.Item, selected.Instance, helper.Inventory), quick, ShowSelectedCard);
    }

    private string SubscriptionText()
    {
        // Empty when there is no local player, no PlayerStats component or no plan name;
        // RefreshSubscription hides the VIP button in that case.
        var player = helper.LocalPlayerObject != null ? helper.LocalPlayerObject.GetComponent<PlayerStats>() : null;
        return player == null || string.IsNullOrEmpty(player.vip_sub_plan_name) ? ""
            : string.Format(Text("server.sub.info", "{0} until {1}"), player.vip_sub_plan_name, player.vip_next_billing_time);
    }

    public void RefreshSubscription()
    {
        // The VIP button is hidden in bank mode even with an active plan.
        Visible(vip, !bank && !string.IsNullOrEmpty(SubscriptionText()));
        ShowSubscription(false);
    }

    private void ShowSubscription(bool show)
    {
        vipTooltip.text = PlainText(SubscriptionText());
        Visible(vipTooltip, show && !string.IsNullOrEmpty(vipTooltip.text));
    }

    public void ShowLocalizedNotice(string key, string fallback, bool info = false)
    {
        notice.EnableInClassList("vendor-notice-info", info);
        PlaceNotice();
        // Bound rather than set, so a language change re-translates the notice; info marks it with
        // the informational style.
        localization.Bind(notice, () => PlainText(Text(key, fallback)));
        Visible(notice, true);
    }

    // Full explanation in the action column while the store list is shown; otherwise above the overlay.
    private void PlaceNotice()
    {
        // In the store list with details shown, the notice goes into the details column above the
        // price row; otherwise it sits on the panel just before the sale overlay.
        var flow = store.style.display != DisplayStyle.None && details.style.display != DisplayStyle.None && !IsBankGrid;
        // Skips the move when the notice already has the right parent.
        if (notice.parent == (flow ? (VisualElement)details : panel)) return;
        if (flow)
            details.Insert(details.IndexOf(priceRow), notice);
        else
            panel.Insert(panel.IndexOf(saleOverlay), notice);
    }

    public void ShowNotice(string text)
    {
        PlaceNotice();
        notice.EnableInClassList("vendor-notice-info", false);
        // Unbinding first stops an earlier localized notice from overwriting this literal text on
        // the next refresh; empty text hides the notice.
        localization.Unbind(notice);
        notice.text = PlainText(text); Visible(notice, !string.IsNullOrEmpty(notice.text));
    }

    public void SetWaiting(bool waiting)
    {
        this.waiting = waiting;
        // Quick-card actions are re-read so they pick up the new waiting state.
        quick.RefreshActions();
        ApplyPhoneHitAreas();
        buy.SetEnabled(!waiting);
        // Only the buy button and the two menu buy buttons are disabled while waiting; sell and
        // deposit stay enabled.
        foreach (var name in new[] { "vendor-menu-buy", "vendor-menu-buyback" }) Root.Q<Button>(name).SetEnabled(!waiting);
    }

    // Legacy sale confirmation adapter: the source UGUI buttons stay the authority for text, color and state.
    public void SetSaleConfirmationOpen(bool open) => panel.style.opacity = open ? new StyleFloat(0f) : new StyleFloat(StyleKeyword.Null);

    public void ShowSaleConfirmation(int count, UnityEngine.UI.Button accept, UnityEngine.UI.Button cancel)
    {
        RefreshSaleConfirmation(count, accept, cancel);
        Visible(saleOverlay, true);
        // Store, menu and back stop taking input while the overlay is open; HideSaleConfirmation
        // turns them back on.
        store.SetEnabled(false); menu.SetEnabled(false); back.SetEnabled(false);
        saleCancel.Focus();
    }

    public void RefreshSaleConfirmation(int count, UnityEngine.UI.Button accept, UnityEngine.UI.Button cancel)
    {
        // The count is formatted into the localized question, followed by the fixed rule text.
        localization.Bind(saleMessage, () => string.Format(
            Text("ui.vendor.sale.confirm", "Sell {0} eligible items from your inventory?"), count)
            + "\n\n" + Text("ui.vendor.sale.rules", "Locked, upgraded and excluded items stay in your inventory. Your quality setting also applies."));
        // Source text, colour class and enabled state are copied first, then both buttons are
        // bound to the localized Confirm and Cancel keys.
        ApplySourceAction(saleAccept, accept);
        ApplySourceAction(saleCancel, cancel);
        localization.Bind(saleAccept, "ui.confirm", "Confirm");
        localization.Bind(saleCancel, "ui.autogen.Cancel", "Cancel");
    }

    public void HideSaleConfirmation()
    {
        Visible(saleOverlay, false);
        store.SetEnabled(true); menu.SetEnabled(true); back.SetEnabled(true);
    }

    private static void ApplySourceAction(Button target, UnityEngine.UI.Button source)
    {
        // Reads the first TextMeshPro label on the source, including inactive children, and strips
        // its rich-text tags.
        var text = source != null ? source.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        if (text != null) target.text = Regex.Replace(text.text, "<[^>]*>", "");
        var color = text != null ? text.color : Color.white;
        // Without a text label, the source's sprite name picks the colour and caption: "confirm"
        // gives green Confirm and "cancel" gives red Cancel.
        if (text == null && source != null && source.image != null && source.image.sprite != null)
        {
            var name = source.image.sprite.name.Replace("(Clone)", "");
            if (name == "confirm") { color = Color.green; target.text = Text("ui.confirm", "Confirm"); }
            if (name == "cancel") { color = Color.red; target.text = Text("ui.autogen.Cancel", "Cancel"); }
        }
        // An inline colour tag in the source text overrides the colour, e.g. "<color=#00FF00>Yes"
        // gives green and so the positive class.
        var inline = Regex.Match(text != null ? text.text : "", "<color=([^>]+)>", RegexOptions.IgnoreCase);
        if (inline.Success && ColorUtility.TryParseHtmlString(inline.Groups[1].Value.Trim('"', '\''), out var parsed)) color = parsed;
        // Green-dominant colours get the positive class and red-dominant the negative one; white
        // or other ties get neither.
        target.EnableInClassList("vendor-positive", color.g > color.r && color.g > color.b);
        target.EnableInClassList("vendor-negative", color.r > color.g && color.r > color.b);
        // Enabled only when the source exists, is enabled and is interactable.
        target.SetEnabled(source != null && source.enabled && source.interactable);
    }

    // The re-openable adapter refreshes Unity strings by itself; this panel refreshes its cards.
    private void RefreshLocalizedDetails()
    {
        Root.Q("vendor-close").tooltip = Text("ui.close", "Close");
        // Row tooltips are redone for the overlapping range of rows and entries.
        for (var i = 0; i < rows.Count && i < entries.Count; i++)
            rows[i].tooltip = Text("item.name." + entries[i].Item.ItemID, entries[i].Item.ItemID.ToString());
        if (bankSearch != null) bankSearch.textEdition.placeholder = Text("ui.search", "Search") + "...";
        if (bankCapacity != null) bankCapacity.tooltip = Text("ui.bank", "Bank");
        // The bank grid is re-rendered so its tile tooltips and labels use the new language.
        if (IsBankGrid) RenderBank(); // descriptions/header strings use localized lookups
        if (selected == null) { quick.HideCard(); return; }
        if (quick.CardOpen) ShowSelectedCard();
    }

    /// <summary>
    /// Null becomes an empty string; tags are removed before timestamps are localized.
    /// </summary>
    public static string PlainText(string value) => LocalDates(Regex.Replace(value ?? "", "<[^>]*>", ""));

    // Rewrites ISO timestamps in the active language's local format; unparsable text remains verbatim.
    public static string LocalDates(string value)
    {
        // Spanish and PortugueseBR use their own cultures; every other language formats with
        // en-US.
        var culture = CultureInfo.GetCultureInfo(LocalizationManager.Language == "Spanish" ? "es-ES"
            : LocalizationManager.Language == "PortugueseBR" ? "pt-BR" : "en-US");
        // Only full ISO 8601 timestamps with seconds and a Z or offset are rewritten, into short
        // local date and time; anything that fails to parse is kept as written.
        return Regex.Replace(value ?? "", @"\b\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d+)?(?:Z|[+-]\d{2}:\d{2})\b",
            match => DateTimeOffset.TryParse(match.Value, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var moment) ? moment.LocalDateTime.ToString("g", culture)
            : match.Value);
    }

    public void Dispose()
    {
        // The static bank flag is cleared and both static event handlers removed, so a disposed
        // view stops receiving inventory and slot events.
        BankShown = false;
        ItemsUiFlags.DetailedSlotsChanged -= RefreshTiles;
        Inventory.ListsChanged -= RenderBankBag;
        quick.HideCard();
        localization.Dispose();
        // Releases the search box's input hold if it still had focus when the view went away.
        ReleaseBankSearch();
        itemDetails.Dispose();
        // Detaches the vendor root from its host.
        Root.RemoveFromHierarchy();
    }

    /// <summary>
    /// Pairs an item definition with an instance; store stock builds a fresh instance per id, while
    /// buyback and bank entries carry the player's own item.
    /// </summary>
    public sealed class Entry
    {
        public Item Item;
        public InventoryItem Instance;
    }
}
