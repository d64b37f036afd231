/*
 * Holds the fixed skill and modifier catalog for the four player classes and the rules that decide
 * whether a player's skill-bar build is legal. Lookups scan the two read-only tables. Unlock
 * checks combine class, level and rebirth, and ValidateBuild runs slot checks through
 * ValidateSkill, then modifier bindings through AllowsModifier and PassesTypeRule. Each validator
 * returns the first failing SkillBuildValidationError rather than collecting them all.
 * ValidateCatalog checks a live skill list against the table, and the cooldown, duration and leech
 * helpers turn modifier definitions into numbers, throwing on negative or non-finite input.
 */
using System;
using System.Collections.Generic;

public enum SkillModifierDamageStage { BeforeDifferentialMultiplier = 1, AfterDifferentialBeforeArmor = 2, AfterArmorBeforeMagicResist = 3, AfterMagicResistBeforeMitigation = 4, AfterMitigationBeforeKind = 5, FinalAfterElementalBeforeVariance = 6, AfterVariance = 7 }
/// <summary>
/// Bit n of this mask matches SkillModifierId value n+1 (Area=1 maps to bit 0, Pulse=7 maps to bit
/// 6). AllowsModifier builds the bit from the id by shifting, so both enums must keep the same
/// order.
/// </summary>
[Flags] public enum SkillModifierMask : uint { None = 0, Area = 1, Chain = 2, Lingering = 4, Heavy = 8, Long = 16, Leech = 32, Pulse = 64 }
[Flags] public enum SkillMechanic : uint { None = 0, DirectDamage = 1u << 0, DamageOverTime = 1u << 1, DelayedDamage = 1u << 2, TriggeredDamageOverTime = 1u << 3, Buff = 1u << 4, Debuff = 1u << 5, Trap = 1u << 6, Totem = 1u << 7, Stun = 1u << 8, Silence = 1u << 9, Freeze = 1u << 10, Slow = 1u << 11, Heal = 1u << 12, Revive = 1u << 13, Cleanse = 1u << 14, Taunt = 1u << 15, Grievous = 1u << 16, Immortal = 1u << 17, Hide = 1u << 18, ShieldsUp = 1u << 19, ResourceConversion = 1u << 20, ResourceRestore = 1u << 21, Mark = 1u << 22, Regeneration = 1u << 23, ReactiveDamage = 1u << 24, Invulnerability = 1u << 25 }
public enum SkillBarCategory { Main = 1, Secondary = 2 }
/// <summary>
/// The order here must stay in step with SkillModifierMask, because AllowsModifier computes the
/// mask bit as 1 shifted left by (id - 1). None is 0 and has no definition in Modifiers.
/// </summary>
public enum SkillModifierId { None, Area, Chain, Lingering, Heavy, Long, Leech, Pulse }
/// <summary>
/// Validators return None on success. Any other value names the first rule that failed, in the
/// order each method checks them.
/// </summary>
public enum SkillBuildValidationError { None, InvalidProgress, InvalidSkillCount, InvalidModifierCount, UnknownSkill, WrongClass, SkillLocked, WrongSlot, DuplicateSkill, InvalidBinding, UnknownModifier, ModifierLocked, TargetNotEquipped, DuplicateModifier, DuplicateModifiedSkill, ModifierNotAllowed, CatalogMismatch }
public sealed class SkillBuildRule { public PlayerStats.PlayerClass PlayerClass; public SkillBarCategory Category; public skill.Stype Type; public float DamageMultiplier; public SkillMechanic Mechanics; }

