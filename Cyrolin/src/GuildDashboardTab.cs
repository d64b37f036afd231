/*
 * Drives a guild dashboard panel built from UXML. Init looks up named elements under a content
 * root. While the component is enabled, a session binds to the local player's guild, subscribes to
 * its bonus list, message-of-the-day and towns-overview events, sends the initial info and towns
 * requests, and redraws the header, online members, buffs and invite button every second. Town
 * data arrives as JSON, is cached, and is rebuilt into row elements, so a language change can
 * re-render it without asking the server again. OnDisable and ForceRebind reset the request flags,
 * so the next session requests everything again.
 */
using System;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Dashboard sub-tab UI logic using UI Toolkit UXML.
/// </summary>
public class GuildDashboardTab : MonoBehaviour
{
    /// <summary>
    /// Container whose children are fully replaced on each ApplyTownsOverviewJson call. If Init
    /// does not find "dash-towns-list", it stays null: JSON is still cached but nothing is drawn.
    /// </summary>
    private VisualElement _townsList;
    /// <summary>
    /// Limits CmdRequestTownsOverview to one send per session. Only OnDisable and ForceRebind clear
    /// it; a reply arriving does not.
    /// </summary>
    private bool _townsOverviewRequested;
    /// <summary>
    /// Last JSON given to ApplyTownsOverviewJson, even an empty one; RefreshLanguage replays it.
    /// Null means nothing has been applied yet.
    /// </summary>
    private string _lastTownsJson;

    /// <summary>
    /// Without a bound guild this returns before setting the flag, so a later call can still send
    /// the request.
    /// </summary>
    private void RequestTownsOverview()
    {
        if (_boundGuild == null || _townsOverviewRequested)
        {
            return;
        }

        _townsOverviewRequested = true;
        _boundGuild.CmdRequestTownsOverview();
        Debug.Log($"[INFO][{gameObject.scene.name}][GuildDashboardTab][RequestTownsOverview] towns_overview_requested");
    }

    /// <summary>Apply wire overview JSON from <see cref="PlayerGuild.TownsOverviewJson"/>.</summary>
    public void ApplyTownsOverviewJson(string json)
    {
        // Cached before the container check, so JSON that arrives before Init can still be
        // replayed later.
        _lastTownsJson = json;
        if (_townsList == null) return;
        // Clearing first keeps repeated calls from stacking duplicate descriptions and rows.
        GuildUiLocalization.Clear(_townsList);

        // A null or empty string, a parse failure and a null rows array each log a warning and
        // show the single empty-state label.
        if (string.IsNullOrEmpty(json))
        {
            LogWarning("ApplyTownsOverviewJson", "empty_json");
            AddTownsEmptyState();
            return;
        }

        TownsOverviewWire wire;
        try
        {
            wire = JsonUtility.FromJson<TownsOverviewWire>(json);
        }
        catch (Exception ex)
        {
            LogWarning("ApplyTownsOverviewJson", "parse_failed: " + ex.Message);
            AddTownsEmptyState();
            return;
        }

        if (wire == null || wire.rows == null)
        {
            LogWarning("ApplyTownsOverviewJson", "no_rows");
            AddTownsEmptyState();
            return;
        }

        // Zero rows is a valid answer, so it shows the empty state without a warning.
        if (wire.rows.Length == 0)
        {
            AddTownsEmptyState();
            return;
        }

        // Three description labels come before the rows, in fixed order: scope, defense, capture.
        AddTownLabel(
            _townsList,
            GuildUiLocalization.Localize(
                "ui.guild.towns.scope",
                "Bonuses apply to all owner-guild members on every map and server."),
            "towns-description");
        // A missing local PlayerGeneral passes null features to OrbHidden. When it returns true
        // for "orb_totem_v1", the defense text without orb delivery is shown.
        PlayerGeneral local = _boundGuild != null ? _boundGuild.GetComponent<PlayerGeneral>() : null;
        AddTownLabel(
            _townsList,
            FeatureStateReader.OrbHidden(
                local != null ? local.enabledFeatures : null,
                "orb_totem_v1")
                ? GuildUiLocalization.Localize(
                    "ui.guild.towns.defense.noorbs",
                    "Town defense applies against players who attack your totem until they leave its area. These fights cause no karma change.")
                : GuildUiLocalization.Localize(
                    "ui.guild.towns.defense",
                    "Town defense applies against players who attack your totem or deliver enemy orbs to it until they leave its area. These fights cause no karma change."),
            "towns-description");
        AddTownLabel(
            _townsList,
            GuildUiLocalization.Localize(
                "ui.guild.towns.capture",
                "Capture is free. Fight an owned totem on its listed server. Other servers show its banner."),
            "towns-description");

        // Falls back to 0 without a guild. Ownership needs guildId > 0, so 0 never marks a row as
        // ours.
        int myGuildId = _boundGuild != null ? _boundGuild.PlayerGuildID : 0;
        for (int i = 0; i < wire.rows.Length; i++)
            _townsList.Add(BuildTownRow(wire.rows[i], myGuildId));
    }

