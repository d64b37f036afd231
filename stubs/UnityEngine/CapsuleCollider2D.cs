// Stand-in for UnityEngine.CapsuleCollider2D: a capsule collider (queries use its box).
namespace UnityEngine
{
    public sealed class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(0.5f, 1f);

        public CapsuleDirection2D direction { get; set; }

        internal override Bounds ShapeBounds => BoxBounds(size);
    }
}
