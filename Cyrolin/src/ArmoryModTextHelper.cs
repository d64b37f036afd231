/*
 * Turns an item's numeric mod ids into localized display lines and applies the display caps that
 * some mods carry. BuildModDescriptionLines walks the mod list and gets each mod's text from
 * TryResolveDescriptionText and its value from ItemModDefinitions. It adds a temper-tier color
 * where the seasonal token gives a tier, then formats the value. CappedForDisplay and
 * CappedForComparison apply the caps for HpOnKillMod and MpOnKillMod. ResolveEnchantName maps an
 * enchant id to its translated name.
 */
using Assets.SimpleLocalization;
using System.Collections.Generic;
using UnityEngine;

public static class ArmoryModTextHelper
{
    /// <summary>
    /// Mod ids that have a display cap; see CappedForDisplay.
    /// </summary>
    public const int HpOnKillMod = 14;
    public const int MpOnKillMod = 15;
    public static List<string> BuildModDescriptionLines(List<int> itemMods, int itemLevel, int quality, SeasonalItemToken temperToken = null)
    {
        // A mod without text or a value is skipped, so the list can be shorter than the mod list.
        // A null or empty mod list gives an empty list.
        List<string> lines = new List<string>(3);

        if (itemMods == null || itemMods.Count == 0)
        {
            return lines;
        }

        for (int i = 0; i < itemMods.Count; i++)
        {
            int mod = itemMods[i];

            // Ids of zero or below are empty mod positions and produce no line.
            if (mod <= 0)
            {
                continue;
            }

            // Only the first three mod positions read a tier from the temper token. Later
            // positions, or a missing token, use tier 0.
            int temperTier = (temperToken != null && i < 3) ? temperToken.tiers[i] : 0;

            if (TryResolveModValueAndDescription(mod, itemLevel, quality, temperTier, out float modValue, out string description))
            {
                // "0.##" keeps at most two decimals and drops trailing zeros, for example 2.5
                // shows as "2.5", 3.0 as "3" and 1.256 as "1.26".
                string valueString = CappedForDisplay(mod, modValue).ToString("0.##");

                // Tempered lines are wrapped in a color tag for their tier, which is why
                // AddModLabels turns on rich text.
                if (temperTier > 0)
                {
                    lines.Add($"<color=#{ArmoryColorHelper.GetTemperTierColorHex(temperTier)}>{valueString} {description}</color>");
                }
                else
                {
                    lines.Add($"{valueString} {description}");
                }
            }
        }

        return lines;
    }

    public static bool TryResolveModValueAndDescription(int mod, int itemLevel, int quality, int temperTier, out float value, out string description)
    {
        // The value is set to 0 before the description check, so it is defined even when the
        // method returns false early.
        value = 0f;

        if (!TryResolveDescriptionText(mod, out description))
        {
            return false;
        }

        // The description is resolved first, so the value is computed only for mods that have
        // text. The result is whatever ItemModDefinitions reports for that mod, level, quality and
        // tier.
        return ItemModDefinitions.ResolveFinalValue(mod, itemLevel, quality, temperTier, out value);
    }

    public static float CappedForDisplay(int mod, float value)
    {
        switch (mod)
        {
            case HpOnKillMod:
                // Values above the cap are cut down, for example 12.4 for MpOnKillMod shows as 8
                // and 3 for HpOnKillMod shows as 1.
                return Mathf.Min(value, 1f);
            case MpOnKillMod:
                return Mathf.Min(value, 8f);
            default:
                return value;
        }
    }

    public static bool IsDisplayCapped(int mod)
    {
        return mod == HpOnKillMod || mod == MpOnKillMod;
    }

    /// <summary>
    /// For capped mods, the slot's value is added to the total from the other slots before capping,
    /// so the result is the capped combined total. For example, for MpOnKillMod, 6 from other slots
    /// plus 5 gives 8. Uncapped mods return the slot's own value.
    /// </summary>
    public static float CappedForComparison(int mod, float slotValue, float otherSlotsTotal)
    {
        if (!IsDisplayCapped(mod))
        {
            return slotValue;
        }

        return CappedForDisplay(mod, otherSlotsTotal + slotValue);
    }

