/*
 * Pure static rules for personal elemental hazards, with no state of their own. Phase splits each
 * block of ten tiers into three bands. Chaser spacing, pressure spacing and healing reduction all
 * depend on that band. The chaser helpers choose a pack kind, lay out its one to three nodes, and
 * test whether a movement segment crosses the beams between them. The damage helpers work in
 * stages: HazardFullHit gives a base hit, HazardDamage scales it by a HitShare and by resistance,
 * and the Cap methods limit the result to a share of maximum health.
 */
using UnityEngine;

public static class PersonalElementRules
{
    public const int MAX_EVENTS = 4;
    public const float CHASER_MIN_GAP = 30f;
    public const float CHASER_MAX_GAP = 45f;
    public const float FIRST_ATTACK_DELAY = 3f;
    public const float COMBAT_SECONDS = 8f;
    public const bool FIRE_PRESSURE_POOL = true;
    public const float EXPLOSION_CHANCE = 0.01f;
    public const float EXPLOSION_GAP = 60f;
    // Combat attacks cap at 40% of maximum health.
    public const float MAX_HIT_HEALTH_SHARE = 0.40f;
    public const float TIER_HIT_HEALTH_SHARE = 0.35f;

    /// <summary>
    /// The band picks the spacing window: 30 to 45 in phase 0, 20 to 28 in phase 1, and 10 to 14 in
    /// phase 2. The roll is clamped, so tier 8 with roll 0.5 gives 10 + 4 × 0.5 = 12.
    /// </summary>
    public static float ChaserGap(int tier, float roll01)
    {
        int phase = Phase(tier);
        float min = phase == 2 ? 10f : (phase == 1 ? 20f : CHASER_MIN_GAP);
        float max = phase == 2 ? 14f : (phase == 1 ? 28f : CHASER_MAX_GAP);
        return min + (max - min) * Mathf.Clamp01(roll01);
    }

    // Ascending ten-tier bands starting at one: 1-4, 5-7, and 8-10.
    public static int Phase(int tier)
    {
        // Tiers are clamped to 0 to 50. Tier 15 gives position 4, which is phase 1. Tier 20 gives
        // position 9, which is phase 2. Tier 21 starts over at phase 0. Tier 0 gives position -1
        // because C# keeps the sign on remainders, so it also lands in phase 0.
        int t = Mathf.Clamp(tier, 0, 50);
        int position = (t - 1) % 10;
        return position < 4 ? 0 : (position < 7 ? 1 : 2);
    }
    public static float PressureGap(int tier) { return Phase(tier) == 0 ? 12f : (Phase(tier) == 1 ? 9f : 6f); }

