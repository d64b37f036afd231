// Stand-in for UnityEngine.TextureWrapMode.
namespace UnityEngine
{
    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce
    }
}
