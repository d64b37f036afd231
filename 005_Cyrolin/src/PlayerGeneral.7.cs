using Cyrolin.UI.Hud;
using Mirror;
using System;
using UnityEngine;

public partial class PlayerGeneral : NetworkBehaviour
{
    /// <summary>
    /// Every Target and Rpc method here writes its arguments in parameter order, and the receiving
    /// side reads them back in that same order. The signature string and the hash identify the
    /// method, so changing a parameter means changing the writes, the string and the hash together.
    /// Channel 0 is Mirror's reliable channel, so these messages are not dropped or reordered. The
    /// writer is returned to the pool only after the send.
    /// </summary>
    [TargetRpc] public void TargetPartyPickupAnnounce(NetworkConnection target, string picker,string item)
    {
        var w = NetworkWriterPool.Get();
        w.WriteString(picker);
        w.WriteString(item);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetPartyPickupAnnounce(Mirror.NetworkConnection,System.String,System.String)", 2021735511, w, 0);
        NetworkWriterPool.Return(w);
    }
    /// <summary>
    /// The cancel flag is set only while a preview request is outstanding. The chat preview is
    /// hidden either way, even when nothing was pending.
    /// </summary>
    public void CancelItemLinkPreview()
    {
        if (pendingItemLinkSource.HasValue)
            cancelledItemLinkPreview = true;
        ItemDescriptionBridge.HideChatPreview();
    }

    /// <summary>
    /// Only the local player can request a preview, and only one request can be pending at a time.
    /// A second request made while the first is pending is dropped, not queued; the player sees the
    /// loading notice instead.
    /// </summary>
    public void RequestItemLinkPreview(string code, Rect source)
    {
        if (!isLocalPlayer)
            return;
        if (pendingItemLinkSource.HasValue)
        {
            ObjectHelper?.NotificationHandler?.UpdateLocalizedInfo(()=>Assets.SimpleLocalization.LocalizationManager.Localize("ui.loading"));
            return;
        }

        // The source rect and the cleared cancel flag are stored before the command goes out, so
        // the request is marked as pending from the moment it is sent.
        pendingItemLinkSource = source;
        cancelledItemLinkPreview = false;
        CmdRequestItemLinkLoad(code);
    }

