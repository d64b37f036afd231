// Stand-in for UnityEngine.CircleCollider2D: a circle collider.
namespace UnityEngine
{
    public sealed class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y));
            }
        }

        internal override Bounds ShapeBounds => new Bounds(WorldCenter, new Vector3(WorldRadius * 2f, WorldRadius * 2f, 0f));
    }
}
