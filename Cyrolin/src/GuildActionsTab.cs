/*
 * Drives the guild Actions panel. Init looks up its UI Toolkit elements under a content root, sets
 * icons and the invite placeholder, and creates the command and confirmation helpers that each
 * button click delegates to. Once per second, Update compares the local player's PlayerGuild with
 * the instance it is subscribed to and, on a change, moves the GuildUpgradeStateChanged
 * subscription, re-snapshots level, members and capacity, and completes any pending action. A
 * pending upgrade shows the spinner and disables all buttons until a state change, a guild swap or
 * a 10-second timeout. OnDisable drops handlers and subscription and restores the buttons.
 */
using System.Collections;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;
using Assets.SimpleLocalization;

public class GuildActionsTab : MonoBehaviour
{
    /// <summary>
    /// Only the two upgrade values count for IsUpgradePending; None means no spinner is expected.
    /// </summary>
    internal enum PendingGuildAction { None, MemberCapacityUpgrade, BoostLevelUpgrade }

    VisualElement _contentRoot;
    TextField _inviteByNameInput;
    Button _inviteByNameButton;
    Button _upgradeMemberGoldButton;
    Button _upgradeMemberIapButton;
    Button _upgradeBoostGoldButton;
    Button _upgradeBoostIapButton;
    Button _leaveGuildButton;
    VisualElement _spinner;

    PlayerGeneral _playerGeneral;
    internal PlayerGuild _boundGuild;
    /// <summary>
    /// The instance whose GuildUpgradeStateChanged currently holds OnGuildUpgradeStateChanged;
    /// UpdateGuildSubscription sets _boundGuild to the same value whenever it runs.
    /// </summary>
    PlayerGuild _currentlySubscribedGuild;
    Coroutine _spinnerTimeoutRoutine;
    internal PendingGuildAction _pendingAction;
    /// <summary>
    /// Snapshot compared by OnGuildUpgradeStateChanged to tell whether an event actually changed
    /// the guild; all zero when no guild is bound.
    /// </summary>
    float _lastKnownGuildLevel;
    int _lastKnownGuildMembers;
    int _lastKnownGuildCapacity;
    float _lastInstanceCheckTime;
    /// <summary>
    /// Stops BeginActiveSession from running twice, since both Init and OnEnable can start a
    /// session.
    /// </summary>
    bool _sessionStarted;

    GuildActionsCommands _commands;
    GuildActionsConfirmations _confirmations;
    VisualElement _inviteIcon;
    VisualElement _leaveIcon;
    VisualElement _membersizeIcon;
    VisualElement _boostlevelIcon;
    /// <summary>
    /// Static, so one missing-icon warning covers all instances of the tab, not one per tab.
    /// </summary>
    static bool _actionIconMissingLogged;

    public void RefreshLanguage()
    {
        // Does nothing until Init has stored a content root.
        if (_contentRoot != null) { ApplyPlaceholders(); RefreshFields(); }
    }

