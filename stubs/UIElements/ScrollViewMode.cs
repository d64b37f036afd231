// Stand-in for UI Toolkit's UnityEngine.UIElements.ScrollViewMode: the scroll directions of a ScrollView.
namespace UnityEngine.UIElements
{
    public enum ScrollViewMode
    {
        Vertical, Horizontal, VerticalAndHorizontal
    }
}
