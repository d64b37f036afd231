using System;
using System.Collections.Generic;
using System.Globalization;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Cell factories + binders for the Members tab. The
/// <see cref="LifeloopVerticalTable"/> owns row wrapping (grid background)
/// and recycling; this class returns small per-cell composites and the
/// matching bind functions.
///
/// Columns (5):
///   0  online dot
///  1-1 server/world
///  1-2 level
///  1-3 class icon
///  1-4 rebirth
///   2  nickname + "You" pill + last-seen
///   3  role chip
/// </summary>
public class GuildMemberRowBinder
{
    /// <summary>
    /// This is a struct, so every assignment copies it. A handler captured during a bind keeps that
    /// copy.
    /// </summary>
    public struct BinderContext
    {
        public int ViewerRole;
        public string ViewerNicknameLower;
        public PlayerGuild BoundGuild;
        public ObjectHelper ObjectHelper;
        public Action<PlayerGuild.GuildMembersInfo, BinderContext> OnRowTapped;
    }

    /// <summary>
    /// Row indices index this list directly. SafeGet turns an out-of-range index or a null list
    /// into a null member.
    /// </summary>
    public List<PlayerGuild.GuildMembersInfo> Members;
    public BinderContext Ctx;

    private readonly string _sceneName;

    public GuildMemberRowBinder(string sceneName)
    {
        _sceneName = sceneName;
    }

    // ---------- Cell 0: Online dot ----------

    public VisualElement MakeOnlineDotCell()
    {
        var root = new VisualElement();
        root.AddToClassList("mclv-cell-dot");

        // Inner circle - colour toggled by class.
        var dot = new VisualElement { name = "dot" };
        dot.AddToClassList("online-dot");
        root.Add(dot);
        return root;
    }

    public void BindOnlineDotCell(VisualElement el, int index)
    {
        var m = SafeGet(index);
        var dot = el?.Q("dot");
        if (dot == null) return;
        // A null member renders as offline.
        dot.EnableInClassList("online-dot-offline",
            m == null || m.is_online != "1");
    }

    // ---------- Cell 1-1: Server / world ----------

    public VisualElement MakeServerCell()
    {
        var lbl = new Label { name = "server-lbl" };
        lbl.AddToClassList("member-server-label");
        // The handler is registered once at creation. The member it acts on comes from userData,
        // which each bind refreshes.
        lbl.RegisterCallback<ClickEvent>(OnCellClicked);
        return lbl;
    }

    public void BindServerCell(VisualElement el, int index)
    {
        var m = SafeGet(index);
        if (!(el is Label lbl)) return;

        const string OFFLINE_KEY = "ui.guild.members.server.offline";
        bool online = m != null && m.is_online == "1";
        // An online member with an empty server gets the "Offline" text but not the offline
        // modifier class.
        lbl.text = online && !string.IsNullOrEmpty(m.member_server)
            ? RemoteData.WorldName(m.member_server)
            : Loc(OFFLINE_KEY, null, "Offline");
        lbl.EnableInClassList("member-server-label--offline", !online);

        // Must be set on every bind so a recycled cell reports its current member. A null member
        // makes clicks no-ops.
        lbl.userData = m;
    }

    // ---------- Cell 1-2: Level ----------

    public VisualElement MakeLevelCell()
    {
        var lbl = new Label { name = "level-lbl" };
        lbl.AddToClassList("member-level-pill");
        return lbl;
    }

    public void BindLevelCell(VisualElement el, int index)
    {
        if (!(el is Label lbl)) return;
        var m = SafeGet(index);
        // Zero or negative levels show "-".
        lbl.text = (m != null && m.member_level > 0)
            ? ProgressionFormat.Level((int)m.member_level)
            : "-";
    }

    // ---------- Cell 1-3: Rebirth ----------

    public VisualElement MakeRebirthCell()
    {
        var lbl = new Label { name = "rebirth-lbl" };
        lbl.AddToClassList("member-rebirth-pill");
        return lbl;
    }

