// Stand-in for UnityEngine.Collider2D: a 2D shape for overlap and ray queries and trigger messages.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each instance adds itself to s_All when constructed. A shape with a WorldRadius of zero or
    /// more is tested as a circle, and any other shape as its axis-aligned world box. As a result,
    /// rotated boxes, rounded box corners and capsule ends count as covered where Unity, which
    /// tests the exact shape, would not.
    /// </summary>
    public class Collider2D : Behaviour
    {
        internal static readonly List<Collider2D> s_All = new List<Collider2D>();

        public Collider2D() => s_All.Add(this);

        public bool isTrigger { get; set; }

        public Vector2 offset { get; set; }

        public float density { get; set; } = 1f;

        public Rigidbody2D attachedRigidbody => gameObject.GetComponentInParent<Rigidbody2D>(true);

        // Live, enabled and in an active object.
        internal bool Live => !m_Destroyed && enabled && m_GameObject.activeInHierarchy;

        internal Vector2 WorldCenter => transform.TransformPoint(offset);

        // A circle's world radius, or a negative number for box-like shapes.
        internal virtual float WorldRadius => -1f;

        // World-space box around the shape.
        internal virtual Bounds ShapeBounds => new Bounds(WorldCenter, Vector3.zero);

        public Bounds bounds => ShapeBounds;

        protected Bounds BoxBounds(Vector2 size)
        {
            Transform t = transform;
            Vector2 h = size * 0.5f;
            var b = new Bounds(t.TransformPoint(offset - h), Vector3.zero);
            b.Encapsulate(t.TransformPoint(offset + h));
            b.Encapsulate(t.TransformPoint(offset + new Vector2(h.x, -h.y)));
            b.Encapsulate(t.TransformPoint(offset + new Vector2(-h.x, h.y)));
            return b;
        }

        public bool OverlapPoint(Vector2 point)
        {
            if (WorldRadius >= 0f) return (point - WorldCenter).sqrMagnitude <= WorldRadius * WorldRadius;
            Bounds b = ShapeBounds;
            return point.x >= b.min.x && point.x <= b.max.x && point.y >= b.min.y && point.y <= b.max.y;
        }

        public Vector2 ClosestPoint(Vector2 position)
        {
            if (WorldRadius >= 0f)
            {
                Vector2 d = position - WorldCenter;
                return d.sqrMagnitude <= WorldRadius * WorldRadius ? position : WorldCenter + d.normalized * WorldRadius;
            }
            Bounds b = ShapeBounds;
            return new Vector2(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y));
        }

        internal bool OverlapsCircle(Vector2 center, float radius) => (ClosestPoint(center) - center).sqrMagnitude <= radius * radius;

        internal bool OverlapsBox(Vector2 center, Vector2 size)
        {
            Vector2 min = center - size * 0.5f, max = center + size * 0.5f;
            if (WorldRadius >= 0f)
            {
                Vector2 c = WorldCenter;
                var closest = new Vector2(Mathf.Clamp(c.x, min.x, max.x), Mathf.Clamp(c.y, min.y, max.y));
                return (closest - c).sqrMagnitude <= WorldRadius * WorldRadius;
            }
            Bounds b = ShapeBounds;
            return b.min.x <= max.x && b.max.x >= min.x && b.min.y <= max.y && b.max.y >= min.y;
        }

        internal bool Overlaps(Collider2D other)
        {
            if (other.WorldRadius >= 0f) return OverlapsCircle(other.WorldCenter, other.WorldRadius);
            Bounds b = other.ShapeBounds;
            return OverlapsBox(b.center, b.size);
        }

        // Distance along the ray to the shape grown by `grow` (for circle casts), or -1 when missed.
        internal float RayDistance(Vector2 origin, Vector2 dir, float maxDistance, float grow)
        {
            if (WorldRadius >= 0f)
            {
                float r = WorldRadius + grow;
                Vector2 m = origin - WorldCenter;
                float c = Vector2.Dot(m, m) - r * r;
                if (c <= 0f) return 0f;
                float bq = Vector2.Dot(m, dir);
                if (bq > 0f) return -1f;
                float disc = bq * bq - c;
                if (disc < 0f) return -1f;
                float t = -bq - Mathf.Sqrt(disc);
                return t <= maxDistance ? t : -1f;
            }
            Bounds b = ShapeBounds;
            Vector2 min = (Vector2)b.min - new Vector2(grow, grow), max = (Vector2)b.max + new Vector2(grow, grow);
            float tMin = 0f, tMax = maxDistance;
            for (int i = 0; i < 2; i++)
            {
                if (Mathf.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) return -1f;
                    continue;
                }
                float t1 = (min[i] - origin[i]) / dir[i], t2 = (max[i] - origin[i]) / dir[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tMin = Mathf.Max(tMin, t1);
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) return -1f;
            }
            return tMin;
        }
    }
}
