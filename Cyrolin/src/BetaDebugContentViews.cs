/*
 * Builds two beta debug panels in UI Toolkit: a searchable consumable catalog and a character
 * editor. Each view creates a ScrollView under the given parent and reports user actions only by
 * passing BetaDebugRequest objects to the send callback, without applying any change itself. The
 * catalog rebuilds its list from the item database whenever the search text changes. The character
 * view is filled from a BetaDebugState through Accept and recomputes its point totals as stat
 * fields change. RefreshLanguage on either view rebuilds its dropdown choices from current
 * translations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;
using static BetaDebugPanel;

public sealed class BetaDebugCatalogView
{
    readonly DropdownField _item;
    readonly TextField _search;
    readonly Button _obtain;
    /// <summary>
    /// Filtered, name-sorted items; while the list is non-empty, dropdown index i refers to
    /// _matches[i].
    /// </summary>
    List<Item> _matches = new();
    public ScrollView Root { get; }

    public BetaDebugCatalogView(VisualElement parent, Action<BetaDebugRequest> send)
    {
        Root = new ScrollView { style = { flexGrow = 1 } }; parent.Add(Root);
        Text(Root, "potions.hint", "Obtain health, mana and other consumables. Each item keeps its normal charges and use requirements.");
        _search = new TextField(L("potions.search", "Search potions and consumables"));
        Field(Root, _search);
        Bind(Root, _search.labelElement, "potions.search", "Search potions and consumables");
        _item = new DropdownField(L("potions.item", "Potion or consumable"), new List<string> { "—" }, 0);
        Field(Root, _item);
        Bind(Root, _item.labelElement, "potions.item", "Potion or consumable");
        var quantity = Number(Root, "potions.quantity", "Quantity (1–10)", 1);
        _obtain = Button(Root, "potions.obtain", "Obtain consumable", () =>
        {
            // An empty catalog still shows one placeholder choice at index 0, so this bounds check
            // keeps a click from sending a request with no item behind it.
            if (_item.index >= 0 && _item.index < _matches.Count)
                send(new BetaDebugRequest
                {
                    action = BetaDebugAction.ObtainPotions,
                    value = quantity.value,
                    itemIds = new[] { _matches[_item.index].ItemID }
                });
        });
        // Every search edit rebuilds the list, and the call below fills it once before any input.
        _search.RegisterValueChangedCallback(_ => RefreshCatalog());
        RefreshCatalog();
    }
    /// <summary>
    /// Rebuilds the displayed names without refiltering; with no matches it shows the placeholder
    /// instead.
    /// </summary>
    public void RefreshLanguage() => Choices(_item, _matches.Count > 0
        ? _matches.Select(Name).ToList()
        : new() { L("noitems", "No matching items") });

    public void RefreshCatalog()
    {
        // Keeps the selected item's ID, or -1 when nothing valid is selected, so a new search
        // keeps that item selected if it still matches.
        var previous = _item.index >= 0 && _item.index < _matches.Count ? _matches[_item.index].ItemID : -1;
        // A missing helper or database gives an empty list instead of an exception. The filter is
        // a case-insensitive substring test on the displayed name, and a null search text matches
        // every consumable.
        _matches = (ObjectHelper.Current?.ItemDatabase?.items ?? new List<Item>())
            .Where(BetaDebugRules.IsPotion)
            .Where(i => Name(i).IndexOf(_search.value ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(Name).ToList();
        _item.choices = _matches.Count > 0
            ? _matches.Select(Name).ToList()
            : new List<string> { L("noitems", "No matching items") };
        // FindIndex returns -1 when the previous item is gone, and Math.Max turns that into 0,
        // which selects the first match or the placeholder. Example: previous ID 12 now at
        // position 3 gives index 3.
        _item.index = Math.Max(0, _matches.FindIndex(i => i.ItemID == previous));
        _item.SetEnabled(_matches.Count > 0);
        _obtain.SetEnabled(_matches.Count > 0);
    }

    /// <summary>
    /// Uses the item.name.&lt;ID&gt; translation; without one, the text falls back to the word for
    /// item followed by the ID, e.g. Item 42.
    /// </summary>
    static string Name(Item item) => ArmoryLocalizationHelper.LocalizeWithFallback(
        "item.name." + item.ItemID, L("item", "Item") + " " + item.ItemID);
}

public sealed class BetaDebugCharacterView
{
    /// <summary>
    /// Both arrays have nine slots, but AddStats creates visible fields only for slots 0 to 7; slot
    /// 8 holds a detached field left at 0, which still goes into the SetStats arrays and the pool
    /// sums.
    /// </summary>
    readonly IntegerField[] _levelStats = new IntegerField[9], _rebirthStats = new IntegerField[9];
    readonly IntegerField _level, _rebirths, _difficulty, _karma;
    readonly Label _limits, _pool;
    /// <summary>
    /// Point budgets from the last accepted state, shown by PoolText after each current total.
    /// </summary>
    int _levelBudget, _rebirthBudget;
    BetaDebugState _state;
    readonly DropdownField _effectElement, _effectKind;

    public ScrollView Root { get; private set; }
    public BetaDebugCharacterView(VisualElement parent, Action<BetaDebugRequest> send)
    {
        Root = new ScrollView { style = { flexGrow = 1 } }; parent.Add(Root);
        _limits = Text(Root, "character.hint", "Set your level or rebirths, then assign the available points.");
        Text(Root, "character.resetwarning", "A level change resets level point allocation. A rebirth change resets both point allocations.");

        Text(Root, "difficulty.hint", "Test any tier from 1 to 50 instantly. No teleport or unlock requirements. Relog restores your normal tier; test kills do not unlock tiers.");
        _difficulty = Number(Root, "difficulty.tier", "Test difficulty tier (1–50)", 1);
        Button(Root, "difficulty.apply", "Apply test tier", () => send(new BetaDebugRequest {
            action = BetaDebugAction.SetDifficulty, value = _difficulty.value }));

        Text(Root, "effects.hint", "Personal effects cause real damage to you only. Select an element and force any effect.");
        // Dropdown positions follow Enum.GetValues order, so the send lambdas can turn a selected
        // index back into an enum value; the element list starts on its second entry.
        _effectElement = new DropdownField(L("effects.element", "Element"), ElementChoices(), 1);
        Field(Root, _effectElement);
        _effectKind = new DropdownField(L("effects.kind", "Effect"), EffectChoices(), 0);
        Field(Root, _effectKind);
        Bind(Root, _effectElement.labelElement, "effects.element", "Element");
        Bind(Root, _effectKind.labelElement, "effects.kind", "Effect");
        // The effect kind goes in value and the element in quality, each as the enum's integer
        // value at the selected dropdown position.
        Button(Root, "effects.force", "Spawn personal effect", () => send(new BetaDebugRequest {
            action = BetaDebugAction.PersonalEffect, value = (int)Enum.GetValues(typeof(PersonalHazardKind)).GetValue(_effectKind.index),
            quality = (int)Enum.GetValues(typeof(ElementType)).GetValue(_effectElement.index) }));
        Button(Root, "effects.clear", "Clear personal effects", () => send(new BetaDebugRequest {
            action = BetaDebugAction.ClearPersonalEffects }));

        _level = Number(Root, "level", "Player level", 1);
        Button(Root, "applylevel", "Apply level", () => send(new BetaDebugRequest {
            action = BetaDebugAction.SetLevel, value = _level.value }));
        _rebirths = Number(Root, "rebirths", "Rebirths", 0);
        Button(Root, "applyrebirths", "Apply rebirths", () => send(new BetaDebugRequest {
            action = BetaDebugAction.SetRebirth, value = _rebirths.value }));
        _karma = Number(Root, "karma", "Karma (below 0 = outlaw)", 0);
        Button(Root, "applykarma", "Set karma", () => send(new BetaDebugRequest {
            action = BetaDebugAction.SetKarma, value = _karma.value }));

        _pool = Text(Root, "stats.hint", "Stat values replace your current allocation. Unspent points remain available.");
        // Before Accept has stored a state this text is the general hint; afterward it is the
        // limits line built from that state.
        Bind(Root, _limits, () => _state == null
            ? L("character.hint", "Set your level or rebirths, then assign the available points.")
            : LimitsText(_state));
        Bind(Root, _pool, PoolText);
        AddStats(_levelStats, "levelstats", "Level points");
        AddStats(_rebirthStats, "rebirthstats", "Rebirth points");
        Button(Root, "applystats", "Apply stats", () => send(new BetaDebugRequest
        {
            action = BetaDebugAction.SetStats,
            levelStats = _levelStats.Select(f => f.value).ToArray(),
            rebirthStats = _rebirthStats.Select(f => f.value).ToArray()
        }));
    }
    /// <summary>
    /// Fills the template with the state's level cap and minimum rebirths plus the ServerMaxRebirth
    /// result.
    /// </summary>
    internal static string LimitsText(BetaDebugState state) =>
        string.Format(L("character.limits", "Level: 1–{0}. Rebirths: {1}–{2}. The server validates each change."),
            state.levelCap, state.minRebirths, ServerMaxRebirth());
    public void RefreshLanguage()
    {
        Choices(_effectElement, ElementChoices());
        Choices(_effectKind, EffectChoices());
    }
    static List<string> ElementChoices() => Enum.GetValues(typeof(ElementType)).Cast<ElementType>()
        .Select(element => ArmoryLocalizationHelper.LocalizeWithFallback(
            "ui.difficulty.element." + element.ToString().ToLowerInvariant(), element.ToString())).ToList();
    static List<string> EffectChoices() => Enum.GetValues(typeof(PersonalHazardKind)).Cast<PersonalHazardKind>()
        .Select(effect => L("effects.kind." + effect.ToString().ToLowerInvariant(), effect.ToString())).ToList();
    /// <summary>
    /// Loads a state snapshot into the form. SetValueWithoutNotify keeps the stat fields' change
    /// callbacks from firing, so the pool line is rebuilt once by RefreshPool at the end instead of
    /// once per field.
    /// </summary>
    public void Accept(BetaDebugState state)
    {
        _state = state; _difficulty.SetValueWithoutNotify(state.difficultyStep);
        _level.SetValueWithoutNotify(state.level); _rebirths.SetValueWithoutNotify(state.rebirths);
        _levelBudget = state.levelPoints; _rebirthBudget = state.rebirthPoints;
        _limits.text = LimitsText(state);
        for (var i = 0; i < 8; i++)
        {
            // A null or shorter array leaves the missing slots at 0; e.g. a six-entry array sets
            // slots 6 and 7 to 0.
            _levelStats[i].SetValueWithoutNotify(state.levelStats != null && i < state.levelStats.Length ? state.levelStats[i] : 0);
            _rebirthStats[i].SetValueWithoutNotify(state.rebirthStats != null && i < state.rebirthStats.Length ? state.rebirthStats[i] : 0);
        }
        RefreshPool();
    }
    /// <summary>
    /// Adds a section title, then creates the first eight stat fields on Root and puts a detached
    /// zero field in slot 8.
    /// </summary>
    void AddStats(IntegerField[] fields, string key, string fallback)
    {
        Text(Root, key, fallback).AddToClassList("ll-section-title");
        string[] labels = { "Strength", "Dexterity", "Intelligence", "Stamina", "Wisdom", "Defense", "Magic defense", "Agility", "Luck" };
        string[] keys = { "str", "dex", "int", "sta", "wis", "def", "mdef", "agi", "lck" };
        fields[8] = new IntegerField { value = 0 };
        for (var i = 0; i < 8; i++)
        {
            fields[i] = Number(Root, "stat." + keys[i], labels[i], 0);
            // Each edit recomputes the pool line so the totals update while typing.
            fields[i].RegisterValueChangedCallback(_ => RefreshPool());
        }
    }
    void RefreshPool()
    {
        _pool.text = PoolText();
    }
    string PoolText()
    {
        // Summing as long keeps nine values near int.MaxValue from overflowing. Example: level
        // fields 10, 5 and zeros with a budget of 20 give Level points: 15/20.
        var level = _levelStats.Where(f => f != null).Sum(f => (long)f.value);
        var rebirth = _rebirthStats.Where(f => f != null).Sum(f => (long)f.value);
        return string.Format(L("stats.pool", "Level points: {0}/{1}. Rebirth points: {2}/{3}. No per-stat limit. Values replace your allocation."),
            level, _levelBudget, rebirth, _rebirthBudget);
    }
}
