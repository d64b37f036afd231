// Stand-in for UI Toolkit's UnityEngine.UIElements.AttachToPanelEvent: sent to each element that joins a panel.
namespace UnityEngine.UIElements
{
    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent>
    {
    }
}
