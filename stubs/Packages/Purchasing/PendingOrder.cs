// Stand-in for Unity IAP's UnityEngine.Purchasing.PendingOrder: a paid order the game has not confirmed yet.
namespace UnityEngine.Purchasing
{
    public class PendingOrder : Order
    {
        internal PendingOrder(Cart cart, OrderInfo info) : base(cart, info) { }
    }
}
