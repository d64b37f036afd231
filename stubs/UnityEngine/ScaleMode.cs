// Stand-in for UnityEngine.ScaleMode: how an image fits its rectangle.
namespace UnityEngine
{
    public enum ScaleMode
    {
        StretchToFill,
        ScaleAndCrop,
        ScaleToFit
    }
}
