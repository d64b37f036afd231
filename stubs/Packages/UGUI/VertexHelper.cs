// Stand-in for UGUI's UnityEngine.UI.VertexHelper: the vertices and triangles a graphic builds for its mesh.
// Nothing draws the mesh here, so it keeps only the vertex count the graphic reads.
namespace UnityEngine.UI
{
    public class VertexHelper
    {
        public int currentVertCount { get; private set; }

        public void Clear() => currentVertCount = 0;

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => currentVertCount++;

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
        }
    }
}
