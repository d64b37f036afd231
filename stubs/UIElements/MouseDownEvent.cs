// Stand-in for UI Toolkit's UnityEngine.UIElements.MouseDownEvent: a mouse button press.
namespace UnityEngine.UIElements
{
    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent>
    {
    }
}
