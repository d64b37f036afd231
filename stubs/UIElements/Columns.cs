// Stand-in for UI Toolkit's UnityEngine.UIElements.Columns: the columns of a MultiColumnListView.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class Columns : IEnumerable<Column>
    {
        readonly List<Column> list = new List<Column>();

        public Column this[int index] => list[index];
        public Column this[string name] => list.Find(c => c.name == name);
        public int Count => list.Count;

        public void Add(Column item) => list.Add(item);
        public IEnumerator<Column> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
