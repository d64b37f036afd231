// Part of the UI Toolkit stand-in (UnityEngine.UIElements): an element's computed style: the rules of the
// style sheets on it and its ancestors that match it, in specificity order, then its inline style.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    internal static class StyleSheetRules
    {
        // Bumped by every change that can change a computed style (classes, names, tree, sheets, inline values).
        internal static int version;

        static readonly System.Reflection.PropertyInfo[] keywords =
            StyleText.properties.Select(p => p.PropertyType.GetProperty("keyword")).ToArray();

        public static IStyle Compute(VisualElement e, InlineStyle inline)
        {
            if (e.styleVersion == version) return e.styleCache;
            e.styleVersion = version;
            bool anySheet = false;
            for (var a = e; a != null && !anySheet; a = a.parent)
                anySheet = a.sheetList != null && a.sheetList.Count > 0;
            if (!anySheet)
            {
                e.customProperties = null;
                return e.styleCache = inline;
            }

            // Sheets nearer the element win over those of its ancestors at equal specificity.
            var matched = new List<(int specificity, int depth, int order, StyleSheet.Rule rule)>();
            int depth = 0;
            for (var a = e; a != null; a = a.parent, depth++)
            {
                if (a.sheetList == null) continue;
                foreach (var sheet in a.sheetList)
                    foreach (var rule in sheet.rules)
                    {
                        int best = -1;
                        foreach (var selector in rule.selectors)
                            if (selector.specificity > best && selector.Matches(e)) best = selector.specificity;
                        if (best >= 0) matched.Add((best, -depth, rule.order, rule));
                    }
            }
            var merged = new InlineStyle { quiet = true };
            Dictionary<string, string> custom = null;
            foreach (var m in matched.OrderBy(m => m.specificity).ThenBy(m => m.depth).ThenBy(m => m.order))
                foreach (var d in m.rule.declarations)
                {
                    if (d.Key.StartsWith("--")) (custom ??= new Dictionary<string, string>())[d.Key] = d.Value;
                    else StyleText.Apply(merged, d.Key, d.Value);
                }
            for (int i = 0; i < StyleText.properties.Length; i++)
            {
                var v = StyleText.properties[i].GetValue(inline);
                if ((StyleKeyword)keywords[i].GetValue(v) != StyleKeyword.Null) StyleText.properties[i].SetValue(merged, v);
            }
            e.customProperties = custom;
            return e.styleCache = merged;
        }
    }
}
