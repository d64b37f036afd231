/*
 * Server-side network commands and client-bound replies for one player object, written against
 * Mirror's Command, ClientRpc and TargetRpc attributes. Each Command runs on the server for the
 * owning client's call and first passes guards such as server activity, a live connection,
 * void_valid, staff flags or a loaded scene. It then hands the work to a service singleton or
 * starts a coroutine on this behaviour. TargetRpc methods run on the owning client and pass
 * decoded payloads to client managers. Many chat replies go through the shared
 * _console_server_chat_response field, which is set, read by SendToQueueChatMessage and then
 * cleared. ClientRpc methods play sounds and visual effects on the other clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Firebase;
using Firebase.Auth;
using Newtonsoft.Json;
using Unity.Services.Core;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using UnityEngine.UI;
using Mirror;
using Mirror.RemoteCalls;
using Time = UnityEngine.Time;
using System.Text;
using System.IO.Compression;
using YamlDotNet.Core;
using Random = UnityEngine.Random;
using System.Security.Cryptography;
using UnityEngine.Networking;

public partial class PlayerGeneral : NetworkBehaviour
{
    /// <summary>
    /// Reflection binding flags that match instance members that are not public; this part of the
    /// class only declares them.
    /// </summary>
    public static readonly BindingFlags OrbMovementFields = BindingFlags.Instance | BindingFlags.NonPublic;
    static readonly Color PartyMinimapColour = new Color(0f, 0.6689658f, 1f);
    /// <summary>
    /// Static, so every PlayerGeneral instance shares this one buffer; 16 is only the starting
    /// capacity and a List grows past it when more hits are added.
    /// </summary>
    static readonly List<RaycastHit2D> s_sightHits = new List<RaycastHit2D>(16);
    /// <summary>
    /// Starts at int.MinValue, which is outside Unity's layer index range of 0 to 31.
    /// </summary>
    static int s_wallLayer = int.MinValue;

    [Command]
    void CmdRequestBestiaryData()
    {
        // Unity's bool operator on the component is false once the object has been destroyed, so a
        // command that arrives during teardown stops here instead of touching fields.
        if (!this) return;
        if (string.IsNullOrEmpty(character_name)) return;
        if (bestiary_data == null) return;
        string cname = character_name;
        // Sends the serialized bestiary to the calling connection only; the client side,
        // TargetUpdateBestiaryData, decodes it with Decode9 and then runs the questing merge.
        CommandInternalSenders.TargetUpdateBestiaryData(connectionToClient, bestiary_data.GetData());
        // Logs through the error channel even on success. The line records the object name, the
        // character and the player_data length, or the word null when player_data is missing.
        Debugger.InstanceError(
            "Called CmdRequestBestiaryData on " + gameObject.name + " for " + cname + "\nConnection object player_data length " + (player_data == null ? "null" : player_data.GetData().Length.ToString()) + ".");
    }
    [Command]
    void CmdBetaDebug(BetaDebugRequest request)
    {
        // Every rejection echoes request.request_id as reply_id. The client handler
        // TargetBetaDebugReply drops a reply whose id is zero, negative or different from the one
        // it is waiting for, so without the echo the client would keep waiting.
        if (!NetworkServer.active || connectionToClient == null)
        {
            CommandInternalSenders.TargetBetaDebugReply(connectionToClient, new BetaDebugState
            {
                success = false,
                reply_id = request.request_id,
                message = "Command rejected before connection was ready."
            });
            return;
        }
        // The checks run in a set order: build allows the tool, admin rights not revoked for the
        // session, then the character's staff flag. The first failure decides the message the
        // client sees.
        if (!BetaDebugService.CanUse())
        {
            DenyBetaDebug(request, "Command rejected on release build.");
            return;
        }
        if (SelneLixSecurity.AdminRevoked())
        {
            DenyBetaDebug(request, "Admin access revoked during gameplay.");
            return;
        }
        if (!BetaDebugService.IsAdmin(holy_ones_calling))
        {
            DenyBetaDebug(request, "Command rejected because character is not Beta admin.");
            return;
        }
        // Runs as a coroutine on this behaviour, so Unity stops it if this GameObject is destroyed
        // or deactivated partway through.
        StartCoroutine(BetaDebugService.CoExecute(this, request));
    }

    [Command]
    void CmdAgentOrbSpill(string token)
    {
        // An outdated build token is answered with a chat line and nothing is published.
        if (!SupportBridgeSecurity.VersionMatches(token))
        {
            TargetSendToChat(connectionToClient, "Met-Agent telemetry blocked: build token is outdated.");
            return;
        }
        DebugServer.Instance.PublishAgentOrbSpill(this, token);
    }

    [Command]
    void CmdBeginBugReport(string description, string buildToken, int screenshotCount)
    {
        // A rejected start is answered with an empty conversation id. On the client,
        // TargetBugReportResult treats the empty id as a plain chat message and leaves any open
        // report form alone.
        if (!BugReportService.EnqueueBegin(this, description, buildToken, screenshotCount))
            TargetBugReportResult(connectionToClient, "", "Report rejected.", 0);
    }

    [Command(channel = Channels.Unreliable)]
    void CmdBugReportScreenshot(string reportId, int index, byte[] bytes)
    {
        // Screenshots go over the unreliable channel, so one can be lost or arrive out of order;
        // the index travels with each block of bytes to BugReportService.AddScreenshot.
        BugReportService.AddScreenshot(this, reportId, index, bytes);
    }

    [Command]
    void CmdFinishBugReport(string reportId)
    {
        // Finishing, listing and opening reports pass straight to BugReportService with this
        // player, without extra checks here.
        BugReportService.Finish(this, reportId);
    }

    [Command]
    void CmdBugReportList(int page, bool compact)
    {
        BugReportService.SendList(this, page, compact);
    }

    [Command]
    void CmdBugReportOpen(int number)
    {
        BugReportService.SendOpen(this, number);
    }

    [Command]
    void CmdBeginBugReportAnswer(string conversationId, int index, string description, int screenshotCount)
    {
        // A rejected answer echoes the conversation id rather than an empty string. The client
        // then takes the non-empty path in TargetBugReportResult, which closes the open report
        // row.
        if (!BugReportService.EnqueueAnswerBegin(this, conversationId, index, description, screenshotCount))
            TargetBugReportResult(connectionToClient, conversationId, "Answer rejected.", 0);
    }

    [Command]
    void CmdNetDebug(bool enabled)
    {
        if (!NetworkServer.active || connectionToClient == null)
            return;
        // holy_ones_calling is the staff flag used here; non-staff callers get a chat refusal and
        // the setting stays unchanged.
        if (!holy_ones_calling)
        {
            TargetSendToChat(connectionToClient, "'/net' is staff-only.");
            return;
        }
        // Only this player's _net_debug_enabled changes; the chat reply repeats the new state.
        _net_debug_enabled = enabled;
        TargetSendToChat(connectionToClient, "Net diagnostics " + (enabled ? "ON." : "OFF."));
    }

    [Command]
    void CmdDailyMoodStatus()
    {
        if (!NetworkServer.active || connectionToClient == null) return;
        // Status and vote both need a live server and connection; DailyMood then answers or counts
        // the vote for this player.
        DailyMood.SendStatus(this, connectionToClient);
    }

    [Command]
    void CmdDailyMoodVote(bool vote_positive)
    {
        if (!NetworkServer.active || connectionToClient == null) return;
        DailyMood.ApplyVote(this, vote_positive);
    }

    [Command]
    void CmdDuelRequest(string target_name)
    {
        if (!NetworkServer.active || connectionToClient == null)
            return;
        // Duel commands are ignored until GameServer reports the scene as loaded.
        if (GameServer.instance.scene_loaded == false) return;
        var manager = DuelManager.instance;
        // Only the request path tells the player that duels are unavailable; CmdDuelAnswer returns
        // quietly in the same case.
        if (manager == null)
        {
            TargetSendToChat(connectionToClient, "Duels are not available right now.");
            return;
        }
        // The challenged and challenging players are found by name through DuelManager, so the
        // client sends names, not object ids.
        PlayerGeneral target = manager.FindPlayerByName(target_name);
        manager.RequestDuel(this, target);
    }

    [Command]
    void CmdDuelAnswer(string challenger_name, bool accept)
    {
        if (!NetworkServer.active || connectionToClient == null)
            return;
        if (GameServer.instance.scene_loaded == false) return;
        var manager = DuelManager.instance;
        if (manager == null)
            return;
        PlayerGeneral challenger = manager.FindPlayerByName(challenger_name);
        manager.AnswerDuel(this, challenger, accept);
    }

    [Command]
    void CmdStartGathering(uint node_net_id)
    {
        if (!NetworkServer.active || connectionToClient == null) return;
        if (GameServer.instance.scene_loaded == false) return;
        if (GatheringService.instance == null) return;
        // Reads this player's own NetworkIdentity. The next check stops a client from naming its
        // own netId as the node, and a missing identity counts as id 0.
        NetworkIdentity node_identity = GetComponent<NetworkIdentity>();
        if (node_net_id == (node_identity == null ? 0u : node_identity.netId)) return;
        // An id that is not among the server's spawned objects is answered with zero start, zero
        // duration and a zero position, so the client's gathering window gets an empty progress
        // state.
        if (!NetworkServer.spawned.TryGetValue(node_net_id, out NetworkIdentity node_id) || node_id == null)
        {
            TargetGatherProgress(connectionToClient, 0d, 0d, Vector2.zero);
            return;
        }
        GatheringService.instance.StartGathering(this, node_id.gameObject);
    }

    [Command]
    void CmdStartGatheringWithProgress(uint node_net_id)
    {
        if (!NetworkServer.active || connectionToClient == null) return;
        if (GameServer.instance.scene_loaded == false) return;
        if (GatheringService.instance == null) return;
        NetworkIdentity node_identity = GetComponent<NetworkIdentity>();
        if (node_net_id == (node_identity == null ? 0u : node_identity.netId)) return;
        // Unlike CmdStartGathering, an unknown node id here returns without sending any progress
        // reply.
        if (!NetworkServer.spawned.TryGetValue(node_net_id, out NetworkIdentity node_id) || node_id == null) return;
        GatheringService.instance.StartGatheringWithProgress(this, node_id.gameObject);
    }

    [Command]
    void CmdMailSend(string recipient_name, string body)
    {
        // Every mail command needs void_valid and then passes its arguments unchanged to the
        // matching MailService handler; recipient names, limits and timestamps are all checked
        // there.
        if (!void_valid) return;
        MailService.instance.HandleSend(this, recipient_name, body);
    }

    [Command]
    void CmdMailInbox(string conversation_with, int limit)
    {
        if (!void_valid) return;
        MailService.instance.HandleInbox(this, conversation_with, limit);
    }

    [Command]
    void CmdMailRead(string other_name, long up_to_created)
    {
        if (!void_valid) return;
        MailService.instance.HandleRead(this, other_name, up_to_created);
    }

    [Command]
    void CmdMailCollect(string other_name, long created)
    {
        if (!void_valid) return;
        MailService.instance.HandleCollect(this, other_name, created);
    }

    [Command]
    void CmdMailDelete(string other_name, long created)
    {
        if (!void_valid) return;
        MailService.instance.HandleDelete(this, other_name, created);
    }

    [Command]
    void CmdMailBlock(string other_name, string blocked_name, bool blocked)
    {
        if (!void_valid) return;
        MailService.instance.HandleBlock(this, other_name, blocked_name, blocked);
    }

    [Command]
    void CmdMailBlockedInbox(string conversation_with, int limit)
    {
        if (!void_valid) return;
        MailService.instance.HandleBlockedInbox(this, conversation_with, limit);
    }

    [Command]
    void CmdMailBlocks(string owner_name)
    {
        if (!void_valid) return;
        MailService.instance.HandleBlocks(this, owner_name);
    }

    [Command]
    void CmdSummonPet(int pet_id)
    {
        if (!NetworkServer.active || connectionToClient == null)
            return;
        if (GameServer.instance.scene_loaded == false) return;
        // Summoning stays silent when PetManager is not present or the scene has not loaded yet.
        if (PetManager.instance == null) return;
        PetManager.instance.SummonPet(this, pet_id);
    }

    [Command]
    void CmdPortalEntryConfirm(uint portal_net_id, uint instance_id, bool confirm)
    {
        if (!void_valid) return;
        // The player's yes or no for a portal is matched by portal net id and instance id inside
        // PortalEntryConfirmService.
        PortalEntryConfirmService.HandleConfirm(this, portal_net_id, instance_id, confirm);
    }

    [Command]
    void CmdCheckReportReminder()
    {
        if (!NetworkServer.active || connectionToClient == null) return;
        // Sends whether this account filed a recent report. On the client, TargetReportReminder
        // does nothing when one exists, and otherwise shows the mail icon with a count of one.
        TargetReportReminder(connectionToClient, BugReportService.HasRecentReport(account_name));
    }

    [Command]
    void CmdTradeSearch(int mode, string keyword)
    {
        // Trade commands share a pattern: BeginLiveTradeCommand must accept the call, then the
        // level gate must pass, and a failure shows the level_5_required notice. Removal, cancel
        // and status below skip the level gate.
        if (!BeginLiveTradeCommand(this)) return;
        if (!CanAccessLiveTrade()) { ShowTradeNotice("level_5_required"); return; }
        StartCoroutine(SearchTrade((TradeListingMode)mode, keyword));
    }

    [Command]
    void CmdTradeMine(int mode)
    {
        if (!BeginLiveTradeCommand(this)) return;
        if (!CanAccessLiveTrade()) { ShowTradeNotice("level_5_required"); return; }
        // The connection is captured now because the callback runs after the coroutine has waited.
        // It is checked for null and readiness again, since the client may have left in the
        // meantime.
        var connection = connectionToClient;
        StartCoroutine(LiveTradeService.Instance.Mine((TradeListingMode)mode, owner =>
        {
            if (connection == null || !connection.isReady) return;
            // Version 0 skips the AcceptTradeResponse check in TargetTradeRead, so this reply is
            // accepted as long as TradeManager.IsCurrentFrame allows version 0.
            TargetTradeRead(connection, 0, "mine", mode.ToString(), owner);
        }));
    }

    [Command]
    void CmdTradeQuote(int mode, int item_id)
    {
        if (!BeginLiveTradeCommand(this)) return;
        if (!CanAccessLiveTrade()) { ShowTradeNotice("level_5_required"); return; }
        StartCoroutine(SendTradeQuote((TradeListingMode)mode, item_id));
    }

    [Command]
    void CmdTradeHistory(int mode, int item_id, int slots, int runes)
    {
        if (!BeginLiveTradeCommand(this)) return;
        if (!CanAccessLiveTrade()) { ShowTradeNotice("level_5_required"); return; }
        StartCoroutine(SendTradeHistory((TradeListingMode)mode, item_id, slots, runes));
    }

    [Command]
    void CmdTradeList(string serial, int mode, int price, string order, bool descending, int page)
    {
        if (!BeginLiveTradeCommand(this)) return;
        if (!CanAccessLiveTrade()) { ShowTradeNotice("level_5_required"); return; }
        // The client's serial is rebuilt through ItemLinkService.SerializeFromRow for this player
        // before listing. mode is passed both as the raw int and as the TradeListingMode enum.
        StartCoroutine(ListTrade(ItemLinkService.SerializeFromRow(this, serial), mode, price, (TradeListingMode)mode, order, descending, page));
    }

    [Command]
    void CmdTradeBuy(string serial, long listing_id, int expected_price)
    {
        if (!BeginLiveTradeCommand(this)) return;
        if (!CanAccessLiveTrade()) { ShowTradeNotice("level_5_required"); return; }
        StartCoroutine(BuyTrade(serial, listing_id, expected_price));
    }

    [Command]
    void CmdTradeRemove(string account, long listing_id)
    {
        // The account string from the client must equal this player's account_name, so a player
        // can only remove their own listings; a mismatch is dropped without a reply.
        if (account != account_name) return;
        if (!BeginLiveTradeCommand(this)) return;
        StartCoroutine(removefromshopTrade(account, listing_id));
    }

    [Command]
    void CmdTradeOrderPost(string serial, string order_text)
    {
        if (!BeginLiveTradeCommand(this)) return;
        // Posting a buy order uses CanPostTradeOrder instead of CanAccessLiveTrade, but a failure
        // shows the same level notice.
        if (!CanPostTradeOrder()) { ShowTradeNotice("level_5_required"); return; }
        StartCoroutine(PostTradeOrder(serial, order_text));
    }

    [Command]
    void CmdTradeOrderFill(string serial, long order_id, int expected_price)
    {
        if (!BeginLiveTradeCommand(this)) return;
        if (!CanAccessLiveTrade()) { ShowTradeNotice("level_5_required"); return; }
        StartCoroutine(FillTradeOrder(serial, order_id, expected_price));
    }

    [Command]
    void CmdTradeOrderCancel(string account, long order_id)
    {
        // Same account match as CmdTradeRemove: only the caller's own orders can be cancelled.
        if (account != account_name) return;
        if (!BeginLiveTradeCommand(this)) return;
        StartCoroutine(CreateTradeOrderCancel(account, order_id));
    }

    [Command]
    void CmdTradeOrders(int page, string keyword)
    {
        if (!BeginLiveTradeCommand(this)) return;
        if (!CanAccessLiveTrade()) { ShowTradeNotice("level_5_required"); return; }
        StartCoroutine(SearchTradeOrder((TradeListingMode)page, keyword));
    }

    [Command]
    void CmdTradeOrdersMine(int page)
    {
        if (!BeginLiveTradeCommand(this)) return;
        if (!CanAccessLiveTrade()) { ShowTradeNotice("level_5_required"); return; }
        StartCoroutine(SearchMyTradeOrder((TradeListingMode)page));
    }

    [Command]
    void CmdTradeStatus(string account)
    {
        // The status request also needs a matching account name and has no level gate.
        if (account != account_name) return;
        if (!BeginLiveTradeCommand(this)) return;
        StartCoroutine(LiveTradeService.Instance.TradeStatus(account));
    }

    [Command]
    void CmdOnlinePlayerCount()
    {
        if (!NetworkServer.active || connectionToClient == null) return;
        // Counts every entry in Mirror's server connection table, which includes connections that
        // have no character logged in.
        TargetOnlinePlayerCount(connectionToClient, NetworkServer.connections.Count);
    }

    [Command]
    void CmdInstanceRequest(string monster_name, string instance_name, int Seed)
    {
        // The portal sound plays in the player's scene before the instance is built.
        SoundManager.PlaySoundPlayerScene(audio_source, instance_power, transform.position);
        // The seed is passed by ref, so CreateInstanceObject receives the value EliteZoneService
        // left in it, not the client's original.
        EliteZoneService.ApplyRequestSeedSecret(monster_name, ref Seed);
        InstanceManager.instance.CreateInstanceObject(monster_name, instance_name, Seed, connectionToClient);
    }

    [Command]
    void CmdSetTitleInUse(int title_id)
    {
        // Only ids 1 through 104 are accepted; 0, negative values and higher ids, including the
        // purchasable 105 to 107, are ignored without a reply.
        if (0 < title_id && title_id <= 104)
            set_title_id_server = title_id;
    }

    [Command]
    void CmdBuyIAPTitle(int title_id, int amount)
    {
        // With amount 1 the chosen title for ids 105 to 107 is replaced by one the player already
        // owns. For 107 the 105 check runs last, so owning 105 and 106 and asking for 107 sets
        // title 105. Any other id with amount 1 does nothing.
        if (amount == 1)
        {
            if (title_id == 105)
            {
                if (IAP_Titles.Contains(106))
                    title_id = 106;

                set_title_id_server = title_id;
                // The server-side purchase gets the title id after the swap above, not the
                // requested one.
                TitlesIAP.Instance.AdditionallyServerBuy("com.selnelix.freaxelproject.team_focus_log_unlock.hsxkd", account_name, title_id);
            }
            else if (title_id == 106)
            {
                if (IAP_Titles.Contains(105))
                    title_id = 105;
                
                set_title_id_server = title_id;
                TitlesIAP.Instance.AdditionallyServerBuy("com.selnelix.freaxelproject.team_freax_unlock.adchd", account_name, title_id);
            }
            else if (title_id == 107)
            {
                if (IAP_Titles.Contains(106))
                    title_id = 106;
                if (IAP_Titles.Contains(105))
                    title_id = 105;
                
                set_title_id_server = title_id;
                TitlesIAP.Instance.AdditionallyServerBuy("com.selnelix.freaxelproject.team_good_vibes_unlock.bccjdx", account_name, title_id);
            }
            return;
        }
        else if (amount == 30)
        {
            // With amount 30 each of the three purchases is preceded by setting the static
            // validation string from team_ids row title_id, using columns 0, 1 and 2 in turn, so
            // each call runs with its own value in that field.
            TitlesIAP.String_set_title_id_server_validation = IAPTitleGeneration.team_ids[title_id][0];
            TitlesIAP.Instance.WindowsBasedBuy("com.selnelix.freaxelproject.team_focus_log_unlock.hsxkd", account_name, 105);
            TitlesIAP.String_set_title_id_server_validation = IAPTitleGeneration.team_ids[title_id][1];
            TitlesIAP.Instance.WindowsBasedBuy("com.selnelix.freaxelproject.team_freax_unlock.adchd", account_name, 106);
            TitlesIAP.String_set_title_id_server_validation = IAPTitleGeneration.team_ids[title_id][2];
            TitlesIAP.Instance.WindowsBasedBuy("com.selnelix.freaxelproject.team_good_vibes_unlock.bccjdx", account_name, 107);
            return;
        }
        
        // Any amount other than 1 or 30 that is at least 1 buys all three titles 105, 106 and 107.
        // For example amount 5 with id 106 makes three purchase calls.
        if (amount >= 1 && title_id >= 105 && title_id <= 107)
        {
            TitlesIAP.Instance.WindowsBasedBuy("com.selnelix.freaxelproject.team_focus_log_unlock.hsxkd", account_name, 105);
            TitlesIAP.Instance.WindowsBasedBuy("com.selnelix.freaxelproject.team_freax_unlock.adchd", account_name, 106);
            TitlesIAP.Instance.WindowsBasedBuy("com.selnelix.freaxelproject.team_good_vibes_unlock.bccjdx", account_name, 107);
            return;
        }

        // Reached only when amount is 0 or below, or when the id is outside 105 to 107. Amount 0
        // with id 106 buys 106 alone; any id outside 105 to 107 does nothing.
        if (title_id == 105)
            TitlesIAP.Instance.WindowsBasedBuy("com.selnelix.freaxelproject.team_focus_log_unlock.hsxkd", account_name, title_id);
        else if (title_id == 106)
            TitlesIAP.Instance.WindowsBasedBuy("com.selnelix.freaxelproject.team_freax_unlock.adchd", account_name, title_id);
        else if (title_id == 107)
            TitlesIAP.Instance.WindowsBasedBuy("com.selnelix.freaxelproject.team_good_vibes_unlock.bccjdx", account_name, title_id);
    }

    [Command]
    void CmdAcceptParty(string sender)
    {
        if (!void_valid) return;
        // Accepting needs a pending invite from that exact name. Other calls are logged with the
        // account and connection address, at most once every 10 seconds, by pushing
        // cmd_accpet_party_delay 10 seconds ahead.
        if (!invited_people.Contains(sender))
        {
            if (Time.time >= cmd_accpet_party_delay)
            {
                Debugger.InstanceError("Hacker: " + account_name +
                                       " invalid call of CmdAcceptParty. Connection identity: " + connectionToClient.address + ".");
                cmd_accpet_party_delay = Time.time + 10f;
            }
            return;
        }
        if (PartyManager.instance == null) return;
        // The invite is removed before the sender is looked up, so it can be used once. If the
        // sender has logged out, the invite is still gone and nothing else happens.
        invited_people.Remove(sender);
        PlayerGeneral pg = null;
        // Linear search over logged-in characters with exact, case-sensitive name comparison; the
        // first match wins.
        foreach (PlayerGeneral pgs in logged_in_characters)
        {
            if (pgs.character_name.Equals(sender))
            {
                pg = pgs;
                break;
            }
        }
        if (pg == null)
            return;
        PartyManager.instance.CheckForAnswerServer(pg, this);
    }

    [Command]
    void CmdDeclineRequest(string sender)
    {
        // Declining only removes the pending invite; the inviter is not told here.
        if (invited_people.Contains(sender))
            invited_people.Remove(sender);
    }

    [Command]
    void CmdInviteParty(string Name)
    {
        if (!void_valid) return;
        if (!connected_status.Equals("")) return;// Trying to Invite to active instance
        PartyManager.instance.InviteToPartyServer(Name, this);
    }

    [Command]
    void CmdKickParty(string Name)
    {
        if (!void_valid) return;
        if (!connected_status.Equals("")) return;
        // Kick and leader transfer use the same void_valid and no-active-instance guards as
        // inviting.
        PartyManager.instance.KickParty(Name, this);
    }

    [Command]
    void CmdTransferPartyLeader(string Name)
    {
        if (!void_valid) return;
        if (!connected_status.Equals("")) return;
        if (PartyManager.instance == null) return;
        PartyManager.instance.TransferLeader(this, Name);
    }

    [Command]
    void CmdLeaveParty()
    {
        if (!void_valid) return;
        if (!connected_status.Equals("")) return;
        // Only the party leader gets past this check; RemoveFromPartyLobby is then called with the
        // leader's own name.
        if (!partyleader) return;
        if (PartyManager.instance == null) return;
        PartyManager.instance.RemoveFromPartyLobby(character_name);
    }

    [Command]
    public void CmdLocalChat(string message)
    {
        // This command is public and has no void_valid check; GameServer.LocalChat receives the
        // raw message and the sender.
        GameServer.instance.LocalChat(message, this);
    }

    [Command]
    void CmdChatBubble(string message)
    {
        // Chat bubbles are rate-limited per player: after one is sent, any request within the next
        // 50 seconds is dropped without a reply.
        if (Time.time < chat_bubble_cooldown)
            return;
        chat_bubble_cooldown = Time.time + 50f;
        // Goes to all clients, where RpcChat keeps the text only if no bubble is pending and it
        // fits ChatBubble.CapsToMaxLength.
        RpcChat(message);
    }

    [Command]
    void CmdChatSilenceLeft()
    {
        // Whole seconds left, truncated toward zero. With chat_silenced_until at 130.7 and
        // Time.time at 100.2 this gives 30; a silence that has already ended gives 0.
        int remaining = (int)(chat_silenced_until - Time.time);
        if (remaining < 0) remaining = 0;
        TargetSendToChat(connectionToClient,
            "[unlocalized:chat.silence.left,value=" + remaining + "]");
    }

    [Command]
    void CmdChatBadges(string ids_csv)
    {
        if (!NetworkServer.active || connectionToClient == null) return;
        List<string> ids = new List<string>();
        if (!string.IsNullOrEmpty(ids_csv))
        {
            // Empty pieces are skipped and at most ChatBadges.Cap ids are kept. For example "a,,b"
            // becomes "a,b", and extra ids past the cap are dropped.
            string[] parts = ids_csv.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string id = parts[i];
                if (string.IsNullOrEmpty(id)) continue;
                ids.Add(id);
                if (ids.Count >= ChatBadges.Cap) break;
            }
        }
        string reply = ids.Count > 0 ? string.Join(",", ids) : "";
        // The reply goes only to the caller, with their character name and staff flag.
        // TargetChatBadges then shows the superadmin badge in place of the list when the flag is
        // set.
        TargetChatBadges(connectionToClient, character_name, reply, holy_ones_calling);
    }

    [Command]
    void CmdStats(int attack_range, int strength, int intellect, int armor, int magic_resist)
    {
        if (!void_valid) return;
        // Each requested amount is passed by ref through CheckMaxStats against its stat. Armor
        // then gets an extra ceiling of its maximum plus 100.
        Software_Cursor.CheckMaxStats(Player_Stats.attack_range, ref attack_range);
        Software_Cursor.CheckMaxStats(Player_Stats.strength, ref strength);
        Software_Cursor.CheckMaxStats(Player_Stats.intellect, ref intellect);
        Software_Cursor.CheckMaxStats(Player_Stats.armor, ref armor);
        if (armor > Player_Stats.armor.maximum + 100)
            armor = Player_Stats.armor.maximum + 100;
        Software_Cursor.CheckMaxStats(Player_Stats.magic_resist, ref magic_resist);
        // The rune armor sync and the cleanse refund end run before the subtraction below, so the
        // subtraction works on the stat values as they stand after both.
        SyncRuneArmorFromMagicResistCap();
        StatBounds.EndCleanseRefund(this);

        // Each amount is clamped to the range from 0 to the stat's current value before it is
        // subtracted, so no stat can go below zero here. With strength at 12, a request of 20
        // removes 12 and a request of -5 removes nothing.
        Player_Stats.attack_range.AddValue(-Mathf.Clamp(attack_range, 0, Player_Stats.attack_range.current));
        Player_Stats.strength.AddValue(-Mathf.Clamp(strength, 0, Player_Stats.strength.current));
        Player_Stats.intellect.AddValue(-Mathf.Clamp(intellect, 0, Player_Stats.intellect.current));
        Player_Stats.armor.AddValue(-Mathf.Clamp(armor, 0, Player_Stats.armor.current));
        Player_Stats.magic_resist.AddValue(-Mathf.Clamp(magic_resist, 0, Player_Stats.magic_resist.current));
    }

    [Command]
    void CmdLogOut()
    {
        if (!void_valid) return;
        // The flag is raised before Disconnect, so it is already set when the disconnect takes
        // effect.
        _logout_requested = true;
        this.connectionToClient.Disconnect();
    }

    [Command]
    void CmdCheckInPet(int pet_id)
    {
        if (!void_valid) return;
        // Only pet ids up to 4 are recorded; higher ids are ignored without a reply.
        if (pet_id <= 4)
        {
            // Pads the found list with "0" entries until it is as long as pet_data, so the pet_id
            // index below exists.
            for (int i = list_of_found_pets.Count; i < pet_data.Length; i++)
            {
                list_of_found_pets.Add("0");
            }

            list_of_found_pets[pet_id] = "1";
            // Copies found flags into pet_data from index 5 on, with entry i going to slot 5+i.
            // With pet_data of length 10, entries 0 to 4 fill slots 5 to 9.
            for (int i = 0; i < list_of_found_pets.Count && 4 + i + 1 < pet_data.Length; i++)
            {
                pet_data[4 + i + 1] = int.Parse(list_of_found_pets[i]);
            }

            // The current target is cleared before the pet inventory is saved for user_id.
            target_gameobject = null;
            DatabaseManager.instance.SavePetInventory(user_id, pet_data, activepet);
        }
    }

    [Command]
    void CmdTeleportPet(int point)
    {
        if (!void_valid) return;
        // point indexes destinations directly, and the 2D position of that object becomes the
        // destination.
        Vector2 dest = destinations[point].transform.position;
        if (transform_for_lava != null)
            transform_for_lava.position = new Vector3(dest.x, dest.y, transform_for_lava.position.z);
        else
            transform.position = dest;
    }

    [Command]
    void CmdSceneLoad(bool VIP)
    {
        // Starts the scene load for this character by name; the VIP argument plays no part here.
        if (GameServer.instance != null)
            GameServer.instance.SendToSceneLoad(character_name);
    }

    [Command]
    void CmdAddTestData(int id, string name)
    {
        // A non-staff caller is reported through WriteChat and disconnected.
        if (!holy_ones_calling)
        {
            GameServer.instance.WriteChat(name, character_name + " trying to CmdAddTestData, Kick");
            connectionToClient.Disconnect();
            return;
        }
        GameServer.instance.JustAccessToAdmins(name, character_name);
        // PerformLogout runs while account_name and user_id still hold the old values. The new
        // ones are set only after it, and the character is then reloaded from the database under
        // them.
        PerformLogout();
        account_name = name;
        user_id = id;
        StartCoroutine(DatabaseManager.instance.UpdateExistingPlayer(this, character_name));
    }

    [Command]
    void CmdInstanceEntry(string name)
    {
        if (!void_valid) return;
        // The instanced character name is stored only after DungeonPairingService accepts this
        // player's entry under that name.
        if (!DungeonPairingService.AuthorizeMemberEntry(this, name))
            return;
        GetComponent<InstanceMechanics>().instanced_character = name;
    }

    [Command]
    void CmdAcceptInstance()
    {
        if (!void_valid) return;
        // Accepting the instance clears portal_warping on this player's InstanceMechanics.
        GetComponent<InstanceMechanics>().portal_warping = false;
    }

    [Command]
    void CmdInstanceSelectReward(string RewardName)
    {
        if (!void_valid) return;

        InstanceMechanics IMechanics = GetComponent<InstanceMechanics>();
        // Only the first authorized selection counts. The received flag is set before the name is
        // validated, so a later call is ignored even when the first name fails validation.
        if (!IMechanics.server_received_reward)
        {
            if (!DungeonPairingService.AuthorizeRewardEntry(this, IMechanics, RewardName))
                return;
            IMechanics.server_received_reward = true;
            int candidate_index;
            string validated_reward = InstanceRewardSelector.ValidateSelectedReward(
                IMechanics.offered_reward_names,
                RewardName,
                out candidate_index
            );

            if (!string.IsNullOrEmpty(validated_reward))
            {
                // The candidate index is stored one higher, so the first offered reward becomes 1.
                IMechanics.instance_dungeon_init = candidate_index + 1;
                string[] modifier_fields = InstanceRewardModifierStore.ServerModifierFieldsFor(validated_reward);
                // The client gets the elite type, rarity score and modifier fields for the chosen
                // reward before RewardInitialization runs on the server.
                connectionToClient.Send(new InstanceRewardInfoMessage
                {
                    eliteType = InstanceRewardEffects.ServerEliteType,
                    rarityScore = InstanceRewardEffects.ServerRarityScore,
                    modifierFields = modifier_fields
                });
                RewardInitialization();
            }
        }
    }

    [Command]
    void CmdCompleteTutorial(string tutorial_name)
    {
        // Completing or resetting one tutorial needs a name from TutorialCatalog; resetting all
        // needs no check.
        if (!TutorialCatalog.IsServerValid(tutorial_name)) return;
        TutorialManager.CompleteTutorial(tutorial_name, this);
    }

    [Command]
    void CmdResetTutorial(string tutorial_name)
    {
        if (!TutorialCatalog.IsServerValid(tutorial_name)) return;
        TutorialManager.ResetTutorial(tutorial_name, this);
    }

    [Command]
    void CmdResetAllTutorials()
    {
        TutorialManager.ResetAllTutorials(true, this);
    }

    [Command]
    void CmdStartFishing(int rod_id, float cast_x, uint spot_net_id, string required_fish_name, bool from_native_event)
    {
        // A start the fishing service turns down, and likewise a failed completion, is answered
        // with error code "5".
        if (!FishingService.EnqueueStart(this, rod_id, cast_x, spot_net_id, required_fish_name, from_native_event))
            TargetFishingError(connectionToClient, "5");
    }

    [Command]
    void CmdCompleteFishing(bool success, bool required_landed, bool false_catch)
    {
        if (!FishingService.Complete(this, success, required_landed, false_catch))
            TargetFishingError(connectionToClient, "5");
    }

    [Command]
    void CmdCancelFishing()
    {
        // Cancel and reel have no checks here and go straight to FishingService.
        FishingService.Cancel(this, false);
    }

    [Command]
    void CmdFishingReel()
    {
        FishingService.Reel(this);
    }

    [Command]
    void CmdTrackClientStat(int stat_index, int count)
    {
        // Only indexes allowed by SafeMetricStats with a positive count go through, and the count
        // is then clamped per index.
        if (!SafeMetricStats.AllowsIndex(stat_index) || count <= 0) return;
        count = SafeMetricStats.ClampAmount(stat_index, count);

        // The database update receives a triple of user id, stat index and count.
        int[] stats = new int[] { user_id, stat_index, count };
        DatabaseManager.instance.UpdatePlayerStatsDatabase(stats);
    }

    [Command]
    void CmdReportConnectionSwitch(byte cause, byte algorithm, int unreliable_sent, int unreliable_lost, bool hard_cap)
    {
        if (!void_valid) return;
        // name here is the Unity object name, since this command has no name parameter.
        int unreliable_stats = ProtocolSwitchDiagnostics.SafeMetricStat(cause, name, 14, 15);
        AddClientStat(unreliable_stats);
        // The second stat is counted only when the client reports at least one unreliable message
        // sent.
        if (unreliable_sent > 0)
            AddClientStat(ProtocolSwitchDiagnostics.SafeMetricStat(cause, name, 16, 17));
        // The report counter is incremented before publishing, so each published report carries
        // the counter value after the increment.
        DebugServer.Instance.PublishProtocolSwitch(this, cause, algorithm, unreliable_sent, unreliable_lost,
            hard_cap, ++_protocol_report_number);
    }

    [Command]
    void CmdReportAppPaused(string source)
    {
        if (!void_valid) return;
        // A negative result from the stat lookup ends the report before any stat is counted or
        // anything is published.
        int source_stat = ProtocolSwitchDiagnostics.SafeMetricStat(8, source, 21, -1);
        if (source_stat < 0) return;
        AddClientStat(source_stat);
        DebugServer.Instance.PublishProtocolSwitch(this, 8, 0, 0, 0, false, ++_protocol_report_number);
    }

    [Command]
    void CmdReportFrameRate(int state, int display_fps, int unity_fps, int low_percent, int severe_percent, string name)
    {
        if (!void_valid) return;
        // Here name is the client-supplied parameter, which hides the Unity object name used in
        // CmdReportConnectionSwitch.
        int state_stat = ProtocolSwitchDiagnostics.SafeMetricStat(9, name, 25, -1);
        if (state_stat < 0) return;
        AddClientStat(state_stat);
        DebugServer.Instance.PublishFrameRate(this, state, display_fps, unity_fps,
            low_percent, severe_percent, ++_frame_report_number);
    }

    [Command]
    void CmdReportNetStall(int kind, byte reason, int milliseconds)
    {
        // Stall reasons above 4 are rejected.
        if (!void_valid || reason > 4) return;
        // The restart stat is looked up every time but only counted when kind is 1. Other kinds
        // use category 7 plus kind, so kind 2 looks up category 9.
        int restart_stat = ProtocolSwitchDiagnostics.RuntimeRestartMetricStat(name, reason);
        AddClientStat(kind == 1
            ? restart_stat
            : ProtocolSwitchDiagnostics.SafeMetricStat(7 + kind, name, 26, 28));
        DebugServer.Instance.PublishNetStall(this, kind, reason, milliseconds, ++_net_report_number);
    }

    [Command]
    void CmdReportChatLine(ChatAudit.Kind kind, string target, string body)
    {
        ChatAudit.Report(this, kind, target, body);
    }

    [Command]
    void CmdTranslateChat(int token, string source_language, string body)
    {
        ChatTranslate.Request(this, token, source_language, body);
    }

    //--------- SKINS ----------//
    [Command]
    void CmdPurchaseSkin(int skin_id)
    {
        // Purchase, milestone claim and exchange check the skin id here first. Equip and unequip
        // pass their arguments to LiveSkinService without this check.
        if (!PlayerSkins.IsSkinValidForServer(skin_id)) return;
        LiveSkinService.Purchase(this, skin_id);
    }

    [Command]
    void CmdClaimMilestoneSkin(int skin_id)
    {
        if (!PlayerSkins.IsSkinValidForServer(skin_id)) return;
        LiveSkinService.ClaimMilestone(this, skin_id);
    }

    [Command]
    void CmdEquipSkin(int slot, int skin_id)
    {
        LiveSkinService.Equip(this, slot, skin_id);
    }

    [Command]
    void CmdUnequipSkin(int skin_id)
    {
        LiveSkinService.Unequip(this, skin_id);
    }

    [Command]
    void CmdExchangeSkin(int skin_id)
    {
        if (!PlayerSkins.IsSkinValidForServer(skin_id)) return;
        LiveSkinService.Exchange(this, skin_id);
    }

    [Command]
    void CmdPotionInfusionAttempt(int primary_id, int[] primary_slots, int[] secondary_slots, int max_primary_slots)
    {
        // Slot arrays and caps from the client go unchanged to PotionInfusionService.
        PotionInfusionService.Attempt(this, primary_id, primary_slots, secondary_slots, max_primary_slots);
    }

    [Command]
    void CmdAlchemyInfusionAttempt(int reagent_id, int[] reagent_slots, int[] material_slots, string fused_serial, int max_reagent_slots, int max_total_materials)
    {
        PotionInfusionService.FuseAlchemy(
            this,
            reagent_id,
            reagent_slots,
            material_slots,
            fused_serial,
            max_reagent_slots,
            max_total_materials
        );
    }

    [Command]
    void CmdTemperItem(int item_id)
    {
        ItemTemperingService.Attempt(this, item_id);
    }

    [Command]
    void CmdSaveLoadout(int slot)
    {
        LiveLoadoutService.Save(this, slot);
    }

    [Command]
    void CmdEquipLoadout(int slot)
    {
        // Equipping and clearing a loadout share the BeginEquipLoadout gate on the LiveServer
        // instance before their coroutine starts.
        if (!LiveServer.instance.BeginEquipLoadout(this)) return;
        StartCoroutine(EquipLoadoutLive(slot));
    }

    [Command]
    void CmdClearLoadout(int slot)
    {
        if (!LiveServer.instance.BeginEquipLoadout(this)) return;
        StartCoroutine(ClearLoadoutLive(slot));
    }

    [Command]
    void CmdRenameLoadout(int slot, string name)
    {
        LiveLoadoutService.Rename(this, slot, name);
    }

    [Command]
    void CmdPurchaseSlot(int cosmetic_tab)
    {
        // Tabs 0 to 3 are accepted. 0 opens a loadout slot and 1 to 3 open a skin slot for that
        // tab; any other value is logged to chat under the object's name.
        if (cosmetic_tab < 0 || cosmetic_tab > 3)
        {
            GameServer.instance.WriteChat(name, account_name + " has requested an invalid slot. 11979731");
            return;
        }

        if (cosmetic_tab == 0)
        {
            LiveLoadoutService.OpenSlot(this);
        }
        else
            LiveSkinService.OpenSlot(this, cosmetic_tab);
    }

    [Command]
    void CmdShareBuild()
    {
        // A null receipt means the share failed and the player gets the failure text.
        DatabaseManager.SharedBuildReceipt? receipt = DatabaseManager.instance.ShareBuild(this);
        if (receipt == null)
        {
            TargetShareBuildResult(connectionToClient, character_name + " could not be shared because their inventory or build is invalid.");
            return;
        }
        DatabaseManager.SharedBuildReceipt shared_build = receipt.Value;
        string response = character_name + " shared their build and gear. Look out for /" + shared_build.anchor_token + " in chat.";
        // Message choice: applied above 0 with retained 0 gives the copied-back text. Retained 1
        // appends "1 previous build anchor remains active." and retained 3 appends "3 previous
        // build anchors remain active."
        if (shared_build.applied_count > 0 && shared_build.retained_count == 0)
            response = character_name + "'s build was copied back by another share_build anchor since their gear still equals this share.";
        else if (shared_build.retained_count > 0)
            response += " " + shared_build.retained_count + " previous build anchor" +
                (shared_build.retained_count == 1 ? " remains active." : "s remain active.");
        TargetShareBuildResult(connectionToClient, response);
    }

    [Command]
    void CmdRequestSnapshot(string anchor_token)
    {
        SharedBuildSnapshotService.Request(this, anchor_token);
    }

    [Command]
    void CmdRequestItemLink(int crafting_index)
    {
        if (!void_valid) return;
        ItemLinkService.SendFromInventory(this, "self", crafting_index, false, 0);
    }

    [Command]
    void CmdRequestItemLinkLoad(string serial)
    {
        ItemLinkService.LoadIntoInventory(this, serial);
    }

    [Command]
    void CmdRequestItemLinkForWhisper(int crafting_index, string target_name)
    {
        if (!void_valid) return;
        ItemLinkService.SendToWhisperTarget(this, crafting_index, target_name);
    }

    [Command]
    void CmdRequestItemLinkForPartyAnnounce(int crafting_index)
    {
        if (!void_valid) return;
        // The party announcement adds a rate limit but otherwise sends the same self link as
        // CmdRequestItemLink.
        if (!ItemLinkService.EnforcePartyAnnounceRateLimit(this)) return;
        ItemLinkService.SendFromInventory(this, "self", crafting_index, false, 0);
    }

    [Command]
    void CmdRequestItemLinkName(string serial)
    {
        ItemLinkService.SendReferencedName(this, serial);
    }

    [Command]
    void CmdRequestItemLinkMarks(string serial)
    {
        ItemLinkService.SendReferencedMarks(this, serial);
    }

    [Command]
    void CmdInspectPlayer(string target_name)
    {
        if (!void_valid) return;
        PlayerInspectService.Inspect(this, target_name);
    }

    [Command]
    void CmdRequestProfessions()
    {
        if (!void_valid) return;
        // Replacement messages are sent first. The profession string then goes out with every "="
        // replaced by "<equals>".
        ProfessionService.SendReplacementMessages(this);
        TargetUpdateProfessions(connectionToClient, professions_data.Replace("=", "<equals>"), bonus_kind, crafts_replaced_by_next_log_off);
    }

    [Command]
    void CmdDebugSimulateNextDayLogin(int new_streak_day)
    {
        // Every daily and title debug command first checks the caller with IsStaffCommandOperator;
        // refusals are only logged, and the caller gets no reply.
        if (!LiveServer.instance.IsStaffCommandOperator(this))
        {
            Debugger.InstanceError(account_name + " requested an unauthorized DAILY DEBUG command.");
            return;
        }

        // Simulating the next day accepts days 2 to 10 only; 1 and values above 10 are refused in
        // chat.
        if (new_streak_day <= 1 || new_streak_day > 10)
        {
            TargetSendToChat(connectionToClient, "<color=#dbb01c>Error: Streak simulation must be between 2 and 10 days.</color>");
            return;
        }

        TargetSendToChat(connectionToClient, "<color=#dbb01c>Simulated next-day login to extend streak to Day " + new_streak_day + ".</color>");
        StartCoroutine(DatabaseManager.instance.DebugProcessDailyTimeline(this, new_streak_day));
    }

    [Command]
    void CmdDebugSimulateStreakLoss(int reset_to_day)
    {
        if (!LiveServer.instance.IsStaffCommandOperator(this))
        {
            Debugger.InstanceError(account_name + " requested an unauthorized DAILY DEBUG command.");
            return;
        }

        if (reset_to_day <= 1 || reset_to_day > 10)
        {
            TargetSendToChat(connectionToClient, "<color=#dbb01c>Error: Reset day must be between 2 and 10.</color>");
            return;
        }

        TargetSendToChat(connectionToClient, "<color=#dbb01c>Simulated streak interruption. Running next day sync passing reset day argument: " + reset_to_day + "</color>");
        StartCoroutine(DatabaseManager.instance.DebugProcessDailyTimeline(this, reset_to_day));
    }

    [Command]
    void CmdDebugDailySetStreak(int day)
    {
        if (!LiveServer.instance.IsStaffCommandOperator(this))
        {
            Debugger.InstanceError(account_name + " requested an unauthorized DAILY DEBUG command.");
            return;
        }
        // Forcing the streak also accepts day 1, unlike the two simulation commands.
        if (day < 1 || day > 10)
        {
            TargetSendToChat(connectionToClient, "<color=#dbb01c>Error: Day must be 1-10.</color>");
            return;
        }
        ApplyDailyDebugState(day);
        TargetSendToChat(connectionToClient, "<color=#dbb01c>Daily streak forced to Day " + day + ". Streak is now " + GetCalculatedDailyStreak(day) + ".</color>");
    }

    [Command]
    void CmdDebugDailyResetMilestones()
    {
        if (!LiveServer.instance.IsStaffCommandOperator(this))
        {
            Debugger.InstanceError(account_name + " requested an unauthorized DAILY DEBUG command.");
            return;
        }
        DebugResetDailyMilestones();
        TargetSendToChat(connectionToClient, "<color=#dbb01c>Daily milestone index reset to 0. Next claim is 50k EXP.</color>");
    }

    [Command]
    void CmdDebugDailyStatus()
    {
        if (!LiveServer.instance.IsStaffCommandOperator(this))
        {
            Debugger.InstanceError(account_name + " requested an unauthorized DAILY DEBUG command.");
            return;
        }
        // max_day uses integer division. A streak_record of 12 gives 12/5+4 = 6, and 30 gives 10,
        // which is the cap.
        TargetSendToChat(connectionToClient,
            "<color=#dbb01c>daily_log=" + daily_log +
            " streak=" + GetCalculatedDailyStreak() +
            " daily_streak_index=" + daily_streak_index +
            " daily_milestone_idx=" + daily_milestone_idx +
            " streak_record=" + streak_record +
            " max_day=" + Mathf.Min((streak_record / 5) + 4, 10) +
            "</color>");
    }

    [Command]
    void CmdDebugAddRandomPersistentBuff()
    {
        if (!LiveServer.instance.IsStaffCommandOperator(this))
        {
            Debugger.InstanceError(account_name + " requested an unauthorized DEBUG command.");
            return;
        }

        // Picks one id from -1 to 4 with equal chance; Random.Range with integers excludes the
        // upper bound, so the index is 0 to 5.
        int[] available_buff_ids = { -1, 0, 1, 2, 3, 4 };
        int random_idx = UnityEngine.Random.Range(0, available_buff_ids.Length);
        int random_id = available_buff_ids[random_idx];
        // The id is stored in remove_buff_id and taken out of active_buffs, and the table is
        // marked dirty; the chat line reports it as removed.
        remove_buff_id = random_id;
        active_buffs.Remove(random_id);
        table_dirty = true;
        TargetSendToChat(connectionToClient, "<color=#dbb01c>Debug: Removed permanent buff ID: " + random_id + ".</color>");
    }

    [Command]
    void CmdDebugUnlockTitle(int title_id)
    {
        if (!LiveServer.instance.IsStaffCommandOperator(this))
        {
            Debugger.InstanceError(account_name + " requested an unauthorized typed DEBUG title command.");
            return;
        }
        LiveServer.instance.DebugSetTitleOwnership(this, title_id, true);
    }

    [Command]
    void CmdDebugUnlockAllTitles()
    {
        if (!LiveServer.instance.IsStaffCommandOperator(this))
        {
            Debugger.InstanceError(account_name + " requested an unauthorized typed DEBUG title command.");
            return;
        }
        LiveServer.instance.DebugUnlockAllTitles(this);
    }

    [Command]
    void CmdDebugListTitles()
    {
        if (!LiveServer.instance.IsStaffCommandOperator(this))
        {
            Debugger.InstanceError(account_name + " requested an unauthorized typed DEBUG title command.");
            return;
        }
        LiveServer.instance.DebugListTitlePage(this);
    }

    [Command]
    void CmdDebugUnlockCategoryTitles(string category)
    {
        if (!LiveServer.instance.IsStaffCommandOperator(this))
        {
            Debugger.InstanceError(account_name + " requested an unauthorized typed DEBUG title command.");
            return;
        }
        LiveServer.instance.DebugUnlockCategory(this, category);
    }

    [ClientRpc(channel = Channels.Unreliable)]
    void RpcVfxMoment(byte type)
    {
        SoundManager.PlaySound(SoundManager.Sound.VFX_Moments_UI, 0.5f);
        MomentListInstance VFXManager = VisualEffectManager.VFXManager.MomentListInstance;
        GameObject obj = VFXManager.InstantiateMoment((MomentList)type);
        obj.transform.position += (Vector3)VisualEffectManager.VFXManager.MomentListInstance.moments[(int)type].offset_position;
    }

    [Command]
    void CmdMakeExtracts(int max_amount)
    {
        if (!void_valid) return;
        if (processing_items) return;
        processing_items = true;
        StartCoroutine(ExtractsData(max_amount));
    }

    [Command]
    void CmdMakeExtractsAmount(int amount, int max_amount)
    {
        if (!void_valid) return;
        if (processing_items) return;
        processing_items = true;
        StartCoroutine(ExtractSpecificAmount(amount, max_amount));
    }

    [Command]
    void CmdStopExtracts()
    {
        processing_items = false;
    }

    // show CBT stands for Critical, Block, Trigger
    [ClientRpc(includeOwner = false, channel = Channels.Unreliable)]
    void Rpc_show_CBT(GameObject go, string damage, bool is_Player, string Direction_x, ElementalDamage[] elementalDamages, uint CMD_flags)
    {
        // True only when the critical flag is set and the flags also mark the critical as shown.
        bool was_Katrazateroria_100 = Damage.HasCriticalFlag(CMD_flags) && Damage.IsShownCritical(CMD_flags);
        NumberEffects.TryPlay(VisualEffectManager.VFXManager, Damage.KindBits(CMD_flags), Damage.Hidden(CMD_flags),
            this, go, null, damage, Direction_x, is_Player, elementalDamages, was_Katrazateroria_100, true);
    }

    //--------- CLIENT ----------//
    [ClientRpc(includeOwner=false, channel = Channels.Unreliable)]
    void Rpc_projectile_animation(GameObject target, GameObject projectile, int ani_id, byte elementalEffects)
    {
        // A pooled projectile starts at the target's position and rotation. ApplyProjectile then
        // sets it up from the sent projectile, the animation id and the target's centre.
        GameObject Projectile = Projectiles.Spawn(Projectiles.PoolKind.Projectile,
            target.transform.position, target.transform.eulerAngles);
        CombatFeedback.ApplyProjectile(Projectile, projectile, ani_id, Projectiles.TargetCenterOrigin(target));
    }

    [ClientRpc(includeOwner = false, channel = Channels.Unreliable)]
    void Rpc_melee_animation(GameObject target, int ani_id, byte elementalEffects)
    {
        // The animator is the child at index ani_id under the animation manager, so ani_id must
        // match that child order.
        Animator anim = VisualEffectManager.VFXManager.AnimationManager.transform.GetChild(ani_id).GetComponent<Animator>();
        anim.SetBool("Active", true);
        CombatFeedback.MeleeAnimation(anim, target, VisualEffectManager.VFXManager.MomentListInstance, elementalEffects);
    }

    [ClientRpc(includeOwner = false, channel = Channels.Unreliable)]
    void Rpc_monster_melee_animation(GameObject monster, GameObject target, int ani_id, byte elementalEffects)
    {
        CombatFeedback.MonsterMeleeAnimation(monster.GetComponent<Enemy>() != null, monster, target,
            VisualEffectManager.VFXManager.MonsterAnimationManager.transform.GetChild(ani_id).gameObject,
            VisualEffectManager.VFXManager.MomentListInstance, elementalEffects);
    }

    [ClientRpc(includeOwner = false, channel = Channels.Unreliable)]
    void Rpc_skill_damage_animation(GameObject target, GameObject effect, int ani_id, byte elementalEffects)
    {
        CombatFeedback.SkillOverlay(target, effect, ani_id, true);
    }

    [ClientRpc(includeOwner = false, channel = Channels.Unreliable)]
    void Rpc_skills_AOE(int ani_id, Vector2 pos)
    {
        Animator anim = VisualEffectManager.VFXManager.AnimationManager.transform.GetChild(ani_id).GetComponent<Animator>();
        anim.SetBool("Active", true);
        // The effect is placed at the sent position with z fixed at -5.
        anim.transform.position = new Vector3(pos.x, pos.y, -5);
        SoundManager.PlaySound(
            SoundManager.Sound.Electric_Aoe_Fatal_Chain,
            0.03f,
            0.9f,
            1,
            0,
            0.2f,
            false,
            audio_source,
            true);
    }
    
    [ClientRpc(includeOwner = false, channel = Channels.Unreliable)]
    void Rpc_skill_projectile(GameObject target, GameObject projectile, int ani_id)
    {
        GameObject Projectile = Projectiles.Spawn(Projectiles.PoolKind.Projectile,
            target.transform.position, target.transform.eulerAngles);
        CombatFeedback.ApplyProjectile(Projectile, projectile, ani_id, Projectiles.TargetCenterOrigin(target));
    }

    [ClientRpc(includeOwner = false, channel = Channels.Unreliable)]
    void Rpc_teleporting(float teleport_var)
    {
        skill_manager.miscellaneous.teleporting = teleport_var;
    }

    [ClientRpc(includeOwner = false, channel = Channels.Unreliable)]
    void RpcAOE(Vector2 pos, float range, float sound_var, AoeVisualFX fx)
    {
        // Without fx settings the default explosion sound plays at volume 0.6; otherwise the fx's
        // own sound and volume are used.
        SoundManager.PlaySoundMob(
            fx == null ? SoundManager.Sound.Event_Explosion : fx.spawnSound,
            fx == null ? 0.6f : fx.spawnVolume,
            0.9f, 1, 0, 0, false, pos);
        VisualEffectManager.SpawnAoeFieldVisual(pos, range, fx);
    }

    [ClientRpc]
    void RpcUnTargetMe(GameObject target_state)
    {
        // A null target clears targeting whatever is selected; otherwise it clears only when it
        // matches the current target_me.
        if (target_state == null || target_state == target_me)
            SetTargeting(null, false);
    }

    [ClientRpc(includeOwner = false)]
    void RpcMakeSound(string name, Vector2 pos)
    {
        // The sound is chosen by enum name, and a name that does not parse plays nothing.
        if (System.Enum.TryParse(name, out SoundManager.Sound sound))
            SoundManager.PlaySoundMob(
                sound,
                0.2f,
                0.9f,
                1,
                0,
                -0.2f,
                false,
                pos);
    }

    [ClientRpc]
    void RpcChat(string text)
    {
        // Only one bubble is held until _chat_bubble_received is reset; later or overlong texts
        // are dropped.
        if (!_chat_bubble_received && text.Length <= ChatBubble.CapsToMaxLength)
        {
            _chat_bubble_received = true;
            ChatBubble.queued_bubble = text;
        }
    }
    //--------- TARGET ----------//
    [TargetRpc]
    void TargetUpdateBestiaryData(NetworkConnection target, byte[] bytes)
    {
        // The bytes are decoded with Decode9 and loaded, then event achievement unlocks are
        // applied on top.
        bestiary_data.SetData(ProfileDataCodec.Decode9(bytes));
        LiveEventService.ApplyAchievementUnlocks(bestiary_data, LiveEventConfigService.Config);
        if (bestiary_data != null && bestiary_questing != null && !string.IsNullOrEmpty(character_name))
        {
            // The migration merges unlocked and checked monster lists for this character and
            // class; the merged lists replace the current ones only when it reports success.
            if (LoadingMaster.TryMigrateBestiaryQuestingToPerProfile(character_name, selected_classname,
                    bestiary_data.unlocked_monsters, bestiary_questing.checked_monsters,
                    out List<string> merged_q, out List<string> merged_c))
            {
                bestiary_data.unlocked_monsters = merged_q;
                bestiary_questing.checked_monsters = merged_c;
            }
        }
    }

    [TargetRpc]
    void TargetBetaDebugReply(NetworkConnection target, BetaDebugState state)
    {
        if (state.reply_id <= 0 || state.reply_id != _beta_debug_reply_id)
            return;
        // The pending id is cleared at once, so a repeated reply with the same id is ignored.
        _beta_debug_reply_id = 0;
        // Admin rights on the client are on only for a successful Grant reply; any other reply
        // turns them off.
        _beta_debug_admin_granted = state.success && state.kind == BetaDebugKind.Grant;
        if (_beta_debug_window != null)
        {
            _beta_debug_window.title = new Vector2(545f, 100f);
            _beta_debug_window.window_open = false;
        }
        if (!state.success)
        {
            ShowChatLine(state.message);
            return;
        }
        // Only Inspect replies pass their state to the debug window; other successes are only
        // logged.
        if (state.kind == BetaDebugKind.Inspect && _beta_debug_window != null)
            _beta_debug_window.ReceiveState(state);
        Debugger.InstanceError("Beta debug completed: " + state.message);
    }

    void DenyBetaDebug(BetaDebugRequest request, string reason)
    {
        // Shared by the checks in CmdBetaDebug so every refusal carries the request's id back.
        CommandInternalSenders.TargetBetaDebugReply(connectionToClient, new BetaDebugState
        {
            success = false,
            reply_id = request.request_id,
            message = reason
        });
    }

    [TargetRpc]
    void TargetBugReportResult(NetworkConnection target, string conversationId, string message, int privateMarksDelta)
    {
        // The marks change is applied before anything else, whichever path follows.
        if (privateMarksDelta != 0) OnPrivateMarksVisualDelta(privateMarksDelta);
        // An empty id means a plain message. A null id fails this test and takes the closing path
        // like a real conversation id.
        if (conversationId != null && conversationId.Length == 0)
        {
            ShowChatLine(message);
            return;
        }
        // Closes the open report form and clears every reference to it, so later results don't
        // reach destroyed UI.
        if (OpenReportMessageRow != null)
        {
            LiveEventService.CloseStaffMailForEventAnnouncement(OpenReportMessageRow);
            Destroy(OpenReportMessageRow);
            OpenReportMessageRow = null;
            OpenReportSubjectField = null;
            OpenReportBodyField = null;
            OpenReportUploadedBytes = null;
            OpenReportImageButtons = null;
            OpenReportImageCount = null;
        }
        SoundManager.PlaySound(SoundManager.Sound.Confirm);
        ShowChatLine(message);
    }

    [TargetRpc]
    void TargetBugReportList(NetworkConnection target, string compact)
    {
        BugReportWindowController.ShowList(compact);
    }

    [TargetRpc]
    void TargetBugReportOpen(NetworkConnection target, string compact)
    {
        BugReportWindowController.ShowOpen(compact);
    }

    [TargetRpc]
    void TargetDailyMood(NetworkConnection target, int positive_votes, int active_windows, int player_vote, bool snapshot)
    {
        // The mood value is computed on the client from the vote counts sent.
        DailyMood.ApplyClientReply(positive_votes, active_windows, player_vote, snapshot,
            DailyMood.MoodAt(positive_votes, active_windows));
    }

    [TargetRpc]
    void TargetDuelEnded(NetworkConnection target, GameObject other_duelist_character)
    {
        UntargetMe(other_duelist_character);
    }

    [TargetRpc]
    void TargetDuelOffer(NetworkConnection target, string challenger_name, int timeout_seconds)
    {
        DuelOfferPrompt.Show(challenger_name, timeout_seconds);
    }

    [TargetRpc]
    void TargetGatherProgress(NetworkConnection target, double server_started_at, double server_duration, Vector2 server_node_position)
    {
        GatheringMinigameWindow.ApplyServerProgress(server_started_at, server_duration, server_node_position);
    }

    [TargetRpc]
    void TargetMailReply(NetworkConnection target, string body, string timestamp, string tag)
    {
        if (mail_ui_ != null)
        {
            // With the mail window present, the reply is stamped with the server's current time
            // rather than the sent timestamp, and the layout anchors change with whether compose
            // is open.
            _console_server_chat_response = MailService.SupportReply(body, GameServer.instance.current_time, tag);
            SendToQueueChatMessage(server_message_color.HTML);
            _console_server_chat_response = "";
            SoundManager.PlaySound(SoundManager.Sound.Confirm);
            if (mail_ui_.search_input != null) mail_ui_.search_input.characterLimit = 20;
            if (mail_ui_.scroll_view != null)
                mail_ui_.scroll_view.anchorMax = new Vector2(1f, mail_ui_.compose_open ? 0.873f : 0.936f);
            if (mail_ui_.todo_view != null)
                mail_ui_.todo_view.anchorMin = new Vector2(0f, mail_ui_.compose_open ? 0.126f : 0.063f);
            return;
        }
        // Without the mail window the sent timestamp is used and the text goes to chat.
        ShowChatLine(MailService.MailReply(body, timestamp));
    }

    [TargetRpc]
    void TargetMailUnread(NetworkConnection target, int count)
    {
        if (unread_mail == null) return;
        int old_count = unread_mail_count;
        // Negative counts become 0. The icon hides when the count is zero or has dropped, and
        // shows when it rose or stayed the same while the mail window is closed. Going from 3 to 2
        // hides it; staying at 2 with the window closed shows it.
        unread_mail_count = count < 0 ? 0 : count;
        if (unread_mail_count <= 0 || unread_mail_count < old_count)
            unread_mail.SetActive(false);
        else if (!mail_ui_ || !mail_ui_.window_open)
            unread_mail.SetActive(true);
    }

    [TargetRpc]
    void TargetMapWeather(NetworkConnection target, string map, byte type, long started, long epoch)
    {
        MapWeatherService.ApplyClient(map, (MapWeatherService.Kind)type, started, epoch);
    }

    [TargetRpc]
    void TargetOrbEventSnapshot(NetworkConnection target, string compact)
    {
        OrbSpillService.SetRemainingSnapshot(compact, -1f);
    }

    [TargetRpc]
    void TargetPersonalHazard(NetworkConnection target, PersonalHazardView view)
    {
        PersonalHazardService.ApplyClientView(view);
    }

    [TargetRpc]
    void TargetPersonalStatus(NetworkConnection target, int kind, int stat, int other_stat, float seconds, float power)
    {
        string text = "";
        Color color = DataBank.generic_yellow;
        // Only kind 0 with time left produces a status, labelled in English or German per
        // preference; any other call clears the personal status.
        if (kind == 0 && seconds > 0f)
        {
            text = "[placeholder=" + (PreferencesManager.useEnglishInformation
                ? "Arcane Rune Cap Cleanse "
                : "Runenkappenreinigung ") + PreferencesManager.FormatTime((int)seconds) + "]";
            color = Color.white;
        }
        if (text.Length == 0)
            ProfileDataCodec.ClearPersonalStatus(this);
        else
            ProfileDataCodec.ApplyPersonalStatus(this, ref StatusEffects.personal_status,
                new StatusEffects.StatusEffectContainer(text, color));
    }

    [TargetRpc]
    void TargetPortalEntryPrompt(NetworkConnection target, uint portal_net_id, uint instance_id, bool changing_difficulty, bool changing_map)
    {
        PortalEntryConfirmService.TryShow(this, portal_net_id, instance_id, changing_difficulty, changing_map);
    }

    [TargetRpc]
    void TargetReportReminder(NetworkConnection target, bool has_report)
    {
        if (has_report) return;
        if (unread_mail == null) return;
        int old_count = unread_mail_count;
        unread_mail_count = 1;
        unread_mail.SetActive(true);
        // The report prompt appears only when the unread count was 0 before this call.
        if (old_count == 0)
            PromptReportSent();
    }

    [TargetRpc]
    void TargetTradeRead(NetworkConnection target, int version, string command, string data, string data2)
    {
        if (!TradeManager.IsCurrentFrame(version)) return;
        // Version 0 bypasses AcceptTradeResponse; any other version must be accepted there before
        // TradeManager reads it.
        if (version != 0 && !AcceptTradeResponse(version)) return;
        TradeManager.instance.TradeRead(command, data, data2);
    }

    [TargetRpc]
    void TargetTradeResult(NetworkConnection target, string result, string balance_data, string integer_data)
    {
        // The UI is reset and a timed close started before the result is read, so every result,
        // including failures, closes the check panel.
        trade_check_panel.SetActive(false);
        trading_window.trading_frame.SetActive(true);
        trading_window.trading_search_timer = 0f;
        trading_window.waiting_for_answer = true;
        if (balance_data.Length > 0)
        {
            selected_classname = PlayerClassPage.SqlClassName(selected_classname);
            // Balance data is a pipe-separated list, and the class name is converted to its SQL
            // form first.
            TradeManager.instance.ReadBalance(balance_data.Split('|'));
        }
        trading_window.StartCoroutine(trading_window.CloseTimed());
        if (result == "Success")
            TradeManager.instance.TradeIndex(integer_data, 0);
        else if (result == "\"fill_close\"")
            return;
        else if (result.Equals("limit_exceeded"))
            GameServer.instance.WriteChat("Trade", "You sold too much in 30mins, you have reached the limit. Please wait.");
        else
            GameServer.instance.WriteChat("Trade", result);
    }

    [TargetRpc]
    void TargetLoginBundleReady(NetworkConnection target, int bundle_correlation, float bundle_min_seconds)
    {
        // While the login screen is active it is dismissed when the correlation is 0, matches the
        // accepted one or the accepted value is negative.
        if (loginscreen != null && loginscreen.activeInHierarchy)
        {
            int accepted = LoginScreenBehaviour.AcceptLoginBundleReady(bundle_correlation, bundle_min_seconds);
            if (bundle_correlation == 0 || bundle_correlation == accepted || accepted < 0)
                StartCoroutine(dismiss_login_UI());
            return;
        }
        // Off the login screen the commit is fired; local setup finishes only when no login screen
        // object exists at all.
        GatewayBootstrapSecurity.FireCommit(target, "initialization commit");
        if (loginscreen == null)
            FinishLocalInitialization();
    }

    [TargetRpc]
    void TargetPartyChatRoom(NetworkConnection target, string room)
    {
        currentpartychatroom = room;
    }

    [TargetRpc]
    void TargetOnlinePlayerCount(NetworkConnection target, int count)
    {
        LauncherStatsClient.OnConnectedPlayerCount(count);
    }

    [TargetRpc]
    void TargetTownZap(NetworkConnection target, TownTotemZap zap)
    {
        TownTotemZapService.SpawnClientZap(zap);
    }

    [TargetRpc]
    void TargetUpdateMetadata(NetworkConnection target, byte[] bytes)
    {
        // Payload kinds use different decoders: Decode9 for metadata, daily login, tutorial,
        // bestiary, loadout and party data, Decode0 for dungeon and buff data, Decode7 for
        // fishing.
        ProfileDataCodec.ApplyMetadata(this, ProfileDataCodec.Decode9(bytes));
    }

    [TargetRpc]
    void TargetUpdateDailyLoginData(NetworkConnection target, byte[] values)
    {
        ProfileDataCodec.ApplyDailyLogin(this, ProfileDataCodec.Decode9(values));
    }

    [TargetRpc]
    void TargetUpdateTutorialProgress(NetworkConnection target, byte[] bytes)
    {
        ProfileDataCodec.ApplyTutorialProgress(this, ProfileDataCodec.Decode9(bytes));
    }

    [TargetRpc]
    void TargetUpdateDungeonProgress(NetworkConnection target, byte[] bytes)
    {
        ProfileDataCodec.ApplyDungeonProgress(this, ProfileDataCodec.Decode0(bytes));
    }

    [TargetRpc]
    void TargetUpdatePlayerBuffData(NetworkConnection target, byte[] bytes)
    {
        ProfileDataCodec.ApplyBuffs(this, ProfileDataCodec.Decode0(bytes));
    }

    [TargetRpc]
    void TargetUpdateFishingData(NetworkConnection target, byte[] bytes)
    {
        ProfileDataCodec.ApplyFishing(this, ProfileDataCodec.Decode7(bytes));
    }

    [TargetRpc]
    void TargetUpdateProfessions(NetworkConnection target, string source_professions_data, int source_bonus_kind, bool replaced_crafts)
    {
        ProfessionService.ApplyClient(this, source_professions_data, source_bonus_kind,
            replaced_crafts);
    }

    [TargetRpc]
    void TargetFishSelected(NetworkConnection target, string required_fish_name)
    {
        FishingService.SelectRequiredClient(this, required_fish_name);
    }

    [TargetRpc]
    void TargetFishingResult(NetworkConnection target, bool success, int fish_id, float loaded_lbs, float sale_elmani,
        float experience, int crafting_index_database, bool landed_required, bool crafted_required, bool false_catch)
    {
        FishingService.ApplyResult(this, success, fish_id, loaded_lbs, sale_elmani, experience,
            crafting_index_database, landed_required, crafted_required, false_catch);
    }

    [TargetRpc]
    void TargetFishingError(NetworkConnection target, string code)
    {
        FishingService.ApplyError(this, code);
    }

    [TargetRpc]
    void TargetFishingCancelled(NetworkConnection target)
    {
        FishingService.AbortClient();
    }

    [TargetRpc]
    void TargetSendAchievements(NetworkConnection target, string progress, string unlocked)
    {
        // Rows are separated by "<v>" and fields by commas; rows past the array's first dimension
        // are ignored.
        string[] progress_rows = string.IsNullOrEmpty(progress) ? new string[0] : progress.Split(new[] { "<v>" }, StringSplitOptions.None);
        for (int i = 0; i < progress_rows.Length && i < bestiary_data.achievement_progress.GetLength(0); i++)
        {
            if (string.IsNullOrEmpty(progress_rows[i])) continue;
            string[] fields = progress_rows[i].Split(',');
            // Rows with fewer than three fields are skipped. A fourth column is filled if present,
            // else 0, and a fifth column is reset to 0. "5,10,1<v><v>2,3,0,7" sets row 0 to
            // 5,10,1,0, skips row 1 and sets row 2 to 2,3,0,7.
            if (fields.Length >= 3)
            {
                bestiary_data.achievement_progress[i, 0] = int.Parse(fields[0]);
                bestiary_data.achievement_progress[i, 1] = int.Parse(fields[1]);
                bestiary_data.achievement_progress[i, 2] = int.Parse(fields[2]);
                if (bestiary_data.achievement_progress.GetLength(1) >= 4)
                    bestiary_data.achievement_progress[i, 3] = fields.Length >= 4 ? int.Parse(fields[3]) : 0;
                if (bestiary_data.achievement_progress.GetLength(1) >= 5)
                    bestiary_data.achievement_progress[i, 4] = 0;
            }
        }
        string[] unlock_rows = string.IsNullOrEmpty(unlocked) ? new string[0] : unlocked.Split(new[] { "<v>" }, StringSplitOptions.None);
        for (int i = 0; i < unlock_rows.Length && i < bestiary_data.reward_unlocked.Length; i++)
            if (!string.IsNullOrEmpty(unlock_rows[i])) bestiary_data.reward_unlocked[i] = unlock_rows[i];
        LiveEventService.ApplyAchievementUnlocks(bestiary_data, LiveEventConfigService.Config);
    }

    [TargetRpc]
    void TargetAchievementUnlocked(NetworkConnection target, int index, int reward, bool badge)
    {
        // Indexes outside the unlock array are ignored.
        if (index < 0 || index >= bestiary_data.reward_unlocked.Length) return;
        bestiary_data.reward_unlocked[index] = "1";
        bestiary_data.achievement_progress_tracked[index] = true;
        if (index < bestiary_data.achievement_show.Length) bestiary_data.achievement_show[index] = true;
        // Reward 0 recalculates the experience bonus; reward 1 adds 5500 elmani for a badge, else
        // 2500.
        if (reward == 0) RecalculateAchievementExperienceBonus();
        else if (reward == 1) elmani += badge ? 5500 : 2500;
        table_dirty = true;
        if (bestiary_window)
        {
            bestiary_window.highlight_achievements = true;
            bestiary_window.window_open = false;
        }
        // The bestiary canvas is told to refresh its monsters with the argument 2.
        if (_bestiarycanvas != null)
            _bestiarycanvas.BroadcastMessage("RefreshBestiaryMonsters", 2);
        LiveEventService.NotifyAchievementUnlocked(this, bestiary_data.achievement_names[index], badge);
    }

    [TargetRpc]
    void TargetDailyLoginReward(NetworkConnection target, int streak, int streak_index, int streak_record, int daily_rewards_megacollected, int daily_bonus_tokens,
        int initial_log, bool first_reward_claimed, bool second_reward_claimed, bool third_reward_claimed,
        int next_day, bool reward_log_claimed, bool megalog_claim, bool seasonallog_claim, int holidaylog, bool levelinglog_claim, int loadWeight)
    {
        // All flags and counters are packed into one view object for ApplyDailyLoginReview.
        ApplyDailyLoginReview(DailyRewardClientView.Create(streak, streak_index, streak_record,
            daily_rewards_megacollected, daily_bonus_tokens, initial_log, first_reward_claimed,
            second_reward_claimed, third_reward_claimed, next_day, reward_log_claimed, megalog_claim,
            seasonallog_claim, holidaylog, levelinglog_claim, loadWeight));
    }

    [TargetRpc]
    void TargetShowRewardOptions(NetworkConnection target, byte[] bytes)
    {
        InstanceRewardClientReceiver.ShowOptions(bytes);
    }

    [TargetRpc]
    void TargetSendInstanceStats(NetworkConnection target, string result_name, string character_list, [JsonConverter(typeof(MyFloatArrayConverter))] List<string[]> Score)
    {
        InstanceCompletionClientReceiver.ShowStats(result_name, character_list, Score);
    }

    [TargetRpc]
    void TargetSendInstanceReadyNotice(NetworkConnection target)
    {
        // The portal choice flag is set before the notice coroutine starts.
        _portal_choice = true;
        StartCoroutine(portal_choice_notice());
    }

    [TargetRpc]
    void TargetSendInstanceDetails(NetworkConnection target, string monster_name, int seed_var, string dungeon_name)
    {
        InstanceMechanics component = GetComponent<InstanceMechanics>();
        // Spawn messages are only written when this player has a boss portal.
        if (component.boss_portal)
        {
            ChatTray.AddOutputMessage(component.boss_portal.portal_boss_name.text, "Boss has Spawned in Instance");
            ChatTray.AddOutputMessage(dungeon_name +" "+ Chat.interfix + " "+ monster_name, PreferencesManager.RewardInstanceEntry());
        }
    }

    [TargetRpc]
    void Target_trigger_tutorial(NetworkConnection connection, int value)
    {
        skill_manager.miscellaneous.tutorial_integer = value;
    }

    [TargetRpc]
    void TargetLoadFinish(NetworkConnection target, string maximum_maps)
    {
        if (loginscreen != null)
        {
            // The loading bar maximum is the map count times the per-scene increment; with "4"
            // maps and an increment of 25 it would be 100.
            loginscreen.GetComponentInChildren<LoginScreenBehaviour>().loading_bar_max_value =
                int.Parse(maximum_maps) * LoginScreenBehaviour.LoadingBarIncrementPerScene();
        }
    }

    [TargetRpc]
    void TargetSendToChat_vars(NetworkConnection target, string value, string[] vars)
    {
        // The vars are only used for the filter check; the text shown is the value alone.
        if (!LiveChatFilter.AllowClientMessage(value, vars))
            return;
        _console_server_chat_response = value;
        SendToQueueChatMessage(server_message_color.PLAIN);
        _console_server_chat_response = "";
    }

    [TargetRpc]
    void TargetSendToChat_vars_color(NetworkConnection target, string value, string[] vars, string color)
    {
        if (!LiveChatFilter.AllowClientMessage(value, vars))
            return;
        _console_server_chat_response = value;
        SendToQueueChatMessage(server_message_color.COLORED);
        _console_server_chat_response = "";
    }

    [TargetRpc]
    void TargetPvpShieldNotice(NetworkConnection target, string minutes)
    {
        // An empty minutes string gives the expired text; otherwise the remaining minutes are
        // shown.
        _console_server_chat_response = GameServer.instance.encased_special_start + "Your <color=#dbb01c><b>PVP Shield</b></color> of <b>20 Elmen Minutes</b> has " +
            (string.IsNullOrEmpty(minutes) ? "expired." : "reapplied, you have " +
                minutes + GameServer.instance.encased_special_end + ".");
        SendToQueueChatMessage(server_message_color.HTML);
    }

    [TargetRpc]
    void TargetSendToChat(NetworkConnection target, string value)
    {
        ShowChatLine(value);
    }

    void ShowChatLine(string value)
    {
        // Most chat replies end here: the filter must allow the text, which is placed in the
        // shared response field, queued as plain text and cleared.
        if (!LiveChatFilter.AllowClientMessage(value))
            return;
        _console_server_chat_response = value;
        SendToQueueChatMessage(server_message_color.PLAIN);
        _console_server_chat_response = "";
    }

    [TargetRpc]
    void TargetSendToChat_unlocalized(NetworkConnection target, string value)
    {
        if (!LiveChatFilter.AllowClientMessage(value))
            return;
        _console_server_chat_response = GameServer.instance.encased_special_start + value + GameServer.instance.encased_special_end;
        SendToQueueChatMessage(server_message_color.HTML);
        _console_server_chat_response = "";
    }

    [TargetRpc]
    void TargetSendToChat_fulllocalization(NetworkConnection target, string value)
    {
        string localizedContentPayload;
        // A payload that fails to decode is dropped without any message.
        if (!LiveChatFilter.TryDecodePayload(value, out localizedContentPayload))
            return;
        _console_server_chat_response = localizedContentPayload;
        SendToQueueChatMessage(server_message_color.SERVERTRANSLATION);
        _console_server_chat_response = "";
    }

    [TargetRpc]
    void TargetInformPartyChatOfItem(NetworkConnection target, string item, int cost)
    {
        // The sale line is sent to party chat and added to the combat log, then the shared field
        // is cleared.
        _console_server_chat_response = "[" + CharacterName() + " sold " + item + " for " + cost + "g]";
        _networkPCI.pci.SendChatMessage(_console_server_chat_response);
        _combatloglabel_master._combatLog.AddCombatEventLine(_console_server_chat_response);
        _console_server_chat_response = "";
    }

    [TargetRpc]
    void TargetSendToChatDebug(NetworkConnection target, string value)
    {
        _console_server_chat_response = GameServer.instance.encased_special_start + "Debugging: " + value + GameServer.instance.encased_special_end;
        SendToQueueChatMessage(server_message_color.HTML);
        _console_server_chat_response = "";
    }

    [TargetRpc(channel = Channels.Unreliable)]
    void TargetUpdateEnemyPositions(NetworkConnection target, List<Vector2> positions)
    {
        // Sent unreliably, so each message replaces the whole position array rather than updating
        // it.
        positions_of_monsters = positions.ToArray();
        if (mini_map != null)
            mini_map.UpdateMonsterCount();
    }

    [TargetRpc]
    void TargetSyncTitles(NetworkConnection target, byte[] ids)
    {
        TitlesIAP.Instance.SyncFromDB(ids);
    }

    [TargetRpc]
    void TargetSyncSkins(NetworkConnection target, byte[] ids)
    {
        PlayerSkins.Instance.SyncFromServer(ids);
    }

    [TargetRpc]
    void TargetSyncLoadouts(NetworkConnection target, byte[] values)
    {
        LoadoutManager.Instance.SyncFromServer(ProfileDataCodec.Decode9(values));
    }

    [TargetRpc]
    void TargetShareBuildResult(NetworkConnection target, string message)
    {
        ShowChatLine(message);
    }

    [TargetRpc]
    void TargetSnapshotData(NetworkConnection target, byte[] values)
    {
        SharedBuildSnapshotService.ApplyClientData(values);
    }

    [TargetRpc]
    void TargetItemLinkResult(NetworkConnection target, int request_kind, string serialized)
    {
        // A null payload or one with the unavailable prefix shows the unavailable notice instead
        // of a link.
        if (serialized == null || serialized.StartsWith(ItemLinkService.PrefixData.UNAVAILABLE))
        {
            DisplayChatResult("[unlocalized:chat.item.unavailable=1]");
            return;
        }
        InformPartyChatOfItem(ItemLinkService.DisplayNameFromSerialized(serialized), 0, true);
        // The party note is sent first. Request kind 0 then links the item, and any other kind
        // opens the link view.
        if (request_kind == 0)
            LinkItem(serialized);
        else
            OpenLink(ItemLinkService.DisplayNameFromSerialized(serialized), serialized, true);
    }

    [TargetRpc]
    void TargetItemLinkWhisperResult(NetworkConnection target, string target_name, string serialized)
    {
        if (serialized == null || serialized.StartsWith(ItemLinkService.PrefixData.UNAVAILABLE))
        {
            DisplayChatResult("[unlocalized:chat.item.unavailable=1]");
            return;
        }
        SendChat("/w " + target_name + " " + ItemLinkService.CHAT_PREFIX
            + ItemLinkService.DisplayNameFromSerialized(serialized));
    }

    [TargetRpc]
    void TargetItemLinkPartyAnnounceResult(NetworkConnection target, int channel, string serialized)
    {
        if (serialized == null || serialized.StartsWith(ItemLinkService.PrefixData.UNAVAILABLE))
        {
            DisplayChatResult("[unlocalized:chat.item.unavailable=1]");
            return;
        }
        // Channel 2 posts to the instance channel; any other value uses the party room last set by
        // TargetPartyChatRoom.
        string label = channel == 2 ? "instance=system" : "party=[" + currentpartychatroom + "]";
        SendChat("/" + label + " " + ItemLinkService.CHAT_PREFIX
            + ItemLinkService.DisplayNameFromSerialized(serialized));
    }

    [TargetRpc]
    void TargetPartyPickupAnnounce(NetworkConnection target, string item_name, string referenced_link)
    {
        // Null tokens pass these checks; only present ones must be valid.
        if (item_name != null && !ItemLinkService.DisplayNameTokenValid(item_name)) return;
        if (referenced_link != null && !ItemLinkService.ReferenceTokenValid(referenced_link)) return;
        // A null or empty link gives the picked-up-none line without a link.
        string line = referenced_link == null || referenced_link.Length == 0
            ? "[unlocalized:item.picked_up_none=" + item_name + "]"
            : "[unlocalized:item.picked_up=" + item_name + "=link=" + referenced_link + "]";
        CombatLogManager.instance.AddCombatEventLine(line);
    }

    [TargetRpc]
    void TargetItemLinkName(NetworkConnection target, string link, int canonical_level, int effective_level, int prefix_kind, int paragon_level)
    {
        ShowChatLine(ItemLinkService.DisplayNameFromReference(link, canonical_level, effective_level,
            prefix_kind, paragon_level, "", "server metadata"));
    }

    [TargetRpc]
    void TargetItemLinkMarks(NetworkConnection target, string link, int op_marks, int mirror_marks,
        int frozen_priority, int eternal_bonus, int paragon_attribute,
        bool paragon_unlocked, int soul_priority)
    {
        CharacterPanel frame = CharacterPanel.instance;
        ItemLinkGlobals globals = frame != null ? frame.item_link_globals : null;
        // Item frame metadata is applied only when all three UI globals exist; the chat line is
        // shown either way.
        if (globals != null && globals.PRODUCT_NAME_LABEL != null
            && globals.CRAFTING_ITEM_FRAME_LABELS != null
            && globals.CRAFTING_ITEM_SLOT_IMAGE != null)
        {
            ItemLinkService.ApplyRuntimeMetadata(globals.PRODUCT_NAME_LABEL,
                globals.CRAFTING_ITEM_FRAME_LABELS, globals.CRAFTING_ITEM_SLOT_IMAGE, link,
                op_marks, mirror_marks, frozen_priority, eternal_bonus, paragon_attribute,
                paragon_unlocked, soul_priority);
        }
        ShowChatLine(ItemLinkService.DisplayNameFromReference(
            link, 0, 0, 0, 0, "", "", op_marks, mirror_marks, frozen_priority,
            eternal_bonus, paragon_attribute, paragon_unlocked, soul_priority));
    }

    [TargetRpc]
    void TargetItemLinkData(NetworkConnection target, byte[] values)
    {
        ItemLinkService.Receive(this, values);
    }

    [TargetRpc]
    void TargetEquipLoadoutResult(NetworkConnection target, int slot, string result)
    {
        // A result of exactly "1" means the slot is empty.
        if (result.Equals("1"))
        {
            Debug.Log("Loadout missing");
            ShowChatLine("[color=red][placeholder=" + LiveMessageService.Text("server.loadout.missing", "empty slot") + "][/color]");
            return;
        }
        // The result is split into 19 fields, and field 2 must pass the session check or the
        // player sees a session-expired message.
        string[] equipped = LiveMessageService.DelimitedSessionValues(result, 19);
        if (equipped == null || !ProfileDataCodec.SessionStatString(equipped[2]))
        {
            ShowChatLine("[color=red][placeholder=" + LiveMessageService.Text("server.loadout.session_expired", "session_expired") + "][/color]");
            return;
        }
        IntegerValueParser integers = new IntegerValueParser(result);
        Sprite sprite_weapon = null;
        Sprite sprite_shield = null;
        // The sprite named in field 4 is searched among weapons first, then shields; a miss is
        // logged and leaves the sprite null.
        foreach (Sprite sprite1 in _spriteMap.weapon_sprites)
        {
            if (sprite1.name == equipped[4])
            {
                sprite_weapon = sprite1;
                break;
            }
        }
        if (sprite_weapon == null)
        {
            foreach (Sprite sprite2 in _spriteMap.shield_sprites)
            {
                if (sprite2.name == equipped[4])
                {
                    sprite_shield = sprite2;
                    break;
                }
            }
        }
        if (sprite_weapon == null && sprite_shield == null)
            Debugger.InstanceError(string.Format("{0} not found in weapon_sprites or shield_sprites", equipped[4]));
        // C# evaluates object initializers in the order written, so the five next_of calls read
        // the integers in this order: inventory slot, physical damage, magical damage, paragon
        // level, attribute.
        LoadoutManager.Instance.slots[slot] = new LoadoutManager.Loadout()
        {
            name = equipped[0],
            class_name = PlayerClassPage.SqlClassName(equipped[1]),
            equipped_item = PreferencesManager.TagUntaggedIntegerEnum(equipped[2], typeof(EquipSlot), equipped[4]),
            inventory_slot = integers.next_of(19),
            sprite = sprite_weapon != null ? sprite_weapon : sprite_shield,
            locked = !equipped[3].Equals("0"),
            rarity_type = PreferencesManager.TagUntaggedIntegerEnum(equipped[5], typeof(RarityType), equipped[4]),
            modifier = int.Parse(equipped[6]),
            physical_damage = integers.next_of(19),
            magical_damage = integers.next_of(19),
            buff_type = equipped[9],
            buff_modifier = int.Parse(equipped[10]),
            enchantments = equipped[11],
            enchantment_boundaries = equipped[12],
            overclocked = bool.Parse(equipped[13]),
            grade = int.Parse(equipped[14]),
            colorable = bool.Parse(equipped[15]),
            color_type = int.Parse(equipped[16]),
            operation_decoder = int.Parse(equipped[17]),
            mirror_decoder = int.Parse(equipped[18]),
            paragon_level = integers.next_of(19),
            attribute = integers.next_of(19)
        };
        ShowChatLine(ProfileDataCodec.LoadoutNames()[slot] +
            " Loadout Successfully Equipped, Unequipping current equipment in 3s.");
        // Local loadout data is encoded and decoded again to sync the manager, then the
        // force-unequip coroutine starts.
        LoadoutManager.Instance.SyncFromServer(ProfileDataCodec.Decode9(LoadoutManager.Instance.LocalData()));
        StartCoroutine(Force_Unequips(this));
    }

    [TargetRpc]
    void TargetPotionInfusionAttemptResult(NetworkConnection target, bool success, int item_id, string message)
    {
        PotionInfusionService.ApplyAttempt(this, success, item_id, message);
    }

    [TargetRpc]
    void TargetPotionInfusionScrollLearned(NetworkConnection target, int primary_id, int scroll_id, bool reset)
    {
        PotionInfusionService.ApplyScrollLearned(this, primary_id, scroll_id, reset);
    }

    [TargetRpc]
    void TargetSyncPotionInfusionDiscoveries(NetworkConnection target, int[] bitmasks, int[] counters)
    {
        PotionInfusionService.ApplyClientDiscoveries(bitmasks, counters);
    }

    [TargetRpc]
    void TargetTemperAttemptResult(NetworkConnection target, bool success, int item_id, int tier, bool present,
        string row, int exp_loaded, int elmani_loaded)
    {
        ItemTemperingService.ApplyResult(this, success, item_id, tier, present,
            row, exp_loaded, elmani_loaded);
    }

    [TargetRpc]
    void TargetBouncePartyInvite(NetworkConnection target, string leader, int max_count)
    {
        ShowChatLine("[placeholder=" + LiveMessageService.Text("server.party.title_just_you", leader + " party full " + max_count) + "]");
    }

    [TargetRpc]
    void TargetSendFullParty(NetworkConnection target, byte[] values)
    {
        ProfileDataCodec.ApplyPartyMembers(this, ProfileDataCodec.Decode9(values));
    }

    [TargetRpc]
    void TargetChangeMemberStats(NetworkConnection target, string name, int hp, int mhp, int shield,
        float buff_speed_modifier, float debuff_speed_modifier, float speed_modifier, bool teleporting)
    {
        PartyManager.instance.ChangeMemberStats(name, hp, mhp, shield, buff_speed_modifier,
            debuff_speed_modifier, speed_modifier, teleporting);
    }

    [TargetRpc]
    void TargetPartyRaid(NetworkConnection target, bool active, string[] names, float[] health)
    {
        // Raid data is stored and then every raid frame is redrawn.
        PartyRaid.instance.SaveDataToClientFromServer(active, names, health);
        PartyRaid.instance.UpdatePartyRaidFramesForAll();
    }

    [TargetRpc]
    void TargetPartyRaidHealth(NetworkConnection target, string name, float health)
    {
        PartyRaid.instance.UpdatePartyRaidFramesFromClient(name, health, false);
    }

    [TargetRpc]
    void TargetLocalChat(NetworkConnection target, string message, string previous_area)
    {
        // A message is shown only when the active map still matches the area it came from.
        if (maps_data.GetActiveMapName().Equals(previous_area))
        {
            ShowChatLine(message);
        }
        else if (dying == null)
        {
            // A mismatch while dying is null writes two chat lines and disconnects; a mismatch
            // while dying is set is ignored.
            GameServer.instance.WriteChat("GM", CharacterName() + chat_error_messages[12]);
            GameServer.instance.WriteChat("fall", CharacterName() + chat_error_messages[12]);
            connectionToClient.Disconnect();
        }
    }

    [TargetRpc]
    void TargetChatBadges(NetworkConnection target, string name, string ids_csv, bool superadmin)
    {
        // Nothing is added while the transcript mirror is in use, or when there are no badge
        // visuals.
        if (useRuntimeTranscriptMirror()) return;
        string visuals = superadmin ? ChatBadges.SuperadminHtml : ChatBadges.ListHtml(ids_csv);
        if (visuals.Length == 0) return;
        _combatloglabel_master._sherpaManager.PrependBadges(name, visuals);
    }

    [TargetRpc(channel = Channels.Unreliable)]
    void TargetChatTranslated(NetworkConnection target, int token, ChatTranslate.Result result, string translated)
    {
        ChatTranslate.HandleClientResult(this, token, result, translated);
    }

    [TargetRpc]
    void TargetChatPass(NetworkConnection target, string speaker)
    {
    }

    [TargetRpc]
    void TargetUntargetMe(NetworkConnection target, GameObject target_state, float spell_delay)
    {
        // Highlighting is removed from the target. The enemy outline is turned off only when the
        // target has no partner, and target_me is cleared only if it points at this target.
        target_state.GetComponent<PlayerGeneral>().TargetHighlight(false);
        if (target_state.GetPartner() == null)
            target_state.SendMessage("enemy_outline", false);
        if (target_me == target_state)
            target_me = null;
        TargetSpellTimedEvents(spell_delay);
    }

    [TargetRpc]
    void TargetCraftingComplete(NetworkConnection target, bool success, int result)
    {
        // The result is stored as a pair of 1 or 0 for success and the result code, and the chat
        // flag and teleport timer are reset.
        craft_bundle = new int[] { success ? 1 : 0, result };
        SendToChat = true;
        skill_manager.miscellaneous.teleporting = 0f;
    }

    [TargetRpc]
    void TargetLiveEvents(NetworkConnection target,
        float[] sequence /* 0:legacy, 1-2:elmani, 3:tabard, 4:elmen, 5:use, 6-7:container, 8:swap, 9:running, 10:direct, 11:persistent */,
        bool[] flags /* 0:controls, 1:sound, 2-7:status, 8:personal, 9:party, 10:invite, 11-15:boss, 16:chat, 17:title, 18:community, 19:drop, 20:stock, 21:lavish, 22-25:station, 26-31:health */,
        bool title_datum_active, string title_datum_name, long effective_ms,
        string[] senses, string[] boss_portals, string[] portals, string[] scripts, long[] announcement_ids,
        string[] hazard_events, int[] sends, int[] kills, int[] damages, int[] received)
    {
        const int FloatCount = 12;
        const int BoolCount = 32;
        // All arrays must be present, with exactly 12 floats and 32 flags; anything else is
        // ignored.
        if (sequence == null || flags == null || senses == null || boss_portals == null || portals == null || scripts == null || announcement_ids == null
            || hazard_events == null || sends == null || kills == null || damages == null || received == null || sequence.Length != FloatCount || flags.Length != BoolCount) return;
        // Entries 0, 10 and 11 must be finite; the version comes from rounding entry 0, so 3.6
        // becomes 4.
        if (!float.IsFinite(sequence[0]) || !float.IsFinite(sequence[10]) || !float.IsFinite(sequence[11])) return;
        int effectiveVersion = Mathf.RoundToInt(sequence[0]);
        sequence[0] = EventServerAuthority.Float(effectiveVersion,0f,1E9f);
        const float MaximumEffectBoost = 1E9f;
        sequence[1] = EventServerAuthority.Float(sequence[1],0f,MaximumEffectBoost);
        sequence[2] = EventServerAuthority.Float(sequence[2],0f,MaximumEffectBoost);
        // The caps are 1 + 1E9 * 0.01 = 10000001 for entries 3 and 5, 4 for entry 4 and 3.5E8 for
        // entry 11; the rest go up to 1E9.
        sequence[3] = EventServerAuthority.Float(sequence[3],0f,1+MaximumEffectBoost*.01f);
        sequence[4] = EventServerAuthority.Float(sequence[4],0f,4f);
        sequence[5] = EventServerAuthority.Float(sequence[5],0f,1+MaximumEffectBoost*.01f);
        sequence[6] = EventServerAuthority.Float(sequence[6],0f,MaximumEffectBoost);
        sequence[7] = EventServerAuthority.Float(sequence[7],0f,MaximumEffectBoost);
        sequence[8] = EventServerAuthority.Float(sequence[8],0f,MaximumEffectBoost);
        sequence[9] = EventServerAuthority.Float(sequence[9],0f,MaximumEffectBoost);
        sequence[10] = EventServerAuthority.Float(sequence[10],0f,MaximumEffectBoost);
        sequence[11] = EventServerAuthority.Float(sequence[11],0f,MaximumEffectBoost*.35f);
        // On a version mismatch the status priority is set to int.MinValue and nothing is applied.
        if (effectiveVersion != LiveEventService.ClientVersion)
        {
            effective_event_status_priority = int.MinValue;
            return;
        }
        // The deferred status coroutine starts only from that reset state and when presentation is
        // allowed for the client version.
        if (effective_event_status_priority == int.MinValue
            && LiveEventService.EventPresentationAllowed(LiveEventService.ClientVersion))
            StartCoroutine(effective_event_status_deferrer());
        EventServerAuthority.CopyFloats(sequence,EventServerAuthority.Config);
        for (int index = 0; index < FloatCount; index++) EventServerAuthority.Config[index]=sequence[index];
        EventServerAuthority.CopyBools(flags,EventServerAuthority.Bits);
        EventServerAuthority.Bits[0]=flags[0];
        EventServerAuthority.Bits[1]=flags[1];
        for (int index = 0; index < BoolCount; index++) EventServerAuthority.Bits[index]=flags[index];
        EventServerAuthority.SetTimings(effective_ms);
        // Each list is cut to its own maximum before presentation.
        string[] safeSenses = EventServerAuthority.Snapshot(senses, EventServerAuthority.MaxBossSensesInProgress);
        string[] safeBossPortals = EventServerAuthority.Snapshot(boss_portals, EventServerAuthority.MaxBossPortals);
        string[] safePortals = EventServerAuthority.Snapshot(portals, EventServerAuthority.MaxInstancePortals);
        string[] safeScripts = EventServerAuthority.Snapshot(scripts ?? new string[0], EventServerAuthority.MaxStationScripts);
        long[] safeAnnouncementIds = EventServerAuthority.Snapshot(announcement_ids, EventServerAuthority.MaxStationScripts);
        string[] safeHazards = EventServerAuthority.Snapshot(hazard_events, EventServerAuthority.MaxProgressRows);
        RuntimeAnnouncementPresentation.CopyStress(sends,EventServerAuthority.SnapshotInts(sends,sends.Length),
            kills,EventServerAuthority.SnapshotInts(kills,kills.Length),
            damages,EventServerAuthority.SnapshotInts(damages,damages.Length),
            received,EventServerAuthority.SnapshotInts(received,received.Length));
        // The sent title name is used only when the title flag is active; otherwise this player's
        // stored title_datum_name is kept.
        RuntimeAnnouncementPresentation.Apply(title_datum_active ? title_datum_name : this.title_datum_name,
            effectiveVersion,safeSenses,safeBossPortals,safePortals,safeScripts,safeAnnouncementIds,
            safeHazards,
            title_datum_active);
    }

    [TargetRpc]
    void TargetPartyRewardTier(NetworkConnection target, int tier_number, int target_tier_number)
    {
        // The reveal runs as a coroutine, from the tier reached toward the target tier.
        StartCoroutine(NativeEventService.RevealPartyReward(tier_number, target_tier_number));
    }

}
