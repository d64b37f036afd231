// Stand-in for UI Toolkit's UnityEngine.UIElements.DisplayStyle: whether an element takes part in layout and is shown.
namespace UnityEngine.UIElements
{
    public enum DisplayStyle
    {
        Flex, None
    }
}
