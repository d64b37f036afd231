/*
 * Decides which dyes a player owns. Keep is always owned, and any other dye only in dye
 * development mode, optionally narrowed by a filter that receives keys prefixed "metal:" or
 * "exotic:". DyeOwnership.Current holds the shared instance.
 */
using UnityEngine;

public static class DyeOwnership
{
    public static IDyeOwnership Current = new BetaDyeOwnership();
}

public sealed class BetaDyeOwnership : IDyeOwnership
{
    private readonly System.Func<string, bool> filter;

    public BetaDyeOwnership(System.Func<string, bool> filter = null) => this.filter = filter;

    public bool Owns(string dye, bool metal)
    {
        if (dye == PlayerDyeSelection.Keep) return true;
        if (!PlayerAnimatorC.DyeDevEnabled) return false;
        return filter == null || filter((metal ? "metal:" : "") + dye);
    }

    public bool OwnsExotic(string dye)
        => PlayerAnimatorC.DyeDevEnabled && (filter == null || filter("exotic:" + dye));
}
