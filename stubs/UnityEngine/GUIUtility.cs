// Stand-in for UnityEngine.GUIUtility: holds the system clipboard (kept in memory here).
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
