using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

//Contains things to do with the player that need to be synched over the network in some way.

using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Mirror;
using UnityEngine;
using Newtonsoft.Json;
using Debug = UnityEngine.Debug;

public partial class PlayerGeneral : NetworkBehaviour
{
    BestiaryClientModel _bestiary;

    /// <summary>
    /// Created on first access, so Bestiary is never null.
    /// </summary>
    public BestiaryClientModel Bestiary => _bestiary ?? (_bestiary = new BestiaryClientModel());

    [TargetRpc]
    public void TargetUpdateBestiaryData(NetworkConnection target, byte[] data) { }

    [Command]
    public void CmdRequestBestiaryData() { }

    public bool RequestBestiaryIfSupported()
    {
        if (!CodeSwitches.BestiaryOn || !Bestiary.HasData)
            return false;
        // Only the local player on an active client can send the command. The return value tells
        // the caller whether the request actually went out.
        if (!NetworkClient.active || !isLocalPlayer)
            return false;
        CmdRequestBestiaryData();
        return true;
    }

    public BetaDebugState LastOrbPickupDiagnostic { get; private set; }
    // Debug instrumentation: passive byte/message tally on the owner's transform writer.
    OrbMovementSendSnapshot _orbMovementSend;
    NetworkTransformReliable _orbMovementTransform;
    float _orbMovementSendUntil;
    int _orbMovementSendRequests;
    /// <summary>
    /// NonPublic is included so the transform's private send counter can be found.
    /// </summary>
    static readonly BindingFlags OrbMovementFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    // Debug hook: attach to the owner's player, sample its transform after each
    // network late update for a few seconds, and return the tally as JSON.
    public string CaptureOrbMovementSend(bool begin)
    {
        // The counter moves only once the first two checks pass, and it is never reset. After 16
        // such calls, whether starting or reading, every later call returns null for this
        // component's lifetime.
        if (!isLocalPlayer || LastOrbPickupDiagnostic == null || ++_orbMovementSendRequests > 16)
        {
            return null;
        }
        if (begin)
        {
            // Unsubscribing before subscribing keeps each handler attached once, even when a
            // capture is restarted while one is running.
            StopOrbMovementSend();
            _orbMovementTransform = GetComponent<NetworkTransformReliable>();
            _orbMovementSend = new OrbMovementSendSnapshot
            {
                active = true,
                startTime = NetworkTime.localTime
            };
            // The window is 8 seconds of real time, so pausing or scaling game time does not
            // stretch it.
            _orbMovementSendUntil = Time.realtimeSinceStartup + 8f;
            NetworkLoop.OnLateUpdate += ObserveOrbMovementSendFrame;
            NetworkDiagnostics.OutMessageEvent += ObserveOrbMovementSendMessage;
        }
        // A read that has no earlier start has no snapshot to report.
        if (_orbMovementSend == null)
        {
            return null;
        }
        CaptureOrbMovementSendState();
        return JsonUtility.ToJson(_orbMovementSend);
    }

    void StopOrbMovementSend()
    {
        NetworkLoop.OnLateUpdate -= ObserveOrbMovementSendFrame;
        NetworkDiagnostics.OutMessageEvent -= ObserveOrbMovementSendMessage;
        if (_orbMovementSend != null)
        {
            _orbMovementSend.active = false;
        }
    }

    // Copies the current send state of the owner's transform into the snapshot.
    void CaptureOrbMovementSendState()
    {
        NetworkTransformReliable transform = _orbMovementTransform;
        NetworkConnection connection = NetworkClient.connection;
        _orbMovementSend.sampleTime = NetworkTime.localTime;
        _orbMovementSend.sampleFrame = Time.frameCount;
        _orbMovementSend.playerPosition = gameObject.transform.position;
        _orbMovementSend.client = isClient;
        _orbMovementSend.server = isServer;
        _orbMovementSend.ready = NetworkClient.ready;
        _orbMovementSend.connectionReady = connection != null && connection.isReady;
        _orbMovementSend.inOwnedSet = connection != null && connection.owned.Contains(netIdentity);
        _orbMovementSend.present = transform != null;
        if (transform == null)
        {
            return;
        }
        _orbMovementSend.enabled = transform.isActiveAndEnabled;
        _orbMovementSend.authority = transform.authority;
        _orbMovementSend.owned = transform.isOwned;
        _orbMovementSend.dirty = transform.IsDirty();
        _orbMovementSend.targetsPlayer = transform.target == gameObject.transform;
        _orbMovementSend.targetPosition = transform.target != null ? transform.target.position : Vector3.zero;
        _orbMovementSend.componentIndex = transform.ComponentIndex;
        _orbMovementSend.behaviourCount = netIdentity.NetworkBehaviours.Length;
        _orbMovementSend.intervalMultiplier = transform.sendIntervalMultiplier;
        _orbMovementSend.intervalCounter = (uint)typeof(NetworkTransformReliable)
            .GetField("sendIntervalCounter", OrbMovementFields).GetValue(transform);
    }

