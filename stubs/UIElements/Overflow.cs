// Stand-in for UI Toolkit's UnityEngine.UIElements.Overflow: whether content outside an element is shown.
namespace UnityEngine.UIElements
{
    public enum Overflow
    {
        Visible, Hidden
    }
}
