/*
 * Builds and refreshes the HUD's target health card, minimap with its place-name strip, quest
 * widget, and the experience and VIP detail popups from the current presentation Data and the
 * panel's width and height fields. Quests picks one of three layouts: a delivery button, a grid of
 * up to four task dials, or either of these with a tracker box below. It uses QuestHome to stack
 * under the minimap and InstanceSectionSize to estimate the box height. RefreshExpNumbers caches
 * the last shown experience values and language in fields so unchanged data skips work.
 * ShowExpDetail, HideExpDetail and ToggleVipDetail share scheduled hide timers and keep the two
 * popups from showing together. FloorTapWidth and FloorTapHeight enlarge touch areas toward 52
 * pixels with padding offset by an equal negative margin, so neighbours do not move.
 */
using System;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;
using L = Assets.SimpleLocalization.LocalizationManager;
using Cyrolin;
using Cyrolin.UI;

namespace Cyrolin.UI.Hud
{
    public sealed partial class HudView : IDisposable
    {
        /// <summary>
        /// Grows the horizontal hit area of target to at least 52 pixels. With player set, the
        /// padding goes on the left and the player label's minimum width grows by the same amount.
        /// Otherwise the padding goes on the right.
        /// </summary>
        void FloorTapWidth(VisualElement target, Label player = null)
        {
            Rect bound = target.worldBound;
            // An element not yet laid out has zero width, and the ratio below would divide by
            // zero.
            if (target.layout.width <= 0 || bound.width <= 0) return;
            // Ratio of world size to layout size. It converts between the two unit spaces.
            float factor = bound.width / target.layout.width;
            float real = player != null ? target.resolvedStyle.paddingLeft : target.resolvedStyle.paddingRight;
            // Subtracting the padding already applied makes repeated calls land on the same value
            // instead of adding padding each time.
            float measured = target.layout.width - real;
            float needed = 52f / Mathf.Max(0.01f, LayoutPixels * factor);
            // Example: layout width 40 with no padding, factor 1 and LayoutPixels 1 gives needed
            // 52, measured 40, floor 12.
            float floor = Mathf.Max(0, Mathf.Ceil(needed - measured));
            if (player != null)
            {
                target.style.paddingLeft = floor;
                // The negative margin cancels the padding in the flow, so only the touch area
                // grows. On the right side, 4 - floor also keeps a 4-unit gap.
                target.style.marginLeft = -floor;
                player.style.minWidth = VipNameMinWidth + floor;
            }
            else { target.style.paddingRight = floor; target.style.marginRight = 4 - floor; }
        }

        void FloorTapHeight(VisualElement target)
        {
            Rect bound = target.worldBound;
            // Skips elements that have not been laid out, which also prevents a zero divisor.
            if (target.layout.height <= 0 || bound.height <= 0) return;
            float factor = bound.height / target.layout.height;
            float real = target.resolvedStyle.paddingBottom;
            // Visible world height, ignoring any part above the top edge at y 0.
            float reach = bound.yMax - Mathf.Max(0, bound.yMin);
            float needed = 52f / Mathf.Max(0.01f, LayoutPixels) - reach;
            // Example: LayoutPixels 1, factor 1, reach 40 and no padding gives needed 12 and floor
            // 12.
            float floor = Mathf.Max(0, Mathf.Ceil(real + needed / factor));
            // Changes under one unit are ignored. This avoids rewriting the style, and the
            // geometry pass that follows, for rounding noise.
            if (Mathf.Abs(floor - real) < 1) return;
            target.style.paddingBottom = floor;
            target.style.marginBottom = -floor;
        }

