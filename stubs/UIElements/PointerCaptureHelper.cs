// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerCaptureHelper: which element holds each pointer;
// a change of holder sends PointerCaptureOutEvent and PointerCaptureEvent.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public static class PointerCaptureHelper
    {
        static readonly Dictionary<int, IEventHandler> holders = new Dictionary<int, IEventHandler>();

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            holders.TryGetValue(pointerId, out var h) && h == handler;

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            holders.TryGetValue(pointerId, out var old);
            if (old == handler) return;
            if (handler == null)
            {
                ReleaseFrom(old, pointerId);
                return;
            }
            holders[pointerId] = handler;
            if (old != null) old.SendEvent(PointerCaptureOutEvent.GetPooled(old, handler, pointerId));
            handler.SendEvent(PointerCaptureEvent.GetPooled(handler, old, pointerId));
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (HasPointerCapture(handler, pointerId)) ReleaseFrom(handler, pointerId);
        }

        static void ReleaseFrom(IEventHandler old, int pointerId)
        {
            holders.Remove(pointerId);
            old?.SendEvent(PointerCaptureOutEvent.GetPooled(old, null, pointerId));
        }

        public static IEventHandler GetCapturingElement(this IPanel panel, int pointerId) =>
            holders.TryGetValue(pointerId, out var h) && (h as VisualElement)?.panel == panel ? h : null;

        public static void ReleasePointer(this IPanel panel, int pointerId)
        {
            var h = GetCapturingElement(panel, pointerId);
            if (h != null) ReleaseFrom(h, pointerId);
        }
    }
}
