// Stand-in for UI Toolkit's UnityEngine.UIElements.SortDirection: the order of a sorted column.
namespace UnityEngine.UIElements
{
    public enum SortDirection
    {
        Ascending, Descending
    }
}
