// Stand-in for UnityEngine.SpriteMaskInteraction: how a sprite reacts to masks.
namespace UnityEngine
{
    public enum SpriteMaskInteraction
    {
        None,
        VisibleInsideMask,
        VisibleOutsideMask
    }
}
