// Stand-in for UI Toolkit's UnityEngine.UIElements.BackgroundSizeType: how a background image is sized.
namespace UnityEngine.UIElements
{
    public enum BackgroundSizeType
    {
        Length, Cover, Contain
    }
}
