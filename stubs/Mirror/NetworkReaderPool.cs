// Stands in for Mirror's NetworkReaderPool: reuses readers over received segments.
using System;
using System.Collections.Generic;

namespace Mirror
{
    /// <summary>
    /// Locks and starts empty, unlike Mirror's pool, which neither locks nor is prewarmed.
    /// </summary>
    public static class NetworkReaderPool
    {
        static readonly Stack<NetworkReaderPooled> pool = new Stack<NetworkReaderPooled>();

        public static NetworkReaderPooled Get(ArraySegment<byte> segment)
        {
            lock (pool)
            {
                if (pool.Count == 0) return new NetworkReaderPooled(segment);
                NetworkReaderPooled reader = pool.Pop();
                reader.SetBuffer(segment);
                return reader;
            }
        }

        public static void Return(NetworkReaderPooled reader)
        {
            lock (pool) pool.Push(reader);
        }
    }
}
