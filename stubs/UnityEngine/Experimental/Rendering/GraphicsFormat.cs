// Stand-in for UnityEngine.Experimental.Rendering.GraphicsFormat: a texture's pixel format.
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 8,
        R8G8B8A8_UNorm = 4,
        B8G8R8A8_SRGB = 88,
        B8G8R8A8_UNorm = 84
    }
}
