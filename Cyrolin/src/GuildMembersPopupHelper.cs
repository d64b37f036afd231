using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Members-tab action popup. Open() stretches the popup container over the
/// host panel (absolute, all edges at 0) and shows it; the host panel itself
/// stays put.
///
/// The host calls Open(info, ctx, honor) from a member row's click action.
/// Each action button (Honor / Whisper / Invite / Trade / Inspect /
/// Promote / Demote / Kick / Cancel) is wired here to its own submit call;
/// visibility is gated here from the binder context so callers don't have to.
///
/// All element lookups (Q) and click wiring (Wire) are duplicated from
/// GuildEditPanelHelper rather than depended on via inheritance, keeping
/// the helper a standalone plain C# object.
/// </summary>
public class GuildMembersPopupHelper
{
    /// <summary>
    /// Pre-resolved honor state the host computes against its own
    /// GuildHonorState cache + cooldown service. Splitting "state" away
    /// from the helper keeps it free of any singleton dependencies.
    /// </summary>
    public struct HonorState
    {
        public bool Enabled;                       // site setting on?
        public bool TokenReady;                    // local rollover passed?
        public DateTime NextTickUtc;               // for tooltip / passive disabled state
        public Action<string> OnHonorClicked;      // invoked with the target member's name
    }

    // Cached on Open so RefreshLanguage() can re-apply the role label and
    // the cooldown tooltip without re-resolving the member info.
    private string _selectedRole;
    private bool _honorCooling;
    private DateTime _honorNextTick;

    private readonly string _sceneName;

    private VisualElement _popup;
    private VisualElement _backdrop;
    private Label _nameLabel;
    private Label _roleLabel;
    private Button _whisper;
    private Button _party;
    private Button _trade;
    private Button _inspect;
    private Button _promote;
    private Button _demote;
    private Button _kick;
    private Button _cancel;
    private Button _honor;
    private VisualElement _honorIcon;
    private VisualElement _whisperIcon;
    private VisualElement _partyIcon;
    private VisualElement _tradeIcon;
    private VisualElement _inspectIcon;
    private VisualElement _promoteIcon;
    private VisualElement _demoteIcon;
    private VisualElement _kickIcon;

    public GuildMembersPopupHelper(string sceneName)
    {
        _sceneName = sceneName;
    }

    // ── Host refresh hook ────────────────────────────────────────────
    // The scene calls this from its language-changed wiring; we re-apply
    // every localized string and the honor button's cooldown tooltip in one
    // place so a single hook ships a complete language refresh.
    public void RefreshLanguage()
    {
        LocalizeLabels();

        // The tooltip is only computed on Open and here, so it does not count down while the popup
        // stays open. This call recomputes it against the current time.
        if (_honor != null && _honorCooling)
            _honor.tooltip = FormatCooldownTooltip(_honorNextTick);

        // Role label is re-resolved so a runtime language switch updates it.
        if (_roleLabel != null)
            _roleLabel.text = ResolveRoleLabel(_selectedRole);
    }

