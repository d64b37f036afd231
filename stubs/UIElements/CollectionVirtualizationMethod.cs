// Stand-in for UI Toolkit's UnityEngine.UIElements.CollectionVirtualizationMethod: how a collection view sizes its rows.
namespace UnityEngine.UIElements
{
    public enum CollectionVirtualizationMethod
    {
        FixedHeight, DynamicHeight
    }
}
