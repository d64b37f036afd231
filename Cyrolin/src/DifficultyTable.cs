using System;
using System.Collections.Generic;

// Difficulty tier table (steps 0..50).
// Each step multiplies monster damage, effective monster HP and EXP, and scales item
// quality caps and drops; gold is not difficulty-scaled. From MIX_START_STEP the spawn
// element is rolled at random; LateTiersOn opens tiers past 50.
public static class DifficultyTable
{
    public const int TABLE_VERSION = 7;

    public const int CHANGE_COOLDOWN_SECONDS = 30;

    public const int MIN_STEP = 0;
    public const int MAX_STEP = 50;
    public const int HARD_CAP_STEP = 200;
    public const int LAST_EARNABLE_STEP = 50;
    public const int MIX_START_STEP = 41;
    public const int QUALITY_BASE_CAP = 80;
    public const int KILLS_TO_UNLOCK_NEXT_STEP = 100;
    public const int STEPS_ABOVE_REBIRTH = 10;
    public const float FIRE_GROUND_DAMAGE_SHARE = 0.05f;
    public const float FIRE_GROUND_DURATION_SECONDS = 4f;
    public const float MIX_CRITICAL_CHANCE_BONUS = 15f;
    private const float MONSTER_DAMAGE_GROWTH = 1.04f;

    private const float EXP_GROWTH = 1.03f;

    private const float EFFECTIVE_HP_GROWTH = 1.02f;

    // +2% of the base drop rate per step.
    private const float DROP_RATE_STEP = 0.02f;

    private const float ELEMENTAL_SHARE_BAND_1 = 0.20f; // Fire
    private const float ELEMENTAL_SHARE_BAND_2 = 0.30f; // Ice
    private const float ELEMENTAL_SHARE_BAND_3 = 0.40f; // Poison
    private const float ELEMENTAL_SHARE_BAND_4 = 0.50f; // Blood
    private const float ELEMENTAL_SHARE_MIX = 0.30f; // once mixed

    private const float HAZARD_BASE_HEALTH = 800f;
    private const float HAZARD_HEALTH_PER_LEVEL = 150f;

    // Hazard share of the level scale at tier 1...
    private const float HAZARD_TIER1_SHARE = 0.0121f;

    // ...compounding up to the rebirth band.
    private const float HAZARD_GROWTH = 1.134f;

    // Per-rebirth linear hazard-power accrual (+1% of the level scale per rebirth).
    private const float HAZARD_REBIRTH_STEP = 0.01f;

    // Resistance need climbs 0.025 per tier through tier 10, then 0.004 per tier
    // until the mixed tiers.
    private const float HAZARD_RESIST_NEED_PER_TIER = 0.025f;

    // Flat HP cost of one unit of unmet hazard resistance (20 HP per missing point).
    public const float HAZARD_SHORTFALL_PER_POINT = 20f;
    private const float HAZARD_RESIST_NEED_LATE_PER_TIER = 0.004f;
    private const float HAZARD_RESIST_NEED_MIXED = 0.18f;
    private const float HAZARD_LATE_GROWTH = 0.99f;
    private const float HAZARD_MIXED_HIT = 2f;

    /// <summary>
    /// Character level needed for first-life tiers 1..10: index i unlocks tier i + 1.
    /// </summary>
    private static readonly int[] FIRST_LIFE_LEVELS = { 10, 25, 40, 55, 70, 85, 100, 110, 120, 130 };

