/*
 * Turns elemental attack components into final damage numbers and checks its own math at startup.
 * Each component's magnitude is scaled by a factor built from three inputs: the defender's
 * per-element resistance, the attacker's per-element penetration and a resistance cap.
 * ResolveElemental runs that per-component path over an array and sums the results. Bad inputs
 * (null profiles, short arrays, out-of-range elements, NaN or infinite numbers) are mapped to
 * neutral values and flagged as tripwire hits instead of throwing. A self-check runs once before
 * the first scene loads, calls the public resolvers on fixed probe profiles and logs a report; no
 * state is kept between calls.
 */
using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Central per-element rule home.
///
/// Holds the element code range and the attack → resist → damage resolution that every
/// elemental attack goes through.
///
/// Pure C#. Deterministic: no UnityEngine.Random. Safe with missing data: every input falls
/// back to a neutral default and the resolve functions return 0 instead of throwing on null sides.
///
/// Formula:
/// effectiveResistance = min(resist - penetration, resistCap); factor = clamp(1 - effective, 0, tripwire)
///
/// Conventions:
/// - Named clamp endpoints <see cref="MIN_DAMAGE_FACTOR"/> (= 0f) and
///   <see cref="ELEMENTAL_FACTOR_TRIPWIRE"/> (= 3f absurd-factor limit).
/// - Tripwire hits are counted into <see cref="ElementalResolveResult.TripwireHits"/>.
/// - <see cref="ResolveElemental"/> consumes a finished <see cref="ElementResistances"/> object only
///   (one float per ElementType entry) and is the same function for every attacker and defender.
/// </summary>
public static class ElementDefinitions
{
    /// <summary>Lowest valid <see cref="ElementType"/> code (inclusive).</summary>
    public const int MIN_CODE = 0;
    /// <summary>Highest valid <see cref="ElementType"/> code (inclusive).</summary>
    public const int MAX_CODE = 6;
    /// <summary>Number of element codes (MAX_CODE - MIN_CODE + 1).</summary>
    public const int ELEMENT_COUNT = 7;
    /// <summary>
    /// Player-target resistance cap.
    /// </summary>
    public const float PLAYER_RESIST_CAP = 0.8f;
    /// <summary>Uncapped resist cap.</summary>
    public const float RESIST_CAP_NONE = float.PositiveInfinity;
    /// <summary>Lower endpoint of the damage-factor clamp.</summary>
    public const float MIN_DAMAGE_FACTOR = 0f;
    /// <summary>
    /// Upper endpoint of the damage-factor clamp. A factor above it is treated as a data/rule
    /// violation (negative resist driving factor &gt; 3): it is clamped to this value and
    /// counted as a tripwire hit.
    /// </summary>
    public const float ELEMENTAL_FACTOR_TRIPWIRE = 3f;

    /// <summary>
    /// Validate and convert an integer code to an <see cref="ElementType"/>.
    /// Returns false (and outputs <see cref="ElementType.Neutral"/>) for an out-of-range code.
    /// </summary>
    public static bool TryFromCode(int code, out ElementType element)
    {
        // Codes outside 0..6 are rejected here. Inside the range, the cast relies on the enum
        // having a member for each code, which CheckEnumShape confirms at boot.
        if (code < MIN_CODE || code > MAX_CODE)
        {
            // The out value is set to Neutral on failure, so callers such as FromCodeOrNeutral can
            // use it without checking the return value.
            element = ElementType.Neutral;
            return false;
        }

        element = (ElementType)code;
        return true;
    }

    /// <summary>
    /// Convert an integer code to an <see cref="ElementType"/>, falling back to
    /// <see cref="ElementType.Neutral"/> for an out-of-range code.
    /// </summary>
    public static ElementType FromCodeOrNeutral(int code)
    {
        // The success flag is dropped because TryFromCode already writes Neutral into the out
        // value for a bad code: code 9 yields Neutral, while code 3 yields (ElementType)3.
        TryFromCode(code, out ElementType element);
        return element;
    }

