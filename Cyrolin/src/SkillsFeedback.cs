/*
 * Plain data handed to the visual-effect code: a Mirror message giving a void rift's position and
 * duration, plus request structs describing an effect spot, a projectile flight, a floating number
 * and a damage-number job. None of these types contains logic; a value is filled in and passed
 * along. Any field left unset keeps its default, such as a null transform, a zero scale or
 * rotation, or a transparent black tint.
 */
using System;
using Mirror;
using UnityEngine;

public struct VoidRiftMessage : NetworkMessage
{
    public Vector3 position;
    public float seconds;
}

/// <summary>
/// Backed by byte, so an anchor occupies one byte and its values run from 0 to 3.
/// </summary>
public enum VfxAnchor : byte
{
    Body = 0,
    BodyPoint = 1,
    Ground = 2,
    World = 3,
}

public struct VfxSpot
{
    public Transform Follow;
    public Vector2 Position;
    public VfxAnchor Anchor;
    public bool FlipX;
    public int Row;
    public byte PartMask;
    public float Scale;
    public Vector2 AxisScale;
    public float Rotation;
    public bool Local;
    public Camera CullCamera;
    public bool SkipDefaultCameraCull;
    public Color Tint;
}

public struct VfxFlight
{
    public int FlightRow;
    public Sprite[] Sprites;
    public Transform From;
    public Transform To;
    public Vector2 StartPoint;
    public Vector2 EndPoint;
    public float Speed;
    public string ImpactId;
    public int ImpactRow;
    public bool Miss;
    public bool ImpactAtFeet;
    public bool Local;
    public Action OnArrive;
    public Action<int> OnArriveToken;
    public int ArriveToken;
    public float TravelSeconds;
}

public struct VfxNumberRequest
{
    public Vector2 Position;
    public long Value;
    public VfxNumberStyle Style;
    public VfxNumberIcon Icon;
    public char Sign;
    public int LaneKey;
    public bool Local;
    public Sprite[] Extras;
}

public struct VfxNumberJob
{
    public GameObject Target;
    public uint AttackerNetId;
    public string Text;
    public bool Crit;
    public string Occasion;
    public ElementalDamage[] Parts;
    public bool LocalTarget;
    public int Frame;
}
