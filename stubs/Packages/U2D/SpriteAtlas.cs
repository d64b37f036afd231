// Stand-in for the 2D package's UnityEngine.U2D.SpriteAtlas: a set of sprites packed together; it hands out copies.
using System.Collections.Generic;

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        readonly List<Sprite> m_Packed = new List<Sprite>();

        public SpriteAtlas() { }

        // The atlas is filled with its sprites when it is made.
        public SpriteAtlas(IEnumerable<Sprite> sprites) => m_Packed.AddRange(sprites);

        public int spriteCount => m_Packed.Count;

        // A copy of the named sprite, or null.
        public Sprite GetSprite(string name)
        {
            Sprite packed = m_Packed.Find(s => s != null && s.name == name);
            return packed != null ? Instantiate(packed) : null;
        }

        // Copies of the sprites, as many as the array holds; returns how many were written.
        public int GetSprites(Sprite[] sprites)
        {
            int count = Mathf.Min(sprites.Length, m_Packed.Count);
            for (int i = 0; i < count; i++) sprites[i] = m_Packed[i] != null ? Instantiate(m_Packed[i]) : null;
            return count;
        }
    }
}