    /// <summary>
    /// Sized MAX_STEP + 1 so index 50 exists; steps 51..HARD_CAP_STEP are valid input but read the
    /// step-50 row through Row.
    /// </summary>
    private static readonly float[] _monsterDamageMultipliers = new float[MAX_STEP + 1];
    private static readonly float[] _effectiveHpMultipliers = new float[MAX_STEP + 1];
    private static readonly float[] _expMultipliers = new float[MAX_STEP + 1];
    private static readonly float[] _dropRateMultipliers = new float[MAX_STEP + 1];
    private static readonly float[] _elementalShares = new float[MAX_STEP + 1];
    private static readonly float[] _hazardShares = new float[MAX_STEP + 1];
    /// <summary>
    /// Quality caps stay at 80 through step 10 and reach 80 + 40 = 120 at step 50.
    /// </summary>
    private static readonly int[] _qualityCaps = new int[MAX_STEP + 1];
    private static readonly int[] _requiredProvenKills = new int[MAX_STEP + 1];
    private static readonly ElementType[] _bandElements = new ElementType[MAX_STEP + 1];

    private static readonly object _spawnRandomLock = new object();
    /// <summary>
    /// Seeded from a fresh Guid so each run rolls a different sequence; System.Random is not
    /// thread-safe, so every use goes through _spawnRandomLock.
    /// </summary>
    private static readonly System.Random _spawnRandom = new System.Random(Guid.NewGuid().GetHashCode());

    /// <summary>
    /// Off by default; while off, CombatCap and PanelCap stay at 50 and steps above 50 never reach
    /// the late-tier table.
    /// </summary>
    public static bool LateTiersOn;

    static DifficultyTable()
    {
        for (int step = MIN_STEP; step <= MAX_STEP; step++)
        {
            // Steps 0 and 1 both use exponent 0, so growth starts at step 2: damage at step 11 is
            // 1.04^10 ≈ 1.48, drops at step 50 are 1 + 0.02 × 49 = 1.98.
            int rungStartStep = Math.Max(MIN_STEP, step - 1);
            _monsterDamageMultipliers[step] = (float)Math.Pow(MONSTER_DAMAGE_GROWTH, rungStartStep);
            _effectiveHpMultipliers[step] = (float)Math.Pow(EFFECTIVE_HP_GROWTH, rungStartStep);
            _expMultipliers[step] = (float)Math.Pow(EXP_GROWTH, rungStartStep);
            _dropRateMultipliers[step] = 1f + DROP_RATE_STEP * rungStartStep;
            // +1 quality cap per step past tier 10.
            _qualityCaps[step] = QUALITY_BASE_CAP + Math.Max(0, step - STEPS_ABOVE_REBIRTH);
            _requiredProvenKills[step] = KILLS_TO_UNLOCK_NEXT_STEP;
            _elementalShares[step] = ElementalShareForStep(step);

            // Grows 13.4% per step up to step 10 (≈0.0375 there), then shrinks 1% per step and
            // doubles from step 41: step 41 ≈ 0.0375 × 0.99^31 × 2 ≈ 0.055. Step 0 has no hazard.
            _hazardShares[step] = step == MIN_STEP
                ? 0f
                : HAZARD_TIER1_SHARE
                    * (float)Math.Pow(HAZARD_GROWTH, Math.Min(step, STEPS_ABOVE_REBIRTH) - 1)
                    * (float)Math.Pow(HAZARD_LATE_GROWTH, Math.Max(0, step - STEPS_ABOVE_REBIRTH))
                    * (step >= MIX_START_STEP ? HAZARD_MIXED_HIT : 1f);

            _bandElements[step] = BandElementForStep(step);
        }
    }

    // Highest tier reachable in the first life at the given character level.
    public static int FirstLifeStep(int level)
    {
        // Walks down from the highest entry so the first match is the best tier reached: level 25
        // gives 2, level 130 or more gives 10, below 10 gives 0.
        for (int step = FIRST_LIFE_LEVELS.Length; step > 0; step--)
        {
            if (level >= FIRST_LIFE_LEVELS[step - 1])
            {
                return step;
            }
        }

        return MIN_STEP;
    }

    public static bool CanSelectTier(int rebirths)
    {
        // Tier choice opens only after the first rebirth.
        return rebirths > 0;
    }

	    public static int CombatCap => LateTiersOn ? DifficultyTable.HARD_CAP_STEP : DifficultyTable.LAST_EARNABLE_STEP;

