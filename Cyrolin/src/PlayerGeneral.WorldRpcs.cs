/*
 * Receives server-to-client Mirror RPCs for the player object and turns them into client-side
 * state, events, sounds and effects. TargetRpc handlers run only on the owning connection's client
 * and cover mail, map weather, event snapshots, personal hazards and status, portal prompts,
 * report reminders and trade replies. ClientRpc handlers run on every client that observes this
 * player and play visual-effect moments, combat text, projectile and melee feedback. Most handlers
 * check or filter the payload, update a field of this partial class, then raise a C# event or call
 * an audio or VFX helper, so listeners see the new state.
 */
using Mirror;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;


public partial class PlayerGeneral : NetworkBehaviour
{
    /// <summary>
    /// Caches each reply in MailReplies under its requestId and raises MailReplyReceived.
    /// Block-list replies are handled here and never cached. An empty requestId is dropped.
    /// </summary>
    [TargetRpc]
    void TargetMailReply(NetworkConnection target,
                         string requestId, string code, string json)
    {
        if (string.IsNullOrEmpty(requestId))
            return;

        // Block-list reply: refresh the blocked names and store nothing.
        if (requestId == BLOCK_LIST)
        {
            MailboxReply loaded = null;

            try
            {
                if (!string.IsNullOrEmpty(json))
                    loaded = JsonUtility.FromJson<MailboxReply>(json);
            }
            catch (ArgumentException)
            {
                // A corrupt body is the same as no body.
            }

            // Blocked names change only for an "ok" reply with a parsed list and an existing chat
            // UI; otherwise the old list stays.
            if (code == "ok" && loaded?.blocked_names != null
                && ObjectHelper != null && ObjectHelper.IRC_UI != null)
            {
                ObjectHelper.IRC_UI.SetBlockedNames(loaded.blocked_names);
            }

            return;
        }

        // The cache is bounded by wiping it whole. At 128 entries it is cleared before the add,
        // leaving one entry, so older replies are lost. A repeated requestId overwrites its entry
        // without growing the cache.
        if (MailReplies.Count >= 128)
            MailReplies.Clear();

        MailReplies[requestId] = new MailCommandReply { Code = code, Json = json };
        MailReplyReceived?.Invoke(requestId, code, json);
    }

    [TargetRpc]
    void TargetMailUnread(NetworkConnection target, int unread)
    {
        // Negative reports clamp to 0, and an unchanged count returns with no sound or event.
        // Example: with 2 unread, a report of 3 plays the sound and stores 3; a later report of 1
        // stores 1 silently.
        int count = Math.Max(0, unread);
        if (MailUnread == count)
            return;

        // New mail, not a read-down or a login re-report (the first report
        // off the default zero is arrival when mail was already waiting).
        if (count > MailUnread)
            GameAudio.PlayNotification("mail_arrived");

        MailUnread = count;
        MailUnreadChanged?.Invoke(MailUnread);
    }

    // Ignored until base.isLocalPlayer.
    [TargetRpc]
    void TargetMapWeather(NetworkConnection target,
                          string mapId, byte kind,
                          long startUtc, long endUtc)
    {
        if (!isLocalPlayer)
            return;

        // The state is stored before AmbienceLayer and MapWeatherChanged run, so both read the new
        // weather.
        CurrentMapWeather = new MapWeatherState(
            mapId, (MapWeatherKind)kind, startUtc, endUtc);
        AmbienceLayer.SetMap(mapId, CurrentMapWeather.Kind);
        MapWeatherChanged?.Invoke();
    }

