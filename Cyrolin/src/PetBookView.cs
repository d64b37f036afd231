/*
 * Shows the owned-pet book inside a reused pets shop panel. The constructor hides the shop-only
 * parts, adds copy slots, a shop button and ability tabs, and wires the action button to the route
 * or use callbacks. SetOwnedPets copies the inventory into a snapshot and groups summonable items
 * by kind with their copies. It also appends listed unowned catalog pets as locked entries, and
 * rebuilds the tile list only when the snapshot differs. RebuildList filters by the ability tab,
 * and RefreshSelection keeps or falls back the selected kind and decides whether copy slots show.
 * RefreshAction then redraws out markers and the summon or dismiss label, so selection changes end
 * with RefreshSelection followed by RefreshAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// Owned pet book. It snapshots and diffs the local inventory, while actions
// go through callbacks handled elsewhere.
public sealed class PetBookView : IDisposable
{
    /// <summary>
    /// MaxCopies bounds the slot arrays and how many copies of one kind can be picked; further
    /// copies stay in the group but get no slot.
    /// </summary>
    const int MaxCopies = 3, BankMinionKind = 508;
    /// <summary>
    /// Sizes in screen pixels, divided by the viewport scale to get layout units, so at scale 0.5
    /// the 52 pixel touch target becomes 104 units.
    /// </summary>
    const float TouchPixels = 52f, ShopCaptionPixels = 16f;

    readonly ItemDatabase database;
    readonly ScrollView list;
    readonly Button shop;
    readonly VisualElement copyRow;
    readonly Label detailName, detailLegendary;
    /// <summary>
    /// Private copies of the last owned list, compared item by item on the next SetOwnedPets; these
    /// same row objects are stored in the pet groups' copy lists.
    /// </summary>
    readonly List<InventoryItem> snapshot = new List<InventoryItem>();
    /// <summary>
    /// One entry per pet kind: uid is the first owned copy's unique id, or 0 for a locked catalog
    /// entry whose copies list is null.
    /// </summary>
    readonly List<(int uid, Item item, List<InventoryItem> copies)> pets = new List<(int, Item, List<InventoryItem>)>();
    /// <summary>
    /// Pets shop catalog without duplicate item ids, filled once in the constructor.
    /// </summary>
    readonly List<Item> catalog = new List<Item>();
    readonly Button[] copyButtons = new Button[MaxCopies];
    readonly Label[] copyNames = new Label[MaxCopies], outLabels = new Label[MaxCopies];
    /// <summary>
    /// Entries passing the current ability filter, in the same order as the list's tiles, which
    /// RefreshSelection relies on to index tiles.
    /// </summary>
    List<(int uid, Item item, List<InventoryItem> copies)> shown;
    Button selectedTile;
    /// <summary>
    /// actionUid and outMask start at -1 so the first RefreshAction redraws; ability 0 means no tab
    /// filter.
    /// </summary>
    int selectedKindId, selectedUid, selectedLockedId, ability, actionUid = -1, outMask = -1;
    bool actionActive, initialized, copiesEnabled, showCopySlots;
    List<InventoryItem> selectedCopies;
    /// <summary>
    /// Unique ids of the copies currently out, as last passed in; null is treated as none out.
    /// </summary>
    IList<int> activePets;
    /// <summary>
    /// viewportScale stays 0 until SetViewport, and ApplyTouchTargets does nothing while it is not
    /// positive.
    /// </summary>
    float viewportScale, viewportDpi;

    public PetsShopView Presentation { get; }
    public VisualElement Root => Presentation.Root;
    public int SelectedUid => selectedUid;
    public int SelectedLockedId => selectedLockedId;

    /// <summary>
    /// use is called with ActionUid() when the action button is pressed for an owned pet; route
    /// gets "shop" from the shop button and from the action button on a locked pet.
    /// </summary>
    public PetBookView(VisualElement host, ObjectHelper helper, Action<int> use, Action<string> route)
    {
        database = helper.ItemDatabase;
        // Without a store object the catalog stays empty, so no locked entries are added.
        if (helper.IAP_store_class != null)
            foreach (Item item in helper.IAP_store_class.PetsShopCatalog())
                if (!catalog.Exists(c => c.ItemID == item.ItemID)) catalog.Add(item);

        // The action button routes a locked pet to the shop and otherwise
        // uses the acting copy.
        Presentation = new PetsShopView(host, helper.list_of_resourcesDB,
            _ => { if (selectedLockedId != 0) route("shop"); else use(ActionUid()); }, route);
        Root.AddToClassList("pets-book");
        list = Root.Q<ScrollView>("pets-list");
        detailName = Root.Q<Label>("pets-name");
        // Rich text is off because this label can show a copy name read from saved metadata.
        detailName.enableRichText = false;
        detailLegendary = LegendaryTag("pets-detail-legendary");
        detailLegendary.AddToClassList("pets-detail-legendary");
        detailLegendary.AddToClassList("pets-legendary-hidden");
        // Index 1 places the legendary tag right after the first child of the detail heading.
        Root.Q(null, "pets-detail-heading").Insert(1, detailLegendary);
        copyRow = Root.Q("pets-copy-slots");
        for (int i = 0; i < MaxCopies; i++)
        {
            // A per-iteration copy so each slot's click handler captures its own index rather than
            // the loop's final value.
            int slot = i;
            var slotButton = new Button(() => SelectCopy(slot)) { name = "pets-copy-" + (i + 1) };
            slotButton.AddToClassList("pets-copy-slot");
            var name = new Label { name = "pets-copy-name", pickingMode = PickingMode.Ignore };
            name.enableRichText = false;
            name.AddToClassList("pets-copy-name");
            var marker = new Label { pickingMode = PickingMode.Ignore };
            marker.AddToClassList("pets-copy-out");
            marker.AddToClassList("pets-row-trait");
            slotButton.Add(name);
            slotButton.Add(marker);
            copyRow.Add(slotButton);
            CollectionText.Set(marker, () => PetsShopView.Text("ui.pets.book.out", "Out"));
            copyButtons[i] = slotButton;
            copyNames[i] = name;
            outLabels[i] = marker;
        }
        Presentation.SetPreviewScale(2f);
        // Hides shop parts that have no use in the owned book.
        foreach (string hidden in new[] { "pets-currency", "pets-balance", "pets-gem", "pets-clips", "pets-rotation", "pets-description" })
            Root.Q(hidden).style.display = DisplayStyle.None;
        Root.Q(null, "pets-walk").style.display = DisplayStyle.None;
        var title = Root.Q<Label>("pets-title");
        // Renamed before the Bind call below, which looks the label up by the new name.
        title.name = "pets-book-title";
        PanelWindowSizing.HeaderIdentity(title, "PetBook");
        PanelWindowSizing.HeaderHelp(title, "tutorial_pet_book");
        Bind("pets-book-title", "ui.pets.book.title", "Pets");
        Bind("pets-category", "ui.pets.book.owned", "Owned pets");
        Bind("pets-footer", "ui.pets.book.footer", "Select a pet to summon or dismiss it");
        Bind("pets-empty", "ui.pets.book.empty", "You do not own any pets yet.");
        CollectionText.Tooltip(Root.Q("pets-close"), () => PetsShopView.Text("ui.pets.book.close", "Close Pets"));
        Root.Q("pets-price").style.display = DisplayStyle.None;
        Root.Q("pets-buy-gem").style.display = DisplayStyle.None;

        shop = new Button(() => route("shop")) { name = "pets-book-shop" };
        shop.AddToClassList("pets-book-shop");
        CollectionText.Set(shop, () => PetsShopView.Text("ui.pets.book.shop", "Open pet shop"));
        Root.Q(null, "pets-catalog").Add(shop);

        // Each tab's name ends in its ability id.
        foreach (Button tab in Root.Query<Button>(null, "pets-tab").ToList())
            if (int.TryParse(tab.name.Substring("pets-tab-".Length), out int id))
                tab.clicked += () =>
                {
                    ability = id;
                    // Zeroed first because RebuildList saves and restores whatever offset it
                    // finds, so a new tab opens at the top.
                    list.scrollOffset = Vector2.zero;
                    RebuildList();
                    RefreshAction();
                };
        Presentation.SelectCategory(0);
    }

    /// <summary>
    /// The notice lasts until the next RefreshSelection, which puts the default footer back.
    /// </summary>
    public void ShowNotice(Func<string> text)
    {
        CollectionText.Set(Root.Q<Label>("pets-footer"), text);
    }

    // True when no pet is owned, only locked catalog entries.
    public bool OwnsNoPet => pets.TrueForAll(p => p.uid == 0);

    public void ShowDefaultFooter(bool ownsNoPet)
    {
        CollectionText.Set(Root.Q<Label>("pets-footer"), () => DefaultFooter(ownsNoPet));
    }

    public static string DefaultFooter(bool ownsNoPet)
    {
        return !ownsNoPet
            ? PetsShopView.Text("ui.pets.book.footer", "Select a pet to summon or dismiss it")
            : PetsShopView.Text("ui.pets.book.none.pets", "Get your first pet in the pet shop.");
    }

    void Bind(string name, string key, string fallback)
    {
        CollectionText.Set(Root.Q<Label>(name), () => PetsShopView.Text(key, fallback));
    }

    // True when the local player's nickname is on the admin or mod team.
    public static bool LocalStaff(ObjectHelper helper)
    {
        // Each link is null-checked, so a missing helper, remote variables, player object,
        // nickname or team list yields false instead of throwing.
        var vars = helper != null && helper.variables_puller != null ? helper.variables_puller.RemoteVars : null;
        var pai = helper != null && helper.LocalPlayerObject != null ? helper.LocalPlayerObject.GetComponent<PlayerAccountInfo>() : null;
        // The nickname is lowercased before lookup, so a match needs the team lists to hold
        // lowercase names.
        string nick = pai != null && pai.PlayerNickname != null ? pai.PlayerNickname.ToLower() : null;
        return vars != null && nick != null &&
               ((vars.admin_team?.members?.Contains(nick)) == true ||
                (vars.mod_team?.members?.Contains(nick)) == true);
    }

    public void SetOwnedPets(List<InventoryItem> owned, IList<int> active, bool allowCopies)
    {
        activePets = active;
        // Rows rebuild only when identity, order or, with copies enabled,
        // saved metadata change.
        bool changed = !initialized || copiesEnabled != allowCopies ||
            snapshot.Count != (owned?.Count ?? 0);
        copiesEnabled = allowCopies;
        // The per-item check runs only when the counts match, keeping snapshot indexing in range;
        // a snapshot of ids 7, 9 against owned 9, 7 differs at index 0 and rebuilds.
        if (!changed && owned != null)
            for (int i = 0; i < owned.Count; i++)
                if (snapshot[i].itemUniqueID != owned[i].itemUniqueID || snapshot[i].itemID != owned[i].itemID ||
                    (copiesEnabled && snapshot[i].meta_data != owned[i].meta_data))
                { changed = true; break; }
        if (changed)
        {
            initialized = true;
            snapshot.Clear();
            pets.Clear();
            if (owned != null)
                foreach (InventoryItem copy in owned)
                {
                    // A new row is built so later changes to the caller's items do not alter the
                    // snapshot used for comparison.
                    var row = new InventoryItem { itemID = copy.itemID, itemUniqueID = copy.itemUniqueID, meta_data = copy.meta_data };
                    snapshot.Add(row);
                    Item item = database.FetchItemByID(copy.itemID);
                    // Items missing from the database or not used as summons stay in the snapshot
                    // for change detection but get no entry.
                    if (item?.useAs != Item.UseAs.Summon) continue;
                    // Group copies of one kind, keeping the first as the
                    // entry's uid.
                    int i = pets.FindIndex(p => p.item.ItemID == copy.itemID);
                    // For owned uids 11 and 12 of one kind the entry becomes (11, item, [11, 12]);
                    // a repeated uid 12 is not added twice.
                    if (i < 0) pets.Add((copy.itemUniqueID, item, new List<InventoryItem> { row }));
                    else if (!pets[i].copies.Exists(p => p.itemUniqueID == row.itemUniqueID)) pets[i].copies.Add(row);
                }
            // Listed catalog pets that are not owned are added as locked entries.
            foreach (Item item in catalog)
                if (!pets.Exists(p => p.item.ItemID == item.ItemID) &&
                    CrownReliquary.GoldenPetListedFor(item.ItemID, false))
                    pets.Add((0, item, null));
            // activePets is stored even without a rebuild, so RefreshAction below still picks up
            // summon or dismiss changes.
            RebuildList();
        }
        RefreshAction();
    }

    public void SetViewport(float width, float height, float scale, Rect safe, float dpi)
    {
        viewportScale = scale;
        viewportDpi = dpi;
        // Scales below 1 use the compact layout.
        Root.EnableInClassList("pets-book-compact", scale < 1f);
        Presentation.SetViewport(width, height, scale, safe, dpi);
        // A scale of zero or less skips shop sizing; ApplyTouchTargets returns early for it as
        // well.
        if (scale > 0f)
        {
            float shopPixels = ShopTouchUnits(scale);
            shop.style.minWidth = shopPixels;
            shop.style.minHeight = shopPixels;
            MenuTextStyles.SetFontSize(shop, 20f, Mathf.Ceil(ShopCaptionPixels / scale));
        }
        ApplyTouchTargets();
    }

    /// <summary>
    /// Adds one unit over the touch floor, for example 0.5 more at scale 2.
    /// </summary>
    internal static float ShopTouchUnits(float scale) => UiScale.TouchFloor(scale) + 1f / scale;

    void ApplyTouchTargets()
    {
        if (viewportScale <= 0f) return;
        float pixels = Mathf.Ceil(TouchPixels / viewportScale);
        // With slots shown, copy buttons get at least 52 units and more below scale 1 (104 at
        // 0.5); otherwise the inline minimum is cleared so stylesheets decide.
        var copySize = showCopySlots ? new StyleLength(Mathf.Max(TouchPixels, pixels)) : new StyleLength(StyleKeyword.Null);
        foreach (Button copy in copyButtons) copy.style.minHeight = copySize;
        var help = Root.Q<Button>("panel-help");
        if (help != null) help.style.minWidth = help.style.minHeight = UiScale.TouchFloor(viewportScale);
        // The action button takes the same minimum height as the copy slots.
        Root.Q("pets-buy").style.minHeight = copySize;
        var close = Root.Q<Button>("pets-close");
        // Close is laid out with the scaled pixel size while slots show and with the raw 52
        // otherwise.
        if (showCopySlots)
            PanelWindowSizing.Header(close.parent,
                InventoryPresentation.LayoutClose(close, viewportScale, viewportDpi, pixels));
        else
            PanelWindowSizing.Header(close.parent,
                InventoryPresentation.LayoutClose(close, viewportScale, viewportDpi, TouchPixels));
    }

    bool IsOut(int uid) => activePets != null && activePets.Contains(uid);

    // Legacy-only out copy for this kind, else 0.
    int LegacyOutUid()
    {
        // With copies disabled the copies of a kind act as one pet, so the first out copy in group
        // order is the one the action targets.
        if (selectedCopies == null) return 0;
        foreach (InventoryItem copy in selectedCopies) if (IsOut(copy.itemUniqueID)) return copy.itemUniqueID;
        return 0;
    }

    int ActionUid()
    {
        // Without copies, act on whichever copy is already out, else the selected one.
        int outUid = copiesEnabled ? 0 : LegacyOutUid();
        // Example: copies 11 and 12 with 12 out and 11 selected; with copies disabled this returns
        // 12 so the button dismisses it, with copies enabled it returns 11.
        return outUid != 0 ? outUid : selectedUid;
    }

    // Redraws the out markers and the action label only when they change.
    // Per-copy out flags (bit n = selectedCopies[n] is the pet currently out),
    // for the slot-owned Out marker.
    void RefreshAction()
    {
        if (showCopySlots)
        {
            // Bit i is set when copy i is out, so three copies with only the second out give
            // 0b010; copies past MaxCopies are not checked.
            int bits = 0;
            for (int i = 0; i < CopyCount; i++)
                if (IsOut(selectedCopies[i].itemUniqueID)) bits |= 1 << i;
            if (bits != outMask)
            {
                outMask = bits;
                for (int i = 0; i < CopyCount; i++)
                    outLabels[i].EnableInClassList("pets-copy-out-hidden", (bits & (1 << i)) == 0);
            }
        }
        int uid = ActionUid();
        bool active = uid != 0 && IsOut(uid);
        // Returns unless the acting uid or its out state changed; locked state is not compared,
        // which is why RefreshSelection resets actionUid to force this redraw.
        if (actionUid == uid && actionActive == active) return;
        actionUid = uid;
        actionActive = active;
        // locked is captured as a value, while actionActive is read from the field each time the
        // text function runs.
        bool locked = selectedLockedId != 0;
        CollectionText.Set(Root.Q<Label>("pets-buy-label"),
            () => locked ? PetsShopView.Text("ui.pets.book.get.shop", "Get it in the Pet shop")
                : actionActive ? PetsShopView.Text("ui.pets.book.dismiss", "Dismiss")
                : PetsShopView.Text("ui.pets.book.summon", "Summon"));
    }

    int CopyCount => Math.Min(MaxCopies, selectedCopies?.Count ?? 0);

    void SelectCopy(int slot)
    {
        // Ignored while slots are hidden or for a slot past the selected kind's copies.
        if (!showCopySlots || slot >= CopyCount) return;
        selectedUid = selectedCopies[slot].itemUniqueID;
        RefreshCopySelection();
        RefreshAction();
    }

    void RefreshCopySelection()
    {
        for (int i = 0; i < CopyCount; i++)
            copyButtons[i].EnableInClassList("selected", selectedCopies[i].itemUniqueID == selectedUid);
        // A saved name is shown as plain text; otherwise the kind's name.
        var copy = selectedCopies.Find(p => p.itemUniqueID == selectedUid);
        // Read once here and captured by both text functions below.
        string savedName = SavedCopyName(copy);
        CollectionText.Set(detailName, () => savedName ?? PetsShopView.Text("item.name." + copy.itemID, PetsShopView.Text("ui.pets.companion", "Companion")));
        CollectionText.Tooltip(detailName, () => savedName ?? PetsShopView.Text("item.name." + copy.itemID, PetsShopView.Text("ui.pets.companion", "Companion")));
    }

    // Reads a copy's saved name from its metadata when the format matches.
    static string SavedCopyName(InventoryItem copy)
    {
        // Splits on both bracket characters; only metadata giving exactly 21 pieces whose second
        // piece is "P:" is read, and the sixth piece is taken as the name.
        string[] buttons = copy.meta_data?.Split('[', ']');
        if (buttons == null || buttons.Length != 21 || buttons[1] != "P:") return null;
        string sectionName = buttons[5];
        // A blank name or the literal "Companion" counts as none, so the kind's localized name is
        // used instead.
        return !string.IsNullOrWhiteSpace(sectionName) && sectionName != "Companion" ? sectionName : null;
    }

    // Selects the pet that owns `uid`.
    public void SelectPet(int uid)
    {
        // When no owned copy matches, the default tuple has a null item and the call is ignored;
        // locked entries are skipped by the null copies check.
        var row = pets.Find(p => p.copies != null && p.copies.Exists(c => c.itemUniqueID == uid));
        if (row.item == null) return;
        selectedKindId = row.item.ItemID;
        selectedLockedId = 0;
        // With copies disabled the kind's first uid is selected, whichever copy was passed.
        selectedUid = copiesEnabled ? uid : row.uid;
        RefreshSelection();
        RefreshAction();
    }

    // Selects an unowned catalog pet's entry.
    public void SelectLocked(int itemId)
    {
        // Only locked entries can be selected this way; owned kinds are ignored.
        if (!pets.Exists(p => p.uid == 0 && p.item.ItemID == itemId)) return;
        selectedKindId = selectedLockedId = itemId;
        selectedUid = 0;
        RefreshSelection();
        RefreshAction();
    }

    static Label LegendaryTag(string name)
    {
        var tag = new Label { name = name, pickingMode = PickingMode.Ignore };
        tag.AddToClassList("pets-legendary");
        CollectionText.Set(tag, () => PetsShopView.Text("ui.collections.legendary", "Legendary"));
        return tag;
    }

    void RebuildList()
    {
        shown = pets.Where(p => ability == 0 || PetsShopView.AbilityOf(p.item) == ability).ToList();
        // Saved before clearing so the position can be restored after the new tiles are laid out.
        Vector2 scroll = list.scrollOffset;
        CollectionText.Unbind(list);
        list.Clear();
        selectedTile = null;
        foreach ((int uid, Item item, List<InventoryItem> _) in shown)
        {
            // Locals captured by the tile's click handler; locked tiles select by item id, owned
            // tiles by the entry's uid.
            int uidCopy = uid, id = item.ItemID;
            bool locked = uid == 0;
            Button tile = Presentation.CreatePetTile(item, locked ? "pet-locked-" + id : "pet-owned-" + uid, false,
                () => { if (locked) SelectLocked(id); else SelectPet(uidCopy); });
            if (locked)
            {
                tile.AddToClassList("pets-row-locked");
                // Dims each existing child rather than the tile, so the lock cue added afterwards
                // stays fully opaque.
                foreach (VisualElement child in tile.Children()) child.style.opacity = 0.4f;
                var cue = new VisualElement { name = "pets-row-lock", pickingMode = PickingMode.Ignore };
                InventoryPresentation.Sprite(cue, "lock");
                cue.style.position = Position.Absolute;
                cue.style.top = 6; cue.style.right = 6;
                cue.style.width = 24; cue.style.height = 24;
                tile.Add(cue);
            }
            // A bank minion is tagged legendary in its tile's copy column.
            if (id == BankMinionKind)
            {
                Label tag = LegendaryTag("pets-tile-legendary");
                tag.AddToClassList("pets-tile-legendary");
                tile.Q(null, "pets-row-copy").Add(tag);
            }
            list.Add(tile);
        }
        list.style.display = shown.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        Root.Q("pets-empty").style.display = shown.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        // No pets at all, or none in this category.
        CollectionText.Set(Root.Q<Label>("pets-empty"), () => pets.Count == 0
            ? PetsShopView.Text("ui.pets.book.empty", "You do not own any pets yet.")
            : PetsShopView.Text("ui.pets.shop.empty", "No companions in this category. Choose another category."));
        // The shop button shows only while no pet is owned.
        shop.style.display = OwnsNoPet ? DisplayStyle.Flex : DisplayStyle.None;
        CollectionText.Set(Root.Q<Label>("pets-category"), () => CollectionText.Format(
            "ui.pets.category.heading", "Companions · {0}", PetsShopView.Ability(ability)));
        // Counts owned kinds, not copies: 2 owned and 3 locked entries read "2 of 5 collected".
        int collected = pets.Count(p => p.uid != 0);
        CollectionText.Set(Root.Q<Label>("pets-count"), () => CollectionText.Format(
            "ui.pets.book.collected", "{0} of {1} collected", collected, pets.Count));
        // Must follow the loop, because RefreshSelection indexes the tiles just added.
        RefreshSelection();
        // After layout, so restoring the offset lands on content it can reach.
        list.schedule.Execute(() => list.scrollOffset = scroll);
    }

    void RefreshSelection()
    {
        // Keep the selected kind across rebuilds, else fall back to the first.
        int index = shown.FindIndex(p => p.item.ItemID == selectedKindId && (p.uid == 0) == (selectedLockedId != 0));
        if (index < 0 && shown.Count > 0) index = 0;
        var row = index >= 0 ? shown[index] : default;
        // The index matches shown because the loop above added exactly one tile per shown entry,
        // in order.
        var tile = index >= 0 ? (Button)list.contentContainer[index] : null;
        if (selectedTile != tile)
        {
            selectedTile?.RemoveFromClassList("selected");
            selectedTile = tile;
            selectedTile?.AddToClassList("selected");
        }
        selectedKindId = row.item?.ItemID ?? 0;
        // Locked state comes from the resolved row, so falling back to an owned first tile clears
        // an earlier locked selection.
        selectedLockedId = row.uid == 0 ? selectedKindId : 0;
        selectedCopies = row.copies;
        int selectedSlot = selectedCopies?.FindIndex(copy => copy.itemUniqueID == selectedUid) ?? -1;
        // selectedUid survives only when copies are enabled and it names one of the first three
        // copies; otherwise it becomes the entry's uid, 0 for a locked pet.
        if (!copiesEnabled || selectedSlot < 0 || selectedSlot >= MaxCopies) selectedUid = row.uid;
        ShowDefaultFooter(OwnsNoPet);
        Presentation.ShowPet(row.item);
        detailLegendary.EnableInClassList("pets-legendary-hidden", selectedKindId != BankMinionKind);

        // One-copy pets and legacy inventories (copiesEnabled false) keep
        // the copy slots hidden.
        bool slots = copiesEnabled && CopyCount > 1;
        if (showCopySlots != slots)
        {
            showCopySlots = slots;
            copyRow.EnableInClassList("pets-copy-slots-visible", showCopySlots);
            ApplyTouchTargets(); // the header Close geometry depends on this state
        }
        if (showCopySlots)
        {
            // Slots past the selected kind's copy count are hidden.
            for (int i = 0; i < MaxCopies; i++)
                copyButtons[i].EnableInClassList("pets-copy-slot-hidden", i >= CopyCount);
            for (int i = 0; i < CopyCount; i++)
            {
                // Each slot shows its saved name or a numbered label.
                string savedName = SavedCopyName(selectedCopies[i]);
                // Copied per iteration so each slot's text function shows its own 1-based number.
                int number = i + 1;
                CollectionText.Set(copyNames[i], () => savedName ?? CollectionText.Format("ui.pets.book.copy", "Copy {0}", number));
                CollectionText.Tooltip(copyButtons[i], () => savedName ?? CollectionText.Format("ui.pets.book.copy", "Copy {0}", number));
            }
            RefreshCopySelection();
        }
        // Forces the next RefreshAction to redraw.
        actionUid = -1;
        outMask = -1;
        // Price and gem are hidden again after each selection change, as in the constructor.
        Root.Q("pets-price").style.display = DisplayStyle.None;
        Root.Q("pets-buy-gem").style.display = DisplayStyle.None;
    }

    public void Dispose() => Presentation.Dispose();
}
