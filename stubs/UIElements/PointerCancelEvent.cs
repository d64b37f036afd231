// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerCancelEvent: a pointer action that was cancelled.
namespace UnityEngine.UIElements
{
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent>
    {
    }
}
