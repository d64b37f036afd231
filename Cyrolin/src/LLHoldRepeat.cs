using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Press-and-hold auto-repeat for UI Toolkit buttons. Fires once on pointer-down,
/// waits 400 ms, then repeats with an interval that shrinks by 25 ms per step
/// down to 50 ms until the pointer releases, leaves, or is canceled. Used by HUD
/// volume/size steppers so a held click ramps a setting instead of needing one
/// tap per step.
/// </summary>
public sealed class LLHoldRepeat : PointerManipulator
{
    /// <summary>
    /// Timing example: one step at press, then at 400 ms, then gaps of 375, 350, ... ms. After 14
    /// shortenings the gap stays at 50 ms.
    /// </summary>
    private const long FIRST_REPEAT_MS = 400;
    private const long MIN_INTERVAL_MS = 50;
    private const long ACCELERATION_STEP_MS = 25;

    private readonly Action _onStep;
    private IVisualElementScheduledItem _scheduled;
    private IVisualElementScheduledItem _availabilityCheck;
    private long _currentIntervalMs = FIRST_REPEAT_MS;
    private int _pointerId = -1;

    public LLHoldRepeat(Action onStep)
    {
        _onStep = onStep;
        // Only left-button presses pass CanStartManipulation. Keyboard or gamepad submit goes
        // through OnNavigationSubmit instead.
        activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
    }

    protected override void RegisterCallbacksOnTarget()
    {
        // Capture phase so captured drags still deliver move/up after pointer leaves.
        target.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
        // Release, leave, cancel and loss of capture all stop the repeats, also
        // in the trickle-down phase; detaching from the panel stops them too.
        target.RegisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
        target.RegisterCallback<PointerLeaveEvent>(OnPointerLeave, TrickleDown.TrickleDown);
        target.RegisterCallback<PointerCancelEvent>(OnPointerCancel, TrickleDown.TrickleDown);
        target.RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut, TrickleDown.TrickleDown);
        target.RegisterCallback<NavigationSubmitEvent>(OnNavigationSubmit, TrickleDown.TrickleDown);
        target.RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
    }

    protected override void UnregisterCallbacksFromTarget()
    {
        target.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
        target.UnregisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
        target.UnregisterCallback<PointerLeaveEvent>(OnPointerLeave, TrickleDown.TrickleDown);
        target.UnregisterCallback<PointerCancelEvent>(OnPointerCancel, TrickleDown.TrickleDown);
        target.UnregisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut, TrickleDown.TrickleDown);
        target.UnregisterCallback<NavigationSubmitEvent>(OnNavigationSubmit, TrickleDown.TrickleDown);
        target.UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        // Removing the manipulator mid-hold must still pause both scheduled items and hand back
        // the pointer capture.
        StopRepeating();
    }

    private void OnNavigationSubmit(NavigationSubmitEvent evt)
    {
        // Keyboard / gamepad activation has no pointer sequence. Do not start
        // the mouse-only repeat timer there, but apply the same availability
        // guards as the pointer path so hidden HUD steppers cannot step.
        if (!IsAvailable()) return;
        _onStep?.Invoke();
    }

    private void OnPointerDown(PointerDownEvent evt)
    {
        if (_pointerId >= 0) return; // already tracking a repeat; ignore re-press or multi-touch.
        if (!CanStartManipulation(evt)) return;
        // Unavailable at mousedown: the steppers or one of their ancestors are
        // hidden, disabled or detached. Do not step there.
        if (!IsAvailable()) return;
        _pointerId = evt.pointerId;
        // Each hold restarts at the slow cadence. Without this reset a new press would continue
        // from the previous hold's shortened interval, since StopRepeating leaves it unchanged.
        _currentIntervalMs = FIRST_REPEAT_MS;
        // Capture before firing step 0 so release and cancel arrive here. A step
        // handler that rebuilds the row releases the capture, which stops the
        // repeat. HasPointerCapture verifies before releasing in StopRepeating().
        target.CapturePointer(_pointerId);
        _onStep?.Invoke();
        // A step handler can hide the target row. Do not arm the repeat timer
        // in that case.
        if (_pointerId < 0 || !IsAvailable()) { StopRepeating(); return; }
        _scheduled = target.schedule.Execute(RepeatStep).StartingIn(FIRST_REPEAT_MS);
        // Scheduled-item callbacks are not per-tick event guards. If a display,
        // hierarchy visibility, or pointer-capture path cancels the UI event
        // without delivering leave/up/cancel, a repeating availability check
        // still stops the repeat timer instead of leaving it running.
        _availabilityCheck = target.schedule.Execute(CancelIfUnavailable).Every(1);
    }

    private void RepeatStep()
    {
        if (_pointerId < 0) return;
        // Availability can change between ticks even while this manipulator is
        // still registered. Recheck before every step and before scheduling the
        // next tick, and after the step handler runs.
        if (!IsAvailable()) { StopRepeating(); return; }
        _onStep?.Invoke();
        if (_pointerId < 0 || !IsAvailable()) { StopRepeating(); return; }
        // Example: 400, 375, 350, ... 50. Math.Max holds the floor, so the interval never drops
        // below 50 ms or goes negative.
        _currentIntervalMs = Math.Max(MIN_INTERVAL_MS, _currentIntervalMs - ACCELERATION_STEP_MS);
        _scheduled = target.schedule.Execute(RepeatStep).StartingIn(_currentIntervalMs);
    }

    private bool IsAvailable()
    {
        // Walk ancestors like LLLongPress: the target must be on a panel, enabled,
        // and neither it nor any ancestor may be hidden.
        if (target?.panel == null || !target.enabledInHierarchy) return false;
        for (var el = target; el != null; el = el.parent)
        {
            // Both the inline and the resolved style are checked. The inline value reflects a
            // change made this frame before styles resolve, and the resolved value reflects hiding
            // applied from style sheets.
            if (el.style.display == DisplayStyle.None
                || el.resolvedStyle.display == DisplayStyle.None
                || el.style.visibility == Visibility.Hidden
                || el.resolvedStyle.visibility == Visibility.Hidden)
                return false;
        }
        return true;
    }

    private void CancelIfUnavailable()
    {
        if (!IsAvailable()) StopRepeating();
    }

    private void OnPointerUp(PointerUpEvent evt)
    {
        // Events from other pointers are ignored, so a second touch cannot end the tracked hold.
        if (_pointerId != evt.pointerId) return;
        StopRepeating();
    }

    private void OnPointerLeave(PointerLeaveEvent evt)
    {
        if (_pointerId != evt.pointerId) return;
        StopRepeating();
    }

    private void OnPointerCancel(PointerCancelEvent evt)
    {
        if (_pointerId != evt.pointerId) return;
        StopRepeating();
    }

    private void OnPointerCaptureOut(PointerCaptureOutEvent evt)
    {
        if (_pointerId != evt.pointerId) return;
        StopRepeating();
    }

    private void OnDetachFromPanel(DetachFromPanelEvent evt) => StopRepeating();

    private void StopRepeating()
    {
        // The id is cleared before ReleasePointer. Releasing raises PointerCaptureOutEvent, and
        // its handler then sees -1 and returns instead of re-entering. The local copy keeps the id
        // to release.
        int release = _pointerId;
        _pointerId = -1;
        _scheduled?.Pause();
        _scheduled = null;
        _availabilityCheck?.Pause();
        _availabilityCheck = null;
        // Release this control's capture only when it still holds it.
        if (release >= 0 && target != null
            && PointerCaptureHelper.HasPointerCapture(target, release))
            target.ReleasePointer(release);
    }
}
