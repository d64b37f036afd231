// Stands in for Mirror's NetworkMessages: a message travels as its id (a hash of the type's full
// name) followed by its fields through Writer<T>.
using System;

namespace Mirror
{
    public static class NetworkMessages
    {
        public const int IdSize = sizeof(ushort);

        // Room kept in a batch for each message's size prefix.
        internal const int SizePrefix = 5;

        public static ushort GetId<T>() where T : struct, NetworkMessage => Id<T>.value;

        static class Id<T>
        {
            public static readonly ushort value = (ushort)typeof(T).FullName.GetStableHashCode();
        }

        public static void Pack<T>(T message, NetworkWriter writer) where T : struct, NetworkMessage
        {
            writer.WriteUShort(GetId<T>());
            writer.Write(message);
        }

        /// <summary>The largest message (id and fields) that fits the active transport's channel.</summary>
        public static int MaxMessageSize(int channelId) =>
            Transport.active.GetMaxPacketSize(channelId) - SizePrefix;

        internal static bool UnpackId(NetworkReader reader, out ushort id)
        {
            id = 0;
            if (reader.Remaining < IdSize) return false;
            id = reader.ReadUShort();
            return true;
        }
    }
}
