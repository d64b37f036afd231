/*
 * Supplies the data behind a skills screen: a snapshot of the player's skill build, the callbacks
 * the screen can fire, localized display text, and random picking from a list.
 * SkillsScreenState.Read copies the fields from PlayerSkills once. Its derived properties re-run
 * catalog validation each time they are read. SkillsScreenText turns that state and skill ids into
 * strings, using keys under "ui.skills." and number formatting in a culture chosen from the
 * current language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.SimpleLocalization;
using UnityEngine;

public static class SkinRandomPicker
{
    /// <summary>
    /// The int overload of Random.Range excludes its maximum, so only valid indexes come out. The
    /// pool must be non-empty.
    /// </summary>
    public static T Pick<T>(IList<T> pool) => pool[UnityEngine.Random.Range(0, pool.Count)];

    /// <summary>
    /// Draws without replacement and refills only after the pool is used up, so repeats come only
    /// after every entry has been chosen. For example, a pool of 3 with count 5 gives 3 distinct
    /// picks, then 2 more that differ from each other. An empty pool or a count of zero or less
    /// returns an empty list.
    /// </summary>
    public static List<T> PickDistinctFirst<T>(IList<T> pool, int count)
    {
        var available = new List<T>(pool);
        var chosen = new List<T>();
        if (pool.Count == 0) return chosen;
        for (int i = 0; i < count; i++)
        {
            if (available.Count == 0) available.AddRange(pool);
            int index = UnityEngine.Random.Range(0, available.Count);
            chosen.Add(available[index]);
            available.RemoveAt(index);
        }
        return chosen;
    }
}

public sealed class SkillsScreenState
{
    public SkillBuildData Build;
    public bool Available;
    public bool Pending;
    public int Revision;
    public string Result = "unavailable";
    public SkillBuildValidationError Validation;
    public PlayerStats.PlayerClass PlayerClass;
    public int Level;
    public int Rebirth;
    public SkillUnlockContext Context => new(PlayerClass, Level, Rebirth);
    /// <summary>
    /// Re-validates the held build against the class, level and rebirth copied with it. A build the
    /// source marks available is still refused here when validation reports any error.
    /// </summary>
    public bool HasBuild => Available && SkillBuildCatalog.ValidateBuild(Build, Context) == SkillBuildValidationError.None;
    public bool CanChange => HasBuild && !Pending;

    public static SkillsScreenState Read(PlayerSkills source)
    {
        // With a null source the state keeps its defaults. Level 0 makes Status report loading,
        // and Available false makes CopyBuild return null.
        if (source == null) return new SkillsScreenState();
        return new SkillsScreenState
        {
            Build = source.CurrentSkillBuild,
            Available = source.SkillBuildAvailable,
            Pending = source.SkillBuildPending,
            Revision = source.SkillBuildRevision,
            Result = source.SkillBuildResult,
            Validation = source.SkillBuildValidation,
            PlayerClass = source.SkillBuildPlayerClass,
            Level = source.SkillBuildLevel,
            Rebirth = source.SkillBuildRebirth
        };
    }

    /// <summary>
    /// The arrays are cloned, so assigning entries in the copy leaves the held build's arrays
    /// untouched. The clone is shallow.
    /// </summary>
    public SkillBuildData CopyBuild() => HasBuild
        ? new SkillBuildData { SkillIds = (int[])Build.SkillIds.Clone(), Modifiers = (SkillModifierBinding[])Build.Modifiers.Clone() }
        : null;
}

public sealed class SkillsScreenActions
{
    public Action Close;
    public Action Refresh;
    public Action<int, int> ChangeSkill;
    public Action<int, SkillModifierId, int> ChangeModifier;
}

public static class SkillsScreenText
{
    static readonly Regex Tags = new("<[^>]*>", RegexOptions.Compiled);
    /// <summary>
    /// A missing key gives an empty string rather than the key itself.
    /// </summary>
    public static string L(string key) => ArmoryLocalizationHelper.LocalizeWithFallback("ui.skills." + key, "");
    public static string Format(string key, params object[] values) => string.Format(Culture, L(key), values);
    /// <summary>
    /// Any language other than the two named ones formats numbers as en-US.
    /// </summary>
    public static CultureInfo Culture => LocalizationManager.Language switch { "PortugueseBR" => CultureInfo.GetCultureInfo("pt-BR"), "Spanish" => CultureInfo.GetCultureInfo("es-ES"), _ => CultureInfo.GetCultureInfo("en-US") };
    public static string Plain(string text) => Tags.Replace((text ?? "").Replace("<br>", "\n").Replace("<br/>", "\n").Replace("<br />", "\n").Replace("\\u002c", ","), "");
    /// <summary>
    /// Id 0 is the empty slot.
    /// </summary>
    public static string SkillName(int id) => id == 0 ? L("empty") : Plain(ArmoryLocalizationHelper.LocalizeWithFallback("item.name." + id, L("unavailable")));
    public static string ModifierName(SkillModifierId id) => id == SkillModifierId.None ? L("empty") : L("modifier." + id + ".name");
    public static skill Skill(int id) => ObjectHelper.Current?.skillDB?.FetchSkillByID(id);
    public static Sprite SkillIcon(int id) => SkillBuildCatalog.TryGetSkill(id, out var entry) ? list_of_resourcesDB.instance?.getSkillIcon(id, entry.PlayerClass) : null;
    /// <summary>
    /// Placeholders are filled with the absolute values of the skill's multipliers. For example,
    /// "Deals {0}%" with multipliers [-1.5] gives "Deals 1.5%" in en-US and "Deals 1,5%" in pt-BR.
    /// Text shown as "..." counts as missing, and a placeholder index beyond the multiplier count
    /// throws FormatException, which falls back to unavailable.
    /// </summary>
    public static string Description(int id)
    {
        string text = ArmoryLocalizationHelper.LocalizeWithFallback("item.desc." + id, "");
        if (string.IsNullOrEmpty(text) || text == "...") return L("unavailable");
        var source = Skill(id);
        if (text.Contains("{"))
        {
            if (source?.multipliers == null) return L("unavailable");
            try { text = string.Format(Culture, text, source.multipliers.Select(v => (object)Mathf.Abs(v).ToString(Culture)).ToArray()); }
            catch (FormatException) { return L("unavailable"); }
        }
        return Plain(text);
    }
    public static string Status(SkillsScreenState state)
    {
        // Pending takes precedence over every other result.
        if (state.Pending) return L(state.Result == "persistence_unknown" ? "pendingUnknown" : "pending");
        if (state.Level < 1) return L("loading");
        if (!state.HasBuild) return L("unavailable");
        // Unrecognized result strings fall to the server error text.
        return state.Result switch
        {
            "ready" or "saved" or "unchanged" => Format("confirmed", state.Revision),
            "restricted" => L("restricted"),
            "stale_revision" or "persistence_conflict" => L("stale"),
            "invalid_build" => L("invalid") + " " + Validation(state.Validation),
            _ => L("serverError")
        };
    }
    public static string Validation(SkillBuildValidationError error) => error switch
    {
        SkillBuildValidationError.None => "",
        SkillBuildValidationError.SkillLocked or SkillBuildValidationError.ModifierLocked => L("locked"),
        SkillBuildValidationError.WrongSlot => L("wrongCategory"),
        SkillBuildValidationError.DuplicateSkill => L("duplicateSkill"),
        SkillBuildValidationError.DuplicateModifier => L("duplicateModifier"),
        SkillBuildValidationError.DuplicateModifiedSkill => L("duplicateTarget"),
        SkillBuildValidationError.ModifierNotAllowed => L("excluded"),
        SkillBuildValidationError.InvalidBinding or SkillBuildValidationError.TargetNotEquipped => L("chooseTarget"),
        _ => L("invalid")
    };
}
