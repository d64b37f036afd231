using System;
using UnityEngine.UIElements;

/// <summary>
/// Static column spec for the guild Members roster.
///
/// Splits the table layout into a single builder so the panel can just call
/// <see cref="AddColumns"/> once at init and then re-use the same MultiColumnListView
/// instance across sort/search refreshes. Each column's <c>makeCell</c>/<c>bindCell</c>
/// is wired to the <see cref="GuildMemberRowBinder"/> for the actual row content; we
/// keep the column metadata (name, title, width, flexGrow, sortable) here so the
/// header text is one place.
///
/// Column order matches the UXML's columns block:
/// online-dot · server · level · rebirth · class · name · lastseen · role · actions.
/// </summary>
public static class GuildMemberColumnBuilder
{
    /// <summary>
    /// Refresh just the localized column headers on a live MCLV. Cheaper than rebuilding all
    /// columns when only the UI language changed, and all we need at runtime.
    /// </summary>
    public static void RefreshTitles(MultiColumnListView list)
    {
        // A null list is a no-op, so this can be called before the view exists.
        if (list == null) return;
        // Order matches the UXML columns. The online-dot column has no header text by design.
        string[] names = { "server", "level", "rebirth", "name", "lastseen", "role" };
        // names, keys and fallbacks are parallel arrays: entry i of each belongs to the same
        // column, so all three must keep the same length and order. The header-less online-dot,
        // class and actions columns are left out so their empty titles stay.
        string[] keys  = {
            "ui.guild.members.col.server.short",
            "ui.guild.members.col.level",
            "ui.guild.members.col.rebirth.short",
            "ui.guild.members.col.name",
            "ui.guild.members.col.lastseen.short",
            "ui.guild.members.col.role",
        };
        // These fallbacks match the ones AddColumns passes, so a refresh shows the same text as
        // the first build when a key has no translation.
        string[] fallbacks = { "Srv", "Lv", "Reb", "Name", "Seen", "Role" };
        for (int i = 0; i < names.Length; i++)
        {
            var col = list.columns[names[i]];
            col.title = GuildUiLocalization.Localize(keys[i], fallbacks[i]);
        }
    }

