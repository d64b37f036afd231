// Stand-in for UI Toolkit's UnityEngine.UIElements.MeshWriteData: the vertices and indices of an allocated mesh.
namespace UnityEngine.UIElements
{
    public class MeshWriteData
    {
        readonly Vertex[] vertices;
        readonly ushort[] indices;
        int nextVertex, nextIndex;

        internal MeshWriteData(int vertexCount, int indexCount)
        {
            vertices = new Vertex[vertexCount];
            indices = new ushort[indexCount];
        }

        public void SetNextVertex(Vertex vertex) => vertices[nextVertex++] = vertex;
        public void SetNextIndex(ushort index) => indices[nextIndex++] = index;
    }
}