    /// <summary>
    /// Text is passed as a delegate rather than a fixed string; the label gets the "empty-copy"
    /// class.
    /// </summary>
    private void AddTownsEmptyState()
    {
        Label empty = GuildUiLocalization.Label(
            () => GuildUiLocalization.Localize("ui.guild.towns.empty", "No town data available."));
        empty.AddToClassList("empty-copy");
        _townsList?.Add(empty);
    }

    /// <summary>
    /// Example: row.guildId 7 with myGuildId 7 adds "town-row--owned" and shows "Your guild:
    /// {name}"; guildId 7 with myGuildId 3 shows "Owner: {name}"; guildId 0 shows the unclaimed
    /// text.
    /// </summary>
    private VisualElement BuildTownRow(TownRowWire row, int myGuildId)
    {
        bool hasOwner = row.guildId > 0;
        bool ownedByUs = hasOwner && row.guildId == myGuildId;

        VisualElement item = new VisualElement();
        item.AddToClassList("town-row");
        if (ownedByUs) item.AddToClassList("town-row--owned");

        // The town name comes from key "ui.town.name.{town}". The default body class is swapped
        // for the section-title class.
        VisualElement name = AddTownLabel(
            item,
            Assets.SimpleLocalization.LocalizationManager.Localize($"ui.town.name.{row.town}"),
            "town-row__name");
        name.RemoveFromClassList("ll-body-copy");
        name.AddToClassList("ll-section-title");

        // An owned row with no guild name shows "Unknown".
        string ownerName = !string.IsNullOrEmpty(row.guildName)
            ? row.guildName
            : GuildUiLocalization.Localize("ui.guild.towns.unknown", "Unknown");
        string ownerLabel = !hasOwner
            ? GuildUiLocalization.Localize("ui.guild.towns.unclaimed", "Unclaimed — defeat to capture")
            : ownedByUs
                ? GuildUiLocalization.LocalizeFormat("ui.guild.towns.owner.you", "Your guild: {0}", ownerName)
                : GuildUiLocalization.LocalizeFormat("ui.guild.towns.owner.label", "Owner: {0}", ownerName);
        AddTownLabel(item, ownerLabel, "town-row__owner");

        // Unclaimed towns ignore row.server and show "Any PvP server"; owned towns without a
        // server show "Unknown".
        string serverName = !hasOwner
            ? GuildUiLocalization.Localize("ui.guild.towns.server.unclaimed", "Any PvP server")
            : !string.IsNullOrEmpty(row.server)
                ? row.server
                : GuildUiLocalization.Localize("ui.guild.towns.unknown", "Unknown");
        AddTownLabel(
            item,
            GuildUiLocalization.LocalizeFormat("ui.guild.towns.server", "Totem server: {0}", serverName),
            "town-row__server");
        // Bonus text depends only on the town id.
        AddTownLabel(item, GuildTownBuffView.FormatBonus(row.town), "town-row__bonus");
        return item;
    }

    /// <summary>
    /// Rich text is off, so guild and server names from the wire are shown literally, not parsed as
    /// tags. Every label gets "ll-body-copy" plus the given class and is returned, so callers can
    /// change its classes.
    /// </summary>
    private static Label AddTownLabel(VisualElement parent, string text, string className)
    {
        Label label = new Label(text) { enableRichText = false };
        label.AddToClassList("ll-body-copy");
        label.AddToClassList(className);
        parent.Add(label);
        return label;
    }

