/*
 * Server-side senders for party, chat, item link, loadout, alchemy, tempering, crafting, live
 * event and targeting messages. Every method takes a writer from Mirror's pool, writes its
 * arguments in parameter order, sends them on channel 0 and hands the writer back. The TargetRpc
 * methods reach only the connection passed in, while the three ClientRpc methods go to every
 * observer of this player, the owner included. Because the client reads each payload back in the
 * same order, changing a parameter means changing the write order, the signature string and the
 * hash together.
 */
using Cyrolin.UI.Hud;
using Mirror;
using System;
using UnityEngine;

public partial class PlayerGeneral : NetworkBehaviour
{
    /// <summary>
    /// Both values are plain strings, so the client receives display text for the picker and the
    /// item rather than ids it has to resolve.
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
    /// The link code is sent back together with the item id, upgrade, mod count and enchant count,
    /// so the reply carries the code that was looked up.
    /// </summary>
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

    /// <summary>
    /// This shares the first five fields of TargetItemLinkName in the same order and adds
    /// temperHits, smithLocked and quality after them, so both payloads begin with the same layout.
    /// </summary>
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
    /// WriteBytesAndSize puts the length ahead of the bytes, so the client gets back exactly the
    /// array that was passed; the bytes are not interpreted here.
    /// </summary>
    [TargetRpc] public void TargetItemLinkData(NetworkConnection target, byte[] data) {
        var w = NetworkWriterPool.Get();
        w.WriteBytesAndSize(data);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetItemLinkData(Mirror.NetworkConnection,System.Byte[])", -1554646046, w, 0);
        NetworkWriterPool.Return(w);
    }

    /// <summary>
    /// The result is a single int code, and the missing slots come as one string rather than as an
    /// array.
    /// </summary>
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

    /// <summary>
    /// The recipe ids and part ids are written as two separate length-prefixed arrays, so nothing
    /// in the write keeps them the same length.
    /// </summary>
    [TargetRpc]
    public void TargetSyncPotionInfusionDiscoveries(NetworkConnection target, int[] discoveredRecipeIds, int[] partIds)
    {
        var w = NetworkWriterPool.Get();
        w.WriteArray(discoveredRecipeIds);
        w.WriteArray(partIds);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetSyncPotionInfusionDiscoveries(Mirror.NetworkConnection,System.Int32[],System.Int32[])", -1874314931, w, 0);
        NetworkWriterPool.Return(w);
    }

    /// <summary>
    /// Seven fields go out in a fixed order: success, slot index, new tier, bound flag, error code,
    /// item uid and remaining essence. A failed attempt still sends every field.
    /// </summary>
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

    /// <summary>
    /// The inviter is named by string and their guild by an int id, in that order.
    /// </summary>
    [TargetRpc] public void TargetBouncePartyInvite(NetworkConnection target, string playerInviting, int playerGuildID) {
        var w = NetworkWriterPool.Get();
        w.WriteString(playerInviting);
        w.WriteInt(playerGuildID);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetBouncePartyInvite(Mirror.NetworkConnection,System.String,System.Int32)", 564382000, w, 0);
        NetworkWriterPool.Return(w);
    }

    /// <summary>
    /// The whole party travels as one byte block with its length in front; its layout is left to
    /// the sender and the receiver.
    /// </summary>
    [TargetRpc] public void TargetSendFullParty(NetworkConnection target, byte[] fullParty) {
        var w = NetworkWriterPool.Get();
        w.WriteBytesAndSize(fullParty);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetSendFullParty(Mirror.NetworkConnection,System.Byte[])", -1883364220, w, 0);
        NetworkWriterPool.Return(w);
    }

