// Stand-in for UI Toolkit's UnityEngine.UIElements.Repeat: background image repetition.
namespace UnityEngine.UIElements
{
    public enum Repeat
    {
        NoRepeat, Space, Round, Repeat
    }
}
