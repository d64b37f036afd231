/*
 * Mirror network message carrying town portal map names and positions as two arrays.
 */
using Mirror;
using UnityEngine;

public struct TownMapPortalsMessage : NetworkMessage
{
    public string[] maps;
    public Vector3[] positions;
}