    /// <summary>
    /// Call this before Open. Open and the other methods skip any element that is not found here.
    /// </summary>
    public void CacheElements(VisualElement root)
    {
        _popup         = Q<VisualElement>(root, "members-action-popup");
        _backdrop      = Q<VisualElement>(root, "members-action-popup-backdrop");
        _nameLabel     = Q<Label>(root, "members-action-popup-name");
        _roleLabel     = Q<Label>(root, "members-action-popup-role");
        _honor         = Q<Button>(root, "members-action-popup-honor");
        _whisper       = Q<Button>(root, "members-action-popup-whisper");
        _party         = Q<Button>(root, "members-action-popup-party");
        _trade         = Q<Button>(root, "members-action-popup-trade");
        _inspect       = Q<Button>(root, "members-action-popup-inspect");
        _promote       = Q<Button>(root, "members-action-popup-promote");
        _demote        = Q<Button>(root, "members-action-popup-demote");
        _kick          = Q<Button>(root, "members-action-popup-kick");
        _cancel        = Q<Button>(root, "members-action-popup-cancel");
        _honorIcon     = Q<VisualElement>(root, "members-action-popup-honor-icon");
        _whisperIcon   = Q<VisualElement>(root, "members-action-popup-whisper-icon");
        _partyIcon     = Q<VisualElement>(root, "members-action-popup-party-icon");
        _tradeIcon     = Q<VisualElement>(root, "members-action-popup-trade-icon");
        _inspectIcon   = Q<VisualElement>(root, "members-action-popup-inspect-icon");
        _promoteIcon   = Q<VisualElement>(root, "members-action-popup-promote-icon");
        _demoteIcon    = Q<VisualElement>(root, "members-action-popup-demote-icon");
        _kickIcon      = Q<VisualElement>(root, "members-action-popup-kick-icon");

        AssignPopupIcon(_honorIcon,   "guild_honor_given_v3");
        AssignPopupIcon(_whisperIcon, "guild_popup_whisper_v3");
        AssignPopupIcon(_partyIcon,   "guild_action_invite");
        AssignPopupIcon(_tradeIcon,   "guild_popup_trade_v3");
        AssignPopupIcon(_promoteIcon, "guild_popup_promote_v3");
        AssignPopupIcon(_demoteIcon,  "guild_popup_demote_v3");
        AssignPopupIcon(_kickIcon,    "guild_action_leave");
        // This icon skips AssignPopupIcon, so a miss on it is not logged here.
        AtlasIcon.SetUi2(_inspectIcon, "player_inspect");

        // Clicking the backdrop closes the popup.
        if (_backdrop != null)
        {
            _backdrop.RegisterCallback<ClickEvent>(_ => Close());
        }

        // Cancel slot is permanent — ungated; every member's popup has it.
        if (_cancel != null)
        {
            // Remove before adding so that calling CacheElements more than once leaves exactly one
            // Close handler on Cancel.
            _cancel.clicked -= Close;
            _cancel.clicked += Close;
        }
    }

    public void LocalizeLabels()
    {
        // Cancel reuses the project-wide "ui.cancel" key.
        GuildUiLocalization.SetText(_honor,   "ui.honor.members.button",        "Honor");
        GuildUiLocalization.SetText(_whisper, "ui.guild.members.action.whisper", "Whisper");
        GuildUiLocalization.SetText(_party,   "ui.guild.members.action.party",   "Invite to Party");
        GuildUiLocalization.SetText(_trade,   "ui.guild.members.action.trade",   "Trade");
        GuildUiLocalization.SetText(_inspect, "ui.guild.members.action.inspect", "Inspect");
        GuildUiLocalization.SetText(_promote, "ui.guild.members.action.promote", "Promote");
        GuildUiLocalization.SetText(_demote,  "ui.guild.members.action.demote",  "Demote");
        GuildUiLocalization.SetText(_kick,    "ui.guild.members.action.kick",    "Kick");
        GuildUiLocalization.SetText(_cancel,  "ui.cancel",                        "Cancel");
    }