    public static string ResolveEnchantName(int enchantId)
    {
        // Id 0 means no enchant and gives an empty string.
        if (enchantId == 0)
        {
            return string.Empty;
        }

        ObjectHelper oh = ObjectHelper.Current;
        // Translations are made ready before the lookup; when ObjectHelper.Current is null this
        // step and the lookup are both skipped.
        oh?.EnsureEnchantTranslations();

        if (oh?.Translations?.enchantTranslations != null &&
            oh.Translations.enchantTranslations.TryGetValue(enchantId, out var ename))
        {
            // A missing or blank translation falls back to the generic "Enchanted" label.
            return string.IsNullOrWhiteSpace(ename) ? "Enchanted" : ename;
        }

        return "Enchanted";
    }

    private static string TrainingKey(string oldKey)
    {
        // Keys are only rewritten while CombatTraining.ClientRulesOn is set; otherwise the key
        // passes through unchanged.
        if (!CombatTraining.ClientRulesOn)
        {
            return oldKey;
        }

        // For example, "items.mods.training.str" becomes "items.mods.trainingspeed.str".
        return oldKey.Replace("items.mods.training.", "items.mods.trainingspeed.");
    }

    public static bool TryResolveDescriptionText(int mod, out string description)
    {
        description = string.Empty;

        // A mod only gets text when ItemModDefinitions.TryGetRawBaseValue succeeds for it with
        // argument 1. A mod that fails this check returns false, even when it has a case below.
        if (!ItemModDefinitions.TryGetRawBaseValue(mod, 1, out _))
        {
            return false;
        }

        switch (mod)
        {
            // Each known id maps to one localization key. The localized text is returned as given,
            // without further checks.
            case 1:
                description = LocalizationManager.Localize("item.mods.str");
                return true;
            case 2:
                description = LocalizationManager.Localize("item.mods.dex");
                return true;
            case 3:
                description = LocalizationManager.Localize("items.mods.int");
                return true;
            case 4:
                description = LocalizationManager.Localize("items.mods.wis");
                return true;
            case 5:
                description = LocalizationManager.Localize("items.mods.sta");
                return true;
            case 6:
                description = LocalizationManager.Localize("items.mods.def");
                return true;
            case 7:
                description = LocalizationManager.Localize("items.mods.mdef");
                return true;
            case 8:
                description = LocalizationManager.Localize("items.mods.maxhp");
                return true;
            case 9:
                description = LocalizationManager.Localize("items.mods.maxmp");
                return true;
            case 10:
                description = LocalizationManager.Localize("items.mods.dodgechance");
                return true;
            case 11:
                description = LocalizationManager.Localize("items.mods.reflectchance");
                return true;
            case 12:
                description = LocalizationManager.Localize("items.mods.attackspeed");
                return true;
            case 13:
                description = LocalizationManager.Localize("items.mods.hpregen");
                return true;
            case HpOnKillMod:
                description = LocalizationManager.Localize("items.mods.hponkill");
                return true;
            case MpOnKillMod:
                description = LocalizationManager.Localize("items.mods.mponkill");
                return true;
            case 16:
                description = LocalizationManager.Localize("items.mods.critchance");
                return true;
            case 17:
                description = LocalizationManager.Localize("items.mods.critdamage");
                return true;
            case 18:
                description = LocalizationManager.Localize("items.mods.movspeed");
                return true;
            case 19:
                description = LocalizationManager.Localize("items.mods.castspeed");
                return true;
            case 20:
                description = LocalizationManager.Localize("items.mods.itemdropchance");
                return true;
            case 21:
                description = LocalizationManager.Localize("items.mods.golddropbonus");
                return true;
            case 22:
                description = LocalizationManager.Localize("items.mods.expbonus");
                return true;
            case 23:
                description = LocalizationManager.Localize("items.mods.cdredux");
                return true;
            case 24:
                description = LocalizationManager.Localize("items.mods.agi");
                return true;
            case 25:
                description = LocalizationManager.Localize("items.mods.firedamage");
                return true;
            case 26:
                description = LocalizationManager.Localize("items.mods.icedamage");
                return true;
            case 27:
                description = LocalizationManager.Localize("items.mods.poisondamage");
                return true;
            case 28:
                description = LocalizationManager.Localize("items.mods.blooddamage");
                return true;
            case 29:
                description = LocalizationManager.Localize("items.mods.chaosdamage");
                return true;
            case 30:
                description = LocalizationManager.Localize("items.mods.souldamage");
                return true;
            case 31:
                description = LocalizationManager.Localize("items.mods.fireresist");
                return true;
            case 32:
                description = LocalizationManager.Localize("items.mods.iceresist");
                return true;
            case 33:
                description = LocalizationManager.Localize("items.mods.poisonresist");
                return true;
            case 34:
                description = LocalizationManager.Localize("items.mods.bloodresist");
                return true;
            case 35:
                description = LocalizationManager.Localize("items.mods.chaosresist");
                return true;
            case 36:
                description = LocalizationManager.Localize("items.mods.soulresist");
                return true;
            case 37:
                description = LocalizationManager.Localize("items.mods.allresist");
                return true;
            case 38:
                // Ids 38 to 45 pass their key through TrainingKey, so their text depends on
                // whether training rules are on.
                description = LocalizationManager.Localize(TrainingKey("items.mods.training.str"));
                return true;
            case 39:
                description = LocalizationManager.Localize(TrainingKey("items.mods.training.dex"));
                return true;
            case 40:
                description = LocalizationManager.Localize(TrainingKey("items.mods.training.int"));
                return true;
            case 41:
                description = LocalizationManager.Localize(TrainingKey("items.mods.training.sta"));
                return true;
            case 42:
                description = LocalizationManager.Localize(TrainingKey("items.mods.training.wis"));
                return true;
            case 43:
                description = LocalizationManager.Localize(TrainingKey("items.mods.training.def"));
                return true;
            case 44:
                description = LocalizationManager.Localize(TrainingKey("items.mods.training.mdef"));
                return true;
            case 45:
                description = LocalizationManager.Localize(TrainingKey("items.mods.training.agi"));
                return true;
            case 46:
                // Ids 46 to 56 use the items.mods.pvp key group.
                description = LocalizationManager.Localize("items.mods.pvp.damage");
                return true;
            case 47:
                description = LocalizationManager.Localize("items.mods.pvp.physicalguard");
                return true;
            case 48:
                description = LocalizationManager.Localize("items.mods.pvp.magicalguard");
                return true;
            case 49:
                description = LocalizationManager.Localize("items.mods.pvp.elementalguard");
                return true;
            case 50:
                description = LocalizationManager.Localize("items.mods.pvp.crit");
                return true;
            case 51:
                description = LocalizationManager.Localize("items.mods.pvp.critguard");
                return true;
            case 52:
                description = LocalizationManager.Localize("items.mods.pvp.execution");
                return true;
            case 53:
                description = LocalizationManager.Localize("items.mods.pvp.carrierhunter");
                return true;
            case 54:
                description = LocalizationManager.Localize("items.mods.pvp.leech");
                return true;
            case 55:
                description = LocalizationManager.Localize("items.mods.pvp.slowresist");
                return true;
            case 56:
                description = LocalizationManager.Localize("items.mods.pvp.controlresist");
                return true;
            case 57:
                // Ids 57 to 66 use the items.mods.boss key group.
                description = LocalizationManager.Localize("items.mods.boss.dohat");
                return true;
            case 58:
                description = LocalizationManager.Localize("items.mods.boss.zhixhe");
                return true;
            case 59:
                description = LocalizationManager.Localize("items.mods.boss.utuxl");
                return true;
            case 60:
                description = LocalizationManager.Localize("items.mods.boss.dalgak");
                return true;
            case 61:
                description = LocalizationManager.Localize("items.mods.boss.tolgith");
                return true;
            case 62:
                description = LocalizationManager.Localize("items.mods.boss.abelot");
                return true;
            case 63:
                description = LocalizationManager.Localize("items.mods.boss.alainon");
                return true;
            case 64:
                description = LocalizationManager.Localize("items.mods.boss.volcano");
                return true;
            case 65:
                description = LocalizationManager.Localize("items.mods.boss.cemetery");
                return true;
            case 66:
                description = LocalizationManager.Localize("items.mods.boss.abyss");
                return true;
            default:
                // An id with no case here has no text, so BuildModDescriptionLines gives no line
                // for it.
                return false;
        }
    }
}
