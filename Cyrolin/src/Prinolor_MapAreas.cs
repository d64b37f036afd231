using System;
using System.Collections.Generic;
using UnityEngine;

// One named map region.
public sealed class MapArea
{
    public readonly string Id;
    public readonly string Scene;   // the map's scene name
    public readonly string Key;     // localization key
    public readonly string English; // the same name without a translation

    // Wins over any other region the point is also inside.
    public readonly bool PlaceInside;

    // Boundary corners, x then y, in walking order around it.
    public readonly float[] Corners;

    /// <summary>
    /// Keeps the xy array itself. It needs an even length and at least three corners.
    /// </summary>
    public MapArea(string id, string scene, string key, string english,
        bool placeInside, params float[] xy)
    {
        Id = id;
        Scene = scene;
        Key = key;
        English = english;
        PlaceInside = placeInside;
        Corners = xy;
    }
}

// The regions, per scene.
public static class MapAreas
{
    // How close to an edge counts as near it.
    public const float BorderMargin = 0.48f;

    static MapArea[] Join(MapArea[] a, MapArea[] b)
    {
        var joined = new MapArea[a.Length + b.Length];
        a.CopyTo(joined, 0);
        b.CopyTo(joined, a.Length);
        return joined;
    }

    /// <summary>
    /// Returns the first PlaceInside region that contains the point. Otherwise it returns the first
    /// containing region in All order, or null.
    /// </summary>
    public static MapArea At(string scene, float x, float y)
    {
        if (string.IsNullOrEmpty(scene)) return null;
        MapArea fallback = null;
        for (int i = 0; i < All.Length; i++)
        {
            var a = All[i];
            if (a.Scene != scene || !Inside(a, x, y)) continue;
            if (a.PlaceInside) return a;
            if (fallback == null) fallback = a;
        }
        return fallback;
    }

    public static bool Near(string scene, float x, float y, float margin)
    {
        for (int i = 0; i < All.Length; i++)
        {
            var a = All[i];
            if (a.Scene != scene) continue;
            // A point counts as near a region when it is inside that region or within margin of
            // one of its edges.
            if (Inside(a, x, y) || DistanceToBorder(a, x, y) <= margin) return true;
        }
        return false;
    }

    // Standard ray casting.
    public static bool Inside(MapArea area, float x, float y)
    {
        float[] p = area.Corners;
        // A trailing odd value in Corners is ignored.
        int n = p.Length / 2;
        bool inside = false;
        // j starts at the last corner, so the closing edge is included.
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            float xi = p[2 * i], yi = p[2 * i + 1];
            float xj = p[2 * j], yj = p[2 * j + 1];
            // The straddle test skips horizontal edges, so yj - yi is never zero here. A point
            // exactly on an edge can land either way.
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    // The shortest distance, in world units, from a point to any edge of the
    // region.
    public static float DistanceToBorder(MapArea area, float x, float y)
    {
        float[] p = area.Corners;
        int n = p.Length / 2;
        // With no corners the result stays float.MaxValue.
        float nearest = float.MaxValue;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            float d = SegmentDistance(x, y, p[2 * j], p[2 * j + 1], p[2 * i], p[2 * i + 1]);
            if (d < nearest) nearest = d;
        }
        return nearest;
    }

    // Only meaningful inside the area: the distance to its own walls.
    public static float DepthInside(MapArea area, float x, float y)
    {
        // Returns 0 outside the region, so an outside point never passes a depth check.
        return Inside(area, x, y) ? DistanceToBorder(area, x, y) : 0f;
    }

