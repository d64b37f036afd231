/*
 * Drives the free attribute point tab: the player picks a pool (level or rebirth points) and an
 * attribute, and steps pending points up or down in a PointsSpendModel until Save or Undo. Bind
 * must run first; it wires the buttons and named labels to callbacks that change the model, and
 * each change calls Refresh. Refresh reads a PlayerStatsCache and redraws the pool options, the
 * cards, the focus panel and the save bar. When EnableV3 has rebuilt the panel, it also runs the
 * V3 pass. Many refresh helpers cache their last inputs and formatted strings, so text is rebuilt
 * only when a number, the pool or the language changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Assets.SimpleLocalization;
using UnityEngine.UIElements;

/// <summary>
/// Free-attribute-point allocation tab for PlayerStatsPanelView.
/// Pending spend lives in <see cref="PointsSpendModel"/> until Save.
/// </summary>
public sealed class PointsSubView
{
    /// <summary>
    /// One array of derived stat keys per spendable attribute index, built once for all instances;
    /// the fixed size of 8 matches the other per-attribute arrays.
    /// </summary>
    private static readonly PlayerStatKey[][] DerivedKeys = CreateDerivedKeys();
    /// <summary>
    /// Preview rows per attribute, built lazily by DerivedRows and reused so each row keeps its
    /// label and cached values.
    /// </summary>
    private readonly DerivedPreviewRow[][] _derivedRows = new DerivedPreviewRow[8][];
    /// <summary>
    /// Attribute whose derived rows are in the container now; -1 forces a clear on the first V3
    /// derived refresh.
    /// </summary>
    private int _derivedStat = -1;

    /// <summary>
    /// One derived-stat preview line ("name  before → after"). It caches its last inputs so
    /// repeated refreshes skip formatting.
    /// </summary>
    private sealed class DerivedPreviewRow
    {
        public readonly PlayerStatCatalogEntry Catalog;
        public readonly Label Label = PlayerStatsV3UI.Label(string.Empty, "ps-points-derived-row");
        private float _now;
        private float _after;
        private string _language;
        private bool _hasValue;
        private bool _visible;

        public DerivedPreviewRow(PlayerStatCatalogEntry catalog) { Catalog = catalog; }

        /// <summary>
        /// Returns whether the row should be shown. It is shown only when the formatted before and
        /// after strings differ, so a change too small to show at the entry's decimals hides the
        /// row. The result is cached until now, after or the language changes.
        /// </summary>
        public bool Refresh(float now, float after)
        {
            string language = LocalizationManager.Language;
            // Equals is used on the floats so an unchanged NaN still counts as a cache hit.
            if (_hasValue && _now.Equals(now) && _after.Equals(after) && _language == language) return _visible;
            _hasValue = true; _now = now; _after = after; _language = language;
            string before = PlayerStatsFormat.FormatValue(Catalog.Unit, now, Catalog.Decimals);
            string next = PlayerStatsFormat.FormatValue(Catalog.Unit, after, Catalog.Decimals);
            _visible = before != next;
            // The label text is written only when visible; a hidden row keeps its old text until
            // it shows again.
            if (_visible) Label.text = PlayerStatsV3UI.StatLabel(Catalog) + "  " + before + " → " + next;
            return _visible;
        }
    }

    private static PlayerStatKey[][] CreateDerivedKeys()
    {
        // Index stat maps to SpendableAttributeKeys[stat], so the key order must match the card
        // order that BindCard uses.
        var keys = new PlayerStatKey[8][];
        for (int stat = 0; stat < keys.Length; stat++)
            keys[stat] = PlayerStatsSpendMath.DerivedFor(PlayerStatCatalog.SpendableAttributeKeys[stat]);
        return keys;
    }

    private DerivedPreviewRow[] DerivedRows(int stat)
    {
        // Built once per attribute. An entry stays null when the catalog has no metadata for that
        // derived key, and RefreshV3Derived skips null entries.
        if (_derivedRows[stat] != null) return _derivedRows[stat];
        var rows = new DerivedPreviewRow[DerivedKeys[stat].Length];
        for (int i = 0; i < rows.Length; i++)
            if (PlayerStatCatalog.TryGet(DerivedKeys[stat][i], out PlayerStatCatalogEntry meta))
                rows[i] = new DerivedPreviewRow(meta);
        _derivedRows[stat] = rows;
        return rows;
    }

    /// <summary>
    /// Invoked at the start of every V3 refresh pass, so subscribers are told on each Refresh, even
    /// when nothing visible changed.
    /// </summary>
    public System.Action PresentationChanged { get; set; }
    /// <summary>
    /// Read when Bind and EnableV3 create localized labels, so it must be set before those calls.
    /// </summary>
    public LocalizedVisualTree Localization { get; set; }
    private bool _v3;
    private Label _v3Budget;
    private VisualElement _selectedIcon;
    private VisualElement _derived;
    private bool _hasV3Text;
    /// <summary>
    /// Per-card V3 text caches, indexed like _cards.
    /// </summary>
    private readonly V3CardText[] _v3CardText = new V3CardText[8];
    /// <summary>
    /// Last summed pending (level plus rebirth) per attribute, used to detect when the unsaved
    /// summary must be rebuilt.
    /// </summary>
    private readonly int[] _v3SummaryPending = new int[8];
    private int _v3Remaining, _v3IconStat = -1;
    private string _v3IconName;
    private string _v3Language, _v3BudgetText, _v3LevelText, _v3RebirthText, _v3AllText, _v3SummaryText;
    /// <summary>
    /// Rebuilds the spend panel into the V3 layout. It uses labels and buttons found by Bind, so
    /// Bind must run first. It walks up from the first card to the nearest ancestor with the ps-v3
    /// class (or the root) and looks up the pools and split containers under it. The old spend
    /// panel is cleared and moved into the split. It is then filled with the icon heading, the
    /// now/after/added columns, the derived container and the step pads. The text caches are reset
    /// so the next refresh rewrites everything.
    /// </summary>
    public void EnableV3()
    {
        _v3 = true; _hasV3Text = false; _v3IconStat = -1;
        VisualElement shell = _cards[0].Card;
        while (shell.parent != null && !shell.ClassListContains("ps-v3")) shell = shell.parent;
        _v3Budget = PlayerStatsV3UI.Label("", "ps-points-budget");
        _v3Budget.name = "ps-points-budget";
        shell.Q("ps-v3-pools").Add(_v3Budget);
        var focus = shell.Q<VisualElement>(className: "ps-spend-panel");
        focus.RemoveFromClassList("ll-section-card"); focus.AddToClassList("ps-points-focus");
        focus.name = "ps-points-focus"; focus.Clear(); shell.Q("ps-points-split").Add(focus);
        var heading = PlayerStatsV3UI.Element("", "ps-points-focus-heading");
        _selectedIcon = PlayerStatsV3UI.Icon(PlayerStatsV3UI.StatIcon(global::PlayerStatKey.Str));
        heading.Add(_selectedIcon);
        heading.Add(_spendStatName);
        focus.Add(heading); focus.Add(_spendGain);
        VisualElement numbers = PlayerStatsV3UI.Element("", "ps-points-numbers");
        numbers.Add(NumberColumn("ui.playerstats.points.now", "Now", _spendCurrent));
        numbers.Add(PlayerStatsV3UI.Label("→", "ps-points-arrow"));
        numbers.Add(NumberColumn("ui.playerstats.points.afterconfirm", "After confirm", _spendNext));
        numbers.Add(NumberColumn("ui.playerstats.points.addednow", "Added now", _spendAllocated));
        focus.Add(numbers);
        _derived = PlayerStatsV3UI.Element("", "ps-points-derived"); _derived.name = "ps-points-derived"; focus.Add(_derived);
        VisualElement quick = PlayerStatsV3UI.Element("", "ps-points-pad");
        quick.Add(_plus1); quick.Add(_plus5); quick.Add(_plusAll); focus.Add(quick);
        VisualElement adjust = PlayerStatsV3UI.Element("", "ps-points-pad ps-points-pad-small");
        adjust.Add(_minus1); adjust.Add(_clear); focus.Add(adjust);
    }
    /// <summary>
    /// Wraps a value label under a localized caption; the caption is recomputed through L when the
    /// language changes.
    /// </summary>
    private VisualElement NumberColumn(string key, string fallback, Label value)
    {
        VisualElement stack = PlayerStatsV3UI.Element("", "ps-points-number");
        stack.Add(PlayerStatsV3UI.LocalizedLabel(Localization, () => L(key, fallback), "ps-points-number-caption"));
        stack.Add(value);
        return stack;
    }
    /// <summary>
    /// Runs at the end of Refresh and does nothing until EnableV3. Its text overwrites some of the
    /// text Refresh just wrote (the pool option labels, +All and the pending summary). The
    /// remaining budget is the selected pool's free points minus all pending points in that pool:
    /// 10 free level points with 3 pending gives 7.
    /// </summary>
    private void RefreshV3Cards(PlayerStatsCache cache)
    {
        if (!_v3) return;
        PresentationChanged?.Invoke();
        int remaining = (_pool == Pool.Level ? cache.FreeLevelPoints : cache.FreeRebirthPoints) - SumPending(_pool == Pool.Level);
        string language = LocalizationManager.Language; bool languageChanged = !_hasV3Text || _v3Language != language;
        RefreshV3Budget(remaining, languageChanged);
        // The icon name is looked up only when the selection changes; SetUi2 is still applied on
        // every pass.
        if (_v3IconStat != _selectedStat) { _v3IconStat = _selectedStat; _v3IconName = PlayerStatsV3UI.StatIcon(PlayerStatCatalog.SpendableAttributeKeys[_selectedStat]); }
        AtlasIcon.SetUi2(_selectedIcon, _v3IconName);
        bool saving = _model.State == SpendModelState.Saving;
        for (int i = 0; i < _cards.Length; i++)
        {
            var key = PlayerStatCatalog.SpendableAttributeKeys[i];
            bool known = cache.TryGetSheetEntry(key, out StatSheetEntry entry) && entry.key != PlayerStatKey.Unknown;
            int pending = _pool == Pool.Level ? _model.PendingLevel(i) : _model.PendingRebirth(i);
            RefreshV3CardText(i, known, entry.value, pending);
            // In V3 the per-card badge is always hidden even though RefreshV3CardText fills its
            // text; pending amounts show through the summary instead.
            _cards[i].Badge.style.display = DisplayStyle.None;
            _cards[i].Card.EnableInClassList("ps-points-row-selected", i == _selectedStat);
            // Cards are disabled while a save is in flight, so clicks cannot change the selection
            // mid-save.
            _cards[i].Card.SetEnabled(!saving);
        }
        RefreshV3Derived(cache); RefreshV3Summary(languageChanged); _v3Language = language; _hasV3Text = true;
    }
    /// <summary>
    /// Budget and +All strings are rebuilt when the remaining count or the language changes; the
    /// pool names only on a language change.
    /// </summary>
    private void RefreshV3Budget(int remaining, bool languageChanged)
    {
        if (!_hasV3Text || _v3Remaining != remaining || languageChanged)
        { _v3BudgetText = L("ui.playerstats.points.left", "{0} points left to spend", remaining); _v3AllText = L("ui.playerstats.points.allcount", "+All ({0})", remaining); _v3Remaining = remaining; }
        if (languageChanged) { _v3LevelText = L("ui.playerstats.v3.levelpool", "Level points"); _v3RebirthText = L("ui.playerstats.v3.rebirthpool", "Rebirth points"); }
        // The pool options get plain names here, replacing the "· count" text that Refresh set.
        _v3Budget.text = _v3BudgetText; _poolLpOption.text = _v3LevelText; _poolRpOption.text = _v3RebirthText; _plusAll.text = _v3AllText;
    }
    private void RefreshV3CardText(int stat, bool known, float value, int pending)
    {
        // A ref into the array, so the cache updates below persist without copying back.
        ref var text = ref _v3CardText[stat];
        if (!_hasV3Text || !text.HasText || text.Known != known || !text.Value.Equals(value))
            text.ValueText = known ? PlayerStatsFormat.Flat(value) : "—";
        // The badge reads "+N" only for a positive pending amount; zero leaves it empty.
        if (!_hasV3Text || !text.HasText || text.Pending != pending)
            text.BadgeText = pending > 0 ? "+" + pending : string.Empty;
        text.HasText = true; text.Known = known; text.Value = value; text.Pending = pending;
        _cards[stat].Value.text = text.ValueText; _cards[stat].Badge.text = text.BadgeText;
    }
    /// <summary>
    /// Builds "Unsaved: ..." from per-attribute totals across both pools. For example, 2 level plus
    /// 1 rebirth point on one attribute gives "&lt;label&gt; +3". Attributes with nothing pending
    /// are left out, and with none pending the text is empty.
    /// </summary>
    private void RefreshV3Summary(bool languageChanged)
    {
        bool changed = !_hasV3Text || languageChanged;
        for (int i = 0; i < _cards.Length; i++) { int amount = _model.PendingLevel(i) + _model.PendingRebirth(i); if (_v3SummaryPending[i] != amount) changed = true; _v3SummaryPending[i] = amount; }
        if (changed)
        {
            var parts = new List<string>();
            for (int i = 0; i < _cards.Length; i++) if (_v3SummaryPending[i] > 0) parts.Add(PlayerStatsV3UI.AttributeLabel(PlayerStatCatalog.SpendableAttributeKeys[i]) + " +" + _v3SummaryPending[i]);
            _v3SummaryText = parts.Count == 0 ? string.Empty : L("ui.playerstats.points.unsavedstats", "Unsaved: {0}", string.Join(", ", parts));
        }
        _pendingSummary.text = _v3SummaryText;
    }
    /// <summary>
    /// Lists the derived stats of the selected attribute whose value would change after confirm.
    /// Visible rows are inserted at index count, so they keep the DerivedKeys order.
    /// </summary>
    private void RefreshV3Derived(PlayerStatsCache cache)
    {
        int stat = _selectedStat;
        // A selection change empties the container, so rows of the previous attribute are detached
        // before the new ones are inserted.
        if (_derivedStat != stat) { _derived.Clear(); _derivedStat = stat; }
        var key = PlayerStatCatalog.SpendableAttributeKeys[stat];
        bool known = cache.TryGetSheetEntry(key, out StatSheetEntry entry) && entry.key != PlayerStatKey.Unknown;
        float attributeAfter = known ? _model.PreviewTotal(stat, PlayerStatsSpendMath.BuildBaseInputs(cache, stat, entry.value)) : 0f;
        // The 0.0001 tolerance stops float noise from showing previews when nothing is pending on
        // this attribute.
        bool changed = known && System.Math.Abs(attributeAfter - entry.value) > 0.0001f;
        int count = 0;
        foreach (var row in DerivedRows(stat))
        {
            if (row == null) continue;
            bool metaKnown = cache.TryGetSheetEntry(row.Catalog.Key, out StatSheetEntry meta);
            // Rows are hidden when the attribute would not change or the derived stat has no known
            // sheet entry.
            bool visible = changed && metaKnown && meta.key != PlayerStatKey.Unknown;
            if (visible)
            {
                float derivedAfter = PlayerStatsSpendMath.PreviewDerived(cache, key, row.Catalog.Key, attributeAfter);
                visible = row.Refresh(meta.value, derivedAfter);
            }
            if (visible) { if (row.Label.parent != _derived) _derived.Insert(count, row.Label); count++; }
            else if (row.Label.parent == _derived) row.Label.RemoveFromHierarchy();
        }
        // The display style is written only when it differs, which avoids a style change on every
        // refresh.
        var display = count > 0 ? DisplayStyle.Flex : DisplayStyle.None; if (_derived.style.display.value != display) _derived.style.display = display;
    }

    /// <summary>
    /// Re-renders with a fresh cache; the text caches compare the current language and rebuild
    /// localized strings.
    /// </summary>
    public void RefreshLanguage()
    {
        Refresh(_cacheProvider?.Invoke());
    }

    /// <summary>
    /// Mutable struct per card: element handles plus the last inputs and strings used by
    /// RefreshCardText. Because it is a value type, a local copy must be written back into _cards.
    /// </summary>
    private struct CardRefs
    {
        public VisualElement Card;
        public Label Value, Caption, Gain, Badge, Pending;
        public Button Minus, Plus;
        public bool HasText;
        public float TextValue;
        public int TextSpent;
        public int TextRebirths;
        public int TextPending;
        public Pool TextPool;
        public string TextLanguage;
        public string ValueText;
        public string CaptionText;
        public string GainText;
        public string PendingText;
    }
    private struct V3CardText
    {
        public bool HasText, Known;
        public float Value;
        public int Pending;
        public string ValueText, BadgeText;
    }
    private enum Pool { Level, Rebirth }

    /// <summary>
    /// Indexed by spendable attribute; a card whose element was not found keeps a null Card and is
    /// skipped by RefreshCard.
    /// </summary>
    private readonly CardRefs[] _cards = new CardRefs[8];

    private Button _poolLpOption, _poolRpOption;

    private Label _spendStatName;
    private Label _spendCurrent;
    private Label _spendNext;
    private Label _spendGain;
    private Label _spendAllocated;

    private Button _clear, _minus1, _plus1, _plus5, _plusAll;

    private Label _pendingSummary;
    private Button _saveBtn, _discardBtn;
    private VisualElement _saveSpinner;

    /// <summary>
    /// Selected pool; Step, StepAll and every refresh read pending amounts and budgets from this
    /// pool only.
    /// </summary>
    private Pool _pool = Pool.Level;

    private int _selectedStat;

    private PointsSpendModel _model;
    private Func<PlayerStatsCache> _cacheProvider;
    private Action _onSaveRequested;
    private Action _onDiscardRequested;

    /// <summary>
    /// Stores the model, the cache source and the save/discard callbacks, then finds the elements
    /// by name and hooks up their events. Refresh does nothing until the model is set here.
    /// </summary>
    public void Bind(VisualElement root, PointsSubViewContext context)
    {
        _model = context.Model;
        _cacheProvider = context.CacheProvider;
        _onSaveRequested = context.OnSaveRequested;
        _onDiscardRequested = context.OnDiscardRequested;

        _poolLpOption = root.Q<Button>("ps-pool-lp-option");
        _poolRpOption = root.Q<Button>("ps-pool-rp-option");
        _poolLpOption.clicked += () => SetPool(Pool.Level);
        _poolRpOption.clicked += () => SetPool(Pool.Rebirth);

        // One card per spendable attribute, named from the lowercase attribute key.
        for (int i = 0; i < PlayerStatCatalog.SpendableAttributeKeys.Length; i++) BindCard(root, i);

        _spendStatName = root.Q<Label>("ps-spend-stat-name");
        _spendCurrent = root.Q<Label>("ps-spend-current-value");
        _spendNext = root.Q<Label>("ps-spend-next-value");
        _spendGain = root.Q<Label>("ps-spend-gain");
        _spendAllocated = root.Q<Label>("ps-spend-allocated");
        // The clear button reuses this element and is renamed below; _plus5 likewise reuses the
        // plus10 element with new text.
        _clear = root.Q<Button>("ps-spend-minus10");
        _minus1 = root.Q<Button>("ps-spend-minus1");
        _plus1 = root.Q<Button>("ps-spend-plus1");
        _plus5 = root.Q<Button>("ps-spend-plus10");
        _plusAll = root.Q<Button>("ps-spend-plusall");

        SetText(root.Q<Label>("ps-points-reset-caption"), "ui.playerstats.points.resetcaption", "Resetting points needs a reset potion.");

        _clear.name = "ps-spend-clear";
        _clear.clicked += ClearSelected;

        // Single steps are routed through LLHoldRepeat; +All is a plain click.
        _minus1.AddManipulator(new LLHoldRepeat(() => Step(-1)));
        _plus1.AddManipulator(new LLHoldRepeat(() => Step(+1)));
        _plus5.name = "ps-spend-plus5"; _plus5.text = "+5";
        _plus5.AddManipulator(new LLHoldRepeat(() => Step(+5)));
        _plusAll.clicked += StepAll;

        _pendingSummary = root.Q<Label>("ps-points-pending-summary");
        _saveBtn = root.Q<Button>("ps-points-save-btn");
        _discardBtn = root.Q<Button>("ps-points-discard-btn");
        _saveSpinner = root.Q<VisualElement>("ps-points-save-spinner");

        SetText(_discardBtn, "ui.playerstats.points.undoall", "Undo all");

        // Save and discard only raise the context callbacks; this view does not change the model
        // state itself.
        _saveBtn.clicked += () => _onSaveRequested?.Invoke();
        _discardBtn.clicked += () => _onDiscardRequested?.Invoke();

    }

    /// <summary>
    /// Full redraw. It returns early on a null cache or before Bind. The order matters: RefreshCard
    /// must run before RefreshSpendPanel, which copies the card's gain text, and the V3 pass runs
    /// last so its text wins.
    /// </summary>
    public void Refresh(PlayerStatsCache cache)
    {
        if (cache == null || _model == null) return;

        _poolLpOption.EnableInClassList("ll-segmented__option--selected", _pool == Pool.Level);
        _poolRpOption.EnableInClassList("ll-segmented__option--selected", _pool == Pool.Rebirth);
        // Each option shows its pool's free points minus what is pending there: 12 free with 5
        // pending shows 7.
        _poolLpOption.text = L("ui.playerstats.v3.poollevel", "Level points · {0}", cache.FreeLevelPoints - SumPending(level:true));
        _poolRpOption.text = L("ui.playerstats.v3.poolrebirth", "Rebirth points · {0}", cache.FreeRebirthPoints - SumPending(level:false));

        for (int i = 0; i < _cards.Length; i++) RefreshCard(cache, i);
        RefreshSpendPanel(cache);

        bool dirty = _model.HasPending();
        _pendingSummary.text = dirty
            ? L("ui.playerstats.points.unsaved", "Unsaved: +{0} LP, +{1} RP", SumPending(level: true), SumPending(level: false))
            : string.Empty;

        bool saving = _model.State == SpendModelState.Saving;
        // Save and Undo are enabled only when something is pending and no save is running.
        _saveBtn.SetEnabled(!saving && dirty);
        _discardBtn.SetEnabled(!saving && dirty);
        _saveSpinner.style.display = saving ? DisplayStyle.Flex : DisplayStyle.None;
        // The confirm count adds both pools: 3 level plus 2 rebirth pending gives "Confirm 5
        // points".
        _saveBtn.text = L("ui.playerstats.points.confirmcount", "Confirm {0} points", SumPending(true) + SumPending(false));

        _poolLpOption.SetEnabled(!saving);
        _poolRpOption.SetEnabled(!saving);

        RefreshV3Cards(cache);

    }

    /// <summary>Reset UI selection only (no model writes).</summary>
    public void ResetSelection()
    {
        // No Refresh is called here; the caller must redraw to show the reset.
        _pool = Pool.Level;
        _selectedStat = 0;
    }

    private void BindCard(VisualElement root, int stat)
    {
        // Element names come from the lowercase attribute key plus the "ps-point-card-" prefix and
        // a suffix per part.
        string suffix = PlayerStatCatalog.SpendableAttributeKeys[stat].ToString().ToLowerInvariant();
        string prefix = "ps-point-card-" + suffix;
        var card = root.Q<VisualElement>(prefix);
        var nameButton = root.Q<Button>(prefix + "-name");
        if (nameButton != null)
            PlayerStatsV3UI.Bind(
                Localization,
                nameButton,
                () => PlayerStatsV3UI.AttributeLabel(PlayerStatCatalog.SpendableAttributeKeys[stat]));
        _cards[stat] = new CardRefs
        {
            Card = card,
            Value = root.Q<Label>(prefix + "-value"),
            Caption = root.Q<Label>(prefix + "-caption"),
            Gain = root.Q<Label>(prefix + "-gain"),
            Badge = root.Q<Label>(prefix + "-badge"),
            Pending = root.Q<Label>(prefix + "-pending"),
            Minus = root.Q<Button>(prefix + "-minus"),
            Plus = root.Q<Button>(prefix + "-plus"),
        };
        // Card clicks go through SelectStat, which refreshes and ignores clicks during a save. The
        // card's own minus and plus set the selection directly before stepping, and Step's refresh
        // then redraws it as selected.
        int capturedStat = stat;
        card?.RegisterCallback<ClickEvent>(_ => SelectStat(capturedStat));
        _cards[stat].Minus.AddManipulator(new LLHoldRepeat(() => { _selectedStat = capturedStat; Step(-1); }));
        _cards[stat].Plus.AddManipulator(new LLHoldRepeat(() => { _selectedStat = capturedStat; Step(+1); }));
        if (nameButton != null) nameButton.clicked += () => SelectStat(capturedStat);
    }

    private void SetPool(Pool pool)
    {
        // The pool cannot change during a save, which keeps the displayed pool matching the
        // in-flight spend.
        if (_model.State == SpendModelState.Saving) return;
        _pool = pool;
        Refresh(_cacheProvider?.Invoke());
    }

    /// <summary>Selects a stat row when the index is in range. No-op while a save is in flight.</summary>
    public void Select(int stat)
    {
        if (stat >= 0 && stat < PlayerStatCatalog.SpendableAttributeKeys.Length)
            SelectStat(stat);
    }

    /// <summary>
    /// Index into SpendableAttributeKeys.
    /// </summary>
    public int SelectedStat => _selectedStat;

    private void SelectStat(int stat)
    {
        if (_model.State == SpendModelState.Saving) return;
        _selectedStat = stat;
        Refresh(_cacheProvider?.Invoke());
    }

    /// <summary>
    /// Asks the model to set the selected attribute's pending amount in the current pool to current
    /// + amount, passing the pool's whole free budget. Any limit is left to the model. Example:
    /// pending 3 with Step(-1) requests 2.
    /// </summary>
    private void Step(int amount)
    {
        var cache = _cacheProvider?.Invoke();
        if (cache == null || _model == null) return;
        if (_model.State == SpendModelState.Saving) return;

        int currentPending = _pool == Pool.Level ? _model.PendingLevel(_selectedStat) : _model.PendingRebirth(_selectedStat);
        int freeBudget = _pool == Pool.Level ? cache.FreeLevelPoints : cache.FreeRebirthPoints;

        if (_pool == Pool.Level)
            _model.SetPendingLevel(_selectedStat, currentPending + amount, freeBudget);
        else
            _model.SetPendingRebirth(_selectedStat, currentPending + amount, freeBudget);

        Refresh(cache);
    }

    /// <summary>
    /// Steps by minus the current pending, requesting 0; with nothing pending this is Step(0),
    /// which still refreshes.
    /// </summary>
    private void ClearSelected()
    {
        int level = _pool == Pool.Level ? _model.PendingLevel(_selectedStat) : _model.PendingRebirth(_selectedStat);
        Step(-level);
    }

    /// <summary>
    /// Hands the whole free budget of the pool to the model's add-all for the selected attribute,
    /// then redraws.
    /// </summary>
    private void StepAll()
    {
        var cache = _cacheProvider?.Invoke();
        if (cache == null || _model == null) return;
        if (_model.State == SpendModelState.Saving) return;

        if (_pool == Pool.Level)
            _model.AddAllLevel(_selectedStat, cache.FreeLevelPoints);
        else
            _model.AddAllRebirth(_selectedStat, cache.FreeRebirthPoints);

        Refresh(cache);
    }

    /// <summary>
    /// Sum of pending points in one pool over all eight attribute indices.
    /// </summary>
    private int SumPending(bool level)
    {
        int sum = 0;
        for (int i = 0; i < _cards.Length; i++)
            sum += level ? _model.PendingLevel(i) : _model.PendingRebirth(i);
        return sum;
    }

    private void RefreshCard(PlayerStatsCache cache, int stat)
    {
        // A copy of the struct; it is written back after RefreshCardText updates its caches.
        var refs = _cards[stat];
        if (refs.Card == null) return;

        RefreshCardText(ref refs, cache, stat);
        _cards[stat] = refs;
        int pending = _pool == Pool.Level ? _model.PendingLevel(stat) : _model.PendingRebirth(stat);
        bool saving = _model.State == SpendModelState.Saving;

        // Plus is disabled once the pool is exhausted so the player can't overspend.
        int freeBudget = _pool == Pool.Level ? cache.FreeLevelPoints : cache.FreeRebirthPoints;
        refs.Minus.SetEnabled(!saving && pending > 0);
        // Checks the pool-wide pending sum, not this card's pending amount, against the free
        // budget.
        refs.Plus.SetEnabled(!saving && SumPending(_pool == Pool.Level) < freeBudget);

        refs.Badge.style.display = pending > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        if (pending > 0)
            refs.Badge.text = refs.PendingText;
        refs.Card.EnableInClassList("ps-point-card--selected", stat == _selectedStat);
    }

    /// <summary>
    /// Refreshes a card's value, "spent" caption, gain line and pending text, rebuilding each
    /// string only when its inputs or the language change. A missing or unknown sheet entry shows
    /// as 0.
    /// </summary>
    private void RefreshCardText(ref CardRefs refs, PlayerStatsCache cache, int stat)
    {
        var key = PlayerStatCatalog.SpendableAttributeKeys[stat];
        float value = cache.TryGetSheetEntry(key, out StatSheetEntry entry) && entry.key != PlayerStatKey.Unknown ? entry.value : 0f;
        string language = LocalizationManager.Language;
        bool languageChanged = refs.TextLanguage != language;

        // Spent counts come from the selected pool's array; a missing array or short array gives
        // 0.
        int spent = _pool == Pool.Level ? SafeGet(cache.LevelPointsSpent, stat) : SafeGet(cache.RebirthPointsSpent, stat);
        int pending = _pool == Pool.Level ? _model.PendingLevel(stat) : _model.PendingRebirth(stat);
        if (!refs.HasText || !refs.TextValue.Equals(value))
            refs.ValueText = PlayerStatsFormat.Flat(value);

        if (!refs.HasText || refs.TextSpent != spent || refs.TextPool != _pool || languageChanged)
            refs.CaptionText = L(_pool == Pool.Level ? "ui.playerstats.points.spent.lp" : "ui.playerstats.points.spent.rp", "{0} spent", spent);

        // The gain text depends only on the rebirth count and the language, so switching pools
        // does not rebuild it.
        if (!refs.HasText || refs.TextRebirths != cache.TotalRebirths || languageChanged)
        {
            float gain = StatAllocation.PointGain(stat, cache.TotalRebirths, 0.04f);
            refs.GainText = L("ui.playerstats.points.gain", "1 point = {0} {1}",
                PlayerStatsFormat.Decimal(gain, 1), PlayerStatsV3UI.AttributeLabel(key));
        }

        if (!refs.HasText || refs.TextPending != pending)
            refs.PendingText = pending > 0 ? "+" + pending : "0";

        refs.HasText = true; refs.TextValue = value; refs.TextSpent = spent; refs.TextPool = _pool; refs.TextRebirths = cache.TotalRebirths;
        refs.TextPending = pending; refs.TextLanguage = language;
        refs.Value.text = refs.ValueText;
        refs.Caption.text = refs.CaptionText;
        refs.Gain.text = refs.GainText;
        refs.Pending.text = refs.PendingText;
    }

    /// <summary>
    /// Fills the focus panel for the selected attribute: the name, the description with the card's
    /// gain text, the pending amount, and now/after values from the model preview. The buttons are
    /// enabled against the pool budget.
    /// </summary>
    private void RefreshSpendPanel(PlayerStatsCache cache)
    {
        int stat = _selectedStat;
        var key = PlayerStatCatalog.SpendableAttributeKeys[stat];
        string label = PlayerStatsV3UI.AttributeLabel(key);

        _spendStatName.text = label;
        _spendGain.text = PlayerStatCatalog.AttributeDescription(key) + " " + _cards[stat].Gain.text;
        _spendAllocated.text = "+" + (_pool == Pool.Level ? _model.PendingLevel(stat) : _model.PendingRebirth(stat));

        bool known = cache.TryGetSheetEntry(key, out StatSheetEntry entry) && entry.key != PlayerStatKey.Unknown;
        float baseValue = known ? entry.value : 0f;
        // Unknown entries show dashes for both now and after; the preview is still computed from a
        // base of 0.
        _spendCurrent.text = known ? PlayerStatsFormat.Flat(baseValue) : "—";

        var inputs = PlayerStatsSpendMath.BuildBaseInputs(cache, stat, baseValue);
        float newValue = _model.PreviewTotal(stat, inputs);
        _spendNext.text = known ? PlayerStatsFormat.Flat(newValue) : "—";

        int freeBudget = _pool == Pool.Level ? cache.FreeLevelPoints : cache.FreeRebirthPoints;
        int pending = _pool == Pool.Level ? _model.PendingLevel(stat) : _model.PendingRebirth(stat);
        bool saving = _model.State == SpendModelState.Saving;
        _clear.SetEnabled(!saving && pending > 0);
        _clear.text = L("ui.playerstats.points.clearstat", "Clear {0}", label);
        _minus1.SetEnabled(!saving && pending >= 1);

        // The budget left to this attribute is the free points minus what other attributes hold in
        // the pool. With 10 free and 4 held elsewhere, a pending 6 counts as exhausted and
        // disables all three plus buttons.
        int pendingOthers = SumPending(_pool == Pool.Level) - pending;
        bool budgetExhausted = pending >= (freeBudget - pendingOthers);
        _plus1.SetEnabled(!saving && !budgetExhausted);
        _plus5.SetEnabled(!saving && !budgetExhausted);
        _plusAll.SetEnabled(!saving && !budgetExhausted);

    }

    /// <summary>
    /// Returns 0 instead of throwing on a null array or an index outside it.
    /// </summary>
    private static int SafeGet(int[] array, int index)
    {
        if (array == null || index < 0 || index >= array.Length) return 0;
        return array[index];
    }

    /// <summary>
    /// Binds localized text; a null element (not found in the tree) is skipped.
    /// </summary>
    private void SetText(TextElement element, string key, string fallback)
    {
        if (element != null) PlayerStatsV3UI.Bind(Localization, element, () => L(key, fallback));
    }
    /// <summary>
    /// Looks up the localized string with its fallback. Only when arguments are given is it
    /// formatted with the invariant culture, so numbers use '.' whatever the UI language. Text
    /// without arguments is returned unformatted, so braces in it are kept as written.
    /// </summary>
    private static string L(string key, string fallback, params object[] args)
    {
        string text = ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
        if (args == null || args.Length == 0) return text;
        return string.Format(CultureInfo.InvariantCulture, text, args);
    }
}
