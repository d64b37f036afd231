// Stand-in for UI Toolkit's UnityEngine.UIElements.IRuntimePanel: a panel drawn in the game, with its settings.
namespace UnityEngine.UIElements
{
    public interface IRuntimePanel : IPanel
    {
        PanelSettings panelSettings { get; }
    }
}
