/*
 * Drives the HUD layout editor. It sorts element ids into drawer and filter groups, and draws a
 * frame over each pickable element. It places those frames with overlap warnings, snaps a dragged
 * element to alignment guides, lists elements in a drawer, and puts placeholder ghosts where
 * absent elements would sit. The static EditPrototype mode, 0 to 3, decides which elements get
 * frames, chips and dimming. RenderEditFrames creates the frames, guide lines and warning label,
 * and PlaceEditFrames positions them; it does nothing until the label exists. Taps, tabs and picks
 * change the shared selection, tab and drawer state and then call Render to rebuild the view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    public sealed partial class HudView : IDisposable
    {
        /// <summary>
        /// Editor presentation mode. 0 turns off framing, guides and snapping. 1 dims everything
        /// but the selection. 2 filters frames, chips and dimming by the chosen tab. 3 shows a chip
        /// only on the selected element.
        /// </summary>
        public static int EditPrototype;
        /// <summary>
        /// Ghost frames narrower than this get no name label, since the text would not fit.
        /// </summary>
        const float GhostNameWidth = 150f;
        /// <summary>
        /// Snap distance in layout units. Only an edge or centre strictly closer than this to a
        /// guide target pulls the dragged element.
        /// </summary>
        const float GuideSnap = 6f;

        /// <summary>
        /// Tab order of the editor drawer; the names must match the strings returned by
        /// EditListGroup.
        /// </summary>
        static readonly string[] EditListGroups =
        {
            "Menu buttons", "Skills", "Combat", "Bars", "Social", "Quest and map", "Info"
        };
        /// <summary>
        /// Filter tabs in display order. "All" matches every element, and the rest must match the
        /// strings returned by EditFilterGroup.
        /// </summary>
        static readonly string[] EditFilterGroups = { "All", "Menus", "Combat", "Social", "Info" };

        /// <summary>
        /// True while the element drawer is open; a tap on the dim layer closes it.
        /// </summary>
        bool editDrawer;
        /// <summary>
        /// Set once the dim layer's tap handler is registered, so later renders do not stack more
        /// handlers on the same persistent element.
        /// </summary>
        bool editTapOutside;
        /// <summary>
        /// Id whose frame blinks on the next RenderEditFrames. It is cleared there, so a pick
        /// blinks only once.
        /// </summary>
        string editPulse;
        /// <summary>
        /// Rectangles of every other element, cached for the length of a drag and released by
        /// EndEditGuides.
        /// </summary>
        Dictionary<string, Rect> guideRects;
        VisualElement editGuideX;
        VisualElement editGuideY;
        Label editWarn;
        bool editorChipsQueued;
        bool infusionsDirty;
        const int MealDetailWidth = 280;
        Label mealTimer;
        Label mealDetail;
        IVisualElementScheduledItem mealDetailHide;

        public const float GuideWidth = 228f;
        public const float GuideGap = 4f;
        public const float GuideIcon = 20f;
        const float StatusLine = 22f;
        internal const string ReportGuideId = "report-first-tip";
        /// <summary>
        /// Static, so every HudView instance shares the collapsed state of the guide.
        /// </summary>
        static bool guideCollapsed;
        VisualElement guide;
        VisualElement guideIcon;
        Button guideOpen;
        Label guideTitle;
        Label guideText;
        Label guideHint;
        string shownGuideId;
        string shownGuideTitle;
        string shownGuideText;
        string shownGuideHint;
        bool guideApplied;
        bool guideArt;
        bool guideCard;
        bool guideCompact;
        bool guideNoRoom;
        Vector2 guideFullSize;
        string entryLayout;
        string editPreset;
        string editLayoutChoice;
        HudLayoutRules.ChromeLayout editorChrome;
        float editorChromePixels;
        bool discardPrompt;
        bool selectionVisible;
        float layoutWidth;
        float layoutHeight;
        float presetPixels;
        string presetShortcuts;
        IVisualElementScheduledItem layoutRefresh;
        public const string PcStartPreset = "Keyboard";
        GameObject feedbackTarget;
        Action resetJoystick;
        string previousMovement;
        bool structureDirty;
        bool partyDirty;
        bool invitesDirty;
        bool chatDirty;
        bool petsDirty;
        bool questDirty;
        bool modeDirty;
        internal static int LiveTextBuilds;
        LiveText hpText;
        LiveText mpText;
        LiveText targetHpText;
        LiveText partyPageText;
        LiveText partyPaidText;
        LiveText partyPayoutText;
        Label expPercentLabel;
        int expPercentShown;
        static readonly string[] smallInts = new string[1000];
        internal int LiveLookups;
        static readonly Dictionary<(string, string), string> joinedNames = new Dictionary<(string, string), string>();
        static readonly List<string> partyRowNames = new List<string>();
        static readonly string[] AbilitySlotIds = { "skill0", "skill1", "skill2", "hp-potion", "mp-potion", "skill3", "skill4", "skill5" };
        OrbEventSnapshot _orbEvents;
        double _orbNow;
        bool _orbStale;
        int _orbPage;
        IVisualElementScheduledItem _orbFit;
        Button _orbTrigger;
        bool _orbTriggerResolved;
        VisualElement _orbPanel;
        VisualElement _orbRows;
        VisualElement _orbPages;
        Label _orbTitle;
        Label _orbStatusText;
        Label _orbPageText;
        ComingSoonView _orbSoon;
        Button _orbPrevious;
        Button _orbNext;
        OrbEventSnapshot _orbDrawnEvents;
        VisualElement _orbDrawnPanel;
        Button _orbDrawnTrigger;
        bool _orbDrawnStale;
        bool _orbDrawnHeld;
        bool _orbDrawn;
        int _orbDrawnSeconds;
        int _orbDrawnPage;
        int _orbDrawnCapacity;
        string _orbDrawnLanguage;
        CultureInfo _orbDrawnCulture;
        internal int OrbTextDraws;
        bool partyExpanded;
        string selectedPet;
        string pendingParty;
        string selectedMember;
        const float ServiceLine = 50f;
        const float ServiceGap = 4f;
        const float ServiceNameWidth = 120f;
        const float ServicesWidth = 560f;
        const float ServiceColumns = 3f;
        public const string ConnectionAskPanel = "connection-ask";
        Action connectionYes;
        const float PartyTargetSize = 54f;
        const float PartyGripX = 16f;
        const float PartyHoldX = 4f;
        const float PartyHoldSize = 54f;
        const float PartyX = 62f;
        const float PartyPitch = 54f;
        const float PartyHeaderHeight = 40f;
        const float PartyActionX = 158f;
        const float PartyActionPitch = 56f;
        const float PartyRosterWidth = 268f;
        const float PartyCompactWidth = 224f;
        const float PartyFooterWidth = 150f;
        const float PartyFooterDoneY = 58f;
        HudPressManipulator partyHold;
        int partyPage;
        bool partyHeaderDropped;
        bool partyShowSelf;
        internal const float JoystickLeft = 64f;
        static readonly string[] ShortcutIds = { "OpenBag", "PetMenuMinimap", "Quests", "ChatBtn", "Emotes" };
        /// <summary>
        /// Element names for each shortcut id, in the same order as ShortcutIds.
        /// </summary>
        static readonly string[] ShortcutElements = ShortcutIds.Select(ShortcutElement).ToArray();
        static readonly string[] DefaultShortcuts = ShortcutIds;
        /// <summary>
        /// Emote ids are the emote commands with the leading slash removed, one per emote index.
        /// </summary>
        static readonly string[] EmoteIds = Enumerable.Range(0, PlayerSkinFrames.EMOTE_COUNT).Select(e => PlayerSkinFrames.EmoteCommand(e).TrimStart('/')).ToArray();
        /// <summary>
        /// Display names upper-case the first character of each id with the invariant culture and
        /// keep the rest as is.
        /// </summary>
        static readonly string[] EmoteNames = EmoteIds.Select(id => char.ToUpperInvariant(id[0]) + id.Substring(1)).ToArray();
        Button[] emoteButtons;
        public Func<VisualElement, HudTargetSignal> TargetSource;
        const float ConeSeconds = 0.5f;
        VisualElement signalLayer;
        VisualElement cone;
        GameObject signalTarget;
        Sprite buttonPicture;
        VisualElement buttonIcon;
        float coneUntil;
        HudTargetSignal signal;
        int displayWrites;
        VisualElement worldLayer;
        int worldPlacements;
        int worldHangs;
        int worldLabelWrites;
        int worldLayoutWrites;
        int worldMoves;
        Texture minimapTexture;
        readonly LocalizedVisualTree localization;
        readonly VisualElement widgets;
        readonly VisualElement overlays;
        readonly VisualElement editDim;
        readonly HudDrawing warning;
        Label versionLabel;
        IVisualElementScheduledItem animation;
        float width;
        float height;
        float viewportPixels;
        float boundAt;
        float previousTick;
        float warningOpacity;
        bool lowHealth;
        bool disposed;
        bool buildingWidgets;
        bool professionWindowCovered;
        const string ProfessionCoveredClass = "hud-profession-covered";
        HudDrawing fire;
        HudPressManipulator modeHold;
        public const float LayoutWidth = 960f;
        public const float LayoutHeight = 540f;
        const float ShortcutCell = 52f;
        const float ShortcutIconInset = 6f;
        const float DesktopStatusTextMaxScale = 1.25f;
        const float StatusWidth = 220f;
        const float PadX = 8f;
        const float BarRight = 1.5f;
        const float MenuLeft = 1.5f;
        const float HeaderStripHeight = 20f;
        const float WalletStripHeight = 17f;
        const float RowGap = 2f;
        const float BlockTop = 22f;
        const float VitalHeight = 16f;
        const float ExpBarHeight = 6f;
        const float ExpBarNumbersHeight = 20f;
        const float MenuTap = 52f;
        internal const string ExpMaxText = "MAX";
        const float VipNameMinWidth = 42f;
        const float StatusMarkGap = 4f;
        string vipPlanShown;
        string vipEndShown;
        string vipLanguageShown;
        bool vipClockServer;
        bool vipClockReady;
        IVisualElementScheduledItem vipHide;
        internal int VipTextBuilds;
        internal int VipInputChecks;
        bool outlawShown;
        bool outlawApplied;
        long outlawKarma;
        string outlawLanguage;
        const int ExpDetailMs = 5000;
        bool expTextMax;
        string expTextLanguage;
        IVisualElementScheduledItem expHide;
        const float TargetLevelWidth = 46f;
        string observedQuest;
        bool observedReady;
        bool observedQuestState;
        float questAttentionUntil;
        Label questCompleteLabel;
        bool questPulseSized;
        const float QuestSlotSize = 62f;
        const float QuestSlotGap = 0f;
        const float QuestLineRoom = 12f;
        const float QuestRingInset = 2f;
        const float QuestGridSize = 136f;
        const float MapRightInset = 16f;
        const float MapTop = 16f;
        const float MapWidth = 144f;
        const float MapHeight = 128f;
        const float PcToolGap = 8f;
        const float MapPlaceLine = 18f;
        const int MapPlaceTextSize = 14;
        const int MapPlaceSmallTextSize = 12;
        const int MapPlaceMinTextSize = 9;
        const float MapPlacePadding = 6f;
        const float InstanceGap = 6f;
        const float InstanceLine = 20f;
        const float InstanceCharWidth = 9.6f;
        float trackerScroll;
        public static bool QuestListSwitch;
        const float QuestListWidth = 340f;
        const float QuestListNameShare = 0.78f;
        const int QuestListFrom = 5;
        bool questListOpen;
        HudQuestTask selectedTask;
        float questDetailScale;
        QuestDetailPlacement questPlacement;
        static readonly string[] QuestDetailTaskNames = { "hud-task-0", "hud-task-1", "hud-task-2", "hud-task-3" };
        const float PotionArtInset = 0.12f;
        const string EmptyHpPotionArt = "item:2701";
        const string EmptyMpPotionArt = "item:2801";
        static int slotViewVersion;
        const float InviteWide = 340f;
        const float InviteNarrow = 184f;
        const float InviteGap = 6f;
        string selectedInvite;
        Rect? inviteFallback;

        /// <summary>
        /// Picks the drawer tab for an id. Skills and "swap" come first, then the listed ids.
        /// Invite widgets, matched by prefix, go to Social, and any other id falls to "Menu
        /// buttons".
        /// </summary>
        static string EditListGroup(string id)
        {
            if (HudLayoutRules.IsSkill(id) || id == "swap") return "Skills";
            switch (id)
            {
                case "joystick": case "target": case "loot":
                case "hp-potion": case "mp-potion": case "mode":
                    return "Combat";
                case "menu-status": case "bottom-exp": case "target-health":
                case "buffs": case "hud-notification":
                    return "Bars";
                case "chat": case "open-chat": case "party": case "party-manage":
                    return "Social";
                case "quest": case "quest-box": case "minimap": case "instance-leave":
                    return "Quest and map";
                default:
                    return id.StartsWith("hud-invite-", StringComparison.Ordinal) ? "Social" : "Menu buttons";
            }
        }

        static string EditFilterGroup(string id)
        {
            // Narrows drawer groups to the filter tabs. Skills and Combat merge, and Bars and
            // "Quest and map" both become Info. For example, "minimap" maps to "Quest and map" and
            // then to Info.
            switch (EditListGroup(id))
            {
                case "Skills": case "Combat": return "Combat";
                case "Menu buttons": return "Menus";
                case "Social": return "Social";
                default: return "Info";
            }
        }

        /// <summary>
        /// Modes 0 and 1 frame every element. Modes 2 and 3 frame only elements whose filter group
        /// equals the chosen tab, or every element when the tab is "All".
        /// </summary>
        bool EditPickable(string id) =>
            EditPrototype < 2 || InEditGroup(id);

        /// <summary>Whether an element falls in the chosen tab: every element does under "All".</summary>
        bool InEditGroup(string id) => editGroup == "All" || EditFilterGroup(id) == editGroup;

        /// <summary>
        /// Mode 0 shows every chip, and mode 2 only chips inside the tab. Mode 3 shows only the
        /// visible selection's chip, and mode 1 shows none.
        /// </summary>
        bool EditChipShown(string id)
        {
            if (EditPrototype == 0) return true;
            if (EditPrototype == 2) return InEditGroup(id);
            return EditPrototype == 3 && selectionVisible && id == editSelection;
        }

        /// <summary>
        /// Mode 1 dims everything but the selection, and only while a selection is shown. Mode 2
        /// dims what lies outside the tab; other modes dim nothing.
        /// </summary>
        bool EditDimmed(string id)
        {
            if (EditPrototype == 1) return selectionVisible && id != editSelection;
            if (EditPrototype == 2) return !InEditGroup(id);
            return false;
        }

        /// <summary>
        /// Rebuilds the frame layer. Because the dictionary and guide references are reset first,
        /// PlaceEditFrames sees only the nodes from this pass.
        /// </summary>
        void RenderEditFrames(VisualElement layer)
        {
            editFrames.Clear();
            editGuideX = editGuideY = null;
            editWarn = null;
            // Mode 0 leaves editWarn null, which makes PlaceEditFrames return early.
            if (EditPrototype == 0) return;
            if (!editTapOutside)
            {
                editTapOutside = true;
                // The dim layer must catch pointer events for the tap-outside handler to fire.
                editDim.pickingMode = PickingMode.Position;
                editDim.RegisterCallback<PointerDownEvent>(_ =>
                {
                    // Ignores taps outside edit mode, in mode 0, under the discard prompt, or when
                    // neither a selection nor the drawer is open, so it does not re-render
                    // needlessly.
                    if (!Editing || EditPrototype == 0 || discardPrompt
                        || !selectionVisible && !editDrawer) return;
                    selectionVisible = editDrawer = false;
                    Render();
                });
            }
            foreach (var e in elements)
            {
                // Dimming is applied to every element, including those that get no frame.
                e.Value.EnableInClassList("hud-edit-dimmed", EditDimmed(e.Key));
                if (!EditPickable(e.Key)) continue;
                string id = e.Key;
                var frame = editFrames[id] = Node(layer, "hud-edit-frame-" + id, "hud-edit-frame");
                // Names are written only on ghosts wide enough to hold them, and never in mode 2.
                if (EditPrototype != 2 && editorGhosts.Contains(id) && geometry[id].width >= GhostNameWidth)
                {
                    if (id == "hud-notification") frame.AddToClassList("hud-edit-frame-low");
                    var name = new Label { name = "hud-edit-frame-name-" + id, pickingMode = PickingMode.Ignore };
                    // Divides the name size by the HUD factor, with a floor of 1. At factor 1.25
                    // the size is 12.8; factors below 1 leave it at 16.
                    float nameSize = 16f / Mathf.Max(1f, UiScale.HudFactor);
                    name.AddToClassList("hud-edit-frame-name");
                    MenuTextStyles.SetFontSize(name, nameSize, nameSize);
                    frame.Add(name);
                    // Binds the label to localization so it follows language changes.
                    localization.Bind(name, () => HudLabel(id));
                }
            }
            editGuideX = Node(layer, "hud-edit-guide-x", "hud-edit-guide");
            editGuideY = Node(layer, "hud-edit-guide-y", "hud-edit-guide");
            editWarn = new Label { name = "hud-edit-warn", pickingMode = PickingMode.Ignore };
            editWarn.AddToClassList("hud-edit-chip");
            editWarn.AddToClassList("hud-edit-warn");
            MenuTextStyles.SetFontSize(editWarn, 16f, 16f);
            layer.Add(editWarn);
            // Blinks the just-picked frame by toggling a class every 150 ms. The counter ends the
            // toggling once it passes 8.
            if (editPulse != null && editFrames.TryGetValue(editPulse, out var pulse))
            {
                int blinks = 0;
                pulse.schedule.Execute(() => pulse.ToggleInClassList("hud-edit-frame-pulse"))
                    .Every(150).Until(() => ++blinks > 8);
            }
            editPulse = null;
        }

        /// <summary>
        /// Positions the frames from the resolved layout and marks overlaps with the selection. The
        /// warning label names the first overlapping element found in item order.
        /// </summary>
        void PlaceEditFrames(List<(string id, Rect rect)> items)
        {
            if (EditPrototype == 0 || editWarn == null) return;
            Rect selected = default;
            string blocked = null;
            // The bottom experience bar never counts as a selection for overlap checks. If no
            // selection is found, the rectangle keeps width 0 and nothing is warned.
            if (selectionVisible && editSelection != "bottom-exp")
                foreach (var (id, rect) in items) if (id == editSelection) selected = rect;
            foreach (var (id, rect) in items)
            {
                bool picked = selectionVisible && id == editSelection;
                // A frame is warned when it overlaps the selection, except the selection itself
                // and the bottom experience bar.
                bool warn = !picked && selected.width > 0f && id != "bottom-exp" && rect.Overlaps(selected);
                if (warn && blocked == null) blocked = id;
                if (editFrames.TryGetValue(id, out var frame))
                {
                    Place(frame, rect.x, rect.y, rect.width, rect.height);
                    frame.EnableInClassList("hud-edit-frame-picked", picked);
                    // The picked frame may be iterated before any overlap is found. The check
                    // after the loop marks it in that case.
                    frame.EnableInClassList("hud-edit-frame-warn", warn || picked && blocked != null);
                }
            }
            if (blocked != null && editFrames.TryGetValue(editSelection, out var marked))
                marked.AddToClassList("hud-edit-frame-warn");
            editWarn.style.display = blocked != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (blocked != null)
            {
                editWarn.text = HudCopy.Text("Overlaps") + ": " + HudLabel(blocked);
                // Keeps the 260-unit label inside the screen horizontally, starting at the
                // selection's left edge.
                editWarn.style.left = Mathf.Clamp(selected.x, 0, Mathf.Max(0, width - 260));
                // Puts the label just below the selection when there is room; otherwise it goes 28
                // units above. With a height of 540 and yMax 520, 550 is not below 540, so the
                // label goes above.
                editWarn.style.top = selected.yMax + 30 < height ? selected.yMax + 2 : Mathf.Max(0, selected.yMin - 28);
            }
            PlaceEditGuide(editGuideX, guideX, true);
            PlaceEditGuide(editGuideY, guideY, false);
        }

        /// <summary>
        /// NaN hides a guide. Otherwise the guide is a 2-unit line centred on the coordinate across
        /// the full height or width.
        /// </summary>
        void PlaceEditGuide(VisualElement line, float at, bool vertical)
        {
            line.style.display = float.IsNaN(at) ? DisplayStyle.None : DisplayStyle.Flex;
            if (float.IsNaN(at)) return;
            if (vertical) Place(line, at - 1, 0, 2, height);
            else Place(line, 0, at - 1, width, 2);
        }

        /// <summary>
        /// Nudges the dragged entry so its left, centre or right, and its top, middle or bottom,
        /// line up with the screen centre or another element's edges or centre. The closest match
        /// within GuideSnap wins on each axis.
        /// </summary>
        void SnapEditGuides(HudLayoutEntry entry, string id)
        {
            guideX = guideY = float.NaN;
            if (EditPrototype == 0) return;
            if (guideRects == null)
            {
                // Caches the other rectangles once per drag and drops the dragged id so it cannot
                // snap to itself.
                guideRects = ResolvedLayout();
                guideRects.Remove(id);
            }
            var size = geometry[id].size * entry.scale;
            float bestX = GuideSnap, bestY = GuideSnap, moveX = 0f, moveY = 0f;
            void X(float target)
            {
                // Probes at the element's left, centre and right edges. For example, with x 100
                // and scaled width 200 it tries 100, 200 and 300; a target at 303 gives a delta of
                // 3, so x moves to 103 and the guide sits at 303.
                for (int i = 0; i < 3; i++)
                {
                    float delta = target - (entry.x + size.x * i / 2f);
                    // A strict less-than keeps the earlier target when two are equally close. The
                    // screen centre is tried first.
                    if (Mathf.Abs(delta) < bestX) { bestX = Mathf.Abs(delta); moveX = delta; guideX = target; }
                }
            }
            void Y(float target)
            {
                for (int i = 0; i < 3; i++)
                {
                    float delta = target - (entry.y + size.y * i / 2f);
                    if (Mathf.Abs(delta) < bestY) { bestY = Mathf.Abs(delta); moveY = delta; guideY = target; }
                }
            }
            // The screen centre is a target on both axes.
            X(width / 2f);
            Y(height / 2f);
            foreach (var rect in guideRects.Values)
            {
                X(rect.xMin); X(rect.center.x); X(rect.xMax);
                Y(rect.yMin); Y(rect.center.y); Y(rect.yMax);
            }
            // Applies the snap, then clamps the entry into bounds.
            float x = entry.x += moveX, y = entry.y += moveY;
            ClampLayout(entry);
            // If clamping moved the entry off the snapped position, the guide is hidden so it does
            // not show an alignment that isn't there.
            if (x != entry.x) guideX = float.NaN;
            if (y != entry.y) guideY = float.NaN;
        }

        /// <summary>
        /// Ends a drag. The next drag rebuilds the rectangle cache from the layout at that moment.
        /// </summary>
        void EndEditGuides()
        {
            guideX = guideY = float.NaN;
            guideRects = null;
        }

        /// <summary>
        /// Builds one tab per filter group. The rows wrap when the bar is narrow.
        /// </summary>
        void RenderEditGroups(VisualElement bar)
        {
            bar.style.flexWrap = Wrap.Wrap;
            var row = Node(bar, "hud-edit-groups", "hud-edit-groups");
            foreach (string group in EditFilterGroups)
            {
                var tab = EditorButton(row, "hud-edit-group-" + group, group,
                    () =>
                    {
                        editGroup = group;
                        // The selection is hidden when it no longer has geometry or falls outside
                        // the new tab, so a filtered-out element is never shown as picked.
                        if (!geometry.ContainsKey(editSelection) || !InEditGroup(editSelection))
                            selectionVisible = false;
                        Render();
                    }, 16f);
                if (group == editGroup) tab.AddToClassList("ll-tab-selected");
            }
        }

        /// <summary>
        /// The drawer is anchored at the bottom-left, and the transform origin at (0, 100%) makes
        /// scaling grow it up and to the right from that corner.
        /// </summary>
        void RenderEditDrawer(float barScale)
        {
            var panel = Node(overlays, "hud-edit-drawer", "hud-edit-drawer");
            panel.pickingMode = PickingMode.Position;
            panel.style.left = QuestLineRoom;
            panel.style.bottom = QuestLineRoom;
            panel.style.scale = new Scale(new Vector3(barScale, barScale, 1f));
            panel.style.transformOrigin = new TransformOrigin(0f, Length.Percent(100f));
            var tabs = Node(panel, "hud-edit-drawer-tabs", "hud-edit-drawer-tabs");
            foreach (string group in EditListGroups)
            {
                var tab = EditorButton(tabs, "hud-edit-tab-" + group, group,
                    () => { editDrawerTab = group; Render(); }, 16f);
                if (group == editDrawerTab) tab.AddToClassList("ll-tab-selected");
            }
            var rows = Node(panel, "hud-edit-drawer-rows", "hud-edit-drawer-rows");
            // Lists the elements in the current drawer tab in ordinal id order, so rows stay in
            // the same order between renders.
            foreach (string id in elements.Keys.Where(id => EditListGroup(id) == editDrawerTab)
                .OrderBy(id => id, StringComparer.Ordinal).ToArray())
            {
                var row = Node(rows, "hud-edit-row-" + id, "hud-edit-row");
                var pick = EditorButton(row, "hud-edit-pick-" + id, string.Empty,
                    () =>
                    {
                        // Picking selects the element and sets it to pulse. It also switches the
                        // filter tab to the element's group, so the element stays pickable in
                        // modes 2 and 3, and then closes the drawer.
                        editSelection = editPulse = id;
                        editGroup = EditFilterGroup(id);
                        selectionVisible = true; editDrawer = false;
                        Render();
                    }, 16f);
                pick.AddToClassList("hud-edit-pick");
                localization.Bind(pick, () => HudLabel(id));
                // Rows for shortcut elements get a Show/Hide toggle. Its state is read when the
                // drawer is built, and the click asks for the opposite.
                string shortcut = ShortcutIds.FirstOrDefault(s => ShortcutElement(s) == id);
                if (shortcut != null)
                {
                    bool shown = shortcuts.Contains(shortcut);
                    if (!shown) pick.AddToClassList("hud-edit-row-hidden");
                    EditorButton(row, "hud-edit-show-" + id, shown ? "Hide" : "Show",
                        () => SelectShortcut(shortcut, !shown), 16f);
                }
            }
        }

        /// <summary>
        /// Wraps the callback so clicks are dropped after disposal, outside edit mode, or from a
        /// button that is no longer attached under the overlays, such as one left over from an
        /// earlier render.
        /// </summary>
        Button EditorButton(VisualElement parent, string name, string text, Action callback, float fontSize = 16)
        {
            // Declared before the call so the closure can reach the button; it is assigned before
            // any click can happen.
            Button button = null;
            button = SimpleButton(parent, name, text, () =>
            {
                if (!disposed && Editing && button.panel != null && overlays.Contains(button)) callback();
            }, "ll-btn");
            button.AddToClassList("ll-v3-button");
            MenuTextStyles.SetFontSize(button, fontSize, 16f);
            return button;
        }

        /// <summary>
        /// The binding sets the tooltip as a side effect on each localization refresh and returns
        /// the caption text.
        /// </summary>
        void EditorHint(Button button, string caption, string hint) => localization.Bind(button, () =>
        {
            button.tooltip = HudCopy.Text(hint);
            return HudCopy.Text(caption);
        });

        /// <summary>
        /// The dropdown's menu rows are created in the panel tree when it opens, so resizing is
        /// deferred one scheduler tick after the opening pointer press or submit. Trickle-down runs
        /// the handler before the field handles the event.
        /// </summary>
        void StyleEditorDropdown(DropdownField field)
        {
            field.AddToClassList("ll-v3-field");
            MenuTextStyles.SetFontSize(field.Q<TextElement>(null, "unity-base-popup-field__text"), 16, 16);
            field.RegisterCallback<PointerDownEvent>(_ => field.schedule.Execute(() =>
            {
                // Skips the deferred step if the view was disposed or the field was detached or
                // removed from the overlays meanwhile.
                if (disposed || field.panel == null || !overlays.Contains(field)) return;
                foreach (var row in field.panel.visualTree.Query(null, "unity-dropdown__item").Build())
                    MenuTextStyles.SetFontSize(row, 16, 16);
            }), TrickleDown.TrickleDown);
            field.RegisterCallback<NavigationSubmitEvent>(_ => field.schedule.Execute(() =>
            {
                if (disposed || field.panel == null || !overlays.Contains(field)) return;
                foreach (var row in field.panel.visualTree.Query(null, "unity-dropdown__item").Build())
                    MenuTextStyles.SetFontSize(row, 16, 16);
            }), TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Turns an element into an empty placeholder frame. An absent element is created at the
        /// fallback position, using its last visible size when one was recorded. Any ghost that was
        /// absent or hidden is tracked as ghost-only.
        /// </summary>
        void EditorGhost(string id, Rect fallback)
        {
            bool live = elements.TryGetValue(id, out var existing);
            if (!live || !LayoutStyleVisible(existing)) editorGhostOnly.Add(id);
            if (!live)
            {
                if (lastLiveGeometry.TryGetValue(id, out var previous)) fallback.size = previous.size;
                existing = Widget(id, fallback.x, fallback.y, fallback.width, fallback.height);
            }
            // Unbinds before clearing so the localization no longer writes to children that are
            // being removed.
            localization.Unbind(existing);
            existing.Clear();
            existing.AddToClassList("hud-edit-ghost");
            existing.style.display = DisplayStyle.Flex;
            // Removes any inline opacity so a faded element shows at stylesheet opacity as a
            // ghost.
            existing.style.opacity = StyleKeyword.Null;
            editorGhosts.Add(id);
        }

        /// <summary>
        /// Records the geometry of every visible live element, even outside edit mode, so later
        /// ghosts keep real sizes. In edit mode it then places a ghost wherever a widget is absent
        /// or empty.
        /// </summary>
        void RenderEditorGhosts()
        {
            foreach (var item in geometry)
            {
                if (elements.TryGetValue(item.Key, out var live) && LayoutStyleVisible(live))
                    lastLiveGeometry[item.Key] = item.Value;
            }
            if (!Editing) return;
            if (!elements.ContainsKey("target-health"))
                EditorGhost("target-health", new Rect(width / 2f - 112f, 16f, 224f, 50f));
            if (Data.party.Length == 0)
            {
                EditorGhost("party", new Rect(62f, 100f, 224f, 94f));
                EditorGhost("party-manage", new Rect(4f, 100f, 54f, 54f));
            }
            if (Data.invites.Length == 0)
                EditorGhost("hud-invite-0", new Rect((width - 340f) / 2f, 72f, 340f, 66f));
            if (string.IsNullOrEmpty(Data.notice))
                EditorGhost("hud-notification", new Rect(width / 2f - 155f, noticeTop, 310f, noticeHeight));
            if (Data.chat.Length == 0 || Data.chatOpacity <= 0.001f)
                EditorGhost("chat", ChatSlot());
            if (Data.tasks.Length == 0 && !Data.questReady && elements.ContainsKey("quest"))
                EditorGhost("quest", geometry["quest"]);
            if (!elements.ContainsKey("quest-box") && geometry.TryGetValue("quest", out var quest))
                EditorGhost("quest-box", new Rect(quest.xMax - 200f, quest.yMax + 6f, 200f, 100f));
            if (!elements.ContainsKey("buffs"))
                EditorGhost("buffs", new Rect(16f, 204f, 192f, 52f));
            // Ghosts for hidden shortcuts take the slots after the visible ones. With two visible,
            // the first hidden one uses slot 2. The count passed is at least 1, so zero visible
            // shortcuts still gives a valid layout.
            var visible = ShortcutIds.Where(ShortcutVisible).ToArray();
            int slot = visible.Length;
            foreach (string shortcut in ShortcutIds)
            {
                string id = ShortcutElement(shortcut);
                if (elements.ContainsKey(id)) continue;
                Vector2 position = HudLayoutRules.ShortcutSlot(slot++, Mathf.Max(1, visible.Length),
                    width, ShortcutCell, 8f);
                EditorGhost(id, new Rect(position.x, position.y,
                    ShortcutCell, ShortcutCell));
            }
            // Spectators get no combat ghosts. The joystick ghost appears only on phones.
            if (!Data.spectator)
            {
                if (!Data.ShowPvpMode && elements.ContainsKey("mode"))
                    EditorGhost("mode", geometry["mode"]);
                if (!elements.ContainsKey("loot"))
                    EditorGhost("loot", new Rect(width - 72f, height - 88f, 60f, 60f));
                if (UiScale.Phone && !elements.ContainsKey("joystick"))
                    EditorGhost("joystick", JoystickSlot());
            }
        }
    }
}
