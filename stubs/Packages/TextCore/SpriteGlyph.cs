// Stand-in for the text engine's UnityEngine.TextCore.Text.SpriteGlyph: one sprite's rectangle and metrics in a sprite sheet.
namespace UnityEngine.TextCore.Text
{
    public class SpriteGlyph
    {
        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public float scale { get; set; }
        public int atlasIndex { get; set; }

        public SpriteGlyph() { }

        public SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex)
        {
            this.index = index;
            this.metrics = metrics;
            this.glyphRect = glyphRect;
            this.scale = scale;
            this.atlasIndex = atlasIndex;
        }
    }
}
