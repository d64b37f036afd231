/*
 * Builds a UI Toolkit card that shows one quest's title, its timing or completion state, and one
 * row per task, and keeps that card placed inside the screen's safe area. The constructor builds
 * the element tree under the given parent, binds each label to a lambda that reads the presented
 * log, and subscribes to FeatureStateReader.Changed; Dispose undoes all three. Refresh hides the
 * card when there is no log or it is covered, and rebuilds task rows only when the task list
 * differs. SetViewport turns pixel-space safe-area and anchor data into root padding in panel
 * units.
 */
using System;
using System.Collections.Generic;

using Assets.SimpleLocalization;

using UnityEngine;
using UnityEngine.UIElements;

public sealed class QuestsTrackerView : IDisposable
{
    readonly VisualElement root, card, tasks;
    readonly LocalizedVisualTree localization;
    readonly Label title, state;
    readonly Func<DateTimeOffset> clock;
    readonly EventCallback<GeometryChangedEvent> fitRow;
    readonly List<QuestTask> retainedTasks = new List<QuestTask>();
    /// <summary>
    /// current is the last log passed to Refresh, even while hidden or covered; presented is what
    /// the bound labels read, updated only while visible.
    /// </summary>
    QuestLogs current, presented;
    bool covered, hidden;
    Vector2? anchor;
    (Rect safe, Vector2 pixels, Vector2? anchor, Vector2 panel, float card) lastViewport;

    public void SetAnchor(Vector2 topRight) => anchor = topRight;

    public QuestsTrackerView(VisualElement parent, Func<DateTimeOffset> clock = null)
    {
        // An injected clock lets StateText be evaluated against a fixed time instead of the system
        // clock.
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        root = new VisualElement { name = "Quests/TrackerRoot", pickingMode = PickingMode.Ignore };
        root.AddToClassList("qv-tracker-root");
        // A missing asset throws, and only its stylesheets named QuestsV3 are copied onto the
        // root.
        var asset = Resources.Load<VisualTreeAsset>("QuestsV3") ?? throw new InvalidOperationException("QuestsV3 UXML not found");
        foreach (var sheet in asset.stylesheets) if (sheet != null && sheet.name == "QuestsV3") root.styleSheets.Add(sheet);
        localization = new LocalizedVisualTree(root, null);
        card = new VisualElement { name = "Quests/Tracker", pickingMode = PickingMode.Ignore };
        card.AddToClassList("qv-tracker");
        root.Add(card);
        title = Text("Quests/TrackerTitle"); title.AddToClassList("qv-section-title"); card.Add(title);
        state = Text("Quests/TrackerState"); state.AddToClassList("qv-tracker-state"); card.Add(state);
        localization.Bind(title, () => presented?.Quest != null ? QuestsPanelView.L("quest.title." + presented.id, "") : "");
        localization.Bind(state, () => StateText(presented));
        tasks = new VisualElement { pickingMode = PickingMode.Ignore };
        tasks.AddToClassList("qv-tracker-tasks");
        card.Add(tasks);
        parent.Add(root);
        // Cached once, so every task row registers the same delegate instance.
        fitRow = (EventCallback<GeometryChangedEvent>)(e => FitRow(e.target as VisualElement));
        // When the task container itself resizes, every existing row is rechecked.
        tasks.RegisterCallback<GeometryChangedEvent>(_ => { for (var i = 0; i < tasks.childCount; i++) FitRow(tasks[i]); }, TrickleDown.NoTrickleDown);
        MenuTextStyles.Attach(root);
        Refresh(null);
        FeatureStateReader.Changed += RefreshLookAroundText;
    }

    /// <summary>
    /// Uses visible rather than display, so rows that don't fit keep their layout space. The
    /// half-unit tolerance means a row ending at 100.4 in a 100-high container stays shown, while
    /// one ending at 100.6 is hidden.
    /// </summary>
    void FitRow(VisualElement row) => row.visible = row.layout.yMax <= tasks.layout.height + .5f;

    string StateText(QuestLogs log) => log?.Quest != null ? StateText(log, clock().ToUnixTimeSeconds()) : "";

    internal static string StateText(QuestLogs log, long nowSeconds)
    {
        if (log?.Quest == null) return "";
        if (log.log == QuestLogs.status.done) return QuestsPanelView.DoneText(log.Quest, log);
        if (log.log == QuestLogs.status.t_fail) return QuestsPanelView.L("ui.failed.important", "");
        // A negative minute limit means the quest has no deadline, so no state text is shown.
        if (log.Quest._QuestConditions.Finish_before_in_minutes < 0) return "";
        // For example, st 1000, a 5-minute limit and now 1200 give 1000 + 300 - 1200 = 100 seconds
        // left.
        var remaining = log.st + (double)log.Quest._QuestConditions.Finish_before_in_minutes * 60d - nowSeconds;
        return remaining <= 0 ? QuestsPanelView.L("ui.quests.v3.timeout", "Timeout") : QuestsPanelView.Duration(remaining);
    }

