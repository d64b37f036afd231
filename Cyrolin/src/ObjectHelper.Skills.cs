/*
 * Handles the local player's combat and utility actions: skill casting, targeting, auto-aim,
 * looting, cooldowns, potion timers and two inventory-expansion popups. A skill press goes through
 * UseSkill and use_skill_checks, which test the player's state, the target and mana, then through
 * CastSkill, which spends mana on the client, sends the cast command and starts cooldowns through
 * StartSkillCooldown. Every timer lives in the shared actionCooldowns and actionCooldownRoutines
 * dictionaries under a string key, and StartActionCooldown keeps at most one running coroutine per
 * key. Each predicted cast is recorded in predictedSkillCasts, so RefundRefusedSkillCast can undo
 * its cooldowns and reset mana when the cast is refused.
 */
using Assets.SimpleLocalization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Cyrolin.UI.Hud;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

public partial class ObjectHelper : MonoBehaviour
{
    /// <summary>
    /// Undoes a predicted cast for the slot and for every other slot sharing its cast id, which
    /// covers the same skill equipped twice. If no prediction is recorded for the slot, it returns
    /// early and mana is left unchanged.
    /// </summary>
    public void RefundRefusedSkillCast(int slot, float currentMana)
    {
        if (!predictedSkillCasts.TryGetValue(slot, out PredictedSkillCast cast))
            return;

        for (int sameBuild = 0; sameBuild < 6; sameBuild++)
        {
            // A slot is undone only if it carries the same cast id. A slot whose record came from
            // a later cast is left alone.
            if (!predictedSkillCasts.TryGetValue(sameBuild, out PredictedSkillCast c) || c.Cast != cast.Cast)
                continue;

            predictedSkillCasts.Remove(sameBuild);
            string key = SkillCooldownKey(sameBuild);
            // The cooldown is rolled back only while the running state is the exact object this
            // cast created. If a later cooldown has since replaced it, that newer timer stays.
            if (ReferenceEquals(ActionCooldownFor(key), c.State))
            {
                if (actionCooldownRoutines.TryGetValue(key, out Coroutine routine) && routine != null)
                    StopCoroutine(routine);
                actionCooldownRoutines.Remove(key);
                actionCooldowns.Remove(key);
                // Restore the cooldown that was still running when the click was made.
                if (c.Before > 0f)
                    StartActionCooldown(key, c.Before);
            }
        }

        // Mana is set to the value passed in rather than adding back the spent amount, so the
        // client matches the given figure.
        if (PlayerStats != null)
            PlayerStats.NetworkCurrentMP = currentMana;
    }

    /// <summary>
    /// Shortens a duration by CD_reduction percent. For example, CD_reduction 20 and time 0.5 give
    /// 0.5 - 0.2 * 0.5 = 0.4. A value of zero or less leaves the time unchanged.
    /// </summary>
    float ReducedCooldown(float time)
    {
        PlayerStats stats = LocalPlayerObject.GetComponent<PlayerStats>();
        if (stats.CD_reduction > 0)
        {
            time -= stats.CD_reduction * 1 / 100f * time;
        }
        return time;
    }

    /// <summary>
    /// Stops any coroutine still running for the key before starting the new one, so only one
    /// routine writes a key. StartCoroutine runs the routine up to its first yield at once, so
    /// actionCooldowns[key] already holds the new state when this returns. StartSkillCooldown
    /// relies on that when it reads the state straight back.
    /// </summary>
    void StartActionCooldown(string key, float time, bool useSkillBuildDeadline = false)
    {
        if (actionCooldownRoutines.TryGetValue(key, out Coroutine current) && current != null)
            StopCoroutine(current);

        IEnumerator routine = useSkillBuildDeadline
            ? SkillBuildCooldownRoutine(key, time)
            : ActionCooldownRoutine(key, time);
        actionCooldownRoutines[key] = StartCoroutine(routine);
    }

    /// <summary>
    /// Counts down against scaled game time (Time.time), checking every 0.2 real seconds. Readers
    /// therefore see remaining fall in steps and the entry clear up to 0.2s late.
    /// </summary>
    IEnumerator SkillBuildCooldownRoutine(string key, float duration)
    {
        ActionCooldown state = actionCooldowns[key] = new ActionCooldown { remaining = duration, duration = duration };
        float deadline = Time.time + duration;
        WaitForSecondsRealtime wait = new WaitForSecondsRealtime(0.2f);
        while (state.remaining > 0f)
        {
            yield return wait;
            // If something else set remaining to zero or less, it is not overwritten and the loop
            // ends.
            if (state.remaining > 0f)
                state.remaining = deadline - Time.time;
        }
        actionCooldowns.Remove(key);
        actionCooldownRoutines.Remove(key);
    }

