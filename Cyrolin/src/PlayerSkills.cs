/*
 * Holds a networked player's skill build and casting state on the client. Build state arrives as
 * JSON through TargetSkillBuildState. It is checked against the last revision and
 * SkillBuildCatalog.ValidateBuild, then stored and announced through SkillBuildUpdated. Change
 * requests go through BeginSkillBuildRequest, so only one is pending at a time, and each request
 * carries the last accepted revision. Casting runs two ways: remote copies play a bar and sound,
 * while the owner only keeps a deadline in ownerCastEndsAt. LocalCastStarted and OwnerCastStarted
 * share that deadline and the localCastAwaitsStart flag, so a locally started cast keeps its
 * request-time deadline when the server's start arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class PlayerSkills : NetworkBehaviour
{
    private SkillBuildData _currentSkillBuild;
    public SkillBuildData CurrentSkillBuild
    {
        get
        {
            // Returns a new SkillBuildData with cloned arrays, so a caller writing into SkillIds
            // or Modifiers leaves the stored build unchanged. It is null until a state is
            // accepted, and after an accepted state with available false.
            return _currentSkillBuild == null
                ? null
                : new SkillBuildData
                {
                    SkillIds = (int[])_currentSkillBuild.SkillIds.Clone(),
                    Modifiers = (SkillModifierBinding[])_currentSkillBuild.Modifiers.Clone()
                };
        }
    }

    public bool SkillBuildAvailable { get; private set; }
    public bool SkillBuildPending { get; private set; }
    /// <summary>
    /// Set to "requesting" by BeginSkillBuildRequest; otherwise replaced by the server's "result"
    /// string.
    /// </summary>
    public string SkillBuildResult { get; private set; } = "unavailable";
    public int SkillBuildRevision { get; private set; }
    public SkillBuildValidationError SkillBuildValidation { get; private set; }
    public PlayerStats.PlayerClass SkillBuildPlayerClass { get; private set; }
    public int SkillBuildLevel { get; private set; }
    public int SkillBuildRebirth { get; private set; }
    /// <summary>
    /// Raised after a server state is accepted and when a change request begins.
    /// </summary>
    public event Action SkillBuildUpdated;

    [Command]
    public void CmdRequestSkillBuild() { }

    [Command]
    public void CmdChangeSkill(int slot, int skillId, int revision) { }

    [Command]
    public void CmdChangeModifier(int slot, int modifierId, int skillId, int revision) { }

    [TargetRpc]
    public void TargetSkillBuildState(NetworkConnection target, string json)
    {
        // Packets over 8192 characters are dropped before parsing.
        if (!isLocalPlayer || string.IsNullOrEmpty(json) || json.Length > 8192)
            return;

        try
        {
            JObject payload = JObject.Parse(json);
            int revision = (int)payload["revision"];
            // Equal revisions are still applied, so a repeat of the current revision can update
            // pending and result. With revision 5 held, a packet with 4 is dropped and one with 5
            // or 6 is applied.
            if (revision < SkillBuildRevision)
                return;

            PlayerStats.PlayerClass playerClass =
                (PlayerStats.PlayerClass)(int)payload["playerClass"];
            int level = (int)payload["level"];
            int rebirth = (int)payload["rebirth"];
            bool available = (bool)payload["available"];

            // The build is only read when the packet marks it available.
            SkillBuildData build = available
                ? payload["build"].ToObject<SkillBuildData>()
                : null;
            // The build is checked against the class, level and rebirth from the same packet. A
            // failing build leaves every property and SkillBuildPending as they were.
            if (available && SkillBuildCatalog.ValidateBuild(
                    build,
                    new SkillUnlockContext(playerClass, level, rebirth))
                != SkillBuildValidationError.None)
                return;

            _currentSkillBuild = build;
            SkillBuildAvailable = available;
            SkillBuildPending = (bool)payload["pending"];
            SkillBuildRevision = revision;
            SkillBuildResult = (string)payload["result"];
            SkillBuildValidation =
                (SkillBuildValidationError)(int)payload["validation"];
            SkillBuildPlayerClass = playerClass;
            SkillBuildLevel = level;
            SkillBuildRebirth = rebirth;
            SkillBuildUpdated?.Invoke();
        }
        catch (Exception)
        {
            // Ignore a malformed server packet. The last validated build
            // remains the safest value to keep using on the client.
        }
    }

    public bool TryGetBuildCooldown(
        int slot, skill equipped, float reduction, out float seconds)
    {
        // Returns false when no build is held, or when the build's skill at this slot is not the
        // equipped skill. The slot must be an index inside SkillIds, and the first modifier bound
        // to that skill ID is used.
        seconds = 0f;
        if (_currentSkillBuild == null
            || _currentSkillBuild.SkillIds[slot] != equipped.SkillID)
            return false;

        SkillModifierId modifier = SkillModifierId.None;
        foreach (SkillModifierBinding binding in _currentSkillBuild.Modifiers)
        {
            if (binding.SkillId == equipped.SkillID)
            {
                modifier = binding.ModifierId;
                break;
            }
        }

        // A negative reduction is clamped, so -0.2 is passed as 0.
        seconds = SkillBuildCatalog.GetFinalCooldown(
            equipped.cd, Math.Max(0f, reduction), modifier);
        return true;
    }

    public void RequestSkillBuild()
    {
        if (isLocalPlayer) CmdRequestSkillBuild();
    }

    public void RequestSkillChange(int slot, int skillId)
    {
        if (!BeginSkillBuildRequest()) return;
        CmdChangeSkill(slot, skillId, SkillBuildRevision);
    }

    public void RequestModifierChange(
        int modifierSlot,
        SkillModifierId modifierId,
        int skillId)
    {
        if (!BeginSkillBuildRequest()) return;
        CmdChangeModifier(
            modifierSlot, (int)modifierId, skillId, SkillBuildRevision);
    }

    /// <summary>
    /// Refuses unless this is the local player with a build available and no request outstanding.
    /// SkillBuildPending is only cleared by a later server state whose "pending" field is false.
    /// </summary>
    private bool BeginSkillBuildRequest()
    {
        if (!isLocalPlayer || !SkillBuildAvailable || SkillBuildPending)
            return false;

        SkillBuildPending = true;
        SkillBuildResult = "requesting";
        SkillBuildUpdated?.Invoke();
        return true;
    }

    private PlayerGeneral PlayerGeneral;
    private PlayerStats PlayerStats;


    [Header("Skill data")]
    public List<skill> equipped_skills = new List<skill>();

    public bool main_skills_toggle = true;

    void Awake()
    {
        PlayerGeneral = GetComponent<PlayerGeneral>();
        main_skills_toggle = true;
        PlayerStats = GetComponent<PlayerStats>();
        PlayerGeneral = GetComponent<PlayerGeneral>();
    }
    public override void OnStartClient()
    {

    }

    /// <summary>
    /// Six null placeholders let LoadEquippedPlayerSkills assign by index; a server list longer
    /// than six would run past them.
    /// </summary>
    public override void OnStartLocalPlayer()
    {


        skill skill = null;
        equipped_skills.Add(skill);
        equipped_skills.Add(skill);
        equipped_skills.Add(skill);
        equipped_skills.Add(skill);
        equipped_skills.Add(skill);
        equipped_skills.Add(skill);
    }

    void Start()
    {
        if (isLocalPlayer)
        {
            // Only the local player's component is registered with the shared ObjectHelper.
            PlayerGeneral.ObjectHelper.PlayerSkills = this;
        }
    }

    [Command]
    public void CmdUseSkill(int skillpos, GameObject target) { }

    [Command]
    public void CmdSwapSkillSet(bool main_skills_toggle_on) { }

    [Header("Casting Bar")]
    [SerializeField] private float pieces = 20f;

    [TargetRpc]
    public void TargetLoadEquippedSkills(NetworkConnection target, int[] equ_skills)
    {
        LoadEquippedPlayerSkills(equ_skills);
    }

    [TargetRpc]
    public void TargetSkillCastRefused(
        NetworkConnection target, int skillpos, float currentMana)
    {
        // The refusal is forwarded only when both PlayerGeneral and its ObjectHelper exist.
        if (PlayerGeneral != null && PlayerGeneral.ObjectHelper != null)
            PlayerGeneral.ObjectHelper.RefundRefusedSkillCast(
                skillpos, currentMana);
    }

    [ClientRpc]
    public void RpcIsCasting(float time, int skillType)
    {
        bool offensive = IsAttackCast(skillType);

        // Remote clients run the casting bar and sound; the owning client
        // only tracks the cast deadline here.
        if (!isLocalPlayer)
        {
            kick_castingBar(time, offensive);
            StartCastSound(0, time);
            return;
        }

        // The limit coroutine is restarted for the remaining time. For example, at now 10 with a 2
        // second cast and no local start pending, the deadline is 12.25 and the wait is 2.25
        // seconds.
        float now = Time.realtimeSinceStartup;
        OwnerCastStarted(time, offensive, now);
        if (ownerCastLimit_co != null) StopCoroutine(ownerCastLimit_co);
        ownerCastLimit_co = is_casting
            ? StartCoroutine(OwnerCastLimit(ownerCastEndsAt - now))
            : null;
    }

    /// <summary>
    /// Added to every owner deadline.
    /// </summary>
    public const float OWNER_CAST_GRACE_SECONDS = 0.25f;
    private float ownerCastEndsAt = float.NegativeInfinity;
    private bool localCastAwaitsStart;
    private Coroutine ownerCastLimit_co;

    /// <summary>
    /// When a local start set the deadline, the flag is consumed and that deadline is kept. A
    /// deadline already passed leaves the cast flags unset: a 1 second local cast started at 10
    /// ends at 11.25, so a start arriving at 11.3 does not mark casting.
    /// </summary>
    internal void OwnerCastStarted(float seconds, bool offensive, float now)
    {
        if (localCastAwaitsStart)
            localCastAwaitsStart = false;
        else
            ownerCastEndsAt = now + seconds + OWNER_CAST_GRACE_SECONDS;

        if (now >= ownerCastEndsAt)
            return;

        is_casting = true;
        is_casting_offensive = offensive;
    }

    /// <summary>
    /// Only ends a cast that is still running, so a stale timer after stop_casting does nothing.
    /// </summary>
    internal void EndOwnerCastIfDue(float now)
    {
        if (is_casting && now >= ownerCastEndsAt)
            stop_casting();
    }

    /// <summary>
    /// The flag tells the next OwnerCastStarted to reuse this deadline instead of restarting it
    /// from the arrival time.
    /// </summary>
    internal void LocalCastStarted(float seconds, float now)
    {
        ownerCastEndsAt = now + seconds + OWNER_CAST_GRACE_SECONDS;
        localCastAwaitsStart = true;
    }

    private void LocalCastEnded()
    {
        // The owner's deadline is scheduled from the request time. Testing
        // that clock again on a dedup frame could suppress the real delivery.
        if(netIdentity != null && isLocalPlayer)
            NetDebug.CastDone(Time.realtimeSinceStartup);
        // Moving the deadline to negative infinity makes a late server start fail the now >=
        // ownerCastEndsAt test. The flag stays set, so that start is consumed and not rescheduled.
        if (localCastAwaitsStart)
            ownerCastEndsAt = float.NegativeInfinity;
    }

    private IEnumerator OwnerCastLimit(float seconds)
    {
        yield return new WaitForSecondsRealtime(seconds);
        // The handle is cleared before ending, so RpcIsCasting will not stop a finished coroutine.
        ownerCastLimit_co = null;
        EndOwnerCastIfDue(Time.realtimeSinceStartup);
    }

    public static bool IsAttackCast(int castKind)
    {
        // TRAVEL_CAST and any other negative value are never attack casts.
        if (castKind < 0)
            return false; // self-gated travel cast; no skill to classify

        // Only the damage, DOT and debuff kinds count as offensive; every other kind returns
        // false.
        switch ((skill.Stype)castKind)
        {
            case skill.Stype.target_damage:
            case skill.Stype.AOE_damage:
            case skill.Stype.target_DOT:
            case skill.Stype.target_debuff:
                return true;
            default:
                return false;
        }
    }

    [ClientRpc]
    public void Rpc_castingDone()
    {
        stop_casting();
    }

    void LoadEquippedPlayerSkills(int[] equ_skills)
    {
        // Each ID is looked up in the skill database and written over the placeholder at the same
        // index.
        for (int i = 0; i < equ_skills.Length; i++)
        {
            equipped_skills[i] = PlayerGeneral.ObjectHelper.skillDB.FetchSkillByID(equ_skills[i]);
        }
    }

    public readonly PlayerSkinFrames.CastStarts castStarts = new PlayerSkinFrames.CastStarts();

    /// <summary>
    /// Any running bar or timer is stopped first, so only one cast clock runs. The local deadline
    /// is then recorded before the bar or the plain timer starts.
    /// </summary>
    public void kick_castingBar(float seconds, bool offensive)
    {
        if (casting_co != null) { StopCoroutine(casting_co); }
        castStarts.Begin();
        if(netIdentity != null && isLocalPlayer)
            NetDebug.CastStarted(Time.realtimeSinceStartup, seconds);
        is_casting = true;
        is_casting_offensive = offensive;
        LocalCastStarted(seconds, Time.realtimeSinceStartup);
        if (CastingBar != null)
        {
            CastingBar.gameObject.SetActive(true);
            casting_co = StartCoroutine(fillCastingBar(seconds));
        }
        else
        {
            casting_co = StartCoroutine(CastingTimer(seconds));
        }

    }

    private IEnumerator CastingTimer(float seconds)
    {
        // Unlike fillCastingBar, this path does not call LocalCastEnded.
        yield return new WaitForSecondsRealtime(seconds);
        // Wall-clock wait: scaled-time casts keep the bar up (see fillCastingBar).
        is_casting = false;
        is_casting_offensive = false;
        castSound = CombatAudio.CastEnded(castSound);
    }

    public void StartCastSound(int skillId, float seconds)
    {
        // Any previous cue is ended first. A new cue starts only for a positive duration when
        // PlayerStats is known.
        castSound = CombatAudio.CastEnded(castSound);
        PlayerStats playerStats =
            PlayerGeneral != null ? PlayerGeneral.PlayerStats : null;
        if (seconds > 0f && playerStats != null)
            castSound = CombatAudio.CastStarted(
                playerStats.PlayerSelectedClass_now, skillId,
                transform, isLocalPlayer);
    }

    public const int TRAVEL_CAST = -1;

    /// <summary>
    /// Cue handle; each CombatAudio call returns the value to keep next.
    /// </summary>
    private int castSound;

    public GameObject CastingBar;
    public Coroutine casting_co;
    public GameObject SoundManager;

    /// <summary>
    /// The owner's limit coroutine is left running. When it fires it finds is_casting false and
    /// does nothing.
    /// </summary>
    public void stop_casting()
    {
        castSound = CombatAudio.CastEnded(castSound);
        if (casting_co != null) { StopCoroutine(casting_co); }
        if (CastingBar != null) { CastingBar.gameObject.SetActive(false); }
        is_casting = false;
        is_casting_offensive = false;
        LocalCastEnded();
    }
    
    public bool is_casting;
    public bool is_casting_offensive;

    private IEnumerator fillCastingBar(float castingTime)
    {
        // Wall-clock driven with a WaitUntil pump. The old scaled waits
        // never resumed while the simulation was paused, so offensive
        // casts (toggled out of pause for the cast's duration) hung with
        // the bar stuck full indefinitely instead of ending.
        var wait = new CastStepWait();
        float start = Time.realtimeSinceStartup;
        Image loadbar = CastingBar.GetComponent<Image>();
        loadbar.fillAmount = 0.0f;
        // Each step sets the fill before waiting. With 2 seconds and 20 pieces, step i shows i/20
        // and waits until start + 0.1·i. Steps whose time has already passed skip the yield, so a
        // late frame catches up at once.
        for (int i = 1; i <= pieces; i++)
        {
            loadbar.fillAmount = i / pieces;
            wait.Until = start + castingTime * i / pieces;
            if (wait.keepWaiting) yield return wait;
        }
        CastingBar.gameObject.SetActive(false);
        is_casting = false;
        is_casting_offensive = false;
        loadbar.fillAmount = 0f;
        LocalCastEnded();
        // A network stop RPC may have retired this exact cue first; ending it
        // again is harmless and keeps actor-restore/offline completion snug.
        castSound = CombatAudio.CastEnded(castSound);
    }

    /// <summary>
    /// One instance is reused for every step, and it keeps waiting while real time is below Until.
    /// </summary>
    public sealed class CastStepWait : CustomYieldInstruction
    {
        public float Until;
        public override bool keepWaiting =>
            Time.realtimeSinceStartup < Until;
    }

}
