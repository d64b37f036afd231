/*
 * Queues Trade Post requests on three channels ("read", "write" and "mail"), sends at most one per
 * channel per tick over the player's transport, and routes each reply back to the callback that
 * asked for it. The public operations build a TradePostRequest and hand it to Read, Write, Check
 * or MailRequest. Those record the request in a lookup table and append it to a shared queue. Tick
 * must be called repeatedly to move things along: it copies the player's account and bag into
 * Account, collects mail replies, times out requests past their deadline, and dispatches the next
 * queued request on each channel. Replies arrive through ReceiveRead, ReceiveResult and
 * ReceiveMail. Observe turns their codes into Availability, Notice and Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using static TradePostRules;

/// <summary>The Trade Post's wire. Everything behind ITradePostService funnels through here:
/// a 60-second timeout per request and one send per channel with a 0.6s spacing between
/// sends. Nothing else talks to the transport.</summary>
public sealed class TradePostNetworkService : ITradePostService, IDisposable {
    /// <summary>
    /// Seconds a sent request may wait. Dispatch sets Deadline to now plus this value, and Expire
    /// answers the request once the clock passes it. Queued requests keep an infinite deadline, so
    /// they never time out before they are sent.
    /// </summary>
    const double REQUEST_TIMEOUT = 60.0;
    /// <summary>
    /// Minimum gap between sends on one channel. For example, a read sent at 10.0 holds the next
    /// read until 10.6, while "write" and "mail" keep their own gaps.
    /// </summary>
    const double REQUEST_SPACING = 0.6;

    readonly Action<TradePostRequest> _send;
    readonly Func<double> _clock;
    /// <summary>
    /// Catalog lookup. Rows, Orders and Attachments drop any row for which it returns null.
    /// </summary>
    readonly Func<int, Item> _fetch;
    /// <summary>
    /// Null in the test constructor. SyncAccount, PollMail, InboxCount and Dispatch's connection
    /// check all treat null as "no player".
    /// </summary>
    readonly PlayerGeneral _player;
    readonly ObjectHelper _helper;
    /// <summary>
    /// Requests not yet sent, shared by all channels. Dispatch takes the first entry whose channel
    /// matches, so order within a channel is kept, apart from MailRequest inserting a collect ahead
    /// of an inbox read.
    /// </summary>
    readonly List<Pending> _queue = new List<Pending>();
    /// <summary>Reused per-tick scratch lists.</summary>
    readonly Stack<TickStorage> _tickStorage = new Stack<TickStorage>();
    /// <summary>
    /// Read-channel requests from Read, keyed by the Seq that Read assigns. Status checks live in
    /// _checks instead.
    /// </summary>
    readonly Dictionary<int, Pending> _reads = new Dictionary<int, Pending>();
    /// <summary>
    /// Keyed by the caller's request Id. Write uses the indexer, so reusing an id replaces the
    /// earlier table entry.
    /// </summary>
    readonly Dictionary<string, Pending> _writes = new Dictionary<string, Pending>();
    /// <summary>
    /// At most one status check per write id. Check refuses a second one.
    /// </summary>
    readonly Dictionary<string, Pending> _checks = new Dictionary<string, Pending>();
    /// <summary>
    /// Keyed by the "tp-mail:" ids that MailRequest generates.
    /// </summary>
    readonly Dictionary<string, Pending> _mail = new Dictionary<string, Pending>();
    /// <summary>
    /// Earliest clock time at which each channel may send again. A channel with no entry sends
    /// immediately.
    /// </summary>
    readonly Dictionary<string, double> _next = new Dictionary<string, double>();
    /// <summary>
    /// Every listing seen in Rows, by id. Buy only accepts ids found here and sends the cached
    /// price.
    /// </summary>
    readonly Dictionary<long, TradeListing> _listings = new Dictionary<long, TradeListing>();
    /// <summary>
    /// Pre-incremented in Read, so the first Seq is 1.
    /// </summary>
    int _serial;
    /// <summary>
    /// Generation of the current inbox walk. Replies from an older walk are ignored.
    /// </summary>
    int _mailWalk;
    int _lastUnread;
    /// <summary>
    /// Bumped by Inventory.ListsChanged. The synced stamp starts at -1, so the first SyncBag always
    /// copies the bag.
    /// </summary>
    int _bagStamp;
    int _bagSyncedStamp = -1;
    List<InventoryItem> _bagSource;
    bool _disposed;

    /// <summary>Whether this service belongs to the given player object.</summary>
    public bool OwnsPlayer(GameObject player) {
        // When player is null, both sides are null only for an instance built without a player, so
        // a test service reports owning a null object.
        return _player == (player != null ? player.GetComponent<PlayerGeneral>() : null);
    }

    public TradeAccount Account { get; }
    /// <summary>
    /// Stays "loading" until a first reply code arrives; see Observe for how later codes change it.
    /// </summary>
    public string Availability { get; private set; } = "loading";
    /// <summary>
    /// Same clock as the deadlines and ExpiresAt values, so callers should compare ExpiresAt
    /// against Now rather than wall time.
    /// </summary>
    public double Now { get { return _clock(); } }
    public event Action Changed;
    /// <summary>
    /// Carries a function that produces the message text rather than the text itself.
    /// </summary>
    public event Action<Func<string>> Notice;
    /// <summary>Test seam: production reads this from PlayerGeneral.</summary>
    public Func<bool> IsPk;

    /// <summary>Production constructor: wired to the player's transport and inventory.</summary>
    public TradePostNetworkService(PlayerGeneral player, ObjectHelper helper)
        : this(new TradeAccount(), helper.ItemDatabase.FetchItemByID,
            player.SendTradePostCommand, () => Time.realtimeSinceStartupAsDouble) {
        _player = player;
        _helper = helper;
        // Inventory.ListsChanged is static, and Dispose removes this handler again. The player's
        // read and result events are likewise unhooked in Dispose.
        Inventory.ListsChanged += MarkBagChanged;
        _player.TradeReadReceived += ReceiveRead;
        _player.TradeResultReceived += ReceiveResult;
        // Fills Account before the first Tick so the window has gold, bag and class right away.
        SyncAccount();
    }

    /// <summary>Test constructor: a recording sink, a fake clock, and the catalog lookup.</summary>
    public TradePostNetworkService(
        TradeAccount account,
        Func<int, Item> fetch,
        Action<TradePostRequest> send,
        Func<double> clock
    ) {
        // The test constructor leaves _player and _helper null, which switches off account sync,
        // mail polling and the connection check.
        Account = account;
        _fetch = fetch;
        _send = send;
        _clock = clock;
    }

    /// <summary>Polls mail, times out stale requests and sends the next request on each
    /// channel. Scratch lists are pooled so a reply that re-enters gets lists of its own.</summary>
    public void Tick() {
        // After Dispose the tables are empty and events unhooked, so ticking is a no-op.
        if (_disposed) {
            return;
        }
        SyncAccount();
        // The scratch object is popped, not shared. A reply callback that calls Tick again
        // therefore pops or creates a different one, and the outer loop's lists are left alone.
        TickStorage storage = _tickStorage.Count > 0 ? _tickStorage.Pop() : new TickStorage();
        try {
            // Order matters. Replies are consumed before expiry so a reply that arrived in time is
            // not turned into a timeout. A request dispatched below gets a deadline 60s ahead, so
            // Expire cannot catch it in the same tick.
            PollMail(storage);
            double now = _clock();
            Expire(now, storage);
            Dispatch("read", now);
            Dispatch("write", now);
            Dispatch("mail", now);
        } finally {
            // The storage is only returned to the pool while alive; Dispose has already cleared
            // the pool.
            storage.Clear();
            if (!_disposed) {
                _tickStorage.Push(storage);
            }
        }
    }

    /// <summary>Mail replies arrive on the player; this collects the ones still awaited.</summary>
    void PollMail(TickStorage storage) {
        if (_player == null) {
            return;
        }
        // Keys are copied first because ReceiveMail removes entries and reply callbacks may add
        // new ones, which would break enumeration of _mail.
        foreach (string id in _mail.Keys) {
            storage.MailIds.Add(id);
        }
        foreach (string id in storage.MailIds) {
            if (_player.MailReplies.TryGetValue(id, out PlayerGeneral.MailCommandReply reply)) {
                // Removed from the player's table before replying, so the same reply is never
                // handled twice.
                _player.MailReplies.Remove(id);
                ReceiveMail(id, reply.Code, reply.Json);
            }
        }
        storage.MailIds.Clear();
    }

    /// <summary>
    /// Every table is snapshotted into scratch storage because removals and Reply callbacks change
    /// the tables while the loop runs.
    /// </summary>
    void Expire(double now, TickStorage storage) {
        foreach (Pending entry in _reads.Values) {
            storage.Pending.Add(entry);
        }
        foreach (Pending entry in _writes.Values) {
            storage.Pending.Add(entry);
        }
        foreach (Pending entry in _checks.Values) {
            storage.Pending.Add(entry);
        }
        foreach (Pending entry in _mail.Values) {
            storage.Pending.Add(entry);
        }
        // A silent read may time out next to its visible twin; only the visible one notices
        bool visibleSeen = false;
        foreach (Pending entry in storage.Pending) {
            if (now >= entry.Deadline) {
                // The deadline is pushed to infinity so an entry that stays in a table cannot time
                // out again. Expired writes are not removed from _writes, so Check can still find
                // them.
                entry.Deadline = double.PositiveInfinity;
                if (entry.Request.Kind == "status") {
                    _checks.Remove(entry.Request.Id);
                } else if (entry.Channel == "read") {
                    _reads.Remove(entry.Request.Seq);
                } else if (entry.Channel == "mail") {
                    _mail.Remove(entry.Request.Id);
                }
                // Only the first non-silent ordinary read that expires in a pass reaches Observe
                // and raises a notice; later ones in the same pass skip Observe. Silent ones
                // update state without a notice. Status checks, writes and mail never go through
                // Observe here.
                bool visibleRead = entry.Channel == "read" && entry.Request.Kind != "status";
                if (visibleRead && !entry.Silent && !visibleSeen) {
                    visibleSeen = true;
                    Observe("timeout", entry.Request.Kind);
                } else if (visibleRead && entry.Silent) {
                    Observe("timeout", entry.Request.Kind, silent: true);
                }
                // Reads and mail are answered "timeout". Writes and status checks are answered
                // "pending", which Result marks silent and which Fallback words as "No reply yet".
                entry.Reply(visibleRead || entry.Channel == "mail" ? "timeout" : "pending", "");
            }
        }
        storage.Pending.Clear();
    }

    void Dispatch(string channel, double now) {
        // Still inside this channel's spacing window, so nothing is sent this tick.
        if (_next.TryGetValue(channel, out double earliest) && now < earliest) {
            return;
        }
        for (int i = 0; i < _queue.Count; i++) {
            Pending entry = _queue[i];
            if (entry.Channel != channel) {
                continue;
            }
            // The entry leaves the queue and gets spacing and deadline even when it cannot be
            // sent. An offline request is therefore answered by Expire about 60s later.
            _queue.RemoveAt(i);
            _next[channel] = now + REQUEST_SPACING;
            entry.Deadline = now + REQUEST_TIMEOUT;
            if (_player != null && !NetworkClient.active) {
                return; // not connected: the deadline answers it
            }
            _send(entry.Request);
            return;
        }
    }

    // RPC receivers forward here.
    public void ReceiveRead(int seq, string what, string code, string json) {
        // Unknown sequence numbers are dropped: already expired, superseded in Read, or disposed.
        // So is a kind that differs from the request's.
        if (!_reads.TryGetValue(seq, out Pending entry) || entry.Request.Kind != what) {
            return;
        }
        _reads.Remove(seq);
        // Observe runs before the callback, so Availability is already updated when the callback
        // reads it.
        Observe(code, entry.Request.Kind, entry.Silent);
        entry.Reply(code, json);
    }

    public void ReceiveResult(string id, string code, string json) {
        if (!_writes.TryGetValue(id, out Pending entry)) {
            return;
        }
        // A silent result keeps the write in the table so a later check can still find it
        if (!Result(code, json, entry.Request.Kind).Silent) {
            _writes.Remove(id);
        } else {
            entry.Deadline = double.PositiveInfinity;
        }
        // A Check waiting on this id takes the reply instead of the write's own callback. It is
        // also pulled from the queue in case it has not been sent yet.
        _checks.TryGetValue(id, out Pending visible);
        if (visible != null) {
            _checks.Remove(id);
            _queue.Remove(visible);
        }
        Observe(code, entry.Request.Kind);
        (visible ?? entry).Reply(code, json);
    }

    public void ReceiveMail(string id, string code, string json) {
        if (!_mail.TryGetValue(id, out Pending entry)) {
            return;
        }
        // Each mail request is answered once; any later reply with the same id is ignored.
        _mail.Remove(id);
        entry.Reply(code, json);
    }

    void Observe(string code, string kind, bool silent = false) {
        // A closed post clears every cached listing, so Buy answers "not_found" until a fresh
        // search repopulates the cache.
        if (code == "disabled" || code == "not_market") {
            Availability = code;
            _listings.Clear(); // a closed post keeps no listing buyable
        } else if (code == "ok") {
            Availability = "";
        } else if (Availability == "loading") {
            Availability = code;
        }
        if (code != "ok" && !silent) {
            Notice?.Invoke(() => Message(code, kind));
        }
        // Changed is raised for every observed code, success or not.
        Changed?.Invoke();
    }

    // ---------------------------------------------------------------- ITradePostService

    void Read(TradePostRequest request, Action<string, string> reply, bool silent = false) {
        // A fresh search or mine supersedes the refreshes the old filters left queued
        if (request.Kind == "search" || request.Kind == "mine"
            || request.Kind == "orders" || request.Kind == "orders_mine") {
            // Only unsent requests are dropped; their callbacks are never called. A read of the
            // same kind that is already on the wire stays in _reads and still answers.
            foreach (Pending stale in _queue.Where(
                p => p.Channel == "read" && p.Request.Kind == request.Kind).ToArray()) {
                _queue.Remove(stale);
                _reads.Remove(stale.Request.Seq);
            }
        }
        // Seq is always overwritten here, whatever the caller put in the request.
        request.Seq = ++_serial;
        var entry = new Pending { Request = request, Reply = reply, Channel = "read", Silent = silent };
        _reads.Add(request.Seq, entry);
        _queue.Add(entry);
    }

    void Write(TradePostRequest request, Action<TradeResult> reply) {
        // The caller's callback receives a parsed TradeResult; the raw code and JSON stay inside
        // this class.
        var entry = new Pending {
            Request = request,
            Channel = "write",
            Reply = (code, json) => reply(Result(code, json, request.Kind)),
        };
        _writes[request.Id] = entry;
        _queue.Add(entry);
    }

    static TradeResult Result(string code, string json, string kind) {
        // wire is null for empty or unparseable JSON. wire?.kind then differs from kind, so the
        // result is silent and Ok is false.
        TradePostWire.Result wire = Parse<TradePostWire.Result>(json);
        // A pending, mismatched or resolved id says nothing the sender did not already say:
        // the toast would reword the window's own status line (cf. Observe's silent twin)
        bool silent = code == "pending" || code == "request_resolved"
            || code == "duplicate_request" || wire?.kind != kind;
        return new TradeResult {
            Ok = !silent && code == "ok" && wire.ok,
            Silent = silent,
            Message = WindowMessage(code, kind),
            NewId = wire == null ? 0 : wire.listing_id != 0 ? wire.listing_id : wire.order_id,
        };
    }

    bool RefusePk(Action<TradeResult> reply) {
        // A PK player is refused before anything is queued. The notice and the reply share one
        // line, and ResolveMessage lets the caller regenerate it.
        if (!(IsPk != null ? IsPk() : _player != null && _player.PlayerAccountInfo != null
            && _player.PlayerAccountInfo.isPlayerPK)) {
            return false;
        }
        Func<string> line = () => ArmoryLocalizationHelper.LocalizeWithFallback(
            "pkcanttradegold", "PK players can't trade gold.");
        Notice?.Invoke(line);
        reply(new TradeResult { Message = line(), ResolveMessage = line });
        return true;
    }

    public void Buy(string id, long listingId, Action<TradeResult> reply) {
        if (RefusePk(reply)) {
            return;
        }
        // The listing must have come through Rows (a search, Mine or Find). The price sent is the
        // one cached then.
        if (!_listings.TryGetValue(listingId, out TradeListing listing)) {
            reply(new TradeResult { Message = Message("not_found") });
            return;
        }
        Write(new TradePostRequest {
            Kind = "buy", Id = id, ListingId = listingId, Price = listing.Price,
        }, reply);
    }

    public void List(string id, int uid, int price, string note, bool premium, int rateBp,
                     Action<TradeResult> reply) {
        Write(new TradePostRequest {
            Kind = "list", Id = id, ItemUid = uid,
            Price = price, Note = note, Premium = premium, RateBp = rateBp,
        }, reply);
    }

    public void Remove(string id, long listingId, Action<TradeResult> reply) {
        Write(new TradePostRequest { Kind = "remove", Id = id, ListingId = listingId }, reply);
    }

    /// <summary>Re-ask after a lost reply. A visible read queued behind another refresh is
    /// fine: by then the command table has the result. Answered the same way either way.</summary>
    public void Check(string id, Action<TradeResult> reply) {
        // Only a write still in _writes can be checked, and only once at a time; otherwise the
        // call returns without ever replying.
        if (!_writes.TryGetValue(id, out Pending write) || _checks.ContainsKey(id)) {
            return;
        }
        // A status request rides the read channel but is tracked in _checks, not _reads. Its reply
        // is parsed against the original write's kind, so the kind test in Result still applies.
        var entry = new Pending {
            Request = new TradePostRequest { Kind = "status", Id = id },
            Channel = "read",
            Reply = (code, json) => reply(Result(code, json, write.Request.Kind)),
        };
        _checks.Add(id, entry);
        _queue.Add(entry);
    }

    // ----- Orders. Items and augments travel by id only.
    public bool MultiAugmentOrders { get; private set; }

    public void PostOrder(string id, TradeOrder draft, Action<TradeResult> reply) {
        if (RefusePk(reply)) {
            return;
        }
        // Orders needing several augment types are refused locally until the server's allowance
        // reports support for them.
        if (draft.RequiredAugTypes.Length > 1 && !MultiAugmentOrders) {
            reply(new TradeResult { Message = Text("ui.tradepost.order.augment.update",
                "Several augment types require a server update.") });
            return;
        }
        // aug_type carries the first required type, or 0 when there is none. aug_types carries the
        // full array.
        Write(new TradePostRequest {
            Kind = "order_post", Id = id,
            Json = JsonUtility.ToJson(new TradePostWire.OrderDraft {
                item_id = draft.ItemId, qty = draft.Qty, price = draft.Price,
                min_upgrade = draft.MinUpgrade, min_quality = draft.MinQuality,
                min_mods = draft.MinMods,
                aug_type = draft.RequiredAugTypes.FirstOrDefault(),
                aug_types = draft.RequiredAugTypes,
                note = draft.Note ?? "",
            }),
        }, reply);
    }

    public void Fill(string id, long orderId, int uid, Action<TradeResult> reply) {
        Write(new TradePostRequest {
            Kind = "order_fill", Id = id, ListingId = orderId, ItemUid = uid,
        }, reply);
    }

    public void Cancel(string id, long orderId, Action<TradeResult> reply) {
        Write(new TradePostRequest { Kind = "order_cancel", Id = id, ListingId = orderId }, reply);
    }

    public void SendListingLink(long orderId, long listingId, Action<TradeResult> reply) {
        // Answers at once with "invalid_request" and sends nothing.
        reply(new TradeResult { Message = Message("invalid_request") });
    }

    internal static string Text(string key, string fallback) =>
        ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);

    public static string Message(string code) => Message(code, null);

    /// <summary>Two sentences promised for the same code: the busy_fight result after a
    /// command the player just pressed, the refresh line while a page lost its rows.</summary>
    static string WindowMessage(string code, string kind) {
        // "busy_fight" has two texts. After a command the full server sentence is used; through
        // Message the short toast is used.
        return code == "busy_fight"
            ? Text("server.tradepost.busy_fight",
                "Not available in a fight, while dead, travelling or trading.")
            : Message(code, kind);
    }

    static string Message(string code, string kind) {
        // Only three codes get order-specific wording for order kinds; all other codes fall
        // through to the general lookup below.
        if (kind != null && (kind.StartsWith("order_") || kind == "orders" || kind == "orders_mine")) {
            // The same code means a different thing for orders
            switch (code) {
            case "allowance_reached": return Text("server.tradepost.order.allowance_reached",
                "You reached your order limit. Cancel an order or upgrade VIP.");
            case "not_found": return Text("server.tradepost.order.not_found",
                "That order is no longer open.");
            case "own_item": return Text("server.tradepost.order.own_item",
                "You cannot sell to your own order.");
            }
        }
        if (code == "item_unavailable" && kind == "buy") {
            return Text("ui.tradepost.buy.item_unavailable",
                "Not bought: this item is not available here.");
        }
        // The window still blocks: shorter than the message the server sends in its place
        if (code == "busy_fight") {
            return Text("ui.tradepost.busy_fight.toast", Fallback(code));
        }
        // Localization key "server.tradepost." plus the code, with Fallback's English as the
        // default.
        return Text("server.tradepost." + code, Fallback(code));
    }

    static string Fallback(string code) {
        switch (code) {
        case "ok": return "Done.";
        case "disabled": return "The Trade Post is not available right now.";
        case "not_market": return "The Trade Post is not open here.";
        case "not_at_npc": return "Talk to the Trade Post NPC.";
        case "busy_fight": return "Trade blocked. See window.";
        case "busy": return "Another request is still running. Try again in a moment.";
        case "invalid_request": return "This request is not valid.";
        case "too_many_names": return "Too many items match. Type more letters.";
        case "not_found": return "That listing is no longer open.";
        case "own_item": return "You cannot buy your own listing.";
        case "same_device": return "You cannot trade with an account on the same device.";
        case "price_changed": return "The price changed. Check the listing again.";
        case "insufficient_gold": return "You do not have enough gold.";
        case "allowance_reached": return "You reached your listing limit. Remove a listing or upgrade VIP.";
        case "item_unavailable": return "This item is not in your bag.";
        case "item_equipped": return "Unequip this item before you list it.";
        case "item_bound": return "This item is bound. It cannot be listed.";
        case "item_in_trade": return "This item is in an open trade.";
        case "premium_rate_changed":
            return "The premium fee changed. Check the new fee and list again.";
        case "rate_limited":
            return "Too many Trade Post actions. Wait a moment and try again.";
        case "banned": return "Your Trade Post access is suspended.";
        case "duplicate_request": return "This request was already sent.";
        case "pending": return "No reply yet. Check the result again.";
        case "timeout": return "The Trade Post did not answer. Try again.";
        case "stale_session":
            return "Your account is active in another session.";
        case "request_mismatch":
            return "This request ID has different details.";
        case "request_resolved":
            return "This request has a saved result. Check its result.";
        default:
            // Unknown codes get a generic sentence, itself localized.
            return Text("server.tradepost.failed", "The Trade Post request failed. Try again.");
        }
    }

    public void Search(TradeQuery query, Action<TradeSearchResult> reply) {
        // Only whether any text was typed is sent, not the text; the matching item ids travel in
        // item_ids.
        var wire = new TradePostWire.Query {
            has_text = !string.IsNullOrWhiteSpace(query.Text), item_ids = query.ItemIds,
            seed_variants = query.SeedVariants,
            filters = query.Filters, sort = query.Sort, page = query.Page,
        };
        Read(new TradePostRequest { Kind = "search", Json = JsonUtility.ToJson(wire) }, (code, json) => {
            // A non-ok code or bad JSON yields Failed true, no rows, page 1 of 1 and total 0.
            // "too_many_names" is also flagged on its own.
            TradePostWire.Page page = code == "ok" ? Parse<TradePostWire.Page>(json) : null;
            List<TradeListing> rows = Rows(page?.rows);
            reply(new TradeSearchResult {
                Failed = page == null, TooManyNames = code == "too_many_names", Rows = rows,
                Page = Math.Max(1, page?.page ?? 1), Pages = Math.Max(1, page?.pages ?? 1),
                Total = page?.total ?? 0,
            });
        });
    }

    public void Mine(Action<List<TradeListing>, List<TradeOrder>> reply) {
        MineInternal(reply, silent: false);
    }

    internal void MineSilent(Action<List<TradeListing>, List<TradeOrder>> reply) {
        MineInternal(reply, silent: true);
    }

    void MineInternal(Action<List<TradeListing>, List<TradeOrder>> reply, bool silent) {
        // Two reads in sequence. "orders_mine" is only queued once "mine" has answered, so a
        // failed "mine" replies (null, null) and sends nothing more. A failed orders read replies
        // with the listings and null orders.
        Read(new TradePostRequest { Kind = "mine" }, (code, json) => {
            TradePostWire.Mine mine = code == "ok" ? Parse<TradePostWire.Mine>(json) : null;
            if (mine == null) {
                reply(null, null);
                return;
            }
            Allow(mine.allowance);
            Read(new TradePostRequest { Kind = "orders_mine" }, (orderCode, orderJson) => {
                TradePostWire.OrderPage orders = orderCode == "ok"
                    ? Parse<TradePostWire.OrderPage>(orderJson) : null;
                if (orders == null) {
                    reply(Rows(mine.rows), null);
                    return;
                }
                Allow(orders.allowance);
                // Both allowances are applied; the orders one, applied second, overwrites Hours
                // and the tier taken from "mine".
                reply(Rows(mine.rows), Orders(orders.rows));
            }, silent);
        }, silent);
    }

    public void SearchOrders(TradeOrderQuery query, Action<TradeOrderResult> reply) {
        var wire = new TradePostWire.OrderQuery {
            has_text = !string.IsNullOrWhiteSpace(query.Text), item_ids = query.ItemIds,
            filters = query.Filters, sort = query.Sort, page = query.Page,
            match_bag = query.MatchBag,
        };
        Read(new TradePostRequest { Kind = "orders", Json = JsonUtility.ToJson(wire) }, (code, json) => {
            TradePostWire.OrderPage page = code == "ok" ? Parse<TradePostWire.OrderPage>(json) : null;
            if (page == null) {
                reply(new TradeOrderResult { Failed = true });
                return;
            }
            Allow(page.allowance);
            reply(new TradeOrderResult {
                Rows = Orders(page.rows), Page = Math.Max(1, page.page),
                Pages = Math.Max(1, page.pages), Total = page.total,
            });
        });
    }

    void Allow(TradePostWire.Allowance a) {
        if (a == null) {
            return;
        }
        // The tier comes with every allowance; limits the response leaves out keep the
        // tier's own.
        Account.Vip = Tiers[Mathf.Clamp(a.tier, 0, 3)].Name;
        // Limits the response leaves out are carried over from the current allowance when the tier
        // is unchanged, and from the tier's defaults when it changed.
        Tier from = Account.Allowance != null && Account.Allowance.Name == Account.Vip
            ? Account.Allowance : TierOf(Account.Vip);
        var next = new Tier {
            Name = Account.Vip,
            Listings = from.Listings,
            Hours = a.hours,
            Orders = from.Orders, Qty = from.Qty, Tax = from.Tax,
        };
        // Zero or negative caps mean "not sent" and keep the carried-over value.
        if (a.cap > 0) {
            next.Listings = a.cap;
        }
        if (a.order_cap > 0) {
            MultiAugmentOrders = a.max_augment_types >= 3;
        }
        if (a.order_cap > 0) {
            next.Orders = a.order_cap;
            next.Qty = a.quantity_cap;
            // Basis points to a fraction: 500 becomes 0.05.
            next.Tax = a.tax_bp / 10000f;
        }
        Account.Allowance = next;
    }

    public void Quote(InventoryItem item, Action<TradeQuote> reply) {
        Read(new TradePostRequest { Kind = "quote", ItemUid = item.itemUniqueID }, (code, json) => {
            TradePostWire.Quote wire = code == "ok" ? Parse<TradePostWire.Quote>(json) : null;
            reply(wire != null
                ? new TradeQuote { ItemUid = wire.item_uid, Part = wire.part, Count = wire.count, Bp = wire.bp }
                : new TradeQuote { ItemUid = item.itemUniqueID, Error = code == "ok" ? "pending" : code });
        });
    }

    /// <summary>
    /// Fewer than 5 sales, a failed read, or a null list all give an empty array.
    /// </summary>
    public void Sales(InventoryItem item, Action<int[]> reply) {
        Read(new TradePostRequest { Kind = "history", ItemId = item.itemID, Upgrade = item.itemUpgrade, Quality = item.quality }, (code, json) => {
            TradePostWire.History history = code == "ok" ? Parse<TradePostWire.History>(json) : null;
            // Short or failed history means not enough sales yet
            reply(history is { count: >= 5 } ? history.last ?? new int[0] : new int[0]);
        });
    }

    List<TradeListing> Rows(TradePostWire.Row[] rows) {
        var result = new List<TradeListing>();
        // Server expiry times are Unix seconds, so the remaining time is measured against wall
        // time and then added to the local clock.
        long wall = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        double now = _clock();
        foreach (TradePostWire.Row row in rows ?? new TradePostWire.Row[0]) {
            if (row?.item == null) {
                continue;
            }
            Item def = _fetch(row.item.itemID);
            if (def == null) {
                continue; // an id this build no longer knows draws nothing clickable
            }
            var listing = new TradeListing {
                Id = row.listing_id,
                Item = row.item.Build(def),
                Price = row.price,
                Note = row.message ?? "",
                Premium = row.premium,
                FeePaid = row.fee_paid,
                Seller = row.seller_name ?? "",
                Online = row.seller_online,
                Own = row.own,
                // Rule slot filters use TradePostRules categories, not raw item types.
                Part = PartOf(def),
                Level = def.ItemLevel,
                Class = ClassOf(def),
                Hours = (float)Math.Max(0.0, (row.expires - wall) / 3600.0),
                // Expiry is measured on the local clock from the moment the listing arrived
                ExpiresAt = row.expires > 0 ? now + Math.Max(0.0, row.expires - wall) : double.PositiveInfinity,
            };
            // Every displayed listing is cached here, which is what later lets Buy accept it.
            _listings[row.listing_id] = listing;
            result.Add(listing);
        }
        return result;
    }

    List<TradeOrder> Orders(TradePostWire.OrderRow[] rows) {
        var result = new List<TradeOrder>();
        long wall = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        double now = _clock();
        foreach (TradePostWire.OrderRow row in rows ?? new TradePostWire.OrderRow[0]) {
            if (row == null || _fetch(row.item_id) == null) {
                continue; // no catalog entry, no truthful row (cf. listings above)
            }
            // Same conversion as in Rows. An expired or missing expiry gives 0 seconds, and a
            // missing expiry also gives no ExpiresAt.
            double seconds = row.expires > 0 ? Math.Max(0, row.expires - wall) : 0.0;
            result.Add(new TradeOrder {
                Id = row.id,
                ItemId = row.item_id,
                Part = row.part,
                Level = row.level,
                Class = row.item_class,
                PremiumItem = TradePostRules.IsPremium(row.item_id),
                Qty = row.qty,
                Filled = row.filled,
                Price = row.price,
                Buyer = row.buyer ?? "",
                Online = row.online,
                Hours = (float)(seconds / 3600.0),
                ExpiresAt = row.expires > 0 ? now + seconds : double.PositiveInfinity,
                // A GM cancel reads as a plain cancel; no status means open
                Status = row.status == "gm_cancelled" ? "cancelled" : row.status ?? "open",
                MinQuality = row.min_quality,
                MinMods = row.min_mods,
                AugType = row.aug_type,
                AugTypes = row.aug_types ?? Array.Empty<int>(),
                MinUpgrade = row.min_upgrade,
                Note = row.note ?? "",
                Mailed = row.mailed,
                Refunded = row.refunded,
                FeePaid = row.fee_paid,
            });
        }
        return result;
    }

    public void Find(long listingId, Action<TradeListing> reply) {
        // Walks the result pages until the listing turns up or they run out
        var query = new TradeQuery();
        query.Filters[26] = 1;
        Action<TradeSearchResult> next = null;
        next = page => {
            TradeListing hit = page.Rows.FirstOrDefault(row => row.Id == listingId);
            // Stops on a hit, a failed page, or the last page. Reply gets null when the listing
            // was never found.
            if (hit != null || page.Failed || page.Page >= page.Pages) {
                reply(hit);
                return;
            }
            query.Page = page.Page + 1;
            // Each further page is a new search read, sent after the previous page's reply and
            // subject to read spacing.
            Search(query, next);
        };
        Search(query, next);
    }

    // ---------------------------------------------------------------- account + bag

    void SyncAccount() {
        if (_player == null) {
            return;
        }
        // Missing components read as zero or empty. BagCap only changes when a positive size is
        // reported.
        PlayerInventory inv = _player.PlayerInventory;
        PlayerStats stats = _player.PlayerStats;
        PlayerAccountInfo info = _player.PlayerAccountInfo;
        long oldGold = Account.Gold;
        // Captured before SyncBag so a change in bag size can be detected below.
        int oldBag = Account.Bag.Count;
        Account.Gold = inv != null ? inv.Gold : 0L;
        if (inv != null && inv.invSize > 0) {
            BagCap = inv.invSize;
        }
        Account.Name = info != null ? info.PlayerNickname : "";
        Account.Gems = info != null ? info.PlayerIAPcurrency : 0;
        Account.Level = stats != null ? stats.PlayerLevel : 0;
        Account.Rebirth = stats != null ? stats.Total_rebirths : 0;
        Account.Class = stats != null ? ClassIndexOf(stats.PlayerSelectedClass_now) : 0;
        SyncBag();
        // A mail received by PlayerGeneral alone must be announced here
        bool notice = _lastUnread != _player.MailUnread;
        _lastUnread = _player.MailUnread;
        // Changed is raised only for a change in gold, bag count or unread mail count.
        if (oldGold != Account.Gold || oldBag != Account.Bag.Count || notice) {
            Changed?.Invoke();
        }
    }

    // The stamp marks every write to the inventory lists, including one whose element
    // count has not changed, so SyncBag re-reads whenever it moved.
    void MarkBagChanged() {
        _bagStamp++;
    }

    void SyncBag() {
        List<InventoryItem> source = _helper.Inventory != null ? _helper.Inventory.InventoryList : null;
        int count = source?.Count ?? 0;
        // The bag is re-copied when the list instance, the change stamp or its count differs from
        // the last copy.
        if (ReferenceEquals(source, _bagSource) && _bagSyncedStamp == _bagStamp
            && count == Account.Bag.Count) {
            return;
        }
        _bagSource = source;
        _bagSyncedStamp = _bagStamp;
        Account.Bag.Clear();
        if (source != null) {
            Account.Bag.AddRange(source);
        }
        Account.Bound.Clear();
        // Bound is rebuilt from scratch on every copy, holding the unique ids of items bound for
        // the current season.
        foreach (InventoryItem item in Account.Bag) {
            if (SeasonalItemTokenReader.IsBound(item, InventoryGridView.Season)) {
                Account.Bound.Add(item.itemUniqueID);
            }
        }
    }

    // Class enum value to its index in Classes, built once
    static readonly int[] ClassIndex = BuildClassIndex();

    static int[] BuildClassIndex() {
        PlayerStats.PlayerClass[] classes = (PlayerStats.PlayerClass[])
            Enum.GetValues(typeof(PlayerStats.PlayerClass));
        var index = new int[classes.Length];
        for (int i = 0; i < classes.Length; i++) {
            // Indexed by the enum's numeric value. A class name not found in Classes maps to 0.
            index[(int)classes[i]] = Math.Max(0, Array.IndexOf(Classes, classes[i].ToString()));
        }
        return index;
    }

    static int ClassIndexOf(PlayerStats.PlayerClass value) {
        int i = (int)value;
        // Values outside the table map to 0.
        return i >= 0 && i < ClassIndex.Length ? ClassIndex[i] : 0;
    }

    static T Parse<T>(string json) where T : class {
        try {
            // Empty JSON and ArgumentException from JsonUtility both come back as null, which
            // every caller treats as failure.
            return string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<T>(json);
        } catch (ArgumentException) {
            return null;
        }
    }

    /// <summary>The player's Trade Post is not usable after they leave the world.</summary>
    public void Dispose() {
        // Pending callbacks are never called after this point: the tables are cleared and Tick
        // returns early.
        _disposed = true;
        if (_player != null) {
            _player.TradeReadReceived -= ReceiveRead;
            _player.TradeResultReceived -= ReceiveResult;
        }
        Inventory.ListsChanged -= MarkBagChanged;
        _queue.Clear();
        _reads.Clear();
        _writes.Clear();
        _checks.Clear();
        _mail.Clear();
        _tickStorage.Clear();
    }

    sealed class Pending {
        public TradePostRequest Request;
        public Action<string, string> Reply;
        public string Channel;
        /// <summary>
        /// Infinite until Dispatch sends the request, so Expire ignores queued entries.
        /// </summary>
        public double Deadline = double.PositiveInfinity;
        // Failures of a silent request raise no notice.
        public bool Silent;
    }

    sealed class TickStorage {
        public readonly List<string> MailIds = new List<string>();
        public readonly List<Pending> Pending = new List<Pending>();

        public void Clear() {
            MailIds.Clear();
            Pending.Clear();
        }
    }

    // ---------------------------------------------------------------- mail

    public void InboxCount(Action<int> reply) {
        // Answered synchronously from the player's unread count; no request is queued.
        reply(_player != null ? _player.MailUnread : 0);
    }

    public void Mail(Action<List<TradeMail>> reply) {
        // Inbox reads still queued are replaced by the new walk
        for (int i = _queue.Count - 1; i >= 0; i--) {
            if (_queue[i].Channel == "mail" && _queue[i].Request.Kind == "inbox") {
                _mail.Remove(_queue[i].Request.Id);
                _queue.RemoveAt(i);
            }
        }
        ReadMailPage(++_mailWalk, 0, new List<TradeMail>(), reply);
    }

    /// <summary>Walks the inbox a page at a time and replies once with the rows gathered.
    /// Newest first (the server's order).</summary>
    void ReadMailPage(int walk, int page, List<TradeMail> rows, Action<List<TradeMail>> reply) {
        MailRequest(new TradePostRequest { Kind = "inbox", Page = page }, (code, json) => {
            // A later Mail call starts a new walk; this one stops
            if (walk != _mailWalk) {
                return;
            }
            TradePostWire.MailReply wire = code == "ok" ? Parse<TradePostWire.MailReply>(json) : null;
            if (wire == null || !wire.ok) {
                Notice?.Invoke(() => MailMessage(code));
                // The partial list is passed as is, the same instance this walk was filling.
                reply(rows); // whatever arrived before the failing page is still presented
                return;
            }
            foreach (TradePostWire.MailHeader mail in wire.mails ?? new TradePostWire.MailHeader[0]) {
                string subject = mail.subject;
                // A localized subject is a key; its body key sits beside it
                bool lookup = subject != null
                    && subject.StartsWith("server.tradepost.mail.");
                // For example, a key ending ".subject" looks up the matching ".body" key. A
                // subject that is not a key gets an empty body and no resolvers.
                string body = lookup ? subject.Replace(".subject", ".body") : "";
                rows.Add(new TradeMail {
                    Id = mail.id, From = mail.sender_name ?? "",
                    Title = MailText(subject), Text = MailText(body),
                    ResolveTitle = lookup ? () => MailText(subject) : null,
                    ResolveText = lookup ? () => MailText(body) : null,
                    Items = Attachments(mail.attachments),
                    Gold = mail.gold, AttachmentCount = mail.items,
                    Unread = mail.state == "new",
                });
            }
            // 20 rows a page
            if ((wire.page + 1) * 20 < wire.total && wire.mails != null && wire.mails.Length > 0) {
                ReadMailPage(walk, wire.page + 1, rows, reply);
            } else {
                // The final reply gets a copy of the gathered rows.
                reply(new List<TradeMail>(rows));
            }
        });
    }

    /// <summary>Rows whose item this build does not know are skipped.</summary>
    List<InventoryItem> Attachments(TradePostWire.ItemRow[] rows) {
        var items = new List<InventoryItem>();
        foreach (TradePostWire.ItemRow row in rows ?? new TradePostWire.ItemRow[0]) {
            if (row == null) {
                continue;
            }
            Item definition = _fetch(row.itemID);
            if (definition != null) { // cf. Rows above: unknown ids stay out of the grid
                items.Add(row.Build(definition));
            }
        }
        return items;
    }

    /// <summary>Collects a mail. The reply carries the message, whether the bag was full,
    /// and whether the mail left the box. A second click while one is pending answers at once.</summary>
    public void Take(long mailId, Action<Func<string>, bool, bool> reply) {
        // While a collect for this mail is still tracked, the caller gets "pending" at once and
        // nothing is queued.
        if (HasCollect(mailId)) {
            reply(() => MailMessage("pending"), false, false);
            return;
        }
        MailRequest(new TradePostRequest { Kind = "collect", ListingId = mailId }, (code, json) => {
            // The flags are "bag was full" and "mail left the box"; "already_collected" counts as
            // gone.
            reply(() => MailMessage(code), code == "bag_full", code == "ok" || code == "already_collected");
        });
    }

    bool HasCollect(long mailId) {
        foreach (Pending entry in _mail.Values) {
            if (entry.Request.Kind == "collect" && entry.Request.ListingId == mailId) {
                return true;
            }
        }
        return false;
    }

    void MailRequest(TradePostRequest request, Action<string, string> reply) {
        // A fresh 32-hex-digit id per request, so every mail reply matches exactly one entry in
        // _mail.
        request.Id = "tp-mail:" + Guid.NewGuid().ToString("N");
        var entry = new Pending { Request = request, Channel = "mail", Reply = reply };
        _mail.Add(request.Id, entry);
        // A collect goes ahead of a queued inbox read, so that read sees its outcome
        int before = -1;
        if (request.Kind == "collect") {
            // A collect is placed in front of the first queued inbox read; with none queued it
            // goes to the end.
            for (int i = 0; i < _queue.Count && before < 0; i++) {
                if (_queue[i].Channel == "mail" && _queue[i].Request.Kind == "inbox") {
                    before = i;
                }
            }
        }
        if (before < 0) {
            _queue.Add(entry);
        } else {
            _queue.Insert(before, entry);
        }
    }

    /// <summary>Subjects that are keys are localized; anything else passes through.</summary>
    static string MailText(string value) =>
        value != null && value.StartsWith("server.tradepost.mail.")
            ? Text(value, value) : value ?? "";

    /// <summary>Mail codes get their own sentences before the trade ones.</summary>
    static string MailMessage(string code) {
        // The "server.mail." key is tried first. Its fallback is mail-specific wording for
        // "disabled", "bag_full" and "checking", and the trade sentences for everything else.
        return Text("server.mail." + code, code == "disabled"
            ? Text("ui.tradepost.mail_disabled",
                "The mailbox is not available right now.")
            : code == "bag_full"
                ? Text("ui.tradepost.mail_full",
                    "Your bag is full. The remaining items stay in your mailbox.")
                : code == "checking"
                    ? Text("ui.tradepost.mail_checking",
                        "Some items await a GM check. They stay in your mailbox.")
                    : Message(code));
    }
}
