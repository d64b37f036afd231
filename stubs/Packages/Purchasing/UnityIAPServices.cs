// Stand-in for Unity IAP's UnityEngine.Purchasing.UnityIAPServices: hands out the store controller.
namespace UnityEngine.Purchasing
{
    public static class UnityIAPServices
    {
        public static StoreController StoreController() => new StoreController();
    }
}