        /// <summary>
        /// Text for the expanded popup. Below max level it shows a numbers line and a to-next line
        /// separated by a newline. At max level it shows the max-level text. Null data yields an
        /// empty string.
        /// </summary>
        internal static string ExpDetailText(HudPresentationData d)
            => d == null ? "" : !d.maxLevel
                ? HudRuntimeController.ExpNumbersText(false, d.expInLevel, d.expForLevel) + "\n" + HudRuntimeController.ExpToNextText(false, d.expInLevel, d.expForLevel)
                : HudRuntimeController.ExpMaxLevelText();
        /// <summary>
        /// Text drawn on the bar itself. Bar position 1 uses a percent or max text. Other positions
        /// use ExpBarText.
        /// </summary>
        internal static string ExpAlwaysText(HudPresentationData d)
            => d == null ? "" : d.expBarPosition == 1
                ? (d.maxLevel ? ExpMaxText : HudRuntimeController.ExpPercentTenths(d.expInLevel, d.expForLevel))
                : HudRuntimeController.ExpBarText(d.maxLevel, d.expInLevel, d.expForLevel);

        void FitExpNumbersText(Label numbers)
        {
            // Bar position 1 uses the percent text, which is not fitted here.
            if (numbers == null || Data == null || Data.expBarPosition == 1) return;
            string text = ExpAlwaysText(Data);
            // Fitting only runs for an attached label with a real content width. If the full text
            // measures more than half a unit wider than that width, it falls back to the shorter
            // percent text.
            if (!Data.maxLevel && numbers.panel != null && numbers.contentRect.width > 1f
                && numbers.MeasureTextSize(text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x > numbers.contentRect.width + .5f)
                text = HudRuntimeController.ExpPercentTenths(Data.expInLevel, Data.expForLevel);
            // Assigning only on change avoids dirtying the label on every refresh.
            if (numbers.text != text) numbers.text = text;
        }

        void RefreshExpNumbers(VisualElement status, bool force=false)
        {
            string language = L.Language;
            // The language is part of the cache key because the texts are localized, so switching
            // language must redraw even when the numbers are unchanged.
            if (!force && expTextIn == Data.expInLevel && expTextFor == Data.expForLevel
                && expTextMax == Data.maxLevel && expTextLanguage == language) return;
            (expTextIn, expTextFor, expTextMax, expTextLanguage) = (Data.expInLevel, Data.expForLevel, Data.maxLevel, language);
            var numbers = status.Q<Label>("status-exp-numbers");
            // Assigns the full text first, then lets the fit step replace it if it overflows.
            if (numbers != null) { numbers.text = ExpAlwaysText(Data); FitExpNumbersText(numbers); }
            var detail = overlays.Q<Label>("status-exp-detail");
            // The detail is only filled and positioned while visible. ShowExpDetail therefore
            // makes it visible before refreshing.
            if (detail != null && detail.style.display != DisplayStyle.None)
            { detail.text = ExpDetailText(Data); PlaceExpDetail(status, detail); }
        }

        void PlaceExpDetail(VisualElement status, VisualElement detail,
            float detailHeight = 56, float detailWidth = 220)
        {
            VisualElement strip = detail.parent;
            // Anchors 2 units below the status element's bottom-left corner, converted into the
            // coordinates of the detail's parent.
            Vector2 anchor = strip.WorldToLocal(new Vector2(status.worldBound.xMin, status.worldBound.yMax + 2));
            // Keeps the popup inside the HUD width. When width is less than detailWidth, x is
            // pinned to 0.
            float x = Mathf.Clamp(anchor.x, 0, Mathf.Max(0, width - detailWidth));
            float y = anchor.y;
            // Flips above the status element when placing it below would pass the bottom. Example:
            // height 400, anchor y 360 and detailHeight 56 gives 416, so y becomes the status top
            // minus 56, never below 0.
            if (height > 0 && y + detailHeight > height)
                y = Mathf.Max(0, strip.WorldToLocal(new Vector2(status.worldBound.xMin, status.worldBound.yMin)).y - detailHeight);
            detail.style.left = x;
            detail.style.top = y;
        }

        void ShowExpDetail(VisualElement status, bool timed)
        {
            // Popups stay closed while the HUD is in edit mode.
            if (Editing) return;
            var detail = overlays.Q<Label>("status-exp-detail");
            if (detail == null) return;
            var vip = status.Q<Label>("status-vip-detail");
            if (vip != null) vip.style.display = DisplayStyle.None;
            // Cancels any pending hide, so an earlier timer cannot close the popup just reopened.
            expHide?.Pause(); expHide = null;
            detail.style.display = DisplayStyle.Flex;
            // Forced, because the cache would otherwise skip filling and placing the now-visible
            // detail.
            RefreshExpNumbers(status, true);
            // Untimed popups stay open until HideExpDetail.
            if (timed)
                expHide = detail.schedule.Execute(() => detail.style.display = DisplayStyle.None).StartingIn(ExpDetailMs);
        }

        void HideExpDetail(VisualElement status)
        {
            expHide?.Pause(); expHide = null;
            var detail = overlays.Q<Label>("status-exp-detail");
            if (detail != null) detail.style.display = DisplayStyle.None;
        }

        void ToggleVipDetail(VisualElement status)
        {
            if (Editing) return;
            HideExpDetail(status);
            var detail = status.Q<Label>("status-vip-detail");
            if (detail == null) return;
            // Marking dirty before RefreshVip makes the detail text current before checking
            // whether it is empty.
            vipDirty = true;
            RefreshVip(status);
            vipHide?.Pause(); vipHide = null;
            // Opens only from hidden and only with text. Every other case closes, so repeated
            // calls toggle.
            bool open = detail.style.display == DisplayStyle.None && detail.text.Length > 0;
            detail.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            // An opened VIP detail always closes itself after 5000 ms.
            if (open)
                vipHide = detail.schedule.Execute(() => detail.style.display = DisplayStyle.None).StartingIn(5000);
        }

        void Target()
        {
            // No card without a target name or with the target bar setting off.
            if (string.IsNullOrEmpty(Data.targetName) || !TargetingSettings.TargetBar) return;
            // Centres the 224-wide card horizontally, 16 from the top.
            VisualElement target = Widget("target-health", width / 2 - 112, 16, 224, 50);
            ApplyBackgroundToken(target, "--color-surface-alt");
            PanelSlices(Icon(target, "hud_v3_panel", 0, 0, 224, 50));
            Round(target, 6);
            // Outside edit mode a tap anywhere on the card requests target-clear. The x button
            // sends its own explicit request.
            if (!Editing)
            {
                target.pickingMode = PickingMode.Position;
                target.AddManipulator(new Clickable(() => Request("target-clear")));
            }
            float levelX = 124, nameWidth = levelX - 14;
            // The name width reserves room for the level icon at nameWidth and the level text at
            // 124.
            VisualElement targetName = Text(target, Data.targetName, 9, 4, nameWidth - QuestLineRoom, 20, 16);
            targetName.name = "target-name";
            targetName.AddToClassList("hud-ellipsis");
            Icon(target, "stat_player_level", nameWidth, 5, 13, 13);
            VisualElement targetLevel = Text(target, Data.targetLevel.ToString(), levelX, 4, 46, 20, 16);
            targetLevel.name = "target-level";
            VisualElement targetBack = Node(target, null);
            Place(targetBack, 9, 26, 157, 20);
            ApplyBackgroundToken(targetBack, "--guide-canvas");
            // Fill value is the HP ratio. The drawing joins drawings alongside the other HUD
            // drawings.
            HudDrawing fill = new HudDrawing("liquid", false) { Value = Ratio(Data.targetHp, Data.targetMaxHp), Feedback = targetFeedback };
            targetBack.Add(fill);
            fill.AddToClassList("hud-fill");
            drawings.Add(fill);
            // N0 adds culture-specific group separators and no decimals, for example 12,345 /
            // 20,000.
            VisualElement targetHp = Text(target, Data.targetHp.ToString("N0") + " / " + Data.targetMaxHp.ToString("N0"), 9, 26, 157, 20, 16);
            targetHp.name = "target-hp";
            targetHp.style.unityTextAlign = TextAnchor.MiddleCenter;
            Button clear = new Button(() => Request("target-clear-explicit")) { name = "target-clear-x" };
            clear.focusable = false;
            clear.AddToClassList("hud-target-clear");
            target.Add(clear);
            // Scale falls back to 1 without Settings. Screen dpi is passed only on phones. 52 is
            // the target touch size.
            InventoryPresentation.LayoutClose(clear, Settings == null ? 1 : Settings.scale,
                UiScale.Phone ? Screen.dpi : 0, 52f);
            clear.style.position = Position.Absolute;
            // Overrides the placement from LayoutClose so the button sits at the card's top-right
            // corner, 1 unit in.
            clear.style.left = clear.style.bottom = StyleKeyword.Auto;
            clear.style.right = clear.style.top = 1;
        }

        /// <summary>
        /// True when width - 340 &gt;= width / 2 + 124, which is width 928 or more.
        /// </summary>
        bool ChatFits => width - 340 >= width / 2 + 124;

        float QuestY => ChatFits ? 78 : 140;

        void Navigation()
        {
            RenderShortcuts();
        }

        void Map()
        {
            // Right-aligned 16 units from the edge.
            VisualElement root = Widget("minimap", width - 16 - MapWidth, 16, MapWidth, MapHeight);
            if (Minimap != null)
            {
                VisualElement image = Node(root, "minimap-image");
                Place(image, 4, 4, 136, 120);
                // The map image is inset 4 units and drawn before the panel frame, so the frame
                // sits on top.
                image.style.backgroundImage = new StyleBackground(MinimapBackground(Minimap));
                image.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
                Round(image, 5);
                image.style.opacity = .88f;
            }
            PanelSlices(Icon(root, "hud_v3_panel", 0, 0, MapWidth, MapHeight));
            Round(root, 8);

            root.pickingMode = PickingMode.Position;
            // Outside edit mode, presses are stopped here so they do not reach elements beneath
            // the map.
            root.RegisterCallback<PointerDownEvent>(e => { if (!Editing) e.StopPropagation(); });
            root.RegisterCallback<PointerUpEvent>(RevealCoordinates);
            // The coordinate label overlays the bottom of the image area.
            VisualElement coordinate = Text(root, coordinateText, 4, 104, 136, 20, MapPlaceTextSize);
            coordinate.name = "minimap-coordinates";
            ApplyBackgroundToken(coordinate, "--ui-hud-strip");
            coordinate.style.unityTextAlign = TextAnchor.MiddleCenter;
            coordinate.style.display = CoordinatesVisible ? DisplayStyle.Flex : DisplayStyle.None;
            VisualElement strip = Node(root, "minimap-place");
            strip.pickingMode = PickingMode.Ignore;
            // The place strip hangs directly below the map panel.
            strip.style.top = MapHeight;
            strip.style.height = MapPlaceLine;
            Label title = new Label { name = "minimap-name", pickingMode = PickingMode.Ignore };
            Label subtitle = new Label { name = "minimap-map-name", pickingMode = PickingMode.Ignore };
            subtitle.AddToClassList("hud-muted");
            strip.Add(title); strip.Add(subtitle);
            MenuTextStyles.SetFontSize(title, MapPlaceTextSize);
            MenuTextStyles.SetFontSize(subtitle, MapPlaceTextSize);
            // `userData` is the size last decided.
            strip.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // Shrinks the strip one step per geometry change. Each font change triggers
                // another change, so the steps repeat until the strip fits or the minimum is
                // reached. The subtitle is first capped to 12, then hidden with the size reset.
                // The title then shrinks by at least 1 toward the width ratio, never below 9
                // scaled units. Example: with MapWidth 144, strip width 200, size 12 and
                // TextFactor 1, the ratio gives floor(8.53) = 8, and the floor raises it to 9.
                Rect lay = strip.layout;
                // Fits when no wider than the map plus half a unit of rounding.
                if (lay.width <= MapWidth + .5f) return;
                float size = strip.userData is float s ? s : MapPlaceTextSize;
                bool hasArea = subtitle.style.display != DisplayStyle.None;
                if (hasArea && size > 12) size = 12;
                else if (hasArea) { subtitle.style.display = DisplayStyle.None; size = MapPlaceTextSize; }
                else if (size * UiScale.TextFactor > 9.01f)
                    size = Mathf.Max(9 / UiScale.TextFactor, Mathf.Min(size - 1, Mathf.Floor(size * (MapWidth - 6) / (lay.width - 6))));
                else return;
                // Remembers the chosen size for the next step. RefreshMapPlace clears it.
                strip.userData = size;
                MenuTextStyles.SetFontSize(title, size);
                MenuTextStyles.SetFontSize(subtitle, size);
            });
            strip.style.display = MapPlaceShown ? DisplayStyle.Flex : DisplayStyle.None;
            RefreshMapPlace(title, subtitle);
        }

