// Stand-in for UnityEngine.SpriteMeshType.
namespace UnityEngine
{
    public enum SpriteMeshType
    {
        FullRect,
        Tight
    }
}
