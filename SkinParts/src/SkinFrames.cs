using System;
using System.Collections.Generic;

/// <summary>
/// Pure logic for player skin animations.
///
/// A skin is a set of sheet PNGs named after the skin plus a suffix, where every
/// cell is one 64px or 96px texture. <see cref="Sheet"/> is the fixed order of
/// those sheets.
/// </summary>
public static class PlayerSkinFrames {
  public const int SHEET_COUNT = 12;
  /// <summary>Every Sheet flag set; an avatar the authority has not shown.</summary>
  public const int ALL_SHEETS = (1 << SHEET_COUNT) - 1;

  public const int ATTACK_FRAMES = 6;
  public const int ATTACK_IMPACT_FRAME = 3;
  public const float ATTACK_FRAME_SECONDS = 0.1f;

  public const int LOOP_FRAMES = 4;

  /// <summary>Buff is six cells of 0.1 seconds each; a held buff loops its last
  /// two cells. Every other non-attack animation is timed by animSpeedTime.</summary>
  public const int BUFF_FRAMES = 6;
  /// <summary>
  /// Tied to the attack cell time, so changing one changes both.
  /// </summary>
  public const float BUFF_FRAME_SECONDS = ATTACK_FRAME_SECONDS;

  // Emote cells per row and the number of emotes.
  public const int EMOTE_COLUMNS = 8;
  /// <summary>
  /// synced_emote holds the index plus one in three bits, so this count cannot pass seven without
  /// widening that field.
  /// </summary>
  public const int EMOTE_COUNT = 7;
  // Fishing cells per row.
  public const int FISH_COLUMNS = 6;
  /// <summary>The synced fish value that marks an escape; it lies outside the
  /// encoded phases 1 to 4.</summary>
  public const int FISH_ESCAPE_SYNC = 5;

  /// <summary>The skin an arrow is drawn in when the wielder has no bow skin.</summary>
  public const int DEFAULT_BOW = -202;
  public const int ARROW_FRAMES = 8;
  /// <summary>Seconds each arrow frame is shown.</summary>
  public const float ARROW_FRAME_SECONDS = 0.06f;
  /// <summary>The skin a bolt is drawn in when the wielder has no staff skin.</summary>
  public const int DEFAULT_STAFF = -302;
  /// <summary>Projectile kinds.</summary>
  public const int HUNTER_ARROW = 0;
  public const int WIZARD_BOLT = 1;

  /// <summary>How far ahead of the staff tip a bolt starts, in pixels along the facing.</summary>
  const int BOLT_START_PX = 4;
  public const float EMOTE_COOLDOWN = 0.5f;
  /// <summary>The counter is masked so the request always fits above the started
  /// bit and the emote index without reaching the sign bit.</summary>
  public const int EMOTE_REQUEST_MASK = (1 << 27) - 1;

  /// <summary>The skin's id followed by the sheet's suffix.
  /// Empty for the body sheet, which is the skin's own name.</summary>
  public static string SheetName(string skinId, Sheet sheet) {
    return skinId + SUFFIXES[(int)sheet];
  }

  public static int CellCount(Sheet sheet) {
    return CELL_COUNTS[(int)sheet];
  }

  /// <summary>Whether a sheet name ends in the suffix of one of the sheets
  /// besides the main one.</summary>
  public static bool IsExtraSheet(string sheetName) {
    for (int i = 1; i < SUFFIXES.Length; i++)
      if (sheetName.EndsWith(SUFFIXES[i], StringComparison.Ordinal)) return true;
    return false;
  }

  public static int CellSize(Sheet sheet) {
    return CELL_SIZES[(int)sheet];
  }

  public static int Bit(Sheet sheet) { return 1 << (int)sheet; }

  public static bool Has(int mask, Sheet sheet) { return (mask & Bit(sheet)) != 0; }

  /// <summary>The sheets a layer has: the main one always, plus every non-null
  /// entry past it. An avatar the authority has never shown claims every sheet.</summary>
  public static int SheetMask(object[][] sheets, bool shown) {
    // All bits set makes every Has check pass, so nothing is ruled out before the authority shows
    // the avatar.
    if (!shown) return ALL_SHEETS;
    int mask = Bit(Sheet.Main);
    // Index 0 is Main, already set. Each later array index is that sheet's bit.
    for (int i = 1; i < sheets.Length; i++)
      if (sheets[i] != null) mask |= 1 << i;
    return mask;
  }

  /// <summary>Losing the pose while /emote is requested: the wielder is busy
  /// again, or turned out to have no such art. Either cancels the request.</summary>
  public static bool EmoteCancels(bool busy, bool hasSheet, bool loading) {
    // A sheet that is still loading does not cancel, since it may yet arrive.
    return busy || (!hasSheet && !loading);
  }

