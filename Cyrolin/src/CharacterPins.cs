/*
 * Keeps the player's chosen character-tab stats in PlayerPrefs and formats them for display. Every
 * read goes through Load, which re-parses the stored comma list, so IsPinned and Toggle see the
 * stored state rather than a cached copy. Toggle and Reset write back and raise Changed; Reload
 * raises it without writing, and listeners call Load again. ShortLabel and ValueText turn a pin
 * into a label and a value from the stats cache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Player-selected character-tab metrics. Per-client and PlayerPrefs-persisted.
/// The stored value is a comma list of catalog key names.</summary>
public static class CharacterPins
{
    /// <summary>
    /// Storage key for the comma list; deleting it makes Load fall back to Defaults.
    /// </summary>
    public const string PREFERENCE = "PlayerStats.CharacterPins.v1";
    /// <summary>
    /// Limits both parsing in Load and additions in Toggle, so a longer stored list is cut to its
    /// first 20 accepted keys.
    /// </summary>
    public const int MAX_PINS = 20;

    // Used while nothing has been stored yet.
    public static readonly PlayerStatKey[] Defaults = {
        PlayerStatKey.PhysicalDamage,   PlayerStatKey.PhysicalDefense,
        PlayerStatKey.MaxHp,            PlayerStatKey.MaxMp,
        PlayerStatKey.CritChance,       PlayerStatKey.MagicalDefense,
        PlayerStatKey.MoveSpeed,        PlayerStatKey.CritDamage,
    };

    public static event Action Changed;

    public static List<PlayerStatKey> Load()
    {
        var pins = new List<PlayerStatKey>();
        // A missing key means never saved or reset, while an existing empty value parses to no
        // pins, so unpinning everything keeps zero pins instead of returning to the defaults.
        if (!PlayerPrefs.HasKey(PREFERENCE))
        {
            pins.AddRange(Defaults);
            return pins;
        }
        foreach (var tok in PlayerPrefs.GetString(PREFERENCE).Split(','))
        {
            if (pins.Count >= MAX_PINS) break;
            // Tokens that are not PlayerStatKey names, are None, are not in the catalog, or repeat
            // an earlier token are skipped; "MaxHp,Foo,MaxHp" loads as just MaxHp.
            if (Enum.TryParse(tok, out PlayerStatKey key) && key != PlayerStatKey.None
                && PlayerStatCatalog.TryGet(key, out _) && !pins.Contains(key))
                pins.Add(key);
        }
        return pins;
    }

    public static bool IsPinned(PlayerStatKey key) => Load().Contains(key);

    /// <summary>Returns false (and changes nothing) when adding beyond the cap.</summary>
    public static bool Toggle(PlayerStatKey key)
    {
        var pins = Load();
        // Remove doubles as the pinned test: a pinned key is removed, otherwise it is appended, so
        // new pins show after existing ones.
        if (!pins.Remove(key))
        {
            // The cap only blocks adding; unpinning succeeds even with a full list.
            if (pins.Count >= MAX_PINS) return false;
            pins.Add(key);
        }
        // The list written back is the filtered one from Load, so skipped tokens also leave
        // storage.
        Save(pins);
        return true;
    }

    /// <summary>Raise <see cref="Changed"/> so listeners re-read the stored pins.</summary>
    public static void Reload() => Changed?.Invoke();

    public static void Reset()
    {
        PlayerPrefs.DeleteKey(PREFERENCE);
        PlayerPrefs.Save();
        Changed?.Invoke();
    }

    static void Save(List<PlayerStatKey> pins)
    {
        // string.Join writes enum names, the same form Load parses back.
        PlayerPrefs.SetString(PREFERENCE, string.Join(",", pins));
        PlayerPrefs.Save();
        Changed?.Invoke();
    }

    /// <summary>Compact tile/detail label; stats without a short form use the catalog label.</summary>
    public static string ShortLabel(PlayerStatKey key)
    {
        var fallback = ShortFallback(key);
        // Only keys with a built-in short form get a translation lookup, so the two switches must
        // list the same keys; CritDamage looks up ui.items.pin.short.critdamage and falls back to
        // "Crit Dmg".
        if (fallback != null)
            return ArmoryLocalizationHelper.LocalizeWithFallback(ShortTranslationKey(key), fallback);
        // A key missing from the catalog shows its enum name.
        return PlayerStatCatalog.TryGet(key, out var e) ? PlayerStatsV3UI.StatLabel(e) : key.ToString();
    }

    static string ShortTranslationKey(PlayerStatKey key)
    {
        switch (key)
        {
            case PlayerStatKey.PhysicalDamage: return "ui.items.pin.short.physicaldamage";
            case PlayerStatKey.MagicalDamage: return "ui.items.pin.short.magicaldamage";
            case PlayerStatKey.PhysicalDefense: return "ui.items.pin.short.physicaldefense";
            case PlayerStatKey.MagicalDefense: return "ui.items.pin.short.magicaldefense";
            case PlayerStatKey.MaxHp: return "ui.items.pin.short.maxhp";
            case PlayerStatKey.MaxMp: return "ui.items.pin.short.maxmp";
            case PlayerStatKey.CritChance: return "ui.items.pin.short.critchance";
            case PlayerStatKey.CritDamage: return "ui.items.pin.short.critdamage";
            case PlayerStatKey.MoveSpeed: return "ui.items.pin.short.movespeed";
            case PlayerStatKey.AttackSpeed: return "ui.items.pin.short.attackspeed";
            case PlayerStatKey.CastSpeed: return "ui.items.pin.short.castspeed";
            case PlayerStatKey.Dodge: return "ui.items.pin.short.dodge";
            case PlayerStatKey.Reflect: return "ui.items.pin.short.reflect";
            case PlayerStatKey.HpRegen: return "ui.items.pin.short.hpregen";
            case PlayerStatKey.MpRegen: return "ui.items.pin.short.mpregen";
            case PlayerStatKey.ExpBonus: return "ui.items.pin.short.expbonus";
            case PlayerStatKey.DropBonus: return "ui.items.pin.short.dropbonus";
            case PlayerStatKey.GoldBonus: return "ui.items.pin.short.goldbonus";
            case PlayerStatKey.CooldownReduction: return "ui.items.pin.short.cooldownreduction";
            case PlayerStatKey.SkillRange: return "ui.items.pin.short.skillrange";
            default: return null;
        }
    }

    static string ShortFallback(PlayerStatKey key)
    {
        switch (key)
        {
            case PlayerStatKey.PhysicalDamage: return "ATK";
            case PlayerStatKey.MagicalDamage: return "M.ATK";
            case PlayerStatKey.PhysicalDefense: return "DEF";
            case PlayerStatKey.MagicalDefense: return "M.DEF";
            case PlayerStatKey.MaxHp: return "HP";
            case PlayerStatKey.MaxMp: return "MP";
            case PlayerStatKey.CritChance: return "Crit";
            case PlayerStatKey.CritDamage: return "Crit Dmg";
            case PlayerStatKey.MoveSpeed: return "SPD";
            case PlayerStatKey.AttackSpeed: return "ASPD";
            case PlayerStatKey.CastSpeed: return "CSPD";
            case PlayerStatKey.Dodge: return "Dodge";
            case PlayerStatKey.Reflect: return "Reflect";
            case PlayerStatKey.HpRegen: return "HP/s";
            case PlayerStatKey.MpRegen: return "MP/s";
            case PlayerStatKey.ExpBonus: return "EXP";
            case PlayerStatKey.DropBonus: return "Drop";
            case PlayerStatKey.GoldBonus: return "Gold";
            case PlayerStatKey.CooldownReduction: return "Cooldown";
            case PlayerStatKey.SkillRange: return "Skill range";
            default: return null;
        }
    }

    /// <summary>Formatted cached value of a stat, or null when nothing is cached for it.</summary>
    public static string ValueText(PlayerStatsCache cache, PlayerStatKey key)
    {
        if (cache == null || !PlayerStatCatalog.TryGet(key, out var entry)) return null;
        // The vitals from SetVitals win while positive; at zero, as after a cache reset, the sheet
        // entry is tried instead.
        if (key == PlayerStatKey.MaxHp && cache.MaxHp > 0f) return PlayerStatsFormat.Flat(cache.MaxHp);
        if (key == PlayerStatKey.MaxMp && cache.MaxMp > 0f) return PlayerStatsFormat.Flat(cache.MaxMp);
        // TryGetSheetEntry succeeds for any in-range key even if that slot was never filled,
        // returning a default entry whose key is None, so this check separates an empty slot from
        // a received one.
        if (cache.TryGetSheetEntry(key, out var sheetEntry) && sheetEntry.key != PlayerStatKey.None)
            return PlayerStatsFormat.FormatValue(entry.Unit, sheetEntry.value, entry.Decimals);
        return null;
    }
}
