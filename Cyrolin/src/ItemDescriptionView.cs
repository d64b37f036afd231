/*
 * Renders one item's name, rarity, description, stats, icon and action buttons into a UXML panel
 * loaded from Resources. Every Show variant goes through ShowInfo, which builds the tree on first
 * use, reparents it and calls RefreshInfo; ClearActions then drops the previous binding before
 * RenderActions creates new buttons from ItemAction callbacks. Invoke checks each action's
 * enablement and a pending-id set keyed by the shown unique id, and list-change events clear that
 * set. RefreshBound re-reads the bound instance on a 250 ms poll and re-shows it when it was
 * swapped, upgraded or re-locked. Scheduled layout passes (scroll restore and reset, wrapped-label
 * heights, name sizing) compare a captured generation counter and stop themselves once a newer
 * show or hide has happened. A static field keeps the last constructed view so the legacy
 * gold-trade hook can reach it.
 */
using Assets.SimpleLocalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

/// UXML overlay that replaces the legacy description panel text while retaining
/// its existing inventory callbacks and state.
public sealed class ItemDescriptionView : System.IDisposable
{
    /// <summary>
    /// Any ancestor of the panel that carries this class hides the action row; see HidesActions.
    /// </summary>
    public const string FullInfoHostClass = "items-full-info";
    private const string InventoryWindowName = "Items/Window"; // Inventory window root
    public const string PanelName = "Items/Description";
    public const string ActionsName = "Items/Description/Actions";
    public const string ActionPrefix = "Items/Description/Action/";
    private const string AssetName = "ItemDescriptionPanel";
    /// <summary>
    /// Period of the RefreshBound poll started by the location-bound Show overload, in milliseconds
    /// as schedule.Every expects.
    /// </summary>
    private const long RefreshMs = 250L;
    private const int GoldItemId = 7700; // DB item id of the trade-gold pseudo-item.
    /// <summary>
    /// Delay after which a pending "use" action is released, unless a list change has already
    /// cleared it.
    /// </summary>
    private const long UseRetryMs = 1000L;
    /// <summary>
    /// Named panel element inside the instantiated template; null until Build succeeds.
    /// </summary>
    public VisualElement Panel { get; private set; }
    internal Item ShownItem => shownDefinition;
    internal InventoryItem ShownInstance => shownInstance;
    /// <summary>
    /// True while either the gold offer or the skill slot picker holds input for this panel.
    /// </summary>
    internal bool ActionInputOpen => goldOffer || picker != null;
    /// <summary>Reports action availability without depending on XML-bound UXML templates.</summary>
    public List<ItemActionState> ReadActions()
    {
        // Reuses the retained list and rebuilds only the entries whose id, raw label or enabled
        // state changed, so repeated polls avoid re-formatting labels. The returned list is the
        // live cache itself.
        for (var i = 0; i < buttons.Count; i++)
        {
            var entry = buttons[i];
            var button = entry.Button;
            var action = entry.Action;
            var rawLabel = action.CurrentLabel;
            // When the cache is shorter than the button list, the button at this index is new and
            // is appended to both parallel lists.
            if (i == retainedActionStates.Count)
            {
                retainedActionLabels.Add(rawLabel);
                retainedActionStates.Add(new ItemActionState(action.Id, StripTags(FormatText(rawLabel)), button.enabledSelf));
                continue;
            }
            var state = retainedActionStates[i];
            // Compares raw labels so formatting and tag stripping run only when the source text
            // changes. If only the enabled flag flips, the stored stripped label is reused.
            var labelChanged = rawLabel != retainedActionLabels[i];
            if (action.Id != state.Id || labelChanged || button.enabledSelf != state.Enabled)
            {
                var label = labelChanged ? StripTags(FormatText(rawLabel)) : state.Label;
                retainedActionLabels[i] = rawLabel;
                retainedActionStates[i] = new ItemActionState(action.Id, label, button.enabledSelf);
            }
        }
        // Trims both parallel lists when fewer buttons exist than before. For example, 5 cached
        // entries and 3 buttons removes indices 3 and 4, which keeps the lists index-aligned with
        // buttons.
        if (retainedActionStates.Count > buttons.Count)
        {
            retainedActionLabels.RemoveRange(buttons.Count, retainedActionLabels.Count - buttons.Count);
            retainedActionStates.RemoveRange(buttons.Count, retainedActionStates.Count - buttons.Count);
        }
        return retainedActionStates;
    }
    // Invokes an action by id when its button is enabled.
    public bool InvokeAction(string id) { return InvokeAction(id, out _); }
    /// <summary>
    /// Acts on the first button whose action has this id and whose button is enabled. It returns
    /// false if none matches, if the action's own check now fails (buttons are resynced first), if
    /// the action is already pending for the shown item, or if it has no callback.
    /// </summary>
    internal bool InvokeAction(string id, out bool openedConfirmation)
    {
        openedConfirmation = false;
        foreach (var entry in buttons)
        {
            var button = entry.Button;
            var action = entry.Action;
            if (action.Id != id || !button.enabledSelf) { continue; }
            if (action.IsEnabled != null && !action.IsEnabled()) { SyncEnabled(); return false; }
            if (IsPending(shownUid, action.Id) || action.Invoke == null) { return false; }
            Invoke(action);
            // A confirmation is reported only when the action is flagged as opening one and the
            // shared popup on the inventory's helper object is showing right after the invoke.
            openedConfirmation = action.OpensConfirmation &&
                ResolveInventory()?.ObjectHelper?.GetComponent<SharedPopupController>()?.IsShown == true;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Reads set progress that another component stores as a (level, total, owned) tuple in the set
    /// row's userData. Returns null when the row is missing, hidden, holds another type or has
    /// empty owned text.
    /// </summary>
    internal (int level, int total, string owned)? SetProgress()
    {
        var row = container?.Q<VisualElement>("Items/Description/Set");
        if (row == null || row.style.display == DisplayStyle.None ||
            !(row.userData is System.ValueTuple<int, int, string> progress) || string.IsNullOrEmpty(progress.Item3)) { return null; }
        return progress;
    }
    private static bool HidesActions(VisualElement panel)
    {
        // Walks from the panel up through every ancestor; any one of them carrying the full-info
        // class hides the actions.
        for (var node = panel; node != null; node = node.parent)
        {
            if (node.ClassListContains(FullInfoHostClass)) { return true; }
        }
        return false;
    }
    internal bool GoldOfferOpen => goldOffer;
    /// <summary>True when the panel uses the pilot layout or sits inside the inventory window.</summary>
    private static bool GatesEquip(VisualElement panel)
    {
        // Decides whether RenderActions adds the level and rebirth gates to equip: yes in the
        // pilot layout, or when any ancestor is named as the inventory window root.
        if (InventoryPresentation.IsPilot(panel)) { return true; }
        for (var node = panel; node != null; node = node.parent)
        {
            if (node.name == InventoryWindowName) { return true; }
        }
        return false;
    }
    /// <summary>
    /// Incremented after every RefreshInfo and shared by all instances, so observers can detect
    /// that a re-render happened.
    /// </summary>
    internal static int RenderStamp { get; private set; }
    /// <summary>
    /// Cache returned by ReadActions; index-aligned with buttons and retainedActionLabels.
    /// </summary>
    private readonly List<ItemActionState> retainedActionStates = new();
    /// <summary>
    /// Raw, unformatted labels matching retainedActionStates by index, used to detect label changes
    /// cheaply.
    /// </summary>
    private readonly List<string> retainedActionLabels = new();
    private TemplateContainer container;
    private LocalizedVisualTree localization;
    /// <summary>
    /// Each divider is shown only while its paired section is visible and the panel is not the
    /// standalone inspector; see SyncDividers.
    /// </summary>
    private readonly List<(VisualElement Divider, VisualElement Section)> dividers = new();
    private Item shownDefinition;
    private InventoryItem shownInstance;
    private VisualElement icon;
    private Label nameLabel, qualityLabel, enchantLabel, descriptionLabel, descriptionPreview;
    private VisualElement actions;
    /// <summary>
    /// Rendered buttons paired with the action each one invokes, in render order; both ClearActions
    /// and RenderActions empty it.
    /// </summary>
    private readonly List<(Button Button, ItemAction Action)> buttons = new();
    /// <summary>
    /// Last inputs used to set each label's min-height. A label is measured again only when its
    /// text, width, font size, or vertical padding plus border changes.
    /// </summary>
    private readonly Dictionary<Label, (string Text, float Width, float FontSize, float VerticalChrome)> measuredWrappedLabels = new();
    private ItemDescriptionGoldView gold;
    private ItemDescriptionPreviewView preview;
    /// <summary>
    /// Periodic RefreshBound poll; ClearActions pauses it and drops the handle.
    /// </summary>
    private IVisualElementScheduledItem refresh;
    /// <summary>
    /// Per-frame wrapped-label pass. Build creates it paused, and it runs only while the container
    /// is attached, displayed and not inside a hidden kept window.
    /// </summary>
    private IVisualElementScheduledItem wrappedLayoutSchedule;
    private bool listeningKeptWindow;
    /// <summary>
    /// Diagnostic counters: passes run, passes skipped because an ancestor is hidden, and preview
    /// measurements actually performed.
    /// </summary>
    internal int wrappedLayoutSyncCount;
    internal int wrappedLayoutHiddenSkips;
    internal int previewSyncCount;
    private UQueryState<Label> wrappedLabels;
    private bool wrappedLabelsBuilt;
    /// <summary>The selection this panel is showing; null while hidden or in legacy mode.</summary>
    private Inventory boundInventory;
    /// <summary>
    /// The bound fields snapshot the item as last shown, so RefreshBound can detect a swap, upgrade
    /// or lock toggle by comparing them against the live list.
    /// </summary>
    private int boundUniqueId;
    private bool boundLocked;
    private Inventory.itemLocation boundLocation;
    private InventoryItem boundInstance;
    private Item boundItem;
    /// <summary>
    /// -1 means nothing is bound; ClearActions restores it.
    /// </summary>
    private int boundUpgrade = -1;
    private VisualElement boundParent;
    private GameObject boundSlot;
    /// <summary>
    /// The equip failure text is memoized against equipTooltipKey. SyncEnabled runs on every poll,
    /// and this way the text is recomputed only when the inputs in the key change.
    /// </summary>
    private bool equipTooltipResolved;
    private (Item, int, int, PlayerStats, int, int, PlayerStats.PlayerClass) equipTooltipKey;
    private string equipTooltipReason = string.Empty;
    /// <summary>
    /// Action ids invoked for the item in pendingUid. They stay disabled until a list change, a
    /// hide, a new show or the use timeout clears them.
    /// </summary>
    private readonly HashSet<string> pendingActionIds = new();
    private SkillSlotPicker picker;
    /// <summary>
    /// Last constructed view. The static gold-trading hook uses it, and Dispose clears it only if
    /// it still points at the disposing instance.
    /// </summary>
    private static ItemDescriptionView active;
    /// <summary>
    /// Unique id of the item the pending ids belong to; null when nothing is pending.
    /// </summary>
    private int? pendingUid;
    /// <summary>
    /// Bumped on each use press so that only the newest scheduled release can unlock the action.
    /// </summary>
    private int useLockToken;
    /// <summary>
    /// Bumped by ClearActions. Click handlers that captured an older value do nothing, so a button
    /// from an earlier render cannot fire its action.
    /// </summary>
    private int renderGeneration;
    private bool listening;
    /// <summary>
    /// Identity of the item last passed to ShowInfo. It tells a re-show of the same item, which
    /// keeps the scroll, from a new item, which resets it.
    /// </summary>
    private int shownUid;
    private int shownItemId;
    private bool hasShownItem;
    /// <summary>
    /// Bumped on each show and each hide; scheduled scroll passes stop when it no longer matches
    /// the value they captured.
    /// </summary>
    private int displayGeneration;
    /// <summary>
    /// Set when a different item is shown. Cleared when the reset completes, when the user scrolls
    /// away from zero, or on hide.
    /// </summary>
    private bool scrollResetPending;
    private IVisualElementScheduledItem scrollReset;
    private IVisualElementScheduledItem scrollRestore;
    /// <summary>
    /// Mode flags: gold offer open, crafted-preview note appended, read-only inspection, and
    /// whether a read-only inspection still compares against the live inventory.
    /// </summary>
    private bool goldOffer;
    private bool craftedPreview;
    private bool inspectionReadOnly;
    private bool previewComparison;
    /// <summary>
    /// Helper supplied by the read-only callers, used in place of the inventory's helper for
    /// descriptions, season and detail binding.
    /// </summary>
    private ObjectHelper inspectionHelper;
    /// <summary>
    /// Cache for SyncNameLayout; the -1 sentinels force a measurement on the first call.
    /// </summary>
    private string measuredName;
    private float measuredNameWidth = -1f;
    private float measuredNameFont = -1f;

    /// <summary>
    /// Constructing a view makes it the static active instance; nothing is built until the first
    /// show.
    /// </summary>
    public ItemDescriptionView() => active = this;

    /// <summary>
    /// Reparents the built container without re-rendering it. Ignored before Build or with a null
    /// parent; adding an element to a new parent removes it from its old one.
    /// </summary>
    internal void MoveTo(VisualElement parent)
    {
        if (container == null || parent == null) { return; }
        parent.Add(container);
        boundParent = parent;
    }

    public void ShowInspection(Item item, InventoryItem instance, VisualElement parent, ObjectHelper helper)
    {
        // The read-only flags must be set before ShowInfo, because ShowInfo and RefreshInfo read
        // them to choose the helper, hide lock state and skip event listening.
        inspectionReadOnly = true;
        // With previewComparison false, RefreshInfo passes no inventory to the stat blocks, so
        // nothing is compared against owned gear.
        previewComparison = false;
        inspectionHelper = helper;
        if (!ShowInfo(item, instance, parent)) { return; }
        // Running ClearActions after ShowInfo drops buttons and bindings left from the previous
        // item. Nothing new is rendered, so the panel shows no actions.
        ClearActions();
    }

    /// <summary>Shop bodies supply their own catalogue helper and cannot equip, transfer, or offer the item.</summary>
    public void ShowReadOnly(Item item, InventoryItem instance, VisualElement parent, ObjectHelper helper)
    {
        inspectionReadOnly = true;
        // Unlike ShowInspection, this keeps the live inventory available to the stat blocks for
        // comparison.
        previewComparison = true;
        inspectionHelper = helper;
        if (!ShowInfo(item, instance, parent)) { return; }
        ClearActions();
    }

    /// <summary>Populates the legacy panel without binding the selection to any action buttons.</summary>
    public void Show(Item item, InventoryItem instance, VisualElement parent)
    {
        if (!ShowInfo(item, instance, parent)) { return; }
        ClearActions();
    }

    /// <summary>Renders description data and binds it to the existing inventory action callbacks.</summary>
    public void Show(Item item, InventoryItem instance, VisualElement parent,
        Inventory.itemLocation location, GameObject slot = null)
    {
        // The order of steps matters: ShowInfo renders text, ClearActions wipes the previous
        // binding, and then the location decides which actions, previews and polling follow.
        if (!ShowInfo(item, instance, parent)) { return; }
        ClearActions();
        // A crafted preview is recognized only for the empty location, and its note is appended
        // after the normal description. RefreshLocalizedText appends it again after each
        // re-render.
        craftedPreview = location == Inventory.itemLocation.empty &&
            IsCraftedPreview(item, instance);
        if (craftedPreview)
        {
            AppendDescription(ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.crafting.item.preview", CraftedPreviewText));
        }

        var inventory = ResolveInventory();
        if (inventory == null) { return; }
        // ignore defers to the inventory's current mode, and an inventory item shown while trading
        // is treated as a trade offer. && binds tighter than ||, so the last two conditions form
        // one clause.
        if (location == Inventory.itemLocation.ignore ||
            location == Inventory.itemLocation.inventory &&
            inventory.actionToLoad == Inventory.itemLocation.trading)
        {
            location = inventory.actionToLoad;
        }
        // Linked items get previews only. They return before anything is bound, so no actions or
        // refresh poll exist for them.
        if (location == Inventory.itemLocation.itemLinking)
        {
            // Linked skins and skills still preview on the live character.
            if (IsSkin(item)) { preview.ShowLiveSkin(inventory, item); }
            if (IsSkill(item)) { preview.ShowLiveSkill(inventory, item, false, Invoke); }
            return;
        }
        // Unsupported locations, and slot-based locations shown without a slot, keep the rendered
        // info but get no actions.
        if (!IsSupported(location)) { return; }
        if (slot == null && NeedsSlot(location)) { return; }

        // Snapshot used by RefreshBound and the equip gate; boundLocked is compared later to
        // detect a lock toggle.
        boundInventory = inventory;
        boundLocation = location;
        boundUniqueId = instance.itemUniqueID;
        boundInstance = instance;
        boundUpgrade = instance.itemUpgrade;
        boundItem = item;
        boundLocked = inventory.locked_items_UID.Contains(instance.itemUniqueID);
        boundParent = parent;
        boundSlot = slot;

        // The base actions come from the inventory for this location; the extra entries below are
        // appended after them in order.
        var itemActions = inventory.ReadItemActions(location, instance, item, slot);
        if (location == Inventory.itemLocation.trading)
        {
            // Trading adds a gold entry that opens the gold offer in the same parent; ResolveLabel
            // lets its label re-localize.
            itemActions.Add(new ItemAction("gold", inventory.LocalizeInventoryText(
                "ui.trade.goldtotrade", "Gold to trade"), () => true, () => ShowGoldTrading(parent)) {
                ResolveLabel = () => inventory.LocalizeInventoryText("ui.trade.goldtotrade", "Gold to trade") });
        }
        // Boss jewelry in the equipped view gains a boost toggle, unless the feature reader
        // reports the orb feature hidden for the player's enabled features.
        if (location == Inventory.itemLocation.equipped && BossJewelry.Power(instance) != BossJewelPower.None)
        {
            if (!FeatureStateReader.OrbHidden(inventory.ObjectHelper.PlayerGeneral
                    ?.enabledFeatures, "orb_loop_v1"))
            {
                var general = inventory.ObjectHelper.PlayerGeneral;
                // The ring flag is captured once, so both the command and the label read the ring
                // boost or the neck boost. The label shows the off key while that boost is active
                // and the on key otherwise.
                var ring = item.useAs == Item.UseAs.Ring;
                // Enablement only checks that the player general exists; the command sends the
                // negation of the current boost state.
                itemActions.Add(new ItemAction("boss-boost", string.Empty, () => general != null,
                    () => general.PlayerInventory.CmdSetBossJewelBoost(instance.itemUniqueID,
                        !(ring ? general.BossRingBoost : general.BossNeckBoost))) {
                    ResolveLabel = () => inventory.LocalizeInventoryText(ring
                        ? (general.BossRingBoost ? "ui.orb.boost.off" : "ui.orb.boost.on")
                        : (general.BossNeckBoost ? "ui.orb.boost.off" : "ui.orb.boost.on"),
                        "Orb boost") });
            }
        }
        RenderActions(itemActions);
        // Gear skins preview on the live character.
        if (IsSkin(item)) { preview.ShowLiveSkin(inventory, item); }
        if (IsSkill(item)) { preview.ShowLiveSkill(inventory, item, false, Invoke); }
        // Empty previews and shop purchases are not polled, because they have no owned instance to
        // re-read.
        if (location == Inventory.itemLocation.empty ||
            location == Inventory.itemLocation.buyingFromNPC ||
            location == Inventory.itemLocation.buyback) { return; }

        // Polls RefreshBound every RefreshMs; ClearActions pauses the poll on the next show or
        // hide.
        refresh = container.schedule.Execute(RefreshBound).Every(RefreshMs);
    }

    /// <summary>Renders already-collected standard actions without falling back to legacy buttons.</summary>
    internal void Show(Item item, InventoryItem instance, VisualElement parent,
        IList<ItemAction> itemActions)
    {
        if (!ShowInfo(item, instance, parent)) { return; }
        ClearActions();
        RenderActions(itemActions);
    }

    internal void ShowSkin(Item item, InventoryItem instance, VisualElement parent,
        SkinLayer body, SkinLayer left, SkinLayer right)
    {
        if (!ShowInfo(item, instance, parent)) { return; }
        ClearActions();
        preview.ShowSkin(body, left, right, null);
    }

    internal void ShowSkill(Item item, InventoryItem instance, VisualElement parent,
        string description, string details, IList<(ItemAction, Sprite)> equipOrder)
    {
        if (!ShowInfo(item, instance, parent)) { return; }
        ClearActions();
        // When an equip order exists and a slot picker is found in the tree, the picker takes the
        // order and the preview gets none, so the slots are not offered twice.
        var pickerBound = equipOrder != null && equipOrder.Count > 0 &&
            SkillSlotPicker.Find(container) != null;
        preview.ShowSkill(description, details, pickerBound ? null : equipOrder, Invoke);
        if (pickerBound) { OpenPicker(item, equipOrder); }
    }

    /// <summary>Open gold-trade offer bound to the player's real gold (legacy negotiation rules).</summary>
    public void ShowGoldTrading(VisualElement parent)
    {
        // Needs the inventory, its helper, the item database and the player inventory; if any is
        // missing, the panel is left untouched.
        var inventory = ResolveInventory();
        var helper = inventory != null ? inventory.ObjectHelper : null;
        if (helper == null || helper.ItemDatabase == null || inventory.PlayerInventory == null) { return; }
        // The gold pseudo-item's definition supplies the name, icon and description; if it is
        // missing from the database, no gold offer opens.
        var goldDefinition = helper.ItemDatabase.FetchItemByID(GoldItemId);
        if (goldDefinition == null) { return; }
        // Marks the inventory's offer open before showing. The section-open callback below reads
        // the same flag, so whatever clears it closes the section.
        inventory.GoldOfferOpen = true;
        var actions = new List<ItemAction>
        {
            new ItemAction("trade", inventory.LocalizeInventoryText("ui.trade.important", "Trade"),
                () => true, inventory.OfferGold) {
                ResolveLabel = () => inventory.LocalizeInventoryText("ui.trade.important", "Trade") }
        };
        // A synthetic instance built only for display. ShowGold starts no refresh poll, so it is
        // never looked up in an inventory list.
        var goldInstance = new InventoryItem(GoldItemId, 0, new List<int>(), 0, 100, 0, 0, 0, string.Empty);
        // The getter and setter read and write the inventory's trade amount string, so the gold
        // view edits that value directly.
        ShowGold(goldDefinition, goldInstance, parent,
            () => inventory.TradeGoldAmount, amount => inventory.TradeGoldAmount = amount,
            () => inventory.GoldOfferOpen, actions);
    }

    public static void OnLegacyGoldTrading()
    {
        // Static hook for legacy code. It does nothing until a view exists, and it acts only if a
        // host column is found.
        if (active == null) { return; }
        var parent = FindDescriptionColumn();
        if (parent != null) { active.ShowGoldTrading(parent); }
    }

    private static VisualElement FindDescriptionColumn()
    {
        // Prefers the container's current parent, unless that parent sits inside a hidden
        // standalone bridge. Otherwise it searches every UIDocument root for the description
        // column.
        var bridge = ItemDescriptionBridge.Standalone;
        var bridgeHidden = bridge != null && bridge.style.display == DisplayStyle.None;
        var stored = active.container?.parent;
        // An abandoned movable host outlives the attached bridge so keyboard input can drive it.
        if (stored != null && (!bridgeHidden || !bridge.Contains(stored))) { return stored; }
        // FindObjectsOfType returns every loaded UIDocument; the first root that contains the
        // column wins.
        foreach (var document in Object.FindObjectsOfType<UIDocument>())
        {
            var column = document.rootVisualElement?.Q<VisualElement>("Items/DescriptionColumn");
            if (column != null) { return column; }
        }
        return null;
    }

    // Renders the shared item panel for one offer slot of a confirmed, ongoing negotiation.
    internal void ShowGold(Item item, InventoryItem instance, VisualElement parent,
        System.Func<string> readAmount, System.Action<string> writeAmount,
        System.Func<bool> sectionOpen, IList<ItemAction> itemActions)
    {
        if (!ShowInfo(item, instance, parent)) { return; }
        ClearActions();
        RenderActions(itemActions);
        // goldOffer is set after RenderActions because ClearActions resets it. While it is set,
        // Invoke marks no action as pending.
        goldOffer = true;
        // Hide is passed so the gold view can close the whole panel.
        gold.Show(readAmount, writeAmount, sectionOpen, Hide);
    }

    internal void RefreshGold() { gold?.Refresh(); }

    private bool ShowInfo(Item item, InventoryItem instance, VisualElement parent)
    {
        // Common entry for every show. It returns false, changing nothing, if any argument is null
        // or the template fails to load.
        if (item == null || instance == null || parent == null) { return false; }
        if (container == null && !Build()) { return false; }
        Panel.EnableInClassList("items-readonly-preview", inspectionReadOnly);
        var descriptionScroll = container.Q<ScrollView>("item-description-scroll");
        // The same item means the same unique id and the same item id, as when the poll re-shows
        // an unchanged item. In that case the offset captured below is restored after layout.
        var isSameItem = hasShownItem && shownUid == instance.itemUniqueID &&
            shownItemId == item.ItemID;
        var restoreOffset = descriptionScroll.scrollOffset;
        // Scroll passes from the previous show are cancelled before the generation bump, so only
        // passes scheduled by this show run.
        scrollRestore?.Pause();
        scrollRestore = null;
        // |= keeps a reset requested by an earlier show that has not finished yet, even when this
        // show repeats the same item.
        scrollResetPending |= !isSameItem;
        scrollReset?.Pause();
        scrollReset = null;
        ++displayGeneration;
        if (container.parent != parent) { parent.Add(container); }
        container.style.display = DisplayStyle.Flex;
        ReflowPhoneSummary();
        ReflowStandalone();
        // Pending ids belong to the previous render and are dropped on every show.
        ClearPending();
        // Read-only inspection does not listen for inventory or stat changes.
        Listen(!inspectionReadOnly);
        shownUid = instance.itemUniqueID;
        shownItemId = item.ItemID;
        hasShownItem = true;
        measuredWrappedLabels.Clear();
        craftedPreview = false;
        shownDefinition = item;
        shownInstance = instance;
        RefreshInfo(item, instance, true);
        // Bodies that have the detail presentation skip scroll handling entirely. Otherwise a new
        // item resets to the top and a repeated one restores its offset.
        if (Panel.Q("Inventory/Detail/Presentation") != null)
        {
            scrollResetPending = false;
        }
        else if (scrollResetPending)
        {
            // A fresh body is still completing its first layout pass.
            ResetScrollAfterLayout();
        }
        else if (isSameItem) { RestoreScrollAfterLayout(descriptionScroll, restoreOffset); }
        // Kept-window listening starts here only if the container is already attached;
        // OnContainerAttach covers a later attach.
        if (container.panel != null) { ListenKeptWindow(true); }
        UpdateWrappedLayoutSchedule();
        return true;
    }

    private void RefreshInfo(Item item, InventoryItem instance, bool bindDetail)
    {
        // Renders all item text without touching actions. bindDetail is false on re-localization,
        // so the detail presentation keeps its binding.
        var inventory = ResolveInventory();
        var modCount = instance.itemMods != null ? instance.itemMods.Count : 0;
        // Without an inventory, the name falls back to a white color tag.
        var rarityColor = inventory != null
            ? inventory.getItemRarityColor(instance.itemUpgrade, modCount, item.ItemID)
            : "<color=white>";
        // For example, upgrade 3 appends " +3" and upgrade 0 appends nothing.
        var level = instance.itemUpgrade > 0 ? $" +{instance.itemUpgrade}" : string.Empty;

        nameLabel.text = StripTags(FormatText(Localize($"item.name.{item.ItemID}") + level));
        // The rarity string is a color open tag, and Substring(7, Length - 8) keeps the part
        // between "<color=" and ">". For example, "<color=white>" (13 characters) yields "white",
        // which is then parsed as an HTML color; a parse failure leaves the previous tint.
        if (ColorUtility.TryParseHtmlString(
                rarityColor.Substring(7, rarityColor.Length - 8), out var nameTint))
        {
            nameLabel.style.color = nameTint;
        }
        nameLabel.tooltip = StripTags(nameLabel.text);
        // Name sizing is deferred to the scheduler because it needs the label's laid-out content
        // width.
        nameLabel.schedule.Execute(SyncNameLayout);

        // Match Inventory.OnMouseOver()'s exact rarity words and parse order.
        qualityLabel.text = inventory != null
            ? rarityColor + FormatText(Localize(RarityKeys[inventory.getItemRarity(
                instance.itemUpgrade, modCount, item.ItemID)])) + "</color>"
            : string.Empty;
        var rarityWords = qualityLabel.text;
        qualityLabel.userData = (qualityLabel.text, rarityWords);
        qualityLabel.style.display = string.IsNullOrEmpty(qualityLabel.text)
            ? DisplayStyle.None
            : DisplayStyle.Flex;

        // A generator that returns its own lookup key or "..." counts as having no description,
        // and skills never show one here.
        var generatedKey = $"item.desc.{item.ItemID}";
        var objectHelper = inspectionReadOnly ? inspectionHelper : inventory?.ObjectHelper;
        // Bundles show a limit note instead of a generated description.
        var generatedText = MaterialBoxes.TryGetBundle(item.ItemID, out _)
            ? ItemQuickData.BundleLimitNote()
            : ItemQuickData.DescriptionText(item, objectHelper?.PlayerGeneral);
        var hasDescription = generatedText != generatedKey &&
            generatedText != "..." && !IsSkill(item);
        descriptionLabel.text = hasDescription ? FormatText(generatedText) : string.Empty;
        descriptionLabel.style.display = hasDescription ? DisplayStyle.Flex : DisplayStyle.None;
        SyncDescriptionPreview();
        ShowIcon(item, instance, modCount);

        // Use the live inventory season, like the enchant row and all mod readouts.
        var season = inspectionReadOnly
            ? ArmoryIconHelper.FindLocalPlayer(inspectionHelper)?.seasonalCurrentSeason ?? 0
            : Inventory.ResolveDisplaySeason();
        var modKeys = new List<string>();
        // Read-only inspection without comparison hides the inventory from the stat blocks; every
        // other mode compares against the live inventory.
        var modInventory = inspectionReadOnly && !previewComparison ? null : inventory;
        ItemInspectorBlocks.Render(container, modInventory, item, instance, season,
            ModLines(item, instance, season, modKeys), modKeys, objectHelper, inventory?.PlayerStats);
        ItemStatMeaning.Render(container, inventory, item, instance);
        ShowTags(item, inspectionReadOnly ? null : inventory);
        ShowCorrupted(instance);
        // Extra lines (smith kit, caged minion, rebirth requirement) append to the description in
        // this order, and each one re-syncs the preview.
        var smithKit = PlayerInventory.SmithKitDescription(instance);
        if (smithKit != null) { AppendDescription(smithKit); }
        var general = objectHelper?.PlayerGeneral;
        // The caged text depends on three feature flags; a missing general counts as all three
        // off.
        var caged = MinionWindowView.CagedDescription(instance,
            general?.FeatureOn("minion_special_stats_v1") == true,
            general?.FeatureOn("minion_one_out_v1") == true,
            general?.FeatureOn("minion_tuned_passives_v1") == true);
        if (caged != null) { AppendDescription(caged); }
        AppendRebirthRequirement(item, instance);
        // Dividers are updated to follow the new section visibility.
        SyncDividers();
        if (bindDetail) { InventoryDetailPresentation.Bind(container, modInventory, item,
            instance, season, inspectionReadOnly, inspectionHelper, previewComparison); }
        // Rebuild text-box sync targets after replacing item text and local lore rows.
        measuredWrappedLabels.Clear();
        wrappedLabels = Panel.Query<Label>().Build();
        wrappedLabelsBuilt = true;
        // Bumped last, after the wrapped-label query has been rebuilt.
        ++RenderStamp;
    }

    /// <summary>Re-localizes an already selected item without invoking item actions.</summary>
    private void RefreshLocalizedText()
    {
        // Passed to the LocalizedVisualTree built in Build; does nothing until an item is shown.
        if (shownDefinition == null || shownInstance == null) { return; }
        // Sections closed before the re-render are copied first and merged back afterwards, so
        // re-rendering cannot reopen a section the user closed.
        var closedSections = new HashSet<string>(ItemInspectorBlocks.ShowAllClosed);
        var descriptionScroll = container.Q<ScrollView>("item-description-scroll");
        var offset = descriptionScroll.scrollOffset;
        RefreshInfo(shownDefinition, shownInstance, false);
        if (craftedPreview)
        {
            AppendDescription(ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.crafting.item.preview", CraftedPreviewText));
        }
        ItemInspectorBlocks.ShowAllClosed.UnionWith(closedSections);
        ItemInspectorBlocks.ApplyCaps(container);
        RestoreScrollAfterLayout(descriptionScroll, offset);
        // Buttons are relabeled in place rather than re-rendered, which keeps their click handlers
        // and render generation. Icon-only buttons keep empty text and only get a tooltip.
        foreach (var entry in buttons)
        {
            var text = StripTags(FormatText(entry.Action.CurrentLabel));
            var label = entry.Button.Q<Label>(null, "item-description-action-label");
            if (label != null) { label.text = text; }
            else if (entry.Button.Q(ActionIconName) == null) { entry.Button.text = text; }
            entry.Button.tooltip = text;
        }
        var showAll = container.Q<Button>(MoreShowAllName);
        if (showAll != null)
        {
            showAll.text = ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.items.stats.all", "Show all stats");
        }
        // The skill preview is rebuilt only while actions are bound.
        if (boundInventory != null && IsSkill(shownDefinition))
        {
            preview.ShowLiveSkill(boundInventory, shownDefinition, false, Invoke);
        }
        SyncEnabled();
        InventoryDetailPresentation.RefreshText(Panel);
        InventoryPresentation.RefreshFor(Panel);
    }

    /// <summary>Restore once after Panel, Content, and Scroll hold their layouts.</summary>
    private void RestoreScrollAfterLayout(ScrollView scroll, Vector2 offset)
    {
        // Checks every frame and applies the offset only after the panel, content and viewport
        // rects stay equal for two consecutive checks. For example, valid rects A, A, A apply on
        // the third frame; any change resets the count.
        var generation = displayGeneration;
        Rect previousPanel = default, previousContent = default, previousViewport = default;
        var stableFrames = 0;
        IVisualElementScheduledItem restore = null;
        restore = container.schedule.Execute(() =>
        {
            // A newer show or hide stops this pass without applying the offset.
            if (generation != displayGeneration) { restore.Pause(); return; }
            var panel = Panel.layout;
            var content = scroll.contentContainer.layout;
            var viewport = scroll.contentViewport.layout;
            // Skips frames until the viewport has a real size.
            if (viewport.width <= 0f || viewport.height <= 0f ||
                float.IsNaN(viewport.height)) { return; }
            stableFrames = panel == previousPanel && content == previousContent &&
                viewport == previousViewport ? stableFrames + 1 : 0;
            previousPanel = panel;
            previousContent = content;
            previousViewport = viewport;
            if (stableFrames < 2) { return; }
            scroll.scrollOffset = offset;
            restore.Pause();
            scrollRestore = null;
        }).Every(0);
        scrollRestore = restore;
    }

    private void CancelScrollRestore()
    {
        // Called on wheel or pointer-down input, so the user's own scrolling wins over a pending
        // restore.
        scrollRestore?.Pause();
        scrollRestore = null;
    }

    /// Resets a newly selected body's scroll to the top once its layout settles.
    private void ResetScrollAfterLayout()
    {
        // Scrolls to the top immediately, and again once layout is stable, because content that
        // grows during layout can move the offset.
        var scroll = container.Q<ScrollView>("item-description-scroll");
        scroll.scrollOffset = Vector2.zero;
        var generation = displayGeneration;
        Rect previousPanel = default, previousContent = default, previousViewport = default;
        var stableFrames = 0;
        IVisualElementScheduledItem reset = null;
        reset = container.schedule.Execute(() =>
        {
            if (generation != displayGeneration) { reset.Pause(); return; }
            var panel = Panel.layout;
            var content = scroll.contentContainer.layout;
            var viewport = scroll.contentViewport.layout;
            if (viewport.width <= 0f || viewport.height <= 0f ||
                float.IsNaN(viewport.width) || float.IsNaN(viewport.height)) { return; }
            stableFrames = panel == previousPanel && content == previousContent &&
                viewport == previousViewport ? stableFrames + 1 : 0;
            previousPanel = panel;
            previousContent = content;
            previousViewport = viewport;
            if (stableFrames < 2) { return; }
            scroll.scrollOffset = Vector2.zero;
            scrollResetPending = false;
            reset.Pause();
            scrollReset = null;
        }).Every(0);
        scrollReset = reset;
    }

    private void CancelScrollReset(float value)
    {
        // Scroller value callback. A non-zero value while a reset is pending means the user
        // scrolled, so the reset is dropped; the reset's own writes of zero do not cancel it.
        if (!scrollResetPending || value == 0f) { return; }
        scrollResetPending = false;
        scrollReset?.Pause();
        scrollReset = null;
    }

    /// <summary>Releases shared Inventory event subscriptions owned by this view.</summary>
    public void Dispose()
    {
        // Hide drops the inventory subscriptions; kept-window listening and the localization
        // binding are released separately.
        Hide();
        ListenKeptWindow(false);
        localization?.Dispose();
        if (active == this) { active = null; }
    }

    public void Hide()
    {
        // Bumps the generation to stop scroll passes, drops actions and pending ids, unsubscribes
        // and pauses the label pass. The container stays in its parent with display set to none.
        InventoryDetailPresentation.Close(Panel);
        ++displayGeneration;
        CancelScrollRestore();
        scrollReset?.Pause();
        scrollReset = null;
        scrollResetPending = false;
        ClearActions();
        ClearPending();
        Listen(false);
        wrappedLayoutSchedule?.Pause();
        if (container != null) { container.style.display = DisplayStyle.None; }
    }

    private void ClearActions()
    {
        // Resets everything bound to the previous item and leaves the action row empty and hidden.
        // Bumping renderGeneration disarms old click handlers; before Build there is no action
        // row, so it returns early.
        refresh?.Pause();
        refresh = null;
        ++renderGeneration;
        goldOffer = false;
        boundInventory = null;
        boundInstance = null;
        boundUpgrade = -1;
        boundItem = null;
        boundParent = null;
        boundSlot = null;
        equipTooltipResolved = false;
        equipTooltipReason = string.Empty;
        buttons.Clear();
        picker?.Close();
        picker = null;
        gold?.Hide();
        preview?.Reset();
        if (actions == null) { return; }
        actions.Clear();
        actions.style.display = DisplayStyle.None;
        SyncDividers();
    }

    private void RenderActions(IList<ItemAction> itemActions)
    {
        // In the pilot layout, a more panel left by an earlier render is removed, because AddMore
        // is skipped there.
        if (InventoryPresentation.IsPilot(Panel))
        {
            Panel.Q(MorePanelName)?.RemoveFromHierarchy();
        }
        buttons.Clear();
        actions.Clear();
        if (itemActions != null)
        {
            foreach (var entry in itemActions)
            {
                var bound = entry;
                // Equip is wrapped with the class, level and rebirth gates only when an item is
                // bound; unbound renders use the action as given.
                if (entry.Id == "equip" && boundInventory != null && boundItem != null && boundInstance != null)
                {
                    var original = entry;
                    // The wrapper keeps the original check and then requires the class to be
                    // allowed. Where GatesEquip holds, it also requires level and rebirths at or
                    // above the item's; for example, level 20 against item level 25 disables
                    // equip.
                    bound = new ItemAction(original.Id, original.Label,
                        () => (original.IsEnabled == null || original.IsEnabled()) &&
                            ItemUpgradeScore.ClassAllowed(boundItem, boundInventory.PlayerStats) &&
                            (!GatesEquip(Panel) ||
                                 boundInventory.PlayerStats.PlayerLevel >= boundItem.ItemLevel &&
                                 boundInventory.PlayerStats.Total_rebirths >= TierRewardRules.RebirthRequiredToEquip(boundItem, boundInstance.quality)),
                        original.Invoke) { ResolveLabel = original.ResolveLabel };
                }
                // Button names are ActionPrefix plus the id; the layout helpers find equip and the
                // hidden actions by these names.
                var button = new Button { name = ActionPrefix + bound.Id, text = StripTags(FormatText(bound.CurrentLabel)) };
                button.AddToClassList("item-description-action");
                button.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    // The phone grid bounds the buttons instead of inventory's three-slot ladder.
                    if (InventoryPresentation.IsPilot(button)) { InventoryPresentation.RefreshFor(button); }
                }, TrickleDown.NoTrickleDown);
                var look = ActionLook(bound.Id);
                if (look != null) { button.AddToClassList("items-action--" + look); }
                InventoryGridView.SetUi2Sprite(button, ActionSprite(look));
                // Pilot panels get an icon for link, lock and details, and the lock icon follows
                // the bound lock state.
                var actionIcon = InventoryPresentation.IsPilot(Panel)
                    ? ActionIconSprite(bound.Id, boundLocked) : null;
                if (actionIcon != null)
                {
                    var icon = ItemInspectorBlocks.StatIconElement(actionIcon);
                    icon.name = ActionIconName;
                    icon.userData = actionIcon;
                    button.Add(icon);
                }
                else if (look == "lock")
                {
                    // Outside the pilot, lock moves its text into a child label beside an icon, so
                    // the label can be dropped when space runs out.
                    var actionText = new Label(button.text);
                    actionText.AddToClassList("item-description-action-label");
                    button.text = string.Empty;
                    button.Add(ItemInspectorBlocks.StatIconElement(look == "lock" ? "items_lock" : "icon_inventory_trash"));
                    button.Add(actionText);
                    button.tooltip = actionText.text;
                    button.RegisterCallback<GeometryChangedEvent>(_ =>
                    {
                        if (InventoryPresentation.IsPilot(button)) { return; }
                        var phone = false;
                        for (VisualElement node = button; node != null; node = node.parent)
                        {
                            phone |= node.ClassListContains("items-phone-readable");
                        }
                        // The text width is measured without limits. On phone-readable layouts the
                        // button turns icon-only when text plus 28 px exceeds its content width;
                        // for example, 90 px of text in a 110 px button.
                        var textWidth = actionText.MeasureTextSize(
                            actionText.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                        button.EnableInClassList("item-description-action--icon",
                            phone && textWidth + 28f > button.contentRect.width);
                    }, TrickleDown.NoTrickleDown);
                }
                // Captures the generation at render time; after the next ClearActions the click
                // does nothing.
                var generation = renderGeneration;
                void invokeBoundAction()
                {
                    if (generation == renderGeneration) { Invoke(bound); }
                }
                button.clicked += invokeBoundAction;
                buttons.Add((button, bound));
                actions.Add(button);
            }
        }
        // Non-pilot panels group the secondary actions behind a more button.
        if (buttons.Count > 0 && !InventoryPresentation.IsPilot(Panel)) { AddMore(); }
        SyncEnabled();
        // The row is shown only when buttons exist and no ancestor carries the full-info class.
        actions.style.display = buttons.Count > 0 && !HidesActions(Panel)
            ? DisplayStyle.Flex : DisplayStyle.None;
        SyncDividers();
        InventoryPresentation.RefreshFor(Panel);
    }

    public const string MorePanelName = "Items/Description/MorePanel";
    public const string MoreName = "Items/Description/More";
    public const string MoreShowAllName = "Items/Description/More/ShowAllStats";
    internal const string ActionIconName = "Inventory/Detail/ActionIcon";
    internal const string CraftedPreviewText = "Base item preview. Quality and mods are rolled when crafted.";

    /// <summary>Phone bodies expose secondary actions only after an explicit user request.</summary>
    private void AddMore()
    {
        // Equip stays in the main row. Drop and lock move to a secondary strip next to the more
        // button, and every other button moves into the toggled panel under the show-all row;
        // adding an element to a new parent takes it out of the row.
        var panel = new VisualElement { name = MorePanelName };
        panel.AddToClassList("items-inspector-more-panel");
        panel.style.display = DisplayStyle.None;
        Button more = null;
        more = new Button(() =>
        {
            // Toggles between flex and none; the panel starts hidden.
            panel.style.display = panel.style.display.value == DisplayStyle.None
                ? DisplayStyle.Flex : DisplayStyle.None;
            InventoryPresentation.RefreshFor(Panel);
        }) { name = MoreName, text = "⋯" };
        more.AddToClassList("item-description-action");
        more.AddToClassList("items-action--more");
        InventoryGridView.SetUi2Sprite(more, ActionSprite("more"));
        Button showAll = null;
        showAll = new Button {
            name = MoreShowAllName,
            text = ArmoryLocalizationHelper.LocalizeWithFallback("ui.items.stats.all", "Show all stats")
        };
        showAll.AddToClassList("items-inspector-more-row");
        showAll.EnableInClassList("is-checked", ItemsUiFlags.ShowAllStats);
        // Flips the global show-all flag and its checked class; nothing here re-renders the stats.
        showAll.clicked += () =>
        {
            ItemsUiFlags.ShowAllStats = !ItemsUiFlags.ShowAllStats;
            showAll.EnableInClassList("is-checked", ItemsUiFlags.ShowAllStats);
        };
        panel.Add(showAll);
        foreach (var entry in buttons)
        {
            var button = entry.Button;
            if (button.ClassListContains("items-action--equip") ||
                button.ClassListContains("items-action--drop") ||
                button.ClassListContains("items-action--lock")) { continue; }
            button.AddToClassList("items-inspector-more-row");
            panel.Add(button);
        }
        var secondary = new VisualElement { name = "Items/Description/SecondaryActions" };
        secondary.AddToClassList("items-inspector-secondary-actions");
        foreach (var entry in buttons)
        {
            var button = entry.Button;
            if (button.ClassListContains("items-action--drop") ||
                button.ClassListContains("items-action--lock")) { secondary.Add(button); }
        }
        secondary.Add(more);
        actions.Add(secondary);
        actions.Add(panel);
    }

    /// <summary>Only equipping owns a primary footer; keeping three sprites would strand their labels.</summary>
    private static string ActionSprite(string look)
    {
        // Any look other than equip or more, including null, gets the secondary chrome.
        switch (look)
        {
            case "equip": return "chrome_button_primary";
            case "more": return "chrome_button_small";
            default: return "chrome_button_secondary";
        }
    }

    /// <summary>
    /// Removes every angle-bracket tag, not only color tags; for example,
    /// "&lt;b&gt;Sword&lt;/b&gt;" becomes "Sword".
    /// </summary>
    private static string StripTags(string text) { return ColorTag.Replace(text, string.Empty); }

    private void SyncDividers()
    {
        foreach (var entry in dividers)
        {
            entry.Divider.style.display =
                entry.Section.style.display.value == DisplayStyle.None ||
                    Panel.ClassListContains("items-standalone-inspector")
                ? DisplayStyle.None : DisplayStyle.Flex;
        }
    }

    private void AddDivider(string sectionName)
    {
        // Inserts a divider directly before the named section in its parent; a missing or
        // parentless section gets no divider.
        var section = container.Q<VisualElement>(sectionName);
        if (section?.parent == null) { return; }
        var divider = InventoryGridView.Divider(sectionName + "/Divider");
        if (sectionName == "Items/Description/Compare")
        {
            divider.AddToClassList("items-inspector-compare-divider");
        }
        if (sectionName == "item-description-scroll")
        {
            divider.AddToClassList("items-inspector-scroll-divider");
        }
        section.parent.Insert(section.parent.IndexOf(section), divider);
        dividers.Add((divider, section));
    }

    /// <summary>Maps an item action to one inventory accent color class.</summary>
    private static string ActionLook(string id)
    {
        // Drop and destroy share one accent, and unknown ids fall back to neutral.
        switch (id)
        {
            case "equip": return "equip";
            case "drop":
            case "destroy": return "drop";
            case "link": return "chat";
            case "lock": return "lock";
            default: return "neutral";
        }
    }

    internal static string ActionIconSprite(string id, bool locked)
    {
        // Null means the action has no icon and stays a text button.
        switch (id)
        {
            case "link":
                return "inventory_action_link";
            case "lock":
                return locked ? "inventory_pilot_lock" : "inventory_pilot_lock_open";
            case "details":
                return "inventory_action_details";
            default:
                return null;
        }
    }

    internal static Dictionary<Button, float> ActionButtonWidths(
        IList<Button> buttons, System.Func<Button, string> sprite,
        float height, float unit, float availableWidth, float fontSize)
    {
        // Icon buttons take a square of the given height. Text buttons take their measured width
        // (at least the height) plus an equal share of the leftover space, capped at 12 units.
        // Gaps of 3 units sit between buttons.
        var widths = new Dictionary<Button, float>();
        var textButtons = new List<Button>();
        // For example, three buttons at unit 1 start at a 6 px gap total. One 30 px icon plus text
        // measured 50 and 20 (raised to 30) gives 116; at 140 available, each text button grows by
        // 12, to 62 and 42.
        var width = Mathf.Max(0, buttons.Count - 1) * 3f * unit;
        foreach (var button in buttons)
        {
            // Font size and weight are applied first, so the measurement below uses the final
            // style.
            MenuTextStyles.SetFontSize(button, fontSize, 0f);
            button.style.unityFontStyleAndWeight = FontStyle.Normal;
            if (sprite(button) != null)
            {
                widths[button] = height;
                width += height;
                continue;
            }
            // The tooltip holds the full label, so it is preferred over the current text.
            var text = string.IsNullOrEmpty(button.tooltip) ? button.text : button.tooltip;
            button.text = text;
            var measured = button.MeasureTextSize(
                text ?? string.Empty, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
            // When the measurement is unusable, or the resolved font size does not yet match the
            // scaled target, the width falls back to character count times scaled font size; for
            // example, 6 characters at size 10 with factor 1 gives 60.
            if (float.IsNaN(measured) || float.IsInfinity(measured) || measured <= 0f ||
                !Mathf.Approximately(
                    button.resolvedStyle.fontSize, fontSize * UiScale.TextFactor))
            {
                measured = (text?.Length ?? 0) * fontSize * UiScale.TextFactor;
            }
            widths[button] = Mathf.Max(height, Mathf.Ceil(measured));
            width += widths[button];
            textButtons.Add(button);
        }
        var growth = textButtons.Count > 0
            ? (availableWidth - width) / textButtons.Count : 0f;
        // Growth is clamped to 0 through 12 units, so this step never shrinks a button.
        if (float.IsNaN(growth) || float.IsInfinity(growth)) { growth = 0f; }
        growth = Mathf.Max(0f, Mathf.Min(12f * unit, growth));
        foreach (var button in textButtons) { widths[button] += growth; }
        return widths;
    }

    /// Equip owns the first row; remaining actions wrap in registration order, icon actions last.
    internal static Dictionary<Button, Rect> ActionButtonRects(
        IList<Button> buttons, Dictionary<Button, float> widths, float height,
        float unit, float availableWidth, out float totalHeight)
    {
        // Lays out buttons left to right and wraps to a new row when the next one would overflow;
        // a button wider than the row is clamped to the row width. totalHeight is the bottom of
        // the last row; for example, two rows of height 30 with a 3 px gap give 63.
        var positions = new Dictionary<Button, Rect>();
        float x = 0f, y = 0f;
        var gap = 3f * unit;
        // The order is the equip button, then the other visible buttons, then the ones
        // ShouldHideActionButton names.
        foreach (var button in buttons.Where(button =>
                     button.name == ActionPrefix + "equip")
                     .Concat(buttons.Where(button =>
                         button.name != ActionPrefix + "equip" && !ShouldHideActionButton(button)))
                     .Concat(buttons.Where(ShouldHideActionButton)))
        {
            var width = Mathf.Min(widths[button], Mathf.Max(0f, availableWidth));
            // The x > 0 check keeps the first button of a row from wrapping, even when it is too
            // wide.
            if (x > 0f && x + width > availableWidth) { x = 0f; y += height + gap; }
            positions[button] = new Rect(x, y, width, height);
            x += width + gap;
        }
        totalHeight = y + height;
        return positions;
    }

    internal static void LayoutActionIcon(Button button, string sprite,
        float width, float height, float unit)
    {
        // With no sprite, the icon is removed and the tooltip text restored. With a sprite, every
        // child is hidden, the text is cleared and one 20-unit icon is centered; an existing icon
        // is reused if its userData already names that sprite.
        if (sprite == null)
        {
            button.Q(ActionIconName)?.RemoveFromHierarchy();
            if (!string.IsNullOrEmpty(button.tooltip)) { button.text = button.tooltip; }
            return;
        }
        foreach (var child in button.Children().ToList())
        {
            child.style.display = DisplayStyle.None;
        }
        button.text = string.Empty;
        var icon = button.Q(ActionIconName);
        if (icon == null || !Equals(icon.userData, sprite))
        {
            icon?.RemoveFromHierarchy();
            icon = ItemInspectorBlocks.StatIconElement(sprite);
            icon.name = ActionIconName;
            icon.userData = sprite;
            button.Add(icon);
        }
        icon.style.display = DisplayStyle.Flex;
        // For example, width 40, height 30 and unit 1 place the 20x20 icon at (10, 5).
        InventoryPresentation.Box(icon, (width - 20f * unit) / 2f,
            (height - 20f * unit) / 2f, 20f * unit, 20f * unit, true);
    }

    /// <summary>
    /// Indexed by the inventory's rarity value, so the order of entries matters; the keys are used
    /// exactly as written.
    /// </summary>
    private static readonly string[] RarityKeys =
    {
        "item.rarity.common", "item.rarity.uncommon", "generic.legacy.7",
        "item.rarity.epic", "generic.legacy.9"
    };

    private void Invoke(ItemAction action)
    {
        // Shared by buttons, the picker and the previews. It re-checks enablement, skips pending
        // actions, marks non-confirming actions pending for the shown item, runs the callback, and
        // then refreshes the buttons and the bound item.
        if (action.IsEnabled != null && !action.IsEnabled()) { SyncEnabled(); return; }
        if (IsPending(shownUid, action.Id)) { return; }
        // Confirmation actions keep refreshing/readable until their popup resolves;
        // their own handlers drive bound refresh once they mutate the inventory.
        if (!action.OpensConfirmation && action.Id != "gold" && action.Id != "boss-boost" &&
            action.Id != "link" && !goldOffer)
        {
            // A pending mark disables the button until a list change, a hide or the next show
            // clears it.
            pendingUid = shownUid;
            pendingActionIds.Add(action.Id);
            // The use action releases its own pending mark after UseRetryMs if no list change has
            // cleared it. The token makes sure only the newest press does this.
            if (action.Id == "use" && container != null)
            {
                var uid = shownUid;
                var token = ++useLockToken;
                container.schedule.Execute(() =>
                {
                    if (token == useLockToken && pendingUid == uid && pendingActionIds.Remove("use"))
                    {
                        SyncEnabled();
                    }
                }).StartingIn(UseRetryMs);
            }
        }
        action.Invoke?.Invoke();
        // Select and remove close the panel right away.
        if (action.Id == "select" || action.Id == "remove") { Hide(); return; }
        gold?.Refresh();
        // With no buttons there is nothing to resync, as when a picker-only skill view invokes an
        // action.
        if (buttons.Count == 0) { return; }
        SyncEnabled();
        if (boundInventory != null) { RefreshBound(); }
    }

    /// <summary>Opens the skill slot picker for the shown skill.</summary>
    private void OpenPicker(Item item, IList<(ItemAction, Sprite)> order)
    {
        // Relies on ShowSkill having found a picker. On dismissal, the picker reference and
        // pending ids are cleared and the preview's equip order is reset.
        picker = SkillSlotPicker.Find(container);
        picker.Open(item.useAs == Item.UseAs.SkillSecondary, order, Invoke, () =>
        {
            picker = null;
            ClearPending();
            // Dismissal must also dismiss the swap it guided.
            var inventory = ResolveInventory();
            if (inventory != null) { ItemDescriptionPreviewView.ResetEquipOrder(inventory); }
        });
    }

    // Combat availability changes only by gear, upgrade, class, level, rebirth, or ownership setup.
    private string CachedEquipFailure()
    {
        // The key holds the stats object itself plus level, rebirths and class, so a different
        // player or a change in any of these recomputes the reason; otherwise the cached reason is
        // returned.
        var stats = boundInventory?.PlayerStats;
        var key = (
            boundItem,
            boundInstance != null ? boundInstance.itemUniqueID : 0,
            boundInstance != null ? boundInstance.quality : 0,
            stats,
            stats != null ? stats.PlayerLevel : -1,
            stats != null ? stats.Total_rebirths : -1,
            stats != null ? stats.PlayerSelectedClass_now : 0
        );
        if (equipTooltipResolved && key.Equals(equipTooltipKey)) { return equipTooltipReason; }
        equipTooltipKey = key;
        equipTooltipResolved = true;
        // SyncEnabled treats an empty reason as no failure and tests only its length.
        equipTooltipReason = ItemUpgradeScore.EquipFailure(boundItem, boundInstance, stats);
        return equipTooltipReason;
    }

    private void SyncEnabled()
    {
        // Refreshes the tooltip and enabled state of every button. Boss-boost also refreshes its
        // visible text, because its label flips with the boost state. A button is enabled only if
        // it is not pending and its own check passes.
        foreach (var entry in buttons)
        {
            var button = entry.Button;
            var action = entry.Action;
            if (action.Id == "boss-boost")
            {
                button.text = StripTags(FormatText(action.CurrentLabel));
            }
            button.tooltip = StripTags(FormatText(action.CurrentLabel));
            if (action.Id == "equip")
            {
                var failure = CachedEquipFailure();
                if (failure.Length > 0) { button.tooltip = failure; }
                MenuTooltipHost.Ask(button, failure.Length > 0);
            }
            button.SetEnabled(!IsPending(shownUid, action.Id)
                && (action.IsEnabled == null || action.IsEnabled()));
        }
    }

    /// <summary>
    /// Pending only applies to the item that was shown when the action ran.
    /// </summary>
    private bool IsPending(int uid, string actionId) =>
        pendingUid == uid && pendingActionIds.Contains(actionId);

    private void ClearPending()
    {
        pendingUid = null;
        pendingActionIds.Clear();
    }

    // Lock/destroy/etc all emit; the server echo is the only confirmation,
    // so every list change simply re-reads the bound item.
    private void OnListsChanged()
    {
        // Any list change releases all pending marks before re-reading, so the buttons unlock once
        // the server echo arrives.
        ClearPending();
        if (boundInventory != null) { RefreshBound(); }
        else if (buttons.Count > 0) { SyncEnabled(); }
    }

    private void OnPlayerStatsChanged(PlayerStatsCacheSection section)
    {
        // Only header stat changes matter here, since they can change the equip gate and the
        // requirement rows.
        if (section != PlayerStatsCacheSection.Header) { return; }
        SyncEnabled();
        InventoryDetailPresentation.RefreshRequirements(Panel);
    }

    private void Listen(bool on)
    {
        // Subscriptions are added or removed only when the state changes, so repeated calls never
        // subscribe twice.
        if (on == listening) { return; }
        listening = on;
        if (on)
        {
            Inventory.ListsChanged += OnListsChanged;
            PlayerStatsCache.Instance.Changed += OnPlayerStatsChanged;
            Inventory.LinkPendingChanged += SyncEnabled;
        }
        else
        {
            Inventory.ListsChanged -= OnListsChanged;
            PlayerStatsCache.Instance.Changed -= OnPlayerStatsChanged;
            Inventory.LinkPendingChanged -= SyncEnabled;
        }
    }

    private static bool IsSkin(Item item)
    {
        return item.useAs == Item.UseAs.SkinBody || item.useAs == Item.UseAs.SkinWeapon ||
            item.useAs == Item.UseAs.SkinBodyV2 || item.useAs == Item.UseAs.SkinWeaponV2;
    }

    private static bool IsSkill(Item item) =>
        item != null && (item.useAs == Item.UseAs.SkillMain || item.useAs == Item.UseAs.SkillSecondary);

    private static bool IsSupported(Inventory.itemLocation location)
    {
        // Locations that receive action buttons; any other location shows info only.
        return location == Inventory.itemLocation.inventory || location == Inventory.itemLocation.equipped ||
            location == Inventory.itemLocation.sellingToNpc || location == Inventory.itemLocation.trading ||
            location == Inventory.itemLocation.bankDeposit || location == Inventory.itemLocation.bankWithdraw || location == Inventory.itemLocation.boards ||
            location == Inventory.itemLocation.enchant_transfer || location == Inventory.itemLocation.empty ||
            location == Inventory.itemLocation.buyingFromNPC || location == Inventory.itemLocation.buyback ||
            location == Inventory.itemLocation.item_upgrade ||
            location == Inventory.itemLocation.cancel_item_modification;
    }

    /// <summary>Locations that act on a specific inventory slot rather than an item instance.</summary>
    internal static bool NeedsSlot(Inventory.itemLocation location) =>
        location == Inventory.itemLocation.enchant_transfer ||
        location == Inventory.itemLocation.item_upgrade ||
        location == Inventory.itemLocation.cancel_item_modification;

    /// <summary>The list an offered action owns; the inventory fallback preserves old swap behavior.</summary>
    private static List<InventoryItem> SourceList(Inventory inventory,
        Inventory.itemLocation location)
    {
        switch (location)
        {
            // Bank withdrawals and equipped items are looked up in their own lists; all other
            // locations use the inventory list.
            case Inventory.itemLocation.bankWithdraw: return inventory.BankList;
            case Inventory.itemLocation.equipped: return inventory.EquippedList;
            default: return inventory.InventoryList;
        }
    }

    /// <summary>Finds the instance with the given unique id in a list.</summary>
    private static InventoryItem FindByUniqueId(List<InventoryItem> list, int uniqueId)
    {
        // A null list finds nothing. The scan is linear and skips null entries.
        if (list == null) { return null; }
        for (var i = 0; i < list.Count; i++)
        {
            var instance = list[i];
            if (instance != null && instance.itemUniqueID == uniqueId) { return instance; }
        }
        return null;
    }

    /// <summary>
    /// Re-reads the bound item so a swap or upgrade shows up in seconds. Stats and lock state only move
    /// after the owner mutates the inventory, so the server remains authoritative.
    /// </summary>
    private void RefreshBound()
    {
        var inventory = boundInventory;
        if (inventory == null) { return; }
        // Requirements refresh on every poll, even for purchases.
        InventoryDetailPresentation.RefreshRequirements(Panel);
        // Purchases never change beneath their open window.
        if (boundLocation == Inventory.itemLocation.buyingFromNPC ||
            boundLocation == Inventory.itemLocation.buyback) { return; }
        // If the bound instance has left its list (for example after a drop or sale), the panel
        // closes.
        var instance = FindByUniqueId(SourceList(inventory, boundLocation), boundUniqueId);
        if (instance == null)
        {
            Hide();
            return;
        }
        // Reference equality detects a replaced instance object. If the lock state, instance,
        // upgrade and set pieces all match, only the button state is resynced.
        if (inventory.locked_items_UID.Contains(boundUniqueId) == boundLocked
            && ReferenceEquals(instance, boundInstance) && instance.itemUpgrade == boundUpgrade
            && !ItemInspectorBlocks.SetPiecesChanged(container, inventory, instance))
        {
            SyncEnabled();
            return;
        }
        var definition = ResolveItem(instance.itemID);
        if (definition == null)
        {
            Hide();
            return;
        }
        // A change re-runs the full location-bound Show, which rebinds the actions and restarts
        // the poll. With the same unique id and item id, ShowInfo restores the scroll offset.
        Show(definition, instance, boundParent, boundLocation, boundSlot);
    }

    /// <summary>Label of an offered action, which differs between inventory, shop and confirmations.</summary>
    internal static string ActionText(string id, string fallback,
        System.Func<bool> legacyLockState = null)
    {
        // Known ids map to localization keys, using the fallback when a translation is missing.
        // Lock picks the unlock key when the state callback reports locked. Unknown ids return the
        // fallback without localization.
        string key;
        switch (id)
        {
            case "equip": key = "ui.equip"; break;
            case "unequip": key = "ui.unequip"; break;
            case "use": key = "ui.use"; break;
            case "drop": key = "ui.drop.important"; break;
            case "destroy": key = "ui.destroy.important"; break;
            case "exchange": key = "ui.exchange.important"; break;
            case "sell": key = "ui.sell.important"; break;
            case "buy": key = "ui.buy"; break;
            case "trade": key = "ui.trade.important"; break;
            case "deposit": key = "ui.deposit"; break;
            case "withdraw": key = "ui.withdraw"; break;
            case "list": key = "ui.list"; break;
            case "select": key = "ui.select"; break;
            case "remove": key = "ui.remove"; break;
            case "link": key = "ui.linktochat"; break;
            case "salvage": key = "ui.salvage.rare"; break;
            case "lock":
                key = legacyLockState != null && legacyLockState() ? "ui.unlock.important" : "ui.lock.important";
                break;
            default: return fallback;
        }
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    /// <summary>Id of the action the legacy panel offers as its confirm button at a location.</summary>
    internal static string PrimaryId(Inventory.itemLocation location)
    {
        // Unlisted locations return the enum's name; for example, inventory gives "inventory".
        switch (location)
        {
            case Inventory.itemLocation.equipped: return "unequip";
            case Inventory.itemLocation.sellingToNpc: return "sell";
            case Inventory.itemLocation.buyingFromNPC:
            case Inventory.itemLocation.buyback: return "buy";
            case Inventory.itemLocation.trading: return "trade";
            case Inventory.itemLocation.bankDeposit: return "deposit";
            case Inventory.itemLocation.bankWithdraw: return "withdraw";
            case Inventory.itemLocation.boards: return "list";
            case Inventory.itemLocation.enchant_transfer:
            case Inventory.itemLocation.item_upgrade: return "select";
            case Inventory.itemLocation.cancel_item_modification: return "remove";
            default: return location.ToString();
        }
    }

    /// <summary>True for the item kinds that offer a use action.</summary>
    internal static bool IsUseItem(Item item)
    {
        return item.useAs == Item.UseAs.Consumable || item.useAs == Item.UseAs.Teleport ||
            item.useAs == Item.UseAs.Summon || item.useAs == Item.UseAs.RewardChest ||
            item.useAs == Item.UseAs.UpgradeStone;
    }

    /// <summary>The action that removes an item depends on what kind of item it is.</summary>
    internal static string DisposalId(Inventory inventory, Item item, InventoryItem instance)
    {
        // Untradeable skins are exchanged. Other items offer drop when tradeable by quality and
        // destroy otherwise.
        if ((item.useAs == Item.UseAs.SkinBody || item.useAs == Item.UseAs.SkinWeapon ||
             item.useAs == Item.UseAs.SkinBodyV2 || item.useAs == Item.UseAs.SkinWeaponV2) &&
            System.Linq.Enumerable.Contains(item.restrictions, Item.Restrictions.NOT_tradeable))
        {
            return "exchange";
        }
        return Inventory.IsItemTradeableByQuality(instance, item) ? "drop" : "destroy";
    }

    private void AppendRebirthRequirement(Item item, InventoryItem instance)
    {
        var requiredRebirth = TierRewardRules.RebirthRequiredToEquip(item, instance.quality);
        // Zero or a negative value means no rebirth is needed, and nothing is appended.
        if (requiredRebirth <= 0) { return; }
        AppendDescription(string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.item.rebirth.required", "Rebirth {0} required"), requiredRebirth));
    }

    /// <summary>
    /// Crafted previews are gear-shaped stubs with no live row, mods, upgrade, enchant, quality or metadata.
    /// </summary>
    internal static bool IsCraftedPreview(Item item, InventoryItem instance)
    {
        // Every field must be at its zero or empty value; any rolled value means a real item.
        return Item.IsQualityGearSlot(item.useAs) &&
               instance.itemUniqueID == 0 &&
               instance.itemDurability == 0 &&
               instance.itemUpgrade == 0 &&
               instance.enchants == 0 &&
               instance.quality == 0 &&
               instance.elemental == 0 &&
               (instance.itemMods == null || instance.itemMods.Count == 0) &&
               string.IsNullOrEmpty(instance.meta_data);
    }

    private void AppendDescription(string line)
    {
        // A newline is added only when text already exists, so no leading blank line appears.
        descriptionLabel.text = string.IsNullOrEmpty(descriptionLabel.text) ? FormatText(line) : descriptionLabel.text + "\n" + FormatText(line);
        descriptionLabel.style.display = DisplayStyle.Flex;
        SyncDescriptionPreview();
    }

    /// <summary>Moves the header rows and description preview for phone-readable layouts.</summary>
    private void ReflowPhoneSummary()
    {
        // Header rows move into the header when the ancestors carry both the phone-readable and
        // the description-column classes; otherwise they sit in the heading's metadata block. The
        // preview then goes after the mods list inside the scroll, or directly under the header.
        var headerless = false;
        var wideColumn = false;
        for (var node = container.parent; node != null; node = node.parent)
        {
            headerless |= node.ClassListContains("items-phone-readable");
            wideColumn |= node.ClassListContains("items-description-column");
        }
        var header = container.Q<VisualElement>("item-description-header");
        var heading = header.Q<VisualElement>(null, "item-description-heading");
        var rows = container.Q<VisualElement>("Items/Description/HeaderRows");
        var destination = headerless && wideColumn ? header : heading.Q<VisualElement>("Items/Description/Metadata");
        if (rows.parent != destination) { destination.Add(rows); }

        if (descriptionPreview == null || Panel.ClassListContains("items-standalone-inspector")) { return; }
        if (headerless && wideColumn)
        {
            var scroll = container.Q<ScrollView>("item-description-scroll");
            if (descriptionPreview.parent != scroll.contentContainer)
            {
                scroll.contentContainer.Insert(scroll.contentContainer.IndexOf(
                    container.Q("item-description-mods")) + 1, descriptionPreview);
            }
        }
        else if (descriptionPreview.parent != Panel)
        {
            Panel.Insert(Panel.IndexOf(header) + 1, descriptionPreview);
        }
    }

    /// <summary>Builds the standalone inspector body once when the panel sits in a standalone column.</summary>
    private void ReflowStandalone()
    {
        // Runs on every show but builds only once; the StandaloneBody check returns early after
        // the first build. The build adds four corner elements, then regroups the scroll content
        // into stats, compare and details columns inside one body.
        if (inspectionReadOnly) { return; }
        if (container.parent == null ||
            !container.parent.ClassListContains("items-standalone-column")) { return; }
        Panel.AddToClassList("items-standalone-inspector");
        if (Panel.Q("Items/Description/StandaloneBody") != null) { return; }
        InventoryGridView.SetUi2Sprite(Panel, "chrome_frame");
        for (var knot = 0; knot < 4; knot++)
        {
            var element = new VisualElement { name = "Items/Description/Corner/" + knot,
                pickingMode = PickingMode.Ignore };
            element.AddToClassList("items-standalone-knot");
            element.AddToClassList("items-standalone-knot--" + knot);
            // Same sprite as InventoryGridView's four window knots.
            InventoryGridView.SetUi2Sprite(element, "chrome_knot");
            Panel.Add(element);
        }
        var scroll = container.Q<ScrollView>("item-description-scroll");
        var body = new VisualElement { name = "Items/Description/StandaloneBody",
            pickingMode = PickingMode.Ignore };
        body.AddToClassList("items-standalone-body");
        var stats = new VisualElement { name = "Items/Description/StandaloneStats",
            pickingMode = PickingMode.Ignore };
        stats.AddToClassList("items-standalone-stats");
        var details = new VisualElement { name = "Items/Description/StandaloneDetails",
            pickingMode = PickingMode.Ignore };
        details.AddToClassList("items-standalone-details");
        stats.Add(container.Q("Items/Description/BaseStats"));
        stats.Add(container.Q("item-description-mods"));
        var compare = container.Q("Items/Description/Compare");
        compare.RemoveFromHierarchy();
        // Children are copied to a list first, because moving them changes the live child
        // collection.
        foreach (var child in scroll.contentContainer.Children().ToList()) { details.Add(child); }
        // The description text moves to the top of the details column.
        descriptionLabel.RemoveFromHierarchy();
        details.Insert(0, descriptionLabel);
        body.Add(stats); body.Add(compare); body.Add(details);
        scroll.Add(body);
        descriptionPreview.style.display = DisplayStyle.None;
        // Clearing the key forces the next preview sync to measure again.
        previewKey = default;
    }

    /// <summary>Memoized compact preview; measurement runs only when its text-cap inputs change.</summary>
    private struct PreviewKey : System.IEquatable<PreviewKey>
    {
        public string Text;
        public float Width;
        public FontDefinition FontDefinition;
        public Font Font;
        public float Size, Scale;
        public FontStyle Style;
        /// <summary>
        /// A null text never counts as equal, so a default key always misses and forces a sync.
        /// </summary>
        public bool Equals(PreviewKey o) => Text != null && Text == o.Text && Width == o.Width &&
            Size == o.Size && Scale == o.Scale && FontDefinition.Equals(o.FontDefinition) &&
            Font == o.Font && Style == o.Style;
    }
    private PreviewKey previewKey;
    /// <summary>Fixed-height full-text preview; the absence of ellipsis means nothing is hidden.</summary>
    private void SyncDescriptionPreview()
    {
        // Shows the description in a fixed 44 px box and adds an ellipsis only when the full text
        // would be taller.
        if (descriptionPreview == null) { return; }
        // The standalone inspector and property-bound layouts own their own rows.
        if (inspectionReadOnly || Panel.ClassListContains("items-standalone-inspector") ||
            InventoryPresentation.IsPilot(Panel))
        {
            descriptionPreview.style.display = DisplayStyle.None;
            previewKey = default;
            return;
        }
        var resolved = descriptionPreview.resolvedStyle;
        var key = new PreviewKey
        {
            Text = descriptionLabel.text,
            Width = descriptionPreview.contentRect.width,
            FontDefinition = resolved.unityFontDefinition,
            Font = resolved.unityFont,
            Size = resolved.fontSize,
            Style = resolved.unityFontStyleAndWeight,
            // TextCore may publish zero scale before the panel's first render pass.
            Scale = descriptionPreview.panel?.scaledPixelsPerPoint ?? 0f
        };
        if (key.Equals(previewKey)) { return; }
        previewKey = key;
        ++previewSyncCount;
        var plain = StripTags(descriptionLabel.text);
        descriptionPreview.tooltip = descriptionLabel.text;
        descriptionPreview.style.display = string.IsNullOrEmpty(plain) ? DisplayStyle.None : DisplayStyle.Flex;
        var width = descriptionPreview.contentRect.width;
        // Before layout there is no width, so the full text is used; a later geometry change runs
        // this again with a real width and a new key.
        if (width <= 0f) { descriptionPreview.text = plain; return; }
        const float PreviewHeight = 44f;
        if (descriptionPreview.MeasureTextSize(plain, width, VisualElement.MeasureMode.AtMost, 0f,
                VisualElement.MeasureMode.Undefined).y <= PreviewHeight)
        {
            descriptionPreview.text = plain;
            return;
        }
        // Binary-search the longest plain-text prefix that fits together with an ellipsis.
        int low = 0, high = plain.Length;
        // For example, with 100 characters the first try is 50. If it fits, low becomes 50 and the
        // next try is 75; if not, high becomes 49 and the next try is 25. Rounding the midpoint up
        // keeps the loop moving forward.
        while (low < high)
        {
            var attempt = (low + high + 1) / 2;
            var candidate = plain.Substring(0, attempt).TrimEnd() + "…";
            if (descriptionPreview.MeasureTextSize(candidate, width, VisualElement.MeasureMode.AtMost, 0f,
                    VisualElement.MeasureMode.Undefined).y <= PreviewHeight)
            {
                low = attempt;
            }
            else { high = attempt - 1; }
        }
        // low can end at 0, leaving only the ellipsis.
        descriptionPreview.text = plain.Substring(0, low).TrimEnd() + "…";
    }

    private bool EffectivelyShown()
    {
        // False when the container is detached, or when it or any ancestor has display none in
        // either its inline or its resolved style.
        if (container == null || container.panel == null) { return false; }
        for (VisualElement node = container; node != null; node = node.hierarchy.parent)
        {
            if (node.style.display == DisplayStyle.None ||
                node.resolvedStyle.display == DisplayStyle.None) { return false; }
        }
        return true;
    }

    private void SyncWrappedLabelLayout()
    {
        // Per-frame pass while resumed. It sets each visible wrapping label's min-height to its
        // measured wrapped height plus padding and border, skipping labels whose inputs match the
        // last measurement.
        ++wrappedLayoutSyncCount;
        if (Panel == null || !wrappedLabelsBuilt || container.style.display == DisplayStyle.None) { return; }
        if (!EffectivelyShown())
        {
            ++wrappedLayoutHiddenSkips;
            return;
        }
        // The phone grid supplies these widths; manual min-heights belong to the row editor path.
        if (inspectionReadOnly || InventoryPresentation.IsPilot(Panel)) { return; }
        SyncDescriptionPreview();
        foreach (var label in wrappedLabels)
        {
            // The name, icon and action labels are sized elsewhere; hidden, empty and no-wrap
            // labels have nothing to wrap.
            if (label == nameLabel || icon.Contains(label) || actions.Contains(label) ||
                label.resolvedStyle.display == DisplayStyle.None ||
                string.IsNullOrEmpty(label.text) ||
                label.resolvedStyle.whiteSpace == WhiteSpace.NoWrap) { continue; }
            var width = label.contentRect.width;
            var fontSize = label.resolvedStyle.fontSize;
            var verticalChrome = label.resolvedStyle.paddingTop + label.resolvedStyle.paddingBottom +
                label.resolvedStyle.borderTopWidth + label.resolvedStyle.borderBottomWidth;
            if (width <= 0f || float.IsNaN(width) ||
                measuredWrappedLabels.TryGetValue(label, out var measured) &&
                measured.Text == label.text && measured.Width == width &&
                measured.FontSize == fontSize && measured.VerticalChrome == verticalChrome) { continue; }
            // Wrap at the current width, then add the vertical chrome.
            var height = Mathf.Ceil(label.MeasureTextSize(
                label.text, width, VisualElement.MeasureMode.AtMost, 0f, VisualElement.MeasureMode.Undefined).y + verticalChrome);
            // For example, 37.2 px of text plus 4 px of padding and border becomes a min-height of
            // 42.
            if (!float.IsNaN(height)) { label.style.minHeight = height; }
            measuredWrappedLabels[label] = (label.text, width, fontSize, verticalChrome);
        }
        SyncNameLayout();
    }

    /// <summary>Adds one finite, already-chromed line and invalidates the preview through its text key.</summary>
    private void AppendSellPrice(Inventory inventory, Item item)
    {
        var helper = inventory.ObjectHelper;
        var price = helper != null ? helper.getOwnedItemSellPrice(item, shownInstance) : null;
        if (!price.HasValue) { return; }
        AppendDescription(string.Format(inventory.LocalizeInventoryText(
            "ui.item.sell.price", "Sell price: {0}"), price.Value));
    }

    /// <summary>The same database lookup Inventory.Show relies on, even for items the player lacks.</summary>
    private static Item ResolveItem(int itemId)
    {
        var helper = ItemsGameData.Helper;
        return helper != null && helper.ItemDatabase != null ? helper.ItemDatabase.FetchItemByID(itemId) : null;
    }

    /// <summary>Match the locked Figma name contract against the compact rendered text box.</summary>
    private void SyncNameLayout()
    {
        // The tooltip is always refreshed; whether any layout work follows depends on the mode.
        nameLabel.tooltip = StripTags(nameLabel.text);
        if (inspectionReadOnly || InventoryPresentation.IsPilot(Panel)) { return; }
        var width = nameLabel.contentRect.width;
        if (width <= 0f || nameLabel.panel == null) { return; }
        // The standalone inspector gives the name its full wrapped height, writes it only when it
        // differs by more than 0.1 px to avoid a layout loop, and then sizes the standalone frame.
        if (Panel.ClassListContains("items-standalone-inspector"))
        {
            var height = Mathf.Ceil(nameLabel.MeasureTextSize(nameLabel.text, width,
                    VisualElement.MeasureMode.AtMost, 0, VisualElement.MeasureMode.Undefined).y +
                nameLabel.resolvedStyle.paddingTop + nameLabel.resolvedStyle.paddingBottom +
                nameLabel.resolvedStyle.borderTopWidth + nameLabel.resolvedStyle.borderBottomWidth);
            if (Mathf.Abs(nameLabel.resolvedStyle.height - height) > 0.1f)
            {
                nameLabel.style.height = height;
            }
            SyncStandaloneLayout();
            return;
        }
        var fontSize = nameLabel.resolvedStyle.fontSize;
        // Skips when the text, width and font size all match the last measurement.
        if (measuredName == nameLabel.text && Mathf.Abs(measuredNameWidth - width) < 0.1f &&
            measuredNameFont == fontSize) { return; }
        var measured = nameLabel.MeasureTextSize(StripTags(nameLabel.text), 0, VisualElement.MeasureMode.Undefined,
            0, VisualElement.MeasureMode.Undefined).x;
        // The name is measured on one line; wider than the label means a long name.
        var longName = measured > width;
        var resized = Panel.ClassListContains("item-description--long-name") != longName;
        Panel.EnableInClassList("item-description--long-name", longName);
        // Toggling the long-name class can change the font or the width, so measuring waits for
        // the next scheduler tick.
        if (resized) { nameLabel.schedule.Execute(SyncNameLayout); return; }
        if (longName)
        {
            // Cap the name at two lines; narrow layouts allow only one line when two exceed 40 px.
            var measuredTwo = Mathf.Ceil(nameLabel.MeasureTextSize(
                nameLabel.text, width, VisualElement.MeasureMode.AtMost, 0, VisualElement.MeasureMode.Undefined).y);
            // The height of two sample lines gives the two-line cap, for example 36 px. On narrow
            // panels, a cap above 40 px drops to the height of a single line.
            var measuredThree = Mathf.Ceil(nameLabel.MeasureTextSize(
                "Ag\nAg", 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).y);
            var limit = measuredThree;
            if (Panel.ClassListContains("item-description--narrow"))
            {
                limit = Mathf.Min(measuredThree, 40f);
                if (measuredThree > 40f)
                {
                    limit = Mathf.Ceil(nameLabel.MeasureTextSize("Ag", 0, VisualElement.MeasureMode.Undefined,
                        0, VisualElement.MeasureMode.Undefined).y);
                }
            }
            // For example, 54 px of wrapped text against a 36 px cap gives a height of 36.
            measuredTwo = Mathf.Min(measuredTwo, limit);
            if (Mathf.Abs(nameLabel.resolvedStyle.height - measuredTwo) > 0.1f)
            {
                nameLabel.style.height = measuredTwo;
            }
        }
        else if (nameLabel.style.height.keyword != StyleKeyword.Auto)
        {
            // Short names return to automatic height.
            nameLabel.style.height = StyleKeyword.Auto;
        }
        measuredName = nameLabel.text;
        measuredNameWidth = width;
        measuredNameFont = fontSize;
    }

    /// <summary>Sizes the standalone header and scroll area to fit within the frame.</summary>
    private void SyncStandaloneLayout()
    {
        // Fits the standalone panel into its frame. It sets the header to its row height plus
        // chrome, hides the stats column when it is empty, and caps the scroll so the header,
        // scroll and actions fit the frame's max height.
        if (!Panel.ClassListContains("items-standalone-inspector") || container.parent == null) { return; }
        // The frame is the container's grandparent.
        var frame = container.parent.parent;
        if (frame == null || frame.contentRect.height <= 0f) { return; }
        var header = Panel.Q("item-description-header");
        var titleBlock = header.Q<VisualElement>(null, "item-description-heading");
        var rowHeight = Mathf.Max(header.Q<VisualElement>(null, "items-inspector-icon-column").layout.height,
            titleBlock.layout.height);
        var headerHeight = Mathf.Ceil(rowHeight +
            header.resolvedStyle.paddingTop + header.resolvedStyle.paddingBottom +
            header.resolvedStyle.borderTopWidth + header.resolvedStyle.borderBottomWidth);
        if (Mathf.Abs(header.resolvedStyle.height - headerHeight) > 0.1f)
        {
            header.style.height = headerHeight;
        }
        var stats = Panel.Q("Items/Description/StandaloneStats");
        var hasVisibleStats = false;
        // A stats child counts only if it is displayed and has children.
        for (var i = 0; i < stats.childCount; i++)
        {
            if (stats[i].style.display != DisplayStyle.None && stats[i].childCount > 0)
            {
                hasVisibleStats = true;
                break;
            }
        }
        stats.style.display = hasVisibleStats ? DisplayStyle.Flex : DisplayStyle.None;
        // For example, a max height of 600 with 20 px of padding on each side leaves 560.
        var frameMax = frame.resolvedStyle.maxHeight.value -
            frame.resolvedStyle.paddingTop - frame.resolvedStyle.paddingBottom;
        var actionsHeight = actions.style.display == DisplayStyle.None
            ? 0f : actions.layout.height + actions.resolvedStyle.marginTop;
        // A half-row overflow is deliberately grown instead of becoming a one-row scrollbar.
        var desiredScroll = frameMax - Panel.resolvedStyle.paddingTop -
            Panel.resolvedStyle.paddingBottom - headerHeight -
            header.resolvedStyle.marginBottom - actionsHeight;
        if (float.IsNaN(desiredScroll)) { return; }
        container.Q<ScrollView>("item-description-scroll").style.maxHeight =
            Mathf.Max(0f, desiredScroll);
        var body = Panel.Q("Items/Description/StandaloneBody");
        // When the body still overflows by more than 1 px, the frame widens by 80 px, up to its
        // max width, so the text has room to reflow.
        if (body.layout.height > desiredScroll + 1f)
        {
            var maxWidth = frame.resolvedStyle.maxWidth.value;
            if (frame.layout.width < maxWidth)
            {
                frame.style.width = Mathf.Min(maxWidth, frame.layout.width + 80f);
            }
        }
        body.style.height = StyleKeyword.Auto;
        body.style.maxHeight = StyleKeyword.Null;
    }

    private bool Build()
    {
        // Loads and instantiates the template once, wires the scroll-cancel and attach/detach
        // handlers, caches named elements and sub-views, then inserts the dividers. A missing
        // asset logs an error and returns false, so every show fails until the asset exists.
        var asset = Resources.Load<VisualTreeAsset>(AssetName);
        if (asset == null)
        {
            Debug.LogError($"[ERROR][{nameof(ItemDescriptionView)}][{nameof(Build)}] {AssetName}.uxml not found.");
            return false;
        }
        container = asset.Instantiate();
        container.RegisterCallback<DetachFromPanelEvent>(_ => OnContainerDetach());
        container.RegisterCallback<AttachToPanelEvent>(_ => OnContainerAttach());
        Panel = container.Q<VisualElement>(PanelName);
        var descriptionScroll = container.Q<ScrollView>("item-description-scroll");
        // Wheel or pointer input cancels a pending restore, and scroller value changes can cancel
        // a pending reset.
        descriptionScroll.RegisterCallback<WheelEvent>(_ => CancelScrollRestore());
        descriptionScroll.RegisterCallback<PointerDownEvent>(_ => CancelScrollRestore(),
            TrickleDown.TrickleDown);
        descriptionScroll.verticalScroller.valueChanged += CancelScrollReset;
        descriptionScroll.horizontalScroller.valueChanged += CancelScrollReset;
        // The narrow class tracks whether the panel's root is under 1200 px wide; SyncNameLayout
        // reads it.
        Panel.RegisterCallback<GeometryChangedEvent>(_ => Panel.EnableInClassList("item-description--narrow",
            Panel.panel != null && Panel.panel.visualTree.layout.width < 1200f));
        icon = container.Q<VisualElement>("item-description-icon");
        nameLabel = container.Q<Label>("item-description-name");
        nameLabel.RegisterCallback<GeometryChangedEvent>(_ => SyncNameLayout());
        // The same wrapped-label heights used by editable inventory rows, but visible-only.
        wrappedLayoutSchedule = nameLabel.schedule.Execute(SyncWrappedLabelLayout).Every(0);
        // Created paused; UpdateWrappedLayoutSchedule resumes it while the panel is visible.
        wrappedLayoutSchedule.Pause();
        qualityLabel = container.Q<Label>("item-description-quality");
        enchantLabel = container.Q<Label>("item-description-enchant");
        descriptionLabel = container.Q<Label>("item-description-text");
        descriptionPreview = container.Q<Label>("Items/Description/Preview");
        descriptionPreview?.RegisterCallback<GeometryChangedEvent>(_ => SyncDescriptionPreview());
        actions = container.Q<VisualElement>(ActionsName);
        gold = new ItemDescriptionGoldView(container);
        preview = new ItemDescriptionPreviewView(container);
        // The localization binding calls RefreshLocalizedText as its callback.
        localization = new LocalizedVisualTree(container, RefreshLocalizedText);
        localization.Bind(container.Q<Label>(null, "items-inspector-enchant-label"), "ui.item.enchant", "Enchant");
        nameLabel.enableRichText = true;
        // Dividers are created once per build for these sections, in this order.
        foreach (var sectionName in new[] { "item-description-scroll", "Items/Description/Compare",
            "Items/Description/Section/Enchant", "Items/Description/Section/Set",
            "Items/Description/Section/Requirements", ActionsName })
        {
            AddDivider(sectionName);
        }
        return true;
    }

    /// <summary>Resumes listening and layout sync once the panel is attached again.</summary>
    private void OnContainerAttach()
    {
        // Kept-window listening resumes on every attach, even while the panel is hidden.
        ListenKeptWindow(true);
        // Only a visible, interactive panel restores listening.
        if (!inspectionReadOnly && container.style.display != DisplayStyle.None)
        {
            Listen(true);
        }
        UpdateWrappedLayoutSchedule();
    }

    private void OnContainerDetach()
    {
        // Detaching drops all subscriptions and pauses the per-frame pass; attaching restores
        // them.
        ListenKeptWindow(false);
        Listen(false);
        wrappedLayoutSchedule?.Pause();
    }

    private void ListenKeptWindow(bool on)
    {
        // Like Listen, this only subscribes or unsubscribes when the state changes.
        if (listeningKeptWindow == on) { return; }
        listeningKeptWindow = on;
        if (on)
        {
            KeptWindow.VisibilityChanged += OnKeptWindowChanged;
        }
        else
        {
            KeptWindow.VisibilityChanged -= OnKeptWindowChanged;
        }
    }

    private void OnKeptWindowChanged(VisualElement root, bool visible)
    {
        // Only windows that hold this panel affect its layout schedule.
        if (container == null || root == null || (root != container && !root.Contains(container))) { return; }
        UpdateWrappedLayoutSchedule();
    }

    private void UpdateWrappedLayoutSchedule()
    {
        // Runs one pass immediately on resume, so the layout catches up without waiting a frame.
        if (wrappedLayoutSchedule == null) { return; }
        if (container != null && container.panel != null && container.style.display != DisplayStyle.None &&
            !KeptWindow.IsHidden(container))
        {
            wrappedLayoutSchedule.Resume();
            SyncWrappedLabelLayout();
        }
        else { wrappedLayoutSchedule.Pause(); }
    }

    /// <summary>Clears the legacy tags block and adds the item level line for gear.</summary>
    private void ShowTags(Item item, Inventory inventory)
    {
        // The tags block is always cleared and hidden. Gear then gets a level line appended to the
        // header rows.
        var panel = container.Q<VisualElement>("Items/Description/Tags");
        if (panel != null)
        {
            panel.Clear();
            panel.style.display = DisplayStyle.None;
        }
        var column = container.Q<VisualElement>("Items/Description/HeaderRows");
        if (column == null || !Item.IsQualityGearSlot(item.useAs)) { return; }

        // Inventory.Show() composes Lv. and uses ui.item.level as the item budget.
        var prefix = ArmoryLocalizationHelper.LocalizeWithFallback("ui.item.level", "Lv.");
        // For example, a translated prefix without a trailing period gets one added.
        if (!prefix.EndsWith(".")) { prefix += "."; }
        var line = new VisualElement { name = "Items/Description/LevelLine", pickingMode = PickingMode.Ignore };
        line.AddToClassList("items-inspector-level-line");
        line.Add(ItemInspectorBlocks.StatIconElement("items_icon_level"));
        var level = new Label($"{prefix} {item.ItemLevel}") {
            name = "Items/Description/Level", pickingMode = PickingMode.Ignore };
        level.AddToClassList("items-inspector-level");
        line.Add(level);
        // The standalone inspector separates the level line from the earlier metadata with a
        // slash.
        if (Panel.ClassListContains("items-standalone-inspector"))
        {
            var separator = new Label("/") { pickingMode = PickingMode.Ignore };
            separator.AddToClassList("items-inspector-metadata-separator");
            column.Add(separator);
        }
        column.Add(line);
    }

    /// <summary>Marks smith-locked items as corrupted.</summary>
    private void ShowCorrupted(InventoryItem instance)
    {
        var column = container.Q<VisualElement>("Items/Description/HeaderRows");
        // Adds a corrupted marker when the smithing rules report the instance's metadata as
        // locked.
        if (column == null || instance == null || !SmithingRules.IsLocked(instance.meta_data)) { return; }
        var corrupted = new Label(ArmoryLocalizationHelper.LocalizeWithFallback("ui.item.corrupted", "Corrupted")) {
            name = "Items/Description/Corrupted",
            pickingMode = PickingMode.Ignore
        };
        corrupted.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.item.corrupted.tip", "Corrupted: no more smith work");
        corrupted.AddToClassList("items-inspector-level");
        corrupted.AddToClassList("items-inspector-corrupted");
        column.Add(corrupted);
    }

    // Same InventoryGridView tile the grid draws; the tile ignores picking.
    private void ShowIcon(Item item, InventoryItem instance, int modCount)
    {
        // The tile is rebuilt on every render. Read-only mode passes no lock check, so no lock
        // state is shown.
        icon.Clear();
        var inventory = ResolveInventory();
        var lockCheck = inspectionReadOnly || inventory == null
            ? null : new System.Func<int, bool>(uid =>
                inventory.locked_items_UID.Contains(uid));
        // The resolver returns the shown definition for its own id and asks the database for any
        // other id.
        var tile = InventoryGridView.BuildTile(instance, "Items/Description/Tile", id =>
            id == item.ItemID ? item : ResolveItem(id), lockCheck, null);
        if (inspectionReadOnly)
        {
            // Only bundles keep their count on a read-only tile.
            tile.AddToClassList("inspection-item-tile");
            if (!MaterialBoxes.TryGetBundle(item.ItemID, out _))
            {
                tile.Q<Label>(null, "items-tile-count")?.RemoveFromHierarchy();
            }
        }
        tile.AddToClassList("items-inspector-tile");
        tile.AddToClassList("inventory-pilot-tile");
        tile.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            InventoryTilePresentation.ApplyFlow(tile, true, false, false, null, 0f);
        });
        // The tile and all its descendants ignore picking and focus, so it is display-only.
        tile.pickingMode = PickingMode.Ignore;
        tile.Query<VisualElement>().ForEach(child => child.pickingMode = PickingMode.Ignore);
        tile.focusable = false;
        icon.Add(tile);
        InventoryTilePresentation.ApplyFlow(tile, true, false, false, null, 0f);

        // Enchant row next to the header.
        if (enchantLabel == null) { return; }
        // Enchant 0 means none, which gives null; FormatText turns that into empty text and the
        // row is hidden.
        var enchant = instance.enchants != 0
            ? ArmoryModTextHelper.ResolveEnchantName(instance.enchants) : null;
        enchantLabel.text = FormatText(enchant);
        var enchantIcon = enchantLabel.parent?.Q("Items/Description/EnchantIcon");
        if (enchantIcon != null && instance.enchants != 0) { StatIconCatalog.ApplyEnchant(enchantIcon, instance.enchants); }
        // The standalone inspector always hides the enchant row.
        enchantLabel.parent.style.display = Panel.ClassListContains("items-standalone-inspector") ||
            string.IsNullOrWhiteSpace(enchant) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    // One description line per mod, with its stat key.
    private static List<string> ModLines(Item item, InventoryItem instance, int season, List<string> keys)
    {
        // Builds one line per mod by calling the text helper with a list that holds only that mod
        // at its index and zeros elsewhere. For example, mods [4, 9] lead to calls with [4, 0] and
        // [0, 9]. Only the first returned line is kept, with its stat key; on any exception both
        // outputs come back empty.
        try
        {
            var seasonalSpirit = Inventory.ResolveDisplayTemperToken(instance.meta_data, season);
            var lines = new List<string>();
            if (instance.itemMods == null)
            {
                return lines;
            }

            for (var i = 0; i < instance.itemMods.Count; i++)
            {
                // The list has the same length as the real mod list, so index-based helpers see
                // the mod at its real position.
                var mods = new List<int>(new int[instance.itemMods.Count]) { [i] = instance.itemMods[i] };
                var optionalLines = ArmoryModTextHelper.BuildModDescriptionLines(
                    mods, item.ItemLevel, instance.quality, seasonalSpirit);
                // A key is added only together with a line, which keeps both lists index-aligned.
                if (optionalLines.Count > 0) { lines.Add(optionalLines[0]); keys.Add(ModKey(instance.itemMods[i])); }
            }
            return lines;
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning($"[WARNING][{nameof(ItemDescriptionView)}][{nameof(ModLines)}] item {item.ItemID}: {exception.Message}");
            keys.Clear();
            return new List<string>();
        }
    }

    private static string ModKey(int mod)
    {
        return StatIconCatalog.ModifierKey(mod);
    }

    /// <summary>Sanitizes localized text and removes inline sprite markup.</summary>
    internal static string FormatText(string text)
    {
        // Null or empty text becomes empty. Otherwise the text is sanitized and then stripped of
        // sprite tags, case-insensitively.
        return string.IsNullOrEmpty(text) ? string.Empty : SpriteTag.Replace(LocalizationManager.sanitizeString(text), string.Empty);
    }

    /// <summary>
    /// The key is its own fallback, so a missing translation shows the key itself.
    /// </summary>
    private static string Localize(string key) { return ArmoryLocalizationHelper.LocalizeWithFallback(key, key); }

    private static Inventory ResolveInventory()
    {
        return ItemsGameData.Inventory;
    }

    /// <summary>
    /// Matches any tag from &lt; to the next &gt;, including tags that are not color tags.
    /// </summary>
    private static readonly Regex ColorTag = new("<[^>]*>");
    private static readonly Regex SpriteTag = new("<sprite[^>]*>", RegexOptions.IgnoreCase);

    internal static bool ShouldHideActionButton(Button button)
    {
        // ActionButtonRects places the buttons named here last.
        return button.name == "Inventory/Detail/Expand" || button.name == ActionPrefix + "link" ||
            button.name == ActionPrefix + "lock" || button.name == ActionPrefix + "details";
    }
}