  /// <summary>The pending emote once its sheets have loaded, -1 when it must be
  /// discarded.</summary>
  public static int EmoteAfterLoad(int pending, int syncValue, bool busy) {
    if (pending < 0 || busy) return -1;
    // The synced value must still carry the same emote, otherwise the request changed while
    // loading.
    return DecodeEmote(syncValue) == pending ? pending : -1;
  }

  /// <summary>The cache key of one layer's sheets for a skin.</summary>
  public static string AnimKey(Layer layer, string skinId) {
    return "skin_anim/" + LAYER_FOLDERS[(int)layer] + "/" + skinId;
  }

  /// <summary>Even, non-zero swing numbers play the second attack.</summary>
  public static bool NextAttackIsSecond(int swingNumber) {
    return swingNumber != 0 && (swingNumber & 1) == 0;
  }

  /// <summary>The animation a swing plays: the first or the second, standing or
  /// walking. The second falls back to the first when its sheet is missing.
  /// False when the layer has no swing art at all.</summary>
  public static bool TryAttackAnim(int mask, bool second, bool walking, out Anim anim) {
    anim = Anim.Attack1;
    if (!Has(mask, Sheet.Atk6)) return false;
    // Without an Atk6b sheet the second swing plays the first.
    second &= Has(mask, Sheet.Atk6b);
    anim = walking
        ? (second ? Anim.WalkAttack2 : Anim.WalkAttack1)
        : (second ? Anim.Attack2 : Anim.Attack1);
    return true;
  }

  /// <summary>A cast or buff animation: a non-offensive cast plays the buff when
  /// its art is there (walking needs the body's WalkBuff sheet), otherwise the
  /// cast, which is available only when its sheets are.</summary>
  public static bool TryCastAnim(int shownMask, int bodyMask, bool walking, bool offensive,
                                 out Anim anim) {
    if (!offensive && Has(shownMask, Sheet.Buff) &&
        (!walking || Has(bodyMask, Sheet.WalkBuff))) {
      anim = walking ? Anim.WalkBuff : Anim.Buff;
      return true;
    }
    anim = walking ? Anim.WalkCast : Anim.Cast;
    return Has(shownMask, Sheet.Cast) &&
           (!walking || Has(bodyMask, Sheet.WalkCast));
  }

  /// <summary>The frame to show next. A repeated animation steps on, a buff
  /// looping its last two cells; switching between the two cast loops or the
  /// two buff loops keeps the frame; any other change starts at 0.</summary>
  public static int NextLoopFrame(Anim shown, Anim next, int shownFrame) {
    if (shown == next) {
      // Buff cells run 0 to 5, then 4, 5, 4, 5. Other loops wrap at four.
      return IsBuff(next) ? (shownFrame == 5 ? 4 : shownFrame + 1)
                          : (shownFrame + 1) % LOOP_FRAMES;
    }
    // Cast and WalkCast both have four cells per facing, so the frame carries over.
    if (IsCastLoop(shown) && IsCastLoop(next)) return shownFrame;
    // Buff and WalkBuff both have six cells per facing.
    if (IsBuff(shown) && IsBuff(next)) return shownFrame;
    return 0;
  }

  /// <summary>A cast start restarts the loop from Walk; otherwise the shown
  /// animation stays.</summary>
  public static Anim LoopShownAtTick(Anim shown, bool castStarts) {
    // Walk is neither a cast loop nor a buff, so NextLoopFrame from it to any cast or buff returns
    // 0 and the new cast starts on its first cell.
    return castStarts ? Anim.Walk : shown;
  }

  /// <summary>How long one cell of a loop is held, in seconds: a buff's cells
  /// have a fixed time, other loops take animSpeedTime.</summary>
  public static float LoopFrameSeconds(Anim anim, float animSpeedTime) {
    return IsBuff(anim) ? BUFF_FRAME_SECONDS : animSpeedTime;
  }

  static bool IsCastLoop(Anim anim) {
    return anim == Anim.Cast || anim == Anim.WalkCast;
  }

  static bool IsBuff(Anim anim) { return anim == Anim.Buff || anim == Anim.WalkBuff; }

  /// <summary>One of a swing's six cells; a short attack shortens every cell.</summary>
  public static float AttackFrameSeconds(float attackDuration) {
    // A 0.3 second attack gets 0.05 second cells. Any attack of 0.6 seconds or more keeps 0.1.
    return Math.Min(ATTACK_FRAME_SECONDS, attackDuration / ATTACK_FRAMES);
  }

