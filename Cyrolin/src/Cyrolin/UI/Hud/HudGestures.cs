using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Cyrolin.UI.Hud
{
    /// <summary>
    /// One finger per HUD control: a press claims the control by capturing the pointer, and the
    /// control keeps that finger until it is released.
    /// </summary>
    public static class HudGestures
    {
        /// <summary>
        /// Claims the control for the pointer unless another held pointer already captures it;
        /// owner is then the pointer that has the control.
        /// </summary>
        public static bool TryBegin(VisualElement host, HashSet<int> activePointers, int pointerId, string pointerType,
            IEventHandler target, out int owner)
        {
            foreach (int held in activePointers)
            {
                if (held != pointerId && host.HasPointerCapture(held))
                {
                    owner = held;
                    return false;
                }
            }
            host.CapturePointer(pointerId);
            activePointers.Add(pointerId);
            owner = pointerId;
            return true;
        }

        public static void Release(HashSet<int> activePointers, int pointerId)
        {
            activePointers.Remove(pointerId);
        }

        /// <summary>Also hands back the pointer capture the control holds.</summary>
        public static void Release(HashSet<int> activePointers, VisualElement host, int pointerId)
        {
            Release(activePointers, host, pointerId, true);
        }

        public static void Release(HashSet<int> activePointers, VisualElement element, int pointerId, bool returnCapture)
        {
            activePointers.Remove(pointerId);
            if (returnCapture && element != null && element.HasPointerCapture(pointerId)) element.ReleasePointer(pointerId);
        }
    }
}
