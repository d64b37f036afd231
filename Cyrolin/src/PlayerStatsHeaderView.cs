/*
 * Fills a header panel from a PlayerStatsCache. It shows the class name or the account display
 * name, level, rebirths, difficulty tier with its element, quality, and class and tier icons from
 * sprite atlases. Refresh captures the displayed inputs in a Presentation snapshot and rewrites
 * the text only when that snapshot differs from the last one; it always goes on to RefreshIcons.
 * Each icon has a resolved flag that is cleared when its class key, tier step or resource database
 * instance changes, and unresolved icons are retried on later refreshes until their sprite is
 * found. Bind resets this state and must run before Refresh.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class PlayerStatsHeaderView
{
    private struct Presentation
    {
        public string ClassName;
        public string DisplayName;
        public string Language;
        public int Level;
        public int Rebirths;
        public int Step;
        public float Quality;
        public bool AccountView;

        public Presentation(PlayerStatsCache cache, bool accountView)
        {
            ClassName = cache.PlayerClassName;
            DisplayName = cache.PlayerDisplayName;
            Language = Assets.SimpleLocalization.LocalizationManager.Language;
            Level = cache.PlayerLevel;
            Rebirths = cache.TotalRebirths;
            Step = cache.DifficultyStep;
            // Quality is read from index 60 of the core array; a null or shorter array gives 0.
            Quality = cache.Core != null && cache.Core.Length > 60
                ? cache.Core[60]
                : 0f;
            AccountView = accountView;
        }

        /// <summary>
        /// Quality is compared with Equals so two NaN values match and do not force a text rewrite
        /// on every refresh.
        /// </summary>
        public bool Matches(Presentation other)
        {
            return ClassName == other.ClassName
                && DisplayName == other.DisplayName
                && Language == other.Language
                && Level == other.Level
                && Rebirths == other.Rebirths
                && Step == other.Step
                && Quality.Equals(other.Quality)
                && AccountView == other.AccountView;
        }
    }

    // Build identity panel: class icons/names, level, difficulty tier · element, quality.
    private VisualElement _classIcon;
    private Label _className;
    private Label _levelValue;
    private Label _rebirthValue;
    private VisualElement _tierIcon;
    private Label _tierValue;
    private Label _qualityValue;
    private VisualElement _updatingIndicator;
    private Label _updatingLabel;

    private bool _hasPresentation;
    private Presentation _presentation;

    // Atlas icons are retried until their sprites resolve.
    private string _classKey;
    private string _tierSpriteName;
    private list_of_resourcesDB _artSource;
    private bool _iconsDirty;
    private bool _classResolved;
    private bool _tierResolved;

    public void Bind(VisualElement root)
    {
        _classIcon = root.Q<VisualElement>("ps-header-class-icon");
        _className = root.Q<Label>("ps-header-class-name");
        _levelValue = root.Q<Label>("ps-header-level-value");
        _rebirthValue = root.Q<Label>("ps-header-rebirth-value");
        _tierIcon = root.Q<VisualElement>("ps-header-tier-icon");
        _tierValue = root.Q<Label>("ps-header-tier-value");
        _qualityValue = root.Q<Label>("ps-header-quality-value");
        _updatingIndicator = root.Q<VisualElement>("ps-updating-indicator");
        _updatingLabel = root.Q<Label>("ps-updating-label");
        // Rebinding forces a full text rewrite and a fresh lookup of both icons on the next
        // Refresh.
        _hasPresentation = false;
        _iconsDirty = true;
        _classResolved = _tierResolved = false;
        _artSource = null;
    }

    public void SetUpdating(bool updating)
    {
        if (_updatingIndicator != null)
            _updatingIndicator.style.display = updating ? DisplayStyle.Flex : DisplayStyle.None;
        if (_updatingLabel != null)
            _updatingLabel.text = updating
                ? Localize("ui.playerstats.protocolmismatch", "Update your game to continue.")
                : string.Empty;
    }

    public void Refresh(PlayerStatsCache cache, bool accountView = false)
    {
        if (cache == null)
            return;

        var current = new Presentation(cache, accountView);
        // _presentation is updated only after RefreshText, so RefreshText can still compare
        // against the previous step.
        if (!_hasPresentation || !_presentation.Matches(current))
        {
            RefreshText(current);
            _presentation = current;
            _hasPresentation = true;
        }

        RefreshIcons();
    }

    private void RefreshText(Presentation current)
    {
        var classKey = ClassKey(current.ClassName);
        // The !_hasPresentation check covers the first run, when _presentation is a default value
        // that cannot be compared.
        if (_classKey != classKey || !_hasPresentation)
            _classResolved = false;
        if (_presentation.Step != current.Step || !_hasPresentation)
            _tierResolved = false;
        _classKey = classKey;

        if (_className != null)
            _className.text = current.AccountView && !string.IsNullOrEmpty(current.DisplayName)
                ? current.DisplayName
                : Localize(classKey, current.ClassName ?? string.Empty);
        if (_levelValue != null)
            _levelValue.text = ProgressionFormat.Level(current.Level);
        if (_rebirthValue != null)
            _rebirthValue.text = ProgressionFormat.Rebirth(current.Rebirths);

        // Mix steps use the mix key, fallback and sprite whatever the band element is.
        var mixStep = DifficultyTable.IsMixStep(current.Step);
        var element = DifficultyTable.BandElement(current.Step);
        var elementSlug = element.ToString().ToLowerInvariant();
        var elementKey = mixStep ? "ui.difficulty.element.mix" : "ui.difficulty.element." + elementSlug;
        var elementFallback = mixStep ? "Mixed" : element.ToString();
        if (_tierValue != null)
            _tierValue.text = Localize("ui.playerstats.header.tier", "Tier {0} · {1}", current.Step,
                Localize(elementKey, elementFallback));
        // The sprite name is only stored here and applied by RefreshIcons; it is "element_"
        // followed by the lowercased enum name.
        _tierSpriteName = mixStep ? "element_mix" : "element_" + elementSlug;

        if (_qualityValue != null)
            _qualityValue.text = Localize("ui.playerstats.header.quality", "Quality {0}", PlayerStatsFormat.Flat(current.Quality));
    }

    private void RefreshIcons()
    {
        var artSource = list_of_resourcesDB.instance;
        if (artSource == null)
            artSource = null;
        // A new or vanished resource database makes both icons dirty so they are looked up again.
        if (!ReferenceEquals(_artSource, artSource))
        {
            _artSource = artSource;
            _iconsDirty = true;
            _classResolved = _tierResolved = false;
        }
        // With no database and nothing dirty, lookups are skipped; otherwise unresolved icons are
        // retried on each Refresh.
        if (artSource == null && !_iconsDirty)
            return;

        if (!_classResolved)
            _classResolved = ApplyClassIcon(_classIcon, _classKey);
        if (!_tierResolved)
            _tierResolved = ApplyAtlasIcon(_tierIcon, _tierSpriteName);
        // The dirty flag is cleared even when a lookup failed, because the resolved flags are what
        // keep the retries going.
        _iconsDirty = false;
    }

    private static string ClassKey(string selectedClass)
    {
        // Unknown or null class names map to "class.any", which ApplyClassIcon treats as having no
        // icon.
        switch (selectedClass)
        {
            case "Warrior": return "class.warrior";
            case "Archer": return "class.hunter";
            case "Mage": return "class.wizard";
            case "Support": return "class.paladin";
            default: return "class.any";
        }
    }

    // tf_icon_32_* sprites from the UI atlas.
    private static bool ApplyClassIcon(VisualElement element, string classKey)
    {
        // A missing element counts as resolved so it is never retried.
        if (element == null)
            return true;

        string spriteName;
        switch (classKey)
        {
            case "class.warrior": spriteName = "tf_icon_32_103"; break;
            case "class.hunter": spriteName = "tf_icon_32_127"; break;
            case "class.wizard": spriteName = "tf_icon_32_123"; break;
            case "class.paladin": spriteName = "tf_icon_32_151"; break;
            default:
                // Unknown classes clear the background image and count as resolved.
                element.style.backgroundImage = new StyleBackground(StyleKeyword.None);
                return true;
        }

        var sprite = list_of_resourcesDB.instance != null
            ? list_of_resourcesDB.instance.getCachedSpriteFromUiAtlas(spriteName)
            : null;
        AtlasIcon.Set(element, sprite, true);
        // Returns false while the database or sprite is unavailable, keeping the icon queued for
        // retry.
        return sprite != null;
    }

    // Icons from the second UI atlas.
    private static bool ApplyAtlasIcon(VisualElement element, string spriteName)
    {
        if (element == null)
            return true;

        var sprite = list_of_resourcesDB.instance != null
            ? list_of_resourcesDB.instance.getCachedSpriteFromUi2Atlas(spriteName)
            : null;
        AtlasIcon.Set(element, sprite, true);
        return sprite != null;
    }

    private static string Localize(string key, string fallback, params object[] args)
    {
        var text = ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
        // Templates are formatted only when arguments are given, so braces in plain localized text
        // are never parsed as placeholders.
        return args == null || args.Length == 0
            ? text
            : string.Format(CultureInfo.InvariantCulture, text, args);
    }
}
