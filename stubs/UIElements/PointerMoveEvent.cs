// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerMoveEvent: a pointer move.
namespace UnityEngine.UIElements
{
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent>
    {
    }
}
