/*
 * Builds the quest page of the beta debug panel and renders the player's quest list from server
 * state. The constructor lays out number fields and buttons, and every button turns the current
 * field values into a BetaDebugRequest passed to the supplied send callback. Accept rebuilds the
 * quest rows each time a state arrives, and clicking a row copies its quest id back into the Quest
 * ID field so the per-quest buttons act on it.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

public sealed class BetaDebugQuestsView
{
    private readonly IntegerField _questId;
    private readonly IntegerField _task;
    private readonly IntegerField _amount;
    private readonly IntegerField _step;
    private readonly VisualElement _logs;
    private readonly Label _empty;

    public VisualElement Root { get; private set; }

    public BetaDebugQuestsView(VisualElement parent, Action<BetaDebugRequest> send)
    {
        Root = new VisualElement();
        Root.style.flexGrow = 1;
        // A zero minimum height lets this root shrink inside its parent's flex layout, so the
        // inner scroll view gets a bounded height and actually scrolls.
        Root.style.minHeight = 0;
        parent.Add(Root);

        var row = BetaDebugPanel.Row(Root);
        _questId = CompactNumber(row, "quest.id", "Quest ID", 1001, "beta-quest-id");
        _task = CompactNumber(row, "quest.task", "Task", 1, "beta-quest-task");
        _amount = CompactNumber(row, "quest.amount", "Amount", 1, "beta-quest-amount");
        // Accept, Complete, Claim and Abandon go through Request, so they carry whatever is in the
        // Quest ID field at click time, not at build time.
        BetaDebugPanel.Button(row, "quest.accept", "Accept", () => send(Request(BetaDebugAction.QuestAccept)));
        BetaDebugPanel.Button(row, "quest.progress", "Add progress", () => {
            var request = Request(BetaDebugAction.QuestProgress);
            // The Task field is 1-based for the user and the request index is 0-based: Task 1 is
            // sent as taskIndex 0.
            request.taskIndex = _task.value - 1;
            request.value = _amount.value;
            send(request);
        });
        BetaDebugPanel.Button(row, "quest.complete", "Complete tasks", () => send(Request(BetaDebugAction.QuestComplete)));
        BetaDebugPanel.Button(row, "quest.claim", "Claim reward", () => send(Request(BetaDebugAction.QuestClaim)));
        BetaDebugPanel.Button(row, "quest.abandon", "Abandon", () => send(Request(BetaDebugAction.QuestAbandon)));
        _step = CompactNumber(row, "quest.step", "Step", 1, "beta-quest-step");
        // This request is built directly rather than through Request, so it carries no quest id,
        // only the step value.
        BetaDebugPanel.Button(row, "quest.setstep", "Set unlocked step", () =>
            send(new BetaDebugRequest { action = BetaDebugAction.QuestSetStep, value = _step.value }));
        _empty = BetaDebugPanel.Text(Root, "quest.none", "You have no quests.");
        var queueArea = new VisualElement();
        queueArea.style.flexDirection = FlexDirection.Row;
        queueArea.style.flexGrow = 1;
        queueArea.style.minHeight = 0;
        Root.Add(queueArea);

        var tools = BetaDebugPanel.Row(queueArea);
        tools.AddToClassList("beta-quest-tools");
        tools.style.width = 330;
        tools.style.alignContent = Align.FlexStart;
        BetaDebugPanel.Button(tools, "quest.reset", "Reset daily/weekly", () =>
            send(new BetaDebugRequest { action = BetaDebugAction.QuestResetClock }));
        // Arena and world kills share one action, told apart only by value 1 or 0.
        BetaDebugPanel.Button(tools, "quest.arena", "Arena kill", () =>
            send(new BetaDebugRequest { action = BetaDebugAction.QuestPvpKill, value = 1 }));
        BetaDebugPanel.Button(tools, "quest.world", "World kill", () =>
            send(new BetaDebugRequest { action = BetaDebugAction.QuestPvpKill, value = 0 }));

        // The quest log is a list of variable-height rows, so it scrolls internally instead
        // of growing the panel to fit them.
        var questList = new ScrollView { name = "beta-quest-list" };
        questList.style.flexGrow = 1;
        questList.style.flexShrink = 1;
        // Zero minimum sizes let the list shrink beside the fixed-width tools column instead of
        // forcing the row wider or taller.
        questList.style.minHeight = 0;
        questList.style.minWidth = 0;
        queueArea.Add(questList);
        _logs = new VisualElement { name = "beta-quest-logs" };
        questList.Add(_logs);
    }

    /// <summary>
    /// Puts a non-shrinking caption and an 80-wide integer field side by side in a cell that never
    /// shrinks, so the top row keeps each label and field together. The field is delayed, so its
    /// value updates only when editing is committed, not on each keystroke.
    /// </summary>
    private static IntegerField CompactNumber(VisualElement parent, string key, string fallback, int value, string name)
    {
        var cell = new VisualElement();
        cell.style.flexDirection = FlexDirection.Row;
        cell.style.alignItems = Align.Center;
        cell.style.flexShrink = 0;
        parent.Add(cell);
        var caption = BetaDebugPanel.Text(cell, key, fallback);
        caption.style.whiteSpace = WhiteSpace.NoWrap;
        caption.style.marginRight = 0;
        caption.style.flexShrink = 0;
        var field = new IntegerField { value = value, isDelayed = true, name = name };
        BetaDebugPanel.Field(cell, field);
        field.style.width = 80;
        field.style.minHeight = 48;
        return field;
    }

    private BetaDebugRequest Request(BetaDebugAction action)
    {
        return new BetaDebugRequest { action = action, questId = _questId.value };
    }

    public void Accept(BetaDebugState state)
    {
        // Localization bindings on the old rows are released before the rows are removed, since
        // every call rebuilds the list from scratch.
        BetaDebugPanel.Localization(Root)?.Unbind(_logs);
        _logs.Clear();
        var count = state.questIds?.Length ?? 0;
        // Ids, statuses and progress are parallel arrays read by the same index, so rows are drawn
        // only when all three exist and have equal length; otherwise the "no quests" text is shown
        // and nothing is listed.
        var valid = count > 0 && state.questStatus != null && state.questStatus.Length == count
                    && state.questProgress != null && state.questProgress.Length == count;
        _empty.style.display = valid ? DisplayStyle.None : DisplayStyle.Flex;
        if (!valid) return;

        for (var i = 0; i < count; i++)
        {
            var questId = state.questIds[i];
            // The loop variable is copied so each row's text lambda reads its own slot when it is
            // re-evaluated later.
            var index = i;
            var label = BetaDebugPanel.Button(_logs, "quest.log", () =>
            {
                var name = ArmoryLocalizationHelper.LocalizeWithFallback(
                    "quest.title." + questId, questId.ToString());
                // An older server omits the step array.
                var step = state.questDs != null && state.questDs.Length == count ? state.questDs[index] : 0;
                // A step is appended only when it is positive; with step 2 a row reads like "1001
                // Title  In progress  step 2  3".
                var scope = step > 0 ? "  " + string.Format(BetaDebugPanel.L("quest.ds", "step {0}"), step) : "";
                return questId + "  " + name + "  " + StatusText(state.questStatus[index]) + scope + "  " + state.questProgress[index];
            }, () => _questId.value = questId);
            label.name = "beta-quest-log-" + questId;
            // Wrap long log rows to the panel instead of widening it.
            label.style.whiteSpace = WhiteSpace.Normal;
        }
    }

    /// <summary>
    /// Codes 0 to 3 map to localized names; any other code is shown as its bare number.
    /// </summary>
    private static string StatusText(int status)
    {
        switch (status)
        {
            case 0: return BetaDebugPanel.L("quest.status.on", "In progress");
            case 1: return BetaDebugPanel.L("quest.status.done", "Ready to claim");
            case 2: return BetaDebugPanel.L("quest.status.logged", "Claimed");
            case 3: return BetaDebugPanel.L("quest.status.failed", "Failed");
            default: return status.ToString();
        }
    }
}
