// Stand-in for UI Toolkit's UnityEngine.UIElements.UQueryState<T>: a built query that runs again each time it is used.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public struct UQueryState<T> : IEnumerable<T> where T : VisualElement
    {
        readonly Func<List<T>> run;

        internal UQueryState(Func<List<T>> run) { this.run = run; }

        public T First()
        {
            var all = run();
            return all.Count > 0 ? all[0] : null;
        }

        public List<T> ToList() => run();
        public void ToList(List<T> results) => results.AddRange(run());

        public void ForEach(Action<T> funcCall)
        {
            foreach (var e in run()) funcCall(e);
        }

        public IEnumerator<T> GetEnumerator() => run().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
