/*
 * Mirror network message saying a travel portal is gone.
 */
using Mirror;

public struct PortalTravelRemoveMessage : NetworkMessage
{
    public uint portalId;
}
