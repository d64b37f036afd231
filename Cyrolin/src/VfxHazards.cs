/*
 * Draws one character's personal hazards on the client. Receive takes each server state message:
 * it plays one-off impacts, bounces and endings at once and keeps up to four live events keyed by
 * id. Tick must run every frame, with now on the same clock as Time.time, because event receipt
 * times and shot starts are stamped from Time.time. Each tick it redraws every event on its own
 * canvas by kind, plays out pending one-shot effects until their piece ends, fades the owner's
 * body flash, and draws status-stack glyphs. Canvases and shot records are pooled: everything
 * taken through NewCanvas or NewShot goes back through ReleaseCanvas or RetireShot, and Clear
 * returns all of it.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Everything one character can see of its own hazards: warnings, shots,
/// impacts and the owner's status stacks.
/// </summary>
public sealed class VfxHazards
{
    // ---- placement ----
    //
    // px→unit is fixed (0.02) so a hazard spans its own world area in every
    // window, same as a hit effect.
    const float UNITS_PER_PX = 0.02f;      // 10px = 0.2u
    /// <summary>
    /// Upper bound on pieces laid along one line by Tile; a longer line is covered only for its
    /// first 24 cells.
    /// </summary>
    const int MAX_TILES = 24;
    const float DOT_SPACING = 0.08f;       // 4px between line dots
    const int MAX_DOTS = 64;
    /// <summary>
    /// In a dotted line, one dot in every four shows frame 0 and the rest show frame 1.
    /// </summary>
    const int DOT_BRIGHT_EVERY = 4;
    const float SHOT_HEIGHT = 0.20f;       // 10px up, by the body
    const float LANTERN_BEAM_HEIGHT = 0.36f; // Soul lantern chest line
    const int SPIKE_COUNT = 13;            // the rune lays all 13
    const float SPIKE_SIDE_OFFSET = 0.06f; // ±3px, alternating
    const int SPIKES_PER_START = 4;        // starts 1,5,9,13
    const int PUFF_COUNT = 24;             // the poison cloud fills by 24
    /// <summary>
    /// Each 0.52 units a puff lies from the cone's origin delays it by one frame of the puff piece,
    /// so the cloud fills outward.
    /// </summary>
    const float PUFF_FRAME_DISTANCE = 52f / 100f;
    /// <summary>
    /// Puffs scale linearly with distance from the origin, from half size at the origin to 1.2 at
    /// the full radius.
    /// </summary>
    const float PUFF_MIN_SCALE = 0.5f;
    const float PUFF_MAX_SCALE = 1.2f;
    /// <summary>
    /// Puffs are scattered up to 25 degrees either side of the aim, a 50 degree wedge in all.
    /// </summary>
    const float CONE_HALF_ANGLE = 25f;
    /// <summary>
    /// Added to the ice line's radius when testing whether the owner stands on the line.
    /// </summary>
    const float LINE_HIT_REACH = 0.08f;
    const int MAX_SHOTS = 96;              // pathological flood cap
    const float CHEST_UNITS = 0.30f;       // a soul's chest is y=15px
    /// <summary>
    /// Alpha of chaser and tether cores while their warning is still running.
    /// </summary>
    const float WARN_ALPHA = 0.5f;
    /// <summary>
    /// An event with no End message is dropped this many seconds after its warning plus duration
    /// have run out.
    /// </summary>
    const float EXPIRE_GRACE_SECONDS = 0.5f;

    static readonly VfxHazardCanvas.Layer Ground = VfxHazardCanvas.Layer.Ground;
    static readonly VfxHazardCanvas.Layer Above = VfxHazardCanvas.Layer.Above;
    static readonly VfxHazardPiece.Mode Loop = VfxHazardPiece.Mode.Loop;
    static readonly VfxHazardPiece.Mode Stretch = VfxHazardPiece.Mode.Stretch;

    readonly Transform owner;
    readonly VfxSlots slots;
    /// <summary>
    /// Live hazards keyed by server id; UpsertEvent admits at most four.
    /// </summary>
    readonly Dictionary<int, HazardEvent> events = new Dictionary<int, HazardEvent>(8);
    readonly List<Shot> shots = new List<Shot>(32);
    readonly Stack<Shot> shotPool = new Stack<Shot>(32);
    /// <summary>
    /// Pooled canvases shared by events, shots and the stack glyphs.
    /// </summary>
    readonly Stack<VfxHazardCanvas> canvasPool = new Stack<VfxHazardCanvas>(8);
    /// <summary>
    /// Scratch list of ids to drop, filled during enumeration and applied after it, since the
    /// dictionary can't change while being enumerated.
    /// </summary>
    readonly List<int> expired = new List<int>(4);
    /// <summary>
    /// Created only while some stack is above zero; the piece is looked up once and cached.
    /// </summary>
    VfxHazardCanvas stackCanvas;
    VfxHazardPiece stackPiece;
    int ice;
    int poison;
    int blood;

    // The body-flash that accompanies an on-me strike.
    VfxKey[] flashKeys;
    /// <summary>
    /// Flash window in piece frames: first key frame, number of frames to run, frame length in ms
    /// and start time.
    /// </summary>
    int flashFirst;
    int flashFrames;
    int flashMs;
    float flashStart;
    bool flashing;

    /// <summary>
    /// Reads the slots from VfxPlayer.Instance here, so that instance must exist before a
    /// VfxHazards is built.
    /// </summary>
    public VfxHazards(Transform owner)
    {
        this.owner = owner;
        slots = VfxPlayer.Instance.Slots;
    }

    /// <summary>
    /// Sets Length so a Stretch piece spans the given seconds, and hands the request back so it can
    /// be used inline.
    /// </summary>
    static VfxHazardPiece.Request Stretched(VfxHazardPiece.Request request, float seconds)
    {
        request.Length = seconds;
        return request;
    }

    // ---- server state ----

    public void Receive(PersonalHazardView state)
    {
        VfxLibrary.Preload("hazard");
        // On a client the transit delay (NetworkTime.time − sentAt, floored at 0) is added, so age
        // is as of receipt; e.g. sent at 10.00, received at 10.08 with age 0.5 gives 0.58.
        if (NetworkClient.active)
            state.age += Mathf.Max(0f, (float)(NetworkTime.time - state.sentAt));

        // Clear, End, Bounce and Hit are one-off messages; every other phase is taken as a live
        // update of an event.
        switch (state.phase)
        {
            case PersonalHazardPhase.Clear:
                Clear();
                break;
            case PersonalHazardPhase.End:
                EndEvent(state);
                break;
            case PersonalHazardPhase.Bounce:
                PlayBounce(state);
                break;
            case PersonalHazardPhase.Hit:
                PlayHit(state);
                break;
            default:
                UpsertEvent(state);
                break;
        }
    }

    // ---- per frame ----

    public void Tick(float now)
    {
        // Events run before shots, so a trail piece dropped this frame is drawn in the same tick
        // at age 0.
        TickEvents(now);
        TickShots(now);
        TickFlash(now);
        TickStacks(now);
    }

    /// <summary>
    /// Only stored here; TickStacks draws them on the next tick.
    /// </summary>
    public void SetStatus(int iceStacks, int poisonStacks, int bloodStacks)
    {
        ice = iceStacks;
        poison = poisonStacks;
        blood = bloodStacks;
    }

    public void Clear()
    {
        // Shots are retired from the back so removing one doesn't shift the ones still to visit;
        // the flash is set to 0 only if one was running. The cached stack piece and flash keys are
        // kept.
        foreach (HazardEvent ev in events.Values) ReleaseCanvas(ev.Canvas);
        events.Clear();
        for (int i = shots.Count - 1; i >= 0; i--) RetireShot(i);
        ReleaseStackCanvas();
        ice = poison = blood = 0;
        if (flashing) VfxBody.Flash(VfxTarget.Get(owner), 0f);
        flashing = false;
    }

    public int Ice => ice;
    public int Poison => poison;
    public int Blood => blood;
    public int EventCount => events.Count;

    /// <summary>
    /// Stays true for one more tick after the stacks reach zero while stackCanvas exists, so
    /// TickStacks gets the chance to release it.
    /// </summary>
    public bool HasWork => events.Count > 0 || shots.Count > 0 || flashing
        || HasStacks || stackCanvas != null;

    bool HasStacks => ice > 0 || poison > 0 || blood > 0;

    // ============ server state ==================================================

    void UpsertEvent(PersonalHazardView state)
    {
        float now = Time.time;
        // For a known id the last drawn points become the new blend start, so motion slides on
        // from where it was shown rather than jumping; Received restarts the blend timer.
        if (events.TryGetValue(state.id, out HazardEvent existing))
        {
            existing.Previous = existing.Rendered;
            existing.PreviousEnd = existing.RenderedEnd;
            existing.State = state;
            existing.Received = now;
            return;
        }
        // A fifth new id is ignored, not queued; a later update with the same id can still get in
        // once a slot frees.
        if (events.Count >= 4) return;

        VfxHazardArt art = VfxHazardArt.For(state.kind);
        // Nothing is stored for a kind without art, so each later update of that id looks it up
        // and warns again.
        if (art == null)
        {
            Debug.LogWarning($"[WARNING][{nameof(VfxHazards)}][{nameof(UpsertEvent)}] no effect for hazard kind {state.kind}");
            return;
        }
        // Previous and Rendered both start at the first position, so the first frames have nothing
        // to blend.
        existing = new HazardEvent
        {
            State = state,
            Received = now,
            Art = art,
            Canvas = NewCanvas(),
            Row = VfxHazardArt.RowOf(state.element),
            Previous = state.position,
            Rendered = state.position,
            PreviousEnd = state.destination,
            RenderedEnd = state.destination,
            LastShotPosition = state.position,
        };
        events.Add(state.id, existing);
    }

    void TickEvents(float now)
    {
        expired.Clear();
        foreach (KeyValuePair<int, HazardEvent> pair in events)
        {
            HazardEvent ev = pair.Value;
            // Age is the server's age at receipt plus local time since then; e.g. warning 1 s,
            // duration 2 s, received at age 0.2 expires 3.3 s after receipt.
            float since = now - ev.Received;
            float age = ev.State.age + since;
            if (age > ev.State.warning + ev.State.duration + EXPIRE_GRACE_SECONDS)
            {
                expired.Add(pair.Key);
                continue;
            }
            DrawEvent(ev, age, since);
        }
        for (int i = 0; i < expired.Count; i++)
        {
            ReleaseCanvas(events[expired[i]].Canvas);
            events.Remove(expired[i]);
        }
    }

    void DrawEvent(HazardEvent ev, float age, float since)
    {
        PersonalHazardView s = ev.State;
        // Blend goes from 0 to 1 over the first 0.1 s after each update; since = 0.05 gives 0.5,
        // halfway from the previous drawn point to the new one.
        float blend = Mathf.Clamp01(since / 0.1f);
        // Only moving kinds slide; others snap to the server position. The far end slides only for
        // linked chasers.
        ev.Rendered = PersonalElementRules.IsMoving(s.kind)
            ? Vector2.Lerp(ev.Previous, s.position, blend) : s.position;
        ev.RenderedEnd = PersonalElementRules.IsLinkedChaser(s.kind)
            ? Vector2.Lerp(ev.PreviousEnd, s.destination, blend) : s.destination;

        ev.Canvas.Begin();
        switch (s.kind)
        {
            case PersonalHazardKind.Chaser:
            case PersonalHazardKind.StormChaser:
                DrawChaser(ev, age);
                break;
            case PersonalHazardKind.LinkedChasers:
            case PersonalHazardKind.TriangleChasers:
                DrawLinked(ev, age);
                break;
            case PersonalHazardKind.Bolt:
            case PersonalHazardKind.Ricochet:
            case PersonalHazardKind.HomingBolt:
                DrawShot(ev, age);
                break;
            case PersonalHazardKind.IceLine:
                DrawWarningBand(ev, age);
                break;
            case PersonalHazardKind.PoisonCone:
                DrawWarningCone(ev, age);
                break;
            case PersonalHazardKind.SoulTether:
                DrawTether(ev, age);
                break;
            case PersonalHazardKind.Lava:
                DrawLava(ev, age);
                break;
            // Kinds not named here show only their ground warning; their strike is played by
            // PlayHit.
            default:
                DrawWarningCircle(ev, age);
                break;
        }
        ev.Canvas.End();
    }

    // ---------------- individual hazards -------------------------------------

    // A chaser / storm chaser: warning circle, then the core with its own frames.
    void DrawChaser(HazardEvent ev, float age)
    {
        PersonalHazardView s = ev.State;
        // The warning is drawn at the server position and the core at the smoothed one.
        bool warning = age < s.warning;
        if (warning)
            Put(ev.Canvas, ev.Art.Warn, Request(ev.Row, Loop, age, s.position, Ground));
        VfxHazardPiece.Request body = Request(ev.Row, Loop, age, ev.Rendered, Above);
        body.Pose.Alpha = warning ? WARN_ALPHA : 1f;
        Put(ev.Canvas, ev.Art.Core, body);
    }

    // Two chasers with a chord between them, or three cores with their
    // edges and the safe marker at the centre.
    void DrawLinked(HazardEvent ev, float age)
    {
        PersonalHazardView s = ev.State;
        Vector2 first = ev.Rendered;
        Vector2 second = ev.RenderedEnd;
        // The smoothed endpoints are written into s so ChaserPoint and ChaserCenter place the
        // nodes from what is drawn.
        s.position = first;
        s.destination = second;
        bool warning = age < s.warning;
        int count = PersonalElementRules.ChaserNodes(s.kind);
        for (int i = 0; i < count; i++)
        {
            VfxHazardPiece.Request body =
                Request(ev.Row, Loop, age, PersonalElementRules.ChaserPoint(s, i), Above);
            body.Pose.Alpha = warning ? WARN_ALPHA : 1f;
            Put(ev.Canvas, ev.Art.Core, body);
        }
        // Three nodes give edges 0→1, 1→2 and 2→0 closing the triangle; otherwise one edge joins
        // node 0 and node 1.
        int edges = count == 3 ? 3 : 1;
        for (int i = 0; i < edges; i++)
        {
            Vector2 from = PersonalElementRules.ChaserPoint(s, i);
            Vector2 to = PersonalElementRules.ChaserPoint(s, (i + 1) % count);
            Tile(ev, warning ? ev.Art.Warn : ev.Art.Beam, from, to, age);
        }
        // The safe marker is drawn only for three nodes and only if the art has one.
        if (count != 3 || ev.Art.Safe == null) return;
        Vector2 center = PersonalElementRules.ChaserCenter(s);
        Vector2 away = PersonalElementRules.ChaserPoint(s, 2) - center;
        VfxHazardPiece.Request request = Request(ev.Row, Loop, age, center, Ground);
        request.Pose.Rotation = Mathf.Atan2(away.y, away.x) * Mathf.Rad2Deg - 90f;
        Put(ev.Canvas, ev.Art.Safe, request);
    }

    // Tile a line's piece along the path, cells above the owner's feet behind it.
    void Tile(HazardEvent ev, VfxHazardPiece piece, Vector2 from, Vector2 to, float age)
    {
        // Cells are laid one cell width apart (width px × 0.02); e.g. length 1.0 with 20 px cells
        // gives step 0.4, three tiles at 0, 0.4 and 0.8, the last scaled to (1.0 − 0.8) / 0.4 =
        // 0.5 in x.
        Vector2 along = to - from;
        float length = along.magnitude;
        // A missing piece or a line under 0.001 units draws nothing, which also keeps the division
        // below away from zero.
        if (piece == null || length < 0.001f) return;
        float step = piece.Piece.CellW * UNITS_PER_PX;
        Vector2 direction = along / length;
        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        float ownerY = VfxTarget.Get(owner).Feet.y;
        int tiles = Mathf.Min(MAX_TILES, Mathf.CeilToInt(length / step));
        for (int i = 0; i < tiles; i++)
        {
            float distance = i * step;
            Vector2 at = from + direction * distance;
            // Cells higher than the owner's feet go on the back layer and lower ones in front.
            VfxHazardCanvas.Layer layer = at.y > ownerY
                ? VfxHazardCanvas.Layer.Back : VfxHazardCanvas.Layer.Front;
            VfxHazardPiece.Request request = Request(ev.Row, Loop, age, at, layer);
            request.Pose.Rotation = angle;
            request.Pose.Scale = new Vector2(Mathf.Min(1f, (length - distance) / step), 1f);
            Put(ev.Canvas, piece, request);
        }
    }

    // A shot: dotted line and target while charging, then a body, shadow
    // and the bolt's own trail.
    void DrawShot(HazardEvent ev, float age)
    {
        PersonalHazardView s = ev.State;
        VfxHazardArt art = ev.Art;
        // While charging: dots from origin to destination, a target stretched over the warning at
        // the destination, and a charge raised to body height at the origin.
        if (age < s.warning)
        {
            DrawDots(ev, age, s.position, s.destination);
            Put(ev.Canvas, art.Target, Stretched(Request(ev.Row, Stretch, age, s.destination, Ground), s.warning));
            Put(ev.Canvas, art.Charge, Stretched(Request(ev.Row, Stretch, age, s.position + Vector2.up * SHOT_HEIGHT, Above), s.warning));
            return;
        }
        Vector2 now = ev.Rendered;
        VfxHazardPiece.Request body =
            Request(ev.Row, Loop, age, now + Vector2.up * SHOT_HEIGHT, Above);
        // Only a plain Bolt is turned to its heading; Ricochet and HomingBolt bodies are drawn
        // unrotated.
        if (s.kind == PersonalHazardKind.Bolt)
            body.Pose.Rotation = ShotAngle(ev);
        Put(ev.Canvas, art.Shot, body);
        // Drawn at age 0 in Once mode every frame, so the shadow holds one frame under the body.
        Put(ev.Canvas, art.Shadow, Request(ev.Row, VfxHazardPiece.Mode.Once, 0f, now, Ground));
        if (s.kind == PersonalHazardKind.HomingBolt) DropTrail(ev, now);
    }

    float ShotAngle(HazardEvent ev)
    {
        Vector2 step = ev.Rendered - ev.Previous;
        // When the smoothed point has barely moved (squared step under 1e-5), the aim from
        // position to destination gives the heading.
        if (step.sqrMagnitude < 0.00001f)
            step = ev.State.destination - ev.State.position;
        return Mathf.Atan2(step.y, step.x) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Drops at most one trail piece per trail frame length (Ms 50 gives one per 0.05 s). Each
    /// piece goes where the shot was at the previous drop, so the trail runs one drop behind; the
    /// first drop lands at the spawn point since NextDropAt starts at 0.
    /// </summary>
    void DropTrail(HazardEvent ev, Vector2 p)
    {
        float now = Time.time;
        if (now < ev.NextDropAt || ev.Art.Trail == null) return;
        ev.NextDropAt = now + ev.Art.Trail.Piece.Ms / 1000f;
        NewShot(ev.Art.Trail,
            Request(ev.Row, VfxHazardPiece.Mode.Once, 0f, ev.LastShotPosition, Above));
        ev.LastShotPosition = p;
    }

    void DrawDots(HazardEvent ev, float age, Vector2 from, Vector2 to)
    {
        Vector2 along = to - from;
        float length = along.magnitude;
        // A missing dot piece or a line shorter than one spacing draws no dots.
        if (ev.Art.WarnDot == null || length < DOT_SPACING) return;
        Vector2 direction = along / length;
        // Dots sit every 0.08 units up to 64, so past 5.12 units only the first part of the line
        // is dotted.
        int dots = Mathf.Min(MAX_DOTS, (int)(length / DOT_SPACING));
        int frame = (int)(age * 1000f / Mathf.Max(1, ev.Art.WarnDot.Piece.Ms));
        for (int i = 0; i < dots; i++)
        {
            VfxHazardPiece.Request request = Request(ev.Row, VfxHazardPiece.Mode.Once, 0f,
                from + direction * (i * DOT_SPACING), Ground);
            // Dot i is bright when (i + frame) is a multiple of 4; at frame 1 that is dots 3, 7,
            // 11, at frame 2 dots 2, 6, 10, so bright dots step one place toward from each frame.
            request.StartFrame = (i + frame) % DOT_BRIGHT_EVERY == 0 ? 0 : 1;
            request.FrameCount = 1;
            Put(ev.Canvas, ev.Art.WarnDot, request);
        }
    }

    // Other hazards warn with their shape on the ground until they strike.
    void DrawWarningCircle(HazardEvent ev, float age)
    {
        PersonalHazardView s = ev.State;
        // Nothing is drawn once the warning is over; the strike comes from PlayHit.
        if (age >= s.warning) return;
        Put(ev.Canvas, ev.Art.Warn, Stretched(Request(ev.Row, Stretch, age, s.position, Ground), s.warning));
    }

    // Ice line: a band stretched along the line.
    void DrawWarningBand(HazardEvent ev, float age)
    {
        PersonalHazardView s = ev.State;
        if (age >= s.warning) return;
        Vector2 along = s.destination - s.position;
        // Centred on the line's midpoint, turned along it, with its x scale proportional to the
        // line's length.
        VfxHazardPiece.Request request = Stretched(Request(ev.Row, Stretch, age, (s.position + s.destination) * 0.5f, Ground), s.warning);
        request.Pose.Scale = new Vector2(along.magnitude / 2.4f, 1f);
        request.Pose.Rotation = Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg;
        Put(ev.Canvas, ev.Art.Warn, request);
    }

    /// <summary>
    /// Anchored at the origin and turned toward the destination; its size does not follow the
    /// radius.
    /// </summary>
    void DrawWarningCone(HazardEvent ev, float age)
    {
        PersonalHazardView s = ev.State;
        if (age >= s.warning) return;
        Vector2 along = s.destination - s.position;
        VfxHazardPiece.Request request = Stretched(Request(ev.Row, Stretch, age, s.position, Ground), s.warning);
        request.Pose.Rotation = Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg;
        Put(ev.Canvas, ev.Art.Warn, request);
    }

    // Soul tether: a circle at the focus, then a beam to the chest.
    void DrawTether(HazardEvent ev, float age)
    {
        PersonalHazardView s = ev.State;
        bool warning = age < s.warning;
        if (warning)
            Put(ev.Canvas, ev.Art.Warn, Request(ev.Row, Loop, age, s.position, Ground));
        VfxHazardPiece.Request core = Request(ev.Row, Loop, age, s.position, Above);
        core.Pose.Alpha = warning ? WARN_ALPHA : 1f;
        Put(ev.Canvas, ev.Art.Core, core);
        if (warning) return;
        Vector2 chest = VfxTarget.Get(owner).Chest;
        // After the warning, the beam is retiled every frame from lantern height over the focus to
        // the owner's chest, so it follows the owner.
        Tile(ev, ev.Art.Beam, s.position + Vector2.up * LANTERN_BEAM_HEIGHT, chest, age);
    }

    // A standing lava pool: its rising frames while warning, then a loop
    // over its held frames.
    void DrawLava(HazardEvent ev, float age)
    {
        // Uses row 0 whatever the element. During the warning frames 0 to HoldFrom − 1 stretch
        // over it; after it, frames HoldFrom to HoldTo loop with age counted from the strike; e.g.
        // HoldFrom 6, HoldTo 9 loops four frames 6–9.
        PersonalHazardView s = ev.State;
        VfxHazardPiece pool = ev.Art.Pool;
        if (pool == null) return;
        VfxHazardPiece.Request request;
        if (age < s.warning)
        {
            request = Stretched(Request(0, Stretch, age, s.position, Ground), s.warning);
            request.FrameCount = ev.Art.Def.HoldFrom;
        }
        else
        {
            request = Request(0, Loop, age - s.warning, s.position, Ground);
            request.StartFrame = ev.Art.Def.HoldFrom;
            request.FrameCount = ev.Art.Def.HoldTo - ev.Art.Def.HoldFrom + 1;
        }
        Put(ev.Canvas, pool, request);
    }

    // ============ state-only one-shots ==========================================

    // An impact report: play the struck tile's effect exactly on time.
    void PlayHit(PersonalHazardView s)
    {
        VfxHazardArt art = VfxHazardArt.For(s.kind);
        if (art == null) return;
        int row = VfxHazardArt.RowOf(s.element);
        // Hit tests use the owner's transform position.
        Vector2 me = owner.position;

        switch (s.kind)
        {
            // A player hit: struck on the body, and the owner's body reacts.
            case PersonalHazardKind.Chaser:
            case PersonalHazardKind.SoulTether:
            case PersonalHazardKind.LinkedChasers:
            case PersonalHazardKind.TriangleChasers:
                HitOnOwner(art, row, new Vector2(0f, CHEST_UNITS), false);
                break;
            case PersonalHazardKind.StormChaser:
                // Played at the feet and mirrored when the storm chaser sits to the owner's right.
                HitOnOwner(art, row, Vector2.zero, s.position.x > me.x);
                break;
            // A bolt arrives aimed: it lands and is gone.
            case PersonalHazardKind.Bolt:
            case PersonalHazardKind.Ricochet:
            case PersonalHazardKind.HomingBolt:
                HitOnOwner(art, row, Vector2.zero, false);
                break;
            // A line: the Ice tile's spikes, and a hit if the owner is on it.
            case PersonalHazardKind.IceLine:
                PlaySpikes(art, s, row);
                // Spikes play regardless; the owner is hit only within radius + 0.08 of the
                // segment.
                if (PersonalElementRules.SegmentDistance(me, s.position, s.destination) <= s.radius + LINE_HIT_REACH)
                    HitOnOwner(art, row, Vector2.zero, false);
                break;
            case PersonalHazardKind.PoisonCone:
                PlayPuffs(art, s, row);
                if (PersonalElementRules.InCone(me, s.position, s.destination, s.radius))
                    HitOnOwner(art, row, Vector2.zero, false);
                break;
            case PersonalHazardKind.Lava:
                // Lava has no impact here; its tail plays from EndEvent.
                break;
            default:
                // The strike plays on the ground at the hazard; the owner is hit only within
                // radius of its centre.
                NewShot(art.Strike, Request(row, VfxHazardPiece.Mode.Once, 0f, s.position, Ground));
                if (Vector2.Distance(me, s.position) <= s.radius)
                    HitOnOwner(art, row, Vector2.zero, false);
                break;
        }
    }

    void EndEvent(PersonalHazardView s)
    {
        // An id not held (expired, never admitted, or dropped for missing art) is ignored.
        if (!events.TryGetValue(s.id, out HazardEvent ev)) return;
        VfxHazardArt art = ev.Art;
        if (s.kind == PersonalHazardKind.Lava)
            PlayLavaEnd(ev);
        else if (art.End != null)
            PlayEnds(ev);
        // The canvas is released and the event removed whichever ending was played.
        ReleaseCanvas(ev.Canvas);
        events.Remove(s.id);
    }

    // A point effect where a shot bounced.
    void PlayBounce(PersonalHazardView s)
    {
        VfxHazardArt art = VfxHazardArt.For(s.kind);
        if (art == null) return;
        // Raised to SHOT_HEIGHT, matching where the shot body is drawn.
        Vector2 at = s.position + Vector2.up * SHOT_HEIGHT;
        NewShot(art.Bounce, Request(VfxHazardArt.RowOf(s.element),
            VfxHazardPiece.Mode.Once, 0f, at, Above));
    }

    // The strike that lands on the owner: an impact on the body and a short
    // colour flash.
    void HitOnOwner(VfxHazardArt art, int row, Vector2 offset, bool flipX)
    {
        // Placed at the owner's position, but FollowOwner makes TickShots move it to feet + offset
        // each frame so it stays on a moving owner. The flash starts even when the shot cap leaves
        // no impact.
        VfxHazardPiece.Request request = Request(row, VfxHazardPiece.Mode.Once, 0f, owner.position, Above);
        if (flipX) request.Pose.Scale = new Vector2(-1f, 1f);
        Shot impact = NewShot(art.Hit, request);
        if (impact != null)
        {
            impact.FollowOwner = true;
            impact.Offset = offset;
        }
        StartFlash(art.Def);
    }

    // Chaser endings: the element's end effect where each core was last drawn.
    void PlayEnds(HazardEvent ev)
    {
        // Same substitution as DrawLinked, so endings appear exactly where the cores were last
        // drawn.
        PersonalHazardView s = ev.State;
        s.position = ev.Rendered;
        s.destination = ev.RenderedEnd;
        int count = PersonalElementRules.IsLinkedChaser(s.kind)
            ? PersonalElementRules.ChaserNodes(s.kind) : 1;
        for (int i = 0; i < count; i++)
        {
            Vector2 at = count == 1
                ? ev.Rendered : PersonalElementRules.ChaserPoint(s, i);
            NewShot(ev.Art.End,
                Request(ev.Row, VfxHazardPiece.Mode.Once, 0f, at, Above));
        }
    }

    // Lava's tail plays beyond the pool's drawn frames.
    void PlayLavaEnd(HazardEvent ev)
    {
        if (ev.Art.Pool == null) return;
        VfxHazardPiece.Request request =
            Request(0, VfxHazardPiece.Mode.Once, 0f, ev.State.position, Ground);
        request.StartFrame = ev.Art.Def.HoldTo + 1;
        request.FrameCount = ev.Art.Pool.Frames - request.StartFrame;
        NewShot(ev.Art.Pool, request);
    }

    // ---- Ice line: 13 spikes along the line, 4 per start -------

    void PlaySpikes(VfxHazardArt art, PersonalHazardView s, int row)
    {
        if (art.Spike == null) return;
        Vector2 along = s.destination - s.position;
        // A zero-length line falls back to pointing right, and with zero spacing all 13 spikes sit
        // at the origin, alternating sides.
        Vector2 direction = along.sqrMagnitude > 0f ? along.normalized : Vector2.right;
        Vector2 side = Vector2.Perpendicular(direction) * SPIKE_SIDE_OFFSET;
        // Even over the line.
        float spacing = along.magnitude / (SPIKE_COUNT - 1);
        float ownerY = VfxTarget.Get(owner).Feet.y;
        for (int i = 0; i < SPIKE_COUNT; i++)
        {
            Vector2 at = s.position + direction * (i * spacing)
                + (i % 2 == 0 ? side : -side);
            VfxHazardCanvas.Layer layer = at.y > ownerY
                ? VfxHazardCanvas.Layer.Back : VfxHazardCanvas.Layer.Front;
            Shot spike = NewShot(art.Spike, Request(row, VfxHazardPiece.Mode.Once, 0f, at, layer));
            // Spikes 0–3 start at once, 4–7 one spike frame later, 8–11 two frames and spike 12
            // three; at 60 ms that is 0, 0.06, 0.12, 0.18 s.
            if (spike != null)
                spike.Delay = (i / SPIKES_PER_START) * art.Spike.Piece.Ms / 1000f;
        }
    }

    // ---- Poison cloud: 24 puffs filling the cone, inner ones first -------

    void PlayPuffs(VfxHazardArt art, PersonalHazardView s, int row)
    {
        if (art.Puff == null) return;
        Vector2 along = s.destination - s.position;
        float baseAngle = Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg;
        float ownerY = VfxTarget.Get(owner).Feet.y;
        for (int i = 0; i < PUFF_COUNT; i++)
        {
            // Each puff gets a random distance from 0.1 to the radius and a random angle within
            // the cone. E.g. radius 1.5, distance 1.2: scale 0.5 + 0.7 × 0.8 = 1.06 and delay
            // floor(1.2 / 0.52) = 2 frames.
            float distance = Random.Range(0.1f, s.radius);
            float angle = (baseAngle + Random.Range(-CONE_HALF_ANGLE, CONE_HALF_ANGLE)) * Mathf.Deg2Rad;
            Vector2 at = s.position + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
            VfxHazardCanvas.Layer layer = at.y > ownerY
                ? VfxHazardCanvas.Layer.Back : VfxHazardCanvas.Layer.Front;
            VfxHazardPiece.Request request = Request(row, VfxHazardPiece.Mode.Once, 0f, at, layer);
            float scale = Mathf.Lerp(PUFF_MIN_SCALE, PUFF_MAX_SCALE, distance / s.radius);
            request.Pose.Scale = new Vector2(scale, scale);
            Shot puff = NewShot(art.Puff, request);
            if (puff != null)
                puff.Delay = Mathf.Floor(distance / PUFF_FRAME_DISTANCE)
                    * art.Puff.Piece.Ms / 1000f;
        }
    }

    // ---------------- one-shot effects ---------------------------------------

    // Each pending effect waits out its delay, plays once, and is retired
    // when its piece has no more frames.
    void TickShots(float now)
    {
        // Walks backward so RetireShot can remove the current entry without skipping the next. A
        // shot still inside its delay has negative age and draws nothing.
        for (int i = shots.Count - 1; i >= 0; i--)
        {
            Shot shot = shots[i];
            float age = now - shot.Start - shot.Delay;
            if (age < 0f) continue;
            VfxHazardPiece.Request request = shot.Request;
            request.Age = age;
            if (shot.FollowOwner)
            {
                Vector2 feet = VfxTarget.Get(owner).Feet;
                request.Pose.Position = feet + shot.Offset;
            }
            shot.Canvas.Begin();
            // The shot is retired on the first frame Draw returns false.
            bool alive = shot.Piece.Draw(shot.Canvas, request);
            shot.Canvas.End();
            if (!alive) RetireShot(i);
        }
    }

    // ---------------- status stacks ------------------------------------------

    // Every active status draws its 1/2/3-stack glyph over the owner's feet.
    void TickStacks(float now)
    {
        // With no stacks the canvas goes back to the pool. A missing stack piece draws nothing,
        // and the lookup is tried again every tick.
        if (!HasStacks)
        {
            ReleaseStackCanvas();
            return;
        }
        if (stackPiece == null)
            stackPiece = VfxHazardPiece.Find(VfxTable.Find("hz_stacks"), "stack");
        if (stackPiece == null) return;
        if (stackCanvas == null) stackCanvas = NewCanvas();

        stackCanvas.Begin();
        Vector2 feet = VfxTarget.Get(owner).Feet;
        DrawStack(0, ice, feet, now);
        DrawStack(1, poison, feet, now);
        DrawStack(2, blood, feet, now);
        stackCanvas.End();
    }

    void ReleaseStackCanvas()
    {
        ReleaseCanvas(stackCanvas);
        stackCanvas = null;
    }

    void DrawStack(int element, int stacks, Vector2 feet, float now)
    {
        if (stacks <= 0) return;
        // Rows run three per element in the order ice, poison, blood, with stacks capped at 3;
        // poison 5 gives row 1 × 3 + 3 − 1 = 5. Loop age is now, so the glyphs animate on the
        // shared clock.
        VfxHazardPiece.Request request = Request(element * 3 + Mathf.Min(stacks, 3) - 1,
            VfxHazardPiece.Mode.Loop, now, feet, VfxHazardCanvas.Layer.Front);
        stackPiece.Draw(stackCanvas, request);
    }

    // ---------------- body flash ---------------------------------------------

    void StartFlash(VfxDef def)
    {
        // Art without flash keys leaves any running flash alone; otherwise a new hit restarts the
        // flash.
        if (def == null || def.BodyFlash == null || def.BodyFlash.Length == 0) return;
        flashKeys = def.BodyFlash;
        flashFirst = int.MaxValue;
        int last = int.MinValue;
        for (int i = 0; i < flashKeys.Length; i++)
        {
            flashFirst = Mathf.Min(flashFirst, flashKeys[i].Frame);
            last = Mathf.Max(last, flashKeys[i].Frame);
        }
        // Covers the lowest to highest key frame plus one extra; keys at 2, 4 and 5 give 5 frames,
        // 2 to 6.
        flashFrames = last - flashFirst + 2;
        flashMs = def.Ms;
        flashStart = Time.time;
        flashing = true;
    }

    void TickFlash(float now)
    {
        if (!flashing) return;
        // Frame index from elapsed time over frame length, with Ms held to at least 1 ms. Past the
        // window the body is set to 0 and the flash stops.
        int frame = (int)((now - flashStart) * 1000f / Mathf.Max(1, flashMs));
        if (frame >= flashFrames)
        {
            VfxBody.Flash(VfxTarget.Get(owner), 0f);
            flashing = false;
            return;
        }
        VfxBody.Flash(VfxTarget.Get(owner), VfxDef.ValueAt(flashKeys, flashFirst + frame, 0f));
    }

    // ---------------- bookkeeping --------------------------------------------

    Shot NewShot(VfxHazardPiece piece, in VfxHazardPiece.Request request)
    {
        // Returns null for a missing piece or when 96 shots are live; callers check for null
        // before setting delays or following.
        if (piece == null || shots.Count >= MAX_SHOTS) return null;
        Shot shot = shotPool.Count > 0 ? shotPool.Pop() : new Shot();
        shot.Piece = piece;
        shot.Request = request;
        // Forced to Once whatever the caller asked, so every shot ends. The fields below are reset
        // because pooled shots keep their old values.
        shot.Request.Clock = VfxHazardPiece.Mode.Once;
        shot.Canvas = NewCanvas();
        shot.Start = Time.time;
        shot.Delay = 0f;
        shot.FollowOwner = false;
        shot.Offset = Vector2.zero;
        shots.Add(shot);
        return shot;
    }

    void RetireShot(int index)
    {
        Shot shot = shots[index];
        // The canvas goes back to its pool before the shot record goes back to its own.
        ReleaseCanvas(shot.Canvas);
        shot.Canvas = null;
        shots.RemoveAt(index);
        shotPool.Push(shot);
    }

    VfxHazardCanvas NewCanvas()
    {
        return canvasPool.Count > 0 ? canvasPool.Pop() : new VfxHazardCanvas(slots);
    }

    void ReleaseCanvas(VfxHazardCanvas canvas)
    {
        // Null is accepted so callers can pass a canvas that was never made.
        if (canvas == null) return;
        canvas.Release();
        canvasPool.Push(canvas);
    }

    // ---------------- shared bits --------------------------------------------

    static VfxHazardPiece.Request Request(int row, VfxHazardPiece.Mode mode, float age,
        Vector2 position, VfxHazardCanvas.Layer single)
    {
        return new VfxHazardPiece.Request
        {
            Row = row,
            Clock = mode,
            Age = age,
            SingleLayer = single,
            Pose = new VfxHazardCanvas.Pose { Position = position, Alpha = 1f },
        };
    }

    static void Put(VfxHazardCanvas canvas, VfxHazardPiece piece, in VfxHazardPiece.Request request)
    {
        // Art pieces may be missing; a null piece simply draws nothing.
        if (piece != null) piece.Draw(canvas, request);
    }

    /// <summary>
    /// A class, so changes made through ev in the tick loops stay on the stored entry. Previous and
    /// Rendered feed the 0.1 s smoothing; LastShotPosition and NextDropAt pace the homing trail.
    /// </summary>
    sealed class HazardEvent
    {
        public PersonalHazardView State;
        public float Received;
        public VfxHazardArt Art;
        public VfxHazardCanvas Canvas;
        public int Row;
        public Vector2 Rendered;
        public Vector2 RenderedEnd;
        public Vector2 Previous;
        public Vector2 PreviousEnd;
        public Vector2 LastShotPosition;
        public float NextDropAt;
    }

    /// <summary>
    /// A pending one-shot effect: it starts at Start + Delay and, when FollowOwner is set, sits at
    /// the owner's feet plus Offset.
    /// </summary>
    sealed class Shot
    {
        public VfxHazardPiece Piece;
        public VfxHazardPiece.Request Request;
        public VfxHazardCanvas Canvas;
        public float Start;
        public float Delay;
        public bool FollowOwner;
        public Vector2 Offset;
    }
}
