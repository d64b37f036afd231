/*
 * Mirror network message: an NPC starts casting an ability from one point toward another.
 */
using Mirror;
using UnityEngine;

public struct NpcCastMessage : NetworkMessage
{
    public uint caster;
    public byte ability;
    public byte kind;
    public Vector2 from;
    public Vector2 to;
    public uint ally;
}
