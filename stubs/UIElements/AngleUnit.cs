// Stand-in for UI Toolkit's UnityEngine.UIElements.AngleUnit: the unit of an Angle.
namespace UnityEngine.UIElements
{
    public enum AngleUnit
    {
        Degree, Gradian, Radian, Turn
    }
}
