// Stand-in for UI Toolkit's UnityEngine.UIElements.PickingMode: whether an element can be the target of pointer events.
namespace UnityEngine.UIElements
{
    public enum PickingMode
    {
        Position, Ignore
    }
}
