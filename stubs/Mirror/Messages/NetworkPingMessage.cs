// Stands in for Mirror's NetworkPingMessage: the client's time probe.
namespace Mirror
{
    public struct NetworkPingMessage : NetworkMessage
    {
        public double localTime;
        public double predictedTimeAdjusted;
    }
}
