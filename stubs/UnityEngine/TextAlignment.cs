// Stand-in for UnityEngine.TextAlignment: how lines of a TextMesh line up.
namespace UnityEngine
{
    public enum TextAlignment
    {
        Left,
        Center,
        Right
    }
}
