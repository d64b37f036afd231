// Stands in for Mirror's ObjectSpawnFinishedMessage: the server has sent every object a new ready client sees.
namespace Mirror
{
    public struct ObjectSpawnFinishedMessage : NetworkMessage { }
}