    /// <summary>
    /// Runs on TownsOverviewChanged, and directly from UpdateGuildSubscription when JSON is already
    /// present. It redraws the towns, then rebuilds the buff area.
    /// </summary>
    private void OnTownsOverviewChanged()
    {
        if (_boundGuild == null) return;
        ApplyTownsOverviewJson(_boundGuild.TownsOverviewJson);
        RefreshBuffs();
    }

    /// <summary>
    /// Does nothing before Init. It redraws the view and replays cached town JSON instead of
    /// requesting it again.
    /// </summary>
    public void RefreshLanguage()
    {
        if (_contentRoot == null) return;
        RefreshView();
        if (_lastTownsJson != null)
        {
            ApplyTownsOverviewJson(_lastTownsJson);
        }
    }

    /// <summary>
    /// Root for every element query. While it is null, OnEnable, BeginActiveSession and
    /// StartRefreshLoop do nothing.
    /// </summary>
    private VisualElement _contentRoot;

    // tutorial-describe: guild-panel-header
    private Label _nameLabel;
    private Label _levelLabel;
    private Label _occupationLabel;
    private Label _goldLabel;
    private Label _gemsLabel;
    private Label _motdLabel;
    private Label _onlineMembersSectionTitle;
    private VisualElement _levelFill;
    private VisualElement _occupationFill;
    private ScrollView _onlineMembersList;
    // tutorial-describe: guild-buffs-section
    private VisualElement _activeBuffsBag;
    private VisualElement _activeBuffsSection;
    private Button _discordHeaderButton;
    /// <summary>
    /// Guild whose data is drawn; UpdateGuildSubscription sets it on every bind, and it is null
    /// when no local guild exists.
    /// </summary>
    private PlayerGuild _boundGuild;
    /// <summary>
    /// Instance whose events currently hold this tab's handlers, kept so they can be removed when
    /// the guild changes or the tab is disabled.
    /// </summary>
    private PlayerGuild _currentlySubscribedGuild;
    /// <summary>
    /// Handle of the one-second repeating refresh; null while stopped.
    /// </summary>
    private IVisualElementScheduledItem _refreshSchedule;
    /// <summary>
    /// True between a completed BeginActiveSession and the next OnDisable or ForceRebind.
    /// </summary>
    private bool _sessionStarted;
    private bool _initialInfoRequested;
    /// <summary>
    /// Limits the missing-icon warning to once per component instance; nothing resets it.
    /// </summary>
    private bool _buffIconMissingLogged;

    /// <summary>
    /// Binds this tab behaviour to a pre-existing UXML view.
    /// </summary>
    public void Init(VisualElement contentRoot)
    {
        // Missing elements are logged by QSafe and left null, and each later use checks for null.
        _contentRoot = contentRoot;

        if (_contentRoot == null)
        {
            LogWarning("Init", "Content root is missing.");
            return;
        }

        _nameLabel = QSafe<Label>("dash-name");
        _levelLabel = QSafe<Label>("dash-level");
        _occupationLabel = QSafe<Label>("dash-occupation");
        _goldLabel = QSafe<Label>("dash-gold");
        _gemsLabel = QSafe<Label>("dash-iapgems");
        _motdLabel = QSafe<Label>("dash-motd-readonly");
        _onlineMembersSectionTitle = QSafe<Label>("dash-section-online-members");
        _onlineMembersList = QSafe<ScrollView>("dash-online-members-list");
        _townsList = QSafe<VisualElement>("dash-towns-list");
        _activeBuffsBag = QSafe<VisualElement>("dash-active-buffs-bag");
        _activeBuffsSection = QSafe<VisualElement>("dash-active-buffs-section");
        _discordHeaderButton = QSafe<Button>("dash-discord-header-btn");
        
        // The fill is the first child of each bar element; see GetFill.
        _levelFill = GetFill("dash-level-bar");
        _occupationFill = GetFill("dash-occupation-bar");

        // Decorating only when no "discord-mark" child exists keeps a repeated Init from adding a
        // second mark.
        if (_discordHeaderButton != null && _discordHeaderButton.Q("discord-mark") == null)
        {
            DiscordLinkButton.Decorate(_discordHeaderButton, null);
        }

        // Covers Init being called after OnEnable already ran with no root. Otherwise OnEnable
        // starts the session.
        if (isActiveAndEnabled && !_sessionStarted)
        {
            BeginActiveSession();
        }
    }

