// Stand-in for UI Toolkit's UnityEngine.UIElements.RuntimePanelUtils: converts screen positions to panel positions.
namespace UnityEngine.UIElements
{
    public static class RuntimePanelUtils
    {
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) =>
            panel is IRuntimePanel runtime && runtime.panelSettings != null
                ? runtime.panelSettings.ScreenToPanel(screenPosition)
                : new Vector2(screenPosition.x, Screen.height - screenPosition.y);
    }
}
