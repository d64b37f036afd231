// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerDownEvent: a pointer press.
namespace UnityEngine.UIElements
{
    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent>
    {
    }
}
