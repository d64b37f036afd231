// Stand-in for TextMeshPro's TMPro.TMP_SpriteGlyph: one sprite's rectangle and metrics in a sprite sheet.
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    /// <summary>
    /// Unlike TextMeshPro's class, this stub does not derive from TextCore's Glyph.
    /// </summary>
    public class TMP_SpriteGlyph
    {
        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public float scale { get; set; }
        public int atlasIndex { get; set; }
        public Sprite sprite { get; set; }

        public TMP_SpriteGlyph() { }

        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex)
        {
            this.index = index;
            this.metrics = metrics;
            this.glyphRect = glyphRect;
            this.scale = scale;
            this.atlasIndex = atlasIndex;
        }
    }
}
