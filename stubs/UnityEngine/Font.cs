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

        public string[] fontNames { get; set; } = new string[0];

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font(fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size, fontNames = fontnames };

        public static string[] GetOSInstalledFontNames() => new string[0];
    }
}
