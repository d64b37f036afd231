/*
 * Every method returns at once and hands its answer to the reply delegate, so code that needs the
 * result continues inside that delegate. Seven calls take a string id first: Check, Buy, List,
 * Remove, PostOrder, Fill and Cancel. They answer with a TradeResult, as does SendListingLink,
 * which takes no id.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// What the Trade Post model asks of the market: the server (TradePostNetworkService) or the
/// offline market (TradePostOfflineService). Every answer comes back through its callback.
/// </summary>
public interface ITradePostService
{
    /// <summary>
    /// The only member read directly rather than answered through a callback.
    /// </summary>
    TradeAccount Account { get; }
    void Search(TradeQuery query, Action<TradeSearchResult> reply);
    void SearchOrders(TradeOrderQuery query, Action<TradeOrderResult> reply);
    void Mine(Action<List<TradeListing>, List<TradeOrder>> reply);
    void Find(long listingId, Action<TradeListing> reply);
    void Quote(InventoryItem item, Action<TradeQuote> reply);
    void Sales(InventoryItem item, Action<int[]> reply);
    void InboxCount(Action<int> reply);
    void Mail(Action<List<TradeMail>> reply);
    void Take(long mailId, Action<Func<string>, bool, bool> reply);
    void Check(string id, Action<TradeResult> reply);
    void Buy(string id, long listingId, Action<TradeResult> reply);
    void List(string id, int itemUid, int price, string note, bool premium, int rateBp, Action<TradeResult> reply);
    void Remove(string id, long listingId, Action<TradeResult> reply);
    void PostOrder(string id, TradeOrder draft, Action<TradeResult> reply);
    void Fill(string id, long orderId, int itemUid, Action<TradeResult> reply);
    void Cancel(string id, long orderId, Action<TradeResult> reply);
    void SendListingLink(long orderId, long listingId, Action<TradeResult> reply);
}
