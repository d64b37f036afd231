// Stands in for Mirror's NetworkReader: reads values back from a byte segment in the order they were written.
using System;

namespace Mirror
{
    public class NetworkReader
    {
        ArraySegment<byte> data;

        /// <summary>Read position within the segment.</summary>
        public int Position;

        /// <summary>True while the server reads what a client sent: object ids are then looked up among the server's objects.</summary>
        internal bool onServer;

        public NetworkReader(ArraySegment<byte> segment) => SetBuffer(segment);

        public int Remaining => data.Count - Position;

        public int Capacity => data.Count;

        public void SetBuffer(ArraySegment<byte> segment)
        {
            data = segment;
            Position = 0;
            onServer = false;
        }

        internal ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || count > Remaining)
                throw new System.IO.EndOfStreamException($"ReadBytes can't read {count} bytes because it would read past the end of the stream. {this}");
            ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(data.Array, data.Offset + Position, count);
            Position += count;
            return span;
        }

        public ArraySegment<byte> ReadBytesSegment(int count)
        {
            Take(count);
            return new ArraySegment<byte>(data.Array, data.Offset + Position - count, count);
        }

        /// <summary>Reads any type through the reader registered in Reader&lt;T&gt;.</summary>
        public T Read<T>() => Reader<T>.read(this);

        public override string ToString() => $"[{Position}/{Capacity}]";
    }
}