    public static bool IsChaser(PersonalHazardKind kind)
    {
        return kind == PersonalHazardKind.Chaser || kind == PersonalHazardKind.StormChaser
            || IsLinkedChaser(kind);
    }
    public static bool IsLinkedChaser(PersonalHazardKind kind)
    {
        return kind == PersonalHazardKind.LinkedChasers || kind == PersonalHazardKind.TriangleChasers;
    }
    public static int ChaserNodes(PersonalHazardKind kind)
    {
        // StormChaser counts as a single node, the same as Chaser.
        return kind == PersonalHazardKind.TriangleChasers ? 3 : (kind == PersonalHazardKind.LinkedChasers ? 2 : 1);
    }
    // A storm pack contacts slightly less often, so the displayed 0.50x stands without remaining twice as lethal.
    public static float ContactInterval(PersonalHazardKind kind) { return kind == PersonalHazardKind.StormChaser ? 1.25f : 1f; }
    public static float ChaserSpeed(PersonalHazardKind kind, float playerSpeed)
    {
        // For example, a player speed of 2 gives 0.70 for a storm pack and 1.30 for the other
        // kinds. A very slow player still faces at least 0.15 or 0.25.
        return kind == PersonalHazardKind.StormChaser
            ? Mathf.Clamp(playerSpeed * 0.35f, 0.15f, 0.70f)
            : Mathf.Clamp(playerSpeed * 0.65f, 0.25f, 1.35f);
    }
    // One in four is a storm pack. The rest shrink and link as more monsters deep-hunt.
    public static PersonalHazardKind SelectChaser(int attackers, float roll)
    {
        if (roll < 0.25f) return PersonalHazardKind.StormChaser;
        // With 4 or more attackers, rolls from 0.25 up to 0.625 give a triangle, and rolls from
        // 0.625 up give a linked pair. With fewer attackers, every roll from 0.25 up gives a
        // single Chaser.
        return attackers >= 4 && roll >= 0.625f ? PersonalHazardKind.LinkedChasers : (attackers >= 4 ? PersonalHazardKind.TriangleChasers : PersonalHazardKind.Chaser);
    }
    public static Vector2 ChaserPoint(PersonalHazardView view, int index)
    {
        if (index == 0) return view.position;
        if (index == 1) return view.destination;
        // Perpendicular turns the edge by 90 degrees and keeps its length. Scaling it by 0.866
        // places the third node above the edge midpoint so that all three sides have equal length.
        // Any index of 2 or more returns this same point.
        return (view.position + view.destination) * 0.5f + Vector2.Perpendicular(view.destination - view.position) * 0.8660254f;
    }
    public static Vector2 ChaserCenter(PersonalHazardView view)
    {
        // Two-node and single kinds use the midpoint of position and destination. Triangles use
        // the average of all three nodes.
        if (view.kind != PersonalHazardKind.TriangleChasers) return (view.position + view.destination) * 0.5f;
        return (view.position + view.destination + ChaserPoint(view, 2)) / 3f;
    }
    public static bool CrossesChaserLinks(PersonalHazardView view, Vector2 from, Vector2 to)
    {
        int nodes = ChaserNodes(view.kind);
        // One or two nodes test a single link from node 0 to node 1 % nodes. For a single node
        // that is a zero-length link at node 0, which SegmentDistance handles as a point. A
        // triangle tests the three edges 0-1, 1-2 and 2-0.
        int limit = nodes == 3 ? 3 : 1;
        for (int i = 0; i < limit; i++) if (CrossesBeam(from, to, ChaserPoint(view, i), ChaserPoint(view, (i + 1) % nodes), view.radius + 0.08f)) return true;
        return false;
    }
    public static float PackPressureGap(int tier, int monsters)
    {
        // Four or more monsters cut the gap to 55 percent, never below 3. For example, phase 0
        // goes from 12 to 6.6, and phase 2 goes from 6 to 3.3.
        return Mathf.Max(3f, PressureGap(tier) * (monsters >= 4 ? 0.55f : 1f));
    }

    public static Vector2 LeadPosition(Vector2 position, Vector2 velocity)
    {
        // The lead point is offset by the velocity, but never more than 1.80 units from the
        // position.
        return position + Vector2.ClampMagnitude(velocity, 1.80f);
    }

    public static float StatusDuration(ElementType element)
    {
        switch (element) { case ElementType.Poison: return 5f; case ElementType.Ice: return 3f; default: return 4f; }
    }
    public static float Slow(int stacks, float resist)
    {
        // Each stack adds 10, up to 3 stacks, reduced by resistance. For example, 3 stacks at 0.5
        // resistance gives 15.
        return Mathf.Clamp(stacks, 0, 3) * 10f * (1f - Mathf.Clamp01(resist));
    }
    public static float HealingMultiplier(int stacks, int tier, float resist)
    {
        // Phase 0 tiers never reduce healing. In later phases each stack removes 5 percent, so 3
        // stacks at no resistance gives 0.85.
        return 1f - (Phase(tier) > 0 ? Mathf.Clamp(stacks, 0, 3) * 0.05f * (1f - Mathf.Clamp01(resist)) : 0f);
    }
    public static float Damage(float baseDamage, int tier, float share, float resist)
    {
        // Non-finite or non-positive base damage and non-finite resistance all give 0, so a bad
        // input cannot spread NaN into health. A negative share is also treated as 0.
        if (float.IsNaN(baseDamage) || float.IsInfinity(baseDamage) || baseDamage <= 0f
            || float.IsNaN(resist) || float.IsInfinity(resist)) return 0f;
        return baseDamage * DifficultyTable.MonsterDamageMult(tier) * Mathf.Max(0f, share) * (1f - Mathf.Clamp01(resist));
    }

