/*
 * Registers PlayerGuild's remote calls in Mirror's RemoteProcedureCalls table: 14 commands that
 * clients send to the server and 10 RPCs that the server sends to clients, each tied to its invoke
 * delegate. The static constructor runs once, before the type is first used, so the table is
 * filled before any PlayerGuild message can be dispatched. Each entry is keyed by its full
 * signature string, from which Mirror derives the id both ends use to find the handler. Each
 * string must therefore match its method's return type, name and parameter types exactly.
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
    /// <summary>
    /// Registration is per type, not per instance, so every PlayerGuild object shares these
    /// entries.
    /// </summary>
    static PlayerGuild()
    {
        // The final true is requiresAuthority, so the server accepts these commands only from the
        // client that owns this object.
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdRequestHonorTabSummary()", new RemoteCallDelegate(InvokeUserCode_CmdRequestHonorTabSummary), true);
        // Parameter types are written with full names such as System.String, and the delegate
        // name's suffix repeats them, here __String.
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdGrantHonor(System.String)", new RemoteCallDelegate(InvokeUserCode_CmdGrantHonor__String), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdReportHonorNudgeMute(System.Boolean)", new RemoteCallDelegate(InvokeUserCode_CmdReportHonorNudgeMute__Boolean), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdLookupGuildIdentity(System.String,System.Int32)", new RemoteCallDelegate(InvokeUserCode_CmdLookupGuildIdentity__String__Int32), true);
        // Arrays appear as System.Int32[] in the signature but as Int32_Array in the delegate
        // name; changing the parameter type needs both updated.
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdResolveGuildIdentities(System.Int32[],System.Int32)", new RemoteCallDelegate(InvokeUserCode_CmdResolveGuildIdentities__Int32_Array__Int32), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdRequestGuildMembership(System.Int32)", new RemoteCallDelegate(InvokeUserCode_CmdRequestGuildMembership__Int32), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdRequestGuildRelations(System.Int32)", new RemoteCallDelegate(InvokeUserCode_CmdRequestGuildRelations__Int32), true);
        // The order Int32, String, Int32 is part of the key, so reordering the method's parameters
        // without editing this string breaks the match.
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdDeclareGuildFoe(System.Int32,System.String,System.Int32)", new RemoteCallDelegate(InvokeUserCode_CmdDeclareGuildFoe__Int32__String__Int32), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdRequestGuildAlly(System.Int32,System.Int32)", new RemoteCallDelegate(InvokeUserCode_CmdRequestGuildAlly__Int32__Int32), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdAcceptGuildAlly(System.Int32,System.Int64,System.Int32)", new RemoteCallDelegate(InvokeUserCode_CmdAcceptGuildAlly__Int32__Int64__Int32), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdRemoveGuildAlly(System.Int32,System.Int64,System.Int32)", new RemoteCallDelegate(InvokeUserCode_CmdRemoveGuildAlly__Int32__Int64__Int32), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdRequestGuildStatsOverview(System.Int32,System.Int32)", new RemoteCallDelegate(InvokeUserCode_CmdRequestGuildStatsOverview__Int32__Int32), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdRequestGuildStatsMemberTable(System.Int32,System.Boolean)", new RemoteCallDelegate(InvokeUserCode_CmdRequestGuildStatsMemberTable__Int32__Boolean), true);
        RemoteProcedureCalls.RegisterCommand(typeof(PlayerGuild), "System.Void PlayerGuild::CmdRequestGuildStatsMemberDetail(System.String,System.Int32)", new RemoteCallDelegate(InvokeUserCode_CmdRequestGuildStatsMemberDetail__String__Int32), true);
        // RPCs take no authority flag, and the NetworkConnection target parameter is still listed
        // in the signature.
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetReceiveGuildAchievementsOverview(Mirror.NetworkConnection,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetReceiveGuildAchievementsOverview__NetworkConnection__String));
        // The array parameters appear here as System.Int32[] and System.Int64[], while the
        // delegate name writes them as Int32Array and Int64Array.
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetReceiveGuildAchievementDeltas(Mirror.NetworkConnection,System.Int32[],System.Int64[],System.Int32[],System.Int64[],System.Int64[])", new RemoteCallDelegate(InvokeUserCode_TargetReceiveGuildAchievementDeltas__NetworkConnection__Int32Array__Int64Array__Int32Array__Int64Array__Int64Array));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetHonorTabSummary(Mirror.NetworkConnection,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetHonorTabSummary__NetworkConnection__String));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetHonorGrantResult(Mirror.NetworkConnection,System.Boolean,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetHonorGrantResult__NetworkConnection__Boolean__String));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetShowHonorError(Mirror.NetworkConnection,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetShowHonorError__NetworkConnection__String));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetHonorNudge(Mirror.NetworkConnection)", new RemoteCallDelegate(InvokeUserCode_TargetHonorNudge__NetworkConnection));
        // The eleven listed types, five of them Int64, must match the method's parameters one for
        // one; otherwise the derived id differs and the call finds no handler.
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetGuildIdentityResult(Mirror.NetworkConnection,System.Int32,System.String,System.String,System.Int64,System.Int64,System.Int64,System.Int64,System.Int64,System.String,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetGuildIdentityResult__NetworkConnection__Int32__String__String__Int64__Int64__Int64__Int64__Int64__String__String));
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetGuildMembershipState(Mirror.NetworkConnection,System.Int32,System.String,System.Int64,System.Int64,System.Int64,System.Int64,System.Int64,System.String,System.String,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetGuildMembershipState__NetworkConnection__Int32__String__Int64__Int64__Int64__Int64__Int64__String__String__String));
        // Six consecutive Int64 values here, against five in the membership state entry above,
        // must track each method's own parameter count.
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetGuildMembershipMutation(Mirror.NetworkConnection,System.String,System.Int64,System.Int64,System.Int64,System.Int64,System.Int64,System.Int64,System.String,System.String,System.String,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetGuildMembershipMutation__NetworkConnection__String__Int64__Int64__Int64__Int64__Int64__Int64__String__String__String__String));
        // One Int32 request id followed by four strings completes the relations reply signature.
        RemoteProcedureCalls.RegisterRpc(typeof(PlayerGuild), "System.Void PlayerGuild::TargetGuildRelationsResult(Mirror.NetworkConnection,System.Int32,System.String,System.String,System.String,System.String)", new RemoteCallDelegate(InvokeUserCode_TargetGuildRelationsResult__NetworkConnection__Int32__String__String__String__String));
    }
}
