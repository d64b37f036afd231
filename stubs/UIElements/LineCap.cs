// Stand-in for UI Toolkit's UnityEngine.UIElements.LineCap: the ends of Painter2D strokes.
namespace UnityEngine.UIElements
{
    public enum LineCap
    {
        Butt, Round
    }
}
