/*
 * Drives the client side of an arena match's pre-fight flow from server-sent target RPCs: the
 * ready check, the countdown, the fight start, score updates, the final result and cancellation.
 * Each RPC finds the ready overlay or the HUD controller, using its static Instance first and a
 * scene search as fallback, and forwards the data to it. If the overlay is missing when the ready
 * check arrives, a coroutine polls for it for a few seconds. A version counter that only increases
 * decides which pending request is still current. Any later countdown, fight or cancel RPC, or
 * destroying the object, invalidates that request.
 */
using System.Collections;
using Mirror;
using UnityEngine;

/// <summary>
/// Network contract for the Arena PvP match instance. Lives on both server and client.
/// </summary>
public class ArenaInstanceProtocol : NetworkBehaviour
{
    /// <summary>
    /// Handle of the polling coroutine, if one is running. It is null when no deferred show is
    /// pending.
    /// </summary>
    private Coroutine _deferredReadyCheckCoroutine;
    /// <summary>
    /// Only grows. A deferred show stays valid while the version it was given still equals this
    /// field, so every invalidation cancels it.
    /// </summary>
    private int _readyCheckRequestVersion;

    private PlayerMPSync _playerMPSync;
    private PlayerPVPDamage _playerPVPDamage;
    private PlayerTargetController _playerTargetController;
    private Pathfinding.AIPath _aiPath;

    /// <summary>
    /// The components are cached once. Any of them may be absent, so ApplyLocalPreMatchLock checks
    /// each one for null.
    /// </summary>
    private void Awake()
    {
        _playerMPSync = GetComponent<PlayerMPSync>();
        _playerPVPDamage = GetComponent<PlayerPVPDamage>();
        _playerTargetController = GetComponent<PlayerTargetController>();
        _aiPath = GetComponent<Pathfinding.AIPath>();
    }

    private void OnDestroy()
    {
        // Stops a pending deferred show so it cannot touch the overlay after this object is gone.
        InvalidateReadyCheckRequest(nameof(OnDestroy));
    }

    // ── Client -> Server ─────────────────────────────────────────────────────

    [Command(requiresAuthority = true)]
    public void CmdArenaReady()
    {
    }

    // ── Server -> Client (TargetRpc) ─────────────────────────────────────────

