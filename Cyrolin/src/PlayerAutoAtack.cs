using Pathfinding;
using UnityEngine;
using Mirror;
using UnityEngine.SceneManagement;

public class PlayerAutoAtack : NetworkBehaviour
{

    PlayerGeneral PlayerGeneral;
    PlayerTargetController PlayerTargetController;
    PlayerStats PlayerStats;
    PlayerConditions PlayerConditions;
    PlayerSkills PlayerSkills;

    PlayerPVPDamage PlayerPVPDamage;
    PlayerAccountInfo PlayerAccountInfo;
    PlayerAnimatorC PlayerAnimatorC;
    PlayerMPSync _movement;

    public float enemy_distance;

    private bool cmd_stop_sent = false;
    private bool cmd_start_sent = false;
    private GameObject temp_AutoAttackThisEnemy;
    private bool waitingForImpactFrame = false;
    private GameObject pendingAttackTarget;
    private GameObject _lastSentAttackTarget;

    // Cached settings and components. Settings are refreshed when they change.
    private bool _dropOnLeave;
    private bool _attackWhileWalking;
    private int _hitMask;
    private Rigidbody2D _body;
    private AIPath _path;
    // Sight-raycast cache — Raycast_didItHit does a full 2D Raycast every call. Throttle so
    // the autoattack loop doesn't fire one per FixedUpdate while a target stays in range.
    private const float SIGHT_CHECK_INTERVAL = 0.12f;
    private float _nextSightCheck;
    private bool _targetInSight;
    private GameObject _sightTarget;
    // Per-target components used by the PVP checks.
    // Resolved on target change instead of GetComponent per attack tick.
    private PlayerPVPDamage _targetPvp;
    private PlayerStats _targetStats;
    private PlayerAccountInfo _targetAccount;

    void Awake()
    {
        PlayerGeneral = GetComponent<PlayerGeneral>();
        PlayerConditions = GetComponent<PlayerConditions>();
        PlayerTargetController = GetComponent<PlayerTargetController>();
        PlayerStats = GetComponent<PlayerStats>();
        PlayerSkills = GetComponent<PlayerSkills>();
        PlayerPVPDamage = GetComponent<PlayerPVPDamage>();
        PlayerAccountInfo = GetComponent<PlayerAccountInfo>();
        PlayerAnimatorC = GetComponent<PlayerAnimatorC>();
        _movement = GetComponent<PlayerMPSync>();
        _body = GetComponent<Rigidbody2D>();
        _path = GetComponent<AIPath>();
        _hitMask = LayerMask.GetMask("Coliders", "Enemy", "Player");
        // The event is static, so OnDestroy must unsubscribe or the event keeps calling this
        // destroyed instance.
        TargetingSettings.Changed += CacheSettings;
        CacheSettings();
    }

    private void CacheSettings()
    {
        _dropOnLeave = TargetingSettings.DropOnLeave;
        _attackWhileWalking = TargetingSettings.AttackWhileWalking;
    }

    void Start()
    {
        // Subscribe to attack end event for proper impact frame timing
        if (PlayerAnimatorC != null && isLocalPlayer)
        {
            PlayerAnimatorC.OnAttackImpactFrame += OnAttackImpactFrame;
            PlayerAnimatorC.OnAttackEnd += OnAttackEnd;
        }
    }

    void OnDestroy()
    {
        TargetingSettings.Changed -= CacheSettings;
        if (PlayerAnimatorC != null)
        {
            PlayerAnimatorC.OnAttackImpactFrame -= OnAttackImpactFrame;
            PlayerAnimatorC.OnAttackEnd -= OnAttackEnd;
        }
    }

    private void OnAttackEnd(bool reachedImpactFrame)
    {
        // If the attack ended without reaching the impact frame, reset state so the next
        // attack can be started again.
        if (!reachedImpactFrame && waitingForImpactFrame)
        {
            Debug.LogWarning("[WARNING][PlayerAutoAtack] Attack ended before impact frame was reached. Resetting state.");
            waitingForImpactFrame = false;
            pendingAttackTarget = null;
            cmd_start_sent = false;
        }
        // Let the next attack start with a fresh raycast.
        _nextSightCheck = 0f;
    }

    private void OnAttackImpactFrame()
    {
        // Ignores impact frames for swings that were cancelled or not started here.
        if (!waitingForImpactFrame)
        {
            return;
        }

        waitingForImpactFrame = false;
        DeliverPendingAttack();
    }

