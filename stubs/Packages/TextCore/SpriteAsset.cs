// Stand-in for the text engine's UnityEngine.TextCore.Text.SpriteAsset: a sprite sheet whose glyphs stand for characters.
using System.Collections.Generic;

namespace UnityEngine.TextCore.Text
{
    public class SpriteAsset : TextAsset
    {
        readonly Dictionary<uint, SpriteCharacter> m_CharacterLookup = new Dictionary<uint, SpriteCharacter>();

        // The sheet and its face have no public setters.
        public FaceInfo faceInfo { get; internal set; }
        public Texture spriteSheet { get; internal set; }
        public List<SpriteGlyph> spriteGlyphTable { get; set; } = new List<SpriteGlyph>();
        public List<SpriteCharacter> spriteCharacterTable { get; set; } = new List<SpriteCharacter>();
        public List<SpriteAsset> fallbackSpriteAssets { get; set; } = new List<SpriteAsset>();

        // Rebuilds the lookups by character code; the first entry of a code wins.
        public void UpdateLookupTables()
        {
            m_CharacterLookup.Clear();
            foreach (var character in spriteCharacterTable)
                if (character != null) m_CharacterLookup.TryAdd(character.unicode, character);
        }
    }
}
