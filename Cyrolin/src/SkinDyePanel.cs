/*
 * Builds and drives an inline dye picker with three swatch rows plus Random, Reset and Apply
 * buttons. OpenInline takes the starting selection from the local player's animator or from saved
 * data, builds the controls into a host element, and reports changes through the showDye callback
 * so the caller can preview them. Select is the common path for choices: it stops any random roll,
 * turns glow off unless the accent is an owned exotic, refreshes the highlighting, and calls the
 * preview only on a real change. OnApply saves the selection and pushes it to the animator.
 * OpenInline calls Close first, so only one panel is built at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Inline dye picker for the skin book's Dyes tab: three group
/// lines of swatches.
/// </summary>
public sealed class SkinDyePanel
{
    /// <summary>
    /// The array index is the group number used throughout: 0 main, 1 accent, 2 metal. Group 2
    /// draws from the metal table; the others draw from the cloth table.
    /// </summary>
    private static readonly string[] GroupKeys = { "main", "accent", "metal" };
    private static readonly string[] GroupNames = { "Main", "Accent", "Metal" };
    /// <summary>
    /// A random roll redraws every RollMs milliseconds and commits on step number RollTicks.
    /// </summary>
    private const int RollTicks = 6;
    private const long RollMs = 60;

    private readonly ObjectHelper helper;
    /// <summary>
    /// ids[g][i] and swatches[g][i] line up, and MarkSelected relies on that index match.
    /// </summary>
    private readonly string[][] ids = new string[3][];
    private readonly List<Button>[] swatches = { new(), new(), new() };
    private readonly Label[] choices = new Label[3];
    private readonly System.Random random = new();

    private VisualElement overlay;
    private Button glow;
    private Button apply;
    private IVisualElementScheduledItem savedReset;
    private PlayerAnimatorC animator;
    /// <summary>
    /// The selection Reset returns to. OnApply replaces it with the applied selection.
    /// </summary>
    private PlayerDyeSelection original;
    private PlayerDyeSelection current;
    private Action<PlayerDyeSelection> show;
    private IVisualElementScheduledItem roll;
    private int rollTick;

    public bool IsOpen => overlay != null;
    public bool IsRolling => roll != null;
    public PlayerDyeSelection Current => current;

    public SkinDyePanel(ObjectHelper helper)
    {
        this.helper = helper;
        for (int g = 0; g < 3; g++)
        {
            // Each group starts with "keep" (the item's own colours), followed by the dye table
            // keys. The lists are built once and reused by every opening.
            var list = new List<string>{ "keep" };
            list.AddRange((g == 2 ? SkinDye.Metal : SkinDye.Cloth).Keys);
            ids[g] = list.ToArray();
        }
    }

    public void OpenInline(VisualElement host, int bodyId,
        Action<PlayerDyeSelection> showDye, PlayerDyeSelection? draft = null)
    {
        // Returns without closing an open panel when host is null. With no local player or
        // animator found, the saved selection is used.
        if (host == null) return;
        Close();
        var player = SkinBookPlayerHelper.FindLocalPlayer(helper);
        animator = player == null ? null
            : player.PlayerAnimatorC != null ? player.PlayerAnimatorC
            : player.GetComponent<PlayerAnimatorC>();
        original = animator != null ? animator.CurrentDye : PlayerDyeSelection.Load();
        // A draft becomes the starting selection, but original still comes from the animator or
        // saved data, so Reset discards the draft.
        current = draft ?? original;
        show = showDye;

        overlay = new VisualElement { name = "skindye-panel" };
        overlay.AddToClassList("skindye-panel");
        BuildControls(bodyId);
        host.Add(overlay);
        // Called unconditionally, unlike in Select, so the preview matches the starting selection
        // at once.
        show(current);
        // This needs glow, swatches and choices, which BuildControls has just created.
        MarkSelected(current);
    }

    private void BuildControls(int bodyId)
    {
        var scroll = Add(overlay, new ScrollView(ScrollViewMode.Vertical) { name = "skindye-scroll" }, "skindye-scroll");
        var groups = Add(scroll.contentContainer, new VisualElement(), "skindye-groups");
        // With no palette under "body:" + bodyId, the own-colour swatches are transparent.
        var palette = SkinDyeTable.Palettes.TryGetValue("body:" + bodyId, out var candidate)
            ? candidate : null;
        for (int g = 0; g < 3; g++) BuildGroup(groups, g, palette);

        var actions = Add(overlay, new VisualElement(), "skindye-actions");
        Action(actions, "skindye-random", Text("random", "Random"), OnRandom, "ll-v3-button");
        // Reset goes through Select, so it also stops a roll and applies the glow rule.
        Action(actions, "skindye-reset", Text("reset", "Reset"), () => Select(original), "ll-v3-button");
        Add(actions, new VisualElement(), "skindye-spacer");
        apply = Action(actions, "skindye-apply", Text("apply", "Apply"), OnApply, "ll-v3-button");
    }

    private void BuildGroup(VisualElement parent, int group, SkinDye.Colour[] palette)
    {
        var section = Add(parent, new VisualElement { name = "skindye-group-" + GroupKeys[group] }, "skindye-group");
        var head = Add(section, new VisualElement(), "skindye-group-head");
        Add(head, new Label(Text(GroupKeys[group], GroupNames[group])), "skindye-group-name");
        choices[group] = Add(head, new Label(), "skindye-group-choice");
        // Only the accent row gets the glow toggle, because glow depends on an owned exotic
        // accent.
        if (group == 1)
        {
            glow = Add(head, SkinBookPanelUiHelper.TouchTarget(new Button(OnGlow)
            {
                name = "skindye-glow",
                text = Text("glow", "Glowing trim")
            }), "ll-toggle-pill");
            glow.AddToClassList("skindye-glow");
        }

        var grid = Add(section, new VisualElement(), "skindye-grid");
        // The list is reused across openings. Clearing it keeps the buttons aligned with ids.
        swatches[group].Clear();
        foreach (var id in ids[group])
        {
            var dye = id;
            // dye holds this loop's id for the lambda. A click changes only this group of the
            // selection current holds at click time.
            var swatch = Add(grid, SkinBookPanelUiHelper.TouchTarget(new Button(() => Select(current.With(group, dye)))
            {
                name = "skindye-swatch-" + GroupKeys[group] + "-" + id,
                tooltip = DyeName(id)
            }), "skindye-swatch");
            swatch.style.backgroundColor = id == "keep" ? OwnColour(palette, GroupKeys[group])
                : Hex((group == 2 ? SkinDye.Metal : SkinDye.Cloth)[id]);
            if (id == "keep") Add(swatch, new VisualElement(), "skindye-own-mark");
            // "keep" goes through the same check; unowned swatches are marked locked and cannot be
            // clicked.
            bool owned = DyeOwnership.Current.Owns(id, group == 2);
            swatch.EnableInClassList("skindye-swatch--locked", !owned);
            swatch.SetEnabled(owned);
            swatches[group].Add(swatch);
        }
    }

    private void Select(PlayerDyeSelection next)
    {
        StopRoll();
        // Changing the accent can therefore also switch glow off.
        if (!DyeOwnership.Current.OwnsExotic(next.Accent))
            next.Glow = false;
        // Compared before assignment so only real changes reach the preview callback.
        bool changed = !next.Equals(current);
        current = next;
        MarkSelected(current);
        if (!changed) return;
        show?.Invoke(current);
    }

    private void MarkSelected(PlayerDyeSelection selection)
    {
        for (int g = 0; g < 3; g++)
        {
            var value = selection.Get(g);
            for (int i = 0; i < swatches[g].Count; i++)
                swatches[g][i].EnableInClassList("skindye-swatch--selected", ids[g][i] == value);
            choices[g].text = DyeName(value);
        }

        // The toggle is clickable only when the accent is an owned exotic.
        glow.SetEnabled(DyeOwnership.Current.OwnsExotic(selection.Accent));
        glow.EnableInClassList("ll-toggle-pill--active", selection.Glow);
    }

    private void OnGlow()
    {
        var next = current;
        next.Glow = !next.Glow;
        Select(next);
    }

    private void OnRandom()
    {
        // Clicks during a running roll are ignored.
        if (roll != null) return;
        rollTick = 0;
        roll = overlay.schedule.Execute(RollStep).Every(RollMs);
    }

    private void RollStep()
    {
        var next = current;
        // Each step picks a random owned dye other than keep for each group; a group with none
        // owned keeps its value.
        for (int g = 0; g < 3; g++)
        {
            var owned = new List<string>();
            foreach (var id in ids[g])
                if (id != "keep" && DyeOwnership.Current.Owns(id, g == 2)) owned.Add(id);
            if (owned.Count > 0) next = next.With(g, owned[random.Next(owned.Count)]);
        }

        // Steps before the last only move the highlight, leaving current and the preview
        // unchanged. The last step commits through Select, which also stops the roll.
        if (++rollTick < RollTicks) { MarkSelected(next); return; }
        Select(next);
    }

    private void OnApply()
    {
        // Stops any roll and applies the glow rule before the selection is saved.
        Select(current);
        current.Save();
        if (animator != null && animator.isActiveAndEnabled) animator.SetDevDye(current);
        // Reset now returns to the applied selection.
        original = current;
        ShowSaved();
    }

    private void ShowSaved()
    {
        if (apply == null) return;
        var button = apply;
        button.text = Text("saved", "Saved");
        // Pausing the earlier pending restore keeps "Saved" visible for 1.5 s after the latest
        // apply.
        savedReset?.Pause();
        savedReset = button.schedule.Execute(() =>
            button.text = Text("apply", "Apply")).StartingIn(1500);
    }

    private void StopRoll()
    {
        roll?.Pause();
        roll = null;
    }

    public void Close()
    {
        StopRoll();
        overlay?.RemoveFromHierarchy();
        overlay = null;
        show = null;
        glow = null;
        savedReset?.Pause();
        savedReset = null;
        apply = null;
        animator = null;
    }

    /// <summary>Most-used hex from the item's own palette for that group.</summary>
    private static Color OwnColour(SkinDye.Colour[] palette, string group)
    {
        // Keeps the entry with the highest Count in this group, and ties keep the first one. No
        // match leaves best at -1, which gives a transparent colour.
        int best = -1, count = 0;
        if (palette != null)
            foreach (var j in palette)
                if (j.Group == group && j.Count > count) { best = j.Hex; count = j.Count; }
        return best >= 0 ? Hex(best) : Color.clear;
    }

    /// <summary>
    /// Reads 0xRRGGBB: 0x3366CC gives r 0x33, g 0x66, b 0xCC, and alpha is always opaque.
    /// </summary>
    private static Color Hex(int hex) => new Color32(
        (byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, 255);

    /// <summary>
    /// The fallback capitalizes the first letter, so "red" becomes "Red".
    /// </summary>
    private static string DyeName(string id) => id == "keep" ? Text("own", "Own colours")
        : Text("name." + id, char.ToUpperInvariant(id[0]) + id.Substring(1));
    private static string Text(string key, string fallback) => CollectionText.Localize("ui.dye." + key, fallback);

    private static T Add<T>(VisualElement parent, T child, string className)
        where T : VisualElement
    {
        child.AddToClassList(className);
        parent.Add(child);
        return child;
    }

    private static Button Action(VisualElement parent, string name,
        string text, Action click, string style)
    {
        var button = Add(parent, SkinBookPanelUiHelper.TouchTarget(
            new Button(click) { name = name, text = text }), "skindye-action");
        button.AddToClassList("ll-btn");
        button.AddToClassList(style);
        return button;
    }
}
