/*
 * Queues client-side trash marks and item lock toggles and sends them to the server in batches. It
 * also reconciles the server's lock list with lock edits cached per device in PlayerPrefs, and
 * turns trash batch outcomes into notification text. RequestItemLock records edits and schedules
 * FlushTrashMarks, which uses Drain to move pending entries into the sent maps and then issues one
 * command. SetTrashMarks and SetServerLocks apply the server's reply, drop the sent entries it
 * confirms and release the next lock flush. Lock sends go one batch at a time: while lockSent is
 * non-empty, new toggles wait in lockPending until a matching reply arrives or the 15 second
 * ReleaseLockSend timeout fires. The rest wires components, polls for nearby dropped items and
 * checks potion use locally before sending commands.
 */
using Assets.SimpleLocalization;
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Data;
using UnityEngine.Events;

public partial class PlayerInventory : NetworkBehaviour {

    /// <summary>Apply item lock toggles: cache them per device and, once the
    /// server lock list is on, schedule the batched flush.</summary>
    public void RequestItemLock(int[] uids, bool on) {
        // A null or empty array returns before anything is cached, saved or scheduled.
        if (uids == null || uids.Length == 0) { return; }
        foreach (int uid in uids) {
            // deviceLockEdits keeps only the latest state per uid. Before the server lock list is
            // on, edits wait here and SetServerLocks later turns them into pending sends.
            deviceLockEdits[uid] = on;
            if (LockServerOn) { lockPending[uid] = on; }
            // Unlocking drops a queued device-only import, so SetServerLocks won't merge that uid
            // back into the local lock list.
            if (!on) { deviceLocksToImport.Remove(uid); }
        }
        // With no key chosen yet, edits go under the pre-login key. Stored edits are read first so
        // saving doesn't drop them. Because ReadDeviceLockEdits skips uids already present, the
        // edits just made win.
        if (deviceLockEditsKey == null) {
            deviceLockEditsKey = LOCK_EDITS_BEFORE_LOGIN_KEY;
            ReadDeviceLockEdits(deviceLockEditsKey);
        }
        SaveDeviceLockEdits();
        if (!LockServerOn) { return; }
        // Restarting the one second timer folds a burst of clicks into one flush.
        CancelInvoke(nameof(FlushTrashMarks));
        Invoke(nameof(FlushTrashMarks), 1f);
    }

    /// <summary>Flush pending mark and lock toggles in one command (on/off
    /// decided at flush time = latest click wins). Locks wait while an
    /// earlier lock send is still awaiting its outcome.</summary>
    public void FlushTrashMarks() {
        // Cancels any scheduled run, since this call does the work now, as when SendTrashBatch
        // calls it directly.
        CancelInvoke(nameof(FlushTrashMarks));
        // Locks flush only when no earlier lock batch is unconfirmed. Trash marks are never held
        // back.
        bool lockFlushReady = lockSent.Count == 0 && lockPending.Count > 0;
        if (trashPending.Count == 0 && !lockFlushReady) { return; }
        // Drain splits by state. For example, pending {5:true, 7:false} gives on [5] and off [7],
        // and both uids are copied into the sent map.
        int[] trashOn = Drain(trashPending, trashSent, true);
        int[] trashOff = Drain(trashPending, trashSent, false);
        int[] locksOn = lockFlushReady ? Drain(lockPending, lockSent, true) : Array.Empty<int>();
        int[] locksOff = lockFlushReady ? Drain(lockPending, lockSent, false) : Array.Empty<int>();
        // Drain leaves pending untouched, so it is cleared here. Held-back locks stay in
        // lockPending for a later flush.
        trashPending.Clear();
        if (lockFlushReady) {
            lockPending.Clear();
            // If the reply never matches, this timeout clears lockSent so lock sends aren't
            // blocked for good.
            Invoke(nameof(ReleaseLockSend), 15f);
        }
        CmdTrashMarks(trashOn, trashOff, locksOn, locksOff);
    }