  public static int AttackFrameAt(float elapsed, float frameSeconds) {
    // Reaches ATTACK_FRAMES, one past the last cell, once six cells have elapsed.
    return Math.Min(ATTACK_FRAMES, (int)(elapsed / frameSeconds));
  }

  /// <summary>Moves a swing forward by a delta of frame time and reports whether
  /// it has finished. The impact fires once, at the first delta reaching it, and
  /// never later than the end of the swing.</summary>
  public static bool AdvanceAttack(ref float elapsed, ref bool impactDone,
                                   float delta, float impactSeconds,
                                   float duration, out bool impactNow) {
    elapsed += delta;
    // Capping at duration makes an impact set past the end fire on the final delta, together with
    // the finish. impactDone keeps it from firing twice.
    impactNow = !impactDone && elapsed >= Math.Min(impactSeconds, duration);
    impactDone |= impactNow;
    return elapsed >= duration;
  }

  /// <summary>Which cell of which sheet to draw for a pose on one layer.</summary>
  public static Cell Select(Pose pose, bool body, int layerMask) {
    int dir = pose.Dir;
    int frame = pose.Frame;
    switch (pose.Anim) {
      case Anim.Walk: return At(Sheet.Main, dir * LOOP_FRAMES + frame);
      case Anim.IdleLoop: return At(Sheet.Anim, dir * LOOP_FRAMES + frame);
      case Anim.Attack1: return At(Sheet.Atk6, dir * ATTACK_FRAMES + frame);
      case Anim.Attack2: return At(Sheet.Atk6b, dir * ATTACK_FRAMES + frame);
      case Anim.WalkAttack1:
        return WalkAttack(body, Sheet.WalkAtk6, Sheet.Atk6, pose, layerMask);
      case Anim.WalkAttack2:
        // A layer without WalkAtk6b draws the standing second swing.
        return WalkAttack(body, Sheet.WalkAtk6b,
                          Has(layerMask, Sheet.WalkAtk6b) ? Sheet.WalkAtk6b : Sheet.Atk6b,
                          pose, layerMask);
      case Anim.Cast: return At(Sheet.Cast, dir * LOOP_FRAMES + frame);
      case Anim.WalkCast:
        // Without a WalkCast sheet the body walks on its Main cells and other layers show the
        // standing cast. All three have four cells per facing, so the index holds.
        return At(Has(layerMask, Sheet.WalkCast) ? Sheet.WalkCast
                  : (body ? Sheet.Main : Sheet.Cast),
                  dir * LOOP_FRAMES + frame);
      case Anim.Buff: return At(Sheet.Buff, dir * BUFF_FRAMES + frame);
      case Anim.WalkBuff:
        return At(Has(layerMask, Sheet.WalkBuff) ? Sheet.WalkBuff : Sheet.Buff,
                  dir * BUFF_FRAMES + frame);
      case Anim.Emote:
        // 7 emotes × 4 facings × 8 columns give the emote sheet's 224 cells. Emote 2 facing 1 at
        // column 3 is (2 * 4 + 1) * 8 + 3 = 75.
        return At(Sheet.Emote, (pose.Emote * LOOP_FRAMES + dir) * EMOTE_COLUMNS + frame);
      case Anim.Fish:
        // The fish sheet's 96 cells are 4 phases × 4 facings × 6 columns. Fish must not be None
        // here, since -1 makes the index negative. Reel facing 3 at frame 1 is (2 * 4 + 3) * 6 + 1
        // = 67.
        return At(Sheet.Fish, ((int)pose.Fish * LOOP_FRAMES + dir) * FISH_COLUMNS + frame);
      // Stand and anything unmatched show the second walk cell of the facing.
      default: return At(Sheet.Main, dir * LOOP_FRAMES + 1);
    }
  }

  /// <summary>The index into EMOTE_COMMANDS, −1 for a chat command that is not
  /// an emote.</summary>
  public static int EmoteFromCommand(string command) {
    // Matching is exact and case-sensitive.
    return Array.IndexOf(EMOTE_COMMANDS, command);
  }

  public static string EmoteCommand(int emote) { return EMOTE_COMMANDS[emote]; }

  public static float EmoteFrameSeconds(int emote) {
    return EMOTE_MS[emote] / 1000f;
  }

  public static bool EmoteLoops(int emote) {
    // The only emote lookup that takes -1 or any out-of-range index, answering false.
    return emote >= 0 && emote < EMOTE_COUNT && EMOTE_LOOPS[emote] != null;
  }

