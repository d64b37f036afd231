// Stand-in for UI Toolkit's UnityEngine.UIElements.TimeUnit: the unit of a TimeValue.
namespace UnityEngine.UIElements
{
    public enum TimeUnit
    {
        Second, Millisecond
    }
}
