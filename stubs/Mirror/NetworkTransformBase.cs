// Stands in for Mirror's NetworkTransformBase: keeps an object's transform the same on the server
// and the clients. The owning client decides it: it sends its position, rotation and scale when
// they changed, every sendIntervalMultiplier send intervals; the server takes them and passes them
// on to the other clients, which keep the recent ones in clientSnapshots and move the object.
using System;
using System.Collections.Generic;
using Mirror.RemoteCalls;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkTransformBase : NetworkBehaviour
    {
        const int SnapshotsKept = 16;
        const string CmdTeleportName = "System.Void Mirror.NetworkTransformBase::CmdTeleport(UnityEngine.Vector3)";
        const string RpcTeleportName = "System.Void Mirror.NetworkTransformBase::RpcTeleport(UnityEngine.Vector3)";

        /// <summary>Called instead of moving the owner's transform when the server moves it; null moves it directly.</summary>
        public static Action<NetworkBehaviour, Transform, Vector3> OwnerPositionReset;

        /// <summary>The transform to keep in step; this object's own when not set.</summary>
        public Transform target;

        public uint sendIntervalMultiplier = 1;

        /// <summary>Whether other clients show the object one more send interval late.</summary>
        public bool timelineOffset;

        /// <summary>On a client that does not own the object: the latest states received, by the server's send time.</summary>
        public readonly SortedList<double, TransformSnapshot> clientSnapshots = new SortedList<double, TransformSnapshot>();

        [NonSerialized] Vector3 sentPosition, sentScale;
        [NonSerialized] Quaternion sentRotation;
        [NonSerialized] bool sentOnce;

        static NetworkTransformBase()
        {
            RemoteProcedureCalls.RegisterCommand(typeof(NetworkTransformBase), CmdTeleportName,
                (obj, reader, sender) => ((NetworkTransformBase)obj).OnTeleport(reader.ReadVector3()), true);
            RemoteProcedureCalls.RegisterRpc(typeof(NetworkTransformBase), RpcTeleportName,
                (obj, reader, sender) => ((NetworkTransformBase)obj).RpcTeleport(reader.ReadVector3()));
        }

        Transform Target => target != null ? target : transform;

        internal override bool ClientAuthority => true;

        /// <summary>True on the client that owns the object, which decides its transform.</summary>
        public bool authority => isClient && isOwned;

        /// <summary>Whether the transform moved since its state was last sent.</summary>
        public bool IsDirty()
        {
            Transform t = Target;
            return !sentOnce || t.localPosition != sentPosition || t.localRotation != sentRotation || t.localScale != sentScale;
        }

        /// <summary>True when host is the owned object and hero its own transform.</summary>
        public static bool IsOwnedHeroRoot(NetworkBehaviour host, Transform hero) =>
            host != null && host.isOwned && hero != null && hero == host.transform;

        public override void OnSerialize(NetworkWriter writer, bool initialState)
        {
            Transform t = Target;
            writer.WriteVector3(t.localPosition);
            writer.WriteQuaternion(t.localRotation);
            writer.WriteVector3(t.localScale);
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            Vector3 position = reader.ReadVector3();
            Quaternion rotation = reader.ReadQuaternion();
            Vector3 scale = reader.ReadVector3();
            if (isClient && !isServer)
            {
                double now = NetworkTime.time;
                while (clientSnapshots.ContainsKey(now)) now += 1e-6;
                clientSnapshots.Add(now, new TransformSnapshot(now, NetworkTime.localTime, position, rotation, scale));
                while (clientSnapshots.Count > SnapshotsKept) clientSnapshots.RemoveAt(0);
            }
            Transform t = Target;
            t.localPosition = position;
            t.localRotation = rotation;
            t.localScale = scale;
        }

        // Counts send intervals; the state goes out when the count reaches the multiplier and the transform moved.
        internal override bool ClientStateDue()
        {
            if (!authority || !SendIntervalElapsed()) return false;
            if (!IsDirty()) return false;
            Transform t = Target;
            sentPosition = t.localPosition;
            sentRotation = t.localRotation;
            sentScale = t.localScale;
            sentOnce = true;
            return true;
        }

        internal abstract bool SendIntervalElapsed();

        /// <summary>Asks the server to move the owned object to destination.</summary>
        [Command]
        public void CmdTeleport(Vector3 destination)
        {
            NetworkWriterPooled writer = NetworkWriterPool.Get();
            writer.WriteVector3(destination);
            SendCommandInternal(CmdTeleportName, CmdTeleportName.GetStableHashCode(), writer, Channels.Reliable, true);
            NetworkWriterPool.Return(writer);
        }

        // On the server: move, then tell every client.
        void OnTeleport(Vector3 destination)
        {
            Target.position = destination;
            NetworkWriterPooled writer = NetworkWriterPool.Get();
            writer.WriteVector3(destination);
            SendRPCInternal(RpcTeleportName, RpcTeleportName.GetStableHashCode(), writer, Channels.Reliable, true);
            NetworkWriterPool.Return(writer);
        }

        [ClientRpc]
        void RpcTeleport(Vector3 destination)
        {
            clientSnapshots.Clear();
            if (isOwned && OwnerPositionReset != null) OwnerPositionReset(this, Target, destination);
            else Target.position = destination;
            sentOnce = false;
        }
    }
}