    static Label Text(string name, float size = 18) { var label = new Label { name = name, pickingMode = PickingMode.Ignore }; label.enableRichText = false; MenuTextStyles.SetFontSize(label, size, 16); return label; }
    public void SetCovered(bool value) { if (covered != value) { covered = value; Refresh(current); } }
    public void SetHidden(bool value)
    {
        if (hidden == value) return;
        hidden = value;
        root.style.display = value ? DisplayStyle.None : DisplayStyle.Flex;
        if (!hidden) Refresh(current);
    }

    public void Refresh(QuestLogs log)
    {
        current = log;
        // The card's display follows the log and the covered flag even while the view is hidden.
        card.style.display = log == null || covered ? DisplayStyle.None : DisplayStyle.Flex;
        // Returning here leaves presented and the rows stale; SetHidden(false) and SetCovered
        // replay current to catch up.
        if (hidden || covered) return;
        presented = log;
        var displayedTasks = log?.Quest?._tasks_to_complete;
        // The rows are rebuilt only if the count differs or any task differs by != at the same
        // position.
        var changed = retainedTasks.Count != (displayedTasks?.Count ?? 0);
        for (var i = 0; !changed && i < retainedTasks.Count; i++) changed = retainedTasks[i] != displayedTasks[i];
        if (changed)
        {
            localization.Unbind(tasks); tasks.Clear(); retainedTasks.Clear();
            for (var i = 0; i < (displayedTasks?.Count ?? 0); i++)
            {
                // Copies per iteration, so each closure keeps its own index and task.
                var index = i; var task = displayedTasks[i];
                retainedTasks.Add(task);
                var row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.AddToClassList("qv-task");
                row.RegisterCallback(fitRow);
                var left = Text("Quests/TrackerTask/" + i, 18);
                localization.Bind(left, () => QuestsPanelView.TrackedTaskName(presented, task, ObjectHelper.Current?.PlayerGeneral));
                left.AddToClassList("qv-task-name"); row.Add(left);
                var right = Text("Quests/TrackerValue/" + i, 18);
                // Progress comes from presented.tp at the row's index, or 0 when tp is shorter
                // than the task list.
                localization.Bind(right, () => QuestsPanelView.Progress(task, index < presented.tp.Count ? presented.tp[index] : 0, true, presented.ds));
                right.AddToClassList("qv-task-value"); row.Add(right);
                tasks.Add(row);
            }
        }
        // This re-evaluates every bound lambda, so rows that were kept show the new presented
        // values without being rebuilt.
        localization.Refresh();
        if (log?.Quest == null) return;
        state.EnableInClassList("qv-state-fail", log.log == QuestLogs.status.t_fail);
        state.EnableInClassList("qv-state-done", log.log == QuestLogs.status.done && !QuestsPanelView.DoneButShort(log.Quest, log));
        // The state label collapses when its text is empty, such as for an untimed quest in
        // progress.
        state.style.display = state.text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
    }

    /// <summary>
    /// Returns false when the pixel size isn't positive, the root layout is unresolved, or the
    /// inputs match the previous call. Otherwise it applies padding and returns true.
    /// </summary>
    public bool SetViewport(Rect safe, Vector2 pixels)
    {
        if (pixels.x <= 0 || pixels.y <= 0 || !float.IsFinite(root.layout.width)) return false;
        var request = (safe, pixels, anchor, root.layout.size, card.layout.height);
        if (request.Equals(lastViewport)) return false;
        lastViewport = request;
        var scaleX = root.layout.width / pixels.x;
        var scaleY = root.layout.height / pixels.y;
        // For example, root width 960 over 1920 pixels gives scaleX 0.5; with safe.xMax 1880 and
        // no anchor, padding is max(12, 40 × 0.5) = 20.
        root.style.paddingRight = Mathf.Max(12, (pixels.x - Mathf.Min(safe.xMax, anchor?.x ?? safe.xMax)) * scaleX);
        // Although named right, this becomes the top padding. Safe y is treated as measured from
        // the bottom, so pixels.y − yMax is the top inset.
        var right = Mathf.Max(12, (pixels.y - Mathf.Min(safe.yMax, anchor?.y ?? safe.yMax)) * scaleY);
        var safeBottom = root.layout.height - Mathf.Max(12, safe.yMin * scaleY);
        // Pulls the card up so its bottom stays above the safe bottom, but never above the safe
        // area's own top inset.
        if (float.IsFinite(card.layout.height)) right = Mathf.Min(right, Mathf.Max((pixels.y - safe.yMax) * scaleY, safeBottom - card.layout.height));
        root.style.paddingTop = right;
        root.style.paddingBottom = Mathf.Max(12, safe.yMin * scaleY);
        return true;
    }

    void RefreshLookAroundText()
    {
        // Only quest 1006 gets its text re-localized when feature state changes.
        if (!hidden && !covered && presented?.id == 1006) localization.Refresh();
    }

    public void Dispose() { FeatureStateReader.Changed -= RefreshLookAroundText; localization.Dispose(); root.RemoveFromHierarchy(); }
}
