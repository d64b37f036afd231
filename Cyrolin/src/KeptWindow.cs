// Kept windows stay in the layout and are hidden by fading them out and moving
// them far off-screen instead of removing them.
public static class KeptWindow {
    /// VisualElement.style.translate's x sits at or past this while a window waits
    /// out of sight.
    public const float HiddenTranslateThreshold = -1000f;

    /// <summary>
    /// Raised by Hide and Show with the window root and its new visibility.
    /// </summary>
    public static event System.Action<UnityEngine.UIElements.VisualElement, bool>
        VisibilityChanged;

    public static bool IsHidden(UnityEngine.UIElements.VisualElement element)
    {
        // Climb every ancestor: a window counts as hidden once it or any parent is parked.
        for (var current = element; current != null; current = current.parent) {
            // Only inline values count. Both zero opacity and an x offset at or past the threshold
            // are needed, so a fade alone is not hidden.
            if (current.style.opacity.keyword == UnityEngine.UIElements.StyleKeyword.Undefined
                && current.style.opacity.value == 0f
                && current.style.translate.keyword == UnityEngine.UIElements.StyleKeyword.Undefined
                && current.style.translate.value.x.value <= HiddenTranslateThreshold)
            {
                return true;
            }
        }

        return false;
    }

    public static void NotifyVisibility(UnityEngine.UIElements.VisualElement root, bool visible)
    {
        // Listeners are never called with a null root.
        if (root != null)
        {
            VisibilityChanged?.Invoke(root, visible);
        }
    }

    public static void Hide(UnityEngine.UIElements.VisualElement root)
    {
        if (root == null)
        {
            return;
        }

        // A window that closes while a field inside it still holds focus would keep
        // its input routing alive on a window the player can no longer see.
        var focused = ((UnityEngine.UIElements.Focusable)root).focusController?.focusedElement
            as UnityEngine.UIElements.VisualElement;
        if (focused != null && (focused == root || root.Contains(focused)))
        {
            ((UnityEngine.UIElements.Focusable)focused).Blur();
        }

        // Focus is released before parking. Listeners are notified last, so IsHidden already
        // reports true when they run.
        root.style.opacity = 0f;
        root.style.translate =
            new UnityEngine.UIElements.Translate(new UnityEngine.UIElements.Length(-100000f), 0f);
        PanelWindowSizing.KeeperChanged();
        NotifyVisibility(root, false);
    }

    public static void Show(UnityEngine.UIElements.VisualElement root)
    {
        if (root == null)
        {
            return;
        }

        // Restoring both values clears both conditions IsHidden checks. Focus is not restored.
        root.style.opacity = 1f;
        root.style.translate = new UnityEngine.UIElements.Translate(0f, 0f);
        PanelWindowSizing.KeeperChanged();
        NotifyVisibility(root, true);
    }
}
