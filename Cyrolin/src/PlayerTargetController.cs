using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class PlayerTargetController : MonoBehaviour, ITickable
{
    private PlayerStats PlayerStats;
    private NetworkIdentity NetworkIdentity;
    private PlayerGuild PlayerGuild;
    private bool Attacking;
    private float PlayerEnemyActualSelectionRange = 5f;
    [SerializeField]
    private GameObject TargetToAttack;
    public GameObject attackArea;
    private int showSkillRange;

    /// <summary>Seconds of broken line of sight; -1 = sight clear.</summary>
    private float _losLostSeconds = -1f;

    /// <summary>Who last hit us (player or monster). Drives hit-back and the switch delay.</summary>
    public readonly List<Attacker> RecentAttackers = new();
    /// <summary>Time of the player's last manual clear; monster hit-back waits a grace after it.</summary>
    public float LastManualClearTime { get; private set; } = float.NegativeInfinity;

    private PlayerPVPDamage _combatPvp;
    private uint _combatRequest;
    private GameObject[] _combatCandidates;
    private Action<GameObject> _combatReply;
    private bool _combatRequireBypass = true;
    private GameObject _combatHint;
    private string _combatMode;
    private string _combatAccount;
    private uint _combatNetId;
    private NetworkConnection _combatConnection;
    /// <summary>Explicit tap/click target.</summary>
    private bool _tapped;

    /// <summary>How often line of sight to the target is checked.</summary>
    private const float SightPollSeconds = 0.15f;
    /// <summary>How long sight may stay blocked before the target drops.</summary>
    private const float SightDropSeconds = 2f;

    /// <summary>Sight poll clock.</summary>
    private float _sightPollAge;
    /// <summary>Inside SetTarget: the caller announces the new target, so keep the clear quiet.</summary>
    private bool _replacing;
    /// <summary>Cached settings, refreshed on the change event.</summary>
    private bool _dropOnLeave;
    private float _pickRangeUnits;

    /// <summary>A delayed hit-back, fired by the local OnTick.</summary>
    private GameObject _pendingHitBack;
    private bool _pendingIsPlayer;
    private float _pendingAt;

    private static MaterialPropertyBlock outlineBlock;

    /// <summary>Fires when the target changes (null when cleared).</summary>
    public event Action<GameObject> TargetChanged;

    /// <summary>True while the current target came from an explicit tap.</summary>
    public bool IsTappedTarget => _tapped && TargetToAttack != null;

    /// <summary>The combat hint still matches the current target, local player, connection, account and PvP mode.</summary>
    public bool HasCombatTargetHint
    {
        get
        {
            var targetGeneral = GetComponent<PlayerGeneral>();
            // The hint holds only while every value saved by ApplyCombatTarget still matches and
            // the target is still active.
            return _combatHint != null && _combatHint == TargetToAttack && _combatHint.activeInHierarchy &&
                   NetworkIdentity.isLocalPlayer && NetworkIdentity.isOwned && NetworkIdentity.netId == _combatNetId &&
                   NetworkClient.active && NetworkClient.ready && ReferenceEquals(_combatConnection, NetworkClient.connection) &&
                   targetGeneral != null && targetGeneral.ObjectHelper != null && targetGeneral.PlayerAccountInfo != null &&
                   targetGeneral.PlayerAccountInfo.PlayerAccount == _combatAccount && targetGeneral.ObjectHelper.PVPmodeOn == _combatMode;
        }
    }

    private void Awake()
    {
        PlayerStats = GetComponent<PlayerStats>();
        NetworkIdentity = GetComponent<NetworkIdentity>();
        PlayerGuild = GetComponent<PlayerGuild>();
        _combatPvp = GetComponent<PlayerPVPDamage>();
        if (_combatPvp != null) _combatPvp.CombatTargetReceived += OnCombatTargetReceived;
        if (_combatPvp != null) _combatPvp.HitBy += OnHitBy;
        TargetingSettings.Changed += OnTargetingSettingsChanged;
        AutoTargeting.Init();
        CacheSettings();
    }

    private void CacheSettings()
    {
        _dropOnLeave = TargetingSettings.DropOnLeave;
        _pickRangeUnits = TargetingSettings.PickRangeUnits;
    }

    private void Start()
    {
        if (NetworkIdentity.isLocalPlayer)
        {
            loadSkillRangeConfig();
            TickManager.Instance.RegisterTickable(this);

            // Esc clears the target, unless the chat owns the key.
            MenuEscape.Register(this, EscapeLayer.TargetClear,
                () => NetworkIdentity != null && NetworkIdentity.isLocalPlayer && TargetToAttack != null &&
                      ChatPanelController.Instance?.OwnsEscape != true,
                ManualClear);
        }
    }

    private void Update()
    {
        // Local only: in a scene every player runs here, and acting on Esc as another
        // player would close **YOUR** window.
        if (NetworkIdentity.isLocalPlayer && TargetToAttack != null && Input.GetKeyDown(KeyCode.Escape))
        {
            if (ChatPanelController.Instance?.OwnsEscape != true && MenuEscape.TryTakeEscape(this, EscapeLayer.TargetClear))
            {
                // ManualClear: MenuEscape said the keypress is yours.
                ManualClear();
            }
        }
    }

    // Local only: fires a delayed hit-back and drops the target when it leaves range or stays out of sight.
    public void OnTick(float deltaTime)
    {
        if (!NetworkIdentity.isLocalPlayer) return;
        var position = (Vector2)transform.position;

        // The pending hit-back runs even when there is no target or range dropping is off.
        if (_pendingHitBack != null && Time.time >= _pendingAt)
        {
            var who = _pendingHitBack;
            _pendingHitBack = null;
            // Moved during the delay: stay on the hunted one.
            if (TargetingSettings.HitBackWhileMoving || !IsMoving()) HitBack(who, _pendingIsPlayer);
        }

        if (!Attacking || TargetToAttack == null)
        {
            return;
        }

        if (!_dropOnLeave) return;
        
        var targetPosition = (Vector2)TargetToAttack.transform.position;
        var toTarget = targetPosition - position;
        // This field holds the last measured distance to the target. It does not hold a configured
        // range.
        PlayerEnemyActualSelectionRange = toTarget.magnitude;
        // The extra 1 unit of slack keeps a target standing near the edge of the pick range from
        // being dropped as it moves back and forth across it.
        if (PlayerEnemyActualSelectionRange > _pickRangeUnits + 1f)
        {
            DisableTargeting();
            return;
        }

        // Blocked sight starts the timer; clear sight resets it.
        _sightPollAge += deltaTime;
        if (_sightPollAge >= SightPollSeconds)
        {
            _sightPollAge = 0f;
            if (AutoTargeting.InSight(position, toTarget, PlayerEnemyActualSelectionRange)) _losLostSeconds = -1f;
            else if (_losLostSeconds < 0f) _losLostSeconds = 0f;
        }

        if (_losLostSeconds >= 0f)
        {
            _losLostSeconds += deltaTime;
            // The timer starts at the poll that first sees blocked sight, and polls come every
            // 0.15 s, so a target drops about 2.0 to 2.15 s after sight breaks.
            if (_losLostSeconds >= SightDropSeconds) DisableTargeting();
        }
    }

    private void OnDestroy()
    {
        MenuEscape.Unregister(this);
        StopTargetMark();
        CancelCombatTargetSelection();
        // Removed here so the settings event and the PvP events stop calling into a destroyed
        // component.
        if (_combatPvp != null) _combatPvp.CombatTargetReceived -= OnCombatTargetReceived;
        if (_combatPvp != null) _combatPvp.HitBy -= OnHitBy;
        TargetingSettings.Changed -= OnTargetingSettingsChanged;
        if (NetworkIdentity.isLocalPlayer && TickManager.Instance != null)
            TickManager.Instance.UnregisterTickable(this);
    }

    public void DisableTargeting()
    {
        CancelCombatTargetSelection();
        _combatHint = null;

        var dying = TargetToAttack;
        // Death is read before the target is cleared, because the after-kill pick depends on it.
        var wasDead = dying != null && (dying.CompareTag("Enemy")
            ? dying.TryGetComponent(out EnemyStats e) && e.CurrentHP <= 0f
            : dying.CompareTag("Player") && dying.TryGetComponent(out PlayerStats p) && p.CurrentHP <= 0f);
        SetTargetOutline(false);
        StopTargetMark();

        TargetToAttack = null;
        Attacking = false;
        _tapped = false;
        _losLostSeconds = -1f;
        // Setting the poll clock to full makes the first tick on the next target check sight at
        // once.
        _sightPollAge = SightPollSeconds;
        // While ApplyTarget is swapping targets, a null announcement and the after-kill pick would
        // both be wrong, so stop here.
        if (_replacing) return; // handoff; the caller announces the new target
        if (dying != null) TargetChanged?.Invoke(null);

        // After a kill, pick the next target.
        if (wasDead && TargetingSettings.AfterKill == 1)
        {
            var mobPick = AutoTargeting.Pick(gameObject, null);
            // The dead target is skipped so the corpse is not picked again.
            if (mobPick != null && mobPick != dying) SetTarget(mobPick);
            AutoTargeting.RequestPlayer(gameObject, selected =>
            {
                if (selected == null) return;
                // A mob picked while this was pending may win.
                var cur = TargetToAttack;
                // The player request answers later, so a mob chosen in the meantime is compared by
                // distance before it is replaced.
                if (cur != null && cur.CompareTag("Enemy") &&
                    AutoTargeting.MonsterWins(Vector2.Distance(cur.transform.position, transform.position),
                                              Vector2.Distance(selected.transform.position, transform.position)))
                    return;
                SetCombatTarget(selected);
            });
        }
    }

    /// <summary>The player's own Esc / Free-attack: stand down and hold off monster hit-back briefly,
    /// so their own key doesn't instantly re-find the same target.</summary>
    public void ManualClear()
    {
        // The pending hit-back is cleared first so it cannot set a target again right after the
        // clear. The clear time is recorded last.
        _pendingHitBack = null;
        DisableTargeting();
        LastManualClearTime = Time.time;
    }

    // Local player only.
    private void OnHitBy(GameObject attacker, bool mayHitBack)
    {
        if (attacker == null || !NetworkIdentity.isLocalPlayer) return;

        float now = Time.time, streakStart = now;
        for (int i = RecentAttackers.Count - 1; i >= 0; i--)
        {
            var a = RecentAttackers[i];
            // Entries with no hits for 30 s, or whose object is gone, are removed. Each attacker
            // keeps one entry.
            if (a.Who == null || now - a.LastHit > 30f) RecentAttackers.RemoveAt(i);
            else if (a.Who != attacker) continue;
            else
            {
                // A hit within 5 s of the last one continues the streak. Hits at 0, 3 and 7 s give
                // FirstHit 0. A next hit at 13 s (a 6 s gap) starts a new streak at 13.
                if (now - a.LastHit <= 5f) streakStart = a.FirstHit;
                RecentAttackers.RemoveAt(i);
            }
        }
        RecentAttackers.Add(new Attacker { Who = attacker, FirstHit = streakStart, LastHit = now });

        bool isPlayer = attacker.CompareTag("Player");
        // Players are hit back only when the hit allows it and the setting is on. Monsters always
        // get this far, and HitBackMonsters is checked later only when there is no target.
        if (!(isPlayer ? (mayHitBack && TargetingSettings.HitBackPlayers) : attacker.CompareTag("Enemy"))) return;

        var sync = GetComponent<PlayerMPSync>();
        sync.ReportRetaliationInput();
        // Going AFK also drops any hit-back still waiting.
        if (sync.IsRetaliationAfk) { _pendingHitBack = null; return; } // AFK: no hit-back.
        if (!TargetingSettings.HitBackWhileMoving && IsMoving()) return;

        float delay = TargetingSettings.HitBackDelaySeconds;
        if (delay > 0f)
        {
            // Only the first attacker is queued. Later hits during the delay don't replace it or
            // push back its time.
            if (_pendingHitBack == null)
            {
                _pendingHitBack = attacker;
                _pendingIsPlayer = isPlayer;
                _pendingAt = now + delay;
            }
            return;
        }
        HitBack(attacker, isPlayer);
    }

    private void HitBack(GameObject attacker, bool isPlayer)
    {
        var sync = GetComponent<PlayerMPSync>();
        sync.ReportRetaliationInput();
        // The delayed path arrives here after some time, so AFK state and whether the attacker is
        // still alive are checked again.
        if (sync.IsRetaliationAfk || attacker == null || !attacker.activeInHierarchy) return;

        // Players: a player target hit within the last 5 seconds keeps the focus.
        if (isPlayer)
        {
            if (attacker == TargetToAttack)
            {
                // The attacker is already the target, but its combat hint no longer matches, so it
                // is set again.
                if (!HasCombatTargetHint) SetCombatTarget(attacker);
            }
            else if (!(TargetToAttack != null && TargetToAttack.CompareTag("Player") && LastHitAge(TargetToAttack) <= 5f))
            {
                // Clearing the tap first stops TapLocks in ApplyTarget from refusing this
                // automatic pick.
                _tapped = false;
                SetCombatTarget(attacker);
            }
            return;
        }

        if (attacker == TargetToAttack || !attacker.TryGetComponent(out EnemyStats a) || a.CurrentHP <= 0f) return;
        if (TargetToAttack == null)
        {
            // The grace after a manual clear is the player's route out; respect it.
            if (TargetingSettings.HitBackMonsters && Time.time - LastManualClearTime >= 2f) SetTarget(attacker);
            return;
        }

        // Switch only when interrupting is on and the attacker's streak is long enough.
        if (TargetingSettings.Interrupt != 1 || StreakAge(attacker) < TargetingSettings.SwitchDelaySeconds) return;
        // The current mob is kept when it has under 25% HP left. With MaxHP 400, that means below
        // 100. The MaxHP > 0 check skips mobs with no HP scale.
        if (TargetingSettings.FinishLow
            && TargetToAttack.TryGetComponent(out EnemyStats cur) && cur.MaxHP > 0 && cur.CurrentHP < cur.MaxHP * 0.25f)
            return;
        SetTarget(attacker);
    }

    private bool IsMoving() =>
        TryGetComponent(out Rigidbody2D rb) && rb.linearVelocity.sqrMagnitude > 0.01f;

    private float LastHitAge(GameObject who)
    {
        for (int i = 0; i < RecentAttackers.Count; i++)
            if (RecentAttackers[i].Who == who) return Time.time - RecentAttackers[i].LastHit;
        // An attacker with no entry counts as never having hit us, so it never holds the focus.
        return float.PositiveInfinity;
    }

    private float StreakAge(GameObject who)
    {
        for (int i = 0; i < RecentAttackers.Count; i++)
            if (RecentAttackers[i].Who == who) return Time.time - RecentAttackers[i].FirstHit;
        return 0f;
    }


    public struct Attacker { public GameObject Who; public float FirstHit, LastHit; }

    void loadSkillRangeConfig()
    {
        // With no saved value, the skill range area is shown.
        showSkillRange = PlayerPrefs.GetInt("SkillRange",1);
        if (showSkillRange == 1)
        {
            attackArea.SetActive(true);
        }else
        {
            attackArea.SetActive(false);
        }
    }
        
    //Set Target
    public void SetTarget(GameObject targetObject)
    {
        ApplyTarget(targetObject, tapped: false, manual: false);
    }

    /// <summary>Click / Tab: manual target request.</summary>
    public bool SetManualTarget(GameObject targetObject)
    {
        return ApplyTarget(targetObject, tapped: false, manual: true);
    }

    /// <summary>One left-click: a tapped target, which TapLocks can hold against automatic picks.</summary>
    public void SetTappedTarget(GameObject targetObject)
    {
        ApplyTarget(targetObject, tapped: true, manual: true);
    }

    private bool ApplyTarget(GameObject targetObject, bool tapped, bool manual)
    {
        // Town banners cannot be targeted; a manual attempt gets a chat notice.
        EnemyStats enemyTargetStats = null;
        if (targetObject != null && targetObject.TryGetComponent(out enemyTargetStats) && enemyTargetStats.IsTownBanner)
        {
            var ownerPlayer = GetComponent<PlayerGeneral>();
            if (manual && ownerPlayer != null && ownerPlayer.isLocalPlayer)
            {
                if (ownerPlayer.ObjectHelper?.NotificationHandler != null)
                    ownerPlayer.DeliverChatNoticeVars("ui.town.refused.banner",
                        new[] { enemyTargetStats.TownHostServer ?? "" });
            }
            return false;
        }
        // Automatic picks don't steal a locked tap.
        if (!tapped && !manual && TargetingSettings.TapLocks && IsTappedTarget && targetObject != TargetToAttack)
            return false;

        // Was this target already shown as tapped? Picking it again keeps the tap.
        bool claim = !tapped && targetObject != null && targetObject == TargetToAttack && _tapped;

        var oldTarget = TargetToAttack;
        _replacing = true;
        // The finally resets _replacing even if clearing throws. If it stayed set, later clears
        // would go silent.
        try { DisableTargeting(); }
        finally { _replacing = false; }

        Attacking = true;
        TargetToAttack = targetObject;
        _tapped = targetObject != null && (tapped || claim);
        // Choosing the same object again does not fire TargetChanged.
        if (oldTarget != TargetToAttack) TargetChanged?.Invoke(TargetToAttack);

        SetTargetOutline(TargetingSettings.Outline);
        StartTargetMark(TargetToAttack);
        // Manual picks of living mobs 310 and 311 ask the server for a combat target.
        if (manual && enemyTargetStats != null && enemyTargetStats.CurrentHP > 0f)
            if (enemyTargetStats.MobID == 310 || enemyTargetStats.MobID == 311)
                RequestCombatTargetSelection(new[] { targetObject }, null);
        return true;
    }

    private VfxHandle _targetMark;

    /// <summary>Attaches wo_target to the target.</summary>
    private void StartTargetMark(GameObject target)
    {
        if (target == null) return;
        var spot = new VfxSpot { Follow = target.transform, Anchor = VfxAnchor.Body, Local = true };
        _targetMark = VfxPlayer.Instance.Play("wo_target", in spot);
    }

    private void StopTargetMark()
    {
        // An invalid handle means no mark is showing. DisableTargeting stops the mark before each
        // new one starts, so only one is ever shown.
        if (!_targetMark.IsValid) return;
        VfxPlayer.Instance.Stop(_targetMark, immediate: true);
        _targetMark = VfxHandle.None;
    }

    /// <summary>Turns the target's outline on or off. Monster or player.</summary>
    private void SetTargetOutline(bool state)
    {
        // Objects tagged neither Enemy nor Player get no outline.
        if (TargetToAttack != null && TargetToAttack.tag == "Enemy")
            TargetToAttack.GetComponent<EnemyAnimator>().SetMaterialOutLineTarget(state); 
        
        if (TargetToAttack != null && TargetToAttack.tag == "Player")
            SetMaterialOutLineTarget(state, TargetToAttack.GetComponent<PlayerAnimatorC>().body_renderer);
    }

    /// <summary>Refreshes the cached settings and the outline.</summary>
    private void OnTargetingSettingsChanged()
    {
        CacheSettings();
        SetTargetOutline(TargetingSettings.Outline);
    }

    /// <summary>Cancels a pending combat target request.</summary>
    public void CancelCombatTargetSelection()
    {
        if (_combatPvp != null && _combatRequest != 0) _combatPvp.CancelCombatTargetRequest(_combatRequest);
        _combatRequest = 0;
        _combatCandidates = null;
        _combatReply = null;
    }

    /// <summary>Asks the server to choose a combat target among the candidates; the reply gets
    /// the chosen one, or null when it is refused.</summary>
    public bool RequestCombatTargetSelection(GameObject[] candidates, Action<GameObject> reply, bool requireBypass = true)
    {
        // Only one request exists at a time, so a new request cancels the one before it.
        CancelCombatTargetSelection();
        _combatRequireBypass = requireBypass;
        if (_combatPvp == null || candidates == null || candidates.Length == 0) return false;
        _combatCandidates = candidates;
        _combatReply = reply;
        _combatRequest = _combatPvp.RequestCombatTargets(candidates);
        // A request id of 0 means the request was refused, so the leftover state is cleared and
        // false is returned.
        if (_combatRequest == 0) CancelCombatTargetSelection(); // request refused
        return _combatRequest != 0;
    }

    private void OnCombatTargetReceived(uint requestId, GameObject selected, bool bypassModeVeto, string mode)
    {
        // Stale or cancelled replies are ignored. A request id of 0 means nothing is pending.
        if (requestId != _combatRequest || _combatRequest == 0) return;
        // The reply is read before the cancel, because the cancel sets it to null.
        var reply = _combatReply;
        bool accepted = selected != null
            && (bypassModeVeto || !_combatRequireBypass)
            && !Array.IndexOf(_combatCandidates, selected).Equals(-1);
        CancelCombatTargetSelection();
        reply?.Invoke(accepted ? selected : null);
    }

    public void SetCombatTarget(GameObject target) => ApplyCombatTarget(target, tapped: false, manual: false);
    /// <summary>Click / Tab: manual combat target.</summary>
    public void SetManualCombatTarget(GameObject target) => ApplyCombatTarget(target, tapped: false, manual: true);
    public void SetTappedCombatTarget(GameObject target) => ApplyCombatTarget(target, tapped: true, manual: true);

    private void ApplyCombatTarget(GameObject target, bool tapped, bool manual)
    {
        if (!ApplyTarget(target, tapped, manual)) return;
        // A refused pick, or one that ended on a different object, records no hint.
        if (target == null || TargetToAttack != target) return;
        _combatHint = target;
        _combatMode = GetComponent<PlayerGeneral>().ObjectHelper.PVPmodeOn;
        _combatAccount = GetComponent<PlayerGeneral>().PlayerAccountInfo.PlayerAccount;
        // These values are a snapshot. HasCombatTargetHint turns false if any of them changes
        // later.
        _combatNetId = this.NetworkIdentity.netId;
        _combatConnection = NetworkClient.connection;
    }

    /// <summary>Shows or hides the red outline on a player's sprite through its property block.
    /// Hiding clears the whole block when no overlay or hit effect is active.</summary>
    public void SetMaterialOutLineTarget(bool state, SpriteRenderer target_renderer)
    {
        if (target_renderer == null) return;
        if (!state)
        {
            // One block is shared by all renderers. GetPropertyBlock overwrites it on each call,
            // so nothing carries over between renderers.
            outlineBlock ??= new MaterialPropertyBlock();
            target_renderer.GetPropertyBlock(outlineBlock);
            // If no outline was ever set on this renderer, it is left as it is.
            if (!outlineBlock.HasFloat(OutlineAlphaId)) return;

            // With no overlay or hit effect running, the whole block is removed. Otherwise only
            // the outline alpha is zeroed, so those effects stay.
            if (outlineBlock.GetFloat(OverlayBlendId) <= 0f
                && outlineBlock.GetFloat(HitEffectBlendId) <= 0f)
            {
                target_renderer.SetPropertyBlock(null);
                return;
            }

            outlineBlock.SetFloat(OutlineAlphaId, 0f);
            target_renderer.SetPropertyBlock(outlineBlock);
            return;
        }

        // The outline needs the effect material.
        PlayerAnimatorC.UseEffectMaterial(target_renderer);

        outlineBlock ??= new MaterialPropertyBlock();
        target_renderer.GetPropertyBlock(outlineBlock);
        outlineBlock.SetFloat(OutlineAlphaId, 1f);
        outlineBlock.SetColor(OutlineColorId, Color.red);
        target_renderer.SetPropertyBlock(outlineBlock);
    }

    /// <summary>
    /// Shader property IDs are looked up once and reused on every call.
    /// </summary>
    private static readonly int OutlineAlphaId      = Shader.PropertyToID("_OutlineAlpha");
    private static readonly int OutlineColorId      = Shader.PropertyToID("_OutlineColor");
    private static readonly int OverlayBlendId      = Shader.PropertyToID("_OverlayBlend");
    private static readonly int HitEffectBlendId    = Shader.PropertyToID("_HitEffectBlend");

    /// Is this object my target? Skills use it. No direct reference to the other object needed.
    public bool AmITarget(GameObject target)
    {
        if (target == TargetToAttack) return true;
        return false;
    }

    public GameObject GetCurrentTarget()
    {
        return TargetToAttack;
    }
}


public static class PowerArrows
{
    /// <summary>Arrows for other vs me: a rebirth gap gives width 1, or 2 from a gap of 5;
    /// with equal rebirths a level gap of 10 or more gives width 1. Up when the other is higher.</summary>
    public static (int Width, bool Up) For(int otherReb, int otherLvl, int myReb, int myLvl)
    {
        // For example, rebirths 7 against 2 give dr 5, so the result is (2, up). The rebirth gap
        // always decides before levels are looked at.
        int dr = otherReb - myReb;
        if (dr != 0) return (Math.Abs(dr) >= 5 ? 2 : 1, dr > 0);
        int dl = otherLvl - myLvl;
        // With equal rebirths, levels 50 against 58 give width 0, and 40 against 52 give (1,
        // down). Equal levels are never up.
        return (Math.Abs(dl) < 10 ? 0 : 1, dl > 0);
    }
}
