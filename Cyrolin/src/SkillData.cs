/*
 * Serializable data for a skill loadout: six skill ids and three modifier-to-skill bindings, both
 * held in pre-sized arrays. A read-only struct bundles a class, level and rebirth count.
 */
using System;
using Newtonsoft.Json;

[Serializable]
public sealed class SkillBuildData
{
    public int[] SkillIds = new int[6];

    /// <summary>
    /// Starts as three default bindings, each with SkillId 0 and the enum's zero value.
    /// </summary>
    public SkillModifierBinding[] Modifiers = new SkillModifierBinding[3];
}

[Serializable]
public struct SkillModifierBinding
{
    public SkillModifierId ModifierId;

    public int SkillId;

    public SkillModifierBinding(SkillModifierId modifierId, int skillId)
    {
        ModifierId = modifierId;
        SkillId = skillId;
    }
}

public struct SkillUnlockContext
{
    public readonly PlayerStats.PlayerClass PlayerClass;

    public readonly int Level;

    public readonly int Rebirth;

    public SkillUnlockContext(PlayerStats.PlayerClass playerClass, int level, int rebirth)
    {
        PlayerClass = playerClass;
        Level = level;
        Rebirth = rebirth;
    }
}
