// Stands in for Mirror's ChangeOwnerMessage: the server tells a client whether it owns an object.
namespace Mirror
{
    public struct ChangeOwnerMessage : NetworkMessage
    {
        public uint netId;
        public bool isOwner;
        public bool isLocalPlayer;
    }
}
