/// <summary>
/// Defines eleven PvP item mods with contiguous ids 46..56, each with a base value and a cap; ids
/// outside that range get 0 for both. CRIT_GUARD, EXECUTION and CARRIER_HUNTER share OUTGOING_CAP
/// (12). CandidatePool walks the whole id range and keeps only the mods that
/// OrbRewardRules.CanRollMod accepts, so what can actually roll depends on that rule.
/// </summary>
public static class PvpItemMods
{
    public const int PLAYER_DAMAGE = 46;
    public const int PHYSICAL_GUARD = 47;
    public const int MAGICAL_GUARD = 48;
    public const int ELEMENTAL_GUARD = 49;
    public const int PLAYER_CRIT = 50;
    public const int CRIT_GUARD = 51;
    public const int EXECUTION = 52;
    public const int CARRIER_HUNTER = 53;
    public const int LEECH = 54;
    public const int SLOW_RESIST = 55;
    public const int CONTROL_RESIST = 56;
    public const float OUTGOING_CAP = 12f;

    public static bool IsMod(int mod) { return mod >= PLAYER_DAMAGE && mod <= CONTROL_RESIST; }

    public static float BaseValue(int mod)
    {
        switch (mod)
        {
            case PLAYER_DAMAGE: case PHYSICAL_GUARD: case MAGICAL_GUARD: case ELEMENTAL_GUARD: return 2f;
            case PLAYER_CRIT: case LEECH: return 1f;
            case CRIT_GUARD: case CARRIER_HUNTER: return 3f;
            case EXECUTION: case CONTROL_RESIST: return 4f;
            case SLOW_RESIST: return 5f;
            default: return 0f;
        }
    }

    public static float Cap(int mod)
    {
        switch (mod)
        {
            case PLAYER_DAMAGE: return 8f;
            case PHYSICAL_GUARD: case MAGICAL_GUARD: case ELEMENTAL_GUARD: return 10f;
            case PLAYER_CRIT: return 4f;
            case CRIT_GUARD: case EXECUTION: case CARRIER_HUNTER: return OUTGOING_CAP;
            case LEECH: return 3f;
            case SLOW_RESIST: return 20f;
            case CONTROL_RESIST: return 16f;
            default: return 0f;
        }
    }

    public static System.Collections.Generic.List<int> CandidatePool()
    {
        System.Collections.Generic.List<int> mods = new System.Collections.Generic.List<int>();
        for (int mod = PLAYER_DAMAGE; mod <= CONTROL_RESIST; mod++)
            if (OrbRewardRules.CanRollMod(mod)) mods.Add(mod);
        return mods;
    }
}
