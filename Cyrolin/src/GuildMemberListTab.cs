/*
 * Drives the guild Members tab. It binds to the local player's PlayerGuild, asks it for guild info
 * behind a loading overlay with a 10-second timeout, and rebuilds a sorted, filtered
 * MultiColumnListView every second while the panel is visible. Init caches elements, restores the
 * sort and filter from PlayerPrefs, creates the callbacks and configures the list once.
 * BeginActiveSession, reached from Init or OnEnable, subscribes the callbacks, starts the refresh
 * loop and requests data; OnDisable undoes all of this. Each received guild list announces roster
 * changes, clears loading and refreshes the rows. The Quest* members give a quest screen the same
 * list, sort, filter and per-member actions.
 */
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Members tab: live <see cref="MultiColumnListView"/> from
/// <see cref="PlayerGuild.GuildInfoList"/>, 1 Hz refresh,
/// sortable columns, online/offline quick filter
/// (PlayerPrefs-persisted), empty / loading states, and a row-tap
/// member popup.
/// </summary>
public class GuildMemberListTab : MonoBehaviour {
  /// <summary>
  /// Guild id that the saved roster snapshot belongs to. When the id changes, the old snapshot is
  /// discarded, so switching guilds announces nothing.
  /// </summary>
  private int _rosterGuildId;
  /// <summary>
  /// Snapshot from the last received list, keyed by lowercased member name, holding the display
  /// name and role. The next snapshot is diffed against it.
  /// </summary>
  private Dictionary<string, (string name, string role)> _rosterRoles;
  private VisualElement _contentRoot;
  private MultiColumnListView _mclv;
  private Label _totalCountLabel;
  private Button _refreshButton;
  private VisualElement _loadingOverlay;
  private Label _loadingLabel;
  private Label _emptyState;
  private PlayerGuild _boundGuild;
  private IVisualElementScheduledItem _refreshSchedule;
  private IVisualElementScheduledItem _refreshTimeoutSchedule;
  private const float RefreshTimeoutSeconds = 10f;
  /// <summary>
  /// Unscaled-time moment after which a pending request counts as lost.
  /// </summary>
  private float _refreshDeadline;
  /// <summary>
  /// Incremented per request and captured by that request's timeout poller, so a poller only clears
  /// loading for the request that started it.
  /// </summary>
  private int _refreshRequestVersion;
  private GuildMemberRowBinder _binder;
  private GuildMembersPopupHelper _popup;
  /// <summary>
  /// Reset whenever CacheElements finds a different list element, so the new element gets its
  /// columns.
  /// </summary>
  private bool _isConfigured;
  /// <summary>
  /// Blocks a second BeginActiveSession until OnDisable or ForceRebind clears it.
  /// </summary>
  private bool _sessionStarted;
  private bool _isLoading;
  /// <summary>
  /// Honor values are copied from the HonorTab at session start and on its change events, then
  /// handed to the popup through BuildHonorState.
  /// </summary>
  private bool _honorEnabled;
  private bool _honorTokenReady;
  private DateTime _honorNextTick;
  private GuildPanelController _controller;
  private const string PrefSortKey = "guild.members.sort";
  private const string PrefFilterKey = "guild.members.filter";
  private Button _filterAllBtn;
  private Button _filterOnlineBtn;
  private Button _filterOfflineBtn;

  /// <summary>
  /// This one instance stays the list view's itemsSource; RefreshMembers clears and refills it
  /// rather than replacing it.
  /// </summary>
  private readonly List<PlayerGuild.GuildMembersInfo> _sortedMembers
      = new List<PlayerGuild.GuildMembersInfo>();
  private GuildMemberSortHelper.MembersSortMode _currentSort
      = GuildMemberSortHelper.MembersSortMode.OnlineDesc;
  private GuildMemberSortHelper.MembersOnlineFilter _currentFilter
      = GuildMemberSortHelper.MembersOnlineFilter.All;

  // Quest screen actions.
  public GuildMemberSortHelper.MembersSortMode QuestSort => _currentSort;
  public GuildMemberSortHelper.MembersOnlineFilter QuestFilter => _currentFilter;
  public bool QuestRefreshing => _isLoading;

