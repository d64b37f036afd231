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
        HonorService.Instance.SendHonorSummary(connectionToClient, netId);
      }

      [Command] // actor = caller; ignores any client-side member list
      public void CmdGrantHonor(string targetNickname)
      {
        if (connectionToClient == null) return;
        HonorService.Instance.TryGrantHonor(connectionToClient, targetNickname, netId);
      }

      [Command] // silent prefs sync; target's setting wins
      public void CmdReportHonorNudgeMute(bool muted)
      {
        // CRITICAL: do NOT notify here! This is called by OnCharacterRequestConfirmed before the character
        // fully loads, so GetComp<PlayerGuild>() returns null in the service
        HonorService.Instance.ReportNudgeMuteSilently(connectionToClient, muted);
      }

      [Command]
      public void CmdLookupGuildIdentity(string exactName, int requestId) =>
        PlayerGuildIdentityService.Lookup(this, exactName, requestId);

      [Command]
      public void CmdResolveGuildIdentities(int[] guildIds, int requestId) =>
        PlayerGuildIdentityService.Resolve(this, guildIds, requestId);
}
