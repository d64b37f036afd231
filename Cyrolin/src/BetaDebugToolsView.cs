/*
 * Builds a scrollable panel of debug controls inside a parent element and turns each button press
 * into a BetaDebugRequest passed to the send callback. The travel list starts with a placeholder
 * and is filled later through Accept. Accept stores the snapshot so that RefreshLanguage can
 * rebuild localized dropdown labels without changing the ids behind them. The town, node and
 * region dropdowns map their selected index onto parallel arrays by position, so labels and values
 * must be built in the same order. Clearing the bag goes through a confirmation card that is shown
 * and hidden through its display style.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Structured tools in the beta clipboard panel. Travel destinations,
/// numeric inputs, toggles and the teleport action don't fit the command
/// box's text-only round trip; they come back in the debug state instead.
/// </summary>
public sealed class BetaDebugToolsView
{
    /// <summary>
    /// Every section is added as a child of this ScrollView, and the ScrollView is appended to the
    /// parent passed to the constructor.
    /// </summary>
    public ScrollView Root { get; private set; }
    private readonly DropdownField _town;
    private readonly IntegerField _gold;
    private readonly VisualElement _confirmation;
    private readonly Action<BetaDebugRequest> _send;
    private BetaDebugState _state;
    /// <summary>
    /// Matches the town dropdown entries by position; it stays empty until Accept runs, so Teleport
    /// sends nothing before the first snapshot.
    /// </summary>
    private int[] _townIds = new int[0];

    public BetaDebugToolsView(VisualElement parent, Action<BetaDebugRequest> send)
    {
        _send = send;
        Root = new ScrollView();
        Root.style.flexGrow = 1;
        parent.Add(Root);
        //  UI palette selector in the editor and the dev build.
        if (Application.isEditor || Application.identifier == "com.project7.project7dev")
        {
            var palettes = new VisualElement { name = "beta-ui-palettes" };
            Root.Add(palettes);
            BetaDebugPanel.Text(palettes, "palette", "UI palette").AddToClassList("ll-section-title");
            var row = BetaDebugPanel.Row(palettes);
            foreach (var preset in UiPalette.PresetNames)
                BetaDebugPanel.Button(row, "palette-" + preset, () => preset, () => UiPalette.Apply(preset));
        }
        // Editor + dev-playtest dye controls.
        if (PlayerAnimatorC.DyeDevEnabled)
            BuildDyeControls();

        // --- Travel ---
        BetaDebugPanel.Text(Root, "travel", "Travel").AddToClassList("ll-section-title");
        // The single placeholder entry sits at index 0, and the bounds check in Teleport rejects
        // it while _townIds is empty.
        _town = new DropdownField(BetaDebugPanel.L("town", "Town"),
            new List<string> { BetaDebugPanel.L("notowns", "No available towns") }, 0);
        BetaDebugPanel.Field(Root, _town);
        BetaDebugPanel.Bind(Root, _town.labelElement, "town", "Town");
        BetaDebugPanel.Button(Root, "teleport", "Teleport", () =>
        {
            // A selected index outside _townIds sends nothing; a valid index picks the town id at
            // the same position.
            if (_town.index >= 0 && _town.index < _townIds.Length)
                send(new BetaDebugRequest { action = BetaDebugAction.Teleport, value = _townIds[_town.index] });
        });

        // --- Supplies ---
        BetaDebugPanel.Text(Root, "supplies", "Supplies & recovery").AddToClassList("ll-section-title");
        // Defaults to 100000, and Add gold sends the field's value as entered.
        _gold = BetaDebugPanel.Number(Root, "gold", "Gold to add", 100000);
        BetaDebugPanel.Text(Root, "goldlimit", "Maximum per request: 500,000,000.");
        BetaDebugPanel.Button(Root, "addgold", "Add gold", () =>
            send(new BetaDebugRequest { action = BetaDebugAction.AddGold, value = _gold.value }));
        BetaDebugPanel.Text(Root, "gems", "Gems");
        var gems = BetaDebugPanel.Row(Root);
        gems.name = "beta-gems-row";
        foreach (var steps in GemSteps)
        {
            var amount = steps;
            // The label is built lazily with invariant N0 formatting, so 10000 reads "+10,000"
            // whatever the device culture.
            BetaDebugPanel.Button(gems, "gems-" + amount, () => "+" + amount.ToString("N0", CultureInfo.InvariantCulture),
                () => send(new BetaDebugRequest { action = BetaDebugAction.AddGems, value = amount }));
        }
        BetaDebugPanel.Button(gems, "gems-zero", "Set to 0",
            () => send(new BetaDebugRequest { action = BetaDebugAction.ClearGems }));
        BetaDebugPanel.Text(Root, "minion.seeds", "Minion seeds");
        // SeedRegionChoices maps MinionRules.SEED_REGIONS in order, so the dropdown index also
        // indexes that array; the request carries the index, not the region itself.
        _seedRegion = new DropdownField(BetaDebugPanel.L("minion.region", "Hunt region"), SeedRegionChoices(), 0);
        _seedRegion.name = "beta-minion-region";
        BetaDebugPanel.Field(Root, _seedRegion);
        BetaDebugPanel.Bind(Root, _seedRegion.labelElement, "minion.region", "Hunt region");
        var seeds = BetaDebugPanel.Row(Root);
        seeds.name = "beta-minion-row";
        var getSeed = BetaDebugPanel.Button(seeds, "minion.seed", "Get seed", () =>
        {
            if (_seedRegion.index >= 0 && _seedRegion.index < MinionRules.SEED_REGIONS.Length)
                _send(new BetaDebugRequest { action = BetaDebugAction.MinionSeed, value = _seedRegion.index });
        });
        // The localized text may place {0} anywhere; it is replaced with 3000 formatted as
        // "3,000".
        var countKills = BetaDebugPanel.Button(seeds, "minion.kills", () =>
            BetaDebugPanel.L("minion.kills", "Count {0} kills").Replace("{0}", 3000.ToString("N0", CultureInfo.InvariantCulture)), () =>
                _send(new BetaDebugRequest { action = BetaDebugAction.MinionSeedKills }));
        // The closure keeps the last scale applied, so later geometry events at the same scale,
        // including those caused by these style changes, return early.
        var touchScale = 0f;
        seeds.RegisterCallback<GeometryChangedEvent>(_ =>
        {
            // Before the row is attached to a panel there is no scale; it falls back to 0 and the
            // handler waits for a later event.
            var scale = seeds.panel?.scaledPixelsPerPoint ?? 0f;
            if (scale <= 0f || Mathf.Approximately(scale, touchScale)) return;
            touchScale = scale;
            // 1/scale is one physical pixel expressed in points, so at scale 2 the control gets
            // TouchFloor(2) plus half a point.
            var control = UiScale.TouchFloor(scale) + 1f / scale;
            foreach (var element in new VisualElement[] { getSeed, countKills, _seedRegion })
            {
                element.style.minHeight = control;
                // The buttons get both a minimum height and a minimum width; the region dropdown
                // gets only the height.
                if (element is Button) element.style.minWidth = control;
            }
        });
        BetaDebugPanel.Button(Root, "heal", "Restore health and mana", () =>
            send(new BetaDebugRequest { action = BetaDebugAction.Heal }));

        // --- Nodes ---
        BetaDebugPanel.Text(Root, "nodes", "Gathering nodes").AddToClassList("ll-section-title");
        // NodeChoices and NodeValues both list AllWithFibres first and then the fishing biomes, so
        // the index maps a label onto its value.
        _node = new DropdownField(BetaDebugPanel.L("node", "Node"), NodeChoices(), 0);
        BetaDebugPanel.Field(Root, _node);
        BetaDebugPanel.Bind(Root, _node.labelElement, "node", "Node");
        BetaDebugPanel.Button(Root, "spawn_node", "Spawn beside me", () =>
        {
            if (_node.index >= 0 && _node.index < NodeValues.Length)
                send(new BetaDebugRequest { action = BetaDebugAction.SpawnNode, value = NodeValues[_node.index] });
        });

        // --- Combat checks ---
        BetaDebugPanel.Text(Root, "checks", "Combat checks").AddToClassList("ll-section-title");
        BetaDebugPanel.Button(Root, "spill_orbs", "Drop 40 orbs (test server)",
            () => send(new BetaDebugRequest { action = BetaDebugAction.SpillOrbs }));
        BetaDebugPanel.Button(Root, "deliver_orbs", "Deliver carried orbs (test server)",
            () => send(new BetaDebugRequest { action = BetaDebugAction.DeliverOrbs }));
        // Opens locally through BetaDebugPanel; no request is sent.
        BetaDebugPanel.Button(Root, "difficulty", "Open difficulty", BetaDebugPanel.OpenDifficulty);
        BetaDebugPanel.Button(Root, "report", "Show elemental report in chat",
            () => send(new BetaDebugRequest { action = BetaDebugAction.Report }));

        // --- Inventory ---
        BetaDebugPanel.Text(Root, "inventory", "Inventory").AddToClassList("ll-section-title");
        // Only reveals the confirmation card; nothing is sent until the confirm button is pressed.
        BetaDebugPanel.Button(Root, "clear", "Clear bag...", BeginClear);

        // Clearing the bag cannot be undone, so it asks for confirmation.
        // The second request is created by this panel's own action.
        _confirmation = new VisualElement();
        _confirmation.AddToClassList("ll-section-card");
        Root.Add(_confirmation);
        BetaDebugPanel.Text(_confirmation, "clear.warning",
            "Delete every item in your bag? Equipped items and bank items stay. This cannot be undone.");
        BetaDebugPanel.Button(_confirmation, "clear.confirm", "Delete all bag items", ConfirmClear);
        BetaDebugPanel.Button(_confirmation, "cancel", "Cancel", CancelClear);
        // Starts with the confirmation card hidden.
        CancelClear();
    }

    /// <summary>
    /// Dye changes are applied straight to the local player's animator and never go through send.
    /// "keep" is prepended as entry 0 of every list, so each field starts on it.
    /// </summary>
    private void BuildDyeControls()
    {
        BetaDebugPanel.Text(Root, "dye.title", "Skin dye prototype").AddToClassList("ll-section-title");
        var cloth = new List<string> { "keep" };
        cloth.AddRange(SkinDye.Cloth.Keys);
        var metal = new List<string> { "keep" };
        metal.AddRange(SkinDye.Metal.Keys);
        var main = new DropdownField("Main", cloth, 0);
        // Accent gets its own copy of the cloth list, so the two dropdowns do not share one
        // choices list.
        var accent = new DropdownField("Accent", new List<string>(cloth), 0);
        var metalField = new DropdownField("Metal", metal, 0);
        BetaDebugPanel.Field(Root, main);
        BetaDebugPanel.Field(Root, accent);
        BetaDebugPanel.Field(Root, metalField);
        var glow = new Toggle("Glowing trim");
        BetaDebugPanel.Field(Root, glow);
        BetaDebugPanel.Button(Root, "dye.apply", "Apply local dye", () =>
        {
            // Does nothing when there is no current helper, no local player, or no PlayerAnimatorC
            // on that player.
            var player = ObjectHelper.Current?.LocalPlayerObject;
            if (player != null && player.TryGetComponent<PlayerAnimatorC>(out var anim))
                anim.SetDevDye(main.value, accent.value, metalField.value, glow.value);
        });
        BetaDebugPanel.Button(Root, "dye.clear", "Remove local dye", () =>
        {
            var player = ObjectHelper.Current?.LocalPlayerObject;
            if (player != null && player.TryGetComponent<PlayerAnimatorC>(out var anim))
                anim.SetDevDye("keep", "keep", "keep", false);
        });
    }


    //  Values match GatheringNodeKind ids and the fishing command's 1000+N
    //  convention.
    private static readonly int[] NodeValues = GatheringNodeKinds.AllWithFibres.Select(k => k.Id)
        .Concat(Enumerable.Range(1000, BetaDebugRules.FISHING_BIOMES.Length)).ToArray();
    /// <summary>
    /// One "+N" gems button is created for each entry, in this order, before the "Set to 0" button.
    /// </summary>
    public static readonly int[] GemSteps = new[] { 100, 1000, 10000 };

    /// <summary>Node picker labels: material name for gathering nodes,
    /// "Fishing spot: Ocean" for fishing.</summary>
    private static List<string> NodeChoices()
    {
        // Uses the same AllWithFibres order as NodeValues; the item's enum name is the fallback
        // when no translation exists.
        var gathering = GatheringNodeKinds.AllWithFibres.Select(k =>
            ArmoryLocalizationHelper.LocalizeWithFallback("material.name." + (int)k.Item, k.Item.ToString()));
        var fishing = BetaDebugPanel.L("node.fishing", "Fishing spot: {0}");
        // Fishing labels follow the gathering labels, one for each FISHING_BIOMES entry, with {0}
        // replaced by the localized biome name.
        return gathering.Concat(BetaDebugRules.FISHING_BIOMES
            .Select(b => fishing.Replace("{0}", FishingLocalization.Biome(b)))).ToList();
    }

    /// <summary>
    /// Each label reads "region (family)", with the family localized and its enum name as the
    /// fallback.
    /// </summary>
    private static List<string> SeedRegionChoices()
    {
        return MinionRules.SEED_REGIONS
            .Select(region => MinionWindowView.RegionName(region) + " (" +
                ArmoryLocalizationHelper.LocalizeWithFallback("ui.minions.family." + (int)MinionRules.FamilyOf(region), MinionRules.FamilyOf(region).ToString()) + ")")
            .ToList();
    }

    /// <summary>Region, node and travel names must follow the selected
    /// language even while the tools tab is already visible.</summary>
    public void RefreshLanguage()
    {
        // Only the labels are replaced; _townIds and the node and region arrays keep their order,
        // so existing indexes still map to the same values.
        BetaDebugPanel.Choices(_seedRegion, SeedRegionChoices());
        BetaDebugPanel.Choices(_node, NodeChoices());
        // Uses the same placeholder rule as Accept, applied to the stored snapshot.
        BetaDebugPanel.Choices(_town, _state?.townNames == null || _state.townNames.Length !=
            _townIds.Length || _townIds.Length == 0
            ? new List<string> { BetaDebugPanel.L("notowns", "No available towns") }
            : _state.townNames.Select(TownName).ToList());
    }

    /// <summary>Refills the travel list from the toolbox's snapshot.</summary>
    public void Accept(BetaDebugState state)
    {
        // Keeps the snapshot for RefreshLanguage; a null townIds becomes an empty array.
        _state = state;
        _townIds = state.townIds ?? new int[0];
        // Missing town names, empty ids, or name and id counts that differ show the placeholder
        // instead of the town names.
        _town.choices = state.townNames == null || state.townNames.Length != _townIds.Length ||
            _townIds.Length == 0 ? new List<string> { BetaDebugPanel.L("notowns", "No available towns") } :
            state.townNames.Select(TownName).ToList();
        // Selection returns to the first entry, and the CancelClear call below hides any pending
        // confirmation whenever a new snapshot arrives.
        _town.index = 0;
        CancelClear();
    }

    private void BeginClear() => _confirmation.style.display = DisplayStyle.Flex;
    private void ConfirmClear()
    {
        // A confirm that arrives while the card is hidden is ignored.
        if (_confirmation.style.display.value != DisplayStyle.Flex) return;
        // The card is hidden before sending, so a second click returns at the check above and does
        // not send again.
        CancelClear();
        // The request carries confirmed = true; it is created only here, after the card has been
        // shown.
        _send(new BetaDebugRequest { action = BetaDebugAction.ClearBag, confirmed = true });
    }

    /// <summary>Town names follow the selected language; the lookup keys
    /// stay stable.</summary>
    private static string TownName(string name) =>
        ArmoryLocalizationHelper.LocalizeWithFallback(
            name == "observers" ? "names.place.observers" : name == "newrynthia" ? "names.town.new.rynthia" : "names.town." + name, name);
    /// <summary>
    /// Public, so callers outside the view can also dismiss a pending clear; the constructor and
    /// Accept use it too.
    /// </summary>
    public void CancelClear() => _confirmation.style.display = DisplayStyle.None;

    /// <summary>
    /// Assigned once in the constructor and read later by RefreshLanguage and the spawn button.
    /// </summary>
    private readonly DropdownField _node;
    private readonly DropdownField _seedRegion;
}
