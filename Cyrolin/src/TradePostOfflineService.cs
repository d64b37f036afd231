/*
 * Simulates a trade post entirely in memory. A static catalog and a seeded generator build
 * listings, buy orders, a bag, worn gear and mail in the constructor, and the service calls then
 * search, price and change those lists. Every changing call goes through Run, which keys work by a
 * request id, so a repeated id replays the first result instead of acting twice. Public switches
 * such as Next, RejectText, HoldSearch, HoldQuote and CheckSilent force rejections, silence or
 * deferred replies, which ReleaseHeld, ReleaseQuote and ReleaseOrderSearch later release. Item
 * detail used by filters and sorts comes from ShownOf and is cached per unique id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// Standalone store. Computes prices, stats, and failures from item data.
public sealed class TradePostOfflineService : ITradePostService
{
    /// <summary>
    /// Outcome for the next Run call. Reply commits at once, Hold defers the commit until
    /// ReleaseHeld, Reject answers with the reject text without committing, and Silent answers with
    /// an empty silent result while leaving the commit pending for a later Check.
    /// </summary>
    public enum Mode { Reply, Hold, Reject, Silent }
    /// <summary>
    /// One-shot: Run reads it and resets it to Reply, so setting Hold affects only the next
    /// changing request, not every request after it.
    /// </summary>
    public Mode Next = Mode.Reply;
    /// <summary>
    /// Overrides the reject message for one Reject outcome only. Run clears it after use, so a
    /// later Reject falls back to the request's own default text.
    /// </summary>
    public string RejectText;
    /// <summary>
    /// When set, Search parks its work in the shared held slot instead of replying, and the reply
    /// arrives only when ReleaseHeld is called.
    /// </summary>
    public bool HoldSearch;
    /// <summary>
    /// Makes Search reply with a Failed result and no rows. It is checked when the deferred run
    /// executes, not when Search is called.
    /// </summary>
    public bool FailSearch;
    public bool HoldOrderSearch;
    /// <summary>
    /// Pending order search parked by SearchOrders while HoldOrderSearch is set. Only one is kept,
    /// so a second held search replaces the first.
    /// </summary>
    System.Action heldOrderSearch;
    public void ReleaseOrderSearch()
    {
        // The slot is cleared before invoking, so if the callback starts another held order
        // search, that new one is kept rather than wiped.
        var a = heldOrderSearch;
        heldOrderSearch = null;
        a?.Invoke();
    }
    /// <summary>
    /// Makes Check answer Silent without committing or reading any stored result.
    /// </summary>
    public bool CheckSilent;
    /// <summary>
    /// Log of incoming requests, one formatted string per call, in call order. Entries are never
    /// removed.
    /// </summary>
    public readonly List<string> Calls = new List<string>();
    public readonly int Season;
    readonly ObjectHelper helper;
    /// <summary>
    /// Source of unique item ids. Empty pre-increments it, so the first generated item gets 90001.
    /// </summary>
    int uidSeq = 90000;
    /// <summary>
    /// Mail ids from Send start after this value. The seeded mailbox uses small ids, so 101 and up
    /// cannot collide with them.
    /// </summary>
    int mailSeq = 100;
    /// <summary>
    /// Generated item data keyed by unique id. Done writes every item here, and filters, sorting
    /// and Hits look items up by itemUniqueID.
    /// </summary>
    readonly Dictionary<int, Mock> mocks = new Dictionary<int, Mock>();
    /// <summary>
    /// Cache for ShownOf. An entry is built once per unique id and never refreshed, so later edits
    /// to that Mock are not reflected.
    /// </summary>
    readonly Dictionary<int, Shown> shown = new Dictionary<int, Shown>();
    /// <summary>
    /// Offset added to every PremiumIn count, which raises quoted premium rates for all parts at
    /// once without adding listings.
    /// </summary>
    public int PremiumMoved;
    readonly TradeAccount account = new TradeAccount
    {
        Name = "Ravenhold", Vip = "Gold", Gold = 1250400, Gems = 120,
        Level = 90, Rebirth = 40, Class = 1, ServerName = "Hollow Plains 2"
    };
    /// <summary>
    /// All market listings, the player's own included, told apart by Seller equal to the account
    /// name.
    /// </summary>
    readonly List<TradeListing> all = new List<TradeListing>();
    readonly List<TradeOrder> orders = new List<TradeOrder>();
    /// <summary>
    /// The player's own buy orders, kept apart from other players' orders. SearchOrders also skips
    /// any order whose buyer is the account name.
    /// </summary>
    readonly List<TradeOrder> mine = new List<TradeOrder>();
    readonly List<TradeMail> mail = new List<TradeMail>();
    public readonly List<InventoryItem> Equipped = new List<InventoryItem>();
    /// <summary>
    /// Single deferred continuation shared by held searches and Hold-mode requests. A new hold
    /// overwrites a pending one.
    /// </summary>
    System.Action held;
    /// True while the service is still waiting for the host to finish.
    public bool Holding => held != null;
    /// <summary>
    /// Deferred quote replies in arrival order. ReleaseQuote sets a slot to null instead of
    /// removing it, so the indices of the remaining entries stay stable.
    /// </summary>
    readonly List<System.Action> heldQuotes = new List<System.Action>();
    /// <summary>
    /// Final result per request id. Run and Check return this cached value, so a commit runs at
    /// most once per id, and a rejection stays a rejection on retry.
    /// </summary>
    readonly Dictionary<string, TradeResult> results = new Dictionary<string, TradeResult>();
    /// <summary>
    /// Commit closure per request id, registered the first time Run sees the id, even when the mode
    /// is Silent or Reject.
    /// </summary>
    readonly Dictionary<string, Func<TradeResult>> commits = new Dictionary<string, Func<TradeResult>>();

    // Catalog rows: id, level, part, class
    static readonly int[] CatalogRows =
    {
        1104, 30, 0, 1, 1204, 30, 1, 1, 1612, 30, 2, 1, 1716, 30, 4, 1, 2010, 30, 5, 1, 2109, 30, 3, 1, 1809, 30, 6, 1, 1912, 30, 7, 1,
        1106, 50, 0, 1, 1206, 50, 1, 1, 1614, 50, 2, 1, 1718, 50, 4, 1, 2012, 50, 5, 1, 2111, 50, 3, 1, 1811, 50, 6, 1, 1914, 50, 7, 1,
        1108, 70, 0, 1, 1208, 70, 1, 1, 1616, 70, 2, 1, 1720, 70, 4, 1, 2014, 70, 5, 1, 2113, 70, 3, 1, 1813, 70, 6, 1, 1916, 70, 7, 1,
        1110, 90, 0, 1, 1210, 90, 1, 1, 1643, 90, 2, 1, 1748, 90, 4, 1, 2042, 90, 5, 1, 2140, 90, 3, 1, 1840, 90, 6, 1, 1943, 90, 7, 1,
        1404, 30, 0, 4, 12024, 30, 1, 4, 1619, 30, 2, 4, 1723, 30, 4, 4, 2017, 30, 5, 4, 2116, 30, 3, 4, 1816, 30, 6, 4, 1919, 30, 7, 4,
        1408, 50, 0, 4, 12026, 50, 1, 4, 1621, 50, 2, 4, 1725, 50, 4, 4, 2019, 50, 5, 4, 2118, 50, 3, 4, 1818, 50, 6, 4, 1921, 50, 7, 4,
        1410, 70, 0, 4, 12028, 70, 1, 4, 1623, 70, 2, 4, 1727, 70, 4, 4, 2022, 70, 5, 4, 2120, 70, 3, 4, 1820, 70, 6, 4, 1923, 70, 7, 4,
        1412, 90, 0, 4, 12030, 90, 1, 4, 1645, 90, 2, 4, 1747, 90, 4, 4, 2043, 90, 5, 4, 2141, 90, 3, 4, 1841, 90, 6, 4, 1944, 90, 7, 4,
        1304, 30, 0, 3, 12014, 30, 1, 3, 1626, 30, 2, 3, 1730, 30, 4, 3, 2025, 30, 5, 3, 2123, 30, 3, 3, 1823, 30, 6, 3, 1926, 30, 7, 3,
        1306, 50, 0, 3, 12016, 50, 1, 3, 1628, 50, 2, 3, 1732, 50, 4, 3, 2027, 50, 5, 3, 2125, 50, 3, 3, 1825, 50, 6, 3, 1928, 50, 7, 3,
        1308, 70, 0, 3, 12018, 70, 1, 3, 1630, 70, 2, 3, 1734, 70, 4, 3, 2029, 70, 5, 3, 2127, 70, 3, 3, 1827, 70, 6, 3, 1930, 70, 7, 3,
        1310, 90, 0, 3, 12020, 90, 1, 3, 1632, 90, 2, 3, 1736, 90, 4, 3, 2031, 90, 5, 3, 2129, 90, 3, 3, 1829, 90, 6, 3, 1932, 90, 7, 3,
        1504, 30, 0, 2, 1636, 30, 2, 2, 1740, 30, 4, 2, 2035, 30, 5, 2, 2133, 30, 3, 2, 1833, 30, 6, 2, 1936, 30, 7, 2,
        1506, 50, 0, 2, 1638, 50, 2, 2, 1742, 50, 4, 2, 2037, 50, 5, 2, 2135, 50, 3, 2, 1835, 50, 6, 2, 1938, 50, 7, 2,
        1508, 70, 0, 2, 1640, 70, 2, 2, 1744, 70, 4, 2, 2039, 70, 5, 2, 2137, 70, 3, 2, 1837, 70, 6, 2, 1940, 70, 7, 2,
        1510, 90, 0, 2, 1642, 90, 2, 2, 1746, 90, 4, 2, 2041, 90, 5, 2, 2139, 90, 3, 2, 1839, 90, 6, 2, 1942, 90, 7, 2,
        4010, 1, 12, 0, 4011, 1, 12, 0, 4012, 1, 12, 0, 4013, 1, 12, 0, 29100, 1, 12, 0, 29101, 1, 12, 0, 29102, 1, 12, 0,
        2702, 10, 10, 0, 2703, 20, 10, 0, 2802, 10, 11, 0, 2803, 20, 11, 0, 2201, 30, 9, 0, 2302, 30, 8, 0, 2303, 30, 8, 0,
    };
    /// <summary>
    /// Catalog definitions by item id, built from CatalogRows by the static constructor.
    /// </summary>
    static readonly Dictionary<int, Def> Defs = new Dictionary<int, Def>();
    /// <summary>
    /// Every catalog id that is neither premium nor potion, in row order. Indexed positions such as
    /// Gear[40] used below depend on this order.
    /// </summary>
    static readonly List<int> Gear = new List<int>();
    static readonly int[] Premiums = { 4010, 4011, 4012, 4013, 29100, 29101, 29102 };
    static readonly int[] Potions = { 2702, 2703, 2802, 2803 };
    struct Def { public int Id, Level, Part, Class; public bool Premium, Potion; }
    static TradePostOfflineService()
    {
        // Rows are four ints wide, so the loop steps by 4 and reads id, level, part and class. A
        // repeated id would overwrite the earlier Def but still be added to Gear twice.
        for (int i = 0; i < CatalogRows.Length; i += 4)
        {
            var d = new Def { Id = CatalogRows[i], Level = CatalogRows[i + 1], Part = CatalogRows[i + 2], Class = CatalogRows[i + 3] };
            d.Premium = Array.IndexOf(Premiums, d.Id) >= 0;
            d.Potion = Array.IndexOf(Potions, d.Id) >= 0;
            Defs[d.Id] = d;
            if (!d.Premium && !d.Potion) Gear.Add(d.Id);
        }
    }
    /// <summary>
    /// Builds a new list on each read, so callers can change it without touching Defs.
    /// </summary>
    public static IList<int> Catalog => Defs.Keys.ToList();
    public TradeAccount Account => account;

    /// <summary>
    /// Both arguments are optional. Without a helper, ShownOf falls back to the raw generated
    /// values. Season is written into every item token.
    /// </summary>
    public TradePostOfflineService(ObjectHelper owner = null, int season = 0)
    {
        helper = owner;
        Season = season;

        // Seeded market listings
        var r = new Rng(13);
        // Id choice is tested in order: t % 61 == 9 gives a premium, then t % 41 == 5 a box, then
        // t % 53 == 7 a potion, otherwise random gear. At t = 9, for example, the first test wins
        // and picks Premiums[9 % 7] = Premiums[2].
        for (int t = 0; t < 1284; t++)
        {
            int id = t % 61 == 9 ? Premiums[t % Premiums.Length]
                : t % 41 == 5 ? Box
                : t % 53 == 7 ? Potions[t % Potions.Length]
                : Gear[F(r.Next() * Gear.Count)];
            // Boxes are still generated and priced so their random draws are consumed, but they
            // are not listed.
            var m = Make(r, id);
            int life = SellerHours[F(r.Next() * 5)];
            string seller = Sellers[F(r.Next() * Sellers.Length)];
            bool online = r.Next() < 0.55;
            // Hours lies between 0.5 and the seller's listing life. Row 4 is pinned to 0.6 hours,
            // giving one listing close to expiry.
            float hours = t == 4 ? 0.6f : (float)(0.5 + r.Next() * (life - 0.5));
            int price = PriceOf(m, r);
            string note = Notes[F(r.Next() * Notes.Length)];
            // Ids run 500001 + t whether or not a row is kept, so skipped box rows leave gaps in
            // the id sequence.
            if (id != Box) all.Add(Listing(m, 500001 + t, seller, online, hours, price, t % 97 == 2, note));
        }

        // A fixed high-end weapon listing with hand-set stats. Done must run after the edits so
        // the InventoryItem and the token reflect them.
        var star = Empty(FrostLongsword);
        star.Upgrade = 15;
        star.Quality = 9050;
        star.Enchant = 15;
        star.Element = 2;
        star.Mods.AddRange(new[] { new Mod { Id = 12, V = 8, Tier = 2 }, new Mod { Id = 17, V = 3.5, Tier = 2 }, new Mod { Id = 1, V = 50 } });
        star.Els.AddRange(new[] { new Mod { Id = 25, V = 1476 }, new Mod { Id = 26, V = 1476 }, new Mod { Id = 29, V = 1476 } });
        Done(star);
        // Inserted at index 17 instead of appended, which places it early in the unsorted list.
        all.Insert(17, Listing(star, 501300, "Kaelthas_the_Unbroken", true, 51.4f, 1150000, true, "Fresh from battle"));

        // The player's own listings
        var own = new Rng(4242);
        // Own listings, each a tuple of item, price, premium flag and hours left. Gear indexes
        // here depend on the catalog row order.
        var ownRows = new (int id, int price, bool premium, float hours)[]
        {
            (Vestments, 245000, true, 61.5f), (Gear[40], 45600, false, 7.2f), (Gear[71], 18900, false, 0.4f), (Gear[95], 3200, false, 40.1f),
            (Gear[12], 12500, false, 22f), (Gear[33], 7800, false, 70f), (Premiums[1], 41000, false, 33f),
        };
        for (int i = 0; i < ownRows.Length; i++)
        {
            var row = ownRows[i];
            var ownListing = Listing(Make(own, row.id), 509001 + i, account.Name, true, row.hours, row.price, row.premium, i == 0 ? "Fresh from battle" : "");
            // Own listings record the fee they would have paid. The premium ones use the rate
            // passed here, the others whatever TradePostRules.Fee returns for non-premium.
            ownListing.FeePaid = TradePostRules.Fee(row.price, row.premium, 1150);
            all.Add(ownListing);
        }

        // Tops up premium weapon listings (part 0) to at least 14 by promoting non-premium weapons
        // from other sellers in list order. If 14 or more already exist, extra is zero or negative
        // and nothing changes.
        int extra = 14 - all.Count(l => l.Premium && l.Part == 0);
        foreach (var listing in all)
        {
            if (extra <= 0) break;
            if (!listing.Premium && listing.Part == 0 && listing.Seller != account.Name)
            {
                listing.Premium = true;
                extra--;
            }
        }

        // Bag
        var bagRng = new Rng(4243);
        var bag = new List<Mock>();
        // Twenty-six bag items with spaced catalog picks. Every sixth starting at index 4 (4, 10,
        // 16, 22) is bound, which forces full temper tiers in Make.
        for (int i = 0; i < 26; i++) bag.Add(Make(bagRng, Gear[(i * 7 + 3) % Gear.Count], i % 6 == 4));
        // The inserts below shift positions, and the Want calls later read bag[bagSlot] by index,
        // so changing insert order changes which items those buy orders want.
        bag.Insert(2, Done(Empty(Premiums[1])));
        var potion = Empty(Potions[0]);
        potion.Charges = 3;
        bag.Add(Done(potion));
        var potion2 = Empty(Potions[2]);
        potion2.Charges = 5;
        bag.Add(Done(potion2));
        bag.Add(Empty(Box));
        bag.Add(Empty(Box));
        bag.Add(Empty(Box));
        // A second copy of the first bag item's id with different stats, put at index 6, so the
        // bag holds two items sharing one id.
        var twin = Make(new Rng(77), bag[0].Id);
        twin.Upgrade = 9;
        twin.Quality = 41;
        twin.Mods = new List<Mod> { new Mod { Id = 1, V = 14, Tier = 1 }, new Mod { Id = 2, V = 11 } };
        Done(twin);
        bag.Insert(6, twin);
        foreach (var b in bag)
        {
            // Boxes are skipped, so they never reach the account bag. Bound items are also
            // recorded by unique id in account.Bound.
            if (b.Id == Box) continue;
            account.Bag.Add(b.Item);
            if (b.Bound) account.Bound.Add(b.Uid);
        }

        // Equipped gear
        var worn = Empty(FrostLongsword);
        worn.Quality = 40;
        worn.Mods.AddRange(new[] { new Mod { Id = 1, V = 12 }, new Mod { Id = 2, V = 22 } });
        Equipped.Add(Done(worn).Item);
        // For each part code, the first gear id in catalog order with that part and class other
        // than 4 is equipped. FirstOrDefault yields 0 when none exists, and that part is skipped.
        int[] parts = { 1, 2, 4, 5, 3, 6, 7, 8 };
        for (int n = 0; n < parts.Length; n++)
        {
            int wear = Gear.FirstOrDefault(g => Defs[g].Part == parts[n] && Defs[g].Class != 4);
            if (wear != 0) Equipped.Add(Make(new Rng(900 + n), wear).Item);
        }

        // Buy orders from other players
        var orderRng = new Rng(31);
        // Buy orders for random gear only pick from level-30 catalog items.
        var low = Gear.Where(g => Defs[g].Level == 30).ToList();
        var rows = new List<TradeOrder>();
        for (int i = 0; i < 137; i++)
        {
            // The slot decides the row type: 0 to 3 box, 4 to 5 one of the first four premiums, 6
            // one of the last three, 7 to 9 low gear. Box rows are dropped later but still consume
            // draws.
            int slot = i % 10;
            int item = slot < 4 ? Box : slot < 6 ? Premiums[i % 4] : slot == 6 ? Premiums[4 + i % 3] : low[F(orderRng.Next() * low.Count)];
            bool prem = item != Box && Defs[item].Premium;
            int qty = 1 + F(orderRng.Next() * (prem ? 4 : 8));
            // Box rows call Skip so one draw is used and the sequence stays aligned. Premium
            // orders are priced at 85 to 95 percent of the premium base, rounded to 100. Gear
            // costs level squared times 2 to 5, rounded to 100, plus 500, so a level-30 item
            // starts at 2300.
            int cost = item == Box ? Skip(orderRng)
                : prem ? JsRound(PremiumPrice[item] * (0.85 + orderRng.Next() * 0.1) / 100.0) * 100
                : JsRound(Defs[item].Level * Defs[item].Level * (2 + orderRng.Next() * 3) / 100.0) * 100 + 500;
            var order = new TradeOrder
            {
                Id = 700001 + i, ItemId = item, Qty = qty, Filled = F(orderRng.Next() * qty / 2.0),
                Buyer = Sellers[i * 5 % Sellers.Length], Online = orderRng.Next() < 0.5,
                Hours = (float)(0.5 + orderRng.Next() * 70), Price = cost, Note = OrderNotes[i % 10]
            };
            // Only non-premium gear may get requirements, on a draw of 0.65 or more, about 35
            // percent of rows. The requirement draws happen only in that case.
            if (item != Box && !prem && orderRng.Next() >= 0.65)
            {
                order.MinQuality = F(orderRng.Next() * 3);
                order.MinMods = F(orderRng.Next() * 2);
                order.MinUpgrade = new[] { 0, 3, 6 }[F(orderRng.Next() * 3)];
            }
            rows.Add(order);
        }
        // Rewrites selected rows to want specific bag items at set prices, with quantity 4 and one
        // already filled. Indices 7, 8, 17 and so on fall on gear slots, so none were box rows.
        foreach (var (at, bagSlot, want) in new[] { (7, 0, 52000), (8, 1, 18400), (17, 4, 9600), (18, 2, 31000), (27, 9, 7400), (28, 13, 12800), (37, 20, 21500), (47, 2, 41000) })
            Want(rows[at], bag[bagSlot].Id, want, 4, 1);
        rows[7].Note = "want fire res";
        Want(rows[9], Vestments, 48000, 2, 0);
        rows[9].Note = "want fire res";
        rows[9].Buyer = "Tarin";
        rows[9].MinUpgrade = 3;
        // Box rows are discarded here. Every remaining row then gets part, level, class and the
        // premium flag copied from its catalog entry.
        orders.AddRange(rows.Where(o => o.ItemId != Box));
        foreach (var order in orders) FillDef(order);

        // The player's own buy orders
        mine.AddRange(new[]
        {
            new TradeOrder { Id = 780001, ItemId = Vestments, Qty = 5, Filled = 2, Price = 52000, Hours = 61, Mailed = 2, Note = "want fire res", MinQuality = 2, MinMods = 1 },
            new TradeOrder { Id = 780002, ItemId = FrostLongsword, Qty = 3, Filled = 2, Price = 1100000, Status = "cancelled", Mailed = 2, Refunded = 1100000, MinQuality = 4, MinMods = 2, AugType = 12, MinUpgrade = 9 },
            new TradeOrder { Id = 780004, ItemId = Gear[52], Qty = 2, Filled = 2, Price = 14000, Status = "filled", Mailed = 2, MinQuality = 1, MinUpgrade = 3 },
            new TradeOrder { Id = 780005, ItemId = Premiums[2], Qty = 2, Price = 84000, Hours = 30 },
            new TradeOrder { Id = 780006, ItemId = Gear[18], Qty = 4, Filled = 1, Price = 6500, Status = "expired", Mailed = 1, Refunded = 19500 },
        });
        foreach (var order in mine)
        {
            order.Buyer = account.Name;
            // The cast makes qty times price multiply in 64 bits before the fee is computed.
            order.FeePaid = TradePostRules.OrderFee((long)order.Qty * order.Price);
            FillDef(order);
        }

        // Mira's fire-res vestments listing, the one mail 6 links to through Link = 501400.
        var vest = Make(new Rng(66), Vestments);
        vest.Upgrade = 6;
        vest.Els = new List<Mod> { new Mod { Id = 31, V = 3.2 } };
        Done(vest);
        all.Add(Listing(vest, 501400, "Mira", true, 30, 61000, false, "Fire res inside"));

        // Mailbox
        mail.AddRange(new[]
        {
            new TradeMail { Id = 6, From = "Mira", Title = "Listing for your buy order",
                Text = "Condemned Torments Vestments: “+6 with fire res, see my listing”", Unread = true, Link = 501400 },
            new TradeMail { Id = 1,
                ResolveFrom = () => TradePostText.Get("ui.tradepost.text.trade.post", "Trade Post"),
                ResolveTitle = () => TradePostText.Get("ui.tradepost.mail.title.buy.order.filled", "Buy order filled"),
                ResolveText = () => "2 × " + TradePostRules.ItemName(Vestments), Unread = true,
                Items = new List<InventoryItem> { Make(new Rng(5), Vestments).Item, Make(new Rng(6), Vestments).Item } },
            new TradeMail { Id = 4,
                ResolveFrom = () => TradePostText.Get("ui.tradepost.text.trade.post", "Trade Post"),
                ResolveTitle = () => TradePostText.Get("ui.tradepost.mail.title.item.bought", "Item bought"),
                ResolveText = () => TradePostText.Format("ui.tradepost.mail.bought", "{0} from {1}", TradePostRules.ItemName(Gear[60]), "Borin"), Unread = true,
                Items = new List<InventoryItem> { Make(new Rng(7), Gear[60]).Item } },
            new TradeMail { Id = 2,
                ResolveFrom = () => TradePostText.Get("ui.tradepost.text.trade.post", "Trade Post"),
                ResolveTitle = () => TradePostText.Get("ui.tradepost.mail.title.listing.sold", "Listing sold"),
                ResolveText = () => TradePostText.Format("ui.tradepost.mail.sold", "{0} sold to {1}", TradePostRules.ItemName(1310) + " +9", "Mira"),
                Gold = 45600, Unread = true },
            new TradeMail { Id = 3,
                ResolveFrom = () => TradePostText.Get("ui.tradepost.text.trade.post", "Trade Post"),
                ResolveTitle = () => TradePostText.Get("ui.tradepost.mail.title.buy.order.expired", "Buy order expired"),
                ResolveText = () => TradePostText.Get("ui.tradepost.mail.refund", "Unspent reserved gold returned"),
                Gold = 19500, Unread = true },
            new TradeMail { Id = 5,
                ResolveFrom = () => TradePostText.Get("ui.tradepost.text.trade.post", "Trade Post"),
                ResolveTitle = () => TradePostText.Get("ui.tradepost.mail.title.buy.order.cancelled", "Buy order cancelled"),
                ResolveText = () => TradePostText.Format("ui.tradepost.mail.refund.item", "{0}: unspent reserved gold returned", TradePostRules.ItemName(FrostLongsword)),
                Gold = 1100000 },
        });
    }

    /// <summary>
    /// Wraps a Mock as a listing and copies part, level and class from its catalog entry. The id
    /// must be in Defs, so boxes cannot be passed here.
    /// </summary>
    TradeListing Listing(Mock m, long id, string seller, bool online, float hours, int price, bool premium, string note)
    {
        var d = Defs[m.Id];
        return new TradeListing { Id = id, Item = m.Item, Seller = seller, Online = online, Hours = hours, Price = price,
            Premium = premium, Note = note, Part = d.Part, Level = d.Level, Class = d.Class };
    }

    /// <summary>
    /// Repoints an order at another item and clears its quality, mod, augment and upgrade
    /// requirements. Part and level are not updated here; the FillDef pass after it does that.
    /// </summary>
    void Want(TradeOrder o, int id, int price, int qty, int filled)
    {
        o.ItemId = id; o.Price = price; o.Qty = qty; o.Filled = filled;
        o.MinQuality = o.MinMods = o.AugType = o.MinUpgrade = 0;
    }
    static void FillDef(TradeOrder o)
    {
        var d = Defs[o.ItemId];
        o.Part = d.Part; o.Level = d.Level; o.Class = d.Class; o.PremiumItem = d.Premium;
    }
    public List<TradeListing> Listings => all;
    public List<TradeOrder> Orders => orders;
    public List<TradeOrder> MyOrderList => mine;
    public List<TradeMail> MailList => mail;

    /// <summary>
    /// Each call builds a fresh generator from the seed, so the same seed and id give the same
    /// stats but a new unique id every time.
    /// </summary>
    public InventoryItem MakeGear(int seed, int id) => Make(new Rng(seed), id).Item;
    public static int GearAt(int index) => Gear[index];
    /// Continue what the host is waiting on.
    public void ReleaseHeld()
    {
        var h = held; held = null;
        h?.Invoke();
    }

    /// <summary>
    /// Temper hit count, the sum of mod and element tiers. Items not made by this service count as
    /// 0.
    /// </summary>
    int Hits(InventoryItem i) => mocks.TryGetValue(i.itemUniqueID, out var m) ? m.Hits : 0;
    public int[] SalesFor(InventoryItem i) { return SalesOf(i); }
    public void SetVip(string tier) { account.Vip = tier; }
    public void ClearBag() { account.Bag.Clear(); account.Bound.Clear(); }
    public void FillBag(int count)
    {
        // Adds random gear until the bag reaches count. Existing items stay, and a bag already at
        // or above count is left unchanged.
        var r = new Rng(55);
        while (account.Bag.Count < count) account.Bag.Add(Make(r, Gear[(int)(r.Next() * Gear.Count)]).Item);
    }
    public void ClearOwnListings() { all.RemoveAll(l => l.Seller == account.Name); }
    public void FillOwnListings(int count)
    {
        var r = new Rng(8);
        // Only listings by the account name count toward the target. New ids are 509500 plus the
        // current list size.
        while (all.Count(l => l.Seller == account.Name) < count)
        {
            var l = Listing(Make(r, Gear[(int)(r.Next() * Gear.Count)]), 509500 + all.Count, account.Name, true, 30, 9000, false, "");
            l.FeePaid = 270;
            all.Add(l);
        }
    }
    public void ClearMyOrders() { mine.Clear(); }
    public void FillOpenOrders(int open)
    {
        // Adds open orders until count of open ones reaches the target. Item ids come from
        // Gear[mine.Count], so each new order picks the next catalog gear.
        while (mine.Count(o => o.Status == "open") < open)
        {
            var o = new TradeOrder { Id = 781000 + mine.Count, ItemId = Gear[mine.Count], Qty = 1, Price = 5000, Hours = 20, Buyer = account.Name };
            FillDef(o); mine.Add(o);
        }
    }

    public void Search(TradeQuery q, Action<TradeSearchResult> reply)
    {
        // The query runs in a closure so HoldSearch can defer it. Filters and FailSearch are read
        // when it runs, not when Search is called.
        Action run = () =>
        {
            if (FailSearch) { reply(new TradeSearchResult { Failed = true }); return; }
            var ids = q.ItemIds == null ? null : new HashSet<int>(q.ItemIds);
            var variants = q.SeedVariants == null || q.SeedVariants.Length == 0 ? null : new HashSet<int>(q.SeedVariants);
            // Only listings with hours left are kept. When q.ItemIds is null every item passes the
            // id test; otherwise an item passes if its id is listed or its minion seed variant is
            // in SeedVariants.
            var rows = all.Where(l => l.Hours > 0 && (ids == null || ids.Contains(l.Item.itemID)
                || (variants != null && l.Item.ReadMinionSeed() is { } ms && variants.Contains(TradePostRules.SeedVariant(ms.body, ms.red, ms.gold))))
                && Matches(l, q.Filters)).ToList();
            // Sort packs key and direction: Sort / 2 picks the key and an even value sorts
            // ascending, odd descending. Sort = 3, for example, sorts by level, highest first.
            var key = SortKey(q.Sort / 2);
            int dir = q.Sort % 2 == 0 ? 1 : -1;
            rows.Sort((a, b) => Compare(a.Premium, b.Premium, key(a), key(b), dir, a.Hours, b.Hours, a.Id, b.Id));
            reply(Page(rows, q.Page, (r, total, pages, page) => new TradeSearchResult { Rows = r, Total = total, Pages = pages, Page = page }));
        };
        if (HoldSearch) held = run; else run();
    }
    /// <summary>
    /// Premium rows always come first whatever the direction. Ties on the key fall back to fewer
    /// hours left, then lower id, which keeps the order stable.
    /// </summary>
    static int Compare(bool pa, bool pb, double ka, double kb, int dir, float ha, float hb, long ia, long ib)
    {
        int c = (pb ? 1 : 0) - (pa ? 1 : 0); if (c != 0) return c;
        c = ka.CompareTo(kb) * dir; if (c != 0) return c;
        c = ha.CompareTo(hb);
        return c != 0 ? c : ia.CompareTo(ib);
    }

    /// <summary>
    /// Fixed pages of 50. Pages is at least 1 even for zero rows, and the requested page is clamped
    /// into range. With 120 rows, page 5 becomes page 3 and returns rows 100 to 119.
    /// </summary>
    static T Page<T, TRow>(List<TRow> rows, int page, Func<List<TRow>, int, int, int, T> make)
    {
        int pages = Math.Max(1, (rows.Count + 50 - 1) / 50);
        page = Math.Max(1, Math.Min(page, pages));
        var slice = rows.Skip((page - 1) * 50).Take(50).ToList();
        return make(slice, rows.Count, pages, page);
    }

    /// <summary>
    /// Key numbers 0 to 8 select a column. Anything else sorts by hours left.
    /// </summary>
    Func<TradeListing, double> SortKey(int k)
    {
        switch (k)
        {
            case 0: return l => l.Price;
            case 1: return l => l.Level;
            case 2: return l => TradePostRules.RarityOf(l.Item);
            case 3: return l => l.Item.quality;
            case 4: return l => l.Part;
            case 5: return l => l.Item.itemUpgrade;
            case 6: return l => TradePostRules.Augments(l.Item);
            // Sums resolved element values. Keys up to 30 count as they are, higher keys are
            // multiplied by 100. Listings without a generated Mock sort as 0.
            case 7: return l => mocks.TryGetValue(l.Item.itemUniqueID, out var m) ? ShownOf(m).Els.Sum(x => x.Key <= 30 ? x.Value : 100f * x.Value) : 0f;
            case 8: return l => Hits(l.Item);
            default: return l => l.Hours;
        }
    }

    /// <summary>
    /// Reads one filter value by label. The index comes from TradePostRules.FilterIndex, so labels
    /// must match its names exactly.
    /// </summary>
    int Fi(int[] f, string key) { return f[TradePostRules.FilterIndex(key)]; }

    /// <summary>
    /// Applies the filter array to one listing. Price bounds of 0 mean no bound. Seller 1 means
    /// anyone, 0 hides own listings, other values show only own. Seller status 0 means any, 2
    /// online only, other values offline only.
    /// </summary>
    bool Matches(TradeListing l, int[] f)
    {
        int part = Fi(f, "Item part");
        int maxp = Fi(f, "Max price"), minp = Fi(f, "Min price");
        int seller = Fi(f, "Seller");
        if (!((maxp == 0 || l.Price <= maxp) && (minp == 0 || l.Price >= minp)
            && (seller == 1 || (seller == 0 ? l.Seller != account.Name : l.Seller == account.Name))
            && (Fi(f, "Seller status") == 0 || l.Online == (Fi(f, "Seller status") == 2)))) return false;

        // A premium filter ends the test here: 1 accepts any premium item, 2 and up require the id
        // at PremiumFilterIds[prem - 2], and the gear filters below are skipped.
        int prem = Fi(f, "Premium item");
        if (prem > 0)
            return TradePostRules.IsPremium(l.Item.itemID) && (prem == 1 || TradePostRules.PremiumFilterIds[prem - 2] == l.Item.itemID);

        if (!GearOk(l.Level, l.Class, l.Part, f)) return false;
        var i = l.Item;
        // Items with no generated Mock get an empty one, so they have no mods, elements or hits
        // and fail any filter that needs them.
        mocks.TryGetValue(i.itemUniqueID, out var m); m = m ?? new Mock();
        var r = ShownOf(m);
        var all = m.Mods.Concat(m.Els).ToList();

        int augs = Fi(f, "Augments"), spec = Fi(f, "Specific augment");
        int temperMod = Fi(f, "Tempered modifier"), baseStat = Fi(f, "Base stat");
        int dmg = Fi(f, "Elemental damage"), res = Fi(f, "Resistance");
        int element = Fi(f, "Weapon element");
        int enchant = Fi(f, "Enchant"), corrupt = Fi(f, "Corruption");
        int tier = Fi(f, "Temper tier");
        // Rarity and Quality filters store the wanted tier plus one, so 0 means any. Usable by me
        // checks level, class (0 means any class) and rebirth against the account.
        return (Fi(f, "Rarity") == 0 || TradePostRules.RarityOf(i) == Fi(f, "Rarity") - 1)
            && (Fi(f, "Quality") == 0 || TradePostRules.QualityTier(i.quality) == Fi(f, "Quality") - 1)
            && i.itemUpgrade >= Fi(f, "Min upgrade")
            && (Fi(f, "Usable by me") == 0 || (l.Level <= account.Level
                && (l.Class == 0 || l.Class == account.Class) && TradePostRules.RebirthFor(i.quality) <= account.Rebirth))
            && TradePostRules.Augments(i) >= augs
            && (augs == 0 || spec == 0 || r.Mods.Any(x => x.Key == TradePostRules.AugIds[spec - 1] && x.Value >= Fi(f, "Min augment value")))
            && (temperMod == 0 || all.Any(x => x.Id == TradePostRules.TemperIds[temperMod - 1] && x.Tier > 0))
            && (baseStat == 0 || (r.Base[baseStat - 1] != 0f && r.Base[baseStat - 1] >= Fi(f, "Min base value")))
            && (dmg == 0 || r.Els.Any(x => x.Key <= 30 && (dmg < 2 || x.Key == 23 + dmg)
                && x.Value >= Fi(f, "Min elemental damage")))
            && (res == 0 || r.Els.Any(x => x.Key >= 31 && (res < 2 || x.Key == 29 + res)
                && x.Value >= Fi(f, "Min resistance %")))
            && (element == 0 || (l.Part == 0 && m.Element == element - 1))
            && (enchant == 0 || (int)Math.Ceiling(Math.Abs(i.enchants) / 5.0) == enchant)
            && (corrupt == 0 || (corrupt == 1 ? i.enchants < 0 : i.enchants >= 0))
            && m.Hits >= Fi(f, "Temper hits")
            && (tier == 0 || all.Any(x => x.Tier >= tier));
    }
    // Body part, then class, using our part codes
    static bool GearOk(int level, int cls, int part, int[] f)
    {
        // Part filter value 0 means any part, 1 to 12 mean part v - 1, 24 means part 12, and any
        // other value gives -2, which no part equals.
        int v = f[TradePostRules.FilterIndex("Item part")];
        int c = f[TradePostRules.FilterIndex("Class")];
        // The class filter only applies when the part filter is 0 to 8 or 16 or 17. Other part
        // selections ignore class.
        bool equip = v <= 8 || v == 16 || v == 17;
        int want = v == 0 ? -1 : v <= 12 ? v - 1 : v == 24 ? 12 : -2;
        return level >= TradePostRules.MinLevel(f) && level <= TradePostRules.MaxLevel(f)
            && (c == 0 || !equip || cls == c) && (want == -1 || part == want);
    }

    public void SearchOrders(TradeOrderQuery q, Action<TradeOrderResult> reply)
    {
        // Only open, not yet full orders from other buyers are searched. MatchBag further needs a
        // bag item that Meets the order.
        Action run = () =>
        {
            var ids = q.ItemIds == null ? null : new HashSet<int>(q.ItemIds);
            int premium = q.Filters[TradePostRules.FilterIndex("Premium item")];
            var rows = orders.Where(o => o.Status == "open" && o.Filled < o.Qty && o.Buyer != account.Name
                && (ids == null || ids.Contains(o.ItemId))
                && (premium > 0 ? o.PremiumItem && (premium == 1 || TradePostRules.PremiumFilterIds[premium - 2] == o.ItemId)
                    : GearOk(o.Level, o.Class, o.Part, q.Filters))
                && (!q.MatchBag || account.Bag.Any(b => Meets(b, o)))).ToList();
            // Sort table: 0 price high first, 1 price low first, 2 level high, 3 level low, 4
            // fewest hours first, 5 most remaining quantity first. Orders get no premium boost.
            var keys = new Func<TradeOrder, double>[] { o => o.Price, o => o.Price, o => o.Level, o => o.Level, o => o.Hours, o => o.Qty - o.Filled };
            int[] dirs = { -1, 1, -1, 1, 1, -1 };
            rows.Sort((x, y) => Compare(false, false, keys[q.Sort](x), keys[q.Sort](y), dirs[q.Sort], x.Hours, y.Hours, x.Id, y.Id));
            reply(Page(rows, q.Page, (r, total, pages, page) => new TradeOrderResult { Rows = r, Total = total, Pages = pages, Page = page }));
        };
        // Parks only this search. Call ReleaseOrderSearch to deliver it.
        if (HoldOrderSearch) heldOrderSearch = run; else run();
    }
    /// <summary>
    /// Bound items never qualify. A premium order only needs the same item id. Gear also needs
    /// quality tier, augment count, every required augment type in itemMods, and upgrade level.
    /// </summary>
    bool Meets(InventoryItem b, TradeOrder o)
    {
        return !account.Bound.Contains(b.itemUniqueID)
            && b.itemID == o.ItemId && (o.PremiumItem
            || (TradePostRules.QualityTier(b.quality) >= o.MinQuality && TradePostRules.Augments(b) >= o.MinMods
                && o.RequiredAugTypes.All(t => b.itemMods != null && b.itemMods.Contains(TradePostRules.AugIds[t - 1]))
                && b.itemUpgrade >= o.MinUpgrade));
    }

    public void Mine(Action<List<TradeListing>, List<TradeOrder>> reply)
    {
        // Both lists are copied, so the caller may reorder them, but the listing and order objects
        // are the live ones.
        reply(all.Where(l => l.Seller == account.Name).ToList(), mine.ToList());
    }
    public void InboxCount(Action<int> reply) => reply(mail.Count(m => m.Unread));
    public void Mail(Action<List<TradeMail>> reply) => reply(mail.ToList());
    public void Find(long listingId, Action<TradeListing> reply) => reply(all.FirstOrDefault(l => l.Id == listingId));
    public void Sales(InventoryItem i, Action<int[]> reply) => reply(SalesOf(i));

    /// <summary>
    /// Unknown ids give an empty history. Gear history is seeded per id, upgrade and quality tier,
    /// so the same item always gets the same prices; premiums and potions use one history per id.
    /// </summary>
    int[] SalesOf(InventoryItem i)
    {
        if (!Defs.TryGetValue(i.itemID, out var d)) return new int[0];
        int tier = TradePostRules.QualityTier(i.quality);
        bool flat = d.Premium || d.Potion;
        int variant = flat ? 0 : i.itemUpgrade * 7 + tier;
        // Fixed history for the +15 top-quality longsword, with one far higher sale in it.
        if (d.Id == FrostLongsword && i.itemUpgrade == 15 && tier == 6)
            return new[] { 980000, 1040000, 1210000, 1100000, 1320000, 1180000, 1250000, 1090000, 1400000, 1160000,
                1060000, 1230000, 990000, 1120000, 1290000, 1150000, 1010000, 2900000, 1190000, 1130000 };
        var r = new Rng(d.Id * 31 + 7 + variant * 101);
        // Gear baseline is level squared times 4, raised 25 percent per upgrade and 30 percent per
        // quality tier. A level-30 item at upgrade 0, tier 0 gives 3600.
        double baseline = d.Potion ? PotionPrice[d.Id] : d.Premium ? PremiumPrice[d.Id]
            : d.Level * d.Level * 4 * (1 + i.itemUpgrade * 0.25) * (1 + tier * 0.3);
        // Gear history length comes from the table at (id + variant) % 5. Item 1104 at upgrade 0,
        // tier 0 picks index 4 and gets 20 sales.
        int count = flat ? 20 : new[] { 3, 7, 20, 20, 20 }[(d.Id + variant) % 5];
        // Each sale is baseline times 0.7 to 1.3, rounded to 100 when the baseline is over 1000,
        // else to 1, and never below 1.
        int unit = baseline > 1000 ? 100 : 1;
        return Enumerable.Range(0, count).Select(_ => Math.Max(1, JsRound(baseline * (0.7 + r.Next() * 0.6) / unit) * unit)).ToArray();
    }

    public bool HoldQuote;
    /// <summary>
    /// The index is the arrival order of held quotes. Releasing the same index twice does nothing
    /// the second time.
    /// </summary>
    public void ReleaseQuote(int index) { var a = heldQuotes[index]; heldQuotes[index] = null; a?.Invoke(); }
    public void Quote(InventoryItem i, Action<TradeQuote> reply)
    {
        Calls.Add("Quote " + i.itemUniqueID);
        // When held, the quote is computed at release time, so premium listings added meanwhile
        // change the rate.
        if (HoldQuote) heldQuotes.Add(() => reply(QuoteOf(i))); else reply(QuoteOf(i));
    }
    TradeQuote QuoteOf(InventoryItem i)
    {
        // Items not in the catalog are quoted as part 12. The rate depends on how many live
        // premium listings share the part.
        int part = Defs.TryGetValue(i.itemID, out var d) ? d.Part : 12;
        int count = PremiumIn(part);
        return new TradeQuote { ItemUid = i.itemUniqueID, Part = part, Count = count, Bp = TradePostRules.PremiumBp(count) };
    }
    /// <summary>
    /// Moves all the gold and as many items as the bag has room for. Mail with no items left is
    /// deleted. The reply flags are "items left behind" and "mail removed".
    /// </summary>
    public void Take(long mailId, Action<Func<string>, bool, bool> reply)
    {
        Calls.Add("Take " + mailId);
        var m = mail.FirstOrDefault(x => x.Id == mailId);
        if (m == null) { reply(() => "", false, false); return; }
        m.Unread = false;
        int gold = m.Gold;
        account.Gold += gold;
        m.Gold = 0;
        // Room is BagCap minus the bag size, never below zero, so a full bag takes nothing and the
        // items stay in the mail.
        var fits = m.Items.Take(Math.Max(0, TradePostRules.BagCap - account.Bag.Count)).ToList();
        m.Items.RemoveRange(0, fits.Count);
        account.Bag.AddRange(fits);
        int left = m.Items.Count;
        if (left == 0) mail.Remove(m);
        int taken = fits.Count;
        // Totals are captured now but the message is built only when the caller runs it, so text
        // lookup happens then.
        reply(() =>
        {
            var parts = new List<string>();
            if (gold > 0) parts.Add(TradePostText.Format("ui.tradepost.take.gold", "Took {0} gold.", TradePostRules.N(gold)));
            if (taken + left > 0) parts.Add(TradePostText.Format("ui.tradepost.take.items", "Took {0} of {1} items.", taken, taken + left));
            if (left > 0) parts.Add(TradePostText.Format("ui.tradepost.take.full", "Your bag is full. Items left in this mail: {0}.", left));
            return string.Join(" ", parts);
        }, left > 0, left == 0);
    }

    /// <summary>
    /// Runs the stored commit only the first time and caches its result, which makes retries and
    /// Check calls idempotent.
    /// </summary>
    TradeResult Commit(string id) { if (!results.TryGetValue(id, out var r)) results[id] = r = commits[id](); return r; }
    static Func<string> Raw(string text) => () => text;

    /// <summary>
    /// A request id seen before replays its result or runs its pending commit, whatever Next says.
    /// A new id registers the commit first, so a later Check can still complete a Silent request.
    /// </summary>
    void Run(string id, Func<string> reject, Func<TradeResult> commit, Action<TradeResult> reply)
    {
        if (commits.ContainsKey(id)) { reply(Commit(id)); return; }
        commits[id] = commit;
        var mode = Next; Next = Mode.Reply;
        switch (mode)
        {
            case Mode.Hold: held = () => reply(Commit(id)); break;
            case Mode.Silent: reply(new TradeResult { Silent = true }); break;
            case Mode.Reject:
                // The reject is stored as the id's final result, so retries and Check keep
                // reporting it and the commit never runs.
                var r = new TradeResult { ResolveMessage = RejectText != null ? Raw(RejectText) : reject };
                RejectText = null;
                results[id] = r;
                reply(r);
                break;
            default: reply(Commit(id)); break;
        }
    }

    public void Check(string id, Action<TradeResult> reply)
    {
        Calls.Add("Check " + id);
        // A known id completes now if it was still pending. An unknown id gets an unknown-request
        // message, not an error.
        reply(CheckSilent ? new TradeResult { Silent = true }
            : commits.ContainsKey(id) ? Commit(id) : new TradeResult { ResolveMessage = () => TradePostText.Get("ui.tradepost.request.unknown", "Unknown request.") });
    }
    public void SendListingLink(long orderId, long listingId, Action<TradeResult> reply)
    {
        Calls.Add("SendListingLink " + orderId + " " + listingId);
        var o = orders.FirstOrDefault(x => x.Id == orderId);
        // Only the player's own listing can be linked. The reply reports success but no mail is
        // added to any list here.
        var l = all.FirstOrDefault(x => x.Id == listingId && x.Seller == account.Name);
        reply(o != null && l != null
            ? new TradeResult { Ok = true, ResolveMessage = () => TradePostText.Format("ui.tradepost.mail.sent", "Mail sent to {0} with a link to your {1} listing", o.Buyer, TradePostRules.ItemName(l.Item)) }
            : new TradeResult { ResolveMessage = () => TradePostText.Get("ui.tradepost.mail.not.sent", "Mail not sent: the order or your listing is no longer open.") });
    }

    /// <summary>
    /// New mail goes to the front with the next id and is marked unread. Null items become an empty
    /// list so Take can read it.
    /// </summary>
    void Send(Func<string> title, Func<string> text, List<InventoryItem> items, int gold)
    {
        mail.Insert(0, new TradeMail { Id = ++mailSeq,
            ResolveFrom = () => TradePostText.Get("ui.tradepost.text.trade.post", "Trade Post"),
            ResolveTitle = title, ResolveText = text,
            Items = items ?? new List<InventoryItem>(), Gold = gold, Unread = true });
    }

    public void Buy(string id, long listingId, Action<TradeResult> reply)
    {
        Calls.Add("Buy " + id + " " + listingId);
        // The reject text is used only in Reject mode. The commit separately reports a vanished
        // listing with the same text.
        Run(id, () => TradePostText.Get("ui.tradepost.buy.gone", "Not bought: the listing is gone. No gold was taken."), () =>
        {
            var l = all.FirstOrDefault(x => x.Id == listingId);
            if (l == null) return new TradeResult { ResolveMessage = () => TradePostText.Get("ui.tradepost.buy.gone", "Not bought: the listing is gone. No gold was taken.") };
            // The listing leaves the market and its item arrives by mail. Gold is not changed
            // here.
            all.Remove(l);
            Send(() => TradePostText.Get("ui.tradepost.mail.title.item.bought", "Item bought"), () => TradePostText.Format("ui.tradepost.mail.bought", "{0} from {1}", TradePostRules.ItemName(l.Item), l.Seller), new List<InventoryItem> { l.Item }, 0);
            return new TradeResult { Ok = true };
        }, reply);
    }

    /// <summary>
    /// rateBpShown is the premium rate the player was quoted. The commit rechecks it against the
    /// live rate before taking the item.
    /// </summary>
    public void List(string id, int itemUid, int price, string note, bool premium, int rateBpShown, Action<TradeResult> reply)
    {
        Calls.Add("List " + id + " " + itemUid + " " + price + " " + premium + " " + rateBpShown);
        Run(id, () => TradePostText.Get("ui.tradepost.list.cap", "Not listed: you reached your listing allowance. The item stays in your bag."), () =>
        {
            var item = account.Bag.FirstOrDefault(b => b.itemUniqueID == itemUid);
            if (item == null) return new TradeResult { ResolveMessage = () => TradePostText.Get("ui.tradepost.list.gone", "Not listed: the item is no longer in your bag.") };
            // Unknown items count as part 12. In that case d stays default, with Id 0, which the
            // check further down uses to skip the catalog fields.
            int part2 = Defs.TryGetValue(item.itemID, out var d) ? d.Part : 12;
            int count = PremiumIn(part2);
            int bp = TradePostRules.PremiumBp(count);
            // What the player agreed to, not what we compute now; small drift is fine, a jump is not
            if (premium && Math.Abs(bp - rateBpShown) > 100)
                return new TradeResult { ResolveMessage = () => TradePostText.Format("ui.tradepost.fee.changed", "Not listed: the premium fee is now {0} ({1} premium listings in {2}), more than 1 point above the {3} shown. No gold was taken. Check the new fee.", TradePostRules.BpText(bp), count, TradePostRules.PartLabel(TradePostRules.Parts[part2]), TradePostRules.BpText(rateBpShown)) };
            account.Bag.Remove(item);
            // Ids are 509100 plus the stored result count. During a commit the current id's result
            // is not stored yet, so it counts only earlier requests.
            var nid = 509100 + results.Count;
            // A premium listing is charged at the rate shown, not the live one. A non-premium fee
            // passes 1000.
            var l = new TradeListing { Id = nid, Item = item, Seller = account.Name, Online = true, Hours = account.Tier.Hours, Price = price, Premium = premium, Note = note, FeePaid = TradePostRules.Fee(price, premium, premium ? rateBpShown : 1000) };
            if (d.Id != 0) { l.Part = d.Part; l.Level = d.Level; l.Class = d.Class; }
            all.Add(l);
            return new TradeResult { Ok = true, NewId = nid, ResolveMessage = () => premium ? TradePostText.Format("ui.tradepost.fee.charged", "Premium fee {0} charged, as shown.", TradePostRules.BpText(rateBpShown)) : "" };
        }, reply);
    }

    public void Remove(string id, long listingId, Action<TradeResult> reply)
    {
        Calls.Add("Remove " + id + " " + listingId);
        Run(id, () => TradePostText.Get("ui.tradepost.remove.gone", "Not removed: the listing was not found. It may have sold or expired. Check your mailbox."), () =>
        {
            var l = all.FirstOrDefault(x => x.Id == listingId && x.Seller == account.Name);
            if (l == null) return new TradeResult { ResolveMessage = () => TradePostText.Get("ui.tradepost.remove.gone", "Not removed: the listing was not found. It may have sold or expired. Check your mailbox.") };
            all.Remove(l);
            Send(() => TradePostText.Get("ui.tradepost.mail.title.listing.removed", "Listing removed"), () => TradePostText.Format("ui.tradepost.mail.returned", "{0} returned", TradePostRules.ItemName(l.Item)), new List<InventoryItem> { l.Item }, 0);
            return new TradeResult { Ok = true };
        }, reply);
    }

    public void PostOrder(string id, TradeOrder draft, Action<TradeResult> reply)
    {
        Calls.Add("PostOrder " + id + " " + draft.ItemId + " x" + draft.Qty + " @" + draft.Price);
        // The cap reject message fills both numbers with the tier's order allowance.
        Run(id, () => TradePostText.Format("ui.tradepost.post.cap", "Not posted: you have {0} of {1} open orders. No gold was reserved.", account.Tier.Orders, account.Tier.Orders), () =>
        {
            // Copies the draft's terms and requirements. The fee is reserved on qty times price in
            // 64 bits. Ids are 780100 plus the stored result count.
            var o = new TradeOrder { Id = 780100 + results.Count, ItemId = draft.ItemId, Qty = draft.Qty, Price = draft.Price,
                MinQuality = draft.MinQuality, MinMods = draft.MinMods, AugType = draft.AugType,
                AugTypes = draft.RequiredAugTypes.ToArray(), MinUpgrade = draft.MinUpgrade,
                Note = draft.Note, Buyer = account.Name, Hours = account.Tier.Hours,
                FeePaid = TradePostRules.OrderFee((long)draft.Qty * draft.Price) };
            // Drafts for items outside the catalog keep default part, level and class.
            if (Defs.ContainsKey(o.ItemId)) FillDef(o);
            mine.Insert(0, o);
            return new TradeResult { Ok = true, NewId = o.Id };
        }, reply);
    }

    public void Fill(string id, long orderId, int itemUid, Action<TradeResult> reply)
    {
        Calls.Add("Fill " + id + " " + orderId + " " + itemUid);
        Run(id, () => TradePostText.Get("ui.tradepost.order.filled", "Not sold: the order is already filled. Your item stays in your bag."), () =>
        {
            var o = orders.FirstOrDefault(x => x.Id == orderId);
            // Missing and full orders give the same message. Each success fills one unit.
            if (o == null || o.Filled >= o.Qty) return new TradeResult { ResolveMessage = () => TradePostText.Get("ui.tradepost.order.filled", "Not sold: the order is already filled. Your item stays in your bag.") };
            o.Filled++;
            // The seller is paid the price less the tier's tax, by mail, not straight into account
            // gold.
            int net = o.Price - TradePostRules.Tax(o.Price, account.Tier);
            Send(() => TradePostText.Get("ui.tradepost.mail.title.buy.order.sale", "Buy order sale"), () => TradePostText.Format("ui.tradepost.mail.sold", "{0} sold to {1}", TradePostRules.ItemName(o.ItemId), o.Buyer), null, net);
            return new TradeResult { Ok = true };
        }, reply);
    }

    public void Cancel(string id, long orderId, Action<TradeResult> reply)
    {
        Calls.Add("Cancel " + id + " " + orderId);
        Run(id, () => TradePostText.Get("ui.tradepost.order.ended", "Not cancelled: the order already ended."), () =>
        {
            var o = mine.FirstOrDefault(x => x.Id == orderId);
            // Only the player's own open orders can be cancelled. Any other status gets the
            // already-ended message.
            if (o == null || o.Status != "open") return new TradeResult { ResolveMessage = () => TradePostText.Get("ui.tradepost.order.ended", "Not cancelled: the order already ended.") };
            // Refund is the unfilled quantity times the price. Qty 5 with 2 filled at 52000
            // returns 156000.
            o.Refunded = (o.Qty - o.Filled) * o.Price;
            Send(() => TradePostText.Get("ui.tradepost.mail.title.buy.order.cancelled", "Buy order cancelled"), () => TradePostText.Format("ui.tradepost.mail.refund.item", "{0}: unspent reserved gold returned", TradePostRules.ItemName(o.ItemId)), null, o.Refunded);
            o.Status = "cancelled"; o.Hours = 0;
            return new TradeResult { Ok = true };
        }, reply);
    }

    /// <summary>
    /// Small deterministic generator. Next returns a double in [0, 1) from 32-bit state that
    /// advances by a constant each call, so a seed fixes the whole sequence.
    /// </summary>
    sealed class Rng
    {
        uint s;
        public Rng(int seed) { s = (uint)seed; }
        public double Next()
        {
            s += 1831565813u;
            uint t = s;
            t = (t ^ t >> 15) * (1u | t);
            t = t + (t ^ t >> 7) * (61u | t) ^ t;
            return (t ^ t >> 14) / 4294967296.0;
        }
    }
    sealed class Mod { public int Id; public int Tier; public double V; }
    sealed class Mock
    {
        public int Id, Uid, Upgrade, Enchant, Element, Charges;
        public int Quality = 10;
        public List<Mod> Mods = new List<Mod>();
        public List<Mod> Els = new List<Mod>();
        public List<KeyValuePair<int, double>> Base = new List<KeyValuePair<int, double>>();
        /// <summary>
        /// Temper hits, the sum of tiers over mods and elements.
        /// </summary>
        public int Hits => Mods.Concat(Els).Sum(m => m.Tier);
        public bool Bound;
        public InventoryItem Item;
    }
    /// <summary>
    /// Values as the client displays them, keyed by mod id, plus nine base-stat slots.
    /// </summary>
    sealed class Shown
    {
        public Dictionary<int, float> Mods = new Dictionary<int, float>();
        public Dictionary<int, float> Els = new Dictionary<int, float>();
        public float[] Base = new float[9];
    }

    /// <summary>
    /// Marker id for box rows. It is never in Defs, so code must test for it before any catalog
    /// lookup.
    /// </summary>
    const int Box = -1;
    const int Vestments = 1723;
    const int FrostLongsword = 1110;
    static readonly Dictionary<int, int> PotionPrice = new Dictionary<int, int>
    { { 2702, 900 }, { 2703, 1800 }, { 2802, 800 }, { 2803, 1700 } };
    static readonly Dictionary<int, int> PremiumPrice = new Dictionary<int, int>
    { { 4010, 9500 }, { 4011, 38000 }, { 4012, 92000 }, { 4013, 240000 }, { 29100, 60000 }, { 29101, 145000 }, { 29102, 410000 } };
    /// <summary>
    /// Counts live premium listings in a part, own ones included, plus the PremiumMoved offset.
    /// </summary>
    int PremiumIn(int part) => all.Count(l => l.Premium && l.Part == part && l.Hours > 0) + PremiumMoved;
    static readonly int[] BoxPrice = { 24000, 140, 300, 70, 600 };
    static readonly string[] Sellers = { "Borin", "Mira", "Willowbranch", "Cato", "Aerin", "Kaelthas_the_Unbroken", "Seren", "Tarin", "Oren", "Elya", "Dravenmoor", "Lyss", "Ghorak", "Nim", "Valtorian" };
    static readonly string[] Notes = { "Fresh from battle", "Best price", "Whisper me", "Quick sale", "", "", "No lowballs", "Bulk discount", "" };
    static readonly string[] OrderNotes = { "want fire res", "any roll is fine", "bulk buyer", "", "", "for crafting", "mail me a listing", "", "paying fast", "" };
    static readonly int[] SellerHours = { 24, 24, 48, 72, 168 };
    static readonly HashSet<int> PctMods = new HashSet<int> { 10, 11, 12, 16, 17, 18, 19, 20, 21, 22, 23, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 44, 45 };
    static readonly Dictionary<int, int[][]> PartBase = new Dictionary<int, int[][]>
    {
        { 0, new[] { new[] { 0, 9 } } }, { 1, new[] { new[] { 5, 3 } } }, { 2, new[] { new[] { 3, 9 }, new[] { 5, 1 } } },
        { 4, new[] { new[] { 5, 5 }, new[] { 6, 4 } } }, { 5, new[] { new[] { 1, 0 } } }, { 3, new[] { new[] { 4, 6 } } },
        { 6, new[] { new[] { 6, 4 } } }, { 7, new[] { new[] { 7, 0 } } }, { 8, new[] { new[] { 0, 2 }, new[] { 1, 0 } } },
        { 9, new[] { new[] { 5, 2 } } },
    };

    static int F(double x) => (int)Math.Floor(x);
    /// <summary>
    /// Rounds halves up: 2.5 gives 3 and -2.5 gives -2, unlike Math.Round's default banker's
    /// rounding.
    /// </summary>
    static int JsRound(double x) => (int)Math.Floor(x + 0.5);
    /// <summary>
    /// Uses one draw and returns 0, keeping the sequence aligned for rows that need no value.
    /// </summary>
    static int Skip(Rng r) { r.Next(); return 0; }

    /// <summary>
    /// Bare item with the next unique id. It gets no InventoryItem until Done runs on it.
    /// </summary>
    Mock Empty(int id) => new Mock { Id = id, Uid = ++uidSeq };

    Mock Make(Rng r, int id, bool bound = false)
    {
        // Boxes come back bare and premiums get no random stats, so neither consumes a draw;
        // potions draw their 1 to 5 charges.
        if (id == Box) return Empty(Box);
        var d = Defs[id];
        if (d.Premium) return Done(Empty(id));
        if (d.Potion)
        {
            var pm = Empty(id);
            pm.Charges = 1 + F(r.Next() * 5);
            return Done(pm);
        }
        var m = Empty(id);
        int lvl = d.Level;
        bool weapon = d.Part == 0;
        // Upgrade is 0 about 35 percent of the time, else 0 to 15. Quality is the floor of 81
        // times the product of two draws, so it leans toward low values within 0 to 80.
        m.Upgrade = r.Next() < 0.35 ? 0 : F(r.Next() * 16);
        m.Quality = F(r.Next() * r.Next() * 81);
        // Zero mods 30 percent of the time, else one to three. A repeated mod id is drawn again,
        // which uses more draws.
        int want = r.Next() < 0.3 ? 0 : 1 + F(r.Next() * 3);
        while (m.Mods.Count < want)
        {
            int mid = r.Next() < 0.2 ? 38 + F(r.Next() * 8) : 1 + F(r.Next() * 24);
            // Ids in PctMods get one-decimal values from 1 to 7. Others get level / 6 rounded plus
            // 0 to 8, so a level-90 item gives 15 to 23.
            if (m.Mods.All(x => x.Id != mid))
                m.Mods.Add(new Mod { Id = mid, V = PctMods.Contains(mid) ? Math.Round(1 + r.Next() * 6, 1) : JsRound(lvl / 6.0) + F(r.Next() * 9) });
        }
        if (r.Next() < 0.3)
        {
            int ecount = 1 + F(r.Next() * 3);
            while (m.Els.Count < ecount)
            {
                // Weapons draw element ids 25 to 30 with values level × 4 plus up to 39. Armor
                // draws 37 one time in ten, else 31 to 36, with values 1.5 to 4.5.
                int eid = weapon ? 25 + F(r.Next() * 6) : r.Next() < 0.1 ? 37 : 31 + F(r.Next() * 6);
                if (m.Els.All(x => x.Id != eid))
                    m.Els.Add(new Mod { Id = eid, V = weapon ? lvl * 4 + F(r.Next() * 40) : Math.Round(1.5 + r.Next() * 3.0, 1) });
            }
        }
        if (weapon) m.Element = r.Next() < 0.5 ? 0 : 1 + F(r.Next() * 6);
        double t = r.Next();
        // One draw sets enchant: below 0.12 gives 15, 0.12 to 0.16 gives -20, else 0.
        m.Enchant = t < 0.12 ? 15 : (t < 0.16 ? -20 : 0);
        // Bound items spend 5 temper points, others 0 to 4. Points go to random entries with tiers
        // capped at 3, and the loop stops after 30 tries even if points remain.
        int temper = bound ? 5 : F(r.Next() * r.Next() * 5);
        var pool = m.Mods.Concat(m.Els).ToList();
        if (pool.Count == 0) temper = 0;
        for (int g = 0; temper > 0 && g < 30; g++)
        {
            var x = pool[F(r.Next() * pool.Count)];
            if (x.Tier < 3) { x.Tier++; temper--; }
        }
        // Bound items still short of 5 hits get fixed tempered mods 1 and 5 when not present and
        // fewer than three mods exist.
        if (bound && m.Hits < 5)
        {
            if (m.Mods.All(x => x.Id != 1) && m.Mods.Count < 3)
                m.Mods.Add(new Mod { Id = 1, V = 20, Tier = 3 });
            if (m.Mods.All(x => x.Id != 5) && m.Mods.Count < 3)
                m.Mods.Add(new Mod { Id = 5, V = 18, Tier = 2 });
        }
        m.Bound = bound;
        double q = 1 + TradePostRules.QualityTier(m.Quality) * 0.12;
        double up = 1 + m.Upgrade * 0.07;
        // Each row of PartBase gives a stat slot and multiplier. Slots 1 and 7 get level / 30 +
        // 0.5 plus a draw; others get level × multiplier, scaled by quality tier and upgrade. A
        // level-90 weapon at tier 0, upgrade 0 gets 810 in slot 0.
        if (PartBase.TryGetValue(d.Part, out var bp))
            foreach (var row in bp)
                m.Base.Add(new KeyValuePair<int, double>(row[0], row[0] == 1 || row[0] == 7
                    ? lvl / 30.0 + 0.5 + r.Next() : JsRound(lvl * row[1] * q * up)));
        return Done(m);
    }

    Mock Done(Mock m)
    {
        // Keeps at most three mods, then caps total tiers at 5 in mod-then-element order. Tiers 3,
        // 3, 2 become 3, 2, 0.
        if (m.Mods.Count > 3) m.Mods = m.Mods.Take(3).ToList();
        int r = 5;
        foreach (var x in m.Mods.Concat(m.Els)) { x.Tier = Math.Min(x.Tier, r); r -= x.Tier; }
        // Charges: the item's own charge count if set, else 1 for premiums and 100 for the rest.
        // Done can run again on an edited Mock; it rebuilds the item and replaces the entry under
        // the same uid.
        m.Item = new InventoryItem(m.Id, m.Uid, m.Mods.Select(x => x.Id).ToList(), m.Upgrade, m.Charges > 0 ? m.Charges : (Defs[m.Id].Premium ? 1 : 100),
            m.Enchant, m.Quality, m.Element, Token(m));
        mocks[m.Uid] = m;
        return m;
    }

    int PriceOf(Mock i, Rng r)
    {
        if (i.Id == Box) { r.Next(); return 0; }
        var d = Defs[i.Id];
        if (d.Potion) return JsRound(PotionPrice[i.Id] * (0.8 + r.Next() * 0.5) / 10.0) * 10;
        if (d.Premium) return PremiumPrice[i.Id] + JsRound(r.Next() * 20) * 500;
        return JsRound(d.Level * d.Level * (2 + r.Next() * 4) * (1 + i.Upgrade * 0.25) * (1 + i.Mods.Count * 0.45) * (1 + TradePostRules.QualityTier(i.Quality) * 0.3) / 100) * 100 + 100;
    }

    // The elemental token the client parses: v, season, type, tiers[6], elem.
    string Token(Mock m)
    {
        // Items with no tiers, no elements and no binding get an empty token.
        if (m.Hits == 0 && m.Els.Count == 0 && !m.Bound) return string.Empty;
        // The first three mods and first three elements fill fixed slots. Missing entries stay 0.
        var tiers = new int[6]; // mods 0..2, elements 3..5
        for (int i = 0; i < m.Mods.Count && i < 3; i++) tiers[i] = m.Mods[i].Tier;
        for (int i = 0; i < m.Els.Count && i < 3; i++) tiers[3 + i] = m.Els[i].Tier;
        var token = new SeasonalItemToken
        {
            v = 1, season = Season, type = "temper", tiers = tiers, bound = m.Bound ? 1 : 0,
            elem = m.Els.Count == 0 ? null : new ItemElementalBlock { ev = 1, emods = m.Els.Select(x => x.Id).ToArray() }
        };
        return UnityEngine.JsonUtility.ToJson(token);
    }

    /// Same resolver the client uses, so detail and filter agree with it
    Shown ShownOf(Mock m)
    {
        // Cached results are returned even if the Mock changed after the first call.
        if (shown.TryGetValue(m.Uid, out var s)) return s;
        s = new Shown();
        var item = helper?.ItemDatabase?.FetchItemByID(m.Id);
        // Without a helper, database entry or built item, raw generated values are used. Base keys
        // index the nine-slot array directly.
        if (item == null || m.Item == null)
        {
            foreach (var x in m.Mods) s.Mods[x.Id] = (float)x.V;
            foreach (var x in m.Els) s.Els[x.Id] = (float)x.V;
            foreach (var x in m.Base) s.Base[x.Key] = (float)x.Value;
            return shown[m.Uid] = s;
        }
        // Only the first three mods pass their tier to the resolver; any later mod resolves as
        // tier 0. Mods the resolver cannot handle are left out.
        for (int i = 0; i < m.Mods.Count; i++)
            if (ArmoryModTextHelper.TryResolveModValueAndDescription(m.Mods[i].Id, item.ItemLevel, m.Quality,
                i < 3 ? m.Mods[i].Tier : 0, out float v, out _))
                s.Mods[m.Mods[i].Id] = v;
        foreach (var v in ItemElementalDisplay.Resolve(item, m.Item, Season, helper))
            s.Els[v.mod] = v.value;
        // Stats are computed from a one-item snapshot holding id, upgrade and quality, so mods and
        // elements do not change base values.
        var dummy = new List<ArmorySnapshotItem> { new ArmorySnapshotItem { itemId = m.Id, itemUpgrade = m.Upgrade, itemQuality = m.Quality } };
        s.Base = ArmoryStatHelper.ComputeStats(dummy, helper);
        return shown[m.Uid] = s;
    }
}
