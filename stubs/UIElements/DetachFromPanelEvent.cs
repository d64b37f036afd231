// Stand-in for UI Toolkit's UnityEngine.UIElements.DetachFromPanelEvent: sent to each element that leaves a panel.
namespace UnityEngine.UIElements
{
    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent>
    {
    }
}
