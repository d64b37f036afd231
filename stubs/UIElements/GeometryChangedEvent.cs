// Stand-in for UI Toolkit's UnityEngine.UIElements.GeometryChangedEvent: sent to an element whose layout rectangle changed.
namespace UnityEngine.UIElements
{
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent()
        {
            bubbles = false;
            tricklesDown = false;
        }

        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            var e = GetPooled();
            e.oldRect = oldRect;
            e.newRect = newRect;
            return e;
        }
    }
}
