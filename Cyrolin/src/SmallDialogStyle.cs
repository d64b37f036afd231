/*
 * Raises text size and button minimum size in UI Toolkit dialogs shown on a phone whose panel
 * scale is below 1, and puts them back later. Apply tags the root with the scope class and stores
 * the scale. It also registers a geometry callback once and lists the root so RefreshOpen can
 * re-run the floors. Weak tables keyed by element remember each inline style before it was changed
 * and the value written. Clear restores only values that still equal what was written, so edits
 * made by other code are kept. Apply calls Clear whenever the scale no longer counts as a small
 * phone.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public static class SmallDialogStyle
{
    /// <summary>
    /// Target size on screen. TextFloor divides it by the scale to get layout units.
    /// </summary>
    public const float ReadingTextPixels = 16f;
    public const float ActionTouchPixels = 52f;
    /// <summary>
    /// Tolerance for comparing floats and lower bound for divisors, so a zero scale cannot divide
    /// by zero.
    /// </summary>
    const float Epsilon = 0.01f;
    public const string ScopeClass = "ll-small-dialog-readable";
    public const string TextContainerClass = "ll-small-dialog-text-container";

    sealed class TextRecord
    {
        /// <summary>
        /// Font size with UiScale.TextFactor divided out. It is captured once per element, so later
        /// changes to the factor rescale from this value.
        /// </summary>
        public float Authored;
        public bool Captured;
        public bool Modified;
        public StyleLength OriginalInline;
        public float AppliedValue;
    }

    sealed class ButtonAxisRecord
    {
        public StyleLength OriginalInline;
        public float AuthoredMin;
        public bool Applied;
        public float AppliedValue;
    }

    sealed class ButtonRecord
    {
        public readonly ButtonAxisRecord MinWidth = new();
        public readonly ButtonAxisRecord MinHeight = new();
    }

    sealed class RootRecord
    {
        public float PanelScale;
        public EventCallback<GeometryChangedEvent> GeometryCallback;
    }

    /// <summary>
    /// Weak tables hold the records without keeping elements alive.
    /// </summary>
    static readonly ConditionalWeakTable<VisualElement, TextRecord> TextRecords = new();
    static readonly ConditionalWeakTable<Button, ButtonRecord> ButtonRecords = new();
    static readonly ConditionalWeakTable<VisualElement, RootRecord> RootRecords = new();
    static readonly List<WeakReference<VisualElement>> OpenRoots = new();

    /// <summary>
    /// NaN and infinite scales fail these checks, so they never count as a small phone.
    /// </summary>
    public static bool IsSmallPhone(float panelScale) =>
        UiScale.Phone && panelScale > 0f && float.IsFinite(panelScale) && panelScale < 1f;

    /// <summary>
    /// For example, scale 0.8 gives 16 / 0.8 = 20, and scale 0.7 gives 22.86, which rounds up to
    /// 23.
    /// </summary>
    public static float TextFloor(float scale) =>
        Mathf.Ceil(ReadingTextPixels / Mathf.Max(scale, Epsilon));

    public static void Apply(VisualElement root, float panelScale)
    {
        // An invalid scale returns without clearing anything already applied.
        if (root == null || !(panelScale > 0f) || !float.IsFinite(panelScale)) return;
        if (!IsSmallPhone(panelScale))
        {
            Clear(root);
            return;
        }
        root.EnableInClassList(ScopeClass, true);

        var record = RootRecords.GetOrCreateValue(root);
        record.PanelScale = panelScale;
        if (record.GeometryCallback == null)
        {
            // The callback reads the current record, so a later Apply with a new scale takes
            // effect without registering again.
            record.GeometryCallback = _ =>
            {
                if (RootRecords.TryGetValue(root, out var current)) ApplyFloors(root, current.PanelScale);
            };
            root.RegisterCallback(record.GeometryCallback);
        }
        // The check keeps a root from being listed twice across repeated Apply calls.
        if (!Listed(root)) OpenRoots.Add(new WeakReference<VisualElement>(root));
        ApplyFloors(root, panelScale);
    }

    public static void Clear(VisualElement root)
    {
        if (root == null) return;
        root.EnableInClassList(ScopeClass, false);
        RemoveListed(root);
        if (!RootRecords.TryGetValue(root, out var rootRecord)) return;
        if (rootRecord.GeometryCallback != null) root.UnregisterCallback(rootRecord.GeometryCallback);
        RootRecords.Remove(root);
        // ToList takes a snapshot before any styles are written.
        foreach (var element in root.Query<VisualElement>().ToList())
        {
            if (TextRecords.TryGetValue(element, out var text))
            {
                // Only sizes this class set and nothing changed since are put back to the inline
                // value held before, which may be the Null keyword for the stylesheet value.
                if (text.Modified && MatchesApplied(element.style.fontSize, text.AppliedValue))
                    element.style.fontSize = text.OriginalInline;
                TextRecords.Remove(element);
            }
            if (element is Button button &&
                ButtonRecords.TryGetValue(button, out var record))
            {
                RestoreButtonAxis(record.MinWidth, button.style.minWidth,
                                  value => button.style.minWidth = value);
                RestoreButtonAxis(record.MinHeight, button.style.minHeight,
                                  value => button.style.minHeight = value);
                ButtonRecords.Remove(button);
            }
        }
    }

    public static void RefreshOpen()
    {
        // Walks backward so RemoveAt does not skip entries. Roots that were collected or have left
        // their panel are dropped.
        for (int i = OpenRoots.Count - 1; i >= 0; i--)
        {
            if (!OpenRoots[i].TryGetTarget(out var root) || root.panel == null)
            {
                OpenRoots.RemoveAt(i);
                continue;
            }
            if (RootRecords.TryGetValue(root, out var record)) ApplyFloors(root, record.PanelScale);
        }
    }

    static bool Listed(VisualElement root)
    {
        for (int i = 0; i < OpenRoots.Count; i++)
            if (OpenRoots[i].TryGetTarget(out var current) && ReferenceEquals(current, root)) return true;
        return false;
    }

    /// <summary>
    /// Also prunes references whose targets were collected.
    /// </summary>
    static void RemoveListed(VisualElement root)
    {
        for (int i = OpenRoots.Count - 1; i >= 0; i--)
            if (!OpenRoots[i].TryGetTarget(out var current) || ReferenceEquals(current, root))
                OpenRoots.RemoveAt(i);
    }

    /// <summary>
    /// The first pass picks the elements whose font size is floored: those with the container
    /// class, and text elements not inside such a container. Text inside a container follows the
    /// container's size. Elements with no resolved size are skipped.
    /// </summary>
    static void ApplyFloors(VisualElement root, float panelScale)
    {
        var visibleContainers = new List<VisualElement>();
        foreach (var element in root.Query<VisualElement>().ToList())
        {
            if (element.ClassListContains(TextContainerClass)) visibleContainers.Add(element);
            else if (element is TextElement && !InTextContainer(element, root)) visibleContainers.Add(element);
        }
        foreach (var element in visibleContainers)
        {
            if (element.resolvedStyle.fontSize <= 0f) continue;
            var record = TextRecords.GetOrCreateValue(element);
            if (record.Captured) continue;
            record.Authored = element.resolvedStyle.fontSize / Mathf.Max(UiScale.TextFactor, Epsilon);
            record.Captured = true;
        }
        var textFactor = UiScale.TextFactor;
        foreach (var element in visibleContainers)
        {
            if (!TextRecords.TryGetValue(element, out var record) || !record.Captured) continue;
            // World x scale is folded in, and its absolute value is used so mirrored elements
            // still get a positive scale.
            float compositeScale = panelScale * Mathf.Abs(element.worldTransform.lossyScale.x);
            if (compositeScale <= 0f) continue;
            // For example, authored 12 with factor 1.25 at composite scale 0.8 gives max(15, 20) =
            // 20.
            float floor = Mathf.Max(record.Authored * textFactor, TextFloor(compositeScale));
            // If the inline size already equals the floor, nothing is written on a repeat pass.
            bool appliedValue = element.style.fontSize.keyword == StyleKeyword.Undefined &&
                Mathf.Abs(element.style.fontSize.value.value - floor) <= Epsilon;
            if (appliedValue) continue;
            // The original is captured only when the current inline value is not this class's own
            // write. Without this, a repeat pass would record the applied size as the original.
            if (!record.Modified || !MatchesApplied(element.style.fontSize, record.AppliedValue))
                record.OriginalInline = element.style.fontSize;
            element.style.fontSize = floor;
            record.Modified = true;
            record.AppliedValue = floor;
        }
        foreach (var button in root.Query<Button>().ToList())
        {
            // Skips buttons in scrollers, buttons off a panel, and buttons not yet laid out or
            // with no width.
            if (InScroller(button) || button.panel == null || float.IsNaN(button.layout.width) ||
                button.worldBound.width <= 0f) continue;
            float scale = panelScale * Mathf.Abs(button.worldTransform.lossyScale.x);
            if (scale <= 0f) continue;
            // Adds 1 / scale on top of the touch floor, which is 1.25 units at scale 0.8.
            float side = UiScale.TouchFloor(scale) + 1f / scale;
            var record = ButtonRecords.GetOrCreateValue(button);
            ApplyButtonAxis(record.MinWidth, button.style.minWidth, button.resolvedStyle.minWidth,
                            side, value => button.style.minWidth = value);
            ApplyButtonAxis(record.MinHeight, button.style.minHeight, button.resolvedStyle.minHeight,
                            side, value => button.style.minHeight = value);
        }
    }

    /// <summary>
    /// Keywords, non-pixel units such as percent, and non-finite values count as 0.
    /// </summary>
    static float InlinePixels(StyleLength length)
    {
        if (length.keyword != StyleKeyword.Undefined || length.value.unit != LengthUnit.Pixel ||
            !float.IsFinite(length.value.value)) return 0f;
        return length.value.value;
    }

    static float ResolvedPixels(StyleFloat length)
    {
        if (length.keyword != StyleKeyword.Undefined || !float.IsFinite(length.value)) return 0f;
        return length.value;
    }

    static bool MatchesApplied(StyleLength current, float appliedValue) =>
        current.keyword == StyleKeyword.Undefined && current.value.unit == LengthUnit.Pixel &&
        Mathf.Abs(current.value.value - appliedValue) <= Epsilon;

    static void ApplyButtonAxis(ButtonAxisRecord record, StyleLength currentInline,
        StyleFloat resolved, float side, Action<StyleLength> assign)
    {
        // If other code changed the inline value after this class wrote it, the record is reset
        // and the new value becomes the original.
        if (record.Applied && !MatchesApplied(currentInline, record.AppliedValue)) record.Applied = false;
        if (!record.Applied)
        {
            record.OriginalInline = currentInline;
            // Captured only while not applied, so this class's own value never counts as authored.
            record.AuthoredMin = Mathf.Max(InlinePixels(currentInline), ResolvedPixels(resolved));
        }
        // Raises the minimum only when it beats the authored one by more than Epsilon. For
        // example, with an authored 40 and side 55, it writes 55. If side later drops to 38, the
        // original inline is restored.
        if (side > record.AuthoredMin + Epsilon)
        {
            if (!record.Applied || !MatchesApplied(currentInline, side))
            {
                assign((StyleLength)side);
                record.Applied = true;
                record.AppliedValue = side;
            }
        }
        else if (record.Applied)
        {
            assign(record.OriginalInline);
            record.Applied = false;
        }
    }

    static void RestoreButtonAxis(ButtonAxisRecord record, StyleLength currentInline, Action<StyleLength> assign)
    {
        // Leave independently modified values intact, including fixed sizes.
        if (record.Applied && MatchesApplied(currentInline, record.AppliedValue)) assign(record.OriginalInline);
        record.Applied = false;
    }

    /// <summary>
    /// Starts at the parent and stops before the root, so neither the element nor the root counts
    /// as its own container.
    /// </summary>
    static bool InTextContainer(VisualElement element, VisualElement stopAt)
    {
        for (var cursor = element.parent; cursor != null && cursor != stopAt; cursor = cursor.parent)
            if (cursor.ClassListContains(TextContainerClass)) return true;
        return false;
    }

    /// <summary>
    /// Starts at the element itself, and matches either the Scroller type or the scroller class.
    /// </summary>
    static bool InScroller(VisualElement element)
    {
        for (var cursor = element; cursor != null; cursor = cursor.parent)
            if (cursor is Scroller || cursor.ClassListContains("unity-scroller")) return true;
        return false;
    }
}