    static float SegmentDistance(float px, float py, float ax, float ay, float bx, float by)
    {
        float dx = bx - ax, dy = by - ay;
        float unitLength = dx * dx + dy * dy;
        // Projects the point onto the edge. A zero-length edge measures the distance to its single
        // point.
        float t = unitLength <= 0f ? 0f : ((px - ax) * dx + (py - ay) * dy) / unitLength;
        // Clamping to 0..1 measures distance to an endpoint past either end. For example, point
        // (5,5) to edge (0,0)-(10,0) gives t = 0.5 and distance 5.
        if (t < 0f) t = 0f; else if (t > 1f) t = 1f;
        float ex = ax + t * dx - px, ey = ay + t * dy - py;
        return (float)Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// Fort Libra lies fully inside Sandguard Wastes and wins there through PlaceInside.
    /// </summary>
    static readonly MapArea[] Libra = new[]
    {
        new MapArea("S1-1", "7_S1", "ui.areas.laurummeadow", "Cyrolin Meadow", false,
            35.26f, -514.20f, 67.67f, -514.20f, 67.67f, -533.75f, 57.05f, -533.75f,
            57.05f, -542.69f, 53.70f, -542.69f, 53.70f, -533.75f, 35.26f, -533.75f),
        new MapArea("S1-2", "7_S1", "ui.areas.sacredstrand", "Sacred Strand", false,
            28.00f, -533.75f, 34.99f, -533.75f, 34.99f, -556.66f, 39.46f, -556.66f,
            39.46f, -565.60f, 28.00f, -565.60f),
        new MapArea("S1-3", "7_S1", "ui.areas.wizardsblockade", "Wizards' Blockade", false,
            34.99f, -534.31f, 53.70f, -534.31f, 53.70f, -543.25f, 46.44f, -543.25f,
            46.44f, -554.43f, 34.99f, -554.43f),
        new MapArea("S1-4", "7_S1", "ui.areas.sporefields", "Sporefields", false,
            53.14f, -542.69f, 86.11f, -542.69f, 86.11f, -555.54f, 53.14f, -555.54f),
        new MapArea("S1-5", "7_S1", "ui.areas.abelotsruin", "Abelot's Ruin", false,
            55.38f, -555.54f, 84.43f, -555.54f, 84.43f, -568.39f, 61.24f, -568.39f,
            61.24f, -563.37f, 55.38f, -563.37f),
        new MapArea("S1-6", "7_S1", "ui.areas.heartstonehills", "Heartstone Hills", false,
            67.67f, -530.96f, 86.11f, -530.96f, 86.11f, -542.69f, 57.05f, -542.69f,
            57.05f, -533.75f, 67.67f, -533.75f),
        new MapArea("S1-7", "7_S1", "ui.areas.golemwood", "Golemwood", false,
            72.70f, -516.99f, 121.30f, -516.99f, 121.30f, -530.96f, 72.70f, -530.96f),
        new MapArea("S1-8", "7_S1", "ui.areas.sandguardwastes", "Sandguard Wastes", false,
            88.90f, -533.75f, 122.42f, -533.75f, 122.42f, -568.95f, 88.90f, -568.95f),
        new MapArea("S1-9", "7_S1", "ui.areas.fortlibra", "Fort Libra", true,
            96.40f, -548.00f, 110.10f, -548.00f, 110.10f, -561.70f, 96.40f, -561.70f)
    };

    /// <summary>
    /// Highland Town overlaps Cursed Hollow and Biter Ridge and wins through PlaceInside.
    /// </summary>
    static readonly MapArea[] Rynthia = new[]
    {
        new MapArea("RH-1", "21_v2_new_rynthia", "ui.areas.highlandtown", "Highland Town",
            true,
            288f, -498f, 295.8f, -497.9f, 297.6f, -496f, 302.6f, -496f, 303.4f, -498.4f,
            303.2f, -503.4f, 300.4f, -504.8f, 296f, -506.6f, 292.1f, -507.4f,
            285.6f, -505.7f, 284.5f, -501.2f),
        new MapArea("RH-2", "21_v2_new_rynthia", "ui.areas.cursedhollow", "Cursed Hollow", false,
            253.3f, -475.3f, 286f, -475.3f, 286f, -515f, 253.3f, -515f),
        new MapArea("RH-3", "21_v2_new_rynthia", "ui.areas.wraithlake", "Wraith Lake", false,
            253.3f, -515f, 290f, -515f, 290f, -537.5f, 253.3f, -537.5f),
        new MapArea("RH-4", "21_v2_new_rynthia", "ui.areas.biterridge", "Biter Ridge", false,
            286f, -475.3f, 316.3f, -475.3f, 316.3f, -508f, 286f, -508f),
        new MapArea("RH-5", "21_v2_new_rynthia", "ui.areas.frostwilds", "Frost Wilds", false,
            290f, -508f, 316.3f, -508f, 316.3f, -537.5f, 290f, -537.5f),
        new MapArea("RH-6", "21_v2_new_rynthia", "ui.areas.southgate", "South Gate", false,
            275f, -537.5f, 294.4f, -537.5f, 294.4f, -549.5f, 275f, -549.5f)
    };

    /// <summary>
    /// Array order is the search order that At uses to pick a fallback.
    /// </summary>
    public static readonly MapArea[] All = Join(Libra, Rynthia);
}

// Which region the local player is in, read at a fixed interval and changed
// only after the player has moved. A point near a boundary keeps the current
// region instead of flickering the display back and forth.
public sealed class MapAreaTracker
{
    /// <summary>
    /// Measured in the same unit as the now argument.
    /// </summary>
    public const float CheckInterval = 0.25f;
    // Movement below this is ignored.
    public const float MoveEpsilon = 0.1f;

    float nextRead;
    float seenX, seenY;

    public MapArea Current { get; private set; }
    public string Scene { get; private set; }

    // Change is only ever reported for an actual region change.
    public MapArea Follow(string scene, float x, float y, float now)
    {
        // A scene change takes the new region at once, without interval or border checks.
        if (scene != Scene)
        {
            Scene = scene;
            Current = MapAreas.At(scene, x, y);
            seenX = x;
            seenY = y;
            nextRead = now + CheckInterval;
            return Current;
        }
        if (now < nextRead) return Current;
        float dx = x - seenX, dy = y - seenY;
        // Small moves leave both the timer and the seen point unchanged, so the next real move is
        // read right away.
        if (dx * dx + dy * dy <= MoveEpsilon * MoveEpsilon) return Current;
        nextRead = now + CheckInterval;
        seenX = x;
        seenY = y;

        var next = MapAreas.At(scene, x, y);
        // An unsettled crossing keeps Current, while the seen point still advances and the next
        // move rechecks.
        if (next != Current && Settled(next, x, y)) Current = next;
        return Current;
    }

    // A crossing is counted when the new area is comfortably inside its own
    // walls and the point is clear of the old one's, or when the player
    // leaves every region of the scene well behind.
    bool Settled(MapArea next, float x, float y)
    {
        if (next == null)
            return !MapAreas.Near(Scene, x, y, MapAreas.BorderMargin);
        // The new region must reach at least BorderMargin deep.
        if (MapAreas.DepthInside(next, x, y) < MapAreas.BorderMargin) return false;
        return Current == null || MapAreas.DistanceToBorder(Current, x, y) >= MapAreas.BorderMargin;
    }
}
