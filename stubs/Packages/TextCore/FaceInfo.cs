// Stand-in for the text engine's UnityEngine.TextCore.FaceInfo: a font face's size and line metrics.
namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize { get; set; }
        public float scale { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
        public float lineHeight { get; set; }
    }
}