    public void BindRebirthCell(VisualElement el, int index)
    {
        if (!(el is Label lbl)) return;
        var m = SafeGet(index);
        lbl.text = (m != null && m.member_rebirth > 0)
            ? ProgressionFormat.Rebirth(m.member_rebirth)
            : "-";
    }

    // ---------- Cell 1-4: Class icon ----------

    public VisualElement MakeClassCell()
    {
        var icon = new VisualElement { name = "class-icon" };
        icon.AddToClassList("member-class-icon");
        return icon;
    }

    public void BindClassCell(VisualElement el, int index)
    {
        var m = SafeGet(index);
        // A null member passes a null class, which lands on the unknown icon.
        GuildMemberRoleHelper.ApplyClassIcon(el, m?.member_class);
    }

    // ---------- Cell 2: Nickname ----------

    public VisualElement MakeNameCell()
    {
        var lbl = new Label { name = "name-lbl" };
        lbl.AddToClassList("member-nickname");
        lbl.RegisterCallback<ClickEvent>(OnCellClicked);
        return lbl;
    }

    public void BindNameCell(VisualElement el, int index)
    {
        var m = SafeGet(index);
        if (!(el is Label lbl)) return;
        lbl.text = m?.member_name ?? string.Empty;
        bool isMe = IsMe(m);
        lbl.userData = m;
        lbl.EnableInClassList("is-me", isMe);
    }

    // ---------- Cell 2.1: Last seen time ----------

    public VisualElement MakeLastSeenCell()
    {
        var lbl = new Label { name = "lastseen-lbl" };
        lbl.AddToClassList("member-last-seen");
        lbl.RegisterCallback<ClickEvent>(OnCellClicked);
        return lbl;
    }

    public void BindLastSeenCell(VisualElement el, int index)
    {
        if (!(el is Label lbl)) return;
        var m = SafeGet(index);
        if (m == null)
        {
            lbl.text = string.Empty;
            lbl.userData = null;
            return;
        }

        // Show the "last seen" hint for offline members only. The server
        // wire value is dd/MM/yy from the RPC and raw last_seen rows can be
        // ISO timestamps; labels localise the coarse recency buckets.
        lbl.text = (m.is_online == "1")
            ? string.Empty
            : FormatLastSeen(m.member_last_online);
        lbl.userData = m;
    }

    // ---------- Cell 3: Role chip ----------

    public VisualElement MakeRoleCell()
    {
        var lbl = new Label { name = "role-lbl" };
        lbl.AddToClassList("ll-role-badge");
        lbl.RegisterCallback<ClickEvent>(OnCellClicked);
        return lbl;
    }

    public void BindRoleCell(VisualElement el, int index)
    {
        var m = SafeGet(index);
        var lbl = el as Label;
        if (m == null || lbl == null) return;

        GuildMemberRoleHelper.ApplyRoleToLabel(lbl, m.member_role);
        lbl.userData = m;
    }

    // ---------- Cell 4: Actions ----------

    public VisualElement MakeActionsCell()
    {
        // This button has no OnCellClicked registration. Its taps go only through the Clickable
        // installed in BindActionsCell.
        var btn = new Button { name = "actions-menu-btn", text = "⋮" };
        btn.AddToClassList("ll-row-menu-btn");
        return btn;
    }

    public void BindActionsCell(VisualElement el, int index)
    {
        if (!(el is Button btn)) return;
        var m = SafeGet(index);
        bool isMe = IsMe(m);

        btn.userData = m;
        // Own row: invisible, no clickable button. Other rows: visible
        // button. Visibility is per-row so recycled cells don't
        // flash in their previous state on bind.
        btn.style.display = isMe ? DisplayStyle.None : DisplayStyle.Flex;

        var captured = m;
        // Snapshot of Ctx at bind time. Later changes to Ctx reach this button only after it is
        // bound again.
        var capturedCtx = Ctx;
        // Install a fresh Clickable on every bind. If this cell was
        // previously the viewer's own row (no clickable), Unity's
        // MouseManipulator captures the mouse-down without ever delivering
        // mouse-up when the manipulator is removed — the button would
        // then stick in the "pressed" pixel-shift state until the next
        // click. Replacing the manipulator silently releases that stuck
        // state on recycle.
        btn.clickable = new Clickable(() =>
        {
            // A null member (index out of range) makes the tap a no-op.
            if (captured != null)
                capturedCtx.OnRowTapped?.Invoke(captured, capturedCtx);
        });
    }

