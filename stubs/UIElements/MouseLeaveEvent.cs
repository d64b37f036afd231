// Stand-in for UI Toolkit's UnityEngine.UIElements.MouseLeaveEvent: the mouse left an element (does not bubble).
namespace UnityEngine.UIElements
{
    public sealed class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent>
    {
        public MouseLeaveEvent() { bubbles = false; }
    }
}
