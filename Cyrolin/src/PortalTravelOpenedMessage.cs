/*
 * Mirror network message saying a travel portal is open.
 */
using Mirror;

public struct PortalTravelOpenedMessage : NetworkMessage
{
    public uint portalId;
}
