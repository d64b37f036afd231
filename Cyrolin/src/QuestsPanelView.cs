/*
 * Builds and runs a UI Toolkit quest panel cloned from the QuestsV3 UXML, with a paged quest list
 * on one side and a detail pane of objectives, rewards, buttons and dialogs on the other. The list
 * has three modes: the player's accepted quest logs, an NPC's offers with cooldown times, and the
 * weekly quest ladder taken from the quest database. Refresh is the hub, run by a one-second
 * scheduled tick and after each state change. It rebuilds the quest list, paginates it, rebuilds
 * row elements only when the list key changes and rebuilds the detail pane only when a detail
 * signature changes. Player actions go through Request, which records one pending id and action
 * with a reply deadline; ServerLogChanged, ServerWarning or the deadline clears it. Paging uses a
 * fixed row capacity in Layout on touch screens and measured row heights in LayoutDesktop and
 * DesktopPack on desktop, and Dispose detaches the handlers registered in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Owns the cloned UI tree and a subscription to the static FeatureStateReader.Changed event, so
/// Dispose must run to remove both; after Dispose, Refresh and Layout return immediately.
/// </summary>
public sealed class QuestsPanelView : IDisposable
{
    /// <summary>
    /// Fixed at construction; it picks the paging functions, the button styling and the layout
    /// routine used everywhere else.
    /// </summary>
    private readonly bool desktop;
    private bool desktopSmall;
    /// <summary>
    /// Usable screen rect in screen pixels as passed to SetViewport; only read when desktopPixels
    /// is positive in both axes.
    /// </summary>
    private Rect desktopSafe;
    /// <summary>
    /// Screen size in pixels matching desktopSafe; zero means the panel fills its whole parent.
    /// </summary>
    private Vector2 desktopPixels;
    private VisualElement desktopParent;
    /// <summary>
    /// Measured height of each rendered row by quest id, bottom margin included; DesktopPack falls
    /// back to the smallest measured height for rows never rendered.
    /// </summary>
    private readonly Dictionary<int, float> desktopRowHeights = new Dictionary<int, float>();
    /// <summary>
    /// Index into quests of the first entry on each desktop page, so page p covers
    /// desktopPageStarts[p] up to the next start; it starts as { 0 } so paging works before the
    /// first pack.
    /// </summary>
    private readonly List<int> desktopPageStarts = new List<int>{ 0 };
    /// <summary>
    /// List width and font size the cached row heights were measured at; a change clears
    /// desktopRowHeights because text wrapping and line height would differ.
    /// </summary>
    private Vector2 desktopHeightKey;
    /// <summary>
    /// List height the current desktop pages were packed for; only a change to it triggers a repack
    /// from LayoutDesktop.
    /// </summary>
    private float desktopListHeight;
    /// <summary>
    /// Reads the custom USS float property "--qpc-" plus name from the resolved root style, for
    /// example "--qpc-row-step", and returns the fallback when the stylesheet does not define it.
    /// </summary>
    private float DesktopToken(string name, float fallback)
    {
        return root.customStyle.TryGetValue(new CustomStyleProperty<float>("--qpc-" + name), out float value) ? value : fallback;
    }
    /// <summary>
    /// Rearranges the shared UXML into the desktop arrangement by moving existing elements, then
    /// hooks relayout to style resolution and parent resizes. The parent handler is a named method
    /// so Dispose can unregister it.
    /// </summary>
    private void PrepareDesktop(VisualElement parent)
    {
        // Stored for LayoutDesktop, which sizes the panel from this element, and for Dispose.
        desktopParent = parent;
        root.AddToClassList("qpc");
        // Clears the 6-point inline margin the constructor set, so the desktop stylesheet value
        // applies.
        Q<Label>("Meta").style.marginTop = StyleKeyword.Null;
        { var header = Q<VisualElement>("Header"); header.Insert(header.IndexOf(Q<Button>("Close")), Q<VisualElement>("TimerRow")); }
        // On desktop the quest count sits in the list heading and, further down, Tags is placed
        // above the title and the footer gets Track first and Action just before Status.
        Q<VisualElement>("ListHeading").Add(Q<Label>("Count"));
        Q<Label>("Title").parent.Insert(0, Q<Label>("Tags"));
        { var footer = Q<VisualElement>("Footer"); footer.Insert(0, Q<Button>("Track")); footer.Insert(footer.IndexOf(Q<Label>("Status")), Q<Button>("Action")); }
        // Desktop pages the list instead of scrolling it, so the scrollbar of Body is hidden.
        Q<ScrollView>("Body").verticalScrollerVisibility = ScrollerVisibility.Hidden;
        root.RegisterCallback<CustomStyleResolvedEvent>(_ => LayoutDesktop());
        parent.RegisterCallback<GeometryChangedEvent>(DesktopParentChanged);
        Q<VisualElement>("Footer").RegisterCallback<GeometryChangedEvent>(_ => PlaceNotice());
    }
    private void DesktopParentChanged(GeometryChangedEvent evt) { LayoutDesktop(); }
    /// <summary>
    /// Places the window inside the usable screen rect and repacks pages when the list height
    /// changes. Returns until the parent has a finite positive size, which it lacks before its
    /// first layout pass.
    /// </summary>
    private void LayoutDesktop()
    {
        if (disposed || desktopParent == null) return;
        var outer = desktopParent.layout.size;
        if (!float.IsFinite(outer.x) || !float.IsFinite(outer.y) || outer.x <= 0 || outer.y <= 0) return;
        bool small = false;
        bool smallChanged = small != desktopSmall;
        desktopSmall = small;
        root.EnableInClassList("qpc-small", small);
        // Without screen pixels the window fills the whole parent.
        float x = 0, y = 0, w = outer.x, h = outer.y;
        // Scales the screen rect into panel units; y becomes the top inset because screen y runs
        // bottom-up. Example: pixels 2000×1000, parent 1000×500, rect xMin 100, yMin 40, yMax 950,
        // height 910 gives x 50, y 25, h 455.
        if (desktopPixels.x > 0 && desktopPixels.y > 0)
        {
            x = desktopSafe.xMin * outer.x / desktopPixels.x;
            y = (desktopPixels.y - desktopSafe.yMax) * outer.y / desktopPixels.y;
            w = desktopSafe.width * outer.x / desktopPixels.x;
            h = desktopSafe.height * outer.y / desktopPixels.y;
        }
        // outer.y − y − h equals the scaled yMin, 20 in the example above, so Place receives the
        // usable rect with its y measured from the bottom.
        PanelWindowSizing.Place(root, new Rect(x, outer.y - y - h, w, h), outer);
        var rect = list.layout;
        // List layout can still be NaN right after the panel is attached.
        if (!float.IsFinite(rect.height)) return;
        // Any change of list width or font size invalidates every measured row height at once.
        var rowKey = new Vector2(list.layout.width, root.resolvedStyle.fontSize);
        if (rowKey != desktopHeightKey)
        {
            desktopHeightKey = rowKey;
            desktopRowHeights.Clear();
        }
        // Clearing the list signature forces ListChanged to rebuild the rows on the next Refresh.
        if (smallChanged) listSignature = "";
        // Refreshing only on a real height change matters because Refresh rebuilds rows, whose
        // geometry events lead back here.
        if (rect.height != desktopListHeight || smallChanged)
        {
            desktopListHeight = rect.height;
            Refresh();
        }
        // The Story button is a compact-layout feature and stays hidden on desktop.
        Visible(Q<Button>("Story"), false);
    }
    /// <summary>
    /// Records the rendered height of a desktop row so DesktopPack can fill pages with real sizes.
    /// Rows carry their quest id in userData (set in Refresh); other targets and NaN heights are
    /// ignored.
    /// </summary>
    private void DesktopRowChanged(GeometryChangedEvent evt)
    {
        var row = (VisualElement)evt.target;
        if (!(row.userData is int id) || !float.IsFinite(evt.newRect.height)) return;
        var height = evt.newRect.height + row.resolvedStyle.marginBottom;
        // Skipping near-equal heights stops the loop where Refresh rebuilds rows, the rows fire
        // geometry events and those call Refresh again.
        if (desktopRowHeights.TryGetValue(id, out var old) && Mathf.Approximately(old, height)) return;
        desktopRowHeights[id] = height;
        Refresh();
    }
    /// <summary>
    /// Greedily splits quests into desktop pages whose summed row heights fit the list height. A
    /// page always takes at least one row, so a row taller than the list still gets its own page.
    /// Example: limit 206 and four rows of 64 fill 192 after three rows; the fourth would reach
    /// 256, so the starts become [0, 3].
    /// </summary>
    private void DesktopPack()
    {
        // Remembers the first quest index of the page on screen so the same quests stay visible
        // after repacking.
        var current = desktopPageStarts[Mathf.Clamp(page, 0, desktopPageStarts.Count - 1)];
        var row = float.MaxValue;
        foreach (var height in desktopRowHeights.Values) row = Mathf.Min(row, height);
        // When nothing has been measured yet every row is assumed to be the row-step token, 64 by
        // default.
        if (row == float.MaxValue) row = DesktopToken("row-step", 64f);
        // The gap token adds slack for the last row's bottom margin, which is counted in each
        // measured height but needs no space after it.
        var limit = desktopListHeight + DesktopToken("row-gap-count", 6f);
        var used = 0f;
        desktopPageStarts.Clear();
        desktopPageStarts.Add(0);
        for (var i = 0; i < quests.Count; i++)
        {
            var height = desktopRowHeights.TryGetValue(quests[i]._quest_ID, out var measured) ? measured : row;
            // used > 0 keeps at least one row on each page.
            if (used > 0 && used + height > limit)
            {
                desktopPageStarts.Add(i);
                used = 0;
            }
            used += height;
        }
        // Maps the remembered index onto the new starts; with starts [0, 3], index 4 maps to page
        // 1.
        page = DesktopPageOf(current);
    }
    /// <summary>
    /// Finds the last page whose start is at or before index by walking down from the final page;
    /// index 0 always lands on page 0.
    /// </summary>
    private int DesktopPageOf(int index)
    {
        var page = desktopPageStarts.Count - 1;
        while (page > 0 && desktopPageStarts[page] > index) page--;
        return page;
    }
    /// <summary>
    /// Touch layouts page by the fixed capacity: capacity 5 puts page 2 at index 10. Desktop clamps
    /// p into the range of known pages.
    /// </summary>
    private int PageStart(int p)
    {
        return desktop ? desktopPageStarts[Mathf.Clamp(p, 0, desktopPageStarts.Count - 1)] : p * capacity;
    }
    /// <summary>
    /// On desktop the last page ends at the list end; on touch, 12 quests with capacity 5 give page
    /// 2 the range 10 to 12.
    /// </summary>
    private int PageEnd(int p)
    {
        if (desktop) return p + 1 < desktopPageStarts.Count ? desktopPageStarts[p + 1] : quests.Count;
        return Math.Min(quests.Count, (p + 1) * capacity);
    }
    /// <summary>
    /// Never below 1, so an empty list still shows page "1 / 1" and the page clamp in Refresh stays
    /// valid.
    /// </summary>
    private int PageCount
    {
        get { return desktop ? desktopPageStarts.Count : Math.Max(1, (quests.Count + capacity - 1) / capacity); }
    }
    private int PageOf(int index)
    {
        return desktop ? DesktopPageOf(index) : index / capacity;
    }
    /// <summary>
    /// Desktop reward row with icon, name and value in separate labels; the value uses the "N0"
    /// format, 12345 giving "12,345" under an English culture.
    /// </summary>
    private void DesktopRewardValue(VisualElement parent, Func<string> name, long value, Sprite sprite)
    {
        var row = new VisualElement();
        row.AddToClassList("qv-reward");
        parent.Add(row);
        row.Add(new Image { sprite = AtlasIcon.Resolve(sprite), scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore });
        row.Add(Text(name, "qpc-reward-name"));
        row.Add(Text(() => value.ToString("N0"), "qpc-reward-value"));
    }
    /// <summary>
    /// Opens a hunt from outside the panel in the accepted-log mode. A hunt without an active log
    /// becomes a preview, which Refresh inserts at the top with the state "Preview"; Select then
    /// does nothing if the quest is absent from the list.
    /// </summary>
    internal void ShowHunt(Quest quest)
    {
        ShowAccepted();
        if (Log(quest._quest_ID) == null)
        {
            huntPreview = quest;
            Refresh();
        }
        Select(quest._quest_ID);
    }
    /// <summary>
    /// Keeps hunt cards either fully visible or hidden while the detail body scrolls. Scrolling
    /// reruns the row update 1 ms later and the snap 150 ms later; ExecuteLater restarts a
    /// scheduled item, so the snap only runs once scrolling pauses.
    /// </summary>
    private void BindHuntScroll()
    {
        var body = Q<ScrollView>("Body");
        body.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => UpdateHuntRows());
        body.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => UpdateHuntRows());
        // Both scheduled items are created paused so they only run when a scroll event schedules
        // them.
        huntRowsRefresh = body.schedule.Execute(UpdateHuntRows);
        huntRowsRefresh.Pause();
        var settle = body.schedule.Execute(RevealNearestHuntRow);
        settle.Pause();
        // Plain quest details have no hunt rows, and scroll events then do nothing.
        body.verticalScroller.valueChanged += _ =>
        {
            if (huntRows.Count == 0) return;
            huntRowsRefresh.ExecuteLater(1);
            settle.ExecuteLater(150);
        };
        localization.Bind(Q<Label>("HuntMore"), () => L("ui.quests.hunt.more", "Scroll for more ↓"));
    }
    /// <summary>
    /// Hides each hunt row that is not fully inside the body viewport and shows the "scroll for
    /// more" label while any row reaches below it.
    /// </summary>
    private void UpdateHuntRows()
    {
        if (huntRows.Count == 0) return;
        var viewport = Q<ScrollView>("Body").contentViewport.worldBound;
        if (viewport.height <= 0) return;
        var more = false;
        foreach (var row in huntRows)
        {
            var bounds = row.worldBound;
            // Visibility, not display, is used so hidden rows keep their space and the scroll
            // content height stays the same.
            row.style.visibility = HuntRowFits(bounds, viewport) ? Visibility.Visible : Visibility.Hidden;
            // The 1-pixel tolerance stops rounding in world bounds from showing the label when the
            // last row only touches the edge.
            more |= bounds.yMax > viewport.yMax + 1f;
        }
        Visible(Q<Label>("HuntMore"), more);
    }
    /// <summary>
    /// A row fits only with non-zero height and both edges inside the viewport with 1 pixel of
    /// tolerance.
    /// </summary>
    private static bool HuntRowFits(Rect bounds, Rect viewport)
    {
        return bounds.height > 0 && bounds.yMin >= viewport.yMin - 1f && bounds.yMax <= viewport.yMax + 1f;
    }
    /// <summary>
    /// After scrolling stops, moves the body the least distance needed for some hunt row to be
    /// fully visible. Example: offset 100, viewport 0 to 300, a row from 250 to 350 gives top 350
    /// and bottom 150; clamping 100 into that range gives 150, a 50-point scroll down.
    /// </summary>
    private void RevealNearestHuntRow()
    {
        if (huntRows.Count == 0) return;
        var body = Q<ScrollView>("Body");
        var viewport = body.contentViewport.worldBound;
        var offset = body.scrollOffset.y;
        var best = float.PositiveInfinity;
        var target = offset;
        foreach (var row in huntRows)
        {
            var bounds = row.worldBound;
            // Nothing moves if any row is already fully visible.
            if (HuntRowFits(bounds, viewport)) return;
            // Rows taller than the viewport can never fit; skipping them also keeps bottom ≤ top
            // for the clamp below.
            if (bounds.height <= 0 || bounds.height > viewport.height) continue;
            // top and bottom are the lowest and highest scroll offsets at which the row's bottom
            // and top are inside the viewport.
            var top = offset + bounds.yMin - viewport.yMin;
            var bottom = offset + bounds.yMax - viewport.yMax;
            // The result is also clamped to the scroller range, so a row near the content end may
            // stay partly out of view.
            var candidate = Mathf.Clamp(Mathf.Clamp(offset, bottom, top), 0f, body.verticalScroller.highValue);
            var distance = Mathf.Abs(candidate - offset);
            if (distance < best)
            {
                target = candidate;
                best = distance;
            }
        }
        // Setting scrollOffset fires valueChanged again, but the next snap finds a fitting row and
        // returns.
        if (!Mathf.Approximately(target, offset)) body.scrollOffset = new Vector2(0f, target);
    }
    /// <summary>
    /// World hunts are the quests in the "tier" category; null is not a hunt.
    /// </summary>
    private static bool IsWorldHunt(Quest quest)
    {
        return quest != null && quest.category == Quest.quest_categories.tier;
    }
    /// <summary>
    /// Counts objectives not yet met for the hunt heading. A missing progress entry counts as 0,
    /// and a task that is null or requires nothing counts as open. Example: requirements [10, 5]
    /// with progress [10] gives 1.
    /// </summary>
    internal static int OpenObjectives(Quest quest, QuestLogs log)
    {
        if (quest == null || quest._tasks_to_complete == null || log == null) return 0;
        var open = 0;
        for (var i = 0; i < quest._tasks_to_complete.Count; i++)
        {
            // Progress is positional: log.tp[i] belongs to task i.
            var progress = log.tp != null && i < log.tp.Count ? log.tp[i] : 0;
            var task = quest._tasks_to_complete[i];
            var required = task != null ? task.RequiredAmount(log.ds) : 0;
            if (required <= 0 || progress < required) open++;
        }
        return open;
    }
    /// <summary>
    /// True when the server marks the log done but some task is still below its requirement; null
    /// tasks are skipped, and DoneText then shows "Materials needed" instead of "Completed".
    /// </summary>
    internal static bool DoneButShort(Quest quest, QuestLogs log)
    {
        if (quest == null || quest._tasks_to_complete == null || log == null || log.log != QuestLogs.status.done) return false;
        for (var i = 0; i < quest._tasks_to_complete.Count; i++)
        {
            var task = quest._tasks_to_complete[i];
            if (task == null) continue;
            var progress = log.tp != null && i < log.tp.Count ? log.tp[i] : 0;
            if (progress < task.RequiredAmount(log.ds)) return true;
        }
        return false;
    }
    internal static string DoneText(Quest quest, QuestLogs log)
    {
        return DoneButShort(quest, log) ? L("ui.quests.v3.short", "Materials needed") : L("ui.quests.v3.completed", "Completed");
    }
    /// <summary>
    /// Adds the open-objective count only to active world hunts, for example "Objectives · 2 still
    /// open"; finished or inactive ones keep the plain heading.
    /// </summary>
    internal static string ObjectivesHeading(Quest quest, QuestLogs log)
    {
        var heading = L("ui.quests.v3.objectives", "Objectives");
        if (!IsWorldHunt(quest) || log == null || log.log != QuestLogs.status.on) return heading;
        var open = OpenObjectives(quest, log);
        if (open <= 0) return heading;
        return heading + " · " + string.Format(L("ui.quests.hunt.open", "{0} still open"), open);
    }
    /// <summary>
    /// Late hunts, beyond unlock step 50 with the LateHuntsOn switch set, get the card layout, the
    /// preset step from Ds and shorter reward text.
    /// </summary>
    private static bool IsLateWorldHunt(Quest quest)
    {
        return QuestsCenter.LateHuntsOn && IsWorldHunt(quest) && quest.unlock_difficulty_step > 50;
    }
    /// <summary>
    /// Current-tier hunt wording applies to players with 1 to 10 rebirths when the
    /// world_hunt_current_tier_v1 feature is on.
    /// </summary>
    internal static bool UsesCurrentTierHuntText(PlayerGeneral player)
    {
        return player != null && player.PlayerStats != null
            && player.PlayerStats.Total_rebirths >= 1 && player.PlayerStats.Total_rebirths <= LastCurrentTierHuntRebirth
            && player.FeatureOn("world_hunt_current_tier_v1");
    }
    /// <summary>
    /// Null means no warning; one is given when kills at the current step would not count because
    /// it is below the hunt step and the any-tier wording is off.
    /// </summary>
    internal static string OffTierWarning(int currentStep, int huntStep, bool anyTier)
    {
        if (!anyTier && currentStep < huntStep)
            return string.Format(L("ui.quests.hunt.off_tier", "Your kills on tier {0} do not count for this hunt. Change to tier {1} or higher."), currentStep, huntStep);
        return null;
    }
    /// <summary>
    /// The warning is only relevant while the hunt is active.
    /// </summary>
    internal static bool ShowsOffTierWarning(Quest quest, QuestLogs log, int currentStep, int huntStep, bool anyTier)
    {
        return IsWorldHunt(quest) && log != null && log.log == QuestLogs.status.on && OffTierWarning(currentStep, huntStep, anyTier) != null;
    }
    /// <summary>
    /// Current-tier wording for the first hunt objective; it leaves the step out because any tier
    /// counts.
    /// </summary>
    private static string HuntCurrentTierObjectiveName(QuestTask task, int step)
    {
        return string.Format(L("ui.quests.hunt.current_tier_task", "Defeat {0} monsters near your level on your current tier."), task.RequiredAmount(step));
    }
    /// <summary>
    /// Only difficulty_kill tasks get hunt-specific wording; with current-tier wording the general
    /// kill level rule is appended.
    /// </summary>
    private string HuntTierObjectiveName(QuestTask task, int step)
    {
        if (task.task_type != QuestTask.task_types.difficulty_kill) return TaskName(task, step);
        if (UsesCurrentTierHuntText(helper.PlayerGeneral)) return HuntCurrentTierObjectiveName(task, step) + " " + KillLevelRule();
        return string.Format(L("ui.quests.hunt.tier_task", "Defeat {0} monsters at your top tier ({1}+, set at hunt start), from 2 levels below you to 20 above (level 90+: no upper limit; level 140+ always count)"), task.RequiredAmount(step), step);
    }
    /// <summary>
    /// Static variant for the on-screen tracker; it uses the step stored in the log and the same
    /// wording switch as the panel.
    /// </summary>
    internal static string TrackedTaskName(QuestLogs log, QuestTask task, PlayerGeneral player)
    {
        if (!IsWorldHunt(log.Quest) || task.task_type != QuestTask.task_types.difficulty_kill || !UsesCurrentTierHuntText(player))
            return TaskName(task, log.ds);
        return HuntCurrentTierObjectiveName(task, log.ds);
    }
    /// <summary>
    /// Lays out a late hunt as region cards and returns false when the task list does not match the
    /// expected shape, in which case BuildDetails adds plain objectives. The expected order is one
    /// difficulty_kill, one kill per region, one material hand-in per region, then optional boss
    /// tasks.
    /// </summary>
    private bool TryBuildHuntCards(VisualElement parent, Quest quest, int step)
    {
        if (!IsLateWorldHunt(quest)) return false;
        var tasks = quest._tasks_to_complete;
        var regions = HUNT_REGION_KEYS.Length;
        // With the 14 region keys, task 0 is the summary, 1 to 14 are region kills, 15 to 28
        // region bags and bosses start at index 29.
        var firstBoss = 1 + 2 * regions;
        // tasks[0] is dereferenced only after the count check, so an empty list returns false
        // there.
        if (tasks.Count < firstBoss || tasks[0].task_type != QuestTask.task_types.difficulty_kill
            || tasks.Skip(1).Take(regions).Any(task => task.task_type != QuestTask.task_types.kill)
            || tasks.Skip(1 + regions).Take(regions).Any(task => task.task_type != QuestTask.task_types.material_hand_in))
            return false;
        // hosts[i] is the element that task i's objective goes into; filling it by task index lets
        // the final loop add objectives in task order.
        var hosts = new VisualElement[tasks.Count];
        // Cards are placed in pairs; a new row starts at each even index.
        hosts[0] = HuntCard(parent, "qv-hunt-summary");
        VisualElement row = null;
        for (var i = 0; i < regions; i++)
        {
            if (i % 2 == 0) row = HuntRow(parent);
            var regionKey = HUNT_REGION_KEYS[i];
            var card = HuntCard(row, "qv-hunt-region");
            card.Add(Text(() => L("ui.minions.region." + regionKey, ""), "qv-hunt-title"));
            // A region's kill objective goes into the portrait text column and its bag objective
            // into the card body, so one card shows both tasks.
            hosts[1 + i] = AddHuntPortrait(card, tasks[1 + i].objectives_meta_data[0]);
            hosts[1 + regions + i] = card;
        }
        parent.Add(Text(() => L("ui.game_menu.MapBosses.name", "Map bosses"), "qv-section-title"));
        VisualElement bossRow = null;
        // Boss kills get a portrait too; boss tasks of any other type go straight into their card.
        for (var i = firstBoss; i < tasks.Count; i++)
        {
            if ((i - firstBoss) % 2 == 0) bossRow = HuntRow(parent);
            var card = HuntCard(bossRow, "qv-hunt-region");
            hosts[i] = tasks[i].task_type == QuestTask.task_types.kill ? AddHuntPortrait(card, tasks[i].objectives_meta_data[0]) : card;
        }
        // Objectives are added in task order because AddObjective appends to taskValues and
        // taskFills, and UpdateDetails pairs entry i with task i.
        for (var i = 0; i < tasks.Count; i++)
        {
            var task = tasks[i];
            // Passing a label also marks the meters as hunt meters in AddObjective.
            AddObjective(hosts[i], task, step, i == 0 ? (Func<string>)(() => HuntTierObjectiveName(task, step)) : () => HuntObjectiveName(task, step));
        }
        // Runs once after layout so the first frame already hides rows that do not fit.
        parent.schedule.Execute(UpdateHuntRows);
        return true;
    }
    /// <summary>
    /// Short hunt-card objective text: "Bag: material" for hand-ins and "Defeat name" for kills,
    /// trying the mob name key first and then the tutorial monster key; anything else uses
    /// TaskName.
    /// </summary>
    private static string HuntObjectiveName(QuestTask task, int step)
    {
        var id = task.objectives_meta_data[0];
        if (task.task_type == QuestTask.task_types.material_hand_in)
            return string.Format(L("ui.quests.hunt.material", "Bag: {0}"), L("material.name." + id, ""));
        if (task.task_type == QuestTask.task_types.kill)
        {
            var name = L("mob.name." + id, L("ui.tutorial.target.monster." + id, ""));
            if (!string.IsNullOrEmpty(name))
                return WithCountingLooks(string.Format(L("ui.quests.hunt.defeat", "Defeat {0}"), name), task);
        }
        return TaskName(task, step);
    }
    /// <summary>
    /// For a kill task with exactly one target, appends the monster's looks that count, as "Defeat
    /// X: A or B or C". The "or" format is applied left to right, so a third look gives "(A or B)
    /// or C" in the format's order.
    /// </summary>
    public static string WithCountingLooks(string name, QuestTask task)
    {
        // Tasks with no target or several targets keep the name unchanged.
        if (task.task_type != QuestTask.task_types.kill || task.objectives_meta_data == null || task.objectives_meta_data.Length != 1) return name;
        string looks = null;
        foreach (var look in NewMapsMonsterDatabase.LooksOf(task.objectives_meta_data[0]))
        {
            var lookName = L(look.NameKey, look.Name);
            // The first look starts the text; each further one is joined with the localized "or"
            // pattern.
            looks = looks == null ? lookName : string.Format(L("ui.quests.hunt.look_or", "{0} or {1}"), looks, lookName);
        }
        // A monster with no looks keeps the original name.
        if (looks == null) return name;
        var monster = L("mob.name." + task.objectives_meta_data[0], "");
        // If the monster name is missing, the passed name stays before the looks.
        return (string.IsNullOrEmpty(monster) ? name : string.Format(L("ui.quests.hunt.defeat", "Defeat {0}"), monster)) + ": " + looks;
    }
    /// <summary>
    /// Adds one objective line with a progress label and a meter; the value text and fill width are
    /// set later by UpdateDetails. The label defaults to TaskName at the given step.
    /// </summary>
    private void AddObjective(VisualElement host, QuestTask task, int step, Func<string> label = null)
    {
        var line = new VisualElement();
        line.AddToClassList("qv-task");
        line.Add(Text(label ?? (() => TaskName(task, step)), "qv-task-name"));
        var value = Text(() => "", "qv-task-value");
        line.Add(value);
        host.Add(line);
        // Appended in call order, so the order of AddObjective calls must match
        // _tasks_to_complete.
        taskValues.Add(value);
        var meter = new VisualElement();
        meter.AddToClassList("qv-meter");
        var fill = new VisualElement();
        fill.AddToClassList("qv-meter-fill");
        meter.Add(fill);
        host.Add(meter);
        // The meter classes apply only to hunt objectives, which are the ones added with a label.
        if (label != null) meter.AddToClassList(task.task_type == QuestTask.task_types.material_hand_in ? "qv-hunt-bag-meter" : "qv-hunt-kill-meter");
        taskFills.Add(fill);
        // PvP kill tasks get an extra hint line below the meter.
        if (task.task_type == QuestTask.task_types.arena_pvp_kill || task.task_type == QuestTask.task_types.pvp_kill)
            host.Add(Text(() => L("ui.quests.task.pvp_once", "Each player counts once"), "qv-task-hint"));
    }
    /// <summary>
    /// Rows are recorded in huntRows so scrolling can show or hide them; BuildDetails clears the
    /// list when details are rebuilt.
    /// </summary>
    private VisualElement HuntRow(VisualElement parent)
    {
        var row = new VisualElement();
        row.AddToClassList("qv-hunt-row");
        row.RegisterCallback<GeometryChangedEvent>(_ => UpdateHuntRows());
        parent.Add(row);
        huntRows.Add(row);
        return row;
    }
    /// <summary>
    /// Cards share the detail card styling plus the given variant class.
    /// </summary>
    private static VisualElement HuntCard(VisualElement parent, string style)
    {
        var card = new VisualElement();
        card.AddToClassList("ll-detail-card");
        card.AddToClassList("qv-hunt-card");
        card.AddToClassList(style);
        parent.Add(card);
        return card;
    }
    /// <summary>
    /// Adds a monster portrait with a text column to a card and returns the column for the
    /// objective text. Art loads on attach and is released on detach.
    /// </summary>
    private VisualElement AddHuntPortrait(VisualElement card, int monster)
    {
        var line = new VisualElement();
        line.AddToClassList("qv-hunt-portrait-line");
        var picture = new Image { scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
        picture.AddToClassList("qv-hunt-portrait");
        // The placeholder stays until the monster art is ready.
        picture.sprite = AtlasIcon.Resolve(null);
        // Each attach and each detach bumps request, so a callback from an older load sees a
        // different number and leaves the picture alone.
        var request = 0;
        picture.RegisterCallback<AttachToPanelEvent>(_ =>
        {
            var current = ++request;
            MonsterArtLoader.Request(monster, ready =>
            {
                // Also ignored when the loader reports failure or the picture was detached
                // meanwhile.
                if (!ready || picture.panel == null || current != request) return;
                var animations = MonsterArtLoader.Animations(monster);
                if (animations == null) return;
                // Clips are tried in this order and the first frame of the first non-empty one is
                // shown.
                foreach (var clip in new[] { "idle_down", "idledown", "idle", "walkdown", "walk" })
                {
                    if (animations.TryGetValue(clip, out var frames) && frames.Length != 0 && frames[0] != null)
                    {
                        picture.sprite = frames[0];
                        picture.AddToClassList("qv-hunt-portrait-ready");
                        return;
                    }
                }
            });
        });
        // Resets to the placeholder and releases the art so a detached card holds no loaded
        // frames.
        picture.RegisterCallback<DetachFromPanelEvent>(_ =>
        {
            request++;
            picture.sprite = AtlasIcon.Resolve(null);
            picture.RemoveFromClassList("qv-hunt-portrait-ready");
            MonsterArtLoader.Release(monster);
        });
        var stage = new VisualElement();
        stage.AddToClassList("qv-hunt-portrait-stage");
        stage.Add(picture);
        var stand = new VisualElement { pickingMode = PickingMode.Ignore };
        stand.AddToClassList("qv-hunt-portrait-stand");
        stage.Add(stand);
        line.Add(stage);
        var copy = new VisualElement();
        copy.AddToClassList("qv-hunt-portrait-copy");
        line.Add(copy);
        card.Add(line);
        return copy;
    }
    /// <summary>
    /// Empty-list text: one key for the accepted log, one for an ordinary giver and a
    /// remote-specific key when the giver id is RemoteQuestNpcId.
    /// </summary>
    public static string EmptyListText(bool availableList, int npcId)
    {
        if (!availableList) return L("ui.quests.noaccespted", "");
        if (npcId != RemoteQuestNpcId) return L("ui.quests.noquests", "");
        return L(RemoteNoQuestsKey, "No quests you can take remotely right now.");
    }
    private readonly VisualElement root;
    private readonly Assets.SimpleLocalization.LocalizedVisualTree localization;
    private readonly ObjectHelper helper;
    /// <summary>
    /// Sends a quest action code and its arguments. Codes seen here: 0 requests offers from a
    /// giver, 1 accepts with giver and quest id, 2 claims, 3 abandons, 4 and 5 track and untrack, 6
    /// credits talking to a giver.
    /// </summary>
    private readonly Action<int, int[]> send;
    /// <summary>
    /// Asks a giver for offers; the flag says whether the panel should open with them.
    /// </summary>
    private readonly Action<NPCdata, bool> requestOffers;
    /// <summary>
    /// Time source for cooldowns, deadlines, reply waits and the weekly reset.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;
    private readonly VisualElement list;
    private readonly VisualElement overlay;
    private readonly VisualElement rewardHost;
    /// <summary>
    /// One-second tick running Refresh; paused while hidden or disposed.
    /// </summary>
    private readonly IVisualElementScheduledItem refresh;
    private readonly ItemPopupHost rewardPopup;
    /// <summary>
    /// Quests in the current mode in display order; page ranges and row lists index into it.
    /// </summary>
    private readonly List<Quest> quests = new List<Quest>();
    /// <summary>
    /// Offer cooldowns by quest id as Unix seconds when the offer reopens; 0 means it can be taken
    /// now.
    /// </summary>
    private readonly Dictionary<int, int> availableAt = new Dictionary<int, int>();
    /// <summary>
    /// rowButtons, rowNames and rowStates are parallel lists for the rows of the current page;
    /// entry i is quest PageStart(page) + i.
    /// </summary>
    private readonly List<Button> rowButtons = new List<Button>();
    private readonly List<Label> rowNames = new List<Label>();
    private readonly List<Label> rowStates = new List<Label>();
    private readonly List<Label> taskValues = new List<Label>();
    private readonly List<VisualElement> taskFills = new List<VisualElement>();
    /// <summary>
    /// Hunt rows of the current detail pane.
    /// </summary>
    private readonly List<VisualElement> huntRows = new List<VisualElement>();
    private IVisualElementScheduledItem huntRowsRefresh;
    /// <summary>
    /// A hunt shown without a log; Refresh keeps it at the top of the list until a mode switch
    /// clears it.
    /// </summary>
    private Quest huntPreview;
    private Label objectivesHeading;
    private const int LastCurrentTierHuntRebirth = 10;
    /// <summary>
    /// selected is -1 for none; capacity is rows per page on touch screens; npc is the giver whose
    /// offers are shown; pendingId is -1 when no request waits; pendingAction holds the code sent.
    /// </summary>
    private int selected = -1, page, capacity = 1, npc, pendingNpc, pendingId = -1, pendingAction;
    /// <summary>
    /// Empty means the list or detail pane must be rebuilt on the next Refresh; the detail
    /// signature also holds the last BuildDetails inputs.
    /// </summary>
    private string listSignature = "", detailSignature = "";
    /// <summary>
    /// Mode, giver and page range of the rendered rows, compared by ListChanged.
    /// </summary>
    private (bool ladder, bool available, int npc, int first, int end) listKey;
    /// <summary>
    /// Quest ids of the whole list at the last row build, compared by ListChanged to spot
    /// reordering or replacement.
    /// </summary>
    private readonly List<int> listIds = new List<int>();
    private readonly List<int> availableIds = new List<int>();
    private readonly List<Quest> ladderQuests = new List<Quest>();
    /// <summary>
    /// ladderSource and ladderSourceCount decide when LadderQuests must rebuild its cached list.
    /// </summary>
    private List<Quest> ladderSource;
    private int ladderSourceCount = -1;
    /// <summary>
    /// Built once and reused so the one-second tick does not allocate a new predicate each time.
    /// </summary>
    private Predicate<Quest> hasLog;
    /// <summary>
    /// compact is the short touch layout and phone the middle one; closeWhenIdle, answeredClaim and
    /// offersAfterClaim carry the result of a finished request into the next Refresh or
    /// ShowAvailable.
    /// </summary>
    private bool available, questLadder, compact, phone, disposed, hidden, actionPrimary, closeWhenIdle, answeredClaim, offersAfterClaim;
    /// <summary>
    /// Realtime second at which the notice hides; checked once per Refresh, so it can stay up to
    /// one tick longer.
    /// </summary>
    private double noticeUntil;
    public const double ReplyWaitSeconds = 10;
    public const string WaitTimeoutKey = "ui.wait.no.reply";
    /// <summary>
    /// Time after which a pending request counts as unanswered; default when nothing is pending.
    /// </summary>
    private DateTimeOffset replyDeadline;
    private Action dialogAction;
    private Action tutorialDismiss;
    private double tutorialReadyAt;
    /// <summary>
    /// Null while no tutorial is shown; an empty string marks the quest tutorial, whose Confirm
    /// label is bound separately.
    /// </summary>
    private string tutorialButton;
    /// <summary>
    /// -1 forces the first SetViewport call to apply the touch size floor.
    /// </summary>
    private float footerScale = -1f;
    public Action CloseRequested;
    private const int GEAR_UP_QUEST_ID = 1004;
    public const int RemoteQuestNpcId = -100;
    public const string RemoteNoQuestsKey = "ui.quests.remote.noquests";
    internal const int FORT_LIBRA_SCROLL_ITEM = 29011;
    public const string RewardNameName = "Quests/RewardName";
    public const float RewardSlotBase = 44f;
    public VisualElement Root { get { return root; } }
    /// <summary>
    /// "Return to name" using the giver name table, or a generic phrase when the giver is not in
    /// it.
    /// </summary>
    private string ReturnTo(Quest q)
    {
        string name; return string.Format(L("ui.quests.v3.return_to", "Return to {0}"), GiverNames.TryGetValue(NPCquestReception.GiverFor(q), out name) ? name : L("ui.tutorial.harbour.npc.7", "the quest giver"));
    }
    /// <summary>
    /// The Action button for guidance highlights, given only while it is the primary action,
    /// enabled, attached, displayed and laid out with width; otherwise null.
    /// </summary>
    public VisualElement GuideAction
    {
        get
        {
            var button = Q<Button>("Action");
            // worldBound width is 0 before layout, so a freshly shown button is not returned yet.
            return actionPrimary && button != null && button.enabledSelf && button.panel != null && button.resolvedStyle.display != DisplayStyle.None && button.worldBound.width > 0 ? button : null;
        }
    }
    /// <summary>
    /// Includes entries with status logged, which are finished and recorded; Log and the accepted
    /// list skip them.
    /// </summary>
    private List<QuestLogs> Logs
    {
        get { return helper.PlayerGeneral.PlayerQuestInfo.QuestLogs; }
    }
    private Quest Selected
    {
        get { return quests.Find(q => q._quest_ID == selected); }
    }
    /// <summary>
    /// Active or pending log for a quest; status logged does not count, and a null log list gives
    /// null.
    /// </summary>
    private QuestLogs Log(int id)
    {
        return Logs?.Find(x => x.id == id && x.log != QuestLogs.status.logged);
    }
    /// <summary>
    /// Turns localized rich text into plain text: &lt;br&gt; variants become newlines, other tags
    /// are stripped and literal backslash-n becomes a newline. Example: "A&lt;br/&gt;B
    /// &lt;b&gt;C&lt;/b&gt;" gives "A\nB C".
    /// </summary>
    public static string Plain(string text)
    {
        return Regex.Replace(Regex.Replace(text ?? "", "<br\\s*/?>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", "").Replace("\\n", "\n");
    }
    /// <summary>
    /// All panel text goes through Plain because labels here have rich text disabled.
    /// </summary>
    public static string L(string key, string fallback = "")
    {
        return Plain(ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback));
    }
    public static string WaitTimeoutText()
    {
        return L(WaitTimeoutKey, "The server did not answer. Try again.");
    }
    /// <summary>
    /// Element names in the UXML carry the "Quests/" prefix.
    /// </summary>
    private T Q<T>(string name) where T : VisualElement
    {
        return root.Q<T>("Quests/" + name);
    }
    /// <summary>
    /// Creates a label whose text is re-evaluated by the localization binding, so bound lambdas may
    /// read changing state; picking is off so clicks reach the parent row or button.
    /// </summary>
    private Label Text(Func<string> value, string cls = null)
    {
        var label = new Label { enableRichText = false, pickingMode = PickingMode.Ignore };
        localization.Bind(label, () => Plain(value()));
        if (cls != null) label.AddToClassList(cls);
        return label;
    }
    /// <summary>
    /// Uses display, not visibility, so hidden elements take no space.
    /// </summary>
    private void Visible(VisualElement element, bool show)
    {
        element.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }
    /// <summary>
    /// Desktop buttons toggle selection classes; touch screens delegate the primary state to
    /// InventoryButtonFill.
    /// </summary>
    private void StyleButton(Button button, bool primary = false)
    {
        if (desktop)
        {
            button.AddToClassList("ll-btn");
            button.AddToClassList("ll-v3-button");
            button.EnableInClassList("qpc-selected", primary);
            button.EnableInClassList("ll-tab-selected", primary);
            return;
        }
        InventoryButtonFill.ApplyState(button, primary);
    }

    /// <summary>
    /// Binds a named UXML button's label, click handler and base style in one step.
    /// </summary>
    private void Bind(string name, Func<string> label, Action callback)
    {
        var button = Q<Button>(name);
        localization.Bind(button, label);
        button.clicked += callback;
        StyleButton(button);
    }

    public QuestsPanelView(VisualElement parent, ObjectHelper helper, Action<int, int[]> send = null, Func<DateTimeOffset> clock = null) : this(parent, helper, send, clock, false)
    {
    }

    /// <summary>
    /// Builds the panel into parent. Without an injected send, actions go to the player's
    /// CmdQuestAction; with one, offer requests are sent as action 0 with the giver id. Throws if
    /// the QuestsV3 asset is missing.
    /// </summary>
    public QuestsPanelView(VisualElement parent, ObjectHelper helper, Action<int, int[]> send, Func<DateTimeOffset> clock, bool desktop)
    {
        this.desktop = desktop;
        this.helper = helper;
        this.send = send ?? ((action, data) => helper.PlayerGeneral.PlayerQuestInfo.CmdQuestAction(action, data));
        // With an injected sender, opening the panel on offers also calls request_quests(false) on
        // the helper.
        requestOffers = send == null
            ? (giver, open) => helper.PlayerGeneral.PlayerQuestInfo.RequestQuestOffers(giver, open)
            : (giver, open) => {
                send(0, new[] { giver.NPCID });
                if (open) helper.request_quests(false);
            };
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        // The asset must be in a Resources folder under the name QuestsV3.
        var source = Resources.Load<VisualTreeAsset>("QuestsV3");
        if (source == null) throw new InvalidOperationException("QuestsV3 UXML not found");
        source.CloneTree(parent);
        // The root is looked up by name in the cloned tree, not as the first child.
        root = parent.Q("Quests/Root");
        localization = new LocalizedVisualTree(root, RefreshTooltips);
        // Rich text is turned off on every label from the UXML, matching the plain-text labels
        // made by Text.
        foreach (var label in root.Query<Label>().ToList()) label.enableRichText = false;
        // The header icon element is removed outright rather than hidden.
        Q<Image>("Icon").RemoveFromHierarchy();
        PanelWindowSizing.HeaderIdentity(Q<Label>("Heading"), "Quests");
        PanelWindowSizing.HeaderHelp(Q<Label>("Heading"), () => ShowQuestTutorial(0, null));
        localization.Bind(Q<Label>("TimerCaption"), () => L("ui.quests.v3.remaining", "Time remaining"));
        localization.Bind(Q<Label>("Heading"), () => L("ui.quests.v3.title", "Quests"));
        Q<Label>("Meta").style.marginTop = 6;
        list = Q<VisualElement>("List");
        overlay = Q<VisualElement>("Overlay");
        // Page buttons clear the list signature so the rows of the new page are built; Refresh
        // clamps the page if Next goes past the end.
        Bind("Previous", () => "‹", () => { page = Math.Max(0, page - 1); listSignature = ""; Refresh(); });
        Bind("Next", () => "›", () => { page++; listSignature = ""; Refresh(); });
        Bind("Track", () => "", Track);
        Bind("FilterLog", () => L("ui.quests.v3.log", "Quest log"), () => SetQuestLadder(false));
        Bind("FilterQuestLadder", () => L("ui.quests.category.quest_ladder", "Quest Ladder"), () => SetQuestLadder(true));
        Bind("Story", () => L("ui.quests.v3.story", "Story"), () =>
        {
            var quest = Selected; var id = selected;
            if (quest != null) Dialog(() => Title(quest), () => Description(quest, Ds(quest, Log(id))), null, true);
        });
        Bind("Info", () => L("ui.quests.v3.info", "Info"), ShowInfo);
        Bind("Action", () => "", Act);
        Bind("Cancel", () => L("ui.cancel", "Cancel"), CloseDialog);
        // The dialog action is read before CloseDialog clears it, then run after the dialog is
        // gone.
        Bind("Confirm", () => L("ui.abandon", "Abandon"), () => { var action = dialogAction; CloseDialog(); if (action != null) action(); });
        // The close delegate is built once and stored so the Close button gets a single handler
        // that raises CloseRequested when clicked.
        Action closeRequested = null;
        foreach (var buttonName in new[] { "Close", "DialogClose" })
        {
            var close = Q<Button>(buttonName);
            InventoryPresentation.BindFlowClose(close, null, 52f);
            // Resets the positioning BindFlowClose may apply so the buttons stay in the header
            // flow.
            close.style.position = Position.Relative; close.style.left = StyleKeyword.Auto; close.style.top = StyleKeyword.Auto;
            close.clicked += buttonName == "Close" ? (closeRequested ?? (closeRequested = () => CloseRequested?.Invoke())) : new Action(CloseDialog);
        }
        // Desktop rearrangement runs after the buttons are bound and before layout handlers are
        // added.
        if (desktop) PrepareDesktop(parent);
        rewardHost = parent;
        // Reward popups are read-only: no actions and nothing locked.
        rewardPopup = new ItemPopupHost(rewardHost,
            new ItemQuickContext { ReadActions = () => new List<ItemActionState>(), FetchItem = id => helper.ItemDatabase.FetchItemByID(id), IsLocked = id => false },
            root, false);
        // Registered in the trickle-down phase on the parent so Escape and cancel reach the panel
        // before focused children handle them.
        rewardHost.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        rewardHost.RegisterCallback<NavigationCancelEvent>(OnNavigationCancel, TrickleDown.TrickleDown);
        Visible(overlay, false);
        Visible(Q<Label>("Notice"), false);
        // Layout reruns whenever the root or the list is resized.
        root.RegisterCallback<GeometryChangedEvent>(_ => Layout());
        list.RegisterCallback<GeometryChangedEvent>(_ => Layout());
        BindHuntScroll();
        // Starts the one-second tick; SetHidden pauses and resumes it.
        refresh = root.schedule.Execute(Refresh).Every(1000);
        // Feature changes can switch quest text variants; both handlers only act when the affected
        // quest is selected.
        FeatureStateReader.Changed += RefreshLookAroundText;
        FeatureStateReader.Changed += RefreshInnFortLibraText;
    }
    /// <summary>
    /// Called by the localization tree when text is refreshed: closes any reward popup and renews
    /// tooltips, which are plain strings outside the bindings.
    /// </summary>
    private void RefreshTooltips()
    {
        rewardPopup?.Hide();
        // Loops only over rows that map to a quest on the current page.
        for (var i = 0; i < rowButtons.Count && PageStart(page) + i < quests.Count; i++) rowButtons[i].tooltip = Title(quests[PageStart(page) + i]);
        Q<Button>("Close").tooltip = L("ui.close", "Close");
        Q<Button>("DialogClose").tooltip = L("ui.close", "Close");
    }
    /// <summary>
    /// Hiding closes dialogs and popups, forgets any pending request and its follow-up flags, hides
    /// the notice and pauses the tick; Refresh returns early while hidden.
    /// </summary>
    public void SetHidden(bool hide)
    {
        if (disposed || hidden == hide) return;
        hidden = hide;
        if (hide)
        {
            tutorialDismiss = null;
            // The tutorial callback is dropped before CloseDialog, so hiding does not run it.
            CloseDialog(); rewardPopup.Hide(); pendingId = -1; pendingAction = 0; replyDeadline = default; closeWhenIdle = false; answeredClaim = false; offersAfterClaim = false;
            Visible(Q<Label>("Notice"), false); refresh.Pause();
        }
        else refresh.Resume();
    }
    /// <summary>
    /// Switches to the accepted log and resets selection and paging; the list is rebuilt from the
    /// logs in Refresh.
    /// </summary>
    public void ShowAccepted()
    {
        huntPreview = null;
        CloseDialog(); Visible(Q<Label>("Notice"), false);
        available = false; questLadder = false; availableAt.Clear(); selected = -1; page = 0; detailSignature = listSignature = ""; Refresh();
    }
    /// <summary>
    /// Switches to a giver's offers. ids and times are read pairwise up to the shorter array;
    /// unknown quests are skipped and a repeated id keeps its first time.
    /// </summary>
    public void ShowAvailable(int[] ids, int[] times, int npcId)
    {
        huntPreview = null;
        CloseDialog(); Visible(Q<Label>("Notice"), false);
        available = true; questLadder = false; npc = npcId; quests.Clear(); availableAt.Clear();
        for (var i = 0; ids != null && times != null && i < Math.Min(ids.Length, times.Length); i++)
        {
            var quest = helper.QuestsCenter.FetchQuestByID(ids[i]);
            if (quest != null && !availableAt.ContainsKey(ids[i])) { quests.Add(quest); availableAt[ids[i]] = times[i]; }
        }
        // After a claim the panel asked for offers; if none can be taken now (no log and time 0),
        // it closes instead of showing an empty or waiting list.
        if (offersAfterClaim)
        {
            offersAfterClaim = false;
            if (!quests.Exists(q => Log(q._quest_ID) == null && availableAt[q._quest_ID] == 0) && CloseRequested != null) { CloseRequested(); return; }
        }
        selected = -1; page = 0; detailSignature = listSignature = ""; Refresh();
    }
    /// <summary>
    /// Applies screen metrics: sets the touch-size floor on buttons when the pixel scale changes,
    /// then fits the window on desktop or pads the root on touch screens.
    /// </summary>
    public void SetViewport(Rect safe, Vector2 pixels)
    {
        var scale = root.panel?.scaledPixelsPerPoint ?? 0f;
        // Skips the floor while no panel is attached, since scale is then 0.
        if (scale > 0 && scale != footerScale)
        {
            footerScale = scale;
            var floor = UiScale.TouchFloor(scale);
            foreach (var name in new[] { "Info", "Action", "Track", "FilterLog", "FilterQuestLadder", "Previous", "Next", "Close" })
            {
                var button = Q<Button>(name);
                button.style.minWidth = button.style.minHeight = floor;
            }
            Q<VisualElement>("Pages").style.minHeight = floor;
            var help = root.Q<Button>("panel-help");
            if (help != null) help.style.minWidth = help.style.minHeight = floor;
            // Scales below 1 add the readable-phone class.
            root.EnableInClassList("qv-readable-phone", scale < 1f);
        }
        // Desktop stores the values and relays the window instead of padding.
        if (desktop) { desktopSafe = safe; desktopPixels = pixels; LayoutDesktop(); return; }
        var size = root.layout.size;
        // Returns before layout gives a finite size or when pixels are unknown.
        if (!float.IsFinite(size.x) || !float.IsFinite(size.y) || pixels.x <= 0 || pixels.y <= 0) return;
        var edge = PanelPadding.Get(root);
        // Each side gets the larger of the panel edge and the screen inset converted to panel
        // units: pixels.x 2000, width 1000 and xMin 80 give 40.
        root.style.paddingLeft = Mathf.Max(edge, safe.xMin * size.x / pixels.x);
        root.style.paddingRight = Mathf.Max(edge, (pixels.x - safe.xMax) * size.x / pixels.x);
        // Screen y runs bottom-up, so the top inset is pixels.y − yMax and the bottom one is yMin.
        root.style.paddingTop = Mathf.Max(edge, (pixels.y - safe.yMax) * size.y / pixels.y);
        root.style.paddingBottom = Mathf.Max(edge, safe.yMin * size.y / pixels.y);
    }
    /// <summary>
    /// Chooses the touch layout from the root height (≤ 400 compact, under 600 phone, otherwise
    /// normal), moves the header pieces to match and derives the rows per page.
    /// </summary>
    private void Layout()
    {
        if (disposed) return;
        if (desktop) { LayoutDesktop(); return; }
        var s = root.layout; var short0 = s.height <= 400f; var phone0 = !short0 && s.height < 600f; var changed = compact != short0 || phone != phone0; compact = short0; phone = phone0;
        var detailHead = compact ? Q<VisualElement>("DetailHeading") : Q<VisualElement>("Header");
        // Each move is guarded by a parent check so stable layouts do no reparenting.
        if (Q<Button>("Close").parent != detailHead) detailHead.Add(Q<Button>("Close"));
        var listHead = compact ? Q<VisualElement>("ListHeading") : Q<VisualElement>("Header");
        if (Q<Label>("Count").parent != listHead)
        {
            if (compact) listHead.Add(Q<Label>("Count"));
            else listHead.Insert(2, Q<Label>("Count"));
        }
        var filters = Q<VisualElement>("Filters");
        // Compact puts the filters in the footer; otherwise they go in the header before Close.
        if (compact && filters.parent != Q<VisualElement>("Footer")) Q<VisualElement>("Footer").Insert(0, filters);
        else if (!compact && filters.parent != Q<VisualElement>("Header")) Q<VisualElement>("Header").Insert(Q<VisualElement>("Header").IndexOf(Q<Button>("Close")), filters);
        // The phone layout puts the pager in the list heading; the others put it in the aside.
        var pages = Q<VisualElement>("Pages"); var listUnit = phone ? Q<VisualElement>("ListHeading") : Q<VisualElement>("Aside"); if (pages.parent != listUnit) listUnit.Add(pages);
        // A layout change rebuilds both panes, since row heights and detail text depend on it.
        if (changed) { listSignature = ""; detailSignature = ""; }
        root.EnableInClassList("qv-short", compact); root.EnableInClassList("qv-phone", phone);
        root.EnableInClassList("qv-desktop", root.layout.width >= 1400f);
        var bodyHeight = list.layout.height;
        if (!float.IsFinite(bodyHeight)) return;
        // Rows per page from the list height and a row step of 60, 52, 80 or 68 points, the row
        // height plus 4. Example: phone with list height 300 gives (300 + 4) / 52 = 5, never below
        // 1.
        var next = Math.Max(1, (int)((bodyHeight + 4f) / (compact ? 60 : phone ? 52 : root.layout.width >= 1400f ? 80 : 68)));
        // When capacity changes the page is recomputed so the selected quest stays visible.
        if (next != capacity) page = Math.Max(0, quests.FindIndex(q => q._quest_ID == selected)) / next;
        if (next != capacity || changed) { capacity = next; listSignature = ""; Refresh(); }
        Visible(Q<Button>("Story"), compact && Selected != null);
        Visible(Q<Label>("Status"), !compact);
    }
    private string Title(Quest quest)
    {
        return L("quest.title." + quest._quest_ID, "");
    }
    private void SetQuestLadder(bool value)
    {
        huntPreview = null;
        questLadder = value;
        selected = -1;
        page = 0;
        listSignature = detailSignature = "";
        Refresh();
    }
    /// <summary>
    /// Start of the current quest week as Unix seconds, from QuestReset.
    /// </summary>
    private long WeekStart { get { return QuestReset.WeekStartUnix(clock().ToUnixTimeSeconds()); } }
    private bool DoneThisWeek(int id)
    {
        var logs = Logs;
        return logs != null && logs.Any(x => x.id == id && x.log == QuestLogs.status.logged && x.st >= WeekStart);
    }
    /// <summary>
    /// League step for the week. The earliest ladder quest logged this week pins the step recorded
    /// in its log; before that it is the unlocked step capped at 10 plus rebirths. Example:
    /// unlocked 30 and 5 rebirths give 15.
    /// </summary>
    public static int WeeklyLeagueStep(IEnumerable<QuestLogs> logs, long weekStart, int unlockedStep, int rebirths)
    {
        // Only logs with a ladder rung above 0 count.
        var cleared = logs?.Where(x => x.log == QuestLogs.status.logged && x.st >= weekStart && QuestLadder.RungOf(x.id) > 0).OrderBy(x => x.st).FirstOrDefault();
        return cleared != null
            ? Math.Max(0, cleared.ds)
            : Math.Min(unlockedStep,
                LastCurrentTierHuntRebirth + Math.Max(0, rebirths));
    }
    /// <summary>
    /// Whether quest id was logged at or after since.
    /// </summary>
    private static bool LoggedSince(IEnumerable<QuestLogs> logs, int id, long since)
    {
        return logs != null && logs.Any(x => x.id == id && x.log == QuestLogs.status.logged && x.st >= since);
    }
    private static bool InLog(IEnumerable<QuestLogs> logs, int id)
    {
        return logs != null && logs.Any(x => x.id == id && x.log != QuestLogs.status.logged);
    }
    /// <summary>
    /// Whether quest 1012 has been logged at any time.
    /// </summary>
    private bool LoggedStarterLast { get { return LoggedSince(Logs, 1012, long.MinValue); } }
    /// <summary>
    /// Null when the new-hero marker switch is off or tutorial progress is not restored yet, so the
    /// gate gets no answer rather than a false one.
    /// </summary>
    private bool? LadderNewHeroMarked
    {
        get
        {
            return CodeSwitches.NewHeroMarkerOn &&
                helper.PlayerGeneral?._tutorialProgress?.IsRestored == true
                ? helper.PlayerGeneral.HasCompletedTutorial("tutorial_new_hero")
                : (bool?)null;
        }
    }
    /// <summary>
    /// Falls back to the cached stats while the player's stats object is missing.
    /// </summary>
    private int LadderLevel
    {
        get
        {
            return helper.PlayerGeneral?.PlayerStats != null
                ? helper.PlayerGeneral.PlayerStats.PlayerLevel
                : PlayerStatsCache.Instance.PlayerLevel;
        }
    }
    private int LadderRebirths
    {
        get
        {
            return helper.PlayerGeneral?.PlayerStats != null
                ? helper.PlayerGeneral.PlayerStats.Total_rebirths
                : PlayerStatsCache.Instance.TotalRebirths;
        }
    }
    /// <summary>
    /// A ladder quest can be accepted when its gate is open, it is not in the log, it was not
    /// logged this week, its difficulty is unlocked and the previous rung was logged this week;
    /// rung 1 needs no previous rung.
    /// </summary>
    public static bool QuestLadderReady(Quest q, IEnumerable<QuestLogs> logs, long weekStart, int unlockedStep, int level, int rebirths, bool logged1012, bool? newHeroMarked)
    {
        if (q == null) return false;
        return !QuestLadderGateClosed(q, level, rebirths, logged1012, newHeroMarked)
            && !InLog(logs, q._quest_ID) && !LoggedSince(logs, q._quest_ID, weekStart)
            && unlockedStep >= q.required_difficulty_unlocked
            && (q.ladder_rung <= 1 || LoggedSince(logs, QuestLadder.QuestId(q.ladder_rung - 1), weekStart));
    }
    private bool QuestLadderReady(Quest q)
    {
        return QuestLadderReady(q, Logs, WeekStart, PlayerStatsCache.Instance.DifficultyUnlocked,
            LadderLevel, LadderRebirths, LoggedStarterLast, LadderNewHeroMarked);
    }
    private bool QuestLadderGateClosed(Quest q)
    {
        return QuestLadderGateClosed(q, LadderLevel, LadderRebirths, LoggedStarterLast, LadderNewHeroMarked);
    }
    /// <summary>
    /// The gate is closed when QuestsCenter would not offer the quest given the welcome state; the
    /// new-hero mark is passed only when the old-hero exception switch is on.
    /// </summary>
    private static bool QuestLadderGateClosed(Quest q, int level, int rebirths, bool logged1012, bool? newHeroMarked)
    {
        return !QuestsCenter.OfferedBeforeLogChecks(q,
            QuestsCenter.WelcomeClaimed(level, rebirths, logged1012,
                CodeSwitches.QuestLadderOldHeroExceptionOn ? newHeroMarked : null));
    }
    public static string QuestLadderGateLine(bool gateClosed)
    {
        return gateClosed ? L("ui.quests.quest_ladder.gate", "Opens at level 10 or after the Harbour quests.") : "";
    }
    /// <summary>
    /// League index is clamped to 0–4 before the key lookup.
    /// </summary>
    public static string LeagueName(int league)
    {
        return L($"ui.quests.quest_ladder.league.{QuestLadder.LEAGUE_KEYS[Mathf.Clamp(league, 0, 4)]}", "");
    }
    /// <summary>
    /// Ladder state in priority order: the log state if active, then done this week, ready, or
    /// locked.
    /// </summary>
    private string QuestLadderState(Quest q)
    {
        var active = Log(q._quest_ID);
        return active != null ? State(q) : DoneThisWeek(q._quest_ID) ? L("ui.quests.quest_ladder.done", "Done this week") : QuestLadderReady(q) ? L("ui.quests.quest_ladder.ready", "Ready") : L("ui.quests.quest_ladder.locked", "Locked");
    }
    /// <summary>
    /// Ladder condition line: the gate message alone when closed; otherwise rung, league and chain
    /// status, followed by the quest's general conditions on a second line.
    /// </summary>
    private string QuestLadderConditions(Quest q)
    {
        var gate = QuestLadderGateLine(QuestLadderGateClosed(q));
        if (!string.IsNullOrEmpty(gate)) return gate;
        // The chain key says whether the previous rung is done this week; both share the "Rung
        // {0}" fallback.
        var chain = q.ladder_rung <= 1 ? L("ui.quests.quest_ladder.chain.first", "First rung: no previous rung needed") : string.Format(L(DoneThisWeek(QuestLadder.QuestId(q.ladder_rung - 1)) ? "ui.quests.quest_ladder.chain.done" : "ui.quests.quest_ladder.chain.missing", "Rung {0}"), q.ladder_rung - 1);
        var rank = WeeklyLeagueStep(Logs, WeekStart, PlayerStatsCache.Instance.DifficultyUnlocked,
            PlayerStatsCache.Instance.TotalRebirths);
        // The ladder is treated as 20 rungs.
        var progress = string.Format(L("ui.quests.quest_ladder.your_league", "Rung {0} of {1} · your league: {2}"), q.ladder_rung, 20, LeagueName(QuestLadder.LeagueOf(rank)));
        var conditions = Conditions(q);
        return !string.IsNullOrEmpty(conditions) ? $"{progress} · {chain}\n{conditions}" : $"{progress} · {chain}";
    }
    /// <summary>
    /// Compact countdown text; negative input shows zero. Examples: 90061 s gives "1d 1h", 3700
    /// gives "1h 1m", 75 gives "1m 15s".
    /// </summary>
    public static string Duration(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // The day form leaves out the hours part when it is 0, so 86400 s gives "1d".
        return time.TotalDays >= 1 ? $"{(int)time.TotalDays}d" + (time.Hours > 0 ? $" {time.Hours}h" : "") : time.TotalHours >= 1 ? $"{(int)time.TotalHours}h {time.Minutes}m" : $"{time.Minutes}m {time.Seconds}s";
    }
    /// <summary>
    /// Row and status text: offers show a cooldown or "Available"; logs show done, failed, a
    /// deadline countdown or "In progress".
    /// </summary>
    private string State(Quest quest)
    {
        if (available)
        {
            // The "{0}" placeholder is replaced directly rather than formatted.
            if (availableAt[quest._quest_ID] != 0) return L("ui.quests.v3.backin", "Back in {0}").Replace("{0}", Duration(availableAt[quest._quest_ID] - clock().ToUnixTimeSeconds()));
            return L("ui.available.quests", "Available");
        }
        var log = Log(quest._quest_ID);
        // A quest without a log is only shown while it is the hunt preview.
        if (log == null) return ReferenceEquals(quest, huntPreview) ? L("ui.difficulty.v3.preview", "Preview") : "";
        if (log.log == QuestLogs.status.done) return DoneText(quest, log);
        if (log.log == QuestLogs.status.t_fail) return L("ui.failed.important", "Failed");
        if (quest._QuestConditions.Finish_before_in_minutes >= 0)
        {
            // Deadline is log start plus the minute limit; a negative limit means none.
            var left = log.st + quest._QuestConditions.Finish_before_in_minutes * 60d - clock().ToUnixTimeSeconds();
            return left > 0 ? Duration(left) : L("ui.quests.v3.timeout", "Timeout");
        }
        return L("ui.quests.v3.active", "In progress");
    }
    /// <summary>
    /// Rebuilds everything in order: resolves the pending request, rebuilds the list for the mode,
    /// handles post-request closing, paginates, picks a selection, updates rows and rebuilds or
    /// updates details. Runs every second and after every change; does nothing while hidden or
    /// disposed.
    /// </summary>
    public void Refresh()
    {
        if (disposed || hidden) return;
        // Checks the pending request here too, so a reply that only changed the logs is still
        // noticed and a timeout shows the "no reply" notice.
        if (pendingId >= 0)
        {
            // An accept is answered when the log appears; a claim or abandon when it disappears.
            bool done = pendingAction == 1 ? Log(pendingId) != null : Log(pendingId) == null;
            if (done) { closeWhenIdle = pendingAction <= 2 && TutorialConfig.IsGuidedQuest(pendingId); answeredClaim = pendingAction == 2; pendingId = -1; pendingAction = 0; replyDeadline = default(DateTimeOffset); }
            else if (clock() >= replyDeadline) { pendingId = -1; pendingAction = 0; replyDeadline = default(DateTimeOffset); NoticeKey(WaitTimeoutKey, "The server did not answer. Try again."); }
        }
        // Offers whose cooldown has passed get time 0, and offers the player already holds a log
        // for are removed.
        if (available)
        {
            var now = clock().ToUnixTimeSeconds();
            availableIds.Clear();
            // Keys are copied first because writing to the dictionary while enumerating its keys
            // would throw.
            availableIds.AddRange(availableAt.Keys);
            foreach (var id in availableIds)
                if (availableAt[id] > 0 && availableAt[id] <= now) availableAt[id] = 0;
            // The predicate is cached in hasLog and reused on later ticks.
            quests.RemoveAll(hasLog ?? (hasLog = q => Log(q._quest_ID) != null));
        }
        else if (questLadder)
        {
            quests.Clear();
            quests.AddRange(LadderQuests());
        }
        else
        {
            quests.Clear();
            if (Logs != null) for (var i = 0; i < Logs.Count; i++)
                { var q = Logs[i]; if (q.log != QuestLogs.status.logged && q.Quest != null) quests.Add(q.Quest); }
        }
        // The preview stays first and is never duplicated.
        if (huntPreview != null && !quests.Contains(huntPreview)) quests.Insert(0, huntPreview);
        // After a guided quest is accepted or claimed, the panel closes once the tutorial step is
        // over: no offers left, or no completed log waiting.
        if (closeWhenIdle)
        {
            closeWhenIdle = false;
            // In offer mode the list is already without accepted quests, so an empty list means
            // everything was taken.
            var tutorialDone = available ? quests.Count == 0 : !quests.Exists(q => Log(q._quest_ID)?.log == QuestLogs.status.done);
            if (tutorialDone && !questLadder && CloseRequested != null)
            {
                // After a claim near a giver, the giver is asked for new offers instead;
                // offersAfterClaim lets ShowAvailable close the panel if nothing can be taken.
                var claimNpc = !available && answeredClaim
                    ? helper.PlayerGeneral?.PlayerQuestInfo?.NPCnear : null;
                answeredClaim = false;
                var claimer = claimNpc != null ? claimNpc.GetComponent<NPCdata>() : null;
                // Without a nearby giver the panel simply closes.
                if (claimer == null) { CloseRequested(); return; }
                else
                {
                    offersAfterClaim = true;
                    requestOffers(claimer, true);
                }
            }
        }
        // A claim that did not close the panel still refreshes the nearby giver's offers without
        // opening them.
        if (answeredClaim)
        {
            answeredClaim = false;
            var claimNpc = available ? null : helper.PlayerGeneral?.PlayerQuestInfo?.NPCnear;
            var claimer = claimNpc != null ? claimNpc.GetComponent<NPCdata>() : null;
            if (claimer != null) requestOffers(claimer, false);
        }
        // Desktop pages must be packed before the page of the selection is computed.
        if (desktop) DesktopPack();
        // The ladder selects its first rung not done this week; other modes select the first
        // quest; an empty list leaves -1.
        if (Selected == null)
        {
            selected = (questLadder ? quests.FirstOrDefault(q => !DoneThisWeek(q._quest_ID)) : null)?._quest_ID ?? (quests.Count > 0 ? quests[0]._quest_ID : -1);
            page = PageOf(Math.Max(0, quests.FindIndex(q => q._quest_ID == selected)));
        }
        Visible(Q<VisualElement>("Filters"), !available);
        StyleButton(Q<Button>("FilterLog"), !questLadder); StyleButton(Q<Button>("FilterQuestLadder"), questLadder);
        Visible(Q<Button>("FilterLog"), !compact || questLadder); Visible(Q<Button>("FilterQuestLadder"), !compact || !questLadder);
        // Clamps the page after the list may have shrunk.
        page = Math.Max(0, Math.Min(page, PageCount - 1));
        // Desktop then rebinds the count to bare numbers, since its heading already names the
        // list.
        localization.Bind(Q<Label>("Count"), () => available ? L("ui.available.quests", "") : questLadder ? L("ui.quests.category.quest_ladder", "Quest Ladder") + " · " + quests.Count(q => DoneThisWeek(q._quest_ID)) + " / " + 20 : L("ui.quests.v3.log", "Quest log") + " · " + quests.Count + " / 20");
        if (desktop)
        {
            localization.Bind(Q<Label>("Count"), () =>
                available ? quests.Count.ToString() :
                questLadder ? quests.Count(q => DoneThisWeek(q._quest_ID)) + " / " + 20 :
                quests.Count + " / 20");
        }
        localization.Bind(Q<Label>("ListTitle"), () => available ? L("ui.quests.v3.available", "Available quests") : questLadder ? L("ui.quests.category.quest_ladder", "Quest Ladder") : L("ui.quests.v3.accepted", "Accepted quests"));
        Q<Label>("Page").text = string.Format("{0} / {1}", page + 1, PageCount);
        Q<Button>("Previous").SetEnabled(page > 0); Q<Button>("Next").SetEnabled(PageEnd(page) < quests.Count);
        Q<VisualElement>("Pages").style.visibility = PageCount > 1 ? Visibility.Visible : Visibility.Hidden;
        // Rows are rebuilt only when mode, page range or the quest id sequence changed; otherwise
        // the existing rows are rebound below.
        if (ListChanged())
        {
            // Any non-empty value marks the rows as built.
            listSignature = questLadder + ":" + available + ":" + (available ? npc : 0) + ":" + PageStart(page) + "-" + PageEnd(page) + ":" + string.Join(",", listIds);
            // Bindings are removed before clearing so removed labels stop being updated.
            localization.Unbind(list); list.Clear(); rowButtons.Clear(); rowNames.Clear(); rowStates.Clear();
            foreach (var q in quests.Skip(PageStart(page)).Take(PageEnd(page) - PageStart(page)))
            {
                var id = q._quest_ID;
                var row = new Button(() => Select(id)) { name = "Quests/Row/" + id };
                row.AddToClassList("qv-button");
                row.AddToClassList("qv-row");
                // Touch rows have fixed heights 4 less than the Layout row step; desktop rows size
                // to content and report their height.
                if (!desktop) row.style.height = compact ? 56 : phone ? 48 : root.layout.width >= 1400f ? 76 : 64;
                else
                {
                    row.userData = id;
                    row.RegisterCallback<GeometryChangedEvent>(DesktopRowChanged);
                }
                var name = Text(() => Title(q));
                if (desktop) row.tooltip = Title(q);
                var state = Text(() => "", "qv-row-status");
                row.Add(name); row.Add(state); list.Add(row);
                StyleButton(row); rowButtons.Add(row); rowNames.Add(name); rowStates.Add(state);
            }
            // The empty text is added when quests is empty.
            if (quests.Count == 0) list.Add(Text(() => EmptyListText(available, npc), "qv-muted"));
        }
        // Rebinds row text every tick so countdowns, tracked marks and selection stay current.
        for (var i = 0; i < rowButtons.Count; i++)
        {
            var q = quests[PageStart(page) + i];
            // The bullet marks tracked quests.
            localization.Bind(rowNames[i], () => (Log(q._quest_ID)?.tr == true ? "• " : "") + Title(q));
            // Late hunts show only their state; other rows show category plus level and party type
            // for takeable offers, or the state otherwise.
            localization.Bind(rowStates[i], () => questLadder ? Rung(q) + " · " + QuestLadderState(q) : IsLateWorldHunt(q) ? State(q) : L("ui.quests.category." + q.category, "") + " · " + (available && availableAt[q._quest_ID] == 0 ? Meta(q, true) : State(q)));
            rowButtons[i].tooltip = Title(q);
            StyleButton(rowButtons[i], q._quest_ID == selected);
        }
        // The class is only read for the gear-up quest, whose weapon reward depends on it.
        PlayerStats.PlayerClass? playerClass = selected == GEAR_UP_QUEST_ID ? helper.PlayerGeneral.PlayerStats?.PlayerSelectedClass_now : null;
        // Details are rebuilt only when one of these inputs changes; plain timer and progress
        // changes go through UpdateDetails.
        var signature = selected + ":" + available + ":" + questLadder + ":" + Ds(Selected, Log(selected)) + ":" + playerClass + ":" + (InnFortLibraOn ? 1 : 0);
        if (IsWorldHunt(Selected) && UsesCurrentTierHuntText(helper.PlayerGeneral)) signature += ":huntCurrentTier";
        // The player's step and the log status change the off-tier warning, so they join the
        // signature for hunts.
        if (IsWorldHunt(Selected)) signature += ":tier" + PlayerStatsCache.Instance.DifficultyStep + ":" + Log(selected)?.log;
        if (signature != detailSignature) { detailSignature = signature; BuildDetails(playerClass); }
        UpdateDetails(); UpdateTutorial();
        // Hides the notice after its time has passed.
        if (Time.realtimeSinceStartupAsDouble >= noticeUntil) Visible(Q<Label>("Notice"), false);
    }
    /// <summary>
    /// Compares the rendered key and quest ids with the current ones and stores the new values when
    /// they differ. Returns true when rows must be rebuilt; an empty signature always forces true.
    /// </summary>
    private bool ListChanged()
    {
        var key = (questLadder, available, available ? npc : 0, PageStart(page), PageEnd(page));
        // A count change is caught before the id loop, which then cannot run past listIds.
        var changed = listSignature.Length == 0 || !key.Equals(listKey) || listIds.Count != quests.Count;
        for (var i = 0; !changed && i < quests.Count; i++) changed = listIds[i] != quests[i]._quest_ID;
        if (!changed) return false;
        listKey = key;
        listIds.Clear();
        for (var i = 0; i < quests.Count; i++) listIds.Add(quests[i]._quest_ID);
        return true;
    }
    /// <summary>
    /// Ladder quests sorted by rung, cached until the database object or its count changes.
    /// </summary>
    private List<Quest> LadderQuests()
    {
        var database = helper.QuestsCenter.QuestDatabase;
        if (ReferenceEquals(database, ladderSource) && database.Count == ladderSourceCount) return ladderQuests;
        ladderSource = database;
        ladderSourceCount = database.Count;
        ladderQuests.Clear();
        ladderQuests.AddRange(database.Where(q => q.category == Quest.quest_categories.quest_ladder).OrderBy(q => q.ladder_rung));
        return ladderQuests;
    }
    /// <summary>
    /// Selects a quest in the current list and moves to its page; ids not in the list are ignored.
    /// </summary>
    public void Select(int id)
    {
        var index = quests.FindIndex(q => q._quest_ID == id);
        if (index < 0) return;
        selected = id;
        page = PageOf(index);
        Refresh();
    }
    /// <summary>
    /// Difficulty step for a quest's text and rewards: the step stored in its log, else one below
    /// the unlock step for late hunts, else for step-snapshot quests the unlocked step capped by 10
    /// plus rebirths and by 50, else 0. Example: unlocked 40 and 2 rebirths give 12.
    /// </summary>
    public static int Ds(Quest q, QuestLogs log)
    {
        if (log != null) return log.ds;
        if (IsLateWorldHunt(q)) return q.unlock_difficulty_step - 1;
        if (q == null || !q.step_snapshot) return 0;
        var stats = PlayerStatsCache.Instance;
        return Math.Max(0, Math.Min(50, Math.Min(stats.DifficultyUnlocked, LastCurrentTierHuntRebirth + Math.Max(0, stats.TotalRebirths))));
    }
    public static string TaskName(QuestTask task, int ds)
    {
        // A difficulty_kill task whose first target is -1 means the player's own top tier and
        // shows the step in the text.
        if (task.task_type == QuestTask.task_types.difficulty_kill
            && task.objectives_meta_data != null && task.objectives_meta_data.Length > 0
            && task.objectives_meta_data[0] == -1)
            return string.Format(L("ui.quests.task.own_step", "Defeat {0} monsters at your top tier ({1}+)"), task.RequiredAmount(ds), ds);
        var key = "quest.task." + task.task_id;
        // Task 20061 switches to a feature-specific text key.
        return WithCountingLooks(L(task.task_id == 20061 ? LookAroundTextKey(key, LocalPlayerFeatures) : key), task);
    }
    /// <summary>
    /// Arguments are placed by number: {0} is 2 levels below, {1} is level 140 and {2} is 20 above.
    /// </summary>
    public static string KillLevelRule()
    {
        return string.Format(L("ui.quests.kill_level_rule", "Monsters count from {0} levels below you to {2} above. No upper limit at level 90+. Level {1}+ monsters always count."), 2, 140, 20);
    }
    public static string Progress(QuestTask task, int current, bool accepted, int ds)
    {
        var required = task.RequiredAmount(ds);
        if (task.task_type == QuestTask.task_types.online_time)
        {
            // Durations up to an hour become minutes, longer ones become hours:
            // "15/30 min", "3/5 h".
            var unit = required <= 3600 ? 60 : 3600;
            return (current / unit) + "/" + (required / unit) + " " + (unit == 60 ? "min" : "h");
        }
        // Gold collection shows a percentage only once accepted, truncated to two decimals and
        // capped at 100: 1234 of 5000 gives "24.68%".
        if (accepted && task.task_type == QuestTask.task_types.collect_gold)
            return Math.Min(100, Math.Truncate((float)current / required * 100f * 100) / 100) + "%";
        return current + " / " + required;
    }
    /// <summary>
    /// Quest 1411 unlocks the step after ds; other quests use their fixed unlock step.
    /// </summary>
    public static int UnlockStep(Quest q, int ds)
    {
        if (q._quest_ID == 1411) return ds + 1;
        return q.unlock_difficulty_step;
    }
    /// <summary>
    /// Quest description with {0} as the unlock step and {1} as the first task's requirement at ds,
    /// or 0 when there are no tasks; quests 1006 and 1125 pick a feature-specific key.
    /// </summary>
    public static string Description(Quest q, int ds)
    {
        var key = "quest.desc." + q._quest_ID;
        if (q._quest_ID == 1006)
            key = LookAroundTextKey(key, LocalPlayerFeatures);
        if (q._quest_ID == 1125)
            key = InnFortLibraTextKey(key, LocalPlayerFeatures);
        return L(key).Replace("{0}", UnlockStep(q, ds).ToString())
                   .Replace("{1}", (q._tasks_to_complete.Count > 0
                       ? q._tasks_to_complete[0].RequiredAmount(ds) : 0).ToString());
    }
    /// <summary>
    /// Only redraws text when quest 1006, whose text depends on the feature, is selected.
    /// </summary>
    private void RefreshLookAroundText()
    {
        if (!hidden && selected == 1006) localization.Refresh();
    }
    private void RefreshInnFortLibraText()
    {
        if (!hidden && selected == 1125) localization.Refresh();
    }
    /// <summary>
    /// Null when there is no current helper or player.
    /// </summary>
    private static string LocalPlayerFeatures
    {
        get { var player = ObjectHelper.Current == null ? null : ObjectHelper.Current.PlayerGeneral; return player == null ? null : player.enabledFeatures; }
    }
    internal static string LookAroundTextKey(string key, string enabledFeatures)
    {
        return FeatureStateReader.IsOn(enabledFeatures, "look_around_meadow_v1") ? key + ".meadow" : key;
    }
    internal static string InnFortLibraTextKey(string key, string enabledFeatures)
    {
        return FeatureStateReader.IsOn(enabledFeatures, "inn_fort_libra_v1")
            ? key + ".fortlibra" : key;
    }
    private static bool InnFortLibraOn
    {
        get { return FeatureStateReader.IsOn(LocalPlayerFeatures, "inn_fort_libra_v1"); }
    }
    /// <summary>
    /// Rebuilds the detail pane for the selected quest: title and text bindings, objectives and the
    /// reward list. Existing children are unbound and cleared first, and the task lists are reset
    /// so UpdateDetails pairs entries with the new quest's tasks.
    /// </summary>
    private void BuildDetails(PlayerStats.PlayerClass? playerClass)
    {
        rewardPopup.Hide();
        taskValues.Clear(); taskFills.Clear(); var body = Q<VisualElement>("Objectives"); var rewards = Q<VisualElement>("Rewards");
        localization.Unbind(body); localization.Unbind(rewards); body.Clear(); rewards.Clear(); huntRows.Clear();
        var q = Selected; var world = IsLateWorldHunt(q);
        root.EnableInClassList("qv-world-hunt", world);
        Visible(Q<Label>("HuntMore"), world);
        // ds is computed once here; the bindings below capture it.
        var ds = Ds(q, Log(selected));
        localization.Bind(Q<Label>("Title"), () => q == null ? L("ui.quests.v3.clear", "All clear") : Title(q));
        localization.Bind(Q<Label>("Lore"), () => IsLateWorldHunt(q) ? L("ui.quests.hunt.unlock", "Claim the reward to unlock the next tier.") : q == null ? "" : Description(q, ds));
        localization.Bind(Q<Label>("Conditions"), () => q == null || world ? "" : Conditions(q));
        root.EnableInClassList("qv-empty", q == null);
        localization.Bind(Q<Label>("Tags"), () => "");
        Visible(Q<Label>("Meta"), !world); Visible(Q<Label>("Tags"), !world && !compact);
        if (q == null) { Visible(rewards, false); return; }
        localization.Bind(Q<Label>("Meta"), () => world ? "" : compact ? Meta(q) + " · " + Tags(q, ds) : Meta(q));
        localization.Bind(Q<Label>("Tags"), () => world || compact ? "" : Tags(q, ds));
        var objectivesHeadVe = Text(() => ObjectivesHeading(q, Log(selected)), "qv-section-title");
        objectivesHeadVe.AddToClassList("qv-objectives-heading");
        body.Add(objectivesHeadVe);
        objectivesHeading = objectivesHeadVe;
        // The wording flag is also read once; later changes enter through the detail signature.
        var anyTier = UsesCurrentTierHuntText(helper.PlayerGeneral);
        if (ShowsOffTierWarning(q, Log(selected), PlayerStatsCache.Instance.DifficultyStep, ds, anyTier))
        {
            var offTier = Text(() => OffTierWarning(PlayerStatsCache.Instance.DifficultyStep, ds, anyTier) ?? "", "qv-task-hint");
            offTier.style.whiteSpace = WhiteSpace.Normal;
            body.Add(offTier);
        }
        // Plain objectives when the hunt card layout does not apply; a world hunt's first task
        // still gets hunt wording.
        if (!TryBuildHuntCards(body, q, ds))
            foreach (var task in q._tasks_to_complete) AddObjective(body, task, ds, IsWorldHunt(q) && task == q._tasks_to_complete[0] ? () => HuntTierObjectiveName(task, ds) : (Func<string>)null);
        rewards.Add(Text(() => L("ui.quests.v3.rewards", "Rewards"), "qv-section-title"));
        var values = new VisualElement();
        values.AddToClassList("qv-reward-rows");
        rewards.Add(values);
        // Rewards are listed as EXP, gold, crate items, the gear-up weapon, chest contents, chest
        // materials and title, each only when present.
        var exp = q.ExpFor(ds, PlayerStatsCache.Instance.TotalRebirths); var gold = q.GoldFor(ds);
        if (exp > 0) { var icon = helper.list_of_resourcesDB.getSpriteFromAllAtlas("quest_exp_reward_icon"); if (desktop) DesktopRewardValue(values, () => L("ui.quests.exp", "EXP"), exp, icon); else Reward(values, () => exp.ToString("N0") + " " + L("ui.quests.exp", "EXP"), icon); }
        if (gold > 0) { var icon = helper.list_of_resourcesDB.getSpriteFromAllAtlas("quest_gold_reward_icon"); if (desktop) DesktopRewardValue(values, () => L("item.name.7700", "Gold"), gold, icon); else Reward(values, () => gold.ToString("N0") + " " + L("item.name.7700", "Gold"), icon); }
        // The Fort Libra scroll item is listed only while its feature is on.
        if (q.crates_IDs_awarded != null) foreach (var id in q.crates_IDs_awarded.Where(id => id != 0))
            if (id != FORT_LIBRA_SCROLL_ITEM || InnFortLibraOn) ItemReward(values, id);
        if (q._quest_ID == GEAR_UP_QUEST_ID && playerClass.HasValue)
        {
            // The gear-up reward shown is the first level-1 right-hand item usable by the player's
            // class.
            var first = helper.ItemDatabase?.FetchItemBy_class_part_level(playerClass.Value, 1)
                .Find(item => item.useAs == Item.UseAs.RightHand && Array.IndexOf(item.requiredClass, playerClass.Value) >= 0);
            if (first != null) ItemReward(values, first.ItemID);
        }
        // Reward ids from 2000 to 2999 are chest rewards.
        if (q.rewardID >= 2000 && q.rewardID <= 2999)
        {
            var chest = helper.rewardDatabase.FetchRewards_by_chestID(q.rewardID);
            if (chest != null && chest.items_inside.Count > 0)
            {
                // A randomized chest shows one text line; otherwise equal ids are grouped with
                // counts, so [5, 5, 7] gives item 5 ×2 and item 7.
                if (chest.randomize_single_reward) RewardText(values, () => L("ui.quests.v3.random_training_orb", "1 random Training Orb"));
                else foreach (var group in chest.items_inside.GroupBy(id => id)) ItemReward(values, group.Key, group.Count());
            }
            if (chest != null) { if (chest.rewards_type == global::rewards.reward_type.mats_only || chest.rewards_type == global::rewards.reward_type.mixed) foreach (var mat in chest.mat_Amounts) MaterialReward(values, mat.materials_inside, mat.min, mat.max); }
        }
        if (q.title_awarded > 0)
        {
            var title = TitleDefinitions.GetTitle(q.title_awarded);
            if (title != null) RewardText(values, () => string.Format(L("ui.rebirth.preview.title", "Title: {0}"), TitleCollectionText.Name(title)));
        }
        // Five or more rewards switch desktop to its many-rewards style.
        if (desktop) rewards.EnableInClassList("qpc-many-rewards", values.childCount >= 5);
        if (values.childCount == 0) Visible(rewards, false); else Visible(rewards, true);
        // A new quest opens scrolled to the top.
        Q<ScrollView>("Body").scrollOffset = Vector2.zero;
    }
    private void RewardText(VisualElement parent, Func<string> name)
    {
        var row = new VisualElement();
        row.AddToClassList("qv-reward");
        parent.Add(row);
        var label = Text(name);
        row.Add(label);
    }
    /// <summary>
    /// Item reward row; the "n ×" prefix is left out for late hunts.
    /// </summary>
    private void ItemReward(VisualElement parent, int id, int quantity = 1)
    {
        var instance = new InventoryItem(id, 0, new List<int>(), 0, quantity, 0, 0, 0, string.Empty);
        SlotReward(parent, () => (quantity > 1 && !IsLateWorldHunt(Selected) ? quantity + " × " : "") + L("item.name." + id, ""), InventoryGridView.BuildTile(instance, "Quests/RewardSlot/" + id, helper.ItemDatabase.FetchItemByID), () => ItemQuickData.Build(helper.ItemDatabase.FetchItemByID(id), instance, helper.Inventory));
    }
    private void MaterialReward(VisualElement parent, material.material_translation kind, int min, int max)
    {
        var ranged = min != max;
        // Ranged amounts drop the count badge and show "min–max ×" in the name instead, for
        // example "3–5 × ".
        var slot = InventoryGridView.BuildCountTile("Quests/RewardSlot/material" + (int)kind, helper.list_of_resourcesDB.getItemIcon(kind), min, "Items/Tile/Count");
        if (ranged) slot.Q<Label>("Items/Tile/Count")?.RemoveFromHierarchy();
        var quantity = ranged ? min + "–" + max + " × " : IsLateWorldHunt(Selected) ? "" : min + " × ";
        SlotReward(parent, () => quantity + L("material.name." + (int)kind, ""), slot,
            () => { var data = ItemQuickData.BuildMaterial(new material(kind, min)); data.Preview = ranged; return data; });
    }
    /// <summary>
    /// Builds a clickable reward row that opens the item popup; the tile inside is made inert so
    /// only the row takes clicks and focus.
    /// </summary>
    private void SlotReward(VisualElement parent, Func<string> name, Button slot, Func<ItemQuickData> data)
    {
        var row = new Button();
        row.AddToClassList("qv-reward"); row.AddToClassList("qv-button");
        parent.Add(row);
        StyleButton(row);
        // Popup data is built at click time, so it reflects current inventory and item data.
        row.clicked += () => rewardPopup.Show(data(), row, rewardHost);
        slot.AddToClassList("items-bag-tile");
        slot.AddToClassList("qv-reward-slot");
        // Width scales with the inventory tile scale, desktop using the non-touch value.
        slot.style.minWidth = slot.style.maxWidth = slot.style.width = RewardSlotBase * ItemsUiFlags.InventoryTileScale(!desktop);
        InventoryTilePresentation.ApplyFlow(slot, true, !(slot.userData is InventoryItem), false, null, 0f);
        slot.focusable = false; slot.pickingMode = PickingMode.Ignore;
        slot.Query().ForEach(e => { e.pickingMode = PickingMode.Ignore; e.focusable = false; });
        var reward = Text(name); reward.name = RewardNameName;
        row.Add(slot);
        row.Add(reward);
    }
    /// <summary>
    /// Level range and solo or party text, prefixed with the rung for ladder quests; rows use short
    /// type names.
    /// </summary>
    private string Meta(Quest q, bool row = false)
    {
        var solo = q.quest_type == Quest.quest_types.alone_quest;
        string kind = row ? (solo ? L("ui.quests.type.solo.short", "Solo") : L("ui.quests.type.party.short", "Party")) : L(solo ? "generic.legacy.35" : "generic.legacy.37", "");
        return (q.ladder_rung > 0 ? Rung(q) + " · " : "") + LevelRange(q) + " · " + kind;
    }
    public static string LevelRange(Quest q)
    {
        // A maximum of 9000 or more counts as no cap and shows "Level n+".
        return q.max_level_allowed < 9000 ? L("ui.quests.v3.level", "Level") + " " + $"{q.min_level_required}–{q.max_level_allowed}" : string.Format(L("ui.quests.v3.level.open", "Level {0}+"), q.min_level_required);
    }
    private static string Rung(Quest q)
    {
        return string.Format(L("ui.quests.quest_ladder.rung", "Rung {0} of {1}"), q.ladder_rung, 20);
    }
    /// <summary>
    /// Category, daily or weekly reset, and unlock step when above 0, joined with " · ".
    /// </summary>
    public static string Tags(Quest q, int ds = 0)
    {
        var tags = new List<string> { L("ui.quests.category." + q.category) };
        if (q.reset_type == Quest.reset_types.daily || q.reset_type == Quest.reset_types.weekly) tags.Add(L("ui.quests.reset." + q.reset_type));
        var step = UnlockStep(q, ds);
        if (step > 0) tags.Add(string.Format(L("ui.quests.unlocks.step", "Unlocks difficulty tier {0}"), step));
        return string.Join(" · ", tags);
    }
    private void Reward(VisualElement parent, Func<string> name, Sprite sprite)
    {
        var row = new VisualElement();
        row.AddToClassList("qv-reward");
        parent.Add(row);
        row.Add(new Image { sprite = AtlasIcon.Resolve(sprite), scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore });
        row.Add(Text(name));
    }
    /// <summary>
    /// Quest rules joined with " · ". The deadline is left out of the compact accepted view, where
    /// the timer row shows it; with no rules only the wide touch layout shows a fallback line.
    /// </summary>
    private string Conditions(Quest quest)
    {
        var rules = new List<string>();
        var condition = quest._QuestConditions;
        if (condition.Fail_on_death) rules.Add(L("generic.legacy.25", ""));
        if (condition.Finish_before_in_minutes >= 0 && (!compact || available)) rules.Add(string.Format(L("ui.quests.v3.deadline", "Finish within {0}"), Duration(condition.Finish_before_in_minutes * 60)));
        if (condition.Ds_dont_fail_any_ds_wave) rules.Add(L("generic.legacy.27", ""));
        if (condition.Ds_dont_contact_poison) rules.Add(L("generic.legacy.28", ""));
        if (quest._tasks_to_complete.Exists(t => t.task_type == QuestTask.task_types.difficulty_kill))
            rules.Add(KillLevelRule());
        if (rules.Count > 0) return string.Join(" · ", rules);
        return desktop || compact || phone ? "" : L("generic.legacy.24", "");
    }
    /// <summary>
    /// Updates the detail pane each tick without rebuilding: button visibility and labels, timer,
    /// status and progress. With nothing selected it shows an empty hint and returns.
    /// </summary>
    private void UpdateDetails()
    {
        var q = Selected; var log = Log(selected); var has = q != null;
        var gated = has && q.ladder_rung > 0;
        // An offer can be accepted when its cooldown is 0, or when a ladder quest has no log and
        // is ready.
        var offer = available ? has && availableAt[selected] == 0 : log == null && gated && QuestLadderReady(q);
        if (gated) localization.Bind(Q<Label>("Conditions"), () => QuestLadderConditions(q));
        Visible(Q<Button>("Story"), has && compact); Visible(Q<Button>("Info"), has); Visible(Q<Button>("Track"), has && log != null); Visible(Q<Button>("Action"), has && (log != null || offer));
        // The timer row shows the weekly reset for ladder quests, the cooldown for offers and the
        // deadline for timed logs.
        Visible(Q<VisualElement>("TimerRow"), has && (gated || (available ? availableAt[selected] != 0 : q._QuestConditions.Finish_before_in_minutes >= 0)));
        // Conditions stay visible on the wide touch layout even when empty; elsewhere only with
        // text.
        Visible(Q<Label>("Conditions"), has && (!desktop && !compact && !phone || !string.IsNullOrEmpty(Q<Label>("Conditions").text)));
        if (!has)
        {
            actionPrimary = false;
            localization.Bind(Q<Label>("Meta"), () => available ? "" : L("ui.quests.v3.emptyhint", "Talk to a quest giver to accept quests"));
            localization.Bind(Q<Label>("Status"), () => ""); return;
        }
        var state = gated && !available ? QuestLadderState(q) : State(q);
        localization.Bind(Q<Label>("TimerCaption"), () => gated ? L("ui.quests.quest_ladder.reset", "Ladder resets in") : L("ui.quests.v3.remaining", "Time remaining"));
        // 604800 seconds is one week, so the ladder timer counts down to the next week start.
        localization.Bind(Q<Label>("Timer"), () => gated ? Duration(WeekStart + 604800L - clock().ToUnixTimeSeconds()) : State(q));
        // The timer turns to the danger colour when the state reads the timeout text.
        InventoryPresentation.Palette(Q<Label>("Timer"), "text", state == L("ui.quests.v3.timeout", "Timeout") ? "--ui-danger" : desktop ? "--ui-text-muted" : "--ui-accent");
        // While this quest's request is pending, the status reads "Request sent…".
        localization.Bind(Q<Label>("Status"), () => pendingId == selected ? L("ui.quests.v3.pending", "Request sent…") : gated && !available ? QuestLadderState(q) : State(q));
        var complete = log != null && log.log == QuestLogs.status.done;
        var away = complete && NPCquestReception.AwayFromGiver(q);
        var action = Q<Button>("Action");
        // Button text in priority order: pending, accept, return to giver, claim, failed or
        // abandon, abandon.
        localization.Bind(action, () => pendingId != selected ? offer ? L("ui.accept", "") : away ? ReturnTo(q) : log != null && log.log == QuestLogs.status.done ? L("ui.complete", "") : log != null && log.log == QuestLogs.status.t_fail ? L("ui.failed.important", "Failed") + " / " + L("ui.abandon", "") : L("ui.abandon", "") : L("ui.quests.v3.pending", "Request sent…"));
        action.SetEnabled(pendingId < 0);
        // Primary only when accepting or claiming at the giver.
        StyleButton(action, offer || (complete && !away));
        actionPrimary = pendingId < 0 && (offer || (complete && !away));
        if (!desktop)
        {
            action.EnableInClassList("ll-btn", away);
            action.EnableInClassList("ll-v3-button", away);
        }
        action.EnableInClassList("ll-btn-locked", away);
        action.iconImage = away ? Background.FromSprite(list_of_resourcesDB.instance?.getCachedSpriteFromUi2Atlas("inventory_pilot_lock")) : null;
        // Desktop puts a primary Action after Status, at the footer end, and the others before
        // Status.
        if (desktop)
        {
            var footer = Q<VisualElement>("Footer");
            if (offer || (complete && !away))
            {
                if (footer.IndexOf(action) < footer.IndexOf(Q<Label>("Status"))) footer.Add(action);
            }
            else if (footer.IndexOf(action) > footer.IndexOf(Q<Label>("Status"))) footer.Insert(footer.IndexOf(Q<Label>("Status")), action);
        }
        var track = Q<Button>("Track");
        localization.Bind(track, () => L(log?.tr == true ? "ui.quests.v3.untrack" : compact ? "ui.quests.v3.trackshort" : "ui.quests.v3.track", log?.tr == true ? "Untrack" : compact ? "Track" : "Track quest"));
        StyleButton(track, IsLateWorldHunt(q) && log?.log == QuestLogs.status.on);
        track.SetEnabled(pendingId < 0);
        // Progress values are captured when bound and refreshed on the next tick; the fill is
        // clamped to 0–100 %, and tasks requiring nothing show an empty fill.
        for (var i = 0; i < taskValues.Count; i++)
        {
            var progress = log != null && i < log.tp.Count ? log.tp[i] : 0;
            var task = q._tasks_to_complete[i]; var required = task.RequiredAmount(Ds(q, log));
            localization.Bind(taskValues[i], () => Progress(task, progress, !available, Ds(q, log)));
            taskFills[i].style.width = Length.Percent(required <= 0 ? 0 : Mathf.Clamp01((float)progress / required) * 100);
            taskValues[i].EnableInClassList("qv-goal-met", required > 0 && progress >= required);
        }
        // The heading is rebound only while attached, since a rebuild can replace it.
        if (objectivesHeading != null && objectivesHeading.panel != null) localization.Bind(objectivesHeading, () => ObjectivesHeading(q, log));
    }
    /// <summary>
    /// Toggles tracking for the selected active log: 5 when tracked, 4 when not; ignored while a
    /// request is pending.
    /// </summary>
    private void Track()
    {
        var q = Logs?.Find(x => x.id == selected && x.log != QuestLogs.status.logged);
        if (q == null || pendingId >= 0) return;
        send(q.tr ? 5 : 4, new[] { q.id });
    }
    /// <summary>
    /// Runs the primary action for the selection: accept an offer or ready ladder rung, claim a
    /// completed quest at its giver, or confirm abandoning otherwise.
    /// </summary>
    private void Act()
    {
        if (Selected == null || pendingId >= 0) return;
        if (available)
        {
            // Offers on cooldown cannot be accepted.
            if (availableAt[selected] != 0) return;
            // At most 20 active logs; a 21st accept shows a notice without sending.
            if (Logs.Count(x => x.log != QuestLogs.status.logged) >= 20)
            {
                NoticeKey("generic.legacy.61", "");
                return;
            }
            Request(1, selected);
            return;
        }
        var log = Log(selected);
        if (log == null)
        {
            // Without a log, only ready ladder rungs can be accepted.
            if (!questLadder || !QuestLadderReady(Selected)) return;
            if (Logs.Count(x => x.log != QuestLogs.status.logged) >= 20)
            {
                NoticeKey("generic.legacy.61", "");
                return;
            }
            // Ladder accepts are sent with giver 0.
            npc = 0;
            Request(1, selected); return;
        }
        if (log.log == QuestLogs.status.done)
        {
            // Claims need the player at the giver; from elsewhere a notice is shown.
            if (NPCquestReception.AwayFromGiver(Selected))
            {
                NoticeKey("ui.quests.claim.at_giver", "");
                return;
            }
            Request(2, selected);
            return;
        }
        var quest = Selected; var id = selected;
        // The log is read again on confirm, since it may have changed while the dialog was open;
        // only active or failed logs are abandoned.
        Dialog(() => L("ui.abandon", ""), () => string.Format(L("ui.quests.v3.abandon", "Abandon {0}?"), Title(quest)),
            () => { var current = Log(id); if (current != null && (current.log == QuestLogs.status.on || current.log == QuestLogs.status.t_fail)) Request(3, id); });
    }
    /// <summary>
    /// Marks the request pending for 10 seconds, sends it and refreshes so the buttons disable at
    /// once.
    /// </summary>
    private void Request(int action, int id)
    {
        pendingId = id; pendingAction = action; pendingNpc = npc; replyDeadline = clock().AddSeconds(ReplyWaitSeconds);
        // Accepts carry the giver id before the quest id; the other actions send only the quest
        // id.
        send(action, action == 1 ? new[] { npc, id } : new[] { id });
        Refresh();
    }
    /// <summary>
    /// Called when the server changes the quest logs; completes the pending request as Refresh
    /// would, then refreshes.
    /// </summary>
    public void ServerLogChanged()
    {
        if (pendingId >= 0 && (pendingAction == 1 ? Log(pendingId) != null : Log(pendingId) == null))
        {
            // Accepting inside the giver's area a quest that asks to talk to that giver sends
            // action 6 at once, so that talk is credited.
            if (pendingAction == 1 && NPCquestReception.IsLocalPlayerInside(pendingNpc))
            {
                var accepted = Log(pendingId).Quest;
                if (accepted?._tasks_to_complete.Any(t => t.task_type == QuestTask.task_types.npc_talk && t.objectives_meta_data != null && Array.IndexOf(t.objectives_meta_data, pendingNpc) >= 0) == true)
                    send(6, new[] { pendingNpc });
            }
            // A finished guided accept or claim lets Refresh close the panel once idle.
            closeWhenIdle = pendingAction <= 2 && TutorialConfig.IsGuidedQuest(pendingId);
            answeredClaim = pendingAction == 2;
            pendingId = -1; pendingAction = 0; replyDeadline = default(DateTimeOffset);
        }
        Refresh();
    }
    /// <summary>
    /// Consumes a server warning only if it refuses the pending request; returns false for anything
    /// else.
    /// </summary>
    public bool ServerWarning(string key)
    {
        return ServerWarning(key, null);
    }
    internal bool ServerWarning(string key, Func<string> resolveMessage)
    {
        if (pendingId < 0 || !IsRefusal(pendingAction, key)) return false;
        pendingId = -1; pendingAction = 0; replyDeadline = default(DateTimeOffset);
        // A message resolver is bound so the notice follows language changes.
        if (resolveMessage == null) NoticeKey(key);
        else { Notice(resolveMessage()); localization.Bind(Q<Label>("Notice"), () => Plain(resolveMessage())); }
        Refresh();
        return true;
    }
    /// <summary>
    /// Accept refusals come from the fixed list, claim refusals from IsClaimRefusal and abandon has
    /// one key.
    /// </summary>
    private static bool IsRefusal(int action, string key)
    {
        if (action == 1) return Array.IndexOf(AcceptRefusals, key) >= 0;
        if (action == 2) return IsClaimRefusal(key);
        return action == 3 && key == "ui.quests.abandon.refused";
    }
    /// <summary>
    /// Claim refusals are a full inventory, a pending reply or any key under the hunt or quest
    /// claim prefixes.
    /// </summary>
    private static bool IsClaimRefusal(string key)
    {
        return key == "ui.inventory.full" ||
            key == "ui.quests.v3.pending" ||
            key != null && (key.StartsWith("ui.hunt.claim.", StringComparison.Ordinal) ||
                key.StartsWith("ui.quests.claim.", StringComparison.Ordinal));
    }
    /// <summary>
    /// Sets the text now and binds it so a language change updates it.
    /// </summary>
    private void NoticeKey(string key, string fallback = "")
    {
        Notice(L(key, fallback)); localization.Bind(Q<Label>("Notice"), () => L(key, fallback));
    }
    /// <summary>
    /// Shows a notice for 4 seconds; the previous binding is removed first so it cannot overwrite
    /// the new text.
    /// </summary>
    public void Notice(string text)
    {
        localization.Unbind(Q<Label>("Notice")); Q<Label>("Notice").text = Plain(text); Visible(Q<Label>("Notice"), true);
        noticeUntil = Time.realtimeSinceStartupAsDouble + 4;
        PlaceNotice();
    }
    /// <summary>
    /// On desktop pins the notice just above the footer; the bottom offset is the distance from the
    /// root's inner bottom edge to the footer's top.
    /// </summary>
    private void PlaceNotice()
    {
        if (!desktop) return;
        var rect = Q<VisualElement>("Footer").ChangeCoordinatesTo(root, Vector2.zero);
        var bottom = root.layout.height - root.resolvedStyle.borderBottomWidth - rect.y;
        if (float.IsFinite(bottom) && bottom > 0) Q<Label>("Notice").style.bottom = bottom;
    }
    /// <summary>
    /// Opens the modal dialog. Story text goes in the scroll view and other text in the fixed body;
    /// without a confirm action, Cancel reads "Close" and Confirm is hidden.
    /// </summary>
    private void Dialog(Func<string> title, Func<string> text, Action confirm = null, bool story = false)
    {
        localization.Bind(Q<Label>("DialogTitle"), title);
        var fixedBody = Q<VisualElement>("DialogFixedBody");
        var scrolledBody = Q<ScrollView>("DialogBody");
        localization.Unbind(fixedBody); localization.Unbind(scrolledBody);
        fixedBody.Clear(); scrolledBody.Clear(); Visible(fixedBody, !story); Visible(scrolledBody, story);
        if (story) { scrolledBody.Add(Text(text)); scrolledBody.scrollOffset = Vector2.zero; }
        else fixedBody.Add(Text(text));
        localization.Bind(Q<Button>("Cancel"), () => L(confirm == null ? "ui.quests.v3.close" : "ui.cancel", confirm == null ? "Close" : "Cancel"));
        dialogAction = confirm; Visible(Q<Button>("Confirm"), confirm != null);
        // Disabling the workspace and header keeps clicks from reaching content behind the
        // overlay.
        Visible(overlay, true); Q<VisualElement>("Workspace").SetEnabled(false); Q<VisualElement>("Header").SetEnabled(false); Q<Button>("DialogClose").Focus();
    }
    /// <summary>
    /// Closes the dialog and restores the state dialogs and tutorials change: Confirm enabled with
    /// its abandon label, Cancel visible.
    /// </summary>
    private void CloseDialog()
    {
        // The dismiss callback is read and cleared first, so it runs once, after the panel is
        // restored.
        var dismiss = tutorialDismiss;
        tutorialDismiss = null; tutorialButton = null;
        localization.Unbind(Q<Label>("DialogTitle")); localization.Unbind(Q<VisualElement>("DialogFixedBody")); localization.Unbind(Q<ScrollView>("DialogBody"));
        Visible(overlay, false); Q<VisualElement>("Workspace").SetEnabled(true); Q<VisualElement>("Header").SetEnabled(true); dialogAction = null;
        Q<Button>("Confirm").SetEnabled(true);
        localization.Bind(Q<Button>("Confirm"), () => L("ui.abandon", ""));
        Visible(Q<Button>("Cancel"), true);
        if (dismiss != null) dismiss();
    }
    /// <summary>
    /// Escape counts only when MenuEscape grants this window the escape; the event is then consumed
    /// so nothing else handles it.
    /// </summary>
    private void OnKeyDown(KeyDownEvent evt)
    {
        if (disposed || hidden || evt.keyCode != KeyCode.Escape || !MenuEscape.TryTakeEscape(this, EscapeLayer.Window)) return;
        evt.StopImmediatePropagation(); evt.PreventDefault(); evt.imguiEvent?.Use(); Cancel();
    }
    private void OnNavigationCancel(NavigationCancelEvent evt)
    {
        if (disposed || hidden) return;
        evt.StopImmediatePropagation();
        evt.PreventDefault();
        Cancel();
    }
    /// <summary>
    /// Cancel closes the topmost layer: reward popup, then the dialog (a tutorial stays open until
    /// confirmed), then the panel.
    /// </summary>
    private void Cancel()
    {
        if (rewardPopup.IsOpen) rewardPopup.Hide();
        else if (overlay.style.display.value != DisplayStyle.None) { if (tutorialButton == null) CloseDialog(); }
        else CloseRequested?.Invoke();
    }
    // Tutorial/help summary: blocks confirmation until the delay elapses.
    public void ShowTutorial(string title, string description, string button, float seconds, Action dismiss)
    {
        // Confirm does nothing itself; pressing it runs CloseDialog, which calls dismiss.
        Dialog(() => title, () => description, () => {});
        tutorialDismiss = dismiss;
        tutorialButton = Plain(button);
        tutorialReadyAt = Time.realtimeSinceStartupAsDouble + seconds;
        Visible(Q<Button>("Cancel"), false);
        UpdateTutorial();
    }
    /// <summary>
    /// Quest-system help dialog with a confirm button that counts down; 0 seconds, as from the
    /// header help, enables it at once.
    /// </summary>
    public void ShowQuestTutorial(float seconds, Action dismiss)
    {
        Dialog(
            () => L("ui.quests.tutorial.title", "Quest System"),
            () => L("ui.quests.tutorial.body", "Quest givers show a scroll icon. Talk to one to accept a quest, finish its tasks, then open Quests to claim the reward. Track a quest to see it on screen."),
            () => { });
        tutorialDismiss = dismiss;
        // The empty string selects the mode where the Confirm label binding below computes the
        // countdown itself.
        tutorialButton = "";
        tutorialReadyAt = Time.realtimeSinceStartupAsDouble + seconds;
        Visible(Q<Button>("Cancel"), false);
        localization.Bind(Q<Button>("Confirm"), () => L("ui.quests.tutorial.confirm", "Got it!") + (Time.realtimeSinceStartupAsDouble < tutorialReadyAt ? " (" + Math.Ceiling(tutorialReadyAt - Time.realtimeSinceStartupAsDouble) + ")" : ""));
        UpdateTutorial();
    }
    /// <summary>
    /// Run by every Refresh, so the countdown moves once per second; the label rounds up, so 2.3
    /// seconds left shows "(3)".
    /// </summary>
    private void UpdateTutorial()
    {
        if (tutorialButton == null) return;
        var left = Math.Max(0, tutorialReadyAt - Time.realtimeSinceStartupAsDouble);
        Q<Button>("Confirm").SetEnabled(left <= 0);
        // Quest tutorials refresh bindings so the Confirm label recomputes its countdown.
        if (tutorialButton.Length == 0) localization.Refresh();
        if (tutorialButton.Length > 0)
            localization.Bind(Q<Button>("Confirm"), () => tutorialButton + (left > 0 ? " (" + Math.Ceiling(left) + ")" : ""));
    }
    /// <summary>
    /// Info for the selection: late hunts get one text dialog; other quests get a grid of topic
    /// buttons, each opening a dialog of a legacy key and the key after it.
    /// </summary>
    private void ShowInfo()
    {
        var quest = Selected;
        if (quest == null) return;
        if (IsLateWorldHunt(quest))
        {
            var step = Ds(quest, Log(quest._quest_ID));
            Dialog(() => Title(quest), () => Meta(quest) + "\n\n" + Description(quest, step) + "\n\n" + Conditions(quest));
            return;
        }
        Dialog(() => L("ui.quests.v3.info", "Info"), () => "");
        var fixedBody = Q<VisualElement>("DialogFixedBody");
        localization.Unbind(fixedBody);
        fixedBody.Clear();
        Visible(fixedBody, true);
        Visible(Q<ScrollView>("DialogBody"), false);
        var grid = new VisualElement();
        grid.AddToClassList("qv-info-grid");
        fixedBody.Add(grid);
        // Topics: 35 for solo quests and 37 otherwise, 41 for conditions, 43 for EXP, 45 for gold
        // and 47 for crate items.
        var keys = new List<int> { quest.quest_type == Quest.quest_types.alone_quest ? 35 : 37 };
        if (quest._QuestConditions.any_condition_used) keys.Add(41);
        if (quest.exp_awarded > 0 || quest.exp_per_step > 0) keys.Add(43);
        if (quest.gold_awarded > 0 || quest.gold_per_step > 0) keys.Add(45);
        var itemReward = false;
        var equipmentReward = quest._quest_ID == GEAR_UP_QUEST_ID;
        // Crate ids that are not crate reward items count as equipment and add the separate
        // item-reward topic.
        if (quest.crates_IDs_awarded != null)
            foreach (var id in quest.crates_IDs_awarded)
                if (id != 0 && (id != FORT_LIBRA_SCROLL_ITEM || InnFortLibraOn))
                {
                    if (RewardNotification.IsCrateRewardItem(helper.ItemDatabase, id)) itemReward = true;
                    else equipmentReward = true;
                }
        if (itemReward) keys.Add(47);
        foreach (var key in keys)
        {
            var button = new Button(() => Dialog(() => L("generic.legacy." + key, ""), () => L("generic.legacy." + (key + 1), "")));
            button.AddToClassList("qv-button");
            button.AddToClassList("qv-info-button");
            localization.Bind(button, () => L("generic.legacy." + key, ""));
            grid.Add(button); StyleButton(button);
        }
        if (equipmentReward)
        {
            var button = new Button(() => Dialog(() => L("ui.quests.reward.item", "Item Reward"), () => L("ui.quests.reward.item.desc", "At least one item will be rewarded upon quest completion")));
            button.AddToClassList("qv-button");
            button.AddToClassList("qv-info-button");
            localization.Bind(button, () => L("ui.quests.reward.item", "Item Reward"));
            grid.Add(button); StyleButton(button);
        }
        // Chest reward ids add the materials topic.
        if (quest.rewardID >= 2000 && quest.rewardID <= 2999)
        {
            var button = new Button(() => Dialog(() => L("quest.reward.mat.titletootlip", ""), () => L("quest.reward.mat.desctootlip", "")));
            button.AddToClassList("qv-button");
            button.AddToClassList("qv-info-button");
            localization.Bind(button, () => L("quest.reward.mat.titletootlip", ""));
            grid.Add(button); StyleButton(button);
        }
    }
    /// <summary>
    /// Detaches everything the constructor hooked and removes the panel; safe to call twice.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Leaving the static handlers attached would keep the panel alive and reachable after
        // disposal.
        FeatureStateReader.Changed -= RefreshLookAroundText;
        FeatureStateReader.Changed -= RefreshInnFortLibraText;
        rewardHost.UnregisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        rewardHost.UnregisterCallback<NavigationCancelEvent>(OnNavigationCancel, TrickleDown.TrickleDown);
        rewardPopup.Dispose();
        localization.Dispose(); refresh.Pause();
        tutorialDismiss = null;
        // Only desktop registered this handler.
        if (desktopParent != null) desktopParent.UnregisterCallback<GeometryChangedEvent>(DesktopParentChanged);
        root.RemoveFromHierarchy();
    }
    /// <summary>
    /// Order and count fix the task layout TryBuildHuntCards expects: kill and bag tasks for region
    /// i sit at 1 + i and 15 + i, and bosses start at 29.
    /// </summary>
    private static readonly string[] HUNT_REGION_KEYS = {
        "harbour_fields", "west_trail", "west_shore", "desert",
        "east_rookie", "east_hell", "east_crypt", "east_high",
        "rynthia_town", "rynthia_south", "rynthia_peak",
        "abyss", "volcano", "cemetery" };
    // Quest-giver names by giver id, for naming the giver in quest text.
    private static readonly Dictionary<int, string> GiverNames = new Dictionary<int, string> {
        {1, "Vanya"}, {2, "Hector"}, {3, "Karina"}, {4, "Nagrub"},
        {5, "Argug"}, {6, "Kil Kordig"}, {7, "Gharvoth"}, {8, "Princess Aiwin"},
        {10, "Sigreag"}, {11, "Warden Maren"}, {12, "Captain Orsen"}, {13, "Old Brann"}, {14, "Warden Halvek"} };
    /// <summary>
    /// Warning keys that end a pending accept; generic.legacy.61 is also the notice Act shows at
    /// the 20-quest limit.
    /// </summary>
    private static readonly string[] AcceptRefusals = { "ui.quests.accept.refused", "ui.quests.accept.too_far", "ui.quests.accept.daily_cap", "ui.quests.accept.weekly_cap", "generic.legacy.61" };
}
