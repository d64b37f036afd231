// Stand-in for UnityEngine.GUI: immediate-mode GUI controls; nothing is drawn or clicked here.
namespace UnityEngine
{
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;

        public static bool enabled { get; set; } = true;

        public static int depth { get; set; }

        public static void Label(Rect position, string text)
        {
        }

        public static void Label(Rect position, GUIContent content)
        {
        }

        public static void Box(Rect position, string text)
        {
        }

        public static void Box(Rect position, GUIContent content)
        {
        }

        /// <summary>
        /// Always false here; Unity returns true on the frame the button is clicked.
        /// </summary>
        public static bool Button(Rect position, string text) => false;

        public static bool Toggle(Rect position, bool value, string text) => value;

        public static bool Toggle(Rect position, bool value, GUIContent content) => value;
    }
}