    public void Init(VisualElement contentRoot)
    {
        _contentRoot = contentRoot;
        // Returning here leaves the helpers unset and no session started, so OnEnable keeps
        // skipping too.
        if (_contentRoot == null) { LogWarning(nameof(Init), "Content root is missing."); return; }

        _inviteByNameInput         = QSafe<TextField>("act-invite-name-input");
        _inviteByNameButton        = QSafe<Button>("act-invite-by-name-btn");
        _upgradeMemberGoldButton   = QSafe<Button>("act-upgrade-membersize-gold-btn");
        _upgradeMemberIapButton    = QSafe<Button>("act-upgrade-membersize-iap-btn");
        _upgradeBoostGoldButton    = QSafe<Button>("act-upgrade-boostlevel-gold-btn");
        _upgradeBoostIapButton     = QSafe<Button>("act-upgrade-boostlevel-iap-btn");
        _leaveGuildButton          = QSafe<Button>("act-leave-guild-btn");
        _spinner                   = QSafe<VisualElement>("guild-save-spinner-actions");
        // Icons use plain Q rather than QSafe, so a missing icon logs nothing here;
        // AssignActionIcon then skips the null slot.
        _inviteIcon                = _contentRoot?.Q<VisualElement>("act-invite-icon");
        _leaveIcon                 = _contentRoot?.Q<VisualElement>("act-leave-icon");
        _membersizeIcon            = _contentRoot?.Q<VisualElement>("act-membersize-icon");
        _boostlevelIcon            = _contentRoot?.Q<VisualElement>("act-boostlevel-icon");
        AssignActionIcon(_inviteIcon, "guild_action_invite");
        AssignActionIcon(_leaveIcon, "guild_action_leave");
        AssignActionIcon(_membersizeIcon, "guild_action_capacity");
        AssignActionIcon(_boostlevelIcon, "guild_action_boost");

        _commands = new GuildActionsCommands(this, gameObject.scene.name);
        _confirmations = new GuildActionsConfirmations(this, gameObject.scene.name);

        ApplyPlaceholders();
        SetSpinnerVisible(false);
        // Covers the case where OnEnable ran before any content root existed and therefore skipped
        // the session.
        if (isActiveAndEnabled && !_sessionStarted) BeginActiveSession();
    }

    // Resets the session flag and re-runs Init against the given content root
    // so the controller re-queries its elements and rebinds.
    public void ForceRebind(VisualElement contentRoot)
    {
        _sessionStarted = false;
        Init(contentRoot);
    }

    void OnEnable()
    {
        // Skipped before Init; Init starts the session itself if the component is active by then.
        if (_contentRoot != null) BeginActiveSession();
    }

    void OnDisable()
    {
        // Clearing the flag lets the next enable start a fresh session.
        _sessionStarted = false;
        // Also detaches the guild event and leaves _boundGuild null.
        UnregisterCallbacks();
        StopSpinnerTimeout();
        // Pending state is discarded rather than completed, so re-enabling never finds buttons
        // still disabled or a stale spinner.
        _pendingAction = PendingGuildAction.None;
        SetSpinnerVisible(false);
        SetActionButtonsEnabled(true);
    }

    void BeginActiveSession()
    {
        if (_sessionStarted || _contentRoot == null) return;

        BindGuild();
        RegisterCallbacks();
        CacheGuildState();
        RefreshFields();

        _sessionStarted = true;
    }

    void Update()
    {
        // Unscaled time keeps the one-second poll running while time scale is zero.
        if (Time.unscaledTime - _lastInstanceCheckTime < 1f) return;
        _lastInstanceCheckTime = Time.unscaledTime;
        PlayerGuild observedGuild = GetLocalPlayerGuild();
        if (observedGuild == _currentlySubscribedGuild) return;

        UpdateGuildSubscription(observedGuild);
        CacheGuildState();
        // Any pending spinner ends when the guild instance changes, whether or not an upgrade
        // landed.
        CompletePendingAction();
    }

    void SubscribeButton(Button btn, System.Action handler, bool add)
    {
        if (btn == null) return;
        // Removing a handler that was never added is a no-op, and method-group delegates with the
        // same target and method compare equal, so -= detaches the earlier +=.
        if (add) btn.clicked += handler;
        else     btn.clicked -= handler;
    }

    void RegisterCallbacks()
    {
        // Unregistering first keeps a repeated call from attaching each handler twice.
        UnregisterCallbacks();
        SubscribeButton(_inviteByNameButton,      OnInviteByNameClicked,    true);
        SubscribeButton(_upgradeMemberGoldButton, OnUpgradeMemberGoldClicked, true);
        SubscribeButton(_upgradeMemberIapButton,  OnUpgradeMemberIapClicked,  true);
        SubscribeButton(_upgradeBoostGoldButton,  OnUpgradeBoostGoldClicked,  true);
        SubscribeButton(_upgradeBoostIapButton,   OnUpgradeBoostIapClicked,   true);
        SubscribeButton(_leaveGuildButton,        OnLeaveGuildClicked,        true);
        UpdateGuildSubscription(_boundGuild);
    }

