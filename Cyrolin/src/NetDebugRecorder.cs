using System.Collections;
using Mirror;
using UnityEngine;

/// <summary>
/// The network check a player turns on with /netdebug: the server records the player's network
/// for DurationSeconds (CmdNetDebug), then the check ends by itself; /netdebug off ends it at once.
/// </summary>
public static class NetDebugRecorder
{
    public const float DurationSeconds = 600f;

    private static bool running;
    private static int generation;

    public static bool Running => running;

    /// <summary>False when a check is already on or no hero is in the game.</summary>
    public static bool Begin()
    {
        PlayerGeneral player = LocalPlayer();
        if (running || player == null) return false;
        running = true;
        generation++;
        NetDebug.Reset();
        player.CmdNetDebug(true);
        player.StartCoroutine(EndLater(generation));
        return true;
    }

    /// <summary>Ends the check and lets the server send it. False when none was on.</summary>
    public static bool Finish()
    {
        if (!running) return false;
        running = false;
        generation++;
        Debug.Log("[INFO][NetDebugRecorder][Finish] " + NetDebug.Summary(Time.realtimeSinceStartup));
        LocalPlayer()?.CmdNetDebug(false);
        return true;
    }

    /// <summary>The hero left the game; the server ends its side with the session.</summary>
    public static void SessionEnded()
    {
        running = false;
        generation++;
    }

    private static IEnumerator EndLater(int started)
    {
        yield return new WaitForSecondsRealtime(DurationSeconds);
        if (started == generation) Finish();
    }

    private static PlayerGeneral LocalPlayer() =>
        NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerGeneral>() : null;
}
