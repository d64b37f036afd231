// Stand-in for UI Toolkit's UnityEngine.UIElements.Column: a column of a MultiColumnListView, with its cells'
// make and bind callbacks.
using System;

namespace UnityEngine.UIElements
{
    public class Column
    {
        public string name { get; set; }
        public string title { get; set; }
        public Length width { get; set; }
        public Length minWidth { get; set; }
        public Length maxWidth { get; set; }
        public bool sortable { get; set; } = true;
        public bool stretchable { get; set; }
        public bool visible { get; set; } = true;
        public Func<VisualElement> makeCell { get; set; }
        public Action<VisualElement, int> bindCell { get; set; }
    }
}
