// Part of the UI Toolkit stand-in (UnityEngine.UIElements): one USS selector (type, #name, .class and a few
// pseudo-classes, joined by descendant or child combinators) and its matching.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// The :root, :disabled, :enabled, :focus and :checked pseudo-classes match from element state,
    /// but every other pseudo-class, :hover and :active included, never matches here. Unity's USS
    /// matches :hover and :active while the pointer is over or pressing the element.
    /// </summary>
    internal sealed class StyleSelector
    {
        sealed class Part
        {
            public string type;
            public string id;
            public List<string> classes = new List<string>();
            public List<string> pseudo = new List<string>();
            public bool child; // joined to the part before it by '>'
        }

        readonly List<Part> parts = new List<Part>();
        public int specificity;

        public static StyleSelector Parse(string text)
        {
            var selector = new StyleSelector();
            bool child = false;
            foreach (var token in Regex.Split(text.Trim().Replace(">", " > "), @"\s+"))
            {
                if (token.Length == 0) continue;
                if (token == ">") { child = true; continue; }
                var part = new Part { child = child };
                child = false;
                foreach (Match m in Regex.Matches(token, @"([.#:]?)([\w-]+|\*)"))
                {
                    string kind = m.Groups[1].Value, value = m.Groups[2].Value;
                    if (kind == ".") { part.classes.Add(value); selector.specificity += 10; }
                    else if (kind == "#") { part.id = value; selector.specificity += 100; }
                    else if (kind == ":") { part.pseudo.Add(value); selector.specificity += 10; }
                    else if (value != "*") { part.type = value; selector.specificity += 1; }
                }
                selector.parts.Add(part);
            }
            return selector.parts.Count > 0 ? selector : null;
        }

        public bool Matches(VisualElement e) => Matches(e, parts.Count - 1);

        bool Matches(VisualElement e, int index)
        {
            if (!MatchesPart(e, parts[index])) return false;
            if (index == 0) return true;
            if (parts[index].child) return e.parent != null && Matches(e.parent, index - 1);
            for (var a = e.parent; a != null; a = a.parent)
                if (Matches(a, index - 1)) return true;
            return false;
        }

        static bool MatchesPart(VisualElement e, Part p)
        {
            if (p.type != null && e.GetType().Name != p.type) return false;
            if (p.id != null && e.name != p.id) return false;
            foreach (var c in p.classes)
                if (!e.ClassListContains(c)) return false;
            foreach (var s in p.pseudo)
            {
                bool ok = s switch
                {
                    "root" => e.parent == null,
                    "disabled" => !e.enabledInHierarchy,
                    "enabled" => e.enabledInHierarchy,
                    "focus" => e.focusController?.focusedElement == e,
                    "checked" => e is INotifyValueChanged<bool> b && b.value,
                    _ => false, // hover, active: there is no pointer resting on an element
                };
                if (!ok) return false;
            }
            return true;
        }
    }
}