    /// <summary>
    /// Each call carries one member's stats keyed by PlayerName, with the three int values before
    /// the three floats and the leader flag last.
    /// </summary>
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
    /// lowNames and lowHp follow the raid flag as separate arrays, each with its own length, so
    /// nothing here checks that they match.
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
    /// A smaller update than TargetPartyRaid: one member name and one HP value per call instead of
    /// whole arrays.
    /// </summary>
    [TargetRpc] public void TargetPartyRaidHealth(NetworkConnection target, string PlayerName, float PlayerHP) {
        var w = NetworkWriterPool.Get();
        w.WriteString(PlayerName);
        w.WriteFloat(PlayerHP);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetPartyRaidHealth(Mirror.NetworkConnection,System.String,System.Single)", -1460698351, w, 0);
        NetworkWriterPool.Return(w);
    }

    /// <summary>
    /// The message is written before the sender's name, so the reader has to take them in that
    /// order.
    /// </summary>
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

    /// <summary>
    /// The result goes through the generic Write call, which needs a writer registered for
    /// ChatTranslate.Result; the int request is written before it.
    /// </summary>
    [TargetRpc]
    public void TargetChatTranslated(NetworkConnection target, int request, ChatTranslate.Result result, string text) {
        var w = NetworkWriterPool.Get();
        w.WriteInt(request);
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

    /// <summary>
    /// The object is sent as a network reference, followed by the float time.
    /// </summary>
    [TargetRpc] public void TargetUntargetMe(NetworkConnection target, GameObject me, float time) {
        var w = NetworkWriterPool.Get();
        w.WriteGameObject(me);
        w.WriteFloat(time);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetUntargetMe(Mirror.NetworkConnection,UnityEngine.GameObject,System.Single)", 1365170179, w, 0);
        NetworkWriterPool.Return(w);
    }

    /// <summary>
    /// info is a single string, and any structure inside it is left to the receiver.
    /// </summary>
    [TargetRpc] public void TargetServerInfo(NetworkConnection target, string info) {
        var w = NetworkWriterPool.Get();
        w.WriteString(info);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetServerInfo(Mirror.NetworkConnection,System.String)", 1911477367, w, 0);
        NetworkWriterPool.Return(w);
    }

    /// <summary>
    /// completed travels with the recipe id, so an uncompleted craft still reports which recipe it
    /// was.
    /// </summary>
    [TargetRpc]
    public void TargetCraftingComplete(NetworkConnection target, bool completed, int recipe_ID) {
        var w = NetworkWriterPool.Get();
        w.WriteBool(completed);
        w.WriteInt(recipe_ID);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetCraftingComplete(Mirror.NetworkConnection,System.Boolean,System.Int32)", -1387137241, w, 0);
        NetworkWriterPool.Return(w);

    }

    /// <summary>
    /// Fifteen values go in one message: two event arrays, the ready flag, the source server name
    /// and the server UTC value, then ten more arrays. Each array carries its own length, so the
    /// receiver gets every array whole, but no check ties their lengths together.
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
        // The send and the return share one line here, and the writer goes back to the pool right
        // after the send, as in the other methods.
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetLiveEvents(Mirror.NetworkConnection,System.Single[],System.Boolean[],System.Boolean,System.String,System.Int64,System.String[],System.String[],System.String[],System.String[],System.Int64[],System.String[],System.Int32[],System.Int32[],System.Int32[],System.Int32[])", 40530742, w, 0); NetworkWriterPool.Return(w);
    }

    /// <summary>
    /// Sent with includeOwner true, so every observer of this player, the owner too, receives the
    /// given object reference.
    /// </summary>
    [ClientRpc]
    public void RpcUnTargetMe(GameObject target) {
        var w = NetworkWriterPool.Get();
        w.WriteGameObject(target);
        SendRPCInternal("System.Void PlayerGeneral::RpcUnTargetMe(UnityEngine.GameObject)", -626231329, w, 0, true);
        NetworkWriterPool.Return(w);
    }

    /// <summary>
    /// The sound name and the Vector2 position go to all observers, so each client handles the
    /// sound at that position itself.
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
    /// RpcChat reaches every observer of this player, while TargetChatBubble below sends a chat
    /// string to one connection only.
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
