/*
 * Lays out the HUD's editing aids, timed buff cells and quest-guide card. Edit mode adds ghost
 * rects for hidden widgets to the resolved layout, then places a label chip beside each widget
 * with a deferred pass that avoids toolbars, other chips and widget bounds. Buff cells are rebuilt
 * only when a value signature of the active meal and unexpired infusions reports a change; between
 * rebuilds the per-second tick only rewrites timer text. The guide card hides during editing,
 * spectating or while the menu or exit panel is open, and collapses to an icon when collapsed or
 * when no free spot fits its full size.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrolin.UI.Hud
{
    public sealed partial class HudView : IDisposable
    {
        /// <summary>
        /// Adds a rect for each id in editorGhostOnly; every such id must have a geometry entry, or
        /// the indexer throws. Ids with a saved custom entry, and ids that are not controls, keep
        /// their own rect. Other controls are collected and handed to
        /// HudLayoutRules.PlaceEditorGhosts together with the obstacles built below.
        /// </summary>
        void AddEditorGhostRects(Dictionary<string, Rect> layout)
        {
            var ghostMoves = new List<(string id, Rect rect)>(editorGhostOnly.Count);
            foreach (var id in editorGhostOnly)
            {
                var bounds = geometry[id];
                custom.TryGetValue(id, out var entry);
                var position = entry != null ? LayoutPosition(entry, bounds) : bounds.position;
                var rect = new HudLayoutEntry
                {
                    id = id,
                    x = position.x,
                    y = position.y,
                    scale = entry != null ? entry.scale : 1f
                };
                ClampLayoutRect(rect, bounds);
                // The size is the raw widget bounds times the entry scale; with no saved entry the
                // scale is 1.
                var resolved = new Rect(rect.x, rect.y, bounds.width * rect.scale, bounds.height * rect.scale);
                if (entry != null || !HudLayoutRules.IsControl(id)) layout[id] = resolved;
                else ghostMoves.Add((id, resolved));
            }
            // Obstacles are gathered only when some control still needs a placed ghost.
            if (ghostMoves.Count == 0) return;
            var obstacles = new List<Rect>(cutoutObstacles.Length + 2);
            // The minimap obstacle grows downward by MapPlaceLine, scaled by the resolved-to-raw
            // width ratio: raw width 200, resolved width 300 and MapPlaceLine 20 reserve 30 extra
            // pixels.
            if (MapPlaceShown && layout.TryGetValue("minimap", out var minimap) && geometry.TryGetValue("minimap", out var minimapBounds) && minimapBounds.width > 0f)
                obstacles.Add(new Rect(minimap.x, minimap.y, minimap.width, minimap.height + MapPlaceLine * minimap.width / minimapBounds.width));
            if (VersionReserve(out var reserve)) obstacles.Add(reserve);
            for (var i = 0; i < cutoutObstacles.Length; i++)
                if (cutoutObstacles[i].width > 0f && cutoutObstacles[i].height > 0f) obstacles.Add(cutoutObstacles[i]);
            HudLayoutRules.PlaceEditorGhosts(layout, ghostMoves, obstacles, width, height, Data.movement);
        }

        /// <summary>
        /// Builds a full-viewport overlay with one non-interactive label per shown widget id, then
        /// queues their positioning. The chips are placed later because their sizes depend on
        /// layout.
        /// </summary>
        void RenderEditorChips()
        {
            var slot = Node(overlays, "hud-edit-chips", null);
            Place(slot, 0, 0, width, height);
            RenderEditFrames(slot);
            foreach (var id_element in elements)
            {
                var id = id_element.Key;
                if (!EditChipShown(id)) continue;
                var chip = new Label { name = "hud-edit-chip-" + id, pickingMode = PickingMode.Ignore };
                const int baseFont = 16;
                // The chip font never exceeds 16: a HUD factor of 2 gives 8, and any factor below
                // 1 is treated as 1.
                var font = baseFont / Mathf.Max(1f, UiScale.HudFactor);
                chip.AddToClassList("hud-edit-chip");
                MenuTextStyles.SetFontSize(chip, font, font);
                slot.Add(chip);
                localization.Bind(chip, () => HudLabel(id));
                // A chip whose size changes, for example after a localized label loads, triggers a
                // new placement pass.
                chip.RegisterCallback<GeometryChangedEvent>(change =>
                {
                    if (change.newRect.size != change.oldRect.size) QueueEditorChips();
                });
            }
            QueueEditorChips();
        }

        /// <summary>
        /// Merges any number of requests into one scheduled pass. The flag is cleared before
        /// positioning runs, so a size change caused by that pass can queue another.
        /// </summary>
        void QueueEditorChips()
        {
            if (editorChipsQueued || !Editing || disposed) return;
            editorChipsQueued = true;
            overlays.schedule.Execute(() =>
            {
                editorChipsQueued = false;
                PositionEditorChips();
            });
        }

        // A rect that is laid out: finite position and a positive size.
        static bool UsableRect(Rect rect) => float.IsFinite(rect.x) && float.IsFinite(rect.y) && rect.width > 0 && rect.height > 0;

        /// <summary>
        /// Places every chip against the current layout. The pass is skipped while building widgets
        /// or without a panel, and it stops entirely if either toolbar exists but has no usable
        /// rect yet.
        /// </summary>
        void PositionEditorChips()
        {
            if (!Editing || disposed || buildingWidgets || overlays.panel == null) return;
            var hard = new List<Rect>();
            var barBottom = 0f;
            foreach (var name in new[] { "hud-edit-bar", "hud-edit-strip" })
            {
                var toolbar = overlays.Q(name);
                if (toolbar == null) continue;
                var rect = overlays.WorldToLocal(toolbar.worldBound);
                if (!UsableRect(rect)) return;
                hard.Add(rect);
                // Only the edit bar's bottom edge is recorded; EditorChipRect uses it to prefer
                // rows below widgets that sit under the bar.
                if (name == "hud-edit-bar") barBottom = rect.yMax;
            }
            if (VersionReserve(out var reserve)) hard.Add(reserve);
            // Ordinal id order gives a fixed placement order, so earlier ids claim free spots
            // first and the result is the same on each pass.
            var items = elements.Select(p => (id: p.Key, rect: overlays.WorldToLocal(p.Value.worldBound))).Where(p => UsableRect(p.rect)).OrderBy(p => p.id, StringComparer.Ordinal).ToList();
            PlaceEditFrames(items);
            var viewport = new Vector2(width, height);
            var placed = new List<Rect>();
            foreach (var item in items)
            {
                if (!(overlays.Q<Label>("hud-edit-chip-" + item.id) is { } chip)) continue;
                var measured = chip.MeasureTextSize(chip.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined);
                // Width is the measured text plus horizontal padding, rounded up and capped at the
                // viewport width.
                var chipWidth = Mathf.Min(width, Mathf.Ceil(measured.x + chip.resolvedStyle.paddingLeft + chip.resolvedStyle.paddingRight));
                var chipHeight = chip.resolvedStyle.height;
                if (!(chipWidth > 0 && chipHeight > 0)) continue;
                // Hard obstacles are the toolbars, the version reserve and chips already placed;
                // the other widgets' rects are soft obstacles.
                var rect = EditorChipRect(item.rect, new Vector2(chipWidth, chipHeight), viewport, barBottom, hard, placed, items.Where(o => o.id != item.id).Select(o => o.rect).ToList());
                chip.style.width = chipWidth;
                chip.style.left = rect.x;
                chip.style.top = rect.y;
                placed.Add(rect);
            }
        }

        /// <summary>
        /// Chooses a chip rect in stages. First it takes the first preferred candidate clear of
        /// everything, then the nearest lane position clear of everything. After that it takes the
        /// first candidate clear of hard rects only, then the nearest lane clear of hard rects, and
        /// last the nearest lane clear of chrome only. If all stages fail, it returns the preferred
        /// spot regardless of overlaps.
        /// </summary>
        static Rect EditorChipRect(Rect item, Vector2 size, Vector2 viewport, float barBottom, List<Rect> chrome, List<Rect> chips, List<Rect> soft)
        {
            var hard = chrome.Concat(chips).ToList();
            var maxX = Mathf.Max(0f, viewport.x - size.x);
            var maxY = Mathf.Max(0f, viewport.y - size.y);
            // A 1-pixel gap separates the chip from the item. For an item at y 50 with height 40
            // and a 20-high chip, above is 29 and below is 91.
            var above = item.yMin - size.y - 1f;
            var below = item.yMax + 1f;
            // Items starting above the edit bar's bottom try below first, since the space above
            // them is under the toolbar.
            var rows = item.yMin < barBottom ? new[] { below, above } : new[] { above, below };
            // Two x positions align the chip with the item's left or right edge. An item spanning
            // 100 to 180 with a 60-wide chip gives 100 and 120, clamped into the viewport.
            var xs = new[] { Mathf.Clamp(item.xMin, 0, maxX), Mathf.Clamp(item.xMax - size.x, 0, maxX) };
            bool Blocked(Rect rect, bool ignoreSoft) => ignoreSoft
                ? hard.Any(o => rect.Overlaps(o))
                : hard.Concat(soft).Any(o => rect.Overlaps(o));
            // Row candidates come first, then two side candidates level with the item's top; the
            // side candidates are not clamped to the viewport.
            var candidates = rows.SelectMany(y => xs.Select(x => new Rect(x, y, size.x, size.y)))
                .Concat(new[]
                {
                    new Rect(item.xMin - size.x, item.yMin, size.x, size.y),
                    new Rect(item.xMax, item.yMin, size.x, size.y)
                }).ToArray();
            foreach (var rect in candidates) if (!Blocked(rect, false)) return rect;
            // The lane search measures squared distance from the first preferred spot, clamped
            // into the viewport.
            var target = new Vector2(xs[0], Mathf.Clamp(rows[0], 0, maxY));
            // Lanes are viewport edges plus positions 2 pixels past each side of every obstacle,
            // so a tested rect sits flush beside some obstacle.
            var xLanes = new HashSet<float> { target.x, 0, maxX };
            var yLanes = new HashSet<float> { target.y, 0, maxY };
            foreach (var o in hard.Concat(soft))
            {
                xLanes.Add(Mathf.Clamp(o.xMax + 2f, 0, maxX));
                xLanes.Add(Mathf.Clamp(o.xMin - size.x - 2f, 0, maxX));
                yLanes.Add(Mathf.Clamp(o.yMax + 2f, 0, maxY));
                yLanes.Add(Mathf.Clamp(o.yMin - size.y - 2f, 0, maxY));
            }
            var best = new Rect(target, size);
            var bestDistance = float.PositiveInfinity;
            foreach (var x in xLanes) foreach (var y in yLanes)
            {
                var dx = x - target.x;
                var dy = y - target.y;
                var distance = dx * dx + dy * dy;
                var rect = new Rect(x, y, size.x, size.y);
                if (distance < bestDistance && !Blocked(rect, false)) { best = rect; bestDistance = distance; }
            }
            if (!float.IsPositiveInfinity(bestDistance)) return best;
            foreach (var rect in candidates) if (!Blocked(rect, true)) return rect;
            for (var pass = 0; pass < 2 && float.IsPositiveInfinity(bestDistance); pass++)
            {
                // Blocked reads the hard variable itself, so reassigning it here lets the second
                // pass overlap earlier chips and avoid only chrome.
                if (pass == 1) hard = chrome;
                foreach (var x in xLanes) foreach (var y in yLanes)
                {
                    var dx = x - target.x;
                    var dy = y - target.y;
                    var distance = dx * dx + dy * dy;
                    var rect = new Rect(x, y, size.x, size.y);
                    if (distance < bestDistance && !Blocked(rect, true)) { best = rect; bestDistance = distance; }
                }
            }
            return best;
        }

        /// <summary>
        /// Builds a value signature of the meal flag and, for each unexpired infusion, its type,
        /// source item and sprite. Callers treat a true result as a need to rebuild the buff cells.
        /// </summary>
        bool CheckInfusions()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            infusionValues.Begin();
            infusionValues.Add(Data.mealSeconds > 0 ? 1 : 0);
            foreach (var item in Data.infusions)
                if (item.expiresAt > now)
                {
                    infusionValues.Add(item.type);
                    infusionValues.Add(item.sourceItemId);
                    infusionValues.Reference(item.sprite);
                }
            return infusionValues.End();
        }

        /// <summary>
        /// Rebuilds the buff section when the signature changed. The dirty flag stays set while the
        /// width is zero or editing is on, so the rebuild happens later.
        /// </summary>
        void RefreshInfusions()
        {
            infusionsDirty |= CheckInfusions();
            if (width <= 0) return;
            if (infusionsDirty)
            {
                if (Editing) return;
                RemoveSection("buffs");
                Buffs();
                ApplyResolvedLayout();
                return;
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var i = 0;
            // With no rebuild, timers are rebound in order to the current unexpired items,
            // matching the order in which Buffs created them.
            foreach (var item in Data.infusions)
                if (item.expiresAt > now && i < infusionTimers.Count) infusionTimers[i++].data = item;
        }

        /// <summary>
        /// Rewrites a timer only when its remaining whole seconds change, in minutes and seconds.
        /// 125 shows "2:05", and hours are not split off, so 3725 shows "62:05".
        /// </summary>
        void TickInfusions()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var item in infusionTimers)
            {
                var seconds = Math.Max(0L, item.data.expiresAt - now);
                if (seconds == item.second) continue;
                item.second = seconds;
                item.label.text = $"{seconds / 60}:{seconds % 60:00}";
            }
            // The meal label caches its last shown value in userData, so its text is rebuilt only
            // when the meal seconds change.
            if (mealTimer == null || mealTimer.userData is int shown && shown == Data.mealSeconds) return;
            mealTimer.userData = Data.mealSeconds;
            mealTimer.text = WorkMealHud.TimeText(Data.mealSeconds);
        }

        /// <summary>
        /// Adds the meal cell at grid slot index, with three 64-wide columns and 52-high rows. It
        /// also adds a hidden detail line placed below the last row; 4 cells give 2 rows, putting
        /// it at y 104.
        /// </summary>
        void MealBuffs(VisualElement host, int index, int cells)
        {
            var button = new Button(ShowMealDetail) { name = "hud-buff-meal", focusable = false };
            button.AddToClassList("hud-transparent");
            host.Add(button);
            Place(button, index % 3 * 64, index / 3 * 52,
                JoystickLeft, 52);
            var icon = Node(button, "hud-buff-meal-icon", "hud-icon");
            Place(icon, 16, 0, 32, 32);
            icon.style.backgroundImage = new StyleBackground(WorkMealHud.Icon);
            mealTimer = Text(button, WorkMealHud.TimeText(Data.mealSeconds), 0,
                32, JoystickLeft, 20, 16);
            mealTimer.name = "hud-buff-meal-time";
            mealTimer.userData = Data.mealSeconds;
            mealTimer.style.unityTextAlign = UnityEngine.TextAnchor.MiddleCenter;
            mealDetail = Text(host, "", 0, Mathf.CeilToInt(cells / 3f) * 52,
                280, MapPlaceLine, MapPlaceTextSize);
            mealDetail.name = "hud-buff-meal-detail";
            mealDetail.AddToClassList("hud-status-effect-detail");
            mealDetail.style.whiteSpace = WhiteSpace.NoWrap;
            mealDetail.style.marginTop = 0;
            mealDetail.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Shows the tap text for 3 seconds. Pausing the previous hide task makes a repeat tap
        /// restart the window instead of hiding early.
        /// </summary>
        void ShowMealDetail()
        {
            if (mealDetail == null) return;
            mealDetail.text = WorkMealHud.TapText;
            mealDetail.style.display = DisplayStyle.Flex;
            mealDetailHide?.Pause();
            mealDetailHide = mealDetail.schedule.Execute(() =>
            {
                if (mealDetail != null) mealDetail.style.display = DisplayStyle.None;
            }).StartingIn(3000);
        }

        /// <summary>
        /// Rebuilds the buff widget from scratch. Clearing the timer and meal references first
        /// keeps the ticks from touching labels of the old section.
        /// </summary>
        void Buffs()
        {
            infusionTimers.Clear();
            mealTimer = null;
            mealDetail = null;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var count = 0;
            foreach (var item in Data.infusions)
                if (item.expiresAt > now) count++;
            var meal = Data.mealSeconds > 0;
            // Records the current signature as the baseline, so the next check reports only later
            // changes.
            CheckInfusions();
            infusionsDirty = false;
            if (count == 0 && !meal) return;
            var cells = count + (meal ? 1 : 0);
            // The grid is at most three cells wide: 4 cells give a 192 by 104 widget, and 2 cells
            // give 128 by 52.
            var rows = Mathf.Max(1, Mathf.CeilToInt(cells / 3f));
            var panel = Widget("buffs", 16, 204,
                Mathf.Min(3, cells) * 64, rows * 52);
            var index = 0;
            if (meal)
            {
                MealBuffs(panel, index, cells);
                index++;
            }
            foreach (var item in Data.infusions)
            {
                if (item.expiresAt <= now) continue;
                var button = Node(panel, $"hud-infusion-{item.type}", "hud-infusion");
                Place(button, index % 3 * 64, index / 3 * 52,
                    JoystickLeft, 52);
                index++;
                var icon = Node(button, "hud-infusion-icon", "hud-icon");
                Place(icon, 16, 0, 32, 32);
                icon.style.backgroundImage = new StyleBackground(item.sprite);
                var time = Text(button, "", 0, 32, JoystickLeft, 20,
                    16);
                time.name = "hud-infusion-time";
                time.style.unityTextAlign = UnityEngine.TextAnchor.MiddleCenter;
                infusionTimers.Add(new InfusionTimer { data = item, label = time });
            }
            // Fills the new timer labels at once rather than waiting for the next tick.
            TickInfusions();
        }

        public static float GuideTextSize => UiScale.Phone ? 16 : MapPlaceTextSize;
        public bool GuideShown => guide != null && !guideOff;
        public bool GuideCompact => guideCompact;

        /// <summary>
        /// Creates the guide card hidden, with its tap target, icon, chevron and three text lines.
        /// It is inserted right after the widgets container, so it draws above the widgets.
        /// </summary>
        void BuildGuide()
        {
            guide = new VisualElement { name = "hud-guide", pickingMode = PickingMode.Ignore };
            guide.AddToClassList("hud-invite");
            guide.AddToClassList("hud-guide");
            guide.AddToClassList("hud-guide--off");
            guideOpen = new Button(GuideTapped) { name = "hud-guide-open", focusable = false };
            guideOpen.AddToClassList("hud-transparent");
            guideOpen.AddToClassList("hud-guide__open");
            guide.Add(guideOpen);
            guideIcon = Node(guideOpen, "hud-guide-icon", "hud-icon");
            guideIcon.AddToClassList("hud-guide__icon");
            var chevron = Node(guideOpen, "hud-guide-expand", "hud-dpad-chevron");
            chevron.AddToClassList("hud-guide__expand");
            var copy = Node(guideOpen, "hud-guide-copy", "hud-guide__copy");
            guideTitle = GuideLine(copy, "hud-guide-title", "hud-guide__title");
            guideTitle.AddToClassList("ll-font-semibold");
            guideTitle.AddToClassList("hud-invite-kind");
            guideTitle.AddToClassList("hud-ellipsis");
            guideText = GuideLine(copy, "hud-guide-text", "hud-guide__text");
            guideHint = GuideLine(copy, "hud-guide-hint", "hud-guide__hint");
            guideHint.AddToClassList("hud-muted");
            guide.RegisterCallback<GeometryChangedEvent>(GuideGeometry);
            Root.Insert(Root.IndexOf(widgets) + 1, guide);
        }

        /// <summary>
        /// Guide lines ignore picking, so taps fall through to the open button that contains them.
        /// </summary>
        static Label GuideLine(VisualElement parent, string name, string cls)
        {
            var element = new Label { name = name, pickingMode = PickingMode.Ignore };
            element.AddToClassList(cls);
            MenuTextStyles.SetFontSize(element, GuideTextSize, GuideTextSize);
            parent.Add(element);
            return element;
        }

        /// <summary>
        /// Sets the icon once per view, then sizes the card to the touch target. Clearing
        /// guideApplied forces RefreshGuide to reapply every state before placement.
        /// </summary>
        void AttachGuide()
        {
            if (guide == null) return;
            if (!guideArt)
            {
                guideArt = true;
                SetGuideIcon(Data.guideId);
            }
            var touch = InstanceTouch();
            guide.style.minHeight = touch;
            guideOpen.style.minWidth = touch;
            guideApplied = false;
            RefreshGuide();
            if (!guideOff) PlaceGuide(ResolvedLayout());
        }

        void SetGuideIcon(string id)
        {
            AtlasIcon.Set(guideIcon, Art(id == ReportGuideId ? "bug_report_v3" : "menu_v3_quests"), true);
        }

        /// <summary>
        /// The report guide opens the bug report panel. Other guides alternate between expanding,
        /// and requesting the quest guide while collapsing.
        /// </summary>
        void GuideTapped()
        {
            if (Data.guideId == ReportGuideId)
            {
                BugReportPanelController.Instance?.RequestOpen("Report bug");
            }
            else if (guideCollapsed)
            {
                guideCollapsed = false;
                RefreshGuide();
            }
            else
            {
                Request("quest-guide");
                guideCollapsed = true;
                RefreshGuide();
            }
        }

        /// <summary>
        /// The full size is remembered only while expanded, so PlaceGuide can test whether the full
        /// card would fit while it is compact.
        /// </summary>
        void GuideGeometry(GeometryChangedEvent change)
        {
            if (!guideCompact && change.newRect.width > 0 && change.newRect.height > 0) guideFullSize = change.newRect.size;
            if (change.oldRect.size != change.newRect.size) QueueResolvedLayout();
        }

        /// <summary>
        /// Maps guide data and view state onto classes, text and picking, returning early when
        /// nothing changed. Compact holds when a non-report guide is collapsed or when there is no
        /// room; the &amp;&amp; binds before ||. Relayout is queued only on first apply or when off
        /// or compact changes, while size changes from text arrive through the geometry callback.
        /// </summary>
        void RefreshGuide()
        {
            if (guide == null || disposed) return;
            var data = Data;
            var off = data.guideId == null || Editing || data.spectator
                || OpenPanel == "menu" || OpenPanel == "exit";
            var open = data.guideCardOpen;
            var compact = data.guideId != ReportGuideId && guideCollapsed || guideNoRoom;
            if (guideApplied && off == guideOff && open == guideCard && compact == guideCompact
                && data.guideId == shownGuideId && data.guideTitle == shownGuideTitle
                && data.guideText == shownGuideText && data.guideHint == shownGuideHint) return;
            var resize = !guideApplied || off != guideOff || compact != guideCompact;
            guideApplied = true;
            guideOff = off;
            guideCard = open;
            guideCompact = compact;
            if (shownGuideId != data.guideId) SetGuideIcon(data.guideId);
            shownGuideId = data.guideId; shownGuideTitle = data.guideTitle;
            shownGuideText = data.guideText; shownGuideHint = data.guideHint;
            guide.EnableInClassList("hud-guide--off", off);
            guide.EnableInClassList("hud-guide--card", open);
            guide.EnableInClassList("hud-guide--collapsed", compact);
            guide.style.width = compact
                ? new StyleLength(StyleKeyword.Auto) : GuideWidth;
            // An open card or a hidden guide lets taps pass through the open button.
            var picking = off || open ? PickingMode.Ignore : PickingMode.Position;
            guideOpen.pickingMode = picking;
            guideTitle.text = data.guideTitle ?? "";
            guideText.text = data.guideText ?? "";
            guideHint.text = data.guideHint ?? "";
            guideHint.EnableInClassList("hud-guide__hint--off", string.IsNullOrEmpty(data.guideHint));
            guideOpen.tooltip = data.guideId == ReportGuideId ? data.guideTitle
                : guideCollapsed ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.guide.expand", "Show the current step")
                : ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.guide.collapse", "Hide the current step");
            if (resize) QueueResolvedLayout();
        }

        /// <summary>
        /// Places the guide at a free spot that avoids the resolved widgets and the version
        /// reserve. It starts below the menu status widget when present; otherwise it starts at
        /// QuestLineRoom on both axes.
        /// </summary>
        void PlaceGuide(Dictionary<string, Rect> resolved)
        {
            if (guide == null || guideOff || width <= 0) return;
            var touch = InstanceTouch();
            var full = guideFullSize.x > 0 ? guideFullSize : new Vector2(GuideWidth, touch + 20);
            var small = new Vector2(touch + 10, touch);
            if (guideCompact)
            {
                var measured = guide.layout.size;
                if (measured.x > 0 && measured.y > 0) small = measured;
            }
            guideOccupied.Clear();
            var fallback = new Vector2(QuestLineRoom, QuestLineRoom);
            foreach (var kv in resolved)
            {
                var r = kv.Value;
                if (kv.Key == "bottom-exp" || r.width <= 0 || r.height <= 0) continue;
                if (kv.Key == "menu-status")
                {
                    // The menu-status rect is extended down to cover the combat status area,
                    // converted to layout scale by the resolved-to-raw height ratio, and the
                    // search starts 4 pixels below it.
                    var raw = geometry[kv.Key];
                    var scale = r.height / raw.height;
                    r.height = Mathf.Max(r.height, (StatusCombatTop(Data) + 22f) * scale);
                    fallback = new Vector2(r.x, r.yMax + 4);
                }
                guideOccupied.Add(r);
            }
            if (VersionReserve(out var reserve)) guideOccupied.Add(reserve);
            var obstacles = guideOccupied.ToArray();
            var viewport = new Vector2(width, height);
            // The full size is tried first. If it does not fit, or the guide is collapsed, the
            // compact size is placed instead.
            var fitted = HudLayoutRules.TryFreePlace(new Rect(fallback, full), obstacles, viewport,
                out var spot, null, null, true);
            if (!fitted) HudLayoutRules.TryFreePlace(new Rect(fallback, small), obstacles, viewport,
                out spot, null, null, true);
            else if (guideCollapsed) HudLayoutRules.TryFreePlace(new Rect(fallback, small), obstacles, viewport,
                out spot, null, null, true);
            // When the fit result disagrees with guideNoRoom, the flag is updated and the guide
            // refreshed, which toggles compact mode and queues a relayout.
            if (guideNoRoom == fitted)
            {
                guideNoRoom = !fitted;
                RefreshGuide();
            }
            guide.style.left = spot.x;
            guide.style.top = spot.y;
        }

        float LayoutPixels => Settings != null ? Settings.scale : Root.scaledPixelsPerPoint;
        /// <summary>
        /// A preset must be refit when the viewport size or the pixel scale differs from the values
        /// it was laid out for.
        /// </summary>
        bool PresetNeedsFit => editPreset != null && (layoutWidth != width
            || layoutHeight != height || !Mathf.Approximately(presetPixels, LayoutPixels));
    }
}
