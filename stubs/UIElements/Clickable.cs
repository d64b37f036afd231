// Stand-in for UI Toolkit's UnityEngine.UIElements.Clickable: a press and release of the left button over the
// element (or a submit) raises clicked and clickedWithEventInfo.
using System;

namespace UnityEngine.UIElements
{
    public class Clickable : PointerManipulator
    {
        int pointer = -1;

        public event Action<EventBase> clickedWithEventInfo;
        public event Action clicked;

        public Clickable(Action handler)
        {
            clicked = handler;
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        public Clickable(Action<EventBase> handler)
        {
            clickedWithEventInfo = handler;
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        public bool active => pointer >= 0;

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
            target.RegisterCallback<PointerCancelEvent>(OnPointerCancel);
            target.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            target.UnregisterCallback<PointerCancelEvent>(OnPointerCancel);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
            pointer = -1;
        }

        void OnPointerDown(PointerDownEvent evt)
        {
            if (active || !CanStartManipulation(evt)) return;
            pointer = evt.pointerId;
            // This press sets no :active pseudo-state on the target, unlike Unity's Clickable,
            // which sets it while the button is held down.
            target.CapturePointer(pointer);
            evt.StopPropagation();
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            if (!active || evt.pointerId != pointer || !CanStopManipulation(evt)) return;
            pointer = -1;
            target.ReleasePointer(evt.pointerId);
            if (target.enabledInHierarchy && target.ContainsPoint(target.WorldToLocal((Vector2)evt.position)))
                Invoke(evt);
            evt.StopPropagation();
        }

        void OnPointerCancel(PointerCancelEvent evt)
        {
            if (!active || evt.pointerId != pointer) return;
            pointer = -1;
            target.ReleasePointer(evt.pointerId);
        }

        void OnCaptureOut(PointerCaptureOutEvent evt) => pointer = -1;

        protected void Invoke(EventBase evt)
        {
            clicked?.Invoke();
            clickedWithEventInfo?.Invoke(evt);
        }

        internal void SimulateSingleClick(EventBase evt) => Invoke(evt);
    }
}
