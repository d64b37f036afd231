// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerEnterEvent: the pointer entered an element (does not bubble).
namespace UnityEngine.UIElements
{
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        public PointerEnterEvent() { bubbles = false; }
    }
}
