// Stand-in for the text engine's UnityEngine.TextCore.Text.TextSettings: the assets texts fall back to for sprites and emoji.
using System.Collections.Generic;

namespace UnityEngine.TextCore.Text
{
    public class TextSettings : ScriptableObject
    {
        public SpriteAsset defaultSpriteAsset { get; set; }
        public List<TextAsset> emojiFallbackTextAssets { get; set; } = new List<TextAsset>();
    }
}
