/*
 * Server-side senders for one player's progress and activity data: party chat room, online count,
 * area effects, town zaps, metadata, daily login, tutorial, dungeon, buff and fishing data,
 * professions, fishing outcomes and achievements. Each method writes its arguments into a pooled
 * writer in parameter order, sends them on channel 0 and returns the writer. RpcAOE goes to every
 * observer including the owner, and the rest go to a single connection. The byte-array senders
 * pass opaque blocks whose layout is set by the caller and the receiver.
 */
using Mirror;
using UnityEngine;
using System;
using Newtonsoft.Json;
using UnityEngine.SceneManagement;
using System.Linq;
using kcp2k;
using Random = UnityEngine.Random;

public partial class PlayerGeneral : NetworkBehaviour
{
    // Server → this client only. Sends the party's chat room id; an empty string
    // means there is no room.
    [TargetRpc]
    void TargetPartyChatRoom(NetworkConnection target, string room)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // The room id is written even when it is empty, so clearing the room arrives as an
        // ordinary message.
        writer.WriteString(room);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetPartyChatRoom(Mirror.NetworkConnection,System.String)", -331659555, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    // Server → this client only. Sends the current online player count.
    [TargetRpc]
    void TargetOnlinePlayerCount(NetworkConnection target, int playersOnline)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // The count is sent exactly as given, and nothing here checks its range.
        writer.WriteInt(playersOnline);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetOnlinePlayerCount(Mirror.NetworkConnection,System.Int32)", -1185026420, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [ClientRpc]
    public void RpcAOE(Vector2 pos, float delay, float size, AoeVisualFX visualfx)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteVector2(pos);
        writer.WriteFloat(delay);
        writer.WriteFloat(size);
        // visualfx goes through the generic Write call, which needs a writer registered for
        // AoeVisualFX; pos, delay and size are written before it.
        writer.Write(visualfx);
        SendRPCInternal("System.Void PlayerGeneral::RpcAOE(UnityEngine.Vector2,System.Single,System.Single,AoeVisualFX)", -1499930675, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetTownZap(NetworkConnection target, TownTotemZap zap)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // The whole TownTotemZap value is written as one field by its registered writer.
        writer.Write(zap);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetTownZap(Mirror.NetworkConnection,TownTotemZap)", 262520791, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    void TargetUpdateMetadata(NetworkConnection target, byte[] metadataBytes)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // This sender and the next five each carry only one length-prefixed byte array, so on the
        // wire only the signature string and the hash tell them apart.
        writer.WriteBytesAndSize(metadataBytes);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetUpdateMetadata(Mirror.NetworkConnection,System.Byte[])", 875716881, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    void TargetUpdateDailyLoginData(NetworkConnection target, byte[] data)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteBytesAndSize(data);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetUpdateDailyLoginData(Mirror.NetworkConnection,System.Byte[])", -2030032334, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    void TargetUpdateTutorialProgress(NetworkConnection target, byte[] data)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteBytesAndSize(data);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetUpdateTutorialProgress(Mirror.NetworkConnection,System.Byte[])", -1620172223, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    void TargetUpdateDungeonProgress(NetworkConnection target, byte[] data)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteBytesAndSize(data);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetUpdateDungeonProgress(Mirror.NetworkConnection,System.Byte[])", -1083604293, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    void TargetUpdatePlayerBuffData(NetworkConnection target, byte[] data)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteBytesAndSize(data);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetUpdatePlayerBuffData(Mirror.NetworkConnection,System.Byte[])", -553299980, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    void TargetUpdateFishingData(NetworkConnection target, byte[] data)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteBytesAndSize(data);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetUpdateFishingData(Mirror.NetworkConnection,System.Byte[])", -581536588, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetUpdateProfessions(NetworkConnection target, string json, int highestTier, bool gatheringOpen)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // json is sent as text and is parsed, if at all, by the receiver; highestTier and
        // gatheringOpen follow it as plain values.
        writer.WriteString(json);
        writer.WriteInt(highestTier);
        writer.WriteBool(gatheringOpen);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetUpdateProfessions(Mirror.NetworkConnection,System.String,System.Int32,System.Boolean)", 1046586426, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    /// <summary>
    /// Confirms the player's fish selection back to their client.
    /// </summary>
    [TargetRpc]
    void TargetFishSelected(NetworkConnection target, string fishInstanceJson)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // The fish instance is sent as JSON text, not as a typed value.
        writer.WriteString(fishInstanceJson);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetFishSelected(Mirror.NetworkConnection,System.String)", 549318183, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    /// <summary>
    /// Reports whether the player's own catch succeeded, with the catch details and
    /// the perfect/treasure/new-record signals.
    /// </summary>
    [TargetRpc]
    void TargetFishingResult(NetworkConnection target, bool success, int fishSpeciesId, float weight,
        float length, float qualityScore, int expGained, bool perfectCatch, bool treasureCaught,
        bool isNewRecord)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteBool(success);
        writer.WriteInt(fishSpeciesId);
        writer.WriteFloat(weight);
        writer.WriteFloat(length);
        writer.WriteFloat(qualityScore);
        writer.WriteInt(expGained);
        writer.WriteBool(perfectCatch);
        writer.WriteBool(treasureCaught);
        writer.WriteBool(isNewRecord);
        // Nine fields go out in a fixed order, ending with three separate bools, so adding another
        // flag means extending the writes, the signature and the hash together.
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetFishingResult(Mirror.NetworkConnection,System.Boolean,System.Int32,System.Single,System.Single,System.Single,System.Int32,System.Boolean,System.Boolean,System.Boolean)", 572495450, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    void TargetFishingError(NetworkConnection target, string errorCode)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // errorCode is a string, so new codes need no change to this signature.
        writer.WriteString(errorCode);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetFishingError(Mirror.NetworkConnection,System.String)", -1823661460, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    /// <summary>
    /// Confirms the server cancelled the player's fishing session.
    /// </summary>
    [TargetRpc]
    void TargetFishingCancelled(NetworkConnection target)
    {
        // There are no arguments, but a writer is still taken because the send call needs one; the
        // message body is empty.
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetFishingCancelled(Mirror.NetworkConnection)", -1240859399, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetSendAchievements(NetworkConnection target, string definitions, string progress)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // Both values are plain strings, with the definitions written first and the progress
        // second.
        writer.WriteString(definitions);
        writer.WriteString(progress);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetSendAchievements(Mirror.NetworkConnection,System.String,System.String)", -1592670766, writer, 0);
        NetworkWriterPool.Return(writer);
    }

    [TargetRpc]
    public void TargetAchievementProgress(NetworkConnection target, int achievementID, long progressValue, int currentTier)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(achievementID);
        // progressValue is a long between two ints, so the reader has to take eight bytes at that
        // point instead of four.
        writer.WriteLong(progressValue);
        writer.WriteInt(currentTier);
        SendTargetRPCInternal(target, "System.Void PlayerGeneral::TargetAchievementProgress(Mirror.NetworkConnection,System.Int32,System.Int64,System.Int32)", -65233002, writer, 0);
        NetworkWriterPool.Return(writer);
    }
}
