/*
 * Binds the player Stats tab: it fills one row per catalog stat from a PlayerStatsCache, mirrors
 * chosen rows into a paged overview grid, draws Health, Mana and Experience bars, and shows active
 * buffs as pooled chips with a detail modal. Bind looks up the rows, titles and buff elements in
 * the tree, and BuildV3 builds the vitals, overview pages and chooser modal and then loads the
 * saved selection. Refresh and RefreshVitals write the rows first, because RefreshV3Values copies
 * each row's shown text and classes into its summary. Most writes are skipped when a cached copy
 * of the last inputs still matches, and SummaryWrites counts the writes that do happen.
 * Localization must be set before Bind or BuildV3, since both pass it to their bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.SimpleLocalization;
using Cyrolin.UI.Hud;
using Mirror;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UIElements;

// UI Toolkit binding for the PlayerStats Stats tab.
public sealed class StatsTabView {
    /// <summary>
    /// Parent of the pooled chips; when the bound tree has no such element, chip refresh and the
    /// countdown tick do nothing.
    /// </summary>
    private VisualElement _buffChipRow;
    private Label _buffEmptyLabel;
    private VisualElement _buffModal;
    private Label _buffModalName;
    private Label _buffModalEffectLabel;
    private Label _buffModalEffectValue;
    private Label _buffModalTimeLabel;
    private Label _buffModalTimeValue;
    /// <summary>
    /// Together with _buffModalDisplayedSeconds, the label and whole second last written to the
    /// modal time, so BindBuffModalData rewrites the text only when either changes.
    /// </summary>
    private Label _buffModalBoundTimeValue;
    private long _buffModalDisplayedSeconds;
    /// <summary>
    /// The buff whose modal is open, or null; it is matched to fresh chips by IconId and
    /// IsSkillBuff, not by position.
    /// </summary>
    private BuffChipData? _shownBuffData;
    private const string PIN_STAR_ON = "★";
    private const string PIN_STAR_OFF = "☆";
    /// <summary>
    /// PlayerPrefs key under which the overview selection is saved as comma-separated PlayerStatKey
    /// names.
    /// </summary>
    public const string SELECTION_PREFERENCE = "PlayerStats.VisibleStats.v1";
    /// <summary>
    /// Matches the 21 keys in DefaultSelection, so the default fills the overview exactly.
    /// </summary>
    private const int MAX_VISIBLE_STATS = 21;
    private VisualElement _v3Root;
    /// <summary>
    /// Set by LoadPreferences; null or empty means selection changes are not saved.
    /// </summary>
    private string _selectionPreference;

    /// <summary>
    /// Grows and never shrinks; chips past the current buff count are hidden, not removed.
    /// </summary>
    private readonly List<VisualElement> _buffChipPool = new List<VisualElement>();
    /// <summary>
    /// Passed to each PlayerStatsBuffCollector.Collect call, and the returned list is used right
    /// away.
    /// </summary>
    private readonly List<BuffChipData> _chipBuffer = new List<BuffChipData>();
    private readonly Dictionary<PlayerStatKey, Button> _pinStars = new Dictionary<PlayerStatKey, Button>();
    /// <summary>
    /// Overview keys in display order, with no duplicates and at most MAX_VISIBLE_STATS entries.
    /// </summary>
    private readonly List<PlayerStatKey> _selection = new List<PlayerStatKey>();
    /// <summary>
    /// One overview summary per catalog entry, built in BuildV3; _rows holds only the rows that
    /// Bind found in the tree.
    /// </summary>
    private readonly Dictionary<PlayerStatKey, RowRefs> _summaryRows = new Dictionary<PlayerStatKey, RowRefs>();
    private readonly Dictionary<PlayerStatBlock, Button> _choiceGroups = new Dictionary<PlayerStatBlock, Button>();
    private readonly Dictionary<PlayerStatKey, Button> _choices = new Dictionary<PlayerStatKey, Button>();
    /// <summary>
    /// The last experience inputs written; -1 makes the first ApplyV3Experience call always write.
    /// </summary>
    private long _expIn = -1L;
    private long _expFor = -1L;
    private long _expAll = -1L;
    private readonly Dictionary<PlayerStatKey, RowRefs> _rows = new Dictionary<PlayerStatKey, RowRefs>();

    private static readonly PlayerStatKey[] DefaultSelection = {
        PlayerStatKey.PhysicalDamage, PlayerStatKey.MagicalDamage, PlayerStatKey.CritChance,
        PlayerStatKey.CritDamage, PlayerStatKey.AttackSpeed, PlayerStatKey.SkillRange,
        PlayerStatKey.MoveSpeed, PlayerStatKey.MaxHp, PlayerStatKey.PhysicalDefense,
        PlayerStatKey.MagicalDefense, PlayerStatKey.Dodge, PlayerStatKey.Reflect,
        PlayerStatKey.HpOnKill, PlayerStatKey.MpOnKill, PlayerStatKey.MaxMp,
        PlayerStatKey.HpRegen, PlayerStatKey.MpRegen, PlayerStatKey.CastSpeed,
        PlayerStatKey.CooldownReduction, PlayerStatKey.ExpBonus, PlayerStatKey.DropBonus
    };

    /// <summary>
    /// Returns a new array on each call; both entries are null until BuildV3 has run.
    /// </summary>
    public PlayerStatsV3Pages[] LocalizationPages {
        get { return new[] { _overviewPages, _choicePages }; }
    }

    public LocalizedVisualTree Localization { get; set; }

    /// <summary>
    /// Only the cached Maximum caption is dropped; the next MaximumCaption call reloads it.
    /// </summary>
    public void InvalidateLocalizedCache() {
        _maximumCaption = null;
    }

    /// <summary>
    /// Lays out again for the new text widths and reopens the shown buff modal with fresh data; if
    /// that buff is no longer listed, the modal is left as it is.
    /// </summary>
    public void RefreshLanguage() {
        _maximumCaption = null;
        LayoutV3();
        if (_shownBuffData.HasValue) {
            var chips = PlayerStatsBuffCollector.Collect(_cacheProvider?.Invoke(), _chipBuffer);
            foreach (var chip in chips) {
                if (chip.IconId == _shownBuffData.Value.IconId
                    && chip.IsSkillBuff == _shownBuffData.Value.IsSkillBuff) {
                    ShowBuffModal(chip);
                    return;
                }
            }
        }
    }

    // Rewrites chip labels and closes a shown modal whose buff expired.
    public void TickCountdown(PlayerStatsCache cache) {
        if (cache == null || _buffChipRow == null) return;
        var chips = PlayerStatsBuffCollector.Collect(cache, _chipBuffer);
        // A change of count, order or identity rebuilds the row; otherwise each visible chip is
        // rebound in place, which rewrites only the text that changed. A match implies the pool
        // holds at least chips.Count entries.
        if (!ChipIdentitiesMatch(chips)) {
            RefreshBuffs(cache);
        } else {
            for (var i = 0; i < chips.Count; i++) BindChip(_buffChipPool[i], chips[i]);
        }
        if (_shownBuffData.HasValue && !RetickBuffModal(chips)) HideBuffModal();
    }

    /// <summary>
    /// Clears _shownBuffData first, so later ticks stop rebinding the modal.
    /// </summary>
    public void HideBuffModal() {
        _shownBuffData = null;
        if (_buffModal != null) _buffModal.style.display = DisplayStyle.None;
    }

    // ── Buffs block + buff modal ──

    private void BindBuffs(VisualElement root) {
        _buffChipRow = root.Q<VisualElement>("ps-buff-chip-row");
        _buffEmptyLabel = root.Q<Label>("ps-buff-empty-label");
        _buffModal = root.Q<VisualElement>("ps-buff-modal");
        _buffModalName = root.Q<Label>("ps-buff-modal-name");
        _buffModalEffectLabel = root.Q<Label>("ps-buff-modal-effect-label");
        _buffModalEffectValue = root.Q<Label>("ps-buff-modal-effect-value");
        _buffModalTimeLabel = root.Q<Label>("ps-buff-modal-time-label");
        _buffModalTimeValue = root.Q<Label>("ps-buff-modal-time-value");
        root.Q<VisualElement>("ps-buff-modal-backdrop")
            ?.RegisterCallback<ClickEvent>(_ => HideBuffModal());
        if (_buffModalEffectLabel != null)
            PlayerStatsV3UI.Bind(Localization, _buffModalEffectLabel, () => L("ui.playerstats.buff.effect", "Effect"));
        if (_buffModalTimeLabel != null)
            PlayerStatsV3UI.Bind(Localization, _buffModalTimeLabel, () => L("ui.playerstats.buff.timeleft", "Time left"));
        if (_buffEmptyLabel != null)
            PlayerStatsV3UI.Bind(Localization, _buffEmptyLabel, () => L("ui.playerstats.buffs.empty", "No active buffs"));
    }

    // True when the visible chips hold the same buffs, in the same order, as the fresh list.
    private bool ChipIdentitiesMatch(List<BuffChipData> chips) {
        // Only chips shown with Flex count, so hidden pooled chips with stale userData never
        // affect the match.
        var active = 0;
        for (var i = 0; i < _buffChipPool.Count; i++) {
            if (_buffChipPool[i].style.display == DisplayStyle.Flex) active++;
        }
        // A differing count already means buffs were added or removed.
        if (active != chips.Count) return false;
        for (var i = 0; i < chips.Count; i++) {
            if (i >= _buffChipPool.Count) return false;
            var chip = _buffChipPool[i];
            if (chip.style.display != DisplayStyle.Flex || !(chip.userData is BuffChipData bound))
                return false;
            if (bound.IconId != chips[i].IconId || bound.IsSkillBuff != chips[i].IsSkillBuff)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns false when the modal is closed, has no time label, or its buff is gone from the
    /// list; callers then hide the modal.
    /// </summary>
    private bool RetickBuffModal(List<BuffChipData> chips) {
        if (!_shownBuffData.HasValue || _buffModal == null
            || _buffModal.style.display != DisplayStyle.Flex || _buffModalTimeValue == null) return false;
        foreach (var chip in chips) {
            if (chip.IconId == _shownBuffData.Value.IconId
                && chip.IsSkillBuff == _shownBuffData.Value.IsSkillBuff) {
                BindBuffModalData(chip);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Shows the first chips.Count pooled chips in collector order and hides the rest. Example:
    /// pool of 5 and 3 buffs gives chips 0–2 shown and bound, and chips 3–4 hidden with their old
    /// userData kept.
    /// </summary>
    private void RefreshBuffs(PlayerStatsCache cache) {
        var chips = PlayerStatsBuffCollector.Collect(cache, _chipBuffer);
        if (_buffEmptyLabel != null) {
            // The empty label is updated even when there is no chip row.
            _buffEmptyLabel.style.display = chips.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (_buffChipRow == null) return;
        while (_buffChipPool.Count < chips.Count) _buffChipPool.Add(CreateChip());
        for (var i = 0; i < _buffChipPool.Count; i++) {
            var chip = _buffChipPool[i];
            if (i >= chips.Count) {
                chip.style.display = DisplayStyle.None;
                continue;
            }
            chip.style.display = DisplayStyle.Flex;
            BindChip(chip, chips[i]);
        }
        if (_shownBuffData.HasValue && !RetickBuffModal(chips)) HideBuffModal();
    }

    // A chip remembers the sources its art was resolved from.
    private sealed class BuffChip : VisualElement {
        public list_of_resourcesDB Source;
        public SpriteAtlas Atlas;
        public SpriteAtlas PetAtlas;
        public SpriteAtlas FallbackAtlas;
        public Sprite RequestedSprite;
        public Sprite FallbackSprite;
        public bool ArtBound;
    }

    /// <summary>
    /// Child order is icon [0], time [1], name [2]; BindChip and BindChipArt index children by
    /// position, so this order must hold.
    /// </summary>
    private VisualElement CreateChip() {
        var chip = new BuffChip();
        chip.RegisterCallback<ClickEvent>(OnChipClicked);
        chip.AddToClassList("ps-buff-chip");

        var icon = new VisualElement();
        icon.AddToClassList("ps-buff-chip__icon");
        icon.AddToClassList("ll-icon-socket");
        // Children ignore picking, so a click lands on the chip, whose userData carries the buff
        // data.
        icon.pickingMode = PickingMode.Ignore;

        var time = new Label();
        time.AddToClassList("ps-buff-chip__time");
        time.pickingMode = PickingMode.Ignore;

        chip.Add(icon);
        chip.Add(time);

        var name = new Label();
        name.AddToClassList("ps-buff-chip__name");
        name.pickingMode = PickingMode.Ignore;
        chip.Add(name);

        // Requires _buffChipRow; RefreshBuffs returns before creating chips when it is null.
        _buffChipRow.Add(chip);
        return chip;
    }

    /// <summary>
    /// Compares with the data already on the chip so only changed parts are written. The time text
    /// changes only when the whole second changes: 5400 ms to 5100 ms both show 5 s and are
    /// skipped, while 4900 ms shows 4 s and is written.
    /// </summary>
    private void BindChip(VisualElement chip, BuffChipData data) {
        var hadData = chip.userData is BuffChipData;
        var bound = hadData ? (BuffChipData)chip.userData : default(BuffChipData);
        var sameName = hadData && bound.NameFallback == data.NameFallback;
        var sameEffect = hadData && bound.EffectText == data.EffectText;
        var sameIdentity = hadData && bound.IconId == data.IconId
                           && bound.IsSkillBuff == data.IsSkillBuff;
        if (!sameName) ((Label)chip[2]).text = data.NameFallback;
        if (!hadData || DisplayedSeconds(bound.RemainingMs) != DisplayedSeconds(data.RemainingMs)) {
            ((Label)chip[1]).text = PlayerStatsFormat.CountdownFromMs(data.RemainingMs);
        }
        BindChipArt((BuffChip)chip, data, sameIdentity);
        // userData is replaced when any compared field differs; RemainingMs moves on most ticks,
        // so this usually runs.
        if (!sameIdentity || !sameName || !sameEffect
            || bound.RemainingMs != data.RemainingMs) {
            chip.userData = data;
        }
    }

    // Whole seconds of the remaining time; nothing below zero.
    private static long DisplayedSeconds(long milliseconds) {
        // Example: 1999 ms gives 1 and -300 ms gives 0.
        return milliseconds > 0L ? milliseconds / 1000L : 0L;
    }

    // Item buffs take their icon from the item atlas, skill buffs from the warrior skill icons.
    private static void BindChipArt(BuffChip chip, BuffChipData data, bool sameIdentity) {
        var source = list_of_resourcesDB.instance;
        var atlas = source == null ? null : source.all_atlas;
        var petAtlas = source == null ? null : source.pet_ui_atlas;
        var fallbackAtlas = source == null ? null : source.ui2_atlas;
        var sameSources = chip.ArtBound && chip.Source == source
            && chip.Atlas == atlas && chip.PetAtlas == petAtlas && chip.FallbackAtlas == fallbackAtlas;
        // Skipped when the buff and all atlas objects are unchanged and a requested sprite exists
        // (or there is no source); a lookup that found nothing is retried on each call.
        if (sameIdentity && sameSources && (source == null || chip.RequestedSprite != null)) return;

        // The fallback sprite survives a change of buff while the sources are unchanged, and is
        // cleared when any atlas object changes.
        if (!sameSources) chip.FallbackSprite = null;
        chip.Source = source;
        chip.Atlas = atlas;
        chip.PetAtlas = petAtlas;
        chip.FallbackAtlas = fallbackAtlas;
        chip.ArtBound = true;
        chip.RequestedSprite = ResolveChipArt(source, data);
        // The "question" fallback is fetched only when no requested sprite resolved and no
        // fallback is held yet.
        if (chip.RequestedSprite == null && chip.FallbackSprite == null && fallbackAtlas != null) {
            chip.FallbackSprite = source.getCachedSpriteFromUi2Atlas("question");
        }
        var sprite = chip.RequestedSprite != null ? chip.RequestedSprite : chip.FallbackSprite;
        chip[0].style.backgroundImage = sprite != null
            ? new StyleBackground(sprite) : new StyleBackground(StyleKeyword.None);
        // The icon is hidden when neither sprite resolved.
        chip[0].style.display = sprite != null ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Turns off source.useCache for the lookup and restores the previous value in finally, even if
    /// the lookup throws. Skill buff icons are always looked up for the Warrior class.
    /// </summary>
    private static Sprite ResolveChipArt(list_of_resourcesDB source, BuffChipData data) {
        if (source == null || source.all_atlas == null) return null;
        var previous = source.useCache;
        try {
            source.useCache = false;
            return data.IsSkillBuff
                ? source.getSkillIcon(data.IconId, PlayerStats.PlayerClass.Warrior)
                : source.getItemIcon(data.IconId);
        } finally {
            source.useCache = previous;
        }
    }

    private void OnChipClicked(ClickEvent evt) {
        // currentTarget is the chip the callback was registered on, so its userData is the bound
        // buff.
        if (!(evt.currentTarget is VisualElement chip) || !(chip.userData is BuffChipData data)) return;
        ShowBuffModal(data);
    }

    private void ShowBuffModal(BuffChipData data) {
        if (_buffModal == null) return;
        BindBuffModalData(data);
        // Brought to the front before showing, so the modal draws above the chips.
        _buffModal.BringToFront();
        _buffModal.style.display = DisplayStyle.Flex;
    }

    // The time text is rewritten only when the label changed or the shown second changed.
    private void BindBuffModalData(BuffChipData data) {
        _shownBuffData = data;
        if (_buffModalName != null) _buffModalName.text = data.NameFallback;
        if (_buffModalEffectValue != null) _buffModalEffectValue.text = data.EffectText;
        var seconds = DisplayedSeconds(data.RemainingMs);
        if (_buffModalTimeValue != null) {
            // The reference check forces a write when the time label element is not the one
            // written last.
            if (!ReferenceEquals(_buffModalBoundTimeValue, _buffModalTimeValue)
                || _buffModalDisplayedSeconds != seconds) {
                _buffModalTimeValue.text = PlayerStatsFormat.CountdownFromMs(data.RemainingMs);
                _buffModalBoundTimeValue = _buffModalTimeValue;
                _buffModalDisplayedSeconds = seconds;
            }
        }
    }

    // A pin star on each choice; its pointer and click events do not reach the row.
    private Button BuildPinStar(PlayerStatKey key) {
        var star = new Button { name = "ps-stat-star-" + key };
        star.text = PIN_STAR_OFF;
        star.AddToClassList("v3-star");
        // The five StopPropagation handlers keep a tap on the star from also reaching the parent
        // choice button, which would toggle the overview selection.
        star.clicked += () => TogglePin(key);
        star.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
        star.RegisterCallback<PointerUpEvent>(e => e.StopPropagation());
        star.RegisterCallback<ClickEvent>(e => e.StopPropagation());
        star.RegisterCallback<MouseDownEvent>(e => e.StopPropagation());
        star.RegisterCallback<MouseUpEvent>(e => e.StopPropagation());
        // One star per key; building another star for the same key replaces the stored entry.
        _pinStars[key] = star;
        RefreshPinStars();
        return star;
    }

    // A full set of pins shows a message and changes nothing.
    private void TogglePin(PlayerStatKey key) {
        // Toggle returns false when it refuses the change; the message stays bound, so it follows
        // language changes until a later success unbinds and clears it.
        if (!CharacterPins.Toggle(key)) {
            Localization.Bind(_choiceMessage, () => L("ui.playerstats.pins.limit", "You can pin up to 20 stats. Unpin one first."));
            return;
        }
        Localization.Unbind(_choiceMessage);
        _choiceMessage.text = string.Empty;
        RefreshPinStars();
    }

    /// <summary>
    /// Reads the pins with CharacterPins.Load on each call and sets each star's glyph and v3-pinned
    /// class from them.
    /// </summary>
    private void RefreshPinStars() {
        var pins = CharacterPins.Load();
        foreach (var pair in _pinStars) {
            var on = pins.Contains(pair.Key);
            pair.Value.text = on ? PIN_STAR_ON : PIN_STAR_OFF;
            pair.Value.EnableInClassList("v3-pinned", on);
        }
    }

    /// <summary>
    /// Example: 5 shown gives "Stats shown: 5 / 21" in the fallback text.
    /// </summary>
    public static string OverviewCountText(int shown) {
        return L("ui.playerstats.overview.shown", "Stats shown:") + " " + shown + " / " + MAX_VISIBLE_STATS;
    }

    // ---- v3 ----

    private PlayerStatsV3Pages _overviewPages, _choicePages;
    private Label _selectedCount, _choiceCount;
    private Label _emptySelection, _choiceMessage;
    private VisualElement _selectionModal;
    private VisualElement _v3Vitals;
    private Label _healthValue, _manaValue;
    private VisualElement _healthFill, _manaFill;
    private VitalTextState _healthText, _manaText;
    private Label _expValue, _expTotal;
    private VisualElement _expFill;
    private GameObject _expPlayerObject;
    private PlayerStats _expPlayerStats;
    private bool _expMax;
    private bool _expKnown;
    private string _expLanguage;
    /// <summary>
    /// Internal static counter, shared by every instance, raised by SetFill, RefreshSummary and
    /// SetClass only when they actually write to the UI.
    /// </summary>
    internal static int SummaryWrites;
    /// <summary>
    /// Zero until LayoutV3(float) supplies a positive value; until then the panel's
    /// scaledPixelsPerPoint is used.
    /// </summary>
    private float _v3PanelScale;

    /// <summary>
    /// Grid width and height, pixels per point, text factor, PC flag, the ps-pc-small and v3-short
    /// classes, and language; the last one laid out.
    /// </summary>
    private (float, float, float, float, bool, bool, bool, string) _overviewLayoutKey;
    private const int MAX_OVERVIEW_COLUMNS = 3;
    /// <summary>
    /// Width kept in a PC cell beyond the label and values; also used as the chooser's PC row
    /// height.
    /// </summary>
    private const float OVERVIEW_CELL_CHROME = 60f;
    private const float OVERVIEW_CELL_SLACK = 2f;
    private const float OVERVIEW_ROW_SPARE = 2f;
    // Cached "Maximum" caption, recomputed when the language changes.
    private string _maximumCaption;
    private string _maximumCaptionLanguage;

    private PlayerStatsBreakdownView _breakdown;
    private Func<PlayerStatsCache> _cacheProvider;

    /// <summary>
    /// Builds in page order: vitals, experience, then the overview grid and empty label. The
    /// chooser must exist before LoadPreferences, because RebuildV3Overview writes _choiceCount and
    /// the choice checks. The geometry callback is registered last.
    /// </summary>
    public void BuildV3(VisualElement page, VisualElement footer, VisualElement root) {
        _v3Root = root;

        _v3Vitals = PlayerStatsV3UI.Element("ps-v3-vitals", "v3-vitals");
        page.Add(_v3Vitals);
        AddVital("Health", PlayerStatKey.MaxHp, out _healthValue, out _healthFill);
        AddVital("Mana", PlayerStatKey.MaxMp, out _manaValue, out _manaFill);
        BuildV3Experience(page);

        // Cells are 190 by 48 with at most three columns.
        _overviewPages = new PlayerStatsV3Pages(page, "ps-selected-stats",
            new Vector2(190f, 48f), MAX_OVERVIEW_COLUMNS) { RowGap = 0f, ShortRowHeight = 48f };

        _overviewPages.Localization = Localization;
        _emptySelection = PlayerStatsV3UI.LocalizedLabel(
            Localization, () => L("ui.playerstats.overview.empty", "Choose stats to show here."), "v3-empty");
        page.Add(_emptySelection);

        // A summary is built for every catalog entry; only the selected ones are handed to the
        // pages.
        foreach (var catalogEntry in PlayerStatCatalog.Entries)
            _summaryRows[catalogEntry.Key] = BuildV3Summary(catalogEntry);

        footer.Insert(0, PlayerStatsV3UI.LocalizedButton(
            Localization, () => L("ui.playerstats.overview.edit", "Edit overview"), "ps-stats-edit", ShowV3Selection));
        var overviewPagination = PlayerStatsV3UI.Element("", "v3-overview-pagination");
        _selectedCount = PlayerStatsV3UI.Label(string.Empty, "v3-count");
        overviewPagination.Add(_selectedCount);
        overviewPagination.Add(_overviewPages.Pager);
        footer.Add(overviewPagination);

        BuildV3Chooser(root);
        // LoadPreferences keeps only keys that have a row in _rows, so Bind must have run for a
        // saved selection to survive.
        LoadPreferences(SELECTION_PREFERENCE);
        // The pages leave layout on geometry changes to this view, where OnOverviewGeometry
        // filters them.
        _overviewPages.OwnerLaysOutOnGeometry = true;
        _overviewPages.Grid.RegisterCallback<GeometryChangedEvent>(_ => OnOverviewGeometry());
    }

    /// <summary>
    /// text serves as both fallback and key suffix: "Health" gives element "ps-v3-health" and key
    /// "ui.playerstats.v3.health". A click opens the breakdown for key; _v3Vitals must already
    /// exist.
    /// </summary>
    private void AddVital(string text, PlayerStatKey key, out Label value,
                          out VisualElement fill) {
        var row = PlayerStatsV3UI.Element("ps-v3-" + text.ToLowerInvariant(), "v3-vital");
        PlayerStatsV3UI.Frame(row, "panel");
        row.AddManipulator(new Clickable(() => OnRowLongPress(key)));

        var heading = PlayerStatsV3UI.Element("", "v3-card-heading");
        heading.Add(PlayerStatsV3UI.Icon(PlayerStatsV3UI.StatIcon(key)));
        heading.Add(PlayerStatsV3UI.LocalizedLabel(Localization,
            () => L("ui.playerstats.v3." + text.ToLowerInvariant(), text), "v3-heading"));
        value = PlayerStatsV3UI.Label("—", "v3-vital-value");
        heading.Add(value);
        row.Add(heading);
        var bar = PlayerStatsV3UI.Element("", "v3-bar");
        fill = PlayerStatsV3UI.Element("", "v3-bar-fill");
        bar.Add(fill);
        row.Add(bar);
        _v3Vitals.Add(row);
    }

    // Experience is a third fixed vital after Health and Mana.
    private void BuildV3Experience(VisualElement page) {
        // Resets the cached experience inputs so the next ApplyV3Experience call always writes.
        _expIn = -1L; _expFor = -1L; _expAll = -1L; _expMax = false; _expKnown = false; _expLanguage = null;
        var row = PlayerStatsV3UI.Element("ps-v3-experience-row", "v3-vitals");
        page.Add(row);
        var exp = PlayerStatsV3UI.Element("ps-v3-experience", "v3-vital");
        PlayerStatsV3UI.Frame(exp, "panel");
        var heading = PlayerStatsV3UI.Element("", "v3-card-heading");
        heading.Add(PlayerStatsV3UI.Icon("stat_player_level"));
        heading.Add(PlayerStatsV3UI.LocalizedLabel(Localization,
            () => L("ui.playerstats.v3.experience", "Experience"), "v3-heading"));
        _expTotal = PlayerStatsV3UI.Label(string.Empty, "v3-muted");
        _expTotal.name = "ps-v3-experience-total";
        _expTotal.AddToClassList("v3-vital-note");
        heading.Add(_expTotal);
        _expValue = PlayerStatsV3UI.Label("—", "v3-vital-value");
        _expValue.name = "ps-v3-experience-value";
        heading.Add(_expValue);
        exp.Add(heading);
        var bar = PlayerStatsV3UI.Element("", "v3-bar");
        _expFill = PlayerStatsV3UI.Element("", "v3-bar-fill");
        bar.Add(_expFill);
        exp.Add(bar);
        row.Add(exp);
    }

    internal static string ExperienceRowText(bool maxLevel, long thisLevelExp, long expForLevel) {
        if (!maxLevel) {
            return HudRuntimeController.ExpPairText(thisLevelExp, expForLevel);
        }
        return HudRuntimeController.ExpMaxLevelText();
    }

    internal static string ExperienceTotalText(
        bool maxLevel, long thisLevelExp, long expForLevel, long totalExp) {
        // A negative total is shown as 0; below the cap, the next-level text is appended after " ·
        // " when it is not empty.
        var total = string.Format(L("ui.playerstats.v3.totalexp", "Total EXP {0}"),
            ProgressionFormat.Compact(Math.Max(0L, totalExp)));
        if (maxLevel) {
            return total;
        }
        var next = HudRuntimeController.ExpToNextText(
            false, thisLevelExp, expForLevel);
        return string.IsNullOrEmpty(next) ? total : total + " · " + next;
    }

    // The local player's stats component, looked up again only when the player object changes.
    private PlayerStats CachedLocalPlayerStats() {
        var manager = ObjectHelper.Current;
        var player = manager != null ? manager.LocalPlayerObject : null;
        if (!ReferenceEquals(player, _expPlayerObject)) {
            _expPlayerObject = player;
            _expPlayerStats = player != null ? player.GetComponent<PlayerStats>() : null;
        }
        // Unity's overloaded != makes a destroyed component come back as plain null.
        return _expPlayerStats != null ? _expPlayerStats : null;
    }

    /// <summary>
    /// With no local player, it passes known = false and zeros.
    /// </summary>
    private void RefreshV3Experience() {
        if (_expValue == null) return;
        var stats = CachedLocalPlayerStats();
        ApplyV3Experience(
            stats != null,
            stats == null ? 0 : stats.PlayerLevel, stats == null ? 0 : stats.Total_rebirths,
            stats == null ? 0 : stats.thisLevelExp, stats == null ? 0 : stats.Exp100,
            stats == null ? 0 : stats.nextLevelExp, stats == null ? 0 : stats.CurrentEXP);
    }

    /// <summary>
    /// Returns early when every input and the language equal the last write. When unknown, it shows
    /// "—", an empty total and a 0% fill; otherwise the fill is 100 times ExperienceProgress as a
    /// percentage.
    /// </summary>
    internal void ApplyV3Experience(
        bool known, int level, int rebirths, long thisLevelExp, long expForLevel,
        long nextLevelExp, long totalExp) {
        if (_expValue == null) return;
        // The level cap only counts when the player is known.
        var maximum = known && HudRuntimeController.AtLevelCap(level, rebirths, nextLevelExp);
        var language = LocalizationManager.Language;
        if (_expKnown == known && _expMax == maximum
            && _expIn == thisLevelExp && _expFor == expForLevel && _expAll == totalExp
            && _expLanguage == language) {
            return;
        }
        _expKnown = known;
        _expMax = maximum;
        _expIn = thisLevelExp;
        _expFor = expForLevel;
        _expAll = totalExp;
        _expLanguage = language;
        _expValue.text = known
            ? ExperienceRowText(maximum, thisLevelExp, expForLevel)
            : "—";
        _expTotal.text = known
            ? ExperienceTotalText(maximum, thisLevelExp, expForLevel, totalExp)
            : string.Empty;
        _expFill.style.width = Length.Percent(known
            ? 100f * HudRuntimeController.ExperienceProgress(maximum, thisLevelExp, expForLevel)
            : 0f);
    }

    /// <summary>
    /// The first Label with class v3-muted is the stat name that the layout code measures; the
    /// values element holds the value, limit and maximum labels in that order.
    /// </summary>
    private RowRefs BuildV3Summary(PlayerStatCatalogEntry entry) {
        var row = PlayerStatsV3UI.Element("ps-selected-" + entry.Key, "v3-summary");
        row.Add(PlayerStatsV3UI.Icon(PlayerStatsV3UI.StatIcon(entry.Key)));
        var text = PlayerStatsV3UI.Element("", "v3-summary-copy");
        row.Add(text);
        text.Add(PlayerStatsV3UI.LocalizedLabel(
            Localization, () => PlayerStatsV3UI.StatLabel(entry), "v3-muted"));
        var values = PlayerStatsV3UI.Element("", "v3-summary-values");
        text.Add(values);
        var value = PlayerStatsV3UI.Label("—", "v3-value");
        var limit = PlayerStatsV3UI.Label(string.Empty, "v3-limit");
        var maximum = PlayerStatsV3UI.Label(string.Empty, "v3-maximum");
        values.Add(value);
        values.Add(limit);
        values.Add(maximum);
        row.AddManipulator(new Clickable(() => OnRowLongPress(entry.Key)));
        return new RowRefs { Row = row, Value = value, Limit = limit, MaxBadge = maximum };
    }

    // Loads the saved overview selection, or the default selection when none is saved.
    public void LoadPreferences(string preferenceKey) {
        _selectionPreference = preferenceKey;
        _selection.Clear();
        if (!string.IsNullOrEmpty(preferenceKey) && PlayerPrefs.HasKey(preferenceKey)) {
            // Tokens are parsed as enum names; unknown names, keys without a bound row and
            // duplicates are dropped, and reading stops at 21. Example:
            // "CritChance,CritChance,Foo,Dodge" gives CritChance then Dodge. A saved empty string
            // gives an empty selection, not the default.
            foreach (var token in PlayerPrefs.GetString(preferenceKey).Split(',')) {
                if (_selection.Count >= MAX_VISIBLE_STATS) break;
                if (Enum.TryParse(token, out PlayerStatKey key)
                    && _rows.ContainsKey(key) && !_selection.Contains(key))
                    _selection.Add(key);
            }
        } else _selection.AddRange(DefaultSelection);
        RebuildV3Overview();
    }

    // A full overview rejects an addition and shows a message.
    private void SelectOverviewStat(PlayerStatKey key, bool selected) {
        if (selected && !_selection.Contains(key) && _selection.Count >= MAX_VISIBLE_STATS) {
            Localization.Bind(_choiceMessage, () => L("ui.playerstats.overview.limit", "Remove a stat to add another."));
            return;
        }
        // Removing a key that is absent does nothing, but the selection is still saved and
        // rebuilt.
        if (selected && !_selection.Contains(key)) _selection.Add(key);
        else if (!selected) _selection.Remove(key);
        if (!string.IsNullOrEmpty(_selectionPreference)) {
            // Saved as the key names joined in selection order.
            PlayerPrefs.SetString(_selectionPreference, string.Join(",", _selection));
            PlayerPrefs.Save();
        }
        Localization.Unbind(_choiceMessage);
        _choiceMessage.text = string.Empty;
        RebuildV3Overview();
    }

    /// <summary>
    /// The pages get the selected rows in selection order, the count text is copied to the chooser,
    /// the check marks are updated, and then values are refreshed from the cache provider and laid
    /// out.
    /// </summary>
    private void RebuildV3Overview() {
        if (_overviewPages == null) return;
        _overviewPages.SetItems(_selection.Select(key => _summaryRows[key].Row));
        Localization.Bind(_selectedCount, () => OverviewCountText(_selection.Count));
        _choiceCount.text = _selectedCount.text;
        _emptySelection.style.display = _selection.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        foreach (var choice in _choices) {
            choice.Value.EnableInClassList("v3-selected", _selection.Contains(choice.Key));
            choice.Value.Q<Label>("check").text = _selection.Contains(choice.Key) ? "✓" : "□";
        }
        RefreshV3Values(_cacheProvider?.Invoke(), false);
        LayoutV3();
    }

    /// <summary>
    /// The modal starts hidden; the backdrop and the × button close it. The root's
    /// "ps-show-details" button is moved into the chooser footer, shown, and also closes the
    /// chooser. The Offense block is shown first.
    /// </summary>
    private void BuildV3Chooser(VisualElement root) {
        _selectionModal = PlayerStatsV3UI.Element("ps-selection-modal", "ll-modal-shell");
        _selectionModal.style.display = DisplayStyle.None;
        var backdrop = PlayerStatsV3UI.Element("", "ll-modal-backdrop");
        backdrop.AddManipulator(new Clickable(HideV3Selection));
        _selectionModal.Add(backdrop);
        var card = PlayerStatsV3UI.Element("", "v3-modal v3-selection-card");
        PlayerStatsV3UI.Frame(card, "panel");
        _selectionModal.Add(card);
        var title = PlayerStatsV3UI.Element("", "v3-toolbar");
        title.Add(PlayerStatsV3UI.LocalizedLabel(
            Localization, () => L("ui.playerstats.overview.edit", "Edit overview"), "v3-title"));
        _choiceCount = PlayerStatsV3UI.Label(string.Empty, "v3-count");
        title.Add(_choiceCount);
        title.Add(PlayerStatsV3UI.Button("×", "ps-selection-close", HideV3Selection));
        card.Add(title);
        var pinHelp = PlayerStatsV3UI.LocalizedLabel(
            Localization, () => L("ui.playerstats.pins.inventoryhelp", "Stars choose inventory stats. Boxes choose overview stats."), "v3-message");
        pinHelp.name = "ps-selection-pin-help";
        card.Add(pinHelp);
        var groups = PlayerStatsV3UI.Element("", "v3-toolbar");
        card.Add(groups);
        // One group button per PlayerStatBlock value, each switching the choice pages to that
        // block.
        foreach (PlayerStatBlock block in Enum.GetValues(typeof(PlayerStatBlock))) {
            var group = PlayerStatsV3UI.LocalizedButton(
                Localization, () => L("ui.playerstats.block." + block.ToString().ToLowerInvariant(), block.ToString()),
                "ps-selection-group-" + block, () => ShowV3Choices(block));
            _choiceGroups[block] = group;
            groups.Add(group);
        }
        _choicePages = new PlayerStatsV3Pages(card, "ps-selection-choices",
            new Vector2(190f, 48f), MAX_OVERVIEW_COLUMNS) { RowGap = 0f };

        _choicePages.Localization = Localization;
        // Every catalog entry gets a choice; the button toggles overview membership, while its
        // star toggles the inventory pin.
        foreach (var entry in PlayerStatCatalog.Entries) {
            var choice = PlayerStatsV3UI.Button(string.Empty, "ps-stat-pin-" + entry.Key,
                () => SelectOverviewStat(entry.Key, !_selection.Contains(entry.Key)));
            choice.AddToClassList("v3-choice");
            var selected = PlayerStatsV3UI.Label("□", string.Empty);
            selected.name = "check";
            choice.Add(selected);
            choice.Add(PlayerStatsV3UI.Icon(PlayerStatsV3UI.StatIcon(entry.Key)));
            choice.Add(PlayerStatsV3UI.LocalizedLabel(
                Localization, () => PlayerStatsV3UI.StatLabel(entry), string.Empty));
            choice.Add(BuildPinStar(entry.Key));
            _choices[entry.Key] = choice;
        }
        var chooserFooter = PlayerStatsV3UI.Element("", "v3-footer");
        var detailsBelowCount = root.Q<Button>("ps-show-details");
        detailsBelowCount.style.display = DisplayStyle.Flex;
        detailsBelowCount.clicked += HideV3Selection;
        chooserFooter.Add(detailsBelowCount);
        chooserFooter.Add(_choicePages.Pager);
        card.Add(chooserFooter);
        _choiceMessage = PlayerStatsV3UI.Label(string.Empty, "v3-message");
        card.Add(_choiceMessage);
        root.Add(_selectionModal);
        ShowV3Choices(PlayerStatBlock.Offense);
    }

    private void ShowV3Choices(PlayerStatBlock block) {
        foreach (var group in _choiceGroups) group.Value.EnableInClassList("v3-selected", group.Key == block);
        foreach (var entry in PlayerStatCatalog.Entries) {
            var choice = _choices[entry.Key];
            // Star buttons are not Labels, so the last Label is the stat name, which is refreshed
            // to the current language.
            choice.Query<Label>().ToList().Last().text = PlayerStatsV3UI.StatLabel(entry);
        }
        // Only the entries of the chosen block are paged.
        _choicePages.SetItems(PlayerStatCatalog.Entries.Where(entry => entry.Block == block)
            .Select(entry => _choices[entry.Key]));
    }

    public void ShowInventoryPins() {
        ShowV3Choices(PlayerStatBlock.Offense);
        ShowV3Selection();
    }
    /// <summary>
    /// Refreshes the stars from the saved pins, and schedules layout to run after the modal is
    /// shown so the grid measures its visible size.
    /// </summary>
    private void ShowV3Selection() {
        RefreshPinStars();
        _selectionModal.BringToFront();
        _selectionModal.style.display = DisplayStyle.Flex;
        _choicePages.Grid.schedule.Execute(_choicePages.Layout);
    }
    public void HideV3Selection() {
        if (_selectionModal != null) _selectionModal.style.display = DisplayStyle.None;
    }

    public void ShowV3Source(PlayerStatKey key) { OnRowLongPress(key); }

    public void LayoutV3(float panelScale) {
        _v3PanelScale = panelScale;
        LayoutV3();
    }
    /// <summary>
    /// When this key is unchanged, geometry events skip layout.
    /// </summary>
    private (float, float, float, float, bool, bool, bool, string) OverviewLayoutKey() {
        var content = _overviewPages.Grid.contentRect;
        return (content.width, content.height,
            _v3Root.panel != null ? _v3Root.panel.scaledPixelsPerPoint : 0f,
            UiScale.TextFactor, PlayerStatsV3UI.IsPc(_v3Root),
            _v3Root.ClassListContains("ps-pc-small"), _v3Root.ClassListContains("v3-short"),
            LocalizationManager.Language);
    }

    private void OnOverviewGeometry() {
        // Only a change of size, scale, text factor, layout class or language lays out again.
        if (_overviewPages != null && _overviewLayoutKey == OverviewLayoutKey()) return;
        LayoutV3();
    }

    public void LayoutV3() {
        if (_overviewPages == null) return;
        // The key is stored before laying out, so geometry events raised by this layout compare
        // equal and do not start it again.
        _overviewLayoutKey = OverviewLayoutKey();
        // A scale from LayoutV3(float) wins; otherwise the panel's scale is used; the pager touch
        // floor is set only for a positive scale.
        var panelScale = _v3PanelScale > 0f ? _v3PanelScale
            : _v3Root.panel != null ? _v3Root.panel.scaledPixelsPerPoint : 0f;
        if (panelScale > 0f) {
            _overviewPages.SetPagerTouchFloor(UiScale.TouchFloor(panelScale));
        }
        if (PlayerStatsV3UI.IsPc(_v3Root)) {
            LayoutPcOverview();
            _choicePages.PcRowHeight = OVERVIEW_CELL_CHROME;
            _choicePages.RowGap = 8f;
            _choicePages.ColumnGap = 20f;
            _choicePages?.Layout();
            return;
        }
        var width = _overviewPages.Grid.contentRect.width;
        // Touch: columns = floor(width / 190), clamped to 1–3. Example: width 500 gives 2 columns
        // and cellWidth = (500 − 8) / 2 − 48 = 198, or − 32 in the short layout.
        var columns = Mathf.Clamp(Mathf.FloorToInt(width / 190f), 1, MAX_OVERVIEW_COLUMNS);
        var short_ = _v3Root.ClassListContains("v3-short");
        var cellWidth = (width - (columns - 1) * 8) / columns
            - (short_ ? 32 : 48);
        var maximumRowHeight = 48f;
        // Before the grid has a width, cellWidth is not positive and rows stay 48 high.
        if (cellWidth > 0) {
            foreach (var key in _selection) {
                var summary = _summaryRows[key].Row.Q<Label>(null, "v3-muted");
                var height = PlayerStatsV3UI.Measure(
                    summary, summary.text, cellWidth, VisualElement.MeasureMode.Exactly).y;
                // In the short layout, a name taller than 24 marks its row v3-summary-wide; the
                // row height becomes the tallest of 48 and ceil(name height + 24).
                _summaryRows[key].Row.EnableInClassList("v3-summary-wide",
                    short_ && height > 24f);
                maximumRowHeight = Mathf.Max(maximumRowHeight,
                    Mathf.Ceil(height + 24f));
            }
        }
        _overviewPages.ContentRowHeight = maximumRowHeight;
        _overviewPages.Layout();
        _choicePages?.Layout();
    }

    // PC: the most columns whose cells still hold every selected row's widest word and values.
    private void LayoutPcOverview() {
        var small = _v3Root.ClassListContains("ps-pc-small");
        _overviewPages.ColumnGap = small ? 16f : 24f;
        var width = _overviewPages.Grid.contentRect.width;
        var columns = MAX_OVERVIEW_COLUMNS;
        if (width > 0f) {
            // Tries 3 columns, then 2, and settles on 1 when none fits. Example: width 600 with
            // gap 24 gives cells of (600 − 48) / 3 = 184, then (600 − 24) / 2 = 288.
            for (; columns > 1; columns--) {
                if (OverviewRowsFitCell(OverviewCellWidth(columns, width))) break;
            }
            // Row height is at least 56 in the small PC layout and 58 otherwise.
            _overviewPages.MinimumWidth = OverviewCellWidth(columns, width);
            _overviewPages.ContentRowHeight = Mathf.Max(small ? 56f : 58f,
                MeasuredOverviewRowHeight(OverviewCellWidth(columns, width)));
        }
        _overviewPages.Layout();
    }

    /// <summary>
    /// Returns 0 for an unlaid grid, so the fit check fails.
    /// </summary>
    private float OverviewCellWidth(int columns, float gridWidth) {
        if (gridWidth <= 0f) return 0f;
        return (gridWidth - (columns - 1) * _overviewPages.ColumnGap) / columns;
    }

    /// <summary>
    /// A row fits when 60 + its widest word + its values width + 2 is no more than the cell width;
    /// rows with an empty name always fit.
    /// </summary>
    private bool OverviewRowsFitCell(float cellWidth) {
        if (cellWidth <= 0f) return false;
        foreach (var key in _selection) {
            var row = _summaryRows[key].Row;
            var label = row.Q<Label>(null, "v3-muted");
            if (label != null && !string.IsNullOrEmpty(label.text)
                && OVERVIEW_CELL_CHROME + WidestWordWidth(label)
                   + ValuesNaturalWidth(row.Q(null, "v3-summary-values")) + OVERVIEW_CELL_SLACK > cellWidth) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Splits only on spaces and measures each word without a width limit.
    /// </summary>
    private static float WidestWordWidth(Label label) {
        var widest = 0f;
        foreach (var word in label.text.Split(' ')) {
            if (word.Length > 0) {
                widest = Mathf.Max(widest,
                    PlayerStatsV3UI.Measure(label, word, 0f, VisualElement.MeasureMode.Undefined).x);
            }
        }
        return widest;
    }

    /// <summary>
    /// Hidden children are skipped, and margins that are NaN before style resolution are ignored.
    /// </summary>
    private static float ValuesNaturalWidth(VisualElement values) {
        if (values == null) return 0f;
        var width = 0f;
        foreach (var child in values.Children()) {
            if (child.style.display.value == DisplayStyle.None) continue;
            var margins = child.resolvedStyle.marginLeft + child.resolvedStyle.marginRight;
            if (!float.IsNaN(margins)) width += margins;
            if (child is TextElement text && !string.IsNullOrEmpty(text.text)) {
                width += PlayerStatsV3UI.Measure(text, text.text, 0f, VisualElement.MeasureMode.Undefined).x;
            }
        }
        return width;
    }

    /// <summary>
    /// The name is measured at the width left after the chrome and the values; the row height is
    /// the tallest of the name and the value texts, plus 2, rounded up. Hidden rows are skipped,
    /// and the result is 0 when nothing was measured.
    /// </summary>
    private float MeasuredOverviewRowHeight(float cellWidth) {
        if (cellWidth <= 0f) return 0f;
        var tallest = 0f;
        foreach (var key in _selection) {
            var row = _summaryRows[key].Row;
            if (row.style.display.value == DisplayStyle.None) continue;
            var label = row.Q<Label>(null, "v3-muted");
            var values = row.Q(null, "v3-summary-values");
            var height = 0f;
            var labelWidth = cellWidth - OVERVIEW_CELL_CHROME - ValuesNaturalWidth(values);
            if (label != null && !string.IsNullOrEmpty(label.text) && labelWidth > 0f) {
                height = PlayerStatsV3UI.Measure(label, label.text, labelWidth, VisualElement.MeasureMode.Exactly).y;
            }
            if (values != null) {
                foreach (var child in values.Children()) {
                    if (child.style.display.value == DisplayStyle.None) continue;
                    if (child is TextElement text && !string.IsNullOrEmpty(text.text)) {
                        height = Mathf.Max(height,
                            PlayerStatsV3UI.Measure(text, text.text, 0f, VisualElement.MeasureMode.Undefined).y);
                    }
                }
            }
            if (height > 0f) tallest = Mathf.Max(tallest, Mathf.Ceil(height + OVERVIEW_ROW_SPARE));
        }
        return tallest;
    }

    private void RefreshV3Values(PlayerStatsCache cache, bool vitalsOnly = false) {
        if (_overviewPages == null) return;
        // Data counts as known only when the cache names a main damage stat.
        var known = cache != null && cache.SheetMainDamage != PlayerStatKey.None;
        _healthText.Refresh(_healthValue, known ? cache.CurrentHp : 0f, known ? cache.MaxHp : 0f, known);
        _manaText.Refresh(_manaValue, known ? cache.CurrentMp : 0f, known ? cache.MaxMp : 0f, known);
        // Example: 30 of 120 HP gives a 25% fill; a maximum of 0 gives 0%.
        SetFill(_healthFill, known && cache.MaxHp > 0f ? 100f * Mathf.Clamp01(cache.CurrentHp / cache.MaxHp) : 0f);
        SetFill(_manaFill, known && cache.MaxMp > 0f ? 100f * Mathf.Clamp01(cache.CurrentMp / cache.MaxMp) : 0f);
        RefreshV3Experience();
        // The vitals-only path updates only the MaxHp and MaxMp summaries.
        if (vitalsOnly) {
            if (_summaryRows.TryGetValue(PlayerStatKey.MaxHp, out var health))
                RefreshSummary(PlayerStatKey.MaxHp, health, known);
            if (_summaryRows.TryGetValue(PlayerStatKey.MaxMp, out var mana))
                RefreshSummary(PlayerStatKey.MaxMp, mana, known);
            return;
        }
        foreach (var pair in _summaryRows) RefreshSummary(pair.Key, pair.Value, known);
    }

    private static void SetFill(VisualElement fill, float percent) {
        var width = Length.Percent(percent);
        // Skipped when the same percentage is already set; only a real write is counted.
        if (fill.style.width.keyword == StyleKeyword.Undefined && fill.style.width.value == width) return;
        fill.style.width = width;
        SummaryWrites++;
    }

    // Copies a catalog row's presented value into its overview summary.
    private void RefreshSummary(PlayerStatKey key, RowRefs target, bool known) {
        // Reads the row's already presented text and classes, so RefreshRow must run first for
        // this key.
        var source = _rows[key];
        var value = known ? source.Value.text : "—";
        if (target.Value.text != value) {
            target.Value.text = value;
            SummaryWrites++;
        }
        SetClass(target.Value, "v3-maximum", known && source.Value.ClassListContains("ps-stat-row__value--max"));
        SetClass(target.Value, "v3-emphasis", known && source.Value.ClassListContains("ps-stat-row__value--emphasis"));
        // The summary's limit label is always kept empty.
        if (target.Limit.text.Length > 0) {
            target.Limit.text = string.Empty;
            SummaryWrites++;
        }
        // The "Maximum" caption appears only while the source row's max badge is shown.
        var caption = !known || source.MaxBadge == null || source.MaxBadge.style.display.value == DisplayStyle.None
            ? string.Empty
            : MaximumCaption();
        if (target.MaxBadge.text != caption) {
            target.MaxBadge.text = caption;
            SummaryWrites++;
        }
    }

    private static void SetClass(VisualElement element, string className, bool on) {
        if (element.ClassListContains(className) == on) return;
        element.EnableInClassList(className, on);
        SummaryWrites++;
    }

    /// <summary>
    /// Loaded once per language and reused until the language changes or the cache is cleared.
    /// </summary>
    private string MaximumCaption() {
        var language = LocalizationManager.Language;
        if (_maximumCaption == null || _maximumCaptionLanguage != language) {
            _maximumCaption = L("ui.playerstats.breakdown.maximum", "Maximum");
            _maximumCaptionLanguage = language;
        }
        return _maximumCaption;
    }

    /// <summary>
    /// Old long-press manipulators are removed before rebinding; values appear only on the next
    /// Refresh.
    /// </summary>
    public void Bind(VisualElement root, PlayerStatsBreakdownView breakdown) {
        ClearRows();
        _breakdown = breakdown;
        BindRows(root);
        BindTitles(root);
        BindBuffs(root);
    }

    /// <summary>
    /// Rows are written before the summaries that copy them.
    /// </summary>
    public void Refresh(PlayerStatsCache cache) {
        if (cache == null) return;
        foreach (var entry in PlayerStatCatalog.Entries) RefreshRow(cache, entry);
        RefreshBuffs(cache);
        RefreshV3Values(cache, false);
    }

    /// <summary>
    /// Only the MaxHp and MaxMp rows are written, along with buffs and vitals.
    /// </summary>
    public void RefreshVitals(PlayerStatsCache cache) {
        if (cache == null) return;
        if (PlayerStatCatalog.TryGet(PlayerStatKey.MaxHp, out var health)) RefreshRow(cache, health);
        if (PlayerStatCatalog.TryGet(PlayerStatKey.MaxMp, out var mana)) RefreshRow(cache, mana);
        RefreshBuffs(cache);
        RefreshV3Values(cache, true);
    }

    public void SetCacheProvider(Func<PlayerStatsCache> provider) {
        _cacheProvider = provider;
    }

    private void BindTitles(VisualElement root) {
        SetText(root.Q<Label>("ps-title-resources"), "ui.playerstats.block.resources", "Resources");
        SetText(root.Q<Label>("ps-title-attributes"), "ui.playerstats.block.attributes", "Attributes");
        SetText(root.Q<Label>("ps-title-offense"), "ui.playerstats.block.offense", "Offense");
        SetText(root.Q<Label>("ps-title-defense"), "ui.playerstats.block.defense", "Defense");
        SetText(root.Q<Label>("ps-title-utility"), "ui.playerstats.block.utility", "Utility");
        SetText(root.Q<Label>("ps-title-buffs"), "ui.playerstats.block.buffs", "Buffs");
    }

    /// <summary>
    /// Row names come from RowName, e.g. CritChance gives "ps-row-critchance", with "-label",
    /// "-value", "-limit" and "-max" suffixes. An absent row is logged and skipped, leaving that
    /// key out of _rows.
    /// </summary>
    private void BindRows(VisualElement root) {
        foreach (var entry in PlayerStatCatalog.Entries) {
            var rowName = RowName(entry.Key);
            var row = root.Q<VisualElement>(rowName);
            if (row == null) {
                Debug.LogWarning("[WARNING][NoScene][StatsTabView][BindRows] row '" + rowName + "' missing from PlayerStatsPanel.uxml");
                continue;
            }
            SetText(root.Q<Label>(rowName + "-label"), entry.LabelKey, entry.LabelFallback);
            var capturedKey = entry.Key;
            var longPress = new LLLongPress(_ => OnRowLongPress(capturedKey), false);
            _rows[entry.Key] = new RowRefs {
                Row = row,
                LongPress = longPress,
                Value = root.Q<Label>(rowName + "-value"),
                Limit = root.Q<Label>(rowName + "-limit"),
                MaxBadge = root.Q<Label>(rowName + "-max")
            };
            row.AddManipulator(longPress);
        }
    }

    /// <summary>
    /// Detaches each long press from its old row before the references are dropped.
    /// </summary>
    private void ClearRows() {
        foreach (var refs in _rows.Values) {
            if (refs.LongPress != null) refs.Row.RemoveManipulator(refs.LongPress);
        }
        _rows.Clear();
    }

    /// <summary>
    /// Vitals show current over maximum from the cache; other stats use the sheet entry, which
    /// stays default when there is none.
    /// </summary>
    private void RefreshRow(PlayerStatsCache cache, PlayerStatCatalogEntry entry) {
        if (!_rows.TryGetValue(entry.Key, out var refs) || refs.Value == null) return;
        var hasSheet = cache.TryGetSheetEntry(entry.Key, out var sheet) && sheet.key != PlayerStatKey.None;
        var vital = entry.Key == PlayerStatKey.MaxHp || entry.Key == PlayerStatKey.MaxMp;
        var value = vital ? (entry.Key == PlayerStatKey.MaxHp ? cache.CurrentHp : cache.CurrentMp) : sheet.value;
        var limit = vital ? (entry.Key == PlayerStatKey.MaxHp ? cache.MaxHp : cache.MaxMp) : sheet.limit;
        var emphasis = !vital && hasSheet && cache.SheetMainDamage == entry.Key;
        var limitKind = vital ? StatLimitKind.None : sheet.limitKind;
        var language = LocalizationManager.Language;
        // The language is part of the check, so the localized "max" badge is written again after a
        // language change.
        if (refs.Presented && refs.HasSheet == hasSheet && refs.LastValue.Equals(value)
            && refs.LastLimit.Equals(limit) && refs.LimitKind == limitKind
            && refs.Emphasis == emphasis && refs.Language == language) {
            return;
        }
        refs.Presented = true;
        refs.HasSheet = hasSheet;
        refs.LastValue = value;
        refs.LastLimit = limit;
        refs.LimitKind = limitKind;
        refs.Emphasis = emphasis;
        refs.Language = language;
        if (vital) {
            refs.Value.text = FormatCurrentMax(value, limit);
            return;
        }
        if (!hasSheet) {
            if (refs.Limit != null) refs.Limit.text = string.Empty;
            if (refs.MaxBadge != null) refs.MaxBadge.style.display = DisplayStyle.None;
            refs.Value.RemoveFromClassList("ps-stat-row__value--max");
            refs.Value.RemoveFromClassList("ps-stat-row__value--emphasis");
            refs.Value.text = "—";
            return;
        }
        refs.Value.text = PlayerStatsFormat.FormatValue(entry.Unit, sheet.value, entry.Decimals);
        refs.Value.EnableInClassList("ps-stat-row__value--emphasis", cache.SheetMainDamage == entry.Key);
        // Example: a HardCap limit of 75 with a value of 74.995 is at the limit.
        var atLimit = IsAtLimit(sheet);
        refs.Value.EnableInClassList("ps-stat-row__value--max", atLimit);
        if (refs.MaxBadge != null) {
            refs.MaxBadge.style.display = atLimit ? DisplayStyle.Flex : DisplayStyle.None;
        }
        if (refs.MaxBadge != null && atLimit) {
            refs.MaxBadge.text = L("ui.playerstats.max", "max");
        }
        if (refs.Limit != null) {
            refs.Limit.text = sheet.limitKind == StatLimitKind.None
                ? string.Empty
                : "/ " + PlayerStatsFormat.FormatLimit(entry.Unit, sheet.limit, entry.Decimals);
        }
    }

    /// <summary>
    /// Tolerance of 0.01: HardCap when value ≥ limit − 0.01, Floor when value ≤ limit + 0.01; any
    /// other kind is never at the limit.
    /// </summary>
    private static bool IsAtLimit(StatSheetEntry entry) {
        switch (entry.limitKind) {
            case StatLimitKind.HardCap:
                return entry.value >= entry.limit - 0.01f;
            case StatLimitKind.Floor:
                return entry.value <= entry.limit + 0.01f;
            default:
                return false;
        }
    }

    private static string FormatCurrentMax(float current, float max) {
        return PlayerStatsFormat.Flat(current) + " / " + PlayerStatsFormat.Flat(max);
    }

    // Opens the breakdown of a stat's sources.
    private void OnRowLongPress(PlayerStatKey key) {
        if (_breakdown == null) return;
        // Stores a callback that runs this method again for the same key, and it is set before any
        // early return.
        _breakdown.RefreshText = () => OnRowLongPress(key);
        var cache = PlayerStatsCacheOf();
        if (cache == null || !PlayerStatCatalog.TryGet(key, out var entry)) return;
        // A stat with no sheet entry shows "—" and a single "Stats unavailable" row.
        if (!cache.TryGetSheetEntry(key, out var sheet) || sheet.key == PlayerStatKey.None) {
            _breakdown.Show(PlayerStatsV3UI.StatLabel(entry), "—",
                new List<(string, string)> { (L("ui.playerstats.v3.unavailable", "Stats unavailable"), string.Empty) },
                null);
            return;
        }
        var sources = cache.GetSheetSources(key);
        var rows = new List<(string, string)>(sources.Length);
        float? minionValue = null;
        var minionBonus = 0f;
        var flatMinionChance = false;
        // Minion sources are folded into one row instead of being listed; when a kind repeats, the
        // last value wins, and MinionChancePoints also marks the bonus as a flat chance.
        foreach (var source in sources) {
            switch (source.kind) {
                case StatSourceKind.Minion:
                    minionValue = source.value;
                    continue;
                case StatSourceKind.MinionPassiveBonus:
                    minionBonus = source.value;
                    continue;
                case StatSourceKind.MinionChancePoints:
                    minionBonus = source.value;
                    flatMinionChance = true;
                    continue;
            }
            rows.Add((SourceLabel(source.kind), PlayerStatsFormat.FormatValue(entry.Unit, source.value, entry.Decimals)));
        }
        // The minion row comes after the others, and only when a minion value exists or the bonus
        // is positive.
        if (minionValue.HasValue || minionBonus > 0f) {
            rows.Add(MinionSourceRow(entry, minionValue.GetValueOrDefault(), LocalMinionName(), minionBonus, flatMinionChance));
        }
        var title = PlayerStatsV3UI.StatLabel(entry);
        var total = PlayerStatsFormat.FormatValue(entry.Unit, sheet.value, entry.Decimals);
        (string, string)? maximum = sheet.limitKind != StatLimitKind.None
            ? (L("ui.playerstats.breakdown.maximum", "Maximum"),
               PlayerStatsFormat.FormatLimit(entry.Unit, sheet.limit, entry.Decimals))
            : ((string, string)?)null;
        _breakdown.Show(title, total, rows, maximum);
    }

    private static string SourceLabel(StatSourceKind kind) {
        // The key is the lowercased enum name, with the enum name as fallback.
        return L("ui.playerstats.source." + kind.ToString().ToLowerInvariant(), kind.ToString());
    }

    /// <summary>
    /// The passive follows the stat key, and any key not listed falls to Recovery. When the bonus
    /// is positive and the value is zero or formats as zero, the rule text replaces the number.
    /// Small values get 4 decimals: a percent under 0.05, or a flat fraction under 1 such as 0.125.
    /// Positive values get a "+" prefix.
    /// </summary>
    private static (string, string) MinionSourceRow(PlayerStatCatalogEntry entry, float value, string minionName,
                                                    float bonus, bool flatMinionChance) {
        MinionRules.Passive passive;
        switch (entry.Key) {
            case PlayerStatKey.PhysicalDamage:
            case PlayerStatKey.MagicalDamage:
                passive = MinionRules.Passive.Might;
                break;
            case PlayerStatKey.MaxHp:
                passive = MinionRules.Passive.Vigour;
                break;
            case PlayerStatKey.CritChance:
                passive = MinionRules.Passive.Keen;
                break;
            case PlayerStatKey.PhysicalDefense:
            case PlayerStatKey.MagicalDefense:
                passive = MinionRules.Passive.Guard;
                break;
            case PlayerStatKey.Dodge:
                passive = MinionRules.Passive.Nimble;
                break;
            default:
                passive = MinionRules.Passive.Recovery;
                break;
        }
        var passiveName = L("ui.minions.passive.name." + (int)passive, passive.ToString());
        var label = string.IsNullOrEmpty(minionName)
            ? SourceLabel(StatSourceKind.Minion) + " (" + passiveName + ")"
            : string.Format(L("ui.playerstats.source.minion.named", "Minion: {0} ({1})"), minionName, passiveName);
        if (bonus > 0f && (value == 0f
            || PlayerStatsFormat.FormatValue(entry.Unit, value, entry.Decimals)
               == PlayerStatsFormat.FormatValue(entry.Unit, 0f, entry.Decimals))) {
            return (label, flatMinionChance
                ? MinionWindowView.PassiveText(passive, bonus, true)
                : MinionSourceRule(passive, bonus));
        }
        var decimals = entry.Decimals;
        if (Mathf.Abs(value) < 0.05f
            && (entry.Unit == PlayerStatUnit.Percent || entry.Unit == PlayerStatUnit.PercentPerSecond)) {
            decimals = 4;
        }
        var text = entry.Unit == PlayerStatUnit.Flat && value != Mathf.Round(value) && Mathf.Abs(value) < 1f
            ? PlayerStatsFormat.Decimal(value, 4)
            : PlayerStatsFormat.FormatValue(entry.Unit, value, decimals);
        if (value > 0f) text = "+" + text;
        if (flatMinionChance) text = text + " (" + MinionWindowView.PassiveText(passive, bonus, true) + ")";
        return (label, text);
    }

    /// <summary>
    /// The factor is AdjustMinionChancePoints at a base of 1, formatted to 4 decimals; Keen and
    /// Nimble show it against raw crit or dodge points, and other passives use the passive text.
    /// </summary>
    private static string MinionSourceRule(MinionRules.Passive passive, float bonus) {
        var factor = "×" + PlayerStatsFormat.Decimal(
            DerivedStatFormula.AdjustMinionChancePoints(1f, bonus, false, false), 4);
        switch (passive) {
            case MinionRules.Passive.Keen:
                return string.Format(L("ui.playerstats.source.minion.crit_rule", "{0} your raw critical points"), factor);
            case MinionRules.Passive.Nimble:
                return string.Format(L("ui.playerstats.source.minion.dodge_rule", "{0} your raw dodge points"), factor);
            default:
                return MinionWindowView.PassiveText(passive, bonus, false);
        }
    }

    /// <summary>
    /// Returns null when there is no local player or minion; otherwise the minion's own name, or a
    /// kind name made from the body and colour of its pet_ID.
    /// </summary>
    private static string LocalMinionName() {
        var player = list_of_resourcesDB.ObjectHelper != null ? list_of_resourcesDB.ObjectHelper.LocalPlayerObject : null;
        var minion = player != null
            ? PetSystem.OwnMinion(player.GetComponent<PlayerAccountInfo>()?.PlayerNickname)
            : null;
        if (minion == null) return null;
        if (!string.IsNullOrEmpty(minion.pet_name)) return minion.pet_name;
        var body = MinionRules.BodyOfSheet(minion.pet_ID);
        var colour = MinionRules.ColourOfSheet(minion.pet_ID);
        return MinionWindowView.KindName(body, colour);
    }

    /// <summary>
    /// Null when no provider was set.
    /// </summary>
    private PlayerStatsCache PlayerStatsCacheOf() {
        if (_cacheProvider == null) return null;
        return _cacheProvider.Invoke();
    }

    private static string RowName(PlayerStatKey key) {
        return "ps-row-" + key.ToString().ToLowerInvariant();
    }

    private void SetText(Label label, string key, string fallback) {
        // Absent labels are skipped; the binding keeps the text localized.
        if (label != null) PlayerStatsV3UI.Bind(Localization, label, () => L(key, fallback));
    }

    private static string L(string key, string fallback) {
        return ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
    }

    /// <summary>
    /// A mutable struct kept in a field; Refresh runs on the field itself so its cached state
    /// persists, and a call on a copy would lose it.
    /// </summary>
    private struct VitalTextState {
        private Label _label;
        private bool _presented;
        private bool _known;
        private float _current;
        private float _maximum;
        private string _language;

        public void Refresh(Label label, float current, float maximum, bool known) {
            var language = LocalizationManager.Language;
            if (_presented && ReferenceEquals(_label, label) && _known == known
                && _current.Equals(current) && _maximum.Equals(maximum) && _language == language) {
                return;
            }
            _presented = true;
            _label = label;
            _known = known;
            _current = current;
            _maximum = maximum;
            _language = language;
            label.text = known ? FormatCurrentMax(current, maximum) : "—";
        }
    }

    /// <summary>
    /// A class, so RefreshRow's updates to the cached state persist in the dictionary entry.
    /// </summary>
    private sealed class RowRefs {
        public VisualElement Row;
        public Label Value;
        public Label Limit;
        public Label MaxBadge;
        public LLLongPress LongPress;
        public bool Presented;
        public bool HasSheet;
        public bool Emphasis;
        public float LastValue;
        public float LastLimit;
        public StatLimitKind LimitKind;
        public string Language;
    }
}