  /// <summary>The cell of the emote's Nth step, -1 once it stops. A looping
  /// emote plays its setup once, then cycles its loop column set.</summary>
  public static int EmoteColumn(int emote, int step) {
    // emote must be 0 to 6. Example: /sit has steps 0, 1, 2 and loop 3, 4, 5, so step 6 shows
    // column 3 again. /teabag has no setup and loops from step 0.
    int[] steps = EMOTE_STEPS[emote];
    if (step < steps.Length) return steps[step];
    int[] loop = EMOTE_LOOPS[emote];
    return loop == null ? -1 : loop[(step - steps.Length) % loop.Length];
  }

  /// <summary>The poses an emote plays facing dir: at most twenty steps, and the
  /// first twelve of a looping emote. Every pose carries its emote.</summary>
  public static Pose[] EmotePoses(int emote, int dir) {
    List<Pose> poses = new List<Pose>();
    for (int step = 0; step < 20; step++) {
      int column = EmoteColumn(emote, step);
      if (column < 0) break;
      poses.Add(new Pose { Anim = Anim.Emote, Dir = dir, Frame = column, Emote = emote });
      // A looping emote is cut at twelve poses. The longest one-shot, /coward, has eighteen steps
      // and fits under twenty.
      if (EmoteLoops(emote) && step == 11) break;
    }
    return poses.ToArray();
  }

  /// <summary>The frame count of one fishing phase.</summary>
  public static int FishFrames(FishPhase phase) { return FISH_FRAMES[(int)phase]; }

  public static float FishFrameSeconds(FishPhase phase) {
    return FISH_MS[(int)phase] / 1000.0f;
  }

  /// <summary>Fishing needs the fish sheet on both the body and the right-hand
  /// weapon.</summary>
  public static bool CanFish(int bodyMask, int weaponRMask) {
    return Has(bodyMask & weaponRMask, Sheet.Fish);
  }

  /// <summary>The catch's last frame is held while the end effect plays.</summary>
  public static bool HoldsCatchFrame(FishPhase phase, int frame, bool endEffectPlaying) {
    return phase == FishPhase.Catch &&
           frame == FISH_FRAMES[(int)FishPhase.Catch] - 1 && endEffectPlaying;
  }

  /// <summary>A remote client showing the catch keeps it when the synced value
  /// clears.</summary>
  public static bool ObserverKeepsCatch(int newSynced, FishPhase shown) {
    return newSynced == 0 && shown == FishPhase.Catch;
  }

  public static void NextFishFrame(ref FishPhase phase, ref int frame) {
    // Cast runs its six frames and then waits, and Catch runs six and then ends. Wait and Reel
    // repeat. phase must not be None, whose index is -1.
    if (++frame < FISH_FRAMES[(int)phase]) return;
    frame = 0;
    if (phase == FishPhase.Cast) phase = FishPhase.Wait;
    else if (phase == FishPhase.Catch) phase = FishPhase.None;
  }

  /// <summary>Switches to the requested phase from its first frame. A wait
  /// requested while casting lets the cast finish, and one requested while idle
  /// starts with the cast.</summary>
  public static void RequestFish(FishPhase requested, ref FishPhase phase, ref int frame) {
    // Returning here leaves the cast to finish, after which NextFishFrame moves it to Wait.
    if (requested == phase || (requested == FishPhase.Wait && phase == FishPhase.Cast)) {
      return;
    }
    phase = requested == FishPhase.Wait && phase == FishPhase.None
        ? FishPhase.Cast : requested;
    frame = 0;
  }

  /// <summary>
  /// None encodes as 0, so zero means not fishing. Cast to Catch become 1 to 4.
  /// </summary>
  public static int EncodeFish(FishPhase phase) { return (int)phase + 1; }

  public static bool IsFishEscape(int synced) { return synced == FISH_ESCAPE_SYNC; }

  /// <summary>The phase a synced value encodes; anything outside 1 to 4, the
  /// escape too, is None.</summary>
  public static FishPhase DecodeFish(int synced) {
    return synced >= 1 && synced <= 4 ? (FishPhase)(synced - 1) : FishPhase.None;
  }

  /// <summary>Whether the owner follows a cleared synced value: not after a
  /// catch, and not while it is casting.</summary>
  public static bool OwnerHonoursFishClear(int oldSynced, int newSynced, FishPhase requested) {
    // A cleared value after a catch is skipped so the catch plays out. A pending cast ignores it
    // too.
    return newSynced == 0 && DecodeFish(oldSynced) != FishPhase.Catch &&
           requested != FishPhase.Cast;
  }

