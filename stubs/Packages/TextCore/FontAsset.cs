// Stand-in for the text engine's UnityEngine.TextCore.Text.FontAsset: a font for text drawing.
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine.TextCore.Text
{
    public class FontAsset : TextAsset
    {
        public Font sourceFontFile { get; private set; }

        // Nothing is drawn here, so no atlas is built: the asset only names its font.
        public static FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode, bool enableMultiAtlasSupport)
        {
            if (font == null) return null;
            var asset = CreateInstance<FontAsset>();
            asset.name = font.name;
            asset.sourceFontFile = font;
            return asset;
        }
    }
}
