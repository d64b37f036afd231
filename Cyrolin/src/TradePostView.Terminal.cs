/*
 * Builds the buy-order screens of the Trade Post in UI Toolkit from the state held in `model`: a
 * toolbar, a browse list of everyone's orders with a detail aside, the player's own orders with a
 * detail aside, and two blocked-access screens. Each builder appends to the shared `toolbar` or
 * `body` elements. Buttons route every action back into `model` methods, and each rebuild reads
 * selection, busy state and results fresh from `model`. A buy order has no real item behind it, so
 * the tiles and sales blocks draw a preview item built from the order's item id and minimums
 * through `PreviewItem`. `Aside` and `AsideScroll` give both detail panels a pinned title, a
 * scrolling column and a pinned foot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// Buy-order half of the Trade Post terminal. A player posts an order to buy
// any item meeting minimums they set; other players sell their own items
// into matching orders.
public sealed partial class TradePostView
{
    // ---- Orders toolbar: the buy side toggle players read at a glance ----
    private void OrdersToolbar()
    {
        // Both view buttons go into one segment, and whichever matches `model.OrderBrowse` gets
        // the selected class. The browse button therefore reads as selected exactly when the other
        // reads as quiet.
        var segment = El(toolbar, "tp-segment");
        segment.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.sell.to.orders", "Sell to orders"), () => model.SetOrderBrowse(true), model.OrderBrowse ? "tp-selected" : "tp-quiet"), "tp-view-browse"));
        segment.Add(Named(Btn(() => TradePostText.Format("ui.tradepost.orders.mine", "My orders {0}", model.MyOrders.Count), () => model.SetOrderBrowse(false), model.OrderBrowse ? "tp-quiet" : "tp-selected"), "tp-view-my"));
        if (model.OrderBrowse)
        {
            // The count of active order filters drives both the Filters button label and its
            // highlight. For example, two active filters give "Filters · 2" with the selected
            // class, and zero gives plain "Filters" with no extra class.
            int active = TradePostRules.ActiveFilters(model.OrderFilters, TradePostRules.OrderFilterKeys).Count;
            toolbar.Add(SearchBox("oq", () => TradePostText.Get("ui.tradepost.text.search.wanted.item", "Search wanted item"), model.OrderText, model.SetOrderText));
            toolbar.Add(Named(Switch(() => TradePostText.Get("ui.tradepost.text.matches.my.bag", "Matches my bag"), model.MatchBag, model.ToggleMatchBag), "tp-match-bag"));
            toolbar.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.filters", "Filters") + (active > 0 ? " · " + active : ""), () => model.OpenFilters(true), active > 0 ? "tp-selected" : null), "tp-ofilters"));
            // The variable is declared before it is assigned so the click lambda can capture it
            // and pass the button itself to `Menu` as the anchor for the sort menu.
            Button sort = null;
            // The label uses the long "Sort: …" form only when `pc` is true and `laptop` is false.
            // Every other layout gets the short form from `OrderSortShort`.
            sort = Named(Btn(() => pc && !laptop ? TradePostText.Format("ui.tradepost.sort.orders", "Sort: {0}", TradePostText.Vocabulary(TradePostRules.OrderSorts[model.OrderSort])) : TradePostRules.OrderSortShort(model.OrderSort), () => Menu(sort, () => TradePostText.Get("ui.tradepost.text.sort.all.pages", "Sort all pages"), () => TradePostRules.OrderSorts, model.OrderSort, model.SetOrderSort)), "tp-osort");
            toolbar.Add(sort);
            // The pager turns the order results by one page in either direction, using the page
            // numbers the current results carry.
            toolbar.Add(Pager(model.OrderResults.Page, model.OrderResults.Pages, () => model.TurnOrders(-1), () => model.TurnOrders(1), "tp-o"));
        }
        else
        {
            // In the My orders view, the toolbar shows open orders against the tier's order limit,
            // plus the tier's per-order quantity and duration.
            toolbar.Add(Rule(model.OpenOrders, model.Tier.Orders, () => TradePostText.Get("ui.tradepost.text.open.orders", "open orders"), () => TradePostText.Format("ui.tradepost.orders.duration", " · up to {0} items each · {1}", model.Tier.Qty, TradePostRules.HoursText(model.Tier.Hours))));
            var post = Named(Btn(() => TradePostText.Get("ui.tradepost.text.post.buy.order", "Post buy order"), () => model.NewOrder(), "tp-primary"), "tp-new-order");
            // Posting stays disabled while any market operation is running, and the button is
            // wrapped by `GuestLock` before it is added.
            post.SetEnabled(!model.Busy);
            toolbar.Add(GuestLock(post));
        }
    }

    // ---- Orders to sell into: every open buy order with its demand ----
    private void OrdersBrowse()
    {
        TradeOrderResult res = model.OrderResults;
        // This is null when the selected order id is not among the rows of the current page, and a
        // null value makes the method end with the empty details panel.
        TradeOrder sel = res.Rows.FirstOrDefault(o => o.Id == model.SelectedOrder);
        VisualElement list = El(body, "tp-list"); list.name = "tp-orders-list";
        Head(list, "tp-cols-order", () => TradePostText.Format("ui.tradepost.orders.count", "Wanted item · {0} orders", TradePostRules.N(res.Total)), () => narrowOrders ? TradePostText.Get("ui.tradepost.text.buyer.wanted", "Buyer · wanted") : TradePostText.Get("ui.tradepost.text.buyer", "Buyer"), () => TradePostText.Get("ui.tradepost.text.wanted", "Wanted"), () => TradePostText.Get("ui.tradepost.text.pays.each", "Pays each"), () => TradePostText.Get("ui.tradepost.text.action", "Action"));
        // A failed load takes priority over an empty result, so a failure never shows the "no
        // order wants your items" message.
        if (res.Failed)
            Empty(list, () => TradePostText.Get("ui.tradepost.text.could.not.load", "Could not load."), () => TradePostText.Get("ui.tradepost.text.the.market.did.not.answer.try.again", "The market did not answer. Try again."), () => TradePostText.Get("ui.tradepost.text.try.again", "Try again"), model.Refresh);
        else if (res.Rows.Count == 0)
            Empty(list, () => TradePostText.Get("ui.tradepost.text.no.buy.order.wants.your.items", "No buy order wants your items"), () => model.MatchBag ? TradePostText.Get("ui.tradepost.text.turn.off.matches.my.bag.to.see.every.order", "Turn off “Matches my bag” to see every order.") : TradePostText.Get("ui.tradepost.text.change.the.search.or.filters", "Change the search or filters."), () => model.MatchBag ? TradePostText.Get("ui.tradepost.text.show.all.orders", "Show all orders") : TradePostText.Get("ui.tradepost.text.clear.search.and.filters", "Clear search and filters"), model.MatchBag ? (System.Action)model.ToggleMatchBag : model.ResetOrders);
        else
        {
            // Each row is built in result order, and the selected row is compared by reference
            // against `sel`, which came from the same `Rows` list.
            ScrollView rows = Rows(list);
            foreach (TradeOrder o in res.Rows)
            {
                // The number of bag items meeting this order decides between a Sell button and a
                // "No match" label further down.
                int have = model.Matches(o).Count;
                var row = Row(rows, "tp-order-" + o.Id, () => model.SelectOrder(o.Id), o == sel);
                // The row is locked only while an order-sell operation is locked and that
                // operation targets this particular order.
                row.AddToClassList("tp-cols-order"); Lock(row, model.Locked(TradeOpKind.OrderSell) && model.Op.OrderId == o.Id);
                // The tile shows the order's minimums through `WantItem`. Its quality index is
                // clamped to 0–6 before it picks from a table, so a `MinQuality` of 9 reads entry
                // 6, which is 81. Its uid is `Id % 100000 + 800000`, so order 1234567 gets 834567.
                row.Add(Tile(WantItem(o), Token("--tp-tile-n", 64f)));
                VisualElement nameCell = NameCell(() => TradePostRules.ItemName(o.ItemId), () => model.ReqLine(o), false);
                // The net amount comes from `model.Receive` on the order's price, shown together
                // with the tier's tax rate.
                nameCell.Add(T(() => TradePostText.Format("ui.tradepost.receive.tax", "You receive {0} after {1} tax", TradePostRules.N(model.Receive(o.Price)), TradePostRules.Pct(model.Tier.Tax)), "tp-meta-good"));
                row.Add(nameCell);
                VisualElement buyer = Who(o.Buyer, o.Online, o.Hours, "tp-col-buyer", false);
                // The remaining quantity is `Qty - Filled`, so an order for 10 with 3 filled reads
                // "7 of 10". The same text is also added to the Wanted column on the next cells.
                buyer.Add(T(() => TradePostText.Format("ui.tradepost.count.of", "{0} of {1}", o.Qty - o.Filled, o.Qty), "tp-wanted-inline tp-value"));
                row.Add(buyer);
                El(row, "tp-col-wanted").Add(T(() => TradePostText.Format("ui.tradepost.count.of", "{0} of {1}", o.Qty - o.Filled, o.Qty), "tp-value"));
                El(row, "tp-col-price").Add(Money(o.Price));
                VisualElement act = El(row, "tp-col-order-act");
                if (have > 0)
                {
                    // Selling opens `model.SellPick` for this order. Like posting, it is disabled
                    // while `model.Busy` is set.
                    Button b = Named(Btn(() => TradePostText.Get("ui.tradepost.text.sell.to.this.order", "Sell to this order"), () => model.SellPick(o.Id), "tp-primary tp-row-action"), "tp-sell-" + o.Id);
                    b.SetEnabled(!model.Busy);
                    act.Add(GuestLock(b));
                }
                else act.Add(T(() => TradePostText.Get("ui.tradepost.text.no.match", "No match"), "tp-muted tp-wrap"));
            }
            // Scrolling runs after all rows exist, so the selected row can be brought into view.
            ScrollToSelected(rows);
        }
        Foot(list, () => TradePostText.Get("ui.tradepost.text.orders.on.this.market.server", "Orders from every world that trades here"), () => TradePostText.Get("ui.tradepost.text.gold.arrives.by.mail.after.tax", "Gold arrives by mail after tax"));
        // Without a selection, a placeholder details panel is added and the method returns before
        // any aside is built.
        if (sel == null)
        {
            body.Add(Details(null, () => TradePostText.Get("ui.tradepost.text.buy.order", "Buy order"), null, null, () => TradePostText.Get("ui.tradepost.text.no.order.selected", "No order selected.")));
            return;
        }
        // The matching items are fetched once and reused for the count, the mini tiles, the
        // no-match note and the enabled state of the sell button.
        List<InventoryItem> mine = model.Matches(sel);
        VisualElement aside = Aside(() => TradePostText.Get("ui.tradepost.text.buy.order", "Buy order")); body.Add(aside);
        aside.AddToClassList("tp-order-aside");
        // A premium item shows a single "Premium item" tag. Any other item shows its part name
        // from `TradePostRules.Parts` and the order's level.
        aside.Add(TitleBlock(WantItem(sel), () => TradePostRules.ItemName(sel.ItemId), () => sel.PremiumItem ? new[] { TradePostText.Get("ui.tradepost.text.premium.item", "Premium item") } : new[] { TradePostRules.Parts[sel.Part], TradePostText.Format("ui.tradepost.level", "Lv. {0}", sel.Level) }, null));
        ScrollView properties = AsideScroll(aside);
        VisualElement requirement = Kv(() => TradePostText.Get("ui.tradepost.text.wants", "Wants"), T(() => model.ReqLine(sel), "tp-value")); requirement.AddToClassList("tp-order-requirement"); properties.Add(requirement);
        // The note that any item meeting the minimums can be sold is left out for premium items.
        if (!sel.PremiumItem) properties.Add(T(() => TradePostText.Get("ui.tradepost.text.anything.that.meets.these.minimums.you.choose.which.item.to.sell", "Anything that meets these minimums. You choose which item to sell."), "tp-note tp-wrap"));
        if (sel.Note.Length > 0) properties.Add(Kv(() => TradePostText.Get("ui.tradepost.text.buyer.note", "Buyer note"), T(() => "“" + sel.Note + "”", "tp-value")));
        properties.Add(Kv(() => TradePostText.Get("ui.tradepost.text.buyer", "Buyer"), Who(sel.Buyer, sel.Online, sel.Hours, null)));
        properties.Add(Kv(() => TradePostText.Get("ui.tradepost.text.still.wanted", "Still wanted"), T(() => TradePostText.Format("ui.tradepost.count.of", "{0} of {1}", sel.Qty - sel.Filled, sel.Qty), "tp-value")));
        properties.Add(Kv(() => TradePostText.Get("ui.tradepost.text.pays.each", "Pays each"), Money(sel.Price)));
        // The tax is passed to `Money` negated, so it is drawn as a deduction with the bad style.
        // The amount comes from `TradePostRules.Tax` on the price and the current tier.
        properties.Add(Kv(() => TradePostText.Format("ui.tradepost.tax.vip", "Sale tax {0} ({1} VIP)", TradePostRules.Pct(model.Tier.Tax), TradePostText.Vocabulary(model.Account.Vip)), Money(-TradePostRules.Tax(sel.Price, model.Tier), "tp-bad")));
        properties.Add(Kv(() => TradePostText.Get("ui.tradepost.text.you.receive.by.mail", "You receive (by mail)"), Money(model.Receive(sel.Price), "tp-good")));
        properties.Add(SalesBlock(WantItem(sel)));
        properties.Add(Kv(() => TradePostText.Get("ui.tradepost.text.your.matching.items", "Your matching items"), T(() => mine.Count.ToString(), "tp-value")));
        VisualElement mini = El(properties, "tp-mini");
        // At most six matching items are drawn as mini tiles, even though the count above shows
        // them all.
        foreach (InventoryItem it in mine.Take(6)) mini.Add(Tile(it, Token("--tp-mini-tile-n", 48f)));
        VisualElement foot = El(aside, "tp-aside-foot");
        // When the bag has no matching item, a note is pinned in the foot above the actions. The
        // sell button below is disabled in that case as well.
        if (mine.Count == 0)
        {
            Label noMatch = T(() => TradePostText.Get("ui.tradepost.text.no.matching.item.in.your.bag", "No matching item in your bag"), "tp-note tp-wrap");
            noMatch.name = "tp-no-match-note";
            foot.Add(noMatch);
        }
        VisualElement actions = El(foot, "tp-actions");
        // The mail-link button appears only when `model.Online` is false. It stays enabled unless
        // an order-sell operation is locked on this same order.
        if (!model.Online)
        {
            Button mail = new Button(() => model.ShowMailLink(sel.Id)) { name = "tp-mail-link", tooltip = TradePostText.Format("ui.tradepost.mail.link", "Mail {0} a listing link", sel.Buyer) }; BindTip(mail, () => TradePostText.Format("ui.tradepost.mail.link", "Mail {0} a listing link", sel.Buyer)); mail.AddToClassList("tp-icon-btn"); UseFlatButton(mail); mail.SetEnabled(!model.Locked(TradeOpKind.OrderSell) || model.Op.OrderId != sel.Id);
            mail.Add(MailIcon()); actions.Add(mail);
        }
        // The sell button stretches across the actions row and keeps at least the touch-floor
        // height for the current panel scale. It is enabled only when at least one item matches
        // and no operation is busy.
        Button fill = Named(Grow(Btn(() => TradePostText.Get("ui.tradepost.text.sell.to.this.order", "Sell to this order"), () => model.SellPick(sel.Id), "tp-primary")), "tp-sell-order"); fill.style.minHeight = UiScale.TouchFloor(panelScale); fill.SetEnabled(mine.Count > 0 && !model.Busy); actions.Add(GuestLock(fill));
    }

    // ---- A buy order has no stock behind it: the item it asks for is drawn
    // from the catalogue, with the catalogue's own charges for a consumable
    // and a full item everywhere else. ----
    private InventoryItem PreviewItem(int id, int uid = 0, int upgrade = 0, int quality = 0)
    {
        // A null definition is allowed here, and it falls through to the default charge count on
        // the next line.
        Item def = model.Def(id);
        // Charges come from the definition only when it exists and reports a positive count.
        // Otherwise the preview uses 100.
        int charges = def != null && def.ConsumibleCharges > 0 ? def.ConsumibleCharges : 100;
        // The preview item is built with empty extras and zeros for the remaining numeric fields.
        return new InventoryItem(id, uid, new List<int>(), upgrade, charges, 0, quality, 0, string.Empty);
    }

    // One buy order's own minimums shown through the same drawing.
    private InventoryItem WantItem(TradeOrder o)
        => PreviewItem(o.ItemId, (int)(o.Id % 100000) + 800000, o.MinUpgrade, new[] { 0, 5, 20, 35, 50, 65, 81 }[Mathf.Clamp(o.MinQuality, 0, 6)]);

    // A wanted item drawn from given minimums.
    private InventoryItem WantedItem(int id, int upgrade, int quality)
        => PreviewItem(id, upgrade: upgrade, quality: new[] { 0, 5, 20, 35, 50, 65, 81 }[Mathf.Clamp(quality, 0, 6)]);

    // ---- My orders: standing requests and what they have bought so far ----
    private void MyOrders()
    {
        List<TradeOrder> rows = model.MyOrders;
        // As in the browse view, a selected id that is not in the list leaves `sel` null, and then
        // no detail aside is built.
        TradeOrder sel = rows.FirstOrDefault(o => o.Id == model.SelectedMine);
        VisualElement list = El(body, "tp-list"); list.name = "tp-my-orders";
        Head(list, "tp-cols-mine", () => TradePostText.Get("ui.tradepost.text.wanted.item", "Wanted item"), () => TradePostText.Get("ui.tradepost.text.bought", "Bought"), () => TradePostText.Get("ui.tradepost.text.status", "Status"), () => TradePostText.Get("ui.tradepost.text.pays.each", "Pays each"));
        // The load-failure message only replaces an empty list. If earlier rows are still present,
        // they stay on screen even when the last load failed.
        if (rows.Count == 0 && model.MyOrdersFailed)
            Empty(list, () => TradePostText.Get("ui.tradepost.text.could.not.load", "Could not load."), () => TradePostText.Get("ui.tradepost.text.the.market.did.not.answer.try.again", "The market did not answer. Try again."), () => TradePostText.Get("ui.tradepost.text.try.again", "Try again"), model.Refresh);
        else if (rows.Count == 0)
        {
            // The call button returned by `Empty` is looked up by name so it can be given touch
            // height and the guest lock. The null check skips both steps if no such button exists.
            Button act = Empty(list, () => TradePostText.Get("ui.tradepost.text.you.have.no.buy.orders", "You have no buy orders"), () => TradePostText.Get("ui.tradepost.text.post.what.you.want.other.players.sell.into.it", "Post what you want. Other players sell into it."), () => TradePostText.Get("ui.tradepost.text.post.buy.order", "Post buy order"), () => model.NewOrder()).Q<Button>("tp-empty-action");
            if (act != null) { act.style.minHeight = UiScale.TouchFloor(panelScale); GuestLock(act); }
        }
        else
        {
            ScrollView rowsBox = Rows(list);
            foreach (TradeOrder o in rows)
            {
                var row = Row(rowsBox, "tp-mine-" + o.Id, () => model.SelectMine(o.Id), o == sel);
                row.AddToClassList("tp-cols-mine"); Lock(row, model.Locked(TradeOpKind.OrderCancel) && model.Op.OrderId == o.Id);
                row.Add(Tile(WantItem(o), Token("--tp-tile-n", 64f)));
                row.Add(NameCell(() => TradePostRules.ItemName(o.ItemId), () => model.ReqLine(o), false));
                El(row, "tp-col-bought").Add(T(() => TradePostRules.N(o.Filled) + " / " + TradePostRules.N(o.Qty), "tp-value"));
                VisualElement state = El(row, "tp-col-status");
                // Open orders show their remaining time. Any other status shows its vocabulary
                // word, styled as good only for "filled" and muted otherwise.
                if (o.Status == "open") state.Add(TimeLabel(o.Hours));
                else state.Add(T(() => TradePostText.Vocabulary(Status[o.Status]), o.Status == "filled" ? "tp-good" : "tp-muted"));
                // The mailed count is added under the status only once something has been sent.
                if (o.Mailed > 0) state.Add(T(() => TradePostText.Format("ui.tradepost.mailed", "{0} sent by mail", o.Mailed), "tp-gold"));
                El(row, "tp-col-price").Add(Money(o.Price));
            }
            ScrollToSelected(rowsBox);
        }
        Foot(list, () => TradePostText.Get("ui.tradepost.text.orders.stay.on.this.market.server", "Your orders stay on this Trade Post"), () => TradePostText.Get("ui.tradepost.text.bought.items.arrive.by.mail.and.never.expire.there", "Bought items arrive by mail and never expire there"));
        // Without a selected order, only the list is drawn.
        if (sel == null) return;
        bool open = sel.Status == "open";
        bool ended = sel.Status == "cancelled" || sel.Status == "expired";
        // The label shows "Cancelling…" only while a busy cancel operation targets this same
        // order.
        bool cancelling = model.Busy && model.Op.Kind == TradeOpKind.OrderCancel && model.Op.OrderId == sel.Id;
        VisualElement detail = Aside(() => TradePostText.Get("ui.tradepost.text.my.order", "My order")); body.Add(detail);
        detail.Add(TitleBlock(WantItem(sel), () => TradePostRules.ItemName(sel.ItemId), null, () => model.ReqLine(sel)));
        ScrollView detailScroll = AsideScroll(detail);
        if (sel.Note.Length > 0) detailScroll.Add(Kv(() => TradePostText.Get("ui.tradepost.text.your.note", "Your note"), T(() => "“" + sel.Note + "”", "tp-value")));
        detailScroll.Add(SalesBlock(WantItem(sel)));
        VisualElement foot = El(detail, "tp-aside-foot");
        // On the phone floor, the status rows go into the scrolling column instead of being pinned
        // in the foot.
        VisualElement status = PhoneFloor ? detailScroll : foot;
        status.Add(Kv(() => TradePostText.Get("ui.tradepost.text.status", "Status"), T(() => TradePostText.Format("ui.tradepost.order.status", "{0} · {1} of {2} bought", TradePostText.Vocabulary(Status[sel.Status]), TradePostRules.N(sel.Filled), TradePostRules.N(sel.Qty)), "tp-value")));
        status.Add(Kv(() => TradePostText.Get("ui.tradepost.text.pays.each", "Pays each"), Money(sel.Price)));
        // Ended orders show the refunded amount. Open or filled orders show `(Qty - Filled) *
        // Price`, which is widened to long before multiplying so a large quantity times a large
        // price cannot overflow. For example, 3 wanted, 1 filled at 5000 each gives 10000. The
        // label switches among reserved, refunded and plain unspent gold by the same flags.
        status.Add(Kv(() => open ? TradePostText.Get("ui.tradepost.text.gold.reserved.now", "Gold reserved now") : ended ? TradePostText.Get("ui.tradepost.text.unspent.gold.refunded.by.mail", "Unspent gold, refunded by mail") : TradePostText.Get("ui.tradepost.text.unspent.gold", "Unspent gold"), Money(ended ? sel.Refunded : (long)(sel.Qty - sel.Filled) * sel.Price)));
        status.Add(Kv(() => TradePostText.Get("ui.tradepost.text.posting.fee.not.refunded", "Posting fee, not refunded"), Money(sel.FeePaid)));
        status.Add(Kv(() => TradePostText.Get("ui.tradepost.text.bought.items", "Bought items"), T(() => sel.Mailed > 0 ? TradePostText.Format("ui.tradepost.mail.items", "{0} sent to your mailbox", sel.Mailed) : TradePostText.Get("ui.tradepost.text.none.yet", "None yet"), "tp-value")));
        VisualElement actions = El(foot, "tp-actions");
        // The mailbox shortcut appears only after at least one bought item has been mailed.
        if (sel.Mailed > 0) actions.Add(Named(Grow(Btn(() => TradePostText.Get("ui.tradepost.text.open.mailbox", "Open mailbox"), model.ShowMailbox)), "tp-open-mailbox"));
        if (open)
        {
            // Cancel is offered only on open orders. It opens `model.ShowCancel` rather than
            // cancelling directly, and it is disabled while any operation is busy.
            Button cancel = Named(Grow(Btn(() => cancelling ? TradePostText.Get("ui.tradepost.text.cancelling", "Cancelling…") : TradePostText.Get("ui.tradepost.text.cancel.order", "Cancel order"), () => model.ShowCancel(sel.Id))), "tp-cancel-order");
            cancel.SetEnabled(!model.Busy);
            actions.Add(cancel);
        }
    }

    // ---- Access closed: a banned account, or a server without a market ----
    private void Banned()
    {
        VisualElement list = El(body, "tp-list");
        // The ban text comes from the account. The extra muted line is inserted at child index 2
        // of the element `Empty` returns.
        Empty(list, () => TradePostText.Get("ui.tradepost.text.your.trade.post.access.is.suspended", "Your Trade Post access is suspended"), () => model.Account.BanText, () => TradePostText.Get("ui.tradepost.text.open.mailbox", "Open mailbox"), model.ShowMailbox).Insert(2, T(() => TradePostText.Get("ui.tradepost.text.your.listings.and.buy.orders.are.hidden.from.search.while.the.suspension.lasts.your.mail.still.collects", "Your listings and buy orders are hidden from search while the suspension lasts. Your mail still collects."), "tp-muted"));
    }
    /// <summary>
    /// Shown when the market is closed on the current server. The button retries through
    /// `model.RetryMarket`, and the extra muted line goes in at child index 2, as on the ban
    /// screen.
    /// </summary>
    private void Unavailable()
    {
        VisualElement list = El(body, "tp-list");
        Empty(list, () => TradePostText.Get("ui.tradepost.text.the.trade.post.is.not.available.here", "The Trade Post is not available here"), () => TradePostText.Format("ui.tradepost.server.required", "The Trade Post is not open on {0} right now.", model.Account.ServerName), () => TradePostText.Get("ui.tradepost.text.try.again", "Try again"), model.RetryMarket).Insert(2, T(() => TradePostText.Get("ui.tradepost.text.travel.to.a.market.town.to.buy.sell.or.post.buy.orders.your.listings.orders.and.mail.are.safe", "Visit a Trade Post keeper in town when it is open. Your listings, orders and mail are safe."), "tp-muted"));
    }

    // An aside: a fixed title over one scrolling column, with whatever a
    // caller adds after that column (buttons, notes) pinned under it
    // instead of scrolling away.
    private VisualElement Aside(Func<string> title)
    {
        // The aside is created without a parent, so each caller adds it to `body` itself. Anything
        // added after `AsideScroll` sits below the scrolling column.
        VisualElement aside = El(null, "tp-aside"); aside.name = "tp-aside";
        El(aside, "tp-aside-top").Add(T(title, "tp-aside-title"));
        return aside;
    }

    // The vertical scrolling column of an aside.
    private static ScrollView AsideScroll(VisualElement aside)
    {
        // The scroll view is appended to the aside at once, so it must be created before any foot
        // element if the foot is to sit below it.
        var scroll = new ScrollView(ScrollViewMode.Vertical); scroll.AddToClassList("tp-scroll"); scroll.AddToClassList("tp-aside-scroll"); aside.Add(scroll);
        return scroll;
    }
}
