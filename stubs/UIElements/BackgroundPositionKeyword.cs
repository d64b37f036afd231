// Stand-in for UI Toolkit's UnityEngine.UIElements.BackgroundPositionKeyword: the anchor of a background position.
namespace UnityEngine.UIElements
{
    public enum BackgroundPositionKeyword
    {
        Center, Top, Bottom, Left, Right
    }
}
