using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

//App window opacity. One registry applies the stored step to every tracked
//window root, so an open screen follows the setting as soon as it changes.
//The value is read with PlayerPrefs.GetInt('ui.popup.backdrop').
public static class PopupBackdropSkin
{
    // Index 3 is the shipped 66%.
    private const int DefaultStep = 3;

    // A stored 1 is the legacy Clear value; it maps to the lowest step.
    // Discrete values, so no epsilon band is needed.
    private const int LegacyClear = 1;

    public const string PreferenceKey = "ui.popup.backdrop";
    private const string CustomClass = "ll-adjustable-window";
    private const string SheetResource = "PopupBackdropsClear";

    /// <summary>
    /// Prefs store the percentage itself, not the step index; a step is a position in this array.
    /// </summary>
    private static readonly int[] Percentages = { 20, 45, 60, 66, 72, 85, 94 };

    /// <summary>
    /// Produces names such as "ll-window-opacity-66", in the same order as Percentages, so step i
    /// enables class i.
    /// </summary>
    private static readonly string[] StepClasses =
        System.Array.ConvertAll<int, string>(
            Percentages,
            percent => "ll-window-opacity-" + percent
        );

    private static StyleSheet sheet;
    private static bool sheetMissing;

    public static int LastStep => Percentages.Length - 1;
    // The lowest and highest opacity a step can give.
    public static int MinPercent => Percentages[0];
    public static int MaxPercent => Percentages[LastStep];
    /// <summary>
    /// Step must be 0 to LastStep; any other value throws.
    /// </summary>
    public static int PercentAt(int step) => Percentages[step];

    // Read one key; anything unusable is DefaultStep.
    public static int CurrentStep
    {
        get
        {
            // A missing key reads as 0, which matches no percentage, so it falls back to
            // DefaultStep (66%).
            var stored = PlayerPrefs.GetInt(PreferenceKey);
            // Checked before the lookup because 1 is not one of the percentages.
            if (stored == LegacyClear) return 0;
            int index = System.Array.IndexOf(Percentages, stored);
            return index < 0 ? DefaultStep : index;
        }
    }

    // Stores a supported percentage that differs from the current one and
    // refreshes every tracked root; any other value is ignored.
    public static void SetOpacity(int percent)
    {
        // With no stored key the current value is 66, so SetOpacity(66) is ignored and the key
        // stays unset; it still reads as 66.
        if (percent == PercentAt(CurrentStep) || System.Array.IndexOf(Percentages, percent) < 0)
            return;
        PlayerPrefs.SetInt(PreferenceKey, percent);
        PlayerPrefs.Save();
        Refresh();
    }

    public static void ResetToDefaults()
    {
        // With the key removed, CurrentStep falls back to DefaultStep.
        PlayerPrefs.DeleteKey(PreferenceKey);
        PlayerPrefs.Save();
        Refresh();
    }

    // Called from screens when they build. Root may be null.
    //
    // Tracks the root and sets the window's stable class and one mutually
    // exclusive numeric class.
    public static void Apply(VisualElement root)
    {
        if (root == null) return;
        Track(root);
        ApplyChoice(root, CurrentStep);
    }

    private static void ApplyChoice(VisualElement root, int step)
    {
        var style = Sheet();
        // Without the sheet, classes are left untouched, but the root stays tracked.
        if (style == null) return;
        // Repeated Apply and Refresh calls must not stack the same sheet.
        if (!root.styleSheets.Contains(style)) root.styleSheets.Add(style);
        root.AddToClassList(CustomClass);
        for (int i = 0; i < StepClasses.Length; i++)
            root.EnableInClassList(StepClasses[i], i == step);
    }

    // Re-applies to every tracked root (e.g. an open Options window) and
    // prunes roots that were collected.
    public static void Refresh()
    {
        int step = CurrentStep; // total read: unusable values are DefaultStep
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = Roots.Count - 1; i >= 0; i--)
        {
            if (!Roots[i].TryGetTarget(out var root))
            {
                Roots.RemoveAt(i);
                continue;
            }
            ApplyChoice(root, step);
        }
    }

    private static void Track(VisualElement root)
    {
        for (int i = Roots.Count - 1; i >= 0; i--)
        {
            if (!Roots[i].TryGetTarget(out var existing)) { Roots.RemoveAt(i); continue; }
            // A root that is already tracked is not added twice.
            if (existing == root) return;
        }
        // Weak references let closed screens be collected without an explicit untrack.
        Roots.Add(new WeakReference<VisualElement>(root));
    }

    private static StyleSheet Sheet()
    {
        // sheetMissing caches the failure, so Resources.Load is not retried on every apply.
        if (sheet != null || sheetMissing) return sheet;
        sheet = Resources.Load<StyleSheet>(SheetResource);
        if (sheet == null)
        {
            sheetMissing = true;
            // A missing stylesheet is a broken install, not a player choice:
            // log once, not per open.
            Debug.LogWarning(
                "[WARNING][PopupBackdropSkin] " + SheetResource +
                ".uss is missing; the window opacity setting does nothing."
            );
        }
        return sheet;
    }

    private static readonly List<WeakReference<VisualElement>> Roots = new List<WeakReference<VisualElement>>();
}
