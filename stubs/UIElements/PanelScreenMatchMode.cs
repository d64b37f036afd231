// Stand-in for UI Toolkit's UnityEngine.UIElements.PanelScreenMatchMode: how ScaleWithScreenSize matches the reference resolution.
namespace UnityEngine.UIElements
{
    public enum PanelScreenMatchMode
    {
        MatchWidthOrHeight, Shrink, Expand
    }
}
