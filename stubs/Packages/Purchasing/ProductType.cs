// Stand-in for Unity IAP's UnityEngine.Purchasing.ProductType: how a product is bought (a consumable can be bought again).
namespace UnityEngine.Purchasing
{
    public enum ProductType
    {
        Consumable,
    }
}
