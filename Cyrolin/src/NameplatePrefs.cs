/*
 * Keeps the player's nameplate settings in PlayerPrefs and reads each one back with a fallback
 * when it is missing or out of range. The five on/off switches named in Keys feed Show. Apply
 * writes all five from a row of PresetValues, and Current works out which row the stored switches
 * match. The stacking order is kept as one comma-separated text of slot:side pairs: SaveStack
 * writes it, and Load parses it and reuses the parsed result until the text changes. Setting
 * changes are followed by Save, which flushes PlayerPrefs, clears PrefsCache, raises Changed and
 * asks PlayerTag to lay nameplates out again.
 */
using System;
using UnityEngine;

/// <summary>
/// Player-facing nameplate choices: pieces that can be shown or hidden on
/// their own, ready-made rows of them, the stacking order, opacities and one
/// size. All of it is stored on the device.
/// </summary>
public static class NameplatePrefs
{
    public enum Part
    {
        Name,
        Guild,
        GuildName,
        Title,
        Vip,
        Jewel,
        Hp,
        Power,
        HostileMark
    }

    /// <summary>Whose nameplate is being drawn.</summary>
    public enum Relation
    {
        Self,
        Party,
        Other
    }

    /// <summary>
    /// These are positions in Keys and in each PresetValues row.
    /// </summary>
    private const int HpMine = 0;
    private const int HpOthers = 2;
    private const int Power = 3;
    private const int Jewel = 4;

    /// <summary>
    /// Order matters here. Each position lines up with the same position in every PresetValues row,
    /// and IndexOf, Value and ApplyRow all work by position.
    /// </summary>
    public static readonly string[] Keys =
    {
        "np_hp_mine", "np_hp_party", "np_hp_others", "np_power", "np_jewel"
    };

    public const string MigratedKey = "np_migrated";

    /// <summary>The ready-made rows of switches.</summary>
    public enum Preset
    {
        Full,
        Compact,
        Minimal,
        /// <summary>Not a preset: the current switches match no row. Never
        /// written by Apply.</summary>
        Custom
    }

    public static NameplatePrefs.Preset Current
    {
        get
        {
            // Rows are tried in enum order, and the first row whose five values all equal the
            // stored switches wins. Example: mine, party and others on, with power and jewel off,
            // matches row 1, Compact.
            for (var preset = 0; preset < PresetValues.Length; preset++)
            {
                var matches = true;
                // The matches test in the condition stops the inner loop at the first mismatch.
                for (var index = 0; index < Keys.Length && matches; index++)
                {
                    matches = Value(index) == PresetValues[preset][index];
                }
                if (matches)
                {
                    return (NameplatePrefs.Preset)preset;
                }
            }
            return NameplatePrefs.Preset.Custom;
        }
    }

    /// <summary>
    /// Rows are indexed by the Preset value, so they must stay in the order Full, Compact, Minimal.
    /// Custom has no row.
    /// </summary>
    private static readonly bool[][] PresetValues =
    {
        new[] { true, true, true, true, true },
        new[] { true, true, true, false, false },
        new[] { true, true, false, false, false },
    };

    /// <summary>Writes the named row's switches and saves once.</summary>
    public static void Apply(NameplatePrefs.Preset preset)
    {
        // Custom stands for no row, so there is nothing to write.
        if (preset == NameplatePrefs.Preset.Custom)
        {
            return;
        }
        // ApplyRow only flushes. Save adds the cache clear and the change notices.
        ApplyRow(preset);
        Save();
    }