    IEnumerator ActionCooldownRoutine(string key, float time)
    {
        ActionCooldown state = actionCooldowns[key] = new ActionCooldown { remaining = time, duration = time };
        // ActionCooldownClock, when set, replaces the real-time clock for both the deadline and
        // each later reading.
        float deadline = (ActionCooldownClock != null ? ActionCooldownClock() : Time.realtimeSinceStartup) + time;
        WaitForSecondsRealtime wait = new WaitForSecondsRealtime(0.2f);
        while (true)
        {
            yield return wait;
            // Ends quietly, without removing anything, once the key was removed or now holds a
            // different state. This way a replaced routine never deletes a newer cooldown.
            if (!actionCooldowns.TryGetValue(key, out ActionCooldown current) || !ReferenceEquals(current, state))
                yield break;
            // Setting remaining to zero or less from outside ends the cooldown on the next tick.
            if (state.remaining <= 0f)
                break;
            float remaining = deadline - (ActionCooldownClock != null ? ActionCooldownClock() : Time.realtimeSinceStartup);
            if (remaining <= 0f)
                break;
            state.remaining = remaining;
        }
        actionCooldowns.Remove(key);
        actionCooldownRoutines.Remove(key);
    }

    public void swap_skills(GameObject btn_parent = null)
    {
        // The three-slot toggle only matters when six skills are off, because with six skills
        // every slot is shown.
        if (!CodeSwitches.SixSkillsOn)
            PlayerSkills.main_skills_toggle = !PlayerSkills.main_skills_toggle;
    }

    // The attack button's tap, before auto-target applies.
    public static event Action AttackPressed;

    /// <summary>
    /// Fires AttackPressed, then chooses an action. With no current target it uses click-to-move
    /// auto-aim. With a target and PressWithTarget equal to 1 it cycles targets. Otherwise it
    /// re-selects the target only if it is tagged Enemy. The sound and the reduced 0.5s "target"
    /// cooldown apply in every case that passes the ready check.
    /// </summary>
    public void autoAim (GameObject btn_parent = null)
    {
        if (!ActionReady("target"))
            return;

        AttackPressed?.Invoke();
        PlayerTargetController targets = LocalPlayerObject.GetComponent<PlayerTargetController>();
        GameObject hinted = targets.GetCurrentTarget();

        if (hinted == null)
            LocalPlayerObject.GetComponent<PlayerClickToMovePC>().AutoAim();
        else if (TargetingSettings.PressWithTarget == 1)
            AutoTargeting.Cycle(LocalPlayerObject, hinted);
        else if (hinted.CompareTag("Enemy"))
            targets.SetTarget(hinted);

        _s_autoaim();
        StartActionCooldown("target", ReducedCooldown(0.5f));
    }
    public void pickUp (GameObject btn_parent = null)
    {
        pickUpWithWarnings(true);
    }

    // Tapping a drop marker picks up that drop.
    public void pickUpTapped (droppedItemInfo preferredDrop)
    {
        // This uses the same "loot" key as pickUpWithWarnings, so a tap and a pick-up press block
        // each other for the shared 0.2s cooldown.
        if (!ActionReady("loot"))
            return;
        LocalPlayerObject.GetComponent<PlayerInventory>().pickUpTappedItem(preferredDrop);
        StartActionCooldown("loot", ReducedCooldown(0.2f));
    }


    public void pickUpWithWarnings (bool showWarnings)
    {
        if (!ActionReady("loot"))
            return;
        LocalPlayerObject.GetComponent<PlayerInventory>().pickUpNearItem(showWarnings);
        StartActionCooldown("loot", ReducedCooldown(0.2f));
    }

