/*
 * Drives a networked character's layered sprite animation (body, right weapon, left weapon),
 * advanced each tick by TickManager through OnTick. Each tick advances attack timing, samples
 * movement at an interval, ends fishing when the player is busy and, once the current frame's time
 * is up, draws the next frame. A frame comes from the skin's animation sheets (emotes, fishing,
 * casting, six-frame swings, idle) or else from stepping through the base atlas. Every sprite
 * passes through SetPlayerSprite, which records the undyed source and draws it through a per-layer
 * dye cache. Mirror SyncVars carry skins, swing numbers, facing, emote and fishing state; their
 * hooks let observers follow the owner while the owner reconciles its own prediction. Static
 * helpers move renderers between the hero effect material and a plain unlit material and keep the
 * atlas UV window the shader needs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;

public class PlayerAnimatorC : NetworkBehaviour, ITickable
{
    // ---- Skin dyes ----
    private readonly SkinDyeCache[] dyeCaches = new SkinDyeCache[3];
    /// <summary>
    /// "keep" on all three channels with glow off means no dye at all; ConfigureDye and PrepareDye
    /// both stop early in that state.
    /// </summary>
    private string dyeMain = "keep";
    private string dyeAccent = "keep";
    private string dyeMetal = "keep";
    /// <summary>
    /// Palette key per layer, "body:&lt;id&gt;" or "weapon:&lt;id&gt;", written by SetDyePalette
    /// when a skin loads. Null means the layer has no skin yet, so PrepareDye skips it.
    /// </summary>
    private readonly string[] dyePaletteKeys = new string[3];
    /// <summary>
    /// The last undyed sprite handed to each layer. ClearDye puts these back on the renderers, and
    /// redraws for a new glow step start from them.
    /// </summary>
    private readonly Sprite[] dyeSources = new Sprite[3];
    /// <summary>
    /// Set when SpriteAnimatorSystem.ShouldDraw rejects a renderer; FlushPendingPlayerSprites
    /// retries these layers at the end of every tick.
    /// </summary>
    private readonly bool[] pendingSpriteDraw = new bool[3];
    private bool dyeGlow;
    /// <summary>
    /// Glow step from SkinDye.GlowStep, passed to each cache's Get; it only moves while glow is on.
    /// </summary>
    private int dyeStep;

    /// <summary>Dev dyes are only available in the editor and in the dev build.</summary>
    public static bool DyeDevEnabled =>
        Application.isEditor || Application.identifier == "com.project7.project7dev";

    /// <summary>
    /// Ignored outside DyeDevEnabled and on characters that are not the local player, so remote
    /// characters are never dyed through this path.
    /// </summary>
    public void SetDevDye(string main, string accent, string metal, bool glow)
    {
        if (!DyeDevEnabled || !isLocalPlayer) return;
        ConfigureDye(main, accent, metal, glow);
    }

    public void SetDevDye(PlayerDyeSelection dye) => SetDevDye(dye.Main, dye.Accent, dye.Metal, dye.Glow);
    /// <summary>
    /// Builds a fresh value from the current fields, so it reports "keep" channels as they are.
    /// </summary>
    public PlayerDyeSelection CurrentDye => new PlayerDyeSelection {
        Main = dyeMain, Accent = dyeAccent, Metal = dyeMetal, Glow = dyeGlow
    };

    /// <summary>Applies the dye saved for the local player.</summary>
    private void LoadSavedDye()
    {
        // Called from Start after load_skins_now. If skins are not loaded yet, PrepareDye skips
        // the layers now; each later skin load calls PrepareDye itself and builds the cache from
        // the stored settings then.
        if (!isLocalPlayer) return;
        var dye = PlayerDyeSelection.Load();
        // A saved selection that is none is skipped, so no ClearDye or forced redraw happens.
        if (!dye.IsNone) SetDevDye(dye);
    }

    /// <summary>A retained copy of the right-hand weapon's dye cache, or null.</summary>
    public SkinDyeCache CreateDevArrowDye()
    {
        // Reads only the right-weapon cache (index 1). Null is returned whenever dye is off,
        // because ClearDye and ConfigureDye leave the caches null in that state.
        if (!DyeDevEnabled || !isLocalPlayer || dyeCaches[1] == null) return null;
        return dyeCaches[1].Retain();
    }

    private void ConfigureDye(string main, string accent, string metal, bool glow)
    {
        // Restores the undyed sources and disposes every cache first, so output from the old
        // settings is never mixed with the new ones.
        ClearDye();
        dyeMain = main; dyeAccent = accent; dyeMetal = metal; dyeGlow = glow;
        // The fields are stored before this return so CurrentDye reports the "keep" state and
        // later PrepareDye calls see that no dye is set.
        if (main == "keep" && accent == "keep" && metal == "keep" && !glow) return;

        // Base atlases first, then every sheet already in each layer. Sheets that arrive later are
        // prepared by FillSheets as each one lands.
        PrepareDye(PlayerSkinFrames.Layer.Body, body_sprites);
        PrepareDye(PlayerSkinFrames.Layer.WeaponR, armar_sprites);
        PrepareDye(PlayerSkinFrames.Layer.WeaponL, armal_sprites);
        // Casting 0..2 to Layer relies on Body, WeaponR and WeaponL having the values 0, 1 and 2,
        // which the index mapping in SetPlayerSprite also assumes.
        for (int i = 0; i < 3; i++)
            foreach (var frame in SheetsOf((PlayerSkinFrames.Layer)i))
                PrepareDye((PlayerSkinFrames.Layer)i, frame);
        // Forces the next tick to redraw with the new dye instead of waiting out the current
        // frame.
        ForceFrameUpdate();
    }

    /// <summary>
    /// Creates the layer's cache lazily from the current settings and hands it the sprites with the
    /// layer's palette key. Example: after a weapon changes from skin 5 to 7, SetDyePalette has
    /// dropped the old cache, so this builds a new one for "weapon:7".
    /// </summary>
    private void PrepareDye(PlayerSkinFrames.Layer layer, Sprite[] sprites)
    {
        int i = (int)layer;
        if (dyePaletteKeys[i] == null) return;
        if (dyeMain == "keep" && dyeAccent == "keep" && dyeMetal == "keep" && !dyeGlow) return;
        if (dyeCaches[i] == null)
            dyeCaches[i] = new SkinDyeCache(dyeMain, dyeAccent, dyeMetal, dyeGlow);
        dyeCaches[i].Prepare(sprites, dyePaletteKeys[i]);
    }

    /// <summary>
    /// The same key is a no-op and keeps the cache. A new key disposes the cache and forgets the
    /// source, so dyed frames from the old skin are never reused; a null key leaves the layer
    /// undyeable until a skin loads.
    /// </summary>
    private void SetDyePalette(PlayerSkinFrames.Layer layer, string key)
    {
        int i = (int)layer;
        if (dyePaletteKeys[i] == key) return;
        dyeCaches[i]?.Dispose();
        dyeCaches[i] = null;
        dyeSources[i] = null;
        dyePaletteKeys[i] = key;
    }

    /// <summary>The one way a sprite reaches a renderer of this character: it
    /// remembers the source sprite and draws it through the layer's dye cache,
    /// if any. A renderer that should not draw yet is parked until flushed.</summary>
    private void SetPlayerSprite(SpriteRenderer renderer, Sprite sprite)
    {
        // Any renderer that is not the body or right weapon, null included, maps to the
        // left-weapon slot 2.
        int i = renderer == body_renderer ? 0
              : renderer == armar_renderer ? 1 : 2;
        // The source is stored even when the draw is parked, so a later flush draws the newest
        // sprite.
        dyeSources[i] = sprite;
        DrawPlayerSprite(renderer, i);
    }

    private void DrawPlayerSprite(SpriteRenderer renderer, int layer)
    {
        if (renderer == null) return;
        // Recomputed on every attempt, so a draw that succeeds clears the parked flag.
        pendingSpriteDraw[layer] = !SpriteAnimatorSystem.ShouldDraw(renderer);
        if (pendingSpriteDraw[layer]) return;
        var source = dyeSources[layer];
        // Passing dyeStep makes glowing dyes return the frame for the current glow step.
        SetSprite(renderer, dyeCaches[layer] == null ? source : dyeCaches[layer].Get(source, dyeStep));
    }

    private void FlushPendingPlayerSprites()
    {
        if (pendingSpriteDraw[0]) DrawPlayerSprite(body_renderer, 0);
        if (pendingSpriteDraw[1]) DrawPlayerSprite(armar_renderer, 1);
        if (pendingSpriteDraw[2]) DrawPlayerSprite(armal_renderer, 2);
    }

    /// <summary>
    /// Uses unscaled time, so the glow keeps stepping when time scale is zero. All three layers are
    /// redrawn only when the step actually changes.
    /// </summary>
    private void UpdateDyeStep()
    {
        if (!dyeGlow) return;
        int step = SkinDye.GlowStep(Time.unscaledTime);
        if (step == dyeStep) return;
        dyeStep = step;
        DrawPlayerSprite(body_renderer, 0);
        DrawPlayerSprite(armar_renderer, 1);
        DrawPlayerSprite(armal_renderer, 2);
    }

    /// <summary>
    /// Writes the undyed sources straight through SetSprite, bypassing the parked-draw check,
    /// before disposing the caches, so no renderer keeps a sprite from a disposed cache. Also runs
    /// from OnDestroy.
    /// </summary>
    private void ClearDye()
    {
        if (body_renderer != null) SetSprite(body_renderer, dyeSources[0]);
        if (armar_renderer != null) SetSprite(armar_renderer, dyeSources[1]);
        if (armal_renderer != null) SetSprite(armal_renderer, dyeSources[2]);
        for (int i = 0; i < dyeCaches.Length; i++)
        {
            dyeCaches[i]?.Dispose();
            dyeCaches[i] = null;
        }
        ForceFrameUpdate();
    }

    // ---- V2 character animation ----

    private readonly Sprite[][] bodySheets = new Sprite[12][];
    private readonly Sprite[][] weaponRSheets = new Sprite[12][];
    private readonly Sprite[][] weaponLSheets = new Sprite[12][];
    /// <summary>
    /// Seconds per frame of a six-frame sheet swing, recomputed from AttackDuration at each swing
    /// start.
    /// </summary>
    private float attackFrameSeconds = 0.1f;

    /// <summary>
    /// Per layer: the AnimKey being loaded or loaded (null for none), the loader subscription, and
    /// whether FillSheets has finished. SheetsLoading is true while any key is set but not filled.
    /// </summary>
    private readonly string[] sheetKeys = new string[3];
    private readonly IDisposable[] sheetRequests = new IDisposable[3];
    private readonly bool[] sheetsFilled = new bool[3];

    /// <summary>
    /// -1 means no emote is playing.
    /// </summary>
    private int emoteIndex = -1;

    /// <summary>
    /// Length of the frame on screen; OnTick draws the next frame once animationTimer reaches it.
    /// </summary>
    private float currentFrameSeconds;
    /// <summary>
    /// attackSix means the running swing plays from the Attack sheet, attackSecond picks the
    /// alternate swing, and attackVisualDone turns true once the sheet frame reaches 6.
    /// </summary>
    private bool attackSix;
    private bool attackSecond;
    private bool attackVisualDone;
    /// <summary>
    /// The looping animation (idle or cast) and its frame, so NextLoopFrame can tell whether to
    /// continue or restart.
    /// </summary>
    private PlayerSkinFrames.Anim loopAnim;
    private int loopFrame;
    /// <summary>
    /// Previous tick's walking, casting and attacking, compared in RedrawOnStateChange.
    /// </summary>
    private bool lastWalking;
    private bool lastCasting;
    private bool lastAttacking;
    /// <summary>
    /// Number of emote frames shown so far, turned into a sheet column by EmoteColumn.
    /// </summary>
    private int emoteStep;
    private int fishFrame;
    /// <summary>
    /// Keeps CmdStopFishingPose to one call per FishingSync value; the fishing hook clears it on
    /// every change.
    /// </summary>
    private bool fishStopSent;
    /// <summary>
    /// emoteRequest is the counter sent with each emote command; emoteStartedRequest is kept by
    /// ReconcileEmote to match server echoes against it.
    /// </summary>
    private int emoteRequest;
    private int emoteStartedRequest;
    /// <summary>
    /// Time before which a new emote is refused; set 0.5 s after each accepted emote.
    /// </summary>
    private float nextEmoteTime;
    /// <summary>
    /// fishPhase is the phase being drawn, fishRequested the phase last asked for; they differ
    /// while RequestFish or the sync hook is moving between phases.
    /// </summary>
    private PlayerSkinFrames.FishPhase fishPhase = PlayerSkinFrames.FishPhase.None;
    private PlayerSkinFrames.FishPhase fishRequested = PlayerSkinFrames.FishPhase.None;
    /// <summary>
    /// Walk-cycle frame of the last step sound, or -1; stops the same contact frame from playing
    /// twice.
    /// </summary>
    private int lastFootstepFrame = -1;

    // ---- Fishing VFX ----

    private PlayerSkinFrames.FishPhase fishVfxPhase = PlayerSkinFrames.FishPhase.None;
    private VfxHandle fishLine;
    private VfxHandle fishEnd;
    /// <summary>
    /// Passed as the look argument of PlayFishVfx, which picks the row variant of the end effect.
    /// </summary>
    private const int FISH_END_CATCH = 0;
    private const int FISH_END_ESCAPE = 1;
    /// <summary>
    /// Time.time at which the one-shot end effect finishes; 0 when none was started.
    /// </summary>
    private float fishEndUntil;

    /// <summary>
    /// Runs last in OnTick, after the pose for this tick is settled.
    /// </summary>
    private void UpdateFishingVfx()
    {
        // An end effect left over after the phase fell back to None is stopped once the player
        // becomes busy or its length has elapsed.
        if (fishEnd.IsValid && fishVfxPhase == PlayerSkinFrames.FishPhase.None)
        {
            if (FishingBusy || !FishEndPlaying) StopFishEnd();
        }

        var phase = ShownFishPhase();
        // Reacts only to a change, so each effect starts once per phase, not once per tick.
        if (phase == fishVfxPhase) return;
        var previous = fishVfxPhase;
        fishVfxPhase = phase;
        switch (phase)
        {
            case PlayerSkinFrames.FishPhase.Cast:
                StopFishLine(); StopFishEnd();
                fishLine = PlayFishVfx("fi_cast", 0, 0);
                break;
            case PlayerSkinFrames.FishPhase.Wait:
                StopFishEnd();
                // Wait keeps the cast line when it follows Cast directly and the handle is still
                // alive. Otherwise, for instance when Wait is the first phase seen, the cast
                // effect starts at its hold frame so the throw is not replayed.
                if (previous != PlayerSkinFrames.FishPhase.Cast || !fishLine.IsValid)
                {
                    StopFishLine();
                    fishLine = PlayFishVfx("fi_cast", 0, HoldStart("fi_cast"));
                }
                break;
            case PlayerSkinFrames.FishPhase.Reel:
                StopFishLine(); StopFishEnd();
                fishLine = PlayFishVfx("fi_reel", 0, 0);
                break;
            // Catch drops the line and plays the end effect with the catch look; that effect
            // outlives the phase until the leftover check at the top stops it.
            case PlayerSkinFrames.FishPhase.Catch:
                StopFishLine();
                PlayFishEnd(FISH_END_CATCH);
                break;
            // None and any other phase stop both effects.
            default:
                StopFishLine(); StopFishEnd();
                break;
        }
    }

    // The fishing phase on screen, or None while sheets are loading or the
    // skin cannot show the fishing pose.
    private PlayerSkinFrames.FishPhase ShownFishPhase()
    {
        // Mirrors the checks in TryUpdateSheetAnimation, so effects appear only while the fishing
        // pose is actually drawn.
        if (fishPhase == PlayerSkinFrames.FishPhase.None || SheetsLoading()) return PlayerSkinFrames.FishPhase.None;
        if (!PlayerSkinFrames.CanFish(SheetMask(bodySheets, body_sprites != null),
                                      SheetMask(weaponRSheets, armar_sprites != null)))
            return PlayerSkinFrames.FishPhase.None;
        return fishPhase;
    }

    private VfxHandle PlayFishVfx(string effectId, int look, int startFrame)
    {
        // An unknown effect id yields VfxHandle.None; callers test IsValid before relying on the
        // handle.
        if (!VfxPlayer.Instance.TryGetDef(effectId, out var def)) return VfxHandle.None;
        var spot = new VfxSpot
        {
            Follow = transform,
            Anchor = VfxAnchor.Body,
            Local = isLocalPlayer,
            Row = VfxRows.Facing((int)walking_dir, def.Rows, look),
        };
        return VfxPlayer.Instance.PlayFrom(effectId, in spot, startFrame);
    }

    private void PlayFishEnd(int look)
    {
        StopFishEnd();
        fishEnd = PlayFishVfx("fi_end", look, 0);
        // Example: an end effect whose one-shot length is 1200 ms gives fishEndUntil = Time.time +
        // 1.2. If the effect failed to start, 0 makes FishEndPlaying false at once.
        fishEndUntil = fishEnd.IsValid && VfxPlayer.Instance.TryGetDef("fi_end", out var def)
            ? Time.time + VfxClock.OneShotLengthMs(def) / 1000f : 0f;
    }

    /// <summary>Plays the end effect for a fish that got away.</summary>
    public void PlayFishingEscape()
    {
        // Does nothing unless a fishing pose is shown. Resetting fishVfxPhase hands the escape
        // effect to the leftover check, and the next shown phase is handled as a fresh change.
        if (ShownFishPhase() == PlayerSkinFrames.FishPhase.None) return;
        StopFishLine();
        PlayFishEnd(FISH_END_ESCAPE);
        fishVfxPhase = PlayerSkinFrames.FishPhase.None;
    }

    private bool FishEndPlaying => fishEnd.IsValid && Time.time < fishEndUntil;

    private void StopFishEnd()
    {
        if (!fishEnd.IsValid) return;
        VfxPlayer.Instance.Stop(fishEnd, true);
        fishEnd = VfxHandle.None;
    }

    // Frame at which the effect's hold section starts, or 0 when it has none.
    private static int HoldStart(string effectId)
        => VfxPlayer.Instance.TryGetDef(effectId, out var def) && def.HasHold ? def.HoldFrom : 0;

    private void StopFishLine()
    {
        if (!fishLine.IsValid) return;
        VfxPlayer.Instance.Stop(fishLine, true);
        fishLine = VfxHandle.None;
    }

    // ---- Sit while idle ----
    // After 60 s without activity the sit emote is played.

    private const float AutoSitDelay = 60f;
    /// <summary>
    /// NaN means the idle clock is not running. UpdateAutomaticSit keeps it NaN on observers and
    /// starts it from EmoteTime on the local player.
    /// </summary>
    private float idleSince = float.NaN;

    public const string SitWhenIdleKey = "player.sitWhenIdle";
    /// <summary>
    /// Static cache shared by all characters: -1 not yet read, 0 off, 1 on.
    /// </summary>
    private static int sitWhenIdlePref = -1;

    public static bool SitWhenIdle
    {
        get
        {
            // Read lazily; a missing key reads as 0, so sitting when idle is off by default.
            if (sitWhenIdlePref < 0) sitWhenIdlePref = PlayerPrefs.GetInt(SitWhenIdleKey, 0);
            return sitWhenIdlePref != 0;
        }
        set
        {
            // The setter writes through to PlayerPrefs and saves at once.
            sitWhenIdlePref = value ? 1 : 0;
            PlayerPrefs.SetInt(SitWhenIdleKey, sitWhenIdlePref);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Deletes the stored value and marks the cache unread, so the next read gives the default,
    /// off.
    /// </summary>
    public static void ResetSitWhenIdle()
    {
        PlayerPrefs.DeleteKey(SitWhenIdleKey);
        PlayerPrefs.Save();
        sitWhenIdlePref = -1;
    }

    /// <summary>Forces the next read of SitWhenIdle to come from the prefs.</summary>
    public static void ReloadSitWhenIdle()
    {
        sitWhenIdlePref = -1;
    }

    /// <summary>
    /// Any touch or held key counts as activity; OnTick restarts the idle clock for the local
    /// player on it.
    /// </summary>
    private bool PlayerInputNow
        => Input.touchCount > 0 || Input.anyKey;

    /// <summary>
    /// Scaled time drives the emote throttle and idle clock, unlike the glow step, which uses
    /// unscaled time.
    /// </summary>
    private float EmoteTime => Time.time;


    // ---- Emotes ----

    /// <summary>True while the shot attack sheet is playing.</summary>
    public bool IsKneelingShot
        => TryShownAttack(out var anim) && anim == PlayerSkinFrames.Anim.AttackShot;

    /// <summary>The sheet animation a six-frame swing is playing on, or false
    /// when the swing is not playing on a sheet.</summary>
    public bool TryShownAttack(out PlayerSkinFrames.Anim anim)
    {
        // The out value is set first because attackSix being false skips TryAttackAnim.
        anim = PlayerSkinFrames.Anim.Attack;
        return attackSix && PlayerSkinFrames.TryAttackAnim(ShownMask(), attackSecond, is_walking,
                                                          out anim);
    }

    /// <summary>Plays an emote from its chat command and sends it to the
    /// server. Returns whether it ran.</summary>
    public bool PlayEmoteCommand(string command)
    {
        // A dead player cannot emote, and this check runs before the idle clock is touched.
        if (PlayerStats != null && PlayerStats.CurrentHP <= 0) return false;
        int emote = PlayerSkinFrames.EmoteFromCommand(command);
        // Any recognised emote from the local player restarts the idle clock even when it is then
        // refused. Example: the auto-sit /sit at t=160 resets idleSince to 160, so a refused
        // attempt waits another 60 s.
        if (isLocalPlayer && emote >= 0) idleSince = EmoteTime;
        if (!isLocalPlayer || emote < 0 || is_walking || is_attacking
            || IsCasting || EmoteTime < nextEmoteTime) return false;
        // ShownMask intersects the layers' masks, so an emote needs the emote sheet on every shown
        // layer.
        if (!PlayerSkinFrames.Has(ShownMask(), PlayerSkinFrames.Sheet.Emote))
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerAnimatorC][PlayEmoteCommand] No emote sheet for skin {PlayerArmorSkin} / {PlayerWeaponSkin}");
            return false;
        }
        // Example: an emote at t=10 blocks the next one until t=10.5.
        nextEmoteTime = EmoteTime + 0.5f;
        // Starts locally before sending, so the owner sees it at once; the server's echo is
        // reconciled in OnEmoteSyncChanged.
        StartEmote(emote);
        SendEmoteRequest(emote);
        return true;
    }

    [Command]
    public void CmdPlayEmote(int emote, int request)
    {
    }

    /// <summary>
    /// Advances the request counter with NextEmoteRequest and sends it with the emote; StopEmote
    /// sends -1 to end one.
    /// </summary>
    private void SendEmoteRequest(int emote)
    {
        emoteRequest = PlayerSkinFrames.NextEmoteRequest(emoteRequest);
        CmdPlayEmote(emote, emoteRequest);
    }

    /// <summary>
    /// The owner asks ReconcileEmote which emote it still owes and acts only on a difference: start
    /// that one, or stop and restart the idle clock. Observers start an emote only when the value
    /// marks it started, and stop when it decodes as none.
    /// </summary>
    void OnEmoteSyncChanged(int oldValue, int newValue)
    {
        if (isLocalPlayer)
        {
            int owed = PlayerSkinFrames.ReconcileEmote(newValue, emoteRequest, ref emoteStartedRequest, emoteIndex);
            if (owed != emoteIndex)
            {
                if (owed >= 0) StartEmote(owed);
                else { emoteIndex = -1; idleSince = EmoteTime; ForceFrameUpdate(); }
            }
            return;
        }
        int emote = PlayerSkinFrames.DecodeEmote(newValue);
        if (emote >= 0 && PlayerSkinFrames.EmoteStarted(newValue)) StartEmote(emote);
        else if (emote < 0 && emoteIndex >= 0) { emoteIndex = -1; ForceFrameUpdate(); }
    }

    /// <summary>Resumes the synced emote from frame 0 when it loops.</summary>
    void ResumeSyncedEmote()
    {
        // Runs for observers in OnStartClient; only looping emotes resume, so a one-shot emote
        // already under way is not replayed.
        int emote = PlayerSkinFrames.DecodeEmote(EmoteSync);
        if (PlayerSkinFrames.EmoteLoops(emote)) StartEmote(emote);
    }

    /// <summary>
    /// Resetting the step makes PlayEmoteFrame begin at the first column, and the forced update
    /// shows it next tick.
    /// </summary>
    private void StartEmote(int emote)
    {
        emoteIndex = emote;
        emoteStep = 0;
        ForceFrameUpdate();
    }

    /// <summary>
    /// Only the local player tells the server; observers just drop the emote locally.
    /// </summary>
    private void StopEmote()
    {
        if (emoteIndex < 0) return;
        emoteIndex = -1;
        if (isLocalPlayer) SendEmoteRequest(-1);
    }

    private bool IsCasting => PlayerSkills != null && PlayerSkills.is_casting;

    /// <summary>Set externally while a crafting action shows the cast pose.</summary>
    public bool CraftCast { get; set; }

    /// <summary>Sets the local player's fishing phase, turning toward the spot
    /// when a new cast starts.</summary>
    public void PlayFishing(PlayerSkinFrames.FishPhase phase, Vector3? spot)
    {
        // Only the local player sets fishing here. The character turns toward the spot only when
        // starting from no requested phase, so later phase updates carrying a spot do not turn it.
        if (!isLocalPlayer) return;
        if (spot.HasValue && phase != PlayerSkinFrames.FishPhase.None
            && fishRequested == PlayerSkinFrames.FishPhase.None) FacePosition(spot.Value);
        SetFishing(phase);
    }

    /// <summary>
    /// Any change clears fishStopSent so a new pose can be stopped again. Observers play the escape
    /// effect when flagged, may keep the catch pose, and otherwise adopt the decoded phase; the
    /// owner clears its pose only when OwnerHonoursFishClear accepts it against what it requested.
    /// </summary>
    void OnFishingSyncChanged(int oldValue, int newValue)
    {
        fishStopSent = false;
        if (!isLocalPlayer)
        {
            if (PlayerSkinFrames.IsFishEscape(newValue)) PlayFishingEscape();
            if (PlayerSkinFrames.ObserverKeepsCatch(newValue, fishPhase)) return;
            SetFishing(PlayerSkinFrames.DecodeFish(newValue));
            return;
        }
        if (fishPhase != PlayerSkinFrames.FishPhase.None
            && PlayerSkinFrames.OwnerHonoursFishClear(oldValue, newValue, fishRequested))
        {
            fishPhase = PlayerSkinFrames.FishPhase.None;
            ForceFrameUpdate();
        }
    }

    [Command]
    public void CmdStopFishingPose()
    {
    }

    /// <summary>Ends the fishing pose while the player is busy, and tells the
    /// server once.</summary>
    private void EndFishingWhenBusy()
    {
        // Example: the owner starts walking while fishing. showing and FishingBusy are true, so
        // the pose is cleared locally and the server told once; fishStopSent stays true until
        // FishingSync changes.
        bool showing = fishPhase != PlayerSkinFrames.FishPhase.None;
        bool synced = isLocalPlayer && FishingSync != 0 && !fishStopSent;
        // Nothing happens when there is nothing to end or the player is not busy.
        if (!(showing || synced) || !FishingBusy) return;
        if (showing) { fishPhase = PlayerSkinFrames.FishPhase.None; ForceFrameUpdate(); }
        if (synced)
        {
            fishStopSent = true;
            CmdStopFishingPose();
        }
    }


    /// <summary>Picks up the synced fishing pose for a character that spawns.</summary>
    void ResumeSyncedFishing()
    {
        // Requested phase comes from the raw sync value, while FishOnSpawn decides which phase a
        // newly appearing character shows; the frame restarts at 0.
        fishRequested = PlayerSkinFrames.DecodeFish(FishingSync);
        fishPhase = PlayerSkinFrames.FishOnSpawn(FishingSync);
        fishFrame = 0;
    }

    /// <summary>
    /// RequestFish updates the shown phase and frame by reference, possibly leaving them unchanged,
    /// then a redraw is forced.
    /// </summary>
    private void SetFishing(PlayerSkinFrames.FishPhase phase)
    {
        fishRequested = phase;
        PlayerSkinFrames.RequestFish(phase, ref fishPhase, ref fishFrame);
        ForceFrameUpdate();
    }

    /// <summary>
    /// Walking, attacking, casting or being dead makes anyone busy; otherwise only the local player
    /// being in combat counts.
    /// </summary>
    private bool FishingBusy
    {
        get
        {
            if (!(is_walking || is_attacking || IsCasting
                || (PlayerStats != null && PlayerStats.CurrentHP <= 0)))
                return isLocalPlayer && PlayerGeneral != null && PlayerGeneral.IsInCombat;
            return true;
        }
    }

    /// <summary>
    /// Raises animationTimer to at least the larger of the base and current frame lengths, so
    /// OnTick's comparison passes on the next tick. Example: anim_speed_time 0.15,
    /// currentFrameSeconds 0.1 gives a timer of 0.15.
    /// </summary>
    private void ForceFrameUpdate() => animationTimer = Mathf.Max(anim_speed_time, currentFrameSeconds);

    // Redraw at once when casting, attacking or walking changes the pose.
    private void RedrawOnStateChange()
    {
        // A crafting cast counts as casting for redraw purposes.
        bool casting = IsCasting || CraftCast;
        // Changed when casting toggles, when an attack ends, or when walking toggles during an
        // attack or cast; plain walking changes wait for the normal frame timer.
        bool changed = casting != lastCasting || (lastAttacking && !is_attacking) || (is_walking != lastWalking && (is_attacking || casting));
        // TakeNew is called every tick while PlayerSkills exists, consuming a new cast start so
        // LoopShownAtTick can restart the cast loop.
        loopAnim = PlayerSkinFrames.LoopShownAtTick(
            loopAnim, PlayerSkills != null && PlayerSkills.castStarts.TakeNew());
        lastWalking = is_walking;
        lastCasting = casting;
        lastAttacking = is_attacking;
        // An atlas swing (attacking without attackSix and not casting) keeps its own frame cadence
        // and is not forced.
        if (changed && (casting || !is_attacking || attackSix))
            ForceFrameUpdate();
    }

    /// <summary>
    /// Whether the swing uses the sheet is decided here from the mask at swing start, and the
    /// per-frame time comes from AttackDuration; the swing also counts as activity for the idle
    /// clock.
    /// </summary>
    private void StartSheetAttack(int swingNumber)
    {
        idleSince = EmoteTime;
        int own = ShownMask();
        attackSix = PlayerSkinFrames.Has(own, PlayerSkinFrames.Sheet.Attack);
        attackSecond = PlayerSkinFrames.NextAttackIsSecond(swingNumber);
        attackVisualDone = false;
        attackFrameSeconds = PlayerSkinFrames.AttackFrameSeconds(AttackDuration);
        if (attackSix) ForceFrameUpdate();
    }


    // Emotes, fishing, casting, six-frame attacks and idle from the sheets;
    // false falls back to the base atlas animation.
    private bool TryUpdateSheetAnimation()
    {
        // Priority order: emote, fishing, cast, sheet swing, idle; false hands the frame to the
        // atlas path in UpdateAnimationFrameV2.
        int own = ShownMask();
        bool hasEmote = PlayerSkinFrames.Has(own, PlayerSkinFrames.Sheet.Emote);
        // An emote ends when an action starts, the emote sheet is missing or sheets are loading,
        // as EmoteCancels decides.
        if (emoteIndex >= 0
            && PlayerSkinFrames.EmoteCancels(is_walking || is_attacking || IsCasting,
                                             hasEmote, SheetsLoading()))
            StopEmote();
        UpdateAutomaticSit(hasEmote);
        // PlayEmoteFrame returns false once the emote's columns run out, and the checks below take
        // over.
        if (emoteIndex >= 0 && hasEmote && PlayEmoteFrame()) return true;

        // While sheets load, fishing is left pending; if the loaded skin cannot show it, the phase
        // is dropped here and the effects follow through ShownFishPhase.
        if (fishPhase != PlayerSkinFrames.FishPhase.None && !SheetsLoading())
        {
            if (PlayerSkinFrames.CanFish(
                    SheetMask(bodySheets, body_sprites != null),
                    SheetMask(weaponRSheets, armar_sprites != null))) { PlayFishFrame(); return true; }
            fishPhase = PlayerSkinFrames.FishPhase.None;
        }

        // Casting resets the footstep tracker; without a cast sheet TryCastAnim fails and the
        // atlas cast pose is drawn instead.
        if (IsCasting || CraftCast)
        {
            lastFootstepFrame = -1;
            int c = SheetMask(bodySheets, body_sprites != null);
            // A crafting cast is never offensive.
            bool offensive = IsCasting && PlayerSkills.is_casting_offensive;
            PlayerSkinFrames.Anim castAnim = default;
            return PlayerSkinFrames.TryCastAnim(own, c, is_walking, offensive, out castAnim)
                && PlayLoop(castAnim);
        }

        // Once the sheet frame reaches 6 the swing's visual ends and the code falls through to
        // idle, even though is_attacking stays true until AdvanceAttack finishes the swing in
        // OnTick.
        if (is_attacking && attackSix && !attackVisualDone)
        {
            currentAttackFrame = PlayerSkinFrames.AttackFrameAt(attackTimer, attackFrameSeconds);
            attackVisualDone = currentAttackFrame >= 6;
            PlayerSkinFrames.Anim anim = default;
            if (!attackVisualDone
                && PlayerSkinFrames.TryAttackAnim(own, attackSecond, is_walking, out anim))
            { PlayAttackFrame(anim); return true; }
        }
        // No swing sheet: attack falls back to the base atlas animation.
        if (is_attacking && !attackSix) return false;

        // Walking with nothing else active returns false, so walking always uses the atlas.
        return !is_walking && PlayerSkinFrames.Has(own, PlayerSkinFrames.Sheet.Idle)
            && PlayLoop(PlayerSkinFrames.Anim.Idle);
    }

    /// <summary>Sits the local player down after a minute without activity.</summary>
    private void UpdateAutomaticSit(bool hasEmote)
    {
        // Auto-sit is local-only; observers keep the clock at NaN.
        if (!isLocalPlayer) { idleSince = float.NaN; return; }
        // Any activity, a running emote or a requested fishing phase restarts the clock, and so
        // does a NaN clock, which starts it.
        if (!SitWhenIdle || float.IsNaN(idleSince) || is_walking || is_attacking
            || IsCasting || emoteIndex >= 0 || fishRequested != PlayerSkinFrames.FishPhase.None)
        { idleSince = EmoteTime; return; }
        // Example: last activity at t=100 triggers /sit at t≥160, provided the throttle has
        // passed, the body atlas and sheet slot 7 exist, every layer has the emote sheet and
        // nothing is loading.
        if (EmoteTime - idleSince >= AutoSitDelay && EmoteTime >= nextEmoteTime && body_sprites != null && bodySheets[7] != null
            && hasEmote && !SheetsLoading())
            PlayEmoteCommand("/sit");
    }

    private bool PlayEmoteFrame()
    {
        // A negative column means the emote has ended; the index is cleared and the caller falls
        // through.
        int frame = PlayerSkinFrames.EmoteColumn(emoteIndex, emoteStep);
        if (frame < 0) { emoteIndex = -1; return false; }
        ApplyPose(new PlayerSkinFrames.Pose { Anim = PlayerSkinFrames.Anim.Emote, Dir = (int)walking_dir, Frame = frame, Emote = emoteIndex });
        currentFrameSeconds = PlayerSkinFrames.EmoteFrameSeconds(emoteIndex);
        emoteStep++;
        return true;
    }

    private void PlayFishFrame()
    {
        ApplyPose(new PlayerSkinFrames.Pose { Anim = PlayerSkinFrames.Anim.Fish, Dir = (int)walking_dir, Frame = fishFrame, Fish = fishPhase });
        currentFrameSeconds = PlayerSkinFrames.FishFrameSeconds(fishPhase);

        // HoldsCatchFrame can freeze the catch frame while the end effect still plays, so the pose
        // and effect finish together.
        if (PlayerSkinFrames.HoldsCatchFrame(fishPhase, fishFrame, FishEndPlaying)) return;
        PlayerSkinFrames.NextFishFrame(ref fishPhase, ref fishFrame);
    }

    private void PlayAttackFrame(PlayerSkinFrames.Anim anim)
    {
        ApplyPose(new PlayerSkinFrames.Pose { Anim = anim, Dir = (int)walking_dir, Frame = currentAttackFrame });
        currentFrameSeconds = attackFrameSeconds;
        // Sheet frames 1 and 4 are reported as walk-cycle frames 0 and 2, so steps keep sounding
        // while the body walks during a swing.
        TryTriggerWalkFootstep(is_walking, currentAttackFrame == 1 ? 0
                                     : currentAttackFrame == 4 ? 2 : -1);
    }

    private bool PlayLoop(PlayerSkinFrames.Anim anim)
    {
        // NextLoopFrame continues the loop when the animation is unchanged and otherwise restarts
        // it.
        loopFrame = PlayerSkinFrames.NextLoopFrame(loopAnim, anim, loopFrame);
        loopAnim = anim;
        ApplyPose(new PlayerSkinFrames.Pose { Anim = anim, Dir = (int)walking_dir, Frame = loopFrame });
        currentFrameSeconds = PlayerSkinFrames.LoopFrameSeconds(anim, anim_speed_time);
        return true;
    }

    /// <summary>
    /// Body and right weapon are always drawn; the left weapon only when its atlas is loaded. A
    /// pose that is not the current loop resets loopAnim, so the next idle or cast starts over:
    /// after an emote, idle begins from NextLoopFrame with None.
    /// </summary>
    private void ApplyPose(PlayerSkinFrames.Pose pose)
    {
        SetPlayerSprite(body_renderer, PickSprite(bodySheets, body_sprites, pose, true));
        SetPlayerSprite(armar_renderer, PickSprite(weaponRSheets, armar_sprites, pose, false));
        // Sorting order is recomputed each pose because it depends on facing and class.
        armar_renderer.sortingOrder = GetWeaponRSortingOrder();
        if (armal_sprites != null)
        {
            SetPlayerSprite(armal_renderer, PickSprite(weaponLSheets, armal_sprites, pose, false));
            armal_renderer.sortingOrder = GetWeaponLSortingOrder();
        }
        if (pose.Anim != loopAnim) loopAnim = PlayerSkinFrames.Anim.None;
    }

    // ---- Hero material ----

    private static MaterialPropertyBlock spriteRectBlock;
    private static readonly int MinXUV = Shader.PropertyToID("_MinXUV");
    private static readonly int MaxXUV = Shader.PropertyToID("_MaxXUV");
    private static readonly int MinYUV = Shader.PropertyToID("_MinYUV");
    private static readonly int MaxYUV = Shader.PropertyToID("_MaxYUV");
    private static readonly int OverlayBlendId = Shader.PropertyToID("_OverlayBlend");
    private static readonly int OutlineAlphaId = Shader.PropertyToID("_OutlineAlpha");
    private static readonly int HitEffectBlendId = Shader.PropertyToID("_HitEffectBlend");

    /// <summary>Writes the current sprite's atlas UV window.</summary>
    public static void WriteSpriteRect(MaterialPropertyBlock block, Sprite sprite)
    {
        // Writes normalised UVs. Example: a rect spanning x 64..96 on a 256-wide texture gives
        // MinX 0.25 and MaxX 0.375. A zero-sized texture leaves the block untouched.
        if (block == null || sprite == null || sprite.texture == null) return;
        var rect = sprite.textureRect;
        float w = sprite.texture.width, h = sprite.texture.height;
        if (w <= 0 || h <= 0) return;
        block.SetFloat(MinXUV, rect.xMin / w);
        block.SetFloat(MaxXUV, rect.xMax / w);
        block.SetFloat(MinYUV, rect.yMin / h);
        block.SetFloat(MaxYUV, rect.yMax / h);
    }

    /// <summary>Whether the material needs the atlas UV window: an active
    /// overlay with ATLAS_ON, or an outline fade with ATLAS_ON and OUTDIST_ON.</summary>
    private static bool NeedsAtlasRect(Material mat, MaterialPropertyBlock block, bool hasBlock)
    {
        // The overlay counts as active if the block or the material holds a value above zero; the
        // block is only consulted when it already carries hero values. With an active overlay the
        // answer depends on ATLAS_ON alone.
        if (mat == null) return false;
        if ((hasBlock && block.GetFloat(OverlayBlendId) > 0f)
            || (mat.HasProperty(OverlayBlendId) && mat.GetFloat(OverlayBlendId) > 0f))
            return mat.IsKeywordEnabled("ATLAS_ON");
        return ((hasBlock && block.GetFloat(OutlineAlphaId) > 0f)
                || (mat.HasProperty(OutlineAlphaId) && mat.GetFloat(OutlineAlphaId) > 0f))
            && mat.IsKeywordEnabled("ATLAS_ON") && mat.IsKeywordEnabled("OUTDIST_ON");
    }

    /// <summary>Whether the block holds any hero effect value.</summary>
    private static bool HasHeroEffectBlock(MaterialPropertyBlock block)
        => block.HasFloat(MinXUV) || block.HasFloat(OverlayBlendId)
        || block.HasFloat(HitEffectBlendId) || block.HasFloat(OutlineAlphaId);

    /// <summary>Sets the renderer's sprite and restores the atlas UV window
    /// the material needs.</summary>
    public static void SetSprite(SpriteRenderer renderer, Sprite sprite)
    {
        // Fast path: a renderer not marked as an effect layer and already on the plain or hero
        // material only gets the plain material when that is on. Otherwise the hero material is
        // restored, the UV window written if needed, stale block values cleared, and the layer
        // unmarked once no effect remains.
        renderer.sprite = sprite;
        if (sprite == null) return;
        int id = renderer.GetInstanceID();
        var current = renderer.sharedMaterial;
        if (!effectLayers.Contains(id) && current != null
            && (current == plainMaterial
                || current == heroEffectMaterial))
        {
            if (PlainMaterialOn) WearPlainMaterial(renderer);
            return;
        }
        RestoreEffectMaterial(renderer);
        var material = renderer.sharedMaterial;
        // Created on first use and reused afterwards.
        if (spriteRectBlock == null) spriteRectBlock = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(spriteRectBlock);
        bool hasBlock = HasHeroEffectBlock(spriteRectBlock);
        if (NeedsAtlasRect(material, spriteRectBlock, hasBlock))
        {
            WriteSpriteRect(spriteRectBlock, sprite);
            renderer.SetPropertyBlock(spriteRectBlock);
            return;
        }
        // Effects are judged by current values, not by presence, so a faded-out effect counts as
        // ended.
        bool effects = spriteRectBlock.GetFloat(HitEffectBlendId) > 0f
                    || spriteRectBlock.GetFloat(OutlineAlphaId) > 0f
                    || spriteRectBlock.GetFloat(OverlayBlendId) > 0f;
        // A block left holding only stale values, such as the UV window of a finished overlay, is
        // removed from the renderer.
        if (hasBlock && !effects)
            renderer.SetPropertyBlock(null);
        // An effect still running keeps its material.
        if (effects) return;
        // Materials other than the hero and plain ones are left alone.
        if (material != heroEffectMaterial
            && material != plainMaterial) return;
        // Unmarking returns the renderer to the fast path on its next SetSprite.
        effectLayers.Remove(id);
        if (PlainMaterialOn) WearPlainMaterial(renderer);
    }

    // ---- Plain sprite materials ----
    private static Material heroEffectMaterial;
    private static Material plainMaterial;
    /// <summary>
    /// Shader.Find is tried only once; if it fails, plainMaterial stays null and WearPlainMaterial
    /// changes nothing.
    /// </summary>
    private static bool plainMaterialTried;
    /// <summary>
    /// Instance ids of renderers kept on the hero material for effects; entries leave when their
    /// effects end or the character is destroyed.
    /// </summary>
    private static readonly HashSet<int> effectLayers = new HashSet<int>();
    /// <summary>
    /// Global switch read by PlainMaterialOn; RefreshHeroMaterials applies a change to existing
    /// characters.
    /// </summary>
    public static bool UsePlainHeroMaterial;

    /// <summary>
    /// The plain material is used only once a hero material is known, so it can always be swapped
    /// back.
    /// </summary>
    private static bool PlainMaterialOn =>
        UsePlainHeroMaterial && heroEffectMaterial != null;

    private static void RememberEffectMaterial(SpriteRenderer renderer)
    {
        // Only the first non-plain material is remembered; later calls change nothing.
        if (heroEffectMaterial == null && renderer != null
            && renderer.sharedMaterial != null
            && renderer.sharedMaterial != plainMaterial)
            heroEffectMaterial = renderer.sharedMaterial;
    }

    private static Material PlainMaterial()
    {
        if (plainMaterialTried) return plainMaterial;
        plainMaterialTried = true;
        var shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
        if (shader != null) plainMaterial = new Material(shader) { name = "HeroPlain" };
        return plainMaterial;
    }

    private static void WearPlainMaterial(SpriteRenderer renderer)
    {
        // Only the hero material is swapped out; other materials stay.
        if (renderer.sharedMaterial != heroEffectMaterial) return;
        var plain = PlainMaterial();
        if (plain != null) renderer.sharedMaterial = plain;
    }

    private static void RestoreEffectMaterial(SpriteRenderer renderer)
    {
        // Swaps back only from the plain material.
        if (plainMaterial != null && heroEffectMaterial != null
            && renderer.sharedMaterial == plainMaterial)
            renderer.sharedMaterial = heroEffectMaterial;
    }

    /// <summary>Keeps a renderer on the hero material.</summary>
    public static void UseEffectMaterial(SpriteRenderer renderer)
    {
        if (renderer == null) return;
        effectLayers.Add(renderer.GetInstanceID());
        RestoreEffectMaterial(renderer);
    }

    /// <summary>Reapplies the material choice to every character's renderers.</summary>
    public static void RefreshHeroMaterials()
    {
        // Scans every character in the scene. Turning plain off marks each renderer as an effect
        // layer, and SetSprite then unmarks those with no running effect while leaving them on the
        // hero material; turning it on sends unmarked renderers down the fast path to the plain
        // material.
        foreach (var animator in FindObjectsByType<PlayerAnimatorC>(FindObjectsSortMode.None))
        {
            foreach (var renderer in new[] { animator.body_renderer, animator.armar_renderer, animator.armal_renderer })
            {
                if (renderer == null) continue;
                if (!UsePlainHeroMaterial) UseEffectMaterial(renderer);
                SetSprite(renderer, renderer.sprite);
            }
        }
    }

    private void ForgetEffectLayers()
    {
        // Keeps this character's instance ids from lingering in the static set after it is
        // destroyed.
        if (body_renderer != null) effectLayers.Remove(body_renderer.GetInstanceID());
        if (armar_renderer != null) effectLayers.Remove(armar_renderer.GetInstanceID());
        if (armal_renderer != null) effectLayers.Remove(armal_renderer.GetInstanceID());
    }

    private static Sprite PickSprite(Sprite[][] sheets, Sprite[] main, PlayerSkinFrames.Pose pose, bool body)
    {
        // Select returns a sheet and an index; Sheet.Base means the base atlas, and a missing
        // sheet or an out-of-range index yields a null sprite.
        var cell = PlayerSkinFrames.Select(pose, body, SheetMask(sheets, true));
        var sheet = cell.Sheet == PlayerSkinFrames.Sheet.Base ? main : sheets[(int)cell.Sheet];
        return sheet != null && cell.Index < sheet.Length ? sheet[cell.Index] : null;
    }

    /// <summary>One standing frame of a layer, dyed, for drawings that are not
    /// a live body.</summary>
    public Sprite StandSprite(PlayerSkinFrames.Layer layer)
    {
        // Uses the stand pose with default direction 0, which is down in walking_direction. The
        // dyed result is returned without touching any renderer.
        var main = layer switch {
            PlayerSkinFrames.Layer.WeaponR => armar_sprites,
            PlayerSkinFrames.Layer.Body => body_sprites,
            _ => armal_sprites,
        };
        var picked = PickSprite(SheetsOf(layer), main,
                                new PlayerSkinFrames.Pose { Anim = PlayerSkinFrames.Anim.Stand },
                                layer == PlayerSkinFrames.Layer.Body);
        var cache = dyeCaches[(int)layer];
        return cache != null ? cache.Get(picked, dyeStep) : picked;
    }

    /// <summary>
    /// Order relative to the body: the Hunter's left weapon sits behind (-1), the right weapon and
    /// other left weapons in front (1).
    /// </summary>
    public int StandOrder(PlayerSkinFrames.Layer layer)
    {
        if (layer == PlayerSkinFrames.Layer.Body) return 0;
        if (layer == PlayerSkinFrames.Layer.WeaponL && PlayerStats != null
            && PlayerStats.PlayerSelectedClass_now == PlayerStats.PlayerClass.Hunter) return -1;
        return 1;
    }

    /// <summary>
    /// An animation counts as available only when every layer's mask includes it.
    /// </summary>
    private int ShownMask() => SheetMask(bodySheets, body_sprites != null)
                             & SheetMask(weaponRSheets, armar_sprites != null)
                             & SheetMask(weaponLSheets, armal_sprites != null);

    private static int SheetMask(Sprite[][] sheets, bool shown) => PlayerSkinFrames.SheetMask(sheets, shown);

    /// <summary>
    /// Any layer value other than WeaponR and Body maps to the left-weapon sheets.
    /// </summary>
    private Sprite[][] SheetsOf(PlayerSkinFrames.Layer layer) => layer switch
    {
        PlayerSkinFrames.Layer.WeaponR => weaponRSheets,
        PlayerSkinFrames.Layer.Body => bodySheets,
        _ => weaponLSheets,
    };

    /// <summary>Loads a layer's animation sheets for the skin; the base atlas
    /// keeps drawing until they arrive.</summary>
    private void LoadSheets(PlayerSkinFrames.Layer layer, string skinId)
    {
        // Reloading the same key keeps the sheets. Otherwise the old sheets and subscription are
        // released and the layer is marked unfilled, so SheetsLoading reports true until
        // FillSheets completes.
        string key = PlayerSkinFrames.AnimKey(layer, skinId);
        if (sheetKeys[(int)layer] == key) return;
        ReleaseSheets(layer);
        sheetKeys[(int)layer] = key;
        sheetsFilled[(int)layer] = false;
        PlayerSkinAnimLoader.Subscribe(key, _ =>
        {
            // The callback ignores a destroyed component or a layer that has since switched to
            // another key.
            if (this == null || sheetKeys[(int)layer] != key) return;   // torn down or switched
            var request = sheetRequests[(int)layer];
            // A disabled component cannot start coroutines, so the iterator is run to completion
            // at once instead.
            if (isActiveAndEnabled) StartCoroutine(FillSheets(layer, key, skinId, request));
            else { var routine = FillSheets(layer, key, skinId, request);
                   while (routine.MoveNext()) { } }
        }, out sheetRequests[(int)layer]);
    }

    private IEnumerator FillSheets(PlayerSkinFrames.Layer layer, string key, string skinId,
                                   IDisposable request)
    {
        // Loads one sheet per frame and dyes each as it arrives.
        var sheets = SheetsOf(layer);
        for (int i = 1; i < sheets.Length; i++)   // 0 is the base atlas
        {
            // Checked before every step: if the key or subscription changed, this load stops
            // without touching the arrays.
            if (!OwnsSheets(layer, key, request)) yield break;   // the skin changed mid-load
            var sheet = (PlayerSkinFrames.Sheet)i;
            sheets[i] = PlayerSkinAnimLoader.HeroSheet(key, skinId, sheet);
            PrepareDye(layer, sheets[i]);
            yield return null;
        }
        if (!OwnsSheets(layer, key, request)) yield break;
        // Once all layers are filled, an observer's cancelled emote may resume through
        // EmoteAfterLoad, since emotes are cancelled while sheets load.
        sheetsFilled[(int)layer] = true;
        if (!SheetsLoading() && !isLocalPlayer && emoteIndex >= 0)
        {
            emoteIndex = PlayerSkinFrames.EmoteAfterLoad(
                emoteIndex, EmoteSync, is_walking || is_attacking || IsCasting);
            if (emoteIndex >= 0) StartEmote(emoteIndex);
        }
    }

    /// <summary>
    /// Reference equality separates a newer subscription for the same key from the one this load
    /// started with.
    /// </summary>
    private bool OwnsSheets(PlayerSkinFrames.Layer layer, string key, IDisposable request)
        => sheetKeys[(int)layer] == key && ReferenceEquals(sheetRequests[(int)layer], request);

    /// <summary>True while any layer is still waiting for its sheets.</summary>
    private bool SheetsLoading()
    {
        for (int i = 0; i < sheetKeys.Length; i++)
            if (sheetKeys[i] != null && !sheetsFilled[i]) return true;
        return false;
    }

    /// <summary>Drops a layer's sheets, and any load still waiting for them.</summary>
    private void ReleaseSheets(PlayerSkinFrames.Layer layer)
    {
        // The key is cleared first so any pending callback or load sees it no longer owns the
        // layer; the subscription is disposed only after its field is nulled.
        if (sheetKeys[(int)layer] == null) return;
        sheetKeys[(int)layer] = null;
        Array.Clear(SheetsOf(layer), 0, 12);
        var request = sheetRequests[(int)layer];
        sheetRequests[(int)layer] = null;
        request?.Dispose();
    }

    private void ReleaseAllSheets()
    {
        ReleaseSheets(PlayerSkinFrames.Layer.Body);
        ReleaseSheets(PlayerSkinFrames.Layer.WeaponR);
        ReleaseSheets(PlayerSkinFrames.Layer.WeaponL);
    }

    [Header("V2 Animation System")]
    public int framesPerDirection = 4;

    // ---- Attack Timing System ----
    public float AttackDuration
    {
        // Example: AutoAttackSpeed 0.8 and portion 0.8 give 0.64; with anim_speed_time 0.2 the
        // frame floor (2+2)×0.2 = 0.8 wins. The floor does not shorten AttackCooldown, so a swing
        // plus cooldown can exceed the attack speed (0.8 + 0.16 = 0.96).
        get
        {
            if (PlayerStats != null && PlayerStats.AutoAttackSpeed > 0)
            {
                // Animation is a portion of the full attack cycle
                // Rest is cooldown (can't attack yet)
                // e.g., 0.8s attack × 0.8 = 0.64s animation, 0.16s cooldown
                float portion = PlayerStats.AutoAttackSpeed * attackAnimationPortion;
                float framesDuration = (attackImpactFrame + 2) * anim_speed_time;
                return Mathf.Max(portion, framesDuration);
            }
            return fallbackAttackDuration;
        }
    }
    /// <summary>
    /// Example: speed 0.8 and portion 0.8 give 0.16 s; without PlayerStats, 0.75 × 0.2 = 0.15 s.
    /// </summary>
    public float AttackCooldown
    {
        get
        {
            if (PlayerStats != null && PlayerStats.AutoAttackSpeed > 0)
                return PlayerStats.AutoAttackSpeed * (1f - attackAnimationPortion);
            return fallbackAttackDuration * (1f - attackAnimationPortion);
        }
    }
    [Tooltip("Fallback attack duration if PlayerStats not available")]
    public float fallbackAttackDuration = 0.75f;

    [Tooltip("Portion of attack speed used for animation (rest is cooldown). 0.8 = 80% animation, 20% cooldown")]
    [Range(0.5f, 0.95f)]
    public float attackAnimationPortion = 0.8f;

    // ---- Impact Frame Settings ----
    [Header("Impact Frame Timing")]
    [Tooltip("Which frame of the attack animation is the 'impact' moment (0-indexed). Command will be sent at this frame.")]
    [Range(0, 3)]
    public int attackImpactFrame = 2; // Frame 2 of 4 (middle of animation)

    [Tooltip("Enable RTT compensation - adjusts timing based on ping")]
    public bool useRTTCompensation = true;

    [Tooltip("Maximum RTT compensation in seconds (caps the adjustment)")]
    public float maxRTTCompensation = 0.2f;

    /// <summary>
    /// Fetched in Awake and possibly null; most reads check for null first.
    /// </summary>
    private PlayerStats PlayerStats;
    private PlayerTargetController PlayerTargetController;
    private PlayerSkills PlayerSkills;
    private PlayerGeneral PlayerGeneral;
    private PlayerDeath PlayerDeath;

    // ---- Synced state ----

    [Mirror.SyncVar(hook = nameof(UpdateArmorSkin))]
    public int PlayerArmorSkin;
    /// <summary>
    /// Skin ids; the hooks turn 0 into -1, and any non-positive id makes the loaders fall back to
    /// the class default.
    /// </summary>
    [Mirror.SyncVar(hook = nameof(UpdateWeaponSkin))]
    public int PlayerWeaponSkin;

    /// <summary>
    /// Swing number; observers start a swing on a new positive value and end it on a non-positive
    /// one, while the owner compares its absolute value with _activeAttackSwing.
    /// </summary>
    [Mirror.SyncVar(hook = nameof(OnAttackingSyncChanged))]
    public int IsAttackingSync;

    [Mirror.SyncVar(hook = nameof(OnFacingDirectionChanged))]
    public int FacingDirectionSync;

    /// <summary>
    /// Emote and fishing values encoded by PlayerSkinFrames and decoded in the hooks.
    /// </summary>
    [Mirror.SyncVar(hook = nameof(OnEmoteSyncChanged))]
    public int EmoteSync;

    [Mirror.SyncVar(hook = nameof(OnFishingSyncChanged))]
    public int FishingSync;
    public SpriteRenderer body_renderer;
    public SpriteRenderer armar_renderer;
    public SpriteRenderer armal_renderer;
    /// <summary>
    /// movement_detection_time is the interval between movement samples; anim_speed_time is the
    /// base atlas frame length.
    /// </summary>
    public float movement_detection_time;
    public float anim_speed_time;
    // registration with TickManager replaces per-instance loop coroutines

    private bool isRegisteredWithTickManager = false;
    /// <summary>
    /// The single pending skin-load retry, or null.
    /// </summary>
    Coroutine pendingSkinLoadCoroutine;

    private float animationTimer;
    private float movementDetectionTimer;
    /// <summary>
    /// Set by StartAttackAnimation; cleared when AdvanceAttack finishes the swing, by CancelAttack,
    /// or by the observer hook.
    /// </summary>
    public bool is_attacking;
    public bool is_walking_backwards;
    private float attackTimer;

    [Header("Attack Prediction Settings")]
    [Tooltip("V2 Option 6: Body walks while weapons attack. Set to true to lock player in place during attacks (V1 style).")]
    public bool stopMovementOnAttack;

    /// <summary>
    /// Time of the last predicted swing, and whether it is still unconfirmed by ConfirmAttack.
    /// </summary>
    private float lastAttackTime;
    private bool attackPredicted;
    /// <summary>
    /// Number of the running swing, compared with synced values so the owner only adopts newer or
    /// matching swings.
    /// </summary>
    private int _activeAttackSwing;
    private Vector3 attackStartPosition;
    private bool impactFrameReached;
    private int currentAttackFrame;
    /// <summary>
    /// Raised from OnTick when AdvanceAttack reports the impact, and from the atlas step while
    /// impactFrameReached is still false. OnAttackEnd receives whether the impact was reached.
    /// </summary>
    public Action OnAttackImpactFrame;
    public Action<bool> OnAttackEnd;

    /// <summary>
    /// Absolute atlas indices for body and weapon; -1 forces them back to the start of the current
    /// range.
    /// </summary>
    private int temp_current_frame;
    private int temp_weapon_frame;
    private Coroutine temp_anim_co;
    /// <summary>
    /// Position at the last movement sample, used to derive the move direction.
    /// </summary>
    private Vector3 temp_Position;
    private Vector3 temp_diff;
    private PlayerStats.PlayerClass temp_class;
    public walking_direction walking_dir;
    /// <summary>
    /// Normalised movement while walking with no target; zero otherwise, since change_walking_dir
    /// clears it.
    /// </summary>
    [NonSerialized] public Vector2 WalkFacing;
    public bool is_walking;
    public Sprite[] body_sprites;
    public Sprite[] armar_sprites;
    public Sprite[] armal_sprites;

    /// <summary>
    /// Starts with the base frame length and records the hero material from the body renderer for
    /// the static helpers.
    /// </summary>
    void Awake()
    {
        PlayerStats = GetComponent<PlayerStats>();
        PlayerTargetController = GetComponent<PlayerTargetController>();
        PlayerSkills = GetComponent<PlayerSkills>();
        PlayerGeneral = GetComponent<PlayerGeneral>();
        PlayerDeath = GetComponent<PlayerDeath>();
        currentFrameSeconds = anim_speed_time;
        RememberEffectMaterial(body_renderer);
    }

    /// <summary>
    /// Applies the synced skins through the same hooks, passing 0 as the old value; observers also
    /// adopt facing, emote and fishing state already in place.
    /// </summary>
    public override void OnStartClient()
    {
        UpdateWeaponSkin(0, PlayerWeaponSkin);
        UpdateArmorSkin(0, PlayerArmorSkin);
        if (!isLocalPlayer)
        {
            // Observers take the facing, emote and fishing state already synced.
            walking_dir = (walking_direction)FacingDirectionSync;
            ResumeSyncedEmote();
            ResumeSyncedFishing();
        }
    }
    
    /// <summary>
    /// Registers once with TickManager, then loads skins before the saved dye so that layers
    /// already loaded get dyed right away.
    /// </summary>
    void Start()
    {
        temp_Position = transform.position;
        if (!isRegisteredWithTickManager)
        {
            TickManager.Instance.RegisterTickable(this);
            isRegisteredWithTickManager = true;
        }
        load_skins_now();
        LoadSavedDye();
    }
    
    /// <summary>
    /// Clears dye while the renderers still exist, then releases static ids, sheet subscriptions, a
    /// pending retry and the tick registration if TickManager is still alive.
    /// </summary>
    private void OnDestroy()
    {
        ClearDye();
        ForgetEffectLayers();
        ReleaseAllSheets();
        if (pendingSkinLoadCoroutine != null)
        {
            StopCoroutine(pendingSkinLoadCoroutine);
            pendingSkinLoadCoroutine = null;
        }
        if (isRegisteredWithTickManager && TickManager.Instance != null)
        {
            TickManager.Instance.UnregisterTickable(this);
            isRegisteredWithTickManager = false;
        }
    }

    /// <summary>Per-tick update driven by TickManager.</summary>
    public void OnTick(float deltaTime)
    {
        // Local input restarts the idle clock every tick it is held.
        if (isLocalPlayer && PlayerInputNow) idleSince = EmoteTime;
        if (isLocalPlayer && (is_walking || is_attacking || IsCasting))
            FramePacing.NoteInput(Time.unscaledTime);
        UpdateDyeStep();
        bool impactReached = false;
        if (is_attacking)
        {
            // AdvanceAttack moves attackTimer and impactFrameReached by reference; on finish the
            // flags are cleared before OnAttackEnd, so handlers already see no attack running.
            bool finished = PlayerSkinFrames.AdvanceAttack(
                ref attackTimer, ref impactFrameReached, deltaTime,
                AttackImpactSeconds, AttackDuration, out impactReached);
            if (impactReached) OnAttackImpactFrame?.Invoke();
            if (finished)
            {
                bool impacted = impactFrameReached;
                is_attacking = false;
                attackTimer = 0f;
                OnAttackEnd?.Invoke(impacted);
            }
        }

        // Movement is sampled every movement_detection_time rather than every tick.
        movementDetectionTimer += deltaTime;
        if (movementDetectionTimer >= movement_detection_time)
        {
            DetectPlayerMovement();
            movementDetectionTimer = 0f;
        }

        // Runs before the redraw so a cleared pose is drawn on this same tick.
        EndFishingWhenBusy();

        // May raise animationTimer, so it runs before the timer check.
        RedrawOnStateChange();
        animationTimer += deltaTime;
        if (animationTimer >= currentFrameSeconds)
        {
            // Carries the overshoot into the next frame, capped at one tick. Example: frame 0.1,
            // timer 0.13, deltaTime 0.02 carries 0.02, so a stall or forced update never causes
            // catch-up skipping.
            float meter = Mathf.Min(animationTimer - currentFrameSeconds, deltaTime);
            UpdateAnimationFrameV2();
            animationTimer = meter;
        }
        // Retries parked draws after this tick's frame, then syncs the fishing effects to it.
        FlushPendingPlayerSprites();
        UpdateFishingVfx();
    }

    
    
    /// <summary>
    /// Hook for the weapon SyncVar, also called directly; 0 is stored as -1. Loads now when the
    /// class and resource database are ready, else queues a single retry.
    /// </summary>
    public void UpdateWeaponSkin(int oldskincode, int skincode)
    {
        PlayerWeaponSkin = skincode;
        if (PlayerWeaponSkin == 0) { PlayerWeaponSkin = -1; }
        if (CanLoadSkinSprites())
        {
            StopPendingSkinLoad();
            load_weapon_sprites(PlayerWeaponSkin);
            return;
        }
        QueueSkinLoadRetry();
    }

    public void UpdateArmorSkin(int oldskincode, int skincode)
    {
        PlayerArmorSkin = skincode;
        if (PlayerArmorSkin == 0) { PlayerArmorSkin = -1; }
        if (CanLoadSkinSprites())
        {
            StopPendingSkinLoad();
            load_body_sprites(PlayerArmorSkin);
            return;
        }
        QueueSkinLoadRetry();
    }


    // Attack handling

    void OnAttackingSyncChanged(int oldValue, int newValue)
    {
        // The owner adopts the server's swing only when it is newer than, or equal in magnitude
        // to, its running one, refreshing the alternate-swing choice. Example: a predicted swing 5
        // echoed as 5 keeps playing with attackSecond recomputed.
        if (isLocalPlayer)
        {
            if (is_attacking && (newValue > _activeAttackSwing
                    || (newValue != 0 && Mathf.Abs(newValue) == _activeAttackSwing)))
            {
                _activeAttackSwing = Mathf.Abs(newValue);
                attackSecond = PlayerSkinFrames.NextAttackIsSecond(newValue);
            }
            return;
        }
        // Observers start a swing on a new positive value and end it when the value turns
        // non-positive.
        if (newValue > 0 && newValue != oldValue) StartAttackAnimation(newValue);
        else if (newValue <= 0 && oldValue > 0)
        {
            // A six-frame sheet keeps playing to its last frame.
            if (attackSix && !attackVisualDone) return;
            is_attacking = false;
            attackTimer = 0f;
        }
    }

    void OnFacingDirectionChanged(int oldValue, int newValue)
    {
        if (isLocalPlayer) return;
        walking_dir = (walking_direction)newValue;
    }

    /// <summary>Syncs the facing direction so observers see the same direction
    /// as the owner.</summary>
    [Command]
    public void CmdSetFacingDirection(int direction)
    {
        // Runs on the server; the SyncVar then reaches observers through OnFacingDirectionChanged.
        FacingDirectionSync = direction;
    }

    // ---- Skin sprite loading ----

    private bool TryGetResourcesDb(out list_of_resourcesDB resourcesDb)
    {
        // Tries the helper's database, then the static instance, then a scene search, which runs
        // each frame while a skin retry waits.
        resourcesDb = null;

        if (list_of_resourcesDB.ObjectHelper?.list_of_resourcesDB != null)
        {
            resourcesDb = list_of_resourcesDB.ObjectHelper.list_of_resourcesDB;
            return true;
        }

        if (list_of_resourcesDB.instance != null)
        {
            resourcesDb = list_of_resourcesDB.instance;
            return true;
        }

        resourcesDb = FindObjectOfType<list_of_resourcesDB>();
        return resourcesDb != null;
    }

    /// <summary>
    /// Skins can load only once a class is chosen and a resource database is found.
    /// </summary>
    private bool CanLoadSkinSprites() => PlayerStats != null
        && PlayerStats.PlayerSelectedClass_now != PlayerStats.PlayerClass.nothing
        && TryGetResourcesDb(out _);

    private void StopPendingSkinLoad()
    {
        if (pendingSkinLoadCoroutine == null) return;
        StopCoroutine(pendingSkinLoadCoroutine);
        pendingSkinLoadCoroutine = null;
    }

    /// <summary>
    /// At most one retry at a time, and none from a disabled component.
    /// </summary>
    private void QueueSkinLoadRetry()
    {
        if (!isActiveAndEnabled || pendingSkinLoadCoroutine != null) return;
        pendingSkinLoadCoroutine = StartCoroutine(WaitForSkinDependenciesAndReload());
    }

    /// <summary>
    /// Waits a frame at a time until loading is possible, then reloads both layers; stops if the
    /// component is disabled.
    /// </summary>
    private IEnumerator WaitForSkinDependenciesAndReload()
    {
        while (isActiveAndEnabled && !CanLoadSkinSprites())
            yield return null;

        pendingSkinLoadCoroutine = null;
        if (!isActiveAndEnabled) yield break;

        load_body_sprites(PlayerArmorSkin);
        load_weapon_sprites(PlayerWeaponSkin);
    }

    /// <summary>
    /// Always returns true; failures are only logged inside the V2 loaders.
    /// </summary>
    public bool load_body_sprites(int armor_skin)
    {
        load_v2_body_sprites(armor_skin);
        return true;
    }

    public bool load_weapon_sprites(int weapon_skin)
    {
        load_v2_weapon_sprites(weapon_skin);
        return true;
    }
    
    /// <summary>
    /// Negative ids pick the class default skin; an unknown class gets the Warrior pair.
    /// </summary>
    private int GetDefaultBodySkinId()
    {
        return PlayerStats.PlayerSelectedClass_now switch
        {
            PlayerStats.PlayerClass.Warrior => -101,
            PlayerStats.PlayerClass.Hunter => -201,
            PlayerStats.PlayerClass.Wizard => -301,
            PlayerStats.PlayerClass.Paladin => -401,
            _ => -101  // Default to warrior
        };
    }
    
    private int GetDefaultWeaponSkinId()
    {
        return PlayerStats.PlayerSelectedClass_now switch
        {
            PlayerStats.PlayerClass.Warrior => -102,
            PlayerStats.PlayerClass.Hunter => -202,
            PlayerStats.PlayerClass.Wizard => -302,
            PlayerStats.PlayerClass.Paladin => -402,
            _ => -102  // Default to warrior
        };
    }
    
    // ---- V2 sprite system (frame-based) ----

    /// <summary>
    /// Load body sprites from V2 skin frames instead of sprite sheets
    /// </summary>
    private void load_v2_body_sprites(int overrideSkinId = 0)
    {
        if (!TryGetResourcesDb(out var resourcesDb))
        {
            Debug.LogWarning("[V2] list_of_resourcesDB not ready");
            return;
        }

        int skinId;
        // Choice order: a positive override, then a positive synced skin, else the class default.
        // Hooks pass -1 for 0, so an unset skin reaches the default.
        if (overrideSkinId > 0)
        {
            skinId = overrideSkinId;
        }
        else if (PlayerArmorSkin > 0)
        {
            skinId = PlayerArmorSkin;
        }
        else
        {
            skinId = GetDefaultBodySkinId();
        }

        string skinIdStr = skinId.ToString();
        Sprite[] sprites = resourcesDb.get_player_skins_v2_body(skinIdStr);
        // A null or empty result logs and keeps the previous body sprites.
        if (sprites != null && sprites.Length != 0)
        {
            body_sprites = sprites;
            // The palette must change before PrepareDye so the cache is rebuilt for the new skin,
            // and sheets load afterwards so FillSheets dyes them with the new palette.
            SetDyePalette(PlayerSkinFrames.Layer.Body, "body:" + skinIdStr);
            PrepareDye(PlayerSkinFrames.Layer.Body, body_sprites);
            LoadSheets(PlayerSkinFrames.Layer.Body, skinIdStr);
            return;
        }
        Debug.LogWarning("[V2] Failed to load body sprites: " + skinIdStr);
    }

    /// <summary>
    /// Load weapon sprites from V2 skin frames instead of sprite sheets
    /// </summary>
    private void load_v2_weapon_sprites(int overrideSkinId = 0)
    {
        if (!TryGetResourcesDb(out var resourcesDb))
        {
            Debug.LogWarning("[V2] list_of_resourcesDB not ready");
            return;
        }

        int skinId;
        if (overrideSkinId > 0)
        {
            skinId = overrideSkinId;
        }
        else if (PlayerWeaponSkin > 0)
        {
            skinId = PlayerWeaponSkin;
        }
        else
        {
            skinId = GetDefaultWeaponSkinId();
        }

        string skinIdStr = skinId.ToString();
        // Right hand.
        Sprite[] rightSprites = resourcesDb.get_player_skins_v2_weapon_r(skinIdStr);
        // On failure the previous right-weapon sprites stay in place.
        if (rightSprites != null && rightSprites.Length != 0)
        {
            armar_sprites = rightSprites;
            SetDyePalette(PlayerSkinFrames.Layer.WeaponR, "weapon:" + skinIdStr);
            PrepareDye(PlayerSkinFrames.Layer.WeaponR, armar_sprites);
            LoadSheets(PlayerSkinFrames.Layer.WeaponR, skinIdStr);
        }
        else
        {
            Debug.LogWarning("[V2] Failed to load weapon R sprites: " + skinIdStr);
        }

        // Left hand.
        Sprite[] leftSprites = resourcesDb.get_player_skins_v2_weapon_l(skinIdStr);
        // A missing left weapon disables its renderer, drops its sprites, palette and sheets;
        // ShownMask then sees that layer as not shown.
        if (leftSprites != null && leftSprites.Length != 0)
        {
            armal_sprites = leftSprites;
            SetDyePalette(PlayerSkinFrames.Layer.WeaponL, "weapon:" + skinIdStr);
            PrepareDye(PlayerSkinFrames.Layer.WeaponL, armal_sprites);
            armal_renderer.enabled = true;
            LoadSheets(PlayerSkinFrames.Layer.WeaponL, skinIdStr);
            return;
        }
        Debug.LogWarning("[V2] Failed to load weapon L sprites: " + skinIdStr);
        armal_renderer.enabled = false;
        armal_sprites = null;
        SetDyePalette(PlayerSkinFrames.Layer.WeaponL, null);
        ReleaseSheets(PlayerSkinFrames.Layer.WeaponL);
    }

    // ---- Direction / animation ----

    /// <summary>
    /// Handle walking direction changes separately for weapons
    /// </summary>
    private void change_walking_dir(walking_direction new_dir)
    {
        // WalkFacing is cleared on every call; DetectPlayerMovement sets it again afterwards when
        // walking without a target. A class change counts as a change too, resetting the body
        // frame and forcing a redraw.
        WalkFacing = Vector2.zero;
        if (new_dir != walking_dir || temp_class != PlayerStats.PlayerSelectedClass_now)
        {
            walking_dir = new_dir;
            temp_class = PlayerStats.PlayerSelectedClass_now;
            temp_current_frame = -1;

            // Reset timer to force immediate animation update
            animationTimer = anim_speed_time;
            
            // SERVER SYNC: Sync facing direction to server so other clients see correct animation
            if (isLocalPlayer)
            {
                CmdSetFacingDirection((int)new_dir);
            }
        }
    }

    /// <summary>
    /// Draws nothing until body and right-weapon atlases exist; sheet animation gets the first
    /// chance.
    /// </summary>
    private void UpdateAnimationFrameV2()
    {
        if (!all_resources_loaded()) return;

        if (TryUpdateSheetAnimation()) return;

        currentFrameSeconds = anim_speed_time;
        
        bool isAttackAnimation = is_attacking && !attackSix;

        // Example with 4 frames facing left (1): start 4. A standing attack uses body 20..23; a
        // walking attack keeps body 4..7 while the weapon uses 20..23.
        int directionStartIndex = (int)walking_dir * framesPerDirection;

        bool isCasting  = IsCasting && PlayerSkills.is_casting_offensive;
        bool isActionPose = isAttackAnimation || isCasting;
        bool isStandingAction = isActionPose && !is_walking;
        int bodyFrameOffset  = isStandingAction ? framesPerDirection * 4 : 0;
        int bodyStart        = directionStartIndex + bodyFrameOffset;
        int bodyEnd          = bodyStart + framesPerDirection - 1;
        int weaponFrameOffset = isActionPose ? framesPerDirection * 4 : 0;
        int weaponStart       = directionStartIndex + weaponFrameOffset;
        int weaponEnd         = weaponStart + framesPerDirection - 1;

        if (temp_current_frame < bodyStart || temp_current_frame > bodyEnd) temp_current_frame = bodyStart;
        // Before the first atlas swing frame has played, the weapon restarts at the top of its
        // action range.
        if (isActionPose && currentAttackFrame == 0 && !impactFrameReached) temp_weapon_frame = weaponStart;
        if (temp_weapon_frame < weaponStart || temp_weapon_frame > weaponEnd) temp_weapon_frame = weaponStart;

        // Standing still shows the second frame of the direction's block on both layers.
        if (!is_walking && !isActionPose)
        {
            temp_current_frame = bodyStart + 1;
            temp_weapon_frame = weaponStart + 1;
        }

        // An offensive cast without an attack holds the weapon at the third frame of the action
        // block, and the body too when standing.
        if (isCasting && !isAttackAnimation)
        {
            const int SWAP_CAST_OFFSET = 2;
            temp_weapon_frame = weaponStart + SWAP_CAST_OFFSET;
            if (isStandingAction) temp_current_frame = bodyStart + SWAP_CAST_OFFSET;
        }

        if (temp_current_frame < body_sprites.Length) SetPlayerSprite(body_renderer, body_sprites[temp_current_frame]);
        // The footstep check gets the frame's position within the walk cycle.
        TryTriggerWalkFootstep(is_walking && !isStandingAction,
                               temp_current_frame - bodyStart);

        // Weapons follow the body frame except during action poses.
        int weaponFrame = isActionPose ? temp_weapon_frame : temp_current_frame;
        if (armar_sprites != null && weaponFrame < armar_sprites.Length)
        {
            SetPlayerSprite(armar_renderer, armar_sprites[weaponFrame]);
            int ro = GetWeaponRSortingOrder();
            if (armar_renderer.sortingOrder != ro) armar_renderer.sortingOrder = ro;
        }
        if (armal_sprites != null && armal_sprites.Length > 0)
        {
            if (weaponFrame < armal_sprites.Length)
            {
                SetPlayerSprite(armal_renderer, armal_sprites[weaponFrame]);
                int lo = GetWeaponLSortingOrder();
                if (armal_renderer.sortingOrder != lo) armal_renderer.sortingOrder = lo;
                armal_renderer.enabled = true;
            }
        }

        if (isAttackAnimation)
        {
            // Example: impact frame 2 fires as the third atlas swing frame is drawn, at most once
            // per swing.
            if (!impactFrameReached && currentAttackFrame == attackImpactFrame)
            {
                impactFrameReached = true;
                OnAttackImpactFrame?.Invoke();
            }
            currentAttackFrame++;
        }

        // The weapon wraps within its range; the body advances only when a standing attack uses
        // the action block.
        if (isAttackAnimation)
        {
            temp_weapon_frame++;
            if (temp_weapon_frame > weaponEnd)
                temp_weapon_frame = weaponStart; // Reset back to first weapon frame
            if (isStandingAction)
            {
                temp_current_frame++;
                if (temp_current_frame > bodyEnd) temp_current_frame = bodyStart;
            }
        }

        // Walking steps the body forward, or backward when moving away from the faced target,
        // wrapping within the direction block.
        if (is_walking)
        {
            if (!isCasting || is_walking)
            {
                if (is_walking_backwards)
                {
                    temp_current_frame--;
                    if (temp_current_frame < bodyStart)
                        temp_current_frame = bodyStart + framesPerDirection - 1;
                }
                else
                {
                    temp_current_frame++;
                    if (temp_current_frame > bodyEnd)
                        temp_current_frame = bodyStart;
                }
            }
        }
    }

    private bool IsDeadForFootsteps
    {
        get
        {
            return (PlayerStats != null && PlayerStats.CurrentHP <= 0f)
                || (PlayerDeath != null && PlayerDeath.isPlayerDead);
        }
    }

    private bool IsMountedForFootsteps
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// A step sounds once per foot-contact frame; leaving walking or a contact frame resets the
    /// tracker.
    /// </summary>
    private void TryTriggerWalkFootstep(bool walkingBody, int walkCycleFrame)
    {
        if (!walkingBody) { lastFootstepFrame = -1; return; }

        if (!FootstepAudio.IsFootContactFrame(walkCycleFrame)) { lastFootstepFrame = -1; return; }
        if (walkCycleFrame == lastFootstepFrame) return;

        lastFootstepFrame = walkCycleFrame;
        FootstepAudio.TryPlayLocalStep(transform.position, isLocalPlayer, is_walking,
                                       IsDeadForFootsteps, IsMountedForFootsteps,
                                       IsCasting || CraftCast);
    }

    // Attack & movement detection

    //
    // When rendering down or right, weapon R renders in front of body
    // When rendering up or left, weapon R renders behind body
    // All sorting orders are offsets from body's sorting order

    #region walking direction controller for weapon R

    private int GetWeaponRSortingOrder()
    {
        // Right weapon in front when facing down or right, behind when facing up or left, relative
        // to the body.
        switch (walking_dir)
        {
            case walking_direction.down:
            case walking_direction.right:
                return body_renderer.sortingOrder + 1; // In front
            case walking_direction.left:
            case walking_direction.up:
                return body_renderer.sortingOrder - 1; // Behind
            default:
                return body_renderer.sortingOrder + 1; // Default front
        }
    }

    #endregion

    #region weapon L sorting order

    private int GetWeaponLSortingOrder()
    {
        // The Hunter's left weapon is behind except when facing up; other classes are in front
        // facing down or left, behind facing right or up.
        if (PlayerStats.PlayerSelectedClass_now == PlayerStats.PlayerClass.Hunter)
        {
            switch (walking_dir)
            {
                case walking_direction.up:
                    return body_renderer.sortingOrder + 1; // In front
            }
            return body_renderer.sortingOrder - 1;
        }
        else
        {
            switch (walking_dir)
            {
                case walking_direction.down:
                case walking_direction.left:
                    return body_renderer.sortingOrder + 1; // In front
                case walking_direction.right:
                case walking_direction.up:
                    return body_renderer.sortingOrder - 1; // Behind
            }
        }
        return body_renderer.sortingOrder + 1; // Default front
    }

    #endregion


    

    public bool TriggerAttackPredicted(GameObject target = null)
    {

        // Both the swing plus its cooldown since the last start and the running swing block a new
        // attack. At a speed of 0.8 s and a portion of 0.8, that is 0.64 s plus 0.16 s.
        if (Time.time - lastAttackTime < AttackDuration + AttackCooldown) return false;
        if (is_attacking) return false;

        // Turning first means the swing's first frame is drawn in the new direction.
        if (target != null) FaceTarget(target);

        lastAttackTime = Time.time;
        attackPredicted = true;


        attackStartPosition = transform.position;

        // Passes 0, so the swing is numbered after the last synced one.
        StartAttackAnimation();
        return true;
    }

    public void ConfirmAttack()
    {
        // Once confirmed, CancelAttack no longer stops the swing.
        attackPredicted = false;
    }

    public void CancelAttack()
    {
        // Only a swing that is still predicted and running is stopped; the flag is cleared either
        // way.
        if (attackPredicted && is_attacking)
        {
            is_attacking = false;
            attackTimer = 0f;
            attackPredicted = false;
        }
        attackPredicted = false;
    }
    
    /// <summary>
    /// Values are multiplied by framesPerDirection for atlas offsets and synced as ints, so their
    /// order matters.
    /// </summary>
    public enum walking_direction
    {
        down,
        left,
        right,
        up
    }

    public void TriggerAttack()
    {
        // Skips the cooldown and running-swing checks of TriggerAttackPredicted.
        StartAttackAnimation();
    }

    public void FacePosition(Vector3 targetPosition)
    {
        Vector3 diff = (targetPosition - transform.position).normalized;

        // Ties go to the vertical branch, and a zero difference faces down. Example: (0.6, -0.8)
        // gives down.
        if (Mathf.Abs(diff.x) > Mathf.Abs(diff.y))
        {
            if (diff.x > 0)
                change_walking_dir(walking_direction.right);
            else
                change_walking_dir(walking_direction.left);
        }
        else
        {
            if (diff.y > 0)
                change_walking_dir(walking_direction.up);
            else
                change_walking_dir(walking_direction.down);
        }
    }

    public void FaceTarget(GameObject target)
    {
        if (target == null) return;
        FacePosition(target.transform.position);
    }

    private walking_direction GetDirectionFromVector(Vector3 direction)
    {
        if (Mathf.Abs(direction.x) > Mathf.Abs(direction.y))
            return direction.x > 0 ? walking_direction.right : walking_direction.left;
        else
            return direction.y > 0 ? walking_direction.up : walking_direction.down;
    }

    private walking_direction GetDirectionToTarget(GameObject target)
    {
        Vector3 targetDirection = (target.transform.position - transform.position).normalized;
        return GetDirectionFromVector(targetDirection);
    }

    private bool IsOppositeDirection(walking_direction dir1, walking_direction dir2)
    {
        // Only exact opposite pairs count; perpendicular directions are not backwards.
        return (dir1 == walking_direction.up && dir2 == walking_direction.down) ||
               (dir1 == walking_direction.down && dir2 == walking_direction.up) ||
               (dir1 == walking_direction.left && dir2 == walking_direction.right) ||
               (dir1 == walking_direction.right && dir2 == walking_direction.left);
    }

    private void StartAttackAnimation(int swingNumber = 0)
    {
        // Resets swing timing and the impact flag; the weapon frame -1 makes the atlas path
        // restart at the top of the action range.
        is_attacking = true;
        attackTimer = 0f;
        currentAttackFrame = 0;
        impactFrameReached = false;

        // Reset weapon frame to ensure clean attack start
        temp_weapon_frame = -1;

        // A predicted call sends 0: number it after the last synced swing.
        if (swingNumber == 0)
        {
            // Example: IsAttackingSync of -7 gives swing 8; at int.MaxValue the count restarts at
            // 1.
            int last = Mathf.Abs(IsAttackingSync);
            swingNumber = last == int.MaxValue ? 1 : last + 1;
        }
        _activeAttackSwing = swingNumber;
        StartSheetAttack(swingNumber);
    }
    
    
    public bool IsAttacking => is_attacking;

    public bool ShouldBlockMovement => is_attacking && stopMovementOnAttack;
    
    public float GetTimeToImpactFrame()
    {
        // Zero once the impact has passed or no swing is running. Example for the atlas path:
        // impact frame 2, current 0 and anim_speed_time 0.15 give 0.3 s.
        if (!is_attacking || impactFrameReached) return 0f;
        if (attackSix)
            return Mathf.Max(0f, AttackImpactSeconds - attackTimer);
        int framesUntilImpact = attackImpactFrame - currentAttackFrame;
        if (framesUntilImpact <= 0) return 0f;
        return framesUntilImpact * anim_speed_time;
    }

    /// <summary>Time from the start of a swing to its impact.</summary>
    private float AttackImpactSeconds
    {
        get
        {
            // Example: anim_speed_time 0.15 gives (2+1)×0.15 = 0.45 s on the atlas; a sheet swing
            // hits after three frames, 0.3 s at 0.1 s per frame.
            if (!attackSix) return (attackImpactFrame + 1) * anim_speed_time;
            return 3f * attackFrameSeconds;
        }
    }
    public float GetRTTCompensatedDelay()
    {
        if (!useRTTCompensation) return GetTimeToImpactFrame();
        float timeToImpact = GetTimeToImpactFrame();
        // Half the round trip, capped. Example: rtt 0.12 and 0.3 s to impact give 0.3 - 0.06 =
        // 0.24 s.
        float rttCompensation = Mathf.Min((float)NetworkTime.rtt / 2f, maxRTTCompensation);
        return Mathf.Max(0f, timeToImpact - rttCompensation);
    }
    
    
    public bool HasReachedImpactFrame => impactFrameReached;

    private void DetectPlayerMovement()
    {
        // Observers treat any position change as walking and keep the synced facing.
        if (!isLocalPlayer)
        {
            temp_diff = (transform.position - temp_Position).normalized;
            is_walking = temp_diff != Vector3.zero;
            temp_Position = transform.position;
            return;
        }

        Vector2 moveSinceLast = ((Vector2)(transform.position - temp_Position)).normalized;
        temp_diff = (transform.position - temp_Position).normalized;
        // Components are rounded after normalising. Example: (0.9, 0.44) becomes (1, 0), facing
        // right; (0.8, 0.6) becomes (1, 1), which matches no case below, so facing stays as it
        // was.
        temp_diff.x = Mathf.RoundToInt(temp_diff.x);
        temp_diff.y = Mathf.RoundToInt(temp_diff.y);

        if (temp_diff != Vector3.zero) // MOVING
        {
            is_walking = true;

            GameObject currentTarget = PlayerTargetController != null ? PlayerTargetController.GetCurrentTarget() : null;
            // With a target the character faces it while moving and walks backwards when moving
            // opposite to it.
            if (currentTarget != null)
            {
                // Has a target - animate movement but face target
                // Detect if actually moving opposite to facing direction

                walking_direction moveDir = GetDirectionFromVector(temp_diff);
                walking_direction targetDir = GetDirectionToTarget(currentTarget);

                // Face the target
                change_walking_dir(targetDir);

                // Check if moving opposite to facing direction (backwards)
                is_walking_backwards = IsOppositeDirection(moveDir, targetDir);
            }
            else
            {
                // No target - animate and face movement direction
                is_walking_backwards = false;

                if (temp_diff.x > 0 && temp_diff.y == 0) change_walking_dir(walking_direction.right);
                else if (temp_diff.x == 0 && temp_diff.y < 0) change_walking_dir(walking_direction.down);
                else if (temp_diff.x < 0 && temp_diff.y == 0) change_walking_dir(walking_direction.left);
                else if (temp_diff.x == 0 && temp_diff.y >= 0) change_walking_dir(walking_direction.up);
                WalkFacing = moveSinceLast;
            }
        }
        else // NOT MOVING (x=0, y=0)
        {
            is_walking = false;
            is_walking_backwards = false;


            // When standing still, the character keeps facing its current target.
            if (PlayerTargetController != null)
            {
                GameObject currentTarget = PlayerTargetController.GetCurrentTarget();
                if (currentTarget != null) FaceTarget(currentTarget);
            }
        }

        temp_Position = transform.position;
    }

    /// <summary>
    /// Load the skins
    /// </summary>
    public void load_skins_now()
    {
        // Falls back to the retry loop when the class or resource database is not ready yet.
        if (!CanLoadSkinSprites())
        {
            QueueSkinLoadRetry();
            return;
        }

        StopPendingSkinLoad();
        load_body_sprites(PlayerArmorSkin);
        load_weapon_sprites(PlayerWeaponSkin);
    }

    /// <summary>
    /// body skin validated
    /// </summary>
    private bool all_resources_loaded()
    {
        //body sprite is mandatory resources
        if (body_sprites == null || body_sprites.Length == 0)
        {
            return false;
        }
        // The right-weapon atlas is required too; the left weapon is optional.
        if (armar_sprites == null || armar_sprites.Length == 0)
        {
            return false;
        }
        return true;
    }
}
