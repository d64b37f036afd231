// Stands in for Mirror's Extensions: the stable string hash that names remote calls and messages
// (FNV-1a over the low byte of each character, the same on every machine and run); the weaver compiles this file too.
namespace Mirror
{
    public static class Extensions
    {
        public static int GetStableHashCode(this string text)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in text)
                {
                    hash ^= (byte)c;
                    hash *= 16777619;
                }
                return (int)hash;
            }
        }
    }
}
