/*
 * Maps each hazard kind to an effect record id and splits that record into its named pieces,
 * building this once per kind and caching it. RowOf picks the art row for an area's element.
 * Callers use For and must handle null, which means the kind's record is not in the table.
 */
using System.Collections.Generic;
using UnityEngine;

// A hazard kind's effect record, split into its named pieces.
public sealed class VfxHazardArt
{
    // The record's named pieces; any the record lacks are null.
    public readonly VfxDef Def;
    public readonly VfxHazardPiece Core, Warn, Beam, Hit, End;
    public readonly VfxHazardPiece Safe, Strike, Spike, Puff, WarnDot;
    public readonly VfxHazardPiece Target, Charge, Shadow, Shot, Trail;
    public readonly VfxHazardPiece Bounce, Pool;

    private VfxHazardArt(VfxDef def)
    {
        Def = def;
        Core = VfxHazardPiece.Find(def, "core");
        Warn = VfxHazardPiece.Find(def, "warn");
        Beam = VfxHazardPiece.Find(def, "beam");
        Hit = VfxHazardPiece.Find(def, "hit");
        End = VfxHazardPiece.Find(def, "end");
        Safe = VfxHazardPiece.Find(def, "safe");
        Strike = VfxHazardPiece.Find(def, "strike");
        Spike = VfxHazardPiece.Find(def, "spike");
        Puff = VfxHazardPiece.Find(def, "puff");
        WarnDot = VfxHazardPiece.Find(def, "warn_dot");
        Target = VfxHazardPiece.Find(def, "target");
        Charge = VfxHazardPiece.Find(def, "charge");
        Shadow = VfxHazardPiece.Find(def, "shadow");
        // The projectile piece is the first one present of bolt, homing or spinner; if none
        // exists, Shot is null.
        Shot = VfxHazardPiece.Find(def, "bolt") ?? VfxHazardPiece.Find(def, "homing") ?? VfxHazardPiece.Find(def, "spinner");
        Trail = VfxHazardPiece.Find(def, "trail");
        Bounce = VfxHazardPiece.Find(def, "bounce");
        Pool = VfxHazardPiece.Find(def, "pool");
    }

    // The effect record id of each hazard kind.
    public static string EffectOf(PersonalHazardKind kind)
    {
        switch (kind)
        {
            case PersonalHazardKind.Chaser: return "hz_chaser";
            case PersonalHazardKind.StormChaser: return "hz_storm_chaser";
            case PersonalHazardKind.LinkedChasers: return "hz_linked";
            case PersonalHazardKind.TriangleChasers: return "hz_triangle";
            case PersonalHazardKind.Bolt: return "hz_bolt";
            case PersonalHazardKind.HomingBolt: return "hz_homing";
            case PersonalHazardKind.Ricochet: return "hz_ricochet";
            case PersonalHazardKind.Eruption: return "hz_eruption";
            case PersonalHazardKind.IceLine: return "hz_ice_line";
            case PersonalHazardKind.PoisonCone: return "hz_poison_cone";
            case PersonalHazardKind.BloodStrike: return "hz_blood_strike";
            case PersonalHazardKind.ChaosBlast: return "hz_chaos_blast";
            case PersonalHazardKind.SoulTether: return "hz_soul_tether";
            case PersonalHazardKind.DeathBurst: return "hz_death_burst";
            // Every kind not listed here falls back to the lava pool record.
            default: return "hz_lava_pool";
        }
    }

    // The art row by the area's element: fire, ice, poison, blood, and everything else.
    public static int RowOf(ElementType element)
    {
        switch (element)
        {
            case ElementType.Fire: return 0;
            case ElementType.Ice: return 1;
            case ElementType.Poison: return 2;
            case ElementType.Blood: return 3;
            // Fire through Blood take rows 0 to 3; any other element, including none, uses row 4.
            default: return 4;
        }
    }

    public static VfxHazardArt For(PersonalHazardKind kind)
    {
        VfxHazardArt cached;
        // A cached null also counts as a hit, so a kind whose record is missing is looked up only
        // once.
        if (Cache.TryGetValue(kind, out cached)) return cached;

        VfxDef def = VfxTable.Find(EffectOf(kind));
        cached = def != null ? new VfxHazardArt(def) : null;
        // Null is stored too, so later calls return null without searching again.
        Cache[kind] = cached;
        return cached;
    }

    /// <summary>
    /// A static cache keyed by kind, shared by all callers.
    /// </summary>
    private static readonly Dictionary<PersonalHazardKind, VfxHazardArt> Cache = new Dictionary<PersonalHazardKind, VfxHazardArt>();
}