    [TargetRpc] public void TargetItemLinkName(NetworkConnection target, string code, int itemId, int itemUpgrade, int modCount, int enchants) {
        var w = NetworkWriterPool.Get();
        w.WriteString(code);
        w.WriteInt(itemId);
        w.WriteInt(itemUpgrade);
        w.WriteInt(modCount);
        w.WriteInt(enchants);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetItemLinkName(Mirror.NetworkConnection,System.String,System.Int32,System.Int32,System.Int32,System.Int32)", -2112062268, w, 0);
        NetworkWriterPool.Return(w);
    }
    [TargetRpc] public void TargetItemLinkMarks(NetworkConnection target, string code, int itemId, int itemUpgrade, int modCount, int enchants, int temperHits, bool smithLocked, int quality) {
        var w = NetworkWriterPool.Get();
        w.WriteString(code);
        w.WriteInt(itemId);
        w.WriteInt(itemUpgrade);
        w.WriteInt(modCount);
        w.WriteInt(enchants);
        w.WriteInt(temperHits);
        w.WriteBool(smithLocked);
        w.WriteInt(quality);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetItemLinkMarks(Mirror.NetworkConnection,System.String,System.Int32,System.Int32,System.Int32,System.Int32,System.Int32,System.Boolean,System.Int32)", -8002064, w, 0);
        NetworkWriterPool.Return(w);
    }
    /// <summary>
    /// WriteBytesAndSize puts the length before the bytes, so the reader knows where the blob ends.
    /// </summary>
    [TargetRpc] public void TargetItemLinkData(NetworkConnection target, byte[] data) {
        var w = NetworkWriterPool.Get();
        w.WriteBytesAndSize(data);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetItemLinkData(Mirror.NetworkConnection,System.Byte[])", -1554646046, w, 0);
        NetworkWriterPool.Return(w);
    }
    [TargetRpc]
    public void TargetEquipLoadoutResult(NetworkConnection target, int resultCode, string missingSlotsCsv)
    {
        var w = NetworkWriterPool.Get();
        w.WriteInt(resultCode);
        w.WriteString(missingSlotsCsv);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetEquipLoadoutResult(Mirror.NetworkConnection,System.Int32,System.String)", -1552936280, w, 0);
        NetworkWriterPool.Return(w);
    }
    [TargetRpc]
    public void TargetPotionInfusionAttemptResult(NetworkConnection target, bool success, int matchCount, string payload)
    {
        var w = NetworkWriterPool.Get();
        w.WriteBool(success);
        w.WriteInt(matchCount);
        w.WriteString(payload);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetPotionInfusionAttemptResult(Mirror.NetworkConnection,System.Boolean,System.Int32,System.String)", -1607799906, w, 0);
        NetworkWriterPool.Return(w);
    }
    [TargetRpc]
    public void TargetPotionInfusionScrollLearned(NetworkConnection target, int recipeId, int part, bool complete)
    {
        var w = NetworkWriterPool.Get();
        w.WriteInt(recipeId);
        w.WriteInt(part);
        w.WriteBool(complete);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetPotionInfusionScrollLearned(Mirror.NetworkConnection,System.Int32,System.Int32,System.Boolean)", -367812279, w, 0);
        NetworkWriterPool.Return(w);
    }
    [TargetRpc]
    public void TargetSyncPotionInfusionDiscoveries(NetworkConnection target, int[] discoveredRecipeIds, int[] partIds)
    {
        var w = NetworkWriterPool.Get();
        // Each array carries its own length prefix. The two arrays are written independently, and
        // nothing here checks that their lengths agree.
        w.WriteArray(discoveredRecipeIds);
        w.WriteArray(partIds);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetSyncPotionInfusionDiscoveries(Mirror.NetworkConnection,System.Int32[],System.Int32[])", -1874314931, w, 0);
        NetworkWriterPool.Return(w);
    }
    [TargetRpc]
    public void TargetTemperAttemptResult(NetworkConnection target, bool success, int slotIndex, int newTier, bool bound, string errorCode, int itemUid, int remainingEssence)
    {
        var w = NetworkWriterPool.Get();
        w.WriteBool(success);
        w.WriteInt(slotIndex);
        w.WriteInt(newTier);
        w.WriteBool(bound);
        w.WriteString(errorCode);
        w.WriteInt(itemUid);
        w.WriteInt(remainingEssence);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetTemperAttemptResult(Mirror.NetworkConnection,System.Boolean,System.Int32,System.Int32,System.Boolean,System.String,System.Int32,System.Int32)", -1494162359, w, 0);
        NetworkWriterPool.Return(w);
    }
    private string BuildPotionInfusionAttemptUserMessage(bool success, int matchCount, string payload)
    {
        // The match count is clamped to 0..3 to fit the "{0}/3" text: 5 shows as 3/3 and -1 shows
        // as 0/3. A null payload is treated as empty, so it falls through to the generic failure
        // message.
        int safeMatchCount = Mathf.Clamp(matchCount, 0, 3);
        string safePayload = string.IsNullOrEmpty(payload) ? string.Empty : payload;

        // On success the payload and the match count are ignored.
        if (success)
            return ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.infusion.potion.infusion.succeeded",
                "Potion infusion succeeded.");

