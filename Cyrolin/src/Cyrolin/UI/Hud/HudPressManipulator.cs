/*
 * Turns a primary-button press on an element into either a tap or a hold. A press captures the
 * pointer and starts a 16 ms repeating timer that reports progress from 0 to 1 and fires the hold
 * action once holdSeconds have passed. Releasing earlier, while the allowed check still passes,
 * fires the tap instead. Drift, pointer cancel, lost capture, blur, detach or a failing allowed
 * check all end the press through Cancel.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    public sealed class HudPressManipulator : Manipulator
    {
        readonly Func<bool> allowed;
        readonly Action tap, hold;
        readonly Action<float> progress;
        readonly float holdSeconds;
        IVisualElementScheduledItem timer;
        Vector2 origin;
        float started;
        /// <summary>
        /// After the hold fires, active stays true until release, so the later Up only cleans up
        /// and gives no tap.
        /// </summary>
        bool active, completed;
        int pointer = -1;

        public HudPressManipulator(Func<bool> allowed, Action tap, Action hold, float seconds, Action<float> progress = null)
        {
            this.allowed=allowed; this.tap=tap; this.hold=hold; holdSeconds=seconds; this.progress=progress;
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(Down);
            target.RegisterCallback<PointerMoveEvent>(Move);
            target.RegisterCallback<PointerUpEvent>(Up);
            target.RegisterCallback<PointerCancelEvent>(CancelPointer);
            target.RegisterCallback<PointerCaptureOutEvent>(CaptureLost);
            target.RegisterCallback<BlurEvent>(Blur);
            target.RegisterCallback<DetachFromPanelEvent>(Detach);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            Cancel();
            target.UnregisterCallback<PointerDownEvent>(Down);
            target.UnregisterCallback<PointerMoveEvent>(Move);
            target.UnregisterCallback<PointerUpEvent>(Up);
            target.UnregisterCallback<PointerCancelEvent>(CancelPointer);
            target.UnregisterCallback<PointerCaptureOutEvent>(CaptureLost);
            target.UnregisterCallback<BlurEvent>(Blur);
            target.UnregisterCallback<DetachFromPanelEvent>(Detach);
        }

        void Begin()
        {
            // Real time is used, so a changed game time scale does not speed up or slow down the
            // hold.
            active=true; completed=false; started=Time.realtimeSinceStartup;
            timer=target.schedule.Execute(() =>
            {
                if (!allowed()) { Cancel(); return; }
                var elapsed=Time.realtimeSinceStartup-started;
                // With holdSeconds 0.5 and elapsed 0.2, progress reports 0.4.
                progress?.Invoke(Mathf.Clamp01(elapsed/holdSeconds));
                if (elapsed >= holdSeconds && !completed)
                {
                    // Pausing stops further ticks, and progress is reset to 0 before the hold
                    // action runs.
                    completed=true; timer.Pause(); progress?.Invoke(0); hold?.Invoke();
                }
            }).Every(16);
        }

        void Down(PointerDownEvent e)
        {
            // A second press while one is active, a non-primary button, or a failing allowed check
            // is ignored.
            if (active || !allowed() || e.button!=0) return;
            pointer=e.pointerId; origin=e.position;
            PointerCaptureHelper.CapturePointer(target, pointer);
            Begin(); e.StopImmediatePropagation();
        }

        void Move(PointerMoveEvent e)
        {
            if (active && e.pointerId==pointer && Drifted(target.worldBound, origin, e.position)) Cancel();
        }

        internal static bool Drifted(Rect control, Vector2 origin, Vector2 position)
        {
            // Both tests must hold: a pointer 12 units from origin but still inside the control
            // has not drifted.
            return !control.Contains(position) && Vector2.Distance(origin, position) > 10f;
        }

        void Up(PointerUpEvent e)
        {
            if (!active || e.pointerId!=pointer) return;
            End();
            e.StopImmediatePropagation();
        }

        void End()
        {
            // Read before Cancel clears the state, and the tap runs only after cleanup.
            var landed = !completed && allowed();
            Cancel();
            if (landed) tap?.Invoke();
        }

        public void Cancel()
        {
            active=false; timer?.Pause(); timer=null; progress?.Invoke(0);
            // Pointer is cleared before release, so a later capture-out for this id no longer
            // matches and does not cancel again.
            var id = pointer;
            pointer=-1;
            if (id >= 0 && PointerCaptureHelper.HasPointerCapture(target, id)) PointerCaptureHelper.ReleasePointer(target, id);
        }

        void CancelPointer(PointerCancelEvent e) { if (e.pointerId==pointer) Cancel(); }
        void CaptureLost(PointerCaptureOutEvent e) { if (e.pointerId==pointer) Cancel(); }
        void Blur(BlurEvent e) { Cancel(); }
        void Detach(DetachFromPanelEvent e) { Cancel(); }
    }
}
