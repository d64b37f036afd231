using UnityEngine;

/// <summary>
/// Local timing marks for the network check (/netdebug): when the hero logged in, and how long
/// the hero's own casts ran against the time they were meant to take.
/// </summary>
public static class NetDebug
{
    /// <summary>Real time of the last login.</summary>
    public static float LoginAt;

    public static int CastsStarted { get; private set; }
    public static int CastsDone { get; private set; }
    /// <summary>The largest time a cast ran past its own length, in seconds.</summary>
    public static float WorstCastOverrun { get; private set; }

    private static float castStartedAt = float.NaN;
    private static float castSeconds;

    public static void CastStarted(float now, float seconds)
    {
        CastsStarted++;
        castStartedAt = now;
        castSeconds = seconds;
    }

    public static void CastDone(float now)
    {
        if (float.IsNaN(castStartedAt)) return;
        CastsDone++;
        WorstCastOverrun = Mathf.Max(WorstCastOverrun, now - castStartedAt - castSeconds);
        castStartedAt = float.NaN;
    }

    public static void Reset()
    {
        CastsStarted = CastsDone = 0;
        WorstCastOverrun = 0f;
        castStartedAt = float.NaN;
    }

    public static string Summary(float now) =>
        "login " + Mathf.RoundToInt(now - LoginAt) + " s ago · casts " + CastsDone + "/" + CastsStarted
        + " · worst overrun " + WorstCastOverrun.ToString("0.00") + " s";
}
