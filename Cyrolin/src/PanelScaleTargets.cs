using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class PanelScaleTargets
{
    // Not a global set: element lifetime owns this target and releases it when Unity
    // releases the close button, even if an owner forgets to clean it up.
    static readonly ConditionalWeakTable<Button, PhysicalTarget> PhysicalTargets = new();

    public static void SetClosePixels(Button button, float dpi)
    {
        if (button == null) return;
        var target = PhysicalTargets.GetValue(button, _ => new PhysicalTarget());
        // 48 px floor, scaled by dpi / 160: 320 dpi gives 96 px, and 120 dpi stays at 48.
        target.Pixels = dpi > 0f ? Mathf.Max(48f, 48f * dpi / 160f) : 48f;
    }

    public static void SetDensityPixels(Button button, float dpi)
    {
        if (button == null) return;
        // A non-positive dpi removes the stored target, so TryClosePixels returns false again.
        if (dpi > 0f) SetClosePixels(button, dpi);
        else PhysicalTargets.Remove(button);
    }

    // This value is the stored physical target, not a measured visual layout.
    public static bool TryClosePixels(VisualElement element, out float pixels)
    {
        // The out value is 48 when no target is stored, even though the call returns false.
        pixels = 48f;
        if (element is not Button button ||
            !PhysicalTargets.TryGetValue(button, out var target)) return false;
        pixels = target.Pixels;
        return true;
    }

    sealed class PhysicalTarget
    {
        public float Pixels;
    }
}
