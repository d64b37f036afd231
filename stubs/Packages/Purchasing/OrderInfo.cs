// Stand-in for Unity IAP's order details (UnityEngine.Purchasing): the store's transaction id of an order.
namespace UnityEngine.Purchasing
{
    public class OrderInfo
    {
        internal OrderInfo(string transactionId) => TransactionID = transactionId;

        public string TransactionID { get; }
    }
}
