/*
 * Builds the Trade Post's buy and sell tabs as UI Toolkit element trees from the shared model,
 * using partial-class helpers (Btn, El, Row, Details and others) and adding results to the shared
 * toolbar and body containers. BuyTab draws search, filters, sort and paging controls, then either
 * reuses the cached listing list or rebuilds it from model.Results, and finishes with a details
 * pane whose footer comes from BuyFooter. SellToolbar switches between OwnList and NewListing and
 * shows the listing allowance through Rule. Enable states and labels follow model.Busy, model.Op
 * and the account's gold and listing cap. NewListing registers Enter-key handlers in fieldSubmits
 * for its two text fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;

public sealed partial class TradePostView {
    /// <summary>
    /// Draws the buy tab. The toolbar is rebuilt on every call, while the listing list is kept if
    /// nothing that shapes it has changed.
    /// </summary>
    void BuyTab() {
        var res = model.Results;
        // The count is taken once here and is reused for the button's label and its "tp-selected"
        // style.
        var activeFilterCount = TradePostRules.ActiveFilters(model.Filters).Count;
        toolbar.Add(SearchBox("q", () => TradePostText.Get("ui.tradepost.text.search.item.name", "Search item name"), model.Query, model.SetQuery));
        toolbar.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.filters", "Filters") + (activeFilterCount > 0 ? " · " + activeFilterCount : ""),
            () => model.OpenFilters(false),
            activeFilterCount > 0 ? "tp-selected" : null), "tp-filters"));
        if (pc) {
            var chips = El(toolbar, "tp-chips");
            // On PC, up to two active filters appear as chips. Each chip text reads the current
            // filter list again, at the index it captured.
            for (var i = 0; i < Math.Min(2, TradePostRules.ActiveFilters(model.Filters).Count); i++) {
                // Copying the loop variable gives each chip lambda its own index. Without the
                // copy, every lambda would share the loop variable and read its final value.
                var index = i;
                chips.Add(T(() => TradePostRules.ActiveFilters(model.Filters)[index], "tp-chip"));
            }
        }
        // Declared before it is assigned so the click lambda can pass the button itself to Menu as
        // the anchor. The lambda reads the variable only on click, when it has already been
        // assigned.
        Button sort = null;
        // Full "Sort: name" text on PC layouts other than laptop; otherwise the short sort name.
        // The menu lists sort indexes 0 to 19.
        sort = Named(Btn(() => pc && !laptop
            ? TradePostText.Format("ui.tradepost.sort", "Sort: {0}", TradePostRules.SortName(model.Sort))
            : TradePostRules.SortShort(model.Sort),
            () => Menu(sort, () => TradePostText.Get("ui.tradepost.text.sort.all.pages.premium.listings.stay.on.top", "Sort all pages · premium listings stay on top"),
                () => Enumerable.Range(0, 20).Select(TradePostRules.SortName).ToArray(), model.Sort, model.SetSort)), "tp-sort");
        toolbar.Add(sort);
        toolbar.Add(Pager(res.Page, res.Pages, () => model.Turn(-1), () => model.Turn(1), "tp"));

        // The selected row is updated cheaply for same-page selection changes.
        var retainSelection = retainedListings != null && renderedResults == res && renderedSearch == model.Search
            && renderedBusy == model.Busy && renderedListingLock == (model.Op?.ListingId ?? 0L)
            && renderedDetailedSlots == ItemsUiFlags.DetailedSlots;
        if (retainSelection) {
            // The cached list is added back as it is. Only the "tp-row-sel" class moves, to the
            // row named "tp-row-" plus the selected id.
            body.Add(retainedListings);
            foreach (var old in retainedListings.Query<Button>(className: "tp-row").ToList())
                old.EnableInClassList("tp-row-sel", old.name == "tp-row-" + model.SelectedListing);
        } else {
            // The old list's localization bindings are removed before it is replaced, so they are
            // not kept alive by the localizer.
            if (retainedListings != null) localization.Unbind(retainedListings);
            // Stores the snapshot that the next call compares against to decide whether to reuse.
            renderedResults = res;
            renderedSearch = model.Search;
            renderedBusy = model.Busy;
            renderedListingLock = model.Op?.ListingId ?? 0;
            renderedDetailedSlots = ItemsUiFlags.DetailedSlots;
        // The new list becomes the cache for later calls.
        var list = retainedListings = El(body, "tp-list");
        list.name = "tp-buy-list";
        // Shows a 1-based range with 50 rows per page. For example, page 3 with 20 rows out of 120
        // total gives (3-1)*50+1 = 101 and (3-1)*50+20 = 120, so "101–120 of 120". It shows "0"
        // unless the search is "ok" and rows exist.
        Func<string> subtitle = () => model.Search == "loading" ? TradePostText.Get("ui.tradepost.text.searching", "Searching…") :
            TradePostText.Format("ui.tradepost.listings.count", "Item · {0} listings",
                res.Rows.Count > 0 && model.Search == "ok"
                    ? TradePostText.Format("ui.tradepost.range", "{0}–{1} of {2}",
                        TradePostRules.N((res.Page - 1) * 50 + 1), TradePostRules.N((res.Page - 1) * 50 + res.Rows.Count), TradePostRules.N(res.Total))
                    : "0");
        Head(list, "tp-cols-buy", subtitle, () => TradePostText.Get("ui.tradepost.text.seller.time.left", "Seller · time left"), () => TradePostText.Get("ui.tradepost.text.price", "Price"));
        // States are checked in order: too many name matches, failed, and an empty "ok" result.
        // Anything else, including "loading", draws rows.
        if (model.Search == "many")
            Empty(list, () => TradePostText.Format("ui.tradepost.search.many", "More than {0} item names match “{1}”", model.NameLimit, model.Query), () => TradePostText.Get("ui.tradepost.text.type.more.letters.no.search.was.sent.your.filters.stay.as.they.are", "Type more letters. No search was sent; your filters stay as they are."), null, null);
        else if (model.Search == "failed")
            Empty(list, () => TradePostText.Get("ui.tradepost.text.search.failed", "Search failed"), () => TradePostText.Get("ui.tradepost.text.the.market.did.not.answer.your.search.and.filters.are.kept", "The market did not answer. Your search and filters are kept."), () => TradePostText.Get("ui.tradepost.text.try.again", "Try again"), model.Retry);
        else if (res.Rows.Count == 0 && model.Search == "ok") {
            // NameCount 0 means no item name matched at all. Otherwise names matched but no
            // listing passed the filters. Both cases offer model.Reset.
            if (res.NameCount == 0) Empty(list, () => TradePostText.Format("ui.tradepost.search.none", "No item is called “{0}”", model.Query), () => TradePostText.Get("ui.tradepost.text.check.the.spelling.no.listing.was.searched", "Check the spelling. No listing was searched."), () => TradePostText.Get("ui.tradepost.text.clear.search.and.filters", "Clear search and filters"), model.Reset);
            else Empty(list, () => TradePostText.Get("ui.tradepost.text.no.listings.match", "No listings match"), () => TradePostText.Get("ui.tradepost.text.change.the.item.name.or.the.filters", "Change the item name or the filters."), () => TradePostText.Get("ui.tradepost.text.clear.search.and.filters", "Clear search and filters"), model.Reset);
        } else {
            var rows = Rows(list);
            // While loading, the old rows stay visible and are marked with "tp-loading".
            if (model.Search == "loading") rows.AddToClassList("tp-loading");
            foreach (var item in res.Rows) {
                // The row name "tp-row-" + id is what the retained-list branch uses to find the
                // selected row.
                var b = Row(rows, "tp-row-" + item.Id, () => model.SelectListing(item.Id), item.Id == model.SelectedListing, item.Premium ? "tp-premium" : null);
                // A row is locked only while a buy operation is pending for this exact listing.
                Lock(b, model.Locked(TradeOpKind.Buy) && model.Op.ListingId == item.Id);
                b.AddToClassList("tp-cols-buy");
                b.Add(Tile(item.Item, Token("--tp-tile-n", 64f)));
                b.Add(NameCell(() => TradePostRules.ItemName(item.Item), () => Meta(item.Item, item.Part, item.Level, item.Class), item.Premium));
                b.Add(Who(item.Seller, item.Online, item.Hours, "tp-col-who"));
                El(b, "tp-col-price").Add(Money(item.Price));
            }
            // Runs after all rows are added so the selected row exists to scroll to.
            ScrollToSelected(rows);
        }
        Foot(list, () => TradePostText.Get("ui.tradepost.text.premium.listings.show.first", "Premium listings show first"), () => TradePostText.Get("ui.tradepost.text.sold.gold.arrives.by.mail", "Sold gold arrives by mail"));
        }

        // The details pane shows a listing only if it is on the current page and the search is
        // "ok" or "loading". In any other state, the placeholder text is shown.
        var selected = res.Rows.FirstOrDefault(l => l.Id == model.SelectedListing);
        if (selected != null && (model.Search == "ok" || model.Search == "loading"))
            body.Add(Details(selected.Item, () => TradePostText.Get("ui.tradepost.text.item.details", "Item details"), SalesBlock(selected.Item), BuyFooter(selected)));
        else body.Add(Details(null, () => TradePostText.Get("ui.tradepost.text.item.details", "Item details"), null, null, () => TradePostText.Get("ui.tradepost.text.no.listing.selected", "No listing selected.")));
    }

    /// <summary>
    /// Builds the buy details footer: seller, optional note, price, a gold shortfall warning and
    /// the actions.
    /// </summary>
    VisualElement BuyFooter(TradeListing l) {
        var footer = new VisualElement();
        // A listing counts as the user's own if it is flagged Own or the seller name equals the
        // account name. Own listings get a link to the Sell tab instead of Buy.
        var own = l.Own || l.Seller == model.Account.Name;
        // For example, a price of 500 with 320 gold makes low true, and the warning reads "You
        // need 180 more gold."
        var low = l.Price > model.Account.Gold;
        footer.Add(Kv(() => TradePostText.Get("ui.tradepost.text.seller", "Seller"), Who(l.Seller, l.Online, l.Hours, null, true)));
        // The note row appears only when the note is not empty.
        if (l.Note.Length > 0) footer.Add(Kv(() => TradePostText.Get("ui.tradepost.text.note", "Note"), T(() => "“" + l.Note + "”", "tp-value")));
        footer.Add(Kv(() => TradePostText.Get("ui.tradepost.text.price", "Price"), Money(l.Price)));
        if (low) footer.Add(T(() => TradePostText.Format("ui.tradepost.gold.short", "You need {0} more gold.", TradePostRules.N(l.Price - model.Account.Gold)), "tp-warn"));
        var actions = El(footer, "tp-actions");
        if (own) actions.Add(Named(Grow(Btn(() => TradePostText.Get("ui.tradepost.text.your.listing.manage.in.sell", "Your listing · manage in Sell"), model.GotoOwn)), "tp-goto-own"));
        else {
            // A contacts change can occur while the window is open. If the seller
            // becomes blocked, do not keep a persistent whisper shortcut for them.
            if (!Blocked(l.Seller)) {
                // The short whisper stays usable while buying is busy, except when a
                // purchase of the same listing is unresolved.
                var whisper = IconBtn("inspection_pilot_whisper", () => TradePostText.Format("ui.tradepost.whisper", "Whisper {0}", l.Seller), () => model.Whisper(l));
                whisper.name = "tp-whisper";
                // The whisper button is disabled only while a buy lock exists on this same
                // listing.
                whisper.SetEnabled(!model.Locked(TradeOpKind.Buy) || model.Op.ListingId != l.Id);
                UseFlatButton(whisper);
                actions.Add(whisper);
            }
            var buy = Named(Grow(Btn(() => TradePostText.Get("ui.tradepost.text.buy.item", "Buy item"), () => model.ShowConfirm(l.Id), "tp-primary")), "tp-buy");
            // Buy needs enough gold and no operation in progress. Clicking it only opens a
            // confirmation through ShowConfirm.
            buy.SetEnabled(!low && !model.Busy);
            actions.Add(GuestLock(buy));
        }
        return footer;
    }

    /// <summary>
    /// Adds the toggle between "My listings" and "New listing", plus the listing allowance line, to
    /// the toolbar.
    /// </summary>
    void SellToolbar() {
        var toggle = El(toolbar, "tp-segment");
        // The selected side gets "tp-selected" and the other gets "tp-quiet", based on
        // model.SellMine.
        toggle.Add(Named(Btn(() => TradePostText.Format("ui.tradepost.listings.mine", "My listings {0}", model.MyListings.Count), () => model.SetSellMine(true), model.SellMine ? "tp-selected" : "tp-quiet"), "tp-view-mine"));
        Func<string> newText = () => TradePostText.Get("ui.tradepost.text.new.listing", "New listing");
        toggle.Add(Named(Btn(newText, () => model.SetSellMine(false), model.SellMine ? "tp-quiet" : "tp-selected"), "tp-view-new"));
        toolbar.Add(Rule(model.MyListings.Count, model.Tier.Listings, () => TradePostText.Get("ui.tradepost.text.listings", "listings"), () => TradePostText.Format("ui.tradepost.listings.duration", " · {0} each · per account", TradePostRules.HoursText(model.Tier.Hours))));
    }

    /// <summary>
    /// n and cap are fixed when the element is built; only the text lambdas are evaluated again
    /// later. Reaching the cap (n &gt;= cap) shows the text in "tp-bad" and adds an Upgrade VIP
    /// button.
    /// </summary>
    VisualElement Rule(int n, int cap, Func<string> what, Func<string> tail) {
        var r = El(null, "tp-rule");
        r.Add(T(() => TradePostText.Format("ui.tradepost.allowance", "{0} VIP: {1} of {2} {3}", TradePostText.Vocabulary(model.Account.Vip), n, cap, what()), n >= cap ? "tp-bad" : "tp-text"));
        r.Add(T(tail, "tp-muted"));
        if (n >= cap) r.Add(Named(Btn(() => TradePostText.Get("ui.tradepost.text.upgrade.vip", "Upgrade VIP"), model.UpgradeVip, "tp-vip"), "tp-vip"));
        return r;
    }

    /// <summary>
    /// Draws the user's own listings and the details of the selected one.
    /// </summary>
    void OwnList() {
        // The selection is looked up by id, so sel is null when the selected id is not one of the
        // user's listings.
        var sel = model.MyListings.FirstOrDefault(l => l.Id == model.SelectedListing);
        var list = El(body, "tp-list");
        list.name = "tp-own-list";
        Head(list, "tp-cols-own", () => TradePostText.Get("ui.tradepost.text.item", "Item"), () => TradePostText.Get("ui.tradepost.text.time.left", "Time left"), () => TradePostText.Get("ui.tradepost.text.price", "Price"), () => "");
        // A failed load with no cached listings offers a retry. An empty list that did not fail
        // offers to switch to New listing.
        if (model.MyListings.Count == 0 && model.MyListingsFailed)
            Empty(list, () => TradePostText.Get("ui.tradepost.text.could.not.load", "Could not load."), () => TradePostText.Get("ui.tradepost.text.the.market.did.not.answer.try.again", "The market did not answer. Try again."), () => TradePostText.Get("ui.tradepost.text.try.again", "Try again"), model.Refresh);
        else if (model.MyListings.Count == 0) Empty(list, () => TradePostText.Get("ui.tradepost.text.you.have.no.items.listed", "You have no items listed"), () => TradePostText.Get("ui.tradepost.text.list.an.item.from.your.bag", "List an item from your bag."), () => TradePostText.Get("ui.tradepost.text.new.listing", "New listing"), () => model.SetSellMine(false));
        else {
            var rows = Rows(list);
            foreach (var l in model.MyListings) {
                var b = Row(rows, "tp-own-" + l.Id, () => model.SelectOwn(l.Id), l == sel);
                b.AddToClassList("tp-cols-own");
                // A row is locked only while a remove operation targets this listing.
                Lock(b, model.Locked(TradeOpKind.Remove) && model.Op.ListingId == l.Id);
                b.Add(Tile(l.Item, Token("--tp-tile-n", 64f)));
                b.Add(NameCell(() => TradePostRules.ItemName(l.Item), () => Meta(l.Item, l.Part, l.Level, l.Class), l.Premium));
                El(b, "tp-col-time").Add(TimeLabel(l.Hours));
                El(b, "tp-col-price").Add(Money(l.Price));
                var action = Named(Btn(() => TradePostText.Get("ui.tradepost.text.remove", "Remove"), () => model.ShowRemove(l.Id), "tp-row-action"), "tp-remove-" + l.Id);
                // Remove buttons are disabled while any operation is busy. The button only opens a
                // confirmation through ShowRemove.
                action.SetEnabled(!model.Busy);
                El(b, "tp-col-act").Add(action);
            }
            ScrollToSelected(rows);
        }
        Foot(list, () => TradePostText.Get("ui.tradepost.text.removed.and.expired.items.return.by.mail", "Removed and expired items return by mail"), () => TradePostText.Get("ui.tradepost.text.sold.the.full.price.arrives.by.mail", "Sold: the full price arrives by mail"));

        // With no selection, a placeholder details pane is added and the method stops, so no
        // footer is built.
        if (sel == null) { body.Add(Details(null, () => TradePostText.Get("ui.tradepost.text.item.details", "Item details"), null, null, () => TradePostText.Get("ui.tradepost.text.no.listing", "No listing."))); return; }

        var footer = new VisualElement();
        footer.Add(Kv(() => TradePostText.Get("ui.tradepost.text.listing", "Listing"), T(() => TradePostRules.TimeLeft(sel.Hours), "tp-value")));
        footer.Add(Kv(() => TradePostText.Get("ui.tradepost.text.fee.paid.not.refunded", "Fee paid, not refunded"), Money(sel.FeePaid)));
        footer.Add(Kv(() => TradePostText.Get("ui.tradepost.text.price", "Price"), Money(sel.Price)));
        var actions = El(footer, "tp-actions");
        var remove = Named(Grow(Btn(() => TradePostText.Get("ui.tradepost.text.remove", "Remove"), () => model.ShowRemove(sel.Id))), "tp-remove-listing");
        remove.SetEnabled(!model.Busy);
        actions.Add(remove);

        body.Add(Details(sel.Item, () => TradePostText.Get("ui.tradepost.text.item.details", "Item details"), SalesBlock(sel.Item), footer, null));
    }

    /// <summary>
    /// Draws the bag picker and the listing form for the chosen item.
    /// </summary>
    void NewListing() {
        var bag = model.SaleBag.ToList();
        var chosen = model.ListItem;
        // The bag selection is synced to the chosen item before RenderBag uses it.
        if (chosen != null) model.SelectedBag = chosen.itemUniqueID;
        // pend is true only while the running operation is a List, and it is passed to RenderBag.
        var pend = model.Busy && model.Op.Kind == TradeOpKind.List;
        // Inputs are disabled when the listing cap is reached, an operation is busy, or no item is
        // chosen.
        var noListing = model.MyListings.Count >= model.Tier.Listings || model.Busy || chosen == null;

        RenderBag(bag, chosen, pend);
        var right = El(body, "tp-listing-content");
        right.name = "tp-listing-content";
        var bay = Details(chosen, () => TradePostText.Get("ui.tradepost.text.item.details", "Item details"), chosen != null ? SalesBlock(chosen) : null, null, () => TradePostText.Get("ui.tradepost.text.your.bag.is.empty.sentence", "Your bag is empty."));
        right.Add(bay);

        // Phone/floating changes placement only. No field, button or validation rule changes.
        if (PhoneFloor && chosen != null) {
            var aside = bay.Q(null, "tp-aside-top");
            var preview = bay.Q<Button>("tp-item-preview");
            var pane = El(null, "tp-listing-preview");
            preview.style.minHeight = UiScale.TouchFloor(panelScale);
            pane.Add(preview);
            pane.Add(aside.Q<Button>("tp-full"));
            localization.Unbind(aside);
            aside.RemoveFromHierarchy();
            bay.Insert(0, pane);
            AsideScroll(bay).Add(bay.Q("tp-sales"));
        }

        var form = El(right, "tp-form");
        form.name = "tp-form";
        var sales = model.SalesOf(chosen);
        var q = model.QuoteFor(chosen);
        var fee = model.ListFee;
        var warn = chosen != null ? TradePostRules.WarnDirection(sales, model.Price) : null;
        var block = model.ListBlock();

        var f1 = El(form, "tp-field");
        f1.Add(T(() => TradePostText.Get("ui.tradepost.text.price", "Price"), "tp-field-label"));
        // A price of 0 is shown as an empty field. Input goes through Digits before SetPrice.
        var price = Field("price", model.Price > 0 ? model.Price.ToString() : "", 9, s => model.SetPrice(Digits(s)), () => "", true);
        price.SetEnabled(!noListing);
        f1.Add(price.parent);
        price.style.minHeight = UiScale.TouchFloor(panelScale);
        // The median button appears only with at least 5 sales. It shows the entry at index
        // Length/2, clamped to the array. For example, 6 sales gives index 3, and the value is
        // passed to RoundSig with 3 before formatting.
        if (sales.Length >= 5) {
            var median = Named(Btn(() => TradePostText.Format("ui.tradepost.median", "Use median {0} g", TradePostRules.N(TradePostRules.RoundSig(sales[Math.Clamp(sales.Length / 2, 0, sales.Length - 1)], 3))), model.UseMedian), "tp-median");
            median.SetEnabled(!noListing);
            f1.Add(median);
        }
        var f2 = El(form, "tp-field");
        f2.Add(T(() => TradePostText.Get("ui.tradepost.text.note", "Note"), "tp-field-label"));
        var msg = Field("msg", model.Message, 17, model.SetMessage, () => TradePostText.Get("ui.tradepost.text.optional", "Optional"), false);
        msg.SetEnabled(!noListing);
        f2.Add(msg.parent);
        msg.parent.AddToClassList("tp-has-count");
        // The counter uses the same limit of 17 that is passed to the note field.
        msg.parent.Add(T(() => model.Message.Length + "/17", "tp-count"));
        var premium = Named(Switch(() => TradePostText.Get("ui.tradepost.text.premium", "Premium"), model.Premium, model.TogglePremium), "tp-premium-toggle");
        premium.SetEnabled(!noListing);
        f2.Add(premium);

        // For premium listings, the note reports a quote error first, then a received quote, and
        // otherwise says it is waiting. Non-premium listings show the fixed-fee text.
        Func<string> note = () => model.Premium
            ? (model.QuoteError != null ? TradePostText.Get("ui.tradepost.text.premium.fee.unavailable", "Premium fee unavailable. Cancel; it will not list.") :
                (model.Quote != null ? TradePostText.Get("ui.tradepost.text.premium.fee.final", "Fee from the server. Last quote wins.") : TradePostText.Get("ui.tradepost.text.waiting.for.the.server.fee", "Waiting for the server fee…")))
            : TradePostText.Get("ui.tradepost.text.no.vip.required", "No VIP required. Fixed fee.");
        form.Add(Named(T(note, model.Premium ? "tp-note-gold" : "tp-note"), "tp-quote-note"));

        var summary = El(form, "tp-summary");
        summary.name = "tp-list-summary";
        var sum = El(summary, "tp-sum");
        // The fee is styled "tp-bad" when it exceeds the account's gold.
        sum.Add(Kv(() => TradePostText.Get("ui.tradepost.text.fee.not.refunded", "Fee, not refunded"), Money(fee, fee > model.Account.Gold ? "tp-bad" : null)));
        // A listing block takes priority over a price warning. Only when neither applies is the
        // payout line shown, equal to model.Price.
        if (block != null) sum.Add(Named(T(() => TradePostText.Get("ui.tradepost.text.remove.the.current.listing", "Remove the current listing first."), "tp-warn"), "tp-list-block"));
        else if (warn != null) sum.Add(T(() => warn, "tp-caution"));
        else sum.Add(Kv(() => TradePostText.Get("ui.tradepost.text.you.get.by.mail", "You get by mail"), Money(model.Price)));

        var actions = El(summary, "tp-actions");
        actions.name = "tp-list-actions";
        // Retry fee appears only when premium is on and the quote failed.
        if (model.Premium && model.QuoteError != null) {
            var retry = Named(Btn(() => TradePostText.Get("ui.tradepost.text.retry.fee", "Retry fee"), model.RetryQuote), "tp-quote-retry");
            retry.SetEnabled(!noListing);
            actions.Add(retry);
        }

        // Give the action enough physical touch target, including on phone layouts.
        var list = Named(Btn(() => TradePostText.Format("ui.tradepost.list.button", "List for {0} g", TradePostRules.N(model.Price)), model.List, "tp-primary"), "tp-list-submit");
        list.style.minHeight = UiScale.TouchFloor(panelScale);
        // The submit button depends only on there being no listing block and no busy operation,
        // not on noListing.
        list.SetEnabled(block == null && !model.Busy);
        actions.Add(GuestLock(list));
        // Enter in either field lists only if the button is enabled in the hierarchy.
        // enabledInHierarchy also reflects disabled ancestors, such as any that GuestLock adds.
        Action submit = () => { if (list.enabledInHierarchy) model.List(); };
        fieldSubmits["price"] = submit;
        fieldSubmits["msg"] = submit;
    }
}
