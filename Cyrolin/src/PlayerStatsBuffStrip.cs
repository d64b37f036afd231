/*
 * Builds the chip list for a buff row from a PlayerStatsCache. It takes skill buffs, whose server
 * timers are aged by the time since they were received, and adds each active persistent buff type,
 * then sorts all chips by remaining time. Skill names come from a static per-skill SkillBuffText
 * cache that localizes again only when the language or the relevant raw translations change. A
 * chip's IconId holds a skill id when IsSkillBuff is true and a source item id otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

public readonly struct BuffIconSource
{
    public readonly int IconId;
    public readonly bool IsSkillBuff;

    public BuffIconSource(int iconId, bool isSkillBuff)
    {
        IconId = iconId;
        IsSkillBuff = isSkillBuff;
    }
}

public readonly struct BuffChipData
{
    public readonly long RemainingMs;
    public readonly int IconId;
    public readonly bool IsSkillBuff;
    public readonly string NameFallback;
    public readonly string EffectText;

    public BuffChipData(long remainingMs, BuffIconSource icon, string nameFallback, string effectText)
    {
        RemainingMs = remainingMs;
        IconId = icon.IconId;
        IsSkillBuff = icon.IsSkillBuff;
        NameFallback = nameFallback;
        EffectText = effectText;
    }
}

public static class PlayerStatsBuffCollector
{
    /// <summary>
    /// Every enum value is fetched once and reused on each refresh.
    /// </summary>
    private static readonly PersistentBuffType[] _persistentBuffTypes =
        (PersistentBuffType[])Enum.GetValues(typeof(PersistentBuffType));
    /// <summary>
    /// Grows by one entry per distinct known skill id and is never cleared; being static, it is
    /// shared by all callers.
    /// </summary>
    private static readonly Dictionary<int, SkillBuffText> _skillText = new Dictionary<int, SkillBuffText>();

    /// <summary>
    /// Reads the raw entry directly from the localization dictionary and returns null when the
    /// language, its table or the key is missing; SkillBuffText uses it only to detect changes.
    /// </summary>
    private static string SelectedTranslation(string language, string key)
    {
        return language != null
            && Assets.SimpleLocalization.LocalizationManager.Dictionary.TryGetValue(language, out var values)
            && values != null
            && values.TryGetValue(key, out var selectedValue)
                ? selectedValue
                : null;
    }

    private static string SkillFallback(int skillId)
    {
        // With the default template, skill 42 gives "Skill 42"; the invariant culture keeps the
        // number's format the same in every locale.
        return string.Format(CultureInfo.InvariantCulture,
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.playerstats.buff.skill", "Skill {0}"), skillId);
    }

    private static string SkillName(int skillId)
    {
        if (!_skillText.TryGetValue(skillId, out var text))
        {
            // Skills the catalog does not know are not cached, so their name is localized again on
            // every call.
            if (!SkillBuildCatalog.TryGetSkill(skillId, out _))
                return ArmoryLocalizationHelper.LocalizeWithFallback("item.name." + skillId,
                    SkillFallback(skillId));

            text = new SkillBuffText(skillId);
            _skillText.Add(skillId, text);
        }

        return text.Resolve(skillId);
    }

    // Combined buff row: skill buffs and item effects.
    // Returned list is capacity-reused across refreshes; sorted shortest timer first.
    public static List<BuffChipData> Collect(PlayerStatsCache cache, List<BuffChipData> reuse = null)
    {
        // Passing the same list back on each refresh avoids reallocation, but Clear wipes its
        // previous contents, so the caller must not still rely on them.
        var chips = reuse ?? new List<BuffChipData>();
        chips.Clear();
        if (cache == null)
            return chips;

        CollectSkillBuffs(cache, chips);
        CollectScrollBuffs(cache, chips);
        // The sort is ascending by RemainingMs; List.Sort is unstable, so chips with equal timers
        // may swap order between refreshes.
        chips.Sort((a, b) => a.RemainingMs.CompareTo(b.RemainingMs));
        return chips;
    }

    private sealed class SkillBuffText
    {
        /// <summary>
        /// These fields snapshot the language and raw strings that the cached _name was built from.
        /// </summary>
        private readonly string _key;
        private string _language;
        private string _rawName;
        private string _rawTemplate;
        private string _fallback;
        private string _name;
        private bool _initialized;

        public SkillBuffText(int skillId)
        {
            _key = "item.name." + skillId;
        }

        public string Resolve(int skillId)
        {
            var language = Assets.SimpleLocalization.LocalizationManager.Language;
            var rawName = SelectedTranslation(language, _key);
            var rawTemplate = SelectedTranslation(language, "ui.playerstats.buff.skill");
            // The fast path reuses _name only when the dictionary is loaded and the language and
            // both raw strings are unchanged; an empty dictionary forces resolving again on every
            // call.
            if (_initialized
                && Assets.SimpleLocalization.LocalizationManager.Dictionary.Count > 0
                && _language == language
                && _rawName == rawName
                && _rawTemplate == rawTemplate)
            {
                return _name;
            }

            // The fallback depends only on the language and template, so when only the skill's own
            // name changes, the old fallback is kept and just the name is localized again.
            if (!_initialized
                || Assets.SimpleLocalization.LocalizationManager.Dictionary.Count == 0
                || _language != language
                || _rawTemplate != rawTemplate)
            {
                _fallback = SkillFallback(skillId);
            }

            _name = ArmoryLocalizationHelper.LocalizeWithFallback(_key, _fallback);
            // The snapshots are stored so the next call compares against exactly what _name was
            // built from.
            _language = Assets.SimpleLocalization.LocalizationManager.Language;
            _rawName = SelectedTranslation(_language, _key);
            _rawTemplate = SelectedTranslation(_language, "ui.playerstats.buff.skill");
            _initialized = true;
            return _name;
        }
    }

    private static void CollectSkillBuffs(PlayerStatsCache cache, List<BuffChipData> chips)
    {
        var buffs = cache.SkillBuffs;
        if (buffs?.entries == null)
            return;

        // Example: with a snapshot received at 10.0 s and unscaled time now 12.5 s, the age is
        // 2500 ms; an entry with 3000 ms left shows 500 ms, and one with 2000 ms is dropped.
        // Unscaled time keeps game time scaling from affecting this.
        var ageMs = Mathf.Max(0f, (Time.unscaledTime - cache.SkillBuffsReceivedAt) * 1000f);
        foreach (var entry in buffs.entries)
        {
            // The cast drops the fraction of a millisecond from the age.
            var remainingMs = entry.remainingMs - (long)ageMs;
            if (remainingMs <= 0L)
                continue;

            var skillName = SkillName(entry.buffId);
            // Skill chips use the localized skill name as both the name and the effect text.
            chips.Add(new BuffChipData(remainingMs, new BuffIconSource(entry.buffId, true), skillName, skillName));
        }
    }

    private static void CollectScrollBuffs(PlayerStatsCache cache, List<BuffChipData> chips)
    {
        var buffData = cache.ScrollBuffs;
        if (buffData == null)
            return;

        foreach (var type in _persistentBuffTypes)
        {
            if (!buffData.HasActiveBuff(type))
                continue;

            // Whole seconds are converted to milliseconds, so these chips' timers tick at
            // one-second resolution.
            var remainingMs = buffData.GetRemainingSeconds(type) * 1000L;
            var value = buffData.GetEffectValue(type);
            // A missing buff record gives icon id 0.
            var sourceItemId = buffData.GetBuff(type)?.sourceItemId ?? 0;
            var name = PotionInfusionPresentation.BuffName(type);
            // The effect shows as a percentage with at most one decimal, so 12.5 becomes "+12.5%"
            // and 10 becomes "+10%".
            var effect = "+" + PlayerStatsFormat.Decimal(value, 1) + "%";
            chips.Add(new BuffChipData(remainingMs, new BuffIconSource(sourceItemId, false), name, effect));
        }
    }
}
