/*
 * Runs a guild log tab in a UI Toolkit panel. Init looks up named elements under a content root
 * and, once per root, wires the list view, the period pills, a debounced text filter and the
 * scroll button. A session then binds to the local player's PlayerGuild and hooks its guildLogs
 * sync list callback, so any change to the logs triggers a rebuild. RefreshDisplayItems is the
 * single pipeline: it pairs localized logs with raw logs by ID, resolves "$$" keys, filters by a
 * UTC cutoff and a case-insensitive substring, merges runs of the same text into groups, inserts
 * day headers and rebuilds the ListView. Rows take their rail colour and icon from the raw text,
 * not the translated text. Update checks once a second whether the local player's guild has
 * changed and moves the subscription if it has.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Guild "Logs" tab.
/// Displays a day-grouped, severity-railed feed of guild_logs with a period
/// filter, substring filter and grouping helpers.
/// </summary>
public class GuildLogsTab : MonoBehaviour
{
    // --- UI elements ---
    private VisualElement _contentRoot;
    /// <summary>
    /// Holds the root that the one-time setup last ran for. Init compares against it so that
    /// calling Init again with the same root does not add a second set of click and value handlers.
    /// </summary>
    private VisualElement _controlsRoot;

    /// <summary>
    /// Its itemsSource is the _displayItems list itself, so each Rebuild reads whatever
    /// RefreshDisplayItems last put there.
    /// </summary>
    private ListView _logsList;

    private Button _scrollToBottomBtn;
    private Label _sectionTitle;
    private Button _periodToday;
    private Button _period7d;
    private Button _period30d;
    private Button _periodAll;
    private TextField _filterInput;
    private Button _filterClear;
    private Label _filterMeta;
    private VisualElement _emptyState;
    private Label _emptyMessage;
    private Button _emptyClearBtn;
    private Button _emptySearchAllBtn;

    /// <summary>
    /// Does nothing until Init has supplied a root. Otherwise it reapplies pill labels and the
    /// placeholder, then rebuilds every row, because day headers, time labels and group counts are
    /// formatted only when a row is bound.
    /// </summary>
    public void RefreshLanguage()
    {
        // Every path in this class that touches UI returns early while the root is null, so Init
        // must run before language refreshes or OnEnable have any effect.
        if (_contentRoot == null)
        {
            return;
        }

        RefreshPeriodButtonLabels();
        GuildUiLocalization.SetPlaceholder(_filterInput, "ui.guild.logs.filter.placeholder", "Filter logs…");
        RefreshDisplayItems();
    }

    // --- Filter state ---
    private PeriodFilter _period = PeriodFilter.SevenDays;
    /// <summary>
    /// Holds the raw text typed into the filter box. It is applied only when RefreshDisplayItems
    /// runs, which the debounce below delays.
    /// </summary>
    private string _filter = string.Empty;
    /// <summary>
    /// Holds the pending refresh after a keystroke. It is paused and replaced on every change, so
    /// only the last change within 200 ms actually rebuilds the list.
    /// </summary>
    private IVisualElementScheduledItem _filterDebounce;

    // --- Display of grouped logs ---
    private readonly List<DisplayItem> _displayItems = new List<DisplayItem>();

    // --- Guild binding ---
    private PlayerGuild _boundGuild;
    /// <summary>
    /// _boundGuild is the guild whose logs are read; this field is the guild that currently has
    /// OnGuildLogsChanged attached. UpdateGuildSubscription always sets the two fields to the same
    /// value.
    /// </summary>
    private PlayerGuild _currentlySubscribedGuild;

    // --- Timer for periodic instance check ---
    private float _lastInstanceCheckTime;

    // --- Mounting flag ---
    private bool _sessionStarted;

    // --- log_text → sprite name mapping ---
    private const string GoldItemIcon = "7700";   // gold currency item sprite
    /// <summary>
    /// Both constants are passed to the resource database as sprite names. ResolveLogIcon picks the
    /// gem name when the raw text contains "ui.iap.icon", and the gold name otherwise.
    /// </summary>
    private const string GemItemIcon  = "7701";   // premium currency item sprite

    // ===================== Mount / Injection =====================

    public void Init(VisualElement contentRoot)
    {
        // The root is stored before the null check, so a null root also clears an earlier one and
        // leaves OnEnable idle.
        _contentRoot = contentRoot;

        if (_contentRoot == null)
        {
            LogWarning("Init", "Content root is missing.");
            return;
        }

        // Re-queried on every call so the element fields point into the root just passed in.
        QueryElements();

        // Setup adds handlers with +=, so it runs only when the root differs from the one already
        // wired.
        if (_controlsRoot != contentRoot)
        {
            SetupListView();
            SetupToolbar();
            SetupFilter();
            SetupScrollToBottomButton();
            // Recorded after setup so a later Init with this same root skips the handler wiring.
            _controlsRoot = contentRoot;
        }

        // Covers the case where OnEnable ran earlier with no root and returned; if the component
        // is already enabled, the session starts here instead.
        if (isActiveAndEnabled && !_sessionStarted)
        {
            BeginActiveSession();
        }
    }

    /// <summary>
    /// Clearing the flag forces BeginActiveSession to run again, rebinding the guild and
    /// refreshing, even if a session was already active.
    /// </summary>
    public void ForceRebind(VisualElement contentRoot)
    {
        _sessionStarted = false;
        Init(contentRoot);
    }

    /// <summary>
    /// Restarts a session after a disable, but only once Init has supplied a root.
    /// </summary>
    private void OnEnable()
    {
        if (_contentRoot == null) { return; }
        BeginActiveSession();
    }

    private void OnDisable()
    {
        // Resetting the flag lets the next OnEnable start a fresh session. Dropping the
        // subscription and the pending debounce stops a hidden tab from rebuilding.
        _sessionStarted = false;
        UnregisterCallbacks();
        _filterDebounce?.Pause();
        _filterDebounce = null;
    }

    private void Update()
    {
        // Throttles the check to one per second of unscaled time, so it keeps running while
        // timeScale is zero. For example, if the last check was at 10.3 and the time is now 11.0,
        // the 0.7 s gap is too short and the frame is skipped.
        if (Time.unscaledTime - _lastInstanceCheckTime < 1f) return;
        _lastInstanceCheckTime = Time.unscaledTime;

        PlayerGuild currentGuild = GetLocalPlayerGuild();
        // Reacts only when the local player's guild component differs from the one subscribed, for
        // example when the local player first spawns and the value moves from null to a guild.
        if (currentGuild == _currentlySubscribedGuild) return;

        UpdateGuildSubscription(currentGuild);
        RefreshLogs();
    }

    private void BeginActiveSession()
    {
        // The flag makes repeated calls from Init and OnEnable harmless.
        if (_sessionStarted || _contentRoot == null) { return; }
        // BindGuild must run first: it sets _boundGuild, which RegisterCallbacks and RefreshLogs
        // both read. RegisterCallbacks then finds the same guild already subscribed and only
        // reassigns it.
        BindGuild();
        RegisterCallbacks();
        RefreshLogs();
        _sessionStarted = true;
    }

    // ===================== UI Setup =====================

    private void QueryElements()
    {
        // Missing elements come back as null (with a warning), and every later use checks for
        // null.
        _logsList          = QSafe<ListView>("logs-list");
        _scrollToBottomBtn = QSafe<Button>("logs-scroll-to-bottom-btn");
        _sectionTitle      = QSafe<Label>("logs-section-title");
        _periodToday       = QSafe<Button>("logs-period-today");
        _period7d          = QSafe<Button>("logs-period-7d");
        _period30d         = QSafe<Button>("logs-period-30d");
        _periodAll         = QSafe<Button>("logs-period-all");
        _filterInput       = QSafe<TextField>("logs-filter-input");
        _filterClear       = QSafe<Button>("logs-filter-clear");
        _filterMeta        = QSafe<Label>("logs-filter-meta");
        _emptyState        = QSafe<VisualElement>("logs-empty-state");
        _emptyMessage      = QSafe<Label>("logs-empty-message");
        _emptyClearBtn     = QSafe<Button>("logs-empty-clear");
        _emptySearchAllBtn = QSafe<Button>("logs-empty-search-all");
    }

    private void SetupListView()
    {
        if (_logsList == null) { return; }

        _logsList.itemsSource = _displayItems;

        // Each pooled element carries both a day-header label and a full log row. bindItem shows
        // one and hides the other, so recycled elements can serve either kind of item.
        _logsList.makeItem = () =>
        {
            VisualElement root = new VisualElement { name = "logs-item-root" };

            // Day header row - the same element is reused; we toggle display.
            Label dayHeader = new Label { name = "logs-day-label" };
            dayHeader.AddToClassList("guild-logs-day-header");
            dayHeader.AddToClassList("ll-font-bold");
            dayHeader.style.color = new StyleColor(new Color(200f / 255f, 150f / 255f, 50f / 255f));
            dayHeader.style.display = DisplayStyle.None;
            root.Add(dayHeader);

            // Actual log row
            VisualElement row = new VisualElement { name = "logs-row-el" };
            row.AddToClassList("guild-logs-row");

            Label time = new Label { name = "logs-cell-time" };
            time.AddToClassList("guild-logs-row__time");
            time.AddToClassList("ll-font-medium");
            row.Add(time);

            VisualElement icon = new VisualElement { name = "logs-row-icon" };
            icon.AddToClassList("logs-row-icon");
            icon.AddToClassList("ll-icon-socket");
            // The icon socket ignores the pointer, and it starts hidden until AssignLogIcon finds
            // a sprite.
            icon.pickingMode = PickingMode.Ignore;
            icon.style.display = DisplayStyle.None;
            row.Add(icon);

            VisualElement body = new VisualElement { name = "logs-cell-body" };
            body.AddToClassList("guild-logs-row__body");
            body.AddToClassList("logs-entry-row");
            row.Add(body);

            Label id = new Label { name = "logs-cell-id" };
            id.AddToClassList("guild-logs-row__id");
            row.Add(id);

            root.Add(row);
            return root;
        };

        _logsList.bindItem = (el, i) =>
        {
            // Ignores indexes outside the current list, so a bind against an index beyond the
            // freshly rebuilt list does nothing.
            if (i < 0 || i >= _displayItems.Count) { return; }

            DisplayItem item = _displayItems[i];
            Label dayLabel = el.Q<Label>("logs-day-label");
            VisualElement row = el.Q<VisualElement>("logs-row-el");

            // Header items show only the date label; the row and its icon keep whatever state they
            // had and stay hidden.
            if (item is DayHeader dayHeader)
            {
                if (dayLabel != null)
                {
                    dayLabel.text = dayHeader.Day;
                    dayLabel.style.display = DisplayStyle.Flex; // Day header stays visible
                }
                if (row != null)
                {
                    row.style.display = DisplayStyle.None;
                }
            }
            else if (item is LogRow logRow)
            {
                if (dayLabel != null)
                {
                    dayLabel.style.display = DisplayStyle.None;
                }
                if (row != null)
                {
                    row.style.display = DisplayStyle.Flex;
                }

                // Rail class and icon are both derived from data that is independent of the active
                // language.
                SetRailClass(row, logRow.Rail);
                // Icon derives from the raw (pre-localization) log text so
                // keyword matching works regardless of the active language.
                AssignLogIcon(el.Q<VisualElement>("logs-row-icon"), logRow.RawKey);

                Label timeLabel = el.Q<Label>("logs-cell-time");
                if (timeLabel != null)
                {
                    string timeText = logRow.Time;
                    // Grouped rows add the repeat count on a second line, for example "14:05"
                    // followed by "×3" for three merged entries.
                    if (logRow.GroupCount > 1)
                    {
                        timeText = timeText + "\n" + GuildUiLocalization.LocalizeFormat("ui.guild.logs.grouped.count", "×{0}", logRow.GroupCount);
                    }
                    timeLabel.text = timeText;
                }

                // Body: sprite/tag stripping + per-segment localization,
                // built by the dedicated formatter.
                VisualElement bodyCell = el.Q<VisualElement>("logs-cell-body");
                if (bodyCell != null)
                {
                    BindLogBody(bodyCell, logRow);
                }

                Label idLabel = el.Q<Label>("logs-cell-id");
                if (idLabel != null)
                {
                    // The Id shown here is the log's ID, the same key used to pair localized and
                    // raw entries.
                    idLabel.text = "#" + logRow.Id;
                }
            }
        };

        // Runs GuildUiLocalization.Clear on the body, which BindLogBody also calls before
        // rendering. It also resets the icon so a recycled element never shows a stale sprite.
        _logsList.unbindItem = (el, i) =>
        {
            GuildUiLocalization.Clear(el.Q<VisualElement>("logs-cell-body"));
            VisualElement icon = el.Q<VisualElement>("logs-row-icon");
            if (icon != null)
            {
                icon.style.backgroundImage = StyleKeyword.Null;
                icon.style.display = DisplayStyle.None;
            }
        };
    }

    /// <summary>Toggles the left-rail severity class used by UXML CSS.</summary>
    private static void SetRailClass(VisualElement el, RailColor rail)
    {
        // At most one of the three classes is on at a time; Neutral turns all three off.
        if (el == null) { return; }
        el.EnableInClassList("guild-logs-row--gold", rail == RailColor.Gold);
        el.EnableInClassList("guild-logs-row--red", rail == RailColor.Red);
        el.EnableInClassList("guild-logs-row--grouped", rail == RailColor.Grouped);
    }

    private void SetupToolbar()
    {
        // The title is set once during setup; RefreshLanguage reapplies only the pill labels and
        // the placeholder.
        GuildUiLocalization.SetText(_sectionTitle, "ui.guild.logs.title", "Guild Logs");
        RefreshPeriodButtonLabels();

        SetupPeriodButton(_periodToday, PeriodFilter.Today);
        SetupPeriodButton(_period7d, PeriodFilter.SevenDays);
        SetupPeriodButton(_period30d, PeriodFilter.ThirtyDays);
        SetupPeriodButton(_periodAll, PeriodFilter.All);
        // Highlights the default SevenDays pill before any click.
        ApplyPeriodChipState();
    }

    private void RefreshPeriodButtonLabels()
    {
        GuildUiLocalization.SetText(_periodToday, "ui.guild.logs.period.today", "Today");
        GuildUiLocalization.SetText(_period7d, "ui.guild.logs.period.7d", "7 Days");
        GuildUiLocalization.SetText(_period30d, "ui.guild.logs.period.30d", "30 Days");
        GuildUiLocalization.SetText(_periodAll, "ui.guild.logs.period.all", "All");
    }

    private void SetupPeriodButton(Button btn, PeriodFilter value)
    {
        if (btn == null) { return; }
        // Each lambda captures its own period value. Changing the period rebuilds straight away,
        // with no debounce.
        btn.clicked += () =>
        {
            _period = value;
            ApplyPeriodChipState();
            RefreshDisplayItems();
        };
    }

    private void ApplyPeriodChipState()
    {
        // Exactly one pill carries the active class, the one matching _period.
        _periodToday?.EnableInClassList("ll-toggle-pill--active", _period == PeriodFilter.Today);
        _period7d?.EnableInClassList("ll-toggle-pill--active", _period == PeriodFilter.SevenDays);
        _period30d?.EnableInClassList("ll-toggle-pill--active", _period == PeriodFilter.ThirtyDays);
        _periodAll?.EnableInClassList("ll-toggle-pill--active", _period == PeriodFilter.All);
    }

    private void SetupFilter()
    {
        if (_filterInput != null)
        {
            GuildUiLocalization.SetPlaceholder(_filterInput, "ui.guild.logs.filter.placeholder", "Filter logs…");
            _filterInput.RegisterValueChangedCallback(evt =>
            {
                // A null value is stored as empty, so an empty filter matches every log.
                _filter = evt.newValue ?? string.Empty;
                if (_filterClear != null)
                {
                    // The clear button is visible only while some filter text is present.
                    _filterClear.style.display = string.IsNullOrEmpty(_filter) ? DisplayStyle.None : DisplayStyle.Flex;
                }
                _filterDebounce?.Pause();
                // Schedules the rebuild 200 ms out on the input's scheduler. A new keystroke
                // pauses this item and schedules a fresh one, so the delay restarts.
                _filterDebounce = _filterInput.schedule.Execute(RefreshDisplayItems).StartingIn(200);
            });
        }

        if (_filterClear != null)
        {
            // Sets the initial visibility to match the current filter, which can be non-empty when
            // setup runs for a new root.
            _filterClear.style.display = string.IsNullOrEmpty(_filter) ? DisplayStyle.None : DisplayStyle.Flex;
            _filterClear.clicked += OnClearFilterClicked;
        }

        if (_emptyClearBtn != null)
        {
            GuildUiLocalization.SetText(_emptyClearBtn, "ui.guild.logs.filter.clear", "Clear filter");
            _emptyClearBtn.clicked += OnClearFilterClicked;
        }

        if (_emptySearchAllBtn != null)
        {
            GuildUiLocalization.SetText(_emptySearchAllBtn, "ui.guild.logs.filter.search_all", "Search All");
            // Widens the period to All and keeps the text filter, so a search that found nothing
            // in the current window is retried over every log.
            _emptySearchAllBtn.clicked += () =>
            {
                _period = PeriodFilter.All;
                ApplyPeriodChipState();
                RefreshDisplayItems();
            };
        }
    }

    private void OnClearFilterClicked()
    {
        _filter = string.Empty;
        if (_filterInput != null)
        {
            // SetValueWithoutNotify skips the value-changed callback, so no debounced second
            // refresh is queued; the refresh below runs immediately instead.
            _filterInput.SetValueWithoutNotify(string.Empty);
        }
        if (_filterClear != null)
        {
            _filterClear.style.display = DisplayStyle.None;
        }
        RefreshDisplayItems();
    }

    private void SetupScrollToBottomButton()
    {
        if (_scrollToBottomBtn == null) return;
        // The button starts hidden, and ScrollToTopNextFrame and its own click handler hide it
        // again.
        _scrollToBottomBtn.style.display = DisplayStyle.None;
        _scrollToBottomBtn.clicked += OnScrollToBottomClicked;
    }

    // ===================== Logs display =====================

    /// <summary>
    /// Recalculates displayItems from the guild_logs in the GuildPanel,
    /// applying period filter, text filter and grouping rules, then rebuilds the ListView.
    /// </summary>
    private void RefreshLogs()
    {
        // Rebinding first means a refresh triggered by a sync-list change or a guild change reads
        // the current guild.
        BindGuild();
        RefreshDisplayItems();
    }

    /// <summary>
    /// Core: applies period filter + text filter + grouping to all guild_logs
    /// and rebuilds _displayItems.
    /// </summary>
    private void RefreshDisplayItems()
    {
        // The list is cleared before anything else, so every early return leaves it empty.
        _displayItems.Clear();

        // With no guild or no localized logs, the empty panel is shown with the no-logs message
        // and the list is hidden.
        if (_boundGuild == null || _boundGuild.Localized_guild_logs == null)
        {
            ApplyEmptyState(false);
            return;
        }

        List<Guild.logs> allLogs = _boundGuild.Localized_guild_logs;
        // The total counts localized logs before any filtering; it becomes the second number in
        // "Results: x / y".
        int totalRaw = allLogs.Count;

        // Raw keys for behaviour (icons + grouping) and rail colouring, looked up by log id.
        Dictionary<int, string> rawById = new Dictionary<int, string>(totalRaw);
        // Maps raw text by log ID. If an ID appears twice, the later entry wins. Logs with no raw
        // entry keep their localized text.
        if (_boundGuild.Raw_guild_logs != null)
        {
            List<Guild.logs> raw = _boundGuild.Raw_guild_logs;
            for (int i = 0; i < raw.Count; i++)
            {
                rawById[raw[i].ID] = raw[i].log_text;
            }
        }

        // 1) Compute cutoff from period
        DateTime now = DateTime.UtcNow;
        DateTime cutoff = ComputeCutoff(now, _period);

        // 2) Filter by period + substring on the resolved log text
        List<Guild.logs> filtered = new List<Guild.logs>(allLogs.Count);
        for (int i = 0; i < allLogs.Count; i++)
        {
            Guild.logs log = allLogs[i];
            // A match builds a new Guild.logs with the resolved text and reassigns the local
            // variable; the element stored in allLogs is not written.
            if (rawById.TryGetValue(log.ID, out string rawKey))
            {
                // Resolve the "$$" keys of the raw text so the period/substring
                // filters match the displayed text.
                log = new Guild.logs(log.ID, log.date, ResolveLogText(rawKey, log.log_text));
            }

            // The period check runs before the text check, and both read the entry as it will be
            // displayed.
            if (!PassesPeriodFilter(log.date, cutoff)) { continue; }
            if (!PassesTextFilter(log.log_text, _filter)) { continue; }
            filtered.Add(log);
        }

        // The count is taken after filtering but before grouping, so the empty state and the
        // results label count every log entry, not displayed rows.
        int filteredCount = filtered.Count;

        // 3) Grouping: consecutive equal log_text within 60s
        List<(Guild.logs log, int groupCount)> grouped = new List<(Guild.logs, int)>(filtered.Count);
        // Each run is compared with its first entry, not the previous one. For example, identical
        // texts at 12:00:00, 12:00:40 and 12:01:10 give one row of ×2 and a separate row of ×1,
        // because the third is 70 s from the first. Dates that fail to parse never group, and a
        // run never crosses a local day boundary.
        int i2 = 0;
        while (i2 < filtered.Count)
        {
            Guild.logs current = filtered[i2];
            int groupCount = 1;

            while (i2 + groupCount < filtered.Count
                && filtered[i2 + groupCount].log_text == current.log_text
                && GetDayKey(current.date) == GetDayKey(filtered[i2 + groupCount].date)
                && AreWithin60s(current.date, filtered[i2 + groupCount].date))
            {
                groupCount++;
            }

            grouped.Add((current, groupCount));
            // Jumps past every entry the run absorbed, so each filtered log lands in exactly one
            // row.
            i2 += groupCount;
        }

        // 4) Build display items with day headers
        string lastDay = null;
        foreach (var entry in grouped)
        {
            (Guild.logs log, int groupCount) = entry;

            // Headers key on the local calendar day, so they follow the viewer's time zone, not
            // UTC.
            string dayKey = GetDayKey(log.date);

            // A header is added whenever the day differs from the previous row's day. Because this
            // follows the source order, a day that reappears later in the sequence gets another
            // header.
            if (dayKey != lastDay)
            {
                _displayItems.Add(new DayHeader { Day = FormatDayHeader(log.date) });
                lastDay = dayKey;
            }

            // When there is no raw entry, rawText is null: RawKey becomes empty and the rail is
            // Neutral unless the row is grouped.
            rawById.TryGetValue(log.ID, out string rawText);
            // Body keeps the localized text with every sprite tag removed except ui_icons ones;
            // BindLogBody still prefers text resolved fresh from RawKey.
            _displayItems.Add(new LogRow
            {
                Id = log.ID,
                Time = FormatTime(log.date),
                Body = NonCurrencySpriteTag.Replace(log.log_text, string.Empty),
                RawKey = rawText ?? string.Empty,
                Rail = ComputeRail(rawText, groupCount),
                GroupCount = groupCount
            });
        }

        // 5) Rebuild ListView
        if (_logsList != null)
        {
            // Rebuild makes the ListView recreate its rows from _displayItems.
            _logsList.Rebuild();
        }

        // The empty panel depends on the filtered count, and the message chosen inside
        // distinguishes "no logs at all" from "nothing matched".
        ApplyEmptyState(filteredCount > 0);
        UpdateFilterMeta(filteredCount, totalRaw);
        // Every refresh, including one triggered by a new log arriving, returns the view to the
        // first item.
        ScrollToTop();

        // Reports the raw count, the filtered count and the number of grouped rows after each
        // rebuild.
        Debug.Log($"[INFO][{this.gameObject.scene.name}][GuildLogsTab][RefreshDisplayItems] total={totalRaw} filtered={filteredCount} displayed_rows={grouped.Count}");
    }

    /// <summary>
    /// Cutoffs are midnight on the UTC calendar and are inclusive. For example, at 03:00 UTC,
    /// SevenDays keeps everything from 00:00 UTC seven days earlier. Day headers, by contrast, use
    /// local time.
    /// </summary>
    private static DateTime ComputeCutoff(DateTime now, PeriodFilter period)
    {
        switch (period)
        {
            case PeriodFilter.Today:
                return now.Date; // start of the current UTC day
            case PeriodFilter.SevenDays:
                return now.AddDays(-7).Date;
            case PeriodFilter.ThirtyDays:
                return now.AddDays(-30).Date;
            default:
                // MinValue serves as the "no cutoff" marker that PassesPeriodFilter checks first.
                return DateTime.MinValue; // no filter
        }
    }

    private static bool PassesPeriodFilter(string dateStr, DateTime cutoff)
    {
        if (cutoff == DateTime.MinValue) return true;
        // Strings without an offset are read as UTC and the result is converted to UTC, so it
        // compares correctly with the UTC cutoff. Dates that fail to parse are kept, not dropped.
        if (!DateTime.TryParse(dateStr, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime dt)) return true;
        return dt >= cutoff;
    }

    private static bool PassesTextFilter(string text, string filter)
    {
        if (string.IsNullOrEmpty(filter)) return true;
        if (string.IsNullOrEmpty(text)) return false;
        // An ordinal, case-insensitive substring test: an empty filter passes every entry, and an
        // empty text fails any non-empty filter.
        return text.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool AreWithin60s(string dateA, string dateB)
    {
        if (!DateTime.TryParse(dateA, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime a)) return false;
        if (!DateTime.TryParse(dateB, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime b)) return false;
        // The difference is absolute, so argument order does not matter, and exactly 60 s still
        // counts as within the window.
        return Math.Abs((a - b).TotalSeconds) <= 60.0;
    }

    /// <summary>
    /// Classifies the rail colour from the ORIGINAL (pre-localization) raw key so
    /// the result is independent of the active language.
    /// </summary>
    private static RailColor ComputeRail(string rawKey, int groupCount)
    {
        // Grouping takes precedence: a merged run is always drawn as Grouped, whatever its keys
        // are.
        if (groupCount > 1) return RailColor.Grouped;
        if (string.IsNullOrEmpty(rawKey)) return RailColor.Neutral;

        // Matches whole space-separated tokens only, so a key counts only when it appears as its
        // own token, "$$" prefix included.
        string[] ws = rawKey.Split(' ');
        if (ws.Contains("$$guild.logs.currency.used")) return RailColor.Red;
        if (ws.Contains("$$guild.logs.donated")) return RailColor.Gold;
        return RailColor.Neutral;
    }

    /// <summary>
    /// Resolves a "$$"-keyed raw log text into display text in the active
    /// language via LocalizationManager.Localize_auto(). Returns the fallback
    /// text when the raw text is empty or carries no "$$" key.
    /// </summary>
    private static string ResolveLogText(string rawKey, string fallback)
    {
        // The fallback is returned unchanged when no token starts with "$$"; otherwise the whole
        // raw string is handed to Localize_auto.
        if (string.IsNullOrEmpty(rawKey)) return fallback;

        string[] pieces = rawKey.Split(' ');
        if (!pieces.Any(p => p.StartsWith("$$"))) return fallback;

        return LocalizationManager.Localize_auto(rawKey);
    }

    /// <summary>
    /// Builds the body cell via UIToolkitSpriteTagFormatter: sprite/tag stripping,
    /// currency icons and per-segment localization.
    /// </summary>
    private static void BindLogBody(VisualElement body, LogRow row)
    {
        // Clearing first means a recycled cell does not build on content from its previous
        // binding.
        GuildUiLocalization.Clear(body);

        // Recomputed from the raw key in the current language, falling back to the stored Body,
        // and stripped the same way the stored Body was.
        string displayed = NonCurrencySpriteTag.Replace(ResolveLogText(row.RawKey, row.Body), string.Empty);
        // The loop below assumes child i of the body corresponds to segment i of this same parse;
        // ApplyCurrencyItemIcons keeps that alignment when it swaps elements.
        UIToolkitSpriteTagFormatter.RenderInto(body, displayed, "logs-entry-label", "logs-entry-icon");
        ApplyCurrencyItemIcons(body, displayed);

        IReadOnlyList<UIToolkitSpriteTagFormatter.Segment> segments = UIToolkitSpriteTagFormatter.Parse(displayed);
        for (int i = 0; i < segments.Count; i++)
        {
            if (segments[i].IsIcon)
            {
                continue;
            }

            // Any text segment whose child is not a Label gets no live binding.
            if (!(body.ElementAt(i) is Label label))
            {
                continue;
            }

            // Copies the index so each closure keeps its own segment position.
            int segment = i;
            // The bound delegate re-resolves and re-parses on every evaluation, so the label
            // follows the active language instead of keeping the text it had at bind time.
            GuildUiLocalization.Bind(
                label,
                () => UIToolkitSpriteTagFormatter.Parse(NonCurrencySpriteTag.Replace(ResolveLogText(row.RawKey, row.Body), string.Empty))[segment].Text);
        }
    }

    // ===================== Helper methods =====================

    /// <summary>
    /// Parses the date and converts from UTC to local time.
    /// Dates are stored in UTC by the server, so we need to convert for display.
    /// </summary>
    private static string GetDayKey(string dateStr)
    {
        // Returns the local date in invariant "yyyy-MM-dd", which gives a stable string to
        // compare. An unparseable date is returned as-is, so such entries share a day only with
        // identical strings.
        if (!DateTime.TryParse(dateStr, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime dt)) return dateStr;
        return dt.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Formats the date header for display, converting from UTC to local time.
    /// </summary>
    private static string FormatDayHeader(string dateStr)
    {
        if (!DateTime.TryParse(dateStr, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime dt)) return dateStr;
        // Use current language culture for consistent date formatting
        return dt.ToLocalTime().ToString("dd MMM yyyy", GetDateCulture()).ToUpperInvariant();
    }

    /// <summary>
    /// Gets the appropriate culture for date formatting based on current language setting.
    /// </summary>
    private static CultureInfo GetDateCulture()
    {
        // Only the two languages named here get their own culture; every other language formats
        // with en-US.
        switch (LocalizationManager.Language)
        {
            case "Spanish":
                return CultureInfo.GetCultureInfo("es-ES");
            case "PortugueseBR":
                return CultureInfo.GetCultureInfo("pt-BR");
            default:
                return CultureInfo.GetCultureInfo("en-US");
        }
    }

    private static string FormatTime(string dateStr)
    {
        // Shows 24-hour local time, or "--:--" when the date cannot be parsed.
        if (!DateTime.TryParse(dateStr, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime dt)) return "--:--";
        return dt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    private void ApplyEmptyState(bool hasData)
    {
        // The empty panel and the list are always shown opposite each other.
        if (_emptyState != null)
        {
            _emptyState.style.display = hasData ? DisplayStyle.None : DisplayStyle.Flex;
        }
        if (_logsList != null)
        {
            _logsList.style.display = hasData ? DisplayStyle.Flex : DisplayStyle.None;
        }

        if (_emptyMessage == null) { return; }

        // "No logs" means the guild has no localized logs at all; otherwise the filters removed
        // them and the no-match message quotes the filter text.
        if (_boundGuild == null || _boundGuild.Localized_guild_logs == null || _boundGuild.Localized_guild_logs.Count == 0)
        {
            GuildUiLocalization.Bind(_emptyMessage, () => GuildUiLocalization.Localize("ui.guild.logs.empty.no_logs", "No log entries yet."));
        }
        else
        {
            // The delegate reads _filter each time it is evaluated, so it shows the filter's value
            // at that moment, not the value at bind time.
            GuildUiLocalization.Bind(_emptyMessage, () => GuildUiLocalization.LocalizeFormat("ui.guild.logs.empty.no_match", "No logs match \"{0}\" in this period.", _filter));
        }
    }

    private void UpdateFilterMeta(int filteredCount, int totalRaw)
    {
        if (_filterMeta == null) { return; }
        bool hasFilter = !string.IsNullOrEmpty(_filter);
        // The results line appears only while a filter is active.
        _filterMeta.style.display = hasFilter ? DisplayStyle.Flex : DisplayStyle.None;
        if (hasFilter)
        {
            // The two counts are captured when bound and stay fixed until the next refresh binds
            // new ones.
            GuildUiLocalization.Bind(_filterMeta, () => GuildUiLocalization.LocalizeFormat("ui.guild.logs.filter.results", "Results: {0} / {1}", filteredCount, totalRaw));
        }
    }

    /// <summary>
    /// Scrolls the ListView to the top after refresh.
    /// </summary>
    private void ScrollToTop()
    {
        // Skipped when the list is empty, so no coroutine is started.
        if (_logsList == null || _displayItems.Count == 0) return;
        // Scroll to top on next frame to ensure list is built
        StartCoroutine(ScrollToTopNextFrame());
    }

    private IEnumerator ScrollToTopNextFrame()
    {
        // Waits one frame so the list is laid out after Rebuild before scrolling.
        yield return null;
        if (_logsList != null && _displayItems.Count > 0)
            _logsList.ScrollToItem(0);
        if (_scrollToBottomBtn != null)
            _scrollToBottomBtn.style.display = DisplayStyle.None;
    }

    private void OnScrollToBottomClicked()
    {
        if (_logsList == null || _displayItems.Count == 0) return;
        // Scrolls to the last display item, which may be a header or a row.
        _logsList.ScrollToItem(_displayItems.Count - 1);
        if (_scrollToBottomBtn != null)
            _scrollToBottomBtn.style.display = DisplayStyle.None;
    }

    // ===================== Subscribe / Unsubscribe =====================

    private void RegisterCallbacks()
    {
        // Subscribes to whatever guild is bound; if that guild is already subscribed, only the
        // bound reference is reassigned.
        UpdateGuildSubscription(_boundGuild);
    }

    private void UnregisterCallbacks()
    {
        // Passing null detaches the callback and clears _boundGuild, so later reads see no guild.
        UpdateGuildSubscription(null);
    }

    private void OnGuildLogsChanged(SyncList<Guild.logs>.Operation op, int index, Guild.logs oldLog, Guild.logs newLog)
    {
        // Any sync-list operation (add, remove, set or clear) causes a full refresh; the operation
        // details are not used.
        RefreshLogs();
    }

    private void BindGuild()
    {
        UpdateGuildSubscription(GetLocalPlayerGuild());
    }

    private PlayerGuild GetLocalPlayerGuild()
    {
        NetworkIdentity localPlayer = NetworkClient.localPlayer;
        // Returns null when there is no local player or it has no PlayerGeneral component.
        PlayerGeneral general = localPlayer != null ? localPlayer.GetComponent<PlayerGeneral>() : null;
        if (general == null)
        {
            return null;
        }

        return general.PlayerGuild;
    }

    private void UpdateGuildSubscription(PlayerGuild nextGuild)
    {
        // Same guild: no callback change, only _boundGuild is reassigned.
        if (_currentlySubscribedGuild == nextGuild)
        {
            _boundGuild = nextGuild;
            return;
        }

        if (_currentlySubscribedGuild != null)
        {
            // The old guild is detached before the new one is attached, so this tab keeps its
            // handler on at most one guild's list.
            _currentlySubscribedGuild.guildLogs.Callback -= OnGuildLogsChanged;
        }

        _currentlySubscribedGuild = nextGuild;
        _boundGuild = nextGuild;

        if (_currentlySubscribedGuild != null)
        {
            _currentlySubscribedGuild.guildLogs.Callback += OnGuildLogsChanged;
        }
    }

    private T QSafe<T>(string name) where T : VisualElement
    {
        // Looks only under the current content root; one warning is logged for each missing
        // element name.
        T el = _contentRoot != null ? _contentRoot.Q<T>(name) : null;
        if (el == null)
        {
            Debug.LogWarning($"[WARNING][{this.gameObject.scene.name}][GuildLogsTab][QSafe] guild_panel_missing_element name={name}");
        }
        return el;
    }

    private void LogWarning(string methodName, string message)
    {
        Debug.LogWarning($"[WARNING][{this.gameObject.scene.name}][GuildLogsTab][{methodName}] {message}");
    }

    /// <summary>
    /// Buff activation / expiration logs carry guild.bonus.name.&lt;id&gt;;
    /// uses that buff's sprite, falling back to the generic buff icon.
    /// </summary>
    private static string BuffLogIcon(string logText)
    {
        const string Marker = "guild.bonus.name.";
        // Reads the run of digits straight after the marker; for example, "guild.bonus.name.12"
        // gives 12, which is cast to Guild.bonus.
        int i = logText.IndexOf(Marker, StringComparison.Ordinal);
        if (i >= 0)
        {
            int s = i + Marker.Length, e = s;
            while (e < logText.Length && char.IsDigit(logText[e])) { e++; }
            // No digits after the marker, or a number too large for int, makes TryParse fail and
            // falls through to the generic icon.
            if (int.TryParse(logText.Substring(s, e - s), out int id))
            {
                // Falls back to the generic buff sprite when the buff has no sprite of its own.
                return GuildBuffsTab.GuildBuffSpriteName((Guild.bonus)id) ?? "guild_v3_buffs";
            }
        }

        return "guild_v3_buffs";
    }

    /// <summary>
    /// Category icon for a log row, derived from the RAW log text (it still
    /// carries the resolvable $$/$ai$/spr locale keys). Returns a sprite name in
    /// the ui2 or /ui_icons atlas, or null for the default rail bullet.
    /// </summary>
    private static string ResolveLogIcon(string logText)
    {
        // The checks run in a fixed order and the first match wins: text containing both a "left"
        // key and a "donated" key gets the leave icon. Most tests are plain substring searches
        // anywhere in the text.
        if (string.IsNullOrEmpty(logText)) { return null; }

        if (logText.Contains("guild.logs.town.captured") || logText.Contains("guild.logs.town.lost"))
        {
            // A town-specific icon is used only when some token is exactly "$$ui.town.name."
            // followed by a name in TownTotems.TOWNS; otherwise the generic logs icon is used.
            foreach (string word in logText.Split(' '))
            {
                foreach (string town in TownTotems.TOWNS)
                {
                    if (word == "$$ui.town.name." + town) { return GuildTownBuffView.IconName(town); }
                }
            }
            return "guild_v3_logs";
        }

        if (logText.Contains("guild.logs.player.joined") || logText.Contains("guild.logs.newguild")) { return "guild_action_invite"; }
        if (logText.Contains("guild.logs.left")) { return "guild_action_leave"; }
        if (logText.Contains("guild.logs.kicked")) { return "guild_action_leave"; }
        if (logText.Contains("guild.logs.promoted") || logText.Contains("guild.logs.newowner")) { return "guild_popup_promote_v3"; }
        if (logText.Contains("guild.logs.demoted")) { return "guild_popup_demote_v3"; }
        if (logText.Contains("guild.logs.donated") || logText.Contains("guild.logs.currency.used"))
        {
            // Donation and currency-use rows show the gem sprite when the text carries the
            // "ui.iap.icon" key, and the gold sprite otherwise.
            return logText.Contains("ui.iap.icon") ? GemItemIcon : GoldItemIcon;
        }
        if (logText.Contains("guild.bonus.activated") || logText.Contains("guild.logs.bonus.expired")) { return BuffLogIcon(logText); }
        if (logText.Contains("guild.size.increased")) { return "guild_action_capacity"; }
        if (logText.Contains("guild.exp.boosted")) { return "guild_action_boost"; }
        if (logText.Contains("ui.guild.new.motd")) { return "guild_modpanel_motd"; }
        if (logText.Contains("guild.logs.achievement")) { return "guild_v3_achievements"; }
        if (logText.Contains("guild.logs.exp.changed")) { return "guild_v3_level"; }
        if (logText.Contains("guild.logs.attention")) { return "guild_modpanel_warning"; }
        if (logText.Contains("ui.guild.log.honor.granted")) { return "guild_honor_given_v3"; }

        return null;
    }

    /// <summary>
    /// Replaces the ui_icons index 0 sprite segments of a body cell with the gold item sprite.
    /// </summary>
    private static void ApplyCurrencyItemIcons(VisualElement bodyCell, string body)
    {
        // Without a resource database, the cell is left as RenderInto built it.
        list_of_resourcesDB db = list_of_resourcesDB.instance;
        if (db == null) { return; }

        IReadOnlyList<UIToolkitSpriteTagFormatter.Segment> segments = UIToolkitSpriteTagFormatter.Parse(body);
        // Parses the body the same way BindLogBody does, and also stops at the child count so it
        // never indexes past the rendered children.
        for (int i = 0; i < segments.Count && i < bodyCell.childCount; i++)
        {
            UIToolkitSpriteTagFormatter.Segment seg = segments[i];
            // Only icon segments with index 0 from the ui_icons atlas are replaced; all other
            // segments are skipped.
            if (!seg.IsIcon || seg.Index != 0 || !string.Equals(seg.AtlasName, "ui_icons", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Sprite gold = db.getSpriteFromAllAtlas(GoldItemIcon);
            if (gold == null) { continue; }

            VisualElement node = bodyCell[i];

            // If the renderer produced a Label at this position, it is swapped for a plain element
            // at the same index, which keeps child positions aligned with segment positions.
            if (node is Label)
            {
                var normalized = new VisualElement { pickingMode = PickingMode.Ignore };
                normalized.AddToClassList("logs-entry-icon");
                bodyCell.Insert(i, normalized);
                node.RemoveFromHierarchy();
                node = normalized;
            }

            node.style.backgroundImage = new StyleBackground(gold);
        }
    }

    /// <summary>
    /// Static, so the set is shared by every instance: each missing sprite name is warned about
    /// once, not on every bind.
    /// </summary>
    private static readonly HashSet<string> _logIconMissingLogged = new HashSet<string>();

    /// <summary>
    /// Shows the category icon in the row's left socket, or hides the socket when no icon resolves.
    /// </summary>
    private void AssignLogIcon(VisualElement iconEl, string rawKeyText)
    {
        if (iconEl == null) { return; }

        // An empty or null raw key gives no icon name, so the socket is hidden.
        string name = ResolveLogIcon(rawKeyText);
        if (string.IsNullOrEmpty(name))
        {
            iconEl.style.backgroundImage = StyleKeyword.Null;
            iconEl.style.display = DisplayStyle.None;
            return;
        }

        list_of_resourcesDB db = list_of_resourcesDB.instance;
        if (db == null)
        {
            iconEl.style.backgroundImage = StyleKeyword.Null;
            iconEl.style.display = DisplayStyle.None;
            return;
        }

        // Searches all atlases first, then the cached ui2 atlas.
        Sprite sprite = db.getSpriteFromAllAtlas(name) ?? db.getCachedSpriteFromUi2Atlas(name);
        if (sprite == null)
        {
            if (_logIconMissingLogged.Add(name))
            {
                Debug.LogWarning($"[WARNING][{this.gameObject.scene.name}][GuildLogsTab][AssignLogIcon] log_icon_missing name={name}");
            }
            iconEl.style.backgroundImage = StyleKeyword.Null;
            iconEl.style.display = DisplayStyle.None;
            return;
        }

        iconEl.style.backgroundImage = new StyleBackground(sprite);
        // The socket is shown only once a sprite has been assigned.
        iconEl.style.display = DisplayStyle.Flex;
    }

    // ===================== Inner classes =====================

    private enum PeriodFilter { Today, SevenDays, ThirtyDays, All }
    /// <summary>
    /// Neutral is the value that turns on none of the rail classes in SetRailClass.
    /// </summary>
    private enum RailColor { Neutral, Gold, Red, Grouped }

    /// <summary>
    /// The shared base type for both kinds of entry that _displayItems holds.
    /// </summary>
    private abstract class DisplayItem
    {
        public abstract bool IsHeader { get; }
    }

    private sealed class DayHeader : DisplayItem
    {
        public string Day;
        /// <summary>
        /// bindItem tells the two kinds apart with type tests, not with this flag.
        /// </summary>
        public override bool IsHeader => true;
    }

    private sealed class LogRow : DisplayItem
    {
        public int Id;
        public string Time;
        public string Body;
        /// <summary>
        /// RawKey holds the raw text found under the same ID, or empty when there was none; it
        /// drives the icon, the rail and fresh localization.
        /// </summary>
        public string RawKey;
        public RailColor Rail;
        /// <summary>
        /// GroupCount is the number of log entries merged into this row; 1 means no merge.
        /// </summary>
        public int GroupCount;
        public override bool IsHeader => false;
    }

    /// <summary>Strips non-ui_icons sprite tags so only clean localized text reaches the UI.</summary>
    private static readonly Regex NonCurrencySpriteTag = new Regex(@"<sprite\s*=\s*""?(?!ui_icons\b)[A-Za-z0-9_]+""?[^>]*>", RegexOptions.IgnoreCase);
}
