// Stands in for Mirror's NetworkBehaviourSyncVar: a reference to a component of a spawned object, by netId and component index.
namespace Mirror
{
    public struct NetworkBehaviourSyncVar
    {
        public uint netId;
        public byte componentIndex;

        public NetworkBehaviourSyncVar(uint netId, int componentIndex)
        {
            this.netId = netId;
            this.componentIndex = (byte)componentIndex;
        }
    }
}
