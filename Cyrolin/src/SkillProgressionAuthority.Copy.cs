/*
 * These are plain data types for skill builds. SkillBuildEntry takes a skill id, an unlock level
 * and an explicit modifier mask, and copies the rest from a SkillBuildRule.
 * SkillModifierDefinition holds one modifier's tuning. SkillBuildData is a build of six skill
 * slots and three modifier bindings. SkillUnlockContext carries class, level and rebirth count.
 */
using System;
using System.Collections.Generic;

public sealed class SkillBuildEntry { public int SkillId; public int UnlockLevel; public PlayerStats.PlayerClass PlayerClass; public SkillBarCategory Category; public skill.Stype Type; public float BaseDamageMultiplier; public SkillMechanic Mechanics; public SkillModifierMask ExplicitModifiers; public SkillBuildEntry(int id,int level,SkillBuildRule rule,SkillModifierMask mask){SkillId=id;UnlockLevel=level;PlayerClass=rule.PlayerClass;Category=rule.Category;Type=rule.Type;BaseDamageMultiplier=rule.DamageMultiplier;Mechanics=rule.Mechanics;ExplicitModifiers=mask;}}
/// <summary>
/// The constructor sets only id, unlock level, duration factor and magnitude factor. Every other
/// factor starts at 1f, the additive bonus and cap seconds start at 0, and HealMaxHealthCap starts
/// at .25f.
/// </summary>
public sealed class SkillModifierDefinition { public SkillModifierId Id; public int UnlockLevel; public float DurationFactor=1f,DerivedDurationFactor=1f,CooldownFactor=1f,HealFractionOfRemovedHp=1f,DurationBonusCapSeconds; public float MagnitudeFactor=1f,PercentageMagnitudeFactor=1f,BaseDamageMultiplierAdditive,HealMaxHealthCap=.25f; public SkillModifierId CompatibilityDiscriminant=SkillModifierId.None; public SkillMechanic Mechanics; public SkillModifierDamageStage Stage=SkillModifierDamageStage.FinalAfterElementalBeforeVariance; public bool Additive,NumericLeech,Coordinates,ChainReacquire,AreaSmall,AreaMedium,AreaLarge,LingeringLarge,ChainFarEffectCap,UsesDirectDamageAmount,UsesBaseDamageMultiplier,ConditionalChainHeavy,Derivesfrom,ShortTargetFieldCompatibility; public SkillModifierDefinition(SkillModifierId i,int l,float d,float m){Id=i;UnlockLevel=l;DurationFactor=d;MagnitudeFactor=m;}}
/// <summary>
/// A new build holds six skill ids of 0 and three bindings, each with SkillId 0 and ModifierId at
/// its enum default.
/// </summary>
public sealed class SkillBuildData { public int[] SkillIds=new int[6]; public SkillModifierBinding[] Modifiers=new[]{new SkillModifierBinding(),new SkillModifierBinding(),new SkillModifierBinding()}; }
public struct SkillModifierBinding { public SkillModifierId ModifierId; public int SkillId; }
public struct SkillUnlockContext { public PlayerStats.PlayerClass PlayerClass; public int Level,Rebirth; }
