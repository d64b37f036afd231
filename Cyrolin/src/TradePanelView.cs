/*
 * Builds and drives a UI Toolkit trade window: chat, bag and gold-entry side pages, local and
 * remote 24-slot offer grids, a quick item card, a details panel and an invitation dialog. User
 * actions reach the owner only through the route callback, as a verb ("cancel", "gold", "offer",
 * "confirm") plus an item or text. The owner pushes results back through SetOffers, SetBag,
 * SetState and the error methods. The grids dictionary keeps each grid's last item list, so
 * resizes, style changes and page switches can re-place tiles. Confirm does nothing until
 * BindConfirm is called, and SetViewport supplies all sizing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class TradePanelView : IDisposable
{
    const float SUMMARY_HEIGHT_FRACTION = .65f;
    readonly LocalizedVisualTree localization;
    readonly ObjectHelper helper;
    /// <summary>
    /// Receives each user action as (verb, item, text). Only "offer" passes an item, and only
    /// "gold" passes the typed text, unparsed.
    /// </summary>
    readonly Action<string, InventoryItem, string> route;
    readonly VisualElement window, sideHost, bagPage, goldPage, localGrid, remoteGrid,
        localFoot, remoteFoot, dialog, quickCard;
    readonly ScrollView bag;
    readonly Label localCount, remoteCount, localGold, remoteGold, localStatus, remoteStatus,
        error, balance, notice, partner, bundleLimit;
    readonly Button confirm, editGold, chatTab, bagTab;
    readonly TextField goldInput;
    readonly ItemQuickView quick;
    readonly ItemCardOutsidePress quickOutside;
    readonly ItemDetailsPanel itemDetails;
    /// <summary>
    /// Safe area in device pixels from the last SetViewport. PlaceGoldEditor compares keyboardCover
    /// against it, so the two share that pixel space.
    /// </summary>
    Rect panelSafePixels;
    /// <summary>
    /// panelScale stays 0 until SetViewport runs. keyboardCover stays 0 whenever the gold page is
    /// not showing.
    /// </summary>
    float panelScale, keyboardCover;
    InventoryItem selected;
    /// <summary>
    /// locked mirrors !canEditOffer from SetState and disables gold editing and the offer action.
    /// localConfirmed and confirmBlocked both feed CanConfirm.
    /// </summary>
    bool selectedOwned, locked, localConfirmed, confirmBlocked;
    /// <summary>
    /// Pointer id and ready offer revision captured when Confirm is pressed; -1 and null mean no
    /// press is recorded. A release confirms only if both still match.
    /// </summary>
    int confirmPointer = -1;
    int? pressedOfferRevision;

    /// <summary>
    /// Page that was showing when the current item was selected. RestoreCard returns to it after
    /// the full details panel closes.
    /// </summary>
    string selectionPage = "bag";
    /// <summary>
    /// Keyed by the bag content container, localGrid or remoteGrid. RefreshLayout walks these keys,
    /// so a grid is laid out only after FillGrid has stored it.
    /// </summary>
    readonly Dictionary<VisualElement, List<InventoryItem>> grids =
        new Dictionary<VisualElement, List<InventoryItem>>();

    public VisualElement Root { get; }
    public VisualElement ChatHost { get; }
    public event Action ChatHostChanged;
    string page = "bag";
    string currentGold = "0";
    public bool ChatVisible => page == "chat";
    public bool GoldVisible => page == "gold";
    /// <summary>
    /// Confirm is possible only while this side has not confirmed and the owner has not blocked it
    /// through SetConfirmBlocked.
    /// </summary>
    public bool CanConfirm => !localConfirmed && !confirmBlocked;
    public void SetConfirmBlocked(bool blocked)
    {
        // Skips redundant updates; otherwise re-evaluates the button against both flags.
        if (confirmBlocked == blocked) return;
        confirmBlocked = blocked;
        confirm.SetEnabled(CanConfirm);
    }

    /// <summary>
    /// Builds the whole tree once. Later lookups depend on the names trade-close, trade-set-gold
    /// and trade-bag-empty, so those names must stay.
    /// </summary>
    public TradePanelView(VisualElement document, ObjectHelper owner,
        Action<string, InventoryItem, string> callback)
    {
        helper = owner;
        route = callback;
        Root = document.Q("trade-root");
        localization = new LocalizedVisualTree(Root, RefreshTooltips);
        window = Element(Root, "trade-window", "trade-window");
        var header = Element(window, "trade-header", "trade-header");
        PanelWindowSizing.HeaderIdentity(Label(header, () => L("ui.trade.title", "Trade"), "trade-title"), "OpenBag");
        notice = Label(header, () => "", "trade-error");
        // The fixed 24 matches the slot count that FillGrid pads each offer grid to and that
        // LayoutGrid divides into rows.
        Label(header, () => String.Format(L("ui.trade.items.each", "{0} items each"), 24), "trade-count");
        confirm = Button(header, () => L("ui.trade.confirm", "Confirm"), "trade-confirm", null);
        var close = Button(header, () => "", "trade-close",
            () => route("cancel", null, null));
        close.tooltip = L("ui.trade.cancel", "Cancel trade");
        InventoryPresentation.BindFlowClose(close);
        var body = Element(window, "trade-body", "trade-body");
        body.style.flexBasis = 0f; body.style.flexShrink = 0f;
        var side = Element(body, "trade-side", "trade-side");
        var nav = Element(side, "trade-nav", "trade-nav");
        chatTab = Button(nav, () => L("ui.trade.chat", "Chat"), "trade-chat", () => ShowPage("chat"));
        bagTab = Button(nav, () => L("ui.trade.bag", "Your bag"), "trade-bag-tab", () => ShowPage("bag"));
        sideHost = Element(side, "trade-side-host", "trade-side-host");
        ChatHost = Element(sideHost, "trade-chat-host", "trade-page");
        // ChatHostChanged fires whenever the chat host's geometry settles, and also at the end of
        // every ShowPage call.
        ChatHost.RegisterCallback<GeometryChangedEvent>(_ => ChatHostChanged?.Invoke());
        Label(ChatHost, () => L("ui.trade.chat.unavailable", "Chat is unavailable."), "trade-note");
        bagPage = Element(sideHost, "trade-bag-page", "trade-page");
        bag = new ScrollView(ScrollViewMode.Vertical) { name = "trade-bag" };
        bag.AddToClassList("trade-bag");
        bag.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        bagPage.Add(bag);
        bag.contentContainer.style.flexShrink = 0f;
        Label(bagPage, () => L("ui.trade.select", "Select an item to see its details."), "trade-note")
            .name = "trade-bag-empty";
        goldPage = Element(sideHost, "trade-gold-page", "trade-page");
        Label(goldPage, () => L("ui.trade.offer.gold", "Offer gold"), "trade-title");
        balance = Label(goldPage, () => "", "trade-note");
        // maxLength 10 only limits how much can be typed; the text goes to route as is.
        goldInput = new TextField { name = "trade-gold-input", maxLength = 10 };
        goldInput.AddToClassList("trade-input");
        goldPage.Add(goldInput);
        goldInput.keyboardType = TouchScreenKeyboardType.NumberPad;
        error = Label(goldPage, () => "", "trade-error");
        // Any edit clears the previous message, both on the gold page and in the header notice.
        goldInput.RegisterValueChangedCallback(_ => ShowError(""));
        Button(goldPage, () => L("ui.trade.set.gold", "Set gold"), "trade-set-gold",
            () => route("gold", null, goldInput.value));
        Button(goldPage, () => L("ui.trade.back", "Back"), "trade-gold-back", () => ShowPage("bag"));
        // Return or keypad Enter submits the same way as the Set gold button. Stopping propagation
        // keeps the key from reaching other handlers.
        goldInput.RegisterCallback<KeyDownEvent>(e =>
        {
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
            {
                route("gold", null, goldInput.value);
                e.StopImmediatePropagation();
            }
        });
        var localBlock = Element(body, "trade-local", "trade-offer");
        var localHeading = Element(localBlock, "trade-local-heading", "trade-heading");
        Label(localHeading, () => L("ui.trade.your.offer", "Your offer"), "trade-name");
        localCount = Label(localHeading, () => "0", "trade-count");
        localGrid = Element(localBlock, "trade-local-grid", "trade-grid");
        localFoot = Element(localBlock, "trade-local-footer", "trade-footer");
        var localInfo = Element(localFoot, "trade-local-info", "trade-gold-info");
        localStatus = Label(localInfo, () => L("ui.trade.unconfirmed", "Not confirmed"), "trade-status");
        localGold = Label(localInfo, () => String.Format(L("ui.trade.gold", "Gold  {0}"), 0), "trade-gold");
        // Drops any bound error, then pre-fills the input with the last parsed local amount
        // without firing the change callback that would clear errors.
        editGold = Button(localFoot, () => L("ui.trade.edit", "Edit"), "trade-edit-gold", () =>
        {
            localization.Unbind(error);
            error.text = "";
            goldInput.SetValueWithoutNotify(currentGold);
            ShowPage("gold");
        });
        var remoteBlock = Element(body, "trade-remote", "trade-offer");
        var remoteHeading = Element(remoteBlock, "trade-remote-heading", "trade-heading");
        partner = Label(remoteHeading, () => "", "trade-name");
        remoteCount = Label(remoteHeading, () => "0", "trade-count");
        // Note shown beside the remote grid. It stays hidden until RefreshBundleLimits finds a
        // limit, and rich text is off so the notice text shows literally.
        bundleLimit = new Label { name = "trade-bundle-limit" };
        bundleLimit.enableRichText = false;
        bundleLimit.pickingMode = PickingMode.Ignore;
        bundleLimit.AddToClassList("trade-bundle-limit");
        bundleLimit.style.display = DisplayStyle.None;
        remoteBlock.Add(bundleLimit);
        remoteGrid = Element(remoteBlock, "trade-remote-grid", "trade-grid");
        remoteFoot = Element(remoteBlock, "trade-remote-footer", "trade-footer");
        var remoteInfo = Element(remoteFoot, "trade-remote-info", "trade-gold-info");
        remoteStatus = Label(remoteInfo, () => L("ui.trade.unconfirmed", "Not confirmed"), "trade-status");
        remoteGold = Label(remoteInfo, () => String.Format(L("ui.trade.gold", "Gold  {0}"), 0), "trade-gold");
        // Absolutely placed and hidden until ShowSelectedCard positions it over the selected tile.
        quickCard = Element(window, "Items/Card", "inv-card");
        quickCard.style.position = Position.Absolute;
        quickCard.style.height = Length.Percent(65f);
        quickCard.style.display = DisplayStyle.None;
        quick = new ItemQuickView(quickCard, null, new ItemQuickContext
        {
            ReadActions = ReadActions,
            Invoke = id =>
            {
                // The checks run again at invoke time, so an action read earlier cannot route an
                // offer that is no longer allowed.
                if (id != "trade" || !CanOffer() || locked) return false;
                route("offer", selected, null);
                return true;
            },
            OpenInfo = OpenFull,
            FetchItem = id => helper.ItemDatabase.FetchItemByID(id),
            IsLocked = IsLocked,
        });
        quick.Panel = true;
        // A press outside the open card hides it.
        quickOutside = new ItemCardOutsidePress(quickCard, () => quick.CardOpen, HideSelectedCard);
        itemDetails = new ItemDetailsPanel(window);
        // This is a static event. Dispose must remove the handler, or the delegate keeps this view
        // reachable.
        ItemsUiFlags.DetailedSlotsChanged += RefreshItemSlots;
        dialog = Element(Root, "trade-dialog-shade", "trade-dialog-shade");
        PopupBackdropSkin.Apply(Root);

        // Resolved-style changes cover live resizes that are not preceded by a
        // SetViewport() call.
        foreach (var grid in new[] { localGrid, remoteGrid })
        {
            grid.RegisterCallback<GeometryChangedEvent>(_ => LayoutGrid(grid, false));
        }
        // The bag is laid out again when its viewport resizes, because LayoutGrid sizes bag tiles
        // from the viewport width.
        bag.contentViewport.RegisterCallback<GeometryChangedEvent>(
            _ => LayoutGrid(bag.contentContainer, true));
        // Re-reads USS tokens such as --trade-tile-gap once styles resolve.
        Root.RegisterCallback<CustomStyleResolvedEvent>(_ => RefreshLayout());
        // Starts on the bag page with the invitation dialog hidden.
        ShowPage("bag");
        dialog.style.display = DisplayStyle.None;
    }
    /// <summary>
    /// Each call adds another pair of handlers, so call it once. The press is recorded in the
    /// trickle-down phase.
    /// </summary>
    public void BindConfirm(Func<int?> readyOfferRevision)
    {
        confirm.RegisterCallback<PointerDownEvent, Func<int?>>(
            RecordConfirmPress, readyOfferRevision, TrickleDown.TrickleDown);
        confirm.clickable.clickedWithEventInfo += e =>
        {
            // Null means no offer is ready, so both pointer releases and navigation submits are
            // ignored.
            var ready = readyOfferRevision();
            if (ready == null) return;
            // A release counts only from the pointer that pressed, and only if the ready revision
            // is unchanged. For example, a press at revision 7 followed by a release at 8 is
            // ignored. A match clears the stored revision, so one press confirms once.
            if (e is PointerUpEvent up)
            {
                if (up.pointerId != confirmPointer || ready != pressedOfferRevision) return;
                pressedOfferRevision = null;
            }
            else if (!(e is NavigationSubmitEvent)) return;
            route("confirm", null, null);
        };
    }
    void RecordConfirmPress(PointerDownEvent e, Func<int?> readyOfferRevision)
    {
        // Only left-button presses from the primary pointer are recorded; other presses leave the
        // earlier values in place.
        if (e.button != 0 || !e.isPrimary) return;
        confirmPointer = e.pointerId;
        pressedOfferRevision = readyOfferRevision();
    }

    static VisualElement Element(VisualElement parent, string name, string cls)
    {
        var e = new VisualElement { name = name };
        e.AddToClassList(cls);
        parent.Add(e);
        return e;
    }
    /// <summary>
    /// Text goes through the localization binder rather than being set directly.
    /// </summary>
    Label Label(VisualElement parent, Func<string> text, string cls)
    {
        var e = new Label();
        localization.Bind(e, text);
        e.AddToClassList(cls);
        parent.Add(e);
        return e;
    }
    Button Button(VisualElement parent, Func<string> text, string name, Action action)
    {
        var e = new Button(action) { name = name };
        localization.Bind(e, text);
        e.AddToClassList("trade-button");
        e.AddToClassList("ll-btn");
        e.AddToClassList("ll-v3-button");
        // Only the confirm, set-gold and accept buttons get the extra class.
        if (name == "trade-confirm" || name == "trade-set-gold" || name == "trade-accept")
            e.AddToClassList("ll-tab-selected");
        parent.Add(e);
        return e;
    }
    /// <summary>
    /// Returns the fallback when the resolved style does not define the custom property.
    /// </summary>
    float Token(string key, float fallback) =>
        Root.customStyle.TryGetValue(new CustomStyleProperty<float>(key), out var value) ? value : fallback;

    public void SetViewport(int width, int height, float scale, bool pc, Rect safe)
    {
        panelSafePixels = safe;
        panelScale = scale;
        Root.AddToClassList("trade-pc");
        float touch = UiScale.TouchFloor(scale);
        chatTab.style.minHeight = bagTab.style.minHeight = touch;
        confirm.style.minHeight = touch;
        Root.style.bottom = Root.style.right = StyleKeyword.Auto;
        // safe is treated as a bottom-up pixel rect: left is xMin and top is the gap above yMax,
        // both divided by scale. For example, height 1080, yMax 1040 and scale 2 give top 20.
        Root.style.left = safe.xMin / scale;
        Root.style.top = (height - safe.yMax) / scale;
        float safeW = safe.width / scale, safeH = safe.height / scale;
        // This must be set before the button loop, because SizeTradeButton reads TouchUnits.
        quick.TouchUnits = InventoryPresentation.TouchTargetSize(scale);
        // Every trade button has the same minimum target.
        Root.Query<Button>(null, "trade-button").ForEach(SizeTradeButton);
        goldInput.style.minHeight = quick.TouchUnits;
        localFoot.style.minHeight = remoteFoot.style.minHeight = quick.TouchUnits;
        Root.style.width = safeW; Root.style.height = safeH;
        PanelWindowSizing.Place(window, new Rect(0, 0, safeW, safeH), new Vector2(safeW, safeH));
        // If the keyboard is up, the gold editor is placed again against the new safe area.
        if (keyboardCover > 0f) PlaceGoldEditor();
        RefreshLayout();
    }
    void RefreshLayout()
    {
        // Only grids that already hold stored items are laid out. Invitation buttons are snapped
        // again as well, because the pixel scale may have changed.
        foreach (var grid in grids.Keys.ToList())
            LayoutGrid(grid, grid == bag.contentContainer);
        foreach (var button in dialog.Query<Button>().ToList()) LayoutInvitationTarget(button);
    }

    public void SetKeyboardCover(float cover)
    {
        // Outside the gold page any cover counts as 0, so the keyboard never moves the window on
        // other pages.
        var next = GoldVisible ? cover : 0f;
        if (keyboardCover == next) return;
        keyboardCover = next;
        PlaceGoldEditor();
    }

    void PlaceGoldEditor()
    {
        bool limited = keyboardCover > 0f;
        Root.EnableInClassList("trade-gold-keyboard", limited);
        // Page-bottom error text must not be hidden under the IME.
        error.style.top = limited ? quick.TouchUnits : StyleKeyword.Null;
        // Before SetViewport there is no scale, so only the class and the error offset change.
        if (panelScale <= 0f) return;
        float safeYMax = panelSafePixels.yMax;
        // The cover is clamped into the safe span. For example, yMin 0, yMax 1000, cover 400 and
        // scale 2 give a height of 300 and a window top of 150. The window height becomes the
        // smaller of 300 and StandardHeight.
        float top = Mathf.Clamp(keyboardCover, panelSafePixels.yMin, safeYMax);
        float height = (safeYMax - top) / panelScale;
        window.style.top = height * .5f;
        window.style.height = limited ? Mathf.Min(height, PanelWindowSizing.StandardHeight)
            : PanelWindowSizing.StandardHeight;
    }
    public void ShowPage(string value)
    {
        // Any open card or details panel closes on every call, even when the same page is shown
        // again.
        itemDetails.Hide();
        HideSelectedCard();
        bool openedBag = page != "bag" && value == "bag";
        // Leaving the gold page takes focus away from the input.
        if (GoldVisible && value != "gold") goldInput.Blur();
        page = value;
        if (!GoldVisible) SetKeyboardCover(0f);
        ChatHost.style.display = value == "chat" ? DisplayStyle.Flex : DisplayStyle.None;
        bagPage.style.display = value == "bag" ? DisplayStyle.Flex : DisplayStyle.None;
        goldPage.style.display = value == "gold" ? DisplayStyle.Flex : DisplayStyle.None;
        // The header notice hides on the gold page, where the error label shows the same text.
        notice.style.visibility = value == "gold" ? Visibility.Hidden : Visibility.Visible;
        chatTab.EnableInClassList("selected", value == "chat");
        bagTab.EnableInClassList("selected", value == "bag");
        // Bag layout is skipped while the bag is hidden, so on returning to it the tiles are
        // rebuilt from the stored list.
        if (openedBag && grids.TryGetValue(bag.contentContainer, out var bagItems))
            FillGrid(bag.contentContainer, bagItems, true);
        RefreshLayout();
        ChatHostChanged?.Invoke();
    }
    public void Select(InventoryItem item, bool owned)
    {
        if (item == null) return;
        // Showing the current page again closes any open card first. That page is remembered for
        // RestoreCard.
        var page = this.page;
        ShowPage(page);
        selected = item; selectedOwned = owned; selectionPage = page;
        ShowSelectedCard();
    }
    /// <summary>
    /// Only a bag item that is still in the inventory, not already in the local offer (compared by
    /// unique id), not locked and tradeable by quality can be offered.
    /// </summary>
    bool CanOffer() =>
        selected != null && selectedOwned
        && helper.Inventory.InventoryList.Contains(selected)
        && (!grids.TryGetValue(localGrid, out var localOffer)
            || localOffer.All(i => i.itemUniqueID != selected.itemUniqueID))
        && !IsLocked(selected.itemUniqueID)
        && Inventory.IsItemTradeableByQuality(selected, helper.ItemDatabase.FetchItemByID(selected.itemID));
    /// <summary>
    /// The action is listed whenever the item can be offered, but it is enabled only while offer
    /// editing is allowed.
    /// </summary>
    List<ItemActionState> ReadActions() =>
        CanOffer()
        ? new List<ItemActionState> { new ItemActionState("trade", L("ui.trade.offer.item", "Offer item"), !locked) }
        : new List<ItemActionState>();
    void ShowSelectedCard()
    {
        if (selected == null) return;
        RefreshBundleLimits();
        // Anchors the card to the selected tile: the bag or local grid depending on ownership,
        // then the remote grid, and otherwise the side host.
        var owner = (selectedOwned ? bag.contentContainer : localGrid)
                        .Q<Button>("trade-item-" + selected.itemUniqueID)
                    ?? remoteGrid.Q<Button>("trade-item-" + selected.itemUniqueID);
        quick.ShowCard(ItemQuickData.Build(helper.ItemDatabase.FetchItemByID(selected.itemID),
            selected, helper.Inventory), owner ?? sideHost, window);
        // Replaces the card's help button with a close button at the same index in the same
        // parent.
        var info = quickCard.Q<Button>("Items/Detail/Help");
        var parent = info.parent; int slot = parent.IndexOf(info);
        info.RemoveFromHierarchy();
        var close = new Button(HideSelectedCard)
        {
            name = "trade-item-card-close",
            tooltip = L("ui.close", "Close")
        };
        parent.Insert(slot, close); InventoryPresentation.BindFlowClose(close, parent);
        quickCard.Query<Label>(null, "inv-label").ForEach(label => label.style.whiteSpace = WhiteSpace.Normal);
        var trade = quickCard.Q("Items/Detail/Icon"); if (trade != null) trade.name = "Items/Card/Tile";
        ItemQuickPlacement.Open(quickCard, owner ?? sideHost, window);
        ItemsUiHost.SetMenuVisible(quickCard, true);
        quickOutside.Watch();
    }
    void HideSelectedCard()
    {
        ItemQuickPlacement.Close(quickCard);
        ItemsUiHost.SetMenuVisible(quickCard, false);
        quickCard.style.display = DisplayStyle.None;
    }
    /// <summary>
    /// Handler for the static slot-detail flag. It relays out the grids and rebuilds whichever of
    /// the card or details panel is open.
    /// </summary>
    void RefreshItemSlots()
    {
        RefreshLayout();
        if (quick.CardOpen) ShowSelectedCard();
        if (itemDetails.IsOpen) OpenFull();
    }
    void RestoreCard()
    {
        ShowPage(selectionPage); ShowSelectedCard();
    }
    /// <summary>
    /// The card is hidden while the details show; RestoreCard reopens it on the page where the item
    /// was selected.
    /// </summary>
    void OpenFull()
    {
        if (selected == null) return;
        HideSelectedCard();
        itemDetails.Show(
            ItemQuickData.Build(helper.ItemDatabase.FetchItemByID(selected.itemID),
                selected, helper.Inventory), quick, RestoreCard);
    }
    public void SetOffers(IList<InventoryItem> local, IList<InventoryItem> remote)
    {
        // A selection made from an offer grid is dropped when neither new list holds an item equal
        // to it by ==. Bag selections are kept.
        if (selected != null && !selectedOwned && !local.Any(item => item == selected)
            && !remote.Any(item => item == selected))
        {
            itemDetails.Hide();
            HideSelectedCard();
            selected = null;
        }
        FillGrid(localGrid, local, false);
        FillGrid(remoteGrid, remote, false);
        RefreshBundleLimits();
        quick.RefreshActions();
        localization.Bind(localCount, () => local.Count.ToString());
        localization.Bind(remoteCount, () => remote.Count.ToString());
    }
    public void SetBag(IEnumerable<InventoryItem> items)
    {
        var list = items.ToList();
        FillGrid(bag.contentContainer, list, true);
        quick.RefreshActions();
        // The bag note switches between the empty-bag text and the selection hint depending on the
        // list size.
        localization.Bind(Root.Q<Label>("trade-bag-empty"), () => list.Count == 0
            ? L("ui.trade.empty", "No items in your bag.")
            : L("ui.trade.select", "Select an item to see its details."));
    }
    void FillGrid(VisualElement grid, IList<InventoryItem> items, bool owned)
    {
        // Refresh the grid's item list before rebuilding tiles. Size changes
        // elsewhere relayout from this stored state.
        grids[grid] = items.ToList();
        grid.Clear();
        // The bag shows exactly its items. Offer grids always get 24 slots, so 3 items are
        // followed by 21 empty placeholders.
        int count = owned ? items.Count : 24;
        for (int n = 0; n < count; n++)
        {
            if (n >= items.Count)
            {
                Element(grid, "trade-empty-" + n, "trade-empty-slot");
                continue;
            }
            var item = items[n];
            // Bag and local-offer tiles show lock state; remote tiles do not.
            var button = BuildItemSlot(item, "trade-item-" + item.itemUniqueID, grid != remoteGrid);
            // Only incoming bundle tiles carry the limit badge.
            if (grid == remoteGrid && MaterialBoxes.TryGetBundle(item.itemID, out _))
            {
                var badge = new Label { name = "trade-bundle-limit-badge", pickingMode = PickingMode.Ignore };
                badge.AddToClassList("trade-bundle-limit-badge");
                button.Add(badge);
            }
            // SetOffers passes owned false for both offer grids, so local-offer tiles select as
            // not owned and only bag tiles can be offered.
            button.clicked += () => Select(item, owned);
            grid.Add(button);
        }
        LayoutGrid(grid, owned);
    }

    // Shows the material limit of incoming bundles as a badge and tooltip on the
    // tile and as a note beside the grid.
    internal void RefreshBundleLimits()
    {
        string grid = null, tooltip = null;
        if (grids.TryGetValue(remoteGrid, out var offer))
        {
            for (int i = 0; i < offer.Count; i++)
            {
                var item = offer[i];
                if (!MaterialBoxes.TryGetBundle(item.itemID, out var data)) continue;
                // This relies on FillGrid adding item tiles first and in list order, so child i is
                // offer item i. Only bundle tiles carry a badge.
                var tile = remoteGrid[i];
                var badge = tile.Q<Label>("trade-bundle-limit-badge");
                var value = MaterialLimitNotice.For(helper, data, MaterialBoxes.SizeOf(item.itemID));
                badge.style.display = value == null ? DisplayStyle.None : DisplayStyle.Flex;
                badge.text = value == null ? "" : L("ui.trade.bundle.limit", "Limit");
                tile.tooltip = value;
                // grid keeps the first non-null limit. The note prefers the selected bundle's
                // limit and is hidden when no bundle has a limit.
                grid ??= value;
                if (item == selected) tooltip = value;
            }
        }
        bundleLimit.text = tooltip ?? grid ?? "";
        bundleLimit.style.display = grid == null ? DisplayStyle.None : DisplayStyle.Flex;
    }

    /// <summary>
    /// Lock state is looked up by unique id, not by item id.
    /// </summary>
    bool IsLocked(int uid) => helper.Inventory.locked_items_UID.Contains(uid);

    Button BuildItemSlot(InventoryItem item, string name, bool local)
    {
        var button = InventoryGridView.BuildTile(item, name, helper.ItemDatabase.FetchItemByID,
            local ? (Func<int, bool>)IsLocked : null);
        button.AddToClassList("items-bag-tile");
        return button;
    }

    void LayoutGrid(VisualElement grid, bool isBag)
    {
        // Hidden pages report zero bounds; ShowPage lays out the visible page.
        if (isBag && page != "bag") return;
        // Bag tiles are sized from the scroll viewport, offer tiles from the grid itself; an
        // unresolved or zero width skips the pass.
        float width = isBag ? bag.contentViewport.contentRect.width : grid.contentRect.width;
        if (!float.IsFinite(width) || width <= 0f) return;
        float gap = Token("--trade-tile-gap", 4f);
        // The bag uses 3 columns. Offer grids use 6 unless a sixth of the width minus five gaps is
        // below the touch size. Width 300 and gap 4 give 46.7, so with TouchUnits 48 there are 5
        // columns and 5 rows.
        int columns = isBag ? 3 : (width - 5f * gap) / 6f < quick.TouchUnits ? 5 : 6;
        int rows = Mathf.CeilToInt(24f / columns);
        // Continuing the example, the tile is (300 − 16) / 5 = 56.8. Offer tiles are then also
        // capped so that all rows fit the grid height.
        float tile = (width - gap * (columns - 1)) / columns;
        if (!isBag) tile = Mathf.Min(tile, (grid.contentRect.height - (rows - 1) * gap) / rows);
        if (!float.IsFinite(tile) || tile <= 0f) return;
        // Snap the tile size to device pixels.
        float scale = grid.panel?.scaledPixelsPerPoint ?? 1f;
        if (scale <= 0f) scale = 1f;
        // At scale 2, 56.8 floors to 56.5. The gap rounds to 8 device pixels, never less than 1,
        // so the step is 60.5.
        tile = Mathf.Floor(tile * scale) / scale;
        float step = tile + Mathf.Max(1f, Mathf.Round(gap * scale)) / scale;
        Vector2 origin = grid.worldBound.position * scale;
        // x and y shift the tiles so that the grid's world origin lands on a whole device pixel.
        float x = (Mathf.Round(origin.x) - origin.x) / scale;
        float y = (Mathf.Round(origin.y) - origin.y) / scale;
        // Center the tiles horizontally on whole device pixels.
        float dx = Mathf.Floor((width - (tile * columns + (step - tile) * (columns - 1))) / 2f * scale) / scale + x;
        int count = 0;
        foreach (var child in grid.Children())
        {
            if (child is Button)
            {
                child.style.width = tile;
                InventoryTilePresentation.ApplyFlow(child, true, false, false);
            }
            InventoryPresentation.Box(child, dx + count % columns * step, y + (count / columns) * step, tile, tile);
            count++;
        }
        // The bag grid's height comes from its row count: 7 items in 3 columns at step 60.5 give 3
        // rows, or 181.5.
        if (isBag) grid.style.height = Mathf.Ceil(count / (float)columns) * step;
    }
    public void SetState(string name, bool localLocked, bool remoteLocked,
        string localAmount, string remoteAmount, long gold, bool canEditOffer)
    {
        // Accepts thousands separators in the current culture, so "1,250" in an English culture
        // becomes "1250" for the Edit pre-fill. On failure the previous value stays.
        if (int.TryParse(localAmount, NumberStyles.Integer |
                NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var g))
            currentGold = g.ToString();
        localization.Bind(partner, () =>
            String.Format(L("ui.trade.partner.offer", "{0}’s offer"), name));
        partner.tooltip = partner.text;
        localization.Bind(localStatus, () => localLocked ? L("ui.trade.confirmed", "Confirmed") : L("ui.trade.unconfirmed", "Not confirmed"));
        localization.Bind(remoteStatus, () => remoteLocked ? L("ui.trade.confirmed", "Confirmed") : L("ui.trade.unconfirmed", "Not confirmed"));
        // locked drives the offer action, Edit and Set gold below. localConfirmed drives
        // CanConfirm and the Waiting text.
        locked = !canEditOffer; localConfirmed = localLocked;
        localization.Bind(confirm, () => localLocked ? L("ui.trade.waiting", "Waiting…") : L("ui.trade.confirm", "Confirm"));
        confirm.SetEnabled(CanConfirm);
        quick.RefreshActions();
        editGold.SetEnabled(!locked);
        Root.Q<Button>("trade-set-gold").SetEnabled(!locked);
        localization.Bind(localGold, () => String.Format(L("ui.trade.gold", "Gold  {0}"), localAmount));
        localization.Bind(remoteGold, () => String.Format(L("ui.trade.gold", "Gold  {0}"), remoteAmount));
        localization.Bind(balance, () =>
            String.Format(L("ui.trade.available.gold", "Available gold: {0}"), gold.ToString("N0")));
    }
    public void ShowError(string value)
    {
        // Unbinds both labels before writing, so a resolver set by ShowLocalizedError no longer
        // drives them.
        localization.Unbind(error);
        localization.Unbind(notice);
        error.text = value;
        notice.text = value;
        notice.tooltip = value;
    }
    public void ShowInvitation(string name, Action accept, Action decline)
    {
        HideSelectedCard(); itemDetails.Hide();
        // The trade window must not peek from under the modal overlay.
        window.style.display = DisplayStyle.None;
        // The dialog is cleared and rebuilt on every call, so only one invitation is ever shown.
        localization.Unbind(dialog);
        dialog.Clear();
        dialog.style.display = DisplayStyle.Flex;
        var invitation = Element(dialog, "trade-invitation", "trade-dialog");
        Label(invitation, () => L("ui.trade.request", "Trade request"), "trade-title");
        Label(invitation, () => String.Format(L("ui.trade.invite", "{0} wants to trade with you."), name), "trade-note");
        var actions = Element(invitation, "trade-invitation-actions", "trade-dialog-actions");
        var decisions = new[]
        {
            Button(actions, () => L("ui.trade.decline", "Decline"), "trade-decline", decline),
            Button(actions, () => L("ui.trade.accept", "Accept"), "trade-accept", accept)
        };
        foreach (var button in decisions)
        {
            SizeTradeButton(button);
            // The touch height is snapped again each time the button's geometry settles.
            button.RegisterCallback<GeometryChangedEvent>(_ => LayoutInvitationTarget(button));
        }
    }
    // Apply the shared target on every axis, including hierarchies created after setup.
    void SizeTradeButton(Button button)
    {
        // Does nothing for the close button or before TouchUnits is set. At 48 or less the inline
        // minimum is cleared, so the stylesheet decides the size.
        if (button.name == "trade-close" || quick.TouchUnits <= 0f) return;
        button.style.minWidth = button.style.minHeight = quick.TouchUnits > 48f
            ? quick.TouchUnits : StyleKeyword.Null;
    }
    static void LayoutInvitationTarget(Button button)
    {
        float scale = button.panel?.scaledPixelsPerPoint ?? 0f;
        float touch = button.resolvedStyle.minHeight.value;
        if (scale <= 0f || !float.IsFinite(touch) || touch <= 0f) return;
        // Keep the touch target even after fractional CSS positions are snapped.
        float height = Mathf.Ceil(touch * scale) / scale;
        button.style.height = button.style.minWidth = height;
    }

    static string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);

    // Called by LocalizedVisualTree.
    void RefreshTooltips()
    {
        Root.Q<Button>("trade-close").tooltip = L("ui.trade.cancel", "Cancel trade");
        partner.tooltip = partner.text;
        notice.tooltip = notice.text;
        // Bundle notices and an open card are rebuilt so that their text follows the new language.
        RefreshBundleLimits();
        if (quick.CardOpen) ShowSelectedCard();
    }
    public void ShowLocalizedError(Func<string> resolve)
    {
        // Both labels follow the resolver from now on, whereas the tooltip is copied only once
        // here.
        localization.Bind(error, resolve);
        localization.Bind(notice, resolve);
        notice.tooltip = notice.text;
    }
    public void Dispose()
    {
        // Detaches from the static event before tearing down the card, the bindings and the
        // details panel.
        ItemsUiFlags.DetailedSlotsChanged -= RefreshItemSlots;
        HideSelectedCard();
        localization.Dispose(); itemDetails.Dispose();
    }
    public void Open()
    {
        // Shows the trade window instead of the invitation, clears the notice and starts on the
        // bag page.
        dialog.style.display = DisplayStyle.None; window.style.display = DisplayStyle.Flex;
        Root.style.display = DisplayStyle.Flex; localization.Unbind(notice); notice.text = "";
        ShowPage("bag");
    }
    public void Close()
    {
        // Clears keyboard placement, any pending Confirm press and the selection. The invitation
        // dialog is left as it is; Open hides it.
        SetKeyboardCover(0f);
        pressedOfferRevision = null;
        HideSelectedCard(); itemDetails.Hide();
        selected = null;
        Root.style.display = DisplayStyle.None;
    }
}
