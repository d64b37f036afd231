// Stand-in for Unity IAP's UnityEngine.Purchasing.PurchaseFailureReason: why a purchase did not go through.
namespace UnityEngine.Purchasing
{
    public enum PurchaseFailureReason
    {
        UserCancelled,
        PaymentDeclined,
    }
}