    void WarnModeBlocksPlayer ()
    {
        NotificationHandler.UpdateLocalizedWarningShortOnce("ui.skill.mode.blocks.player", () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.skill.mode.blocks.player", "Your mode does not allow attacks on this player."), 3f);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure warns and returns false. The order is:
    /// market area, stunned, silenced, already casting, then checks for the slot. An empty or
    /// out-of-range slot shows a hint about that slot instead. When a player is being chosen, it
    /// returns false even though a cast may still follow later.
    /// </summary>
    bool use_skill_checks (int skill_pos)
    {

        if (PlayerGeneral != null && String.Equals(PlayerGeneral.serverDifficulty, "Market", StringComparison.Ordinal))
        {
            NotificationHandler.UpdateLocalizedWarnings(() => ArmoryLocalizationHelper.LocalizeWithFallback("ui.skill.blocked.market", "Skills cannot be used here."));
            return false;
        }

        if (LocalPlayerObject.GetComponent<PlayerConditions>().stunned)
        {
            NotificationHandler.UpdateLocalizedWarningShortOnce("ui.you-are-stunned", () => LocalizationManager.Localize("ui.you-are-stunned"), 3f);
            return false;
        }
        if (LocalPlayerObject.GetComponent<PlayerConditions>().silence)
        {
            NotificationHandler.UpdateLocalizedWarningShortOnce("ui.you-are-silenced", () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.you-are-silenced", "You are silenced"), 3f);
            return false;
        }

        if (LocalPlayerObject.GetComponent<PlayerSkills>().is_casting == false)          
        {
            List<skill> equipped_skills = LocalPlayerObject.GetComponent<PlayerSkills>().equipped_skills;

            // ElementAtOrDefault also turns an index past the list's end into null, so such a slot
            // gets the same hint as an empty one.
            if ((equipped_skills).ElementAtOrDefault( skill_pos ) != null)
            {

                if (equipped_skills[skill_pos].SkillID == 64004 && PlayerGeneral.PartyList.Count == 0)
                {
                       NotificationHandler.UpdateLocalizedWarnings(() => ArmoryLocalizationHelper.LocalizeWithFallback("ui.linked.hearts.party.required", "You must be in a party to use Linked Hearts."));
                    return false;
                }

                GameObject target = LocalPlayerObject.GetComponent<PlayerTargetController>().GetCurrentTarget();
                // A dead target is treated as no target, so targeted skills then go on to
                // auto-pick or ask for a selection.
                if (SkillTargetIsDead(target))
                {
                    target = null;
                }
                if (RequiresSkillTarget(equipped_skills[skill_pos]) &&
                    target != null && target.tag == "Player") 
                {


                    // Mode rules apply only to an unflagged player target outside the arena, with
                    // no combat target hint. HuntMode allows only PK players, PassiveMode clears
                    // targeting and refuses, and any other mode allows the cast.
                    if (target.GetComponent<PlayerAccountInfo>().PKflaggedNow == false &&
                    LocalPlayerObject.GetComponent<PlayerPVPDamage>().isInArena == false &&
                    LocalPlayerObject.GetComponent<PlayerTargetController>().HasCombatTargetHint == false)

                    {
                        switch (PlayerGeneral.ObjectHelper.PVPmodeOn)
                        {
                            case "HuntMode":
                                if (target.GetComponent<PlayerAccountInfo>().isPlayerPK == false)
                                {
                                    WarnModeBlocksPlayer();
                                    return false;
                                }
                                break;
                            case "PassiveMode":
                                LocalPlayerObject.GetComponent<PlayerTargetController>().DisableTargeting();
                                WarnModeBlocksPlayer();
                                return false;
                            default:

                                break;
                        }




                    }

                }


                // Mana is checked before any auto-pick, so a cast the player cannot afford never
                // opens the player chooser.
                int mana_usage = SkillManaUsage(equipped_skills[skill_pos]);
                if (PlayerStats.CurrentMP < mana_usage)
                {
                    NotificationHandler.WarnNotEnoughMana(mana_usage);
                    return false;
                }

                if (RequiresSkillTarget(equipped_skills[skill_pos]))
                {
                    // With no target and auto-pick on, a monster candidate and the players in
                    // range are both gathered. The player path is taken when at least one player
                    // exists, MonsterWins does not favour the monster's distance, and
                    // RequestPlayer accepts the callback. The cast is then left to
                    // SkillPlayerPicked. Otherwise the monster, if any, becomes the target.
                    if (target == null && TargetingSettings.SkillsAutoPick)
                    {
                        GameObject resting_pick = AutoTargeting.Pick(LocalPlayerObject);
                        List<GameObject> pickable_players = AutoTargeting.Players(LocalPlayerObject);
                        if (pickable_players.Count > 0 &&
                            (resting_pick == null ||
                             !AutoTargeting.MonsterWins(Vector2.Distance(resting_pick.transform.position, LocalPlayerObject.transform.position),
                                 Vector2.Distance(pickable_players[0].transform.position, LocalPlayerObject.transform.position))) &&
                            AutoTargeting.RequestPlayer(LocalPlayerObject, selected => SkillPlayerPicked(skill_pos, selected, resting_pick)))
                        {
                            return false;
                        }
                        if (resting_pick != null)
                        {
                            LocalPlayerObject.GetComponent<PlayerTargetController>().SetTarget(resting_pick);
                            target = resting_pick;
                        }
                    }
                    if (target == null)
                    {
                        NotificationHandler.UpdateLocalizedWarningShortOnce("ui.select.target", () => LocalizationManager.Localize("ui.select.target"), 3f);
                        return false;
                    }
                }

                // The caller's result is CastSkill's result, which runs its own dead, reach,
                // execution and mana checks.
                return CastSkill(skill_pos, target, mana_usage);


            }

            PlayerStats stats = LocalPlayerObject.GetComponent<PlayerStats>();
            PlayerSkills player_skills = LocalPlayerObject.GetComponent<PlayerSkills>();
            // Up to six equipped skill ids are passed to the hint, with 0 for empty entries and
            // for slots beyond the list.
            int[] equipped_ids = new int[6];
            for (int i = 0; i < equipped_ids.Length && i < player_skills.equipped_skills.Count; i++)
                equipped_ids[i] = player_skills.equipped_skills[i] != null ? player_skills.equipped_skills[i].SkillID : 0;
            NotificationHandler.UpdateLocalizedInfo(() => SkillSlotHintText.Notice(
                skill_pos,
                stats.PlayerSelectedClass_now,
                stats.PlayerLevel,
                stats.Total_rebirths,
                equipped_ids));
            return false;
        }


        NotificationHandler.UpdateLocalizedWarningShortOnce("ui.skill.already.casting", () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.skill.already.casting", "You are already casting"), 3f);
        return false;

    }

    /// <summary>
    /// Without six skills, keys one to three map to slots 0–2 or 3–5 depending on the shown set.
    /// With six skills, mainSet is always true, so those keys map to 0–2, and the keys in
    /// HudLayoutRules.SkillKeyActions from index 3 map directly to their slot.
    /// </summary>
    internal void SkillHotkeys()
    {
        KeyBindManager keyBindManager = KeyBindManager.Instance;
        if (keyBindManager == null)
        {
            return;
        }

        bool mainSet = CodeSwitches.SixSkillsOn || PlayerSkills.main_skills_toggle;
        if (keyBindManager.GetKeyDown("skill_one")) UseSkill(mainSet ? 0 : 3);
        if (keyBindManager.GetKeyDown("skill_two")) UseSkill(mainSet ? 1 : 4);
        if (keyBindManager.GetKeyDown("skill_three")) UseSkill(mainSet ? 2 : 5);
        if (CodeSwitches.SixSkillsOn)
        {
            for (int slot = 3; slot < HudLayoutRules.SkillKeyActions.Length; slot++)
                if (keyBindManager.GetKeyDown(HudLayoutRules.SkillKeyActions[slot])) UseSkill(slot);
        }
        else if (keyBindManager.GetKeyDown("skill_swap")) swap_skills();
    }

    public void UseSkill(int slot)
    {
        // Only slots 0–5 that are currently shown and off cooldown go on. The skill sound plays
        // before use_skill_checks, so it also sounds when those checks then refuse the cast.
        if (slot < 0 || slot > 5 ||
            !SkillSlotShown(slot, PlayerSkills.main_skills_toggle, CodeSwitches.SixSkillsOn) ||
            !ActionReady(SkillCooldownKey(slot)))
        {
            return;
        }
        _s_skill();
        use_skill_checks(slot);
    }

    // Which equipped skills are reachable: all six while CodeSwitches.SixSkillsOn is on, otherwise the shown set of three.
    public static bool SkillSlotShown(int slot, bool mainSet, bool sixSkills)
    {
        // Slots below 3 form the main set. For example, slot 4 with mainSet false gives (false ==
        // false), so it is shown.
        return sixSkills || (slot < 3) == mainSet;
    }

    int SkillManaUsage(skill used)
    {
        return SkillManaUsage(used, PlayerStats, LocalPlayerObject.GetComponent<PlayerConditions>());
    }

    /// <summary>
    /// Cost is baseMana plus one tenth of the level, with the level capped at 300 and the sum
    /// rounded. At level 150 with baseMana 20 this gives 35. At level 24 or below it is baseMana
    /// alone. Skill 63014 instead costs multipliers[0] percent of MaxMana, so 500 max mana at 10
    /// gives 50, and it returns before buff 22's doubling.
    /// </summary>
    internal static int SkillManaUsage(skill used, PlayerStats PlayerStats, PlayerConditions conditions)
    {
        // Cap level at 300
        int level = PlayerStats.PlayerLevel;
        if (level > 300)
            level = 300;
        
        int mana_usage = Mathf.RoundToInt(used.baseMana + (level / 10f));
        if (PlayerStats.PlayerLevel <= 24)
            mana_usage = used.baseMana;

        if (used.SkillID == 63014)
        {
            return Mathf.RoundToInt((PlayerStats.MaxMana * used.multipliers[0]) / 100f);
        }

        if (conditions.buffs.Contains(22))
            mana_usage *= 2;

        // CastSkill spends exactly this amount.
        return mana_usage;
    }

    static bool RequiresSkillTarget(skill used)
    {
        // Skills of type none are also treated as needing a target.
        return used.type == skill.Stype.target_action ||
               used.type == skill.Stype.none ||
               used.type == skill.Stype.target_debuff ||
               used.type == skill.Stype.target_DOT;
    }

    /// <summary>
    /// Skill 61026 always reaches 15 units. Skills 64012 and 61016 reach 2.5 times the stat, so a
    /// SkillRange of 4 becomes 10.
    /// </summary>
    float SkillReach(skill used)
    {
        float reach = PlayerStats.SkillRange;
        if (used.SkillID == 61026)
            reach = 15f;
        else if (used.SkillID == 64012 || used.SkillID == 61016)
            reach *= 2.5f;

        return reach;
    }

    bool SkillTargetInReach(skill used, GameObject target)
    {
        float reach = SkillReach(used);
        if (reach <= 0f || target == null)
            return true;
        PlayerConditions conditions = LocalPlayerObject.GetComponent<PlayerConditions>();
        // With buff 18 the target's motion is not projected over the cast time.
        float castSeconds = conditions != null && conditions.buffs.Contains(18) ? 0f : CastSeconds(used);
        return SkillTargetInReach(LocalPlayerObject.transform.position, target, castSeconds, reach,
            NetworkTime.time, NetworkTime.predictedTime, NetworkServer.sendInterval);
    }

    // The target's shown position, moved on by its velocity for the age of that position plus the cast time, tested against its hitbox.
    public static bool SkillTargetInReach(Vector2 from, GameObject target, float castSeconds, float reach, double clientTimeline, double predictedTime, float serverSendInterval)
    {
        if (reach <= 0f || target == null)
            return true;
        // The tag picks the hitbox half-size. Objects tagged neither Enemy nor Player are tested
        // as a point.
        Vector2 halfSize = target.CompareTag("Enemy") ? SERVER_ENEMY_HALF_SIZE
                         : target.CompareTag("Player") ? SERVER_PLAYER_HALF_SIZE
                         : Vector2.zero;
        NetworkTransformBase sync = target.GetComponent<NetworkTransformBase>();
        Vector2 velocity = ShownVelocity(sync, clientTimeline);
        // The shown position's time is taken as the later of the client timeline and the first
        // buffered snapshot's time. predictedTime minus that time is the lead that
        // ShownPositionAge turns into an age.
        double remoteTime = sync != null && sync.clientSnapshots.Count > 0
                          ? Math.Max(clientTimeline, sync.clientSnapshots.Values[0].remoteTime)
                          : clientTimeline;
        float shownAge = ShownPositionAge(
            predictedTime - remoteTime,
            sync != null ? sync.sendIntervalMultiplier : 1u,
            sync != null && sync.timelineOffset,
            serverSendInterval);
        return SkillTargetInReach(from, target.transform.position, velocity, shownAge + castSeconds, halfSize, reach);
    }

    float CastSeconds(skill used)
    {
        // casting_reduction is a percentage. For example, 25 turns a 2s cast into 1.5s, and values
        // over 100 clamp at 0.
        return PlayerStats.casting_reduction > 0f
            ? Mathf.Max(0f, used.casting * (1f - PlayerStats.casting_reduction / 100f))
            : used.casting;
    }

    // Velocity from the two newest snapshots, zero once the client timeline has passed the newest one.
    static Vector2 ShownVelocity(NetworkTransformBase sync, double clientTimeline)
    {
        if (sync == null || sync.clientSnapshots.Count < 2)
            return Vector2.zero;
        IList<TransformSnapshot> values = sync.clientSnapshots.Values;
        TransformSnapshot last = values[values.Count - 1];
        TransformSnapshot prev = values[values.Count - 2];
        double range = last.remoteTime - prev.remoteTime;
        // Zero or negative spacing between the two snapshots, or a timeline already past the
        // newest one, yields no velocity. The target is then tested where it stands.
        if (range <= 0d || clientTimeline >= last.remoteTime)
            return Vector2.zero;
        return (Vector2)(last.position - prev.position) / (float)range;
    }

    /// <summary>
    /// The age adds one send interval for each multiplier step beyond the first, and the full
    /// multiplied interval when timelineOffset is set, all clamped to 0–1s. For example, a lead of
    /// 0.05, multiplier 2, offset on and a 0.05s interval give 0.05 + 0.05 + 0.1 = 0.2.
    /// </summary>
    public static float ShownPositionAge(double globalLead, uint sendIntervalMultiplier, bool timelineOffset, float serverSendInterval)
    {
        double heldBack = sendIntervalMultiplier > 1 ? sendIntervalMultiplier - 1 : 0;
        double timelinePush = timelineOffset ? serverSendInterval * (double)sendIntervalMultiplier : 0d;
        return Mathf.Clamp((float)(globalLead + serverSendInterval * heldBack + timelinePush), 0f, 1f);
    }

    public static bool SkillTargetInReach(Vector2 from, Vector2 to, Vector2 velocity, float secondsToCastEnd, Vector2 halfSize, float reach)
    {
        // The target is moved along its velocity for the given seconds before the distance is
        // measured.
        return SkillRayEntryDistance(from, to + velocity * secondsToCastEnd, halfSize) <= reach;
    }

    // Distance along the segment from caster to target at which it enters the target's box.
    public static float SkillRayEntryDistance(Vector2 from, Vector2 to, Vector2 halfSize)
    {
        Vector2 offset = to - from;
        float length = offset.magnitude;
        if (length <= 0f)
            return 0f;

        // Each value is the fraction of the segment, measured back from the target, that lies
        // inside the box on that axis. The smaller one marks where the segment enters. For
        // example, offset (3,4) with half-size 0.5 gives min(0.167, 0.125) = 0.125, so the
        // distance is 5 * 0.875 = 4.375. A caster inside the box gets 0.
        float xTime = offset.x != 0f ? halfSize.x / Mathf.Abs(offset.x) : float.PositiveInfinity;
        float yTime = offset.y != 0f ? halfSize.y / Mathf.Abs(offset.y) : float.PositiveInfinity;
        return length * Mathf.Max(0f, 1f - Mathf.Min(xTime, yTime));
    }

    static bool SkillTargetIsDead(GameObject target)
    {
        if (target == null)
            return false;

        // A player counts as dead if its HP is at or below zero or its death flag is set. Anything
        // else is judged only by EnemyStats, and an object without it is never dead.
        if (target.CompareTag("Player"))
        {
            PlayerStats targetStats = target.GetComponent<PlayerStats>();
            if (targetStats != null && targetStats.CurrentHP <= 0f)
                return true;
            PlayerDeath targetDeath = target.GetComponent<PlayerDeath>();
            return targetDeath != null && targetDeath.isPlayerDead;
        }

        EnemyStats targetEnemyStats = target.GetComponent<EnemyStats>();
        return targetEnemyStats != null && targetEnemyStats.CurrentHP <= 0f;
    }

    void WarnSkillTooFar()
    {
        NotificationHandler.UpdateLocalizedWarningShort("ui.skill.too.far", () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.skill.too.far", "Target is out of range"), 3f);
    }

    void WarnSelectTarget()
    {
        NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.select.target"));
    }

    /// <summary>
    /// Only skill 61016 is restricted: the target's HP must be strictly below multipliers[1]
    /// percent of its maximum. For example, 1000 max HP with 30 needs less than 300, so exactly 300
    /// is refused. Missing data, unknown tags or a maximum of zero or less allow the cast.
    /// </summary>
    internal static bool IsExecutionTargetAllowed(skill used, GameObject target)
    {
        if (used == null || used.SkillID != 61016)
            return true;

        if (target == null || used.multipliers == null || used.multipliers.Length < 2)
            return true;

        float hp;
        float maxHp;
        if (target.CompareTag("Player"))
        {
            PlayerStats targetStats = target.GetComponent<PlayerStats>();
            if (targetStats == null)
                return true;
            hp = targetStats.CurrentHP;
            maxHp = targetStats.MaxHealth;
        }
        else if (target.CompareTag("Enemy"))
        {
            EnemyStats enemyStats = target.GetComponent<EnemyStats>();
            if (enemyStats == null)
                return true;
            hp = enemyStats.CurrentHP;
            maxHp = enemyStats.MaxHP;
        }
        else
        {
            return true;
        }

        if (maxHp <= 0f)
            return true;

        return hp < maxHp * (used.multipliers[1] / 100f);
    }

    void WarnExecutionTargetHp(skill used)
    {
        // The shown percentage is multipliers[1] rounded, or 50 when that value is unavailable.
        int threshold = used != null && used.multipliers != null && used.multipliers.Length >= 2
            ? Mathf.RoundToInt(used.multipliers[1])
            : 50;
        NotificationHandler.UpdateLocalizedWarnings(() => string.Format(
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.skill.execution.hp", "Target must be below {0}% HP."),
            threshold));
    }

    /// <summary>
    /// This repeats earlier checks because it is also reached from SkillPlayerPicked, after time
    /// has passed. Mana is deducted on the client before CmdUseSkill is sent. That deduction and
    /// the cooldowns started here are what RefundRefusedSkillCast rolls back.
    /// </summary>
    bool CastSkill(int skill_pos, GameObject target, float mana_usage)
    {
        PlayerSkills skills = LocalPlayerObject.GetComponent<PlayerSkills>();
        skill used = skills.equipped_skills.ElementAtOrDefault(skill_pos);
        if (used == null)
            return false;

        if (RequiresSkillTarget(used) && SkillTargetIsDead(target))
        {
            WarnSelectTarget();
            return false;
        }

        // Reach is tested only for skills that need a target. Other skill types are cast
        // regardless of distance.
        if (RequiresSkillTarget(used) && !SkillTargetInReach(used, target))
        {
            WarnSkillTooFar();
            return false;
        }

        if (!IsExecutionTargetAllowed(used, target))
        {
            WarnExecutionTargetHp(used);
            return false;
        }

        if (PlayerStats.CurrentMP < mana_usage)
        {
            NotificationHandler.WarnNotEnoughMana(mana_usage);
            return false;
        }

        PlayerStats.NetworkCurrentMP -= mana_usage;

        float casting = CastSeconds(used);
        skills.kick_castingBar(casting, PlayerSkills.IsAttackCast((int)used.type));
        skills.StartCastSound(used.SkillID, casting);
        skills.CmdUseSkill(skill_pos, target);
        StartSkillCooldown(skill_pos);
        return true;
    }

    /// <summary>
    /// Uses the build-specific cooldown when PlayerSkills supplies one, and otherwise the skill's
    /// cd reduced by CD_reduction. Every slot holding the same SkillID gets the same cooldown and
    /// the same new cast id. For example, one skill in slots 1 and 4 starts both timers together.
    /// </summary>
    void StartSkillCooldown(int slot)
    {
        PlayerSkills skills = LocalPlayerObject.GetComponent<PlayerSkills>();
        List<skill> equipped = skills.equipped_skills;
        skill used = equipped.ElementAtOrDefault(slot);
        if (used == null)
            return;
        bool buildOwned = skills.TryGetBuildCooldown(slot, used, PlayerStats.CD_reduction, out float remaining);
        if (!buildOwned)
            remaining = ReducedCooldown(used.cd);

        int cast = nextPredictedSkillCast++;
        for (int sameBuild = 0; sameBuild < 6; sameBuild++)
        {
            if (equipped.ElementAtOrDefault(sameBuild) == null || equipped[sameBuild].SkillID != used.SkillID)
                continue;
            string key = SkillCooldownKey(sameBuild);
            // The old state's remaining time is read before it is replaced. It is kept as Before
            // so a refund can restart the earlier cooldown.
            ActionCooldown previous = ActionCooldownFor(key);
            StartActionCooldown(key, remaining, buildOwned);
            predictedSkillCasts[sameBuild] = new PredictedSkillCast
            {
                Cast = cast,
                State = ActionCooldownFor(key),
                Before = previous != null ? Mathf.Max(0f, previous.remaining) : 0f
            };
        }
    }

    /// <summary>
    /// Callback from the player chooser. The caster's state, cooldown and casting flag are checked
    /// again, and dead picks are dropped. The chosen player is used unless MonsterWins favours the
    /// monster's distance. The player becomes a combat target, while a monster is set as the normal
    /// target.
    /// </summary>
    void SkillPlayerPicked(int skill_pos, GameObject selected, GameObject monster)
    {
        if (LocalPlayerObject == null || PlayerStats.CurrentHP <= 0f)
            return;
        if (!ActionReady(SkillCooldownKey(skill_pos)))
            return;

        PlayerConditions conditions = LocalPlayerObject.GetComponent<PlayerConditions>();
        if (conditions != null)
        {
            if (conditions.stunned || conditions.silence)
                return;
        }

        PlayerSkills skills = LocalPlayerObject.GetComponent<PlayerSkills>();
        if (skills == null || skills.is_casting)
            return;
        skill used = skills.equipped_skills.ElementAtOrDefault(skill_pos);
        if (used == null)
            return;

        if (SkillTargetIsDead(selected))
            selected = null;
        if (SkillTargetIsDead(monster))
            monster = null;

        if (selected != null &&
            (monster == null ||
             !AutoTargeting.MonsterWins(Vector2.Distance(monster.transform.position, LocalPlayerObject.transform.position),
                 Vector2.Distance(selected.transform.position, LocalPlayerObject.transform.position))))
        {
            LocalPlayerObject.GetComponent<PlayerTargetController>().SetCombatTarget(selected);
            CastSkill(skill_pos, selected, SkillManaUsage(used));
            return;
        }

        if (monster == null)
        {
            NotificationHandler.UpdateLocalizedWarningShortOnce("ui.select.target", () => LocalizationManager.Localize("ui.select.target"), 3f);
            return;
        }

        LocalPlayerObject.GetComponent<PlayerTargetController>().SetTarget(monster);
        CastSkill(skill_pos, monster, SkillManaUsage(used));
    }

    public void full_cd_skill()
    {
        // Puts all six slot keys on the same reduced 15s cooldown, replacing any timers already
        // running.
        float reduced = ReducedCooldown(15f);
        for (int slot = 0; slot < 6; slot++)
            StartActionCooldown(SkillCooldownKey(slot), reduced);
    }

    public void StartPotionCooldown(Item.UseAs potionType, float time, bool applyCdReduction = true)
    {
        // Callers can pass false to use the time as given, without the CD_reduction cut.
        if (applyCdReduction)
            time = ReducedCooldown(time);
        StartActionCooldown(PotionCooldownKey(potionType), time);
    }




    /// <summary>
    /// Deserializes a list of channel entries from an XML string. DTD processing is prohibited and
    /// no resolver is set, so a document containing a DTD throws instead of being read. A root of
    /// another type makes the as cast return null.
    /// </summary>
    public List<IRC_UI.loadChannels> LoadBoardsFromXML(string Info)
    {
        using (var stream = new StringReader(Info))
        using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
        {
            XmlSerializer serializers = new XmlSerializer(typeof(List<IRC_UI.loadChannels>));
            return serializers.Deserialize(reader) as List<IRC_UI.loadChannels>;
        }
    }




    /// <summary>
    /// Asks for confirmation of a 200-gem expansion. On confirm, it sends the purchase request if
    /// the local gem balance covers the price. Otherwise it opens the gem shop and warns.
    /// </summary>
    public void Confirm_expandInventory_gems()
    {
        PlayerAccountInfo PlayerAccountInfo = LocalPlayerObject.GetComponent<PlayerAccountInfo>();
        int expan_price_gems = 200;
        SharedPopupController.Show(this, () => new SharedPopupController.Content
        {
            ConfirmFirst = true,
            Title = LocalizationManager.Localize("ui.popup.expand.inventory"),
            Message = LocalizationManager.Localize("ui.popup.expand.inventory.body"),
            Price = expan_price_gems.ToString("N0"),
            Currency = "gem",
            Confirm = LocalizationManager.Localize("ui.confirm"),
            Cancel = LocalizationManager.Localize("ui.autogen.Cancel")
        }, () =>
        {
            if (PlayerAccountInfo.PlayerIAPcurrency >= expan_price_gems)
            {
                // A refused request shows the blocked message, not the expanding notice.
                if (!PlayerAccountInfo.RequestGemPurchase("inv_slot"))
                {
                    ShowGemPurchaseBlocked(PlayerAccountInfo);
                    return;
                }

                NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize($"ui.expanding-inventory"));
                return;
            }

            OpenGemShop();
            NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.iap.not.enoughgems"));
        });
    }

    /// <summary>
    /// Same flow with a 15,500 gold price. The local gold check decides whether CmdExpand_gold is
    /// sent or a not-enough-gold warning is shown.
    /// </summary>
    public void Confirm_expandInventory_gold()
    {
        PlayerInventory PlayerInventory = LocalPlayerObject.GetComponent<PlayerInventory>();
        int expan_inv_gold = 15500;
        SharedPopupController.Show(this, () => new SharedPopupController.Content
        {
            ConfirmFirst = true,
            Title = LocalizationManager.Localize("ui.popup.expand.inventory"),
            Message = LocalizationManager.Localize("ui.popup.expand.inventory.body"),
            Price = expan_inv_gold.ToString("N0"),
            Currency = "gold",
            Confirm = LocalizationManager.Localize("ui.confirm"),
            Cancel = LocalizationManager.Localize("ui.autogen.Cancel")
        }, () =>
        {
            if (PlayerInventory.Gold >= expan_inv_gold)
            {
                PlayerInventory.CmdExpand_gold(true);
                NotificationHandler.UpdateLocalizedInfo(() => LocalizationManager.Localize($"ui.expanding-inventory"));
                return;
            }

            NotificationHandler.UpdateLocalizedWarnings(() => LocalizationManager.Localize("ui.not-enough.gold"));
        });
    }

}