    void UnregisterCallbacks()
    {
        SubscribeButton(_inviteByNameButton,      OnInviteByNameClicked,    false);
        SubscribeButton(_upgradeMemberGoldButton, OnUpgradeMemberGoldClicked, false);
        SubscribeButton(_upgradeMemberIapButton,  OnUpgradeMemberIapClicked,  false);
        SubscribeButton(_upgradeBoostGoldButton,  OnUpgradeBoostGoldClicked,  false);
        SubscribeButton(_upgradeBoostIapButton,   OnUpgradeBoostIapClicked,   false);
        SubscribeButton(_leaveGuildButton,        OnLeaveGuildClicked,        false);
        UpdateGuildSubscription(null);
    }

    /// <summary>
    /// The input field itself is passed so SendInviteByName can clear it after a successful invite.
    /// </summary>
    void OnInviteByNameClicked()  => _commands?.SendInviteByName(GetObjectHelper(), _inviteByNameInput?.value ?? string.Empty, _inviteByNameInput);
    void OnUpgradeMemberGoldClicked() => _confirmations?.RequestUpgradeMembersGold(GetObjectHelper(), _boundGuild);
    void OnUpgradeMemberIapClicked()  => _confirmations?.RequestUpgradeMembersIap(GetObjectHelper(), _boundGuild);
    void OnUpgradeBoostGoldClicked()  => _confirmations?.RequestUpgradeBoostGold(GetObjectHelper(), _boundGuild);
    void OnUpgradeBoostIapClicked()   => _confirmations?.RequestUpgradeBoostIap(GetObjectHelper(), _boundGuild);
    void OnLeaveGuildClicked()        => _confirmations?.RequestLeaveGuild(GetObjectHelper());

    internal void RefreshFields()
    {
        // Without a bound guild the labels keep whatever text they had.
        if (_boundGuild == null) return;
        RefreshUpgradeButtonLabels();
    }

    void RefreshUpgradeButtonLabels()
    {
        if (_boundGuild == null) return;
        SetUpgradeButtonLabel(_upgradeMemberGoldButton, Guild.upgrades.member,    Guild.bonus_currency.gold, "ui.guild.actions.upgrade.membersize.gold.btn");
        SetUpgradeButtonLabel(_upgradeMemberIapButton,  Guild.upgrades.member,    Guild.bonus_currency.iap,  "ui.guild.actions.upgrade.membersize.iap.btn");
        SetUpgradeButtonLabel(_upgradeBoostGoldButton,  Guild.upgrades.boost_exp, Guild.bonus_currency.gold, "ui.guild.actions.upgrade.boostlevel.gold.btn");
        SetUpgradeButtonLabel(_upgradeBoostIapButton,   Guild.upgrades.boost_exp, Guild.bonus_currency.iap,  "ui.guild.actions.upgrade.boostlevel.iap.btn");
    }

    void SetUpgradeButtonLabel(Button btn, Guild.upgrades upgrade, Guild.bonus_currency currency, string locKey)
    {
        if (btn == null || _boundGuild == null) return;
        // Thousands are grouped with the current culture's separator, e.g. 12500 → 12,500 in
        // English cultures.
        string cost = _boundGuild.GetUpgradeCost(upgrade, currency).ToString("#,##0");
        string locFmt;
        // Any exception from localization falls back to a literal format with one placeholder.
        try { locFmt = LocalizationManager.Localize(locKey); }
        catch { locFmt = "Upgrade ({0})"; }
        // Splits at the first {0} into at most two parts. Trace of the fallback "Upgrade ({0})":
        // prefix "Upgrade (" loses spaces and the "(" and gains one space → "Upgrade "; suffix ")"
        // loses sprite tags, spaces and the ")" → empty. Without {0}, the whole text becomes the
        // prefix and the suffix is empty.
        var parts = locFmt.Split(new[] { "{0}" }, 2, System.StringSplitOptions.None);
        string prefix = parts[0].TrimEnd().TrimEnd('(').TrimEnd() + " ";
        string suffix = parts.Length > 1
            ? CurrencyButtonHelper.StripSpriteTags(parts[1]).Trim().TrimStart(')').Trim()
            : string.Empty;
        if (currency == Guild.bonus_currency.gold)
        {
            CurrencyButtonHelper.SetButtonGoldPrice(btn, prefix, cost, suffix);
            GuildCurrencyIconHelper.ApplyButtonCurrency(btn, 7700);
        }
        else
        {
            CurrencyButtonHelper.SetButtonIapPrice(btn, prefix, cost, suffix);
            GuildCurrencyIconHelper.ApplyButtonCurrency(btn, 7701);
        }
    }

