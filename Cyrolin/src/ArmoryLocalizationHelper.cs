/*
 * Supplies the Armory's player-facing strings. Each one is looked up through LocalizationManager
 * and falls back to built-in English text when the key is missing or the lookup throws. Refusal
 * reasons are mapped to shared messages, requirement badges are built from format strings, and
 * ShowWarning sends any non-blank message to the notification handler as either a warning or an
 * info line.
 */
using Assets.SimpleLocalization;
using Mirror;
using System;
using UnityEngine;

public static class ArmoryLocalizationHelper
{
    /// <summary>
    /// Any exception from the lookup is swallowed, so callers always get either the translation or
    /// the fallback, never an exception.
    /// </summary>
    public static string LocalizeWithFallback(this string key, string fallback)
    {
        try
        {
            if (LocalizationManager.TryLocalize(key, out var localized))
            {
                return localized;
            }
            return fallback;
        }
        catch (System.Exception)
        {
            return fallback;
        }
    }

    public static string GetBankVipRequiredMessage()
    {
        return LocalizeWithFallback(
            "ui.armory.bank.vip.required",
            "Some items are in the bank. Platinum VIP required for remote equip.");
    }

    public static string GetCombatRestrictionMessage()
    {
        return LocalizeWithFallback(
            "ui.armory.equip.restricted.combat",
            "Cannot equip loadout while in combat.");
    }

    public static string GetDeathRestrictionMessage()
    {
        return LocalizeWithFallback(
            "ui.armory.equip.restricted.death",
            "Cannot equip loadout while dead.");
    }

    public static string GetTradingRestrictionMessage()
    {
        return LocalizeWithFallback(
            "ui.armory.equip.restricted.trading",
            "Cannot equip loadout while trading.");
    }

    public static string GetPkRestrictionMessage()
    {
        return LocalizeWithFallback(
            "ui.armory.equip.restricted.pk",
            "Cannot equip loadout while flagged for PK.");
    }

    public static string GetLevelRestrictionMessage()
    {
        return LocalizeWithFallback(
            "ui.armory.equip.restricted.level",
            "Some items in this loadout require a higher level or rebirth count.");
    }

    public static string GetServerRestrictionMessage()
    {
        return LocalizeWithFallback(
            "ui.armory.equip.restricted.server",
            "Cannot equip loadout right now.");
    }

    public static string GetSetRefusalMessage(string reason)
    {
        // Several reason codes share one message, for example "saving", "loading" and "pending"
        // all give the wait-and-retry text.
        switch (reason)
        {
            case "restricted":
                return LocalizeWithFallback(
                    "ui.armory.set.refused.restricted",
                    "Cannot change a saved set in combat or while busy.");
            case "saving":
            case "loading":
            case "pending":
                return LocalizeWithFallback(
                    "ui.armory.set.refused.pending",
                    "Wait for the last save to finish and try again.");
            case "stale_revision":
                return LocalizeWithFallback(
                    "ui.armory.set.refused.stale",
                    "Your skills changed. Reopen the Armory and try again.");
            case "unavailable":
            case "catalog_unavailable":
                return LocalizeWithFallback(
                    "ui.armory.set.refused.unavailable",
                    "The server is not ready. Try again in a moment.");
        }

        // An unknown reason gives null, which ShowWarning ignores because it drops blank messages.
        return null;
    }

    public static string GetWrongClassMessage()
    {
        return LocalizeWithFallback(
            "ui.armory.equip.wrongclass",
            "This set does not match your class.");
    }

    public static string GetLevelRequirementBadge(int level)
    {
        // The format is applied directly, for example level 12 becomes "LVL 12" with the fallback
        // format.
        return string.Format(LocalizeWithFallback("ui.armory.badge.level", "LVL {0}"), level);
    }

    public static string GetRebirthRequirementBadge(int requiredRebirths)
    {
        // Translations may lack the "{0}" placeholder. When they do, the code below swaps in the
        // count instead of formatting.
        string fmt = LocalizeWithFallback("ui.armory.badge.rebirth", "REBIRTH {0}");
        if (fmt.Contains("{0}"))
        {
            return string.Format(fmt, requiredRebirths);
        }

        // If the text ends in a space and a number, that number is replaced. For example, "REBIRTH
        // 3" with 5 required gives "REBIRTH 5".
        int lastSpace = fmt.LastIndexOf(' ');
        if (lastSpace > 0 && int.TryParse(fmt.Substring(lastSpace + 1), out _))
        {
            return fmt.Substring(0, lastSpace + 1) + requiredRebirths;
        }

        // Used when the translation has neither a placeholder nor a trailing number to replace.
        return "REBIRTH " + requiredRebirths;
    }

    public static void ShowWarning(ObjectHelper objectHelper, string message, bool isError = false)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        if (objectHelper != null && objectHelper.NotificationHandler != null)
        {
            // Errors go through UpdateLocalizedWarnings as a delegate that returns the
            // already-localized text; other messages go through UpdateInfo as plain text.
            if (isError)
            {
                objectHelper.NotificationHandler.UpdateLocalizedWarnings(delegate { return message; });
            }
            else
            {
                objectHelper.NotificationHandler.UpdateInfo(message);
            }

            return;
        }

    }
}