    /// <summary>
    /// Show the popup for the clicked member. Honor button gets the
    /// host-resolved state passed in; everything else is auth-gated from
    /// the binder context. Honor is hidden for the local user (you can't
    /// honor yourself) regardless of state.
    /// </summary>
    public void Open(
        PlayerGuild.GuildMembersInfo member,
        GuildMemberRowBinder.BinderContext ctx,
        HonorState honor)
    {
        // A no-op until CacheElements has found the popup container. A null member opens nothing.
        if (member == null || _popup == null) return;

        GuildMemberRoleHelper.ComputeGating(member, ctx,
            out bool online, out bool canMod, out bool canPromote, out bool canDemote);

        if (_nameLabel != null) _nameLabel.text = member.member_name ?? string.Empty;

        _selectedRole = member.member_role;
        if (_roleLabel != null) _roleLabel.text = ResolveRoleLabel(member.member_role);

        // Each action lambda captures this local, so it acts on the member this popup was opened
        // for.
        string name = member.member_name;
        PlayerGuild guild = ctx.BoundGuild;
        ObjectHelper oh = ctx.ObjectHelper;

        // Case-insensitive ordinal match against the viewer's lowercased nickname. Mixed-case
        // member names still count as self.
        bool isSelf = string.Equals(name, ctx.ViewerNicknameLower, StringComparison.OrdinalIgnoreCase);

        // Trade is locked for session-locked guest accounts.
        bool tradeLocked = !isSelf && online && GuestAccount.IsSessionLocked(oh);

        Wire(_whisper, () => { guild?.whispToPlayer(name); Close(); }, !isSelf && online);
        Wire(_party,   () => { oh?.invite_to_party_confirmation(name); Close(); }, !isSelf && online);
        // The popup closes before the lock check, so it is already gone when ExplainLock reports
        // the lock and aborts the request.
        Wire(_trade,   () => { Close(); if (GuestAccount.ExplainLock(oh)) { return; } oh?.trade_request_confirmation(name); }, !isSelf && online);
        // This runs on every Open so a locked look from a previous member is cleared when
        // tradeLocked is false.
        if (_trade != null)
        {
            // Class (not pseudo-class) so the locked visual is independent
            // of the button's enabled state.
            _trade.EnableInClassList("ll-btn-locked", tradeLocked);
            PanelWindowSizing.CraftLock(_trade, tradeLocked, top: false);
        }
        Wire(_inspect, () =>
        {
            PlayerGeneral inspector = ObjectHelper.LocalPlayerComponent<PlayerGeneral>();
            if (inspector != null) inspector.InspectPlayer(name);
            Close();
        }, !isSelf);
        Wire(_promote, () => { oh?.guild_promote_confirmation(name); Close(); }, !isSelf && canPromote);
        Wire(_demote,  () => { oh?.guild_demote_confirmation(name);  Close(); }, !isSelf && canDemote);
        Wire(_kick,    () => { oh?.guild_kick_confirmation(name);    Close(); }, !isSelf && canMod);

        // Honor is applied after the other buttons and manages its own display, enabled state and
        // tooltip.
        ApplyHonorButton(member, ctx, honor);

        // Anchoring all four edges at 0 stretches the popup over the host panel.
        _popup.style.position = Position.Absolute;
        _popup.style.left     = 0;
        _popup.style.top      = 0;
        _popup.style.right    = 0;
        _popup.style.bottom   = 0;
        _popup.style.display  = DisplayStyle.Flex;

        // IsOpen reads this inline display value, so only Open and Close change what hosts see.
        Debug.Log($"[INFO][{_sceneName}][GuildMembersPopupHelper][Open] popup_opened name={name} online={online} canMod={canMod}");
    }

    /// <summary>
    /// True while the popup is visible. Hosts query this for the
    /// modal-style step-back guard (Cancel/Escape/Back closes the popup
    /// instead of the host panel).
    /// </summary>
    public bool IsOpen => _popup != null && _popup.style.display.value == DisplayStyle.Flex;

    public void Close()
    {
        if (_popup != null) _popup.style.display = DisplayStyle.None;
    }

    // ── Honor button wiring ──────────────────────────────────────────

    private void ApplyHonorButton(
        PlayerGuild.GuildMembersInfo member,
        GuildMemberRowBinder.BinderContext ctx,
        HonorState honor)
    {
        if (_honor == null) return;

        // Cached before the hide check so RefreshLanguage sees this popup's cooldown state even
        // when the button ends up hidden.
        _honorCooling = !honor.TokenReady;
        _honorNextTick = honor.NextTickUtc;

        bool isSelf = string.Equals(member.member_name, ctx.ViewerNicknameLower, StringComparison.OrdinalIgnoreCase);

        // Site disabled OR viewing self → hide entirely.
        if (!honor.Enabled || isSelf)
        {
            _honor.style.display = DisplayStyle.None;
            return;
        }
        _honor.style.display = DisplayStyle.Flex;

        // The earlier Clickable is left in place here. The disabled button cannot fire it, and the
        // ready path below installs a fresh one.
        if (!honor.TokenReady)
        {
            _honor.SetEnabled(false);
            _honor.tooltip = FormatCooldownTooltip(honor.NextTickUtc);
            return;
        }

        _honor.SetEnabled(true);
        // Clears any cooldown tooltip left from a previous member.
        _honor.tooltip = string.Empty;

        // Capture per-popup so the close-first lambda doesn't read a stale
        // member reference if the user opens popup-then-clicks before refresh.
        string targetName = member.member_name;
        Action<string> cb = honor.OnHonorClicked;
        _honor.clickable = new Clickable(() =>
        {
            Close();
            cb?.Invoke(targetName);
        });
    }

