/*
 * Runs the in-game HUD layout editor: picking, dragging and resizing HUD elements, applying preset
 * layouts, undo, and the editor's bar, strip and discard prompt. Per-id overrides live in the
 * custom dictionary over the default geometry, and every editing action pushes an exported layout
 * snapshot onto undo before it changes anything, so Undo can restore the prior state. Each action
 * then calls Render or ApplyResolvedLayout so the on-screen elements and the editor chrome are
 * rebuilt from the updated state. Drag state is kept per element in closures over a captured
 * pointer id. It also resets the vital and target feedback and reveals coordinates on a tap
 * outside the editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;
namespace Cyrolin.UI.Hud
{
    public sealed partial class HudView : IDisposable
    {
        /// <summary>
        /// Gives the placement an item actually has on screen. If the resolved layout holds the id,
        /// its rect is used and the scale is recovered as shown height over default height: a
        /// 60-high item shown at 66 gives 1.1. A zero default height keeps the saved scale.
        /// Otherwise the position comes from LayoutPosition for customised ids, or from the saved
        /// x/y, and a clamped copy is returned so the saved entry is left untouched.
        /// </summary>
        private HudLayoutEntry DisplayEntry(HudLayoutEntry saved)
        {
            if (!ResolvedLayout().TryGetValue(saved.id, out Rect shown))
            {
                Vector2 position = custom.ContainsKey(saved.id) ? LayoutPosition(saved, geometry[saved.id]) : new Vector2(saved.x, saved.y);
                HudLayoutEntry clamped = new HudLayoutEntry { id = saved.id, x = position.x, y = position.y, scale = saved.scale };
                ClampLayout(clamped);
                return clamped;
            }

            Rect current = geometry[saved.id];
            return new HudLayoutEntry
            {
                id = saved.id,
                x = shown.x,
                y = shown.y,
                scale = current.height > 0 ? shown.height / current.height : saved.scale
            };
        }

        /// <summary>
        /// Returns the mutable custom entry for id, creating it first if needed. It switches the
        /// HUD into a custom layout and blanks the preset dropdown without firing its change
        /// handler, because the layout no longer matches a named preset.
        /// </summary>
        private HudLayoutEntry EditEntry(string id)
        {
            BeginCustomLayout();
            overlays.Q<DropdownField>("hud-edit-layouts")?.SetValueWithoutNotify("");
            // Before the quest counters are edited, the quest tracker box is pinned where it
            // currently shows.
            if (id == "quest") SaveDefaultQuestBox();
            // Dragging begins from the item's actual shown placement (suggested fallback included), never from default geometry.
            if (!custom.TryGetValue(id, out HudLayoutEntry entry)) custom[id] = entry = ShownEntry(id);
            return entry;
        }

        // Editable ids in the order the element list shows them.
        private IEnumerable<string> LayoutOrder => elements.Keys.OrderBy(id => id, StringComparer.Ordinal);

        // The selected item's size as the editor shows it, e.g. "110%".
        private string CurrentAppearance() => Mathf.RoundToInt(SelectedEntry().scale * HudLayoutRules.EditorPercentageFactor(editSelection, geometry[editSelection]) * 100) + "%";

        // Grows or shrinks the selected item by step (0.1 is a tenth of its size).
        private void Resize(float step)
        {
            if (!Editing || discardPrompt || !geometry.ContainsKey(editSelection)) return;
            // The snapshot is taken before the scale changes, so Undo returns to the previous
            // size.
            undo.Push(ExportLayout());
            HudLayoutEntry entry = EditEntry(editSelection);
            // Each press adds 0.1 to the scale before the per-element limits apply: 1.0 becomes
            // 1.1 unless the clamp caps it.
            entry.scale = HudLayoutRules.ClampElementScale(editSelection, entry.scale + step);
            ClampLayout(entry);
            Render();
        }

        // Puts the selected item back at its default place and size.
        private void ResetSelected()
        {
            // Only a customised item can be reset. Removing its custom entry makes it fall back to
            // default geometry on the next Render.
            if (!Editing || discardPrompt || !custom.ContainsKey(editSelection)) return;
            undo.Push(ExportLayout());
            BeginCustomLayout();
            custom.Remove(editSelection);
            Render();
        }

        // Leaves the editor keeping the layout as it stands.
        private void Exit()
        {
            // This does not save; the Save button calls SaveSettingsLayout before Exit.
            Editing = false;
            discardPrompt = false;
            Render();
        }

        /// <summary>
        /// Returns the default geometry position run through DisplayEntry, copying only x and y, so
        /// any scale the item shows is not carried over.
        /// </summary>
        private HudLayoutEntry ShownEntry(string id)
        {
            Rect rect = geometry[id];
            HudLayoutEntry shown = DisplayEntry(new HudLayoutEntry { id = id, x = rect.x, y = rect.y });
            return new HudLayoutEntry { id = id, x = shown.x, y = shown.y };
        }

        private void SaveDefaultQuestBox()
        {
            // Does nothing if the box is already customised or has no geometry, so an earlier
            // placement is never overwritten.
            if (!custom.ContainsKey("quest-box") && geometry.ContainsKey("quest-box")) custom["quest-box"] = ShownEntry("quest-box");
        }

        private HudLayoutEntry SelectedEntry()
        {
            // An uncustomised selection gets a temporary entry at its default geometry position.
            // It is not stored in custom.
            return custom.TryGetValue(editSelection, out HudLayoutEntry entry) ? entry : new HudLayoutEntry { id = editSelection, x = geometry[editSelection].x, y = geometry[editSelection].y };
        }

        private void RefreshEditorSelection()
        {
            foreach (KeyValuePair<string, VisualElement> item in elements)
            {
                // Only the current selection gets the selected class, and only while the selection
                // is visible. Dimming is decided per item by EditDimmed.
                item.Value.EnableInClassList("hud-edit-selected", selectionVisible && item.Key == editSelection);
                item.Value.EnableInClassList("hud-edit-dimmed", EditDimmed(item.Key));
            }
            // Undo is enabled only while snapshots remain.
            overlays.Q<Button>("hud-edit-undo")?.SetEnabled(undo.Count > 0);
            Label size = overlays.Q<Label>("hud-edit-size");
            // Same percentage as CurrentAppearance: scale times the element's editor factor,
            // rounded, e.g. 1.1 × 1 gives "110%".
            if (size != null) size.text = Mathf.RoundToInt(SelectedEntry().scale * HudLayoutRules.EditorPercentageFactor(editSelection, geometry[editSelection]) * 100) + "%";
        }

        private bool CurrentEditField<T>(ChangeEvent<T> change, BaseField<T> field)
        {
            // Accepts a change event only while editing, undisposed, from this exact field still
            // in the overlays, and only when the new value matches the field's value.
            return !disposed && Editing && change.target == field && overlays.Contains(field) && EqualityComparer<T>.Default.Equals(change.newValue, field.value);
        }

        /// <summary>
        /// Wires one HUD element for select-and-drag. owner holds the captured pointer id, or -1
        /// when no pointer holds the element. start and previous are the press position and the
        /// item's shown placement when pressed, so moves are computed from those and do not
        /// accumulate rounding.
        /// </summary>
        private void AttachEditorDrag(VisualElement element, string id)
        {
            element.pickingMode = PickingMode.Position;
            if (selectionVisible && id == editSelection) element.AddToClassList("hud-edit-selected");
            int owner = -1;
            bool dragged = false;
            Vector2 start = default;
            Vector2 previous = default;
            element.RegisterCallback<PointerDownEvent>((PointerDownEvent e) =>
            {
                // Ignored while not editing, while the discard prompt is up, during another press,
                // or for non-primary buttons. It is also ignored if the element is no longer the
                // one registered under id.
                if (!Editing || discardPrompt || owner >= 0 || e.button != 0 || !EditPickable(id) || !elements.TryGetValue(id, out VisualElement owned) || owned != element) return;
                EndEditGuides();
                editSelection = id;
                HudLayoutEntry entry = DisplayEntry(SelectedEntry());
                previous = new Vector2(entry.x, entry.y);
                start = e.position;
                dragged = false;
                owner = e.pointerId;
                PointerCaptureHelper.CapturePointer(element, owner);
                e.StopImmediatePropagation();
                selectionVisible = true;
                RenderEditorStrip();
                RefreshEditorSelection();
            }, TrickleDown.TrickleDown);
            element.RegisterCallback<PointerMoveEvent>((PointerMoveEvent e) =>
            {
                if (!Editing || owner != e.pointerId) return;
                // A still press must remain exactly Select; only real movement stages a drag and history entry.
                Vector2 delta = (Vector2)e.position - start;
                // Drag starts only once movement reaches 6 physical pixels. The point delta is
                // squared and scaled by pixels per point squared, so 3 points at 2 pixels per
                // point gives 36, which is enough.
                if (!dragged && delta.sqrMagnitude * Root.scaledPixelsPerPoint * Root.scaledPixelsPerPoint < 36f) return;
                // The first real move pushes a single undo snapshot for the whole drag.
                if (!dragged) { undo.Push(ExportLayout()); dragged = true; }
                HudLayoutEntry draft = EditEntry(id);
                // Positions snap to an 8-unit grid: 100 + 13 = 113, 113 / 8 = 14.125, which rounds
                // to 14, giving 112.
                draft.x = Mathf.Round((previous.x + delta.x) / 8f) * 8f;
                draft.y = Mathf.Round((previous.y + delta.y) / 8f) * 8f;
                // Clamping runs before guide snapping, so the guides work from an in-bounds
                // position.
                ClampLayout(draft);
                SnapEditGuides(draft, id);
                ApplyResolvedLayout();
                RefreshEditorSelection();
                e.StopImmediatePropagation();
            }, TrickleDown.NoTrickleDown);
            element.RegisterCallback<PointerUpEvent>((PointerUpEvent e) =>
            {
                if (owner != e.pointerId) return;
                owner = -1;
                PointerCaptureHelper.ReleasePointer(element, e.pointerId);
                selectionVisible = true;
                EndEditGuides();
                // A full Render only at release. During the drag only ApplyResolvedLayout runs,
                // which keeps moves lighter.
                Render();
                e.StopImmediatePropagation();
            });
            element.RegisterCallback<PointerCancelEvent>((PointerCancelEvent e) =>
            {
                // A cancel releases capture without Render, leaving the item wherever the last
                // move put it.
                if (owner == e.pointerId) { owner = -1; PointerCaptureHelper.ReleasePointer(element, e.pointerId); }
            });
            // Capture lost some other way clears ownership so the next press is accepted.
            element.RegisterCallback<PointerCaptureOutEvent>((PointerCaptureOutEvent e) => { if (owner == e.pointerId) owner = -1; });
        }

        private static string HudLabel(string id)
        {
            // All invitation ids share one label.
            if (id.StartsWith("hud-invite-", StringComparison.Ordinal)) return HudCopy.Text("Invitations");
            switch (id)
            {
                case "menu-status": return HudCopy.Text("Player, currencies and HP/MP");
                case "minimap": return HudCopy.Text("Minimap");
                case "mode": return HudCopy.Text("Hunt / Passive / PK");
                case "target-health": return HudCopy.Text("Selected target health");
                case "party": return HudCopy.Text("Party members");
                case "party-manage": return HudCopy.Text("Party management");
                case "chat": return HudCopy.Text("Chat");
                case "open-chat": return HudCopy.Text("Open chat");
                case "quests": return HudCopy.Text("Quests");
                case "quest": return HudCopy.Text("Quest task counters");
                case "quest-box": return HudCopy.Text("Quest tracker box");
                // With minions enabled the pet slot is labelled as services.
                case "pet": return ObjectHelper.Current != null && ObjectHelper.Current.MinionsEnabled ? ArmoryLocalizationHelper.LocalizeWithFallback("ui.minions.services", "Services") : HudCopy.Text("Pets");
                case "joystick": return HudCopy.Text("Movement");
                case "hp-potion": return HudCopy.Text("HP potion");
                case "mp-potion": return HudCopy.Text("MP potion");
                case "skill0": return HudCopy.Text("Skill 1");
                case "skill1": return HudCopy.Text("Skill 2");
                case "skill2": return HudCopy.Text("Skill 3");
                case "skill3": return HudCopy.Text("Skill 4");
                case "skill4": return HudCopy.Text("Skill 5");
                case "skill5": return HudCopy.Text("Skill 6");
                case "swap": return HudCopy.Text("Swap skill set");
                case "target": return HudCopy.Text("Closest target");
                case "loot": return HudCopy.Text("Pick up loot");
                case "hud-notification": return HudCopy.Text("Notifications");
                case "bottom-exp": return HudCopy.Text("Experience");
                case "buffs": return HudCopy.Text("Buff bar");
                case "minion": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.minions.title", "Minions");
                case "report": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.bugreport.entry", "Report");
                case "instance-leave": return ArmoryLocalizationHelper.LocalizeWithFallback("ui.popup.dungeon.leave", "Leave dungeon");
                // Any id not listed is treated as a shortcut.
                default: return ShortcutLabel(id);
            }
        }

        private void ApplyPreset(string name)
        {
            // The preset picked from the dropdown can be undone. ApplyStartPreset alone pushes no
            // snapshot.
            undo.Push(ExportLayout());
            ApplyStartPreset(name);
        }

        public void ApplyStartPreset(string name)
        {
            // The canonical name is stored as both the active preset and the dropdown choice.
            editPreset = editLayoutChoice = HudLayoutRules.CanonicalPresetName(name);
            // Zeroing the recorded pixel density makes the stored fit stale, so the next Render
            // can refit; FitPreset writes it back.
            presetPixels = 0f;
            editorChrome = null;
            Render();
        }

        private void FitPreset()
        {
            string name = editPreset;
            Dictionary<string, Rect> defaults = PresetDefaults();
            string mode = Data.movement;
            float viewportWidth = width, viewportHeight = height, pixels = LayoutPixels;
            Rect gameplayReserve = VersionReserve(out Rect reserve) ? reserve : default;
            // The preset rules return each position in x/y and the scale in z, fitted to the
            // viewport, movement mode, pixel density and any reserved gameplay area. An empty rect
            // is passed when there is no reserve.
            foreach (KeyValuePair<string, Vector3> item in HudLayoutRules.Preset(name, defaults, mode, viewportWidth, viewportHeight, pixels, gameplayReserve))
                custom[item.Key] = new HudLayoutEntry { id = item.Key, x = item.Value.x, y = item.Value.y, scale = item.Value.z };
            // Records the viewport, density and shortcut set that this fit was made for.
            layoutWidth = width;
            layoutHeight = height;
            presetPixels = LayoutPixels;
            presetShortcuts = PresetFitKey();
        }

        private string PresetFitKey()
        {
            // The six-skill flag is added to the key, so switching it changes the key even when
            // the shortcuts stay the same.
            return VisibleShortcutKey() + (Data.sixSkills ? ",six-skills" : "");
        }

        private Dictionary<string, Rect> PresetDefaults()
        {
            // Ghost-only items, notifications and invitations are left out, so presets never
            // position them.
            return geometry.Where(item => !editorGhostOnly.Contains(item.Key) && item.Key != "hud-notification" && !item.Key.StartsWith("hud-invite-", StringComparison.Ordinal)).ToDictionary(item => item.Key, item => item.Value);
        }

        private static string MovementCaption(string mode)
        {
            // Any mode other than "dpad" or "tap" is captioned as the joystick.
            return mode == "dpad" ? "D-pad" : mode == "tap" ? "Tap" : "Joystick";
        }

        private void RefreshEditorScale(GeometryChangedEvent change)
        {
            // Reacts only to the root's own geometry changes.
            if (change.target != Root || disposed) return;
            // Re-renders when a preset needs refitting or when the editor chrome was built at a
            // different pixel density.
            if (PresetNeedsFit || (Editing && editorChromePixels != Root.scaledPixelsPerPoint)) Render();
        }
        private Label EditorFlowText(VisualElement parent, string name, string caption, int size)
        {
            Label label = new Label { name = name, pickingMode = PickingMode.Ignore };
            MenuTextStyles.SetFontSize(label, size, 16);
            parent.Add(label);
            // The text is bound through localization so it follows language changes. The caption
            // is translated at bind time, not stored as final text.
            localization.Bind(label, () => HudCopy.Text(caption));
            return label;
        }
        private void RenderEditorStrip()
        {
            VisualElement strip = overlays.Q("hud-edit-strip");
            bool hadStrip = strip != null;
            // The old strip is unbound from localization before removal, so its bindings do not
            // outlive it.
            if (strip != null) { localization.Unbind(strip); strip.RemoveFromHierarchy(); }
            // With no visible selection no strip is built. Listeners are notified only if one was
            // just removed.
            if (!selectionVisible || !geometry.ContainsKey(editSelection)) { if (hadStrip) NoticePlacementChanged?.Invoke(); return; }
            // The strip is capped at 760 wide and keeps 12 on each side: a 1000-wide view gives
            // 760 at left 120, a 500-wide view gives 476 at left 12.
            float width = Mathf.Min(760, this.width - 24);
            strip = Node(overlays, "hud-edit-strip", "hud-edit-strip");
            strip.pickingMode = PickingMode.Position;
            // The strip's height is known only after layout, so it is docked again whenever its
            // geometry changes.
            strip.RegisterCallback<GeometryChangedEvent>(_ => { DockEditorStrip(strip); NoticePlacementChanged?.Invoke(); }, TrickleDown.NoTrickleDown);
            strip.style.position = Position.Absolute;
            DockEditorStrip(strip);
            strip.style.left = (this.width - width) / 2;
            strip.style.width = width;
            Label sizeLabel = EditorFlowText(strip, "hud-edit-label", "", 18);
            localization.Bind(sizeLabel, () => HudCopy.Text("Appearance") + ": " + (selectionVisible && geometry.ContainsKey(editSelection) ? CurrentAppearance() : "100%"));
            sizeLabel.AddToClassList("hud-edit-label");
            EditorButton(strip, "hud-edit-smaller", "−", () => Resize(-0.1f), 16f);
            Label percent = new Label { name = "hud-edit-size", pickingMode = PickingMode.Ignore };
            MenuTextStyles.SetFontSize(percent, 16, 16);
            strip.Add(percent);
            EditorButton(strip, "hud-edit-bigger", "+", () => Resize(0.1f), 16f);
            EditorButton(strip, "hud-edit-reset", "Reset item", ResetSelected, 16f);
            // The hide toggle appears only when the selected element belongs to a shortcut.
            string shortcut = ShortcutIds.FirstOrDefault(id => ShortcutElement(id) == editSelection);
            if (shortcut != null)
            {
                // The toggle is on when the shortcut is not currently shown. Flipping it calls
                // SelectShortcut with the opposite value.
                Toggle hide = new Toggle { name = "hud-edit-hide", value = !shortcuts.Contains(shortcut) };
                strip.Add(hide);
                hide.AddToClassList("hud-edit-hide");
                hide.style.width = 112;
                hide.style.height = 48;
                InventoryPresentation.LayoutCompareSwitch(hide, new Vector2(112, 48), 1);
                localization.Bind(hide.labelElement, () => HudCopy.Text("Hide"));
                hide.RegisterValueChangedCallback(change =>
                {
                    if (CurrentEditField(change, hide)) SelectShortcut(shortcut, !change.newValue);
                });
            }
            else Node(strip, "hud-edit-future-control", "hud-edit-future-control");
            RefreshEditorSelection();
            NoticePlacementChanged?.Invoke();
        }
        private void DockEditorStrip(VisualElement strip)
        {
            // Places the strip at the top or bottom edge so it avoids both the editor bar and the
            // selected item.
            if (!geometry.TryGetValue(editSelection, out Rect selected)) return;
            VisualElement bar = overlays.Q("hud-edit-bar");
            // Before first layout the strip height is NaN and counts as 0.
            float stripHeight = float.IsNaN(strip.layout.height) ? 0f : strip.layout.height;
            bool Covers(float y) => y < selected.yMax && y + stripHeight > selected.yMin;
            // Without a laid-out bar, an empty rect means neither edge reserves room for it.
            Rect r = bar != null && !float.IsNaN(bar.worldBound.height) ? overlays.WorldToLocal(bar.worldBound) : Rect.zero;
            bool low = r.center.y > height / 2;
            // The top slot sits below the bar only when the bar is in the upper half. Otherwise it
            // sits QuestLineRoom from the top.
            float upperTop = r.height <= 0 | low ? QuestLineRoom : r.yMax + QuestLineRoom;
            // The bottom slot stays clear of the bar only when the bar is in the lower half.
            float lowerBottom = r.height > 0 & low ? height - r.yMin + QuestLineRoom : QuestLineRoom;
            float lowerTop = height - lowerBottom - stripHeight;
            // Items in the lower half prefer the strip at the top. If that slot would overlap the
            // item vertically, the strip goes to the other edge.
            bool preferred = selected.center.y > height / 2;
            if (Covers(preferred ? upperTop : lowerTop)) preferred = !preferred;
            if (preferred) { strip.style.top = upperTop; strip.style.bottom = StyleKeyword.Auto; }
            else { strip.style.top = StyleKeyword.Auto; strip.style.bottom = lowerBottom; }
        }
        /// <summary>
        /// Lets the bar be dragged vertically by its heading. Ownership follows the same
        /// pointer-capture pattern as element drags.
        /// </summary>
        private void AttachEditorBarDrag(VisualElement bar, VisualElement handle)
        {
            handle.pickingMode = PickingMode.Position;
            int owner = -1;
            float startY = 0, startTop = 0;
            handle.RegisterCallback<PointerDownEvent>(e =>
            {
                if (!Editing || owner >= 0 || e.button != 0) return;
                // A bar never dragged has NaN top and starts from the default QuestLineRoom.
                owner = e.pointerId; startY = e.position.y; startTop = float.IsNaN(editBarTop) ? QuestLineRoom : editBarTop;
                PointerCaptureHelper.CapturePointer(handle, owner); e.StopImmediatePropagation();
            }, TrickleDown.NoTrickleDown);
            handle.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (owner != e.pointerId) return;
                editBarTop = startTop + (e.position.y - startY); ClampEditorBar(bar); e.StopImmediatePropagation();
            }, TrickleDown.NoTrickleDown);
            handle.RegisterCallback<PointerUpEvent>(e => { if (owner == e.pointerId) { owner = -1; PointerCaptureHelper.ReleasePointer(handle, e.pointerId); NoticePlacementChanged?.Invoke(); } }, TrickleDown.NoTrickleDown);
            handle.RegisterCallback<PointerCancelEvent>(e => { if (owner == e.pointerId) { owner = -1; PointerCaptureHelper.ReleasePointer(handle, e.pointerId); } }, TrickleDown.NoTrickleDown);
            handle.RegisterCallback<PointerCaptureOutEvent>(e => { if (owner == e.pointerId) owner = -1; }, TrickleDown.NoTrickleDown);
        }
        private void ClampEditorBar(VisualElement bar)
        {
            if (float.IsNaN(editBarTop) || float.IsNaN(bar.worldBound.height)) return;
            // Keeps the bar fully inside the view. Max(0, …) stops the upper limit going negative
            // when the bar is taller than the view.
            editBarTop = Mathf.Clamp(editBarTop, 0, Mathf.Max(0, height - overlays.WorldToLocal(bar.worldBound).height)); bar.style.top = editBarTop;
        }
        private void RenderEditor()
        {
            // Recorded so RefreshEditorScale can rebuild when the density changes.
            editorChromePixels = Root.scaledPixelsPerPoint;
            // Converts pixels to points; the 0.01 floor prevents division by zero.
            float scale = 1 / Mathf.Max(.01f, editorChromePixels);
            VisualElement bar = Node(overlays, "hud-edit-bar", "hud-edit-bar");
            bar.pickingMode = PickingMode.Position;
            bar.RegisterCallback<GeometryChangedEvent>(_ => NoticePlacementChanged?.Invoke(), TrickleDown.NoTrickleDown);
            Vector2 halfViewport = new Vector2(this.width, height) * editorChromePixels;
            float viewportScale = Mathf.Max(1, UiScale.ScaleForViewport(halfViewport, new Rect(Vector2.zero, halfViewport))) * scale;
            // The width is in the bar's unscaled units, so after scaling it still fits within the
            // view minus 24.
            float width = Mathf.Min(760, (this.width - 24) / viewportScale);
            bar.style.position = Position.Absolute;
            bar.style.top = float.IsNaN(editBarTop) ? QuestLineRoom : editBarTop;
            // Centres the bar using its scaled width. The top-left transform origin keeps left and
            // top exact under scaling.
            bar.style.left = (this.width - width * viewportScale) / 2;
            bar.style.width = width;
            bar.style.scale = new Scale(new Vector3(viewportScale, viewportScale, 1));
            bar.style.transformOrigin = new TransformOrigin(0, 0);
            Button close = EditorButton(bar, "hud-edit-close", "×", RequestEditDeparture, 24f);
            close.RemoveFromClassList("ll-btn"); close.RemoveFromClassList("ll-v3-button"); close.AddToClassList("ll-close-button"); localization.Bind(close, () => HudCopy.Text("Close HUD editor"));
            VisualElement barHeading = Node(bar, "hud-edit-heading", "hud-edit-heading");
            EditorFlowText(barHeading, "hud-edit-bar-title", "Edit HUD", 20).AddToClassList("hud-edit-bar-title");
            // The hint is shown only for prototypes 0 and 1.
            if (EditPrototype < 2)
                EditorFlowText(barHeading, "hud-edit-hint", EditPrototype == 1 ? "Tap an element to pick it" : "Drag to move · Tap to resize", 16).AddToClassList("hud-edit-hint");
            AttachEditorBarDrag(bar, barHeading);
            Button undoButton = EditorButton(bar, "hud-edit-undo", "Undo", () =>
            {
                var snapshot = undo.Count == 0 ? null : JsonUtility.FromJson<HudLayoutData>(undo.Peek());
                // The snapshot is refused if it was taken at a different viewport size. The
                // snapshot then stays on the stack.
                if (!Editing || discardPrompt || undo.Count == 0 || snapshot.width != this.width || snapshot.height != height) return;
                ApplyImportedLayout(undo.Pop());
                ApplyResolvedLayout();
                // If the restored layout no longer customises the selection, the first customised
                // id in list order is picked, falling back to "menu-status".
                if (!custom.ContainsKey(editSelection)) editSelection = LayoutOrder.FirstOrDefault(custom.ContainsKey) ?? "menu-status";
                EndEditGuides();
                Render();
            }, 16f); undoButton.SetEnabled(undo.Count > 0);
            // The Elements button appears only for odd prototype numbers.
            if ((EditPrototype & 1) != 0) EditorButton(bar, "hud-edit-list", "Elements", () => { selectionVisible = true; Render(); }, 16f);
            // "Two rows" is offered only with six skills. Index -1 starts with nothing selected.
            var layoutDropdown = new DropdownField(new[] { "Default" }.Concat(HudLayoutRules.PresetNames).Concat(Data.sixSkills ? new[] { "Two rows" } : new string[0]).ToList(), -1) { name = "hud-edit-layouts" };
            layoutDropdown.formatListItemCallback = HudCopy.Text; layoutDropdown.formatSelectedValueCallback = HudCopy.Text; layoutDropdown.SetValueWithoutNotify(editLayoutChoice ?? "");
            bar.Add(layoutDropdown);
            StyleEditorDropdown(layoutDropdown);
            localization.Bind(layoutDropdown.Q<TextElement>(null, "unity-base-popup-field__text"), () => HudCopy.Text(layoutDropdown.value));
            layoutDropdown.RegisterValueChangedCallback(change =>
            {
                // An empty value (set by EditEntry) or re-picking the current choice does not
                // apply a preset.
                if (!disposed && Editing && change.target == layoutDropdown && overlays.Contains(layoutDropdown) && layoutDropdown.value.Length > 0 && editLayoutChoice != layoutDropdown.value) ApplyPreset(layoutDropdown.value);
            });
            Button save = EditorButton(bar, "hud-edit-save", "Save", () => { SaveSettingsLayout(); Exit(); }, 20f); save.AddToClassList("hud-edit-done");
            if (EditPrototype >= 2) RenderEditGroups(bar);
            RenderEditorStrip();
            if (editDrawer) RenderEditDrawer(viewportScale);
            // The rest builds the discard confirmation only while it is pending.
            if (!discardPrompt) return;
            VisualElement discardScrim = Node(overlays, "hud-edit-discard-cover", "hud-edit-discard-cover");
            // The full-view scrim takes pointer input so the HUD beneath cannot be edited while
            // the prompt is open.
            discardScrim.pickingMode = PickingMode.Position;
            Place(discardScrim, 0, 0, this.width, height);
            VisualElement prompt = Node(discardScrim, "hud-edit-discard", "hud-edit-pill"); prompt.pickingMode = PickingMode.Position; Place(prompt, (this.width - 360 * scale) / 2, (height - MapHeight * scale) / 2, 360, MapHeight);
            OwnedText(prompt, "Discard layout changes?", QuestLineRoom, 8, 336, 48, 16);
            Place(EditorButton(prompt, "hud-edit-continue", "Keep editing", () => { discardPrompt = false; Render(); }, 16f), QuestLineRoom, 68, 164, 48);
            Place(EditorButton(prompt, "hud-edit-discard-confirm", "Discard", CancelEdit, 16f), InviteNarrow, 68, 164, 48);
        }
        /// <summary>
        /// Records the current target so RefreshTargetFeedback resets only on a real target change.
        /// </summary>
        private void ResetVitalFeedback() { healthFeedback.Reset(); manaFeedback.Reset(); targetFeedback.Reset(); TickTargetSignal(); feedbackTarget = signal.target; }
        private void RefreshTargetFeedback() { TickTargetSignal(); if (feedbackTarget != signal.target) { feedbackTarget = signal.target; targetFeedback.Reset(); } }
        public event Action CoordinatesRequested;
        public bool CoordinatesVisible { get; private set; }
        private void RevealCoordinates(PointerUpEvent e)
        {
            // Only a primary-button release outside the editor reveals coordinates. Propagation
            // stops so the tap goes no further.
            if (Editing || e.button != 0) return;
            CoordinatesVisible = true;
            RefreshCoordinates(coordinateText);
            CoordinatesRequested?.Invoke();
            e.StopPropagation();
        }
    }
}
