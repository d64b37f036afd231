// Stand-in for UI Toolkit's UnityEngine.UIElements.IPointerEvent: what every pointer event carries.
namespace UnityEngine.UIElements
{
    public interface IPointerEvent
    {
        int pointerId { get; }
        string pointerType { get; }
        bool isPrimary { get; }
        int button { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        float deltaTime { get; }
        EventModifiers modifiers { get; }
    }
}
