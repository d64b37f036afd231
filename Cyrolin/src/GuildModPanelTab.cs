/*
 * Drives a guild moderator tab built with UI Toolkit, covering the message of the day, Discord
 * invite and webhook links, disbanding and ownership transfer. Init caches named elements under a
 * content root, applies localized text, icons and toolbar swatches, then starts a session if the
 * component is active; OnEnable and OnDisable start and end sessions, which register or remove
 * button callbacks and subscribe to the local player's PlayerGuild events. Save buttons check
 * their input and call commands on the bound guild, while clear, disband and transfer go through
 * ObjectHelper confirmation calls. A formatting toolbar wraps the selected MOTD text in rich-text
 * tags. A floating colour picker is moved under the guild panel while open and returned to its
 * place when hidden.
 */
using System;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.U2D;
using Assets.SimpleLocalization;

/// <summary>
/// One instance serves one content root at a time; calling Init again with another root first
/// detaches handlers and the colour picker from the elements cached before.
/// </summary>
public class GuildModPanelTab : MonoBehaviour
{
    /// <summary>
    /// Shared cap for toolbar wrapping, save truncation and the character counter text, so all
    /// three agree on the 2000 limit.
    /// </summary>
    private const int MOTD_MAX_LENGTH = 2000;
    /// <summary>
    /// Inserted between the tags when a toolbar button is pressed with no selection; it is then
    /// pre-selected so typing replaces it.
    /// </summary>
    private const string TOOLBAR_PLACEHOLDER = "REPLACE";

    /// <summary>
    /// Root for every element lookup; while null, RefreshLanguage and BeginActiveSession do
    /// nothing.
    /// </summary>
    private VisualElement _contentRoot;
    /// <summary>
    /// Last guild MOTD written into the input; RefreshMotdInput only overwrites the field when the
    /// guild value differs from this, so a refresh with an unchanged value keeps local edits.
    /// </summary>
    private string _lastKnownMotd = string.Empty;

    // Section 1 - MOTD
    private Label _emptyState;
    private VisualElement _modOnlyRoot;
    private Label _motdTitle;
    private Label _motdBody;
    private TextField _motdInput;
    private Label _motdCharCount;
    private Button _motdSaveBtn;

    // Section 3 - Discord
    private Label _discordTitle;
    private Label _dinviteTitle;
    private Label _dinviteBody;
    private TextField _dinviteInput;
    private Button _dinviteSaveBtn;
    private Button _dinviteClearBtn;

    private Label _dwhookTitle;
    private Label _dwhookBody;
    private TextField _dwhookInput;
    private Button _dwhookSaveBtn;
    private Button _dwhookClearBtn;

    private Label _dkillwhTitle;
    private Label _dkillwhBody;
    private TextField _dkillwhInput;
    private Button _dkillwhSaveBtn;
    private Button _dkillwhClearBtn;

    // Section 4 - Danger Zone
    private Label _dangerTitle;
    private Label _disbandBody;
    private Label _transferBody;
    private Button _disbandBtn;
    private TextField _transferInput;
    private Button _transferBtn;

    // Panel icons
    private VisualElement _motdIcon;
    private VisualElement _discordIcon;
    private VisualElement _dangerIcon;
    private VisualElement _webhookIcon;
    private VisualElement _killWebhookIcon;
    /// <summary>
    /// Static, so once any instance logs a missing modpanel icon, no later missing icon from any
    /// instance is logged.
    /// </summary>
    private static bool _modpanelIconMissingLogged;

    // Toolbar buttons
    private Button _toolbarBold;
    private Button _toolbarItalic;
    private Button _toolbarUnderline;
    private Button _toolbarStrikethrough;
    private Button _toolbarColor;
    private VisualElement _colorPicker;
    /// <summary>
    /// Where the picker sat before being moved under the guild panel; captured on the first open
    /// after a hide and cleared again by HideColorPicker.
    /// </summary>
    private VisualElement _colorPickerOriginalParent;
    private int _colorPickerOriginalIndex;
    /// <summary>
    /// Pending positioning callback, paused by HideColorPicker so it cannot show a closed picker.
    /// </summary>
    private IVisualElementScheduledItem _colorPickerSchedule;
    /// <summary>
    /// Raised on every open and every hide; a scheduled positioning call carries the value from its
    /// open and quits if it no longer matches. Example: open sets 1, hide sets 2, and the pending
    /// call holding 1 returns without showing anything.
    /// </summary>
    private int _colorPickerGeneration;
    private bool _colorPickerOpen;

    // Preset colors for picker: 12 swatches
    private static readonly (string Name, string Hex)[] PresetColors = new[]
    {
        ("White",      "FFFFFF"),
        ("Light Gray", "BBBBBB"),
        ("Gold",       "C89632"),
        ("Yellow",     "FFD700"),
        ("Orange",     "FF8C19"),
        ("Red",        "FF4444"),
        ("Green",      "18CE00"),
        ("Cyan",       "00D4FF"),
        ("Blue",       "197FFF"),
        ("Purple",     "AC49EF"),
        ("Pink",       "FF69B4"),
        ("Dark Red",   "8B0000"),
    };

    /// <summary>
    /// Guild the save handlers send commands to; it is the same as _subscribedGuild after each
    /// UpdateGuildSubscription.
    /// </summary>
    private PlayerGuild _boundGuild;
    /// <summary>
    /// Guild whose events this tab is currently subscribed to; tracked apart so the handlers can be
    /// removed from exactly that object.
    /// </summary>
    private PlayerGuild _subscribedGuild;
    /// <summary>
    /// Cached local player component, filled by GetLocalPlayerGuild or GetObjectHelper and read by
    /// Warn to reach the notification handler.
    /// </summary>
    private PlayerGeneral _playerGeneral;
    /// <summary>
    /// Set once BeginActiveSession has registered callbacks, so Init followed by OnEnable cannot
    /// register twice.
    /// </summary>
    private bool _sessionStarted;

    public void RefreshLanguage()
    {
        // Does nothing before Init has supplied a root, because there are no cached elements to
        // relabel.
        if (_contentRoot == null)
            return;

        ApplyLocalization();
        ApplyPlaceholders();
        RefreshToolbarText();
    }

