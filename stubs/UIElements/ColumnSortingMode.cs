// Stand-in for UI Toolkit's UnityEngine.UIElements.ColumnSortingMode: how a multi-column view sorts.
namespace UnityEngine.UIElements
{
    public enum ColumnSortingMode
    {
        None, Default, Custom
    }
}
