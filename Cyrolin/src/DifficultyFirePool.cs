/*
 * Holds the lava pool's collision outline, scaled once at type load, and tests whether a point
 * lies inside it. Outline builds a fresh scaled array on each call, and Contains uses the cached
 * copy. Contains applies no position offset, so the point must be given in the outline's own
 * frame, centred on the origin.
 */
using UnityEngine;

/// <summary>
/// Collision outline of the lava pool sprite, scaled by SPRITE_WIDTH, and a
/// point-in-outline test.
/// </summary>
public static class DifficultyFirePool
{
    public const string SPRITE_NAME = "monster_lava_pool";
    public const float SPRITE_WIDTH = 0.9f;

    static readonly UnityEngine.Vector2[] _collisionOutline = Outline();

    public static Vector2[] Outline()
    {
        var outline = new Vector2[]
        {
            new Vector2(-0.49f,-0.01f), new Vector2(-0.38f,+0.10f), new Vector2(-0.20f,+0.14f),
            new Vector2(-0.10f,+0.20f), new Vector2(+0.07f,+0.20f), new Vector2(+0.14f,+0.15f),
            new Vector2(+0.28f,+0.16f), new Vector2(+0.42f,+0.06f), new Vector2(+0.49f,-0.02f),
            new Vector2(+0.39f,-0.13f), new Vector2(+0.20f,-0.18f), new Vector2(+0.07f,-0.21f),
            new Vector2(-0.16f,-0.18f), new Vector2(-0.30f,-0.12f), new Vector2(-0.44f,-0.07f),
        };
        // Example: -0.49 times 0.9 becomes -0.441.
        for (int i = 0; i < outline.Length; i++) outline[i] *= SPRITE_WIDTH;
        return outline;
    }

    public static bool Contains(Vector2 point)
    {
        bool inside = false;
        // Even-odd ray cast. j trails i, so each vertex pairs with the one before it and the first
        // pairs with the last.
        for (int i = 0, j = _collisionOutline.Length - 1;
             i < _collisionOutline.Length;
             j = i++)
        {
            Vector2 a = _collisionOutline[i], b = _collisionOutline[j];
            // An edge counts only if it straddles point.y, which also keeps b.y - a.y nonzero. The
            // x test counts crossings to the right of the point, and an odd count means inside.
            if ((a.y > point.y) != (b.y > point.y)
                && point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
            {
                inside = !inside;
            }
        }
        return inside;
    }
}
