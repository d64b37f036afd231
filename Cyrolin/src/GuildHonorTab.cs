/*
 * Drives the guild honor tab in UI Toolkit. It caches named elements under a content root,
 * localizes them, and renders a server summary: the honor token strip, personal counts, the
 * guild's weekly count, and three leaderboards. Init(root) caches and wires handlers once per
 * root. OnTabSelected asks the server for a summary, and the reply reaches ApplySummaryJson, then
 * ApplyView, which stores it in _currentView and renders it. A one-second scheduled tick and
 * header sort clicks later re-read that stored view. ShowConfirmDialog records a pending nickname,
 * and the OK button sends CmdGrantHonor for it only while the token is ready.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

public class GuildHonorTab : MonoBehaviour
{
    /// <summary>
    /// Weekly boards always render exactly this many rows: shorter lists are padded with
    /// placeholder rows and longer lists are cut off.
    /// </summary>
    private const int WEEKLY_ROW_COUNT  = 3;
    /// <summary>
    /// The monthly board is padded or cut to this many rows, e.g. 12 server rows show only the
    /// first 10 in current sort order.
    /// </summary>
    private const int MONTHLY_ROW_COUNT = 10;

    // ── UI refs (cached once) ────────────────────────────────────────
    private VisualElement _localizationRoot;
    private Label         _tabHeaderTitle;
    private Label         _tabHeaderSubtitle;

    private VisualElement _tokenStrip;
    private VisualElement _tokenIconSlot;
    private Label         _tokenStateValue;
    private Label         _tokenStripTitle;
    private Label         _tokenStripMeta;
    /// <summary>
    /// Clicking this button switches the panel to the Members tab through OpenMembersTab.
    /// </summary>
    private Button        _tokenStripHint;

    private Toggle        _reminderToggle;

    private VisualElement _kpiIconReceived;
    private VisualElement _kpiIconGiven;
    private VisualElement _kpiIconReceivedWeek;
    private Label         _kpiReceivedLifetimeLabel;
    private Label         _kpiGivenLifetimeLabel;
    private Label         _kpiReceivedWeekLabel;
    private Label         _kpiReceivedLifetime;
    private Label         _kpiGivenLifetime;
    private Label         _kpiReceivedWeek;
    private VisualElement _kpiBadgeReceivedLifetime;
    private VisualElement _kpiBadgeGivenLifetime;
    private VisualElement _kpiBadgeReceivedWeek;

    private Label         _guildWeekCount;
    private VisualElement _guildWeekBadge;
    private Label         _guildWeekSuffix;

    private VisualElement _boardWeeklyRecv;
    private VisualElement _boardWeeklyGiven;
    private VisualElement _boardMonthlyRecv;

    /// <summary>
    /// The modal and its parts are looked up from the topmost ancestor, not from the content root,
    /// so they can sit outside the tab's own tree.
    /// </summary>
    private VisualElement _confirmModal;
    private Label         _confirmTitle;
    private Label         _confirmBody;
    private Button        _confirmCancel;
    private Button        _confirmOk;

    /// <summary>
    /// Replaced by ApplyView and mutated in place by OnTokenStateChanged; every render, tick and
    /// sort click reads from it.
    /// </summary>
    private GuildHonorView _currentView;
    /// <summary>
    /// Paired with the view's serverTimeUtc, this gives the clock drift that TickCountdown adds to
    /// the countdown.
    /// </summary>
    private DateTime       _viewAppliedAtUtc; // utcNow at ApplyView() time

    /// <summary>Last view applied via ApplyView/ApplySummaryJson.</summary>
    internal GuildHonorView RecordsView => _currentView;

    /// <summary>Monotonic token bumped by ApplyView for render-cache invalidation — NOT a data timestamp.</summary>
    internal int RecordsRevision { get; private set; }

    /// <summary>
    /// Non-null only while a confirm dialog is showing for that nickname; HideConfirmModal clears
    /// it.
    /// </summary>
    private string          _pendingTargetNickname;
    private bool            _tabSelected;
    /// <summary>
    /// Created once per content root in Init. It is paused by OnDisable and SetPanelHidden(true),
    /// and resumed on revisits or SetPanelHidden(false).
    /// </summary>
    private IVisualElementScheduledItem _countdownSchedule;
    // Invoked with (ready, nextTickUtc)
    public event Action<bool, DateTime> OnHonorTokenStateChanged;

    /// <summary>Honor token ready flag — for the Members row gating overlay.</summary>
    public bool TokenReady => _currentView?.token.ready ?? false;

    /// <summary>Next token tick — drives the Members row countdown.</summary>
    public DateTime NextTickUtc =>
        _currentView?.token.nextTickUtc ?? DateTime.UtcNow.AddHours(4);

    /// <summary>
    /// Refreshing right away picks up mute changes made while disabled; before the first Init the
    /// toggle is still null, so Init refreshes it again.
    /// </summary>
    private void OnEnable()
    {
        // The toggle also lives on the Rules page — keep both in sync.
        UserConfigs.HonorNudgeMuteChanged += RefreshReminderToggle;
        RefreshReminderToggle();
    }

    private void OnDisable()
    {
        // The event is reached through the type name, so it outlives this component; unsubscribing
        // stops it from calling back into a disabled tab.
        UserConfigs.HonorNudgeMuteChanged -= RefreshReminderToggle;
        _tabSelected = false;
        // Stops the per-second countdown while disabled; nothing resumes it until Init runs again
        // or SetPanelHidden(false) is called.
        _countdownSchedule?.Pause();
    }

    // ─────────────────────────────────────────────────────────────
    // Public API
    // ─────────────────────────────────────────────────────────────

    public void Init(VisualElement contentRoot)
    {
        // A null root returns early and leaves all cached references from any earlier Init
        // untouched.
        if (contentRoot == null) { LogWarning("Init", "content_root_null"); return; }

        // True on the very first call, when the cached root is still null, and whenever a
        // different root is passed in.
        bool isFirstInit = _localizationRoot != contentRoot;
        _localizationRoot = contentRoot;
        // Caching runs on every call, so element references always point into the current root and
        // static texts are re-localized.
        CacheAndLocalizeElements(contentRoot);

        AssignHonorIcon(_tokenIconSlot, "guild_honor_token_ready");
        AssignHonorIcon(_kpiIconReceived, "guild_honor_received_v3");
        AssignHonorIcon(_kpiIconGiven, "guild_honor_given_v3");
        AssignHonorIcon(_kpiIconReceivedWeek, "guild_honor_received_v3");
        AssignHonorIcon(_kpiBadgeReceivedLifetime, "guild_honor_token_ready");
        AssignHonorIcon(_kpiBadgeGivenLifetime, "guild_honor_token_ready");
        AssignHonorIcon(_kpiBadgeReceivedWeek, "guild_honor_token_ready");
        AssignHonorIcon(_guildWeekBadge, "guild_honor_token_ready");

        // First init only: later visits with the same root must not stack handlers.
        if (isFirstInit)
        {
            BindReminderToggle(contentRoot);
            if (_tokenStripHint != null)
            {
                // Removing before adding keeps exactly one subscription, even if the same button
                // object is reached again.
                _tokenStripHint.clicked -= OpenMembersTab;
                _tokenStripHint.clicked += OpenMembersTab;
            }
            if (_confirmCancel != null)
            {
                _confirmCancel.clicked -= HideConfirmModal;
                _confirmCancel.clicked += HideConfirmModal;
            }
            if (_confirmOk != null)
            {
                _confirmOk.clicked -= OnConfirmOkClicked;
                _confirmOk.clicked += OnConfirmOkClicked;
            }

            // 1-second countdown tick — one ticker per root; later visits resume it.
            _countdownSchedule?.Pause();
            // The ticker fires every 1000 ms; any schedule from a previous root is paused before
            // it is replaced.
            _countdownSchedule = contentRoot.schedule.Execute(TickCountdown).Every(1000);

            // Column-header sorting — root-stable.
            WireSortableHeaders(contentRoot);
        }
        else
        {
            // Revisit — resume ticker and re-localize.
            _countdownSchedule?.Resume();
            // On a revisit the countdown text and sort arrows are redrawn, because
            // CacheAndLocalizeElements only covered the static labels.
            RefreshLanguage();
        }

        // Runs after BindReminderToggle so a freshly found toggle immediately shows the current
        // mute setting.
        RefreshReminderToggle();
        // Keep the confirm overlay hidden on (re)entry.
        if (_confirmModal != null)
            _confirmModal.style.display = DisplayStyle.None;
    }

    // Hidden panel just pauses the ticker.
    internal void SetPanelHidden(bool hidden)
    {
        // Only pauses or resumes the ticker; the rendered view and the cached elements stay as
        // they are.
        if (hidden) _countdownSchedule?.Pause();
        else _countdownSchedule?.Resume();
    }

    public void RefreshLanguage()
    {
        // Rebinds the token state label, "Ready" or "Next in …", through the current language.
        TickCountdown();

        if (_localizationRoot != null)
        {
            // The prefix order must match the state order in the next array, because index i pairs
            // a board's headers with its sort state.
            string[] boardPrefixes = { "honor-board-weekly-recv", "honor-board-weekly-given", "honor-board-monthly-recv" };
            BoardSortState[] states = { _sortWeeklyRecv, _sortWeeklyGiven, _sortMonthlyRecv };
            for (int i = 0; i < boardPrefixes.Length; i++)
            {
                // Each board's three headers get their arrows from that board's own sort state,
                // not from a shared one.
                UpdateBoardSortIndicators(
                    _localizationRoot.Q<Label>(boardPrefixes[i] + "-col-rank"),
                    _localizationRoot.Q<Label>(boardPrefixes[i] + "-col-name"),
                    _localizationRoot.Q<Label>(boardPrefixes[i] + "-col-count"),
                    states[i]);
            }
        }

        // Re-render an open confirm dialog in the new language.
        if (_pendingTargetNickname != null && _confirmModal != null
            && _confirmModal.style.display == DisplayStyle.Flex)
            ShowConfirmDialog(_pendingTargetNickname);
    }

    /// <summary>
    /// Only sends a request; the summary comes back later through the host calling
    /// ApplySummaryJson.
    /// </summary>
    public void OnTabSelected()
    {
        // Set before the guild lookup, so the flag stays true even if no request can be sent.
        _tabSelected = true;
        PlayerGuild playerGuild = GetLocalPlayerGuild();
        if (playerGuild == null)
        {
            LogWarning("OnTabSelected", "local_player_guild_null");
            return;
        }
        playerGuild.CmdRequestHonorTabSummary();
    }

    /// <summary>Called by the host to inject the Summary JSON received from the server.</summary>
    public void ApplySummaryJson(string json)
    {
        // Any exception from parsing or from rendering inside ApplyView is caught and logged, so
        // the tab keeps whatever had been drawn up to that point.
        try
        {
            GuildHonorView view = GuildHonorView.FromJson(json);
            if (view == null) { LogWarning("ApplySummaryJson", "parse_returned_null"); return; }
            ApplyView(view);
        }
        catch (Exception ex) { LogWarning("ApplySummaryJson", "parse_failed ex=" + ex.Message); }
    }

    // ─────────────────────────────────────────────────────────────
    // Apply Server Response
    // ─────────────────────────────────────────────────────────────

    public void ApplyView(GuildHonorView v)
    {
        // A null view changes nothing: the previous view, the revision and the timestamp all stay.
        if (v == null) { LogWarning("ApplyView", "view_null"); return; }
        _currentView = v;
        RecordsRevision++; // fresh server truth — render caches must not keep showing the previous one
        // Taken on the client clock at apply time; TickCountdown subtracts the view's
        // serverTimeUtc from it to get the drift.
        _viewAppliedAtUtc = DateTime.UtcNow;

        // Runs first; a token that is not ready also closes any open confirm dialog.
        ApplyTokenStrip(v.token);

        if (_kpiReceivedLifetime != null) _kpiReceivedLifetime.text = v.personal.receivedLifetime.ToString();
        if (_kpiGivenLifetime != null) _kpiGivenLifetime.text = v.personal.givenLifetime.ToString();
        if (_kpiReceivedWeek != null) _kpiReceivedWeek.text = v.personal.receivedThisWeek.ToString();

        if (_guildWeekCount != null) _guildWeekCount.text = v.guildHonorsThisWeek.ToString();
        // The suffix is bound through a resolver rather than given fixed text, so it is rebound on
        // every apply.
        if (_guildWeekSuffix != null)
            GuildUiLocalization.Bind(_guildWeekSuffix, () => GuildUiLocalization.Localize("ui.guild.honor.guildgavethisweek.suffix", "honors given this week"));

        // Row containers — updates replace the rows container's children, not the section.
        VisualElement weeklyRecvBody = null;
        // Each board's rows are found by the "honor-board__rows" class inside the board element;
        // sort clicks instead find rows by element name.
        VisualElement weeklyRecvCol = _boardWeeklyRecv;
        if (weeklyRecvCol != null)
            weeklyRecvBody = weeklyRecvCol.Q<VisualElement>(className: "honor-board__rows");

        VisualElement weeklyGivenBody = null;
        VisualElement weeklyGivenCol = _boardWeeklyGiven;
        if (weeklyGivenCol != null)
            weeklyGivenBody = weeklyGivenCol.Q<VisualElement>(className: "honor-board__rows");

        VisualElement monthlyRecvBody = null;
        VisualElement monthlyRecvCol = _boardMonthlyRecv;
        if (monthlyRecvCol != null)
            monthlyRecvBody = monthlyRecvCol.Q<VisualElement>(className: "honor-board__rows");

        // SortRows returns a sorted copy in the board's current sort state, so a fresh summary
        // keeps the user's chosen order and the view's lists keep server order.
        if (weeklyRecvBody != null)
            PopulateBoard(weeklyRecvBody, SortRows(v.weeklyTopRecipients, _sortWeeklyRecv), WEEKLY_ROW_COUNT, isMonthly: false);
        if (weeklyGivenBody != null)
            PopulateBoard(weeklyGivenBody, SortRows(v.weeklyTopGivers, _sortWeeklyGiven), WEEKLY_ROW_COUNT, isMonthly: false);
        if (monthlyRecvBody != null)
            PopulateBoard(monthlyRecvBody, SortRows(v.monthlyTopRecipients, _sortMonthlyRecv), MONTHLY_ROW_COUNT, isMonthly: true);

        // Raised after rendering, with the same ready flag and tick time the strip now shows.
        OnHonorTokenStateChanged?.Invoke(v.token.ready, v.token.nextTickUtc);
    }

    // ─────────────────────────────────────────────────────────────
    // Builder
    // ─────────────────────────────────────────────────────────────

    private void PopulateBoard(
        VisualElement rowsContainer,
        List<GuildHonorView.LeaderboardRow> rows,
        int           totalRowCount,
        bool          isMonthly)
    {
        // Clears the container and then always builds exactly totalRowCount rows, filling row i
        // from rows[i] only while i < rows.Count. Example: 2 weekly rows give two data rows and a
        // third placeholder row.
        GuildUiLocalization.Clear(rowsContainer);

        // Resolved once per board render and shared by every placeholder row.
        string emptyNick = GuildUiLocalization.Localize("ui.guild.honor.placeholder.empty", "—");

        for (int i = 0; i < totalRowCount; i++)
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("ll-grid__row");
            row.AddToClassList("honor-board__row");
            if (isMonthly) row.AddToClassList("honor-board__row--monthly");

            // Rows are indexed in sorted order, so after a name sort the first row may carry rank
            // 5: rank cells show the server's rank, not the row position.
            bool hasData = i < rows.Count;
            if (!hasData) row.AddToClassList("honor-board__row--placeholder");

            // Rank cell + medallion SVG (rank 1-3)
            VisualElement rankCell = new VisualElement();
            rankCell.AddToClassList("ll-grid__cell");
            rankCell.AddToClassList("ll-grid__cell--center");
            rankCell.AddToClassList("honor-col-rank");
            rankCell.AddToClassList("honor-board__rank-cell");

            VisualElement rankMedallion = new VisualElement();
            rankMedallion.AddToClassList("honor-rank-medallion");
            // The medallion ignores pointer picking, so clicks pass through the decoration to the
            // row.
            rankMedallion.pickingMode = PickingMode.Ignore;

            // The medallion follows the row's rank value. For example, the rank 1 row still gets
            // gold after an ascending count sort moves it to the bottom; other ranks and
            // placeholder rows hide it.
            string rankTextureName = hasData ? (rows[i].rank switch
            {
                1 => "guild_rank_gold",
                2 => "guild_rank_silver",
                3 => "guild_rank_bronze",
                _ => null
            }) : null;

            if (rankTextureName != null)
            {
                rankMedallion.style.display = DisplayStyle.Flex;
                // Rank names contain neither "received" nor "given", so all three map to the same
                // atlas sprite and differ only by the tint set in AssignHonorIcon (gold stays
                // white).
                AssignHonorIcon(rankMedallion, rankTextureName);
            }
            else
                rankMedallion.style.display = DisplayStyle.None;

            // Placeholder rank and count cells use a literal dash, while the placeholder nickname
            // uses the localized text.
            Label rankLabel = new Label { text = hasData ? rows[i].rank.ToString() : "—" };
            rankLabel.AddToClassList("honor-board__rank-label");

            rankCell.Add(rankMedallion);
            rankCell.Add(rankLabel);

            // Nickname cell
            Label nickname = new Label { text = hasData ? rows[i].nickname : emptyNick };
            nickname.AddToClassList("ll-grid__cell");
            nickname.AddToClassList("ll-grid__cell--strong");
            nickname.AddToClassList("honor-col-name");

            // Count cell + honor-v3 SVG
            VisualElement countCell = new VisualElement();
            countCell.AddToClassList("ll-grid__cell");
            countCell.AddToClassList("ll-grid__cell--right");
            countCell.AddToClassList("honor-col-count");
            countCell.AddToClassList("honor-board__count-cell");

            Label countLabel = new Label { text = hasData ? rows[i].count.ToString() : "—" };
            countLabel.AddToClassList("honor-board__count-label");

            VisualElement countBadge = new VisualElement();
            countBadge.AddToClassList("honor-count-badge");
            countBadge.pickingMode = PickingMode.Ignore;
            // Only data rows get the badge icon; placeholder badges stay empty.
            if (hasData) AssignHonorIcon(countBadge, "guild_honor_token_ready");

            countCell.Add(countLabel);
            countCell.Add(countBadge);

            // The cell order of rank, name and count has to match the three column headers that
            // the sort wiring uses.
            row.Add(rankCell);
            row.Add(nickname);
            row.Add(countCell);

            rowsContainer.Add(row);
        }
    }

    private void CacheAndLocalizeElements(VisualElement r)
    {
        // QSafe logs each missing element, and the tab carries on with a null reference for it.
        _tabHeaderTitle    = QSafe<Label>(r, "honor-tab-header-title");
        _tabHeaderSubtitle = QSafe<Label>(r, "honor-tab-header-subtitle");
        GuildUiLocalization.SetText(_tabHeaderTitle, "ui.guild.honor.tab.title", "Honor");
        GuildUiLocalization.SetText(_tabHeaderSubtitle, "ui.guild.honor.tab.subtitle", "Thank guildmates who carried fights, taught you something, or stayed up late healing. Spend tokens from the Members tab.");

        _tokenStrip          = QSafe<VisualElement>(r, "honor-token-strip");
        _tokenIconSlot       = QSafe<VisualElement>(r, "honor-token-icon");
        _tokenStateValue     = QSafe<Label>(r, "honor-token-state-value");
        _tokenStripTitle     = QSafe<Label>(r, "honor-token-strip-title");
        _tokenStripMeta      = QSafe<Label>(r, "honor-token-strip-meta");
        _tokenStripHint      = QSafe<Button>(r, "honor-token-strip-hint");
        GuildUiLocalization.SetText(_tokenStripTitle, "ui.guild.honor.tokenstrip.title", "Honor Token");
        GuildUiLocalization.SetText(_tokenStripMeta, "ui.guild.honor.tokenstrip.meta", "A new token regenerates every 4 hours.");
        GuildUiLocalization.SetText(_tokenStripHint, "ui.guild.honor.tokenstrip.hint", "Honor a guildmate from the Members tab →");

        // KPI cards, boards and the confirm modal are cached by helpers that share this same root.
        CacheKpiCardElements(r);

        _guildWeekCount      = QSafe<Label>(r, "honor-guild-week-count");
        _guildWeekBadge      = QSafe<VisualElement>(r, "honor-guild-week-badge");
        _guildWeekSuffix     = QSafe<Label>(r, "honor-guild-week-suffix");

        CacheBoardsAndHeaders(r);
        CacheConfirmModalElements(r);
    }

    private void CacheKpiCardElements(VisualElement r)
    {
        _kpiIconReceived     = QSafe<VisualElement>(r, "honor-kpi-icon-received");
        _kpiIconGiven        = QSafe<VisualElement>(r, "honor-kpi-icon-given");
        _kpiIconReceivedWeek = QSafe<VisualElement>(r, "honor-kpi-icon-received-week");
        _kpiBadgeReceivedLifetime = QSafe<VisualElement>(r, "honor-kpi-badge-received-lifetime");
        _kpiBadgeGivenLifetime    = QSafe<VisualElement>(r, "honor-kpi-badge-given-lifetime");
        _kpiBadgeReceivedWeek     = QSafe<VisualElement>(r, "honor-kpi-badge-received-week");

        _kpiReceivedLifetime = QSafe<Label>(r, "honor-kpi-received-lifetime");
        _kpiGivenLifetime    = QSafe<Label>(r, "honor-kpi-given-lifetime");
        _kpiReceivedWeek     = QSafe<Label>(r, "honor-kpi-received-week");
        _kpiReceivedLifetimeLabel = QSafe<Label>(r, "honor-kpi-received-lifetime-label");
        _kpiGivenLifetimeLabel    = QSafe<Label>(r, "honor-kpi-given-lifetime-label");
        _kpiReceivedWeekLabel     = QSafe<Label>(r, "honor-kpi-received-week-label");
        GuildUiLocalization.SetText(_kpiReceivedLifetimeLabel, "ui.guild.honor.personal.received", "Honor received");
        GuildUiLocalization.SetText(_kpiGivenLifetimeLabel, "ui.guild.honor.personal.given", "Honor given");
        GuildUiLocalization.SetText(_kpiReceivedWeekLabel, "ui.guild.honor.personal.thisweek", "Received this week");
    }

    private void CacheBoardsAndHeaders(VisualElement r)
    {
        // Unlike QSafe, a plain Q here logs nothing for a missing board; ApplyView skips null
        // boards.
        _boardWeeklyRecv     = r.Q<VisualElement>("honor-board-weekly-recv");
        _boardWeeklyGiven    = r.Q<VisualElement>("honor-board-weekly-given");
        _boardMonthlyRecv    = r.Q<VisualElement>("honor-board-monthly-recv");

        // Board titles and column headers.
        SetColHeader(r, "honor-board-weekly-recv-title", "ui.guild.honor.weeklytop3.title", "Top honored · this week");
        SetColHeader(r, "honor-board-weekly-given-title", "ui.guild.honor.weeklytopgivers.title", "Top honor givers · this week");
        SetColHeader(r, "honor-board-monthly-recv-title", "ui.guild.honor.monthlytop.title", "Top honored · this month");

        // All three boards reuse the same localization keys for their column headers.
        SetColHeader(r, "honor-board-weekly-recv-col-rank", "ui.guild.honor.col.rank", "#");
        SetColHeader(r, "honor-board-weekly-recv-col-name", "ui.guild.honor.col.name", "Player");
        SetColHeader(r, "honor-board-weekly-recv-col-count", "ui.guild.honor.col.count", "Honors");
        SetColHeader(r, "honor-board-weekly-given-col-rank", "ui.guild.honor.col.rank", "#");
        SetColHeader(r, "honor-board-weekly-given-col-name", "ui.guild.honor.col.name", "Player");
        SetColHeader(r, "honor-board-weekly-given-col-count", "ui.guild.honor.col.count", "Honors");
        SetColHeader(r, "honor-board-monthly-recv-col-rank", "ui.guild.honor.col.rank", "#");
        SetColHeader(r, "honor-board-monthly-recv-col-name", "ui.guild.honor.col.name", "Player");
        SetColHeader(r, "honor-board-monthly-recv-col-count", "ui.guild.honor.col.count", "Honors");
    }

    private void CacheConfirmModalElements(VisualElement r)
    {
        // Init has already rejected a null root, so the walk starts from a real element and stops
        // at the topmost ancestor.
        VisualElement root = r;
        while (root.parent != null) root = root.parent; // modal sits at content root

        _confirmModal        = QSafe<VisualElement>(root, "honor-confirm-modal");
        _confirmTitle        = QSafe<Label>(root, "honor-confirm-title");
        _confirmBody         = QSafe<Label>(root, "honor-confirm-body");
        _confirmCancel       = QSafe<Button>(root, "honor-confirm-cancel");
        _confirmOk           = QSafe<Button>(root, "honor-confirm-ok");
    }

    // ─────────────────────────────────────────────────────────────
    // Board column sorting
    // ─────────────────────────────────────────────────────────────

    // One independent sort state per board.
    private enum HonorBoardSortColumn { Rank, Name, Count }

    /// <summary>
    /// Each board owns one of these, mutated in place by header clicks; the column starts as Rank
    /// (the enum's first value) and dir starts at its enum's default.
    /// </summary>
    private class BoardSortState
    {
        public HonorBoardSortColumn column;
        public LLGridSort.Dir dir;
    }

    /// <summary>
    /// Readonly references captured by the header click closures and by RefreshLanguage, so
    /// in-place changes are seen by both.
    /// </summary>
    private readonly BoardSortState _sortWeeklyRecv  = new BoardSortState();
    private readonly BoardSortState _sortWeeklyGiven = new BoardSortState();
    private readonly BoardSortState _sortMonthlyRecv = new BoardSortState();

    /// <summary>
    /// The row getters are lambdas that read _currentView at click time, so a click after a newer
    /// ApplyView sorts the newest data.
    /// </summary>
    private void WireSortableHeaders(VisualElement contentRoot)
    {
        WireBoardSort(contentRoot, "honor-board-weekly-recv",
            _sortWeeklyRecv, () => _currentView?.weeklyTopRecipients, WEEKLY_ROW_COUNT, isMonthly: false);
        WireBoardSort(contentRoot, "honor-board-weekly-given",
            _sortWeeklyGiven, () => _currentView?.weeklyTopGivers, WEEKLY_ROW_COUNT, isMonthly: false);
        WireBoardSort(contentRoot, "honor-board-monthly-recv",
            _sortMonthlyRecv, () => _currentView?.monthlyTopRecipients, MONTHLY_ROW_COUNT, isMonthly: true);
    }

    /// <summary>
    /// Name sorts start ascending (A to Z); Rank and Count start descending.
    /// </summary>
    private static LLGridSort.Dir DefaultDirFor(HonorBoardSortColumn col) =>
        col == HonorBoardSortColumn.Name ? LLGridSort.Dir.Asc : LLGridSort.Dir.Desc;

    private void WireBoardSort(
        VisualElement root, string boardPrefix, BoardSortState state,
        Func<List<GuildHonorView.LeaderboardRow>> rowsGetter, int totalRowCount, bool isMonthly)
    {
        Label rankHeader  = root.Q<Label>(boardPrefix + "-col-rank");
        Label nameHeader  = root.Q<Label>(boardPrefix + "-col-name");
        Label countHeader = root.Q<Label>(boardPrefix + "-col-count");
        // Found by name, e.g. "honor-board-weekly-recv__rows"; if it is missing the method returns
        // before any header gets a click handler or an initial arrow.
        VisualElement rowsContainer = root.Q<VisualElement>(boardPrefix + "__rows");
        if (rowsContainer == null) return; // no rows container → headers stay inert

        LLGridSort.WireClick(rankHeader,  OnHeaderClicked(HonorBoardSortColumn.Rank));
        LLGridSort.WireClick(nameHeader,  OnHeaderClicked(HonorBoardSortColumn.Name));
        LLGridSort.WireClick(countHeader, OnHeaderClicked(HonorBoardSortColumn.Count));
        UpdateBoardSortIndicators(rankHeader, nameHeader, countHeader, state);

        // This local function builds one handler per column, each capturing that column plus this
        // board's headers, state and rows container.
        EventCallback<ClickEvent> OnHeaderClicked(HonorBoardSortColumn col) => _ =>
        {
            // Clicking the active column flips its direction; clicking another column switches to
            // it with its default direction. Example: Rank Desc, click Count gives Count Desc,
            // click Count again gives Count Asc.
            if (state.column == col)
                state.dir = state.dir == LLGridSort.Dir.Desc ? LLGridSort.Dir.Asc : LLGridSort.Dir.Desc;
            else
            {
                state.column = col;
                state.dir = DefaultDirFor(col);
            }

            UpdateBoardSortIndicators(rankHeader, nameHeader, countHeader, state);

            List<GuildHonorView.LeaderboardRow> rows = rowsGetter?.Invoke();
            // Before any summary has arrived the getter yields null, so only the arrows change.
            if (rows == null) return; // click with no summary → header flip only
            // Re-renders just this board from a fresh sorted copy; the other boards stay as they
            // are.
            PopulateBoard(rowsContainer, SortRows(rows, state), totalRowCount, isMonthly);
        };
    }

    private static void UpdateBoardSortIndicators(
        Label rank, Label name, Label count, BoardSortState state)
    {
        // Exactly one header is marked active, and all three receive the same direction value.
        LLGridSort.SetIndicator(rank,  state.column == HonorBoardSortColumn.Rank,  state.dir);
        LLGridSort.SetIndicator(name,  state.column == HonorBoardSortColumn.Name,  state.dir);
        LLGridSort.SetIndicator(count, state.column == HonorBoardSortColumn.Count, state.dir);
    }

    private static List<GuildHonorView.LeaderboardRow> SortRows(
        List<GuildHonorView.LeaderboardRow> rows, BoardSortState state)
    {
        // Sorting a copy leaves the view's list in server order for other boards and later clicks.
        var sorted = new List<GuildHonorView.LeaderboardRow>(rows); // copy before sorting
        // List.Sort is not stable, so rows with equal keys, such as equal counts, may come out in
        // either order.
        sorted.Sort((a, b) =>
        {
            // Names compare ordinal and case-insensitive; rank and count compare as numbers.
            int cmp = state.column switch
            {
                HonorBoardSortColumn.Rank  => a.rank.CompareTo(b.rank),
                HonorBoardSortColumn.Name  => string.Compare(a.nickname, b.nickname, StringComparison.OrdinalIgnoreCase),
                HonorBoardSortColumn.Count => a.count.CompareTo(b.count),
                _ => 0,
            };
            // Descending negates the result. Example: counts 5, 9, 2 sorted Count Desc give 9, 5,
            // 2.
            return state.dir == LLGridSort.Dir.Desc ? -cmp : cmp;
        });
        return sorted;
    }

    // ─────────────────────────────────────────────────────────────
    // Honor token strip
    // ─────────────────────────────────────────────────────────────

    public void OnTokenStateChanged(bool ready, DateTime nextTickUtc)
    {
        // Token updates that arrive before any summary are dropped, because there is no view to
        // hold them.
        if (_currentView == null) return;

        // Writes into the stored view without bumping RecordsRevision, so later ticks and renders
        // see the new token state.
        _currentView.token.ready = ready;
        _currentView.token.nextTickUtc = nextTickUtc;
        ApplyTokenStrip(_currentView.token);
        OnHonorTokenStateChanged?.Invoke(ready, nextTickUtc);
    }

    private void ApplyTokenStrip(GuildHonorView.TokenState token)
    {
        // Runs before the strip null check, so a token that is not ready always closes the dialog
        // and clears the pending nickname.
        if (!token.ready) HideConfirmModal();

        if (_tokenStrip == null) return;

        // The two modifier classes are swapped, so the strip carries exactly one of them.
        if (token.ready)
        {
            _tokenStrip.RemoveFromClassList("honor-token-strip--cooling");
            _tokenStrip.AddToClassList("honor-token-strip--ready");
            AssignHonorIcon(_tokenIconSlot, "guild_honor_token_ready");
        }
        else
        {
            _tokenStrip.RemoveFromClassList("honor-token-strip--ready");
            _tokenStrip.AddToClassList("honor-token-strip--cooling");
            AssignHonorIcon(_tokenIconSlot, "guild_honor_token_cooling");
        }
    }

    // Recomputed every 1 s from absolute nextTickUtc — accuracy doesn't depend on cadence.
    // Re-localizable: the bound resolvers reevaluate on RefreshLanguage().
    private void TickCountdown()
    {
        // Without a label or a view there is nothing to show; the first ApplyView followed by a
        // tick fills it in.
        if (_tokenStateValue == null || _currentView == null) return;

        // A ready token shows "Ready" and skips the countdown math.
        if (_currentView.token.ready)
        {
            GuildUiLocalization.Bind(_tokenStateValue, () => GuildUiLocalization.Localize("ui.guild.honor.tokenready", "Ready"));
            return;
        }

        // Client clock at apply time minus server clock in the reply. Example: server 12:00:00,
        // applied at 12:00:05 gives +5 s; with nextTickUtc 13:00:00 and client now 12:30:05,
        // remaining is 29:55 + 5 s = 30:00.
        TimeSpan drift = _viewAppliedAtUtc - _currentView.serverTimeUtc;
        TimeSpan remaining = (_currentView.token.nextTickUtc - DateTime.UtcNow) + drift;
        // Clamped, so the label holds at 00:00:00 until a new token state arrives.
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;

        // Gives two-digit hours, minutes and seconds, e.g. 1 h 5 min 9 s becomes 01:05:09.
        string formatted = remaining.ToString(@"hh\:mm\:ss");
        // The closure captures the already formatted time, so re-localizing between ticks changes
        // only the surrounding words.
        GuildUiLocalization.Bind(_tokenStateValue, () => GuildUiLocalization.LocalizeFormat(
            "ui.guild.honor.nextin", "Next in {0}", formatted));
    }

    // ─────────────────────────────────────────────────────────────
    // Confirmation modal
    // ─────────────────────────────────────────────────────────────

    /// <summary>Member row honored from Members tab.</summary>
    public void ShowConfirmDialog(string targetNickname)
    {
        // With no ready token the dialog is closed instead of opened, which also clears any
        // pending nickname.
        if (!TokenReady)
        {
            HideConfirmModal();
            return;
        }

        _pendingTargetNickname = targetNickname;

        // Both texts are bound with the nickname captured, so RefreshLanguage can re-run this
        // method to redraw an open dialog.
        if (_confirmTitle != null)
            GuildUiLocalization.Bind(_confirmTitle, () => GuildUiLocalization.LocalizeFormat("ui.guild.honor.confirm.title", "Honor {0}?", targetNickname));
        if (_confirmBody != null)
            GuildUiLocalization.Bind(_confirmBody, () => GuildUiLocalization.LocalizeFormat(
                "ui.guild.honor.confirm.body", "Spend your Honor token to thank {0}. This cannot be undone.", targetNickname));
        GuildUiLocalization.SetText(_confirmOk, "ui.guild.honor.confirm.ok", "Honor");
        GuildUiLocalization.SetText(_confirmCancel, "ui.guild.honor.confirm.cancel", "Cancel");

        if (_confirmModal != null)
            _confirmModal.style.display = DisplayStyle.Flex;
    }

    private void OnConfirmOkClicked()
    {
        // Re-checked on OK because the token can stop being ready after the dialog opened.
        if (!TokenReady)
        {
            HideConfirmModal();
            return;
        }

        PlayerGuild playerGuild = GetLocalPlayerGuild();
        // The grant is sent only with a local guild component and a non-empty nickname; the dialog
        // closes in every case.
        if (playerGuild != null && !string.IsNullOrEmpty(_pendingTargetNickname))
            playerGuild.CmdGrantHonor(_pendingTargetNickname);

        HideConfirmModal();
    }

    private void OpenMembersTab()
    {
        // Looks for the panel controller on the same GameObject and does nothing if none is found.
        GuildPanelController ctrl = GetComponent<GuildPanelController>();
        ctrl?.SwitchTab(GuildPanelController.GuildTab.Members);
    }

    private void HideConfirmModal()
    {
        if (_confirmModal != null)
            _confirmModal.style.display = DisplayStyle.None;
        _pendingTargetNickname = null;
    }

    // ─────────────────────────────────────────────────────────────
    // Honor reminder toggle
    // ─────────────────────────────────────────────────────────────

    private void BindReminderToggle(VisualElement contentRoot)
    {
        // Removes the callback from any previous toggle before replacing it, so a re-init with a
        // new root does not leave the old one wired.
        if (_reminderToggle != null)
            _reminderToggle.UnregisterValueChangedCallback(OnReminderToggleChanged);
        _reminderToggle = QSafe<Toggle>(contentRoot, "honor-reminder-toggle");
        if (_reminderToggle == null) return;

        _reminderToggle.RegisterValueChangedCallback(OnReminderToggleChanged);
        // The caption label is found by the Toggle text USS class and shows two localized lines:
        // caption, then note.
        GuildUiLocalization.Bind(_reminderToggle.Q<Label>(null, Toggle.textUssClassName),
            () => GuildUiLocalization.Localize("ui.guild.honor.reminder.caption", "Honor reminders")
                  + "\n"
                  + GuildUiLocalization.Localize("ui.guild.honor.reminder.note", "Show a chat notice when a token is ready."));
    }

    private static void OnReminderToggleChanged(ChangeEvent<bool> evt)
    {
        // A checked toggle means reminders are on, so muted is stored as the inverse of the new
        // value.
        UserConfigs.SetHonorNudgeMuted(!evt.newValue);
    }

    private void RefreshReminderToggle()
    {
        // Setting without notify keeps syncing from config from firing OnReminderToggleChanged and
        // writing the value back.
        _reminderToggle?.SetValueWithoutNotify(!UserConfigs.HonorNudgeMuted);
    }

    // ─────────────────────────────────────────────────────────────
    // Mirror dispatch
    // ─────────────────────────────────────────────────────────────

    private PlayerGuild GetLocalPlayerGuild()
    {
        // Returns null before the local player exists, or if it lacks PlayerGeneral; callers skip
        // their command in that case.
        NetworkIdentity localPlayer = NetworkClient.localPlayer;
        if (localPlayer == null) return null;

        PlayerGeneral player = localPlayer.GetComponent<PlayerGeneral>();
        return player != null ? player.PlayerGuild : null;
    }

    // ─────────────────────────────────────────────────────────────
    // Sprite helper + shared utils
    // ─────────────────────────────────────────────────────────────
    private static readonly HashSet<string> _warnedHonorIcons = new HashSet<string>();

    private void AssignHonorIcon(VisualElement slot, string spriteName)
    {
        if (slot == null) return;
        list_of_resourcesDB db = list_of_resourcesDB.instance;
        if (db == null)
        {
            AtlasIcon.Set(slot, null, fallback: true);
            // The set is static, so each missing name is warned about once across all instances,
            // not once per tab.
            if (_warnedHonorIcons.Add(spriteName))
                LogWarning("AssignHonorIcon", "honor_icon_missing name=" + spriteName + " reason=db_null");
            return;
        }

        // Names with "received" or "given" map to their own atlas sprites and every other name
        // maps to one shared sprite. Example: "guild_honor_token_cooling" resolves to the same
        // sprite as "guild_honor_token_ready".
        string atlasSpriteName = spriteName.Contains("received") ? "guild_honor_received_v3" : (spriteName.Contains("given") ? "guild_honor_given_v3" : "guild_v3_honor");
        Sprite sprite = db.getSpriteFromAllAtlas(atlasSpriteName);
        if (sprite == null)
        {
            AtlasIcon.Set(slot, null, fallback: true);
            if (_warnedHonorIcons.Add(spriteName))
                LogWarning("AssignHonorIcon", "honor_icon_missing name=" + atlasSpriteName);
            return;
        }

        AtlasIcon.Set(slot, sprite, fallback: true);
        // Tint follows the requested name: silver gets a cool grey-blue, bronze a brown, and
        // everything else, gold included, white.
        slot.style.unityBackgroundImageTintColor = spriteName.Contains("silver") ? new Color(0.75f, 0.82f, 0.90f, 1f) :
                                                   spriteName.Contains("bronze") ? new Color(0.72f, 0.48f, 0.29f, 1f) :
                                                   Color.white;
    }

    private static T QSafe<T>(VisualElement root, string name) where T : VisualElement
    {
        // A null root yields null and logs the same missing-element warning as a missing name.
        T element = root?.Q<T>(name);
        if (element == null) Debug.LogWarning("[WARNING][GuildHonorTab][QSafe] missing_element name=" + name);
        return element;
    }

    // Column header label; a missing element is a quiet no-op.
    private static void SetColHeader(VisualElement root, string elementName, string locKey, string fallback)
    {
        // Unlike QSafe, a missing root or label logs nothing and skips the text.
        Label label = root != null
            ? root.Q<Label>(elementName)
            : null;
        if (label != null) GuildUiLocalization.SetText(label, locKey, fallback);
    }

    /// <summary>
    /// Warnings carry the scene name, class and method so they can be filtered per scene.
    /// </summary>
    private void LogWarning(string method, string msg) =>
        Debug.LogWarning("[WARNING][" + gameObject.scene.name +
                         "][GuildHonorTab][" + method + "] " + msg);
}
