/*
 * Builds two HUD pieces, a scrolling dungeon tracker and a dungeon-leave button under the minimap,
 * and shows a popup with a quest task's name, placed next to the task buttons without covering
 * other HUD controls. Opening a detail creates a QuestDetailPlacement held in questPlacement, and
 * layout changes or polling request a placement pass through RequestQuestDetail. Requests are
 * merged into a single scheduled callback per placement. ReadQuestDetailInputs snapshots the
 * geometry a pass depends on, QuestDetailRects proposes candidate rectangles and QuestDetailReject
 * tests them against the safe area and the protected controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    public sealed partial class HudView : IDisposable
    {
        /// <summary>
        /// Lays out the tracker at the given top inside host and fills a vertical scroll view with
        /// a bold title, a subtitle and two-column rows. When capped is false the scroller is
        /// hidden and the scroll parts ignore pointer input, so clicks pass through.
        /// </summary>
        private void InstanceTracker(VisualElement host, float top, float sectionWidth, float sectionHeight, bool capped,
            string title, string subtitle, string[] lines, float labelShare)
        {
            // Local factory for a wrapping label that ignores picking and does not shrink, so long
            // text grows the content rather than being squeezed.
            Label Line(VisualElement parent, string text, int size, string cls)
            {
                var label = new Label(text ?? "") { pickingMode = PickingMode.Ignore };
                MenuTextStyles.SetFontSize(label, size);
                label.style.whiteSpace = WhiteSpace.Normal;
                label.style.flexShrink = 0f;
                label.AddToClassList(cls);
                parent.Add(label);
                return label;
            }
            var tracker = Node(host, "hud-instance-tracker", "hud-invite");
            tracker.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.dungeon.tracker", "Dungeon tracker");
            Place(tracker, 0f, top, sectionWidth, sectionHeight);
            tracker.style.paddingLeft = tracker.style.paddingRight = 10f;
            tracker.style.paddingTop = tracker.style.paddingBottom = 4f;
            var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "hud-instance-scroll" };
            scroll.focusable = false;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            tracker.Add(scroll);
            scroll.style.flexGrow = 1f;
            scroll.AddToClassList("ll-scroll-v3-body");
            tracker.AddToClassList("ll-scroll-v3");
            scroll.verticalScrollerVisibility = capped ? ScrollerVisibility.AlwaysVisible : ScrollerVisibility.Hidden;
            PickingMode trackerScrollPicking = capped ? PickingMode.Position : PickingMode.Ignore;
            scroll.pickingMode = trackerScrollPicking;
            scroll.contentViewport.pickingMode = trackerScrollPicking;
            scroll.contentContainer.pickingMode = trackerScrollPicking;
            // userData records whether the saved offset has been applied: true at once when there
            // is nothing to restore, and set true by the geometry callback after the restore.
            scroll.userData = trackerScroll <= 0f;
            if (trackerScroll > 0f)
            {
                // Captured once, so later changes to trackerScroll do not affect this restore.
                float saved = trackerScroll;
                scroll.RegisterCallback<GeometryChangedEvent>(evt =>
                {
                    // Skips layout passes where the viewport has no usable height yet, because the
                    // scroller range is not meaningful until then.
                    if (!float.IsFinite(scroll.contentViewport.layout.height) || scroll.contentViewport.layout.height <= 0f)
                    {
                        return;
                    }
                    // Clamped to the scroller's highValue so a saved offset larger than the new
                    // content cannot scroll past the end.
                    scroll.scrollOffset = new Vector2(0f, Mathf.Min(saved, scroll.verticalScroller.highValue));
                    scroll.userData = true;
                });
            }
            // Created with Data.instanceTitle, then replaced by the title argument below, so title
            // takes effect and null falls back to an empty string.
            var heading = Line(scroll, Data.instanceTitle, 18, "hud-invite-kind");
            heading.name = "hud-instance-title";
            heading.style.unityFontStyleAndWeight = FontStyle.Bold;
            heading.text = title ?? "";
            Line(scroll, subtitle, 16, "hud-muted").name = "hud-instance-subtitle";
            // Entries are read as label/value pairs, and a trailing unpaired entry is ignored:
            // with 5 entries rows are built for indices 0–1 and 2–3, and index 4 is dropped.
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                var row = Node(scroll, "hud-instance-line-" + (i / 2), "hud-row");
                row.style.alignItems = Align.FlexStart;
                row.style.flexShrink = 0f;
                var label = Line(row, lines[i], 16, "hud-muted");
                label.style.flexGrow = 0f;
                label.style.flexShrink = 1f;
                // labelShare splits the row width: with 0.4 the label's basis is 40% and the
                // value's is 60%, and the value alone may grow to take any space left over.
                label.style.flexBasis = Length.Percent(labelShare * 100f);
                label.style.minWidth = 0f;
                var value = Line(row, lines[i + 1], 16, "hud-invite-kind");
                value.style.flexGrow = 1f;
                value.style.flexShrink = 1f;
                value.style.flexBasis = Length.Percent((1f - labelShare) * 100f);
                value.style.minWidth = 0f;
                value.style.unityTextAlign = TextAnchor.UpperRight;
            }
        }

        /// <summary>
        /// Shows the leave button only while Data.instanceLeave is set, placed 6 units below the
        /// minimap and at least as wide as the minimap.
        /// </summary>
        private void Instance()
        {
            if (!Data.instanceLeave)
            {
                return;
            }
            var minimap = Placed("minimap");
            float side = InstanceTouch();
            // Uses the wider of the minimap width and the touch size, so the button never gets
            // narrower than a square touch target.
            float w = Mathf.Max(minimap.width, side);
            var widget = Widget("instance-leave", minimap.xMin, minimap.yMax + 6f, w, side);
            var leave = RawButton(widget, "hud-instance-leave", "", () => Request("instance-leave"), "hud-instance-leave");
            Place(leave, 0f, 0f, w, side);
            InventoryPresentation.Sprite(leave, "button");
            leave.style.unitySliceScale = 0.5f;
            InventoryPresentation.BindPalette(leave, "fill", "--ui-surface", fill => InventoryButtonFill.Apply(leave, fill));
            leave.style.borderTopWidth = leave.style.borderBottomWidth = leave.style.borderLeftWidth = leave.style.borderRightWidth = 0f;
            MenuTextStyles.SetFontSize(leave, 16, 16);
            InventoryPresentation.Palette(leave, "text", "--ui-text");
            localization.Bind(leave, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.popup.dungeon.leave", "Leave dungeon"));
        }

        /// <summary>
        /// The detail is always hidden first. A click on the task that is already shown therefore
        /// just closes it, because same makes the method return before the detail is rebuilt.
        /// </summary>
        private void ToggleQuestDetail(int index)
        {
            // An index past the end of Data.tasks gives a null task, which closes any open detail
            // without opening a new one.
            HudQuestTask task = index < Data.tasks.Length ? Data.tasks[index] : null;
            bool same = task != null && task == selectedTask;
            HideQuestDetail();
            if (QuestListAvailable)
            {
                // When the quest list is available, clicks toggle the list instead of a
                // single-task popup. The list opens only for a real task, with no edit mode, no
                // open panel and a living player.
                questListOpen = !questListOpen && task != null && !Editing && OpenPanel == "" && Data.alive;
                questDirty = true;
                return;
            }
            if (task == null || same || Editing || OpenPanel != "" || !Data.alive)
            {
                return;
            }
            selectedTask = task;
            QuestDetail();
        }

        /// <summary>
        /// Clears the placement before removing the popup, so any pending placement callback finds
        /// itself stale.
        /// </summary>
        private void HideQuestDetail()
        {
            ClearQuestDetailPlacement("hide");
            selectedTask = null;
            var detail = overlays.Q("hud-task-detail");
            if (detail != null)
            {
                localization.Unbind(detail);
                detail.RemoveFromHierarchy();
            }
        }

        /// <summary>
        /// Returns the viewport-derived scale relative to the HUD's own scale setting. If
        /// ScaleForViewport returns 1.5 and Settings.scale is 2, the result is 0.75. It falls back
        /// to 1 when there are no settings or the scale is not positive.
        /// </summary>
        private float DetailScale()
        {
            if (Settings == null || Settings.scale <= 0f)
            {
                return 1f;
            }
            RenderTexture target = Settings.targetTexture;
            // Measures against the render texture when one is set, because the HUD then renders
            // there rather than to the screen.
            Vector2 viewport = target != null ? new Vector2(target.width, target.height) : new Vector2(Screen.width, Screen.height);
            Rect root = new Rect(0f, 0f, width * Settings.scale, height * Settings.scale);
            return UiScale.ScaleForViewport(viewport, root) / Settings.scale;
        }

        /// <summary>
        /// Builds the popup for selectedTask. This happens only for the first four task slots and
        /// only while no panel is open, editing is off, the player is alive and a quest element
        /// exists. Otherwise the selection is dropped.
        /// </summary>
        private void QuestDetail()
        {
            if (selectedTask == null)
            {
                return;
            }
            int index = Array.IndexOf(Data.tasks, selectedTask);
            if (index < 0 || index > 3 || OpenPanel != "" || Editing || !Data.alive || !elements.ContainsKey("quest"))
            {
                selectedTask = null;
                return;
            }
            var detail = Node(overlays, "hud-task-detail", "hud-popup");
            detail.style.position = Position.Absolute;
            detail.style.paddingLeft = detail.style.paddingRight = detail.style.paddingTop = detail.style.paddingBottom = 16f;
            detail.style.transformOrigin = new TransformOrigin(0f, 0f);
            // Rich text is disabled so markup in a task name is shown literally.
            var label = new Label(selectedTask.DisplayName) { name = "hud-task-detail-text", pickingMode = PickingMode.Ignore, enableRichText = false };
            label.style.whiteSpace = WhiteSpace.Normal;
            MenuTextStyles.SetFontSize(label, 16, 16);
            detail.Add(label);
            localization.Bind(label, () => selectedTask?.DisplayName ?? "");
            // Cancels the previous placement before the new one is installed, so only one
            // placement is live at a time.
            ClearQuestDetailPlacement("replace");
            var placement = new QuestDetailPlacement(detail, label, selectedTask);
            questPlacement = placement;
            detail.RegisterCallback<GeometryChangedEvent>(evt =>
            {
                // Each callback holds its own placement, and the identity check stops callbacks
                // from replaced popups from requesting work.
                if (questPlacement != placement)
                {
                    return;
                }
                // An unchanged size means the popup only moved, which is reported as "position".
                // Any size change is reported as "size".
                string reason = evt.oldRect.size.Equals(evt.newRect.size) ? "position" : "size";
                RequestQuestDetail(placement, reason);
            });
            FitQuestDetail();
        }

        /// <summary>
        /// An element counts as displayed only if it is attached to a panel and neither it nor any
        /// ancestor has display None, hidden visibility or zero opacity.
        /// </summary>
        private static bool QuestDetailDisplayed(VisualElement element)
        {
            if (element == null || element.panel == null)
            {
                return false;
            }
            for (VisualElement current = element; current != null; current = current.parent)
            {
                if (current.resolvedStyle.display == DisplayStyle.None ||
                    current.resolvedStyle.visibility == Visibility.Hidden ||
                    current.resolvedStyle.opacity <= 0f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Requires a positive width and height and finite corners. Empty, inverted, NaN or
        /// infinite rectangles all fail.
        /// </summary>
        private static bool QuestDetailBoundsValid(Rect bounds)
        {
            return bounds.width > 0f && bounds.height > 0f &&
                !float.IsNaN(bounds.xMin) && !float.IsNaN(bounds.yMin) && !float.IsNaN(bounds.xMax) && !float.IsNaN(bounds.yMax) &&
                !float.IsInfinity(bounds.xMin) && !float.IsInfinity(bounds.yMin) && !float.IsInfinity(bounds.xMax) && !float.IsInfinity(bounds.yMax);
        }

        /// <summary>
        /// Maps only the top-left and bottom-right world corners into the overlays' local space,
        /// which is the space all placement rectangles use.
        /// </summary>
        private Rect QuestDetailLocalBounds(VisualElement element)
        {
            Rect world = element.worldBound;
            Vector2 min = overlays.WorldToLocal(new Vector2(world.xMin, world.yMin));
            Vector2 max = overlays.WorldToLocal(new Vector2(world.xMax, world.yMax));
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        private static bool QuestDetailFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Detaches the current placement, then pauses its scheduled callback and clears queued so
        /// no pending pass runs for it.
        /// </summary>
        private void ClearQuestDetailPlacement(string reason)
        {
            QuestDetailPlacement state = questPlacement;
            if (state == null)
            {
                return;
            }
            questPlacement = null;
            state.scheduled?.Pause();
            state.queued = false;
        }

        /// <summary>
        /// A placement is current only while the view is not disposed and it is still the active
        /// placement for the selected task. Its popup must also sit directly under overlays on a
        /// live panel, and the task must still be present in Data.tasks.
        /// </summary>
        private bool QuestDetailCurrent(QuestDetailPlacement state)
        {
            return !disposed && questPlacement == state && selectedTask == state.task && state.panel.parent == overlays && state.panel.panel != null &&
                Array.IndexOf(Data.tasks, state.task) >= 0;
        }

        private void FitQuestDetail()
        {
            if (questPlacement != null)
            {
                RequestQuestDetail(questPlacement, "live/open");
            }
        }

        /// <summary>
        /// Merges requests: while a pass is queued, later calls only overwrite the reason, so the
        /// pass runs once with the latest reason.
        /// </summary>
        private void RequestQuestDetail(QuestDetailPlacement state, string reason)
        {
            if (!QuestDetailCurrent(state))
            {
                return;
            }
            state.reason = reason;
            if (state.queued)
            {
                return;
            }
            state.queued = true;
            // The callback clears the queued state before checking currency, so a stale placement
            // is dropped but a later request can still queue again.
            state.scheduled = state.panel.schedule.Execute((TimerState timer) =>
            {
                state.queued = false;
                state.scheduled = null;
                if (QuestDetailCurrent(state))
                {
                    ProcessQuestDetail(state);
                }
            });
        }

        /// <summary>
        /// Periodic check for changes that raise no geometry event. It queues a pass when the live
        /// inputs cannot be read or differ from the ones last used, or when placement has neither
        /// completed nor given up with noFit.
        /// </summary>
        private void PollQuestDetail()
        {
            QuestDetailPlacement state = questPlacement;
            if (state == null || !QuestDetailCurrent(state) || state.queued)
            {
                return;
            }
            if (!ReadQuestDetailInputs(state, out QuestDetailInputs liveInputs, out string ignoredPending) ||
                !liveInputs.Same(state.inputs))
            {
                RequestQuestDetail(state, "input-check");
                return;
            }
            if (!state.complete && !state.noFit)
            {
                RequestQuestDetail(state, "pending");
            }
        }

        /// <summary>
        /// Fills state.scratch with everything a placement depends on: scales, pixel grid, task
        /// button bounds, protected control bounds, the safe area and the label's text metrics. On
        /// failure it returns false and sets pending to the name of the stage or element that was
        /// not ready.
        /// </summary>
        private bool ReadQuestDetailInputs(QuestDetailPlacement state, out QuestDetailInputs inputs, out string pending)
        {
            // Reuses the scratch object and its lists, so the returned inputs change with the next
            // read.
            inputs = state.scratch;
            inputs.bounds.Clear();
            inputs.names.Clear();
            inputs.group = inputs.selected = default;
            inputs.text = state.label.text;
            inputs.index = Array.IndexOf(Data.tasks, state.task);
            inputs.scale = DetailScale();
            inputs.factor = UiScale.Factor;
            inputs.hudScale = Settings != null ? Settings.scale : 1f;
            inputs.grid = state.panel.scaledPixelsPerPoint;
            inputs.overlayOrigin = overlays.LocalToWorld(Vector2.zero);
            pending = "scale";
            if (!QuestDetailFinite(inputs.scale) || inputs.scale <= 0f || !QuestDetailFinite(inputs.hudScale) || inputs.hudScale <= 0f ||
                !QuestDetailFinite(inputs.grid) || inputs.grid <= 0f || !QuestDetailFinite(inputs.overlayOrigin.x) ||
                !QuestDetailFinite(inputs.overlayOrigin.y))
            {
                return false;
            }
            pending = "selected task";
            if (inputs.index < 0 || inputs.index > 3)
            {
                return false;
            }
            // Every task button up to four must be visible with valid bounds. group grows into
            // their union and selected keeps the chosen task's rectangle.
            for (int taskIndex = 0; taskIndex < Mathf.Min(4, Data.tasks.Length); taskIndex++)
            {
                Button task = Root.Q<Button>(QuestDetailTaskNames[taskIndex]);
                pending = QuestDetailTaskNames[taskIndex];
                if (!QuestDetailDisplayed(task))
                {
                    return false;
                }
                Rect taskBounds = QuestDetailLocalBounds(task);
                if (!QuestDetailBoundsValid(taskBounds))
                {
                    return false;
                }
                inputs.bounds.Add(taskBounds);
                inputs.names.Add(task.name);
                // The first button sets group outright because the default rectangle would
                // otherwise pull the union toward the origin.
                inputs.group = taskIndex == 0 ? taskBounds : Rect.MinMaxRect(
                    Mathf.Min(inputs.group.xMin, taskBounds.xMin), Mathf.Min(inputs.group.yMin, taskBounds.yMin),
                    Mathf.Max(inputs.group.xMax, taskBounds.xMax), Mathf.Max(inputs.group.yMax, taskBounds.yMax));
                if (taskIndex == inputs.index)
                {
                    inputs.selected = taskBounds;
                }
            }
            // The quest element is skipped because the task buttons were already added. Chat
            // children are checked one by one, any other element is checked as a whole, and every
            // Button inside each element is then added as well.
            foreach (var group in elements)
            {
                if (group.Key == "quest")
                {
                    continue;
                }
                if (group.Key == "chat")
                {
                    for (int child = 0; child < group.Value.childCount; child++)
                    {
                        if (!ReadQuestDetailControl(state, inputs, group.Value[child], group.Key, out pending))
                        {
                            return false;
                        }
                    }
                }
                else if (!ReadQuestDetailControl(state, inputs, group.Value, group.Key, out pending))
                {
                    return false;
                }
                if (!ReadQuestDetailButtons(state, inputs, group.Value, group.Key, out pending))
                {
                    return false;
                }
            }
            pending = "safe bounds";
            // The root's bounds in overlay space form the safe area that every candidate must keep
            // an 8-unit margin inside.
            inputs.safe = QuestDetailLocalBounds(Root);
            if (!QuestDetailBoundsValid(inputs.safe))
            {
                return false;
            }
            IResolvedStyle panelStyle = state.panel.resolvedStyle;
            IResolvedStyle labelStyle = state.label.resolvedStyle;
            // Total horizontal chrome between the popup edge and the text: popup padding and
            // border plus label margin, padding and border. The vertical sum is built the same
            // way.
            inputs.horizontal = panelStyle.paddingLeft + panelStyle.paddingRight + panelStyle.borderLeftWidth + panelStyle.borderRightWidth +
                labelStyle.marginLeft + labelStyle.marginRight + labelStyle.paddingLeft + labelStyle.paddingRight +
                labelStyle.borderLeftWidth + labelStyle.borderRightWidth;
            inputs.vertical = panelStyle.paddingTop + panelStyle.paddingBottom + panelStyle.borderTopWidth + panelStyle.borderBottomWidth +
                labelStyle.marginTop + labelStyle.marginBottom + labelStyle.paddingTop + labelStyle.paddingBottom +
                labelStyle.borderTopWidth + labelStyle.borderBottomWidth;
            inputs.fontSize = labelStyle.fontSize;
            inputs.font = labelStyle.unityFont;
            inputs.fontDefinition = labelStyle.unityFontDefinition;
            pending = "resolved text style";
            // Needs finite metrics, a positive font size and at least one resolved font source,
            // otherwise the text cannot be measured.
            if (!QuestDetailFinite(inputs.horizontal) || !QuestDetailFinite(inputs.vertical) || !QuestDetailFinite(inputs.fontSize) || inputs.fontSize <= 0f ||
                (inputs.font == null && inputs.fontDefinition.font == null && inputs.fontDefinition.fontAsset == null))
            {
                return false;
            }
            pending = null;
            return true;
        }

        /// <summary>
        /// Hidden controls are skipped with success, because they need no protection. A visible
        /// control must have valid bounds, or the read fails under that control's name.
        /// </summary>
        private bool ReadQuestDetailControl(QuestDetailPlacement state, QuestDetailInputs inputs, VisualElement control, string key, out string pending)
        {
            pending = null;
            if (!QuestDetailDisplayed(control))
            {
                return true;
            }
            // Names are cached per element in the placement as key/name, for example "chat/"
            // followed by the element's name, so repeated reads do not rebuild the strings.
            if (!state.controlNames.TryGetValue(control, out string name))
            {
                state.controlNames[control] = name = key + "/" + control.name;
            }
            Rect bounds = QuestDetailLocalBounds(control);
            if (!QuestDetailBoundsValid(bounds))
            {
                pending = name;
                return false;
            }
            inputs.bounds.Add(bounds);
            inputs.names.Add(name);
            return true;
        }

        /// <summary>
        /// Walks the whole subtree depth-first and adds each displayed Button, including the
        /// element itself. The first failure stops the walk.
        /// </summary>
        private bool ReadQuestDetailButtons(QuestDetailPlacement state, QuestDetailInputs inputs, VisualElement element, string key, out string pending)
        {
            pending = null;
            if (element is Button && !ReadQuestDetailControl(state, inputs, element, key, out pending))
            {
                return false;
            }
            for (int child = 0; child < element.childCount; child++)
            {
                if (!ReadQuestDetailButtons(state, inputs, element[child], key, out pending))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Measures the text at the width left after chrome and converts the height to HUD units. A
        /// panel no wider than its chrome returns true with zero sizes, so callers must handle a
        /// zero measurement.
        /// </summary>
        private bool MeasureQuestDetail(QuestDetailPlacement state, float panelWidth, out Vector2 measurement, out float hudHeight)
        {
            QuestDetailInputs input = state.inputs;
            measurement = Vector2.zero;
            hudHeight = 0f;
            if (panelWidth <= input.horizontal)
            {
                return true;
            }
            measurement = state.label.MeasureTextSize(input.text, panelWidth - input.horizontal, VisualElement.MeasureMode.Exactly, 0f, VisualElement.MeasureMode.Undefined);
            if (!QuestDetailFinite(measurement.x) || !QuestDetailFinite(measurement.y) || measurement.y <= 0f)
            {
                return false;
            }
            // For example, a text height of 40, vertical chrome of 34 and scale 0.75 give (40 +
            // 34) × 0.75 = 55.5.
            hudHeight = (measurement.y + input.vertical) * input.scale;
            return QuestDetailFinite(hudHeight);
        }

        /// <summary>
        /// Returns null when rect is acceptable, otherwise a short reason. It checks valid bounds,
        /// an 8-unit margin inside each safe-area edge, and an 8-unit gap from every protected
        /// rectangle, in that order.
        /// </summary>
        private static string QuestDetailReject(QuestDetailInputs input, Rect rect)
        {
            if (!QuestDetailBoundsValid(rect))
            {
                return "nonpositive bounds";
            }
            if (rect.xMin < input.safe.xMin + 8f)
            {
                return "safe left";
            }
            if (rect.yMin < input.safe.yMin + 8f)
            {
                return "safe top";
            }
            if (rect.xMax > input.safe.xMax - 8f)
            {
                return "safe right";
            }
            if (rect.yMax > input.safe.yMax - 8f)
            {
                return "safe bottom";
            }
            for (int i = 0; i < input.bounds.Count; i++)
            {
                Rect other = input.bounds[i];
                // A gap of exactly 8 passes: a candidate ending at x 100 clears a control starting
                // at 108.
                if (!(rect.xMax <= other.xMin - 8f || rect.xMin >= other.xMax + 8f ||
                    rect.yMax <= other.yMin - 8f || rect.yMin >= other.yMax + 8f))
                {
                    return "protected " + input.names[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Snaps a local x to the device pixel grid in world space, rounding up or down. With grid
        /// 2, world x 10.3 becomes ceil(20.6) / 2 = 10.5 when rounding up, and floor(20.6) / 2 = 10
        /// when rounding down.
        /// </summary>
        private float QuestDetailGridX(QuestDetailInputs input, float x, bool up)
        {
            Vector2 world = overlays.LocalToWorld(new Vector2(x, 0f));
            world.x = (up ? Mathf.Ceil(world.x * input.grid) : Mathf.Floor(world.x * input.grid)) / input.grid;
            return overlays.WorldToLocal(world).x;
        }

        /// <summary>
        /// Sets the candidate's snapped origin and trims its width to fit between edge and outer,
        /// changing the candidate in place. For a right-side candidate with edge 200, outer 500,
        /// scale 1, grid 1 and width 400, origin becomes 200 and width becomes min(400, 300) = 300.
        /// </summary>
        private void QuestDetailSideWidth(QuestDetailInputs input, QuestDetailCandidate candidate)
        {
            bool left = candidate.direction == "left";
            // A left popup ends at edge, so it starts at edge minus the scaled width but never
            // before outer.
            candidate.origin = left
                ? Mathf.Max(QuestDetailGridX(input, candidate.outer, true), QuestDetailGridX(input, candidate.edge - candidate.width * input.scale, false))
                : QuestDetailGridX(input, candidate.edge, true);
            float available = left ? candidate.edge : candidate.outer;
            candidate.width = Mathf.Floor(Mathf.Min(candidate.width, (available - candidate.origin) / input.scale) * input.grid) / input.grid;
        }

        /// <summary>
        /// Lazily yields candidate rectangles in order of preference. Nothing is yielded when the
        /// size is not positive or is taller than the safe area minus both 8-unit margins.
        /// </summary>
        private IEnumerable<Rect> QuestDetailRects(QuestDetailInputs input, QuestDetailCandidate candidate, Vector2 size)
        {
            if (size.x <= 0f || size.y <= 0f || size.y > input.safe.height - 16f)
            {
                yield break;
            }
            float x;
            if (candidate.direction == "left" || candidate.direction == "right")
            {
                x = candidate.origin;
                // Side placements keep x fixed at the origin and stop if the popup would cross the
                // outer limit on its side.
                if (candidate.direction == "left" ? x < candidate.outer : x + size.x > candidate.outer)
                {
                    yield break;
                }
                float top = input.safe.yMin + 8f;
                float bottom = input.safe.yMax - 8f - size.y;
                // Candidate tops sit 8 units above or below each protected rectangle, at the
                // selected task's top clamped into range, or at either end of the range. They are
                // ordered by distance from the selected task's top, with ties taken top first. If
                // bottom lies above top, no value passes the filter.
                var values = input.bounds.SelectMany(r => new[] { r.yMin - 8f - size.y, r.yMax + 8f })
                    .Concat(new[] { Mathf.Clamp(input.selected.yMin, top, bottom), top, bottom })
                    .Where(y => y >= top && y <= bottom).Distinct()
                    .OrderBy(y => Mathf.Abs(y - input.selected.yMin)).ThenBy(y => y);
                foreach (float y in values)
                {
                    yield return new Rect(x, y, size.x, size.y);
                }
                yield break;
            }
            // Above and below placements use a fixed row next to the union of the task buttons.
            // The row is not range-checked here, so a candidate may still fail QuestDetailReject's
            // safe-area tests.
            float row = candidate.direction == "above" ? input.group.yMin - 8f - size.y : input.group.yMax + 8f;
            float left = input.safe.xMin + 8f;
            float right = input.safe.xMax - 8f - size.x;
            if (right < left)
            {
                yield break;
            }
            // Horizontal positions are chosen the same way as the side case's tops: beside each
            // protected rectangle, at the clamped selected left edge or at either end, ordered by
            // distance from the selected task's left edge.
            var xs = input.bounds.SelectMany(r => new[] { r.xMin - 8f - size.x, r.xMax + 8f })
                .Concat(new[] { Mathf.Clamp(input.selected.xMin, left, right), left, right })
                .Where(g => g >= left && g <= right).Distinct()
                .OrderBy(g => Mathf.Abs(g - input.selected.xMin)).ThenBy(g => g);
            foreach (float g in xs)
            {
                yield return new Rect(g, row, size.x, size.y);
            }
        }
    }
}
