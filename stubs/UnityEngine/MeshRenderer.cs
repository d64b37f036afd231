// Stand-in for UnityEngine.MeshRenderer: draws a mesh (nothing is drawn); a data holder.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
