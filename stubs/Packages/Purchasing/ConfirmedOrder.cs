// Stand-in for Unity IAP's UnityEngine.Purchasing.ConfirmedOrder: a paid order the game confirmed as delivered.
namespace UnityEngine.Purchasing
{
    public class ConfirmedOrder : Order
    {
        internal ConfirmedOrder(Cart cart, OrderInfo info) : base(cart, info) { }
    }
}
