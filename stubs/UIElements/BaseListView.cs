// Stand-in for UI Toolkit's UnityEngine.UIElements.BaseListView: a list of rows in a scroll view, one row per
// item of itemsSource, made by makeItem and filled by bindItem.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class BaseListView : BindableElement
    {
        public static readonly string ussClassName = "unity-list-view";

        readonly List<VisualElement> rows = new List<VisualElement>();
        IList source;

        protected BaseListView()
        {
            AddToClassList("unity-collection-view");
            AddToClassList(ussClassName);
            scrollView = new ScrollView { isPart = true };
            scrollView.style.flexGrow = 1;
            hierarchy.Add(scrollView);
            focusable = true;
        }

        internal ScrollView scrollView { get; }

        public IList itemsSource
        {
            get => source;
            set
            {
                source = value;
                Rebuild();
            }
        }

        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public Action<VisualElement, int> unbindItem { get; set; }
        public float fixedItemHeight { get; set; } = 22f;
        public CollectionVirtualizationMethod virtualizationMethod { get; set; }
        /// <summary>
        /// selectionType and reorderable are only stored. Nothing in this stub selects or reorders
        /// rows, which Unity's list view does.
        /// </summary>
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        public bool reorderable { get; set; }

        // Makes every row again.
        public void Rebuild()
        {
            for (int i = 0; i < rows.Count; i++)
            {
                unbindItem?.Invoke(rows[i], i);
            }
            rows.Clear();
            scrollView.Clear();
            Prepare();
            if (source == null) return;
            // Every item gets its own row here. Unity's list view makes only enough rows to fill
            // the visible area and rebinds them as it scrolls.
            for (int i = 0; i < source.Count; i++)
            {
                var row = MakeRow();
                if (row == null) continue;
                row.AddToClassList("unity-collection-view__item");
                row.AddToClassList(ussClassName + "__item");
                if (virtualizationMethod == CollectionVirtualizationMethod.FixedHeight) row.style.height = fixedItemHeight;
                rows.Add(row);
                scrollView.Add(row);
                BindRow(row, i);
            }
        }

        // Binds every row again to its item.
        public void RefreshItems()
        {
            if (source == null || rows.Count != source.Count)
            {
                Rebuild();
                return;
            }
            for (int i = 0; i < rows.Count; i++)
            {
                unbindItem?.Invoke(rows[i], i);
                BindRow(rows[i], i);
            }
        }

        public void ScrollToItem(int index)
        {
            if (rows.Count == 0) return;
            scrollView.ScrollTo(rows[index < 0 ? rows.Count - 1 : Math.Min(index, rows.Count - 1)]);
        }

        internal virtual void Prepare() { }
        internal virtual VisualElement MakeRow() => makeItem?.Invoke();
        internal virtual void BindRow(VisualElement row, int index) => bindItem?.Invoke(row, index);
    }
}
