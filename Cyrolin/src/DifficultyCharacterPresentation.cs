/*
 * Adapts the difficulty pane on each Tick. It picks the short or desktop layout from the height of
 * its character-difficulty ancestor and the UI touch floor. It then stretches the details overlay
 * across the ps-panel host.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Switches the difficulty pane between short and desktop layouts and keeps its details overlay over the panel host.</summary>
internal sealed class DifficultyCharacterPresentation {
    private readonly VisualElement panel;
    public bool Short { get; private set; }

    internal DifficultyCharacterPresentation(VisualElement panel) { this.panel = panel; }

    /// <summary>
    /// Only inline display styles are checked, on the element and each ancestor, and a detached
    /// element counts as hidden.
    /// </summary>
    internal static bool Visible(VisualElement element) {
        if (element == null || element.panel == null) return false;
        for (VisualElement e = element; e != null; e = e.parent) if (e.style.display == DisplayStyle.None) return false;
        return true;
    }

    internal void Tick() {
        var host = panel.GetFirstAncestorOfType<VisualElement>();
        while (host != null && host.name != "ps-panel") host = host.parent;
        if (host == null || !Visible(panel)) return; // pane is closed/off-screen
        VisualElement content = panel.parent; while (content != null && content.name != "character-difficulty") content = content.parent;
        float height = content != null ? content.contentRect.height : 0f;
        // A zero height, as before layout has run, keeps the previous Short value. For example, a
        // height of 500 with a touch floor of 40 gives desktop, while a height of 400 gives short.
        if (height > 0f) Short = height < 460f || UiScale.TouchFloor(panel.panel.scaledPixelsPerPoint) > 52f;
        panel.EnableInClassList("dv-short", Short); panel.EnableInClassList("dv-desktop", !Short);
        var overlay = panel.Q("difficulty-details-overlay");
        // The host's corner is converted into panel-local coordinates, so the overlay lines up
        // with the host.
        Vector2 origin = panel.WorldToLocal(host.worldBound.position);
        overlay.style.left = origin.x; overlay.style.top = origin.y; overlay.style.right = StyleKeyword.Auto; overlay.style.bottom = StyleKeyword.Auto;
        overlay.style.width = host.layout.width; overlay.style.height = host.layout.height;
    }
}