    [TargetRpc]
    public void TargetArenaShowReadyCheck(NetworkConnection target, float timeout)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ArenaInstanceProtocol][TargetArenaShowReadyCheck] " +
                  $"timeout={timeout}s");

        // Freezes the local player before anything is shown. Nothing in this class re-enables
        // these components.
        ApplyLocalPreMatchLock();

        // Invalidates any earlier pending show and takes a fresh version. A late coroutine from a
        // previous ready check therefore cannot display its stale timeout.
        int requestVersion = ReplaceReadyCheckRequest(nameof(TargetArenaShowReadyCheck));

        if (TryGetReadyOverlay(nameof(TargetArenaShowReadyCheck), out ArenaReadyOverlay readyOverlay, warnIfMissing: false))
        {
            readyOverlay.Show(timeout);
        }
        else
        {
            // Overlay not available yet.
            // Wait until it becomes available, then show.
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ArenaInstanceProtocol][TargetArenaShowReadyCheck] ArenaReadyOverlay not found — deferring");
            _deferredReadyCheckCoroutine = StartCoroutine(DeferredShowReadyCheck(timeout, requestVersion));
        }
    }

    /// <summary>
    /// Polls once per frame for up to 5 seconds of accumulated frame time. It exits early if its
    /// version is superseded and clears the stored handle only while its version is still current.
    /// </summary>
    private IEnumerator DeferredShowReadyCheck(float timeout, int requestVersion)
    {
        // Wait up to 5 seconds for the ArenaReadyOverlay to become available
        float waited = 0f;
        ArenaReadyOverlay readyOverlay = null;

        while (waited < 5.0f)
        {
            // Checked before each lookup, so an invalidation during a yield ends the wait without
            // showing anything.
            if (requestVersion != _readyCheckRequestVersion)
            {
                Debug.Log($"[INFO][{gameObject.scene.name}][ArenaInstanceProtocol][DeferredShowReadyCheck] " +
                          $"Deferred show cancelled while waiting, requestVersion={requestVersion}");
                ClearDeferredReadyCheckCoroutine(requestVersion);
                yield break;
            }

            readyOverlay = ArenaReadyOverlay.Instance;

            if (readyOverlay == null)
            {
                // Try FindObjectOfType as fallback (covers the case where singleton not set but
                // the MonoBehaviour exists in the scene)
                readyOverlay = FindObjectOfType<ArenaReadyOverlay>();
            }

            if (readyOverlay != null)
            {
                break;
            }

            yield return null;
            // Uses Time.deltaTime, so the 5 second budget and the timeout reduction below follow
            // scaled game time.
            waited += Time.deltaTime;
        }

        // Rechecked here because a loop that ends by timing out has yielded since the last check.
        if (requestVersion != _readyCheckRequestVersion)
        {
            Debug.Log($"[INFO][{gameObject.scene.name}][ArenaInstanceProtocol][DeferredShowReadyCheck] " +
                      $"Deferred show invalidated before display, requestVersion={requestVersion}");
            ClearDeferredReadyCheckCoroutine(requestVersion);
            yield break;
        }

        if (readyOverlay != null)
        {
            // Removes the time spent waiting from the server's timeout, with a floor of 1 second.
            // For example, timeout 30 and waited 2.4 gives 27.6, while timeout 3 and waited 4
            // gives 1.
            float adjustedTimeout = Mathf.Max(1f, timeout - waited);
            // The overlay was found, so a null Instance here means it came from the
            // FindObjectOfType fallback.
            if (ArenaReadyOverlay.Instance == null)
            {
                Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ArenaInstanceProtocol][DeferredShowReadyCheck] " +
                                 $"ArenaReadyOverlay.Instance is null after waiting {waited:F1}s — using FindObjectOfType fallback");
            }
            readyOverlay.Show(adjustedTimeout);
            Debug.Log($"[INFO][{gameObject.scene.name}][ArenaInstanceProtocol][DeferredShowReadyCheck] " +
                      $"Overlay found after {waited:F1}s, showing with {adjustedTimeout:F0}s timeout");
            ClearDeferredReadyCheckCoroutine(requestVersion);
        }
        else
        {
            Debug.LogError($"[ERROR][{gameObject.scene.name}][ArenaInstanceProtocol][DeferredShowReadyCheck] " +
                           $"ArenaReadyOverlay never became available — ensure an active ArenaReadyOverlay GameObject exists in the client scene with a valid UIDocument");
            ClearDeferredReadyCheckCoroutine(requestVersion);
        }
    }

    [TargetRpc]
    public void TargetArenaCountdown(NetworkConnection target, int secondsRemaining)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ArenaInstanceProtocol][TargetArenaCountdown] " +
                  $"{secondsRemaining}...");

        ApplyLocalPreMatchLock();
        // The countdown replaces the ready check. A pending deferred show is cancelled and the
        // overlay is reset, with a warning if no overlay exists.
        CancelAndResetReadyCheckUI(nameof(TargetArenaCountdown), warnIfMissing: true);

        if (TryGetArenaHudController(nameof(TargetArenaCountdown), out ArenaHUDController arenaHudController))
        {
            arenaHudController.ShowCountdown(secondsRemaining);
        }
    }

    [TargetRpc]
    public void TargetArenaFight(NetworkConnection target)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ArenaInstanceProtocol][TargetArenaFight] FIGHT!");

        // Same reset as the countdown, but no warning, since a missing overlay at fight start is
        // tolerated silently.
        CancelAndResetReadyCheckUI(nameof(TargetArenaFight), warnIfMissing: false);

        if (TryGetArenaHudController(nameof(TargetArenaFight), out ArenaHUDController arenaHudController))
        {
            arenaHudController.ShowMatchHUD();
            arenaHudController.ShowFightMessage();
        }
    }

    [TargetRpc]
    public void TargetArenaScore(NetworkConnection target, int yourKills, int opponentKills, int secondsLeft)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ArenaInstanceProtocol][TargetArenaScore] " +
                  $"you={yourKills} opponent={opponentKills} secondsLeft={secondsLeft}");

        if (TryGetArenaHudController(nameof(TargetArenaScore), out ArenaHUDController arenaHudController))
        {
            arenaHudController.ShowScore(yourKills, opponentKills, secondsLeft);
        }
    }

    [TargetRpc]
    public void TargetArenaReadyCancelled(NetworkConnection target, string reason)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ArenaInstanceProtocol][TargetArenaReadyCancelled] " +
                  $"reason={reason}");

        // HasReadied is read before the overlay is reset on the next line, so the message reflects
        // whether this player had readied.
        bool readied = TryGetReadyOverlay(nameof(TargetArenaReadyCancelled), out ArenaReadyOverlay readyOverlay, warnIfMissing: false)
                       && readyOverlay.HasReadied;

        CancelAndResetReadyCheckUI(nameof(TargetArenaReadyCancelled), warnIfMissing: true);

        if (ObjectHelper.Current != null && ObjectHelper.Current.NotificationHandler != null)
        {
            // The notification is skipped entirely when the helper or its handler is missing.
            ObjectHelper.Current.NotificationHandler.UpdateInfo(ReadyCancelledText(reason, readied));
        }
    }

    [TargetRpc]
    public void TargetArenaResult(NetworkConnection target, int ownResult, int yourKills, int opponentKills)
    {
        Debug.Log($"[INFO][{gameObject.scene.name}][ArenaInstanceProtocol][TargetArenaResult] " +
                  $"ownResult={(ArenaMatchResult)ownResult} kills={yourKills}/{opponentKills}");

        if (TryGetArenaHudController(nameof(TargetArenaResult), out ArenaHUDController arenaHudController))
        {
            arenaHudController.ShowMatchHUD();
            arenaHudController.ShowResult((ArenaMatchResult)ownResult, yourKills, opponentKills);
        }
    }

    /// <summary>
    /// Picks the cancellation text in priority order. The personal message is used only when this
    /// player had not readied and the reason is the not-ready key. Otherwise any non-blank reason
    /// is localized, and the generic text is the last resort. For example, readied = true with
    /// "ui.arena.reason.not_ready" skips the first branch and is localized as a reason.
    /// </summary>
    public static string ReadyCancelledText(string reason, bool readied)
    {
        if (!readied && reason == "ui.arena.reason.not_ready")
        {
            return ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.you.not.ready", "You did not get ready in time.");
        }

        if (!string.IsNullOrWhiteSpace(reason))
        {
            return ArenaClientProtocol.LocalizeReason(reason);
        }

        return ArmoryLocalizationHelper.LocalizeWithFallback("ui.arena.arena.match.cancelled", "Arena match cancelled");
    }

    private int ReplaceReadyCheckRequest(string methodName)
    {
        // Invalidate already increments the version, and the increment after it yields a number
        // that no earlier request holds.
        InvalidateReadyCheckRequest(methodName);
        _readyCheckRequestVersion++;
        return _readyCheckRequestVersion;
    }

    /// <summary>
    /// Shared by the countdown, fight and cancel RPCs. It drops any pending deferred show and, if
    /// the overlay can be found, resets it.
    /// </summary>
    private void CancelAndResetReadyCheckUI(string methodName, bool warnIfMissing)
    {
        InvalidateReadyCheckRequest(methodName);

        if (TryGetReadyOverlay(methodName, out ArenaReadyOverlay readyOverlay, warnIfMissing))
        {
            readyOverlay.ResetOverlayState();
        }
    }

    private void InvalidateReadyCheckRequest(string methodName)
    {
        // The version is bumped even when no coroutine handle is stored, so a coroutine whose
        // handle was already cleared still sees itself as stale.
        _readyCheckRequestVersion++;

        if (_deferredReadyCheckCoroutine == null)
        {
            return;
        }

        StopCoroutine(_deferredReadyCheckCoroutine);
        _deferredReadyCheckCoroutine = null;
        Debug.Log($"[INFO][{gameObject.scene.name}][ArenaInstanceProtocol][{methodName}] Pending deferred ready check cancelled");
    }

    /// <summary>
    /// Only the current request may null the handle. A stale coroutine finishing late therefore
    /// leaves a newer coroutine's handle in place.
    /// </summary>
    private void ClearDeferredReadyCheckCoroutine(int requestVersion)
    {
        if (requestVersion == _readyCheckRequestVersion)
        {
            _deferredReadyCheckCoroutine = null;
        }
    }

    /// <summary>
    /// Tries the singleton first, then a scene search, and logs a warning when the fallback
    /// succeeds. A missing overlay is logged only when warnIfMissing is set.
    /// </summary>
    private bool TryGetReadyOverlay(string methodName, out ArenaReadyOverlay readyOverlay, bool warnIfMissing)
    {
        readyOverlay = ArenaReadyOverlay.Instance;

        if (readyOverlay == null)
        {
            readyOverlay = FindObjectOfType<ArenaReadyOverlay>();
            if (readyOverlay != null)
            {
                Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ArenaInstanceProtocol][{methodName}] " +
                                 $"ArenaReadyOverlay.Instance is null — using FindObjectOfType fallback");
            }
        }

        if (readyOverlay == null && warnIfMissing)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ArenaInstanceProtocol][{methodName}] " +
                             $"No ArenaReadyOverlay found — ensure an active ArenaReadyOverlay GameObject exists in the client scene");
        }

        return readyOverlay != null;
    }

    /// <summary>
    /// Same lookup order as the overlay lookup, but a missing HUD is always logged, because every
    /// caller needs it to show anything.
    /// </summary>
    private bool TryGetArenaHudController(string methodName, out ArenaHUDController arenaHudController)
    {
        arenaHudController = ArenaHUDController.Instance;

        if (arenaHudController == null)
        {
            arenaHudController = FindObjectOfType<ArenaHUDController>();
            if (arenaHudController != null)
            {
                Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ArenaInstanceProtocol][{methodName}] " +
                                 $"ArenaHUDController.Instance is null — using FindObjectOfType fallback");
            }
        }

        if (arenaHudController == null)
        {
            Debug.LogWarning($"[WARNING][{gameObject.scene.name}][ArenaInstanceProtocol][{methodName}] " +
                             $"No ArenaHUDController found — ensure an active ArenaHUDController GameObject exists in the client scene");
        }

        return arenaHudController != null;
    }

    /// <summary>
    /// Disables movement, path following, PvP damage and targeting on this object, skipping any
    /// component that is absent.
    /// </summary>
    private void ApplyLocalPreMatchLock()
    {
        if (_playerMPSync != null)
        {
            _playerMPSync.PlayerCanMove = false;
        }

        if (_aiPath != null)
        {
            _aiPath.canMove = false;
        }

        if (_playerPVPDamage != null)
        {
            _playerPVPDamage.isPVPenabled = false;
        }

        if (_playerTargetController != null)
        {
            _playerTargetController.DisableTargeting();
        }
    }
}
