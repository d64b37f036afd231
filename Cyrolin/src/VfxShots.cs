/*
 * Turns auto attacks, monster attacks and skills into tracked projectiles. Each launch rents a
 * pooled Shot and starts a flight through VfxPlayer, unless the launch is deferred to a town
 * volley time or a monster release frame. The shot lands through its Arrive callback, a scheduled
 * LandAt, or Tick's watchdog, and the callback carries the shot's generation so a stale arrival is
 * ignored. Number jobs accepted by TryHold wait on the shot until it lands, retires or is flushed
 * early. Skill shots need both landing and Attach before their impact plays, in either order.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

// Every launch becomes a Shot: the skill's flight, its landing timed to the
// actual projectile arrival, the combat numbers held for it released when it
// lands, and every shot owns its cleanup -- a flight that never lands is
// forced down at a 6 s watchdog. Shots pool; at the 96-shot cap a shot that
// does not involve the local character is retired to make room for one that
// does, and otherwise the new one is skipped.
public sealed class VfxShots
{
    const int CAP = 96;
    const int MAX_HELD = 4;
    const float AIR_TIMEOUT_SECONDS = 6f;
    const float LATE_IMPACT_SECONDS = 0.5f;
    /// <summary>
    /// Converts the sprite-pixel bolt offsets from PlayerSkinFrames into world units in
    /// PlayerShotStart.
    /// </summary>
    const float SPRITE_PX = 0.02f;
    const float BOW_OFFSET_PX = 9f;
    const float KNEEL_DROP_PX = 4f;
    const float WALK_SPEED = 6f;
    const float SLOW_SPEED = 4f;
    /// <summary>
    /// Lower bound on the shortened fast-mode travel time computed in LaunchAutoFlight.
    /// </summary>
    const float MIN_FAST_FLIGHT_SECONDS = 0.2f;
    /// <summary>
    /// Multiplies a def's projectile speed into flight speed in units per second; a def speed of
    /// 0.2 gives 0.2 × 20 = 4, the same as SLOW_SPEED.
    /// </summary>
    const float PX_PER_MS_TO_UNITS_PER_S = 20f;

    /// <summary>
    /// Flags can combine: LaunchMonster sets Fast and then may add Waiting. Tick's late flush
    /// measured from FlightAt runs only for shots whose timing is exactly Normal.
    /// </summary>
    [Flags]
    enum ShotTiming : byte
    {
        Normal = 0,
        Waiting = 1 << 0,
        Fast = 1 << 1,
        TimedFlight = 1 << 2
    }

    /// <summary>
    /// A pooled record that is reused across launches. Generation grows on each rental, so tokens
    /// and handles from an earlier use can be told apart from the current one.
    /// </summary>
    sealed class Shot
    {
        public int Generation;
        public VfxHandle Flight;
        public int BornFrame;
        /// <summary>
        /// Zero when the shooter has no NetworkIdentity; passed to NumberBelongsToShot to match
        /// number jobs to their attacker.
        /// </summary>
        public uint FromNetId;
        /// <summary>
        /// Landed is set once by Land. Confirmed means the outcome is known. Auto shots land and
        /// retire without waiting for Attach.
        /// </summary>
        public bool Landed, Confirmed, Auto;
        public GameObject From, To;
        public int SkillId;
        public int ProjectileId;
        public string ImpactId;
        public VfxDef TownMuzzle;
        public EnemyAnimator TownBody;
        public bool FlashTownCrown;
        /// <summary>
        /// Time at which a deferred town volley starts flying; zero means no launch is pending.
        /// </summary>
        public float LaunchAt;
        public byte Outcome;
        public VfxSkillEntry Entry;
        public MonsterAttackFx MonsterFx;
        public EnemyAnimator MonsterBody;
        public int MonsterFacing, MonsterClip;
        public ShotTiming Timing;
        public int ImpactRow;
        /// <summary>
        /// Scheduled landing time for monster attacks that have no projectile part; zero means
        /// unscheduled.
        /// </summary>
        public float LandAt;
        /// <summary>
        /// Born is the rental time and drives the watchdog and the fast flush; FlightAt is when
        /// flight began and drives the Normal flush.
        /// </summary>
        public float Born, FlightAt;
        /// <summary>
        /// Built once per Shot instance in Rent and reused on every rental, so flights report
        /// arrival with a generation token instead of a fresh closure.
        /// </summary>
        public Action<int> Arrive;
        /// <summary>
        /// Filled by VfxSheetImpacts.Load for player shots; released on a miss, on non-sheet
        /// impacts and in Retire.
        /// </summary>
        public readonly VfxSheet Sheet = new();
        public readonly List<VfxNumberJob> Held = new(MAX_HELD);
        public float LandedAt;
        public Vector3 Start; // shot origin: landing FX face it
    }

    readonly List<Shot> active = new(CAP);
    readonly Stack<Shot> free = new(CAP);
    readonly VfxSheetImpacts sheets = new();
    readonly MonsterAttackFxPlayer monsterFx = new();

    /// <summary>
    /// Predicate for OldestOther during eviction: a shot counts as local if either end is the local
    /// character.
    /// </summary>
    static readonly Func<Shot, bool> InvolvesLocal =
        shot => VfxHits.IsLocal(shot.From) || VfxHits.IsLocal(shot.To);

    /// <summary>
    /// The outcome arrives with the launch, so the shot is confirmed at once. A shooter with a town
    /// totem, both fx ids and a muzzle def that has a projectile defers its flight to the volley
    /// time; Tick then calls LaunchAutoFlight.
    /// </summary>
    public void LaunchAuto(GameObject from, GameObject to, int projectileId, byte outcome)
    {
        Shot shot = Rent(from, to);
        if (shot == null) return;
        shot.Auto = true;
        shot.Confirmed = true;
        shot.ProjectileId = projectileId;
        shot.Outcome = outcome;
        string town = TownTotemFx.ShooterTown(from);
        string muzzleId = TownTotemFx.Id(town, "muzzle");
        string impactId = TownTotemFx.Id(town, "impact");
        if (muzzleId != null && impactId != null && from.TryGetComponent(out EnemyAnimator body)
            && VfxPlayer.Instance.TryGetDef(muzzleId, out VfxDef def) && def.Projectile != null)
        {
            shot.TownMuzzle = def;
            shot.TownBody = body;
            shot.ImpactId = impactId;
            // Tick launches once now reaches this time. FlashTownCrown decides whether
            // LaunchAutoFlight plays the muzzle at the crown.
            shot.LaunchAt = body.BeginTownVolley(Time.time, out shot.FlashTownCrown);
            return;
        }
        LaunchAutoFlight(shot);
    }

    /// <summary>
    /// Returns false, and creates no shot, when either end is missing, the attacker has no
    /// EnemyAnimator or attack fx, or the pool refuses a shot.
    /// </summary>
    public bool LaunchMonster(GameObject from, GameObject to, int projectileId, byte outcome)
    {
        if (from == null || to == null || !from.TryGetComponent(out EnemyAnimator body))
        {
            return false;
        }
        if (!body.TryAttackFx(out MonsterAttackFx fx, out int facing, out int clip))
        {
            return false;
        }
        Shot shot = Rent(from, to);
        if (shot == null)
        {
            return false;
        }
        shot.Auto = true;
        shot.Confirmed = true;
        shot.ProjectileId = projectileId;
        shot.Outcome = outcome;
        shot.MonsterFx = fx;
        shot.MonsterBody = body;
        shot.MonsterFacing = facing;
        shot.MonsterClip = clip;
        // When the local character is the target and fast mode applies, the attack clip jumps to
        // its contact frame. The Fast flag then lets Tick show held numbers 1.5 s after Born.
        if (VfxHits.IsLocal(to) && VfxCombatRules.FastModeForAttack(NetworkTime.rtt))
        {
            shot.Timing = ShotTiming.Fast;
            body.AdvanceFreshAttackToContact(clip, fx.Frame);
        }
        // Before the release frame the shot waits. Waiting shots skip every other Tick branch,
        // including the watchdog, until AttackRelease reports Release or Stop; after 6 s Tick
        // passes true to it.
        if (body.AttackRelease(clip, fx.Frame, false) == MonsterReleaseStep.Wait)
        {
            shot.Timing |= ShotTiming.Waiting;
        }
        else
        {
            LaunchMonsterNow(shot);
        }
        return true;
    }

    /// <summary>
    /// Plays the attacker side and fixes Start at the attack point. There are three paths: no shot
    /// part lands after HitDelayMs or at once; a beam lands at once and draws only on a non-miss;
    /// otherwise a muzzle and a flight start.
    /// </summary>
    void LaunchMonsterNow(Shot shot)
    {
        GameObject from = shot.From;
        GameObject to = shot.To;
        if (from == null || to == null || shot.MonsterBody == null || shot.MonsterBody.IsDead)
        {
            Retire(shot);
            return;
        }
        MonsterAttackFx fx = shot.MonsterFx;
        bool local = VfxHits.IsLocal(from) || VfxHits.IsLocal(to);
        bool miss = VfxHitOutcomeCodec.Kind(shot.Outcome) == VfxHitOutcome.Miss;

        MonsterAttackFxPlayer.PlayAttackerSide(shot.MonsterBody, fx, shot.MonsterFacing, local);
        shot.Start = shot.MonsterBody.AttackPoint(fx.Release, shot.MonsterFacing);

        if (!fx.TryShot(out MonsterFxPart part))
        {
            int hitDelay = fx.HitDelayMs;
            if (hitDelay > 0)
            {
                // For example, a HitDelayMs of 250 sets LandAt to now + 0.25, and Tick lands the
                // shot on the first tick at or after that time.
                shot.LandAt = Time.time + hitDelay / 1000f;
                return;
            }
            Land(shot, shot.Generation, false);
            return;
        }

        if (part.Place == MonsterFxPlace.BeamTarget)
        {
            if (!miss)
            {
                monsterFx.StartBeam(shot.MonsterBody, fx, part, shot.MonsterFacing, to.transform, local);
            }
            Land(shot, shot.Generation, false);
            return;
        }

        MonsterAttackFxPlayer.PlayMuzzle(shot.MonsterBody, fx, part, shot.MonsterFacing, local);
        VfxPlayer.Instance.TryGetDef(part.Id, out VfxDef shotDef);
        int shotFlightRow = MonsterAttackFxPlayer.ElementRow(part);
        // Uses the projectile's own impact id when it names one, otherwise the shot part's id.
        shot.ImpactId = shotDef?.Projectile != null && !string.IsNullOrEmpty(shotDef.Projectile.Impact)
            ? shotDef.Projectile.Impact : part.Id;
        shot.ImpactRow = shotFlightRow;
        // A def's speed wins. Without one, projectile id 3 flies at 6 and any other id at 4.
        float shotSpeed = shotDef?.Projectile != null
            ? shotDef.Projectile.Speed * PX_PER_MS_TO_UNITS_PER_S
            : shot.ProjectileId == 3 ? WALK_SPEED : SLOW_SPEED;
        VfxFlight shotFlight = new VfxFlight
        {
            FlightRow = shotFlightRow,
            StartPoint = shot.Start,
            To = to.transform,
            Speed = shotSpeed,
            Miss = miss,
            Local = local,
            OnArriveToken = shot.Arrive,
            ArriveToken = shot.Generation
        };
        shot.FlightAt = Time.time;
        StartFlight(shot, part.Id, shotFlight);
    }

    /// <summary>
    /// Shared by immediate auto shots and deferred town volleys. It picks a start point, speed and
    /// sprites, records Start for impact facing, then flies.
    /// </summary>
    void LaunchAutoFlight(Shot shot)
    {
        GameObject from = shot.From;
        GameObject to = shot.To;
        bool local = VfxHits.IsLocal(from);
        bool involves = local || VfxHits.IsLocal(to);
        // Town volleys start at the shooter's crown point, not its chest.
        if (shot.TownBody != null) shot.Start = shot.TownBody.TownCrown;
        if (shot.FlashTownCrown && shot.TownBody != null)
        {
            VfxPlayer.Instance.Play(shot.TownMuzzle.Id, new VfxSpot
            {
                Follow = from.transform, Position = shot.Start,
                Anchor = VfxAnchor.BodyPoint, Local = involves
            });
        }
        if (to == null || from == null)
        {
            Retire(shot);
            return;
        }
        int projectile = shot.ProjectileId;
        VfxFlight flight = new VfxFlight
        {
            To = to.transform,
            Speed = projectile == 0 || projectile == 3 ? WALK_SPEED : SLOW_SPEED,
            Miss = VfxHitOutcomeCodec.Kind(shot.Outcome) == VfxHitOutcome.Miss,
            Local = involves,
            OnArriveToken = shot.Arrive,
            ArriveToken = shot.Generation
        };
        // Town muzzle defs fly at their own projectile speed from the crown and skip the player
        // and sheet handling below.
        if (shot.TownMuzzle != null)
        {
            flight.StartPoint = shot.Start;
            flight.Speed = shot.TownMuzzle.Projectile.Speed * PX_PER_MS_TO_UNITS_PER_S;
            StartFlight(shot, shot.TownMuzzle.Id, flight);
            return;
        }
        // Player shooters with projectile id 0 or 1 start at a computed point. All other shooters
        // fly from their own transform.
        if (projectile <= 1 && from.TryGetComponent(out PlayerAnimatorC anim))
        {
            flight.StartPoint = PlayerShotStart(from, to, anim, projectile);
            double launchRtt = local ? NetworkTime.rtt : 0;
            // Shortens the flight by the round trip so the hit lands near the server's timing. For
            // example, 3 units at 6 takes 0.5 s; an rtt of 0.1 gives 0.4 s, and an rtt of 0.45
            // gives 0.05, which is raised to 0.2. TimedFlight keeps the shot out of the Normal
            // flush.
            if (local && VfxCombatRules.FastModeForAttack(launchRtt))
            {
                Vector3 runtimeTarget = VfxTarget.Get(flight.To).Chest;
                float naturalSeconds = Vector3.Distance(flight.StartPoint, runtimeTarget)
                    / flight.Speed;
                flight.TravelSeconds = Mathf.Max(MIN_FAST_FLIGHT_SECONDS,
                    naturalSeconds - (float)launchRtt);
                shot.Timing = ShotTiming.TimedFlight;
            }
            // With a loaded sheet the flight draws the sheet's sprites and flightId below becomes
            // null.
            if (VfxSheetImpacts.Load(shot.Sheet, projectile, anim))
            {
                flight.Sprites = shot.Sheet.Flight;
            }
        }
        else
        {
            flight.From = from.transform;
        }
        // LandAuto and LandMonster read Start to aim or flip impacts; it is the fixed start point,
        // or the shooter's chest when the flight follows the shooter.
        shot.Start = flight.From == null ? flight.StartPoint
            : VfxTarget.Get(from.transform).Chest;
        string flightId = flight.Sprites != null ? null
            : IsMagic(projectile) ? "mon_proj_magic" : "mon_proj_physical";
        StartFlight(shot, flightId, flight);
    }

    /// <summary>
    /// Uses the flight def, or the impact def when the entry has no flight id; in that case the
    /// impact row must be flyable. The shot is neither Auto nor Confirmed, so landing alone plays
    /// nothing until Attach.
    /// </summary>
    public void LaunchSkill(GameObject from, GameObject to, VfxSkillEntry entry)
    {
        string flightId = entry.FlightId ?? entry.ImpactId;
        if (flightId == null || !VfxPlayer.Instance.TryGetDef(flightId, out VfxDef def))
        {
            return;
        }
        int flightRow = entry.FlightId != null ? 0 : entry.ImpactRow;
        if (entry.FlightId == null && !def.FliesInRow(flightRow))
        {
            return;
        }
        Shot shot = Rent(from, to);
        if (shot == null)
        {
            return;
        }
        shot.Entry = entry;
        shot.SkillId = entry.SkillId;
        shot.Start = VfxTarget.Get(from.transform).Chest;
        // Entry speed if positive, else the def's projectile speed × 20, else 0.
        float speed = entry.Speed > 0f ? entry.Speed
            : def.Projectile != null ? def.Projectile.Speed * PX_PER_MS_TO_UNITS_PER_S : 0f;
        VfxFlight flight = new VfxFlight
        {
            FlightRow = flightRow,
            From = from.transform,
            To = to.transform,
            Speed = speed,
            Local = VfxHits.IsLocal(from) || VfxHits.IsLocal(to),
            OnArriveToken = shot.Arrive,
            ArriveToken = shot.Generation
        };
        StartFlight(shot, flightId, flight);
    }

    /// <summary>
    /// Confirms the oldest unconfirmed skill shot with the same ends and skill. If it has already
    /// landed, the impact plays now and the shot retires; otherwise Land plays it on arrival.
    /// Returns false when nothing matches.
    /// </summary>
    public bool Attach(GameObject from, GameObject to, VfxSkillEntry entry, byte outcome)
    {
        Shot shot = Find(from, to, entry.SkillId);
        if (shot == null)
        {
            return false;
        }
        shot.Confirmed = true;
        shot.Outcome = outcome;
        if (!shot.Landed)
        {
            return true;
        }
        PlaySkillImpact(shot);
        Retire(shot);
        return true;
    }

    /// <summary>
    /// Gives the job to the first active, unlanded shot that NumberBelongsToShot accepts, scanning
    /// oldest first. A missing target becomes id 0. Returns false when no shot took the job.
    /// </summary>
    public bool TryHold(in VfxNumberJob job, float now)
    {
        int jobTarget = job.Target != null ? job.Target.GetInstanceID() : 0;
        foreach (Shot shot in active)
        {
            if (shot.Landed || shot.To == null
                || !VfxCombatRules.NumberBelongsToShot(shot.FromNetId,
                    shot.To.GetInstanceID(), shot.BornFrame, shot.Born, shot.Held.Count,
                    job.AttackerNetId, jobTarget, job.Frame, now))
            {
                continue;
            }
            shot.Held.Add(job);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Iterates backward because Land and Retire remove shots from active during the loop.
    /// </summary>
    public void Tick(float now)
    {
        sheets.Tick(now);
        monsterFx.Tick(now);
        for (int i = active.Count - 1; i >= 0; i--)
        {
            Shot shot = active[i];
            // Fast shots show held numbers 1.5 s after Born, whatever else happens to them this
            // tick.
            if ((shot.Timing & ShotTiming.Fast) != 0 && shot.Held.Count > 0
                && now - shot.Born > 1.5f)
            {
                FlushHeld(shot);
            }
            if ((shot.Timing & ShotTiming.Waiting) != 0)
            {
                MonsterReleaseStep step = shot.MonsterBody == null ? MonsterReleaseStep.Stop
                    : shot.MonsterBody.AttackRelease(shot.MonsterClip, shot.MonsterFx.Frame,
                        now - shot.Born > AIR_TIMEOUT_SECONDS);
                if (step == MonsterReleaseStep.Stop)
                {
                    Retire(shot);
                }
                else if (step == MonsterReleaseStep.Release)
                {
                    shot.Timing &= ~ShotTiming.Waiting;
                    shot.FlightAt = now;
                    LaunchMonsterNow(shot);
                }
                continue;
            }
            // The else-if chain does at most one of launch, scheduled land, late retire, watchdog
            // or flush per shot per tick, and a due LandAt is checked before the watchdog.
            if (shot.LaunchAt > 0f && now >= shot.LaunchAt)
            {
                shot.LaunchAt = 0f;
                shot.FlightAt = now;
                LaunchAutoFlight(shot);
            }
            else if (!shot.Landed && shot.LandAt > 0f && now >= shot.LandAt)
            {
                Land(shot, shot.Generation, false);
            }
            else if (shot.Landed && now - shot.LandedAt > LATE_IMPACT_SECONDS)
            {
                Retire(shot);
            }
            else if (!shot.Landed && now - shot.Born > AIR_TIMEOUT_SECONDS)
            {
                Land(shot, shot.Generation, true);
            }
            else if (shot.Timing == ShotTiming.Normal && !shot.Landed
                && shot.Held.Count > 0 && now - shot.FlightAt > 1.5f)
            {
                FlushHeld(shot);
            }
        }
    }

    /// <summary>
    /// Returns null when either end is missing, or when the pool is full and no shot may be
    /// evicted. Eviction is tried only for a shot involving the local character.
    /// </summary>
    Shot Rent(GameObject from, GameObject to)
    {
        if (from == null || to == null)
        {
            return null;
        }
        if (active.Count >= CAP)
        {
            int oldest = VfxHits.IsLocal(from) || VfxHits.IsLocal(to)
                ? OldestOther(active, InvolvesLocal) : -1;
            if (oldest < 0)
            {
                return null;
            }
            Shot victim = active[oldest];
            // Landing the victim first plays its impact, if it is Auto or Confirmed, and shows its
            // numbers before it is pooled.
            Land(victim, victim.Generation, true);
            Retire(victim);
        }
        Shot shot;
        if (free.Count > 0)
        {
            shot = free.Pop();
        }
        else
        {
            shot = new Shot();
            Shot r = shot; // each shot keeps one callback for life
            shot.Arrive = generation => Land(r, generation, false);
        }
        // Bumping the generation makes Land ignore an arrival token from the shot's previous use.
        shot.Generation++;
        shot.Flight = VfxHandle.None;
        shot.BornFrame = Time.frameCount;
        shot.Landed = shot.Confirmed = shot.Auto = false;
        shot.From = from;
        shot.To = to;
        shot.FromNetId = from.TryGetComponent(out NetworkIdentity fromId) ? fromId.netId : 0u;
        shot.SkillId = 0;
        shot.Entry = null;
        shot.MonsterFx = null;
        shot.MonsterBody = null;
        shot.MonsterFacing = 0;
        shot.MonsterClip = 0;
        shot.Timing = ShotTiming.Normal;
        shot.ImpactRow = 0;
        shot.LandAt = 0f;
        shot.Outcome = 0;
        shot.ImpactId = null;
        shot.TownMuzzle = null;
        shot.TownBody = null;
        shot.FlashTownCrown = false;
        shot.LaunchAt = 0f;
        shot.Born = shot.FlightAt = Time.time;
        active.Add(shot);
        return shot;
    }

    /// <summary>
    /// Returns the first index the predicate rejects, or -1. Shots are appended in Rent, so a lower
    /// index means an older shot.
    /// </summary>
    public static int OldestOther<T>(List<T> records, Func<T, bool> isLocal)
    {
        for (int i = 0; i < records.Count; i++)
        {
            if (!isLocal(records[i]))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Auto and already confirmed shots are skipped, so each Attach confirms at most one pending
    /// skill shot, oldest first.
    /// </summary>
    Shot Find(GameObject from, GameObject to, int skillId)
    {
        foreach (Shot shot in active)
        {
            if (!shot.Auto && !shot.Confirmed && shot.SkillId == skillId
                && shot.From == from && shot.To == to)
            {
                return shot;
            }
        }
        return null;
    }

    /// <summary>
    /// Keeps the handle only if, after Fly returns, the shot is still the same rental, active and
    /// airborne. Otherwise no handle is stored for CancelFlight to act on.
    /// </summary>
    void StartFlight(Shot shot, string flightId, VfxFlight flight)
    {
        int generation = shot.Generation;
        VfxHandle handle = VfxPlayer.Instance.Fly(flightId, flight);
        if (shot.Generation == generation && active.Contains(shot) && !shot.Landed)
        {
            shot.Flight = handle;
        }
    }

    void FlushHeld(Shot shot)
    {
        foreach (VfxNumberJob job in shot.Held)
        {
            VfxCombatNumbers.Show(job);
        }
        shot.Held.Clear();
    }

    /// <summary>
    /// Runs at most once per generation. cancelFlight is true only for the watchdog and eviction.
    /// An unconfirmed skill shot stays active as landed, waiting for Attach or the 0.5 s
    /// retirement.
    /// </summary>
    void Land(Shot shot, int generation, bool cancelFlight)
    {
        if (shot.Generation != generation || shot.Landed || !active.Contains(shot))
        {
            return;
        }
        if (cancelFlight)
        {
            CancelFlight(shot);
        }
        shot.Landed = true;
        shot.LandedAt = Time.time;
        // Held numbers appear at landing, before any impact effect.
        FlushHeld(shot);
        if (shot.Auto)
        {
            LandAuto(shot);
            Retire(shot);
        }
        else if (shot.Confirmed)
        {
            PlaySkillImpact(shot);
            Retire(shot);
        }
    }

    /// <summary>
    /// Plays the player's impact audio when the attacker has PlayerStats, else the blocked sound at
    /// the target. A miss or a missing target plays no visuals. A sheet impact is used when loaded
    /// and not blocked; anything else uses a one-shot impact effect.
    /// </summary>
    void LandAuto(Shot shot)
    {
        if (shot.From != null && shot.To != null
            && shot.From.TryGetComponent(out PlayerStats playerSwinging))
        {
            CombatAudio.PlayerImpact(playerSwinging.PlayerSelectedClass_now, shot.To.transform.position,
                shot.Outcome, VfxHits.IsLocal(shot.From));
        }
        else if (shot.To != null)
        {
            CombatAudio.MonsterBlocked(shot.To.transform.position,
                shot.Outcome, VfxHits.IsLocal(shot.To));
        }
        VfxHitOutcome kind = VfxHitOutcomeCodec.Kind(shot.Outcome);
        if (kind == VfxHitOutcome.Miss || shot.To == null)
        {
            shot.Sheet.Release();
            return;
        }
        if (shot.MonsterFx != null)
        {
            LandMonster(shot, kind);
            return;
        }
        Transform target = shot.To.transform;
        bool local = VfxHits.IsLocal(shot.To) || VfxHits.IsLocal(shot.From);
        Vector3 chest = VfxTarget.Get(target).Chest;
        if (shot.Sheet.Loaded && kind != VfxHitOutcome.Block)
        {
            Vector3 sheetDelta = chest - shot.Start;
            // The sheet is rotated along the travel direction; for example, Start (0,0) and chest
            // (1,1) give 45°.
            sheets.Play(shot.Sheet, chest, Mathf.Atan2(sheetDelta.y, sheetDelta.x) * Mathf.Rad2Deg);
            VfxHits.FlashOnly(target,
                IsMagic(shot.ProjectileId) ? "hit_magic" : "hit_physical", local);
            if (kind == VfxHitOutcome.Crit || VfxHitOutcomeCodec.IsBlood(shot.Outcome))
            {
                VfxHits.Extras(shot.To, shot.Outcome);
            }
        }
        else
        {
            shot.Sheet.Release();
            // Block uses hit_block; otherwise the stored impact id, or a magic or physical
            // projectile id chosen by IsMagic.
            string impactId = kind == VfxHitOutcome.Block ? "hit_block"
                : shot.ImpactId ?? (IsMagic(shot.ProjectileId)
                    ? "mon_proj_magic" : "mon_proj_physical");
            VfxSpot spot = new()
            {
                Follow = target, Anchor = VfxAnchor.Body,
                FlipX = shot.Start.x > target.position.x, Local = local
            };
            VfxPlayer.Instance.PlayImpact(impactId, spot);
            if (kind == VfxHitOutcome.Crit || VfxHitOutcomeCodec.IsBlood(shot.Outcome))
            {
                VfxHits.Extras(shot.To, shot.Outcome);
            }
        }
    }

    /// <summary>
    /// A Block plays no hit visuals but still calls Extras. An anchored shot part plays its impact
    /// at ImpactRow, and other shot parts play a beam hit. PlayOnTarget is told whether no shot
    /// part existed.
    /// </summary>
    void LandMonster(Shot shot, VfxHitOutcome kind)
    {
        Transform target = shot.To.transform;
        bool local = VfxHits.IsLocal(shot.To) || VfxHits.IsLocal(shot.From);
        if (kind != VfxHitOutcome.Block)
        {
            bool hadShot = shot.MonsterFx.TryShot(out MonsterFxPart shotHit);
            if (hadShot && shotHit.Place == MonsterFxPlace.ImpactAnchored)
            {
                VfxSpot spot = new()
                {
                    Follow = target, Anchor = VfxAnchor.Body,
                    Row = shot.ImpactRow, FlipX = shot.Start.x > target.position.x, Local = local
                };
                VfxPlayer.Instance.PlayImpact(shot.ImpactId, spot);
            }
            else if (hadShot)
            {
                MonsterAttackFxPlayer.PlayBeamHit(shotHit, target, local);
            }
            MonsterAttackFxPlayer.PlayOnTarget(shot.MonsterFx, target, shot.Start.x, local,
                !hadShot, kind == VfxHitOutcome.Crit);
        }
        VfxHits.Extras(shot.To, shot.Outcome);
    }

    /// <summary>
    /// Nothing plays when the target is gone.
    /// </summary>
    void PlaySkillImpact(Shot shot)
    {
        if (shot.To == null)
        {
            return;
        }
        VfxHits.SkillImpact(shot.Entry, shot.To.transform, shot.Start.x);
        VfxHits.Extras(shot.To, shot.Outcome);
    }

    /// <summary>
    /// Does nothing for a shot that is not active, so repeated retires are harmless. It drops the
    /// shot's object references before pushing it onto the free stack.
    /// </summary>
    void Retire(Shot shot)
    {
        if (!active.Remove(shot))
        {
            return;
        }
        CancelFlight(shot);
        FlushHeld(shot);
        shot.Sheet.Release();
        shot.From = null;
        shot.To = null;
        shot.Entry = null;
        shot.TownBody = null;
        shot.MonsterFx = null;
        shot.MonsterBody = null;
        free.Push(shot);
    }

    static void CancelFlight(Shot shot)
    {
        if (!shot.Flight.IsValid)
        {
            return;
        }
        VfxPlayer.Instance.Projectiles.Cancel(shot.Flight);
        shot.Flight = VfxHandle.None;
    }

    /// <summary>
    /// Projectile ids 1 and 2 count as magic; that choice selects hit and flight effect ids.
    /// </summary>
    static bool IsMagic(int projectileId) => projectileId == 1 || projectileId == 2;

    // Physical shots start 0.3 above the feet, stepped 0.18 toward the target
    // and dropped 0.08 while kneeling; other shots start at the bolt origin of
    // the attack frame being shown, measured from the feet.
    static Vector2 PlayerShotStart(GameObject from, GameObject to, PlayerAnimatorC shooter, int projectileId)
    {
        Vector3 feet = VfxTarget.Get(from.transform).Feet;
        Vector3 chest = feet + new Vector3(0f, 0.3f, 0f);
        if (projectileId == 0)
        {
            Vector3 dir = (to.transform.position - from.transform.position).normalized;
            chest += dir * 0.18f
                + (shooter.IsKneelingShot ? Vector3.down * 0.08f : Vector3.zero);
        }
        else if (shooter.TryShownAttack(out PlayerSkinFrames.Anim shown))
        {
            (float dx, float dy) = PlayerSkinFrames.BoltStartPx(shown, (int) shooter.walking_dir);
            // Pixel offsets scale by 0.02; a bolt origin of (10, 25) px lands 0.2 right and 0.5
            // above the feet. With no shown attack, the start stays 0.3 above the feet.
            chest = feet + new Vector3(dx, dy, 0f) * SPRITE_PX;
        }
        return chest;
    }
}
