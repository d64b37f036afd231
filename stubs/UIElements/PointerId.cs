// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerId: the pointer ids.
namespace UnityEngine.UIElements
{
    internal static class PointerId
    {
        internal static readonly int mousePointerId = 0;
    }
}
