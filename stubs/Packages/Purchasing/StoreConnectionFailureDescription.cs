// Stand-in for Unity IAP's UnityEngine.Purchasing.StoreConnectionFailureDescription: why the store connection ended.
namespace UnityEngine.Purchasing
{
    public class StoreConnectionFailureDescription
    {
        public string Message { get; internal set; }
    }
}
