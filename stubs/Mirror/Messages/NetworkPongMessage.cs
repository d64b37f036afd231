// Stands in for Mirror's NetworkPongMessage: the server's answer to a ping, echoing the client's time.
namespace Mirror
{
    public struct NetworkPongMessage : NetworkMessage
    {
        public double localTime;
        public double predictionErrorUnadjusted;
        public double predictionErrorAdjusted;
    }
}
