// Stand-in for UI Toolkit's UnityEngine.UIElements.SliderDirection: the orientation of a slider.
namespace UnityEngine.UIElements
{
    public enum SliderDirection
    {
        Horizontal, Vertical
    }
}
