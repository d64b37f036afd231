// Stand-in for UI Toolkit's UnityEngine.UIElements.Visibility: whether an element is drawn.
namespace UnityEngine.UIElements
{
    public enum Visibility
    {
        Visible, Hidden
    }
}
