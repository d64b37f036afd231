/*
 * Receives the boss's network messages on the client and turns each into sprite effects: plates
 * and wisps, beam and column, aura, chain, shield, comets, blessings, soul pools and ground
 * warnings. Show dispatches by message kind, but only once the fight art is resident. Before that,
 * messages queue with their arrival time and are replayed, deadlines shifted back, when the loader
 * calls back. All effect state lives in static fields and lists that Tick advances in a fixed
 * order, ending with TickAnims, which sets the frame of every running clip. LightEnd, ShackleOff,
 * CometOff, ShieldOff and ClearAll destroy what the start methods built, and the art is released
 * after two idle minutes or on a scene change.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;


public static partial class BonemasterVisual
{
    /// <summary>
    /// Radii in world units of the plain disc sprites that Sprites builds for effects whose art is
    /// missing.
    /// </summary>
    const float PLATE_RADIUS = 0.7f, AURA_RADIUS = 2.5f, WARNING_RADIUS = 0.5f;
    const float WISP_RADIUS = 0.1f;
    const float DOT_RADIUS = 0.04f;
    const float MARK_RADIUS = 0.3f;
    /// <summary>True wisps leave before false ones.</summary>
    const float TRUE_WISP_DELAY = 0.4f, FALSE_WISP_DELAY = 1f;
    /// <summary>
    /// Seconds a blessing lasts when its message carries a negative endIn, meaning no end time.
    /// </summary>
    const float SAFETY_BLESS = 40f;
    const float POOL_END_SECONDS = 0.5f;
    /// <summary>
    /// Every running clip; TickAnims walks it each tick and drops entries whose renderer is gone,
    /// so objects can be destroyed without unregistering their clips.
    /// </summary>
    static readonly List<Anim> anims = new List<Anim>(96);
    static readonly List<PlateView> plates = new List<PlateView>(6);
    /// <summary>
    /// Objects of the current light stage, destroyed together by LightEnd.
    /// </summary>
    static readonly List<GameObject> stageObjects = new List<GameObject>(96);
    /// <summary>
    /// Effect-player handles started by the beam fallback, stopped by LightEnd.
    /// </summary>
    static readonly List<VfxHandle> stageHandles = new List<VfxHandle>(4);
    /// <summary>
    /// Absolute time at which TickLight plays the orb cast on the caster, or -1 when none is due;
    /// TickLight resets it once played.
    /// </summary>
    static float orbcastAt = -1f;
    /// <summary>
    /// Aura strips: 0–2 back, 3–5 front, 6–8 enraged back and 9–11 enraged front, each for steps 1
    /// to 3.
    /// </summary>
    static readonly Sprite[][] auraFrames = new Sprite[12][];
    static readonly SpriteRenderer[] columns = new SpriteRenderer[COLUMN_PIECES];
    static Sprite[] ringFrames, scorchFrames;
    static Sprite[] beamBackFade, beamFrontFade, columnFade;
    /// <summary>
    /// Beam frame seen on the last tick, so the ground ring fires only on entering BEAM_HIT_FRAME
    /// and not on every tick that stays there.
    /// </summary>
    static int lastBeamFrame = -1;
    static readonly List<Warning> warnings = new List<Warning>(8);
    /// <summary>
    /// Fixed pool of chain tiles built in ShackleOn; TickShackle shows only as many as the current
    /// span needs.
    /// </summary>
    static readonly SpriteRenderer[] chainTiles = new SpriteRenderer[CHAIN_TILES_MAX];
    static readonly List<Blessing> blessings = new List<Blessing>(4);
    static readonly List<SoulPoolView> soulPools = new List<SoulPoolView>(4);

    static uint lightCaster;
    /// <summary>
    /// Looked up lazily by TickLight from lightCaster and reset by LightStart; a destroyed boss
    /// compares equal to null, so it is looked up again.
    /// </summary>
    static Transform lightBoss;
    static EnemyStats lightBossStats;
    /// <summary>
    /// Time after which TickLight ends the stage on its own: the message's endIn plus one second.
    /// </summary>
    static float endTime;
    static bool lightOn;
    static GameObject aura;
    static SpriteRenderer auraRenderer, auraBack, auraFront;
    static Anim auraBackAnim, auraFrontAnim;
    /// <summary>
    /// Aura step from the last state message; 0 hides the art aura, and TickAura clamps higher
    /// values into 1..3 for the art or 0..3 for the plain disc.
    /// </summary>
    static byte auraStep;
    static SpriteRenderer beamBack, beamFront;
    static Anim beamBackAnim;
    /// <summary>
    /// Boss position on the last tick and distance covered since the last scorch; together they
    /// space scorches by SCORCH_GAP.
    /// </summary>
    static Vector2 lastScorchAt;
    static float scorchTravel;
    static uint shackleAnchor, shacklePlayer;
    static float shackleEnd;
    static VfxHandle shieldHandle;

    internal static float Now => Clock();

    /// <summary>
    /// Time source for every timestamp here; replacing it changes what Now returns. Message
    /// deadlines are relative and are turned into absolute times on this clock when shown.
    /// </summary>
    public static System.Func<float> Clock = () => Time.time;

    /// <summary>
    /// Runs one Tick with the given step, outside the TickManager's own calls.
    /// </summary>
    public static void Advance(float dt) => Tick(dt);

    /// <summary>Size bucket for a comet of this radius: 3 from 3, 2 from 2.25, else 1.</summary>
    public static int CometSize(float radius) => radius >= 3f ? 3 : radius >= 2.25f ? 2 : 1;

    // Atlas rows come from the fight art; any other row has none here.
    static Sprite[] Art(int row, string clip)
    {
        // Clip names are the row's Art and the clip joined by an underscore, e.g.
        // "fx_plate_true_fill_3". Rows outside the atlas, such as the portal with its empty Asset,
        // always give null, which callers treat as missing art.
        return FX[row].Asset == ATLAS ? FightArt($"{FX[row].Art}_{clip}") : null;
    }

    /// <summary>
    /// When set, this replaces the art loader: FightArt asks it by clip name, and FightArtReady
    /// reports ready at once with no request or release.
    /// </summary>
    public static System.Func<string, Sprite[]> ArtSource;

    static Sprite[] FightArt(string name)
    {
        if (ArtSource != null)
        {
            Sprite[] supplied = ArtSource(name);
            // An empty array counts as missing art, the same as null, so a caller's null check
            // also covers empty clips.
            return supplied != null && supplied.Length > 0 ? supplied : null;
        }
        // A missing dictionary, an unknown name and an empty clip all give null.
        Dictionary<string, Sprite[]> all = MonsterArtLoader.Animations(FIGHT_ART);
        return all != null
           && all.TryGetValue(name, out Sprite[] frames)
           && frames.Length > 0
             ? frames
             : null;
    }

    /// <summary>Body frames from the fight art for the boss; none for any other monster.</summary>
    static Sprite[] FightBodyFrames(int id, string clip)
    {
        // 305 equals BONEMASTER_ID. Once the art has loaded this is installed as
        // EnemyAnimator.FightFrames, so the boss's body clips come from the same bundle.
        return id == 305 ? FightArt(clip) : null;
    }

    static bool fightArtRequested, fightArtDone;
    static float lastFightMessage;

    /// <summary>True while the fight art is resident; asks for it once and waits.</summary>
    static bool FightArtReady()
    {
        // Every call, including WantFightArt, counts as activity for the two-minute idle release
        // in Tick.
        lastFightMessage = Now;
        // An injected ArtSource needs no loading.
        if (ArtSource != null || fightArtDone) return true;
        // A request is already out, so the caller queues its message.
        if (fightArtRequested) return false;
        fightArtRequested = true;
        // If ReleaseFightArt runs before this callback, it clears fightArtRequested and the late
        // result is ignored.
        MonsterArtLoader.Request(FIGHT_ART, ready =>
        {
            if (!fightArtRequested) return;
            fightArtDone = true;
            // Body frames are swapped in only when the load succeeded, but the stage is marked
            // done either way, so queued messages still play with whatever art Art can find.
            if (ready) EnemyAnimator.FightFrames = FightBodyFrames;
            RefreshBossClips();
            // The queue is copied and cleared before replaying, so the loop does not walk a list
            // that a replayed handler or a release could change.
            var held = new List<(BonemasterMessage, float)>(waiting);
            waiting.Clear();
            foreach (var (m, stamp) in held)
            {
                // A queued comet's disc was already drawn on arrival; it is removed so the replay
                // rebuilds it with its flight art and shifted timing.
                if (m.kind == 9) CometOff();
                // Deadlines shrink by the time spent waiting: a message queued 0.3 s ago with
                // landIn 2 replays with landIn 1.7.
                Show(Late(m, Now - stamp));
            }
        });
        // True here only if the loader called back before Request returned.
        return fightArtDone;
    }

    /// <summary>Re-selects the clips of bosses already in play, so a swap of the body art applies mid-fight.</summary>
    static void RefreshBossClips()
    {
        // A scene-wide search; it runs only when the fight art is loaded or released.
        foreach (EnemyAnimator live in UnityEngine.Object.FindObjectsByType<EnemyAnimator>(FindObjectsSortMode.None))
        {
            var se = live.GetComponentInParent<EnemyStats>();
            if (se != null && se.MobID == BONEMASTER_ID) live.RefreshClips();
        }
    }

    /// <summary>
    /// Messages held while the art loads, each with its arrival time, replayed in order by the load
    /// callback.
    /// </summary>
    static readonly List<(BonemasterMessage, float)> waiting = new List<(BonemasterMessage, float)>(8);

    /// <summary>A message that waited for the art: moves its deadlines back by the time it waited.</summary>
    public static BonemasterMessage Late(BonemasterMessage m, float late)
    {
        // startIn and landIn may go negative, meaning the moment has passed; consumers add them to
        // the current time.
        m.startIn -= late;
        m.landIn -= late;
        // A negative endIn means no end and is left as is. A shield's remaining time stops at 0,
        // while other kinds subtract the full wait.
        if (m.endIn >= 0f) m.endIn = m.kind == FX_SHIELD ? Mathf.Max(0f, m.endIn - late) : m.endIn - late;
        return m;
    }

    static void ReleaseFightArt()
    {
        // Queued messages are dropped even when nothing was requested.
        waiting.Clear();
        if (!fightArtRequested) return;
        // Clearing fightArtRequested also makes a pending load callback ignore itself.
        fightArtRequested = fightArtDone = false;
        // Only animators that took the fight frames need their clips chosen again.
        if (EnemyAnimator.FightFrames != null)
        {
            EnemyAnimator.FightFrames = null;
            RefreshBossClips();
        }
        MonsterArtLoader.Release(FIGHT_ART);
    }

    /// <summary>Plays one clip; holds the last frame, or hands back to `Then` when a one-shot finishes.</summary>
    static Anim Play(SpriteRenderer r, Sprite[] frames, float fps, bool loop, float start, Sprite[] then = null, bool killAtEnd = false)
    {
        // Fps is at least 1; the first frame shows at once and the tint resets to white, so a
        // renderer created with a fallback tint shows the art uncoloured. TickAnims then counts
        // frames as floor((now - Start) × Fps).
        var a = new Anim { R = r, Frames = frames, Fps = Mathf.Max(1f, fps), Loop = loop, Start = start, Then = then, KillAtEnd = killAtEnd };
        r.color = Color.white;
        r.sprite = frames[0];
        anims.Add(a);
        return a;
    }

    /// <summary>Switches a running clip; unknown art leaves it playing and changes nothing.</summary>
    static void Switch(Anim a, Sprite[] frames, bool loop, float start)
    {
        // Null art or the clip already playing changes nothing, so calling this every tick keeps a
        // clip's timing instead of restarting it.
        if (a == null || frames == null || a.Frames == frames) return;
        a.Frames = frames;
        a.Loop = loop;
        a.Start = start;
        // Dropping Then means a one-shot switched in here holds its last frame, or is removed when
        // KillAtEnd is set, rather than handing over to a follow clip.
        a.Then = null;
    }

    /// <summary>Changes a held loop without cutting off a one-shot that is already playing.</summary>
    public static void LoopClip(Anim a, Sprite[] clip, float now)
    {
        if (a == null || clip == null) return;
        // While a one-shot with a follow clip plays, only the follow clip is replaced, so e.g. a
        // plate's land clip finishes before the new loop starts.
        if (a.Then != null) a.Then = clip; else Switch(a, clip, true, now);
    }

    static void TickAnims(float now)
    {
        // Walks backwards so RemoveAt keeps the remaining indices valid.
        for (int i = anims.Count - 1; i >= 0; i--)
        {
            var a = anims[i];
            // A destroyed renderer compares equal to null in Unity, so clips whose object was
            // killed elsewhere are dropped here.
            if (a.R == null) { anims.RemoveAt(i); continue; }
            // Time before Start counts as 0, so a clip with a future Start shows frame 0. E.g. Fps
            // 10 with 0.65 s elapsed gives frame 6.
            int f = Mathf.FloorToInt(Mathf.Max(0f, now - a.Start) * a.Fps);
            if (f >= a.Frames.Length && !a.Loop)
            {
                // A finished one-shot hands over to its follow clip, which loops from now.
                // Otherwise the object is destroyed or its last frame is held. With 6 frames at 10
                // fps the handover comes at 0.6 s.
                if (a.Then != null) { a.Frames = a.Then; a.Then = null; a.Loop = true; a.Start = now; f = 0; }
                else if (a.KillAtEnd) { Kill(a.R.gameObject); anims.RemoveAt(i); continue; }
                else f = a.Frames.Length - 1;
            }
            // The modulo wraps looping clips; finished one-shots were already clamped above.
            a.R.sprite = a.Frames[f % a.Frames.Length];
        }
    }

    static int FrameOf(Anim a, float now)
    {
        // Same frame index as TickAnims gives a looping clip, or -1 when there is no clip.
        return a == null ? -1 : Mathf.FloorToInt(Mathf.Max(0f, now - a.Start) * a.Fps) % a.Frames.Length;
    }

    static bool rangedAttached;

    /// <summary>Registers the anchor stand-in, the ticker and the scene-change clear, once.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void AttachRanged()
    {
        // The flag keeps a second call from adding another ticker and another scene-change
        // handler.
        if (rangedAttached) return;
        rangedAttached = true;
        // Tag VISUAL_ANCHOR switches the anchor body on and off on the tagged object.
        NewMapBehaviourVisuals.Register(VISUAL_ANCHOR, (go, on) => BonemasterAnchorStandIn.Toggle(go, on));
        TickManager.Instance.RegisterTickable(new RangedTicker());
        // Every scene change wipes all effects and releases the fight art.
        UnityEngine.SceneManagement.SceneManager.activeSceneChanged += (_, __) => ClearAll();
    }

    /// <summary>Client-side handler for the boss's messages.</summary>
    internal static void RegisterHandler() => NetworkClient.ReplaceHandler<BonemasterMessage>(Show, true);

    public static void Show(BonemasterMessage m)
    {
        // Before the art is resident, messages queue with their arrival time. A comet's telegraph
        // disc is still drawn at once from the message and rebuilt when the queue replays.
        if (!FightArtReady()) { waiting.Add((m, Now)); if (m.kind == 9) CometOn(m); return; }
        // Kinds with no case are ignored.
        switch (m.kind)
        {
            case 1: ShowWave(m); break;
            case 2: ShackleOn(m); break;
            case 3: ShackleOff(); break;
            case 4: LightStart(m); break;
            case 5: LightState(m); break;
            case 6:
                // Option bit 4 plays the success burst on the true plates before the stage is torn
                // down, since LightEnd clears the plate list.
                if ((m.options & 4) != 0) SuccessBurst();
                LightEnd();
                break;
            case 7: ShieldOn(m.caster); break;
            case 8: ShieldOff(); break;
            case 9: CometOn(m); break;
            // The impact plays on its own objects, and then the telegraph and orb are removed.
            case 10: CometImpact(m); CometOff(); break;
            case 11: CometOff(); break;
            case 12: Bless(m); break;
            case 13: BlessBlock(m.a); break;
        }
    }

    /// <summary>Blessing over a player; a repeat for the same player only extends it.</summary>
    static void Bless(BonemasterMessage m)
    {
        float now = Now;
        float end = now + (m.endIn < 0f ? SAFETY_BLESS : m.endIn);
        // A repeat for a tracked player only moves its end time. This check comes before any art
        // is read, so it works even when the art is missing.
        var held = blessings.Find(x => x.Player == m.a);
        if (held != null) { held.Until = end; return; }
        var body = Body(m.a);
        var on = Art(FX_BLESSED, "on"); var idle = Art(FX_BLESSED, "idle");
        // No body, no art, or an endIn of exactly 0 creates nothing; a negative endIn was given
        // SAFETY_BLESS seconds above.
        if (body == null || on == null || idle == null || m.endIn == 0f) return;
        var go = Shape("BonemasterBlessed", body.position, on[0], Color.white, "AlwaysAbovePlayer", 5);
        var r = go.GetComponent<SpriteRenderer>();
        // The on clip hands over to the idle loop.
        blessings.Add(new Blessing { Player = m.a, R = r, A = Play(r, on, FX[FX_BLESSED].Fps, false, now, idle), Until = end });
    }

    static void BlessBlock(uint player)
    {
        var held = blessings.Find(x => x.Player == player);
        Sprite[] block = Art(FX_BLESSED, "block"), idle = Art(FX_BLESSED, "idle");
        if (held == null || block == null) return;
        // Block plays once from now and then returns to the idle loop. With no idle art, Then is
        // null and the block's last frame is held.
        held.A.Frames = block; held.A.Loop = false; held.A.Start = Now; held.A.Then = idle;
    }

    static void TickBlessings(float now)
    {
        for (int i = blessings.Count - 1; i >= 0; --i)
        {
            var b = blessings[i];
            var body = Body(b.Player);
            // Follows the player while the renderer, the player and the time all hold; if any
            // fails, the blessing is removed.
            if (b.R != null && body != null && now < b.Until) { b.R.transform.position = body.position; continue; }
            if (b.R != null) Kill(b.R.gameObject);
            blessings.RemoveAt(i);
        }
    }

    /// <summary>Lays a soul pool for some seconds, tinted by the caster's form; `null` when there is no art.</summary>
    public static GameObject SoulPool(uint caster, Vector2 at, float seconds)
    {
        var body = Body(caster);
        var stats = body != null ? body.GetComponentInParent<EnemyStats>() : null;
        // Tint suffix from the caster's form. Enraged and broken-enraged both use the enraged
        // strips, and broken uses its own. Any other form, or no stats, uses the plain ones.
        string tint = (stats != null ? stats.BehaviourVisual : 0) switch
        {
            VISUAL_ENRAGED or VISUAL_BROKEN_ENRAGED => "_enraged",
            VISUAL_BROKEN => "_broken",
            _ => "",
        };
        var start = Art(FX_SOUL_POOL, "start" + tint);
        var hold = Art(FX_SOUL_POOL, "loop" + tint);
        var end = Art(FX_SOUL_POOL, "end" + tint);
        // All three clips are needed; otherwise no pool is made and the caller gets null.
        if (start == null || hold == null || end == null) return null;
        float now = Now;
        var go = Shape("BonemasterSoulPool", at, start[0], Color.white, "Default", 7);
        var r = go.GetComponent<SpriteRenderer>();
        // Start hands over to the looping clip. EndAt is absolute, so a pool of 3 seconds made at
        // time 10 ends at 13.
        soulPools.Add(new SoulPoolView { R = r, A = Play(r, start, FX[FX_SOUL_POOL].Fps, false, now, hold), EndAt = now + seconds, End = end });
        return go;
    }

    /// <summary>Half a second before the pool lapses its end clip plays.</summary>
    static void TickSoulPools(float now)
    {
        for (int i = soulPools.Count - 1; i >= 0; --i)
        {
            var s = soulPools[i];
            if (s.R == null) { soulPools.RemoveAt(i); continue; }
            // The end clip starts 0.5 s before EndAt, plays once and holds its last frame. The
            // pool then leaves the list, so this switch happens once. A pool shorter than 0.5 s
            // switches on its first tick.
            if (now >= s.EndAt - POOL_END_SECONDS && s.A.Frames != s.End) { Switch(s.A, s.End, false, now); soulPools.RemoveAt(i); }
        }
    }

    static void ShieldOn(uint caster)
    {
        // Only one shield exists at a time; a new one stops the old one first.
        ShieldOff();
        var player = Body(caster);
        // The shield follows the body whose id the message carries in caster; an empty Asset shows
        // nothing.
        if (player != null && FX[FX_SHIELD].Asset.Length > 0)
            shieldHandle = VfxPlayer.Instance.Play(FX[FX_SHIELD].Asset, new VfxSpot { Follow = player, Anchor = VfxAnchor.Body });
    }

    static void ShieldOff()
    {
        // The handle is reset either way, so a second call stops nothing.
        if (shieldHandle.IsValid) VfxPlayer.Instance.Stop(shieldHandle, false);
        shieldHandle = VfxHandle.None;
    }

    static GameObject cometDisc, cometBall; // cometDisc also carries the landing telegraph
    static SpriteRenderer cometBallRenderer;
    static uint cometCaster;
    static Vector2 cometAt;
    /// <summary>
    /// Comet timing as absolute times, and the radius inputs for BonemasterMessage.CometRadius,
    /// kept so UpdateComet can grow the disc each tick.
    /// </summary>
    static float cometStart, cometLand, cometR0, cometGrowth, cometCap;
    static bool cometFlying, cometBroken, cometEnraged;
    static Sprite cometDiscSprite, cometBallSprite;
    /// <summary>
    /// Radius the cached disc sprite was built for; a different cap rebuilds it.
    /// </summary>
    static float cometDiscSpriteRadius;
    static Sprite cometRingSprite;
    static float cometRingRadius;
    static readonly Color COMET_FILL = new Color(0.43f, 0.17f, 0.69f, 0.55f);
    static readonly Color COMET_ENRAGED = new Color(0.85f, 0.2f, 0.2f, 1f);

    static string CometVariant(string clip) => clip + (cometEnraged ? "_enraged" : cometBroken ? "_broken" : "");

    /// <summary>Telegraph disc and orb for a comet; a repeat for the same comet only updates its timing.</summary>
    static void CometOn(BonemasterMessage m)
    {
        float now = Now;
        // The same caster and origin mean the same comet: only the timing, radius inputs and form
        // flags change, and its objects stay.
        bool sameComet = cometDisc != null && m.caster == cometCaster && m.origin == cometAt;
        if (!sameComet) CometOff();
        cometCaster = m.caster; cometAt = m.origin;
        cometStart = now + m.startIn; cometLand = now + m.endIn;
        cometR0 = m.radius; cometGrowth = m.growth; cometCap = m.cap;
        // Option bits 8 and 16 pick the broken and enraged art; enraged wins when both are set
        // (see CometVariant).
        cometBroken = (m.options & 8) != 0; cometEnraged = (m.options & 16) != 0;
        if (sameComet) return;
        // The disc sprite is drawn at the cap radius, at least 0.5, and scaled down by
        // UpdateComet. It is reused while the cap stays the same.
        if (cometDiscSprite == null || !Mathf.Approximately(cometDiscSpriteRadius, m.cap))
        { cometDiscSprite = Disc(Mathf.Max(0.5f, m.cap), 140, 255); cometDiscSpriteRadius = m.cap; }
        if (cometBallSprite == null)
            cometBallSprite = Disc(0.15f, 255, 255);
        cometDisc = Shape("BonemasterComet", m.origin, cometDiscSprite, COMET_FILL, "Default", 6);
        cometBall = Shape("BonemasterCometBall", m.origin, cometBallSprite, cometEnraged ? COMET_ENRAGED : VIOLET, "AlwaysAbovePlayer", FX_RING);
        cometBallRenderer = cometBall.GetComponent<SpriteRenderer>();
        // Flight art by the size bucket of the radius at landing.
        var fly = Art(FX_COMET, CometVariant($"fly_{CometSize(BonemasterMessage.CometRadius(m.radius, m.growth, m.cap, m.endIn - m.startIn))}"));
        // Without flight art the orb keeps its plain violet or red disc.
        if (fly != null) Play(cometBallRenderer, fly, FX[FX_COMET].Fps, true, now);
        cometBall.SetActive(false); // shown only once it takes off (UpdateComet)
        cometFlying = false;
        // Sets the first scale at once instead of waiting for the next tick.
        UpdateComet(now);
    }

    /// <summary>
    /// World radius covered by each impact size's art, for sizes 1, 2 and 3.
    /// </summary>
    static readonly float[] IMPACT_RADIUS = { 1.5f, 2.25f, 3f };

    /// <summary>Impact at the landing spot, sized by the final radius.</summary>
    static void CometImpact(BonemasterMessage m)
    {
        bool broken = (m.options & 8) != 0, enraged = (m.options & 16) != 0;
        // Impact rows are consecutive, so sizes 1 to 3 map onto FX_COMET_IMPACT_1 to _3.
        int size = FX_COMET_IMPACT_1 + CometSize(m.radius) - 1;
        var impact = Art(size, enraged ? "hit_enraged" : broken ? "hit_broken" : "hit");
        if (impact == null) return;
        // A radius past the impact art's own gets an outline at its true size.
        if (m.radius > IMPACT_RADIUS[CometSize(m.radius) - 1] + SHEET_PX)
        {
            // E.g. radius 2.8 is size 2, whose art covers 2.25. Since 2.8 > 2.27, a ring at 2.8
            // shows for the impact's 8 frames at 12 fps, about 0.67 s.
            var ring = Shape("BonemasterCometRing", m.origin, CometRing(m.radius), enraged ? COMET_ENRAGED : VIOLET, "Default", 8);
            warnings.Add(new Warning { Shape = ring, EndAt = Now + impact.Length / FX[size].Fps });
        }
        // The impact object destroys itself after its last frame.
        Play(Shape("BonemasterCometImpact", m.origin, null, Color.white, "AlwaysAbovePlayer", FX_SCORCH).GetComponent<SpriteRenderer>(),
            impact, FX[size].Fps, false, Now, null, true);
    }

    static Sprite CometRing(float radius)
    {
        // Cached for one radius; a different radius destroys the old texture and draws a new
        // rim-only disc.
        if (cometRingSprite != null && cometRingRadius == radius) return cometRingSprite;
        if (cometRingSprite != null) Kill(cometRingSprite.texture);
        cometRingRadius = radius;
        return cometRingSprite = Disc(radius, 0, 255);
    }

    static void CometOff()
    {
        if (cometDisc != null) Kill(cometDisc);
        if (cometBall != null) Kill(cometBall);
        // Nulling the fields stops UpdateComet and lets the next CometOn start afresh.
        cometBall = null; cometDisc = null; cometBallRenderer = null; cometCaster = 0;
    }

    /// <summary>Grows the telegraph and flies the orb in from the boss's hand over the last 1.2 s.</summary>
    static void UpdateComet(float now)
    {
        const float FLY = 1.2f;
        if (cometDisc == null) return;
        // A comet still shown SAFETY_COMET seconds after its landing time is removed, even if no
        // impact or off message has arrived.
        if (now > cometLand + SAFETY_COMET) { CometOff(); return; }
        // The disc's scale is the current radius over the sprite's radius, with time held at
        // landing; e.g. radius 1.5 on a 3-unit sprite gives scale 0.5.
        float r = BonemasterMessage.CometRadius(cometR0, cometGrowth, cometCap, Mathf.Min(now, cometLand) - cometStart) / Mathf.Max(0.5f, cometDiscSpriteRadius);
        cometDisc.transform.localScale = new Vector3(r, r, 1f);
        float flyStart = cometLand - FLY;
        // The orb stays hidden until 1.2 s before landing.
        if (now < flyStart) return;
        var boss = Body(cometCaster);
        // The orb leaves from the boss's hand and tracks the boss while flying; with the boss
        // gone, it starts at the landing spot.
        Vector2 from = boss != null ? (Vector2)boss.position + ORB_HAND : cometAt;
        if (!cometFlying) { cometFlying = true; cometBall.SetActive(true); }
        float t = Mathf.Clamp01((now - flyStart) / FLY);
        const float ARC = 1.6f; // height of the arc
        // A straight line plus the parabola 4·ARC·t(1−t), which is 0 at both ends and ARC = 1.6
        // units high at t = 0.5.
        Vector2 p = Vector2.Lerp(from, cometAt, t) + Vector2.up * (ARC * 4f * t * (1f - t));
        // Derivative of that path, so the orb points along its flight; at t = 0.5 the vertical
        // part is zero.
        Vector2 tan = cometAt - from + Vector2.up * (ARC * 4f * (1f - 2f * t));
        cometBall.transform.position = p;
        cometBall.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(tan.y, tan.x) * Mathf.Rad2Deg);
    }

    static void ShowWave(BonemasterMessage m)
    {
        // A wave without points shows nothing.
        if (m.points == null) return;
        // One warning per point, held until the message's end time.
        foreach (var p in m.points)
        {
            var go = Shape("BonemasterWave", p, Sprites().warning, WARNING, "Default", 6);
            // A negative endIn removes the warning on the next tick.
            warnings.Add(new Warning { Shape = go, EndAt = Now + Mathf.Max(0f, m.endIn) });
        }
    }

    static GameObject chainMark;

    /// <summary>Chains the anchor to the player; a late joiner skips the boss's orb cast.</summary>
    static void ShackleOn(BonemasterMessage m)
    {
        ShackleOff();
        float now = Now;
        // The chain lasts one second past the message's end; TickShackle ends it earlier when
        // either body is gone.
        shackleAnchor = m.a; shacklePlayer = m.b; shackleEnd = now + Mathf.Max(0f, m.endIn) + 1f;
        if ((m.options & 2) == 0) PlayClip(m.caster, CLIP_ORBCAST);
        var chainArt = Art(FX_CHAIN, "loop");
        if (chainArt != null)
        {
            // All 48 tiles are made up front, hidden, at the origin. Each tile's loop starts a
            // quarter frame behind the last, so neighbouring links are out of step.
            for (int i = 0; i < CHAIN_TILES_MAX; ++i)
            {
                chainTiles[i] = Shape("BonemasterChainTile", m.origin, chainArt[0], Color.white, "AlwaysAbovePlayer", 4).GetComponent<SpriteRenderer>();
                chainTiles[i].gameObject.SetActive(false);
                Play(chainTiles[i], chainArt, FX[FX_CHAIN].Fps, true, now - i * 0.25f / FX[FX_CHAIN].Fps);
            }
        }
        else
        {
            // Without chain art, a two-point line runs from the anchor to the player instead.
            var chain = new GameObject("BonemasterChain");
            chainLine = chain.AddComponent<LineRenderer>();
            chainLine.sharedMaterial = LineMaterial();
            chainLine.useWorldSpace = true;
            chainLine.startWidth = chainLine.endWidth = 0.0625f;
            chainLine.startColor = chainLine.endColor = VIOLET;
            chainLine.sortingLayerName = "Default"; chainLine.sortingOrder = FX_ANCHOR;
            chainLine.positionCount = 2;
        }
        var on = Art(FX_SHACKLE, "on");
        var idle = Art(FX_SHACKLE, "idle");
        // The mark starts with the plain disc sprite; with art, Play swaps it for the on clip,
        // which then loops idle.
        chainMark = Shape("BonemasterShackle", m.origin, Sprites().mark, VIOLET,
            on != null ? "AlwaysAbovePlayer" : "Default", on != null ? 5 : 6);
        if (on != null && idle != null)
            Play(chainMark.GetComponent<SpriteRenderer>(), on, FX[FX_SHACKLE].Fps, false, now, idle);
    }

    // Plain line used when there is no chain art.
    static LineRenderer chainLine;

    /// <summary>Removes the chain, its tiles and the mark.</summary>
    static void ShackleOff()
    {
        if (chainLine != null) Kill(chainLine.gameObject);
        if (chainMark != null) Kill(chainMark);
        // Every tile slot is nulled, so TickShackle skips them after removal.
        for (int i = 0; i < CHAIN_TILES_MAX; ++i) { if (chainTiles[i] != null) Kill(chainTiles[i].gameObject); chainTiles[i] = null; }
        chainLine = null; chainMark = null; shackleAnchor = shacklePlayer = 0;
    }

    /// <summary>Keeps the mark on the player and lays the chain from the anchor to him; ends when either is gone or time is up.</summary>
    static void TickShackle(float now)
    {
        // No mark means no active chain.
        if (chainMark == null) return;
        var anchor = Body(shackleAnchor);
        var player = Body(shacklePlayer);
        if (anchor == null || player == null || now >= shackleEnd) { ShackleOff(); return; }
        chainMark.transform.position = player.position;
        if (chainLine != null)
        {
            chainLine.SetPosition(0, anchor.position);
            chainLine.SetPosition(1, player.position);
            return;
        }
        // The chain starts half a unit above the anchor and ends 0.04 above the player.
        Vector2 from = (Vector2)anchor.position + Vector2.up * 0.5f;
        Vector2 span = (Vector2)player.position + Vector2.up * 0.04f - from;
        // E.g. a 1-unit span needs ceil(1 / 0.16) = 7 tiles; spans past 7.68 units are cut at 48
        // tiles.
        int shown = Mathf.Min(CHAIN_TILES_MAX, Mathf.CeilToInt(span.magnitude / CHAIN_TILE));
        var rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg);
        // A near-zero span gives no direction, so all shown tiles sit at the start.
        Vector2 step = span.sqrMagnitude > 0.0001f ? span.normalized * CHAIN_TILE : Vector2.zero;
        for (int i = 0; i < CHAIN_TILES_MAX; ++i)
        {
            var tile = chainTiles[i];
            if (tile == null) continue;
            bool on = i < shown;
            // Toggled only on change, so SetActive is not called every tick.
            if (tile.gameObject.activeSelf != on) tile.gameObject.SetActive(on);
            if (on)
            {
                tile.transform.position = from + step * i;
                tile.transform.rotation = rotation;
            }
        }
    }

    /// <summary>
    /// Smoothed positions that trail the boss: the beam foot follows quickly and the column foot
    /// slowly (see TickBeam).
    /// </summary>
    static Vector2 beamFoot, columnFoot;

    static void StartBeam(Transform boss, Vector2 at, float start, bool late, float landIn)
    {
        var back = Art(FX_BEAM, "back_start"); var backHold = Art(FX_BEAM, "back_hold");
        var front = Art(FX_BEAM, "front_start"); var frontHold = Art(FX_BEAM, "front_hold");
        var columnStart = Art(FX_BEAM_COLUMN, "start"); var columnHold = Art(FX_BEAM_COLUMN, "hold");
        // Ring, scorch and fade clips are cached here for TickBeam and EndBeam.
        ringFrames = Art(FX_RING, "hit"); scorchFrames = Art(FX_SCORCH, "cool");
        beamBackFade = Art(FX_BEAM, "back_fade"); beamFrontFade = Art(FX_BEAM, "front_fade"); columnFade = Art(FX_BEAM_COLUMN, "fade");
        Vector2 foot = boss != null ? (Vector2)boss.position : at;
        // Resets the scorch trail and the hit-frame edge for the new beam.
        lastScorchAt = foot; columnFoot = foot; beamFoot = foot; scorchTravel = 0f; lastBeamFrame = -1;
        // Without all four beam clips, no beam sprites are made. With the shown table, whose beam
        // row has Asset ATLAS, that case plays st_buff on the boss for landIn seconds, at least
        // 0.5, unless the join is late or no boss is found.
        if (back == null || backHold == null || front == null || frontHold == null)
        {
            // A stage that reaches the beam without its art falls back to a buff effect on the boss.
            if (boss != null && !late && FX[FX_BEAM].Asset != ATLAS && FX[FX_BEAM].Asset.Length > 0)
                stageHandles.Add(VfxPlayer.Instance.Play(FX[FX_BEAM].Asset,
                    new VfxSpot { Follow = boss, Anchor = VfxAnchor.Body }, Mathf.Max(0.5f, landIn)));
            else if (boss != null && !late)
                stageHandles.Add(VfxPlayer.Instance.Play("st_buff", new VfxSpot { Follow = boss, Anchor = VfxAnchor.Body },
                    Mathf.Max(0.5f, landIn)));
            return;
        }
        float fps = FX[FX_BEAM].Fps;
        beamBack = Shape("BonemasterBeamBack", foot, back[0], Color.white, "Default", 9)
            .GetComponent<SpriteRenderer>();
        beamFront = Shape("BonemasterBeamFront", foot, front[0], Color.white, "AlwaysAbovePlayer", FX_SHIELD)
            .GetComponent<SpriteRenderer>();
        // A late joiner skips the start clip. The hold loop's Start is pushed back by the start
        // clip's length, so it runs in the same phase as for players who saw the start; e.g. 4
        // start frames at 10 fps move Start 0.4 s later.
        beamBackAnim = Play(beamBack, late ? backHold : back, fps, late,
            late ? start + back.Length / fps : start, late ? null : backHold);
        Play(beamFront, late ? frontHold : front, fps, late,
            late ? start + front.Length / fps : start, late ? null : frontHold);
        for (int i = 0; i < COLUMN_PIECES; i++)
        {
            // Without column art, no pieces are made.
            if (columnStart == null || columnHold == null) break;
            columns[i] = Shape("BonemasterBeamColumn", foot, columnStart[0], Color.white, "AlwaysAbovePlayer", CLIP_ORBCAST)
                .GetComponent<SpriteRenderer>();
            // Each piece hangs off its own parent, which carries the shear (see Shear).
            columns[i].transform.SetParent(new GameObject("BonemasterBeamColumnShear").transform, false);
            Play(columns[i], late ? columnHold : columnStart, fps, late,
                late ? start + columnStart.Length / fps : start, late ? null : columnHold);
        }
        // Puts the new column pieces on their shear parents at once.
        PlaceBeam(foot);
    }

    /// <summary>Puts the beam at its foot and leans the column pieces above it by the column's lag.</summary>
    static void PlaceBeam(Vector2 foot)
    {
        // Beam sprites sit on the smoothed beamFoot.
        if (beamBack != null) beamBack.transform.position = beamFoot;
        if (beamFront != null) beamFront.transform.position = beamFoot;
        // The column foot's lag is spread over the whole column height.
        float lean = (columnFoot.x - beamFoot.x) / (COLUMN_PIECES * COLUMN_PX * SHEET_PX);
        for (int i = 0; i < COLUMN_PIECES; i++)
        {
            if (columns[i] == null) continue;
            // Piece i sits i × 4.8 units above the column base, which is 4.56 units over the beam
            // foot, and is shifted sideways by lean × that height. E.g. a column foot 0.96 units
            // right of the beam foot gives lean 0.96 / 9.6 = 0.1, so piece 1 starts 0.48 units to
            // the right.
            float step = i * COLUMN_PX * SHEET_PX;
            Shear(columns[i].transform, beamFoot + new Vector2(lean * step, BEAM_TOP_PX * SHEET_PX + step), lean);
        }
    }

    /// <summary>Rotation and scale on the parent plus a rotation on the child compose into a shear by `lean`.</summary>
    public static void Shear(Transform child, Vector2 at, float lean)
    {
        // With k = lean / 2, the scales sqrt(1 + k²) ± |k| are the singular values of a shear by
        // lean. Their product is 1, so area is kept. Lean 0 gives both angles 0 and scale 1, the
        // identity.
        float k = lean * 0.5f, half = Mathf.Sqrt(1f + k * k), skew = Mathf.Abs(k);
        float theta = Mathf.Atan2(k, 0f), alpha = Mathf.Atan2(-k, 1f);
        Transform parent = child.parent;
        parent.position = new Vector3(at.x, at.y, 0f);
        // The parent's rotation and scale and the child's rotation compose as the
        // rotate-scale-rotate split of that shear.
        parent.rotation = Quaternion.Euler(0f, 0f, (alpha + theta) * 0.5f * Mathf.Rad2Deg);
        parent.localScale = new Vector3(half + skew, half - skew, 1f);
        child.localPosition = Vector3.zero;
        child.localRotation = Quaternion.Euler(0f, 0f, (alpha - theta) * 0.5f * Mathf.Rad2Deg);
    }

    static void TickBeam(Transform boss, float now, float dt)
    {
        if (beamBack == null || boss == null) return;
        Vector2 src = boss.position;
        // Exponential smoothing with time constants BEAM_LAG and COLUMN_LAG, independent of tick
        // rate: with dt 0.02, the beam foot closes about 15% of the gap per tick and the column
        // about 3%.
        beamFoot = Vector2.Lerp(beamFoot, src, 1f - Mathf.Exp(-dt / BEAM_LAG));
        columnFoot = Vector2.Lerp(columnFoot, src, 1f - Mathf.Exp(-dt / COLUMN_LAG));
        PlaceBeam(src);
        // Frames count only once the back beam is in its hold loop, so frame 4 of the start clip
        // does not trigger a ring.
        int frame = beamBackAnim != null && beamBackAnim.Then == null && beamBackAnim.Loop
            ? FrameOf(beamBackAnim, now) : -1;
        // A ring plays at the boss on entering the hit frame, once per 6-frame loop of the hold
        // clip, i.e. every 0.6 s at 10 fps.
        if (frame == BEAM_HIT_FRAME && lastBeamFrame != BEAM_HIT_FRAME && ringFrames != null)
            Play(Shape("BonemasterBeamRing", src, ringFrames[0], Color.white, "Default", 7)
                .GetComponent<SpriteRenderer>(), ringFrames, FX[FX_RING].Fps, false, now, null, true);
        lastBeamFrame = frame;
        // Scorches are spaced by distance travelled, not time, so a boss standing still leaves no
        // new ones.
        scorchTravel += Vector2.Distance(src, lastScorchAt);
        lastScorchAt = src;
        if (scorchTravel >= SCORCH_GAP && scorchFrames != null)
        {
            // Reset to 0 rather than reduced by the gap, so a fast boss leaves at most one scorch
            // per tick.
            scorchTravel = 0f;
            Play(Shape("BonemasterBeamScorch", src, scorchFrames[0], Color.white, "Default", 6)
                .GetComponent<SpriteRenderer>(), scorchFrames, FX[FX_SCORCH].Fps, false, now, null, true);
        }
    }

    static void EndBeam(float now)
    {
        FadeOut(beamBack, beamBackFade, now);
        FadeOut(beamFront, beamFrontFade, now);
        for (int i = 0; i < COLUMN_PIECES; i++)
        {
            if (columns[i] == null) continue;
            var skew = columns[i].transform.parent; // detach first, so the fade plays where the piece was
            columns[i].transform.SetParent(null, true);
            if (skew != null) Kill(skew.gameObject);
            FadeOut(columns[i], columnFade, now);
            columns[i] = null;
        }
        // Nulling these stops TickBeam and lets the next StartBeam build anew; the fading
        // renderers remain only in anims.
        beamFront = beamBack = null; beamBackAnim = null;
    }

    /// <summary>Plays a renderer's fade clip and then removes it; without one it goes at once.</summary>
    static void FadeOut(SpriteRenderer r, Sprite[] fade, float now)
    {
        if (r == null) return;
        // The renderer's current clips are dropped first, so only the fade drives it.
        for (int i = anims.Count - 1; i >= 0; --i) if (anims[i].R == r) anims.RemoveAt(i);
        if (fade == null) { Kill(r.gameObject); return; }
        // Fades use the beam row's Fps for every piece, column included.
        Play(r, fade, FX[FX_BEAM].Fps, false, now, null, true);
    }

    // One plate with its wisp flying in along a dotted trail.
    static PlateView MakePlate(Vector2 at, bool isTrue, Vector2 from, float flyFrom, float flyTo, float now)
    {
        // FlyTo never comes before FlyFrom. Phase is a random offset up to FLICKER_PERIOD that
        // puts blinks and wisp loops out of step between plates.
        var p = new PlateView { True = isTrue, At = at, From = from, FlyFrom = flyFrom, FlyTo = Mathf.Max(flyFrom, flyTo), Phase = Random.value * FLICKER_PERIOD };
        int row = isTrue ? FX_PLATE_TRUE : FX_PLATE_FALSE;

        var ringLand = Art(row, "land"); var ringIdle = Art(row, "idle");
        bool ringArt = ringLand != null && ringIdle != null;
        p.Ring = Shape("BonemasterPlate", at, ringArt ? ringLand[0] : Sprites().ring, ringArt ? Color.white : GOLD, "Default", 6);
        p.RingRenderer = p.Ring.GetComponent<SpriteRenderer>();
        // The land clip starts at FlyTo, when the wisp arrives, and then loops idle.
        if (ringArt) p.RingAnim = Play(p.RingRenderer, ringLand, FX[row].Fps, false, p.FlyTo, ringIdle);
        p.Ring.SetActive(false); // shown in TickLight once the wisp lands
        stageObjects.Add(p.Ring);

        if (isTrue)
        {
            var fill0 = Art(FX_PLATE_TRUE, "fill_1");
            p.FillDisc = Shape("BonemasterPlateFill", at, fill0 != null ? fill0[0] : Sprites().fill,
                fill0 != null ? Color.white : Alpha(GOLD, 0.5f), "Default", 7);
            p.FillRenderer = p.FillDisc.GetComponent<SpriteRenderer>();
            // The plain fill disc grows by scale (see Apply). The art fill swaps sprites instead
            // and stays hidden until the plate is held.
            if (fill0 == null) p.FillDisc.transform.localScale = Vector3.zero;
            else p.FillRenderer.enabled = false; // shown while held, at the current fill art
            stageObjects.Add(p.FillDisc);

            var link = new GameObject("BonemasterLink");
            p.Link = link.AddComponent<LineRenderer>();
            p.Link.sharedMaterial = LineMaterial();
            p.Link.useWorldSpace = true;
            p.Link.startWidth = p.Link.endWidth = 0.02f;
            p.Link.startColor = p.Link.endColor = Alpha(GOLD, 0.8f);
            p.Link.sortingLayerName = "Default"; p.Link.sortingOrder = 7;
            p.Link.positionCount = 2;
            p.Link.enabled = false;
            stageObjects.Add(link);
        }

        int rowWisp = isTrue ? FX_WISP : FX_FALSE_WISP;
        Vector2 delta = at - from;
        // The axis with the larger change picks the clip. A tie counts as horizontal, and leftward
        // flight mirrors fly_right.
        string dir = Mathf.Abs(delta.x) >= Mathf.Abs(delta.y) ? "fly_right" : (delta.y > 0f ? "fly_up" : "fly_down");
        // Without art the wisp is a plain gold dot.
        var fly = Art(rowWisp, dir);
        p.Wisp = Shape("BonemasterWisp", from, fly != null ? fly[0] : Sprites().wisp,
            fly != null ? Color.white : GOLD, "AlwaysAbovePlayer", 6);
        p.WispRenderer = p.Wisp.GetComponent<SpriteRenderer>();
        if (fly != null)
        {
            p.WispRenderer.flipX = Mathf.Abs(delta.x) >= Mathf.Abs(delta.y) && delta.x < 0f;
            p.WispAnim = Play(p.WispRenderer, fly, FX[rowWisp].Fps, true, now - p.Phase, null, false);
            p.Hover = Art(rowWisp, "hover");
        }
        stageObjects.Add(p.Wisp);

        // Dots sit at fractions 1/(n+1) … n/(n+1) of the path, never on its ends; e.g. 12 dots
        // over 3 units are 3/13 ≈ 0.23 apart.
        int dots = Mathf.Clamp(Mathf.FloorToInt(Vector2.Distance(from, at) / TRAIL_GAP), 0, 60);
        var dot = Art(FX_TRAIL, isTrue ? "gold" : "false");
        p.Trail = new GameObject[dots];
        p.TrailRenderers = new SpriteRenderer[dots];
        p.TrailAnims = new Anim[dots];
        for (int i = 0; i < dots; ++i)
        {
            Vector2 dotAt = Vector2.Lerp(from, at, (i + 1f) / (dots + 1));
            p.Trail[i] = Shape("BonemasterTrail", dotAt, dot != null ? dot[0] : Sprites().dot,
                dot != null ? Color.white : Alpha(GOLD, 0.8f), "Default", 6);
            p.TrailRenderers[i] = p.Trail[i].GetComponent<SpriteRenderer>();
            // Each dot's loop starts 0.37 s behind the previous one.
            if (dot != null) p.TrailAnims[i] = Play(p.TrailRenderers[i], dot, FX[FX_TRAIL].Fps, true, now - i * 0.37f);
            // Dots stay hidden until TickLight lights them behind the wisp.
            p.Trail[i].SetActive(false);
            stageObjects.Add(p.Trail[i]);
        }
        return p;
    }

    static void LightStart(BonemasterMessage m)
    {
        LightEnd();
        if (m.points == null) return;
        // Option bit 2 marks a late joiner, who gets the beam already in its hold loop and no cast
        // clips.
        bool quiet = (m.options & 2) != 0;
        float now = Now, start = now + m.startIn, land = now + m.landIn;
        lightOn = true;
        lightCaster = m.caster;
        lightBoss = null; lightBossStats = null;
        // The stage ends itself one second after the message's end time.
        endTime = now + m.endIn + 1f;
        var caster = Body(m.caster);
        bool anyTrue = false;
        for (int i = 0; i < m.points.Length; i++)
        {
            // Flag bit 1 marks a true plate, and missing flags make a plate false. True plates fly
            // from 0.4 s after start and false ones from 1 s; all land at landIn.
            bool isTrue = m.flags != null && i < m.flags.Length && (m.flags[i] & 1) != 0;
            anyTrue |= !isTrue;
            // True wisps leave from the beam top, false ones from the casting hand.
            plates.Add(MakePlate(m.points[i], isTrue, m.origin + (isTrue ? BEAM_TOP : ORB_HAND),
                start + (isTrue ? TRUE_WISP_DELAY : FALSE_WISP_DELAY), land, now));
        }
        StartAura(m.origin, caster);
        StartBeam(caster, m.origin, start, quiet, m.landIn);
        // A late joiner missed the cast, so it does not replay it.
        if (!quiet)
        {
            PlayClip(m.caster, CLIP_LIGHTSTRUCK);
            orbcastAt = anyTrue ? start + 1f : -1f;
        }
        // Sets the first fill and reveal state from the same message.
        Apply(m.flags, m.fill);
    }

    /// <summary>Aura behind and in front of the boss from the art, or a tinted stand-in disc.</summary>
    static void StartAura(Vector2 at, Transform boss)
    {
        for (int i = 0; i < 3; i++)
        {
            auraFrames[i] = Art(FX_AURA, $"back_{i + 1}");
            auraFrames[3 + i] = Art(FX_AURA, $"front_{i + 1}");
            auraFrames[6 + i] = Art(FX_AURA, $"back_r{i + 1}");
            auraFrames[9 + i] = Art(FX_AURA, $"front_r{i + 1}");
        }
        // Only back_1 and front_1 are required. A missing enraged strip falls back to the plain
        // one in TickAura, and other missing strips leave the current clip playing.
        if (auraFrames[0] != null && auraFrames[3] != null)
        {
            auraBack = Shape("BonemasterAuraBack", at, auraFrames[0][0], Color.white, "Default", 8).GetComponent<SpriteRenderer>();
            auraFront = Shape("BonemasterAuraFront", at, auraFrames[3][0], Color.white, "AlwaysAbovePlayer", 3).GetComponent<SpriteRenderer>();
            auraBackAnim = Play(auraBack, auraFrames[0], FX[FX_AURA].Fps, true, Now);
            auraFrontAnim = Play(auraFront, auraFrames[3], FX[FX_AURA].Fps, true, Now);
            // Hidden until TickAura sees a step above 0 and a boss.
            auraBack.enabled = auraFront.enabled = false;
            stageObjects.Add(auraBack.gameObject);
            stageObjects.Add(auraFront.gameObject);
            return;
        }
        // Without the art, a disc tinted AURA starts fully transparent, and TickAura sets its
        // alpha by step.
        aura = Shape("BonemasterAura", at, Sprites().aura, Alpha(AURA, 0f), "Default", 6);
        auraRenderer = aura.GetComponent<SpriteRenderer>();
        stageObjects.Add(aura);
    }

    static void LightState(BonemasterMessage m)
    {
        // A state message for a stage this client never started, or one already ended, is ignored.
        if (!lightOn) return;
        auraStep = m.step;
        Apply(m.flags, m.fill);
    }

    /// <summary>Applies plate flags and fill; the fill 0..10 picks one of five fill frames.</summary>
    static void Apply(byte[] flags, byte[] fill)
    {
        float now = Now;
        for (int i = 0; i < plates.Count; i++)
        {
            var p = plates[i];
            bool wasRevealed = p.Revealed;
            if (flags != null && i < flags.Length) p.Flags = flags[i];
            if (fill != null && i < fill.Length) p.Fill = fill[i];
            if (p.FillDisc != null)
            {
                // Fill runs 0..10; e.g. 7 gives 0.7 and fill_4 (ceil 3.5), while 0 clamps to
                // fill_1 but stays hidden.
                float frac = Mathf.Clamp01(p.Fill / 10f);
                var step = Art(FX_PLATE_TRUE, $"fill_{Mathf.Clamp(Mathf.CeilToInt(frac * 5f), 1, 5)}");
                if (step != null)
                {
                    p.FillRenderer.sprite = step[0];
                    // The art fill shows only while the plate is held (flag bit 2) and has some
                    // fill.
                    p.FillRenderer.enabled = p.Held && frac > 0f;
                }
                else p.FillDisc.transform.localScale = new Vector3(frac, frac, 1f);
            }
            if (!p.True)
            {
                // False plates loop idle, revealed or burn; the first reveal turns their trail violet.
                var loop = Art(FX_PLATE_FALSE, p.Held ? "burn" : p.Revealed ? "revealed" : "idle");
                // LoopClip lets a running land clip finish first. Held takes precedence over
                // revealed, and revealed over idle.
                LoopClip(p.RingAnim, loop, now);
                // Only on the first reveal, found by comparing with the state before this update.
                if (p.Revealed && !wasRevealed)
                {
                    var dots = Art(FX_TRAIL, "violet");
                    for (int d = 0; d < p.TrailRenderers.Length; ++d)
                        if (dots != null) Switch(p.TrailAnims[d], dots, true, now - d * 0.37f);
                        else p.TrailRenderers[d].color = Alpha(VIOLET, 0.8f);
                }
            }
        }
    }

    static void SuccessBurst()
    {
        float now = Now;
        // Both clips are needed for the art; otherwise each true plate gets the FX_BURST effect,
        // if that row names one.
        var wisp0 = Art(FX_WISP, "burst"); var plate0 = Art(FX_PLATE_TRUE, "done");
        foreach (var p in plates)
        {
            if (!p.True) continue;
            if (wisp0 != null && plate0 != null)
            {
                Play(Shape("BonemasterPlateDone", p.At, plate0[0], Color.white, "Default", 6).GetComponent<SpriteRenderer>(),
                    plate0, FX[FX_PLATE_TRUE].Fps, false, now, null, true);
                Play(Shape("BonemasterWispBurst", p.At, wisp0[0], Color.white, "AlwaysAbovePlayer", 6).GetComponent<SpriteRenderer>(),
                    wisp0, FX[FX_WISP].Fps, false, now, null, true);
            }
            else if (!string.IsNullOrEmpty(FX[FX_BURST].Asset))
                VfxPlayer.Instance.PlayImpact(FX[FX_BURST].Asset, new VfxSpot { Position = p.At, Anchor = VfxAnchor.Ground });
        }
    }

    static void LightEnd()
    {
        EndBeam(Now);
        // Fallback beam effects are stopped, and their list is emptied for the next stage.
        foreach (var h in stageHandles) if (h.IsValid) VfxPlayer.Instance.Stop(h, false);
        stageHandles.Clear();
        foreach (var go in stageObjects) if (go != null) Kill(go);
        stageObjects.Clear();
        plates.Clear();
        // The aura fields point into destroyed objects and are cleared so TickAura does nothing.
        aura = null; auraFront = auraBack = null; auraRenderer = null; auraFrontAnim = auraBackAnim = null;
        auraStep = 0; lightOn = false; orbcastAt = -1f;
    }

    /// <summary>Scene change or disconnect: clears every effect and lets go of the fight art.</summary>
    static void ClearAll()
    {
        // The art is let go first, which also drops queued messages.
        ReleaseFightArt();
        LightEnd();
        ShackleOff();
        ShieldOff();
        CometOff();
        foreach (var w in warnings) if (w.Shape != null) Kill(w.Shape);
        warnings.Clear();
        foreach (var b in blessings) if (b.R != null) Kill(b.R.gameObject);
        blessings.Clear();
        soulPools.Clear();
        foreach (var a in anims) if (a.R != null && a.KillAtEnd) Kill(a.R.gameObject);
        anims.Clear();
        bodies.Clear();
    }

    /// <summary>Driven by the RangedTicker every tick.</summary>
    static void Tick(float dt)
    {
        // Release also waits until no light stage, chain, comet, blessing or soul pool is active.
        float now = Now;
        // Idle for two minutes: the next bombardment asks for the art again instead of holding it for the rest of the scene.
        if (fightArtDone && now - lastFightMessage > FIGHT_ART_IDLE
         && !lightOn && chainMark == null && cometDisc == null && blessings.Count == 0 && soulPools.Count == 0)
            ReleaseFightArt();
        // UpdateComet runs first and TickAnims runs last, so frames are set after every switch
        // made this tick.
        UpdateComet(now);
        // A warning goes when its time is up or its shape was destroyed elsewhere.
        for (int i = warnings.Count - 1; i >= 0; --i)
            if (warnings[i].Shape == null || now >= warnings[i].EndAt) { if (warnings[i].Shape != null) Kill(warnings[i].Shape); warnings.RemoveAt(i); }
        TickShackle(now);
        TickBlessings(now);
        TickSoulPools(now);
        if (lightOn) TickLight(now, dt);
        TickAnims(now);
    }

    static void TickLight(float now, float dt)
    {
        // Reaching endTime ends the stage even without an end message.
        if (now >= endTime) { LightEnd(); return; }
        // The delayed orb cast fires once, at the time LightStart set.
        if (orbcastAt > 0f && now >= orbcastAt) { orbcastAt = -1f; PlayClip(lightCaster, CLIP_ORBCAST); }
        // The boss transform is looked up once and cached; a destroyed boss compares equal to null
        // and is looked up again.
        if (lightBoss == null)
        {
            lightBoss = Body(lightCaster);
            lightBossStats = lightBoss != null ? lightBoss.GetComponentInParent<EnemyStats>() : null;
        }
        var boss = lightBoss;
        TickBeam(boss, now, dt);
        TickAura(boss);
        for (int i = 0; i < plates.Count; i++)
        {
            var p = plates[i];
            if (p.Wisp != null)
            {
                // Flight progress from 0 to 1 between FlyFrom and FlyTo; a zero-length flight
                // counts as landed.
                float frac = p.FlyTo > p.FlyFrom ? Mathf.Clamp01((now - p.FlyFrom) / (p.FlyTo - p.FlyFrom)) : 1f;
                p.Wisp.transform.position = Vector2.Lerp(p.From, p.At, frac);
                // Dots behind the wisp light up and stay lit; with 12 dots, half way lights 6.
                int lit = Mathf.FloorToInt(frac * p.Trail.Length);
                for (int d = 0; d < lit; ++d) if (!p.Trail[d].activeSelf) p.Trail[d].SetActive(true);
                if (p.WispAnim != null)
                {
                    if (frac >= 1f && !p.Landed)
                    {
                        p.Landed = true;
                        // On landing, the wisp switches once to hover, facing right.
                        if (p.Hover != null) { p.WispRenderer.flipX = false; Switch(p.WispAnim, p.Hover, true, now); }
                    }
                }
                else if (!p.True && p.WispRenderer != null)
                    p.WispRenderer.color = Blink(now + p.Phase, BLINK_PERIOD, BLINK_FROM, BLINK_TO) ? VIOLET : GOLD;
            }
            // The ring appears once the wisp's flight time is over.
            if (now >= p.FlyTo && !p.Ring.activeSelf) p.Ring.SetActive(true);
            if (!p.True && p.RingAnim == null && p.RingRenderer != null) // stand-in ring flicker; art drives the row clips
                p.RingRenderer.color = p.Revealed || Blink(now + p.Phase, FLICKER_PERIOD, FLICKER_FROM, FLICKER_TO) ? VIOLET : GOLD;
            if (p.Link != null)
            {
                // The link to the boss is drawn only while the plate is held and the boss is
                // known.
                bool shown = boss != null && p.Held;
                p.Link.enabled = shown;
                if (shown) { p.Link.SetPosition(0, p.At); p.Link.SetPosition(1, boss.position); }
            }
        }
    }

    static void TickAura(Transform boss)
    {
        if (auraBack != null)
        {
            bool show = auraStep > 0 && boss != null;
            if (auraBack.enabled != show) auraBack.enabled = auraFront.enabled = show;
            if (!show) return;
            auraBack.transform.position = auraFront.transform.position = boss.position;
            // Enraged forms use the _r strips where they exist.
            int step = Mathf.Clamp(auraStep, 1, 3) - 1;
            bool enraged = Enraged(lightBossStats);
            // Called every tick; Switch does nothing while the strip is unchanged, and passing the
            // same Start keeps the loop's phase when it does change.
            Switch(auraBackAnim, auraFrames[(enraged ? 6 : 0) + step] ?? auraFrames[step], true, auraBackAnim.Start);
            Switch(auraFrontAnim, auraFrames[(enraged ? 9 : 3) + step] ?? auraFrames[3 + step], true, auraFrontAnim.Start);
            return;
        }
        if (aura != null && boss != null) aura.transform.position = boss.position;
        // The plain disc's alpha comes from the table by step, clamped to its end: step 0 is
        // invisible, and step 3 and up is 0.40.
        if (auraRenderer != null) auraRenderer.color = Alpha(AURA, AURA_ALPHA[Mathf.Min(auraStep, AURA_ALPHA.Length - 1)]);
    }

    /// <summary>Enraged and broken-enraged forms.</summary>
    static bool Enraged(EnemyStats stats) =>
        stats != null && (stats.BehaviourVisual == VISUAL_ENRAGED || stats.BehaviourVisual == VISUAL_BROKEN_ENRAGED);

    // On inside [from, to) of each period.
    public static bool Blink(float time, float period, float from, float to)
    {
        // E.g. time 1.1 with period 1.5 and window [1, 1.25) is on; time 3.6 repeats to 0.6 and is
        // off.
        float p = Mathf.Repeat(time, period);
        return p >= from && p < to;
    }
}
