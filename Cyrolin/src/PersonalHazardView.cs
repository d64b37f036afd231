using System;
using UnityEngine;

/// <summary>
/// The server's view of one personal elemental hazard. sentAt is the network time it was sent;
/// age is how old the hazard was then.
/// </summary>
[Serializable]
public struct PersonalHazardView
{
    public int id;
    public int tier;
    public PersonalHazardKind kind;
    public ElementType element;
    public PersonalHazardPhase phase;
    public Vector2 position;
    public Vector2 destination;
    public float age;
    public float warning;
    public float duration;
    public float radius;
    public double sentAt;
}
