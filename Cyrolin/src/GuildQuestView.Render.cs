/*
 * Builds and refreshes a guild panel made of UI Toolkit elements that are looked up by
 * "Guild/"-prefixed names. The constructor wires the tab and pager buttons, then schedules Tick
 * once a second and PollKeyboard every 100 ms. Show turns a controller tab into the route and a
 * section string, then calls Render. Render toggles mode classes and visibility, rebuilds the side
 * list through RenderList and Entry, then fills the body for home, records or management.
 * RenderPages splits the list rows into pages sized from measured heights. Setting signature to
 * null makes the next Tick rebuild, and the touch-size and keyboard code resize controls and lift
 * the notice editor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public partial class GuildQuestView {
  public VisualElement Root { get; }
  int _memberPageSize = 8;
  int honorBoard = 2;
  readonly Dictionary<string, Vector2> recordOffsets = new();
  readonly HashSet<VisualElement> recordSortHeaders = new();
  string _warInputName = "";
  string _warLookupStatus = "choose_target";
  string _warLookupText = "";
  readonly List<(int Guild, string Acr, string Name)> _warMatches = new();
  string _warStatus = "waiting";
  readonly List<(VisualElement Row, VisualElement Parent, int Index)> movedActions = new();
  /// <summary>
  /// Sub-view of the current route; Show sets it to "home", "buffs", "invite", "ranks",
  /// "notice-edit" or the lowercased tab name, and RenderList, Entry and OnBodyGeometryChanged
  /// branch on it.
  /// </summary>
  string section = "home";
  int selectedBuff = 1;
  /// <summary>
  /// Height in layout units for touch-sized controls; RefreshTouchUnits replaces this starting
  /// value with the controller's measurement.
  /// </summary>
  float touchUnits = 52f;
  /// <summary>
  /// Row buttons of the side list in display order. RenderList rebuilds this list, and RenderPages
  /// shows or hides each row by its index.
  /// </summary>
  readonly List<Button> rows = new();
  readonly SnapshotInputs snapshotInputs = new();
  /// <summary>
  /// Bind and Q&lt;Button&gt; cast without a null check, so each named button must exist under root
  /// or construction throws. Show runs last, after every callback is registered.
  /// </summary>
  public GuildQuestView(VisualElement root, GuildPanelController owner, Func<PlayerGuild> source) {
    Root = root;
    controller = owner;
    guildSource = source;
    list = Q("List");
    body = Q("Body");
    footer = Q("Footer");
    legacy = Q("Legacy");
    pages = Q("Pages");
    // Add reparents the existing content area into the legacy container, which management views
    // show and the home view hides.
    legacy.Add(root.Q(null, "guild-content-area"));
    Bind("Home", () => Go(GuildPanelController.GuildTab.Dashboard));
    Bind("Members", () => Go(GuildPanelController.GuildTab.Members));
    Bind("Management", () => Go(GuildPanelController.GuildTab.Actions));
    Bind("Records", () => Go(GuildPanelController.GuildTab.Statistics));
    BindMemberControls();
    // Page capacity depends on the aside, header and footer heights, so any size change of those
    // elements repaints the pager.
    Q("Aside").RegisterCallback<GeometryChangedEvent>(_ => { SizePager(); RenderPages(); });
    Q("ListTitle")?.parent?.RegisterCallback<GeometryChangedEvent>(_ => RenderPages());
    Q("ListFoot")?.RegisterCallback<GeometryChangedEvent>(_ => RenderPages());
    Bind("Previous", () => {
      if (IsHome && section == "eggs") { EggPage(false); return; }
      // Turning off followSelected stops RenderPages from jumping back to the selected row's page.
      // RenderPages also clamps page, so stepping past either end is harmless.
      followSelected = false;
      page--;
      RenderList();
    });
    Bind("Next", () => {
      if (IsHome && section == "eggs") { EggPage(true); return; }
      followSelected = false;
      page++;
      RenderList();
    });
    SizePager();
    root.RegisterCallback<GeometryChangedEvent>(_ => RefreshTouchUnits());
    body.RegisterCallback<GeometryChangedEvent>(_ => OnBodyGeometryChanged());
    // Both handles are kept so Pause, Suspend and Resume can stop and restart the timers.
    refresh = root.schedule.Execute(Tick).Every(1000);
    keyboardPoll = root.schedule.Execute(PollKeyboard).Every(100);
    Show(GuildPanelController.GuildTab.Dashboard);
  }
  /// <summary>
  /// The local section, body and rows names here hide the fields of the same names. When there are
  /// no rows, a placeholder says "empty" once data is loaded and "waiting" before that.
  /// </summary>
  void WarColumn(VisualElement parent, string title, List<WarRow> rows, bool loaded) {
    var section = new VisualElement();
    section.AddToClassList("gq-war-column");
    parent.Add(section);
    var heading = Text(title, "gq-war-heading");
    section.Add(heading);
    if (rows.Count == 0) {
      var empty = new VisualElement();
      empty.AddToClassList("gq-war-empty");
      section.Add(empty);
      empty.Add(Icon("guild_v3_deaths"));
      empty.Add(Text(W(loaded ? "empty" : "waiting"), "gq-war-copy"));
    }
    // Shows two relations per _warPage. For example, page 1 with 5 rows renders indexes 2 and 3.
    for (int index = _warPage * 2; index < Math.Min(rows.Count, (_warPage + 1) * 2); ++index) {
      var row = rows[index];
      var entry = new VisualElement { name = "Guild/WarRelation/" + row.Kind + "/" + row.Guild };
      entry.AddToClassList("gq-war-relation");
      section.Add(entry);
      var body = new VisualElement();
      body.AddToClassList("gq-war-info");
      entry.Add(body);
      body.Add(Text(WarGuildLabel(row.Name, row.Guild), "gq-war-guild"));
      var dates = W(row.Kind);
      // An expiry without an offset is read as UTC. When parsing fails, the detail line keeps the
      // localized kind text.
      if (DateTimeOffset.TryParse(row.Expiry, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var expires)) {
        dates = string.Format(W("expires"), expires.UtcDateTime.ToString("g", WarCulture));
      }
      entry.tooltip = WarGuildLabel(row.Name, row.Guild) + " · " + W(row.Kind) + " · " + dates;
      body.Add(Text(dates, "gq-war-detail"));
      // Buttons appear only for a positive invitation id. Only the "invitation" kind gets Accept,
      // and every kind gets a remove action whose label depends on the kind.
      if (row.Invitation > 0) {
        if (row.Kind == "invitation") {
          WarButton(entry, "WarAccept/" + row.Invitation, W("accept"),
            () => SendWar("allies.accept", row.Guild, row.Invitation)).AddToClassList("gq-war-accept");
        }
        WarButton(entry, "WarRemove/" + row.Invitation, W(row.Kind == "invitation" ? "decline" : row.Kind == "accepted" ? "remove" : "cancel"),
          () => SendWar("allies.remove", row.Guild, row.Invitation)).AddToClassList("gq-war-remove");
      }
    }
  }
  static Button WarButton(VisualElement parent, string name, string text, Action action) {
    // Rich text is off, so guild names are shown literally instead of being parsed as markup.
    var button = new Button(action) { name = "Guild/" + name, text = text, enableRichText = false };
    button.AddToClassList("ll-btn");
    button.AddToClassList("ll-v3-button");
    button.AddToClassList("gq-button");
    parent.Add(button);
    return button;
  }
  /// <summary>
  /// The zero keyboard rect drops any lift on the notice editor. Unlike Suspend, Pause also unbinds
  /// the war guild, and Resume does not rebind it.
  /// </summary>
  public void Pause() {
    refresh.Pause();
    keyboardPoll.Pause();
    ApplyNoticeKeyboardInset(new Rect(0, 0, 0, 0), Vector2.one);
    UnbindWarGuild();
  }
  public void Resume() {
    refresh.Resume();
    keyboardPoll.Resume();
  }
  public void Suspend() { refresh.Pause(); keyboardPoll.Pause(); ApplyNoticeKeyboardInset(new Rect(0, 0, 0, 0), Vector2.one); }
  void PollKeyboard() {
    // On non-phone layouts or with no keyboard showing, a default rect is passed, which resets the
    // lift to zero.
    bool visible = UiScale.Phone && TouchScreenKeyboard.visible && TouchScreenKeyboard.area.height > 0f;
    ApplyNoticeKeyboardInset(visible ? TouchScreenKeyboard.area : default,
      new Vector2(Screen.width, Screen.height));
  }
  public void ApplyNoticeKeyboardInset(Rect keyboard, Vector2 viewport) {
    var save = Root.Q("modpanel-motd-save-btn");
    var panelBounds = Root.panel?.visualTree.worldBound ?? default;
    // The lift applies only while the moderator notice editor is showing and its save button
    // exists.
    bool notice = route == GuildPanelController.GuildTab.ModPanel
      && section == "notice-edit"
      && legacy.resolvedStyle.display != DisplayStyle.None
      && save != null;
    float lift = 0f;
    if (notice && keyboard.height > 0f && viewport.y > 0f && panelBounds.height > 0f) {
      // Keyboard.area is in screen pixels with a bottom-left origin; convert
      // its top edge to VisualElement local layout units, whose origin is
      // top-left.
      float keyboardTop = panelBounds.yMax - keyboard.yMax * panelBounds.height / viewport.y;
      // save.worldBound already includes the current upward translate, so keyboardLift is added
      // back to get the unshifted bottom. Example: panel 0–1000 tall, viewport 2000, keyboard top
      // at 800 px gives keyboardTop 600; a save bottom at 700 gives lift 100.
      lift = Mathf.Max(0f, save.worldBound.yMax + keyboardLift - keyboardTop);
    }
    // The 100 ms poll would otherwise reassign the style on every call. An unchanged lift is
    // skipped.
    if (Mathf.Approximately(lift, keyboardLift)) return;
    keyboardLift = lift;
    legacy.style.translate = lift > 0
      ? new Translate(new Length(0), new Length(-lift))
      : StyleKeyword.Null;
  }
  public void RefreshLanguage() {
    // Records views only retitle the tabs, the list, the retained records and the three honor
    // board buttons, then return without a full Render. Every other view calls Render.
    signature = null;
    if (IsRecords) {
      ((Button)Q("Home")).text = L("ui.guild.quest.home", "Home");
      ((Button)Q("Members")).text = L("ui.guild.tab.members", "Members");
      ((Button)Q("Management")).text = L("ui.guild.quest.management", "Management");
      ((Button)Q("Records")).text = L("ui.guild.quest.records", "Records");
      RenderList();
      RefreshRetainedRecords();
      if (route == GuildPanelController.GuildTab.Honor) {
        string[] keys = { "ui.guild.honor.weeklytop3.title", "ui.guild.honor.weeklytopgivers.title", "ui.guild.honor.monthlytop.title" };
        for (int index = 0; index < keys.Length; index++) {
          Root.Q<Button>("Guild/HonorBoard/" + index).text = L(keys[index], "");
        }
      }
      return;
    }
    Render();
  }
  VisualElement Q(string name) => Root.Q("Guild/" + name);
  /// <summary>
  /// Adds a click handler and throws if no Button has that name. Each call adds another handler.
  /// </summary>
  void Bind(string name, Action action) => Root.Q<Button>("Guild/" + name).clicked += action;
  void Go(GuildPanelController.GuildTab tab) { page = 0; controller.SwitchTab(tab); }
  static string L(string key, string fallback) => GuildUiLocalization.Localize(key, fallback);
  /// <summary>
  /// Elements that are missing or are not Labels are silently skipped.
  /// </summary>
  void Set(string name, string value) { if (Q(name) is Label label) label.text = value; }
  static void Visible(VisualElement element, bool show) { if (element != null) element.style.display = show ? DisplayStyle.Flex : DisplayStyle.None; }
  public void Show(GuildPanelController.GuildTab tab) {
    // Buffs has no view of its own; it opens the dashboard with section "buffs".
    string localSection = tab == GuildPanelController.GuildTab.Buffs ? "buffs" : null;
    if (localSection != null) tab = GuildPanelController.GuildTab.Dashboard;
    route = tab;
    signature = null;
    _warConfirmTarget = 0;
    followSelected = true;
    if (tab == GuildPanelController.GuildTab.Members) {
      MemberController?.OpenQuestMembers();
      if (MemberController?.QuestFilter == GuildMemberSortHelper.MembersOnlineFilter.OfflineOnly) {
        MemberController.SetQuestFilter(GuildMemberSortHelper.MembersOnlineFilter.All);
      }
    }
    // Actions opens "invite" when the player's role is above 1 and "ranks" otherwise. A missing
    // guild counts as role 0.
    section = tab == GuildPanelController.GuildTab.Dashboard
        ? localSection ?? "home"
        : tab == GuildPanelController.GuildTab.Actions
          ? (guildSource()?.PlayerGuildRole ?? 0) > 1 ? "invite" : "ranks"
          : tab == GuildPanelController.GuildTab.ModPanel
            ? "notice-edit"
          : tab.ToString().ToLowerInvariant();
    Render();
  }
  internal void RefreshTouchUnits() {
    // Exits early when neither the phone-floor state nor the touch size changed. Otherwise it
    // clears signature and resizes the pager.
    float next = controller.TouchTargetUnits(body);
    bool phone = MenuTextStyles.PhoneFloorOn(Root);
    bool floorChanged = Root.ClassListContains("gq-phone-floor") != phone;
    if (!floorChanged && Mathf.Approximately(next, touchUnits)) return;
    Root.EnableInClassList("gq-phone-floor", phone);
    touchUnits = next;
    signature = null;
    SizePager();
    // In phone mode each fixed control gets touch height and width. When the floor is switched
    // off, those inline sizes are cleared back to the stylesheet.
    if (phone || floorChanged) {
      foreach (var element in Root.Query().Where(IsFixedPhoneControl).ToList()) {
        if (phone) {
          Touch(element);
          element.style.minWidth = touchUnits;
        } else {
          element.style.minHeight = element.style.minWidth = element.style.height = StyleKeyword.Null;
        }
      }
      SizeMemberControls(phone);
      var help = Root.Q("panel-help")?.Q<Label>(null, "ll-panel-help-glyph");
      // The help glyph's font grows in proportion to touchUnits / MEMBER_ROW_HEIGHT and is rounded
      // up.
      if (help != null)
        help.style.fontSize = phone
          ? Mathf.Ceil(16f * touchUnits / MEMBER_ROW_HEIGHT)
          : StyleKeyword.Null;
    }
    var honorReminder = Root.Q<Toggle>("honor-reminder-toggle");
    if (honorReminder != null) honorReminder.style.minHeight = touchUnits;
    // The hidden panel only keeps its sizes here. Members rerender only when the phone floor
    // matters, and records only resize the death leaderboards.
    if (Root.resolvedStyle.display == DisplayStyle.None) return;
    if (IsMembers) { if (phone || floorChanged) RenderMemberSheet(true); return; }
    if (!IsRecords) { Render(); return; }
    if (route == GuildPanelController.GuildTab.RecentDeaths) SizeDeathLeaderboards();
  }
  /// <summary>
  /// &amp;&amp; binds tighter than ||. Matches single-line TextFields, plus Buttons that are the
  /// help or invite button, toggle pills, rich-text toolbar buttons, "modpanel-" buttons that also
  /// have ll-btn, honor board buttons, or the record pager.
  /// </summary>
  static bool IsFixedPhoneControl(VisualElement control)
    => control is TextField && !control.ClassListContains("form-input--multiline") || control is Button
       && (control.name == "panel-help"
         || control.name == "act-invite-by-name-btn"
         || control.ClassListContains("ll-toggle-pill")
         || control.ClassListContains("modpanel-richtext-toolbar__btn")
         || control.name?.StartsWith("modpanel-", StringComparison.Ordinal) == true
           && control.ClassListContains("ll-btn")
         || control.name?.StartsWith("Guild/HonorBoard/", StringComparison.Ordinal) == true
         || control.name == "Guild/RecordPrevious"
         || control.name == "Guild/RecordNext");
  /// <summary>
  /// Sets both the fixed and the minimum size so the Previous and Next buttons cannot shrink below
  /// the computed size.
  /// </summary>
  void SizePager() {
    // Keep Page between the controls at every scale: buttons take touch height
    // and no more than half the live contentRect beside its reserved text.
    float width = PagerWidth(touchUnits, Q("Aside").contentRect.width);
    foreach (string name in new[] { "Previous", "Next" }) {
      var button = Q(name).style;
      button.height = button.minHeight = touchUnits;
      button.width = button.minWidth = width;
    }
  }
  /// <summary>
  /// Uses the full touch size until the column has a measured width. After that, each button gets
  /// at most half of the width left beside PageLabelUnits, rounded down.
  /// </summary>
  internal static float PagerWidth(float touch, float columnWidth)
    => columnWidth > 0f ? Mathf.Min(touch, Mathf.Floor((columnWidth - PageLabelUnits) / 2f)) : touch;
  /// <summary>
  /// All rows fit on one page when they stack within the space. Otherwise one touch row plus 24
  /// units is held back. Example: 8 rows of 52 in 300 → (300-52-24)/52 = 4.3 → 4.
  /// </summary>
  internal static int ManagementCapacity(float available, float touch, int rowCount)
    => rowCount * touch <= available
      ? Math.Max(1, rowCount)
      : Math.Max(1, (int)((available - touch - 24f) / touch));
  void SizeRow(VisualElement row, int count, float chrome, float gap) {
    // Derive each visible game-card slot from integral body layout.
    float available = body.layout.height - chrome;
    // Example: body 400, chrome 100, count 3, gap 8 → floor(300/3 - 8) = 92. Heights never drop
    // below 50, and 50 is used while the body has no height yet.
    float capped = available > 0f ? Mathf.Max(50f, Mathf.Floor(available / count - gap)) : 50f;
    row.style.height = capped;
    row.style.minHeight = capped;
  }
  void CompactDetails() => Q("Details").AddToClassList("gq-compact");
  void OnBodyGeometryChanged() {
    // Changes under half a unit are ignored. The height is saved even when the current section
    // does not need a rerender.
    if (Mathf.Abs(body.layout.height - lastBodyHeight) < .5f) return;
    lastBodyHeight = body.layout.height;
    if ((section != "buffs" && section != "ranks") || IsMembers || IsRecords) return;
    signature = null;
    if (Root.resolvedStyle.display != DisplayStyle.None) Render();
  }
  void Touch(VisualElement element) {
    element.style.height = touchUnits;
    element.style.minHeight = touchUnits;
  }
  void Tick() {
    if (Root.resolvedStyle.display == DisplayStyle.None) return;
    if (IsMembers) UpdateMemberRefresh();
    TickWar();
    var guild = guildSource();
    int? records = controller.StatisticsTab?.RecordsRevision;
    int? achievements = controller.AchievementsTab?.RecordsRevision;
    int? honor = controller.HonorTab?.RecordsRevision;
    string orbs = TotemOrbSignature(guild);
    string eggs = GuildEggSignature(guild);
    // Unchanged inputs skip the expensive JSON snapshot. A null signature forces the rebuild
    // anyway.
    if (!snapshotInputs.Update(guild, records, achievements, honor, orbs, eggs) && signature != null) {
      return;
    }
    // Null revisions add nothing to the key, so absent tabs still produce a stable string.
    string next = (guild == null ? "" : JsonUtility.ToJson(new Snapshot(guild))) + ":" + records + ":" + achievements + ":" + honor + ":"
      + orbs + ":" + eggs;
    if (next == signature) return;
    signature = next;
    // Records refresh their retained content instead of rebuilding the whole panel, which keeps
    // their scroll state.
    if (IsRecords) { RefreshRetainedRecords(); return; }
    Render();
  }
  bool IsHome => route == GuildPanelController.GuildTab.Dashboard;
  bool IsHomeGroup => IsHome || route == GuildPanelController.GuildTab.Donations;
  bool IsMembers => route == GuildPanelController.GuildTab.Members;
  bool IsManagementList => !IsHomeGroup && !IsMembers && !IsRecords;
  bool IsRecords => route == GuildPanelController.GuildTab.Statistics || route == GuildPanelController.GuildTab.Achievements || route == GuildPanelController.GuildTab.Honor || route == GuildPanelController.GuildTab.RecentDeaths;
  void Render() {
    EnsureWarContext();
    RememberRecordsScroll();
    // The Donations route highlights the Home tab, and every route outside home, members and
    // records highlights Management.
    foreach (var button in new[] { "Home", "Members", "Management", "Records" }) Q(button).EnableInClassList("ll-tab-selected", button == (IsHomeGroup ? "Home" : IsMembers ? "Members" : IsRecords ? "Records" : "Management"));
    ((Button)Q("Home")).text = L("ui.guild.quest.home", "Home");
    ((Button)Q("Members")).text = L("ui.guild.tab.members", "Members");
    ((Button)Q("Management")).text = L("ui.guild.quest.management", "Management");
    ((Button)Q("Records")).text = L("ui.guild.quest.records", "Records");
    RestoreActions();
    Q("Details").RemoveFromClassList("gq-compact");
    Root.EnableInClassList("gq-members-mode", IsMembers);
    Root.EnableInClassList("gq-honor-mode", route == GuildPanelController.GuildTab.Honor);
    Root.EnableInClassList("gq-management-mode", IsManagementList);
    Visible(footer, !IsRecords);
    Visible(Q("Aside"), !IsMembers);
    Visible(Q("Details"), !IsMembers);
    Visible(Q("MemberSheet"), IsMembers);
    // The members sheet replaces the aside and details, so the list and body are not rebuilt for
    // that view.
    if (IsMembers) { RenderMemberSheet(false); return; }
    RenderList();
    // The war view keeps its body elements between renders.
    if (!IsWar) body.Clear();
    footer.Clear();
    if (IsHome) {
      Visible(body, true);
      Visible(legacy, false);
      RenderHome();
    } else if (IsRecords) RenderRecords(); else RenderManagement();
  }
  void RenderList() {
    var guild = guildSource();
    list.Clear(); rows.Clear();
    Set("ListTitle", IsHomeGroup ? L("ui.guild.panel.title", "Guild")
      : IsMembers ? L("ui.guild.tab.members", "Members")
      : IsRecords ? L("ui.guild.quest.records", "Records")
      : L("ui.guild.quest.management", "Management"));
    Visible(Q("ListCount"), IsMembers);
    Set("ListCount", IsMembers && guild != null ? $"{guild.PlayerGuildMembers} / {guild.PlayerGuildSize_v2}" : "");
    Set("ListFoot", guild == null ? "" : guild.PlayerGuildName + " · " + Role(guild.PlayerGuildRole.ToString()));
    // The eggs section replaces the home entries with its own list and its own paging.
    if (IsHome && section == "eggs") { RenderEggList(guild); return; }
    if (IsHomeGroup) {
      Entry("home", L("ui.guild.quest.guildhome", "Guild home"), L("ui.guild.quest.overview", "Notice, buffs and totems"), "guild_v3_hall", () => Home("home"));
      Entry("buffs", L("ui.guild.activebuffs", "Active buffs"), (guild?.guildBonuses.Count ?? 0).ToString(), "guild_v3_buffs", () => Home("buffs"));
      Entry("totems", L("ui.guild.quest.totems", "Totems"), AllTowns().Count.ToString(), "guild_v3_honor", () => Home("totems"));
      Entry("notice", L("ui.guild.quest.notice", "Guild notice"), L("ui.motd", "Message of the day"), "guild_v3_logs", () => Home("notice"));
      // The egg entry appears only with presentation enabled and guild role 3 or higher.
      if (ShowGuildEggPresentation && guild != null && guild.PlayerGuildRole >= 3) {
        Entry("eggs", L("ui.egg.title", "Guild egg"), L("ui.egg.entry", "Purchase and placement"), "guild_v3_hall", () => Home("eggs"));
      }
    } else if (IsRecords) RecordsEntries();
    else ManagementEntries(guild);
    RenderPages();
  }
  void Entry(string id, string title, string note, string icon, Action action) {
    var button = new Button(action) { name = "Guild/Row/" + id, tooltip = title + "\n" + note };
    button.AddToClassList("ll-btn");
    button.AddToClassList("ll-v3-button");
    button.AddToClassList("gq-button");
    button.AddToClassList("gq-row");
    // In members mode the highlight follows selectedName; elsewhere it follows the current
    // section.
    button.EnableInClassList("gq-selected", IsMembers ? id == selectedName : id == section);
    if (IsManagementList) Touch(button);
    button.Add(Icon(icon, "Guild/RowIcon"));
    var copy = new VisualElement();
    copy.AddToClassList("gq-grow");
    copy.Add(Text(title, "gq-row-title"));
    copy.Add(Text(note, "gq-row-note"));
    button.Add(copy);
    list.Add(button);
    rows.Add(button);
  }
  void RenderPages() {
    bool managementVisible = true;
    // Home groups hold 8 rows per page. Records and other non-management lists put every row on
    // one page.
    int capacity = IsHomeGroup ? 8 : Math.Max(1, rows.Count);
    if (IsManagementList) {
      var header = Q("ListTitle").parent;
      var footer = Q("ListFoot");
      float available = Q("Aside").contentRect.height
        - header.layout.height - header.resolvedStyle.marginTop - header.resolvedStyle.marginBottom
        - footer.layout.height - footer.resolvedStyle.marginTop - footer.resolvedStyle.marginBottom;
      managementVisible = available > 0f;
      // Bounds classes may be applied one frame after initial paint. When the
      // measured column is not real yet, retain the pre-bounds structural count.
      if (managementVisible) capacity = ManagementCapacity(available, touchUnits, rows.Count);
    }
    // Ceiling division with at least one page. Example: 10 rows at capacity 4 → 13/4 = 3 pages.
    int pageCount = Math.Max(1, (rows.Count + capacity - 1) / capacity);
    // The page jumps to the selected row only while following is on and the column has been
    // measured. Following stays on until a real measurement exists.
    int target = followSelected & managementVisible
      ? rows.FindIndex(row => row.ClassListContains("gq-selected")) : -1;
    if (target >= 0) page = target / capacity;
    if (managementVisible) followSelected = false;
    page = Mathf.Clamp(page, 0, pageCount - 1);
    // Row index / capacity gives the page each row belongs to, so only rows on the current page
    // stay visible.
    for (int index = 0; index < rows.Count; index++) Visible(rows[index], index / capacity == page);
    Visible(pages, pageCount > 1);
    Set("Page", $"{page + 1} / {pageCount}");
    ((Button)Q("Previous")).SetEnabled(page > 0);
    ((Button)Q("Next")).SetEnabled(page + 1 < pageCount);
  }
}
