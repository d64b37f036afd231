// Stand-in for UI Toolkit's UnityEngine.UIElements.FocusOutEvent: sent, bubbling, to an element that is losing the focus.
namespace UnityEngine.UIElements
{
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent>
    {
    }
}
