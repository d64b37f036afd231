// Stand-in for UnityEngine.Texture: base of images; a data holder (nothing is drawn).
namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }

        public virtual int height { get; set; }

        public virtual FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public virtual TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        public int anisoLevel { get; set; } = 1;

        public float mipMapBias { get; set; }

        public virtual int mipmapCount => 1;

        public virtual bool isReadable => true;

        public Vector2 texelSize => new Vector2(width == 0 ? 0f : 1f / width, height == 0 ? 0f : 1f / height);

        // The pixels, row by row from the bottom; textures that hold none answer null.
        internal virtual Color32[] Pixels => null;
    }
}
