/*
 * Runs the guild buffs tab. It binds to the local player's PlayerGuild, lists that guild's active
 * bonuses as slots in a bag element and keeps a GuildBuffsPurchaseGrid up to date. A session
 * starts from Init when the component is already active, or later from OnEnable, and OnDisable
 * ends it and drops every subscription. While bound, the guildBonuses sync list callback rebuilds
 * everything, TownsOverviewChanged rebuilds the bag and GuildUpgradeStateChanged refreshes the
 * grid. Update also polls once per second for a different guild instance or guild id.
 */
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

public class GuildBuffsTab : MonoBehaviour
{
    private VisualElement _contentRoot;
    private VisualElement _buffsBag;

    /// <summary>
    /// Refreshes read _boundGuild, while the next field is the instance holding this tab's
    /// handlers; UpdateGuildSubscription always sets both to the same value.
    /// </summary>
    private PlayerGuild _boundGuild;
    private PlayerGuild _currentlySubscribedGuild;

    private GuildBuffsPurchaseGrid _purchaseGrid;

    /// <summary>
    /// Throttle for Update's guild check, in unscaled seconds.
    /// </summary>
    private float _lastInstanceCheckTime;
    /// <summary>
    /// Guards BeginActiveSession so Init and OnEnable don't both start a session; OnDisable and
    /// ForceRebind clear it.
    /// </summary>
    private bool _sessionStarted;
    /// <summary>
    /// Guild id the bag was last built for, 0 when there is no guild; Update compares against it to
    /// notice a changed id on the same instance.
    /// </summary>
    private int _lastGuildId;
    /// <summary>
    /// Set once and never reset, so the missing-sprite warning appears at most once per component.
    /// </summary>
    private bool _buffIconMissingLogged;

    public void RefreshLanguage()
    {
        // Does nothing before Init has set a content root.
        if (_contentRoot != null) RefreshBuffs();
    }

    // ---------- Lifecycle ----------

    public void Init(VisualElement contentRoot)
    {
        _contentRoot = contentRoot;
        if (_contentRoot == null) { LogWarning(nameof(Init), "Content root is missing."); return; }

        _buffsBag = QSafe<VisualElement>("buffs-bag");

        // The grid is created once and reused; calling Init again re-queries its elements and
        // re-registers its handlers.
        if (_purchaseGrid == null) _purchaseGrid = new GuildBuffsPurchaseGrid();
        _purchaseGrid.Init(_contentRoot);

        // Tab asset may already be active; start the session now if it is.
        if (isActiveAndEnabled && !_sessionStarted) BeginActiveSession();
    }

    // Resets the session so Init binds again, e.g. after the content root was replaced.
    public void ForceRebind(VisualElement contentRoot)
    {
        // Without clearing this, the Init below would not restart a session that is already
        // running.
        _sessionStarted = false;
        Init(contentRoot);
    }

    private void OnEnable()
    {
        // Before Init there is nothing to draw; Init starts the session itself if the component is
        // enabled by then.
        if (_contentRoot == null) return;
        BeginActiveSession();
    }

    private void OnDisable()
    {
        // Cleared first so the next OnEnable starts a fresh session.
        _sessionStarted = false;
        UnregisterCallbacks();
    }

    private void BeginActiveSession()
    {
        if (_sessionStarted || _contentRoot == null) return;

        // BindGuild subscribes before RegisterCallbacks, whose remove-then-add then leaves exactly
        // one bonus callback on the guild.
        BindGuild();
        RegisterCallbacks();
        RefreshBuffs();
        _sessionStarted = true;
    }

    private void Update()
    {
        // Unscaled time keeps the check running while the time scale is zero.
        if (Time.unscaledTime - _lastInstanceCheckTime < 1f) return;
        _lastInstanceCheckTime = Time.unscaledTime;

        PlayerGuild currentGuild = GetLocalPlayerGuild();
        if (currentGuild == _currentlySubscribedGuild)
        {
            // Same instance with a different id (0 for none) only rebuilds the bag; the purchase
            // grid is not refreshed on this path.
            if (_lastGuildId != (currentGuild != null ? currentGuild.PlayerGuildID : 0))
                RefreshActiveBag();
            return;
        }

        // A different instance moves all handlers over and refreshes both the bag and the grid.
        // This can run before Init, when the bag and grid are still null and their refreshes
        // return early.
        UpdateGuildSubscription(currentGuild);
        RefreshBuffs();
    }

    // Guild buff changes come through the sync list on the local player guild.
    private void RegisterCallbacks()
    {
        // Removing before adding keeps the callback single even though UpdateGuildSubscription has
        // normally attached it already.
        if (_boundGuild != null)
        {
            _boundGuild.guildBonuses.Callback -= OnGuildBonusesChanged;
            _boundGuild.guildBonuses.Callback += OnGuildBonusesChanged;
        }
    }

