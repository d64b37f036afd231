/*
 * Handles the player object's networked side: reporting local input for retaliation and AFK
 * checks, syncing movement speed and the can-move flag into the AIPath mover, running the client
 * teleport sequence with its loading screen, and receiving server status, disconnect and destroy
 * calls. Each frame, Update feeds key, mouse and movement activity into a throttled
 * RetaliationInput state, which decides when to send a command and whether a target-changing
 * retaliation attack may go out. A teleport parents the camera to the player, shows the loading
 * block and starts a coroutine; the coroutine settles the position, frees the camera, then waits
 * either for a scene change or, for a same-scene move, a minimum display time before closing the
 * loading block.
 */
using System;
using System.Collections;
using Assets.SimpleLocalization;
using CustomJoystick;
using Mirror;
using Pathfinding;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class PlayerMPSync : NetworkBehaviour
{
    public const float HELD_INPUT_MIN_MOVE = 0.1f;

    /// <summary>
    /// Server-synced time of the last reported input; IsRetaliationAfk compares it with
    /// NetworkTime.time.
    /// </summary>
    [SyncVar] public double LastRetaliationInputAt;
    /// <summary>
    /// Frame already processed, so Update and CanSendRetaliationAttack in the same frame feed
    /// TryReport only once.
    /// </summary>
    private int _retaliationInputFrame = -1;
    private RetaliationInput _retaliationInput;
    private PlayerManualMov _manualMov;

    private const float MIN_SAME_SCENE_TELEPORT_LOADING_SECONDS = 1f;

    private PlayerGeneral PlayerGeneral;
    private PlayerTargetController PlayerTargetController;

    /// <summary>
    /// AFK only when the synced time is stale and, for the local player, local input is stale as
    /// well. With no local input yet, LastLocalInputAt is negative infinity, so the local half is
    /// always true.
    /// </summary>
    public bool IsRetaliationAfk =>
        NetworkTime.time - LastRetaliationInputAt >= RetaliationInputRules.AFK_SECONDS &&
        (!isLocalPlayer || Time.realtimeSinceStartupAsDouble - _retaliationInput.LastLocalInputAt >= RetaliationInputRules.AFK_SECONDS);

    void Update()
    {
        ReportRetaliationInput();
    }

    public void ReportRetaliationInput()
    {
        // Only the ready local client reports, and at most once per frame.
        if (!isLocalPlayer || !NetworkClient.ready || _retaliationInputFrame == Time.frameCount)
            return;

        if (_manualMov == null)
            _manualMov = GetComponent<PlayerManualMov>();

        // Counts as a press: any key down, a left or right click, or any scroll movement this
        // frame.
        bool pressed =
            Input.anyKeyDown ||
            Input.GetMouseButtonDown(0) ||
            Input.GetMouseButtonDown(1) ||
            Input.mouseScrollDelta.sqrMagnitude > 0f;

        _retaliationInputFrame = Time.frameCount;

        if (_retaliationInput.TryReport(
            Time.realtimeSinceStartupAsDouble,
            pressed,
            _manualMov != null && _manualMov.ManualMoveNow,
            transform.position))
            CmdRetaliationInput();
    }

    /// <summary>
    /// Reports first so a press made this frame is counted before the attack check.
    /// </summary>
    internal bool CanSendRetaliationAttack(bool changingTarget)
    {
        ReportRetaliationInput();
        return _retaliationInput.TrySendAttack(changingTarget);
    }

    [Command]
    public void CmdRetaliationInput()
    {
    }

    void Awake()
    {
        PlayerGeneral = GetComponent<PlayerGeneral>();
        PlayerTargetController = GetComponent<PlayerTargetController>();
        // Flattens the spawn position to z = 0.
        transform.position = new Vector3(transform.position.x, transform.position.y, 0);
    }

    [SyncVar(hook = nameof(Updatespeed))]
    public float PlayerSpeed;
    /// <summary>
    /// SyncVar hook that copies the new speed into AIPath.maxSpeed.
    /// </summary>
    void Updatespeed(float oldspeed, float NewSpeed)
    {
        PlayerSpeed = NewSpeed;
        GetComponent<AIPath>().maxSpeed = NewSpeed;
    }

    [SyncVar(hook = nameof(UpdatePlayerCanMove))]
    public bool PlayerCanMove;
    void UpdatePlayerCanMove(bool oldcanmove, bool canmove)
    {
        SetPlayerCanMove(canmove);
    }
    /// <summary>
    /// A stun overrides the request: with canmove true but conditions.stunned set, both the flag
    /// and AIPath.canMove become false.
    /// </summary>
    public void SetPlayerCanMove(bool canmove)
    {
        PlayerConditions conditions = GetComponent<PlayerConditions>();
        bool allowed = canmove && (conditions == null || !conditions.stunned);
        PlayerCanMove = allowed;
        GetComponent<AIPath>().canMove = allowed;
    }

    [Command]
    public void CmdUnstuck()
    {
    }

    [Command]
    public void CmdTptoArena()
    {
    }

    public bool afterInitialTeleport;
    private string PlayerAccountLocal;

    [Command]
    public void CmdTeleport(Vector3 pos)
    {
    }

    [TargetRpc]
    public void TargetTeleportHere(NetworkConnection target, Vector3 pos)
    {
        TeleportHere(pos);
    }

    bool teleporting;

    private float teleportLoadingBlockShownAtUnscaledTime = -1f;

    void TeleportHere(Vector3 pos)
    {
        // A second teleport while one is running is dropped, as is any teleport after a failed map
        // load.
        if (teleporting || PlayerGeneral.ObjectHelper.MapLoadFailed)
            return;

        Debug.Log($"[SCENE_DEBUG] TeleportHere ENTER pos={pos} current_scene='{PlayerGeneral.PlayerGuild.player_location_scene_name}' loaded_scenes={PlayerGeneral.ObjectHelper.GetLoadedScenesDebugString()} frame={Time.frameCount}");
        PlayerGeneral.RecordTeleportDestination(transform.position, pos);
        
        gameObject.GetComponent<NetworkTransformReliable>().CmdTeleport(pos);
        FrontDoorLoad.Get(PlayerGeneral.ObjectHelper).Write(() => ArmoryLocalizationHelper.LocalizeWithFallback("ui.frontdoor.teleporting", "Teleporting..."));
        FrontDoorLoad.Get(PlayerGeneral.ObjectHelper).Progress = 0f;
        PlayerGeneral.ObjectHelper.SetLoadingBlockActive(true);
        // Unscaled time, so the same-scene minimum display time is not affected by timeScale.
        teleportLoadingBlockShownAtUnscaledTime = Time.unscaledTime;

        teleporting = true;

        PlayerTargetController.DisableTargeting();
        
        // setup the camera for the teleport
        latest_teleport_pos = pos;
        // Parenting the camera to the player with lerping off makes it jump along with the player
        // instead of sliding across the map.
        Camera go = PlayerGeneral.ObjectHelper.GetTrackedMainCamera(PlayerGeneral);
        if (go != null)
        {
            PlayerCam cam = go.GetComponent<PlayerCam>();
            if (cam != null)
                cam.lerping = false;
            else
                Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerMPSync][TeleportHere] Resolved gameplay camera is missing PlayerCam.");

            go.gameObject.transform.SetParent(transform);
        }

        // Pointing the AIPath destination at the target stops the pathfinder from walking the
        // player back toward its old destination.
        if (GetComponent<AIPath>().isActiveAndEnabled)
        {
            GetComponent<AIPath>().destination = pos;
        }

        PlayerCam.ResetOwnerPosition(this, transform, latest_teleport_pos);
        
        StartCoroutine(WaitForTeleportComplete());
    }

    Vector3 latest_teleport_pos;

    public Vector3 LatestTeleportPos
    {
        get { return latest_teleport_pos; }
    }

    IEnumerator WaitForTeleportComplete()
    {
        // Within 1 unit of the target counts as arrived; a larger distance forces the position
        // through PlayerCam.ResetOwnerPosition.
        float timeout = 5f; // seconds until we consider the teleport timed out
        float elapsed = 0f;
        float acceptableDistance = 1f; // small threshold to account for negligible floating point error
        string old_scene = PlayerGeneral.PlayerGuild.player_location_scene_name;

        while (elapsed < timeout)
        {
            float dist = Vector3.Distance(transform.position, latest_teleport_pos);
            if (dist <= acceptableDistance)
            {
                break;
            }
            else if (dist > acceptableDistance)
            {
                // teleporting far above acceptable distance
                Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerMPSync] Force teleporting - current distance: {dist}");
                PlayerCam.ResetOwnerPosition(this, transform, latest_teleport_pos);
                break;
            }
            elapsed += Time.deltaTime;
            yield return null; // wait until next frame
        }

        // Teleport done: the camera is unparented and resumes lerping, and teleporting is cleared
        // so a new teleport can start.
        Camera go = PlayerGeneral.ObjectHelper.GetTrackedMainCamera(PlayerGeneral);
        if (go != null)
        {
            go.gameObject.transform.SetParent(null);
            PlayerCam pcam = go.GetComponent<PlayerCam>();
            if (pcam != null)
                pcam.lerping = true;
            else
                Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerMPSync][WaitForTeleportComplete] Resolved gameplay camera is missing PlayerCam.");
        }

        teleporting = false;

        Debug.Log($"[SCENE_DEBUG] WaitForTeleportComplete post-teleport: old_scene='{old_scene}' current_scene='{PlayerGeneral.PlayerGuild.player_location_scene_name}' pos={transform.position} loaded_scenes={PlayerGeneral.ObjectHelper.GetLoadedScenesDebugString()} frame={Time.frameCount}");

        // Wait for player_location_scene_name to change (the client's scene detection
        // is Update-loop based, competing with the server's OnServerAddPlayer scene move).
        // Give it up to 3 seconds to detect the scene change before declaring failure.
        if (IsSameSceneTeleport(old_scene))
        {
            // The scene name is checked every frame while the block stays up, since it can update
            // a few frames after arrival.
            while (Time.unscaledTime - teleportLoadingBlockShownAtUnscaledTime < MIN_SAME_SCENE_TELEPORT_LOADING_SECONDS &&
                   IsSameSceneTeleport(old_scene))
                yield return null;

            // Still the same scene after the minimum display time, so this was a same-scene move
            // and the loading block closes here.
            if (IsSameSceneTeleport(old_scene))
            {
                PlayerGeneral.ObjectHelper.FinishTeleportLoading();
                teleportLoadingBlockShownAtUnscaledTime = -1f;
                yield break;
            }
        }

        // Cross-scene wait of up to 3 s, with progress rising linearly. For example, 1.5 s in
        // gives (1.5) / 3 = 0.5.
        float sceneCheckTimeout = Time.time + 3f;
        while (Time.time < sceneCheckTimeout)
        {
            float sceneProgress = (Time.time - (sceneCheckTimeout - 3f)) / 3f;
            FrontDoorLoad.Get(PlayerGeneral.ObjectHelper).Progress = sceneProgress;

            // Once the scene name changes, the coroutine ends without calling
            // FinishTeleportLoading.
            if (old_scene != PlayerGeneral.PlayerGuild.player_location_scene_name)
            {
                Debug.Log($"[SCENE_DEBUG] WaitForTeleportComplete SCENE CHANGED from '{old_scene}' to '{PlayerGeneral.PlayerGuild.player_location_scene_name}' - exiting wait");
                yield break;
            }
            yield return null;
        }

        Debug.LogWarning($"[SCENE_DEBUG] WaitForTeleportComplete 3s TIMEOUT: scene did NOT change. old_scene='{old_scene}' current='{PlayerGeneral.PlayerGuild.player_location_scene_name}' pos={transform.position} loaded_scenes={PlayerGeneral.ObjectHelper.GetLoadedScenesDebugString()}");
        // No scene change after 3 s: the loading block is closed anyway.
        PlayerGeneral.ObjectHelper.FinishTeleportLoading();
        teleportLoadingBlockShownAtUnscaledTime = -1f;
    }

    bool IsSameSceneTeleport(string oldScene)
    {
        // Missing references return false, which sends the coroutine to the 3 s scene-change wait.
        if (PlayerGeneral == null || PlayerGeneral.PlayerGuild == null || PlayerGeneral.ObjectHelper == null)
            return false;

        return oldScene == PlayerGeneral.PlayerGuild.player_location_scene_name;
    }

    [TargetRpc] // target the player that needs to load
    public void TargetDCbyServer(NetworkConnection target, string reason, string next_action)
    {
        Debug.LogWarning($"[SCENE_DEBUG] TargetDCbyServer RECEIVED reason='{reason}' next_action='{next_action}' player_location_scene='{PlayerGeneral.PlayerGuild.player_location_scene_name}' loaded_scenes={PlayerGeneral.ObjectHelper.GetLoadedScenesDebugString()} frame={Time.frameCount}");
        // Passes the server's reason and follow-up action to ObjectHelper.dc_from_server.
        PlayerGeneral.ObjectHelper.dc_from_server(reason, next_action);
    }

    [TargetRpc] // target the player that needs to load
    public void TargetLogStatus(NetworkConnection target, string status, float progress)
    {
        if (PlayerGeneral.ObjectHelper.MapLoadFailed)
            return;

        // The status is a localization key.
        FrontDoorLoad.Get(PlayerGeneral.ObjectHelper).Write(() => LocalizationManager.Localize(status));
        // Progress accumulates: starting from 0, steps of 0.2 and then 0.3 leave it at 0.5.
        FrontDoorLoad.Get(PlayerGeneral.ObjectHelper).Progress = FrontDoorLoad.Get(PlayerGeneral.ObjectHelper).Progress + progress;
    }

    [ClientRpc]
    public void RpcDestroyIt()
    {
        Destroy(gameObject);
    }

    [ClientRpc]
    public void RpcTeleport(Vector3 pos)
    {
        // The owner skips this because it moves through its own teleport path.
        if (!isOwned)
            transform.position = pos;
    }

    /// <summary>
    /// Per-player throttle state for input reports. A report goes out at most once per second, and
    /// attacks check whether a recent press has been reported yet.
    /// </summary>
    internal struct RetaliationInput
    {
        private double _lastLocalInputAt;
        private double _nextReportAt;
        private Vector2 _lastReportPosition;
        private bool _hasLocalInput;
        private bool _pendingPress;
        private bool _reportAvailable;

        public double LastLocalInputAt
        {
            // Negative infinity until the first input, so elapsed-time checks treat the player as
            // idle.
            get { return _hasLocalInput ? _lastLocalInputAt : double.NegativeInfinity; }
        }

        public bool TryReport(double now, bool pressed, bool manualMoveNow, Vector2 position)
        {
            // A press is recorded even inside the cooldown, so it is reported once the window
            // opens.
            if (pressed)
            {
                _hasLocalInput = true;
                _lastLocalInputAt = now;
                _pendingPress = true;
            }

            if (now < _nextReportAt)
                return false;

            // The previous window's report is no longer valid for TrySendAttack once a new window
            // opens.
            _reportAvailable = false;

            // Held movement counts only after moving at least 0.1 units since the last report. For
            // example, (0,0) to (0.05,0.05) gives 0.005 < 0.01, so it does not count.
            bool moved = manualMoveNow &&
                (position - _lastReportPosition).sqrMagnitude >= HELD_INPUT_MIN_MOVE * HELD_INPUT_MIN_MOVE;
            if (!_pendingPress && !moved)
                return false;

            if (moved)
            {
                _hasLocalInput = true;
                _lastLocalInputAt = now;
            }

            _pendingPress = false;
            _reportAvailable = true;
            // Sets the one-second cooldown and the reference position for the next movement check.
            _nextReportAt = now + 1d;
            _lastReportPosition = position;
            return true;
        }

        public bool TrySendAttack(bool changingTarget)
        {
            // Refused when the target changes while a press is still waiting for its report. A
            // press inside the cooldown that follows a report still passes once, because
            // _reportAvailable is still set; that consumes it.
            if (changingTarget && _pendingPress && !_reportAvailable)
                return false;

            _reportAvailable = false;
            return true;
        }
    }
}