    /// <summary>Bind to fresh UXML elements after menu asset rebuild (language change).</summary>
    public void ForceRebind(VisualElement contentRoot)
    {
        // Clearing these flags makes Init start a new session and send the info and towns requests
        // again.
        _sessionStarted = false;
        _initialInfoRequested = false;
        _townsOverviewRequested = false;
        Init(contentRoot);
    }

    private void OnEnable()
    {
        if (_contentRoot != null)
        {
            BeginActiveSession();
        }
    }

    /// <summary>
    /// Resetting the flags makes re-enabling request fresh data. UnregisterCallbacks also drops the
    /// guild subscription.
    /// </summary>
    private void OnDisable()
    {
        _sessionStarted = false;
        _initialInfoRequested = false;
        _townsOverviewRequested = false;
        StopRefreshLoop();
        UnregisterCallbacks();
    }

    /// <summary>
    /// BindGuild runs first so the requests have a guild to use. RefreshView draws immediately
    /// instead of waiting a second for the loop. The flag is set last. Requests are sent only here;
    /// the loop keeps rebinding but does not resend them.
    /// </summary>
    private void BeginActiveSession()
    {
        if (_sessionStarted || _contentRoot == null)
        {
            return;
        }

        BindGuild();
        RegisterCallbacks();
        StartRefreshLoop();
        RequestInitialGuildInfo();
        RefreshView();
        _sessionStarted = true;
    }

    private void RegisterCallbacks()
    {
        if (_discordHeaderButton != null)
        {
            // Removing before adding attaches the handler once even if this runs several times.
            _discordHeaderButton.clicked -= OnDiscordClicked;
            _discordHeaderButton.clicked += OnDiscordClicked;
        }
    }

    private void UnregisterCallbacks()
    {
        if (_discordHeaderButton != null)
        {
            _discordHeaderButton.clicked -= OnDiscordClicked;
        }

        // Passing null detaches all three guild event handlers and clears _boundGuild.
        UpdateGuildSubscription(null);
    }

    /// <summary>Called by tutorial dialog owner while menu is paused — stops refresh.</summary>
    public void SetPanelHidden(bool hidden)
    {
        // Showing the panel restarts the loop only inside an active session, so a disabled tab
        // does not start refreshing.
        if (hidden)
        {
            StopRefreshLoop();
        }
        else if (_sessionStarted)
        {
            StartRefreshLoop();
        }
    }

    private void StartRefreshLoop()
    {
        if (_contentRoot == null) return;

        // Stopping first keeps a single loop alive; the interval is 1000 ms.
        StopRefreshLoop();
        _refreshSchedule = _contentRoot.schedule.Execute(RefreshView).Every(1000);
    }

    private void StopRefreshLoop()
    {
        if (_refreshSchedule != null)
        {
            _refreshSchedule.Pause();
            _refreshSchedule = null;
        }
    }

    /// <summary>
    /// Operation details are ignored: any change to the list rebinds and rebuilds all buff slots.
    /// </summary>
    private void OnGuildBonusesChanged(SyncList<Guild.bonuses>.Operation op, int index, Guild.bonuses oldItem, Guild.bonuses newItem)
    {
        BindGuild();
        RefreshBuffs();
    }

    private void OnGuildMotdChanged()
    {
        RefreshView();
    }

    /// <summary>
    /// Rebinding on every tick picks up a change of local player or guild. Without a guild it
    /// returns early, and the previous content stays on screen.
    /// </summary>
    private void RefreshView()
    {
        BindGuild();
        if (_boundGuild == null) return;

        RefreshHeader();
        RefreshOnlineMembers();
        RefreshBuffs();
        RefreshDiscordButton();
    }

