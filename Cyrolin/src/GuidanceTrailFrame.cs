using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What the guidance trail draws in one frame: the chevrons along Route, the ring at
/// Destination and the arrow at ArrowAt, each only when its flag is set.
/// </summary>
public struct GuidanceTrailFrame
{
    public List<Vector2> Route;
    public Vector2 Destination;
    public Rect View;
    public float Time;
    public Vector2 ArrowAt;
    public bool Chevrons;
    public bool Ring;
    public bool Arrow;
    public bool Dim;
    public bool Still;
}