  /// <summary>The phase a freshly spawned avatar shows: a catch is already over,
  /// a cast goes straight to waiting.</summary>
  public static FishPhase FishOnSpawn(int synced) {
    switch (DecodeFish(synced)) {
      case FishPhase.Catch: return FishPhase.None;
      case FishPhase.Cast:  return FishPhase.Wait;
      default:              return DecodeFish(synced);
    }
  }

  /// <summary>The bow a projectile is drawn in: the wielder's skin, or the
  /// default when it has none.</summary>
  public static int BowSkin(int playerWeaponSkin) {
    // Only a positive skin counts. The defaults are negative, so they never equal a skin that
    // passes this test.
    return playerWeaponSkin > 0 ? playerWeaponSkin : DEFAULT_BOW;
  }

  /// <summary>The sheet name of an arrow drawn in a bow skin.</summary>
  public static string ArrowSheetName(int bowSkin) { return "arrow_" + bowSkin; }

  /// <summary>The skin a projectile is drawn in: the wielder's weapon skin, or
  /// the default of its kind when it has none.</summary>
  public static int ProjectileSkin(int projectileId, int playerWeaponSkin) {
    if (projectileId == HUNTER_ARROW) return BowSkin(playerWeaponSkin);
    if (projectileId == WIZARD_BOLT)
      return playerWeaponSkin > 0 ? playerWeaponSkin : DEFAULT_STAFF;
    // Other kinds get skin 0, and ProjectileSheetName gives them null.
    return 0;
  }

  /// <summary>The sheet a projectile's frames come from, null for a kind without
  /// one.</summary>
  public static string ProjectileSheetName(int projectileId, int weaponSkin) {
    return projectileId == HUNTER_ARROW ? ArrowSheetName(weaponSkin)
        : projectileId == WIZARD_BOLT ? "bolt_" + weaponSkin
        : null;
  }

  /// <summary>Where a bolt leaves the staff for a swing and facing, relative to
  /// the frame's centre: the staff tip plus a short step along the facing.</summary>
  public static (float, float) BoltStartPx(Anim attack, int facing) {
    (int x, int y) [] from = attack == Anim.Attack2 || attack == Anim.WalkAttack2
        ? WIZ_FROM_ATK2 : WIZ_FROM_ATK1;
    (int x, int y) at = from[facing & 3];
    (int dx, int dy) step = FACING_STEP[facing & 3];
    // facing & 3 folds any facing, negative included, into 0 to 3. The added 0.5 takes the pixel's
    // centre, and the y term is flipped so up is positive. Attack1 facing 0: tip (19, 53) plus
    // step (0, 4) gives (-12.5, -9.5).
    return (at.x + step.dx * BOLT_START_PX + 0.5f - 32f,
            48f - (at.y + step.dy * BOLT_START_PX + 0.5f));
  }

  /// <summary>A copy of a bow's arrow frames, in order, or null until all eight
  /// are loaded.</summary>
  public static T[] FullArrowSheet<T>(T[] frames) where T : class {
    // The clone is a shallow copy. Later writes to the caller's array do not reach it, though the
    // frames themselves are shared.
    return frames != null && frames.Length == ARROW_FRAMES &&
           Array.TrueForAll(frames, delegate(T frame) { return frame != null; })
        ? (T[])frames.Clone() : null;
  }

  /// <summary>synced_emote's encoding: the masked request counter from bit 4 up,
  /// the started flag at bit 3, and the emote index plus one in the low three
  /// bits.</summary>
  public static int EncodeEmote(int request, bool started, int emote) {
    // emote must be -1 to 6. Plus one, it fills 0 to 7 in the low three bits, and 8 would land on
    // the started flag. Example: request 5, started, emote 2 gives 80 | 8 | 3 = 91.
    return ((request & EMOTE_REQUEST_MASK) << 4) | (started ? 8 : 0) | (emote + 1);
  }

  /// <summary>
  /// A low field of 0 decodes to -1, no emote.
  /// </summary>
  public static int DecodeEmote(int synced) { return (synced & 7) - 1; }
  public static int EmoteRequest(int synced) {
    return (synced >> 4) & EMOTE_REQUEST_MASK;
  }
  public static bool EmoteStarted(int synced) { return (synced & 8) != 0; }
  public static int NextEmoteRequest(int request) { return (request + 1) & EMOTE_REQUEST_MASK; }

  /// <summary>How long a one-shot emote lasts; zero for a looping one.</summary>
  public static float EmoteSeconds(int emote) {
    // /wave: 12 steps × 100 ms = 1.2 seconds. /fakedeath: 13 × 150 ms = 1.95 seconds.
    return EMOTE_LOOPS[emote] != null ? 0
        : EMOTE_STEPS[emote].Length * EMOTE_MS[emote] / 1000.0f;
  }

