using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.UIElements;

namespace Assets.SimpleLocalization
{
    /// <summary>
    /// Keeps the texts of one UI tree in the current language. Each bound element gets its text
    /// from its resolver now and again on every language change, after which the tree's own
    /// refresh runs. Dispose stops following the language.
    /// </summary>
    public sealed class LocalizedVisualTree : IDisposable
    {
        private readonly Action refresh;
        private readonly Dictionary<TextElement, Func<string>> bindings = new Dictionary<TextElement, Func<string>>();
        private readonly List<TextElement> pending = new List<TextElement>();
        private bool disposed;

        public LocalizedVisualTree(VisualElement root, Action refresh = null)
        {
            this.refresh = refresh;
            LocalizationManager.LocalizationChanged += Refresh;
        }

        public void Bind(TextElement element, Func<string> resolve)
        {
            if (element == null || resolve == null) return;
            bindings[element] = resolve;
            element.text = resolve();
        }

        /// <summary>The key's text, or the fallback when the key has none, formatted with args.</summary>
        public void Bind(TextElement element, string key, string fallback, params object[] args)
        {
            Bind(element, () => Text(key, fallback, args));
        }

        /// <summary>Forgets the bindings of the element and everything under it.</summary>
        public void Unbind(VisualElement element)
        {
            if (element == null) return;
            pending.Clear();
            foreach (TextElement bound in bindings.Keys)
                if (Within(bound, element)) pending.Add(bound);
            foreach (TextElement bound in pending) bindings.Remove(bound);
        }

        /// <summary>Sets the texts under the element again.</summary>
        public void Rebind(VisualElement element)
        {
            if (element == null) return;
            pending.Clear();
            foreach (TextElement bound in bindings.Keys)
                if (Within(bound, element)) pending.Add(bound);
            Apply(pending);
        }

        public void Refresh()
        {
            if (disposed) return;
            pending.Clear();
            pending.AddRange(bindings.Keys);
            Apply(pending);
            refresh?.Invoke();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            LocalizationManager.LocalizationChanged -= Refresh;
            bindings.Clear();
        }

        private void Apply(List<TextElement> elements)
        {
            // A resolver may bind more elements, so the list is a copy.
            foreach (TextElement element in elements.ToArray())
                if (bindings.TryGetValue(element, out Func<string> resolve))
                    element.text = resolve();
        }

        private static bool Within(VisualElement element, VisualElement ancestor)
        {
            for (VisualElement current = element; current != null; current = current.parent)
                if (current == ancestor) return true;
            return false;
        }

        private static string Text(string key, string fallback, object[] args)
        {
            string text = LocalizationManager.TryLocalize(key, out string localized) ? localized : fallback;
            if (args == null || args.Length == 0) return text;
            try
            {
                return string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }
    }
}
