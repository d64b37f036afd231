/*
 * Builds a three-column paper doll of square apertures, one per equippable slot, and mirrors the
 * equipped item list into it as clickable tiles. Render rebuilds the doll only when the host
 * element changes or loses its grid, sorts items into slots through SlotIndex, reuses or replaces
 * each aperture's tile in PlaceTile, and then restores the selection by unique ID. The slots and
 * tiles maps, the selected unique ID and the selected empty index are shared by Render, the
 * selection methods and Mark, which reapplies the selected class after every change. Sizing flows
 * from SetSlotWidth or each aperture's resolved width into LayoutSlot, which geometry callbacks
 * also rerun.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Paper-doll equipment layout: one aperture per slot holding a glyph and at most one inventory tile.
/// Selection is marked with a class on the tile and its aperture.
/// </summary>
public sealed class EquipmentView
{
    public const string GridName = "Items/Equipment/Grid";
    public const string EmptySlotClass = "items-slot--empty";
    public const string SlotPrefix = "Items/Equipment/Slot/";
    public const string TilePrefix = "Items/Equipment/Tile/";
    public const string DollName = "Items/Equipped/Doll";
    public const string ConsumableSlotPrefix = "Items/Equipped/Slot/";
    public const string GlyphName = "Items/Equipment/Glyph";
    /// <summary>
    /// Paper-doll indices for the supply slots, above gear indices 0–9; indices 10–15 carry empty
    /// glyphs and labels and never get an aperture.
    /// </summary>
    public const int PotionHp = 17;
    public const int PotionMp = 18;
    public const int Safeguard = 16;
    private const string SelectedClass = "is-selected";
    /// <summary>
    /// Resolves an item ID to its definition; SlotIndex treats a null result as unplaceable, and
    /// the lookup is also passed to tile building.
    /// </summary>
    private readonly Func<int, Item> fetchItem;
    /// <summary>
    /// May be null; it is only passed through to InventoryGridView when tiles are built or updated.
    /// </summary>
    private readonly Func<int, bool> isLocked;
    /// <summary>
    /// The element the current apertures were built into; Render rebuilds when a different doll is
    /// passed.
    /// </summary>
    private VisualElement builtDoll;
    /// <summary>
    /// Fixed aperture side set by SetSlotWidth; zero or less means LayoutSlot uses each aperture's
    /// resolved width.
    /// </summary>
    private float slotWidth;
    private Action<InventoryItem> onSelect;
    private Action<int, VisualElement> onEmpty;
    /// <summary>
    /// Owned and empty-aperture selection: setting either one to a value through SetSelected or
    /// SetSelectedEmpty clears the other.
    /// </summary>
    private int? selectedUniqueID;
    private int? selectedEmptySlot;
    /// <summary>
    /// Filled during a Render by PlaceTile when the placed item has the selected unique ID, so the
    /// selection can move to the fresh instance.
    /// </summary>
    private InventoryItem retained;

    /// <summary>
    /// Indexed by paper-doll slot, parallel to SlotLabels and SlotKeys; entries 10–15 are empty
    /// because those indices have no aperture.
    /// </summary>
    public static readonly string[] SlotGlyphs = {
        "items_glyph_weapon", "items_glyph_back", "items_glyph_helm", "items_glyph_chest", "items_glyph_gloves",
        "items_glyph_belt", "items_glyph_eye", "items_glyph_boots", "items_glyph_neck", "items_glyph_ring",
        "", "", "", "", "", "", "items_glyph_safeguard", "items_glyph_hp", "items_glyph_mp" };
    /// <summary>
    /// Inputs to FitSlotSide: the middle column stacks six apertures separated by five gaps of this
    /// size.
    /// </summary>
    private const int MiddleColumnSlots = 6;
    private const float MiddleColumnGap = 4;

    /// <summary>
    /// Aperture per paper-doll index, filled by Slot during Build; only the 13 indices listed in
    /// BuildPaperDoll's groups appear.
    /// </summary>
    private readonly Dictionary<int, VisualElement> slots = new Dictionary<int, VisualElement>();
    /// <summary>
    /// Tiles currently shown, keyed by item unique ID; Render drops every ID it did not place in
    /// the current pass.
    /// </summary>
    private readonly Dictionary<int, Button> tiles = new Dictionary<int, Button>();

    /// <summary>The accessible name of each slot.</summary>
    public static readonly string[] SlotLabels = {
        "Weapon", "Off hand", "Helm", "Armor", "Gloves", "Belt", "Pants", "Boots", "Neck", "Ring", "", "", "", "", "", "", "Safeguard", "HP potion", "MP potion" };
    private static readonly string[] SlotKeys = {
        "ui.autogen.Weapon", "ui.beta.slot.lefthand", "item.useas.helmet", "item.useas.chest", "item.useas.gloves",
        "item.useas.belt", "item.useas.pants", "item.useas.boots", "item.useas.neck", "item.useas.ring", "", "", "", "", "", "",
        "item.useas.safeguardstone", "item.useas.hppotion", "item.useas.mppotion" };
    /// <summary>
    /// Localized description with the English label as fallback; an index outside 0–18 throws on
    /// the array lookup.
    /// </summary>
    public static string SlotDescription(int index) { return ArmoryLocalizationHelper.LocalizeWithFallback(SlotKeys[index], SlotLabels[index]); }
    /// <summary>The element name of each slot.</summary>
    public static string SlotName(int index)
    {
        // Supply slots get fixed names and every other index is named after its ArmorySlotMapping
        // entry; index 17 gives HP and so the aperture Items/Equipped/Slot/HP.
        if (index == PotionHp) return "HP";
        if (index == PotionMp) return "MP";
        if (index == Safeguard) return "Safeguard";
        return ArmorySlotMapping.Slots[index].ToString();
    }

    /// <summary>The retained tile survives every refresh (same <see cref="InventoryItem.itemUniqueID"/>).</summary>
    public InventoryItem SelectedItem { get; private set; }

    public EquipmentView(Func<int, Item> fetchItem, Func<int, bool> isLocked = null)
    {
        this.fetchItem = fetchItem;
        this.isLocked = isLocked;
    }

    /// <summary>
    /// Returns the aperture holding the tile for this unique ID, or null when no tile is recorded
    /// for it.
    /// </summary>
    public VisualElement SlotOfItem(int itemUniqueID)
    {
        Button tile;
        return tiles.TryGetValue(itemUniqueID, out tile) ? tile.parent : null;
    }

    /// <summary>The aperture for a paper-doll <paramref name="index"/>; null when the doll is not built.</summary>
    public VisualElement SlotAt(int index)
    {
        VisualElement slot;
        return slots.TryGetValue(index, out slot) ? slot : null;
    }

    public void Render(List<InventoryItem> equipped, VisualElement doll, Action<InventoryItem> onSelect, Action<int, VisualElement> onEmpty)
    {
        // Nothing is built or stored without a host element.
        if (doll == null) return;
        this.onSelect = onSelect;
        this.onEmpty = onEmpty;
        // Also rebuilds when the doll no longer contains the grid; Build discards all apertures
        // and tiles.
        if (builtDoll != doll || doll.Q(GridName) == null) Build(doll);
        // Reset so that only an item placed in this pass can carry the selection forward.
        retained = null;
        InventoryItem[] bySlot = new InventoryItem[SlotLabels.Length];
        // Each item takes the first free allowed slot matching its use, in list order; an item
        // whose matching slots are all taken, or whose definition is missing, is not shown. A null
        // list and null entries are skipped.
        foreach (InventoryItem instance in equipped ?? new List<InventoryItem>())
        {
            if (instance == null) continue;
            int slot = SlotIndex(instance, bySlot);
            if (slot >= 0) bySlot[slot] = instance;
        }
        HashSet<int> assigned = new HashSet<int>();
        // Every aperture is visited, so an aperture whose item left loses its tile and gains the
        // empty class.
        foreach (KeyValuePair<int, VisualElement> slot in slots)
        {
            InventoryItem instance = bySlot[slot.Key];
            PlaceTile(slot.Value, instance);
            slot.Value.EnableInClassList(EmptySlotClass, instance == null);
            if (instance != null) assigned.Add(instance.itemUniqueID);
        }
        // Keys are copied first because entries are removed while iterating; the tiles of items no
        // longer equipped were already detached by PlaceTile.
        foreach (int itemUniqueID in new List<int>(tiles.Keys)) if (!assigned.Contains(itemUniqueID)) tiles.Remove(itemUniqueID);
        // Re-selects the fresh instance of the previously selected item, or clears the owned
        // selection when it is gone; an empty-aperture selection is left as it was.
        SetSelected(retained);
    }

    /// <summary>Refreshes the slot tooltips and the tile text.</summary>
    public void RefreshText()
    {
        foreach (KeyValuePair<int, VisualElement> slot in slots) slot.Value.tooltip = SlotDescription(slot.Key);
        foreach (Button tile in tiles.Values)
        {
            InventoryItem instance = tile.userData as InventoryItem;
            if (instance != null) InventoryGridView.UpdateTile(tile, instance, fetchItem, isLocked, null);
        }
        RefreshPresentation();
    }

    /// <summary>Lays out every slot again.</summary>
    public void RefreshPresentation() { foreach (VisualElement slot in slots.Values) LayoutSlot(slot); }
    /// <summary>Selects an owned item (or none) and marks the tiles again.</summary>
    public void SetSelected(InventoryItem instance)
    {
        SelectedItem = instance;
        selectedUniqueID = instance == null ? (int?)null : instance.itemUniqueID;
        // Selecting null keeps an empty-aperture selection; selecting an item drops it.
        if (instance != null) selectedEmptySlot = null;
        Mark();
    }

    /// <summary>Marks an empty aperture as the current inspection target; owned uniqueIDs are cleared.</summary>
    public void SetSelectedEmpty(int? index)
    {
        selectedEmptySlot = index;
        // Passing null only clears the empty-aperture focus and keeps any owned selection.
        if (index.HasValue)
        {
            SelectedItem = null;
            selectedUniqueID = null;
        }
        Mark();
    }

    /// <summary>Clears both owned-item and empty-aperture focus.</summary>
    public void ClearSelection()
    {
        SelectedItem = null;
        selectedUniqueID = null;
        selectedEmptySlot = null;
        Mark();
    }

    private void Mark()
    {
        foreach (KeyValuePair<int, Button> tile in tiles)
        {
            bool selected = selectedUniqueID.HasValue && tile.Key == selectedUniqueID.Value;
            tile.Value.EnableInClassList(SelectedClass, selected);
            // The marker is shown only on the selected tile.
            VisualElement marker = tile.Value.Q(null, "items-inventory-tile-marker");
            if (marker != null) marker.style.display = selected ? DisplayStyle.Flex : DisplayStyle.None;
        }
        // Apertures holding a tile follow the owned selection and empty ones follow
        // selectedEmptySlot, so an empty index stops being marked once an item fills it.
        foreach (KeyValuePair<int, VisualElement> slot in slots)
        {
            Button tile = slot.Value.Q<Button>(null, "items-inventory-tile");
            InventoryItem owned = tile == null ? null : tile.userData as InventoryItem;
            bool selected = tile == null ? selectedEmptySlot.HasValue && slot.Key == selectedEmptySlot.Value
                : owned != null && selectedUniqueID.HasValue && owned.itemUniqueID == selectedUniqueID.Value;
            slot.Value.EnableInClassList(SelectedClass, selected);
        }
    }

    /// <summary>Rebuilds the doll with one aperture per slot.</summary>
    private void Build(VisualElement doll)
    {
        // Host and both maps are cleared together so they stay in step; no old tile is reused
        // after a rebuild.
        doll.Clear();
        slots.Clear();
        tiles.Clear();
        builtDoll = doll;
        VisualElement grid = new VisualElement { name = GridName };
        grid.AddToClassList("inv-gear-grid");
        doll.Add(grid);
        BuildPaperDoll(grid);
    }

    private void BuildPaperDoll(VisualElement grid)
    {
        grid.AddToClassList("inv-paper-columns");
        // Left wing, middle and right wing columns; the middle one holds six apertures, matching
        // MiddleColumnSlots in FitSlotSide.
        int[][] groups = { new[] { PotionMp, 0, 4, 8 },
            new[] { 2, 3, 5, 6, 7, Safeguard }, new[] { PotionHp, 1, 9 } };
        for (int group = 0; group < groups.Length; group++)
        {
            VisualElement column = new VisualElement();
            column.AddToClassList("inv-paper-column");
            if (group != 1) column.AddToClassList("inv-paper-wing");
            foreach (int index in groups[group])
                column.Add(Slot(index, (index < 10 ? SlotPrefix : ConsumableSlotPrefix) + SlotName(index)));
            // The last aperture of each column is tagged for styling.
            column[column.childCount - 1].AddToClassList("inv-paper-tail");
            grid.Add(column);
        }
    }

    /// <summary>
    /// Largest slot side that fits the middle column's slots and gaps into <paramref name="height"/>,
    /// floored to whole pixels and never below the minimum side.
    /// </summary>
    internal static float FitSlotSide(float side, float height, float pixelsPerUnit)
    {
        // A zero, negative or NaN height or scale leaves the side unchanged.
        if (!(height > 0) || !(pixelsPerUnit > 0)) return side;
        // Height 400 at scale 1 gives (400 − 4×5) / 6 = 63.33, floored to 63; at scale 2 the floor
        // is taken on 126.67 device pixels, giving 63 units.
        float baseHeight = Mathf.Floor((height - MiddleColumnGap * (MiddleColumnSlots - 1)) / MiddleColumnSlots * pixelsPerUnit) / pixelsPerUnit;
        // Capped by the requested side and raised to at least 52 device pixels: height 300 at
        // scale 1 yields 46, which becomes 52 even though six such apertures then exceed 300.
        return Mathf.Max(Mathf.Min(side, baseHeight), 52f / pixelsPerUnit);
    }

    internal void SetSlotWidth(float width)
    {
        // Equal widths return early, skipping a relayout of every aperture.
        if (slotWidth == width) return;
        slotWidth = width;
        foreach (VisualElement slot in slots.Values)
        {
            // A non-positive width removes the inline width so the stylesheet sizes the aperture
            // again.
            slot.style.width = width > 0 ? new StyleLength(width) : new StyleLength(StyleKeyword.Null);
            LayoutSlot(slot);
        }
    }

    /// <summary>One aperture; a click on it while it holds no tile reports the slot.</summary>
    private VisualElement Slot(int index, string name)
    {
        VisualElement slot = new VisualElement { name = name };
        slot.AddToClassList("items-equipment-slot");
        if (slotWidth > 0) slot.style.width = new StyleLength(slotWidth);
        MenuTooltipHost.Ask(slot, true).tooltip = SlotDescription(index);
        // The glyph ignores picking so clicks land on the aperture itself.
        VisualElement glyph = new VisualElement { name = GlyphName, pickingMode = PickingMode.Ignore };
        glyph.AddToClassList("items-slot-glyph");
        InventoryGridView.SetUi2Sprite(glyph, SlotGlyphs[index]);
        slot.Add(glyph);
        int slotIndex = index;
        // The tile check runs at click time, so a click on an occupied aperture, including one
        // bubbling up from its tile, is never reported as empty.
        slot.RegisterCallback<ClickEvent>(evt => { if (slot.Q<Button>(null, "items-inventory-tile") == null) onEmpty?.Invoke(slotIndex, slot); });
        // Recomputes the square size whenever the aperture's layout changes.
        slot.RegisterCallback<GeometryChangedEvent>(_ => LayoutSlot(slot));
        slots[index] = slot;
        return slot;
    }

    private void PlaceTile(VisualElement slot, InventoryItem instance)
    {
        Button tile = slot.Q<Button>(null, "items-inventory-tile");
        // A tile for a different item is removed; one for the same item is updated.
        InventoryItem tileOwner = tile?.userData as InventoryItem;
        // Replaced when the slot becomes empty, when the tile's userData is not an item, or when
        // it holds another unique ID.
        if (tile != null && (instance == null || tileOwner == null || tileOwner.itemUniqueID != instance.itemUniqueID))
        {
            tile.RemoveFromHierarchy();
            tile = null;
        }
        // Empty aperture: no tile is recorded, so Render drops its old ID.
        if (instance == null) { LayoutSlot(slot); return; }
        Button owner;
        if (tile != null) InventoryGridView.UpdateTile(tile, instance, fetchItem, isLocked, null);
        else
        {
            tile = InventoryGridView.BuildTile(instance, TilePrefix + instance.itemUniqueID, fetchItem, isLocked, null);
            owner = tile;
            // The handler reads userData at click time rather than capturing instance, so it uses
            // whatever item the tile holds then; it selects first and then notifies onSelect.
            owner.clicked += () => { InventoryItem selectedInstance = owner.userData as InventoryItem; SetSelected(selectedInstance); onSelect?.Invoke(selectedInstance); };
            slot.Add(tile);
            // Lays out the tile's current parent; once the tile is removed that parent is null and
            // LayoutSlot returns.
            tile.RegisterCallback<GeometryChangedEvent>(_ => LayoutSlot(owner.parent));
        }
        LayoutSlot(slot);
        tiles[instance.itemUniqueID] = tile;
        // Nullable comparison, false when nothing is selected.
        if (instance.itemUniqueID == selectedUniqueID) retained = instance;
    }

    /// <summary>Squares the aperture to its width and sizes its tile to match.</summary>
    private void LayoutSlot(VisualElement slot)
    {
        if (slot == null) return;
        Button tile = slot.Q<Button>(null, "items-inventory-tile");
        // Before the first layout the resolved width is NaN, so nothing is sized until a geometry
        // event arrives.
        float width = slotWidth > 0 ? slotWidth : slot.resolvedStyle.width;
        if (float.IsNaN(width) || width <= 0) return;
        // Height follows width to keep the aperture square.
        slot.style.height = new StyleLength(width);
        if (tile == null) return;
        tile.AddToClassList("items-bag-tile");
        // Pins the tile to exactly the aperture width.
        tile.style.minWidth = tile.style.maxWidth = tile.style.width = new StyleLength(width);
        InventoryTilePresentation.ApplyFlow(tile, false, false, false, false, 0f);
    }

    private int SlotIndex(InventoryItem instance, InventoryItem[] bySlot)
    {
        // Without a lookup or a definition the item cannot be placed.
        Item data = fetchItem?.Invoke(instance.itemID);
        if (data == null) return -1;
        for (int index = 0; index < ArmorySlotMapping.Slots.Length; index++)
            if ((index < 10 || index == PotionHp || index == PotionMp || index == Safeguard) && ArmorySlotMapping.Slots[index] == data.useAs && bySlot[index] == null) return index;
        return -1;
    }
}
