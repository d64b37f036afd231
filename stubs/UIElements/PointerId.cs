// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerId: the pointer ids.
namespace UnityEngine.UIElements
{
    public static class PointerId
    {
        public static readonly int maxPointers = 32;
        public static readonly int invalidPointerId = -1;
        public static readonly int mousePointerId = 0;
    }
}
