// Stand-in for UI Toolkit's UnityEngine.UIElements.ThemeStyleSheet: the theme style sheet of a PanelSettings.
namespace UnityEngine.UIElements
{
    public class ThemeStyleSheet : StyleSheet
    {
    }
}
