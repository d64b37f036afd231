// Stand-in for UnityEngine.SpritePackingMode.
namespace UnityEngine
{
    public enum SpritePackingMode
    {
        Tight,
        Rectangle
    }
}