        void RefreshMapPlace(Label title, Label subtitle)
        {
            // The subtitle shows the map name only when both area and map names exist.
            bool hasArea = !string.IsNullOrEmpty(Data.areaName) && !string.IsNullOrEmpty(Data.mapName);
            string eyebrow = MapPlaceArea;
            string area = hasArea ? "· " + Data.mapName : "";
            // Unchanged text keeps the already shrunken size and skips relayout.
            if (title.text == eyebrow && subtitle.text == area) return;
            bool shownBefore = title.parent.style.display != DisplayStyle.None;
            // New text restarts shrinking from the default size.
            title.parent.userData = null;
            MenuTextStyles.SetFontSize(title, MapPlaceTextSize);
            MenuTextStyles.SetFontSize(subtitle, MapPlaceTextSize);
            title.text = eyebrow;
            subtitle.text = area;
            subtitle.style.display = hasArea ? DisplayStyle.Flex : DisplayStyle.None;
            title.parent.style.display = string.IsNullOrEmpty(eyebrow) ? DisplayStyle.None : DisplayStyle.Flex;
            // Empty->placed changes the card's measured height. Ask for a layout
            // only at that visibility boundary.
            if (shownBefore != MapPlaceShown) QueueResolvedLayout();
        }

        /// <summary>
        /// Returns the area name when area and map names both exist. Otherwise it returns the place
        /// name if set, else the map name. Example: empty area, map X and no place name gives X.
        /// </summary>
        string MapPlaceArea => string.IsNullOrEmpty(Data.areaName) || string.IsNullOrEmpty(Data.mapName)
            ? (string.IsNullOrEmpty(Data.placeName) ? Data.mapName : Data.placeName)
            : Data.areaName;
        /// <summary>
        /// The strip shows only when this name is non-empty.
        /// </summary>
        bool MapPlaceShown => !string.IsNullOrEmpty(MapPlaceArea);

