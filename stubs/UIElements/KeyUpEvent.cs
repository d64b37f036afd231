// Stand-in for UI Toolkit's UnityEngine.UIElements.KeyUpEvent: a key release sent to the focused element.
namespace UnityEngine.UIElements
{
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent>
    {
    }
}