    /// <summary>Move pending entries with the wanted state into sent, and
    /// return their uids.</summary>
    private static int[] Drain(Dictionary<int, bool> pending, Dictionary<int, bool> sent, bool on) {
        List<int> uids = new List<int>();
        foreach (KeyValuePair<int, bool> e in pending) {
            if (e.Value != on) { continue; }
            uids.Add(e.Key);
            // A later entry for the same uid overwrites the earlier state in sent.
            sent[e.Key] = on;
        }
        return uids.ToArray();
    }

    /// <summary>Send a trash batch with a fresh request id so delayed
    /// replies from earlier actions are told apart; pending marks are
    /// flushed first. False if one is in flight.</summary>
    public bool SendTrashBatch(int action, int[] uids) {
        // Only one batch may be in flight. Calls return false until PublishTrashResult sees the
        // matching id.
        if (TrashRequestPending != null || uids == null || uids.Length == 0) { return false; }
        // Pending marks and locks go out ahead of the batch command.
        FlushTrashMarks();
        // "N" formats the Guid as 32 hex digits without hyphens.
        TrashRequestPending = Guid.NewGuid().ToString("N");
        CmdTrashBatch(TrashRequestPending, action, uids);
        return true;
    }

    internal void SetTrashMarks(int[] uids, int[] locked = null, bool locksOn = false) {
        // The server's list replaces the local trash set outright, and trashSent is cleared as
        // answered by this reply.
        TrashServerOn = true;
        trashSent.Clear();
        trashUids.Clear();
        if (uids != null) { trashUids.UnionWith(uids); }
        // The lock list is applied only when the reply carries it; a null list counts as empty.
        if (locksOn) { SetServerLocks(locked ?? new int[0]); }
        Inventory.NotifyListsChanged();
    }

    /// <summary>Merge per-device lock edits with the account lock list for
    /// this login, and import device-only locks once per account.</summary>
    private void SetServerLocks(int[] locked) {
        // Returning here leaves LockServerOn false, so the first-login merge runs on a later call.
        if (Inventory == null) { return; }
        HashSet<int> accountLocks = new HashSet<int>(locked);
        string accountRef = GetComponent<PlayerAccountInfo>()?.AccountReferenceText;
        // With no account reference, sentKey stays null: edits keep the pre-login key and no
        // import is done.
        string sentKey = string.IsNullOrEmpty(accountRef) ? null : LOCKS_SENT_PREFIX + accountRef;
        bool editsChanged = false;
        // Runs only on the first server lock list after login, since LockServerOn is set further
        // down.
        if (!LockServerOn) {
            ReadDeviceLockEdits(LOCK_EDITS_BEFORE_LOGIN_KEY);
            // Any pre-login edits mark the cache as changed so they are saved again, under the
            // account key if it was switched.
            editsChanged = deviceLockEdits.Count > 0;
            if (sentKey != null) {
                // Switches to the per-account key and merges its stored edits. Pre-login ones win
                // because they were read first. Deleting the pre-login key stops them carrying
                // over to another login.
                deviceLockEditsKey = LOCK_EDITS_PREFIX + accountRef;
                ReadDeviceLockEdits(deviceLockEditsKey);
                PlayerPrefs.DeleteKey(LOCK_EDITS_BEFORE_LOGIN_KEY);
            }
            foreach (KeyValuePair<int, bool> edit in deviceLockEdits) {
                bool has = accountLocks.Contains(edit.Key);
                if (has == edit.Value) { continue; }
                // Edits that differ from the account become pending. Unlocks always go; locks go
                // only if the item is still held.
                if (!edit.Value || HoldsLockItem(edit.Key)) { lockPending[edit.Key] = edit.Value; }
            }
            // One-time import per account of locally locked uids that the account lacks, that have
            // no edit and that are still held. The done flag is written only once all are
            // confirmed.
            if (sentKey != null && PlayerPrefs.GetInt(sentKey, 0) == 0) {
                deviceLockImportKey = sentKey;
                foreach (int uid in Inventory.locked_items_UID) {
                    if (accountLocks.Contains(uid) || deviceLockEdits.ContainsKey(uid)) { continue; }
                    if (!HoldsLockItem(uid)) { continue; }
                    deviceLocksToImport.Add(uid);
                    lockPending[uid] = true;
                }
            }
        }
        // Drops edits the account now agrees with unless still pending. For example, edit 5:true
        // with 5 in the account list is removed.
        foreach (int uid in new List<int>(deviceLockEdits.Keys)) {
            if (!lockPending.ContainsKey(uid) && accountLocks.Contains(uid) == deviceLockEdits[uid]) {
                editsChanged |= deviceLockEdits.Remove(uid);
            }
        }
        if (editsChanged) { SaveDeviceLockEdits(); }
        if (deviceLockImportKey != null) {
            // The import counts as done once every queued uid appears in the account list. The
            // flag is then saved as 1 and the import is never retried for that account.
            deviceLocksToImport.ExceptWith(accountLocks);
            if (deviceLocksToImport.Count == 0) {
                PlayerPrefs.SetInt(deviceLockImportKey, 1);
                PlayerPrefs.Save();
                deviceLockImportKey = null;
            }
        }
        LockServerOn = true;
        // Sent entries matching the account are confirmed. For example, lockSent {5:true} with 5
        // in the list is removed. Unmatched entries keep lock flushes blocked until they match or
        // the timeout fires.
        foreach (int uid in new List<int>(lockSent.Keys)) {
            if (accountLocks.Contains(uid) == lockSent[uid]) { lockSent.Remove(uid); }
        }
        // Nothing is unconfirmed, so the timeout is cancelled and waiting locks are flushed.
        if (lockSent.Count == 0) {
            CancelInvoke(nameof(ReleaseLockSend));
            SchedulePendingLocks();
        }
        // The local list is the account list plus queued imports, with device edits applied last,
        // so unconfirmed choices already show.
        accountLocks.UnionWith(deviceLocksToImport);
        foreach (KeyValuePair<int, bool> edit in deviceLockEdits) {
            if (edit.Value) { accountLocks.Add(edit.Key); } else { accountLocks.Remove(edit.Key); }
        }
        Inventory.locked_items_UID.Clear();
        Inventory.locked_items_UID.AddRange(accountLocks);
    }

