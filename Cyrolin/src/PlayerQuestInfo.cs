/*
 * Keeps the client's view of one player's quests and asks the server for quest offers from nearby
 * givers. Offer requests go through one queue. A dialogue-open request takes priority over queued
 * marker refreshes, only one request is in flight at a time, and each reply starts a short
 * real-time cooldown before the next request is sent. Each reply updates the offered quest lists
 * and the "!" marker over its NPC, and only a dialogue-open request goes on to show the offer.
 * Target RPCs from the server replace or patch the quest log, then refresh the quest panel and
 * tutorial guidance. QuestLogs is the serializable per-quest record that the log carries.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Mirror;
using UnityEngine;
using Assets.SimpleLocalization;

public class PlayerQuestInfo : NetworkBehaviour
{
    /// <summary>
    /// Replaced wholesale by TargetUpdateLog and patched in place by the task and status RPCs.
    /// </summary>
    public List<QuestLogs> QuestLogs = new List<QuestLogs>();
    /// <summary>
    /// Both lists are overwritten by each offer reply, and a null array becomes an empty list; a 0
    /// in available_in is what turns the NPC's marker on.
    /// </summary>
    public List<int> data = new List<int>(), available_in = new List<int>();

    private PlayerGeneral PlayerGeneral;
    private PlayerAccountInfo PlayerAccountInfo;

    // Last claim (quest, start, done) started at each giver NPC.
    private readonly Dictionary<int, (int questId, int actionAt, int doneAt)> _lastGiverClaims =
        new Dictionary<int, (int, int, int)>();

    // What entering a quest giver asks for. The sent ones are CmdQuestAction ids: 2 turns in a
    // quest, 6 claims a talk to this NPC.
    public enum QuestEntryAction { Open = 0, TurnIn = 2, Claim = 6, DeliverOrbs }

    public bool HasRestoredQuestLog { get; private set; }
    /// <summary>
    /// Keyed by the NPC GameObject's instance ID, so each NPC shows at most one marker effect.
    /// </summary>
    private readonly Dictionary<int, VfxHandle> _questMarkers = new Dictionary<int, VfxHandle>();
    /// <summary>
    /// Givers waiting for a marker-only refresh; RequestQuestOffers enqueues a giver only if it is
    /// not already queued.
    /// </summary>
    private readonly Queue<NPCdata> _markerOffers = new Queue<NPCdata>();

    public GameObject NPCnear;
    private const float OFFER_COOLDOWN_SECONDS = 0.25f;
    /// <summary>
    /// The one request awaiting a reply; while it is set, SendNextQuestOffer sends nothing, and a
    /// reply is only applied when it is set.
    /// </summary>
    private (NPCdata giver, bool open)? _offerInFlight;
    /// <summary>
    /// A newer dialogue-open request overwrites an older one that has not been sent yet.
    /// </summary>
    private (NPCdata giver, bool open)? _pendingOpen;
    /// <summary>
    /// Real-time timestamp before which no request may be sent, set 0.25 s after each reply.
    /// </summary>
    private double _nextOfferAt;
    /// <summary>
    /// Non-null while a delayed send is scheduled, which also blocks direct sends until the
    /// coroutine clears it.
    /// </summary>
    private Coroutine _offerCooldown;

    private void Awake()
    {
        PlayerGeneral = GetComponent<PlayerGeneral>();
        PlayerAccountInfo = GetComponent<PlayerAccountInfo>();
    }

    public override void OnStartLocalPlayer()
    {
        // The supervisor runs on ObjectHelper's coroutine host, so it is not stopped by this
        // behaviour's StopCoroutine.
        PlayerGeneral.ObjectHelper.StartCoroutine(PlayerGeneral.ObjectHelper.QuestTrackingSupervisor());
    }


    public override void OnStopClient()
    {
        // Resets all request state, because a stale in-flight entry or cooldown handle would block
        // every later send.
        ClearQuestMarkers();
        _lastGiverClaims.Clear();
        _markerOffers.Clear();
        _offerInFlight = _pendingOpen = null;
        _nextOfferAt = 0;
        if (_offerCooldown != null) StopCoroutine(_offerCooldown);
        _offerCooldown = null;
        if (isLocalPlayer) PlayerGeneral?.ObjectHelper?.ClearQuestRequest();
        base.OnStopClient();
    }

    private void OnDestroy()
    {
        ClearQuestMarkers();
    }

    private void ClearQuestMarkers()
    {
        // Stops every effect immediately and also clears the job icons' waiting state for this
        // player.
        foreach (var handle in _questMarkers.Values) VfxPlayer.Instance.Stop(handle, immediate: true);
        _questMarkers.Clear();
        NpcJobIcon.ClearQuestWaiting(this);
    }

    public void StopQuestMarker(GameObject npc)
    {
        if (npc != null) SetQuestMarker(npc, false);
    }

    private void SetQuestMarker(GameObject npc, bool on)
    {
        int key = npc.GetInstanceID();
        // A missing key leaves handle at its default, so the IsValid checks below cover NPCs that
        // never had a marker.
        _questMarkers.TryGetValue(key, out VfxHandle handle);
        if (!on)
        {
            if (handle.IsValid) VfxPlayer.Instance.Stop(handle, immediate: true);
            _questMarkers.Remove(key);
            NpcJobIcon.SetQuestWaiting(npc, null);
            return;
        }
        // Already showing, so a second effect is not stacked.
        if (handle.IsValid) return;
        NpcJobIcon.SetQuestWaiting(npc, this);
        // Uses the roster marker point when the NPC has one, otherwise the position of its first
        // child transform.
        Vector3 marker = npc.TryGetComponent(out TownRosterNpc roster) && roster.Marker != null
            ? roster.Marker.position
            : npc.transform.GetChild(0).position;
        VfxSpot spot = new VfxSpot { Position = new Vector2(marker.x, marker.y), Anchor = VfxAnchor.World, Row = 0, Local = true };
        _questMarkers[key] = VfxPlayer.Instance.Play("wo_quest", in spot);
    }

    [Command]
    public void CmdQuestAction(int actionID, int[] client_data)
    {
    }

    /// <summary>
    /// Returns false when the same quest, start and done values repeat at the same NPC, and forgets
    /// that claim, so a third identical call returns true again. Example: claim (7, 100, 0) at NPC
    /// 3 gives true, then false, then true; a different claim simply replaces the stored one.
    /// </summary>
    internal bool TryStartGiverClaim(int npcId, QuestLogs claim)
    {
        var key = (claim.id, claim.st, claim.ds);
        if (_lastGiverClaims.TryGetValue(npcId, out var previous) &&
            previous.questId == key.id && previous.actionAt == key.st && previous.doneAt == key.ds)
        {
            _lastGiverClaims.Remove(npcId);
            return false;
        }
        _lastGiverClaims[npcId] = key;
        return true;
    }

    public void RequestQuestOffers(NPCdata giver, bool open)
    {
        // Opening records the request and tells ObjectHelper a request has begun; the argument is
        // true when there is no giver.
        if (open)
        {
            _pendingOpen = (giver, true);
            if (giver != null) NPCnear = giver.gameObject;
            PlayerGeneral.ObjectHelper.request_quests(giver == null);
        }
        else if (giver != null && !_markerOffers.Contains(giver))
        {
            _markerOffers.Enqueue(giver);
        }

        // Tries to send now, or falls into the cooldown wait if a reply arrived less than 0.25 s
        // ago.
        if (NetworkClient.active) SendNextQuestOffer(CmdQuestAction);
    }

    private void SendNextQuestOffer(System.Action<int, int[]> send)
    {
        if (_offerInFlight != null || _offerCooldown != null) return;
        if (_pendingOpen == null && _markerOffers.Count == 0) return;
        // Inside the cooldown, a coroutine retries once the remaining time has passed instead of
        // sending early.
        if (Time.realtimeSinceStartupAsDouble < _nextOfferAt)
        {
            _offerCooldown = StartCoroutine(WaitToRequestOffers());
            return;
        }
        var pending = _pendingOpen;
        _pendingOpen = null;
        // A Unity object that compares equal to null but is not a null reference has been
        // destroyed since the request, so the open request is dropped and the request state
        // cleared.
        if (pending != null && pending.Value.giver == null && !ReferenceEquals(pending.Value.giver, null))
        {
            PlayerGeneral.ObjectHelper.ClearQuestRequest();
            pending = null;
        }
        // Drains queued givers until it finds one whose reception area still contains the local
        // player; the ones skipped are discarded.
        while (pending == null && _markerOffers.Count > 0)
        {
            var queued = _markerOffers.Dequeue();
            if (queued != null && NPCquestReception.IsLocalPlayerInside(queued.NPCID))
                pending = (queued, false);
        }
        if (pending == null) return;
        _offerInFlight = pending;
        // Action 0 asks for offers; -100 stands for a request with no giver.
        var npcId = pending.Value.giver == null ? -100 : pending.Value.giver.NPCID;
        send(0, new[] { npcId });
    }

    private IEnumerator WaitToRequestOffers()
    {
        yield return new WaitForSecondsRealtime((float)(_nextOfferAt - Time.realtimeSinceStartupAsDouble));
        // The handle must be cleared first, or SendNextQuestOffer would return at its first guard.
        _offerCooldown = null;
        SendNextQuestOffer(CmdQuestAction);
    }

    [TargetRpc]
    private void TargetQuestAction(NetworkConnection target, int[] data, int[] available_in)
    {
        ApplyQuestOfferReply(data, available_in);
        // Sends the next waiting request; because the reply just set the cooldown, this normally
        // schedules the delayed send.
        SendNextQuestOffer(CmdQuestAction);
        PlayerGeneral.ObjectHelper.tutorialPopup?.NoteHarbourSignal(TutorialPopupController.HarbourSignal.OffersReceived);
        RefreshTutorialGuidance();
    }

    private void ApplyQuestOfferReply(int[] questIds, int[] availableIn, System.Action<int[], int[], int> openQuests = null)
    {
        // A reply with nothing in flight is ignored.
        if (_offerInFlight == null) return;
        var offer = _offerInFlight.Value;
        _offerInFlight = null;
        _nextOfferAt = Time.realtimeSinceStartupAsDouble + OFFER_COOLDOWN_SECONDS;

        data = questIds?.ToList() ?? new List<int>();
        available_in = availableIn?.ToList() ?? new List<int>();
        // Update the ! marker for the NPC this offer targeted.
        var npc = offer.giver;
        // Only updates the marker if the player is still inside that NPC's reception area.
        if (npc != null && NPCquestReception.IsLocalPlayerInside(npc.NPCID))
            SetQuestMarker(npc.gameObject, available_in.Contains(0));

        // Marker refreshes ride the same packet without opening the panel.
        if (!offer.open || _pendingOpen != null) return;

        var helper = PlayerGeneral.ObjectHelper;
        if (npc == null && !ReferenceEquals(npc, null))
        {
            helper.ClearQuestRequest();
            return;
        }
        HandleQuestOfferReply(helper, npc == null ? null : npc.gameObject,
                        questIds, availableIn, openQuests);
    }

    /// <summary>
    /// Shared reply post-processing for the dialogue-open quest offer. Offered quests are opened as a list;
    /// no quest falls through to the warning/idle-face branch.
    /// </summary>
    /// <returns>true when an offer was shown, false when the warning/idle branch ran.</returns>
    public static bool HandleQuestOfferReply(ObjectHelper helper, GameObject npcNear, int[] data, int[] availableIn,
                                             System.Action<int[], int[], int> openQuests = null,
                                             System.Action<Transform> showNpcIdle = null)
    {
        // No quest request is pending any more; ignore the late reply.
        if (helper == null || !helper.requesting_quests) return false;

        // An offer needs both arrays to be non-empty.
        bool has_offer = data != null && data.Length > 0 && availableIn != null && availableIn.Length > 0;
        // A pet request must not turn the NPC into a bubble speaker.
        bool can_become_a_bubble_speaker = npcNear != null && !helper.RequestingQuestFromPet;
        if (has_offer)
        {
            // Stays -100 when there is no NPC to speak, or when the request came from a pet.
            int npc_id = -100;
            if (can_become_a_bubble_speaker && npcNear.TryGetComponent(out NPCdata talker)) npc_id = talker.NPCID;
            if (openQuests != null)
            {
                // The request is cleared before the callback runs; the populate path leaves the
                // clearing to ObjectHelper.
                helper.ClearQuestRequest();
                openQuests(data, availableIn, npc_id);
            }
            else
            {
                helper.populate_available_quests(data, availableIn, npc_id);
            }
            return true;
        }
        // With no offer, the request always ends here, and the player sees either the NPC's idle
        // bubble or an "empty" info notice.
        helper.ClearQuestRequest();
        if (can_become_a_bubble_speaker)
        {
            // Dismiss any "quests loading" notice left by the request.
            helper.NotificationHandler?.DismissLocalizedWarning(() => LocalizationManager.Localize("ui.notice.quests.loading"));
            if (showNpcIdle != null) showNpcIdle(npcNear.transform);
            else BossShoutBubble.ShowNpcIdle(npcNear.transform);
            return false;
        }
        helper.NotificationHandler?.UpdateLocalizedInfo(() => LocalizationManager.Localize("ui.quest.npc.empty"));
        return false;
    }

    void RefreshTutorialGuidance()
    {
        PlayerGeneral.ObjectHelper.tutorialPopup?.RefreshQuestGuidance(this, PlayerGeneral);
    }

    [TargetRpc]
    private void TargetUpdateLog(NetworkConnection target, byte[] data)
    {
        MemoryStream streamMemory = new MemoryStream();
        var formatter = new BinaryFormatter();
        formatter.Binder = new QuestLogBinder();
        streamMemory.Write(data, 0, data.Length);
        streamMemory.Position = 0;
        // Each entry's Quest field is not serialized, so the definition is looked up again by id
        // after deserializing.
        QuestLogs = formatter.Deserialize(streamMemory) as List<QuestLogs>;
        for(int i=0; i < QuestLogs.Count; i++)
        {
          QuestLogs[i].Quest = PlayerGeneral.ObjectHelper.QuestsCenter.FetchQuestByID(QuestLogs[i].id);
        }
        // Only reached when deserialization succeeds; a type rejected by the binder throws before
        // this flag is set.
        HasRestoredQuestLog = true;
        QuestsPanelController.Find(PlayerGeneral.ObjectHelper)?.LogChanged();
        RefreshTutorialGuidance();
    }

    private sealed class QuestLogBinder : SerializationBinder
    {
        /// <summary>
        /// The only types the quest log payload may contain.
        /// </summary>
        private static readonly HashSet<System.Type> Allowed = new HashSet<System.Type>
        {
            typeof(List<QuestLogs>), typeof(QuestLogs), typeof(QuestLogs[]), typeof(QuestLogs.status),
            typeof(List<int>), typeof(List<string>)
        };

        public override System.Type BindToType(string assemblyName, string typeName)
        {
            // Any other type name throws SerializationException and aborts the whole
            // deserialization.
            var type = System.Type.GetType(typeName + ", " + assemblyName);
            if (type == null || !Allowed.Contains(type))
                throw new SerializationException("Unexpected type in quest log: " + typeName);
            return type;
        }
    }

    [TargetRpc]
    private void TargetUpdateTaskProgress(NetworkConnection target, int quest_id, int task_id, int new_amount)
    {
        // Update client-side quest log with new task progress
        for (int i = 0; i < QuestLogs.Count; i++)
        {
            // Out-of-range task indexes and entries without a progress list are skipped.
            if (QuestLogs[i].id == quest_id && QuestLogs[i].tp != null && task_id >= 0 && task_id < QuestLogs[i].tp.Count)
            {
                QuestLogs[i].tp[task_id] = new_amount;
            }
        }
        RefreshTutorialGuidance();
    }

    [TargetRpc]
    private void TargetUpdateQuestProgress(NetworkConnection target, int quest_id, int quest_status)
    {
        // Update client-side quest log status (e.g., quest completed)
        for (int i = 0; i < QuestLogs.Count; i++)
        {
            if (QuestLogs[i].id == quest_id)
            {
                // The int is cast straight to the enum, so the server's values must match the
                // status numbers.
                QuestLogs[i].log = (QuestLogs.status)quest_status;
            }
        }
        // A newly logged quest refreshes the open panel, or otherwise asks for a marker-only
        // refresh at the nearby NPC.
        if ((QuestLogs.status)quest_status == global::QuestLogs.status.logged)
        {
            var panel = QuestsPanelController.Find(PlayerGeneral != null ? PlayerGeneral.ObjectHelper : null);
            if (panel != null && panel.IsOpen)
            {
                panel.Refresh();
            }
            else if (NetworkClient.active && isLocalPlayer && NPCnear != null)
            {
                var giver = NPCnear.GetComponent<NPCdata>();
                if (giver != null) RequestQuestOffers(giver, false);
            }
        }
        RefreshTutorialGuidance();
    }

    [TargetRpc]
    private void TargetRewardQuest(NetworkConnection target, int quest_id)
    {
        PlayerGeneral.ObjectHelper.reward_quest(quest_id);
        // The tip is queued only on the local player's object.
        if (quest_id == 1005 && isLocalPlayer)
            PlayerGeneral.QueueFirstReportTip();
    }
}

/// <summary>
/// One quest's entry in the player's log, sent as a binary payload by TargetUpdateLog.
/// </summary>
[System.Serializable]
public class QuestLogs
{
    
    public int id;
    public int st;
    public List<int> tp; //task_progress array (value per task)//
    /// <summary>
    /// Numbers are fixed because TargetUpdateQuestProgress casts raw ints to this enum.
    /// </summary>
    public enum status { on = 0, done = 1, logged = 2, t_fail = 3 };
    public status log;
    public bool tr;
    public List<string> pv;
    public int ds;
    public int hunt_claim_rebirth;
    /// <summary>
    /// Excluded from the payload and filled in after the log is received.
    /// </summary>
    [System.NonSerialized]
    public Quest Quest;


    /// <summary>
    /// pv, ds and hunt_claim_rebirth are not set here and keep their defaults of null, 0 and 0.
    /// </summary>
    public QuestLogs(int id, int st, List<int> tp, status log, bool tr, Quest Quest)
    {
        this.id = id;
        this.st = st;
        this.tp = tp;
        this.log = log;
        this.tr = tr;
        this.Quest = Quest;
    }
}
