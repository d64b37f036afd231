/*
 * Contract for a source of map chunks addressed by integer chunk coordinates, with calls to
 * request, check readiness, fetch the layer arrays and release a chunk. ChunkState lists the
 * stages a chunk moves through, from Absent to ReleasePending.
 */
namespace WorldStreaming
{
    public interface IChunkSource
    {
        string[] LayerNames { get; }
        bool Contains(int chunkX, int chunkY);

        void Request(int chunkX, int chunkY);

        bool IsReady(int chunkX, int chunkY);

        void Release(int chunkX, int chunkY);

        int[][] GetLayers(int chunkX, int chunkY);
    }

    /// <summary>Where a chunk sits in the load-Apply-release arc.</summary>
    public enum ChunkState
    {
        Absent,
        Requested,
        Ready,
        Visible,
        Retained,
        ReleasePending
    }
}
