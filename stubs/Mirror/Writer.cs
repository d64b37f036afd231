// Stands in for Mirror's Writer<T>: the slot holding the write function of one type, filled by the
// generated code at startup; a type nobody registered gets a plain one made from its shape.
using System;

namespace Mirror
{
    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;

        static Writer() => write = AutoSerializer.MakeWriter<T>();
    }
}
