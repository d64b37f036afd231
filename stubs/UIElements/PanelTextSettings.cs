// Stand-in for UI Toolkit's UnityEngine.UIElements.PanelTextSettings: the text settings asset of a PanelSettings.
namespace UnityEngine.UIElements
{
    public class PanelTextSettings : UnityEngine.TextCore.Text.TextSettings
    {
    }
}
