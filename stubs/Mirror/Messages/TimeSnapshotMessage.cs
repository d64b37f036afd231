// Stands in for Mirror's TimeSnapshotMessage: a time stamp ahead of a batch (empty).
namespace Mirror
{
    public struct TimeSnapshotMessage : NetworkMessage { }
}