    void ObserveOrbMovementSendFrame()
    {
        // `this == null` is Unity's check for a destroyed component. The handlers hang off static
        // events, so without it they would keep firing into a dead object. Expiry unsubscribes
        // both handlers, which ends the capture.
        if (this == null || !isClient || !isLocalPlayer || Time.realtimeSinceStartup >= _orbMovementSendUntil)
        {
            StopOrbMovementSend();
            return;
        }
        _orbMovementSend.lateFrames++;
        NetworkTransformReliable transform = _orbMovementTransform;
        if (transform == null)
        {
            return;
        }
        if (transform.isActiveAndEnabled && transform.isClient && transform.authority && NetworkClient.ready)
        {
            _orbMovementSend.eligibleFrames++;
        }
        // This reads a non-public field by reflection every frame. If the field is absent,
        // GetField returns null and GetValue throws. The unboxing cast needs the field's type to
        // be exactly uint. A frame counts as scheduled when the counter has reached the send
        // multiplier.
        if ((uint)typeof(NetworkTransformReliable)
                .GetField("sendIntervalCounter", OrbMovementFields)
                .GetValue(transform) == transform.sendIntervalMultiplier)
        {
            _orbMovementSend.scheduledFrames++;
        }
        if (transform.IsDirty())
        {
            _orbMovementSend.dirtyFrames++;
        }
    }

    void ObserveOrbMovementSendMessage(NetworkDiagnostics.MessageInfo info)
    {
        if (this == null || Time.realtimeSinceStartup >= _orbMovementSendUntil)
        {
            StopOrbMovementSend();
            return;
        }
        // Only entity-state messages for this object's netId are counted.
        if (!(info.message is EntityStateMessage entityState) ||
            entityState.netId != netId ||
            _orbMovementTransform == null)
        {
            return;
        }
        _orbMovementSend.entityMessages++;
        using (NetworkReaderPooled reader = NetworkReaderPool.Get(entityState.payload))
        {
            // The payload starts with a variable-length mask of the components it carries. Reading
            // it here uses a separate pooled reader and leaves the message untouched.
            _orbMovementSend.lastMessageMask = Compression.DecompressVarUInt(reader);
        }
        // Bit N of the mask stands for component index N. For example, component index 2 is tested
        // against 1UL << 2 = 4.
        if ((_orbMovementSend.lastMessageMask & (1UL << _orbMovementTransform.ComponentIndex)) != 0)
        {
            _orbMovementSend.transformMessages++;
        }
    }

    [Command]
    public void CmdBetaDebug(BetaDebugRequest request) { }
    [Command]
    public void CmdAgentOrbSpill(string runIdentity) { }

    [TargetRpc]
    public void TargetBetaDebugReply(NetworkConnection target, BetaDebugState state) { }

    [SyncVar] public BossJewelPower BossRingPower;
    [SyncVar] public BossJewelPower BossNeckPower;
    // Element of the orbs' (known) power, so the visuals apply each orb's element
    // to whichever equipped orb shows that power.
    [SyncVar] public ElementType BossJewelElement;
    [SyncVar] public bool BossRingBoost;
    [SyncVar] public bool BossNeckBoost;

