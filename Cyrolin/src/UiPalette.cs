using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The UI colour palette. Its tokens ("--ui-accent", "--ui-danger", ...) are
// USS custom properties that the UiPalette sheet defines per preset class;
// screens attach their roots and read the resolved colours from elements.
public static class UiPalette
{
    private const string SheetResource = "UiPalette";
    private const string PresetClassPrefix = "ui-palette-";

    public static readonly string[] PresetNames = { "Default" };

    private static string current = PresetNames[0];
    private static StyleSheet sheet;
    private static bool sheetMissing;
    private static readonly List<WeakReference<VisualElement>> Roots = new List<WeakReference<VisualElement>>();

    // Called from screens when they build. Root may be null.
    public static void Attach(VisualElement root)
    {
        if (root == null) return;
        Track(root);
        ApplyPreset(root);
    }

    // Switches every tracked root to the preset; an unknown name is ignored.
    public static void Apply(string preset)
    {
        if (Array.IndexOf(PresetNames, preset) < 0) return;
        current = preset;
        for (int i = Roots.Count - 1; i >= 0; i--)
        {
            if (!Roots[i].TryGetTarget(out var root))
            {
                Roots.RemoveAt(i);
                continue;
            }
            ApplyPreset(root);
            InventoryPresentation.RefreshPaletteBindings(root);
        }
    }

    // The token's resolved colour on the element; false while its styles are unresolved.
    public static bool TryGet(VisualElement element, string token, out Color color) =>
        TryGet(element, new CustomStyleProperty<Color>(token), out color);

    public static bool TryGet(VisualElement element, CustomStyleProperty<Color> property, out Color color)
    {
        color = default;
        return element != null && element.customStyle.TryGetValue(property, out color);
    }

    private static void ApplyPreset(VisualElement root)
    {
        var style = Sheet();
        if (style != null && !root.styleSheets.Contains(style)) root.styleSheets.Add(style);
        foreach (string name in PresetNames)
            root.EnableInClassList(PresetClassPrefix + name.ToLowerInvariant(), name == current);
    }

    private static void Track(VisualElement root)
    {
        for (int i = Roots.Count - 1; i >= 0; i--)
        {
            if (!Roots[i].TryGetTarget(out var existing)) { Roots.RemoveAt(i); continue; }
            if (existing == root) return;
        }
        Roots.Add(new WeakReference<VisualElement>(root));
    }

    private static StyleSheet Sheet()
    {
        if (sheet != null || sheetMissing) return sheet;
        sheet = Resources.Load<StyleSheet>(SheetResource);
        if (sheet == null)
        {
            sheetMissing = true;
            Debug.LogWarning("[WARNING][UiPalette] " + SheetResource + ".uss is missing; palette colours come only from the screens' own sheets.");
        }
        return sheet;
    }
}
