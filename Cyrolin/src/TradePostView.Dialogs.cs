/*
 * Builds the Trade Post's modal dialogs: selling into a buy order, cancelling one of your own
 * orders, posting a new buy order, mailing a listing link to a buyer, and the mailbox. Each
 * builder reads the shared model (DialogRef, Busy, OrderForm, Account, Mail), opens a frame
 * through Dialog, fills the returned body, and puts Dismiss and confirm buttons in foot that call
 * model actions. Pending server requests are found with OpFor, and while one is waiting the
 * confirm buttons are disabled through model.Busy. Labels are passed as Func<string>, so the text
 * is produced when the element asks for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class TradePostView
{
    /// <summary>
    /// Confirms selling the picked bag item into the order named by DialogRef. It has three states:
    /// gone (the dialog is SellGone), pending (an OrderSell op exists for this order and the model
    /// is Busy), or the plain question.
    /// </summary>
    void SellConfirm()
    {
        var o = model.FindOrder(model.DialogRef);
        var op = OpFor(TradeOpKind.OrderSell, x => x.OrderId == model.DialogRef);
        bool pend = op != null && model.Busy;
        bool gone = model.Dialog == TradeDialog.SellGone;
        // The item is first looked up in the bag by PickUid. If it is no longer there, the pending
        // op's own Item is used, so the pending view can still show what is being sold.
        var pick = model.Account.Bag.FirstOrDefault(x => x.itemUniqueID == model.PickUid);
        if (pick == null) pick = op?.Item;
        var it = pick;
        // With no order or no item, no dialog is opened at all.
        if (o == null || it == null) return;
        // Title priority is gone first, then pending, then the plain question. The same order
        // picks the text shown under the figures.
        Dialog(() => gone ? TradePostText.Get("ui.tradepost.text.order.already.filled", "Order already filled")
                  : pend ? TradePostText.Get("ui.tradepost.text.selling", "Selling…")
                  : TradePostText.Get("ui.tradepost.text.sell.to.this.order.sentence", "Sell to this order?"),
            null, out var body, out var foot);
        body.Add(ItemLine(it, () => MetaOf(it), () => TradePostText.Get("ui.tradepost.text.the.exact.item.you.chose", "The exact item you chose")));
        body.Add(Kv(() => TradePostText.Get("ui.tradepost.text.buyer", "Buyer"), PlayerName(() => o.Buyer)));
        body.Add(Kv(() => TradePostText.Get("ui.tradepost.text.pays.each", "Pays each"), Money(o.Price)));
        // Tax is shown as a negative amount taken from TradePostRules.Tax for the order price and
        // the current tier. The percentage and VIP level in the label come from the same tier.
        body.Add(Kv(() => TradePostText.Format("ui.tradepost.tax.minimum", "Sale tax {0} ({1} VIP), at least 1", TradePostRules.Pct(model.Tier.Tax), TradePostText.Vocabulary(model.Account.Vip)),
            Money(-TradePostRules.Tax(o.Price, model.Tier), "tp-bad")));
        // The net figure comes from model.Receive on the order price, not from the price minus the
        // tax row shown above.
        body.Add(Kv(() => TradePostText.Format("ui.tradepost.receive.after", "You receive after {0} tax", TradePostRules.Pct(model.Tier.Tax)),
            Money(model.Receive(o.Price), "tp-good")));
        body.Add(gone ? (VisualElement)T(() => TradePostText.Get("ui.tradepost.text.another.player.filled.this.order.first.your.item.stays.in.your.bag.no.tax.was.taken", "Another player filled this order first. Your item stays in your bag. No tax was taken."), "tp-banner")
            : pend ? (VisualElement)T(() => TradePostText.Format("ui.tradepost.request.held", "Request {0} · waiting for the server. The item is held for this sale until the reply; nothing else can use it.", op.Id), "tp-note tp-wrap")
            : (VisualElement)T(() => TradePostText.Get("ui.tradepost.text.the.item.leaves.your.bag.a.rejection.returns.it.the.gold.arrives.by.mail", "The item leaves your bag. A rejection returns it. The gold arrives by mail."), "tp-note tp-wrap"));
        // When the order is gone, only Close is offered, and the method returns before any sell
        // button is built.
        if (gone) { foot.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.close", "Close"), model.Dismiss), "tp-dialog-cancel")); return; }
        // While pending, the button reads Hide instead of Cancel, but it calls the same Dismiss.
        foot.Add(Named(Btn(() => pend ? TradePostText.Get("ui.tradepost.text.hide", "Hide") : TradePostText.Get("ui.tradepost.text.cancel", "Cancel"), model.Dismiss), "tp-dialog-cancel"));
        var go = Named(Btn(() => pend ? TradePostText.Get("ui.tradepost.text.selling", "Selling…") : TradePostText.Format("ui.tradepost.sell.price", "Sell for {0}", TradePostRules.N(o.Price)), model.ConfirmSell, "tp-primary"), "tp-confirm-sell");
        // The button is disabled whenever the model is Busy, so a second ConfirmSell cannot be
        // sent while one is waiting.
        go.SetEnabled(!model.Busy);
        foot.Add(go);
    }

    /// <summary>
    /// Only the player's own orders are searched, so a DialogRef that names someone else's order
    /// opens nothing.
    /// </summary>
    void CancelDialog()
    {
        var o = model.MyOrders.FirstOrDefault(x => x.Id == model.DialogRef);
        if (o == null) return;
        Dialog(() => TradePostText.Get("ui.tradepost.text.cancel.this.buy.order", "Cancel this buy order?"), null, out var body, out var foot);
        body.Add(ItemLine(PreviewItem(o.ItemId), () => model.ReqLine(o), null));
        // The refund is the unfilled count times the price, with both sides widened to long before
        // multiplying so large orders cannot overflow. For example, Qty 10, Filled 3 and Price 250
        // give 7 × 250 = 1750.
        body.Add(Kv(() => TradePostText.Get("ui.tradepost.text.unspent.reserved.gold.refunded.by.mail", "Unspent reserved gold, refunded by mail"), Money((long)(o.Qty - o.Filled) * (long)o.Price, "tp-good")));
        body.Add(Kv(() => TradePostText.Get("ui.tradepost.text.posting.fee.not.refunded", "Posting fee, not refunded"), Money(o.FeePaid, "tp-bad")));
        // The mailed-items line appears only when at least one bought item has already been
        // mailed.
        if (o.Mailed > 0) body.Add(T(() => TradePostText.Format("ui.tradepost.cancel.mail", "Bought items sent by mail: {0}.", o.Mailed), "tp-text tp-wrap"));
        body.Add(T(() => TradePostText.Get("ui.tradepost.text.the.refund.mail.arrives.at.once.the.order.stays.in.my.orders.as.cancelled", "The refund mail arrives at once. The order stays in My orders as Cancelled."), "tp-note tp-wrap"));
        foot.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.keep.order", "Keep order"), model.Dismiss), "tp-dialog-cancel"));
        var go = Named(Btn(() => TradePostText.Get("ui.tradepost.text.cancel.order", "Cancel order"), () => model.ConfirmCancel(o.Id), "tp-danger"), "tp-confirm-cancel");
        go.SetEnabled(!model.Busy);
        foot.Add(go);
    }

    /// <summary>
    /// Builds the post-order form in two columns. The left column holds the name search, the
    /// candidate picker and the wanted specimen. The right column holds the condition grid,
    /// quantity and price, the cost summary, the note and the status lines.
    /// </summary>
    void NewOrderDialog()
    {
        var f = model.OrderForm;
        // Frozen while this terminal's order request is unanswered: the server is told about the value
        // it sees now, so changing a field would make the in-flight request describe an order the buyer
        // no longer holds. Keyboard controls can otherwise fire UI events around the submit-button guard.
        var op = OpFor(TradeOpKind.OrderPost, _ => true);
        bool pend = op != null && model.Busy, frozen = pend;
        // The block check is skipped while a request is pending, so no block warning shows then.
        string block = pend ? null : model.OrderBlock();
        // The reserved amount is truncated to int. The posting fee is then derived from that
        // truncated value.
        int reserved = (int)model.OrderReserved, fee = TradePostRules.OrderFee(reserved), open = model.OpenOrders;
        Dialog(() => TradePostText.Get("ui.tradepost.text.post.a.buy.order", "Post a buy order"), "tp-dialog-wide tp-dialog-order", out var body, out var foot);
        var two = El(body, "tp-two");
        var left = El(two, "tp-two-left");
        var whole = El(two, "tp-two-right");
        { var search = SearchBox("oname", () => TradePostText.Get("ui.tradepost.text.search.item.name", "Search item name"), model.OrderFormText, model.SetOrderFormText); search.SetEnabled(!frozen); left.Add(search); }
        var cands = model.OrderCandidates();
        // An empty candidate list shows a message instead of the picker.
        if (cands.Count == 0) left.Add(T(() => TradePostText.Get("ui.tradepost.text.no.item.has.this.name", "No item has this name."), "tp-muted"));
        else
        {
            var scroll = new ScrollView();
            scroll.AddToClassList("tp-scroll"); scroll.AddToClassList("tp-picker");
            left.Add(scroll);
            foreach (var id in cands)
            {
                var d = model.Def(id);
                var pick = id;
                // Clicking a row sets the form item and re-renders the whole view, so the
                // highlight and the specimen follow the new choice. A row is marked selected when
                // its id equals the form's ItemId.
                var row = Row(scroll, "tp-def-" + id, () => { model.SetOrderItem(pick); Render(); }, id == f.ItemId, null);
                row.AddToClassList("tp-picker-row");
                row.SetEnabled(!frozen);
                row.Add(Tile(PreviewItem(id), Token("--tp-picker-tile-n", 44f)));
                // With no definition, the name falls back to "#" plus the id and the meta line is
                // empty.
                row.Add(NameCell(() => d?.itemName ?? ("#" + id), () => d == null ? "" : TradePostRules.PartLabel(TradePostRules.Parts[TradePostRules.PartOf(d)]) + " · " + TradePostText.Vocabulary(TradePostRules.Rarity[d.rarity]), false));
            }
        }
        // The wanted specimen: the item a match must be, shown only while a known item is chosen.
        // On a phone it sits inside the picker.
        if (f.ItemId > 0 && model.Def(f.ItemId) != null)
        {
            var spec = SalesBlock(WantedItem(f.ItemId, f.MinUpgrade, f.MinQuality));
            // On a phone the specimen goes inside the picker scroll. It falls back to the left
            // column when there is no scroll, which happens when there are no candidates.
            var specHost = PhoneFloor ? (left.Q<ScrollView>(null, "tp-picker") ?? left) : left;
            specHost.Add(spec);
        }
        var grid = El(whole, "tp-filter-grid tp-three");
        // One labelled pick per order field; an option chosen from its menu sets that field.
        void Select(string key, Func<string> label, string[] options, int value)
        {
            var cell = El(grid, "tp-filter-cell");
            cell.Add(T(label, "tp-muted"));
            // The button is declared before it is assigned so that its own click handler can use
            // it as the anchor for its menu.
            Button pick = null;
            pick = Named(Pick(() => TradePostText.Vocabulary(options[value]), () => Menu(pick, label, () => options, value, n => model.SetOrderField(key, n))), "tp-opick-" + key);
            pick.SetEnabled(!frozen);
            cell.Add(pick);
        }
        // Parameter controls are the conditions a matching item must meet.
        Select("minUpgrade", () => TradePostText.Get("ui.tradepost.text.minimum.upgrade", "Minimum upgrade"), TradePostRules.MinUpgradeOptions, f.MinUpgrade);
        Select("minQuality", () => TradePostText.Get("ui.tradepost.text.minimum.quality", "Minimum quality"), TradePostRules.MinQualityOptions, f.MinQuality);
        Select("minMods", () => TradePostText.Get("ui.tradepost.text.minimum.augments", "Minimum augments"), TradePostRules.MinModsOptions, f.MinMods);
        var augCell = El(grid, "tp-filter-cell tp-augment-cell");
        augCell.Add(T(() => TradePostText.Get("ui.tradepost.text.augment.type", "Augment type"), "tp-muted"));
        var augPick = Named(Pick(() => model.OrderAugmentLabel(), OrderAugmentMenu), "tp-opick-augType");
        // The augment-type pick opens only when the form is not frozen, has conditions, and asks
        // for at least one augment.
        augPick.SetEnabled(!frozen && TradePostModel.HasConditions(f) && f.MinMods > 0);
        augCell.Add(augPick);
        var qtyCell = El(grid, "tp-filter-cell");
        qtyCell.Add(T(() => TradePostText.Get("ui.tradepost.text.quantity", "Items wanted"), "tp-muted"));
        // A quantity of 0 shows as an empty field. Typed text goes through Digits before it
        // reaches SetOrderField.
        var qty = Field("oqty", f.Qty > 0 ? f.Qty.ToString() : "", 3, s => model.SetOrderField("qty", Digits(s)), () => "", true);
        qty.SetEnabled(!frozen);
        qtyCell.Add(qty.parent);
        var priceCell = El(grid, "tp-filter-cell");
        priceCell.Add(T(() => TradePostText.Get("ui.tradepost.text.pays.each", "Pays each"), "tp-muted"));
        var price = Field("oprice", f.Price > 0 ? f.Price.ToString() : "", 9, s => model.SetOrderField("price", Digits(s)), () => "", true);
        price.SetEnabled(!frozen);
        priceCell.Add(price.parent);
        // The three-augment note appears only when the form has conditions. On a phone it goes to
        // the left column.
        if (TradePostModel.HasConditions(model.OrderForm)) (PhoneFloor ? left : whole).Add(Named(T(() => TradePostText.Get("ui.tradepost.text.augment.limit.note", "An item has at most 3 augments. Pick up to 3 types; the item must have all of them and at least the minimum count you set."), "tp-note tp-wrap"), "tp-aug-limit-note"));
        var order = model.OrderForm;
        // One total-and-posting column; the note to sellers is its footing on a wide floor (on a
        // phone the note rides the filter grid instead).
        var bottom = El(PhoneFloor ? left : whole, "tp-order-bottom");
        var summary = El(bottom, "tp-summary");
        { System.Func<string> reservedLabel = () => TradePostText.Get("ui.tradepost.text.gold.reserved", "Gold reserved"); summary.Add(Kv(reservedLabel, Money(reserved, reserved + fee > model.Account.Gold ? "tp-bad" : null))); }
        // The percentage in this label comes from a fixed 0.03 passed to Pct. It is not read back
        // from OrderFee.
        summary.Add(Kv(() => TradePostText.Format("ui.tradepost.order.posting_fee", "Posting fee {0}", TradePostRules.Pct(0.03f)), Money(fee)));
        // At or above the tier's open-order limit, the row shows an Upgrade VIP button and prints
        // the limit twice, as in 5/5. Below the limit it shows open/limit with an empty value.
        if (open >= model.Tier.Orders) summary.Add(Kv(() => TradePostText.Format("ui.tradepost.order.open_limit", "Open orders {0}/{0}", model.Tier.Orders), Named(Btn(() => TradePostText.Get("ui.tradepost.text.upgrade.vip", "Upgrade VIP"), model.UpgradeVip, "tp-vip"), "tp-vip")));
        else summary.Add(Kv(() => TradePostText.Format("ui.tradepost.order.open_limit", "Open orders {0}/{1}", open, model.Tier.Orders), T(() => "", "tp-value")));
        // On a phone the note becomes a cell of the filter grid. Otherwise it sits under the
        // summary.
        var noteHost = El(PhoneFloor ? grid : bottom, PhoneFloor ? "tp-filter-cell tp-order-note" : "tp-order-note");
        noteHost.Add(T(() => TradePostText.Get("ui.tradepost.text.note.to.sellers", "Note to sellers"), "tp-muted"));
        var note = Field("onote", order.Note, 40, model.SetOrderNote, () => TradePostText.Get("ui.tradepost.text.optional", "Optional"), false);
        note.SetEnabled(!frozen);
        noteHost.Add(note.parent);
        note.parent.AddToClassList("tp-has-count");
        // The counter reads the form note each time its text is produced and counts a null note as
        // 0 characters.
        note.parent.Add(T(() => TradePostText.Format("ui.tradepost.field.characters", "{0}/40", (order.Note ?? "").Length), "tp-count"));
        whole.Add(T(() => TradePostText.Get("ui.tradepost.text.the.gold.is.reserved.now.the.fee.is.charged.once.the.order.publishes.refunds.return.by.mail.and.every.later.bought.item.arrives.by.mail.too", "Gold is reserved to cover the order. The fee is charged when the order publishes; refunds return by mail; every later bought item arrives by mail too."), "tp-note tp-wrap"));
        // A rejected post banner takes precedence over the block warning. The op's current message
        // is shown, or "rejected" when there is none.
        if (op != null && op.State == TradeOpState.Rejected) whole.Add(T(() => TradePostText.Format("ui.tradepost.posting.not_published", "Not published · {0}", op.CurrentMessage ?? TradePostText.Get("ui.tradepost.posting.rejected", "rejected")), "tp-banner"));
        else if (block != null) whole.Add(T(() => block, "tp-warn tp-wrap"));
        if (pend) whole.Add(T(() => TradePostText.Format("ui.tradepost.request.pending", "Request {0} · waiting for the server before this opens", op.Id), "tp-note"));
        foot.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.cancel", "Cancel"), model.Dismiss), "tp-dialog-cancel"));
        var go = Named(Btn(() => TradePostText.Get("ui.tradepost.text.post.order", "Post order"), model.PostOrder, "tp-primary"), "tp-post-order");
        // While pending, block is null but Busy is true, so the button stays disabled. Otherwise
        // it needs both no block and an idle model.
        go.SetEnabled(block == null && !model.Busy);
        foot.Add(GuestLock(go));
    }

    // Mail a listing link to the buyer of an open order: normal player mail, and the buyer opens the
    // link in the Trade Post.
    void MailLinkDialog()
    {
        // An order that cannot be found opens no dialog.
        var o = model.FindOrder(model.DialogRef);
        if (o == null) return;
        var mine = model.LinkCandidates(o);
        // The stored LinkListing is preferred, with the first candidate as the fallback, so one
        // row is highlighted whenever the list is not empty.
        var pick = mine.FirstOrDefault(l => l.Id == model.LinkListing) ?? mine.FirstOrDefault();
        Dialog(() => TradePostText.Format("ui.tradepost.mail.link", "Mail {0} a listing link", o.Buyer), "tp-dialog-wide", out var body, out var foot);
        // The buyer's note is appended in quotes only when it is non-empty.
        body.Add(T(() => TradePostRules.ItemName(o.ItemId) + " · " + model.ReqLine(o)
            + (o.Note.Length > 0 ? " · “" + o.Note + "”" : ""), "tp-note"));
        if (mine.Count > 0)
        {
            body.Add(T(() => TradePostText.Format("ui.tradepost.link.choose", "Your open listings of this item ({0}). The mail links to the one you choose.", mine.Count), "tp-text"));
            var scroll = new ScrollView();
            scroll.AddToClassList("tp-scroll"); scroll.AddToClassList("tp-picker");
            body.Add(scroll);
            foreach (var l in mine)
            {
                var id = l.Id;
                var row = Row(scroll, "tp-link-" + id, () => model.PickLink(id), l == pick, null);
                row.AddToClassList("tp-picker-row");
                row.Add(Tile(l.Item, Token("--tp-picker-tile-n", 44f)));
                row.Add(NameCell(() => TradePostRules.ItemName(l.Item), () => TradePostText.Format("ui.tradepost.price.time", "{0} gold · {1}", TradePostRules.N(l.Price), TradePostRules.TimeLeft(l.Hours)), false));
            }
            body.Add(T(() => TradePostText.Get("ui.tradepost.text.normal.player.mail.the.mail.system.send.limits.apply.1022.the.buyer.opens.the.link.in.the.trade.post", "Normal player mail. Mail send limits apply. The buyer opens the link in the Trade Post."), "tp-note tp-wrap"));
            foot.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.cancel", "Cancel"), model.Dismiss), "tp-dialog-cancel"));
            foot.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.send.mail", "Send mail"), model.SendLink, "tp-primary"), "tp-send-link"));
            // Returning here keeps the empty state below from also being drawn.
            return;
        }
        // With no matching listing, the dialog offers New listing, which calls SetSellMine(false)
        // instead of sending mail.
        Empty(body, () => TradePostText.Get("ui.tradepost.text.you.have.no.listing.of.this.item", "You have no listing of this item"),
            () => TradePostText.Get("ui.tradepost.text.list.one.first.then.mail.the.link", "List one first, then mail the link."), null, null);
        foot.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.cancel", "Cancel"), model.Dismiss), "tp-dialog-cancel"));
        foot.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.new.listing", "New listing"), () => model.SetSellMine(false), "tp-primary"), "tp-new-listing"));
    }

    void MailboxDialog()
    {
        // Free slots are clamped at 0. If BagCap were 40 and the bag held 42, this would show 0
        // rather than -2.
        int free = Math.Max(0, TradePostRules.BagCap - model.Account.Bag.Count);
        Dialog(() => TradePostText.Get("ui.tradepost.text.mailbox", "Mailbox"), "tp-dialog-wide", out var body, out var foot);
        // The mail note is shown as a banner when MailNoteFull is set, and as a plain note
        // otherwise.
        if (model.MailNote != null) body.Add(T(() => model.CurrentMailNote, model.MailNoteFull ? "tp-banner" : "tp-note"));
        body.Add(T(() => TradePostText.Format("ui.tradepost.mail.bag", "Bag: {0} of {1} · free slots: {2}.", model.Account.Bag.Count, TradePostRules.BagCap, free), "tp-note"));
        if (model.MailLoading) body.Add(T(() => TradePostText.Get("ui.tradepost.mail.loading", "Reading the mailbox…"), "tp-note"));
        // The explanation of Trade Post deliveries is shown only while offline.
        if (!model.Online) body.Add(T(() => TradePostText.Get("ui.tradepost.text.the.mail.system.is.a.separate.issue.1022.trade.post.deliveries.are.system.mail.bought.items.removed.and.expired.items.seller.gold.and.refunds.they.never.expire.gold.always.collects.items.collect.as.far.as.your.bag.has.room", "Trade Post deliveries are system mail: bought items, removed and expired items, seller gold and refunds. They never expire. Gold always collects; items collect as far as your bag has room."), "tp-note tp-wrap"));
        var scroll = new ScrollView();
        scroll.AddToClassList("tp-scroll"); scroll.AddToClassList("tp-mail-list");
        body.Add(scroll);
        foreach (var m in model.Mail)
        {
            // Rows go into the scroll's contentContainer and are named by mail Id, so each row can
            // be found by name.
            var row = El(scroll.contentContainer, "tp-mail-row");
            row.name = "tp-mail-" + m.Id;
            row.EnableInClassList("tp-mail-unread", m.Unread);
            var text = El(row, "tp-mail-text");
            var who = El(text, "tp-who-top");
            who.Add(T(() => m.CurrentTitle, m.Unread ? "tp-gold" : "tp-text"));
            who.Add(T(() => " · " + m.CurrentFrom, "tp-muted"));
            text.Add(T(() => m.CurrentText, "tp-meta"));
            var att = El(row, "tp-mail-att");
            for (int i = 0; i < m.Items.Count; i++)
            {
                // The attachment is copied into a loop-local variable because the click lambda
                // would otherwise capture the shared loop index i.
                var a = m.Items[i];
                var attachment = new Button { name = "tp-attachment-" + m.Id + "-" + i };
                attachment.AddToClassList("tp-slot");
                attachment.clicked += () => OpenItem(a, attachment);
                attachment.Add(Tile(a, Token("--tp-mini-tile-n", 48f)));
                att.Add(attachment);
            }
            if (m.Gold > 0) att.Add(Money(m.Gold));
            // The ids are copied into locals so the button lambdas capture these values and not
            // the loop variable m.
            long collectId = m.Id;
            long linkId = m.Link;
            // A mail that carries a listing link gets only View listing and never a take button.
            if (linkId != 0)
                row.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.view.listing", "View listing"), () => { model.OpenLink(linkId); }, "tp-mail-action"), "tp-open-link-" + collectId));
            else
            {
                // The label shows Collecting… while that mail is being taken. If it has items
                // (loaded or counted through AttachmentCount), it reads Take all when gold is also
                // attached, or Take items when there is none. Otherwise it reads Take gold.
                var act = Named(Btn(() => model.IsCollecting(collectId) ? TradePostText.Get("ui.tradepost.mail.collecting", "Collecting…")
                        : (m.Items.Count > 0 || m.AttachmentCount > 0) ? (m.Gold > 0 ? TradePostText.Get("ui.tradepost.text.take.all", "Take all") : TradePostText.Get("ui.tradepost.text.take.items", "Take items"))
                        : TradePostText.Get("ui.tradepost.text.take.gold", "Take gold"), () => model.Take(collectId), "tp-mail-action"), "tp-take-" + collectId);
                // The take button is disabled while collecting, or when the mail has no items, no
                // counted attachments and no gold.
                act.SetEnabled(!model.IsCollecting(collectId) && (m.Items.Count > 0 || m.AttachmentCount > 0 || m.Gold > 0));
                row.Add(act);
            }
        }
        foot.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.close", "Close"), model.Dismiss), "tp-dialog-cancel"));
    }

    // Opens the augment-type list under its pick button. Multi-select: after each toggle the list
    // reopens while the order dialog is still up, and no type beyond the third can be picked.
    void OrderAugmentMenu()
    {
        // Types is read once when the menu opens. That is why each toggle reopens the menu: the
        // new list and limits are recomputed from the form.
        var types = model.OrderForm.RequiredAugTypes;
        var origin = Root.Q("tp-opick-augType");
        Func<string> titleFn = () => TradePostText.Get("ui.tradepost.text.augment.type", "Augment type");
        Func<string[]> optionsFn = () => TradePostRules.AugTypeOptions;
        // The current mark is the last type picked, or -1 when none is picked. The reopen goes
        // through the root scheduler and is skipped if the dialog is no longer NewOrder.
        MenuPages(origin, titleFn, optionsFn, types.Length > 0 ? types[types.Length - 1] : -1,
            n => { model.ToggleOrderAugment(n); Root.schedule.Execute(() => { if (model.Dialog == TradeDialog.NewOrder) OrderAugmentMenu(); }); },
            n => n == 0 ? types.Length == 0 : types.Contains(n),
            n => n == 0 || types.Contains(n) || types.Length < 3);
    }

    /// <summary>
    /// Single-select form of MenuPages: by default only the current value is marked selected, and
    /// every option stays enabled.
    /// </summary>
    void Menu(VisualElement anchor, Func<string> title, Func<string[]> options, int current, Action<int> pick, Func<int, bool> selected = null)
        => MenuPages(anchor, title, options, current, pick, selected ?? (n => n == current), n => true);
}
