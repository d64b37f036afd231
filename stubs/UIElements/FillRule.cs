// Stand-in for UI Toolkit's UnityEngine.UIElements.FillRule: how Painter2D fills a path.
namespace UnityEngine.UIElements
{
    public enum FillRule
    {
        NonZero, OddEven
    }
}
