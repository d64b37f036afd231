/*
 * Builds the guild member screens: a filterable, sortable, paged member sheet with a footer for
 * the selected member, a rank table with permission ticks, and the record tab entries. Filter,
 * sort, row and page handlers update shared state (page, _memberPageSize, selectedName,
 * memberRank, selectedRank) and then call Render or RenderMemberSheet. RenderMemberSheet runs
 * UpdateMemberControls first, then Members(), then slices out the current page and rebuilds the
 * rows, the page buttons and the footer, in that order, and finally restores focus. A geometry
 * callback, registered on the first render, recomputes how many rows fit and re-renders when that
 * number changes.
 */
using System;
using System.Linq;
using UnityEngine.UIElements;

public partial class GuildQuestView
{
    /// <summary>
    /// Goes back to the first page so the newly filtered list is shown from its start.
    /// </summary>
    void SetMemberPresence(GuildMemberSortHelper.MembersOnlineFilter filter)
    {
        MemberController?.SetQuestFilter(filter);
        page = 0;
        Render();
    }

    void SortMemberColumn(string column)
    {
        // The column's sort mode is toggled: if the current mode is this column's ascending mode,
        // the descending mode is chosen, otherwise the ascending one, so repeated clicks
        // alternate. A click on a different column always starts ascending.
        var ascending = GuildMemberColumnBuilder.MapColumnToSort(column, false);
        var descending = GuildMemberColumnBuilder.MapColumnToSort(column, true);
        // With no controller, OnlineDesc is assumed and SetQuestSort is skipped, so only the page
        // reset and render happen.
        var current = MemberController?.QuestSort ?? GuildMemberSortHelper.MembersSortMode.OnlineDesc;
        MemberController?.SetQuestSort(current == ascending ? descending : ascending);
        page = 0;
        Render();
    }

    void UpdateMemberControls()
    {
        ((UnityEngine.UIElements.Button)Q("MemberAll")).text = L("ui.guild.members.filter.all", "All");
        ((UnityEngine.UIElements.Button)Q("MemberOnline")).text = L("ui.guild.members.filter.online", "Online");
        // Exactly one tab is highlighted: All for every filter other than OnlineOnly, including
        // when there is no controller.
        Q("MemberAll").EnableInClassList("ll-tab-selected", MemberController?.QuestFilter != GuildMemberSortHelper.MembersOnlineFilter.OnlineOnly);
        Q("MemberOnline").EnableInClassList("ll-tab-selected", MemberController?.QuestFilter == GuildMemberSortHelper.MembersOnlineFilter.OnlineOnly);
        Set("MemberRankLabel", L("ui.guild.sheet.rank", "Rank"));
        foreach (var rank in MemberRanks)
        {
            // Each rank in MemberRanks needs a button named "Guild/MemberRank/" plus the rank; the
            // selected one matches memberRank, and a null memberRank highlights none.
            var button = Root.Q<UnityEngine.UIElements.Button>("Guild/MemberRank/" + rank);
            button.text = Role(rank);
            button.EnableInClassList("ll-tab-selected", memberRank == rank);
        }
        var sort = MemberController?.QuestSort ?? GuildMemberSortHelper.MembersSortMode.OnlineDesc;
        for (var index = 0; index < MemberColumns.Length; index++)
        {
            var id = MemberColumns[index];
            var label = L(MemberColumnKeys[index], MemberColumnCaptions[index]);
            var sortButton = Root.Q<UnityEngine.UIElements.Button>("Guild/MemberSort/" + id);
            var caption = sortButton.Q<UnityEngine.UIElements.Label>(className: "gq-sheet-caption");
            // The phone-floor layout uses a short caption for the rebirth column only.
            caption.text = id == "rebirth" && Root.ClassListContains("gq-phone-floor")
                ? L("ui.guild.members.col.rebirth.short", "Reb.")
                : label;
            var ascending = GuildMemberColumnBuilder.MapColumnToSort(id, false);
            var descending = GuildMemberColumnBuilder.MapColumnToSort(id, true);
            // The two Online sort modes have no column of their own and are shown as an active
            // sort on the lastseen column.
            var active = sort == ascending || sort == descending
                || id == "lastseen" && (sort == GuildMemberSortHelper.MembersSortMode.OnlineDesc || sort == GuildMemberSortHelper.MembersSortMode.OnlineAsc);
            // An up arrow marks this column's descending mode or OnlineAsc, and a down arrow marks
            // any other active mode.
            var isDesc = sort == descending || sort == GuildMemberSortHelper.MembersSortMode.OnlineAsc;
            sortButton.Q<UnityEngine.UIElements.Label>(className: "gq-sort-arrow").text = active ? (isDesc ? "↑" : "↓") : "";
            sortButton.EnableInClassList("gq-sort-active", active);
            sortButton.tooltip = label;
        }
        Q("MemberRefresh").tooltip = L("ui.guild.refresh", "Refresh");
        UpdateMemberRefresh();
    }

