/*
 * Holds the client-side state of a trade post screen (market search, selling from the bag, buy
 * orders and the mailbox) and turns user actions into requests on an ITradePostService whose
 * replies arrive through callbacks. Each request stream (search, orders, own lists, mail, quotes,
 * links) has its own serial counter that the callback captures, so a reply that arrives after a
 * newer request of the same stream is dropped. Trades go through Submit, Send and Reply: one
 * TradeOp is tracked in Op, gold is held locally when not online, and a success reloads every
 * list. Views listen to Changed to redraw and to Notice for messages. With a
 * TradePostNetworkService the constructor subscribes to its events and Dispose removes those
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using Newtonsoft.Json;

public sealed class TradePostModel
{
    /// <summary>
    /// Every request goes to this service; whether it is a TradePostNetworkService decides Online
    /// and the network-only paths such as silent reloads and availability checks.
    /// </summary>
    public readonly ITradePostService Service;
    /// <summary>
    /// Item definition lookup by id, used for order conditions, removal rules and charge checks.
    /// </summary>
    readonly Func<int, Item> fetch;
    /// <summary>
    /// Item ids that name searches match against; the constructor copies the passed list.
    /// </summary>
    readonly IList<int> catalog;

    public TradeTab Tab;
    public bool SellMine = true;
    public bool OrderBrowse = true;
    public bool Compare;
    public string Query = "";
    public string OrderText = "";
    /// <summary>
    /// Search state read by views: "ok", "loading", "many" (too many matching names) or "failed";
    /// RunSearch sets it.
    /// </summary>
    public string Search = "ok";
    public int[] Filters = TradePostRules.DefaultFilters();
    public int[] OrderFilters = TradePostRules.DefaultFilters();
    /// <summary>
    /// Working copy edited in the filter dialog; DraftOrders tells ApplyFilters which array
    /// receives it.
    /// </summary>
    public int[] Draft;
    public bool DraftOrders;
    public int Page = 1;
    public int OrderPage = 1;
    public string FilterTab = "Item";
    public int Price = 45600;
    public string Message = "Fresh from battle";
    public string OrderFormText = "";
    public int Sort;
    public int OrderSort;
    /// <summary>
    /// Sales history per SalesKey; Refresh drops entries whose array is empty so they are asked for
    /// again.
    /// </summary>
    readonly Dictionary<string, int[]> sales = new Dictionary<string, int[]>();
    /// <summary>
    /// Keys whose Sales request is still in flight, so SalesOf sends one request per key.
    /// </summary>
    readonly HashSet<string> pendingSales = new HashSet<string>();
    /// <summary>
    /// Mail ids with a Take in flight; a second Take on the same id does nothing until the first
    /// returns.
    /// </summary>
    readonly HashSet<long> collecting = new HashSet<long>();
    public long SelectedListing;
    public long SelectedOwn;
    public long SelectedOrder;
    public long SelectedMine;
    /// <summary>
    /// Id the open dialog acts on: a listing for Confirm and Remove, an order for SellPick,
    /// SellConfirm, CancelOrder and MailLink.
    /// </summary>
    public long DialogRef;
    public long LinkListing;

    public int SelectedBag;
    public int PickUid;
    public TradeAccount Account => Service.Account;
    public TradePostRules.Tier Tier => Account.Tier;

    /// <summary>
    /// The network service starts with zero price and an empty message. Its Changed event reloads
    /// the unread count, and its notices are shown as errors.
    /// </summary>
    public TradePostModel(ITradePostService service, Func<int, Item> fetchItem, IList<int> tradeableIds)
    {
        Service = service;
        fetch = fetchItem;
        catalog = tradeableIds.ToList();
        if (service is TradePostNetworkService)
        {
            Price = 0;
            Message = "";
        }
        if (service is TradePostNetworkService net)
        {
            net.Changed += NetworkChanged;
            net.Notice += TellError;
        }
    }

    /// <summary>
    /// A cached quote is returned when it belongs to the item's uid. While a quote for the same uid
    /// is waiting or has failed, no new request is sent and null is returned; RetryQuote clears
    /// that state. Otherwise a request tagged with a new quoteSerial starts. SelectBag, Reject and
    /// later requests bump the serial, which makes older callbacks return early.
    /// </summary>
    public TradeQuote QuoteFor(InventoryItem i)
    {
        if (i == null) return null;
        if (Quote != null && Quote.ItemUid == i.itemUniqueID) return Quote;
        if (quoteUid == i.itemUniqueID && (quoteWaiting || QuoteErrorCode != null)) return null;
        quoteUid = i.itemUniqueID;
        quoteWaiting = true;
        int mine = ++quoteSerial;
        QuoteErrorCode = null;
        Service.Quote(i, q =>
        {
            if (mine != quoteSerial) return;
            if (q == null || q.Error != null)
            {
                quoteWaiting = false;
                // A null result has no code of its own, so it is stored as "pending".
                QuoteErrorCode = (q != null ? q.Error : null) ?? "pending";
                Raise();
                return;
            }
            // A reply for a uid other than the one asked for last is ignored.
            if (q.ItemUid != quoteUid) return;
            Quote = q;
            QuoteErrorCode = null;
            quoteWaiting = false;
            Raise();
        });
        // Non-null here only when the service answered synchronously inside the call above.
        return Quote != null && Quote.ItemUid == i.itemUniqueID ? Quote : null;
    }

    /// <summary>
    /// Works only after a failed quote, and not while a quote is waiting or a List op holds the
    /// form; it clears the failure and asks again for the current ListItem.
    /// </summary>
    public void RetryQuote()
    {
        if (quoteWaiting || QuoteErrorCode == null || Locked(TradeOpKind.List)) return;
        Quote = null;
        QuoteErrorCode = null;
        QuoteFor(ListItem);
        Raise();
    }

    public string QuoteErrorCode { get; private set; }
    public string QuoteError => QuoteErrorCode != null ? TradePostNetworkService.Message(QuoteErrorCode) : null;
    public bool Online => Service is TradePostNetworkService;
    public bool Staff;
    public int NameLimit = 200;
    /// <summary>
    /// Feature switches supplied by the host, all off by default; Orderable reads them to decide
    /// which items buy orders may name.
    /// </summary>
    public Func<bool> CageOn = () => false;
    public Func<bool> TreatsOn = () => false;
    public Func<bool> MealsOn = () => false;
    public Func<bool> BoxesGone = () => false;
    public Func<bool> RemovedOrdersOn = () => false;

    /// <summary>
    /// Bumping these three serials makes pending own-list, mail and link callbacks do nothing.
    /// </summary>
    public void Dispose()
    {
        ++ownSerial;
        ++mailSerial;
        ++linkSerial;
        if (Service is TradePostNetworkService net)
        {
            net.Changed -= NetworkChanged;
            net.Notice -= TellError;
        }
    }

    void NetworkChanged()
    {
        // The count callback only stores Unread; the Raise below redraws.
        Service.InboxCount(n => { Unread = n; });
        Raise();
    }
    /// <summary>
    /// An op blocks new ones only while Pending or Unresolved. A Rejected or Done op stays in Op
    /// for display until ClearOp or the next Submit.
    /// </summary>
    public bool Busy => Op != null && (Op.State == TradeOpState.Pending || Op.State == TradeOpState.Unresolved);
    public Func<bool> GuestLocked = () => false;
    public Action ExplainGuestLock;

    /// <summary>
    /// Returns true and lets the host explain when guests may not trade; each trading entry point
    /// checks this first.
    /// </summary>
    bool GuestRefused()
    {
        if (!GuestLocked()) return false;
        ExplainGuestLock?.Invoke();
        return true;
    }

    /// <summary>
    /// A form is frozen only while the busy op is of the same kind, so the other forms stay
    /// editable.
    /// </summary>
    public bool Locked(TradeOpKind kind) => Busy && Op.Kind == kind;

    public Item Def(int id) => fetch(id);

    public TradeDialog Dialog;
    TradeDialog fullReturn;
    public bool Premium;
    public TradeQuote Quote;
    public TradeOrder OrderForm;
    public long PickOrder;

    public Action<TradeListing> OnWhisper;
    public Action OnUpgradeVip;
    public void Inform(string text) => Tell(text);
    public void InformLocalized(Func<string> text) => TellError(text);
    public InventoryItem Full;

    public TradeOp Op;
    int linkSerial;
    public string MailNote;
    public Func<string> ResolveMailNote;
    public string CurrentMailNote => ResolveMailNote?.Invoke() ?? MailNote;
    public bool MailNoteFull;

    public bool NoticeIsError { get; private set; }
    public event Action<Func<string>> Notice;
    public event Action Changed;
    void Raise() { Changed?.Invoke(); }

    void Tell(Func<string> text) { Tell(text, false); }
    /// <summary>
    /// NoticeIsError is set before the event fires, so handlers read the flag that belongs to this
    /// message.
    /// </summary>
    void Tell(Func<string> text, bool isError)
    {
        NoticeIsError = isError; Notice?.Invoke(text); }
    void TellError(Func<string> text) { Tell(text, true); }
    void Tell(string text) { Tell(() => text); }

    public TradeSearchResult Results = new TradeSearchResult();
    public TradeOrderResult OrderResults = new TradeOrderResult();
    public List<TradeListing> MyListings = new List<TradeListing>();
    public List<TradeOrder> MyOrders = new List<TradeOrder>();
    public List<TradeMail> Mail = new List<TradeMail>();
    public bool MyListingsFailed;
    public bool MyOrdersFailed;
    public int Unread;
    public bool MailLoading;

    /// <summary>
    /// Serial counters for the search, order-search, own-list and mail streams; each request
    /// increments one and its callback compares.
    /// </summary>
    int serial;
    int orderSerial;
    int ownSerial;
    int mailSerial;
    int quoteUid;
    int quoteSerial;
    bool quoteWaiting;
    bool ownLoading;
    /// <summary>
    /// Language in use when searches last ran; RefreshSearchLanguage compares it with the current
    /// one.
    /// </summary>
    string searchLanguage = LocalizationManager.Language;
    /// <summary>
    /// Offline op ids count up from this start value and are written in hex.
    /// </summary>
    int opSeq = 32559;

    /// <summary>
    /// Empty sales entries are removed first so the next SalesOf asks again; then market, orders,
    /// own lists and mail all reload.
    /// </summary>
    public void Refresh()
    {
        foreach (string key in sales.Where(entry => entry.Value.Length == 0).Select(entry => entry.Key).ToArray())
            sales.Remove(key);
        RunSearch(false);
        RunOrders();
        LoadMine();
        LoadMail();
    }

    public void RefreshSearchLanguage()
    {
        string language = LocalizationManager.Language;
        // Nothing reruns when the language has not changed, and a search with blank text is not
        // repeated.
        if (searchLanguage == language) return;
        searchLanguage = language;
        if (!string.IsNullOrWhiteSpace(Query)) RunSearch(false);
        if (!string.IsNullOrWhiteSpace(OrderText)) RunOrders();
    }

    public bool Shown(int id) => TradePostRules.Shown(id, Staff);
    bool OwnShown(int id) => TradePostRules.OwnShown(id, Staff);
    public IEnumerable<InventoryItem> SaleBag => Account.Bag.Where(b => Shown(b.itemID));

    /// <summary>
    /// Blank text gives null, which means no name restriction; otherwise the result is the distinct
    /// shown ids from the catalog and the orb reward ids whose name contains the text, ignoring
    /// case. An empty array means nothing matched.
    /// </summary>
    public int[] NameIds(string text)
    {
        string q = text.Trim();
        if (q.Length == 0) return null;
        return catalog.Concat(OrbRewardRules.ItemIds).Distinct().Where(Shown)
            .Where(id => TradePostRules.ItemName(id).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }

    /// <summary>
    /// For body 0 and each wild kind it tries three variants (plain, gold, red; never red and gold
    /// together) and keeps those whose summary contains the text. With two wild kinds, nine
    /// summaries are checked.
    /// </summary>
    int[] FindSeedVariants(string text)
    {
        var matches = new List<int>();
        void AddMatch(int body, bool red, bool gold)
        {
            if (TradePostRules.SeedSummary(body, red, gold).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                matches.Add(TradePostRules.SeedVariant(body, red, gold));
        }
        foreach (int body in MinionRules.WildKinds(true).Select(kind => kind.Id).Prepend(0))
        {
            AddMatch(body, false, false);
            AddMatch(body, false, true);
            AddMatch(body, true, false);
        }
        return matches.ToArray();
    }

    void RunSearch(bool resetPage)
    {
        if (resetPage) { Page = 1; SelectedListing = 0; }
        int mine = ++serial;
        int[] ids = NameIds(Query);
        // Seed variants are searched only when there is text, item 29817 is not already among the
        // name matches, and that item is shown.
        int[] seeds = ids != null && !ids.Contains(29817) && Shown(29817) ? FindSeedVariants(Query.Trim()) : null;
        // -1 means no text. Otherwise names counts item matches plus seed matches: 150 names and
        // 60 seeds give 210, which is over the default NameLimit of 200, so the search stops with
        // "many" and sends no request.
        int names = ids == null ? -1 : ids.Length + (seeds != null ? seeds.Length : 0);
        if (names > NameLimit)
        {
            Search = "many";
            Results = new TradeSearchResult();
            Raise();
            return;
        }
        // No match at all ends the search with an empty result and NameCount 0, without asking the
        // service.
        if (names == 0)
        {
            Search = "ok";
            Results = new TradeSearchResult { NameCount = 0 };
            Raise();
            return;
        }
        Search = "loading";
        // Filters are cloned so later edits to the array don't change a request in flight.
        Service.Search(new TradeQuery { Text = Query, ItemIds = ids, SeedVariants = seeds, Filters = (int[])Filters.Clone(), Sort = Sort, Page = Page }, r =>
        {
            if (mine != serial) return;
            if (r.Failed)
            {
                Search = r.TooManyNames ? "many" : "failed";
                Results = r;
                Raise();
                return;
            }
            // Rows are filtered by Shown on the client. The selection is kept if its row is still
            // present, otherwise it moves to the first row or 0.
            r.Rows.RemoveAll(l => !Shown(l.Item.itemID));
            Search = "ok";
            Results = r;
            Page = r.Page;
            r.NameCount = names;
            if (r.Rows.All(l => l.Id != SelectedListing))
                SelectedListing = r.Rows.Count > 0 ? r.Rows[0].Id : 0;
            Raise();
        });
        // Raising after the request starts shows "loading"; a synchronous service may already have
        // set the final state.
        Raise();
    }

    /// <summary>
    /// A failed reply keeps the previous rows when there are any and only redraws. If there are no
    /// rows, the failed result replaces them.
    /// </summary>
    void RunOrders()
    {
        int mine = ++orderSerial;
        Service.SearchOrders(new TradeOrderQuery { Text = OrderText, ItemIds = NameIds(OrderText), Filters = (int[])OrderFilters.Clone(), Sort = OrderSort, Page = OrderPage, MatchBag = MatchBag }, r =>
        {
            if (mine != orderSerial) return;
            if (r.Failed && OrderResults.Rows.Count > 0) { Raise(); return; }
            r.Rows.RemoveAll(o => !Shown(o.ItemId));
            OrderResults = r;
            OrderPage = r.Page;
            if (r.Rows.All(o => o.Id != SelectedOrder))
                SelectedOrder = r.Rows.Count > 0 ? r.Rows[0].Id : 0;
            Raise();
        });
    }

    /// <summary>
    /// Only with the network service, and not while an op is busy or own lists are loading. When an
    /// open order or a listing has passed its expiry, own lists reload silently at most once per 15
    /// units of service time.
    /// </summary>
    public const double OrderExpiryRefreshInterval = 15.0;
    double nextOrderExpiryRefresh = double.NegativeInfinity;
    public void Tick()
    {
        if (!(Service is TradePostNetworkService tick) || Busy || ownLoading) return;
        double now = tick.Now;
        if (now < nextOrderExpiryRefresh || !HasExpiredOpenOrder(now)) return;
        nextOrderExpiryRefresh = now + OrderExpiryRefreshInterval;
        LoadMineInternal(true);
    }
    /// <summary>
    /// Orders count only while their status is "open"; listings count whatever their state.
    /// </summary>
    bool HasExpiredOpenOrder(double now)
    {
        for (int i = 0; i < MyOrders.Count; i++)
        {
            TradeOrder o = MyOrders[i];
            if (o.Status == "open" && o.ExpiresAt <= now) return true;
        }
        for (int i = 0; i < MyListings.Count; i++)
            if (MyListings[i].ExpiresAt <= now) return true;
        return false;
    }

    void LoadMine() { LoadMineInternal(false); }

    /// <summary>
    /// A callback from an older load does nothing. If either list comes back null, its failed flag
    /// is set, the previous lists are kept and ownLoading still clears.
    /// </summary>
    void LoadMineInternal(bool silent)
    {
        int mine = ++ownSerial;
        ownLoading = true;
        Action<List<TradeListing>, List<TradeOrder>> done = (listings, orders) =>
        {
            if (mine != ownSerial) return;
            ownLoading = false;
            MyListingsFailed = listings == null;
            MyOrdersFailed = orders == null;
            if (listings == null || orders == null) { Raise(); return; }
            MyListings = listings.Where(l => OwnShown(l.Item.itemID)).ToList();
            MyOrders = orders.Where(o => OwnShown(o.ItemId)).ToList();
            // When nothing has expired any more, the throttle resets so the next expiry triggers a
            // reload at once.
            if (Service is TradePostNetworkService net && !HasExpiredOpenOrder(net.Now))
                nextOrderExpiryRefresh = double.NegativeInfinity;
            if (MyListings.All(l => l.Id != SelectedOwn))
                SelectedOwn = MyListings.Count > 0 ? MyListings[0].Id : 0;
            if (MyOrders.All(o => o.Id != SelectedMine))
                SelectedMine = MyOrders.Count > 0 ? MyOrders[0].Id : 0;
            Raise();
        };
        // Silent reloads are available only on the network service; otherwise the normal Mine call
        // is used.
        if (silent && Service is TradePostNetworkService silentNet)
        {
            silentNet.MineSilent(done);
            return;
        }
        Service.Mine(done);
    }

    /// <summary>
    /// The unread count always reloads. The full mail list loads offline, and online only while the
    /// mailbox dialog is open.
    /// </summary>
    void LoadMail()
    {
        int mine = ++mailSerial;
        Service.InboxCount(n => { Unread = n; Raise(); });
        if (!Online || Dialog == TradeDialog.Mailbox)
        {
            MailLoading = true;
            Service.Mail(m =>
            {
                if (mine != mailSerial) return;
                MailLoading = false;
                Mail = m;
                Raise();
            });
        }
    }

    /// <summary>
    /// Non-premium items are keyed by id, upgrade and quality tier, so item 100 at +3 with tier T
    /// gives "100 +3 T" and shares history only with that exact combination. Premium items share
    /// one key per id.
    /// </summary>
    public static string SalesKey(InventoryItem i) =>
        !TradePostRules.IsPremium(i.itemID)
            ? i.itemID + " +" + i.itemUpgrade + " " + TradePostRules.QualityTier(i.quality)
            : i.itemID.ToString();

    /// <summary>
    /// Returns an empty array while history is unknown and starts one fetch per key. The final
    /// lookup also catches a service that answered synchronously.
    /// </summary>
    public int[] SalesOf(InventoryItem i)
    {
        if (i == null) return new int[0];
        string key = SalesKey(i);
        if (sales.TryGetValue(key, out int[] known)) return known;
        if (pendingSales.Add(key))
        {
            Service.Sales(i, r =>
            {
                sales[key] = r;
                pendingSales.Remove(key);
                Raise();
            });
        }
        return sales.TryGetValue(key, out known) ? known : new int[0];
    }

    /// <summary>
    /// Changing tab closes the full item view and any dialog, and forgets the dialog the full view
    /// would return to.
    /// </summary>
    public void SetTab(TradeTab tab) { Full = null; fullReturn = TradeDialog.None; Tab = tab; Dialog = TradeDialog.None; Raise(); }
    public void SetSellMine(bool mine) { Full = null; fullReturn = TradeDialog.None; Tab = TradeTab.Sell; SellMine = mine; Dialog = TradeDialog.None; Raise(); }
    public void SetOrderBrowse(bool browse) { OrderBrowse = browse; Raise(); }
    public void SelectListing(long id) { SelectedListing = id; Raise(); }
    public void SelectOwn(long id) { SelectedOwn = id; Raise(); }
    /// <summary>
    /// Ignored during a List op. Choosing a different item clears quote waiting and failure and
    /// bumps quoteSerial so replies for the old item are dropped.
    /// </summary>
    public void SelectBag(int uid)
    {
        if (Locked(TradeOpKind.List)) return;
        if (ListItem?.itemUniqueID != uid)
        {
            quoteWaiting = false;
            QuoteErrorCode = null;
            quoteUid = uid;
            quoteSerial++;
        }
        SelectedBag = uid;
        Raise();
    }
    public void SelectOrder(long id) { SelectedOrder = id; Raise(); }
    public void SelectMine(long id) { SelectedMine = id; Raise(); }
    public void ToggleCompare() { Compare = !Compare; Raise(); }
    public void SetQuery(string text) { Query = text ?? ""; RunSearch(true); }
    public void Retry() { RunSearch(false); }
    public void Reset() { Query = ""; Filters = TradePostRules.DefaultFilters(); RunSearch(true); }

    /// <summary>
    /// The page is clamped to 1..Results.Pages: page 3 of 3 plus 1 stays 3, and with 0 pages the
    /// result is 1.
    /// </summary>
    public void Turn(int delta)
    {
        Page = Math.Max(1, Math.Min(Results.Pages, Page + delta));
        SelectedListing = 0;
        RunSearch(false);
    }
    public void SetSort(int sort) { Sort = sort; RunSearch(true); }

    public void SetOrderText(string text) { OrderText = text ?? ""; OrderPage = 1; SelectedOrder = 0; RunOrders(); }
    public void TurnOrders(int delta) { OrderPage = Math.Max(1, Math.Min(OrderResults.Pages, OrderPage + delta)); RunOrders(); }
    public void SetOrderSort(int sort) { OrderSort = sort; OrderPage = 1; RunOrders(); }
    public void ToggleMatchBag() { MatchBag = !MatchBag; OrderPage = 1; SelectedOrder = 0; RunOrders(); }
    public bool MatchBag = true;
    public void ResetOrders() { OrderText = ""; OrderFilters = TradePostRules.DefaultFilters(); OrderPage = 1; RunOrders(); }

    /// <summary>
    /// The id of the selected market listing is reused as the own-list selection.
    /// </summary>
    public void GotoOwn() { Tab = TradeTab.Sell; SellMine = true; SelectedOwn = SelectedListing; Raise(); }
    /// <summary>
    /// Clearing all quote state lets the next QuoteFor send a fresh request.
    /// </summary>
    public void RetryMarket() { Quote = null; QuoteErrorCode = null; quoteWaiting = false; Refresh(); }

    /// <summary>
    /// The dialog edits a copy, so cancelling leaves the active filters untouched.
    /// </summary>
    public void OpenFilters(bool orders)
    {
        DraftOrders = orders;
        Draft = (int[])(orders ? OrderFilters : Filters).Clone(); FilterTab = "Item"; Dialog = TradeDialog.Filters; Raise();
    }
    public void SetFilterTab(string tab) { FilterTab = tab; Raise(); }
    /// <summary>
    /// FilterIndex maps the filter key to its slot in the draft array.
    /// </summary>
    public void SetDraft(string key, int value) { Draft[TradePostRules.FilterIndex(key)] = value; Raise(); }
    public void ClearDraft() { Draft = TradePostRules.DefaultFilters(); Raise(); }
    /// <summary>
    /// The draft array itself becomes the active filters; the next OpenFilters works on a new copy.
    /// </summary>
    public void ApplyFilters()
    {
        Dialog = TradeDialog.None;
        if (DraftOrders) { OrderFilters = Draft; OrderPage = 1; RunOrders(); return; }
        Filters = Draft; RunSearch(true);
    }
    public void Dismiss() { Dialog = TradeDialog.None; Raise(); }
    /// <summary>
    /// The open dialog is remembered and hidden while the full item view shows; CloseFull restores
    /// it.
    /// </summary>
    public void ShowFull(InventoryItem item)
    {
        if (item == null) return;
        fullReturn = Dialog; Dialog = TradeDialog.None; Full = item; Raise();
    }
    public void CloseFull()
    {
        if (Full == null) return;
        Full = null; Dialog = fullReturn; fullReturn = TradeDialog.None; Raise();
    }
    /// <summary>
    /// Host callbacks; when none is set, an error notice is shown instead.
    /// </summary>
    public void Whisper(TradeListing l)
    {
        if (OnWhisper == null) { TellError(() => TradePostText.Get("ui.tradepost.text.whisper.is.not.available.here", "Whisper is not available here.")); return; }
        OnWhisper(l);
    }
    public void UpgradeVip()
    {
        if (OnUpgradeVip == null) { TellError(() => TradePostText.Get("ui.tradepost.text.the.vip.shop.is.not.available.here", "The VIP shop is not available here.")); return; }
        OnUpgradeVip();
    }
    public List<InventoryItem> Matches(TradeOrder o)
        => Account.Bag.Where(b => Meets(b, o)).ToList();

    /// <summary>
    /// Kits and these two ids may only be listed: they can't be named in buy orders or used to fill
    /// them.
    /// </summary>
    public static bool ListingOnly(int itemId) =>
        SmithingRules.IsKit(itemId) || itemId == 29815 || itemId == 29817;
    /// <summary>
    /// Item 29814 becomes orderable only when cageOn is true.
    /// </summary>
    public static bool Orderable(int id, bool cageOn) => !ListingOnly(id) && (id != 29814 || cageOn);
    /// <summary>
    /// Skill items, retired jewels and upgrade stones count as removed. A material box counts as
    /// removed when boxesGone is set or its box can no longer be crafted. A null definition never
    /// counts as removed.
    /// </summary>
    public static bool Removed(Item def, bool boxesGone) =>
        def != null && (def.useAs == Item.UseAs.SkillMain || def.useAs == Item.UseAs.SkillSecondary ||
            craftingRecipesDatabase.IsRetiredJewel(def.ItemID) || Item.IsRetiredUpgradeStone(def.ItemID) ||
            MaterialBoxes.All.Any(b => b.Item1 == def.ItemID && (boxesGone || !MaterialBoxes.IsCraftable(b.Item2))));
    /// <summary>
    /// The checks run in this order: removal (only while RemovedOrdersOn), then treats (TreatsOn),
    /// item 29816 (MealsOn), and last the static rule with the cage switch.
    /// </summary>
    bool Orderable(int id)
    {
        if (RemovedOrdersOn() && Removed(fetch(id), BoxesGone())) return false;
        if (craftingRecipesDatabase.TreatIndex(id) >= 0) return TreatsOn();
        if (id == 29816) return MealsOn();
        return Orderable(id, id == 29814 && CageOn());
    }
    /// <summary>
    /// The bag item must be unbound, match the order's item id and carry full charges. Premium
    /// orders skip the quality, augment, type and upgrade conditions. Required types are 1-based,
    /// so type t is looked up as AugIds[t - 1].
    /// </summary>
    public bool Meets(InventoryItem b, TradeOrder o) =>
        !ListingOnly(o.ItemId) && !Account.Bound.Contains(b.itemUniqueID) &&
        b.itemID == o.ItemId && FullCharges(b, fetch(b.itemID)) &&
        (o.PremiumItem ||
         TradePostRules.QualityTier(b.quality) >= o.MinQuality &&
         TradePostRules.Augments(b) >= o.MinMods &&
         o.RequiredAugTypes.All(t => b.itemMods != null && b.itemMods.Contains(TradePostRules.AugIds[t - 1])) &&
         b.itemUpgrade >= o.MinUpgrade);
    /// <summary>
    /// A missing definition or one with at most one charge always passes; an item with 5 charges
    /// needs durability of at least 5.
    /// </summary>
    public static bool FullCharges(InventoryItem b, Item def) =>
        def == null || def.ConsumibleCharges <= 1 || b.itemDurability >= def.ConsumibleCharges;
    /// <summary>
    /// Market results are searched before the player's own orders.
    /// </summary>
    public TradeOrder FindOrder(long id) =>
        OrderResults.Rows.FirstOrDefault(o => o.Id == id) ?? MyOrders.FirstOrDefault(o => o.Id == id);
    public TradeListing FindListing(long id) =>
        Results.Rows.FirstOrDefault(l => l.Id == id) ?? MyListings.FirstOrDefault(l => l.Id == id);

    /// <summary>
    /// Builds a condition line such as "Lv. 40 · +3 or more · &lt;quality&gt;+ · 2+ augments incl.
    /// &lt;types&gt;", with each part shown only when its minimum is above zero.
    /// </summary>
    public string ReqLine(TradeOrder o)
    {
        if (o.PremiumItem) return TradePostText.Get("ui.tradepost.text.premium.item.no.conditions", "Premium item · no conditions");
        var parts = new List<string> { TradePostText.Format("ui.tradepost.level", "Lv. {0}", o.Level) };
        if (o.MinUpgrade > 0) parts.Add(TradePostText.Format("ui.tradepost.minimum.upgrade", "+{0} or more", o.MinUpgrade));
        if (o.MinQuality > 0) parts.Add(TradePostText.Vocabulary(TradePostRules.Quality[o.MinQuality]) + "+");
        if (o.MinMods > 0) parts.Add(TradePostText.Format("ui.tradepost.minimum.mods", "{0}+ augments{1}", o.MinMods, o.RequiredAugTypes.Length > 0 ? TradePostText.Format("ui.tradepost.includes", " incl. {0}", string.Join(", ", o.RequiredAugTypes.Select(t => TradePostText.Vocabulary(TradePostRules.AugTypeOptions[t])))) : ""));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Gross price minus the tier's tax: if Tax gave 500 for 10000, the seller would receive 9500.
    /// </summary>
    public int Receive(int gross) => gross - TradePostRules.Tax(gross, Tier);

    /// <summary>
    /// Offline, the hold leaves gold at once and Reject gives it back. Ids are an offline hex
    /// counter or "tp:" plus a GUID online. The label is computed now, and ResolveLabel keeps the
    /// function to recompute it. The new op replaces Op, so callers check Busy first.
    /// </summary>
    TradeOp Submit(TradeOpKind kind, Func<string> label, int hold)
    {
        if (!Online) Account.Gold -= hold;
        Op = new TradeOp
        {
            Id = !Online ? (++opSeq).ToString("X") : "tp:" + Guid.NewGuid().ToString("N"),
            Kind = kind,
            Label = label(),
            ResolveLabel = label,
            State = TradeOpState.Pending,
            Hold = hold
        };
        return Op;
    }

    /// <summary>
    /// Replies for an op that is no longer current are ignored. A silent reply leaves the op
    /// Unresolved and still Busy until CheckResult resolves it. The success text is built before Op
    /// clears and the lists reload, so it reads prices and own-order remainders as they were before
    /// the trade.
    /// </summary>
    void Reply(TradeOp op, TradeResult r, Func<TradeResult, Func<string>> success)
    {
        if (op != Op) return;
        if (r.Silent)
        {
            op.State = TradeOpState.Unresolved;
            op.ResolveMessage = () => r.CurrentMessage;
            op.Message = r.CurrentMessage;
            Raise();
            return;
        }
        if (!r.Ok) { Reject(op, () => r.CurrentMessage); return; }
        Func<string> text = success(r);
        Op = null;
        Dialog = TradeDialog.None;
        Refresh();
        Tell(text);
        Raise();
    }

    /// <summary>
    /// Besides marking the op, it returns an offline hold, drops quote state after a failed List,
    /// and puts an order-sold item back into the bag if it is missing, then reloads everything.
    /// </summary>
    void Reject(TradeOp op, Func<string> message)
    {
        op.State = TradeOpState.Rejected;
        op.Message = message();
        op.ResolveMessage = message;
        if (!Online) Account.Gold += op.Hold;
        op.Hold = 0;
        if (op.Kind == TradeOpKind.List)
        {
            Quote = null;
            QuoteErrorCode = null;
            quoteWaiting = false;
            quoteSerial++;
        }
        if (op.Kind == TradeOpKind.OrderSell && op.Item != null && !Account.Bag.Contains(op.Item))
            Account.Bag.Add(op.Item);
        Refresh();
        Raise();
    }

    /// <summary>
    /// Received is the order price after tax, or 0 when the order is not found. Left is the
    /// unfilled part of the player's own order: quantity 5, 2 filled, price 1000 gives 3000. The
    /// List and OrderPost cases also move the selection to the new id.
    /// </summary>
    Func<string> SuccessText(TradeOp op, TradeResult r)
    {
        int received = Receive(FindOrder(op.OrderId)?.Price ?? 0);
        TradeOrder own = MyOrders.FirstOrDefault(x => x.Id == op.OrderId);
        long left = own == null ? 0 : (long)(own.Qty - own.Filled) * own.Price;
        switch (op.Kind)
        {
            case TradeOpKind.Buy:
                return () => TradePostText.Format("ui.tradepost.success.bought_route", "Bought. Collect in {0} → {1}.", TradePostText.Get("ui.game_menu.social", "Social"), GameMenuCatalog.DestinationName("Mailbox", "Mailbox"));
            case TradeOpKind.List:
                SellMine = true;
                SelectedOwn = r.NewId;
                Quote = null;
                return () => TradePostText.Format("ui.tradepost.success.listed", "Listed {0}.{1}", op.CurrentLabel, r.CurrentMessage.Length > 0 ? " " + r.CurrentMessage : "");
            case TradeOpKind.Remove:
                return () => TradePostText.Format("ui.tradepost.success.removed", "Removed {0}. It is in your mailbox.", op.CurrentLabel);
            case TradeOpKind.OrderSell:
                return () => TradePostText.Format("ui.tradepost.success.sold", "Sold {0}. {1} gold is in your mailbox.", op.CurrentLabel, TradePostRules.N(received));
            case TradeOpKind.OrderPost:
                OrderBrowse = false;
                SelectedMine = r.NewId;
                return () => TradePostText.Get("ui.tradepost.success.posted", "Buy order posted.");
            default:
                return () => TradePostText.Format("ui.tradepost.success.cancelled", "Buy order cancelled. {0} unspent reserved gold is in your mailbox. The posting fee is kept.", TradePostRules.N(left));
        }
    }

    /// <summary>
    /// Raising after the call shows the Pending state unless the reply already came back
    /// synchronously.
    /// </summary>
    void Send(TradeOp op, Action<Action<TradeResult>> call)
    {
        call(r => Reply(op, r, ok => SuccessText(op, ok)));
        Raise();
    }

    public void ShowConfirm(long listingId)
    {
        if (GuestRefused()) return;
        DialogRef = listingId;
        Dialog = TradeDialog.Confirm;
        Raise();
    }

    /// <summary>
    /// Requires enough gold for the listing price, which becomes the op's hold.
    /// </summary>
    public void ConfirmBuy(long listingId)
    {
        if (GuestRefused()) return;
        TradeListing l = FindListing(listingId);
        if (l == null || Busy || l.Price > Account.Gold) return;
        TradeOp op = Submit(TradeOpKind.Buy, () => TradePostRules.ItemName(l.Item), l.Price);
        op.ListingId = l.Id;
        Send(op, cb => Service.Buy(op.Id, l.Id, cb));
    }

    public void ShowRemove(long listingId)
    {
        DialogRef = listingId;
        Dialog = TradeDialog.Remove;
        Raise();
    }

    /// <summary>
    /// Only the player's own listings can be removed; the dialog closes before the request is sent.
    /// </summary>
    public void ConfirmRemove(long listingId)
    {
        TradeListing l = MyListings.FirstOrDefault(x => x.Id == listingId);
        if (l == null || Busy) return;
        TradeOp op = Submit(TradeOpKind.Remove, () => TradePostRules.ItemName(l.Item), 0);
        op.ListingId = l.Id;
        Dialog = TradeDialog.None;
        Send(op, cb => Service.Remove(op.Id, l.Id, cb));
    }

    /// <summary>
    /// The selected bag uid is used if it is among the shown bag items; otherwise the first shown
    /// item that is not bound.
    /// </summary>
    public InventoryItem ListItem =>
        SaleBag.FirstOrDefault(b => b.itemUniqueID == SelectedBag) ??
        SaleBag.FirstOrDefault(b => !Account.Bound.Contains(b.itemUniqueID));

    /// <summary>
    /// Premium listings use the quote's rate, or 0 while it is unknown; other listings use 1000.
    /// </summary>
    int ListBp => Premium ? QuoteFor(ListItem)?.Bp ?? 0 : 1000;
    public int ListFee => TradePostRules.Fee(Price, Premium, ListBp);

    /// <summary>
    /// Returns the first reason listing can't go ahead, or null. In order: no item, service
    /// unavailable, listing cap, bound item, no price, premium quote missing or failed, not enough
    /// gold for the fee.
    /// </summary>
    public string ListBlock()
    {
        InventoryItem item = ListItem;
        int listed = MyListings.Count;
        if (item == null) return TradePostText.Get("ui.tradepost.text.your.bag.has.no.item", "Your bag has no item.");
        if (Online && Service is TradePostNetworkService net && net.Availability.Length > 0)
            return TradePostNetworkService.Message(net.Availability);
        if (listed >= Tier.Listings) return TradePostText.Format("ui.tradepost.listing.cap", "{0} of {1} listings. Remove one or upgrade VIP.", listed, Tier.Listings);
        if (Account.Bound.Contains(item.itemUniqueID)) return TradePostText.Get("ui.tradepost.text.this.item.is.bound.it.cannot.be.listed", "This item is bound. It cannot be listed.");
        if (Price <= 0) return TradePostText.Get("ui.tradepost.text.enter.a.price", "Enter a price.");
        // This QuoteFor call may start the premium quote request.
        if (Premium && QuoteFor(item) == null) return QuoteError ?? TradePostText.Get("ui.tradepost.text.reading.the.premium.fee", "Reading the premium fee…");
        if (ListFee <= Account.Gold) return null;
        return TradePostText.Format("ui.tradepost.fee.short", "You need {0} more gold for the fee.", TradePostRules.N(ListFee - Account.Gold));
    }

    public void SetPrice(int price)
    {
        if (Locked(TradeOpKind.List)) return;
        // Negative prices become 0, which ListBlock then reports as missing.
        Price = Math.Max(0, price);
        Raise();
    }

    public void SetMessage(string text)
    {
        if (Locked(TradeOpKind.List)) return;
        // Only letters, digits, spaces and hyphens survive, cut to 17 characters: "Hi! +5 sword"
        // becomes "Hi 5 sword".
        Message = new string((text ?? "").Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-').ToArray());
        if (Message.Length > 17) Message = Message.Substring(0, 17);
        Raise();
    }

    public void TogglePremium()
    {
        if (Locked(TradeOpKind.List)) return;
        Premium = !Premium;
        Raise();
    }

    public void UseMedian()
    {
        if (Locked(TradeOpKind.List)) return;
        int[] known = SalesOf(ListItem);
        // The median is used only once at least five past sales are known; otherwise the price
        // stays as it is.
        if (known.Length >= 5) Price = TradePostRules.Median(known);
        Raise();
    }

    public void List()
    {
        if (GuestRefused()) return;
        InventoryItem i = ListItem;
        if (i == null || Busy || ListBlock() != null) return;
        // ListBlock has already confirmed a quote for a premium listing, so Bp is read directly.
        int bp = Premium ? QuoteFor(i).Bp : 0;
        int fee = TradePostRules.Fee(Price, Premium, Premium ? bp : 1000);
        // Price, note and premium flag are captured so edits made while the op runs don't change
        // the request.
        int price = Price;
        string note = Message;
        bool premium = Premium;
        TradeOp op = Submit(TradeOpKind.List, () => TradePostRules.ItemName(i) + (premium ? TradePostText.Format("ui.tradepost.label.premium", " · premium {0}", TradePostRules.BpText(bp)) : ""), fee);
        op.ItemUid = i.itemUniqueID;
        Send(op, cb => Service.List(op.Id, i.itemUniqueID, price, note, premium, bp, cb));
    }

    /// <summary>
    /// The earlier pick survives only for the same order and only while that item still matches it.
    /// </summary>
    public void SellPick(long orderId)
    {
        if (GuestRefused()) return;
        TradeOrder o = FindOrder(orderId);
        if (o == null) return;
        if (PickOrder != orderId || !Matches(o).Any(b => b.itemUniqueID == PickUid)) PickUid = 0;
        PickOrder = orderId;
        SelectedOrder = orderId;
        DialogRef = orderId;
        Dialog = TradeDialog.SellPick;
        Raise();
    }

    public void Pick(int uid)
    {
        if (Locked(TradeOpKind.OrderSell)) return;
        PickUid = uid;
        Raise();
    }

    public void SellConfirm()
    {
        if (PickUid == 0) return;
        Dialog = TradeDialog.SellConfirm;
        Raise();
    }

    public void ConfirmSell()
    {
        if (GuestRefused()) return;
        TradeOrder o = FindOrder(DialogRef);
        InventoryItem b = Account.Bag.FirstOrDefault(x => x.itemUniqueID == PickUid);
        if (o == null || b == null || Busy) return;
        // The item leaves the bag before the request; Reject puts it back if the sale fails.
        TradeOp op = Submit(TradeOpKind.OrderSell, () => TradePostRules.ItemName(b), 0);
        op.OrderId = o.Id;
        op.ItemUid = b.itemUniqueID;
        op.Item = b;
        Account.Bag.Remove(b);
        Send(op, cb => Service.Fill(op.Id, o.Id, b.itemUniqueID, cb));
    }

    public void ShowCancel(long orderId)
    {
        DialogRef = orderId;
        Dialog = TradeDialog.CancelOrder;
        Raise();
    }

    public void ConfirmCancel(long orderId)
    {
        TradeOrder o = MyOrders.FirstOrDefault(x => x.Id == orderId);
        if (o == null || Busy) return;
        TradeOp op = Submit(TradeOpKind.OrderCancel, () => TradePostRules.ItemName(o.ItemId), 0);
        op.OrderId = o.Id;
        Dialog = TradeDialog.None;
        Send(op, cb => Service.Cancel(op.Id, o.Id, cb));
    }

    /// <summary>
    /// Without a form, offline play prefills a sample order and search text, and online starts from
    /// an empty order of quantity 1.
    /// </summary>
    public void NewOrder(TradeOrder form = null, string text = null)
    {
        if (GuestRefused()) return;
        if (form == null)
        {
            form = !Online
                ? new TradeOrder { ItemId = 1723, Qty = 3, Price = 52000, MinQuality = 2, MinMods = 1, Note = "want fire res" }
                : new TradeOrder { Qty = 1 };
        }
        OrderForm = form;
        OrderFormText = text ?? (Online ? "" : "Condemned");
        FillDef(OrderForm);
        Dialog = TradeDialog.NewOrder;
        Raise();
    }

    /// <summary>
    /// Refreshes the fields that come from the item definition; a missing definition gives level 1
    /// and not premium. Items without conditions clear all minimums. AugTypes keeps only the first
    /// MinMods required types, so MinMods 1 with two types keeps one, and AugType follows the first
    /// or 0.
    /// </summary>
    void FillDef(TradeOrder f)
    {
        Item def = fetch(f.ItemId);
        f.Part = TradePostRules.PartOf(def);
        f.Level = def != null ? def.ItemLevel : 1;
        f.Class = TradePostRules.ClassOf(def);
        f.PremiumItem = def != null && def.isPremium;
        if (!HasConditions(f)) f.MinQuality = f.MinMods = f.AugType = f.MinUpgrade = 0;
        f.AugTypes = f.RequiredAugTypes.Take(f.MinMods).ToArray();
        f.AugType = f.AugTypes.FirstOrDefault();
    }

    /// <summary>
    /// Only non-premium items whose part is at most 9 can carry quality, augment and upgrade
    /// conditions.
    /// </summary>
    public static bool HasConditions(TradeOrder f) => !f.PremiumItem && f.Part <= 9;

    /// <summary>
    /// At most eight orderable name matches; blank text gives none.
    /// </summary>
    public List<int> OrderCandidates()
    {
        int[] ids = NameIds(OrderFormText);
        return ids != null ? ids.Where(id => Orderable(id)).Take(8).ToList() : new List<int>();
    }

    bool OrderFrozen => Locked(TradeOpKind.OrderPost);

    public void SetOrderFormText(string text)
    {
        if (OrderFrozen) return;
        OrderFormText = text ?? "";
        List<int> candidates = OrderCandidates();
        // If the current item no longer matches the text, the first candidate takes its place.
        if (candidates.Count > 0 && !candidates.Contains(OrderForm.ItemId)) OrderForm.ItemId = candidates[0];
        FillDef(OrderForm);
        Raise();
    }

    public void SetOrderItem(int id)
    {
        if (OrderFrozen) return;
        OrderForm.ItemId = id;
        FillDef(OrderForm);
        Raise();
    }

    /// <summary>
    /// Unknown keys change nothing but still rerun FillDef.
    /// </summary>
    public void SetOrderField(string key, int value)
    {
        if (OrderFrozen) return;
        switch (key)
        {
            case "minQuality": OrderForm.MinQuality = value; break;
            case "minMods": OrderForm.MinMods = value; break;
            case "augType":
                OrderForm.AugTypes = value <= 0 ? Array.Empty<int>() : new[] { value };
                OrderForm.AugType = value;
                break;
            case "minUpgrade": OrderForm.MinUpgrade = value; break;
            case "qty": OrderForm.Qty = value; break;
            case "price": OrderForm.Price = value; break;
        }
        FillDef(OrderForm);
        Raise();
    }

    /// <summary>
    /// 0 clears all types. Any other value toggles that type, and adding stops at three. MinMods is
    /// raised to at least the number of chosen types so FillDef keeps them all.
    /// </summary>
    public void ToggleOrderAugment(int value)
    {
        if (OrderFrozen || !HasConditions(OrderForm)) return;
        List<int> types = OrderForm.RequiredAugTypes.ToList();
        if (value == 0) types.Clear();
        else if (!types.Remove(value) && types.Count < 3) types.Add(value);
        OrderForm.AugTypes = types.ToArray();
        OrderForm.AugType = types.FirstOrDefault();
        OrderForm.MinMods = Math.Max(OrderForm.MinMods, types.Count);
        FillDef(OrderForm);
        Raise();
    }

    // The augment-type pick shows the chosen types, or the "Any type" option while none is chosen.
    public string OrderAugmentLabel()
    {
        int[] types = OrderForm.RequiredAugTypes;
        return types.Length == 0 ? TradePostText.Vocabulary(TradePostRules.AugTypeOptions[0])
            : string.Join(", ", types.Select(t => TradePostText.Vocabulary(TradePostRules.AugTypeOptions[t])));
    }

    public void SetOrderNote(string text)
    {
        if (OrderFrozen) return;
        // Keeps letters, digits and " ,.+%-", and cuts the note to 40 characters.
        string note = new string((text ?? "").Where(c => char.IsLetterOrDigit(c) || " ,.+%-".IndexOf(c) >= 0).ToArray());
        OrderForm.Note = note.Length <= 40 ? note : note.Substring(0, 40);
        Raise();
    }

    /// <summary>
    /// Checks run in this order: several augment types need server support, then the item, quantity
    /// from 1 to the tier limit, a price of at least 2, the total fitting in an int, enough gold,
    /// and the open-order cap. Quantity 3 at 52000 reserves 156000 plus the fee.
    /// </summary>
    public string OrderBlock()
    {
        var f = OrderForm;
        long reserved = OrderReserved;
        long fee = TradePostRules.OrderFee(reserved);
        if (f.RequiredAugTypes.Length > 1 && Service is TradePostNetworkService netOrder && !netOrder.MultiAugmentOrders)
            return TradePostText.Get("ui.tradepost.order.augment.update", "Several augment types require a server update.");
        if (!Orderable(f.ItemId) || OrderCandidates().Count == 0) return TradePostText.Get("ui.tradepost.text.choose.an.item", "Choose an item.");
        if (f.Qty <= 0 || f.Qty > Tier.Qty) return TradePostText.Format("ui.tradepost.quantity.invalid", "Quantity must be 1 to {0} ({1} VIP).", TradePostRules.N(Tier.Qty), TradePostText.Vocabulary(Account.Vip));
        if (f.Price < 2) return TradePostText.Get("ui.tradepost.text.pay.at.least.2.gold.each.the.sale.tax.is.at.least.1.gold.so.the.seller.gets.at.least.1", "Pay at least 2 gold each. The sale tax is at least 1 gold, so the seller gets at least 1.");
        if (reserved + fee > int.MaxValue) return TradePostText.Get("ui.tradepost.text.the.total.is.too.large.lower.the.quantity.or.the.price", "The total is too large. Lower the quantity or the price.");
        if (reserved + fee > Account.Gold) return TradePostText.Format("ui.tradepost.gold.short", "You need {0} more gold.", TradePostRules.N(reserved + fee - Account.Gold));
        if (OpenOrders >= Tier.Orders) return TradePostText.Format("ui.tradepost.orders.cap", "You have {0} of {1} open orders.", OpenOrders, Tier.Orders);
        return null;
    }

    public int OpenOrders => MyOrders.Count(o => o.Status == "open");
    /// <summary>
    /// Multiplied as long because 50000 × 50000 = 2.5 billion is above int.MaxValue.
    /// </summary>
    public long OrderReserved => (long)OrderForm.Qty * OrderForm.Price;

    public void PostOrder()
    {
        if (GuestRefused()) return;
        if (Busy || OrderBlock() != null) return;
        // A copy is sent so further edits to the form don't reach the request in flight.
        TradeOrder f = Copy(OrderForm);
        int fee = TradePostRules.OrderFee(OrderReserved);
        // The cast to int fits because OrderBlock rejects totals above int.MaxValue.
        TradeOp op = Submit(TradeOpKind.OrderPost, () => TradePostRules.ItemName(f.ItemId), (int)(OrderReserved + fee));
        Send(op, cb => Service.PostOrder(op.Id, f, cb));
    }

    static TradeOrder Copy(TradeOrder f) => new TradeOrder
    {
        ItemId = f.ItemId, Part = f.Part, Level = f.Level, Class = f.Class, PremiumItem = f.PremiumItem,
        Qty = f.Qty, Price = f.Price, MinQuality = f.MinQuality, MinMods = f.MinMods, AugType = f.AugType,
        AugTypes = f.RequiredAugTypes.ToArray(), MinUpgrade = f.MinUpgrade, Note = f.Note
    };

    public List<TradeListing> LinkCandidates(TradeOrder o) => MyListings.Where(l => l.Item.itemID == o.ItemId).ToList();

    public void ShowMailLink(long orderId)
    {
        if (GuestRefused()) return;
        DialogRef = orderId;
        LinkListing = 0;
        Dialog = TradeDialog.MailLink;
        Raise();
    }

    public void PickLink(long listingId) { LinkListing = listingId; Raise(); }

    /// <summary>
    /// Sends the picked listing, or the first own listing of the order's item. Success closes the
    /// dialog, and the reply's message is shown as an error when it failed.
    /// </summary>
    public void SendLink()
    {
        if (GuestRefused()) return;
        TradeOrder o = FindOrder(DialogRef);
        List<TradeListing> candidates = o == null ? null : LinkCandidates(o);
        if (candidates == null || candidates.Count == 0) return;
        TradeListing l = candidates.FirstOrDefault(x => x.Id == LinkListing) ?? candidates[0];
        Service.SendListingLink(o.Id, l.Id, r =>
        {
            if (r.Ok) Dialog = TradeDialog.None;
            Tell(() => r.CurrentMessage, !r.Ok);
            Raise();
        });
    }

    public void ShowMailbox()
    {
        MailNote = null;
        ResolveMailNote = null;
        // The dialog is set before LoadMail so that online the full mail list is fetched too.
        Dialog = TradeDialog.Mailbox;
        LoadMail();
        Raise();
    }

    public bool IsCollecting(long mailId) => collecting.Contains(mailId);

    /// <summary>
    /// The callback brings the note text function, a full flag and whether the mail was emptied;
    /// emptied mail leaves the local list at once before the reload.
    /// </summary>
    public void Take(long mailId)
    {
        if (!collecting.Add(mailId)) return;
        Raise();
        Service.Take(mailId, (text, full, emptied) =>
        {
            collecting.Remove(mailId);
            if (emptied) Mail = Mail.Where(m => m.Id != mailId).ToList();
            ResolveMailNote = text;
            MailNote = text();
            MailNoteFull = full;
            LoadMail();
            Raise();
        });
    }

    /// <summary>
    /// Switches to the Buy tab and looks the listing up. If it is found and shown, the market is
    /// searched by its item name with default filters, and the listing is selected after RunSearch,
    /// because RunSearch(true) clears the selection.
    /// </summary>
    public void OpenLink(long listingId)
    {
        int mine = ++linkSerial;
        Dialog = TradeDialog.None;
        Tab = TradeTab.Buy;
        Service.Find(listingId, l =>
        {
            if (mine != linkSerial) return;
            if (l == null || !Shown(l.Item.itemID))
            {
                TellError(() => TradePostText.Get("ui.tradepost.text.that.listing.is.no.longer.open", "That listing is no longer open"));
                Raise();
                return;
            }
            Query = TradePostRules.ItemName(l.Item.itemID);
            Filters = TradePostRules.DefaultFilters();
            RunSearch(true);
            SelectedListing = l.Id;
            Raise();
        });
    }

    /// <summary>
    /// Asks the service for the stored outcome of the current op. A silent reply keeps it
    /// Unresolved. A failure is rejected with a "sent again" prefix. A success marks it Done and
    /// keeps it in Op so its message stays until ClearOp; unlike Reply, it does not close the
    /// dialog.
    /// </summary>
    public void CheckResult()
    {
        TradeOp op = Op;
        if (op == null) return;
        Service.Check(op.Id, r =>
        {
            if (op != Op) return;
            if (r.Silent)
            {
                op.State = TradeOpState.Unresolved;
                op.ResolveMessage = () => r.CurrentMessage;
                op.Message = r.CurrentMessage;
                Raise();
                return;
            }
            Func<string> head = () => TradePostText.Get("ui.tradepost.request.repeated", "Sent again: the server returned its stored result.");
            if (!r.Ok)
            {
                Reject(op, () => head() + " " + r.CurrentMessage);
                return;
            }
            Func<string> success = SuccessText(op, r);
            op.ResolveMessage = () => head() + " " + success();
            op.Message = op.ResolveMessage();
            op.State = TradeOpState.Done;
            op.Hold = 0;
            Refresh();
            Raise();
        });
    }

    /// <summary>
    /// Drops the current op, including a Done or Rejected one kept for display.
    /// </summary>
    public void ClearOp() { Op = null; Raise(); }
}