    public static float HazardFullHit(int tier, int level, int rebirths, float maxHealth)
    {
        // Tiers up to 50 come straight from the table. Tiers above 200 deal nothing. Tiers 51 to
        // 200 are priced as tier 50 unless late tiers are switched on.
        if (tier <= 50)
            return DifficultyTable.HazardHit(tier, level, rebirths);
        if (tier > 200) return 0f;
        if (!DifficultyTable.LateTiersOn)
            return DifficultyTable.HazardHit(50, level, rebirths);
        // The EXPLOSION_CHANCE and TIER_HIT_HEALTH_SHARE values are reused here as growth
        // coefficients. For example, tier 150 with 50 rebirths gives late 100 and craziness 10.
        // The rebirth factor is 1.4 × (1 + 7/110), about 1.489. The tier factor is 1 + 35/200 =
        // 1.175. The maximum-health share is 3/140, about 0.021.
        float late = tier - 50;
        float craziness = Mathf.Max(0, rebirths - 40);
        float rebirthShare = 1f + EXPLOSION_CHANCE * Mathf.Clamp(rebirths, 0, 40);
        rebirthShare *= 1f + 0.70f * craziness / (craziness + 100f);
        float tierShare = 1f + TIER_HIT_HEALTH_SHARE * late / (late + 100f);
        float targetingShare = 0.03f * late / (late + 40f);
        // The table is called with 0 rebirths because rebirths are already counted in
        // rebirthShare.
        return DifficultyTable.HazardHit(50, level, 0) * rebirthShare * tierShare + maxHealth * targetingShare;
    }
    public static float HazardDamage(float fullHit, int tier, float share, float resist)
    {
        if (float.IsNaN(fullHit) || float.IsInfinity(fullHit) || fullHit <= 0f
            || float.IsNaN(resist) || float.IsInfinity(resist)) return 0f;
        float clampedResist = Mathf.Clamp01(resist);
        // The resistance need stops growing after tier 50. Each point of shortfall below it
        // multiplies damage by 20 more. For example, with a need of 0.4 and resistance 0.3, the
        // result is fullHit × share × 0.7 × 3.
        float tierCap = DifficultyTable.HazardResistNeed(Mathf.Min(tier, 50));
        float deficit = Mathf.Max(0f, tierCap - clampedResist);
        return fullHit * Mathf.Max(0f, share) * (1f - clampedResist) * (1f + 20f * deficit);
    }

    public static float CapToHealth(float damage, float maxHealth)
    {
        return CapToHealth(damage, maxHealth, MAX_HIT_HEALTH_SHARE);
    }
    public static float CapTierHit(float damage, float maxHealth)
    {
        // Rounds down, while CapToHealth rounds up. With 101 maximum health, the tier cap is 35
        // and the general cap is 41. A maximum health of 0 or below leaves damage uncapped.
        return maxHealth > 0f ? Mathf.Min(damage, Mathf.Floor(maxHealth * TIER_HIT_HEALTH_SHARE)) : damage;
    }
    private static float CapToHealth(float damage, float maxHealth, float share)
    {
        return maxHealth > 0f ? Mathf.Min(damage, Mathf.Ceil(maxHealth * share)) : damage;
    }
    public static float CapDotTick(float tickDamage, float maxHealth, float ticks)
    {
        return CapDotTick(tickDamage, maxHealth, ticks, MAX_HIT_HEALTH_SHARE);
    }
    public static float CapTierDotTick(float tickDamage, float maxHealth, float ticks)
    {
        // Spreads the 35 percent cap over the ticks, counting at least one tick. For example, 1000
        // health over 8 ticks allows at most 43 per tick.
        return maxHealth > 0f
            ? Mathf.Min(tickDamage, Mathf.Floor(maxHealth * TIER_HIT_HEALTH_SHARE / Mathf.Max(1f, ticks)))
            : tickDamage;
    }
    private static float CapDotTick(float tickDamage, float maxHealth, float ticks, float share)
    {
        // Uses the same per-tick split at 40 percent, rounded up, so 1000 health over 8 ticks
        // allows 50 per tick.
        return maxHealth > 0f ? Mathf.Min(tickDamage, Mathf.Ceil(maxHealth * share / Mathf.Max(1f, ticks))) : tickDamage;
    }

