// Stand-in for UI Toolkit's UnityEngine.UIElements.PointerType: the names of the pointer kinds.
namespace UnityEngine.UIElements
{
    public static class PointerType
    {
        public static readonly string mouse = "mouse";
        public static readonly string touch = "touch";
        public static readonly string pen = "pen";
        public static readonly string unknown = "";
    }
}