        void QuestHome(float questSize, out float left, out float top)
        {
            // Default home is the top-right corner. Spectators and hidden minimaps use it as is.
            left = width - 16 - questSize; top = QuestLineRoom;
            if (Data.spectator || !Data.minimapVisible) return;
            // Below the minimap, pushed further down by the PC tool row, the ready line and the
            // instance leave control when each applies.
            top = 150;
            if (HudLayoutRules.PcHud) top += 26 + PcToolCell;
            if (Data.questReady) top += QuestLineRoom;
            if (Data.instanceLeave) top += InstanceTouch() + 6;
        }

        // =====================================================================
        // COMPLETED-QUEST ATTENTION
        //
        // Opens a short attention window when the same quest turns ready.
        // =====================================================================

        void ObserveQuest(HudPresentationData data)
        {
            // The 1.2-second window opens only when a quest already seen as not ready becomes
            // ready under the same identity. The first observation never opens it. A different
            // quest or a not-ready state closes it. A quest that stays ready keeps its current
            // deadline.
            if (observedQuestState && observedQuest == data.questIdentity
                && !observedReady && data.questReady) questAttentionUntil = Time.realtimeSinceStartup + 1.2f;
            else if (!data.questReady || observedQuest != data.questIdentity) questAttentionUntil = 0;
            // A ready quest replaces the task grid, so an open task detail is closed.
            if (data.questReady && selectedTask != null) HideQuestDetail();
            observedQuest = data.questIdentity;
            observedReady = data.questReady;
            observedQuestState = true;
        }

