/*
 * Picks what one Edit-Skills slot shows and turns it into localized text. ForSlot scans the
 * catalog for skills of the slot's class and bar. The first unlocked skill missing from the
 * equipped list gives an Equip hint. Otherwise the lowest unlock level among locked skills gives a
 * next-unlock hint, and if there is none, the bar-full note. Notice runs ForSlot, localizes the
 * key with its English fallback, and fills {0} with the skill name or the level.
 */
using System.Collections.Generic;
using Assets.SimpleLocalization;
using UnityEngine;

/// <summary>
/// What one Edit-Skills slot tells the player — one source for the band hint and the action bar's
/// empty-slot hint. Slots 0-2 are attack skills, 3-5 support skills; a slot shows the bar's next
/// unlock when an unequipped skill is still locked, an Equip hint when one is unlocked but off the
/// bar, and a note once nothing for the bar remains.
/// </summary>
public static class SkillSlotHintText
{
    public const string NextAttackKey = "ui.skill.slot.next.attack";
    public const string NextSupportKey = "ui.skill.slot.next.support";
    public const string EquipKey = "ui.skill.slot.equip";
    public const string BarFullKey = "ui.skill.slot.none";

    public const string NextAttackFallback = "Next attack skill at level {0}.";
    public const string NextSupportFallback = "Next support skill at level {0}.";
    public const string EquipFallback = "Open Skills to equip {0}.";
    public const string BarFullFallback = "No other skills for this bar.";

    /// <summary>
    /// Carries a localization key, its fallback, and at most one argument. SkillId is nonzero only
    /// for Equip hints and Level only for next-unlock hints, which is how Notice picks what to
    /// format.
    /// </summary>
    public readonly struct Hint
    {
        public readonly string Key;
        public readonly string Fallback;
        public readonly int Level;
        public readonly int SkillId;

        internal Hint(string key, string fallback, int level, int skillId)
        {
            Key = key;
            Fallback = fallback;
            Level = level;
            SkillId = skillId;
        }
    }

    public static Hint ForSlot(int slot, PlayerStats.PlayerClass playerClass, int level, int rebirth,
        IList<int> equippedSkillIds)
    {
        // Any slot of 3 or more reads the support bar.
        bool attack = slot < 3;
        SkillBarCategory category = attack ? SkillBarCategory.Main : SkillBarCategory.Secondary;

        // Level below 1 is treated as 1 and negative rebirth as 0, so a level 0 player is checked
        // as level 1.
        SkillUnlockContext context = new SkillUnlockContext(playerClass, level < 1 ? 1 : level,
            rebirth < 0 ? 0 : rebirth);
        int next = 0;
        // Equip hints follow catalog order: the first qualifying skill wins, even if later ones
        // unlocked earlier.
        foreach (SkillBuildEntry skill in SkillBuildCatalog.Skills)
        {
            if (skill.PlayerClass != playerClass || skill.Category != category) continue;
            if (SkillBuildCatalog.IsSkillUnlocked(skill.SkillId, context))
            {
                if (Contains(equippedSkillIds, skill.SkillId)) continue;
                return new Hint(EquipKey, EquipFallback, 0, skill.SkillId);
            }

            // Keeps the lowest unlock level among locked skills; locked skills at 8 then 5 leave
            // next at 5.
            if (next == 0 || skill.UnlockLevel < next) next = skill.UnlockLevel;
        }

        return next > 0
            ? new Hint(attack ? NextAttackKey : NextSupportKey, attack ? NextAttackFallback : NextSupportFallback,
                next, 0)
            : new Hint(BarFullKey, BarFullFallback, 0, 0);
    }

    public static string Notice(int slot, PlayerStats.PlayerClass playerClass, int level, int rebirth,
        IList<int> equippedSkillIds)
    {
        Hint hint = ForSlot(slot, playerClass, level, rebirth, equippedSkillIds);
        string text = ArmoryLocalizationHelper.LocalizeWithFallback(hint.Key, hint.Fallback);
        // The skill name takes precedence over the level; a hint with neither is returned
        // unformatted.
        if (hint.SkillId != 0) return string.Format(text, SkillsScreenText.SkillName(hint.SkillId));
        if (hint.Level != 0) return string.Format(text, hint.Level);
        return text;
    }

    private static bool Contains(IList<int> ids, int skillId)
    {
        // A null equipped list counts as nothing equipped, so every unlocked skill yields an Equip
        // hint.
        if (ids == null) return false;
        for (int i = 0; i < ids.Count; i++) if (ids[i] == skillId) return true;
        return false;
    }
}
