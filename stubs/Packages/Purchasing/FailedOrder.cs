// Stand-in for Unity IAP's UnityEngine.Purchasing.FailedOrder: an order that did not go through, and why.
namespace UnityEngine.Purchasing
{
    public class FailedOrder : Order
    {
        internal FailedOrder(Cart cart, OrderInfo info, PurchaseFailureReason reason, string details) : base(cart, info)
        {
            FailureReason = reason;
            Details = details;
        }

        public PurchaseFailureReason FailureReason { get; }
        public string Details { get; }
    }
}
