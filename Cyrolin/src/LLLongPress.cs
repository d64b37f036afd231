using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Long-press detector for UI Toolkit elements. A 450 ms hold with no pointer
/// movement past 8 px fires onLongPress once, at the press position. Caller is
/// responsible for converting the args to whatever they need (panel coords,
/// world pos, entity lookup, etc.).
///
/// Two activation modes share one detector:
///
///  - Left press (pointer input): press, hold still, callback fires once at the
///    press position. Fires while the pointer is still down. Release below the
///    threshold is a normal click. The timer is a deferred Execute on the
///    element's scheduler.
///
///  - Right click (non-phone, mouse only): a right mouse button press fires
///    immediately, no delay, for desktop convenience.
/// </summary>
public sealed class LLLongPress : PointerManipulator
{
    /// <summary>
    /// Left-press hold time before onLongPress fires. The right-click path ignores it.
    /// </summary>
    private const long HOLD_MS = 450;
    // Drag slop, not pixel-exact: touch pointers and trackpad taps jitter a few
    // px while held, which must not cancel a deliberate hold.
    private const float CANCEL_MOVE_PX = 8;

    private readonly Action<Vector2> _onLongPress;
    private readonly TrickleDown _downPhase;
    private Vector2 _downPosition;
    private IVisualElementScheduledItem _scheduled;
    private IVisualElementScheduledItem _availabilityCheck;
    private VisualElement _listenedRoot;

    // Id of the pointer whose press is being tracked; -1 = none.
    private int _mousePointerId = -1;

    public LLLongPress(Action<Vector2> onLongPress, bool trickleDown = false)
    {
        _onLongPress = onLongPress;
        // With trickleDown the press is seen on the way down, before child elements can handle or
        // stop it. Otherwise it is seen in the target and bubble phases.
        _downPhase = trickleDown ? TrickleDown.TrickleDown : TrickleDown.NoTrickleDown;
        activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
    }

    protected override void RegisterCallbacksOnTarget()
    {
        target.RegisterCallback<PointerDownEvent>(OnPointerDown, _downPhase);
        target.RegisterCallback<PointerMoveEvent>(OnPointerMove);
        // Up, leave, cancel and capture loss of the tracked pointer end the hold.
        target.RegisterCallback<PointerUpEvent>(OnPointerUp);
        target.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
        target.RegisterCallback<PointerCancelEvent>(OnPointerCancel);
        target.RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
        target.RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
    }

    protected override void UnregisterCallbacksFromTarget()
    {
        target.UnregisterCallback<PointerDownEvent>(OnPointerDown, _downPhase);
        target.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
        target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
        target.UnregisterCallback<PointerLeaveEvent>(OnPointerLeave);
        target.UnregisterCallback<PointerCancelEvent>(OnPointerCancel);
        target.UnregisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
        target.UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        // Removing the manipulator mid-press must also pause both timers and detach the root
        // listeners.
        CancelHold();
    }

    private void OnPointerDown(PointerDownEvent evt)
    {
        // Button 1 is the right mouse button. This branch runs before CanStartManipulation, whose
        // filter accepts only the left button, and before the single-press guard.
        if (evt.button == 1 && !UiScale.Phone && evt.pointerType == PointerType.mouse)
        {
            if (!IsAvailable()) return;
            // Drops any armed left hold, so the timer cannot fire the callback a second time.
            CancelHold();
            // Stop the right mouse button press from also reaching handlers
            // further along the propagation path (e.g. starting a drag).
            evt.StopPropagation();
            _onLongPress?.Invoke(evt.position);
            return;
        }

        if (_mousePointerId >= 0) return;
        if (!CanStartManipulation(evt)) return;
        if (!IsAvailable()) return;
        _mousePointerId = evt.pointerId;
        _downPosition = evt.position;
        // This detector never captures the pointer, so a release outside the target does not reach
        // the target's own up handler; the root listeners catch it. They live only for this press
        // and are removed by CancelHold.
        RegisterRootCancelListeners();
        // Deferred Execute on the element's scheduler; each press creates its
        // own item and pauses it when the hold ends.
        _scheduled = target.schedule.Execute(FireIfStillDown).StartingIn(HOLD_MS);
        // Guarantee that a disabled/panel-detached subtree cannot leave this
        // detector armed.
        _availabilityCheck = target.schedule.Execute(CancelIfUnavailable).Every(1);
    }

