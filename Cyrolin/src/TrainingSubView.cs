/*
 * Drives the training mastery cards on the player stats page, one card per spendable attribute.
 * Bind finds each card's labels and fill bar by name and wires clicks to ShowExplanation. Refresh
 * keeps the latest PlayerStatsCache and rewrites only the card parts whose inputs differ from the
 * values stored in CardRefs. Language or rule-mode changes force a full redraw. RefreshLanguage
 * replays the stored cache, and the breakdown view replays the last explanation through
 * RefreshText.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Training mastery cards. Clicking a card opens its explanation in the
/// breakdown view.
/// </summary>
public sealed class TrainingSubView
{
    /// <summary>
    /// Element references plus the values last drawn, so that repeated Refresh calls skip unchanged
    /// text and layout work.
    /// </summary>
    private struct CardRefs
    {
        public Label Level;
        public VisualElement Fill;
        public Label Gained;
        public Label Funnel;
        public long Exp;
        public float GainedValue;
        public int FunnelBasisPoints;
        public int Cap;
        public bool Rules;
        public string Language;
        public bool Initialized;
    }

    /// <summary>
    /// Fixed at eight slots. Slots whose level label was never found stay null and are skipped in
    /// RefreshCard.
    /// </summary>
    private readonly CardRefs[] _cards = new CardRefs[8];
    private PlayerStatsBreakdownView _breakdown;
    /// <summary>
    /// Kept so RefreshLanguage and ShowExplanation can work without a new cache. It stays null
    /// until the first non-null Refresh.
    /// </summary>
    private PlayerStatsCache _lastCache;

    public Assets.SimpleLocalization.LocalizedVisualTree Localization { get; set; }

    public void RefreshLanguage()
    {
        Refresh(_lastCache);
    }

    public void Bind(VisualElement root, PlayerStatsBreakdownView breakdown)
    {
        _breakdown = breakdown;
        for (var stat = 0; stat < PlayerStatCatalog.SpendableAttributeKeys.Length; stat++)
        {
            BindCard(root, stat);
        }
    }

    private void BindCard(VisualElement root, int stat)
    {
        // Element names follow the pattern ps-training-card-<attribute>, with -level, -fill,
        // -gained and -funnel suffixes, plus -name.
        var key = PlayerStatCatalog.SpendableAttributeKeys[stat].ToString().ToLowerInvariant();
        var prefix = "ps-training-card-" + key;
        var name = root.Q<Label>(prefix + "-name");
        if (name != null)
        {
            // Localization is read at this moment, so it must be set before Bind.
            PlayerStatsV3UI.Bind(Localization, name,
                () => PlayerStatsV3UI.AttributeLabel(PlayerStatCatalog.SpendableAttributeKeys[stat]));
        }
        _cards[stat] = new CardRefs
        {
            Level = root.Q<Label>(prefix + "-level"),
            Fill = root.Q<VisualElement>(prefix + "-fill"),
            Gained = root.Q<Label>(prefix + "-gained"),
            Funnel = root.Q<Label>(prefix + "-funnel"),
        };
        var card = root.Q<VisualElement>(prefix);
        var capturedStat = stat;
        // A card without a root element still gets its labels refreshed but cannot be clicked.
        if (card == null)
        {
            return;
        }
        card.AddManipulator(new Clickable(() => ShowExplanation(capturedStat)));
    }

    public void Refresh(PlayerStatsCache cache)
    {
        // A null cache keeps the previous display and the previous _lastCache.
        if (cache == null)
        {
            return;
        }
        _lastCache = cache;
        for (var stat = 0; stat < _cards.Length; stat++)
        {
            RefreshCard(cache, stat);
        }
    }

    private void RefreshCard(PlayerStatsCache cache, int stat)
    {
        ref var refs = ref _cards[stat];
        if (refs.Level == null)
        {
            return;
        }
        var exp = SafeGet(cache.TrainingExp, stat);
        var gained = SafeGet(cache.TrainingStatEffects, stat);
        var funnel = SafeGetInt(cache.TrainingFunnelBasisPoints, stat);
        var language = Assets.SimpleLocalization.LocalizationManager.Language;
        var rules = CombatTraining.ClientRulesOn;
        var cap = CapFor(cache, stat);
        // The first draw, a language switch or a rule-mode flip makes every section redraw, even
        // when the numbers are unchanged.
        var changed = !refs.Initialized || refs.Language != language || refs.Rules != rules;
        if (changed || refs.Exp != exp || refs.Cap != cap)
        {
            var level = ProgressionLimits.TrainingLevelFromExp(exp);
            var capped = level >= cap;
            refs.Level.text = capped
                ? L("ui.playerstats.training.levelcap.max", "MAX {0} / {1}", level, cap)
                : L("ui.playerstats.training.levelcap", "Lv {0} / {1}", level, cap);
            var currentFloor = ProgressionLimits.TrainingExpForLevel(level);
            var nextFloor = ProgressionLimits.TrainingExpForLevel(level + 1);
            // Example: exp 150 between floors 100 and 300 gives 0.25, so the bar is 25% wide. A
            // capped card or an empty step shows full.
            var fill = capped || nextFloor <= currentFloor
                ? 1f
                : Mathf.Clamp01((float)(exp - currentFloor) / (nextFloor - currentFloor));
            refs.Fill.style.width = new Length(fill * 100f, LengthUnit.Percent);
        }
        if (changed || !refs.GainedValue.Equals(gained))
        {
            refs.Gained.text = L("ui.playerstats.v3.gained", "+{0} gained",
                PlayerStatsFormat.Decimal(gained, 1),
                PlayerStatsV3UI.AttributeLabel(PlayerStatCatalog.SpendableAttributeKeys[stat]));
        }
        if (changed || refs.FunnelBasisPoints != funnel)
        {
            // Values are basis points, so 1250 becomes 12.5. The same number is labelled as speed
            // under the rules and as funnel otherwise.
            refs.Funnel.text = rules
                ? L("ui.playerstats.training.speed", "speed +{0}%",
                    PlayerStatsFormat.Decimal(funnel / 100f, 1))
                : L("ui.playerstats.training.funnel", "funnel {0}%",
                    PlayerStatsFormat.Decimal(funnel / 100f, 1));
        }
        // Stored only after drawing, so the next call compares against what is on screen.
        refs.Exp = exp;
        refs.GainedValue = gained;
        refs.FunnelBasisPoints = funnel;
        refs.Cap = cap;
        refs.Rules = rules;
        refs.Language = language;
        refs.Initialized = true;
    }

    private void ShowExplanation(int stat)
    {
        if (_breakdown == null)
        {
            return;
        }
        // The breakdown remembers this text so a language switch re-renders it.
        _breakdown.RefreshText = () => ShowExplanation(stat);
        var name = PlayerStatsV3UI.AttributeLabel(PlayerStatCatalog.SpendableAttributeKeys[stat]);
        var rules = CombatTraining.ClientRulesOn;
        var funnelLabel = rules
            ? L("ui.playerstats.training.explain.speed", "Training mods")
            : L("ui.playerstats.training.explain.funnel", "Funnel");
        var funnelValue = rules
            ? L("ui.playerstats.training.explain.speed.value", "+% speed for this stat")
            : L("ui.playerstats.training.explain.funnel.value",
                "Extra EXP from this stat's own orbs");
        // Final order when the cache is present: level, EXP, next level EXP, stat gained, speed or
        // funnel, orbs, then "Trains from" under the rules, then the funnel explanation. The
        // inserts at fixed indexes rely on this build order.
        var rows = new System.Collections.Generic.List<(string, string)>
        {
            (L("ui.playerstats.training.explain.orb", "Training orbs"),
                L("ui.playerstats.training.explain.orb.value", "+1 level")),
            (funnelLabel, funnelValue),
        };
        if (rules)
        {
            rows.Insert(1, (
                L("ui.playerstats.training.explain.events", "Trains from"),
                TrainsForClass(_lastCache, stat)
                    ? L(EventsKey(stat), EventsFallback(stat))
                    : L("ui.playerstats.training.events.none", "Not for your class")));
        }
        if (_lastCache != null)
        {
            var exp = SafeGet(_lastCache.TrainingExp, stat);
            var level = ProgressionLimits.TrainingLevelFromExp(exp);
            rows.Insert(0, (L("ui.playerstats.v3.training.level", "Training level"),
                level + " / " + CapFor(_lastCache, stat)));
            rows.Insert(1, (L("ui.playerstats.v3.training.exp", "Training EXP"),
                PlayerStatsFormat.Flat(exp)));
            rows.Insert(2, (L("ui.playerstats.v3.training.nextexp", "Next level EXP"),
                PlayerStatsFormat.Flat(ProgressionLimits.TrainingExpForLevel(level + 1))));
            rows.Insert(3, (L("ui.playerstats.v3.training.statgained", "Stat gained"),
                PlayerStatsFormat.Decimal(SafeGet(_lastCache.TrainingStatEffects, stat), 1)));
            var funnelValueText = PlayerStatsFormat.Decimal(
                SafeGetInt(_lastCache.TrainingFunnelBasisPoints, stat) / 100f, 1) + "%";
            rows.Insert(4, rules
                ? (L("ui.playerstats.v3.training.speed", "Training speed"), "+" + funnelValueText)
                : (L("ui.playerstats.v3.training.funnel", "Orb funnel"), funnelValueText));
        }
        _breakdown.Show(
            L("ui.playerstats.training.explain.title", "{0} training", name),
            string.Empty, rows, null);
    }

    /// <summary>Personal training level cap for one stat under client rules.</summary>
    public static int CapFor(PlayerStatsCache cache, int stat)
    {
        if (!CombatTraining.ClientRulesOn)
        {
            // Without client rules, every stat gets this flat cap.
            return 9000;
        }
        // With no cache, the cap is taken at hero tier 0.
        return CombatTraining.CapLevel(cache != null
            ? CombatTraining.HeroTier(cache.DifficultyUnlocked, cache.TotalRebirths) : 0, stat);
    }

    /// <summary>False when the class rules exclude this stat, so the
    /// card can say so instead of pretending one orb trains everything.</summary>
    public static bool TrainsForClass(PlayerStatsCache cache, int stat)
    {
        // A class's index in this array is the value passed to TrainsStat, so the order matters. A
        // missing cache or an unlisted class counts as training every stat.
        var occupations = new[] { "Archer", "Mage", "Support", "Warrior" };
        var occ = Array.IndexOf(occupations, cache?.PlayerClassName);
        return occ < 0 || CombatTraining.TrainsStat(occ, stat);
    }

    /// <summary>
    /// Stats 0 and 2 map to hits dealt, 1 to crits, 4 to casts and 7 to dodges. Stat 3 and any
    /// other stat fall back to hits taken. EventsFallback must keep the same mapping.
    /// </summary>
    private static string EventsKey(int stat)
    {
        if (stat == 1)
        {
            return "ui.playerstats.training.events.crit";
        }
        if (stat <= 2)
        {
            return "ui.playerstats.training.events.dealt";
        }
        switch (stat)
        {
            case 3:
                return "ui.playerstats.training.events.taken";
            case 4:
                return "ui.playerstats.training.events.cast";
            case 7:
                return "ui.playerstats.training.events.dodge";
        }
        return "ui.playerstats.training.events.taken";
    }

    private static string EventsFallback(int stat)
    {
        if (stat == 1)
        {
            return "Critical hits; a little from normal hits";
        }
        if (stat <= 2)
        {
            return "Normal hits you deal";
        }
        switch (stat)
        {
            case 3:
                return "Hits you take";
            case 4:
                return "Skills you cast";
            case 7:
                return "Hits you dodge; a little from hits taken";
        }
        return "Hits you take";
    }

    /// <summary>
    /// Null arrays and out-of-range indexes read as zero, so a short cache leaves cards at zero
    /// instead of throwing.
    /// </summary>
    private static long SafeGet(long[] array, int index)
    {
        return array != null && index >= 0 && index < array.Length ? array[index] : 0;
    }

    private static float SafeGet(float[] array, int index)
    {
        return array != null && index >= 0 && index < array.Length ? array[index] : 0f;
    }

    private static int SafeGetInt(int[] array, int index)
    {
        return array != null && index >= 0 && index < array.Length ? array[index] : 0;
    }

    private static string L(string key, string fallback, params object[] args)
    {
        var text = ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
        // Format runs only when arguments are given, so a text with literal braces passes through
        // untouched when there are none. Invariant culture keeps numbers the same in every
        // language.
        return args == null || args.Length == 0
            ? text
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, text, args);
    }
}
