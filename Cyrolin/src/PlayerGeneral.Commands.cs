/*
 * Client-side network calls for PlayerGeneral: each Cmd method packs its arguments into a pooled
 * NetworkWriter in parameter order and passes them to SendCommandInternal with the command's full
 * signature and hash, so the call runs on the server instead of locally. Unity's pause and focus
 * callbacks feed a capped background report, and ReportAppQuit feeds a one-shot quit report. Both
 * go through ReportAppPaused, which sends the current tutorial guidance id and then forces an
 * immediate flush. The foraging members expose profession state, and RequestProfessionsIfSupported
 * asks for a refresh only once that state exists and this is the connected local player.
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
    /// <summary>
    /// Reports the client's current tutorial step to the server when the app is paused or closed.
    /// </summary>
    [Command]
    public void CmdReportAppPaused(string step)
    {
        // Arguments go into a pooled writer instead of a new buffer. Every method here pairs Get
        // with Return around the send.
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteString(step);
        // The signature string and its hash identify the command to the receiver, so both must
        // change together if the parameter list changes. Channel 0 is Mirror's reliable channel,
        // and the final true requires this client to own the object.
        SendCommandInternal("System.Void PlayerGeneral::CmdReportAppPaused(System.String)", -295035901, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    // App-lifecycle hooks: background / focus loss trigger a report.
    private void OnApplicationPause(bool paused)
    {
        // Only the move into the paused state reports. Resuming, with paused false, does nothing.
        if (paused)
        {
            ReportAppBackground();
        }
    }

    private void OnApplicationFocus(bool focused)
    {
        // Losing focus reports, but regaining it does not. If a trip to the background raises both
        // a pause and a focus loss, it uses two of the four allowed reports.
        if (!focused)
        {
            ReportAppBackground();
        }
    }

    /// <summary>
    /// Background/focus-loss report, capped at 4 per process run.
    /// </summary>
    internal void ReportAppBackground()
    {
        // _appBackgroundReports is never reset here. After the fourth call, every later background
        // event returns early for the rest of the run.
        if (_appBackgroundReports >= 4)
        {
            return;
        }

        // The counter goes up before ReportAppPaused checks connection and local-player state, so
        // calls that send nothing still count toward the cap. For example, four focus losses while
        // disconnected leave no reports for later.
        _appBackgroundReports++;
        ReportAppPaused();
    }

    /// <summary>
    /// App-quit report, sent at most once per run.
    /// </summary>
    public void ReportAppQuit()
    {
        // The flag stays set once raised, so repeated quit callbacks produce at most one send
        // attempt.
        if (_appQuitReported)
        {
            return;
        }

        // The flag is set before the send, whether or not the send happens. A quit while
        // disconnected therefore blocks any later quit report.
        _appQuitReported = true;
        ReportAppPaused();
    }

    private void ReportAppPaused()
    {
        // Remote copies of this player, a disconnected client, and the AppPausedReportOn switch
        // being off all skip the report, leaving the counters already spent.
        if (!isLocalPlayer || !NetworkClient.isConnected || !CodeSwitches.AppPausedReportOn)
        {
            return;
        }

        // The command and both flush calls share one try block. An exception during a lifecycle
        // callback is logged instead of escaping Unity's pause or focus handler.
        try
        {
            // Falls back to an empty string when the helper, the popup or its GuidanceId is null,
            // so the command always gets a non-null step.
            string guidanceId = ObjectHelper != null && ObjectHelper.tutorialPopup != null
                ? ObjectHelper.tutorialPopup.GuidanceId ?? ""
                : "";

            // This call only queues the command. The two calls below push it onto the wire.
            CmdReportAppPaused(guidanceId);

            // The player loop may not tick again once the app is backgrounded, so the queued
            // report is pushed out right away: first the cached late-update hook, then the
            // transport's own flush.
            MirrorLateUpdate?.Invoke(null, null);
            (Transport.active as KcpTransport)?.ClientFlushNow();
        }
        catch (Exception e)
        {
            // Only the message is logged, with no stack trace, and the method then returns
            // normally.
            Debug.LogWarning("[WARNING][PlayerGeneral][ReportAppPaused] " + e.Message);
        }
    }

    // Player frame-rate diagnostics submitted to the server.
    [Command]
    public void CmdReportFrameRate(int avgFps, int lowFps, int chatFps, int targetFps, int refreshHz, string device)
    {
        // Five ints are written, then the device string, in parameter order. The receiver decodes
        // fields by position, so reordering these writes would shift every value.
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(avgFps);
        writer.WriteInt(lowFps);
        writer.WriteInt(chatFps);
        writer.WriteInt(targetFps);
        writer.WriteInt(refreshHz);
        writer.WriteString(device);
        SendCommandInternal("System.Void PlayerGeneral::CmdReportFrameRate(System.Int32,System.Int32,System.Int32,System.Int32,System.Int32,System.String)", -1481384748, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    // Gameplay network stall diagnostics.
    [Command]
    public void CmdReportNetStall(int stallMs, byte transport, int rttMs)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(stallMs);
        // transport is written as a single byte, so its value must fit in 0–255.
        writer.WriteByte(transport);
        writer.WriteInt(rttMs);
        SendCommandInternal("System.Void PlayerGeneral::CmdReportNetStall(System.Int32,System.Byte,System.Int32)", -1097163006, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    // Client chat shown on the player's own screen, reported to the server.
    [Command]
    public void CmdReportChatLine(ChatAudit.Kind kind, string destination, string text)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // kind goes through the generic Write for ChatAudit.Kind, which needs Mirror to have a
        // writer for that type.
        writer.Write(kind);
        writer.WriteString(destination);
        writer.WriteString(text);
        SendCommandInternal("System.Void PlayerGeneral::CmdReportChatLine(ChatAudit/Kind,System.String,System.String)", -593499528, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    /// <summary>
    /// Ask the server to translate chat the player opted to translate.
    /// </summary>
    [Command]
    public void CmdTranslateChat(int request, string text, string language)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(request);
        writer.WriteString(text);
        writer.WriteString(language);
        SendCommandInternal("System.Void PlayerGeneral::CmdTranslateChat(System.Int32,System.String,System.String)", 675726529, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    // Skin commands
    [Command]
    public void CmdPurchaseSkin(int skinId)
    {
        // The payload carries only the skin id.
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(skinId);
        SendCommandInternal("System.Void PlayerGeneral::CmdPurchaseSkin(System.Int32)", 1244520429, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    /// <summary>
    /// Same single-int payload as CmdPurchaseSkin, but a different hash, so the receiver tells the
    /// two apart by hash alone.
    /// </summary>
    [Command]
    public void CmdClaimMilestoneSkin(int skinId)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(skinId);
        SendCommandInternal("System.Void PlayerGeneral::CmdClaimMilestoneSkin(System.Int32)", -1350187324, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdEquipSkin(int skinId, int skinType)
    {
        // skinId comes before skinType. Swapping two ints would still serialize without error but
        // be decoded into the wrong parameters.
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(skinId);
        writer.WriteInt(skinType);
        SendCommandInternal("System.Void PlayerGeneral::CmdEquipSkin(System.Int32,System.Int32)", 1249723887, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdUnequipSkin(int skinType)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // Unequipping sends only the slot type, not which skin is in it.
        writer.WriteInt(skinType);
        SendCommandInternal("System.Void PlayerGeneral::CmdUnequipSkin(System.Int32)", -2033646355, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdExchangeSkin(int skinId)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(skinId);
        SendCommandInternal("System.Void PlayerGeneral::CmdExchangeSkin(System.Int32)", -254410185, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdPotionInfusionAttempt(int potionUid, int[] materialTypes, int[] materialAmounts, int catalystItemUid)
    {
        // The two material arrays are written one after the other, each with its own length.
        // Nothing here checks that the lengths match.
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(potionUid);
        writer.Write(materialTypes);
        writer.Write(materialAmounts);
        writer.WriteInt(catalystItemUid);
        SendCommandInternal("System.Void PlayerGeneral::CmdPotionInfusionAttempt(System.Int32,System.Int32[],System.Int32[],System.Int32)", -645224895, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdAlchemyInfusionAttempt(int potionUid, int[] materialTypes, int[] materialAmounts, string attemptId, int confirmedGold, int seenVersion)
    {
        // After the materials, the attempt id, the gold amount the player confirmed and the
        // version they saw are written, in that order.
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(potionUid);
        writer.Write(materialTypes);
        writer.Write(materialAmounts);
        writer.WriteString(attemptId);
        writer.WriteInt(confirmedGold);
        writer.WriteInt(seenVersion);
        SendCommandInternal("System.Void PlayerGeneral::CmdAlchemyInfusionAttempt(System.Int32,System.Int32[],System.Int32[],System.String,System.Int32,System.Int32)", 1856366210, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdTemperItem(int itemUid)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(itemUid);
        SendCommandInternal("System.Void PlayerGeneral::CmdTemperItem(System.Int32)", 230336105, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    // Equipment loadout commands
    [Command]
    public void CmdSaveLoadout(int slotIndex)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // slotIndex is sent as given, with no range check on this side before sending.
        writer.WriteInt(slotIndex);
        SendCommandInternal("System.Void PlayerGeneral::CmdSaveLoadout(System.Int32)", 815304294, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdEquipLoadout(int slotIndex)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(slotIndex);
        SendCommandInternal("System.Void PlayerGeneral::CmdEquipLoadout(System.Int32)", 842007419, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdClearLoadout(int slotIndex)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(slotIndex);
        SendCommandInternal("System.Void PlayerGeneral::CmdClearLoadout(System.Int32)", -712189508, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdRenameLoadout(int slotIndex, string name)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(slotIndex);
        writer.WriteString(name);
        SendCommandInternal("System.Void PlayerGeneral::CmdRenameLoadout(System.Int32,System.String)", 1928667887, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdPurchaseSlot(int slotIndex)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(slotIndex);
        SendCommandInternal("System.Void PlayerGeneral::CmdPurchaseSlot(System.Int32)", -1231834244, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdShareBuild()
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // There are no arguments, so the writer stays empty and the hash alone identifies the
        // command.
        SendCommandInternal("System.Void PlayerGeneral::CmdShareBuild()", 1016332591, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdRequestSnapshot(string hash)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteString(hash);
        SendCommandInternal("System.Void PlayerGeneral::CmdRequestSnapshot(System.String)", -1598874499, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdRequestItemLink(int itemUniqueID)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(itemUniqueID);
        SendCommandInternal("System.Void PlayerGeneral::CmdRequestItemLink(System.Int32)", -2006674397, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdRequestItemLinkLoad(string code)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // code is a string key, unlike the int item id that CmdRequestItemLink sends.
        writer.WriteString(code);
        SendCommandInternal("System.Void PlayerGeneral::CmdRequestItemLinkLoad(System.String)", -1408121824, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdRequestItemLinkForWhisper(int itemUniqueID, string vendorNickname)
    {
        // The item id is written before the vendor nickname, matching the parameter order.
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(itemUniqueID);
        writer.WriteString(vendorNickname);
        SendCommandInternal("System.Void PlayerGeneral::CmdRequestItemLinkForWhisper(System.Int32,System.String)", 1785337072, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdRequestItemLinkForPartyAnnounce(int itemUniqueID)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteInt(itemUniqueID);
        SendCommandInternal("System.Void PlayerGeneral::CmdRequestItemLinkForPartyAnnounce(System.Int32)", 1469306501, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdRequestItemLinkName(string code)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteString(code);
        SendCommandInternal("System.Void PlayerGeneral::CmdRequestItemLinkName(System.String)", -706645771, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdRequestItemLinkMarks(string code)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteString(code);
        SendCommandInternal("System.Void PlayerGeneral::CmdRequestItemLinkMarks(System.String)", 1074877736, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdInspectPlayer(string targetNickname)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteString(targetNickname);
        SendCommandInternal("System.Void PlayerGeneral::CmdInspectPlayer(System.String)", 1342549429, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    /// <summary>
    /// Most recent server fishing snapshot, or null until one has been received.
    /// </summary>
    public FishingData ReceivedFishing => _fishingReceived ? _fishingData : null;

    /// <summary>
    /// Structured foraging state received from the server. Null until the first snapshot arrives.
    /// </summary>
    public ProfessionData Professions { get; private set; }

    /// <summary>
    /// Highest tier id the player can attempt, as sent by the server.
    /// </summary>
    public int ProfessionHighestTier { get; private set; }

    /// <summary>
    /// Whether gathering is open right now, as sent by the server.
    /// </summary>
    public bool ProfessionGatheringOpen { get; private set; }

    /// <summary>
    /// Raised after the client accepts a fresh server snapshot for the local player's
    /// structured foraging state.
    /// </summary>
    public event Action ProfessionsChanged;

    // Client → server request for the local player's current foraging state.
    [Command]
    public void CmdRequestProfessions()
    {
        // Like CmdShareBuild, the payload is empty. A Command returns nothing, so any answer has
        // to come back by some other route.
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        SendCommandInternal("System.Void PlayerGeneral::CmdRequestProfessions()", 498490482, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    internal bool RequestProfessionsIfSupported()
    {
        // A null Professions means no foraging state has been received yet. In that case nothing
        // is sent and false is returned, so this only refreshes state that has arrived at least
        // once.
        if (Professions == null)
        {
            return false;
        }

        // Sending a command needs an active client and an owned object. A server-only instance or
        // another player's copy returns false instead.
        if (!NetworkClient.active || !isLocalPlayer)
        {
            return false;
        }

        // true means the request was queued, not that fresh data has arrived.
        CmdRequestProfessions();
        return true;
    }
}
