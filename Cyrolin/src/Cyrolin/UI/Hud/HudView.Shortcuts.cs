/*
 * Drives several parts of the HUD that share the view's state: the emote picker popup, the
 * settings-facing shortcut and minimap-size controls, the target signal overlay, and the floating
 * world labels. The emote picker keeps its tiles in emoteButtons and the keyboard-focused tile in
 * emoteFocusIndex; focus callbacks, arrow navigation, submit and CloseEmotes all read and reset
 * these two fields. Settings changes push an ExportLayout snapshot onto undo before changing
 * anything, then Render, and SaveSettingsLayout reports the exported layout through
 * ActionRequested. The target signal path lazily builds a layer just after hud-world-labels, then
 * updates the attack button picture, the target bar and a pick cone drawn with Painter2D. World
 * labels are diffed by id against _worldRows, so only changed text, display and placement are
 * written, and counters record each write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    public sealed partial class HudView
    {
        /// <summary>
        /// True only when the focused element is a Button named exactly as the emotes shortcut;
        /// with no focus controller the null-conditional yields false.
        /// </summary>
        internal bool EmotesShortcutFocused
        {
            get
            {
                return Root.focusController?.focusedElement is Button match && match.name == "hud-shortcut-Emotes";
            }
        }

        /// <summary>
        /// Also matches picker tiles through their hud-emote class, so focus is released whether it
        /// sits on the shortcut or inside the popup.
        /// </summary>
        internal void BlurEmotesFocus()
        {
            if (Root.focusController?.focusedElement is Button match
                && (match.name == "hud-shortcut-Emotes" || match.ClassListContains("hud-emote")))
            {
                match.Blur();
            }
        }

        /// <summary>
        /// emoteFocusIndex is reset before BlurEmotesFocus, so the tile's FocusOutEvent handler
        /// sees -1, fails its index check and leaves the preview alone.
        /// </summary>
        internal void CloseEmotes()
        {
            bool wasOpen = OpenPanel == "emotes";
            // Stale means an earlier picker left buttons or a focus index behind even though the
            // emotes panel is not the recorded open panel.
            bool stale = emoteButtons != null || emoteFocusIndex != -1;
            emoteButtons = null;
            emoteFocusIndex = -1;
            BlurEmotesFocus();
            // If emotes was the open panel, teardown goes through ShowPanel; otherwise the popup
            // and backdrop are removed by name, and the null-conditional tolerates either being
            // absent.
            if (wasOpen)
            {
                ShowPanel("");
            }
            else if (stale || overlays.childCount > 0)
            {
                overlays.Q("hud-emotes")?.RemoveFromHierarchy();
                overlays.Q("hud-emotes-backdrop")?.RemoveFromHierarchy();
            }
        }

        /// <summary>
        /// Leaves hud-emote-active on the tile at index and removes it from every other tile; -1 or
        /// an out-of-range index clears all of them, and null slots are skipped.
        /// </summary>
        void PreviewEmote(int index)
        {
            if (emoteButtons == null)
            {
                return;
            }
            for (int i = 0; i < emoteButtons.Length; i++)
            {
                emoteButtons[i]?.EnableInClassList("hud-emote-active", i == index);
            }
        }

        /// <summary>
        /// Clamps into range, so with 5 tiles index 9 becomes 4 and -3 becomes 0. It previews
        /// directly rather than relying only on the FocusIn callback.
        /// </summary>
        void FocusEmoteTile(int index)
        {
            if (emoteButtons == null || emoteButtons.Length == 0)
            {
                return;
            }
            emoteFocusIndex = Mathf.Clamp(index, 0, emoteButtons.Length - 1);
            emoteButtons[emoteFocusIndex]?.Focus();
            PreviewEmote(emoteFocusIndex);
        }

        /// <summary>
        /// Navigation follows the four-column grid that Emotes lays out with i % 4 and i / 4; with
        /// nothing focused, any direction lands on the first tile.
        /// </summary>
        void MoveEmoteFocus(NavigationMoveEvent.Direction direction)
        {
            if (emoteButtons == null || emoteButtons.Length == 0)
            {
                return;
            }
            int count = emoteButtons.Length;
            int current = emoteFocusIndex;
            if (current < 0)
            {
                FocusEmoteTile(0);
                return;
            }
            int next = current;
            // Left and Right wrap around the whole list: with 10 tiles, Left from 0 gives (0 + 9)
            // % 10 = 9 and Right from 9 gives 0. Any other direction keeps next equal to current
            // and refocuses the same tile.
            switch (direction)
            {
                // Matches the left-to-right arrow order inside each four-wide row.
                case NavigationMoveEvent.Direction.Left: next = (current + count - 1) % count; break;
                case NavigationMoveEvent.Direction.Right: next = (current + 1) % count; break;
                // Preserve the column across rows; at the final partial row, pin to the end.
                case NavigationMoveEvent.Direction.Up: next = current >= 4 ? current - 4 : current; break;
                // With 10 tiles, Down from 7 would reach 11, so it pins to 9; Up from 2 stays at 2
                // because the first row has nothing above it.
                case NavigationMoveEvent.Direction.Down: next = current + 4 < count ? current + 4 : count - 1; break;
            }
            FocusEmoteTile(next);
        }

        /// <summary>
        /// Bounds are checked against EmoteIds, the same array that sized emoteButtons and feeds
        /// EmoteAction.
        /// </summary>
        void SubmitFocusedEmote()
        {
            if (emoteFocusIndex < 0 || emoteFocusIndex >= EmoteIds.Length)
            {
                return;
            }
            // The index is copied because CloseEmotes resets emoteFocusIndex to -1 before the
            // request is made.
            int index = emoteFocusIndex;
            // Records the frame in which the keyboard submit happened, before the picker closes.
            emoteSubmitConsumedFrame = Time.frameCount;
            CloseEmotes();
            Request(EmoteAction(index));
        }

        /// <summary>
        /// Box centred horizontally and 2 × PartyActionPitch wide; it starts 74 px above the
        /// vertical centre and is 126 px tall, so on a 1080 px screen it spans y 466 to 592.
        /// </summary>
        internal static Rect HeroSafeRect(float width, float height)
        {
            return new Rect(
                width * 0.5f - PartyActionPitch,
                height * 0.5f - 74f,
                PartyActionPitch * 2f,
                126f);
        }

        /// <summary>
        /// Grid height fits two rows of 80 px tiles at an 83 px pitch with 3 px margins (3 + 83 +
        /// 80 + 3 = 169). The default spot is the right edge at QuestY, used when the shortcut has
        /// neither a laid-out element nor stored geometry.
        /// </summary>
        void Emotes()
        {
            float w = 337f;
            float gridHeight = 169f;
            float panelH = gridHeight + 2f;
            float x = width - w - 8f;
            float y = QuestY;
            // A NaN width means the shortcut has not been laid out yet, so the stored geometry
            // branch below is used instead.
            if (elements.TryGetValue("shortcut-Emotes", out VisualElement anchor) && !float.IsNaN(anchor.worldBound.width))
            {
                Rect ab = overlays.WorldToLocal(anchor.worldBound);
                // Opens below the anchor when it fits, otherwise above it with a floor of 8 px.
                // For example, with height 720, anchor yMax 600 and panelH 171, 600 + 4 + 171 =
                // 775 exceeds 720, so the popup goes above.
                y = ab.yMax + 4f + panelH <= height ? ab.yMax + 4f : Mathf.Max(8f, ab.y - 4f - panelH);
                // The popup must not cover the visible edge buttons.
                float outerRight = width - 8f;
                // vy is the bottom of the tentative popup; any visible edge button that overlaps
                // the band from y to vy pulls the right limit to 4 px left of that button.
                float vy = y + panelH;
                foreach (string edge in new[] { "minimap", "mode", "quest" })
                {
                    if (!elements.TryGetValue(edge, out VisualElement candidate) || candidate.resolvedStyle.display == DisplayStyle.None)
                    {
                        continue;
                    }
                    Rect r = candidate.worldBound;
                    if (float.IsNaN(r.width) || r.width <= 0f)
                    {
                        continue;
                    }
                    Rect er = overlays.WorldToLocal(candidate.worldBound);
                    if (er.yMin < vy && er.yMax > y)
                    {
                        outerRight = Mathf.Min(outerRight, er.xMin - 4f);
                    }
                }
                // Centres on the anchor. Max(8, …) keeps the clamp's upper bound at least 8, so
                // when space is narrower than the popup it pins to x = 8.
                x = Mathf.Clamp(ab.center.x - w / 2f, 8f, Mathf.Max(8f, outerRight - w));
                Rect hero = HeroSafeRect(width, height);
                Rect below = new Rect(x, y, w, panelH);
                // If the popup would cover the hero area, it first tries the spot above the anchor
                // (kept at least 8 px from the top), then falls back to the left side of the hero
                // rect.
                if (below.Overlaps(hero))
                {
                    bool placed = false;
                    if (ab.yMin - 4f - panelH >= 8f)
                    {
                        Rect above = new Rect(x, ab.yMin - 4f - panelH, w, panelH);
                        if (!above.Overlaps(hero))
                        {
                            y = ab.yMin - 4f - panelH;
                            placed = true;
                        }
                    }
                    if (!placed)
                    {
                        x = Mathf.Clamp(hero.xMin - 4f - w, 8f, Mathf.Max(8f, outerRight - w));
                        // The fallback starts level with the anchor's top and is only pushed down
                        // by obstacles. Its bottom is not rechecked against the screen height.
                        y = Mathf.Max(8f, ab.yMin);
                        // Move below the status and target health rows it would cover.
                        foreach (string obstacle in new[] { "menu-status", "target-health" })
                        {
                            if (!elements.TryGetValue(obstacle, out VisualElement candidate)
                                || candidate.resolvedStyle.display == DisplayStyle.None)
                            {
                                continue;
                            }
                            Rect r = candidate.worldBound;
                            if (float.IsNaN(r.width) || r.width <= 0f)
                            {
                                continue;
                            }
                            Rect or = overlays.WorldToLocal(candidate.worldBound);
                            // An obstacle counts if it overlaps horizontally and its bottom plus 4
                            // px lies below the current y. Obstacles are checked in order, so the
                            // second one is tested against the y the first one produced.
                            if (or.xMin < x + w && or.xMax > x && or.yMax + 4f > y)
                            {
                                y = or.yMax + 4f;
                            }
                        }
                    }
                }
            }
            else if (geometry.TryGetValue("shortcut-Emotes", out Rect eg))
            {
                // Stored-geometry fallback: same above or below choice, centred and clamped to an
                // 8 px margin, without edge-button or hero checks.
                y = eg.yMax + 4f + panelH <= height ? eg.yMax + 4f : Mathf.Max(8f, eg.y - 4f - panelH);
                x = Mathf.Clamp(eg.center.x - w / 2f, 8f, width - w - 8f);
            }
            // The full-area backdrop closes the picker on any press outside it; StopPropagation
            // keeps that press from going on along the event's propagation path.
            VisualElement backdrop = Node(overlays, "hud-emotes-backdrop", "hud-fill");
            backdrop.pickingMode = PickingMode.Position;
            backdrop.RegisterCallback<PointerDownEvent>(e =>
            {
                e.StopPropagation();
                CloseEmotes();
            });
            VisualElement popup = Node(overlays, "hud-emotes", "hud-emotes-picker");
            popup.pickingMode = PickingMode.Position;
            popup.style.position = Position.Absolute;
            popup.style.left = x;
            popup.style.top = y;
            popup.style.width = w;
            VisualElement grid = Node(popup, "hud-emotes-body", "hud-emotes-body");
            grid.style.height = gridHeight;
            // Tiles are recreated on every open, and no tile starts focused.
            emoteButtons = new Button[EmoteIds.Length];
            emoteFocusIndex = -1;
            for (int i = 0; i < EmoteIds.Length; i++)
            {
                // Per-iteration copies, so each closure keeps its own tile index and id.
                int index = i;
                string emoteId = EmoteIds[i];
                string emoteFallback = EmoteNames[i];
                // A click closes first and then requests, in the same order as SubmitFocusedEmote.
                Button e = RawButton(grid, "hud-emote-" + emoteId, "", () =>
                {
                    CloseEmotes();
                    Request(EmoteAction(index));
                }, "hud-emote");
                e.focusable = true;
                e.AddToClassList("ll-btn");
                e.AddToClassList("ll-v3-button");
                emoteButtons[i] = e;
                // Four 80 px tiles per row at an 83 px pitch; for example, i = 5 is placed at (86,
                // 86).
                Place(e, 3 + i % 4 * 83, 3 + i / 4 * 83, 80, 80);
                Icon(e, "emote_v3_" + emoteId, 22, 1f, 36, 36);
                Label n = new Label("")
                {
                    name = "hud-emote-label",
                    pickingMode = PickingMode.Ignore,
                };
                n.AddToClassList("hud-emote-label");
                MenuTextStyles.SetFontSize(n, 16f, 16f);
                Place(n, 2, 37, 76, VipNameMinWidth);
                // The label text comes from the localization key for the emote id, with EmoteNames
                // as the fallback, through the localization binding.
                localization.Bind(n, () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.hud.emote." + emoteId, emoteFallback));
                e.Add(n);
                // Trickle-down previews the pressed tile before the button itself handles the
                // press. Up and Cancel restore the preview to the focused tile, which clears all
                // tiles when nothing is focused.
                e.RegisterCallback<PointerDownEvent>(_ => PreviewEmote(index), TrickleDown.TrickleDown);
                e.RegisterCallback<PointerUpEvent>(_ => { if (emoteFocusIndex != index) { PreviewEmote(emoteFocusIndex); } });
                e.RegisterCallback<PointerCancelEvent>(_ => { if (emoteFocusIndex != index) { PreviewEmote(emoteFocusIndex); } });
                // Focus is the source of truth for emoteFocusIndex, whether it comes from the
                // mouse, navigation or FocusEmoteTile.
                e.RegisterCallback<FocusInEvent>(_ =>
                {
                    emoteFocusIndex = index;
                    PreviewEmote(index);
                });
                e.RegisterCallback<FocusOutEvent>(_ =>
                {
                    // Only clears when this tile still owns the index, so a FocusOut arriving
                    // after another tile's FocusIn does not wipe the new selection.
                    if (emoteFocusIndex == index)
                    {
                        emoteFocusIndex = -1;
                        PreviewEmote(-1);
                    }
                });
            }
        }

        /// <summary>
        /// The snapshot is pushed before the list changes, so undo restores the previous selection.
        /// </summary>
        void SelectShortcut(string id, bool selected)
        {
            // Re-selecting an unchanged shortcut must not record an empty undo.
            if (shortcuts.Contains(id) == selected)
            {
                return;
            }
            undo.Push(ExportLayout());
            if (selected)
            {
                shortcuts.Add(id);
            }
            else
            {
                shortcuts.Remove(id);
            }
            // While a preset is being edited, presetPixels is reset to 0 on every selection
            // change.
            if (editPreset != null)
            {
                presetPixels = 0;
            }
            // editorChrome is cleared before Render so the next render starts without it.
            editorChrome = null;
            Render();
        }

        /// <summary>
        /// Array.AsReadOnly wraps ShortcutIds without copying it, so callers see the array but
        /// cannot replace its entries.
        /// </summary>
        public static IReadOnlyList<string> SettingsShortcutIds => Array.AsReadOnly(ShortcutIds);

        /// <summary>
        /// The display label comes from ShortcutName, fed with the second item of the shortcut's
        /// entry tuple.
        /// </summary>
        public static string SettingsShortcutLabel(string id) => ShortcutName(id, ShortcutEntry(id).Item2);

        public bool HasShortcut(string id) => shortcuts.Contains(id);

        /// <summary>
        /// Requiring both the minimap element and its geometry matters because SetMinimapSize
        /// indexes geometry["minimap"] directly.
        /// </summary>
        public bool SettingsMinimapSizeAvailable =>
            !disposed && Data.minimapVisible && !Data.spectator && elements.ContainsKey("minimap") && geometry.ContainsKey("minimap");

        /// <summary>
        /// Maps the stored scale to three steps: below 0.85 gives 0, above 1.15 gives 2, anything
        /// else gives 1. A missing custom entry counts as 1, and the values 0.65, 1.4 and 1 written
        /// by SetSettingsMinimapSize map back to 0, 2 and 1.
        /// </summary>
        public int SettingsMinimapSize
        {
            get
            {
                float scale = custom.TryGetValue("minimap", out HudLayoutEntry entry) ? entry.scale : 1f;
                if (scale < 0.85f)
                {
                    return 0;
                }
                return scale > 1.15f ? 2 : 1;
            }
        }

        /// <summary>
        /// Unknown ids throw before anything changes. Known ids are saved even when SelectShortcut
        /// returns early because nothing changed.
        /// </summary>
        public void SetSettingsShortcut(string id, bool selected)
        {
            if (!ShortcutIds.Contains(id))
            {
                throw new ArgumentException("Unknown HUD shortcut.");
            }
            SelectShortcut(id, selected);
            SaveSettingsLayout();
        }

        /// <summary>
        /// Any size other than 0 or 2 means normal scale 1. When the minimap is unavailable,
        /// nothing is changed and nothing is saved.
        /// </summary>
        public void SetSettingsMinimapSize(int size)
        {
            if (!SettingsMinimapSizeAvailable)
            {
                return;
            }
            float scale = size switch { 0 => 0.65f, 2 => 1.4f, _ => 1f };
            SetMinimapSize(scale);
            SaveSettingsLayout();
        }

        /// <summary>
        /// Clears the undo history, so the reset itself cannot be undone. It does not call
        /// SaveSettingsLayout.
        /// </summary>
        public void ResetLayout()
        {
            if (disposed)
            {
                return;
            }
            Editing = false;
            discardPrompt = false;
            undo.Clear();
            custom.Clear();
            shortcuts.Clear();
            shortcuts.AddRange(DefaultShortcuts);
            BeginCustomLayout();
            editorChrome = null;
            Render();
        }

        /// <summary>
        /// Any exception from ImportLayout propagates, and the save is then skipped.
        /// </summary>
        public void ImportSettingsLayout(string json)
        {
            ImportLayout(json);
            SaveSettingsLayout();
        }

        /// <summary>
        /// The exported layout is sent with a "layout:" prefix; without a subscriber nothing is
        /// sent.
        /// </summary>
        void SaveSettingsLayout()
        {
            ActionRequested?.Invoke("layout:" + ExportLayout());
        }

        public void SaveLayout() => SaveSettingsLayout();

        // False when the text is not a valid layout; nothing changes then.
        public bool TryImportLayout(string json)
        {
            // Only ArgumentException is turned into false; any other exception still propagates to
            // the caller.
            try { ImportLayout(json); return true; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Saves first, then re-renders from the current state.
        /// </summary>
        public void SaveAndRefresh()
        {
            SaveSettingsLayout();
            Render();
        }

        void RefreshShortcutAvailability()
        {
            // While editing every shortcut stays usable; otherwise disabled menu entries are greyed out.
            foreach (string id in ShortcutIds)
            {
                // Find may return null for shortcuts that are not rendered; the null-conditional
                // skips them.
                Find<Button>(Root, Joined("hud-", ShortcutElement(id)))?.SetEnabled(Editing || !Data.disabledMenu.Contains(id));
            }
        }

        /// <summary>
        /// Keeps the minimap's right edge fixed while it scales. With natural width 200, x 1000 and
        /// scale 1, right is 1200; at scale 1.4 the new x is 1200 − 280 = 920, after which
        /// ClampLayout may still move it.
        /// </summary>
        void SetMinimapSize(float scale)
        {
            if (!SettingsMinimapSizeAvailable)
            {
                return;
            }
            undo.Push(ExportLayout());
            HudLayoutEntry entry = EditEntry("minimap");
            Rect natural = geometry["minimap"];
            // Position comes from the displayed entry rather than the raw edit entry, so scaling
            // starts from where the minimap is actually shown.
            HudLayoutEntry current = DisplayEntry(entry);
            float right = current.x + natural.width * current.scale;
            entry.scale = scale;
            entry.x = right - natural.width * scale;
            entry.y = current.y;
            ClampLayout(entry);
            Render();
        }

        /// <summary>
        /// Sets an externally supplied signal and draws it at once, without waiting for the next
        /// tick.
        /// </summary>
        public void ApplyTargetSignal(HudTargetSignal value)
        {
            signal = value;
            DrawTargetSignal();
        }

        /// <summary>
        /// Skipped while editing. Without a TargetSource it redraws the last signal that was set.
        /// </summary>
        void TickTargetSignal()
        {
            if (Editing || disposed || !EnsureSignalLayer())
            {
                return;
            }
            if (TargetSource != null)
            {
                signal = TargetSource(signalLayer);
            }
            DrawTargetSignal();
        }

        /// <summary>
        /// The sound plays only when the target changes to a non-null one and targeting sound is
        /// on; signalTarget is updated either way.
        /// </summary>
        void DrawTargetSignal()
        {
            if (disposed || !EnsureSignalLayer())
            {
                return;
            }
            if (signal.target != signalTarget)
            {
                if (signal.target != null && TargetingSettings.Sound)
                {
                    GameAudio.Play("ui_window_open");
                }
                signalTarget = signal.target;
            }
            RefreshAttackPicture();

            // The target bar is built lazily, only when it should be shown and the view has a
            // width. added becomes true when the element was created or its display actually
            // changed, and that triggers the layout pass.
            if (!Editing)
            {
                bool shown = TargetingSettings.TargetBar && !string.IsNullOrEmpty(Data.targetName);
                bool added = false;
                if (!elements.TryGetValue("target-health", out VisualElement target) && shown && width > 0)
                {
                    Target();
                    added = elements.TryGetValue("target-health", out target);
                }
                if (target != null)
                {
                    added |= SetDisplay(target, shown);
                }
                if (added)
                {
                    ApplyResolvedLayout();
                    QueueResolvedLayout();
                }
            }

            // The cone shows only inside the pick window and while the player is on screen, and it
            // is repainted on every draw while active.
            bool conePropertiesActive = PickConeActive && signal.playerOnScreen;
            SetDisplay(cone, conePropertiesActive);
            if (conePropertiesActive)
            {
                cone.MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Returns false only when an inline display value already equals the wanted one; an
        /// Undefined keyword means an explicit value is set. Every real write is counted in
        /// displayWrites.
        /// </summary>
        bool SetDisplay(VisualElement element, bool shown)
        {
            DisplayStyle wanted = shown ? DisplayStyle.Flex : DisplayStyle.None;
            if (element.style.display.keyword == StyleKeyword.Undefined && element.style.display.value == wanted)
            {
                return false;
            }
            element.style.display = wanted;
            displayWrites++;
            return true;
        }

        /// <summary>
        /// Reuses the layer while it is attached. Otherwise it inserts a new one right after
        /// hud-world-labels in the same parent, so it draws above the world labels.
        /// </summary>
        bool EnsureSignalLayer()
        {
            if (signalLayer != null && signalLayer.parent != null)
            {
                return true;
            }
            VisualElement worldLayer = Root.Q("hud-world-labels");
            if (worldLayer == null || worldLayer.parent == null)
            {
                return false;
            }
            signalLayer = new VisualElement { name = "hud-target-signal", pickingMode = PickingMode.Ignore };
            signalLayer.AddToClassList("hud-fill");
            worldLayer.parent.Insert(worldLayer.parent.IndexOf(worldLayer) + 1, signalLayer);
            cone = new VisualElement { name = "hud-pick-cone", pickingMode = PickingMode.Ignore };
            cone.style.position = Position.Absolute;
            cone.style.left = 0;
            cone.style.top = 0;
            cone.style.right = 0;
            cone.style.bottom = 0;
            cone.generateVisualContent += DrawCone;
            signalLayer.Add(cone);
            // Resetting these caches makes the next draw re-resolve the button icon and treat any
            // current target as new, which plays the target sound again.
            signalTarget = null;
            buttonPicture = null;
            buttonIcon = null;
            return true;
        }

        /// <summary>
        /// Re-queries the icon when it is missing or detached from a panel. Caching buttonPicture
        /// skips redundant background writes.
        /// </summary>
        void RefreshAttackPicture()
        {
            if (buttonIcon == null || buttonIcon.panel == null)
            {
                buttonIcon = Root.Q("hud-target")?.Q(className: "hud-icon");
                buttonPicture = null;
                if (buttonIcon == null)
                {
                    return;
                }
            }
            // Shows the target's picture only when the setting is on and the signal has both a
            // target and a picture; otherwise it uses the default target art.
            bool opponent = TargetingSettings.ButtonPicture && signal.target != null && signal.picture != null;
            Sprite picture = opponent ? signal.picture : Art("hud_v3_target");
            if (picture == buttonPicture)
            {
                return;
            }
            buttonPicture = picture;
            buttonIcon.style.backgroundImage = new StyleBackground(picture);
            buttonIcon.name = picture == signal.picture && signal.target != null ? "hud-target-picture" : null;
        }

        /// <summary>
        /// Opens a 0.5 s window measured in real time since startup, so it is not affected by
        /// Time.timeScale.
        /// </summary>
        public void ShowPickCone()
        {
            if (TargetingSettings.ShowPickArea)
            {
                coneUntil = Time.realtimeSinceStartup + 0.5f;
            }
        }

        internal bool PickConeActive => Time.realtimeSinceStartup < coneUntil;

        /// <summary>
        /// Fills at 0.18 alpha in the cone's resolved colour with a 2 px stroke. A zero or negative
        /// pick radius draws nothing.
        /// </summary>
        void DrawCone(MeshGenerationContext context)
        {
            if (signal.pickRadius <= 0)
            {
                return;
            }
            Vector2 center = signal.playerAt;
            float radius = signal.pickRadius;
            Color signalColor = cone.resolvedStyle.color;
            Painter2D painter = context.painter2D;
            painter.fillColor = new Color(signalColor.r, signalColor.g, signalColor.b, 0.18f);
            painter.strokeColor = signalColor;
            painter.lineWidth = 2f;
            // Full-disc radii intentionally carry no screen-space boundary rays.
            painter.BeginPath();
            if (signal.halfConeDegrees >= 180f || signal.facing == Vector2.zero)
            {
                painter.Arc(center, radius, 0, 360, ArcDirection.Clockwise);
            }
            else
            {
                // The facing's Y is flipped into UI space.
                float heading = Mathf.Atan2(-signal.facing.y, signal.facing.x) * Mathf.Rad2Deg;
                // Starting the path at the centre makes ClosePath produce a wedge. For example,
                // facing (1, 1) gives atan2(−1, 1) = −45°, so a 30° half cone spans −75° to −15°.
                painter.MoveTo(center);
                painter.Arc(center, radius, heading - signal.halfConeDegrees, heading + signal.halfConeDegrees, ArcDirection.Clockwise);
            }
            painter.ClosePath();
            painter.Fill();
            painter.Stroke();
        }

        /// <summary>
        /// Cached, and re-queried when the cached element is missing or no longer in a panel.
        /// </summary>
        VisualElement WorldLabelLayer()
        {
            if (worldLayer == null || worldLayer.panel == null)
            {
                worldLayer = Root.Q("hud-world-labels");
            }
            return worldLayer;
        }

        public void RefreshWorldLabels(IReadOnlyList<HudWorldLabelData> labels)
        {
            VisualElement layer = WorldLabelLayer();
            if (layer == null || disposed)
            {
                return;
            }
            // Reuses scratch collections: incoming ids are gathered first, and rows whose id is
            // not among them are collected before removal, since removing from _worldRows while
            // enumerating it would throw.
            _removedWorldRows.Clear();
            _projectedWorldIds.Clear();
            for (int i = 0; i < labels.Count; i++)
            {
                _projectedWorldIds.Add(labels[i].id);
            }
            foreach (KeyValuePair<int, WorldRow> retained in _worldRows)
            {
                if (!_projectedWorldIds.Contains(retained.Key))
                {
                    _removedWorldRows.Add(retained.Key);
                }
            }
            foreach (int removed in _removedWorldRows)
            {
                WorldRow row = _worldRows[removed];
                if (row.orbs != null)
                {
                    // The orb bar's localization binding is released before its elements leave the
                    // hierarchy.
                    localization.Unbind(row.orbs);
                }
                row.root.RemoveFromHierarchy();
                row.status.RemoveFromHierarchy();
                row.debuffs.RemoveFromHierarchy();
                row.orbs?.RemoveFromHierarchy();
                _worldRows.Remove(removed);
            }
            for (int i = 0; i < labels.Count; i++)
            {
                HudWorldLabelData data = labels[i];
                if (!_worldRows.TryGetValue(data.id, out WorldRow row))
                {
                    row = new WorldRow
                    {
                        data = data,
                        // Start from the current count so a new row does not flash its debuffs.
                        debuffHits = data.debuffHits,
                        root = MovingNode(layer, "hud-world-label-" + data.id, "hud-world-label"),
                    };
                    // A new row is registered before its child labels are built; geometry changes
                    // on its root, status and debuff labels all re-run placement for this row.
                    _worldRows[data.id] = row;

                    WorldRow retained = row;
                    row.root.RegisterCallback<GeometryChangedEvent>(_ => PlaceWorldRowIfChanged(retained));
                    row.status = new Label("") { name = "world-status", pickingMode = PickingMode.Ignore };
                    row.status.enableRichText = false;
                    row.status.AddToClassList("hud-world-label");
                    row.status.AddToClassList("hud-world-status");
                    PrepareMoving(row.status, true);
                    layer.Add(row.status);
                    row.status.RegisterCallback<GeometryChangedEvent>(_ => PlaceWorldRowIfChanged(retained));
                    row.debuffs = new Label("") { name = "world-debuffs", pickingMode = PickingMode.Ignore };
                    row.debuffs.enableRichText = false;
                    row.debuffs.AddToClassList("hud-world-label");
                    row.debuffs.AddToClassList("hud-world-debuffs");
                    PrepareMoving(row.debuffs, true);
                    layer.Add(row.debuffs);
                    row.debuffs.RegisterCallback<GeometryChangedEvent>(_ => PlaceWorldRowIfChanged(retained));
                }
                // data is always refreshed, but content is rebuilt only when name, title, colours,
                // badges or effects differ from the cached copies, which are then updated.
                row.data = data;
                if (!MatchesWorldContent(row, data))
                {
                    BuildWorldRow(row);
                    row.nameValue = data.name;
                    row.titleValue = data.title;
                    row.nameColorValue = data.nameColor;
                    row.titleColorValue = data.titleColor;
                    CopyWorldValues(data.badges, ref row.badges);
                    CopyWorldValues(data.effects, ref row.effects);
                    row.hasContent = true;
                }
                // The orb bar is built once, the first time orbCount is positive, and refreshed on
                // every pass after that.
                if (row.orbs == null && data.orbCount > 0)
                {
                    BuildOrbBar(layer, row);
                }
                RefreshOrbBar(row);

                // Null status is treated as empty, so null and "" compare equal and cause no
                // write; each actual write is counted in worldLabelWrites.
                string status = data.status ?? "";
                if (row.statusValue != status)
                {
                    row.statusValue = status;
                    row.status.text = status;
                    worldLabelWrites++;
                }
                DisplayStyle statusDisplay = data.visible && !string.IsNullOrEmpty(data.status) ? DisplayStyle.Flex : DisplayStyle.None;
                if (row.statusDisplay != statusDisplay)
                {
                    row.statusDisplay = statusDisplay;
                    row.status.style.display = statusDisplay;
                    worldLabelWrites++;
                }
                string debuffs = data.debuffs ?? "";
                if (row.debuffValue != debuffs)
                {
                    row.debuffValue = debuffs;
                    row.debuffs.text = debuffs;
                    worldLabelWrites++;
                }
                DisplayStyle debuffDisplay = data.visible && !string.IsNullOrEmpty(data.debuffs) ? DisplayStyle.Flex : DisplayStyle.None;
                if (row.debuffDisplay != debuffDisplay)
                {
                    row.debuffDisplay = debuffDisplay;
                    row.debuffs.style.display = debuffDisplay;
                    worldLabelWrites++;
                }
                // Any change in debuffHits, up or down, replays the highlight; new rows start at
                // the current count.
                if (row.debuffHits != data.debuffHits)
                {
                    row.debuffHits = data.debuffHits;
                    HudDrawing.Highlight(row.debuffs, "hud-world-debuffs-new");
                }
                // The whole row is hidden while it is not visible or while a bubble is shown.
                DisplayStyle rowDisplay = data.visible && !data.bubbleShown ? DisplayStyle.Flex : DisplayStyle.None;
                if (row.rowDisplay != rowDisplay)
                {
                    row.rowDisplay = rowDisplay;
                    row.root.style.display = rowDisplay;
                    worldLabelWrites++;
                }
                PlaceWorldRowIfChanged(row);
            }
        }

        /// <summary>
        /// hasContent stays false until the first build, so a new row always fails this match and
        /// gets built.
        /// </summary>
        static bool MatchesWorldContent(WorldRow row, HudWorldLabelData data)
        {
            return row.hasContent
                && row.nameValue == data.name
                && row.titleValue == data.title
                && row.nameColorValue.Equals(data.nameColor)
                && row.titleColorValue.Equals(data.titleColor)
                && SameWorldValues(row.badges, data.badges)
                && SameWorldValues(row.effects, data.effects);
        }

        /// <summary>
        /// Compares element by element and returns false on any length difference.
        /// </summary>
        static bool SameWorldValues(string[] retained, string[] current)
        {
            if (retained.Length != current.Length)
            {
                return false;
            }
            for (int i = 0; i < current.Length; i++)
            {
                if (retained[i] != current[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reuses the cached array when lengths match and allocates only when they differ; retained
        /// must already be an array.
        /// </summary>
        static void CopyWorldValues(string[] source, ref string[] retained)
        {
            if (retained.Length != source.Length)
            {
                retained = new string[source.Length];
            }
            Array.Copy(source, retained, source.Length);
        }
    }
}
