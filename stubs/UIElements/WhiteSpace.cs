// Stand-in for UI Toolkit's UnityEngine.UIElements.WhiteSpace: whether text wraps.
namespace UnityEngine.UIElements
{
    public enum WhiteSpace
    {
        Normal, NoWrap, Pre, PreWrap
    }
}
