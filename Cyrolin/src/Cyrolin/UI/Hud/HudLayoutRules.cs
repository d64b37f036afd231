/*
 * Turns per-control layout data into HUD rects measured in stage units. Resolve takes each
 * control's default rect and its optional stored entry (x, y, scale), limits the scale with
 * ScaleRange and pulls the rect inside the viewport. If controls still overlap, it hands the
 * result to SeparateControls, which uses PlaceNearHome, TryFreePlace and the per-thread
 * CandidateGrid to find free cells near each control's home. Preset builds entries through a Fit
 * object: each step resolves a trial layout and keeps it only if Pairs and NoWorse show no overlap
 * got worse. Chrome sizes the editor's bar and inspector and places them by how much they cover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Cyrolin.UI.Hud
{
    // HUD placement rules in stage units: scale ranges that keep touch targets finger-sized,
    // clamping into the viewport, separating overlapping controls, the layout presets and the
    // editor chrome's bar and inspector.
    public static partial class HudLayoutRules
    {
        // Minimum finger target in real pixels.
        public const float TouchPixels = 48f;

        // The d-pad's touch size: its arrow zone, not its whole square.
        public const float DpadArm = 44f;

        // Clearance kept from the screen edge.
        public const float EdgeMargin = 12f;

        // Chat's normal width.
        public const float ChatWidth = 310f;

        /// <summary>
        /// Lowest scale any control may take. ScaleRange never sets its floor below this, unless
        /// the viewport ceiling is itself lower, in which case the ceiling wins.
        /// </summary>
        public const float MinElementScale = 0.5f;

        // Reserved ids keep their footprint as given: no scale, no clamp.
        public const string ReservedVersion = "client-version";
        /// <summary>
        /// Any id that starts with this prefix is reserved. The match is ordinal, so the culture
        /// never changes the result.
        /// </summary>
        public const string ReservedCutoutPrefix = "screen-cutout-";

        /// <summary>
        /// A null id counts as not reserved: the equality test fails and the null check stops
        /// StartsWith from being called.
        /// </summary>
        public static bool IsReserved(string id) { return id == ReservedVersion || (id != null && id.StartsWith(ReservedCutoutPrefix, StringComparison.Ordinal)); }

        // The HUD's canvas in screen pixels: the safe rect, widened past a side when every
        // cutout on that side sits in the middle band of the screen.
        public static Rect HudArea(Rect safe, Vector2 screen, Rect[] cutouts)
        {
            // The left edge goes to 0 only if the safe rect has a left inset and HoleOnly approves
            // the left side. A side with no cutouts keeps its inset, because HoleOnly returns
            // false when it finds none.
            float left = safe.xMin > 0 && HoleOnly(cutouts, screen, true) ? 0f : safe.xMin;
            // The right edge follows the same rule. Only the horizontal extent can grow; yMin and
            // yMax are always taken from the safe rect.
            float right = safe.xMax < screen.x && HoleOnly(cutouts, screen, false) ? screen.x : safe.xMax;
            return Rect.MinMaxRect(left, safe.yMin, right, safe.yMax);
        }

        // Cutouts inside the HUD area as obstacles in HUD units, padded by 2 units on each side.
        public const float CutoutBandLow = 0.4f;
        /// <summary>
        /// With CutoutBandLow, this bounds the middle band as fractions of screen height. On a
        /// 1080-pixel screen the band runs from 432 to 648, so a cutout from y 480 to 600 fits
        /// inside it.
        /// </summary>
        public const float CutoutBandHigh = 0.6f;
        /// <summary>
        /// Each obstacle is the cutout clipped to the HUD area, shifted so that x starts at the
        /// area's left edge and y is measured down from its top, then divided by scale. For
        /// example, with hudArea xMin 100 and yMax 1000, a cutout from x 100 to 200 and y 900 to
        /// 1000 at scale 2 becomes (-2, -2, 54, 54).
        /// </summary>
        public static Rect[] CutoutObstacles(Rect hudArea, Rect[] cutouts, float scale)
        {
            // An empty area or a zero or negative scale returns an empty array. This keeps the
            // division below from going by zero or flipping signs.
            if (cutouts == null || cutouts.Length == 0 || hudArea.width <= 0 || hudArea.height <= 0 || scale <= 0)
                return Array.Empty<Rect>();
            var list = new List<Rect>(cutouts.Length);
            foreach (var c in cutouts)
            {
                // Rects with no size, and cutouts that do not meet the HUD area, add nothing.
                if (c.width <= 0 || c.height <= 0 || !c.Overlaps(hudArea)) continue;
                // These four lines clip the cutout to its intersection with the HUD area in screen
                // pixels.
                float left = Mathf.Max(c.xMin, hudArea.xMin);
                float right = Mathf.Min(c.xMax, hudArea.xMax);
                float bottom = Mathf.Max(c.yMin, hudArea.yMin);
                float top = Mathf.Min(c.yMax, hudArea.yMax);
                // If the clipped intersection has no area (the cutout only touches the edge), it
                // is skipped.
                if (right <= left || top <= bottom) continue;
                // Because y runs upward in the input, the clipped top edge becomes the rect's top
                // in the flipped HUD frame. The -2 and +4 pad each side by 2 units.
                list.Add(new Rect((left - hudArea.xMin) / scale - 2f, (hudArea.yMax - top) / scale - 2f,
                    (right - left) / scale + 4f, (top - bottom) / scale + 4f));
            }
            // An empty list returns the shared empty array rather than a new one.
            return list.Count > 0 ? list.ToArray() : Array.Empty<Rect>();
        }
        /// <summary>
        /// Returns true only if the given side has at least one cutout with a size, and every such
        /// cutout lies fully inside the middle band. One cutout outside the band ends the search
        /// with false.
        /// </summary>
        static bool HoleOnly(Rect[] cutouts, Vector2 screen, bool leftSide)
        {
            bool any = false;
            // A null array returns false, so that side keeps its safe-area inset.
            if (cutouts == null) return false;
            foreach (var c in cutouts)
            {
                if (c.width <= 0 || c.height <= 0) continue;
                // The side is chosen by the cutout's center. A center exactly at half the screen
                // width counts as the right side.
                if (c.center.x < screen.x / 2f != leftSide) continue;
                if (c.yMin < screen.y * CutoutBandLow || c.yMax > screen.y * CutoutBandHigh) return false;
                any = true;
            }
            return any;
        }

        public const string TwoRowsPreset = "Two rows";
        /// <summary>
        /// The size SkillSize gives slot 3 and every higher slot.
        /// </summary>
        public const float OuterSkillSize = 64f;
        /// <summary>
        /// The edge length of every skill in TwoRows, before it is multiplied by the raise factor.
        /// </summary>
        public const float RowSkillSize = 72f;
        const string WindowRowId = "window-row";
        /// <summary>
        /// The touch target, in real pixels, used by Hotbar, Navigation and MapTools when
        /// UsesPcTouchPixels holds.
        /// </summary>
        public const float PcTouchPixels = 53f;

        // Shortcut slots in as many columns as fit between skill 5 and the right-hand tools;
        // when none fit, a centered row of up to four columns lower down.
        public static Vector2 ShortcutSlot(int index, int count, float width, float cell, float gap = 8f)
        {
            // Columns start 112 units right of center plus one gap, and end 160 units short of the
            // right edge minus one gap. For example, with width 1280 and gap 8, start is 760 and
            // right is 1112.
            float start = width / 2f + 112f + gap;
            float right = width - 160f - gap;
            // Adding one gap makes the last cell count without a trailing gap. With cell 48 and
            // gap 8: floor((1112 - 760 + 8) / 56) = 6 columns, capped at count.
            int columns = Mathf.Min(count, Mathf.FloorToInt((right - start + gap) / (cell + gap)));
            // If no column fits between the two limits, the slots move to a centered block 76
            // units down instead.
            if (columns <= 0)
            {
                // The fallback uses at most four columns. Slots past the first row wrap down by
                // one cell plus one gap.
                columns = Mathf.Min(4, count);
                return new Vector2((width - (columns * (cell + gap) - gap)) / 2f + index % columns * (cell + gap),
                    76f + index / columns * (cell + gap));
            }
            // The used columns are centered within the free span. For example, 3 slots of 48 with
            // gap 8 span 160 units, so slot 0 sits at 760 + (352 - 160) / 2 = 856, 16 units down.
            return new Vector2(start + (right - start - (columns * (cell + gap) - gap)) / 2f + index % columns * (cell + gap),
                16f + index / columns * (cell + gap));
        }

        // Older preset names map onto the current ones.
        public static string CanonicalPresetName(string name)
        {
            // Any name not listed, including a current name or null, is returned unchanged.
            switch (name)
            {
                case "Joystick": case "Tap to walk":
                    return "Thumb";
                case "D-pad":
                    return "Buttons";
                case "PC":
                    return "Keyboard";
                default:
                    return name;
            }
        }

        /// <summary>
        /// True only for an exact match with one of the six skill ids. A null id never matches.
        /// </summary>
        public static bool IsSkill(string id)
        {
            return Array.IndexOf(SkillIds, id) >= 0;
        }

        // Skills 0-2 shrink by 8 from 80; the outer skills share one size.
        public static float SkillSize(int slot)
        {
            // Slot 0 is 80, slot 1 is 72, slot 2 is 64, and every slot from 3 up is also 64.
            return slot >= 3 ? OuterSkillSize : 80 - slot * 8;
        }

        public static Rect SkillRect(int slot, float width, float height)
        {
            // The ring offsets are subtracted from the bottom-right corner. For example, on a 1280
            // by 720 view, slot 0 gives (1180, 540, 80, 80). The slot must be a valid index into
            // RingSkills.
            return new Rect(width - RingSkills[slot].x, height - RingSkills[slot].y, SkillSize(slot), SkillSize(slot));
        }

        public static bool PcHud { get { return !UiScale.Phone; } }

        /// <summary>
        /// The current preset names. CanonicalPresetName maps older names onto "Thumb", "Buttons"
        /// and "Keyboard" in this list.
        /// </summary>
        public static readonly string[] PresetNames = {"Thumb", "Buttons", "Keyboard", "Tap", "Left hand", "Two hands"};
        /// <summary>
        /// The combat controls that Hotbar lines up, in left-to-right order, and that the Tap
        /// preset zooms as one group.
        /// </summary>
        static readonly string[] CombatIds = {"skill0", "skill1", "skill2", "skill3", "skill4", "skill5", "hp-potion", "mp-potion", "swap", "target", "loot"};

        /// <summary>
        /// A skill's position in this array is its slot number, which SkillSize, SkillRect and
        /// TwoRows all index by.
        /// </summary>
        public static readonly string[] SkillIds = {"skill0", "skill1", "skill2", "skill3", "skill4", "skill5"};

        public static readonly string[] SkillKeyActions = {"skill_one", "skill_two", "skill_three", "skill_four", "skill_five", "skill_six"};

        // Skill offsets from the bottom-right corner.
        static readonly Vector2[] RingSkills = {new(100, 180), new(188, 174), new(272, 130), new(345, 92), new(320, 200), new(236, 263)};
        /// <summary>
        /// The two-row offsets from the bottom-right corner, one per skill slot. TwoRows multiplies
        /// them by the raise factor.
        /// </summary>
        static readonly Vector2[] RowSkills = {new(96, 178), new(174, 172), new(252, 166), new(216, 252), new(294, 246), new(330, 160)};
        /// <summary>
        /// These ids count as window buttons in IsWindowButton and have a finger target in
        /// TouchSize.
        /// </summary>
        static readonly string[] NavigationIds = {"open-chat", "quests", "pet", "minion"};

        // Combat controls may grow further than the rest.
        public static float MaxElementScale(string id)
        {
            // The joystick, mode, swap, target, loot, both potions and all six skills may reach
            // 2.5. Every other id stops at 1.8. TouchSize tests for the value 2.5 to recognise
            // this group.
            return id == "joystick" || id == "mode" || id == "swap" || id == "target" || id == "loot"
                || id == "hp-potion" || id == "mp-potion" || IsSkill(id) ? 2.5f : 1.8f;
        }
        /// <summary>
        /// Applies only the fixed per-id range. It does not apply the touch-size floor or the
        /// viewport ceiling that ScaleRange adds.
        /// </summary>
        public static float ClampElementScale(string id, float scale)
        { return Mathf.Clamp(scale, MinElementScale, MaxElementScale(id)); }

        // Skill percentages in the editor are relative to an 80-unit skill.
        public static float EditorPercentageFactor(string id, Rect defaultRect)
        {
            // For example, skill1 has a default width of 72, so its factor is 0.9 and scale 1
            // shows as 90 percent. Every non-skill id returns 1.
            return !IsSkill(id) ? 1f : defaultRect.width / 80f;
        }

        // The allowed scale range: the ceiling keeps the control inside the margins, the floor
        // keeps its touch size at TouchPixels real pixels.
        public static void ScaleRange(string id, Rect rect, float ppp, float width, float height, out float low, out float high, string movement = "dpad")
        {
            // The ceiling is the id's maximum scale, limited further so the rect fits inside the
            // viewport minus both margins on each axis. Max(1, ...) keeps the ratio positive on a
            // tiny viewport. For an 80-unit skill in 1280 by 720, the limits are 15.7 and 8.7, so
            // 2.5 stands.
            high = Mathf.Min(MaxElementScale(id), Mathf.Min(Mathf.Max(1, width - 2 * EdgeMargin) / rect.width, Mathf.Max(1, height - 2 * EdgeMargin) / rect.height));
            float size = TouchSize(id, rect, movement);
            // The floor is the scale at which size * scale * ppp reaches 48 real pixels, with ppp
            // kept at least 0.1. A display (size 0) gets MinElementScale. The floor is capped at
            // the ceiling so the range never inverts. Example: a d-pad at ppp 1 gets 48 / 44,
            // about 1.09; at ppp 2 it gets about 0.545.
            low = Mathf.Min(high, Mathf.Max(MinElementScale, size > 0 ? TouchPixels / (size * Mathf.Max(0.1f, ppp)) : MinElementScale));
        }

        // The side of a control's finger target at scale 1, or 0 for a display.
        public static float TouchSize(string id, Rect rect, string movement)
        {
            // A rect with no size has no touch target.
            if (rect.width <= 0 || rect.height <= 0) return 0f;
            // In d-pad mode the joystick measures only DpadArm, whatever its rect size. In any
            // other movement mode it uses the shorter side of its rect.
            if (id == "joystick") return movement == "dpad" ? DpadArm : Mathf.Min(rect.width, rect.height);
            // The joystick was handled above, so the 2.5 test here picks out mode and the combat
            // controls. The party, report, navigation and shortcut buttons are added by name.
            if (MaxElementScale(id) == 2.5f
                || id == "party-manage" || id == "report" || NavigationIds.Contains(id) || id.StartsWith("shortcut-")) return Mathf.Min(rect.width, rect.height);
            // Every other id is treated as a display. ScaleRange gives it the plain minimum scale,
            // and Raise does not count it.
            return 0f;
        }

        // Displays that are not controls.
        public static bool IsControl(string id) { return id != "bottom-exp" && id != "target-health" && id != "hud-notification" && !id.StartsWith("hud-invite-"); }

        // One pass, smallest control first: each overlapping or wrong-sided control moves to
        // the nearest free place. False when a control finds none.
        public static bool QuickSeparate(Dictionary<string, Rect> rects, Vector2 viewport, SideRule sides)
        {
            // Drawn leaves out bottom-exp and rects with no size, both as controls to move and as
            // obstacles.
            bool Drawn(KeyValuePair<string, Rect> p) { return p.Key != "bottom-exp" && p.Value.width > 0 && p.Value.height > 0; }
            // Reserved ids never move, but they still block others, because the obstacle list
            // below does not exclude them.
            string[] order = rects.Where(p => Drawn(p) && !IsReserved(p.Key)).OrderBy(p => p.Value.width * p.Value.height).Select(p => p.Key).ToArray();
            for (int i = 0; i < order.Length; i++)
            {
                string id = order[i];
                // Obstacles are rebuilt from the current dictionary for each control, so controls
                // moved earlier in the pass block later ones at their new places.
                Rect[] obstacles = rects.Where(p => p.Key != id && Drawn(p)).Select(p => p.Value).ToArray();
                // A control that overlaps nothing and passes the side rule stays where it is.
                // sides must not be null, since it is called directly.
                if (obstacles.All(r => !rects[id].Overlaps(r)) && sides.Allowed(id, rects[id])) continue;
                // Returning early leaves any controls already moved in this pass at their new
                // rects in the caller's dictionary.
                if (!TryFreePlace(rects[id], obstacles, viewport, out Rect placed, sides, id)) return false;
                rects[id] = placed;
            }
            // The result is checked again with HasOverlap, which ignores overlaps between two
            // reserved ids.
            return !HasOverlap(rects);
        }

        // Resolves stored entries (x, y, scale) against the default rects: scale is clamped to
        // its range, then the rect is clamped into the viewport. Ids without an entry keep
        // their default unless that default is the party panel or lies off screen. When
        // controls still overlap, they are separated and chat is widened again.
        public static Dictionary<string, Rect> Resolve(IReadOnlyDictionary<string, Rect> defaults, IReadOnlyDictionary<string, Vector3> entries, float ppp, float width, float height, string movement = "dpad",
            Func<Dictionary<string, Rect>, bool, Dictionary<string, Rect>> footprint = null)
        {
            // The result holds every key from defaults. Later code such as Fit.Beside and MoveMode
            // relies on this when it indexes the result by id.
            var rects = new Dictionary<string, Rect>();
            foreach (var pair in defaults)
            {
                var r = pair.Value;
                // Reserved ids are copied unchanged: no scale limit and no clamping.
                if (IsReserved(pair.Key)) { rects[pair.Key] = r; continue; }
                if (!entries.TryGetValue(pair.Key, out var entry))
                {
                    // With no stored entry, a default is kept as it is if it is bottom-exp, has no
                    // size, or (except for the party panel) lies fully inside the viewport.
                    if (pair.Key == "bottom-exp" || r.width <= 0 || r.height <= 0
                        || pair.Key != "party" && r.x >= 0 && r.y >= 0 && r.xMax <= width && r.yMax <= height)
                    { rects[pair.Key] = r; continue; }
                    // The party panel and any off-screen default are treated as an entry at the
                    // default position with scale 1, so the clamping below applies to them.
                    entry = new Vector3(r.x, r.y, 1f);
                }
                float scale = entry.z;
                if (r.width > 0 && r.height > 0)
                {
                    ScaleRange(pair.Key, r, ppp, width, height, out float low, out float high, movement);
                    // Only rects with a size get their scale clamped. Others keep the stored
                    // scale, which does not matter since their size stays zero.
                    scale = Mathf.Clamp(scale, low, high);
                }
                var rect = new Rect(entry.x, entry.y, r.width * scale, r.height * scale);
                // X is adjusted only when the scaled rect runs past an edge. It is then clamped
                // between the two margins. Example: width 1280, rect width 100, entry x 1250: xMax
                // is 1350, so x becomes 1168. A rect inside the view but closer than 12 units to
                // an edge is left alone.
                if (rect.xMin < 0 || rect.xMax > width)
                    rect.x = Mathf.Clamp(entry.x, EdgeMargin, Mathf.Max(EdgeMargin, width - rect.width - EdgeMargin));
                if (rect.yMin < 0 || rect.yMax > height)
                    rect.y = Mathf.Clamp(entry.y, EdgeMargin, Mathf.Max(EdgeMargin, height - rect.height - EdgeMargin));
                rects[pair.Key] = rect;
            }
            // footprint maps a rect dictionary to a new one. It is called with false to measure
            // and with true to produce the rects that are kept.
            if (footprint != null)
            {
                // Stored controls whose drawn footprint runs past the bottom are lifted back above it.
                var draft = footprint(rects, false);
                // ToArray takes a snapshot first, because entries in draft are changed inside the
                // loop.
                foreach (var pair in draft.ToArray())
                {
                    var rect = pair.Value;
                    // Only controls with a stored entry are lifted. A footprint reaching past the
                    // bottom from a default placement is left alone.
                    if (IsReserved(pair.Key) || pair.Key == "bottom-exp" || !entries.ContainsKey(pair.Key)
                        || rect.width <= 0 || rect.height <= 0 || rect.yMax <= height) continue;
                    // The control's bottom is moved up to one margin above the view's bottom edge,
                    // but never above the top margin.
                    rect.y = Mathf.Max(EdgeMargin, height - rect.height - EdgeMargin);
                    draft[pair.Key] = rect;
                }
                rects = footprint(draft, true);
            }
            // Without a footprint the resolved rects are checked as they are. With one, the
            // footprint of the current rects is checked.
            var measured = footprint == null ? rects : footprint(rects, false);
            // Separation runs only while some overlap remains.
            if (HasOverlap(measured))
            {
                rects = measured;
                // Chat's rect is captured before separation, because separation may move chat. If
                // there is no chat, preferredChat stays a zero rect and the widening is skipped.
                Rect preferredChat;
                rects.TryGetValue("chat", out preferredChat);
                // A null side rule lets controls cross screen halves freely during this
                // separation.
                SeparateControls(rects, width, height, null);
                if (footprint != null) rects = footprint(rects, true);
                // The target width scales ChatWidth by chat's height against its default height.
                // For example, a default height of 100 and a current height of 120 give 372.
                if (preferredChat.height > 0 && defaults.TryGetValue("chat", out var chatDefault))
                    WidenChat(rects, preferredChat, new Vector2(width, height), ChatWidth * preferredChat.height / chatDefault.height);
            }
            return rects;
        }

        /// <summary>
        /// True if any two drawn controls, other than bottom-exp, overlap. Overlaps between two
        /// reserved ids do not count. Rects that only touch along an edge do not count either.
        /// </summary>
        static bool HasOverlap(IReadOnlyDictionary<string, Rect> rects)
        {
            var ids = rects.Where(p => p.Key != "bottom-exp" && p.Value.width > 0 && p.Value.height > 0).Select(p => p.Key).ToArray();
            // Each id is compared only with ids after it, so every pair is tested once.
            return ids.Where((id, i) => ids.Skip(i + 1).Any(other => !(IsReserved(id) && IsReserved(other)) && rects[id].Overlaps(rects[other]))).Any();
        }

        // Placement order for the editor's unsaved controls.
        static int EditorGhostPriority(string id, Rect rect, string movement)
        {
            // Lower numbers are placed first. The party controls come first, then joystick and
            // chat, then other touch controls, then displays, and the quest box last.
            if (id == "party-manage" || id == "party") return 0;
            if (id == "joystick" || id == "chat") return 1;
            if (TouchSize(id, rect, movement) > 0) return 2;
            return id == "quest-box" ? 4 : 3;
        }

        // Places each unsaved editor control at the nearest place free of the layout's controls
        // and the given obstacles, first on its own side of the screen, then anywhere.
        internal static void PlaceEditorGhosts(Dictionary<string, Rect> layout, IReadOnlyList<(string id, Rect rect)> unsaved, IReadOnlyList<Rect> obstacles, float width, float height, string movement)
        {
            var viewport = new Vector2(width, height);
            // Within the same priority, larger controls are placed first.
            foreach (var (id, home) in unsaved.OrderBy(p => EditorGhostPriority(p.id, p.rect, movement)).ThenByDescending(p => p.rect.width * p.rect.height))
            {
                var rect = home;
                // Ghosts with no size are written as they are, without a search.
                if (rect.width > 0 && rect.height > 0)
                {
                    // The obstacles are rebuilt for each ghost from the layout, so ghosts placed
                    // earlier block later ones.
                    var placed = new List<Rect>(layout.Count + obstacles.Count);
                    foreach (var item in layout)
                        if ((IsControl(item.Key) || item.Key == "target-health") && item.Value.width > 0 && item.Value.height > 0) placed.Add(item.Value);
                    for (int i = 0; i < obstacles.Count; i++)
                        if (obstacles[i].width > 0 && obstacles[i].height > 0) placed.Add(obstacles[i]);
                    var occupied = placed.ToArray();
                    // The search first tries to keep the ghost on its own side of the screen, then
                    // tries without that limit. If both fail, the ghost stays at its home rect
                    // even though it overlaps.
                    if (!TryFreePlace(rect, occupied, viewport, out var free) && !TryFreePlace(rect, occupied, viewport, out free, null, null, false)) free = rect;
                    rect = free;
                }
                layout[id] = rect;
            }
        }

        // Widens chat toward its normal width in a free horizontal span, staying on its own
        // side of the screen and as near its home as possible.
        static void WidenChat(Dictionary<string, Rect> rects, Rect home, Vector2 viewport, float normalWidth)
        {
            // Expects a "chat" key. Resolve only calls this after finding a chat rect with height.
            var chat = rects["chat"];
            // The target width never exceeds the viewport minus both margins.
            float maxWidth = Mathf.Min(normalWidth, viewport.x - 2 * EdgeMargin);
            // If chat is already at least as wide as the target, nothing changes.
            if (chat.width >= maxWidth) return;
            var others = rects.Where(p => p.Key != "chat" && p.Key != "bottom-exp" && p.Value.width > 0 && p.Value.height > 0).Select(p => p.Value).ToArray();
            // maxY is the lowest top at which chat still fits above the bottom margin.
            float maxY = Mathf.Max(EdgeMargin, viewport.y - chat.height - EdgeMargin);
            // Candidate tops are: 2 units above or below each other rect, chat's home and current
            // y, both margins, and the vertical center. All are clamped and duplicates removed.
            var ys = others.SelectMany(r => new[] { r.yMin - chat.height - 2f, r.yMax + 2f })
                .Concat(new[] { home.y, chat.y, EdgeMargin, maxY, viewport.y / 2f - chat.height / 2f })
                .Select(y => Mathf.Clamp(y, EdgeMargin, maxY)).Distinct();
            // best starts as the current chat rect. If no span widens chat, chat is left
            // unchanged.
            Rect best = chat; float distance = float.MaxValue;
            foreach (float y in ys)
            {
                void Span(float left, float right)
                {
                    // A span can offer no more than the target width and its own length.
                    float width = Mathf.Min(maxWidth, right - left);
                    // If home lies wholly in the left half, the width is capped so the rect can
                    // still center at or left of the middle. For example, with view 1280 and left
                    // 500, the cap is 280.
                    if (home.xMax <= viewport.x / 2f) width = Mathf.Min(width, 2f * (viewport.x / 2f - left));
                    if (home.xMin >= viewport.x / 2f) width = Mathf.Min(width, 2f * (right - viewport.x / 2f));
                    // A span must make chat wider than it is now, and must not be narrower than
                    // the best found so far.
                    if (width <= chat.width || width < best.width - 0.01f) return;
                    float minX = left, maxX = right - width;
                    // For a home in the left half, the right limit keeps the new rect's center at
                    // or left of the middle. The next line does the same for the right half.
                    if (home.xMax <= viewport.x / 2f) maxX = Mathf.Min(maxX, viewport.x / 2f - width / 2f);
                    if (home.xMin >= viewport.x / 2f) minX = Mathf.Max(minX, viewport.x / 2f - width / 2f);
                    // If the limits cross, this span cannot hold the width on chat's side of the
                    // screen.
                    if (minX > maxX) return;
                    // The x nearest home.x inside the limits is taken, so chat moves as little as
                    // possible.
                    var candidate = new Rect(Mathf.Clamp(home.x, minX, maxX), y, width, chat.height);
                    // SameSide also checks the vertical halves, which the width limits above do
                    // not cover.
                    if (!SameSide(home, candidate, viewport)) return;
                    float d = (candidate.position - home.position).sqrMagnitude;
                    // A span clearly wider than the best wins outright. Otherwise the one nearer
                    // home wins.
                    if (width > best.width + 0.01f || d < distance) { best = candidate; distance = d; }
                }
                // The sweep runs left to right across the row, opening a span before each rect
                // that meets it.
                float cursor = EdgeMargin;
                // These are the rects whose height, padded by 2, meets chat's band at this y.
                foreach (var r in others.Where(r => y < r.yMax + 2f && y + chat.height + 2f > r.yMin).OrderBy(r => r.xMin))
                {
                    // The span ends 2 units before the next rect, and never past the right margin.
                    Span(cursor, Mathf.Min(viewport.x - EdgeMargin, r.xMin - 2f));
                    // Max keeps the cursor from moving back when rects overlap each other.
                    cursor = Mathf.Max(cursor, r.xMax + 2f);
                }
                // The last span runs from after the final rect to the right margin.
                Span(cursor, viewport.x - EdgeMargin);
            }
            rects["chat"] = best;
        }

        // True when the controls' total area exceeds the area available to them, so some
        // overlap is unavoidable.
        public static bool MustOverlap(IReadOnlyDictionary<string, Rect> rects, float width, float height)
        {
            // The available area starts as the viewport. It grows to include rects lying outside
            // it, and the extent each rect needs from a margin (EdgeMargin plus its size).
            double area = 0, minX = 0, minY = 0, maxX = width, maxY = height;
            foreach (var p in rects)
            {
                var r = p.Value;
                if (p.Key == "bottom-exp" || r.width <= 0 || r.height <= 0) continue;
                // Areas are summed in double precision. Overlapping controls add their shared area
                // twice.
                area += (double)r.width * r.height;
                minX = Math.Min(minX, r.xMin); minY = Math.Min(minY, r.yMin);
                maxX = Math.Max(maxX, Math.Max(r.xMax, EdgeMargin + r.width));
                maxY = Math.Max(maxY, Math.Max(r.yMax, EdgeMargin + r.height));
            }
            // The 0.1 percent and one-unit slack keep rounding from reporting a forced overlap.
            // For example, two 60 by 100 rects in a 100 by 100 view give an area of 12000 against
            // 100 * 112, so the result is true.
            return area > (maxX - minX) * (maxY - minY) * 1.001 + 1;
        }

        /// <summary>
        /// True for the navigation ids and any id starting with "shortcut-", compared ordinally.
        /// </summary>
        public static bool IsWindowButton(string id) { return NavigationIds.Contains(id) || id.StartsWith("shortcut-", StringComparison.Ordinal); }
        /// <summary>
        /// The order used by Navigation's keyboard row. The first id present goes at the right end,
        /// and each next one goes to its left.
        /// </summary>
        static readonly string[] PcWindowOrder = {"shortcut-OpenBag", "minion", "pet", "quests", "open-chat"};

        // Places the status, target and quest displays first, then the rest by size, each
        // near its home; then repeats moves that bring a control closer to home.
        internal static void SeparateControls(Dictionary<string, Rect> rects, float width, float height, SideRule sides)
        {
            // Controls are referred to by their position in names. homes is built from Values,
            // which a Dictionary enumerates in the same order as Keys.
            string[] names = rects.Keys.ToArray();
            var index = new Dictionary<string, int>();
            for (int i = 0; i < names.Length; i++) index[names[i]] = i;
            // Pinned controls are never displaced by another control's plan. Ruled controls must
            // pass the side rule, which covers every non-reserved id when a rule is given.
            var state = new PlacementState
            {
                names = names, homes = rects.Values.ToArray(),
                pinned = names.Select(b => b == "menu-status" || b == "target-health" || b == "quest" || IsReserved(b)).ToArray(),
                ruled = names.Select(b => sides != null && !IsReserved(b)).ToArray(), sides = sides,
                viewport = new Vector2(width, height),
            };
            // A ruled id with no entry in the rule's homes gets a zero rect as its side home.
            state.sideHomes = names.Select((b, n) => state.ruled[n] && sides.homes.TryGetValue(b, out var rule) ? rule : default).ToArray();
            // Reserved rects with a size are placed first at their homes, so they act as fixed
            // obstacles.
            for (int i = 0; i < names.Length; i++)
                if (IsReserved(names[i]) && state.homes[i].width > 0 && state.homes[i].height > 0) state.placed[i] = state.homes[i];
            // Order of placement: menu-status, then target-health, then quest, then the rest with
            // larger areas first. Ids are compared ordinally as the last key so the order never
            // depends on dictionary order. bottom-exp, reserved ids and empty rects are never
            // placed, so they keep their rects.
            int[] ids = rects.Where(p => p.Key != "bottom-exp" && !IsReserved(p.Key) && p.Value.width > 0 && p.Value.height > 0)
                .OrderBy(p => p.Key == "menu-status" ? 0 : p.Key == "target-health" ? 1 : p.Key == "quest" ? 2 : 3)
                .ThenByDescending(p => p.Value.width * p.Value.height).ThenBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => index[p.Key]).ToArray();
            // Each control gets a fresh budget of 4096 plan attempts. If placement fails, the
            // control is set at its home even though it overlaps.
            foreach (int id in ids) { state.remaining = 4096; if (!PlaceNearHome(id, state, new int[0])) state.placed[id] = state.homes[id]; }
            // Refinement runs at most one pass per control, and stops early after a pass in which
            // nothing moved.
            for (int pass = 0; pass < ids.Length; pass++)
            {
                bool moved = false;
                foreach (int id in ids)
                {
                    // Obstacles are every other placed rect, reserved ones included, as they stand
                    // now.
                    var obstacles = state.placed.Where(p => p.Key != id).Select(p => p.Value).ToArray();
                    if (!TryFreePlace(state.homes[id], obstacles, state.viewport, out Rect candidate, state.sides, names[id])) continue;
                    // This is the squared distance of the current place from home.
                    float oldCenter = (state.placed[id].position - state.homes[id].position).sqrMagnitude;
                    // A control that overlaps nothing keeps its place unless the free spot is
                    // nearer home. The 0.01 slack stops it from switching between equally distant
                    // spots.
                    if (obstacles.All(r => !state.placed[id].Overlaps(r)) && (candidate.position - state.homes[id].position).sqrMagnitude >= oldCenter - 0.01f) continue;
                    state.placed[id] = candidate; moved = true;
                }
                if (!moved) break;
            }
            foreach (var p in state.placed) rects[names[p.Key]] = p.Value;
        }

        // Places a control at home, else at the nearest free cell; else tries up to 32 cells
        // that displace movable controls and re-places those, largest first, to a depth of
        // four and within the remaining budget.
        static bool PlaceNearHome(int id, PlacementState state, int[] parents)
        {
            // Home is tried first, before any search.
            Rect preferred = state.homes[id];
            var placed = state.placed;
            bool ruled = state.ruled[id];
            // The grid holds every placed rect, keyed by control index, so Nearest32 can report
            // which controls a cell would displace.
            var grid = CandidateGrid.Load(placed);
            // Home is taken if it is free and, for a ruled control, on its side.
            if ((!ruled || Allowed(state, id, preferred)) && grid.Fits(preferred)) { placed[id] = preferred; return true; }
            // The side limits passed to Fill apply only to ruled controls. Others get a zero side
            // rect and no shift.
            grid.Fill(preferred, state.viewport, ruled, state.sideHomes[id], ruled ? state.sides.viewport : default, ruled ? state.sides.top : 0f);
            if (grid.Nearest(preferred, out Rect c1)) { placed[id] = c1; return true; }
            // Displacement stops at a chain depth of four or when the shared budget runs out.
            if (parents.Length >= 4 || state.remaining <= 0) return false;
            // path is the chain of controls being placed. Excluding it keeps a chain from
            // displacing one of its own ancestors.
            var path = new int[parents.Length + 1];
            parents.CopyTo(path, 0);
            path[parents.Length] = id;
            // Nearest32 returns new arrays, so the recursive calls below can reload the shared
            // per-thread grid without corrupting this loop.
            foreach (var plan in grid.Nearest32(preferred, k => !state.pinned[k] && Array.IndexOf(path, k) < 0))
            {
                // Every plan tried anywhere in the recursion uses up the same budget.
                if (--state.remaining < 0) break;
                // Each plan works on a copy, so a failed attempt can be thrown away. placed keeps
                // the state from entry.
                state.placed = new Dictionary<int, Rect>(placed);
                var ids = plan.ids;
                foreach (int k in ids) state.placed.Remove(k);
                // The displaced controls are removed and this control takes the cell. They must
                // then find new places.
                state.placed[id] = plan.rect;
                // Largest displaced control first.
                for (int i = 1; i < ids.Length; i++)
                    for (int j = i; j > 0 && state.homes[ids[j - 1]].width * state.homes[ids[j - 1]].height < state.homes[ids[j]].width * state.homes[ids[j]].height; j--)
                        (ids[j - 1], ids[j]) = (ids[j], ids[j - 1]);
                // The plan succeeds only if every displaced control finds a place, whether by fit,
                // nearest cell or its own nested plan.
                bool ok = true;
                foreach (int other in ids) if (!PlaceNearHome(other, state, path)) { ok = false; break; }
                if (ok) return true;
            }
            // If no plan succeeds, the placements from entry are restored.
            state.placed = placed;
            return false;
        }

        static bool Allowed(PlacementState state, int id, Rect rect)
        {
            // Adding top moves the rect into the side rule's frame before comparing it with the
            // side home in the rule's viewport.
            rect.y += state.sides.top;
            return SameSide(state.sideHomes[id], rect, state.sides.viewport);
        }

        // The nearest free place for a rect among occupied ones, within the viewport.
        internal static bool TryFreePlace(Rect preferred, Rect[] occupied, Vector2 viewport, out Rect placed, SideRule sides = null, string id = null, bool sameSide = true)
        {
            // placed starts as preferred, so a false result hands back the preferred rect
            // unchanged.
            placed = preferred;
            // A side rule applies only if one is given and the id is not reserved. A null id
            // counts as not reserved.
            bool ruled = sides != null && !IsReserved(id);
            // If preferred already fits the side rule and overlaps nothing, it is returned without
            // building the grid.
            if (Fits(preferred, occupied, sides, id)) return true;
            var grid = CandidateGrid.Load(occupied);
            // If sameSide is false, the grid drops the screen-half limit taken from preferred. The
            // side rule still applies when ruled.
            grid.Fill(preferred, viewport, ruled, ruled ? sides.homes[id] : default, ruled ? sides.viewport : default, ruled ? sides.top : 0f, sameSide);
            return grid.Nearest(preferred, out placed);
        }

        static bool Fits(Rect rect, Rect[] occupied, SideRule sides, string id)
        {
            // The side rule is checked before the overlap loop. SideRule.Allowed passes reserved
            // ids without a check.
            if (sides != null && !sides.Allowed(id, rect)) return false;
            foreach (var other in occupied)
                if (rect.Overlaps(other)) return false;
            return true;
        }

        // A candidate may not cross to the other half of the screen than a home lying wholly
        // in one half.
        internal static bool SameSide(Rect home, Rect candidate, Vector2 viewport)
        {
            // On each axis, a home lying wholly in one half forces the candidate's center into
            // that half. A home straddling the middle sets no limit on that axis. A center exactly
            // on the middle passes both tests. Example: with view 1280 and home x from 100 to 300,
            // the candidate's center must be at or left of 640.
            return (home.xMax > viewport.x / 2f || candidate.center.x <= viewport.x / 2f)
                && (home.xMin < viewport.x / 2f || candidate.center.x >= viewport.x / 2f)
                && (home.yMax > viewport.y / 2f || candidate.center.y <= viewport.y / 2f)
                && (home.yMin < viewport.y / 2f || candidate.center.y >= viewport.y / 2f);
        }

        internal static bool UsesPcTouchPixels(string preset)
        {
            // Only the canonical "Keyboard" name qualifies, and only when UiScale.Phone is false.
            return preset == "Keyboard" && !UiScale.Phone;
        }

        // Builds a preset's entries: raise everything to finger size, then apply the preset's
        // arrangement, navigation and, for keyboard on a desktop, the map tools.
        public static Dictionary<string, Vector3> Preset(string name, IReadOnlyDictionary<string, Rect> defaults, string movement, float width, float height, float ppp, Rect keepClear = default)
        {
            // Older names are mapped first, so every later check sees only current names.
            name = CanonicalPresetName(name);
            var fit = new Fit { defaults = defaults, movement = movement, width = width, height = height, ppp = ppp };
            // Raise runs first, filling entries and rects, so every later step builds on the
            // raised layout.
            fit.Raise();
            // The corners are in stage units with y growing downward, so height is the bottom
            // edge.
            var bottomRight = new Vector2(width, height);
            var bottomLeft = new Vector2(0f, height);
            switch (name)
            {
                case "Buttons":
                    // Buttons enlarges the joystick about the bottom-left corner toward 1.15 times
                    // the raise factor.
                    fit.Zoom(new[] {"joystick"}, bottomLeft, 1.15f);
                    break;
                case "Keyboard":
                    // Keyboard shrinks the joystick toward 0.8 times the raise factor, then lines
                    // the combat controls up in a hotbar.
                    fit.Zoom(new[] {"joystick"}, bottomLeft, 0.8f);
                    fit.Hotbar(UsesPcTouchPixels(name));
                    break;
                case "Tap":
                    // Tap zooms the combat group only when there is no skill5 default. Chat is
                    // then forced beside the joystick without an overlap check.
                    if (!defaults.ContainsKey(SkillIds[5])) fit.Zoom(CombatIds, bottomRight, 1.15f);
                    fit.Beside("chat", "joystick", 8f, bottomLeft, true);
                    break;
                case "Two hands":
                    // Two hands lines the potions and swap up in a row to the right of the
                    // joystick.
                    fit.Row(new[] {"hp-potion", "mp-potion", "swap"}, "joystick", EdgeMargin, bottomLeft);
                    break;
                case TwoRowsPreset:
                    fit.TwoRows();
                    break;
            }
            // Thumb, Left hand and unknown names skip the switch, so they get only the raise,
            // navigation and, for Left hand, the mirror.
            bool pcTouch = UsesPcTouchPixels(name);
            // Keyboard on a desktop uses the larger touch size for window buttons and lines them
            // up, while other presets only grow them.
            fit.Navigation(name == "Keyboard", pcTouch ? PcTouchPixels : TouchPixels, pcTouch, keepClear);
            if (pcTouch) fit.MapTools();
            // The mirror runs last, so every earlier placement, navigation included, is flipped.
            if (name == "Left hand") fit.Mirror();
            // Entries equal to the default are dropped, so only real changes are returned.
            fit.RemoveDefaults();
            return fit.entries;
        }

        // Overlap area of each overlapping control pair, keyed "a/b" in ordinal order; a
        // one-unit touch does not count.
        public static Dictionary<string, float> Pairs(IReadOnlyDictionary<string, Rect> rects)
        {
            // Displays are left out. Sorting ordinally makes each key name the lower id first.
            var ids = rects.Keys.Where(IsControl).OrderBy(id => id, StringComparer.Ordinal).ToList();
            var pairs = new Dictionary<string, float>();
            for (int i = 0; i < ids.Count; i++)
                for (int j = i + 1; j < ids.Count; j++)
                {
                    var a = rects[ids[i]];
                    var b = rects[ids[j]];
                    // Shrinking a by one unit on each side means overlaps no more than one unit
                    // deep are ignored. For example, a from x 0 to 100 and b from x 99 do not
                    // pair. A counted pair stores the full overlap area from Cover.
                    if (a.width > 0 && a.height > 0 && b.width > 0 && b.height > 0
                        && Rect.MinMaxRect(a.xMin + 1, a.yMin + 1, a.xMax - 1, a.yMax - 1).Overlaps(b))
                        pairs[ids[i] + "/" + ids[j]] = Cover(a, b);
                }
            return pairs;
        }

        // No new overlapping pair, and none grown by more than one unit of area.
        public static bool NoWorse(IReadOnlyDictionary<string, float> after, IReadOnlyDictionary<string, float> before)
        {
            // A pair missing from after is fine. A pair that is new, or whose area grew by more
            // than one unit, fails. An empty after always passes.
            return after.All(p => before.TryGetValue(p.Key, out var old) && p.Value <= old + 1f);
        }

        public sealed class SideRule
        {
            /// <summary>
            /// Each control's home rect in the rule's frame. Allowed indexes this by id.
            /// </summary>
            public Dictionary<string, Rect> homes;
            /// <summary>
            /// The offset added to a rect's y to bring it into the rule's frame.
            /// </summary>
            public float top;
            /// <summary>
            /// The viewport whose halves SameSide uses for this rule.
            /// </summary>
            public Vector2 viewport;
            public bool Allowed(string id, Rect rect)
            {
                if (IsReserved(id)) return true;
                rect.y += top;
                return SameSide(homes[id], rect, viewport);
            }
        }

        sealed class PlacementState
        {
            /// <summary>
            /// names and homes are parallel by control index. placed is keyed by the same index.
            /// </summary>
            public string[] names;
            public Rect[] homes;
            /// <summary>
            /// pinned marks controls that no plan may displace. ruled marks those bound by the side
            /// rule.
            /// </summary>
            public bool[] pinned, ruled;
            /// <summary>
            /// For each control, its home rect in the side rule's frame, or a zero rect when no
            /// rule applies.
            /// </summary>
            public Rect[] sideHomes;
            public SideRule sides;
            public Vector2 viewport;
            /// <summary>
            /// The budget of plans left for the current top-level placement. Nested calls share it.
            /// </summary>
            public int remaining;
            /// <summary>
            /// Rects placed so far, keyed by control index. PlaceNearHome swaps in copies and
            /// restores them.
            /// </summary>
            public Dictionary<int, Rect> placed = new();
        }

        // Candidate positions for one rect: every edge-aligned x and y against the occupied
        // rects, with per-column bit masks of the rows each occupied rect blocks. Buffers are
        // reused per thread.
        sealed class CandidateGrid
        {
            /// <summary>
            /// There is one grid per thread, and every Load overwrites it. A caller must finish
            /// with the results of Fill, Nearest or Nearest32 before any other Load on that thread.
            /// </summary>
            [ThreadStatic] static CandidateGrid shared;
            /// <summary>
            /// xs and ys hold the candidate positions. left, right, top and bottom hold the edges
            /// of each occupied rect.
            /// </summary>
            float[] xs = new float[0], ys = new float[0], left = new float[0], right = new float[0], top = new float[0], bottom = new float[0];
            /// <summary>
            /// The control index of each occupied rect, or -1 for a rect loaded from a plain array.
            /// </summary>
            int[] keys = new int[0];
            /// <summary>
            /// A generation counter that marks column caches as stale when a new Fill runs.
            /// </summary>
            int fill;
            float width;
            /// <summary>
            /// The number of 64-bit words needed to hold one bit per candidate row.
            /// </summary>
            int words;
            int nx, ny;
            bool[] mobile = new bool[0];
            /// <summary>
            /// d32 and cell hold the sorted 32 best distances and their cells. The 33rd slot lets
            /// the insertion shift write one step past the end.
            /// </summary>
            readonly float[] d32 = new float[33];
            readonly int[] cell = new int[33];
            bool[] okX = new bool[0];
            /// <summary>
            /// okY marks rows the side limits allow. rows, blocked and crowded are row masks per
            /// rect or per column, each words long.
            /// </summary>
            ulong[] okY = new ulong[0], rows = new ulong[0], blocked = new ulong[0], crowded = new ulong[0];
            /// <summary>
            /// near lists the occupied rects close to each column. nearCount gives how many there
            /// are.
            /// </summary>
            int[] near = new int[0], nearCount = new int[0];
            int[] stamp = new int[0];
            /// <summary>
            /// seenValue, seenStamp and seenFill form a reusable hash set that Edges uses to remove
            /// duplicate positions.
            /// </summary>
            float[] seenValue = new float[0];
            float[] raw = new float[0];
            int[] seenStamp = new int[0];
            int seenFill;
            int count;
            /// <summary>
            /// Multiplying an isolated lowest set bit by this constant and keeping the top six bits
            /// gives an index into the table below, which returns that bit's position.
            /// </summary>
            const ulong DeBruijnStep = 285870213051386505UL;
            static readonly int[] DeBruijn = { 0, 1, 48, 2, 57, 49, 28, 3, 61, 58, 50, 42, 38, 29, 17,
                4, 62, 55, 59, 36, 53, 51, 43, 22, 45, 39, 33, 30, 24, 18, 12, 5, 63, 47, 56, 27,
                60, 41, 37, 16, 54, 35, 52, 21, 44, 32, 23, 11, 46, 26, 40, 15, 34, 20, 31, 10,
                25, 14, 19, 9, 13, 8, 7, 6 };

            public static CandidateGrid Load(Dictionary<int, Rect> placed)
            {
                // Keys are control indices, so Nearest32 can name the controls a cell would
                // displace.
                var grid = Start(placed.Count);
                foreach (var p in placed) grid.Add(p.Key, p.Value);
                return grid;
            }
            public static CandidateGrid Load(Rect[] occupied)
            {
                var grid = Start(occupied.Length);
                // Plain rects get the key -1, since no control index belongs to them.
                foreach (var r in occupied) grid.Add(-1, r);
                return grid;
            }
            static CandidateGrid Start(int capacity)
            {
                // The shared grid is created on first use on each thread and reused after that.
                var grid = shared ??= new CandidateGrid();
                // Only the count is reset. Old entries past the new count stay in the arrays but
                // are never read.
                grid.count = 0; Grow(ref grid.keys, capacity); Grow(ref grid.left, capacity);
                Grow(ref grid.right, capacity); Grow(ref grid.top, capacity); Grow(ref grid.bottom, capacity);
                return grid;
            }
            /// <summary>
            /// Appends one occupied rect. Start must already have grown the arrays to the needed
            /// capacity.
            /// </summary>
            void Add(int key, Rect r)
            { keys[count] = key; left[count] = r.xMin; right[count] = r.xMax; top[count] = r.yMin; bottom[count++] = r.yMax; }
            public bool Fits(Rect rect)
            {
                float left = rect.xMin, right = rect.xMax, top = rect.yMin, bottom = rect.yMax;
                // Uses the same strict test as Rect.Overlaps, so touching edges count as free.
                for (int i = 0; i < count; i++) if (this.right[i] > left && this.left[i] < right && this.bottom[i] > top && this.top[i] < bottom) return false;
                return true;
            }
            /// <summary>
            /// The new array is at least double the old length. It starts empty and keeps none of
            /// the old contents.
            /// </summary>
            static void Grow<T>(ref T[] array, int size) { if (array.Length < size) array = new T[Math.Max(size, array.Length * 2)]; }
            public void Fill(Rect rect, Vector2 viewport, bool rule, Rect side, Vector2 full, float shift, bool sameSide = true)
            {
                // Candidate columns and rows are worked out for the rect's size and its own
                // position.
                width = rect.width;
                float height = rect.height;
                Grow(ref xs, 2 * count + 4); Grow(ref ys, 2 * count + 4);
                nx = Edges(xs, rect.x, width, viewport.x, left, right);
                ny = Edges(ys, rect.y, height, viewport.y, top, bottom);
                // One bit per candidate row, rounded up to whole 64-bit words.
                words = (ny + 63) / 64;
                // halfX and halfY split the placement viewport. sideX and sideY split the side
                // rule's viewport.
                float halfX = viewport.x / 2f, halfY = viewport.y / 2f, sideX = full.x / 2f, sideY = full.y / 2f;
                // These flags apply SameSide with the rect itself as the home. With sameSide
                // false, any half is allowed.
                bool leftOk = !sameSide || rect.xMax > halfX, rightOk = !sameSide || rect.xMin < halfX;
                bool down = !sameSide || rect.yMax > halfY, up = !sameSide || rect.yMin < halfY;
                // The same flags, taken from the side home in the rule's frame.
                bool sideLeft = side.xMax > sideX, sideRight = side.xMin < sideX, sideDown = side.yMax > sideY, sideUp = side.yMin < sideY;
                Grow(ref okX, nx);
                Grow(ref okY, words);
                // A column is allowed if the candidate's center at that x passes both the own-half
                // test and, when ruled, the side-home test.
                for (int i = 0; i < nx; i++) { float x = xs[i] + width / 2; okX[i] = (leftOk || x <= halfX) && (rightOk || x >= halfX) && (!rule || ((sideLeft || x <= sideX) && (sideRight || x >= sideX))); }
                for (int k = 0; k < words; k++) okY[k] = 0;
                for (int i = 0; i < ny; i++)
                {
                    // shifted moves the center into the rule's frame by adding the shift, as
                    // SideRule.Allowed does.
                    float middle = ys[i] + height / 2, shifted = ys[i] + shift + height / 2;
                    if ((down || middle <= halfY) && (up || middle >= halfY) && (!rule || ((sideDown || shifted <= sideY) && (sideUp || shifted >= sideY))))
                        okY[i >> 6] |= 1UL << i;
                }
                // For each occupied rect, this marks the allowed rows whose vertical span, padded
                // by 2, meets that rect. Rows that are not allowed are never marked.
                Grow(ref rows, count * words);
                for (int i = 0; i < count; i++)
                {
                    int at = i * words;
                    for (int word = 0; word < words; word++)
                    {
                        ulong bits = 0;
                        for (ulong ok = okY[word]; ok != 0; ok &= ok - 1)
                        { int bit = DeBruijn[(int)((((ulong)ok & (ulong)-(long)ok) * DeBruijnStep) >> 58)]; float y = ys[word * 64 + bit]; if (y + height + 2f > top[i] && bottom[i] + 2f > y) bits |= 1UL << bit; }
                        rows[at + word] = bits;
                    }
                }
                Grow(ref near, nx * count);
                Grow(ref nearCount, nx);
                Grow(ref blocked, nx * words);
                Grow(ref crowded, nx * words);
                Grow(ref stamp, nx);
                // Raising the generation marks every column cache as stale without clearing it.
                // When the counter wraps, the stamps are cleared once.
                if (++fill == int.MaxValue) { fill = 1; Array.Clear(stamp, 0, stamp.Length); }
            }
            // Distinct candidate positions on one axis: beside each occupied rect with a 2-unit
            // gap, the own position, both margins and the center, clamped into the margins.
            int Edges(float[] edges, float own, float size, float view, float[] low, float[] high)
            {
                // bottom is the largest start position that keeps the rect inside the far margin.
                float bottom = Mathf.Max(EdgeMargin, view - size - EdgeMargin);
                int raws = 0, count = 0;
                Grow(ref raw, 2 * this.count + 4);
                // For each occupied rect, two candidates: one ending 2 units before it and one
                // starting 2 units after it.
                for (int i = 0; i < this.count; i++) { raw[raws++] = low[i] - size - 2f; raw[raws++] = high[i] + 2f; }
                raw[raws++] = own;
                raw[raws++] = EdgeMargin;
                raw[raws++] = bottom;
                raw[raws++] = view / 2 - size / 2;
                // The hash capacity is a power of two at least four times the number of entries,
                // and never below 64. This keeps probe chains short.
                int capacity = 64;
                while (capacity < 4 * raws) capacity *= 2;
                // The arrays are reallocated only when the needed capacity changes. Otherwise a
                // new generation reuses them.
                if (seenValue.Length != capacity) { seenValue = new float[capacity]; seenStamp = new int[capacity]; seenFill = 0; }
                if (++seenFill == int.MaxValue) { seenFill = 1; Array.Clear(seenStamp, 0, capacity); }
                for (int i = 0; i < raws; i++)
                {
                    float x = raw[i];
                    // Each candidate is clamped between the near margin and bottom before
                    // duplicates are removed.
                    x = x < EdgeMargin ? EdgeMargin : x > bottom ? bottom : x;
                    // The value is scaled by 16 and truncated, hashed by multiplication and
                    // shifted, then masked to the capacity.
                    int j = unchecked((int)(x * 16f) * -1640531535) >> 8 & capacity - 1;
                    while (seenStamp[j] == seenFill && (seenValue[j] != x && (x == x || seenValue[j] == seenValue[j]))) j = j + 1 & capacity - 1;
                    // A new value is added in the order first seen. The list is not sorted.
                    if (seenStamp[j] != seenFill) { seenStamp[j] = seenFill; seenValue[j] = x; edges[count++] = x; }
                }
                return count;
            }
            // Once per fill, a column's horizontally near rects and the rows they block: rows
            // blocked by any of them, and rows blocked by four or more.
            void Column(int i)
            {
                // Each column is computed at most once per Fill.
                if (stamp[i] == fill) return;
                stamp[i] = fill;
                int a = 0, at = i * count;
                float left = xs[i], right = xs[i] + width;
                for (int j = 0; j < count; j++)
                    if (right + 2f > this.left[j] && this.right[j] + 2f > left) near[at + a++] = j;
                nearCount[i] = a;
                for (int wd = 0; wd < words; wd++)
                {
                    ulong one = 0, two = 0, three = 0, four = 0;
                    for (int k = 0; k < a; k++)
                    {
                        ulong r = rows[near[at + k] * words + wd];
                        // Bit-sliced counting: a row's bit reaches four only once four near rects
                        // block it. For example, four masks that all set bit 5 leave bit 5 set in
                        // four.
                        four |= three & r; three |= two & r; two |= one & r; one |= r;
                    }
                    // blocked has rows blocked by any near rect. crowded has rows blocked by four
                    // or more.
                    blocked[i * words + wd] = one; crowded[i * words + wd] = four;
                }
            }
            /// <summary>
            /// The horizontal part alone is a lower bound on the distance to any cell in the
            /// column, which lets whole columns be skipped.
            /// </summary>
            float ColumnDistance(int col, Vector2 from) { float dx = xs[col] - from.x; return dx * dx; }
            float Distance(int c, int r, Vector2 from)
            { float dx = xs[c] - from.x, dy = ys[r] - from.y; return dx * dx + dy * dy; }
            // The free cell nearest to the preferred position.
            public bool Nearest(Rect preferred, out Rect placed)
            {
                // Squared distances are compared, measured from the preferred top-left corner.
                placed = preferred;
                float best = float.MaxValue; Vector2 from = preferred.position;
                int bestColumn = -1, bestRow = -1;
                for (int c = 0; c < nx; c++)
                {
                    // Columns that are not allowed, or whose x alone is already as far as the best
                    // found, are skipped.
                    if (!okX[c] || ColumnDistance(c, from) >= best) continue;
                    Column(c);
                    for (int wd = 0; wd < words; wd++)
                        for (ulong ok = okY[wd] & ~blocked[c * words + wd]; ok != 0; ok &= ok - 1)
                        {
                            int r = wd * 64 + DeBruijn[(int)((((ulong)ok & (ulong)-(long)ok) * DeBruijnStep) >> 58)];
                            float d = Distance(c, r, from);
                            // Ties keep the cell found first.
                            if (d >= best) continue;
                            best = d; bestColumn = c; bestRow = r;
                        }
                }
                // If no free cell exists, the result is false and placed stays as preferred.
                if (bestColumn < 0) return false;
                placed = new Rect(xs[bestColumn], ys[bestRow], preferred.width, preferred.height);
                return true;
            }
            // The 32 nearest blocked cells that only movable rects block, and fewer than four
            // of them, each with the keys of the rects it would displace.
            public List<(Rect rect, int[] ids)> Nearest32(Rect preferred, Func<int, bool> movable)
            {
                Grow(ref mobile, count);
                // Marks each occupied rect that the callback allows to be displaced.
                for (int k = 0; k < count; k++) mobile[k] = movable(keys[k]);
                int size = 0;
                Vector2 from = preferred.position;
                for (int c = 0; c < nx; c++)
                {
                    // Once 32 cells are held, columns whose x alone is past the 32nd distance are
                    // skipped.
                    if (!okX[c] || (size == 32 && ColumnDistance(c, from) >= d32[31])) continue;
                    Column(c);
                    int at = c * count, stays = nearCount[c];
                    for (int wd = 0; wd < words; wd++)
                    {
                        ulong now = 0;
                        // now has the rows blocked by any near rect that cannot be displaced.
                        for (int k = 0; k < stays; k++) if (!mobile[near[at + k]]) now |= rows[near[at + k] * words + wd];
                        // A cell qualifies if it is allowed and blocked, but blocked by fewer than
                        // four rects, and by none that must stay.
                        for (ulong ok = okY[wd] & blocked[c * words + wd] & ~crowded[c * words + wd] & ~now; ok != 0; ok &= ok - 1)
                        {
                            int r = wd * 64 + DeBruijn[(int)((((ulong)ok & (ulong)-(long)ok) * DeBruijnStep) >> 58)];
                            float d = Distance(c, r, from);
                            if (size == 32 && d >= d32[31]) continue;
                            int i = size;
                            // Insertion into the sorted buffer. When the buffer is full, the
                            // farthest cell falls into the spare 33rd slot and is dropped.
                            while (i > 0 && d32[i - 1] > d) { d32[i] = d32[i - 1]; cell[i] = cell[i - 1]; i--; }
                            d32[i] = d; cell[i] = c * ny + r;
                            if (size < 32) size++;
                        }
                    }
                }
                var layers = new List<(Rect rect, int[] ids)>(size);
                for (int k = 0; k < size; k++)
                {
                    // The cell number packs column and row as c * ny + r.
                    int c = cell[k] / ny, r = cell[k] % ny, w = r >> 6, b = r & 63, at = c * count, stays = nearCount[c], n = 0;
                    // The first pass counts the near rects blocking this row, so the id array can
                    // be sized exactly before the second pass fills it.
                    for (int i = 0; i < stays; i++)
                        if (((rows[near[at + i] * words + w] >> b) & 1u) != 0) n++;
                    var ids = new int[n];
                    n = 0;
                    for (int i = 0; i < stays; i++)
                        if (((rows[near[at + i] * words + w] >> b) & 1u) != 0) ids[n++] = keys[near[at + i]];
                    // Each plan places the preferred size at that cell, together with the controls
                    // it would displace.
                    layers.Add((new Rect(xs[c], ys[r], preferred.width, preferred.height), ids));
                }
                return layers;
            }
        }

        sealed partial class Fit
        {
            /// <summary>
            /// The preset's output: per-id position and scale, added to by each step.
            /// </summary>
            public readonly Dictionary<string, Vector3> entries = new();
            public IReadOnlyDictionary<string, Rect> defaults;
            public string movement;
            /// <summary>
            /// raise is the factor set by Raise. Zoom and TwoRows scale from it.
            /// </summary>
            public float raise = 1f, width, height, ppp;
            /// <summary>
            /// The rects resolved from the current entries, which overlap checks compare against.
            /// </summary>
            Dictionary<string, Rect> rects;

            /// <summary>
            /// True only for ids with a default rect that has a size.
            /// </summary>
            bool Valid(string id) { return defaults.ContainsKey(id) && defaults[id].width > 0 && defaults[id].height > 0; }

            // The combat controls as one bottom-centered row of equal cells, with chat above it.
            public void Hotbar(bool pcTouch)
            {
                // The row follows the order of CombatIds, leaving out controls without a default.
                string[] ids = CombatIds.Where(Valid).ToArray();
                if (ids.Length == 0) return;
                // The starting cell is 52 units. For a desktop touch it grows to whatever 53
                // pixels need at this ppp.
                float gap = 8f, cell = pcTouch ? Mathf.Max(36f + 16f, HudLayoutRules.PcTouchPixels / Mathf.Max(0.1f, ppp)) : 36f + 16f;
                FitRow(ids, ref cell, ref gap, (pcTouch ? HudLayoutRules.PcTouchPixels : TouchPixels) / Mathf.Max(0.1f, ppp));
                // The row is centered. For example, 11 cells of 52 with a gap of 8 span 652 units,
                // so on width 1280 it starts at 314.
                float extent = ids.Length * (cell + gap) - gap, x = (width - extent) / 2;
                for (int i = 0; i < ids.Length; i++)
                    Put(ids[i], new Vector2(x + i * (cell + gap), height - cell - EdgeMargin),
                        cell / defaults[ids[i]].width, entries);
                if (Valid("chat"))
                {
                    // This reads the chat rect that Raise resolved, so chat keeps its current
                    // height.
                    var chat = rects["chat"];
                    // Chat goes one gap above the highest hotbar entry, since Put may have clamped
                    // some of them.
                    float top = ids.Min(id => entries[id].y);
                    Put("chat", new Vector2(defaults["chat"].x, top - gap - chat.height),
                        chat.height / defaults["chat"].height, entries);
                }
            }

            // Skills in two rows from the bottom-right corner; chat moves beside the joystick
            // when a skill lands on it.
            public void TwoRows()
            {
                // Two rows needs all six skills, so it does nothing without a skill5 default.
                if (!Valid(SkillIds[5])) return;
                var view = new Vector2(width, height);
                rects.TryGetValue("chat", out var chat);
                // Every skill gets the same edge length: 72 times the raise factor.
                float edge = RowSkillSize * raise;
                bool overlap = false;
                for (int i = 0; i < SkillIds.Length; i++)
                {
                    // The offsets are scaled with the raise and taken from the bottom-right
                    // corner.
                    var at = view - RowSkills[i] * raise;
                    Put(SkillIds[i], at, edge / defaults[SkillIds[i]].width, entries);
                    // This tests each new skill square against chat's rect before the move. If
                    // there is no chat, the zero rect is used.
                    overlap |= new Rect(at, Vector2.one * edge).Overlaps(chat);
                }
                // The layout is resolved again so the chat move below sees the new skills.
                rects = Resolve(defaults, entries, ppp, width, height, movement);
                // Chat is forced next to the joystick on the bottom row, with no overlap check.
                if (overlap) Beside("chat", "joystick", EdgeMargin, new Vector2(0, height), true);
            }

            // Shrinks cell and gap until the row fits between the margins, caps the cell by each
            // control's largest scale, then raises it to the minimum cell.
            void FitRow(string[] ids, ref float cell, ref float gap, float minCell)
            {
                // If the row is wider than the view minus the margins, cell and gap shrink by the
                // same factor. Example: 11 cells of 52 plus gaps of 8 on width 640 give a factor
                // of 616 / 652, so the cell becomes about 49.1.
                float extent = ids.Length * (cell + gap) - gap, maxWidth = width - 2 * EdgeMargin;
                if (extent > maxWidth && extent > 0)
                {
                    float factor = maxWidth / extent;
                    cell *= factor;
                    gap *= factor;
                }
                foreach (string id in ids)
                {
                    ScaleRange(id, defaults[id], ppp, width, height, out _, out var high, movement);
                    // The cell may not exceed any control's width at its highest allowed scale.
                    cell = Mathf.Min(cell, defaults[id].width * high);
                }
                // The touch minimum is applied last, so it wins over the width and scale limits
                // above. The row can then run past the margins.
                cell = Mathf.Max(minCell, cell);
            }

            // Window buttons (chat, quests, pets, minions, shortcuts) grow to at least the touch
            // size. For the keyboard preset they then line up right to left in the desktop order
            // on the row of the highest of them, below keepClear when the row would meet it.
            public void Navigation(bool keyboard, float touchPixels, bool pcTouch, Rect keepClear)
            {
                // All changes go into a copy, so Commit can reject them together.
                var trial = new Dictionary<string, Vector3>(entries);
                // The minimum side in stage units. ppp is kept at least 0.1 so the division stays
                // bounded.
                float minimum = touchPixels / Mathf.Max(0.1f, ppp);
                foreach (string id in defaults.Keys.Where(Valid).Where(IsWindowButton).ToArray())
                {
                    var entry = Current(id);
                    // For example, a 44-unit button at ppp 1 grows to 48 / 44, about 1.09.
                    float side = Mathf.Min(defaults[id].width, defaults[id].height);
                    // Position is kept and scale only grows. Put may still lower it to the
                    // control's own ceiling.
                    Put(id, new Vector2(entry.x, entry.y), Mathf.Max(entry.z, minimum / side), trial);
                }
                // Only valid ids from the desktop order take part. The earlier loop put every such
                // window button into trial.
                var row = PcWindowOrder.Where(id => Valid(id) && trial.ContainsKey(id)).ToArray();
                if (keyboard && row.Length > 0)
                {
                    float gap = pcTouch ? 8f : 6f;
                    // The row keeps the right edge of its rightmost member and the top of its
                    // highest member.
                    float right = row.Max(id => trial[id].x + defaults[id].width * trial[id].z);
                    float y = row.Min(id => trial[id].y);
                    float tallest = row.Max(id => defaults[id].height * trial[id].z);
                    float span = row.Sum(id => defaults[id].width * trial[id].z + gap) - gap;
                    // If keepClear has width and the row's box would meet it, the row moves one
                    // gap below keepClear.
                    if (keepClear.width > 0 && new Rect(right - span, y, span, tallest).Overlaps(keepClear))
                        y = keepClear.yMax + gap;
                    foreach (string id in row)
                    {
                        float scale = trial[id].z;
                        // Controls are placed from right to left, each one's scaled width plus one
                        // gap to the left of the previous one.
                        right -= defaults[id].width * scale;
                        Put(id, new Vector2(right, y), scale, trial);
                        right -= gap;
                    }
                }
                // If Commit rejects the trial, the size increase is dropped along with the row.
                Commit(trial);
            }

            // Report and mode right-aligned at the report's (or mode's) default row, sized for a
            // desktop touch.
            public void MapTools()
            {
                // The right-most slot goes to report if it exists, otherwise to mode.
                string second = Valid("report") ? "report" : "mode";
                if (!Valid(second)) return;
                // The cell is at least 36 units, larger if 53 pixels need more at this ppp.
                float cell = Mathf.Max(36f, HudLayoutRules.PcTouchPixels / Mathf.Max(0.1f, ppp));
                float right = defaults[second].xMax, top = defaults[second].y;
                // Report goes against the right edge at its default row, and mode goes 8 units to
                // its left. If only mode exists, it takes report's place at its own default right
                // edge.
                if (Valid("report")) { Put("report", new Vector2(right - cell, top), cell / defaults["report"].width, entries); right -= cell + 8f; }
                if (Valid("mode")) Put("mode", new Vector2(right - cell, top), cell / defaults["mode"].width, entries);
            }

            // Raises every control by the factor the smallest touch target needs, scaling
            // positions away from the nearest corner (or bottom center).
            public void Raise()
            {
                foreach (var pair in defaults)
                {
                    // Displays have no touch size and do not count toward the raise.
                    float size = TouchSize(pair.Key, pair.Value, movement);
                    if (size <= 0) continue;
                    ScaleRange(pair.Key, pair.Value, ppp, width, height, out _, out var high, movement);
                    // The raise is the largest factor any control needs, each capped by that
                    // control's ceiling, and never below 1. Example: a d-pad at ppp 1 needs about
                    // 1.09, while a 40-unit button needs 1.2, so the raise is 1.2.
                    raise = Mathf.Max(raise, Mathf.Min(high, TouchPixels / (size * ppp)));
                }
                // A factor within 0.1 percent of 1 counts as no raise, and no entries are written.
                if (raise > 1.001f)
                {
                    foreach (var pair in defaults)
                    {
                        // Displays, and controls without a default size, keep their defaults.
                        if (!Valid(pair.Key) || pair.Key == "bottom-exp" || pair.Key == "target-health" || pair.Key == "hud-notification" || pair.Key.StartsWith("hud-invite-")) continue;
                        ScaleRange(pair.Key, pair.Value, ppp, width, height, out var low, out var high, movement);
                        var center = pair.Value.center;
                        // A control centered within one unit of the middle scales from the center
                        // of its edge. Others scale from the left or right corner, top or bottom
                        // by which half they are in.
                        var corner = new Vector2(Mathf.Abs(center.x - width / 2) < 1 ? width / 2 : center.x < width / 2 ? 0 : width,
                            center.y < height / 2 ? 0 : height);
                        // Example: view 1280 by 720, control at (1060, 560) with center in the
                        // bottom-right, raise 1.2. It moves to (1280 - 220 * 1.2, 720 - 160 * 1.2)
                        // = (1016, 528). The scale is still clamped to the control's own range.
                        Put(pair.Key, corner + (pair.Value.position - corner) * raise, Mathf.Clamp(raise, low, high), entries);
                    }
                }
                else raise = 1f;
                if (entries.TryGetValue("party-manage", out var manage) && entries.TryGetValue("party", out var status))
                    entries["party"] = new Vector3(Mathf.Max(status.x, manage.x + defaults["party-manage"].width * manage.z), status.y, status.z);
                // rects must be set here, because every later step reads it.
                rects = Resolve(defaults, entries, ppp, width, height, movement);
            }

            // Scales a group about a corner toward raise * target, stepping back toward the
            // current scale until the result makes no overlap worse.
            public void Zoom(string[] ids, Vector2 corner, float target)
            {
                // Zooming uses the common scale range of every present member.
                var present = ids.Where(Valid).ToList();
                if (present.Count == 0) return;
                float low = 0, high = float.MaxValue;
                foreach (var id in present)
                {
                    ScaleRange(id, defaults[id], ppp, width, height, out float idLow, out float idHigh, movement);
                    // In d-pad mode the joystick's floor comes from the arm size, so its arrow
                    // zone reaches 48 pixels.
                    if (id == "joystick" && movement == "dpad") idLow = Mathf.Max(idLow, TouchPixels / (DpadArm * ppp));
                    low = Mathf.Max(low, idLow);
                    high = Mathf.Min(high, idHigh);
                }
                // If the members' ranges do not overlap, the group is not changed.
                if (low > high) return;
                // scale is where the group starts. goal is the raise factor times the target, both
                // limited to the common range.
                float scale = Mathf.Clamp(raise, low, high), goal = Mathf.Clamp(raise * target, low, high);
                // Each failed try moves the goal 0.025 back toward the starting scale.
                float direction = goal > scale ? -0.025f : 0.025f;
                var before = Pairs(rects);
                // The loop stops within 0.001 of the start, so the start itself is never tried.
                // Example: raise 1.09 and target 1.15 try 1.2535, then 1.2285, and so on. If every
                // try fails, the group is unchanged.
                for (; Mathf.Abs(goal - scale) >= 0.001f; goal = direction < 0 ? Mathf.Max(scale, goal + direction) : Mathf.Min(scale, goal + direction))
                {
                    var trial = new Dictionary<string, Vector3>(entries);
                    // Positions scale about the corner from the default positions, not from the
                    // current entries.
                    foreach (string id in present) Put(id, corner + (defaults[id].position - corner) * goal, goal, trial);
                    // When enlarging a group that includes hp-potion, mode is moved out from under
                    // the zoomed controls.
                    if (target > 1 && present.Contains("hp-potion") && Valid("mode")) MoveMode(present, trial);
                    // The first goal that makes no overlap worse than before the zoom is accepted.
                    if (NoWorse(Pairs(Resolve(defaults, trial, ppp, width, height, movement)), before))
                    {
                        foreach (var p in trial) entries[p.Key] = p.Value;
                        rects = Resolve(defaults, entries, ppp, width, height, movement); return;
                    }
                }
            }

            /// <summary>
            /// A control without an entry reads as its default position at scale 1.
            /// </summary>
            Vector3 Current(string id) { return entries.TryGetValue(id, out var entry) ? entry : new Vector3(defaults[id].x, defaults[id].y, 1f); }

            // Takes the trial entries when, ignoring pairs with the party panel, no overlap gets worse.
            bool Commit(Dictionary<string, Vector3> trial)
            {
                Dictionary<string, float> Fixed(Dictionary<string, float> pairs)
                {
                    // Pairs are dropped when either id is exactly "party".
                    return pairs.Where(p => !p.Key.Split('/').Contains("party")).ToDictionary(p => p.Key, p => p.Value);
                }
                // Trial overlaps are compared with those of the layout currently resolved. A worse
                // result leaves entries and rects unchanged.
                if (!NoWorse(Fixed(Pairs(Resolve(defaults, trial, ppp, width, height, movement))), Fixed(Pairs(rects)))) return false;
                foreach (var p in trial) entries[p.Key] = p.Value;
                // The accepted entries are resolved again so later steps measure from them.
                rects = Resolve(defaults, entries, ppp, width, height, movement);
                return true;
            }

            // Places a control on the bottom row beside a neighbour, on the side facing the corner.
            public void Beside(string id, string neighbour, float gap, Vector2 corner, bool force = false)
            {
                if (!Valid(id) || !Valid(neighbour)) return;
                var other = Current(neighbour);
                // The neighbour's width is taken at its current scale.
                float edge = defaults[neighbour].width * other.z;
                // With the corner on the left, the control goes one gap right of the neighbour.
                // Otherwise it goes one gap left of it.
                var placed = rects[id]; float x = corner.x <= 0 ? other.x + edge + gap : other.x - gap - placed.width;
                var trial = new Dictionary<string, Vector3>(entries);
                // It sits on the bottom row, keeping the height it had in the last resolved
                // layout.
                Put(id, new Vector2(x, height - placed.height - EdgeMargin), placed.height / defaults[id].height, trial);
                // force takes the move even if overlaps get worse. Otherwise Commit decides.
                if (force)
                {
                    foreach (var p in trial) entries[p.Key] = p.Value;
                    rects = Resolve(defaults, entries, ppp, width, height, movement);
                }
                else Commit(trial);
            }
            public void Row(string[] ids, string neighbour, float gap, Vector2 corner)
            {
                // Ids without a default are skipped. Those present keep their given order.
                var present = ids.Where(Valid).ToArray();
                if (present.Length == 0 || !Valid(neighbour)) return;
                var other = Current(neighbour);
                float edge = defaults[neighbour].width * other.z;
                // The starting x is one gap past the neighbour's side that faces away from the
                // corner.
                float x = corner.x <= 0 ? other.x + edge + gap : other.x - gap;
                var trial = new Dictionary<string, Vector3>(entries);
                foreach (string id in present)
                {
                    var entry = Current(id);
                    float width = defaults[id].width * entry.z, height = defaults[id].height * entry.z;
                    // Toward a right corner, each control is placed ending at x, and x then moves
                    // further left.
                    if (corner.x > 0) x -= width;
                    // Each control keeps its current scale and sits on the bottom row.
                    Put(id, new Vector2(x, this.height - height - EdgeMargin), entry.z, trial);
                    x += corner.x <= 0 ? width + gap : -gap;
                }
                Commit(trial);
            }

            // Mirrors every control horizontally for left-handed play.
            public void Mirror()
            {
                // Only controls are mirrored. Displays keep their place.
                foreach (string id in defaults.Keys.Where(Valid).Where(IsControl).ToArray())
                {
                    var entry = Current(id);
                    // The mirror uses the control's width at its current scale.
                    float width = defaults[id].width * entry.z;
                    var trial = new Dictionary<string, Vector3>(entries);
                    // x becomes the distance from the right edge. For example, with view width
                    // 1280, x 100 and width 200 give 980.
                    Put(id, new Vector2(this.width - entry.x - width, entry.y), entry.z, trial);
                    // Only this control's entry is copied back. The rest of the copy made for Put
                    // is discarded.
                    entries[id] = trial[id];
                }
                // The layout is resolved once, after every control has been mirrored.
                rects = Resolve(defaults, entries, ppp, width, height, movement);
            }

            void Put(string id, Vector2 at, float scale, Dictionary<string, Vector3> into)
            {
                // Scale is clamped to the id's allowed range first, so the position clamp below
                // uses the final size.
                var rect = defaults[id]; ScaleRange(id, rect, ppp, width, height, out float low, out float high, movement);
                scale = Mathf.Clamp(scale, low, high);
                // Position is held inside both margins. Max pins a control too large for the view
                // at the near margin.
                into[id] = new Vector3(Mathf.Clamp(at.x, EdgeMargin, Mathf.Max(EdgeMargin, width - rect.width * scale - EdgeMargin)),
                    Mathf.Clamp(at.y, EdgeMargin, Mathf.Max(EdgeMargin, height - rect.height * scale - EdgeMargin)), scale);
            }

            // Entries equal to the control's default position at scale 1 are dropped.
            public void RemoveDefaults()
            {
                foreach (var pair in entries.ToArray())
                {
                    // Entries exist only for ids from defaults, so this lookup always has a key.
                    var d = defaults[pair.Key]; var e = pair.Value;
                    // Approximate comparison lets values changed only by rounding count as the
                    // default.
                    if (Mathf.Approximately(e.x, d.x) && Mathf.Approximately(e.y, d.y) && Mathf.Approximately(e.z, 1)) entries.Remove(pair.Key);
                }
            }

            // Moves mode left of the zoomed controls it would be covered by.
            void MoveMode(List<string> present, Dictionary<string, Vector3> trial)
            {
                // The trial is resolved so mode's overlap is judged on clamped rects.
                var placed = Resolve(defaults, trial, ppp, width, height, movement);
                var mode = placed["mode"];
                // Mode keeps its current scale, read from the resolved width.
                float scale = mode.width / defaults["mode"].width;
                var covered = present.Select(id => placed[id]).Where(r => r.Overlaps(mode)).ToArray();
                // Mode moves so its right edge is 8 units left of the leftmost zoomed control it
                // overlaps, keeping its y. Put then clamps it inside the margins.
                if (covered.Length > 0) Put("mode", new Vector2(covered.Min(r => r.xMin) - mode.width - 8f, mode.y), scale, trial);
            }
        }

        /// <summary>
        /// Positions are in stage units. The cover fields give the touch-control area each piece
        /// hides.
        /// </summary>
        public sealed class ChromeLayout { public bool compact; public bool barShown, inspectorShown; public float scale; public Rect handle, bar, inspector; public float handleTouchCover, barTouchCover, inspectorTouchCover; }
        /// <summary>
        /// The handle's side length before the chrome scale is applied.
        /// </summary>
        public const float HandleSize = 56f;
        /// <summary>
        /// A gap in real pixels. Chrome divides it by ppp to convert it to stage units.
        /// </summary>
        const float ChromeGapPixels = 8f;
        /// <summary>
        /// The chrome sizes before scaling. The compact bar is narrower than the full one.
        /// </summary>
        public const float FullBarW = 480f, FullBarH = 296f, CompactBarW = 464f, CompactBarH = 296f, InspectorW = 270f, InspectorH = 318f;

        // The editor chrome's pixels per unit: the largest step down from the device's (clamped
        // to 1..2) at which bar and inspector fit side by side or stacked.
        public static float ChromePixels(float ppp, float screenW, float screenH)
        {
            // comfy is the lowest step the search returns. At ppp 1 it is 49 / 47, about 1.043.
            float comfy = 49f / Mathf.Max(1, TouchPixels - 1 / ppp);
            // The search starts at the device ppp clamped to 1..2, or at comfy if that is higher,
            // and steps down by 0.05.
            for (float ppp2 = Mathf.Max(comfy, Mathf.Clamp(ppp, 1, 2)); ppp2 > comfy + 0.001f; ppp2 -= 0.05f)
            {
                // Side by side needs the wider bar plus the inspector across the width with 32
                // pixels to spare, and the taller of the two within the height with 16 to spare.
                bool small = (Mathf.Max(FullBarW, CompactBarW) + InspectorW) * ppp2 + 32f <= screenW && Mathf.Max(FullBarH, InspectorH) * ppp2 + 16f <= screenH;
                // Stacked needs the widest piece across the width, and inspector plus full bar
                // heights within the height.
                bool stacked = Mathf.Max(new[] { FullBarW, CompactBarW, InspectorW }) * ppp2 + 16f <= screenW && (InspectorH + FullBarH) * ppp2 + 32f <= screenH;
                // The first step that fits either way is the largest. For example, a 1280 by 720
                // pixel screen at ppp 2 stops near 1.65, side by side.
                if (small || stacked) return ppp2;
            }
            // If no step above comfy fits, comfy is returned anyway.
            return comfy;
        }

        // Places the editor's bar and inspector where they cover the least touch controls, then
        // the least displays, then nearest their preferred spots. Falls back to a compact
        // layout with a handle.
        public static ChromeLayout Chrome(IReadOnlyDictionary<string, Rect> controls, string movement, float width, float height, float ppp,
            bool menuOpen, bool inspectorOpen, bool compactOnly = false)
        {
            // The screen's pixel size goes in. Dividing by ppp turns the chrome's pixels per unit
            // into a stage-unit scale.
            float scale = ChromePixels(ppp, width * ppp, height * ppp) / ppp;
            // Candidate positions are 16 real pixels apart.
            float step = 16f / ppp, gap = ChromeGapPixels / ppp;
            var present = controls.Where(p => p.Key != "bottom-exp" && p.Value.width > 0 && p.Value.height > 0).ToList();
            // Touch controls and displays are scored apart, so covering a control always counts as
            // worse than covering a display.
            var touch = present.Where(p => TouchSize(p.Key, p.Value, movement) > 0).Select(p => p.Value).ToList();
            var other = present.Where(p => TouchSize(p.Key, p.Value, movement) <= 0).Select(p => p.Value).ToList();
            var barSize = new Vector2(FullBarW, FullBarH) * scale;
            var compactBarSize = new Vector2(CompactBarW, CompactBarH) * scale;
            var inspectorSize = new Vector2(InspectorW, InspectorH) * scale;
            bool Disjoint(Rect a, Rect b)
            { return a.xMax + gap <= b.xMin || b.xMax + gap <= a.xMin || a.yMax + gap <= b.yMin || b.yMax + gap <= a.yMin; }
            // Only the right and bottom edges are checked, because candidates never start below
            // zero.
            bool Contained(Rect r) { return r.xMax <= width + 0.01f && r.yMax <= height + 0.01f; }
            List<(float touch, float other, float distance, Rect rect)> Candidates(Vector2 size, Vector2 preferred)
            {
                var list = new List<(float touch, float other, float distance, Rect rect)>();
                // If a piece is larger than the view, lastX or lastY is 0 and the single candidate
                // there overflows.
                float lastX = Mathf.Max(0, width - size.x), lastY = Mathf.Max(0, height - size.y);
                // The final step is clamped to lastX and lastY, so the right and bottom edges are
                // always tried. The origin is always tried as well, so the list is never empty.
                for (float x = 0; x <= lastX + 0.01f; x += step)
                    for (float y = 0; y <= lastY + 0.01f; y += step)
                    {
                        var rect = new Rect(Mathf.Min(x, lastX), Mathf.Min(y, lastY), size.x, size.y);
                        list.Add((touch.Sum(c => Cover(rect, c)), other.Sum(c => Cover(rect, c)),
                            (rect.x - preferred.x) * (rect.x - preferred.x) + (rect.y - preferred.y) * (rect.y - preferred.y), rect));
                    }
                // Candidates are ordered by touch cover, then display cover, then squared distance
                // from the preferred spot.
                return list.OrderBy(c => c.touch).ThenBy(c => c.other).ThenBy(c => c.distance).ToList();
            }
            // The inspector's preferred spot is 55 percent across the view, or against the right
            // margin if that is less, and 130 scaled units down.
            var inspectors = Candidates(inspectorSize, new Vector2(Mathf.Min(width - inspectorSize.x - EdgeMargin, width * 0.55f), 130 * scale));
            (float touch, float other, float distance, Rect inspector, Rect bar)? Pair(List<(float touch, float other, float distance, Rect rect)> bars)
            {
                (float touch, float other, float distance, Rect inspector, Rect bar)? best = null;
                // Inspectors are walked in their sorted order.
                foreach (var item in inspectors)
                {
                    // Touch cover only adds up, so once an inspector alone covers more than the
                    // best pair, no later inspector can win.
                    if (best != null && item.touch > best.Value.touch) break;
                    foreach (var bar in bars)
                    {
                        // For a fixed inspector, bars in their sorted order also give sums in
                        // sorted order. The first disjoint bar is therefore that inspector's best
                        // pair.
                        if (best != null && item.touch + bar.touch > best.Value.touch) break;
                        if (!Disjoint(bar.rect, item.rect)) continue;
                        float touchCover = item.touch + bar.touch, otherCover = item.other + bar.other, distance = item.distance + bar.distance;
                        // If this inspector's best pair does not beat the current best, the
                        // remaining bars are skipped.
                        if (best != null && (touchCover > best.Value.touch || touchCover == best.Value.touch && otherCover > best.Value.other
                            || touchCover == best.Value.touch && otherCover == best.Value.other && distance >= best.Value.distance)) break;
                        // Break after recording, since later bars cannot beat this one for the
                        // same inspector.
                        best = (touchCover, otherCover, distance, item.rect, bar.rect);
                        break;
                    }
                }
                return best;
            }
            var fullBars = Candidates(barSize, new Vector2(width / 2 - barSize.x / 2, EdgeMargin));
            var full = Pair(fullBars);
            // The full layout needs: compact mode not forced, menu and inspector closed, a pair
            // covering no touch control, and both pieces inside the view.
            if (!compactOnly && !menuOpen && !inspectorOpen && full != null && full.Value.touch == 0
                && Contained(full.Value.inspector) && Contained(full.Value.bar)) return new ChromeLayout
            { compact = false, barShown = true, inspectorShown = true, scale = scale, bar = full.Value.bar, inspector = full.Value.inspector };
            var handles = Candidates(new Vector2(HandleSize, HandleSize) * scale, new Vector2(width / 2 - HandleSize * scale / 2, EdgeMargin));
            // The handle takes the best-scoring spot, which always exists.
            var handle = handles[0];
            // The compact bar prefers the top center.
            var barCandidates = Candidates(compactBarSize, new Vector2(width / 2 - compactBarSize.x / 2, EdgeMargin));
            var layout = new ChromeLayout
            { compact = true, barShown = menuOpen || inspectorOpen, inspectorShown = inspectorOpen, scale = scale,
                handle = handle.rect, handleTouchCover = handle.touch, bar = barCandidates[0].rect, barTouchCover = barCandidates[0].touch,
                inspector = new Rect(0, 0, inspectorSize.x, inspectorSize.y) };
            // Bar and inspector are paired only while the menu or inspector is open.
            if (menuOpen || inspectorOpen)
            {
                var pair = Pair(barCandidates);
                if (pair != null)
                {
                    // In this case barTouchCover holds the pair's total touch cover, and
                    // inspectorTouchCover stays 0.
                    layout.bar = pair.Value.bar; layout.inspector = pair.Value.inspector;
                    layout.barTouchCover = pair.Value.touch;
                }
                else
                {
                    // No disjoint pair: center bar and inspector side by side, or stacked when too narrow.
                    bool sideBySide = compactBarSize.x + gap + inspectorSize.x <= width;
                    // The group's size depends on whether bar and inspector sit side by side or
                    // stacked.
                    float groupW = sideBySide ? compactBarSize.x + gap + inspectorSize.x : Mathf.Max(compactBarSize.x, inspectorSize.x);
                    float groupH = sideBySide ? Mathf.Max(compactBarSize.y, inspectorSize.y) : compactBarSize.y + gap + inspectorSize.y;
                    // The group is centered, with its origin never set before 0.
                    var origin = new Vector2(Mathf.Max(0, (width - groupW) / 2), Mathf.Max(0, (height - groupH) / 2));
                    layout.bar = new Rect(origin, compactBarSize);
                    layout.inspector = new Rect(origin + (sideBySide ? new Vector2(compactBarSize.x + gap, 0) : new Vector2(0, compactBarSize.y + gap)), inspectorSize);
                    // In this fallback the two covers are measured separately, since the pieces
                    // may hide controls.
                    layout.barTouchCover = touch.Sum(c => Cover(layout.bar, c));
                    layout.inspectorTouchCover = touch.Sum(c => Cover(layout.inspector, c));
                }
            }
            return layout;
        }
        // Overlap area of two rects.
        static float Cover(Rect a, Rect b) { return Mathf.Max(0, Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin)) * Mathf.Max(0, Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin)); }
    }
}
