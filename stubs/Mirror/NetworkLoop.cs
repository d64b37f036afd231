// Stands in for Mirror's NetworkLoop: joins the network to the frame loop, receiving at the start
// of each frame and sending at its end; OnLateUpdate runs before the end-of-frame send.
using System;

namespace Mirror
{
    public static class NetworkLoop
    {
        public static Action OnLateUpdate;

        static bool hooked;

        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            StandIn.Loop.EarlyUpdate += NetworkEarlyUpdate;
            StandIn.Loop.PostLateUpdate += NetworkLateUpdate;
        }

        static void NetworkEarlyUpdate()
        {
            NetworkServer.NetworkEarlyUpdate();
            NetworkClient.NetworkEarlyUpdate();
        }

        static void NetworkLateUpdate()
        {
            OnLateUpdate?.Invoke();
            NetworkServer.NetworkLateUpdate();
            NetworkClient.NetworkLateUpdate();
        }
    }
}
