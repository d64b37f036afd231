// Stand-in for UnityEngine.SpriteRenderer: shows a sprite with a colour and flips; a data holder.
namespace UnityEngine
{
    public class SpriteRenderer : Renderer
    {
        Vector2 m_Size = Vector2.one;

        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        public bool flipX { get; set; }

        public bool flipY { get; set; }

        public SpriteDrawMode drawMode { get; set; }

        public SpriteTileMode tileMode { get; set; }

        public SpriteSortPoint spriteSortPoint { get; set; }

        // In Sliced and Tiled modes the drawn size; otherwise the sprite's size.
        public Vector2 size
        {
            get => drawMode == SpriteDrawMode.Simple && sprite != null ? (Vector2)sprite.bounds.size : m_Size;
            set => m_Size = value;
        }

        internal override Bounds LocalBounds
        {
            get
            {
                if (sprite == null) return new Bounds(Vector3.zero, Vector3.zero);
                Bounds b = sprite.bounds;
                if (drawMode != SpriteDrawMode.Simple) b = new Bounds(b.center, new Vector3(m_Size.x, m_Size.y, b.size.z));
                Vector3 c = b.center;
                if (flipX) c.x = -c.x;
                if (flipY) c.y = -c.y;
                return new Bounds(c, b.size);
            }
        }
    }
}