    public const string SizeKey = "np_size";
    public const int DefaultSize = 100;
    public const int LegacyTitleMode = -1;
    public const int LegacyNameMode = -1;
    public const string TextOpacityKey = "np_text_alpha";
    public const string PanelOpacityKey = "np_panel_alpha";
    public const int OpacityStep = 10;
    public const int TextOpacityMin = 40;
    public const int PanelOpacityMin = 0;
    public const int DefaultTextOpacity = 90;
    public const int DefaultPanelOpacity = 70;
    public const string HideOwnTagKey = "np_hide_own_tag";
    public const string GuildInitialsOnlyKey = "np_guild_initials_only";
    public const string LighterFarPanelsKey = "np_lighter_far_panels";
    public const string StackKey = "np_stack";
    private static string cachedStackText;
    private static PlayerTagLayout.Slot[] cachedStack;
    private static int cachedAbove;
    public static int SizeSteps { get { return Sizes.Length; } }
    /// <summary>
    /// step must be between 0 and SizeSteps - 1; outside that range the array index throws.
    /// </summary>
    public static int SizeAt(int step) { return Sizes[step]; }
    /// <summary>
    /// Size always returns one of Sizes, so this is never -1. With nothing stored it is 2, the
    /// position of 100.
    /// </summary>
    public static int SizeStep { get { return Array.IndexOf(Sizes, Size); } }

    public static int Size
    {
        // A stored size that is not in Sizes reads as 100.
        get { return CheckedSize(PrefsCache.GetInt(SizeKey, DefaultSize)); }
        set
        {
            // An unknown size becomes 100 before the comparison. So setting 95 while the size is
            // already 100 writes nothing and raises no Changed.
            value = CheckedSize(value);
            if (Size == value)
            {
                return;
            }
            PlayerPrefs.SetInt(SizeKey, value);
            Save();
        }
    }

    /// <summary>Every stored nameplate setting key.</summary>
    public static string[] SettingKeys
    {
        get
        {
            // Built fresh on each call: the five switch keys, then every other key a setter here
            // writes, 18 in all. MigratedKey is not among them.
            return new[]
            {
                Keys[0], Keys[1], Keys[2], Keys[3], Keys[4], SizeKey, StackKey,
                TextOpacityKey, PanelOpacityKey, HideOwnTagKey, GuildInitialsOnlyKey,
                LighterFarPanelsKey, EnemyNamesKey, EnemyLevelNumberKey, EnemyHpBarKey,
                EnemyLevelColoursKey, EnemyColourBlindKey, EnemyEliteRingKey
            };
        }
    }

    public static void Reload()
    {
        // Writes nothing itself; it only runs Save's flush, cache clear and notices.
        Save();
    }

    /// <summary>Fires once after any nameplate setting changes, so nameplates
    /// can re-layout immediately.</summary>
    public static event System.Action Changed;

    private static int IndexOf(string key)
    {
        // Throws for any key outside Keys, so Get and Set accept only the five switch keys.
        var index = Array.IndexOf(Keys, key);
        if (index < 0)
        {
            throw new ArgumentException("Unknown nameplate setting: " + key);
        }
        return index;
    }

    private static bool Value(int index)
    {
        // The Full row is all true, so a switch with nothing stored reads as on.
        return Flag(Keys[index], PresetValues[(int)NameplatePrefs.Preset.Full][index]);
    }

    private static bool Flag(string key, bool fallback)
    {
        // Only 1 and 0 are taken at face value, and any other stored number gives the fallback.
        // Example: a stored 7 reads false with fallback false and true with fallback true.
        var value = PrefsCache.GetInt(key, fallback ? 1 : 0);
        return value == 1 || (value != 0 && fallback);
    }

    private static int Step(string key, int fallback, int min)
    {
        var value = PrefsCache.GetInt(key, fallback);
        // Accepts values from min up to 100 that fall on the OpacityStep grid counted from min.
        // For text, where min is 40, the valid values are 40, 50, ... 100, so a stored 85 reads as
        // the default 90.
        return value >= min && value <= DefaultSize && (value - min) % OpacityStep == 0
            ? value
            : fallback;
    }

    public static bool Get(string key)
    {
        return Value(IndexOf(key));
    }

    private static void Save()
    {
        // PrefsCache is cleared before the listeners below run, so any reads they make go through
        // a cleared cache.
        PlayerPrefs.Save();
        PrefsCache.Clear();

        Changed?.Invoke();
        PlayerTag.RelayoutAfterPreferenceChange();
    }

