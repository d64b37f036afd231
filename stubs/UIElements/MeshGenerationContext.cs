// Stand-in for UI Toolkit's UnityEngine.UIElements.MeshGenerationContext: what generateVisualContent draws into.
// Nothing is drawn: the painter and the meshes take the calls and keep nothing.
namespace UnityEngine.UIElements
{
    public class MeshGenerationContext
    {
        Painter2D painter;

        internal MeshGenerationContext(VisualElement element) { visualElement = element; }

        public VisualElement visualElement { get; }
        public Painter2D painter2D => painter ??= new Painter2D();

        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null) => new MeshWriteData(vertexCount, indexCount);
    }
}
