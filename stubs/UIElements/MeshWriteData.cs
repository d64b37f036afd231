// Stand-in for UI Toolkit's UnityEngine.UIElements.MeshWriteData: the vertices and indices of an allocated mesh.
using System;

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

        public int vertexCount => vertices.Length;
        public int indexCount => indices.Length;

        public void SetNextVertex(Vertex vertex) => vertices[nextVertex++] = vertex;
        public void SetNextIndex(ushort index) => indices[nextIndex++] = index;
        public void SetAllVertices(Vertex[] v) => Array.Copy(v, vertices, Math.Min(v.Length, vertices.Length));
        public void SetAllIndices(ushort[] i) => Array.Copy(i, indices, Math.Min(i.Length, indices.Length));
    }
}
