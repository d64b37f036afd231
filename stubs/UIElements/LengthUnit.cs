// Stand-in for UI Toolkit's UnityEngine.UIElements.LengthUnit: the unit of a Length.
namespace UnityEngine.UIElements
{
    public enum LengthUnit
    {
        Pixel, Percent
    }
}
