/*
 * Runs the client side of a player-to-player trade, applies shard-upgrade results and bank
 * contents received as data, and picks up dropped items near the player. A trade starts in
 * OpenTradingPanel, which resets the offer lists, gold, lock flags and hotkeys. It ends in
 * trade_defaults, which CancelTrade calls before telling the server; lock_trade sends the last
 * drawn offer snapshot. Pickup runs from pickUpNearItem or pickUpTappedItem through
 * QueryNearbyPickupHits and CollectNearbyPickup. That flow asks SelectPickup and PickupRefusal for
 * a drop, sends a pickup command, and logs its time in _pickupRequestedAt so later scans skip that
 * drop for five seconds. The hit buffer and _pickupScan are shared working state that each pickup
 * pass refills.
 */
using Assets.SimpleLocalization;
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using UnityEngine.UI;
using UnityEngine;
using TMPro;

// Содержимое Инвентаря игрока
public partial class PlayerInventory : NetworkBehaviour
{

    /// <summary>
    /// Turns a known English cancellation reason into localized text, passing the reason itself as
    /// the fallback text for each localization key.
    /// </summary>
    private static string LocalizeTradeCancellation(string reason)
    {
        // A null reason matches no case and falls through to the prefix checks, which guard
        // against null, so null is returned as is.
        switch (reason)
        {
            case "Trade Cancelled":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.cancelled", reason);
            case "Trade cancelled by remote player":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.cancelled.partner", reason);
            case "Trade Cancelled: Remote player no longer online":
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.cancelled.offline", reason);
            case TRADE_CANCEL_REMOTE_BAG:
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.cancelled.remote_bag", reason);
            case TRADE_CANCEL_LOCAL_BAG:
                return ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.cancelled.local_bag", reason);
        }
        // These reasons end with a name after a fixed prefix; the suffix after the prefix replaces
        // {0} in the localized template, and the fallback template rebuilds the original sentence.
        const string invalidItemPrefix = "Trade Cancelled: Scam attempt by ";
        const string invalidGoldPrefix = "Trade Cancelled: Gold Scam attempt by ";
        // The two prefixes diverge right after "Trade Cancelled: ", so neither can match the
        // other's reasons and the order of the checks does not matter.
        if (reason != null && reason.StartsWith(invalidItemPrefix, StringComparison.Ordinal))
            return ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.trade.cancelled.invalid_item",
                invalidItemPrefix + "{0}").Replace("{0}", reason.Substring(invalidItemPrefix.Length));
        if (reason != null && reason.StartsWith(invalidGoldPrefix, StringComparison.Ordinal))
            return ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.trade.cancelled.invalid_gold",
                invalidGoldPrefix + "{0}").Replace("{0}", reason.Substring(invalidGoldPrefix.Length));
        // Reasons that match no case or prefix are shown unchanged.
        return reason;
    }

    /// <summary>
    /// Deserializes one offered item from the received bytes and hands it to the trade panel,
    /// marked as the partner's offer when remote is true.
    /// </summary>
    private void RecordTradeItem(byte[] received, bool remote)
    {
        MemoryStream stream;
        BinaryFormatter formatter;
        RearmReceivedItem(received, out stream, out formatter);
        TradePanelController.RecordOffer(this, (InventoryItem)formatter.Deserialize(stream), remote);
    }


    ///////// KEEP TRADING WINDOWS SYNCED [end]



    private void ReceiveShardUpgradeResult(PlayerInventory.ShardUpgradeResult result)
    {
        // The same attempt may be answered twice; apply it only once.
        if (LastShardUpgradeResult?.AttemptID == result.AttemptID)
            return;
        // While an attempt is pending, results for any other attempt are ignored; with nothing
        // pending, any new attempt ID is accepted.
        if (PendingShardUpgradeAttempt != null && PendingShardUpgradeAttempt != result.AttemptID)
            return;

        // Stored before the Recovered check, so a repeated recovered result is also caught by the
        // duplicate test above.
        LastShardUpgradeResult = result;
        // Only a non-recovered result patches the local material balance and item level.
        if (!result.Recovered)
        {
            // The material enum is compared as an int with MaterialID, and the balance is replaced
            // by the server's RemainingBalance rather than decremented.
            material heldMaterial = this.Inventory.MaterialsList.Find(m => (int)m.Material_name == result.MaterialID);
            if (heldMaterial != null)
                heldMaterial.Amount_held = result.RemainingBalance;

            InventoryItem upgradedItem = this.Inventory.InventoryList.Find(i => i.itemUniqueID == result.TargetUID);
            // A "refused" outcome leaves the item level alone, while the material balance above is
            // still overwritten.
            if (upgradedItem != null && result.Outcome != "refused")
                upgradedItem.itemUpgrade = result.AfterLevel;

            this.Inventory.draw_materials_v2();
            global::Inventory.NotifyListsChanged();
        }

        // The saved pending-attempt key is only deleted when an account name is set.
        if (!string.IsNullOrEmpty(_shardUpgradeAccount))
        {
            PlayerPrefs.DeleteKey(ShardUpgradePendingKey);
            PlayerPrefs.Save();
        }
        // Pending is cleared before the event fires, so handlers already see no attempt in
        // progress.
        PendingShardUpgradeAttempt = null;
        ShardUpgradeCompleted?.Invoke(LastShardUpgradeResult);
    }

    /// <summary>
    /// Replaces BankList wholesale from the payload; the "as" cast yields null if the payload is
    /// not a List&lt;InventoryItem&gt;.
    /// </summary>
    private void loadBankItems(byte[] bankList)
    {
        using (MemoryStream memStream = new MemoryStream(bankList))
        {
            this.Inventory.BankList = new BinaryFormatter { Binder = new GameDataBinder() }.Deserialize(memStream) as List<InventoryItem>;
        }

        // Loadout statuses are revalidated after the new bank list is set and before the bank
        // window opens, so they reflect the received contents.
        ArmoryPanelController.RevalidateLoadoutStatuses(true);

        NpcVendorController.OpenBank(this.PlayerGeneral.ObjectHelper);
    }
    ///////////////////////////////////////////////////////////// COMPLETE INVENTORY MANAGMENT [end] /////////////////////////////////////////////////////////


    ////////////////////////////////////////////// INITIAL TRADE PANELS [start] ////////////////////////////////////////////
    public void OpenTradingPanel(string withPlayer)
    {
        // Clears all state left by any earlier trade before the inventory switches to trading mode
        // and the panel opens.
        TradeLocalItems.Clear();
        TradeRemoteItems.Clear();
        ResetTradeShown();
        LocalTradeGold = RemoteTradeGold = number_of_offered_items = 0;
        trade_locked = remote_trade_locked = false;
        ItemsWindowController.CloseOwned();
        this.Inventory.changeInventoryAction(global::Inventory.itemLocation.trading);
        TradingWith = withPlayer;

        // Hotkeys stay locked for the whole trade; trade_defaults unlocks them.
        this.PlayerGeneral.ObjectHelper.are_hotkeys_locked = true;
        TradePanelController.Open(this);
    }
    ////////////////////////////////////////////// INITIAL TRADE PANELS [end] ////////////////////////////////////////////

    public void CancelTrade()
    {
        // Without a partner there is no trade to cancel and nothing is sent.
        if (string.IsNullOrEmpty(TradingWith))
            return;

        // The partner name is captured first because trade_defaults sets TradingWith to null, and
        // the server command still needs it.
        string tradingWith = TradingWith;
        trade_defaults();
        CmdCancelTrade(tradingWith);
    }

    public void lock_trade(string Player)
    {
        // Locking is refused when already locked, when no partner is set, or before ConfirmReady
        // allows it.
        if (trade_locked || string.IsNullOrEmpty(TradingWith) || !ConfirmReady)
            return;

        // The lock carries the offer exactly as last drawn: its revision, both gold amounts and
        // both sides' item IDs and counts.
        PlayerInventory.ShownOffer snapshot = LastDrawnOffer;
        // Set before the command is sent, so a second call returns early instead of locking twice.
        trade_locked = true;
        CmdLockTradeShown(
            Player,
            snapshot.revision,
            snapshot.ownGold,
            snapshot.partnerGold,
            snapshot.ownUids,
            snapshot.ownCounts,
            snapshot.partnerUids,
            snapshot.partnerCounts);
        TradePanelController.RefreshState(this);
    }

    /// <summary>
    /// Undoes everything OpenTradingPanel set up, and also closes the gold entry, resets its text
    /// to "0" and hides the item description.
    /// </summary>
    private void trade_defaults()
    {
        TradePanelController.Leave(this.PlayerGeneral.ObjectHelper);
        TradingWith = null;
        ResetTradeShown();
        trade_locked = false;
        remote_trade_locked = false;
        this.Inventory.resetInventoryAction();
        LocalTradeGold = RemoteTradeGold = 0;
        TradeLocalItems.Clear();
        TradeRemoteItems.Clear();
        ItemsWindowController.CloseOwned();
        this.PlayerGeneral.ObjectHelper.are_hotkeys_locked = false;
        number_of_offered_items = 0;
        this.Inventory.GoldOfferOpen = false;
        this.Inventory.TradeGoldAmount = "0";
        ItemDescriptionBridge.Hide();
    }

    // Checks every second whether the trade is still open.
    private IEnumerator keepTradingAlive()
    {
        // Each run waits one second and then either starts a new run of itself or, once
        // TradingWith is null, sends a single cancel with no partner and stops; starting it twice
        // would run two chains.
        yield return new WaitForSeconds(1f);
        if (TradingWith == null)
            CmdCancelTrade(null);
        else
            StartCoroutine(keepTradingAlive());
    }

    private List<BoardItem> deserializeList(byte[] list)
    {
        MemoryStream memStream = new MemoryStream();
        BinaryFormatter binForm = new BinaryFormatter { Binder = new GameDataBinder() };
        memStream.Write(list, 0, list.Length);
        // The stream is rewound after writing because Deserialize reads from the current position,
        // which would otherwise be at the end.
        memStream.Position = 0;
        // Returns null if the payload is not a List<BoardItem>.
        return binForm.Deserialize(memStream) as List<BoardItem>;
    }

    public int inventoryFreeSpaces()
    {
        // CollectNearbyPickup treats only a value above zero as room in the bag.
        return invSize - this.Inventory.InventoryList.Count;
    }


    public static int SelectPickup(
        System.Collections.Generic.IList<droppedItemInfo> drops,
        System.Collections.Generic.IDictionary<UnityEngine.GameObject, float> requestedAt,
        float now,
        bool bagHasRoom,
        string me,
        string party,
        bool selfFound,
        out string refusal,
        bool automatic = false,
        Func<int, bool> isMaterialFull = null,
        int league = 0,
        droppedItemInfo preferredDrop = null)
    {
        // Same as the full overload, but it discards the waitingForReply flag.
        return SelectPickup(
            drops,
            requestedAt,
            now,
            bagHasRoom,
            me,
            party,
            selfFound,
            out refusal,
            out bool waitingForReply,
            automatic,
            isMaterialFull,
            league,
            preferredDrop);
    }

    // A tapped drop is decided on its own; otherwise the first collectible
    // drop in the scan wins. waitingForReply only reports a local request
    // that the server has not answered yet.
    public static int SelectPickup(
        System.Collections.Generic.IList<droppedItemInfo> drops,
        System.Collections.Generic.IDictionary<UnityEngine.GameObject, float> requestedAt,
        float now,
        bool bagHasRoom,
        string me,
        string party,
        bool selfFound,
        out string refusal,
        out bool waitingForReply,
        bool automatic = false,
        Func<int, bool> isMaterialFull = null,
        int league = 0,
        droppedItemInfo preferredDrop = null)
    {
        refusal = null;
        waitingForReply = false;
        // A tapped drop is looked for by reference; if it is not in the list, the loop finds
        // nothing and the general scan below runs instead.
        if (preferredDrop != null)
        {
            for (int index = 0; index < drops.Count; index++)
            {
                if (drops[index] != preferredDrop)
                    continue;
                // A tapped drop whose material is full returns -1 with no refusal, so the caller
                // shows a full-material notice instead of a refusal.
                if (preferredDrop.materialID != -1 &&
                    isMaterialFull != null &&
                    isMaterialFull(preferredDrop.materialID))
                {
                    return -1;
                }
                // A request sent less than 5 seconds ago is still awaited: asked at 10.0 and now
                // 13.2 gives 3.2, so it waits; at 15.0 the gap is exactly 5 and the drop can be
                // requested again.
                if (requestedAt.TryGetValue(preferredDrop.gameObject, out float askedPreferred) && now - askedPreferred < 5f)
                {
                    waitingForReply = true;
                    return -1;
                }
                string preferredResult = PickupRefusal(
                    preferredDrop,
                    bagHasRoom,
                    me,
                    party,
                    selfFound,
                    league);
                // The tapped drop's answer is final: it is never replaced by another drop, and
                // PetPickupRefused is not consulted for it.
                if (preferredResult == null)
                    return index;
                refusal = preferredResult;
                return -1;
            }
        }
        for (int index = 0; index < drops.Count; index++)
        {
            droppedItemInfo drop = drops[index];
            // Null entries come from hits without a droppedItemInfo; drops already refused to the
            // pet are skipped only in automatic mode.
            if (drop == null || automatic && drop.PetPickupRefused)
                continue;
            if (drop.materialID != -1 &&
                isMaterialFull != null &&
                isMaterialFull(drop.materialID))
            {
                continue;
            }
            if (requestedAt.TryGetValue(drop.gameObject, out float asked) && now - asked < 5f)
            {
                // A pending request only sets the flag; the scan keeps looking for another drop it
                // can collect.
                waitingForReply = true;
                continue;
            }
            string result = PickupRefusal(
                drop,
                bagHasRoom,
                me,
                party,
                selfFound,
                league);
            if (result == null)
                return index;
            // Only the first refusal in scan order is kept.
            if (refusal == null)
                refusal = result;
        }
        // A -1 with a null refusal means every candidate was null, skipped, full material or still
        // awaiting a reply.
        return -1;
    }

    public static string PickupRefusal(
        droppedItemInfo drop,
        bool bagHasRoom,
        string me,
        string party,
        bool selfFound,
        int league = 0)
    {
        // The self-found rule comes first, so such a player gets this refusal even for drops that
        // are unlocked.
        if (selfFound && drop.owner != me)
            return PickupRefusalSelfFound;

        bool pvp = drop.situation == droppedItemInfo.drop_situation.pvp_locked ||
            drop.situation == droppedItemInfo.drop_situation.pvp_unlocked;
        // With any nonzero league, PvP drops owned by others are protected, except item 7700 and
        // material drops.
        if (league != 0 && pvp && drop.owner != me && drop.itemID != 7700 && drop.materialID == -1)
            return "ui.loot.protected";

        bool unlocked = drop.situation == droppedItemInfo.drop_situation.pve_unlocked ||
            drop.situation == droppedItemInfo.drop_situation.pvp_unlocked;
        // The party must be non-empty to count, so an empty party name cannot match an empty
        // owner.
        bool ownOrParty = drop.owner == me || !string.IsNullOrEmpty(party) && drop.owner == party;
        if (!unlocked && !ownOrParty)
            return "ui.loot.protected";

        // Only non-material drops other than item 7700 need a free bag slot; null means the pickup
        // is allowed.
        if (drop.itemID != 7700 && drop.materialID == -1 && !bagHasRoom)
            return "ui.inventory.full";

        return null;
    }

    /// <summary>
    /// Without a tapped drop this reads _pickupScan, so it relies on CollectNearbyPickup having
    /// filled that list first.
    /// </summary>
    private void ShowFullMaterialNoticeOnce(droppedItemInfo preferredDrop = null)
    {
        // A tapped drop is the player's explicit choice: warn about the material
        // it actually carries, never about a different full material that
        // merely happens to be somewhere in the radius.
        if (preferredDrop != null)
        {
            if (preferredDrop.materialID != -1 &&
                MaterialLimitNotice.IsFull(
                    this.PlayerGeneral.ObjectHelper,
                    (material.material_translation)preferredDrop.materialID))
            {
                int fullId = preferredDrop.materialID;
                // The key includes the material ID, so each full material has its own once-only
                // warning.
                this.PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarningOnce(
                    "material.full." + fullId,
                    () => MaterialLimitNotice.For(
                        this.PlayerGeneral.ObjectHelper,
                        (material.material_translation)fullId,
                        1,
                        null),
                    3f,
                    600f);
            }
            return;
        }

        // Warns about only the first full material found in scan order, then stops.
        for (int index = 0; index < _pickupScan.Count; index++)
        {
            droppedItemInfo drop = _pickupScan[index];
            if (drop == null || drop.materialID == -1)
                continue;
            if (!MaterialLimitNotice.IsFull(
                    this.PlayerGeneral.ObjectHelper,
                    (material.material_translation)drop.materialID))
                continue;
            int fullId = drop.materialID;
            this.PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarningOnce(
                "material.full." + fullId,
                () => MaterialLimitNotice.For(
                    this.PlayerGeneral.ObjectHelper,
                    (material.material_translation)fullId,
                    1,
                    null),
                3f,
                600f);
            return;
        }
    }

    // Drops requested earlier may already have been collected or destroyed.
    // Prune old or destroyed entries only when the set grows, so a normal
    // steady request stream pays no cleanup cost.
    private void RememberPickupRequest(GameObject drop, float now)
    {
        // Pruning starts only above 32 entries; an entry goes when its object is destroyed (Unity
        // compares it equal to null) or is 5 seconds or older, which matches the wait window in
        // SelectPickup.
        if (_pickupRequestedAt.Count > 32)
        {
            // Keys are gathered first because the dictionary cannot be changed while it is being
            // enumerated.
            var stale = new List<GameObject>();
            foreach (var pair in _pickupRequestedAt)
            {
                if (pair.Key == null || now - pair.Value >= 5f)
                    stale.Add(pair.Key);
            }
            foreach (var key in stale)
                _pickupRequestedAt.Remove(key);
        }
        // Adds or overwrites the entry, so requesting the same drop again restarts its 5-second
        // window.
        _pickupRequestedAt[drop] = now;
    }

    public void pickUpNearItem(bool showWarnings = true)
    {
        // Passing showWarnings as false makes the pass automatic: pet-refused drops are skipped
        // and the silent auto-pickup command is used.
        int count = QueryNearbyPickupHits();

        try
        {
            CollectNearbyPickup(count, showWarnings);
        }
        finally
        {
            // Never keep an uncollected drop alive merely because it was scanned.
            System.Array.Clear(this.nearbyPickupHits, 0, count);
        }
    }

    public void pickUpTappedItem(droppedItemInfo preferredDrop)
    {
        int count = QueryNearbyPickupHits();

        try
        {
            CollectNearbyPickup(count, true, preferredDrop);
        }
        finally
        {
            // Never keep an uncollected drop alive merely because it was scanned.
            System.Array.Clear(this.nearbyPickupHits, 0, count);
        }
    }

    private int QueryNearbyPickupHits()
    {
        int count;
        int mask = GetNearbyPickupMask();
        // A completely filled buffer may mean hits were cut off, so it doubles and queries again
        // until some slot is left free; for example, 8 hits in 8 slots grows it to 16 and rescans.
        while ((count = Physics2D.OverlapCircleNonAlloc(
            this.transform.position, 1.0f, this.nearbyPickupHits, mask)) == this.nearbyPickupHits.Length)
        {
            this.nearbyPickupHits = new Collider2D[this.nearbyPickupHits.Length * 2];
        }
        // Clear stale references from the previous tap.
        System.Array.Clear(this.nearbyPickupHits, count,
            this.nearbyPickupHits.Length - count);
        return count;
    }

    private void CollectNearbyPickup(int count, bool showWarnings, droppedItemInfo preferredDrop = null)
    {
        // Only an empty scan with no tapped drop counts as nothing nearby.
        if (count == 0 && preferredDrop == null)
        {
            if (showWarnings)
            {
                this.PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(
                    () => ArmoryLocalizationHelper.LocalizeWithFallback(
                        PickupNothingNearKey,
                        "Nothing to pick up nearby."));
            }
            return;
        }

        string refusal = null;
        bool bagHasRoom = inventoryFreeSpaces() > 0;
        string me = this.PlayerAccountInfo != null ? this.PlayerAccountInfo.PlayerNickname : null;
        int accountLeague = this.PlayerAccountInfo != null
            ? this.PlayerAccountInfo.League
            : 0;
        // Self-found is the lowest bit of League, but the whole League value is passed on, so any
        // nonzero league, self-found or not, turns on PvP protection.
        bool selfFound = (accountLeague & 1) != 0;
        this._pickupScan.Clear();
        for (int i = 0; i < count; i++)
            this._pickupScan.Add(nearbyPickupHits[i].GetComponent<droppedItemInfo>());
        // A tapped row can be outside the small manual scan. Include it in the
        // same policy pass, then turn the selected index back into its
        // original GameObject so only that exact drop is requested.
        if (preferredDrop != null && !this._pickupScan.Contains(preferredDrop))
        {
            this._pickupScan.Add(preferredDrop);
            if (count == 0)
                count = 1;
        }
        bool waitingForReply;
        // Automatic mode is simply the inverse of showWarnings.
        int pick = SelectPickup(
            this._pickupScan,
            this._pickupRequestedAt,
            Time.time,
            bagHasRoom,
            me,
            this.PlayerGeneral._partyID,
            selfFound,
            out refusal,
            out waitingForReply,
            !showWarnings,
            id => MaterialLimitNotice.IsFull(
                this.PlayerGeneral.ObjectHelper,
                (material.material_translation)id),
            accountLeague,
            preferredDrop);
        if (pick >= 0)
        {
            var drop = this._pickupScan[pick];
            bool unlocked = drop.situation == droppedItemInfo.drop_situation.pve_unlocked ||
                drop.situation == droppedItemInfo.drop_situation.pvp_unlocked;
            // Unlocked drops play a different sound from protected ones.
            this.PlayerGeneral.ObjectHelper.trigger_SFX_UI(unlocked ? "drop_item" : "pickup");
            if (showWarnings)
                CmdPickUpItem(drop.gameObject);
            else
                CmdAutoPickUpItem(drop.gameObject);
            // The request time is recorded so the next scans skip this drop for 5 seconds while
            // the server answers.
            RememberPickupRequest(drop.gameObject, Time.time);
            return;
        }

        // Automatic pickup never reaches the manual notices below.
        if (!showWarnings)
        {
            // Automatic pickup stays silent except for a full bag, which is
            // shown at most once per cooldown.
            if (refusal == "ui.inventory.full")
                this.PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarningOnce(
                    refusal, () => LocalizationManager.Localize(refusal), 3f, 600f);
            return;
        }
        // For example, count 3, no pick, refusal "ui.inventory.full" and no pending reply gives
        // "ui.inventory.full" as the notice.
        string notice = ManualTapNoticeKey(count, pick, refusal, waitingForReply);
        if (notice == null)
        {
            // Not a pickup refusal: the tap was presumably intended for a
            // nearby material that is already full, so say that explicitly.
            if (!waitingForReply)
                ShowFullMaterialNoticeOnce(preferredDrop);
            return;
        }

        // The self-found refusal has its own English fallback text, while other keys go straight
        // to LocalizationManager.
        if (notice == PickupRefusalSelfFound)
        {
            this.PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(
                () => ArmoryLocalizationHelper.LocalizeWithFallback(
                    PickupRefusalSelfFound,
                    "Self-found: you can only pick up your own drops"));
            return;
        }
        this.PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarningForKey(
            notice,
            () => LocalizationManager.Localize(notice),
            3f);
    }

    public static string ManualTapNoticeKey(
        int count,
        int pick,
        string refusal,
        bool waitingForReply)
    {
        // An empty scan wins over every other input.
        if (count == 0)
            return PickupNothingNearKey;
        // A successful pick, a pending reply or the lack of any refusal needs no manual notice.
        if (pick >= 0 || waitingForReply || refusal == null)
            return null;
        return refusal;
    }
}
