// Stand-in for UnityEngine.Font: a font, known by name (nothing is drawn).
namespace UnityEngine
{
    public sealed class Font : Object
    {
        public Font() { }

        public Font(string name) => this.name = name;

        public int fontSize { get; set; }

        public bool dynamic => true;

        public Material material { get; set; }
    }
}
