// Stand-in for UI Toolkit's UnityEngine.UIElements.ListView: a list view of rows made by makeItem.
using System;
using System.Collections;

namespace UnityEngine.UIElements
{
    public class ListView : BaseListView
    {
        public ListView() { }

        public ListView(IList itemsSource, float itemHeight = -1f, Func<VisualElement> makeItem = null, Action<VisualElement, int> bindItem = null)
        {
            if (itemHeight > 0) fixedItemHeight = itemHeight;
            this.makeItem = makeItem;
            this.bindItem = bindItem;
            this.itemsSource = itemsSource;
        }
    }
}
