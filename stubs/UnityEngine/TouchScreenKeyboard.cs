// Stand-in for UnityEngine.TouchScreenKeyboard: the on-screen keyboard of touch devices (never shown here).
namespace UnityEngine
{
    public class TouchScreenKeyboard
    {
        public enum Status
        {
            Visible,
            Done,
            Canceled,
            LostFocus
        }

        TouchScreenKeyboard(string text, TouchScreenKeyboardType keyboardType)
        {
            this.text = text;
            type = keyboardType;
        }

        public static bool isSupported => false;

        public static bool visible => false;

        public static Rect area => new Rect(0f, 0f, 0f, 0f);

        public static bool hideInput { get; set; }

        /// <summary>
        /// Nothing is shown, unlike Unity on touch devices: the object keeps text, type and limit,
        /// and its status stays LostFocus.
        /// </summary>
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType = TouchScreenKeyboardType.Default,
            bool autocorrection = true, bool multiline = false, bool secure = false, bool alert = false, string textPlaceholder = "", int characterLimit = 0)
            => new TouchScreenKeyboard(text, keyboardType) { characterLimit = characterLimit };

        public string text { get; set; }

        public TouchScreenKeyboardType type { get; }

        public bool active { get; set; }

        public Status status { get; private set; } = Status.LostFocus;

        public int characterLimit { get; set; }

        public RangeInt selection { get; set; }
    }
}
