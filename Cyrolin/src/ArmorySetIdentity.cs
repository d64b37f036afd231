/*
 * Packs a loadout's visible name and an optional icon number into one stored string, and unpacks
 * it again. An icon is kept as a five-character tail "_iNN_", where NN is two digits from 01 up to
 * the length of Icons. Icon parses that tail, Name strips it, and DisplayName swaps preset names
 * for localized text. TryEncode is the writing side and keeps every stored string at most 24
 * characters.
 */
using System;

/// <summary>
/// Centralizes Armory loadout identity. The stored name may carry an
/// internal icon code, which is stripped for display.
/// </summary>
public static class ArmorySetIdentity
{
    /// <summary>
    /// Valid icon numbers run from 1 to the length of this array, and 0 means no icon.
    /// </summary>
    public static readonly string[] Icons = new string[]
    {
        "stat_physical_damage", "stat_critical_chance", "stat_magical_damage", "stat_health",
        "stat_mana", "stat_physical_defense", "stat_magical_defense", "stat_dodge_chance",
        "stat_luck", "stat_strength", "stat_dexterity", "stat_intelligence", "stat_wisdom",
        "stat_stamina", "stat_defense_attribute", "stat_magic_defense_attribute",
        "stat_reflect_damage", "stat_attack_speed", "stat_health_regeneration",
        "stat_health_on_kill", "stat_mana_on_kill", "stat_critical_damage", "stat_movement_speed",
        "stat_casting_speed", "stat_item_drop_chance", "stat_gold_drop_bonus",
        "stat_experience_bonus", "stat_cooldown_reduction", "stat_agility", "stat_fire_damage",
        "stat_ice_damage", "stat_poison_damage", "stat_blood_damage", "stat_chaos_damage",
        "stat_soul_damage", "stat_fire_resistance", "stat_ice_resistance",
        "stat_poison_resistance", "stat_blood_resistance", "stat_chaos_resistance",
        "stat_soul_resistance", "stat_all_resistances", "stat_training_strength",
        "stat_training_dexterity", "stat_training_intelligence", "stat_training_stamina",
        "stat_training_wisdom", "stat_training_defense", "stat_training_magic_defense",
        "stat_training_agility", "stat_mana_regeneration", "stat_skill_range",
        "stat_attack_range"
    };

    public static int Icon(string stored)
    {
        // Strings shorter than five characters cannot hold the tail.
        if (string.IsNullOrEmpty(stored) || stored.Length < 5)
        {
            return 0;
        }

        int start = stored.Length - 5;
        if (stored[start] != '_' || stored[start + 1] != 'i' ||
            stored[start + 4] != '_' || stored[start + 2] < '0' ||
            stored[start + 2] > '9' || stored[start + 3] < '0' || stored[start + 3] > '9')
        {
            return 0;
        }

        // The two digits become the number, so "Tank_i07_" gives 7. "_i00_" or a number past the
        // array length yields 0, and Name then keeps the string whole.
        int icon = (stored[start + 2] - '0') * 10 + stored[start + 3] - '0';
        return icon >= 1 && icon <= Icons.Length ? icon : 0;
    }

    public static string Name(string stored)
    {
        // With no valid tail the string comes back unchanged, and null becomes empty. Otherwise
        // the last five characters are cut, so "Tank_i07_" gives "Tank".
        return Icon(stored) == 0 ? stored ?? string.Empty : stored.Substring(0, stored.Length - 5);
    }

    public static string DisplayName(string stored)
    {
        string name = Name(stored);
        // A name equal to a preset name is shown through the localization key for its preset
        // index, with the raw name as fallback.
        int presetIndex = Array.IndexOf(ArmoryConstants.PRESET_NAMES, name);
        if (presetIndex >= 0)
        {
            return ArmoryLocalizationHelper.LocalizeWithFallback(
                $"ui.armory.preset.{presetIndex}", name);
        }

        return name;
    }

    /// <summary>
    /// Encodes visible text and optional icon, rejecting overlength values instead of truncating.
    /// </summary>
    public static bool TryEncode(string visible, int icon, out string stored)
    {
        stored = null;
        if (icon < 0 || icon > Icons.Length)
        {
            return false;
        }

        visible = (visible ?? string.Empty).Trim();
        // The tail takes five characters, so 19 visible characters plus "_iNN_" give the same
        // 24-character ceiling as a plain name.
        int maximum = icon == 0 ? 24 : 19;
        if (visible.Length > maximum)
        {
            return false;
        }

        // Format "00" pads one-digit icons, so icon 7 with "Tank" stores "Tank_i07_", which Icon
        // reads back as 7.
        stored = icon == 0 ? visible : visible + "_i" + icon.ToString("00") + "_";
        return true;
    }
}
