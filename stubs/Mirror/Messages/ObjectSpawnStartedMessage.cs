// Stands in for Mirror's ObjectSpawnStartedMessage: the server begins sending the objects a new ready client sees.
namespace Mirror
{
    public struct ObjectSpawnStartedMessage : NetworkMessage { }
}
