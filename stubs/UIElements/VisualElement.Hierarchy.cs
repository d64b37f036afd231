// Stand-in for UI Toolkit's UnityEngine.UIElements.VisualElement.Hierarchy: an element's own children,
// not those of its content container.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial class VisualElement
    {
        public struct Hierarchy
        {
            readonly VisualElement owner;

            internal Hierarchy(VisualElement element) { owner = element; }

            public VisualElement parent => owner.parent;
            public int childCount => owner.ownChildren.Count;
            public VisualElement this[int key] => owner.ownChildren[key];

            public void Add(VisualElement child) => owner.HierarchyInsert(owner.ownChildren.Count, child);
            public void Insert(int index, VisualElement child) => owner.HierarchyInsert(index, child);
            public void Remove(VisualElement child) => owner.HierarchyRemove(child);
            public void RemoveAt(int index) => owner.HierarchyRemove(owner.ownChildren[index]);
            public void Clear() => owner.HierarchyClear();
            public int IndexOf(VisualElement element) => owner.ownChildren.IndexOf(element);
            public VisualElement ElementAt(int index) => owner.ownChildren[index];
            public IEnumerable<VisualElement> Children() => owner.ownChildren.ToArray();
        }
    }
}
