// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerId: the pointer ids.
namespace UnityEngine.UIElements
{
    public static class PointerId
    {
        public static readonly int mousePointerId = 0;
    }
}