public static class SkillBuildCatalog
{
 /// <summary>
 /// Slot indexes 0 to MAIN_SLOT_COUNT-1 take Main skills and the remaining indexes up to
 /// SKILL_SLOT_COUNT-1 take Secondary skills (see ValidateSkill). A build carries exactly
 /// MODIFIER_SLOT_COUNT modifier bindings.
 /// </summary>
 public const int SKILL_SLOT_COUNT=6, MAIN_SLOT_COUNT=3, MODIFIER_SLOT_COUNT=3, WIZARD_MAX_TARGETS=20, OTHER_MAX_TARGETS=12;
 /// <summary>
 /// GetFinalCooldown clamps every result to at least MIN_FINAL_COOLDOWN_SECONDS. A skill whose base
 /// multiplier is at or above CANNON_MULTIPLIER_THRESHOLD may take only the Long modifier.
 /// </summary>
 public const float MIN_FINAL_COOLDOWN_SECONDS=1f, CANNON_MULTIPLIER_THRESHOLD=2.5f;
 public const bool BALANCE_NUMBERS_LOCKED=false, SAME_MODIFIER_VALUES_IN_PVE_AND_PVP=true, ADDITIONS_DAMAGE_ONLY=true, ADDITIONS_REROLL_CRITICAL=false, ADDITIONS_APPLY_OWN_PVP_MINIMUM=false, CHAIN_REQUIRES_CASTER_RANGE_AND_SIGHT=true, CHAIN_CAN_REPEAT_TARGET=false, PVP_COMPRESSION_PIERCE_MINIMUM_USE_BASE_SKILL=true;
 public const SkillModifierDamageStage DAMAGE_STAGE=SkillModifierDamageStage.FinalAfterElementalBeforeVariance;
 /// <summary>
 /// These effects block the Long modifier in PassesTypeRule, except for skill 62008. They also stop
 /// GetLongDuration from extending a duration.
 /// </summary>
 public const SkillMechanic LONG_FORBIDDEN_EFFECTS=SkillMechanic.Stun|SkillMechanic.Silence|SkillMechanic.Freeze|SkillMechanic.Slow|SkillMechanic.Taunt|SkillMechanic.Grievous|SkillMechanic.Immortal|SkillMechanic.Hide|SkillMechanic.ShieldsUp;
 /// <summary>
 /// Wizard gets WIZARD_MAX_TARGETS and every other class, including unlisted ones, gets
 /// OTHER_MAX_TARGETS.
 /// </summary>
 public static int MaxTargets(PlayerStats.PlayerClass playerClass)=>playerClass==PlayerStats.PlayerClass.Wizard?WIZARD_MAX_TARGETS:OTHER_MAX_TARGETS;
 /// <summary>
 /// Sixty entries, fifteen per class, each with a unique skill id. ValidateCatalog requires the
 /// live list to match this count exactly. The explicit modifier mask is only a first filter, and
 /// AllowsModifier still applies the cannon threshold and PassesTypeRule, so a modifier listed in
 /// the mask can still be refused.
 /// </summary>
 public static readonly IList<SkillBuildEntry> Skills = Array.AsReadOnly(new[]{new SkillBuildEntry(61001,1,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Main,Type=global::skill.Stype.AOE_damage,DamageMultiplier=1.8f,Mechanics=SkillMechanic.DirectDamage},SkillModifierMask.Lingering|SkillModifierMask.Heavy|SkillModifierMask.Leech|SkillModifierMask.Pulse),new SkillBuildEntry(61006,1,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.selfBuff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff},SkillModifierMask.Long),new SkillBuildEntry(61004,10,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_DOT,DamageMultiplier=1.8f,Mechanics=SkillMechanic.DamageOverTime|SkillMechanic.Debuff},SkillModifierMask.Heavy),new SkillBuildEntry(61020,20,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.selfBuff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff},SkillModifierMask.Long),new SkillBuildEntry(61016,30,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=1.8f,Mechanics=SkillMechanic.DirectDamage},SkillModifierMask.Area|SkillModifierMask.Chain|SkillModifierMask.Lingering|SkillModifierMask.Heavy|SkillModifierMask.Leech|SkillModifierMask.Pulse),new SkillBuildEntry(61024,40,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.target_debuff,DamageMultiplier=0,Mechanics=SkillMechanic.Debuff},SkillModifierMask.Long),new SkillBuildEntry(61003,50,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=1.6f,Mechanics=SkillMechanic.DirectDamage|SkillMechanic.Debuff|SkillMechanic.Stun},SkillModifierMask.Lingering|SkillModifierMask.Heavy|SkillModifierMask.Leech),new SkillBuildEntry(61013,60,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.AOE_buff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff},SkillModifierMask.Long),new SkillBuildEntry(61025,70,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=1.9f,Mechanics=SkillMechanic.DirectDamage|SkillMechanic.Debuff},SkillModifierMask.Area|SkillModifierMask.Chain|SkillModifierMask.Lingering|SkillModifierMask.Heavy|SkillModifierMask.Long|SkillModifierMask.Leech),new SkillBuildEntry(61010,80,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=1.6f,Mechanics=SkillMechanic.DirectDamage|SkillMechanic.Debuff|SkillMechanic.Heal},SkillModifierMask.Area|SkillModifierMask.Chain|SkillModifierMask.Heavy|SkillModifierMask.Long),new SkillBuildEntry(61008,90,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Main,Type=global::skill.Stype.AOE_damage,DamageMultiplier=0.6f,Mechanics=SkillMechanic.DirectDamage|SkillMechanic.Taunt},SkillModifierMask.None),new SkillBuildEntry(61026,100,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.target_debuff,DamageMultiplier=0,Mechanics=SkillMechanic.Debuff|SkillMechanic.Slow},SkillModifierMask.None),new SkillBuildEntry(61028,115,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.selfBuff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff},SkillModifierMask.Long),new SkillBuildEntry(61027,130,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=1.6f,Mechanics=SkillMechanic.DirectDamage|SkillMechanic.Debuff|SkillMechanic.Stun|SkillMechanic.Slow},SkillModifierMask.Lingering|SkillModifierMask.Heavy|SkillModifierMask.Leech),new SkillBuildEntry(61029,150,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Warrior,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.selfBuff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff|SkillMechanic.ShieldsUp},SkillModifierMask.None),
