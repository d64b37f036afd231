/*
 * Draws a family of HUD visuals chosen by a kind string, and also builds the status-effect icon
 * row attached to a vital bar. The constructor hooks Draw into mesh generation. Draw switches on
 * Kind and builds each shape from gradient quads and Painter2D paths, reading Value and Clock.
 * Liquid bars also carry a VitalBarFeedback that RefreshFeedback advances with a timestamp, giving
 * fading loss and gain bands behind the fill. RefreshProtections creates the effect row on its
 * first call and orders the icons as buffs, a break element, then debuffs; SizeEffectTargets and
 * the two placement methods read that order back through CountEffects to decide where the row sits
 * in the hud-widgets layer. Hovering or pressing an icon shows a detail label that the element's
 * scheduler refreshes and later hides.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    /// <summary>Custom-drawn HUD values: panel backings, a low-health screen edge, liquid and
    /// experience bars, a menu ring, a dial, a cooldown wipe, a hold outline and flames, plus
    /// the status-effect row that sits beside the vital bars. Painter2D and plain meshes only.</summary>
    public sealed class HudDrawing : VisualElement
    {
        /// <summary>
        /// Only liquid and experience bars read their three gradient colours from USS custom
        /// properties. The mana flag only picks the fill class of a liquid bar and has no effect on
        /// experience. Until the style resolves, the colour fields keep their default value. Every
        /// kind draws through Draw, and picking is off, so the bar itself never takes pointer
        /// input.
        /// </summary>
        public HudDrawing(string kind, bool mana = false)
        {
            Kind = kind;
            if (kind == "liquid" || kind == "experience")
            {
                AddToClassList(kind == "experience" ? "hud-exp-fill" : mana ? "hud-mana-fill" : "hud-health-fill");
                // Draw reads these colours only when the mesh is generated, so the repaint after
                // they arrive is what makes a resolved palette show up.
                RegisterCallback<CustomStyleResolvedEvent>(e =>
                {
                    e.customStyle.TryGetValue(BarHighlight, out barHighlight);
                    e.customStyle.TryGetValue(BarMid, out barMid);
                    e.customStyle.TryGetValue(BarShadow, out barShadow);
                    MarkDirtyRepaint();
                });
            }
            // The effect row and detail label are added to EffectHost, which starts as this bar.
            // The placement code treats EffectHost's grandparent as the HUD widget layer and its
            // parent as the bar's face.
            EffectHost = this;
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        /// <summary>
        /// Custom style properties for the fill gradient: highlight at the top, mid at the split,
        /// shadow at the bottom.
        /// </summary>
        private static readonly CustomStyleProperty<Color> BarHighlight = new CustomStyleProperty<Color>("--hud-bar-highlight");
        private static readonly CustomStyleProperty<Color> BarMid = new CustomStyleProperty<Color>("--hud-bar-mid");
        private static readonly CustomStyleProperty<Color> BarShadow = new CustomStyleProperty<Color>("--hud-bar-shadow");
        private Color barHighlight, barMid, barShadow;

        /// <summary>
        /// Selects what Draw produces. A kind that Draw does not test for draws nothing at all.
        /// </summary>
        public string Kind;
        /// <summary>
        /// The fraction most kinds scale by. Setting it directly skips the repaint that SetValue
        /// requests.
        /// </summary>
        public float Value = 1f;
        /// <summary>
        /// Animation time read by the liquid waves and the flames. The scroll blink treats a zero
        /// Clock as "do not dim".
        /// </summary>
        public float Clock;
        public VitalBarFeedback Feedback { get; set; }
        /// <summary>
        /// Non-protection effect icons keyed by effect key. An icon is created the first time its
        /// key appears and is afterwards only hidden, never removed.
        /// </summary>
        private readonly Dictionary<string, VisualElement> effectIcons = new Dictionary<string, VisualElement>();
        /// <summary>One icon per protection effect, created once with the row.</summary>
        private VisualElement[] protectionIcons;
        private VisualElement effectRow;
        private VisualElement effectBreak;
        /// <summary>The effect keys the row was last built from; a newly shown debuff is
        /// highlighted when it was not among them.</summary>
        private string[] shownEffects;
        internal VisualElement EffectHost { get; set; }
        private Label effectDetail;
        private IVisualElementScheduledItem effectDetailHide;
        /// <summary>
        /// The on-screen pixel size wanted for each icon cell. SizeEffectTargets turns it into host
        /// points.
        /// </summary>
        private const float EffectTargetPixels = 52f;
        private const int EffectsPerLine = 5;
        /// <summary>
        /// Room in host points kept for the detail label. Placement converts it into party units by
        /// dividing by the icon size.
        /// </summary>
        private const float EffectDetailSpace = 42f;
        private const float EffectGap = 6f;
        /// <summary>The leftmost the effect row may start when placed in the free area beside
        /// the party panel.</summary>
        private const float CompactPartyRight = 282f;
        private const float EffectArtSize = 16f;
        public const float EffectDetailSeconds = 3f;
        public const long DebuffHighlightMs = 700;
        /// <summary>
        /// Icon side in host points as last applied. It is zero until the first successful
        /// SizeEffectTargets, so icons created before then start with zero size.
        /// </summary>
        private float effectTargetSize;

        /// <summary>
        /// Rebuilds which icons show for the given effect keys. Protections, buffs and debuffs each
        /// take a separate path, and a debuff that was absent last time is flashed.
        /// </summary>
        public void RefreshProtections(string[] effects)
        {
            effects = effects ?? Array.Empty<string>();
            // The comparison is by array reference. Passing the same instance again skips all
            // work, while a new array with equal contents redoes visibility. Array.Empty returns
            // one shared instance, so repeated nulls also return here after the first.
            if (effects == shownEffects) return;
            var previous = shownEffects ?? Array.Empty<string>();
            shownEffects = effects;
            // ProtectionIds names the protection icons, while ProtectionKeys at the same index is
            // what effects are matched against and where art comes from. The loops index both
            // arrays in step.
            var keys = NativeVitalBarFeedback.ProtectionIds;
            // Everything below is built once, on the first call, and kept for the life of the bar.
            if (effectRow == null)
            {
                effectRow = new VisualElement { name = "status-effects", pickingMode = PickingMode.Ignore };
                // Absolutely positioned below the bar so it never pushes the vital bars around;
                // the final place is settled in SizeEffectTargets.
                effectRow.style.position = Position.Absolute;
                // The starting place is right of the host and 42 points below its bottom edge. The
                // placement methods later replace left, top and margins with explicit values.
                effectRow.style.left = Length.Percent(100f);
                effectRow.style.marginLeft = 6f;
                effectRow.style.top = Length.Percent(100f);
                effectRow.style.marginTop = EffectDetailSpace;
                effectRow.style.flexDirection = FlexDirection.Row;
                // Wrapping is what lets the zero-height, full-width break push debuffs onto their
                // own line.
                effectRow.style.flexWrap = Wrap.Wrap;
                EffectHost.Add(effectRow);
                // Re-measure whenever the row's geometry changes.
                effectRow.RegisterCallback<GeometryChangedEvent>(_ => SizeEffectTargets());
                // The label sits at the host's bottom edge, inside the 42-point gap above the
                // row's default place. Rich text is off so effect text shows exactly as returned.
                effectDetail = new Label { name = "status-effect-detail", pickingMode = PickingMode.Ignore, enableRichText = false };
                effectDetail.AddToClassList("hud-status-effect-detail");
                effectDetail.style.position = Position.Absolute;
                effectDetail.style.left = Length.Percent(100f);
                effectDetail.style.marginLeft = 6f;
                effectDetail.style.top = Length.Percent(100f);
                effectDetail.style.display = DisplayStyle.None;
                MenuTextStyles.SetFontSize(effectDetail, 14, 14);
                EffectHost.Add(effectDetail);
                // Protection icons are added before the break, so they remain on the buff side,
                // and CountEffects counts the visible ones as buffs.
                protectionIcons = new VisualElement[keys.Length];
                for (var i = 0; i < keys.Length; i++)
                    protectionIcons[i] = EffectIcon("health-protection-" + keys[i], NativeVitalBarFeedback.ProtectionKeys[i]);
                // A full-width, zero-height child that forces a line wrap between the buff and
                // debuff groups.
                effectBreak = new VisualElement { name = "status-effects-break", pickingMode = PickingMode.Ignore };
                effectBreak.style.width = Length.Percent(100f);
                effectBreak.style.height = 0f;
                effectBreak.style.display = DisplayStyle.None;
                effectRow.Add(effectBreak);
                // The first sizing happens here. After this, the geometry callback repeats it
                // whenever the row changes size.
                SizeEffectTargets();
            }
            var shown = false;
            var afflicted = false;
            for (var i = 0; i < keys.Length; i++)
            {
                // Presence is checked on every call because userData keeps the sprite after an
                // effect ends. The art alone would leave a stale icon showing.
                var present = Array.IndexOf(effects, NativeVitalBarFeedback.ProtectionKeys[i]) >= 0;
                var icon = protectionIcons[i];
                if (present) Art(icon, NativeVitalBarFeedback.ProtectionKeys[i]);
                // An icon shows only when its effect is present and a sprite has resolved.
                // Protection keys with no sprite stay hidden.
                icon.style.display = present && icon.userData != null ? DisplayStyle.Flex : DisplayStyle.None;
                shown |= present && icon.userData != null;
            }
            // All other icons are hidden first. The passes below re-show only the keys in this
            // call's list.
            foreach (var icon in effectIcons.Values)
                icon.style.display = DisplayStyle.None;
            // Two passes: every buff before the break, every debuff after it.
            for (var pass = 0; pass < 2; pass++)
            {
                var debuffs = pass == 1;
                // The break is moved to the end before the debuff pass, and each handled icon is
                // moved to the end as it goes. This leaves the children ordered as protection or
                // hidden icons, buffs in list order, the break, then debuffs. CountEffects depends
                // on this order.
                if (debuffs) effectBreak.BringToFront();
                foreach (var key in effects)
                    if (Array.IndexOf(NativeVitalBarFeedback.ProtectionKeys, key) < 0 && IsDebuff(key) == debuffs)
                    {
                        // Protection keys are excluded in the test above, so they never get a
                        // second icon here.
                        if (!effectIcons.TryGetValue(key, out var icon))
                        {
                            icon = EffectIcon("health-effect-" + key, key);
                            effectIcons[key] = icon;
                            // The debuff tile or scroll corner is chosen once, when the icon is
                            // created. IsDebuff and IsScroll only see the key, so the choice stays
                            // valid for that key.
                            if (debuffs) DebuffTile(icon);
                            else if (HudRuntimeController.IsScroll(key)) ScrollCorner(icon);
                        }
                        // Art runs again for keys already shown so scroll sprites can change. For
                        // other keys it returns at once after the first success.
                        Art(icon, key);
                        icon.BringToFront();
                        var visible = icon.userData != null;
                        icon.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                        if (visible)
                        {
                            if (!debuffs) shown = true;
                            else
                            {
                                afflicted = true;
                                // Example: previous held debuff_a and this call holds debuff_a and
                                // debuff_b. Only debuff_b's tile gets the new-debuff class, for
                                // 700 ms.
                                if (Array.IndexOf(previous, key) < 0)
                                    Highlight(icon.Q(DebuffTileName), "hud-status-debuff-new");
                            }
                        }
                    }
            }
            // A break between empty sides is clutter: it shows only when both sides hold icons.
            effectBreak.style.display = shown && afflicted ? DisplayStyle.Flex : DisplayStyle.None;
            // Scroll effects blink on their own timer while any is present.
            if (Array.Exists(effects, HudRuntimeController.IsScroll))
            {
                // One repeating timer is created on first need. After that it is only paused and
                // resumed, never recreated.
                if (scrollBlink == null)
                    scrollBlink = schedule.Execute(BlinkScrolls).Every(ScrollBlinkMs);
                else scrollBlink.Resume();
            }
            else scrollBlink?.Pause();
            // If the label is showing an effect that has just ended, it is hidden instead of being
            // left to run out its three seconds.
            if (effectDetail.style.display == DisplayStyle.Flex &&
                effectDetail.userData is string shownKey && Array.IndexOf(effects, shownKey) < 0)
                HideEffectDetail();
        }

        /// <summary>
        /// An ordinal prefix test. The two listed keys start with the prefix but are treated as
        /// buffs. Protection keys are filtered out before the row consults this.
        /// </summary>
        public static bool IsDebuff(string key)
        {
            return key.StartsWith("debuff_", StringComparison.Ordinal) &&
                   key != "debuff_9015" && key != "debuff_9040";
        }

        /// <summary>Adds a class to the element and removes it again after
        /// <see cref="DebuffHighlightMs"/> milliseconds.</summary>
        public static void Highlight(VisualElement element, string highlight)
        {
            // A second call within the window schedules a second removal, and the class goes away
            // at the earlier removal's time.
            element.AddToClassList(highlight);
            element.schedule.Execute(() => element.RemoveFromClassList(highlight))
                .StartingIn(DebuffHighlightMs);
        }

        /// <summary>How many cells the row has for each side of the negative break.</summary>
        private void CountEffects(out int buffs, out int debuffs)
        {
            // This reads the inline display that RefreshProtections sets on each icon, not the
            // resolved style, so the counts match the latest refresh without waiting for layout.
            // The break itself counts on neither side.
            buffs = debuffs = 0;
            var afflicted = false;
            foreach (var child in effectRow.Children())
            {
                if (child == effectBreak) afflicted = true;
                else if (child.style.display.value != DisplayStyle.None)
                {
                    if (afflicted) debuffs++;
                    else buffs++;
                }
            }
        }

        /// <summary>Converts the 52-pixel icon target into points through the element's world
        /// scale, places the row and resizes every icon when the size changes.</summary>
        internal void SizeEffectTargets()
        {
            // Nothing is placed before RefreshProtections has built the row.
            if (effectRow == null) return;
            // The screen pixels covered by one local unit. Example: world scale 0.5 and
            // scaledPixelsPerPoint 1.25 give 0.625, so the cell is ceil(52 / 0.625) = 84 points.
            var pixels = (this.LocalToWorld(Vector2.right) - this.LocalToWorld(Vector2.zero)).x * scaledPixelsPerPoint;
            // This also rejects NaN, since any comparison with NaN is false. That covers an
            // element that is not yet laid out or not yet in a panel.
            if (!(pixels > 0f)) return;
            var size = Mathf.Ceil(EffectTargetPixels / pixels);
            // The spot beside the bar face is tried first. The free-area search is the fallback.
            if (!TryPlaceEffectsBesideHealth(size)) PlaceEffectRow(size);
            // Placement is redone on every call because counts change, but icons are resized only
            // when the rounded size itself moves.
            if (size == effectTargetSize) return;
            effectTargetSize = size;
            // The break is skipped because its 100% width and zero height are what make it a line
            // break.
            foreach (var child in effectRow.Children())
                if (child != effectBreak) child.style.width = child.style.height = size;
        }

        /// <summary>Places the row in the free area of the HUD between the party panel and the
        /// minimap, at most five icons per line, avoiding the other visible widgets. Outside the
        /// HUD widget layer the row keeps its default place, five icons wide.</summary>
        private void PlaceEffectRow(float size)
        {
            // The party layer is the host's grandparent. Its name is checked so a bar used
            // elsewhere keeps the default place.
            var party = EffectHost.parent?.parent;
            if (party == null || party.name != "hud-widgets" || party.layout.width <= 0f)
            {
                // Outside the widget layer, only the width changes: five cells in host points.
                effectRow.style.width = size * EffectsPerLine;
                return;
            }
            var partyLayout = party.layout;
            var screen = partyLayout.size;
            // The row's top-left corner in party space: a gap to the right of the host, and the
            // detail space below its bottom edge.
            var origin = EffectHost.ChangeCoordinatesTo(party, new Vector2(layout.width + EffectGap, layout.height + EffectDetailSpace));
            // One cell's width in party units, measured as the difference of two converted points
            // so that scale is included.
            var iconSize = EffectHost.ChangeCoordinatesTo(party, new Vector2(size, 0f)).x -
                           EffectHost.ChangeCoordinatesTo(party, Vector2.zero).x;
            // On a degenerate conversion the previous placement is kept unchanged.
            if (!(iconSize > 0f) || float.IsNaN(origin.x) || float.IsNaN(origin.y)) return;
            // Everything above this line is ignored by the search. The row is only ever placed at
            // or below it.
            var bottom = Mathf.Clamp(origin.y, 0f, screen.y);
            // The row never starts left of 288 (282 + 6), whatever the host's position.
            var left = Mathf.Max(origin.x, CompactPartyRight + EffectGap);
            var occupied = new List<Rect>(party.childCount);
            var minimapLeft = screen.x;
            foreach (var child in party.Children())
            {
                // Only visible widgets with a positive area can block the row.
                if (child.resolvedStyle.display == DisplayStyle.None) continue;
                var rect = party.WorldToLocal(child.worldBound);
                if (!(rect.width > 0f && rect.height > 0f)) continue;
                // A visible party widget pushes the row's left edge to 6 past its right side, and
                // the minimap's left edge becomes the right limit.
                if (child.name == "party") left = Mathf.Max(left, rect.xMax + EffectGap);
                if (child.name == "minimap") minimapLeft = rect.xMin;
                // A widget that ends at or above the line cannot collide with the row. The others
                // are shifted so that the line becomes y = 0 of the search space.
                if (rect.yMax <= bottom) continue;
                rect.y -= bottom;
                occupied.Add(rect);
            }
            CountEffects(out var buffs, out var debuffs);
            var count = Mathf.Max(buffs, debuffs);
            // Example: minimap at 900, left 300 and cell 40 give 15 cells, clamped to 5. Three
            // icons on the larger side then trim this to 3.
            var columns = Mathf.Clamp(Mathf.FloorToInt((minimapLeft - left) / iconSize), 1, EffectsPerLine);
            columns = Mathf.Min(columns, Mathf.Max(1, count));
            var width = columns * iconSize;
            // Example: 3 buffs and 4 debuffs give 4 columns and ceil(3/4) + ceil(4/4) = 2 lines.
            // With no icons there is still 1 line.
            var lines = Mathf.Max(1f, Mathf.Ceil(buffs / (float)columns) + Mathf.Ceil(debuffs / (float)columns));
            // The extra height is the 42-point detail space re-expressed in cells, so the label's
            // room travels with the row.
            var height = (lines + EffectDetailSpace / size) * iconSize;
            // The wanted x is clamped so the row's full width stays on screen. If the row is wider
            // than the screen, x becomes 0.
            var wanted = new Rect(Mathf.Clamp(left, 0f, Mathf.Max(0f, screen.x - width)), 0f, width, height);
            screen.y -= bottom;
            // If the free-place search fails, the row is drawn at the wanted rectangle even though
            // it overlaps.
            var position = HudLayoutRules.TryFreePlace(wanted, occupied.ToArray(), screen, out var placed, null, null, true) ? placed : wanted;
            // The search result is shifted back down by the line offset before being converted
            // into host coordinates.
            var local = party.ChangeCoordinatesTo(EffectHost, position.position + new Vector2(0f, bottom));
            effectRow.style.marginLeft = effectRow.style.marginTop = 0f;
            effectRow.style.left = local.x;
            effectRow.style.top = local.y;
            // The width is set in host points, because the child cells are sized in host points,
            // not party units.
            effectRow.style.width = columns * size;
            effectDetail.style.marginLeft = effectDetail.style.marginTop = 0f;
            effectDetail.style.left = local.x;
            // In both placed layouts the detail label goes directly under the last icon line,
            // inside the reserved height.
            effectDetail.style.top = local.y + lines * size;
        }

        /// <summary>Places the row right beside the bar's face when every side fits on one line
        /// inside the HUD and overlaps no visible widget; returns false otherwise.</summary>
        private bool TryPlaceEffectsBesideHealth(float size)
        {
            // This uses the same widget-layer test as PlaceEffectRow. Failing it sends the caller
            // to that method.
            var party = EffectHost.parent?.parent;
            if (party == null || party.name != "hud-widgets" || party.layout.width <= 0f) return false;
            CountEffects(out var buffs, out var debuffs);
            var count = Mathf.Max(buffs, debuffs);
            // One line per non-empty side, so a single-sided row takes one line and a mixed row
            // takes two.
            var lines = (buffs > 0 ? 1 : 0) + (debuffs > 0 ? 1 : 0);
            // No icons, or more than five on either side, would not fit one line per side.
            if (count == 0 || count > EffectsPerLine) return false;
            // The bar's face is the host's parent, measured in party space.
            var face = party.WorldToLocal(EffectHost.parent.worldBound);
            // The first line is centred on the host's vertical middle.
            var origin = EffectHost.ChangeCoordinatesTo(party, new Vector2(0f, layout.height / 2f));
            var cell = EffectHost.ChangeCoordinatesTo(party, new Vector2(size, 0f)).x - origin.x;
            if (!(cell > 0f) || !float.IsFinite(face.xMax) || !float.IsFinite(origin.y)) return false;
            // Example: face right edge 400, cell 30, size 15, 2 icons on 2 lines. The rectangle
            // starts at x 406, is 60 wide and is 60 + 84 tall.
            var rect = new Rect(face.xMax + EffectGap, origin.y - cell / 2f,
                count * cell, lines * cell + EffectDetailSpace * cell / size);
            // Only the top, right and bottom edges are checked against the layer. The left edge is
            // already past the face.
            if (rect.yMin < 0f || rect.xMax > party.layout.width ||
                rect.yMax > party.layout.height) return false;
            foreach (var child in party.Children())
            {
                if (child.resolvedStyle.display == DisplayStyle.None) continue;
                // Any visible party widget rules this spot out even when it does not overlap, as
                // does any other visible widget that overlaps.
                if (child.name == "party" || rect.Overlaps(party.WorldToLocal(child.worldBound))) return false;
            }
            var local = party.ChangeCoordinatesTo(EffectHost, rect.position);
            effectRow.style.marginLeft = effectRow.style.marginTop = 0f;
            effectRow.style.left = local.x;
            effectRow.style.top = local.y;
            // Host-point width for exactly the larger side's count, so each side fits on one line.
            effectRow.style.width = count * size;
            effectDetail.style.marginLeft = effectDetail.style.marginTop = 0f;
            effectDetail.style.left = local.x;
            effectDetail.style.top = local.y + lines * size;
            return true;
        }

        /// <summary>
        /// Creates an icon at the current target size and appends it to the row. Its position among
        /// the children is later fixed by the BringToFront calls.
        /// </summary>
        private VisualElement EffectIcon(string name, string key)
        {
            var icon = new VisualElement { name = name, pickingMode = PickingMode.Position };
            icon.style.width = icon.style.height = effectTargetSize;
            icon.style.flexShrink = 0f;
            // The art stays a fixed 16 pixels, centred, while the cell scales to the 52-pixel
            // target.
            icon.style.backgroundSize = new BackgroundSize(Length.Pixels(EffectArtSize), Length.Pixels(EffectArtSize));
            icon.style.backgroundPositionX = new BackgroundPosition(BackgroundPositionKeyword.Center);
            icon.style.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Center);
            icon.style.backgroundRepeat = new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat);
            // Hover only reacts to a mouse, so touch and pen reach the detail label through the
            // press handler below.
            icon.RegisterCallback<PointerEnterEvent>(e =>
            {
                if (e.pointerType == PointerType.mouse) ShowEffectDetail(key);
            });
            icon.RegisterCallback<PointerLeaveEvent>(e =>
            {
                if (e.pointerType == PointerType.mouse) HideEffectDetail();
            });
            // Unlike the bars, these icons receive input: a press shows the effect's detail
            // and is not passed on.
            icon.RegisterCallback<PointerDownEvent>(e =>
            {
                ShowEffectDetail(key);
                e.StopPropagation();
            });
            // Appending puts new protection icons ahead of the break. New effect icons are moved
            // later by BringToFront.
            effectRow.Add(icon);
            return icon;
        }

        /// <summary>Resolves one icon's sprite and sets it on the debuff tile when there is
        /// one, otherwise on the icon itself. Scroll sprites are re-resolved every time.</summary>
        private static void Art(VisualElement icon, string key)
        {
            // Scroll sprites are looked up again on each call. Other keys stop after their first
            // resolved sprite.
            var scroll = HudRuntimeController.IsScroll(key);
            if (icon.userData != null && !scroll) return;
            var database = list_of_resourcesDB.instance;
            // Non-scroll art comes from the resource database's atlas, and is null while the
            // database or its atlas is missing.
            var sprite = scroll ? HudRuntimeController.ScrollSprite(key) :
                database == null || database.all_atlas == null ? null :
                    database.getSpriteFromAllAtlas(key);
            // A missing sprite leaves userData null, so callers keep the icon hidden. Setting the
            // same sprite again is skipped.
            if (sprite == null || (object)sprite == icon.userData) return;
            (icon.Q(DebuffTileName) ?? icon).style.backgroundImage = new StyleBackground(sprite);
            // userData holds the sprite and doubles as the "has art" flag read by
            // RefreshProtections.
            icon.userData = sprite;
        }

        /// <summary>Name of the framed child that carries a debuff's art.</summary>
        public const string DebuffTileName = "debuff-tile";

        /// <summary>Name of the corner marker inside a scroll effect's frame.</summary>
        public const string ScrollCornerName = "scroll-corner";
        /// <summary>
        /// The half-period of the blink, so a full dim-and-restore cycle takes one second.
        /// </summary>
        public const long ScrollBlinkMs = 500;
        public const float ScrollBlinkOpacity = 0.35f;
        private IVisualElementScheduledItem scrollBlink;
        private bool scrollBlinkDim;

        /// <summary>Toggles scroll icons between 35% and full opacity while their remaining
        /// time is under five minutes.</summary>
        internal void BlinkScrolls()
        {
            // The flag flips on each tick. Scrolls dim on every other tick and are restored on the
            // ticks in between.
            scrollBlinkDim = !scrollBlinkDim;
            foreach (var key in shownEffects)
                if (HudRuntimeController.IsScroll(key) && effectIcons.TryGetValue(key, out var icon))
                {
                    // While Clock is zero, scroll icons stay at full opacity even when almost
                    // expired.
                    var visible = scrollBlinkDim && Clock != 0f &&
                                  HudRuntimeController.ScrollSecondsLeft(key) < 60 * 5;
                    icon.style.opacity = visible ? ScrollBlinkOpacity : 1f;
                }
        }

        /// <summary>
        /// A fixed 22-point child carries the debuff's art so the frame class can style it apart
        /// from the cell. It copies the icon's background settings because Art sets the image on
        /// the tile instead.
        /// </summary>
        private static void DebuffTile(VisualElement icon)
        {
            // A centred child of its own that carries the debuff's art inside its frame.
            var tile = new VisualElement { name = DebuffTileName, pickingMode = PickingMode.Ignore };
            tile.AddToClassList("hud-status-debuff");
            tile.style.width = tile.style.height = 22f;
            tile.style.backgroundSize = icon.style.backgroundSize;
            tile.style.backgroundPositionX = icon.style.backgroundPositionX;
            tile.style.backgroundPositionY = icon.style.backgroundPositionY;
            tile.style.backgroundRepeat = icon.style.backgroundRepeat;
            icon.style.alignItems = Align.Center;
            icon.style.justifyContent = Justify.Center;
            icon.Add(tile);
        }

        /// <summary>
        /// A frame holding the corner marker, both styled entirely by their USS classes and centred
        /// in the cell.
        /// </summary>
        private static void ScrollCorner(VisualElement icon)
        {
            var frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("hud-status-scroll-frame");
            var corner = new VisualElement { name = ScrollCornerName, pickingMode = PickingMode.Ignore };
            corner.AddToClassList("hud-status-scroll-corner");
            frame.Add(corner);
            icon.style.alignItems = Align.Center;
            icon.style.justifyContent = Justify.Center;
            icon.Add(frame);
        }

        /// <summary>
        /// Turns an effect key into a localisation key. Example: "debuff_12" becomes "debuff.12" at
        /// the first Replace, because "debuff_" contains "buff_". The second Replace then finds
        /// nothing.
        /// </summary>
        public static string EffectName(string key)
        {
            var name = key.Replace("buff_", "buff.").Replace("debuff_", "debuff.");
            // The localisation key is prefixed with ui.status., and PlayerStatusText supplies the
            // fallback name.
            return DifficultyPanelController.Localize("ui.status." + name, PlayerStatusText.Name(name));
        }

        /// <summary>Shows the detail text of the hovered or tapped effect beside the row. The
        /// text refreshes every half second while shown and hides after three seconds.</summary>
        public void ShowEffectDetail(string key)
        {
            // Nothing happens before RefreshProtections has created the label.
            if (effectDetail == null) return;
            effectDetail.text = HudRuntimeController.EffectDetail(key);
            // The key is stored so the refresh tick can re-read the text and RefreshProtections
            // can hide the label when the effect ends.
            effectDetail.userData = key;
            effectDetail.style.display = DisplayStyle.Flex;
            effectDetailHide?.Pause();
            // Each show cancels the pending hide and starts a new three-second one, so repeated
            // hovers or presses extend the display.
            effectDetailHide = schedule.Execute(HideEffectDetail).StartingIn(3000);
            // A single repeating refresh timer is created once and then only paused and resumed.
            if (effectDetailTick == null)
                effectDetailTick = schedule.Execute(RefreshEffectDetail).Every(RefreshMs);
            else effectDetailTick.Resume();
        }

        private const long RefreshMs = 500;
        private IVisualElementScheduledItem effectDetailTick;

        /// <summary>
        /// Re-reads the detail text while the label is shown, so values that count down keep
        /// updating.
        /// </summary>
        private void RefreshEffectDetail()
        {
            if (effectDetail != null && effectDetail.userData is string key)
                effectDetail.text = HudRuntimeController.EffectDetail(key);
        }

        public void HideEffectDetail()
        {
            if (effectDetail == null) return;
            effectDetail.style.display = DisplayStyle.None;
            effectDetail.userData = null;
            // Hiding stops the refresh tick. A pending hide timer may still fire later, which only
            // repeats this hide.
            effectDetailTick?.Pause();
        }

        /// <summary>
        /// The hex string is parsed on each call, which happens every time the dial or hold outline
        /// is drawn.
        /// </summary>
        internal static Color ColorOf(string hex)
        {
            ColorUtility.TryParseHtmlString(hex, out var color);
            return color;
        }

        /// <summary>
        /// A gradient rectangle made of four vertices. Colour a is on the left or top edge and b on
        /// the right or bottom edge, depending on horizontal.
        /// </summary>
        private static void Quad(MeshGenerationContext context, Rect rect, Color a, Color b, bool horizontal = false)
        {
            // Empty rectangles, such as the Rect.zero that LossRect and GainRect return, add no
            // mesh.
            if (rect.width <= 0f || rect.height <= 0f) return;
            var mesh = context.Allocate(4, 6);
            // Vertices go top-left, top-right, bottom-right, bottom-left.
            var vertex = new Vertex { tint = a, position = new Vector3(rect.x, rect.y, Vertex.nearZ) };
            mesh.SetNextVertex(vertex);
            vertex.position = new Vector3(rect.xMax, rect.y, Vertex.nearZ);
            vertex.tint = horizontal ? b : a;
            mesh.SetNextVertex(vertex);
            vertex.position = new Vector3(rect.xMax, rect.yMax, Vertex.nearZ);
            vertex.tint = b;
            mesh.SetNextVertex(vertex);
            vertex.position = new Vector3(rect.x, rect.yMax, Vertex.nearZ);
            vertex.tint = horizontal ? a : b;
            mesh.SetNextVertex(vertex);
            // Two triangles, 0-1-2 and 2-3-0, cover the rectangle.
            mesh.SetNextIndex(0); mesh.SetNextIndex(1); mesh.SetNextIndex(2);
            mesh.SetNextIndex(2); mesh.SetNextIndex(3); mesh.SetNextIndex(0);
        }

        /// <summary>The size the cached hold outline was built for.</summary>
        private float holdWidth = -1f, holdHeight = -1f;
        /// <summary>How many times the hold outline has been rebuilt.</summary>
        internal int HoldOutlineBuilds;

        /// <summary>
        /// Outline points reused across frames while the size stays the same.
        /// </summary>
        private Vector2[] holdPoints;

        /// <summary>The start point, four corners of nine points each and the closing point.</summary>
        private const int HoldOutlinePoints = 38;
        private float holdLength;

        /// <summary>
        /// Returns the cached outline of a rounded rectangle with radius 8, inset 2 from each edge,
        /// plus its total path length.
        /// </summary>
        private Vector2[] HoldOutline(float width, float height, out float length)
        {
            // Only a change in width or height rebuilds the outline.
            if (holdPoints != null && width == holdWidth && height == holdHeight)
            {
                length = holdLength;
                return holdPoints;
            }
            if (holdPoints == null) holdPoints = new Vector2[HoldOutlinePoints];
            holdWidth = width;
            holdHeight = height;
            HoldOutlineBuilds++;
            // A local helper that reads a point back from the shared array.
            Vector2 At(int i) => holdPoints[i];
            var count = 0;
            const float r = 8f;
            const float m = 2f;
            const float margin = 2f;
            float right = width - margin, bottom = height - margin;
            // The path starts on the top edge where the top-left arc ends. Example: width 100
            // gives (10, 2), and the straight top edge runs to (90, 2).
            holdPoints[count++] = new Vector2(m + r, margin);
            for (var corner = 0; corner < 4; corner++)
            {
                Vector2 center;
                switch (corner)
                {
                    // Arc centres, clockwise from top-right. In y-down UI space, -90 degrees
                    // points up, so each corner sweeps a quarter turn clockwise.
                    case 0: center = new Vector2(right - r, margin + r); break;
                    case 1: center = new Vector2(right - r, bottom - r); break;
                    case 2: center = new Vector2(m + r, bottom - r); break;
                    default: center = new Vector2(m + r, margin + r); break;
                }
                for (var i = 0; i <= 8; i++)
                {
                    // Nine points per corner at 11.25-degree steps, endpoints included. The
                    // straight edges come from the jump between one corner's last point and the
                    // next corner's first.
                    var radians = (-90 + corner * 90 + i * 90f / 8f) * Mathf.Deg2Rad;
                    holdPoints[count++] = center + new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)) * r;
                }
            }
            // Repeating the start point closes the loop, so a value of 1 draws the whole outline.
            holdPoints[count++] = At(0);
            length = 0f;
            // The length is the sum of chord lengths. The hold drawing spends this budget segment
            // by segment.
            for (var i = 1; i < count; i++) length += Vector2.Distance(At(i - 1), At(i));
            holdLength = length;
            return holdPoints;
        }

        /// <summary>The fill's drawn rect in bar-local points.</summary>
        public Rect CurrentFillRect => new Rect(0f, 0f, contentRect.width * Mathf.Clamp01(Value), contentRect.height);

        /// <summary>The recent-change bands in bar-local points, or an empty rect while the
        /// bands are invisible — loss starts at the new fill, gain ends at it.</summary>
        public Rect LossRect => Feedback == null || Feedback.LossOpacity <= 0f
            ? Rect.zero : FeedbackRect(Value, Feedback.LossEnd);

        /// <summary>
        /// Example: width 200, GainStart 0.2 and Value 0.5 give a band from x 40 that is 60 wide.
        /// </summary>
        public Rect GainRect => Feedback == null || Feedback.GainOpacity <= 0f
            ? Rect.zero : FeedbackRect(Feedback.GainStart, Value);

        /// <summary>
        /// Both ends are clamped to 0..1, and a reversed pair becomes zero width, which Quad then
        /// skips.
        /// </summary>
        private Rect FeedbackRect(float start, float end)
        {
            var left = contentRect.width * Mathf.Clamp01(start);
            return new Rect(left, 0f, contentRect.width * Mathf.Max(0f, Mathf.Clamp01(end) - Mathf.Clamp01(start)), contentRect.height);
        }

        /// <summary>
        /// An unchanged value does not trigger a repaint.
        /// </summary>
        public void SetValue(float value)
        {
            if (Value == value) return;
            Value = value;
            MarkDirtyRepaint();
        }

        /// <summary>Advances the recent-change model and repaints only when its state moved.</summary>
        public void RefreshFeedback(float now)
        {
            // Only liquid bars that have a feedback model take part. Other kinds ignore the call.
            if (Kind != "liquid" || Feedback == null) return;
            var current = Feedback.Current;
            var lossEnd = Feedback.LossEnd;
            var lossOpacity = Feedback.LossOpacity;
            var gainStart = Feedback.GainStart;
            var gainOpacity = Feedback.GainOpacity;
            // Set receives the current fill and the caller's timestamp. The five values captured
            // before it let the check below repaint only when the model actually changed.
            Feedback.Set(Value, now);
            if (Feedback.Current != current || Feedback.LossEnd != lossEnd || Feedback.LossOpacity != lossOpacity ||
                Feedback.GainStart != gainStart || Feedback.GainOpacity != gainOpacity) MarkDirtyRepaint();
        }

        /// <summary>
        /// Dispatches on Kind. Each branch returns once done, and a kind that matches no branch
        /// draws nothing.
        /// </summary>
        private void Draw(MeshGenerationContext context)
        {
            var rect = contentRect;
            // Boxes smaller than one point in either direction are not drawn.
            if (rect.width < 1f || rect.height < 1f) return;
            var p = context.painter2D;
            if (Kind == "chat-back" || Kind == "party-back")
            {
                // A flat tint that fades out horizontally towards the right.
                var backing = new Color(0.04f, 0.11f, 0.16f, Kind == "chat-back" ? 0.78f : 0.92f);
                var faded = new Color(backing.r, backing.g, backing.b, 0f);
                // The party backing holds most of its density across 85% of the width, fading from
                // 0.92 to 0.66 alpha, then fades to zero over the last 15%. The chat backing fades
                // across its whole width.
                if (Kind == "party-back")
                {
                    Quad(context, new Rect(0f, 0f, rect.width * 0.85f, rect.height), backing,
                        new Color(backing.r, backing.g, backing.b, 0.66f), true);
                    Quad(context, new Rect(rect.width * 0.85f, 0f, rect.width * 0.15f, rect.height),
                        new Color(backing.r, backing.g, backing.b, 0.66f), faded, true);
                }
                else Quad(context, rect, backing, faded, true);
                return;
            }
            if (Kind == "health-edge")
            {
                // This returns for zero, negative and NaN values, so the edge appears only when
                // Value is positive.
                if (!(Value > 0f)) return;
                var red = new Color(0.75f, 0.02f, 0.05f, Mathf.Clamp01(Value));
                var transparent = new Color(red.r, red.g, red.b, 0f);
                // Value sets the alpha. Side bands are 9% of the width and top and bottom bands
                // are 13% of the height, all fading inward, so the corners are tinted twice.
                Quad(context, new Rect(0f, 0f, rect.width * 0.09f, rect.height), red, transparent, true);
                Quad(context, new Rect(rect.width * 0.91f, 0f, rect.width * 0.09f, rect.height), transparent, red, true);
                Quad(context, new Rect(0f, 0f, rect.width, rect.height * 0.13f), red, transparent);
                Quad(context, new Rect(0f, rect.height * 0.87f, rect.width, rect.height * 0.13f), transparent, red);
                return;
            }
            if (Kind == "liquid" || Kind == "experience")
            {
                // The fill drops straight to its current level; behind it the liquid bar keeps
                // fading loss and gain bands. The fill is shaded highlight-to-mid over its
                // upper 35% and mid-to-shadow below.
                var fillWidth = CurrentFillRect.width;
                // The split reuses ScrollBlinkOpacity (0.35), which is also the wave offset and
                // part of the flame alpha, so changing that constant changes all three.
                var split = ScrollBlinkOpacity;
                Quad(context, new Rect(0f, 0f, fillWidth, rect.height * split), barHighlight, barMid, false);
                Quad(context, new Rect(0f, rect.height * split, fillWidth, rect.height * (1f - split)),
                    barMid, barShadow, false);
                // Loss and gain bands are drawn after the fill. Both share the fill's row and sit
                // to its right (loss) or inside its end (gain).
                if (Kind == "liquid" && Feedback != null)
                {
                    var loss = new Color(1f, 0.72f, 0.32f, Feedback.LossOpacity * 0.85f);
                    var gain = new Color(0.72f, 1f, 0.86f, Feedback.GainOpacity * 0.7f);
                    Quad(context, LossRect, loss, loss);
                    Quad(context, GainRect, gain, gain);
                }
                // Wave lines are drawn only on liquid bars with more than a pixel of fill, on top
                // of the bands.
                if (Kind == "liquid" && fillWidth > 1f)
                {
                    p.strokeColor = new Color(1f, 1f, 1f, 0.18f);
                    p.lineWidth = 0.6f;
                    var amount = fillWidth;
                    for (var line = 0; line < 2; line++)
                    {
                        p.BeginPath();
                        for (var i = 0; i <= 40; i++)
                        {
                            var x = (float)amount * i / 40f;
                            // Two lines of 41 samples each, centred at 30% and 65% of the height.
                            // Each swings ±12% of the height and drifts with Clock, with the
                            // second line phase-shifted by one radian.
                            var y = rect.height * (0.3f + line * ScrollBlinkOpacity + Mathf.Sin(x / 18f - Clock * 1.3f + line) * 0.12f);
                            if (i == 0) p.MoveTo(new Vector2(x, y)); else p.LineTo(new Vector2(x, y));
                        }
                        p.Stroke();
                    }
                }
                return;
            }
            if (Kind == "menu-ring")
            {
                // A filled disc in the right border colour, a middle ring with two brighter arcs
                // at top and bottom, and an inner ring joined to it by four spokes. Colours come
                // from the element's resolved border colours.
                var center = new Vector2(rect.width * 0.5f, rect.height * 0.5f);
                // Every radius below is an offset from half the smaller side, so the ring stays
                // circular in a non-square box.
                var r = Mathf.Min(rect.width, rect.height) * 0.5f;
                var style = resolvedStyle;
                var rim = style.borderRightColor;
                var lavender = style.borderTopColor;
                var green = style.borderBottomColor;
                var dot = style.borderLeftColor;
                p.fillColor = rim;
                // The filled disc uses the right border colour and sits just inside the outer
                // edge.
                p.BeginPath(); p.Arc(center, r - 0.35f, Angle.Degrees(0f), Angle.Degrees(360f)); p.ClosePath(); p.Fill();
                // The middle ring, 1.55 inside the edge. Its highlight arcs span -135 to -45
                // degrees (top) and 45 to 135 degrees (bottom) in y-down space.
                var middle = r - 1.55f;
                p.lineWidth = 1.65f;
                p.lineCap = LineCap.Butt;
                p.strokeColor = Color.Lerp(green, lavender, 0.42f);
                p.BeginPath();
                p.Arc(center, middle, Angle.Degrees(0f), Angle.Degrees(360f)); p.ClosePath(); p.Stroke();
                p.lineWidth = 1.45f;
                p.lineCap = LineCap.Round;
                p.strokeColor = Color.Lerp(green, lavender, 0.78f);
                p.BeginPath(); p.Arc(center, middle, Angle.Degrees(-135f), Angle.Degrees(-45f)); p.Stroke();
                p.BeginPath(); p.Arc(center, middle, Angle.Degrees(45f), Angle.Degrees(135f)); p.Stroke();
                var inner = r - 4.1f;
                // The inner ring and spokes appear only when r exceeds 8.1, so small rings show
                // just the disc and middle ring.
                if (inner > 4f)
                {
                    p.lineWidth = 0.95f;
                    p.lineCap = LineCap.Butt;
                    p.strokeColor = Color.Lerp(dot, green, 0.55f);
                    p.BeginPath();
                    p.Arc(center, inner, Angle.Degrees(0f), Angle.Degrees(360f)); p.ClosePath(); p.Stroke();
                    p.lineWidth = 1.15f;
                    p.lineCap = LineCap.Round;
                    p.strokeColor = Color.Lerp(green, lavender, 0.65f);
                    for (var corner = 0; corner < 4; corner++)
                    {
                        // The spokes point right, down, left and up, running from just outside the
                        // inner ring to just inside the middle one.
                        var angle = corner * 90 * Mathf.Deg2Rad;
                        var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                        p.BeginPath();
                        p.MoveTo(center + direction * (inner + 0.35f));
                        p.LineTo(center + direction * (middle - 0.55f));
                        p.Stroke();
                    }
                }
                return;
            }
            if (Kind == "dial" || Kind == "cooldown" || Kind == "hold")
            {
                var center = new Vector2(rect.width / 2f, rect.height / 2f);
                // Three points of inset keep round caps and the stroke width inside the box.
                var radius = Mathf.Min(rect.width, rect.height) / 2f - 3f;
                if (Kind == "dial")
                {
                    // A darkened disc, a 270° track and a value arc over it, both round-capped.
                    p.fillColor = new Color(0.04f, 0.11f, 0.16f, 0.72f);
                    // The backing disc sits 2 inside the track radius.
                    p.BeginPath(); p.Arc(center, radius - 2f, Angle.Degrees(0f), Angle.Degrees(360f)); p.Fill();
                    p.lineWidth = 2.5f;
                    p.lineCap = LineCap.Round;
                    p.strokeColor = ColorOf("#49635e");
                    // In y-down space, 135 degrees is lower-left and 405 is lower-right, so the
                    // 270-degree track passes over the top with its gap at the bottom.
                    p.BeginPath(); p.Arc(center, radius, Angle.Degrees(135f), Angle.Degrees(405f)); p.Stroke();
                    p.strokeColor = ColorOf("#b3c49f");
                    p.BeginPath();
                    // Example: Value 0.5 ends the arc at 270 degrees, which is straight up.
                    p.Arc(center, radius, Angle.Degrees(135f), Angle.Degrees(135f + 270f * Mathf.Clamp01(Value)));
                    p.Stroke();
                    return;
                }
                if (Value > 0f && Kind == "hold")
                {
                    // A 2-point line traced along the rounded-rectangle outline, growing with
                    // the value.
                    p.strokeColor = ColorOf("#ff8992");
                    p.lineWidth = 2f;
                    // Only hold reaches here with a positive value. Cooldown with a positive value
                    // takes the wipe branch, and zero or negative values draw nothing.
                    var points = HoldOutline(rect.width, rect.height, out var total);
                    var remaining = total * Mathf.Clamp01(Value);
                    p.BeginPath();
                    p.MoveTo(points[0]);
                    // Whole segments are drawn until the budget runs out, and the last one is cut
                    // by lerp. Example: total 200 and Value 0.25 give a 50-point stroke from the
                    // top edge start. The 0.001 floor keeps the division defined for repeated
                    // points.
                    for (var i = 1; i < points.Length && remaining > 0f; i++)
                    {
                        var length = Vector2.Distance(points[i - 1], points[i]);
                        p.LineTo(Vector2.Lerp(points[i - 1], points[i], Mathf.Min(1f, remaining / Mathf.Max(0.001f, length))));
                        remaining -= length;
                    }
                    p.Stroke();
                }
                else if (Value > 0f)
                {
                    // A radial wipe: a dark sector sweeping clockwise from the top.
                    p.fillColor = new Color(0.02f, 0.06f, 0.09f, 0.78f);
                    p.BeginPath();
                    p.MoveTo(center);
                    // The sector starts at the top and grows clockwise. Example: Value 0.25 sweeps
                    // from -90 to 0 degrees, covering the top-right quarter.
                    p.Arc(center, radius, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * Mathf.Clamp01(Value)));
                    p.ClosePath(); p.Fill();
                }
                return;
            }
            if (Kind == "fire")
            {
                // Three overlapping tongues, each pulsing at its own rate and phase, drawn back to
                // front with later tongues lighter.
                for (var tongue = 0; tongue < 3; tongue++)
                {
                    // pulse stays between 0 and 1. The tongue frequencies are 2.1, 2.4 and 2.7,
                    // with phase offsets of 0, 2 and 4 radians.
                    var pulse = 0.5f + 0.5f * Mathf.Sin(Clock * (2.1f + tongue * 0.3f) + tongue * 2);
                    // Each tongue starts 20% further right and spans 52% of the width.
                    var baseX = rect.width * (0.03f + tongue * 0.2f);
                    var baseRight = baseX + rect.width * 0.52f;
                    // A larger pulse raises the tip, from 19% of the height at pulse 0 to 5% at
                    // pulse 1.
                    var tip = rect.height * (0.05f + (1f - pulse) * 0.14f);
                    // Alpha runs from 0.65 to 1.0 with the pulse.
                    p.fillColor = new Color(0.65f + tongue * 0.1f, 0.1f + tongue * 0.04f, 0.18f + tongue * 0.03f,
                        0.65f + pulse * ScrollBlinkOpacity);
                    p.BeginPath();
                    // Each tongue starts and ends at the bottom centre, rises along the left to
                    // its tip, crosses and comes down the right side. The fixed offsets of 3 to 12
                    // are in points and do not scale with the box.
                    p.MoveTo(new Vector2(rect.width * 0.5f, rect.height * 0.95f));
                    p.BezierCurveTo(new Vector2(baseX - 3, rect.height * 0.8f), new Vector2(baseX, rect.height * 0.5f),
                        new Vector2(baseX + 4, tip));
                    p.BezierCurveTo(new Vector2(baseX + 12, rect.height * 0.4f), new Vector2(baseRight - 8, rect.height * 0.45f),
                        new Vector2(baseRight - 4, tip + 8));
                    p.BezierCurveTo(new Vector2(baseRight + 8, rect.height * 0.7f), new Vector2(baseRight, rect.height),
                        new Vector2(rect.width * 0.5f, rect.height * 0.95f));
                    p.ClosePath(); p.Fill();
                }
            }
        }
    }
}