    void DrawBossJewels()
    {
        // With no power and both orbs already hidden, there is nothing to draw or hide this frame.
        if (BossRingPower == BossJewelPower.None && BossNeckPower == BossJewelPower.None
            && !_bossJewelShown[0] && !_bossJewelShown[1])
        {
            // Resources may still finish loading after a client already cleared its visuals.
            if (list_of_resourcesDB.instance != null)
            {
                // A changed element clears the hidden sprites so the next draw loads the new one.
                if (_bossVisualElement != BossJewelElement)
                    for (int i = 0; i < 2; i++)
                        if (_bossJewelSprites[i] != null)
                            _bossJewelSprites[i].sprite = null;
                _bossVisualElement = BossJewelElement;
            }
            return;
        }
        // A dead player, or one whose stats are not yet assigned, shows no orbs.
        bool alive = PlayerStats != null && PlayerStats.CurrentHP > 0f;
        list_of_resourcesDB resources = list_of_resourcesDB.instance;
        if (resources == null)
            return;
        // Both orbs share one sprite chosen by the synced element. An empty name hides both.
        string sprite = UniqueEquipmentArt.FollowerSprite(BossJewelElement);
        for (int i = 0; i < 2; i++)
        {
            bool show = alive && (i == 0 ? BossRingPower : BossNeckPower) != BossJewelPower.None
                && !string.IsNullOrEmpty(sprite);
            if (!show)
            {
                if (_bossJewelSprites[i] != null)
                    ShowOrb(_bossJewelSprites[i], ref _bossJewelShown[i], false);
                continue;
            }
            if (_bossJewelSprites[i] == null)
            {
                // The orb objects are created lazily, once per slot, as children of the player.
                // They are kept afterwards and only toggled.
                GameObject holder = new GameObject(i == 0 ? "BossRingOrb" : "BossNecklaceOrb");
                holder.transform.SetParent(transform, false);
                holder.transform.localScale = Vector3.one * 0.5f;
                _bossJewelSprites[i] = holder.AddComponent<SpriteRenderer>();
                _bossJewelSprites[i].sortingLayerName = "AlwaysAbovePlayer";
                // A freshly added renderer starts enabled, so the flag is set to match. ShowOrb
                // can then disable it if no sprite loads.
                _bossJewelShown[i] = true;
            }
            SpriteRenderer renderer = _bossJewelSprites[i];
            // The atlas is looked up again only when the element changed since the last draw or
            // the sprite is missing.
            if (_bossVisualElement != BossJewelElement || renderer.sprite == null)
                renderer.sprite = resources.getSpriteFromAllAtlas(sprite);
            // The two jewels orbit half a turn apart, on opposite sides of the character.
            float angle = Time.time * 2f + i * Mathf.PI;
            // This traces an ellipse 0.7 wide and 0.35 tall, centred 0.5 above the pivot. At 2
            // radians per second, one lap takes about 3.14 seconds.
            renderer.transform.localPosition = new Vector3(
                Mathf.Cos(angle) * 0.7f, 0.5f + Mathf.Sin(angle) * 0.35f, 0f);
            ShowOrb(renderer, ref _bossJewelShown[i], renderer.sprite != null);
        }
        // Recorded after the loop so the next frame skips the sprite lookup unless the element
        // changes.
        _bossVisualElement = BossJewelElement;
    }

    // The orbs' SpriteRenderer 'enabled' flag is written only when their visibility
    // changes, so renderers that did not change are not marked dirty every frame.
    internal static void ShowOrb(SpriteRenderer renderer, ref bool shown, bool on)
    {
        // `shown` must always mirror renderer.enabled. Anything else that toggles the renderer
        // breaks this skip.
        if (shown == on)
            return;
        shown = on;
        renderer.enabled = on;
    }

    public event Action<string, string, int> BugReportResult;

    /// <summary>
    /// A gap of 0.25 seconds allows at most four chunks per second, and only if the pump is called
    /// at least that often.
    /// </summary>
    public const double ReportChunkGapSeconds = 0.25;
    BugReportChunkPacer _reportPacer;
    byte[] _reportPicture;
    string _reportUploadId;

    public void SubmitBugReport(string requestId, BugReportRequest request, byte[] screenshot)
    {
        // A second clean report is refused while the previous picture still flows;
        // without this, its byte ranges would splice into the new upload.
        if (RejectOverlappingBugReportUpload(requestId))
            return;
        int length = screenshot == null ? 0 : screenshot.Length;
        // Begin goes out before any chunk, announcing the total size. A null screenshot is
        // announced as 0 bytes.
        CmdBeginBugReport(requestId, JsonUtility.ToJson(request), length);
        UploadBugReportPicture(requestId, screenshot);
    }

