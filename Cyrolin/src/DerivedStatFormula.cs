/*
 * Turns class factors into per-attribute rates and previews derived stats. Rates scales fixed
 * maxima by the class factors from Factors. PreviewFromSheet rebuilds a derived stat from a
 * sheet's source lines for a new attribute value. It takes one of three paths: HP/MP pools,
 * crit/dodge chances through an invertible saturation curve, and a linear path for the rest. The
 * private Sum helpers filter lines by StatSourceKind.
 */
using UnityEngine;
using System;

// Shared derived/attribute formula.
public static class DerivedStatFormula
{
    public const float MAX_BASE_HP = 800f;
    public const float MAX_HP_PER_STA = 40f;
    public const float MAX_HP_PER_LEVEL = 150f;
    public const float MAX_BASE_MP = 90f;
    public const float MAX_MP_PER_WIS = 9f;
    public const float MAX_MP_PER_LEVEL = 3f;
    public const float MAX_DEFENSE = 3.5f;
    public const float MAX_CRIT_DODGE = 0.025f;
    /// <summary>
    /// With the curve cap*raw/(raw+k), raw 150 gives 25 and raw 450 gives 37.5, approaching 50 but
    /// never reaching it.
    /// </summary>
    public const float CHANCE_HARD_CAP = 50f;
    public const float CHANCE_SATURATION_K = 150f;
    /// <summary>
    /// Guards the divisions in PreviewFromSheet and Bonus against near-zero denominators.
    /// </summary>
    private const float EPSILON = 0.0001f;

    /// <summary>
    /// Per-class multipliers. strengthDamage picks which of Str or Int gets the scaled damage rate;
    /// the other gets 1.
    /// </summary>
    public struct ClassFactors
    {
        public float hp, mp, pdef, mdef, critDodge, damage;
        public bool strengthDamage;
    }

    public struct AttributeRates
    {
        public float hpPerSta, mpPerWis, damagePerStr, damagePerInt;
        public float defensePerDef, defensePerMdef, critPerDex, dodgePerAgi;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and paired names share factors. An unknown name gives
    /// all-zero factors with strengthDamage false, so Rates then gives damagePerStr 1 and every
    /// other rate 0.
    /// </summary>
    public static ClassFactors Factors(string className)
    {
        switch (className)
        {
            case "Warrior": return new ClassFactors {
                hp = 1f, mp = .6f, pdef = 1f, mdef = .7f, critDodge = .6f,
                damage = .9f, strengthDamage = true };
            case "Paladin":
            case "Support": return new ClassFactors {
                hp = .85f, mp = .85f, pdef = .9f, mdef = .9f, critDodge = .75f,
                damage = .9f };
            case "Hunter":
            case "Archer": return new ClassFactors {
                hp = .75f, mp = .75f, pdef = .8f, mdef = .8f, critDodge = 1f,
                damage = .8f, strengthDamage = true };
            case "Wizard":
            case "Mage": return new ClassFactors {
                hp = .6f, mp = 1f, pdef = .7f, mdef = 1f, critDodge = .85f,
                damage = .9f };
            default: return default(ClassFactors);
        }
    }

    public static AttributeRates Rates(string className)
    {
        ClassFactors p = Factors(className);
        // Example: Warrior gives 3.5 * 0.9 = 3.15 for damagePerStr, with damagePerInt 1.
        float globalDefenseCap = MAX_DEFENSE * p.damage;
        return new AttributeRates {
            hpPerSta = MAX_HP_PER_STA * p.hp,
            mpPerWis = MAX_MP_PER_WIS * p.mp,
            damagePerStr = p.strengthDamage ? globalDefenseCap : 1f,
            damagePerInt = p.strengthDamage ? 1f : globalDefenseCap,
            defensePerDef = MAX_DEFENSE * p.pdef,
            defensePerMdef = MAX_DEFENSE * p.mdef,
            critPerDex = MAX_CRIT_DODGE * p.critDodge,
            dodgePerAgi = MAX_CRIT_DODGE * p.critDodge
        };
    }

    public static float PoolBeforeBonus(float flat, float attribute, float perAttribute)
    {
        return flat + attribute * perAttribute;
    }

