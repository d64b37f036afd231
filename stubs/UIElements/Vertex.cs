// Stand-in for UI Toolkit's UnityEngine.UIElements.Vertex: one vertex of a generated mesh.
namespace UnityEngine.UIElements
{
    public struct Vertex
    {
        public const float nearZ = -1f;

        public Vector3 position;
        public Color32 tint;
    }
}
