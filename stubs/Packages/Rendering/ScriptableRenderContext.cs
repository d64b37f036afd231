// Stand-in for the engine's UnityEngine.Rendering.ScriptableRenderContext: the state of one render pass.
namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }
}
