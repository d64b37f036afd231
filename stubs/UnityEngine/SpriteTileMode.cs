// Stand-in for UnityEngine.SpriteTileMode: how a tiled sprite repeats.
namespace UnityEngine
{
    public enum SpriteTileMode
    {
        Continuous,
        Adaptive
    }
}
