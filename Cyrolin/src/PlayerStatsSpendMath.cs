using UnityEngine;

// The spend preview as pure math: spent points in, sheet values out. A value
// stored before the per-source ledger carries no mod lines, so its mods are
// back-solved from the sheet instead.
public static class PlayerStatsSpendMath
{
    /// <summary>
    /// Two mod-free totals count as the same state when they differ by at most 0.55 plus a
    /// millionth of the state's value, so a state total of 1000 allows 0.551.
    /// </summary>
    const float SCALE_EPSILON = 0.0001f;
    const float SAME_STATE_TOLERANCE = 0.55f;
    const float SAME_STATE_RELATIVE_NOISE = 0.000001f;

    public static StatAllocation.StatTotalInputs BuildBaseInputs(
        PlayerStatsCache cache, int stat, float currentSheetValue)
    {
        int levelPoints = GetOrZero(cache.LevelPointsSpent, stat);
        int rebirthPoints = GetOrZero(cache.RebirthPointsSpent, stat);
        int trainingLevel = ProgressionLimits.TrainingLevelFromExp(
            GetOrZero(cache.TrainingExp, stat));
        var inputs = new StatAllocation.StatTotalInputs
        {
            levelPoints = levelPoints,
            rebirthPoints = rebirthPoints,
            rebirths = cache.TotalRebirths,
            trainingLevel = trainingLevel,
            trainingDivisorPerLevel = 5f,
            rebirthMultiplier = 0.04f,
            mods = 0f,
        };
        var sources = cache.GetSheetSources(
            PlayerStatCatalog.SpendableAttributeKeys[stat]);
        // Any ledger line at all, even an all-zero one, is used as is; back-solving happens only
        // when the ledger is empty.
        inputs.mods = sources.Length > 0
            ? ModsFromSheetLines(sources, stat, inputs)
            : BackSolveMods(stat, inputs, currentSheetValue);
        return inputs;
    }

    // Cache ledger lines are the server's truth, including explicit zero mods.
    // Only caches without any lines fall back to back-solving from the sheet.
    static float ModsFromSheetLines(StatSourceLine[] sources, int stat,
        StatAllocation.StatTotalInputs inputs)
    {
        float mods = 0f;
        float ledgerUnmodded = 0f;
        for (int i = 0; i < sources.Length; i++)
        {
            if (IsModKind(sources[i].kind))
                mods += sources[i].value;
            else
                ledgerUnmodded += sources[i].value;
        }
        float stateUnmodded = UnroundedWithoutMods(stat, inputs);
        // Both totals must be clear of zero so the ratio never divides by a near-zero ledger. For
        // example, ledger 100, state 100.5 and mods 20 give 20.1.
        if (Mathf.Abs(ledgerUnmodded - stateUnmodded) <= SAME_STATE_TOLERANCE
                + SAME_STATE_RELATIVE_NOISE * Mathf.Abs(stateUnmodded)
            && Mathf.Abs(ledgerUnmodded) > SCALE_EPSILON
            && Mathf.Abs(stateUnmodded) > SCALE_EPSILON)
        {
            // When the ledger's mod-free lines match the current state, its
            // mods are rescaled by the ratio of the two.
            return mods * stateUnmodded / ledgerUnmodded;
        }
        // Totals that do not match keep the ledger's mods unscaled.
        return mods;
    }

    static float UnroundedWithoutMods(int stat,
        StatAllocation.StatTotalInputs inputs)
    {
        float trainingMultiplier = StatAllocation.TrainingMultiplier(
            inputs.trainingLevel, inputs.trainingDivisorPerLevel, stat);
        return (StatAllocation.Contribution(stat, inputs.levelPoints, inputs.rebirthPoints)
            + trainingMultiplier)
            * (inputs.rebirths * inputs.rebirthMultiplier + 1f);
    }

    static bool IsModKind(StatSourceKind kind)
    {
        // Kinds 6 to 14 inclusive count as mods. Every other kind counts toward the mod-free
        // total.
        return (int)kind >= 6 && (int)kind <= 14;
    }

    static float BackSolveMods(int stat, StatAllocation.StatTotalInputs inputs,
        float currentSheetValue)
    {
        float unmodded = StatAllocation.TotalStat(stat, inputs);
        // The mods are whatever the sheet holds beyond the computed total, and this may be
        // negative. A sheet of 120 over a total of 100 gives 20.
        return currentSheetValue - unmodded;
    }

    // Which derived stats each attribute feeds.
    public static PlayerStatKey[] DerivedFor(PlayerStatKey attribute)
    {
        return DerivedStatFormula.DerivedFor(attribute);
    }

    // A derived stat's sheet value if the given attribute were `attributeAfter`.
    // `attributeAfter` is read off the attribute's own sheet row, mods and all.
    public static float PreviewDerived(PlayerStatsCache cache,
        PlayerStatKey attribute, PlayerStatKey derived, float attributeAfter)
    {
        StatSheetEntry derivedEntry, attributeEntry;
        // With no derived row the preview is 0. With no attribute row the derived value stays at
        // its current sheet value.
        if (!cache.TryGetSheetEntry(derived, out derivedEntry))
            return 0f;
        if (!cache.TryGetSheetEntry(attribute, out attributeEntry))
            return derivedEntry.value;
        float rate = DerivedStatFormula.RateFor(
            DerivedStatFormula.Rates(cache.PlayerClassName), attribute);
        return DerivedStatFormula.PreviewFromSheet(derived, derivedEntry.value,
            cache.GetSheetSources(derived), attributeEntry.value,
            attributeAfter, rate);
    }

    static int GetOrZero(int[] array, int index)
    {
        // A null array or an out-of-range index reads as no points spent.
        if (array == null || index < 0 || index >= array.Length)
            return 0;
        return array[index];
    }

    static long GetOrZero(long[] array, int index)
    {
        if (array == null || index < 0 || index >= array.Length)
            return 0L;
        return array[index];
    }
}
