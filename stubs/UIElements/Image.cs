// Stand-in for UI Toolkit's UnityEngine.UIElements.Image: an element that shows a texture, sprite or vector image.
namespace UnityEngine.UIElements
{
    public class Image : VisualElement
    {
        public static readonly string ussClassName = "unity-image";

        public Image()
        {
            AddToClassList(ussClassName);
        }

        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
        public Rect sourceRect { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
    }
}
