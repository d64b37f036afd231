// Stands in for Mirror's RpcMessage: a ClientRpc or TargetRpc from the server: which object, which component, which method, and its arguments.
using System;

namespace Mirror
{
    public struct RpcMessage : NetworkMessage
    {
        public uint netId;
        public byte componentIndex;
        public ushort functionHash;
        public ArraySegment<byte> payload;
    }
}
