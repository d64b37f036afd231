/*
 * Server-side guild commands for a player object. The honor, achievement and identity commands
 * hand the caller's connection, netId or this component to a service. The towns and totem commands
 * post a key code with the account id to the player server API and relay the reply to the client
 * through a TargetRpc. The invitation, join and leave commands always answer with false and a
 * fixed localized key.
 */
using System;
using System.Globalization;
using System.Text;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using TMPro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public partial class PlayerGuild : NetworkBehaviour
{
      [Command]
      public void CmdRequestHonorTabSummary()
      {
        if (connectionToClient == null) return;
        // The connection tells the service where to send the summary, and netId is this player
        // object's network id.
        HonorService.Instance.SendHonorSummary(connectionToClient, netId);
      }

      [Command] // actor = caller; ignores any client-side member list
      public void CmdGrantHonor(string targetNickname)
      {
        if (connectionToClient == null) return;
        // Only the nickname comes from the client; the granting player comes from the connection
        // and this object's netId.
        HonorService.Instance.TryGrantHonor(connectionToClient, targetNickname, netId);
      }

      [Command] // silent prefs sync; target's setting wins
      public void CmdReportHonorNudgeMute(bool muted)
      {
        // CRITICAL: do NOT notify here! This is called by OnCharacterRequestConfirmed before the character
        // fully loads, so GetComp<PlayerGuild>() returns null in the service
        HonorService.Instance.ReportNudgeMuteSilently(connectionToClient, muted);
      }

      /// <summary>
      /// Passes this component itself with the client's arguments; requestId goes through
      /// unchanged, as in the resolve command below.
      /// </summary>
      [Command]
      public void CmdLookupGuildIdentity(string exactName, int requestId) =>
        PlayerGuildIdentityService.Lookup(this, exactName, requestId);

      [Command]
      public void CmdResolveGuildIdentities(int[] guildIds, int requestId) =>
        PlayerGuildIdentityService.Resolve(this, guildIds, requestId);

    [Command]
    public void CmdRequestTownsOverview()
    {
        if (base.connectionToClient == null)
        {
            return;
        }

        TypedMessage m = new()
        {
            code = Keys.K_TOWNS_INFO,
            account = PlayerAccountInfo.AccountId,
            playerData = CryptoController.Encrypt("")
        };

        string json = JsonConvert.SerializeObject(m, Formatting.Indented);
        // Post runs as a coroutine, so the command returns at once and any reply reaches the
        // client later through the first handler; the second handler ignores its input.
        StartCoroutine(postExtension.Post(Links.PlayerServerAPI, json, delegate(string success)
        {
            string trimmed = success != null ? success.Trim() : "";
            // Only a reply that starts with a brace and contains the quoted key rows is forwarded.
            // A null reply becomes empty and fails, and an error string or a bare array is dropped
            // without telling the client.
            if (trimmed.StartsWith("{") && trimmed.Contains("\"rows\""))
            {
                TargetReceiveTownsOverview(base.connectionToClient, trimmed);
            }
        }, delegate { }));
    }

    [Command]
    public void CmdDeclineGuildInvitation(string hashInvite, string playerInviting)
    {
        // Sends a fixed declined key with false and 0, whatever invitation and inviter are passed.
        string response;
        response = "<color=red>ui.guild.decline.declined</color>";
        TargetGuildInviteConfirmResult(connectionToClient, false, response, 0);
    }

    [Command]
    public void CmdJoinGuild(string hashInvite, string PlayerInviting)
    {
        string response;
        // Every join attempt gets the unconfirmed error key and false.
        response =
            "<color=red>ui.guild.invite.error.unconfirmed</color>";
        TargetGuildInviteConfirmResult(connectionToClient, false, response, 0);
    }

    [Command]
    public void CmdLeaveGuild()
    {
        string response;
        response = "<color=red>ui.guild.leave.error.flagged-guildmaster-hint</color>";
        TargetLeaveGuildResultForClient(response, false);
    }

    [Command]
    public void CmdLeaderLeaveGuild(string newOwner)
    {
        string response;
        response = "<color=red>ui.guild.leave.error.flagged-guildmaster-hint</color>";
        TargetLeaveGuildResultForClient(response, false);
    }

    [Command]
    public void CmdPlantTownTotem()
    {
        TypedMessage guildRequest = new()
        {
            code = Keys.K_TOWNS_PLANT,
            account = PlayerAccountInfo.AccountId,
            playerData = CryptoController.Encrypt("")
        };
        // Unlike the towns overview request, this passes null as the third argument and handles
        // the reply in the fourth.
        StartCoroutine(postExtension.Post(
            Links.PlayerServerAPI,
            JsonConvert.SerializeObject(guildRequest, Formatting.Indented),
            null,
            delegate(string reply)
            {
                // ok is true for a non-empty reply with no ack in any letter case. An empty or
                // null reply gives false, and so does ACK or Backpack, because the check is a
                // substring match.
                bool ok = !string.IsNullOrEmpty(reply) &&
                          !reply.Contains("ack", StringComparison.OrdinalIgnoreCase);
                TargetGuildPlantResultForClient(reply, ok);
            }));
    }

    [Command]
    public void CmdInteractTownTotem(uint totemNetId)
    {
        // FindWithTag returns null when no object is tagged Chat, and this line then throws.
        GameObject.FindWithTag("Chat").GetComponent<iChat>()
            .sendChatMessage("ui.guild.towns.info.disabled", "TOWNS");
    }

    [Command]
    public void CmdTownsInfo()
    {
        GameObject.FindWithTag("Chat").GetComponent<iChat>()
            .sendChatMessage("ui.guild.towns.info.disabled", "TOWNS");
    }

      [Command]
      public void CmdRequestGuildAchievementsOverview()
      {
        // Local player only; server computes from persisted data.
        // Send bundled achievement+perk JSON to this connection
        if (connectionToClient == null) return;

        // The empty catch stops any exception in this diagnostic logging from blocking the
        // overview sent below.
        try
        {
          Debug.Log("--------------");
          Debug.Log("connectionToClient.connectionId: " +  connectionToClient.connectionId);
          Debug.Log("netId: " +  netId);
          Debug.Log("-");
          Debug.Log("connectionToClient.isAuthenticated" +  connectionToClient.isAuthenticated);
          Debug.Log("--------------");
        }
        catch{}

        AchievementService.Instance.SendGuildAchievementsOverview(connectionToClient, netId);
      }
}
