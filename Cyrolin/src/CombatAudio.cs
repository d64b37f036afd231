/*
 * Picks sound ids for combat, monster and skill events and passes them to GameAudio with
 * hearing-range and decibel gain rules. Monster and skill lookups come from dictionaries that
 * Index builds lazily from GameAudio.Catalog, and it rebuilds them whenever the catalog instance
 * changes. Monster hurt sounds collect in static pending fields until FlushHurts plays one of
 * them. Tick calls FlushHurts first and then schedules idle chatter from the Monsters list.
 * ResetState clears the pending hurts, the idle timer and the lookups, so the next query rebuilds
 * them.
 */
using System.Collections.Generic;
using UnityEngine;

// Combat, monster and skill sound assignment.
public static class CombatAudio
{
    /// <summary>
    /// Converts decibels to a linear amplitude factor: −6 dB gives about 0.501, 3 dB about 1.413,
    /// and 0 dB gives 1.
    /// </summary>
    public static float Gain(float db) { return Mathf.Pow(10f, db / 20f); }

    /// <summary>
    /// Returns false when there is no catalog, so every caller reports no sound. The maps are
    /// rebuilt only when the catalog reference differs from the one last indexed.
    /// </summary>
    static bool Index()
    {
        AudioCatalog catalog = GameAudio.Catalog;
        if (catalog == null) return false;
        if (catalog == indexed) return true;
        indexed = catalog;
        monsterSounds.Clear();
        skillCast.Clear();
        skillSound.Clear();
        foreach (AudioCatalog.Sound sound in catalog.sounds)
        {
            if (sound == null || string.IsNullOrEmpty(sound.id)) continue;
            // The ordinal string match means a null or misspelled gameEvent gives −1, and that
            // entry contributes no monster mapping.
            int eventIndex = System.Array.IndexOf(Events, sound.gameEvent);
            if (eventIndex >= 0 && sound.monsterIds != null)
                foreach (int mobId in sound.monsterIds)
                    monsterSounds[mobId * 8 + eventIndex] = sound.id;
            if (sound.skillIds == null) continue;
            bool cast = sound.id.EndsWith("_cast", System.StringComparison.Ordinal);
            foreach (int skillId in sound.skillIds)
                (cast ? skillCast : skillSound)[skillId] = sound.id;
        }
        return true;
    }

    public static string MonsterSound(int mobId, string gameEvent)
    {
        // Unknown event names are rejected before the index is touched. The result is null when no
        // catalog is loaded or nothing is mapped.
        int eventIndex = System.Array.IndexOf(Events, gameEvent);
        string id;
        return eventIndex < 0 || !Index() || !monsterSounds.TryGetValue(mobId * 8 + eventIndex, out id) ? null : id;
    }

    public static void SkillSounds(int skillId, out string cast, out string impact)
    {
        // Both outputs stay null without a catalog. Otherwise each one is null on its own if that
        // skill has no mapping.
        cast = impact = null;
        if (!Index()) return;
        skillCast.TryGetValue(skillId, out cast);
        skillSound.TryGetValue(skillId, out impact);
    }

    // Monster actions use the mob's own sound; mobs other than the target play 6 dB quieter.
    public static void MonsterAttack(int mobId, Vector2 position, bool isTarget)
    {
        if (!InHearRange(position)) return;
        // Unlike the other monster events, an attack falls back to the generic Fallback id when
        // the mob has no attack sound of its own.
        GameAudio.PlayMonster(MonsterSound(mobId, Attack) ?? Fallback, position, isTarget ? 1f : Gain(OtherMonsterDb));
    }

    // Hurt sounds are collected and played once per flush; a targeted mob's sound takes precedence.
    public static void MonsterHurt(int mobId, Vector2 position, bool isTarget, bool playHurt = true)
    {
        string sound = MonsterSound(mobId, Hurt);
        if (sound == null || !InHearRange(position)) return;
        // Every in-range hurt with a sound is counted, even when playHurt is false, so it still
        // helps trigger the louder flush.
        pendingHurts++;
        // The first sound is kept unless a targeted one arrives while the kept one is untargeted.
        // Example: untargeted A then targeted B keeps B, while targeted B then targeted C keeps B.
        if (playHurt && (pendingHurtSound == null || (isTarget && !pendingTarget)))
        {
            pendingHurtSound = sound;
            pendingAt = position;
            pendingTarget = isTarget;
        }
    }