    /// <summary>
    /// Raw (unclamped) resistance read: returns values[(int)element], or 0f when
    /// resistances is null, values is null, element is out of range, or the slot is short.
    /// </summary>
    public static float GetRawResistance(ElementType element, ElementResistances resistances)
    {
        // Every missing piece of data reads as 0 resistance, which later makes the factor 1 and
        // leaves damage unchanged.
        if (resistances == null || resistances.values == null)
        {
            return 0f;
        }

        int code = (int)element;
        // The upper bound is the array length, not MAX_CODE, so a short array reads 0 for any code
        // past its end; a one-slot array serves only code 0. A negative code from a bad cast also
        // returns 0.
        if (code < MIN_CODE || code >= resistances.values.Length)
        {
            return 0f;
        }

        return resistances.values[code];
    }

    /// <summary>
    /// Effective resistance = min(resist - penetration, resistCap), using the same
    /// neutral defaults as <see cref="GetRawResistance"/> for null inputs.
    /// Non-finite resist/penetration values fall back to 0.
    /// </summary>
    public static float GetEffectiveResistance(ElementType element, ElementResistances resistances, ElementResistances penetration, float resistCap)
    {
        // The tripwire flag is discarded here; ResolveElemental is the path that counts it.
        return GetEffectiveResistanceInternal(element, resistances, penetration, resistCap, out _);
    }

    /// <summary>
    /// Resolved final value for one component: magnitude * clamp(1 - effective, 0, tripwire).
    /// Inert when the component magnitude is 0. No per-hit diagnostics are emitted.
    /// </summary>
    public static float ResolveComponent(ElementalDamage component, ElementResistances resistances, ElementResistances penetration, float resistCap)
    {
        // Uses the same path ResolveElemental uses per component, minus the flag and factor.
        // Example: magnitude 100, resist 0.5, penetration 0.2 and cap 0.8 give effective 0.3,
        // factor 0.7 and a result of 70.
        return ResolveComponentInternal(component, resistances, penetration, resistCap, out _, out _);
    }

    /// <summary>
    /// Resolve the complete elemental side of a hit. Side-agnostic: call once with the
    /// attacker's <see cref="ElementalDamage"/>[] + penetration and the defender's
    /// <see cref="ElementResistances"/> + resist cap. Null/empty <paramref name="components"/>
    /// returns a zero <see cref="ElementalResolveResult"/>.
    /// </summary>
    public static ElementalResolveResult ResolveElemental(ElementalDamage[] components, ElementResistances resistances, ElementResistances penetration, float resistCap)
    {
        // Returning default gives Total, ComponentCount and TripwireHits of 0, which
        // CheckEmptyAggregate asserts.
        if (components == null || components.Length == 0)
        {
            return default;
        }

        float total = 0f;
        int contributors = 0;
        int tripwireHits = 0;
        // This starts at 0, and every factor from ComputeClampedFactor is at least 0. So it ends
        // as the largest factor among contributing components, or 0 when none contribute.
        float maxEffective = 0f;
        foreach (ElementalDamage component in components)
        {
            float dealt = ResolveComponentInternal(component, resistances, penetration, resistCap, out bool tripwire, out float factor);
            // A tripwire is counted once per component, however many of its inputs were bad. It is
            // counted even for components that then contribute nothing, such as one with a NaN
            // magnitude.
            if (tripwire)
            {
                tripwireHits++;
            }

            float magnitude = component.magnitude;
            // Only finite positive magnitudes count as contributors; zero, negative and non-finite
            // ones were resolved above but add nothing to the total or the count.
            if (!float.IsNaN(magnitude) && !float.IsInfinity(magnitude) && magnitude > 0f)
            {
                total += dealt;
                contributors++;
                if (factor > maxEffective)
                {
                    maxEffective = factor;
                }
            }
        }

        return new ElementalResolveResult(total, contributors, tripwireHits, maxEffective);
    }