    private static string FormatCooldownTooltip(DateTime nextTickUtc)
    {
        // NextTickUtc must be UTC because it is compared with UtcNow. A past tick is clamped to
        // zero and shows "0h 00m" rather than a negative time.
        var span = nextTickUtc - DateTime.UtcNow;
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;

        // TotalHours keeps whole days in the hour count. For example, 26 h 5 m left gives "26h
        // 05m", not "2h 05m".
        string timeStr = $"{(int)span.TotalHours}h {span.Minutes:D2}m";
        return GuildUiLocalization.LocalizeFormat(
            "ui.honor.members.button.cooldown",
            "Available in {0}",
            timeStr);
    }

    // ── Shared helpers (duplicated from GuildEditPanelHelper) ────────

    private static void Wire(Button btn, Action cb, bool visible)
    {
        if (btn == null) return;
        btn.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        // A new Clickable replaces the previous one, so reopening for another member drops the old
        // member's handler instead of stacking it. Visibility and handler are set on every Open,
        // so no state carries over from the last member.
        btn.clickable = new Clickable(cb);
    }

    private static string ResolveRoleLabel(string r)
    {
        switch (r)
        {
            // Any code not listed here, including null, falls back to Recruit.
            case "7": return GuildUiLocalization.Localize("ui.guild.members.role.owner",     "Owner");
            case "3": return GuildUiLocalization.Localize("ui.guild.members.role.moderator", "Moderator");
            case "2": return GuildUiLocalization.Localize("ui.guild.members.role.officer",   "Officer");
            case "1": return GuildUiLocalization.Localize("ui.guild.members.role.member",    "Member");
            default:  return GuildUiLocalization.Localize("ui.guild.members.role.recruit",   "Recruit");
        }
    }

    /// <summary>
    /// These flags are static, so they apply to every helper instance. A null database is warned
    /// about once overall, and each missing sprite name only once.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> _popupIconMissingLogged = new System.Collections.Generic.HashSet<string>();
    private static bool _popupDbNullLogged;

    private void AssignPopupIcon(VisualElement slot, string spriteName)
    {
        if (slot == null) return;
        var db = list_of_resourcesDB.instance;
        if (db == null)
        {
            // The slot is still updated with a null sprite so the icon doesn't keep showing an
            // earlier image.
            AtlasIcon.Set(slot, null, true);
            if (!_popupDbNullLogged)
            {
                _popupDbNullLogged = true;
                Debug.LogWarning($"[WARNING][{_sceneName}][GuildMembersPopupHelper][AssignPopupIcon] popup_icon_missing name={spriteName} reason=db_null");
            }
            return;
        }
        var sprite = db.getSpriteFromAllAtlas(spriteName);
        if (sprite == null)
        {
            AtlasIcon.Set(slot, null, true);
            if (_popupIconMissingLogged.Add(spriteName))
                Debug.LogWarning($"[WARNING][{_sceneName}][GuildMembersPopupHelper][AssignPopupIcon] popup_icon_missing name={spriteName}");
            return;
        }
        AtlasIcon.Set(slot, sprite, true);
    }

    private T Q<T>(VisualElement root, string name) where T : VisualElement
    {
        // A null root yields null and logs the element as missing, just like a failed lookup.
        var el = root?.Q<T>(name);
        if (el == null)
            Debug.LogWarning($"[WARNING][{_sceneName}][GuildMembersPopupHelper][Q] missing_element name={name}");
        return el;
    }
}
