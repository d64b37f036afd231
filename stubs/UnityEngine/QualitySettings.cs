// Stand-in for UnityEngine.QualitySettings: the quality levels and their settings.
namespace UnityEngine
{
    public static class QualitySettings
    {
        static int s_Level = 5;

        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        public static int GetQualityLevel() => s_Level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => s_Level = Mathf.Clamp(index, 0, names.Length - 1);

        public static ColorSpace activeColorSpace => ColorSpace.Linear;

        public static int vSyncCount { get; set; } = 1;

        public static int antiAliasing { get; set; }
    }
}