        // The codes are matched exactly and case-sensitively, so they must be spelled the same way
        // the sender spells them.
        switch (safePayload)
        {
            case "ERR_FEATURE_DISABLED":
                return PotionInfusionPresentation.Text("book.notavailable", "Potion infusion is not available yet.");
            case "ERR_RECIPE_UNKNOWN":
                return PotionInfusionPresentation.Text("book.choose", "Select a learned recipe.");
            case "ERR_RECIPE_NOT_FOUND":
                return PotionInfusionPresentation.Text("book.recipemissing", "Recipe not found.");
            case "ERR_SEASON_UNKNOWN":
                return PotionInfusionPresentation.Text("book.seasonmissing", "Not available right now. Try again later.");
            case "FAIL_NO_MATCH":
                return string.Format(
                    ArmoryLocalizationHelper.LocalizeWithFallback(
                        "ui.infusion.potion.infusion.failed.no.valid.recipe.match.0.3.materials.matched",
                        "Potion infusion failed: no valid recipe match ({0}/3 materials matched)."),
                    safeMatchCount);
            case "ERR_COMPONENTS_NOT_READY":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.is.temporarily.unavailable.please.try.again",
                    "Potion infusion is temporarily unavailable. Please try again.");
            case "ERR_POTION_NOT_FOUND":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.target.potion.was.not.found",
                    "Potion infusion failed: target potion was not found.");
            case "ERR_ITEM_NOT_POTION":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.selected.item.is.not.an.hp.mp.potion",
                    "Potion infusion failed: selected item is not an HP/MP potion.");
            case "ERR_NOT_ENOUGH_GOLD":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.not.enough.gold",
                    "Potion infusion failed: not enough gold.");
            case "ERR_NOT_ENOUGH_MATERIALS":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.missing.required.materials",
                    "Potion infusion failed: missing required materials.");
            case "ERR_CATALYST_CONSUME_FAILED":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.could.not.consume.catalyst.item",
                    "Potion infusion failed: could not consume catalyst item.");
            case "ERR_INVALID_SLOT_COUNT":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.invalid.material.slot.payload",
                    "Potion infusion failed: invalid material slot payload.");
            case "ERR_INVALID_MATERIAL_ENUM":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.one.or.more.selected.materials.are.invalid",
                    "Potion infusion failed: one or more selected materials are invalid.");
            case "ERR_INVALID_MATERIAL_AMOUNT":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.one.or.more.material.amounts.are.invalid",
                    "Potion infusion failed: one or more material amounts are invalid.");
            case "ERR_DUPLICATE_MATERIAL_TYPE":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.duplicate.material.types.are.not.allowed",
                    "Potion infusion failed: duplicate material types are not allowed.");
            case "ERR_MISSING_CATALYST":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.this.recipe.requires.a.catalyst",
                    "Potion infusion failed: this recipe requires a catalyst.");
            case "ERR_CATALYST_NOT_FOUND":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.selected.catalyst.was.not.found",
                    "Potion infusion failed: selected catalyst was not found.");
            case "ERR_INVALID_CATALYST":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.selected.catalyst.is.not.valid.for.this.recipe",
                    "Potion infusion failed: selected catalyst is not valid for this recipe.");
            case "ERR_ALCHEMY_LEVEL":
                return PotionInfusionPanelController.AlchemyLevelText();
            case "ERR_NOT_ENOUGH_EXTRACTS":
                return PotionInfusionPresentation.Text("alchemy.needextracts", "Not enough herb extracts.");
            case "ERR_PRICE_CHANGED":
                return PotionInfusionPresentation.Text("alchemy.pricechanged", "The price changed. Nothing was taken.");
            case "ERR_ALCHEMY_OFF":
                return PotionInfusionPresentation.Text("alchemy.off", "Alchemy is off now. Nothing was taken.");
            case "FAIL_ALCHEMY_ROLL":
                return PotionInfusionPresentation.Text("alchemy.failed", "Infusion failed. Gold, materials and extracts lost.");
            case "ERR_UPDATE_GAME":
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.playerstats.protocolmismatch", "Update your game to continue.");
            default:
                // A payload that is itself a station key, or the protocol-mismatch key, is used
                // directly as the localization key, with "Crafting stopped." as its fallback. Any
                // other unknown code gets the generic failure text.
                if (safePayload.StartsWith("server.station.", StringComparison.Ordinal) ||
                    safePayload == "ui.playerstats.protocolmismatch")
                    return ArmoryLocalizationHelper.LocalizeWithFallback(safePayload, "Crafting stopped.");
                return ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.infusion.potion.infusion.failed.please.review.your.setup.and.try.again",
                    "Potion infusion failed. Please review your setup and try again.");
        }
    }

    /// <summary>
    /// A null or empty payload is logged as "&lt;empty&gt;", so a missing code can be told apart
    /// from a real one. The count uses the same 0..3 clamp as the user message.
    /// </summary>
    private string BuildPotionInfusionTechnicalDetails(bool success, int matchCount, string payload)
    {
        string safePayload = string.IsNullOrEmpty(payload) ? "<empty>" : payload;
        return "[PotionInfusion][details] success=" + success +
               " matchCount=" + Mathf.Clamp(matchCount, 0, 3) +
               " payload=" + safePayload;
    }
    [TargetRpc] public void TargetBouncePartyInvite(NetworkConnection target, string playerInviting, int playerGuildID) {
        var w = NetworkWriterPool.Get();
        w.WriteString(playerInviting);
        w.WriteInt(playerGuildID);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetBouncePartyInvite(Mirror.NetworkConnection,System.String,System.Int32)", 564382000, w, 0);
        NetworkWriterPool.Return(w);
    }
    [TargetRpc] public void TargetSendFullParty(NetworkConnection target, byte[] fullParty) {
        var w = NetworkWriterPool.Get();
        w.WriteBytesAndSize(fullParty);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetSendFullParty(Mirror.NetworkConnection,System.Byte[])", -1883364220, w, 0);
        NetworkWriterPool.Return(w);
    }
    [TargetRpc] public void TargetChangeMemberStats(NetworkConnection target, string PlayerName,int PlayerLevel, int rebirths, int tier, float PlayerExp, float PlayerHP, float PlayerMP, bool isLeader) {
        var w = NetworkWriterPool.Get();
        w.WriteString(PlayerName);
        w.WriteInt(PlayerLevel);
        w.WriteInt(rebirths);
        w.WriteInt(tier);
        w.WriteFloat(PlayerExp);
        w.WriteFloat(PlayerHP);
        w.WriteFloat(PlayerMP);
        w.WriteBool(isLeader);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetChangeMemberStats(Mirror.NetworkConnection,System.String,System.Int32,System.Int32,System.Int32,System.Single,System.Single,System.Single,System.Boolean)", -2045805720, w, 0);
        NetworkWriterPool.Return(w);
    }

    /// <summary>
    /// Each array carries its own length prefix. Nothing here ties lowNames and lowHp to the same
    /// length.
    /// </summary>
    [TargetRpc] public void TargetPartyRaid(NetworkConnection target, bool raid, string[] lowNames, float[] lowHp) {
        var w = NetworkWriterPool.Get();
        w.WriteBool(raid);
        w.WriteArray(lowNames);
        w.WriteArray(lowHp);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetPartyRaid(Mirror.NetworkConnection,System.Boolean,System.String[],System.Single[])", -767482524, w, 0);
        NetworkWriterPool.Return(w);
    }
    /// <summary>
    /// The raid notice stays pending until AddChannelNotice returns true. If the chat UI is missing
    /// or the add fails, the next flush tries again. Both notices are posted only while the player
    /// is in a party.
    /// </summary>
    internal void FlushPartyRaidChatNotice()
    {
        if (_partyRaidChatPending && !string.IsNullOrEmpty(_partyID))
        {
            if (ObjectHelper.IRC_UI?.AddChannelNotice(partyRaidNotice, PartyChatChannel) == true)
                _partyRaidChatPending = false;
        }
        // Roster notices are flushed only when the chat UI exists, so they are kept rather than
        // lost when it does not.
        if (!string.IsNullOrEmpty(_partyID) && ObjectHelper?.IRC_UI != null)
            partyRosterNotices.Flush(line => ObjectHelper.IRC_UI.AddChannelNotice(line, PartyChatChannel));
    }
    [TargetRpc] public void TargetPartyRaidHealth(NetworkConnection target, string PlayerName, float PlayerHP) {
        var w = NetworkWriterPool.Get();
        w.WriteString(PlayerName);
        w.WriteFloat(PlayerHP);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetPartyRaidHealth(Mirror.NetworkConnection,System.String,System.Single)", -1460698351, w, 0);
        NetworkWriterPool.Return(w);
    }
    private bool SetPartyRaidHealth(string playerName, float hp)
    {
        // PartyRaidLowHealth holds only members who are currently low: a member is added or
        // updated when low and removed once recovered. The return value is true only when a member
        // crosses the low threshold in either direction with hp above 0. A member who goes from
        // low to 0 hp is removed from the map but raises no alert. Only the first PartyList entry
        // with a matching name gets the new hp.
        bool wasLow = PartyRaidLowHealth.ContainsKey(playerName), low = PartyClient.IsLowHealth(hp);
        if (low) PartyRaidLowHealth[playerName] = hp; else PartyRaidLowHealth.Remove(playerName);
        for (int i = 0; i < PartyList.Count; i++) if (PartyList[i].PlayerName == playerName) { PartyList[i].PlayerHP = hp; break; }
        return low != wasLow && hp > 0f;
    }

    /// <summary>
    /// The raid display counts as shown by the old HUD only during a raid when no
    /// HudRuntimeController is present or it is inactive.
    /// </summary>
    private bool OldHudShowsRaid() { var hud = ObjectHelper.GetComponent<HudRuntimeController>(); return isPartyRaid && (hud == null || !hud.Active); }
    /// <summary>
    /// hp is shown as a percent with a floor of 1: 0.237 shows as 24, and 0.004 shows as 1, not 0.
    /// The recovered message takes only the name.
    /// </summary>
    private static string RaidAlert(string playerName, float hp) => PartyClient.IsLowHealth(hp) ? string.Format(Assets.SimpleLocalization.LocalizationManager.Localize("ui.party.raid.low"), playerName, Mathf.Max(1, Mathf.RoundToInt(hp * 100f))) : string.Format(Assets.SimpleLocalization.LocalizationManager.Localize("ui.party.raid.recovered"), playerName);
    [TargetRpc]
    public void TargetLocalChat(NetworkConnection target, string msg, string sender) {
        var w = NetworkWriterPool.Get();
        w.WriteString(msg);
        w.WriteString(sender);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetLocalChat(Mirror.NetworkConnection,System.String,System.String)", -1218031055, w, 0);
        NetworkWriterPool.Return(w);
    }
    [TargetRpc]
    public void TargetChatBadges(NetworkConnection target, string nick, string vip, bool hero) {
        var w = NetworkWriterPool.Get();
        w.WriteString(nick);
        w.WriteString(vip);
        w.WriteBool(hero);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetChatBadges(Mirror.NetworkConnection,System.String,System.String,System.Boolean)", 1048207905, w, 0);
        NetworkWriterPool.Return(w);
    }
    [TargetRpc]
    public void TargetChatTranslated(NetworkConnection target, int request, ChatTranslate.Result result, string text) {
        var w = NetworkWriterPool.Get();
        w.WriteInt(request);
        // The result uses its own Mirror writer, so the reader must read it with the matching
        // reader before reading the text.
        w.Write(result);
        w.WriteString(text);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetChatTranslated(Mirror.NetworkConnection,System.Int32,ChatTranslate/Result,System.String)", -673995877, w, 0);
        NetworkWriterPool.Return(w);
    }

    [TargetRpc]
    public void TargetChatPass(NetworkConnection target, string pass) {
        var w = NetworkWriterPool.Get();
        w.WriteString(pass);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetChatPass(Mirror.NetworkConnection,System.String)", -1638766305, w, 0);
        NetworkWriterPool.Return(w);
    }
    [TargetRpc] public void TargetUntargetMe(NetworkConnection target, GameObject me, float time) {
        var w = NetworkWriterPool.Get();
        w.WriteGameObject(me);
        w.WriteFloat(time);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetUntargetMe(Mirror.NetworkConnection,UnityEngine.GameObject,System.Single)", 1365170179, w, 0);
        NetworkWriterPool.Return(w);
    }
    [TargetRpc] public void TargetServerInfo(NetworkConnection target, string info) {
        var w = NetworkWriterPool.Get();
        w.WriteString(info);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetServerInfo(Mirror.NetworkConnection,System.String)", 1911477367, w, 0);
        NetworkWriterPool.Return(w);
    }
    public event Action<bool, int> CraftCompleted;
    [TargetRpc]
    public void TargetCraftingComplete(NetworkConnection target, bool completed, int recipe_ID) {
        var w = NetworkWriterPool.Get();
        w.WriteBool(completed);
        w.WriteInt(recipe_ID);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetCraftingComplete(Mirror.NetworkConnection,System.Boolean,System.Int32)", -1387137241, w, 0);
        NetworkWriterPool.Return(w);

    }
    /// <summary>
    /// The live-event fields go out as a long, fixed sequence: the two event arrays, then ready,
    /// server and time, then ten more arrays. The receiving side depends on this exact order. Each
    /// array is length-prefixed on its own.
    /// </summary>
    [TargetRpc]
    public void TargetLiveEvents(NetworkConnection target, float[] live_events, bool[] active_events, bool ready,
        string sourceServer, long serverUtc, string[] effectTypes, string[] effectIds, string[] groupIds,
        string[] descriptions, long[] expiryUtc, string[] gemProductIds, int[] gemBaseMin, int[] gemBaseMax,
        int[] gemCurrentMin, int[] gemCurrentMax) {
        var w = NetworkWriterPool.Get();
        w.WriteArray(live_events);
        w.WriteArray(active_events);
        w.WriteBool(ready); w.WriteString(sourceServer); w.WriteLong(serverUtc);
        w.WriteArray(effectTypes); w.WriteArray(effectIds);
        w.WriteArray(groupIds); w.WriteArray(descriptions);
        w.WriteArray(expiryUtc); w.WriteArray(gemProductIds);
        w.WriteArray(gemBaseMin); w.WriteArray(gemBaseMax);
        w.WriteArray(gemCurrentMin); w.WriteArray(gemCurrentMax);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetLiveEvents(Mirror.NetworkConnection,System.Single[],System.Boolean[],System.Boolean,System.String,System.Int64,System.String[],System.String[],System.String[],System.String[],System.Int64[],System.String[],System.Int32[],System.Int32[],System.Int32[],System.Int32[])", 40530742, w, 0); NetworkWriterPool.Return(w);
    }
    /// <summary>
    /// The final true includes the owning client among the receivers, along with the observers.
    /// </summary>
    [ClientRpc]
    public void RpcUnTargetMe(GameObject target) {
        var w = NetworkWriterPool.Get();
        w.WriteGameObject(target);
        SendRPCInternal("System.Void PlayerGeneral::RpcUnTargetMe(UnityEngine.GameObject)", -626231329, w, 0, true);
        NetworkWriterPool.Return(w);
    }
    /// <summary>
    /// The sound is identified only by its string name, together with a 2D position.
    /// </summary>
    [ClientRpc]
    public void RpcMakeSound(string sound, Vector2 pos) {
        var w = NetworkWriterPool.Get();
        w.WriteString(sound);
        w.WriteVector2(pos);
        SendRPCInternal("System.Void PlayerGeneral::RpcMakeSound(System.String,UnityEngine.Vector2)", 292996336, w, 0, true);
        NetworkWriterPool.Return(w);
    }
    /// <summary>
    /// The final true includes the owner, so the sender also gets its own chat line.
    /// </summary>
    [ClientRpc]
    public void RpcChat(string chat) {
        var w = NetworkWriterPool.Get();
        w.WriteString(chat);
        SendRPCInternal("System.Void PlayerGeneral::RpcChat(System.String)", -1564912285, w, 0, true);
        NetworkWriterPool.Return(w);
    }
    [TargetRpc]
    public void TargetChatBubble(NetworkConnection target, string chat) {
        var w = NetworkWriterPool.Get();
        w.WriteString(chat);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetChatBubble(Mirror.NetworkConnection,System.String)", -1961920988, w, 0);
        NetworkWriterPool.Return(w);
    }
}
