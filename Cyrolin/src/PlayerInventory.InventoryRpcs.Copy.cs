/*
 * Client-side TargetRpcs that apply server results to the local PlayerGeneral state and UI.
 * Several receive BinaryFormatter bytes and rebuild an InventoryItem, or a list of them, from a
 * MemoryStream. They then write the result into PlayerGeneral's inventory, equipment, trade offer
 * or pet book fields. Others copy sizes, gold or trade partner details and open UI panels found by
 * tag. The gold alert shows the amount that TargetSetRecoveringGold stored earlier, so that call
 * must arrive first.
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
    [TargetRpc]
    public void TargetShardUpgradeSession(NetworkConnection target, string account)
    {
        _shardUpgradeAccount = account;
        string raw = PlayerPrefs.GetString(ShardUpgradePendingKey, "");
        Guid parsed;
        // A stored attempt is kept only if it parses in the 32-digit N format and writes back as
        // the identical string. An uppercase or hyphenated value, or the empty default, leaves
        // PendingShardUpgradeAttempt null.
        PendingShardUpgradeAttempt = Guid.TryParseExact(raw, "N", out parsed) &&
                                     parsed.ToString("N") == raw ? raw : null;
    }

    [TargetRpc]
    void TargetSendInvSize(NetworkConnection target, int new_inv_Size, int s_bankSize, int new_goldInvSize, int new_goldBankSize)
    {//Update Client values

        // Each size is written as sent, with no range check; the bank-only RPC below leaves the
        // inventory sizes alone.
        PlayerGeneral.inv_lastIndex = new_inv_Size;
        PlayerGeneral.bankSize = s_bankSize;
        PlayerGeneral.goldInvLastIndex = new_goldInvSize;
        PlayerGeneral.goldBankSize = new_goldBankSize;
    }

    [TargetRpc]
    void TargetSendBankSize(NetworkConnection target, int s_bankSize, int new_goldBankSize)
    {//Update Client values


        PlayerGeneral.bankSize = s_bankSize;

        PlayerGeneral.goldBankSize = new_goldBankSize;
    }

    [TargetRpc]
    void TargetOperateInventory(NetworkConnection target, int itemUID, int operation, byte[] itemToModify)

    {
        MemoryStream mStream = new MemoryStream();
        BinaryFormatter binFormatter = new BinaryFormatter();

        mStream.Write(itemToModify, 0, itemToModify.Length);
        mStream.Position = 0; //Reset memory stream position
        // as yields null when the bytes hold another type, and the next line would then throw.
        InventoryItem from_invItem = binFormatter.Deserialize(mStream) as InventoryItem;


        // The item's own slot number picks the offer index. These three writes run for every
        // operation, including 3.
        int n_offertaTemp = from_invItem.InventorySlotNum;//Send where to put
        ;
        PlayerGeneral.offerta_inv_uid[n_offertaTemp] = true;
        PlayerGeneral.offerta_item_uid[n_offertaTemp] = from_invItem.UID;
        PlayerGeneral.offerta_quantity[n_offertaTemp] = from_invItem.quantity;


        // remove from trade
        if (operation == 3)
        {

            // Scans the 28 entries from index 28 to 55 for the uid. For example, a match at
            // offerta_item_uid[30] gives n_found 2 and clears index 30 in all three arrays.
            int n_found = -1;
            for (int j = 0; j < 28; j++)
            {
                if (PlayerGeneral.offerta_item_uid[28 + j] == itemUID)
                {
                    n_found = j;
                    break;
                }
            }

            // If the uid is not found, nothing is cleared.
            if (n_found >= 0)
            {
                PlayerGeneral.offerta_inv_uid[28 + n_found] = false;
                PlayerGeneral.offerta_item_uid[28 + n_found] = 0;
                PlayerGeneral.offerta_quantity[28 + n_found] = 0;
            }
        }

    }

    [TargetRpc]
    public void TargetOpenMilestoneSkinClaim(NetworkConnection target)
    {
        // The UI script may be initialised after the server response on a
        // fresh login, so it consumes this after its own initialisation.
        PlayerGeneral.PendingMilestoneSkinClaim = true;
        // Besides leaving the flag set, this opens the claim at once through the object tagged
        // BodyEquipUI.
        GameObject.FindWithTag("BodyEquipUI").GetComponent<SkinUIEquip>().OpenMilestoneSkinClaim();
    }

    [TargetRpc]
    void TargetAddItemToInventory(NetworkConnection target, byte[] invReceived, int lastIndex)
    {

        MemoryStream mStream = new MemoryStream();
        BinaryFormatter binFormatter = new BinaryFormatter();
        mStream.Write(invReceived, 0, invReceived.Length);
        mStream.Position = 0; //Reset memory stream position
        InventoryItem itemBought = binFormatter.Deserialize(mStream) as InventoryItem;

        //NOTICE receiving subclass Item only, then add to inv
        if (lastIndex != -1)
        {//that means not gold

            PlayerGeneral.injectItemInInventory(itemBought, lastIndex);

        }
        else
        {

            // Without an index the inventory picks the slot; a return of -1 is handled as
            // overflow.
            int index = PlayerGeneral.injectItemInInventory(itemBought);

            if (index == -1)
            {//overflow

                  // On overflow the item is mailed back, with an attachment list holding one tuple
                  // of 1, the item's UID and 0.
                  MailManager.SendServerMail("Item Lost", "here is your <color=#d02db9>" + itemBought.name+"</color>, please don't lose it.",0,
             "System", "<color=#d02db9>" + itemBought.name + " </color> overflowed! Please save inventory space before proceeding", new List<System.Tuple<int, int, int>>() { new System.Tuple<int, int,int>(1, (int)itemBought.UID,0) });

            }
        }
    }

    [TargetRpc]
    public void TargetPetBook(NetworkConnection target, byte[] items)
    { //Items here must be populated with only Template data!

        MemoryStream mStream = new MemoryStream();
        BinaryFormatter binFormatter = new BinaryFormatter();
        mStream.Write(items, 0, items.Length);
        mStream.Position = 0; //Reset memory stream position
        List<InventoryItem> petTemplates = binFormatter.Deserialize(mStream) as List<InventoryItem>;


        PlayerGeneral.PetBookItems = petTemplates;
        // The flag is raised only after the templates are stored, so a reader that sees it also
        // finds PetBookItems set.
        PlayerGeneral.receivedPetsFromGeneral = true;

    }

    [TargetRpc]
    public void TargetPetOwnedPickupRefused(NetworkConnection target,
                                            uint dropNetId, bool showNotice)
    {
        // When PlayerGeneral is null, the refusal is dropped.
        if (PlayerGeneral != null)
            PlayerGeneral.RefusePetOwnedPickup(dropNetId, showNotice);
    }

    [TargetRpc]
    void TargetSendWholeInventory(NetworkConnection target, byte[] invReceived)
    {
        MemoryStream mStream = new MemoryStream();
        BinaryFormatter binFormatter = new BinaryFormatter();
        mStream.Write(invReceived, 0, invReceived.Length);
        mStream.Position = 0; //Reset memory stream position
        List<InventoryItem> invItems = binFormatter.Deserialize(mStream) as List<InventoryItem>;


        // A server-rebuilt snapshot supersedes every local optimistic
        // change, including one whose echo had already been consumed.
        PlayerGeneral.ObservedInventoryVersion = 0;
        // Copies the received list rather than keeping it; after the UI refresh the snapshot also
        // sets Trade_open to false.
        PlayerGeneral.inventoryItems = new List<InventoryItem>(invItems);

        GameObject.FindWithTag("GUIManager").GetComponent<GUIManager>().UpdateInventoryUI();
        PlayerGeneral.Trade_open = false;

    }

    [TargetRpc]
    void TargetSendWholeEquipment(NetworkConnection target, byte[] equipReceived)
    {
        MemoryStream mStream = new MemoryStream();
        BinaryFormatter binFormatter = new BinaryFormatter();
        mStream.Write(equipReceived, 0, equipReceived.Length);
        mStream.Position = 0; //Reset memory stream position
        List<InventoryItem> equipItems = binFormatter.Deserialize(mStream) as List<InventoryItem>;

        // A foreach with Item as the loop type casts each InventoryItem to Item, so an element of
        // another type throws InvalidCastException before the equipment list is replaced.
        foreach(Item myitem in equipItems)
        {
            PlayerGeneral.ApplyLegacyToSkin(myitem);
        }
        
        PlayerGeneral.invInventoryItems = new List<InventoryItem>(equipItems);

        GameObject.FindWithTag("GUIManager").GetComponent<GUIManager>().UpdateInventoryUI();
    }

    [TargetRpc]
    public void TargetSetRecoveringGold(NetworkConnection target, long amount)
    {
        PlayerGeneral.recovering_gold = amount;
    }

    [TargetRpc]
    public void TargetSetGoldInPlayer(NetworkConnection target, long gold, bool isGain)
    {
         bool showedProceeds = ApplyGoldBalance(gold, isGain);
        if (showedProceeds)
        {
            // Reads the amount stored by TargetSetRecoveringGold: 250 gives an alert ending in 250
            // gold. The amount is then zeroed so the alert shows only once.
            StartCoroutine(Misc.AlertRoutine("Proceeds from Sold Items Recovered: " + PlayerGeneral.recovering_gold + " gold"));
            PlayerGeneral.recovering_gold = 0;
        }
        
    }

    [TargetRpc]
    public void TargetOpenTradeRequest(NetworkConnection target, string PlayerA, int PlayerA_guild)
    {


        SoundManager.PlayDealSound();

        PlayerGeneral.trading_with_name = PlayerA;
        PlayerGeneral.trading_with_guild = PlayerA_guild;

        GameObject.FindWithTag("RightUI").transform.Find("TradeOpen").gameObject.SetActive(true);
        // Assigns the same list reference, not a copy, so the trade UI sees later changes to the
        // player's inventory.
        GUIManager.Instance.playerInventoryItems = PlayerGeneral.inventoryItems;
    }

    [TargetRpc]
    public void TargetTradeRequest_Accepted(NetworkConnection target, string PlayerB)
    {



        // Unlike the request path, only the name is set here; trading_with_guild keeps whatever
        // value it already held.
        PlayerGeneral.trading_with_name = PlayerB;

        GameObject.FindWithTag("RightUI").transform.Find("TradeOpen").gameObject.SetActive(true);
        GUIManager.Instance.playerInventoryItems = PlayerGeneral.inventoryItems;
    }

    [TargetRpc]
    public void TargetTradeRemotePlayerLocked(NetworkConnection target, string Player)
    {
        SoundManager.PlayDealSound();
        PlayerGeneral.TradeRemotePlayerLocked(Player);
    }
}