    /// <summary>
    /// Penetration is subtracted before the cap is applied, so the cap limits the result after
    /// penetration: resist 0.95, penetration 0.2 and cap 0.8 give min(0.75, 0.8) = 0.75.
    /// Penetration larger than resistance makes the result negative, which later raises damage
    /// above the magnitude.
    /// </summary>
    private static float GetEffectiveResistanceInternal(ElementType element, ElementResistances resistances, ElementResistances penetration, float resistCap, out bool tripwireHit)
    {
        tripwireHit = false;

        float raw = GetRawResistance(element, resistances);
        // A non-finite resistance is replaced by 0 and flagged, so one bad slot neither zeroes nor
        // blows up the hit; penetration gets the same treatment just below.
        if (float.IsNaN(raw) || float.IsInfinity(raw))
        {
            tripwireHit = true;
            raw = 0f;
        }

        float defensePenetration = GetRawResistance(element, penetration);
        if (float.IsNaN(defensePenetration) || float.IsInfinity(defensePenetration))
        {
            tripwireHit = true;
            defensePenetration = 0f;
        }

        // With RESIST_CAP_NONE (positive infinity), the min keeps any finite difference, so no cap
        // applies.
        return Mathf.Min(raw - defensePenetration, resistCap);
    }

    /// <summary>
    /// Maps effective resistance to a multiplier in [0, 3]. Effective 0.8 gives 0.2; effective 1.5
    /// gives -0.5, clamped to 0; effective -2.5 gives 3.5, clamped to 3 with a tripwire.
    /// </summary>
    private static float ComputeClampedFactor(float effective, out bool tripwireHit)
    {
        tripwireHit = false;
        float factor = 1f - effective;
        // This triggers only when effective itself is non-finite, for instance when resist minus
        // penetration overflows under an infinite cap. The fallback factor 1 leaves the magnitude
        // unchanged.
        if (float.IsNaN(factor) || float.IsInfinity(factor))
        {
            tripwireHit = true;
            return 1f;
        }

        // A factor below 0 is clamped without a tripwire, so resistance above 1 yields 0 damage
        // rather than a negative amount.
        if (factor < MIN_DAMAGE_FACTOR)
        {
            return MIN_DAMAGE_FACTOR;
        }

        // Effective resistance below -2 reaches this branch; the factor is held at 3 and flagged.
        if (factor > ELEMENTAL_FACTOR_TRIPWIRE)
        {
            tripwireHit = true;
            return ELEMENTAL_FACTOR_TRIPWIRE;
        }

        return factor;
    }

    /// <summary>
    /// Magnitude is checked first. A non-finite magnitude returns 0 with a tripwire before any
    /// resistance lookup, and a non-positive one returns 0 with factor 0 and no tripwire.
    /// </summary>
    private static float ResolveComponentInternal(ElementalDamage component, ElementResistances resistances, ElementResistances penetration, float resistCap, out bool tripwireHit, out float factor)
    {
        tripwireHit = false;
        factor = 0f;

        float magnitude = component.magnitude;
        if (float.IsNaN(magnitude) || float.IsInfinity(magnitude))
        {
            // NaN or infinite magnitudes produce 0 damage rather than propagating a non-finite
            // result.
            tripwireHit = true;
            return 0f;
        }

        // Negative magnitudes are treated like 0, so negative resistance cannot flip them into a
        // different sign of damage.
        if (magnitude <= 0f)
        {
            return 0f;
        }

        float effective = GetEffectiveResistanceInternal(component.element, resistances, penetration, resistCap, out bool resistanceTripwire);
        factor = ComputeClampedFactor(effective, out bool factorTripwire);
        // Either source of bad input marks the component; ResolveElemental then counts it once.
        tripwireHit = resistanceTripwire || factorTripwire;
        return magnitude * factor;
    }

    /// <summary>
    /// Invariant self-check. Each failing check logs a warning through Debug.LogWarning;
    /// the summary is written into <paramref name="report"/> for the caller to log.
    /// </summary>
    public static bool SelfCheck(out string report)
    {
        // Each check is called before the &&, so every check runs and logs its own warning even
        // after an earlier one fails. Writing ok && Check() instead would skip the remaining
        // checks after the first failure.
        bool ok = true;
        ok = CheckEnumShape() && ok;
        ok = CheckConstants() && ok;
        ok = CheckZeroMagnitude() && ok;
        ok = CheckNoOpInvariant() && ok;
        ok = CheckCapBehaviour() && ok;
        ok = CheckNegativeResistance() && ok;
        ok = CheckPenetration() && ok;
        ok = CheckOvercapAndSafety() && ok;
        ok = CheckEmptyAggregate() && ok;
        ok = CheckNonFiniteInputs() && ok;
        ok = CheckAggregateSum() && ok;
        ok = CheckOvercapProtectsAgainstPenetration() && ok;
        // The report is built after all checks and recomputes its own sample values, so its
        // summary part does not depend on which checks failed.
        report = BuildReport(ok);
        return ok;
    }

