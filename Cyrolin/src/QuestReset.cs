using System;

public static class QuestReset
{
    public const int NEVER = int.MaxValue;

    private const long DAY = 24 * 60 * 60;

    // 0 - available now; NEVER - never again; anything in between is the unix second the quest
    // becomes available
    public static int NextAvailableUnix(Quest.reset_types reset, float repeatMinutes, int startUnix, long nowUnix)
    {
        long next;
        switch (reset)
        {
            case Quest.reset_types.cooldown:
                // Only whole seconds count, plus one: 1.5 minutes from start S gives S + 91.
                next = startUnix + (long)Math.Floor(repeatMinutes * 60f) + 1;
                break;
            case Quest.reset_types.daily:
                // These are unix days, so the reset falls on UTC midnight.
                next = FloorDiv(startUnix, DAY) * DAY + DAY; // next midnight
                break;
            case Quest.reset_types.weekly:
                next = WeekStartUnix(startUnix) + 7 * DAY; // next Monday midnight
                break;
            default:
                return NEVER;
        }

        // Once now reaches next, 0 marks the quest as available.
        return nowUnix < next ? (int)next : 0;
    }

    public static long WeekStartUnix(long nowUnix)
    {
        // C# % keeps the dividend's sign, so the Monday=0 weekday (Thu=3 at nowUnix=0) is
        // normalised to stay non-negative for pre-epoch times
        long days = FloorDiv(nowUnix, DAY);
        long weekday = ((days + 3) % 7 + 7) % 7;
        return (days - weekday) * DAY;
    }

    private static long FloorDiv(long value, long divisor)
    {
        long quotient = value / divisor;
        // Rounds toward negative infinity: -1 / 86400 gives -1, where plain division gives 0.
        return value % divisor != 0 && value < 0 ? quotient - 1 : quotient;
    }
}
