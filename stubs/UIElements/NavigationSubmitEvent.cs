// Stand-in for UI Toolkit's UnityEngine.UIElements.NavigationSubmitEvent: the submit action (Enter) sent to the focused element.
namespace UnityEngine.UIElements
{
    public sealed class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent>
    {
    }
}
