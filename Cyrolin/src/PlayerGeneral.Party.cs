/*
 * Gathers the party, title, chat-bubble, line-of-sight, combat-music and network-command parts of
 * the player component. Rosters and owned titles arrive as byte arrays, which are copied into a
 * rewound MemoryStream and paired with a BinaryFormatter whose binder limits the types it may
 * rebuild. ApplyPartyRoster then replaces PartyList, queues roster notices for the local player
 * and prunes PartyRaidLowHealth. The party indicators compare this player's _partyID with the
 * local player's, so playersInMyParty refreshes every nearby player after a change. Combat music
 * is driven by enterInCombat and leaveCombat, which share the temp_co coroutine and the in_combat
 * flag.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Pathfinding;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public partial class PlayerGeneral : NetworkBehaviour
{
    #region Titles
    /// <summary>
    /// The title label is shown only when a nonzero ID resolves through TitleDefinitions. ID 0
    /// hides it. An ID that does not resolve logs a warning and also hides it, so an unknown ID
    /// never leaves the label visible.
    /// </summary>
    private void LoadEquippedTitle()
    {
        if (PlayerTitleInUse != 0)
        {
            TitleData titleToLoad = TitleDefinitions.GetTitle(PlayerTitleInUse);
            if (titleToLoad != null)
            {
                TitleSection.gameObject.SetActive(true);
                // TextMeshPro rich-text tags: the mark tag draws a translucent highlight behind
                // the text, and the colour comes from the title's rarity.
                TitleSection.text =
                    $"<mark=#00000034><color={titleToLoad.rarity.ToColor()}>{titleToLoad.titleString}</color></mark>";
            }
            else
            {
                Debug.LogWarning(
                    $"[PlayerGeneral] LoadEquippedTitle: Title ID {PlayerTitleInUse} not found in TitleDefinitions or TitlesDB");
                TitleSection.gameObject.SetActive(false);
            }
        }
        else
        {
            TitleSection.gameObject.SetActive(false);
        }
    }
    /// <summary>
    /// This pack is what we received from the server containing the
    /// title the player wants to load!
    /// </summary>
    /// <param name="ownedTitles"></param>
    /// <param name="mStream"></param>
    /// <param name="binFormatter"></param>
    private static void RearmReceivedItem(byte[] ownedTitles, out MemoryStream mStream,
        out BinaryFormatter binFormatter)
    {
        // Write leaves the position at the end of the data, so rewinding to 0 is needed or
        // Deserialize would start past the data. The caller receives both out values and is
        // responsible for disposing the stream.
        mStream = new MemoryStream();
        binFormatter = new BinaryFormatter { Binder = new GameDataBinder() };
        mStream.Write(ownedTitles, 0, ownedTitles.Length);
        mStream.Position = 0;
    }

    /// <summary>
    /// The stream is prepared the same way as in RearmReceivedItem, but PartyRosterBinder limits
    /// what Deserialize may build. ApplyPartyRoster consumes the result and disposes the stream
    /// with a using block.
    /// </summary>
    private static void RearmPartyReceived(byte[] party, out MemoryStream mStream,
        out BinaryFormatter binFormatter)
    {
        mStream = new MemoryStream();
        binFormatter = new BinaryFormatter { Binder = new PartyRosterBinder() };
        mStream.Write(party, 0, party.Length);
        mStream.Position = 0;
    }

    /// <summary>
    /// Each type named in the payload is resolved, and only the roster list, PartyClient,
    /// PartyClient arrays, primitives, enums and string are admitted. Anything else throws
    /// SerializationException, which aborts the whole Deserialize call.
    /// </summary>
    private sealed class PartyRosterBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Type.GetType returns null for a name it cannot resolve, and that case also falls
            // through to the throw.
            Type type = Type.GetType($"{typeName}, {assemblyName}");
            if (type != null && (type == typeof(List<PartyClient>) || type == typeof(PartyClient) ||
                                 type == typeof(PartyClient[]) || type.IsPrimitive || type.IsEnum ||
                                 type == typeof(string)))
                return type;
            throw new SerializationException($"Type not allowed in party roster: {typeName}");
        }
    }
    #endregion

    #region Chat Bubles
    /// <summary>
    /// One instance per player, reused for every message that ShowChatBubble writes into the bubble
    /// text.
    /// </summary>
    private readonly ChatBubbleLinks bubbleLinks = new ChatBubbleLinks();

    private void ShowChatBubble(string chat)
    {
        // A remote sender whose nickname is muted in the IRC UI gets no bubble. The local player's
        // own bubble is never filtered. If the account component or the UI is missing, the bubble
        // is shown rather than suppressed.
        PlayerAccountInfo sender = GetComponent<PlayerAccountInfo>();
        if (!isLocalPlayer && sender != null &&
            ObjectHelper != null && ObjectHelper.IRC_UI != null &&
            ObjectHelper.IRC_UI.IsMuted(sender.PlayerNickname))
            return;
        bubbleLinks.Show(chat_bubble.transform.GetChild(0).gameObject.GetComponent<TextMeshPro>(),
            chat);

        chat_bubble.SetActive(true);
        BubbleChanged();
        // The previous fade coroutine is stopped before a new one starts, so an older timer cannot
        // hide the bubble partway through the new message.
        if (temp_chat_bubble != null)
        {
            StopCoroutine(temp_chat_bubble);
        }

        temp_chat_bubble = StartCoroutine(hide_chat_bubble(1f, 1f,
            chat_bubble.GetComponent<SpriteRenderer>(),
            chat_bubble.transform.GetChild(0).gameObject.GetComponent<TextMeshPro>()));
    }

    IEnumerator hide_chat_bubble(float aValue, float aTime, SpriteRenderer SpriteRenderer,
        TextMeshPro TextMeshPro)
    {
        // The colours are captured once at the start. The loop lerps both alphas from these
        // starting values toward aValue over aTime seconds. With the 1 and 1 passed by
        // ShowChatBubble, a bubble starting at alpha 0 becomes opaque over about one second.
        Color bubble_color = SpriteRenderer.color;
        Color text_color = TextMeshPro.color;
        float t = 0.0f;
        while (t < 1.0f)
        {
            SpriteRenderer.color = new Color(bubble_color.r, bubble_color.g, bubble_color.b,
                Mathf.Lerp(bubble_color.a, aValue, t));
            TextMeshPro.color = new Color(text_color.r, text_color.g, text_color.b,
                Mathf.Lerp(text_color.a, aValue, t));
            yield return null;
            // t is advanced after the yield, so the first frame uses t = 0. Dividing by aTime
            // scales the duration; for example, aTime 0.5 would finish in half a second.
            t += Time.deltaTime / aTime;
        }

        // After three more seconds both alphas drop straight to 0 while the captured RGB is kept.
        // The next ShowChatBubble therefore fades in from 0 again.
        yield return new WaitForSeconds(3f);
        SpriteRenderer.color = new Color(bubble_color.r, bubble_color.g, bubble_color.b, 0f);
        TextMeshPro.color = new Color(text_color.r, text_color.g, text_color.b, 0f);
        chat_bubble.SetActive(false);
        BubbleChanged();
    }
    
    /// <summary>
    /// Each time the bubble is shown or hidden, the player's tag is notified, provided a
    /// PlayerStats component with a Tag exists.
    /// </summary>
    void BubbleChanged()
    {
        if (TryGetComponent(out PlayerStats ps) && ps.Tag != null)
        {
            ps.Tag.BubbleChanged();
        }
    }
    #endregion
    #region Party Management
    
    /// <summary>
    /// -1 means no paid tier. ApplyPartyRewardTier sets this field, partyRewardSelectedTier and
    /// partyRewardGroup together, and ResetPartyRewardTier clears all three.
    /// </summary>
    private int partyRewardTier = -1;
    private int partyRewardSelectedTier = -1;
    /// <summary>
    /// ApplyPartyRoster replaces this list wholesale; ApplyPartyMemberStats only edits entries
    /// already in it.
    /// </summary>
    public List<PartyClient> PartyList = new List<PartyClient>();
    /// <summary>
    /// Keyed by player name. ApplyPartyRoster removes every name that no longer appears in
    /// PartyList.
    /// </summary>
    public readonly Dictionary<string, float> PartyRaidLowHealth = new Dictionary<string, float>();
    private readonly PartyRosterNotices.Queue partyRosterNotices = new PartyRosterNotices.Queue();
    private readonly Dictionary<int, (InventoryItem, float)> _pendingPartyAnnounceItems =
        new Dictionary<int, (InventoryItem, float)>();


    public void InviteToParty(string PlayerToInvite)
    {
        CmdInviteParty(PlayerToInvite);
    }

    public void InspectPlayer(string targetNickname)
    {
        // Blank names are ignored, and so is the player's own nickname, compared
        // case-insensitively. The local inspection view is started before the server request is
        // sent.
        if (string.IsNullOrWhiteSpace(targetNickname) ||
            (PlayerAccountInfo != null && string.Equals(targetNickname, PlayerAccountInfo.PlayerNickname,
                StringComparison.OrdinalIgnoreCase)))
            return;
        BuildViewerController.Instance?.BeginInspection(targetNickname);
        CmdInspectPlayer(targetNickname);
    }

    public void RefreshMinimapDot()
    {
        if (MinimapIndicator == null || PlayerAccountInfo == null) return;
        PlayerAccountInfo info = PlayerAccountInfo;
        // PK status and an active PK flag both count as marked; MinimapDotColour decides how party
        // membership and marking combine.
        MinimapIndicator.color =
            MinimapDotColour(InMyParty(), info.isPlayerPK || info.PKflaggedNow, info.PlayerNickColor);
    }

    private bool InMyParty()
    {
        // For the local player, any nonempty _partyID counts as being in the party. A remote
        // player counts only when it shares the local player's nonempty _partyID. The result is
        // false when no local player object exists.
        return !string.IsNullOrEmpty(_partyID) &&
               (isLocalPlayer || (ObjectHelper.LocalPlayerObject != null &&
                                  _partyID == ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>()
                                      ._partyID));
    }

    public static Color MinimapDotColour(bool party, bool marked, Color serverColour)
    {
        // Party membership takes precedence, so a flagged party member still shows the party
        // colour. An unmarked non-member is green, and a marked one gets the karma name colour
        // derived from serverColour.
        if (party) return PartyMinimapColour;
        return !marked ? Color.green : PlayerTag.KarmaNameColour(true, serverColour);
    }

    private void PartyIndicators()
    {
        // RefreshMinimapDot runs second, so its colour, which also accounts for PK marks, is the
        // one left on the dot.
        PartyIndicatorColours();
        RefreshMinimapDot();
    }

    public string PartyChatRoom { get; private set; } = string.Empty;


    private void PartyIndicatorColours()
    {
        // Sets the minimap colour, party marker and leader crown together. The crown appears only
        // for a party leader, and every branch that hides the marker also resets the dot to green.
        if (isLocalPlayer)
        {
            if (_partyID != string.Empty)
            {
                MinimapIndicator.color = PartyMinimapColour;
                PartyIndicator.SetActive(true);
                if (isPartyLeader)
                    PartyLeaderCrown.enabled = true;
                else
                    PartyLeaderCrown.enabled = false;
            }
            else
            {
                MinimapIndicator.color = Color.green;
                PartyLeaderCrown.enabled = false;
                PartyIndicator.SetActive(false);
            }
        }
        else
        {
            if (_partyID != string.Empty)
            {
                // A remote player gets the party visuals only when its _partyID equals the local
                // player's.
                if (ObjectHelper.LocalPlayerObject != null &&
                    _partyID == ObjectHelper.LocalPlayerObject.GetComponent<PlayerGeneral>()._partyID)
                {
                    MinimapIndicator.color = PartyMinimapColour;
                    PartyIndicator.SetActive(true);
                    if (isPartyLeader)
                        PartyLeaderCrown.enabled = true;
                    else
                        PartyLeaderCrown.enabled = false;
                }
                else
                {
                    MinimapIndicator.color = Color.green;
                    PartyLeaderCrown.enabled = false;
                    PartyIndicator.SetActive(false);
                }
            }
            else
            {
                MinimapIndicator.color = Color.green;
                PartyLeaderCrown.enabled = false;
                PartyIndicator.SetActive(false);
            }
        }
    }

    private IEnumerator delayed_playersInMyParty()
    {
        // Waits one second, then refreshes the indicators of every nearby player.
        yield return new WaitForSeconds(1f);
        playersInMyParty();
    }

    void playersInMyParty()
    {
        // Unity's == null also matches destroyed objects. Pruning those first means GetComponent
        // is called only on live players.
        ObjectHelper.PlayersAround.RemoveAll((p) => p == null);
        for (int i = 0; i < ObjectHelper.PlayersAround.Count; i++)
        {
            ObjectHelper.PlayersAround[i].GetComponent<PlayerGeneral>().PartyIndicators();
        }
    }

    #endregion


    public void Connectchat()
    {
        // Session-locked guests never connect. Both coroutines run on this component, so disabling
        // or destroying it stops them.
        if (GuestAccount.IsSessionLocked(ObjectHelper)) return;
        StartCoroutine(ObjectHelper.IRC_engine.connectIRC());
        StartCoroutine(ObjectHelper.IRC_UI.delay_start());
    }

    #region Line of sight

    public List<GameObject> get_AOE_LOS_targets(GameObject origin, float diametro, LayerMask LayerMask,
        bool include_origin_object)
    {
        // diametro is passed to OverlapCircleAll as the radius. A candidate is kept only when a
        // ray from origin reaches it, and an object appears once for each of its colliders inside
        // the circle.
        List<GameObject> targets = new List<GameObject>();
        Vector2 center = origin.transform.position;
        foreach (Collider2D hit in Physics2D.OverlapCircleAll(center, diametro, LayerMask))
        {
            if (hit == null) continue;
            GameObject candidate = hit.gameObject;
            if (!include_origin_object && candidate == origin) continue;
            // The ray is cut off at the candidate's pivot. A candidate whose colliders lie wholly
            // beyond its pivot along the ray is not hit and is dropped.
            float distance = Vector2.Distance(center, candidate.transform.position);
            if (Raycast_didItHit(origin, candidate, distance, LayerMask))
                targets.Add(candidate);
        }

        return targets;
    }

    public bool Raycast_didItHit(GameObject origin, GameObject target, float distance, LayerMask LayerMask)
    {
        return RaycastHitsTarget(origin, target, distance, LayerMask);
    }

    public static bool RaycastHitsTarget(GameObject origin, GameObject target, float distance, LayerMask LayerMask)
    {
        // The wall layer index is looked up once and cached; int.MinValue marks it as not yet
        // resolved.
        if (s_wallLayer == int.MinValue)
            s_wallLayer = UnityEngine.LayerMask.NameToLayer("Coliders");

        Vector2 start = origin.transform.position;
        Vector2 direction = target.transform.position - origin.transform.position;
        // Whether triggers count follows the global Physics2D.queriesHitTriggers setting.
        ContactFilter2D filter = new ContactFilter2D { useTriggers = Physics2D.queriesHitTriggers };
        filter.SetLayerMask(LayerMask);
        // This overload fills the static s_sightHits buffer, which all players share, and returns
        // how many entries are valid. Hits beyond the buffer's length are not reported.
        int hitCount = Physics2D.Raycast(start, direction, filter, s_sightHits, distance);

        // Closest hit on the target itself.
        int targetIndex = -1;
        float targetDistance = 0f;
        for (int i = 0; i < hitCount; i++)
        {
            Collider2D hitCollider = s_sightHits[i].collider;
            if (hitCollider == null || hitCollider.gameObject != target) continue;
            float hitDistance = s_sightHits[i].distance;
            if (targetIndex < 0 || hitDistance < targetDistance)
            {
                targetIndex = i;
                targetDistance = hitDistance;
            }
        }

        // No hit on the target within distance means no line of sight.
        if (targetIndex < 0) return false;

        // A wall in front of the target blocks the line of sight.
        for (int i = 0; i < hitCount; i++)
        {
            Collider2D hitCollider = s_sightHits[i].collider;
            if (hitCollider == null || hitCollider.gameObject == target ||
                hitCollider.gameObject.layer != s_wallLayer) continue;
            float hitDistance = s_sightHits[i].distance;
            if (hitDistance < targetDistance || (hitDistance == targetDistance && i < targetIndex))
                return false;
        }

        return true;
    }

    #endregion

    #region Combat music

    /// <summary>
    /// A player with no PlayerDeath component counts as alive.
    /// </summary>
    private bool IsDeadForMusic => TryGetComponent(out PlayerDeath death) && death.isPlayerDead;

    public void StopCombatMusicTimers()
    {
        // Cancels any pending return to normal music and clears in_combat, without changing the
        // track that is playing.
        if (temp_co != null)
        {
            StopCoroutine(temp_co);
            temp_co = null;
        }

        in_combat = false;
    }

    public void enterInCombat()
    {
        if (IsDeadForMusic) return;
        // Every call records the time and restarts a 10-second timer, so the music drops back only
        // after ten seconds with no further call.
        _lastReportCombat = Time.realtimeSinceStartupAsDouble;
        if (!in_combat)
        {
            // Combat music starts only on the transition into combat and only when
            // MusicLibrary.CombatMusic is set. in_combat is set either way.
            if (MusicLibrary.CombatMusic)
                GameAudio.PlayMusic("combat_music", 0f);
            in_combat = true;
        }

        if (temp_co != null)
            StopCoroutine(temp_co);
        temp_co = StartCoroutine(safe_out_of_combat());
    }

    public void leaveCombat()
    {
        // Dead players and players already out of combat are ignored. Otherwise, any running timer
        // is replaced with a 4-second one, so leaving combat shortens a pending 10-second timeout.
        if (IsDeadForMusic || !in_combat) return;
        if (temp_co != null)
            StopCoroutine(temp_co);
        temp_co = StartCoroutine(out_of_combat(4f));
    }

    private IEnumerator out_of_combat(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        // temp_co is cleared first so a later call does not try to stop a coroutine that has
        // already finished. Normal music is then requested only if the player is still in combat
        // and alive. A dead player leaves combat without any track change.
        temp_co = null;
        if (!in_combat) yield break;
        in_combat = false;
        if (!IsDeadForMusic)
            GameAudio.PlayMusic("normal_music", 2f);
    }

    private IEnumerator safe_out_of_combat() => out_of_combat(10f);

    #endregion

    
    #region counting enemies aggro

    [Header("Enemy Indicators")] [SerializeField]
    private float indicatorRadius = 1f; // Distance from player

    [SerializeField] private float minIndicatorDistance = 5f; // Distance from player to spawn indicator

    [SerializeField] private Color indicatorColor = Color.red; // Indicator color

    [SerializeField] private float indicatorDuration = 2f; // How long the indicator follows the enemy

    private List<GameObject> activeIndicators = new List<GameObject>();

    #endregion

    #region Visual state

    /// <summary>
    /// The jewel sprites and their shown flags are parallel two-slot arrays. An element of
    /// (ElementType)(-1) means none is set. A NegativeInfinity timestamp means the event has never
    /// happened, so any comparison with the current time treats it as long past.
    /// </summary>
    private readonly SpriteRenderer[] _bossJewelSprites = new SpriteRenderer[2];
    private readonly bool[] _bossJewelShown = new bool[2];
    private ElementType _bossVisualElement = (ElementType)(-1);
    private double _suppressTeleportArrivalUntil = double.NegativeInfinity;
    private double _lastReportCombat = double.NegativeInfinity;
    private double _lastReportSentAt = double.NegativeInfinity;
    private ElementType _uniqueVisualElement = (ElementType)(-1);
    private Vector2 _uniqueFollowDirection = Vector2.right;
    /// <summary>
    /// Mirror replicates changes made on the server to every client's copy.
    /// </summary>
    public SyncList<int> pets_alive_UID = new SyncList<int>();

    #endregion

    #region Player titles and skins
    public List<int> PlayerOwnedTitles = new List<int>();
    public PlayerTitleData titleData = new PlayerTitleData();
    [HideInInspector] public PlayerSkinBookData skinBookData = new PlayerSkinBookData();
    public ArmoryPlayerData armoryData = new ArmoryPlayerData();
    public DailyLoginData _dailyLoginData = new DailyLoginData();
    public TutorialProgress _tutorialProgress = new TutorialProgress();
    public PlayerDungeonProgress _dungeonProgress = new PlayerDungeonProgress();
    public PlayerBuffData _playerBuffData = new PlayerBuffData();
    public FishingData _fishingData = new FishingData();
    public PotionInfusionData potionInfusionData = PotionInfusionData.CreateDefault();
    /// <summary>
    /// Returns whether the given tutorial is recorded as completed.
    /// </summary>
    /// <returns></returns>
    public bool HasCompletedTutorial(string tutorialId) =>
        _tutorialProgress.completedTutorials?.Contains(tutorialId) ?? false;

    /// <summary>
    /// Called from the client when they complete a tutorial. Marks the completion request on server.
    /// </summary>
    /// <param name="tutorialId"></param>
    public void MarkTutorialComplete(string tutorialId)
    {
        // Empty IDs are ignored, and the list is created on first use. The ID is added locally
        // before the server command is sent. An ID already in the list sends nothing, so each ID
        // produces at most one command while it stays recorded.
        if (string.IsNullOrEmpty(tutorialId)) return;
        _tutorialProgress.completedTutorials ??= new List<string>();

        if (!_tutorialProgress.completedTutorials.Contains(tutorialId))
        {
            _tutorialProgress.completedTutorials.Add(tutorialId);

            // Notify the Server to permanently process these.
            CmdCompleteTutorial(tutorialId);
        }
    }

    #endregion

    #region Characters Achievements
    public Dictionary<int, ClientAchievementData> AchievementProgress =
        new Dictionary<int, ClientAchievementData>();

    #endregion
    
    #region Party & Server Logic

    /// <summary>
    /// Sends the request to initiate party leader transfer.
    /// </summary>
    /// <param name="newLeader"></param>
    public void RequestPartyHandover(string newLeader)
    {
        // The name is kept until the next roster arrives. ApplyPartyRoster passes it to the notice
        // diff and then clears it.
        partyHandoverTo = newLeader;
        CmdTransferPartyLeader(newLeader);
    }

    // ---- Party ----
    /// <summary>
    /// The tier the party leader paid for the group they're in, so the local player knows which selection it belongs
    /// to.
    /// </summary>
    public int PartyPaidTierFor(int selectedTier) =>
        partyRewardSelectedTier == selectedTier && partyRewardGroup == _partyID ? partyRewardTier : -1;

    void ResetPartyRewardTier()
    {
        partyRewardTier = partyRewardSelectedTier = -1;
        partyRewardGroup = null;
    }

    /// <summary>
    /// The paid tier is tied to the current _partyID. Example: ApplyPartyRewardTier(2, 3) while in
    /// party A makes PartyPaidTierFor(2) return 3 and PartyPaidTierFor(1) return -1. After the
    /// player moves to party B, both return -1.
    /// </summary>
    void ApplyPartyRewardTier(int selectedTier, int paidTier)
    {
        partyRewardSelectedTier = selectedTier;
        partyRewardTier = paidTier;
        partyRewardGroup = _partyID;
    }

    void ApplyPartyRoster(byte[] payload)
    {
        RearmPartyReceived(payload, out MemoryStream mStream, out BinaryFormatter binFormatter);
        // The old list is kept so the notices can be diffed against the new one. If the binder
        // rejects a type, Deserialize throws before PartyList changes. If the payload is not a
        // List<PartyClient>, the as cast sets PartyList to null.
        List<PartyClient> previousRoster = PartyList;
        using (mStream)
        {
            PartyList = binFormatter.Deserialize(mStream) as List<PartyClient>;
        }

        if (isLocalPlayer)
        {
            string me = PlayerAccountInfo?.PlayerNickname;
            // The second argument is true only when ServerNamesPartyRoom is set and someone left.
            // FlushPartyRaidChatNotice runs after the notices are queued.
            partyRosterNotices.Add(
                PartyRosterNotices.Diff(previousRoster, PartyList, me, isPartyRaid, partyHandoverTo),
                ServerNamesPartyRoom &&
                PartyRosterNotices.SomeoneLeft(previousRoster, PartyList, me));
            partyHandoverTo = null;
            FlushPartyRaidChatNotice();
        }

        // Drop low-health notices for players who are no longer in the party.
        foreach (string gone in PartyRaidLowHealth.Keys.Where(name =>
                     !PartyList.Any(member => member.PlayerName == name)).ToList())
            PartyRaidLowHealth.Remove(gone);
        // Tell the enemies that the local player's party changed.
        if (isLocalPlayer)
            EnemyStats.LocalIdentityChanged();
    }

    void ApplyPartyMemberStats(PartyClient update)
    {
        // An update is matched to a roster entry by PlayerName and applied in place. An update for
        // someone not in PartyList is ignored, and fields that are not copied keep their roster
        // values.
        PartyClient slot = PartyList.Find(candidate => candidate.PlayerName == update.PlayerName);
        if (slot == null) return;
        slot.PlayerLevel = update.PlayerLevel;
        slot.rebirths = update.rebirths;
        slot.tier = update.tier;
        slot.PlayerExp = update.PlayerExp;
        slot.PlayerHP = update.PlayerHP;
        slot.PlayerMP = update.PlayerMP;
        slot.isLeader = update.isLeader;
    }

    #endregion


    #region Milestones


    /// <summary>
    /// Mirror calls UpdateMilestoneIcon on clients when the server changes this value.
    /// </summary>
    [SyncVar(hook = nameof(UpdateMilestoneIcon))]
    public int MilestoneIconIndex = -1;

    #endregion

    #region Private Server Management
    // Tracks which features this player has unlocked. Server-authoritative; all clients see the same value.
    [SyncVar(hook = nameof(UpdateEnabledFeatures))] public string enabledFeatures = "";

    #endregion

    #region Extract network sync

    [Command]
    public void CmdMakeExtracts(int tier)
    {
        using NetworkWriterPooled writer = NetworkWriterPool.Get();
        // As a Mirror Command, calling this on a client sends the arguments to the server. The
        // server reads them in the order they are written, so the order and types must match the
        // server-side handler.
        writer.WriteInt(tier);
        SendCommandInternal("System.Void PlayerGeneral::CmdMakeExtracts(System.Int32)", -1883310517, writer, 0, true);
    }

    #endregion

    #region Extract network sync+

    [Command]
    public void CmdMakeExtractsAmount(int tier, int amount)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // tier is written before amount. The pooled writer is returned once the message has been
        // sent.
        writer.WriteInt(tier);
        writer.WriteInt(amount);
        SendCommandInternal("System.Void PlayerGeneral::CmdMakeExtractsAmount(System.Int32,System.Int32)", -220329422,
            writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Command]
    public void CmdStopExtracts()
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // No arguments are sent, so the writer stays empty.
        SendCommandInternal("System.Void PlayerGeneral::CmdStopExtracts()", 205039528, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    #endregion

    #region Mail command replies

    public readonly Dictionary<string, MailCommandReply> MailReplies = new Dictionary<string, MailCommandReply>();

    #endregion
}