    /// <summary>
    /// Refresh stays enabled when there is no controller and is disabled only while the controller
    /// reports a refresh in progress.
    /// </summary>
    void UpdateMemberRefresh()
    {
        ((UnityEngine.UIElements.Button)Q("MemberRefresh")).SetEnabled(MemberController == null || !MemberController.QuestRefreshing);
    }

    /// <summary>
    /// This height divides the measured list height to get the page size, so the phone layout's
    /// touch-sized rows give fewer rows per page.
    /// </summary>
    float MemberRowHeight => Root.ClassListContains("gq-phone-floor")
        ? touchUnits
        : MEMBER_ROW_HEIGHT;

    /// <summary>
    /// Looked up on every access; when the component is absent, the result is null and each caller
    /// falls back through its null-conditional.
    /// </summary>
    GuildMemberListTab MemberController => controller.GetComponent<GuildMemberListTab>();

    System.Collections.Generic.List<PlayerGuild.GuildMembersInfo> AllMembers()
    {
        // A null guild or list gives an empty list, and null entries are dropped so later lambdas
        // can read fields directly.
        return guildSource()?.GuildInfoList?.Where(member => member != null).ToList()
            ?? new System.Collections.Generic.List<PlayerGuild.GuildMembersInfo>();
    }

    System.Collections.Generic.List<PlayerGuild.GuildMembersInfo> Members()
    {
        // The controller's list is preferred, with the full roster as the fallback; the rank
        // filter is applied afterwards and is skipped when memberRank is null.
        return (MemberController?.GetQuestMembers() ?? AllMembers())
            .Where(member => memberRank == null || member.member_role == memberRank).ToList();
    }

    static string Role(string value)
    {
        // Role codes map "7" to owner, "3" to moderator, "2" to officer and "1" to member; any
        // other value, including null, is recruit. The fallback caption capitalises the key, so
        // "officer" becomes "Officer".
        var role = value == "7" ? "owner" : value == "3" ? "moderator" : value == "2" ? "officer" : value == "1" ? "member" : "recruit";
        return L("ui.guild.members.role." + role, Char.ToUpperInvariant(role[0]) + role.Substring(1));
    }

    void RenderMemberSheet(bool keepSelection = false)
    {
        // The row container is cached, so the geometry callback is registered only once.
        if (_memberRows == null)
        {
            _memberRows = Q("MemberRows");
            _memberRows.RegisterCallback<UnityEngine.UIElements.GeometryChangedEvent>(OnMemberRowsGeometryChanged);
        }
        // The name of a focused row is captured before the rows are cleared, so focus can be given
        // back to the rebuilt element with the same name.
        var focusedName = (Root.focusController?.focusedElement as UnityEngine.UIElements.VisualElement) is {} focusedElement
            && _memberRows.Contains(focusedElement) ? focusedElement.name : null;
        UpdateMemberControls();
        var members = Members();
        // With keepSelection set, the page jumps to the one holding the selected member: with 5
        // rows per page, index 12 gives page 12 / 5 = 2.
        var selectedPage = keepSelection && selectedName != null ? members.FindIndex(member => member.member_name == selectedName) : -1;
        if (selectedPage >= 0) page = selectedPage / _memberPageSize;
        // Ceiling division with a floor of one page keeps an empty list valid: 12 members at 5 per
        // page give (12 + 4) / 5 = 3 pages, and page is then clamped to 0..2.
        var pageCount = Math.Max(1, (members.Count + _memberPageSize - 1) / _memberPageSize);
        page = UnityEngine.Mathf.Clamp(page, 0, pageCount - 1);
        var rows = members.Skip(page * _memberPageSize).Take(_memberPageSize).ToList();
        // When the selected member is not on this page, the first row becomes the selection; an
        // empty page clears selectedName.
        var selected = rows.FirstOrDefault(m => m.member_name == selectedName) ?? rows.FirstOrDefault();
        selectedName = selected?.member_name;
        _memberRows.Clear();
        foreach (var member in rows) AddMemberSheetRow(_memberRows, member);
        if (members.Count == 0) _memberRows.Add(Text(EmptyMembersText(), "gq-sheet-empty"));
        RenderMemberSheetPages(members.Count, pageCount);
        RenderMemberSheetFooter(selected);
        // Focus is only restored if a row held it before the rebuild; if that row is gone, for
        // example after moving to another page, the selected row is focused instead.
        if (focusedName == null)
        {
            return;
        }
        var restored = _memberRows.Q(focusedName);
        if (restored == null)
        {
            FocusSelectedMember();
            return;
        }
        restored.Focus();
    }

