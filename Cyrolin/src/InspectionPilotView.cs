/*
 * Builds and runs a read-only inspection sheet for another player from an InspectionPilotData
 * snapshot: ten equipment tiles, three three-slot loadout rows, grouped stats with an optional
 * comparison mode, five social action buttons and an item card panel. The constructor creates
 * every element once and wires its events. After that, RefreshText re-applies localized strings,
 * RefreshStats switches stat values between snapshot and difference, and Layout repositions
 * everything in absolute coordinates on geometry, safe-area or slot-flag changes. Tile, action and
 * close presses are reported as strings through the onAction callback rather than handled here.
 * Dispose destroys the sprites the view took ownership of and removes the static event
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;

public sealed class InspectionPilotView : IDisposable
{
    /// <summary>
    /// Name given to the item card container appended to Root, so callers can find it by query.
    /// </summary>
    public const string ItemPanelName = "inspectionItemPanel";
    /// <summary>
    /// Atlas source for every chrome, stat and icon sprite; the constructor refuses to run until
    /// its static instance exists.
    /// </summary>
    private readonly list_of_resourcesDB resources;
    /// <summary>
    /// Sprites this view destroys on Dispose: every sprite fetched from the UI atlas, all-atlas
    /// sprites when the resource cache is off, and any snapshot sprite flagged as owned.
    /// </summary>
    private readonly List<Sprite> ownedSprites = new List<Sprite>();
    /// <summary>
    /// Sized at ten to match the constructor's equipment-count check; index i is also the position
    /// index into the xs and ys tables in LayoutGear.
    /// </summary>
    private readonly Button[] equipment = new Button[10];
    /// <summary>
    /// Filled in order main, secondary, supplies with three tiles each, so position i % 3 == 2 is
    /// always the last tile of a row.
    /// </summary>
    private readonly List<Button> loadout = new List<Button>();
    /// <summary>
    /// One button per ActionNames entry in the same order, so RefreshText can pair index i with its
    /// localization key.
    /// </summary>
    private readonly List<Button> actions = new List<Button>();
    private readonly Action<string> record;
    private readonly InspectionPilotData data;
    private readonly LocalizedVisualTree localization;
    /// <summary>
    /// Null until SetStatus is called; while null, RefreshText leaves the status label untouched.
    /// </summary>
    private string statusKey, statusFallback;
    /// <summary>
    /// safeArea stays zero-sized until SetSafeArea, and Layout then falls back to the whole
    /// viewport; comparing mirrors the compare toggle.
    /// </summary>
    private Rect safeArea; private float layoutUnit = 1f; private bool comparing;
    private readonly ItemQuickView popup;
    private readonly VisualElement itemPanel;
    private readonly ItemDetailsPanel details;
    /// <summary>
    /// The item shown in the card panel, with the inventory, database and anchor it was built
    /// against, kept so a locale change can rebuild and re-show the same card.
    /// </summary>
    private ItemQuickData shownItem;
    private Inventory shownInventory;
    private ItemDatabase shownDatabase;
    private VisualElement shownAnchor;
    /// <summary>
    /// Wrapper created only in compact layout to stack the stats heading and compare direction;
    /// null otherwise.
    /// </summary>
    private VisualElement statsHeaderText;
    private const float HeadingMaxTextFactor = 1.2f;
    private const float InventoryTouchPixels = 53.0f;
    private const float LoadoutGap = 4.0f;
    /// <summary>
    /// Inner width of the stats panel, set by Layout; it is zero before the first layout, so
    /// LayoutStatsHeader does nothing until then.
    /// </summary>
    private float detailWidth;
    /// <summary>
    /// Side length of loadout tiles computed by Layout and reused by LayoutLoadout.
    /// </summary>
    private float loadoutCell;
    public VisualElement Root { get; }
    public InspectionPilotView(VisualElement root, InspectionPilotData data, Action<string> onAction) : this(root, data, onAction, "Inspection") { }
    /// <summary>
    /// Throws when Root lacks the inspectionPilot element, the atlas is not loaded, onAction is
    /// null, or the data does not carry exactly ten equipment entries; AddLoadout later throws
    /// unless each loadout array has exactly three.
    /// </summary>
    public InspectionPilotView(VisualElement root, InspectionPilotData data, Action<string> onAction, string headerId)
    {
        Root = root.Q("inspectionPilot") ?? throw new ArgumentException("InspectionPilot.uxml root not found", nameof(root));
        resources = list_of_resourcesDB.instance ?? throw new InvalidOperationException("Atlas resources are not ready");
        this.data = data; record = onAction ?? throw new ArgumentNullException(nameof(onAction));
        if (data == null || data.equipment == null || data.equipment.Length != 10) throw new ArgumentException("Ten equipment slots are required");
        // Rich text is off so any markup characters in the name show literally.
        Q<Label>("playerName").enableRichText = false;
        Q<Label>("playerName").text = data.playerName;
        PanelWindowSizing.HeaderIdentity(Q<Label>("playerName"), headerId);
        Q<Label>("identity").text = data.identity;
        // A class sprite flagged as owned by the data is recorded here so Dispose destroys it.
        if (data.ownsClassSprite && data.classSprite != null) ownedSprites.Add(data.classSprite);
        foreach (var panel in new[] { "equipment", "loadout", "stats" }) Chrome(Q(panel), "panel");
        foreach (var mark in new[] { "corner", "mannequin" }) Chrome(Q(mark), mark);
        SetText("jewellery", data.jewelleryTitle); SetText("main", data.mainTitle);
        SetText("secondary", data.secondaryTitle); SetText("supplies", data.suppliesTitle);
        SetText("stats", data.statsTitle);
        InventoryPresentation.LayoutCloseInPanel(Q<Button>("close"));
        Q<Button>("close").clicked += () => record("Close");
        // Counts equipment entries that have either an icon name or a sprite; seven such entries
        // give a heading like "Equipment (7/10)".
        int present = 0;
        for (int i = 0; i < equipment.Length; i++)
        {
            // Tiles are named "equipment-0" through "equipment-9", and the same id string is what
            // gets reported through onAction when the tile is activated.
            equipment[i] = Tile(data.equipment[i], "equipment-" + i); Q("gear").Add(equipment[i]);
            if (!string.IsNullOrEmpty(data.equipment[i].icon) || data.equipment[i].sprite != null) present++;
        }
        Q<Label>("equipmentHeading").text = (data.equipmentTitle ?? "Equipment") + " (" + present + "/10)";
        AddLoadout("mainSlots", data.mainSkills);
        AddLoadout("secondarySlots", data.secondarySkills);
        AddLoadout("supplySlots", data.supplies);
        AddStats(data.stats);
        var compare = Q<Toggle>("compareStats");
        compare.label = InspectionSnapshotAdapter.Text("ui.inspection.compare", "Compare");
        // The callback only flips comparing; RefreshStats then re-syncs the toggle with
        // SetValueWithoutNotify, so this callback is not re-entered.
        compare.RegisterValueChangedCallback(evt =>
        {
            comparing = evt.newValue;
            RefreshStats();
        });
        // This first pass runs before any layout, so its LayoutStatsHeader call returns early
        // until Layout has set detailWidth.
        RefreshStats();
        AddActions();
        // The card panel starts hidden and is later boxed over the same area as the stats panel;
        // ShowPanel switches between the two.
        itemPanel = new VisualElement { name = ItemPanelName };
        itemPanel.style.display = DisplayStyle.None;
        Chrome(itemPanel, "panel");
        Root.Add(itemPanel);
        var cardRoot = ItemQuickView.CreateCard(itemPanel);
        cardRoot.AddToClassList("inv-card--panel");
        // The card is display-only: it lists no actions and Invoke always declines. OpenInfo leads
        // to the full details panel, and item lookups use whichever database the last
        // ShowItemDetails supplied.
        popup = new ItemQuickView(cardRoot, null, new ItemQuickContext
        {
            ReadActions = () => new List<ItemActionState>(),
            Invoke = _ => false,
            OpenInfo = OpenItemDetails,
            FetchItem = id => shownDatabase == null ? null : shownDatabase.FetchItemByID(id)
        })
        {
            Panel = true
        };
        details = new ItemDetailsPanel(Root, inspectingOtherPlayer: true);
        // Registered in the trickle-down phase on Root so it sees every press first; a press
        // anywhere outside the card panel closes it, while presses inside it leave it open.
        Root.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (PanelOpen && !(evt.target is VisualElement target && itemPanel.Contains(target))) ShowPanel(false);
        }, TrickleDown.TrickleDown);
        Root.RegisterCallback<GeometryChangedEvent>(OnGeometry);
        // Static event; Dispose removes this subscription.
        ItemsUiFlags.DetailedSlotsChanged += Layout;
        // The localization helper is given RefreshText to run again on language changes; the
        // explicit call below applies the first pass.
        localization = new LocalizedVisualTree(Root, RefreshText);
        RefreshText();
    }
    /// <summary>
    /// Stores a localization key plus fallback for the inspectionStatus label and shows it at once;
    /// later RefreshText calls resolve the pair again.
    /// </summary>
    public void SetStatus(string key, string fallback)
    {
        statusKey = key; statusFallback = fallback; RefreshText();
    }
    /// <summary>
    /// Asks the data to re-localize its own strings first, then copies them onto the existing
    /// elements by name and class, so no element is rebuilt.
    /// </summary>
    private void RefreshText()
    {
        data.RefreshLocalization?.Invoke();
        Q<Label>("identity").text = data.identity;
        int present = 0;
        // Walks all nineteen tiles with one index: 0–9 equipment, 10–12 main, 13–15 secondary,
        // 16–18 supplies. For example, i = 14 reads secondarySkills[1].
        for (int i = 0; i < 19; i++)
        {
            var tileData = i < 10 ? data.equipment[i] : i < 13 ? data.mainSkills[i - 10] : i < 16 ? data.secondarySkills[i - 13] : data.supplies[i - 16];
            if (i < 10 && (!string.IsNullOrEmpty(tileData.icon) || tileData.sprite != null)) present++;
            var tile = Q<Button>(InspectionSnapshotAdapter.TileName(i));
            tile.tooltip = tileData.label;
            var label = tile.Q<Label>(null, "empty-slot");
            // Only empty plain tiles carry an empty-slot label. Main and secondary slots (10–15)
            // put each word on its own line, matching what Tile does when it first builds them;
            // supply labels keep their spaces.
            if (label != null) label.text = (tileData.emptyLabel ?? tileData.label).Replace(" ", i >= 10 && i < 16 ? "\n" : " ");
        }
        Q<Label>("equipmentHeading").text = InspectionSnapshotAdapter.Text("ui.inspection.equipment", "Equipment") + " (" + present + "/10)";
        // Each pair is an element name and its English fallback; the three loadout headings get a
        // " (3)" suffix for their slot count.
        foreach (var key in new[] { ("jewellery", "Jewellery"), ("main", "Main"), ("secondary", "Secondary"), ("supplies", "Supplies"), ("stats", "Player stats") })
            SetText(key.Item1, InspectionSnapshotAdapter.Text(
                key.Item1 == "stats" ? "ui.inspection.player-stats" : "ui.inspection." + key.Item1, key.Item2) +
                (key.Item1 == "main" || key.Item1 == "secondary" || key.Item1 == "supplies" ? " (3)" : ""));
        foreach (var stat in data.stats ?? Array.Empty<InspectionPilotData.Stat>())
        {
            var row = Q("stat-" + stat.key);
            var label = row?.Q<Label>(null, "stat-label");
            if (label != null) label.text = stat.label;
        }
        // Group labels have no element name of their own, so they are found by class, and their
        // text comes from the Stat that AddStats stored in userData.
        Root.Query<Label>(null, "stat-group").ForEach(label =>
        {
            if (label.userData is InspectionPilotData.Stat stat) label.text = stat.group;
        });
        // actions and ActionNames share indices, and InspectionSnapshotAdapter.Actions supplies
        // the key suffix for the same index.
        for (int i = 0; i < actions.Count; i++) actions[i].Q<Label>().text =
            InspectionSnapshotAdapter.Text("ui.inspection.action." + InspectionSnapshotAdapter.Actions[i], ActionNames[i]);
        Q<Toggle>("compareStats").label = InspectionSnapshotAdapter.Text("ui.inspection.compare", "Compare");
        Q("close").tooltip = InspectionSnapshotAdapter.Text("ui.inspection.close", "Close");
        Q("stats").tooltip = InspectionSnapshotAdapter.Text("ui.inspection.stats-snapshot",
            "Stats at the time of inspection.");
        if (statusKey != null)
        {
            var message = Q<Label>("inspectionStatus");
            if (message != null) message.text = InspectionSnapshotAdapter.Text(statusKey, statusFallback);
        }
        // New text can change sizes, so stats and layout are reapplied after the strings.
        RefreshStats(); Layout();
        // popup is still null during the constructor's own call. When the card is open, the item
        // data is rebuilt from the stored item, instance and inventory so the card follows the new
        // language.
        if (popup != null && PanelOpen)
        {
            shownItem = ItemQuickData.Build(shownItem.Item, shownItem.Instance, shownInventory);
            ShowPopup();
        }
    }
    /// <summary>
    /// Derived from the inline display style set by ShowPanel rather than from a separate flag.
    /// </summary>
    private bool PanelOpen => itemPanel.style.display == DisplayStyle.Flex;
    private void ShowPanel(bool open)
    {
        // The stats panel is hidden with visibility rather than display so it keeps its box while
        // the card covers the same area.
        itemPanel.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        Q("stats").style.visibility = open ? Visibility.Hidden : Visibility.Visible;
    }
    /// <summary>
    /// Empty or null text keeps whatever the UXML already holds; the first Label under the named
    /// element receives the text.
    /// </summary>
    private void SetText(string name, string text) { if (!string.IsNullOrEmpty(text)) Q(name).Q<Label>(null).text = text; }
    private T Q<T>(string name) where T : VisualElement { return Root.Q<T>(name); }
    private VisualElement Q(string name) { return Root.Q(name); }
    /// <summary>
    /// Backgrounds come from UI-atlas sprites named "inspection_pilot_" plus the given suffix.
    /// </summary>
    private void Chrome(VisualElement element, string name)
    {
        element.style.backgroundImage = new StyleBackground(Sprite("inspection_pilot_" + name, true));
    }
    /// <summary>
    /// Throws on a missing sprite instead of leaving a blank. UI-atlas sprites are always kept for
    /// destruction, and all-atlas sprites only when the resource cache is off.
    /// </summary>
    private Sprite Sprite(string name, bool ui)
    {
        var sprite = ui ? resources.getSpriteFromUi2Atlas(name) : resources.getSpriteFromAllAtlas(name);
        if (sprite == null) throw new InvalidOperationException("Inspection pilot atlas sprite not found: " + name);
        if (ui || !resources.useCache) ownedSprites.Add(sprite);
        return sprite;
    }
    /// <summary>
    /// Builds one clickable tile and returns it unattached. Tiles with both an inventory instance
    /// and a definition reuse the inventory grid tile; all others become a plain Button whose label
    /// shows either an icon or the empty-slot text.
    /// </summary>
    private Button Tile(InspectionPilotData.Tile tileData, string id)
    {
        // A matching inventory item supplies the definitive armoury icon,
        // rarity, tag, status and upgrade rendering. Otherwise retain the
        // exact slot-overrides icon path.
        Button tile;
        bool empty = false;
        if (tileData.instance != null && tileData.definition != null)
        {
            // The lookup ignores the requested id and always returns this tile's definition.
            tile = InventoryGridView.BuildTile(tileData.instance, id,
                itemId => tileData.definition, null, null);
            tile.clicked += () => record(id);
            // Gear tiles get the inventory's card chrome; skills are not
            // inventory items and retain ItemTile with a quality frame.
            if (!IsSkill(tileData.definition)) tile.AddToClassList("items-bag-tile");
            // Count badges are removed because inspection tiles show no stack quantity.
            var badge = tile.Q<Label>(null, "items-tile-count");
            badge?.RemoveFromHierarchy();
            var prefabIcon = tile.Q(null, "armory-icon-foreground");
            if (prefabIcon != null)
            {
                // The prefab's own sprite is recorded for destruction before it is replaced by the
                // snapshot sprite.
                var embedded = prefabIcon.style.backgroundImage.value.sprite;
                if (embedded != null && !resources.useCache) ownedSprites.Add(embedded);
                AtlasIcon.Set(prefabIcon, tileData.sprite);
                if (tileData.ownsSprite) ownedSprites.Add(tileData.sprite);
            }
        }
        else
        {
            tile = new Button(() => record(id)) { name = id };
            var label = new Label { pickingMode = PickingMode.Ignore, tooltip = tileData.label };
            label.enableRichText = false;
            // A tile counts as empty only when it has neither an icon name nor a sprite; empty
            // tiles show text and are not made focusable below.
            if (string.IsNullOrEmpty(tileData.icon) && tileData.sprite == null)
            {
                empty = true;
                label.text = tileData.emptyLabel ?? tileData.label; label.AddToClassList("empty-slot");
                if (id.StartsWith("mainSlots-") || id.StartsWith("secondarySlots-"))
                    label.text = label.text.Replace(" ", "\n");
            }
            else
            {
                label.AddToClassList("tile-icon");
                // A supplied sprite wins over the icon name, which is resolved from the all-atlas
                // only as a fallback.
                label.style.backgroundImage = new StyleBackground(tileData.sprite != null
                    ? tileData.sprite : Sprite(tileData.icon, false));
                if (tileData.ownsSprite) ownedSprites.Add(tileData.sprite);
            }
            tile.Add(label);
        }
        // Rune marks are 18 by 18 squares placed right to left from the top-right corner: the
        // first at right 2, the second at right 20, the third at right 38.
        for (int r = 0; r < tileData.runeSprites.Count; r++)
        {
            var runeMark = new VisualElement { name = "rune", pickingMode = PickingMode.Ignore };
            runeMark.style.position = Position.Absolute;
            runeMark.style.right = 2 + r * 18;
            runeMark.style.top = 2; runeMark.style.width = 18; runeMark.style.height = 18;
            AtlasIcon.Set(runeMark, tileData.runeSprites[r]);
            tile.Add(runeMark);
        }
        tile.tooltip = tileData.label;
        tile.AddToClassList("tile");
        tile.AddToClassList("inspection-item-tile");
        tile.EnableInClassList("unavailable-slot", tileData.unavailable);
        // Empty tiles still report their click but are skipped by keyboard focus and get no hover
        // ring.
        if (empty) tile.focusable = false; else WireTileLook(tile, id);
        return tile;
    }
    /// <summary>
    /// Adds a ring that highlights while the tile is hovered or focused, and makes keyboard
    /// activation report the tile at most once per frame.
    /// </summary>
    private void WireTileLook(Button tile, string id)
    {
        var ring = new VisualElement { name = "tileRing", pickingMode = PickingMode.Ignore };
        ring.AddToClassList("tile-ring");
        tile.Add(ring);
        bool hovered = false, focused = false;
        void Resolve()
        {
            bool live = hovered || focused;
            tile.EnableInClassList("tile-live", live);
            // BringToFront keeps the ring above icons and rune marks added earlier.
            if (live) ring.BringToFront();
        }
        tile.RegisterCallback<PointerEnterEvent>(_ => { hovered = true; Resolve(); });
        tile.RegisterCallback<PointerLeaveEvent>(_ => { hovered = false; Resolve(); });
        tile.RegisterCallback<FocusInEvent>(_ => { focused = true; Resolve(); });
        tile.RegisterCallback<FocusOutEvent>(_ => { focused = false; Resolve(); });
        // Frame of the latest activation. A click stamps it, and a navigation submit arriving in
        // that same frame is stopped in trickle-down before it reaches the button.
        int activatedFrame = -1;
        tile.clicked += () => activatedFrame = Time.frameCount;
        tile.RegisterCallback<NavigationSubmitEvent>(evt =>
        { if (activatedFrame == Time.frameCount) evt.StopImmediatePropagation(); }, TrickleDown.TrickleDown);
        tile.RegisterCallback<KeyDownEvent>(evt =>
        {
            // Return, keypad Enter and Space are consumed here and reported directly; the frame
            // check skips a second report when the click path already fired this frame.
            if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter && evt.keyCode != KeyCode.Space) return;
            evt.StopPropagation(); evt.PreventDefault();
            if (activatedFrame == Time.frameCount) return;
            activatedFrame = Time.frameCount; record(id);
        });
    }
    /// <summary>
    /// Tells skills from gear by their use-as value, which decides whether a tile gets the
    /// inventory card class.
    /// </summary>
    private static bool IsSkill(Item item)
    {
        return item.useAs == Item.UseAs.SkillMain || item.useAs == Item.UseAs.SkillSecondary;
    }
    /// <summary>
    /// Throws unless exactly three tiles are given; tiles are named "&lt;container&gt;-0" to "-2"
    /// and appended both to the named container and to loadout.
    /// </summary>
    private void AddLoadout(string name, InspectionPilotData.Tile[] data)
    {
        if (data == null || data.Length != 3) throw new ArgumentException("Three slots are required: " + name);
        for (int i = 0; i < data.Length; i++)
        {
            var tile = Tile(data[i], name + "-" + i);
            Q(name).Add(tile); loadout.Add(tile);
        }
    }
    /// <summary>
    /// Stats must arrive sorted by group: a new group label and cell container start each time the
    /// group differs from the previous stat, so a group split across the input gets two headings.
    /// </summary>
    private void AddStats(InspectionPilotData.Stat[] stats)
    {
        string group = null;
        VisualElement cells = null;
        if (stats == null) return;
        foreach (var stat in stats)
        {
            if (group != stat.group)
            {
                group = stat.group;
                // The first stat of the group is kept in userData so RefreshText can later re-read
                // the group text.
                var label = new Label(group) { userData = stat };
                label.AddToClassList("stat-group");
                Q<ScrollView>("statScroll").Add(label);
                cells = new VisualElement(); cells.AddToClassList("stat-cells");
                Q<ScrollView>("statScroll").Add(cells);
            }
            // RefreshText and RefreshStats find this row again by the "stat-" + key name, so keys
            // must be unique.
            var row = new VisualElement { name = "stat-" + stat.key };
            row.AddToClassList("stat-row");
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("stat-icon");
            icon.style.backgroundImage = new StyleBackground(Sprite(stat.icon, true));
            var name = new Label(stat.label); name.AddToClassList("stat-label");
            var value = new Label(stat.value); value.AddToClassList("stat-value");
            row.Add(icon); row.Add(name); row.Add(value); cells.Add(row);
        }
    }
    /// <summary>
    /// Public so callers can reapply it after comparison data changes. Switches each row value
    /// between the snapshot value and the difference, marking positive advantage as gain and
    /// negative as loss; zero gets neither class.
    /// </summary>
    public void RefreshStats()
    {
        var compare = Q<Toggle>("compareStats");
        // Stays enabled while comparing even if comparison becomes unavailable, so the user can
        // still switch it off.
        compare.SetEnabled(data.comparisonAvailable || comparing);
        compare.tooltip = data.comparisonAvailable ? string.Empty : data.comparisonMessage;
        compare.SetValueWithoutNotify(comparing);
        InventoryPresentation.StyleCompareSwitch(compare, layoutUnit);
        Q<Label>("compareDirection").text = comparing
            ? InspectionSnapshotAdapter.Text("ui.inspection.compare-direction", "Compared with you: player − you")
            : InspectionSnapshotAdapter.Text("ui.inspection.stats-snapshot", "Stats at the time of inspection.");
        var message = Q<Label>("statsMessage");
        var status = comparing ? data.comparisonMessage : data.statsMessage;
        message.text = status;
        // The message line collapses whenever its text is empty or null.
        message.style.display = string.IsNullOrEmpty(message.text) ? DisplayStyle.None : DisplayStyle.Flex;
        foreach (var stat in data.stats ?? Array.Empty<InspectionPilotData.Stat>())
        {
            var value = Q(name: "stat-" + stat.key).Q<Label>(null, "stat-value");
            // A missing difference shows an em dash rather than an empty cell.
            value.text = !comparing ? stat.value : stat.difference ?? "—";
            value.EnableInClassList("stat-gain", comparing && stat.advantage > 0);
            value.EnableInClassList("stat-loss", comparing && stat.advantage < 0);
        }
        LayoutStatsHeader();
    }

    /// <summary>
    /// Does nothing if item or instance is null. Any open card or details panel is closed first. A
    /// null helper leaves no inventory or database, so card lookups return null, and a null or
    /// unknown anchor name falls back to the stats panel.
    /// </summary>
    public void ShowItemDetails(Item item, InventoryItem instance, ObjectHelper helper,
        string anchorName = null)
    {
        if (item == null || instance == null) return;
        HideItemDetails();
        shownInventory = helper?.Inventory;
        shownDatabase = helper?.ItemDatabase;
        shownItem = ItemQuickData.Build(item, instance, shownInventory);
        shownAnchor = anchorName != null ? Q(anchorName) : null;
        if (shownAnchor == null) shownAnchor = Q("stats");
        ShowPopup();
    }
    /// <summary>
    /// Hides the full details panel and shows the card over the stats area, brought to the front of
    /// Root.
    /// </summary>
    private void ShowPopup()
    {
        if (shownItem == null) return;
        details.Hide();
        popup.ShowCard(shownItem, shownAnchor, Root);
        ShowPanel(true); itemPanel.BringToFront();
    }
    /// <summary>
    /// Swaps the card for the full details panel and passes ShowPopup to it as the callback for
    /// returning to the card.
    /// </summary>
    private void OpenItemDetails()
    {
        if (shownItem == null) return;
        ShowPanel(false);
        details.Show(shownItem, popup, ShowPopup);
    }
    /// <summary>
    /// Closes both the card and the details panel but keeps shownItem; a later locale refresh
    /// reopens nothing because the panel is no longer open.
    /// </summary>
    public void HideItemDetails()
    {
        ShowPanel(false);
        details.Hide();
    }
    /// <summary>
    /// Creates one button per ActionNames entry. actionIds and actionLabels are optional overrides
    /// indexed in the same order and, when present, need at least five entries.
    /// </summary>
    private void AddActions()
    {
        for (int i = 0; i < ActionNames.Length; i++)
        {
            // Copied into a per-iteration local so each button's lambda reports its own action.
            string action = data.actionIds == null ? ActionNames[i] : data.actionIds[i];
            var button = new Button(() => record(action)) { name = "action-" + i };
            button.AddToClassList("ll-btn"); button.AddToClassList("ll-v3-button");
            var icon = new VisualElement { pickingMode = PickingMode.Ignore }; icon.AddToClassList("action-icon");
            Chrome(icon, ActionIcons[i]);
            var label = new Label(data.actionLabels == null ? ActionNames[i] : data.actionLabels[i]) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("action-label");
            button.Add(icon); button.Add(label); Q("actions").Add(button); actions.Add(button);
        }
    }
    /// <summary>
    /// This order is shared by ActionNames, ActionIcons, the actions list and the localization
    /// keys.
    /// </summary>
    private static readonly string[] ActionNames = { "Whisper", "Add Friend", "Invite to Party", "Trade", "Invite to Guild" };
    private static readonly string[] ActionIcons = { "whisper", "friend", "party", "trade", "guild" };
    /// <summary>
    /// A zero-width area counts as no safe area, and Layout then uses the full panel viewport.
    /// </summary>
    public void SetSafeArea(Rect area) { safeArea = area; Layout(); }
    private void OnGeometry(GeometryChangedEvent evt) { Layout(); }
    /// <summary>
    /// Positions every part with absolute boxes inside a fixed 1480 by 780 content area. With u = 1
    /// and a stats header of 56, gap 14 and edge 8 give a body origin of (12, 12) and width 1452,
    /// then vertical = 780 − 28 − 56 − 48 − 16 = 632 and topY = 76.
    /// </summary>
    private void Layout()
    {
        float width = Root.resolvedStyle.width, height = Root.resolvedStyle.height;
        // Returns until Root has a resolved positive size; the negated comparison also rejects
        // NaN.
        if (!(width > 0) || !(height > 0)) return;
        var viewport = Root.panel.visualTree.layout.size;
        var screen = safeArea.width > 0.0f ? safeArea :
            new Rect(Vector2.zero, viewport);
        PanelWindowSizing.Place(Root, screen, viewport);
        Rect content = new Rect(0, 0, 1480, 780);
        float u = layoutUnit;
        // Compact means at most 450 tall and at least twice as wide as tall; it switches gaps, the
        // gear column width and whether action icons show.
        bool compact = content.height <= 450 && content.width / content.height >= 2.0f;
        Root.EnableInClassList("compact", compact);
        float gap = compact ? (content.height < 350 ? 2 : 8) : 14 * u, edge = compact ? (content.height < 350 ? 2 : 6) : 8 * u;
        float bodyX = content.x + gap - 2, bodyY = content.y + gap - 2;
        float bodyWidth = content.width - gap * 2;
        float closeSize = InventoryPresentation.LayoutCloseInPanel(Q<Button>("close"), -1);
        float decorSpace = closeSize + PanelScaleControl.HeaderSpace(Q<Button>("close"));
        float uiScale = UiScale.TextFactor;
        float nameH = Mathf.Ceil((compact ? 28 : 36) * u * uiScale), identityH = Mathf.Ceil(24 * u * uiScale)
            , statsH = Mathf.Max((compact ? 48f : 56f * u) * uiScale, closeSize), actionsH = 48 * u;
        float topY = bodyY + statsH + edge, vertical = content.height - gap * 2 - statsH - actionsH - edge * 2;
        // Converts the touch-size constant from physical pixels into layout points: with 2 pixels
        // per point, 53 / 2 = 26.5 rounds up to 27. Without a panel the pitch is 0 and has no
        // effect.
        float touchPixels = Root.panel?.scaledPixelsPerPoint ?? 0f;
        float pitch = touchPixels > 0f ? Mathf.Ceil(InventoryTouchPixels / touchPixels) : 0.0f;
        // With u = 1 and pitch 27 the cell is max(56, 27) = 56; loadoutWidth is then max(200, 24 +
        // 168 + 8) = 200, and loadoutHeight is min(632, max(276, 24 + 3 × 84)) = 276.
        loadoutCell = Mathf.Max((compact ? 48 : 56) * u, pitch);
        float loadoutWidth = Mathf.Max((compact ? 160f : 200f) * u, 2 * (compact ? 4 : 12) * u + 3 * loadoutCell + 8 * u);
        float loadoutHeight = compact ? vertical : Mathf.Min(vertical, Mathf.Max(276 * u, 24 * u + 3 * (28 * u + loadoutCell)));
        // Outside compact mode, the gear column takes half the body minus the loadout column (726
        // − 200 − 8 = 518), while the header and action bar span the full body width.
        float leftW = compact ? 216 * u : bodyWidth * 0.5f - loadoutWidth - edge, leftX = compact ? bodyX + leftW + edge : bodyX;
        float rightW = compact ? bodyWidth - leftW - edge : bodyWidth;
        MenuTextStyles.SetFontSize(Root, 18 * u);
        float toggleWidth = 160 * u;
        var compareToggle = Q<Toggle>("compareStats");
        compareToggle.style.width = toggleWidth;
        compareToggle.style.height = 48 * u;
        MenuTextStyles.SetFontSize(compareToggle, 18 * u);
        InventoryPresentation.LayoutCompareSwitch(compareToggle,
            new Vector2(toggleWidth, 48 * u), u);
        // Runs on every layout pass, so it reaches every tile icon present at that time.
        Root.Query<VisualElement>(null, "tile-icon").ForEach(element =>
        {
            element.style.left = element.style.right =
                element.style.top = element.style.bottom = 10 * u;
        });
        Root.Query<Label>(null, "upgrade").ForEach(element => MenuTextStyles.SetFontSize(element, 13 * u));
        Root.Query<Label>(null, "empty-slot").ForEach(element =>
        {
            element.style.left = element.style.right =
                element.style.top = element.style.bottom = 3 * u;
        });
        Box(Q("corner"), 0, 0, 32, 32);
        Box(Q("header"), leftX, bodyY, rightW, statsH);
        Box(Q("playerName").parent, 0, 0, rightW - decorSpace - 8 * u, nameH);
        MenuTextStyles.SetFontSize(Q("playerName"), (compact ? 20 : 28) * u);
        Box(Q("identity"), 0, nameH, rightW - decorSpace - 8 * u, identityH);
        Box(Q("close"), rightW - closeSize, 0, closeSize, closeSize);
        float equipmentHeight = compact ? content.height - gap * 2 : vertical;
        Box(Q("equipment"), bodyX, compact ? bodyY : topY, leftW, equipmentHeight);
        LayoutGear(leftW, equipmentHeight, u, compact);
        Box(Q("loadout"), bodyX + leftW + edge, topY, loadoutWidth, loadoutHeight);
        LayoutLoadout(loadoutWidth, loadoutHeight, u, compact);
        // Stats start after the gear and loadout columns: 12 + 518 + 200 + 16 = 746, leaving 1464
        // − 746 = 718 wide, or 690 inside the 14-point padding.
        float statsX = bodyX + leftW + loadoutWidth + edge * 2;
        Box(Q("stats"), statsX, topY, bodyX + bodyWidth - statsX, vertical);
        float statsPadding = compact ? 9f : 14 * u;
        Q("stats").style.paddingLeft = Q("stats").style.paddingRight = statsPadding;
        Q("stats").style.paddingTop = compact ? 3f : statsPadding;
        Q("stats").style.paddingBottom = statsPadding;
        detailWidth = bodyX + bodyWidth - statsX - 2.0f * statsPadding;
        // The card panel gets exactly the stats box so it can cover the stats panel when open.
        Box(itemPanel, statsX, topY, bodyX + bodyWidth - statsX, vertical);
        itemPanel.style.paddingLeft = itemPanel.style.paddingRight =
            itemPanel.style.paddingTop = itemPanel.style.paddingBottom = statsPadding;
        if (pitch > 0f) popup.TouchUnits = pitch;
        LayoutStatsHeader();
        Root.Query<VisualElement>(null, "heading").ForEach(element => MenuTextStyles.SetFontSize(element, (compact ? 18 : 18) * u));
        Root.Query<VisualElement>(null, "loadout-heading").ForEach(element =>
            MenuTextStyles.SetCappedFontSize(element, 18 * u, HeadingMaxTextFactor));
        Root.Query<VisualElement>(null, "stat-row").ForEach(element => element.style.minHeight = 32 * u);
        Root.Query<VisualElement>(null, "stat-icon").ForEach(element =>
        {
            element.style.width = element.style.height = 20 * u;
            element.style.marginRight = 4 * u;
        });
        // The action bar sits one edge below the body columns, at 76 + 632 + 8 = 716 in the worked
        // example.
        Box(Q("actions"), leftX, topY + vertical + edge, rightW, actionsH);
        LayoutActions(rightW, u, compact);
    }
    /// <summary>
    /// Rearranges the stats header only after Layout has measured detailWidth. Compact mode wraps
    /// the heading and compare direction in a shared column inside the header. Leaving compact puts
    /// the heading back first in the header and the direction second in the stats panel, then drops
    /// the wrapper.
    /// </summary>
    private void LayoutStatsHeader()
    {
        if (detailWidth <= 0) return;
        bool compact = Root.ClassListContains("compact"); float u = layoutUnit;
        var header = Q("stats").Q(null, "stats-header");
        var heading = Q("stats").Q(null, "stats-heading");
        var direction = Q<Label>("compareDirection");
        if (compact)
        {
            if (statsHeaderText == null)
            {
                statsHeaderText = new VisualElement { name = "statsHeaderText" };
                statsHeaderText.style.flexBasis = 0; statsHeaderText.style.flexGrow = 1;
                statsHeaderText.style.minWidth = 0;
                header.Insert(0, statsHeaderText); statsHeaderText.Add(heading);
                statsHeaderText.Add(direction);
            }
            statsHeaderText.style.marginRight = 8 * u;
            heading.style.flexGrow = 0; heading.style.alignSelf = Align.Stretch;
            direction.style.marginTop = direction.style.marginBottom = 0;
            return;
        }
        if (statsHeaderText != null)
        {
            header.Insert(0, heading); Q("stats").Insert(1, direction);
            statsHeaderText.RemoveFromHierarchy(); statsHeaderText = null;
        }
        heading.style.flexGrow = StyleKeyword.Null; heading.style.alignSelf = StyleKeyword.Null;
        direction.style.marginTop = direction.style.marginBottom = StyleKeyword.Null;
    }
    /// <summary>
    /// Places the ten gear tiles on a reference grid 56 units per cell and 243 units tall, scaled
    /// by g = cell / 56. For width 518, height 632, u = 1 and a 24 heading: gridTop is 38 and cell
    /// = max(48, min(floor(584 × 56 / 243) = 134, floor(434 / 3) = 144)) = 134, so g ≈ 2.39.
    /// </summary>
    private void LayoutGear(float width, float height, float u, bool compact)
    {
        float edge = compact ? 3 : 10 * u, headingHeight = Mathf.Ceil(24 * u * UiScale.TextFactor);
        float inset = compact ? 4 : 10 * u;
        float gridTop = Mathf.Max(compact ? 30 : 38 * u, edge + headingHeight + 4 * u);
        Box(Q("equipmentHeading"), inset, edge, width - inset * 2, headingHeight);
        float availableWidth = width - inset * 2;
        float cell = Mathf.Max(48 * u, Mathf.Min(Mathf.Floor((height - gridTop - inset) * 56 / 243), Mathf.Floor((availableWidth - 64 * u) / 3)));
        float g = cell / 56;
        float gridHeight = 243 * g;
        Box(Q("gear"), inset, gridTop, availableWidth, gridHeight);
        Q("mannequin").style.display = DisplayStyle.None;
        // Worked example: jewelW = min(max(81, 159), 175) = 159, accessoryX = floor(333 / 2) = 166
        // and outerLeft = 182, giving columns at 16, 182 and 348.
        float jewelW = Mathf.Min(Mathf.Max(81 * u, cell + 25 * u), (availableWidth - cell - 14 * u) / 2);
        float accessoryX = Mathf.Floor((availableWidth - jewelW - 6 * u) / 2), outerLeft = (availableWidth - cell) / 2;
        float accessoryLeft = outerLeft - accessoryX, accessoryRight = outerLeft + accessoryX;
        float legacyBodyTop = 10 * g;
        // The jewellery frame is centred on the right column and runs 154 reference units tall.
        Box(Q("jewellery"), accessoryRight + (cell - jewelW) / 2, legacyBodyTop, jewelW, 154 * g);
        var jewelHeading = (VisualElement)Q("jewellery").Q<Label>();
        jewelHeading.style.display = DisplayStyle.Flex;
        MenuTextStyles.SetCappedFontSize(jewelHeading, 18 * u, HeadingMaxTextFactor);
        jewelHeading.style.paddingTop = 0;
        Box(jewelHeading, 0, g, jewelW, 22 * g);
        // xs picks one of three columns for each equipment index and ys gives its top in reference
        // units, scaled by g; both tables must keep ten entries.
        float[] xs = { accessoryLeft, accessoryLeft, outerLeft, outerLeft, accessoryLeft, accessoryRight, outerLeft, outerLeft, accessoryRight, accessoryRight };
        float[] ys = { 41, 106, 0, 67, 171, 171, 127, 187, 34, 98 };
        for (int i = 0; i < equipment.Length; i++) { Box(equipment[i], xs[i], ys[i] * g, cell, cell); LayoutTile(equipment[i], cell, u); }
    }
    /// <summary>
    /// Inventory-card tiles use the shared inventory presentation; all other tiles, including plain
    /// empty or icon Buttons, get the skill look.
    /// </summary>
    private void LayoutTile(Button tile, float size, float unit)
    {
        // Gear tiles carry an inventory-matching background prefab;
        // keep that art and its status marks at the computed cell
        // origin. Only the residual icon uses the ItemTile inset.
        if (tile.ClassListContains("items-bag-tile"))
        {
            InventoryTilePresentation.Apply(tile, size, unit, true, true, false, false, false, null, 0f);
            return;
        }
        ApplySkillLook(tile, size, unit);
    }
    /// <summary>Give a skill tile the inventory's quality frame but
    /// no quantity accessories or gear chrome. Shares its asset with
    /// the Inventory.</summary>
    private static void ApplySkillLook(VisualElement tile, float size, float unit)
    {
        tile.AddToClassList("inventory-pilot-tile");
        // Attaches the ItemTile stylesheet only if it is missing, since Layout calls this on every
        // pass.
        foreach (var style in ItemsWindowController.WindowSheets())
        { if (style != null && style.name == "ItemTile") { var sheets = tile.styleSheets; if (!sheets.Contains(style)) sheets.Add(style); } }
        // Inline chrome is cleared so the quality frame below is the only border.
        tile.style.backgroundImage = StyleKeyword.None;
        tile.style.borderLeftWidth = tile.style.borderRightWidth =
            tile.style.borderTopWidth = tile.style.borderBottomWidth = 0;
        tile.style.borderTopLeftRadius = tile.style.borderTopRightRadius =
            tile.style.borderBottomRightRadius = tile.style.borderBottomLeftRadius = 0;
        tile.style.paddingLeft = tile.style.paddingRight =
            tile.style.paddingTop = tile.style.paddingBottom = 0;
        tile.style.overflow = Overflow.Visible;
        InventoryPresentation.Box(tile, 0, 0, size, size, false);
        var badge = tile.Q(null, "armory-icon-bg");
        if (badge != null) { badge.style.display = DisplayStyle.Flex; InventoryPresentation.Box(badge, 2 * unit, 2 * unit, size - 4 * unit, size - 4 * unit, true); badge.style.backgroundImage = StyleKeyword.None; }
        var rarity = tile.Q(null, "armory-rarity-layer");
        if (rarity != null) rarity.style.display = DisplayStyle.None;
        foreach (var mark in new[] { "items-tile-rarity", "items-tile-augments",
            "items-tile-enchant", "items-tile-tempered", "items-tile-lock" })
            tile.Query<VisualElement>(null, mark).ForEach(element => element.style.display = DisplayStyle.None);
        foreach (var marker in new[] { "Items/Tile/Equipped", "Items/Tile/SkillBook" })
        { var mark = tile.Q(marker); if (mark != null) mark.style.display = DisplayStyle.None; }
        var icon = tile.Q(null, "armory-icon-foreground");
        // With size 56 and unit 1 the icon is 48 square at (4, 2): centred horizontally but pinned
        // near the top. A tile smaller than 8 units gives an icon size of 0.
        float iconSize = Mathf.Max(0f, size - 8 * unit);
        if (icon != null) { InventoryPresentation.Box(icon, (size - iconSize) / 2, 2 * unit, iconSize, iconSize, true); icon.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit; }

        // The frame is created on the first pass and reused afterwards, so repeated layouts never
        // stack frames.
        var frame = tile.Q(null, "armory-quality-frame");
        if (frame == null)
        {
            frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("armory-quality-frame"); tile.Add(frame);
        }
        frame.style.display = DisplayStyle.Flex;
        frame.style.borderLeftWidth = frame.style.borderRightWidth =
            frame.style.borderTopWidth = frame.style.borderBottomWidth = 2 * unit;
        InventoryPresentation.Box(frame, 0, 0, size, size, true);
        frame.style.backgroundColor = Color.clear;
        InventoryPresentation.Palette(frame, "border", "--ui-border-strong");

        var level = tile.Q<Label>(null, "items-tile-upgrade");
        if (level != null)
        {
            // The upgrade label sits in the bottom-right corner; for size 56 and unit 1 its box
            // starts at (22, 27) and is 31 by 23.
            InventoryPresentation.Box(level, size - 34 * unit, size - 29 * unit,
                31 * unit, 23 * unit, true);
            MenuTextStyles.SetFontSize(level, 14 * unit);
            level.style.unityTextAlign = TextAnchor.MiddleRight;
        }
    }
    /// <summary>
    /// Spreads the three loadout panels evenly over the height: gap = (height − 2·edge −
    /// 3·panelHeight) / 2, floored at 0. In the worked example (276 − 24 − 3 × 84) / 2 = 0, so the
    /// panels touch.
    /// </summary>
    private void LayoutLoadout(float width, float height, float u, bool compact)
    {
        string[] panelNames = { "main", "secondary", "supplies" };
        float edge = (compact ? 4 : 12) * u, inner = width - edge * 2, cell = loadoutCell;
        float headingHeight = (compact ? 24 : 28) * u, panelHeight = headingHeight + cell;
        float gap = Mathf.Max(0, (height - edge * 2 - panelHeight * panelNames.Length) / (panelNames.Length - 1));
        for (int i = 0; i < panelNames.Length; i++)
        {
            var panel = Q(panelNames[i]); float top = edge + i * (panelHeight + gap);
            Box(panel, edge, top, inner, panelHeight);
            Box(panel.Q(null, "slots"), 0, compact ? 24 * u : 28 * u, inner, cell);
            MenuTextStyles.SetCappedFontSize(panel.Q<Label>(), 18 * u, HeadingMaxTextFactor);
        }
        // Spacing between tiles comes from right margins, which the third tile of each row does
        // not get; flexShrink 0 keeps the cells at full size.
        for (int i = 0; i < loadout.Count; i++)
        { LayoutTile(loadout[i], cell, u); loadout[i].style.marginRight = (i % 3 == 2 ? 0 : LoadoutGap * u); loadout[i].style.flexShrink = 0; }
    }
    /// <summary>
    /// Splits the width into five equal buttons with four gaps: (1452 − 32) / 5 = 284 in the worked
    /// example.
    /// </summary>
    private void LayoutActions(float width, float u, bool compact)
    {
        float gap = compact ? 5 : 8 * u, buttonWidth = (width - gap * 4) / 5;
        for (int i = 0; i < actions.Count; i++)
        {
            Box(actions[i], i * (buttonWidth + gap), 0, buttonWidth, 48 * u);
            var icon = actions[i].Q(null, "action-icon");
            // Compact mode hides the icon and moves the label's left edge in from 32u to 10.
            icon.style.display = compact ? DisplayStyle.None : DisplayStyle.Flex;
            Box(icon, 10 * u, 14 * u, 20 * u, 20 * u);
            var label = (VisualElement)actions[i].Q<Label>();
            label.style.position = Position.Absolute;
            label.style.left = compact ? 10 : 32 * u;
            label.style.right = compact ? 10 : 10 * u;
            label.style.top = 2 * u; label.style.height = 44 * u; label.style.width = StyleKeyword.Auto;
        }
    }
    /// <summary>
    /// Every placement in this view goes through absolute left, top, width and height.
    /// </summary>
    private static void Box(VisualElement e, float x, float y, float w, float h)
    {
        e.style.position = Position.Absolute;
        e.style.left = x; e.style.top = y; e.style.width = w; e.style.height = h;
    }
    /// <summary>
    /// Undoes the constructor's wiring: removes the static event handler, disposes localization and
    /// the details panel, destroys every owned sprite and detaches Root from its parent.
    /// </summary>
    public void Dispose()
    {
        ItemsUiFlags.DetailedSlotsChanged -= Layout;
        localization.Dispose();
        HideItemDetails();
        details.Dispose();
        Root.UnregisterCallback<GeometryChangedEvent>(OnGeometry);
        foreach (var sprite in ownedSprites) UnityEngine.Object.Destroy(sprite);
        ownedSprites.Clear(); Root.RemoveFromHierarchy();
    }
}
