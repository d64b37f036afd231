/*
 * Stores the player's targeting options in PlayerPrefs under keys that start with "targeting." and
 * exposes each one as a static property. Integer options are small indexes. On read they are
 * checked against a per-option count, and some are mapped to units, seconds or levels through
 * private tables. Booleans are stored as 0/1. Each write path (a single setter, ResetToDefaults,
 * ApplyPreset) saves to disk, clears PrefsCache (which every getter reads through) and then raises
 * Changed; Reload does only the last two steps. A preset is a row of values written key by key
 * with no range check, so validation is left to the getters.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;

public static class TargetingSettings
{
    public const string Prefix = "targeting.";
    /// <summary>
    /// Raised synchronously once per call, after each set, reset, preset and reload. ApplyPreset
    /// raises it only once for all 32 keys it writes.
    /// </summary>
    public static event Action Changed;

    public static int AfterKill
    {
        // The second argument is the default and the third is the count of valid values: AfterKill
        // accepts 0 and 1, and any other stored number reads back as 0.
        get => GetInt("afterKill", 0, 2);
        set => SetInt("afterKill", value);
    }

    public static int PressWithTarget
    {
        get => GetInt("pressWithTarget", 1, 2);
        set => SetInt("pressWithTarget", value);
    }

    public static int PickArea
    {
        get => GetInt("pickArea", 2, 3);
        set => SetInt("pickArea", value);
    }

    public static int PickRange
    {
        // The default index 1 maps to 5 units through PickRangeTable.
        get => GetInt("pickRange", 1, 3);
        set => SetInt("pickRange", value);
    }

    public static int Priority
    {
        get => GetInt("priority", 0, 4);
        set => SetInt("priority", value);
    }

    public static int Mixed
    {
        get => GetInt("mixed", 0, 3);
        set => SetInt("mixed", value);
    }

    public static int Interrupt
    {
        get => GetInt("interrupt", 0, 2);
        set => SetInt("interrupt", value);
    }

    public static int SwitchDelay
    {
        get => GetInt("switchDelay", 2, 4);
        set => SetInt("switchDelay", value);
    }

    public static int HitBackDelay
    {
        get => GetInt("hitBackDelay", 0, 3);
        set => SetInt("hitBackDelay", value);
    }

    public static int BluePicks
    {
        get => GetInt("bluePicks", 0, 2);
        set => SetInt("bluePicks", value);
    }

    /// <summary>
    /// The count 4 matches the four entries of LevelGapTable, so LevelGapLevels cannot index past
    /// the end.
    /// </summary>
    public static int LevelGap
    {
        get => GetInt("levelGap", 0, 4);
        set => SetInt("levelGap", value);
    }

    public static bool AttackWhileWalking
    {
        // Booleans take only a default. Any nonzero stored value reads as true; no range check is
        // applied.
        get => GetBool("attackWhileWalking", true);
        set => SetBool("attackWhileWalking", value);
    }

    public static bool SkillsAutoPick
    {
        get => GetBool("skillsAutoPick", true);
        set => SetBool("skillsAutoPick", value);
    }

    public static bool PickBehindObstacles
    {
        get => GetBool("pickBehindObstacles", false);
        set => SetBool("pickBehindObstacles", value);
    }

    public static bool DropOnLeave
    {
        get => GetBool("dropOnLeave", true);
        set => SetBool("dropOnLeave", value);
    }

    public static bool ShowPickArea
    {
        get => GetBool("showPickArea", false);
        set => SetBool("showPickArea", value);
    }

    public static bool FinishLow
    {
        get => GetBool("finishLow", true);
        set => SetBool("finishLow", value);
    }

    public static bool HitBackMonsters
    {
        get => GetBool("hitBackMonsters", true);
        set => SetBool("hitBackMonsters", value);
    }

    public static bool HitBackPlayers
    {
        get => GetBool("hitBackPlayers", true);
        set => SetBool("hitBackPlayers", value);
    }

    public static bool HitBackWhileMoving
    {
        get => GetBool("hitBackWhileMoving", true);
        set => SetBool("hitBackWhileMoving", value);
    }

    public static bool AutoPlayers
    {
        get => GetBool("autoPlayers", true);
        set => SetBool("autoPlayers", value);
    }

    public static bool NeverGuild
    {
        get => GetBool("neverGuild", true);
        set => SetBool("neverGuild", value);
    }

    public static bool NeverParty
    {
        get => GetBool("neverParty", true);
        set => SetBool("neverParty", value);
    }

    public static bool NeverAllies
    {
        get => GetBool("neverAllies", true);
        set => SetBool("neverAllies", value);
    }

    public static bool NeverFriends
    {
        get => GetBool("neverFriends", true);
        set => SetBool("neverFriends", value);
    }

    public static bool NeverWhite
    {
        get => GetBool("neverWhite", false);
        set => SetBool("neverWhite", value);
    }

    public static bool OnlyAttackers
    {
        get => GetBool("onlyAttackers", false);
        set => SetBool("onlyAttackers", value);
    }

    public static bool TapLocks
    {
        get => GetBool("tapLocks", true);
        set => SetBool("tapLocks", value);
    }

    public static bool TapBarClears
    {
        get => GetBool("tapBarClears", true);
        set => SetBool("tapBarClears", value);
    }

    public static bool GroundTapClears
    {
        get => GetBool("groundTapClears", false);
        set => SetBool("groundTapClears", value);
    }

    public static bool HighContrast
    {
        get => GetBool("highContrast", false);
        set => SetBool("highContrast", value);
    }

    public static bool TargetBar
    {
        get => GetBool("targetBar", true);
        set => SetBool("targetBar", value);
    }

    public static bool ButtonPicture
    {
        get => GetBool("buttonPicture", true);
        set => SetBool("buttonPicture", value);
    }

    public static bool Sound
    {
        get => GetBool("sound", true);
        set => SetBool("sound", value);
    }

    public static bool Outline
    {
        get => GetBool("outline", true);
        set => SetBool("outline", value);
    }

    /// <summary>
    /// Each derived value indexes its table with an already range-checked getter, and each table
    /// has exactly as many entries as that getter's count (3, 4, 3, 4), so these lookups stay in
    /// bounds. For example, a stored pickRange of 7 reads as index 1, which gives 5 units.
    /// </summary>
    public static float PickRangeUnits => PickRangeTable[PickRange];
    public static float SwitchDelaySeconds => SwitchDelayTable[SwitchDelay];
    public static float HitBackDelaySeconds => HitBackDelayTable[HitBackDelay];
    public static int LevelGapLevels => LevelGapTable[LevelGap];

    /// <summary>
    /// Lists the key of every property above, 35 in all. ResetToDefaults deletes exactly these,
    /// after which each getter falls back to its own default, so a new property is only reset if
    /// its key is added here.
    /// </summary>
    public static readonly string[] Keys =
    {
        "afterKill", "pressWithTarget", "pickArea", "pickRange", "priority", "mixed", "interrupt",
        "switchDelay", "hitBackDelay", "bluePicks", "levelGap",
        "attackWhileWalking", "dropOnLeave", "showPickArea", "finishLow", "hitBackMonsters",
        "hitBackPlayers", "hitBackWhileMoving", "autoPlayers", "neverGuild", "neverParty",
        "neverAllies", "neverFriends", "neverWhite", "onlyAttackers", "tapLocks", "tapBarClears",
        "groundTapClears", "highContrast", "targetBar", "buttonPicture", "sound", "outline",
        "skillsAutoPick", "pickBehindObstacles"
    };

    private static readonly float[] PickRangeTable = { 3f, 5f, 7f };
    private static readonly float[] SwitchDelayTable = { 0f, .5f, 1f, 2f };
    private static readonly float[] HitBackDelayTable = { 0f, .5f, 1f };
    private static readonly int[] LevelGapTable = { 0, 10, 20, 50 };

    /// <summary>
    /// The position of a name here is the row index ApplyPreset uses in PresetValues, so the order
    /// of this array and of the rows must match.
    /// </summary>
    public static readonly string[] PresetNames = { "Relaxed", "Aggressive", "PvP hunter" };
    /// <summary>
    /// Column order for PresetValues, with 32 keys. skillsAutoPick, pickBehindObstacles and
    /// highContrast are not listed, so applying a preset leaves those three unchanged.
    /// </summary>
    private static readonly string[] PresetKeys =
    {
        "afterKill", "pressWithTarget", "attackWhileWalking", "dropOnLeave", "pickArea", "pickRange",
        "priority", "mixed", "showPickArea", "interrupt", "switchDelay", "finishLow",
        "hitBackMonsters", "hitBackPlayers", "hitBackDelay", "hitBackWhileMoving", "autoPlayers",
        "bluePicks", "neverGuild", "neverParty", "neverAllies", "neverFriends", "neverWhite",
        "onlyAttackers", "levelGap", "tapLocks", "tapBarClears", "groundTapClears", "targetBar",
        "buttonPicture", "outline", "sound"
    };

    /// <summary>
    /// Booleans appear as 0/1. Example: the Relaxed row has 3 at column 10 (switchDelay), so once
    /// it is applied SwitchDelaySeconds reads SwitchDelayTable[3], which is 2 seconds.
    /// </summary>
    private static readonly int[][] PresetValues =
    {
        new[] { 0,0,1,1,0,0,0,1,1,0,3,1,0,1,2,0,0,1,1,1,1,1,1,1,2,1,1,0,1,1,1,1 },
        new[] { 1,1,1,0,2,2,3,0,0,1,1,1,1,1,0,1,1,0,1,1,1,1,0,0,0,1,1,0,1,1,1,0 },
        new[] { 1,1,1,0,1,2,1,2,0,1,0,0,0,1,0,1,1,0,1,1,1,0,0,0,0,1,1,0,1,1,1,1 }
    };

    /// <summary>
    /// Memoizes the prefixed key for each short key, so repeated property reads do not build a new
    /// string every time.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> FullKeys =
        new System.Collections.Generic.Dictionary<string, string>();

    private static string Full(string key)
    {
        // An entry is created on first use. The stored string equals Prefix + key, the same form
        // that ResetToDefaults and ApplyPreset build inline.
        if (!FullKeys.TryGetValue(key, out string full)) FullKeys[key] = full = Prefix + key;
        return full;
    }

    private static int GetInt(string key, int def, int count)
    {
        int value = PrefsCache.GetInt(Full(key), def);
        // Out-of-range values fall back to the default instead of being clamped: with count 3 and
        // default 1, a stored -2 and a stored 5 both read as 1.
        return value >= 0 && value < count ? value : def;
    }

    private static void SetInt(string key, int value)
    {
        // The value is stored unchecked; an out-of-range write is masked only later, by GetInt.
        PlayerPrefs.SetInt(Full(key), value);
        PlayerPrefs.Save();
        // The cache is cleared before Changed is raised, so handlers that read a property during
        // the event go through an emptied PrefsCache.
        PrefsCache.Clear();
        Changed?.Invoke();
    }

    private static bool GetBool(string key, bool def) => PrefsCache.GetInt(Full(key), def ? 1 : 0) != 0;
    private static void SetBool(string key, bool value) => SetInt(key, value ? 1 : 0);

    public static void ResetToDefaults()
    {
        // Deleting the keys instead of writing values means each getter's own default applies
        // afterwards.
        foreach (string key in Keys) PlayerPrefs.DeleteKey(Prefix + key);
        PlayerPrefs.Save();
        PrefsCache.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// Unlike the write paths, this saves and deletes nothing.
    /// </summary>
    public static void Reload()
    {
        PrefsCache.Clear();
        Changed?.Invoke();
    }

    public static void ApplyPreset(string name)
    {
        // The name must match PresetNames exactly, case included. An unknown name returns without
        // writing anything or raising Changed.
        int p = Array.IndexOf(PresetNames, name);
        if (p < 0) return;
        // Writes through Prefix + key directly instead of SetInt, so Save, the cache clear and
        // Changed each happen once for the whole row.
        for (int i = 0; i < PresetKeys.Length; i++) PlayerPrefs.SetInt(Prefix + PresetKeys[i], PresetValues[p][i]);
        PlayerPrefs.Save();
        PrefsCache.Clear();
        Changed?.Invoke();
    }
}
