// Stand-in for UI Toolkit's UnityEngine.UIElements.Columns: the columns of a MultiColumnListView.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class Columns : ICollection<Column>
    {
        readonly List<Column> list = new List<Column>();

        public Column this[int index] => list[index];
        public Column this[string name] => list.Find(c => c.name == name);
        public int Count => list.Count;
        public bool IsReadOnly => false;
        public bool reorderable { get; set; }
        public bool resizable { get; set; } = true;
        public bool stretchMode { get; set; }

        public void Add(Column item) => list.Add(item);
        public void Clear() => list.Clear();
        public bool Contains(Column item) => list.Contains(item);
        public void CopyTo(Column[] array, int arrayIndex) => list.CopyTo(array, arrayIndex);
        public bool Remove(Column item) => list.Remove(item);
        public IEnumerator<Column> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
