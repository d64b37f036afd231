// Stand-in for UI Toolkit's UnityEngine.UIElements.WheelEvent: a mouse wheel turn.
namespace UnityEngine.UIElements
{
    public sealed class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta { get; private set; }
    }
}
