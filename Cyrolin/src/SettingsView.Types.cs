/*
 * Helper types behind the settings screen: window mode and resolution choices, a percent slider, a
 * scale stepper, a legacy float slider, and a HUD layout code box. The two sliders follow one
 * pattern: a held primary pointer or held navigation keys mark an edit in progress, and the value
 * is committed only when the last of these is released. The percent slider puts back the stored
 * value if the press is lost. All but the slider controller reach back into their SettingsView
 * owner for viewport size, the windowed option, the settings source or localization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed partial class SettingsView : IDisposable
{
    private static bool IsNotFullscreen(int index) => index != WindowResolution.FullscreenIndex;

    private static string BorderlessLabel() => SettingsCopy.Text("Borderless");

    private static string WindowedLabel() => SettingsCopy.Text("Windowed");

    /// <summary>
    /// Choice 1 selects windowed and any other choice selects non-windowed, matching the 0 or 1
    /// that ModeIndex reports.
    /// </summary>
    private static void SelectWindowMode(int choice) => WindowResolution.SetWindowed(choice == 1);

    /// <summary>
    /// Returns a closure, so the label is built each time it is called rather than once.
    /// </summary>
    private static Func<string> ResolutionLabel(int index) => () => WindowResolution.Label(index);

    private sealed class ResolutionChoices
    {
        public SettingsView owner;
        public int[] sizes;

        public int ModeIndex()
        {
            // Reports windowed (1) only when the screen really is windowed and the owner offers
            // that choice; every other case shows 0.
            if (Screen.fullScreenMode != FullScreenMode.Windowed || !owner.hasWindowedChoice) return 0;
            return 1;
        }

        /// <summary>
        /// Gives -1 when the shown size is not one of the offered sizes.
        /// </summary>
        public int SizeIndex() => Array.IndexOf(sizes, WindowResolution.Shown);

        public void SelectSize(int choice) => WindowResolution.Set(sizes[choice]);

        public string Caption()
        {
            // The negated test also sends zero, negative and NaN widths to the Screen size
            // fallback.
            if (!(owner.viewportPixels.x > 0f))
            {
                return Screen.width + " x " + Screen.height;
            }
            // Truncates, so a width of 1919.6 is shown as 1919.
            return ((int)owner.viewportPixels.x) + " x " + ((int)owner.viewportPixels.y);
        }
    }

    /// <summary>
    /// Slider positions are raw ints; percentAt maps them to the percent that read and write store.
    /// A non-null pendingCancel means a primary press on this slider is still active.
    /// </summary>
    private sealed class SliderController
    {
        public Func<int, int> percentAt;
        public SliderInt slider;
        public Func<int> read;
        public Action<int> write;
        public PointerCancelEvent pendingCancel;
        public IVisualElementScheduledItem checkCapture;
        public HashSet<KeyCode> heldKeys;
        public Label value;
        public Action repaintOnCancel;
        public VisualElement dragContainer;

        /// <summary>
        /// Writes only when the mapped percent differs from the stored one, so repeated calls never
        /// rewrite an unchanged value.
        /// </summary>
        public void ReconcileValue()
        {
            int percent = percentAt(slider.value);
            if (percent != read())
            {
                write(percent);
            }
        }

        /// <summary>
        /// Hands the pooled event to the caller, whose using disposes it, and stops the capture
        /// poll.
        /// </summary>
        public PointerCancelEvent TakeCancel()
        {
            PointerCancelEvent cancel = pendingCancel;
            pendingCancel = null;
            checkCapture?.Pause();
            checkCapture = null;
            return cancel;
        }

        public void Revert(bool notifyDragger = false)
        {
            // Nothing to undo when no press is active and no key is held.
            if (pendingCancel == null && heldKeys.Count == 0) return;
            using PointerCancelEvent cancel = TakeCancel();
            heldKeys.Clear();
            int saved = read();
            int snappedValue = slider.lowValue;
            while (snappedValue < slider.highValue && percentAt(snappedValue) != saved) snappedValue++;
            slider.SetValueWithoutNotify(snappedValue);
            // The label shows the saved percent even when no position matched it exactly.
            value.text = saved + "%";
            repaintOnCancel?.Invoke();
            // Only a revert caused by lost capture or lost focus forwards the cancel to
            // dragContainer, and only when a press existed.
            if (notifyDragger && cancel != null) dragContainer.SendEvent(cancel);
        }

        public void OnPointerDown(PointerDownEvent e)
        {
            // Ignores other buttons and a second press while one is already active.
            if (e.button != 0 || pendingCancel != null) return;
            // The pooled cancel carries this press's pointerId until release.
            pendingCancel = PointerCancelEvent.GetPooled(e);
            // Polls on a 1 ms interval; once dragContainer no longer holds capture of that
            // pointer, the press is treated as lost and undone.
            checkCapture = slider.schedule.Execute(() =>
            {
                if (pendingCancel != null && !dragContainer.HasPointerCapture(pendingCancel.pointerId)) Revert(notifyDragger: true);
            }).Every(1);
        }

        public void OnPointerUp(PointerUpEvent e)
        {
            // A null pendingCancel yields null, which never equals an id, so unrelated releases
            // are ignored.
            if (pendingCancel?.pointerId != e.pointerId) return;
            using PointerCancelEvent cancel = TakeCancel();
            // With keys still held, the commit is left to the final key-up.
            if (heldKeys.Count == 0) ReconcileValue();
        }

        public void OnPointerCancel(PointerCancelEvent e)
        {
            if (pendingCancel?.pointerId == e.pointerId) Revert();
        }

        public void OnPointerCaptureOut(PointerCaptureOutEvent e)
        {
            if (pendingCancel?.pointerId == e.pointerId) Revert();
        }

        public void OnKeyDown(KeyDownEvent e)
        {
            // Only keys that move a slider are tracked.
            if (e.keyCode is not (KeyCode.Home or KeyCode.End or KeyCode.PageUp or KeyCode.PageDown
                or KeyCode.LeftArrow or KeyCode.RightArrow or KeyCode.UpArrow or KeyCode.DownArrow)) return;
            heldKeys.Add(e.keyCode);
        }

        public void OnKeyUp(KeyUpEvent e)
        {
            // Commits only when the last tracked key is released and no press is active.
            if (!heldKeys.Remove(e.keyCode) || heldKeys.Count > 0 || pendingCancel != null) return;
            ReconcileValue();
        }

        public void OnFocusOut(FocusOutEvent e)
        {
            // Focus moving into the slider's own children keeps the edit; focus going elsewhere or
            // to nothing undoes it.
            if (e.relatedTarget is not VisualElement related || !slider.Contains(related)) Revert(notifyDragger: true);
        }

        public void OnDetach(DetachFromPanelEvent _) => Revert();

        public void OnValueChanged(ChangeEvent<int> change)
        {
            value.text = percentAt(change.newValue) + "%";
            // The label follows every change, but storing waits until the press and key holds end.
            if (pendingCancel != null || heldKeys.Count > 0) return;
            ReconcileValue();
        }
    }

    private sealed class Stepper
    {
        public SettingsView owner;
        public string id;
        public Func<float> read;
        public Label value;
        public Button minus;
        public Button plus;
        public Action<float> write;

        private float ViewportFactor(float factor)
        {
            // Uses the owner's viewport once it has a positive width, otherwise the Screen size
            // and safe area.
            Vector2 viewport = owner.viewportPixels.x > 0 ? owner.viewportPixels : new Vector2(Screen.width, Screen.height);
            Rect safeArea = owner.viewportPixels.x > 0 ? owner.viewportSafe : Screen.safeArea;
            return UiScale.ScaleForViewport(viewport, safeArea, factor);
        }

        /// <summary>
        /// For ui-size, a step counts only if the effective viewport scale would change; other ids
        /// always count.
        /// </summary>
        private bool Changes(float to) => id != "ui-size"
            || !Mathf.Approximately(ViewportFactor(read()), ViewportFactor(to));

        public void Refresh()
        {
            value.text = read().ToString("0.00", CultureInfo.InvariantCulture) + "x";
            float minimum = id == "text-size" ? 0.9f
                : id == "ui-size" ? UiScale.MenuMin
                : 0.6f;
            float maximum = id == "text-size" ? 1.4f
                : id == "ui-size" ? 1.5f
                : 3f;
            // The 0.025 margin, half of one 0.05 step, absorbs float drift: text-size at 0.9001
            // still disables minus.
            minus.SetEnabled(read() > minimum + 0.025f && Changes(UiScale.MenuMin));
            plus.SetEnabled(read() < maximum - 0.025f && Changes(1.5f));
        }

        public void Decrease()
        {
            // No clamping here; Refresh afterwards updates the label and button states.
            write(read() - 0.05f);
            Refresh();
        }

        public void Increase()
        {
            write(read() + 0.05f);
            Refresh();
        }
    }

    private sealed class LegacySlider
    {
        public bool dragging;
        public SettingsSource.RangeValue legacy;
        public Slider slider;
        public Action refresh;
        public HashSet<KeyCode> heldKeys;

        /// <summary>
        /// Stores the slider value in the legacy range, then sets the slider from legacy.value
        /// without raising another change.
        /// </summary>
        public void ApplyDragEnd()
        {
            dragging = false;
            legacy.value = slider.value;
            slider.SetValueWithoutNotify(legacy.value);
            refresh();
        }

        public void OnDown(PointerDownEvent e)
        {
            if (e.button == 0)
            {
                dragging = true;
            }
        }

        public void OnMouseUp(PointerUpEvent e)
        {
            if (e.button == 0 && dragging) ApplyDragEnd();
        }

        public void OnCancel(PointerCancelEvent _)
        {
            if (dragging) ApplyDragEnd();
        }

        public void OnCaptureOut(PointerCaptureOutEvent _)
        {
            if (dragging) ApplyDragEnd();
        }

        public void OnKeyDown(KeyDownEvent e)
        {
            if (e.keyCode is not (KeyCode.Home or KeyCode.End or KeyCode.PageUp or KeyCode.PageDown
                or KeyCode.LeftArrow or KeyCode.RightArrow or KeyCode.UpArrow or KeyCode.DownArrow)) return;
            heldKeys.Add(e.keyCode);
        }

        public void OnKeyUp(KeyUpEvent e)
        {
            if (!heldKeys.Remove(e.keyCode) || heldKeys.Count > 0 || dragging) return;
            ApplyDragEnd();
        }

        public void OnChange(ChangeEvent<float> change)
        {
            // While dragging or holding keys, ApplyLive previews the value; otherwise it is
            // assigned at once.
            if (dragging || heldKeys.Count > 0)
            {
                legacy.ApplyLive(change.newValue);
                slider.SetValueWithoutNotify(legacy.value);
                refresh();
                return;
            }

            legacy.value = change.newValue;
            slider.SetValueWithoutNotify(legacy.value);
            refresh();
        }
    }

    private sealed class LayoutCodeController
    {
        public string feedbackKey;
        public string feedbackFallback;
        public SettingsView owner;
        public TextField input;

        /// <summary>
        /// A null key means the fallback text is shown as it is.
        /// </summary>
        public string Feedback() =>
            feedbackKey == null ? feedbackFallback : ArmoryLocalizationHelper.LocalizeWithFallback(feedbackKey, feedbackFallback);

        public void SetFeedback(string key, string fallback)
        {
            feedbackKey = key;
            feedbackFallback = fallback;
            owner.localization.Refresh();
        }

        public void Copy()
        {
            GUIUtility.systemCopyBuffer = input.value;
            SetFeedback("ui.settings.copied.to.clipboard", "Copied to clipboard.");
        }

        public void Paste()
        {
            // A null clipboard becomes an empty field.
            input.value = GUIUtility.systemCopyBuffer ?? "";
            // Clears any earlier message.
            SetFeedback(null, "");
        }

        public void Apply()
        {
            if (owner.source.Hud == null)
            {
                SetFeedback("ui.hud.editor.layout.unavailable", "HUD unavailable.");
                return;
            }

            try
            {
                owner.source.Hud.ImportSettingsLayout(input.value);
                // The owner refreshes only after a successful import.
                owner.Refresh();
                SetFeedback("ui.hud.editor.layout.applied", "Layout applied.");
            }
            catch (ArgumentException error)
            {
                // Known messages map to localization keys. Any other message gives a null key, so
                // its raw text is shown. Only ArgumentException is caught here.
                string key = error.Message switch
                {
                    "Paste a HUD layout first." => "ui.hud.editor.layout.empty",
                    "Invalid HUD layout JSON." => "ui.hud.editor.layout.invalid.json",
                    "Invalid HUD layout or version." => "ui.hud.editor.layout.invalid.version",
                    "Invalid HUD element position or size." => "ui.hud.editor.layout.invalid.element",
                    "Invalid HUD shortcut selection." => "ui.hud.editor.layout.invalid.shortcuts",
                    _ => null,
                };
                SetFeedback(key, error.Message);
            }
        }
    }
}