    private static bool CheckEnumShape()
    {
        // The code below needs exactly ELEMENT_COUNT values, each in [MIN_CODE, MAX_CODE], with
        // every code present.
        var values = Enum.GetValues(typeof(ElementType));
        bool countOk = values.Length == ELEMENT_COUNT;
        bool[] seen = new bool[ELEMENT_COUNT];
        foreach (ElementType value in values)
        {
            int code = (int)value;
            // This is tested before seen[code] is written, because an out-of-range code would
            // index past the seven-slot array.
            if (code < MIN_CODE || code > MAX_CODE)
            {
                Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] enum value out of range expected [{MIN_CODE},{MAX_CODE}] actual={code}"));
                return false;
            }

            seen[code] = true;
        }

        // Count is tested after the range loop. With seven in-range values and the right count, a
        // missing code can only come from duplicates, which the gap scan catches.
        if (!countOk)
        {
            Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] enum count mismatch expected={ELEMENT_COUNT} actual={values.Length}"));
            return false;
        }

        foreach (bool each in seen)
        {
            if (!each)
            {
                Debug.LogWarning("[WARNING][ElementDefinitions][SelfCheck] enum has a gap — not contiguous over [MIN_CODE,MAX_CODE]");
                return false;
            }
        }

        return true;
    }

    private static bool CheckConstants()
    {
        // Checks only that the player cap is finite, the factor floor is 0 and the tripwire is
        // above 1, so an unmodified factor of 1 is never clamped.
        bool capInRange = !float.IsNaN(PLAYER_RESIST_CAP) && !float.IsInfinity(PLAYER_RESIST_CAP);
        bool minEq = MIN_DAMAGE_FACTOR == 0f;
        bool tripSufficient = ELEMENTAL_FACTOR_TRIPWIRE > 1f;
        if (!capInRange || !minEq || !tripSufficient)
        {
            Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] constant invariant broken expected cap in (0,1), none>cap, tripwire>1 actual cap={PLAYER_RESIST_CAP} none={RESIST_CAP_NONE} tripwire={ELEMENTAL_FACTOR_TRIPWIRE}"));
            return false;
        }

        return true;
    }

    private static bool CheckZeroMagnitude()
    {
        // Zero magnitude must give 0 for each enum value, both with no profile and with 0.5 in
        // every slot.
        var resistsFull = BuildFullTestProfile(0.5f);
        foreach (ElementType each in (ElementType[])Enum.GetValues(typeof(ElementType)))
        {
            float dealtNull = ResolveComponent(Make(each, 0f), null, null, PLAYER_RESIST_CAP);
            float dealtFull = ResolveComponent(Make(each, 0f), resistsFull, null, PLAYER_RESIST_CAP);
            if (dealtNull != 0f || dealtFull != 0f)
            {
                Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] zero-magnitude invariant broken expected 0 actual element={each} withNull={dealtNull} withFull={dealtFull}"));
                return false;
            }
        }

        return true;
    }

    private static bool CheckNoOpInvariant()
    {
        foreach (ElementType each in (ElementType[])Enum.GetValues(typeof(ElementType)))
        {
            // With null resistances and penetration, effective is min(0, 0.8) = 0 and the factor
            // is exactly 1, so exact equality to 137.25 is expected.
            float dealt = ResolveComponent(Make(each, 137.25f), null, null, PLAYER_RESIST_CAP);
            if (dealt != 137.25f)
            {
                Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] no-op invariant broken expected={137.25f} actual={dealt} element={each}"));
                return false;
            }
        }

        return true;
    }

    private static bool CheckCapBehaviour()
    {
        ElementType probe = ElementType.Fire;
        // 100 × (1 − 0.8) = 20. Resistance at the cap and 0.95 under the player cap both clamp to
        // 0.8 and must give 20. Uncapped 0.95 gives factor 0.05, which is 5, and must be lower.
        // The expected value follows the resolver's float steps because the comparisons are exact.
        float expected = 100f * (1f - PLAYER_RESIST_CAP);
        float dealtAtCap = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, PLAYER_RESIST_CAP), null, PLAYER_RESIST_CAP);
        float dealtOverPlayerCap = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, 0.95f), null, PLAYER_RESIST_CAP);
        float dealtOverUncapped = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, 0.95f), null, RESIST_CAP_NONE);
        if (dealtAtCap != expected || dealtOverPlayerCap != expected || dealtOverUncapped >= dealtOverPlayerCap)
        {
            Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] cap invariant broken expected atCap=overCapPlayerCap={expected:F2} and overCapUncapped<overCapPlayerCap actual atCap={dealtAtCap:F2} overCapPlayerCap={dealtOverPlayerCap:F2} overCapUncapped={dealtOverUncapped:F2}"));
            return false;
        }

        return true;
    }

    private static bool CheckNegativeResistance()
    {
        ElementType probe = ElementType.Ice;
        // Resistance -0.5 gives factor 1.5, so 100 becomes 150.
        float dealtNegative = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, -0.5f), null, PLAYER_RESIST_CAP);
        if (dealtNegative != 150f)
        {
            Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] negative resistance invariant broken expected={150f:F2} actual={dealtNegative:F2}"));
            return false;
        }

        float[] resistBand = { -0.5f, 0f, 0.5f, PLAYER_RESIST_CAP };
        // Starting at positive infinity lets the first band entry pass; the band should then yield
        // 150, 100, 50 and 20.
        float previous = float.PositiveInfinity;
        foreach (float r in resistBand)
        {
            float dealt = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, r), null, PLAYER_RESIST_CAP);
            if (dealt >= previous)
            {
                Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] monotonicity invariant broken expected strictly decreasing over resist band actual r={r:F2} dealt={dealt:F2} previous={previous:F2}"));
                return false;
            }

            previous = dealt;
        }

        return true;
    }

    private static bool CheckPenetration()
    {
        ElementType probe = ElementType.Poison;
        // Resist 0.5 minus penetration 0.2 gives effective 0.3 under the 0.8 cap, so 70 is
        // expected.
        float expected = 100f * (1f - Mathf.Min(0.3f, PLAYER_RESIST_CAP));
        float dealt = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, 0.5f), BuildSingleResistance(probe, 0.2f), PLAYER_RESIST_CAP);
        if (dealt != expected)
        {
            Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] penetration invariant broken expected={expected:F2} actual={dealt:F2}"));
            return false;
        }

        return true;
    }

    private static bool CheckOvercapAndSafety()
    {
        ElementType probe = ElementType.Blood;
        // Resistance 1.5 with no cap gives factor -0.5, which must clamp to 0.
        float overcapDealt = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, 1.5f), null, RESIST_CAP_NONE);
        if (overcapDealt != 0f)
        {
            Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] overcap invariant broken expected=0 actual={overcapDealt:F2}"));
            return false;
        }

        // exception safety: out-of-range element and short values array fall back to neutral via GetRawResistance
        try
        {
            // Element code 99 is past the seven-slot array, so GetRawResistance reads 0 and the
            // full 100 comes through.
            float unknown = ResolveComponent(Make((ElementType)99, 100f), BuildSingleResistance(probe, 0.5f), null, PLAYER_RESIST_CAP);
            if (unknown != 100f)
            {
                Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] out-of-range element invariant broken expected={100f:F2} actual={unknown:F2}"));
                return false;
            }

            // A one-slot array covers only code 0; the Chaos probe is expected to fall past it and
            // read 0.
            var shortValues = new ElementResistances { values = new float[] { 0.5f } };
            float shortCase = ResolveComponent(Make(ElementType.Chaos, 100f), shortValues, null, PLAYER_RESIST_CAP);
            if (shortCase != 100f)
            {
                Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] short values array invariant broken expected={100f:F2} actual={shortCase:F2}"));
                return false;
            }
        }
        catch (Exception ex)
        {
            // Any exception from the lookups counts as a failed check instead of escaping
            // SelfCheck.
            Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] safety invariant threw expected no exception actual={ex.Message}"));
            return false;
        }

        return true;
    }

    private static bool CheckEmptyAggregate()
    {
        // Both the null array and the empty array must give zero Total, ComponentCount and
        // TripwireHits.
        ElementalResolveResult nullCase = ResolveElemental(null, null, null, PLAYER_RESIST_CAP);
        ElementalResolveResult emptyCase = ResolveElemental(Array.Empty<ElementalDamage>(), null, null, PLAYER_RESIST_CAP);
        if (nullCase.Total != 0f || nullCase.ComponentCount != 0 || nullCase.TripwireHits != 0
            || emptyCase.Total != 0f || emptyCase.ComponentCount != 0 || emptyCase.TripwireHits != 0)
        {
            Debug.LogWarning("[WARNING][ElementDefinitions][SelfCheck] empty-aggregate invariant broken expected all-zero result for null/empty components");
            return false;
        }

        return true;
    }

    private static bool CheckNonFiniteInputs()
    {
        ElementType probe = ElementType.Soul;
        // NaN or infinite resistance and NaN penetration are read as 0, so those three cases give
        // 100. NaN and infinite magnitudes give 0. The check only demands finite results.
        float nanResistance = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, float.NaN), null, PLAYER_RESIST_CAP);
        float infResistance = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, float.PositiveInfinity), null, PLAYER_RESIST_CAP);
        float nanPenetration = ResolveComponent(Make(probe, 100f), null, BuildSingleResistance(probe, float.NaN), PLAYER_RESIST_CAP);
        float nanMagnitude = ResolveComponent(Make(probe, float.NaN), null, null, PLAYER_RESIST_CAP);
        float infMagnitude = ResolveComponent(Make(probe, float.PositiveInfinity), null, null, PLAYER_RESIST_CAP);
        if (!IsFinite(nanResistance) || !IsFinite(infResistance) || !IsFinite(nanPenetration) || !IsFinite(nanMagnitude) || !IsFinite(infMagnitude))
        {
            Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] non-finite input invariant broken expected all finite actual nanResistance={nanResistance} infResistance={infResistance} nanPenetration={nanPenetration} nanMagnitude={nanMagnitude} infMagnitude={infMagnitude}"));
            return false;
        }

        return true;
    }

    private static bool CheckAggregateSum()
    {
        ElementalDamage[] components = { Make(ElementType.Fire, 40f), Make(ElementType.Ice, 25f), Make(ElementType.Poison, 10f) };
        // Each component sees resist 0.3 minus penetration 0.05, which is 0.25, so the factor is
        // 0.75 and the total is about 30 + 18.75 + 7.5 = 56.25. The expected total is summed from
        // ResolveComponent in the same order, since the comparison is exact.
        ElementResistances resists = BuildFullTestProfile(0.3f);
        ElementResistances penetration = BuildFullTestProfile(0.05f);
        float expectedTotal = 0f;
        foreach (ElementalDamage component in components)
        {
            expectedTotal += ResolveComponent(component, resists, penetration, PLAYER_RESIST_CAP);
        }

        ElementalResolveResult result = ResolveElemental(components, resists, penetration, PLAYER_RESIST_CAP);
        if (result.Total != expectedTotal || result.ComponentCount != components.Length)
        {
            Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] aggregate-sum invariant broken expected total={expectedTotal:F2} count={components.Length} actual total={result.Total:F2} count={result.ComponentCount}"));
            return false;
        }

        return true;
    }

    private static bool CheckOvercapProtectsAgainstPenetration()
    {
        ElementType probe = ElementType.Chaos;
        // Both profiles get 0.2 penetration. The cap applies after the subtraction, so the
        // over-capped defender keeps more resistance.
        float overCappedDealt = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, 0.95f), BuildSingleResistance(probe, 0.2f), PLAYER_RESIST_CAP);
        float atCapDealt = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, PLAYER_RESIST_CAP), BuildSingleResistance(probe, 0.2f), PLAYER_RESIST_CAP);
        float expectedOvercapped = 100f * (1f - Mathf.Min(0.75f, PLAYER_RESIST_CAP)); // min(0.95-0.2, 0.8) = 0.75 → 0.25f
        float expectedAtCap = 100f * (1f - Mathf.Min(0.6f, PLAYER_RESIST_CAP)); // min(0.8-0.2, 0.8) = 0.6 → 0.4f
        if (overCappedDealt != expectedOvercapped || atCapDealt != expectedAtCap || overCappedDealt >= atCapDealt)
        {
            Debug.LogWarning(FormattableString.Invariant($"[WARNING][ElementDefinitions][SelfCheck] overcap-vs-penetration invariant broken expected overcapped={expectedOvercapped:F2} atCap={expectedAtCap:F2} and overcapped<atCap actual overcapped={overCappedDealt:F2} atCap={atCapDealt:F2}"));
            return false;
        }

        return true;
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static ElementalDamage Make(ElementType element, float magnitude)
    {
        return new ElementalDamage { element = element, magnitude = magnitude };
    }

    /// <summary>
    /// The element's code must be below ELEMENT_COUNT, or the write throws; every other slot stays
    /// 0.
    /// </summary>
    private static ElementResistances BuildSingleResistance(ElementType element, float value)
    {
        float[] values = new float[ELEMENT_COUNT];
        values[(int)element] = value;
        return new ElementResistances { values = values };
    }

    private static ElementResistances BuildFullTestProfile(float value)
    {
        float[] values = new float[ELEMENT_COUNT];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = value;
        }

        return new ElementResistances { values = values };
    }

    private static string BuildReport(bool ok)
    {
        ElementType probe = ElementType.Fire;
        // When the math holds, these four probes give 100, 20, 150 and 0, and they appear in every
        // report.
        float noopDealt = ResolveComponent(Make(probe, 100f), null, null, PLAYER_RESIST_CAP);
        float capDealt = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, PLAYER_RESIST_CAP), null, PLAYER_RESIST_CAP);
        float negativeDealt = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, -0.5f), null, PLAYER_RESIST_CAP);
        float overcapDealt = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, 1.5f), null, RESIST_CAP_NONE);
        // Invariant culture keeps the decimal separator a point whatever the machine's locale.
        string summary = $"elements={ELEMENT_COUNT} cap={PLAYER_RESIST_CAP.ToString("F2", CultureInfo.InvariantCulture)} tripwire={ELEMENTAL_FACTOR_TRIPWIRE.ToString("F2", CultureInfo.InvariantCulture)} p[m=100,r=0.00]={noopDealt.ToString("F2", CultureInfo.InvariantCulture)} p[m=100,r=0.80,playerCap]={capDealt.ToString("F2", CultureInfo.InvariantCulture)} p[m=100,r=-0.50]={negativeDealt.ToString("F2", CultureInfo.InvariantCulture)} p[m=100,r=1.50,uncapped]={overcapDealt.ToString("F2", CultureInfo.InvariantCulture)}";
        if (ok)
        {
            return $"[INFO][ElementDefinitions][SelfCheck] ok {summary}";
        }

        // On failure, a table of Fire damage for magnitude 100 is appended. It covers resistances
        // from -1 to 1.5, under both the player cap and no cap, one line per resistance.
        float[] resistBand = { -1f, -0.5f, 0f, 0.25f, 0.5f, PLAYER_RESIST_CAP, 0.95f, 1f, 1.5f };
        string detail = string.Empty;
        foreach (float r in resistBand)
        {
            float dealt = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, r), null, PLAYER_RESIST_CAP);
            float uncapped = ResolveComponent(Make(probe, 100f), BuildSingleResistance(probe, r), null, RESIST_CAP_NONE);
            string row = $"r={r.ToString("F2", CultureInfo.InvariantCulture)} playerCap={dealt.ToString("F2", CultureInfo.InvariantCulture)} uncapped={uncapped.ToString("F2", CultureInfo.InvariantCulture)}";
            // The first row starts the string and later rows are joined with newlines, so no
            // leading blank line appears.
            detail = detail.Length == 0 ? row : $"{detail}\n{row}";
        }

        return $"[WARNING][ElementDefinitions][SelfCheck] FAILED {summary}\n{detail}";
    }

    /// <summary>
    /// Runs the invariant self-check once before the first scene loads and logs the
    /// pass/fail summary.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void RunBootSelfCheck()
    {
        // Unity runs this after assemblies load and before the first scene's Awake calls. Failed
        // checks have already logged their own warnings, so this adds the summary at Info or
        // Warning level.
        if (SelfCheck(out string selfCheckReport))
        {
            Debug.Log(selfCheckReport);
        }
        else
        {
            Debug.LogWarning(selfCheckReport);
        }
    }
}
