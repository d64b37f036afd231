// Stand-in for UI Toolkit's UnityEngine.UIElements.PanelRenderMode: where a panel is drawn.
namespace UnityEngine.UIElements
{
    public enum PanelRenderMode
    {
        ScreenSpaceOverlay, WorldSpace
    }
}
