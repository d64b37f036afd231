// Stand-in for UI Toolkit's UnityEngine.UIElements.UQueryBuilder<T>: a query over an element and everything
// under it, in tree order, by type, name, classes and conditions.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public struct UQueryBuilder<T> : IEquatable<UQueryBuilder<T>> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name;
        readonly List<string> classes;
        readonly List<Func<T, bool>> conditions;

        public UQueryBuilder(VisualElement visualElement) : this(visualElement, null, null, null) { }

        UQueryBuilder(VisualElement root, string name, List<string> classes, List<Func<T, bool>> conditions)
        {
            this.root = root;
            this.name = name;
            this.classes = classes;
            this.conditions = conditions;
        }

        public UQueryBuilder<T> Name(string elementName) =>
            elementName == null ? this : new UQueryBuilder<T>(root, elementName, classes, conditions);

        public UQueryBuilder<T> Class(string classname)
        {
            if (classname == null) return this;
            var list = classes == null ? new List<string>() : new List<string>(classes);
            list.Add(classname);
            return new UQueryBuilder<T>(root, name, list, conditions);
        }

        public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate)
        {
            var list = conditions == null ? new List<Func<T, bool>>() : new List<Func<T, bool>>(conditions);
            list.Add(selectorPredicate);
            return new UQueryBuilder<T>(root, name, classes, list);
        }

        public UQueryState<T> Build() => new UQueryState<T>(Run);

        public T First()
        {
            var found = new List<T>(1);
            if (root != null) Collect(root, found, true);
            return found.Count > 0 ? found[0] : null;
        }

        public T Last()
        {
            var all = Run();
            return all.Count > 0 ? all[all.Count - 1] : null;
        }

        public List<T> ToList() => Run();

        public void ToList(List<T> results) => results.AddRange(Run());

        public void ForEach(Action<T> funcCall)
        {
            foreach (var e in Run()) funcCall(e);
        }

        public void ForEach<T2>(List<T2> result, Func<T, T2> funcCall)
        {
            foreach (var e in Run()) result.Add(funcCall(e));
        }

        List<T> Run()
        {
            var found = new List<T>();
            if (root != null) Collect(root, found, false);
            return found;
        }

        // Pre-order; with firstOnly, stops at the first match (true once found).
        bool Collect(VisualElement e, List<T> found, bool firstOnly)
        {
            if (e is T t && Matches(t))
            {
                found.Add(t);
                if (firstOnly) return true;
            }
            foreach (var child in e.hierarchy.Children())
                if (Collect(child, found, firstOnly)) return true;
            return false;
        }

        bool Matches(T e)
        {
            if (name != null && e.name != name) return false;
            if (classes != null)
                foreach (var c in classes)
                    if (!e.ClassListContains(c)) return false;
            if (conditions != null)
                foreach (var c in conditions)
                    if (!c(e)) return false;
            return true;
        }

        public bool Equals(UQueryBuilder<T> other) => root == other.root && name == other.name && classes == other.classes && conditions == other.conditions;
        public override bool Equals(object obj) => obj is UQueryBuilder<T> other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(root, name, classes, conditions);
    }
}
