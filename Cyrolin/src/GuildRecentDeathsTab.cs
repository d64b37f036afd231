/*
 * Drives a guild panel tab that lists player-versus-player kills from the local player's guild
 * kill log, with two top-rival leaderboards and a fight detail sheet. Init caches elements and
 * wires the lists and handlers. BeginActiveSession then binds the PlayerGuild, subscribes to its
 * recent_kills_sync callback, and refreshes the feed and the leaderboards; that callback, the
 * filter pill, the When header and a once-per-second instance check in Update all re-run the
 * refresh. RefreshList filters the log into _recentKillsSource, RecomputeTags fills the streak,
 * revenge and avenged dictionaries, and GroupIntoDisplayRows folds runs into _displayRows, which
 * BindFeedRow reads by index. Leaderboards prefer rows from ApplyGvGBreakdownJson, otherwise count
 * the same log, and a guild id change clears that server state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Assets.SimpleLocalization;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Guild tab "Recent Deaths" — the vendetta feed.
///
/// Reads the local player's guild <c>recent_kills_sync</c> list: player vs player fights
/// involving the guild. Self-on-self (same guild) entries are hidden; entries with an
/// unguilded party are hidden only while the "Hide unguilded" filter is on.
///
/// Tag engine (client-side only):
///   - Streak — the killer dropped ≥2 members of the local guild in the last 1h.
///   - Revenge — a local-guild kill on a player who had earlier dropped one of ours.
///   - Avenged — shown on the victim column of a drop that was later paid back.
///   - Spree / Massacre / Annihilation — run length of a folded killer→victim row.
///
/// All time math uses UTC explicitly via DateTimeOffset.ToUnixTimeSeconds.
/// </summary>
public class GuildRecentDeathsTab : MonoBehaviour
{
    /// <summary>
    /// Set once a server breakdown has been parsed. While it is true, RebuildLeaderboards copies
    /// the server rows instead of counting the kill log. UpdateCachedGuildIdentity clears it
    /// whenever the guild id changes.
    /// </summary>
    private bool _serverDataApplied;
    /// <summary>
    /// Guild id last seen by UpdateCachedGuildIdentity, with 0 meaning no guild. Any change from
    /// this value resets all leaderboard state.
    /// </summary>
    private int _cachedGuildId;
    /// <summary>
    /// Filter pill state. When true, the feed leaves out entries where either side has guild id 0.
    /// The client-side leaderboard fallback skips unguilded counterparts whatever this flag says.
    /// </summary>
    private bool _hideUnguilded;

    private VisualElement _contentRoot;
    private Label _titleLabel;
    private Label _scopeLabel;
    private Button _filterPill;
    private Label _updatedLabel;
    private ListView _weKilledList;
    private ListView _killedUsList;
    private Label _weKilledTitle;
    private Label _killedUsTitle;
    private Label _leaderboardsPeriod;
    private VisualElement _lbIconKills;
    private VisualElement _lbIconDeaths;
    private ListView _feedList;
    private Label _colWhen;
    private Label _colVictim;
    private Label _colKiller;
    /// <summary>
    /// Repeating 30 s tick created by StartDecayTimer. It is paused while the panel is hidden and
    /// dropped in OnDisable.
    /// </summary>
    private IVisualElementScheduledItem _decayTimer;
    private VisualElement _emptyRoot;
    private Label _emptyWeTitle;
    private Label _emptyWeBody;
    private Label _emptyKilledTitle;
    private Label _emptyKilledBody;
    private Label _emptyTitle;
    private Label _emptyBody;
    private VisualElement _fightSheet;
    private Label _fightTitle;
    private Label _fightDatetime;
    private Label _fightVictimLabel;
    private Label _fightVictimName;
    private Label _fightVictimAcro;
    private Label _fightVictimGuild;
    private Label _fightKillerLabel;
    private Label _fightKillerName;
    private Label _fightKillerAcro;
    private Label _fightKillerGuild;
    private Label _fightWhereLabel;
    private Label _fightWhereValue;
    private Button _fightViewMapBtn;
    private Button _fightAllVsBtn;
    private Button _fightRallyBtn;
    private Button _fightCloseBtn;

    /// <summary>
    /// Guild whose kill log the feed and leaderboards read. GetLocalGuildId reads its id, so that
    /// id is 0 whenever this is null.
    /// </summary>
    private PlayerGuild _boundGuild;
    /// <summary>
    /// Guild whose recent_kills_sync callback currently carries OnKillLogChanged. It is tracked
    /// apart from _boundGuild so the handler is removed from the exact instance it was added to.
    /// </summary>
    private PlayerGuild _currentlySubscribedGuild;
    private bool _isListConfigured;
    private bool _isLbConfigured;
    /// <summary>
    /// Guards BeginActiveSession so the subscription and the timer are set up once per enable.
    /// ForceRebind and OnDisable clear it.
    /// </summary>
    private bool _sessionStarted;
    /// <summary>
    /// Unscaled time of the last instance check in Update, which limits that check to once per
    /// second.
    /// </summary>
    private float _lastInstanceCheckTime;
    /// <summary>
    /// Starts as true, so Update does nothing and a newly created decay timer starts paused until
    /// SetPanelHidden(false) is called.
    /// </summary>
    private bool _panelHidden = true;

    /// <summary>
    /// Placeholder items source for the feed until RefreshList swaps in _displayRows.
    /// </summary>
    private readonly List<Guild.GuildKillLogEntry> _emptySource = new List<Guild.GuildKillLogEntry>();
    /// <summary>
    /// Kill-log entries that passed the feed filter. GroupIntoDisplayRows re-sorts this list in
    /// place on every refresh and every sort toggle.
    /// </summary>
    private readonly List<Guild.GuildKillLogEntry> _recentKillsSource = new List<Guild.GuildKillLogEntry>(50);
    /// <summary>
    /// Folded rows that the feed ListView binds by index. They are rebuilt from _recentKillsSource.
    /// </summary>
    private readonly List<FeedDisplayRow> _displayRows = new List<FeedDisplayRow>(50);
    /// <summary>
    /// Item sources of the two leaderboard ListViews. RebuildLeaderboards clears them and refills
    /// them from either the server lists or the client tally.
    /// </summary>
    private readonly List<RivalRow> _weKilledRows = new List<RivalRow>(10);
    private readonly List<RivalRow> _killedUsRows = new List<RivalRow>(10);
    /// <summary>
    /// Latest parsed server breakdown. It is kept so each RebuildLeaderboards can copy it back in
    /// after clearing the displayed lists.
    /// </summary>
    private readonly List<RivalRow> _serverWeKilledRows = new List<RivalRow>(10);
    private readonly List<RivalRow> _serverKilledUsRows = new List<RivalRow>(10);
    /// <summary>
    /// Maps a killer nickname to the number of our members that killer dropped in the last hour.
    /// The Streak tag shows at 2 or more.
    /// </summary>
    private readonly Dictionary<string, int> _streakCounts = new Dictionary<string, int>();
    /// <summary>
    /// Keyed by the timestamp of one of our kills that answered an earlier drop. The value is the
    /// name of the member whose death it answered.
    /// </summary>
    private readonly Dictionary<long, string> _revengeFor = new Dictionary<long, string>();
    /// <summary>
    /// Keyed by the timestamp of a drop of one of ours. The value is the nickname of the member who
    /// later killed that killer. Because the key is a second-resolution timestamp, two entries in
    /// the same second share one value.
    /// </summary>
    private readonly Dictionary<long, string> _avengedBy = new Dictionary<long, string>();

    /// <summary>
    /// Supplies CanSendGuildToWar and SendGuildToWar for the Send to War buttons. While it is null,
    /// every button stays hidden.
    /// </summary>
    internal GuildPanelController WarController { private get; set; }

    /// <summary>
    /// Re-evaluates Send to War visibility after war permissions change. The list refreshes rerun
    /// BindLogWarAction for each visible row. The fight sheet buttons are checked directly against
    /// the target stored in their userData.
    /// </summary>
    internal void RefreshWarActions()
    {
        _feedList?.RefreshItems();
        _weKilledList?.RefreshItems();
        _killedUsList?.RefreshItems();
        if (_fightSheet != null)
        {
            // Queries by class name, so every Send to War button added anywhere inside the sheet
            // is visited.
            foreach (var sendButton in _fightSheet.Query<Button>(className: "gq-send-war").ToList())
            {
                // A button shows only when it carries a target guild that is not our own and the
                // controller allows sending. A null userData hides it.
                sendButton.style.display =
                    sendButton.userData is WarLogTarget target &&
                    target.Id > 0 &&
                    target.Id != GetLocalGuildId() &&
                    WarController?.CanSendGuildToWar == true
                        ? DisplayStyle.Flex
                        : DisplayStyle.None;
            }
        }
    }

    internal void CloseRecordsFight()
    {
        CloseFightSheet();
    }

    /// <summary>
    /// Adds or updates one Send to War button inside a guild cell. A button is created only when it
    /// could be shown, and is then reused on later binds because ListView recycles rows. For that
    /// reason its name, tooltip, target and visibility are rewritten on every call.
    /// </summary>
    private void BindLogWarAction(VisualElement parent, int id, string name)
    {
        if (parent == null)
            return;
        Button button = parent.Q<Button>(className: "gq-send-war");
        // Example: an id of 0 (unguilded), our own guild id, or an empty name each make canShow
        // false.
        bool canShow = id > 0 && id != GetLocalGuildId() && !string.IsNullOrEmpty(name) && WarController?.CanSendGuildToWar == true;
        if (button == null && !canShow)
            return;
        if (button == null)
        {
            button = new Button { enableRichText = false };
            button.AddToClassList("ll-btn");
            button.AddToClassList("ll-v3-button");
            button.AddToClassList("gq-send-war");
            // The handler reads the target from userData at click time. Rebinding a recycled row
            // to another guild therefore retargets the button without adding a second handler.
            button.clicked += () =>
            {
                if (button.userData is WarLogTarget target &&
                    WarController?.CanSendGuildToWar == true)
                    WarController.SendGuildToWar(target.Id, target.Name);
            };
            // Stops the click from reaching the feed row, whose own click handler would open the
            // fight sheet.
            button.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
            parent.Add(button);
        }
        button.name = "Guild/SendToWar/" + id;
        GuildUiLocalization.Bind(button, () => GuildUiLocalization.Localize("ui.guild.war.send", "Send to War"));
        button.tooltip = name ?? "";
        // userData holds a target even while war sending is not allowed. RefreshWarActions can
        // then reveal the button later without a full rebind.
        button.userData = id > 0 && id != GetLocalGuildId() && !string.IsNullOrEmpty(name)
            ? new WarLogTarget { Id = id, Name = name }
            : null;
        button.style.display = canShow ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Target guild stored in a Send to War button's userData.
    /// </summary>
    private sealed class WarLogTarget
    {
        public int Id;
        public string Name;
    }

    /// <summary>
    /// Reapplies localized text after a language change. It does nothing until Init has set the
    /// content root.
    /// </summary>
    public void RefreshLanguage()
    {
        if (_contentRoot == null) return;
        LocalizeStaticLabels();
        RefreshWarActions();
        if (_colWhen != null) _colWhen.text = GuildUiLocalization.Localize("ui.guild.recentdeaths.col.when", "When");
        LLGridSort.SetIndicator(_colWhen, true, _feedSortDir);
    }

    /// <summary>
    /// Wires the tab to its UI subtree. Element wiring runs before BeginActiveSession because the
    /// session refresh binds into these lists. If the component is not active yet, OnEnable starts
    /// the session later instead.
    /// </summary>
    public void Init(VisualElement contentRoot)
    {
        _contentRoot = contentRoot;
        if (_contentRoot == null)
        {
            LogWarning(nameof(Init), "Content root is missing.");
            return;
        }

        CacheElements();
        LocalizeStaticLabels();
        ConfigureFeedList();
        ConfigureLeaderboardLists();
        WireFeedSortHeader();
        WireFilterPill();
        WireFightSheet();
        AssignLeaderboardGlyphs();

        // The session flag stops a repeated Init from subscribing a second time.
        if (isActiveAndEnabled && !_sessionStarted)
            BeginActiveSession();
    }

    /// <summary>
    /// Clears the session flag first, so Init starts a fresh session against the new root even if
    /// one was already running.
    /// </summary>
    public void ForceRebind(VisualElement contentRoot)
    {
        _sessionStarted = false;
        Init(contentRoot);
    }

    /// <summary>
    /// Only the timer is paused here. Update checks the flag on its own, and a hidden panel keeps
    /// its kill-log subscription.
    /// </summary>
    internal void SetPanelHidden(bool hidden)
    {
        _panelHidden = hidden;
        if (hidden)
        {
            _decayTimer?.Pause();
            return;
        }
        _decayTimer?.Resume();
    }

    /// <summary>
    /// OnEnable can run before Init supplies the root. In that case Init starts the session itself.
    /// </summary>
    private void OnEnable()
    {
        if (_contentRoot == null) return;
        BeginActiveSession();
    }

    /// <summary>
    /// Dropping the timer reference and the session flag lets the next enable create a new timer
    /// and subscription. UnregisterCallbacks also clears _boundGuild.
    /// </summary>
    private void OnDisable()
    {
        _decayTimer?.Pause();
        _decayTimer = null;
        _sessionStarted = false;
        UnregisterCallbacks();
    }

    /// <summary>
    /// The order matters: the guild is bound and subscribed before the refresh reads its log. The
    /// session flag is set before the server breakdown request, and that request is throttled to
    /// once per 60 s.
    /// </summary>
    private void BeginActiveSession()
    {
        if (_sessionStarted || _contentRoot == null) return;
        BindGuild();
        RegisterCallbacks();
        RefreshList();
        RebuildLeaderboards();
        StartDecayTimer();
        _sessionStarted = true;
        DispatchGvGBreakdownIfDue();
    }

    // ------------------------------------------------------------------
    // Decay tick: every 30s the time-windowed tags are recomputed and the feed
    // rebound, so tags fade out once their 1h window has passed.
    // ------------------------------------------------------------------
    private void StartDecayTimer()
    {
        _decayTimer?.Pause();
        if (_contentRoot == null) return;
        // Every(30000) is in milliseconds, so the tick runs every 30 s on the root's scheduler.
        _decayTimer = _contentRoot.schedule.Execute(OnDecayTick).Every(30000);
        if (_panelHidden) _decayTimer.Pause();
    }

    /// <summary>
    /// Only the tags are recomputed. The filtered source and the folded rows stay as they were, and
    /// Rebuild rebinds the visible rows against the new dictionaries.
    /// </summary>
    private void OnDecayTick()
    {
        RecomputeTags();
        _feedList?.Rebuild();
    }

    // ------------------------------------------------------------------
    // Guild instance change — Mirror can recreate PlayerGuild without a scene change.
    // ------------------------------------------------------------------
    private void Update()
    {
        // Runs at most once per second and only while the panel is visible.
        if (_panelHidden || Time.unscaledTime - _lastInstanceCheckTime < 1f) return;
        _lastInstanceCheckTime = Time.unscaledTime;
        PlayerGuild guild = GetLocalPlayerGuild();
        // The identity check catches a guild id change on the same PlayerGuild instance, which the
        // reference comparison alone would miss.
        bool identityChanged = UpdateCachedGuildIdentity(guild);
        if (guild == _currentlySubscribedGuild && !identityChanged) return;
        // Moves the kill-log subscription to the new instance, or to none, before refreshing.
        UpdateGuildSubscription(guild);
        RefreshList();
        RebuildLeaderboards();
    }

    // ------------------------------------------------------------------
    // Element refs
    // ------------------------------------------------------------------

    private void CacheElements()
    {
        // Each named lookup logs a warning and returns null when the element is missing. Later
        // uses check for null, so a layout with missing parts still binds the rest.
        _titleLabel = QSafe<Label>("rd-title");
        _scopeLabel = QSafe<Label>("rd-scope");
        _filterPill = QSafe<Button>("rd-filter-hideunguilded");
        _updatedLabel = QSafe<Label>("rd-updated");
        _weKilledTitle = QSafe<Label>("rd-we-killed-title");
        _killedUsTitle = QSafe<Label>("rd-killed-us-title");
        _leaderboardsPeriod = QSafe<Label>("rd-leaderboards-period");
        _weKilledList = QSafe<ListView>("rd-we-killed-list");
        _killedUsList = QSafe<ListView>("rd-killed-us-list");
        // Looked up by class instead of name, so no warning is logged when the element is absent.
        _lbIconKills = _contentRoot?.Q<VisualElement>(className: "rd-lb-icon--kills");
        _lbIconDeaths = _contentRoot?.Q<VisualElement>(className: "rd-lb-icon--deaths");
        _feedList = QSafe<ListView>("rk-list");
        _colWhen = QSafe<Label>("rd-col-when");
        _colVictim = QSafe<Label>("rd-col-victim");
        _colKiller = QSafe<Label>("rd-col-killer");
        _emptyRoot = QSafe<VisualElement>("rd-empty-root");
        _emptyWeTitle = QSafe<Label>("rd-empty-we-title");
        _emptyWeBody = QSafe<Label>("rd-empty-we-body");
        _emptyKilledTitle = QSafe<Label>("rd-empty-killed-title");
        _emptyKilledBody = QSafe<Label>("rd-empty-killed-body");
        _emptyTitle = QSafe<Label>("rd-empty-title");
        _emptyBody = QSafe<Label>("rd-empty-body");
        _fightSheet = QSafe<VisualElement>("rd-fight-sheet");
        _fightTitle = QSafe<Label>("rd-fight-title");
        _fightDatetime = QSafe<Label>("rd-fight-datetime");
        _fightVictimLabel = QSafe<Label>("rd-fight-victim-label");
        _fightVictimName = QSafe<Label>("rd-fight-victim-name");
        _fightVictimAcro = QSafe<Label>("rd-fight-victim-acro");
        _fightVictimGuild = QSafe<Label>("rd-fight-victim-guild");
        _fightKillerLabel = QSafe<Label>("rd-fight-killer-label");
        _fightKillerName = QSafe<Label>("rd-fight-killer-name");
        _fightKillerAcro = QSafe<Label>("rd-fight-killer-acro");
        _fightKillerGuild = QSafe<Label>("rd-fight-killer-guild");
        _fightWhereLabel = QSafe<Label>("rd-fight-where-label");
        _fightWhereValue = QSafe<Label>("rd-fight-where-value");
        if (_fightWhereValue != null)
            _fightWhereValue.enableRichText = false; // map names can legitimately contain '/' (e.g. PVP1/PVP2)
        _fightViewMapBtn = QSafe<Button>("rd-fight-viewmap");
        _fightAllVsBtn = QSafe<Button>("rd-fight-allvs");
        _fightRallyBtn = QSafe<Button>("rd-fight-rally");
        _fightCloseBtn = QSafe<Button>("rd-fight-close-btn");
    }

    // ------------------------------------------------------------------
    // Static label initialization
    // ------------------------------------------------------------------

    private void LocalizeStaticLabels()
    {
        GuildUiLocalization.SetText(_titleLabel, "ui.guild.recentdeaths.title", "Recent Deaths");
        GuildUiLocalization.SetText(_weKilledTitle, "ui.guild.recentdeaths.wekilled.title", "We Killed · Top 3");
        GuildUiLocalization.SetText(_killedUsTitle, "ui.guild.recentdeaths.killedus.title", "Killed Us · Top 3");
        GuildUiLocalization.SetText(_leaderboardsPeriod, "ui.guild.recentdeaths.leaderboards.period.last90days", "Last 90 days");
        GuildUiLocalization.SetText(_colVictim, "ui.guild.recentdeaths.col.victim", "Victim");
        GuildUiLocalization.SetText(_colKiller, "ui.guild.recentdeaths.col.killer", "Killer");
        GuildUiLocalization.SetText(_emptyWeTitle, "ui.guild.recentdeaths.wekilled.title", "We Killed · Top 3");
        GuildUiLocalization.SetText(_emptyWeBody, "ui.guild.recentdeaths.wekilled.empty", "No kills yet — go fight someone.");
        GuildUiLocalization.SetText(_emptyKilledTitle, "ui.guild.recentdeaths.killedus.title", "Killed Us · Top 3");
        GuildUiLocalization.SetText(_emptyKilledBody, "ui.guild.recentdeaths.killedus.empty", "No losses yet — stay safe out there.");
        GuildUiLocalization.SetText(_emptyTitle, "ui.guild.recentdeaths.empty.title", "No PvP activity yet");
        GuildUiLocalization.SetText(_emptyBody, "ui.guild.recentdeaths.empty.body",
            "The last 50 fights involving the guild will show up here, live, the moment one happens.");
        GuildUiLocalization.SetText(_fightVictimLabel, "ui.guild.recentdeaths.fight.victim", "Victim");
        GuildUiLocalization.SetText(_fightKillerLabel, "ui.guild.recentdeaths.fight.killer", "Killer");
        // The feed's Where header is looked up inline here rather than cached in a field.
        GuildUiLocalization.SetText(_contentRoot?.Q<Label>("rd-col-where"), "ui.guild.recentdeaths.fight.where", "Where");
        GuildUiLocalization.SetText(_fightWhereLabel, "ui.guild.recentdeaths.fight.where", "Where");
        GuildUiLocalization.SetText(_fightViewMapBtn, "ui.guild.recentdeaths.fight.viewmap", "View on Map");
        GuildUiLocalization.SetText(_fightRallyBtn, "ui.guild.recentdeaths.fight.rally", "Rally Squad");
        GuildUiLocalization.SetText(_filterPill, "ui.guild.recentdeaths.filter.hideunguilded", "Hide unguilded kills");
        if (_fightRallyBtn != null) _fightRallyBtn.SetEnabled(false);
    }

    // ------------------------------------------------------------------
    // "Hide unguilded" filter pill
    // ------------------------------------------------------------------

    private void WireFilterPill()
    {
        if (_filterPill == null) return;
        // Unregistering first stops repeated Init or ForceRebind calls from stacking duplicate
        // click handlers.
        _filterPill.UnregisterCallback<ClickEvent>(OnFilterPillClicked);
        _filterPill.RegisterCallback<ClickEvent>(OnFilterPillClicked);
        UpdateFilterPillVisual();
    }

    /// <summary>
    /// Toggling the filter affects both the feed and the client-side leaderboards, so both are
    /// rebuilt.
    /// </summary>
    private void OnFilterPillClicked(ClickEvent _)
    {
        _hideUnguilded = !_hideUnguilded;
        UpdateFilterPillVisual();
        RefreshList();
        RebuildLeaderboards();
    }

    private void UpdateFilterPillVisual()
    {
        if (_filterPill == null) return;
        _filterPill.EnableInClassList("ll-toggle-pill--active", _hideUnguilded);
    }

    // ------------------------------------------------------------------
    // Feed ListView + row template
    // ------------------------------------------------------------------

    private void ConfigureFeedList()
    {
        // The feed uses the empty source until RefreshList assigns _displayRows.
        if (_feedList == null) return;
        _feedList.selectionType = SelectionType.None;
        _feedList.itemsSource = _emptySource;
        _feedList.makeItem = MakeFeedRow;
        _feedList.bindItem = BindFeedRow;
        _isListConfigured = true;
    }

    /// <summary>
    /// Builds one recyclable feed row made of a When cell, a victim cell, a killer cell and a Where
    /// label. Children are named so BindFeedRow can find them with Q. The click handler is
    /// registered once here and reads the bound entry from the row's userData.
    /// </summary>
    private VisualElement MakeFeedRow()
    {
        var row = new VisualElement();
        row.AddToClassList("ll-grid__row");

        // Position 0 is the absolute When column, with the folded-run killstreak tag below it.
        var whenCell = new VisualElement();
        whenCell.AddToClassList("rd-cell-inner");
        whenCell.AddToClassList("rd-col-when");
        var when = new Label { name = "fd-when-main" };
        when.AddToClassList("ll-grid__cell");
        whenCell.Add(when);
        whenCell.Add(MakeTagElement("fd-chain-tag", ""));
        row.Add(whenCell);

        row.Add(MakeParticipantCell("fd-victim", "rd-col-victim", hasAvengedTag: true));
        row.Add(MakeParticipantCell("fd-killer", "rd-col-killer", hasAvengedTag: false));

        var whereLabel = new Label { name = "fd-where" };
        whereLabel.enableRichText = false; // map names can legitimately contain '/' (e.g. PVP1/PVP2)
        whereLabel.AddToClassList("rd-col-where");
        row.Add(whereLabel);

        row.RegisterCallback<ClickEvent>(OnFeedRowClicked);
        return row;
    }

    /// <summary>
    /// Children are named from the prefix plus "-name", "-acro", "-guild", "-tags" and the tag
    /// names below. BindParticipantCell, BindTagsForRow and BindLogWarAction depend on these exact
    /// names. They also depend on the guild label's parent being this cell.
    /// </summary>
    private static VisualElement MakeParticipantCell(string prefix, string widthClass, bool hasAvengedTag)
    {
        var cell = new VisualElement();
        cell.AddToClassList("rd-cell-inner");
        cell.AddToClassList(widthClass);

        var nameRow = new VisualElement();
        nameRow.AddToClassList("rd-name-row");
        var name = new Label { name = prefix + "-name" };
        name.AddToClassList("ll-grid__cell");
        name.AddToClassList("rd-player-name");
        var acro = new Label { name = prefix + "-acro" };
        acro.AddToClassList("rd-acro");
        nameRow.Add(name);
        nameRow.Add(acro);
        cell.Add(nameRow);

        var guild = new Label { name = prefix + "-guild" };
        guild.AddToClassList("rd-guild-name");
        cell.Add(guild);

        var tagStack = new VisualElement { name = prefix + "-tags" };
        tagStack.AddToClassList("rd-tag-stack");
        if (hasAvengedTag)
        {
            // Only the VICTIM column ever carries the Avenged tag.
            var avenged = MakeTagElement(prefix + "-tag-avenged", "rd-tag--avenged");
            tagStack.Add(avenged);
        }
        else
        {
            // The KILLER column carries both Revenge and Streak so the killer's
            // narrative (vengeful + on a streak) is bound in one place.
            var revenge = MakeTagElement(prefix + "-tag-revenge", "rd-tag--revenge");
            var streak = MakeTagElement(prefix + "-tag-streak", "rd-tag--streak");
            tagStack.Add(revenge);
            tagStack.Add(streak);
        }
        cell.Add(tagStack);

        return cell;
    }

    /// <summary>
    /// Each tag is a container with a glyph child named elementName + "-glyph" and a label named
    /// elementName + "-text". The bind code looks up both by those names.
    /// </summary>
    private static VisualElement MakeTagElement(string elementName, string modifier)
    {
        var tag = new VisualElement { name = elementName };
        tag.AddToClassList("rd-tag");
        if (!string.IsNullOrEmpty(modifier)) tag.AddToClassList(modifier);
        tag.style.display = DisplayStyle.None; // hidden until binding decides this entry gets the badge

        var glyph = new VisualElement { name = elementName + "-glyph" };
        glyph.AddToClassList("rd-tag__glyph");
        // Ignoring picking lets clicks on the glyph pass through to the row underneath.
        glyph.pickingMode = PickingMode.Ignore;

        var text = new Label { name = elementName + "-text" };

        tag.Add(glyph);
        tag.Add(text);
        return tag;
    }

    /// <summary>
    /// Binds one folded row from the first entry of its run. Every style and tag is set or cleared
    /// on each bind because ListView reuses row elements across indexes.
    /// </summary>
    private void BindFeedRow(VisualElement row, int index)
    {
        // An out-of-range index leaves the row unchanged.
        if (index < 0 || index >= _displayRows.Count) return;
        FeedDisplayRow display = _displayRows[index];
        Guild.GuildKillLogEntry entry = display.First;

        string viewerName = GetViewerNickname();
        // The viewer is matched by nickname, and an empty nickname matches no one.
        bool iKilled = !string.IsNullOrEmpty(viewerName) && entry.killerNickname == viewerName;
        bool iDied = !string.IsNullOrEmpty(viewerName) && entry.victimNickname == viewerName;
        bool touchesUnguilded = entry.killerGuildId == 0 || entry.victimGuildId == 0;
        row.EnableInClassList("rd-row--viewer-killed", iKilled);
        row.EnableInClassList("rd-row--viewer-died", iDied);
        // The unguilded styling is dropped on rows that involve the viewer, so the viewer's own
        // highlight wins.
        row.EnableInClassList("rd-row--unguilded", touchesUnguilded && !iKilled && !iDied);

        var whenMain = row.Q<Label>("fd-when-main");
        if (whenMain != null)
            whenMain.text = FormatAbsoluteTime(entry.timestampUtc);

        // Read once and passed to both cells, so both "us" chip checks compare against the same
        // id.
        int ownGuildId = GetLocalGuildId();

        BindParticipantCell(row, "fd-victim",
            entry.victimNickname, entry.victimGuildAcro, entry.victimGuildName, entry.victimGuildId, ownGuildId,
            youSuffix: iDied ? GuildUiLocalization.Localize("ui.guild.player.you.suffix", " · you") : null,
            level: entry.victimLevel, rebirth: entry.victimRebirth);

        BindParticipantCell(row, "fd-killer",
            entry.killerNickname, entry.killerGuildAcro, entry.killerGuildName, entry.killerGuildId, ownGuildId,
            youSuffix: iKilled ? GuildUiLocalization.Localize("ui.guild.player.you.suffix", " · you") : null,
            level: entry.killerLevel, rebirth: entry.killerRebirth);
        // The button is added to the participant cell that holds the guild label.
        BindLogWarAction(row.Q<Label>("fd-victim-guild")?.parent, entry.victimGuildId, entry.victimGuildName);
        BindLogWarAction(row.Q<Label>("fd-killer-guild")?.parent, entry.killerGuildId, entry.killerGuildName);

        BindTagsForRow(row, entry);
        // display.Count is the run length computed by GroupIntoDisplayRows.
        BindKillstreakTag(row, display.Count);

        // OnFeedRowClicked reads this entry back to open the fight sheet. The row name is built
        // from the kill timestamp.
        row.userData = entry;
        row.name = "Guild/Death/" + entry.timestampUtc;

        // Coordinates are rounded to whole numbers. For example, worldX 12.6 and worldY -3.2 show
        // as (13, -3).
        var whereLabel = row.Q<Label>("fd-where");
        if (whereLabel != null)
            // Friendly map name when known; raw scene token as graceful fallback for
            // maps the dictionary doesn't carry yet.
            whereLabel.text = $"{DeathMapName(entry.mapSceneName)} ({entry.worldX:0}, {entry.worldY:0})";
    }

    /// <summary>
    /// Falls back to the raw scene name when the name lookup returns nothing, and to empty text
    /// when the scene name is null.
    /// </summary>
    private static string DeathMapName(string sceneName)
    {
        string friendly = NewMapsMapNames.MapName(sceneName);
        return !string.IsNullOrEmpty(friendly) ? friendly : (sceneName ?? string.Empty);
    }

    /// <summary>
    /// Shows or hides each of the three per-entry tags using the dictionaries RecomputeTags filled.
    /// Streak is looked up by killer nickname, and Revenge and Avenged by the entry's timestamp.
    /// </summary>
    private void BindTagsForRow(VisualElement row, Guild.GuildKillLogEntry entry)
    {
        // Tag engine is per-entry. Streak and Revenge describe the killer's
        // narrative — both go in the killer column. Avenged is the victim's retort.
        var streakTag = row.Q<VisualElement>("fd-killer-tag-streak");
        if (streakTag != null)
        {
            // The lookup uses the name only, so a streaking killer's tag appears on every row they
            // killed in, including kills on other guilds. A count of 1 stays hidden; a second kill
            // makes it 2, which shows "2-kill streak · 1h".
            if (!string.IsNullOrEmpty(entry.killerNickname) &&
                _streakCounts.TryGetValue(entry.killerNickname, out int streakCount) && streakCount >= 2)
            {
                var glyph = streakTag.Q<VisualElement>("fd-killer-tag-streak-glyph");
                var text = streakTag.Q<Label>("fd-killer-tag-streak-text");
                AssignTagGlyph(glyph, "guild_tag_streak");
                if (text != null)
                    GuildUiLocalization.Bind(text,
                        () => GuildUiLocalization.LocalizeFormat("ui.guild.recentdeaths.tag.streak.format",
                            "{0}-kill streak · 1h", streakCount));
                streakTag.style.display = DisplayStyle.Flex;
            }
            else
            {
                streakTag.style.display = DisplayStyle.None;
            }
        }

        var revengeContainer = row.Q<VisualElement>("fd-killer-tag-revenge");
        if (revengeContainer != null)
        {
            // Present only when RecomputeTags matched this entry as our kill on someone who had
            // earlier dropped one of ours.
            if (_revengeFor.TryGetValue(entry.timestampUtc, out string revengeForName))
            {
                var glyph = revengeContainer.Q<VisualElement>("fd-killer-tag-revenge-glyph");
                var text = revengeContainer.Q<Label>("fd-killer-tag-revenge-text");
                AssignTagGlyph(glyph, "guild_tag_revenge");
                if (text != null)
                    GuildUiLocalization.Bind(text,
                        () => GuildUiLocalization.LocalizeFormat("ui.guild.recentdeaths.tag.revenge.format", "revenge for {0}", revengeForName));
                revengeContainer.style.display = DisplayStyle.Flex;
            }
            else
            {
                revengeContainer.style.display = DisplayStyle.None;
            }
        }

        var avengedContainer = row.Q<VisualElement>("fd-victim-tag-avenged");
        if (avengedContainer != null)
        {
            // Present only when a later kill by our guild took down this entry's killer.
            if (_avengedBy.TryGetValue(entry.timestampUtc, out string avengedByName))
            {
                var glyph = avengedContainer.Q<VisualElement>("fd-victim-tag-avenged-glyph");
                var text = avengedContainer.Q<Label>("fd-victim-tag-avenged-text");
                AssignTagGlyph(glyph, "guild_tag_avenged");
                if (text != null)
                    GuildUiLocalization.Bind(text,
                        () => GuildUiLocalization.LocalizeFormat("ui.guild.recentdeaths.tag.avenged.format", "avenged by {0}", avengedByName));
                avengedContainer.style.display = DisplayStyle.Flex;
            }
            else
            {
                avengedContainer.style.display = DisplayStyle.None;
            }
        }
    }

    // Folded-run tier tag in the when cell — Spree (3–9), Massacre (10–14), Annihilation (15+).
    private void BindKillstreakTag(VisualElement row, int count)
    {
        var chainTag = row.Q<VisualElement>("fd-chain-tag");
        if (chainTag == null) return;
        // Example: a folded run with a count of 12 gets the massacre class and "Massacre ×12".
        var (tierClass, tierKey, tierFallback) = GetKillstreakTier(count);
        if (tierClass == null)
        {
            chainTag.style.display = DisplayStyle.None;
            return;
        }
        chainTag.RemoveFromClassList("rd-tag--spree");
        chainTag.RemoveFromClassList("rd-tag--massacre");
        chainTag.RemoveFromClassList("rd-tag--annihilation");
        chainTag.AddToClassList(tierClass);
        var glyph = chainTag.Q<VisualElement>("fd-chain-tag-glyph");
        var text = chainTag.Q<Label>("fd-chain-tag-text");
        AssignTagGlyph(glyph, "guild_tag_streak");
        if (text != null)
            GuildUiLocalization.Bind(text, () =>
                GuildUiLocalization.LocalizeFormat(tierKey, tierFallback, count));
        chainTag.style.display = DisplayStyle.Flex;
    }

    // ------------------------------------------------------------------
    // Killstreak big-tier classification
    // ------------------------------------------------------------------

    // Returns (modifierClass, localeKey, fallbackFormat) for the tier a given kill count
    // sits in, or all-null when below the Spree floor.
    private static (string modifier, string localeKey, string fallback) GetKillstreakTier(int count)
    {
        if (count >= 15) return ("rd-tag--annihilation", "ui.guild.recentdeaths.tag.annihilation.format", "Annihilation ×{0}");
        if (count >= 10) return ("rd-tag--massacre", "ui.guild.recentdeaths.tag.massacre.format", "Massacre ×{0}");
        if (count >= 3) return ("rd-tag--spree", "ui.guild.recentdeaths.tag.spree.format", "Spree ×{0}");
        return (null, null, null);
    }

    // ------------------------------------------------------------------
    // Tag glyph + medallion atlas sprite resolution. Degrades cleanly when a
    // sprite is missing and logs a single deduped WARNING per missing key.
    // ------------------------------------------------------------------

    private readonly HashSet<string> _warnedTagGlyphs = new HashSet<string>();
    private readonly HashSet<string> _warnedRankMedallions = new HashSet<string>();

    /// <summary>
    /// Fixes the glyph at 24×24 and sets its sprite from the UI atlas cache. When the resource
    /// database or the sprite is missing, it still calls AtlasIcon.Set with a null sprite and
    /// fallback set.
    /// </summary>
    private void AssignTagGlyph(VisualElement glyph, string spriteName)
    {
        if (glyph == null) return;
        glyph.style.width = 24f;
        glyph.style.height = 24f;
        if (list_of_resourcesDB.instance == null)
        {
            if (_warnedTagGlyphs.Add(spriteName))
                LogWarning(nameof(BindTagsForRow), $"tag_glyph_missing name={spriteName} reason=db_null");
            AtlasIcon.Set(glyph, null, fallback: true);
            return;
        }
        Sprite sprite = list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas(spriteName);
        if (sprite == null)
        {
            if (_warnedTagGlyphs.Add(spriteName))
                LogWarning(nameof(BindTagsForRow), $"tag_glyph_missing name={spriteName}");
            AtlasIcon.Set(glyph, null, fallback: true);
            return;
        }
        AtlasIcon.Set(glyph, sprite, fallback: true);
    }

    /// <summary>
    /// Follows the same steps as AssignTagGlyph, but keeps the slot's stylesheet size and uses its
    /// own warned-names set.
    /// </summary>
    private void AssignRankMedallion(VisualElement slot, string spriteName)
    {
        // The slot keeps its own CSS width/height; we just bind the sprite.
        if (slot == null) return;
        if (list_of_resourcesDB.instance == null)
        {
            if (_warnedRankMedallions.Add(spriteName))
                LogWarning(nameof(BindLeaderboardRow), $"rank_medallion_missing name={spriteName} reason=db_null");
            AtlasIcon.Set(slot, null, fallback: true);
            return;
        }
        Sprite sprite = list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas(spriteName);
        if (sprite == null)
        {
            if (_warnedRankMedallions.Add(spriteName))
                LogWarning(nameof(BindLeaderboardRow), $"rank_medallion_missing name={spriteName}");
            AtlasIcon.Set(slot, null, fallback: true);
            return;
        }
        AtlasIcon.Set(slot, sprite, fallback: true);
    }

    // When guildId == ownGuildId, the acro chip flips to the "us" modifier, so a single
    // glance tells "who is us" across the feed without reading text.
    private static void BindParticipantCell(VisualElement row, string prefix,
        string nickname, string acro, string guildName, int guildId, int ownGuildId, string youSuffix,
        int level, int rebirth)
    {
        // Each missing label is simply skipped.
        var nameLabel = row.Q<Label>(prefix + "-name");
        var acroLabel = row.Q<Label>(prefix + "-acro");
        var guildLabel = row.Q<Label>(prefix + "-guild");

        // Guild id 0 marks an unguilded side. That side gets no acro chip and the localized
        // no-guild text.
        bool touchesUnguilded = guildId == 0;
        string nameText = string.IsNullOrEmpty(youSuffix) ? nickname : nickname + youSuffix;
        if (nameLabel != null) nameLabel.text = nameText;
        if (acroLabel != null)
        {
            if (touchesUnguilded)
            {
                acroLabel.text = string.Empty;
            }
            else
            {
                acroLabel.text = string.IsNullOrEmpty(acro) ? string.Empty : $"[{acro}]";
                // An ownGuildId of 0 (a viewer with no guild) never marks a chip as ours, even
                // when the other side also has id 0.
                bool isOurGuild = ownGuildId != 0 && guildId == ownGuildId;
                acroLabel.EnableInClassList("rd-acro--us", isOurGuild);
            }
        }
        if (guildLabel != null)
            GuildUiLocalization.Bind(guildLabel, () =>
                touchesUnguilded
                    ? GuildUiLocalization.Localize("ui.guild.recentdeaths.unguilded", "— no guild —")
                    : (guildName ?? string.Empty));
    }

    // ------------------------------------------------------------------
    // Feed interactions: a row click opens the fight detail sheet. The Send to War
    // buttons stop propagation so they never open the sheet.
    // ------------------------------------------------------------------

    private void OnFeedRowClicked(ClickEvent evt)
    {
        // currentTarget is the row the handler was registered on, not the inner label that
        // received the click.
        if (evt.currentTarget is not VisualElement row) return;
        if (row.userData is not Guild.GuildKillLogEntry entry) return;
        OpenFightSheet(entry);
    }

    // ------------------------------------------------------------------
    // Feed sorting — only the When column sorts. Each header click flips the
    // direction and regroups the feed.
    // ------------------------------------------------------------------

    private void WireFeedSortHeader()
    {
        if (_colWhen == null) return;
        LLGridSort.SetIndicator(_colWhen, true, _feedSortDir);
        LLGridSort.WireClick(_colWhen, OnWhenHeaderClicked);
    }

    /// <summary>
    /// Flips Desc to Asc and back. It only regroups and rebuilds; the filtered source and the tags
    /// are reused as they are.
    /// </summary>
    private void OnWhenHeaderClicked(ClickEvent _)
    {
        _feedSortDir = _feedSortDir == LLGridSort.Dir.Desc ? LLGridSort.Dir.Asc : LLGridSort.Dir.Desc;
        LLGridSort.SetIndicator(_colWhen, true, _feedSortDir);
        GroupIntoDisplayRows();
        _feedList?.Rebuild();
    }

    // ------------------------------------------------------------------
    // Leaderboards (top rival lists)
    // ------------------------------------------------------------------

    private void ConfigureLeaderboardLists()
    {
        // Each leaderboard binds straight to its own row list. BindLeaderboardRow receives that
        // list as an argument, so one method serves both boards.
        if (_weKilledList != null)
        {
            _weKilledList.selectionType = SelectionType.None;
            _weKilledList.itemsSource = _weKilledRows;
            _weKilledList.makeItem = () => MakeLeaderboardRow(isKills: true);
            _weKilledList.bindItem = (el, i) => BindLeaderboardRow(el, _weKilledRows, i, isKills: true);
        }
        if (_killedUsList != null)
        {
            _killedUsList.selectionType = SelectionType.None;
            _killedUsList.itemsSource = _killedUsRows;
            _killedUsList.makeItem = () => MakeLeaderboardRow(isKills: false);
            _killedUsList.bindItem = (el, i) => BindLeaderboardRow(el, _killedUsRows, i, isKills: false);
        }
        _isLbConfigured = true;
    }

    /// <summary>
    /// isKills picks the count and bar-fill colour classes. The children are named for
    /// BindLeaderboardRow.
    /// </summary>
    private static VisualElement MakeLeaderboardRow(bool isKills)
    {
        // Order: medallion → rank → crest(initials) → name → count → bar.
        var row = new VisualElement();
        row.AddToClassList("ll-grid__row");

        var medallion = new VisualElement { name = "lb-medallion" };
        medallion.AddToClassList("lb-medallion");
        medallion.pickingMode = PickingMode.Ignore;
        row.Add(medallion);

        var rankLabel = new Label { name = "lb-rank" };
        rankLabel.AddToClassList("ll-grid__cell");
        rankLabel.AddToClassList("ll-grid__cell--strong");
        rankLabel.AddToClassList("rd-lb-col-rank");
        row.Add(rankLabel);

        var crest = new VisualElement();
        crest.AddToClassList("rd-crest");
        var initials = new Label { name = "lb-initials" };
        initials.AddToClassList("rd-crest__initials");
        crest.Add(initials);
        row.Add(crest);

        var nameCell = new VisualElement();
        nameCell.AddToClassList("rd-lb-col-guild");
        var guildName = new Label { name = "lb-guildname" };
        guildName.AddToClassList("ll-grid__cell");
        nameCell.Add(guildName);
        row.Add(nameCell);

        var countLabel = new Label { name = "lb-count" };
        countLabel.AddToClassList("ll-grid__cell");
        countLabel.AddToClassList("ll-grid__cell--right");
        countLabel.AddToClassList("rd-lb-col-count");
        countLabel.AddToClassList(isKills ? "rd-count--kills" : "rd-count--deaths");
        row.Add(countLabel);

        var barCell = new VisualElement();
        barCell.AddToClassList("rd-lb-col-bar");
        var bar = new VisualElement();
        bar.AddToClassList("ll-progress-bar");
        var fill = new VisualElement();
        fill.AddToClassList("ll-progress-bar__fill");
        if (!isKills) fill.AddToClassList("rd-bar-fill--deaths");
        bar.Add(fill);
        barCell.Add(bar);
        row.Add(barCell);

        row.RegisterCallback<ClickEvent>(OnLeaderboardRowClicked);
        return row;
    }

    private static void OnLeaderboardRowClicked(ClickEvent evt)
    {
    }

    /// <summary>
    /// Rewrites every field of a recycled leaderboard row, including hiding the medallion slot for
    /// ranks above 3.
    /// </summary>
    private void BindLeaderboardRow(VisualElement el, List<RivalRow> source, int index, bool isKills)
    {
        if (index < 0 || index >= source.Count) return;
        RivalRow s = source[index];

        var rankLabel = el.Q<Label>("lb-rank");
        var initials = el.Q<Label>("lb-initials");
        var guildName = el.Q<Label>("lb-guildname");
        var countLabel = el.Q<Label>("lb-count");

        if (rankLabel != null) rankLabel.text = s.Rank.ToString();
        // Crest initials = the guild's acronym (uppercased). Falls back to "?"
        // if a row has no stored acro.
        if (initials != null)
            initials.text = string.IsNullOrEmpty(s.GuildAcro) ? "?" : s.GuildAcro.ToUpperInvariant();
        if (guildName != null) guildName.text = s.GuildName;
        if (countLabel != null) countLabel.text = s.Count.ToString();
        BindLogWarAction(guildName?.parent, s.GuildId, s.GuildName);

        var fill = el.Q<VisualElement>(className: "ll-progress-bar__fill");
        if (fill != null)
        {
            // SharePercent is this row's count divided by the top row's count, so row 1 fills the
            // whole bar, and the clamp keeps the value in 0..1. Example: counts 8, 4 and 2 give
            // widths of 100%, 50% and 25%.
            float pct = Mathf.Clamp01(s.SharePercent);
            fill.style.width = new StyleLength(new Length(pct * 100f, LengthUnit.Percent));
        }

        // Medallion — only rank 1/2/3 carries one. Other ranks hide the slot.
        var medallion = el.Q<VisualElement>("lb-medallion");
        if (medallion != null)
        {
            string medallionSprite = s.Rank switch
            {
                1 => "guild_rank_gold",
                2 => "guild_rank_silver",
                3 => "guild_rank_bronze",
                _ => null,
            };
            if (medallionSprite != null)
            {
                medallion.style.display = DisplayStyle.Flex;
                AssignRankMedallion(medallion, medallionSprite);
            }
            else
            {
                medallion.style.display = DisplayStyle.None;
                // Clearing the background removes a medallion left over on a recycled row.
                medallion.style.backgroundImage = StyleKeyword.Null;
            }
        }
    }

    /// <summary>
    /// Refills both leaderboards. Without a guild, both are left empty; with server data applied,
    /// the server rows are copied in; otherwise kills are tallied from the kill log. Every path
    /// ends in Rebuild so the ListViews match the cleared lists.
    /// </summary>
    private void RebuildLeaderboards()
    {
        _weKilledRows.Clear();
        _killedUsRows.Clear();

        int ownGuildId = GetLocalGuildId();
        if (ownGuildId == 0 || _boundGuild == null)
        {
            _weKilledList?.Rebuild();
            _killedUsList?.Rebuild();
            return;
        }

        // Server-owned 90-day data wins over the local kill-log sync when present.
        if (_serverDataApplied)
        {
            _weKilledRows.AddRange(_serverWeKilledRows);
            _killedUsRows.AddRange(_serverKilledUsRows);
            _weKilledList?.Rebuild();
            _killedUsList?.Rebuild();
            return;
        }

        // Client fallback. Build per-guild buckets from the kill log in one pass, keyed on
        // the entry's stored guild id. Acro / name come from the entry itself, which
        // carries both strings. Unguilded counterparts are skipped.
        // KEY = guild_id, VALUE = (count, denormalized name at insert, denormalized acro at insert)
        var killsByGuildId = new Dictionary<int, (int count, string name, string acro)>();
        var diedByGuildId = new Dictionary<int, (int count, string name, string acro)>();

        var killLog = _boundGuild.recent_kills_sync;
        for (int i = 0; i < killLog.Count; i++)
        {
            Guild.GuildKillLogEntry e = killLog[i];
            // Self-on-self (mutiny / friendly-fire) entries are skipped.
            if (e.killerGuildId == e.victimGuildId && e.killerGuildId != 0) continue;
            bool killerUnguilded = e.killerGuildId == 0;
            bool victimUnguilded = e.victimGuildId == 0;

            // A kill by us on an unguilded player is not bucketed, since id 0 is not a guild to
            // rank.
            if (e.killerGuildId == ownGuildId && !victimUnguilded)
            {
                // Local guild killed an enemy guild — bucket by VICTIM's guild id.
                int key = e.victimGuildId;
                // Name and acro come from the first entry seen for that id and are not updated by
                // later ones. Example: three of our kills on members of guild 7 give bucket 7 a
                // count of 3.
                if (killsByGuildId.TryGetValue(key, out var existing))
                    killsByGuildId[key] = (existing.count + 1, existing.name, existing.acro);
                else
                    killsByGuildId[key] = (1, e.victimGuildName, e.victimGuildAcro);
            }
            // This is checked separately from the block above. Because of the self-on-self skip,
            // one entry never lands in both buckets.
            if (e.victimGuildId == ownGuildId && !killerUnguilded)
            {
                // Local guild was killed by an enemy — bucket by KILLER's guild id.
                int key = e.killerGuildId;
                if (diedByGuildId.TryGetValue(key, out var existing))
                    diedByGuildId[key] = (existing.count + 1, existing.name, existing.acro);
                else
                    diedByGuildId[key] = (1, e.killerGuildName, e.killerGuildAcro);
            }
        }

        BuildTopN(_weKilledRows, killsByGuildId);
        BuildTopN(_killedUsRows, diedByGuildId);
        _weKilledList?.Rebuild();
        _killedUsList?.Rebuild();
    }

    // ------------------------------------------------------------------
    // Server-owned 90-day leaderboard payload.
    // ------------------------------------------------------------------

    private void AssignLeaderboardGlyphs()
    {
        // The header icons use the general atlas lookup rather than the UI atlas cache, and log on
        // every miss rather than once per name.
        AssignGlyph(_lbIconKills, "guild_v3_actions", "kills");
        AssignGlyph(_lbIconDeaths, "guild_v3_deaths", "deaths");
    }

    /// <summary>
    /// Returns without a change when the slot or the resource database is missing. A missing sprite
    /// logs a warning and leaves the slot's existing background.
    /// </summary>
    private void AssignGlyph(VisualElement slot, string spriteName, string slotLabel)
    {
        if (slot == null) return;
        if (list_of_resourcesDB.instance == null) return;
        var sprite = list_of_resourcesDB.instance.getSpriteFromAllAtlas(spriteName);
        if (sprite == null)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildRecentDeathsTab][AssignLeaderboardGlyphs] rd_glyph_missing slot={slotLabel} name={spriteName}");
            return;
        }
        slot.style.backgroundImage = new StyleBackground(sprite);
    }

    /// <summary>
    /// Applies the server's breakdown reply. Input that is empty, fails to parse, or parses to null
    /// is logged, and the previous rows stay in place.
    /// </summary>
    public void ApplyGvGBreakdownJson(string json)
    {
        // Server replies with { "we_killed": [...], "killed_us": [...] }. Each row carries the
        // counterparty's id + acro + name + raw kill count. Rank follows the server's row order.
        if (string.IsNullOrEmpty(json))
        {
            LogWarning(nameof(ApplyGvGBreakdownJson), "empty_json_received");
            return;
        }
        GvGBreakdownDto dto;
        // Any parse exception is caught and logged, so bad JSON never reaches the stored rows.
        try { dto = JsonUtility.FromJson<GvGBreakdownDto>(json); }
        catch (Exception ex)
        {
            LogWarning(nameof(ApplyGvGBreakdownJson), $"parse_failed ex={ex.Message}");
            return;
        }
        if (dto == null)
        {
            LogWarning(nameof(ApplyGvGBreakdownJson), "dto_null_after_parse");
            return;
        }

        // Syncs the cached guild id before storing the reply. Any reset a guild change triggers
        // happens now, instead of wiping these rows at the next Update check.
        UpdateCachedGuildIdentity(GetLocalPlayerGuild());

        _serverWeKilledRows.Clear();
        _serverKilledUsRows.Clear();
        PopulateServerRows(_serverWeKilledRows, dto.we_killed);
        PopulateServerRows(_serverKilledUsRows, dto.killed_us);
        _serverDataApplied = true;
        Debug.Log($"[INFO][{gameObject.scene.name}][{nameof(GuildRecentDeathsTab)}][{nameof(ApplyGvGBreakdownJson)}] gvg_breakdown_applied we_killed={_serverWeKilledRows.Count} killed_us={_serverKilledUsRows.Count}");
        // Response may arrive while Recent Deaths is open; render it without requiring a
        // kill-log SyncList callback.
        RebuildLeaderboards();
    }

    /// <summary>
    /// Converts up to 10 server rows, keeping the order they arrived in. Shares are relative to the
    /// first row's kills, using 1 as the divisor when that count is 0 or less. Example: kills of
    /// 20, 10 and 5 give shares of 1, 0.5 and 0.25.
    /// </summary>
    private static void PopulateServerRows(List<RivalRow> target, GvGRowDto[] rows)
    {
        if (rows == null || rows.Length == 0) return;
        int denomBase = rows[0].kills > 0 ? rows[0].kills : 1;
        int cap = Mathf.Min(10, rows.Length);
        for (int i = 0; i < cap; i++)
        {
            var src = rows[i];
            target.Add(new RivalRow
            {
                Rank = i + 1,
                GuildId = src.guild_id,
                GuildAcro = src.guild_acro,
                GuildName = src.guild_name,
                Count = src.kills,
                SharePercent = denomBase > 0 ? (float)src.kills / denomBase : 0f,
            });
        }
    }

    // ------------------------------------------------------------------
    // GvG breakdown dispatch — 60s cadence.
    // ------------------------------------------------------------------

    private const float GVG_CLIENT_DISPATCH_INTERVAL = 60f;
    /// <summary>
    /// Starts far in the past so the first due check passes at once. UpdateCachedGuildIdentity sets
    /// it back to this value when the guild changes.
    /// </summary>
    private float _lastGvgDispatchTime = -999f;

    /// <summary>
    /// Sends a Mirror command asking the server for the guild breakdown, at most once per 60 s. In
    /// this class only BeginActiveSession calls it, so a request can go out only when a tab session
    /// starts.
    /// </summary>
    private void DispatchGvGBreakdownIfDue()
    {
        if (Time.unscaledTime - _lastGvgDispatchTime < GVG_CLIENT_DISPATCH_INTERVAL) return;
        NetworkIdentity id = NetworkClient.localPlayer;
        PlayerGeneral pg = id != null ? id.GetComponent<PlayerGeneral>() : null;
        PlayerGuild guild = pg != null ? pg.PlayerGuild : null;
        // The timestamp is recorded only after a guild is found, so a call made without a guild
        // does not start the 60 s wait.
        if (guild == null) return;
        _lastGvgDispatchTime = Time.unscaledTime;
        guild.CmdRequestGuildGvGBreakdown();
    }

    /// <summary>
    /// Ranks the buckets 1 upward and keeps at most 10. List.Sort is not stable, so guilds with
    /// equal counts can come out in either order. Example: buckets with counts 3 and 6 become rank
    /// 1 (6, share 1) and rank 2 (3, share 0.5).
    /// </summary>
    private static void BuildTopN(List<RivalRow> target, Dictionary<int, (int count, string name, string acro)> bucket)
    {
        // Sort descending by count, capped at 10 rows.
        var sorted = new List<KeyValuePair<int, (int count, string name, string acro)>>(bucket);
        sorted.Sort((a, b) => b.Value.count.CompareTo(a.Value.count));

        // Build share percent against the top-1 count for visual gradient flow.
        int denomBase = sorted.Count > 0 ? sorted[0].Value.count : 1;

        int cap = Mathf.Min(10, sorted.Count);
        for (int i = 0; i < cap; i++)
        {
            var pair = sorted[i];
            float share = denomBase > 0 ? (float)pair.Value.count / denomBase : 0f;
            target.Add(new RivalRow
            {
                Rank = i + 1,
                GuildId = pair.Key,                // dictionary KEY — set when we inserted the row
                GuildAcro = pair.Value.acro,
                GuildName = pair.Value.name,
                Count = pair.Value.count,
                SharePercent = share,
            });
        }
    }

    // ------------------------------------------------------------------
    // Tag engine — scans the kill log to assign per-entry tag lookups.
    //
    // All "guild" comparisons use the numeric guild id, never the display name
    // (which can be edited). Self-on-self (friendly fire) entries are filtered out
    // of streak / revenge logic so they cannot pollute the kill count or trigger
    // Revenge badges.
    // ------------------------------------------------------------------

    private void RecomputeTags()
    {
        _streakCounts.Clear();
        _revengeFor.Clear();
        _avengedBy.Clear();

        if (_boundGuild == null) return;
        int ourGuildId = GetLocalGuildId();
        if (ourGuildId == 0) return;

        var kills = _boundGuild.recent_kills_sync;
        // Current Unix time in seconds (UTC), compared directly with the entry timestamps. An
        // entry exactly 3600 s old still counts; one 3601 s old does not.
        long nowSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        long oneHourAgo = nowSec - 3600;

        // Streak counts per killer (last 1h, victim guildId == ourGuildId). Only
        // CROSS-GUILD kills count — FF / mutiny entries can never inflate a streak.
        for (int i = 0; i < kills.Count; i++)
        {
            Guild.GuildKillLogEntry e = kills[i];
            if (e.killerGuildId == e.victimGuildId && e.killerGuildId != 0) continue;
            // Only drops of our members feed a streak. Kills made by us are ignored here.
            if (e.victimGuildId != ourGuildId) continue;
            if (e.timestampUtc < oneHourAgo) continue;
            if (string.IsNullOrEmpty(e.killerNickname)) continue;
            if (_streakCounts.TryGetValue(e.killerNickname, out int c))
                _streakCounts[e.killerNickname] = c + 1;
            else
                _streakCounts[e.killerNickname] = 1;
        }

        // Build the per-killer "drops our guild" timestamp lists in a single pass.
        var killerDrops = new Dictionary<string, List<(long ts, string victim)>>();
        for (int i = 0; i < kills.Count; i++)
        {
            Guild.GuildKillLogEntry e = kills[i];
            if (e.killerGuildId == e.victimGuildId && e.killerGuildId != 0) continue;
            if (e.victimGuildId != ourGuildId) continue;
            if (string.IsNullOrEmpty(e.killerNickname)) continue;
            if (!killerDrops.TryGetValue(e.killerNickname, out var list))
            {
                list = new List<(long, string)>();
                killerDrops[e.killerNickname] = list;
            }
            list.Add((e.timestampUtc, e.victimNickname));
        }

        // Revenge & Avenged — single pass per entry against the per-killer drop list.
        for (int i = 0; i < kills.Count; i++)
        {
            Guild.GuildKillLogEntry e = kills[i];
            if (e.killerGuildId == e.victimGuildId && e.killerGuildId != 0) continue;

            // Revenge: this entry is a kill by our guild on a player who had dropped one of
            // ours in an earlier entry. Every earlier drop gets Avenged; the Revenge label
            // names the most recent of them.
            if (e.killerGuildId == ourGuildId
                && !string.IsNullOrEmpty(e.victimNickname)
                && killerDrops.TryGetValue(e.victimNickname, out var drops))
            {
                string pickedVictim = null;
                long pickedTs = long.MinValue;
                foreach ((long dropTs, string dropVictim) in drops)
                {
                    if (dropTs >= e.timestampUtc) continue;        // not earlier
                    // When several of our kills answer the same drop, the last one in log order
                    // overwrites the rest.
                    _avengedBy[dropTs] = e.killerNickname;
                    if (dropTs > pickedTs)
                    {
                        pickedTs = dropTs;
                        pickedVictim = dropVictim;
                    }
                }
                // With no earlier drop there is no Revenge tag, even if that player dropped one of
                // ours afterwards.
                if (pickedVictim != null)
                    _revengeFor[e.timestampUtc] = pickedVictim;
            }
        }
    }


    // ------------------------------------------------------------------
    // List refresh + meta labels
    // ------------------------------------------------------------------

    private void RefreshList()
    {
        BindGuild();
        if (_feedList == null) return;

        _recentKillsSource.Clear();
        if (_boundGuild != null)
        {
            var killLog = _boundGuild.recent_kills_sync;
            for (int i = 0; i < killLog.Count; i++)
            {
                Guild.GuildKillLogEntry e = killLog[i];
                // Self-on-self entries (killer and victim from the same guild ID, neither
                // of whom is id 0 "unguilded") are mutiny / friendly-fire and are kept
                // OUT of the Recent Deaths list. Either party carrying guild id 0
                // means an unguilded player was involved — those can still be enemy PvP.
                if (e.killerGuildId == e.victimGuildId && e.killerGuildId != 0) continue;
                if (_hideUnguilded && (e.killerGuildId == 0 || e.victimGuildId == 0)) continue;
                _recentKillsSource.Add(e);
            }
        }

        // Recompute tag classification every refresh — the kill log can change at any
        // server frame, and tags fade after their window regardless of when the panel
        // was last opened.
        RecomputeTags();

        GroupIntoDisplayRows();

        bool hasEntries = _displayRows.Count > 0;
        // The first refresh swaps the placeholder source for this list; later refreshes reassign
        // the same list.
        _feedList.itemsSource = _displayRows;
        _feedList.Rebuild();

        // The empty state shows whenever no rows remain after filtering, including when the filter
        // hides every entry.
        if (_emptyRoot != null)
            _emptyRoot.style.display = hasEntries ? DisplayStyle.None : DisplayStyle.Flex;

        UpdateMetaLabels(hasEntries);
    }

    // Sorts by timestamp in the current direction, then collapses consecutive rows from
    // the same killer hitting the same victim into one display row, so a long mutual
    // fight doesn't flood the feed.
    private void GroupIntoDisplayRows()
    {
        _displayRows.Clear();
        if (_recentKillsSource.Count == 0) return;

        // Sorts the shared source in place. The comparison reads _feedSortDir, so one call serves
        // both directions.
        _recentKillsSource.Sort((a, b) => _feedSortDir == LLGridSort.Dir.Desc
            ? b.timestampUtc.CompareTo(a.timestampUtc)
            : a.timestampUtc.CompareTo(b.timestampUtc));

        Guild.GuildKillLogEntry anchor = _recentKillsSource[0];
        int count = 1;

        for (int i = 1; i < _recentKillsSource.Count; i++)
        {
            Guild.GuildKillLogEntry e = _recentKillsSource[i];
            // Only neighbours after sorting can fold, and only when both names are non-empty.
            // Example: A→B, A→B, C→D, A→B gives three rows with counts 2, 1 and 1.
            if (!string.IsNullOrEmpty(e.killerNickname) &&
                !string.IsNullOrEmpty(e.victimNickname) &&
                e.killerNickname == anchor.killerNickname &&
                e.victimNickname == anchor.victimNickname)
            {
                count++;
                continue;
            }
            _displayRows.Add(new FeedDisplayRow { First = anchor, Count = count });
            anchor = e;
            count = 1;
        }
        // Adds the final run, which the loop itself never closes.
        _displayRows.Add(new FeedDisplayRow { First = anchor, Count = count });
    }

    private void UpdateMetaLabels(bool hasEntries)
    {
        if (_scopeLabel != null)
        {
            // total counts the whole synced log, not the filtered rows on screen.
            int total = _boundGuild != null ? _boundGuild.recent_kills_sync.Count : 0;
            GuildUiLocalization.Bind(_scopeLabel,
                () => GuildUiLocalization.LocalizeFormat(
                    "ui.guild.recentdeaths.scope.format",
                    "last {0} PvP fights involving the guild", total));
        }
        if (_updatedLabel != null)
        {
            // Local wall-clock time of this refresh, in 24-hour form.
            string timeStr = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
            GuildUiLocalization.Bind(_updatedLabel,
                () => GuildUiLocalization.LocalizeFormat(
                    "ui.guild.recentdeaths.updated.format", "Updated {0}", timeStr));
        }
        if (_colWhen != null)
        {
            string colWhenText = GuildUiLocalization.Localize("ui.guild.recentdeaths.col.when", "When");
            _colWhen.text = colWhenText;
            LLGridSort.SetIndicator(_colWhen, true, _feedSortDir);
        }
    }

    // ------------------------------------------------------------------
    // Fight detail overlay
    // ------------------------------------------------------------------

    private void WireFightSheet()
    {
        if (_fightCloseBtn != null)
        {
            _fightCloseBtn.UnregisterCallback<ClickEvent>(OnFightSheetClose);
            _fightCloseBtn.RegisterCallback<ClickEvent>(OnFightSheetClose);
        }
        if (_fightSheet != null)
        {
            // Backdrop closes the sheet (click outside the card).
            var backdrop = _fightSheet.Q<VisualElement>(className: "ll-modal-backdrop");
            if (backdrop != null)
            {
                backdrop.UnregisterCallback<ClickEvent>(OnFightSheetClose);
                backdrop.RegisterCallback<ClickEvent>(OnFightSheetClose);
            }
        }
    }

    /// <summary>
    /// Lets other panels open the same fight sheet for a given entry.
    /// </summary>
    internal void OpenRecordsFight(Guild.GuildKillLogEntry entry)
    {
        OpenFightSheet(entry);
    }

    /// <summary>
    /// Fills every field of the sheet from the entry alone and then shows it, without requesting
    /// anything from the server.
    /// </summary>
    private void OpenFightSheet(Guild.GuildKillLogEntry entry)
    {
        if (_fightSheet == null) return;

        int viewerGuildId = GetLocalGuildId();

        // Title carries the absolute timestamp of the kill.
        if (_fightTitle != null)
            GuildUiLocalization.Bind(_fightTitle,
                () => GuildUiLocalization.LocalizeFormat("ui.guild.recentdeaths.fight.title.format",
                    "Fight · #{0}", FormatAbsoluteTime(entry.timestampUtc)));
        // Uses the entry's local time with a culture picked from the current language name. Any
        // other language falls back to en-US, and any exception yields empty text.
        GuildUiLocalization.Bind(_fightDatetime, () =>
        {
            try
            {
                string language = LocalizationManager.Language;
                var culture = CultureInfo.GetCultureInfo(language == "Spanish" ? "es-ES"
                    : language == "PortugueseBR" ? "pt-BR" : "en-US");
                DateTime local = DateTimeOffset.FromUnixTimeSeconds(entry.timestampUtc).LocalDateTime;
                return local.ToString("d MMM · HH:mm", culture);
            }
            catch { return string.Empty; }
        });

        // Victim card: nickname + acro chip + guild.
        string viewerName = GetViewerNickname();
        bool victimIsViewer = !string.IsNullOrEmpty(viewerName) && entry.victimNickname == viewerName;
        if (_fightVictimName != null)
            GuildUiLocalization.Bind(_fightVictimName, () =>
                victimIsViewer
                    ? GuildUiLocalization.LocalizeFormat("ui.guild.player.you", "{0} · you", entry.victimNickname)
                    : entry.victimNickname);
        if (_fightVictimAcro != null)
        {
            // Uses the same "us" rule as the feed: a viewer guild id of 0 never marks a chip as
            // ours.
            bool victimIsOurGuild = viewerGuildId != 0 && entry.victimGuildId == viewerGuildId;
            _fightVictimAcro.text = (entry.victimGuildId != 0 && !string.IsNullOrEmpty(entry.victimGuildAcro))
                ? $"[{entry.victimGuildAcro}]" : string.Empty;
            _fightVictimAcro.EnableInClassList("rd-acro--us", victimIsOurGuild);
        }
        if (_fightVictimGuild != null)
            GuildUiLocalization.Bind(_fightVictimGuild, () =>
                entry.victimGuildId != 0
                    ? (entry.victimGuildName ?? string.Empty)
                    : GuildUiLocalization.Localize("ui.guild.recentdeaths.unguilded", "— no guild —"));

        // Killer card: same shape.
        bool killerIsViewer = !string.IsNullOrEmpty(viewerName) && entry.killerNickname == viewerName;
        if (_fightKillerName != null)
            GuildUiLocalization.Bind(_fightKillerName, () =>
                killerIsViewer ? GuildUiLocalization.LocalizeFormat("ui.guild.player.you", "{0} · you", entry.killerNickname) : entry.killerNickname);
        if (_fightKillerAcro != null)
        {
            bool killerIsOurGuild = viewerGuildId != 0 && entry.killerGuildId == viewerGuildId;
            _fightKillerAcro.text = (entry.killerGuildId != 0 && !string.IsNullOrEmpty(entry.killerGuildAcro))
                ? $"[{entry.killerGuildAcro}]" : string.Empty;
            _fightKillerAcro.EnableInClassList("rd-acro--us", killerIsOurGuild);
        }
        if (_fightKillerGuild != null)
            GuildUiLocalization.Bind(_fightKillerGuild, () =>
                entry.killerGuildId != 0
                    ? (entry.killerGuildName ?? string.Empty)
                    : GuildUiLocalization.Localize("ui.guild.recentdeaths.unguilded", "— no guild —"));
        // The button is placed in the guild label's grandparent here, whereas in feed rows it goes
        // in the label's parent.
        BindLogWarAction(_fightVictimGuild?.parent?.parent, entry.victimGuildId, entry.victimGuildName);
        BindLogWarAction(_fightKillerGuild?.parent?.parent, entry.killerGuildId, entry.killerGuildName);

        // "Where" row: map name + coords — derived from the entry, no re-poll needed.
        GuildUiLocalization.Bind(_fightWhereValue, () =>
            $"{DeathMapName(entry.mapSceneName)} · ({entry.worldX:0}, {entry.worldY:0})");

        // "All vs <acro>" label — the acro is the side that is NOT our guild on this entry.
        string enemyAcro = (entry.killerGuildId == viewerGuildId) ? entry.victimGuildAcro : entry.killerGuildAcro;
        if (_fightAllVsBtn != null)
            GuildUiLocalization.Bind(_fightAllVsBtn,
                () => GuildUiLocalization.LocalizeFormat("ui.guild.recentdeaths.fight.allvs.format",
                    "All vs {0}", enemyAcro ?? "?"));

        // Shown last, after all text has been bound.
        _fightSheet.style.display = DisplayStyle.Flex;
    }

    private void CloseFightSheet()
    {
        if (_fightSheet != null) _fightSheet.style.display = DisplayStyle.None;
    }

    private void OnFightSheetClose(ClickEvent _)
    {
        CloseFightSheet();
    }

    // ------------------------------------------------------------------
    // Server subscription
    // ------------------------------------------------------------------

    private void RegisterCallbacks()
    {
        UpdateGuildSubscription(_boundGuild);
    }

    /// <summary>
    /// Clearing _boundGuild as well makes GetLocalGuildId return 0 until the next bind.
    /// </summary>
    private void UnregisterCallbacks()
    {
        if (_currentlySubscribedGuild != null)
            _currentlySubscribedGuild.recent_kills_sync.Callback -= OnKillLogChanged;
        _currentlySubscribedGuild = null;
        _boundGuild = null;
    }

    /// <summary>
    /// Any list operation, whatever its index or items, triggers a full rebuild of the feed and the
    /// leaderboards.
    /// </summary>
    private void OnKillLogChanged(Mirror.SyncList<Guild.GuildKillLogEntry>.Operation op,
        int index, Guild.GuildKillLogEntry oldItem, Guild.GuildKillLogEntry newItem)
    {
        RefreshList();
        RebuildLeaderboards();
    }

    private void BindGuild()
    {
        PlayerGuild guild = GetLocalPlayerGuild();
        UpdateGuildSubscription(guild);
    }

    private PlayerGuild GetLocalPlayerGuild()
    {
        NetworkIdentity local = NetworkClient.localPlayer;
        PlayerGeneral pg = local != null ? local.GetComponent<PlayerGeneral>() : null;
        return pg == null ? null : pg.PlayerGuild;
    }

    /// <summary>
    /// Keeps a single OnKillLogChanged subscription and moves it from the old instance to the new
    /// one. A null next guild just unsubscribes. When the instance is unchanged, only _boundGuild
    /// is reassigned, so the handler is never added twice.
    /// </summary>
    private void UpdateGuildSubscription(PlayerGuild nextGuild)
    {
        UpdateCachedGuildIdentity(nextGuild);
        if (_currentlySubscribedGuild == nextGuild)
        {
            _boundGuild = nextGuild;
            return;
        }

        if (_currentlySubscribedGuild != null)
            _currentlySubscribedGuild.recent_kills_sync.Callback -= OnKillLogChanged;
        _currentlySubscribedGuild = nextGuild;
        _boundGuild = nextGuild;
        if (_currentlySubscribedGuild != null)
            _currentlySubscribedGuild.recent_kills_sync.Callback += OnKillLogChanged;
    }

    /// <summary>
    /// Returns true when the guild id differs from the cached one, with a null guild counting as 0.
    /// On a change it drops all leaderboard data so nothing from the previous guild stays on
    /// screen, and it lets the next breakdown request go out at once.
    /// </summary>
    private bool UpdateCachedGuildIdentity(PlayerGuild guild)
    {
        int nextGuildId = guild != null ? guild.PlayerGuildID : 0;
        if (_cachedGuildId == nextGuildId) return false;
        _cachedGuildId = nextGuildId;
        _serverDataApplied = false;
        _lastGvgDispatchTime = -999f;
        _serverWeKilledRows.Clear();
        _serverKilledUsRows.Clear();
        _weKilledRows.Clear();
        _killedUsRows.Clear();
        _weKilledList?.Rebuild();
        _killedUsList?.Rebuild();
        return true;
    }

    private int GetLocalGuildId()
    {
        return _boundGuild != null ? _boundGuild.PlayerGuildID : 0;
    }

    /// <summary>
    /// Returns empty when there is no local player or no account info, which makes every viewer
    /// match false.
    /// </summary>
    private string GetViewerNickname()
    {
        NetworkIdentity local = NetworkClient.localPlayer;
        PlayerGeneral pg = local != null ? local.GetComponent<PlayerGeneral>() : null;
        PlayerAccountInfo info = pg != null ? pg.PlayerAccountInfo : null;
        return info == null ? string.Empty : info.PlayerNickname;
    }

    /// <summary>
    /// Uses the pattern HH:mm for kills from today and dd MMM HH:mm for older ones, both in local
    /// time. Out-of-range seconds throw inside the try and give empty text.
    /// </summary>
    private static string FormatAbsoluteTime(long unixSeconds)
    {
        try
        {
            DateTime local = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
            string pattern = local.Date == DateTime.Now.Date ? "HH:mm" : "dd MMM HH:mm";
            return local.ToString(pattern, CultureInfo.InvariantCulture);
        }
        catch
        {
            return string.Empty;
        }
    }

    // ------------------------------------------------------------------
    // Utilities
    // ------------------------------------------------------------------

    private LLGridSort.Dir _feedSortDir = LLGridSort.Dir.Desc;

    /// <summary>
    /// Looks up a named element under the content root, logging a warning and returning null when
    /// nothing is found.
    /// </summary>
    private T QSafe<T>(string name) where T : VisualElement
    {
        T element = _contentRoot?.Q<T>(name);
        if (element == null)
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildRecentDeathsTab][QSafe] guild_panel_missing_element name={name}");
        return element;
    }

    /// <summary>
    /// Prefixes each warning with the scene, class and method name.
    /// </summary>
    private void LogWarning(string methodName, string message)
    {
        Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildRecentDeathsTab][{methodName}] {message}");
    }

    // ------------------------------------------------------------------
    // Display-row shapes
    // ------------------------------------------------------------------

    // One feed-table line. Consecutive kill-log rows with the same killer→victim
    // pair fold into a single line carrying the first entry of the run (First) and the
    // run length (Count).
    private struct FeedDisplayRow
    {
        public Guild.GuildKillLogEntry First;
        public int Count;
    }

    /// <summary>
    /// One leaderboard line, built either by BuildTopN from the kill log or by PopulateServerRows
    /// from the server payload.
    /// </summary>
    private struct RivalRow
    {
        public int Rank;                 // 1..10
        public int GuildId;              // numeric guild id
        public string GuildAcro;         // guild acronym
        public string GuildName;         // denormalized from kill log / server payload
        public int Count;
        public float SharePercent;       // 0..1 normalized for the bar fill width, anchored on row 1
    }

    /// <summary>
    /// Shape that JsonUtility fills from the breakdown reply. The field names match the JSON keys.
    /// </summary>
    [Serializable]
    private class GvGBreakdownDto
    {
        public GvGRowDto[] we_killed;
        public GvGRowDto[] killed_us;
    }

    [Serializable]
    private class GvGRowDto
    {
        public int guild_id;        // immutable identity — primary key for renaming-resilient lookups
        public string guild_acro;
        public string guild_name;
        /// <summary>
        /// Raw count used for the displayed number and the bar share. Server rows keep the order
        /// they arrived in rather than being re-sorted by this value.
        /// </summary>
        public int kills;
    }
}