new SkillBuildEntry(62006,1,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=1.6f,Mechanics=SkillMechanic.DirectDamage},SkillModifierMask.Area|SkillModifierMask.Chain|SkillModifierMask.Lingering|SkillModifierMask.Heavy|SkillModifierMask.Leech|SkillModifierMask.Pulse),new SkillBuildEntry(62012,1,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.selfBuff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff},SkillModifierMask.Long),new SkillBuildEntry(62002,10,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=1.6f,Mechanics=SkillMechanic.DirectDamage|SkillMechanic.TriggeredDamageOverTime|SkillMechanic.Debuff},SkillModifierMask.Area|SkillModifierMask.Chain|SkillModifierMask.Heavy|SkillModifierMask.Leech),new SkillBuildEntry(62013,20,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.AOE_buff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff},SkillModifierMask.Long),new SkillBuildEntry(62001,30,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=5.5f,Mechanics=SkillMechanic.DirectDamage},SkillModifierMask.None),new SkillBuildEntry(62007,40,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=2,Mechanics=SkillMechanic.DirectDamage|SkillMechanic.Debuff|SkillMechanic.Freeze},SkillModifierMask.Lingering|SkillModifierMask.Heavy|SkillModifierMask.Leech),new SkillBuildEntry(62003,50,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_DOT,DamageMultiplier=3,Mechanics=SkillMechanic.DamageOverTime|SkillMechanic.Debuff},SkillModifierMask.None),new SkillBuildEntry(62008,60,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.selfBuff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff|SkillMechanic.Slow},SkillModifierMask.Long),new SkillBuildEntry(62004,70,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Main,Type=global::skill.Stype.AOE_damage,DamageMultiplier=4.5f,Mechanics=SkillMechanic.DirectDamage|SkillMechanic.Debuff},SkillModifierMask.None),new SkillBuildEntry(62010,80,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=2.2f,Mechanics=SkillMechanic.DirectDamage|SkillMechanic.Debuff|SkillMechanic.Slow},SkillModifierMask.Area|SkillModifierMask.Chain|SkillModifierMask.Lingering|SkillModifierMask.Heavy|SkillModifierMask.Leech),new SkillBuildEntry(62015,90,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.selfBuff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff},SkillModifierMask.Long),new SkillBuildEntry(62005,100,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.trap,DamageMultiplier=1.8f,Mechanics=SkillMechanic.DamageOverTime|SkillMechanic.Trap|SkillMechanic.Debuff},SkillModifierMask.Heavy),new SkillBuildEntry(62011,115,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.target_debuff,DamageMultiplier=0,Mechanics=SkillMechanic.Debuff|SkillMechanic.Heal},SkillModifierMask.Long),new SkillBuildEntry(62009,130,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Main,Type=global::skill.Stype.AOE_damage,DamageMultiplier=4,Mechanics=SkillMechanic.DirectDamage|SkillMechanic.Debuff|SkillMechanic.Freeze|SkillMechanic.Slow},SkillModifierMask.None),new SkillBuildEntry(62014,150,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Wizard,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.selfBuff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff},SkillModifierMask.Long),
new SkillBuildEntry(63004,1,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=1.2f,Mechanics=SkillMechanic.DirectDamage},SkillModifierMask.Area|SkillModifierMask.Chain|SkillModifierMask.Lingering|SkillModifierMask.Heavy|SkillModifierMask.Leech|SkillModifierMask.Pulse),new SkillBuildEntry(63002,1,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.selfBuff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff},SkillModifierMask.Long),new SkillBuildEntry(63001,10,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=1.5f,Mechanics=SkillMechanic.DirectDamage},SkillModifierMask.Area|SkillModifierMask.Chain|SkillModifierMask.Lingering|SkillModifierMask.Heavy|SkillModifierMask.Leech|SkillModifierMask.Pulse),new SkillBuildEntry(63012,20,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.AOE_buff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff},SkillModifierMask.Long),new SkillBuildEntry(63005,30,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=1.5f,Mechanics=SkillMechanic.DirectDamage|SkillMechanic.Debuff|SkillMechanic.Slow},SkillModifierMask.Area|SkillModifierMask.Chain|SkillModifierMask.Lingering|SkillModifierMask.Heavy|SkillModifierMask.Leech),new SkillBuildEntry(63003,40,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Main,Type=global::skill.Stype.AOE_damage,DamageMultiplier=1.6f,Mechanics=SkillMechanic.DirectDamage},SkillModifierMask.Lingering|SkillModifierMask.Heavy|SkillModifierMask.Leech|SkillModifierMask.Pulse),new SkillBuildEntry(63006,50,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_DOT,DamageMultiplier=1.8f,Mechanics=SkillMechanic.DamageOverTime|SkillMechanic.Debuff|SkillMechanic.Grievous},SkillModifierMask.Heavy),new SkillBuildEntry(63008,60,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.trap,DamageMultiplier=1.8f,Mechanics=SkillMechanic.DamageOverTime|SkillMechanic.Trap|SkillMechanic.Debuff},SkillModifierMask.Heavy),new SkillBuildEntry(63011,70,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.target_debuff,DamageMultiplier=0,Mechanics=SkillMechanic.Debuff|SkillMechanic.Mark},SkillModifierMask.Long),new SkillBuildEntry(63015,80,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.selfBuff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff},SkillModifierMask.Long),new SkillBuildEntry(63007,90,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.trap,DamageMultiplier=1.8f,Mechanics=SkillMechanic.DamageOverTime|SkillMechanic.Trap|SkillMechanic.Debuff|SkillMechanic.Slow},SkillModifierMask.Heavy),new SkillBuildEntry(63009,100,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.trap,DamageMultiplier=0,Mechanics=SkillMechanic.Trap|SkillMechanic.Debuff|SkillMechanic.Stun},SkillModifierMask.None),new SkillBuildEntry(63010,115,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Main,Type=global::skill.Stype.trap,DamageMultiplier=1.8f,Mechanics=SkillMechanic.DelayedDamage|SkillMechanic.Trap},SkillModifierMask.Heavy),new SkillBuildEntry(63013,130,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.selfBuff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff|SkillMechanic.Hide},SkillModifierMask.None),new SkillBuildEntry(63014,150,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Hunter,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.selfBuff,DamageMultiplier=0,Mechanics=SkillMechanic.Heal|SkillMechanic.ResourceConversion},SkillModifierMask.None),
new SkillBuildEntry(64006,1,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=1.6f,Mechanics=SkillMechanic.DirectDamage|SkillMechanic.Heal},SkillModifierMask.Area|SkillModifierMask.Chain|SkillModifierMask.Heavy),new SkillBuildEntry(64003,1,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.totem_spawn,DamageMultiplier=0,Mechanics=SkillMechanic.Totem|SkillMechanic.Buff},SkillModifierMask.None),new SkillBuildEntry(64007,10,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Main,Type=global::skill.Stype.selfHeal_over_time,DamageMultiplier=0,Mechanics=SkillMechanic.Heal},SkillModifierMask.None),new SkillBuildEntry(64002,20,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.totem_spawn,DamageMultiplier=0,Mechanics=SkillMechanic.Totem|SkillMechanic.Buff},SkillModifierMask.None),new SkillBuildEntry(64015,30,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Main,Type=global::skill.Stype.AOE_damage,DamageMultiplier=1.8f,Mechanics=SkillMechanic.DirectDamage},SkillModifierMask.Lingering|SkillModifierMask.Heavy|SkillModifierMask.Leech|SkillModifierMask.Pulse),new SkillBuildEntry(64010,40,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.AOE_cleanse,DamageMultiplier=0,Mechanics=SkillMechanic.Cleanse},SkillModifierMask.None),new SkillBuildEntry(64012,50,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Main,Type=global::skill.Stype.target_damage,DamageMultiplier=1.6f,Mechanics=SkillMechanic.DirectDamage|SkillMechanic.Debuff|SkillMechanic.Silence},SkillModifierMask.Lingering|SkillModifierMask.Heavy|SkillModifierMask.Leech),new SkillBuildEntry(64008,60,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Main,Type=global::skill.Stype.totem_spawn,DamageMultiplier=0,Mechanics=SkillMechanic.Totem|SkillMechanic.Heal},SkillModifierMask.None),new SkillBuildEntry(64014,70,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.AOE_debuff,DamageMultiplier=0,Mechanics=SkillMechanic.Debuff},SkillModifierMask.Long),new SkillBuildEntry(64011,80,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.totem_spawn,DamageMultiplier=0,Mechanics=SkillMechanic.Totem|SkillMechanic.ResourceRestore},SkillModifierMask.None),new SkillBuildEntry(64005,90,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Main,Type=global::skill.Stype.AOE_buff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff|SkillMechanic.ReactiveDamage},SkillModifierMask.Long),new SkillBuildEntry(64004,100,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.AOE_buff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff},SkillModifierMask.Long),new SkillBuildEntry(64013,115,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.totem_spawn,DamageMultiplier=0,Mechanics=SkillMechanic.Totem|SkillMechanic.Buff},SkillModifierMask.None),new SkillBuildEntry(64009,130,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Main,Type=global::skill.Stype.AOE_revive,DamageMultiplier=0,Mechanics=SkillMechanic.Revive},SkillModifierMask.None),new SkillBuildEntry(64001,150,new SkillBuildRule{PlayerClass=PlayerStats.PlayerClass.Paladin,Category=SkillBarCategory.Secondary,Type=global::skill.Stype.AOE_buff,DamageMultiplier=0,Mechanics=SkillMechanic.Buff|SkillMechanic.Immortal},SkillModifierMask.None)});
 /// <summary>
 /// Seven definitions, one for each SkillModifierId except None, so TryGetModifier(None) fails.
 /// GetLongDuration and CalculateLeechHeal rely on the Long and Leech entries being here.
 /// </summary>
 public static readonly IList<SkillModifierDefinition> Modifiers = Array.AsReadOnly(new[]{new SkillModifierDefinition(SkillModifierId.Area,20,.55f,1.3f),new SkillModifierDefinition(SkillModifierId.Chain,40,.8f,1.25f),new SkillModifierDefinition(SkillModifierId.Lingering,50,.75f,1),new SkillModifierDefinition(SkillModifierId.Heavy,10,1.3f,1.6f),new SkillModifierDefinition(SkillModifierId.Long,30,1,1.5f),new SkillModifierDefinition(SkillModifierId.Leech,60,.8f,1),new SkillModifierDefinition(SkillModifierId.Pulse,70,.75f,.8f)});
 /// <summary>
 /// Linear scan that returns the first entry with the id. On a miss the out value is null and the
 /// result is false.
 /// </summary>
 public static bool TryGetSkill(int skillId,out SkillBuildEntry entry){foreach(var x in Skills) if(x.SkillId==skillId){entry=x;return true;}entry=null;return false;}
 /// <summary>
 /// Linear scan by id. None and any undefined cast value find nothing, so the out value is null and
 /// the result is false.
 /// </summary>
 public static bool TryGetModifier(SkillModifierId id,out SkillModifierDefinition definition){foreach(var x in Modifiers)if(x.Id==id){definition=x;return true;}definition=null;return false;}
 /// <summary>
 /// An invalid context, an unknown id or a skill of another class is locked. Otherwise any rebirth
 /// above zero unlocks the skill regardless of level, and with no rebirth the level must reach the
 /// entry's UnlockLevel.
 /// </summary>
 public static bool IsSkillUnlocked(int skillId,SkillUnlockContext context) {return IsValidProgress(context)&&TryGetSkill(skillId,out var e)&&e.PlayerClass==context.PlayerClass&&(context.Rebirth>0||context.Level>=e.UnlockLevel);}
 /// <summary>
 /// Works like IsSkillUnlocked but has no class check, because modifiers are shared across classes.
 /// </summary>
 public static bool IsModifierUnlocked(SkillModifierId id,SkillUnlockContext context) {return IsValidProgress(context)&&TryGetModifier(id,out var m)&&(context.Rebirth>0||context.Level>=m.UnlockLevel);}
 /// <summary>
 /// Checks one skill in one slot only. Duplicates and modifier bindings are checked solely by
 /// ValidateBuild.
 /// </summary>
 public static bool CanEquipSkill(int skillId,int slot,SkillUnlockContext context) {return ValidateSkill(skillId,slot,context)==SkillBuildValidationError.None;}
 /// <summary>
 /// A modifier is allowed only if both ids exist, the skill's explicit mask lists it, the cannon
 /// threshold does not block it and the type rule passes. Unlock state is not checked here.
 /// </summary>
 public static bool AllowsModifier(int skillId,SkillModifierId id)
 {
  // Rejecting unknown ids first also keeps None (value 0) away from the shift below, where it
  // would give a shift count of -1.
  if(!TryGetSkill(skillId,out var e)||!TryGetModifier(id,out _)) return false;
  // Example: Leech is 6, so the bit is 1u<<5 = 32, which is SkillModifierMask.Leech.
  var bit=1u<<((int)id-1);
  if((e.ExplicitModifiers&(SkillModifierMask)bit)==0) return false;
  // Example: 62001 has multiplier 5.5, which is at least 2.5, so every modifier except Long is
  // refused even before the type rule runs.
  if(id!=SkillModifierId.Long&&e.BaseDamageMultiplier>=CANNON_MULTIPLIER_THRESHOLD) return false;
  return PassesTypeRule(e,id);
 }
 static bool PassesTypeRule(SkillBuildEntry e,SkillModifierId id)
 {
  // The variable aoe is true for either target_damage or AOE_damage types. The variable damaging
  // is true when any of the direct, over-time or delayed damage bits is set.
  var m=e.Mechanics;
  bool aoe=e.Type==skill.Stype.target_damage||e.Type==skill.Stype.AOE_damage;
  bool damaging=m.HasFlag(SkillMechanic.DirectDamage)||m.HasFlag(SkillMechanic.DamageOverTime)||m.HasFlag(SkillMechanic.DelayedDamage);
  switch(id)
  {
   // Area and Chain need the single-target damage type and no hard control (stun, silence, freeze
   // or taunt). AOE_damage skills therefore never take them, even if their mask lists them.
   case SkillModifierId.Area: case SkillModifierId.Chain: return e.Type==skill.Stype.target_damage&&!m.HasFlag(SkillMechanic.Stun)&&!m.HasFlag(SkillMechanic.Silence)&&!m.HasFlag(SkillMechanic.Freeze)&&!m.HasFlag(SkillMechanic.Taunt);
   // Lingering needs a damage type with a multiplier of at least 1 and excludes over-time,
   // triggered over-time, trap, heal and taunt skills. Example: 61008 is AOE_damage at 0.6 and
   // fails on the multiplier.
   case SkillModifierId.Lingering: return aoe&&e.BaseDamageMultiplier>=1&&!m.HasFlag(SkillMechanic.DamageOverTime)&&!m.HasFlag(SkillMechanic.TriggeredDamageOverTime)&&!m.HasFlag(SkillMechanic.Trap)&&!m.HasFlag(SkillMechanic.Heal)&&!m.HasFlag(SkillMechanic.Taunt);
   // Heavy needs a damage mechanic and a base multiplier between 1 and 2.2 inclusive. Example:
   // 62010 at 2.2 passes, while a 2.5-or-higher skill is already stopped by the cannon check.
   case SkillModifierId.Heavy: return damaging&&e.BaseDamageMultiplier>=1&&e.BaseDamageMultiplier<=2.2f;
   // Long needs a Buff or Debuff bit and excludes trap, totem, immortal, hide and shields-up
   // skills as well as three skills by id. Any LONG_FORBIDDEN_EFFECTS bit also blocks it, except
   // for 62008, whose Slow bit would otherwise block it.
   case SkillModifierId.Long: return (m&(SkillMechanic.Buff|SkillMechanic.Debuff))!=0&&!m.HasFlag(SkillMechanic.Trap)&&!m.HasFlag(SkillMechanic.Totem)&&!m.HasFlag(SkillMechanic.Immortal)&&!m.HasFlag(SkillMechanic.Hide)&&!m.HasFlag(SkillMechanic.ShieldsUp)&&e.SkillId!=63014&&e.SkillId!=64001&&e.SkillId!=63013&&((m&LONG_FORBIDDEN_EFFECTS)==0||e.SkillId==62008);
   // Leech applies only to damage-type skills without over-time, trap, totem or heal bits, and
   // three skills are excluded by id.
   case SkillModifierId.Leech: return aoe&&!m.HasFlag(SkillMechanic.DamageOverTime)&&!m.HasFlag(SkillMechanic.Trap)&&!m.HasFlag(SkillMechanic.Totem)&&!m.HasFlag(SkillMechanic.Heal)&&e.SkillId!=64006&&e.SkillId!=61010&&e.SkillId!=62011;
   // Pulse needs a damage mechanic and none of the listed utility, control or support bits. In
   // practice this limits it to plain damage skills such as 61016 or 63004.
   case SkillModifierId.Pulse: return damaging&&!m.HasFlag(SkillMechanic.Trap)&&!m.HasFlag(SkillMechanic.Totem)&&!m.HasFlag(SkillMechanic.Buff)&&!m.HasFlag(SkillMechanic.Debuff)&&!m.HasFlag(SkillMechanic.Stun)&&!m.HasFlag(SkillMechanic.Silence)&&!m.HasFlag(SkillMechanic.Freeze)&&!m.HasFlag(SkillMechanic.Slow)&&!m.HasFlag(SkillMechanic.Heal)&&!m.HasFlag(SkillMechanic.Revive)&&!m.HasFlag(SkillMechanic.Cleanse)&&!m.HasFlag(SkillMechanic.Taunt)&&!m.HasFlag(SkillMechanic.Grievous)&&!m.HasFlag(SkillMechanic.Mark);
  }
  // Any id not handled by the switch is refused.
  return false;
 }
 /// <summary>
 /// Checks run in a fixed order: context, array shapes, every skill slot, then every modifier
 /// binding. The first failure is returned, so a build with several problems reports only the
 /// earliest one.
 /// </summary>
 public static SkillBuildValidationError ValidateBuild(SkillBuildData build,SkillUnlockContext context)
 {
  // A bad context fails here even for an empty build.
  if(!IsValidProgress(context))return SkillBuildValidationError.InvalidProgress;
  // The skill array must have exactly SKILL_SLOT_COUNT entries, where 0 marks an empty slot.
  if(build==null||build.SkillIds==null||build.SkillIds.Length!=SKILL_SLOT_COUNT)return SkillBuildValidationError.InvalidSkillCount;
  if(build.Modifiers==null||build.Modifiers.Length!=MODIFIER_SLOT_COUNT)return SkillBuildValidationError.InvalidModifierCount;
  // Collects the equipped skill ids so the binding loop can check that each modifier targets a
  // skill actually on the bar.
  var skills=new HashSet<int>();
  for(int slot=0;slot<SKILL_SLOT_COUNT;slot++)
  {
   // Id 0 is an empty slot and is skipped. A negative or other unknown id reaches ValidateSkill
   // and yields UnknownSkill.
   int id=build.SkillIds[slot]; if(id==0)continue;
   // Slot-specific checks run before the duplicate check, so a repeated skill in a wrong slot
   // reports WrongSlot rather than DuplicateSkill.
   var e=ValidateSkill(id,slot,context); if(e!=SkillBuildValidationError.None)return e;
   if(!skills.Add(id))return SkillBuildValidationError.DuplicateSkill;
  }
  var mods=new HashSet<SkillModifierId>(); var targets=new HashSet<int>();
  foreach(var b in build.Modifiers)
  {
   // A binding with both parts empty is an unused modifier slot.
   if(b.ModifierId==SkillModifierId.None&&b.SkillId==0)continue;
   // A half-filled binding, with a modifier but no skill or a skill id of 0 or less, is malformed.
   if(b.ModifierId==SkillModifierId.None||b.SkillId<=0)return SkillBuildValidationError.InvalidBinding;
   if(!TryGetModifier(b.ModifierId,out _))return SkillBuildValidationError.UnknownModifier;
   // Unlocking uses level and rebirth like skills do. Example: with no rebirth at level 45, Chain
   // (unlocks at 40) passes and Lingering (unlocks at 50) fails.
   if(!IsModifierUnlocked(b.ModifierId,context))return SkillBuildValidationError.ModifierLocked;
   if(!skills.Contains(b.SkillId))return SkillBuildValidationError.TargetNotEquipped;
   // Each modifier may appear once per build, and each equipped skill may carry at most one
   // modifier. Up to three skills can be modified.
   if(!mods.Add(b.ModifierId))return SkillBuildValidationError.DuplicateModifier;
   if(!targets.Add(b.SkillId))return SkillBuildValidationError.DuplicateModifiedSkill;
   // Legality is checked last, so an equipped but unsuitable target reports ModifierNotAllowed
   // only after the locking and duplicate checks pass.
   if(!AllowsModifier(b.SkillId,b.ModifierId))return SkillBuildValidationError.ModifierNotAllowed;
  }
  return SkillBuildValidationError.None;
 }
 /// <summary>
 /// Passes only if the list is a one-to-one match for Skills. The count must be equal, ids must be
 /// unique and each id must exist in the table, so every table entry is covered exactly once.
 /// </summary>
 public static SkillBuildValidationError ValidateCatalog(IList<skill> source)
 {
  if(source==null||source.Count!=Skills.Count)return SkillBuildValidationError.CatalogMismatch;
  var ids=new HashSet<int>();
  foreach(var s in source)
  {
   // Each live skill must have action 0 and the same class and type as its table entry.
   if(s==null||!ids.Add(s.SkillID)||!TryGetSkill(s.SkillID,out var e)||s.action!=0||s.classRequired!=e.PlayerClass||s.type!=e.Type)return SkillBuildValidationError.CatalogMismatch;
   // Damaging entries must have a first multiplier exactly equal to the table's float. Entries
   // with multiplier 0 skip this check.
   if(e.BaseDamageMultiplier>0&&(s.multipliers==null||s.multipliers.Length==0||s.multipliers[0]!=e.BaseDamageMultiplier))return SkillBuildValidationError.CatalogMismatch;
  }
  return SkillBuildValidationError.None;
 }
 /// <summary>
 /// Result = max(1, base × modifier cooldown factor × (1 − min(100, reduction)/100) / 1.2).
 /// Example: base 10, reduction 20 and no modifier give 10 × 1 × 0.8 / 1.2 ≈ 6.67. A reduction of
 /// 100 or more gives 0, which is clamped to 1.
 /// </summary>
 public static float GetFinalCooldown(float baseCooldown,float cooldownReductionPercent,SkillModifierId id)
 {
  RequireNonnegativeFinite(baseCooldown);RequireNonnegativeFinite(cooldownReductionPercent);
  // None is accepted and uses factor 1. Any other id missing from Modifiers is rejected instead of
  // silently using factor 1.
  if(id!=SkillModifierId.None&&!TryGetModifier(id,out _))throw new ArgumentOutOfRangeException(nameof(id));
  float factor=TryGetModifier(id,out var m)?m.CooldownFactor:1;
  return Math.Max(MIN_FINAL_COOLDOWN_SECONDS,baseCooldown*factor*(1-Math.Min(100,cooldownReductionPercent)/100)/1.2f);
 }
 /// <summary>
 /// Returns baseSeconds unchanged unless the effect has Buff or Debuff and no forbidden bit.
 /// Otherwise the bonus is base × (DurationFactor − 1), capped at DurationBonusCapSeconds and added
 /// to the base.
 /// </summary>
 public static float GetLongDuration(float baseSeconds,SkillMechanic affectedEffect)
 {
  RequireNonnegativeFinite(baseSeconds);
  if((affectedEffect&(SkillMechanic.Buff|SkillMechanic.Debuff))==0||(affectedEffect&LONG_FORBIDDEN_EFFECTS)!=0)return baseSeconds;
  // Modifiers always contains a Long entry, so the result of the lookup is not checked.
  TryGetModifier(SkillModifierId.Long,out var mod);
  return baseSeconds+Math.Min(baseSeconds*(mod.DurationFactor-1),mod.DurationBonusCapSeconds);
 }
 /// <summary>
 /// Heal = min(removed HP × HealFractionOfRemovedHp × existing healing multiplier, caster max HP ×
 /// HealMaxHealthCap). A multiplier of 0 gives no healing, and the max-HP cap bounds the heal from
 /// large hits.
 /// </summary>
 public static float CalculateLeechHeal(float actualHpRemoved,float casterMaxHp,float existingHealingMultiplier)
 {
  RequireNonnegativeFinite(actualHpRemoved);RequireNonnegativeFinite(casterMaxHp);RequireNonnegativeFinite(existingHealingMultiplier);
  // Modifiers always contains a Leech entry, so the result of the lookup is not checked.
  TryGetModifier(SkillModifierId.Leech,out var mod);
  return Math.Min(actualHpRemoved*mod.HealFractionOfRemovedHp*existingHealingMultiplier,casterMaxHp*mod.HealMaxHealthCap);
 }
 /// <summary>
 /// A context is valid only at level 1 or above, with a rebirth count of 0 or more and one of the
 /// four catalog classes. Every unlock and validation entry point checks this first.
 /// </summary>
 static bool IsValidProgress(SkillUnlockContext c) {return c.Level>=1&&c.Rebirth>=0&&(c.PlayerClass==PlayerStats.PlayerClass.Warrior||c.PlayerClass==PlayerStats.PlayerClass.Wizard||c.PlayerClass==PlayerStats.PlayerClass.Hunter||c.PlayerClass==PlayerStats.PlayerClass.Paladin);}
 /// <summary>
 /// Checks run in the order progress, existence, class, unlock, slot. Example: Warrior 61006
 /// (Secondary) placed in slot 1 of a valid level-1 Warrior build passes the first four checks and
 /// fails with WrongSlot.
 /// </summary>
 static SkillBuildValidationError ValidateSkill(int skillId,int slot,SkillUnlockContext context)
 {
  if(!IsValidProgress(context))return SkillBuildValidationError.InvalidProgress;
  if(!TryGetSkill(skillId,out var e))return SkillBuildValidationError.UnknownSkill;
  if(e.PlayerClass!=context.PlayerClass)return SkillBuildValidationError.WrongClass;
  // Class and progress are already checked above, so SkillLocked here comes only from the level
  // and rebirth condition.
  if(!IsSkillUnlocked(skillId,context))return SkillBuildValidationError.SkillLocked;
  // Slot 0 to 2 must hold Main skills and slot 3 to 5 Secondary ones. A slot outside 0 to 5 is
  // WrongSlot too.
  if(slot<0||slot>=SKILL_SLOT_COUNT||e.Category!=(slot<MAIN_SLOT_COUNT?SkillBarCategory.Main:SkillBarCategory.Secondary))return SkillBuildValidationError.WrongSlot;
  return SkillBuildValidationError.None;
 }
 /// <summary>
 /// Rejects NaN, both infinities and negatives. The exception's parameter name is always "value",
 /// not the caller's argument name.
 /// </summary>
 static void RequireNonnegativeFinite(float value){if(float.IsNaN(value)||float.IsInfinity(value)||value<0)throw new ArgumentOutOfRangeException(nameof(value));}
}
