// Stands in for Mirror's TransformSnapshot: one received transform state and when it was sent and received.
using UnityEngine;

namespace Mirror
{
    public struct TransformSnapshot
    {
        public double remoteTime;
        public double localTime;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;

        public TransformSnapshot(double remoteTime, double localTime, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            this.remoteTime = remoteTime;
            this.localTime = localTime;
            this.position = position;
            this.rotation = rotation;
            this.scale = scale;
        }
    }
}
