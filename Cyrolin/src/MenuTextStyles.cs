/*
 * Rescales text in two UI systems by UiScale.TextFactor. TextMesh Pro text is caught through its
 * text-changed event; each text's base sizes and the sizes last written are kept, so a later
 * change from elsewhere becomes the new base instead of being scaled again. For UI Toolkit, Attach
 * marks a root and switches on one size class, and on small phones one floor class, across its
 * subtree, while SetFontSize and SetCappedFontSize store an inline size written as the scaled
 * value or the floor, whichever is larger. Refresh and RefreshScale run all of this again after
 * the scale changes. Weak tables and weak references let destroyed text and elements drop out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

public static class MenuTextStyles
{
    public const float Body = 20f;

    public static void SkipPhoneFloor(VisualElement element)
    {
        // ConditionalWeakTable.Add throws on a key already present, so the lookup comes first; a
        // registered element gets a floor of 0.
        if (element != null && !OwnFloor.TryGetValue(element, out _)) OwnFloor.Add(element, null);
    }

    public static void KeepAuthoredSize(TMP_Text text)
    {
        if (text != null && !AuthoredSize.TryGetValue(text, out _)) AuthoredSize.Add(text, null);
    }

    // Resources.FindObjectsOfTypeAll returns assets too, so parentless prefab TMP is skipped.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void InitializeTmp()
    {
        // A repeated initializer must not add the same method delegate twice.
        TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(ApplyTmp);
        TMPro_EventManager.TEXT_CHANGED_EVENT.Add(ApplyTmp);
    }
    static void ApplyTmp(Object changed)
    {
        if (!(changed is TMP_Text text) || text == null || !text.gameObject.scene.IsValid()) return;
        // Text that keeps its authored size is left alone.
        if (AuthoredSize.TryGetValue(text, out _)) return;
        // On first sight the current sizes count as both base and applied, so they are not taken
        // as outside edits.
        if (!TmpFonts.TryGetValue(text, out var font))
        {
            font = new TmpFont {
                Size = text.fontSize, Min = text.fontSizeMin, Max = text.fontSizeMax,
                AppliedSize = text.fontSize, AppliedMin = text.fontSizeMin,
                AppliedMax = text.fontSizeMax
            };
            TmpFonts.Add(text, font);
        }
        // Applying blocks a nested call for the same text while the writes below run.
        if (font.Applying) return;
        font.Applying = true;
        try
        {
            // A value that differs from what was last applied came from elsewhere and becomes the
            // new base; with auto-sizing the size is not a base, so it is ignored.
            if (!text.enableAutoSizing && text.fontSize != font.AppliedSize) font.Size = text.fontSize;
            if (text.fontSizeMin != font.AppliedMin) font.Min = text.fontSizeMin;
            if (text.fontSizeMax != font.AppliedMax) font.Max = text.fontSizeMax;
            // Base 20 with factor 1.2 writes 24; the next event sees 24 equal to AppliedSize,
            // keeps base 20 and does not grow to 28.8.
            float factor = UiScale.TextFactor;
            font.AppliedSize = font.Size * factor;
            font.AppliedMin = font.Min * factor;
            font.AppliedMax = font.Max * factor;
            // Nothing is written when every value already matches.
            if (!(!text.enableAutoSizing && text.fontSize != font.AppliedSize ||
                    text.fontSizeMin != font.AppliedMin || text.fontSizeMax != font.AppliedMax)) return;
            if (!text.enableAutoSizing) text.fontSize = font.AppliedSize;
            text.fontSizeMin = font.AppliedMin;
            text.fontSizeMax = font.AppliedMax;
            if (text.isActiveAndEnabled) text.ForceMeshUpdate();
        }
        finally { font.Applying = false; }
    }

    public static void Attach(VisualElement element)
    {
        if (element == null) return;
        while (element.parent != null && element.parent != element.panel?.visualTree) element = element.parent;
        PanelWindowSizing.AttachHeaderIdentities(element);
        UiPalette.Attach(element);
        // The class also marks the root as tracked, so it enters Roots once; ApplyClass still runs
        // on every call.
        if (!element.ClassListContains("ll-text-sizing"))
        {
            element.AddToClassList("ll-text-sizing");
            Roots.Add(new WeakReference<VisualElement>(element));
        }
        ApplyClass(element);
    }

    public static void SetFontSize(VisualElement element, float value, float min = 0)
    {
        if (element == null) return;
        StoreFontSize(element, value, min, 0);
        Apply(element);
    }

    // MaxFactor caps how far the text scale can grow this element.
    public static void SetCappedFontSize(VisualElement element, float value, float maxFactor, float min = 0)
    {
        if (element == null) return;
        StoreFontSize(element, value, min, maxFactor);
        Apply(element);
    }

    /// <summary>
    /// Only the first call for an element registers the weak entry, the list entry and the attach
    /// callback; later calls just replace the values.
    /// </summary>
    static FontSize StoreFontSize(VisualElement element, float value, float min, float maxFactor)
    {
        if (!Fonts.TryGetValue(element, out var font))
        {
            font = new FontSize();
            Fonts.Add(element, font);
            InlineFonts.Add(new WeakReference<VisualElement>(element));
            // The floor depends on the panel, so the size is written again when the element joins
            // one.
            element.RegisterCallback<AttachToPanelEvent>(OnAttach);
        }
        font.Value = value;
        font.Min = min;
        font.MaxFactor = maxFactor;
        return font;
    }

    static void Apply(VisualElement element)
    {
        if (Fonts.TryGetValue(element, out var font))
            element.style.fontSize = Mathf.Max(Scaled(font), Floor(element));
    }

    static float Scaled(FontSize font)
    {
        float factor = UiScale.TextFactor;
        // A maxFactor of 0 means no cap: value 20, factor 1.4 and maxFactor 1.2 give 24, and a min
        // of 22 leaves 24.
        if (font.MaxFactor > 0) factor = Mathf.Min(factor, font.MaxFactor);
        return Mathf.Max(font.Min, font.Value * factor);
    }

    public static void Refresh()
    {
        // Scenes can load after this class's static initializer without another assembly reload.
        InitializeTmp();
        // Assets come back too, and ApplyTmp skips them.
        foreach (var text in Resources.FindObjectsOfTypeAll<TMP_Text>()) ApplyTmp(text);
        RefreshScale();
        SmallDialogStyle.RefreshOpen();
    }

    // The text floor, only on a small phone panel.
    public static int FloorUnits(float panelScale)
    {
        if (!SmallDialogStyle.IsSmallPhone(panelScale)) return 0;
        // The clamp keeps the result within 17 to 32, the range that has generated floor classes.
        return Mathf.Clamp((int)SmallDialogStyle.TextFloor(panelScale), FloorMin, FloorMax);
    }

    static float PanelScale(VisualElement element)
    {
        if (element.panel == null) return UiScale.PanelScale(Screen.width);
        return element.panel.scaledPixelsPerPoint;
    }

    // An element without a panel keeps its own size.
    static float Floor(VisualElement element)
    {
        // An element opted out through SkipPhoneFloor keeps no floor either.
        if (element.panel == null || OwnFloor.TryGetValue(element, out _)) return 0;
        int units = FloorUnits(PanelScale(element));
        if (units == 0) return 0;
        // The floor applies only if the element or an ancestor carries the phone floor class.
        for (var current = element; current != null; current = current.parent)
            if (current.ClassListContains(PhoneFloorClass)) return units;
        return 0;
    }

    /// <summary>
    /// True when the element or an ancestor has any floor unit class switched on.
    /// </summary>
    public static bool PhoneFloorOn(VisualElement element)
    {
        for (var current = element; current != null; current = current.parent)
            for (int i = 0; i < FloorClasses.Length; i++)
                if (current.ClassListContains(FloorClasses[i])) return true;
        return false;
    }

    static string[] BuildFloorClasses()
    {
        // Sixteen names, ll-text-floor-17 through ll-text-floor-32.
        var classes = new string[FloorMax - FloorMin + 1];
        for (int i = FloorMin; i <= FloorMax; i++) classes[i - FloorMin] = "ll-text-floor-" + i;
        return classes;
    }

    // Only the selected size class stays on: selectors compare by equal specificity,
    // so the last unit in the sheet would otherwise win.
    static void ApplyClass(VisualElement root)
    {
        // A factor of 1.1 selects unit 22; size classes exist only for units 18 to 28, so a factor
        // outside 0.9 to 1.4 switches none on.
        int selected = Mathf.RoundToInt(UiScale.TextFactor / 0.05f);
        int floor = FloorUnits(PanelScale(root));
        ApplyScope(root, selected, floor, false);
    }

    // Classes are set only on sized menus, floored elements and templates; the walk
    // still goes on into every child.
    static void ApplyScope(VisualElement root, int selected, int floor, bool floorOn)
    {
        bool floorHere = root.ClassListContains(PhoneFloorClass);
        // floorOn passes down from an ancestor with the phone floor class to later sized elements.
        floorOn |= floorHere;
        if (floorHere || root is TemplateContainer ||
            root.styleSheets.count > 0 || root.ClassListContains("ll-text-sizing"))
        {
            for (int unit = 18; unit <= 28; unit++)
                root.EnableInClassList("ll-text-size-" + unit, unit == selected);
            for (int unit = FloorMin; unit <= FloorMax; unit++)
                root.EnableInClassList("ll-text-floor-" + unit, floorOn && unit == floor);
        }
        // hierarchy also reaches children outside an element's content container.
        for (int i = 0; i < root.hierarchy.childCount; i++)
            ApplyScope(root.hierarchy[i], selected, floor, floorOn);
    }

    public static void RefreshScale()
    {
        ForEachAlive(Roots, ApplyClass);
        ForEachAlive(InlineFonts, Apply);
    }

    static void ForEachAlive(List<WeakReference<VisualElement>> elements, System.Action<VisualElement> apply)
    {
        // Walking backwards lets dead references be removed without skipping the next entry.
        for (int i = elements.Count - 1; i >= 0; i--)
        {
            if (elements[i].TryGetTarget(out var element)) apply(element);
            else elements.RemoveAt(i);
        }
    }

    static readonly ConditionalWeakTable<VisualElement, FontSize> Fonts =
        new ConditionalWeakTable<VisualElement, FontSize>();
    /// <summary>
    /// Holds the same elements as Fonts for RefreshScale to walk.
    /// </summary>
    static readonly List<WeakReference<VisualElement>> InlineFonts =
        new List<WeakReference<VisualElement>>();
    static readonly List<WeakReference<VisualElement>> Roots =
        new List<WeakReference<VisualElement>>();
    static readonly ConditionalWeakTable<TMP_Text, TmpFont> TmpFonts =
        new ConditionalWeakTable<TMP_Text, TmpFont>();
    static readonly ConditionalWeakTable<TMP_Text, object> AuthoredSize =
        new ConditionalWeakTable<TMP_Text, object>();
    // Elements that opt out of the phone floor.
    static readonly ConditionalWeakTable<VisualElement, object> OwnFloor =
        new ConditionalWeakTable<VisualElement, object>();
    /// <summary>
    /// One shared callback; the element comes from currentTarget.
    /// </summary>
    static readonly EventCallback<AttachToPanelEvent> OnAttach =
        _ => Apply((VisualElement)_.currentTarget);
    static readonly string[] FloorClasses = BuildFloorClasses();

    public const int FloorMin = 17, FloorMax = 32;
    public const string PhoneFloorClass = "ll-phone-floor";

    sealed class FontSize
    {
        public float Value, Min, MaxFactor;
    }
    sealed class TmpFont
    {
        public float Size, Min, Max;
        /// <summary>
        /// The sizes last written, compared on the next event to spot outside changes.
        /// </summary>
        public float AppliedSize, AppliedMin, AppliedMax;
        public bool Applying;
    }
}
