// Stand-in for UI Toolkit's UnityEngine.UIElements.ArcDirection: which way Painter2D.Arc turns.
namespace UnityEngine.UIElements
{
    public enum ArcDirection
    {
        Clockwise, CounterClockwise
    }
}
