/*
 * Mirror network message for one event of a boss fight: an ability of kind kind, with the points
 * and targets it covers.
 */
using Mirror;
using UnityEngine;

public struct BossFightMessage : NetworkMessage
{
    public uint boss;
    public byte kind;
    public byte ability;
    public Vector2[] points;
    public uint[] targets;
    public float seconds;
    public byte row;
    public string key;
}
