// Stand-in for the engine's UnityEngine.Rendering.GraphicsDeviceType: the graphics API in use; Null when nothing draws.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null,
    }
}
