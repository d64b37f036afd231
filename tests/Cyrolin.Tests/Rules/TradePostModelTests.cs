/*
 * Drives TradePostModel through its listing and order checks, using a stub service whose account
 * starts at 1000 gold and whose calls never reply. Model builds a fresh model for each test over
 * three item definitions, with Staff set. Each test then changes the account, bag, listings or
 * order form and reads the first blocking message from ListBlock or OrderBlock, or a yes or no
 * from Meets.
 */
using System;
using System.Collections.Generic;

public class TradePostModelTests
{
    // A trade post that keeps the account and never answers.
    sealed class Desk : ITradePostService
    {
        public TradeAccount Account { get; } = new TradeAccount { Vip = "F2P", Gold = 1000 };
        public void Search(TradeQuery query, Action<TradeSearchResult> reply) { }
        public void SearchOrders(TradeOrderQuery query, Action<TradeOrderResult> reply) { }
        public void Mine(Action<List<TradeListing>, List<TradeOrder>> reply) { }
        public void Find(long listingId, Action<TradeListing> reply) { }
        public void Quote(InventoryItem item, Action<TradeQuote> reply) { }
        public void Sales(InventoryItem item, Action<int[]> reply) { }
        public void InboxCount(Action<int> reply) { }
        public void Mail(Action<List<TradeMail>> reply) { }
        public void Take(long mailId, Action<Func<string>, bool, bool> reply) { }
        public void Check(string id, Action<TradeResult> reply) { }
        public void Buy(string id, long listingId, Action<TradeResult> reply) { }
        public void List(string id, int itemUid, int price, string note, bool premium, int rateBp, Action<TradeResult> reply) { }
        public void Remove(string id, long listingId, Action<TradeResult> reply) { }
        public void PostOrder(string id, TradeOrder draft, Action<TradeResult> reply) { }
        public void Fill(string id, long orderId, int itemUid, Action<TradeResult> reply) { }
        public void Cancel(string id, long orderId, Action<TradeResult> reply) { }
        public void SendListingLink(long orderId, long listingId, Action<TradeResult> reply) { }
    }

    const int Sword = 1104, Relic = 4010, Flask = 2702;

    static TradePostModel Model()
    {
        var defs = new Dictionary<int, Item>
        {
            [Sword] = new Item { ItemID = Sword, useAs = Item.UseAs.RightHand, ItemLevel = 30 },
            [Relic] = new Item { ItemID = Relic, useAs = Item.UseAs.Misc, isPremium = true },
            [Flask] = new Item { ItemID = Flask, useAs = Item.UseAs.HPPotion, ConsumibleCharges = 5 },
        };
        // Definitions resolve through GetValueOrDefault, so any id outside the three gives null.
        return new TradePostModel(new Desk(), id => defs.GetValueOrDefault(id), new List<int> { Sword, Relic, Flask }) { Staff = true };
    }

    [Fact]
    public void A_listing_is_refused_for_the_first_reason_in_order()
    {
        var m = Model();
        Assert.Equal("Your bag has no item.", m.ListBlock());
        m.Account.Bag.Add(new InventoryItem { itemID = Sword, itemUniqueID = 7 });
        m.SelectedBag = 7;
        // Five listings fill the limit that the message reports.
        for (int i = 0; i < 5; i++) m.MyListings.Add(new TradeListing());
        Assert.StartsWith("5 of 5 listings", m.ListBlock());
        m.MyListings.Clear();
        // Uid 7 is the selected bag item, so binding it blocks the listing.
        m.Account.Bound.Add(7);
        Assert.Equal("This item is bound. It cannot be listed.", m.ListBlock());
        m.Account.Bound.Clear();
        m.SetPrice(-5);
        Assert.Equal("Enter a price.", m.ListBlock());
        m.SetPrice(1_000_000);
        // With premium on, the block shows the fee as still loading, and the silent stub never
        // supplies it.
        m.TogglePremium();
        Assert.Equal("Reading the premium fee…", m.ListBlock());
        m.TogglePremium();
        // Without premium, a 1,000,000 price carries the 10,000 fee shown in the rules tests, so
        // 1000 gold leaves 9,000 short. Raising gold to 10,000 clears every check.
        Assert.Contains("9,000", m.ListBlock());
        m.Account.Gold = 10_000;
        Assert.Null(m.ListBlock());
    }

    [Fact]
    public void A_listing_note_keeps_letters_digits_spaces_and_hyphens_up_to_17()
    {
        var m = Model();
        // Only letters, digits, spaces and hyphens survive, and the result is cut to 17
        // characters, so the hyphen in cheap-deal falls past the cut.
        m.SetMessage("Hi! <b>Sword</b> +5 cheap-deal now");
        Assert.Equal("Hi bSwordb 5 chea", m.Message);
    }

