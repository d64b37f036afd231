/*
 * Carries the arena matchmaking messages between client and server over Mirror. The client sends
 * Commands to join or leave a queue and to accept or decline a found match. The server answers
 * with TargetRpc calls that reach only the given connection and are passed on to the
 * ArenaClientProtocol singleton. For match found and match cancelled, if that singleton is
 * missing, the overlay singleton is used instead, then an overlay found by searching the scene,
 * and finally only a log entry is written.
 */
using System;
using Mirror;
using UnityEngine;

public class ArenaQueueProtocol : NetworkBehaviour
{
    // CLIENT -> SERVER commands
    [Command]
    public void CmdArenaJoinQueue(int queueTypeInt)
    {
    }

    [Command]
    public void CmdArenaLeaveQueue()
    {
    }

    [Command]
    public void CmdArenaAcceptMatch()
    {
    }

    [Command]
    public void CmdArenaDeclineMatch()
    {
    }

    // SERVER -> CLIENT targets
    [TargetRpc]
    public void TargetArenaQueueJoined(NetworkConnection target, int queueTypeInt, int currentQueueCount)
    {
        // Without a client protocol instance the update is dropped and nothing is logged.
        if (ArenaClientProtocol.Instance != null)
        {
            // Casting an int that matches no ArenaQueueType member does not throw, so any value
            // sent reaches the handler unchanged.
            ArenaClientProtocol.Instance.HandleQueueJoined((ArenaQueueType)queueTypeInt, currentQueueCount);
        }
    }

    [TargetRpc]
    public void TargetArenaQueueLeft(NetworkConnection target)
    {
        if (ArenaClientProtocol.Instance != null)
        {
            ArenaClientProtocol.Instance.HandleQueueLeft();
        }
    }

    [TargetRpc]
    public void TargetArenaQueueRejected(NetworkConnection target, string reason)
    {
        if (ArenaClientProtocol.Instance != null)
        {
            ArenaClientProtocol.Instance.HandleQueueRejected(reason);
        }
    }

    [TargetRpc]
    public void TargetArenaMatchFound(NetworkConnection target,  string matchId, int opponentMR)
    {
        Debug.Log($"[INFO][ArenaQueueProtocol][TargetArenaMatchFound] Match {matchId} found, opponent MR: {opponentMR}");

        // The RPC carries only the id and opponent MR, so the client fills in the rest with fixed
        // values: a one-versus-one Deathmatch. The MR appears only in the log line above.
        var matchData = new ArenaMatchData
        {
            MatchId = matchId,
            GameMode = ArenaGameMode.Deathmatch,
            TeamSize = 1,
        };

        if (ArenaClientProtocol.Instance != null)
        {
            ArenaClientProtocol.Instance.HandleMatchFound(matchData);
        }
        else if (ArenaMatchFoundOverlay.Instance != null)
        {
            Debug.LogWarning("[WARNING][ArenaQueueProtocol][TargetArenaMatchFound] ArenaClientProtocol.Instance is null — calling overlay directly");
            ArenaMatchFoundOverlay.Instance.Show(matchData);
        }
        else
        {
            // This scene search finds an overlay whose Instance was never set, though it is slower
            // than the singleton lookups.
            var fallback = UnityEngine.Object.FindObjectOfType<ArenaMatchFoundOverlay>();
            if (fallback != null)
            {
                Debug.LogWarning("[WARNING][ArenaQueueProtocol][TargetArenaMatchFound] Found ArenaMatchFoundOverlay via FindObjectOfType — attach it to a scene object for the singleton to initialize");
                fallback.Show(matchData);
            }
            else
            {
                Debug.LogError("[ERROR][ArenaQueueProtocol][TargetArenaMatchFound] No ArenaMatchFoundOverlay found — match found UI will not display. Ensure ArenaMatchFoundOverlay, ArenaPanelController, and ArenaClientProtocol MonoBehaviours are attached to GameObjects in the client scene.");
            }
        }
    }

    [TargetRpc]
    public void TargetArenaMatchCancelled(NetworkConnection target, string reason)
    {
        Debug.Log($"[INFO][ArenaQueueProtocol][TargetArenaMatchCancelled] Match cancelled: {reason}");
        
        // Uses the same fallback order as a found match, but hides the overlay instead of showing
        // it.
        if (ArenaClientProtocol.Instance != null)
        {
            ArenaClientProtocol.Instance.HandleMatchCancelled(reason);
        }
        else if (ArenaMatchFoundOverlay.Instance != null)
        {
            Debug.LogWarning("[WARNING][ArenaQueueProtocol][TargetArenaMatchCancelled] ArenaClientProtocol.Instance is null — hiding overlay directly");
            ArenaMatchFoundOverlay.Instance.Hide();
        }
        else
        {
            var fallback = UnityEngine.Object.FindObjectOfType<ArenaMatchFoundOverlay>();
            if (fallback != null)
            {
                Debug.LogWarning("[WARNING][ArenaQueueProtocol][TargetArenaMatchCancelled] Found ArenaMatchFoundOverlay via FindObjectOfType — attach it to a scene object for the singleton to initialize");
                fallback.Hide();
            }
            else
            {
                // Only a warning here, since when no overlay exists there is nothing on screen to
                // hide.
                Debug.LogWarning("[WARNING][ArenaQueueProtocol][TargetArenaMatchCancelled] No ArenaMatchFoundOverlay found while processing match cancellation");
            }
        }
    }

    [TargetRpc]
    public void TargetArenaQueueCountUpdate(NetworkConnection target, int count)
    {
        // The count is dropped when no client protocol instance exists.
        if (ArenaClientProtocol.Instance != null)
        {
            ArenaClientProtocol.Instance.HandleQueueCountUpdate(count);
        }
    }
}
