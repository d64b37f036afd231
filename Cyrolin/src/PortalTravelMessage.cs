/*
 * Mirror network message announcing a travel portal a player opened.
 */
using Mirror;
using UnityEngine;

public struct PortalTravelMessage : NetworkMessage
{
    public uint portalId;
    public string ownerAccount;
    public uint ownerNetId;
    public Vector3 position;
    public int skinId;
    public bool isReturn;
    public double expiresAt;
}
