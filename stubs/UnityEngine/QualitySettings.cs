// Stand-in for UnityEngine.QualitySettings: the quality levels and their settings.
namespace UnityEngine
{
    /// <summary>
    /// Always level 5, unlike Unity's current quality level.
    /// </summary>
    public static class QualitySettings
    {
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        public static int GetQualityLevel() => 5;

        public static ColorSpace activeColorSpace => ColorSpace.Linear;

        public static int vSyncCount { get; set; } = 1;

        public static int antiAliasing { get; set; }
    }
}
