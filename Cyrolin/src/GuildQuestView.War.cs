/*
 * Drives the guild war panel: it loads the player guild's foe and ally relations, resolves a
 * target guild by name, and sends foe and ally commands. Each request returns an id that is stored
 * in _warRead, _warWrite or _warLookup, and result events are dropped unless they carry the stored
 * id. Results update status fields, and then Render rebuilds the view or UpdateWarView refreshes
 * texts and enabled states. TickWar ends any request still open after 15 seconds of unscaled time.
 * Declaring a foe takes two steps: ConfirmWarFoe records the target and the quoted fee, and
 * SendWar proceeds only while that fee is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assets.SimpleLocalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public partial class GuildQuestView {
  /// <summary>
  /// Detaches all three handlers from the current guild before dropping it, so its later events no
  /// longer reach this view, then resets every war field to its idle default.
  /// </summary>
  private void UnbindWarGuild() {
    if (_warGuild != null) {
      _warGuild.GuildRelationsResult -= ReceiveWarResult;
      _warGuild.GuildIdentityResult -= ReceiveWarIdentity;
      _warGuild.GuildMembershipStateChanged -= WarMembershipChanged;
    }
    ReleaseWarComingSoon();
    _warBody?.RemoveFromHierarchy(); _warBody = null; _warGuild = null; _warContext = null; _warFoes = null;
    _warAllies = null; _warRead = _warWrite = _warConfirmTarget = 0; _warConfirmFee = 0; _warPage = 0;
    _warStatus = "waiting"; _warChargedFee = null; ClearWarTarget();
  }

  private void WarMembershipChanged() {
    EnsureWarContext();
    signature = null;
    if (IsWar && controller.IsShown) Render();
  }

  /// <summary>
  /// Switches to the war view under the Actions tab and immediately asks for fresh relations;
  /// nothing happens when the war entry is unavailable.
  /// </summary>
  private void OpenWar() {
    EnsureWarContext();
    if (!WarEntryAvailable) return;
    Manage("war", GuildPanelController.GuildTab.Actions);
    RequestWarRelations();
  }

  private void RequestWarRelations() {
    EnsureWarContext();
    // WarBusy blocks a second request while a read or write id is still outstanding.
    if (!WarAvailable || _warGuild == null || WarBusy) return;
    // Both done flags are cleared because ReceiveWarResult waits for both foes.read and
    // allies.read before it ends the read.
    _warConfirmTarget = 0; _warFoes = null; _warAllies = null; _warPage = 0; _warFoesDone = _warAlliesDone = false;
    // A non-positive id means the request was not sent, so the status goes straight to "unknown"
    // instead of waiting.
    _warRead = _warGuild.RequestGuildRelations(); _warStatus = _warRead > 0 ? "waiting" : "unknown";
    // The deadline is enforced by TickWar, which gives up 15 seconds after sending.
    _warDeadline = Time.unscaledTime + 15f; _warNextCommand = Time.unscaledTime + 2f; Render();
  }

  private void ReceiveWarResult(int id, string action, string token, string completion, string json) {
    // The context is captured before EnsureWarContext so that a result arriving after the context
    // changed fails the comparison below and is dropped.
    var guild = _warContext; EnsureWarContext();
    // Reads are matched against _warRead and writes against _warWrite; both read results share the
    // single id returned by RequestGuildRelations.
    if (!WarAvailable || guild != _warContext || id != (action.EndsWith(".read", StringComparison.Ordinal) ? _warRead : _warWrite)) return;
    bool read = action.EndsWith(".read", StringComparison.Ordinal);
    try {
      JObject response = null;
      // Only a "backend" completion carries JSON; any other completion string is used directly as
      // the error code.
      if (completion == "backend") {
        // DateParseHandling.None keeps values such as expires_utc as raw strings, which WarRows
        // reads as plain strings.
        using var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None };
        response = JObject.Load(reader);
      }
      string code = response == null ? completion : (string)response["code"];
      JObject data = response?["data"] as JObject;
      bool ok = response != null && (bool?)response["ok"] == true;
      // Data is stored only when it names the player's own guild, so a reply for a guild the
      // player has since left is not shown.
      if (ok && data != null && (int?)data["guild_id"] == _warGuild.PlayerGuildID) {
        // Any action not starting with "foes." is stored as ally data.
        if (action.StartsWith("foes.", StringComparison.Ordinal)) _warFoes = data; else _warAllies = data;
      }
      if (read) {
        if (action == "foes.read") _warFoesDone = true; else _warAlliesDone = true;
        if (!ok) _warStatus = code ?? "unknown";
        // The read ends only after both halves arrive; status becomes "loaded" only if both were
        // stored, otherwise a failed half's code remains.
        if (_warFoesDone && _warAlliesDone) { _warRead = 0; if (_warFoes != null && _warAllies != null) _warStatus = "loaded"; }
      } else {
        _warWrite = 0;
        // Any write other than the three named actions maps to "request_ok".
        _warStatus = !ok ? code ?? "unknown" : action == "foes.declare" ? "foe_ok"
          : action == "allies.accept" ? "ally_ok" : action == "allies.remove" ? "remove_ok" : "request_ok";
        // The charged fee stays null when operation_result or charged_fee is absent.
        if (ok && action == "foes.declare") _warChargedFee = (long?)response["operation_result"]?["charged_fee"];
      }
    } catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is InvalidCastException || ex is OverflowException) {
      _warStatus = "unknown"; _warRead = _warWrite = 0;
    }
    if (IsWar && controller.IsShown) Render();
  }

  private void TickWar() {
    EnsureWarContext();
    if (!IsWar) return;
    // A timed-out request also cancels any name lookup still waiting.
    if (WarBusy && Time.unscaledTime >= _warDeadline) {
      _warRead = _warWrite = 0; _warStatus = "unknown";
      if (_warLookup > 0) { _warLookup = 0; _warLookupStatus = "lookup_failed"; }
    }
    if (controller.IsShown) UpdateWarView();
  }

  /// <summary>
  /// A target counts only if it was resolved, is not the player's own guild, and the text field
  /// still shows exactly the resolved name.
  /// </summary>
  private bool WarTarget(out int target) {
    target = _warTargetId;
    return target > 0 && target != _warGuild?.PlayerGuildID && !string.IsNullOrEmpty(_warTargetName) && _warInputName == _warTargetName;
  }

  /// <summary>
  /// A usable quote needs role 7 plus a positive fee and a positive duration in the foe data.
  /// </summary>
  private bool WarQuote => _warFoes?["role"]?.Value<int?>() == 7 && (long?)_warFoes?["fee"] > 0 &&
    (long?)_warFoes?["duration_seconds"] > 0;

  /// <summary>
  /// First step of a declaration; without a resolved target it still proceeds when a foe operation
  /// is pending, using that operation's target instead.
  /// </summary>
  private void ConfirmWarFoe() {
    EnsureWarContext();
    if (!WarOwner || WarBusy || !WarQuote) return;
    if (!WarTarget(out int target) && string.IsNullOrEmpty(_warGuild?.PendingGuildFoeOperationId)) return;
    if (!string.IsNullOrEmpty(_warGuild.PendingGuildFoeOperationId)) target = _warGuild.PendingGuildFoeTarget;
    // The fee shown at confirmation is kept so SendWar can reject a send if a refresh changes it.
    _warConfirmTarget = target; _warConfirmFee = (long)_warFoes["fee"]; Render();
  }

  private void SendWar(string action, int target, long invitation = 0) {
    EnsureWarContext();
    if (!WarOwner || WarBusy || WarPreview) return;
    bool declare = action == "foes.declare";
    // Example: confirming at fee 5000 and then refreshing to a quote of 6000 blocks the
    // declaration until the user confirms again.
    if (declare && (_warConfirmTarget != target || !WarQuote || _warConfirmFee != (long)_warFoes["fee"])) return;
    // A pending foe operation is retried instead of declaring anew; any action not named here
    // becomes an ally request.
    _warWrite = declare ? !string.IsNullOrEmpty(_warGuild.PendingGuildFoeOperationId) ? _warGuild.RetryGuildFoe()
      : _warGuild.DeclareGuildFoe(target) : action == "allies.accept" ? _warGuild.AcceptGuildAlly(target, invitation)
      : action == "allies.remove" ? _warGuild.RemoveGuildAlly(target, invitation) : _warGuild.RequestGuildAlly(target);
    // The confirmation is cleared even when the send returned no id, so a failed send needs a
    // fresh confirmation.
    _warConfirmTarget = 0; _warChargedFee = null;
    _warStatus = _warWrite > 0 ? "waiting" : "unknown"; _warDeadline = Time.unscaledTime + 15f; _warNextCommand = Time.unscaledTime + 2f; Render();
  }

  private void ClearWarTarget() { _warLookup = 0; _warTargetId = 0; _warTargetName = null; _warInputName = ""; _warLookupStatus = "choose_target"; _warMatches.Clear(); }
  private void SelectWarTarget(int id, string name) {
    // SetValueWithoutNotify avoids the field's change callback, which would otherwise clear the
    // selection just made.
    _warLookup = 0; _warConfirmTarget = 0; _warMatches.Clear(); _warTargetId = id; _warTargetName = name; _warInputName = name ?? "";
    _warTarget?.SetValueWithoutNotify(_warInputName);
  }

  internal bool CanSendGuildToWar { get { EnsureWarContext(); return WarOwner; } }

  /// <summary>
  /// Entry point for other tabs: validates the guild, selects it as target, closes the records
  /// fight view and opens the war view.
  /// </summary>
  internal void SendGuildToWar(int id, string name)
  {
    EnsureWarContext();
    if (!WarOwner || id <= 0 || id == _warGuild.PlayerGuildID || string.IsNullOrEmpty(name)) return;
    SelectWarTarget(id, name);
    controller.RecentDeathsTab?.CloseRecordsFight();
    OpenWar();
  }

  private void FindWarTarget() {
    EnsureWarContext();
    // Lookups are refused while a foe operation is pending, since that operation fixes the target.
    if (!WarOwner || WarBusy || string.IsNullOrEmpty(_warInputName) || !string.IsNullOrEmpty(_warGuild.PendingGuildFoeOperationId)) return;
    // The query text is kept separately so the "not found" message names what was searched even
    // after the field changes.
    _warTargetId = 0; _warTargetName = null; _warConfirmTarget = 0; _warMatches.Clear(); _warLookupText = _warInputName;
    _warLookup = _warGuild.LookupGuildIdentity(_warInputName);
    _warLookupStatus = _warLookup > 0 ? "lookup_waiting" : "lookup_failed";
    _warDeadline = Time.unscaledTime + 15f; _warNextCommand = Time.unscaledTime + 2f; UpdateWarView();
  }

  private void ReceiveWarIdentity(GuildIdentityClientResult result) {
    EnsureWarContext();
    // Only the latest name lookup is accepted; editing the field sets _warLookup to 0, which makes
    // late replies fail here.
    if (!WarAvailable || _warLookup <= 0 || result.requestId != _warLookup || result.action != "identity.name") return;
    // Starts from "lookup_failed", which remains for a non-backend completion or an unexpected
    // code.
    _warLookup = 0; _warMatches.Clear(); _warLookupStatus = "lookup_failed";
    if (result.completionCode == "backend") {
      var response = JObject.Parse(result.json);
      string code = (string)response["code"];
      if (code == "not_found") _warLookupStatus = "not_found";
      else if (code == "ok" && response["data"]?["identities"] is JArray rows) {
        // The player's own guild is filtered out of the matches.
        foreach (var item in rows) if ((int)item["guild_id"] != _warGuild.PlayerGuildID)
          _warMatches.Add(((int)item["guild_id"], (string)item["acronym"], (string)item["name"]));
        // A single match is selected at once; with no matches but a non-empty reply, only the own
        // guild matched, hence "self_target".
        if (_warMatches.Count == 1) SelectWarTarget(_warMatches[0].Guild, _warMatches[0].Name);
        else _warLookupStatus = _warMatches.Count > 1 ? "pick" : rows.Count > 0 ? "self_target" : "not_found";
      }
    }
    if (IsWar && controller.IsShown) Render();
  }

  /// <summary>
  /// Outgoing rows name the other guild in target_guild_id, incoming rows in guild_id.
  /// </summary>
  private bool WarListedFoe(int guild, string direction) => _warFoes?[direction] is JArray rows &&
    rows.Any(row => (int?)row[direction == "outgoing" ? "target_guild_id" : "guild_id"] == guild);

  private static string WarGuildLabel(string name, int guild) => string.IsNullOrEmpty(name) ? string.Format(W("guild_id"), guild) : name;

  private static string W(string key) => L("ui.guild.war." + key, key);

  /// <summary>
  /// Picks the number formatting culture from the localization language, defaulting to en-US.
  /// </summary>
  private static CultureInfo WarCulture => CultureInfo.GetCultureInfo(LocalizationManager.Language == "Spanish" ? "es-ES" : LocalizationManager.Language == "PortugueseBR" ? "pt-BR" : "en-US");

  private void ReleaseWarComingSoon() { _warComingSoon?.Dispose(); _warComingSoon?.RemoveFromHierarchy(); _warComingSoon = null; }

  private void RenderWar() {
    Visible(body, true); Visible(legacy, false);
    Heading(L("ui.guild.quest.management", "Management"), W("title"), string.Format(W("own_id"), _warGuild?.PlayerGuildID ?? 0));
    // When war is unavailable, a coming-soon view replaces the body; it is created once and
    // recreated only if it was detached.
    if (!WarAvailable) {
      _warConfirmTarget = 0; _warConfirmFee = 0; footer.Clear();
      if (_warComingSoon == null || _warComingSoon.parent != body) {
        ReleaseWarComingSoon(); body.Clear(); _warBody = null;
        _warComingSoon = new ComingSoonView("guild_war_v1",
          () => _warGuild?.GetComponent<PlayerGeneral>()?.enabledFeatures, null);
        body.Add(_warComingSoon);
      }
      _warComingSoon.Refresh();
      return;
    }
    ReleaseWarComingSoon();
    // The element tree is built only when missing or detached from body; later renders reuse it
    // and only refresh content.
    if (_warBody == null || _warBody.parent != body) {
      body.Clear(); _warBody = new VisualElement { name = "Guild/War" }; _warBody.AddToClassList("gq-war"); body.Add(_warBody);
      var targetRow = new VisualElement(); targetRow.AddToClassList("gq-war-target"); _warBody.Add(targetRow);
      var targetLabel = Text(W("target"), "gq-war-copy"); targetLabel.name = "Guild/WarTargetLabel"; targetRow.Add(targetLabel);
      _warTarget = new TextField { name = "Guild/WarTarget", maxLength = 256 }; _warTarget.AddToClassList("ll-v3-field"); _warTarget.AddToClassList("gq-war-field");
      _warTarget.SetValueWithoutNotify(_warInputName);
      _warTarget.RegisterValueChangedCallback(evt => {
        // Any edit invalidates the resolved target, the confirmation and a running lookup.
        _warInputName = evt.newValue; _warTargetId = 0; _warTargetName = null; _warConfirmTarget = 0;
        _warLookupStatus = "choose_target"; _warLookup = 0; _warMatches.Clear(); _warMatchList?.Clear(); UpdateWarView();
      });
      // Registered in the trickle-down phase so Enter is caught before the text field acts on it;
      // it only searches while the Find button is enabled.
      _warTarget.RegisterCallback<KeyDownEvent>(evt => {
        if (_warTarget == null || _warTarget.isReadOnly || _warFind == null || !_warFind.enabledInHierarchy ||
            !GuildEnterKey.Handle(evt, false)) return;
        evt.StopImmediatePropagation();
        FindWarTarget();
      }, TrickleDown.TrickleDown);
      targetRow.Add(_warTarget);
      _warFind = WarButton(targetRow, "WarFind", W("find"), FindWarTarget);
      _warResolved = Text("", "gq-war-copy"); _warResolved.name = "Guild/WarResolved"; _warBody.Add(_warResolved);
      _warMatchList = new VisualElement { name = "Guild/WarMatches" }; _warBody.Add(_warMatchList);
      _warMatchList.style.flexDirection = FlexDirection.Row; _warMatchList.style.flexWrap = Wrap.Wrap; _warMatchList.style.flexShrink = 0f;
      _warFee = Text("", "gq-war-copy"); _warFee.name = "Guild/WarFee"; _warBody.Add(_warFee);
      _warConfirmation = Text("", "gq-war-confirmation"); _warConfirmation.name = "Guild/WarConfirmation"; _warBody.Add(_warConfirmation);
      _warLists = new VisualElement(); _warLists.AddToClassList("gq-war-lists"); _warBody.Add(_warLists);
      _warNotice = Text("", "gq-war-notice"); _warNotice.name = "Guild/WarNotice"; _warBody.Add(_warNotice);
    }
    // Footer buttons are recreated on each render; nulling them lets UpdateWarView skip whichever
    // ones this render leaves out.
    _warFoeButton = _warAllyButton = _warConfirmButton = null;
    // While a confirmation is open, the footer offers confirm and cancel instead of the foe and
    // ally buttons.
    if (_warConfirmTarget > 0) {
      _warConfirmButton = WarButton(footer, "WarConfirm", W("confirm"), () => SendWar("foes.declare", _warConfirmTarget));
      _warConfirmButton.AddToClassList("gq-war-confirm");
      WarButton(footer, "WarCancel", W("cancel"), () => { _warConfirmTarget = 0; Render(); });
    } else {
      _warFoeButton = WarButton(footer, "DeclareFoe", W("foe"), ConfirmWarFoe);
      _warAllyButton = WarButton(footer, "DeclareAlly", W("ally"), () => { if (WarTarget(out int target)) SendWar("allies.request", target); });
    }
    _warRefreshButton = WarButton(footer, "WarRefresh", L("ui.guild.refresh", "Refresh"), RequestWarRelations);
    _warMatchList.Clear();
    foreach (var pick in _warMatches) {
      var chip = WarButton(_warMatchList, "WarMatch/" + pick.Guild, "[" + pick.Acr + "] " + pick.Name,
        () => { SelectWarTarget(pick.Guild, pick.Name); Render(); });
      chip.tooltip = string.Format(W("resolved"), pick.Name, pick.Guild);
      chip.style.marginRight = 8; chip.style.marginBottom = 4;
    }
    RenderWarRows();
    UpdateWarView();
  }

  private void UpdateWarView() {
    if (!WarAvailable || _warBody == null || _warBody.parent != body) return;
    _warBody.Q<Label>("Guild/WarTargetLabel").text = W("target"); _warTarget.tooltip = W("target_help"); _warFind.text = W("find");
    _warFind.SetEnabled(WarOwner && !WarBusy && !string.IsNullOrEmpty(_warInputName)
      && string.IsNullOrEmpty(_warGuild?.PendingGuildFoeOperationId));
    bool alreadyOutgoing = (_warFoes?["outgoing"] as JArray)?.Count > 0;
    // A target counts as already listed if it is an outgoing foe, or an incoming foe while the
    // single outgoing slot is used.
    bool listedAlready = _warTargetId > 0 && (WarListedFoe(_warTargetId, "outgoing") || alreadyOutgoing && WarListedFoe(_warTargetId, "incoming"));
    _warResolved.text = _warTargetId > 0 ? string.Format(W("resolved"), _warTargetName, _warTargetId)
      + (!listedAlready && alreadyOutgoing ? " " + W("result.outgoing_slot_used") : "") : _warLookupStatus == "not_found"
      ? string.Format(W("not_found"), _warLookupText) : W(_warLookupStatus);
    // Duration is shown in days: 259200 seconds gives "3", 129600 gives "1.5".
    _warFee.text = WarQuote ? string.Format(W("fee"), ((long)_warFoes["fee"]).ToString("N0", WarCulture),
      ((decimal)_warFoes["duration_seconds"] / 86400m).ToString("0.##", WarCulture)) : W("waiting");
    bool pending = !string.IsNullOrEmpty(_warGuild?.PendingGuildFoeOperationId);
    // A pending operation may be resumed only if it was started by the guild now active.
    bool sameResume = !pending || _warGuild.PendingGuildFoeGuild == _warGuild.PlayerGuildID;
    bool active = WarOwner && !WarPreview && !WarBusy;
    bool target = WarTarget(out int targetId);
    _warTarget.SetEnabled(!WarBusy && _warConfirmTarget == 0 && !pending);
    // Unlike the other actions, the foe button also accepts preview mode; it needs a pending
    // operation or a target while no outgoing foe exists.
    _warFoeButton?.SetEnabled(!WarBusy && sameResume && WarQuote && (WarOwner || WarPreview)
      && (pending || target && (_warFoes["outgoing"] as JArray)?.Count == 0));
    if (_warFoeButton != null) _warFoeButton.text = W(pending ? "retry" : listedAlready && target ? "already_foe" : "foe");
    _warAllyButton?.SetEnabled(active && target && _warAllies?["role"]?.Value<int?>() == 7
      && _warAllies?["accepted_partner"] is not JObject);
    _warRefreshButton?.SetEnabled(!WarBusy);
    _warConfirmButton?.SetEnabled(active && sameResume && WarQuote && _warConfirmFee == (long)_warFoes["fee"]);
    Visible(_warTarget.parent, _warConfirmTarget == 0); Visible(_warFee, _warConfirmTarget == 0);
    Visible(_warConfirmation, _warConfirmTarget > 0);
    _warConfirmation.text = _warConfirmTarget > 0
      ? pending ? string.Format(W("confirm_retry"), _warConfirmTarget)
        : string.Format(W("confirm_foe"), _warTargetName + " (ID " + _warConfirmTarget + ")",
          _warConfirmFee.ToString("N0", WarCulture), WarQuote ? ((decimal)_warFoes["duration_seconds"] / 86400m).ToString("0.##", WarCulture) : W("waiting")) : "";
    _warNotice.text = W("result." + _warStatus) + (_warChargedFee.HasValue
      ? " " + string.Format(W("charged"), _warChargedFee.Value.ToString("N0", WarCulture)) : "")
      + (pending && _warConfirmTarget == 0 ? " " + string.Format(W("pending"), _warGuild.PendingGuildFoeTarget) : "");
    // Accepting is disabled once an accepted partner exists; removing only needs role 7.
    foreach (var button in _warLists.Query<Button>(null, "gq-war-accept").ToList()) button.SetEnabled(active &&
      _warAllies?["role"]?.Value<int?>() == 7 && _warAllies?["accepted_partner"] is not JObject);
    foreach (var button in _warLists.Query<Button>(null, "gq-war-remove").ToList()) button.SetEnabled(active &&
      _warAllies?["role"]?.Value<int?>() == 7);
  }

  private void RenderWarRows() {
    _warLists.Clear();
    var foes = WarRows(true); var allies = WarRows(false);
    // Two rows per page, sized by the longer column: 5 foes and 3 allies give (5 + 1) / 2 = 3
    // pages.
    int pages = Math.Max(1, (Math.Max(foes.Count, allies.Count) + 2 - 1) / 2);
    // Clamps the page after lists shrink, so a refresh never leaves an empty page selected.
    _warPage = Math.Max(0, Math.Min(_warPage, pages - 1));
    var columns = new VisualElement(); columns.AddToClassList("gq-war-columns"); _warLists.Add(columns);
    WarColumn(columns, W("foes"), foes, _warFoes != null);
    WarColumn(columns, W("allies"), allies, _warAllies != null);
    if (pages <= 1) return;
    var paging = new VisualElement { name = "Guild/WarPages" }; paging.AddToClassList("gq-war-pages"); _warLists.Add(paging);
    WarButton(paging, "WarPrevious", "‹", () => { _warPage--; Render(); }).SetEnabled(_warPage > 0);
    paging.Add(Text($"{_warPage + 1} / {pages}", "gq-war-copy"));
    WarButton(paging, "WarNext", "›", () => { _warPage++; Render(); }).SetEnabled(_warPage + 1 < pages);
  }

  /// <summary>
  /// Builds display rows from the stored JSON, putting the accepted ally partner first; foe rows
  /// always carry invitation 0.
  /// </summary>
  private List<WarRow> WarRows(bool foes) {
    var rows = new List<WarRow>(); var data = foes ? _warFoes : _warAllies; if (data == null) return rows;
    if (!foes && data["accepted_partner"] is JObject accepted)
      rows.Add(new WarRow { Guild = (int)accepted["guild_id"], Invitation = (long)accepted["request_id"], Kind = "accepted", Name = (string)accepted["guild_name"] });
    // For allies, outgoing rows are labelled "sent" and incoming rows "invitation"; foe rows keep
    // their direction as the kind.
    foreach (string direction in new[] { "outgoing", "incoming" }) if (data[direction] is JArray entries)
      foreach (JObject row in entries) rows.Add(new WarRow {
        Guild = (int)row[direction == "outgoing" ? "target_guild_id" : "guild_id"], Invitation = foes ? 0 : (long)row["id"],
        Kind = foes ? direction : direction == "incoming" ? "invitation" : "sent", Expiry = (string)row["expires_utc"],
        Name = (string)row["other_guild_name"]
      });
    return rows;
  }
}
