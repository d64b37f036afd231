// Stand-in for UI Toolkit's UnityEngine.UIElements.IManipulator: event handling attached to an element.
namespace UnityEngine.UIElements
{
    public interface IManipulator
    {
        VisualElement target { get; set; }
    }
}
