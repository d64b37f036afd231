using System;
using System.Collections.Generic;

// Client-side mob-cue -> animator-clip table, shared by EnemyAnimator
// (bare-clip cues) and MonsterAttackFx (effect + clip cues). Keyed (mobId,
// cue) -- bare cueIds are shared between mob families, so a cueId-keyed
// table is wrong.
public static class BossSkillClips
{
    /// <summary>
    /// Mob ids form the first half of every key, because one cue string can map to different clips
    /// per mob. For example, boss_weakplayers is Attack2 on DOHAT but Skill1 on ZHIXHE.
    /// </summary>
    public const int ABELOT  = 57;
    public const int ALAINON = 58;
    public const int DALGAK  = 99;
    public const int TOLGITH = 100;
    public const int DOHAT   = 101;
    public const int ZHIXHE  = 102;
    public const int UTUXL   = 103;

    /// <summary>
    /// The collection initializer calls Add, so a duplicate (mobId, cue) pair throws when the class
    /// first initializes and breaks every lookup.
    /// </summary>
    public static readonly Dictionary<(int mobId, string cue), EnemyAnimator.AnimationType> Table =
        new Dictionary<(int, string), EnemyAnimator.AnimationType>
    {
        // fireball casters -- Skill1 cast, Skill2 reflect/absorb
        { (ABELOT,  "boss_fireball"),   EnemyAnimator.AnimationType.Skill1 },
        { (ABELOT,  "boss_reflect"),    EnemyAnimator.AnimationType.Skill2 },
        { (ABELOT,  "boss_absorb"),     EnemyAnimator.AnimationType.Skill2 },
        { (DALGAK,  "boss_fireball"),   EnemyAnimator.AnimationType.Skill1 },
        { (DALGAK,  "boss_reflect"),    EnemyAnimator.AnimationType.Skill2 },
        { (DALGAK,  "boss_absorb"),     EnemyAnimator.AnimationType.Skill2 },

        // multi-axe swing + mass-confusion spell
        { (ALAINON, "boss_multi_axe"),  EnemyAnimator.AnimationType.Skill1 },
        { (ALAINON, "boss_mass_conf"),  EnemyAnimator.AnimationType.Skill2 },
        { (TOLGITH, "boss_multi_axe"),  EnemyAnimator.AnimationType.Skill1 },
        { (TOLGITH, "boss_mass_conf"),  EnemyAnimator.AnimationType.Skill2 },

        { (DOHAT, "boss_buff_enemies"),      EnemyAnimator.AnimationType.Summon },
        { (DOHAT, "boss_fail_buff_enemies"), EnemyAnimator.AnimationType.Summon },
        { (DOHAT, "boss_enraged"),           EnemyAnimator.AnimationType.Enrage },
        { (DOHAT, "boss_weakplayers"),       EnemyAnimator.AnimationType.Attack2 },

        { (ZHIXHE, "boss_weakplayers"),      EnemyAnimator.AnimationType.Skill1 },
        { (ZHIXHE, "boss_mass_conf"),        EnemyAnimator.AnimationType.Skill1 },
        { (ZHIXHE, "boss_buff_enemies"),     EnemyAnimator.AnimationType.Skill2 },
        { (ZHIXHE, "boss_fail_buff_enemies"),EnemyAnimator.AnimationType.Skill2 },
        { (ZHIXHE, "boss_multi_tdamage_poison"), EnemyAnimator.AnimationType.Attack2 },

        { (UTUXL, "boss_mass_conf"),         EnemyAnimator.AnimationType.Skill1 },
        { (UTUXL, "boss_weakplayers"),       EnemyAnimator.AnimationType.Skill1 },
        { (UTUXL, "boss_buff_enemies"),      EnemyAnimator.AnimationType.Skill2 },
        { (UTUXL, "boss_fail_buff_enemies"), EnemyAnimator.AnimationType.Skill2 },
        { (UTUXL, "boss_enraged"),           EnemyAnimator.AnimationType.Skill2 },
    };

    // Fx overlays keyed by the same (mobId, cue).
    public static readonly Dictionary<(int mobId, string cue), MonsterAttackFx> Effects =
        new Dictionary<(int, string), MonsterAttackFx>();

    public static bool TryGetEffects(int mobId, string cue, out MonsterAttackFx fx)
    {
        // Assigned first so the out value is defined when a null cue returns false without any
        // lookup.
        fx = null;
        return cue != null && Effects.TryGetValue((mobId, cue), out fx);
    }

    public static bool TryGet(int mobId, string cue, out EnemyAnimator.AnimationType clip)
    {
        // Idle is only a placeholder for the false case; callers must check the return value, not
        // the clip.
        clip = EnemyAnimator.AnimationType.Idle;
        return cue != null && Table.TryGetValue((mobId, cue), out clip);
    }

    // Choose the clip to play for a cueId: prefer the cue's own clip when the
    // mob actually has one, else fall back to Attack2. Returns null when the
    // mob has neither, so the caller can keep its current pose instead of
    // force-playing a clip that isn't there.
    public static EnemyAnimator.AnimationType? Resolve(EnemyAnimator.AnimationType wanted, Func<EnemyAnimator.AnimationType, bool> hasClip)
    {
        // A null check function means nothing can be verified, so it gets the same answer as a mob
        // without the clip.
        if (hasClip == null) return null;
        if (hasClip(wanted)) return wanted;
        // When wanted is already Attack2 and missing, this check fails again and the result is
        // null.
        if (hasClip(EnemyAnimator.AnimationType.Attack2)) return EnemyAnimator.AnimationType.Attack2;
        return null;
    }
}
