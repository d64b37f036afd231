/*
 * Runs the client side of buying from an NPC vendor on the networked player object.
 * checkFundsAndBuy checks the cooldown, free inventory space and gold before it sends a buy or
 * buy-back command, then records the item id as pending. Server replies come back as target RPCs.
 * Stock lists go to NpcVendorController, and a confirmation or refusal clears the pending id and
 * shows a notice. The buy-back list arrives either whole or in chunks, which are gathered in
 * _buybackChunks and then deserialized, filling the static BuybackPrices table. OnStartLocalPlayer
 * must run first, because it caches the components these handlers use.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Mirror;
using UnityEngine;
using Assets.SimpleLocalization;

public class PlayerBuyingFromNPC : NetworkBehaviour
{

    public string ItemsInStore = "";
    public List<InventoryItem> buy_back_list = new List<InventoryItem>();
    /// <summary>
    /// Collects chunk bytes across TargetGetBuyBackChunk calls, and is null whenever no chunked
    /// transfer is in progress.
    /// </summary>
    MemoryStream _buybackChunks;
    /// <summary>
    /// Shared by all instances and keyed by itemUniqueID; entries are overwritten but never
    /// removed, so a price stays after its item leaves the list.
    /// </summary>
    public static readonly Dictionary<int, int> BuybackPrices = new Dictionary<int, int>();

    /// <summary>
    /// Yields the recorded vendor price for the item, or fallback when the item is null or has no
    /// entry.
    /// </summary>
    public static int BuybackPrice(InventoryItem item, int fallback)
        => item != null && BuybackPrices.TryGetValue(item.itemUniqueID, out var p) ? p : fallback;

    PlayerGeneral PlayerGeneral;
    PlayerInventory PlayerInventory;

    public bool BuyCD;
    /// <summary>
    /// A value of -1 means no purchase is awaiting a reply.
    /// </summary>
    int pendingBuyItem = -1; // item id sent with CmdBuyItem, awaiting server outcome
    float pendingBuyAt;   // local realtime when the purchase was sent (latency diagnostics)
    const float BOUGHT_NOTICE_SECONDS = 1.5f;

    public string BuyLocation;
   

    public override void OnStartLocalPlayer()
    {
        // Runs only for the local player, so these references and BuyCD exist only there, and the
        // RPC handlers below depend on PlayerGeneral being set.
        PlayerGeneral     = GetComponent<PlayerGeneral>();
        PlayerInventory     = GetComponent<PlayerInventory>();
        BuyCD = true;

    }




    [Command]
    public void CmdrequestNPCVendorItems(GameObject NPCVendor)
    {
    }


    [Command]
    public void CmdBuyItem(int itemid)
    {
    }

    [Command]
    public void CmdBuyBackItems()
    {
    }

    [Command]
    public void CmdBuyBackItem(int itemUID)
    {
    }

    [TargetRpc]
    public void TargetGetStoreItems(NetworkConnection target,  int[] ItemsInStore)
    {

        NpcVendorController.ReceiveStock(PlayerGeneral.ObjectHelper, ItemsInStore);
    }

    [TargetRpc]
    public void TargetItemBoughtConfimation(NetworkConnection target,int receipt)
    {
        // The pending id is read and cleared together, so a duplicate confirmation finds -1 and
        // shows only the generic bought text.
        int bought = pendingBuyItem;
        pendingBuyItem = -1;
        // Sent at 10.00s and confirmed at 10.25s, this logs after_ms=250.
        if (bought >= 0)
            Debug.Log($"[INFO][PlayerBuyingFromNPC] purchase confirmed item={bought} after_ms={Mathf.RoundToInt((Time.realtimeSinceStartup - pendingBuyAt) * 1000f)}");
        // With a known id, the item's localized name goes into "Bought {0}", and the generic
        // bought text stands in when the name is missing.
        PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedInfoTimed(() =>
            bought >= 0
                ? string.Format(
                    ArmoryLocalizationHelper.LocalizeWithFallback("ui.item.bought.named", "Bought {0}"),
                    ArmoryLocalizationHelper.LocalizeWithFallback("item.name." + bought, LocalizationManager.Localize("ui.item.bought")))
                : LocalizationManager.Localize("ui.item.bought"),
            BOUGHT_NOTICE_SECONDS);
        PlayerGeneral.ObjectHelper.tutorialPopup?.NoteHarbourSignal(TutorialPopupController.HarbourSignal.Bought, null, bought);
    }

    [TargetRpc]
    public void TargetGetBuyBackItems(NetworkConnection target, byte[] buy_back_items, bool refresh  )
    {
        // A whole list replaces any half-received chunked transfer, so stale chunks never mix with
        // it.
        _buybackChunks?.Dispose();
        _buybackChunks = null;
        using (Stream memStream = new MemoryStream(buy_back_items))
            ReceiveBuyback(memStream, refresh);
    }

    [TargetRpc]
    public void TargetGetBuyBackChunk(NetworkConnection target, System.ArraySegment<byte> chunk, bool last, bool refresh)
    {
        _buybackChunks ??= new MemoryStream();
        _buybackChunks.Write(chunk.Array, chunk.Offset, chunk.Count);
        // Every chunk before the last is only buffered.
        if (!last) return;

        using Stream memStream = _buybackChunks;
        // Clearing the field makes the next transfer start a new stream, while the using still
        // disposes this one.
        _buybackChunks = null;
        // Writing left the position at the end, so it must rewind before deserializing.
        memStream.Position = 0;
        ReceiveBuyback(memStream, refresh);
    }

    void ReceiveBuyback(Stream stream, bool refresh)
    {
        var saved = (List<buyBack>)new BinaryFormatter { Binder = new GameDataBinder() }.Deserialize(stream);
        // The list is rebuilt, not appended to, so it mirrors the server's latest list exactly.
        buy_back_list = new List<InventoryItem>();
        for (int i = 0; i < saved.Count; i++)
        {
            buy_back_list.Add(saved[i].InventoryItem);
            // Remember what the vendor paid, so the sell prices round-trips.
            BuybackPrices[saved[i].InventoryItem.itemUniqueID] = saved[i].price_sold;
        }
        NpcVendorController.ReceiveBuyback(PlayerGeneral.ObjectHelper, buy_back_list, refresh);
    }

    // A purchase was rejected by the server (vendor too far away or item stock changed).
    // Tell the player why, the same way we do for an insufficient-gold check.
    [TargetRpc]
    public void TargetVendorPurchaseRefused(NetworkConnection target, string reason)
    {
        // Clearing the pending id stops a later confirmation from naming the refused item.
        pendingBuyItem = -1;
        PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => RefusalText(reason));
    }

    /// <summary>
    /// Player-facing text for a VendorBuyGuard rejection reason. Localized, with the server's
    /// English sentence as the fallback so an unlisted reason still shows something readable.
    /// </summary>
    public static string RefusalText(string reason)
    {
        // Known keys get a fixed English fallback, and an unknown reason serves as its own
        // fallback text.
        switch (reason)
        {
            case "ui.vendor.too.far":
                return ArmoryLocalizationHelper.LocalizeWithFallback(reason, "Vendor is too far.");
            case "ui.vendor.stock.changed":
                return ArmoryLocalizationHelper.LocalizeWithFallback(reason, "Item no longer sold.");
            case "ui.vendor.busy":
                return ArmoryLocalizationHelper.LocalizeWithFallback(reason, "Wait, then buy again.");
            default:
                return ArmoryLocalizationHelper.LocalizeWithFallback(reason, reason);
        }
    }

    public void checkFundsAndBuy(InventoryItem InventoryItem,int itemBuyPrice, bool is_buy_back,GameObject slotselected)
    {

        // Commands may only be sent from the local player.
        if (this.isLocalPlayer)
        {
            long funds = PlayerInventory.Gold;
 
            // BuyCD stays false for the one-second cooldown after each send.
            if (BuyCD == true)
            {
    

                if (PlayerInventory.inventoryFreeSpaces() > 0)
                {
                    // Gold is a long compared against an int price, so a large balance cannot
                    // overflow this check.
                    if (funds >= itemBuyPrice)
                    {
                        ItemDescriptionBridge.Hide();

                        if (is_buy_back == true)
                        {
                            //buying an item back
                            CmdBuyBackItem(InventoryItem.itemUniqueID);

                            if (slotselected != null)
                            {
                                slotselected.SetActive(false);
                            }
                        }
                        else
                        {
                            CmdBuyItem(InventoryItem.itemID);
                        }




                           PlayerGeneral.ObjectHelper.trigger_SFX_UI("buy");

                        BuyCD = false;
                        // The pending id is itemID even for buy-backs, which is what the
                        // confirmation text names.
                        pendingBuyItem = InventoryItem.itemID;
                        pendingBuyAt = Time.realtimeSinceStartup;
                        StartCoroutine(NPCbuyCD());
                    }
                    else
                    {
                        PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.not-enough.gold"));
                    }
                }
                else
                {
                    PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarningForKey("ui.inventory.full", () => LocalizationManager.Localize("ui.inventory.full"), 3f);
                }
            }
            else //are actions on cd
            {

                PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarningShort("ui.actions.cd.1s", () => LocalizationManager.Localize("ui.actions.cd.1s"), 3f);
            }

        }

    }
    
    IEnumerator NPCbuyCD()
    {
        // WaitForSeconds uses scaled game time, so a time scale of 0 keeps buying blocked.
        yield return new WaitForSeconds(1);
        BuyCD = true;

    }



}