    // Plays the collected hurt sound once, 3 dB louder when several hits were collected.
    public static void FlushHurts()
    {
        string sound = pendingHurtSound;
        int count = pendingHurts;
        // The pending state is cleared before the null check, so the count never carries into the
        // next flush. pendingAt and pendingTarget are overwritten when the next sound is stored.
        pendingHurtSound = null;
        pendingHurts = 0;
        if (sound == null) return;
        // Example: an untargeted mob hit three times gives Gain(−6)·Gain(3) = Gain(−3), about
        // 0.708. A single hit on the target gives 1.
        float gain = (pendingTarget ? 1f : Gain(OtherMonsterDb)) * (count > 1 ? Gain(AreaHurtDb) : 1f);
        GameAudio.PlayMonster(sound, pendingAt, gain);
    }

    public static void MonsterDeath(int mobId, Vector2 position, bool isTarget)
    {
        string sound = MonsterSound(mobId, Death);
        if (sound != null && InHearRange(position)) GameAudio.PlayMonster(sound, position, isTarget ? 1f : Gain(OtherMonsterDb));
    }

    public static void BossEnraged(int mobId, Vector2 position)
    {
        string sound = MonsterSound(mobId, Enrage);
        if (sound != null && InHearRange(position)) GameAudio.PlayMonster(sound, position);
    }

    // Boss move telegraphs play at full gain.
    public static void BossMove(string id, Vector2 position)
    {
        if (id != null && InHearRange(position)) GameAudio.PlayMonster(id, position);
    }

    // Per-monster idle chatter: once per idle gap, the nearest living monster in range that has an idle sound.
    public static void Tick()
    {
        // Flushing runs on every tick, even when idle chatter is not yet due.
        FlushHurts();
        double now = GameAudio.Clock();
        if (now < nextIdle) return;
        // The next slot is set before checking for a local player, so a tick without a player
        // still uses up that idle slot.
        nextIdle = now + UnityEngine.Random.Range(IdleGapMin, IdleGapMax);
        GameObject local = ObjectHelper.Current != null ? ObjectHelper.Current.LocalPlayerObject : null;
        if (local == null) return;
        Vector2 at = local.transform.position;
        EnemyStats pick = null;
        string pickSound = null;
        // pickDistance starts at IdleRange and shrinks to each accepted monster's distance. The
        // loop therefore ends on the nearest qualifying monster, and on a tie the later one in the
        // list wins.
        float pickDistance = IdleRange;
        foreach (EnemyStats monster in Monsters)
        {
            if (monster == null || monster.CurrentHP <= 0f) continue;
            float distance = Vector2.Distance(at, monster.transform.position);
            if (distance > pickDistance) continue;
            string sound = MonsterSound(monster.MobID, Idle);
            if (sound == null) continue;
            pick = monster;
            pickSound = sound;
            pickDistance = distance;
        }
        if (pick != null) GameAudio.PlayMonster(pickSound, pick.transform.position, Gain(OtherMonsterDb));
    }

    static bool InHearRange(Vector2 position)
    {
        GameObject local = ObjectHelper.Current != null ? ObjectHelper.Current.LocalPlayerObject : null;
        // With no local player, every position counts as in range. The check includes the boundary
        // at HearRange.
        return local == null || Vector2.Distance(local.transform.position, position) <= HearRange;
    }

    // A blocked hit plays the parry sound.
    public static bool MonsterBlocked(Vector2 position, byte outcome, bool local)
    {
        // The && short-circuits, so any outcome other than Block returns false without playing. A
        // block returns what Play reports.
        return VfxHitOutcomeCodec.Kind(outcome) == VfxHitOutcome.Block
            && GameAudio.Play(Parry, position, local, local ? 1f : Gain(OtherPlayerDb), 0f);
    }

