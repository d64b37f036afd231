// Stand-in for UI Toolkit's UnityEngine.UIElements.TrickleDown: whether a callback runs while an event goes down to its target.
namespace UnityEngine.UIElements
{
    public enum TrickleDown
    {
        NoTrickleDown = 0, TrickleDown = 1
    }
}