    public static PersonalHazardKind Signature(ElementType e)
    {
        switch (e)
        {
            case ElementType.Fire: return PersonalHazardKind.Eruption;
            case ElementType.Ice: return PersonalHazardKind.IceLine;
            case ElementType.Poison: return PersonalHazardKind.PoisonCone;
            case ElementType.Blood: return PersonalHazardKind.BloodStrike;
            case ElementType.Chaos: return PersonalHazardKind.ChaosBlast;
            // Any element without a case, including ones added to ElementType later, gets
            // SoulTether.
            default: return PersonalHazardKind.SoulTether;
        }
    }

    public static bool IsHeavy(PersonalHazardKind kind)
    {
        return kind == PersonalHazardKind.Bolt || kind == PersonalHazardKind.Ricochet || kind == PersonalHazardKind.Eruption
            || kind == PersonalHazardKind.IceLine || kind == PersonalHazardKind.PoisonCone
            || kind == PersonalHazardKind.BloodStrike || kind == PersonalHazardKind.ChaosBlast
            || kind == PersonalHazardKind.DeathBurst || kind == PersonalHazardKind.StormChaser;
    }

    /// <summary>
    /// Heavy kinds get shares from 0.50 to 1.00. Chasers and unlisted kinds get 0.20, and tethers
    /// and lava get 0.10.
    /// </summary>
    public static float HitShare(PersonalHazardKind kind, int tier)
    {
        switch (kind)
        {
            case PersonalHazardKind.Bolt: case PersonalHazardKind.Ricochet: return 0.80f;
            case PersonalHazardKind.StormChaser: return 0.50f;
            case PersonalHazardKind.IceLine: return 0.60f;
            case PersonalHazardKind.Eruption: case PersonalHazardKind.PoisonCone:
            case PersonalHazardKind.BloodStrike: case PersonalHazardKind.ChaosBlast: case PersonalHazardKind.DeathBurst: return 1.00f;
            case PersonalHazardKind.HomingBolt: return 0.25f; // 0.25x elemental damage
            case PersonalHazardKind.Chaser: case PersonalHazardKind.LinkedChasers: case PersonalHazardKind.TriangleChasers: return 0.20f;
            case PersonalHazardKind.SoulTether: case PersonalHazardKind.Lava: return 0.10f;
            default: return 0.20f;
        }
    }

    public static float SegmentDistance(Vector2 point, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // Projects the point onto the segment and clamps the result to the ends. A zero-length
        // segment becomes its start point, which avoids dividing by zero.
        float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(point - a, ab) / ab.sqrMagnitude) : 0f;
        return Vector2.Distance(point, a + ab * t);
    }

    // Continuous enough beam/player collision for a fast homing strike.
    public static bool CrossesBeam(Vector2 from, Vector2 to, Vector2 a, Vector2 b, float radius)
    {
        Vector2 r = to - from, s = b - a;
        // A 2D cross product of the two directions. Near zero means the segments are parallel, so
        // the crossing test is skipped and only the distance checks below decide.
        float den = r.x * s.y - r.y * s.x;
        if (Mathf.Abs(den) > 0.00001f)
        {
            Vector2 q = a - from;
            float t = (q.x * s.y - q.y * s.x) / den, u = (q.x * r.y - q.y * r.x) / den;
            // t and u are the positions of the crossing along each segment, and both must fall
            // between 0 and 1 for the segments to actually cross.
            if (t >= 0f && t <= 1f && u >= 0f && u <= 1f) return true;
        }
        // Two segments that do not cross are closest at one of the four endpoints, so these checks
        // give the true gap compared with the radius.
        return SegmentDistance(from, a, b) <= radius || SegmentDistance(to, a, b) <= radius
            || SegmentDistance(a, from, to) <= radius || SegmentDistance(b, from, to) <= radius;
    }
    public static bool InCone(Vector2 p, Vector2 origin, Vector2 aim, float length)
    {
        Vector2 to = p - origin;
        // aim is a point, not a direction. The cone runs from origin toward that point, with a
        // 25-degree half-angle on each side.
        return to.magnitude <= length && Vector2.Angle(aim - origin, to) <= 25f;
    }

    // Whether the kind travels and therefore renews server contact.
    public static bool IsMoving(PersonalHazardKind kind)
    {
        return IsChaser(kind) || kind == PersonalHazardKind.Bolt || kind == PersonalHazardKind.Ricochet || kind == PersonalHazardKind.HomingBolt;
    }
}