    public void Init(VisualElement contentRoot)
    {
        // These two calls run before the new root is cached, so they act on the old picker and
        // buttons: the picker goes back to its old parent and old handlers are removed before the
        // references are replaced.
        HideColorPicker();
        UnregisterCallbacks();
        _sessionStarted = false;

        _contentRoot = contentRoot;
        if (_contentRoot == null)
        {
            LogWarning(nameof(Init), "Content root is missing.");
            return;
        }

        // Caching must come first: localization, placeholders, icons and the toolbar all read the
        // cached fields.
        CacheElements();
        ApplyLocalization();
        ApplyPlaceholders();
        RefreshToolbarText();
        ApplyModpanelIcons();
        InitToolbar();
        // When the component is inactive, the session starts later from OnEnable instead.
        if (isActiveAndEnabled)
            BeginActiveSession();
    }

    public void ForceRebind(VisualElement contentRoot)
    {
        // Clearing the flag lets Init start a fresh session with the new root even if one was
        // running.
        _sessionStarted = false;
        Init(contentRoot);
    }

    void OnEnable()
    {
        // Before the first Init there is no root, so enabling the component alone starts nothing.
        if (_contentRoot != null)
            BeginActiveSession();
    }

    void OnDisable()
    {
        // Closes the picker and drops its pending positioning callback before handlers are
        // removed, then passing null unsubscribes from the guild's events.
        HideColorPicker();
        _sessionStarted = false;
        UnregisterCallbacks();
        UpdateGuildSubscription(null);
    }

    private void BeginActiveSession()
    {
        // Both Init and OnEnable can reach here in one activation; the flag and the root check
        // make the second call a no-op.
        if (_sessionStarted || _contentRoot == null)
            return;

        // Callbacks are registered before the guild is bound so the buttons work as soon as the
        // guild data is shown.
        RegisterCallbacks();
        BindGuild();
        // Also called inside UpdateGuildSubscription when the guild changes; this call covers the
        // case where the same guild is still bound.
        RefreshMotdInput();
        _sessionStarted = true;
    }

    /// <summary>
    /// Required elements go through QSafe, which logs each missing name; icons, toolbar buttons and
    /// the picker use plain Q, so their absence is not logged.
    /// </summary>
    private void CacheElements()
    {
        _emptyState = QSafe<Label>("modpanel-empty-state");
        _modOnlyRoot = QSafe<VisualElement>("mod-only-root");

        _motdTitle = QSafe<Label>("modpanel-section-motd-title");
        _motdBody = QSafe<Label>("modpanel-section-motd-body");
        var newMotdInput = QSafe<TextField>("modpanel-motd-input");
        // A different input element means the old last-known value no longer describes what is
        // shown, so it is cleared to null; the next RefreshMotdInput then sees any guild value,
        // even an empty one, as new and writes it in.
        if (_motdInput != newMotdInput)
            _lastKnownMotd = null;
        _motdInput = newMotdInput;
        _motdCharCount = QSafe<Label>("modpanel-motd-charcount");
        _motdSaveBtn = QSafe<Button>("modpanel-motd-save-btn");

        _discordTitle = QSafe<Label>("modpanel-section-discord-title");
        _dinviteTitle = QSafe<Label>("modpanel-section-dinvite-title");
        _dinviteBody = QSafe<Label>("modpanel-section-dinvite-body");
        _dinviteInput = QSafe<TextField>("modpanel-dinvite-input");
        _dinviteSaveBtn = QSafe<Button>("modpanel-dinvite-save-btn");
        _dinviteClearBtn = QSafe<Button>("modpanel-dinvite-clear-btn");

        _dwhookTitle = QSafe<Label>("modpanel-section-dwhook-title");
        _dwhookBody = QSafe<Label>("modpanel-section-dwhook-body");
        _dwhookInput = QSafe<TextField>("modpanel-dwhook-input");
        _dwhookSaveBtn = QSafe<Button>("modpanel-dwhook-save-btn");
        _dwhookClearBtn = QSafe<Button>("modpanel-dwhook-clear-btn");

        _dkillwhTitle = QSafe<Label>("modpanel-section-dkillwh-title");
        _dkillwhBody = QSafe<Label>("modpanel-section-dkillwh-body");
        _dkillwhInput = QSafe<TextField>("modpanel-dkillwh-input");
        _dkillwhSaveBtn = QSafe<Button>("modpanel-dkillwh-save-btn");
        _dkillwhClearBtn = QSafe<Button>("modpanel-dkillwh-clear-btn");

        _dangerTitle = QSafe<Label>("modpanel-section-danger-title");
        _disbandBody = QSafe<Label>("modpanel-disband-body");
        _transferBody = QSafe<Label>("modpanel-transfer-body");
        _disbandBtn = QSafe<Button>("modpanel-disband-btn");
        _transferInput = QSafe<TextField>("modpanel-transfer-input");
        _transferBtn = QSafe<Button>("modpanel-transfer-btn");

        _motdIcon = _contentRoot?.Q<VisualElement>("modpanel-section-motd-icon");
        _discordIcon = _contentRoot?.Q<VisualElement>("modpanel-section-discord-icon");
        _dangerIcon = _contentRoot?.Q<VisualElement>("modpanel-section-danger-icon");
        _webhookIcon = _contentRoot?.Q<VisualElement>("modpanel-section-webhook-icon");
        _killWebhookIcon = _contentRoot?.Q<VisualElement>("modpanel-section-kill-webhook-icon");

        _toolbarBold = _contentRoot?.Q<Button>("modpanel-toolbar-bold");
        _toolbarItalic = _contentRoot?.Q<Button>("modpanel-toolbar-italic");
        _toolbarUnderline = _contentRoot?.Q<Button>("modpanel-toolbar-underline");
        _toolbarStrikethrough = _contentRoot?.Q<Button>("modpanel-toolbar-strikethrough");
        _toolbarColor = _contentRoot?.Q<Button>("modpanel-toolbar-color");
        _colorPicker = _contentRoot?.Q<VisualElement>("modpanel-color-picker");
    }

