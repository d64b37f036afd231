/*
 * Adds a requirements column to the difficulty pane on PC. The column copies the text of the
 * existing requirement and quest labels on every Tick and is hidden when that information is
 * already visible elsewhere.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>PC-only mirror of the existing requirement and quest labels.</summary>
internal sealed class DifficultyDesktopPresentation {
    private readonly VisualElement root;
    private VisualElement requirements; private Label title, rebirth, quest;
    internal DifficultyDesktopPresentation(VisualElement root) { this.root = root; }

    internal void Tick() {
        if (!PlayerStatsV3UI.IsPc(root)) return;
        // A null requirements field marks the first PC tick, so the column is built only once.
        if (requirements == null) {
            root.AddToClassList("dv-pc");
            // Clearing the inline backgrounds lets the PC style sheets set the button colours.
            foreach (var b in root.Query<Button>().ToList()) b.style.backgroundColor = StyleKeyword.Null;
            root.Q(null, "dv-dialog").style.backgroundColor = StyleKeyword.Null;
            requirements = new VisualElement { name = "difficulty-pc-requirements" };
            requirements.AddToClassList("dv-pc-requirements");
            title = Add("difficulty-pc-requirements-title", "dv-heading");
            rebirth = Add("difficulty-pc-rebirth", ""); quest = Add("difficulty-pc-quest", "dv-muted");
            root.Q(null, "dv-rewards-column").Add(requirements);
        }
        var scope = root; while (scope != null && !scope.ClassListContains("ps-pc")) scope = scope.parent;
        root.EnableInClassList("dv-pc-small", scope != null && scope.ClassListContains("ps-pc-small"));
        Copy(title, "difficulty-requirements-title");
        Copy(rebirth, "difficulty-requirements-rebirth");
        var combat = root.Q<Label>("difficulty-quests-combat");
        // An empty combat text switches the quest line to the general note.
        Copy(quest, string.IsNullOrEmpty(combat.text) ? "difficulty-quests-note" : "difficulty-quests-combat");
        // The column is hidden when the combat label is hidden but its text already appears in the
        // progress summary, inside a floor rail, or during late selection.
        bool quests = combat.style.display == DisplayStyle.None && !string.IsNullOrEmpty(combat.text) &&
                      root.Q<Label>("difficulty-progress-summary").text?.Contains(combat.text) == true;
        bool floorRail = scope != null && scope.ClassListContains("v3-floor-rail");
        DisplayStyle display = quests || floorRail || root.ClassListContains("dv-late-selection") ? DisplayStyle.None : DisplayStyle.Flex;
        // The style is written only when it differs, which avoids repeated style updates on each
        // tick.
        if (requirements.style.display != display) requirements.style.display = display;
    }
    private Label Add(string name, string css) {
        // Ignoring picking keeps these copied labels from catching pointer events.
        var label = new Label { name = name, pickingMode = PickingMode.Ignore };
        if (css.Length > 0) label.AddToClassList(css);
        requirements.Add(label);
        return label;
    }
    private void Copy(Label target, string name) {
        string value = root.Q<Label>(name).text;
        // The tooltip shows the full text when the label is cut short.
        if (target.text != value) { target.text = value; target.tooltip = value; }
    }
}
