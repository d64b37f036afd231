/*
 * Bridges the Mirror network layer for trading, trash handling, crafting feedback and several
 * other inventory actions. The TargetRpc handlers run on one client and pass server data to local
 * handlers. The Command methods are called on a client and run on the server.
 */
using UnityEngine;
using Mirror;
using TMPro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.UI;


public partial class PlayerInventory : NetworkBehaviour
{
    /// <summary>
    /// Mirror uses the connection argument only to pick the receiving client. Both byte arrays go
    /// through ReadOffer first, so ApplyServerOffer gets decoded offers rather than raw bytes.
    /// </summary>
    [TargetRpc]
    private void TargetTradeOffer(NetworkConnection target, int revision, int answered, int ownGold, int partnerGold, byte[] ownItems, byte[] partnerItems)
    {
        ApplyServerOffer(revision, answered, ownGold, partnerGold, ReadOffer(ownItems), ReadOffer(partnerItems));
    }

    /// <summary>
    /// Passes the uid and lock arrays and the lock switch straight to SetTrashMarks, with no checks
    /// or changes here.
    /// </summary>
    [TargetRpc]
    private void TargetTrashMarks(NetworkConnection target, int[] uids, int[] locked, bool locksOn)
    {
        SetTrashMarks(uids, locked, locksOn);
    }

    /// <summary>
    /// The requestId travels back with the counts and the material arrays, so PublishTrashResult
    /// receives them unchanged.
    /// </summary>
    [TargetRpc]
    private void TargetTrashResult(NetworkConnection target, string requestId, int action, int done, int failed, int refused, string refusedKey, int gold, int[] materialIds, int[] materialAmounts)
    {
        PublishTrashResult(requestId, action, done, failed, refused, refusedKey, gold, materialIds, materialAmounts);
    }

    /// <summary>
    /// Hands the step to GatheringFeel together with this player's PlayerGeneral.
    /// </summary>
    [TargetRpc]
    private void TargetWorldCraftStep(NetworkConnection target, WorldCraftStep step)
    {
        GatheringFeel.CraftStep(this.PlayerGeneral, step);
    }

    /// <summary>
    /// With requiresAuthority set to false, Mirror accepts this call from any client's connection,
    /// not only from the owner of this object. The same setting is used on every command below.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdSendTradeRequest_name(string PlayerB)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdDeclineTradeRequest(string fromPlayer)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdTradeAccepted(string PlayerA)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdLockTrade(string RemotePlayer)
    {
    }


    [Command(requiresAuthority = false)]
    public void CmdLockTradeShown(string RemotePlayer, int revision, int ownGold, int partnerGold, int[] ownUids, int[] ownCounts, int[] partnerUids, int[] partnerCounts)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdCancelTrade(string RemotePlayer)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdOfferItem(string RemotePlayer, int ItemUID)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdOfferGold(string RemotePlayer, int amount)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdOpenBank()
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdGetBankList()
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdOperBank(int oper, int itemUID)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdModReRoll(int itemUID, int itemID)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdRequestItemBoards(int minLvl,int maxLvl, int Class, int Part, int augNumber, int augID, int upgrade, int price, int vendor, int vendor_online, int enchant, int premium, int itemQuality)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdAddItemToBoards(int itemUID, int price, string message, bool premium)
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdRemoveMyItem(int itemUID)
    {
    }

    /// <summary>
    /// Although it is private, Mirror still sends this call to the server when it is invoked inside
    /// this class.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdRequestTotalListingNum()
    {
    }

    [Command(requiresAuthority = false)]
    public void CmdBuyBoardItem(int itemUID)
    {
    }

}
