// Stand-in for TextMeshPro's TMPro.TMP_SpriteAsset: a sprite sheet whose glyphs stand for characters.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public class TMP_SpriteAsset : TMP_Asset
    {
        readonly Dictionary<uint, TMP_SpriteCharacter> m_CharacterLookup = new Dictionary<uint, TMP_SpriteCharacter>();

        public Texture spriteSheet { get; set; }
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; set; } = new List<TMP_SpriteGlyph>();
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; set; } = new List<TMP_SpriteCharacter>();
        public List<TMP_SpriteAsset> fallbackSpriteAssets { get; set; } = new List<TMP_SpriteAsset>();

        // Rebuilds the lookup by character code; the first entry of a code wins.
        public void UpdateLookupTables()
        {
            m_CharacterLookup.Clear();
            foreach (var character in spriteCharacterTable)
                if (character != null) m_CharacterLookup.TryAdd(character.unicode, character);
        }
    }
}
