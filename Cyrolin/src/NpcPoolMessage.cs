/*
 * Mirror network message: an NPC leaves a ground pool of a radius for some seconds.
 */
using Mirror;
using UnityEngine;

public struct NpcPoolMessage : NetworkMessage
{
    public uint caster;
    public byte kind;
    public Vector2 at;
    public float radius;
    public float seconds;
}
