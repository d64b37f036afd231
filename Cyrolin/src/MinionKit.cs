/*
 * Builds the UI Toolkit pieces for minion screens: boxes and non-rich labels from space-separated
 * class lists, angled tabs and label lines, slot buttons with a portrait, title and optional
 * subline, plus button styling and a locked look. Each builder returns a new element and leaves
 * adding it to a tree to the caller.
 */
using System;
using UnityEngine.UIElements;

public static class MinionKit
{
    public static string RollText(MinionRecord minion) =>
        MinionRules.BornSum(minion) + "/" + 124;

    public static VisualElement Box(string classes, string name = null)
    {
        var box = new VisualElement();
        // classes is split on single spaces, and a null string throws.
        foreach (var token in classes.Split(' ')) box.AddToClassList(token);
        if (name != null) { box.name = name; }
        return box;
    }

    public static Label Text(string text, string classes, string name = null)
    {
        // Rich text is off, so tags in the text show literally.
        var label = new Label(text) { enableRichText = false };
        foreach (var token in classes.Split(' ')) label.AddToClassList(token);
        if (name != null) { label.name = name; }
        return label;
    }

    // A tab label with an angled tip.
    public static VisualElement LabelTab(string text)
    {
        var tab = Box("mk-tab");
        tab.Add(Text(text, "mk-tab-text"));
        tab.Add(Box("mk-tab-tip"));
        return tab;
    }

    public static VisualElement LabelLine(string text)
    {
        var line = Box("mk-label-line");
        line.Add(LabelTab(text));
        return line;
    }

    // The rolled-gene number's class; the top value gets its own.
    public static string BornClass(int born) => born >= 31 ? "mk-born-max" : "mk-born";

    public static Button Slot(Action click, VisualElement portrait, string title, string line, bool selected, string name = null)
    {
        var button = new Button(click) { name = name };
        button.AddToClassList("mk-slot");
        button.EnableInClassList("selected", selected);
        var portraitHolder = Box("mk-slot-portrait");
        if (portrait != null) portraitHolder.Add(portrait);
        button.Add(portraitHolder);
        var copy = Box("mk-slot-copy");
        copy.Add(Text(title, "mk-slot-name"));
        // The subline is added only when it has text.
        if (!string.IsNullOrEmpty(line)) copy.Add(Text(line, "mk-slot-sub"));
        button.tooltip = title;
        button.Add(copy);
        return button;
    }

    public static void StyleButton(Button button, string layoutClass)
    {
        button.AddToClassList("ll-btn");
        button.AddToClassList("ll-v3-button");
        button.AddToClassList(layoutClass);
    }

    public static void Lock(Button button, bool locked)
    {
        // False returns at once and does not undo an earlier lock.
        if (!locked) return;
        button.RemoveFromClassList("ll-btn-main");
        button.AddToClassList("ll-btn-locked");
        var lockIcon = Box("mk-lock mk-icon");
        InventoryPresentation.Sprite(lockIcon, "lock");
        // Index 0 puts the lock icon ahead of the button's other content.
        button.Insert(0, lockIcon);
    }

    public static Label OutBadge(string text, string name = null) => Text(text, "mk-out", name);
}
