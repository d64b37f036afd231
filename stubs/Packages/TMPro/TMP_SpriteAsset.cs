// Stand-in for TextMeshPro's TMPro.TMP_SpriteAsset: a sprite sheet whose glyphs stand for characters.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet { get; set; }
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; set; } = new List<TMP_SpriteGlyph>();
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; set; } = new List<TMP_SpriteCharacter>();
        public List<TMP_SpriteAsset> fallbackSpriteAssets { get; set; } = new List<TMP_SpriteAsset>();

        // Nothing here looks a sprite up by its character code, so there is no lookup to rebuild.
        public void UpdateLookupTables()
        {
        }
    }
}
