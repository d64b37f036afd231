using System;
using Mirror;

/// <summary>
/// Player-authored modifier built over a used skill's mechanics.
/// </summary>
public sealed class SkillModifierDefinition
{
    public const int CHAIN_TARGETS = 3;

    public SkillModifierId Id { get; private set; }
    public int UnlockLevel { get; private set; }

    public float DamageFactor { get; private set; }
    public float CooldownFactor { get; private set; }

    /// <summary>
    /// Lingering adds 40% of the hit over 4 seconds, so a 200 hit adds 80 more, 20 per second.
    /// </summary>
    public float DotFractionOfHit => Id == SkillModifierId.Lingering ? 0.4f : 0f;
    public float DotSeconds => Id == SkillModifierId.Lingering ? 4f : 0f;
    public bool DotRefreshReplaces => Id == SkillModifierId.Lingering;

    // The duration extension is derived from the base duration, but the
    // cap remains a hard ceiling.
    public float DurationFactor => Id == SkillModifierId.Long ? 1.5f : 1f;
    /// <summary>
    /// On a 4 s base, 1.5 gives 6 s, a 2 s bonus. On a 10 s base, 1.5 would add 5 s, so the 3 s cap
    /// limits it to 13 s.
    /// </summary>
    public float DurationBonusCapSeconds => Id == SkillModifierId.Long ? 3f : 0f;

    /// <summary>
    /// Leech returns 10% of the HP removed, capped at 4% of max health. Removing 500 HP gives 50,
    /// but with 1000 max health the heal stops at 40.
    /// </summary>
    public float HealFractionOfRemovedHp => Id == SkillModifierId.Leech ? 0.1f : 0f;
    public float HealMaxHealthCap => Id == SkillModifierId.Leech ? 0.04f : 0f;

    public bool AreaAroundCaster => Id == SkillModifierId.Area;
    public bool HealUsesExistingPvpHealingMultiplier => Id == SkillModifierId.Leech;
    public bool HealFirstTargetOnly => Id == SkillModifierId.Leech;

    /// <summary>Hard reuse of the existing AOE cap; Chain narrows it to 3.</summary>
    public int TargetCap(PlayerStats.PlayerClass playerClass)
    {
        // Chain returns 3, or the class cap where that is lower. Every other modifier uses the
        // class's cap.
        return Id == SkillModifierId.Chain ? Math.Min(CHAIN_TARGETS, SkillBuildCatalog.MaxTargets(playerClass)) : SkillBuildCatalog.MaxTargets(playerClass);
    }

    internal SkillModifierDefinition(SkillModifierId id, int unlockLevel,
        float damageFactor, float cooldownFactor)
    {
        Id = id; UnlockLevel = unlockLevel;
        DamageFactor = damageFactor; CooldownFactor = cooldownFactor;
    }

    /// <summary>Chain's descending damage by selected target order.</summary>
    public float TargetDamageFactor(int targetIndex)
    {
        // A negative index, and for Chain any index from CHAIN_TARGETS on, yields 0 so extra
        // targets take no damage. Other modifiers give every target the same DamageFactor.
        if (targetIndex < 0 || (Id == SkillModifierId.Chain && targetIndex >= CHAIN_TARGETS)) return 0f;
        if (Id != SkillModifierId.Chain) return DamageFactor;
        // Chain falls off by selection order. On a 100-damage hit the three targets take 80, 50
        // and 30, 160 in total.
        return targetIndex == 0 ? 0.80f : (targetIndex == 1 ? 0.50f : 0.30f);
    }
}

/// <summary>Single immutable row: skill identity, level lock, mechanics, and restrictions.</summary>
public sealed class SkillBuildEntry
{
    public int SkillId { get; private set; }
    public int UnlockLevel { get; private set; }
    public PlayerStats.PlayerClass PlayerClass { get; private set; }
    public SkillBarCategory Category { get; private set; }
    public skill.Stype Type { get; private set; }
    public float BaseDamageMultiplier { get; private set; }
    public SkillMechanic Mechanics { get; private set; }
    public SkillModifierMask ExplicitModifiers { get; private set; }

    internal SkillBuildEntry(int skillId, int unlockLevel, SkillBuildRule rule, SkillModifierMask allowed)
    {
        SkillId = skillId; UnlockLevel = unlockLevel; PlayerClass = rule.PlayerClass;
        Category = rule.Category; Type = rule.Type; BaseDamageMultiplier = rule.DamageMultiplier;
        Mechanics = rule.Mechanics; ExplicitModifiers = allowed;
    }
}
