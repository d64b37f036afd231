/*
 * Keeps Skin Book UI Toolkit elements at a minimum touch size, switches the panel between its full
 * view and a minimized previewing bar, and fills the global and per-class progress bars, the gem
 * count and skin names. Text is passed to CollectionText as lambdas rather than fixed strings.
 * MinimizePanel and RestorePanel share the caller's isMinimized flag by ref. The visible state
 * they toggle is the skinbook-minimized class, the picking modes and the bar's display.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Internal UI element touch sizing for SkinBookPanelController.
/// </summary>
public static class SkinBookPanelUiHelper
{
    /// <summary>
    /// Registers a layout callback so the size floor is reapplied each time geometry changes, then
    /// returns the same element so construction can be wrapped inline. A null element is passed
    /// straight through.
    /// </summary>
    public static T TouchTarget<T>(T element) where T : VisualElement
    {
        if (element == null)
            return null;

        element.RegisterCallback<GeometryChangedEvent>(_ => SizeTouchTarget(element));
        return element;
    }

    public static void SizeTouchTarget(VisualElement element)
    {
        if (element == null)
            return;

        // An element not yet attached to a panel has no pixel density, so sizing is skipped until
        // a later GeometryChangedEvent runs this again.
        float scale = element.panel != null ? element.panel.scaledPixelsPerPoint : 0f;
        if (scale <= 0f)
            return;

        float floor = UiScale.TouchFloor(scale);
        // The 0.01 tolerance ignores float rounding, so a minimum that already sits at the floor
        // is left untouched.
        if (element.resolvedStyle.minWidth.value < floor - 0.01f)
            element.style.minWidth = floor;
        if (element.resolvedStyle.minHeight.value < floor - 0.01f)
            element.style.minHeight = floor;
    }

    public static void MinimizePanel(SkinBookPanelMinimizeRefs refs, ref bool isMinimized, Func<string> skinName)
    {
        if (refs.Root == null)
            return;

        // When the panel is already minimized, only the label text is refreshed; the class list,
        // picking modes and flag are left as they are.
        if (isMinimized && refs.MinimizedLabel != null)
        {
            CollectionText.Set(refs.MinimizedLabel, () => CollectionText.Format(
                "ui.skinbook.previewing.name",
                "Previewing: {0}",
                skinName()));
            return;
        }

        if (refs.MinimizedLabel != null)
        {
            CollectionText.Set(refs.MinimizedLabel, () => CollectionText.Format(
                "ui.skinbook.previewing.name",
                "Previewing: {0}",
                skinName()));
        }

        // Ignoring picks on the root lets pointer input pass through the panel to what lies
        // beneath, while the bar below is switched back to receive clicks.
        refs.Root.AddToClassList("skinbook-minimized");
        refs.Root.pickingMode = PickingMode.Ignore;

        if (refs.MinimizedBar != null)
            refs.MinimizedBar.pickingMode = PickingMode.Position;

        SetMinimizedBarVisible(refs.MinimizedBar, true);
        isMinimized = true;
    }

    public static void RestorePanel(VisualElement root, VisualElement minimizedBar, ref bool isMinimized)
    {
        if (root == null)
            return;

        // Returns early only when the panel is already restored and the bar is hidden. A visible
        // bar with isMinimized false still gets hidden, which brings the two back in sync. A null
        // bar counts as not hidden, so the restore always runs in that case.
        bool barHidden = minimizedBar != null && minimizedBar.style.display == DisplayStyle.None;
        if (!isMinimized && barHidden)
            return;

        root.RemoveFromClassList("skinbook-minimized");
        root.pickingMode = PickingMode.Position;
        SetMinimizedBarVisible(minimizedBar, false);
        isMinimized = false;
    }

    public static void SetMinimizedBarVisible(VisualElement minimizedBar, bool isVisible)
    {
        if (minimizedBar != null)
            minimizedBar.style.display = isVisible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public static void UpdateProgressCounters(SkinBookProgressRefs progressRefs, SkinBookTabManager tabManager, PlayerSkinBookData playerSkinData)
    {
        UpdateGlobalProgress(progressRefs.GlobalProgressLabel, progressRefs.GlobalProgressFill, playerSkinData);
        RebuildClassProgressRows(progressRefs.ClassProgressContainer, tabManager, playerSkinData);
    }

    private static readonly SkinBookClass[] AllClasses = new[]
    {
        SkinBookClass.Warrior,
        SkinBookClass.Hunter,
        SkinBookClass.Wizard,
        SkinBookClass.Paladin
    };

    /// <summary>
    /// Without player data, the label reads 0/0 and the fill is set to zero width.
    /// </summary>
    private static void UpdateGlobalProgress(Label globalProgressLabel, VisualElement globalProgressFill, PlayerSkinBookData playerSkinData)
    {
        if (playerSkinData == null)
        {
            if (globalProgressLabel != null)
            {
                CollectionText.Set(globalProgressLabel, () => CollectionText.Format(
                    "ui.skinbook.progress",
                    "Skins Owned: {0}/{1}",
                    0,
                    0));
            }

            SetProgressFill(globalProgressFill, 0, 0);
            return;
        }

        (int owned, int total) = playerSkinData.GetGlobalProgress();
        if (globalProgressLabel != null)
        {
            CollectionText.Set(globalProgressLabel, () => CollectionText.Format(
                "ui.skinbook.progress",
                "Skins Owned: {0}/{1}",
                owned,
                total));
        }

        SetProgressFill(globalProgressFill, owned, total);
    }

    private static void RebuildClassProgressRows(VisualElement classProgressContainer, SkinBookTabManager tabManager, PlayerSkinBookData playerSkinData)
    {
        if (classProgressContainer == null)
            return;

        // Unbinding before Clear detaches CollectionText from the old rows. The rows are then
        // rebuilt from scratch, one per class, in AllClasses order.
        CollectionText.Unbind(classProgressContainer);
        classProgressContainer.Clear();
        SkinBookClass? activeClass = ResolveActiveClass(tabManager);

        foreach (SkinBookClass classId in AllClasses)
        {
            int owned = 0;
            int total = 0;
            if (playerSkinData != null)
                (owned, total) = playerSkinData.GetClassProgress(classId);

            bool isActive = activeClass.HasValue && activeClass.Value == classId;
            classProgressContainer.Add(CreateClassProgressRow(classId, owned, total, isActive));
        }
    }

    /// <summary>
    /// A class is highlighted only in a class-filtered view. The featured view or a missing filter
    /// gives null, so no row is marked active.
    /// </summary>
    private static SkinBookClass? ResolveActiveClass(SkinBookTabManager tabManager)
    {
        if (tabManager != null && !tabManager.IsFeaturedView && tabManager.CurrentClassFilter.HasValue)
            return tabManager.CurrentClassFilter.Value;

        return null;
    }

    private static VisualElement CreateClassProgressRow(SkinBookClass classId, int owned, int total, bool isActive)
    {
        var row = new VisualElement();
        row.AddToClassList("class-progress-row");
        if (isActive)
            row.AddToClassList("class-progress-row-active");

        var label = CollectionText.Label(() => SkinBookPlayerHelper.GetClassName(classId));
        label.AddToClassList("class-progress-row-label");
        row.Add(label);

        // owned and total are captured by value, so the count text only changes when the rows are
        // rebuilt.
        var count = CollectionText.Label(() => $"{owned}/{total}");
        count.AddToClassList("class-progress-row-count");
        row.Add(count);

        var bar = new VisualElement();
        bar.AddToClassList("skinbook-progress-bar");

        var fill = new VisualElement();
        fill.AddToClassList("skinbook-progress-fill");
        SetProgressFill(fill, owned, total);
        bar.Add(fill);
        row.Add(bar);

        return row;
    }

    /// <summary>
    /// Updates the gem count display bound to the local player's AccountInfo.
    /// </summary>
    public static void UpdateGemCount(Label gemCountLabel, PlayerGeneral localPlayer)
    {
        if (gemCountLabel == null)
            return;

        if (localPlayer == null)
        {
            CollectionText.Set(gemCountLabel, () => "0");
            return;
        }

        // The component is fetched once here, but the lambda reads PlayerIAPcurrency each time it
        // runs and shows 0 when the component is missing.
        PlayerAccountInfo accountInfo = localPlayer.GetComponent<PlayerAccountInfo>();
        CollectionText.Set(gemCountLabel, () =>
            accountInfo != null ? accountInfo.PlayerIAPcurrency.ToString() : "0");
    }

    /// <summary>
    /// Resolves skin display names through the shared localization bridge.
    /// </summary>
    public static string ResolveSkinName(int skinId)
    {
        // An id with no definition falls back to the localized unknown-skin text instead of
        // returning null.
        SkinBookData skin = SkinBookDefinitions.GetSkin(skinId);
        if (skin == null)
            return CollectionText.Localize("ui.collections.unknown.skin", "Unknown Skin");

        return SkinCollectionText.Name(skin);
    }

    private const string COMPLETE_PROGRESS_CLASS = "skinbook-progress-fill-complete";

    private static void SetProgressFill(VisualElement fill, int owned, int total)
    {
        if (fill == null)
            return;

        // For example, 3 owned of 8 gives a width of 37.5 percent. A total of 0 gives 0 instead of
        // dividing by zero, and the clamp caps any owned above total at 100.
        float percent = total > 0 ? ((float)owned / total) * 100f : 0f;
        percent = Mathf.Clamp(percent, 0f, 100f);
        fill.style.width = new StyleLength(new Length(percent, LengthUnit.Percent));

        // The complete class is removed in every other case, so a fill that drops below full loses
        // its finished styling.
        if (owned >= total && total > 0)
            fill.AddToClassList(COMPLETE_PROGRESS_CLASS);
        else
            fill.RemoveFromClassList(COMPLETE_PROGRESS_CLASS);
    }
}
