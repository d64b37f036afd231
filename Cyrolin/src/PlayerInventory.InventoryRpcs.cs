/*
 * Client-side handlers for a Mirror networked player component apply server messages to the local
 * inventory, bank, equipment, gold and trade state, next to commands the client sends to the
 * server. Item data arrives as byte arrays, which are deserialized with BinaryFormatter into
 * single InventoryItem objects or whole lists and written into the shared Inventory lists. Most
 * inventory handlers then revalidate armory loadout statuses and call Inventory.NotifyListsChanged
 * so listeners can redraw. Trade messages set local trade fields and refresh TradePanelController.
 * When a newly added item lands at an index other than the one the server sent, the client asks
 * for its whole inventory again.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

using Assets.SimpleLocalization;
using Mirror;

public partial class PlayerInventory : NetworkBehaviour
{
    //Called when inventory is expanded
    [Command]
    public void CmdExpand_gold(bool isItem)
    {
    }


    //This is the one that operates the item transfer for enchanting menu
    [Command]
    public void CmdEnchant_transfer(int from_uid, int to_uid)
    {
    }

    [Command]
    void CmdItemUpgrade(int mat_used_uid, int to_uid)
    {
    }

    [Command]
    void CmdShardItemUpgrade(string attemptID, int targetUID, int materialID, int expectedLevel, int expectedBalance)
    {
    }

    [Command]
    void CmdSmithShardItemUpgrade(string attemptID, int targetUID, int materialID, int expectedLevel,
        int expectedBalance)
    {
    }

    [Command]
    void CmdRecoverShardUpgrade(string attemptID)
    {
    }

    [TargetRpc]
    void TargetShardUpgradeSession(NetworkConnection target, string account)
    {
        // When the release flag is off, the session message loads nothing and starts no recovery.
        if (!ShardUpgradeReleaseEnabled)
        {
            return;
        }

        LoadPendingShardUpgrade(account);
        // Recovery starts only if loading found a pending attempt for this account and no recovery
        // is already active, so a repeated session message does not start a second coroutine.
        if (PendingShardUpgradeAttempt != null && !_shardRecoveryActive)
        {
            StartCoroutine(RecoverShardUpgradeRoutine());
        }
    }

    [Command]
    public void CmdCraftRecipe(int recipeID, int total_craft_batches_required)
    {
    }

    [Command]
    public void CmdCraftRecipePriced(int recipeID, int total_craft_batches_required, bool barsShown)
    {
    }

    [TargetRpc] //This is used to send the player bags/bank size upon the moment of joining
    void TargetSendInvSize(NetworkConnection target, int new_inv_Size, int s_bankSize, int new_goldInvSize, int new_goldBankSize)
    {
        // Server values overwrite the local sizes, and the bank size is written only when it
        // differs from the current one.
        invSize = new_inv_Size;

        if (s_bankSize != bankSize)
        {
            bankSize = s_bankSize;
        }
        goldInvSize = new_goldInvSize;
        goldBankSize = new_goldBankSize;

        // The notification is raised once, after all four sizes are set, so listeners never see a
        // mix of old and new sizes.
        Inventory.NotifyListsChanged();
    }

    [TargetRpc]
    void TargetSendBankSize(NetworkConnection target, int s_bankSize, int new_goldBankSize)
    {
        // Unlike TargetSendInvSize, this handler raises no list-change notification, so UI bound
        // to the sizes is not told of the change here.
        bankSize = s_bankSize;
        goldBankSize = new_goldBankSize;
    }

    [TargetRpc] //Instructs the client to perform an inventory item change
    void TargetOperateInventory(NetworkConnection target, int itemUID, int operation, byte[] itemToModify)
    {
        MemoryStream memStream;
        BinaryFormatter binForm;

#pragma warning disable CS0618 // Type or member is obsolete
        // The operation arrives as an int holding a CommandCode. Codes other than REMOVE, REPAIR
        // and CHANGE leave the list untouched but still reach the revalidation and notification
        // after the switch.
        switch (operation)
        {
            case (int)CommandCode.REMOVE:
                // Only the first entry with a matching unique ID is removed, and the loop breaks
                // at once so later indexes are not skipped. If nothing matches, the list is
                // unchanged.
                for (int i = 0; i < Inventory.InventoryList.Count; i++)
                {
                    if (Inventory.InventoryList[i].itemUniqueID == itemUID)
                    {
                        Inventory.InventoryList.Remove(Inventory.InventoryList[i]);
                        break;
                    }
                }
                break;

            case (int)CommandCode.REPAIR:
                // REPAIR and CHANGE behave the same way. The payload is read only inside the loop,
                // when an entry with the same unique ID is found, so an unmatched ID adds nothing.
                RearmReceivedItem(itemToModify, out memStream, out binForm);
                //All we need to do here is just replace the inventory info with the new one from the server
                for (int i = 0; i < Inventory.InventoryList.Count; i++)
                {
                    if (Inventory.InventoryList[i].itemUniqueID == itemUID)
                    {
                        Inventory.InventoryList[i] = binForm.Deserialize(memStream) as InventoryItem;
                        break;
                    }
                }
                break;

            case (int)CommandCode.CHANGE:
                RearmReceivedItem(itemToModify, out memStream, out binForm);
                //All we need to do here is just replace the inventory info with the new one from the server
                for (int i = 0; i < Inventory.InventoryList.Count; i++)
                {
                    if (Inventory.InventoryList[i].itemUniqueID == itemUID)
                    {
                        Inventory.InventoryList[i] = binForm.Deserialize(memStream) as InventoryItem;
                        break;
                    }
                }
                break;
        }
#pragma warning restore CS0618 // Type or member is obsolete

        // These two calls run after every operation, including unknown codes and removals that
        // matched nothing.
        ArmoryPanelController.RevalidateLoadoutStatuses(false);
        Inventory.NotifyListsChanged();
    }

    [TargetRpc]
    void TargetOpenMilestoneSkinClaim(NetworkConnection target)
    {
        // The singleton is tried first. The scene search includes inactive objects because the
        // panel may exist but be disabled.
        SkinBookPanelController panel = SkinBookPanelController.Instance;
        if (panel == null)
        {
            panel = FindFirstObjectByType<SkinBookPanelController>(FindObjectsInactive.Include);
        }

        if (panel == null)
        {
            Debug.LogWarning("[WARNING][" + gameObject.scene.name +
                "][PlayerInventory][TargetOpenMilestoneSkinClaim] SkinBookPanelController was not found.");
            return;
        }

        // The owned items window closes only when Inventory exists and TakeMilestoneSkinUseClose
        // returns true for the current unscaled time.
        if (Inventory != null && Inventory.TakeMilestoneSkinUseClose(Time.unscaledTime))
        {
            ItemsWindowController.CloseOwned();
        }

        // Claim mode opens whether or not the items window was closed.
        SkinBookClaimMode.Open(panel);
    }

    //This replaces the value of that item in the inventory with what the Server sends (this is when you enchant it)
    [TargetRpc]
    void TargetAddItemToInventory(NetworkConnection target, byte[] invReceived, int lastIndex)
    {
        MemoryStream memStream;
        BinaryFormatter binForm;
        RearmReceivedItem(invReceived, out memStream, out binForm);
        // The payload is deserialized once, before the search, because its unique ID decides
        // between replacing and appending.
        InventoryItem newItem = binForm.Deserialize(memStream) as InventoryItem;

        for (int i = 0; i < Inventory.InventoryList.Count; i++)
        {
            // An item already present is replaced in place and the method returns early, so the
            // index check below applies only to items that are new to the list.
            if (Inventory.InventoryList[i].itemUniqueID == newItem.itemUniqueID)
            {
                Inventory.InventoryList[i] = newItem;
                ArmoryPanelController.RevalidateLoadoutStatuses(false);
                Inventory.NotifyListsChanged();
                return;
            }
        }

        Inventory.InventoryList.Add(newItem);

        // lastIndex is where the server expects the new item. For example, if the list held 4
        // items, the new one sits at index 4 and lastIndex 4 matches. If lastIndex were 6, the
        // client has missed items and asks for the whole inventory.
        if (Inventory.InventoryList.Count - 1 == lastIndex)
        {
            ItemDatabase.FetchItemByID(newItem.itemID);
        }
        else //In this case, the list is out of step with the server, so we request the whole inventory again
        {
            CmdRequestWholeInventory();
        }

        ArmoryPanelController.RevalidateLoadoutStatuses(false);
        Inventory.NotifyListsChanged();
    }

    [TargetRpc]
    void TargetPetBook(NetworkConnection target, byte[] items)
    {
        using (MemoryStream stream = new MemoryStream(items))
        {
            // The pet book list is replaced as a whole, and no list-change notification is raised
            // here.
            Inventory.PetBookList = new BinaryFormatter { Binder = new GameDataBinder() }.Deserialize(stream) as List<InventoryItem>;
        }
    }

    [TargetRpc]
    void TargetPetOwnedPickupRefused(NetworkConnection target, uint dropNetId, bool showNotice)
    {
        // The drop is marked as refused only if its net id is still spawned on this client and the
        // object carries droppedItemInfo. Otherwise only the notice step below runs.
        if (NetworkClient.spawned.TryGetValue(dropNetId, out NetworkIdentity drop)
            && drop.TryGetComponent(out droppedItemInfo dropInfo))
        {
            dropInfo.MarkPickupRefused();
        }

        if (!showNotice)
        {
            return;
        }

        // The text falls back to the English string when localization finds nothing, and it is
        // shown in chat as a system message.
        string text = ArmoryLocalizationHelper.LocalizeWithFallback("server.pet.owned",
            "You already own this pet.");
        PlayerGeneral.ObjectHelper.IRC_engine.injectChat_text(text, "System", "system");
    }

    [TargetRpc] //This is used to build the player whole inventory from the server upon joining
    void TargetSendWholeInventory(NetworkConnection target, byte[] invReceived)
    {
        MemoryStream memStream = new MemoryStream();
        BinaryFormatter binForm = new BinaryFormatter { Binder = new GameDataBinder() };
        memStream.Write(invReceived, 0, invReceived.Length);

        memStream.Position = 0;
        // The new list is assigned before EmptyInventory and the draw coroutine run, so the redraw
        // starts only after the server's list is in place.
        Inventory.InventoryList = binForm.Deserialize(memStream) as List<InventoryItem>;

        EmptyInventory(); //Clear everything (the issue is we are deleting items AND refreshing the ui)
        if(_delayedItemDrawCoroutine != null)             StopCoroutine(_delayedItemDrawCoroutine); //If already in process, abort and lets redo (prevent double items spawning)            
        _delayedItemDrawCoroutine = StartCoroutine(delayed_itemDraw()); //and then call the drawing coroutine        
        ArmoryPanelController.RevalidateLoadoutStatuses(false);
        Inventory.NotifyListsChanged();
    }

    [TargetRpc] //This is used to build the player whole equipment from the server upon joining
    void TargetSendWholeEquipment(NetworkConnection target, byte[] equipReceived)
    {
        MemoryStream memStream = new MemoryStream();
        BinaryFormatter binForm = new BinaryFormatter { Binder = new GameDataBinder() };
        memStream.Write(equipReceived, 0, equipReceived.Length);

        memStream.Position = 0;
        // The equipped list is replaced first, so the VIP material effect refresh and loadout
        // revalidation that follow run after the new equipment is in place.
        Inventory.EquippedList = binForm.Deserialize(memStream) as List<InventoryItem>;


        PlayerAccountInfo.UpdateVipMaterialEffect();
        ArmoryPanelController.RevalidateLoadoutStatuses(false);
        Inventory.NotifyListsChanged();
    }


    [TargetRpc]
    void TargetSetRecoveringGold(NetworkConnection target, long amount)
    {
        // Negative amounts are clamped to zero. For example, -50 becomes 0 and 120 stays 120.
        RecoveringGold = Math.Max(0, amount);
    }

    [TargetRpc]
    void TargetSetGoldInPlayer(NetworkConnection target, long gold, bool isGain)
    {
        // The gold sound plays only when ApplyGoldBalance returns true.
        if (ApplyGoldBalance(gold, isGain)) {
            PlayerGeneral.ObjectHelper.trigger_SFX_UI("gold_gain");
        }
    }

    [TargetRpc]
    void TargetOpenTradeRequest(NetworkConnection target, string PlayerA, int PlayerA_guild)
    {
        // Requests from muted senders are declined straight away, before the guild filter runs or
        // any sound plays.
        if (PlayerGeneral.ObjectHelper.IRC_UI != null && PlayerGeneral.ObjectHelper.IRC_UI.IsMuted(PlayerA))
        {
            CmdDeclineTradeRequest(PlayerA);
            return;
        }

        bool ignoreRequest = false;

        if (PlayerGeneral.ObjectHelper.UserConfigs.ignore_non_guild_requests)
        {
            //If the accepter is in a guild and the trade request is from another guildmate, lets open trade window anyway
            if (PlayerGuild.PlayerGuildID == 0
                || PlayerGuild.PlayerGuildID != PlayerA_guild) ignoreRequest = true;            
        }

        // With the filter on, a request is kept only when this player is in a guild and the
        // sender's guild matches. For example, with both at guild 12 the request is kept, but with
        // this player at 0 it is declined even if the sender is also at 0.
        if (ignoreRequest)
        {
            CmdDeclineTradeRequest(PlayerA);
            return;
        }
        PlayerGeneral.ObjectHelper.trigger_SFX_UI("trade_invite");

        TradePanelController.Invite(this, PlayerA);
    }

    [TargetRpc]
    void TargetTradeRequest_Accepted(NetworkConnection target, string PlayerB)
    {
        OpenTradingPanel(PlayerB);
    }

    [TargetRpc]
    void TargetTradeRemotePlayerLocked(NetworkConnection target, string Player)
    {
        // The remote lock is only recorded, and the panel is refreshed so it can show the lock.
        remote_trade_locked = true;
        TradePanelController.RefreshState(this);
    }
    [TargetRpc]
    void TargetCancelTrade(NetworkConnection target, GameObject Player, string reason)
    {
        var localizedReason = LocalizeTradeCancellation(reason);
        // The two bag-related reasons are shown as warnings and every other reason as info. Trade
        // state is reset in both cases.
        if (reason == TRADE_CANCEL_REMOTE_BAG || reason == TRADE_CANCEL_LOCAL_BAG)
        {
            PlayerGeneral.ObjectHelper.NotificationHandler.UpdateWarnings(localizedReason);
        }
        else
        {
            PlayerGeneral.ObjectHelper.NotificationHandler.UpdateInfo(localizedReason);
        }

        trade_defaults();
    }

    [TargetRpc]
    void TargetTradeOfferFull(NetworkConnection target)
    {
        TradePanelController.ShowOfferFull(PlayerGeneral.ObjectHelper);
    }

    [TargetRpc]
    void TargetTradeOfferRefused(NetworkConnection target, int itemUID)
    {
        TradePanelController.DropLocalOffer(this, itemUID);
    }

    [TargetRpc]
    void TargetTradeGoldOfferRefused(NetworkConnection target, int recordedGold)
    {
        // The server's recorded amount overwrites the local gold offer before the panel is
        // refreshed.
        LocalTradeGold = recordedGold;
        TradePanelController.RefreshState(this);
    }

    [TargetRpc]
    void TargetItemsOfferedByRemotePlayer(NetworkConnection target, byte[] invReceived)
    {
        RecordTradeItem(invReceived, true);
    }

    [TargetRpc]
    void TargetGoldOfferedByRemotePlayer(NetworkConnection target, int amount)
    {
        RemoteTradeGold = amount;
        TradePanelController.RefreshState(this);
    }

    [TargetRpc]
    void TargetTradeSuccessful(NetworkConnection target)
    {
        // string.Format is called with no arguments, so the key passes through unchanged. The
        // lambda lets UpdateLocalizedInfo resolve the text when it runs.
        PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize(string.Format("ui.trade.complete.sucess", new object[] { })));
        trade_defaults();
    }

    [TargetRpc]
    void TargetBankList(NetworkConnection target, byte[] bankList, bool openUI)
    {
        //This tells the client to instantiate buttons and assign texts to it
        if (openUI) loadBankItems(bankList);
        else //If we are on UI, no need to double update as we already did before (as this is a function play/Monolyth trigger)
        {
            // When openUI is false, the bank list is rebuilt directly from the bytes without
            // building any UI. When it is true, loadBankItems receives the raw payload instead.
            MemoryStream memStream = new MemoryStream();
            BinaryFormatter binForm = new BinaryFormatter { Binder = new GameDataBinder() };
            memStream.Write(bankList, 0, bankList.Length);

            memStream.Position = 0;
            Inventory.BankList = binForm.Deserialize(memStream) as List<InventoryItem>;
        }
        if (!openUI)
        {
            // Loadout revalidation runs only on the path without UI, and it passes true, whereas
            // the other handlers here pass false.
            ArmoryPanelController.RevalidateLoadoutStatuses(true);
        }
    }

    [TargetRpc]
    void TargetModRollAnswer(NetworkConnection target, string mods_mash, int item_lvl, int corruption)
    {
    }
}