    public static bool UsesLateTier(int step) =>
        LateTiersOn && step > DifficultyTable.LAST_EARNABLE_STEP && step <= DifficultyTable.HARD_CAP_STEP;

    public static int PanelCap => CombatCap;

    /// <summary>
    /// The upper bound follows PanelCap, so it moves with LateTiersOn.
    /// </summary>
    public static int ClampSelectable(int step) { return Math.Max(MIN_STEP, Math.Min(PanelCap, step)); }

    public static int SelectableLimit(int unlocked, int rebirths, int tierClaimedThisLife)
    {
        // Each rebirth allows one tier above 10: 30 unlocked with 5 rebirths gives 15. A claimed
        // tier above 50 caps the limit one step below it.
        int limit = Math.Min(Math.Min(unlocked, CombatCap), STEPS_ABOVE_REBIRTH + Math.Max(0, rebirths));
        if (tierClaimedThisLife > LAST_EARNABLE_STEP)
        {
            limit = Math.Min(limit, tierClaimedThisLife - 1);
        }

        // Never below 0, even when unlocked is negative.
        return Math.Max(MIN_STEP, limit);
    }

    // The tier of the logged quest claimed in the current rebirth.
    public static int TierClaimedInLife(List<QuestLogs> logs, int rebirths, Func<int, Quest> questById)
    {
        if (logs == null || rebirths < 1)
        {
            return MIN_STEP;
        }

        // Takes the first logged entry for this rebirth; any later match is ignored.
        QuestLogs log = logs.Find(entry =>
            entry != null && entry.log == QuestLogs.status.logged && entry.hunt_claim_rebirth == rebirths);
        // Uses the quest held on the log and looks it up by id only when that is null; no quest
        // gives step 0.
        Quest quest = log != null ? (log.Quest ?? questById?.Invoke(log.id)) : null;
        return quest != null ? quest.unlock_difficulty_step : MIN_STEP;
    }

    public static int Clamp(int step)
    {
        // Clamps to the 0..50 table range, not to HARD_CAP_STEP.
        return Math.Max(MIN_STEP, Math.Min(MAX_STEP, step));
    }

    public static float MonsterDamageMult(int step)
    {
        // Late-tier tuple as read here: Item1 HP, Item2 damage, Item3 EXP.
        if (UsesLateTier(step)) return LateTierCombatTable.At(step).Item2;
        // Steps below 0 or above 200 get a neutral 1.
        return IsValidStep(step) ? _monsterDamageMultipliers[Row(step)] : 1f;
    }

    // Hazard hit power at a step, scaled by character level and rebirths.
    public static float HazardHit(int step, int level, int rebirths)
    {
        if (!IsValidStep(step)) return 0f;
        // Level is clamped to 1..300. Level 100 at step 10 with no rebirths: (800 + 15000) ×
        // 0.0375 ≈ 593, plus 1% per rebirth. Steps above 50 use row 50 whatever LateTiersOn says.
        return (HAZARD_BASE_HEALTH + HAZARD_HEALTH_PER_LEVEL * Math.Max(1, Math.Min(level, 300)))
            * _hazardShares[Row(step)]
            * (1f + HAZARD_REBIRTH_STEP * Math.Max(0, rebirths));
    }

    // Resistance these hits ask of the gear profile: ramps through the rebirth band,
    // climbs slowly on the late band and is flat on the mixed tiers.
    public static float HazardResistNeed(int step)
    {
        if (!IsValidStep(step)) return 0f;
        step = Row(step);
        // Step 10 needs 0.25, step 40 needs 0.25 + 0.004 × 30 = 0.37, and every step from 41 needs
        // 0.18.
        if (step <= STEPS_ABOVE_REBIRTH) return HAZARD_RESIST_NEED_PER_TIER * step;
        if (step < MIX_START_STEP) return 0.25f + HAZARD_RESIST_NEED_LATE_PER_TIER * (step - STEPS_ABOVE_REBIRTH);
        return HAZARD_RESIST_NEED_MIXED;
    }

