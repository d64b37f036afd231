// Stand-in for Unity IAP's UnityEngine.Purchasing.Orders: the store's orders of the player, as fetched.
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public class Orders
    {
        internal Orders(IReadOnlyList<PendingOrder> pendingOrders) => PendingOrders = pendingOrders;

        public IReadOnlyList<PendingOrder> PendingOrders { get; }
    }
}
