// Stand-in for Unity IAP's UnityEngine.Purchasing.DeferredOrder: an order whose payment waits for approval.
namespace UnityEngine.Purchasing
{
    public class DeferredOrder : Order
    {
        internal DeferredOrder(Cart cart, OrderInfo info) : base(cart, info) { }
    }
}
