/*
 * Guild data is kept in sync from the server, and the client-side "create new guild" form and
 * guild identity lookups are driven from it. Every change to the form's reply text, pending flag
 * and submit flag goes through SetNewGuildCreateState, which then raises
 * NewGuildCreateStateChanged. Membership mutation results whose action is "create" are translated
 * into those form states. Identity lookups take a snapshot of the identity, connection, guild and
 * role, and check the command's packed size before sending. Update drops that snapshot once any of
 * those values change, and ValidIdentityEnvelope checks JSON replies against a strict shape.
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
      /// <summary>
      /// Resolver for localized reply text. Every SetNewGuildCreateState call clears it, so only
      /// SetNewGuildCreateLocalizedState leaves it set for RefreshNewGuildCreateText to re-run.
      /// </summary>
      private Func<string> _newGuildCreateText;

      /// <summary>
      /// The level and gold getters below return 0 while their component references are null, so a
      /// missing component reads as below these thresholds.
      /// </summary>
      public const int NewGuildRequiredLevel = 50;
      public const long NewGuildRequiredGold = 100000;

      private PlayerGeneral PlayerGeneral;
      private PlayerAccountInfo PlayerAccountInfo;
      private PlayerStats PlayerStats;
      private PlayerInventory PlayerInventory;
      public bool NewGuildCreatePending { get; private set; }
      /// <summary>
      /// Raised after every SetNewGuildCreateState call and after every successful
      /// RefreshNewGuildCreateText.
      /// </summary>
      public event Action NewGuildCreateStateChanged;
      public int NewGuildPlayerLevel => PlayerStats != null ? PlayerStats.PlayerLevel : 0;
      public long NewGuildPlayerGold => PlayerInventory != null ? PlayerInventory.Gold : 0;

      /// <summary>
      /// Mirror copies these server values to clients, and the named hook runs on each change.
      /// </summary>
      [SyncVar(hook = nameof(UpdateGuild))]     public int PlayerGuildID;
      [SyncVar(hook = nameof(UpdateGuildRole))] public int PlayerGuildRole;
      [SyncVar(hook = nameof(UpdateGuildName))] public string PlayerGuildName;
      [SyncVar(hook = nameof(UpdateGuildOcupation))] public int PlayerGuildMembers;
      [SyncVar(hook = nameof(UpdateGuilSize))] public int PlayerGuildSize_v2;
      [SyncVar] public string PlayerGuildOwnerID_v2;
      [SyncVar] public string PlayerGuildCreationDate_v2;
      [SyncVar(hook = nameof(UpdateGuildGold))] public long Guild_bank_gold;
      [SyncVar(hook = nameof(UpdateGuildIAP))] public int Guild_bank_IAP_gems;
      [SyncVar] public int Guild_bank_material_a;
      [SyncVar] public int Guild_bank_material_b;
      [SyncVar(hook = nameof(UpdateGuildMOTD))] public string Guild_motd;
      [SyncVar(hook = nameof(UpdateGuildLevel))] public float Guild_level;
      [SyncVar(hook = nameof(UpdateMembersOnServer))] public int Guild_members_onserver;
      [SyncVar(hook = nameof(UpdateDiscordInvite))] public string Guild_discord_invite_link;
      [SyncVar(hook = nameof(UpdatePlayerScene))] public string player_location_scene_name;

      // Personal Instance Server convenience
      // Used to do all kind of exceptions about Dungeon and Shop instances
      // IsCompetitive flag to determine if the current instance is under a competitive season
      [SyncVar] public bool is_map_instance;
      [SyncVar] public bool is_instance_competitive;

      /// <summary>
      /// Only "create" results matter here. "pending" keeps the current reply and blocks
      /// submitting, and "confirmed" ends the request without resubmission, then reconnects chat if
      /// ObjectHelper exists. "refused" allows a retry, and "unknown" shows the unconfirmed text
      /// and allows a retry only while PlayerGuildID is still 0. Any other state leaves the form
      /// untouched.
      /// </summary>
      private void ApplyMembershipMutationToCreation(GuildMembershipMutationResult result)
      {
        if (result.action != "create") return;
        if (result.state == "pending") { SetNewGuildCreateState(NewGuildCreateReply, true, false); return; }
        if (result.state == "confirmed")
        {
          FinishNewGuildCreateRequest(NewGuildCreateReply, false);
          if (PlayerGeneral != null && PlayerGeneral.ObjectHelper != null) PlayerGeneral.Connectchat();
          return;
        }
        if (result.state == "refused") { FinishNewGuildCreateRequest(NewGuildCreateReply, true); return; }
        if (result.state == "unknown") FinishNewGuildCreateRequest(UnconfirmedGuildCreateReply(), PlayerGuildID == 0);
      }

      /// <summary>
      /// Handles create results that arrive while GuildMembershipSessionGeneration is 0 and a
      /// create is pending. Only the terminal "unknown" and "refused" states are accepted, and only
      /// after ValidClientMembershipMutation passes; "pending" and "confirmed" are ignored here.
      /// </summary>
      private void FinishUnboundCreateMutation(string action, string state, string completionCode)
      {
        if (GuildMembershipSessionGeneration != 0 || !NewGuildCreatePending || action != "create") return;
        if (state != "unknown" && state != "refused") return;
        if (!ValidClientMembershipMutation(state, completionCode)) return;
        if (state == "unknown") FinishNewGuildCreateRequest(UnconfirmedGuildCreateReply(), PlayerGuildID == 0);
        else FinishNewGuildCreateRequest(NewGuildCreateReply, true);
      }

      /// <summary>
      /// A null reply becomes empty, so later Length checks on NewGuildCreateReply do not meet
      /// null. The pending flag is always cleared.
      /// </summary>
      private void FinishNewGuildCreateRequest(string reply, bool canSubmit) =>
        SetNewGuildCreateState(reply ?? string.Empty, false, canSubmit);

      /// <summary>
      /// Maps a server refusal wrapped in red color tags to a localization key and fallback text.
      /// Example: "&lt;color=red&gt;TAG already in use\n&lt;/color&gt;" loses its 11-char prefix
      /// and 8-char suffix, then TrimEnd leaves "TAG already in use", giving the tag.taken key. An
      /// unwrapped or unmatched reply returns default, with both parts null.
      /// </summary>
      private static (string key, string fallback) GetNewGuildCreateRefusal(string reply)
      {
        const string red = "<color=red>";
        const string close = "</color>";
        if (!reply.StartsWith(red, StringComparison.Ordinal) ||
            !reply.EndsWith(close, StringComparison.Ordinal)) return default;
        var raw = reply.Substring(red.Length, reply.Length - red.Length - close.Length)
          .TrimEnd('\n');
        switch (raw)
        {
          case "Save your account with Google to use this.": return ("server.guest.locked", raw);
          case "Name already in use":
            return ("ui.guild.new.error.name.taken", raw);
          case "TAG already in use":
            return ("ui.guild.new.error.tag.taken", raw);
          // TrimEnd strips only trailing newlines, so the inner newline between the two server
          // lines stays and must match exactly.
          case "Name already in use\nTAG already in use":
            return ("ui.guild.new.error.name_tag.taken",
              "Name and tag already in use.");
        }
        return default;
      }

      /// <summary>
      /// Uses the same red-tag wrapping as server refusals, so it displays like one; its fallback
      /// text matches none of the refusal cases.
      /// </summary>
      private static string UnconfirmedGuildCreateReply()
      {
        return "<color=red>" + ArmoryLocalizationHelper.LocalizeWithFallback(
          "ui.guild.new.error.unconfirmed",
          "Guild creation was not confirmed. Your name and tag are unchanged.") + "</color>";
      }

      private static string StillProcessingGuildCreateReply()
      {
        return "<color=red>" + ArmoryLocalizationHelper.LocalizeWithFallback(
          "ui.guild.new.error.busy", "Still processing, try again.") + "</color>";
      }

      /// <summary>
      /// The resolver must be stored after SetNewGuildCreateState, because that call nulls
      /// _newGuildCreateText and would otherwise discard it.
      /// </summary>
      private void SetNewGuildCreateLocalizedState(Func<string> resolve, bool pending, bool canSubmit)
      {
        SetNewGuildCreateState(resolve(), pending, canSubmit);
        _newGuildCreateText = resolve;
      }

      /// <summary>
      /// Re-runs the stored resolver without touching the pending or submit flags or clearing the
      /// resolver, so repeated calls keep working. If the last state was set with fixed text, this
      /// does nothing.
      /// </summary>
      public void RefreshNewGuildCreateText()
      {
        if (_newGuildCreateText == null) return;
        NewGuildCreateReply = _newGuildCreateText();
        NewGuildCreateStateChanged?.Invoke();
      }

      /// <summary>
      /// Returns the form to an empty, submittable state only when the guild ID has become 0 and
      /// the form is neither pending nor already submittable.
      /// </summary>
      private void ResetNewGuildCreateAfterMembershipEnds(int newID)
      {
        if (newID == 0 && !NewGuildCreatePending && !NewGuildCreateCanSubmit)
          SetNewGuildCreateState(string.Empty, false, true);
      }

      /// <summary>
      /// Does nothing while a request is pending or when there is no text, and keeps the current
      /// submit flag.
      /// </summary>
      public void ClearNewGuildCreateReply()
      {
        if (NewGuildCreatePending || NewGuildCreateReply.Length == 0) return;
        SetNewGuildCreateState(string.Empty, false, NewGuildCreateCanSubmit);
      }

      /// <summary>
      /// Clearing the resolver first ensures a later refresh cannot overwrite this fixed text with
      /// an older localized message.
      /// </summary>
      private void SetNewGuildCreateState(string reply, bool pending, bool canSubmit)
      {
        _newGuildCreateText = null;
        NewGuildCreateReply = reply;
        NewGuildCreatePending = pending;
        NewGuildCreateCanSubmit = canSubmit;
        NewGuildCreateStateChanged?.Invoke();
      }

      // =========================
      //  Guild Achievements: CMD
      // =========================
      [Command] public void CmdRequestGuildAchievementsOverview() { }

      // ---------------------------
      //  Guild Achievements RPCs
      // ---------------------------

      GuildAchievementsTab _cachedAchTab;
      private GuildHonorTab _cachedHonorTab;
      private GuildPanelController _cachedHonorController;

      /// <summary>
      /// The scene search runs only while the cache is null; Unity's null check also treats a
      /// destroyed tab as null, so it is found again.
      /// </summary>
      GuildAchievementsTab GetAchievementsTab()
      {
        if (_cachedAchTab == null)
          _cachedAchTab = FindFirstObjectByType<GuildAchievementsTab>();
        return _cachedAchTab;
      }

      public void ReportHonorNudgeMuteAfterLoad()
      {
        // Only the local player's component reports its own mute setting to the server.
        if (!this.isLocalPlayer) return;
        CmdReportHonorNudgeMute(UserConfigs.HonorNudgeMuted);
      }

      private GuildHonorTab GetHonorTab()
      {
        if (_cachedHonorTab == null)
          _cachedHonorTab = FindObjectOfType<GuildHonorTab>();
        return _cachedHonorTab;
      }

      private GuildPanelController GetPanelController()
      {
        if (_cachedHonorController == null)
          _cachedHonorController = FindObjectOfType<GuildPanelController>();
        return _cachedHonorController;
      }

      /// <summary>
      /// _clientIdentityRead is the one in-flight lookup, and _clientIdentityResultContext is the
      /// lookup that produced _clientIdentityResult; both are cleared together.
      /// </summary>
      private ClientIdentityRead _clientIdentityRead;
      private ClientIdentityRead _clientIdentityResultContext;
      private GuildIdentityClientResult _clientIdentityResult;
      /// <summary>
      /// Request ids count up from 1, and no new lookup starts once this reaches int.MaxValue.
      /// </summary>
      private int _clientIdentityNextId;
      private long _clientIdentityLastSequence;
      public const int MaxGuildNameMatches = 8;
      /// <summary>
      /// throwOnInvalidBytes is true, so text with unpaired surrogates throws in GetByteCount, and
      /// IdentityStringFits treats that as not fitting.
      /// </summary>
      private static readonly UTF8Encoding IdentityEncoding = new UTF8Encoding(false, true);
      public event Action<GuildIdentityClientResult> GuildIdentityResult;
      /// <summary>
      /// Refreshing first means a result captured under an earlier guild, role or connection is
      /// never returned.
      /// </summary>
      public GuildIdentityClientResult LastGuildIdentityResult
      {
        get
        {
          RefreshClientIdentityContext();
          return _clientIdentityResult;
        }
      }
      void Update()
      {
        RefreshClientIdentityContext();
      }
      void OnDisable()
      {
        ClearClientIdentitySelection();
      }
      void ClearClientIdentitySelection()
      {
        _clientIdentityRead = null; _clientIdentityResult = null;
        _clientIdentityResultContext = null;
      }
      /// <summary>
      /// If either the in-flight read or the stored result was captured under a context that no
      /// longer holds, both are dropped.
      /// </summary>
      void RefreshClientIdentityContext()
      {
        if ((_clientIdentityRead != null &&
             !ClientIdentityContextCurrent(_clientIdentityRead)) ||
            (_clientIdentityResultContext != null &&
             !ClientIdentityContextCurrent(_clientIdentityResultContext)))
        {
          ClearClientIdentitySelection();
        }
      }
      /// <summary>
      /// Current only while the component still exists, is owned or local, the client is active and
      /// ready, and the identity and connection are unchanged. The guild must be positive, and the
      /// guild and role must match the snapshot.
      /// </summary>
      bool ClientIdentityContextCurrent(ClientIdentityRead work)
      {
        return this != null && (isOwned || isLocalPlayer) && NetworkClient.active &&
          NetworkClient.ready && netIdentity == work.Identity &&
          NetworkClient.connection == work.Connection && work.Guild > 0 &&
          PlayerGuildID == work.Guild && PlayerGuildRole == work.Role;
      }
      /// <summary>
      /// Returns the request id, or 0 when no command was sent.
      /// </summary>
      public int LookupGuildIdentity(string exactName)
      {
        var work = TrackClientIdentity(exactName, null, "identity.name");
        if (work == null) return 0;
        CmdLookupGuildIdentity(work.Name, work.Id); return work.Id;
      }
      public int ResolveGuildIdentities(int[] guildIds)
      {
        var work = TrackClientIdentity(null, guildIds, "identity.ids");
        if (work == null) return 0;
        CmdResolveGuildIdentities(work.Ids, work.Id); return work.Id;
      }
      /// <summary>
      /// Refuses while a read is in flight, then drops any previous result. Ids are cloned, so
      /// later changes to the caller's array do not alter the request. The next id and the
      /// in-flight slot are committed only after the context and size checks pass, so a rejected
      /// attempt uses up no id.
      /// </summary>
      ClientIdentityRead TrackClientIdentity(string name, int[] ids, string action)
      {
        RefreshClientIdentityContext();
        if (_clientIdentityRead != null) return null;
        ClearClientIdentitySelection();
        if (!ValidIdentityIntent(name, ids, action) || _clientIdentityNextId == int.MaxValue)
          return null;
        var work = new ClientIdentityRead
        {
          Id = _clientIdentityNextId + 1, Name = name,
          Ids = ids == null ? null : (int[])ids.Clone(), Action = action,
          Identity = netIdentity, Connection = NetworkClient.connection, Guild = PlayerGuildID,
          Role = PlayerGuildRole
        };
        if (!ClientIdentityContextCurrent(work) || !IdentityCommandFits(work)) return null;
        _clientIdentityNextId = work.Id; _clientIdentityRead = work;
        return work;
      }
      /// <summary>
      /// Serializes the same arguments the command will carry into a CommandMessage and compares
      /// the packed length with the channel 0 message size limit.
      /// </summary>
      bool IdentityCommandFits(ClientIdentityRead work)
      {
        if (Transport.active == null) return false;
        using (var payload = NetworkWriterPool.Get())
        using (var packet = NetworkWriterPool.Get())
        {
          if (work.Action == "identity.name") payload.WriteString(work.Name);
          else payload.WriteArray(work.Ids);
          payload.WriteInt(work.Id);
          NetworkMessages.Pack(new CommandMessage
          {
            netId = netId, componentIndex = ComponentIndex,
            functionHash = 0, payload = payload.ToArraySegment()
          }, packet);
          return packet.Position <= NetworkMessages.MaxMessageSize(0);
        }
      }
      static bool IdentityStringFits(string value, int limit)
      {
        try { return value == null || IdentityEncoding.GetByteCount(value) <= limit; }
        catch (EncoderFallbackException) { return false; }
      }
      /// <summary>
      /// Name lookups need a non-empty name of at most 256 UTF-8 bytes and no ids. Id lookups need
      /// 1 to 32 distinct positive ids and no name; for example [5,5] fails because the set holds 1
      /// id, not 2. Any other action is invalid.
      /// </summary>
      static bool ValidIdentityIntent(string name, int[] ids, string action)
      {
        if (action == "identity.name")
          return ids == null && !string.IsNullOrEmpty(name) && IdentityStringFits(name, 256);
        return action == "identity.ids" && name == null && ids != null && ids.Length >= 1 &&
          ids.Length <= 32 && ids.All(id => id > 0) &&
          new HashSet<int>(ids).Count == ids.Length;
      }
      /// <summary>
      /// Matches the exact key set: the counts must be equal and every key present, so any extra or
      /// missing key rejects.
      /// </summary>
      static bool IdentityKeys(JObject value, params string[] keys) =>
        value != null && value.Count == keys.Length &&
        keys.All(key => value.Property(key, StringComparison.Ordinal) != null);
      /// <summary>
      /// NumberStyles.None rejects signs, TryParse fails for values beyond the int range, and 0 is
      /// rejected as well.
      /// </summary>
      static bool IdentityId(JToken token, out int id)
      {
        id = 0;
        return token != null && token.Type == JTokenType.Integer &&
          int.TryParse(token.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out id) &&
          id > 0;
      }
      /// <summary>
      /// Input must be at most 16384 bytes. The reader limits depth to 8, keeps dates as plain
      /// strings, and errors on duplicate keys. Any content after the root object rejects.
      /// </summary>
      static bool ValidIdentityEnvelope(string raw, string name, int[] ids, string action,
        out string code)
      {
        code = null;
        if (raw == null || !IdentityStringFits(raw, 16384)) return false;
        try
        {
          JObject root;
          using (var text = new StringReader(raw))
          using (var reader = new JsonTextReader(text))
          {
            reader.DateParseHandling = DateParseHandling.None; reader.MaxDepth = 8;
            root = JObject.Load(reader, new JsonLoadSettings
            {
              DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            });
            if (reader.Read()) return false;
          }
          if (!IdentityKeys(root, "ok", "code", "data") ||
              root["ok"].Type != JTokenType.Boolean || root["code"].Type != JTokenType.String)
            return false;
          code = (string)root["code"];
          // A failure reply must carry null data and a known code; "ambiguous_name" is accepted
          // only for name lookups.
          if (!(bool)root["ok"])
            return root["data"].Type == JTokenType.Null && (code == "invalid_request" ||
              code == "forbidden" || code == "not_member" || code == "actor_not_found" ||
              code == "method_not_allowed" || code == "unavailable" ||
              code == "response_too_large" ||
              code == "ambiguous_name" && action == "identity.name");
          if (!IdentityKeys(root["data"] as JObject, "identities", "unavailable_ids"))
            return false;
          var identities = root["data"]["identities"] as JArray;
          var unavailable = root["data"]["unavailable_ids"] as JArray;
          if (identities == null || unavailable == null) return false;
          bool byName = action == "identity.name";
          // Name lookups allow no unavailable ids and at most 8 matches, with code "not_found"
          // exactly when there are none and "ok" otherwise. Id lookups need code "ok" and one
          // entry per requested id across both arrays.
          if (byName
              ? unavailable.Count != 0 || identities.Count > 8 ||
                code != (identities.Count == 0 ? "not_found" : "ok")
              : action != "identity.ids" || code != "ok" || ids == null ||
                identities.Count + unavailable.Count != ids.Length) return false;
          // seen is shared by both arrays, so no id may appear twice in the reply, whether in one
          // array or across both.
          var seen = new HashSet<int>(); int lastIndex = -1;
          foreach (var token in identities)
          {
            if (!IdentityKeys(token as JObject, "guild_id", "name", "acronym") ||
                !IdentityId(token["guild_id"], out var id) || !seen.Add(id) ||
                token["name"].Type != JTokenType.String || token["acronym"].Type != JTokenType.String ||
                !IdentityStringFits((string)token["name"], 16384) ||
                !IdentityStringFits((string)token["acronym"], 16384)) return false;
            if (byName)
            {
              // Each name match must contain the query in its name or acronym, ignoring case;
              // "wolf" accepts "Night Wolves".
              if (((string)token["name"]).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 ||
                  ((string)token["acronym"]).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                continue;
              return false;
            }
            // Entries must follow request order. With ids [4,9,2], identities 4 then 2 pass
            // (indices 0 and 2), while 2 then 4 fail. An id that was not requested has index -1,
            // which is never greater than lastIndex, so it rejects.
            int index = Array.IndexOf(ids, id);
            if (index <= lastIndex) return false;
            lastIndex = index;
          }
          // The unavailable array gets its own ordering check against the request, starting again
          // from -1.
          lastIndex = -1;
          foreach (var token in unavailable)
          {
            if (!IdentityId(token, out var id) || !seen.Add(id)) return false;
            int index = Array.IndexOf(ids, id);
            if (index <= lastIndex) return false;
            lastIndex = index;
          }
          // For id lookups, every requested id must appear once; name lookups already passed their
          // checks above.
          return byName || seen.Count == ids.Length;
        }
        catch (Exception error) when (error is JsonException || error is ArgumentException ||
          error is OverflowException || error is InvalidOperationException) { return false; }
      }

      private long _clientMembershipDelivery;
      private int _clientMembershipNextId;
      private string _clientMembershipAccount;
      private NetworkConnection _clientMembershipConnection;
      private Coroutine _clientMembershipLifecycle;
      private int _clientMembershipObservedGuild;
      private int _clientMembershipObservedRole;
      private bool _clientMembershipRecover;
      private static readonly UTF8Encoding ClientMembershipEncoding = new UTF8Encoding(false, true);
      /// <summary>
      /// Static, so relation request ids keep counting across every PlayerGuild instance in the
      /// process.
      /// </summary>
      private static int _clientRelationNextId;
      private long _clientRelationGeneration;
      private string _clientRelationAccount;
      private int _clientRelationGuild;
      private bool _allyKnown;
      private float _allyNextRequest;
      private const float ALLY_RETRY_SECONDS = 60f;
      private GuildStatisticsTab _cachedStatsTab;
      private GuildRecentDeathsTab _cachedRecentDeathsTab;
      public GuildMembershipClientSnapshot CurrentGuildMembershipSnapshot { get; private set; }
      public event Action GuildMembershipStateChanged;
      public GuildMembershipMutationResult LastGuildMembershipMutation { get; private set; }
      public bool HasPendingGuildMembershipMutation =>
        LastGuildMembershipMutation != null && LastGuildMembershipMutation.state == "pending";
      public event Action<GuildMembershipMutationResult> GuildMembershipMutationChanged;
      public long GuildMembershipSessionGeneration { get; private set; }
      public long GuildMembershipMutationGeneration { get; private set; }
      public long GuildMembershipGeneration { get; private set; }
      public long GuildMembershipReadSequence { get; private set; }
      /// <summary>
      /// Stopping any running routine before starting a new one leaves at most one lifecycle
      /// coroutine per component.
      /// </summary>
      void StartClientMembershipLifecycle()
      {
        if (_clientMembershipLifecycle != null) StopCoroutine(_clientMembershipLifecycle);
        _clientMembershipLifecycle = StartCoroutine(ClientMembershipLifecycleRoutine());
      }
    }