    private void RefreshHeader()
    {
        if (_boundGuild == null) return;

        PlayerGeneral generalObj = GetLocalPlayerGeneral();
        ObjectHelper objectHelper = generalObj != null ? generalObj.ObjectHelper : null;

        // The acronym comes from the local player's account info. Example: "AB" and "Knights" give
        // "[AB] Knights"; a blank acronym gives just "Knights".
        string acro = (generalObj != null && generalObj.PlayerAccountInfo != null) ? generalObj.PlayerAccountInfo.PlayerGuildAcro : string.Empty;
        string guildName = _boundGuild.PlayerGuildName ?? string.Empty;
        string motd = string.IsNullOrWhiteSpace(_boundGuild.Guild_motd) ? GuildUiLocalization.Localize("ui.motd.empty", "No message set.") : _boundGuild.Guild_motd;

        if (_nameLabel != null) _nameLabel.text = string.IsNullOrWhiteSpace(acro) ? guildName : $"[{acro}] {guildName}";
        // The label shows the whole part of the level, and the fraction fills the bar: level 4.35
        // shows "4" with a 35% bar.
        if (_levelLabel != null) _levelLabel.text = Mathf.FloorToInt(_boundGuild.Guild_level).ToString();
        if (_occupationLabel != null) _occupationLabel.text = $"{_boundGuild.PlayerGuildMembers}/{_boundGuild.PlayerGuildSize_v2}";
        if (_goldLabel != null) _goldLabel.text = objectHelper != null ? objectHelper.format_number(_boundGuild.Guild_bank_gold) : _boundGuild.Guild_bank_gold.ToString();
        if (_gemsLabel != null) _gemsLabel.text = objectHelper != null ? objectHelper.format_number(_boundGuild.Guild_bank_IAP_gems) : _boundGuild.Guild_bank_IAP_gems.ToString();
        if (_motdLabel != null) _motdLabel.text = motd;

        SetProgress(_levelFill, _boundGuild.Guild_level - Mathf.Floor(_boundGuild.Guild_level));
        // Example: 12 members of size 20 give 0.6, a 60% bar. Size 0 gives 0 instead of dividing
        // by zero.
        SetProgress(_occupationFill, SafeRatio(_boundGuild.PlayerGuildMembers, _boundGuild.PlayerGuildSize_v2));
    }

    /// <summary>Compact names only (no level/cabin) so full roster fits the strip.</summary>
    private void RefreshOnlineMembers()
    {
        if (_onlineMembersList == null) return;

        // Children are removed each tick. The container is set to a wrapping row so name chips
        // flow across lines.
        GuildUiLocalization.Clear(_onlineMembersList.contentContainer);
        _onlineMembersList.contentContainer.style.flexDirection = FlexDirection.Row;
        _onlineMembersList.contentContainer.style.flexWrap = Wrap.Wrap;
        _onlineMembersList.contentContainer.style.alignContent = Align.FlexStart;

        string empty = GuildUiLocalization.Localize("ui.guild.dashboard.online.empty", "No members online.");
        // Without a guild or member list, the title shows a count of 0 with the empty label.
        if (_boundGuild == null || _boundGuild.GuildInfoList == null)
        {
            if (_onlineMembersSectionTitle != null)
            {
                GuildUiLocalization.Bind(
                    _onlineMembersSectionTitle,
                    () => GuildUiLocalization.LocalizeFormat(
                        "ui.guild.dashboard.online.title",
                        "Online ({0})",
                        0));
            }

            _onlineMembersList.contentContainer.Add(new Label(empty));
            return;
        }

        int added = 0;
        for (int i = 0; i < _boundGuild.GuildInfoList.Count; i++)
        {
            PlayerGuild.GuildMembersInfo member = _boundGuild.GuildInfoList[i];
            // Only the exact string "1" counts as online; null entries and any other value are
            // skipped.
            if (member == null || member.is_online != "1") continue;

            _onlineMembersList.contentContainer.Add(BuildOnlineChip(member));
            added++;
        }

        if (_onlineMembersSectionTitle != null)
        {
            // Copied to a local so the title delegate captures this tick's count.
            int onlineCount = added;
            GuildUiLocalization.Bind(
                _onlineMembersSectionTitle,
                () => GuildUiLocalization.LocalizeFormat(
                    "ui.guild.dashboard.online.title",
                    "Online ({0})",
                    onlineCount));
        }

        // The empty label is added only when no member was online.
        if (added == 0) _onlineMembersList.contentContainer.Add(new Label(empty));
    }