    private void ReleaseLockSend() {
        // On timeout, unconfirmed sends are forgotten so waiting locks can go.
        lockSent.Clear();
        SchedulePendingLocks();
    }

    private void SchedulePendingLocks() {
        if (lockPending.Count == 0) { return; }
        CancelInvoke(nameof(FlushTrashMarks));
        // A zero delay defers the flush through Invoke instead of calling it inline.
        Invoke(nameof(FlushTrashMarks), 0f);
    }

    private bool HoldsLockItem(int uid) {
        // Counts an item as held if it is in the inventory or equipped lists.
        return Inventory.InventoryList.Exists(item => item.itemUniqueID == uid)
            || Inventory.EquippedList.Exists(item => item.itemUniqueID == uid);
    }

    private void ReadDeviceLockEdits(string key) {
        // The format is comma-separated signed uids: positive means locked, negative unlocked.
        // Unparsable entries, 0 and int.MinValue (whose Math.Abs would overflow) are skipped, and
        // uids already present are kept.
        foreach (string entry in PlayerPrefs.GetString(key).Split(',')) {
            if (!int.TryParse(entry, out int signed) || signed == 0 || signed == int.MinValue) { continue; }
            int uid = Math.Abs(signed);
            if (!deviceLockEdits.ContainsKey(uid)) { deviceLockEdits[uid] = signed > 0; }
        }
    }

    private void SaveDeviceLockEdits() {
        if (deviceLockEditsKey == null) { return; }
        // An empty cache deletes the key. Otherwise {5:true, 7:false} is stored as "5,-7".
        if (deviceLockEdits.Count == 0) {
            PlayerPrefs.DeleteKey(deviceLockEditsKey);
        } else {
            List<int> entries = new List<int>(deviceLockEdits.Count);
            foreach (KeyValuePair<int, bool> edit in deviceLockEdits) {
                entries.Add(edit.Value ? edit.Key : -edit.Key);
            }
            PlayerPrefs.SetString(deviceLockEditsKey, string.Join(",", entries));
        }
        PlayerPrefs.Save();
    }

