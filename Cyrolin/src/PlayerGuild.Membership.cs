/*
 * Tracks, on the owning client, the guild membership and guild relation requests this player
 * sends, and decides which server replies may be taken in. Each frame, from LateUpdate or the
 * lifecycle coroutine, the client session is resynchronized: a new network connection wipes the
 * membership counters and flags a recovery read, and a changed account or guild wipes relation
 * state and the cached ally. Membership replies pass AcceptMembershipCorrelation's account,
 * session, mutation, membership, read and delivery checks before CommitMembershipCorrelation
 * records them as the new floor. Relation requests get increasing ids stamped with the relation
 * generation, and a foe declaration keeps one token per account so a retry sends the same token.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Collections;
using System.Globalization;

/// <summary>
/// Client half of the server-owned guild membership authority. The listener
/// retains the last server-derived snapshot, rejects stale deliveries by
/// generation and sequence, and exposes no account or membership update API.
/// </summary>
public partial class PlayerGuild : NetworkBehaviour
{
    /// <summary>
    /// Loops once per frame while this is the active local player's object and ends on its own when
    /// the client goes inactive or the identity is lost; ClearClientMembership(true) can also stop
    /// it early.
    /// </summary>
    private IEnumerator ClientMembershipLifecycleRoutine()
    {
        while (netIdentity != null && NetworkClient.active && isClient && isLocalPlayer)
        {
            TickClientMembershipSession();
            yield return null;
        }
    }

    private void TickClientMembershipSession()
    {
        if (!isLocalPlayer && !isOwned) return;
        SynchronizeClientMembershipSession();
        // A recovery read is sent only when flagged and no membership request is outstanding, so
        // ticks don't pile up requests; if the send returns 0 the flag stays set and the next tick
        // tries again.
        if (_clientMembershipRecover && _clientMembershipRequests.Count == 0 && NetworkClient.active && NetworkClient.ready)
            RequestGuildMembershipClient();
    }

    /// <summary>
    /// The reset fires only when NetworkClient.connection is a different object by reference, as
    /// after a reconnect. The recovery flag is set after ClearClientMembership, which clears it, so
    /// the order matters. The current sync vars are recorded so that
    /// ObserveClientMembershipSyncVars doesn't reset a second time for values already present.
    /// </summary>
    private void SynchronizeClientMembershipSession()
    {
        var connection = NetworkClient.connection;
        if (ReferenceEquals(_clientMembershipConnection, connection)) return;
        ClearClientMembership(false);
        // ClearClientMembership(false) keeps the bound account, so it is dropped here; with it
        // null, the first accepted reply may bind any well-formed account.
        _clientMembershipAccount = null;
        _clientMembershipConnection = connection;
        _clientMembershipObservedGuild = PlayerGuildID;
        _clientMembershipObservedRole = PlayerGuildRole;
        _clientMembershipRecover = true;
    }

    /// <summary>
    /// With stop false, counters, snapshot and recovery flag are reset and listeners are told. With
    /// stop true, the coroutine, connection, account and every subscriber are also dropped.
    /// Listeners are invoked before they are removed, so they still see the reset state.
    /// </summary>
    private void ClearClientMembership(bool stop)
    {
        _clientMembershipRequests.Clear();
        _clientMembershipMutationStates.Clear();
        GuildMembershipSessionGeneration = 0;
        GuildMembershipMutationGeneration = 0;
        GuildMembershipGeneration = 0;
        GuildMembershipReadSequence = 0;
        _clientMembershipDelivery = 0;
        GuildMembershipState = "unknown";
        CurrentGuildMembershipSnapshot = null;
        LastGuildMembershipMutation = null;
        _clientMembershipRecover = false;
        FinishNewGuildCreateRequest(string.Empty, true);
        GuildMembershipStateChanged?.Invoke();
        if (!stop) return;
        if (_clientMembershipLifecycle != null)
            StopCoroutine(_clientMembershipLifecycle);
        _clientMembershipLifecycle = null;
        _clientMembershipAccount = null;
        _clientMembershipConnection = null;
        GuildMembershipStateChanged = null;
        GuildMembershipMutationChanged = null;
    }

    /// <summary>
    /// Runs after deserialization changes the guild or role. It discards the snapshot and schedules
    /// a recovery read, but keeps the generation counters, so an older delivery still cannot be
    /// accepted over newer data.
    /// </summary>
    private void ObserveClientMembershipSyncVars()
    {
        if (_clientMembershipObservedGuild == PlayerGuildID &&
            _clientMembershipObservedRole == PlayerGuildRole) return;
        _clientMembershipObservedGuild = PlayerGuildID;
        _clientMembershipObservedRole = PlayerGuildRole;
        GuildMembershipState = "unknown";
        CurrentGuildMembershipSnapshot = null;
        _clientMembershipRecover = true;
        GuildMembershipStateChanged?.Invoke();
    }

    /// <summary>
    /// Returns the new request id, or 0 when nothing was sent. The session is synced first, so a
    /// reset for a new connection cannot wipe the id right after it is added. The counter stops at
    /// int.MaxValue instead of wrapping, so the id is never 0 or negative.
    /// </summary>
    public int RequestGuildMembershipClient()
    {
        SynchronizeClientMembershipSession();
        if (!NetworkClient.active || !NetworkClient.ready ||
            NetworkClient.connection == null || (!isOwned && !isLocalPlayer) ||
            _clientMembershipNextId == int.MaxValue) return 0;
        var requestId = ++_clientMembershipNextId;
        _clientMembershipRequests.Add(requestId);
        // The outstanding id and the cleared flag both keep TickClientMembershipSession from
        // sending a duplicate read.
        _clientMembershipRecover = false;
        CmdRequestGuildMembership(requestId);
        return requestId;
    }

    [Command]
    public void CmdRequestGuildMembership(int requestId) { }

    /// <summary>
    /// Account must be a plain positive decimal under NumberStyles.None, so "+42" and " 42" fail.
    /// Once an account is bound it must match as a string, so "042" fails where "42" is bound. Id 0
    /// marks an unsolicited push and needs an already bound account and session. A positive id must
    /// be outstanding, and a negative id always fails. A different session is taken only from a
    /// reply to our own request and only moving forward. Within the same session no counter may
    /// fall, and delivery must strictly rise. Example: at session 3, delivery 10, a push with
    /// delivery 10 is refused and one with 11 passes.
    /// </summary>
    private bool AcceptMembershipCorrelation(
        int id, string account, long session, long mutation, long membership,
        long read, long delivery)
    {
        SynchronizeClientMembershipSession();
        if ((!isOwned && !isLocalPlayer) ||
            !long.TryParse(account, NumberStyles.None,
                CultureInfo.InvariantCulture, out var accountId) || accountId <= 0 ||
            (_clientMembershipAccount != null && account != _clientMembershipAccount) ||
            session <= 0 || mutation < 0 || membership < 0 ||
            read < 0 || delivery <= 0) return false;
        var requested = id > 0 && _clientMembershipRequests.Contains(id);
        if (id < 0 || (id > 0 && !requested) ||
            (!requested && (_clientMembershipAccount == null ||
                GuildMembershipSessionGeneration == 0))) return false;
        if (session != GuildMembershipSessionGeneration)
        {
            if (!requested || session < GuildMembershipSessionGeneration)
                return false;
        }
        else if (mutation < GuildMembershipMutationGeneration ||
            membership < GuildMembershipGeneration ||
            read < GuildMembershipReadSequence || delivery <= _clientMembershipDelivery)
            return false;
        return true;
    }

    /// <summary>
    /// Overwrites without checks; only AcceptMembershipCorrelation's comparisons keep these values
    /// from moving backward.
    /// </summary>
    private void CommitMembershipCorrelation(
        string account, long session, long mutation, long membership,
        long read, long delivery)
    {
        _clientMembershipAccount = account;
        GuildMembershipSessionGeneration = session;
        GuildMembershipMutationGeneration = mutation;
        GuildMembershipGeneration = membership;
        GuildMembershipReadSequence = read;
        _clientMembershipDelivery = delivery;
    }

    /// <summary>
    /// Maps a mutation result to a localization key and an English fallback for the player. Create
    /// results never map. An unknown state always maps to the timeout text. A refusal maps only for
    /// the listed codes, backend_refused and invite_expired stay silent, and a join refusal is
    /// shown only when busy. Example: a refused kick with not_authorized gives the rank message.
    /// </summary>
    public static bool TryGetMembershipMutationRefusal(
        GuildMembershipMutationResult result, out string key, out string fallback)
    {
        key = null; fallback = null;
        if (result == null || result.action == "create") return false;
        if (result.state == "unknown")
        {
            key = "ui.guild.error.timeout";
            fallback = "Guild request not confirmed. Try again.";
            return true;
        }
        if (result.state != "refused") return false;
        if (result.completionCode == "backend_refused" ||
            result.completionCode == "invite_expired") return false;
        if (result.action == "join" && result.completionCode != "busy") return false;
        switch (result.completionCode)
        {
        case "busy": key = "ui.guild.error.busy";
            fallback = "Another guild request is still running."; return true;
        case "not_member": key = "ui.guild.error.not_member";
            fallback = "You are not in a guild."; return true;
        case "not_leader": key = "server.guild.leaderonly";
            fallback = "Only the guild owner can change this."; return true;
        case "not_authorized": key = "ui.guild.error.kick.rank";
            fallback = "Your guild rank cannot kick members."; return true;
        case "membership_unconfirmed": key = "ui.guild.error.unconfirmed";
            fallback = "Guild membership not ready yet. Try again."; return true;
        case "invalid_request": key = "ui.guild.error.invalid";
            fallback = "Guild request could not be sent."; return true;
        default: return false;
        }
    }

    /// <summary>
    /// The refusal goes both to chat as a System line and to the warning handler. The handler gets
    /// a function rather than a string and obtains the text by calling it. Nothing is shown when no
    /// helper is reachable.
    /// </summary>
    private void NotifyMembershipMutationRefusal(GuildMembershipMutationResult result)
    {
        if (!TryGetMembershipMutationRefusal(result, out var key, out var fallback)) return;
        var helper = PlayerGeneral != null ? PlayerGeneral.ObjectHelper : null;
        if (helper == null) return;
        Func<string> localize = () => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
        if (helper.IRC_engine != null)
            helper.IRC_engine.injectChat_text(localize(), "System", "system");
        if (helper.NotificationHandler != null)
            helper.NotificationHandler.UpdateLocalizedWarnings(localize);
    }

    /// <summary>
    /// Lists the state and code pairs accepted from the server; any other pair is false. For
    /// example ("refused", "stale_session") fails because stale_session belongs only to unknown,
    /// while membership_unconfirmed is valid under both unknown and refused.
    /// </summary>
    private static bool ValidClientMembershipMutation(string state, string code)
    {
        if (state == "pending") return code == "pending";
        if (state == "confirmed") return code == "confirmed";
        if (state == "unknown") return code == "transport_unknown" ||
            code == "malformed_reply" || code == "stale_session" ||
            code == "membership_unconfirmed";
        return state == "refused" && (
            code == "busy" || code == "not_member" || code == "not_leader" ||
            code == "not_authorized" || code == "invite_expired" ||
            code == "invalid_request" || code == "backend_refused" ||
            code == "membership_unconfirmed");
    }

    /// <summary>
    /// Null counts as fitting. An encoder that throws on characters it cannot encode makes the
    /// string not fit.
    /// </summary>
    private static bool ClientMembershipStringFits(string value)
    {
        try { return value == null || ClientMembershipEncoding.GetByteCount(value) <= 65534; }
        catch (EncoderFallbackException) { return false; }
    }

    /// <summary>
    /// Missing or non-integer tokens, such as the string "5" or the float 5.0, become -1 so that
    /// they fail the callers' zero and positive checks.
    /// </summary>
    private static long ClientMembershipNumber(JToken token)
    {
        return token == null || token.Type != JTokenType.Integer ? -1 : (long)token;
    }

    /// <summary>
    /// Duplicate property names make parsing fail. Player_id must be positive and print invariantly
    /// as the account. Guild ids must lie in 0..int.MaxValue. Join_allowed_at is 0 exactly when
    /// former_guild_id is 0 and positive otherwise. Server_utc must be positive. In a guild, role
    /// is an integer 0..7; outside one, role must be present as JSON null, so omitting it fails.
    /// Parse and cast exceptions return false.
    /// </summary>
    private static bool TryClientMembershipSnapshot(
        string raw, string account, out GuildMembershipClientSnapshot result)
    {
        result = null;
        try
        {
            if (raw == null || !ClientMembershipStringFits(raw)) return false;
            var data = JObject.Parse(raw, new JsonLoadSettings {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            });
            var guild = ClientMembershipNumber(data["current_guild_id"]);
            var former = ClientMembershipNumber(data["former_guild_id"]);
            var allowed = ClientMembershipNumber(data["join_allowed_at"]);
            // The type test rejects a non-boolean success such as the string "true" before the
            // nullable cast; a missing success casts to null and fails the != true test.
            if (data["success"] != null && data["success"].Type != JTokenType.Boolean ||
                (bool?)data["success"] != true ||
                ClientMembershipNumber(data["player_id"]) <= 0 ||
                ClientMembershipNumber(data["player_id"]).ToString(CultureInfo.InvariantCulture) != account ||
                guild < 0 || guild > int.MaxValue || former < 0 || former > int.MaxValue ||
                allowed < 0 || ClientMembershipNumber(data["server_utc"]) <= 0 ||
                (former == 0 ? allowed != 0 : allowed <= 0) ||
                (guild != 0 && (ClientMembershipNumber(data["role"]) < 0 ||
                    ClientMembershipNumber(data["role"]) > 7)) ||
                (guild == 0 && (data["role"] == null ||
                    data["role"].Type != JTokenType.Null))) return false;
            result = new GuildMembershipClientSnapshot(data);
            return true;
        }
        catch (JsonException) { return false; }
        catch (ArgumentException) { return false; }
        catch (OverflowException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    public event Action<int, string, string, string, string> GuildRelationsResult;
    /// <summary>
    /// Each of these is looked up on every read from the paid entry of the account currently on
    /// PlayerAccountInfo, so it reads null or 0 when no entry or account exists.
    /// </summary>
    public string PendingGuildFoeOperationId => ClientPaidRelationForAccount()?.Token;
    public int PendingGuildFoeTarget =>
        ClientPaidRelationForAccount()?.Target ?? 0;
    public int PendingGuildFoeGuild =>
        ClientPaidRelationForAccount()?.Guild ?? 0;
    public int PendingGuildRelationRequestCount => _clientRelationRequests.Count;
    /// <summary>Checked guild id of the accepted ally, or zero.</summary>
    public int AllyGuildID { get; private set; }
    /// <summary>False means current ally state is unavailable.</summary>
    public bool AllyKnown => _allyKnown || !(PlayerGuildID > 0);

    /// <summary>
    /// The relation session is synced before anything else so that account or guild changes reset
    /// state first. An unknown ally is re-requested: after ALLY_RETRY_SECONDS if the request went
    /// out, else after 1 second. For example, a failed send at t=10 retries at t=11.
    /// </summary>
    void LateUpdate()
    {
        if (netIdentity == null || !NetworkClient.active || !isClient) return;
        SynchronizeClientRelationSession();
        TickClientMembershipSession();
        if (!AllyKnown && isLocalPlayer && Time.unscaledTime >= _allyNextRequest)
            _allyNextRequest = Time.unscaledTime + (RequestGuildRelations() > 0 ? ALLY_RETRY_SECONDS : 1f);
    }

    /// <summary>
    /// Guild and role are captured before deserialization, and finally runs the reactions even if
    /// the base call throws, after which the exception still propagates. Membership is re-observed
    /// only when guild or role actually changed.
    /// </summary>
    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        var oldGuild = PlayerGuildID;
        var oldRole = PlayerGuildRole;
        try { base.OnDeserialize(reader, initialState); }
        finally {
            if (oldGuild != PlayerGuildID) CancelGuildRelationRequests();
            SynchronizeClientRelationSession();
            if (oldGuild != PlayerGuildID || oldRole != PlayerGuildRole)
                ObserveClientMembershipSyncVars();
        }
    }

    /// <summary>
    /// Stopping the client drops every stored foe token and fully clears membership, subscribers
    /// included.
    /// </summary>
    public override void OnStopClient()
    {
        CancelGuildRelationRequests();
        _relationPaidByAccount.Clear();
        ClearClientMembership(true);
        base.OnStopClient();
    }

    /// <summary>
    /// Same teardown as OnStopClient, plus removing GuildRelationsResult subscribers.
    /// </summary>
    void OnDestroy()
    {
        CancelGuildRelationRequests();
        _relationPaidByAccount.Clear();
        GuildRelationsResult = null;
        ClearClientMembership(true);
    }

    /// <summary>Creates a generation barrier for in-flight relation requests.</summary>
    public void CancelGuildRelationRequests()
    {
        // Requests recorded earlier keep the older Generation value, and emptying the table means
        // their ids are no longer found.
        _clientRelationGeneration++;
        _clientRelationRequests.Clear();
    }

    private string ClientRelationAccount()
    {
        // Unity's bool conversion treats a destroyed component as absent, so this falls back to
        // GetComponent and yields null when neither is present.
        return PlayerAccountInfo ? PlayerAccountInfo.PlayerAccount :
            GetComponent<PlayerAccountInfo>()?.PlayerAccount;
    }

    /// <summary>
    /// A change of account or guild drops in-flight relations, all paid tokens and the ally cache.
    /// Setting _allyNextRequest to 0 lets LateUpdate ask again at once while in a guild.
    /// </summary>
    private void SynchronizeClientRelationSession()
    {
        var account = ClientRelationAccount();
        if (_clientRelationAccount == account && _clientRelationGuild == PlayerGuildID)
            return;
        CancelGuildRelationRequests();
        _relationPaidByAccount.Clear();
        AllyGuildID = 0;
        _allyKnown = false;
        _allyNextRequest = 0;
        _clientRelationAccount = account;
        _clientRelationGuild = PlayerGuildID;
    }

    private ClientPaidRelation ClientPaidRelationForAccount()
    {
        var account = ClientRelationAccount();
        return account != null && _relationPaidByAccount.TryGetValue(account, out var paid) ? paid : null;
    }

    /// <summary>
    /// Returns 0 without tracking when there is no guild or account, the client isn't ready or
    /// owning, or ids are exhausted. Each entry records actor, guild and generation as they were at
    /// send time.
    /// </summary>
    private int TrackClientRelation(string action, string token)
    {
        SynchronizeClientRelationSession();
        if (PlayerGuildID <= 0 || string.IsNullOrEmpty(_clientRelationAccount) ||
            !NetworkClient.active || !NetworkClient.ready ||
            NetworkClient.connection == null || (!isOwned && !isLocalPlayer) ||
            _clientRelationNextId == int.MaxValue) return 0;
        var id = ++_clientRelationNextId;
        _clientRelationRequests.Add(id, new ClientRelationRequest {
            Actor = _clientRelationAccount, Guild = PlayerGuildID,
            Generation = _clientRelationGeneration, Action = action, Token = token
        });
        return id;
    }

    public int RequestGuildRelations()
    {
        var id = TrackClientRelation("foes.read", null);
        if (id > 0) CmdRequestGuildRelations(id);
        return id;
    }

    /// <summary>
    /// One paid declaration is kept per account. While it exists, only its own target from the same
    /// guild is allowed, so a stored target of 7 makes DeclareGuildFoe(9) return 0. The entry is
    /// stored only after tracking succeeds, so a refused send does not bind the account to a
    /// target.
    /// </summary>
    public int DeclareGuildFoe(int targetGuildId)
    {
        SynchronizeClientRelationSession();
        if (targetGuildId <= 0 || targetGuildId == PlayerGuildID ||
            string.IsNullOrEmpty(_clientRelationAccount)) return 0;
        var paid = ClientPaidRelationForAccount();
        if (paid != null &&
            (paid.Guild != PlayerGuildID || paid.Target != targetGuildId)) return 0;
        // A retry reuses the stored token; otherwise a new GUID is formatted as 32 hex digits
        // without hyphens.
        var token = paid?.Token ?? Guid.NewGuid().ToString("N");
        var id = TrackClientRelation("foes.declare", token);
        if (id == 0) return 0;
        if (paid == null)
            _relationPaidByAccount[_clientRelationAccount] = new ClientPaidRelation {
                Guild = PlayerGuildID, Target = targetGuildId, Token = token
            };
        CmdDeclareGuildFoe(targetGuildId, token, id);
        return id;
    }

    /// <summary>
    /// Re-sends the stored declaration only while the player is still in the guild that made it.
    /// </summary>
    public int RetryGuildFoe()
    {
        var paid = ClientPaidRelationForAccount();
        return paid != null && paid.Guild == PlayerGuildID ?
            DeclareGuildFoe(paid.Target) : 0;
    }

    /// <summary>
    /// Targeting one's own guild or a non-positive id returns 0 without sending.
    /// </summary>
    public int RequestGuildAlly(int targetGuildId)
    {
        if (targetGuildId <= 0 || targetGuildId == PlayerGuildID) return 0;
        var id = TrackClientRelation("allies.request", null);
        if (id > 0) CmdRequestGuildAlly(targetGuildId, id);
        return id;
    }

    /// <summary>
    /// Both ids must be positive and the inviter must be another guild, or nothing is sent.
    /// </summary>
    public int AcceptGuildAlly(int invitingGuildId, long invitationId)
    {
        if (invitingGuildId <= 0 || invitingGuildId == PlayerGuildID ||
            invitationId <= 0) return 0;
        var id = TrackClientRelation("allies.accept", null);
        if (id > 0) CmdAcceptGuildAlly(invitingGuildId, invitationId, id);
        return id;
    }

    /// <summary>
    /// Same checks as accepting: another guild and positive ids, otherwise 0.
    /// </summary>
    public int RemoveGuildAlly(int otherGuildId, long invitationId)
    {
        if (otherGuildId <= 0 || otherGuildId == PlayerGuildID ||
            invitationId <= 0) return 0;
        var id = TrackClientRelation("allies.remove", null);
        if (id > 0) CmdRemoveGuildAlly(otherGuildId, invitationId, id);
        return id;
    }

    /// <summary>
    /// Every relation command carries the tracked request id so replies can be matched to the entry
    /// made in TrackClientRelation.
    /// </summary>
    [Command] public void CmdRequestGuildRelations(int requestId) { }
    [Command] public void CmdDeclareGuildFoe(int targetGuildId, string operationId, int requestId) { }
    [Command] public void CmdRequestGuildAlly(int targetGuildId, int requestId) { }
    [Command] public void CmdAcceptGuildAlly(int invitingGuildId, long invitationId, int requestId) { }
    [Command] public void CmdRemoveGuildAlly(int otherGuildId, long invitationId, int requestId) { }

    /// <summary>Only the accepted ally's checked identity is cached here.</summary>
    private void CacheAllyGuild(string json)
    {
        try
        {
            var data = Newtonsoft.Json.Linq.JObject.Parse(json);
            // A reply is used only when ok is true and data.guild_id equals the current guild, so
            // one for a guild the player has left is ignored. A partner without guild_id caches 0.
            if ((bool?)data["ok"] != true ||
                (int?)(data["data"] as Newtonsoft.Json.Linq.JObject)?["guild_id"] != PlayerGuildID)
                return;
            // Absent/empty accepted_partner is a lawful no-ally result after
            // a successful read, not an unknown that may block a legal attack.
            AllyGuildID = (data["data"] as Newtonsoft.Json.Linq.JObject)?
                ["accepted_partner"] is Newtonsoft.Json.Linq.JObject partner ?
                (int?)partner["guild_id"] ?? 0 : 0;
            // Set only after a matching reply, which also ends LateUpdate's retries; JSON parse
            // errors leave the ally unknown.
            _allyKnown = true;
        }
        catch (Newtonsoft.Json.JsonException) { }
    }

    /// <summary>
    /// Statistics requests send timeframe and currency as integer codes.
    /// </summary>
    [Command]
    public void CmdRequestGuildStatsOverview(int timeframeCode, int currencyCode)
    {
    }

    [Command]
    public void CmdRequestGuildStatsMemberTable(int timeframeCode, bool hideZero)
    {
    }

    [Command]
    public void CmdRequestGuildStatsMemberDetail(string accountId, int timeframeCode)
    {
    }

    [Command]
    public void CmdRequestGuildGvGBreakdown()
    {
    }

    /// <summary>
    /// Searches the scene only while the cache is null under Unity's check, so a destroyed tab
    /// triggers a new search, and so does every call when no tab exists.
    /// </summary>
    private GuildStatisticsTab GetStatsTab()
    {
        if (_cachedStatsTab == null)
            _cachedStatsTab = FindObjectOfType<GuildStatisticsTab>();
        return _cachedStatsTab;
    }

    /// <summary>
    /// Cached the same way as the statistics tab.
    /// </summary>
    private GuildRecentDeathsTab GetRecentDeathsTab()
    {
        if (_cachedRecentDeathsTab == null)
            _cachedRecentDeathsTab = FindObjectOfType<GuildRecentDeathsTab>();
        return _cachedRecentDeathsTab;
    }

    /// <summary>
    /// A TargetRpc runs only on the client of the given connection.
    /// </summary>
    [TargetRpc]
    public void TargetReceiveGuildStatsOverview(NetworkConnection conn, string jsonBundle)
    {
    }

    [TargetRpc]
    public void TargetReceiveGuildStatsMemberTable(NetworkConnection conn, string json)
    {
    }

    [TargetRpc]
    public void TargetGuildStatsDirty(NetworkConnection conn)
    {
    }
}
