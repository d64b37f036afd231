// Stands in for Mirror's Compression: variable-length unsigned integers (7 bits a byte, high bit = more follows).
namespace Mirror
{
    public static class Compression
    {
        public static void CompressVarUInt(NetworkWriter writer, ulong value)
        {
            while (value >= 0x80)
            {
                writer.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            writer.WriteByte((byte)value);
        }

        public static ulong DecompressVarUInt(NetworkReader reader)
        {
            ulong value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = reader.ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80) return value;
            }
        }
    }
}
