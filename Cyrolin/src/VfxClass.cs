/// <summary>
/// Pool ids of the effect pools outside VfxPlayer's own (which are numbered from 0). They must
/// differ from each other and from VfxProjectile.POOL_ID (-2).
/// </summary>
public static class VfxClass
{
    /// <summary>Floating combat numbers (VfxNumbers).</summary>
    public const int Numbers = -1;
}
