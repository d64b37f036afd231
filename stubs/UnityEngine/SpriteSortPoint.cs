// Stand-in for UnityEngine.SpriteSortPoint: the point a sprite is sorted by.
namespace UnityEngine
{
    public enum SpriteSortPoint
    {
        Center,
        Pivot
    }
}