    // ---------- Shared cell-click handler ----------

    private void OnCellClicked(ClickEvent evt)
    {
        // currentTarget is the cell the callback was registered on, not an inner child, so
        // userData is read from the right element.
        var ve = evt.currentTarget as VisualElement;
        var m = ve?.userData as PlayerGuild.GuildMembersInfo;
        if (m == null) return;

        // Own-row taps are no-ops so we don't open a confusing admin
        // sheet on self.
        if (IsMe(m)) return;

        Ctx.OnRowTapped?.Invoke(m, Ctx);
    }

    // ---------- Internals ----------

    private bool IsMe(PlayerGuild.GuildMembersInfo m)
    {
        // An empty viewer name matches nobody, so every row, including the viewer's own, keeps its
        // actions button. Matching ignores case whatever the context field holds.
        if (m == null || string.IsNullOrEmpty(Ctx.ViewerNicknameLower)) return false;
        return string.Equals(m.member_name, Ctx.ViewerNicknameLower,
            StringComparison.OrdinalIgnoreCase);
    }

    private PlayerGuild.GuildMembersInfo SafeGet(int index)
    {
        if (Members == null || index < 0 || index >= Members.Count) return null;
        return Members[index];
    }

    /// <summary>
    /// Translates last_seen raw values to a localised coarse-bucket label:
    /// Today / Yesterday / Nd ago / short month-day date, falling back to
    /// the raw string when parsing fails (older saves, server format
    /// mismatch). The server pads the day-of-month to two ASCII digits
    /// (dd/MM/yy), so ParseExact with InvariantCulture is fine, but newer
    /// backends may return ISO timestamps, which are read as UTC.
    /// </summary>
    private string FormatLastSeen(string raw)
    {
        // Null or empty means the member was never seen.
        if (string.IsNullOrEmpty(raw)) return Loc("ui.guild.members.lastseen.never", null, "Never");

        DateTime parsed;
        // The exact dd/MM/yy form is tried first. For example, "05/03/24" parses as 5 March with a
        // two-digit year.
        bool ok = DateTime.TryParseExact(raw, "dd/MM/yy",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed);
        if (!ok)
        {
            ok = DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed);
        }
        if (!ok) return raw;   // unexpected format — surface the raw value

        // Whole calendar days are counted against today's UTC date. A future date gives a negative
        // count and falls into "Today".
        int days = (DateTime.UtcNow.Date - parsed.Date).Days;
        if (days <= 0) return Loc("ui.guild.lastseen.today", null, "Today");
        if (days == 1) return Loc("ui.guild.lastseen.yesterday", null, "Yesterday");
        // For example, a date 7 days back gives "7d ago". A date 30 or more days back falls
        // through to a plain date.
        if (days < 30) return string.Format(Loc("ui.guild.lastseen.daysago", null, "{0}d ago"), days);
        // The format has no year, so a date more than a year old shows only month and day.
        return parsed.ToString("MMM d", GuildUiLocalization.DateCulture);
    }

    /// <summary>
    /// Same lookup rules as GuildMemberRoleHelper.Loc: a blank result or one equal to the key
    /// counts as untranslated.
    /// </summary>
    private string Loc(string newKey, string legacyKey, string fallback)
    {
        var value = LocalizationManager.Localize(newKey);
        if (!string.IsNullOrWhiteSpace(value) && value != newKey)
            return value;
        if (!string.IsNullOrEmpty(legacyKey))
        {
            value = LocalizationManager.Localize(legacyKey);
            if (!string.IsNullOrWhiteSpace(value) && value != legacyKey)
                return value;
        }
        return fallback;
    }
}