    // Reports a busy outcome when a picture upload is still paced, returning true
    // so the caller can abort instead of starting a second upload.
    bool RejectOverlappingBugReportUpload(string requestId)
    {
        if (_reportPacer == null)
            return false;
        // The busy result carries issue 0 because nothing was filed.
        BugReportResult?.Invoke(requestId, "busy", 0);
        return true;
    }

    // Uploads one picture to the server in order: offset-tagged chunks paced by
    // ReportChunkGapSeconds, then finish.
    void UploadBugReportPicture(string requestId, byte[] picture)
    {
        // An empty picture finishes at once and never sets a pacer, so it does not block the next
        // report.
        if (picture == null || picture.Length == 0)
        {
            CmdFinishBugReport(requestId);
            return;
        }
        _reportPicture = picture;
        _reportUploadId = requestId;
        // While the pacer is non-null, an upload is in flight and new reports are refused as busy.
        _reportPacer = new BugReportChunkPacer(picture.Length);
        PumpBugReportUpload(Time.realtimeSinceStartupAsDouble);
    }

    // Sends at most one chunk per call.
    public void PumpBugReportUpload(double now)
    {
        // Nothing more is sent until this is called again, so something must keep calling it until
        // the upload is done.
        BugReportChunkPacer pacer = _reportPacer;
        if (pacer == null || _reportPicture == null)
            return;
        if (!pacer.TryTake(now, ReportChunkGapSeconds, out int offset, out int count))
            return;
        // Each chunk gets its own array of exactly `count` bytes, sliced at `offset` from the
        // stored picture.
        byte[] chunk = new byte[count];
        Buffer.BlockCopy(_reportPicture, offset, chunk, 0, count);
        CmdBugReportScreenshot(_reportUploadId, offset, chunk);
        if (!pacer.Done)
            return;
        // The id is kept before the fields are cleared. Clearing first means a report started from
        // the finish handling is not refused as busy.
        string scheduled = _reportUploadId;
        _reportPacer = null;
        _reportPicture = null;
        _reportUploadId = null;
        CmdFinishBugReport(scheduled);
    }

    [Command]
    public void CmdBeginBugReport(string requestId, string json, int screenshotBytes) { }

    [Command]
    public void CmdBugReportScreenshot(string requestId, int offset, byte[] data) { }

    [Command]
    public void CmdFinishBugReport(string requestId) { }

    [TargetRpc]
    public void TargetBugReportResult(NetworkConnection target, string requestId, string code, int issue) { }

    // The client-only diagnostics window files its paged report list and the
    // opened issue through these wrappers.
    public event Action<string> BugReportList;
    public event Action<string> BugReportOpened;

    public void RequestBugReportList(int page, bool markSeen)
    {
        CmdBugReportList(page, markSeen);
    }

    public void RequestBugReportOpen(int issue)
    {
        CmdBugReportOpen(issue);
    }

    // An in-game answer reuses the report chunk pipeline; the issue number rides
    // along.
    public void SubmitBugReportAnswer(string requestId, int issue, string text, byte[] screenshot)
    {
        if (RejectOverlappingBugReportUpload(requestId))
            return;
        int length = screenshot == null ? 0 : screenshot.Length;
        // An answer uses the same upload path as a report. Its begin message carries the issue
        // number and text instead of the JSON request.
        CmdBeginBugReportAnswer(requestId, issue, text, length);
        UploadBugReportPicture(requestId, screenshot);
    }

    [Command]
    public void CmdBugReportList(int page, bool markSeen) { }

    [Command]
    public void CmdBugReportOpen(int issue) { }

    [Command]
    public void CmdBeginBugReportAnswer(string requestId, int issue, string text, int screenshotBytes) { }

    [TargetRpc]
    public void TargetBugReportList(NetworkConnection target, string json) { }

    [TargetRpc]
    public void TargetBugReportOpen(NetworkConnection target, string json) { }

    // The settings window's Network Debug switch asks the server for extra
    // diagnostics about this connection.
    [Command]
    public void CmdNetDebug(bool on) { }

    // Daily mood: a status request and a vote; the server answers with
    // TargetDailyMood.
    public event Action<int, int, int, bool> DailyMood;

    public void RequestDailyMood()
    {
        CmdDailyMoodStatus();
    }

    public void SendDailyMoodVote(bool up)
    {
        CmdDailyMoodVote(up);
    }

    [Command]
    public void CmdDailyMoodStatus() { }

