// Stand-in for UI Toolkit's UnityEngine.UIElements.PanelSettings: the settings asset of a panel (scale, sorting
// order, target). All UIDocuments with the same settings share one panel.
using System;

namespace UnityEngine.UIElements
{
    public class PanelSettings : ScriptableObject
    {
        Func<Vector2, Vector2> screenToPanel;

        public PanelTextSettings textSettings { get; set; }
        public RenderTexture targetTexture { get; set; }
        public PanelRenderMode renderMode { get; set; }
        public PanelScaleMode scaleMode { get; set; }
        public float scale { get; set; } = 1f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public float sortingOrder { get; set; }
        public int targetDisplay { get; set; }
        public bool clearDepthStencil { get; set; } = true;
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; } = Color.clear;

        public void SetScreenToPanelSpaceFunction(Func<Vector2, Vector2> screentoPanelSpaceFunction) =>
            screenToPanel = screentoPanelSpaceFunction;

        internal Vector2 ScreenToPanel(Vector2 screen)
        {
            if (screenToPanel != null) return screenToPanel(screen);
            float s = ScaleFactor();
            return new Vector2(screen.x / s, (Screen.height - screen.y) / s);
        }

        // Device pixels per panel point.
        internal float ScaleFactor()
        {
            float factor = 1f;
            // UI Toolkit also honours screenMatchMode and its match value, and scales
            // ConstantPhysicalSize by screen DPI. This stub always matches the width and treats
            // ConstantPhysicalSize like ConstantPixelSize.
            if (scaleMode == PanelScaleMode.ScaleWithScreenSize && referenceResolution.x > 0)
            {
                float w = Screen.width > 0 ? Screen.width : 1920;
                // The width is matched.
                factor = w / referenceResolution.x;
            }
            factor *= scale;
            return factor > 0 ? factor : 1f;
        }
    }
}