    /// <summary>Publish a batch outcome to listeners and as a notification;
    /// only the reply to the pending request id clears it.</summary>
    internal void PublishTrashResult(string requestId, int action, int done, int failed,
        int refused, string refusedKey, int gold, int[] materialIds, int[] materialAmounts) {
        // Late replies with other ids are still published but don't clear the pending request.
        if (requestId == TrashRequestPending) { TrashRequestPending = null; }
        // Null arrays are replaced so listeners and the formatter can read lengths safely.
        materialIds = materialIds ?? new int[0];
        materialAmounts = materialAmounts ?? new int[0];
        TrashResultReceived?.Invoke(action, done, failed, refused, refusedKey, gold, materialIds, materialAmounts);
        string line = TrashResultText(action, done, failed, refused, refusedKey, materialIds, materialAmounts);
        if (line.Length > 0) {
            PlayerGeneral?.ObjectHelper?.NotificationHandler?.UpdateLocalizedInfo(() => line);
        }
    }

    public static string TrashResultText(int action, int done, int failed, int refused, string refusedKey,
        int[] materialIds, int[] materialAmounts) {
        string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
        List<string> parts = new List<string>();
        // The salvage text appears when any item was processed, even if every one failed.
        if (action == (int)InventoryTrashAction.Salvage && done + failed > 0) {
            parts.Add(string.Format(L("ui.items.trash.result.salvage", "Salvaged {0}."), done));
            if (failed > 0) { parts.Add(string.Format(L("ui.items.trash.result.failed", "Failed {0}."), failed)); }
            // Pairs ids with amounts by index and stops at the shorter array.
            for (int i = 0; i < materialIds.Length && i < materialAmounts.Length; i++) {
                // A negative id marks pieces. The sign is stripped for the name lookup, so id -3
                // with amount 4 uses the pieces format with 4 and material 3's name.
                int materialId = Math.Abs(materialIds[i]);
                string materialName = L("material.name." + materialId, ((material.material_translation)materialId).ToString());
                parts.Add(materialIds[i] < 0 ? string.Format(L("ui.items.trash.result.ore_pieces", "+{0} {1} pieces"), materialAmounts[i], materialName)
                    : "+" + materialAmounts[i] + " " + materialName);
            }
        } else if (action == (int)InventoryTrashAction.Destroy && done > 0) {
            parts.Add(string.Format(L("ui.items.trash.result.destroy", "Destroyed {0}."), done));
        }
        if (refused > 0) {
            parts.Add(string.Format(L("ui.items.trash.result.refused", "{0} kept."), refused));
            // The reason is added only when its key localizes to non-empty text.
            string reason = string.IsNullOrEmpty(refusedKey) ? string.Empty : L(refusedKey, string.Empty);
            if (reason.Length > 0) { parts.Add(reason); }
        }
        // Returns an empty string when nothing applies, such as Destroy with done 0 and refused 0;
        // the caller then shows no notification.
        return string.Join(" ", parts);
    }

    public long RecoveringGold { get; private set; }

    [Command]
    public void CmdWeave(string attemptId, int recipeId, int amount) {
    }

    [Command]
    public void CmdCraftLoom(string orderId, int itemId, int amount, int cloth) {
    }

    [Command]
    public void CmdUseWorldCraftFeedback() {
    }

    [Command]
    public void CmdStopWorldCraft(int skill) {
    }

    public void UseWorldCraftFeedback() {
        // A null PlayerGeneral counts as the feature being off.
        if (PlayerGeneral?.FeatureOn("world_craft_feedback_v1") == true) { CmdUseWorldCraftFeedback(); }
    }

