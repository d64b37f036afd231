// Stand-in for UI Toolkit's UnityEngine.UIElements.Align: how children or an element line up on the cross axis.
namespace UnityEngine.UIElements
{
    public enum Align
    {
        Auto, FlexStart, Center, FlexEnd, Stretch
    }
}
