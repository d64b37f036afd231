// Stand-in for TextMeshPro's TMPro.TMP_Settings: the project's default text font and fallbacks.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// The default font here is an empty asset made on first use, not read from TextMeshPro's
    /// settings asset.
    /// </summary>
    public static class TMP_Settings
    {
        static TMP_FontAsset s_DefaultFontAsset;

        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_DefaultFontAsset == null)
                {
                    s_DefaultFontAsset = ScriptableObject.CreateInstance<TMP_FontAsset>();
                    s_DefaultFontAsset.name = "Default SDF";
                    s_DefaultFontAsset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Default SDF Material" };
                }
                return s_DefaultFontAsset;
            }
        }

        public static List<TMP_FontAsset> fallbackFontAssets { get; } = new List<TMP_FontAsset>();

        public static List<TMP_Asset> emojiFallbackTextAssets { get; } = new List<TMP_Asset>();
    }
}
