// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerCaptureEvent: sent to an element that captured a pointer.
namespace UnityEngine.UIElements
{
    public sealed class PointerCaptureEvent : PointerCaptureEventBase<PointerCaptureEvent>
    {
    }
}
