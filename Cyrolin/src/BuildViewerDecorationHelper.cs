/*
 * Helpers for the build viewer's snapshot tiles. ParseMods reads up to three positive mod ids from
 * a comma-separated string. RemapSnapshotDecorationClasses swaps armory style classes on a tile's
 * children for buildviewer ones, shrinking enchant and mod text to glyphs with the full text moved
 * into tooltips.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

public static class BuildViewerDecorationHelper
{
    /// <summary>
    /// Only the first three comma parts, after empty parts are removed, are examined; bad or
    /// non-positive ids are skipped and not replaced. For "4, x, 0, 9" only 4 is kept, since 9 is
    /// the fourth part.
    /// </summary>
    public static List<int> ParseMods(string modsCsv)
    {
        List<int> mods = new List<int>(3);
        if (string.IsNullOrWhiteSpace(modsCsv)) return mods;
        string[] parts = modsCsv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length && i < 3; i++)
        {
            if (int.TryParse(parts[i].Trim(), out int id) && id > 0) mods.Add(id);
        }
        return mods;
    }

    /// <summary>
    /// Only direct children are remapped, plus the labels one level inside a mod row; every direct
    /// child stops picking so pointer events go to the tile.
    /// </summary>
    public static void RemapSnapshotDecorationClasses(VisualElement tile)
    {
        foreach (VisualElement child in tile.Children())
        {
            child.pickingMode = PickingMode.Ignore;
            if (child.ClassListContains("armory-enchant-overlay"))
            {
                child.RemoveFromClassList("armory-enchant-overlay");
                child.AddToClassList("buildviewer-enchant-text");
                if (child is Label enchantLabel)
                {
                    // The full enchant text becomes the tooltip before the label shows only a
                    // star.
                    enchantLabel.tooltip = enchantLabel.text;
                    enchantLabel.text = "✦";
                }
            }
            if (child.ClassListContains("armory-mod-labels"))
            {
                child.RemoveFromClassList("armory-mod-labels");
                child.AddToClassList("buildviewer-mod-row");
                foreach (VisualElement label in child.Children())
                {
                    if (!label.ClassListContains("armory-mod-label")) continue;
                    label.RemoveFromClassList("armory-mod-label");
                    label.AddToClassList("buildviewer-mod-text");
                    if (label is Label modLabel)
                    {
                        modLabel.tooltip = modLabel.text;
                        modLabel.text = "•";
                    }
                }
            }
            if (child.ClassListContains("armory-quality-frame"))
            {
                child.RemoveFromClassList("armory-quality-frame");
                child.AddToClassList("buildviewer-quality-frame");
            }
            if (child.ClassListContains("armory-gear-tile-quality"))
            {
                child.RemoveFromClassList("armory-gear-tile-quality");
                child.AddToClassList("buildviewer-gear-tile-quality");
            }
        }
    }
}
