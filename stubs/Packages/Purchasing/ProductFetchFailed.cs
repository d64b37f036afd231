// Stand-in for Unity IAP's UnityEngine.Purchasing.ProductFetchFailed: why the product list could not be fetched.
namespace UnityEngine.Purchasing
{
    public class ProductFetchFailed
    {
        public string FailureReason { get; internal set; }
    }
}
