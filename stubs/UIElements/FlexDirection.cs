// Stand-in for UI Toolkit's UnityEngine.UIElements.FlexDirection: the main axis of a container.
namespace UnityEngine.UIElements
{
    public enum FlexDirection
    {
        Column, ColumnReverse, Row, RowReverse
    }
}
