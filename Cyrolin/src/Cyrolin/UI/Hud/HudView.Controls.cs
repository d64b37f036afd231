/*
 * Builds the HUD's interactive controls: skill and potion buttons with cooldown overlays and key
 * hints, the phone joystick or d-pad, the experience bar, the notice banner and the party invite
 * cards. Each non-empty ability button is stored in the cooldowns list together with its overlay,
 * timer and count label, so later updates can drive them. Joystick and Dpad both send pointer
 * input through PadInput, which keeps a single owning pointer, writes movement state into Data and
 * stores a resetJoystick callback. Invites finds free gaps with FreeSlot and moves noticeTop below
 * the cards it places, and Notice reads noticeTop, so Invites has to run before Notice for the
 * banner to clear the cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    public sealed partial class HudView : IDisposable
    {
        /// <summary>
        /// Builds one ability button; round selects a skill, otherwise a potion. The content takes
        /// one of four forms: an inventory tile (swap), an icon, a blank label for an empty skill,
        /// or a faded placeholder for an empty potion.
        /// </summary>
        void Ability(VisualElement host, string name, HudAbility ability, int index, float size, bool round, string slot)
        {
            // For index 1 this gives "skill:1" on a round button and "potion:1" otherwise;
            // CombatAllowed is checked at click time, not when the button is built.
            string action = (round ? "skill:" : "potion:") + index;
            var button = Control(host, name, null, () => { if (CombatAllowed()) Request(action); }, true);
            // && binds tighter than ||, so the slot is empty when ability is null or when it has
            // neither a sprite nor an icon name; the null test runs first.
            bool empty = ability == null || ability.sprite == null && string.IsNullOrEmpty(ability.icon);
            button.EnableInClassList("hud-empty-skill", empty);
            if (!empty && round) button.AddToClassList("hud-skill-art");
            // Only a filled potion that carries an inventory item uses the tile; in that case the
            // tile replaces the icon and the separate count label.
            bool swap = !empty && !round && ability.item != null;
            if (!empty && !ability.locked && !string.IsNullOrEmpty(ability.name)) MenuTooltipHost.Ask(button, true).tooltip = ability.name;
            Label count = null;
            if (swap)
            {
                // no frame: the tile strips its own chrome in PotionSlot
                PotionSlot(button, ability.item, size);
            }
            else if (!empty)
            {
                // The art is inset by PotionArtInset on every side; with size 60 and an inset of
                // 0.1 the icon would sit at 6,6 and be 48 square.
                float pad = size * PotionArtInset;
                var icon = Node(button, "ability-icon", "hud-icon");
                Place(icon, pad, pad, size * (1f - 2 * PotionArtInset), size * (1f - 2 * PotionArtInset));
                // A direct sprite wins over the art looked up by icon name.
                icon.style.backgroundImage = new StyleBackground(ability.sprite != null ? ability.sprite : Art(ability.icon));
                KeepAspect(icon);
                Round(icon, size);
            }
            else if (round)
            {
                // An empty skill gets an empty, wrapping label that starts 15% down the button
                // instead of an icon.
                var label = OwnedText(button, "", 0, size * 0.15f, size, 20, 14);
                label.name = "ability-label";
                label.style.unityTextAlign = TextAnchor.MiddleCenter;
                label.style.whiteSpace = WhiteSpace.Normal;
            }
            else
            {
                var empty_slot = Node(button, "ability-empty", "hud-icon");
                Place(empty_slot, size * 0.2f, size * 0.2f, size * 0.6f, size * 0.6f);
                // Index 0 shows the HP placeholder; any other index shows the MP one.
                empty_slot.style.backgroundImage = new StyleBackground(Art(index == 0 ? EmptyHpPotionArt : EmptyMpPotionArt));
                KeepAspect(empty_slot);
                empty_slot.style.opacity = 0.35f;
                button.tooltip = HudCopy.Text("Empty");
            }
            // Every button, empty or not, gets the cooldown overlay (starting at 0) and the timer
            // text, so the child layout is the same in every state.
            var overlay = new HudDrawing("cooldown"){ Value = 0 };
            button.Add(overlay); overlay.AddToClassList("hud-fill");
            var time = Text(button, "", 0, size * (round ? 0.28f : 0.3f), size, round ? 28 : 26, round ? 24 : 21);
            time.style.unityTextAlign = TextAnchor.MiddleCenter;
            if (round) time.AddToClassList("hud-cooldown-text");
            if (!round && !swap)
            {
                // potion count lives on the tile in the swap mode
                count = Text(button, ability != null ? ability.count.ToString() : "0", 0, size - 24, 20, 20, 14);
                count.name = "ability-count";
                count.style.left = StyleKeyword.Auto; count.style.right = 4;
                count.style.width = StyleKeyword.Auto; count.style.minWidth = 20;
                count.style.unityTextAlign = TextAnchor.MiddleCenter;
                ApplyBackgroundToken(count, "--guide-canvas");
                Round(count, 3f);
            }
            KeyHint(button, slot, "ability-key", size);
            // Empty potions are disabled, and no empty button of either kind is tracked. Only
            // filled buttons join cooldowns, where index and count go along for the later updates.
            if (empty && !round) button.SetEnabled(false);
            else if (!empty) cooldowns.Add((ability, button, overlay, time, index, count));
        }

        /// <summary>
        /// Static, so a single subscription for all HudView instances bumps slotViewVersion
        /// whenever the detailed-slots setting changes.
        /// </summary>
        static HudView()
        {
            ItemsUiFlags.DetailedSlotsChanged += () => slotViewVersion++;
        }

        /// <summary>
        /// Puts an inventory tile for the item inside the button, sized and offset to the same
        /// inset area as the icon art. With no item database, BuildTile gets a null lookup.
        /// </summary>
        static void PotionSlot(Button button, InventoryItem item, float size)
        {
            var database = ItemsGameData.Helper?.ItemDatabase;
            var tile = InventoryGridView.BuildTile(item, "ability-item",
                database == null ? (Func<int, Item>)null : database.FetchItemByID, null);
            tile.AddToClassList("items-bag-tile");
            float tileSize = size * (1f - 2f * PotionArtInset);
            tile.style.width = tileSize;
            tile.style.height = tileSize;
            InventoryTilePresentation.ApplyFlow(tile, true);
            tile.style.position = Position.Absolute;
            tile.style.left = tile.style.top = size * PotionArtInset;
            StripSlotFrame(tile);
            // BuildTile repaints the frame on reattach
            tile.RegisterCallback<AttachToPanelEvent>(_ => StripSlotFrame(tile));
            tile.focusable = false;
            // Picking and focus are turned off throughout the tile so pointer input reaches the
            // button underneath.
            tile.Query().ForEach(e => { e.pickingMode = PickingMode.Ignore; e.focusable = false; });
            button.Add(tile);
        }

        static void StripSlotFrame(VisualElement tile)
        {
            // Frame layers are hidden by class name, the separator is hidden, and the quality
            // number and enchant mark are removed from the tree; the ?. calls cover a second pass
            // after they are gone.
            foreach (var name in new[] { "armory-quality-frame", "armory-rarity-layer", "armory-icon-bg" })
                tile.Query(null, name).ForEach(e => e.style.display = DisplayStyle.None);
            var separator = tile.Q("Items/Tile/QualitySeparator");
            if (separator != null) separator.style.display = DisplayStyle.None;
            tile.Q("Items/Tile/QualityNumber")?.RemoveFromHierarchy();
            tile.Q("Items/Tile/EnchantMark")?.RemoveFromHierarchy();

            tile.style.backgroundColor = Color.clear;       // the bag square, not the potion
            tile.style.borderTopLeftRadius = tile.style.borderTopRightRadius =
                tile.style.borderBottomLeftRadius = tile.style.borderBottomRightRadius = Length.Percent(ServiceLine);
        }

        /// <summary>
        /// A slot outside SkillKeyActions gives null, and KeyHint then draws nothing.
        /// </summary>
        static string SkillKeyHint(int slot) =>
            slot >= 0 && slot < HudLayoutRules.SkillKeyActions.Length
                ? KeyName(HudLayoutRules.SkillKeyActions[slot]) : null;

        // The key bound to an action, or null when it is unbound or on a phone.
        static string KeyName(string action)
        {
            if (action == null || UiScale.Phone || KeyBindManager.Instance == null) return null;
            var binding = KeyBindManager.Instance.GetBinding(action);
            // A binding whose key is KeyCode.None counts as unbound.
            return binding.Key != KeyCode.None ? binding.ToString() : null;
        }

        /// <summary>
        /// The hint is laid out for a 52-pixel cell and scaled from its top-left corner for other
        /// sizes; a cell of 78 gives a 1.5 scale.
        /// </summary>
        static void KeyHint(VisualElement button, string key, string name = "hud-key", float cell = 52f)
        {
            if (string.IsNullOrEmpty(key)) return;
            // ignored: over the button the hint swallows the skill tooltip
            var label = new Label(key){ name = name, pickingMode = PickingMode.Ignore };
            label.AddToClassList("hud-key-hint");
            MenuTextStyles.SetFontSize(label, 14f);
            Round(label, 3f);
            button.Add(label);
            // Mathf.Approximately keeps 52-pixel cells free of an identity transform.
            if (Mathf.Approximately(cell, 52f)) return;
            label.style.transformOrigin = new TransformOrigin(0, 0);
            label.style.scale = new Scale(new Vector3(cell / 52f, cell / 52f, 1));
        }

        /// <summary>
        /// resetJoystick is cleared before any branch, so desktop and tap modes, which only record
        /// the slot geometry and build no widget, leave no stale reset behind.
        /// </summary>
        void Joystick()
        {
            Rect slot = JoystickSlot();
            resetJoystick = null;
            if (!UiScale.Phone || Data.movement == "tap")
            {
                geometry["joystick"] = slot;
                return;
            }
            var host = Widget("joystick", slot.x, slot.y, slot.width, slot.height);
            if (Data.movement == "dpad")
            {
                Dpad(host);
                return;
            }
            var ring = Icon(host, "hud_v3_ring", 0, 0, 132, 132);
            var knob = Icon(host, "hud_v3_knob", 35, 35, 62, 62);
            bool hasPress = false;
            Vector2 center = new Vector2(66, 66);
            void Apply()
            {
                host.EnableInClassList("hud-thumb-hidden", GameConfigs.GameConfig.HideJoystick);
            }
            Apply();
            // The hide-setting subscription is made only when the host already has a panel at this
            // point; Apply has already run once either way.
            if (host.panel != null) UserConfigs.HideJoystickChanged += Apply;
            // Ring and knob art is loaded on every attach and dropped on detach.
            host.RegisterCallback<AttachToPanelEvent>(_ =>
            {
                ring.style.backgroundImage = new StyleBackground(Art("hud_v3_ring"));
                knob.style.backgroundImage = new StyleBackground(Art("hud_v3_knob"));
            });
            host.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                ring.style.backgroundImage = null;
                knob.style.backgroundImage = null;
            });
            PadInput(host, value =>
            {
                // While the joystick is hidden, drags move nothing, and sendstop follows the
                // background-handling setting.
                if (GameConfigs.GameConfig.HideJoystick)
                {
                    Data.sendstop = GameConfigs.GameConfig.HandleJoystickInBackground;
                    return;
                }
                Data.sendstop = false;
                // Dead zone: an offset under 0.2 units from the centre resets the knob, the ring
                // and every direction bit.
                if (value.sqrMagnitude < .04f)
                {
                    hasPress = false;
                    Data.movingdir = 0;
                    ring.transform.scale = Vector3.one;
                    knob.transform.position = new Vector3(35, 35, 0);
                    return;
                }
                // After normalizing, only the direction counts, so sqrMagnitude below is 1.
                value.Normalize();
                // On the first press beyond the dead zone, the widget's left and bottom are pinned
                // to where it is on screen right now.
                if (!hasPress)
                {
                    host.style.left = host.worldBound.x;
                    host.style.bottom = host.parent.worldBound.height - host.worldBound.yMax;
                    hasPress = true;
                    ring.transform.scale = Vector3.one;
                }
                // drag deforms the ring into an ellipse around the press point
                var travel = value * 34;
                // A full right drag gives travel.x 34, which stretches the ring to about 1.113
                // wide and 0.932 tall.
                ring.transform.scale = new Vector3(1 + Mathf.Abs(travel.x) / 300, 1 - Mathf.Abs(travel.x) / 500, 1);
                knob.transform.position = new Vector3(35 + travel.x, 35 - travel.y, 0);
                center.x = host.worldBound.xMin + 66;
                center.y = host.worldBound.yMin + 66;
                // The angle runs 0–360 counter-clockwise from right, because PadInput passes y
                // with up as positive.
                float angle = Vector2.Angle(value, Vector2.right);
                if (value.y < 0) angle = 360 - angle;
                // Since value is normalized, drift is 4/3600 ≈ 0.0011, so each window is about
                // ±19.98°. At 170° only bit 2 is set (140–180); at 350° bits 1 and 8 are both set;
                // at 90° every bit is cleared.
                float drift = value.sqrMagnitude * 4 / 3600;
                if (angle < 20 * (1 - drift) || angle > 360 - 20 * (1 - drift)) Data.movingdir |= 1; else Data.movingdir &= ~1;
                if (angle > 160 - 20 * (1 - drift) && angle < 160 + 20 * (1 - drift)) Data.movingdir |= 2; else Data.movingdir &= ~2;
                if (angle > 200 - 20 * (1 - drift) && angle < 200 + 20 * (1 - drift)) Data.movingdir |= 4; else Data.movingdir &= ~4;
                if (angle > 340 - 20 * (1 - drift) && angle < 340 + 20 * (1 - drift)) Data.movingdir |= 8; else Data.movingdir &= ~8;
            }, () =>
            {
                // Release resets only if a press had passed the dead zone.
                if (hasPress)
                {
                    hasPress = false;
                    Data.movingdir = 0;
                    ring.transform.scale = Vector3.one;
                    knob.transform.position = new Vector3(35, 35, 0);
                }
            });
        }

        /// <summary>
        /// Four arms (direction, x, y, rotation) on a 44-pixel grid are made through
        /// DpadState.CreateArm around a centre hub. The local value holds the last direction and is
        /// reset by the clear callback.
        /// </summary>
        void Dpad(VisualElement host)
        {
            var arms = new[] { (Vector2.up, 44f, 0f, 45f), (Vector2.down, 44f, 88f, 225f), (Vector2.left, 0f, 44f, -45f), (Vector2.right, 88f, 44f, 135f) }
                .Select(new DpadState { host = host }.CreateArm)
                .ToArray();
            Place(Node(host, "dpad-hub", "hud-dpad-arm"), 44f, 44f, 44f, 44f);
            Vector2 value = Vector2.zero;

            PadInput(host, move =>
            {
                value = DpadDirection(move, value, host.resolvedStyle.width);
            }, () => value = Vector2.zero);
        }

        /// <summary>
        /// The dead radius scales with the widget width, 20 pixels per 150, so a 150-wide pad
        /// ignores offsets up to 20 and keeps the previous direction.
        /// </summary>
        static Vector2 DpadDirection(Vector2 fromCenter, Vector2 previous, float size)
        {
            float threshold = 20f * size / 150f;
            if (fromCenter.sqrMagnitude <= threshold * threshold) return previous;
            float angle = Vector2.Angle(fromCenter, Vector2.right);
            if (fromCenter.y < 0) angle = 360 - angle;
            // The horizontal and vertical sectors overlap by 40°, which gives diagonals: 45°
            // yields (1,1) normalized to about (0.707,0.707), and 90° yields (0,1).
            float vertical = angle >= 25 && angle <= 155 ? 1 : angle >= 205 && angle <= 335 ? -1 : 0;
            return new Vector2(angle <= 65 || angle >= 295 ? 1 : angle >= 115 && angle <= 245 ? -1 : 0, vertical).normalized;
        }

        // One pointer drives the pad, so a second finger cannot steal or mix the direction.
        void PadInput(VisualElement host, Action<Vector2> move, Action clear)
        {
            // Position picking lets the host itself receive pointer events.
            host.pickingMode = PickingMode.Position;
            int owner = -1;
            // resetJoystick lets outside code drop the owning pointer and clear movement without a
            // pointer event.
            resetJoystick = () =>
            {
                owner = -1;
                Data.sendstop = false;
                Data.movingdir = 0;
                clear();
            };
            host.RegisterCallback<PointerDownEvent>(e =>
            {
                // owner takes whatever TryBegin reports, and the handler goes on only when that
                // equals this pointer.
                if (!host.HasPointerCapture(e.pointerId))
                    HudGestures.TryBegin(host, activePointers, e.pointerId, e.pointerType, e.target, out owner);
                if (owner != e.pointerId) return;
                // sendstop stays true while the owning pointer is down and is set false on every
                // release path.
                Data.sendstop = true;
                e.StopImmediatePropagation();
            });
            host.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (e.pointerId != owner) return;
                var rect = host.worldBound;
                // The offset is measured from the centre of the host in world space, with y
                // flipped so that up is positive.
                move(new Vector2(e.position.x - rect.x - rect.width / 2, rect.y + rect.height / 2 - e.position.y));
                e.StopImmediatePropagation();
            });
            host.RegisterCallback<PointerUpEvent>(e =>
            {
                if (e.pointerId != owner) return;
                owner = -1;
                Data.sendstop = false;
                Data.movingdir = 0;
                clear();
                host.ReleasePointer(e.pointerId);
                HudGestures.Release(activePointers, e.pointerId);
                e.StopImmediatePropagation();
            });
            // A cancel gives capture back, while a capture loss does not.
            host.RegisterCallback<PointerCancelEvent>(e => Lose(host, e.pointerId, true));
            // a codeless release (hover or code-level capture loss) never fires the owner's Up
            host.RegisterCallback<PointerCaptureOutEvent>(e => Lose(host, e.pointerId, false));
            // If the pad leaves the panel while held, movement is cleared and the pointer is
            // released.
            host.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                if (owner < 0) return;
                int pointer = owner;
                owner = -1; Data.sendstop = false; Data.movingdir = 0; clear();
                HudGestures.Release(activePointers, host, pointer);
            });
            void Lose(VisualElement element, int pointerId, bool returnCapture)
            {
                if (pointerId != owner) return;
                owner = -1; Data.sendstop = false; Data.movingdir = 0; clear();
                HudGestures.Release(activePointers, element, pointerId, returnCapture);
            }
        }

        void Experience()
        {
            // A 4-pixel strip along the bottom edge; it is still built when hidden, which happens
            // whenever expBarPosition is not 1.
            var bar = Widget("bottom-exp", 0, height - 4, width, 4);
            ApplyBackgroundToken(bar, "--color-surface-alt");
            if (Data.expBarPosition != 1) bar.style.display = DisplayStyle.None;
            // At max level the bar is full; otherwise experience is clamped to 0–1.
            var fill = new HudDrawing("experience") { Value = Data.maxLevel ? 1 : Mathf.Clamp01(Data.experience) };
            fill.AddToClassList("hud-fill"); bar.Add(fill);
        }

        void Notice()
        {
            // Shown only when there is notice text and OpenPanel is "", that is, with no panel
            // open.
            if (string.IsNullOrEmpty(Data.notice) || OpenPanel != "") return;
            var host = Widget("hud-notification", width / 2 - 155, noticeTop, 310, noticeHeight);
            var label = new Label(Data.notice) { name = "hud-notice-text", pickingMode = PickingMode.Ignore };
            host.Add(label);
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.flexShrink = 0;
            MenuTextStyles.SetFontSize(label, 18f, 16f); label.style.paddingLeft = 10; label.style.paddingRight = 10; label.style.paddingTop = 8; label.style.paddingBottom = 8;
            ApplyBackgroundToken(label, "--ui-hud-plate-raised");
            label.RegisterCallback<GeometryChangedEvent>(change =>
            {
                if (disposed) return;
                // Height is at least 48. The handler stops when the host is no longer the current
                // widget or the change is under half a pixel, which keeps repeated geometry events
                // from relaying out for nothing.
                float measured = Mathf.Max(48f, change.newRect.height);
                if (measured <= 0 || !elements.TryGetValue("hud-notification", out var current) || current != host ||
                    Mathf.Abs(measured - noticeHeight) < .5f) return;
                noticeHeight = measured;
                host.style.height = noticeHeight;
                var rect = geometry["hud-notification"];
                rect.height = noticeHeight;
                geometry["hud-notification"] = rect;
                ApplyResolvedLayout();
                // In edit mode the chrome is rebuilt, but a full render happens only when no
                // pointer is active.
                if (Editing)
                {
                    editorChrome = null;
                    if (activePointers.Count == 0) Render();
                }
            });
        }

        /// <summary>
        /// A resolved layout rect is used as is. Otherwise the saved custom entry, or a default at
        /// the base position, goes through DisplayEntry and scales the base size: 100x40 at scale
        /// 1.5 becomes 150x60.
        /// </summary>
        Rect Placed(string id)
        {
            if (ResolvedLayout().TryGetValue(id, out var resolved)) return resolved;
            var rect = geometry[id];
            var entry = custom.TryGetValue(id, out var saved) ? saved
                : new HudLayoutEntry{ id = id, x = rect.x, y = rect.y };
            var display = DisplayEntry(entry);
            return new Rect(display.x, display.y, rect.width * display.scale, rect.height * display.scale);
        }

        void Invites()
        {
            // Reset on every call, so noticeTop only ever reflects the cards placed this pass.
            noticeTop = 72f;
            inviteFallback = null;
            if (!Data.alive || OpenPanel != "") return;
            // Every resolved widget rect, plus the status plate area, counts as occupied.
            var taken = ResolvedLayout().Values.ToList();
            // Pending party invites would collide with the status plate
            taken.Add(new Rect(width / 2 - 112, 16, PartyCompactWidth, ServiceLine));
            var slots = new List<Rect>();
            // At most three slots, and never more than there are invites. Each slot found blocks
            // later searches, and a slot ending at 150 moves noticeTop to 156, capped at height -
            // 108.
            while (!inviteFallback.HasValue && slots.Count < Mathf.Min(3, Data.invites.Length) && FreeSlot(taken, out var slot))
            {
                slots.Add(slot);
                taken.Add(slot);
                noticeTop = Mathf.Min(Mathf.Max(noticeTop, slot.yMax + 6), height - 108);
            }
            // When no gap exists, one centred card is used. With width 800, height 600 and one
            // pixel per point, the scale is min(1, 2.28, 8.7) = 1 and the width is 420, so the
            // card sits at x 190; the slot keeps the unscaled 420x66.
            if (slots.Count == 0 && Data.invites.Length > 0)
            {
                float pointScale = 1f / Mathf.Max(0.1f, Root.scaledPixelsPerPoint);
                float editor = Mathf.Min(Mathf.Max(1, pointScale), (width - 24) / 340, (height - 24) / 66);
                float fallback = Mathf.Min(420, (width - 24) / editor);
                inviteFallback = new Rect((width - fallback * editor) / 2, QuestLineRoom, fallback * editor, 66 * editor);
                slots.Add(new Rect(inviteFallback.Value.x, QuestLineRoom, fallback, 66));
            }
            // With more invites than slots, timed invites sort by remaining time and untimed ones
            // go last. The list is then rotated so the selected invite comes first, and the first
            // card gets the next unshown invite as a preview.
            bool compact = slots.Count < Data.invites.Length;
            var invites = compact ? Data.invites.OrderBy(a => a.duration > 0 ? a.remaining : float.MaxValue).ToArray() : Data.invites;
            int selected = Array.FindIndex(invites, a => a.id == selectedInvite);
            if (compact && selected > 0) invites = invites.Skip(selected).Concat(invites.Take(selected)).ToArray();
            for (int i = 0; i < slots.Count; i++) InviteCard(invites[i], i, slots[i], compact && i == 0 ? invites[slots.Count] : null);
        }

        /// <summary>
        /// The first pass looks for a 66-high row at least 340 wide, with cards up to 420. The
        /// second looks for a 122-high row at least InviteNarrow wide, with cards up to 340. The
        /// first row with any gap wins, and rows are tried top-down.
        /// </summary>
        bool FreeSlot(List<Rect> taken, out Rect slot)
        {
            foreach (bool full in new[] { true, false })
            {
                float rowHeight = full ? 66 : 122, narrow = full ? 340 : InviteNarrow;
                // Candidate rows start at QuestLineRoom and at 6 below each occupied rect, never
                // above QuestLineRoom.
                foreach (float y in taken.Select(r => Mathf.Max(QuestLineRoom, r.yMax + 6)).Append(QuestLineRoom).Distinct().OrderBy(y => y))
                {
                    if (y + rowHeight > height - QuestLineRoom) continue;
                    float distance = float.MaxValue; float left = QuestLineRoom; slot = default;
                    // Rects within 6 of the row are obstacles, sorted by left edge; a zero-width
                    // sentinel at the right margin closes the last gap.
                    var blocks = taken.Where(r => r.yMax + 6 > y && r.yMin - 6 < y + rowHeight).OrderBy(r => r.xMin).ToList();
                    blocks.Add(new Rect(width - QuestLineRoom + 6, y, 0, rowHeight));
                    foreach (var block in blocks)
                    {
                        float right = block.xMin - 6;
                        if (right - left >= narrow)
                        {
                            // The card is centred on screen and clamped into the gap. With width
                            // 1000 and a gap from 200 to 700, the card is 420 and x is clamp(290,
                            // 200, 280) = 280, a score of 10 from centre.
                            float card = Mathf.Min(full ? 420 : 340, right - left);
                            float x = Mathf.Clamp(width / 2 - card / 2, left, right - card);
                            float score = Mathf.Abs(x + card / 2 - width / 2);
                            if (score < distance) { distance = score; slot = new Rect(x, y, card, rowHeight); }
                        }
                        // Max keeps an overlapping, narrower block from moving the gap start back
                        // to the left.
                        left = Mathf.Max(left, block.xMax + 6);
                    }
                    if (distance < float.MaxValue) return true;
                }
            }
            slot = default; return false;
        }
    }
}
