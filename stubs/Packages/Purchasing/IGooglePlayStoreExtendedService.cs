// Stand-in for Unity IAP's UnityEngine.Purchasing.IGooglePlayStoreExtendedService: Google Play's own store settings.
namespace UnityEngine.Purchasing
{
    public interface IGooglePlayStoreExtendedService
    {
        void SetObfuscatedAccountId(string accountId);
        void SetObfuscatedProfileId(string profileId);
    }
}
