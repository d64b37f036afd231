// Stands in for Mirror's NetworkWriterPool: reuses writers so each send does not allocate a buffer.
using System.Collections.Generic;

namespace Mirror
{
    public static class NetworkWriterPool
    {
        static readonly Stack<NetworkWriterPooled> pool = new Stack<NetworkWriterPooled>();

        public static NetworkWriterPooled Get()
        {
            lock (pool)
            {
                NetworkWriterPooled writer = pool.Count > 0 ? pool.Pop() : new NetworkWriterPooled();
                writer.Reset();
                return writer;
            }
        }

        public static void Return(NetworkWriterPooled writer)
        {
            lock (pool) pool.Push(writer);
        }
    }
}
