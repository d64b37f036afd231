/*
 * Plays the visual response to a minion ability, using the LOOKS table row at the ability id. The
 * row gives the effect id, its row, the kind of unit it appears on, and an optional projectile
 * row. Play takes current positions from live transforms and skips effects whose screen area lies
 * outside the cull camera view. It then either plays the effect on the minion or hero, or launches
 * an en_lob projectile toward the monster. A looping effect is played on the target directly. A
 * non-looping effect is handed to the flight as its impact.
 */
using UnityEngine;

/// <summary>Ability reaction — look = shot flight + impact effect, one row per ability id.</summary>
public static class MinionAbilityFx
{
    /// <summary>
    /// Chooses which unit the effect appears on. Monster is the only choice that fires a
    /// projectile.
    /// </summary>
    public enum On : byte { Minion = 0, Monster = 1, Hero = 2 }

    public readonly struct Look
    {
        public readonly string Id;
        public readonly int Row;
        public readonly On On;
        /// <summary>
        /// Shot is the flight row and defaults to -1. Parts becomes the PartMask of the spot.
        /// </summary>
        public readonly int Shot;
        public readonly byte Parts;

        public Look(string id, int row, On on, int shot = -1, byte parts = 0)
        {
            Id = id;
            Row = row;
            On = on;
            Shot = shot;
            Parts = parts;
        }
    }

    // Index = ability id.
    public static readonly Look[] LOOKS =
    {
        default,
        new Look("en_strike", 1, On.Monster, 5),
        new Look("en_strike", 0, On.Monster, 5),
        new Look("en_strike", 3, On.Monster, 5),
        new Look("st_buff", 0, On.Minion),
        new Look("st_buff", 0, On.Minion),
        new Look("st_buff", 0, On.Minion),
        new Look("st_slow", 0, On.Monster, 4),
        new Look("en_lob_hit", 0, On.Monster, 0),
        new Look("st_slow", 0, On.Monster, 4),
        new Look("sk_heal", 0, On.Hero),
        new Look("sk_heal", 0, On.Minion, parts: 1),
        new Look("sk_heal", 0, On.Hero),
    };
    public const string SHOT_ID = "en_lob";
    public const float SHOT_SPEED = 8f;
    public const float SHORT_SECONDS = 1.3f;
    public const byte GROUND_ONLY = 1;

    public static void Play(int abilityId, Transform minion, Vector2 from, Transform target, Vector2 to)
    {
        if (abilityId < 1 || abilityId >= LOOKS.Length)
        {
            return;
        }
        var a = LOOKS[abilityId];
        var pv = VfxPlayer.Instance;
        VfxDef def;
        if (!pv.TryGetDef(a.Id, out def))
        {
            return;
        }
        if (minion != null)
        {
            from = minion.position;
        }
        if (target != null)
        {
            to = target.position;
        }

        // The lookup of the shot definition is allowed to fail. Bounds then culls using only the
        // impact area.
        var cam = VfxPlayer.ResolveCullCamera();
        VfxDef shot;
        pv.TryGetDef(SHOT_ID, out shot);
        if (cam != null && !ViewRect(cam).Overlaps(Bounds(in a, def, shot, from, to)))
        {
            return;
        }

        // Non-looping effects get -1 seconds. Looping ones run for the ability's Seconds, or 1.3
        // seconds when that value is 0 or negative.
        var seconds = -1f;
        if (def.Loop)
        {
            int abilitySeconds = MinionRules.ABILITIES[abilityId].Seconds;
            seconds = abilitySeconds > 0 ? abilitySeconds : SHORT_SECONDS;
        }

        if (a.On != On.Monster)
        {
            // A Minion look plays at the caster and a Hero look at the target. With no transform,
            // the effect is placed on the ground at the matching point.
            var subject = a.On == On.Minion ? minion : target;
            var point = a.On == On.Minion ? from : to;
            pv.Play(a.Id, subject != null
                ? new VfxSpot { Follow = subject, Anchor = VfxAnchor.Body, Row = a.Row, PartMask = a.Parts }
                : new VfxSpot { Position = point, Anchor = VfxAnchor.Ground, Row = a.Row, PartMask = a.Parts }, seconds);
            return;
        }

        // A looping effect starts on the target now. The flight below then carries no impact, so
        // the effect is not played a second time.
        if (def.Loop)
        {
            pv.Play(a.Id, target != null
                ? new VfxSpot { Follow = target, Anchor = VfxAnchor.Body, Row = a.Row }
                : new VfxSpot { Position = to, Anchor = VfxAnchor.Ground, Row = a.Row }, seconds);
        }
        pv.Fly(SHOT_ID, Flight(in a, def.Loop, from, target, to));
    }

    public static VfxFlight Flight(in Look look, bool loop, Vector2 from, Transform target, Vector2 to)
    {
        return new VfxFlight
        {
            FlightRow = look.Shot,
            To = target,
            StartPoint = from,
            EndPoint = to + new Vector2(0f, 0.3f),
            Speed = SHOT_SPEED,
            ImpactId = loop ? null : look.Id,
            ImpactRow = look.Row,
            ImpactAtFeet = true,
        };
    }

    public static Rect Bounds(in Look look, VfxDef def, VfxDef shot, Vector2 from, Vector2 to)
    {
        // Minion effects are checked against the caster's cell alone. Monster looks are checked
        // against the union of the impact cell at the target and the shot cell at the start point.
        if (look.On == On.Minion)
        {
            return Cell(def, from);
        }
        var impact = Cell(def, to);
        if (look.On == On.Hero || shot == null)
        {
            return impact;
        }
        var flight = Cell(shot, from);
        return Rect.MinMaxRect(
            Mathf.Min(impact.xMin, flight.xMin), Mathf.Min(impact.yMin, flight.yMin),
            Mathf.Max(impact.xMax, flight.xMax), Mathf.Max(impact.yMax, flight.yMax));
    }

    private static Rect Cell(VfxDef def, Vector2 point)
    {
        // Cells are measured in pixels at 0.02 world units each. For example, with CellW 100,
        // CellH 80, AnchorX 50, AnchorY 20 and a point at the origin, the rect runs from x -1 to 1
        // and from y -1.2 to 0.4.
        var s = 0.02f;
        return Rect.MinMaxRect(
            point.x - def.AnchorX * s, point.y - (def.CellH - def.AnchorY) * s,
            point.x + (def.CellW - def.AnchorX) * s, point.y + def.AnchorY * s);
    }

    private static Rect ViewRect(Camera camera)
    {
        // The viewport corners (0,0) and (1,1) mark the camera's visible world rect.
        Vector3 min = camera.ViewportToWorldPoint(Vector3.zero);
        Vector3 max = camera.ViewportToWorldPoint(Vector3.one);
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }
}
