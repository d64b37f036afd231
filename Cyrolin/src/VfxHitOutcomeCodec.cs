using System.Linq;

// Hit outcome wire encoding: the outcome kind in the low four bits
// (miss before block before crit), blood as a separate flag.
public static class VfxHitOutcomeCodec
{
    /// <summary>
    /// Bit 4 (value 16) lies outside KIND_MASK, so outcome kinds must stay below 16.
    /// </summary>
    public const byte BLOOD = 1 << 4;
    private const byte KIND_MASK = 0x0F;

    public static byte From(
        bool crit,
        bool dodged,
        long damage,
        bool blocked,
        ElementalDamage[] parts)
    {
        // A dodge outranks a block and a block outranks a crit; a crit with zero or negative
        // damage shows as a plain hit.
        VfxHitOutcome kind =
            dodged ? VfxHitOutcome.Miss
            : blocked ? VfxHitOutcome.Block
            : crit && damage > 0 ? VfxHitOutcome.Crit
            : VfxHitOutcome.Hit;
        byte encoded = (byte)kind;
        if (HasBlood(parts))
            encoded |= BLOOD;
        return encoded;
    }

    public static VfxHitOutcome Kind(byte value)
        => (VfxHitOutcome)(value & KIND_MASK);

    public static bool IsBlood(byte value)
        => (value & BLOOD) != 0;

    /// <summary>
    /// Blood needs a positive, finite magnitude; NaN fails the &gt; 0 test, and a null array gives
    /// no blood.
    /// </summary>
    private static bool HasBlood(ElementalDamage[] parts)
        => parts != null && parts.Any(part =>
            part.element == ElementType.Blood &&
            part.magnitude > 0f &&
            !float.IsInfinity(part.magnitude));
}
