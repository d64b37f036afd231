// Stand-in for UI Toolkit's UnityEngine.UIElements.BindableElement: an element that can name a bound property.
namespace UnityEngine.UIElements
{
    public class BindableElement : VisualElement
    {
        public string bindingPath { get; set; }
    }
}
