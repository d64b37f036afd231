// Stands in for Mirror's ObjectDestroyMessage: the server removes an object from a client.
namespace Mirror
{
    public struct ObjectDestroyMessage : NetworkMessage
    {
        public uint netId;
    }
}