        // =====================================================================
        // QUESTS
        // =====================================================================

        float PcToolCell => HudLayoutRules.UsesPcTouchPixels(editPreset)
            ? Mathf.Max(36, 53 / Mathf.Max(0.1f, LayoutPixels))
            : 52;

        void Quests()
        {
            // Cleared before the early return so no stale label remains while the pets panel is
            // open.
            questCompleteLabel = null;
            questPulseSized = false;
            if (OpenPanel == "pets") return;
            // Removes any earlier tracker box, which is only recreated below when a section
            // applies.
            RemoveSection("quest-box");
            float questSize = Data.questReady ? 108 : QuestGridSize;
            QuestHome(questSize, out float x, out float y);
            VisualElement root = Widget("quest", x, y, questSize, questSize);

            if (InstanceSection || QuestListSection)
            {
                // Named means the quest list. Instance data otherwise supplies the title, subtitle
                // and lines.
                bool named = !InstanceSection;
                string title = Data.instanceTitle;
                string subtitle = Data.instanceSubtitle ?? "";
                string[] lines = Data.instanceLines ?? Array.Empty<string>();
                if (named)
                {
                    title = QuestsPanelView.L("quest.title." + Data.questId, "");
                    subtitle = "";
                    // Lines alternate name and progress, for example tasks A 3/5 and B 1/2 become
                    // A, 3/5, B, 1/2.
                    lines = new string[Data.tasks.Length * 2];
                    for (int l = 0; l < Data.tasks.Length; l++)
                    { lines[2 * l] = Data.tasks[l].DisplayName; lines[2 * l + 1] = Data.tasks[l].current + "/" + Data.tasks[l].required; }
                }
                float labelShare = named ? QuestListNameShare : 0.45f;
                InstanceSectionSize(title, subtitle, lines, named ? 340 : 200, labelShare, out float sw, out float sh);
                float top = y + questSize + 6;
                // At least 48 units, even when little room remains below.
                float budget = Mathf.Max(48, height - QuestLineRoom - top);
                // The box is right-aligned with the quest widget and starts 6 units below it.
                VisualElement l2 = Widget("quest-box", x + questSize - sw, top, sw, Mathf.Min(sh, budget));
                // The overflow flag tells the tracker its content is taller than the capped
                // height.
                InstanceTracker(l2, 0, sw, Mathf.Min(sh, budget), sh > budget, title, subtitle, lines, labelShare);
            }

            if (Data.questReady)
            {
                Button word = new Button(() => Request("quest-ready:" + Data.questId))
                { name = "hud-quest-deliver" };
                word.focusable = false;
                word.AddToClassList("hud-fill"); word.AddToClassList("hud-quest-ready");
                root.Add(word);
                HudDrawing done = new HudDrawing("dial", false) { Value = 1 };
                Place(done, 30, 4, 48, 48);
                word.Add(done);
                Label gleam = Text(word, "✓", 30, 4, 48, 48, 28);
                gleam.name = "hud-quest-complete";
                gleam.style.unityTextAlign = TextAnchor.MiddleCenter;
                // Exposed so other code can reach the check mark label.
                questCompleteLabel = gleam;
                VisualElement prompt = OwnedText(word, "Deliver", 2, 54, 104, 48, 16);
                prompt.name = "hud-quest-deliver-prompt";
                prompt.style.unityTextAlign = TextAnchor.MiddleCenter;
                // A ready quest shows only the delivery button, without the task grid.
                return;
            }

            // At most four tasks, in a 2x2 grid of 62-unit cells. Example: i = 3 lands in column
            // 1, row 1.
            for (int i = 0; i < Mathf.Min(4, Data.tasks.Length); i++)
            {
                HudQuestTask task = Data.tasks[i];
                VisualElement reading = Node(root, null);
                Place(reading, QuestLineRoom + (i % 2) * 62, QuestLineRoom + (i / 2) * 62, 62, 62);
                Button button = new Button { name = "hud-task-" + i }; button.focusable = false;
                reading.Add(button);
                button.AddToClassList("hud-transparent"); button.AddToClassList("hud-fill");
                HudDrawing prize = new HudDrawing("dial", false) { Value = Ratio(task.current, task.required) };
                prize.AddToClassList("hud-fill");
                button.Add(prize);
                prize.style.left = prize.style.top = prize.style.right = prize.style.bottom = 2;
                Label current = Text(button, task.current.ToString(), 4, 10, 54, 20, MapPlaceTextSize);
                current.style.unityTextAlign = TextAnchor.MiddleCenter;
                Label required = Text(button, task.required.ToString(), 4, 27, 54, 20, MapPlaceTextSize);
                required.style.unityTextAlign = TextAnchor.MiddleCenter;
                // A for-loop variable is shared across iterations, so the closure needs its own
                // copy.
                int index = i;
                button.clicked += () => ToggleQuestDetail(index);
            }
        }

