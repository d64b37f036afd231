/*
 * ZoneBox is a box centred on X,Y, with Contains testing points against it. ZoneExit is a plain
 * record of source and target zone, exit position, arrival position, minimum level and an optional
 * switch key, with no logic of its own.
 */
using UnityEngine;

// A scene's centered bounding box, and a gateway from one zone to another.
public struct ZoneBox
{
    public string Scene;
    public float X, Y, Width, Height;

    public ZoneBox(string scene, float x, float y, float width, float height)
    {
        Scene = scene; X = x; Y = y; Width = width; Height = height;
    }

    /// <summary>
    /// Edges are inclusive. Example: X=0 with Width=10 contains both x=5 and x=-5.
    /// </summary>
    public bool Contains(float x, float y)
    {
        float dx = x - X, dy = y - Y;
        return dx >= -Width * 0.5f && dx <= Width * 0.5f &&
            dy >= -Height * 0.5f && dy <= Height * 0.5f;
    }
}

public struct ZoneExit
{
    public int From, To;
    public float X, Y, TargetX, TargetY;
    public int MinLevel;
    public string Switch;

    public ZoneExit(int from, int to, float x, float y,
                    float targetX, float targetY,
                    int minLevel, string switchKey = null)
    {
        From = from; To = to; X = x; Y = y;
        TargetX = targetX; TargetY = targetY; MinLevel = minLevel; Switch = switchKey;
    }
}
