// Stand-in for UnityEngine.SpriteDrawMode: how a SpriteRenderer draws its sprite.
namespace UnityEngine
{
    public enum SpriteDrawMode
    {
        Simple,
        Sliced,
        Tiled
    }
}
