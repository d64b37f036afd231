// Stand-in for UI Toolkit's UnityEngine.UIElements.Justify: how children are spread on the main axis.
namespace UnityEngine.UIElements
{
    public enum Justify
    {
        FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly
    }
}
