// Stand-in for UI Toolkit's UnityEngine.UIElements.VisualElementStyleSheetSet: the style sheets attached to an element.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public struct VisualElementStyleSheetSet
    {
        readonly VisualElement owner;

        internal VisualElementStyleSheetSet(VisualElement element) { owner = element; }

        List<StyleSheet> list => owner.sheetList ??= new List<StyleSheet>();

        public int count => list.Count;
        public StyleSheet this[int index] => list[index];

        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null || list.Contains(styleSheet)) return;
            list.Add(styleSheet);
            StyleSheetRules.version++;
        }

        public bool Remove(StyleSheet styleSheet)
        {
            StyleSheetRules.version++;
            return list.Remove(styleSheet);
        }

        public void Clear()
        {
            list.Clear();
            StyleSheetRules.version++;
        }

        public bool Contains(StyleSheet styleSheet) => list.Contains(styleSheet);
    }
}
