// Stand-in for Unity IAP's UnityEngine.Purchasing.Order: a purchase of a cart, in one of its states.
namespace UnityEngine.Purchasing
{
    public abstract class Order
    {
        protected Order(Cart cart, OrderInfo info)
        {
            CartOrdered = cart;
            Info = info;
        }

        public Cart CartOrdered { get; }
        public OrderInfo Info { get; }
    }
}
