// Stand-in for the text engine's UnityEngine.TextCore.LowLevel.GlyphRenderMode: how a font atlas draws its glyphs.
namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SDFAA,
        COLOR,
    }
}
