/*
 * Helpers for compact control sizing: BindCompactControlFloor rounds a control's resolved
 * min-height up to whole physical pixels, and SetCloseTargetPixels forwards to PanelScaleTargets.
 */
using UnityEngine;
using UnityEngine.UIElements;

public static class PanelScaleControl
{
    public static void BindCompactControlFloor(VisualElement control)
    {
        control.AddToClassList("ll-control-compact-floor");
        void ApplyFloor()
        {
            float scale = control.panel?.scaledPixelsPerPoint ?? 0f;
            float dp = control.resolvedStyle.minHeight.value;
            if (scale <= 0f || !float.IsFinite(dp) || dp <= 0f) return;
            // Example: min-height 45 at scale 1.25 is 56.25 pixels, rounded up to 57, so the
            // height becomes 45.6.
            float physical = Mathf.Ceil(dp * scale) / scale;
            // Writing only on change stops the GeometryChangedEvent this may cause from rewriting
            // the same value.
            if (!Mathf.Approximately(control.style.height.value.value, physical))
                control.style.height = physical;
        }
        control.RegisterCallback<GeometryChangedEvent>(e => ApplyFloor());
        control.RegisterCallback<AttachToPanelEvent>(e => ApplyFloor());
    }

    public static float HeaderSpace(Button close)
    {
        return 0f;
    }

    public static float CloseLayoutPixels(Button button, float fallback)
    {
        return fallback;
    }

    public static void SetCloseTargetPixels(Button button, float dpi)
    {
        PanelScaleTargets.SetClosePixels(button, dpi);
    }
}