    /// <summary>
    /// The Monsters list and the last pendingAt and pendingTarget values are left as they are.
    /// </summary>
    public static void ResetState()
    {
        pendingHurts = 0;
        pendingHurtSound = null;
        nextIdle = 0;
        indexed = null;
        monsterSounds.Clear();
        skillCast.Clear();
        skillSound.Clear();
    }

    /// <summary>
    /// The order here sets the event index used in the monster keys.
    /// </summary>
    static readonly string[] Events = { "attack", "hurt", "death", "idle", "boss enrage" };
    static readonly Dictionary<int, string> monsterSounds = new Dictionary<int, string>();
    static readonly Dictionary<int, string> skillCast = new Dictionary<int, string>();
    static readonly Dictionary<int, string> skillSound = new Dictionary<int, string>();

    public const string BossWarning = "boss_move_warning";
    public const string BossPhase = "boss_move_phase";
    public const string BossCall = "boss_move_call";
    public const string BossEat = "boss_move_eat";
    public const string BossPool = "boss_move_pool";
    public const string BossStagger = "boss_move_stagger";

    /// <summary>
    /// These must match the Events entries exactly, including the space in "boss enrage".
    /// </summary>
    public const string Attack = "attack", Hurt = "hurt", Death = "death", Idle = "idle", Enrage = "boss enrage";
    public const float OtherMonsterDb = -6f;
    public const float AreaHurtDb = 3f;
    public const float OtherPlayerDb = -8f;
    public const float CritDb = 3.5f;
    public const float CritPitch = 0.80f;
    public const float CastFadeSeconds = 0.04f;
    public const float HearRange = 5f;
    public const float IdleRange = 5f;
    public const float IdleGapMin = 8f;
    public const float IdleGapMax = 20f;

    /// <summary>
    /// Nothing in this class adds to this list; Tick only reads it, skipping null and dead entries.
    /// </summary>
    public static readonly System.Collections.Generic.List<EnemyStats> Monsters = new System.Collections.Generic.List<EnemyStats>();
    static AudioCatalog indexed;
    static string pendingHurtSound;
    static int pendingHurts;
    static Vector2 pendingAt;
    static bool pendingTarget;
    static double nextIdle;

    public const string Fallback = "hit_tx";
    public const string CritLayer = "combat_crit_strike";
    public const string Parry = "combat_parry_steel";
    public const string Dodge = "combat_dodge_roll";
    public const string PlayerHit = "combat_hit_rx";

    public static string ClassSwing(PlayerStats.PlayerClass playerClass)
    {
        // Classes without a case return null, and PlayerSwing then plays nothing.
        switch (playerClass)
        {
            case PlayerStats.PlayerClass.Warrior: return "combat_sword_swing";
            case PlayerStats.PlayerClass.Paladin: return "combat_blunt_swing";
            case PlayerStats.PlayerClass.Hunter: return "combat_bow_release";
            case PlayerStats.PlayerClass.Wizard: return "combat_staff_cast";
            default: return null;
        }
    }

    public static string ClassImpact(PlayerStats.PlayerClass playerClass)
    {
        switch (playerClass)
        {
            case PlayerStats.PlayerClass.Warrior: return "combat_sword_hit";
            case PlayerStats.PlayerClass.Paladin: return "combat_blunt_hit";
            case PlayerStats.PlayerClass.Hunter: return "combat_bow_hit";
            case PlayerStats.PlayerClass.Wizard: return "combat_staff_hit";
            default: return null;
        }
    }

    public static void PlayerSwing(PlayerStats.PlayerClass playerClass, Vector2 position, bool local)
    {
        string sound = ClassSwing(playerClass);
        if (sound != null) GameAudio.Play(sound, position, local, local ? 1f : Gain(OtherPlayerDb), 0f);
    }