    public static float AttributeTerm(
        float perAttribute, float attribute, float attributeBuff, float direct)
    {
        return perAttribute * (attribute * attributeBuff) + direct;
    }

    /// <summary>
    /// Zero or negative input passes through uncurved.
    /// </summary>
    public static float ChanceCurve(float raw, float cap, float k)
    {
        return raw <= 0f ? raw : cap * raw / (raw + k);
    }

    public static float ChanceRaw(float shown, float cap, float k)
    {
        // Inverse of ChanceCurve: shown 25 gives 150*25/25 = 150. Values at or above the cap are
        // returned unchanged, so the denominator never reaches zero or goes negative.
        return shown <= 0f || shown >= cap ? shown : k * shown / (cap - shown);
    }

    public static float ChanceFinal(float curveOutput, float buff, float debuff, float cap)
    {
        // The buff is added before the cap and the debuff after it, and only a negative debuff is
        // applied. Example: 45 + 10 caps at 50, then -5 gives 45.
        float value = curveOutput + buff;
        if (value > cap) value = cap;
        if (debuff < 0f)
        {
            value += debuff;
            if (value < 0f) value = 0f;
        }
        // Rounding through decimal to four places, half away from zero.
        return (float) Math.Round((decimal) value, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Each attribute drives exactly one derived stat. Any other key gets the shared empty array.
    /// </summary>
    public static PlayerStatKey[] DerivedFor(PlayerStatKey attribute)
    {
        switch (attribute)
        {
            case PlayerStatKey.Str: return new PlayerStatKey[] { PlayerStatKey.PhysicalDamage };
            case PlayerStatKey.Dex: return new PlayerStatKey[] { PlayerStatKey.CritChance };
            case PlayerStatKey.Int: return new PlayerStatKey[] { PlayerStatKey.MagicalDamage };
            case PlayerStatKey.Sta: return new PlayerStatKey[] { PlayerStatKey.MaxHp };
            case PlayerStatKey.Wis: return new PlayerStatKey[] { PlayerStatKey.MaxMp };
            case PlayerStatKey.Def: return new PlayerStatKey[] { PlayerStatKey.PhysicalDefense };
            case PlayerStatKey.Mdef: return new PlayerStatKey[] { PlayerStatKey.MagicalDefense };
            case PlayerStatKey.Agi: return new PlayerStatKey[] { PlayerStatKey.Dodge };
            default: return NoDerived;
        }
    }

    /// <summary>
    /// Mirrors the mapping in DerivedFor, so a key pair taken from both gives the rate for that
    /// derived stat.
    /// </summary>
    public static float RateFor(AttributeRates rates, PlayerStatKey attribute)
    {
        switch (attribute)
        {
            case PlayerStatKey.Str: return rates.damagePerStr;
            case PlayerStatKey.Dex: return rates.critPerDex;
            case PlayerStatKey.Int: return rates.damagePerInt;
            case PlayerStatKey.Sta: return rates.hpPerSta;
            case PlayerStatKey.Wis: return rates.mpPerWis;
            case PlayerStatKey.Def: return rates.defensePerDef;
            case PlayerStatKey.Mdef: return rates.defensePerMdef;
            case PlayerStatKey.Agi: return rates.dodgePerAgi;
            default: return 0f;
        }
    }

    // Preview of a derived stat when its attribute moves from attributeNow
    // to attributeAfter, rebuilt from the sheet's source lines.
    public static float PreviewFromSheet(PlayerStatKey derived, float now,
        StatSourceLine[] lines, float attributeNow, float attributeAfter, float rate)
    {
        // Takes out the current attribute's part and adds the new one, then scales by the sheet's
        // bonus ratio and rounds. Example: before-bonus 1000, rate 40, attribute 10 to 11 gives
        // 1040; with a sheet total of 1100 the ratio is 1.1 and the result is 1144.
        if (derived == PlayerStatKey.MaxHp || derived == PlayerStatKey.MaxMp)
        {
            float directTotal = SumBeforeBonus(lines);
            float pool = PoolBeforeBonus(
                directTotal - attributeNow * rate, attributeAfter, rate);
            return Mathf.Round(pool * Bonus(lines, directTotal));
        }

        if (derived == PlayerStatKey.CritChance || derived == PlayerStatKey.Dodge)
        {
            float buff = Sum(lines, StatSourceKind.SourceBonus);
            float debuff = Sum(lines, StatSourceKind.SourceDebuff);
            // Sum(lines) already leaves out the minion kinds, so this strips buffs, debuffs and
            // optional points to leave the curved value from attributes.
            float shown = Sum(lines) - buff - debuff
                - Sum(lines, StatSourceKind.OptionalCurvePoints)
                - Sum(lines, StatSourceKind.OptionalChancePoints);
            // Un-curves the shown value, then shifts it by the attribute change times the rate.
            float raw = ChanceRaw(shown, CHANCE_HARD_CAP, CHANCE_SATURATION_K)
                + (attributeAfter - attributeNow) * rate;
            // Minion passive bonus multiplies the raw points; for example 0.1 turns 100 into 110.
            // Minion chance points are then added before the curve is applied again.
            float curveInput = AdjustMinionChancePoints(raw,
                    Sum(lines, StatSourceKind.MinionPassiveBonus))
                + Sum(lines, StatSourceKind.MinionChancePoints);
            return ChanceFinal(
                ChanceCurve(curveInput, CHANCE_HARD_CAP, CHANCE_SATURATION_K),
                buff, debuff, CHANCE_HARD_CAP);
        }

        float direct = Sum(lines, StatSourceKind.OptionalField);
        float attrVal = attributeNow * rate;
        // increase scales the attribute part so the OptionalField amount grows with it. When
        // attrVal is near zero it stays 1.
        float increase = Mathf.Abs(attrVal) > EPSILON
            ? 1f + direct / attrVal
            : 1f;
        float beforeBonus = SumBeforeBonus(lines) + direct;
        float bonus = Bonus(lines, beforeBonus);
        float acc = beforeBonus - attrVal * increase;
        return AttributeTerm(rate, attributeAfter, increase, acc) * bonus;
    }

    public static float AdjustMinionChancePoints(float points, float passiveBonus,
        bool removeBonus = false, bool flat = false)
    {
        // The flat form adds or removes the bonus as points; otherwise it scales by 1 + bonus, and
        // removeBonus divides instead.
        if (flat) return removeBonus
            ? points - passiveBonus
            : points + passiveBonus;

        float multiplier = 1f + passiveBonus;
        return removeBonus ? points / multiplier : points * multiplier;
    }

    static float SumBeforeBonus(StatSourceLine[] lines)
    {
        float total = 0f;
        foreach (StatSourceLine line in lines)
        {
            StatSourceKind k = line.kind;
            // Relies on enum order: only kinds valued from BaseDirect through MutationBuff
            // inclusive count as before-bonus.
            if (k >= StatSourceKind.BaseDirect && k <= StatSourceKind.MutationBuff)
            {
                total += line.value;
            }
        }
        return total;
    }

    static float Bonus(StatSourceLine[] lines, float beforeBonus)
    {
        float total = Sum(lines);
        // Ratio of all counted lines to the before-bonus total, falling back to 1 when either is
        // near zero.
        return Mathf.Abs(beforeBonus) > EPSILON && Mathf.Abs(total) > EPSILON
            ? total / beforeBonus
            : 1f;
    }

    // Every kind except a minion item's passive bonus and its chance points.
    static float Sum(StatSourceLine[] lines)
    {
        float total = 0f;
        foreach (StatSourceLine line in lines)
        {
            if (line.kind != StatSourceKind.MinionPassiveBonus
                && line.kind != StatSourceKind.MinionChancePoints)
            {
                total += line.value;
            }
        }
        return total;
    }

    static float Sum(StatSourceLine[] lines, StatSourceKind kind)
    {
        float total = 0f;
        foreach (StatSourceLine line in lines)
            if (line.kind == kind) total += line.value;
        return total;
    }

    /// <summary>
    /// Returned by DerivedFor for attributes with no derived stat; being empty, sharing it exposes
    /// nothing.
    /// </summary>
    static readonly PlayerStatKey[] NoDerived = new PlayerStatKey[0];
}
