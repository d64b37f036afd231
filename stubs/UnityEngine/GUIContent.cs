// Stand-in for UnityEngine.GUIContent: the text/image/tooltip of an immediate-mode GUI control.
namespace UnityEngine
{
    public class GUIContent
    {
        public GUIContent() { }

        public GUIContent(string text) => this.text = text;

        public GUIContent(string text, string tooltip)
        {
            this.text = text;
            this.tooltip = tooltip;
        }

        /// <summary>
        /// A fresh instance on each call, unlike Unity's single shared one.
        /// </summary>
        public static GUIContent none => new GUIContent("");

        public string text { get; set; } = "";

        public string tooltip { get; set; } = "";

        public Texture image { get; set; }
    }
}