    public static void PlayerImpact(PlayerStats.PlayerClass playerClass, Vector2 position, byte outcome, bool local)
    {
        // A remote player's hit is 8 dB quieter, about 0.398.
        float gain = local ? 1f : Gain(OtherPlayerDb);
        switch (VfxHitOutcomeCodec.Kind(outcome))
        {
            case VfxHitOutcome.Miss:
                return;
            case VfxHitOutcome.Block:
                GameAudio.Play(Parry, position, local, gain, 0f);
                return;
            case VfxHitOutcome.Crit:
                // A crit plays the class impact 3.5 dB louder at CritPitch, layered with CritLayer
                // at the base gain. Example: a remote crit gives Gain(−8)·Gain(3.5) = Gain(−4.5),
                // about 0.596.
                GameAudio.Play(ClassImpact(playerClass), position, local, gain * Gain(CritDb), CritPitch);
                GameAudio.Play(CritLayer, position, local, gain, 0f);
                return;
            default:
                GameAudio.Play(ClassImpact(playerClass), position, local, gain, 0f);
                return;
        }
    }

    // Cast loop sound, keyed by the class that performs the skill; wizards by the skill's element.
    public static string CastSound(PlayerStats.PlayerClass playerClass, int skillId)
    {
        switch (playerClass)
        {
            case PlayerStats.PlayerClass.Warrior: return "cast_martial";
            case PlayerStats.PlayerClass.Hunter: return "cast_hunter";
            case PlayerStats.PlayerClass.Paladin: return "cast_loop_holy";
            case PlayerStats.PlayerClass.Wizard:
                switch (VfxSkillMap.ElementOf(skillId))
                {
                    case VfxElementFamily.Fire: return "cast_loop_fire";
                    case VfxElementFamily.Ice: return "cast_loop_ice";
                    // Wizard skills whose element is neither Fire nor Ice use the arcane loop.
                    default: return "cast_loop_arcane";
                }
            default: return null;
        }
    }

    // Cast loop: one voice from cast start, stopped with a fade when the cast ends.
    public static int CastStarted(PlayerStats.PlayerClass playerClass, int skillId, Transform caster, bool local)
    {
        string sound = CastSound(playerClass, skillId);
        // Returns 0 when there is no cast sound. CastEnded also returns 0, so a caller can store
        // either result in the same handle.
        return sound != null ? GameAudio.PlayCast(sound, caster, local ? 1f : Gain(OtherPlayerDb)) : 0;
    }

    public static int CastEnded(int handle) { GameAudio.StopLoop(handle, CastFadeSeconds); return 0; }

    // Remote casters' buffs go through the remote buff playback.
    public static bool SkillReleased(int skillId, Vector2 position, bool local)
    {
        SkillSounds(skillId, out string cast, out string impact);
        // The cast sound is preferred, and the impact sound is used only when there is no cast
        // sound.
        string sound = cast ?? impact;
        if (sound == null) return false;
        if (local) return GameAudio.Play(sound, position, true);

        float gain = Gain(OtherPlayerDb);
        SkillBuildEntry entry;
        // A remote skill whose catalog entry has the Buff mechanic goes through PlayRemoteBuff,
        // and other remote skills use the plain Play call. Both are 8 dB quieter.
        if (SkillBuildCatalog.TryGetSkill(skillId, out entry)
            && (entry.Mechanics & SkillMechanic.Buff) != 0)
        {
            return GameAudio.PlayRemoteBuff(sound, position, gain);
        }
        return GameAudio.Play(sound, position, false, gain, 0f);
    }

    // The impact sound plays here only when the skill also has a cast sound; otherwise it played on release.
    public static void SkillImpact(int skillId, Vector2 position, byte outcome, bool local)
    {
        // A miss stays silent even when impact sounds exist.
        if (VfxHitOutcomeCodec.Kind(outcome) == VfxHitOutcome.Miss) return;
        SkillSounds(skillId, out string cast, out string impact);
        if (cast != null && impact != null) GameAudio.Play(impact, position, local, local ? 1f : Gain(OtherPlayerDb), 0f);
    }
}
