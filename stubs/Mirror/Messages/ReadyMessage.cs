// Stands in for Mirror's ReadyMessage: the client tells the server it is ready to receive spawned objects.
namespace Mirror
{
    public struct ReadyMessage : NetworkMessage { }
}