    /// <summary>
    /// Each SetText call passes a localization key and an English fallback for one cached element;
    /// null elements are passed as they are.
    /// </summary>
    private void ApplyLocalization()
    {
        // Section 1 - MOTD
        GuildUiLocalization.SetText(_emptyState, "ui.guild.modpanel.empty", "Moderator tools appear here when you have the permission.");
        GuildUiLocalization.SetText(_motdTitle, "ui.guild.modpanel.section.motd", "Message of the Day");
        GuildUiLocalization.SetText(_motdBody, "ui.guild.modpanel.section.motd.body", "Edit the in-game guild message of the day.");
        GuildUiLocalization.SetText(_motdSaveBtn, "ui.guild.actions.btn.savemotd", "Save MOTD");

        // Section 3 - Discord invite
        GuildUiLocalization.SetText(_discordTitle, "ui.guild.modpanel.section.discord", "Discord");
        GuildUiLocalization.SetText(_dinviteTitle, "ui.guild.modpanel.section.dinvite", "Discord Invite");
        GuildUiLocalization.SetText(_dinviteBody, "ui.guild.actions.dinvite.body", "Public Discord server invite link shared with guild members. Anyone with this link can join your guild's Discord server.");
        GuildUiLocalization.SetText(_dinviteSaveBtn, "ui.guild.actions.btn.savediscord", "Save Invite");
        GuildUiLocalization.SetText(_dinviteClearBtn, "ui.guild.actions.dinvite.clear.btn", "Clear Invite");

        // Section 4 - Webhook
        GuildUiLocalization.SetText(_dwhookTitle, "ui.guild.modpanel.section.dwhook", "Guild Logs Webhook");
        GuildUiLocalization.SetText(_dwhookBody, "ui.guild.actions.dwhook.body", "Posts all guild log events (joins, donations, achievements, promotions, MOTD changes, etc.) to this Discord channel. PvP kills go to the kill-log webhook below if configured.");
        GuildUiLocalization.SetText(_dwhookSaveBtn, "ui.guild.actions.dwhook.save.btn", "Save Webhook");
        GuildUiLocalization.SetText(_dwhookClearBtn, "ui.guild.actions.dwhook.clear.btn", "Clear Webhook");

        // Kill webhook
        GuildUiLocalization.SetText(_dkillwhTitle, "ui.guild.modpanel.section.dkillwh", "Kill-log Webhook");
        GuildUiLocalization.SetText(_dkillwhBody, "ui.guild.actions.dkillwh.body", "Receives only PvP kill events. If empty, kills go to the main webhook above.");
        GuildUiLocalization.SetText(_dkillwhSaveBtn, "ui.guild.actions.dkillwh.save.btn", "Save Webhook");
        GuildUiLocalization.SetText(_dkillwhClearBtn, "ui.guild.actions.dkillwh.clear.btn", "Clear Webhook");

        // Section 5 - Danger Zone
        GuildUiLocalization.SetText(_dangerTitle, "ui.guild.modpanel.section.danger", "Danger Zone");
        GuildUiLocalization.SetText(_transferBody, "ui.guild.transfer.body", "Give the guild to another member. You will leave the guild.");
        GuildUiLocalization.SetText(_disbandBtn, "ui.guild.disband.btn", "Disband Guild");
        GuildUiLocalization.SetText(_transferBtn, "ui.guild.transfer.btn", "Transfer Ownership");
        // The disband text and enabled state depend on the member count, so they are refreshed
        // with the rest of the text.
        RefreshDisbandState();
    }

    private bool DisbandBlockedByMembers
    {
        // No bound guild counts as not blocked; with two or more members disband is blocked.
        // Example: PlayerGuildMembers of 1 enables the button, 3 disables it.
        get { return _boundGuild != null && _boundGuild.PlayerGuildMembers > 1; }
    }

    private void RefreshDisbandState()
    {
        // Disabled while other members remain; OnDisbandClicked repeats the same check.
        _disbandBtn?.SetEnabled(!DisbandBlockedByMembers);
        // The body text is given as a lambda, so the member check picks the blocked message or the
        // normal disband warning when the lambda runs.
        GuildUiLocalization.Bind(_disbandBody, () =>
            DisbandBlockedByMembers
                ? GuildUiLocalization.Localize("ui.guild.disband.blocked.members", "Remove all other members before you disband the guild. Or transfer ownership to a member.")
                : GuildUiLocalization.Localize("ui.guild.disband.body", "Permanently deletes the guild. Members, bank gold and gems, buffs and totems are lost."));
    }

    /// <summary>
    /// Looks the buttons up again by name instead of using the cached toolbar fields; the three
    /// arrays are matched by index, so entries must stay in the same order.
    /// </summary>
    private void RefreshToolbarText()
    {
        var names = new[] { "modpanel-toolbar-bold", "modpanel-toolbar-italic",
            "modpanel-toolbar-underline", "modpanel-toolbar-strikethrough", "modpanel-toolbar-color" };
        var keys = new[] { "bold", "italic", "underline", "strikethrough", "color" };
        var defaults = new[] { "Bold", "Italic", "Underline", "Strikethrough", "Text color" };
        for (var i = 0; i < names.Length; i++)
        {
            // A missing button is skipped, so no tooltip is set and nothing is logged.
            var btn = _contentRoot?.Q<Button>(names[i]);
            if (btn != null)
                btn.tooltip = GuildUiLocalization.Localize("ui.guild.modpanel.toolbar." + keys[i], defaults[i]);
        }
    }

    private void ApplyPlaceholders()
    {
        GuildUiLocalization.SetPlaceholder(_motdInput, "ui.guild.actions.motd.placeholder", "Type the new message of the day...");
        GuildUiLocalization.SetPlaceholder(_dinviteInput, "ui.guild.actions.discord.placeholder", "Discord invite URL...");
        GuildUiLocalization.SetPlaceholder(_dwhookInput, "ui.guild.actions.dwhook.placeholder", "Discord webhook URL...");
        GuildUiLocalization.SetPlaceholder(_dkillwhInput, "ui.guild.actions.dkillwh.placeholder", "Kill-log webhook URL...");
        GuildUiLocalization.SetPlaceholder(_transferInput, "ui.guild.transfer.input.placeholder", "New owner name...");
    }

    /// <summary>
    /// Null buttons are ignored, so callers need not check elements that QSafe could not find.
    /// </summary>
    private void Sub(Button btn, Action h, bool add)
    {
        if (btn == null) return;
        if (add) btn.clicked += h; else btn.clicked -= h;
    }

    /// <summary>
    /// Removing before adding leaves one subscription of the handler, provided it was subscribed at
    /// most once before.
    /// </summary>
    private void SubIdempotent(Button btn, Action h) { Sub(btn, h, false); Sub(btn, h, true); }

