/*
 * Mirror network message for one event of the cemetery boss fight.
 */
using Mirror;
using UnityEngine;

public struct CemeteryBossMessage : NetworkMessage
{
    public uint boss;
    public byte kind;
    public Vector2[] points;
    public uint[] eaten;
    public float seconds;
}
