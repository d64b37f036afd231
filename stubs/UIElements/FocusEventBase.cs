// Stand-in for UI Toolkit's UnityEngine.UIElements.FocusEventBase: the base of the focus events: the other element and the focus controller.
namespace UnityEngine.UIElements
{
    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; private set; }
        public FocusChangeDirection direction { get; private set; }
        protected FocusController focusController { get; private set; }

        public static T GetPooled(IEventHandler target, Focusable relatedTarget, FocusChangeDirection direction,
            FocusController focusController, bool bIsFocusDelegated = false)
        {
            var e = GetPooled();
            e.target = target;
            e.relatedTarget = relatedTarget;
            e.direction = direction;
            e.focusController = focusController;
            return e;
        }
    }
}
