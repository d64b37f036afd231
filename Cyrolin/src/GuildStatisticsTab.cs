/*
 * Drives the guild statistics tab: it binds UI Toolkit elements under one content root, sends
 * Mirror commands through the local player's PlayerGuild for an overview bundle, a member table
 * and one member's detail history, and turns each JSON reply into a GuildStatisticsView. Refresh
 * then paints that view onto a viewer card, a KPI strip, a leaderboard, a member table and three
 * modal sheets. Replies are cached per selection for 30 seconds. A 2-second per-kind client
 * throttle and an in-flight counter lock the period pills and run a spinner with a 5-second safety
 * timeout. Init must run first to query elements and wire handlers, and OnEnable or
 * BeginActiveSession then builds a fresh view and requests data. Sorting, search and the
 * zero-donor filter work locally on copies of the view's lists, so changing them sends nothing to
 * the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using Mirror;

/// <summary>Statistics sub-tab in the guild panel self UI page.</summary>
public class GuildStatisticsTab : MonoBehaviour
{
    // ─── Fields ────────────────────────────────────────────────────────────
    private float _requestCooldownUntil;
    /// <summary>
    /// Seconds DetailSpinnerSafetyRoutine waits before it force-hides the detail spinner when no
    /// matching detail reply has arrived. The wait uses WaitForSeconds, which runs on scaled time,
    /// while the routine's log measures the elapsed time with unscaled time.
    /// </summary>
    private const float DETAIL_SPINNER_SAFETY_SECONDS = 5f;

    /// <summary>
    /// Root for every element query, set by Init. While it is null, Init, OnEnable,
    /// BeginActiveSession and RefreshLanguage return early.
    /// </summary>
    private VisualElement _contentRoot;
    /// <summary>
    /// Root that the control handlers were last wired to. Init compares it with the new root and
    /// runs the Setup* methods only when the root differs, because those methods add handlers with
    /// += and calling them again on the same buttons would make each click run twice.
    /// </summary>
    private VisualElement _boundControlsRoot;
    private Button _periodDay, _periodWeek, _periodMonth, _period3m, _periodAll;
    private Button _currencyGold, _currencyGems;
    private Label _updatedLabel;

    // ── Surface 1: Viewer card ─────────────────────────────────────────────
    private Label _youTitle, _youDonationsLabel, _youDonations;
    private VisualElement _youDonationsIcon;
    private Label _youRankLabel, _youRank;
    private Label _youCountLabel, _youCount;
    private Label _youLastLabel, _youLast;
    private VisualElement _youLastIcon;
    private Label _youLastMeta;

    // ── Surface 2: KPI strip ──────────────────────────────────────────────
    private Label _kpiTotalLabel, _kpiTotal;
    private VisualElement _kpiTotalIcon;
    private Label _kpiTotalMeta;
    private Label _kpiDonorsLabel, _kpiDonors;
    private VisualElement _kpiDonorsFill;
    private Label _kpiDonorsMeta;
    private Label _kpiAverageLabel, _kpiAverage;
    private VisualElement _kpiAverageIcon;
    private Label _kpiAverageNote;
    private Label _kpiLargestLabel, _kpiLargest;
    private VisualElement _kpiLargestIcon;
    private Label _kpiLargestBy;

    // ── Surface 3: Leaderboard ────────────────────────────────────────────
    private Label _leaderboardTitle;
    private ListView _leaderboardList;
    private Label _leaderboardOverflow;
    private Button _showallBtn;
    /// <summary>
    /// Items source for the leaderboard ListView. It is a copy of _view.Leaderboard, so sorting
    /// reorders this list and leaves the view's list in server order.
    /// </summary>
    private readonly List<GuildStatisticsView.DonorRow> _lbRows = new();

    // ── Surface 4: Member table ───────────────────────────────────────────
    private LeaderboardSortField _lbSortField = LeaderboardSortField.Rank;
    private LLGridSort.Dir _lbSortDir = LLGridSort.Dir.Asc;
    private LeaderboardSortField _arSortField = LeaderboardSortField.Rank;
    private LLGridSort.Dir _arSortDir = LLGridSort.Dir.Asc;
    private EventsSortField _evSortField = EventsSortField.Time;
    private LLGridSort.Dir _evSortDir = LLGridSort.Dir.Desc;
    private DetailSortField _dhSortField = DetailSortField.Date;
    private LLGridSort.Dir _dhSortDir = LLGridSort.Dir.Desc;
    /// <summary>
    /// The dispatch times start at -999 so that the first request of each kind is never throttled.
    /// For example, at unscaledTime 0.5 the gap is 0.5 + 999 = 999.5 seconds, far above the
    /// 2-second limit.
    /// </summary>
    private float _lastOverviewDispatchTime = -999f;
    private float _lastTableDispatchTime = -999f;
    private Label _tableTitleLabel;
    /// <summary>
    /// Month is the initial period. Period and currency buttons change this field directly. The
    /// view's SelectedPeriod is copied from it only when LoadView builds a new view.
    /// </summary>
    private GuildStatisticsView.Period _period = GuildStatisticsView.Period.Month;
    private Button _hideZeroToggle;
    private TextField _searchInput;
    /// <summary>
    /// Substring that member names must contain, compared without case. Each change rebuilds the
    /// table rows locally.
    /// </summary>
    private string _searchFilter = string.Empty;
    private Label _tableColGold, _tableColGems;
    private ListView _tableList;
    private Label _tableFooter;
    private Button _showEventsBtn;
    /// <summary>
    /// Items source for the member table. RebuildTableRows refills it from _view.AllMembers after
    /// the zero filter and search are applied, and then sorts it.
    /// </summary>
    private readonly List<GuildStatisticsView.MemberRow> _tableRows = new();
    /// <summary>
    /// Items source for the detail history. Other code assigns new instances to this field instead
    /// of clearing it, so SortDetailRows reassigns itemsSource every time to keep the ListView on
    /// the current list.
    /// </summary>
    private List<GuildStatisticsView.DonationEvent> _detailEvents = new();
    /// <summary>
    /// Rows of the all-roster sheet: the leaderboard rows followed by the member-table rows whose
    /// names are not already present.
    /// </summary>
    private readonly List<GuildStatisticsView.DonorRow> _rosterRows = new();
    /// <summary>
    /// Copy of _view.RecentDonations for the events sheet, so sorting it leaves the view's list in
    /// order.
    /// </summary>
    private List<GuildStatisticsView.DonationFeedEvent> _feedEvents = new();

    // ── Empty state ───────────────────────────────────────────────────────
    private VisualElement _emptyRoot;
    private Button _emptyViewAlltimeBtn;
    private Button _emptyDonateBtn;

    private VisualElement _detailSheet;
    private Label _detailName, _detailSince;
    private Label _detailTotalsGold;
    private VisualElement _detailGoldIcon;
    private Label _detailTotalsGems;
    private VisualElement _detailGemsIcon;
    private Label _detailTotalsCount;
    private Label _detailHistoryTitle, _detailHistoryBanner;
    private ListView _detailHistoryList;
    private Button _detailCloseBtn;
    private VisualElement _detailSpinner;
    private VisualElement _detailSpinnerIcon;
    /// <summary>
    /// Scheduled rotation for the detail spinner icon. It is paused and replaced on every show, so
    /// two rotations never run together.
    /// </summary>
    private IVisualElementScheduledItem _detailSpinnerSchedule;
    private float _detailSpinnerRotateDeg;
    /// <summary>
    /// Handle of the running DetailSpinnerSafetyRoutine, or null. StopDetailSpinnerSafety uses it
    /// to cancel the routine.
    /// </summary>
    private Coroutine _detailSpinnerSafetyTimeout;
    /// <summary>
    /// Donor whose detail sheet is open. ApplyMemberDetailJson compares its AccountId with the
    /// reply's id, and CloseDetailSheet sets it to null so late replies are dropped.
    /// </summary>
    private GuildStatisticsView.DonorRow _currentDetailDonor;

    // ── Modal: All Roster sheet ───────────────────────────────────────────
    private VisualElement _allrosterSheet;
    private Label _allrosterTitle;
    private ListView _allrosterList;
    private Button _allrosterCloseBtn;

    // ── Modal: Events sheet ───────────────────────────────────────────────
    private VisualElement _eventsSheet;
    private Label _eventsTitle;
    private ListView _eventsList;
    private Button _eventsCloseBtn;

    // ── Loading spinner ───────────────────────────────────────────────────
    private VisualElement _spinner;
    private VisualElement _spinnerIcon;
    private Label _spinnerLabel;
    private VisualElement _youCardRoot;
    private VisualElement _kpiGridRoot;
    private VisualElement _leaderboardCardRoot;
    private VisualElement _tableCardRoot;
    /// <summary>
    /// Number of overview and table commands still waiting for a reply. RequestServerData raises it
    /// once per command sent. Each ApplyOverviewJson or ApplyMemberTableJson call lowers it,
    /// clamped at zero, and SpinnerSafetyRoutine resets it. A value above zero means loading and
    /// locks the period pills. Detail requests are not counted.
    /// </summary>
    private int _inflightCmdCount;
    private IVisualElementScheduledItem _spinnerRotateSchedule;
    private Coroutine _spinnerSafetyTimeout;
    private float _spinnerRotateDeg;
    /// <summary>
    /// Repeating schedule that updates the cooldown label every 250 ms while the period pills are
    /// locked. It is null while the pills are unlocked.
    /// </summary>
    private IVisualElementScheduledItem _pillLockCountdownSchedule;
    private Label _periodCooldownLabel;

    // ── State ─────────────────────────────────────────────────────────────
    private const float CLIENT_DISPATCH_RATE_LIMIT_SECS = 2f;
    private GuildStatisticsView _view;
    private GuildStatisticsView.Currency _currency;
    /// <summary>
    /// Member-table filter. It starts at All, and each click on the toggle moves it to the next
    /// state of All, Hide and Only.
    /// </summary>
    private ZeroFilter _zeroFilter;
    private TableSortField _sortField;
    private LLGridSort.Dir _sortDir;
    /// <summary>
    /// True once BeginActiveSession has built a view and requested data. OnDisable, ForceRebind and
    /// an inactive ClearCache reset it so that the next activation starts over.
    /// </summary>
    private bool _sessionStarted;
    /// <summary>
    /// One-shot flags so that a missing currency icon or guild icon is logged once per component
    /// instead of on every bind.
    /// </summary>
    private bool _currencyIconMissingLogged;
    private bool _guildIconMissingLogged;

    /// <summary>
    /// True while any overview or table command is waiting for a reply.
    /// </summary>
    public bool IsRequestInFlight => _inflightCmdCount > 0;
    /// <summary>
    /// Unscaled time until which the period pills stay locked after the last dispatch.
    /// </summary>
    public float RequestCooldownUntil => _requestCooldownUntil;
    /// <summary>
    /// Raised whenever the in-flight count or the cooldown changes. The tab subscribes its own
    /// pill-lock handler here, and OnDisable removes every subscriber.
    /// </summary>
    public event Action OnRequestStateChanged;

    /// <summary>
    /// Invokes the listeners inside a try block. A listener that throws is logged and stops neither
    /// the Apply*Json finally blocks nor the dispatch path that called this method.
    /// </summary>
    private void NotifyRequestStateChanged()
    {
        try { OnRequestStateChanged?.Invoke(); }
        catch (Exception ex) { Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildStatisticsTab][NotifyRequestStateChanged] listener_threw ex={ex.Message}"); }
    }

    /// <summary>
    /// Runs when the detail spinner is shown. If no reply has hidden the spinner within the safety
    /// window, the routine logs a warning and hides it. The account id is used only in the log
    /// line.
    /// </summary>
    private IEnumerator DetailSpinnerSafetyRoutine(string accountId)
    {
        float startTime = Time.unscaledTime;
        yield return new WaitForSeconds(DETAIL_SPINNER_SAFETY_SECONDS);
        float elapsed = Time.unscaledTime - startTime;
        Debug.LogWarning($"[WARNING][client][GuildStatisticsTab][DetailSpinnerSafetyRoutine] detail_spinner_force_cleared accountId={accountId} elapsed={elapsed:F1}");
        // The handle is cleared before HideDetailSpinner runs, so the StopDetailSpinnerSafety call
        // inside it does not try to stop this routine while it is finishing.
        _detailSpinnerSafetyTimeout = null;
        HideDetailSpinner();
    }

    /// <summary>
    /// Cancels a pending detail safety routine, if there is one, and clears its handle. It is safe
    /// to call when nothing is running.
    /// </summary>
    private void StopDetailSpinnerSafety()
    {
        if (_detailSpinnerSafetyTimeout != null)
        {
            StopCoroutine(_detailSpinnerSafetyTimeout);
            _detailSpinnerSafetyTimeout = null;
        }
    }

    /// <summary>
    /// Sets the event to null, which drops every subscriber, including any added from outside this
    /// component. WirePillLockState adds the tab's own handler back when OnEnable or Init runs
    /// again.
    /// </summary>
    private void ClearRequestStateListeners()
    {
        OnRequestStateChanged = null;
    }

    /// <summary>
    /// Fills one recycled member-table row. ListView reuses row elements, so the highlight and
    /// muted classes are switched on or off on every bind to remove the state left by the previous
    /// row.
    /// </summary>
    private void BindMemberTableRow(VisualElement el, GuildStatisticsView.MemberRow row)
    {
        if (el == null || row == null) return;
        el.EnableInClassList("ll-grid__row--highlight", row.IsViewer);
        el.EnableInClassList("ll-grid__row--muted", row.IsZeroDonor);

        Label rank = el.Q<Label>("tr-rank");
        Label name = el.Q<Label>("tr-name");
        Label gold = el.Q<Label>("tr-gold");
        VisualElement goldIcon = el.Q<VisualElement>("tr-gold-icon");
        Label gems = el.Q<Label>("tr-gems");
        VisualElement gemsIcon = el.Q<VisualElement>("tr-gems-icon");
        Label last = el.Q<Label>("tr-last");
        Label since = el.Q<Label>("tr-since");

        // A rank of zero or less shows a dash instead of a number.
        if (rank != null) rank.text = row.Rank > 0 ? row.Rank.ToString() : "—";
        if (name != null) GuildUiLocalization.Bind(name, () => row.IsViewer ? GuildUiLocalization.LocalizeFormat("ui.guild.player.you", "{0} · you", row.PlayerName) : row.PlayerName);
        // Zero donors show a dash in both currency columns. IsZeroDonor is set only when both
        // totals are zero.
        if (gold != null) gold.text = row.IsZeroDonor ? "—" : ProgressionFormat.Compact(row.GoldAmount);
        if (goldIcon != null) { goldIcon.EnableInClassList("ll-currency-icon", true); AssignGoldIconToElement(goldIcon); }
        if (gems != null) gems.text = row.IsZeroDonor ? "—" : ProgressionFormat.Compact(row.GemsAmount);
        if (gemsIcon != null) { gemsIcon.EnableInClassList("ll-currency-icon", true); AssignGemsIconToElement(gemsIcon); }
        if (last != null) GuildUiLocalization.Bind(last, () => row.HasLastDonation ? FormatRelativeTime(row.LastDonation) : GuildUiLocalization.Localize("ui.guild.statistics.never", "never"));
        // Join dates in the current local year show day and month only, and dates from other years
        // add a two-digit year. A default MemberSince falls in year 1, so it shows with a year.
        if (since != null)
            GuildUiLocalization.Bind(since, () =>
            {
                var local = row.MemberSince.ToLocalTime();
                return local.Year == DateTime.Now.Year
                    ? local.ToString("dd MMM", GetTimestampCulture())
                    : local.ToString("dd MMM yy", GetTimestampCulture());
            });
    }

    // ─── Donor Detail Sheet ───────────────────────────────────────────────

    private void SetupDetailSheet()
    {
        // Wires the close button, the history list factory and the three sortable column headers
        // of the donor detail sheet. It runs once per bound root.
        if (_detailCloseBtn != null) _detailCloseBtn.clicked += CloseDetailSheet;
        SetupDetailHistoryList();
        WireDetailSortHeader("stats-detail-col-date", DetailSortField.Date);
        WireDetailSortHeader("stats-detail-col-gold", DetailSortField.Gold);
        WireDetailSortHeader("stats-detail-col-gems", DetailSortField.Gems);
    }

    /// <summary>
    /// makeItem builds three labels named dh-date, dh-gold and dh-gems, and bindItem finds them
    /// again by those names. The names in the two places must match.
    /// </summary>
    private void SetupDetailHistoryList()
    {
        if (_detailHistoryList == null) return;
        _detailHistoryList.makeItem = () =>
        {
            VisualElement root = new VisualElement();
            root.AddToClassList("ll-grid__row");

            Label date = new Label { name = "dh-date" };
            date.AddToClassList("ll-grid__cell");
            date.AddToClassList("stats-detail-col-date");
            root.Add(date);

            Label gold = new Label { name = "dh-gold" };
            gold.AddToClassList("ll-grid__cell");
            gold.AddToClassList("ll-grid__cell--right");
            gold.AddToClassList("stats-detail-col-gold");
            root.Add(gold);

            Label gems = new Label { name = "dh-gems" };
            gems.AddToClassList("ll-grid__cell");
            gems.AddToClassList("ll-grid__cell--right");
            gems.AddToClassList("stats-detail-col-gems");
            root.Add(gems);

            return root;
        };
        _detailHistoryList.bindItem = (el, i) =>
        {
            // Ignores indexes past the end of _detailEvents, so a bind that arrives after the list
            // was replaced by a shorter one does nothing.
            if (i >= _detailEvents.Count) return;
            var ev = _detailEvents[i];
            var date = el.Q<Label>("dh-date");
            var gold = el.Q<Label>("dh-gold");
            var gems = el.Q<Label>("dh-gems");
            if (date != null) GuildUiLocalization.Bind(date, () => ev.Timestamp.ToLocalTime().ToString("dd MMM HH:mm", GetTimestampCulture()));
            // Each event counts in only one currency. The column for the other currency shows a
            // dash, even when that amount field is not zero.
            if (gold != null) gold.text = ev.DonationCurrency == GuildStatisticsView.Currency.Gold ? ProgressionFormat.Compact(ev.GoldAmount) : "—";
            if (gems != null) gems.text = ev.DonationCurrency == GuildStatisticsView.Currency.Gems ? ProgressionFormat.Compact(ev.GemsAmount) : "—";
        };
    }

    /// <summary>
    /// Clicking the active column flips its direction. Clicking another column makes it active with
    /// its default direction, which is always descending for the detail columns. The list is then
    /// resorted and the header arrows are updated.
    /// </summary>
    private void WireDetailSortHeader(string elementName, DetailSortField field)
    {
        var el = RecordQuery<Label>(elementName);
        if (el == null) return;
        EventCallback<ClickEvent> handler = (_) =>
        {
            if (_dhSortField == field) _dhSortDir = _dhSortDir == LLGridSort.Dir.Desc ? LLGridSort.Dir.Asc : LLGridSort.Dir.Desc;
            else { _dhSortField = field; _dhSortDir = DefaultDirFor(field); }
            SortDetailRows();
            UpdateDetailSortIndicators();
        };
        LLGridSort.WireClick(el, handler);
    }

    /// <summary>
    /// Sorts _detailEvents in place. List.Sort is not stable, so events with equal keys can change
    /// order between sorts. The ListView's itemsSource is then set to the list again and rebuilt,
    /// because _detailEvents may be a new instance.
    /// </summary>
    private void SortDetailRows()
    {
        if (_detailEvents == null) return;
        bool asc = _dhSortDir == LLGridSort.Dir.Asc;
        _detailEvents.Sort((GuildStatisticsView.DonationEvent a, GuildStatisticsView.DonationEvent b) =>
        {
            int cmp;
            switch (_dhSortField)
            {
                case DetailSortField.Gold: cmp = a.GoldAmount.CompareTo(b.GoldAmount); break;
                case DetailSortField.Gems: cmp = a.GemsAmount.CompareTo(b.GemsAmount); break;
                default: cmp = a.Timestamp.CompareTo(b.Timestamp); break;
            }
            return asc ? cmp : -cmp;
        });
        if (_detailHistoryList != null)
        {
            _detailHistoryList.itemsSource = _detailEvents;
            _detailHistoryList.Rebuild();
        }
    }

    private void UpdateDetailSortIndicators()
    {
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-detail-col-date"), _dhSortField == DetailSortField.Date, _dhSortDir);
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-detail-col-gold"), _dhSortField == DetailSortField.Gold, _dhSortDir);
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-detail-col-gems"), _dhSortField == DetailSortField.Gems, _dhSortDir);
    }

    /// <summary>
    /// Shows the sheet at once with the totals carried by the clicked row, then requests the full
    /// history. When the history arrives, Refresh replaces these totals with sums over the returned
    /// events.
    /// </summary>
    private void OpenDetailSheet(GuildStatisticsView.DonorRow donor)
    {
        if (_detailSheet == null || donor == null) return;
        _currentDetailDonor = donor;

        if (_detailName != null) _detailName.text = donor.PlayerName;
        BindDetailMembership(donor);
        if (_detailTotalsGold != null) _detailTotalsGold.text = ProgressionFormat.Compact(donor.GoldAmount);
        AssignGoldIconToElement(_detailGoldIcon);
        if (_detailTotalsGems != null) _detailTotalsGems.text = ProgressionFormat.Compact(donor.GemsAmount);
        AssignGemsIconToElement(_detailGemsIcon);
        if (_detailTotalsCount != null) _detailTotalsCount.text = ProgressionFormat.Compact(donor.DonationCount);
        _detailSheet.style.display = DisplayStyle.Flex;

        // The sheet is made visible before the request is sent, so the spinner appears inside an
        // open sheet.
        RequestDetailHistory(donor);
    }

    private void RequestDetailHistory(GuildStatisticsView.DonorRow donor)
    {
        // Member detail is a separate one-shot server request. The all-time overview supplies
        // only recent/leaderboard feed rows, so it must not mask a larger donor history.
        _detailEvents = new List<GuildStatisticsView.DonationEvent>();
        // Binding the empty list first clears the previous donor's rows and sets the truncation
        // banner for this donor before any data arrives.
        BindDetailHistoryList(donor);
        // The spinner starts before the guild lookup. The null-guild branch below hides it again.
        ShowDetailSpinner();

        var localGuild = GetLocalPlayerGuild();
        if (localGuild == null)
        {
            LogWarning("OpenDetailSheet", "local_player_guild_null — cannot dispatch CmdRequestGuildStatsMemberDetail");
            HideDetailSpinner();
            return;
        }

        // The request always asks for all time, whatever period is selected. This matches the
        // sheet's fixed "all time" history title.
        int timeframeCode = GuildStatsCodeTranslator.ToTimeframeCode(GuildStatisticsView.Period.AllTime);
        // The reply comes back through ApplyMemberDetailJson with this account id, which is
        // checked against the donor that is still open.
        localGuild.CmdRequestGuildStatsMemberDetail(donor.AccountId, timeframeCode);
        Debug.Log($"[INFO][{gameObject.scene.name}][GuildStatisticsTab][OpenDetailSheet] detail_request_dispatched accountId={donor.AccountId} player={donor.PlayerName}");
    }

    /// <summary>
    /// A default MemberSince, which the DTO converters produce when the server sends 0, is shown as
    /// "Former member". The former class is added or removed each time, so a reused sheet does not
    /// keep the previous donor's styling.
    /// </summary>
    private void BindDetailMembership(GuildStatisticsView.DonorRow donor)
    {
        if (_detailSince != null)
        {
            if (donor.MemberSince == default)
            {
                GuildUiLocalization.Bind(_detailSince, () => GuildUiLocalization.Localize("ui.guild.statistics.detail.former_member", "Former member"));
                _detailSince.AddToClassList("stats-detail-since--former");
            }
            else
            {
                GuildUiLocalization.Bind(_detailSince, () => donor.MemberSince.ToLocalTime().ToString("dd MMM yyyy", GetTimestampCulture()));
                _detailSince.RemoveFromClassList("stats-detail-since--former");
            }
            _detailSince.style.display = DisplayStyle.Flex;
        }
    }

    /// <summary>
    /// Sorts the current events with the active detail sort, refreshes the header arrows, and shows
    /// the truncation banner only for donors with more than 200 donations. The banner's first
    /// number reads _detailEvents.Count when the text is produced. Refresh calls this method again
    /// after the history arrives, so the banner then shows the loaded count.
    /// </summary>
    private void BindDetailHistoryList(GuildStatisticsView.DonorRow donor)
    {
        SortDetailRows();
        UpdateDetailSortIndicators();
        if (_detailHistoryBanner != null)
        {
            bool truncated = donor != null && donor.DonationCount > 200;
            _detailHistoryBanner.style.display = truncated ? DisplayStyle.Flex : DisplayStyle.None;
            if (truncated) GuildUiLocalization.Bind(_detailHistoryBanner, () => GuildUiLocalization.LocalizeFormat("ui.guild.statistics.detail.history.truncated.format", "Showing the {0} most recent transactions of {1} total", _detailEvents.Count, donor.DonationCount));
        }
    }

    /// <summary>
    /// Turns the icon 6 degrees every 16 ms, so one full turn takes 60 ticks, about 0.96 seconds.
    /// Any earlier rotation is paused first, and the safety routine is restarted so the full window
    /// counts from this show.
    /// </summary>
    private void ShowDetailSpinner()
    {
        if (_detailSpinner != null) _detailSpinner.style.display = DisplayStyle.Flex;
        _detailSpinnerRotateDeg = 0f;
        _detailSpinnerSchedule?.Pause();
        if (_detailSpinnerIcon != null)
        {
            _detailSpinnerSchedule = _detailSpinnerIcon.schedule.Execute(
                () =>
                {
                    _detailSpinnerRotateDeg = (_detailSpinnerRotateDeg + 6f) % 360f;
                    _detailSpinnerIcon.style.rotate = new Rotate(_detailSpinnerRotateDeg);
                }).Every(16);
        }
        StopDetailSpinnerSafety();
        _detailSpinnerSafetyTimeout = StartCoroutine(DetailSpinnerSafetyRoutine(_currentDetailDonor?.AccountId ?? string.Empty));
    }

    /// <summary>
    /// Stops the rotation, hides the spinner and cancels its safety routine. It is safe to call
    /// when the spinner is already hidden.
    /// </summary>
    private void HideDetailSpinner()
    {
        _detailSpinnerSchedule?.Pause();
        _detailSpinnerSchedule = null;
        if (_detailSpinner != null) _detailSpinner.style.display = DisplayStyle.None;
        StopDetailSpinnerSafety();
    }

    /// <summary>
    /// Clearing _currentDetailDonor makes ApplyMemberDetailJson drop a reply that is still in
    /// flight. Emptying ViewerHistory stops the next Refresh from repainting a sheet that is
    /// closed.
    /// </summary>
    private void CloseDetailSheet()
    {
        if (_detailSheet != null) _detailSheet.style.display = DisplayStyle.None;
        HideDetailSpinner();
        _currentDetailDonor = null;
        if (_view != null) _view.ViewerHistory = new List<GuildStatisticsView.DonationEvent>();
    }

    /// <summary>
    /// Builds a donor's history from the all-time feed in the view. Events are matched by donor
    /// name without case, copied into DonationEvent objects and sorted newest first. It returns an
    /// empty list when no feed is loaded.
    /// </summary>
    private List<GuildStatisticsView.DonationEvent> BuildDetailHistory(GuildStatisticsView.DonorRow donor)
    {
        var list = new List<GuildStatisticsView.DonationEvent>();
        if (_view?.AllTimeDonations == null) return list;
        foreach (var e in _view.AllTimeDonations)
        {
            if (!string.Equals(e.DonorName, donor.PlayerName, StringComparison.OrdinalIgnoreCase)) continue;
            list.Add(new GuildStatisticsView.DonationEvent
            {
                LogId = e.LogId,
                Timestamp = e.Timestamp,
                GoldAmount = e.GoldAmount,
                GemsAmount = e.GemsAmount,
                DonationCurrency = e.DonationCurrency
            });
        }
        list.Sort(delegate(GuildStatisticsView.DonationEvent a, GuildStatisticsView.DonationEvent b)
        {
            return b.Timestamp.CompareTo(a.Timestamp);
        });
        return list;
    }

    // ─── Modal: All Roster sheet ──────────────────────────────────────────

    private void SetupAllrosterSheet()
    {
        // Wires the roster sheet once per bound root: the close button, the list factory and the
        // rank, name and amount sort headers.
        if (_allrosterCloseBtn != null) _allrosterCloseBtn.clicked += CloseAllrosterSheet;
        SetupAllrosterList();
        WireAllrosterSortHeader("stats-allroster-col-rank", LeaderboardSortField.Rank);
        WireAllrosterSortHeader("stats-allroster-col-name", LeaderboardSortField.Name);
        WireAllrosterSortHeader("stats-allroster-col-amount", LeaderboardSortField.Amount);
    }

    /// <summary>
    /// Uses the same toggle rule as the other grids: the active column flips direction, and a new
    /// column takes its default direction, which is ascending for Name and descending for Rank and
    /// Amount.
    /// </summary>
    private void WireAllrosterSortHeader(string elementName, LeaderboardSortField field)
    {
        var el = RecordQuery<Label>(elementName);
        if (el == null) return;
        EventCallback<ClickEvent> handler = (_) =>
        {
            if (_arSortField == field) _arSortDir = _arSortDir == LLGridSort.Dir.Desc ? LLGridSort.Dir.Asc : LLGridSort.Dir.Desc;
            else { _arSortField = field; _arSortDir = DefaultDirFor(field); }
            SortAllrosterRows();
            UpdateAllrosterSortIndicators();
        };
        LLGridSort.WireClick(el, handler);
    }

    /// <summary>
    /// Sorts the roster rows in place. The Amount column compares the currency selected at sort
    /// time, so switching currency changes what Amount sorts by on the next sort.
    /// </summary>
    private void SortAllrosterRows()
    {
        bool asc = _arSortDir == LLGridSort.Dir.Asc;
        _rosterRows.Sort((GuildStatisticsView.DonorRow a, GuildStatisticsView.DonorRow b) =>
        {
            int cmp;
            switch (_arSortField)
            {
                case LeaderboardSortField.Name:
                    cmp = string.Compare(a.PlayerName, b.PlayerName, StringComparison.OrdinalIgnoreCase);
                    break;
                case LeaderboardSortField.Amount:
                    long amtA = _currency == GuildStatisticsView.Currency.Gold ? a.GoldAmount : a.GemsAmount;
                    long amtB = _currency == GuildStatisticsView.Currency.Gold ? b.GoldAmount : b.GemsAmount;
                    cmp = amtA.CompareTo(amtB);
                    break;
                default:
                    cmp = a.Rank.CompareTo(b.Rank);
                    break;
            }
            return asc ? cmp : -cmp;
        });
        if (_allrosterList != null)
        {
            _allrosterList.itemsSource = _rosterRows;
            _allrosterList.Rebuild();
        }
    }

    private void UpdateAllrosterSortIndicators()
    {
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-allroster-col-rank"), _arSortField == LeaderboardSortField.Rank, _arSortDir);
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-allroster-col-name"), _arSortField == LeaderboardSortField.Name, _arSortDir);
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-allroster-col-amount"), _arSortField == LeaderboardSortField.Amount, _arSortDir);
    }

    private void SetupAllrosterList()
    {
        // Roster rows reuse the leaderboard row layout and binder. Each bound row also receives a
        // click handler that opens the detail sheet.
        if (_allrosterList == null) return;
        _allrosterList.makeItem = () => MakeAllrosterRow();
        _allrosterList.bindItem = (el, i) =>
        {
            if (i >= _rosterRows.Count) return;
            // The top-10 class follows the row's position in the current sort, not its Rank. After
            // sorting by name, the first ten names alphabetically get the class.
            bool rank = i < 10;
            el.EnableInClassList("stats-data-row--top10", rank);
            GuildStatisticsView.DonorRow row = _rosterRows[i];
            BindLeaderboardRow(el, row);
            // userData carries the row to OnDonorRowClicked. The handler is unregistered before it
            // is registered, so a recycled element keeps exactly one handler.
            el.userData = row;
            el.UnregisterCallback<ClickEvent>(OnDonorRowClicked);
            el.RegisterCallback<ClickEvent>(OnDonorRowClicked);
        };
    }

    /// <summary>
    /// Rebuilds the roster each time the sheet opens. Leaderboard rows come first, then each member
    /// whose exact, case-sensitive name is not yet in the list. For example, 10 leaderboard rows
    /// and 25 members, 8 of whom are on the leaderboard, give 10 + 17 = 27 rows. Members added here
    /// carry share percentages of zero.
    /// </summary>
    private void OpenAllrosterSheet()
    {
        if (_allrosterSheet == null || _view == null) return;
        _rosterRows.Clear();
        if (_view.Leaderboard != null) _rosterRows.AddRange(_view.Leaderboard);
        if (_view.AllMembers != null)
        {
            foreach (var m in _view.AllMembers)
            {
                bool already = false;
                // The scan covers rows already added from AllMembers as well, so a name that
                // repeats inside AllMembers is added only once. The scan costs one pass over the
                // roster for each member.
                foreach (var r in _rosterRows)
                    if (r.PlayerName == m.PlayerName) { already = true; break; }
                if (already) continue;
                _rosterRows.Add(new GuildStatisticsView.DonorRow
                {
                    Rank = m.Rank,
                    AccountId = m.AccountId,
                    PlayerName = m.PlayerName,
                    Role = m.Role,
                    GoldAmount = m.GoldAmount,
                    GemsAmount = m.GemsAmount,
                    DonationCount = m.DonationCount,
                    LastDonation = m.LastDonation,
                    MemberSince = m.MemberSince,
                    IsViewer = m.IsViewer,
                    GoldSharePercent = 0f,
                    GemsSharePercent = 0f,
                });
            }
        }
        // The title shows the roster count and the name of the selected currency.
        if (_allrosterTitle != null)
            GuildUiLocalization.Bind(_allrosterTitle, () => GuildUiLocalization.LocalizeFormat("ui.guild.statistics.allroster.title.format", "All {0} Members · {1}", _rosterRows.Count, _currency == GuildStatisticsView.Currency.Gold ? GuildUiLocalization.Localize("ui.guild.statistics.currency.gold", "Gold") : GuildUiLocalization.Localize("ui.guild.statistics.currency.gems", "Gems")));
        // The roster keeps the last chosen roster sort between openings.
        SortAllrosterRows();
        UpdateAllrosterSortIndicators();
        _allrosterSheet.style.display = DisplayStyle.Flex;
    }

    private void CloseAllrosterSheet()
    {
        if (_allrosterSheet != null) _allrosterSheet.style.display = DisplayStyle.None;
    }

    // ─── Empty state ──────────────────────────────────────────────────────

    private void ApplyEmptyState(bool isEmpty)
    {
        // Shows or hides the empty-state panel. Its title and body texts are set only when it
        // becomes visible.
        if (_emptyRoot == null) return;
        _emptyRoot.style.display = isEmpty ? DisplayStyle.Flex : DisplayStyle.None;
        if (isEmpty)
        {
            var title = _emptyRoot.Q<Label>("stats-empty-title");
            var body = _emptyRoot.Q<Label>("stats-empty-body");
            if (title != null) GuildUiLocalization.SetText(title, "ui.guild.statistics.empty.title", "No donations yet");
            if (body != null) GuildUiLocalization.SetText(body, "ui.guild.statistics.empty.body", "No activity in this period. Try a longer window.");
        }
    }

    // ─── Zero filter tri-state ────────────────────────────────────────────

    private void ApplyZeroFilterLabel()
    {
        // Sets the toggle text for the current state. No text is set when the toggle element was
        // not found.
        if (_hideZeroToggle == null) return;
        switch (_zeroFilter)
        {
            case ZeroFilter.All:   GuildUiLocalization.SetText(_hideZeroToggle, "ui.guild.statistics.table.filter.all", "Show: All members"); break;
            case ZeroFilter.Hide:  GuildUiLocalization.SetText(_hideZeroToggle, "ui.guild.statistics.table.filter.donors", "Show: Donors only"); break;
            case ZeroFilter.Only:  GuildUiLocalization.SetText(_hideZeroToggle, "ui.guild.statistics.table.filter.zeros", "Show: Zero-donors only"); break;
        }
    }

    private void ApplyZeroFilterStyle()
    {
        if (_hideZeroToggle == null) return;
        // One state class is turned on for each of the three filter states, and the shared active
        // class marks every state other than All.
        _hideZeroToggle.EnableInClassList("ll-toggle-pill--active", _zeroFilter != ZeroFilter.All);
        _hideZeroToggle.EnableInClassList("stats-filter-pill--all", _zeroFilter == ZeroFilter.All);
        _hideZeroToggle.EnableInClassList("stats-filter-pill--hide", _zeroFilter == ZeroFilter.Hide);
        _hideZeroToggle.EnableInClassList("stats-filter-pill--only", _zeroFilter == ZeroFilter.Only);
    }

    // ─── List factories ───────────────────────────────────────────────────

    private static VisualElement MakeLeaderboardRow()
    {
        // Builds a leaderboard or roster row. The names dr-rank, dr-name, dr-amount and dr-icon
        // must match the queries in BindLeaderboardRow.
        VisualElement row = new VisualElement();
        row.AddToClassList("ll-grid__row");

        Label rank = new Label { name = "dr-rank" };
        rank.AddToClassList("ll-grid__cell");
        rank.AddToClassList("ll-grid__cell--center");
        rank.AddToClassList("stats-col-rank");
        row.Add(rank);

        Label nameLabel = new Label { name = "dr-name" };
        nameLabel.AddToClassList("ll-grid__cell");
        nameLabel.AddToClassList("ll-grid__cell--strong");
        nameLabel.AddToClassList("stats-col-name");
        row.Add(nameLabel);

        Label amount = new Label { name = "dr-amount" };
        amount.AddToClassList("ll-grid__cell");
        amount.AddToClassList("ll-grid__cell--right");
        amount.AddToClassList("stats-col-amount");
        row.Add(amount);

        VisualElement icon = new VisualElement { name = "dr-icon" };
        icon.AddToClassList("ll-currency-icon");
        // The icon ignores picking, so a click on it reaches the row's click handler.
        icon.pickingMode = PickingMode.Ignore;
        row.Add(icon);

        return row;
    }

    private static VisualElement MakeAllrosterRow() => MakeLeaderboardRow();
    /// <summary>
    /// Builds a member-table row. Its tr-* names must match the queries in BindMemberTableRow, and
    /// its cell classes match the header names wired in SetupControls.
    /// </summary>
    private static VisualElement MakeTableRow()
    {
        Label MkLabel(string n, string[] classes)
        {
            var l = new Label { name = n };
            foreach (var c in classes) l.AddToClassList(c);
            return l;
        }
        VisualElement MkIcon(string n)
        {
            var icon = new VisualElement { name = n };
            icon.AddToClassList("ll-currency-icon");
            icon.pickingMode = PickingMode.Ignore;
            return icon;
        }

        var row = new VisualElement();
        row.AddToClassList("ll-grid__row");
        row.Add(MkLabel("tr-rank", new[] { "ll-grid__cell", "ll-grid__cell--center", "stats-table-col-rank" }));
        row.Add(MkLabel("tr-name", new[] { "ll-grid__cell", "ll-grid__cell--strong", "stats-table-col-name" }));
        row.Add(MkLabel("tr-gold", new[] { "ll-grid__cell", "ll-grid__cell--right", "stats-table-col-gold" }));
        row.Add(MkIcon("tr-gold-icon"));
        row.Add(MkLabel("tr-gems", new[] { "ll-grid__cell", "ll-grid__cell--right", "stats-table-col-gems" }));
        row.Add(MkIcon("tr-gems-icon"));
        row.Add(MkLabel("tr-last", new[] { "ll-grid__cell", "ll-grid__cell--right", "stats-table-col-last" }));
        row.Add(MkLabel("tr-since", new[] { "ll-grid__cell", "ll-grid__cell--right", "stats-table-col-since" }));
        return row;
    }

    // ─── Currency icon helper ─────────────────────────────────────────────

    private void AssignCurrencyIcon(VisualElement el) => AssignCurrencyIconToElement(el);

    /// <summary>
    /// Sets the icon for the selected currency, using item id 7700 for Gold and 7701 for Gems.
    /// Without a resource database the icon is cleared and nothing is logged. When the sprite is
    /// missing, the icon is cleared and the miss is logged.
    /// </summary>
    private void AssignCurrencyIconToElement(VisualElement el)
    {
        if (el == null) return;
        var db = list_of_resourcesDB.instance;
        if (db == null) { AtlasIcon.Set(el, null, true); return; }
        bool isGold = _currency == GuildStatisticsView.Currency.Gold;
        Sprite icon = db.getItemIcon(isGold ? 7700 : 7701);
        if (icon == null)
        {
            AtlasIcon.Set(el, null, true);
            // This single flag is shared with the gold and gems helpers below, so only the first
            // missing icon from any of the three methods is logged.
            if (!_currencyIconMissingLogged)
            {
                _currencyIconMissingLogged = true;
                LogWarning("AssignCurrencyIconToElement", $"currency_icon_missing isGold={isGold} — sprite not found in atlas");
            }
            return;
        }
        AtlasIcon.Set(el, icon, true);
    }

    /// <summary>
    /// Always uses the gold icon, whatever currency is selected. The member table and the detail
    /// totals show gold and gems side by side.
    /// </summary>
    private void AssignGoldIconToElement(VisualElement el)
    {
        if (el == null) return;
        var db = list_of_resourcesDB.instance;
        if (db == null) { AtlasIcon.Set(el, null, true); return; }
        const int GoldIconId = 7700;
        Sprite icon = db.getItemIcon(GoldIconId);
        if (icon == null)
        {
            AtlasIcon.Set(el, null, true);
            if (!_currencyIconMissingLogged)
            {
                _currencyIconMissingLogged = true;
                LogWarning("AssignGoldIconToElement", $"currency_icon_missing item={GoldIconId} — Gold icon not found in all_atlas");
            }
            return;
        }
        AtlasIcon.Set(el, icon, true);
    }

    /// <summary>
    /// The gems counterpart of AssignGoldIconToElement, fixed to item id 7701.
    /// </summary>
    private void AssignGemsIconToElement(VisualElement el)
    {
        if (el == null) return;
        var db = list_of_resourcesDB.instance;
        if (db == null) { AtlasIcon.Set(el, null, true); return; }
        const int GemsIconId = 7701;
        Sprite icon = db.getItemIcon(GemsIconId);
        if (icon == null)
        {
            AtlasIcon.Set(el, null, true);
            if (!_currencyIconMissingLogged)
            {
                _currencyIconMissingLogged = true;
                LogWarning("AssignGemsIconToElement", $"currency_icon_missing item={GemsIconId} — Premium icon not found in all_atlas");
            }
            return;
        }
        AtlasIcon.Set(el, icon, true);
    }

    // ─── Modal: Events sheet ──────────────────────────────────────────────

    private void SetupEventsSheet()
    {
        // Wires the events sheet once per bound root: the close button, the list factory and four
        // sort headers.
        if (_eventsCloseBtn != null) _eventsCloseBtn.clicked += CloseEventsSheet;
        SetupEventsList();
        WireEventsSortHeader("stats-events-col-time", EventsSortField.Time);
        WireEventsSortHeader("stats-events-col-donor", EventsSortField.Donor);
        WireEventsSortHeader("stats-events-col-gold", EventsSortField.Gold);
        WireEventsSortHeader("stats-events-col-gems", EventsSortField.Gems);
    }

    private void SetupEventsList()
    {
        if (_eventsList == null) return;
        // Builds rows of four labels named ev-*, which bindItem finds again by name.
        _eventsList.makeItem = () =>
        {
            VisualElement root = new VisualElement();
            root.AddToClassList("ll-grid__row");

            Label time = new Label { name = "ev-time" };
            time.AddToClassList("ll-grid__cell");
            time.AddToClassList("stats-ev-time");
            root.Add(time);

            Label donor = new Label { name = "ev-donor" };
            donor.AddToClassList("ll-grid__cell");
            donor.AddToClassList("ll-grid__cell--strong");
            donor.AddToClassList("stats-ev-donor");
            root.Add(donor);

            Label gold = new Label { name = "ev-gold" };
            gold.AddToClassList("ll-grid__cell");
            gold.AddToClassList("ll-grid__cell--right");
            gold.AddToClassList("stats-ev-gold");
            root.Add(gold);

            Label gems = new Label { name = "ev-gems" };
            gems.AddToClassList("ll-grid__cell");
            gems.AddToClassList("ll-grid__cell--right");
            gems.AddToClassList("stats-ev-gems");
            root.Add(gems);

            return root;
        };
        _eventsList.bindItem = (el, i) =>
        {
            // Ignores indexes past the end of _feedEvents. Gold and gems cells follow the same
            // one-currency rule as the detail history.
            if (i >= _feedEvents.Count) return;
            var ev = _feedEvents[i];
            var time = el.Q<Label>("ev-time");
            var donor = el.Q<Label>("ev-donor");
            var gold = el.Q<Label>("ev-gold");
            var gems = el.Q<Label>("ev-gems");
            if (time != null) GuildUiLocalization.Bind(time, () => ev.Timestamp.ToLocalTime().ToString("dd MMM HH:mm", GetTimestampCulture()));
            if (donor != null) donor.text = ev.DonorName ?? string.Empty;
            if (gold != null) gold.text = ev.DonationCurrency == GuildStatisticsView.Currency.Gold ? ProgressionFormat.Compact(ev.GoldAmount) : "—";
            if (gems != null) gems.text = ev.DonationCurrency == GuildStatisticsView.Currency.Gems ? ProgressionFormat.Compact(ev.GemsAmount) : "—";
        };
    }

    /// <summary>
    /// Sort toggle for the events columns. Donor defaults to ascending, and Time, Gold and Gems
    /// default to descending.
    /// </summary>
    private void WireEventsSortHeader(string elementName, EventsSortField field)
    {
        var el = RecordQuery<Label>(elementName);
        if (el == null) return;
        EventCallback<ClickEvent> handler = (_) =>
        {
            if (_evSortField == field) _evSortDir = _evSortDir == LLGridSort.Dir.Desc ? LLGridSort.Dir.Asc : LLGridSort.Dir.Desc;
            else { _evSortField = field; _evSortDir = DefaultDirFor(field); }
            SortEventsRows();
            UpdateEventsSortIndicators();
        };
        LLGridSort.WireClick(el, handler);
    }

    /// <summary>
    /// Sorts the events copy in place, treating null donor names as empty strings, then rebinds the
    /// list to the sorted copy.
    /// </summary>
    private void SortEventsRows()
    {
        if (_feedEvents == null) return;
        bool asc = _evSortDir == LLGridSort.Dir.Asc;
        _feedEvents.Sort((GuildStatisticsView.DonationFeedEvent a, GuildStatisticsView.DonationFeedEvent b) =>
        {
            int cmp;
            switch (_evSortField)
            {
                case EventsSortField.Donor: cmp = string.Compare(a.DonorName ?? string.Empty, b.DonorName ?? string.Empty, StringComparison.OrdinalIgnoreCase); break;
                case EventsSortField.Gold: cmp = a.GoldAmount.CompareTo(b.GoldAmount); break;
                case EventsSortField.Gems: cmp = a.GemsAmount.CompareTo(b.GemsAmount); break;
                default: cmp = a.Timestamp.CompareTo(b.Timestamp); break;
            }
            return asc ? cmp : -cmp;
        });
        if (_eventsList != null)
        {
            _eventsList.itemsSource = _feedEvents;
            _eventsList.Rebuild();
        }
    }

    private void UpdateEventsSortIndicators()
    {
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-events-col-time"), _evSortField == EventsSortField.Time, _evSortDir);
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-events-col-donor"), _evSortField == EventsSortField.Donor, _evSortDir);
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-events-col-gold"), _evSortField == EventsSortField.Gold, _evSortDir);
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-events-col-gems"), _evSortField == EventsSortField.Gems, _evSortDir);
    }

    /// <summary>
    /// Copies RecentDonations so that sorting leaves the view's list unchanged. Refresh calls this
    /// method again while the sheet is open, so new data is copied, sorted and shown without
    /// closing the sheet.
    /// </summary>
    private void OpenEventsSheet()
    {
        if (_eventsSheet == null || _view == null) return;
        _feedEvents = _view.RecentDonations != null ? new List<GuildStatisticsView.DonationFeedEvent>(_view.RecentDonations) : new List<GuildStatisticsView.DonationFeedEvent>();
        if (_eventsTitle != null)
            GuildUiLocalization.Bind(_eventsTitle, () => GuildUiLocalization.LocalizeFormat("ui.guild.statistics.events.title", "Recent Donations · {0}", PeriodLabel()));
        SortEventsRows();
        UpdateEventsSortIndicators();
        _eventsSheet.style.display = DisplayStyle.Flex;
    }

    private void CloseEventsSheet()
    {
        if (_eventsSheet != null) _eventsSheet.style.display = DisplayStyle.None;
    }

    // ─── Utilities ────────────────────────────────────────────────────────

    private static string FormatRelativeTime(DateTime utc)
    {
        // Picks a band by age. For example, 90 minutes gives TotalHours 1.5 and "1h ago", and 3.2
        // days gives "3d ago". Seven days or more shows the local day and month. A timestamp in
        // the future has a negative age and shows as "just now".
        TimeSpan age = DateTime.UtcNow - utc;
        if (age.TotalMinutes < 1d) return GuildUiLocalization.Localize("ui.guild.statistics.time.now", "just now");
        if (age.TotalHours < 1d) return GuildUiLocalization.LocalizeFormat("ui.guild.statistics.time.m", "{0}m ago", (int)age.TotalMinutes);
        if (age.TotalDays < 1d) return GuildUiLocalization.LocalizeFormat("ui.guild.statistics.time.h", "{0}h ago", (int)age.TotalHours);
        if (age.TotalDays < 7d) return GuildUiLocalization.LocalizeFormat("ui.guild.statistics.time.d", "{0}d ago", (int)age.TotalDays);
        return utc.ToLocalTime().ToString("dd MMM", GetTimestampCulture());
    }

    /// <summary>
    /// Maps the localization manager's language name to a culture for date formatting. Any name
    /// that is not listed falls back to en-US.
    /// </summary>
    private static CultureInfo GetTimestampCulture() => Assets.SimpleLocalization.LocalizationManager.Language switch
    {
        "PortugueseBR" => CultureInfo.GetCultureInfo("pt-BR"),
        "Spanish" => CultureInfo.GetCultureInfo("es-ES"),
        _ => CultureInfo.GetCultureInfo("en-US")
    };

    /// <summary>
    /// JsonUtility fills only [Serializable] classes with public fields, and the field names must
    /// match the JSON keys exactly. That is why the DTO fields below use the server's snake_case
    /// names.
    /// </summary>
    [Serializable]
    private class OverviewBundle
    {
        /// <summary>
        /// Viewer's own totals. When this section is missing from the JSON, ApplyOverviewJson keeps
        /// the previous viewer card.
        /// </summary>
        public MyDto my;
        public TopDto[] top;
        public PeriodDto period;
        public FeedEventDto[] recent_feed;
        /// <summary>
        /// The recent feed fills RecentDonations and this all-time feed fills AllTimeDonations.
        /// </summary>
        public FeedEventDto[] all_time_feed;
    }

    /// <summary>
    /// The viewer's totals, ranks, last donation and deltas for the requested period. Rank 0 is
    /// shown as unranked.
    /// </summary>
    [Serializable]
    private class MyDto
    {
        public long gold_total;
        public long gems_total;
        public int gold_rank;
        public int gems_rank;
        public int donation_count;
        public long last_gold;
        public long last_gems;
        /// <summary>
        /// Unix seconds. A value of 0 or less means no last donation, and HasLastDonation becomes
        /// false.
        /// </summary>
        public long last_ts;
        public long gold_delta;
        public long gems_delta;
        public int gold_rank_delta;
        public int count_delta;
        public string player_name;
        public int has_delta;        // 0 = prior was zero/absent → delta suppressed
    }

    /// <summary>
    /// One leaderboard row. is_viewer is 1 for the viewing player. member_since uses Unix seconds,
    /// and 0 maps to a default date, which is treated as a former member.
    /// </summary>
    [Serializable]
    private class TopDto
    {
        public int rank;
        public string account_id;
        public string player_name;
        public string role;
        public long gold_total;
        public long gems_total;
        public int donation_count;
        public long member_since;
        public float gold_share;
        public float gems_share;
        public int is_viewer;
    }

    /// <summary>
    /// Guild-wide KPI values for the period in both currencies. The deltas are kept only when
    /// has_delta is 1.
    /// </summary>
    [Serializable]
    private class PeriodDto
    {
        public long total_gold;
        public long total_gems;
        public int donor_count;
        public int member_count;
        public long avg_gold;
        public long avg_gems;
        public long largest_gold;
        public string largest_gold_by;
        public long largest_gems;
        public string largest_gems_by;
        public long total_gold_delta;
        public long total_gems_delta;
        public int donor_count_delta;
        public long avg_gold_delta;
        public long avg_gems_delta;
        public long largest_gold_delta;
        public long largest_gems_delta;
        public int has_delta;        // 0 = prior was zero/absent → delta suppressed
    }

    /// <summary>
    /// JsonUtility cannot parse a top-level JSON array, so the member table arrives wrapped in an
    /// object with a rows field.
    /// </summary>
    [Serializable]
    private class MemberTableWrapper
    {
        public MemberDto[] rows;
    }

    /// <summary>
    /// One member-table row. Its totals decide IsZeroDonor in MemberDtoToRow.
    /// </summary>
    [Serializable]
    private class MemberDto
    {
        public int rank;
        public string account_id;
        public string player_name;
        public string role;
        public long gold_total;
        public long gems_total;
        public int donation_count;
        public long last_ts;
        public long member_since;
        public int is_viewer;
    }

    /// <summary>
    /// Wrapper for a member's detail history, which is parsed in ApplyMemberDetailJson.
    /// </summary>
    [Serializable]
    private class DetailWrapper
    {
        public DetailDto[] events;
    }

    [Serializable]
    private class DetailDto
    {
        public int log_id;
        public long ts;
        public long gold_amount;
        public long gems_amount;
        /// <summary>
        /// Currency code. DetailDtoToEvent treats 7701 as Gems and any other value as Gold.
        /// </summary>
        public int currency;
    }

    [Serializable]
    private class FeedWrapper
    {
        public FeedEventDto[] events;
    }

    /// <summary>
    /// One feed entry. FeedDtoToFeedEvent accepts only currency codes 7700 and 7701.
    /// </summary>
    [Serializable]
    private class FeedEventDto
    {
        public int log_id;
        public long ts;
        public string donor_name;
        public long gold_amount;
        public long gems_amount;
        public int currency;
    }

    /// <summary>
    /// Raw JSON replies keyed by "overview:&lt;period&gt;:&lt;currency&gt;" or
    /// "membertable:&lt;period&gt;:&lt;hideZero&gt;", with the enums written as ints.
    /// </summary>
    private readonly Dictionary<string, CachedBundle> _statsCache = new Dictionary<string, CachedBundle>();

    /// <summary>
    /// Stores the JSON text, not the parsed objects, so a cache hit goes through the same
    /// Apply*Json path as a live reply.
    /// </summary>
    private class CachedBundle
    {
        public string json;
        public float fetchedAtTime;
    }

    /// <summary>
    /// Seconds a cached reply stays usable. It is measured with unscaled time, so pausing the time
    /// scale does not stretch it.
    /// </summary>
    private const float STATS_CACHE_TTL_SECONDS = 30f;
    private bool _statsCacheDirty;
    /// <summary>
    /// Set while ApplyOverviewJson replays cached JSON, so that the replay does not dequeue a key
    /// that belongs to a live request still on its way.
    /// </summary>
    private bool _replayingOverview;
    /// <summary>
    /// Overview keys in the order their commands were sent. Each live reply takes the oldest key,
    /// which assumes replies arrive in the order they were sent.
    /// </summary>
    private readonly Queue<string> _overviewKeysInFlight = new Queue<string>();

    /// <summary>
    /// Expired entries stay in the dictionary but count as misses. For example, JSON fetched at 100
    /// s is a hit at 130 s, because the age of 30 is not greater than 30, and a miss at 131 s.
    /// </summary>
    private bool TryGetCache(string key, out string json)
    {
        json = null;
        if (!_statsCache.TryGetValue(key, out CachedBundle bundle)) return false;
        if (Time.unscaledTime - bundle.fetchedAtTime > STATS_CACHE_TTL_SECONDS) return false;
        json = bundle.json;
        return true;
    }

    /// <summary>
    /// Overwrites any entry under the key and restarts its age.
    /// </summary>
    private void StoreCache(string key, string json)
    {
        _statsCache[key] = new CachedBundle { json = json, fetchedAtTime = Time.unscaledTime };
    }

    /// <summary>
    /// Empties the reply cache. When the tab is active and has a view, it requests fresh data at
    /// once. Otherwise it resets _sessionStarted, so the next OnEnable or Init starts a new session
    /// with a new view.
    /// </summary>
    public void ClearCache()
    {
        _statsCache.Clear();
        // Tab hidden on guild exit — defer SO reconstruction to OnEnable so we
        // are not building a new view that nobody will render.
        _statsCacheDirty = true;
        Debug.Log($"[INFO][{gameObject.scene.name}][GuildStatisticsTab][ClearCache] stats_cache_cleared");
        if (isActiveAndEnabled && _view != null)
        {
            _statsCacheDirty = false;
            RequestServerData();
        }
        else
        {
            _sessionStarted = false;
        }
    }

    /// <summary>
    /// Returns null when Mirror has no local player yet or that player has no PlayerGeneral
    /// component.
    /// </summary>
    private PlayerGuild GetLocalPlayerGuild()
    {
        var localPlayer = NetworkClient.localPlayer;
        if (localPlayer == null) return null;
        var general = localPlayer.GetComponent<PlayerGeneral>();
        return general != null ? general.PlayerGuild : null;
    }

    /// <summary>
    /// Serves the current selection from the cache where it can and sends only the missing
    /// requests. A request is sent only if it is not cached and not throttled. The pill cooldown
    /// starts only when something was sent.
    /// </summary>
    private void RequestServerData()
    {
        // Nothing is done, not even the cache replay, while the Mirror client is inactive.
        if (!NetworkClient.active) return;

        var localGuild = GetLocalPlayerGuild();
        if (localGuild == null)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildStatisticsTab][RequestServerData] local_player_guild_null — skipping server fetch");
            return;
        }

        // The period and currency are converted to server codes here, while the cache keys below
        // use the enums' int values.
        int timeframeCode = GuildStatsCodeTranslator.ToTimeframeCode(_period);
        int currencyCode = GuildStatsCodeTranslator.ToCurrencyCode(_currency);

        string overviewKey = "overview:" + (int)_period + ":" + (int)_currency;
        // A bool concatenates as "True" or "False". Only Hide maps to True, so All and Only
        // share one cached full table.
        string tableKey = "membertable:" + (int)_period + ":" + _hideZero;

        // Both cache lookups happen before either reply is applied, so that applying one cannot
        // change what the other lookup sees.
        bool overviewCached = TryGetCache(overviewKey, out string cachedOverview);
        bool tableCached = TryGetCache(tableKey, out string cachedTable);

        // The replay flag is reset in finally, so an exception in ApplyOverviewJson cannot leave
        // it set and misroute later live replies.
        if (overviewCached) { _replayingOverview = true; try { ApplyOverviewJson(cachedOverview); } finally { _replayingOverview = false; } }
        if (tableCached) ApplyMemberTableJson(cachedTable);

        if (overviewCached && tableCached)
        {
            Debug.Log($"[INFO][{gameObject.scene.name}][GuildStatisticsTab][RequestServerData] cache_hit_both timeframe={_period} currency={_currency}");
            return;
        }

        // Each request kind is throttled on its own. For example, with an overview sent at 10.0
        // and an uncached selection chosen at 11.0, the gap of 1.0 is under 2 seconds, so no
        // overview is sent. A later call after 12.0 sends it.
        float now = Time.unscaledTime;
        bool overviewThrottled = !overviewCached && (now - _lastOverviewDispatchTime) < CLIENT_DISPATCH_RATE_LIMIT_SECS;
        bool tableThrottled = !tableCached && (now - _lastTableDispatchTime) < CLIENT_DISPATCH_RATE_LIMIT_SECS;
        if (overviewThrottled) Debug.Log($"[INFO][{gameObject.scene.name}][GuildStatisticsTab][RequestServerData] overview_throttled_client_side elapsed={now - _lastOverviewDispatchTime:F2}s");
        if (tableThrottled) Debug.Log($"[INFO][{gameObject.scene.name}][GuildStatisticsTab][RequestServerData] table_throttled_client_side elapsed={now - _lastTableDispatchTime:F2}s");

        bool dispatchOverview = !overviewCached && !overviewThrottled;
        bool dispatchTable = !tableCached && !tableThrottled;

        Debug.Log($"[INFO][{gameObject.scene.name}][GuildStatisticsTab][RequestServerData] requesting_stats timeframe={_period} currency={_currency} ov_cached={overviewCached} tbl_cached={tableCached} ov_dispatch={dispatchOverview} tbl_dispatch={dispatchTable}");

        // The key is queued before the command is sent, so that it is waiting when the reply is
        // applied.
        if (dispatchOverview)
        {
            _inflightCmdCount++;
            _lastOverviewDispatchTime = now;
            _overviewKeysInFlight.Enqueue(overviewKey);
            localGuild.CmdRequestGuildStatsOverview(timeframeCode, currencyCode);
        }
        if (dispatchTable)
        {
            _inflightCmdCount++;
            _lastTableDispatchTime = now;
            // The table request carries only the Hide state. All and Only both fetch the full
            // table and are filtered on the client.
            localGuild.CmdRequestGuildStatsMemberTable(timeframeCode, _hideZero);
        }
        if (dispatchOverview || dispatchTable)
        {
            _requestCooldownUntil = now + CLIENT_DISPATCH_RATE_LIMIT_SECS;
            NotifyRequestStateChanged();
        }
        // The loading state reflects every pending command, including ones sent by earlier calls.
        SetSectionsLoading(_inflightCmdCount > 0);
    }

    /// <summary>
    /// Applies an overview reply, either live from the server or replayed from the cache. The
    /// finally block lowers the in-flight count before Refresh runs, so Refresh can see zero
    /// pending commands and clear the loading state. A parse failure is logged and does not trigger
    /// a refresh.
    /// </summary>
    public void ApplyOverviewJson(string jsonBundle)
    {
        if (_view == null) return;
        bool needsRefresh = false;
        try
        {
            // A live reply takes the key recorded when its request was sent, in dispatch order. A
            // cached replay uses the current selection.
            string currentKey = "overview:" + (int)_period + ":" + (int)_currency;
            string cacheKey = !_replayingOverview && _overviewKeysInFlight.Count > 0 ? _overviewKeysInFlight.Dequeue() : currentKey;
            var bundle = JsonUtility.FromJson<OverviewBundle>(jsonBundle);
            // A null parse result still lowers the count in finally, but the view is left as it
            // was.
            if (bundle == null) { LogWarning("ApplyOverviewJson", "parse_returned_null"); return; }

            // The reply is cached under the selection it was requested for, and shown only if
            // that selection is still current.
            StoreCache(cacheKey, jsonBundle);
            // A reply for a selection that is no longer current is only cached. The view is still
            // refreshed, so the lowered count can clear the loading state.
            if (cacheKey != currentKey)
            {
                Debug.Log($"[INFO][{gameObject.scene.name}][GuildStatisticsTab][ApplyOverviewJson] overview_for_other_selection_cached_only key={cacheKey} current={currentKey}");
                needsRefresh = true;
                return;
            }
            // The "Updated" time is stamped when the reply is applied, including cache replays,
            // not when the server produced the data.
            _view.LastUpdatedUtc = DateTime.UtcNow;

            // Sections missing from the bundle keep their previous values. The two feeds are
            // always replaced, and a missing feed becomes an empty list.
            if (bundle.my != null) ApplyMyDto(bundle.my);
            if (bundle.top != null) ApplyTopDtos(bundle.top);
            if (bundle.period != null) ApplyPeriodDto(bundle.period);
            ApplyFeedDtos(bundle.recent_feed, false);
            ApplyFeedDtos(bundle.all_time_feed, true);

            Debug.Log($"[INFO][{gameObject.scene.name}][GuildStatisticsTab][ApplyOverviewJson] overview_applied top_count={bundle.top?.Length ?? 0} recent_feed={bundle.recent_feed?.Length ?? 0} all_time_feed={bundle.all_time_feed?.Length ?? 0}");
            needsRefresh = true;
        }
        catch (Exception ex) { LogWarning("ApplyOverviewJson", "parse_failed ex=" + ex.Message); }
        finally
        {
            _inflightCmdCount = Mathf.Max(0, _inflightCmdCount - 1);
            NotifyRequestStateChanged();
        }
        if (needsRefresh) Refresh();
    }

    /// <summary>
    /// Applies a member-table reply and caches it under the selection current at apply time. Unlike
    /// the overview, there is no queue of sent keys. An empty rows array still parses and gives an
    /// empty table, and only a missing rows field is treated as a failure.
    /// </summary>
    public void ApplyMemberTableJson(string json)
    {
        if (_view == null) return;
        bool needsRefresh = false;
        try
        {
            var wrapper = JsonUtility.FromJson<MemberTableWrapper>(json);
            if (wrapper?.rows == null) { LogWarning("ApplyMemberTableJson", "parse_returned_null_or_empty_rows"); return; }

            string cacheKey = "membertable:" + (int)_period + ":" + _hideZero;
            StoreCache(cacheKey, json);
            var newList = new List<GuildStatisticsView.MemberRow>(wrapper.rows.Length);
            foreach (var m in wrapper.rows) newList.Add(MemberDtoToRow(m));
            _view.AllMembers = newList;

            Debug.Log($"[INFO][{gameObject.scene.name}][GuildStatisticsTab][ApplyMemberTableJson] member_table_applied row_count={newList.Count}");
            needsRefresh = true;
        }
        catch (Exception ex) { LogWarning("ApplyMemberTableJson", "parse_failed ex=" + ex.Message); }
        finally
        {
            _inflightCmdCount = Mathf.Max(0, _inflightCmdCount - 1);
            NotifyRequestStateChanged();
        }
        if (needsRefresh) Refresh();
    }

    /// <summary>
    /// Applies a detail history only if its account id matches the open donor. It does not touch
    /// the in-flight count. On a parse failure the spinner stays until the detail safety routine
    /// hides it.
    /// </summary>
    public void ApplyMemberDetailJson(string accountId, string json)
    {
        if (_view == null) return;
        try
        {
            if (_currentDetailDonor == null || _currentDetailDonor.AccountId != accountId)
            {
                string expectedId = _currentDetailDonor?.AccountId ?? "(none)";
                Debug.Log($"[INFO][client][GuildStatisticsTab][ApplyMemberDetailJson] stale_member_detail_response_dropped expected={expectedId} got={accountId}");
                return;
            }

            var result = JsonUtility.FromJson<DetailWrapper>(json);
            if (result?.events == null) { LogWarning("ApplyMemberDetailJson", "parse_returned_null_or_empty_events"); return; }

            var newList = new List<GuildStatisticsView.DonationEvent>(result.events.Length);
            foreach (var e in result.events) newList.Add(DetailDtoToEvent(e));

            // The events go into ViewerHistory. Refresh copies them into the sheet, recomputes the
            // totals and then empties ViewerHistory. An empty events array hides the spinner but
            // leaves the sheet's rows and totals as they were.
            _view.ViewerHistory = newList;
            Debug.Log($"[INFO][{gameObject.scene.name}][GuildStatisticsTab][ApplyMemberDetailJson] member_detail_applied accountId={accountId} event_count={newList.Count}");
            HideDetailSpinner();
            Refresh();
        }
        catch (Exception ex) { LogWarning("ApplyMemberDetailJson", "parse_failed ex=" + ex.Message); }
    }

    private void ApplyMyDto(MyDto d)
    {
        // When has_delta is not 1, every delta becomes null, which marks it as having no prior
        // value. Timestamps of 0 or less become default dates and clear HasLastDonation.
        bool hasDelta = d.has_delta == 1;
        _view.Viewer = new GuildStatisticsView.ViewerCard
        {
            PlayerName = d.player_name ?? string.Empty,
            GoldAmount = d.gold_total,
            GemsAmount = d.gems_total,
            GoldRank = d.gold_rank,
            GemsRank = d.gems_rank,
            DonationCount = d.donation_count,
            LastDonationGold = d.last_gold,
            LastDonationGems = d.last_gems,
            LastDonationTime = d.last_ts > 0 ? _epoch.AddSeconds(d.last_ts) : default,
            HasLastDonation = d.last_ts > 0,
            GoldDelta = hasDelta ? d.gold_delta : (long?)null,
            GemsDelta = hasDelta ? d.gems_delta : (long?)null,
            GoldRankDelta = hasDelta ? d.gold_rank_delta : (int?)null,
            CountDelta = hasDelta ? d.count_delta : (int?)null
        };
    }

    /// <summary>
    /// Rebuilds the leaderboard from the server rows in the order received. Null strings become
    /// empty strings, and member_since of 0 or less becomes a default date, which means former
    /// member.
    /// </summary>
    private void ApplyTopDtos(TopDto[] tops)
    {
        var list = new List<GuildStatisticsView.DonorRow>(tops.Length);
        foreach (var d in tops)
            list.Add(new GuildStatisticsView.DonorRow
            {
                Rank = d.rank,
                AccountId = d.account_id ?? string.Empty,
                PlayerName = d.player_name ?? string.Empty,
                Role = d.role ?? string.Empty,
                GoldAmount = d.gold_total,
                GemsAmount = d.gems_total,
                DonationCount = d.donation_count,
                MemberSince = d.member_since > 0 ? _epoch.AddSeconds(d.member_since) : default,
                GoldSharePercent = d.gold_share,
                GemsSharePercent = d.gems_share,
                IsViewer = d.is_viewer == 1
            });
        _view.Leaderboard = list;
    }

    /// <summary>
    /// Replaces the KPI set. Each delta is null unless has_delta is 1. Null name strings for the
    /// largest donations become empty strings.
    /// </summary>
    private void ApplyPeriodDto(PeriodDto d)
    {
        bool hasDelta = d.has_delta == 1;
        _view.Totals = new GuildStatisticsView.KpiSet
        {
            TotalGold = d.total_gold,
            TotalGems = d.total_gems,
            DonorCount = d.donor_count,
            TotalMemberCount = d.member_count,
            AverageGold = d.avg_gold,
            AverageGems = d.avg_gems,
            LargestGold = d.largest_gold,
            LargestGoldByName = d.largest_gold_by ?? string.Empty,
            LargestGems = d.largest_gems,
            LargestGemsByName = d.largest_gems_by ?? string.Empty,
            TotalGoldDelta = hasDelta ? d.total_gold_delta : (long?)null,
            TotalGemsDelta = hasDelta ? d.total_gems_delta : (long?)null,
            DonorCountDelta = hasDelta ? d.donor_count_delta : (int?)null,
            AverageGoldDelta = hasDelta ? d.avg_gold_delta : (long?)null,
            AverageGemsDelta = hasDelta ? d.avg_gems_delta : (long?)null,
            LargestGoldDelta = hasDelta ? d.largest_gold_delta : (long?)null,
            LargestGemsDelta = hasDelta ? d.largest_gems_delta : (long?)null
        };
    }

    /// <summary>
    /// A null or empty array replaces the target feed with an empty list. Rows with an unknown
    /// currency are dropped, so the resulting feed can be shorter than the array.
    /// </summary>
    private void ApplyFeedDtos(FeedEventDto[] dtos, bool isAllTime)
    {
        if (dtos == null || dtos.Length == 0)
        {
            if (isAllTime) _view.AllTimeDonations = new List<GuildStatisticsView.DonationFeedEvent>();
            else _view.RecentDonations = new List<GuildStatisticsView.DonationFeedEvent>();
            return;
        }

        var feed = new List<GuildStatisticsView.DonationFeedEvent>(dtos.Length);
        foreach (var e in dtos)
        {
            var feedEvent = FeedDtoToFeedEvent(e);
            if (feedEvent == null) continue;
            feed.Add(feedEvent);
        }

        if (isAllTime) _view.AllTimeDonations = feed;
        else _view.RecentDonations = feed;
    }

    /// <summary>
    /// A member is a zero donor when both the gold and gems totals are exactly 0 for the requested
    /// period. Zero donors get muted styling, dashes and sorting below donors.
    /// </summary>
    private static GuildStatisticsView.MemberRow MemberDtoToRow(MemberDto m) =>
        new GuildStatisticsView.MemberRow
        {
            Rank = m.rank,
            AccountId = m.account_id ?? string.Empty,
            PlayerName = m.player_name ?? string.Empty,
            Role = m.role ?? string.Empty,
            GoldAmount = m.gold_total,
            GemsAmount = m.gems_total,
            DonationCount = m.donation_count,
            HasLastDonation = m.last_ts > 0,
            LastDonation = m.last_ts > 0 ? _epoch.AddSeconds(m.last_ts) : default,
            MemberSince = m.member_since > 0 ? _epoch.AddSeconds(m.member_since) : default,
            IsViewer = m.is_viewer == 1,
            IsZeroDonor = m.gold_total == 0L && m.gems_total == 0L
        };

    /// <summary>
    /// Any code other than 7701 becomes Gold, so unknown codes are not filtered out here, unlike in
    /// FeedDtoToFeedEvent.
    /// </summary>
    private static GuildStatisticsView.DonationEvent DetailDtoToEvent(DetailDto e)
    {
        var currency = e.currency == 7701 ? GuildStatisticsView.Currency.Gems : GuildStatisticsView.Currency.Gold;
        return new GuildStatisticsView.DonationEvent
        {
            LogId = e.log_id,
            Timestamp = e.ts > 0 ? _epoch.AddSeconds(e.ts) : default,
            GoldAmount = e.gold_amount,
            GemsAmount = e.gems_amount,
            DonationCurrency = currency
        };
    }

    /// <summary>
    /// Returns null for codes other than 7700 and 7701. ApplyFeedDtos skips those nulls.
    /// </summary>
    private static GuildStatisticsView.DonationFeedEvent FeedDtoToFeedEvent(FeedEventDto f)
    {
        GuildStatisticsView.Currency currency;
        if (f.currency == 7700) currency = GuildStatisticsView.Currency.Gold;
        else if (f.currency == 7701) currency = GuildStatisticsView.Currency.Gems;
        else
        {
            Debug.LogWarning($"[WARNING][client][GuildStatisticsTab][FeedDtoToFeedEvent] unknown_currency={f.currency} log_id={f.log_id} — row skipped");
            return null;
        }
        return new GuildStatisticsView.DonationFeedEvent
        {
            LogId = f.log_id,
            Timestamp = f.ts > 0 ? _epoch.AddSeconds(f.ts) : default,
            DonorName = f.donor_name ?? string.Empty,
            GoldAmount = f.gold_amount,
            GemsAmount = f.gems_amount,
            DonationCurrency = currency
        };
    }

    /// <summary>
    /// Exposes the current view and a revision counter that Refresh increments on every call, even
    /// when no view exists, so outside code can notice that a repaint happened.
    /// </summary>
    internal GuildStatisticsView RecordsView => _view;
    internal int RecordsRevision { get; private set; }

    /// <summary>
    /// Opens the detail sheet for a member-table row by converting it to a donor row, the same way
    /// a table click does.
    /// </summary>
    internal void OpenRecordsMember(GuildStatisticsView.MemberRow member)
    {
        OpenDetailSheet(MemberToDonor(member));
    }

    // ─── Lifecycle ────────────────────────────────────────────────────────

    public void RefreshLanguage()
    {
        // Reapplies the static texts and rebinds every data-driven label for the new language.
        // RefreshItems makes each visible list row run its bindItem again, so row texts and date
        // formats follow the new culture.
        if (_contentRoot == null) return;
        SetupLocalization();
        BindUpdatedLabel();
        if (_view != null)
        {
            bool isAllTime = _period == GuildStatisticsView.Period.AllTime;
            BindViewerCard(isAllTime);
            BindKpiCards(isAllTime);
            BindLeaderboardHeader();
            BindTableHeader();
            ApplyZeroFilterLabel();
            UpdateTableFooter();
            _leaderboardList?.RefreshItems();
            _tableList?.RefreshItems();
            _detailHistoryList?.RefreshItems();
            _eventsList?.RefreshItems();
            // The former-member label and join date of an open detail sheet are redrawn here,
            // because they are not list rows.
            if (_currentDetailDonor != null) BindDetailMembership(_currentDetailDonor);
        }
        UpdateSortIndicators();
        UpdateLeaderboardSortIndicators();
        UpdateDetailSortIndicators();
        UpdateAllrosterSortIndicators();
        UpdateEventsSortIndicators();
    }

    /// <summary>
    /// True only for Hide. It is sent with the member-table request and is part of its
    /// cache key.
    /// </summary>
    private bool _hideZero => _zeroFilter == ZeroFilter.Hide;

    /// <summary>
    /// Binds the tab to a content root. Every call queries the elements, icons and static texts
    /// again. Handlers are wired only for a new root. A data session starts if the component is
    /// active and no session is running.
    /// </summary>
    public void Init(VisualElement contentRoot)
    {
        _contentRoot = contentRoot;
        if (_contentRoot == null)
        {
            LogWarning("Init", "content root missing");
            return;
        }
        // Unregistering before registering keeps one geometry callback, however many times Init
        // runs on the same root.
        _contentRoot.UnregisterCallback<GeometryChangedEvent>(OnStatsGeometryChanged);
        _contentRoot.RegisterCallback<GeometryChangedEvent>(OnStatsGeometryChanged);
        QueryElements();
        ApplyStatisticsIcons();
        SetupLocalization();
        if (_boundControlsRoot != contentRoot)
        {
            SetupControls();
            SetupLeaderboardList();
            SetupTableList();
            SetupDetailSheet();
            SetupAllrosterSheet();
            SetupEventsSheet();
            _boundControlsRoot = contentRoot;
        }
        else
        {
            // For the same root only the pill-lock listener is restored, because OnDisable removes
            // all request-state listeners.
            WirePillLockState();
        }
        if (isActiveAndEnabled && !_sessionStarted) BeginActiveSession();
    }

    /// <summary>
    /// Sets section header icons from named sprites. Each call is a no-op when its element is not
    /// found.
    /// </summary>
    private void ApplyStatisticsIcons()
    {
        SetGuildStatisticsIcon("stats-you-rank-icon", "guild_v3_honor");
        SetGuildStatisticsIcon("stats-kpi-donors-icon", "guild_v3_members");
        SetGuildStatisticsIcon("stats-leaderboard-icon", "guild_v3_statistics");
        SetGuildStatisticsIcon("stats-table-icon", "guild_v3_members");
        SetGuildStatisticsIcon("stats-detail-icon", "guild_v3_donations");
        SetGuildStatisticsIcon("stats-allroster-icon", "guild_v3_members");
        SetGuildStatisticsIcon("stats-events-icon", "guild_v3_logs");
    }

    /// <summary>
    /// The sprite is assigned even when it is null, which clears any earlier icon. Only the first
    /// missing guild icon is logged.
    /// </summary>
    private void SetGuildStatisticsIcon(string elementName, string spriteName)
    {
        VisualElement el = _contentRoot?.Q<VisualElement>(elementName);
        if (el == null) return;
        Sprite sprite = list_of_resourcesDB.instance?.getSpriteFromAllAtlas(spriteName);
        AtlasIcon.Set(el, sprite, true);
        if (sprite != null) return;
        if (_guildIconMissingLogged) return;
        _guildIconMissingLogged = true;
        LogWarning("SetGuildStatisticsIcon", "guild_icon_missing name=" + spriteName);
    }

    /// <summary>
    /// Forces a new session, so Init rebuilds the view and requests data even if a session was
    /// already running.
    /// </summary>
    public void ForceRebind(VisualElement contentRoot)
    {
        _sessionStarted = false;
        Init(contentRoot);
    }

    /// <summary>
    /// Does nothing until Init has set a root. After that it restores the pill-lock listener
    /// removed in OnDisable and starts a session.
    /// </summary>
    private void OnEnable()
    {
        if (_contentRoot == null) return;
        WirePillLockState();
        BeginActiveSession();
    }

    /// <summary>
    /// Stops the loading spinner, both safety routines and the countdown, and drops the
    /// request-state listeners. Resetting _sessionStarted makes the next OnEnable build a new view
    /// and request data.
    /// </summary>
    private void OnDisable()
    {
        _contentRoot?.UnregisterCallback<GeometryChangedEvent>(OnStatsGeometryChanged);
        _sessionStarted = false;
        _spinnerRotateSchedule?.Pause();
        _spinnerRotateSchedule = null;
        StopSpinnerSafety();
        StopDetailSpinnerSafety();
        StopPillLockCountdown();
        ClearRequestStateListeners();
    }

    /// <summary>
    /// Adds the compact layout class whenever the content root is narrower than 960 pixels, and
    /// removes it otherwise.
    /// </summary>
    private void OnStatsGeometryChanged(GeometryChangedEvent evt)
    {
        _contentRoot?.EnableInClassList("stats-responsive-compact", evt.newRect.width < 960f);
    }

    /// <summary>
    /// Runs at most once per session. LoadView may already refresh from cached replies, and the
    /// Refresh here paints the current view state either way.
    /// </summary>
    private void BeginActiveSession()
    {
        if (_sessionStarted || _contentRoot == null) return;
        LoadView();
        Refresh();
        _sessionStarted = true;
    }

    /// <summary>
    /// Builds a new, empty view, which discards all data from the previous session, and then
    /// requests data. Cached replies can fill the view again inside RequestServerData.
    /// </summary>
    private void LoadView()
    {
        _view = new GuildStatisticsView
        {
            SelectedPeriod = _period,
            SelectedCurrency = _currency,
            LastUpdatedUtc = DateTime.UtcNow,
            Totals = new GuildStatisticsView.KpiSet(),
            Leaderboard = new List<GuildStatisticsView.DonorRow>(),
            AllMembers = new List<GuildStatisticsView.MemberRow>(),
            ViewerHistory = new List<GuildStatisticsView.DonationEvent>()
        };
        RequestServerData();
    }

    /// <summary>
    /// Caches element references. QSafe logs each missing element. The two spinner icons and the
    /// card roots are queried without a warning, and the card roots are found by class name rather
    /// than element name.
    /// </summary>
    private void QueryElements()
    {
        _periodDay = QSafe<Button>("stats-period-day");
        _periodWeek = QSafe<Button>("stats-period-week");
        _periodMonth = QSafe<Button>("stats-period-month");
        _period3m = QSafe<Button>("stats-period-3m");
        _periodAll = QSafe<Button>("stats-period-all");
        _currencyGold = QSafe<Button>("stats-currency-gold");
        _currencyGems = QSafe<Button>("stats-currency-gems");
        _updatedLabel = QSafe<Label>("stats-updated-label");

        _youTitle = QSafe<Label>("stats-you-title");
        _youDonationsLabel = QSafe<Label>("stats-you-donations-label");
        _youDonations = QSafe<Label>("stats-you-donations");
        _youDonationsIcon = QSafe<VisualElement>("stats-you-donations-icon");
        _youRankLabel = QSafe<Label>("stats-you-rank-label");
        _youRank = QSafe<Label>("stats-you-rank");
        _youCountLabel = QSafe<Label>("stats-you-count-label");
        _youCount = QSafe<Label>("stats-you-count");
        _youLastLabel = QSafe<Label>("stats-you-last-label");
        _youLast = QSafe<Label>("stats-you-last");
        _youLastIcon = QSafe<VisualElement>("stats-you-last-icon");
        _youLastMeta = QSafe<Label>("stats-you-last-meta");

        _kpiTotalLabel = QSafe<Label>("stats-kpi-total-label");
        _kpiTotal = QSafe<Label>("stats-kpi-total");
        _kpiTotalIcon = QSafe<VisualElement>("stats-kpi-total-icon");
        _kpiTotalMeta = QSafe<Label>("stats-kpi-total-meta");
        _kpiDonorsLabel = QSafe<Label>("stats-kpi-donors-label");
        _kpiDonors = QSafe<Label>("stats-kpi-donors");
        _kpiDonorsFill = QSafe<VisualElement>("stats-kpi-donors-fill");
        _kpiDonorsMeta = QSafe<Label>("stats-kpi-donors-meta");
        _kpiAverageLabel = QSafe<Label>("stats-kpi-average-label");
        _kpiAverage = QSafe<Label>("stats-kpi-average");
        _kpiAverageIcon = QSafe<VisualElement>("stats-kpi-average-icon");
        _kpiAverageNote = QSafe<Label>("stats-kpi-average-note");
        _kpiLargestLabel = QSafe<Label>("stats-kpi-largest-label");
        _kpiLargest = QSafe<Label>("stats-kpi-largest");
        _kpiLargestIcon = QSafe<VisualElement>("stats-kpi-largest-icon");
        _kpiLargestBy = QSafe<Label>("stats-kpi-largest-by");

        _leaderboardTitle = QSafe<Label>("stats-leaderboard-title");
        _leaderboardList = QSafe<ListView>("stats-leaderboard-list");
        _leaderboardOverflow = QSafe<Label>("stats-leaderboard-overflow-label");
        _showallBtn = QSafe<Button>("stats-leaderboard-showall-btn");

        _tableTitleLabel = QSafe<Label>("stats-table-title-label");
        _hideZeroToggle = QSafe<Button>("stats-table-hidezero-toggle");
        _searchInput = QSafe<TextField>("stats-table-search-input");
        _tableColGold = QSafe<Label>("stats-table-col-gold");
        _tableColGems = QSafe<Label>("stats-table-col-gems");
        _tableList = QSafe<ListView>("stats-table-list");
        _tableFooter = QSafe<Label>("stats-table-footer-label");
        _showEventsBtn = QSafe<Button>("stats-table-show-events-btn");

        _emptyRoot = QSafe<VisualElement>("stats-empty-root");
        _emptyViewAlltimeBtn = QSafe<Button>("stats-empty-viewalltime-btn");
        _emptyDonateBtn = QSafe<Button>("stats-empty-donate-btn");

        _detailSheet = QSafe<VisualElement>("stats-detail-sheet");
        _detailName = QSafe<Label>("stats-detail-name");
        _detailSince = QSafe<Label>("stats-detail-since");
        _detailTotalsGold = QSafe<Label>("stats-detail-totals-gold");
        _detailGoldIcon = QSafe<VisualElement>("stats-detail-gold-icon");
        _detailTotalsGems = QSafe<Label>("stats-detail-totals-gems");
        _detailGemsIcon = QSafe<VisualElement>("stats-detail-gems-icon");
        _detailTotalsCount = QSafe<Label>("stats-detail-totals-count");
        _detailHistoryTitle = QSafe<Label>("stats-detail-history-title");
        _detailHistoryBanner = QSafe<Label>("stats-detail-history-banner");
        _detailHistoryList = QSafe<ListView>("stats-detail-history-list");
        _detailCloseBtn = QSafe<Button>("stats-detail-close-btn");
        _detailSpinner = QSafe<VisualElement>("stats-detail-spinner");
        _detailSpinnerIcon = _contentRoot?.Q<VisualElement>("stats-detail-spinner-icon");

        _allrosterSheet = QSafe<VisualElement>("stats-allroster-sheet");
        _allrosterTitle = QSafe<Label>("stats-allroster-title");
        _allrosterList = QSafe<ListView>("stats-allroster-list");
        _allrosterCloseBtn = QSafe<Button>("stats-allroster-close-btn");

        _eventsSheet = QSafe<VisualElement>("stats-events-sheet");
        _eventsTitle = QSafe<Label>("stats-events-title");
        _eventsList = QSafe<ListView>("stats-events-list");
        _eventsCloseBtn = QSafe<Button>("stats-events-close-btn");

        _spinner = QSafe<VisualElement>("stats-spinner");
        _spinnerIcon = _contentRoot?.Q<VisualElement>("stats-spinner-icon");
        _spinnerLabel = RecordQuery<Label>("stats-spinner-label");
        _periodCooldownLabel = QSafe<Label>("stats-period-cooldown-label");
        _youCardRoot = QSafe<VisualElement>("stats-you-card");
        // Found by class name. The first match under the root is used.
        _kpiGridRoot = _contentRoot?.Q<VisualElement>(className: "stats-kpi-grid");
        _leaderboardCardRoot = _contentRoot?.Q<VisualElement>(className: "stats-leaderboard-card");
        _tableCardRoot = _contentRoot?.Q<VisualElement>(className: "stats-table-card");
    }

    /// <summary>
    /// Sets every static label, button text and column header. It runs again on each Init and
    /// language change, so repeated calls only overwrite texts.
    /// </summary>
    private void SetupLocalization()
    {
        GuildUiLocalization.SetText(_periodDay, "ui.guild.statistics.timeframe.day", "1 Day");
        GuildUiLocalization.SetText(_periodWeek, "ui.guild.statistics.timeframe.week", "Week");
        GuildUiLocalization.SetText(_periodMonth, "ui.guild.statistics.timeframe.month", "Month");
        GuildUiLocalization.SetText(_period3m, "ui.guild.statistics.timeframe.threemonths", "3 Months");
        GuildUiLocalization.SetText(_periodAll, "ui.guild.statistics.timeframe.alltime", "All Time");
        GuildUiLocalization.SetText(_currencyGold, "ui.guild.statistics.currency.gold", "Gold");
        GuildUiLocalization.SetText(_currencyGems, "ui.guild.statistics.currency.gems", "Gems");
        GuildUiLocalization.SetText(_kpiTotalLabel, "ui.guild.statistics.kpi.total", "Total Donated");
        GuildUiLocalization.SetText(_kpiDonorsLabel, "ui.guild.statistics.kpi.donors", "Donors");
        GuildUiLocalization.SetText(_kpiDonorsMeta, "ui.guild.statistics.kpi.donors.coverage", "members who donated ≥1 in window");
        GuildUiLocalization.SetText(_kpiAverageLabel, "ui.guild.statistics.kpi.average", "Average per Donor");
        GuildUiLocalization.SetText(_kpiAverageNote, "ui.guild.statistics.kpi.average.note", "total ÷ donors");
        GuildUiLocalization.SetText(_kpiLargestLabel, "ui.guild.statistics.kpi.largest", "Largest Single Donation");
        GuildUiLocalization.SetText(_youDonationsLabel, "ui.guild.statistics.you.donations", "Donated");
        GuildUiLocalization.SetText(_youRankLabel, "ui.guild.statistics.you.rank", "Rank");
        GuildUiLocalization.SetText(_youCountLabel, "ui.guild.statistics.you.count", "Donations");
        GuildUiLocalization.SetText(_youLastLabel, "ui.guild.statistics.you.last", "Last");
        ApplyZeroFilterLabel();
        if (_searchInput != null)
            GuildUiLocalization.SetPlaceholder(_searchInput, "ui.guild.statistics.table.search.placeholder", "Name…");
        GuildUiLocalization.SetText(_detailHistoryTitle, "ui.guild.statistics.detail.history.title", "Donation History · all time");
        GuildUiLocalization.SetText(_detailCloseBtn, "ui.guild.statistics.detail.close", "✕");
        GuildUiLocalization.SetText(_allrosterCloseBtn, "ui.guild.statistics.detail.close", "✕");
        GuildUiLocalization.SetText(_emptyViewAlltimeBtn, "ui.guild.statistics.empty.viewalltime", "View All Time");
        GuildUiLocalization.SetText(_emptyDonateBtn, "ui.guild.statistics.empty.donate", "Donate");
        SetColHeader("stats-table-col-rank", "ui.guild.statistics.table.col.rank", "#");
        SetColHeader("stats-table-col-name", "ui.guild.statistics.table.col.name", "Name");
        SetColHeader("stats-table-col-gold", "ui.guild.statistics.table.col.gold", "Gold");
        SetColHeader("stats-table-col-gems", "ui.guild.statistics.table.col.gems", "Gems");
        SetColHeader("stats-table-col-last", "ui.guild.statistics.table.col.last", "Last");
        SetColHeader("stats-table-col-since", "ui.guild.statistics.table.col.since", "Since");
        SetColHeader("stats-lb-col-rank", "ui.guild.statistics.leaderboard.col.rank", "#");
        SetColHeader("stats-lb-col-name", "ui.guild.statistics.leaderboard.col.name", "Name");
        SetColHeader("stats-lb-col-amount", "ui.guild.statistics.leaderboard.col.amount", "Donated");
        SetColHeader("stats-detail-col-date", "ui.guild.statistics.detail.col.date", "Date");
        SetColHeader("stats-detail-col-gold", "ui.guild.statistics.detail.col.gold", "Gold");
        SetColHeader("stats-detail-col-gems", "ui.guild.statistics.detail.col.gems", "Gems");
        SetColHeader("stats-allroster-col-rank", "ui.guild.statistics.allroster.col.rank", "#");
        SetColHeader("stats-allroster-col-name", "ui.guild.statistics.allroster.col.name", "Name");
        SetColHeader("stats-allroster-col-amount", "ui.guild.statistics.allroster.col.amount", "Donated");
        SetColHeader("stats-events-col-time", "ui.guild.statistics.events.col.time", "Time");
        SetColHeader("stats-events-col-donor", "ui.guild.statistics.events.col.donor", "Donor");
        SetColHeader("stats-events-col-gold", "ui.guild.statistics.events.col.gold", "Gold");
        SetColHeader("stats-events-col-gems", "ui.guild.statistics.events.col.gems", "Gems");
        GuildUiLocalization.SetText(RecordQuery<Label>("stats-detail-totals-gold-label"), "ui.guild.statistics.detail.totals.gold", "Gold");
        GuildUiLocalization.SetText(RecordQuery<Label>("stats-detail-totals-gems-label"), "ui.guild.statistics.detail.totals.gems", "Gems");
        GuildUiLocalization.SetText(RecordQuery<Label>("stats-detail-totals-count-label"), "ui.guild.statistics.detail.totals.count", "Donations");
        GuildUiLocalization.SetText(_showEventsBtn, "ui.guild.statistics.events.showall", "Recent Donations");
        GuildUiLocalization.SetText(_eventsCloseBtn, "ui.guild.statistics.detail.close", "✕");
        GuildUiLocalization.SetText(_spinnerLabel, "ui.guild.statistics.loading", "Loading…");
        GuildUiLocalization.SetText(RecordQuery<Label>("stats-detail-spinner-label"), "ui.guild.statistics.loading", "Loading…");
    }

    /// <summary>
    /// Skips headers that are not found. RecordQuery also searches the whole panel, so headers
    /// outside the content root are found too.
    /// </summary>
    private void SetColHeader(string elementName, string locKey, string fallback)
    {
        var label = RecordQuery<Label>(elementName);
        if (label != null) GuildUiLocalization.SetText(label, locKey, fallback);
    }

    // ─── Controls ─────────────────────────────────────────────────────────

    private void SetupControls()
    {
        // Wires the controls once per bound root. Only the zero-filter toggle removes its handler
        // before adding it. The other handlers rely on the _boundControlsRoot guard in Init.
        SetupPeriodButton(_periodDay, GuildStatisticsView.Period.Day);
        SetupPeriodButton(_periodWeek, GuildStatisticsView.Period.Week);
        SetupPeriodButton(_periodMonth, GuildStatisticsView.Period.Month);
        SetupPeriodButton(_period3m, GuildStatisticsView.Period.ThreeMonths);
        SetupPeriodButton(_periodAll, GuildStatisticsView.Period.AllTime);
        SetupCurrencyButton(_currencyGold, GuildStatisticsView.Currency.Gold);
        SetupCurrencyButton(_currencyGems, GuildStatisticsView.Currency.Gems);

        if (_hideZeroToggle != null)
        {
            _hideZeroToggle.clicked -= OnHideZeroClicked;
            _hideZeroToggle.clicked += OnHideZeroClicked;
        }
        if (_searchInput != null)
        {
            // Each change in the text field filters the already loaded rows again. No request is
            // sent.
            _searchInput.RegisterValueChangedCallback(evt =>
            {
                _searchFilter = evt.newValue ?? string.Empty;
                RebuildTableRows();
            });
        }

        WireTableSortHeader("stats-table-col-rank", TableSortField.Rank);
        WireTableSortHeader("stats-table-col-name", TableSortField.Name);
        WireTableSortHeader("stats-table-col-gold", TableSortField.Gold);
        WireTableSortHeader("stats-table-col-gems", TableSortField.Gems);
        WireTableSortHeader("stats-table-col-last", TableSortField.Last);
        WireTableSortHeader("stats-table-col-since", TableSortField.Since);
        WireLeaderboardSortHeader("stats-lb-col-rank", LeaderboardSortField.Rank);
        WireLeaderboardSortHeader("stats-lb-col-name", LeaderboardSortField.Name);
        WireLeaderboardSortHeader("stats-lb-col-amount", LeaderboardSortField.Amount);

        if (_showallBtn != null) _showallBtn.clicked += OpenAllrosterSheet;
        if (_showEventsBtn != null) _showEventsBtn.clicked += OpenEventsSheet;

        // The empty-state button reuses the period handler, so it selects All Time and requests
        // data like the All Time pill.
        SetupPeriodButton(_emptyViewAlltimeBtn, GuildStatisticsView.Period.AllTime);
        if (_emptyDonateBtn != null)
            _emptyDonateBtn.clicked += () => GetComponent<GuildPanelController>()?.SwitchTab(GuildPanelController.GuildTab.Donations);

        WirePillLockState();
    }

    /// <summary>
    /// Removing the handler before adding it keeps one subscription across repeated Init and
    /// OnEnable calls.
    /// </summary>
    private void WirePillLockState()
    {
        OnRequestStateChanged -= OnRequestStateChangedHandler;
        OnRequestStateChanged += OnRequestStateChangedHandler;
        ApplyPillLockVisuals();
    }

    private void OnRequestStateChangedHandler()
    {
        ApplyPillLockVisuals();
    }

    /// <summary>
    /// Locks only the five period pills while a command is pending or the cooldown runs, and marks
    /// them with the pending class. Any countdown schedule is replaced by one that ticks every 250
    /// ms on the first period button, or on the root if that button is missing.
    /// </summary>
    private void ApplyPillLockVisuals()
    {
        bool locked = IsRequestInFlight || Time.unscaledTime < RequestCooldownUntil;
        _periodDay?.SetEnabled(!locked);
        _periodWeek?.SetEnabled(!locked);
        _periodMonth?.SetEnabled(!locked);
        _period3m?.SetEnabled(!locked);
        _periodAll?.SetEnabled(!locked);
        _periodDay?.EnableInClassList("ll-toggle-pill--pending", locked);
        _periodWeek?.EnableInClassList("ll-toggle-pill--pending", locked);
        _periodMonth?.EnableInClassList("ll-toggle-pill--pending", locked);
        _period3m?.EnableInClassList("ll-toggle-pill--pending", locked);
        _periodAll?.EnableInClassList("ll-toggle-pill--pending", locked);

        if (locked)
        {
            UpdateCountdownText();
            if (_periodCooldownLabel != null) _periodCooldownLabel.style.display = DisplayStyle.Flex;
            _pillLockCountdownSchedule?.Pause();
            _pillLockCountdownSchedule = null;
            VisualElement host = _periodDay ?? _contentRoot;
            if (host != null)
                _pillLockCountdownSchedule = host.schedule.Execute(TickPillLockCountdown).Every(250);
        }
        else
        {
            StopPillLockCountdown();
        }
    }

    /// <summary>
    /// Each tick checks the lock again. Once it ends, the tick stops the countdown and re-enables
    /// the pills itself, because nothing else may call ApplyPillLockVisuals at that moment.
    /// </summary>
    private void TickPillLockCountdown()
    {
        bool locked = IsRequestInFlight || Time.unscaledTime < RequestCooldownUntil;
        if (!locked)
        {
            StopPillLockCountdown();
            _periodDay?.SetEnabled(true);
            _periodWeek?.SetEnabled(true);
            _periodMonth?.SetEnabled(true);
            _period3m?.SetEnabled(true);
            _periodAll?.SetEnabled(true);
            _periodDay?.EnableInClassList("ll-toggle-pill--pending", false);
            _periodWeek?.EnableInClassList("ll-toggle-pill--pending", false);
            _periodMonth?.EnableInClassList("ll-toggle-pill--pending", false);
            _period3m?.EnableInClassList("ll-toggle-pill--pending", false);
            _periodAll?.EnableInClassList("ll-toggle-pill--pending", false);
            return;
        }
        UpdateCountdownText();
    }

    /// <summary>
    /// Rounds the remaining cooldown up, so 1.2 seconds left shows "(2s)". When the cooldown is
    /// over but a reply is still pending, it shows "(...)".
    /// </summary>
    private void UpdateCountdownText()
    {
        if (_periodCooldownLabel == null) return;
        float remaining = RequestCooldownUntil - Time.unscaledTime;
        if (remaining > 0f)
        {
            int secs = Mathf.CeilToInt(remaining);
            _periodCooldownLabel.text = $"({secs}s)";
            return;
        }
        _periodCooldownLabel.text = "(...)";
    }

    /// <summary>
    /// Stops the countdown, then hides and empties its label. It is safe to call when no countdown
    /// is running.
    /// </summary>
    private void StopPillLockCountdown()
    {
        _pillLockCountdownSchedule?.Pause();
        _pillLockCountdownSchedule = null;
        if (_periodCooldownLabel != null)
        {
            _periodCooldownLabel.style.display = DisplayStyle.None;
            _periodCooldownLabel.text = "";
        }
    }

    /// <summary>
    /// Clicking a pill does not check whether the value changed, so pressing the active pill runs
    /// the request again, usually as a cache hit. The Refresh after it highlights the new pill at
    /// once, even while data is still loading.
    /// </summary>
    private void SetupPeriodButton(Button btn, GuildStatisticsView.Period value)
    {
        if (btn == null) return;
        btn.clicked += () =>
        {
            _period = value;
            RequestServerData();
            Refresh();
        };
    }

    /// <summary>
    /// Currency buttons behave like the period pills but are not locked during requests. A currency
    /// switch within 2 seconds of a dispatch can be throttled and then shows only cached data.
    /// </summary>
    private void SetupCurrencyButton(Button btn, GuildStatisticsView.Currency value)
    {
        if (btn == null) return;
        btn.clicked += () =>
        {
            _currency = value;
            RequestServerData();
            Refresh();
        };
    }

    /// <summary>
    /// Cycles the filter in the order All, Hide, Only and back to All. It filters only the rows
    /// already loaded. The new Hide state is used in the table cache key and request flag the next
    /// time RequestServerData runs.
    /// </summary>
    private void OnHideZeroClicked()
    {
        _zeroFilter = _zeroFilter switch
        {
            ZeroFilter.All => ZeroFilter.Hide,
            ZeroFilter.Hide => ZeroFilter.Only,
            _ => ZeroFilter.All
        };
        ApplyZeroFilterLabel();
        ApplyZeroFilterStyle();
        RebuildTableRows();
    }

    /// <summary>
    /// Default directions when a column becomes active. Table: Rank and Name ascending, the rest
    /// descending. Leaderboard: only Name ascending. Detail: always descending. Events: only Donor
    /// ascending.
    /// </summary>
    private static LLGridSort.Dir DefaultDirFor(TableSortField field) =>
        field == TableSortField.Rank || field == TableSortField.Name ? LLGridSort.Dir.Asc : LLGridSort.Dir.Desc;

    private static LLGridSort.Dir DefaultDirFor(LeaderboardSortField field) =>
        field == LeaderboardSortField.Name ? LLGridSort.Dir.Asc : LLGridSort.Dir.Desc;

    private static LLGridSort.Dir DefaultDirFor(DetailSortField field) => LLGridSort.Dir.Desc;

    private static LLGridSort.Dir DefaultDirFor(EventsSortField field) =>
        field == EventsSortField.Donor ? LLGridSort.Dir.Asc : LLGridSort.Dir.Desc;

    /// <summary>
    /// The table sort indicators are updated before the rows are rebuilt. Rebuilding applies the
    /// filter, search and new sort together.
    /// </summary>
    private void WireTableSortHeader(string elementName, TableSortField field)
    {
        var el = RecordQuery<Label>(elementName);
        if (el == null) return;
        EventCallback<ClickEvent> handler = (_) =>
        {
            if (_sortField == field) _sortDir = _sortDir == LLGridSort.Dir.Desc ? LLGridSort.Dir.Asc : LLGridSort.Dir.Desc;
            else { _sortField = field; _sortDir = DefaultDirFor(field); }
            UpdateSortIndicators();
            RebuildTableRows();
        };
        LLGridSort.WireClick(el, handler);
    }

    /// <summary>
    /// Leaderboard sorting reorders only the local copy of the view's leaderboard rows.
    /// </summary>
    private void WireLeaderboardSortHeader(string elementName, LeaderboardSortField field)
    {
        var el = RecordQuery<Label>(elementName);
        if (el == null) return;
        EventCallback<ClickEvent> handler = (_) =>
        {
            if (_lbSortField == field) _lbSortDir = _lbSortDir == LLGridSort.Dir.Desc ? LLGridSort.Dir.Asc : LLGridSort.Dir.Desc;
            else { _lbSortField = field; _lbSortDir = DefaultDirFor(field); }
            UpdateLeaderboardSortIndicators();
            SortLeaderboardRows();
        };
        LLGridSort.WireClick(el, handler);
    }

    // ─── Refresh ──────────────────────────────────────────────────────────

    private void Refresh()
    {
        // The revision is incremented before the null check, so RecordsRevision counts every
        // Refresh call.
        RecordsRevision++;
        if (_view == null) return;
        bool isAllTime = _period == GuildStatisticsView.Period.AllTime;
        // The empty state depends only on the period's DonorCount, not on the leaderboard or the
        // table having rows.
        bool isEmpty = _view.Totals != null && _view.Totals.DonorCount == 0;

        ApplyPeriodChipState();
        ApplyCurrencyChipState();
        ApplyZeroFilterLabel();
        ApplyZeroFilterStyle();
        BindUpdatedLabel();
        BindViewerCard(isAllTime);
        BindKpiCards(isAllTime);
        BindLeaderboardHeader();
        RebuildLeaderboard();
        UpdateLeaderboardSortIndicators();
        BindTableHeader();
        RebuildTableRows();
        ApplyEmptyState(isEmpty);

        // An open events sheet is rebuilt from the new RecentDonations.
        if (_eventsSheet != null && _eventsSheet.style.display == DisplayStyle.Flex)
            OpenEventsSheet();

        if (_detailSheet != null && _detailSheet.style.display == DisplayStyle.Flex)
        {
            // History delivered by ApplyMemberDetailJson is used once. It is copied into the
            // sheet, the totals are recomputed from it, and ViewerHistory is then emptied so later
            // Refresh calls leave the sheet as it is. For example, events with gold 100, 0 and 50
            // give a gold total of 150 and a count of 3.
            if (_view?.ViewerHistory != null && _view.ViewerHistory.Count > 0 && _currentDetailDonor != null)
            {
                _detailEvents = new List<GuildStatisticsView.DonationEvent>(_view.ViewerHistory);
                long goldSum = 0L;
                long gemsSum = 0L;
                foreach (var ev in _detailEvents)
                {
                    goldSum += ev.GoldAmount;
                    gemsSum += ev.GemsAmount;
                }
                if (_detailTotalsCount != null) _detailTotalsCount.text = ProgressionFormat.Compact(_detailEvents.Count);
                if (_detailTotalsGold != null) _detailTotalsGold.text = ProgressionFormat.Compact(goldSum);
                if (_detailTotalsGems != null) _detailTotalsGems.text = ProgressionFormat.Compact(gemsSum);
                Debug.Log($"[INFO][{gameObject.scene.name}][GuildStatisticsTab][Refresh] detail_totals_refreshed_from_history count={_detailEvents.Count} gold={goldSum} gems={gemsSum}");
                HideDetailSpinner();
                BindDetailHistoryList(_currentDetailDonor);
                _view.ViewerHistory = new List<GuildStatisticsView.DonationEvent>();
            }
        }

        // The loading state is cleared only when no command is pending. It is never turned on
        // here.
        if (_inflightCmdCount == 0) SetSectionsLoading(false);
    }

    /// <summary>
    /// Turns the loading look on or off for all four cards and the central spinner. Each call that
    /// turns loading on restarts the rotation, at 6 degrees every 16 ms, and the 5-second safety
    /// routine.
    /// </summary>
    private void SetSectionsLoading(bool loading)
    {
        _youCardRoot?.EnableInClassList("is-loading", loading);
        _kpiGridRoot?.EnableInClassList("is-loading", loading);
        _leaderboardCardRoot?.EnableInClassList("is-loading", loading);
        _tableCardRoot?.EnableInClassList("is-loading", loading);
        if (_spinner != null) _spinner.style.display = loading ? DisplayStyle.Flex : DisplayStyle.None;

        if (loading)
        {
            _spinnerRotateDeg = 0f;
            _spinnerRotateSchedule?.Pause();
            if (_spinnerIcon != null)
            {
                _spinnerRotateSchedule = _spinnerIcon.schedule.Execute(
                    () =>
                    {
                        _spinnerRotateDeg = (_spinnerRotateDeg + 6f) % 360f;
                        _spinnerIcon.style.rotate = new Rotate(_spinnerRotateDeg);
                    }).Every(16);
            }
        }
        else
        {
            _spinnerRotateSchedule?.Pause();
            _spinnerRotateSchedule = null;
        }

        if (loading)
        {
            StopSpinnerSafety();
            _spinnerSafetyTimeout = StartCoroutine(SpinnerSafetyRoutine());
            return;
        }
        StopSpinnerSafety();
    }

    /// <summary>
    /// If replies are still missing after 5 seconds, it forgets every pending command. It also
    /// empties the overview key queue, so any late reply is treated as belonging to the current
    /// selection. Then it unlocks the pills and clears the loading state.
    /// </summary>
    private IEnumerator SpinnerSafetyRoutine()
    {
        yield return new WaitForSeconds(5f);
        if (_inflightCmdCount > 0)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildStatisticsTab][SpinnerTimeout] cmd_timeout — server may have rate-limited or dropped inflight={_inflightCmdCount}");
            _inflightCmdCount = 0;
            _overviewKeysInFlight.Clear();
            NotifyRequestStateChanged();
            SetSectionsLoading(false);
        }
    }

    private void StopSpinnerSafety()
    {
        if (_spinnerSafetyTimeout != null)
        {
            StopCoroutine(_spinnerSafetyTimeout);
            _spinnerSafetyTimeout = null;
        }
    }

    /// <summary>
    /// Marks only the pill that matches _period as active.
    /// </summary>
    private void ApplyPeriodChipState()
    {
        _periodDay?.EnableInClassList("ll-toggle-pill--active", _period == GuildStatisticsView.Period.Day);
        _periodWeek?.EnableInClassList("ll-toggle-pill--active", _period == GuildStatisticsView.Period.Week);
        _periodMonth?.EnableInClassList("ll-toggle-pill--active", _period == GuildStatisticsView.Period.Month);
        _period3m?.EnableInClassList("ll-toggle-pill--active", _period == GuildStatisticsView.Period.ThreeMonths);
        _periodAll?.EnableInClassList("ll-toggle-pill--active", _period == GuildStatisticsView.Period.AllTime);
    }

    private void ApplyCurrencyChipState()
    {
        _currencyGold?.EnableInClassList("ll-toggle-pill--active", _currency == GuildStatisticsView.Currency.Gold);
        _currencyGems?.EnableInClassList("ll-toggle-pill--active", _currency == GuildStatisticsView.Currency.Gems);
    }

    /// <summary>
    /// The label shows the local time at which the last overview was applied, formatted for the
    /// current language.
    /// </summary>
    private void BindUpdatedLabel()
    {
        if (_view == null || _updatedLabel == null) return;
        GuildUiLocalization.Bind(_updatedLabel, () => GuildUiLocalization.LocalizeFormat("ui.guild.statistics.updated.format", "Updated {0}", _view.LastUpdatedUtc.ToLocalTime().ToString("dd MMM HH:mm", GetTimestampCulture())));
    }

    /// <summary>
    /// Shows the viewer's amount, rank and last donation in the selected currency. A rank of 0
    /// shows the unranked text. Without a last donation, the amount shows a dash and the relative
    /// time is blank.
    /// </summary>
    private void BindViewerCard(bool isAllTime)
    {
        var viewer = _view?.Viewer;
        if (viewer == null) return;

        string name = viewer.PlayerName ?? string.Empty;
        if (_youTitle != null)
            GuildUiLocalization.Bind(_youTitle, () => GuildUiLocalization.LocalizeFormat("ui.guild.statistics.you.title", "You · {0}", name));

        bool isGold = _currency == GuildStatisticsView.Currency.Gold;
        long amount = isGold ? viewer.GoldAmount : viewer.GemsAmount;
        int rank = isGold ? viewer.GoldRank : viewer.GemsRank;

        if (_youDonations != null) _youDonations.text = ProgressionFormat.Compact(amount);
        AssignCurrencyIcon(_youDonationsIcon);
        if (_youRank != null)
            GuildUiLocalization.Bind(_youRank, () => rank > 0 ? $"#{rank}" : GuildUiLocalization.Localize("ui.guild.statistics.delta.unranked", "—"));
        if (_youCount != null) _youCount.text = viewer.DonationCount.ToString();
        if (_youLast != null) _youLast.text = viewer.HasLastDonation ? ProgressionFormat.Compact(isGold ? viewer.LastDonationGold : viewer.LastDonationGems) : "—";
        AssignCurrencyIcon(_youLastIcon);
        if (_youLastMeta != null) _youLastMeta.text = viewer.HasLastDonation ? FormatRelativeTime(viewer.LastDonationTime) : string.Empty;
    }

    /// <summary>
    /// Most KPI values show a dash when the period has no donors. The lifetime note appears only
    /// for All Time.
    /// </summary>
    private void BindKpiCards(bool isAllTime)
    {
        var totals = _view?.Totals;
        if (totals == null) return;

        bool isGold = _currency == GuildStatisticsView.Currency.Gold;
        if (_kpiTotal != null) _kpiTotal.text = totals.DonorCount > 0 ? ProgressionFormat.Compact(isGold ? totals.TotalGold : totals.TotalGems) : "—";
        AssignCurrencyIcon(_kpiTotalIcon);
        if (_kpiTotalMeta != null)
            GuildUiLocalization.Bind(_kpiTotalMeta, () => isAllTime ? GuildUiLocalization.Localize("ui.guild.statistics.delta.lifetime", "lifetime") : string.Empty);

        if (_kpiDonors != null)
        {
            // Donors still in the guild are counted from the loaded lists, and the rest of
            // DonorCount is shown as former. For example, DonorCount 12, 9 current donors and 20
            // members give "9/20 · +3 former".
            int current = CountCurrentDonors(_view.Leaderboard, _view.AllMembers);
            int former = Mathf.Max(0, totals.DonorCount - current);
            if (former > 0)
            {
                string suffix = GuildUiLocalization.LocalizeFormat("ui.guild.statistics.kpi.donors.former_suffix", "+{0} former", former);
                _kpiDonors.text = $"{current}/{totals.TotalMemberCount} · {suffix}";
            }
            else
            {
                _kpiDonors.text = $"{current}/{totals.TotalMemberCount}";
            }
        }
        if (_kpiDonorsFill != null)
        {
            // The fill bar uses DonorCount, including former donors, over the member count,
            // clamped to 100%. For example, 12 of 20 gives 60%. With no members the bar is empty.
            float ratio = totals.TotalMemberCount > 0 ? (float)totals.DonorCount / totals.TotalMemberCount : 0f;
            _kpiDonorsFill.style.width = Length.Percent(Mathf.Clamp01(ratio) * 100f);
        }

        if (_kpiAverage != null) _kpiAverage.text = totals.DonorCount > 0 ? ProgressionFormat.Compact(isGold ? totals.AverageGold : totals.AverageGems) : "—";
        AssignCurrencyIcon(_kpiAverageIcon);

        if (_kpiLargest != null) _kpiLargest.text = totals.DonorCount > 0 ? ProgressionFormat.Compact(isGold ? totals.LargestGold : totals.LargestGems) : "—";
        AssignCurrencyIcon(_kpiLargestIcon);
        if (_kpiLargestBy != null && totals.DonorCount > 0)
        {
            string by = isGold ? totals.LargestGoldByName : totals.LargestGemsByName;
            GuildUiLocalization.Bind(_kpiLargestBy, () => GuildUiLocalization.LocalizeFormat("ui.guild.statistics.by", "by {0}", by));
        }
        else if (_kpiLargestBy != null)
        {
            GuildUiLocalization.Bind(_kpiLargestBy, () => string.Empty);
        }
    }

    /// <summary>
    /// The title shows how many leaderboard rows were loaded, and the overflow text appears only
    /// when the view reports more donors than that. The "Show all" count is the roster union once a
    /// member table has loaded, and the leaderboard count before that.
    /// </summary>
    private void BindLeaderboardHeader()
    {
        if (_leaderboardTitle == null || _view == null) return;
        int topN = _view.Leaderboard?.Count ?? 0;
        GuildUiLocalization.Bind(_leaderboardTitle, () => GuildUiLocalization.LocalizeFormat("ui.guild.statistics.leaderboard.title", "Top {0}", topN));
        if (_leaderboardOverflow != null)
        {
            int overflow = _view.LeaderboardOverflowCount;
            GuildUiLocalization.Bind(_leaderboardOverflow, () => overflow > 0 ? GuildUiLocalization.LocalizeFormat("ui.guild.statistics.leaderboard.overflow", "{0} more donors below the top {1}", overflow, topN) : string.Empty);
        }
        if (_showallBtn != null)
        {
            int showAllCount = _view.AllMembers != null && _view.AllMembers.Count > 0
                ? CountAllrosterUnion(_view.Leaderboard, _view.AllMembers)
                : _view.Leaderboard?.Count ?? 0;
            GuildUiLocalization.Bind(_showallBtn, () => GuildUiLocalization.LocalizeFormat("ui.guild.statistics.leaderboard.showall", "Show all ({0})", showAllCount));
        }
    }

    /// <summary>
    /// Leaderboard rows open the detail sheet on click. userData carries the row, and the handler
    /// is unregistered before it is registered so each recycled element keeps one handler.
    /// </summary>
    private void SetupLeaderboardList()
    {
        if (_leaderboardList == null) return;
        _leaderboardList.makeItem = MakeLeaderboardRow;
        _leaderboardList.bindItem = (el, i) =>
        {
            if (i >= _lbRows.Count) return;
            GuildStatisticsView.DonorRow row = _lbRows[i];
            BindLeaderboardRow(el, row);
            el.userData = row;
            el.UnregisterCallback<ClickEvent>(OnDonorRowClicked);
            el.RegisterCallback<ClickEvent>(OnDonorRowClicked);
        };
    }

    /// <summary>
    /// Uses currentTarget, the row the handler is registered on, not the label inside the row that
    /// was actually clicked.
    /// </summary>
    private void OnDonorRowClicked(ClickEvent evt)
    {
        if (evt.currentTarget is VisualElement el && el.userData is GuildStatisticsView.DonorRow row)
            OpenDetailSheet(row);
    }

    /// <summary>
    /// Member-table clicks convert the row to a donor row before opening the detail sheet.
    /// </summary>
    private void OnMemberRowClicked(ClickEvent evt)
    {
        if (evt.currentTarget is VisualElement el && el.userData is GuildStatisticsView.MemberRow row)
            OpenDetailSheet(MemberToDonor(row));
    }

    /// <summary>
    /// Copies the shared fields only. The last donation date and the share percentages are not
    /// carried into the donor row.
    /// </summary>
    private static GuildStatisticsView.DonorRow MemberToDonor(GuildStatisticsView.MemberRow m) =>
        new()
        {
            Rank = m.Rank,
            AccountId = m.AccountId,
            PlayerName = m.PlayerName,
            Role = m.Role,
            GoldAmount = m.GoldAmount,
            GemsAmount = m.GemsAmount,
            DonationCount = m.DonationCount,
            MemberSince = m.MemberSince,
            IsViewer = m.IsViewer
        };

    // ─── Leaderboard sort (Top N list) ─────────────────────────────────────

    private void RebuildLeaderboard()
    {
        // Nothing is rebuilt without a list element or a leaderboard. Otherwise the local copy is
        // refilled from the view and sorted with the current leaderboard sort.
        if (_leaderboardList == null || _view?.Leaderboard == null) return;
        _lbRows.Clear();
        _lbRows.AddRange(_view.Leaderboard);
        SortLeaderboardRows();
    }

    private void SortLeaderboardRows()
    {
        bool asc = _lbSortDir == LLGridSort.Dir.Asc;
        _lbRows.Sort((GuildStatisticsView.DonorRow a, GuildStatisticsView.DonorRow b) =>
        {
            int cmp;
            switch (_lbSortField)
            {
                case LeaderboardSortField.Name:
                    cmp = string.Compare(a.PlayerName, b.PlayerName, StringComparison.OrdinalIgnoreCase);
                    break;
                case LeaderboardSortField.Amount:
                    long amtA = _currency == GuildStatisticsView.Currency.Gold ? a.GoldAmount : a.GemsAmount;
                    long amtB = _currency == GuildStatisticsView.Currency.Gold ? b.GoldAmount : b.GemsAmount;
                    cmp = amtA.CompareTo(amtB);
                    break;
                default:
                    cmp = a.Rank.CompareTo(b.Rank);
                    break;
            }
            return asc ? cmp : -cmp;
        });
        if (_leaderboardList != null)
        {
            _leaderboardList.itemsSource = _lbRows;
            _leaderboardList.Rebuild();
        }
    }

    private void UpdateLeaderboardSortIndicators()
    {
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-lb-col-rank"), _lbSortField == LeaderboardSortField.Rank, _lbSortDir);
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-lb-col-name"), _lbSortField == LeaderboardSortField.Name, _lbSortDir);
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-lb-col-amount"), _lbSortField == LeaderboardSortField.Amount, _lbSortDir);
    }

    // ─── Row binders ──────────────────────────────────────────────────────

    private void BindLeaderboardRow(VisualElement el, GuildStatisticsView.DonorRow row)
    {
        // Unlike the member table, the rank is printed as a number even when it is 0. The amount
        // and icon follow the selected currency.
        if (el == null || row == null) return;
        el.EnableInClassList("ll-grid__row--highlight", row.IsViewer);

        var rank = el.Q<Label>("dr-rank");
        var name = el.Q<Label>("dr-name");
        var amount = el.Q<Label>("dr-amount");
        var icon = el.Q<VisualElement>("dr-icon");

        if (rank != null) rank.text = row.Rank.ToString();
        if (name != null) GuildUiLocalization.Bind(name, () => row.IsViewer ? GuildUiLocalization.LocalizeFormat("ui.guild.player.you", "{0} · you", row.PlayerName) : row.PlayerName);

        long amt = _currency == GuildStatisticsView.Currency.Gold ? row.GoldAmount : row.GemsAmount;
        if (amount != null) amount.text = ProgressionFormat.Compact(amt);
        if (icon != null) AssignCurrencyIconToElement(icon);
    }

    // ─── Table sort ───────────────────────────────────────────────────────

    private void BindTableHeader()
    {
        // The count in the title is read from AllMembers when the text is produced, so it shows
        // the unfiltered member total.
        if (_tableTitleLabel == null || _view == null) return;
        GuildUiLocalization.Bind(_tableTitleLabel, () => GuildUiLocalization.LocalizeFormat("ui.guild.statistics.table.title", "All Members · {0}", _view.AllMembers?.Count ?? 0));
    }

    private void SetupTableList()
    {
        // Each recycled table row gets its MemberRow as userData and exactly one click handler.
        if (_tableList == null) return;
        _tableList.makeItem = () => MakeTableRow();
        _tableList.bindItem = (el, i) =>
        {
            if (i >= _tableRows.Count) return;
            GuildStatisticsView.MemberRow row = _tableRows[i];
            BindMemberTableRow(el, row);
            el.userData = row;
            el.UnregisterCallback<ClickEvent>(OnMemberRowClicked);
            el.RegisterCallback<ClickEvent>(OnMemberRowClicked);
        };
    }

    /// <summary>
    /// The steps run in this order: zero filter, name search, sort, list rebuild, then footer.
    /// Without a member table, the list is rebuilt empty and the footer keeps its last text.
    /// </summary>
    private void RebuildTableRows()
    {
        _tableRows.Clear();
        if (_view?.AllMembers == null) { RebuildTableList(); return; }
        foreach (GuildStatisticsView.MemberRow row in _view.AllMembers)
        {
            if (_zeroFilter == ZeroFilter.Hide && row.IsZeroDonor) continue;
            if (_zeroFilter == ZeroFilter.Only && !row.IsZeroDonor) continue;
            if (!string.IsNullOrEmpty(_searchFilter) &&
                !row.PlayerName.Contains(_searchFilter, StringComparison.OrdinalIgnoreCase)) continue;
            _tableRows.Add(row);
        }
        SortTableRows();
        RebuildTableList();
        UpdateTableFooter();
    }

    /// <summary>
    /// Zero donors stay below donors in both directions, because that check returns before the
    /// direction is applied. For example, sorting by gold ascending still lists every donor first.
    /// </summary>
    private void SortTableRows()
    {
        bool asc = _sortDir == LLGridSort.Dir.Asc;
        _tableRows.Sort((GuildStatisticsView.MemberRow a, GuildStatisticsView.MemberRow b) =>
        {
            if (a.IsZeroDonor != b.IsZeroDonor) return a.IsZeroDonor ? 1 : -1;
            int cmp;
            switch (_sortField)
            {
                case TableSortField.Name: cmp = string.Compare(a.PlayerName, b.PlayerName, StringComparison.OrdinalIgnoreCase); break;
                case TableSortField.Gold:       cmp = a.GoldAmount.CompareTo(b.GoldAmount); break;
                case TableSortField.Gems:       cmp = a.GemsAmount.CompareTo(b.GemsAmount); break;
                case TableSortField.Last:       cmp = a.LastDonation.CompareTo(b.LastDonation); break;
                case TableSortField.Since:      cmp = a.MemberSince.CompareTo(b.MemberSince); break;
                default:                  cmp = a.Rank.CompareTo(b.Rank); break;
            }
            return asc ? cmp : -cmp;
        });
    }

    /// <summary>
    /// Gives zero donors int.MaxValue, which ranks them after every donor.
    /// </summary>
    private static int EffectiveRank(GuildStatisticsView.MemberRow row) =>
        row.IsZeroDonor ? int.MaxValue : row.Rank;

    private void RebuildTableList()
    {
        if (_tableList == null) return;
        _tableList.itemsSource = _tableRows;
        _tableList.Rebuild();
    }

    /// <summary>
    /// The footer shows the filtered row count against the full member count. For example, 12
    /// matches out of 30 members reads "Showing 1–12 of 30".
    /// </summary>
    private void UpdateTableFooter()
    {
        if (_tableFooter == null) return;
        int total = _view?.AllMembers?.Count ?? 0;
        int shown = _tableRows.Count;
        GuildUiLocalization.Bind(_tableFooter, () => GuildUiLocalization.LocalizeFormat("ui.guild.statistics.table.footer.format", "Showing 1–{0} of {1}", shown, total));
    }

    private void UpdateSortIndicators()
    {
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-table-col-rank"), _sortField == TableSortField.Rank, _sortDir);
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-table-col-name"), _sortField == TableSortField.Name, _sortDir);
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-table-col-gold"), _sortField == TableSortField.Gold, _sortDir);
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-table-col-gems"), _sortField == TableSortField.Gems, _sortDir);
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-table-col-last"), _sortField == TableSortField.Last, _sortDir);
        LLGridSort.SetIndicator(RecordQuery<Label>("stats-table-col-since"), _sortField == TableSortField.Since, _sortDir);
    }

    /// <summary>
    /// Day, Week, Month and Three Months show fixed day counts of 1, 7, 30 and 90. All Time shows
    /// an empty string.
    /// </summary>
    private string PeriodLabel()
    {
        return _period switch
        {
            GuildStatisticsView.Period.Day => GuildUiLocalization.LocalizeFormat("ui.guild.statistics.period.days", "{0}d", 1),
            GuildStatisticsView.Period.Week => GuildUiLocalization.LocalizeFormat("ui.guild.statistics.period.days", "{0}d", 7),
            GuildStatisticsView.Period.Month => GuildUiLocalization.LocalizeFormat("ui.guild.statistics.period.days", "{0}d", 30),
            GuildStatisticsView.Period.ThreeMonths => GuildUiLocalization.LocalizeFormat("ui.guild.statistics.period.days", "{0}d", 90),
            _ => string.Empty
        };
    }

    // ─── Element query helpers ────────────────────────────────────────────

    private T RecordQuery<T>(string name) where T : VisualElement
    {
        // Searches the content root first, then the whole visual tree of its panel, so elements
        // that sit outside the root but in the same panel are still found.
        return _contentRoot?.Q<T>(name)
            ?? _contentRoot?.panel?.visualTree?.Q<T>(name);
    }

    /// <summary>
    /// Like RecordQuery, but logs a warning naming any element that is not found.
    /// </summary>
    private T QSafe<T>(string name) where T : VisualElement
    {
        var el = RecordQuery<T>(name);
        if (el == null)
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildStatisticsTab][QSafe] guild_panel_missing_element name={name}");
        return el;
    }

    private void LogWarning(string method, string msg)
    {
        Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildStatisticsTab][{method}] {msg}");
    }

    /// <summary>
    /// Unix epoch in UTC. The DTO converters add server seconds to it, so every converted timestamp
    /// is UTC and is turned into local time only for display.
    /// </summary>
    private static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Counts the leaderboard rows plus each member whose exact name is not on the leaderboard. For
    /// example, 10 leaderboard rows and 25 members, 8 of them on the leaderboard, give 27.
    /// </summary>
    private static int CountAllrosterUnion(List<GuildStatisticsView.DonorRow> leaderboard,
                                            List<GuildStatisticsView.MemberRow> allMembers)
    {
        int count = leaderboard?.Count ?? 0;
        if (allMembers == null) return count;
        foreach (var m in allMembers)
        {
            bool already = false;
            if (leaderboard != null)
                foreach (var r in leaderboard)
                    if (r.PlayerName == m.PlayerName) { already = true; break; }
            if (!already) count++;
        }
        return count;
    }

    /// <summary>
    /// Counts leaderboard rows that have a join date, then donating members not on the leaderboard
    /// that have one. Rows with a default MemberSince are left out, and BindKpiCards counts them as
    /// former donors.
    /// </summary>
    private static int CountCurrentDonors(List<GuildStatisticsView.DonorRow> leaderboard,
                                           List<GuildStatisticsView.MemberRow> allMembers)
    {
        int count = 0;
        if (leaderboard != null)
            foreach (var r in leaderboard)
                if (r.MemberSince != default) count++;
        if (allMembers != null)
            foreach (var m in allMembers)
            {
                bool already = false;
                if (leaderboard != null)
                    foreach (var r in leaderboard)
                        if (r.PlayerName == m.PlayerName) { already = true; break; }
                if (already || m.IsZeroDonor) continue;
                if (m.MemberSince != default) count++;
            }
        return count;
    }

    // ─── Enums ────────────────────────────────────────────────────────────

    private enum DetailSortField
    {
        Date = 0,
        Gold = 1,
        Gems = 2,
    }

    private enum EventsSortField
    {
        Time = 0,
        Donor = 1,
        Gold = 2,
        Gems = 3,
    }

    private enum LeaderboardSortField
    {
        Rank = 0,
        Name = 1,
        Amount = 2,
    }

    private enum TableSortField
    {
        Rank = 0,
        Name = 1,
        Gold = 2,
        Gems = 3,
        Last = 4,
        Since = 5,
    }

    private enum ZeroFilter
    {
        /// <summary>
        /// The declared order is the order OnHideZeroClicked cycles through, and All, the zero
        /// value, is the initial filter.
        /// </summary>
        All = 0,
        Hide = 1,
        Only = 2,
    }
}