        float InstanceTouch()
        {
            // A zero pixels-per-point falls back to 1 to avoid dividing by zero.
            float scale = Root.scaledPixelsPerPoint > 0 ? Root.scaledPixelsPerPoint : 1;
            // Converts 48 density-independent units to points. Example: dpi 480 and scale 2 gives
            // 72. Unknown dpi gives the 48 minimum.
            return Mathf.Max(48, Screen.dpi > 0 ? 48 * Screen.dpi / 160f / scale : 0);
        }

        bool InstanceSection => Data.instanceTitle != null && OpenPanel != "pets";

        /// <summary>
        /// The list only applies with the switch on, five or more tasks, a quest not ready and no
        /// instance section.
        /// </summary>
        bool QuestListAvailable => QuestListSwitch && Data.tasks.Length >= 5 && !Data.questReady && !InstanceSection;
        bool QuestListSection => questListOpen && QuestListAvailable && OpenPanel != "pets";

        void InstanceSectionSize(string title, string subtitle, string[] lines, float boxWidth, float labelShare,
            out float sectionWidth, out float sectionHeight)
        {
            // Estimates height from character counts rather than measuring text.
            float cell = InstanceCharWidth;
            float titleCell = cell * 1.125f;
            float stress = 1.40f;
            int Wrap(string text, float charWidth, float available)
                => Mathf.Max(1, Mathf.CeilToInt(text.Length * charWidth * stress / available));
            sectionWidth = boxWidth;
            float row = sectionWidth - 20;
            float titleHeight = 8 + Wrap(title, titleCell, row) * 24 + Wrap(subtitle, cell, row) * 20;
            // Each pair row takes the taller of its label and value, split by labelShare. An
            // unpaired last line is ignored.
            for (int i = 0; i + 1 < lines.Length; i += 2)
                titleHeight += Mathf.Max(Wrap(lines[i], cell, row * labelShare), Wrap(lines[i + 1], cell, row * (1 - labelShare))) * 20f;
            // Adds 15 percent, rounded up, plus 20 units of padding.
            sectionHeight = Mathf.Ceil(titleHeight * 1.15f) + 20;
        }
    }
}
