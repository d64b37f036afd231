// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerCaptureOutEvent: sent to an element that lost the capture of a pointer.
namespace UnityEngine.UIElements
{
    public sealed class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent>
    {
    }
}
