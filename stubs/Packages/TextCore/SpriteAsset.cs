// Stand-in for the text engine's UnityEngine.TextCore.Text.SpriteAsset: a sprite sheet whose glyphs stand for characters.
using System.Collections.Generic;

namespace UnityEngine.TextCore.Text
{
    public class SpriteAsset : TextAsset
    {
        // The sheet and its face have no public setters.
        public FaceInfo faceInfo { get; internal set; }
        public Texture spriteSheet { get; internal set; }
        public List<SpriteGlyph> spriteGlyphTable { get; set; } = new List<SpriteGlyph>();
        public List<SpriteCharacter> spriteCharacterTable { get; set; } = new List<SpriteCharacter>();
        public List<SpriteAsset> fallbackSpriteAssets { get; set; } = new List<SpriteAsset>();

        // Nothing here looks a sprite up by its character code, so there is no lookup to rebuild.
        public void UpdateLookupTables()
        {
        }
    }
}
