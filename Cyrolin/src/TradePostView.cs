/*
 * Builds the trade post's UI Toolkit visuals for two jobs: a backpack view on the sell tab and
 * modal dialogs drawn into an overlay. The backpack is created once and kept in retainedBag.
 * RenderBag re-attaches it to body and redraws only when the bag contents, bound flags, touch size
 * or detail setting changed. RetainBag detaches it again. RenderDialog clears the overlay and
 * picks a builder from model.Dialog. Each builder uses Dialog() to make a panel with a header, a
 * content area and a button row, and wires its buttons to model calls such as Dismiss, ConfirmBuy,
 * ConfirmRemove, SetDraft and SellConfirm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;
public sealed partial class TradePostView {
  /// <summary>
  /// Container that outlives renders. RetainBag removes it from the hierarchy and RenderBag adds it
  /// back to body, so the backpack and its menu are built only once.
  /// </summary>
  private VisualElement retainedBag;
  private InventoryBackpackView backpack;
  private InventoryMenuPopup bagMenu;
  /// <summary>
  /// Snapshot of the last bag passed to backpack.Render. It stays null until the first render,
  /// which forces that first draw.
  /// </summary>
  private InventoryItem[] bagItems;
  /// <summary>
  /// Bound flag for each bagItems entry, in the same order. It lets a change in lock state alone
  /// trigger a redraw.
  /// </summary>
  private bool[] bagBound;
  private bool bagDetailedSlots;
  /// <summary>
  /// Last touch floor applied to the expand slot. Zero means no inline minimum size was set.
  /// </summary>
  private float bagTouchUnits;
  /// <summary>
  /// Becomes true only after ResolveFilterAccount resumes a session for the same player.
  /// FilterAccountIdentity passes it on.
  /// </summary>
  private bool filterFirebaseReady;
  private bool disposed;
  /// <summary>
  /// Local player object captured when filter account resolution began. FilterAccountIdentity
  /// passes it on.
  /// </summary>
  private GameObject filterAccountPlayer;
  private readonly LocalizedVisualTree localization;
  private readonly TradePostModel model;
  private readonly ObjectHelper helper;
  private readonly Action close;
  private readonly VisualElement window, tabs, opbar, toolbar, body, overlay,
    menuLayer, mailBadge;
  private readonly Label gold, gems, notice;
  private readonly Button closeButton, mailButton, helpButton;
  private readonly ItemPopupHost itemPopup;
  private bool fullFromDialog;
  private string itemAnchorName;
  private TextField keyed;
  private bool pc, laptop, narrowOrders;
  private float densityDpi;
  /// <summary>
  /// Height used for order-style dialogs on phone layouts, as a percent of the panel.
  /// </summary>
  private const float PhoneSafeHeightPercent = 98f;
  private int phoneFloorUnits;
  private IVisualElementScheduledItem noticeTimer;
  private IVisualElementScheduledItem renderTimer;
  private bool rendering, renderAgain, popupPrepared;
  private TradeTab popupTab;
  private TradeDialog popupDialog;
  private VisualElement retainedListings;
  private TradeSearchResult renderedResults;
  private string renderedSearch;
  private bool renderedBusy;
  private long renderedListingLock;
  private bool renderedDetailedSlots;
  public Action RefreshNotice;
  /// <summary>
  /// Closes the bag menu unless selling is still possible: Sell tab, not viewing own listings,
  /// market server on, and no ban text.
  /// </summary>
  private void RetainBag() {
    retainedBag.RemoveFromHierarchy();
    if (model.Tab != TradeTab.Sell || model.SellMine ||
        !model.Account.MarketServer || !string.IsNullOrEmpty(model.Account.BanText)) bagMenu?.Close();
  }
  /// <summary>
  /// Creates the backpack on first call and wires its callbacks to the model. Later calls only
  /// re-attach it and apply whatever changed since the previous render.
  /// </summary>
  private void RenderBag(List<InventoryItem> bag, InventoryItem selected, bool pending) {
    if (backpack == null) {
      bagMenu = new InventoryMenuPopup(retainedBag);
      backpack = new InventoryBackpackView(model.Def, uid => model.Account.Bound.Contains(uid), bagMenu,
        FilterAccountIdentity);
      backpack.ItemTapped = (item, tile) => {
        // Taps on empty tiles, and taps while a List operation is locked, do nothing.
        if (item == null || model.Locked(TradeOpKind.List)) return;
        model.SelectBag(item.itemUniqueID);
        backpack.SetSelected(item);
        OpenItem(item, tile, true);
      };
      backpack.SelectionHidden = () => itemPopup.Hide();
      // After the backpack changes its view, the highlight is reset from model.ListItem and any
      // open item popup is hidden.
      backpack.ViewChanged = () => {
        backpack.SetSelected(model.ListItem);
        itemPopup.Hide();
      };
      // Inserted at index 0 so the footer that Foot appends next stays below the backpack.
      retainedBag.Insert(0, backpack.Root);
      Foot(retainedBag, () => TradePostText.Get("ui.tradepost.text.locked.items.are.bound", "Locked items are bound"));
      // Passes this backpack instance so a late async result can tell whether it is still current.
      ResolveFilterAccount(backpack);
    }
    body.Add(retainedBag);
    backpack.Phone = true;
    // On phone layouts the touch floor becomes the minimum size. Otherwise 0, which clears the
    // inline size below.
    float touch = PhoneFloor ? UiScale.TouchFloor(panelScale) : 0f;
    if (!Mathf.Approximately(touch, bagTouchUnits)) {
      bagTouchUnits = touch;
      MenuTextStyles.Attach(retainedBag);
      var expand = backpack.Root.Q<Button>("Items/Inventory/ExpandSlot");
      // StyleKeyword.Null drops the inline minimum so the stylesheet value applies again.
      expand.style.minHeight = expand.style.minWidth = touch > 0f
        ? new StyleLength(touch)
        : new StyleLength(StyleKeyword.Null);
    }
    // Redraws when the item sequence differs from the snapshot, or when any item's bound state
    // flipped while the items stayed the same. Selection is passed as null here and reapplied by
    // SetSelected after.
    if (bagItems == null || !bag.SequenceEqual(bagItems) ||
        !bag.Select(i => model.Account.Bound.Contains(i.itemUniqueID)).SequenceEqual(bagBound)) {
      bagItems = bag.ToArray();
      bagBound = bag.Select(i => model.Account.Bound.Contains(i.itemUniqueID)).ToArray();
      backpack.Render(bag, null, TradePostRules.BagCap);
    }
    // The detail flag is global, so it is compared with the last value this view applied.
    if (bagDetailedSlots != ItemsUiFlags.DetailedSlots) {
      bagDetailedSlots = ItemsUiFlags.DetailedSlots;
      backpack.RefreshPresentation();
    }
    backpack.SetSelected(selected);
    // While an operation is pending the whole backpack is disabled and its menu closed, so no
    // second action can start.
    backpack.Root.SetEnabled(!pending);
    if (pending) bagMenu.Close();
  }
  private string FilterAccountIdentity() => ClientPreferences.ResolveFilterAccount(helper,
    filterFirebaseReady, filterAccountPlayer);
  /// <summary>
  /// Runs only for firebase logins. After the await it stops if the view was disposed, the local
  /// player changed, or no user came back. It refreshes only if the backpack has not been replaced.
  /// A failure is logged and filterFirebaseReady stays false.
  /// </summary>
  private async void ResolveFilterAccount(InventoryBackpackView currentBackpack) {
    if (helper == null || helper.LocalPlayerObject == null ||
        helper.login_method_used != ObjectHelper.login_type.firebase) return;
    var player = helper.LocalPlayerObject;
    filterAccountPlayer = player;
    try {
      var user = await FirebaseAuthService.ResumeSessionAsync();
      if (disposed || helper.LocalPlayerObject != player || user == null) return;
      filterFirebaseReady = true;
      if (backpack == currentBackpack) backpack.RefreshUpgradeComparison();
    } catch (Exception) {
      Debug.LogWarning("[WARNING][TradePostView] Account identity unavailable for bag filter settings.");
    }
  }
  /// <summary>
  /// Closes the bag menu when the root is hidden through display:none. Other geometry changes are
  /// ignored.
  /// </summary>
  private void OnBagVisibilityChanged(GeometryChangedEvent evt) {
    if (Root.style.display != DisplayStyle.None) return;
    bagMenu?.Close();
  }
  /// <summary>
  /// Unbinds localization before clearing so the old elements lose their text bindings.
  /// </summary>
  private void RenderDialog() {
    localization.Unbind(overlay);
    overlay.Clear(); CloseMenu();
    // SellPick keeps the item popup open because that dialog opens it to inspect the chosen match.
    if (model.Dialog != TradeDialog.None && model.Dialog != TradeDialog.SellPick) itemPopup.Hide();
    switch (model.Dialog) {
      case TradeDialog.Confirm: ConfirmBuy(); break;
      case TradeDialog.Filters: FilterDialog(); break;
      case TradeDialog.Remove: RemoveDialog(); break;
      case TradeDialog.SellPick: SellPick(); break;
      case TradeDialog.SellConfirm: case TradeDialog.SellGone: SellConfirm(); break;
      case TradeDialog.CancelOrder: CancelDialog(); break;
      case TradeDialog.NewOrder: NewOrderDialog(); break;
      case TradeDialog.MailLink: MailLinkDialog(); break;
      case TradeDialog.Mailbox: MailboxDialog(); break;
    }
    // A builder that finds nothing to show adds no panel. In that case the overlay stays hidden
    // and a non-None dialog state is dismissed.
    bool open = overlay.childCount > 0;
    Show(overlay, open);
    Root.EnableInClassList("tp-dialog-open", open);
    BugReportPanelController.PlacementTreeChanged(overlay);
    if (!open && model.Dialog != TradeDialog.None) model.Dismiss();
  }
  /// <summary>
  /// Builds the shared dialog frame in the overlay. cls adds extra classes separated by spaces. The
  /// content and button containers come back through out parameters.
  /// </summary>
  private VisualElement Dialog(Func<string> title, string cls, out VisualElement content,
      out VisualElement buttons) {
    var panel = El(overlay, "tp-dialog" + (cls == null ? "" : " " + cls));
    panel.name = "tp-dialog";
    // Order dialogs are placed at the full root size. On phone layouts their height is then
    // limited to PhoneSafeHeightPercent.
    if (panel.ClassListContains("tp-dialog-order")) {
      var full = new Vector2(Root.style.width.value.value, Root.style.height.value.value);
      PanelWindowSizing.PlaceImmediate(panel, new Rect(Vector2.zero, full), full);
      if (PhoneFloor) panel.style.height = Length.Percent(PhoneSafeHeightPercent);
    }
    var head = El(panel, "tp-dialog-head");
    head.Add(T(title, "tp-dialog-title"));
    var close = new Button(model.Dismiss) { name = "tp-dialog-close",
      tooltip = TradePostText.Get("ui.tradepost.text.close", "Close") };
    head.Add(close);
    BindTip(close, () => TradePostText.Get("ui.tradepost.text.close", "Close"));
    // Desktop passes 0 dpi. The final hit size is the larger of the computed value and the header
    // and hit tokens, each defaulting to 76.
    float closeHit = InventoryPresentation.LayoutClose(close, panelScale,
      pc ? 0f : densityDpi, 52f);
    close.style.height = Mathf.Max(closeHit, Token("--tp-header-n", 76f));
    close.style.width = Mathf.Max(closeHit, Token("--tp-hit-n", 76f));
    content = El(panel, "tp-dialog-content");
    buttons = El(panel, "tp-dialog-buttons");
    return panel;
  }
  /// <summary>
  /// Item row drawn as a button. The default unity-button class is removed so tp-item-line controls
  /// the look. A click opens the item popup anchored to this row.
  /// </summary>
  private VisualElement ItemLine(InventoryItem i, Func<string> meta, Func<string> extra = null) {
    var line = new Button { name = "tp-confirm-item" };
    line.RemoveFromClassList("unity-button"); line.AddToClassList("tp-item-line");
    line.clicked += () => OpenItem(i, line, false);
    if (PhoneFloor) line.style.minHeight = UiScale.TouchFloor(panelScale);
    line.Add(Tile(i, Token("--tp-detail-tile-n", 56)));
    var body = El(line, "tp-title-text");
    body.Add(T(() => TradePostRules.ItemName(i), "tp-name"));
    body.Add(T(meta, "tp-meta"));
    if (extra != null) body.Add(T(extra, "tp-meta"));
    return line;
  }
  private string MetaOf(InventoryItem i) {
    var defn = model.Def(i.itemID);
    // The item level falls back to 1 when no definition is found.
    return Meta(i, TradePostRules.PartOf(defn), defn != null ? defn.ItemLevel : 1, TradePostRules.ClassOf(defn));
  }
  /// <summary>
  /// Returns the model's current operation only when it has this kind and the predicate accepts it.
  /// Otherwise returns null.
  /// </summary>
  private TradeOp OpFor(TradeOpKind kind, Func<TradeOp, bool> same) =>
    model.Op != null && model.Op.Kind == kind && same(model.Op) ? model.Op : null;
  /// <summary>
  /// If the listing is gone, the dialog state is cleared directly. RenderDialog then finds no panel
  /// and does not call Dismiss.
  /// </summary>
  private void ConfirmBuy() {
    var l = model.FindListing(model.DialogRef);
    if (l == null) { model.Dialog = TradeDialog.None; return; }
    var op = OpFor(TradeOpKind.Buy, o => o.ListingId == l.Id);
    // Pending means the buy in flight is for this very listing while the model is busy. The price
    // is then treated as held, so gold is shown unchanged.
    bool pend = op != null && model.Busy;
    // Example: gold 300 and price 500 give after = -200. That sets shortGold, shows "need 200
    // more", and disables the buy button.
    long after = pend ? model.Account.Gold : model.Account.Gold - l.Price;
    bool shortGold = !pend && after < 0;
    Dialog(() => pend ? TradePostText.Get("ui.tradepost.text.buying.sentence", "Buying…") : TradePostText.Get("ui.tradepost.text.buy.this.item", "Buy this item?"), null, out var content, out var buttons);
    content.Add(ItemLine(l.Item, () => MetaOf(l.Item)));
    content.Add(Kv(() => TradePostText.Get("ui.tradepost.text.seller", "Seller"), PlayerName(() => l.Seller)));
    content.Add(Kv(() => TradePostText.Get("ui.tradepost.text.price", "Price"), Money(l.Price)));
    content.Add(SalesBlock(l.Item));
    content.Add(Kv(() => shortGold ? TradePostText.Get("ui.tradepost.text.your.gold", "Your gold") : pend
        ? TradePostText.Get("ui.tradepost.text.your.gold.now.price.held", "Your gold now (price held)") : TradePostText.Get("ui.tradepost.text.your.gold.after", "Your gold after"),
      Money(shortGold ? model.Account.Gold : after, shortGold ? "tp-bad" : "tp-good")));
    if (shortGold)
      content.Add(T(() => TradePostText.Format("ui.tradepost.gold.short", "You need {0} more gold.", TradePostRules.N(-after)), "tp-warn"));
    // A rejected buy for this listing shows the operation's current message as a banner.
    if (op != null && op.State == TradeOpState.Rejected) content.Add(T(() => op.CurrentMessage, "tp-banner"));
    content.Add(T(() => pend
      ? TradePostText.Format("ui.tradepost.request.hide", "Request {0} · waiting for the server. Hide keeps it running; closing the Trade Post does not cancel it.", op.Id)
      : TradePostText.Get("ui.tradepost.text.the.item.is.delivered.to.your.mailbox.no.free.bag.slot.is.needed", "The item is delivered to your mailbox. No free bag slot is needed.") + (model.Account.Bag.Count >= TradePostRules.BagCap
        ? TradePostText.Get("ui.tradepost.text.your.bag.is.full.the.item.waits.in.the.mail", " Your bag is full; the item waits in the mail.") : ""), "tp-note tp-wrap"));
    buttons.Add(Named(Btn(() => pend ? TradePostText.Get("ui.tradepost.text.hide", "Hide") : TradePostText.Get("ui.tradepost.text.cancel", "Cancel"), model.Dismiss), "tp-dialog-cancel"));
    var buy = Named(Btn(() => pend ? TradePostText.Get("ui.tradepost.text.buying.sentence", "Buying…") : TradePostText.Format("ui.tradepost.buy.price", "Buy for {0}", TradePostRules.N(l.Price)),
      () => model.ConfirmBuy(l.Id), "tp-primary"), "tp-confirm-buy");
    // Disabled while any operation is busy, not only this purchase.
    buy.SetEnabled(!shortGold && !model.Busy);
    buttons.Add(buy);
  }
  private void RemoveDialog() {
    var l = model.MyListings.FirstOrDefault(x => x.Id == model.DialogRef);
    // A missing listing leaves the overlay empty, so RenderDialog dismisses the dialog.
    if (l == null) return;
    Dialog(() => TradePostText.Get("ui.tradepost.text.remove.this.listing", "Remove this listing?"), null, out var content, out var buttons);
    content.Add(ItemLine(l.Item, () => MetaOf(l.Item)));
    content.Add(T(() => TradePostText.Get("ui.tradepost.text.the.item.returns.to.your.mailbox", "The item returns to your mailbox."), "tp-text"));
    content.Add(Kv(() => TradePostText.Get("ui.tradepost.text.fee.paid.not.refunded", "Fee paid, not refunded"), Money(l.FeePaid)));
    buttons.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.keep.listing", "Keep listing"), model.Dismiss), "tp-dialog-cancel"));
    var remove = Named(Btn(() => TradePostText.Get("ui.tradepost.text.remove", "Remove"), () => model.ConfirmRemove(l.Id), "tp-danger"),
      "tp-confirm-remove");
    remove.SetEnabled(!model.Busy); buttons.Add(remove);
  }
  /// <summary>
  /// Edits model.Draft, an array indexed by FilterIndex. The Premium value changes which tab
  /// GroupFor puts a filter in. Order mode has no tabs and uses OrderFilterKeys.
  /// </summary>
  private void FilterDialog() {
    var draft = model.Draft;
    bool orders = model.DraftOrders;
    bool premium = draft[TradePostRules.FilterIndex("Premium item")] > 0;
    Dialog(() => orders ? TradePostText.Get("ui.tradepost.text.filter.orders", "Filter orders") : TradePostText.Get("ui.tradepost.text.filter.listings", "Filter listings"), "tp-dialog-wide",
      out var content, out var buttons);
    if (!orders) {
      var tabs = El(content, "tp-segment tp-ftabs");
      foreach (var t in TradePostRules.FilterTabs) {
        // Counts the active filters in this tab for the label, for example "Stats (2)". t is
        // copied into tab so each closure keeps its own value.
        int n = TradePostRules.ActiveFilters(
          draft, TradePostRules.Filters.Where(d => TradePostRules.GroupFor(d, premium) == t)
            .Select(d => d.Key)).Count;
        string tab = t;
        tabs.Add(Named(Btn(() => n == 0 ? tab : tab + " (" + n + ")",
          () => model.SetFilterTab(tab),
          model.FilterTab == tab ? "tp-selected" : "tp-quiet"), "tp-ftab-" + tab));
      }
    }
    var grid = El(content, "tp-filter-grid");
    var entries = orders
      ? TradePostRules.OrderFilterKeys
      : TradePostRules.Filters.Where(f => TradePostRules.GroupFor(f, premium) == model.FilterTab)
        .Select(f => f.Key).ToArray();
    foreach (var k in entries) {
      var def = TradePostRules.Filters[TradePostRules.FilterIndex(k)];
      bool disabled = TradePostRules.FilterDisabled(draft, k);
      int v = draft[TradePostRules.FilterIndex(k)];
      var cell = El(grid, "tp-filter-cell");
      var label = El(cell, "tp-filter-label");
      label.Add(T(() => TradePostText.Vocabulary(k), "tp-muted"));
      if (def.New) label.Add(T(() => TradePostText.Get("ui.tradepost.text.new", " · new"), "tp-new"));
      // Option filters list only the options ShownOptions returns. The menu's selected index is
      // v's position in that subset, -1 when v is not in it, and a choice maps back through
      // shown[i].
      if (def.Options != null) {
        var shown = TradePostRules.ShownOptions(def);
        // Declared before assignment so the menu closure can use the button as its anchor.
        Button pick = null;
        pick = Named(Pick(() => TradePostText.Vocabulary(def.Options[v]),
          () => Menu(pick, () => TradePostText.Format("ui.tradepost.text.select.filter", "Select {0}", TradePostText.Vocabulary(k)),
            () => shown.Select(o => TradePostText.Vocabulary(def.Options[o])).ToArray(),
            Array.IndexOf(shown, v),
            i => model.SetDraft(k, shown[i]))), "tp-pick-" + Slug(k));
        pick.SetEnabled(!disabled); cell.Add(pick);
        if (k == "Specific augment")
          cell.Add(Named(T(() => TradePostText.Get("ui.tradepost.text.specific.augment.one.type", "One type per search; pair it with Augments: at least N."), "tp-note tp-wrap"), "tp-aug-single-note"));
      } else {
        // A stored 0 shows as an empty field. Text that does not parse as an int is saved as 0.
        var f = Field("filter-" + Slug(k), v > 0 ? v.ToString() : "", 9,
          t => model.SetDraft(k, int.TryParse(t, out var n2) ? n2 : 0),
          () => k == "Level range" ? TradePostText.Get("ui.tradepost.text.any", "Any") : TradePostText.Get("ui.tradepost.text.value", "Value"), true);
        f.SetEnabled(!disabled);
        // The wrapper around the field is what gets added to the cell.
        cell.Add(f.parent);
      }
    }
    content.Add(T(() => TradePostText.Get("ui.tradepost.text.equal.or.better.enter.1.to.require.no.defects.2147483647.to.hide.rollable.options", "Equal or better; enter 1 to require no defects; 2147483647 to hide rollable options."), "tp-note tp-wrap"));
    buttons.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.clear.all", "Clear all"), model.ClearDraft, "tp-left"), "tp-clear-filters"));
    buttons.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.cancel", "Cancel"), model.Dismiss), "tp-dialog-cancel"));
    buttons.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.show.results", "Show results"), model.ApplyFilters, "tp-primary"), "tp-apply-filters"));
  }
  /// <summary>
  /// The button's own text stays empty. The value label and the arrow are child labels.
  /// </summary>
  private Button Pick(Func<string> value, Action open) {
    var pick = Btn(() => "", open, "tp-quiet tp-pick");
    pick.Add(T(value, "tp-pick-value"));
    pick.Add(T(() => "▾", "tp-pick-arrow"));
    return pick;
  }
  /// <summary>
  /// Keeps only letters and digits, lowercased. "Level range" becomes "levelrange" for element
  /// names.
  /// </summary>
  private static string Slug(string key) =>
    new string(key.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
  /// <summary>
  /// Lists the player's items that match the order. The chosen item is the match whose uid equals
  /// model.PickUid, or null if none matches.
  /// </summary>
  private void SellPick() {
    var o = model.FindOrder(model.DialogRef);
    if (o == null) return;
    var matches = model.Matches(o);
    var chosen = matches.FirstOrDefault(x => x.itemUniqueID == model.PickUid);
    Dialog(() => TradePostText.Get("ui.tradepost.text.choose.the.item.to.sell", "Choose the item to sell"), "tp-dialog-wide tp-dialog-pick", out var content, out var buttons);
    var wrap = El(content, "tp-pick-wrap");
    var left = El(wrap, "tp-pick-left");
    left.Add(T(() => TradePostRules.ItemName(o.ItemId) + " · " + model.ReqLine(o), "tp-note"));
    left.Add(T(() => TradePostText.Format("ui.tradepost.matches", "Your matching items ({0}). Tap one to inspect it.", matches.Count), "tp-text tp-wrap"));
    var grid = El(left, "tp-pick-grid");
    foreach (var m in matches) {
      // Picks the item, then anchors the popup to this slot by looking up its name in the root.
      var slot = new Button(() => {
        model.Pick(m.itemUniqueID);
        OpenItem(m, Root.Q("tp-pick-" + m.itemUniqueID), true);
      }) { name = "tp-pick-" + m.itemUniqueID, tooltip = TradePostRules.ItemName(m) };
      BindTip(slot, () => TradePostRules.ItemName(m));
      slot.AddToClassList("tp-slot"); slot.EnableInClassList("tp-slot-sel", m == chosen);
      // Slots are disabled while an order sell is locked.
      slot.SetEnabled(!model.Locked(TradeOpKind.OrderSell));
      if (PhoneFloor) slot.style.minHeight = slot.style.minWidth = UiScale.TouchFloor(panelScale);
      slot.Add(Tile(m, Token("--tp-slot-tile-n", 70)));
      grid.Add(slot);
    }
    left.Add(Kv(() => TradePostText.Get("ui.tradepost.text.pays.each", "Pays each"), Money(o.Price)));
    // The amount shown is the price after the tier's tax, together with the player's VIP level.
    left.Add(T(() => TradePostText.Format("ui.tradepost.receive.vip", "You receive {0} after {1} tax ({2} VIP)", TradePostRules.N(model.Receive(o.Price)), TradePostRules.Pct(model.Tier.Tax), TradePostText.Vocabulary(model.Account.Vip)), "tp-good"));
    // With nothing chosen, the details panel shows the prompt text instead of an item.
    var picked = Details(chosen, () => TradePostText.Get("ui.tradepost.text.your.item", "Your item"), null, null,
      () => TradePostText.Get("ui.tradepost.text.choose.an.item.you.sell.exactly.the.item.you.choose", "Choose an item. You sell exactly the item you choose."));
    picked.AddToClassList("tp-pick-details");
    wrap.Add(picked);
    buttons.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.cancel", "Cancel"), model.Dismiss), "tp-dialog-cancel"));
    var sell = Named(Btn(() => TradePostText.Get("ui.tradepost.text.sell.this.item", "Sell this item"), model.SellConfirm, "tp-primary"), "tp-sell-chosen");
    // Selling needs a chosen item and an idle model.
    sell.SetEnabled(chosen != null && !model.Busy); buttons.Add(sell);
  }
}