  /// <summary>What a client draws for a wielder's /emote out of one synced_emote
  /// sample. A sample of another request leaves the local emote alone. Once the
  /// latest request has started locally, the local emote stays; otherwise a
  /// looping emote is shown and a one-shot clears to -1. latestRequest and
  /// startedRequest are local bookkeeping, not synced state.</summary>
  public static int ReconcileEmote(int synced, int latestRequest, ref int startedRequest,
                                   int localEmote) {
    // A sample of any other request, older ones included, is ignored.
    if (EmoteRequest(synced) != latestRequest) return localEmote;
    if (EmoteStarted(synced)) startedRequest = latestRequest;
    int emote = DecodeEmote(synced);
    if (emote < 0) return -1;
    // A started request keeps what the client already shows.
    if (startedRequest == latestRequest) return localEmote;
    return EmoteLoops(emote) ? emote : -1;
  }

  static Cell WalkAttack(bool body, Sheet bodySheet, Sheet weaponSheet,
                         Pose pose, int layerMask) {
    if (!body) return At(weaponSheet, pose.Dir * ATTACK_FRAMES + pose.Frame);
    if (!Has(layerMask, bodySheet))
      return At(Sheet.Main, pose.Dir * LOOP_FRAMES + WALK_LEGS[pose.Frame]);
    return At(bodySheet, pose.Dir * ATTACK_FRAMES + pose.Frame);
  }

  static Cell At(Sheet sheet, int index) { return new Cell { Sheet = sheet, Index = index }; }

  /// <summary>
  /// These arrays, SHEET_COUNT and ALL_SHEETS follow Sheet's order. Add or reorder sheets in all of
  /// them together.
  /// </summary>
  static readonly string[] SUFFIXES =
  { "", "_anim", "_atk6", "_atk6b", "_walkatk6", "_walkatk6b", "_cast",
    "_emote", "_walkcast", "_buff", "_walkbuff", "_fish" };
  /// <summary>
  /// Counts are facings × cells per facing, such as 4 × 6 = 24 for each attack sheet and 4 × 4 = 16
  /// for the cast sheets.
  /// </summary>
  static readonly int[] CELL_COUNTS = { 32, 24, 24, 24, 24, 24, 16, 224, 16, 24, 24, 96 };
  static readonly int[] CELL_SIZES = { 64, 64, 96, 96, 96, 96, 96, 64, 96, 96, 96, 96 };
  static readonly int[] WALK_LEGS = { 0, 1, 1, 2, 3, 3 };
  // The chat command of each emote, its frame time, its setup steps and its
  // loop columns.
  static readonly string[] EMOTE_COMMANDS =
  { "/wave", "/cheer", "/sit", "/coward", "/fakedeath", "/comeatme", "/teabag" };
  static readonly int[] EMOTE_MS = { 100, 100, 300, 100, 150, 130, 70 };
  static readonly int[][] EMOTE_STEPS = {
    new int[] { 0, 1, 2, 3, 4, 5, 0, 1, 2, 3, 4, 5 },
    new int[] { 0, 1, 2, 3, 4, 5, 0, 1, 2, 3, 4, 5 },
    new int[] { 0, 1, 2 },
    new int[] { 0, 1, 2, 3, 4, 5, 0, 1, 2, 3, 4, 5, 0, 1, 2, 3, 4, 5 },
    new int[] { 0, 1, 2, 3, 4, 4, 4, 4, 5, 6, 7, 6, 7 },
    new int[] { 0, 1, 2, 3, 2, 3, 4, 5, 6, 7, 4, 5, 6, 7 },
    new int[0],
  };
  static readonly int[][] EMOTE_LOOPS = {
    null,
    null,
    new int[] { 3, 4, 5 },
    null,
    null,
    null,
    new int[] { 0, 1, 2, 3, 4, 5 },
  };
  /// <summary>
  /// Indexed by Layer.
  /// </summary>
  static readonly string[] LAYER_FOLDERS = { "body", "weapon_r", "weapon_l" };
  /// <summary>
  /// Indexed by FishPhase from Cast to Catch. Reel lasts 4 × 100 ms per pass.
  /// </summary>
  static readonly int[] FISH_FRAMES = { 6, 4, 4, 6 };
  static readonly int[] FISH_MS = { 100, 200, 100, 100 };

  // The staff tip for each facing, per swing, and the step along each facing.
  static readonly (int x, int y)[] WIZ_FROM_ATK1 =
      { (19, 53), (14, 37), (49, 37), (42, 18) };
  static readonly (int x, int y)[] WIZ_FROM_ATK2 =
      { (35, 42), (22, 38), (36, 38), (28, 27) };
  static readonly (int dx, int dy)[] FACING_STEP =
      { (0, 1), (-1, 0), (1, 0), (0, -1) };

