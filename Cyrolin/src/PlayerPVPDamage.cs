using Mirror;
using System.Collections.Generic;
using UnityEngine;
public class PlayerPVPDamage : NetworkBehaviour
{
    private PlayerGeneral PlayerGeneral;

    // Whether PvP is enabled for this player; the hook may show the PvP area notice.
    [SyncVar(hook = nameof(UpdatePVPToggle))]
    public bool isPVPenabled = false;
    // Whether this player is inside an arena.
    [SyncVar(hook = nameof(OnArenaStateChanged))]
    public bool isInArena = false;
    // Raft combat readiness, set by the server.
    [SyncVar]
    public byte PvpColour = 0;

    // In-flight combat target requests, keyed by the id minted on this
    // client. A reply whose id is no longer present is discarded.
    private readonly Dictionary<uint, CombatTargetRequest> _combatTargetRequests
        = new Dictionary<uint, CombatTargetRequest>();
    // Last minted request id. 0 is never handed out; the counter stops
    // at uint.MaxValue.
    private uint _nextCombatTargetRequest = 0;

    // Fires on the owning client with the request id, the chosen target,
    // the mode veto bypass, and the server-evaluated mode tag.
    public event System.Action<uint, GameObject, bool, string> CombatTargetReceived;

    // Client-only target request. Records the request before sending so the
    // matching reply finds it. Returns 0 when no request could be sent.
    public uint RequestCombatTargets(GameObject[] candidates)
    {
        // These are the same facts the reply handler checks again later, so a request is only
        // recorded when a matching reply could pass. Returning 0 lets callers tell "not sent"
        // apart from a real id.
        if (!isLocalPlayer || !isOwned || !NetworkClient.active || !NetworkClient.ready
            || NetworkClient.connection == null
            || PlayerGeneral == null
            || PlayerGeneral.ObjectHelper == null
            || PlayerGeneral.PlayerAccountInfo == null
            || _nextCombatTargetRequest == uint.MaxValue)
        {
            return 0u;
        }
        // Pre-increment makes the first id 1. Because the counter never wraps, ids only grow and
        // the Add below cannot hit a duplicate key.
        uint requestId = ++_nextCombatTargetRequest;
        _combatTargetRequests.Add(requestId, new CombatTargetRequest
        {
            Connection = NetworkClient.connection,
            Account = PlayerGeneral.PlayerAccountInfo.PlayerAccount,
            Mode = PlayerGeneral.ObjectHelper.PVPmodeOn,
            NetId = netId
        });
        CmdRequestCombatTargets(requestId, candidates);
        return requestId;
    }

    // Drops a pending request. A reply arriving after the call therefore
    // finds nothing and is discarded.
    public void CancelCombatTargetRequest(uint requestId)
    {
        // Removing an unknown or already answered id does nothing, so a double cancel, or a cancel
        // after the reply, has no effect.
        _combatTargetRequests.Remove(requestId);
    }

    // Discard every pending request: the retained connection dies with the
    // NetworkClient, so replies are unreachable.
    public override void OnStopClient()
    {
        GetComponent<PlayerTargetController>()?.DisableTargeting();
        _combatTargetRequests.Clear();
        base.OnStopClient();
    }

    // Same treatment for the local-player teardown path.
    public override void OnStopLocalPlayer()
    {
        GetComponent<PlayerTargetController>()?.DisableTargeting();
        _combatTargetRequests.Clear();
        base.OnStopLocalPlayer();
    }

    private void Awake()
    {
        PlayerGeneral = GetComponent<PlayerGeneral>();
    }

    // PlayerPVPDamage
    [Command]
    public void CmdsetToggleModeOnServer(string mode)
    {
    }

    [Command]
    public void CmdPVPTageDamageinServer(GameObject AutoAttackThisEnemy)
    {
    }


    // Target request command. The server side does nothing yet.
    [Command]
    public void CmdRequestCombatTargets(uint requestId, GameObject[] candidates)
    {
    }

    // Per-player selection reply for a pending request.
    [TargetRpc]
    public void TargetCombatTarget(NetworkConnection target, uint requestId,
        GameObject selectedPlayer, bool bypassModeVeto, string evaluatedMode)
    {
        // consume over peek and reject unknown ids (late replay drops)
        if (!_combatTargetRequests.TryGetValue(requestId, out CombatTargetRequest request))
        {
            return;
        }
        // The entry is removed before the checks below, so a reply that fails them still uses up
        // its id. The checks compare the snapshot taken at send time with current state. A changed
        // connection, net id, account or mode since then drops the reply.
        _combatTargetRequests.Remove(requestId);

        // Totality gates. Each false here is a silent drop, never a
        // fallback to an unfiltered candidate list.
        if (!isLocalPlayer || !isOwned || !NetworkClient.active || !NetworkClient.ready
            || NetworkClient.connection != request.Connection
            || netId != request.NetId
            || PlayerGeneral == null
            || PlayerGeneral.PlayerAccountInfo == null
            || PlayerGeneral.ObjectHelper == null
            || request.Account != PlayerGeneral.PlayerAccountInfo.PlayerAccount
            || request.Mode != evaluatedMode
            || request.Mode != PlayerGeneral.ObjectHelper.PVPmodeOn)
        {
            return;
        }


        // Delivery only. Empty selectedPlayer is a valid delivery meaning
        // "no valid single target".
        CombatTargetReceived?.Invoke(requestId, selectedPlayer,
            bypassModeVeto, evaluatedMode);
    }

