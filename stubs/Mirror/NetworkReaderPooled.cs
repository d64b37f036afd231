// Stands in for Mirror's NetworkReaderPooled: a reader from the pool, given back by Dispose.
using System;

namespace Mirror
{
    public sealed class NetworkReaderPooled : NetworkReader, IDisposable
    {
        internal NetworkReaderPooled(ArraySegment<byte> segment) : base(segment) { }

        public void Dispose() => NetworkReaderPool.Return(this);
    }
}
