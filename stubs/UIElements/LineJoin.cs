// Stand-in for UI Toolkit's UnityEngine.UIElements.LineJoin: the corners of Painter2D strokes.
namespace UnityEngine.UIElements
{
    public enum LineJoin
    {
        Miter, Bevel, Round
    }
}