    private void UnregisterCallbacks()
    {
        // No tab-owned PlayerGuild event should persist past the active session.
        UpdateGuildSubscription(null);
    }

    /// <summary>
    /// The change details are ignored; RefreshBuffs also rebinds to the current local guild first.
    /// </summary>
    private void OnGuildBonusesChanged(SyncList<Guild.bonuses>.Operation op, int index, Guild.bonuses oldItem, Guild.bonuses newItem)
    {
        // Rebuild the whole bag on any change.
        RefreshBuffs();
    }

    // ---------- Refresh ----------

    private void RefreshBuffs()
    {
        BindGuild();
        RefreshActiveBag();
        RefreshPurchaseGrid();
    }

    // Populate the bag with one slot per active guild bonus. Empty state shows a muted copy.
    private void RefreshActiveBag()
    {
        if (_buffsBag == null) return;

        // The bag is cleared on every call, so its slots are rebuilt rather than updated.
        GuildUiLocalization.Clear(_buffsBag);
        _lastGuildId = _boundGuild != null ? _boundGuild.PlayerGuildID : 0;

        // The empty copy below appears only if this call added nothing and the guild has no
        // bonuses.
        GuildTownBuffView.AddOwnedBuffs(_buffsBag, _boundGuild);

        if (_boundGuild == null || _boundGuild.guildBonuses.Count == 0)
        {
            if (_buffsBag.childCount == 0)
            {
                var empty = GuildUiLocalization.Label(() => GuildUiLocalization.Localize("ui.guild.buffs.empty", "No active buffs."));
                empty.AddToClassList("buff-empty-copy");
                _buffsBag.Add(empty);
            }
            return;
        }

        // One slot per bonus entry, in sync list order.
        for (int i = 0; i < _boundGuild.guildBonuses.Count; i++)
            _buffsBag.Add(BuildBuffSlot(_boundGuild.guildBonuses[i]));
    }

    private void RefreshPurchaseGrid()
    {
        // Null until Init runs.
        if (_purchaseGrid == null) return;

        // ObjectHelper lives on the local PlayerGeneral; grid just needs it for formatting.
        ObjectHelper oh = GetObjectHelper();
        _purchaseGrid.Refresh(_boundGuild, oh);
    }

    // ---------- Slot factory ----------

    private VisualElement BuildBuffSlot(Guild.bonuses bonus)
    {
        // An ID outside the three known bonuses has no sprite name, so it gets the generic badge
        // and label.
        Guild.bonus buffType = (Guild.bonus)bonus.ID;

        var slot = new VisualElement();
        slot.AddToClassList("buff-slot-rich");
        // The tooltip repeats the label and expiry text that the slot also shows.
        slot.tooltip = ResolveTooltip(buffType, bonus.expiry_date);

        Sprite sprite = GetGuildBuffSprite(buffType);
        if (sprite != null)
        {
            var icon = new VisualElement();
            icon.AddToClassList("buff-slot__icon");
            // Children ignore picking, so the pointer lands on the slot and its tooltip shows over
            // them.
            icon.pickingMode = PickingMode.Ignore;
            icon.style.backgroundImage = new StyleBackground(sprite);
            slot.Add(icon);
        }
        else
        {
            // Defensive fallback if the sprite isn't registered in list_of_resourcesDB.
            if (!_buffIconMissingLogged)
            {
                _buffIconMissingLogged = true;
                LogWarning(nameof(BuildBuffSlot), $"buff_icon_missing bonus={(int)buffType} type={buffType} — falling back to text badge");
            }
            var badge = new Label(ResolveBadge(buffType));
            badge.AddToClassList("buff-slot__badge");
            badge.pickingMode = PickingMode.Ignore;
            slot.Add(badge);
        }

        var info = new VisualElement();
        info.AddToClassList("buff-slot__info");

        var title = new Label(ResolveLabel(buffType));
        title.AddToClassList("buff-slot__title");
        title.pickingMode = PickingMode.Ignore;

        // Built from a lambda that captures this bonus's expiry date.
        var expiry = GuildUiLocalization.Label(() => GuildUiLocalization.LocalizeFormat(
            "ui.guild.buffs.expires_on",
            "Expires on {0}",
            GuildBuffPercentageCalculator.FormatExpiryDate(bonus.expiry_date)));
        expiry.AddToClassList("buff-slot__expiry");
        expiry.pickingMode = PickingMode.Ignore;

        info.Add(title);
        info.Add(expiry);
        slot.Add(info);

        return slot;
    }

    // Looks up the buff sprite in the resource atlases.
    public static Sprite GetGuildBuffSprite(Guild.bonus buffType)
    {
        list_of_resourcesDB db = list_of_resourcesDB.instance;
        string spriteName = GuildBuffSpriteName(buffType);
        // Returns null when the resource database has no instance or the type has no sprite name.
        return db != null && spriteName != null ? db.getSpriteFromAllAtlas(spriteName) : null;
    }

