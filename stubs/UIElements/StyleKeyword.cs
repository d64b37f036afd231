// Stand-in for UI Toolkit's UnityEngine.UIElements.StyleKeyword: the keyword held by a style value instead of a value.
namespace UnityEngine.UIElements
{
    public enum StyleKeyword
    {
        Undefined, Null, Auto, None, Initial
    }
}
