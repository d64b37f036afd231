// Stand-in for UnityEngine.TextMesh: 3D text in the world; keeps its text (nothing is drawn).
namespace UnityEngine
{
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "Hello World";

        public Font font { get; set; }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public float characterSize { get; set; } = 1f;

        public float lineSpacing { get; set; } = 1f;

        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;

        public TextAlignment alignment { get; set; }

        public Color color { get; set; } = Color.white;

        public bool richText { get; set; } = true;
    }
}
