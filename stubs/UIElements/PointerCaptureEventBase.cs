// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerCaptureEventBase: the base of the pointer capture events.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Fills a pooled capture event with its target, the other handler and the pointer id.
    /// </summary>
    public abstract class PointerCaptureEventBase<T> : EventBase<T> where T : PointerCaptureEventBase<T>, new()
    {
        public IEventHandler relatedTarget { get; private set; }
        public int pointerId { get; private set; }

        public static T GetPooled(IEventHandler target, IEventHandler relatedTarget, int pointerId)
        {
            var e = GetPooled();
            e.target = target;
            e.relatedTarget = relatedTarget;
            e.pointerId = pointerId;
            return e;
        }
    }
}