    [Command]
    public void CmdDailyMoodVote(bool up) { }

    [TargetRpc]
    public void TargetDailyMood(NetworkConnection target, int state, int days, int next, bool justVoted) { }

    // A same-place duel's client messages. The challenge names the target; the
    // answer echoes the challenger's name, which the invitee read from the offer.
    [Command]
    public void CmdDuelRequest(string targetName) { }

    [Command]
    public void CmdDuelAnswer(string challengerName, bool accept) { }

    // Tells this client that its active duel has ended.
    [TargetRpc]
    public void TargetDuelEnded(NetworkConnection target, GameObject opponent) { }

    // Offers the local player a duel, naming the challenger and their clan tag
    // (0 for none).
    [TargetRpc]
    public void TargetDuelOffer(NetworkConnection target, string challenger, int challengerGuildId) { }

    // The gathering node the client is working, by its spawned network id.
    internal uint GatherNodeId { get; private set; }

    // The swing's end and start as the server's clock, for the progress text.
    internal double GatherEnd { get; private set; }

    internal double GatherStart { get; private set; }

    double _gatherStart;
    double _gatherEnd;

    // Origin the swing started from; the timer cancels if the player drifts away.
    Vector2 _gatherOrigin;
    public const string DUEL_FLAG = "duel_v1";

    // The server only counts gathered resources when the client declares it renders
    // the swing timer, so an old client that doesn't send this can't be granted any.
    internal const string GATHER_PROGRESS_CAPABILITY = "gather_progress_v1";

    [Command]
    public void CmdStartGathering(uint nodeNetId) { }

    public const string BLOCK_LIST = "blocklist";

    const double MapChangeArrivalSilenceSeconds = 3.0;

    VfxHandle _teleportChannel;

    // Sound id of the portal channel loop.
    public const string TeleportChannelSound = "cast_loop_portal";
    int _teleportChannelSound;
    Coroutine _teleportChannelSoundEnd;
    bool _suppressNextTeleportArrivalSound;
    double _orbEventsReceivedAt;
    PersonalElementVisuals _personalVisuals;

    internal const string REPORT_REMINDER_CAPABILITY = "report_reminder_v1";
    const string REPORT_REMINDER_KEY = "ui.bugreport.tips.reminder";
    const double REPORT_TIP_QUIET_SECONDS = 10.0;
    /// <summary>
    /// Seven days in seconds: 7 × 24 × 3600 = 604,800.
    /// </summary>
    const double REPORT_TIP_AFTER_SEND_SECONDS = 7 * 24 * 3600.0;
    Coroutine _reportReminderRoutine;
    DateTime _checkedReportDay;
    bool _reportReminderPending;
    bool _firstReportTipPending;
    bool _firstReportTipShown;
    double _firstReportTipUntil;
    static string _firstReportTipLanguage;
    static string _firstReportTipText;
    static string _firstReportTipCaption;

    const float DUEL_INVITE_LIFETIME_SECONDS = 30.0f;

    [SyncVar] public UniqueEquipmentPower UniqueFollowerPower;
    [SyncVar] public ElementType UniqueFollowerElement;
    [SyncVar] public bool UniqueFollowerStunned;
    SpriteRenderer _uniqueFollowerSprite;
    Vector2 _uniqueLastPosition;
    bool _uniqueFollowerShown;
    Vector3 _uniqueFollowerHeroAt;
    bool _uniqueFollowerPlaced;

    public static readonly MethodInfo MirrorLateUpdate = typeof(NetworkClient).GetMethod("NetworkLateUpdate", BindingFlags.Static | BindingFlags.NonPublic);

    bool _fishingReceived;
    const int WORLD_CAMERA_MASK = -4609;

    const int TOWN_REFUSAL_TEXT_CAPABILITY = -11257;

    internal const string CHAT_SILENCE_CAPABILITY = "chat_silence_left_v1";

    // Lifetime of a queued party declaration: how long Respawn and map arrival
    // will wait before a server bug strands the player on their old map.
    const float PENDING_PARTY_ANNOUNCE_TIMEOUT_SECONDS = 30.0f;

    public const string PartyPickedUpKey = "ui.loot.party.picked.up";

    Rect? pendingItemLinkSource;
    bool cancelledItemLinkPreview;