    private VisualElement BuildOnlineChip(PlayerGuild.GuildMembersInfo m)
    {
        VisualElement chip = new VisualElement();
        chip.AddToClassList("online-chip");
        chip.style.flexGrow = 0;
        chip.style.flexShrink = 0;

        Label name = new Label(m.member_name ?? string.Empty);
        name.AddToClassList("online-chip__name");
        chip.Add(name);
        return chip;
    }

    /// <summary>
    /// Town buffs from AddOwnedBuffs are added first, then one slot per guild bonus.
    /// </summary>
    private void RefreshBuffs()
    {
        if (_activeBuffsBag == null) return;

        GuildUiLocalization.Clear(_activeBuffsBag);
        int owned = _boundGuild != null && _boundGuild.guildBonuses != null ? _boundGuild.guildBonuses.Count : 0;

        GuildTownBuffView.AddOwnedBuffs(_activeBuffsBag, _boundGuild);
        if (_activeBuffsSection != null)
        {
            // Evaluated before guild slots are added. Example: 0 guild bonuses and 0 town children
            // hide the section; either being above 0 shows it.
            _activeBuffsSection.style.display = owned + _activeBuffsBag.childCount > 0
                ? DisplayStyle.Flex
                : DisplayStyle.None;
        }

        // AddOwnedBuffs above still receives a null guild, but guild bonus slots need one.
        if (_boundGuild == null) return;

        int guildLevel = Mathf.FloorToInt(_boundGuild.Guild_level);
        // The guild size value, not the online count, is passed as the member count for percentage
        // formatting.
        int memberCount = _boundGuild.PlayerGuildSize_v2;

        for (int i = 0; i < owned; i++)
        {
            _activeBuffsBag.Add(BuildBuffSlot(_boundGuild.guildBonuses[i], guildLevel, memberCount));
        }
    }

    private VisualElement BuildBuffSlot(Guild.bonuses bonus, int guildLevel, int memberCount)
    {
        // The bonus ID is cast to the enum. The expiry is formatted once and captured by the label
        // delegate.
        Guild.bonus type = (Guild.bonus)bonus.ID;
        string expiresAt = GuildBuffPercentageCalculator.FormatExpiryDate(bonus.expiry_date);
        VisualElement slot = new VisualElement();
        slot.AddToClassList("buff-slot-rich");
        slot.tooltip = GuildBuffPercentageCalculator.Tooltip(type, bonus.expiry_date);

        Sprite sprite = GuildBuffsTab.GetGuildBuffSprite(type);
        if (sprite != null)
        {
            VisualElement icon = new VisualElement();
            icon.AddToClassList("buff-slot__icon");
            icon.pickingMode = PickingMode.Ignore;
            icon.style.backgroundImage = new StyleBackground(sprite);
            slot.Add(icon);
        }
        else
        {
            // Without a sprite the slot shows a text badge with the short name. The warning is
            // logged once per instance.
            if (!_buffIconMissingLogged)
            {
                _buffIconMissingLogged = true;
                LogWarning("BuildBuffSlot",
                    $"buff_icon_missing bonus={(int)type} type={type} — falling back to text badge");
            }

            Label badge = new Label(GuildBuffPercentageCalculator.ShortName(type));
            badge.AddToClassList("buff-slot__badge");
            slot.Add(badge);
        }

        VisualElement info = new VisualElement();
        info.AddToClassList("buff-slot__info");

        Label titleLabel = new Label(GuildBuffPercentageCalculator.FormatBonusPct(type, guildLevel, memberCount));
        titleLabel.AddToClassList("buff-slot__title");

        Label expiry = GuildUiLocalization.Label(
            () => GuildUiLocalization.LocalizeFormat("ui.guild.buffs.expires_on", "Expires on {0}", expiresAt));
        expiry.AddToClassList("buff-slot__expiry");

        info.Add(titleLabel);
        info.Add(expiry);
        slot.Add(info);
        return slot;
    }

