// Stands in for Mirror's Channels: the transport channel ids.
namespace Mirror
{
    public static class Channels
    {
        public const int Reliable = 0;
        public const int Unreliable = 1;
    }
}