    private void DeliverPendingAttack()
    {
        if (pendingAttackTarget != null && PlayerTargetController.GetCurrentTarget() == pendingAttackTarget && IsTargetValidForAttack(pendingAttackTarget))
        {
            // Re-gated at send time: the movement component decides whether another
            // attack command may be sent for this target.
            if (!_movement.CanSendRetaliationAttack(pendingAttackTarget != _lastSentAttackTarget))
            {
                return;
            }
            CmdStartAA(pendingAttackTarget);
            // Remembered so the gate can tell a new target from a repeat; stop_AA clears it, so
            // the first start after a stop counts as new.
            _lastSentAttackTarget = pendingAttackTarget;
        }

        // Reached when delivered or when the target is no longer valid, so a dropped swing never
        // blocks the next start.
        pendingAttackTarget = null;
        cmd_start_sent = false;
        // Same as OnAttackEnd: reset the sight cache so the next autoattack tick raycasts again.
        _nextSightCheck = 0f;
    }

    private bool IsTargetValidForAttack(GameObject target)
    {
        if (target == null)
        {
            return false;
        }

        // Range and line-of-sight checks at delivery time, so the delayed path
        // can't deliver after the target walks away. Cheap rejections first.
        if (Vector2.Distance(target.transform.position, transform.position) > PlayerStats.AutoAttackRange)
        {
            return false;
        }

        if (!PlayerGeneral.Raycast_didItHit(gameObject, target, PlayerStats.AutoAttackRange, _hitMask))
        {
            return false;
        }

        return true;
    }

    void FixedUpdate()
    {

        // Only the owning client drives autoattack; on other clients this component does nothing
        // per tick.
        if (isLocalPlayer == false) { return; }

        if (PlayerTargetController.GetCurrentTarget() != null && isLocalPlayer == true)
        {
            playerToMobDistance();

            // Drop the target when it is far beyond attack range.
            if (_dropOnLeave && enemy_distance >= PlayerStats.AutoAttackRange + 10)
            {
                stop_AA(true);
                return;
            }

            // When attacking while walking is off, any movement pauses autoattack and
            // drops the queued attack.
            if (!_attackWhileWalking && IsMoving())
            {
                // Cleared before stop_AA so the queued swing is dropped rather than delivered at
                // the impact frame.
                waitingForImpactFrame = false;
                pendingAttackTarget = null;
                stop_AA(cancel_local_too: false);
                return;
            }

            //play AA if in range
            if (enemy_distance <= PlayerStats.AutoAttackRange)
            {
                AutoAttacking();
            }
            else if (enemy_distance >= PlayerStats.AutoAttackRange)
            {
                stop_AA(cancel_local_too: false);
            }

        }
        else
        {
            // No target — release the server-side autoattack.
            stop_AA(cancel_local_too: true);
        }

    }

    // True while the player is actually moving — covers both A* paths and
    // physics-driven movement of the Rigidbody.
    private bool IsMoving()
    {
        if (_body != null)
        {
            // A squared speed of 0.01 is a speed of 0.1 units per second; slower drift counts as
            // standing still.
            if (_body.linearVelocity.sqrMagnitude > 0.01f) { return true; }
        }
        if (_path != null && _path.enabled)
        {
            return _path.velocity.sqrMagnitude > 0.01f;
        }
        return false;
    }

    [Command]
    public void CmdStartAA(GameObject AA_this_object)
    {

    }
    [Command]
    public void CmdStopAA()
    {

    }

