// Stand-in for Unity IAP's cart of an order (UnityEngine.Purchasing): the products ordered.
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public class Cart
    {
        readonly List<CartItem> m_Items = new List<CartItem>();

        internal Cart(Product product) => m_Items.Add(new CartItem(product));

        public IReadOnlyList<CartItem> Items() => m_Items;
    }
}
