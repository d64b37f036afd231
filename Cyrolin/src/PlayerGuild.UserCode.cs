/*
 * Routes guild-related Mirror network messages for a player object between server and client. Each
 * static Invoke wrapper first checks that the right side is running (the server for commands, the
 * client for target RPCs), reads the arguments from the NetworkReader in parameter order, casts
 * the behaviour to PlayerGuild and calls the matching UserCode method. On the client, those
 * methods pass JSON payloads to the stats and recent-deaths tabs, switch the guild chat channel,
 * show invites, MOTD notices and guild-creation results, and rebuild the guild info list. Shared
 * state touched here includes the cached recent-deaths tab, GuildChatRoom, ServerNamesGuildRoom
 * and GuildInfoList. Every target wrapper passes null for the connection parameter, so no handler
 * body can rely on it.
 */
using System;
using System.Linq;
using Cyrolin.UI.Hud;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;
using Pathfinding;



public partial class PlayerGuild : NetworkBehaviour
{
    // -- NewGuildUIV2 stats tab RPCs --

    protected void UserCode_CmdRequestGuildGvGBreakdown()
    {
    }

    /// <summary>
    /// Command wrapper with no arguments: nothing is read from the reader. It only forwards the
    /// call when the server is active; otherwise it logs an error and the call is dropped.
    /// </summary>
    protected static void InvokeUserCode_CmdRequestGuildGvGBreakdown(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdRequestGuildGvGBreakdown called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdRequestGuildGvGBreakdown();
        }
    }

    /// <summary>
    /// Hands the overview JSON to the tab returned by GetStatsTab. If there is no tab, it logs a
    /// warning and returns. Any exception from the lookup or from applying the JSON is caught and
    /// only its message is logged, so a malformed bundle never escapes the RPC handler.
    /// </summary>
    protected void UserCode_TargetReceiveGuildStatsOverview__NetworkConnection__String(NetworkConnection conn, string jsonBundle)
    {
        Debug.Log($"[INFO][Client][PlayerGuild][TargetReceiveGuildStatsOverview] received overview bundle");
        try
        {
            var tab = GetStatsTab();
            if (tab == null)
            {
                Debug.LogWarning($"[WARNING][Client][PlayerGuild][TargetReceiveGuildStatsOverview] stats_tab_not_found");
                return;
            }
            tab.ApplyOverviewJson(jsonBundle);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[ERROR][Client][PlayerGuild][TargetReceiveGuildStatsOverview] failed_to_apply ex={ex.Message}");
        }
    }

    /// <summary>
    /// Target RPC wrapper: it runs only when a client is active and reads exactly one string for
    /// the bundle.
    /// </summary>
    protected static void InvokeUserCode_TargetReceiveGuildStatsOverview__NetworkConnection__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetReceiveGuildStatsOverview called on server.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_TargetReceiveGuildStatsOverview__NetworkConnection__String(null, reader.ReadString());
        }
    }

    /// <summary>
    /// Same flow as the overview handler, but it feeds the member table JSON to
    /// ApplyMemberTableJson. The missing-tab and exception cases are logged and swallowed the same
    /// way.
    /// </summary>
    protected void UserCode_TargetReceiveGuildStatsMemberTable__NetworkConnection__String(NetworkConnection conn, string json)
    {
        Debug.Log($"[INFO][Client][PlayerGuild][TargetReceiveGuildStatsMemberTable] received member table");
        try
        {
            var tab = GetStatsTab();
            if (tab == null)
            {
                Debug.LogWarning($"[WARNING][Client][PlayerGuild][TargetReceiveGuildStatsMemberTable] stats_tab_not_found");
                return;
            }
            tab.ApplyMemberTableJson(json);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[ERROR][Client][PlayerGuild][TargetReceiveGuildStatsMemberTable] failed_to_apply ex={ex.Message}");
        }
    }

    /// <summary>
    /// Reads one string for the member table; the connection argument is always null here.
    /// </summary>
    protected static void InvokeUserCode_TargetReceiveGuildStatsMemberTable__NetworkConnection__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetReceiveGuildStatsMemberTable called on server.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_TargetReceiveGuildStatsMemberTable__NetworkConnection__String(null, reader.ReadString());
        }
    }

    /// <summary>
    /// Server signal that cached stats are stale: it clears the stats tab's own cache if the tab
    /// exists. When no tab is found, it does nothing and logs nothing. Unlike the apply handlers it
    /// has no try/catch, so an exception from ClearCache reaches the caller.
    /// </summary>
    protected void UserCode_TargetGuildStatsDirty__NetworkConnection(NetworkConnection conn)
    {
        var tab = GetStatsTab();
        if (tab != null)
        {
            tab.ClearCache();
            Debug.Log($"[INFO][{gameObject.scene.name}][PlayerGuild][TargetGuildStatsDirty] stats_cache_cleared_by_server");
        }
    }

    /// <summary>
    /// Signal-only RPC: nothing is read from the reader beyond the dispatch itself.
    /// </summary>
    protected static void InvokeUserCode_TargetGuildStatsDirty__NetworkConnection(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetGuildStatsDirty called on server.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_TargetGuildStatsDirty__NetworkConnection(null);
        }
    }

    /// <summary>
    /// GvG breakdown data goes to the recent-deaths tab, not the stats tab. The entry log sits
    /// outside the try block, so json?.Length ?? 0 lets a null payload log as 0 instead of throwing
    /// before the guarded section.
    /// </summary>
    protected void UserCode_TargetReceiveGuildGvGBreakdown__NetworkConnection__String(NetworkConnection conn, string json)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][PlayerGuild][TargetReceiveGuildGvGBreakdown] gvg_breakdown_received bytes={(json?.Length ?? 0)}");
        try
        {
            var tab = GetRecentDeathsTab();
            if (tab == null)
            {
                Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerGuild][TargetReceiveGuildGvGBreakdown] recent_deaths_tab_not_found");
                return;
            }
            tab.ApplyGvGBreakdownJson(json);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[ERROR][{gameObject.scene.name}][PlayerGuild][TargetReceiveGuildGvGBreakdown] failed_to_apply ex={ex.Message}");
        }
    }

    /// <summary>
    /// Reads a single string payload for the breakdown.
    /// </summary>
    protected static void InvokeUserCode_TargetReceiveGuildGvGBreakdown__NetworkConnection__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetReceiveGuildGvGBreakdown called on server.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_TargetReceiveGuildGvGBreakdown__NetworkConnection__String(null, reader.ReadString());
        }
    }

    /// <summary>
    /// Drops the cached recent-deaths tab reference instead of calling into the tab. Unlike
    /// TargetGuildStatsDirty, no cache inside a tab is cleared here; only this object's reference
    /// is reset to null.
    /// </summary>
    protected void UserCode_TargetGuildKillsDirty__NetworkConnection(NetworkConnection conn)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][PlayerGuild][TargetGuildKillsDirty] kills_dirty_signal_received");
        _cachedRecentDeathsTab = null;
    }

    /// <summary>
    /// No payload; the handler runs only when a client is active.
    /// </summary>
    protected static void InvokeUserCode_TargetGuildKillsDirty__NetworkConnection(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetGuildKillsDirty called on server.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_TargetGuildKillsDirty__NetworkConnection(null);
        }
    }

    /// <summary>
    /// Member detail carries the account id together with its JSON, so ApplyMemberDetailJson can
    /// tell which member the data belongs to. Errors and a missing tab are handled like the other
    /// stats handlers.
    /// </summary>
    protected void UserCode_TargetReceiveGuildStatsMemberDetail__NetworkConnection__String__String(NetworkConnection conn, string accountId, string json)
    {
        Debug.Log($"[INFO][Client][PlayerGuild][TargetReceiveGuildStatsMemberDetail] received member detail accountId={accountId}");
        try
        {
            var tab = GetStatsTab();
            if (tab == null)
            {
                Debug.LogWarning($"[WARNING][Client][PlayerGuild][TargetReceiveGuildStatsMemberDetail] stats_tab_not_found");
                return;
            }
            tab.ApplyMemberDetailJson(accountId, json);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[ERROR][Client][PlayerGuild][TargetReceiveGuildStatsMemberDetail] failed_to_apply ex={ex.Message}");
        }
    }

    /// <summary>
    /// Reads accountId first and json second; swapping the reads would hand the JSON in as the
    /// account id.
    /// </summary>
    protected static void InvokeUserCode_TargetReceiveGuildStatsMemberDetail__NetworkConnection__String__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetReceiveGuildStatsMemberDetail called on server.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_TargetReceiveGuildStatsMemberDetail__NetworkConnection__String__String(null, reader.ReadString(), reader.ReadString());
        }
    }

    // -- P3b — TOWN TOTEM RPCs --

    protected void UserCode_CmdRequestTownsOverview()
    {
    }

    /// <summary>
    /// Towns overview request wrapper: no arguments, and it runs on the server only.
    /// </summary>
    protected static void InvokeUserCode_CmdRequestTownsOverview(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdRequestTownsOverview called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdRequestTownsOverview();
        }
    }


    /// <summary>
    /// Passes the bundle straight to ApplyTownsOverview. There is no tab lookup or try/catch at
    /// this level, so any error handling depends on that method.
    /// </summary>
    protected void UserCode_TargetReceiveTownsOverview__NetworkConnection__String(NetworkConnection target, string jsonBundle)
    {
        ApplyTownsOverview(jsonBundle);
    }

    /// <summary>
    /// Reads one string for the towns bundle.
    /// </summary>
    protected static void InvokeUserCode_TargetReceiveTownsOverview__NetworkConnection__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetReceiveTownsOverview called on server.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_TargetReceiveTownsOverview__NetworkConnection__String(null, reader.ReadString());
        }
    }

    /// <summary>
    /// Shows the MOTD-changed notice only when every guard holds: this object is the local player,
    /// the incoming guildID equals PlayerGuildID, PlayerGeneral exists and its server load has
    /// finished. For example, guildID 42 arriving while PlayerGuildID is 0 returns silently.
    /// </summary>
    protected void UserCode_TargetGuildMotdChanged__NetworkConnection__Int32(NetworkConnection target, int guildID)
    {
        if (!isLocalPlayer || PlayerGuildID != guildID || PlayerGeneral == null || !PlayerGeneral.server_load_finish)
            return;

        // The null-conditionals skip the notice when ObjectHelper or NotificationHandler is
        // missing. A delegate is passed instead of a finished string, so the notification handler
        // decides when the localized text is produced.
        PlayerGeneral.ObjectHelper?.NotificationHandler?.UpdateLocalizedInfo(() =>
            Assets.SimpleLocalization.LocalizationManager.Localize("guild.new.motd.incomming"));
    }

    /// <summary>
    /// Reads the guild id as an int, which the handler compares with PlayerGuildID.
    /// </summary>
    protected static void InvokeUserCode_TargetGuildMotdChanged__NetworkConnection__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetGuildMotdChanged called on server.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_TargetGuildMotdChanged__NetworkConnection__Int32(null, reader.ReadInt());
        }
    }

    /// <summary>
    /// Marks that the server has named the guild room, then swaps the stored room. A null room is
    /// stored as an empty string. SetGuildChannel gets both the old and the new room plus the guild
    /// acronym from the account info.
    /// </summary>
    protected void UserCode_TargetGuildChatRoom__NetworkConnection__String(NetworkConnection target, string room)
    {
        ServerNamesGuildRoom = true;
        // The old value must be captured before GuildChatRoom is overwritten; otherwise
        // SetGuildChannel would get the new room twice and could not leave the previous channel.
        string oldGuildChatRoom = GuildChatRoom;
        GuildChatRoom = room ?? string.Empty;
        PlayerGeneral.ObjectHelper.IRC_UI.SetGuildChannel(
            oldGuildChatRoom,
            GuildChatRoom,
            PlayerGeneral.PlayerAccountInfo.PlayerGuildAcro,
            true);
    }

    /// <summary>
    /// Reads one string holding the room name.
    /// </summary>
    protected static void InvokeUserCode_TargetGuildChatRoom__NetworkConnection__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetGuildChatRoom called on server.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_TargetGuildChatRoom__NetworkConnection__String(null, reader.ReadString());
        }
    }


    protected void UserCode_CmdDeclineGuildInvitation__String__String(string hashInvite, string playerInviting)
    {
    }

    /// <summary>
    /// Reads hashInvite and then the inviting player's name; this order must match the order in
    /// which the command's arguments were serialized.
    /// </summary>
    protected static void InvokeUserCode_CmdDeclineGuildInvitation__String__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdDeclineGuildInvitation called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdDeclineGuildInvitation__String__String(reader.ReadString(), reader.ReadString());
        }
    }

    protected void UserCode_CmdJoinGuild__String__String(string hashInvite, string PlayerInviting)
    {
    }

    /// <summary>
    /// Join command wrapper: same two-string order as the decline wrapper (invite hash first,
    /// inviter second).
    /// </summary>
    protected static void InvokeUserCode_CmdJoinGuild__String__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdJoinGuild called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdJoinGuild__String__String(reader.ReadString(), reader.ReadString());
        }
    }

    protected void UserCode_CmdLeaveGuild()
    {
    }

    /// <summary>
    /// Leave command wrapper: no arguments, and it runs on the server only.
    /// </summary>
    protected static void InvokeUserCode_CmdLeaveGuild(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdLeaveGuild called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdLeaveGuild();
        }
    }

    protected void UserCode_CmdLeaderLeaveGuild__String(string newOwner)
    {
    }

    /// <summary>
    /// Reads the name passed as newOwner for the leader-leave command.
    /// </summary>
    protected static void InvokeUserCode_CmdLeaderLeaveGuild__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdLeaderLeaveGuild called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdLeaderLeaveGuild__String(reader.ReadString());
        }
    }

    // -- P3b — TOWN TOTEM RPCs --

    protected void UserCode_CmdPlantTownTotem()
    {
    }

    /// <summary>
    /// Totem planting command wrapper: no arguments.
    /// </summary>
    protected static void InvokeUserCode_CmdPlantTownTotem(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdPlantTownTotem called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdPlantTownTotem();
        }
    }

    protected void UserCode_CmdInteractTownTotem__UInt32(uint totemNetId)
    {
    }

    /// <summary>
    /// Reads the totem's network id as an unsigned int.
    /// </summary>
    protected static void InvokeUserCode_CmdInteractTownTotem__UInt32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdInteractTownTotem called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdInteractTownTotem__UInt32(reader.ReadUInt());
        }
    }

    protected void UserCode_TargetShowPlantConfirm__NetworkConnection__String(NetworkConnection target, string townDisplayName)
    {
    }

    /// <summary>
    /// Target RPC wrapper that reads the town display name as one string.
    /// </summary>
    protected static void InvokeUserCode_TargetShowPlantConfirm__NetworkConnection__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetShowPlantConfirm called on server.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_TargetShowPlantConfirm__NetworkConnection__String(null, reader.ReadString());
        }
    }

    protected void UserCode_CmdTownsInfo()
    {
    }

    /// <summary>
    /// Towns info command wrapper: no arguments.
    /// </summary>
    protected static void InvokeUserCode_CmdTownsInfo(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdTownsInfo called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdTownsInfo();
        }
    }

    protected void UserCode_CmdPromotePlayerGuild__String(string player)
    {
    }

    /// <summary>
    /// Reads one string naming the player to promote.
    /// </summary>
    protected static void InvokeUserCode_CmdPromotePlayerGuild__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdPromotePlayerGuild called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdPromotePlayerGuild__String(reader.ReadString());
        }
    }

    protected void UserCode_CmdDemotePlayerGuild__String(string player)
    {
    }

    /// <summary>
    /// Reads one string naming the player to demote.
    /// </summary>
    protected static void InvokeUserCode_CmdDemotePlayerGuild__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdDemotePlayerGuild called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdDemotePlayerGuild__String(reader.ReadString());
        }
    }

    protected void UserCode_CmdKickPlayerGuild__String(string player)
    {
    }

    /// <summary>
    /// Reads one string naming the player to kick.
    /// </summary>
    protected static void InvokeUserCode_CmdKickPlayerGuild__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdKickPlayerGuild called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdKickPlayerGuild__String(reader.ReadString());
        }
    }

    protected void UserCode_CmdInvitePlayerGuild__String(string player)
    {
    }

    /// <summary>
    /// Reads one string naming the player to invite.
    /// </summary>
    protected static void InvokeUserCode_CmdInvitePlayerGuild__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdInvitePlayerGuild called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdInvitePlayerGuild__String(reader.ReadString());
        }
    }

    protected void UserCode_CmdCreateNewGuild__String__String(string guildTag, string guildName)
    {
    }

    /// <summary>
    /// Reads guildTag and then guildName; the two strings are passed on in that order.
    /// </summary>
    protected static void InvokeUserCode_CmdCreateNewGuild__String__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdCreateNewGuild called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdCreateNewGuild__String__String(reader.ReadString(), reader.ReadString());
        }
    }

    protected void UserCode_CmdGetguildInfo__Single(float delay)
    {
    }

    /// <summary>
    /// Reads a single float that is passed on as the delay argument.
    /// </summary>
    protected static void InvokeUserCode_CmdGetguildInfo__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdGetguildInfo called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdGetguildInfo__Single(reader.ReadFloat());
        }
    }

    protected void UserCode_CmdDonateToGuild__Int32__Int32__Int32__Int32(int gold, int iap, int mat_a, int mat_b)
    {
    }

    /// <summary>
    /// Reads four ints in the fixed order gold, iap, mat_a, mat_b; any change to the order shifts
    /// every donation amount into the wrong parameter.
    /// </summary>
    protected static void InvokeUserCode_CmdDonateToGuild__Int32__Int32__Int32__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdDonateToGuild called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdDonateToGuild__Int32__Int32__Int32__Int32(reader.ReadInt(), reader.ReadInt(), reader.ReadInt(), reader.ReadInt());
        }
    }

    protected void UserCode_CmdActivateGuildBonusGold__Int32(int bonus_id)
    {
    }

    /// <summary>
    /// Reads one int as the gold bonus id.
    /// </summary>
    protected static void InvokeUserCode_CmdActivateGuildBonusGold__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdActivateGuildBonusGold called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdActivateGuildBonusGold__Int32(reader.ReadInt());
        }
    }

    protected void UserCode_CmdActivateGuildBonusIAP__Int32(int bonus_id)
    {
    }

    /// <summary>
    /// Reads one int as the IAP bonus id.
    /// </summary>
    protected static void InvokeUserCode_CmdActivateGuildBonusIAP__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdActivateGuildBonusIAP called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdActivateGuildBonusIAP__Int32(reader.ReadInt());
        }
    }

    protected void UserCode_CmdSaveMotd__String(string motd)
    {
    }

    /// <summary>
    /// Reads one string holding the new message of the day.
    /// </summary>
    protected static void InvokeUserCode_CmdSaveMotd__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdSaveMotd called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdSaveMotd__String(reader.ReadString());
        }
    }

    protected void UserCode_CmdBuyGuildUpgrade__Int32__Int32(int currency, int upgradeID)
    {
    }

    /// <summary>
    /// Reads currency first and upgradeID second, both as ints.
    /// </summary>
    protected static void InvokeUserCode_CmdBuyGuildUpgrade__Int32__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdBuyGuildUpgrade called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdBuyGuildUpgrade__Int32__Int32(reader.ReadInt(), reader.ReadInt());
        }
    }

    protected void UserCode_CmdSaveDwhook__String(string input)
    {
    }

    /// <summary>
    /// Reads one string input for CmdSaveDwhook.
    /// </summary>
    protected static void InvokeUserCode_CmdSaveDwhook__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdSaveDwhook called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdSaveDwhook__String(reader.ReadString());
        }
    }

    protected void UserCode_CmdSaveDkillwh__String(string input)
    {
    }

    /// <summary>
    /// Reads one string input for CmdSaveDkillwh.
    /// </summary>
    protected static void InvokeUserCode_CmdSaveDkillwh__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdSaveDkillwh called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdSaveDkillwh__String(reader.ReadString());
        }
    }

    protected void UserCode_CmdSaveDinvite__String(string input)
    {
    }

    /// <summary>
    /// Reads one string input for CmdSaveDinvite.
    /// </summary>
    protected static void InvokeUserCode_CmdSaveDinvite__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError((object)"Command CmdSaveDinvite called on client.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_CmdSaveDinvite__String(reader.ReadString());
        }
    }

    /// <summary>
    /// Turns the server's reply into localized text, injects it into every chat, and also shows it
    /// as a warning toast when GuildRefusalToast returns a value. A null result means only the chat
    /// line appears.
    /// </summary>
    protected void UserCode_TargetRxGuildResponse__NetworkConnection__String(NetworkConnection target, string reply)
    {
        var hud = PlayerGeneral.ObjectHelper;
        var localized = LocalizeGuildResponse(reply);
        hud.IRC_engine.inject_all_chats(localized);
        // The refusal check runs on the localized text, not the raw reply, so GuildRefusalToast
        // sees the same string the chats received.
        var refusal = GuildRefusalToast(localized);
        if (refusal != null) hud.NotificationHandler?.UpdateWarnings(refusal);
    }

    /// <summary>
    /// Reads one string reply.
    /// </summary>
    protected static void InvokeUserCode_TargetRxGuildResponse__NetworkConnection__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetRxGuildResponse called on server.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_TargetRxGuildResponse__NetworkConnection__String(null, reader.ReadString());
        }
    }

    /// <summary>
    /// Handles an incoming guild invite. An invite from a muted sender is declined right away with
    /// the same hash and inviter, so the server still gets an answer. Otherwise the HUD offers it
    /// with accept and decline callbacks, and the invite sound plays only after the offer succeeds.
    /// </summary>
    protected void UserCode_TargetShowGuildInvite__NetworkConnection__String__String__String__Int32__String(NetworkConnection target, string guildInvite, string guild, string guildAcro, int guildMem, string hashInvite)
    {
        if (PlayerGeneral.ObjectHelper.IRC_UI != null && PlayerGeneral.ObjectHelper.IRC_UI.IsMuted(guildInvite))
        {
            CmdDeclineGuildInvitation(hashInvite, guildInvite);
            return;
        }
        // For example, guildMem 12, acronym "ABC" and guild "Name" give the text "12 members ·
        // [ABC] Name". The same three values go in that order as arguments for the localization
        // key. Both callbacks capture hashInvite and guildInvite and pass them as (hash, inviter).
        if (!HudRuntimeController.Offer(PlayerGeneral.ObjectHelper, "Guild", guildInvite,
                guildMem + " members · [" + guildAcro + "] " + guild, 0f,
                () => CmdJoinGuild(hashInvite, guildInvite),
                () => CmdDeclineGuildInvitation(hashInvite, guildInvite),
                "ui.hud.0.members.1.2", new[] { guildMem.ToString(), guildAcro, guild }))
        {
            // When Offer returns false, the invite is only logged as dropped: no decline is sent
            // to the server and no sound plays.
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerGuild][TargetShowGuildInvite] HUD V3 not running; guild invite from {guildInvite} dropped");
            return;
        }
        PlayerGeneral.ObjectHelper.trigger_SFX_UI("guild_invite");
    }

    /// <summary>
    /// Reads string, string, string, int, string in the order inviter, guild name, acronym, member
    /// count, invite hash.
    /// </summary>
    protected static void InvokeUserCode_TargetShowGuildInvite__NetworkConnection__String__String__String__Int32__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetShowGuildInvite called on server.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_TargetShowGuildInvite__NetworkConnection__String__String__String__Int32__String(null, reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadInt(), reader.ReadString());
        }
    }

    /// <summary>
    /// Processes the server's answer to a guild creation request. Literal backslash-n sequences
    /// become real newlines, and a null reply is treated as empty. Any reply containing
    /// "successfully" counts as a creation.
    /// </summary>
    protected void UserCode_TargetNewGuildServerReply__NetworkConnection__String(NetworkConnection target, string reply)
    {
        reply = (reply ?? string.Empty).Replace("\\n", "\n");
        var created = reply.Contains("successfully");
        // Traces: a reply without "successfully" always sets closePopup true. A success while
        // PlayerGuildID is 7 sets it false. A success while PlayerGuildID is 0 sets it true,
        // unless the override below applies.
        var closePopup = PlayerGuildID == 0 || !created;
        // The override applies only to a success when neither NewGuildCreatePending nor
        // NewGuildCreateCanSubmit is set; closePopup is then forced false.
        if (created && !NewGuildCreatePending && !NewGuildCreateCanSubmit)
            closePopup = false;
        // A refusal key in Item1 turns the result into a red localized message, with Item2 as the
        // fallback text. Otherwise the raw reply goes to FinishNewGuildCreateRequest. Both paths
        // receive the same closePopup value.
        var refusal = GetNewGuildCreateRefusal(reply);
        if (refusal.Item1 != null)
            SetNewGuildCreateLocalizedState(
                () =>
                    "<color=red>" +
                    ArmoryLocalizationHelper.LocalizeWithFallback(refusal.Item1, refusal.Item2) +
                    "</color>",
                false,
                closePopup);
        else
            FinishNewGuildCreateRequest(reply, closePopup);
        // closePopup can be false only after a reply containing "successfully", so chat reconnects
        // only on creation. The reconnect also requires PlayerGeneral and its ObjectHelper to
        // exist.
        if (!closePopup && PlayerGeneral != null && PlayerGeneral.ObjectHelper != null)
            PlayerGeneral.Connectchat();
    }

    /// <summary>
    /// Reads one string reply.
    /// </summary>
    protected static void InvokeUserCode_TargetNewGuildServerReply__NetworkConnection__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetNewGuildServerReply called on server.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_TargetNewGuildServerReply__NetworkConnection__String(null, reader.ReadString());
        }
    }

    /// <summary>
    /// Rebuilds GuildInfoList from the received bytes before raising GuildInfoListReceived, so
    /// subscribers read the new list. The null-conditional skips the event when nothing is
    /// subscribed.
    /// </summary>
    protected void UserCode_TargetGuildInfoList__NetworkConnection__ByteArray(NetworkConnection target, byte[] guildinfo)
    {
        GuildInfoList = deserializeList(guildinfo);
        GuildInfoListReceived?.Invoke();
    }

    /// <summary>
    /// ReadBytesAndSize reads a length-prefixed byte array, which is the guild info payload passed
    /// to deserializeList.
    /// </summary>
    protected static void InvokeUserCode_TargetGuildInfoList__NetworkConnection__ByteArray(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError((object)"TargetRPC TargetGuildInfoList called on server.");
        }
        else
        {
            ((PlayerGuild)(object)obj).UserCode_TargetGuildInfoList__NetworkConnection__ByteArray(null, reader.ReadBytesAndSize());
        }
    }
}
