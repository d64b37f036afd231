// Stand-in for UI Toolkit's UnityEngine.UIElements.CustomStyleProperty<T>: the name of a custom (--name) style property.
namespace UnityEngine.UIElements
{
    public struct CustomStyleProperty<T>
    {
        public string name { get; private set; }

        public CustomStyleProperty(string propertyName) { name = propertyName; }
    }
}