    public static float EffectiveHpMult(int step)
    {
        if (UsesLateTier(step)) return LateTierCombatTable.At(step).Item1;
        return IsValidStep(step) ? _effectiveHpMultipliers[Row(step)] : 1f;
    }

    public static float ExpMult(int step)
    {
        if (UsesLateTier(step)) return LateTierCombatTable.At(step).Item3;
        return IsValidStep(step) ? _expMultipliers[Row(step)] : 1f;
    }

    // Gold is not difficulty-scaled.
    public static float GoldMult(int step)
    {
        return 1f;
    }

    public static float DropRateMult(int step)
    {
        // No late-tier branch; steps 51..200 keep the step-50 multiplier of 1.98.
        return IsValidStep(step) ? _dropRateMultipliers[Row(step)] : 1f;
    }

    public static int QualityCapForStep(int step)
    {
        return IsValidStep(step) ? _qualityCaps[Row(step)] : QUALITY_BASE_CAP;
    }

    public static int RequiredRebirth(int step)
    {
        // Uses the raw step, not Row: step 60 needs 50 rebirths, matching the 10 + rebirths limit
        // in SelectableLimit.
        return IsValidStep(step) ? Math.Max(0, step - DifficultyTable.STEPS_ABOVE_REBIRTH) : 0;
    }

    public static int RequiredProvenKills(int step)
    {
        return IsValidStep(step) ? _requiredProvenKills[Row(step)] : KILLS_TO_UNLOCK_NEXT_STEP;
    }

    public static ElementType BandElement(int step)
    {
        return IsValidStep(step) ? _bandElements[Row(step)] : ElementType.Neutral;
    }

    public static bool IsMixStep(int step)
    {
        // True for every valid step from 41 up to 200.
        return IsValidStep(step) && step >= MIX_START_STEP;
    }

    public static float ElementalShare(int step)
    {
        return IsValidStep(step) ? _elementalShares[Row(step)] : 0f;
    }

    // Per-spawn element roll: the band element below MIX_START_STEP,
    // a random element from MIX_START_STEP on.
    public static ElementType RollElementForSpawn(int step)
    {
        // Invalid steps get the step-0 element, Neutral.
        if (!IsValidStep(step)) return _bandElements[0];
        if (step < MIX_START_STEP) return _bandElements[Row(step)];
        lock (_spawnRandomLock)
        {
            // The upper bound is exclusive, so the cast yields ElementType values 1 through 6,
            // never 0.
            return (ElementType)_spawnRandom.Next(1, 7);
        }
    }

    private static bool IsValidStep(int step)
    {
        return step >= MIN_STEP && step <= HARD_CAP_STEP;
    }

    private static int Row(int step)
    {
        // Past the combat cap (50) the tables hold their step-50 row.
        return Math.Min(step, DifficultyTable.MAX_STEP);
    }

    private static ElementType BandElementForStep(int step)
    {
        if (step == MIN_STEP) return ElementType.Neutral;
        if (step <= DifficultyTable.STEPS_ABOVE_REBIRTH) return ElementType.Fire;
        if (step <= 20) return ElementType.Ice;
        if (step <= 30) return ElementType.Poison;
        if (step <= 40) return ElementType.Blood;
        return ElementType.Neutral; // no band element past 40
    }

    private static float ElementalShareForStep(int step)
    {
        if (step == MIN_STEP) return 0f;
        if (step <= STEPS_ABOVE_REBIRTH) return ELEMENTAL_SHARE_BAND_1;
        if (step <= 20) return ELEMENTAL_SHARE_BAND_2;
        if (step <= 30) return ELEMENTAL_SHARE_BAND_3;
        // Steps 31..40 use the Blood share; 41 onward uses the mixed share.
        return step >= MIX_START_STEP ? ELEMENTAL_SHARE_MIX : ELEMENTAL_SHARE_BAND_4;
    }
}
