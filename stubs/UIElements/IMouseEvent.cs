// Stand-in for UI Toolkit's UnityEngine.UIElements.IMouseEvent: what every mouse event carries.
namespace UnityEngine.UIElements
{
    public interface IMouseEvent
    {
        EventModifiers modifiers { get; }
        Vector2 mousePosition { get; }
        int button { get; }
    }
}
