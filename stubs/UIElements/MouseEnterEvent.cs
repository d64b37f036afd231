// Stand-in for UI Toolkit's UnityEngine.UIElements.MouseEnterEvent: the mouse entered an element (does not bubble).
namespace UnityEngine.UIElements
{
    public sealed class MouseEnterEvent : MouseEventBase<MouseEnterEvent>
    {
        public MouseEnterEvent() { bubbles = false; }
    }
}
