// Stands in for Mirror's SpawnMessage: the server creates an object on a client, with its whole state in payload.
using System;
using UnityEngine;

namespace Mirror
{
    public struct SpawnMessage : NetworkMessage
    {
        public uint netId;
        public bool isLocalPlayer;
        public bool isOwner;
        public ulong sceneId;
        public uint assetId;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
        public ArraySegment<byte> payload;
    }
}
