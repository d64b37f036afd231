using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class EnemyAnimator : NetworkBehaviour, ITickable
{
    public enum AnimationType
    {
        Attack1,
        Attack2,
        Death,
        Idle,
        WalkRight,
        WalkLeft,
        WalkUp,
        WalkDown,
        AttackLoop1Starter,
        AttackLoop1Loop,
        AttackLoop1Return,
        // Boss skill cues (translated in BossSkillClips).
        Summon,
        Devour,
        Enrage,
        Lightstruck,
        Orbcast,
        Attack3,
        Skill1,
        Skill2,
    }

    private bool isRegisteredWithTickManager = false;
    private System.Collections.Generic.Dictionary<AnimationType, float> animationSpeeds = null;
    [SerializeField] private Sprite[] currentAnimationFrames;
    [SerializeField] private int currentFrameIndex;
    [SerializeField] private float frameTimer;
    public SpriteRenderer spriteRenderer;
    private Dictionary<AnimationType, Sprite[]> animationReferences;
    // Vertical variants ("<clip>up"/"<clip>down") by exact key; PlayAnimation
    // falls back to animationReferences when a variant is missing.
    private Dictionary<string, Sprite[]> verticalClips;
    // Loaded once the monster's kind art has downloaded; nothing before.
    private bool artRequested, artReady, destroyed;
    private Sprite pendingSprite;
    private bool pendingSpriteDraw;
    private int requestedKind;
    private IDisposable artRequest;
    private bool pendingAttack;
    private AnimationType? pendingAnimation;
    // The playing frames are a boss skill clip: a new attack does not cut it off
    // while it is still running.
    private bool bossSkillClip;
    private int clipSerial;
    // Where the monster aimed the attack that arrived before its art, so the
    // attack still plays once the art lands.
    private Vector2? pendingAttackTarget;

    // Effect set of the playing boss skill clip, played once its frame is
    // reached; null when the clip has none.
    private MonsterAttackFx clipFrameFx;

    // Facing of the playing clip: 0 down, 1 left, 2 right, 3 up.
    private int clipFacing = 2;
    // The missing-clip note for boss skills is logged once.
    private bool bossSkillMissLogged;

    // Clip state
    [SerializeField] private bool isCurrentAnimationLooping = true;
    [SerializeField] private bool isCurrentAnimationInterruptable = true;
    [SerializeField] private bool isAnimationComplete;
    [SerializeField] private bool isFacingLeft;
    [SerializeField] private bool isDeathPlayed;

    private const float DEATH_FADE_SECONDS = 0.6f;
    private float deathFadeTimer = -1f;
    [SerializeField] private AnimationType currentAnimationType;
    public SpriteManager spriteManager;
    public float baseFrameRate = 12f;
    public float HorizontalVerticalDetectionThreshold = 0.5f;
    EnemySettings EnemySettings;
    private MaterialPropertyBlock bodyProps;
    private static readonly int GhostBlendId = Shader.PropertyToID("_GhostBlend");
    private static readonly int OutlineAlphaId = Shader.PropertyToID("_OutlineAlpha");
    private static readonly int OutlineColorId = Shader.PropertyToID("_OutlineColor");
    [SerializeField] private Material gildedMaterial;
    private Material baseSharedMaterial;
    private Material gildedInstance;
    private bool gilded;
    // Hit flash and outline are declined while gilded; otherwise they step
    // aside to a dedicated flash/outline material.
    [SerializeField] private Material effectMaterial;
    private bool hitFlashOn;
    private bool outlineOn;
    private float loopAttackDuration;
    private float loopAttackTimer;
    private bool isInLoopAttack;
    private float targetGhostBlend = 0f;
    private float currentGhostBlend = 0f;
    private const float GHOST_BLEND_SPEED = 3f;
    private bool isGhostBlendChanging;
    private bool ghostLoop;
    private Vector3 previousPosition;
    private Vector3 currentPosition;
    private Vector3 movement;
    private Vector3 scaleVector;
    private Vector2 anchoredPos;
    private Vector3 nameplatePosition;
    // HP bar gap above the top of a large totem's idle pose.
    const float TOTEM_BAR_GAP = 0.06f;
    // Nameplate gap above the HP bar.
    const float TOTEM_NAMEPLATE_GAP = 0.2f;
    private const float MOVEMENT_THRESHOLD = 0.01f;
    private const float UPDATE_INTERVAL = 0.1f;
private float timeSinceLastCheck = 0f;
    public bool legacy_nameplate_pos_ran = false;
    private float idleChangeTimer = 0f;
private const float IDLE_CHANGE_COOLDOWN = 2f;
    private Vector2 cachedPosition;

    // Frame source tried before the sprite manager.
    public static Func<int, string, Sprite[]> FightFrames;

    // Shooter town totems: the volley (Attack1), the ground wave (Attack2) and
    // the zap (Attack3) are drawn from their timers instead of the frame clock.
    private string totemTown;
    private bool hasTownEffects;
    private TownTotemFx.Charge townVolley;
    private TownTotemFx.Charge townGround;
    private bool townAttackVisible;
    private TownTotemZapFx _townZapFx;
    private int _townVolleyFrameCount;
    private int _townGroundFrameCount;
    private int _townZapFrameCount;
    private float _townZapChargeAt = float.NegativeInfinity;
    private float _townZapReleaseAt = float.NegativeInfinity;

    private void Awake()
    {
        EnemySettings = GetComponent<EnemySettings>();
        previousPosition = transform.position;
        currentPosition = Vector3.zero;
        movement = Vector3.zero;
        scaleVector = Vector3.one;
        anchoredPos = Vector2.zero;
        cachedPosition = Vector2.zero;
        // The body stays hidden and blank until OnArtReady shows a clip.
        spriteRenderer.enabled = false;
        spriteRenderer.sprite = null;
        if (baseSharedMaterial == null) baseSharedMaterial = spriteRenderer.sharedMaterial;
    }

    // The spawn flash: bosses get their own, other monsters a row picked by
    // the difficulty step.
    [ClientRpc]
    public void RpcAnimSpawn()
    {
        if (IsBoss)
        {
            PlayBodyEffect("mo_boss_spawn", VfxAnchor.Body);
            return;
        }
        // Rows for ordinary monsters come from the current difficulty step.
        var spot = new VfxSpot { Follow = transform, Anchor = VfxAnchor.Body, Row = SpawnRow(PlayerStatsCache.Instance.DifficultyStep) };
        VfxPlayer.Instance.Play("mo_spawn", in spot, -1f);
    }

    // A boss crossing a phase threshold: a body flash.
    [ClientRpc]
    public void RpcBossPhase() => PlayBodyEffect("mo_boss_phase", VfxAnchor.Body);

    // Gilded skin: the body draws an instance of the gilded material instead of
    // its base material. Idempotent; the instance is destroyed with the monster.
    public void SetGilded(bool on)
    {
        if (spriteRenderer == null || on == gilded) return;
        if (on && gildedMaterial == null) return;  // asset not assigned: refuse rather than blank the mob
        // The base material is captured before the swap so that turning gilding off can restore
        // it.
        if (baseSharedMaterial == null) baseSharedMaterial = spriteRenderer.sharedMaterial;
        // There is one gilded instance per monster, made on first use, reused and destroyed in
        // OnDestroy.
        if (on && gildedInstance == null) gildedInstance = new Material(gildedMaterial);
        gilded = on;
        spriteRenderer.sharedMaterial = on ? gildedInstance : baseSharedMaterial;
        RefreshBodyMaterial();
    }

    // Hit flash on the body material; recorded but not shown while gilded.
    public void SetHitFlashOn(bool on)
    {
        if (hitFlashOn == on) return;
        hitFlashOn = on;
        RefreshBodyMaterial();
    }

    // The body's material is the base sprite material whenever it can be, and
    // the dedicated flash/outline material only while a body effect is on it —
    // hit flash, outline, or the ghost blend. Stepping back to the base
    // material strips the body property block. No-op under the gilded skin.
    private void RefreshBodyMaterial()
    {
        // While gilded, the flash and outline state is only recorded. SetGilded calls this on the
        // way back, so the state then applies.
        if (gilded || spriteRenderer == null || effectMaterial == null) return;
        if (baseSharedMaterial == null) baseSharedMaterial = spriteRenderer.sharedMaterial;
        bool body = hitFlashOn || outlineOn || currentGhostBlend > 0f;
        Material wanted = body ? effectMaterial : baseSharedMaterial;
        if (spriteRenderer.sharedMaterial != wanted) spriteRenderer.sharedMaterial = wanted;
        // Clearing the block drops the outline and ghost blend overrides together with the effect
        // material.
        if (!body && spriteRenderer.HasPropertyBlock()) spriteRenderer.SetPropertyBlock(null);
    }

    /// <summary>
    ///     Sets the nameplate's anchored Y to the sprite manager's value for the mob.
    /// </summary>
    public void UpdateNameplatePosition(int MobID)
    {
        _ = EnemySettings.NamePlate.transform.localPosition;
        anchoredPos = EnemySettings.NamePlate.rectTransform.anchoredPosition;
        float yVal = spriteManager.GetNameplatePosition(MobID);
        anchoredPos.y = yVal;
        EnemySettings.NamePlate.rectTransform.anchoredPosition = anchoredPos;
        _ = EnemySettings.NamePlate.transform.localPosition;
    }
    public void UpdateEnemySpriteScale(int MobID)
    {
        scaleVector.Set(1f, 1f, 1f);
        spriteRenderer.transform.localScale = scaleVector * spriteManager.GetSpriteScale(MobID);
    }

    // Asks the art loader for this monster kind's art; the clips exist once it
    // lands. Until then the body stays hidden.
    private void LoadAnimationReferences()
    {
        // Latched, so a monster sends at most one art request. After OnDestroy, none is sent.
        if (artRequested || destroyed) return;
        artRequested = true;
        // The kind is captured at request time. OnArtReady places totem labels for this kind.
        requestedKind = EnemySettings.EnemyStats.MobID;
        spriteRenderer.enabled = false;
        MonsterArtLoader.Subscribe(requestedKind, OnArtReady, out artRequest);
    }

    private void OnArtReady(bool ready)
    {
        // The art may land after the component is gone. Unity's == reports a destroyed component
        // as null, so the callback stops here.
        if (destroyed || this == null || !ready) return;
        LoadClips();
        artReady = true;
        // Marks the placeholder state as complete so the queued attack below is not held as an
        // attack in flight.
        isAnimationComplete = true;
        // A death queued before the art plays now. Its effects also play now, because PlayDeath
        // skipped them while the art was missing.
        if (isDeathPlayed)
        {
            bool hasDeath = animationReferences.ContainsKey(AnimationType.Death);
            if (hasDeath) PlayAnimation(AnimationType.Death);
            PlayDeathEffects(hasDeath);
        }
        else if (pendingAnimation == AnimationType.AttackLoop1Starter)
        {
            // A loop attack queued while the art was missing starts from the top.
            PlayLoopAttack(loopAttackDuration);
        }
        else if (pendingAttack) PlayAttack(pendingAttackTarget);
        else if (pendingAnimation.HasValue) PlayAnimation(pendingAnimation.Value);
        else if (animationReferences.ContainsKey(AnimationType.Idle))
        {
            PlayAnimation(AnimationType.Idle);
            PlayIdle();
        }

        // Large totem art places its labels off the idle pose's first frame.
        if (spriteManager.UsesLargeTotemArt(requestedKind)
            && animationReferences.TryGetValue(AnimationType.Idle, out var frames) && frames[0] != null)
            PlaceTotemLabels(requestedKind, frames[0]);

        // The body becomes visible only if a clip was actually set. Art with no Idle and nothing
        // queued stays hidden.
        spriteRenderer.enabled = currentAnimationFrames != null
                                 && currentAnimationFrames.Length > 0;
        // The queue is cleared after dispatch so a later art callback does not replay it.
        pendingAttack = false;
        pendingAttackTarget = null;
        pendingAnimation = null;
    }

    // Large totem art: size the sprite, then place the HP bar and the nameplate
    // a fixed gap above the top of the idle pose rather than at the sprite pivot.
    private void PlaceTotemLabels(int mobId, Sprite idleSprite)
    {
        // The scale is applied first so the sprite top below is measured at its final size.
        UpdateEnemySpriteScale(mobId);
        Vector3 spriteTop = spriteRenderer.transform.TransformPoint(0f, idleSprite.bounds.max.y, 0f);
        Canvas barCanvas = EnemySettings.HPBar_image.GetComponentInParent<Canvas>(true);
        Transform bar = barCanvas != null ? barCanvas.transform : null;
        var name = EnemySettings.NamePlate.transform;
        if (bar != null) SetLocalY(bar, spriteTop, TOTEM_BAR_GAP);
        SetLocalY(name, spriteTop, TOTEM_BAR_GAP + TOTEM_NAMEPLATE_GAP);
    }

    // The gap is applied in the label's own parent space: the bar and the
    // nameplate hang under different parents.
    private static void SetLocalY(Transform label, Vector3 spriteTop, float gap)
    {
        var p = label.localPosition;
        // The world-space sprite top is brought into the label's parent space, and the gap is
        // added there.
        p.y = label.parent.InverseTransformPoint(spriteTop).y + gap;
        label.localPosition = p;
    }

    // One clip's frames for this monster kind: the sprite-set variant first,
    // then the plain clip, each from FightFrames before the sprite manager.
    // Null when nothing has frames.
    private Sprite[] Frames(string clip)
    {
        int kind = EnemySettings.EnemyStats.MobID;
        string townKey = EnemySettings.EnemyStats.TownKey;
        // ?? binds tighter than ?:, so with no sprite set the variant lookup is skipped entirely.
        // An empty array from FightFrames is not null, so it blocks the sprite manager for that
        // name. The plain-clip retry below catches this.
        var frames = SpriteSet.Length > 0
                         ? FightFrames?.Invoke(kind, clip + SpriteSet)
                           ?? spriteManager.GetEnemyAnimation(kind, clip + SpriteSet, townKey)
                         : null;
        if (frames == null || frames.Length == 0)
            frames = FightFrames?.Invoke(kind, clip)
                     ?? spriteManager.GetEnemyAnimation(kind, clip, townKey);
        // Empty arrays are turned into null, so callers only ever see a clip with frames or null.
        return frames is { Length: > 0 } ? frames : null;
    }

    private void LoadClips()
    {
        animationReferences = new System.Collections.Generic.Dictionary<AnimationType, Sprite[]>();
        animationSpeeds = new System.Collections.Generic.Dictionary<AnimationType, float>();
        foreach (AnimationType t in Enum.GetValues(typeof(AnimationType)))
        {
            // Attack3 is loaded for town monsters only.
            if (t == AnimationType.Attack3 && !TownTotems.IsTown(EnemySettings.EnemyStats.TownKey)) continue;
            // Stationary props never get walk clips, so HasAnyWalkClip stays false for them.
            if (IsStationaryTownProp() && IsWalkAnimation(t)) continue;
            Sprite[] frames = Frames(GetAnimationName(t));
            if (frames == null) continue;
            animationReferences[t] = frames;
            // Boss skill clips take Attack1's speed factor. For example, baseFrameRate 12 with a
            // factor of 1.5 runs at 18 fps, about 0.056 s per frame.
            AnimationType speedClip = IsBossClip(t) ? AnimationType.Attack1 : t;
            animationSpeeds[t] = baseFrameRate * spriteManager.GetAnimationSpeed(EnemySettings.EnemyStats.MobID, speedClip);
        }
        // These counts drive the town attack timers. A count of 0 means the kind has no frames for
        // that attack.
        _townVolleyFrameCount = animationReferences.TryGetValue(AnimationType.Attack1, out var volley) ? volley.Length : 0;
        _townGroundFrameCount = animationReferences.TryGetValue(AnimationType.Attack2, out var ground) ? ground.Length : 0;
        _townZapFrameCount = animationReferences.TryGetValue(AnimationType.Attack3, out var zap) ? zap.Length : 0;
        verticalClips = new System.Collections.Generic.Dictionary<string, Sprite[]>();
        var verticalClipNames = new[]
        {
            "idleup", "idledown", "attackup", "attackdown", "attack2up", "attack2down",
            "deathup", "deathdown", "skill1up", "skill1down", "skill2up", "skill2down"
        };
        foreach (var vc in verticalClipNames)
        {
            var frames = Frames(vc);
            if (frames != null) verticalClips[vc] = frames;
        }
    }

    // Suffix of the current sprite set; changing it reloads the clips in place.
    public string SpriteSet { get; private set; } = "";
    public void SetSpriteSet(string set)
    {
        // Null counts as the empty set. Setting the same set again does not reload.
        if (set == null) set = "";
        if (set == SpriteSet) return;
        SpriteSet = set;
        RefreshClips();
    }

    // Reloads the clips and re-reads the playing one, keeping its frame index.
    public void RefreshClips()
    {
        if (!artReady || destroyed) return;
        // The vertical key is taken before the reload, from the last walk. A vertical variant is
        // preferred over the horizontal clip, as in PlayAnimation.
        string key = VerticalClipName(currentAnimationType, lastWalk);
        LoadClips();
        Sprite[] frames = key != null && verticalClips.TryGetValue(key, out var vertical)
            ? vertical
            : animationReferences.TryGetValue(currentAnimationType, out var horizontal) ? horizontal : null;
        if (frames == null) return;
        currentAnimationFrames = frames;
        // Keeps the playing frame when the new set is long enough. Otherwise it clamps: index 7 on
        // a 5-frame clip becomes 4.
        currentFrameIndex = Mathf.Min(currentFrameIndex, frames.Length - 1);
        SetAnimationSprite(frames[currentFrameIndex]);
    }

    void Start()
    {
        totemTown = TownTotemFx.ShooterTown(gameObject);
        LoadAnimationReferences();
        TickManager.Instance.RegisterTickable(this);
        isRegisteredWithTickManager = true;
        TownTotemFx.Register(totemTown, this);
        string muzzle = TownTotemFx.Id(totemTown, "muzzle");
        // Only towns with a muzzle effect id count as shooter towns. This flag also stops
        // RpcAnimAttack from playing plain attacks.
        hasTownEffects = muzzle != null;
        if (hasTownEffects) PreloadTownEffects(muzzle, VfxLibrary.Preload);
    }

    private static void PreloadTownEffects(string muzzle, Action<string> preload)
    {
        preload(VfxTable.Find(muzzle).Family);
        preload(VfxTable.Find("totem_zap_arc").Family);
    }

    public Vector3 TownCrown => TownTotemFx.Crown(spriteRenderer.transform);

    public TownTotemZapFx TownZapFx => _townZapFx ??= new TownTotemZapFx(this);

    public void BeginTownZap(float now)
    {
        _townZapChargeAt = now;
        _townZapReleaseAt = float.NegativeInfinity;
    }

    public void EndTownZap(float now, bool released)
    {
        _townZapChargeAt = float.NegativeInfinity;
        _townZapReleaseAt = released ? now : float.NegativeInfinity;
    }

    // The zap's charge holds frames 0..6 for 0.6 s at 12 fps; after the
    // release the clip plays on from frame 7. -1 when no zap frame shows.
    private int TownZapFrame(float now)
    {
        if (_townZapFrameCount == 0) return -1;
        // With no charge running, _townZapChargeAt is negative infinity, so now minus it is
        // positive infinity and the charge branch is skipped. Inside the charge, 0.25 s gives
        // frame 3, and frames never pass 6.
        if (now - _townZapChargeAt < 0.6f)
            return Mathf.Min(6, Mathf.FloorToInt((now - _townZapChargeAt) * 12f));
        // The release plays on from frame 7 at 12 fps. For example, 0.1 s after the release gives
        // 8.2, so frame 8. With no release, the value is infinite.
        float frame = (now - _townZapReleaseAt) * 12f + 7f;
        // The negated compare also turns an infinite frame into -1. Past the clip's last frame,
        // nothing shows.
        if (!(frame < _townZapFrameCount)) return -1;
        return Mathf.FloorToInt(frame);
    }

    public float BeginTownVolley(float now, out bool first)
    {
        first = townVolley.Begin(now);
        // Returns the time 0.8333333 s after the volley's start as recorded by the charge, not
        // after now.
        return townVolley.StartedAt + 0.8333333f;
    }

    public bool BeginTownGround(float now)
    {
        return townGround.Begin(now);
    }

    // Draws the town totem's running attacks; false when none is showing, so
    // the ordinary frame clock runs.
    private bool DrawTownAttack(float now)
    {
        // Town attacks are never drawn after death, so the Death clip keeps the frame clock.
        if (totemTown == null || isDeathPlayed) return false;
        int volleyFrame = townVolley.Frame(now, _townVolleyFrameCount);
        int groundFrame = townGround.Frame(now, _townGroundFrameCount);
        int zapFrame = TownZapFrame(now);
        if (volleyFrame < 0 && groundFrame < 0 && zapFrame < 0)
        {
            if (townAttackVisible)
            {
                townAttackVisible = false;
                // Marking the clip complete lets CheckMovement hand the body back to walk or idle
                // clips.
                isAnimationComplete = true;
                PlayIdle();
            }
            return false;
        }
        bool showGround = TownTotemFx.ShowGround(volleyFrame, groundFrame);
        // Zap frame 7 always shows. Otherwise the zap gives way while the volley is on frame 10 or
        // the ground wave on frame 5. Charge frames (below 7) show over the other attacks. Later
        // zap frames show only when neither of them is running.
        bool showZap = zapFrame >= 0
                       && (zapFrame == 7
                           || (volleyFrame != 10 && groundFrame != 5
                               && (zapFrame < 7 || (volleyFrame < 0 && groundFrame < 0))));
        AnimationType clip = showZap ? AnimationType.Attack3 : showGround ? AnimationType.Attack2 : AnimationType.Attack1;
        // isAnimationComplete is set first so that PlayAnimation's hold on an Attack1/Attack2 in
        // flight does not refuse the switch between town clips.
        if (!townAttackVisible || currentAnimationType != clip)
        {
            isAnimationComplete = true;
            PlayAnimation(clip);
            townAttackVisible = true;
        }
        // The timer's frame is clamped to the clip's last frame, so a clip shorter than the timer
        // expects holds its end.
        int frame = Mathf.Min(showZap ? zapFrame : showGround ? groundFrame : volleyFrame, currentAnimationFrames.Length - 1);
        if (frame != currentFrameIndex)
        {
            currentFrameIndex = frame;
            SetAnimationSprite(currentAnimationFrames[frame]);
        }
        return true;
    }

    // A pending art request is released here, so its memory goes with the monster.
    private void OnDestroy()
    {
        // Set first so a late art callback and LoadAnimationReferences both do nothing from here
        // on.
        destroyed = true;
        _townZapFx?.Dispose();
        TownTotemFx.Unregister(totemTown, this);
        if (gildedInstance != null) Destroy(gildedInstance);
        if (artRequested)
        {
            artRequested = false;
            if (spriteRenderer != null) spriteRenderer.sprite = null;
            currentAnimationFrames = null;
            animationReferences?.Clear();
            artRequest?.Dispose();
            artRequest = null;
        }
        if (isRegisteredWithTickManager)
        {
            TickManager.Instance.UnregisterTickable(this);
            isRegisteredWithTickManager = false;
        }
    }
    public void OnTick(float deltaTime)
    {
        // Nothing advances until the art has loaded. Queued requests wait in the pending fields.
        if (!artReady) return;
        if (isInLoopAttack && currentAnimationType == AnimationType.AttackLoop1Loop)
        {
            // The loop timer counts only while the Loop clip plays, not during the starter.
            loopAttackTimer += deltaTime;
            if (loopAttackTimer >= loopAttackDuration)
            {
                PlayAnimation(AnimationType.AttackLoop1Return);
            }
        }

        _townZapFx?.Tick(Time.time);
        // While a town attack is showing, its timers choose the frame and the frame clock does not
        // run.
        if (!DrawTownAttack(Time.time))
            AdvanceAnimationFrame(deltaTime);
        // Retries a sprite that SpriteAnimatorSystem.ShouldDraw declined on an earlier tick.
        DrawPendingSprite();
        UpdateDeathFade(deltaTime);
        timeSinceLastCheck += deltaTime;

        // Movement is sampled every 0.1 s, not every tick. Each check measures the distance since
        // the previous check.
        if (timeSinceLastCheck >= UPDATE_INTERVAL)
        {
            CheckMovement();
            timeSinceLastCheck = 0f;
        }
        // Ghost blend transition
        if (isGhostBlendChanging)
        {
            // At 3 per second, a full 0 to 1 blend takes about 0.33 s.
            currentGhostBlend = Mathf.MoveTowards(currentGhostBlend, targetGhostBlend, GHOST_BLEND_SPEED * deltaTime);
            SetBodyProperty(GhostBlendId, currentGhostBlend);
            // Keeps the body on the effect material while the blend is above zero, and returns it
            // to the base material once the blend reaches zero.
            RefreshBodyMaterial();
            if (Mathf.Approximately(currentGhostBlend, targetGhostBlend))
            {
                isGhostBlendChanging = false;
            }
        }
    }
    private void UpdateAnimationFrame()
    {
        AdvanceAnimationFrame(Time.deltaTime);
    }

    // The frame clock, deltaTime-driven: the same frames-per-second at any game rate.
    private void AdvanceAnimationFrame(float deltaTime)
    {
        if (currentAnimationFrames == null || currentAnimationFrames.Length == 0) return;

        frameTimer += deltaTime;

        // The frame time is the inverse of the clip speed. At 12 fps it is about 0.083 s.
        float frameTime = 1f / animationSpeeds[currentAnimationType];

        if (frameTimer >= frameTime)
        {
            // At most one frame advances per call. The surplus time carries over, so a long hitch
            // catches up over the next calls.
            float leftover = frameTimer - frameTime;
            frameTimer = leftover;

            if (isCurrentAnimationLooping)
            {
                currentFrameIndex = (currentFrameIndex + 1) % currentAnimationFrames.Length;
            }
            else
            {
                currentFrameIndex++;
                // Non-looping clips clamp at the last frame rather than wrap
                // back to the first one.
                if (currentFrameIndex >= currentAnimationFrames.Length)
                {
                    currentFrameIndex = currentAnimationFrames.Length - 1;
                    isAnimationComplete = true;

                    // The corpse fade starts once the Death clip holds its last frame.
                    if (currentAnimationType == AnimationType.Death)
                    {
                        StartDeathFade();
                        PlayIdle();
                        return;
                    }

                    // Handle loop attack state transitions
                    if (isInLoopAttack)
                    {
                        if (currentAnimationType == AnimationType.AttackLoop1Starter)
                        {
                            // Chain into the loop clip when the starter completes
                            PlayAnimation(AnimationType.AttackLoop1Loop);
                        }
                        else if (currentAnimationType == AnimationType.AttackLoop1Loop)
                        {
                            // Reset to beginning of loop clip
                            currentFrameIndex = 0;
                            isAnimationComplete = false;
                        }
                        else if (currentAnimationType == AnimationType.AttackLoop1Return)
                        {
                            // Return animation complete, go to idle
                            isInLoopAttack = false; // Now we can set it to false
                            PlayIdle();
                        }
                    }
                    else if (IsAttackLike(currentAnimationType))
                    {
                        // After an attack ends, the clip follows whatever movement happened since
                        // the last sample. previousPosition is reset here, so CheckMovement starts
                        // a fresh window.
                        currentPosition = transform.position;
                        movement = currentPosition - previousPosition;
                        previousPosition = currentPosition;

                        if (!IsStationaryTownProp() && movement.sqrMagnitude > 0.0001f)
                        {
                            // Vertical wins only when it exceeds 1.2 times the horizontal part. Up
                            // or down falls back to left or right when that walk clip is missing.
                            if (Math.Abs(movement.y) > Math.Abs(movement.x) * 1.2f)
                            {
                                if (movement.y > 0 && animationReferences.ContainsKey(AnimationType.WalkUp)) PlayWalkUp();
                                else if (movement.y < 0 && animationReferences.ContainsKey(AnimationType.WalkDown)) PlayWalkDown();
                                else if (movement.x < 0) PlayWalkLeft();
                                else PlayWalkRight();
                            }
                            else
                            {
                                if (movement.x < 0) PlayWalkLeft();
                                else PlayWalkRight();
                            }
                        }
                        else PlayIdle();
                        return;
                    }
                }
            }

            // Play the clip's attack effect once its frame is reached.
            if (clipFrameFx != null && currentFrameIndex >= clipFrameFx.Frame)
            {
                var fx = clipFrameFx;
                clipFrameFx = null;
                if (!isDeathPlayed)
                    MonsterAttackFxPlayer.PlayAttackerSide(this, fx, clipFacing, false);
            }

            // Update sprite
            if (currentFrameIndex < currentAnimationFrames.Length && currentAnimationFrames[currentFrameIndex] != null)
            {
                SetAnimationSprite(currentAnimationFrames[currentFrameIndex]);
            }
        }
    }

    private void SetAnimationSprite(Sprite sprite)
    {
        // Only the latest sprite is kept. If drawing is declined now, it is drawn on a later tick.
        pendingSprite = sprite;
        pendingSpriteDraw = true;
        DrawPendingSprite();
    }

    private void DrawPendingSprite()
    {
        if (!pendingSpriteDraw || spriteRenderer == null || !SpriteAnimatorSystem.ShouldDraw(spriteRenderer)) return;
        spriteRenderer.sprite = pendingSprite;
        pendingSpriteDraw = false;
    }

    void CheckMovement()
    {
        // A stationary prop never walks. Any clip other than idle, attacks and death returns to
        // idle. Resetting previousPosition keeps drift from building up.
        if (IsStationaryTownProp())
        {
            previousPosition = transform.position;
            if (currentAnimationType != AnimationType.Idle
                && currentAnimationType != AnimationType.Attack1
                && currentAnimationType != AnimationType.Attack2
                && currentAnimationType != AnimationType.Attack3
                && currentAnimationType != AnimationType.Death)
                PlayIdle();
            return;
        }
        if (currentAnimationType == AnimationType.Death)
            return;
        // An attack still playing, or any part of a loop attack, is not
        // replaced by a walk or idle clip.
        if ((IsAttackLike(currentAnimationType) && !isAnimationComplete) || isInLoopAttack)
            return;

        currentPosition = transform.position;
        movement = currentPosition - previousPosition;

        if (movement.sqrMagnitude > 0.0001f)
        {
            // Art without walk clips: there is no walk to play.
            if (!HasAnyWalkClip(animationReferences)) { previousPosition = currentPosition; return; }
            // With the threshold at 0.5, horizontal wins unless the vertical part is more than
            // twice the horizontal one. For example, x 0.3 and y 0.5 gives 0.3 > 0.25, so
            // horizontal.
            if (Math.Abs(movement.x) > Math.Abs(movement.y) * HorizontalVerticalDetectionThreshold)
            {
                if (movement.x > 0)
                {
                    if (currentAnimationType != AnimationType.WalkRight) PlayWalkRight();
                }
                else
                {
                    if (currentAnimationType != AnimationType.WalkLeft) PlayWalkLeft();
                }
            }
            else
            {
                // Vertical movement
                if (movement.y > 0)
                {
                    // Up or down without its walk clip plays WalkRight.
                    if (animationReferences.ContainsKey(AnimationType.WalkUp))
                    {
                        if (currentAnimationType != AnimationType.WalkUp) PlayWalkUp();
                    }
                    else
                    {
                        if (currentAnimationType != AnimationType.WalkRight) PlayWalkRight();
                    }
                }
                else if (movement.y < 0)
                {
                    if (animationReferences.ContainsKey(AnimationType.WalkDown))
                    {
                        if (currentAnimationType != AnimationType.WalkDown) PlayWalkDown();
                    }
                    else
                    {
                        if (currentAnimationType != AnimationType.WalkRight) PlayWalkRight();
                    }
                }
                else
                {
                    if (movement.x > 0) PlayWalkRight();
                    else PlayWalkLeft();
                }
            }
        }
        else
        {
            // Standing still returns to idle unless an Attack1, Attack2 or Death clip is showing.
            if (currentAnimationType != AnimationType.Idle
                && currentAnimationType != AnimationType.Attack1
                && currentAnimationType != AnimationType.Attack2
                && currentAnimationType != AnimationType.Death)
                PlayIdle();
        }
        previousPosition = currentPosition;
    }

    void PlayAttack1()
    {
        PlayAnimation(AnimationType.Attack1);
    }

    void PlayAttack2()
    {
        PlayAnimation(AnimationType.Attack2);
    }

    public void PlayAttack()
    {
        PlayAttack(null);
    }

    private void PlayAttack(Vector2? target)
    {
        if (isDeathPlayed) return;
        if (!artReady) { pendingAttack = true; pendingAttackTarget = target; LoadAnimationReferences(); return; }
        bool attack1 = animationReferences.ContainsKey(AnimationType.Attack1);
        bool attack2 = animationReferences.ContainsKey(AnimationType.Attack2);
        if (!attack1 && !attack2)
        {
            PlayIdle();
            return;
        }
        int kind = EnemySettings.EnemyStats.MobID;
        // Distance-based picking needs both clips, a target and a mapped kind. Everything else
        // picks evenly or plays the one clip the art has.
        if (attack1 && attack2 && target.HasValue && MonsterAttackFxMap.Has(kind))
        {
            // Mapped monsters pick their clip by the distance to the target.
            float dist = Vector2.Distance(transform.position, target.Value);
            if (MonsterAttackFxMap.PickClip(kind, dist, true, true, UnityEngine.Random.value) == MonsterAttackClip.Attack2)
                PlayAttack2();
            else
                PlayAttack1();
            return;
        }
        if (attack1 && attack2)
        {
            // Even pick between the two attacks.
            if (UnityEngine.Random.value < 0.5f) PlayAttack1();
            else PlayAttack2();
        }
        else if (attack1) PlayAttack1();
        else PlayAttack2();
    }

    public void PlayDeath()
    {
        // Repeated death calls do not stop effects or play death effects again.
        bool firstDeath = !isDeathPlayed;
        isDeathPlayed = true;
        // Effects still running on the monster stop with its death.
        if (firstDeath) VfxPlayer.Instance.StopAll(transform);
        
        // Disable targeting when enemy dies
        if (spriteManager.ObjectHelper.PlayerGeneral.PlayerTargetController.AmITarget(gameObject)) spriteManager.ObjectHelper.PlayerGeneral.PlayerTargetController.DisableTargeting();
       
        if (!artReady)
        {
            // The death waits for the clips like a pending attack does.
            pendingAnimation = AnimationType.Death;
            LoadAnimationReferences();
            return;
        }
        bool hasDeath = animationReferences.ContainsKey(AnimationType.Death);
        if (hasDeath) PlayAnimation(AnimationType.Death);
        else spriteRenderer.enabled = false;
        if (firstDeath) PlayDeathEffects(hasDeath);
    }

    // Begins the corpse fade once the Death clip holds its last frame; own art
    // only. Bosses have their own death effect, so the fade effect skips them.
    private void StartDeathFade()
    {
        // A timer at zero or above means the fade has started, so it starts only once.
        if (deathFadeTimer >= 0f || EnemySettings == null || EnemySettings.EnemyStats == null) return;
        if (!SpriteManager.IsOwnArt(EnemySettings.EnemyStats.MobID)) return;
        deathFadeTimer = 0f;
        if (!IsBoss) PlayBodyEffect("mo_death_fade", VfxAnchor.BodyPoint);
    }

    // Fades the body out over DEATH_FADE_SECONDS and hides it at zero.
    private void UpdateDeathFade(float deltaTime)
    {
        // Stops once the renderer is disabled, which also ends the fade when it reaches zero.
        if (deathFadeTimer < 0f || spriteRenderer == null || !spriteRenderer.enabled) return;
        deathFadeTimer += deltaTime;
        // Linear fade. For example, 0.3 s into a 0.6 s fade gives alpha 0.5.
        float alpha = Mathf.Clamp01(1f - deathFadeTimer / DEATH_FADE_SECONDS);
        var c = spriteRenderer.color;
        c.a = alpha;
        spriteRenderer.color = c;
        if (alpha <= 0f) spriteRenderer.enabled = false;
    }

    // Bosses get their own death effect; others get the fade effect only when
    // no Death clip plays. Every death leaves a floor mark.
    private void PlayDeathEffects(bool hasDeathClip)
    {
        if (IsBoss) PlayBodyEffect("mo_boss_death", VfxAnchor.BodyPoint);
        else if (!hasDeathClip) PlayBodyEffect("mo_death_fade", VfxAnchor.BodyPoint);   // no art clip: the effect IS the body
        VfxFloorMarks.Death(transform);
    }

    private bool IsBoss => EnemySettings != null && EnemySettings.EnemyStats != null
        && EnemySettings.EnemyStats.MonsterType_now == EnemyStats.MonsterType.boss;

    private void PlayBodyEffect(string effectId, VfxAnchor anchor)
    {
        var spot = new VfxSpot { Follow = transform, Anchor = anchor };
        VfxPlayer.Instance.Play(effectId, in spot, -1f);
    }

    public void PlayIdle()
    {
        if (!artReady || isDeathPlayed) return;
        // Idle is refused while the last sampled movement is non-zero.
        if (movement.sqrMagnitude > 0.0001f) return;
        // Idle changes are spaced at least 2 s apart. PlayAnimation zeroes idleChangeTimer, so the
        // first idle after another clip is not held back once the game clock passes 2 s.
        if (Time.time - idleChangeTimer < IDLE_CHANGE_COOLDOWN) return;

        if (animationReferences.TryGetValue(AnimationType.Idle, out var frames))
        {
            // Original art (mobs 1..31) idles on a peek frame of a walk clip;
            // all other art settles on its Idle clip.
            int mobId = EnemySettings.EnemyStats.MobID;

            if (mobId >= 1 && mobId <= 31 && !SpriteManager.IsOwnArt(mobId))
            {
                // The Idle clip branch runs about once in a million calls. Otherwise a random walk
                // clip plays.
                if (UnityEngine.Random.value < 0.999999f)
                {
                    AnimationType[] animationTypes = { AnimationType.WalkRight, AnimationType.WalkUp, AnimationType.WalkDown };
                    AnimationType animationType = animationTypes[UnityEngine.Random.Range(0, animationTypes.Length)];

                    if (animationReferences.TryGetValue(animationType, out Sprite[] selectedFrames))
                    {
                        if (selectedFrames.Length > 1)
                        {
                            // Skip if already showing this walk's peek frame.
                            if (currentAnimationType != animationType || currentFrameIndex != 1)
                            {
                                currentAnimationType = animationType;
                                currentAnimationFrames = selectedFrames;
                                // Starts the walk at frame 1 without looping. The frame clock then
                                // runs it to its last frame and holds there.
                                currentFrameIndex = 1;
                                SetAnimationSprite(selectedFrames[1]);
                                isCurrentAnimationLooping = false;
                            }
                        }
                    }
                }
                else if (currentAnimationType != AnimationType.Idle)
                {
                    currentAnimationType = AnimationType.Idle;
                    currentAnimationFrames = frames;
                    currentFrameIndex = 0;
                    SetAnimationSprite(frames[0]);
                    isCurrentAnimationLooping = true;
                }
            }
            else
            {
                if (currentAnimationType != AnimationType.Idle)
                    PlayAnimation(AnimationType.Idle);
            }

            // These resets run whenever an Idle clip exists, even when no new clip was set.
            frameTimer = 0f;
            isAnimationComplete = false;
            idleChangeTimer = Time.time;
        }
    }

    public static bool HasAnyWalkClip(System.Collections.Generic.Dictionary<AnimationType, Sprite[]> references)
    {
        if (references == null) return false;
        return references.ContainsKey(AnimationType.WalkRight) || references.ContainsKey(AnimationType.WalkLeft) || references.ContainsKey(AnimationType.WalkUp) || references.ContainsKey(AnimationType.WalkDown);
    }

    public void PlayWalkRight()
    {
        PlayAnimation(AnimationType.WalkRight);
    }

    public void PlayWalkLeft()
    {
        PlayAnimation(AnimationType.WalkLeft);
    }


    public void PlayWalkUp()
    {
        PlayAnimation(AnimationType.WalkUp);
    }

    public void PlayWalkDown()
    {
        PlayAnimation(AnimationType.WalkDown);
    }

    // The last walk clip played; it picks the vertical clip variants.
    private AnimationType lastWalk = AnimationType.WalkRight;

    // Walk clips never replace a stationary town prop's art.
    private static bool IsWalkAnimation(AnimationType animationType)
    {
        return animationType == AnimationType.WalkRight || animationType == AnimationType.WalkLeft
            || animationType == AnimationType.WalkUp || animationType == AnimationType.WalkDown;
    }

    // Town banners and the 310/311 props stand still.
    private bool IsStationaryTownProp()
    {
        var s = EnemySettings != null ? EnemySettings.EnemyStats : null;
        return s != null && (s.IsTownBanner || s.MobID == 310 || s.MobID == 311);
    }

    public void PlayAnimation(AnimationType animationType)
    {

        // A walk request on a stationary prop becomes idle, and is a no-op when idle already
        // shows.
        if (IsStationaryTownProp() && IsWalkAnimation(animationType))
        {
            if (!artReady)
            {
                // Before the art, idle is queued only when nothing else waits.
                if (!isDeathPlayed && !pendingAttack && !pendingAnimation.HasValue) pendingAnimation = AnimationType.Idle;
                LoadAnimationReferences();
                return;
            }
            if (currentAnimationType == AnimationType.Idle) return;
            animationType = AnimationType.Idle;
        }

        if (!artReady)
        {
            // Before the art, a death request marks the monster dead at once. After that, only
            // Death can be queued.
            if (!isDeathPlayed || animationType == AnimationType.Death)
            {
                if (animationType == AnimationType.Death) isDeathPlayed = true;
                // Attacks, the loop starter and death replace a queued clip;
                // anything else only fills an empty queue.
                if (animationType == AnimationType.Attack1 || animationType == AnimationType.Attack2
                    || animationType == AnimationType.AttackLoop1Starter || animationType == AnimationType.Death
                    || (!pendingAttack && !pendingAnimation.HasValue))
                    pendingAnimation = animationType;
            }
            LoadAnimationReferences();
            return;
        }
        int kindNow = EnemySettings.EnemyStats.MobID;
        // A new Attack1/Attack2 is held while a loop attack runs or while an Attack1, Attack2 or
        // boss skill clip is still playing.
        bool settle = animationType == AnimationType.Attack1 || animationType == AnimationType.Attack2;
        bool attackInFlight = !isAnimationComplete && (currentAnimationType == AnimationType.Attack1
                                                       || currentAnimationType == AnimationType.Attack2
                                                       || bossSkillClip);
        bool propSwitch = animationType != currentAnimationType && (kindNow == 310 || kindNow == 311);
        // A new attack does not cut a loop attack or an attack in flight short;
        // the 310/311 props may still switch to their other attack clip.
        bool holdAttack = settle && (isInLoopAttack || (attackInFlight && !propSwitch));
        // The ghost blend for kind 305 is set even when the clip below is held, missing or refused
        // after death.
        if (kindNow == 305)
        {
            if (animationType == AnimationType.AttackLoop1Starter || animationType == AnimationType.AttackLoop1Loop)
            {
                if (ghostLoop)
                {
                    targetGhostBlend = 1f;
                    isGhostBlendChanging = true;
                }
            }
            else if (animationType == AnimationType.AttackLoop1Return)
            {
                targetGhostBlend = 0f;
                isGhostBlendChanging = true;
            }
        }
        // After death, only the Death clip may start.
        if (isDeathPlayed && animationType != AnimationType.Death) return;

        isCurrentAnimationInterruptable = animationType switch
        {
            AnimationType.Death => false,
            AnimationType.Attack1 => false,
            AnimationType.Attack2 => false,
            AnimationType.AttackLoop1Starter => false,
            AnimationType.AttackLoop1Return => false,
            AnimationType.AttackLoop1Loop => false,
            _ => true
        };
        // The interruptable flag above is still updated for a held attack.
        if (holdAttack) return;

        if (animationReferences == null)
        {
            Debug.LogError("[ERROR][" + this.gameObject.scene.name + "][EnemyAnimator][PlayAnimation] animationReferences is null");
        }
        else
        {
            if (!animationReferences.ContainsKey(animationType))
            {
                Debug.LogError($"[ERROR][{this.gameObject.scene.name}][EnemyAnimator][PlayAnimation] No animation found for type {animationType}");
            }
            else
            {
                if (animationReferences.TryGetValue(animationType, out Sprite[] frames))
                {
                    if (animationType == AnimationType.WalkLeft || animationType == AnimationType.WalkRight
                        || animationType == AnimationType.WalkUp || animationType == AnimationType.WalkDown)
                        lastWalk = animationType;
                    string clipKey = VerticalClipName(animationType, lastWalk);
                    bool vertical = false;
                    // A vertical variant replaces the horizontal frames when the last walk was up
                    // or down and the art has that variant.
                    if (clipKey != null && verticalClips != null && verticalClips.TryGetValue(clipKey, out var vertFrames))
                    {
                        frames = vertFrames;
                        vertical = true;
                    }
                    // Any clip outside the loop attack ends it.
                    if (isInLoopAttack && animationType != AnimationType.AttackLoop1Starter
                        && animationType != AnimationType.AttackLoop1Loop
                        && animationType != AnimationType.AttackLoop1Return)
                        isInLoopAttack = false;
                    currentAnimationType = animationType;
                    bossSkillClip = false;
                    clipFrameFx = null;
                    // Every clip start bumps the serial. Callers holding an older serial in
                    // AdvanceFreshAttackToContact and AttackRelease then see a mismatch.
                    clipSerial++;
                    // Vertical clips face up (3) or down (0) from the last walk. Horizontal clips
                    // face left (1) or right (2).
                    clipFacing = vertical
                        ? (lastWalk == AnimationType.WalkUp ? 3 : 0)
                        : (isFacingLeft ? 1 : 2);
                    currentAnimationFrames = frames;
                    currentFrameIndex = 0;
                    frameTimer = 0f;
                    isAnimationComplete = false;
                    isCurrentAnimationLooping = IsLooping(animationType);
                    // A vertical clip carries its own facing, so the horizontal
                    // flip must not reach it.
                    if (animationType == AnimationType.WalkLeft) isFacingLeft = true;
                    else if (animationType == AnimationType.WalkRight) isFacingLeft = false;
                    spriteRenderer.flipX = isFacingLeft && !vertical
                                           && animationType != AnimationType.WalkUp
                                           && animationType != AnimationType.WalkDown;
                    // Zeroed so the next PlayIdle is not blocked by the cooldown.
                    idleChangeTimer = 0f;
                    if (currentAnimationFrames != null && currentAnimationFrames.Length > 0 && currentAnimationFrames[0] != null)
                    {
                        SetAnimationSprite(currentAnimationFrames[0]);

                        // Runs once per monster, on the first clip start with a first frame.
                        if (!legacy_nameplate_pos_ran)
                        {
                            setup_legacy_nameplate_pos(EnemySettings.EnemyStats.MobID);
                        }
                    }
                }
            }
        }
    }

    // Four-way facing from an aim vector: up/down win when the vertical part
    // is clearly larger, otherwise left or right.
    public static AnimationType AimFacing(Vector2 aim)
    {
        // The factor of 1.2 means aim (1, 1.3) faces up and aim (1, 1.1) faces right.
        if (Mathf.Abs(aim.y) > Mathf.Abs(aim.x) * 1.2f)
            return aim.y > 0f ? AnimationType.WalkUp : AnimationType.WalkDown;
        return aim.x < 0f ? AnimationType.WalkLeft : AnimationType.WalkRight;
    }

    // Maps an animation type to its vertical clip name while the last walk was
    // up or down. Returns null when the animation has no vertical counterpart
    // and the caller should fall back to the horizontal clip.
    public static string VerticalClipName(AnimationType animationType, AnimationType lastWalk)
    {
        // Only an up or down last walk has vertical variants. Null sends the caller to the
        // horizontal clip.
        if (lastWalk != AnimationType.WalkUp && lastWalk != AnimationType.WalkDown)
            return null;
        string suffix = lastWalk == AnimationType.WalkUp ? "up" : "down";
        if (animationType == AnimationType.Idle) return "idle" + suffix;
        if (animationType == AnimationType.Attack1) return "attack" + suffix;
        if (animationType == AnimationType.Attack2) return "attack2" + suffix;
        if (animationType == AnimationType.Death) return "death" + suffix;
        if (animationType == AnimationType.Skill1) return "skill1" + suffix;
        if (animationType == AnimationType.Skill2) return "skill2" + suffix;
        return null;
    }

    public static bool IsLooping(AnimationType animationType)
    {
        return animationType switch
        {
            AnimationType.Death => false,
            AnimationType.Attack1 => false,
            AnimationType.Attack2 => false,
            AnimationType.Attack3 => false,
            AnimationType.AttackLoop1Starter => false,
            AnimationType.AttackLoop1Return => false,
            AnimationType.Summon => false,
            AnimationType.Devour => false,
            AnimationType.Enrage => false,
            AnimationType.Lightstruck => false,
            AnimationType.Orbcast => false,
            AnimationType.Skill1 => false,
            AnimationType.Skill2 => false,
            _ => true
        };
    }

    // Boss skill clips count as attacks.
    private static bool IsAttackLike(AnimationType t) { return t == AnimationType.Attack1 || t == AnimationType.Attack2 || IsBossClip(t); }

    private static bool IsBossClip(AnimationType t) =>
        t == AnimationType.Summon || t == AnimationType.Devour || t == AnimationType.Enrage
     || t == AnimationType.Lightstruck || t == AnimationType.Orbcast
     || t == AnimationType.Skill1 || t == AnimationType.Skill2;

    // True once the art has loaded and carries the clip.
    public bool HasAnimation(AnimationType t)
        => artReady && animationReferences != null && animationReferences.ContainsKey(t);

    public bool IsDead => isDeathPlayed;

    public static string GetAnimationName(AnimationType animationType)
    {
        return animationType switch
        {
            AnimationType.Attack1 => "attack1",
            AnimationType.Attack2 => "attack2",
            AnimationType.Attack3 => "attack3",
            AnimationType.Death => "death",
            AnimationType.Idle => "idle",
            AnimationType.WalkRight => "walk",
            AnimationType.WalkLeft => "walk",
            AnimationType.WalkUp => "walkup",
            AnimationType.WalkDown => "walkdown",
            AnimationType.AttackLoop1Starter => "attackloop1_starter",
            AnimationType.AttackLoop1Loop => "attackloop1_loop",
            AnimationType.AttackLoop1Return => "attackloop1_return",
            AnimationType.Summon => "summon",
            AnimationType.Devour => "devour",
            AnimationType.Enrage => "enrage",
            AnimationType.Lightstruck => "lightstruck",
            AnimationType.Orbcast => "orbcast",
            AnimationType.Skill1 => "skill1",
            AnimationType.Skill2 => "skill2",
            _ => "idle"
        };
    }
    public void SetMaterialOutLineTarget(bool state)
    {
        // The colour is set only when turning on. Turning off zeroes the alpha.
        if (state) SetBodyProperty(OutlineColorId, Color.red);
        SetBodyProperty(OutlineAlphaId, state ? 1f : 0f);
        outlineOn = state;
        RefreshBodyMaterial();
    }
    private void SetBodyProperty(int id, float value)
    {
        bodyProps ??= new MaterialPropertyBlock();
        // The existing block is read first so that other body properties, such as the ghost blend,
        // survive.
        spriteRenderer.GetPropertyBlock(bodyProps);
        bodyProps.SetFloat(id, value);
        spriteRenderer.SetPropertyBlock(bodyProps);
    }
    private void SetBodyProperty(int id, Color value)
    {
        bodyProps ??= new MaterialPropertyBlock();
        spriteRenderer.GetPropertyBlock(bodyProps);
        bodyProps.SetColor(id, value);
        spriteRenderer.SetPropertyBlock(bodyProps);
    }

    public void setup_legacy_nameplate_pos(int mobId)
    {

        legacy_nameplate_pos_ran = true;

        if (!SpriteManager.IsOwnArt(mobId))
        {
            if ((mobId >= 1 && mobId <= 31) ||
                (mobId >= 57 && mobId <= 58) ||
                (mobId >= 60 && mobId <= 76) ||
                (mobId >= 99 && mobId <= 103))
            {
                var h = spriteRenderer.bounds.size.y;
                Vector3 oldPosition = EnemySettings.NamePlate.transform.localPosition;
                // The nameplate sits 0.05 above the sprite's world-space height, used as a local
                // Y. For example, a height of 1.2 gives 1.25.
                Vector3 adjustedPosition = new Vector3(oldPosition.x, h + 0.05f, oldPosition.z);
                EnemySettings.NamePlate.transform.localPosition = adjustedPosition;
                return;
            }
        }
        // Large totem art places its labels itself (PlaceTotemLabels).
        if (!spriteManager.UsesLargeTotemArt(mobId))
            UpdateNameplatePosition(mobId);
    }





    public void PlayLoopAttack(float duration)
    {
        if (isDeathPlayed) return;
        // The duration is stored even when the loop is queued, so OnArtReady can start it with the
        // same length.
        loopAttackDuration = duration;
        if (!artReady)
        {
            // The loop starts once the art lands; a plain attack queued before
            // it is dropped.
            pendingAttack = false;
            pendingAnimation = AnimationType.AttackLoop1Starter;
            LoadAnimationReferences();
            return;
        }

        loopAttackTimer = 0f;
        // Set before the starter plays so that its completion chains into the Loop clip.
        isInLoopAttack = true;
            
        if (!animationReferences.ContainsKey(AnimationType.AttackLoop1Starter))
        {
            Debug.LogError($"[ERROR][{this.gameObject.scene.name}][EnemyAnimator][PlayLoopAttack] AttackLoop1Starter animation not found!");
            return;
        }
            
        PlayAnimation(AnimationType.AttackLoop1Starter);
    }

    public void ReleaseLoopAttack()
    {
        if (!artReady)
        {
            // A queued loop start that never played is dropped.
            if (pendingAnimation == AnimationType.AttackLoop1Starter) pendingAnimation = null;
            return;
        }
        if (isDeathPlayed) return;
        
        // A loop already returning is not restarted. Without a Return clip, the loop ends straight
        // into idle.
        if (isInLoopAttack && currentAnimationType != AnimationType.AttackLoop1Return)
        {
            // Switch to return animation to smoothly exit the loop
            if (animationReferences.ContainsKey(AnimationType.AttackLoop1Return))
            {
                PlayAnimation(AnimationType.AttackLoop1Return);
            }
            else
            {
                isInLoopAttack = false;
                PlayIdle();
            }
        }
    }

    /// <summary>Plays a boss skill cue's clip as resolved by BossSkillClips, with its frame effects when it has any.</summary>
    public void PlayBossSkill(string cue)
    {
        int kind = EnemySettings.EnemyStats.MobID;
        // Unknown cues are ignored. Skills are refused before the art loads, after death and
        // during a loop attack.
        if (!BossSkillClips.TryGet(kind, cue, out var wanted)) return;
        if (!artReady) return;
        if (isDeathPlayed || isInLoopAttack) return;
        var clip = BossSkillClips.Resolve(wanted, HasAnimation);
        if (clip == null)
        {
            // The missing-clip note is logged once per monster.
            if (bossSkillMissLogged) return;
            bossSkillMissLogged = true;
            Debug.Log($"[INFO][{gameObject.scene.name}][EnemyAnimator][PlayBossSkill] mob={kind} cue={cue} wanted={wanted}: no clip in the art");
            return;
        }

        PlayAnimation(clip.Value);
        if (currentAnimationType != clip.Value) return;   // attack in flight (or rejected): no effects
        bossSkillClip = true;
        if (BossSkillClips.TryGetEffects(kind, cue, out var fx)) clipFrameFx = fx;
    }

    // The attack effects of the playing Attack1/Attack2 clip, with its facing
    // and clip serial; false while the art is missing or the monster is dead.
    public bool TryAttackFx(out MonsterAttackFx fx, out int facing, out int clip)
    {
        fx = null;
        facing = clipFacing;
        clip = clipSerial;
        // The facing and serial are filled in even when this returns false.
        if (!artReady || isDeathPlayed || EnemySettings == null || EnemySettings.EnemyStats == null) return false;
        MonsterAttackClip which;
        if (currentAnimationType == AnimationType.Attack1) which = MonsterAttackClip.Attack1;
        else if (currentAnimationType == AnimationType.Attack2) which = MonsterAttackClip.Attack2;
        else return false;
        return MonsterAttackFxMap.TryGet(EnemySettings.EnemyStats.MobID, which, out fx);
    }

    // Skips a freshly started attack clip ahead to the frame before its contact frame.
    public void AdvanceFreshAttackToContact(int clip, int contactFrame)
    {
        // Applies only to the same clip, not a boss skill, still on frame 0, with a contact frame
        // from 2 to length minus 1. A contact frame of 4 jumps to frame 3, so the next advance
        // shows 4.
        if (clip != clipSerial || bossSkillClip || isAnimationComplete
            || currentFrameIndex != 0 || currentAnimationFrames == null
            || contactFrame <= 1 || contactFrame >= currentAnimationFrames.Length)
            return;
        currentFrameIndex = contactFrame - 1;
        SetAnimationSprite(currentAnimationFrames[currentFrameIndex]);
    }

    public MonsterReleaseStep AttackRelease(int clip, int releaseFrame, bool timedOut = false)
        => MonsterAttackFxMap.Release(false, isDeathPlayed, clip, clipSerial, currentFrameIndex, releaseFrame, timedOut);

    // The clip's attack point, a pixel offset for the facing, lifted to world
    // space from the monster's feet at the sprite's current scale.
    public Vector3 AttackPoint(int[] points, int facing)
    {
        var (px, py) = MonsterAttackFxMap.PointPx(points, facing);
        Vector3 feet = VfxTarget.Get(transform).Feet;
        var sr = spriteRenderer;
        var sprite = sr != null ? sr.sprite : null;
        // Falls back to 100 pixels per unit without a sprite, and to a scale of 2 without a
        // renderer. For example, 32 px at scale 2 and 100 ppu is 0.64 units.
        float ppu = sprite != null && sprite.pixelsPerUnit > 0f ? sprite.pixelsPerUnit : 100f;
        Vector3 rigScale = sr != null ? sr.transform.lossyScale : Vector3.one * 2f;
        return feet + new Vector3(px * Mathf.Abs(rigScale.x) / ppu, py * Mathf.Abs(rigScale.y) / ppu, 0f);
    }

    // Turn to face the target and play the attack clip. looptime > 0 runs the
    // loop attack that many seconds; looptime < 0 releases a running loop.
    [ClientRpc]
    public void RpcAnimAttack(Vector2 target, float looptime)
    {
        cachedPosition.Set(transform.position.x, transform.position.y);
        // The facing turns before any branch, so a loop release also faces the target.
        isFacingLeft = target.x < cachedPosition.x;
        spriteRenderer.flipX = isFacingLeft;
        if (looptime < 0f) { ReleaseLoopAttack(); return; }
        if (looptime > 0f)
        {
            ghostLoop = target == Vector2.zero;   // a zero target marks the ghost loop
            PlayLoopAttack(looptime);
        }
        // A shooter town totem draws its own attacks.
        else if (!hasTownEffects)
        {
            AttackSound();
            PlayAttack(target);
        }
    }

    /// <summary>The monster's attack sound at its own position.</summary>
    private void AttackSound()
    {
        if (isDeathPlayed) return;
        var st = EnemySettings.EnemyStats;
        CombatAudio.MonsterAttack(st.MobID, transform.position, st.IsLocalTarget());
    }

    // Wire byte to clip; null for an unknown byte.
    public static AnimationType? ClipFor(byte clip)
    {
        return clip switch
        {
            1 => AnimationType.Attack1,
            2 => AnimationType.Attack2,
            3 => AnimationType.Skill1,
            4 => AnimationType.Skill2,
            5 => AnimationType.Summon,
            6 => AnimationType.Enrage,
            _ => null
        };
    }

    // Plays a named clip for one client. Boss skill clips resolve through
    // BossSkillClips; a clip the art lacks falls back to a plain attack.
    [TargetRpc]
    public void TargetAnimAttackClip(NetworkConnection target, Vector2 at, byte clip)
    {
        cachedPosition.Set(transform.position.x, transform.position.y);
        isFacingLeft = at.x < cachedPosition.x;
        spriteRenderer.flipX = isFacingLeft;
        // Only kind 305 takes its vertical facing from the aim, which picks its up/down clip
        // variants.
        if (EnemySettings.EnemyStats.MobID == 305) lastWalk = AimFacing(at - cachedPosition);
        if (isDeathPlayed) return;
        AnimationType? wanted = ClipFor(clip);
        // The attack sound plays for plain attacks and unknown bytes only. Boss skill clips play
        // silently here.
        if (!wanted.HasValue || wanted == AnimationType.Attack1 || wanted == AnimationType.Attack2) AttackSound();
        if (!wanted.HasValue)
        {
            PlayAttack();
            return;
        }
        bool bossClip = IsBossClip(wanted.Value);
        if (bossClip && isInLoopAttack) return;
        AnimationType? resolved = bossClip
            ? BossSkillClips.Resolve(wanted.Value, HasAnimation)
            : (HasAnimation(wanted.Value) ? wanted : null);
        if (!resolved.HasValue)
        {
            PlayAttack();
            return;
        }
        PlayAnimation(resolved.Value);
        // The clip is marked as a boss skill only if PlayAnimation actually started it, so a new
        // attack cannot cut it off.
        if (bossClip && currentAnimationType == resolved.Value) bossSkillClip = true;
    }

    [ClientRpc]
    public void RpcAnimDeath()
    {
        PlayDeath();
        EnemySettings.DisbleElementsOnDeath();
    }

    public static int SpawnRow(int step)
    {
        return VfxRows.Spawn((int)DifficultyTable.BandElement(step), DifficultyTable.IsMixStep(step));
    }
}
