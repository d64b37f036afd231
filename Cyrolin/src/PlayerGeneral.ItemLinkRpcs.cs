/*
 * Handles server-to-owner RPCs on the client: party loot announcements, debug chat lines,
 * off-screen enemy direction indicators, syncs of titles, skins and armory data, and item-link
 * mint and lookup answers. Item-link party announcing takes two steps: TargetInformPartyChatOfItem
 * stores the picked-up item in _pendingPartyAnnounceItems under its unique id and asks the server
 * for a code, then TargetItemLinkPartyAnnounceResult takes that entry back out and posts the party
 * line. Byte-array payloads are read with BinaryFormatter bound to GameDataBinder, and any
 * exception is logged and swallowed. TargetItemLinkData reads and resets the pendingItemLinkSource
 * and cancelledItemLinkPreview fields on every call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mirror;
using UnityEngine.SceneManagement;
using Assets.SimpleLocalization;
using Firebase.Auth;
using UnityEngine.Networking;
using Newtonsoft.Json;
using JsonException = Newtonsoft.Json.JsonException;

public partial class PlayerGeneral : NetworkBehaviour
{
    /// <summary>
    /// Only acts while in a party and only for the "pickup" action. It scans the inventory for the
    /// first entry with this unique id; if none matches, nothing is stored and no request goes out.
    /// </summary>
    [TargetRpc]
    protected void TargetInformPartyChatOfItem(NetworkConnection target, string action, int itemuid)
    {
        if (_partyID != string.Empty)
        {
            if(action  == "pickup")
            {
                
                for (int i = 0; i < PlayerInventory.Inventory.InventoryList.Count; i++)
                {
                    if (PlayerInventory.Inventory.InventoryList[i].itemUniqueID == itemuid )
                    {
                        InventoryItem item = PlayerInventory.Inventory.InventoryList[i];

                        // Stash the item so TargetItemLinkPartyAnnounceResult can splice
                        // the mint code into the party chat suffix.
                        PrunePendingPartyAnnounceItems();
                        // Indexer assignment replaces any earlier pending entry for the same uid
                        // instead of throwing, so a repeat pickup before the answer arrives keeps
                        // only the newest item and time.
                        _pendingPartyAnnounceItems[itemuid] = (item, Time.time);
                        // The request is sent after the entry is stored because the answer handler
                        // drops any answer that has no pending entry.
                        CmdRequestItemLinkForPartyAnnounce(itemuid);
                        break;
                    }
                }
            }

        }
    }

    [TargetRpc]
    protected void TargetSendToChatDebug(NetworkConnection target, string msg)
    {
     // The message goes both to ChatNoticeReceived subscribers and into chat with sender
     // "DebugServer" on the "system" channel.
     ChatNoticeReceived?.Invoke(msg);
        this.ObjectHelper.IRC_engine.injectChat_text(msg, "DebugServer", "system");
    }
    
    /// <summary>
    /// Indicators are pooled in activeIndicators, which only grows. Each call reuses slots from
    /// index 0 and hides the rest. Example: 5 pooled, 3 positions with one too close, so slots 0
    /// and 1 are shown and slots 2 to 4 are hidden.
    /// </summary>
    [TargetRpc]
    public void TargetUpdateEnemyPositions(NetworkConnection target, List<Vector2> enemyPositions)
{
    // If no enemies, hide all indicators and return
    if (enemyPositions == null || enemyPositions.Count == 0)
    {
        // A null or empty list hides every pooled indicator but keeps it for later reuse.
        foreach (var indicator in activeIndicators)
        {
            indicator.SetActive(false);
        }
        return;
    }
    
    Vector3 playerPos = transform.position;
    int indicatorCount = 0;
    
    // Update or create indicators for each enemy position
    foreach (Vector2 enemyPos in enemyPositions)
    {
        // The enemy takes the player's z, so distance and direction are measured in the x/y plane
        // only.
        Vector3 enemyPos3D = new Vector3(enemyPos.x, enemyPos.y, playerPos.z);
        
        // Skip enemies that are too close
        if (Vector3.Distance(playerPos, enemyPos3D) < minIndicatorDistance)
        {
            // Skipped enemies use no pool slot, because indicatorCount only advances after an
            // indicator is placed.
            continue;
        }

        // Calculate direction from player to enemy
        Vector3 direction = (enemyPos3D - playerPos).normalized;
        
        // Get or create indicator
        GameObject indicator;
        if (indicatorCount < activeIndicators.Count)
        {
            indicator = activeIndicators[indicatorCount];
            indicator.SetActive(true);
        }
        else
        {
            // New indicators are parented to the player's transform and added to the pool so later
            // calls reuse them.
            indicator = Instantiate(indicatorPrefab, transform);
            activeIndicators.Add(indicator);
        }
        
        // Configure indicator
        SpriteRenderer sr = indicator.GetComponent<SpriteRenderer>();
        // Places the indicator on a circle around the player. Example: player at (0,0), enemy at
        // (3,4), indicatorRadius 2 gives direction (0.6,0.8) and position (1.2,1.6).
        Vector3 indicatorPos = playerPos + direction * indicatorRadius;
        
        // Position the indicator
        indicator.transform.position = indicatorPos;
        
        // Make the indicator point toward the enemy
        indicator.transform.rotation = Quaternion.LookRotation(Vector3.forward, direction);
        
        // Set visuals
        sr.color = indicatorColor;
        
        // Cancel any existing hide invocation
        CancelInvoke("HideIndicator");
        
        // Set timer to hide it if no new updates arrive
        Invoke("HideIndicator", indicatorDuration);
        
        // The cancel and reschedule above run once per shown indicator, so only one HideIndicator
        // call stays pending, and its timer restarts at indicatorDuration on each update that
        // shows at least one indicator.
        indicatorCount++;
    }
    
    // Deactivate any unused indicators
    for (int i = indicatorCount; i < activeIndicators.Count; i++)
    {
        // Hides every slot past the last one used in this update.
        activeIndicators[i].SetActive(false);
    }
}

[TargetRpc]
public void TargetSyncTitles(NetworkConnection target, Byte[] titleDataBytes)
{
    try
    {
        using (MemoryStream stream = new MemoryStream(titleDataBytes))
        {
            BinaryFormatter formatter = new BinaryFormatter { Binder = new GameDataBinder() };
            // If Deserialize throws, titleData keeps its old value. If the payload is another
            // type, the `as` cast stores null, and that null is still passed to both panels.
            this.titleData = formatter.Deserialize(stream) as PlayerTitleData;

            // Each panel is updated only when its singleton exists, so a closed or unloaded panel
            // is skipped without error.
            if (TitlesPanelController.Instance != null)
            {
                TitlesPanelController.Instance.UpdateTitleData(titleData);
            }

            if (TitleShopController.Instance != null)
            {
                TitleShopController.Instance.UpdateTitleData(titleData);
            }
        }
    }
    catch (Exception ex)
    {
        Debug.LogError("[PlayerGeneral] Error deserializing title data: " + ex.Message);
    }
}

[TargetRpc]
public void TargetSyncSkins(NetworkConnection target, Byte[] skinDataBytes)
{
    try
    {
        using (MemoryStream stream = new MemoryStream(skinDataBytes))
        {
            BinaryFormatter formatter = new BinaryFormatter { Binder = new GameDataBinder() };
            this.skinBookData = formatter.Deserialize(stream) as PlayerSkinBookData;

            // LaunchRelease gets the server's limited-time rows before SkinSaleClock reads them.
            // Both calls are skipped on a null result, but the panel below still receives that
            // null.
            if (skinBookData != null) LaunchRelease.ApplyServerRows(skinBookData.activeLimitedTimeEntries);

            // Pin SkinSaleClock to the server's list of limited-time entries.
            if (skinBookData != null) SkinSaleClock.Read(skinBookData.activeLimitedTimeEntries);

            if (SkinBookPanelController.Instance != null)
            {
                SkinBookPanelController.Instance.UpdateSkinData(skinBookData);
            }
        }
    }
    catch (Exception ex)
    {
        Debug.LogError("[PlayerGeneral] Error deserializing skin data: " + ex.Message);
    }
}

// Armory: full loadout packet
[TargetRpc]
public void TargetSyncLoadouts(NetworkConnection target, Byte[] data)
{
    try
    {
        using (MemoryStream stream = new MemoryStream(data))
        {
            BinaryFormatter formatter = new BinaryFormatter { Binder = new GameDataBinder() };
            armoryData = formatter.Deserialize(stream) as ArmoryPlayerData;
            // Statuses are revalidated after armoryData is replaced and before the panel is told,
            // so the panel's refresh works from the new data.
            ArmoryLoadoutStatusHelper.RevalidateLoadoutStatuses(null);
            ArmoryPanelController.Instance?.OnLoadoutSyncReceived();
            ArmoryPanelController.Instance?.RefreshUI();
        }
    }
    catch (Exception ex)
    {
        Debug.LogError("[ERROR][" + gameObject.scene.name + "][PlayerGeneral][TargetSyncLoadouts] Error deserializing armory data: " + ex.Message);
    }
}

// Armory: build share - put the loadout link into the chat draft
[TargetRpc]
public void TargetShareBuildResult(NetworkConnection target, string hash)
{
    // The panel is notified before the hash check, so it hears back on both the success and the
    // failure path.
    ArmoryPanelController.Instance?.OnShareBuildResultReceived();
    if (string.IsNullOrWhiteSpace(hash))
    {
        Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerGeneral][TargetShareBuildResult] Received empty snapshot hash — cannot generate link");
        if (ObjectHelper != null && ObjectHelper.NotificationHandler != null)
        {
            ObjectHelper.NotificationHandler.UpdateLocalizedWarningsTimed(() => LocalizationManager.Localize("ui.notice.build.failed"), 2f);
        }
        return;
    }

    // Example: hash "ab12" gives "#loadout@ab12#".
    string linkText = "#loadout@" + hash + "#";

    // ChatPanelController.Instance is used only after TryOpen succeeds. Otherwise the user gets a
    // "chat missing" warning and the link is dropped.
    if (ObjectHelper != null && ChatPanelController.TryOpen(ObjectHelper.IRC_UI))
    {
        ChatPanelController.Instance.SetDraft(linkText, true);
        if (ObjectHelper.NotificationHandler != null)
        {
            ObjectHelper.NotificationHandler.UpdateLocalizedInfoTimed(() => LocalizationManager.Localize("ui.notice.build.added"), 1.5f);
        }
    }
    else
    {
        Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerGeneral][TargetShareBuildResult] Chat UI not available, cannot add build link");
        if (ObjectHelper != null && ObjectHelper.NotificationHandler != null)
        {
            ObjectHelper.NotificationHandler.UpdateLocalizedWarningsTimed(() => LocalizationManager.Localize("ui.notice.build.chatmissing"), 2f);
        }
    }
}

// Armory: snapshot data to populate the viewer UI
[TargetRpc]
public void TargetSnapshotData(NetworkConnection target, Byte[] data)
{
    // A null or empty payload goes straight to the viewer's failure state without deserializing.
    if (data == null || data.Length == 0)
    {
        // Empty payload = the server could not load the snapshot.
        BuildViewerController.Instance?.ShowPendingInspectionFailure();
        return;
    }

    try
    {
        using (MemoryStream stream = new MemoryStream(data))
        {
            BinaryFormatter formatter = new BinaryFormatter { Binder = new GameDataBinder() };
            // A payload of another type becomes null through `as` and is still passed to
            // ShowSnapshot.
            ArmorySnapshotData snapshot = formatter.Deserialize(stream) as ArmorySnapshotData;
            if (BuildViewerController.Instance != null)
            {
                BuildViewerController.Instance.ShowSnapshot(snapshot);
            }
            else
            {
                Debug.LogError("[ERROR][" + gameObject.scene.name + "][PlayerGeneral][TargetSnapshotData] BuildViewerController.Instance is null — is the BuildViewer GameObject in the scene?");
            }
        }
    }
    catch (Exception ex)
    {
        Debug.LogError("[ERROR][" + gameObject.scene.name + "][PlayerGeneral][TargetSnapshotData] Error deserializing armory snapshot: " + ex.Message);
    }
}

// Item Linking: mint result for our own item. Puts a `#itemref@CODE#`
// link into the chat draft.
[TargetRpc]
public void TargetItemLinkResult(NetworkConnection target, int itemUniqueID, string code)
{
    // The inventory gets the result before the empty-code check, so it is told about refused mints
    // as well.
    ObjectHelper?.Inventory?.OnItemLinkMintResult(itemUniqueID, code);

    if (string.IsNullOrWhiteSpace(code))
    {
        Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerGeneral][TargetItemLinkResult] Received empty item link code — mint refused (ownership/rate-limit/DB failure)");
        if (ObjectHelper != null && ObjectHelper.NotificationHandler != null)
        {
            ObjectHelper.NotificationHandler.UpdateLocalizedWarningsTimed(() => LocalizationManager.Localize("ui.itemlink.error.create_failed"), 2f);
        }
        return;
    }

    // Example: code "K9X" gives "#itemref@K9X#".
    string linkText = "#itemref@" + code + "#";

    if (ObjectHelper != null && ChatPanelController.TryOpen(ObjectHelper.IRC_UI))
    {
        ChatPanelController.Instance.SetDraft(linkText, true);
        if (ObjectHelper.NotificationHandler != null)
        {
            ObjectHelper.NotificationHandler.UpdateLocalizedInfoTimed(() => LocalizationManager.Localize("ui.itemlink.success.added_to_chat"), 1.5f);
        }
    }
    else
    {
        Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerGeneral][TargetItemLinkResult] Chat UI not available, cannot add item link");
        if (ObjectHelper != null && ObjectHelper.NotificationHandler != null)
        {
            ObjectHelper.NotificationHandler.UpdateLocalizedWarningsTimed(() => LocalizationManager.Localize("ui.itemlink.error.chat_unavailable"), 2f);
        }
    }
}

// Whisper variant - send the #itemref@ link as a whisper to the vendor.
[TargetRpc]
public void TargetItemLinkWhisperResult(NetworkConnection target, string code, string vendorNickname)
{
    // On a refused mint the user sees the create-failed warning and no whisper is sent.
    if (string.IsNullOrWhiteSpace(code))
    {
        Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerGeneral][TargetItemLinkWhisperResult] Received empty item link code for vendor=" + vendorNickname + " — mint refused");
        if (ObjectHelper != null && ObjectHelper.NotificationHandler != null)
        {
            ObjectHelper.NotificationHandler.UpdateLocalizedWarningsTimed(() => LocalizationManager.Localize("ui.itemlink.error.create_failed"), 2f);
        }
        return;
    }

    string linkText = "#itemref@" + code + "#";

    if (PlayerInventory != null && PlayerInventory.PlayerFriendsController != null)
    {
        // whispToPlayer takes one string with the vendor nickname first, then a space, then the
        // link, e.g. "Vendor1 #itemref@K9X#".
        string msg = vendorNickname + " " + linkText;
        PlayerInventory.PlayerFriendsController.whispToPlayer(msg);
    }
    else
    {
        Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerGeneral][TargetItemLinkWhisperResult] PlayerFriendsController not available, cannot compose whisper");
    }
}

// Party-announce variant - splice the #itemref@ link into a party chat
// line. Requested from TargetInformPartyChatOfItem.
[TargetRpc]
public void TargetItemLinkPartyAnnounceResult(NetworkConnection target, int itemUniqueID, string code)
{
    // A missing entry means the answer was already used or the entry was pruned, so the answer is
    // logged and dropped.
    if (_pendingPartyAnnounceItems == null
        || !_pendingPartyAnnounceItems.TryGetValue(itemUniqueID, out var pending))
    {
        Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerGeneral][TargetItemLinkPartyAnnounceResult] No pending announce found for itemUniqueID=" + itemUniqueID + " (already delivered or evicted as stale)");
        return;
    }

    // The entry is removed before the party and guest checks, so it is used up even when no
    // message is sent.
    _pendingPartyAnnounceItems.Remove(itemUniqueID);
    InventoryItem item = pending.Item1;

    // Party may have been disbanded while the mint was in flight - bail cleanly.
    if (_partyID == string.Empty)
    {
        return;
    }

    // Locked guest sessions don't announce.
    if (GuestAccount.IsSessionLocked(ObjectHelper))
    {
        return;
    }

    // Degrade to the plain item id when the mint was refused so the
    // party message still goes out.
    string suffix;
    if (!string.IsNullOrWhiteSpace(code))
    {
        suffix = "#itemref@" + code + "#";
    }
    else
    {
        Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerGeneral][TargetItemLinkPartyAnnounceResult] Mint refused for itemUniqueID=" + itemUniqueID + " — degrading to plain item name");
        // Example: a refused mint for itemID 42 gives the suffix "id:42".
        suffix = "id:" + item.itemID;
    }

    // Example: code "K9X" gives "$$ui.loot.party.picked.up|#itemref@K9X#", which is sent on
    // PartyChatChannel.
    string partyMsg = "$$ui.loot.party.picked.up" + "|" + suffix;
    ObjectHelper.IRC_UI.Send_to_chat(partyMsg, filter: false, overrideAllowToTalk: false, ircchannel: PartyChatChannel, freesend: true);
}

// Injects a party pickup line into the party chat with the picker as sender.
[TargetRpc]
protected void TargetPartyPickupAnnounce(NetworkConnection target, string picker, string item)
{
    // Nothing is injected when ServerPartyPickupLine returns null, when there is no party, or when
    // the picker name is empty.
    string built = IRC_poller.ServerPartyPickupLine(item);
    if (built == null || string.IsNullOrEmpty(_partyID) || string.IsNullOrEmpty(picker))
    {
        return;
    }

    ObjectHelper.IRC_engine.injectChat_text(built, picker, PartyChatChannel);
}
    // Per-code answer for item links: resolves the code into a name and
    // rarity color for the chat embeds that match the code.
    [TargetRpc]
    protected void TargetItemLinkName(NetworkConnection target, string code, int itemId, int itemUpgrade, int modCount, int enchants)
    {
        // The color stays null when itemId is not positive or no inventory is reachable. The
        // answer still goes to ItemLinkNames, so the waiting embeds get their reply.
        string color = (itemId > 0 && ObjectHelper?.Inventory != null)
            ? ObjectHelper.Inventory.getItemRarityColor(itemUpgrade, modCount, itemId)
            : null;
        ItemLinkNames.OnAnswer(code, itemId, color, itemUpgrade, enchants);
    }

    // Per-code answer for item link marks (upgrade, mods, enchants, temper,
    // smith lock and quality).
    [TargetRpc]
    protected void TargetItemLinkMarks(
        NetworkConnection target, string code, int itemId, int itemUpgrade, int modCount, int enchants,
        int temperHits, bool smithLocked, int quality)
    {
        // Uses the same color rule as TargetItemLinkName. The marks answer also carries modCount,
        // temper hits, smith lock and quality.
        string color = (itemId > 0 && ObjectHelper?.Inventory != null)
            ? ObjectHelper.Inventory.getItemRarityColor(itemUpgrade, modCount, itemId)
            : null;
        ItemLinkNames.OnMarksAnswer(code, itemId, color, itemUpgrade, modCount, enchants, temperHits, smithLocked, quality);
    }

    // Item Links: server -> owner only. Opens the item description for the
    // item snapshot behind a resolved link.
    [TargetRpc]
    protected void TargetItemLinkData(NetworkConnection target, Byte[] data)
    {
        // Both pending fields are read and reset first, so each reply uses up the preview state
        // once. A cancelled preview or a missing source rect discards the payload.
        Rect? source = pendingItemLinkSource;
        pendingItemLinkSource = null;
        bool cancelled = cancelledItemLinkPreview;
        cancelledItemLinkPreview = false;
        if (cancelled || !source.HasValue)
        {
            return;
        }

        // An empty payload means the server could not resolve the link, and the user is shown a
        // "no longer available" error.
        if (data == null || data.Length == 0)
        {
            ObjectHelper?.IRC_UI?.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.itemlink.error.gone",
                "This item link is no longer available."));
            return;
        }

        try
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                BinaryFormatter formatter = new BinaryFormatter { Binder = new GameDataBinder() };
                ArmorySnapshotData snapshot = formatter.Deserialize(stream) as ArmorySnapshotData;
                if (snapshot == null || snapshot.items == null || snapshot.items.Count == 0)
                {
                    Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerGeneral][TargetItemLinkData] Snapshot deserialized to no items — cannot open item panel");
                    ObjectHelper?.IRC_UI?.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback(
                        "ui.itemlink.error.gone",
                        "This item link is no longer available."));
                    return;
                }

                // Only the first snapshot item is shown. Any later items are ignored.
                ArmorySnapshotItem d = snapshot.items[0];

                Item ii = ObjectHelper.ItemDatabase.FetchItemByID(d.itemId);
                if (ii == null)
                {
                    Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerGeneral][TargetItemLinkData] itemId=" + d.itemId + " no longer exists in ItemDatabase");
                    ObjectHelper?.IRC_UI?.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback(
                        "ui.itemlink.error.item_gone",
                        "This item no longer exists."));
                    return;
                }

                List<int> mods = new List<int>();
                // Mods are a comma list in which "0" or empty means none. Unparsable or
                // non-positive parts are skipped, e.g. "12,0,x,7" gives [12,7].
                if (!string.IsNullOrEmpty(d.itemMods) && d.itemMods != "0")
                {
                    string[] modParts = d.itemMods.Split(',');
                    for (int i = 0; i < modParts.Length; i++)
                    {
                        int modId;
                        if (int.TryParse(modParts[i], out modId) && modId > 0)
                        {
                            mods.Add(modId);
                        }
                    }
                }

                // Rebuilds an InventoryItem from the snapshot fields and sets unknownSellPrice on
                // it. A null metadata string becomes empty.
                InventoryItem snapshotItem = new InventoryItem(d.itemId, 0, mods, d.itemUpgrade,
                    100, d.itemEnchants,
                    d.itemQuality, d.itemElemental, d.itemMetaData ?? string.Empty)
                {
                    unknownSellPrice = true
                };

                // The source rect taken from pendingItemLinkSource is handed to the description
                // bridge before the description is opened.
                ItemDescriptionBridge.SetChatPreviewSource(source.Value);
                ObjectHelper.Inventory.showItemDescription(ii, 0, Inventory.itemLocation.itemLinking, snapshotItem);
            }
        }
        catch (Exception ex)
        {
            // Any deserialization or build error ends in the same "no longer available" message as
            // an empty payload.
            Debug.LogError("[ERROR][" + gameObject.scene.name + "][PlayerGeneral][TargetItemLinkData] Error deserializing item link snapshot: " + ex.Message);
            ObjectHelper?.IRC_UI?.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.itemlink.error.gone",
                "This item link is no longer available."));
        }
    }

    // Armory: async equip result code + UI status update
    [TargetRpc]
    public void TargetEquipLoadoutResult(NetworkConnection target, int resultCode, string missingSlotsCsv)
    {
        // The int is cast to the enum without a range check, so an unknown code reaches
        // ShowEquipResult as a raw enum value.
        ArmoryEquipResult result = (ArmoryEquipResult)resultCode;
        ArmoryPanelController.Instance?.ShowEquipResult(result, missingSlotsCsv);
        ArmoryPanelController.Instance?.RefreshUI();
    }

    // Auto-infusion attempt summary.
    [TargetRpc]
    public void TargetPotionInfusionAttemptResult(
        NetworkConnection target, bool success, int matchCount, string payload)
    {
        // The user message is built here for the log, and built again through the lambda when the
        // panel asks for it.
        string userMessage = BuildPotionInfusionAttemptUserMessage(success, matchCount, payload);
        string technicalDetails = BuildPotionInfusionTechnicalDetails(success, matchCount, payload);
        string debugMessage = userMessage + " " + technicalDetails;
        // Success is logged as info and failure as a warning, each with the user text followed by
        // the technical details.
        if (success)
        {
            Debug.Log("[INFO][" + gameObject.scene.name + "][PlayerGeneral][TargetPotionInfusionAttemptResult] " + debugMessage);
        }
        else
        {
            Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][PlayerGeneral][TargetPotionInfusionAttemptResult] " + debugMessage);
        }

        // Forward the result to the infusion panel.
        PotionInfusionPanelController.ForwardInfusionAttemptResult(
            success,
            () => BuildPotionInfusionAttemptUserMessage(success, matchCount, payload));
    }
}
