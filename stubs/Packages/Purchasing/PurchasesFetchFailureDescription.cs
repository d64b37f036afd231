// Stand-in for Unity IAP's UnityEngine.Purchasing.PurchasesFetchFailureDescription: why the orders could not be fetched.
namespace UnityEngine.Purchasing
{
    public class PurchasesFetchFailureDescription
    {
        public string FailureReason { get; internal set; }
        public string Message { get; internal set; }
    }
}
