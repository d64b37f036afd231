/*
 * Keeps localized text and tooltips on UI Toolkit elements current by attaching resolver functions
 * to elements and grouping them under scopes keyed by a root element. Set, Tooltip and Bind store
 * resolvers in a per-element Binding and write the current value at once. Register then hands each
 * text resolver to the nearest scope's LocalizedVisualTree and each tooltip resolver to that
 * scope's Tips map. Initialize creates the scope and registers every element already in the tree;
 * elements bound earlier or attached later register when they attach to a panel. Both weak tables
 * leave their keys free to be collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Assets.SimpleLocalization;
using UnityEngine.UIElements;

/// <summary>Resolved Unity-locale captions for the collection popup and channel panes.</summary>
public static class CollectionText
{
    /// <summary>
    /// Holds the latest resolvers for one element; either one may be null.
    /// </summary>
    private sealed class Binding
    {
        public Func<string> Text;
        public Func<string> Tooltip;

        public Binding(VisualElement element)
        {
            // Registers again each time the element joins a panel, so a binding made before any
            // scope existed is picked up once one does.
            element.RegisterCallback<AttachToPanelEvent>(evt =>
            {
                if (evt.target == element) Register(element);
            });
        }
    }

    private sealed class Scope : IDisposable
    {
        public readonly LocalizedVisualTree Tree;
        public readonly Dictionary<VisualElement, Func<string>> Tips =
            new Dictionary<VisualElement, Func<string>>();

        public Scope(VisualElement root, Action afterRefresh)
        {
            Tree = new LocalizedVisualTree(root, () =>
            {
                // The key list is copied first because the loop can remove entries while
                // iterating. Elements no longer under root are dropped instead of being refreshed.
                foreach (var element in new List<VisualElement>(Tips.Keys))
                {
                    if (element == root || root.Contains(element))
                        element.tooltip = Tips[element]();
                    else
                        Tips.Remove(element);
                }
                afterRefresh?.Invoke();
            });
        }

        public void Dispose()
        {
            Tree.Dispose();
            Tips.Clear();
        }

        public void Unbind(VisualElement subtree)
        {
            Tree.Unbind(subtree);
            foreach (var element in new List<VisualElement>(Tips.Keys))
            {
                if (element == subtree || subtree.Contains(element))
                    Tips.Remove(element);
            }
        }
    }

    private static readonly ConditionalWeakTable<VisualElement, Binding> Bindings =
        new ConditionalWeakTable<VisualElement, Binding>();
    private static readonly ConditionalWeakTable<VisualElement, Scope> Scopes =
        new ConditionalWeakTable<VisualElement, Scope>();

    public static string Localize(string key, string fallback) =>
        ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);

    public static string Format(string key, string fallback, params object[] args) =>
        string.Format(Localize(key, fallback), args);

    public static void Initialize(VisualElement root, Action afterRefresh = null)
    {
        if (root == null) return;
        // GetValue creates a scope only when the root has none, so calling Initialize again keeps
        // the first afterRefresh callback.
        Scopes.GetValue(root, value => new Scope(value, afterRefresh));
        foreach (var element in root.Query<VisualElement>().ToList()) Register(element);
    }

    /// <summary>Disposes the previous root's scope when a different root replaces it,
    /// and returns the new root.</summary>
    public static VisualElement Retain(VisualElement previous, VisualElement next)
    {
        if (previous != next) Dispose(previous);
        return next;
    }

    public static void Dispose(VisualElement root)
    {
        // An unknown or null root makes this a no-op.
        if (root == null || !Scopes.TryGetValue(root, out var scope)) return;
        scope.Dispose();
        Scopes.Remove(root);
    }

    public static void Refresh(VisualElement root) =>
        Find(root)?.Tree.Refresh();

    /// <summary>Discards one subtree's bindings; the rest of the scope's bindings
    /// remain attached.</summary>
    public static void Unbind(VisualElement subtree)
    {
        if (subtree != null) Find(subtree)?.Unbind(subtree);
    }

    public static Label Label(Func<string> resolve)
    {
        var label = new Label();
        Set(label, resolve);
        return label;
    }

    public static void Set(TextElement label, Func<string> resolve)
    {
        if (label == null) return;
        // Assigning Text replaces any earlier resolver on the same element, so the most recent
        // call wins.
        Bindings.GetValue(label, value => new Binding(value)).Text = resolve;
        label.text = resolve();
        Register(label);
    }

    public static void Tooltip(VisualElement element, Func<string> resolve)
    {
        if (element == null) return;
        Bindings.GetValue(element, value => new Binding(value)).Tooltip = resolve;
        element.tooltip = resolve();
        Register(element);
    }

    /// <summary>Binds a fixed UXML caption to the shared LocalizedVisualTree.
    /// An absent name is skipped; an absent translation keeps the supplied fallback.</summary>
    public static void Bind(VisualElement root, string name, string key, string fallback)
    {
        Set(root.Q<TextElement>(name), () => Localize(key, fallback));
    }

    /// <summary>The nearest scope at or above the element.</summary>
    private static Scope Find(VisualElement element)
    {
        // Walks up through the parents, so the innermost scope wins over any outer one.
        for (var current = element; current != null; current = current.parent)
            if (Scopes.TryGetValue(current, out var scope)) return scope;
        return null;
    }

    private static void Register(VisualElement element)
    {
        var scope = Find(element);
        // Without a scope, the binding waits until Initialize runs or the element attaches to a
        // panel.
        if (scope == null || !Bindings.TryGetValue(element, out var binding)) return;
        if (element is TextElement text && binding.Text != null)
            scope.Tree.Bind(text, binding.Text);
        // Tips is keyed by element, so registering the element again overwrites its tooltip entry
        // instead of adding a second one.
        if (binding.Tooltip != null) scope.Tips[element] = binding.Tooltip;
    }
}
