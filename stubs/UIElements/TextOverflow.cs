// Stand-in for UI Toolkit's UnityEngine.UIElements.TextOverflow: how text that does not fit is cut.
namespace UnityEngine.UIElements
{
    public enum TextOverflow
    {
        Clip, Ellipsis
    }
}