  /// <summary>
  /// Counts cast starts so that a reader sees each new one exactly once.
  /// </summary>
  public sealed class CastStarts {
    int started;
    int seen;

    /// <summary>A cast started.</summary>
    public void Begin() { started++; }

    /// <summary>True when a cast started since the last look.</summary>
    public bool TakeNew() {
      // Several Begin calls between looks still report once.
      bool fresh = started != seen;
      seen = started;
      return fresh;
    }
  }

  public enum Anim {
    Walk = 0,
    Stand = 1,
    IdleLoop = 2,
    Attack1 = 3,
    Attack2 = 4,
    WalkAttack1 = 5,
    WalkAttack2 = 6,
    Cast = 7,
    Emote = 8,
    WalkCast = 9,
    Buff = 10,
    WalkBuff = 11,
    Fish = 12,
    // The same animations under the client's names.
    Move = Walk,
    Idle = IdleLoop,
    Attack = Attack1,
    HeavyAttack = Attack2,
    AttackShot = Attack2,
    WalkAttack = WalkAttack1,
    WalkAttackHeavy = WalkAttack2,
    // No loop playing: NextLoopFrame from Stand starts any loop at 0.
    None = Stand,
  }

  public struct Cell {
    public Sheet Sheet;
    public int Index;
  }

  public enum FishPhase {
    None = -1,
    Cast = 0,
    Wait = 1,
    Reel = 2,
    Catch = 3,
  }

  public enum Layer {
    Body = 0,
    WeaponR = 1,
    WeaponL = 2,
    // The same layers under the client's names.
    Weapon = WeaponR,
    WeaponFront = WeaponR,
    Bow = WeaponR,
    WeaponBack = WeaponL,
    Back = WeaponL,
  }

  public struct Pose {
    public Anim Anim;
    public int Dir;
    public int Frame;
    public int Emote;
    public FishPhase Fish;
  }

  public enum Sheet {
    Main = 0,
    Anim = 1,
    Atk6 = 2,
    Atk6b = 3,
    WalkAtk6 = 4,
    WalkAtk6b = 5,
    Cast = 6,
    Emote = 7,
    WalkCast = 8,
    Buff = 9,
    WalkBuff = 10,
    Fish = 11,
    // The same sheets under the client's names.
    Base = Main,
    BackIdleMove = Main,
    Idle = Anim,
    Attack = Atk6,
    Attack1 = Atk6,
    Attack2 = Atk6b,
    MoveAttack1 = WalkAtk6,
    MoveAttack2 = WalkAtk6b,
    IdleAction = Emote,
  }
}

/// <summary>
/// Loaded skin animations, each filed under its key and counted by its users.
/// A landed entry whose count reaches zero is parked instead of unloaded; the
/// parked ones are bounded by IdleCap, least recently parked unloaded first.
/// FlushIdle unloads them all. A value landing while nobody wants it is parked
/// or unloaded at once. T is the loaded sheet type.
/// </summary>
public sealed class SkinAnimCache<T> where T : class {
  public const int DEFAULT_IDLE_CAP = 8;

  readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
  readonly LinkedList<string> idle = new LinkedList<string>();
  readonly Action<string, Action<T>> load;
  readonly Action<string, T> unload;
  int idleCap;

  sealed class Entry {
    public int Users;
    public bool Landed;
    public T Value;
    public Action<T> Waiting;
    public LinkedListNode<string> Idle;
  }

  /// <summary>load must land exactly once; the cache routes when it lands.</summary>
  public SkinAnimCache(Action<string, Action<T>> load, Action<string, T> unload, int idleCap = 0) {
    this.load = load;
    this.unload = unload;
    // A cap of 0 unloads each released animation at once.
    this.idleCap = Math.Max(0, idleCap);
  }

  /// <summary>How many released animations stay loaded. Lowering it unloads the surplus now.</summary>
  public int IdleCap {
    get { return idleCap; }
    set {
      idleCap = Math.Max(0, value);
      Trim(idleCap);
    }
  }

  /// <summary>Animations parked because nobody holds them.</summary>
  public int IdleCount { get { return idle.Count; } }

