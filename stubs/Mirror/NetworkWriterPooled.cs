// Stands in for Mirror's NetworkWriterPooled: a writer from the pool, given back by Dispose.
using System;

namespace Mirror
{
    public sealed class NetworkWriterPooled : NetworkWriter, IDisposable
    {
        public void Dispose() => NetworkWriterPool.Return(this);
    }
}
