/*
 * Holds the networked side of PlayerGuild: the Mirror-synchronized guild fields, three
 * synchronized lists, some client-side caches and the table that ties command and target-RPC names
 * to their static invokers. Each Network* property wraps a plain backing field and routes writes
 * through GeneratedSyncVarSetter with its own dirty bit, and for some fields a hook delegate. The
 * instance constructor must register the sync lists and bind those hook delegates before any
 * setter runs. The static constructor runs once for the type, before any instance exists, so
 * incoming commands and RPCs can be matched to an invoker by their full signature string.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using Mirror;
using Mirror.RemoteCalls;
using Newtonsoft.Json;

public partial class PlayerGuild : NetworkBehaviour
{
    public string NewGuildCreateReply { get; private set; } = string.Empty;
    public bool NewGuildCreateCanSubmit { get; private set; } = true;
    /// <summary>
    /// Starts as "unknown" rather than empty, so a check for an empty string will not detect the
    /// initial state.
    /// </summary>
    public string GuildMembershipState { get; private set; } = "unknown";

    /// <summary>
    /// A HashSet ignores repeated adds, so each int is held once however often it is added.
    /// </summary>
    private readonly HashSet<int> _clientMembershipRequests = new HashSet<int>();
    /// <summary>
    /// Assigning through the indexer overwrites an existing key, while Add with a key already
    /// present throws.
    /// </summary>
    private readonly Dictionary<long, string> _clientMembershipMutationStates = new Dictionary<long, string>();
    /// <summary>
    /// Uses the default string comparer, so account keys match ordinally and case-sensitively.
    /// </summary>
    private readonly Dictionary<string, ClientPaidRelation> _relationPaidByAccount = new Dictionary<string, ClientPaidRelation>();
    private readonly Dictionary<int, ClientRelationRequest> _clientRelationRequests = new Dictionary<int, ClientRelationRequest>();

    /// <summary>
    /// Array.Empty returns a zero-length array, so readers can loop over TownRows before anything
    /// is assigned without a null check.
    /// </summary>
    public TownRowWire[] TownRows { get; private set; } = Array.Empty<TownRowWire>();
    /// <summary>
    /// Mirror syncs the instance registered in the constructor; assigning a new list to this field
    /// afterwards would leave that registered instance as the one being synced.
    /// </summary>
    public SyncListGuildLogs guildLogs = new SyncListGuildLogs();
    public readonly SyncListGuildBonuses guildBonuses = new SyncListGuildBonuses();
    public readonly SyncListGuildKillLog recent_kills_sync = new SyncListGuildKillLog();

    public List<GuildMembersInfo> GuildInfoList = new List<GuildMembersInfo>();
    public List<Guild.logs> Localized_guild_logs = new List<Guild.logs>();
    public List<Guild.logs> Raw_guild_logs = new List<Guild.logs>();
    public string GuildChatRoom { get; private set; } = string.Empty;

    /// <summary>
    /// Each delegate is called with (old value, new value) and is handed to the matching setter
    /// below; a setter given null syncs the value but calls nothing.
    /// </summary>
    public Action<int, int> _Mirror_SyncVarHookDelegate_PlayerGuildID, _Mirror_SyncVarHookDelegate_PlayerGuildRole, _Mirror_SyncVarHookDelegate_PlayerGuildMembers, _Mirror_SyncVarHookDelegate_PlayerGuildSize_v2, _Mirror_SyncVarHookDelegate_Guild_bank_IAP_gems, _Mirror_SyncVarHookDelegate_Guild_members_onserver;
    public Action<string, string> _Mirror_SyncVarHookDelegate_PlayerGuildName, _Mirror_SyncVarHookDelegate_Guild_motd, _Mirror_SyncVarHookDelegate_Guild_discord_invite_link, _Mirror_SyncVarHookDelegate_player_location_scene_name;
    public Action<long, long> _Mirror_SyncVarHookDelegate_Guild_bank_gold;
    public Action<float, float> _Mirror_SyncVarHookDelegate_Guild_level;
    /// <summary>
    /// Runs for every instance, so the sync lists and hooks are in place before Mirror deserializes
    /// or any setter is used.
    /// </summary>
    public PlayerGuild() {
        // InitSyncObject adds each list to the behaviour's sync-object list; the order of these
        // three calls is the order in which Mirror serializes them, so both ends must keep it the
        // same.
        base.InitSyncObject(this.guildLogs);
        base.InitSyncObject(this.guildBonuses);
        base.InitSyncObject(this.recent_kills_sync);
        // Binds each field's hook to an instance method; the owner ID, creation date, both
        // materials and the two instance flags get no hook and pass null instead.
        this._Mirror_SyncVarHookDelegate_PlayerGuildID = new Action<int, int>(this.UpdateGuild);
        this._Mirror_SyncVarHookDelegate_PlayerGuildRole = new Action<int, int>(this.UpdateGuildRole);
        this._Mirror_SyncVarHookDelegate_PlayerGuildName = new Action<string, string>(this.UpdateGuildName);
        this._Mirror_SyncVarHookDelegate_PlayerGuildMembers = new Action<int, int>(this.UpdateGuildOcupation);
        this._Mirror_SyncVarHookDelegate_PlayerGuildSize_v2 = new Action<int, int>(this.UpdateGuilSize);
        this._Mirror_SyncVarHookDelegate_Guild_bank_gold = new Action<long, long>(this.UpdateGuildGold);
        this._Mirror_SyncVarHookDelegate_Guild_bank_IAP_gems = new Action<int, int>(this.UpdateGuildIAP);
        this._Mirror_SyncVarHookDelegate_Guild_motd = new Action<string, string>(this.UpdateGuildMOTD);
        this._Mirror_SyncVarHookDelegate_Guild_level = new Action<float, float>(this.UpdateGuildLevel);
        this._Mirror_SyncVarHookDelegate_Guild_members_onserver = new Action<int, int>(this.UpdateMembersOnServer);
        this._Mirror_SyncVarHookDelegate_Guild_discord_invite_link = new Action<string, string>(this.UpdateDiscordInvite);
        this._Mirror_SyncVarHookDelegate_player_location_scene_name = new Action<string, string>(this.UpdatePlayerScene);
    }

    /// <summary>
    /// Runs once per type before first use, so registration happens before any instance can receive
    /// a message.
    /// </summary>
    static PlayerGuild()
    {
        // UTF8Encoding(false, true) writes no byte-order mark and throws on invalid bytes instead
        // of replacing them, so malformed text fails loudly.
        IdentityEncoding = new UTF8Encoding(false, true);
        ClientMembershipEncoding = new UTF8Encoding(false, true);
        // The signature string identifies the command on both ends, so a renamed method or changed
        // parameter list must be matched here; the final true makes Mirror accept the command only
        // from the client that owns this object.
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdRequestGuildAchievementsOverview()", new RemoteCallDelegate(InvokeUserCode_CmdRequestGuildAchievementsOverview), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdRequestGuildGvGBreakdown()", new RemoteCallDelegate(InvokeUserCode_CmdRequestGuildGvGBreakdown), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdRequestTownsOverview()", new RemoteCallDelegate(InvokeUserCode_CmdRequestTownsOverview), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdDeclineGuildInvitation(System.String,System.String)", new RemoteCallDelegate(InvokeUserCode_CmdDeclineGuildInvitation__String__String), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdJoinGuild(System.String,System.String)", new RemoteCallDelegate(InvokeUserCode_CmdJoinGuild__String__String), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdLeaveGuild()", new RemoteCallDelegate(InvokeUserCode_CmdLeaveGuild), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdLeaderLeaveGuild(System.String)", new RemoteCallDelegate(InvokeUserCode_CmdLeaderLeaveGuild__String), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdPlantTownTotem()", new RemoteCallDelegate(InvokeUserCode_CmdPlantTownTotem), true);

        // Parameter types are written with their CLR names (UInt32, Int32, String, Single) because
        // the text must match the method's full signature exactly.
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdInteractTownTotem(System.UInt32)", new RemoteCallDelegate(InvokeUserCode_CmdInteractTownTotem__UInt32), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdTownsInfo()", new RemoteCallDelegate(InvokeUserCode_CmdTownsInfo), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdPromotePlayerGuild(System.String)", new RemoteCallDelegate(InvokeUserCode_CmdPromotePlayerGuild__String), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdDemotePlayerGuild(System.String)", new RemoteCallDelegate(InvokeUserCode_CmdDemotePlayerGuild__String), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdKickPlayerGuild(System.String)", new RemoteCallDelegate(InvokeUserCode_CmdKickPlayerGuild__String), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdInvitePlayerGuild(System.String)", new RemoteCallDelegate(InvokeUserCode_CmdInvitePlayerGuild__String), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdCreateNewGuild(System.String,System.String)", new RemoteCallDelegate(InvokeUserCode_CmdCreateNewGuild__String__String), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdGetguildInfo(System.Single)", new RemoteCallDelegate(InvokeUserCode_CmdGetguildInfo__Single), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdDonateToGuild(System.Int32,System.Int32,System.Int32,System.Int32)", new RemoteCallDelegate(InvokeUserCode_CmdDonateToGuild__Int32__Int32__Int32__Int32), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdActivateGuildBonusGold(System.Int32)", new RemoteCallDelegate(InvokeUserCode_CmdActivateGuildBonusGold__Int32), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdActivateGuildBonusIAP(System.Int32)", new RemoteCallDelegate(InvokeUserCode_CmdActivateGuildBonusIAP__Int32), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdSaveMotd(System.String)", new RemoteCallDelegate(InvokeUserCode_CmdSaveMotd__String), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdBuyGuildUpgrade(System.Int32,System.Int32)", new RemoteCallDelegate(InvokeUserCode_CmdBuyGuildUpgrade__Int32__Int32), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdSaveDwhook(System.String)", new RemoteCallDelegate(InvokeUserCode_CmdSaveDwhook__String), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdSaveDkillwh(System.String)", new RemoteCallDelegate(InvokeUserCode_CmdSaveDkillwh__String), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdSaveDinvite(System.String)", new RemoteCallDelegate(InvokeUserCode_CmdSaveDinvite__String), true);
        // Target RPCs list the NetworkConnection first in the signature; they run on one chosen
        // client rather than on all.
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetReceiveGuildStatsOverview(Mirror.NetworkConnection,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetReceiveGuildStatsOverview__NetworkConnection__String));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetReceiveGuildStatsMemberTable(Mirror.NetworkConnection,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetReceiveGuildStatsMemberTable__NetworkConnection__String));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetGuildStatsDirty(Mirror.NetworkConnection)", new RemoteCallDelegate(InvokeUserCode_TargetGuildStatsDirty__NetworkConnection));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetReceiveGuildGvGBreakdown(Mirror.NetworkConnection,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetReceiveGuildGvGBreakdown__NetworkConnection__String));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetGuildKillsDirty(Mirror.NetworkConnection)", new RemoteCallDelegate(InvokeUserCode_TargetGuildKillsDirty__NetworkConnection));

        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetReceiveGuildStatsMemberDetail(Mirror.NetworkConnection,System.String,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetReceiveGuildStatsMemberDetail__NetworkConnection__String__String));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetReceiveTownsOverview(Mirror.NetworkConnection,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetReceiveTownsOverview__NetworkConnection__String));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetGuildMotdChanged(Mirror.NetworkConnection,System.Int32)", new RemoteCallDelegate(InvokeUserCode_TargetGuildMotdChanged__NetworkConnection__Int32));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetGuildChatRoom(Mirror.NetworkConnection,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetGuildChatRoom__NetworkConnection__String));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetRxGuildResponse(Mirror.NetworkConnection,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetRxGuildResponse__NetworkConnection__String));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetShowGuildInvite(Mirror.NetworkConnection,System.String,System.String,System.String,System.Int32,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetShowGuildInvite__NetworkConnection__String__String__String__Int32__String));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetNewGuildServerReply(Mirror.NetworkConnection,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetNewGuildServerReply__NetworkConnection__String));
        // This RPC carries its payload as a raw byte array rather than a string, so the receiver
        // is responsible for decoding it.
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetGuildInfoList(Mirror.NetworkConnection,System.Byte[])", new RemoteCallDelegate(InvokeUserCode_TargetGuildInfoList__NetworkConnection__ByteArray));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetShowPlantConfirm(Mirror.NetworkConnection,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetShowPlantConfirm__NetworkConnection__String));
    }

    /// <summary>
    /// Returning true tells Mirror this behaviour already carries its sync and remote-call
    /// plumbing.
    /// </summary>
    public override bool Weaved() {
        return true;
    }

    /// <summary>
    /// Every Network* property follows this pattern: the getter reads the backing field, and the
    /// setter must be used instead of writing the field directly, or the change is never marked
    /// dirty and never reaches clients.
    /// </summary>
    public int NetworkPlayerGuildID {
        get {
            return this.PlayerGuildID;
        }
        [param: In]
        set {
            // GeneratedSyncVarSetter does nothing when the value equals the current one; otherwise
            // it stores the value, sets dirty bit 1 so the field is sent in the next update, and
            // in host mode calls the hook with (old, new).
            base.GeneratedSyncVarSetter<int>(value, ref this.PlayerGuildID, 1uL, this._Mirror_SyncVarHookDelegate_PlayerGuildID);
        }
    }

    public int NetworkPlayerGuildRole {
        get {
            return this.PlayerGuildRole;
        }
        [param: In]
        set {
            // Bit 2; each property owns one distinct power of two, so bits must never be shared or
            // two fields would be sent together or missed.
            base.GeneratedSyncVarSetter<int>(value, ref this.PlayerGuildRole, 2uL, this._Mirror_SyncVarHookDelegate_PlayerGuildRole);
        }
    }

    public string NetworkPlayerGuildName {
        get {
            return this.PlayerGuildName;
        }
        [param: In]
        set {
            // Strings compare by value, so assigning an equal string marks nothing dirty and runs
            // no hook.
            base.GeneratedSyncVarSetter<string>(value, ref this.PlayerGuildName, 4uL, this._Mirror_SyncVarHookDelegate_PlayerGuildName);
        }
    }

    public int NetworkPlayerGuildMembers {
        get {
            return this.PlayerGuildMembers;
        }
        [param: In]
        set {
            // Bit 8; setting 5 when the field already holds 5 leaves the bit clear and skips
            // UpdateGuildOcupation.
            base.GeneratedSyncVarSetter<int>(value, ref this.PlayerGuildMembers, 8uL, this._Mirror_SyncVarHookDelegate_PlayerGuildMembers);
        }
    }

    public int NetworkPlayerGuildSize_v2 {
        get {
            return this.PlayerGuildSize_v2;
        }
        [param: In]
        set {
            base.GeneratedSyncVarSetter<int>(value, ref this.PlayerGuildSize_v2, 16uL, this._Mirror_SyncVarHookDelegate_PlayerGuildSize_v2);
        }
    }

    public string NetworkPlayerGuildOwnerID_v2 {
        get {
            return this.PlayerGuildOwnerID_v2;
        }
        [param: In]
        set {
            // A null hook means changes to this field are synced but no method is told about them.
            base.GeneratedSyncVarSetter<string>(value, ref this.PlayerGuildOwnerID_v2, 32uL, null);
        }
    }

    public string NetworkPlayerGuildCreationDate_v2 {
        get {
            return this.PlayerGuildCreationDate_v2;
        }
        [param: In]
        set {
            base.GeneratedSyncVarSetter<string>(value, ref this.PlayerGuildCreationDate_v2, 64uL, null);
        }
    }

    public long NetworkGuild_bank_gold {
        get {
            return this.Guild_bank_gold;
        }
        [param: In]
        set {
            // Gold is a long, so the hook delegate is typed Action<long, long> to match; a
            // mismatched delegate type would not compile against this setter.
            base.GeneratedSyncVarSetter<long>(value, ref this.Guild_bank_gold, 128uL, this._Mirror_SyncVarHookDelegate_Guild_bank_gold);
        }
    }

    public int NetworkGuild_bank_IAP_gems {
        get {
            return this.Guild_bank_IAP_gems;
        }
        [param: In]
        set {
            base.GeneratedSyncVarSetter<int>(value, ref this.Guild_bank_IAP_gems, 256uL, this._Mirror_SyncVarHookDelegate_Guild_bank_IAP_gems);
        }
    }

    public int NetworkGuild_bank_material_a {
        get {
            return this.Guild_bank_material_a;
        }
        [param: In]
        set {
            // Bit 512; no hook, so UI reading this value has to poll or rely on another hook
            // firing.
            base.GeneratedSyncVarSetter<int>(value, ref this.Guild_bank_material_a, 512uL, null);
        }
    }

    public int NetworkGuild_bank_material_b {
        get {
            return this.Guild_bank_material_b;
        }
        [param: In]
        set {
            base.GeneratedSyncVarSetter<int>(value, ref this.Guild_bank_material_b, 1024uL, null);
        }
    }

    public string NetworkGuild_motd {
        get {
            return this.Guild_motd;
        }
        [param: In]
        set {
            base.GeneratedSyncVarSetter<string>(value, ref this.Guild_motd, 2048uL, this._Mirror_SyncVarHookDelegate_Guild_motd);
        }
    }

    public float NetworkGuild_level {
        get {
            return this.Guild_level;
        }
        [param: In]
        set {
            // Floats compare exactly, so even a tiny change in level, such as 3.0 to 3.0001, marks
            // bit 4096 and calls UpdateGuildLevel.
            base.GeneratedSyncVarSetter<float>(value, ref this.Guild_level, 4096uL, this._Mirror_SyncVarHookDelegate_Guild_level);
        }
    }

    public int NetworkGuild_members_onserver {
        get {
            return this.Guild_members_onserver;
        }
        [param: In]
        set {
            // Bit 8192 = 1 << 13, following the doubling sequence 1, 2, 4 up to the last field.
            base.GeneratedSyncVarSetter<int>(value, ref this.Guild_members_onserver, 8192uL, this._Mirror_SyncVarHookDelegate_Guild_members_onserver);
        }
    }

    public string NetworkGuild_discord_invite_link {
        get {
            return this.Guild_discord_invite_link;
        }
        [param: In]
        set {
            base.GeneratedSyncVarSetter<string>(value, ref this.Guild_discord_invite_link, 16384uL, this._Mirror_SyncVarHookDelegate_Guild_discord_invite_link);
        }
    }

    public string Networkplayer_location_scene_name {
        get {
            return this.player_location_scene_name;
        }
        [param: In]
        set {
            // The scene-name hook runs only when the new string differs from the old one.
            base.GeneratedSyncVarSetter<string>(value, ref this.player_location_scene_name, 32768uL, this._Mirror_SyncVarHookDelegate_player_location_scene_name);
        }
    }

    public bool Networkis_map_instance {
        get {
            return this.is_map_instance;
        }
        [param: In]
        set {
            // Bit 65536 = 1 << 16; like the competitive flag below, it has no hook.
            base.GeneratedSyncVarSetter<bool>(value, ref this.is_map_instance, 65536uL, null);
        }
    }

    public bool Networkis_instance_competitive {
        get {
            return this.is_instance_competitive;
        }
        [param: In]
        set {
            // Bit 131072 = 1 << 17 is the highest used here, so these eighteen properties occupy
            // bits 0 through 17 and a new synced field must not reuse any of them.
            base.GeneratedSyncVarSetter<bool>(value, ref this.is_instance_competitive, 131072uL, null);
        }
    }

    /// <summary>
    /// Server-side body for this command, run only through the static invoker below after the
    /// server check passes.
    /// </summary>
    protected void UserCode_CmdRequestGuildAchievementsOverview() {}

    /// <summary>
    /// Mirror calls this with the receiving behaviour, the message reader and the sender; it must
    /// stay static to match the RemoteCallDelegate registered in the static constructor.
    /// </summary>
    protected static void InvokeUserCode_CmdRequestGuildAchievementsOverview(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection) {
        // Guards against the command body running where no server is active: it logs an error and
        // returns without casting or invoking.
        if (!NetworkServer.active) {
            Debug.LogError("Command CmdRequestGuildAchievementsOverview called on client.");
            return;
        }
        ((PlayerGuild)obj).UserCode_CmdRequestGuildAchievementsOverview();
    }
}