    private void AutoAttacking()
    {
        // when player is alive, check for all condition for AA to work (auto atack can be used as long as it is not conditioned - client side conditions)
        if (PlayerStats.CurrentHP > 0 && !PlayerConditions.stunned && !PlayerSkills.is_casting)
        {
            GameObject candidate = PlayerTargetController.GetCurrentTarget();

            // Steady-state fast path: an attack on this enemy is already queued,
            // so there is nothing more to do this tick.
            if (waitingForImpactFrame && cmd_start_sent
                && candidate == pendingAttackTarget
                && candidate == temp_AutoAttackThisEnemy
                && candidate.CompareTag("Enemy"))
            {
                return;
            }

            // Refresh sight-target-keyed caches when the player targets a new entity.
            if (candidate != _sightTarget)
            {
                _sightTarget = candidate;
                _targetPvp = candidate.GetComponent<PlayerPVPDamage>();
                _targetStats = candidate.GetComponent<PlayerStats>();
                _targetAccount = candidate.GetComponent<PlayerAccountInfo>();
                _nextSightCheck = 0f;
            }

            // Throttle the Raycast_didItHit call. Most FixedUpdate ticks reuse the cached
            // _targetInSight result until the next throttle window.
            if (Time.time >= _nextSightCheck)
            {
                // At most one raycast per 0.12 s; setting _nextSightCheck to 0 forces a raycast on
                // the next tick.
                _nextSightCheck = Time.time + SIGHT_CHECK_INTERVAL;
                _targetInSight = PlayerGeneral.Raycast_didItHit(gameObject, candidate, PlayerStats.AutoAttackRange, _hitMask);
            }

            if (_targetInSight)
            {
                if (candidate.tag == "Player") //attacking a player
                {
                    if ( PlayerPVPDamage.isPVPenabled && _targetPvp.isPVPenabled && _targetStats.CurrentHP > 0 )
                    {
                        // Mode rules apply only when the target is not PK-flagged now, neither
                        // side is in the arena flag and there is no combat target hint; otherwise
                        // the player is attacked in any mode.
                        if (!_targetAccount.PKflaggedNow && !PlayerPVPDamage.isInArena
                            && !PlayerTargetController.HasCombatTargetHint)
                        {
                            switch (PlayerGeneral.ObjectHelper.PVPmodeOn)
                            {
                                // HuntMode attacks only players marked isPlayerPK; PassiveMode
                                // never attacks players; any other mode attacks.
                                case "HuntMode":
                                    if (!_targetAccount.isPlayerPK) { stop_AA(cancel_local_too: true); return; }
                                    break;
                                case "PassiveMode":
                                    stop_AA(cancel_local_too: true);
                                    return;
                            }
                        }
                        start_AA();
                        return;
                    }
                    else
                    {
                        stop_AA(cancel_local_too: true);
                    }
                }
                else if (candidate.tag == "Enemy")
                {
                    start_AA();
                    return;
                }
            }
        }

        // Drop a leftover pending attack when no swing is waiting for its impact frame.
        if (!waitingForImpactFrame && pendingAttackTarget != null)
        {
            pendingAttackTarget = null;
            cmd_start_sent = false;
        }

    }

    public void playerToMobDistance()
    {
        // Precondition: the current target is non-null; FixedUpdate checks this before calling.
        enemy_distance = Vector2.Distance(
            PlayerTargetController.GetCurrentTarget().transform.position,
            this.transform.position);
    }

    void start_AA()
    {
        // Catch-up: a pending attack whose impact frame already passed is delivered now.
        if (!waitingForImpactFrame && pendingAttackTarget != null)
        {
            DeliverPendingAttack();
            return;
        }

        // CmdStart re-sends on target swap, or when no start is currently sent.
        if (PlayerTargetController.GetCurrentTarget() != temp_AutoAttackThisEnemy)
        {
            temp_AutoAttackThisEnemy = PlayerTargetController.GetCurrentTarget();
            cmd_stop_sent = false;

            // cmd_start_sent stays false if the animation could not start, so the next tick tries
            // again.
            if (StartAttackWithImpactTiming()) { cmd_start_sent = true; }
        }
        else if (!cmd_start_sent)
        {
            temp_AutoAttackThisEnemy = PlayerTargetController.GetCurrentTarget();
            cmd_stop_sent = false;

            if (StartAttackWithImpactTiming()) { cmd_start_sent = true; }
        }

    }

    private bool StartAttackWithImpactTiming()
    {
        if (PlayerAnimatorC != null)
        {
            GameObject currentTarget = PlayerTargetController.GetCurrentTarget();

            // The attack is sent when the animation reaches its impact frame.
            if (PlayerAnimatorC.TriggerAttackPredicted(currentTarget))
            {
                waitingForImpactFrame = true;
                pendingAttackTarget = currentTarget;
                return true;
            }

            // The animation could not be started; nothing is queued.
            return false;
        }
        else
        {
            // No animator — deliver immediately.
            pendingAttackTarget = PlayerTargetController.GetCurrentTarget();
            DeliverPendingAttack();
            return true;
        }
    }

    void stop_AA(bool cancel_local_too)
    {

        if (cancel_local_too == true)
        {
            waitingForImpactFrame = false;
            pendingAttackTarget = null;
            if (PlayerTargetController.GetCurrentTarget() != null)
            {
                cancel_local_target();
            }
        }

        // Don't null pendingAttackTarget if a swing is mid-flight: the impact-frame
        // callback will deliver pendingAttackTarget when it fires, even if we're out of
        // range now. Walking-cancel sets waitingForImpactFrame=false first so it's a no-op.
        if (!waitingForImpactFrame)
        {
            pendingAttackTarget = null;
        }

        // CmdStopAA is sent once per stop; start_AA clears cmd_stop_sent.
        if (cmd_stop_sent == false)
        {
            // Before the server load finishes nothing is sent and cmd_stop_sent stays false, so
            // the stop is retried on a later tick.
            if (PlayerGeneral.server_load_finish == false) { return; }

            cmd_stop_sent = true;
            cmd_start_sent = false;
            CmdStopAA();
            _lastSentAttackTarget = null;
        }
    }

    void cancel_local_target()
    {
        PlayerTargetController.DisableTargeting();
    }
}
