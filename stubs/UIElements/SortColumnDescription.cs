// Stand-in for UI Toolkit's UnityEngine.UIElements.SortColumnDescription: a column sorted in one direction.
namespace UnityEngine.UIElements
{
    public class SortColumnDescription
    {
        public SortColumnDescription() { }

        public SortColumnDescription(string columnName, SortDirection direction)
        {
            this.columnName = columnName;
            this.direction = direction;
        }

        public string columnName { get; set; }
        public SortDirection direction { get; set; }
        public Column column { get; internal set; }
    }
}
