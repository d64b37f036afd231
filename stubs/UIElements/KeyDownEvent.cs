// Stand-in for UI Toolkit's UnityEngine.UIElements.KeyDownEvent: a key press sent to the focused element.
namespace UnityEngine.UIElements
{
    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent>
    {
    }
}
