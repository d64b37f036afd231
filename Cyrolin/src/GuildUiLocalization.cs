/*
 * Localizes guild UI text. A label is bound to a function that produces its text; if an ancestor
 * element has a registered LocalizedVisualTree, that scope takes over the binding, and otherwise
 * the text is set once. Weak tables hold the scopes and bindings so they do not keep elements
 * alive. Localize returns the caller's fallback when a key is missing or the lookup throws.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Assets.SimpleLocalization;
using UnityEngine.UIElements;

public static class GuildUiLocalization
{
    private static readonly ConditionalWeakTable<VisualElement, LocalizedVisualTree> Scopes = new ConditionalWeakTable<VisualElement, LocalizedVisualTree>();
    private static readonly ConditionalWeakTable<TextElement, TextBinding> Bindings = new ConditionalWeakTable<TextElement, TextBinding>();
    private sealed class TextBinding { public Func<string> Resolve; }

    /// <summary>
    /// ConditionalWeakTable.Add throws when the key already exists, so the old entry is removed
    /// first and registering again replaces the scope.
    /// </summary>
    public static void RegisterTree(VisualElement root, LocalizedVisualTree scope)
    {
        Scopes.Remove(root);
        Scopes.Add(root, scope);
    }

    /// <summary>
    /// Walks from the label up through its parents, and the nearest registered scope takes the
    /// binding.
    /// </summary>
    private static void Register(TextElement label, Func<string> resolve)
    {
        for (VisualElement current = label; current != null; current = current.parent)
        {
            if (Scopes.TryGetValue(current, out LocalizedVisualTree scope))
            {
                scope.Bind(label, resolve);
                return;
            }
        }
        label.text = resolve();
    }

    public static void Bind(TextElement label, Func<string> resolve)
    {
        if (label == null) return;
        // The attach callback is registered only once per label. Because it reads
        // retained.Resolve, it uses the latest resolver whenever the label is attached again,
        // possibly under a different scope.
        if (!Bindings.TryGetValue(label, out TextBinding binding))
        {
            binding = new TextBinding();
            Bindings.Add(label, binding);
            var retained = binding;
            label.RegisterCallback<AttachToPanelEvent>(_ => Register(label, retained.Resolve));
        }
        binding.Resolve = resolve;
        Register(label, resolve);
    }

    public static void Clear(VisualElement element)
    {
        if (element == null) return;
        for (VisualElement current = element; current != null; current = current.parent)
        {
            if (Scopes.TryGetValue(current, out LocalizedVisualTree scope))
            {
                scope.Unbind(element);
                break;
            }
        }
        // The element is unbound from the nearest scope before its children are removed.
        element.Clear();
    }

    public static Label Label(Func<string> resolve)
    {
        var label = new Label();
        Bind(label, resolve);
        return label;
    }

    public static string Localize(string key, string fallback)
    {
        try
        {
            string text = LocalizationManager.Localize(key);
            // A blank result or one equal to the key is treated as a missing translation.
            return string.IsNullOrWhiteSpace(text) || text == key ? fallback : text;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    public static CultureInfo DateCulture
    {
        get
        {
            // Any language other than these two gets en-US.
            return CultureInfo.GetCultureInfo(LocalizationManager.Language == "Spanish" ? "es-ES"
                : LocalizationManager.Language == "PortugueseBR" ? "pt-BR" : "en-US");
        }
    }

    public static string LocalizeFormat(string key, string fallback, params object[] args)
    {
        return string.Format(Localize(key, fallback), args);
    }

    public static void SetText(TextElement element, string key, string fallback)
    {
        if (element != null)
        {
            Bind(element, () => Localize(key, fallback));
        }
    }

    public static void SetPlaceholder(TextField field, string key, string fallback)
    {
        if (field == null) return;
        field.textEdition.placeholder = Localize(key, fallback);
        field.textEdition.hidePlaceholderOnFocus = true;
    }

    public static string FormatParticipant(string nickname, string guildAcro, string guildName)
    {
        // With nickname "nick", acronym "AB" and name "Alpha", the result is "nick [AB] (Alpha)".
        // If either the acronym or the name is blank, only the nickname is returned, and a null
        // nickname becomes an empty string.
        return string.IsNullOrWhiteSpace(guildAcro) || string.IsNullOrWhiteSpace(guildName) ? (nickname ?? string.Empty) : $"{nickname ?? string.Empty} [{guildAcro}] ({guildName})";
    }
}