    public void StopWorldCraft(ProfessionSkill skill) {
        if (PlayerGeneral?.FeatureOn("world_craft_feedback_v1") == true) { CmdStopWorldCraft((int)skill); }
    }

    [Command]
    public void CmdDeliverOrbs(int npcId) {
    }

    [Command]
    public void CmdDeliverTotemOrbs(string town) {
    }

    void Awake() {
        PlayerGeneral = GetComponent<PlayerGeneral>();
        PlayerGuild   = GetComponent<PlayerGuild>();
        ItemDatabase  = GameObject.Find("LootManager").GetComponent<ItemDatabase>();
        PlayerFriendsController = GetComponent<PlayerFriendsController>();
    }

    // Use this for initialization
    void Start() {
        // These references are set only on the local player. UsePotion falls back when PlayerStats
        // is null.
        if (isLocalPlayer) {
            Inventory.PlayerStats = GetComponent<PlayerStats>();
            Inventory.PlayerInventory = GetComponent<PlayerInventory>();
            PlayerAccountInfo = GetComponent<PlayerAccountInfo>();
            PlayerStats = GetComponent<PlayerStats>();
            PlayerBuyingFromNPC = GetComponent<PlayerBuyingFromNPC>();
        }
    }

    private static int GetNearbyPickupMask() {
        // The layer mask is looked up once and cached in static fields.
        if (!nearbyPickupMaskInitialized) {
            NearbyPickupMask = LayerMask.GetMask("droppedItem");
            nearbyPickupMaskInitialized = true;
        }
        return NearbyPickupMask;
    }

    // Update is called once per frame; nearby items are probed every 0.25s.
    void Update() {
        if (!isLocalPlayer || Time.time < nextNearbyPickup) { return; }
        // The timer is advanced before the checks below, so probes stay 0.25 s apart even while
        // dead.
        nextNearbyPickup = Time.time + 0.25f;
        if (PlayerStats == null || PlayerStats.CurrentHP <= 0f || PlayerGeneral.ObjectHelper == null) { return; }
        // The walk-to target is picked up once within one unit and when the loot action is ready.
        // It is cleared first so it isn't retried.
        if (WalkToDrop != null && Vector2.Distance(transform.position, WalkToDrop.transform.position) <= 1f && PlayerGeneral.ObjectHelper.ActionReady("loot")) {
            droppedItemInfo DroppedItem = WalkToDrop;
            WalkToDrop = null;
            PlayerGeneral.ObjectHelper.pickUpTapped(DroppedItem);
            return;
        }
        // With this HUD setting at 1, only the walk-to pickup above runs.
        if (PlayerPrefs.GetInt("hud.loot.button", 0) == 1) { return; }
        // Probes a 0.5 radius on the droppedItem layer.
        if (Physics2D.OverlapCircle(transform.position, 0.5f, GetNearbyPickupMask()) != null) {
            PlayerGeneral.ObjectHelper.pickUpWithWarnings(false);
        }
    }

    public override void OnStartLocalPlayer() {
        // PlayerConditions is set only for the local player; UsePotion reads it.
        PlayerConditions = GetComponent<PlayerConditions>();
    }

    public void deleteItem(int itemUID) {
        CmdDeleteInventoryItem(itemUID);
    }

    public void EmptyInventory() {
        Inventory.NotifyListsChanged();
    }

    public IEnumerator delayed_itemDraw() {
        yield return new WaitForSeconds(0.1f);
        searchItemInDB_andDrawIn_Inventory();
        // Clearing the field after the draw lets the next delayed draw be started.
        _delayedItemDrawCoroutine = null;
    }

    // searches the item in DB and draws it in the inventory
    private void searchItemInDB_andDrawIn_Inventory() {
        Inventory.NotifyListsChanged();
    }

    public void offerItemToTrade(InventoryItem InventoryItem, Item Item) {
        // Without a server offer, nothing is counted, recorded or sent.
        if (!HasServerOffer) { return; }
        number_of_offered_items += 1;
        TradePanelController.RecordOffer(this, InventoryItem, false);
        SendOfferItem(InventoryItem.itemUniqueID);
    }

