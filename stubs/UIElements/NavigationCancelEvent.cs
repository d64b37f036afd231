// Stand-in for UI Toolkit's UnityEngine.UIElements.NavigationCancelEvent: the cancel action (Escape) sent to the focused element.
namespace UnityEngine.UIElements
{
    public sealed class NavigationCancelEvent : NavigationEventBase<NavigationCancelEvent>
    {
    }
}
