// Stand-in for UI Toolkit's UnityEngine.UIElements.PropagationPhase: the phase in which an event reaches a callback.
namespace UnityEngine.UIElements
{
    public enum PropagationPhase
    {
        None = 0, TrickleDown = 1, AtTarget = 2, DefaultActionAtTarget = 5, BubbleUp = 3, DefaultAction = 4
    }
}
