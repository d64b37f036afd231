// Stands in for Mirror's NotReadyMessage: the server tells a client it no longer receives object updates.
namespace Mirror
{
    public struct NotReadyMessage : NetworkMessage { }
}
