/*
 * Runs the inventory window: it loads the ItemsWindow tree asset, mounts its window element under
 * a host, and wires a backpack grid, an equipment doll, a quick card, a details popup and the
 * trash, lock and slot-expansion actions to the inventory reached through ItemsGameData.Helper.
 * The static current field points at the instance being shown, and shelved points at a hidden one
 * kept for reuse. Open brings back a shelved window through Reshow, and otherwise Attach builds a
 * fresh one. UpdateLists reads the bag, equipment and materials, renders the views, then
 * SyncSelection keeps the described item by its unique id. Scheduled polls (header every 500 ms,
 * actions every 250 ms, and one on every tick) pick up changes that no event reports. Close only
 * hides a window that owns its host; CloseFully tears the window down for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;

public sealed class ItemsWindowController
{
    /// <summary>
    /// The element Attach pulls out of the instantiated asset; every other Items/... name is
    /// queried beneath it.
    /// </summary>
    public const string WindowName = "Items/Window";
    /// <summary>
    /// The Resources path of the tree asset, loaded both by Attach and by WindowSheets.
    /// </summary>
    private const string AssetName = "ItemsWindow";
    /// <summary>
    /// SetPhone turns on exactly one of this pair on the window, so the stylesheet can branch
    /// between phone and desktop layouts.
    /// </summary>
    private const string PhoneClass = "inv-phone", PcClass = "inv-pc";
    /// <summary>
    /// The period of PollHeader, which Wire schedules.
    /// </summary>
    private const long HeaderPollMs = 500;
    /// <summary>
    /// The period of PollActions, which Wire schedules.
    /// </summary>
    private const long ActionPollMs = 250;
    /// <summary>
    /// The label RefreshEquipReason looks for under descriptionHost to show why the selected gear
    /// cannot be equipped.
    /// </summary>
    private const string EquipReasonName = "Items/Description/EquipFailure";
    /// <summary>
    /// The helper that owns the unlock-all dialog while it is open, and null otherwise.
    /// OpenUnlockAll sets it, CancelUnlockAll clears it, and ConfirmUnlockAll acts only while it is
    /// set.
    /// </summary>
    private ObjectHelper unlockAllOwner;
    /// <summary>
    /// The bag focus button toggles this class on the window; RefreshBagFocusText picks the
    /// button's text from whether the class is present.
    /// </summary>
    private const string BagFocusedClass = "inv-bag-focused";
    /// <summary>
    /// A static cache shared by every instance; WindowSheets fills it on first use.
    /// </summary>
    private static List<StyleSheet> windowSheets;

    // The stats panel's sorting orders, raised above this window and restored once it closes.
    private UIDocument statsDocument;
    private PanelSettings statsSettings;
    private float statsPanelOrder, statsDocumentOrder;
    /// <summary>
    /// Set only while the stats panel's order is raised; it checks every 16 ms whether that panel
    /// has closed, then restores the order.
    /// </summary>
    private IVisualElementScheduledItem statsOrderPoll;

    // Sizes computed for the shown viewport; re-checked each header poll.
    private (int width, int height, Rect safe, Vector2 size) placedViewport;

    /// <summary>
    /// The instance on screen. It is set by Attach and Reshow and cleared by Hide and CloseFully;
    /// the static entry points act on it.
    /// </summary>
    private static ItemsWindowController current;
    /// <summary>
    /// A hidden window kept mounted for the next Open. Hide sets it, and OpenInternal and
    /// CloseFully clear it.
    /// </summary>
    private static ItemsWindowController shelved;
    /// <summary>
    /// While hidden, list and stats events only set the two changed flags, so a later Reshow
    /// repaints just what moved.
    /// </summary>
    private bool hidden, changedWhileHidden, statsChangedWhileHidden;
    /// <summary>
    /// Disposed in CloseFully.
    /// </summary>
    private LocalizedVisualTree localization;
    /// <summary>
    /// True for windows mounted through Open and OpenFromLegacy, false through the public Attach.
    /// It decides whether Close hides or tears down, and whether Escape and the review keys are
    /// handled.
    /// </summary>
    private readonly bool ownsHost;
    private VisualElement window, content;
    /// <summary>
    /// Placed at the top of content only while the tutorial has a pending potion step; otherwise it
    /// is off the tree.
    /// </summary>
    private Label potionInstruction;
    private VisualElement doll, descriptionHost, card;
    private VisualElement info;
    /// <summary>
    /// One shared popup menu, closed whenever a sort or slot-view change repaints the tiles beneath
    /// it.
    /// </summary>
    private InventoryMenuPopup menu;
    private InventoryPinnedView pinned;
    private InventoryBackpackView backpack;
    // Bag filters are stored by account identity.
    private bool filterFirebaseReady;
    /// <summary>
    /// The local player object ResolveFilterAccount started with; if the player changes before the
    /// sign-in resumes, the result is dropped.
    /// </summary>
    private GameObject filterAccountPlayer;
    private ItemQuickView quick;
    /// <summary>
    /// Paused by Hide and resumed by Reshow; CloseFully pauses it and sets it to null.
    /// </summary>
    private IVisualElementScheduledItem headerPoll;
    /// <summary>
    /// Scheduled with Every(0), so it runs on every scheduler tick while the window is shown.
    /// </summary>
    private IVisualElementScheduledItem confirmPoll;
    private IVisualElementScheduledItem actionPoll;
    /// <summary>
    /// Non-null only while a coalesced UpdateLists is queued; Refresh uses it to queue at most one.
    /// </summary>
    private IVisualElementScheduledItem pendingRefresh;
    /// <summary>
    /// confirmHidden is true while SetConfirmOpen hides the parent; legacyConfirmOpen is the
    /// shared-popup state last seen; closed is set once by CloseFully and never reset.
    /// </summary>
    private bool confirmHidden, legacyConfirmOpen, closed;
    /// <summary>
    /// Whether this window is registered with EventSystemManager, so registering and unregistering
    /// each happen once.
    /// </summary>
    private bool inputRegistered;
    private bool phone;
    private ExpandSlotsPopup expandPopup;
    // The header poll repaints only when a bound value moves.
    private (long gold, int gems, int count, int slots, int goldSlots, long recoveringGold) shownHeader;
    /// <summary>
    /// The season last pushed to InventoryGridView.Season; PollHeader compares against it to
    /// repaint the tempered badges.
    /// </summary>
    private int shownSeason;
    // The stats the comparison was last painted against.
    private PlayerStats comparisonStats;
    /// <summary>
    /// Nullable so the fields stay null until RememberComparisonStats first runs.
    /// </summary>
    private PlayerStats.PlayerClass? comparisonClass;
    private int? comparisonLevel;
    private int? comparisonRebirths;

    // The saved sort is reloaded once per session.
    private static bool sortChosen;

    // The gear tile the panel describes: its uid, kept while the item is gone
    // and restored once it comes back.
    private int? selectedUniqueID;
    /// <summary>
    /// After SyncSelection, a uid that was found sits in selectedUniqueID and one that was not sits
    /// here, so at most one of the two holds it.
    /// </summary>
    private int? retainedUniqueID;
    // Same for a material stack.
    private material.material_translation? selectedMaterialName;
    // The empty slot the panel explains; cleared once a piece takes it.
    private int? selectedEmptySlot;
    // The shown description follows another window rather than the bag selection.
    private bool externalPreview;
    // The upgrade level of the shown description, so an upgrade repaints it.
    private int shownDescriptionUpgrade = -1;
    // The inputs that decide a preview and which potion charges it shows.
    private (InventoryItem, Inventory.itemLocation, GameObject)? shownDescription;
    /// <summary>
    /// Stays (0, 0) for items that are not drink potions, so those compare equal between shows.
    /// </summary>
    private (int durability, int infusionValue) shownPotionCharges;
    // The comparison's inputs, so an unchanged comparison skips the repaint.
    private (Inventory inventory, string upgradingJson, int season)? shownComparison;
    // The opener while the popup is up, remembered so the close returns there.
    private Button infoOpener;
    // The element whose dispatch the popup guards.
    private VisualElement infoInputRoot;
    /// <summary>
    /// Built when the details popup opens and dropped by ReleaseInfoInput; MoveInfoFocus uses it to
    /// keep arrow navigation inside the popup.
    /// </summary>
    private VisualElementFocusRing infoFocusRing;
    /// <summary>
    /// Disposed in CloseFully together with the materials view.
    /// </summary>
    private readonly ItemDescriptionView description = new ItemDescriptionView();
    /// <summary>
    /// Field initializers cannot use instance members, which is why FetchItem and IsLocked are
    /// static.
    /// </summary>
    private readonly EquipmentView equipment = new EquipmentView(FetchItem, IsLocked);
    private readonly MaterialsView materials = new MaterialsView();
    /// <summary>
    /// Setting it also forgets the equip failure label, so the next tick searches for that label
    /// again under the rebuilt description.
    /// </summary>
    internal ItemQuickData SelectedItemData
    {
        get { return selectedItemData; }
        private set { selectedItemData = value; ForgetEquipReason(); }
    }
    private ItemQuickData selectedItemData;

    // Review keys: the arrows step through the shown tiles, repeating while held;
    // L locks and T or Delete trashes the shown item.
    private const float ReviewKeyDelaySeconds = 0.4f, ReviewKeyIntervalSeconds = 0.12f;
    /// <summary>
    /// The unscaled time before which a held arrow does not step again. For example, a press at 5.0
    /// s steps and sets it to 5.4; a key still held steps at 5.4 and sets 5.52.
    /// </summary>
    private float reviewKeyNext;

    /// <summary>
    /// Open means the details element displays as Flex; CloseInfo sets None.
    /// </summary>
    public bool InfoOpen
    {
        get { return info != null && info.style.display == DisplayStyle.Flex; }
    }

    // A missing key falls back to the given text.
    private static string L(string key, string fallback)
    {
        // Every trash, review and header text below goes through this helper.
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    // The quick card's state and handlers.
    private ItemQuickContext QuickContext()
    {
        // Builds fresh delegates each call. Materials get an empty action list, and CanStep is
        // true when a shown tile lies on that side of the selection.
        return new ItemQuickContext
        {
            ReadActions = () => SelectedItemData != null && SelectedItemData.IsMaterial
                ? new List<ItemActionState>() : description.ReadActions(),
            Invoke = InvokeSelectedAction, OpenInfo = OpenInfo,
            FetchItem = FetchItem, IsLocked = IsLocked,
            ReviewShown = ReviewShown, CanStep = direction => ReviewNeighbour(direction) != null,
            Step = ReviewStep, ReviewLock = ReviewLock, ReviewTrash = ReviewTrash,
            IsTrash = uid => TrashPlayer?.IsTrash(uid) == true,
        };
    }

    /// <summary>
    /// Returns false only when the description does not know the id. For lock, the same description
    /// is shown again with no skip so the new lock state shows. For equip, unequip, trash and link
    /// the selection is kept. Any other action clears the selection when it neither opened an input
    /// nor reported that it ran.
    /// </summary>
    private bool InvokeSelectedAction(string id)
    {
        bool ran;
        if (!description.InvokeAction(id, out ran)) return false;
        if (id == "lock" && shownDescription.HasValue)
        {
            var shown = shownDescription.Value;
            ShowDescription(shown.Item1, shown.Item2, shown.Item3, false);
            return true;
        }

        // These actions keep the selection.
        if (id == "equip" || id == "unequip" || id == "trash" || id == "link") return true;
        if (window != null && !description.ActionInputOpen && !ran) ClearAllSelection();
        return true;
    }

    // Clears the selection when it shows the given item.
    internal static void HideExpansionSelection(int uid)
    {
        // A null selection or instance gives null, which never equals the uid, so nothing is
        // cleared then.
        if (current != null && current.SelectedItemData?.Instance?.itemUniqueID == uid)
            current.ClearAllSelection();
    }
    /// <summary>
    /// A public static counter, raised each time RefreshEquipReason searches the description for
    /// its label.
    /// </summary>
    public static int EquipReasonLabelSearches;
    // The inputs the equip failure line depends on.
    private Label equipReasonLabel;
    /// <summary>
    /// Whether the label has been searched for since the last ForgetEquipReason.
    /// </summary>
    private bool equipReasonResolved;
    /// <summary>
    /// The inputs last painted; when the key is unchanged, RefreshEquipReason does nothing.
    /// </summary>
    private (int itemID, int uid, int quality, int upgrade, Inventory.itemLocation location, bool statsKnown, int level, int rebirths, PlayerStats.PlayerClass cls, bool gear) equipReasonKey;

    /// <summary>
    /// Called from the SelectedItemData setter, so every new selection searches for the label once
    /// more.
    /// </summary>
    private void ForgetEquipReason()
    {
        equipReasonResolved = false;
        equipReasonLabel = null;
    }

    /// <summary>
    /// Non-gear selections get zero ids, quality and upgrade. Missing stats give level and rebirths
    /// of -1 and the default class, so stats that arrive later change the key and force a repaint.
    /// </summary>
    private static (int itemID, int uid, int quality, int upgrade, Inventory.itemLocation location, bool statsKnown, int level, int rebirths, PlayerStats.PlayerClass cls, bool gear)
        EquipReasonKey(ItemQuickData data, Inventory.itemLocation location, PlayerStats stats)
    {
        var instance = data != null ? data.Instance : null;
        bool gear = data != null && data.IsGear, statsKnown = stats != null;
        return (
            gear && data.Item != null ? data.Item.ItemID : 0,
            gear && instance != null ? instance.itemUniqueID : 0,
            gear && instance != null ? instance.quality : 0,
            gear && instance != null ? instance.itemUpgrade : 0,
            location, statsKnown, statsKnown ? stats.PlayerLevel : -1,
            statsKnown ? stats.Total_rebirths : -1,
            statsKnown ? stats.PlayerSelectedClass_now : default(PlayerStats.PlayerClass), gear);
    }

    /// <summary>
    /// Runs on every tick from confirmPoll. It returns early while the label is resolved, still on
    /// a panel and the key is unchanged. It searches again when unresolved or when the label has
    /// left its panel, then writes the failure text and hides the label when that text is empty.
    /// </summary>
    private void RefreshEquipReason()
    {
        var data = SelectedItemData;
        var stats = Helper?.Inventory?.PlayerStats;
        var location = shownDescription.HasValue ? shownDescription.Value.Item2 : default(Inventory.itemLocation);
        var key = EquipReasonKey(data, location, stats);
        // The label drops off its panel when the description is rebuilt, so the old reference is
        // stale.
        bool panelGone = equipReasonLabel != null && equipReasonLabel.panel == null;
        if (equipReasonResolved && !panelGone && key.Equals(equipReasonKey)) return;
        if (!equipReasonResolved || panelGone)
        {
            equipReasonLabel = descriptionHost != null
                ? descriptionHost.Q<Label>(EquipReasonName) : null;
            EquipReasonLabelSearches++;
            equipReasonResolved = true;
        }
        equipReasonKey = key;
        if (equipReasonLabel == null) return;
        // Text appears only for gear with a definition, an instance and known stats; every other
        // case writes an empty string and hides the line.
        string text = key.gear && data?.Item != null && data.Instance != null && stats != null
            ? ItemUpgradeScore.EquipFailure(data.Item, data.Instance, stats) : string.Empty;
        equipReasonLabel.text = text;
        equipReasonLabel.style.display = text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private static ObjectHelper Helper
    {
        get { return ItemsGameData.Helper; }
    }

    // By itemUniqueID rather than by reference.
    private static InventoryItem Find(List<InventoryItem> items, int? itemUniqueID)
    {
        // Compares by id because the inventory lists are replaced, so references from an earlier
        // read do not match.
        if (!itemUniqueID.HasValue || items == null) return null;
        return items.Find(i => i != null && i.itemUniqueID == itemUniqueID);
    }

    /// <summary>
    /// On a missing definition it logs a warning, hides the description and returns null; callers
    /// have to check for null.
    /// </summary>
    private Item ResolveItem(InventoryItem instance)
    {
        var item = FetchItem(instance.itemID);
        if (item == null)
        {
            UnityEngine.Debug.LogWarning("[WARNING][ItemsWindowController][ShowDescription] item " +
                instance.itemID + " not in ItemDatabase.");
            HideDescription();
        }
        return item;
    }

    /// <summary>
    /// Casts the inventory's actionToLoad and keeps only the trading, selling, bank, enchant
    /// transfer and upgrade locations. Any other value, and a missing helper or inventory, yields
    /// inventory.
    /// </summary>
    internal static Inventory.itemLocation BagLocation()
    {
        var helper = Helper;
        var where = helper != null && helper.Inventory != null
            ? (Inventory.itemLocation)helper.Inventory.actionToLoad
            : Inventory.itemLocation.inventory;
        switch (where)
        {
            case Inventory.itemLocation.trading:
            case Inventory.itemLocation.sellingToNpc:
            case Inventory.itemLocation.bankDeposit:
            case Inventory.itemLocation.enchant_transfer:
            case Inventory.itemLocation.item_upgrade:
                return where;
            default:
                return Inventory.itemLocation.inventory;
        }
    }

    /// <summary>
    /// Without a helper or inventory it returns a new empty list, so callers can iterate without a
    /// null check.
    /// </summary>
    private static List<InventoryItem> ReadInventory()
    {
        var helper = Helper;
        if (helper == null || helper.Inventory == null)
            return new List<InventoryItem>();
        return helper.Inventory.InventoryList;
    }

    /// <summary>
    /// Capacity is 0 when no player inventory is reachable.
    /// </summary>
    private static int ReadCapacity()
    {
        var helper = Helper;
        var player = helper != null && helper.Inventory != null ? helper.Inventory.PlayerInventory : null;
        return player != null ? player.invSize : 0;
    }

    /// <summary>
    /// Gold, gems, item count, slots, gold slots and gold being recovered, each 0 when its source
    /// is missing. PollHeader compares the whole tuple to decide whether to repaint.
    /// </summary>
    private static (long gold, int gems, int count, int slots, int goldSlots, long recoveringGold) ReadHeader()
    {
        var helper = Helper;
        var player = helper != null && helper.Inventory != null ? helper.Inventory.PlayerInventory : null;
        var account = player != null ? player.GetComponent<PlayerAccountInfo>() : null;
        return (player != null ? player.Gold : 0L,
            account != null ? account.PlayerIAPcurrency : 0,
            ReadInventory().Count,
            ReadCapacity(),
            player != null ? player.goldInvSize : 0,
            player != null ? player.RecoveringGold : 0L);
    }

    // The inventory's lock list.
    private static bool IsLocked(int itemUniqueID)
    {
        // False when the helper, the inventory or its lock list is missing.
        var helper = Helper;
        return helper != null && helper.Inventory != null
            && helper.Inventory.locked_items_UID != null
            && helper.Inventory.locked_items_UID.Contains(itemUniqueID);
    }

    /// <summary>
    /// Like ReadInventory, an empty list stands in for a missing inventory.
    /// </summary>
    private static List<InventoryItem> ReadEquipment()
    {
        var helper = Helper;
        if (helper == null || helper.Inventory == null)
            return new List<InventoryItem>();
        return helper.Inventory.EquippedList;
    }

    private static List<material> ReadMaterials()
    {
        var helper = Helper;
        if (helper == null || helper.Inventory == null)
            return new List<material>();
        return helper.Inventory.MaterialsList;
    }

    /// <summary>
    /// Null when the helper or its item database is missing.
    /// </summary>
    private static Item FetchItem(int itemId)
    {
        var helper = Helper;
        return helper != null && helper.ItemDatabase != null
            ? helper.ItemDatabase.FetchItemByID(itemId) : null;
    }

    /// <summary>
    /// Called from Attach before the window joins the host. It expects Items/Equipped/Doll to exist
    /// in the asset.
    /// </summary>
    private void ApplyLayout()
    {
        window.AddToClassList("inv-side-equipment");
        window.AddToClassList("inv-founder");
        window.AddToClassList("inv-readable");
        var dollSlot = window.Q("Items/Equipped/Doll");
        dollSlot.AddToClassList("inv-doll--side");
        dollSlot.AddToClassList("inv-doll--paper");
    }

    // The detail column beside the bag that hosts the quick card.
    private void BuildDetailPanel()
    {
        // The new column goes into Items/Frame directly before Items/Main, and the quick card
        // moves into it.
        var panel = new VisualElement { name = "Items/Detail" };
        panel.AddToClassList("inv-detail");
        var mainElement = window.Q("Items/Main");
        var frame = window.Q("Items/Frame");
        frame.Insert(frame.IndexOf(mainElement), panel);
        panel.Add(card);
        card.AddToClassList("inv-card--panel");
        // These flags switch the quick card to its panel form before it is first hidden.
        quick.Panel = true;
        quick.BagPhoneReading = true;
        quick.HideCard();
        // The flag is static, so the saved sort is read once per process however many windows are
        // built.
        if (!sortChosen)
        {
            sortChosen = true;
            InventorySort.ReloadSaved();
        }
        // The three static events are dropped in CloseFully; Hide keeps them for the next show.
        backpack.ViewChanged += SelectFirstForPanel;
        ItemsUiFlags.DetailedSlotsChanged += OnSlotViewChanged;
        ItemsUiFlags.SlotSizeChanged += backpack.ApplySlotSize;
        InventorySort.Changed += OnSortChanged;
    }

    // A sort change only re-orders the tiles.
    private void OnSortChanged()
    {
        // The legend's open state is read before the menu closes and restored after the text
        // refresh.
        if (window == null) return;
        var legendOpen = quick.LegendOpen;
        menu.Close();
        backpack.RefreshText();
        if (legendOpen) quick.ShowLegend();
    }

    // The detailed slot view changes the comparison, the equipment badges and the card.
    private void OnSlotViewChanged()
    {
        // Shares OnSortChanged's legend handling, and also repaints the comparison, the equipment
        // and the card.
        if (window == null) return;
        var legendOpen = quick.LegendOpen;
        menu.Close();
        backpack.RefreshUpgradeComparison();
        equipment.RefreshPresentation();
        ShowSelectedData();
        if (legendOpen) quick.ShowLegend();
    }

    // Sizes the character column to the bag tiles and keeps touch targets large enough.
    private void WireLayoutSizing(Button close)
    {
        // The toolbar and the detail panel are built before the sizing callbacks below query their
        // elements.
        backpack.BuildToolbar(window.Q("Items/Frame"));
        var character = window.Q("Items/Character");
        BuildDetailPanel();
        var dollSlot = window.Q("Items/Equipped/Doll");
        // Uses the height left under the doll's top edge. The column width is three slot sides
        // plus 48; for example, a side of 80 gives 288.
        Action fitCharacter = () =>
        {
            float height = character.layout.height - character.resolvedStyle.paddingBottom - dollSlot.layout.y;
            float side = EquipmentView.FitSlotSide(backpack.TileWidth, height, window.panel?.scaledPixelsPerPoint ?? 0f);
            character.style.width = 3f * side + 48f;
            equipment.SetSlotWidth(side);
        };
        backpack.ViewChanged += fitCharacter;
        // Either element resizing runs the fit again.
        character.RegisterCallback<GeometryChangedEvent>(_ => fitCharacter());
        dollSlot.RegisterCallback<GeometryChangedEvent>(_ => fitCharacter());
        var stats = window.Q<Button>("Items/Armory");
        var focus = window.Q<Button>("Items/BagFocus");
        var characterHeading = stats.parent;
        var summary = window.Q<Label>("Items/Equipped/Summary");
        var header = focus.parent;
        // The minimum applied last, so the heavier touch resizing runs only when the minimum
        // changes.
        float lastMinimum = 0f;
        // Moves the summary label in front of the focus button in the header when the phone floor
        // is on, and back under the character heading when it is off. It returns at once when the
        // class already matches the state.
        Action placeSummary = () =>
        {
            bool floor = MenuTextStyles.PhoneFloorOn(window);
            if (window.ClassListContains("inv-small-phone-floor") == floor) return;
            window.EnableInClassList("inv-small-phone-floor", floor);
            if (floor) header.Insert(header.IndexOf(focus), summary);
            else characterHeading.Add(summary);
        };
        // Skips while there is no panel scale. The minimum is ceil(53 / scale): a scale of 2 gives
        // 27, so the focus button stays at 48, while a scale of 0.5 gives 106.
        Action fitTouch = () =>
        {
            float scale = window.panel?.scaledPixelsPerPoint ?? 0f;
            if (scale <= 0f) return;
            placeSummary();
            float minimum = Mathf.Ceil(53f / scale);
            // The close button's minimum only ever grows here.
            if (close.style.minWidth.value.value < minimum)
                close.style.minWidth = close.style.minHeight = minimum;
            // When the minimum is unchanged, the work below and the re-render of the card are
            // skipped.
            if (lastMinimum == minimum) return;
            lastMinimum = minimum;
            focus.style.minHeight = focus.style.height = Mathf.Max(48f, minimum);
            stats.style.minHeight = minimum;
            stats.style.minWidth = minimum;
            backpack.SetTouchSize();
            quick.TouchUnits = Mathf.Max(48f, minimum);
            if (SelectedItemData != null) ShowSelectedData();
            fitCharacter();
        };
        // Style resolution and resizes of the window or close button run the fit again; the call
        // after them applies it at once.
        window.RegisterCallback<CustomStyleResolvedEvent>(_ => fitTouch());
        close.RegisterCallback<GeometryChangedEvent>(_ => fitTouch());
        window.RegisterCallback<GeometryChangedEvent>(_ => fitTouch());
        fitTouch();
    }

    /// <summary>
    /// With a panel, it scales Screen.safeArea from pixels into panel units by the ratio of the
    /// visual tree size to the screen size. For a 2400×1080 screen and a 1200×540 tree the unit is
    /// 0.5, so a safe x of 90 becomes 45. Without a panel it pads the window instead.
    /// </summary>
    private void ApplySafeArea()
    {
        if (window == null || window.parent == null || Screen.width <= 0 || Screen.height <= 0) return;
        if (window.panel != null)
        {
            pinned.SetReadingScale(phone);
            var size = window.panel.visualTree.layout.size;
            float unitX = size.x / Screen.width, unitY = size.y / Screen.height;
            var safe = Screen.safeArea;
            // PollHeader compares this tuple with the live values to notice rotation or resizing.
            placedViewport = (Screen.width, Screen.height, safe, size);
            PanelWindowSizing.Place(window, new Rect(safe.x * unitX, safe.y * unitY,
                safe.width * unitX, safe.height * unitY), size);
        }
        else ApplySafeArea(window, Screen.safeArea, new Vector2(Screen.width, Screen.height));
    }

    // Pads the window by the screen's safe area, in its parent's units.
    public static void ApplySafeArea(VisualElement window, Rect safe, Vector2 physicalViewport)
    {
        // Zero-sized viewports and windows without a parent leave the padding as it is.
        if (window == null || window.parent == null
            || physicalViewport.x <= 0f || physicalViewport.y <= 0f) return;
        float unitX = window.parent.layout.width / physicalViewport.x;
        float unitY = window.parent.layout.height / physicalViewport.y;
        // The parent's layout is NaN before its first layout pass, so nothing is written then.
        if (float.IsNaN(unitX) || float.IsNaN(unitY)) return;
        // Screen.safeArea has its origin at the bottom left, so yMin becomes bottom padding and
        // the height minus yMax becomes top padding. With a 1080-pixel viewport, a parent 540 tall
        // and yMax 1000, the top padding is 40.
        window.style.paddingLeft = safe.xMin * unitX;
        window.style.paddingRight = (physicalViewport.x - safe.xMax) * unitX;
        window.style.paddingBottom = safe.yMin * unitY;
        window.style.paddingTop = (physicalViewport.y - safe.yMax) * unitY;
    }

    /// <summary>
    /// The full repaint. It first drops any queued refresh so that refresh cannot run again, and it
    /// syncs the selection last because that needs the freshly rendered tiles.
    /// </summary>
    private void UpdateLists()
    {
        if (window == null) return;
        pendingRefresh?.Pause();
        pendingRefresh = null;
        // An internal count of full repaints, exposed through UpdatePasses.
        UpdatePasses++;
        // The grid's season is set before rendering so the tiles draw their bind badges for it.
        shownSeason = Inventory.ResolveCurrentSeasonForBindCheck();
        InventoryGridView.Season = shownSeason;
        var bag = ReadInventory();
        var equipped = ReadEquipment();
        var stacks = ReadMaterials();
        shownHeader = ReadHeader();
        window.Q<Label>("Items/Gold").text = GoldPresentation.Format(shownHeader.gold, shownHeader.recoveringGold);
        window.Q<Label>("Items/Gems").text = shownHeader.gems.ToString("N0");
        equipment.Render(equipped, doll, TapEquipped, TapEmptySlot);
        backpack.Render(bag, stacks, shownHeader.slots);
        RefreshTrash();
        RememberComparisonStats();
        // An open expansion popup shows the new gold, gems and slot counts.
        if (expandPopup.IsOpen) expandPopup.Update(ReadPurchaseValues());
        SyncSelection(bag, equipped, stacks);
        pinned.Refresh(SelectedItemData);
    }

    // Keeps the selection on the same item, stack or empty slot after the lists change.
    private void SyncSelection(List<InventoryItem> bag, List<InventoryItem> equipped, List<material> stacks)
    {
        // Looks in equipment first. An item moved from the bag to the doll keeps its selection and
        // is then described as equipped.
        var uid = selectedUniqueID ?? retainedUniqueID;
        var worn = Find(equipped, uid);
        var carried = worn == null ? Find(bag, uid) : null;
        bool found = worn != null || carried != null;
        selectedUniqueID = found ? uid : null;
        // A uid that is not found moves into retained, so it is picked up again once the item
        // returns to either list.
        retainedUniqueID = found ? null : uid;
        if (found)
        {
            equipment.SetSelected(worn);
            backpack.SetSelected(carried);
            if (carried != null) ShowBag(carried, true);
            else ShowEquipped(worn, true);
            return;
        }
        // ClearAllSelection also wipes retainedUniqueID, so it is written back right after.
        if (uid.HasValue)
        {
            ClearAllSelection();
            retainedUniqueID = uid;
            return;
        }
        if (selectedMaterialName.HasValue)
        {
            // Only a stack that still holds some amount counts; a used-up stack clears the
            // selection.
            var stack = stacks.Find(m => m != null && m.Material_name == selectedMaterialName.Value && m.Amount_held > 0);
            if (stack != null)
            {
                backpack.SetSelectedMaterial(stack);
                materials.Show(stack, descriptionHost);
                SelectedItemData = ItemQuickData.BuildMaterial(stack);
                ShowSelectedData();
                return;
            }
            ClearAllSelection();
            return;
        }
        if (selectedEmptySlot.HasValue)
        {
            var slot = equipment.SlotAt(selectedEmptySlot.Value);
            // An empty-slot selection lasts until the slot loses its empty class, meaning a piece
            // has been put there.
            if (slot != null && !slot.ClassListContains("items-slot--empty")) ClearAllSelection();
            return;
        }
        // While another window's preview is shown, the lists changing leave it in place.
        if (externalPreview) return;
        if (shownDescription.HasValue || SelectedItemData != null) ClearAllSelection();
        // With nothing to keep, the panel falls back to describing the first shown tile.
        SelectFirstForPanel();
    }

    // With nothing selected, the panel describes the first shown tile.
    private void SelectFirstForPanel()
    {
        // A retained uid blocks this, so an item that is briefly gone is not replaced by another
        // tile.
        if (SelectedItemData != null || selectedEmptySlot.HasValue || retainedUniqueID.HasValue) return;
        var shown = backpack.VisibleItems();
        var first = shown.Count > 0 ? shown[0] : null;
        if (first == null)
        {
            var stack = backpack.FirstVisibleMaterial();
            if (stack != null)
            {
                // When no gear tile is shown, the first material stack is described instead; with
                // neither, the card is hidden.
                TapMaterial(stack, backpack.MaterialTileOf(stack));
                return;
            }
            quick.HideCard();
            return;
        }
        TapBag(first, backpack.TileOf(first.itemUniqueID));
    }

    /// <summary>
    /// SelectGear clears every selection field before setting the uid; the doll's highlight is then
    /// cleared and the bag tile marked.
    /// </summary>
    private void TapBag(InventoryItem instance, VisualElement tile)
    {
        if (instance == null) return;
        SelectGear(instance.itemUniqueID);
        equipment.ClearSelection();
        backpack.SetSelected(instance);
        ShowBag(instance, false);
        pinned.Refresh(SelectedItemData);
    }

    /// <summary>
    /// The mirror of TapBag: the bag's highlight is cleared and the doll slot is marked.
    /// </summary>
    private void TapEquipped(InventoryItem instance)
    {
        if (instance == null) return;
        SelectGear(instance.itemUniqueID);
        backpack.ClearSelection();
        equipment.SetSelected(instance);
        ShowEquipped(instance, false);
        pinned.Refresh(SelectedItemData);
    }

    // Explains the empty slot and offers the bag category that fills it.
    private void TapEmptySlot(int index, VisualElement slot)
    {
        ItemDescriptionBridge.Hide();
        ClearSelectionState();
        HideDescription();
        backpack.ClearSelection();
        selectedEmptySlot = index;
        equipment.SetSelectedEmpty(index);
        SelectedItemData = null;
        pinned.Refresh(null);
        bool sideSlot = index == 17 || index == 18;
        string consumableSlot = EquipmentView.SlotDescription(index);
        bool paragonSlot = index == 16;
        string category = paragonSlot ? "All" : sideSlot ? "Consumables" : "Gear";
        string action = paragonSlot ? L("ui.items.showstones", "Show stones")
            : sideSlot ? L("ui.items.showconsumables", "Show consumables") : L("ui.items.showgear", "Show gear");
        // The button switches the bag category, then CloseCard clears the selection as long as
        // Details is closed.
        Action open = () => { backpack.SetCategory(category); CloseCard(); };
        quick.ShowEmptyCard(consumableSlot, action, open, null, window);
    }

    /// <summary>
    /// Selects by material name, so SyncSelection can find the same stack after the lists are
    /// replaced.
    /// </summary>
    private void TapMaterial(material entry, VisualElement tile)
    {
        ItemDescriptionBridge.Hide();
        ClearSelectionState();
        HideDescription();
        equipment.ClearSelection();
        selectedMaterialName = entry.Material_name;
        backpack.SetSelectedMaterial(entry);
        materials.Show(entry, descriptionHost);
        SelectedItemData = ItemQuickData.BuildMaterial(entry);
        ShowSelectedData();
        quick.FillInfoRail();
        pinned.Refresh(null);
    }

    /// <summary>
    /// Used by both gear taps; the materials view is hidden because gear replaces it.
    /// </summary>
    private void SelectGear(int itemUniqueID)
    {
        ItemDescriptionBridge.Hide();
        ClearSelectionState();
        materials.Hide();
        selectedUniqueID = itemUniqueID;
    }

    /// <summary>
    /// Resets only the fields. ClearSelection also clears the view highlights, and
    /// ClearAllSelection also hides the description, the card and Details.
    /// </summary>
    private void ClearSelectionState()
    {
        selectedUniqueID = null;
        retainedUniqueID = null;
        externalPreview = false;
        selectedMaterialName = null;
        selectedEmptySlot = null;
    }

    private void ClearSelection()
    {
        ClearSelectionState();
        equipment.ClearSelection();
        backpack.ClearSelection();
    }

    private void ClearAllSelection()
    {
        ClearSelection();
        HideDescription();
        SelectedItemData = null;
        quick.HideCard();
        CloseInfo();
        pinned.Refresh(null);
    }

    /// <summary>
    /// Setting the upgrade to -1 means the next ShowDescription never matches the old cache.
    /// </summary>
    private void HideDescription()
    {
        shownDescription = null;
        shownDescriptionUpgrade = -1;
        shownComparison = null;
        description.Hide();
        materials.Hide();
    }

    /// <summary>
    /// Locations that need a slot get no description. The skip is allowed only when the comparison
    /// inputs are unchanged too, so a new equipped counterpart repaints the same item.
    /// </summary>
    private void ShowBag(InventoryItem instance, bool unlessShown)
    {
        var location = BagLocation();
        if (ItemDescriptionView.NeedsSlot(location)) return;
        // Called even when no skip is wanted, so the stored comparison state stays current.
        bool comparisonUnchanged = RememberShownComparison(instance);
        ShowDescription(instance, location, null, unlessShown && comparisonUnchanged);
    }

    private void ShowEquipped(InventoryItem instance, bool unlessShown)
        => ShowDescription(instance, Inventory.itemLocation.equipped, null, unlessShown);

    // Returns whether the comparison inputs are unchanged since the last show.
    private bool RememberShownComparison(InventoryItem instance)
    {
        // The state is the inventory reference, a JSON snapshot of the equipped piece with the
        // same use, and the display season. The JSON string compares by value, so edits to the
        // same equipped object still count as a change.
        var item = FetchItem(instance.itemID);
        var inventory = ItemsGameData.Inventory;
        var upgrading = item != null && ItemInspectorBlocks.IsComparable(item)
            && inventory?.EquippedList != null && inventory.ObjectHelper?.ItemDatabase != null
            ? inventory.FetchItemWithUseAs(item.useAs, inventory.EquippedList) : null;
        var state = (inventory, upgrading == null ? null : JsonUtility.ToJson(upgrading),
            Inventory.ResolveDisplaySeason());
        // A null stored state never equals the new tuple, so the first show is always painted.
        bool unchanged = shownComparison.Equals(state);
        shownComparison = state;
        return unchanged;
    }

    // unlessShown: skip when the same description is already shown.
    private void ShowDescription(InventoryItem instance, Inventory.itemLocation location,
        GameObject slot, bool unlessShown, Item item = null)
    {
        // The slot takes part in the comparison as a reference.
        var shown = (instance, location, slot);
        if (item == null) item = ResolveItem(instance);
        if (item == null) return;
        var charges = InventoryGridView.IsDrinkPotion(item)
            ? (instance.itemDurability, InventoryGridView.ActiveInfusionCharges(item, instance))
            : default((int durability, int infusionValue));
        // The show is skipped only when the instance, location, slot, upgrade level and potion
        // charges all match what is painted.
        if (unlessShown && shownDescription.Equals(shown)
            && shownDescriptionUpgrade == instance.itemUpgrade
            && shownPotionCharges == charges) return;

        description.Show(item, instance, descriptionHost, location, slot);
        shownDescription = shown;
        shownDescriptionUpgrade = instance.itemUpgrade;
        shownPotionCharges = charges;
        // Rebuilding the quick data also resets the equip failure label, through the setter.
        SelectedItemData = ItemQuickData.Build(item, instance, ItemsGameData.Inventory);
        ShowSelectedData();
    }

    /// <summary>
    /// Does nothing without a selection; otherwise it writes the full description and shows the
    /// card.
    /// </summary>
    private void ShowSelectedData()
    {
        if (SelectedItemData == null) return;
        InventoryFullDescriptionView.Apply(descriptionHost, SelectedItemData);
        quick.ShowCard(SelectedItemData, null, window);
    }

    // Details stays on the same selected item and its current actions.
    public void OpenInfo()
    {
        // Opening again only refreshes the content. The navigation guards are registered on the
        // first open, and only once the popup is on a panel.
        if (SelectedItemData == null) return;
        bool wasOpen = InfoOpen;
        quick.FillInfoRail();
        InventoryFullDescriptionView.Apply(descriptionHost, SelectedItemData);
        info.style.display = DisplayStyle.Flex;
        window.AddToClassList("items-details-open");
        info.BringToFront();
        if (wasOpen || info.panel == null) return;
        infoOpener = card.Q<Button>("Items/Quick/Info");
        infoInputRoot = info.panel.visualTree;
        infoFocusRing = new VisualElementFocusRing(info);
        // Registered on the panel root in the trickle-down phase, so the guards run before the
        // focused control gets the event.
        infoInputRoot.RegisterCallback<NavigationMoveEvent>(MoveInfoFocus, TrickleDown.TrickleDown);
        infoInputRoot.RegisterCallback<NavigationSubmitEvent>(GuardInfoSubmit, TrickleDown.TrickleDown);
        info.RegisterCallback<PointerDownEvent>(KeepBackdropFocus, TrickleDown.TrickleDown);
        info.RegisterCallback<DetachFromPanelEvent>(DetachInfoInput);
        // Focus moves to the popup's close button unless it is already inside the popup.
        if (!info.Contains(info.focusController.focusedElement as VisualElement)) info.Q<Button>("Items/Info/Close").Focus();
    }

    public void CloseInfo()
    {
        // The popup is always hidden, but the class, the guards and the focus return run only when
        // it was open.
        bool wasOpen = InfoOpen;
        if (info != null) info.style.display = DisplayStyle.None;
        if (!wasOpen) return;
        window.RemoveFromClassList("items-details-open");
        var returnTo = infoOpener;
        ReleaseInfoInput();
        // Focus is left alone while the window is hidden, closed or covered by a confirmation.
        if (window?.panel == null || hidden || closed || confirmHidden) return;
        // Focus returns to the opener, else to the window.
        if (CanFocusWithin(window, returnTo)) returnTo.Focus();
        else { window.focusable = true; window.tabIndex = -1; window.Focus(); }
    }

    private void MoveInfoFocus(NavigationMoveEvent evt)
    {
        // A target outside the popup is treated as having no focus, so the ring starts from its
        // own first element.
        var target = evt.target as VisualElement;
        if (!OwnsInfoInput(target)) return;
        var focused = info.Contains(target) ? target : null;
        using (var direction = infoFocusRing.GetFocusChangeDirection(focused, evt))
        {
            if (direction == FocusChangeDirection.none) return;
            // The focus controller's own navigation is skipped, so focus can only move within the
            // popup; the close button takes it when the ring has no next element.
            info.focusController.IgnoreEvent(evt);
            evt.StopPropagation();
            (infoFocusRing.GetNextFocusable(focused, direction) ?? info.Q<Button>("Items/Info/Close")).Focus();
        }
    }

    /// <summary>
    /// Reacts only to events from the panel root or from inside the window, and only while Details
    /// is open and the window is visible.
    /// </summary>
    private bool OwnsInfoInput(VisualElement target)
    {
        return InfoOpen && !hidden && !closed && !confirmHidden
            && (target == infoInputRoot || window.Contains(target));
    }

    // A submit outside the open details moves focus to its close button.
    private void GuardInfoSubmit(NavigationSubmitEvent evt)
    {
        // Submits inside the popup pass through untouched.
        var target = evt.target as VisualElement;
        if (!OwnsInfoInput(target) || info.Contains(target)) return;
        evt.StopPropagation();
        info.Q<Button>("Items/Info/Close").Focus();
    }

    /// <summary>
    /// A press on the backdrop itself leaves focus where it was; Wire's separate pointer callback
    /// then closes the popup.
    /// </summary>
    private void KeepBackdropFocus(PointerDownEvent evt)
    {
        if (evt.target == info) info.focusController.IgnoreEvent(evt);
    }

    /// <summary>
    /// When the popup leaves its panel, the guards on the root are removed.
    /// </summary>
    private void DetachInfoInput(DetachFromPanelEvent evt)
    {
        if (evt.target == info) ReleaseInfoInput();
    }

    /// <summary>
    /// The opener is forgotten even when no guards were registered.
    /// </summary>
    private void ReleaseInfoInput()
    {
        infoOpener = null;
        if (infoInputRoot == null) return;
        infoInputRoot.UnregisterCallback<NavigationMoveEvent>(MoveInfoFocus, TrickleDown.TrickleDown);
        infoInputRoot.UnregisterCallback<NavigationSubmitEvent>(GuardInfoSubmit, TrickleDown.TrickleDown);
        info.UnregisterCallback<PointerDownEvent>(KeepBackdropFocus, TrickleDown.TrickleDown);
        info.UnregisterCallback<DetachFromPanelEvent>(DetachInfoInput);
        infoInputRoot = null;
        infoFocusRing = null;
    }

    /// <summary>
    /// Walks from the control up to the scope. Any hidden or undisplayed ancestor fails, and
    /// reaching the top without meeting the scope fails too.
    /// </summary>
    private static bool CanFocusWithin(VisualElement scope, VisualElement control)
    {
        if (control == null || !control.canGrabFocus || control.panel != scope.panel) return false;
        for (var node = control; node != null; node = node.parent)
        {
            if (!node.visible || node.style.display == DisplayStyle.None || node.resolvedStyle.display == DisplayStyle.None) return false;
            if (node == scope) return true;
        }
        return false;
    }

    // Hides the card; with Details closed the selection goes too.
    private void CloseCard()
    {
        // While Details is open, the selection stays so the popup keeps its item.
        quick.HideCard();
        if (!InfoOpen) ClearAllSelection();
    }

    // Another window reading a detailed slot shows its own detail here.
    // Returns false with no bag panel mounted, so the window keeps its own.
    public static bool TryShowDescription(Item item, InventoryItem instance,
        Inventory.itemLocation location, GameObject slot)
    {
        // Fails when the location is not an inventory context or when no window of this kind is on
        // a panel.
        if (!ItemDescriptionBridge.IsInventoryContext(location) || current == null
            || current.window == null || current.window.panel == null) return false;
        // An equipped skill gets no bag description.
        if (location == Inventory.itemLocation.equipped && instance != null
            && ObjectHelper.LocalPlayerComponent<PlayerSkills>()?.SkillBuildAvailable == true
            && SkillBuildCatalog.TryGetSkill(instance.itemID, out var _))
        {
            current.ClearAllSelection();
            return true;
        }

        // externalPreview makes SyncSelection keep this description and makes PollActions skip its
        // sale-rate repaint.
        current.ClearSelection();
        current.materials.Hide();
        current.externalPreview = true;
        current.quick.HideCard();   // the other window's own card is the item view
        // The caller's item is passed on, so ResolveItem is not consulted.
        current.ShowDescription(instance, location, slot, false, item);
        current.pinned.Refresh(current.SelectedItemData);
        return true;
    }

    /// <summary>
    /// The local player inventory, or null when any link is missing; every trash path checks it.
    /// </summary>
    private static PlayerInventory TrashPlayer
    {
        get { return Helper?.Inventory?.PlayerInventory; }
    }

    // Marked, unlocked bag items.
    internal static List<InventoryItem> TrashItems(PlayerInventory player,
        List<InventoryItem> bag, Func<int, bool> isLocked)
    {
        // These static forms take the player, the bag and the lock test as parameters; the private
        // overloads bind them to the live inventory.
        var result = new List<InventoryItem>();
        if (player == null || bag == null) return result;
        foreach (var instance in bag)
        {
            if (instance != null && player.IsTrash(instance.itemUniqueID)
                && !isLocked(instance.itemUniqueID)) result.Add(instance);
        }
        return result;
    }

    private static List<InventoryItem> TrashItems()
        => TrashItems(TrashPlayer, ReadInventory(), IsLocked);

    // Unmarked, unlocked items that can be marked as trash.
    internal static List<InventoryItem> TrashMarkAllItems(PlayerInventory player,
        List<InventoryItem> bag, Func<int, bool> isLocked)
    {
        var result = new List<InventoryItem>();
        if (player == null || bag == null) return result;
        foreach (var instance in bag)
        {
            // Skips null entries, items already marked and locked items; whether an item may be
            // marked is then decided on its definition.
            if (instance == null || player.IsTrash(instance.itemUniqueID)
                || isLocked(instance.itemUniqueID)) continue;
            if (PlayerInventory.TrashMarkable(FetchItem(instance.itemID)))
                result.Add(instance);
        }
        return result;
    }

    private static List<InventoryItem> TrashMarkAllItems()
        => TrashMarkAllItems(TrashPlayer, ReadInventory(), IsLocked);

    // Every marked bag item, locked or not.
    internal static List<InventoryItem> MarkedBagItems(PlayerInventory player,
        List<InventoryItem> bag)
    {
        // Unlike TrashItems, locked items are included, so clearing marks reaches every one.
        var result = new List<InventoryItem>();
        if (player == null || bag == null) return result;
        foreach (var instance in bag)
        {
            if (instance != null && player.IsTrash(instance.itemUniqueID)) result.Add(instance);
        }
        return result;
    }

    private static List<InventoryItem> MarkedBagItems()
        => MarkedBagItems(TrashPlayer, ReadInventory());

    // The trash items an action takes: salvage takes equipment, sell what the
    // vendor buys, destroy the lot.
    private static List<InventoryItem> TrashItemsFor(int action)
    {
        // Action 0 keeps only equipment, action 1 keeps what the vendor does not refuse, and any
        // other action keeps every markable item. For action 2, action != 0 is true, so each
        // markable trash item is kept.
        return TrashItems().Where(instance =>
        {
            var item = FetchItem(instance.itemID);
            if (item == null || !PlayerInventory.TrashMarkable(item)) return false;
            if (action == 1) return !item.VendorRefuses;
            return action != 0 || TierRewardRules.IsEquipment(item.useAs);
        }).ToList();
    }

    // The trash button shows only with the server feature on.
    private void RefreshTrash()
    {
        // With the server feature off, the button is hidden and its count is 0.
        var player = TrashPlayer;
        bool on = player != null && player.TrashServerOn;
        backpack.SetTrash(on, string.Format(L("ui.items.trash.button", "Trash: {0}"),
            on ? TrashItems().Count : 0));
    }

    private void OpenTrashMenu()
    {
        // Salvage is offered only when smithing is on, and the potion choice only when there are
        // potions to sell. Each label's count is taken when the menu is built.
        var player = TrashPlayer;
        if (player == null || !player.TrashServerOn) return;
        // Salvage needs smithing on the server.
        var choices = new List<InventoryMenuPopup.Choice>();
        if (player.SmithingServerOn) choices.Add(TrashChoice("trash-salvage", "ui.items.trash.salvage", "Salvage all ({0})", 0));
        choices.Add(TrashChoice("trash-sell", "ui.items.trash.sell", "Sell all ({0})", 1));
        int potions = PotionSellItems().Count;
        if (potions > 0)
            choices.Add(new InventoryMenuPopup.Choice("trash-sell-potions",
                string.Format(L("ui.items.trash.sell_potions", "Sell all potions ({0})"), potions), false, SellAllPotions, true));
        choices.Add(TrashChoice("trash-destroy", "ui.items.trash.destroy", "Destroy all ({0})", 2));
        choices.Add(new InventoryMenuPopup.Choice("trash-markall",
            string.Format(L("ui.items.trash.mark_all", "Mark all as trash ({0})"),
                TrashMarkAllItems().Count), false, MarkAllTrash));
        choices.Add(new InventoryMenuPopup.Choice("trash-clearall",
            string.Format(L("ui.items.trash.clear_all", "Clear trash marks ({0})"),
                MarkedBagItems().Count), false, ClearTrashMarks));
        menu.Toggle(backpack.TrashButton, choices, false);
    }

    // Whether selling is offered here: always without the minion features, else
    // through the HUD service, a nearby open vendor or a pet with the sell job.
    internal static bool TrashSellOffered(PlayerGeneral general, bool vendorShopOpen)
    {
        // Selling is always offered when either minion feature is off. Otherwise the HUD service
        // counts, and since && binds tighter than ||, the rest reads as (open vendor shop and near
        // a vendor) or (a pet with the sell job).
        if (general == null) return false;
        if (!general.FeatureOn("minions_v1")
            || !general.FeatureOn("minion_services_v1")) return true;
        if (ObjectHelper.HudOffersService(general, 1)) return true;
        var position = general.transform.position;
        var account = general.GetComponent<PlayerAccountInfo>();
        return vendorShopOpen && NPCdetails.IsNearVendor(position.x, position.y)
            || (account != null && PetSystem.OwnerHasPetJob(
                account.PlayerNickname, MinionRules.SERVICE_JOBS[1]));
    }

    private InventoryMenuPopup.Choice TrashChoice(string id, string key, string fallback, int action)
    {
        // The count is taken now, and the action runs later through ConfirmTrash.
        return new InventoryMenuPopup.Choice(id,
            string.Format(L(key, fallback), TrashItemsFor(action).Count),
            false, () => ConfirmTrash(action), false);
    }

    private List<InventoryItem> PotionSellItems()
    {
        // An empty list without an inventory.
        return Helper?.Inventory != null ? Helper.Inventory.GetPotionSellItems() : new List<InventoryItem>();
    }

    /// <summary>
    /// Checks the sell offer first; away from a vendor, it warns and opens the remote services shop
    /// instead.
    /// </summary>
    private void SellAllPotions()
    {
        var helper = Helper;
        var bag = helper?.Inventory;
        if (helper == null || bag == null) return;
        // Same offer and vendor rules as every other sell path.
        if (!TrashSellOffered(helper.PlayerGeneral, BagLocation() == Inventory.itemLocation.sellingToNpc))
        {
            helper.NotificationHandler?.UpdateLocalizedWarnings(() => L("ui.items.trash.sell.remote",
                "Away from a vendor you need Remote sell."));
            helper.IAPmanager?.OpenRemoteServicesShop();
            return;
        }
        var items = bag.GetPotionSellItems();
        if (items.Count == 0)
        {
            helper.NotificationHandler?.UpdateLocalizedInfo(() => L("server.mass.sell.none", "No items to sell"));
            return;
        }
        SharedPopupController.Show(helper, () => new SharedPopupController.Content
        {
            Title = L("ui.items.trash.sell_potions.title", "Sell potions"),
            Message = bag.PotionSellConfirmation(items)(),
            Caution = ObjectHelper.RemoteNpcSaleNote(helper.RemoteNpcSalePercent()),
            Confirm = L("ui.items.trash.sell.action", "Sell all"),
            Cancel = L("ui.autogen.Cancel", "Cancel"),
        }, () =>
        {
            // Confirming after the helper has changed does nothing; otherwise the list read when
            // the dialog opened is sold.
            if (helper != Helper || Helper?.Inventory == null) return;
            Helper.Inventory.MassSellPotions(items);
        });
    }

    private void ToggleTrash(InventoryItem instance)
    {
        var player = TrashPlayer;
        // A held tile flips that item's mark.
        if (player != null && instance != null) SetTrash(instance, !player.IsTrash(instance.itemUniqueID));
    }

    // One server request for every item that can still be marked.
    private void MarkAllTrash()
    {
        // All uids go in one array and one request. The notice reports the count or says there was
        // nothing to mark.
        var player = TrashPlayer;
        var helper = Helper;
        if (player == null || !player.TrashServerOn) return;
        var marked = TrashMarkAllItems();
        if (marked.Count > 0)
            player.RequestTrashMark(marked.Select(instance => instance.itemUniqueID).ToArray(), true);
        if (helper != null)
            helper.NotificationHandler?.UpdateLocalizedInfo(() => marked.Count > 0
                ? string.Format(L("ui.items.trash.mark_all.done", "Marked {0} items as trash."), marked.Count)
                : L("ui.items.trash.mark_all.none", "Every bag item is already trash or locked."));
    }

    // One server request clearing every mark in the bag.
    private void ClearTrashMarks()
    {
        // The unmarking twin of MarkAllTrash, using every marked bag item, locked ones included.
        var player = TrashPlayer;
        var helper = Helper;
        if (player == null || !player.TrashServerOn) return;
        var marked = MarkedBagItems();
        if (marked.Count > 0)
            player.RequestTrashMark(marked.Select(instance => instance.itemUniqueID).ToArray(), false);
        if (helper != null)
            helper.NotificationHandler?.UpdateLocalizedInfo(() => marked.Count > 0
                ? string.Format(L("ui.items.trash.clear_all.done", "Cleared {0} trash marks."), marked.Count)
                : L("ui.items.trash.clear_all.none", "No trash mark in the bag."));
    }

    // Review works while trash is on and the selected item has a shown tile.
    private bool ReviewShown()
    {
        // Review needs the trash feature on and a selected uid whose tile is in the shown list.
        return TrashPlayer is { TrashServerOn: true }
            && selectedUniqueID.HasValue && backpack.ShownIndexOf(selectedUniqueID.Value) >= 0;
    }

    // The shown tile next to the selection in the given direction.
    private InventoryItem ReviewNeighbour(int direction)
    {
        // With no selection the index is -1, which gives null.
        int index = selectedUniqueID.HasValue ? backpack.ShownIndexOf(selectedUniqueID.Value) : -1;
        return index >= 0 ? backpack.ShownAt(index + direction) : null;
    }

    private void ReviewStep(int direction)
    {
        ReviewSelect(ReviewNeighbour(direction));
    }

    private void ReviewSelect(InventoryItem next)
    {
        // Scrolls first so the tile is on screen before it is selected.
        if (next == null) return;
        backpack.ScrollTo(next.itemUniqueID);
        TapBag(next, backpack.TileOf(next.itemUniqueID));
    }

    // The tile to move to once the selection is judged; under the unreviewed
    // filter the preceding tile when none follows.
    private InventoryItem ReviewAfterJudge()
    {
        // Called before the mark or lock is applied, while the selection still has its shown
        // index.
        var next = ReviewNeighbour(1);
        if (next == null && InventoryBackpackView.Category == "Not reviewed") next = ReviewNeighbour(-1);
        return next;
    }

    private void ReviewTrash()
    {
        var player = TrashPlayer;
        var instance = SelectedItemData?.Instance;
        if (player == null || instance == null || !ReviewShown()) return;
        // Unmarking stays on the item. Marking moves on only when the item reads as trash right
        // after the request.
        bool mark = !player.IsTrash(instance.itemUniqueID);
        var next = mark ? ReviewAfterJudge() : null;
        SetTrash(instance, mark);
        if (mark && player.IsTrash(instance.itemUniqueID)) ReviewSelect(next);
    }

    // Runs the lock button's own action and moves on once the item is locked.
    private void ReviewLock()
    {
        // Moves on only when the lock action ran and the item now reads as locked.
        var instance = SelectedItemData?.Instance;
        if (instance == null || !ReviewShown()) return;
        var next = ReviewAfterJudge();
        if (InvokeSelectedAction("lock") && IsLocked(instance.itemUniqueID)) ReviewSelect(next);
    }

    private void ReviewKeys()
    {
        // Right wins over left when both are held.
        int direction = Input.GetKey(KeyCode.RightArrow) ? 1
            : Input.GetKey(KeyCode.LeftArrow) ? -1 : 0;
        bool pressed = Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.LeftArrow);
        float now = Time.unscaledTime;
        // A step takes priority over L, and L over T or Delete, so one action runs per tick.
        bool step = direction != 0 && (pressed || now >= reviewKeyNext);
        bool lockKey = !step && Input.GetKeyDown(KeyCode.L);
        bool trashKey = !step && !lockKey
            && (Input.GetKeyDown(KeyCode.T) || Input.GetKeyDown(KeyCode.Delete));
        if (!step && !lockKey && !trashKey) return;
        // Not while anything else owns the input: the details, a dialog, a typed field.
        if (!ownsHost || hidden || window?.panel == null || InfoOpen
                || SharedPopup()?.IsShown == true || !ReviewShown()
                || KeyBindManager.IsTypingTarget(window.panel.focusController?.focusedElement as VisualElement))
            return;
        if (step)
        {
            // A fresh press waits 0.4 s before repeating; a held key repeats every 0.12 s after
            // that.
            reviewKeyNext = now + (pressed ? ReviewKeyDelaySeconds : ReviewKeyIntervalSeconds);
            ReviewStep(direction);
        }
        else if (lockKey) ReviewLock();
        else ReviewTrash();
    }

    private void SetTrash(InventoryItem instance, bool mark)
    {
        var player = TrashPlayer;
        var helper = Helper;
        // No request is sent when the mark already matches, when the feature is off or when there
        // is no helper.
        if (player == null || !player.TrashServerOn || helper == null || player.IsTrash(instance.itemUniqueID) == mark) return;
        // A locked item, or one that cannot be trash, gets a warning instead of a request.
        bool locked = mark && IsLocked(instance.itemUniqueID);
        // Only marking is checked; unmarking a locked item is still allowed.
        if (locked || (mark && !PlayerInventory.TrashMarkable(FetchItem(instance.itemID))))
        {
            helper.NotificationHandler?.UpdateLocalizedWarnings(() => locked
                ? L("ui.item.locked", "This item is locked.")
                : L("ui.items.trash.cannot", "This item cannot be trash."));
            return;
        }

        player.RequestTrashMark(new[] { instance.itemUniqueID }, mark);
    }

    // Asks before salvaging, selling or destroying the trash items; destroy asks twice.
    private void ConfirmTrash(int action)
    {
        // Selling must be offered here. Then it needs some matching items and no pending trash
        // request before it asks.
        var helper = Helper;
        var player = TrashPlayer;
        if (helper == null || player == null) return;
        if (action == 1 && !TrashSellOffered(helper.PlayerGeneral, BagLocation() == Inventory.itemLocation.sellingToNpc))
        {
            helper.NotificationHandler?.UpdateLocalizedWarnings(() => L("ui.items.trash.sell.remote",
                "Away from a vendor you need Remote sell."));
            helper.IAPmanager?.OpenRemoteServicesShop();
            return;
        }

        var items = TrashItemsFor(action);
        if (items.Count == 0)
        {
            helper.NotificationHandler?.UpdateLocalizedInfo(() => TrashItems().Count == 0
                ? L("ui.items.trash.none", "No trash items. Open an item and tap Trash.")
                : L("ui.items.trash.none.action", "No trash item fits this action."));
            return;
        }
        // One trash request at a time.
        if (player.TrashRequestPending != null)
        {
            helper.NotificationHandler?.UpdateLocalizedInfo(() => L("ui.difficulty.status.waiting", "Waiting for server..."));
            return;
        }
        int count = items.Count;
        // Only selling shows a gold total.
        var definitions = action == 1 ? items.Select(item => FetchItem(item.itemID)).ToArray() : null;
        // The uids are captured now, so the request sends exactly the items counted in the prompt.
        var uids = items.Select(instance => instance.itemUniqueID).ToArray();
        Action send = () =>
        {
            // A confirm after the helper has changed sends nothing.
            if (helper != Helper || player == null) return;
            player.SendTrashBatch(action, uids);
        };
        SharedPopupController.Show(helper, () =>
        {
            // The content is built inside the factory handed to Show. For salvage and destroy only
            // the ore-piece flag matters.
            if (definitions == null) return TrashConfirmContent(action, count, 0L, false,
                player != null && player.OrePiecesOn);
            int percent = helper.RemoteNpcSalePercent();
            long gold = 0L;
            // A missing sale price adds 0. Three items priced 100, none and 250 total 350.
            for (int i = 0; i < count; i++) gold += ObjectHelper.NpcSalePrice(definitions[i], items[i], percent) ?? 0L;
            var content = TrashConfirmContent(action, count, gold, false, false);
            content.Caution = ObjectHelper.RemoteNpcSaleNote(percent);
            return content;
        }, action == 2 ? () =>
        {
            // Destroy's first confirm opens a second dialog, and only its confirm sends the batch.
            SharedPopupController.Show(helper, () => TrashConfirmContent(action, count, 0L, true), send);
        } : send);
    }

    // The confirmation texts for each trash action.
    internal static SharedPopupController.Content TrashConfirmContent(int action, int count, long gold,
        bool second, bool orePieces = false)
    {
        // Action 1 is sell and action 0 is salvage; any other value falls to destroy. The second
        // flag changes only destroy's message.
        var content = new SharedPopupController.Content
        {
            Cancel = L("ui.autogen.Cancel", "Cancel"),
        };
        if (action == 1)
        {
            content.Title = L("ui.items.trash.sell.title", "Sell trash");
            // The gold is formatted with group separators.
            content.Message = string.Format(L("ui.items.trash.sell.confirm", "Sell {0} items for {1} gold?"), count, gold.ToString("N0"));
            content.Confirm = L("ui.items.trash.sell.action", "Sell all");
        }
        else if (action == 0)
        {
            content.Title = L("ui.items.trash.salvage.title", "Salvage trash");
            content.Message = orePieces
                ? string.Format(L("ui.items.trash.salvage.confirm_ore", "Salvage {0} items? Each gives an ore piece. A success also gives Smithing XP."), count)
                : string.Format(L("ui.items.trash.salvage.confirm", "Salvage {0} items? You get Smithing XP and sometimes materials."), count);
            content.Caution = L("ui.items.trash.salvage.caution", "A failed salvage destroys the item.");
            content.Confirm = L("ui.items.trash.salvage.action", "Salvage all");
        }
        else
        {
            content.Title = L("ui.items.trash.destroy.title", "Destroy trash");
            content.Message = string.Format(second
                    ? L("ui.items.trash.destroy.confirm2", "Are you sure? {0} items are gone for ever.")
                    : L("ui.items.trash.destroy.confirm", "Destroy {0} items? You get nothing."), count);
            content.Caution = L("ui.items.trash.destroy.caution", "This cannot be undone.");
            content.Confirm = L("ui.items.trash.destroy.action", "Destroy all");
        }
        return content;
    }

    /// <summary>
    /// Subscribed only while hidden, in place of Refresh.
    /// </summary>
    private void MarkChangedWhileHidden() { changedWhileHidden = true; }
    /// <summary>
    /// Only the Header section matters, matching OnComparisonStatsChanged.
    /// </summary>
    private void MarkStatsChangedWhileHidden(PlayerStatsCacheSection section)
    {
        if (section == PlayerStatsCacheSection.Header) statsChangedWhileHidden = true;
    }
    /// <summary>
    /// Hides the parent with visibility, so the layout stays; StyleKeyword.Null hands the value
    /// back to the stylesheet.
    /// </summary>
    internal void SetConfirmOpen(bool open)
    {
        var parent = window?.parent;
        if (parent == null || confirmHidden == open) return;
        confirmHidden = open;
        parent.style.visibility = open ? new StyleEnum<Visibility>(Visibility.Hidden) : StyleKeyword.Null;
    }

    private void WireBagFocus()
    {
        // Clears the selection before toggling, so the card does not stay over the focused bag.
        window.Q<Button>("Items/BagFocus").clicked += () =>
        {
            menu.Close();
            if (SelectedItemData != null || selectedEmptySlot.HasValue) ClearAllSelection();
            window.EnableInClassList(BagFocusedClass, !window.ClassListContains(BagFocusedClass));
            RefreshBagFocusText();
        };
    }

    private void RefreshBagFocusText()
    {
        window.Q<Button>("Items/BagFocus").text = window.ClassListContains(BagFocusedClass)
            ? L("ui.items.showgear", "Show gear")
            : ArmoryLocalizationHelper.LocalizeWithFallback("ui.items.bag_focus.more_items", "More items");
    }

    // The titles, tooltips and full bag chrome rebinding on a language change.
    private void Localize()
    {
        // RefreshLocalizedChrome is handed over as the callback for language changes, and the tree
        // is disposed in CloseFully.
        localization = new LocalizedVisualTree(window, RefreshLocalizedChrome);
        localization.Bind(window.Q<Label>("Items/Title"), "ui.inventory", "Inventory");
        RefreshLocalizedChrome();
    }

    private void RefreshLocalizedChrome()
    {
        window.Q("Items/Close").tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.close", "Close");
        window.Q("Items/Info/Close").tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.close", "Close");
        RefreshBagFocusText();
        backpack.RefreshText();
        equipment.RefreshText();
        RefreshPotionInstruction();
        pinned.RefreshText();
        // Deferred to the next scheduler tick on the description host.
        descriptionHost.schedule.Execute(() =>
        {
            // Rebuilding the shown data re-titles the open description.
            var shown = SelectedItemData;
            if (shown == null) return;
            // A material is rebuilt from its stack and gear from its item and instance; the setter
            // also resets the equip failure label.
            SelectedItemData = shown.IsMaterial
                ? ItemQuickData.BuildMaterial(shown.Material)
                : ItemQuickData.Build(shown.Item, shown.Instance, ItemsGameData.Inventory);
            ShowSelectedData();
        });
    }

    internal static void RefreshOpenPotionInstruction()
        => current?.RefreshPotionInstruction();

    private void RefreshPotionInstruction()
    {
        // Without a pending potion step, the label is taken off the tree.
        var pending = Helper?.tutorialPopup?.PendingInventoryPotion;
        if (pending == null)
        {
            potionInstruction.RemoveFromHierarchy();
            return;
        }
        potionInstruction.text = pending == Item.UseAs.HPPotion
            ? L("ui.tutorial.guide.health", "Select a health potion and choose Equip. Use the health potion button in play.")
            : L("ui.tutorial.guide.mana", "Select a mana potion and choose Equip. Use the mana potion button in play.");
        // Inserted at the top of content only when not already placed.
        if (potionInstruction.parent == null) content.Insert(0, potionInstruction);
    }

    private static IEnumerable<StyleSheet> EnumerateSheets(VisualElement tree)
    {
        // The template's sheets, in order; Attach copies them onto the window.
        for (int i = 0; i < tree.styleSheets.count; ++i) yield return tree.styleSheets[i];
    }

    // The window's style sheets, loaded once.
    public static IReadOnlyList<StyleSheet> WindowSheets()
    {
        // The cache counts only while its first entry is non-null. A missing asset leaves it
        // empty, so later calls try loading again.
        if (windowSheets != null && windowSheets.Count > 0 && windowSheets[0] != null) return windowSheets;
        windowSheets = new List<StyleSheet>();
        var asset = Resources.Load<VisualTreeAsset>(AssetName);
        if (asset != null) windowSheets.AddRange(asset.stylesheets);
        return windowSheets;
    }

    public void OpenAppearance()
    {
        // Uses the live instance when there is one, else searches the scene, inactive objects
        // included. The bag closes before the appearance panel is shown and restored.
        var target = SkinBookPanelController.Instance
            ?? UnityEngine.Object.FindFirstObjectByType<SkinBookPanelController>(FindObjectsInactive.Include);
        if (target == null) return;
        Close();
        if (!target.IsShown) target.Toggle();
        target.RestorePanel();
    }

    private void OpenPlayerStats()
    {
        // The order is raised only once; while statsSettings is set, opening again changes
        // nothing.
        PlayerStatsPanelController.OpenCharacterPage(0);
        if (!PlayerStatsPanelController.IsOpen || statsSettings != null) return;
        var items = ItemsUiHost.FindDocument(window);
        statsDocument = PlayerStatsPanelController.Instance.GetComponent<UIDocument>();
        if (items == null || statsDocument == null || statsDocument.panelSettings == null) return;
        statsSettings = statsDocument.panelSettings;
        statsPanelOrder = statsSettings.sortingOrder;
        statsDocumentOrder = statsDocument.sortingOrder;
        // Panels on separate settings raise the settings' order, while a shared settings object
        // raises the document order. Max keeps an already higher order: an items order of 5 and a
        // stats order of 3 gives 6.
        if (statsSettings != items.panelSettings)
            statsSettings.sortingOrder = Mathf.Max(statsPanelOrder,
                items.panelSettings.sortingOrder + 1f);
        else statsDocument.sortingOrder = Mathf.Max(statsDocumentOrder, items.sortingOrder + 1f);
        statsOrderPoll = window.schedule.Execute(() =>
        {
            if (!PlayerStatsPanelController.IsOpen) RestoreStatsOrder();
        }).Every(16);
    }

    private void RestoreStatsOrder()
    {
        // With nothing raised this only clears the fields, so Hide and CloseFully can call it
        // unconditionally.
        statsOrderPoll?.Pause(); statsOrderPoll = null;
        if (statsSettings != null) statsSettings.sortingOrder = statsPanelOrder;
        if (statsDocument != null) statsDocument.sortingOrder = statsDocumentOrder;
        statsSettings = null; statsDocument = null;
    }

    private void PollHeader()
    {
        // Checks the viewport, then the season, then the pinned view, then the header.
        if (window == null) return;
        // Any viewport change places the window again.
        if (window.panel != null && placedViewport != (Screen.width, Screen.height, Screen.safeArea,
            window.panel.visualTree.layout.size)) ApplySafeArea();
        // A season change repaints the tempered badges.
        int season = Inventory.ResolveCurrentSeasonForBindCheck();
        // A new season updates the badges and both views without a full repaint.
        if (season != shownSeason)
        {
            shownSeason = season;
            InventoryGridView.UpdateTemperedBadges(window, season);
            backpack.RefreshPresentation();
            equipment.RefreshPresentation();
        }
        var header = ReadHeader();
        pinned.SetReadingScale(phone);
        pinned.Refresh(SelectedItemData);
        // The pinned view refreshes on every poll, even when the header is unchanged.
        if (header.Equals(shownHeader)) return;
        // A capacity change repaints the whole bag.
        if (header.slots != shownHeader.slots)
        {
            // Refresh queues a full UpdateLists, which also rewrites the header, so nothing else
            // runs here.
            Refresh();
            return;
        }
        shownHeader = header;
        if (expandPopup.IsOpen) expandPopup.Update(ReadPurchaseValues());
        window.Q<Label>("Items/Gold").text = GoldPresentation.Format(header.gold, header.recoveringGold);
        window.Q<Label>("Items/Gems").text = header.gems.ToString("N0");
        // Otherwise only the labels, the count and an open expansion popup change.
        backpack.SetCount(header.count, header.slots);
    }

    // Repaints the shown description when its remote sale rate changes, and
    // refreshes the card's actions.
    private void PollActions()
    {
        // Skipped for external previews. A gear description with a sell value repaints when the
        // live remote sale percent differs from the one it was built with.
        if (window == null) return;
        if (!externalPreview && shownDescription.HasValue)
        {
            var preview = SelectedItemData?.Instance;
            bool refresh = !string.IsNullOrEmpty(SelectedItemData?.SellValue)
                && (Helper?.RemoteNpcSalePercentFor(preview) ?? 0)
                    != SelectedItemData.RemoteSalePercent;
            if (refresh)
            {
                var shown = shownDescription.Value;
                ShowDescription(shown.Item1, shown.Item2, shown.Item3, false);
            }
        }
        // The card's actions and the open Details content are refreshed on every poll.
        quick.RefreshActions();
        if (InfoOpen) InventoryFullDescriptionView.Apply(descriptionHost, SelectedItemData);
        // An open gold offer forces Details open.
        if (description.GoldOfferOpen && !InfoOpen) OpenInfo();
    }

    /// <summary>
    /// True only while a hidden window is still on a panel.
    /// </summary>
    public static bool IsBuilt
    { get { return shelved != null && shelved.window != null && shelved.window.panel != null; } }

    /// <summary>
    /// Raised by Attach, Reshow, Hide and CloseFully.
    /// </summary>
    internal static event Action VisibilityChanged;
    /// <summary>
    /// Raised when the backpack view or its tile layout changes.
    /// </summary>
    internal static event Action GuideLayoutChanged;

    private static void RaiseGuideLayoutChanged()
    {
        GuideLayoutChanged?.Invoke();
    }

    /// <summary>
    /// -1 when the window is not shown or no gear is selected.
    /// </summary>
    internal static int SelectedGearUid { get { return IsShownForGuide && current.selectedUniqueID.HasValue ? current.selectedUniqueID.Value : -1; } }

    /// <summary>
    /// A parent with zero opacity counts as not shown; a window without a parent still counts.
    /// </summary>
    internal static bool IsShownForGuide
    {
        get
        {
            return current != null && !current.hidden && !current.closed && current.window != null
                && current.window.resolvedStyle.display != DisplayStyle.None
                && (current.window.parent == null || current.window.parent.resolvedStyle.opacity > 0f);
        }
    }

    internal static float BagScrollY { get { return IsShownForGuide && current.backpack != null ? current.backpack.ScrollY : 0f; } }

    // The card's equip button when the card shows the item, else its fully visible bag tile.
    internal static bool TryGetOpenEquipGuideTarget(int itemUniqueID,
        out VisualElement target, out VisualElement bagWindow, out PanelSettings settings)
    {
        // All outputs are null on failure. The equip button wins only when the selected uid
        // matches and the card's primary button is tagged equip.
        target = null;
        bagWindow = null;
        settings = null;
        if (!IsShownForGuide) return false;
        var host = ItemsUiHost.InventoryDocument;
        if (host == null || host.panelSettings == null) return false;
        VisualElement shown = null;
        if (current.selectedUniqueID == itemUniqueID)
        {
            var primary = current.card?.Q<Button>("Items/Quick/Primary");
            if (primary != null && primary.userData as string == "equip") shown = primary;
        }
        if (shown == null) shown = current.backpack?.WhollyVisibleTileOf(itemUniqueID);
        if (shown == null || shown.panel == null) return false;
        target = shown;
        bagWindow = current.window;
        settings = host.panelSettings;
        return true;
    }

    public VisualElement Window { get { return window; } }
    public bool Phone { get { return phone; } }
    public InventoryBackpackView Backpack { get { return backpack; } }
    internal ItemQuickView Quick { get { return quick; } }
    internal InventoryPinnedView Pinned { get { return pinned; } }
    public string SelectedCategory { get { return InventoryBackpackView.Category; } }
    /// <summary>
    /// The number of UpdateLists passes.
    /// </summary>
    internal int UpdatePasses { get; private set; }
    /// <summary>
    /// Private, so instances come only from Attach.
    /// </summary>
    private ItemsWindowController(bool ownsHost) { this.ownsHost = ownsHost; }

    /// <summary>
    /// Records the opening through the helper when a local player exists.
    /// </summary>
    public static ItemsWindowController Open()
    {
        return OpenInternal(true);
    }

    /// <summary>
    /// Mounts the same way but skips that record, only setting the open flag.
    /// </summary>
    public static ItemsWindowController OpenFromLegacy()
    {
        return OpenInternal(false);
    }

    /// <summary>
    /// A window attached to a host it does not own stays open.
    /// </summary>
    public static void CloseOwned()
    { if (current != null && current.ownsHost) current.Close(); }

    /// <summary>
    /// Three paths: bring back a shelved window, refresh an already open one, or build a new one.
    /// Attach returns the current window when it already sits under the mounted root.
    /// </summary>
    private static ItemsWindowController OpenInternal(bool recordOpen)
    {
        // Reuse the hidden window when there is one.
        bool reshown = false;
        if (current == null && shelved != null && shelved.window != null && shelved.window.panel != null)
        {
            var panel = shelved;
            shelved = null;
            panel.Reshow();
            reshown = true;
        }
        // Opening again while already open only refreshes the lists.
        bool rebindOnly = current != null && current.window != null && !reshown;
        ItemDescriptionBridge.Hide();
        var helper = Helper;
        var panelController = Attach(ItemsUiHost.Mount("Items"), true);
        if (panelController == null) return null;
        // Registers with EventSystemManager once per show; Hide and CloseFully undo it.
        if (!panelController.inputRegistered)
        {
            EventSystemManager.Instance.RegisterUIWindow();
            panelController.inputRegistered = true;
        }
        if (rebindOnly) panelController.UpdateLists();
        else
        {
            UnityEngine.Debug.Log("[INFO][ItemsWindowController][Open] bag_opened");
            // A reshow repaints fully only when the lists changed while hidden; otherwise the
            // header poll and the slot size catch up.
            if (reshown && panelController.changedWhileHidden) panelController.UpdateLists();
            else if (reshown)
            {
                panelController.PollHeader();
                panelController.backpack.ApplySlotSize();
            }
            // When recording is asked for but there is no local player, only the open flag is set.
            if (recordOpen && helper != null && helper.LocalPlayerObject != null) helper._s_bag();
            else if (helper != null) helper.is_inventory_open = true;
        }
        return panelController;
    }

    // Shows the hidden window again and rewires its listeners.
    private void Reshow()
    {
        // Swaps the hidden-time listeners back for the live ones, resumes the polls and becomes
        // current. A missed stats change is applied, then the selection resets to the first tile.
        hidden = false;
        Inventory.ListsChanged -= MarkChangedWhileHidden;
        PlayerStatsCache.Instance.Changed -= MarkStatsChangedWhileHidden;
        KeptWindow.Show(window.parent);
        ApplySafeArea();
        Inventory.ListsChanged += Refresh;
        PlayerStatsCache.Instance.Changed += OnComparisonStatsChanged;
        CharacterPins.Changed += RefreshPinned;
        headerPoll?.Resume();
        confirmPoll?.Resume();
        actionPoll?.Resume();
        current = this;
        RefreshPotionInstruction();
        if (statsChangedWhileHidden) OnComparisonStatsChanged(PlayerStatsCacheSection.Header);
        ClearAllSelection();
        SelectFirstForPanel();
        VisibilityChanged?.Invoke();
    }

    // Close as hide: the window and its bindings stay for the next open, and
    // changes while hidden are only noted.
    private void Hide()
    {
        // Runs once per show; a closed window is not hidden again.
        if (hidden || closed) return;
        hidden = true;
        // Pending trash marks are flushed before the window goes away.
        TrashPlayer?.FlushTrashMarks();
        quick?.StopStepRepeat();
        RestoreStatsOrder();
        if (inputRegistered) { inputRegistered = false; EventSystemManager.Instance.UnregisterUIWindow(); }
        // The selection fields and highlights clear, and the live listeners are swapped for ones
        // that only note changes.
        ClearSelection();
        Inventory.ListsChanged -= Refresh;
        PlayerStatsCache.Instance.Changed -= OnComparisonStatsChanged;
        CharacterPins.Changed -= RefreshPinned;
        changedWhileHidden = false;
        Inventory.ListsChanged += MarkChangedWhileHidden;
        statsChangedWhileHidden = false;
        PlayerStatsCache.Instance.Changed += MarkStatsChangedWhileHidden;
        pendingRefresh?.Pause();
        pendingRefresh = null;
        // The polls are paused, not dropped, so Reshow can resume them.
        headerPoll?.Pause();
        confirmPoll?.Pause();
        actionPoll?.Pause();
        CancelUnlockAll();
        SetConfirmOpen(false);
        HideDescription();
        KeptWindow.Hide(window?.parent);
        if (current == this) current = null;
        // Kept for OpenInternal's next open.
        shelved = this;
        VisibilityChanged?.Invoke();

        var helper = Helper;
        if (helper == null) return;

        // An open trade is cancelled and the action reset to inventory, so BagLocation reads
        // inventory next time.
        if (helper.Inventory != null) helper.Inventory.PlayerInventory?.CancelTrade();
        if (helper.Inventory != null)
            helper.Inventory.changeInventoryAction(Inventory.itemLocation.inventory);
        helper.is_inventory_open = false;
        helper.are_hotkeys_locked = false;
    }

    public static void Toggle()
    {
        // Only an owned window is toggled closed. Otherwise Open runs, which closes a window
        // attached elsewhere and mounts the owned one.
        if (current != null && current.window != null && current.ownsHost) current.Close();
        else Open();
    }

    // Mounts the window under a host that does not own it.
    public static ItemsWindowController Attach(VisualElement root)
    {
        // Windows mounted this way do not own their host, so Close tears them down fully.
        return Attach(root, false);
    }

    private static ItemsWindowController Attach(VisualElement root, bool ownsHost)
    {
        // The same root keeps the current window; any other root closes it first, which hides an
        // owned one.
        if (current != null && current.window != null && current.window.parent == root)
            return current;

        current?.Close();
        if (root == null) return null;
        var asset = Resources.Load<VisualTreeAsset>(AssetName);
        if (asset == null)
        {
            UnityEngine.Debug.LogError("[ERROR][ItemsWindowController][Attach] ItemsWindow.uxml not found.");
            return null;
        }
        var controller = new ItemsWindowController(ownsHost);
        var instance = asset.Instantiate();
        controller.window = instance.Q<VisualElement>(WindowName);
        // Only the inner window joins the root, not the template container, so the template's
        // sheets are copied onto it.
        foreach (var sheet in EnumerateSheets(instance))
            controller.window.styleSheets.Add(sheet);

        controller.ApplyLayout();
        root.Add(controller.window);
        controller.Build(root);
        MenuTextStyles.Attach(controller.window);
        MenuTextStyles.SetFontSize(controller.window.Q<Label>("Items/Title"), 28f);
        // A phone screen or a host marked for phone reading selects the phone layout.
        controller.SetPhone(UiScale.Phone || HasPhoneAncestor(root));
        controller.Localize();
        controller.Wire();
        controller.SelectCategoryFromSession();
        // The window becomes current before its first repaint.
        current = controller;
        controller.UpdateLists();
        VisibilityChanged?.Invoke();
        return controller;
    }

    // A host marked for phone reading makes the window a phone layout.
    private static bool HasPhoneAncestor(VisualElement root)
    {
        // Checks the root itself first, then each ancestor.
        for (var node = root; node != null; node = node.parent)
            if (node.ClassListContains("items-phone-readable")) return true;
        return false;
    }

    private void Build(VisualElement root)
    {
        // Creates the details popup, the menu, the pinned view, the backpack, the quick card and
        // the expansion popup; the quick card's context needs the backpack already built.
        content = window.Q<VisualElement>("Items/Content");
        potionInstruction = new Label { name = "Items/PotionInstruction", pickingMode = PickingMode.Ignore };
        potionInstruction.AddToClassList("inv-label");
        potionInstruction.AddToClassList("inv-effect");
        doll = window.Q<VisualElement>("Items/Equipped/Doll");
        card = window.Q<VisualElement>("Items/Card");
        info = ItemDetailsPanel.Build();
        window.Insert(window.IndexOf(window.Q<VisualElement>("Items/SkillPicker")), info);
        descriptionHost = info.Q<VisualElement>("Items/DescriptionColumn");
        menu = new InventoryMenuPopup(window);
        pinned = new InventoryPinnedView(window);
        // Tapping a tile selects it, holding one flips its trash mark, and the toolbar opens the
        // trash, expansion and settings menus.
        backpack = new InventoryBackpackView(FetchItem, IsLocked, menu, FilterAccountIdentity)
        {
            ItemTapped = TapBag,
            ItemHeld = ToggleTrash,
            TrashRequested = OpenTrashMenu,
            IsTrash = uid => TrashPlayer?.IsTrash(uid) == true,
            MaterialTapped = TapMaterial,
            ExpandRequested = OpenExpandPopup,
            UnlockAllRequested = OpenUnlockAll,
            SettingsChoices = SettingsChoices,
            SelectionHidden = ClearAllSelection,
            TileLayoutChanged = RaiseGuideLayoutChanged,
        };
        backpack.ViewChanged += RaiseGuideLayoutChanged;
        // Started without waiting; its result lands later, if ever.
        ResolveFilterAccount();
        content.Add(backpack.Root);
        quick = new ItemQuickView(card, info.Q<VisualElement>("Items/Info/Rail"), QuickContext());
        expandPopup = new ExpandSlotsPopup(window, ReadPurchaseValues, ExpandSlotGold, ExpandSlot)
        {
            TailoringOn = () => Helper?.PlayerGeneral?.FeatureOn("tailoring_v1") == true,
        };
        InventoryGridView.SetUi2Sprite(window.Q("Items/Icon/ChipCoin"), "icon_merchant_coin");
        // When the resources database has this icon it is set on the gem chip; otherwise the chip
        // is left as it is.
        var gem = list_of_resourcesDB.instance != null ? list_of_resourcesDB.instance.getItemIcon(7701) : null;
        if (gem != null) window.Q("Items/Icon/ChipGem").style.backgroundImage = new StyleBackground(gem);
    }

    private void OpenExpandPopup() { expandPopup.Open(ReadPurchaseValues()); }

    // The bag's settings menu.
    private List<InventoryMenuPopup.Choice> SettingsChoices()
    {
        // Unlock all opens a confirmation, while Lock all acts at once.
        return new List<InventoryMenuPopup.Choice>
        {
            new InventoryMenuPopup.Choice("lockall", ArmoryLocalizationHelper.LocalizeWithFallback("ui.items.lock_all", "Lock All"), false, LockAll),
            new InventoryMenuPopup.Choice("unlockall", ArmoryLocalizationHelper.LocalizeWithFallback("ui.items.unlock_all", "Unlock all"), false, OpenUnlockAll),
            new InventoryMenuPopup.Choice("appearance", ArmoryLocalizationHelper.LocalizeWithFallback("ui.items.appearance", "Appearance"), false, OpenAppearance),
        };
    }

    private string FilterAccountIdentity()
    {
        // The account identity under which bag filters are stored, resolved from the helper and
        // the sign-in state.
        return ClientPreferences.ResolveFilterAccount(Helper, filterFirebaseReady, filterAccountPlayer);
    }

    private async void ResolveFilterAccount()
    {
        var helper = Helper;
        // Only a Firebase login with a local player is looked up.
        if (helper == null || helper.LocalPlayerObject == null || helper.login_method_used != ObjectHelper.login_type.firebase) return;
        filterAccountPlayer = helper.LocalPlayerObject;
        try
        {
            var user = await FirebaseAuthService.ResumeSessionAsync();
            // The result is dropped when the window has closed, the helper has changed or the
            // player is different.
            if (closed || helper != Helper || helper.LocalPlayerObject != filterAccountPlayer || user == null) return;
            filterFirebaseReady = true;
            // A resolved account repaints the comparison so filters stored under it apply.
            backpack.RefreshUpgradeComparison();
        }
        catch (Exception)
        {
            // A failed lookup is logged; the filters keep the identity resolved without Firebase.
            UnityEngine.Debug.LogWarning("[WARNING][ItemsWindowController] Account identity unavailable for bag filter settings.");
        }
    }

    private void Wire()
    {
        // Subscriptions made here match the unsubscriptions in Hide and CloseFully; the host's
        // close is bound only when this window owns it.
        var close = window.Q<Button>("Items/Close");
        InventoryPresentation.BindFlowClose(close, window.Q<VisualElement>("Items/Header"), 52f);
        close.clicked += Close;
        WireBagFocus();
        WireLayoutSizing(close);
        var infoClose = info.Q<Button>("Items/Info/Close");
        InventoryPresentation.BindFlowClose(infoClose, infoClose.parent, 52f);
        infoClose.clicked += CloseInfo;
        // A press on the backdrop itself closes Details.
        info.RegisterCallback<PointerDownEvent>(evt =>
        {
            if (evt.target == info) CloseInfo();
        });
        window.Q<Button>("Items/Armory").clicked += OpenPlayerStats;
        window.RegisterCallback<GeometryChangedEvent>(_ => ApplySafeArea());
        Inventory.ListsChanged += Refresh;
        PlayerStatsCache.Instance.Changed += OnComparisonStatsChanged;
        CharacterPins.Changed += RefreshPinned;
        if (ownsHost) ItemsUiHost.BindClose(CloseFully);
        headerPoll = window.schedule.Execute(PollHeader).Every(HeaderPollMs);
        confirmPoll = window.schedule.Execute(() =>
        {
            // A handled Escape ends the tick, since the window may just have closed.
            if (BackPressed()) return;
            ReviewKeys();
            SyncLegacyConfirm();
            RefreshEquipReason();
        }).Every(0);
        actionPoll = window.schedule.Execute(PollActions).Every(ActionPollMs);
    }

    private void SelectCategoryFromSession()
    {
        // Applies the category kept for the session.
        backpack.SetCategory(InventoryBackpackView.Category);
    }

    public void SelectCategory(string id)
    {
        backpack.SetCategory(id);
    }

    public void SetPhone(bool value)
    {
        // Switches the backpack, the classes and the pinned reading scale, then re-renders an open
        // card.
        phone = value;
        backpack.Phone = value;
        window.EnableInClassList(PhoneClass, value);
        window.EnableInClassList(PcClass, !value);
        pinned.SetReadingScale(value);
        if (SelectedItemData != null) ShowSelectedData();
    }

    // Coalesces list changes into one repaint on the next scheduler tick.
    private void Refresh()
    {
        // Calls made before the queued tick runs are merged: five list events give one
        // UpdateLists.
        if (window == null || pendingRefresh != null) return;
        pendingRefresh = window.schedule.Execute(() =>
        {
            pendingRefresh = null;
            UpdateLists();
        });
    }

    private void RefreshPinned()
    {
        // Null-conditional, so a pin change before the views exist does nothing.
        pinned?.Refresh(SelectedItemData);
        backpack?.RefreshUpgradeComparison();
    }

    // Repaints only when the class, level or rebirths behind the comparison moved.
    private void OnComparisonStatsChanged(PlayerStatsCacheSection section)
    {
        // Only the Header section counts, and only a change of the stats object, class, level or
        // rebirths queues a repaint.
        if (section != PlayerStatsCacheSection.Header) return;
        var stats = Helper?.Inventory?.PlayerStats;
        if (stats == null) return;
        if (comparisonStats == stats && comparisonClass == stats.PlayerSelectedClass_now
            && comparisonLevel == stats.PlayerLevel && comparisonRebirths == stats.Total_rebirths) return;
        RememberComparisonStats();
        Refresh();
    }

    private void RememberComparisonStats()
    {
        // UpdateLists calls this so later stats events compare against what was painted.
        comparisonStats = Helper?.Inventory?.PlayerStats;
        comparisonClass = comparisonStats?.PlayerSelectedClass_now;
        comparisonLevel = comparisonStats?.PlayerLevel;
        comparisonRebirths = comparisonStats?.Total_rebirths;
    }

    public static bool IsOpen
    {
        // True only for a window that owns its host.
        get { return current != null && current.window != null && current.ownsHost; }
    }

    private static (long gold, int gems, int slots, int goldSlots) ReadPurchaseValues()
    {
        // The expansion popup's view of the header, without the count and recovering gold.
        var header = ReadHeader(); return (header.gold, header.gems, header.slots, header.goldSlots);
    }

    // Slot expansion for gems or gold; the gold one is off while tailoring is on.
    private static void ExpandSlot() { ConfirmExpandSlot(true); }
    private static void ExpandSlotGold() { ConfirmExpandSlot(false); }

    private static void ConfirmExpandSlot(bool gems)
    {
        // The gold route is refused while tailoring is on, both before asking and again on
        // confirm.
        var helper = Helper;
        if (helper == null || helper.LocalPlayerObject == null) return;
        if (!gems && helper.PlayerGeneral?.FeatureOn("tailoring_v1") == true) return;
        var account = helper.LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        var inventory = helper.LocalPlayerObject.GetComponent<PlayerInventory>();
        // 200 gems or 15500 gold.
        int price = gems ? 200 : 15500;
        SharedPopupController.Show(helper, () => new SharedPopupController.Content
        {
            ConfirmFirst = true,
            Title = LocalizationManager.Localize("ui.popup.expand.inventory"),
            Message = LocalizationManager.Localize("ui.popup.expand.inventory.body"),
            Price = price.ToString("N0"), Currency = gems ? "gem" : "gold",
            Confirm = LocalizationManager.Localize("ui.confirm"),
            Cancel = LocalizationManager.Localize("ui.autogen.Cancel"),
        }, () =>
        {
            // The account and inventory captured when asking are used, but a changed helper
            // cancels.
            if (helper != Helper || helper.LocalPlayerObject == null) return;
            if (!gems && helper.PlayerGeneral?.FeatureOn("tailoring_v1") == true) return;
            if (gems ? account == null : inventory == null) return;
            // Gems go through a purchase request that may be refused with a notice; gold sends the
            // expand command. Either success shows the expanding notice.
            if (gems ? account.PlayerIAPcurrency >= price : inventory.Gold >= price)
            {
                if (gems)
                {
                    if (!account.RequestGemPurchase("inv_slot"))
                    {
                        helper.NotificationHandler.UpdateLocalizedInfo(
                            () => account.GemPurchaseBlockedNotice());
                        return;
                    }
                }
                else inventory.CmdExpand_gold(true);
                helper.NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.expanding-inventory"));
                return;
            }
            // Short on gems opens the gem shop; both currencies then get a warning.
            if (gems) helper.OpenGemShop();
            helper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize(
                gems ? "ui.iap.not.enoughgems" : "ui.not-enough.gold"));
        });
    }

    // Locks every bag item.
    private void LockAll()
    {
        var helper = Helper;
        if (helper == null || helper.Inventory == null) return;
        // Lists are announced as changed and repainted at once, then the count is reported.
        int locked = helper.Inventory.LockAllInventoryItems();
        Inventory.NotifyListsChanged();
        UpdateLists();
        helper.NotificationHandler?.UpdateLocalizedInfo(() => locked > 0
            ? string.Format(ArmoryLocalizationHelper.LocalizeWithFallback("ui.items.lock_all.done", "Locked {0} items."), locked)
            : ArmoryLocalizationHelper.LocalizeWithFallback("ui.items.lock_all.none", "All bag items are already locked."));
    }

    // Bag items that are locked.
    private List<InventoryItem> LockedBagItems()
    {
        // Locked bag items, skipping null entries.
        return ReadInventory().Where(item => item != null && IsLocked(item.itemUniqueID)).ToList();
    }

    private void OpenUnlockAll()
    {
        // Refused while any shared dialog is shown; with nothing locked it only tells the player.
        var helper = Helper;
        int count = LockedBagItems().Count;
        if (helper == null || helper.GetComponent<SharedPopupController>()?.IsShown == true) return;
        if (count == 0)
        {
            helper.NotificationHandler?.UpdateLocalizedInfo(() => ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.items.unlock_all.none", "No locked items in the bag."));
            return;
        }
        // Remembered so a close can dismiss the dialog.
        unlockAllOwner = helper;
        // Show returns false when nothing was shown.
        if (!SharedPopupController.Show(helper, () => new SharedPopupController.Content
        {
            ConfirmFirst = true,
            Title = ArmoryLocalizationHelper.LocalizeWithFallback("ui.items.unlock_all", "Unlock all"),
            Message = UnlockAllMessage(count),
            Confirm = ArmoryLocalizationHelper.LocalizeWithFallback("ui.confirm", "Confirm"),
            Cancel = ArmoryLocalizationHelper.LocalizeWithFallback("ui.autogen.Cancel", "Cancel"),
        }, ConfirmUnlockAll, CancelUnlockAll))
        {
            unlockAllOwner = null;   // nothing shown: e.g. another dialog already open
        }
    }

    private static string UnlockAllMessage(int count)
    {
        return string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.items.unlock_all.confirm", "Unlock {0} backpack items?"), count);
    }

    private void ConfirmUnlockAll()
    {
        // CancelUnlockAll dismisses the dialog and clears the owner before any work, then a
        // changed helper stops it.
        var owner = unlockAllOwner;
        if (owner == null) return;
        CancelUnlockAll();
        if (owner != Helper || Helper.Inventory == null) return;
        // Each locked item runs its own lock action, which toggles it.
        foreach (var instance in LockedBagItems().ToList())
        {
            if (!IsLocked(instance.itemUniqueID)) continue;
            var definition = FetchItem(instance.itemID);
            if (definition == null) continue;
            var lockAction = Helper.Inventory.ReadItemActions(Inventory.itemLocation.inventory,
                instance, definition, null).Find(candidate => candidate.Id == "lock");
            // The action runs when it has no enabled test or the test passes.
            if (lockAction == null || lockAction.IsEnabled == null || lockAction.IsEnabled()) lockAction?.Invoke?.Invoke();
        }
        // The repaint runs before the remaining count is read for the notice.
        UpdateLists();
        int left = LockedBagItems().Count;
        owner.NotificationHandler?.UpdateLocalizedInfo(() => left == 0
            ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.items.unlock_all.done", "All bag items are unlocked.")
            : string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.items.unlock_all.partial", "{0} items stay locked."), left));
    }

    private void CancelUnlockAll()
    {
        var owner = unlockAllOwner;
        // Clearing before Dismiss means a nested call back into this method finds no owner and
        // returns.
        unlockAllOwner = null;
        if (owner == null) return;
        owner.GetComponent<SharedPopupController>()?.Dismiss();
    }

    private SharedPopupController sharedPopup;
    private ObjectHelper sharedPopupOwner;
    private SharedPopupController SharedPopup()
    {
        // The component is fetched again only when the helper changes.
        var helper = Helper;
        if (helper != sharedPopupOwner)
        {
            sharedPopupOwner = helper;
            sharedPopup = helper != null
                ? helper.GetComponent<SharedPopupController>() : null;
        }
        return sharedPopup != null ? sharedPopup : null;
    }

    // The window hides while the shared dialog is shown.
    private void SyncLegacyConfirm()
    {
        // Acts only when the shown state flips, hiding or showing the window to match.
        bool open = Helper != null && SharedPopup()?.IsShown == true;
        if (open == legacyConfirmOpen) return;
        legacyConfirmOpen = open;
        SetConfirmOpen(open);
    }
    private bool BackPressed()
    {
        // Only owned windows take Escape, not while a shared dialog is shown, and only when the
        // window layer claims it.
        if (!ownsHost || !MenuEscape.MayTakeBack || !Input.GetKeyDown(KeyCode.Escape)
            || SharedPopup()?.IsShown == true || !MenuEscape.TryTakeEscape(this, EscapeLayer.Window)) return false;
        // An open stats panel closes first, and the bag stays open.
        if (PlayerStatsPanelController.IsOpen) PlayerStatsPanelController.RequestClose();
        else Close();
        return true;
    }
    public void Close()
    {
        // An owned window is only hidden; any other is torn down.
        if (ownsHost) Hide();
        else CloseFully();
    }
    public void CloseFully()
    {
        // Runs once; closed is never reset, so a second call returns.
        if (closed) return;
        closed = true;
        if (shelved == this) shelved = null;
        // Both the hidden-time and live listeners are dropped, along with the three static events
        // from BuildDetailPanel.
        Inventory.ListsChanged -= MarkChangedWhileHidden;
        PlayerStatsCache.Instance.Changed -= MarkStatsChangedWhileHidden;
        ItemsUiFlags.DetailedSlotsChanged -= OnSlotViewChanged;
        ItemsUiFlags.SlotSizeChanged -= backpack.ApplySlotSize;
        InventorySort.Changed -= OnSortChanged;
        RestoreStatsOrder();
        if (inputRegistered)
        {
            inputRegistered = false;
            EventSystemManager.Instance.UnregisterUIWindow();
        }

        localization?.Dispose();
        ClearSelection();
        Inventory.ListsChanged -= Refresh;
        PlayerStatsCache.Instance.Changed -= OnComparisonStatsChanged;
        CharacterPins.Changed -= RefreshPinned;
        pendingRefresh?.Pause();
        pendingRefresh = null;
        // The polls are paused and dropped, unlike in Hide.
        headerPoll?.Pause(); headerPoll = null;
        confirmPoll?.Pause(); confirmPoll = null;
        actionPoll?.Pause(); actionPoll = null;
        CancelUnlockAll();
        SetConfirmOpen(false);
        HideDescription();
        description.Dispose();
        SkillSlotPicker.Find(window)?.Dispose();
        expandPopup?.Dispose();
        materials.Dispose();
        window?.RemoveFromHierarchy();
        // With window null, every poll, callback and static entry point that checks it returns.
        window = null;
        if (current == this) current = null;
        VisibilityChanged?.Invoke();
        if (!ownsHost) return;
        // Only an owned window unmounts the host and resets the trade and inventory flags.
        ItemsUiHost.Unmount("Items");
        var helper = Helper;
        if (helper == null) return;
        if (helper.Inventory != null) helper.Inventory.PlayerInventory?.CancelTrade();
        if (helper.Inventory != null)
            helper.Inventory.changeInventoryAction(Inventory.itemLocation.inventory);
        helper.is_inventory_open = false;
        helper.are_hotkeys_locked = false;
    }
}
