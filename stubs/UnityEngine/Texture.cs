// Stand-in for UnityEngine.Texture: base of images; a data holder (nothing is drawn).
namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }

        public virtual int height { get; set; }

        public virtual FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public virtual TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        // The pixels, row by row from the bottom; textures that hold none answer null.
        internal virtual Color32[] Pixels => null;
    }
}
