/*
 * Declares server commands for pet summoning, portal entry confirmation, the report reminder check
 * and the trading market; all of them have empty bodies. Every one sets requiresAuthority = false,
 * so Mirror runs it when any client calls it, not only the owner of this player object. Queries
 * carry an int seq, while listing, buying, removal, order actions and the status check carry a
 * string requestId.
 */
using Mirror;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class PlayerGeneral : NetworkBehaviour
{
    [Command(requiresAuthority = false)]
    void CmdSummonPet(int uid) { }

    /// <summary>
    /// Takes the same portalId and promptToken pair that TargetPortalEntryPrompt sends to the
    /// client, plus the player's yes or no.
    /// </summary>
    [Command(requiresAuthority = false)]
    void CmdPortalEntryConfirm(uint portalId, uint promptToken, bool confirm) { }

    // Daily report reminder.
    [Command(requiresAuthority = false)]
    void CmdCheckReportReminder() { }

    // Trading market requests and replies.
    [Command(requiresAuthority = false)]
    void CmdTradeSearch(int seq, string json) { }

    [Command(requiresAuthority = false)]
    void CmdTradeMine(int seq) { }

    [Command(requiresAuthority = false)]
    void CmdTradeQuote(int seq, int itemUid) { }

    [Command(requiresAuthority = false)]
    void CmdTradeHistory(int seq, int itemId, int upgrade, int quality) { }

    [Command(requiresAuthority = false)]
    void CmdTradeList(string requestId, int itemUid, int price,
                      string message, bool premium, int rateBpShown) { }

    [Command(requiresAuthority = false)]
    void CmdTradeBuy(string requestId, long listingId, int priceSeen) { }

    [Command(requiresAuthority = false)]
    void CmdTradeRemove(string requestId, long listingId) { }

    [Command(requiresAuthority = false)]
    void CmdTradeOrderPost(string requestId, string json) { }

    [Command(requiresAuthority = false)]
    void CmdTradeOrderFill(string requestId, long orderId, int itemUid) { }

    [Command(requiresAuthority = false)]
    void CmdTradeOrderCancel(string requestId, long orderId) { }

    [Command(requiresAuthority = false)]
    void CmdTradeOrders(int seq, string json) { }

    [Command(requiresAuthority = false)]
    void CmdTradeOrdersMine(int seq) { }

    [Command(requiresAuthority = false)]
    void CmdTradeStatus(string requestId) { }
}
