// Stand-in for UI Toolkit's UnityEngine.UIElements.CustomStyleResolvedEvent: sent when an element's custom style properties are resolved.
namespace UnityEngine.UIElements
{
    public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
        public CustomStyleResolvedEvent()
        {
            bubbles = false;
            tricklesDown = false;
        }

        public ICustomStyle customStyle => (target as VisualElement)?.customStyle;
    }
}
