/*
 * Builds the settings rows for nameplate layout, percentage sliders, enemy nameplate options,
 * locked safety rows, HP bar toggles, scale steppers, legacy range sliders and choice selectors.
 * Integer sliders go through BindPercentSlider, where dragging or arrow keys only update the
 * percent label, and the value is written on pointer release or arrow key release. Cancel and
 * focus loss set the label back to the persisted value. BindNameplateSlider wraps that binding: it
 * shows the nameplate sample, raises writingNameplateSlider for the length of each write, and
 * repaints the preview tag on cancel. Float sliders backed by SettingsSource range values use the
 * simpler BindRangeSlider instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using Cyrolin.UI.Hud;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class SettingsView : IDisposable
{
    /// <summary>
    /// Builds one row per slot: an Above and a Below button, with the one matching `above` marked
    /// selected, then up and down move buttons. Every button shows the visible nameplate sample
    /// before it writes the preference.
    /// </summary>
    private void NameplatePlaceRow(VisualElement parent, PlayerTagLayout.Slot slot, bool above)
    {
        // The slug is the enum name in lower case, so Slot.Title gives element names such as
        // "np-place-title" and "np-order-up-title".
        string slug = slot.ToString().ToLowerInvariant(), caption = SlotCaption(slot);
        VisualElement row = Element("settings-row settings-np-order", parent); row.name = "np-place-" + slug;
        var label = new Label(caption); label.AddToClassList("settings-label"); row.Add(label); BindOwned(label, caption);
        foreach (bool onTop in new[] { true, false })
        {
            bool target = onTop;
            // The click handler uses the per-iteration copy, so each button writes its own side.
            var place = MakeButton(onTop ? "Above" : "Below", "np-place-" + (onTop ? "above-" : "below-") + slug,
                () => { ShowVisibleNameplateSample(); NameplatePrefs.SetAbove(slot, target); });
            place.EnableInClassList("selected", above == onTop);
            row.Add(place);
        }
        foreach (int step in new[] { -1, 1 })
        {
            int next = step;
            var move = MakeButton(step < 0 ? "↑" : "↓", "np-order-" + (step < 0 ? "up-" : "down-") + slug,
                () => { ShowVisibleNameplateSample(); NameplatePrefs.MoveSlot(slot, next); });
            // The binding sets the tooltip to the localized "Move up" or "Move down" and returns
            // the bare arrow glyph as the button's content.
            localization.Bind(move, () => { move.tooltip = SettingsCopy.Text(step < 0 ? "Move up" : "Move down"); return step < 0 ? "↑" : "↓"; });
            // The enabled state is computed once from CanMove when the row is built. Nothing in
            // this method re-evaluates it after a move.
            move.SetEnabled(NameplatePrefs.CanMove(slot, step));
            row.Add(move);
        }
    }
    /// <summary>
    /// Any slot value not listed here falls back to the "Details line" caption.
    /// </summary>
    static string SlotCaption(PlayerTagLayout.Slot slot) => slot switch
    {
        PlayerTagLayout.Slot.Title => "Title", PlayerTagLayout.Slot.Name => "Name",
        PlayerTagLayout.Slot.Guild => "Guild", PlayerTagLayout.Slot.Vip => "VIP crown",
        _ => "Details line"
    };
    /// <summary>
    /// The slider works in backdrop steps, and PercentSteps turns a step into a percent with
    /// PercentAt before SetOpacity receives it.
    /// </summary>
    private void WindowOpacity(VisualElement parent) { PercentSteps(parent, "popup-backdrops", "ui.settings.window.opacity", "Window and pop-up opacity", PopupBackdropSkin.LastStep, () => PopupBackdropSkin.CurrentStep, PopupBackdropSkin.PercentAt, PopupBackdropSkin.SetOpacity); }
    private void HudOpacity(VisualElement parent) { PercentSteps(parent, "hud-opacity", "ui.settings.hud.opacity", "HUD opacity", HudRuntimeController.HudOpacityLastStep, () => HudRuntimeController.HudOpacityStep, HudRuntimeController.HudOpacityPercentAt, v => HudRuntimeController.HudOpacity = v); }
    /// <summary>
    /// The slider's range is 0 to lastStep in step units, and the label shows percentAt(step)
    /// followed by "%". The localization lambda assigns the tooltip, and that assignment also
    /// yields the localized string as the lambda's result.
    /// </summary>
    private void PercentSteps(VisualElement parent, string id, string key, string fallback,
        int lastStep, Func<int> currentStep, Func<int, int> percentAt, Action<int> write)
    {
        VisualElement row = Element("settings-range", parent);
        var text = new Label { name = id + "-caption" }; row.Add(text);
        VisualElement controls = Element("settings-range-row", row);
        var slider = new SliderInt(0, lastStep, direction: SliderDirection.Horizontal) { name = id };
        slider.AddToClassList("settings-slider"); slider.AddToClassList("settings-touch-floor"); slider.SetValueWithoutNotify(currentStep());
        var pct = new Label(percentAt(slider.value) + "%") { name = id + "-value" };
        pct.AddToClassList("settings-value"); pct.AddToClassList("settings-percent-value");
        localization.Bind(text, () => slider.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback));
        // BindPercentSlider hands its write the raw slider step, so the step is converted with
        // percentAt before the row's write is called.
        BindPercentSlider(slider, pct, percentAt, currentStep, step => write(percentAt(step)));
        controls.Add(slider); controls.Add(pct);
    }
    /// <summary>
    /// The slider counts in tens of percent. With min 30 it spans stops 3 to 10, and a stored 70
    /// shows as stop 7 and writes back as 70. Integer division truncates, so a stored 75 puts the
    /// thumb on stop 7 while the label still reads 75% until the next change.
    /// </summary>
    private void OpacityRow(VisualElement parent, string id, string text, Func<int> read, Action<int> write, int min)
    {
        VisualElement row = Element("settings-range-row", parent);
        var label = new Label(); label.AddToClassList("settings-np-opacity-label"); row.Add(label);
        BindOwned(label, text);
        // The tooltip is computed once here from SettingsCopy, while the caption label gets its
        // text through BindOwned.
        var slider = new SliderInt(min / 10, 10, direction: SliderDirection.Horizontal) { name = id, tooltip = SettingsCopy.Text(text) };
        slider.AddToClassList("settings-slider"); slider.SetValueWithoutNotify(read() / 10);
        var value = new Label(read() + "%") { name = id + "-value" };
        value.AddToClassList("settings-value"); value.AddToClassList("settings-percent-value");
        BindNameplateSlider(slider, value, stop => stop * 10, () => read() / 10, stop => write(stop * 10));
        row.Add(slider); row.Add(value);
    }
    /// <summary>
    /// The size slider spans steps 0 to SizeSteps − 1. The label starts from NameplatePrefs.Size,
    /// and each commit stores SizeAt(step) as the new size.
    /// </summary>
    private void NameplateSizeRow(VisualElement parent)
    {
        VisualElement row = Element("settings-range-row", parent);
        var label = new Label { name = "np-size-label" }; label.AddToClassList("settings-np-opacity-label"); label.AddToClassList("settings-np-size-label"); row.Add(label);
        var slider = new SliderInt(0, NameplatePrefs.SizeSteps - 1, direction: SliderDirection.Horizontal) { name = "np-size" };
        slider.AddToClassList("settings-slider"); slider.SetValueWithoutNotify(NameplatePrefs.SizeStep);
        localization.Bind(label, () => slider.tooltip = ArmoryLocalizationHelper.LocalizeWithFallback("ui.settings.np.size", "Size"));
        var value = new Label(NameplatePrefs.Size + "%") { name = "np-size-value" };
        value.AddToClassList("settings-value"); value.AddToClassList("settings-percent-value");
        BindNameplateSlider(slider, value, NameplatePrefs.SizeAt, () => NameplatePrefs.SizeStep, step => NameplatePrefs.Size = NameplatePrefs.SizeAt(step));
        row.Add(slider); row.Add(value);
    }
    /// <summary>
    /// Every commit first shows the nameplate sample, then runs the row's write with
    /// writingNameplateSlider set. The finally block clears the flag even if the write throws. The
    /// value passed on is the raw slider value, which the row's own write converts.
    /// </summary>
    private void BindNameplateSlider(SliderInt slider, Label value, Func<int, int> percentAt,
        Func<int> read, Action<int> write)
    {
        BindPercentSlider(slider, value, percentAt, read, percent =>
        {
            ShowVisibleNameplateSample();
            writingNameplateSlider = true;
            try { write(percent); } finally { writingNameplateSlider = false; }
        }, () =>
        {
            // On cancel, the preview tag image is repainted if the page has one; if it doesn't,
            // the null-conditional call does nothing.
            page.Q<Image>("np-preview-tag")?.MarkDirtyRepaint();
        });
    }
    /// <summary>
    /// All state for one slider lives in this closure. heldKeys records the arrow keys currently
    /// held, and pendingCancel is a deferred revert of the label. The label may show an uncommitted
    /// value, while read() always gives the persisted one.
    /// </summary>
    private static void BindPercentSlider(SliderInt slider, Label value, Func<int, int> percentAt,
        Func<int> read, Action<int> write, Action repaintOnCancel = null)
    {
        var dragContainer = slider.Q(null, BaseSlider<int>.dragContainerUssClassName);
        var heldKeys = new HashSet<KeyCode>(); IVisualElementScheduledItem pendingCancel = null;
        Action checkCapture = null;
        dragContainer.RegisterCallback<PointerDownEvent>(ev =>
        {
            // Mouse drags can be released over other UI without PointerUp or Esc. Start each
            // container drag from the persisted value the preview already depicts.
            value.text = percentAt(read()) + "%";
            // Docs: these container drags do not automatically capture the element.
            slider.CapturePointer(ev.pointerId);
        }, TrickleDown.TrickleDown);
        dragContainer.RegisterCallback<PointerUpEvent>(ev =>
        {
            // If the mouse is released while an arrow key is still held, nothing is written here.
            // The key's release does the commit instead.
            if (heldKeys.Count > 0)
            {
                if (checkCapture != null) dragContainer.schedule.Execute(checkCapture).StartingIn(1);
                return;
            }
            // The write commits the slider's step, and the scheduled update then shows the label
            // from read(), so it reflects whatever the store actually kept.
            write(slider.value);
            var update = value.schedule.Execute(() => value.text = percentAt(read()) + "%");
            update.ExecuteLater(1); update.ExecuteLater(100);
        }, TrickleDown.TrickleDown);
        // The container drops any capture it holds, and any earlier pending revert is replaced by
        // a new one after 1 ms. That revert is skipped if the element has left its panel or the
        // same pointer has been captured again in the meantime. Otherwise it resets the label to
        // the persisted value and repaints.
        dragContainer.RegisterCallback<PointerCancelEvent>(ev =>
        {
            if (dragContainer.HasPointerCapture(ev.pointerId)) dragContainer.ReleasePointer(ev.pointerId);
            pendingCancel?.Pause();
            pendingCancel = dragContainer.schedule.Execute(_ =>
            {
                pendingCancel = null;
                if (dragContainer.panel == null || dragContainer.HasPointerCapture(ev.pointerId)) return;
                value.text = percentAt(read()) + "%";
                repaintOnCancel?.Invoke();
            });
            pendingCancel.ExecuteLater(1);
        }, TrickleDown.TrickleDown);
        // Losing capture while an arrow key is held does nothing, because the key release will
        // commit. An event that arrived from another element while a revert is pending is left to
        // that revert. In every other case the label is reset, and the preview is repainted only
        // when the event did not target the container itself.
        dragContainer.RegisterCallback<PointerCaptureOutEvent>(ev =>
        {
            if (heldKeys.Count > 0) return;
            if (pendingCancel != null && ev.propagationPhase != PropagationPhase.AtTarget)
                return;
            value.text = percentAt(read()) + "%";
            if (ev.propagationPhase != PropagationPhase.AtTarget)
                repaintOnCancel?.Invoke();
        }, TrickleDown.TrickleDown);
        // Left and Right arrows without Shift, and with no revert pending, only preview a new
        // value in the label; nothing is written until the key is released.
        slider.RegisterCallback<KeyDownEvent>(ev =>
        {
            if ((ev.keyCode == KeyCode.LeftArrow || ev.keyCode == KeyCode.RightArrow)
                && !ev.modifiers.HasFlag(EventModifiers.Shift) && pendingCancel == null)
            {
                int current = read(); bool right = ev.keyCode == KeyCode.RightArrow;
                // heldKeys.Add records the key as held. With no revert pending, which the
                // enclosing check requires, the proposal comes from PopupBackdropStep.Native,
                // stepping one Percent from the persisted value in the pressed direction.
                int proposed = !heldKeys.Add(ev.keyCode) && pendingCancel != null ? value.text.TrimEnd('%') is var entered
                    && int.TryParse(entered, out var pending) ? Mathf.Clamp(right
                        ? pending + PopupBackdropStep.Percent : pending - PopupBackdropStep.Percent,
                        PopupBackdropSkin.MinPercent, PopupBackdropSkin.MaxPercent) : current
                    : PopupBackdropStep.Native(current, right, PopupBackdropStep.Percent);
                value.text = percentAt(proposed) + "%";
            }
        }, TrickleDown.TrickleDown);
        slider.RegisterCallback<KeyUpEvent>(ev =>
        {
            // Keys that were never recorded as held are ignored on release.
            if (!heldKeys.Remove(ev.keyCode)) return;
            if (ev.keyCode == KeyCode.Escape)
            {
                pendingCancel?.Pause();
                pendingCancel = slider.schedule.Execute(_ =>
                {
                    pendingCancel = null;
                    if (heldKeys.Count > 0) return;
                    value.text = percentAt(read()) + "%"; repaintOnCancel?.Invoke();
                });
                pendingCancel.ExecuteLater(1);
                return;
            }
            if (ev.keyCode == KeyCode.LeftArrow || ev.keyCode == KeyCode.RightArrow)
            {
                // Releasing an arrow commits the slider's step, and the label is refreshed from
                // the store unless a revert is pending, which will reset it anyway.
                write(slider.value);
                if (pendingCancel == null) value.text = percentAt(read()) + "%";
            }
        }, TrickleDown.TrickleDown);
        // Leaving focus abandons any preview. The label is reset and the preview repainted, unless
        // a pending revert would do the same, which is then paused. The held keys are cleared so a
        // later press starts fresh.
        slider.RegisterCallback<FocusOutEvent>(_ =>
        {
            if (pendingCancel == null)
            {
                value.text = percentAt(read()) + "%";
                repaintOnCancel?.Invoke();
            }
            heldKeys.Clear();
            pendingCancel?.Pause(); pendingCancel = null;
        });
        // Pausing stops a pending revert from running against an element that is no longer shown.
        slider.RegisterCallback<DetachFromPanelEvent>(_ => pendingCancel?.Pause());
        // Every value change, whether from a drag or a key step, updates the label at once. This
        // is the uncommitted preview that the handlers above reset or commit.
        slider.RegisterValueChangedCallback(v => value.text = percentAt(v.newValue) + "%");
    }
    /// <summary>
    /// Builds the enemy nameplate options in the left column and the preview, legend and locked
    /// safety rows in the right. ChoiceRow writes caption index i cast to the enum, so each caption
    /// list must follow its enum's value order: for HP bar, "Only target" writes (EnemyBarMode)2.
    /// </summary>
    private void BuildEnemyNameplates(VisualElement left, VisualElement right)
    {
        ChoiceRow(left, "np-enemy-names", "Enemy names", () => (int)NameplatePrefs.EnemyNames,
            mode => NameplatePrefs.EnemyNames = (NameplatePrefs.EnemyNameMode)mode, "Always", "Targeted or hurt");
        ChoiceRow(left, "np-enemy-level", "Level number", () => (int)NameplatePrefs.EnemyLevelNumber,
            mode => NameplatePrefs.EnemyLevelNumber = (NameplatePrefs.EnemyLevelMode)mode, "Always", "On tap");
        ChoiceRow(left, "np-enemy-hp", "HP bar", () => (int)NameplatePrefs.EnemyHpBar,
            mode => NameplatePrefs.EnemyHpBar = (NameplatePrefs.EnemyBarMode)mode,
            "After first hit", "Always", "Only target");
        Switch(left, "npe_level_colours", "Level colours on names", () => NameplatePrefs.EnemyLevelColours,
            on => NameplatePrefs.EnemyLevelColours = on);
        Switch(left, "npe_cb_arrows", "Colour-blind level marks (arrows)", () => NameplatePrefs.EnemyColourBlindArrows,
            on => NameplatePrefs.EnemyColourBlindArrows = on);
        Switch(left, "npe_elite_ring", "Elite / boss ground ring", () => NameplatePrefs.EnemyEliteRing,
            on => NameplatePrefs.EnemyEliteRing = on);
        Heading(right, "Preview");
        // The preview is built from the settings source's owner.
        right.Add(NameplatePreview.Enemies(source.Owner));
        Note(right, "Names: grey = far below you, white = near, orange = above, red = far above.");
        LockedNameplateRow(right, "np-locked-aggro", "! when an enemy fights you");
        LockedNameplateRow(right, "np-locked-frame", "Red HP frame when it fights you");
        LockedNameplateRow(right, "np-locked-striped", "Striped bar: another player's enemy");
        Note(right, "Safety marks cannot be turned off: they stop you from dying or wasting attacks.");
    }
    /// <summary>
    /// The button toggles the setting under `key` in the source. Its "on" class reflects the toggle
    /// state when the button is built. The binding sets only the tooltip and returns an empty
    /// string, so the switch mark is the button's only visible content.
    /// </summary>
    private void NameplateSwitchButton(VisualElement parent, string key, string caption)
    {
        var button = new Button(() => source.Toggle(key)) { name = key };
        button.style.minHeight = touchHeight;
        button.AddToClassList("settings-switch"); button.AddToClassList("settings-np-toggle");
        button.EnableInClassList("on", source.Toggles[key].isOn);
        localization.Bind(button, () => { button.tooltip = SettingsCopy.Text(caption); return string.Empty; });
        VisualElement mark = Element("settings-switch-mark", button); Element("settings-switch-thumb", mark);
        parent.Add(button);
    }
    /// <summary>
    /// Adds one button per caption, named id plus index, for example "np-enemy-hp-2". A click
    /// writes that index and then calls RefreshAfterWrite. The selected mark comes from read() at
    /// build time.
    /// </summary>
    private void ChoiceRow(VisualElement parent, string id, string text,
        Func<int> read, Action<int> write, params string[] captions)
    {
        VisualElement row = Row(parent, text); row.AddToClassList("settings-np-choice");
        for (int i = 0; i < captions.Length; i++)
        {
            int index = i; var option = MakeButton(captions[i], id + "-" + i, () => { write(index); RefreshAfterWrite(); });
            option.EnableInClassList("selected", read() == i); row.Add(option);
        }
    }
    /// <summary>
    /// The caption label that Row created is moved into a wrapper that also holds the "safety:
    /// always on" note. The switch is fixed on, disabled and ignores picking, so pointer input
    /// never reaches it.
    /// </summary>
    private void LockedNameplateRow(VisualElement parent, string id, string caption)
    {
        VisualElement row = Row(parent, caption); var label = row.Q<Label>();
        VisualElement text = Element("settings-np-safety-text", row); text.Add(label);
        var safety = new Label("safety: always on"); safety.AddToClassList("settings-np-safety"); text.Add(safety);
        BindOwned(safety, "safety: always on");
        var toggle = new Button { name = id }; toggle.AddToClassList("settings-np-locked");
        toggle.AddToClassList("on"); toggle.style.minHeight = touchHeight;
        toggle.SetEnabled(false); toggle.pickingMode = PickingMode.Ignore;
        VisualElement mark = Element("settings-switch-mark", toggle); Element("settings-switch-thumb", mark);
        row.Add(toggle);
    }
    /// <summary>
    /// Party HP bars are locked on: the button shows as selected whatever the toggle says, and it
    /// is disabled. Mine and Others reflect their toggle state and toggle it when clicked.
    /// </summary>
    private void NameplateHpRow(VisualElement parent)
    {
        Heading(parent, "HP bars");
        VisualElement row = Element("settings-choice-row settings-np-hp", parent);
        foreach ((string key, string caption) in new[]
        { ("np_hp_mine", "Mine"), ("np_hp_party", "Party"), ("np_hp_others", "Others") })
        {
            bool lockOn = key == "np_hp_party";
            var button = MakeButton(caption, key, () => source.Toggle(key));
            button.AddToClassList("settings-flex-button");
            button.EnableInClassList("selected", lockOn || source.Toggles[key].isOn);
            button.SetEnabled(!lockOn); row.Add(button);
        }      
    }
    private void ScaleRow(VisualElement parent, string id, string text, Func<float> read, Action<float> write)
    {
        VisualElement row = Row(parent, text);
        VisualElement controls = Element("settings-scale-controls", row);
        Button minus = null, plus = null; var value = new Label { name = id + "-value" }; value.AddToClassList("settings-scale-value");
        // The row's limits and its 0.05 step live in Stepper.
        var stepper = new Stepper { owner = this, id = id, read = read, value = value, write = step => { write(step); RefreshAfterWrite(); } };
        void Step(float direction)
        {
            if (direction < 0) stepper.Decrease(); else stepper.Increase();
        }
        void RefreshScaleStep() { stepper.minus = minus; stepper.plus = plus; stepper.Refresh(); }
        // ScaleControlSize is passed to MakeButton and also set as each button's width, keeping
        // both buttons square at that size.
        float button = ScaleControlSize;
        minus = MakeButton("−", id + "-minus", () => Step(-1), button);
        plus = MakeButton("+", id + "-plus", () => Step(1), button);
        minus.style.width = button; plus.style.width = button;
        controls.Add(minus); controls.Add(value); controls.Add(plus);
        RefreshScaleStep();
    }
    /// <summary>
    /// Slider limits, start value and enabled state all come from the legacy RangeValue. The label
    /// formats legacy.value with "0.#", scaled by 100 when percent is set: 0.5 shows "50%", and 2
    /// without percent shows "2".
    /// </summary>
    private void Range(VisualElement parent, string id, string text, bool percent, Button mute = null)
    {
        SettingsSource.RangeValue legacy = source.Sliders[id];
        VisualElement row = Element("settings-range", parent);
        var caption = new Label { name = id + "-caption" }; row.Add(caption);
        VisualElement controls = Element("settings-range-row", row);
        var slider = new Slider(legacy.minValue, legacy.maxValue, direction: SliderDirection.Horizontal) { name = id };
        slider.AddToClassList("settings-slider"); slider.SetValueWithoutNotify(legacy.value);
        slider.SetEnabled(legacy.interactable);
        var value = new Label { name = id + "-value" }; value.AddToClassList("settings-value");
        if (percent) value.AddToClassList("settings-percent-value");
        Action refresh = () => value.text = (legacy.value * (percent ? 100 : 1)).ToString("0.#") + (percent ? "%" : "");
        refresh(); BindRangeSlider(slider, legacy, refresh);
        controls.Add(slider); controls.Add(value);
        // Audio rows add the mute button and the touch-size floor. Their caption binding sets the
        // slider tooltip to the caption and the mute tooltip to "Mute" followed by the caption.
        if (mute != null)
        { controls.AddToClassList("settings-audio-controls"); controls.Add(mute); slider.AddToClassList("settings-touch-floor"); FloorAudioSlider(slider); localization.Bind(caption, () => { string t = SettingsCopy.Text(text); slider.tooltip = t; mute.tooltip = SettingsCopy.Text("Mute") + " " + t; return t; }); }
        else BindOwned(caption, text);
    }
    /// <summary>
    /// The floor is UiScale.TouchFloor of the current panel scale and applies to both the slider's
    /// minimum width and height. The inner input element gets the same minimum height when it is
    /// found.
    /// </summary>
    private void FloorAudioSlider(Slider slider)
    {
        float m = UiScale.TouchFloor(panelScale);
        slider.style.minWidth = slider.style.minHeight = m;
        VisualElement input = slider.Q(null, "unity-base-slider__input"); if (input != null) input.style.minHeight = m;
    }
    /// <summary>
    /// A drag commits legacy.value on pointer up only if the press started on this container.
    /// Unlike the percent slider, losing capture also commits the current slider value. Without a
    /// drag container, only the arrow key path commits.
    /// </summary>
    private void BindRangeSlider(Slider slider, SettingsSource.RangeValue legacy, Action refresh)
    {
        VisualElement dragContainer = slider.Q(null, BaseSlider<float>.dragContainerUssClassName);
        var heldKeys = new HashSet<KeyCode>();
        bool dragging = false;
        if (dragContainer != null)
        {
            dragContainer.RegisterCallback<PointerDownEvent>(ev =>
            {
                dragging = true;
                slider.CapturePointer(ev.pointerId);
                refresh();
            }, TrickleDown.TrickleDown);
            dragContainer.RegisterCallback<PointerUpEvent>(ev =>
            {
                if (dragging)
                {
                    dragging = false;
                }
                else return;
                // legacy.value is written before refresh, so the label then shows the committed
                // number.
                legacy.value = slider.value;
                refresh();
            }, TrickleDown.TrickleDown);
            dragContainer.RegisterCallback<PointerCancelEvent>(ev =>
            {
                if (dragContainer.HasPointerCapture(ev.pointerId)) dragContainer.ReleasePointer(ev.pointerId);
            }, TrickleDown.TrickleDown);
            dragContainer.RegisterCallback<PointerCaptureOutEvent>(_ =>
            {
                legacy.value = slider.value;
                refresh();
            }, TrickleDown.TrickleDown);
        }
        slider.RegisterCallback<KeyDownEvent>(ev =>
        {
            if (ev.keyCode == KeyCode.LeftArrow || ev.keyCode == KeyCode.RightArrow) heldKeys.Add(ev.keyCode);
        }, TrickleDown.TrickleDown);
        slider.RegisterCallback<KeyUpEvent>(ev =>
        {
            if (!heldKeys.Remove(ev.keyCode)) return;
            if (ev.keyCode == KeyCode.Escape) { refresh(); return; }
            if (ev.keyCode == KeyCode.LeftArrow || ev.keyCode == KeyCode.RightArrow)
            { legacy.value = slider.value; refresh(); }
        }, TrickleDown.TrickleDown);
        // refresh formats legacy.value, not the slider's value, so during a drag the label keeps
        // the stored value until a commit. While an arrow is held, refreshes are skipped entirely.
        slider.RegisterValueChangedCallback(v => { if (heldKeys.Count == 0) refresh(); });
    }
    /// <summary>
    /// Wraps a legacy ChoiceValue in a Selector. Each option's text is fetched lazily through
    /// source.ChoiceText, so it follows the current language. The created button is then looked up
    /// by id and disabled when the choice is not interactable or has no options.
    /// </summary>
    private void Choice(VisualElement parent, string id, string text)
    {
        SettingsSource.ChoiceValue legacy = source.Choices[id];
        Selector(parent, id, text,
            Enumerable.Range(0, legacy.options.Count).Select(i => (Func<string>)(() => source.ChoiceText(id, i))).ToArray(),
            () => legacy.value,
            index => legacy.value = index);
        var button = parent.Q<Button>(id); button.SetEnabled(legacy.interactable && legacy.options.Count > 0);
        if (id is "language" or "slotsize") button.AddToClassList("settings-select-medium");
        if (id == "language")
        {
            button.parent.AddToClassList("settings-language-row");
            // The language button is decorated for the currently selected option at the current
            // panel scale.
            MenuLanguageControl.DecorateChoice(button, legacy.options[legacy.value], panelScale, source.Owner?.ObjectHelper);
        }
    }
    /// <summary>
    /// Unless a custom tap handler is given, clicking records the button as pickerAnchor before
    /// opening the choice list. The shown text is the custom `shown` value, otherwise the selected
    /// option's text, or "—" when the index is out of range, for example −1.
    /// </summary>
    private void Selector(VisualElement parent, string id, string text,
        Func<string>[] values, Func<int> selected, Action<int> choose, Func<string> shown = null,
        Action tap = null)
    {
        VisualElement row = Row(parent, text);
        // button is declared first so the click lambda can refer to the button it belongs to.
        Button button = null; button = MakeButton("", id, tap ?? (() => { pickerAnchor = button; ShowChoices(text, values, selected(), choose); }));
        localization.Bind(button, shown ?? (() => selected() >= 0 && selected() < values.Length ? values[selected()]() : "—"));
        button.AddToClassList("settings-select");
        // The arrow ignores picking, so taps on it reach the button underneath.
        Element("settings-select-arrow", button).pickingMode = PickingMode.Ignore;
        row.Add(button);
    }
}
