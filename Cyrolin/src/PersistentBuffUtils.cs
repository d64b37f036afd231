/// <summary>
/// Turns persistent buff data into text for display. GetDisplayName maps each buff type to a
/// readable label, and FormatTime turns a remaining-seconds count into a short duration string. The
/// two methods share no state.
/// </summary>
public static class PersistentBuffUtils
{
    public static string GetDisplayName(PersistentBuffType buffType)
    {
        switch (buffType)
        {
            case PersistentBuffType.Speed:        return "Move Speed";
            case PersistentBuffType.HpRegen:      return "HP Regen";
            case PersistentBuffType.MpRegen:      return "MP Regen";
            case PersistentBuffType.CritChance:   return "Crit Chance";
            case PersistentBuffType.CritDamage:   return "Crit Damage";
            case PersistentBuffType.Dodge:        return "Evasion";
            case PersistentBuffType.AtkSpeed:     return "Attack Speed";
            case PersistentBuffType.DropRate:     return "Drop Rate";
            case PersistentBuffType.GoldDrop:     return "Gold Drop";
            case PersistentBuffType.CdReduction:  return "Cooldown Reduction";
            case PersistentBuffType.CastingSpeed: return "Casting Speed";
            case PersistentBuffType.ExpGain:      return "EXP Gain";
            case PersistentBuffType.MaxHp:        return "Max HP";
            case PersistentBuffType.MaxMp:        return "Max MP";
            case PersistentBuffType.PDef:         return "Physical Defense";
            case PersistentBuffType.MDef:         return "Magic Defense";
            case PersistentBuffType.Damage:       return "Attack";
            // Any type without a case falls back to its enum member name, so a new buff type still
            // shows text before it gets a label.
            default:                              return buffType.ToString();
        }
    }

    public static string FormatTime(long totalSeconds)
    {
        // Zero and negative counts both read as "expired", which fits GetRemainingSeconds never
        // returning below 0.
        if (totalSeconds <= 0) return "expired";

        long hours   = totalSeconds / 3600;
        long minutes = (totalSeconds % 3600) / 60;
        long seconds = totalSeconds % 60;

        // Only the two largest units are shown. For example, 3725 seconds gives "1h 2m" and drops
        // the 5 seconds, while 125 seconds gives "2m 5s".
        if (hours > 0)   return $"{hours}h {minutes}m";
        if (minutes > 0) return $"{minutes}m {seconds}s";

        // Under a minute shows seconds only, so 42 gives "42s".
        return $"{seconds}s";
    }
}
