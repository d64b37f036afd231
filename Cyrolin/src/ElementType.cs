/// <summary>
/// Damage elements, codes 0 to 6 with no gaps (ElementDefinitions). Travels as an int.
/// </summary>
public enum ElementType
{
    Neutral,
    Fire,
    Ice,
    Poison,
    Blood,
    Chaos,
    Soul,
}
