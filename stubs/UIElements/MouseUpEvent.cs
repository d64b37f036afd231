// Stand-in for UI Toolkit's UnityEngine.UIElements.MouseUpEvent: a mouse button release.
namespace UnityEngine.UIElements
{
    public sealed class MouseUpEvent : MouseEventBase<MouseUpEvent>
    {
    }
}
