// Stand-in for UnityEngine.FilterMode: how a texture is sampled.
namespace UnityEngine
{
    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }
}
