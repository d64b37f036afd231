// Stand-in for Unity IAP's UnityEngine.Purchasing.StoreController: a store on this machine that takes no payment. It
// connects, lists the products asked for (without prices), and answers every purchase as not paid, unless a test
// has marked that product paid (SetPaidForTest): that purchase becomes a pending order until the game confirms it.
// Purchase results come on the next frame, as a store's answer comes later.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.Purchasing
{
    public class StoreController
    {
        static readonly List<string> s_PaidForTest = new List<string>();

        ConnectionState m_State = ConnectionState.Disconnected;
        readonly List<Product> m_Products = new List<Product>();
        readonly List<PendingOrder> m_Pending = new List<PendingOrder>();

        public event Action<StoreConnectionFailureDescription> OnStoreDisconnected;
        public event Action<List<Product>> OnProductsFetched;
        public event Action<ProductFetchFailed> OnProductsFetchFailed;
        public event Action<Orders> OnPurchasesFetched;
        public event Action<PurchasesFetchFailureDescription> OnPurchasesFetchFailed;
        public event Action<PendingOrder> OnPurchasePending;
        public event Action<FailedOrder> OnPurchaseFailed;
        public event Action<DeferredOrder> OnPurchaseDeferred;
        public event Action<Order> OnPurchaseConfirmed;

        internal StoreController() { }

        // Marks the next purchase of the product paid. Only the tests can call it.
        internal static void SetPaidForTest(string productId) => s_PaidForTest.Add(productId);

        // This store is no Google Play store.
        public IGooglePlayStoreExtendedService GooglePlayStoreExtendedService => null;

        // Pending orders reach the game only through OnPurchasesFetched here, whatever the setting.
        public void ProcessPendingOrdersOnPurchasesFetched(bool shouldProcess) { }

        public ConnectionState GetConnectionState() => m_State;

        public Task Connect()
        {
            m_State = ConnectionState.Connected;
            return Task.CompletedTask;
        }

        public void FetchProducts(List<ProductDefinition> products)
        {
            foreach (ProductDefinition definition in products)
                if (m_Products.Find(p => p.definition.id == definition.id) == null)
                    m_Products.Add(new Product(definition, new ProductMetadata { localizedTitle = definition.id }, true));
            OnProductsFetched?.Invoke(new List<Product>(m_Products));
        }

        public IReadOnlyList<Product> GetProducts() => m_Products.AsReadOnly();

        public void FetchPurchases() => OnPurchasesFetched?.Invoke(new Orders(m_Pending.ToArray()));

        public void PurchaseProduct(Product product)
        {
            var cart = new Cart(product);
            bool paid = s_PaidForTest.Remove(product.definition.id);
            StandIn.Later.Run(() =>
            {
                if (!paid)
                {
                    OnPurchaseFailed?.Invoke(new FailedOrder(cart, new OrderInfo(null), PurchaseFailureReason.PaymentDeclined, "Not paid"));
                    return;
                }
                var order = new PendingOrder(cart, new OrderInfo(Guid.NewGuid().ToString("N")));
                m_Pending.Add(order);
                OnPurchasePending?.Invoke(order);
            });
        }

        public void ConfirmPurchase(PendingOrder order)
        {
            if (!m_Pending.Remove(order)) return;
            OnPurchaseConfirmed?.Invoke(new ConfirmedOrder(order.CartOrdered, order.Info));
        }
    }
}
