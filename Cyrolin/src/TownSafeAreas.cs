/*
 * Stores town safe areas as corner polygons tied to a map, turns them into rounded outlines, and
 * tests points against a polygon by counting ray crossings. Outline applies the fixed radius and
 * step count through Round, and its result can be passed straight to Inside. Corners are given as
 * flat x,y float pairs.
 */
using UnityEngine;

// Town safe-area polygons in world units, drawn with rounded corners.
public static class TownSafeAreas
{
    public sealed class Area
    {
        public readonly string Name;
        public readonly string Map;
        public readonly Vector2[] Corners;

        /// <summary>
        /// Floats are read two at a time; an odd trailing value is dropped by the integer division.
        /// </summary>
        public Area(string name, string map, params float[] xy)
        {
            Name = name;
            Map = map;
            Corners = new Vector2[xy.Length / 2];
            for (int i = 0; i < Corners.Length; i++)
            {
                Corners[i] = new Vector2(xy[2 * i], xy[2 * i + 1]);
            }
        }
    }

    public const float CORNER_RADIUS = 1.1f;
    public const int CORNER_STEPS = 6;

    public static readonly Area[] ALL =
    {
        new Area("PVEsafe (3)", "7_S1", 97.01f, -548.96f, 109.49f, -548.96f, 109.49f, -561.12f, 97.01f, -561.12f),
        new Area("PVEsafe (4)", "21_v2_new_rynthia", 288f, -498f, 295.8f, -497.9f,
            297.6f, -496f, 302.6f, -496f, 303.4f, -498.4f, 303.2f, -503.4f,
            300.4f, -504.8f, 296f, -506.6f, 292.1f, -507.4f, 285.6f, -505.7f,
            284.5f, -501.2f),
    };

    // Replace each corner with a quadratic curve that starts and ends at
    // most `radius` (and at most half an edge) away from the corner.
    public static Vector2[] Outline(Area area) => Round(area.Corners, CORNER_RADIUS, CORNER_STEPS);

    /// <summary>
    /// Each corner yields steps+1 points, a quadratic Bezier from start through the corner as
    /// control point to end. Example: on a square of side 2 with radius 1.1, the half-edge limit of
    /// 1 applies, so neighbouring curves meet at edge midpoints; with 6 steps each corner gives 7
    /// points.
    /// </summary>
    public static Vector2[] Round(Vector2[] corners, float radius, int steps)
    {
        int count = corners.Length;
        Vector2[] outline = new Vector2[count * (steps + 1)];
        for (int i = 0; i < count; i++)
        {
            // Adding count keeps the index non-negative when i is 0, so it wraps to the last
            // corner.
            Vector2 previous = corners[(i - 1 + count) % count];
            Vector2 corner = corners[i];
            Vector2 next = corners[(i + 1) % count];
            float before = Mathf.Min(radius, Vector2.Distance(previous, corner) * 0.5f);
            float after = Mathf.Min(radius, Vector2.Distance(corner, next) * 0.5f);
            Vector2 start = corner + (previous - corner).normalized * before;
            Vector2 end = corner + (next - corner).normalized * after;
            for (int step = 0; step <= steps; step++)
            {
                float t = (float)step / steps, inverse = 1f - t;
                outline[i * (steps + 1) + step] =
                    inverse * inverse * start + 2f * inverse * t * corner + t * t * end;
            }
        }
        return outline;
    }

    /// <summary>
    /// Even-odd rule: each edge crossed by a ray going toward +x flips the result. Strict &gt; on y
    /// skips horizontal edges, so the division runs only when the two y values differ. An empty
    /// polygon returns false.
    /// </summary>
    public static bool Inside(Vector2[] polygon, Vector2 p)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            if (polygon[i].y > p.y != polygon[j].y > p.y &&
                p.x < (polygon[j].x - polygon[i].x) * (p.y - polygon[i].y) /
                (polygon[j].y - polygon[i].y) + polygon[i].x)
            {
                inside = !inside;
            }
        }
        return inside;
    }
}
