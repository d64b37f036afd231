// Stand-in for UI Toolkit's UnityEngine.UIElements.FocusInEvent: sent, bubbling, to an element that is getting the focus.
namespace UnityEngine.UIElements
{
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent>
    {
    }
}
