// Stand-in for UI Toolkit's UnityEngine.UIElements.IPanel: a panel (the root of one drawn UI tree).
namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        float scaledPixelsPerPoint { get; }
        VisualElement Pick(Vector2 point);
    }
}
