/*
 * Connects PlayerGeneral to Mirror networking. It has seventeen SyncVar wrapper properties, each
 * bound to its own dirty bit from 1 to 65536. Static invoker methods unpack Command and TargetRpc
 * payloads and pass them to the matching UserCode_ methods. A static constructor registers the
 * target RPC invokers. Each incoming message goes from Mirror to an Invoke method, which checks
 * that the right side (client or server) is active, reads the arguments in parameter order and
 * calls the body. The client bodies handle bestiary notices, debug replies, bug-report results,
 * daily mood, duel offers and gathering progress, mostly by raising events or passing data to UI
 * helpers.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Mirror;
using Mirror.RemoteCalls;
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;
using UnityEngine.UI;

public partial class PlayerGeneral : NetworkBehaviour
{
    /// <summary>
    /// Runs on the owning client. It applies a bestiary payload and, when a new find should be
    /// announced, shows a timed notification.
    /// </summary>
    protected void UserCode_TargetUpdateBestiaryData__NetworkConnection__Byte_Array(NetworkConnection target, byte[] data)
    {
        // Short-circuit order matters here. TakeFindNotice is only consulted after ApplyBytes
        // accepts the data, and if either returns false the method ends with no notice. The
        // current unscaled time and whether the bestiary window is open are passed in, so the
        // notice decision can depend on both.
        if (!Bestiary.ApplyBytes(data)
            || !Bestiary.TakeFindNotice(Time.unscaledTime, BestiaryWindowController.IsOpen))
        {
            return;
        }

        // If ObjectHelper or its handler is missing, only the notice is skipped; the bestiary data
        // has already been applied by this point.
        var handlers = ObjectHelper != null ? ObjectHelper.NotificationHandler : null;

        if (handlers != null)
        {
            // The text comes from a lambda, so the localization lookup happens inside the handler
            // call. The English fallback is used when the key has no translation, and the duration
            // argument is 3f.
            handlers.UpdateLocalizedInfoTimed(
                () => ArmoryLocalizationHelper.LocalizeWithFallback(
                    "ui.bestiary.notice.newdrop", "Bestiary: new drop found"), 3f);
        }
    }
    /// <summary>
    /// These hook delegates are handed to the setters below. Each is called with the old and new
    /// value when its SyncVar changes, and a null field means no hook runs. The int, string and
    /// bool groups match the types of the fields they watch.
    /// </summary>
    public System.Action<int, int> _Mirror_SyncVarHookDelegate_PlayerTitleInUse, _Mirror_SyncVarHookDelegate_MilestoneIconIndex, _Mirror_SyncVarHookDelegate_seasonalCurrentSeason;
    public System.Action<string, string> _Mirror_SyncVarHookDelegate__partyID, _Mirror_SyncVarHookDelegate_serverDifficulty, _Mirror_SyncVarHookDelegate_enabledFeatures;
    public System.Action<bool, bool> _Mirror_SyncVarHookDelegate_isPartyLeader;
    /// <summary>
    /// Wrapper for BossRingPower. Writing through this property, rather than to the field, is what
    /// marks dirty bit 1 so the change goes out in the next sync. SyncVars without a hook pass null
    /// as the last argument.
    /// </summary>
    public BossJewelPower NetworkBossRingPower
    {
        get
        {
            return BossRingPower;
        }
        [param: In]
        set
        {
            // Mirror's setter leaves the field and the mask untouched when the new value equals
            // the stored one. Otherwise it stores the value and sets the bit.
            GeneratedSyncVarSetter(value, ref BossRingPower, 1uL, null);
        }
    }
    public BossJewelPower NetworkBossNeckPower
    {
        get
        {
            return BossNeckPower;
        }
        [param: In]
        set
        {
            // Bit 2. Each property owns exactly one bit, so two properties must never share a
            // value.
            GeneratedSyncVarSetter(value, ref BossNeckPower, 2uL, null);
        }
    }
    public ElementType NetworkBossJewelElement
    {
        get
        {
            return BossJewelElement;
        }
        [param: In]
        set
        {
            // The element enum travels as its own bit (4), separately from the ring and neck
            // powers, so changing it alone sends only this field.
            GeneratedSyncVarSetter(value, ref BossJewelElement, 4uL, null);
        }
    }
    public bool NetworkBossRingBoost
    {
        get
        {
            return BossRingBoost;
        }
        [param: In]
        set
        {
            GeneratedSyncVarSetter(value, ref BossRingBoost, 8uL, null);
        }
    }
    public bool NetworkBossNeckBoost
    {
        get
        {
            return BossNeckBoost;
        }
        [param: In]
        set
        {
            GeneratedSyncVarSetter(value, ref BossNeckBoost, 16uL, null);
        }
    }
    public UniqueEquipmentPower NetworkUniqueFollowerPower
    {
        get
        {
            return UniqueFollowerPower;
        }
        [param: In]
        set
        {
            GeneratedSyncVarSetter(value, ref UniqueFollowerPower, 32uL, null);
        }
    }
    public ElementType NetworkUniqueFollowerElement
    {
        get
        {
            return UniqueFollowerElement;
        }
        [param: In]
        set
        {
            GeneratedSyncVarSetter(value, ref UniqueFollowerElement, 64uL, null);
        }
    }
    public bool NetworkUniqueFollowerStunned
    {
        get
        {
            return UniqueFollowerStunned;
        }
        [param: In]
        set
        {
            GeneratedSyncVarSetter(value, ref UniqueFollowerStunned, 128uL, null);
        }
    }
    /// <summary>
    /// PlayerTitleInUse, at bit 256, is the first hooked SyncVar. The bits double from 1 up to
    /// 65536, one per property, so a new property would take the next free bit, 131072.
    /// </summary>
    public int NetworkPlayerTitleInUse
    {
        get
        {
            return PlayerTitleInUse;
        }
        [param: In]
        set
        {
            GeneratedSyncVarSetter(value, ref PlayerTitleInUse, 256uL, _Mirror_SyncVarHookDelegate_PlayerTitleInUse);
        }
    }
    public int NetworkMilestoneIconIndex
    {
        get
        {
            return MilestoneIconIndex;
        }
        [param: In]
        set
        {
            GeneratedSyncVarSetter(value, ref MilestoneIconIndex, 512uL, _Mirror_SyncVarHookDelegate_MilestoneIconIndex);
        }
    }
    /// <summary>
    /// Party ID is a string. Assigning a value equal to the stored one neither marks bit 1024 nor
    /// calls the hook.
    /// </summary>
    public string Network_partyID
    {
        get
        {
            return _partyID;
        }
        [param: In]
        set
        {
            GeneratedSyncVarSetter(value, ref _partyID, 1024uL, _Mirror_SyncVarHookDelegate__partyID);
        }
    }
    public bool NetworkisPartyLeader
    {
        get
        {
            return isPartyLeader;
        }
        [param: In]
        set
        {
            // The bool hook receives the old and new leader flag. For example, false to true
            // passes (false, true).
            GeneratedSyncVarSetter(value, ref isPartyLeader, 2048uL, _Mirror_SyncVarHookDelegate_isPartyLeader);
        }
    }
    public string NetworkserverDifficulty
    {
        get
        {
            return serverDifficulty;
        }
        [param: In]
        set
        {
            GeneratedSyncVarSetter(value, ref serverDifficulty, 4096uL, _Mirror_SyncVarHookDelegate_serverDifficulty);
        }
    }
    public bool NetworkserverPvpEnabled
    {
        get
        {
            return serverPvpEnabled;
        }
        [param: In]
        set
        {
            // serverPvpEnabled has no hook, unlike its neighbours serverDifficulty and
            // seasonalCurrentSeason, so a change to it only updates the field.
            GeneratedSyncVarSetter(value, ref serverPvpEnabled, 8192uL, null);
        }
    }
    public int NetworkseasonalCurrentSeason
    {
        get
        {
            return seasonalCurrentSeason;
        }
        [param: In]
        set
        {
            GeneratedSyncVarSetter(value, ref seasonalCurrentSeason, 16384uL, _Mirror_SyncVarHookDelegate_seasonalCurrentSeason);
        }
    }
    public bool NetworkseasonalItemTrackActive
    {
        get
        {
            return seasonalItemTrackActive;
        }
        [param: In]
        set
        {
            GeneratedSyncVarSetter(value, ref seasonalItemTrackActive, 32768uL, null);
        }
    }
    public string NetworkenabledFeatures
    {
        get
        {
            return enabledFeatures;
        }
        [param: In]
        set
        {
            // enabledFeatures holds the highest bit in use, 65536, and passes its hook like the
            // other string SyncVars.
            GeneratedSyncVarSetter(value, ref enabledFeatures, 65536uL, _Mirror_SyncVarHookDelegate_enabledFeatures);
        }
    }
    /// <summary>
    /// Tells Mirror that this class carries its SyncVar and remote-call plumbing.
    /// </summary>
    public override bool Weaved()
    {
        return true;
    }

    /// <summary>
    /// Invoker for TargetUpdateBestiaryData. When no client is active it logs an error and does
    /// nothing. The target connection is passed as null because it is not part of the payload, and
    /// the byte array is read as one length-prefixed block.
    /// </summary>
    protected static void InvokeUserCode_TargetUpdateBestiaryData__NetworkConnection__Byte_Array(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetUpdateBestiaryData called on server.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_TargetUpdateBestiaryData__NetworkConnection__Byte_Array(null, reader.ReadBytesAndSize());
        }
    }

    protected void UserCode_CmdRequestBestiaryData()
    {
    }

    /// <summary>
    /// Server-side invoker pattern, used by every Command below: when no server is active the call
    /// is logged and dropped instead of executed.
    /// </summary>
    protected static void InvokeUserCode_CmdRequestBestiaryData(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdRequestBestiaryData called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdRequestBestiaryData();
        }
    }

    protected void UserCode_CmdBetaDebug__BetaDebugRequest(BetaDebugRequest request)
    {
    }

    /// <summary>
    /// The request object is read with the generic Read&lt;T&gt;, which needs a reader that Mirror
    /// knows for BetaDebugRequest.
    /// </summary>
    protected static void InvokeUserCode_CmdBetaDebug__BetaDebugRequest(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdBetaDebug called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdBetaDebug__BetaDebugRequest(reader.Read<BetaDebugRequest>());
        }
    }

    protected void UserCode_CmdAgentOrbSpill__String(string runIdentity)
    {
    }

    /// <summary>
    /// The single string argument is read with ReadString and passed through as the run identity.
    /// </summary>
    protected static void InvokeUserCode_CmdAgentOrbSpill__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdAgentOrbSpill called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdAgentOrbSpill__String(reader.ReadString());
        }
    }

    /// <summary>
    /// Routes a debug reply. A state whose messageKey is exactly "testserver.orb_pickup" is kept in
    /// LastOrbPickupDiagnostic and is not shown on the panel. Every other state, including a null
    /// one, goes to BetaDebugPanel.Receive.
    /// </summary>
    protected void UserCode_TargetBetaDebugReply__NetworkConnection__BetaDebugState(NetworkConnection target, BetaDebugState state)
    {
        if (state != null && state.messageKey == "testserver.orb_pickup")
        {
            LastOrbPickupDiagnostic = state;
        }
        else
        {
            BetaDebugPanel.Receive(state);
        }
    }

    /// <summary>
    /// BetaDebugState is read with Read&lt;T&gt;, so its reader must mirror whatever the server
    /// wrote.
    /// </summary>
    protected static void InvokeUserCode_TargetBetaDebugReply__NetworkConnection__BetaDebugState(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetBetaDebugReply called on server.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_TargetBetaDebugReply__NetworkConnection__BetaDebugState(null, reader.Read<BetaDebugState>());
        }
    }

    protected void UserCode_CmdBeginBugReport__String__String__Int32(string requestId, string json, int screenshotBytes)
    {
    }

    /// <summary>
    /// Arguments are read in the order requestId, json, screenshotBytes. The read order must match
    /// the write order, or the values shift into the wrong parameters.
    /// </summary>
    protected static void InvokeUserCode_CmdBeginBugReport__String__String__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdBeginBugReport called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdBeginBugReport__String__String__Int32(reader.ReadString(), reader.ReadString(), reader.ReadInt());
        }
    }

    protected void UserCode_CmdBugReportScreenshot__String__Int32__Byte_Array(string requestId, int offset, byte[] data)
    {
    }

    /// <summary>
    /// Screenshot chunk: requestId, then the integer offset, then the length-prefixed bytes, read
    /// in that order.
    /// </summary>
    protected static void InvokeUserCode_CmdBugReportScreenshot__String__Int32__Byte_Array(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdBugReportScreenshot called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdBugReportScreenshot__String__Int32__Byte_Array(reader.ReadString(), reader.ReadInt(), reader.ReadBytesAndSize());
        }
    }

    protected void UserCode_CmdFinishBugReport__String(string requestId)
    {
    }

    /// <summary>
    /// The finish call carries only the requestId, which ties it to the earlier begin and chunk
    /// calls.
    /// </summary>
    protected static void InvokeUserCode_CmdFinishBugReport__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdFinishBugReport called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdFinishBugReport__String(reader.ReadString());
        }
    }

    /// <summary>
    /// Handles a bug-report result on the client.
    /// </summary>
    protected void UserCode_TargetBugReportResult__NetworkConnection__String__String__Int32(NetworkConnection target, string requestId, string code, int issue)
    {
        // Only a successful creation with a positive issue number records the send time and clears
        // the pending reminder. For example, ("created", 0) or ("failed", 12) leave both values
        // unchanged.
        if (code == "created" && issue > 0)
        {
            // The timestamp is Unity's realtime since startup as a double, so it keeps running
            // while the game is paused or timescaled.
            _lastReportSentAt = Time.realtimeSinceStartupAsDouble;
            _reportReminderPending = false;
        }

        // Every result is forwarded to subscribers, whatever its outcome. With no subscribers, the
        // null-conditional call does nothing.
        BugReportResult?.Invoke(requestId, code, issue);
    }

    /// <summary>
    /// Reads requestId, code, then issue, matching the parameter order of the body.
    /// </summary>
    protected static void InvokeUserCode_TargetBugReportResult__NetworkConnection__String__String__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetBugReportResult called on server.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_TargetBugReportResult__NetworkConnection__String__String__Int32(null, reader.ReadString(), reader.ReadString(), reader.ReadInt());
        }
    }

    protected void UserCode_CmdBugReportList__Int32__Boolean(int page, bool markSeen)
    {
    }

    /// <summary>
    /// Page number is read first, then the markSeen flag.
    /// </summary>
    protected static void InvokeUserCode_CmdBugReportList__Int32__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdBugReportList called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdBugReportList__Int32__Boolean(reader.ReadInt(), reader.ReadBool());
        }
    }

    protected void UserCode_CmdBugReportOpen__Int32(int issue)
    {
    }

    /// <summary>
    /// Only the issue number travels with this command.
    /// </summary>
    protected static void InvokeUserCode_CmdBugReportOpen__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdBugReportOpen called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdBugReportOpen__Int32(reader.ReadInt());
        }
    }

    protected void UserCode_CmdBeginBugReportAnswer__String__Int32__String__Int32(string requestId, int issue, string text, int screenshotBytes)
    {
    }

    /// <summary>
    /// Four arguments in order: requestId, issue, text, screenshotBytes.
    /// </summary>
    protected static void InvokeUserCode_CmdBeginBugReportAnswer__String__Int32__String__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdBeginBugReportAnswer called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdBeginBugReportAnswer__String__Int32__String__Int32(reader.ReadString(), reader.ReadInt(), reader.ReadString(), reader.ReadInt());
        }
    }

    protected void UserCode_TargetBugReportList__NetworkConnection__String(NetworkConnection target, string json)
    {
        // The JSON is passed to BugReportList subscribers unparsed, so each listener must decode
        // it.
        BugReportList?.Invoke(json);
    }

    protected static void InvokeUserCode_TargetBugReportList__NetworkConnection__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetBugReportList called on server.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_TargetBugReportList__NetworkConnection__String(null, reader.ReadString());
        }
    }

    protected void UserCode_TargetBugReportOpen__NetworkConnection__String(NetworkConnection target, string json)
    {
        // As with the list, the opened report's JSON is handed on without being parsed.
        BugReportOpened?.Invoke(json);
    }

    protected static void InvokeUserCode_TargetBugReportOpen__NetworkConnection__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetBugReportOpen called on server.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_TargetBugReportOpen__NetworkConnection__String(null, reader.ReadString());
        }
    }

    protected void UserCode_CmdNetDebug__Boolean(bool on)
    {
    }

    /// <summary>
    /// Reads a single bool for the on/off flag.
    /// </summary>
    protected static void InvokeUserCode_CmdNetDebug__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdNetDebug called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdNetDebug__Boolean(reader.ReadBool());
        }
    }

    protected void UserCode_CmdDailyMoodStatus()
    {
    }

    protected static void InvokeUserCode_CmdDailyMoodStatus(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdDailyMoodStatus called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdDailyMoodStatus();
        }
    }

    protected void UserCode_CmdDailyMoodVote__Boolean(bool up)
    {
    }

    /// <summary>
    /// The vote direction is read as one bool.
    /// </summary>
    protected static void InvokeUserCode_CmdDailyMoodVote__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdDailyMoodVote called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdDailyMoodVote__Boolean(reader.ReadBool());
        }
    }

    protected void UserCode_TargetDailyMood__NetworkConnection__Int32__Int32__Int32__Boolean(NetworkConnection target, int state, int days, int next, bool justVoted)
    {
        // Forwards state, days, next and justVoted unchanged to DailyMood subscribers, if any.
        DailyMood?.Invoke(state, days, next, justVoted);
    }

    /// <summary>
    /// Three ints are read before the bool. Swapping the read order would assign the counts to the
    /// wrong parameters.
    /// </summary>
    protected static void InvokeUserCode_TargetDailyMood__NetworkConnection__Int32__Int32__Int32__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetDailyMood called on server.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_TargetDailyMood__NetworkConnection__Int32__Int32__Int32__Boolean(null, reader.ReadInt(), reader.ReadInt(), reader.ReadInt(), reader.ReadBool());
        }
    }

    protected void UserCode_CmdDuelRequest__String(string targetName)
    {
    }

    /// <summary>
    /// The duel target is sent by name, as a string.
    /// </summary>
    protected static void InvokeUserCode_CmdDuelRequest__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdDuelRequest called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdDuelRequest__String(reader.ReadString());
        }
    }

    protected void UserCode_CmdDuelAnswer__String__Boolean(string challengerName, bool accept)
    {
    }

    /// <summary>
    /// Reads the challenger name, then the accept flag.
    /// </summary>
    protected static void InvokeUserCode_CmdDuelAnswer__String__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdDuelAnswer called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdDuelAnswer__String__Boolean(reader.ReadString(), reader.ReadBool());
        }
    }

    protected void UserCode_TargetDuelEnded__NetworkConnection__GameObject(NetworkConnection target, GameObject opponent)
    {
        // Targeting is cleared only when the opponent of the ended duel is the object currently
        // targeted. Any other target is kept, and a null opponent skips the check.
        if (opponent != null && PlayerTargetController != null
            && PlayerTargetController.GetCurrentTarget() == opponent)
        {
            PlayerTargetController.DisableTargeting();
        }
    }

    /// <summary>
    /// ReadGameObject resolves the sent object on this client. The body's null check covers the
    /// case where it cannot be found.
    /// </summary>
    protected static void InvokeUserCode_TargetDuelEnded__NetworkConnection__GameObject(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetDuelEnded called on server.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_TargetDuelEnded__NetworkConnection__GameObject(null, reader.ReadGameObject());
        }
    }

    /// <summary>
    /// Decides how a duel offer is handled on the client. It may decline automatically, show an
    /// invite, or drop the offer with a warning.
    /// </summary>
    protected void UserCode_TargetDuelOffer__NetworkConnection__String__Int32(NetworkConnection target, string challenger, int challengerGuildId)
    {
        // Existing "Duel" invites are removed first. Because this runs before any early return,
        // even an offer that is then declined automatically clears an older invite.
        Cyrolin.UI.Hud.HudRuntimeController.RemoveInvites(ObjectHelper, "Duel");

        // A muted challenger is declined at once, and nothing is shown to the player.
        if (ObjectHelper.IRC_UI != null && ObjectHelper.IRC_UI.IsMuted(challenger))
        {
            CmdDuelAnswer(challenger, false);

            return;
        }

        if (ObjectHelper.UserConfigs.ignore_non_guild_requests)
        {
            // Declines when the player has no guild (ID 0) or a different guild. For example, own
            // 0 and challenger 0 is declined by the first test even though the IDs match, while
            // own 5 and challenger 5 continues on to the invite.
            if (PlayerGuild.PlayerGuildID == 0 || PlayerGuild.PlayerGuildID != challengerGuildId)
            {
                CmdDuelAnswer(challenger, false);

                return;
            }
        }

        // Shows the invite with a 30f timeout argument. The accept and decline callbacks both send
        // CmdDuelAnswer with the challenger's name, which is how the reply is tied to this offer.
        if (Cyrolin.UI.Hud.HudRuntimeController.Offer(ObjectHelper, "Duel", challenger,
            "Wants to duel", 30f,
            () => { CmdDuelAnswer(challenger, true); return; },
            () => { CmdDuelAnswer(challenger, false); return; },
            "ui.hud.duel.offer", null))
        {
            // The invite sound plays only when Offer reports that the invite was shown.
            ObjectHelper.trigger_SFX_UI("party_invite");
        }
        else
        {
            // When Offer returns false, nothing is sent back, so the server gets no answer from
            // this client for this challenge.
            Debug.LogWarning("[WARNING][" + gameObject.scene.name
                + "][PlayerGeneral][TargetDuelOffer] HUD V3 not running; duel offer from "
                + challenger + " dropped");
        }
    }

    protected static void InvokeUserCode_TargetDuelOffer__NetworkConnection__String__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetDuelOffer called on server.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_TargetDuelOffer__NetworkConnection__String__Int32(null, reader.ReadString(), reader.ReadInt());
        }
    }

    protected void UserCode_CmdStartGathering__UInt32(uint nodeNetId)
    {
    }

    /// <summary>
    /// The node is identified by its network id, read as a uint.
    /// </summary>
    protected static void InvokeUserCode_CmdStartGathering__UInt32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdStartGathering called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdStartGathering__UInt32(reader.ReadUInt());
        }
    }

    protected void UserCode_CmdStartGatheringWithProgress__UInt32(uint nodeNetId)
    {
    }

    protected static void InvokeUserCode_CmdStartGatheringWithProgress__UInt32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdStartGatheringWithProgress called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdStartGatheringWithProgress__UInt32(reader.ReadUInt());
        }
    }

    /// <summary>
    /// Records the timing and origin of a gathering attempt reported by the server.
    /// </summary>
    protected void UserCode_TargetGatherProgress__NetworkConnection__Double__Double__Vector2(NetworkConnection target, double start, double end, Vector2 origin)
    {
        // _gatherStart is updated on every call, whatever the end value.
        _gatherStart = start;

        // Only a positive end starts an attempt. For example, (10.0, 0.0) sets _gatherStart to 10
        // and _gatherEnd to 0, while GatherStart and GatherEnd keep the last attempt's values.
        if (end > 0.0)
        {
            // This call comes before GatherEnd is reassigned, so it receives the previous
            // attempt's end value together with the new start.
            GatheringFeel.AttemptStarted(GatherEnd, start);

            GatherStart = start;
            GatherEnd = end;
        }

        // _gatherEnd and _gatherOrigin are assigned on every call, including when end is zero or
        // negative.
        _gatherEnd = end;
        _gatherOrigin = origin;
    }

    /// <summary>
    /// Two doubles, then a Vector2, read in the order of the body's parameters.
    /// </summary>
    protected static void InvokeUserCode_TargetGatherProgress__NetworkConnection__Double__Double__Vector2(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetGatherProgress called on server.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_TargetGatherProgress__NetworkConnection__Double__Double__Vector2(null, reader.ReadDouble(), reader.ReadDouble(), reader.ReadVector2());
        }
    }

    protected void UserCode_CmdMailSend__String__String(string requestId, string json)
    {
    }

    /// <summary>
    /// requestId comes first in every mail command, followed by the command's own data. Here that
    /// data is the JSON body.
    /// </summary>
    protected static void InvokeUserCode_CmdMailSend__String__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdMailSend called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdMailSend__String__String(reader.ReadString(), reader.ReadString());
        }
    }

    protected void UserCode_CmdMailInbox__String__Int32(string requestId, int page)
    {
    }

    /// <summary>
    /// The inbox page is read as an int after the requestId.
    /// </summary>
    protected static void InvokeUserCode_CmdMailInbox__String__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdMailInbox called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdMailInbox__String__Int32(reader.ReadString(), reader.ReadInt());
        }
    }

    protected void UserCode_CmdMailRead__String__Int64(string requestId, long mailId)
    {
    }

    /// <summary>
    /// Mail ids are read as a 64-bit long, matching the long parameter of the body.
    /// </summary>
    protected static void InvokeUserCode_CmdMailRead__String__Int64(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdMailRead called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdMailRead__String__Int64(reader.ReadString(), reader.ReadLong());
        }
    }

    protected void UserCode_CmdMailCollect__String__Int64(string requestId, long mailId)
    {
    }

    protected static void InvokeUserCode_CmdMailCollect__String__Int64(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdMailCollect called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdMailCollect__String__Int64(reader.ReadString(), reader.ReadLong());
        }
    }

    protected void UserCode_CmdMailDelete__String__Int64(string requestId, long mailId)
    {
    }

    protected static void InvokeUserCode_CmdMailDelete__String__Int64(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdMailDelete called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdMailDelete__String__Int64(reader.ReadString(), reader.ReadLong());
        }
    }

    protected void UserCode_CmdMailBlock__String__String__Boolean(string requestId, string name, bool blocked)
    {
    }

    /// <summary>
    /// Reads requestId, the name to change, then the blocked flag.
    /// </summary>
    protected static void InvokeUserCode_CmdMailBlock__String__String__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdMailBlock called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdMailBlock__String__String__Boolean(reader.ReadString(), reader.ReadString(), reader.ReadBool());
        }
    }

    protected void UserCode_CmdMailBlockedInbox__String__Int32(string requestId, int page)
    {
    }

    /// <summary>
    /// The blocked inbox uses the same requestId-then-page layout as the normal inbox.
    /// </summary>
    protected static void InvokeUserCode_CmdMailBlockedInbox__String__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdMailBlockedInbox called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdMailBlockedInbox__String__Int32(reader.ReadString(), reader.ReadInt());
        }
    }

    protected void UserCode_CmdMailBlocks__String(string requestId)
    {
    }

    /// <summary>
    /// This call carries only the requestId.
    /// </summary>
    protected static void InvokeUserCode_CmdMailBlocks__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdMailBlocks called on client.");
        }
        else
        {
            ((PlayerGeneral)obj).UserCode_CmdMailBlocks__String(reader.ReadString());
        }
    }

    /// <summary>
    /// Runs once, before the type is first used, so these registrations exist before any message
    /// for PlayerGeneral is dispatched. Mirror identifies each remote call by this signature text.
    /// If the declared TargetRpc's parameter types change, the matching string must change with it,
    /// or the invoker will not be found.
    /// </summary>
    static PlayerGeneral()
    {
        // The client bodies of these target RPCs are the UserCode_ methods above.
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGeneral), "System.Void PlayerGeneral::TargetUpdateBestiaryData(Mirror.NetworkConnection,System.Byte[])", new RemoteCallDelegate(InvokeUserCode_TargetUpdateBestiaryData__NetworkConnection__Byte_Array));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGeneral), "System.Void PlayerGeneral::TargetBetaDebugReply(Mirror.NetworkConnection,BetaDebugState)", new RemoteCallDelegate(InvokeUserCode_TargetBetaDebugReply__NetworkConnection__BetaDebugState));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGeneral), "System.Void PlayerGeneral::TargetBugReportResult(Mirror.NetworkConnection,System.String,System.String,System.Int32)", new RemoteCallDelegate(InvokeUserCode_TargetBugReportResult__NetworkConnection__String__String__Int32));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGeneral), "System.Void PlayerGeneral::TargetBugReportList(Mirror.NetworkConnection,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetBugReportList__NetworkConnection__String));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGeneral), "System.Void PlayerGeneral::TargetBugReportOpen(Mirror.NetworkConnection,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetBugReportOpen__NetworkConnection__String));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGeneral), "System.Void PlayerGeneral::TargetDailyMood(Mirror.NetworkConnection,System.Int32,System.Int32,System.Int32,System.Boolean)", new RemoteCallDelegate(InvokeUserCode_TargetDailyMood__NetworkConnection__Int32__Int32__Int32__Boolean));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGeneral), "System.Void PlayerGeneral::TargetDuelEnded(Mirror.NetworkConnection,UnityEngine.GameObject)", new RemoteCallDelegate(InvokeUserCode_TargetDuelEnded__NetworkConnection__GameObject));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGeneral), "System.Void PlayerGeneral::TargetDuelOffer(Mirror.NetworkConnection,System.String,System.Int32)", new RemoteCallDelegate(InvokeUserCode_TargetDuelOffer__NetworkConnection__String__Int32));
        // The last registration ties TargetGatherProgress, with its two doubles and one Vector2,
        // to its invoker.
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGeneral), "System.Void PlayerGeneral::TargetGatherProgress(Mirror.NetworkConnection,System.Double,System.Double,UnityEngine.Vector2)", new RemoteCallDelegate(InvokeUserCode_TargetGatherProgress__NetworkConnection__Double__Double__Vector2));
    }
}