    public void RefreshBoundBadgesForSeasonChange(int currentSeason) {
        Inventory.NotifyListsChanged();
    }

    /// <summary>Client entry: validates eligibility locally, then asks the server.</summary>
    public void UsePotion(Item.UseAs potionType) {
        ObjectHelper objectHelper = PlayerGeneral.ObjectHelper;
        // The cooldown is checked first, so nothing else runs while it is active.
        if (!objectHelper.ActionReady(ObjectHelper.PotionCooldownKey(potionType))) { return; }

        // Stats come from the cached field, then PlayerGeneral, then the component. The player
        // counts as dead at HP 0 or below, or when PlayerDeath says so.
        PlayerStats ps = PlayerStats != null ? PlayerStats : PlayerGeneral.PlayerStats;
        if (ps == null) { TryGetComponent(out ps); }
        if ((ps != null && ps.CurrentHP <= 0f) || (TryGetComponent(out PlayerDeath death) && death.isPlayerDead)) {
            objectHelper.NotificationHandler?.UpdateLocalizedWarningShortOnce("ui.potion.use.dead", () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.potion.use.dead", "You cannot use potions while dead."), 3f);
            return;
        }

        // Picks the first equipped item whose database entry has this use type. Null slots and
        // unknown ids are skipped.
        InventoryItem equipped = Inventory.EquippedList.FirstOrDefault(x => {
            if (x == null) { return false; }
            Item resolved = ItemDatabase.FetchItemByID(x.itemID);
            return resolved != null && resolved.useAs == potionType;
        });
        if (equipped == null) {
            objectHelper.NotificationHandler.UpdateLocalizedWarningShortOnce("ui.potion.none.equipped", () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.potion.none.equipped", "No potion equipped in this slot."), 3f);
            return;
        }
        // Durability serves as the charge count here.
        if (equipped.itemDurability <= 0) {
            objectHelper.NotificationHandler.UpdateLocalizedWarningShortOnce("ui.potion.no.charges", () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.potion.no.charges", "This potion has no charges left. It refills over time."), 3f);
            return;
        }
        if (PlayerConditions.potion_blocked) {
            objectHelper.NotificationHandler.UpdateLocalizedWarningShortOnce("ui.potion.use.blocked", () => LocalizationManager.Localize("ui.potion.use.blocked"), 3f);
            return;
        }

        Item itemSO = ItemDatabase.FetchItemByID(equipped.itemID);
        // The cooldown starts locally before the command, and the command carries the item id
        // rather than the unique id.
        objectHelper.StartPotionCooldown(potionType, itemSO.UseCoolDown, true);
        CmdUseConsumible(itemSO.ItemID);
    }

    [Command]
    public void CmdUseConsumible(int ItemID) {
    }

    [Command]
    public void CmdUseConsumibleBulk(int itemUniqueID, int requestedCount) {
    }

    [Command]
    private void CmdDeleteInventoryItem(int itemUID) {
    }

    [Command]
    private void CmdModifyLastItem() {
    }

    [Command]
    private void CmdAddItemToInv() {
    }

    ///<summary> Command(request full data from server back to player!)</summary>
    [Command]
    private void CmdRequestWholeInventory() {
    }

    [Command]
    private void CmdPickUpItem(GameObject pickingUpThisItem) {
    }

    [Command]
    private void CmdAutoPickUpItem(GameObject pickingUpThisItem) {
    }

    [Command]
    public void CmdUseSatchel(int uid)
    {
    }

    [Command]
    public void CmdUseExpansion(int uid)
    {
    }

    [Command]
    public void CmdCraftExpansion(int itemId) {
    }

    [Command]
    public void CmdPackBundle(int itemId, int cloth) {
    }

    [Command]
    public void CmdInvActions(int itemUID, string cmd, int meta) {
    }

    [Command]
    public void CmdInvMassSell(int[] itemUID) {
    }

    [Command]
    public void CmdEquipmentActions(int itemUID, string cmd) {
    }
}
