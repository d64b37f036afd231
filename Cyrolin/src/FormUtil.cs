using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Shared form keys for UI documents: Return or Escape in a text box ends the edit, so the box
/// gives up the keyboard and its value is committed.
/// </summary>
public static class FormUtil
{
    /// <summary>
    /// Roots that already carry the key handler, so a document scanned again is not hooked twice.
    /// </summary>
    private static readonly HashSet<VisualElement> _attached = new HashSet<VisualElement>();

    public static void Attach(UIDocument doc)
    {
        VisualElement root = doc != null ? doc.rootVisualElement : null;
        if (root == null || !_attached.Add(root)) return;
        // Bubble phase: a box with its own Return handling (the chat box) sees the key first.
        root.RegisterCallback<KeyDownEvent>(OnKeyDown);
    }

    private static void OnKeyDown(KeyDownEvent evt)
    {
        bool submit = evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter;
        if (!submit && evt.keyCode != KeyCode.Escape) return;
        VisualElement target = evt.target as VisualElement;
        TextField field = target as TextField ?? target?.GetFirstAncestorOfType<TextField>();
        // Return is a line break in a multiline box; only Escape leaves it.
        if (field == null || submit && field.multiline) return;
        field.Blur();
    }
}