    void ApplyPlaceholders()
    {
        GuildUiLocalization.SetPlaceholder(_inviteByNameInput, "ui.guild.actions.invite.placeholder", "Player name...");
    }

    internal void BeginPendingAction(PendingGuildAction action)
    {
        // Only one timeout routine runs: the old one is stopped first, so a second request
        // restarts the full 10 seconds.
        SetSpinnerVisible(true);
        _pendingAction = action;
        SetActionButtonsEnabled(false);
        StopSpinnerTimeout();
        _spinnerTimeoutRoutine = StartCoroutine(SpinnerTimeoutRoutine());
    }

    IEnumerator SpinnerTimeoutRoutine()
    {
        // WaitForSeconds follows scaled time, so a lowered time scale stretches this timeout and a
        // zero one holds it.
        yield return new WaitForSeconds(10f);
        CompletePendingAction();
    }

    void StopSpinnerTimeout()
    {
        if (_spinnerTimeoutRoutine != null) { StopCoroutine(_spinnerTimeoutRoutine); _spinnerTimeoutRoutine = null; }
    }

    /// <summary>
    /// Also reached from Update on a guild swap and from the timeout; with nothing pending it just
    /// re-hides the spinner, re-enables buttons and refreshes labels.
    /// </summary>
    internal void CompletePendingAction()
    {
        StopSpinnerTimeout();
        _pendingAction = PendingGuildAction.None;
        SetSpinnerVisible(false);
        SetActionButtonsEnabled(true);
        RefreshFields();
    }

    /// <summary>
    /// Covers invite and leave as well as the four upgrade buttons.
    /// </summary>
    void SetActionButtonsEnabled(bool e)
    {
        _inviteByNameButton?.SetEnabled(e);
        _upgradeMemberGoldButton?.SetEnabled(e);
        _upgradeMemberIapButton?.SetEnabled(e);
        _upgradeBoostGoldButton?.SetEnabled(e);
        _upgradeBoostIapButton?.SetEnabled(e);
        _leaveGuildButton?.SetEnabled(e);
    }

    internal bool IsUpgradePending() =>
        _pendingAction == PendingGuildAction.MemberCapacityUpgrade ||
        _pendingAction == PendingGuildAction.BoostLevelUpgrade;