    public static void Set(string key, bool value)
    {
        // Keys[IndexOf(key)] is the key itself. The lookup is there for its throw on an unknown
        // key.
        PlayerPrefs.SetInt(Keys[IndexOf(key)], value ? 1 : 0);
        Save();
    }

    private static void ApplyRow(Preset preset)
    {
        // Writes and flushes all five switches but raises no Changed. Apply and ResetToDefault
        // call Save afterwards.
        var values = PresetValues[(int)preset];
        for (var index = 0; index < Keys.Length; index++)
        {
            PlayerPrefs.SetInt(Keys[index], values[index] ? 1 : 0);
        }
        PlayerPrefs.Save();
    }

    public static bool Show(Part part, Relation relation)
    {
        switch (part)
        {
            case Part.Hp:
                // Party bars are always drawn; yourself and others each have a switch.
                return relation == Relation.Party ? true : Value(relation == Relation.Self ? HpMine : HpOthers);
            // Your own jewel and power are always shown. Party members and others share one switch
            // for each.
            case Part.Jewel:
                return relation == Relation.Self || Value(Jewel);
            case Part.Power:
                return relation == Relation.Self || Value(Power);
            // Name, Guild, GuildName, Title, Vip and HostileMark have no switch here.
            default:
                return true;
        }
    }

    /// <summary>The saved stacking order, or the default one.</summary>
    public static PlayerTagLayout.Slot[] Stack { get { PlayerTagLayout.Slot[] stack; int above; Load(out stack, out above); return stack; } }
    /// <summary>
    /// Stack and Above both go through Load, so they come from the same parse as long as the saved
    /// text is unchanged.
    /// </summary>
    public static int Above { get { int above; PlayerTagLayout.Slot[] stack; Load(out stack, out above); return above; } }

    public static void Load(out PlayerTagLayout.Slot[] stack, out int above)
    {
        // Re-parse only when the saved text changes.
        var saved = PlayerPrefs.GetString(StackKey, string.Empty);
        // cachedStackText starts as null, so the first call parses even when nothing is stored.
        if (saved != cachedStackText)
        {
            ParseStack(saved, out cachedStack, out cachedAbove);
            cachedStackText = saved;
        }
        // Callers receive the cached array itself, which is why MoveSlot clones it before editing.
        stack = cachedStack;
        above = cachedAbove;
    }

