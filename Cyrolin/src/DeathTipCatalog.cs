using UnityEngine;

/// <summary>
/// Rotating muted builder tips. The element tip is only offered when the current dungeon band
/// has elemental damage and its random share is greater than zero.
/// </summary>
public static class DeathTipCatalog {
    public const int ElementsTip = 0;
    public static int ReportTip => Keys.Length - 1;
    public static readonly string[] Keys = {
        "ui.death.tip.elements", "ui.death.tip.compare", "ui.death.tip.potions",
        "ui.death.tip.defenses", "ui.death.tip.armory", "ui.death.tip.quests",
        "ui.death.tip.warnings", "ui.death.tip.report"
    };
    private static readonly string[] Icons = {
        "stat_all_resistances", "stat_gear_quality", "stat_health", "stat_physical_defense",
        "stat_stamina", "inventory_action_details", "stat_dodge_chance", "bug_report_v3"
    };
    public static string Icon(int index) => Icons[Mathf.Clamp(index, 0, Icons.Length - 1)];
    public static bool HasElement(int step) => (int)DifficultyTable.BandElement(step) != 0 &&
                                               DifficultyTable.ElementalShare(step) > 0f;

    public static int Choose(int previous, int step) => Choose(previous, HasElement(step));
    public static int Choose(int previous, bool hasElement) => Choose(previous, hasElement, true);
    public static int Choose(int previous, bool hasElement, bool report) {
        // Without the element tip the range starts at 1. Without report it drops the last key,
        // which is ReportTip. With 8 keys and neither, the indices are 1..6.
        int first = hasElement ? ElementsTip : 1, count = Keys.Length - first - (report ? 0 : 1);
        if (previous < first || previous >= first + count) return first + Random.Range(0, count);
        int next = Random.Range(0, count - 1);
        // Draws from count-1 slots and shifts those at or past previous up one. With first 1 and
        // previous 3, draws 0..4 map to 1, 2, 4, 5, 6.
        return first + (next >= previous - first ? next + 1 : next); // never repeat the displayed tip
    }
    /// <summary>Replaces the report tip with another one when reporting is not available.</summary>
    public static int Revalidate(int current, bool hasElement, bool report)
        => report || current != ReportTip ? current : Choose(current, hasElement, false);
    public static string Tip(int index) => Assets.SimpleLocalization.LocalizationManager.Localize(Keys[Mathf.Clamp(index, 0, Keys.Length - 1)]);
}
