// Stand-in for Unity IAP's UnityEngine.Purchasing.CartItem: one product in an order's cart.
namespace UnityEngine.Purchasing
{
    public class CartItem
    {
        internal CartItem(Product product) => Product = product;

        public Product Product { get; }
    }
}