    // Augment type option t is AugIds[t - 1]; option 25 is mod 38.
    [Fact]
    public void An_item_meets_an_order_only_when_every_minimum_holds()
    {
        var m = Model();
        // MinQuality is a quality band: quality 20 meets band 2 and 19 does not, matching
        // TradePostRules.QualityTier.
        var order = new TradeOrder { ItemId = Sword, MinQuality = 2, MinMods = 1, AugTypes = new[] { 25 }, MinUpgrade = 3 };
        InventoryItem Item(int quality = 20, int upgrade = 3, int mod = 38, int id = Sword, int uid = 1) =>
            new InventoryItem { itemID = id, itemUniqueID = uid, quality = quality, itemUpgrade = upgrade, itemMods = new List<int> { mod } };
        Assert.True(m.Meets(Item(), order));
        Assert.False(m.Meets(Item(quality: 19), order));
        Assert.False(m.Meets(Item(upgrade: 2), order));
        // Mod 25 is not the augment that type option 25 stands for.
        Assert.False(m.Meets(Item(mod: 25), order));
        Assert.False(m.Meets(Item(id: Relic), order));
        // Binding uid 1 turns down the same item that met the order before.
        m.Account.Bound.Add(1);
        Assert.False(m.Meets(Item(), order));
        // A premium order passes here even though the item falls short of its quality and upgrade
        // minimums.
        var premium = new TradeOrder { ItemId = Relic, PremiumItem = true, MinQuality = 6, MinUpgrade = 15 };
        Assert.True(m.Meets(Item(id: Relic, quality: 0, upgrade: 0, uid: 2), premium));
        var flasks = new TradeOrder { ItemId = Flask };
        // Charges must be full: durability 4 against the definition's 5 fails.
        Assert.False(m.Meets(new InventoryItem { itemID = Flask, itemUniqueID = 3, itemDurability = 4 }, flasks));
        Assert.True(m.Meets(new InventoryItem { itemID = Flask, itemUniqueID = 3, itemDurability = 5 }, flasks));
        // Item 29800 has no definition in Model, so no order for it can be met.
        Assert.False(m.Meets(Item(id: 29800), new TradeOrder { ItemId = 29800 }));
    }

    [Fact]
    public void An_order_takes_at_most_three_augment_types_and_no_more_than_its_minimum_mods()
    {
        var m = Model();
        m.NewOrder(new TradeOrder { ItemId = Sword, Qty = 1, Price = 10 });
        // The fourth toggle is dropped at three types, and MinMods rises to match the three
        // chosen. After 5 is removed, lowering MinMods to 1 trims the list to its first entry.
        foreach (int t in new[] { 3, 5, 7, 9 }) m.ToggleOrderAugment(t);
        Assert.Equal(new[] { 3, 5, 7 }, m.OrderForm.AugTypes);
        Assert.Equal(3, m.OrderForm.MinMods);
        m.ToggleOrderAugment(5);
        m.SetOrderField("minMods", 1);
        Assert.Equal(new[] { 3 }, m.OrderForm.AugTypes);
        // Option 0 clears every type.
        m.ToggleOrderAugment(0);
        Assert.Empty(m.OrderForm.AugTypes);
        m.SetOrderField("minQuality", 3);
        // Switching to the premium Relic resets the quality minimum, and the form no longer takes
        // augment types.
        m.SetOrderItem(Relic);
        Assert.Equal(0, m.OrderForm.MinQuality);
        m.ToggleOrderAugment(4);
        Assert.Empty(m.OrderForm.AugTypes);
    }

    [Fact]
    public void An_order_is_refused_for_the_first_reason_in_order()
    {
        var m = Model();
        // Quantity outside 1 to 5 is checked first, then the price for each item, then the size of
        // the total.
        m.NewOrder(new TradeOrder { ItemId = Sword, Qty = 6, Price = 1 });
        m.OrderFormText = TradePostRules.ItemName(Sword);
        Assert.StartsWith("Quantity must be 1 to 5", m.OrderBlock());
        m.SetOrderField("qty", 0);
        Assert.StartsWith("Quantity must be 1 to 5", m.OrderBlock());
        m.SetOrderField("qty", 5);
        Assert.StartsWith("Pay at least 2 gold each.", m.OrderBlock());
        // Five items at int.MaxValue / 4 each would total past int range.
        m.SetOrderField("price", int.MaxValue / 4);
        Assert.StartsWith("The total is too large.", m.OrderBlock());
        m.SetOrderField("price", 200);
        // Five at 200 is 1000, and the expected 30 more means 1030 is needed against the stub's
        // 1000.
        Assert.Equal("You need 30 more gold.", m.OrderBlock());
        m.Account.Gold = 1030;
        // The filled order does not count toward the limit of two open orders; a third open order
        // reaches it.
        m.MyOrders.Add(new TradeOrder());
        m.MyOrders.Add(new TradeOrder { Status = "filled" });
        Assert.Null(m.OrderBlock());
        m.MyOrders.Add(new TradeOrder());
        Assert.Equal("You have 2 of 2 open orders.", m.OrderBlock());
    }
}
