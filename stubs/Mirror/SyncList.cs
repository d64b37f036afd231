// Stands in for Mirror's SyncList<T>: a list kept by the server whose contents reach the clients;
// Callback tells a client about each element that was added, set or removed.
using System.Collections;
using System.Collections.Generic;

namespace Mirror
{
    public class SyncList<T> : SyncObject, IList<T>, IReadOnlyList<T>
    {
        public enum Operation : byte { OP_ADD, OP_SET, OP_INSERT, OP_REMOVEAT, OP_CLEAR }

        public delegate void SyncListChanged(Operation op, int itemIndex, T oldItem, T newItem);

        public event SyncListChanged Callback;

        readonly List<T> objects = new List<T>();
        readonly IEqualityComparer<T> comparer = EqualityComparer<T>.Default;

        public int Count => objects.Count;
        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => objects[index];
            set
            {
                T old = objects[index];
                if (comparer.Equals(old, value)) return;
                objects[index] = value;
                Callback?.Invoke(Operation.OP_SET, index, old, value);
            }
        }

        public void Add(T item)
        {
            objects.Add(item);
            Callback?.Invoke(Operation.OP_ADD, objects.Count - 1, default, item);
        }

        public void AddRange(IEnumerable<T> range)
        {
            foreach (T item in range) Add(item);
        }

        public void Insert(int index, T item)
        {
            objects.Insert(index, item);
            Callback?.Invoke(Operation.OP_INSERT, index, default, item);
        }

        public void RemoveAt(int index)
        {
            T old = objects[index];
            objects.RemoveAt(index);
            Callback?.Invoke(Operation.OP_REMOVEAT, index, old, default);
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public void Clear()
        {
            objects.Clear();
            Callback?.Invoke(Operation.OP_CLEAR, 0, default, default);
        }

        public bool Contains(T item) => objects.Contains(item);
        public int IndexOf(T item) => objects.IndexOf(item);
        public void CopyTo(T[] array, int index) => objects.CopyTo(array, index);
        public List<T>.Enumerator GetEnumerator() => objects.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => objects.GetEnumerator();

        internal override void SerializeAll(NetworkWriter writer)
        {
            writer.WriteInt(objects.Count);
            foreach (T item in objects) writer.Write(item);
        }

        // Compares with what the list holds: changed elements are set, extra ones added, missing ones removed from the end.
        internal override void DeserializeAll(NetworkReader reader)
        {
            int count = reader.ReadInt();
            for (int i = 0; i < count; i++)
            {
                T item = reader.Read<T>();
                if (i < objects.Count) this[i] = item;
                else Add(item);
            }
            while (objects.Count > count) RemoveAt(objects.Count - 1);
        }
    }
}
