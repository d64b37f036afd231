// Stand-in for UI Toolkit's UnityEngine.UIElements.BindableElement: the base of the elements that can be bound to data.
namespace UnityEngine.UIElements
{
    public class BindableElement : VisualElement
    {
    }
}