    void SizeMemberControls(bool phoneFloor)
    {
        // The selection summary is moved: into the pages bar on phones and to the front of the
        // footer otherwise.
        var action = Q("MemberSelection");
        if (phoneFloor)
        {
            Q("MemberPages").Insert(0, action);
        }
        else Q("MemberFooter").Insert(0, action);
        foreach (var containerName in new[] { "MemberControls", "MemberHeaders" })
        {
            foreach (var button in Q(containerName).Query<UnityEngine.UIElements.Button>().ToList())
            {
                // Outside the phone layout, the inline height and minHeight set by Touch are
                // cleared so the stylesheet sizes the buttons again.
                if (phoneFloor) Touch(button);
                else button.style.height = button.style.minHeight = UnityEngine.UIElements.StyleKeyword.Null;
            }
        }
    }

    public void FocusSelectedMember()
    {
        // Rows are found by the name "Guild/MemberRow/" plus the member name; the null-conditional
        // covers a member with no row on the shown page.
        if (IsMembers && selectedName != null)
        {
            Root.Q("Guild/MemberRow/" + selectedName)?.Focus();
        }
    }

    void OnMemberRowsGeometryChanged(UnityEngine.UIElements.GeometryChangedEvent evt)
    {
        // Events that arrive while another tab is shown or while the list has no height are
        // ignored, so the page size is not reduced to one row.
        if (!IsMembers || evt.newRect.height <= 0)
        {
            return;
        }
        // The rows that fit are floor(height / row height), clamped to 1..8: a 300-pixel list with
        // 44-pixel rows gives 6.
        var measuredRows = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt(evt.newRect.height / MemberRowHeight), 1, 8);
        // Re-rendering only when the count changes keeps the geometry events that the rebuild may
        // raise from repeating it.
        if (_memberPageSize == measuredRows)
        {
            return;
        }
        _memberPageSize = measuredRows;
        // Passing true keeps the selected member visible by moving to their page under the new
        // page size.
        RenderMemberSheet(true);
    }

    void AddMemberSheetRow(UnityEngine.UIElements.VisualElement container, PlayerGuild.GuildMembersInfo member)
    {
        // A click selects the member and re-renders without keepSelection, so the page stays as it
        // is; the row name is what focus restore and FocusSelectedMember look up.
        var row = new UnityEngine.UIElements.Button(() => { selectedName = member.member_name; RenderMemberSheet(); }) { name = "Guild/MemberRow/" + member.member_name, tooltip = member.member_name };
        // The submit and Enter handlers are registered in the trickle-down phase, so they select
        // the member and re-render before the button handles the event itself.
        row.RegisterCallback<UnityEngine.UIElements.NavigationSubmitEvent>(_ => { selectedName = member.member_name; RenderMemberSheet(true); row.Focus(); }, UnityEngine.UIElements.TrickleDown.TrickleDown);
        row.RegisterCallback<UnityEngine.UIElements.KeyDownEvent>(evt => { if (evt.keyCode == UnityEngine.KeyCode.Return || evt.keyCode == UnityEngine.KeyCode.KeypadEnter) { selectedName = member.member_name; RenderMemberSheet(true); row.Focus(); } }, UnityEngine.UIElements.TrickleDown.TrickleDown);
        foreach (var className in new[] { "ll-btn", "ll-v3-button", "gq-button", "gq-sheet-row" }) row.AddToClassList(className);
        if (Root.ClassListContains("gq-phone-floor"))
        {
            Touch(row);
        }
        row.EnableInClassList("gq-selected", member.member_name == selectedName);
        // Cells ignore picking so pointer input reaches the row button underneath.
        var classCell = new UnityEngine.UIElements.VisualElement { name = "Guild/MemberCell/class", pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
        classCell.AddToClassList("gq-sheet-cell");
        classCell.AddToClassList("gq-col-class");
        var classIcon = Icon("guild_v3_members", "Guild/MemberClass");
        GuildMemberRoleHelper.ApplyClassIcon(classIcon, member.member_class);
        // The member's class string is used as the localisation key, with the no-class text as the
        // fallback caption.
        classIcon.tooltip = L(member.member_class ?? "", L("ui.guild.quest.noclass", "Class not supplied"));
        classCell.Add(classIcon);
        row.Add(classCell);
        AddMemberCell(row, "name", member.member_name);
        // The senior style is applied only to owners ("7") and moderators ("3").
        AddMemberCell(row, "role", Role(member.member_role)).EnableInClassList("gq-sheet-senior", member.member_role == "7" || member.member_role == "3");
        AddMemberCell(row, "level", member.member_level.ToString());
        // A rebirth count of 0 is shown as a dash.
        AddMemberCell(row, "rebirth", member.member_rebirth == 0 ? "—" : member.member_rebirth.ToString());
        var lastSeenCell = new UnityEngine.UIElements.VisualElement { name = "Guild/MemberCell/lastseen", pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
        lastSeenCell.AddToClassList("gq-sheet-cell");
        lastSeenCell.AddToClassList("gq-col-lastseen");
        var dot = new UnityEngine.UIElements.VisualElement { pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
        dot.AddToClassList("gq-sheet-dot");
        // A member counts as online only when is_online is exactly "1"; every other value shows
        // the offline dot.
        dot.EnableInClassList("gq-sheet-dot-offline", member.is_online != "1");
        lastSeenCell.Add(dot);
        var presence = Text(MemberPresence(member), "gq-sheet-presence");
        presence.EnableInClassList("gq-sheet-online", member.is_online == "1");
        lastSeenCell.Add(presence);
        row.Add(lastSeenCell);
        // The server is shown only for online members that have one, resolved through
        // RemoteData.WorldName; otherwise a dash is shown.
        AddMemberCell(row, "server", member.is_online == "1" && !String.IsNullOrEmpty(member.member_server)
            ? RemoteData.WorldName(member.member_server)
            : "—");
        container.Add(row);
    }

    string EmptyMembersText() => EmptyMembersText(MemberController?.QuestRefreshing ?? false, AllMembers().Count);

    public static string EmptyMembersText(bool refreshing, int rosterCount)
    {
        // "Loading..." is shown only while a refresh runs and the full roster is empty; a refresh
        // with 20 known members and no match still says no members match the filter.
        return refreshing && rosterCount == 0
            ? L("ui.guild.loading", "Loading...")
            : L("ui.guild.members.empty.filter", "No members match filter.");
    }

    /// <summary>
    /// Returns the label so callers can add classes, as the role cell does; the tooltip repeats the
    /// value for text the cell may cut off.
    /// </summary>
    static UnityEngine.UIElements.Label AddMemberCell(UnityEngine.UIElements.VisualElement row, string column, string value)
    {
        var cell = Text(value, "gq-sheet-cell");
        cell.name = "Guild/MemberCell/" + column;
        cell.AddToClassList("gq-col-" + column);
        cell.tooltip = value;
        row.Add(cell);
        return cell;
    }

    static string MemberPresence(PlayerGuild.GuildMembersInfo member)
    {
        // The checks run in order: online, then never seen, then an unparseable value
        // (ParseLastSeen returning MinValue), which is shown as the raw string.
        if (member.is_online == "1") return L("ui.guild.members.filter.online", "Online");
        if (String.IsNullOrEmpty(member.member_last_online)) return L("ui.guild.members.lastseen.never", "Never seen");
        var lastSeen = GuildMemberSortHelper.ParseLastSeen(member.member_last_online);
        if (lastSeen == DateTime.MinValue) return member.member_last_online;
        // Days are counted between UTC calendar dates, so a future date counts as today; 3 days
        // gives "3d ago", and 30 or more days gives a month and day formatted with DateCulture.
        var days = (DateTime.UtcNow.Date - lastSeen.Date).Days;
        if (days <= 0) return L("ui.guild.lastseen.today", "Today");
        if (days == 1) return L("ui.guild.lastseen.yesterday", "Yesterday");
        if (days >= 30) return lastSeen.ToString("MMM d", GuildUiLocalization.DateCulture);
        return String.Format(L("ui.guild.lastseen.daysago", "{0}d ago"), days);
    }

    void RenderMemberSheetPages(int total, int count)
    {
        // The range is 1-based: page 2 of 5-row pages with 12 members gives "11–12 of 12 members".
        var range = total == 0 ? EmptyMembersText() : String.Format(L("ui.guild.sheet.range", "{0}–{1} of {2} members"), page * _memberPageSize + 1, Math.Min((page + 1) * _memberPageSize, total), total);
        var accountCount = String.Format(L("ui.guild.sheet.page", "Page {0} of {1}"), page + 1, count);
        Set("MemberRange", range);
        // On phones, the page count and range share one label, which RenderMemberSheetFooter then
        // extends.
        Set("MemberPageCount", Root.ClassListContains("gq-phone-floor") ? accountCount + "\n" + range : accountCount);
        var pages = Q("MemberPageButtons");
        pages.Clear();
        // Previous is disabled on the first page, so its target of -1 is never used; Next is
        // disabled on the last page in the same way.
        AddMemberPageButton(pages, "MemberPrevious", "‹", (page - 1, page > 0));
        // Up to four page buttons are shown, starting one before the current page and shifted back
        // so they end at the last page: with 10 pages, page 5 shows indices 4–7 and page 9 shows
        // 6–9.
        var firstPage = Math.Max(0, Math.Min(page - 1, count - 4));
        for (var number = firstPage; number < Math.Min(firstPage + 4, count); number++)
        {
            var target = number;
            var button = AddMemberPageButton(pages, "MemberPage/" + number, (number + 1).ToString(), (target, true));
            button.EnableInClassList("gq-selected", number == page);
        }
        AddMemberPageButton(pages, "MemberNext", "›", (page + 1, page + 1 < count));
    }

    UnityEngine.UIElements.Button AddMemberPageButton(UnityEngine.UIElements.VisualElement parent, string name, string caption, (int page, bool enabled) destination)
    {
        // Page buttons re-render without keepSelection, so the selection moves to the new page's
        // first row.
        var button = new UnityEngine.UIElements.Button(() => { page = destination.page; RenderMemberSheet(); }) { name = "Guild/" + name, text = caption };
        foreach (var className in new[] { "ll-btn", "ll-v3-button", "gq-button", "gq-sheet-page-button" }) button.AddToClassList(className);
        if (Root.ClassListContains("gq-phone-floor"))
        {
            Touch(button);
        }
        button.SetEnabled(destination.enabled);
        parent.Add(button);
        return button;
    }

    void RenderMemberSheetFooter(PlayerGuild.GuildMembersInfo member)
    {
        // Both containers are cleared on every render, so a null member leaves the summary and
        // actions empty.
        var summary = Q("MemberSelection");
        summary.Clear();
        var actions = Q("MemberActions");
        actions.Clear();
        if (member != null)
        {
            var classIcon = Icon("guild_v3_members", "Guild/SelectedMemberClass");
            GuildMemberRoleHelper.ApplyClassIcon(classIcon, member.member_class);
            summary.Add(classIcon);
            var identity = new UnityEngine.UIElements.VisualElement();
            identity.AddToClassList("gq-grow");
            summary.Add(identity);
            var name = Text(member.member_name, "gq-sheet-selected-name");
            name.name = "Guild/SelectedMemberName";
            name.tooltip = member.member_name;
            identity.Add(name);
            identity.Add(Text(L("ui.inventory.selected", "Selected") + " · " + Role(member.member_role), "gq-sheet-selected-rank"));
            // The controller fills the actions container with its own buttons; the icons below are
            // added only to the named buttons it created.
            MemberController?.BindQuestActions(member, actions);
            if (Root.ClassListContains("gq-phone-floor"))
            {
                foreach (var button in actions.Query<UnityEngine.UIElements.Button>().ToList())
                {
                    Touch(button);
                }
            }
            AddMemberActionIcon("Whisper", "guild_popup_whisper_v3");
            AddMemberActionIcon("Promote", "guild_popup_promote_v3");
            AddMemberActionIcon("Demote", "guild_popup_demote_v3");
            AddMemberActionIcon("Remove", "guild_action_leave");
            AddMemberActionIcon("More", "guild_v3_options");
        }
        // The member and online counts use the full roster, not the filtered list.
        var all = AllMembers();
        var online = String.Format(L("ui.guild.sheet.online", "{0} online"), all.Count(m => m.is_online == "1"));
        if (Root.ClassListContains("gq-phone-floor"))
        {
            // This appends to the label that RenderMemberSheetPages has just set, so it must run
            // after that method in each render.
            var pageCount = (UnityEngine.UIElements.Label)Q("MemberPageCount");
            pageCount.text += "\n" + online;
        }
        else Set("MemberCount", String.Format(L("ui.guild.sheet.count", "{0} members"), all.Count) + "\n" + online);
    }

    void AddMemberActionIcon(string action, string sprite)
    {
        // A missing action button is skipped; otherwise its text is moved into a caption label
        // placed after the icon.
        var button = Root.Q<UnityEngine.UIElements.Button>("Guild/" + action);
        if (button == null) return;
        var caption = button.text;
        button.text = String.Empty;
        button.Add(Icon(sprite, null));
        button.Add(Text(caption, "gq-sheet-action-caption"));
    }

    /// <summary>
    /// The egg and war permissions are hidden unless their features are enabled; every other key is
    /// always shown.
    /// </summary>
    bool PermShown(string key) => (ShowGuildEggPresentation || key != "egg") && (WarAvailable || key != "war");

    void RenderRanks(PlayerGuild guild)
    {
        // A null guild gives role "0". An unlisted selectedRank is replaced by the player's own
        // rank when listed, otherwise by "7".
        var currentRank = (guild?.PlayerGuildRole ?? 0).ToString();
        if (!MemberRanks.Contains(selectedRank)) selectedRank = MemberRanks.Contains(currentRank) ? currentRank : "7";
        var table = new UnityEngine.UIElements.VisualElement { name = "Guild/RankTable" };
        table.AddToClassList("gq-rank-table");
        body.Add(table);
        var phoneRanks = Root.ClassListContains("gq-phone-floor");
        var roster = phoneRanks ? new UnityEngine.UIElements.VisualElement() : table;
        UnityEngine.UIElements.VisualElement permissions = null;
        // On phones, the table is split into a roster and a panel that lists the selected rank's
        // permissions, where the rank's number is at least the permission's minimum role.
        if (phoneRanks)
        {
            table.AddToClassList("gq-rank-phone");
            roster.AddToClassList("gq-rank-roster");
            table.Add(roster);
            permissions = new UnityEngine.UIElements.VisualElement { name = "Guild/RankPermissions" };
            permissions.AddToClassList("gq-rank-permissions");
            table.Add(permissions);
            var selectedRole = Int32.Parse(selectedRank);
            Section(permissions, Role(selectedRank));
            for (var permission = 0; permission < PermKeys.Length; permission++)
            {
                if (PermShown(PermKeys[permission]) && selectedRole >= PermMinRole[permission])
                    permissions.Add(Text(L("ui.guild.quest.perm." + PermKeys[permission], PermCaptions[permission]), "gq-rank-permission"));
            }
        }
        var header = new UnityEngine.UIElements.VisualElement { name = "Guild/RankHeader" };
        header.AddToClassList("gq-rank-header");
        roster.Add(header);
        header.Add(RankCell(L("ui.guild.sheet.rank", "Rank"), "gq-rank-name", "gq-muted"));
        header.Add(RankCell(L("ui.guild.tab.members", "Members"), "gq-rank-count", "gq-muted"));
        // Outside the phone layout, each shown permission gets a header column instead.
        for (var permission = 0; permission < PermKeys.Length; permission++)
        {
            if (!phoneRanks && PermShown(PermKeys[permission]))
                header.Add(RankCell(L("ui.guild.quest.perm." + PermKeys[permission], PermCaptions[permission]), "gq-rank-perm", "gq-muted"));
        }
        CompactDetails();
        var members = AllMembers();
        foreach (var rank in MemberRanks)
        {
            // Permission ticks compare the numeric role with each minimum: rank "3" against a
            // minimum of 2 gets a tick.
            var roleValue = Int32.Parse(rank);
            // Selecting a rank re-runs the whole Render so both the roster and the permission
            // panel follow it.
            var row = new UnityEngine.UIElements.Button(() => { selectedRank = rank; Render(); }) { name = "Guild/RankRow/" + rank };
            foreach (var className in new[] { "ll-btn", "ll-v3-button", "gq-button", "gq-rank-row" }) row.AddToClassList(className);
            row.EnableInClassList("gq-selected", rank == selectedRank);
            row.Add(RankCell(Role(rank), "gq-rank-name", "gq-row-title"));
            row.Add(RankCell(members.Count(m => m.member_role == rank).ToString(), "gq-rank-count", "gq-value"));
            for (var permission = 0; permission < PermKeys.Length; permission++)
            {
                if (!phoneRanks && PermShown(PermKeys[permission]))
                {
                    var tick = RankCell(roleValue >= PermMinRole[permission] ? "✓" : "", "gq-rank-perm", "gq-value");
                    tick.name = "Guild/RankTick/" + rank + "/" + PermKeys[permission];
                    row.Add(tick);
                }
            }
            if (phoneRanks)
            {
                Touch(row);
            }
            else SizeRow(row, MemberRanks.Length, 44f, 0);
            roster.Add(row);
        }
        // Manage members shows the sheet for the selected rank with the online filter reset to
        // All.
        Action("ManageMembers", L("ui.guild.quest.managemembers", "Manage members"), () => { memberRank = selectedRank; MemberController?.SetQuestFilter(GuildMemberSortHelper.MembersOnlineFilter.All); Go(GuildPanelController.GuildTab.Members); });
        var manage = footer.Q<UnityEngine.UIElements.Button>("Guild/ManageMembers");
        Touch(manage);
        // On phones, the manage button moves into the permission panel and the footer is hidden.
        if (permissions != null)
        {
            permissions.Add(manage);
            Visible(footer, false);
        }
    }

    static UnityEngine.UIElements.Label RankCell(string text, params string[] classes)
    {
        // Rich text is turned off so captions show literally, and picking is ignored so clicks
        // reach the row.
        var cell = new UnityEngine.UIElements.Label(text) { enableRichText = false, pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
        foreach (var cssClass in classes) cell.AddToClassList(cssClass);
        return cell;
    }

    void RenderRecordStatistics(UnityEngine.UIElements.VisualElement content)
    {
        // Styles the statistics content and mounts the detail, all-roster and events sheets
        // through MountRecordOverlay.
        content.AddToClassList("gq-record-statistics");
        content.Q(null, "stats-kpi-grid")?.AddToClassList("gq-record-stat-grid");
        MountRecordOverlay("stats-detail-sheet");
        MountRecordOverlay("stats-allroster-sheet");
        MountRecordOverlay("stats-events-sheet");
    }

    void RecordsEntries()
    {
        foreach (var tab in RecordTabs)
        {
            var destination = tab;
            var key = tab.ToString().ToLowerInvariant();
            // Achievements uses its own caption key; the other tabs use their lower-case tab name,
            // and recentdeaths uses the "deaths" icon.
            var captionKey = tab == GuildPanelController.GuildTab.Achievements ? "ui.guild.achievements.tab" : "ui.guild.tab." + key;
            Entry(key, L(captionKey, tab.ToString()), "", "guild_v3_" + (key == "recentdeaths" ? "deaths" : key), () => Go(destination));
        }
    }

    void RememberRecordsScroll()
    {
        // Each record's scroll offset is saved under its key before the scroll view reference is
        // dropped.
        if (recordsScroll != null && renderedRecord != null)
            recordOffsets[renderedRecord] = recordsScroll.scrollOffset;
        recordsScroll = null;
    }
}
