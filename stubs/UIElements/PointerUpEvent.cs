// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerUpEvent: a pointer release.
namespace UnityEngine.UIElements
{
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent>
    {
    }
}
