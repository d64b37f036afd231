// Stand-in for UI Toolkit's UnityEngine.UIElements.Label: a text element for showing text.
namespace UnityEngine.UIElements
{
    public class Label : TextElement
    {
        public static readonly new string ussClassName = "unity-label";

        public Label() : this(string.Empty) { }

        public Label(string text)
        {
            AddToClassList(ussClassName);
            this.text = text;
        }
    }
}