  /// <summary>
  /// Builds a separate copy from the current guild data, so it works while the panel is hidden and
  /// ignores the visible rows.
  /// </summary>
  public List<PlayerGuild.GuildMembersInfo> GetQuestMembers() {
    BindGuild();
    var members = _boundGuild?.GuildInfoList?.Where(member => member != null);
    return GuildMemberSortHelper.BuildSortedMembers(members, _currentSort, _currentFilter).ToList();
  }

  /// <summary>
  /// Queues a request with the default 3-second delay, then shows whatever data is already present.
  /// </summary>
  public void OpenQuestMembers() {
    BindGuild();
    RequestGuildInfo();
    RefreshMembers();
  }

  /// <summary>
  /// Zero-delay request, same as the Refresh button; it is ignored while a request is still
  /// loading.
  /// </summary>
  public void RefreshQuestMembers() {
    BindGuild();
    OnRefreshClicked();
  }

  public void SetQuestFilter(GuildMemberSortHelper.MembersOnlineFilter filter) {
    ApplyFilter(filter);
  }

  public void SetQuestSort(GuildMemberSortHelper.MembersSortMode sort) {
    _currentSort = sort;
    PlayerPrefs.SetInt(PrefSortKey, (int)sort);
    PlayerPrefs.Save();
    RefreshMembers();
  }

  /// <summary>
  /// Diffs the new roster against the previous snapshot and posts the messages through the local
  /// player's notification handler. Names are lowercased for matching, and the first entry wins on
  /// duplicates.
  /// </summary>
  private void AnnounceRosterChanges() {
    var roster = _boundGuild?.GuildInfoList?
        .Where(m => m != null && !string.IsNullOrEmpty(m.member_name))
        .GroupBy(m => m.member_name.ToLowerInvariant())
        .ToDictionary(g => g.Key, g => g.First());
    int guildId = _boundGuild?.PlayerGuildID ?? 0;
    var previous = _rosterGuildId == guildId ? _rosterRoles : null;
    _rosterGuildId = guildId;
    _rosterRoles = roster?.ToDictionary(p => p.Key, p => (p.Value.member_name, p.Value.member_role));
    var messages = RosterChangeMessages(previous, _rosterRoles);
    // Only 1 to 3 changes are announced. For example, 4 joins arriving in one list post nothing,
    // though the snapshot is still updated.
    if (messages.Count == 0 || messages.Count > 3) return;
    var warnings = Mirror.NetworkClient.localPlayer
        ?.GetComponent<PlayerGeneral>()?.ObjectHelper?.NotificationHandler;
    foreach (Func<string> message in messages) warnings?.UpdateLocalizedInfo(message);
  }

  /// <summary>
  /// Builds friendly member join / role change / departure messages.
  /// </summary>
  public static List<Func<string>> RosterChangeMessages(Dictionary<string, (string name, string role)> previous,
                                                        Dictionary<string, (string name, string role)> roster) {
    var messages = new List<Func<string>>();
    // No messages when either side is missing or empty. The first list after binding and a move to
    // an empty roster both stay silent.
    if (previous == null || previous.Count == 0 || roster == null || roster.Count == 0) return messages;
    // Each iteration copies name and role into locals, so every lambda keeps its own values. The
    // text is localized when the handler invokes it, not here.
    foreach (var member in roster) {
      string name = member.Value.Item1;
      string role = member.Value.Item2;
      // A key missing from the old snapshot means a join. A key present with a different role
      // string means a role change. Unchanged members add nothing.
      if (!previous.TryGetValue(member.Key, out var before)) {
        messages.Add(() => name + " " + GuildUiLocalization.Localize("guild.logs.player.joined", "joined the guild"));
      }
      else if (before.Item2 != role) {
        messages.Add(() => GuildUiLocalization.LocalizeFormat("ui.guild.members.changed.role", "{0} is now {1}.", name, RoleName(role)));
      }
    }
    // Departures are the old keys absent from the new roster, reported by their old display name.
    foreach (string gone in previous.Where(p => !roster.ContainsKey(p.Key)).Select(p => p.Value.Item1)) {
      messages.Add(() => GuildUiLocalization.LocalizeFormat("ui.guild.members.changed.gone", "{0} is no longer in the guild.", gone));
    }
    return messages;
  }

