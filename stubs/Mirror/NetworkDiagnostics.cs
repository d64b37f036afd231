// Stands in for Mirror's NetworkDiagnostics: tells listeners about each message sent.
using System;

namespace Mirror
{
    public static class NetworkDiagnostics
    {
        public readonly struct MessageInfo
        {
            public readonly NetworkMessage message;
            public readonly int channel;
            public readonly int bytes;
            public readonly int count;

            internal MessageInfo(NetworkMessage message, int channel, int bytes, int count)
            {
                this.message = message;
                this.channel = channel;
                this.bytes = bytes;
                this.count = count;
            }
        }

        /// <summary>
        /// Only sent messages are reported in this stub. Mirror also raises InMessageEvent for
        /// received ones.
        /// </summary>
        public static event Action<MessageInfo> OutMessageEvent;

        internal static void OnSend<T>(T message, int channel, int bytes, int count) where T : struct, NetworkMessage =>
            OutMessageEvent?.Invoke(new MessageInfo(message, channel, bytes, count));
    }
}