    private static void ParseStack(string saved, out PlayerTagLayout.Slot[] stack, out int above)
    {
        // Any rejected text leaves these defaults: DefaultStack with no slot above.
        stack = PlayerTagLayout.DefaultStack;
        above = 0;
        var parts = saved.Split(',');
        // A text with one entry fewer than DefaultStack is treated as the older form that lacks
        // the VIP strip. Any other count falls back to the defaults.
        var legacy = parts.Length == PlayerTagLayout.DefaultStack.Length - 1;
        if (!legacy && parts.Length != PlayerTagLayout.DefaultStack.Length)
        {
            return;
        }

        var order = new PlayerTagLayout.Slot[parts.Length];
        var aboveBits = 0;
        var seen = 0;
        for (var index = 0; index < parts.Length; index++)
        {
            var pair = parts[index].Split(':');
            PlayerTagLayout.Slot slot;
            // Enum.TryParse ignores case and also accepts numbers. IsDefined rejects numbers
            // outside the enum, the digit test rejects numeric names altogether, and seen, one bit
            // per slot, rejects a second use of a slot.
            if (pair.Length != 2 ||
                !Enum.TryParse(pair[0].Trim(), true, out slot) ||
                !Enum.IsDefined(typeof(PlayerTagLayout.Slot), slot) ||
                pair[0].Trim().Length == 0 ||
                char.IsDigit(pair[0].Trim()[0]) ||
                (seen & (1 << (int)slot)) != 0)
            {
                // Not one of the slots this client can lay out, or repeated.
                return;
            }

            var side = pair[1].Trim();
            // After trimming, the side must be exactly above or below. Unlike the slot name, case
            // counts here.
            if (side != "above" && side != "below")
            {
                return;
            }

            // order is only published at the end, so a failure part-way through leaves the
            // defaults.
            order[index] = slot;
            seen |= 1 << (int)slot;
            if (side == "above")
            {
                aboveBits |= 1 << (int)slot;
            }
        }

        if (legacy)
        {
            // A saved order without the VIP strip gets it inserted before the
            // title or the guild, on the name's side.
            const int vipBit = 16;
            // vipBit serves as the Vip slot's bit in both seen and aboveBits. A short text that
            // already holds Vip is rejected.
            if ((seen & vipBit) != 0)
            {
                return;
            }

            // Vip goes just before Title when TitleJoinsName holds for the saved order, and
            // otherwise just before Guild.
            var anchor = PlayerTagLayout.TitleJoinsName(order, aboveBits)
                ? PlayerTagLayout.Slot.Title
                : PlayerTagLayout.Slot.Guild;
            var widened = new System.Collections.Generic.List<PlayerTagLayout.Slot>(order);
            widened.Insert(widened.IndexOf(anchor), PlayerTagLayout.Slot.Vip);
            order = widened.ToArray();

            // Vip takes the same side as Name.
            if (PlayerTagLayout.IsAbove(aboveBits, PlayerTagLayout.Slot.Name))
            {
                aboveBits |= vipBit;
            }
        }

        stack = order;
        above = aboveBits;
    }

    private static void SaveStack(PlayerTagLayout.Slot[] order, int above)
    {
        var pairs = new string[order.Length];
        for (var index = 0; index < order.Length; index++)
        {
            // Each entry is the lower-case slot name plus its side, e.g. name:above. ParseStack
            // reads the names back case-insensitively.
            pairs[index] = order[index].ToString().ToLowerInvariant() +
                (PlayerTagLayout.IsAbove(above, order[index]) ? ":above" : ":below");
        }
        PlayerPrefs.SetString(StackKey, string.Join(",", pairs));
        Save();
    }

    /// <summary>Moves one piece a step through the saved order, keeping its side
    /// of the player's centre.</summary>
    public static void MoveSlot(PlayerTagLayout.Slot slot, int direction)
    {
        // Cloned so the swap does not change the array Load keeps cached.
        var stack = (PlayerTagLayout.Slot[])Stack.Clone();
        var above = Above;
        var index = Array.IndexOf(stack, slot);
        // Walks past pieces on the other side to the nearest piece on the same side, and swaps
        // with it. Example: with A above, B below, C above, moving A by +1 swaps it with C, giving
        // C, B, A. Nothing is saved if no such piece exists.
        for (var step = index + direction; step >= 0 && step < stack.Length; step += direction)
        {
            if (PlayerTagLayout.IsAbove(above, stack[step]) == PlayerTagLayout.IsAbove(above, slot))
            {
                stack[index] = stack[step];
                stack[step] = slot;
                SaveStack(stack, above);
                return;
            }
        }
    }

