// Stands in for Mirror's NetworkWriter: a growing byte buffer that values are written into, little-endian.
using System;

namespace Mirror
{
    public class NetworkWriter
    {
        internal byte[] buffer = new byte[1500];

        /// <summary>Number of bytes written so far.</summary>
        public int Position;

        public void Reset() => Position = 0;

        internal Span<byte> Take(int count)
        {
            if (Position + count > buffer.Length)
                Array.Resize(ref buffer, Math.Max(buffer.Length * 2, Position + count));
            Span<byte> span = new Span<byte>(buffer, Position, count);
            Position += count;
            return span;
        }

        public void WriteBytes(byte[] data, int offset, int count) =>
            new ReadOnlySpan<byte>(data, offset, count).CopyTo(Take(count));

        public ArraySegment<byte> ToArraySegment() => new ArraySegment<byte>(buffer, 0, Position);

        public byte[] ToArray() => ToArraySegment().ToArray();

        /// <summary>Writes any type through the writer registered in Writer&lt;T&gt;.</summary>
        public void Write<T>(T value) => Writer<T>.write(this, value);
    }
}
