// Stands in for Mirror's AddPlayerMessage: the client asks the server for its player object.
namespace Mirror
{
    public struct AddPlayerMessage : NetworkMessage { }
}
