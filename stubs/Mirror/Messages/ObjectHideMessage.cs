// Stands in for Mirror's ObjectHideMessage: the server hides an object from a client.
namespace Mirror
{
    public struct ObjectHideMessage : NetworkMessage
    {
        public uint netId;
    }
}
