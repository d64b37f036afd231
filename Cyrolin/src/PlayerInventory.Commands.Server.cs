/*
 * Server-side trade, bank, item board, upgrade and crafting commands for a player's inventory.
 * Each one looks up the General component on the identity of the sending connection and calls the
 * matching General method with the client's arguments unchanged, so any checks and state changes
 * happen there. Nothing is validated in this file. Each command needs that identity to carry a
 * General component, because GetComponent otherwise returns null and the call throws.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using System;
using System.IO;
using System.Linq;
using UnityEngine.SceneManagement;
using System.Runtime.Serialization.Formatters.Binary;

public partial class PlayerInventory : NetworkBehaviour
{
    [Command]
    public void CmdSendTradeRequest_name(string PlayerB)
    {
        // The component is taken from the sending connection's identity, not from this object, so
        // the action is tied to whoever sent the command.
        connectionToClient.identity.GetComponent<General>().SendTradeRequest_name(PlayerB);
    }

    [Command]
    public void CmdDeclineTradeRequest(string fromPlayer)
    {
        connectionToClient.identity.GetComponent<General>().DeclineTradeRequest(fromPlayer);
    }

    [Command]
    public void CmdTradeAccepted(string PlayerA)
    {
        connectionToClient.identity.GetComponent<General>().TradeAccepted(PlayerA);
    }

    [Command]
    public void CmdLockTrade(string RemotePlayer)
    {
        connectionToClient.identity.GetComponent<General>().LockTrade(RemotePlayer);
    }

    [Command]
    public void CmdLockTradeShown(string RemotePlayer, int revision, int ownGold, int partnerGold, int[] ownUids, int[] ownCounts, int[] partnerUids, int[] partnerCounts)
    {
        // Passes along the trade view the client displayed: a revision number, each side's gold
        // and two pairs of uid and count arrays. No length check between the arrays is done here.
        connectionToClient.identity.GetComponent<General>().LockTradeShown(RemotePlayer, revision, ownGold, partnerGold, ownUids, ownCounts, partnerUids, partnerCounts);
    }

    [Command]
    public void CmdCancelTrade(string RemotePlayer)
    {
        connectionToClient.identity.GetComponent<General>().CancelTrade(RemotePlayer);
    }

    [Command]
    public void CmdOfferItem(string RemotePlayer, int ItemUID)
    {
        connectionToClient.identity.GetComponent<General>().OfferItem(RemotePlayer, ItemUID);
    }

    [Command]
    public void CmdOfferGold(string RemotePlayer, int amount)
    {
        connectionToClient.identity.GetComponent<General>().OfferGold(RemotePlayer, amount);
    }

    [Command]
    public void CmdOpenBank()
    {
        connectionToClient.identity.GetComponent<General>().OpenBank();
    }

    [Command]
    public void CmdGetBankList()
    {
        connectionToClient.identity.GetComponent<General>().GetBankList();
    }

    [Command]
    public void CmdOperBank(int oper, int itemUID)
    {
        // oper is forwarded as a raw integer; its meaning is left to General.
        connectionToClient.identity.GetComponent<General>().OperBank(oper, itemUID);
    }

    [Command]
    public void CmdModReRoll(int itemUID, int itemID)
    {
        connectionToClient.identity.GetComponent<General>().ModReRoll(itemUID, itemID);
    }

    [Command]
    public void CmdRequestItemBoards(int minLvl, int maxLvl, int Class, int Part, int augNumber, int augID, int upgrade, int price, int vendor, int vendor_online, int enchant, int premium, int itemQuality)

    {
        // The thirteen filter values are forwarded by position, so their order must match the
        // parameters of RequestItemBoards; swapping two ints would still compile.
        connectionToClient.identity.GetComponent<General>().RequestItemBoards(minLvl, maxLvl, Class, Part, augNumber, augID, upgrade, price, vendor, vendor_online, enchant, premium, itemQuality);
    }

    [Command]
    public void CmdAddItemToBoards(int itemUID, int price, string message, bool premium)
    {
        connectionToClient.identity.GetComponent<General>().AddItemToBoards(itemUID, price, message, premium);
    }

    [Command]
    public void CmdRemoveMyItem(int itemUID)
    {
        connectionToClient.identity.GetComponent<General>().RemoveMyItem(itemUID);
    }

    [Command]
    public void CmdRequestTotalListingNum()
    {
        connectionToClient.identity.GetComponent<General>().RequestTotalListingNum();
    }

    [Command]
    public void CmdBuyBoardItem(int itemUID)
    {
        connectionToClient.identity.GetComponent<General>().BuyBoardItem(itemUID);
    }

    [Command]
    public void CmdExpand_gold(bool isInv)
    { //CMD to expand gold slots in bank/inv

        connectionToClient.identity.GetComponent<General>().Expand_gold(isInv);

    }

    [Command]
    public void CmdEnchant_transfer(int from_uid, int to_uid)
    { //CMD to enchant_transfer

          connectionToClient.identity.GetComponent<General>().DoEnchantTransfer(from_uid, to_uid);
    }

    [Command]
    public void CmdItemUpgrade(int mat_used_uid, int to_uid)
    { //CMD to item upgrade

        connectionToClient.identity.GetComponent<General>().DoItemUpgrade(mat_used_uid, to_uid);
    }

    [Command]
    public void CmdShardItemUpgrade(string attemptID, int targetUID, int materialID, int expectedLevel, int expectedBalance)
    {
        // The attempt id and the expected level and balance go through untouched;
        // CmdRecoverShardUpgrade below takes the same kind of attempt id.
        connectionToClient.identity.GetComponent<General>().DoShardItemUpgrade(
            attemptID, targetUID, materialID, expectedLevel, expectedBalance);
    }

    [Command]
    public void CmdSmithShardItemUpgrade(string attemptID, int targetUID, int materialID, int expectedLevel, int expectedBalance)
    {
        connectionToClient.identity
            .GetComponent<General>()
            .DoSmithShardItemUpgrade(attemptID, targetUID, materialID, expectedLevel, expectedBalance);
    }

    [Command]
    public void CmdRecoverShardUpgrade(string attemptID)
    {
        connectionToClient.identity.GetComponent<General>().RecoverShardUpgrade(attemptID);
    }

    [Command]
    public void CmdCraftRecipe(int recipeID, int total_craft_batches_required)
    {
        // Calls the two-argument OnCraftRecipe; the priced command below calls an overload that
        // also takes barsShown.
        connectionToClient.identity.GetComponent<General>().OnCraftRecipe(recipeID, total_craft_batches_required);
    }

    [Command]
    public void CmdCraftRecipePriced(int recipeID, int total_craft_batches_required, bool barsShown)
    {
        connectionToClient.identity.GetComponent<General>().OnCraftRecipe(recipeID, total_craft_batches_required, barsShown);
    }
}