    public static string GuildBuffSpriteName(Guild.bonus buffType)
    {
        switch (buffType)
        {
            case Guild.bonus.exp_player: return "guild_buff_player_exp";
            case Guild.bonus.exp_training: return "guild_buff_training_exp";
            case Guild.bonus.walking_speed: return "guild_buff_walking_speed";
            default: return null;
        }
    }

    // Fallback short code when no sprite is available.
    private string ResolveBadge(Guild.bonus bonus)
    {
        switch (bonus)
        {
            case Guild.bonus.exp_player: return GuildUiLocalization.Localize("ui.guild.buffs.short.exp_player", "EXP");
            case Guild.bonus.exp_training: return GuildUiLocalization.Localize("ui.guild.buffs.short.exp_training", "TRN");
            case Guild.bonus.walking_speed: return GuildUiLocalization.Localize("ui.guild.buffs.short.walk_spd", "SPD");
            default: return GuildUiLocalization.Localize("ui.guild.buffs.short.generic", "BUFF");
        }
    }

    private string ResolveLabel(Guild.bonus bonus)
    {
        switch (bonus)
        {
            case Guild.bonus.exp_player: return GuildUiLocalization.Localize("ui.guild.buffs.tooltip.exp_player", "Player EXP");
            case Guild.bonus.exp_training: return GuildUiLocalization.Localize("ui.guild.buffs.tooltip.exp_training", "Training EXP");
            case Guild.bonus.walking_speed: return GuildUiLocalization.Localize("ui.guild.buffs.tooltip.walk_spd", "Walking SPD");
            default: return GuildUiLocalization.Localize("ui.guild.buffs.tooltip.generic", "Guild Buff");
        }
    }

    private string ResolveTooltip(Guild.bonus bonus, long expiryDate)
    {
        string expiry = GuildBuffPercentageCalculator.FormatExpiryDate(expiryDate);
        // Uses the same expires_on key and format as the slot's expiry label.
        return $"{ResolveLabel(bonus)}\n{GuildUiLocalization.LocalizeFormat("ui.guild.buffs.expires_on", "Expires on {0}", expiry)}";
    }

    // ---------- Guild wiring ----------

    private void BindGuild()
    {
        // Passing the current guild, or null, rebinds and moves the subscriptions as needed.
        UpdateGuildSubscription(GetLocalPlayerGuild());
    }

    private PlayerGuild GetLocalPlayerGuild()
    {
        NetworkIdentity identity = NetworkClient.localPlayer;
        PlayerGeneral player = identity != null ? identity.GetComponent<PlayerGeneral>() : null;
        return player != null ? player.PlayerGuild : null;
    }

    private ObjectHelper GetObjectHelper()
    {
        NetworkIdentity identity = NetworkClient.localPlayer;
        PlayerGeneral player = identity != null ? identity.GetComponent<PlayerGeneral>() : null;
        return player != null ? player.ObjectHelper : null;
    }

    private void UpdateGuildSubscription(PlayerGuild nextGuild)
    {
        // Same instance: its handlers are already attached, so only the bound reference is set.
        if (_currentlySubscribedGuild == nextGuild)
        {
            _boundGuild = nextGuild;
            return;
        }

        if (_currentlySubscribedGuild != null)
        {
            // All three handlers come off the old guild before switching, so it no longer triggers
            // this tab.
            _currentlySubscribedGuild.guildBonuses.Callback -= OnGuildBonusesChanged;
            _currentlySubscribedGuild.TownsOverviewChanged -= RefreshActiveBag;
            _currentlySubscribedGuild.GuildUpgradeStateChanged -= RefreshPurchaseGrid;
        }

        _currentlySubscribedGuild = nextGuild;
        _boundGuild = nextGuild;

        if (_currentlySubscribedGuild != null)
        {
            _currentlySubscribedGuild.guildBonuses.Callback += OnGuildBonusesChanged;
            _currentlySubscribedGuild.TownsOverviewChanged += RefreshActiveBag;
            _currentlySubscribedGuild.GuildUpgradeStateChanged += RefreshPurchaseGrid;

            // The towns overview is requested only for the local player's guild, and only while
            // the client is active.
            if (NetworkClient.active && _currentlySubscribedGuild.isLocalPlayer)
                _currentlySubscribedGuild.CmdRequestTownsOverview();
        }
    }

    // ---------- Helpers ----------

    private T QSafe<T>(string name) where T : VisualElement
    {
        T el = _contentRoot != null ? _contentRoot.Q<T>(name) : null;
        // A missing element is logged with the scene name and returned as null, and callers check
        // for null.
        if (el == null) Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][GuildBuffsTab][QSafe] guild_panel_missing_element name=" + name);
        return el;
    }

    private void LogWarning(string methodName, string message)
    {
        Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][GuildBuffsTab][" + methodName + "] " + message);
    }
}
