// Stands in for Mirror's CommandMessage: a Command from a client: which object, which component, which method, and its arguments.
using System;

namespace Mirror
{
    public struct CommandMessage : NetworkMessage
    {
        public uint netId;
        public byte componentIndex;
        public ushort functionHash;
        public ArraySegment<byte> payload;
    }
}