    private void RegisterCallbacks()
    {
        SubIdempotent(_motdSaveBtn, OnSaveMotdClicked);
        SubIdempotent(_dinviteSaveBtn, OnSaveDinviteClicked);
        SubIdempotent(_dinviteClearBtn, OnClearDinviteClicked);
        SubIdempotent(_dwhookSaveBtn, OnSaveDwhookClicked);
        SubIdempotent(_dwhookClearBtn, OnClearDwhookClicked);
        SubIdempotent(_dkillwhSaveBtn, OnSaveDkillwhClicked);
        SubIdempotent(_dkillwhClearBtn, OnClearDkillwhClicked);
        SubIdempotent(_disbandBtn, OnDisbandClicked);
        SubIdempotent(_transferBtn, OnTransferClicked);

        // The value-changed handler is removed before being added again, so repeated sessions do
        // not stack counter updates.
        if (_motdInput != null)
        {
            _motdInput.UnregisterValueChangedCallback(OnMotdTextChanged);
            _motdInput.RegisterValueChangedCallback(OnMotdTextChanged);
        }
        // Registered in the trickle-down phase, so OnMotdKeyDown sees key presses before the text
        // field itself handles them.
        _motdInput?.RegisterCallback<KeyDownEvent>(OnMotdKeyDown, TrickleDown.TrickleDown);

        SubIdempotent(_toolbarBold, OnToolbarBoldClicked);
        SubIdempotent(_toolbarItalic, OnToolbarItalicClicked);
        SubIdempotent(_toolbarUnderline, OnToolbarUnderlineClicked);
        SubIdempotent(_toolbarStrikethrough, OnToolbarStrikethroughClicked);
        SubIdempotent(_toolbarColor, OnColorButtonClicked);

        // Outside-click dismissal needs the panel root, which exists only once the MOTD input is
        // attached to a panel.
        RegisterOutsideClickDismiss();
    }

    /// <summary>
    /// Mirrors RegisterCallbacks, and also removes the one-shot attach handler in case the input
    /// never became attached.
    /// </summary>
    private void UnregisterCallbacks()
    {
        Sub(_motdSaveBtn, OnSaveMotdClicked, false);
        Sub(_dinviteSaveBtn, OnSaveDinviteClicked, false);
        Sub(_dinviteClearBtn, OnClearDinviteClicked, false);
        Sub(_dwhookSaveBtn, OnSaveDwhookClicked, false);
        Sub(_dwhookClearBtn, OnClearDwhookClicked, false);
        Sub(_dkillwhSaveBtn, OnSaveDkillwhClicked, false);
        Sub(_dkillwhClearBtn, OnClearDkillwhClicked, false);
        Sub(_disbandBtn, OnDisbandClicked, false);
        Sub(_transferBtn, OnTransferClicked, false);
        if (_motdInput != null) _motdInput.UnregisterValueChangedCallback(OnMotdTextChanged);
        _motdInput?.UnregisterCallback<KeyDownEvent>(OnMotdKeyDown, TrickleDown.TrickleDown);
        Sub(_toolbarBold, OnToolbarBoldClicked, false);
        Sub(_toolbarItalic, OnToolbarItalicClicked, false);
        Sub(_toolbarUnderline, OnToolbarUnderlineClicked, false);
        Sub(_toolbarStrikethrough, OnToolbarStrikethroughClicked, false);
        Sub(_toolbarColor, OnColorButtonClicked, false);
        UnregisterOutsideClickDismiss();
        if (_motdInput != null) _motdInput.UnregisterCallback<AttachToPanelEvent>(OnMotdInputAttached);
    }

    private void RegisterOutsideClickDismiss()
    {
        // The MOTD input is only used as a way to reach the panel's visual tree; without that
        // input no outside-click handling is set up.
        var panelRoot = _motdInput?.panel?.visualTree;
        if (panelRoot != null)
        {
            // Remove then add, so a second session does not leave two pointer handlers on the
            // shared panel root.
            panelRoot.UnregisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
            panelRoot.RegisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
        }
        else if (_motdInput != null)
        {
            // Not yet in a panel: the pointer handler is deferred until the input's
            // AttachToPanelEvent fires.
            _motdInput.UnregisterCallback<AttachToPanelEvent>(OnMotdInputAttached);
            _motdInput.RegisterCallback<AttachToPanelEvent>(OnMotdInputAttached);
        }
    }

    private void UnregisterOutsideClickDismiss()
    {
        // If the input has already left its panel, the root cannot be reached and its handler is
        // not removed here.
        var panelRoot = _motdInput?.panel?.visualTree;
        if (panelRoot != null)
            panelRoot.UnregisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
    }

    private void OnMotdInputAttached(AttachToPanelEvent evt)
    {
        // Removes itself first, so the attach handler runs at most once per registration.
        _motdInput.UnregisterCallback<AttachToPanelEvent>(OnMotdInputAttached);
        var panelRoot = _motdInput?.panel?.visualTree;
        if (panelRoot == null)
            return;

        panelRoot.UnregisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
        panelRoot.RegisterCallback<PointerDownEvent>(OnRootPointerDown, TrickleDown.TrickleDown);
    }

    private void ApplyModpanelIcons()
    {
        AssignModpanelIcon(_motdIcon, "guild_modpanel_motd");
        AssignModpanelIcon(_discordIcon, "guild_modpanel_discord");
        AssignModpanelIcon(_webhookIcon, "guild_modpanel_webhook");
        // The kill-log icon reuses the guild logs sprite.
        AssignModpanelIcon(_killWebhookIcon, "guild_v3_logs");
        AssignModpanelIcon(_dangerIcon, "guild_modpanel_warning");
    }

    private void AssignModpanelIcon(VisualElement slot, string spriteName)
    {
        // Missing icon slots are skipped silently.
        if (slot == null)
            return;

        // With no resource database the slot is cleared, and one warning is logged per process for
        // all missing icons.
        list_of_resourcesDB db = list_of_resourcesDB.instance;
        if (db == null)
        {
            AtlasIcon.Set(slot, null, true);
            if (!_modpanelIconMissingLogged)
            {
                _modpanelIconMissingLogged = true;
                Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][" + nameof(GuildModPanelTab) + "][" + nameof(AssignModpanelIcon) + "] modpanel_icon_missing name=" + spriteName + " reason=db_null");
            }
            return;
        }

        // Only the Discord icon is looked up in the cached UI2 atlas; every other name is searched
        // across all atlases.
        Sprite sprite = spriteName == "guild_modpanel_discord"
            ? db.getCachedSpriteFromUi2Atlas(spriteName)
            : db.getSpriteFromAllAtlas(spriteName);
        // A sprite that cannot be found clears the slot, so the icon shows empty rather than a
        // stale sprite.
        if (sprite == null)
        {
            AtlasIcon.Set(slot, null, true);
            if (!_modpanelIconMissingLogged)
            {
                _modpanelIconMissingLogged = true;
                Debug.LogWarning("[WARNING][" + gameObject.scene.name + "][" + nameof(GuildModPanelTab) + "][" + nameof(AssignModpanelIcon) + "] modpanel_icon_missing name=" + spriteName);
            }
            return;
        }

