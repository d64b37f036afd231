// Stand-in for UnityEngine.BoxCollider2D: a rectangle collider.
namespace UnityEngine
{
    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        public float edgeRadius { get; set; }

        /// <summary>
        /// Queries use this axis-aligned box, so a rotated box tests larger than in Unity.
        /// </summary>
        internal override Bounds ShapeBounds => BoxBounds(size + new Vector2(edgeRadius, edgeRadius) * 2f);
    }
}
