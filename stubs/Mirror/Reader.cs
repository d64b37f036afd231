// Stands in for Mirror's Reader<T>: the slot holding the read function of one type, filled by the
// generated code at startup; a type nobody registered gets a plain one made from its shape.
using System;

namespace Mirror
{
    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;

        static Reader() => read = AutoSerializer.MakeReader<T>();
    }
}
