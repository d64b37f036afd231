// Stands in for Mirror's EntityStateMessage: changed component state of one object; payload is a mask of the components, then each one's state.
using System;

namespace Mirror
{
    public struct EntityStateMessage : NetworkMessage
    {
        public uint netId;
        public ArraySegment<byte> payload;
    }
}