    // Server tells the owning client to switch its PvP mode.
    [TargetRpc]
    public void TargetsetPVPtoggle(NetworkConnection target, string mode)
    {
        PlayerGeneral.ObjectHelper.PKToggleNow(mode);
    }

    // Fires on the owning client with the attacker and whether it may hit back.
    public event System.Action<GameObject, bool> HitBy;

    [TargetRpc]
    public void TargetHitBy(NetworkConnection target, GameObject attacker, bool mayHitBack)
    {
        // With no subscribers the notice is dropped.
        HitBy?.Invoke(attacker, mayHitBack);
    }


    private void UpdatePVPToggle(bool old_pvp_state, bool new_pvp_state)
    {
        isPVPenabled = new_pvp_state;
        // The notice fires only for the local player on a false-to-true change. It also requires
        // server PvP to be on, the player to be outside an arena and the server load to have
        // finished.
        if (isLocalPlayer && PlayerGeneral != null
            && PlayerGeneral.ObjectHelper != null
            && PlayerGeneral.serverPvpEnabled
            && !isInArena && isPVPenabled && !old_pvp_state
            && PlayerGeneral.server_load_finish)
        {
            NoticePvpArea();
        }
    }

    private void OnArenaStateChanged(bool oldArenaState, bool newArenaState)
    {
        isInArena = newArenaState;
    }

    // True when a position belongs to a listed safe place, either inside
    // its walkable outline or within two steps of the last arrival spot.
    public static bool InSafePlace(Vector2 hero, Vector2 lastArrival, string map)
    {
        // Vector2.zero means no arrival spot is recorded. The box is square, up to 2 on each axis:
        // arrival (10,10) and hero (12,9) give dx 2 and dy 1, which counts as safe.
        if (lastArrival != Vector2.zero
            && Mathf.Abs(hero.x - lastArrival.x) <= 2f
            && Mathf.Abs(hero.y - lastArrival.y) <= 2f)
        {
            return true;
        }
        foreach (var area in TownSafeAreas.ALL)
        {
            // A null or empty map tests every listed area; otherwise only areas on that map are
            // tested.
            if (!string.IsNullOrEmpty(map) && map != area.Map) continue;
            if (TownSafeAreas.Inside(TownSafeAreas.Outline(area), hero))
            {
                return true;
            }
        }
        return false;
    }

    // Fresh start for the once-per-zone notice.
    public static void ResetPvpAreaNotices()
    {
        pvpAreasNoticed.Clear();
    }

    // Shows the PvP area notice once per zone, as localized text for a
    // limited time.
    public const float LANDING_BOX_HALF = 2f;
    public const float PVP_NOTICE_SECONDS = 6f;
    /// <summary>
    /// This set is static, so one notice per zone is shared by every instance in the process until
    /// ResetPvpAreaNotices.
    /// </summary>
    private static readonly HashSet<int> pvpAreasNoticed = new HashSet<int>();

    public bool NoticePvpArea()
    {
        if (PlayerGeneral == null || PlayerGeneral.ObjectHelper == null)
        {
            return false;
        }
        Vector2 at = transform.position;
        // Add returns false for a zone already noticed. The zone is recorded before the handler
        // check, so a missing handler still uses up that zone's notice.
        if (!pvpAreasNoticed.Add(ZoneExits.ZoneAt(at.x, at.y)))
        {
            return false;
        }
        var warnings = PlayerGeneral.ObjectHelper.NotificationHandler;
        if (warnings == null)
        {
            return false;
        }
        warnings.UpdateLocalizedInfoTimed(
            () => ArmoryLocalizationHelper.LocalizeWithFallback(
                "ui.pvp.area.notice",
                "PvP area: other players can attack you here."),
            PVP_NOTICE_SECONDS);
        return true;
    }

/// <summary>
/// Snapshot of the sender state at request time, compared field by field when the reply arrives.
/// </summary>
private sealed class CombatTargetRequest
    {
        public NetworkConnection Connection;
        public string Account;
        public string Mode;
        public uint NetId;
    }
}
