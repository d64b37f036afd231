// Stand-in for UI Toolkit's UnityEngine.UIElements.MultiColumnListView: a list view with a header of column
// titles and one cell per column in each row; pressing a sortable title sorts by that column.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public class MultiColumnListView : BaseListView
    {
        readonly VisualElement header;
        readonly List<SortColumnDescription> sorted = new List<SortColumnDescription>();

        public MultiColumnListView() : this(new Columns()) { }

        public MultiColumnListView(Columns columns)
        {
            this.columns = columns ?? new Columns();
            header = new VisualElement { name = "unity-multi-column-header", isPart = true };
            header.AddToClassList("unity-multi-column-header");
            header.style.flexDirection = FlexDirection.Row;
            hierarchy.Insert(0, header);
        }

        public Columns columns { get; }
        public ColumnSortingMode sortingMode { get; set; }
        public IEnumerable<SortColumnDescription> sortedColumns => sorted;

        public event Action columnSortingChanged;

        internal override void Prepare() => BuildHeader();

        internal override VisualElement MakeRow()
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            foreach (var column in columns.Where(c => c.visible))
            {
                var cell = column.makeCell?.Invoke() ?? new Label();
                cell.AddToClassList("unity-multi-column-view__cell");
                if (column.width.value > 0) cell.style.width = column.width;
                if (column.stretchable) cell.style.flexGrow = 1;
                row.Add(cell);
            }
            return row;
        }

        internal override void BindRow(VisualElement row, int index)
        {
            int i = 0;
            foreach (var column in columns.Where(c => c.visible))
            {
                if (i < row.childCount) column.bindCell?.Invoke(row[i], index);
                i++;
            }
        }

        void BuildHeader()
        {
            if (header.hierarchy.childCount == columns.Count(c => c.visible)) return;
            header.hierarchy.Clear();
            foreach (var column in columns.Where(c => c.visible))
            {
                var title = new Label(column.title) { name = column.name };
                title.AddToClassList("unity-multi-column-header__column");
                if (column.width.value > 0) title.style.width = column.width;
                if (column.stretchable) title.style.flexGrow = 1;
                title.AddManipulator(new Clickable(() => SortBy(column)));
                header.hierarchy.Add(title);
            }
        }

        /// <summary>
        /// A press keeps a single sort description, flips between ascending and descending on
        /// repeated presses, and raises columnSortingChanged. This stub never reorders the rows in
        /// any sorting mode, whereas UI Toolkit's default mode sorts them with the column's
        /// comparison.
        /// </summary>
        void SortBy(Column column)
        {
            if (sortingMode == ColumnSortingMode.None || !column.sortable) return;
            var current = sorted.FirstOrDefault(s => s.columnName == column.name);
            var direction = current != null && current.direction == SortDirection.Ascending ? SortDirection.Descending : SortDirection.Ascending;
            sorted.Clear();
            sorted.Add(new SortColumnDescription(column.name, direction) { column = column });
            columnSortingChanged?.Invoke();
        }
    }
}
