// Stand-in for TextMeshPro's TMPro.TMP_FontAsset: a font with its face metrics and atlas settings.
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public class TMP_FontAsset : TMP_Asset
    {
        public Font sourceFontFile { get; set; }
        public FaceInfo faceInfo { get; set; }
        public int atlasPadding { get; set; }
        public GlyphRenderMode atlasRenderMode { get; set; }
        public int atlasWidth { get; set; }
        public int atlasHeight { get; set; }
    }
}