  /// <summary>
  /// Takes a share of a key's animation: a landed one is handed over at once, a
  /// load in flight takes one more waiter, otherwise the load starts. A parked
  /// animation that is requested again leaves the eviction order.
  /// </summary>
  public void Request(string key, Action<T> onLoaded) {
    Entry entry;
    if (entries.TryGetValue(key, out entry)) {
      // Unparking keeps Trim from evicting an entry that has a user again.
      if (entry.Idle != null) {
        idle.Remove(entry.Idle);
        entry.Idle = null;
      }
      entry.Users += 1;
      if (entry.Landed) { if (onLoaded != null) onLoaded(entry.Value); }
      else entry.Waiting += onLoaded;
      return;
    }
    // The entry is filed before load runs, so a load that lands at once, or a Request for the same
    // key made during it, finds it.
    entry = new Entry { Users = 1, Waiting = onLoaded };
    entries[key] = entry;
    // Land gets the entry captured here, not one looked up again by key.
    load(key, delegate(T value) { Land(key, entry, value); });
  }

  /// <summary>
  /// Request with a share that ends at Dispose: the callback stops firing once
  /// the subscription is disposed. Disposal before the load lands detaches the
  /// waiter; either way the share is released. Disposing twice does nothing.
  /// </summary>
  public void Subscribe(string key, Action<T> onLoaded, out IDisposable subscription) {
    Subscription sub = new Subscription(this, key, onLoaded);
    subscription = sub;
    Request(key, sub.Invoke);
  }

  /// <summary>Waiters still wanting this key's load: zero once it lands or vanishes.</summary>
  public int WaitingCount(string key) {
    Entry entry;
    // Each waiter counts once, a subscription's included.
    return entries.TryGetValue(key, out entry) && entry.Waiting != null
           ? entry.Waiting.GetInvocationList().Length : 0;
  }

  sealed class Subscription : IDisposable {
    SkinAnimCache<T> owner;
    readonly string key;
    Action<T> onLoaded;

    public Subscription(SkinAnimCache<T> owner, string key, Action<T> onLoaded) {
      this.owner = owner;
      this.key = key;
      this.onLoaded = onLoaded;
    }

    /// <summary>
    /// A landing after Dispose reaches nobody.
    /// </summary>
    public void Invoke(T value) { if (owner != null && onLoaded != null) onLoaded(value); }

    public void Dispose() {
      SkinAnimCache<T> cache = owner;
      if (cache == null) return;
      // Clearing owner first makes a second Dispose return early, so the share is released once.
      owner = null;
      onLoaded = null;
      Entry entry;
      // After landing Waiting is already cleared, so only a pending waiter needs removing.
      if (cache.entries.TryGetValue(key, out entry) && !entry.Landed)
        entry.Waiting -= Invoke;
      cache.Release(key);
    }
  }

  /// <summary>
  /// The holder lets go. When the last user of a landed value lets go it is
  /// parked; when the last user of a value still loading lets go its waiters are
  /// dropped. An unknown or parked key is ignored.
  /// </summary>
  public void Release(string key) {
    Entry entry;
    // A parked entry has no users left, so a further Release must not count it down.
    if (!entries.TryGetValue(key, out entry) || entry.Idle != null ||
        --entry.Users > 0) return;
    // The entry stays while loading so its one landing still finds it. Land then parks or unloads
    // it.
    if (!entry.Landed) { entry.Waiting = null; return; }
    Park(key, entry);
  }

  /// <summary>The shared sheet of a landed, unreleased entry, null otherwise.</summary>
  public T Get(string key) {
    Entry entry;
    return entries.TryGetValue(key, out entry) && entry.Landed && entry.Idle == null
        ? entry.Value : null;
  }

  void Land(string key, Entry entry, T value) {
    entry.Landed = true;
    entry.Value = value;
    // With no user left at landing, the value is parked or unloaded and no waiter is called.
    if (entry.Users <= 0) { Park(key, entry); return; }
    Action<T> waiting = entry.Waiting;
    entry.Waiting = null;
    if (waiting != null) waiting(value);
  }

  void Park(string key, Entry entry) {
    // A null value is never parked, and unload then receives null.
    if (idleCap <= 0 || entry.Value == null) {
      entries.Remove(key);
      unload(key, entry.Value);
      return;
    }
    // Appended at the end, so Trim's eviction from the front takes the least recently parked
    // first.
    entry.Idle = idle.AddLast(key);
    Trim(idleCap);
  }

  void Trim(int cap) {
    while (idle.Count > cap) {
      string key = idle.First.Value;
      idle.RemoveFirst();
      // Parked keys leave entries only here, so the lookup finds them.
      Entry entry = entries[key];
      entries.Remove(key);
      unload(key, entry.Value);
    }
  }

  /// <summary>Unload every parked animation at once, for instance an account reset.</summary>
  public void FlushIdle() { Trim(0); }
}
