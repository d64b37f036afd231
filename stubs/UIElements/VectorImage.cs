// Stand-in for UI Toolkit's UnityEngine.UIElements.VectorImage: a vector image asset (a data holder).
namespace UnityEngine.UIElements
{
    public sealed class VectorImage : ScriptableObject
    {
        public float width { get; set; }
        public float height { get; set; }
    }
}