    /// <summary>
    /// Dereferences _boundGuild without a check. Its only caller, RefreshView, returns earlier when
    /// no guild is bound.
    /// </summary>
    private void RefreshDiscordButton()
    {
        bool hasLink = !string.IsNullOrWhiteSpace(_boundGuild.Guild_discord_invite_link);
        if (_discordHeaderButton != null)
        {
            _discordHeaderButton.style.display = hasLink ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    private void OnDiscordClicked()
    {
        // Rechecks the link on click, since it can change between one-second refreshes.
        if (_boundGuild != null && !string.IsNullOrWhiteSpace(_boundGuild.Guild_discord_invite_link))
        {
            Application.OpenURL(_boundGuild.Guild_discord_invite_link);
        }
    }

    private void RequestInitialGuildInfo()
    {
        if (_boundGuild == null || _initialInfoRequested)
        {
            return;
        }

        // Set before the command, so this session sends it once. The towns request follows under
        // its own flag.
        _initialInfoRequested = true;
        _boundGuild.CmdGetguildInfo(0f);
        Debug.Log($"[INFO][{gameObject.scene.name}][GuildDashboardTab][RequestInitialGuildInfo] guild_info_requested delay=0");
        RequestTownsOverview();
    }

    private void BindGuild()
    {
        UpdateGuildSubscription(GetLocalPlayerGuild());
    }

    private PlayerGuild GetLocalPlayerGuild()
    {
        PlayerGeneral playerGeneral = GetLocalPlayerGeneral();
        return playerGeneral != null ? playerGeneral.PlayerGuild : null;
    }

    private PlayerGeneral GetLocalPlayerGeneral()
    {
        // Null until the local player exists on the client, and every guild lookup then yields
        // null.
        NetworkIdentity localIdentity = NetworkClient.localPlayer;
        return localIdentity != null ? localIdentity.GetComponent<PlayerGeneral>() : null;
    }

    private VisualElement GetFill(string n)
    {
        VisualElement bar = QSafe<VisualElement>(n);
        // Null when the bar is missing or has no children; SetProgress then skips it.
        return bar != null && bar.childCount > 0 ? bar.ElementAt(0) : null;
    }

    private void UpdateGuildSubscription(PlayerGuild next)
    {
        // For the same instance, only _boundGuild is refreshed. This avoids adding handlers again,
        // so each event runs them once.
        if (_currentlySubscribedGuild == next)
        {
            _boundGuild = next;
            return;
        }

        if (_currentlySubscribedGuild != null)
        {
            // Detaching from the old guild keeps its events from redrawing this tab after a
            // switch.
            _currentlySubscribedGuild.guildBonuses.Callback -= OnGuildBonusesChanged;
            _currentlySubscribedGuild.GuildMotdChanged -= OnGuildMotdChanged;
            _currentlySubscribedGuild.TownsOverviewChanged -= OnTownsOverviewChanged;
        }

        _currentlySubscribedGuild = next;
        _boundGuild = next;

        if (_currentlySubscribedGuild != null)
        {
            _currentlySubscribedGuild.guildBonuses.Callback += OnGuildBonusesChanged;
            _currentlySubscribedGuild.GuildMotdChanged += OnGuildMotdChanged;
            _currentlySubscribedGuild.TownsOverviewChanged += OnTownsOverviewChanged;

            // Draws JSON that arrived before this subscription without waiting for the next change
            // event.
            if (_boundGuild.TownsOverviewJson != null)
            {
                OnTownsOverviewChanged();
            }
        }
    }

    private T QSafe<T>(string name) where T : VisualElement
    {
        // A null root yields null, and both cases log the missing element name.
        T element = _contentRoot?.Q<T>(name);
        if (element == null)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildDashboardTab][QSafe] guild_panel_missing_element name={name}");
        }
        return element;
    }

    /// <summary>
    /// Clamped to 0..1: 25 of 20 gives 1, and a max of 0 or less gives 0.
    /// </summary>
    private static float SafeRatio(int v, int max) => max > 0 ? Mathf.Clamp01((float)v / max) : 0f;
    private static void SetProgress(VisualElement fill, float ratio)
    {
        // The width is a percentage of the bar, so ratio 0.6 becomes 60%.
        if (fill != null) fill.style.width = Length.Percent(Mathf.Clamp01(ratio) * 100f);
    }

    private void LogWarning(string method, string msg)
    {
        // Uses the same bracketed tag layout as the other log lines in this class.
        Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildDashboardTab][{method}] {msg}");
    }
}
