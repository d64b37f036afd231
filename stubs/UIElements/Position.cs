// Stand-in for UI Toolkit's UnityEngine.UIElements.Position: whether an element is placed in the flow or by its offsets.
namespace UnityEngine.UIElements
{
    public enum Position
    {
        Relative, Absolute
    }
}
