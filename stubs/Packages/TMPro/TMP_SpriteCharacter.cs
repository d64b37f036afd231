// Stand-in for TextMeshPro's TMPro.TMP_SpriteCharacter: a character code drawn by a sprite glyph.
namespace TMPro
{
    public class TMP_SpriteCharacter
    {
        public uint unicode { get; set; }
        public TMP_SpriteAsset textAsset { get; set; }
        public TMP_SpriteGlyph glyph { get; set; }
        public string name { get; set; }

        public TMP_SpriteCharacter() { }

        public TMP_SpriteCharacter(uint unicode, TMP_SpriteAsset spriteAsset, TMP_SpriteGlyph glyph)
        {
            this.unicode = unicode;
            textAsset = spriteAsset;
            this.glyph = glyph;
        }
    }
}
