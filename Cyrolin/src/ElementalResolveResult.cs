/*
 * Immutable value that bundles four figures, all set once through the constructor: a float total,
 * two int counts and a float maximum factor.
 */
using UnityEngine;
using UnityEngine.UIElements;

public readonly struct ElementalResolveResult
{
    public readonly float Total;
    public readonly int ComponentCount;
    public readonly int TripwireHits;
    public readonly float MaxFactor;

    public ElementalResolveResult(float total, int componentCount, int tripwireHits, float maxFactor)
    {
        Total = total;
        ComponentCount = componentCount;
        TripwireHits = tripwireHits;
        MaxFactor = maxFactor;
    }
}
