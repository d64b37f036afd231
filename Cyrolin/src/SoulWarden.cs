/*
 * Checks whether a point lies in one fixed scene within Range of a fixed position, comparing
 * squared distances.
 */
using UnityEngine;

public static class SoulWarden
{
    public const string Scene = "18_harbour";
    public const float X = -36.48f;
    public const float Y = -481.22f;
    public const float Range = 2;

    public static bool IsNear(string scene, float x, float y)
    {
        float dx = x - X;
        float dy = y - Y;
        return scene == Scene && dx * dx + dy * dy <= Range * Range;
    }
}