    /// <summary>
    /// Configure <paramref name="mclv"/> with the standard 9-column guild member roster
    /// layout. Not idempotent: re-calling appends to the existing columns list, so the caller
    /// should construct a fresh MCLV instance per panel init.
    /// </summary>
    public static void AddColumns(MultiColumnListView mclv, GuildMemberRowBinder binder, Func<GuildMemberRowBinder.BinderContext> ctxFactory)
    {
        // A null view or binder leaves the view without columns. ctxFactory is only invoked later,
        // inside the bindCell callbacks.
        if (mclv == null || binder == null) return;

        // Add order is display order. Column names are the keys RefreshTitles and MapColumnToSort
        // look up, so renaming one means updating both.
        mclv.columns.Add(new Column
        {
            name = "online-dot",
            title = "",                // header-less column for the presence dot
            width = 24,
            sortable = true,
            makeCell = binder.MakeOnlineDotCell,
            bindCell = (el, i) =>
            {
                // The one binder is shared by every column. Online-dot, server, name and actions
                // refresh its Ctx from ctxFactory on each bind. Level, rebirth, class, lastseen
                // and role do not, so they see whatever Ctx the last refreshing bind left.
                binder.Ctx = ctxFactory();
                binder.BindOnlineDotCell(el, i);
            }
        });

        mclv.columns.Add(new Column
        {
            name = "server",
            title = GuildUiLocalization.Localize("ui.guild.members.col.server.short", "Srv"),
            width = 80,
            sortable = false,
            makeCell = binder.MakeServerCell,
            bindCell = (el, i) =>
            {
                binder.Ctx = ctxFactory();
                binder.BindServerCell(el, i);
            }
        });

        mclv.columns.Add(new Column
        {
            name = "level",
            title = GuildUiLocalization.Localize("ui.guild.members.col.level", "Lv"),
            width = 50,
            sortable = true,
            makeCell = binder.MakeLevelCell,
            bindCell = (el, i) => binder.BindLevelCell(el, i),
        });

        mclv.columns.Add(new Column
        {
            name = "rebirth",
            title = GuildUiLocalization.Localize("ui.guild.members.col.rebirth.short", "Reb"),
            width = 64,
            sortable = true,
            makeCell = binder.MakeRebirthCell,
            bindCell = (el, i) => binder.BindRebirthCell(el, i),
        });

        mclv.columns.Add(new Column
        {
            name = "class",
            title = "",                // class-icon column has no header
            width = 36,
            sortable = true,
            makeCell = binder.MakeClassCell,
            bindCell = (el, i) => binder.BindClassCell(el, i),
        });

        // The fixed widths add up to 24+80+50+64+36+110+80+96+48 = 588. Any width beyond that goes
        // to this stretchable column.
        mclv.columns.Add(new Column
        {
            name = "name",
            title = GuildUiLocalization.Localize("ui.guild.members.col.name", "Name"),
            width = 110,
            // Stretch into leftover width on wide screens.
            stretchable = true,
            sortable = true,
            makeCell = binder.MakeNameCell,
            bindCell = (el, i) =>
            {
                binder.Ctx = ctxFactory();
                binder.BindNameCell(el, i);
            },
        });

        mclv.columns.Add(new Column
        {
            name = "lastseen",
            title = GuildUiLocalization.Localize("ui.guild.members.col.lastseen.short", "Seen"),
            width = 80,
            sortable = true,
            makeCell = binder.MakeLastSeenCell,
            bindCell = (el, i) => binder.BindLastSeenCell(el, i),
        });

        mclv.columns.Add(new Column
        {
            name = "role",
            title = GuildUiLocalization.Localize("ui.guild.members.col.role", "Role"),
            width = 96,
            sortable = true,
            makeCell = binder.MakeRoleCell,
            bindCell = (el, i) => binder.BindRoleCell(el, i),
        });

        mclv.columns.Add(new Column
        {
            name = "actions",
            title = "",                // overflow-button column has no header
            width = 48,
            sortable = false,
            makeCell = binder.MakeActionsCell,
            bindCell = (el, i) =>
            {
                binder.Ctx = ctxFactory();
                binder.BindActionsCell(el, i);
            },
        });
    }

    /// <summary>
    /// Map a clicked column header name → sort mode. Returned mode reflects the new direction
    /// after one click. Unknown columns fall back to online-first ordering.
    /// </summary>
    public static GuildMemberSortHelper.MembersSortMode MapColumnToSort(string columnName, bool ascending)
    {
        // The ascending flag only matters for the named cases. "actions" and any unknown name
        // always give OnlineDesc, so MapColumnToSort("actions", true) returns OnlineDesc.
        switch (columnName)
        {
            case "online-dot":
                return ascending ? GuildMemberSortHelper.MembersSortMode.OnlineAsc : GuildMemberSortHelper.MembersSortMode.OnlineDesc;
            case "level":
                return ascending ? GuildMemberSortHelper.MembersSortMode.LevelAsc : GuildMemberSortHelper.MembersSortMode.LevelDesc;
            case "rebirth":
                return ascending ? GuildMemberSortHelper.MembersSortMode.RebirthAsc : GuildMemberSortHelper.MembersSortMode.RebirthDesc;
            case "class":
                return ascending ? GuildMemberSortHelper.MembersSortMode.ClassAsc : GuildMemberSortHelper.MembersSortMode.ClassDesc;
            case "lastseen":
                return ascending ? GuildMemberSortHelper.MembersSortMode.LastSeenAsc : GuildMemberSortHelper.MembersSortMode.LastSeenDesc;
            case "role":
                return ascending ? GuildMemberSortHelper.MembersSortMode.RoleAsc : GuildMemberSortHelper.MembersSortMode.RoleDesc;
            case "name":
                return ascending ? GuildMemberSortHelper.MembersSortMode.NameAsc : GuildMemberSortHelper.MembersSortMode.NameDesc;
            case "server":
                return ascending ? GuildMemberSortHelper.MembersSortMode.ServerAsc : GuildMemberSortHelper.MembersSortMode.ServerDesc;
            default:
                return GuildMemberSortHelper.MembersSortMode.OnlineDesc;
        }
    }
}
