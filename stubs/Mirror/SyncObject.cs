// Stands in for Mirror's SyncObject: a collection whose contents travel with its component's state.
namespace Mirror
{
    public abstract class SyncObject
    {
        /// <summary>Writes the whole contents.</summary>
        internal abstract void SerializeAll(NetworkWriter writer);

        /// <summary>Replaces the contents with what was written, telling listeners about each change.</summary>
        internal abstract void DeserializeAll(NetworkReader reader);
    }
}