  /// <summary>
  /// Role strings "7", "3", "2" and "1" select the owner, moderator, officer and member keys, and
  /// any other value selects recruit. The raw role string is the fallback text.
  /// </summary>
  private static string RoleName(string role) => GuildUiLocalization.Localize("ui.guild.members.role." + (role == "7" ? "owner" : role == "3" ? "moderator" : role == "2" ? "officer" : role == "1" ? "member" : "recruit"), role);

  /// <summary>
  /// Gating flags come from GuildMemberRoleHelper.ComputeGating. From their use below, g enables
  /// Whisper, p Promote, d Demote and k Remove. On the viewer's own row every button is disabled.
  /// </summary>
  public void BindQuestActions(PlayerGuild.GuildMembersInfo member, VisualElement footer) {
    BindGuild();
    var ctx = BuildContext();
    var g = default(bool);
    var k = default(bool);
    var p = default(bool);
    var d = default(bool);
    GuildMemberRoleHelper.ComputeGating(member, ctx, out g, out k, out p, out d);
    string name = member.member_name;
    // Self means the member name equals the viewer nickname, ignoring case.
    bool self = !CanOpenQuestMemberCard(member, ctx);
    // `More` runs through the exact member-details path used by row taps.
    void Button(string id, string key, string text, bool enabled, Action action) {
      var button = new Button(action) { name = "Guild/" + id, text = GuildUiLocalization.Localize(key, text) };
      button.SetEnabled(enabled);
      button.AddToClassList("ll-btn");
      button.AddToClassList("ll-v3-button");
      button.AddToClassList("gq-button");
      footer.Add(button);
    }
    // Each button's action captures name and ctx from this call, so a later refresh does not
    // change which member it targets.
    Button("Whisper", "ui.guild.members.action.whisper", "Whisper", !self && g,
               () => ctx.BoundGuild?.whispToPlayer(name));
    Button("Promote", "ui.guild.members.action.promote", "Promote", !self && p,
               () => ctx.ObjectHelper?.guild_promote_confirmation(name));
    Button("Demote", "ui.guild.members.action.demote", "Demote", !self && d,
               () => ctx.ObjectHelper?.guild_demote_confirmation(name));
    Button("Remove", "ui.guild.quest.remove", "Remove", !self && k,
               () => ctx.ObjectHelper?.guild_kick_confirmation(name));
    Button("Block", "ui.mailbox.block", "Block", !self, () => PlayerBlockAction.Block(name));
    Button("More", "ui.guild.quest.more", "More", !self, () => OpenQuestMemberCard(member));
  }

