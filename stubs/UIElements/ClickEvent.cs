// Stand-in for UI Toolkit's UnityEngine.UIElements.ClickEvent: a press and release on the same element.
namespace UnityEngine.UIElements
{
    public sealed class ClickEvent : PointerEventBase<ClickEvent>
    {
    }
}
