// Stand-in for UI Toolkit's UnityEngine.UIElements.Wrap: whether a container wraps its children.
namespace UnityEngine.UIElements
{
    public enum Wrap
    {
        NoWrap, Wrap, WrapReverse
    }
}
