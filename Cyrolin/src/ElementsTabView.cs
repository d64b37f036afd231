/*
 * Shows the elemental damage and resistance column of the player stats screen. Bind looks up named
 * UI Toolkit elements once, records row references for the six displayed elements, creates the
 * sigil icon holders and attaches click handlers. Refresh then takes a PlayerStatsCache and its
 * difficulty step and updates the banner, rows, icons and empty hint. It writes an element only
 * where a value, the language, the cap or the frame atlas differs from what it stored on the
 * previous call. Clicking a row calls ShowSources, which fills the shared breakdown view with
 * per-item lines and registers itself as that view's RefreshText callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Assets.SimpleLocalization;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UIElements;

/// <summary>
/// Render state for the ELEMENTS column.
/// </summary>
public sealed class ElementsTabView
{
    /// <summary>
    /// Fixed display order of the six rows, used by both BindElementRow and RefreshRows. Each
    /// element's enum value is also used as an index into the two value caches below and into the
    /// cache's element arrays.
    /// </summary>
    private static readonly ElementType[] DisplayElements =
    {
        ElementType.Fire, ElementType.Ice, ElementType.Poison,
        ElementType.Blood, ElementType.Chaos, ElementType.Soul
    };

    /// <summary>
    /// Damage row references keyed by element; filled by BindElementRow and cleared on every Bind.
    /// </summary>
    private readonly Dictionary<ElementType, ElemRowRefs> _damageRows = new Dictionary<ElementType, ElemRowRefs>();
    /// <summary>
    /// Resistance row references keyed by element, including the bar fill; filled by BindElementRow
    /// and cleared on every Bind.
    /// </summary>
    private readonly Dictionary<ElementType, ResistRowRefs> _resistRows = new Dictionary<ElementType, ResistRowRefs>();
    /// <summary>
    /// The banner holder is added first, then two holders per element; Refresh refreshes all of
    /// them after the rows.
    /// </summary>
    private readonly List<RetainedIcon> _icons = new List<RetainedIcon>();

    /// <summary>
    /// Last number written to each damage label, indexed by (int)ElementType, so an unchanged value
    /// skips the text write.
    /// </summary>
    private readonly float[] _damageValues = new float[7];
    /// <summary>
    /// Last resistance fraction written per element; the fill width is recomputed when this or the
    /// cap changes.
    /// </summary>
    private readonly float[] _resistValues = new float[7];
    /// <summary>
    /// False after Bind until the first Refresh completes; while false every change check counts as
    /// changed, so the first pass writes all text, classes and frames.
    /// </summary>
    private bool _hasPresentation;
    private bool _anyElementValue;
    /// <summary>
    /// Effective cap from the last RefreshRows, already replaced by 1 when the cache cap was not
    /// positive.
    /// </summary>
    private float _cap;
    private bool _mixed;
    private ElementType _tierElement;
    private float _share;
    /// <summary>
    /// Language of the texts last written; null, as set by Bind and RefreshLanguage, forces the
    /// banner and the resistance title to be rewritten.
    /// </summary>
    private string _language;
    /// <summary>
    /// Atlas instance seen at the last Refresh; when the current one differs, RefreshRows reapplies
    /// every card frame.
    /// </summary>
    private SpriteAtlas _frameAtlas;

    /// <summary>Retained element-sigil lookup state for one icon root.</summary>
    private sealed class RetainedIcon
    {
        public VisualElement Element;
        public string Name;
        /// <summary>
        /// Sprite last passed to AtlasIcon.Set, compared so an identical sprite is not set again.
        /// </summary>
        private Sprite _sprite;
        private bool _applied;
        /// <summary>
        /// True only when Name itself resolved to a sprite; a fallback leaves it false, so every
        /// later Refresh repeats the lookup.
        /// </summary>
        private bool _resolved;
        private list_of_resourcesDB _resources;
        private SpriteAtlas _atlas;
        private string _name;

        /// <summary>
        /// Skips all work when the name resolved earlier and the resources instance, its atlas and
        /// Name are unchanged. Otherwise it looks up Name and falls back to the "question" sprite.
        /// Example: "element_fire" is not found, so the question sprite is set once; later calls
        /// look it up again but do not reset an identical sprite.
        /// </summary>
        public void Refresh()
        {
            if (Element == null) return;
            var resources = list_of_resourcesDB.instance;
            SpriteAtlas atlas = resources != null ? resources.ui2_atlas : null;
            if (_resolved &&
                _sprite != null &&
                _resources == resources &&
                _atlas == atlas &&
                _name == Name)
                return;
            // Resolver absence is cached as the retained fallback state.
            Sprite sprite = resources != null ? resources.getCachedSpriteFromUi2Atlas(Name) : null;
            // Recorded before the fallback substitution, so a question-mark sprite is never
            // treated as resolved.
            _resolved = sprite != null;
            if (sprite == null && resources != null)
                sprite = resources.getCachedSpriteFromUi2Atlas("question");
            // The first pass always applies, even a null sprite, so the element leaves its bound
            // state.
            if (!_applied || sprite != _sprite)
                AtlasIcon.Set(Element, sprite, true);
            _sprite = sprite;
            _applied = true;
            _resources = resources;
            _atlas = atlas;
            _name = Name;
        }
    }

    private VisualElement _bannerIcon;
    private RetainedIcon _bannerArt;
    private Label _bannerTitle;
    private Label _bannerShare;
    private Label _resistTitle;
    private Label _emptyHint;
    private PlayerStatsBreakdownView _breakdown;
    private Func<PlayerStatsCache> _cacheProvider;

    /// <summary>
    /// Clearing _language makes the next Refresh treat the language as changed. It rebuilds from
    /// the provider's current cache; with no provider, Refresh(null) returns without work.
    /// </summary>
    public void RefreshLanguage()
    {
        _language = null;
        Refresh(_cacheProvider?.Invoke());
    }

    /// <summary>
    /// Passed to PlayerStatsV3UI.Bind at bind time, so it must be assigned before Bind for the
    /// labels to use it.
    /// </summary>
    public LocalizedVisualTree Localization { get; set; }

    /// <summary>
    /// Resets change tracking and clears all references, so rebinding to a new root starts clean.
    /// root must not be null, because it is queried directly.
    /// </summary>
    public void Bind(VisualElement root, PlayerStatsBreakdownView breakdown, Func<PlayerStatsCache> cacheProvider)
    {
        _hasPresentation = false;
        _language = null;
        _frameAtlas = null;
        _damageRows.Clear();
        _resistRows.Clear();
        _icons.Clear();
        _breakdown = breakdown;
        _cacheProvider = cacheProvider;
        _bannerIcon = root.Q<VisualElement>("ps-elements-banner-icon");
        // The banner holder has no Name until Refresh assigns one from the tier.
        _bannerArt = new RetainedIcon { Element = _bannerIcon };
        _icons.Add(_bannerArt);
        _bannerTitle = root.Q<Label>("ps-elements-banner-title");
        _bannerShare = root.Q<Label>("ps-elements-banner-share");
        SetText(root.Q<Label>("ps-title-elem-damage"), "ui.playerstats.elements.damage.title",
            "Elemental damage (weapon)");
        _resistTitle = root.Q<Label>("ps-title-elem-resist");
        _emptyHint = root.Q<Label>("ps-elements-empty-hint");
        SetText(_emptyHint, "ui.playerstats.elements.empty", "No elemental gear equipped");

        foreach (var el in DisplayElements)
            BindElementRow(root, el);
    }

    /// <summary>
    /// Does nothing for a null cache and leaves the previous presentation and stored state
    /// untouched.
    /// </summary>
    public void Refresh(PlayerStatsCache cache)
    {
        if (cache == null) return;

        bool mix = DifficultyTable.IsMixStep(cache.DifficultyStep);
        ElementType tierElement = DifficultyTable.BandElement(cache.DifficultyStep);
        float share = DifficultyTable.ElementalShare(cache.DifficultyStep);

        // Localization is shared and can change while this column stays mounted — setting text
        // only when values change would keep the previous language forever.
        string language = LocalizationManager.Language;
        bool languageChanged = _language != language;

        // The banner is rebuilt on the first pass, on a change in mix flag, tier element or share,
        // or on a language change.
        if ((!_hasPresentation || _mixed != mix || _tierElement != tierElement || !_share.Equals(share)) ||
            languageChanged)
        {
            RefreshBanner(mix, tierElement, share);
            if (_bannerArt != null)
                _bannerArt.Name = "element_" + (mix ? "mix" : tierElement.ToString().ToLowerInvariant());
        }

        // Always runs, because each row does its own per-value change check.
        bool anyElementValue = RefreshRows(cache, mix, tierElement, languageChanged);
        foreach (var icon in _icons)
            icon.Refresh();

        // The hint is visible only when all six elements have zero or negative damage and
        // resistance.
        if (_emptyHint != null && (!_hasPresentation || anyElementValue != _anyElementValue))
            _emptyHint.style.display = anyElementValue ? DisplayStyle.None : DisplayStyle.Flex;
        _anyElementValue = anyElementValue;
        _mixed = mix;
        _tierElement = tierElement;
        _share = share;
        _language = language;
        // Stored only after RefreshRows has compared the previous atlas against the current one.
        _frameAtlas = list_of_resourcesDB.instance != null ? list_of_resourcesDB.instance.ui2_atlas : null;
        _hasPresentation = true;
    }

    /// <summary>
    /// Builds query names from the lowercase enum name. Example: Ice gives "ps-elem-dmg-ice" plus
    /// "-icon", "-value" and "-label", and the matching "ps-elem-res-ice" set.
    /// </summary>
    private void BindElementRow(VisualElement root, ElementType element)
    {
        string key = element.ToString().ToLowerInvariant();
        string dmgPrefix = "ps-elem-dmg-" + key;
        _damageRows[element] = new ElemRowRefs
        {
            Row = root.Q<VisualElement>(dmgPrefix),
            Icon = root.Q<VisualElement>(dmgPrefix + "-icon"),
            Value = root.Q<Label>(dmgPrefix + "-value")
        };
        var dmgLabel = root.Q<Label>(dmgPrefix + "-label");
        if (dmgLabel != null)
            PlayerStatsV3UI.Bind(Localization, dmgLabel, () => L("ui.difficulty.element." + key, element.ToString()));

        string resPrefix = "ps-elem-res-" + key;
        var resRow = root.Q<VisualElement>(resPrefix);
        _resistRows[element] = new ResistRowRefs
        {
            Row = resRow?.Q<VisualElement>(null, "ll-grid__row"),
            Icon = root.Q<VisualElement>(resPrefix + "-icon"),
            Value = root.Q<Label>(resPrefix + "-value"),
            Fill = root.Q<VisualElement>(resPrefix + "-fill")
        };
        var resLabel = root.Q<Label>(resPrefix + "-label");
        if (resLabel != null)
            PlayerStatsV3UI.Bind(Localization, resLabel, () => L("ui.difficulty.element." + key, element.ToString()));

        _icons.Add(new RetainedIcon { Element = _damageRows[element].Icon, Name = "element_" + key });
        _icons.Add(new RetainedIcon { Element = _resistRows[element].Icon, Name = "element_" + key });
        // A fresh element flips through the unknown state immediately, while an equipment
        // replacement with the same sigil does no graphics work after its first hit.
        _icons[_icons.Count - 2].Refresh();
        _icons[_icons.Count - 1].Refresh();

        // Copied into a local so each click handler keeps its own element.
        ElementType capturedElement = element;
        _damageRows[element].Row?.AddManipulator(new Clickable(() => ShowSources(capturedElement, false)));
        _resistRows[element].Row?.AddManipulator(new Clickable(() => ShowSources(capturedElement, true)));
    }

    /// <summary>Per-element source lines + cap line.</summary>
    private void ShowSources(ElementType element, bool resistance)
    {
        if (_breakdown == null) return;
        _breakdown.RefreshText = () => ShowSources(element, resistance);
        var cache = _cacheProvider?.Invoke();
        var sources = cache?.ElementSources;
        string name = L("ui.difficulty.element." + element.ToString().ToLowerInvariant(), element.ToString());
        string title = resistance
            ? L("ui.playerstats.elements.resist.title.short", "{0} resistance sources", name)
            : L("ui.playerstats.elements.damage.title.short", "{0} damage sources", name);
        var lines = new List<(string, string)>();
        if (sources != null)
            foreach (var line in sources)
            {
                if (line.element != element || line.resistance != resistance) continue;
                string itemName = ArmoryLocalizationHelper.LocalizeWithFallback(
                    $"item.name.{line.itemId}", "Item name unavailable");
                string value = resistance
                    ? PlayerStatsFormat.Decimal(line.value * 100f, 1) + "%"
                    : PlayerStatsFormat.Flat(line.value);
                lines.Add((itemName, value));
            }
        // An empty list gets one placeholder line whose value is an empty string.
        if (lines.Count == 0)
            lines.Add((L("ui.playerstats.elements.nosource", "No equipped item"), string.Empty));
        (string, string)? footer = null;
        // Only resistance gets a footer, showing the raw cache cap with zero decimals, such as
        // 0.75 shown as "75%".
        if (resistance && cache != null)
        {
            footer = (L("ui.playerstats.breakdown.maximum", "Maximum"),
                PlayerStatsFormat.Decimal(cache.ElementResistCap * 100f, 0) + "%");
        }
        var values = resistance ? cache?.ElementResistance : cache?.ElementDamage;
        // Falls back to the dash when there is no cache or array, or the element is outside the
        // array.
        string total = values != null && (int)element < values.Length
            ? (resistance
                ? PlayerStatsFormat.Decimal(values[(int)element] * 100f, 1) + "%"
                : PlayerStatsFormat.Flat(values[(int)element]))
            : "—";
        _breakdown.Show(title, total, lines, footer);
    }

    /// <summary>
    /// The share is shown as a whole percent: 0.35 becomes "35", with the localized element name
    /// inserted as the second argument.
    /// </summary>
    private void RefreshBanner(bool mix, ElementType tierElement, float share)
    {
        if (_bannerTitle != null)
        {
            string tier = mix
                ? L("ui.difficulty.element.mix", "Mixed")
                : L("ui.difficulty.element." + tierElement.ToString().ToLowerInvariant(), tierElement.ToString());
            _bannerTitle.text = L("ui.playerstats.elements.tier", "Your tier: {0}", tier);
        }
        if (_bannerShare == null) return;
        _bannerShare.text = mix
            ? L("ui.playerstats.elements.share.mix", "Every element deals monster damage at your tier")
            : L("ui.playerstats.elements.share", "{0}% of monster damage at your tier is {1} damage",
                PlayerStatsFormat.Decimal(share * 100f, 0),
                L("ui.difficulty.element." + tierElement.ToString().ToLowerInvariant(), tierElement.ToString()));
    }

    /// <summary>
    /// Replaces a cap of zero or less with 1 so the fill ratio never divides by zero; a cap of 0
    /// therefore shows as "100%" in the title. Returns true if any displayed element has positive
    /// damage or resistance.
    /// </summary>
    private bool RefreshRows(PlayerStatsCache cache, bool mix, ElementType tierElement, bool languageChanged)
    {
        var damage = cache.ElementDamage;
        var resist = cache.ElementResistance;
        float cap = cache.ElementResistCap > 0f ? cache.ElementResistCap : 1f;
        bool capChanged = !_hasPresentation || !_cap.Equals(cap);
        SpriteAtlas frameAtlas = list_of_resourcesDB.instance != null
            ? list_of_resourcesDB.instance.ui2_atlas
            : null;
        bool frameAtlasChanged = _frameAtlas != frameAtlas;

        if (_resistTitle != null && (capChanged || languageChanged))
        {
            _resistTitle.text = L("ui.playerstats.elements.resist.title", "Resistance (maximum {0}%)",
                PlayerStatsFormat.Decimal(cap * 100f, 0));
        }

        bool anyValue = false;

        foreach (var el in DisplayElements)
        {
            float dmg = GetOrZero(damage, (int)el);
            if (_damageRows.TryGetValue(el, out var row) && row.Value != null &&
                (!_hasPresentation || !_damageValues[(int)el].Equals(dmg)))
            {
                row.Value.text = PlayerStatsFormat.Flat(dmg);
            }
            _damageValues[(int)el] = dmg;
            float res = GetOrZero(resist, (int)el);
            anyValue |= dmg > 0f || res > 0f;

            // Only the previous and newly tiered path elements change on a tier trend.
            bool tierEmphasis = !mix && el == tierElement;
            // Compares against _mixed and _tierElement from the previous call, which Refresh
            // updates only after this. Example: the tier moves from Fire to Ice, so only the Fire
            // and Ice cards and rows change.
            bool emphasisChanged = !_hasPresentation || ((!_mixed && el == _tierElement) != tierEmphasis);
            // The card is two levels above the damage row; only parents carrying class
            // v3-element-card are reframed.
            var frame = row.Row?.parent?.parent;
            if ((emphasisChanged || frameAtlasChanged) && frame != null && frame.ClassListContains("v3-element-card"))
                PlayerStatsV3UI.Frame(frame, tierEmphasis ? "button" : "panel");

            if (_resistRows.TryGetValue(el, out var resRow))
            {
                bool valueChanged = !_hasPresentation || !_resistValues[(int)el].Equals(res);
                if (resRow.Value != null && valueChanged)
                    resRow.Value.text = PlayerStatsFormat.Decimal(res * 100f, 1) + "%";
                if (emphasisChanged)
                {
                    resRow.Value?.EnableInClassList("ps-elem-row__value--tier", tierEmphasis);
                    resRow.Row?.EnableInClassList("ll-grid__row--highlight", tierEmphasis);
                }
                if (resRow.Fill != null && (valueChanged || capChanged))
                    resRow.Fill.style.width = Length.Percent(Mathf.Clamp01(res / cap) * 100f);
                _resistValues[(int)el] = res;
            }
        }

        _cap = cap;
        return anyValue;
    }

    /// <summary>
    /// Returns 0 for a null array or an out-of-range index, so a short cache array shows zero
    /// instead of throwing.
    /// </summary>
    private static float GetOrZero(float[] array, int index)
    {
        if (array == null || index < 0 || index >= array.Length) return 0f;
        return array[index];
    }

    private void SetText(Label label, string key, string fallback)
    {
        if (label == null) return;
        PlayerStatsV3UI.Bind(Localization, label, () => L(key, fallback));
    }

    /// <summary>
    /// Formats with the invariant culture only when arguments are given; without arguments the
    /// localized text is returned unformatted, so any braces in it stay literal.
    /// </summary>
    private static string L(string key, string fallback, params object[] args)
    {
        string value = ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
        return args == null || args.Length == 0
            ? value
            : string.Format(CultureInfo.InvariantCulture, value, args);
    }

    private struct ElemRowRefs
    {
        public VisualElement Row;
        public VisualElement Icon;
        public Label Value;
    }

    private struct ResistRowRefs
    {
        public VisualElement Row;
        public VisualElement Icon;
        public Label Value;
        public VisualElement Fill;
    }
}