        AtlasIcon.Set(slot, sprite, true);
    }

    // -------------------------------------------------------------------------
    // Section 2 – Toolbar
    // -------------------------------------------------------------------------

    private void InitToolbar()
    {
        // Swatches are matched to PresetColors by the name suffix, so swatch i shows and inserts
        // entry i; with 12 entries that is modpanel-color-swatch-0 to modpanel-color-swatch-11,
        // and a missing swatch is skipped.
        if (_colorPicker == null) return;

        // Populate preset swatch backgrounds from stored hex values
        for (int i = 0; i < PresetColors.Length; i++)
        {
            var swatch = _colorPicker.Q<VisualElement>($"modpanel-color-swatch-{i}");
            // The stored hex has no leading hash, so one is added for parsing; if parsing fails
            // the swatch keeps its stylesheet background but still gets the click handler.
            if (swatch != null && ColorUtility.TryParseHtmlString("#" + PresetColors[i].Hex, out Color c))
                swatch.style.backgroundColor = new StyleColor(c);

            // Register on every swatch directly, unregister first to avoid accumulation
            if (swatch != null)
            {
                // Init can run many times on the same elements, so the handler is removed before
                // being added to keep one per swatch.
                swatch.UnregisterCallback<ClickEvent>(OnColorSwatchClicked, TrickleDown.NoTrickleDown);
                swatch.RegisterCallback<ClickEvent>(OnColorSwatchClicked, TrickleDown.NoTrickleDown);
            }
        }
    }

    /// <summary>Swatch picked → wrap selection in a color tag and close picker.</summary>
    private void OnColorSwatchClicked(ClickEvent evt)
    {
        // Ignores clicks while the picker is closed or the component is inactive, since a hidden
        // swatch could still receive events.
        if (!_colorPickerOpen || !isActiveAndEnabled || _colorPicker == null)
            return;

        // currentTarget is the swatch the handler sits on, even when the click landed on a child
        // of it.
        var swatch = evt.currentTarget as VisualElement;
        if (swatch == null || !_colorPicker.Contains(swatch))
            return;

        if (!swatch.name.StartsWith("modpanel-color-swatch-"))
            return;

        // The index comes from the element name. Example: modpanel-color-swatch-3 gives 3, which
        // selects Yellow and inserts the FFD700 colour tag.
        if (!int.TryParse(swatch.name.Substring("modpanel-color-swatch-".Length), out int idx))
            return;

        // A swatch with a number beyond the table is ignored instead of throwing.
        if (idx < 0 || idx >= PresetColors.Length)
            return;

        // Wrapping happens before hiding; if the length cap rejects the wrap, the picker still
        // closes.
        WrapMotdSelection($"<color=#{PresetColors[idx].Hex}>", "</color>");
        HideColorPicker();
    }

    /// <summary>Wraps the selected text in &lt;b&gt; tags.</summary>
    private void OnToolbarBoldClicked() => WrapMotdSelection("<b>", "</b>");

    /// <summary>Wraps the selected text in &lt;i&gt; tags.</summary>
    private void OnToolbarItalicClicked() => WrapMotdSelection("<i>", "</i>");

    /// <summary>Wraps the selected text in &lt;u&gt; tags.</summary>
    private void OnToolbarUnderlineClicked() => WrapMotdSelection("<u>", "</u>");

    /// <summary>Wraps the selected text in &lt;s&gt; tags (strikethrough).</summary>
    private void OnToolbarStrikethroughClicked() => WrapMotdSelection("<s>", "</s>");

    /// <summary>Toggle the inline color picker panel.</summary>
    private void OnColorButtonClicked()
    {
        // Acts as a toggle: a second click on the colour button closes the picker.
        if (_colorPicker == null || !isActiveAndEnabled)
            return;

        if (_colorPickerOpen)
        {
            HideColorPicker();
            return;
        }

        // A picker not in any hierarchy has no place to return to, so it is not opened.
        if (_colorPicker.parent == null)
            return;

        // The original slot is stored only if not already known, so a reopen while it sits under
        // the panel root does not record the panel root as home.
        if (_colorPickerOriginalParent == null)
        {
            _colorPickerOriginalParent = _colorPicker.parent;
            _colorPickerOriginalIndex = _colorPickerOriginalParent.IndexOf(_colorPicker);
        }

        VisualElement panelRoot = _contentRoot;
        // Climbs to the ancestor named guild-panel; if none exists the loop stops at the topmost
        // ancestor, which becomes the host.
        while (panelRoot != null && panelRoot.name != "guild-panel" && panelRoot.parent != null)
        {
            panelRoot = panelRoot.parent;
        }

        if (panelRoot == null)
            return;

        // Reparenting with absolute position lets the picker float above the toolbar instead of
        // taking space in the layout flow.
        if (_colorPicker.parent != panelRoot)
        {
            _colorPicker.RemoveFromHierarchy();
            panelRoot.Add(_colorPicker);
            _colorPicker.style.position = Position.Absolute;
        }

        _colorPickerOpen = true;
        // Captured in the closure so a positioning call from an earlier open is ignored.
        int generation = ++_colorPickerGeneration;

        // Deferred to a scheduler tick because the button and picker bounds used for placement are
        // read from layout.
        _colorPickerSchedule = _colorPicker.schedule.Execute(() =>
        {
            PositionAndShowColorPicker(panelRoot, generation);
        });
    }

    private void PositionAndShowColorPicker(VisualElement panelRoot, int generation)
    {
        // Quits when the picker was hidden or reopened since scheduling, or the component went
        // inactive.
        if (generation != _colorPickerGeneration || !_colorPickerOpen || !isActiveAndEnabled)
            return;

        _colorPickerSchedule = null;
        if (_colorPicker == null || _toolbarColor == null || panelRoot == null)
            return;

        Rect colorBtnWorld = _toolbarColor.worldBound;
        // A button narrower than one pixel has no resolved layout yet, so the call retries after
        // 16 milliseconds.
        if (colorBtnWorld.width < 1f)
        {
            _colorPickerSchedule = _colorPicker.schedule.Execute(() =>
            {
                PositionAndShowColorPicker(panelRoot, generation);
            });
            _colorPickerSchedule.ExecuteLater(16);
            return;
        }

        // Shown as flex but invisible, so layout gives the picker a real size without a visible
        // jump.
        _colorPicker.style.visibility = Visibility.Hidden;
        _colorPicker.style.display = DisplayStyle.Flex;

        float pickerWidth = _colorPicker.layout.width;
        float pickerHeight = _colorPicker.layout.height;
        // Size still zero until the next layout pass, so the call is retried on the next tick.
        if (pickerWidth < 1f || pickerHeight < 1f)
        {
            _colorPickerSchedule = _colorPicker.schedule.Execute(() =>
            {
                PositionAndShowColorPicker(panelRoot, generation);
            });
            return;
        }

        var panelLayout = panelRoot.layout;
        // Both button edges are converted into the host's local space so the picker can be placed
        // beneath or above it.
        Vector2 below = panelRoot.WorldToLocal(new Vector2(colorBtnWorld.x, colorBtnWorld.y + colorBtnWorld.height));
        Vector2 above = panelRoot.WorldToLocal(new Vector2(colorBtnWorld.x, colorBtnWorld.y));
        float border = panelRoot.resolvedStyle.borderLeftWidth;
        // Opens below the button when it fits inside the host's height minus the left border
        // width, else above. Example: host height 600, border 2, below.y 500 and picker height 120
        // give 620, which exceeds 598, so top becomes above.y minus 120.
        float desiredTop = below.y + pickerHeight <= panelLayout.height - border
            ? below.y
            : above.y - pickerHeight;

        // The outer Max keeps the upper clamp bound at or above the border when the picker is
        // wider than the host. Example: host width 300, picker 320 and border 2 give an upper
        // bound of max(2, -22) = 2, so left is pinned to 2.
        _colorPicker.style.left = Mathf.Clamp(below.x, border, Mathf.Max(border, panelLayout.width - pickerWidth - border));
        _colorPicker.style.top = Mathf.Clamp(desiredTop, border, Mathf.Max(border, panelLayout.height - pickerHeight - border));
        _colorPicker.style.visibility = Visibility.Visible;
    }

    /// <summary>Hide the color picker panel and return it to its original place.</summary>
    public void HideColorPicker()
    {
        // State is cleared before the null check, so a pending callback is invalidated even when
        // there is no picker element.
        _colorPickerOpen = false;
        _colorPickerGeneration++;
        _colorPickerSchedule?.Pause();
        _colorPickerSchedule = null;
        if (_colorPicker == null)
            return;

        // Hidden before moving back so it never shows in its home slot.
        _colorPicker.style.display = DisplayStyle.None;

        if (_colorPickerOriginalParent != null && _colorPicker.parent != _colorPickerOriginalParent)
        {
            _colorPicker.RemoveFromHierarchy();
            // The stored index is clamped because the parent's child count may have dropped while
            // the picker was away.
            int insertIndex = Mathf.Clamp(_colorPickerOriginalIndex, 0, _colorPickerOriginalParent.childCount);
            _colorPickerOriginalParent.Insert(insertIndex, _colorPicker);
        }

        // Clearing the inline values lets the stylesheet's position, offsets and visibility apply
        // again.
        _colorPicker.style.position = StyleKeyword.Null;
        _colorPicker.style.left = StyleKeyword.Null;
        _colorPicker.style.top = StyleKeyword.Null;
        _colorPicker.style.visibility = StyleKeyword.Null;

        // Forgetting the home slot makes the next open record its current parent afresh.
        _colorPickerOriginalParent = null;
        _colorPickerOriginalIndex = 0;
    }

    /// <summary>
    /// Runs in the trickle-down phase on the panel root, so it sees every pointer press in the
    /// panel before the target does.
    /// </summary>
    private void OnRootPointerDown(PointerDownEvent evt)
    {
        if (_colorPicker == null || !_colorPickerOpen)
            return;

        // Compared with worldBound, so both rectangles and the pointer are in panel world space.
        Vector2 worldPos = evt.position;

        // If pointer landed inside the color picker panel → keep it open.
        if (_colorPicker.worldBound.Contains(worldPos))
            return;

        // If pointer landed on the picker toggle button → keep it open
        // (the button's own clicked handler will toggle it).
        if (_toolbarColor != null)
        {
            // Presses on the colour button are left to its clicked handler; closing here too would
            // make that handler reopen the picker.
            if (_toolbarColor.worldBound.Contains(worldPos))
                return;
        }

        HideColorPicker();
    }

    private void WrapMotdSelection(string openTag, string closeTag)
    {
        if (_motdInput == null)
            return;

        // The selection may run either way, so cursor and anchor are ordered into start and end
        // before slicing.
        string text = _motdInput.value ?? string.Empty;
        int cursor = _motdInput.textSelection.cursorIndex;
        int anchor = _motdInput.textSelection.selectIndex;
        int start = Math.Min(cursor, anchor);
        int end = Math.Max(cursor, anchor);

        // Both ends are clamped into the text length so Substring cannot throw on stale selection
        // indices.
        start = Math.Max(0, Math.Min(start, text.Length));
        end = Math.Max(0, Math.Min(end, text.Length));

        bool hadSelection = end > start;
        string inner = hadSelection ? text.Substring(start, end - start) : TOOLBAR_PLACEHOLDER;
        string inserted = openTag + inner + closeTag;
        // Example: Hello world with world selected (6 to 11) and bold gives Hello <b>world</b>;
        // with no selection at 5 it gives Hello<b>REPLACE</b> world.
        string candidate = text.Substring(0, start) + inserted + text.Substring(end);

        // The check is on the full result, so a wrap that would pass 2000 characters is refused
        // and the text is left unchanged.
        if (candidate.Length > MOTD_MAX_LENGTH)
        {
            Warn(LocalizationManager.Localize("ui.guild.modpanel.toolbar.cap_exceeded"), true);
            return;
        }

        if (hadSelection)
        {
            // Cursor lands after the closing tag so the rest of the line keeps its styling.
            int newCursor = start + inserted.Length;
            // For the first example the cursor goes to 6 plus 12, which is 18, the end of the
            // closing tag.
            ApplyWrappedCandidate(candidate, newCursor, 0, 0, hadSelection: true);
        }
        else
        {
            // No selection: drop placeholder text inside the tags and pre-select it so the
            // user can immediately type to replace it.
            ApplyWrappedCandidate(candidate, start, openTag.Length, TOOLBAR_PLACEHOLDER.Length, hadSelection: false);
        }
    }

    /// <summary>
    /// Shared apply path: writes the new value, restores selection, refreshes the
    /// character counter, and refocuses the input so the user can keep editing.
    /// </summary>
    private void ApplyWrappedCandidate(string candidate, int selStart, int openTagLen, int innerLen, bool hadSelection)
    {
        // Writing without notify skips OnMotdTextChanged, so the counter is updated by hand below.
        _motdInput.SetValueWithoutNotify(candidate);

        // With a selection, cursor and anchor are equal, leaving a caret with nothing selected.
        if (hadSelection)
        {
            _motdInput.textSelection.cursorIndex = selStart;
            _motdInput.textSelection.selectIndex = selStart;
        }
        else
        {
            // Selects just the placeholder. Example: start 5 with a three-character open tag
            // selects 8 to 15, the seven placeholder characters.
            int innerStart = selStart + openTagLen;
            int innerEnd = innerStart + innerLen;
            _motdInput.textSelection.cursorIndex = innerStart;
            _motdInput.textSelection.selectIndex = innerEnd;
        }

        if (_motdCharCount != null)
            _motdCharCount.text = $"{candidate.Length}/{MOTD_MAX_LENGTH}";

        // Focus goes back to the input, so the user can keep typing after pressing a toolbar
        // button.
        _motdInput.Focus();
    }

    private void OnSaveMotdClicked()
    {
        // No bound guild means there is nothing to send to, so the click is dropped silently.
        if (_boundGuild == null) return;
        // The text passes through Truncate with the 2000 cap before being sent.
        string value = GuildActionsCommands.Truncate(_motdInput?.value ?? string.Empty, MOTD_MAX_LENGTH);
        Debug.Log($"[INFO][{gameObject.scene.name}][{nameof(GuildModPanelTab)}][{nameof(OnSaveMotdClicked)}] guild_action_fired event=save_motd len={value.Length}");
        // Only the local confirmation is shown here; the field is not refreshed from the guild at
        // this point.
        _boundGuild.CmdSaveMotd(value);
        Warn(LocalizationManager.Localize("ui.request.sent.now"));
    }
    private void OnMotdKeyDown(KeyDownEvent evt)
    {
        // Enter saves only when GuildEnterKey.Handle reports it and the save button is enabled in
        // its hierarchy, so a disabled button also blocks the key path.
        if (GuildEnterKey.Handle(evt, true) && _motdSaveBtn != null && _motdSaveBtn.enabledInHierarchy)
            OnSaveMotdClicked();
    }

    private void OnMotdTextChanged(ChangeEvent<string> evt)
    {
        // Counts characters of the raw value, including markup tags.
        if (_motdCharCount == null) return;
        _motdCharCount.text = $"{evt.newValue?.Length ?? 0}/{MOTD_MAX_LENGTH}";
    }

    private void OnSaveDinviteClicked()
    {
        // Same order as the other save handlers: guild check, validation, log, command, then
        // confirmation.
        if (_boundGuild == null) return;
        string value = _dinviteInput?.value ?? string.Empty;
        // Empty or whitespace-only input skips validation and is sent as it is; any other value
        // must pass IsValidDiscordInvite.
        if (!string.IsNullOrWhiteSpace(value) && !GuildActionsCommands.IsValidDiscordInvite(value))
        {
            Warn(LocalizationManager.Localize("ui.discord.syntax.error"), true);
            return;
        }
        Debug.Log($"[INFO][{gameObject.scene.name}][{nameof(GuildModPanelTab)}][{nameof(OnSaveDinviteClicked)}] guild_action_fired event=save_discord_invite");
        // The field is not reset after sending; RefreshDinviteInput later writes the guild's value
        // when the invite change event arrives.
        _boundGuild.CmdSaveDinvite(value);
        Warn(LocalizationManager.Localize("ui.request.sent.now"));
    }

    /// <summary>
    /// Clearing needs no bound guild; it hands over to the ObjectHelper confirmation and the
    /// helper's result decides what follows.
    /// </summary>
    private void OnClearDinviteClicked()
    {
        var helper = GetObjectHelper();
        if (helper == null) return;
        Debug.Log($"[INFO][{gameObject.scene.name}][{nameof(GuildModPanelTab)}][{nameof(OnClearDinviteClicked)}] guild_action_fired event=clear_discord_invite");
        helper.guild_clear_dinvite_confirmation();
    }

    private void OnSaveDwhookClicked()
    {
        if (_boundGuild == null) return;
        string value = _dwhookInput?.value ?? string.Empty;
        // Same rule as the invite: blank input is sent without checks, anything else must pass
        // IsValidDwhook.
        if (!string.IsNullOrWhiteSpace(value) && !GuildActionsCommands.IsValidDwhook(value))
        {
            Warn(LocalizationManager.Localize("ui.dwhook.syntax.error"), true);
            return;
        }
        Debug.Log($"[INFO][{gameObject.scene.name}][{nameof(GuildModPanelTab)}][{nameof(OnSaveDwhookClicked)}] guild_action_fired event=save_dwhook");
        _boundGuild.CmdSaveDwhook(value);
        Warn(LocalizationManager.Localize("ui.request.sent.now"));
    }

    /// <summary>
    /// Like the invite clear, this only opens the confirmation through ObjectHelper.
    /// </summary>
    private void OnClearDwhookClicked()
    {
        var helper = GetObjectHelper();
        if (helper == null) return;
        Debug.Log($"[INFO][{gameObject.scene.name}][{nameof(GuildModPanelTab)}][{nameof(OnClearDwhookClicked)}] guild_action_fired event=clear_dwhook");
        helper.guild_clear_dwhook_confirmation();
    }

    /// <summary>
    /// The kill-log webhook is checked with the same IsValidDwhook test and shares the webhook
    /// syntax error message.
    /// </summary>
    private void OnSaveDkillwhClicked()
    {
        if (_boundGuild == null) return;
        string value = _dkillwhInput?.value ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(value) && !GuildActionsCommands.IsValidDwhook(value))
        {
            Warn(LocalizationManager.Localize("ui.dwhook.syntax.error"), true);
            return;
        }
        Debug.Log($"[INFO][{gameObject.scene.name}][{nameof(GuildModPanelTab)}][{nameof(OnSaveDkillwhClicked)}] guild_action_fired event=save_dkillwh");
        _boundGuild.CmdSaveDkillwh(value);
        Warn(LocalizationManager.Localize("ui.request.sent.now"));
    }

    /// <summary>
    /// Same confirmation path as the other clears, for the kill-log webhook.
    /// </summary>
    private void OnClearDkillwhClicked()
    {
        var helper = GetObjectHelper();
        if (helper == null) return;
        Debug.Log($"[INFO][{gameObject.scene.name}][{nameof(GuildModPanelTab)}][{nameof(OnClearDkillwhClicked)}] guild_action_fired event=clear_dkillwh");
        helper.guild_clear_dkillwh_confirmation();
    }

    private void OnDisbandClicked()
    {
        // Guards against a click reaching the handler while other members remain, even though the
        // button is disabled in that case.
        if (DisbandBlockedByMembers)
        {
            LogWarning(nameof(OnDisbandClicked), "guild_action_blocked reason=disband_has_members");
            return;
        }

        var helper = GetObjectHelper();
        if (helper == null) return;
        Debug.Log($"[INFO][{gameObject.scene.name}][{nameof(GuildModPanelTab)}][{nameof(OnDisbandClicked)}] guild_action_fired event=disband");
        helper.guild_disband_confirmation();
    }

    private void OnTransferClicked()
    {
        // The name is trimmed, so input of only spaces counts as empty.
        string newOwner = _transferInput?.value?.Trim() ?? string.Empty;
        // The helper is fetched before the empty check because that call also fills
        // _playerGeneral, which Warn needs to show the empty-name message.
        var helper = GetObjectHelper();
        if (string.IsNullOrEmpty(newOwner))
        {
            LogWarning(nameof(OnTransferClicked), "guild_action_blocked reason=empty_transfer_input");
            Warn(LocalizationManager.Localize("ui.guild.transfer.input.empty"), true);
            return;
        }
        // A missing helper drops the request without any message.
        if (helper == null) return;
        Debug.Log($"[INFO][{gameObject.scene.name}][{nameof(GuildModPanelTab)}][{nameof(OnTransferClicked)}] guild_action_fired event=transfer_ownership newOwner={newOwner}");
        helper.guild_transfer_ownership_confirmation(newOwner);
    }

    private void BindGuild()
    {
        // Binds whatever guild the local player has now, or null when there is no local player or
        // guild.
        UpdateGuildSubscription(GetLocalPlayerGuild());
    }

    private void UpdateGuildSubscription(PlayerGuild nextGuild)
    {
        // The same guild only refreshes the bound reference; no events change and no inputs are
        // rewritten.
        if (_subscribedGuild == nextGuild)
        {
            _boundGuild = nextGuild;
            return;
        }
        // Handlers leave the old guild before the new one is stored, so events from the old guild
        // stop reaching this tab.
        if (_subscribedGuild != null)
        {
            _subscribedGuild.GuildMotdChanged -= OnGuildMotdChanged;
            _subscribedGuild.GuildDiscordInviteChanged -= OnGuildDiscordInviteChanged;
            _subscribedGuild.GuildUpgradeStateChanged -= RefreshDisbandState;
        }
        _subscribedGuild = nextGuild;
        _boundGuild = nextGuild;
        if (_subscribedGuild != null)
        {
            _subscribedGuild.GuildMotdChanged += OnGuildMotdChanged;
            _subscribedGuild.GuildDiscordInviteChanged += OnGuildDiscordInviteChanged;
            _subscribedGuild.GuildUpgradeStateChanged += RefreshDisbandState;
        }
        // Inputs and disband state are refreshed only when the guild really changed, including the
        // change to null, where each refresh either returns early or only updates the disband
        // state.
        RefreshMotdInput();
        RefreshDinviteInput();
        RefreshDisbandState();
    }

    /// <summary>
    /// BindGuild skips refreshing when the guild is unchanged, so the MOTD field is refreshed
    /// explicitly here.
    /// </summary>
    private void OnGuildMotdChanged() { BindGuild(); RefreshMotdInput(); }
    /// <summary>
    /// Same pattern for the invite; note the upgrade-state event is wired straight to
    /// RefreshDisbandState.
    /// </summary>
    private void OnGuildDiscordInviteChanged() { BindGuild(); RefreshDinviteInput(); }

    private void RefreshMotdInput()
    {
        // Without an input or a guild there is nothing to sync, and _lastKnownMotd is left as it
        // was.
        if (_motdInput == null || _boundGuild == null)
            return;
        string serverValue = _boundGuild.Guild_motd ?? string.Empty;
        // Example: the user has typed a draft and the guild still reports the value last written;
        // the values match, so the draft stays.
        if (serverValue == _lastKnownMotd)
            return;
        _lastKnownMotd = serverValue;
        // Written without notify, so the counter is set by hand just below.
        _motdInput.SetValueWithoutNotify(serverValue);
        if (_motdCharCount != null)
            _motdCharCount.text = $"{serverValue.Length}/{MOTD_MAX_LENGTH}";
    }

    private void RefreshDinviteInput()
    {
        // Unlike the MOTD, the invite field is overwritten on every refresh, replacing any unsaved
        // edit.
        if (_dinviteInput == null || _boundGuild == null) return;
        _dinviteInput.SetValueWithoutNotify(_boundGuild.Guild_discord_invite_link ?? string.Empty);
    }

    private PlayerGuild GetLocalPlayerGuild()
    {
        // Reads Mirror's local player identity; it is null until the client has a local player
        // spawned.
        NetworkIdentity id = NetworkClient.localPlayer;
        // The lookup result is cached on every call, so Warn and GetObjectHelper reuse it.
        _playerGeneral = id != null ? id.GetComponent<PlayerGeneral>() : null;
        return _playerGeneral != null ? _playerGeneral.PlayerGuild : null;
    }

    private ObjectHelper GetObjectHelper()
    {
        // A cached PlayerGeneral is reused without checking whether the local player has changed
        // since.
        if (_playerGeneral != null) return _playerGeneral.ObjectHelper;
        NetworkIdentity id = NetworkClient.localPlayer;
        _playerGeneral = id != null ? id.GetComponent<PlayerGeneral>() : null;
        return _playerGeneral != null ? _playerGeneral.ObjectHelper : null;
    }

    private void Warn(string message, bool isError = false)
    {
        // Messages are dropped silently when no notification handler can be reached, for example
        // before any guild or helper lookup.
        if (_playerGeneral?.ObjectHelper?.NotificationHandler != null)
        {
            // Errors go through the localized warnings path as a lambda returning the text; other
            // messages are shown as info.
            if (isError)
                _playerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => message);
            else
                _playerGeneral.ObjectHelper.NotificationHandler.UpdateInfo(message);
        }
    }

    private T QSafe<T>(string name) where T : VisualElement
    {
        // A null root makes every lookup return null, so each required element logs its own
        // missing warning.
        var el = _contentRoot?.Q<T>(name);
        if (el == null)
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][{nameof(GuildModPanelTab)}][{nameof(QSafe)}] guild_panel_missing_element name={name}");
        return el;
    }
    /// <summary>
    /// Uses the same bracketed log prefix as the inline logs, with the caller's method name passed
    /// in.
    /// </summary>
    private void LogWarning(string methodName, string message) => Debug.LogWarning($"[WARNING][{gameObject.scene.name}][{nameof(GuildModPanelTab)}][{methodName}] {message}");
}
