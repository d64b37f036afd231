// Stand-in for the text engine's UnityEngine.TextCore.Text.SpriteCharacter: a character code drawn by a sprite glyph.
namespace UnityEngine.TextCore.Text
{
    public class SpriteCharacter
    {
        public uint unicode { get; set; }
        public SpriteAsset textAsset { get; set; }
        public SpriteGlyph glyph { get; set; }
        public string name { get; set; }

        public SpriteCharacter() { }

        public SpriteCharacter(uint unicode, SpriteAsset spriteAsset, SpriteGlyph glyph)
        {
            this.unicode = unicode;
            textAsset = spriteAsset;
            this.glyph = glyph;
        }
    }
}
