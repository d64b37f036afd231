/*
 * Mirror network message: an NPC cast already under way, with the seconds it has left.
 */
using Mirror;
using UnityEngine;

public struct NpcCastLateMessage : NetworkMessage
{
    public uint caster;
    public byte ability;
    public Vector2 from;
    public Vector2 to;
    public uint ally;
    public float seconds;
}