    // 0 == the channel-cancel sentinel.
    [ClientRpc]
    void RpcVfxMoment(byte moment)
    {
        VfxMoment vfxMoment = (VfxMoment)moment;

        // Moment 0 stops the channel and then still goes through the sound and effect lookups
        // below.
        if (moment == 0)
            StopTeleportChannel();

        PlayMomentSound(vfxMoment);

        if (vfxMoment == VfxMoment.PetSummon)
        {
            PlayPetSummon();
            return;
        }

        // MomentEffect returns the resource and, through row, the row passed to the player. A null
        // resource only logs a warning.
        string resource = MomentEffect(vfxMoment, out int row);

        if (resource == null)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}]" +
                             $"[PlayerGeneral][RpcVfxMoment] unknown moment {moment}");
            return;
        }

        // Following the transform keeps the effect on the moving player.
        VfxPlayer.Instance.Play(resource, new VfxSpot
        {
            Follow = transform,
            Anchor = VfxAnchor.Body,
            Row    = row,
            Local  = isLocalPlayer
        });
    }

    [TargetRpc]
    void TargetOrbEventSnapshot(NetworkConnection target, string json)
    {
        if (!isLocalPlayer)
            return;

        OrbEventSnapshot snapshot;

        try
        {
            snapshot = JsonUtility.FromJson<OrbEventSnapshot>(json);
        }
        catch (ArgumentException)
        {
            // Unparseable JSON clears the current snapshot instead of keeping a stale one.
            ClearOrbEventSnapshot();
            return;
        }

        // Snapshots from a server other than _activeEventsServer leave the current state
        // untouched.
        if (snapshot == null || snapshot.sourceServer != _activeEventsServer)
            return;

        // An available snapshot must be self-consistent: maps present with mapCount equal to its
        // length, and now and ageSeconds finite with now > 0 and ageSeconds >= 0. For example,
        // mapCount 3 with two maps clears the snapshot.
        if (snapshot.available &&
            (snapshot.maps == null ||
             snapshot.mapCount != snapshot.maps.Length ||
             !double.IsFinite(snapshot.now) || snapshot.now <= 0 ||
             !double.IsFinite(snapshot.ageSeconds) || snapshot.ageSeconds < 0))
        {
            ClearOrbEventSnapshot();
            return;
        }

        // The full snapshot is kept only when the feature is known, enabled and available.
        // Otherwise a copy keeps the flags and now but no maps.
        OrbEvents = snapshot.featureKnown && snapshot.enabled && snapshot.available
            ? snapshot
            : new OrbEventSnapshot
            {
                sourceServer = snapshot.sourceServer,
                featureKnown = snapshot.featureKnown,
                enabled = snapshot.enabled,
                now = snapshot.now
            };

        // The receive moment uses the realtime clock, which Time.timeScale does not affect.
        _orbEventsReceivedAt = Time.realtimeSinceStartupAsDouble;
    }

    [TargetRpc]
    void TargetPersonalHazard(NetworkConnection target, PersonalHazardView view)
    {
        // A missing PlayerStats counts as alive. The dead path touches only the existing
        // _personalVisuals field.
        if (PlayerStats != null && PlayerStats.CurrentHP <= 0)
        {
            // A dead player's visuals are cleared, never recreated.
            _personalVisuals?.Clear();
            return;
        }

        PersonalVisuals().Receive(view);
    }

    [TargetRpc]
    void TargetPersonalStatus(NetworkConnection target,
                              int ice, int poison, int blood,
                              float slow, float healingReduction)
    {
        // Conditions update before the death check, so a dead player still receives status values;
        // only visuals are skipped.
        GetComponent<PlayerConditions>()?
            .SetOwnerPersonal(ice, poison, blood, slow, healingReduction);

        if (PlayerStats != null && PlayerStats.CurrentHP <= 0)
        {
            _personalVisuals?.Clear();
            return;
        }

        PersonalVisuals()
            .SetStatus(ice, poison, blood, slow, healingReduction);
    }

    // Portal entry confirm.
    [TargetRpc]
    void TargetPortalEntryPrompt(NetworkConnection target,
                                 uint portalId, uint promptToken,
                                 bool isReturn, bool show)
    {
        // Passed on unchanged; PlayerPortalPrompt handles token and show.
        PlayerPortalPrompt.Receive(this, portalId, promptToken, isReturn, show);
    }

    [TargetRpc]
    void TargetReportReminder(NetworkConnection target, bool due)
    {
        _checkedReportDay = DateTime.UtcNow.Date;
        // The |= makes the reminder sticky: a later due=false never clears a pending one. A due
        // report is ignored while HasRecentReport is true.
        _reportReminderPending |= due && !HasRecentReport(Time.realtimeSinceStartupAsDouble);
    }


    [TargetRpc]
    void TargetTradeRead(NetworkConnection target,
                          int seq, string what, string code, string json)
    {
        // Trade replies are forwarded as-is with no cache, unlike mail replies.
        TradeReadReceived?.Invoke(seq, what, code, json);
    }

    [TargetRpc]
    void TargetTradeResult(NetworkConnection target,
                           string requestId, string code, string json)
    {
        TradeResultReceived?.Invoke(requestId, code, json);
    }

    [ClientRpc]
    private void Rpc_show_CBT(GameObject onThisObject, string cbt_text_data, bool critical, string text_ocasion, ElementalDamage[] elementalParts, uint attackerNetId)
    {
        // When the target is not present on this client, sounds and effects are skipped too.
        if (onThisObject == null)
            return;

        PlayHitSounds(cbt_text_data, text_ocasion, elementalParts, attackerNetId);

        // A genuine critical hit shakes the screen; a dodged or absorbed
        // swing does not.
        if (critical && text_ocasion == "damage"
            && cbt_text_data != "Dodged" && cbt_text_data != "Absorbed")
        {
            ScreenShake.TryKickOnCriticalHit(
                VfxHits.IsLocalNetId(attackerNetId),
                VfxHits.IsLocal(onThisObject));
        }

        // Only damage text that parses as a positive integer leaves a floor mark: "250" does,
        // while "0" or "Dodged" does not.
        if (text_ocasion == "damage" &&
            long.TryParse(cbt_text_data, out long landedDamage) &&
            landedDamage > 0)
        {
            VfxFloorMarks.Hit(onThisObject.transform);
        }

        VfxCombat.Instance.Number(attackerNetId, onThisObject,
                                  cbt_text_data, critical,
                                  text_ocasion, elementalParts);
    }


    [ClientRpc]
    public void Rpc_projectile_animation(GameObject from, GameObject to, int projectil_id, byte outcome)
    {
        // The swing sound needs an attacker with PlayerStats. The projectile visual is called
        // either way.
        if (from != null && from.TryGetComponent(out PlayerStats stats))
            CombatAudio.PlayerSwing(stats.PlayerSelectedClass_now,
                                    from.transform.position,
                                    VfxHits.IsLocal(from));
        VfxCombat.Instance.AutoProjectile(from, to, projectil_id, outcome);
    }

    [ClientRpc]
    public void Rpc_melee_animation(GameObject onThisObject, int attack_type, byte outcome)
    {
        // A target other than this player plays swing and impact with this player's class. This
        // player as target plays the blocked sound. A null target plays nothing. The melee visual
        // always runs.
        if (onThisObject != null && onThisObject != gameObject && PlayerStats != null)
        {
            CombatAudio.PlayerSwing(PlayerStats.PlayerSelectedClass_now,
                                    transform.position, isLocalPlayer);
            CombatAudio.PlayerImpact(PlayerStats.PlayerSelectedClass_now,
                                     onThisObject.transform.position,
                                     outcome, isLocalPlayer);
        }
        else if (onThisObject == gameObject)
        {
            CombatAudio.MonsterBlocked(onThisObject.transform.position,
                                       outcome, VfxHits.IsLocal(onThisObject));
        }
        VfxCombat.Instance.Melee(onThisObject, attack_type, outcome);
    }

    [ClientRpc]
    public void Rpc_monster_melee_animation(GameObject attacker, GameObject onThisObject, int attack_type, byte outcome)
    {
        // The blocked sound needs a target; the visual call does not.
        if (onThisObject != null)
            CombatAudio.MonsterBlocked(onThisObject.transform.position,
                                       outcome, VfxHits.IsLocal(onThisObject));
        VfxCombat.Instance.MonsterMelee(attacker, onThisObject, attack_type, outcome);
    }
}
