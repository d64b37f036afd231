// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerLeaveEvent: the pointer left an element (does not bubble).
namespace UnityEngine.UIElements
{
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        public PointerLeaveEvent() { bubbles = false; }
    }
}