  private static bool CanOpenQuestMemberCard(PlayerGuild.GuildMembersInfo member,
                                             GuildMemberRowBinder.BinderContext ctx) =>
      !string.Equals(member.member_name, ctx.ViewerNicknameLower, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Builds a fresh context and opens the popup through its OnRowTapped callback. The popup is not
  /// opened for the viewer's own row.
  /// </summary>
  internal void OpenQuestMemberCard(PlayerGuild.GuildMembersInfo member) {
    var ctx = BuildContext();
    if (CanOpenQuestMemberCard(member, ctx)) ctx.OnRowTapped(member, ctx);
  }

  /// <summary>
  /// Does nothing before Init has stored a content root. Otherwise it re-localizes the toolbar,
  /// column titles, visible rows and popup.
  /// </summary>
  public void RefreshLanguage() {
    if (_contentRoot == null) return;
    LocalizeToolbar();
    GuildMemberColumnBuilder.RefreshTitles(_mclv);
    _mclv?.RefreshItems();
    _popup?.RefreshLanguage();
  }

  /// <summary>
  /// Order matters here. Elements must be cached before the callbacks, toolbar text and list
  /// configuration can use them, and _binder must exist before ConfigureMCLV passes it to the
  /// columns.
  /// </summary>
  public void Init(VisualElement contentRoot) {
    _contentRoot = contentRoot;
    if (_contentRoot == null) {
      LogWarning("Init", "Content root is missing.");
      return;
    }
    _controller = GetComponent<GuildPanelController>();
    _binder = new GuildMemberRowBinder(gameObject.scene.name);
    _popup = new GuildMembersPopupHelper(gameObject.scene.name);

    VisualElement panelRoot = _contentRoot;
    while (panelRoot != null && !panelRoot.ClassListContains("guild-panel")) panelRoot = panelRoot.parent;
    _popup.CacheElements(panelRoot ?? _contentRoot);

    CacheElements();
    RestorePrefs();
    WireCallbacks();
    LocalizeToolbar();
    ConfigureMCLV();
    // UI Toolkit can call Init while a disabled panel object waits for the
    // first visible tab. Sessions require both enabled state and content.
    if (isActiveAndEnabled && !_sessionStarted) BeginActiveSession();
  }

  /// <summary>
  /// Recovers a just-shown panel together with blank UI Toolkit content whose
  /// prior session still looks started because the panel was active/enabled.
  /// </summary>
  public void ForceRebind(VisualElement contentRoot) {
    // Clearing the flag lets Init start a new session even though the component stayed enabled.
    _sessionStarted = false;
    Init(contentRoot);
  }

  private void OnEnable() {
    // Skipped until Init has given a content root; Init then starts the session itself.
    if (_contentRoot != null) BeginActiveSession();
  }

  private void OnDisable() {
    _sessionStarted = false;
    StopRefreshLoop();
    // Unbinding also unsubscribes from GuildInfoListReceived and clears any pending loading state.
    SetBoundGuild(null);
    UnregisterCallbacks();
    var honorTab = _controller?.HonorTab;
    if (honorTab != null) honorTab.OnHonorTokenStateChanged -= HandleHonorTokenStateChanged;
  }

  private void CacheElements() {
    var previousList = _mclv;
    // Comparing against the previous reference detects a replaced UXML tree.
    _mclv = QSafe<MultiColumnListView>("members-list");
    if (_mclv != previousList) _isConfigured = false;
    _totalCountLabel = QSafe<Label>("members-total-count");
    _refreshButton = QSafe<Button>("members-refresh-btn");
    _loadingOverlay = QSafe<VisualElement>("members-loading-overlay");
    _loadingLabel = QSafe<Label>("members-loading-label");
    _emptyState = QSafe<Label>("members-empty-state");
    _filterAllBtn = QSafe<Button>("members-filter-all");
    _filterOnlineBtn = QSafe<Button>("members-filter-online");
    _filterOfflineBtn = QSafe<Button>("members-filter-offline");
  }

  /// <summary>Drops the persisted list view (sort/filter keys).</summary>
  public static void ResetSavedView() {
    PlayerPrefs.DeleteKey(PrefSortKey);
    PlayerPrefs.DeleteKey(PrefFilterKey);
    PlayerPrefs.Save();
  }

  /// <summary>
  /// Stored values that are not defined in the enum, or equal None, fall back to OnlineDesc and
  /// All. For example, a stored 99 becomes OnlineDesc.
  /// </summary>
  private void RestorePrefs() {
    int sort = PlayerPrefs.GetInt(PrefSortKey, (int)GuildMemberSortHelper.MembersSortMode.OnlineDesc);
    _currentSort = Enum.IsDefined(typeof(GuildMemberSortHelper.MembersSortMode), sort)
      ? (GuildMemberSortHelper.MembersSortMode)sort
      : GuildMemberSortHelper.MembersSortMode.OnlineDesc;
    if (_currentSort == GuildMemberSortHelper.MembersSortMode.None)
      _currentSort = GuildMemberSortHelper.MembersSortMode.OnlineDesc;

    int filter = PlayerPrefs.GetInt(PrefFilterKey, (int)GuildMemberSortHelper.MembersOnlineFilter.All);
    _currentFilter = Enum.IsDefined(typeof(GuildMemberSortHelper.MembersOnlineFilter), filter)
      ? (GuildMemberSortHelper.MembersOnlineFilter)filter
      : GuildMemberSortHelper.MembersOnlineFilter.All;
    if (_currentFilter == GuildMemberSortHelper.MembersOnlineFilter.None)
      _currentFilter = GuildMemberSortHelper.MembersOnlineFilter.All;
  }

  // Kept as instance fields so callbacks can be unregistered on OnDisable.
  private Action _cbRefresh, _cbFilterAll, _cbFilterOnline, _cbFilterOffline, _cbSort;
  /// <summary>
  /// The delegates are stored so that Unsub can remove the same instances that Sub added.
  /// </summary>
  private void WireCallbacks() {
    _cbRefresh       = OnRefreshClicked;
    _cbFilterAll     = () => ApplyFilter(GuildMemberSortHelper.MembersOnlineFilter.All);
    _cbFilterOnline  = () => ApplyFilter(GuildMemberSortHelper.MembersOnlineFilter.OnlineOnly);
    _cbFilterOffline = () => ApplyFilter(GuildMemberSortHelper.MembersOnlineFilter.OfflineOnly);
    _cbSort          = OnColumnSortChanged;
  }

  private void LocalizeToolbar() {
    GuildUiLocalization.SetText(_refreshButton, "ui.guild.refresh", "Refresh");
    GuildUiLocalization.SetText(_loadingLabel, "ui.guild.loading", "Loading...");
    GuildUiLocalization.SetText(_filterAllBtn, "ui.guild.members.filter.all", "All");
    GuildUiLocalization.SetText(_filterOnlineBtn, "ui.guild.members.filter.online", "Online");
    GuildUiLocalization.SetText(_filterOfflineBtn, "ui.guild.members.filter.offline", "Offline");
    _popup?.LocalizeLabels();
  }

  /// <summary>
  /// The row height is fixed at 44 and FixedHeight virtualization is used, so rows are recycled at
  /// that height.
  /// </summary>
  private void ConfigureMCLV() {
    // This runs once per list view element. Columns are added a single time even if `Init` is called again.
    if (_mclv == null || _isConfigured) return;

    _mclv.fixedItemHeight = 44f;
    _mclv.itemsSource = _sortedMembers;
    _mclv.selectionType = SelectionType.Single;
    _mclv.sortingMode = ColumnSortingMode.Default;
    _mclv.reorderable = false;
    _mclv.virtualizationMethod = CollectionVirtualizationMethod.FixedHeight;

    // BuildContext is passed as a method, not a value, so the columns get a fresh context whenever
    // they call it.
    GuildMemberColumnBuilder.AddColumns(_mclv, _binder, BuildContext);

    _isConfigured = true;
  }

  /// <summary>
  /// BindGuild runs first so the request has a guild. The honor handler is removed before it is
  /// added, so repeated sessions keep exactly one subscription.
  /// </summary>
  private void BeginActiveSession() {
    if (_sessionStarted || _contentRoot == null) return;
    BindGuild();
    RegisterCallbacks();
    StartRefreshLoop();
    var honorTab = _controller?.HonorTab;
    if (honorTab != null) {
      honorTab.OnHonorTokenStateChanged -= HandleHonorTokenStateChanged;
      honorTab.OnHonorTokenStateChanged += HandleHonorTokenStateChanged;
      _honorEnabled = true;
      _honorTokenReady = honorTab.TokenReady;
      _honorNextTick = honorTab.NextTickUtc;
    }
    RequestGuildInfo();
    RefreshMembers();
    RefreshFilterUI();
    // Set last, so an early return above leaves the session startable.
    _sessionStarted = true;
  }

  private void RegisterCallbacks() {
    Sub(_refreshButton, _cbRefresh);
    Sub(_filterAllBtn, _cbFilterAll);
    Sub(_filterOnlineBtn, _cbFilterOnline);
    Sub(_filterOfflineBtn, _cbFilterOffline);
    if (_mclv != null) _mclv.columnSortingChanged += _cbSort;
  }

  private void UnregisterCallbacks() {
    Unsub(_refreshButton, _cbRefresh);
    Unsub(_filterAllBtn, _cbFilterAll);
    Unsub(_filterOnlineBtn, _cbFilterOnline);
    Unsub(_filterOfflineBtn, _cbFilterOffline);
    if (_mclv != null) _mclv.columnSortingChanged -= _cbSort;
  }

  private static void Sub(Button btn, Action cb) {
    // Removing before adding keeps exactly one subscription even if registration runs twice.
    if (btn != null && cb != null) { btn.clicked -= cb; btn.clicked += cb; }
  }

  private static void Unsub(Button btn, Action cb) {
    if (btn != null && cb != null) btn.clicked -= cb;
  }

  /// <summary>
  /// Only the first sorted column is used. Clearing all sorting returns to OnlineDesc, and the
  /// choice is persisted immediately.
  /// </summary>
  private void OnColumnSortChanged() {
    var top = _mclv?.sortedColumns?.FirstOrDefault();
    _currentSort = top == null
      ? GuildMemberSortHelper.MembersSortMode.OnlineDesc
      : GuildMemberColumnBuilder.MapColumnToSort(top.columnName,
          top.direction == SortDirection.Ascending);

    PlayerPrefs.SetInt(PrefSortKey, (int)_currentSort);
    PlayerPrefs.Save();
    Debug.Log($"[INFO][{gameObject.scene.name}][GuildMemberListTab][OnColumnSortChanged] sort={_currentSort}");
    RefreshMembers();
  }

  private void OnRefreshClicked() {
    // A manual refresh asks with no delay; the parameterless overload uses 3 seconds.
    RequestGuildInfo(0f);
  }

  /// <summary>
  /// Stops the timeout poller and re-enables Refresh. It runs on a reply, on a timeout and on a
  /// guild rebind.
  /// </summary>
  private void ClearLoading() {
    _refreshTimeoutSchedule?.Pause();
    _refreshTimeoutSchedule = null;
    _isLoading = false;
    if (_loadingOverlay != null) _loadingOverlay.style.display = DisplayStyle.None;
    if (_refreshButton != null) _refreshButton.SetEnabled(true);
  }

  /// <summary>
  /// Runs every second from the schedule, as well as on each filter, sort or data change.
  /// </summary>
  private void RefreshMembers() {
    BindGuild();
    if (_mclv == null) return;

    // A hidden Members panel skips the 1 Hz rebuild.
    for (VisualElement ancestor = _contentRoot; ancestor != null; ancestor = ancestor.parent) {
      // Both the inline style and the resolved style are checked, so either a direct display
      // change or a stylesheet rule that hides an ancestor skips the rebuild.
      if (ancestor.style.display == DisplayStyle.None || ancestor.resolvedStyle.display == DisplayStyle.None) return;
    }

    _sortedMembers.Clear();
    if (_boundGuild?.GuildInfoList != null) {
      var members = _boundGuild.GuildInfoList.Where(m => m != null);
      _sortedMembers.AddRange(
          GuildMemberSortHelper.BuildSortedMembers(members, _currentSort, _currentFilter));
    }

    // The binder gets the same list plus a fresh context, so row bindings match the newly sorted
    // items.
    _binder.Members = _sortedMembers;
    _binder.Ctx = BuildContext();

    _mclv.itemsSource = _sortedMembers;
    _mclv.Rebuild();

    if (_totalCountLabel != null) {
      // The count is the filtered row count over the guild size. For example, 12 online members
      // shown in a 30-member guild read "12/30 Members".
      GuildUiLocalization.Bind(_totalCountLabel,
          () => GuildUiLocalization.LocalizeFormat("guild.total.members.count", "{0}/{1} Members",
              _sortedMembers.Count, _boundGuild?.PlayerGuildSize_v2 ?? 0));
    }

    UpdateEmptyState();
  }

  /// <summary>
  /// The text distinguishes a guild with no members, under filter All, from a filter that hides
  /// everyone.
  /// </summary>
  private void UpdateEmptyState() {
    if (_emptyState == null) return;
    bool empty = _sortedMembers.Count == 0;
    _emptyState.style.display = empty ? DisplayStyle.Flex : DisplayStyle.None;
    if (!empty) return;
    GuildUiLocalization.Bind(_emptyState, () => GuildUiLocalization.Localize(
        _currentFilter == GuildMemberSortHelper.MembersOnlineFilter.All
            ? "ui.guild.members.empty.guild" : "ui.guild.members.empty.filter",
        _currentFilter == GuildMemberSortHelper.MembersOnlineFilter.All
            ? "Your guild has no members." : "No members match filter."));
  }

  /// <summary>
  /// Persists the filter, updates the pill highlight, then rebuilds the rows.
  /// </summary>
  private void ApplyFilter(GuildMemberSortHelper.MembersOnlineFilter filter) {
    _currentFilter = filter;
    PlayerPrefs.SetInt(PrefFilterKey, (int)_currentFilter);
    PlayerPrefs.Save();
    Debug.Log($"[INFO][{gameObject.scene.name}][GuildMemberListTab][ApplyFilter] filter={filter}");
    RefreshFilterUI();
    RefreshMembers();
  }

  private void RefreshFilterUI() {
    SetPillActive(_filterAllBtn,     "ll-toggle-pill--active", _currentFilter == GuildMemberSortHelper.MembersOnlineFilter.All);
    SetPillActive(_filterOnlineBtn,  "ll-toggle-pill--active", _currentFilter == GuildMemberSortHelper.MembersOnlineFilter.OnlineOnly);
    SetPillActive(_filterOfflineBtn, "ll-toggle-pill--active", _currentFilter == GuildMemberSortHelper.MembersOnlineFilter.OfflineOnly);
  }

  private static void SetPillActive(Button btn, string cls, bool active) {
    if (btn == null) return;
    if (active) btn.AddToClassList(cls); else btn.RemoveFromClassList(cls);
  }

  /// <summary>
  /// Marks honor as enabled once any state event arrives, even if the session started without an
  /// HonorTab.
  /// </summary>
  private void HandleHonorTokenStateChanged(bool ready, DateTime nextTickUtc) {
    _honorEnabled = true;
    _honorTokenReady = ready;
    _honorNextTick = nextTickUtc;
  }

  private GuildMembersPopupHelper.HonorState BuildHonorState() {
    return new GuildMembersPopupHelper.HonorState {
      Enabled = _honorEnabled,
      TokenReady = _honorTokenReady,
      NextTickUtc = _honorNextTick,
      OnHonorClicked = OnHonorButtonClicked,
    };
  }

  private void OnHonorButtonClicked(string targetNickname) {
    var honorTab = _controller?.HonorTab;
    if (honorTab == null) {
      LogWarning("OnHonorButtonClicked", "honor_tab_not_found target=" + targetNickname);
      return;
    }
    Debug.Log($"[INFO][{gameObject.scene.name}][GuildMemberListTab][OnHonorButtonClicked] target={targetNickname}");
    honorTab.ShowConfirmDialog(targetNickname);
  }

  /// <summary>
  /// honorState is captured when the context is built, so a popup opened from it shows the honor
  /// state as of that build. ViewerRole is 0 when no guild is bound.
  /// </summary>
  private GuildMemberRowBinder.BinderContext BuildContext() {
    var player = Mirror.NetworkClient.localPlayer?.GetComponent<PlayerGeneral>();
    var honorState = BuildHonorState();

    return new GuildMemberRowBinder.BinderContext {
      ViewerRole = _boundGuild?.PlayerGuildRole ?? 0,
      ViewerNicknameLower = player?.PlayerAccountInfo?.PlayerNickname?.ToLowerInvariant() ?? string.Empty,
      BoundGuild = _boundGuild,
      ObjectHelper = player?.ObjectHelper,
      OnRowTapped = (m, ctx) => _popup?.Open(m, ctx, honorState),
    };
  }

  public bool IsMemberPopupShown => _popup?.IsOpen ?? false;
  public void CloseMemberPopup() => _popup?.Close();

  /// <summary>
  /// Hiding stops the 1 Hz loop. Showing restarts it only inside a started session, so it cannot
  /// start before Init or after OnDisable.
  /// </summary>
  public void SetPanelHidden(bool hidden) {
    if (hidden) {
      StopRefreshLoop();
      return;
    }

    if (_sessionStarted) StartRefreshLoop();
  }

  /// <summary>
  /// Stops any existing loop first, so at most one schedule runs. Every(1000) is in milliseconds.
  /// </summary>
  private void StartRefreshLoop() {
    if (_contentRoot == null) return;
    StopRefreshLoop();
    _refreshSchedule = _contentRoot.schedule.Execute(RefreshMembers).Every(1000);
  }

  private void StopRefreshLoop() {
    if (_refreshSchedule != null) {
      _refreshSchedule.Pause();
      _refreshSchedule = null;
    }
  }

  private void RequestGuildInfo() {
    RequestGuildInfo(3f);
  }

  /// <summary>
  /// Skipped while a request is pending, before a guild is bound, or before Init. Because of this,
  /// repeated clicks send only one command.
  /// </summary>
  private void RequestGuildInfo(float delay) {
    BindGuild();
    if (_isLoading || _boundGuild == null || _contentRoot == null) return;

    _isLoading = true;
    // Unscaled time keeps the 10-second timeout independent of Time.timeScale.
    _refreshDeadline = Time.unscaledTime + RefreshTimeoutSeconds;
    int version = ++_refreshRequestVersion;
    if (_loadingOverlay != null) _loadingOverlay.style.display = DisplayStyle.Flex;
    if (_refreshButton != null) _refreshButton.SetEnabled(false);

    // Poll the response deadline so a lost reply does not leave loading up.
    _refreshTimeoutSchedule = _contentRoot.schedule.Execute(
        () => CheckRefreshTimeout(version, Time.unscaledTime)).Every(250);
    _boundGuild.CmdGetguildInfo(delay);
  }

  private void CheckRefreshTimeout(int version, float now) {
    // Reads the time passed in at each poll, so the deadline check advances with every tick.
    if (_isLoading && version == _refreshRequestVersion && now >= _refreshDeadline) ClearLoading();
  }

  /// <summary>
  /// The roster is diffed before the rows are rebuilt, so announcements compare against the data
  /// that was shown before.
  /// </summary>
  private void HandleGuildInfoListReceived() {
    AnnounceRosterChanges();
    ClearLoading();
    RefreshMembers();
  }

  // No subscription in Awake: PlayerGuild loads asynchronously. The canonical
  // object can become available after the panel is enabled, so the binding
  // is reconciled here before every lifecycle transition and refresh.
  private void BindGuild() {
    var player = Mirror.NetworkClient.localPlayer?.GetComponent<PlayerGeneral>();
    SetBoundGuild(player?.PlayerGuild);
  }

  /// <summary>
  /// Returns early for the same guild. Otherwise the handler moves to the new guild, and any
  /// pending load for the old guild is cleared.
  /// </summary>
  private void SetBoundGuild(PlayerGuild guild) {
    if (_boundGuild == guild) return;
    if (_boundGuild != null) _boundGuild.GuildInfoListReceived -= HandleGuildInfoListReceived;
    ClearLoading();
    _boundGuild = guild;
    if (_boundGuild != null) _boundGuild.GuildInfoListReceived += HandleGuildInfoListReceived;
  }

  /// <summary>
  /// Returns null when the element is missing, and logs its name. Callers null-check each cached
  /// element.
  /// </summary>
  private T QSafe<T>(string name) where T : VisualElement {
    var element = _contentRoot?.Q<T>(name);
    if (element == null) Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildMemberListTab][QSafe] guild_panel_missing_element name={name}");
    return element;
  }

  private void LogWarning(string method, string msg) =>
      Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildMemberListTab][{method}] {msg}");
}
