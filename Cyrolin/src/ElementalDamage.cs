using System;

/// <summary>
/// One element's share of a hit. Travels as element, then magnitude.
/// </summary>
[Serializable]
public struct ElementalDamage
{
    public ElementType element;
    public float magnitude;
}
