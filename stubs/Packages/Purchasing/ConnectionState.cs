// Stand-in for Unity IAP's UnityEngine.Purchasing.ConnectionState: whether the store is connected.
namespace UnityEngine.Purchasing
{
    public enum ConnectionState
    {
        Disconnected,
        Connected,
    }
}
