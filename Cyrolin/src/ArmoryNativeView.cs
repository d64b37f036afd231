/*
 * Drives a UI Toolkit armory screen that lists saved equipment sets and shows one chosen set's
 * slots, stats and dialogs. SetData and ShowSets rebuild the set list from ArmoryPlayerData;
 * ShowSlot fills the parallel tiles and values lists with one entry per slot (19) for the chosen
 * set, and ShowItem or ShowStats then read those lists through shownItem and statsOpen. One modal
 * serves messages, confirmations and the icon picker, tracked by dialogKind and confirmed. Text
 * comes from LocalizedVisualTree bindings that re-run through RefreshText, and Dispose detaches
 * every handler the constructor registered.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class ArmoryNativeView : IDisposable
{
    /// <summary>
    /// Raised by the icon picker with the chosen index, where 0 means no icon and n refers to
    /// ArmorySetIdentity.Icons[n - 1].
    /// </summary>
    public Action<int> ChangeIcon;

    /// <summary>
    /// Holds "message", "confirm" or "icons" while the modal is open and null after CloseDialog;
    /// ShowLocalizedMessage checks it so that an empty message closes only a message dialog.
    /// </summary>
    string dialogKind;
    /// <summary>
    /// Pending action of a confirm dialog. CloseDialog clears it, so a stale confirmation cannot
    /// run after the dialog was closed or reopened.
    /// </summary>
    Action confirmed;

    public Action Close;

    readonly ObjectHelper helper;
    readonly UIDocument document;
    readonly LocalizedVisualTree localization;
    /// <summary>
    /// Every button wired through Listen, kept so that Dispose can remove exactly those click
    /// callbacks.
    /// </summary>
    readonly List<(Button, Action)> handlers = new List<(Button, Action)>();
    readonly Action<int> select;
    readonly Action<int> purchase;
    /// <summary>
    /// The callbacks are stored in fields because UI Toolkit needs the same delegate instance to
    /// unregister them in Dispose.
    /// </summary>
    readonly EventCallback<ChangeEvent<bool>> compareHandler;
    readonly EventCallback<GeometryChangedEvent> canvasHandler;
    readonly EventCallback<GeometryChangedEvent> statsHandler;
    readonly VisualElement canvasRoot;
    /// <summary>
    /// Parallel to values: both lists are indexed by slot number 0–18 and are rebuilt together in
    /// ShowSlot. tiles[i] is the element inside cell "armory-slot-i", so tile.parent is that cell.
    /// </summary>
    readonly List<VisualElement> tiles = new List<VisualElement>();
    readonly List<InventoryItem> values = new List<InventoryItem>();
    Func<string> feedbackText;
    ArmoryPlayerData data;
    ArmoryLoadoutSlot selected;
    /// <summary>
    /// Index into tiles and values of the item whose overlay card is open, or -1 when none is open.
    /// Skill popups do not set it.
    /// </summary>
    int shownItem = -1;
    ItemPopupHost skillDetails;
    VisualElement itemOverlay;
    ItemQuickView itemSummary;
    ItemDetailsPanel fullItemDetails;
    VisualElement setPanel;
    bool comparePreferred;
    bool statsOpen;
    bool disposed;
    Rect safeArea;
    /// <summary>
    /// Canvas size and safe area used by the last successful PlaceWindow. They let repeated
    /// geometry events skip re-placing the window.
    /// </summary>
    Vector2 placedCanvas;
    Rect placedSafe;

    const float SkillTileWidth = 64f;
    const float ItemTouchTarget = 52f;

    public VisualElement Root { get; }
    public bool BankVerified { get; set; }
    public bool CheckingBank { get; set; }

    /// <summary>
    /// Recomputed on every read, so each use reflects the current selection and the current
    /// BankVerified and CheckingBank flags.
    /// </summary>
    ArmoryEquipmentAdapter.Availability SelectedAvailability =>
        ArmoryEquipmentAdapter.Inspect(selected, helper, BankVerified, CheckingBank);

    public bool IsShowingChooser { get; private set; } = true;

    /// <summary>
    /// Wires the static markup under "armory-root". Then ShowSlot(null) starts in the chooser state
    /// with no set selected, and PlaceWindow sizes the window if the panel already has a layout.
    /// </summary>
    public ArmoryNativeView(UIDocument document, ObjectHelper helper, Action<int> select, Action<int> purchase)
    {
        this.document = document;
        this.helper = helper;
        this.select = select;
        this.purchase = purchase;
        canvasRoot = document.rootVisualElement;
        Root = canvasRoot.Q("armory-root");
        // RefreshText is passed as the tree's refresh callback, so the unbound texts and tooltips
        // below are updated together with the bound ones.
        localization = new LocalizedVisualTree(Root, RefreshText);
        Listen("btn-icon", ShowIcons);
        Listen("btn-rename", () => { Q<TextField>("loadout-name-field").Focus(); Q<TextField>("loadout-name-field").SelectAll(); });
        Listen("btn-stats", () => ShowStats(!statsOpen));
        Listen("back-set", () => select(-1));
        Listen("dialog-close", CloseDialog);
        // Stores the user's preference separately from the toggle, because RefreshCompare may
        // disable the toggle while the preference is kept for later.
        compareHandler = evt => {
            comparePreferred = evt.newValue;
            RefreshCompare();
        };
        Q<Toggle>("compare-set").RegisterValueChangedCallback(compareHandler);
        InventoryPresentation.LayoutCompareSwitch(Q<Toggle>("compare-set"), new Vector2(132f, 48f), 1f);
        MenuTextStyles.Attach(Root);
        PanelWindowSizing.Header(Q("armory-header"), 48f);
        PanelWindowSizing.HeaderIdentity(Q<Label>("armory-title"), "Armory");
        PanelWindowSizing.HeaderHelp(Q<Label>("armory-title"), "tutorial_armory");
        InventoryPresentation.BindFlowClose(Q<Button>("btn-close"), Q("armory-header"), ItemTouchTarget);
        // Stores a delegate in userData for whoever reads this host; the delegate only adds the
        // "armory-full-reading" class to the element it receives.
        Q("armory-full-host").userData = (Action<VisualElement, string, float>)((e, s, u) => e.AddToClassList("armory-full-reading"));
        SetSprite(Q("equip-vip-icon"), "29102");
        // Every geometry change of the whole canvas re-places the window. PlaceWindow itself
        // returns early when nothing relevant changed.
        canvasHandler = _ => PlaceWindow();
        canvasRoot.RegisterCallback(canvasHandler);
        statsHandler = _ => LayoutStats();
        Q("detail-host").RegisterCallback(statsHandler);
        // Static event: it must be removed in Dispose, or the view would stay referenced after it
        // is gone.
        ItemsUiFlags.DetailedSlotsChanged += RefreshItemSlots;
        BindChrome();
        ShowSlot(null); PlaceWindow();
    }

    static string L(string key, string fallback)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    /// <summary>
    /// The two arrays are index-aligned: group 0 is the ten-slot equipment grid and groups 1–3 are
    /// the three-slot rows, with the English names used when no translation exists.
    /// </summary>
    static readonly string[] RingGroups = { "equipment", "main", "secondary", "supplies" };
    static readonly string[] RingFallback = { "Equipment", "Main", "Secondary", "Supplies" };

    static string SlotText(int index)
    {
        return InspectionSnapshotAdapter.SlotLabel(index);
    }

    static string GroupText(int group)
    {
        return L("ui.inspection." + RingGroups[group], RingFallback[group]);
    }

    /// <summary>
    /// Expects the named button to exist in the markup; a missing name would fail on the next line.
    /// </summary>
    void Listen(string name, Action callback)
    {
        var button = Q<Button>(name);
        button.clicked += callback;
        handlers.Add((button, callback));
    }

    VisualElement Q(string name)
    {
        return Root.Q(name);
    }

    T Q<T>(string name) where T : VisualElement
    {
        return Root.Q<T>(name);
    }
    /// <summary>
    /// Binds the fixed texts of the markup once. The stats button gets a delegate so its caption
    /// flips between "Slots" and "Stats" with statsOpen on every refresh.
    /// </summary>
    void BindChrome()
    {
        foreach ((string name, string key, string fallback) in new[] {
            ("armory-title", "ui.armory.title", "Armory"),
            ("btn-rename", "ui.armory.rename", "Rename"),
            ("chooser-title", "ui.armory.sets", "Saved sets"),
            ("back-set", "ui.armory.back.sets", "‹ Back"),
            ("btn-save", "ui.armory.save", "Save worn"),
            ("btn-share", "ui.armory.share", "Share worn"),
            ("btn-clear", "ui.armory.clear", "Clear"),
            ("dialog-close", "ui.back", "Back"),
            ("detail-hint", "ui.armory.select.hint", "Select a saved set"),
            ("detail-title", "ui.armory.stats", "Equipment stats")})
            localization.Bind(Q<TextElement>(name), key, fallback);
        localization.Bind(Q<Button>("btn-stats"), () =>
            statsOpen ? L("ui.armory.slots", "Slots") : L("ui.armory.stats.short", "Stats"));

        RefreshText();
    }

    /// <summary>
    /// The resolver is stored rather than its result, so the spinner text is re-resolved on each
    /// later RefreshText, for example after a language change.
    /// </summary>
    public void SetFeedback(Func<string> resolve)
    {
        feedbackText = resolve; RefreshText();
    }

    /// <summary>
    /// Updates everything that is not covered by a binding: tooltips, slot counts, the spinner,
    /// set-row quality tooltips, the icon button, the compare toggle and an open item card.
    /// Constructor bindings and most state changes call it.
    /// </summary>
    void RefreshText()
    {
        Q<Toggle>("compare-set").label = L("ui.item.compare", "Compare");
        Q("btn-close").tooltip = L("ui.armory.close", "Close Armory");
        Q("btn-icon").tooltip = L("ui.armory.icon.change", "Change set icon");
        Q("btn-stats").tooltip = L("ui.armory.stats", "Equipment stats");
        // Counts owned items among the first ten slots; Math.Min keeps the range valid while tiles
        // is still empty in the chooser.
        Q<Label>("equipment-title").text = GroupText(0) + " (" + Enumerable.Range(0, Math.Min(10, tiles.Count)).Count(Owned) + "/10)";
        for (int group = 0; group < 3; group++)
        {
            var title = Q<Label>("loadout-title-" + group);
            // Group g covers slots 10 + 3g to 12 + 3g; for group 2 that is slots 16, 17 and 18.
            // The null check covers the chooser state, where these titles do not exist yet.
            if (title != null) title.text = GroupText(group + 1) + " (" + Enumerable.Range(10 + group * 3, 3).Count(Owned) + ")";
        }
        RefreshStatus();
        var spinner = Q("armory-spinner").Q<Label>(null, "spinner-label");
        if (spinner is not null) spinner.text = feedbackText?.Invoke() ?? L("ui.armory.feedback.loading", "Loading...");
        for (int i = 0; i < tiles.Count; i++)
        {
            // The tooltip uses the item name when the slot resolved an item, and the plain slot
            // label as both the fallback and the empty-slot text.
            tiles[i].tooltip = values[i] == null ? SlotText(i) : L("item.name." + values[i].itemID, SlotText(i));
            var mark = tiles[i].parent?.Q<Label>("armory-slot-status-" + i);
            if (mark is not null) mark.tooltip = MarkTooltip(mark);
        }
        string qualityLabel = L("ui.armory.quality.caption", "Average Quality:");
        foreach (VisualElement row in Q("slot-list").Children())
        {
            var quality = row.Q(null, "armory-set-quality");
            if (quality is not null) quality.tooltip = qualityLabel;
        }
        RefreshIcon();
        RefreshCompare();
        InventoryDetailPresentation.RefreshText(setPanel);
        if (itemSummary?.CardOpen ?? false) RefreshItemSummary();
    }

    /// <summary>
    /// Builds the selected set's subtitle and equip button state. The label starts as "Ready" when
    /// nothing is missing from a saved set, or as availability.Text otherwise. A verified missing
    /// list replaces it, and the town-only rule is appended last.
    /// </summary>
    void RefreshStatus()
    {
        var availability = SelectedAvailability;
        string label = availability.Saved == 0 && ArmoryEquipmentAdapter.HasSaved(selected)
            ? L("ui.armory.ready", "Ready") : availability.Text;
        var missingList = MissingSlotNames(selected);
        // Missing names are shown only when the availability is verified; otherwise the
        // availability text keeps its unverified wording.
        bool missing = missingList.Count > 0 && !availability.Unverified;
        if (missing)
            label = L("ui.armory.missing.named", "Missing") + ": " + string.Join(", ", missingList)
                  + (availability.Bank > 0 ? " · " + availability.BankText : "");
        if (availability.TownOnly)
            label = label + " · " + L("ui.armory.town.only", "Equip in town only");
        var subtitle = Q<Label>("detail-subtitle");
        subtitle.text = label;
        subtitle.EnableInClassList("is-missing", missing);
        // Shows or hides the absolutely placed Platinum icon in front of the subtitle, based on
        // the same TownOnly flag.
        LayoutPlatinumRequirement(subtitle, availability.TownOnly);
        var equip = (VisualElement)Q<Button>("btn-equip");
        Q<Label>("equip-label").text = availability.Remote ? L("ui.armory.remote", "Remote equip")
            : L("ui.armory.equip", "Equip set");
        Q<Label>("equip-vip-text").text = availability.Platinum ? L("ui.armory.vip.platinum", "Platinum VIP")
            : L("ui.armory.platinum", "Platinum required");
        equip.EnableInClassList("has-vip", availability.Remote);
        equip.EnableInClassList("is-vip-locked", availability.TownOnly);
        equip.tooltip = availability.TownOnly
            ? ArmoryLocalizationHelper.GetBankVipRequiredMessage() : label;
    }

    /// <summary>
    /// Returns null for slots without the "has-mark" class, so those get no tooltip. Marked slots
    /// read as missing, in bank, or unverified, depending on the classes set in ShowSlot and the
    /// current BankVerified flag.
    /// </summary>
    string MarkTooltip(Label mark)
    {
        return mark.ClassListContains("has-mark")
            ? (mark.ClassListContains("is-missing") ? L("ui.armory.missing.item", "Missing item")
                : BankVerified ? L("ui.armory.bank.in", "In bank")
                : L("ui.armory.bank.unverified", "Bank not verified")) : null;
    }

    /// <summary>
    /// True only for slots with a resolved item whose tile was not marked missing. Indexes beyond
    /// the built tiles count as not owned.
    /// </summary>
    bool Owned(int index)
    {
        return index < tiles.Count && values[index] != null && !tiles[index].ClassListContains("armory-missing");
    }

    /// <summary>
    /// Lists the labels of slots whose saved uid is positive but resolves to Missing for the local
    /// player. It checks at most 19 entries, and a null slot or null uid array gives an empty list.
    /// </summary>
    List<string> MissingSlotNames(ArmoryLoadoutSlot slot)
    {
        var names = new List<string>();
        if (slot?.itemUids == null) return names;
        var local = ArmoryIconHelper.FindLocalPlayer(helper);
        for (int i = 0; i < slot.itemUids.Length && i < 19; i++)
            if (slot.itemUids[i] > 0 && ArmoryUidResolver.ResolveItemLocation(local, slot.itemUids[i]) == ItemLocationTag.Missing)
                names.Add(SlotText(i));
        return names;
    }

    /// <summary>
    /// A zero-width area means "not set", and PlaceWindow then derives one from the screen.
    /// </summary>
    public void SetSafeArea(Rect area)
    {
        safeArea = area;
        PlaceWindow();
    }

    /// <summary>
    /// Clearing placedCanvas defeats the unchanged-size check in PlaceWindow, so the window is
    /// placed again even if nothing moved.
    /// </summary>
    public void Layout()
    {
        placedCanvas = Vector2.zero;
        PlaceWindow();
        LayoutStats();
    }

    /// <summary>
    /// Returns early after Dispose, before the panel is attached, and while the canvas has no size
    /// yet. Otherwise it places the window inside the safe area and resizes the item slots.
    /// </summary>
    void PlaceWindow()
    {
        if (disposed || Root.panel == null)
            return;

        Vector2 canvas = Root.panel.visualTree.layout.size;
        if (canvas.x <= 0f || canvas.y <= 0f)
            return;

        Rect area = safeArea.width > 0f ? safeArea : RuntimeSafeArea(canvas);
        if (canvas == placedCanvas && area == placedSafe)
            return;

        placedCanvas = canvas;
        placedSafe = area;
        // The rect passed has its y set to canvas height minus the area's yMax, with width and
        // height taken as they are.
        PanelWindowSizing.Place(Root, new Rect(area.x, canvas.y - area.yMax, area.width, area.height), canvas);
        RefreshItemSlots();
    }

    /// <summary>
    /// Falls back to the whole canvas when the screen size is unknown or the panel renders into a
    /// texture, because screen insets do not apply there. Otherwise it scales Screen.safeArea from
    /// pixels to canvas units: on a 2000×1000 screen with a 1000×500 canvas, a safe area at x 100,
    /// y 0, 1800×950 becomes x 50, y (1000 − 950) / 1000 × 500 = 25, 900×475.
    /// </summary>
    Rect RuntimeSafeArea(Vector2 canvas)
    {
        if (Screen.width <= 0 || Screen.height <= 0 || document.panelSettings.targetTexture != null)
            return new Rect(Vector2.zero, canvas);

        Rect area = Screen.safeArea;
        return new Rect(
            area.x / Screen.width * canvas.x,
            (Screen.height - area.yMax) / Screen.height * canvas.y,
            area.width / Screen.width * canvas.x,
            area.height / Screen.height * canvas.y);
    }

    public void SetData(ArmoryPlayerData value)
    {
        data = value;
        BuildList();
    }

    /// <summary>
    /// Closes any open dialog before rebuilding the list.
    /// </summary>
    public void ShowSets()
    {
        CloseDialog();
        BuildList();
    }

    /// <summary>
    /// Rebuilds one button row per slot in data. Unbinding first stops the old rows' bindings from
    /// refreshing removed elements. With no data the list stays empty.
    /// </summary>
    void BuildList()
    {
        var body = Q("slot-list");
        localization.Unbind(body);
        body.Clear();
        if (data?.slots == null) return;
        var character = ArmoryIconHelper.FindLocalPlayer(helper);
        foreach (ArmoryLoadoutSlot value in data.slots)
        {
            // Copies the loop variable so each row's click closure keeps its own slot.
            var slot = value;
            var row = new Button(() =>
                {
                    // Locked rows start the purchase callback and unlocked rows the select
                    // callback, both with the slot's own slotIndex.
                    if (!slot.isUnlocked)
                        purchase(slot.slotIndex);
                    else
                        select(slot.slotIndex);
                }) { name = "armory-set-" + value.slotIndex };
            row.AddToClassList("armory-set-row");
            row.EnableInClassList("is-locked", !slot.isUnlocked);
            row.EnableInClassList("is-selected", selected != null && selected.slotIndex == slot.slotIndex);
            int icon = ArmorySetIdentity.Icon(slot.loadoutName);
            var mark = new VisualElement { name = "set-icon", pickingMode = PickingMode.Ignore };
            mark.AddToClassList("armory-set-icon");
            // Icon values are 1-based into ArmorySetIdentity.Icons. A value of 0 or less hides the
            // element and keeps its space, so names stay aligned across rows.
            if (icon > 0) SetSprite(mark, ArmorySetIdentity.Icons[icon - 1]);
            else mark.style.visibility = Visibility.Hidden;
            row.Add(mark);
            var text = new VisualElement { pickingMode = PickingMode.Ignore };
            text.AddToClassList("armory-set-text");
            row.Add(text);
            var name = new Label(ArmorySetIdentity.DisplayName(slot.loadoutName)) { name = "set-name", pickingMode = PickingMode.Ignore };
            name.AddToClassList("armory-heading");
            name.AddToClassList("armory-set-name");
            text.Add(name);
            var availability = new Label { name = "set-availability", pickingMode = PickingMode.Ignore };
            availability.AddToClassList("armory-muted");
            availability.AddToClassList("armory-set-state");
            text.Add(availability);
            bool saved = slot.isUnlocked && ArmoryEquipmentAdapter.HasSaved(slot);
            if (!slot.isUnlocked) localization.Bind(availability, "ui.armory.locked", "Locked");
            else if (!saved) localization.Bind(availability, "ui.armory.empty.hint", "Empty · Save worn equipment here");
            else
            {
                var listed = ArmoryEquipmentAdapter.Inspect(slot, helper, BankVerified, CheckingBank);
                var names = MissingSlotNames(slot);
                // The missing style is set once when the row is built, while the text binding
                // below recomputes its state on each refresh.
                availability.EnableInClassList("is-missing", names.Count > 0 && !listed.Unverified);
                localization.Bind(availability, () =>
                {
                    var current = ArmoryEquipmentAdapter.Inspect(slot, helper, BankVerified, CheckingBank);
                    var missing = MissingSlotNames(slot);
                    // Without verified missing names the row shows the availability text, or
                    // "Ready" when nothing is missing, in the bank or unverified.
                    if (current.Unverified || missing.Count == 0)
                        return current.Missing != 0 || current.Bank != 0 || current.Unverified ? current.Text : L("ui.armory.ready", "Ready");
                    // Shows at most three names: with five missing slots A–E the text becomes "A,
                    // B, C +2".
                    string list = string.Join(", ", missing.Take(3)) + (missing.Count > 3 ? " +" + (missing.Count - 3) : "");
                    return L("ui.armory.missing.named", "Missing") + ": " + list;
                });
                if (listed.TownOnly)
                {
                    var rule = new Label { name = "set-town", pickingMode = PickingMode.Ignore };
                    rule.AddToClassList("armory-set-state");
                    rule.AddToClassList("armory-set-town");
                    localization.Bind(rule, "ui.armory.town.only", "Equip in town only");
                    text.Add(rule);
                }
            }
            if (slot.isUnlocked)
            {
                var quality = new VisualElement { pickingMode = PickingMode.Ignore };
                quality.AddToClassList("armory-set-quality");
                row.Add(quality);
                var qualityIcon = new VisualElement { name = "set-quality-icon", pickingMode = PickingMode.Ignore };
                qualityIcon.AddToClassList("armory-set-quality-icon");
                SetSprite(qualityIcon, "stat_gear_quality");
                quality.Add(qualityIcon);
                int score = ArmoryStatHelper.ComputeQualityScoreFromLoadout(slot, helper);
                // Unlocked sets with nothing saved still show the quality block, with a dash
                // instead of the computed score.
                var qualityValue = new Label(saved ? score.ToString() : "—") { name = "set-quality", pickingMode = PickingMode.Ignore };
                qualityValue.AddToClassList("armory-set-quality-value");
                qualityValue.style.color = ArmoryColorHelper.GetItemQualityColor(score);
                quality.Add(qualityValue);
                quality.tooltip = L("ui.armory.quality.caption", "Average Quality:");
            }
            body.Add(row);
        }
    }

    /// <summary>
    /// Switches between the chooser (null) and one set's 19 slots. BackToSet must run first,
    /// because shownItem indexes the tiles list that is cleared below.
    /// </summary>
    public void ShowSlot(ArmoryLoadoutSlot slot)
    {
        BackToSet(); selected = slot; bool selectedItem = slot != null; IsShowingChooser = !selectedItem;
        Q("back-set").style.display = selectedItem ? DisplayStyle.Flex : DisplayStyle.None;
        Q("detail-head").style.display = selectedItem ? DisplayStyle.Flex : DisplayStyle.None;
        Q("detail-subtitle").style.display = selectedItem ? DisplayStyle.Flex : DisplayStyle.None;
        Q("detail-hint").style.display = selectedItem ? DisplayStyle.None : DisplayStyle.Flex;
        Q("action-row").style.display = selectedItem ? DisplayStyle.Flex : DisplayStyle.None;
        foreach (var child in Q("slot-list").Children())
            child.EnableInClassList("is-selected", selectedItem && child.name == "armory-set-" + slot.slotIndex);
        // Removes each tile's cell, not just the tile, and unbinds it so the bindings of removed
        // labels stop.
        foreach (var tile in tiles) { localization.Unbind(tile.parent); tile.parent.RemoveFromHierarchy(); }
        tiles.Clear(); values.Clear(); var panel = Q("loadout-panel"); localization.Unbind(panel); panel.Clear();
        if (!selectedItem)
        {
            ShowStats(false);
            Q("slots-view").style.display = DisplayStyle.None;
            RefreshStatus();
            return;
        }
        // The slots view stays hidden while stats are open; statsOpen carries over between set
        // selections.
        Q("slots-view").style.display = statsOpen ? DisplayStyle.None : DisplayStyle.Flex;
        var local = ArmoryIconHelper.FindLocalPlayer(helper);
        var rows = new VisualElement[3];
        for (int group = 0; group < 3; group++)
        {
            var block = new VisualElement { name = "loadout-group-" + group };
            block.AddToClassList("armory-group");
            panel.Add(block);
            var title = new Label { name = "loadout-title-" + group };
            title.AddToClassList("armory-section");
            block.Add(title);
            rows[group] = new VisualElement();
            rows[group].AddToClassList("armory-tile-row");
            block.Add(rows[group]);
        }
        // Slots 0–9 go into "gear-grid". Slot i ≥ 10 goes to row (i − 10) / 3, so slot 14 lands in
        // row 1.
        for (int i = 0; i < 19; i++)
        {
            int captured = i;
            var value = ArmoryEquipmentAdapter.Resolve(slot, i, helper);
            values.Add(value);
            Item definition = value == null ? null : helper?.ItemDatabase?.FetchItemByID(value.itemID);
            // A slot counts as known only when the saved uid array covers it with a positive uid.
            // Unknown slots are treated as Missing for location but never flagged missing.
            bool known = slot.itemUids != null && i < slot.itemUids.Length && slot.itemUids[i] > 0;
            var location = known ? ArmoryUidResolver.ResolveItemLocation(local, slot.itemUids[i]) : ItemLocationTag.Missing;
            // A slot is flagged missing only after the bank has been checked, so an unverified
            // lookup never shows the missing style.
            bool missing = known && location == ItemLocationTag.Missing && BankVerified;
            var cell = new VisualElement { name = "armory-slot-" + i };
            cell.AddToClassList("armory-slot");
            bool skillSlot = IsSkill(ArmorySlotMapping.Slots[i]);
            bool skillItem = definition is not null && IsSkill(definition.useAs);
            VisualElement tile;
            // Slots without an item definition, or whose item is missing, get a non-clickable
            // Label; a known uid without a definition shows "?".
            if (definition is null || missing)
            {
                var button = new Label
                {
                    name = "armory-item-" + i,
                    tooltip = SlotText(i)
                };
                button.AddToClassList("armory-tile");
                if (missing)
                {
                    button.AddToClassList("armory-missing");
                    var icon = new VisualElement { name = "armory-missing-icon", pickingMode = PickingMode.Ignore };
                    icon.AddToClassList("armory-missing-icon");
                    SetSprite(icon, "inventory_pilot_missing");
                    button.Add(icon);
                }
                else if (known)
                    localization.Bind(button, () => "?");
                tile = button;
            }
            else
            {
                string tileName = "armory-item-" + i;
                tile = skillItem ? BuildSkillTile(definition, tileName)
                    : BuildItemSlot(value, definition, tileName, location == ItemLocationTag.Unknown);
                // Only these resolved tiles respond to clicks; ShowItem then checks the index
                // again through CanShowItem.
                tile.RegisterCallback<ClickEvent>(_ => ShowItem(captured));
            }
            // Only placeholder tiles in non-skill slots get the empty-item class, which
            // RefreshItemSlots uses to size them as squares.
            if (tile is Label && !skillSlot) tile.AddToClassList("armory-empty-item");
            cell.EnableInClassList("is-missing", missing); cell.Add(tile);
            var status = new Label { name = "armory-slot-status-" + i, pickingMode = PickingMode.Ignore };
            status.AddToClassList("armory-tile-status");
            if (missing)
            {
                status.AddToClassList("has-mark");
                status.AddToClassList("is-missing");
                localization.Bind(status, "ui.armory.missing.named", "Missing");
            }
            else if (definition is not null && known)
            {
                // && binds tighter than ||: the mark shows for items in the bank, or for items not
                // found while the bank is still unverified, which read "?" until BankVerified
                // turns true.
                if (location == ItemLocationTag.Bank || location == ItemLocationTag.Missing && !BankVerified)
                {
                    status.AddToClassList("has-mark");
                    localization.Bind(status, () => BankVerified ? L("ui.armory.bank", "Bank") : "?");
                }
            }
            status.tooltip = MarkTooltip(status);
            cell.Add(status);
            var caption = new Label { pickingMode = PickingMode.Ignore };
            caption.AddToClassList("armory-caption");
            localization.Bind(caption, () => SlotText(captured));
            cell.Add(caption);

            tiles.Add(tile);
            (i < 10 ? Q("gear-grid") : rows[(i - 10) / 3]).Add(cell);
        }
        // Sizing runs after all 19 cells exist. The details panel is then built from the new
        // values, and RefreshText fills the group titles created above.
        RefreshItemSlots();
        BuildSetDetails();
        Q<Button>("btn-icon").SetEnabled(slot.isUnlocked);
        Q<Button>("btn-rename").SetEnabled(slot.isUnlocked);
        RefreshText();
    }

    /// <summary>
    /// Replaces the stats panel for the selected set. The previous panel is closed and unbound
    /// first. Entries are built from the non-null saved items, and the worn items serve as the
    /// comparison baseline when Worn returns any.
    /// </summary>
    void BuildSetDetails()
    {
        localization.Unbind(Q("detail-host"));
        InventoryDetailPresentation.Close(setPanel);
        Q("detail-host").Clear();
        setPanel = new VisualElement { name = "Items/Description" };
        setPanel.Add(new Label(ArmorySetIdentity.Name(selected?.loadoutName ?? "")) { name = "item-description-name" });
        // Hides the set-name label that was just added, so only the equipment entries show.
        setPanel.Q<Label>().style.display = DisplayStyle.None;
        setPanel.Add(new VisualElement { name = "Items/Description/Actions" });
        Q("detail-host").Add(setPanel);
        int season = Inventory.ResolveDisplaySeason();
        var entries = InventoryDetailPresentation.ResolveEquipment(values.Where(v => v != null), helper, season);
        var worn = ArmoryEquipmentAdapter.Worn(helper);
        var local = worn == null ? null : InventoryDetailPresentation.ResolveEquipment(worn, helper, season);
        string note = L("ui.armory.stats.description", "Saved equipment only. Average Quality uses the Armory score (sum / 12). Values sum additive item properties. Player passives and non-additive set or enchantment effects are excluded. Select an item for its full effects.");
        InventoryDetailPresentation.BindEquipment(setPanel, entries, local, note);
        InventoryDetailPresentation.ConfigureReadingHost(setPanel, Q("armory-full-host"), false, Q<Label>("detail-subtitle"));
        RefreshCompare();
        LayoutStats();
    }

    /// <summary>
    /// Stats can only be open while a set is selected; with no set selected both views end up
    /// hidden.
    /// </summary>
    void ShowStats(bool open)
    {
        statsOpen = open && selected != null;
        Q("stats-view").style.display = statsOpen ? DisplayStyle.Flex : DisplayStyle.None;
        Q("slots-view").style.display = statsOpen || selected == null ? DisplayStyle.None : DisplayStyle.Flex;
        localization.Refresh();
        if (statsOpen)
            LayoutStats();
    }

    /// <summary>
    /// Skips the layout until the host has a real size. Before layout, resolvedStyle can be NaN or
    /// 0, and the host's geometry callback retries once it has been sized.
    /// </summary>
    void LayoutStats()
    {
        if (setPanel == null || !statsOpen)
            return;

        var host = Q("detail-host");
        float width = host.resolvedStyle.width;
        float height = host.resolvedStyle.height;
        if (float.IsNaN(width) || width <= 0 || height <= 0)
            return;

        setPanel.style.position = Position.Absolute;
        setPanel.style.left = 0f;
        setPanel.style.top = 0f;
        setPanel.style.width = width;
        setPanel.style.height = height;
        setPanel.style.backgroundColor = Color.clear;
        InventoryDetailPresentation.Layout(
            setPanel, width, height, 1f, height - 48f, 48f, false, false);
    }

    /// <summary>
    /// Opens item details for a slot with a resolved item. Skill items get a popup anchored to
    /// their tile and do not set shownItem. Other items get a full overlay with a read-only quick
    /// card, and any earlier overlay or popup is closed first.
    /// </summary>
    public void ShowItem(int index)
    {
        if (!CanShowItem(index))
            return;
        var value = values[index];
        Item definition = helper?.ItemDatabase?.FetchItemByID(value.itemID);
        if (definition == null)
            return;
        BackToSet();

        if (IsSkill(definition.useAs))
        {
            skillDetails = new ItemPopupHost(Root, null, null, false);
            skillDetails.Show(ItemQuickData.Build(definition, value, helper.Inventory), tiles[index], Root);
            return;
        }

        shownItem = index;
        tiles[index].AddToClassList("is-selected");
        ApplyItemSlot(tiles[index], ItemSlotWidth);
        itemOverlay = new VisualElement { name = "armory-item-overlay" };
        // Closes only when the press lands on the overlay backdrop itself, so presses inside the
        // card do not dismiss it.
        itemOverlay.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.target == itemOverlay)
                BackToSet();
        });
        Root.Add(itemOverlay);
        var host = new VisualElement { name = "armory-item-description" };
        itemOverlay.Add(host);
        var card = ItemQuickView.CreateCard(host);
        card.AddToClassList("inv-card--panel");
        // The action list stays empty, so the card offers no item actions here.
        var readOnlyActions = new List<ItemActionState>();
        itemSummary = new ItemQuickView(card, null,
            new ItemQuickContext
            {
                ReadActions = () => readOnlyActions,
                FetchItem = helper.ItemDatabase.FetchItemByID,
                IsLocked = IsLocked,
                OpenInfo = ShowFullItem
            })
        {
            Panel = true,
            TouchUnits = TouchUnits()
        };
        RefreshItemSummary();
    }

    static bool IsSkill(Item.UseAs use)
    {
        return use == Item.UseAs.SkillMain || use == Item.UseAs.SkillSecondary;
    }

    /// <summary>
    /// Rejects out-of-range indexes and empty slots, and also requires the tile to be a Button.
    /// </summary>
    bool CanShowItem(int index)
    {
        return index >= 0 && index < values.Count && values[index] != null && tiles[index] is Button;
    }

    /// <summary>
    /// Converts the 52-unit touch target into panel units, rounded up: at 2 scaled pixels per point
    /// it gives 26. A zero or negative scale keeps 52.
    /// </summary>
    float TouchUnits()
    {
        float unitsPerPoint = Root.panel?.scaledPixelsPerPoint ?? 1f;
        return unitsPerPoint > 0f ? Mathf.Ceil(ItemTouchTarget / unitsPerPoint) : ItemTouchTarget;
    }

    /// <summary>
    /// Never narrower than a skill tile: at scale 1 the touch target is 52, so the width is 64; at
    /// scale 0.5 it is 104.
    /// </summary>
    float ItemSlotWidth => Mathf.Max(SkillTileWidth, TouchUnits());

    bool IsLocked(int uid) => helper?.Inventory?.locked_items_UID?.Contains(uid) == true;

    /// <summary>
    /// Uses the skill icon for the item's first required class when it has one, and falls back to
    /// the generic item icon.
    /// </summary>
    static Button BuildSkillTile(Item definition, string name)
    {
        var button = new Button { name = name };
        button.AddToClassList("armory-tile");
        button.AddToClassList("armory-skill-tile");
        var database = list_of_resourcesDB.instance;
        var sprite = definition.requiredClass?.Length > 0
            ? database?.getSkillIcon(definition.ItemID, definition.requiredClass[0]) : null;
        AtlasIcon.Set(button, sprite ?? database?.getItemIcon(definition), true);
        return button;
    }

    /// <summary>
    /// Snapshot tiles drop their count element and carry a class that RefreshItemSummary later
    /// reads to mark the card as a preview.
    /// </summary>
    VisualElement BuildItemSlot(InventoryItem value, Item definition, string name, bool snapshot)
    {
        var button = InventoryGridView.BuildTile(value, name, _ => definition, IsLocked, null);
        button.AddToClassList("items-bag-tile");
        button.EnableInClassList("armory-snapshot-item", snapshot);
        if (snapshot) button.Q("Items/Tile/Count")?.RemoveFromHierarchy();
        return button;
    }

    static void ApplyItemSlot(VisualElement tile, float width)
    {
        tile.style.width = width;
        InventoryTilePresentation.ApplyFlow(tile, true);
    }

    /// <summary>
    /// Re-sizes the slots after layout or flag changes. Item tiles get the flow width and empty
    /// placeholders become squares; the cell's minimum width follows both kinds, and every other
    /// tile is left unchanged. An open quick card or full details panel is refreshed as well.
    /// </summary>
    void RefreshItemSlots()
    {
        // Sets a static shared by InventoryGridView before tiles are built or refreshed, so it
        // affects every grid that reads it.
        InventoryGridView.Season = Inventory.ResolveCurrentSeasonForBindCheck();
        float width = ItemSlotWidth;
        // The wide-slot class is set only when the touch target exceeds the 64-unit skill tile
        // width.
        Root.EnableInClassList("armory-wide-slots", width > SkillTileWidth);
        foreach (var tile in tiles)
        {
            if (tile.ClassListContains("items-bag-tile"))
                ApplyItemSlot(tile, width);
            else if (tile.ClassListContains("armory-empty-item"))
                tile.style.width = tile.style.height = width;
            else
                continue;
            tile.parent.style.minWidth = width;
        }
        if (itemSummary?.CardOpen ?? false)
        {
            itemSummary.TouchUnits = TouchUnits();
            RefreshItemSummary();
        }
        if (fullItemDetails?.IsOpen ?? false)
            InventoryTilePresentation.ApplyFlow(
                fullItemDetails.Root.Q("Items/Description/Tile"), false);
    }

    /// <summary>
    /// Rebuilds the open card from values[shownItem], so it needs an open card and shownItem ≥ 0.
    /// Each call adds a fresh Back button in front of the Info button and gives both the touch-size
    /// minimums.
    /// </summary>
    void RefreshItemSummary()
    {
        var value = values[shownItem];
        var definition = helper.ItemDatabase.FetchItemByID(value.itemID);
        var card = itemSummary.Card;
        var data = ItemQuickData.Build(definition, value, helper.Inventory);
        bool snapshot = tiles[shownItem].ClassListContains("armory-snapshot-item");
        // Snapshot tiles force preview mode; items that are already in preview stay so.
        data.Preview |= snapshot;
        itemSummary.ShowCard(data, null, null);
        if (snapshot) card.Q("Items/Detail/Icon")?.Q("Items/Tile/Count")?.RemoveFromHierarchy();
        var info = (VisualElement)card.Q<Button>("Items/Quick/Info");
        var back = new Button(BackToSet) { name = "armory-item-back", text = L("ui.back", "Back") };
        back.AddToClassList("inv-button");
        float touch = TouchUnits();
        info.style.minHeight = back.style.minHeight = touch;
        info.style.minWidth = back.style.minWidth = touch;
        info.parent.Insert(0, back);
    }

    /// <summary>
    /// Creates the full details panel on the first use and reuses it afterwards. It hides the quick
    /// card while the panel is shown and passes RefreshItemSummary as the callback.
    /// </summary>
    void ShowFullItem()
    {
        fullItemDetails ??= new ItemDetailsPanel(itemOverlay);
        itemSummary.Card.style.display = DisplayStyle.None;
        fullItemDetails.Show(itemSummary.Shown, null, new System.Action(RefreshItemSummary));
    }

    /// <summary>
    /// Closes all item detail UI and restores the selected tile's normal style and width. It is
    /// safe to call with nothing open, and ShowSlot, ShowItem and Dispose rely on it.
    /// </summary>
    public void BackToSet()
    {
        if (shownItem >= 0)
        {
            var tile = tiles[shownItem];
            tile.RemoveFromClassList("is-selected");
            ApplyItemSlot(tile, ItemSlotWidth);
        }
        skillDetails?.Dispose();
        skillDetails = null;
        fullItemDetails?.Dispose();
        fullItemDetails = null;
        itemOverlay?.RemoveFromHierarchy();
        itemOverlay = null;
        itemSummary = null;
        shownItem = -1;
    }

    /// <summary>
    /// Syncs the toggle with the stored preference without firing compareHandler. It disables the
    /// toggle when the panel reports no comparison, yet still passes the preference on to the
    /// panel.
    /// </summary>
    void RefreshCompare()
    {
        InventoryDetailPresentation.ComparisonState(setPanel, out var available);
        var toggle = Q<Toggle>("compare-set");
        toggle.SetValueWithoutNotify(comparePreferred);
        toggle.SetEnabled(available);
        toggle.tooltip = available
            ? L("ui.armory.compare", "Compare with worn equipment") : L("ui.armory.compare.unavailable", "Worn equipment comparison is unavailable");
        InventoryDetailPresentation.ChangeComparison(setPanel, comparePreferred);
        InventoryPresentation.StyleCompareSwitch(toggle, 1f);
    }

    /// <summary>
    /// Wraps fixed text in a resolver; empty or null text closes an open message dialog.
    /// </summary>
    public void ShowMessage(string text)
    {
        ShowLocalizedMessage(() => text);
    }

    public void ShowLocalizedMessage(Func<string> resolve)
    {
        // The first resolve fills the shared message label and decides between close and open. The
        // later binding re-resolves the text on refresh.
        string text = resolve();
        Q<Label>("armory-message").text = text;
        if (string.IsNullOrEmpty(text))
        {
            if (dialogKind == "message")
                CloseDialog();
            return;
        }

        OpenDialog("message", L("ui.armory.title", "Armory"));
        localization.Bind(Q<TextElement>("dialog-title"), "ui.armory.title", "Armory");
        Q("dialog-body").Add(new Label(text) { name = "confirm-message" });
        localization.Bind(Q<TextElement>("confirm-message"), resolve);
        var close = new Button(CloseDialog) { name = "message-close" };
        close.AddToClassList("armory-button");
        Q("dialog-actions").Add(close);
        localization.Bind(close, "ui.armory.message.close", "OK");
    }
    /// <summary>
    /// Sets disposed first so that any late geometry callback in PlaceWindow returns early. It then
    /// removes every handler the constructor attached and closes open item and stats panels.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        localization.Dispose();
        foreach (var item in handlers)
            item.Item1.clicked -= item.Item2;
        Q<Toggle>("compare-set").UnregisterValueChangedCallback(compareHandler);
        canvasRoot.UnregisterCallback(canvasHandler);
        Q("detail-host").UnregisterCallback(statsHandler);
        ItemsUiFlags.DetailedSlotsChanged -= RefreshItemSlots;
        BackToSet(); InventoryDetailPresentation.Close(setPanel);
    }

    /// <summary>
    /// Resets the shared modal for a new kind. Old body and action bindings are removed before the
    /// elements are cleared, and the close button shows only for the icon picker.
    /// </summary>
    void OpenDialog(string kind, string title)
    {
        dialogKind = kind;
        Q<Label>("dialog-title").text = title;
        Q("armory-modal").style.display = DisplayStyle.Flex;
        localization.Unbind(Q("dialog-body")); localization.Unbind(Q("dialog-actions")); Q("dialog-body").Clear(); Q("dialog-actions").Clear(); Q("gem-count").style.display = DisplayStyle.None;
        Q("armory-dialog").EnableInClassList("is-wide", kind == "icons");
        Q("dialog-close").style.display = kind == "icons" ? DisplayStyle.Flex : DisplayStyle.None;
        Q("armory-modal").BringToFront();
    }

    public void CloseDialog()
    {
        dialogKind = null;
        confirmed = null;
        Q("armory-modal").style.display = DisplayStyle.None;
    }

    public void ShowIcons()
    {
        OpenDialog("icons", L("ui.armory.icons", "Choose a set icon"));
        localization.Bind(Q<TextElement>("dialog-title"), "ui.armory.icons", "Choose a set icon");
        int current = ArmorySetIdentity.Icon(selected?.loadoutName);
        var body = Q("dialog-body");
        // Runs one step past the icon count: index 0 is the "None" choice and index n shows
        // Icons[n − 1].
        for (int i = 0; i <= ArmorySetIdentity.Icons.Length; i++)
        {
            int id = i;
            // Closes the dialog before raising ChangeIcon, so a handler that opens another dialog
            // is not hidden afterwards.
            var button = new Button(() => { CloseDialog(); ChangeIcon?.Invoke(id); }) { name = "armory-icon-" + i };
            button.AddToClassList("armory-button");
            button.AddToClassList("armory-icon-choice");
            button.EnableInClassList("is-current", id == current);
            localization.Bind(button, () =>
            {
                string name = id == 0 ? L("ui.armory.none", "None")
                    : L("ui.armory.icon." + ArmorySetIdentity.Icons[id - 1].Substring(5), ArmorySetIdentity.Icons[id - 1].Substring(5).Replace('_', ' '));
                button.tooltip = name;
                // Only the "None" choice shows text; the picture choices show their name only as a
                // tooltip.
                return id == 0 ? name : "";
            });
            if (i > 0)
            {
                var art = new VisualElement { name = "icon-art", pickingMode = PickingMode.Ignore };
                art.AddToClassList("icon-art");
                SetSprite(art, ArmorySetIdentity.Icons[i - 1]);
                button.Add(art);
            }
            body.Add(button);
        }
    }

    /// <summary>
    /// Wraps fixed strings for ConfirmLocalized. A title starting with "Unlock" (ordinal compare)
    /// switches on the purchase layout and a formatted buy label by default; other titles default
    /// to "Clear set".
    /// </summary>
    public void Confirm(string title, string message, Action action, string actionLabel = null)
    {
        ConfirmLocalized(() => title, () => message, action,
            () => actionLabel ?? (title.StartsWith("Unlock", StringComparison.Ordinal)
                ? string.Format(L("ui.armory.buy", "Buy {0}"), 565)
                : L("ui.armory.clear.set", "Clear set")),
            title.StartsWith("Unlock", StringComparison.Ordinal));
    }

    public void ConfirmLocalized(Func<string> title, Func<string> message, Action action, Func<string> actionLabel,
        bool purchase = false)
    {
        // Stores the action only after OpenDialog, so the reset in OpenDialog does not clear it.
        OpenDialog("confirm", title()); confirmed = action;
        localization.Bind(Q<TextElement>("dialog-title"), title);
        var label = new Label { name = "confirm-message" };
        Q("dialog-body").Add(label);
        localization.Bind(label, message);
        var no = new Button(CloseDialog) { name = "confirm-no" };
        no.AddToClassList("armory-button");
        Q("dialog-actions").Add(no);
        localization.Bind(no, "ui.cancel", "Cancel");
        // Copies the pending action before CloseDialog clears it, then runs it after the modal is
        // hidden.
        var yes = new Button(() => { var execute = confirmed; CloseDialog(); execute?.Invoke(); }) { name = "confirm-yes" };
        yes.AddToClassList("armory-button");
        yes.AddToClassList("armory-primary");
        yes.AddToClassList("ll-btn");
        yes.AddToClassList("ll-v3-button");
        yes.AddToClassList("ll-btn-main");
        Q("dialog-actions").Add(yes);
        // Plain confirmations bind the label to the button itself. The purchase layout instead
        // adds a price label and a currency icon in a row.
        if (!purchase)
        {
            localization.Bind(yes, actionLabel);
            return;
        }

        yes.style.flexDirection = FlexDirection.Row;
        yes.style.alignItems = Align.Center;
        yes.style.marginLeft = 8f;
        var price = new Label { name = "confirm-price", pickingMode = PickingMode.Ignore };
        price.style.whiteSpace = WhiteSpace.NoWrap;
        yes.Add(price);
        localization.Bind(price, actionLabel);
        var currency = new VisualElement { name = "confirm-button-currency", pickingMode = PickingMode.Ignore };
        currency.style.marginLeft = 8f;
        currency.style.marginRight = 0f;
        SetSprite(currency, "7701");
        yes.Add(currency);
    }

    /// <summary>
    /// Builds a normal confirm dialog and then adds the Platinum icon as the first child of its
    /// body.
    /// </summary>
    public void ShowPlatinumRequired(Action openShop)
    {
        ConfirmLocalized(() => L("ui.armory.vip.title", "Platinum VIP required"),
            ArmoryLocalizationHelper.GetBankVipRequiredMessage, openShop,
            () => L("ui.armory.vip.shop", "Open VIP shop"));
        var icon = new VisualElement { name = "platinum-dialog-icon", pickingMode = PickingMode.Ignore };
        SetSprite(icon, "29102");
        Q("dialog-body").Insert(0, icon);
    }

    /// <summary>
    /// Creates the icon once and then only toggles it. The 26-unit left padding leaves room for the
    /// absolutely placed icon while it is shown.
    /// </summary>
    void LayoutPlatinumRequirement(Label label, bool required)
    {
        var icon = label.Q<VisualElement>("platinum-vip-icon");
        if (required && icon is null)
        {
            icon = new VisualElement { name = "platinum-vip-icon", pickingMode = PickingMode.Ignore, tooltip = L("ui.armory.vip.title", "Platinum VIP required") };
            icon.AddToClassList("armory-platinum-vip-icon");
            icon.style.position = Position.Absolute;
            icon.style.left = 0f;
            icon.style.top = 1f;
            SetSprite(icon, "29102");
            label.Add(icon);
        }
        label.style.paddingLeft = required ? 26 : 0;
        if (icon is not null)
            icon.style.display = required ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Replaces any previous icon picture on the button. With icon 0 the button shows the "Icon"
    /// text instead.
    /// </summary>
    void RefreshIcon()
    {
        var button = Q<Button>("btn-icon");
        button.Q("chosen-icon")?.RemoveFromHierarchy();
        int icon = ArmorySetIdentity.Icon(selected?.loadoutName);
        button.text = icon == 0 ? L("ui.armory.icon", "Icon") : "";
        if (icon <= 0) return;
        var mark = new VisualElement { name = "chosen-icon", pickingMode = PickingMode.Ignore };
        mark.AddToClassList("chosen-icon");
        SetSprite(mark, ArmorySetIdentity.Icons[icon - 1]);
        button.Add(mark);
    }

    /// <summary>
    /// Looks the key up in the general atlas first and in the cached UI atlas second. Without a
    /// sprite, the element's background is left unchanged, but the scale mode is set either way.
    /// </summary>
    static void SetSprite(VisualElement element, string key)
    {
        var database = list_of_resourcesDB.instance;
        Sprite sprite = database?.getSpriteFromAllAtlas(key) ?? database?.getCachedSpriteFromUi2Atlas(key);
        if (sprite != null)
            element.style.backgroundImage = new StyleBackground(sprite);
        element.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
    }
}
