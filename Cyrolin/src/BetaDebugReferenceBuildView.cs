/*
 * Lets a tester pick a tier checkpoint, a gear preset and an LP/RP preset as toggle pills and send
 * them as one EquipReferenceBuild request. The three current choices live in private index fields;
 * each Select method updates its field and re-marks its row so exactly one pill per row looks
 * active. Equip reads those fields at click time. Accept moves the tier to match the server's
 * difficulty step, but only on the first allowed state.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

public sealed class BetaDebugReferenceBuildView
{
    /// <summary>
    /// Indexed by preset index, so each array must have at least as many entries as its preset
    /// list.
    /// </summary>
    private static readonly string[] GearFallback = { "Offense", "Defense", "Resistance" };
    private static readonly string[] PointFallback = { "Glass cannon", "Balanced", "Tank", "Evasion" };
    private readonly Action<BetaDebugRequest> _send;
    private readonly Button[] _tierButtons = new Button[ReferenceBuildPresets.CHECKPOINTS.Length];
    private readonly Button[] _gearButtons = new Button[ReferenceBuildPresets.GEAR_PRESETS.Length];
    private readonly Button[] _pointButtons = new Button[ReferenceBuildPresets.POINT_PRESETS.Length];
    private int _tierIndex;
    private int _gearPreset;
    private int _pointPreset;
    /// <summary>
    /// Set by the first allowed state so later states never override a tier the tester picked by
    /// hand.
    /// </summary>
    private bool _initialized;

    public ScrollView Root { get; private set; }

    public BetaDebugReferenceBuildView(VisualElement parent, Action<BetaDebugRequest> send)
    {
        _send = send;
        Root = new ScrollView();
        Root.style.flexGrow = 1;
        parent.Add(Root);

        var title = BetaDebugPanel.Text(Root, "refbuild.title", "Reference builds");
        title.AddToClassList("ll-section-title");
        BetaDebugPanel.Text(Root, "refbuild.hint",
            "Sets level, rebirth, gear, LP/RP and tier to the build the game was balanced for. Equipped items move to the bag.");

        var area = new VisualElement();
        area.AddToClassList("ll-control-bar");
        area.AddToClassList("ll-control-bar--stacked");
        Root.Add(area);

        var tierRow = ControlRow(area, "refbuild.tier", "Tier");
        for (var i = 0; i < ReferenceBuildPresets.CHECKPOINTS.Length; i++)
        {
            var index = i;
            _tierButtons[i] = Pill(tierRow,
                ReferenceBuildPresets.CHECKPOINTS[i].ToString(CultureInfo.InvariantCulture),
                () => SelectTier(index));
        }

        var gearRow = ControlRow(area, "refbuild.gear", "Gear");
        for (var i = 0; i < ReferenceBuildPresets.GEAR_PRESETS.Length; i++)
        {
            var index = i;
            // Gear and point pills start with empty text; the bound localizer supplies the label,
            // falling back to the English names by index.
            _gearButtons[i] = Pill(gearRow, "", () => SelectGear(index));
            BetaDebugPanel.Bind(gearRow, _gearButtons[i],
                () => ArmoryLocalizationHelper.LocalizeWithFallback(
                    ReferenceBuildPresets.GearLabelKey(index), GearFallback[index]));
        }

        var pointRow = ControlRow(area, "refbuild.points", "LP/RP");
        pointRow.AddToClassList("ll-control-bar__row--last");
        for (var i = 0; i < ReferenceBuildPresets.POINT_PRESETS.Length; i++)
        {
            var index = i;
            _pointButtons[i] = Pill(pointRow, "", () => SelectPoints(index));
            BetaDebugPanel.Bind(pointRow, _pointButtons[i],
                () => ArmoryLocalizationHelper.LocalizeWithFallback(
                    ReferenceBuildPresets.PointLabelKey(index), PointFallback[index]));
        }

        var equip = BetaDebugPanel.Button(Root, "refbuild.equip", "Equip reference build", Equip);
        equip.AddToClassList("ll-btn-main");
        equip.AddToClassList("beta-refbuild-equip");
        // Clearing the inline minimum height lets the stylesheet classes decide the button height.
        equip.style.minHeight = StyleKeyword.Null;

        SelectTier(0);
        SelectGear(0);
        // Defaults are the first tier, the first gear preset and the second point preset, which
        // the fallback names call Balanced.
        SelectPoints(1);
    }

    public void Accept(BetaDebugState state)
    {
        if (_initialized || !state.allowed)
            return;
        _initialized = true;
        var index = 0;
        for (var i = 0; i < ReferenceBuildPresets.CHECKPOINTS.Length; i++)
        {
            // Keeps the last checkpoint at or below the current difficulty step; if the step is
            // below every checkpoint, the index stays 0.
            if (ReferenceBuildPresets.CHECKPOINTS[i] <= state.difficultyStep)
                index = i;
        }
        SelectTier(index);
    }

    private void Equip()
    {
        _send(new BetaDebugRequest
        {
            action = BetaDebugAction.EquipReferenceBuild,
            value = ReferenceBuildPresets.CHECKPOINTS[_tierIndex],
            gearPreset = _gearPreset,
            pointPreset = _pointPreset
        });
    }

    private void SelectTier(int index) { _tierIndex = index; Mark(_tierButtons, index); }
    private void SelectGear(int index) { _gearPreset = index; Mark(_gearButtons, index); }
    private void SelectPoints(int index) { _pointPreset = index; Mark(_pointButtons, index); }

    private static void Mark(Button[] buttons, int selected)
    {
        // The null check lets Mark run even on a slot whose button was not created.
        for (var i = 0; i < buttons.Length; i++)
            buttons[i]?.EnableInClassList("ll-toggle-pill--active", i == selected);
    }

    private static VisualElement ControlRow(VisualElement parent, string key, string fallback)
    {
        var row = new VisualElement();
        row.AddToClassList("ll-control-bar__row");
        parent.Add(row);
        // The label gets its text at once and is also bound so it can be relocalized later.
        var label = new Label(BetaDebugPanel.L(key, fallback));
        label.AddToClassList("ll-control-bar__label");
        row.Add(label);
        BetaDebugPanel.Bind(row, label, key, fallback);
        return row;
    }

    private static Button Pill(VisualElement parent, string text, Action action)
    {
        var b = new Button(action) { text = text };
        b.AddToClassList("ll-toggle-pill");
        parent.Add(b);
        return b;
    }
}
