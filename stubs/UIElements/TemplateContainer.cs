// Stand-in for UI Toolkit's UnityEngine.UIElements.TemplateContainer: the element that holds a cloned UXML tree.
namespace UnityEngine.UIElements
{
    public class TemplateContainer : BindableElement
    {
    }
}