    public static bool CanMove(PlayerTagLayout.Slot slot, int direction)
    {
        var stack = Stack;
        var above = Above;
        // Runs the same search as MoveSlot without writing, so this is true exactly when MoveSlot
        // would swap.
        for (var step = Array.IndexOf(stack, slot) + direction;
            step >= 0 && step < stack.Length; step += direction)
        {
            if (PlayerTagLayout.IsAbove(above, stack[step]) == PlayerTagLayout.IsAbove(above, slot))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Moves the piece to the other side of the player's centre,
    /// at the outermost end of its new column.</summary>
    public static void SetAbove(PlayerTagLayout.Slot slot, bool above)
    {
        var current = Above;
        // The piece is already on that side, so nothing is written.
        if (PlayerTagLayout.IsAbove(current, slot) == above)
        {
            return;
        }

        var stack = new System.Collections.Generic.List<PlayerTagLayout.Slot>(Stack);
        stack.Remove(slot);
        // A piece going above is appended to the list; a piece going below goes to its start.
        if (above)
        {
            stack.Add(slot);
        }
        else
        {
            stack.Insert(0, slot);
        }

        // The slot's bit is set or cleared to match its new side.
        current = above
            ? current | (1 << (int)slot)
            : current & ~(1 << (int)slot);
        SaveStack(stack.ToArray(), current);
    }

    public static void UseSplitLayout()
    {
        const int above = 5;
        // The default order with a fixed above mask. SaveStack then saves and sends the notices.
        SaveStack(PlayerTagLayout.DefaultStack, above);
    }

    public static void UseClassicLayout()
    {
        var stack = new[]
        {
            PlayerTagLayout.Slot.Title,
            PlayerTagLayout.Slot.Guild,
            PlayerTagLayout.Slot.Vip,
            PlayerTagLayout.Slot.Name,
            PlayerTagLayout.Slot.Detail,
        };
        const int above = 23;
        // DefaultSize doubles as the opacity maximum, so text becomes fully opaque, while panels
        // go to 20. These values are flushed here, and SaveStack's Save then raises Changed once
        // for all of it.
        PlayerPrefs.SetInt(TextOpacityKey, DefaultSize);
        PlayerPrefs.SetInt(PanelOpacityKey, 20);
        PlayerPrefs.Save();
        SaveStack(stack, above);
    }

    public static int TextOpacity
    {
        get { return Step(TextOpacityKey, DefaultTextOpacity, TextOpacityMin); }
        set
        {
            PlayerPrefs.SetInt(TextOpacityKey, Mathf.Clamp(value, TextOpacityMin, DefaultSize));
            Save();
        }
    }

    public static int PanelOpacity
    {
        get { return Step(PanelOpacityKey, DefaultPanelOpacity, PanelOpacityMin); }
        set
        {
            PlayerPrefs.SetInt(PanelOpacityKey, Mathf.Clamp(value, PanelOpacityMin, DefaultSize));
            Save();
        }
    }

    public static bool HideOwnTag
    {
        get { return Flag(HideOwnTagKey, false); }
        set
        {
            PlayerPrefs.SetInt(HideOwnTagKey, value ? 1 : 0);
            Save();
        }
    }

    /// <summary>Whether the overhead tag is hidden for this relation: only the
    /// player's own, and only when HideOwnTag is set.</summary>
    public static bool HideTagFor(Relation relation)
    {
        return relation == Relation.Self && HideOwnTag;
    }

    public static bool GuildInitialsOnly
    {
        get { return Flag(GuildInitialsOnlyKey, false); }
        set
        {
            PlayerPrefs.SetInt(GuildInitialsOnlyKey, value ? 1 : 0);
            Save();
        }
    }

    /// <summary>Lighter panels on far nameplates. Off by default.</summary>
    public static bool LighterFarPanels
    {
        get { return Flag(LighterFarPanelsKey, false); }
        set
        {
            PlayerPrefs.SetInt(LighterFarPanelsKey, value ? 1 : 0);
            Save();
        }
    }

    public enum EnemyNameMode { Always, TargetedOrHurt }
    public enum EnemyLevelMode { Always, OnTap }
    public enum EnemyBarMode { AfterFirstHit, Always, OnlyTarget }

    public const string EnemyNamesKey = "npe_names";
    public const string EnemyLevelNumberKey = "npe_level_number";
    public const string EnemyHpBarKey = "npe_hp_bar";
    public const string EnemyLevelColoursKey = "npe_level_colours";
    public const string EnemyColourBlindKey = "npe_cb_arrows";
    public const string EnemyEliteRingKey = "npe_elite_ring";

    public static NameplatePrefs.EnemyNameMode EnemyNames
    {
        // Choice keeps a stored number only when it is a valid mode index. Here there are 2 modes,
        // with Always as the fallback.
        get { return (NameplatePrefs.EnemyNameMode)Choice(EnemyNamesKey, 0, 2); }
        // Setters store the mode's number unchecked; Choice range-checks it on read.
        set { PlayerPrefs.SetInt(EnemyNamesKey, (int)value); Save(); }
    }

    public static NameplatePrefs.EnemyLevelMode EnemyLevelNumber
    {
        // Falls back to OnTap, mode 1.
        get { return (NameplatePrefs.EnemyLevelMode)Choice(EnemyLevelNumberKey, 1, 2); }
        set { PlayerPrefs.SetInt(EnemyLevelNumberKey, (int)value); Save(); }
    }

    public static NameplatePrefs.EnemyBarMode EnemyHpBar
    {
        // Three modes, falling back to AfterFirstHit.
        get { return (NameplatePrefs.EnemyBarMode)Choice(EnemyHpBarKey, 0, 3); }
        set { PlayerPrefs.SetInt(EnemyHpBarKey, (int)value); Save(); }
    }

    public static bool EnemyLevelColours
    {
        // Level colours and the elite ring default to on; colour-blind arrows default to off.
        get { return Flag(EnemyLevelColoursKey, true); }
        set { PlayerPrefs.SetInt(EnemyLevelColoursKey, value ? 1 : 0); Save(); }
    }

    public static bool EnemyColourBlindArrows
    {
        get { return Flag(EnemyColourBlindKey, false); }
        set { PlayerPrefs.SetInt(EnemyColourBlindKey, value ? 1 : 0); Save(); }
    }

    public static bool EnemyEliteRing
    {
        get { return Flag(EnemyEliteRingKey, true); }
        set { PlayerPrefs.SetInt(EnemyEliteRingKey, value ? 1 : 0); Save(); }
    }

    private static int Choice(string key, int fallback, int count)
    {
        var value = PrefsCache.GetInt(key, fallback);
        // Example: with count 3, the values 0, 1 and 2 are kept and a stored 5 reads as the
        // fallback.
        return value >= 0 && value < count ? value : fallback;
    }

    public static void ResetToDefault()
    {
        PlayerPrefs.DeleteKey(SizeKey);
        // The five switches are written as 1 rather than deleted. That reads the same as no entry,
        // since the Full row is all true.
        ApplyRow(NameplatePrefs.Preset.Full);
        // np_order is removed along with the current keys. Deleting StackKey changes the saved
        // text, so the next Load parses again.
        foreach (var key in new[]
        {
            StackKey, TextOpacityKey, PanelOpacityKey, HideOwnTagKey,
            GuildInitialsOnlyKey, LighterFarPanelsKey, "np_order",
            EnemyNamesKey, EnemyLevelNumberKey, EnemyHpBarKey, EnemyLevelColoursKey,
            EnemyColourBlindKey, EnemyEliteRingKey
        })
        {
            PlayerPrefs.DeleteKey(key);
        }
        // A single Save covers all the writes and deletions above.
        Save();
    }

    /// <summary>Marks an upgraded device once.</summary>
    public static void MigrateLegacy()
    {
        // Only the flag is written here. No setting changes, and Changed is not raised.
        if (PlayerPrefs.HasKey(MigratedKey))
        {
            return;
        }

        PlayerPrefs.SetInt(MigratedKey, 1);
        PlayerPrefs.Save();
        PrefsCache.Clear();
    }

    /// <summary>The value if it is one of the known sizes, else the default.</summary>
    private static int CheckedSize(int value)
    {
        // Example: 125 is kept and 120 becomes 100.
        return Array.IndexOf(Sizes, value) < 0 ? DefaultSize : value;
    }

    /// <summary>
    /// These are also the steps SizeAt and SizeStep index. SizeStep relies on the fallback 100
    /// being in this list.
    /// </summary>
    private static readonly int[] Sizes = { 80, 90, 100, 110, 125, 150 };
}
