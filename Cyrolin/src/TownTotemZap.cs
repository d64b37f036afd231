/*
 * Describes one totem zap: the totem and town, its origin, and each target's network id and
 * position.
 */
using UnityEngine;

public struct TownTotemZap
{
    public uint Totem;
    public string Town;
    public Vector2 Origin;
    public TownTotemZapTarget[] Targets;
}

public struct TownTotemZapTarget
{
    public uint NetId;
    public Vector2 Position;
}