    private void FireIfStillDown()
    {
        // The scheduled item can run after a cancel path already cleared state;
        // re-check before firing.
        if (_mousePointerId < 0 || !IsAvailable()) { CancelHold(); return; }
        // The id is copied because CancelHold resets it to -1. Clearing first also removes the
        // root listeners, so the callback runs with no hold armed.
        int firePointerId = _mousePointerId;
        // Clear state before invoking the callback.
        CancelHold();
        // Another element that captured the pointer has taken the press.
        IEventHandler capturing = target.panel?.GetCapturingElement(firePointerId);
        // Capture that is null or held by the target itself still fires. Only capture by another
        // element suppresses the callback.
        if (capturing != null && capturing != target)
            return;
        // This is the press position, which can differ from the current pointer position by up to
        // 8 px.
        _onLongPress?.Invoke(_downPosition);
    }

    private bool IsAvailable()
    {
        if (target?.panel == null || !target.enabledInHierarchy) return false;
        for (var element = target; element != null; element = element.parent)
        {
            if (element.style.display == DisplayStyle.None
                || element.resolvedStyle.display == DisplayStyle.None
                || element.style.visibility == Visibility.Hidden
                || element.resolvedStyle.visibility == Visibility.Hidden)
                return false;
        }
        return true;
    }

    private void CancelIfUnavailable()
    {
        if (!IsAvailable()) CancelHold();
    }

    private void OnPointerMove(PointerMoveEvent evt)
    {
        if (_mousePointerId != evt.pointerId) return;
        // The comparison is strictly greater. From (0,0), a move to (5,6) is about 7.8 px and
        // keeps the hold, while (6,6) is about 8.5 px and cancels it. Exactly 8 keeps it.
        if (Vector2.Distance(_downPosition, evt.position) > CANCEL_MOVE_PX)
            CancelHold();
    }

    private void OnPointerUp(PointerUpEvent evt)
    {
        if (_mousePointerId != evt.pointerId) return;
        CancelHold();
    }

    private void OnPointerLeave(PointerLeaveEvent evt)
    {
        if (_mousePointerId != evt.pointerId) return;
        CancelHold();
    }

    private void OnPointerCancel(PointerCancelEvent evt)
    {
        if (_mousePointerId != evt.pointerId) return;
        CancelHold();
    }

    private void OnPointerCaptureOut(PointerCaptureOutEvent evt)
    {
        if (_mousePointerId != evt.pointerId) return;
        CancelHold();
    }

    private void OnDetachFromPanel(DetachFromPanelEvent evt) => CancelHold();

    // Other manipulators can complete a left-drag away from our target. Without
    // root-level up/cancel routing, the scheduled path could fire long-press
    // after a real drag.
    private void RegisterRootCancelListeners()
    {
        VisualElement root = target.panel?.visualTree;
        if (root == null) return;
        // Trickle-down on the root sees the event before any element along the path can stop its
        // propagation.
        root.RegisterCallback<PointerUpEvent>(OnRootPointerUp, TrickleDown.TrickleDown);
        root.RegisterCallback<PointerCancelEvent>(OnRootPointerCancel, TrickleDown.TrickleDown);
        _listenedRoot = root;
    }

    private void UnregisterRootCancelListeners()
    {
        // Returns early when no press is tracked, so CancelHold can run from every end path,
        // repeatedly.
        if (_listenedRoot == null) return;
        _listenedRoot.UnregisterCallback<PointerUpEvent>(OnRootPointerUp, TrickleDown.TrickleDown);
        _listenedRoot.UnregisterCallback<PointerCancelEvent>(OnRootPointerCancel, TrickleDown.TrickleDown);
        _listenedRoot = null;
    }

    private void OnRootPointerUp(PointerUpEvent evt)
    {
        // A release of the tracked pointer anywhere ends the hold; release
        // before the scheduled fire aborts it.
        if (_mousePointerId != evt.pointerId) return;
        CancelHold();
    }

    private void OnRootPointerCancel(PointerCancelEvent evt)
    {
        if (_mousePointerId != evt.pointerId) return;
        CancelHold();
    }

    private void CancelHold()
    {
        // Every end path funnels here. It is idempotent and also clears the root listeners
        // registered at press.
        UnregisterRootCancelListeners();
        _mousePointerId = -1;
        _scheduled?.Pause();
        _scheduled = null;
        _availabilityCheck?.Pause();
        _availabilityCheck = null;
    }
}
