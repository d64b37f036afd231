// Stand-in for UI Toolkit's UnityEngine.UIElements.BlurEvent: sent to an element that lost the focus (does not bubble).
namespace UnityEngine.UIElements
{
    public sealed class BlurEvent : FocusEventBase<BlurEvent>
    {
        public BlurEvent() { bubbles = false; }
    }
}
