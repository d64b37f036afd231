/*
 * Handles guild server replies on the client, forwarding them to the achievements tab, honor tab,
 * panel controller, nudge overlay or totem panel, and skipping each when that UI is absent.
 * TargetGuildIdentityResult pairs a reply with the single pending identity read. It accepts the
 * reply only when it matches the current membership snapshot and carries a newer read sequence,
 * then raises GuildIdentityResult. The text reply handlers localize the server string, turn
 * refusals or red-tagged text into toasts, and open the chat panel.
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
      // Server => Owner: full bundle
      [TargetRpc]
      public void TargetReceiveGuildAchievementsOverview(NetworkConnection target, string jsonBundle)
      {
        GetAchievementsTab()?.ApplyGuildAchievementsOverview(jsonBundle);
      }

      // Server => Owner: deltas
      [TargetRpc]
      public void TargetReceiveGuildAchievementDeltas(
        NetworkConnection target,
        int[]  ids,
        long[] progresses,
        int[]  tiers,
        long[] firstUnlockedAtUtcs,
        long[] lastUnlockedAtUtcs
      )
      {
        GetAchievementsTab()?.ApplyGuildAchievementDeltas(ids, progresses, tiers,
                                                          firstUnlockedAtUtcs, lastUnlockedAtUtcs);
      }

      [TargetRpc] // this client only
      public void TargetHonorTabSummary(NetworkConnection conn, string jsonPayload)
      {
        GetHonorTab()?.ApplySummary(jsonPayload);
      }

      [TargetRpc]
      public void TargetHonorGrantResult(NetworkConnection conn, bool success, string nextTickUtcIso)
      {
        GetHonorTab()?.ApplyGrantResult(success, nextTickUtcIso);
      }

      [TargetRpc]
      public void TargetShowHonorError(NetworkConnection conn, string errorLocKey)
      {
        GetPanelController()?.ShowScrollError(errorLocKey);
      }

      [TargetRpc]
      public void TargetHonorNudge(NetworkConnection conn)
      {
        HonorNudgeOverlay.Instance?.ShowIfEligible(); // the overlay self-checks all 3 gates
      }

      [TargetRpc]
      public void TargetGuildIdentityResult(NetworkConnection target, int requestId,
        string action, string account, long sessionGeneration, long mutationGeneration,
        long membershipGeneration, long membershipReadSequence, long identityReadSequence,
        string completionCode, string json)
      {
        // The pending read is taken and cleared before any check, so every reply consumes it; a
        // mismatched or late reply is dropped, and a second reply for the same request finds
        // nothing.
        var work = _clientIdentityRead;
        _clientIdentityRead = null;
        if (work == null || work.Id != requestId || work.Action != action ||
            !ClientIdentityContextCurrent(work)) return;
        // The result and its context are stored with Ok false before the membership checks, so a
        // reply that fails them stays recorded as not ok and raises no event.
        _clientIdentityResult = new GuildIdentityClientResult
        {
          RequestId = requestId, Action = action, Account = account,
          SessionGeneration = sessionGeneration, MutationGeneration = mutationGeneration,
          MembershipGeneration = membershipGeneration,
          MembershipReadSequence = membershipReadSequence,
          IdentityReadSequence = identityReadSequence, Json = json, Ok = false
        };
        _clientIdentityResultContext = work;
        // A reply whose envelope fails validation is still processed, with its code forced to
        // unavailable.
        if (!ValidIdentityEnvelope(json, work.Name, work.Ids, action, out var code))
          code = "unavailable";
        var membership = CurrentGuildMembershipSnapshot;
        // The live snapshot must match the reply's account, session, generation and read sequence,
        // and the identity sequence must be strictly newer. For example, with last 7, a reply of 7
        // is ignored and 8 is accepted; once the last sequence is long.MaxValue, nothing more is
        // accepted.
        if (_clientIdentityLastSequence == long.MaxValue ||
            membership == null || !membership.Active ||
            membership.Account != account ||
            membership.SessionGeneration != sessionGeneration ||
            membership.Generation != membershipGeneration ||
            membership.ReadSequence != membershipReadSequence ||
            identityReadSequence <= _clientIdentityLastSequence) return;
        // The sequence advances before the event fires.
        _clientIdentityLastSequence = identityReadSequence;
        _clientIdentityResult.Ok = true;
        _clientIdentityResult.Code = code;
        GuildIdentityResult?.Invoke(_clientIdentityResult);
      }

    [TargetRpc]
    private void TargetRxGuildResponse(NetworkConnection target, string reply)
    {
        // A null reply is treated as empty text, and the chat panel opens whether or not a toast
        // was shown.
        string text = LocalizeGuildResponse(reply ?? string.Empty);
        string toast = GuildRefusalToast(text);
        if (!string.IsNullOrEmpty(toast))
        {
            UnifiedNoticeHost.ShowToast(toast);
        }

        ChatPanelController.TryOpen(PlayerGeneral.ObjectHelper.IRC_UI);
    }

    [TargetRpc]
    public void TargetNewGuildServerReply(NetworkConnection target, string reply)
    {
        string displayText = LocalizeGuildResponse(reply ?? string.Empty);
        ChatPanelController.TryOpen(PlayerGeneral.ObjectHelper.IRC_UI);
        // Only text containing an exact <color=red> tag becomes a toast; the chat panel has
        // already been opened either way.
        if (string.IsNullOrEmpty(displayText) || !displayText.Contains("<color=red>", StringComparison.Ordinal))
        {
            return;
        }

        // All markup tags are stripped, so <color=red>No rank</color> becomes No rank.
        var message = Regex.Replace(displayText, "<[^>]+>", "").Trim();
        if (!string.IsNullOrEmpty(message))
        {
            UnifiedNoticeHost.ShowToast(message);
        }
    }

    [TargetRpc]
    public void TargetGuildInfoList(NetworkConnection target, byte[] guildinfo)
    {
        string displayText = LocalizeGuildResponse(
            System.Text.Encoding.UTF8.GetString(guildinfo));
        string trimmedReply = displayText.Trim();
        // Text starting with '{' is treated as JSON; a payload marking the player as a member
        // updates membership and returns without opening chat.
        if (trimmedReply.StartsWith("{", StringComparison.OrdinalIgnoreCase))
        {
            var dto = TryParseGuildResponseFromReply(trimmedReply);
            if (dto is { isGuildMember: true })
            {
                ApplyGuildMembershipFromPayload(trimmedReply);
                return;
            }

            var toast = GuildRefusalToast(displayText);
            if (!string.IsNullOrEmpty(toast))
            {
                UnifiedNoticeHost.ShowToast(toast);
            }

            ChatPanelController.TryOpen(PlayerGeneral.ObjectHelper.IRC_UI);
            return;
        }

        // Text that is not JSON gets the same toast and chat handling as a non-member JSON reply.
        var legacyToast = GuildRefusalToast(displayText);
        if (!string.IsNullOrEmpty(legacyToast))
        {
            UnifiedNoticeHost.ShowToast(legacyToast);
        }

        ChatPanelController.TryOpen(PlayerGeneral.ObjectHelper.IRC_UI);
    }

    [TargetRpc]
    public void TargetShowPlantConfirm(NetworkConnection target, string townDisplayName)
    {
        GuildUpdatePanelControl instance = GuildUpdatePanelControl.Instance;
        // Without a panel instance, the chat panel is opened instead of the risk confirmation.
        if (instance == null)
        {
            ChatPanelController.TryOpen(PlayerGeneral.ObjectHelper.IRC_UI);
            return;
        }

        instance.ShowTotemPlantRiskPanel(townDisplayName);
    }
}
