/*
 * Client-side receivers for guild achievements, the honor tab, guild identity lookups, membership
 * state and mutations, and guild relations. The achievement and honor receivers find the matching
 * UI tab and pass the server payload to it. They log a warning and drop the payload when the tab
 * is missing, and log any exception by message only. The identity, membership and relation
 * receivers first match each reply to pending client request state by request id, action, account,
 * generation and sequence numbers. Replies that do not match, or that carry an unexpected
 * completion code, are dropped before any field is updated or any event is invoked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Firebase.Auth;
using Mirror;
using UnityEngine;
using TMPro;
using Newtonsoft.Json;
using UnityEngine.Events;
using Newtonsoft.Json.Serialization;

public partial class PlayerGuild : NetworkBehaviour
{
    /// <summary>
    /// Target RPC receiver for guild achievement definition bundle.
    /// <para>Triggered by server to push achievement metadata to client.</para>
    /// </summary>
    /// <param name="target">Target client connection</param>
    /// <param name="jsonBundle">Serialized definitions bundle</param>
    [TargetRpc]
    private void TargetReceiveGuildAchievementsOverview(NetworkConnection target, string jsonBundle)
    {
        UnityEngine.Debug.Log($"[INFO][Client][PlayerGuild][TargetReceiveGuildAchievementsOverview] received bytes={jsonBundle?.Length ?? 0}");

        try
        {
            // If the achievements tab cannot be found, the overview is discarded with a warning
            // rather than kept for later.
            var tab = GetAchievementsTab();

            if (tab == null)
            {
                UnityEngine.Debug.LogWarning("[WARNING][Client][PlayerGuild][TargetReceiveGuildAchievementsOverview] achievements_tab_not_found");
                return;
            }

            // Parsing of the bundle is left to the tab, so any exception it throws is caught below
            // and only its message is logged.
            tab.ApplyOverviewJson(jsonBundle);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError($"[ERROR][Client][PlayerGuild][TargetReceiveGuildAchievementsOverview] failed_to_apply ex={e.Message}");
        }
    }


    /// <summary>
    /// Target RPC receiver for guild achievement progress deltas.
    /// </summary>
    [TargetRpc]
    private void TargetReceiveGuildAchievementDeltas(NetworkConnection target, int[] ids, long[] progresses, int[] tiers, long[] firstUnlockedAtUtcs, long[] lastUnlockedAtUtcs)
    {
        UnityEngine.Debug.Log($"[INFO][Client][PlayerGuild][TargetReceiveGuildAchievementDeltas] ids_count={ids?.Length ?? 0}");
        
        try
        {
            var tab = GetAchievementsTab();

            if (tab == null)
            {
                UnityEngine.Debug.LogWarning("[WARNING][Client][PlayerGuild][TargetReceiveGuildAchievementDeltas] achievements_tab_not_found");
                return;
            }

            // The arrays are passed on exactly as received, including null ones, and ApplyDeltas
            // is left to deal with how they line up.
            tab.ApplyDeltas(ids, progresses, tiers, firstUnlockedAtUtcs, lastUnlockedAtUtcs);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError($"[ERROR][Client][PlayerGuild][TargetReceiveGuildAchievementDeltas] failed ex={e.Message}");
        }
    }

    // ==========================================
    // Honor Tab RPCs
    // ==========================================

    /// <summary>
    /// Client-to-server command to request the honor tab summary.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdRequestHonorTabSummary()
    { 
    }

    /// <summary>
    /// Client-to-server command to grant honor to a guild member.
    /// </summary>
    /// <param name="targetNickname">Nickname of the member receiving honor</param>
    [Command(requiresAuthority = false)]
    public void CmdGrantHonor(string targetNickname)
    {
    }

    /// <summary>
    /// Client-to-server command for the honor nudge suppression toggle.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdReportHonorNudgeMute(bool muted)
    {
    }

    /// <summary>
    /// Target RPC receiver for the server-to-client honor tab summary response.
    /// </summary>
    [TargetRpc]
    private void TargetHonorTabSummary(NetworkConnection conn, string jsonPayload)
    {
        UnityEngine.Debug.Log("[INFO][Client][PlayerGuild][TargetHonorTabSummary] received honor tab summary");
        try
        {
            var tab = GetHonorTab();
            if (tab == null)
            {
                UnityEngine.Debug.LogWarning("[WARNING][Client][PlayerGuild][TargetHonorTabSummary] honor_tab_not_found");
                return;
            }
            // The raw JSON goes to the tab unparsed, and a missing tab drops the summary in the
            // same way as the achievement receivers do.
            tab.ApplySummaryJson(jsonPayload);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError($"[ERROR][Client][PlayerGuild][TargetHonorTabSummary] ex={e.Message}");
        }
    }

    [TargetRpc]
    private void TargetHonorGrantResult(NetworkConnection conn, bool success, string nextTickUtcIso)
    {
        // A false result is dropped without any log or UI update.
        if (success)
        {
            try
            {
                // A string with no offset is read as UTC and one with an offset is converted to
                // UTC. A null or malformed string throws, is caught below, and leaves the tab
                // unchanged.
                DateTime nextTickUtc = DateTime.Parse(
                    nextTickUtcIso,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);
                var tab = GetHonorTab();
                if (tab == null)
                {
                    UnityEngine.Debug.LogWarning("[WARNING][Client][PlayerGuild][TargetHonorGrantResult] honor_tab_not_found");
                    return;
                }
                // False marks the token as spent, and nextTickUtc is passed as the time given for
                // the next tick.
                tab.OnTokenStateChanged(false, nextTickUtc);
                UnityEngine.Debug.Log($"[INFO][Client][PlayerGuild][TargetHonorGrantResult] honor_granted_token_consumed next_tick={nextTickUtcIso}");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[ERROR][Client][PlayerGuild][TargetHonorGrantResult] ex={e.Message}");
            }
        }
    }

    /// <summary>
    /// Target RPC receiver for honor denial errors.
    /// </summary>
    [TargetRpc]
    private void TargetShowHonorError(NetworkConnection conn, string errorLocKey)
    {
        UnityEngine.Debug.LogWarning($"[WARNING][Client][PlayerGuild][TargetShowHonorError] key={errorLocKey}");
        try
        {
            // The key itself is used as the fallback, so an untranslated key is shown raw instead
            // of an empty message.
            string localizedMsg = GuildUiLocalization.Localize(errorLocKey, errorLocKey);

            var obj = PlayerGeneral?.ObjectHelper;
            // The message is injected into every chat whether or not the guild panel is open.
            obj?.IRC_engine?.inject_all_chats(localizedMsg);

            var panel = obj?.GuildPanelController;
            // The warning banner is raised only while the guild panel is shown, and the lambda
            // returns the already localized text.
            if (panel != null && panel.IsShown)
            {
                obj.NotificationHandler?.UpdateLocalizedWarnings(() => localizedMsg);
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError($"[ERROR][Client][PlayerGuild][TargetShowHonorError] ex={e.Message}");
        }
    }

    /// <summary>
    /// Target RPC receiver for the server honor nudge.
    /// Always updates the honor tab token state.
    /// If nudge suppression is off, injects a local system chat notice and switches to the honor tab when the panel is open.
    /// </summary>
    [TargetRpc]
    private void TargetHonorNudge(NetworkConnection conn)
    {
        UnityEngine.Debug.Log("[INFO][Client][PlayerGuild][TargetHonorNudge] honor_nudge_received");
        
        try
        {
            // First, update the tab state
            var tab = GetHonorTab();
            if (tab != null)
            {
                // The tab is marked as having a token available as of now, and this happens before
                // the mute check so muting never hides the token state.
                tab.OnTokenStateChanged(true, DateTime.UtcNow);
            }

            // Check if honor nudge notifications are suppressed
            if (UserConfigs.HonorNudgeMuted)
            {
                // When muted, the chat notice and the tab switch are both skipped.
                return;
            }

            var obj = PlayerGeneral?.ObjectHelper;
            string nudgeMsg = GuildUiLocalization.Localize(
                "ui.honor.nudge.toast.body",
                "You have an honor token ready! Visit the Honor tab to send it.");

            obj?.IRC_engine?.inject_system_notice(nudgeMsg);

            // Only switch to the honor tab if guild panel is already open
            var panel = GetPanelController();
            // The tab switch happens only when the panel object is active, so a nudge never opens
            // a closed panel.
            if (panel != null && panel.gameObject.activeInHierarchy)
            {
                panel.SelectHonorTab();
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError($"[ERROR][Client][PlayerGuild][TargetHonorNudge] ex={e.Message}");
        }
    }

    // ==========================================
    // Bulk Guild Identity Resolution
    // ==========================================

    [Command(requiresAuthority = false)]
    private void CmdLookupGuildIdentity(string exactName, int requestId)
    {
    }

    [Command(requiresAuthority = false)]
    private void CmdResolveGuildIdentities(int[] guildIds, int requestId)
    {
    }

    [TargetRpc]
    private void TargetGuildIdentityResult(
        NetworkConnection target, int requestId, string action,
        string account, long sessionGeneration, long mutationGeneration,
        long membershipGeneration, long membershipReadSequence,
        long identityReadSequence, string completionCode, string json)
    {
        // The identity context is refreshed before the single pending read in _clientIdentityRead
        // is inspected.
        RefreshClientIdentityContext();
        var read = _clientIdentityRead;
        // The reply is dropped if no read is pending, if its id or action differs, or if its
        // sequence is not strictly newer. For example, when the last accepted sequence is 7, a
        // reply carrying 7 is ignored and one carrying 8 is processed.
        if (read == null || requestId != read.Id || action != read.Action
            || identityReadSequence <= _clientIdentityLastSequence) return;
        // A "backend" reply must pass envelope validation against the read's name and ids. Any
        // other code counts only with null json and only if it appears in this fixed list.
        bool valid = completionCode == "backend"
            ? ValidIdentityEnvelope(json, read.Name, read.Ids, action, out _)
            : json == null && (completionCode == "invalid_request" || completionCode == "not_ready"
                || completionCode == "busy" || completionCode == "rate_limited"
                || completionCode == "unknown" || completionCode == "stale"
                || completionCode == "response_too_large");
        // An invalid reply leaves the pending read in place, so a later matching reply can still
        // complete it.
        if (!valid) return;
        // The pending read is cleared and the sequence recorded before the event fires, so a
        // listener already sees the stored result and a re-sent reply cannot match again.
        _clientIdentityRead = null;
        _clientIdentityLastSequence = identityReadSequence;
        _clientIdentityResultContext = read;
        _clientIdentityResult = new GuildIdentityClientResult(
            requestId, action, account, sessionGeneration, mutationGeneration,
            membershipGeneration, membershipReadSequence, identityReadSequence,
            completionCode, json);
        GuildIdentityResult?.Invoke(_clientIdentityResult);
    }

    [TargetRpc]
    private void TargetGuildMembershipState(
        NetworkConnection target, int requestId, string account,
        long sessionGeneration, long mutationGeneration,
        long membershipGeneration, long readSequence,
        long deliverySequence, string state,
        string completionCode, string json)
    {
        // Replies whose correlation fields are not accepted are dropped silently.
        if (!AcceptMembershipCorrelation(requestId, account, sessionGeneration,
            mutationGeneration, membershipGeneration, readSequence, deliverySequence)) return;
        GuildMembershipClientSnapshot candidate = null;
        // "confirmed" needs a "confirmed" code and a snapshot parsed for this account. Any state
        // other than "unknown" is dropped, and "unknown" must have null json and one of the five
        // listed codes.
        if (state == "confirmed")
        {
            if (completionCode != "confirmed" || !TryClientMembershipSnapshot(
                json, account, out candidate)) return;
        }
        else if (state != "unknown" || json != null || (completionCode != "read_pending"
            && completionCode != "read_failed" && completionCode != "malformed_reply"
            && completionCode != "transport_unknown"
            && completionCode != "membership_unconfirmed")) return;
        // Correlation is committed only after validation, so a rejected payload never advances the
        // stored generations or sequences.
        CommitMembershipCorrelation(account, sessionGeneration, mutationGeneration,
            membershipGeneration, readSequence, deliverySequence);
        // Ids of zero or below are not tracked. A "read_pending" reply keeps its request entry
        // because a later reply for the same id is expected.
        if (requestId > 0 && completionCode != "read_pending") _clientMembershipRequests.Remove(requestId);
        GuildMembershipState = state;
        // For "unknown" the candidate stays null, which clears any previous snapshot.
        CurrentGuildMembershipSnapshot = candidate;
        GuildMembershipStateChanged?.Invoke();
    }

    [TargetRpc]
    private void TargetGuildMembershipMutation(
        NetworkConnection target, string account, long sessionGeneration,
        long mutationGeneration, long membershipGeneration, long readSequence,
        long deliverySequence, long mutationSequence, string action, string state,
        string completionCode, string legacyReply)
    {
        // Mutations carry no request id, so 0 is passed. When correlation fails, only the unbound
        // create flow is given the chance to finish.
        if (!AcceptMembershipCorrelation(0, account, sessionGeneration,
            mutationGeneration, membershipGeneration, readSequence, deliverySequence))
        {
            FinishUnboundCreateMutation(action, state, completionCode);
            return;
        }
        // Because && binds tighter than ||, the reply is dropped when the sequence is zero or
        // below, when the action is not one of the five, when the legacy reply does not fit, or
        // when the state and code pair is invalid.
        if (mutationSequence <= 0 || action != "leave" && action != "leader_leave"
            && action != "kick" && action != "join" && action != "create"
            || !ClientMembershipStringFits(legacyReply)
            || !ValidClientMembershipMutation(state, completionCode)) return;
        // Each sequence is deduplicated. Once it reaches "confirmed" or "refused", or repeats its
        // last recorded state, later replies for it are dropped. For example, pending then
        // confirmed is accepted, but confirmed then pending is not.
        if (_clientMembershipMutationStates.TryGetValue(mutationSequence,
            out var known) && (known == "confirmed" || known == "refused"
            || known == state)) return;
        var result = new GuildMembershipMutationResult(account, sessionGeneration,
            mutationGeneration, membershipGeneration, readSequence, deliverySequence,
            mutationSequence, action, state, completionCode, legacyReply);
        CommitMembershipCorrelation(account, sessionGeneration, mutationGeneration,
            membershipGeneration, readSequence, deliverySequence);
        _clientMembershipMutationStates[mutationSequence] = state;
        // A "busy" reply for a different sequence than the latest one does not replace
        // LastGuildMembershipMutation. It only ends a pending guild creation when it is a refused
        // create.
        if (completionCode == "busy" && LastGuildMembershipMutation != null
            && LastGuildMembershipMutation.mutationSequence != mutationSequence)
        {
            if (action == "create" && state == "refused" && NewGuildCreatePending)
                FinishNewGuildCreateRequest(StillProcessingGuildCreateReply(), true);
        }
        else if (LastGuildMembershipMutation == null || LastGuildMembershipMutation.mutationSequence
            == mutationSequence || state == "pending" && mutationSequence
            > LastGuildMembershipMutation.mutationSequence)
        {
            LastGuildMembershipMutation = result;
            ApplyMembershipMutationToCreation(result);
        }
        // Refusal notification and the change event fire for every accepted reply, even when
        // LastGuildMembershipMutation was left unchanged.
        NotifyMembershipMutationRefusal(result);
        GuildMembershipMutationChanged?.Invoke(result);
    }

    // --- Guild Relations (foes / allies) RPCs ---

    [TargetRpc]
    private void TargetGuildRelationsResult(NetworkConnection target, int requestId,
        string action, string operationId, string completionCode, string json)
    {
        // The relation session is synchronized before comparing, so actor and generation checks
        // use current values.
        SynchronizeClientRelationSession();
        // The reply must match a stored request on id, actor, current guild, generation and
        // operation token.
        if (!_clientRelationRequests.TryGetValue(requestId, out var request)
            || request.Actor != _clientRelationAccount || request.Guild != PlayerGuildID
            || request.Generation != _clientRelationGeneration || request.Token != operationId)
            return;
        // A "foes.read" request is answered by two replies, "foes.read" and "allies.read", while
        // every other request needs an exact action match.
        bool pair = request.Action == "foes.read";
        if (pair ? action != "foes.read" && action != "allies.read" : action != request.Action)
            return;
        bool valid = completionCode == "backend" ? json != null : json == null
            && (completionCode == "invalid_request" || completionCode == "not_member"
                || completionCode == "busy" || completionCode == "rate_limited"
                || completionCode == "unknown" || completionCode == "stale" || completionCode == "response_too_large");
        if (!valid) return;
        if (pair)
        {
            // Each half of a paired read is accepted once, and a duplicate half is dropped.
            if (action == "foes.read") { if (request.FoesDone) return; request.FoesDone = true; }
            else { if (request.AlliesDone) return; request.AlliesDone = true; }
        }
        // A paired request is removed only after both halves have arrived, and any other request
        // is removed on its first valid reply.
        if (!pair || request.FoesDone && request.AlliesDone) _clientRelationRequests.Remove(requestId);
        var paid = ClientPaidRelationForAccount();
        // The paid relation for the actor is cleared only by a successful "foes.declare" whose
        // token and guild match it.
        if (action == "foes.declare" && completionCode == "backend" && paid != null
            && paid.Token == operationId && paid.Guild == request.Guild)
            _relationPaidByAccount.Remove(request.Actor);
        // Successful json for any "allies." action is cached, including the allies half of a
        // paired read.
        if (completionCode == "backend" && action.StartsWith("allies.", StringComparison.Ordinal))
            CacheAllyGuild(json);
        GuildRelationsResult?.Invoke(requestId, action, operationId, completionCode, json);
    }
}
