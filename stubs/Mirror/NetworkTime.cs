// Stands in for Mirror's NetworkTime: the local clock, the client's estimate of the server's
// clock and the round-trip time, learned from a ping every two seconds.
using System.Diagnostics;

namespace Mirror
{
    public static class NetworkTime
    {
        const double PingInterval = 2;

        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double offset, lastPingTime;
        static bool measured;

        /// <summary>Seconds since the process started.</summary>
        public static double localTime => clock.Elapsed.TotalSeconds;

        /// <summary>The server's time: its own clock on the server, the estimate on a client.</summary>
        public static double time => NetworkServer.active || !NetworkClient.active ? localTime : localTime + offset;

        /// <summary>The server's time when a message sent now arrives there.</summary>
        public static double predictedTime => NetworkServer.active || !NetworkClient.active ? localTime : time + rtt / 2;

        /// <summary>Round-trip time in seconds, smoothed.</summary>
        public static double rtt { get; private set; }

        public static void ResetStatics()
        {
            offset = 0;
            rtt = 0;
            lastPingTime = double.MinValue;
            measured = false;
        }

        internal static void UpdateClient()
        {
            if (localTime - lastPingTime < PingInterval) return;
            lastPingTime = localTime;
            NetworkClient.Send(new NetworkPingMessage
            {
                localTime = localTime,
                predictedTimeAdjusted = localTime + offset
            }, Channels.Unreliable);
        }

        // The error was measured when the ping arrived, half a round trip after it left.
        internal static void OnPong(NetworkPongMessage message)
        {
            double sample = localTime - message.localTime;
            rtt = measured ? rtt + (sample - rtt) * 0.25 : sample;
            offset += message.predictionErrorUnadjusted - sample / 2;
            measured = true;
        }
    }
}
