// Stand-in for UI Toolkit's UnityEngine.UIElements.VisualElementExtensions: manipulators and coordinate changes
// between an element and its panel.
namespace UnityEngine.UIElements
{
    public static class VisualElementExtensions
    {
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null) manipulator.target = ele;
        }

        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator != null && manipulator.target == ele) manipulator.target = null;
        }

        /// <summary>
        /// These conversions only shift by WorldOrigin. Unity's go through the world transform, so
        /// its scale and rotation count there but are ignored here.
        /// </summary>
        public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p) => p - ele.WorldOrigin();
        public static Vector2 LocalToWorld(this VisualElement ele, Vector2 p) => p + ele.WorldOrigin();

        public static Rect WorldToLocal(this VisualElement ele, Rect r)
        {
            var o = ele.WorldOrigin();
            return new Rect(r.x - o.x, r.y - o.y, r.width, r.height);
        }

        public static Rect LocalToWorld(this VisualElement ele, Rect r)
        {
            var o = ele.WorldOrigin();
            return new Rect(r.x + o.x, r.y + o.y, r.width, r.height);
        }

        public static Vector2 ChangeCoordinatesTo(this VisualElement src, VisualElement dest, Vector2 point) =>
            dest.WorldToLocal(src.LocalToWorld(point));

        public static Rect ChangeCoordinatesTo(this VisualElement src, VisualElement dest, Rect rect) =>
            dest.WorldToLocal(src.LocalToWorld(rect));
    }
}
