// Stand-in for UI Toolkit's UnityEngine.UIElements.FocusEvent: sent to an element that got the focus (does not bubble).
namespace UnityEngine.UIElements
{
    public sealed class FocusEvent : FocusEventBase<FocusEvent>
    {
        public FocusEvent() { bubbles = false; }
    }
}