    [SyncVar(hook = "UpdateTitle")] public int PlayerTitleInUse;
    [SyncVar(hook = "UpdateParty")][HideInInspector]  public string _partyID = "";
    [SyncVar(hook = "UpdatePartyLeader")] public bool isPartyLeader = false;
    [SyncVar(hook = "UpdateServerDifficulty")]  public string serverDifficulty;

    [SyncVar] public bool serverPvpEnabled;

    // The in-game season number, server-authoritative. A season's crops are labelled
    // with the season the server had in force when the haul was sent; the window's
    // filter matches on that number, so a client whose clock is wrong can't push its
    // own haul under a season it doesn't belong to (or hide one that does). Zero only
    // before the server has sent its first view, and the window keeps its own clock
    // reading as the fallback until this lands.
    [SyncVar(hook = "UpdateSeasonalCurrentSeason")]
    public int seasonalCurrentSeason;

    // The server's login snapshot of whether the season wheel has an item track
    // on offer, so the wheel taskbar button appears without waiting for a window
    // round trip.
    [SyncVar] public bool seasonalItemTrackActive;

    [HideInInspector] public PlayerStats PlayerStats;
    [HideInInspector] public PlayerInventory PlayerInventory;
    [HideInInspector] public PlayerAccountInfo PlayerAccountInfo;
    [HideInInspector] public PlayerTargetController PlayerTargetController;
    [HideInInspector] public PlayerAnimatorC PlayerAnimatorC;
    [HideInInspector] PlayerSkills PlayerSkills;
    [HideInInspector] CustomJoystick.PlayerManualMov PlayerManualMov;
    [HideInInspector] public PlayerGuild PlayerGuild;
    public PlayerQuestInfo PlayerQuestInfo;

    bool in_combat;
    [HideInInspector] public GameObject LocalPlayerCurrentMap;
    int tempPlayerTitleInUse;
    [SerializeField] GameObject indicatorPrefab;

    public TextMeshPro TitleSection; // shows title that player has activated
    public GameObject IAP_TitlePrefab; // used by IAP button to spawn prefab onto the player

    public bool server_load_finish;

    // Localisation key of the notice shown after a stat-point refund.
    const string STAT_POINT_REFUND_NOTICE_KEY = "ui.stats.balance.refunded";

    // Pending stat-point refund notice; null when there is none.
    System.Func<string> _pendingStatPointRefund;

    public Coroutine temp_co;

    public bool joystickenabled;

    // Invisible per-raid chat channel: only party members whose two current tags
    // both equal raid_party_id belong, so login/map transitions and equipment
    // names cannot make dungeon and raid party chat leak into each other.
    public bool isPartyRaid;
    string partyRaidNotice;
    float partyRaidNoticeUntil;
    bool _partyRaidChatPending;

    public SpriteRenderer MinimapIndicator;
    public Image PartyLeaderCrown;
    public GameObject PartyIndicator;

    public GameObject[] local_player_objects_only;

    public GameObject chat_bubble;
    Coroutine temp_chat_bubble;




    //Active Event effect on player.
    public float[] live_events_now = new float[150]; //index is db_id for each effect
    string _activeEventsServer;





    public ObjectHelper ObjectHelper;

    public ServerNetworkManager ServerNetworkManager;

    // Whether the last exit's server line was a real guild and world announcement, so the
    // declaration that follows can tell a reader which kind of exit it is being told about.
    bool partyExitHasLine;

    public const string EDITOR_LOGIN_BUILD = "999999";

    // Negotiated with the server at login.
    const int STAGE_PLATFORM_CAPABILITY = -11116;

    /// <summary>
    /// No more than four app-background reports are counted per component.
    /// </summary>
    public const int APP_BACKGROUND_REPORTS_MAX = 4;
    int _appBackgroundReports;
    bool _appQuitReported;

    // Invite name and timeout for /invite and /pinvite.
    const float PARTY_INVITE_LIFETIME_SECONDS = 60.0f;

    /// <summary>
    /// Opaque purple: red 0.5, green 0, blue 0.5.
    /// </summary>
    static readonly Color PartyMinimapColour = new Color(0.5f, 0.0f, 0.5f, 1.0f);

    // Reused raycast buffer for the repair prompt's per-frame sight test.
    static readonly List<RaycastHit2D> s_sightHits = new List<RaycastHit2D>(32);
    static int s_wallLayer;
    string partyRewardGroup;
    string partyHandoverTo;
}