    void SetSpinnerVisible(bool visible)
    {
        if (_spinner != null)
            _spinner.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    void CacheGuildState()
    {
        // A missing guild caches zeros for all three values.
        _lastKnownGuildLevel    = _boundGuild?.Guild_level ?? 0f;
        _lastKnownGuildMembers  = _boundGuild?.PlayerGuildMembers ?? 0;
        _lastKnownGuildCapacity = _boundGuild?.PlayerGuildSize_v2 ?? 0;
    }

    void OnGuildUpgradeStateChanged()
    {
        // Rebinds first, so an event can also move the subscription if the local player's guild
        // instance changed.
        BindGuild();
        // Compared against the snapshot taken before this event; example: capacity cached 20,
        // guild now reports 25 → true. Always false with no guild.
        bool stateChanged = _boundGuild != null && (
            _boundGuild.Guild_level != _lastKnownGuildLevel ||
            _boundGuild.PlayerGuildMembers != _lastKnownGuildMembers ||
            _boundGuild.PlayerGuildSize_v2 != _lastKnownGuildCapacity);
        CacheGuildState();
        // Only upgrade-pending actions complete here; an event that changes none of the three
        // values leaves the spinner to the timeout or a guild swap.
        if (IsUpgradePending() && stateChanged) CompletePendingAction();
        // Labels refresh on every event, pending or not.
        RefreshUpgradeButtonLabels();
    }

    void BindGuild() => UpdateGuildSubscription(GetLocalPlayerGuild());

    PlayerGuild GetLocalPlayerGuild()
    {
        var localNi = NetworkClient.localPlayer;
        // Side effect: caches _playerGeneral, which GetObjectHelper and Warn read later; null when
        // there is no local player yet.
        _playerGeneral = localNi != null ? localNi.GetComponent<PlayerGeneral>() : null;
        return _playerGeneral != null ? _playerGeneral.PlayerGuild : null;
    }

    void UpdateGuildSubscription(PlayerGuild nextGuild)
    {
        // Same instance: only resync _boundGuild, so the handler is never added twice.
        if (_currentlySubscribedGuild == nextGuild) { _boundGuild = nextGuild; return; }
        if (_currentlySubscribedGuild != null)
            _currentlySubscribedGuild.GuildUpgradeStateChanged -= OnGuildUpgradeStateChanged;
        _currentlySubscribedGuild = nextGuild;
        _boundGuild = nextGuild;
        if (_currentlySubscribedGuild != null)
            _currentlySubscribedGuild.GuildUpgradeStateChanged += OnGuildUpgradeStateChanged;
    }

    internal ObjectHelper GetObjectHelper()
    {
        // Uses the cached PlayerGeneral; a fresh lookup runs only when the cache is null.
        if (_playerGeneral != null) return _playerGeneral.ObjectHelper;
        var localNi = NetworkClient.localPlayer;
        _playerGeneral = localNi != null ? localNi.GetComponent<PlayerGeneral>() : null;
        return _playerGeneral?.ObjectHelper;
    }

    internal void Warn(string message)
    {
        // Warnings are dropped silently when no notification handler is reachable through the
        // cached PlayerGeneral.
        if (_playerGeneral?.ObjectHelper?.NotificationHandler != null)
            _playerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => message);
    }

    // Assigns an atlas sprite to an action icon slot; a missing database or sprite
    // clears the slot and is logged only once.
    void AssignActionIcon(VisualElement slot, string spriteName)
    {
        if (slot == null) return;
        list_of_resourcesDB db = list_of_resourcesDB.instance;
        if (db == null)
        {
            AtlasIcon.Set(slot, null, fallback: true);
            if (!_actionIconMissingLogged)
            {
                _actionIconMissingLogged = true;
                Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildActionsTab][AssignActionIcon] action_icon_missing name={spriteName} reason=db_null");
            }
            return;
        }
        // Searches all atlases by name; a null result takes the same clearing path as a missing
        // database.
        Sprite sprite = db.getSpriteFromAllAtlas(spriteName);
        if (sprite == null)
        {
            AtlasIcon.Set(slot, null, fallback: true);
            if (!_actionIconMissingLogged)
            {
                _actionIconMissingLogged = true;
                Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildActionsTab][AssignActionIcon] action_icon_missing name={spriteName}");
            }
            return;
        }
        AtlasIcon.Set(slot, sprite, fallback: true);
    }

    T QSafe<T>(string name) where T : VisualElement
    {
        T result = _contentRoot?.Q<T>(name);
        // Logs each missing element but still returns null; callers use null-conditional access on
        // these fields.
        if (result == null) Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildActionsTab][QSafe] guild_panel_missing_element name={name}");
        return result;
    }

    void LogWarning(string method, string msg)
        => Debug.LogWarning($"[WARNING][{gameObject.scene.name}][GuildActionsTab][{method}] {msg}");
}
