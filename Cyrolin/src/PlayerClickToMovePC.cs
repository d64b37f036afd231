/*
 * Turns the local player's taps and clicks into movement, targeting and NPC or station
 * interactions. Each tick it first advances the click marker, the station walk and the monster
 * walk, then sends each new touch or left click that is not over UI to GetDestinationOnClick. That
 * method tries handlers in a fixed priority (bestiary plate, fishing spot, gathering node, dropped
 * item, then whatever a point raycast hits) and otherwise walks to the ground point through
 * SetTargetWalkingPos. Walks are AIPath destinations, and the station and monster walks stop or
 * give up when that destination changes. Player targeting can round-trip through the server, and
 * replies are checked again before they are applied.
 */
using System.Collections;
using System.Collections.Generic;
using Firebase.Auth;
using Firebase.Extensions;
using Pathfinding;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using Mirror;
using UnityEngine.Audio;
using kcp2k;
using TMPro;
using System.Linq;

/// <summary>
/// Driven by TickManager through OnTick rather than Update, and only for the local player's
/// instance, which is the only one that collects component references in Start.
/// </summary>
public class PlayerClickToMovePC : MonoBehaviour, ITickable
{
	// Persistent click-to-move destination marker: fades in where the tap
	// landed, fades out on arrival / re-route / despawn.
	private const string CLICK_MARKER_ID = "wo_click";
	/// <summary>
	/// Added to AIPath.endReachedDistance to give the arrival radius; with an endReachedDistance of
	/// 0.2 the marker closes within 0.25 units of the destination.
	/// </summary>
	private const float MARKER_ARRIVE_MARGIN = 0.05f;
	/// <summary>
	/// After this many seconds a marker whose path is no longer pending and whose velocity is near
	/// zero is treated as unreachable and closed.
	/// </summary>
	private const float MARKER_STUCK_SECONDS = 0.5f;
	/// <summary>
	/// _clickDestination is the real AIPath destination, which can differ from the spot the marker
	/// was drawn at; _clickMarkerAt is the Time.time the marker was shown, read by the stuck check.
	/// </summary>
	private VfxHandle _clickMarker;
	private Vector2 _clickDestination;
	private float _clickMarkerAt;
	private AIPath _aiPath;

	private PlayerGeneral PlayerGeneral;
	private PlayerTargetController PlayerTargetController;
	private PlayerStats PlayerStats;
	private PlayerAccountInfo PlayerAccountInfo;
	private PlayerPVPDamage PlayerPVPDamage;
	private PlayerQuestInfo PlayerQuestInfo;
	private PlayerInventory PlayerInventory;
	private PlayerConditions PlayerConditions;
	private NetworkIdentity NetworkIdentity;
	public Vector3 target2;

	[Header("COLLIDER OF YOUR CHARACTER")]
	public Collider2D mycollider;
	/// <summary>
	/// While true, taps on drops and on open ground neither walk nor pick up, and a tapped monster
	/// is targeted without walking toward it.
	/// </summary>
	public bool SkillLoaded = false;
	/// <summary>
	/// Distance from the hero to the root object hit by the last tap, compared against the pick and
	/// selection ranges.
	/// </summary>
	float PlayerEnemyActualSelectionRange;

	// Settings-driven marker toggle: the click marker only shows while this
	// object is active.
	public GameObject Click_Target;
	public Rigidbody2D rb2D;
	/// <summary>
	/// Reused by PointerOverUI on every call, so the list is cleared before each raycast.
	/// </summary>
	private readonly List<RaycastResult> cachedRaycastResults = new List<RaycastResult>();
	private PointerEventData cachedEventData;
	public float animSpeed = 1.2f;
    private Coroutine lerpingCamera;

    public Camera main;

    // Localization keys for user-facing warning notices. The actual text is
    // resolved at display time so a language switch takes immediate effect.
    public const string LootTooFarKey   = "ui.loot.too.far";
    public const string GatherTooFarKey = "ui.gather.too.far";
    public const string StationTooFarKey = "ui.station.too.far";
    public const string TargetTooFarKey = "ui.target.too.far";

    // Station use: tapping a station walks the hero to its side and opens at
    // arrival. The walk is a pathfinding destination that every other movement
    // source supersedes — a foreign destination ends the walk.
    public const float STATION_OPEN_RANGE = 2f;
    /// <summary>
    /// Arrival radius for the walk spot beside a station, much tighter than STATION_OPEN_RANGE,
    /// which limits opening without walking.
    /// </summary>
    const float STATION_ARRIVE = 0.08f;
    /// <summary>
    /// A non-null walkStation means a station walk is in progress; walkSpot is its target spot,
    /// also used to notice when some other source has moved the AIPath destination.
    /// </summary>
    CraftingStationVisual walkStation;
    Vector2 walkSpot;
    GameObject walkMonster; // monster a PC tap is walking toward

    void ShowClickMarker(Vector2 tapped, Vector2 destination)
    {
        // Marker is cosmetic feedback — nothing to show without a renderer.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        // An earlier marker fades out even when the marker setting is off, so a re-tap never
        // leaves a stale marker behind.
        CloseClickMarker(false);
        if (Click_Target == null || !Click_Target.activeInHierarchy) return;
        VfxHandle h = VfxPlayer.Instance.Play(CLICK_MARKER_ID, new VfxSpot
        {
            Position = tapped,
            Anchor = VfxAnchor.World,
            Local = true,
        });
        // The handle, destination and start time together are the state that UpdateClickMarker
        // checks every tick.
        _clickMarker = h;
        _clickDestination = destination;
        _clickMarkerAt = Time.time;
    }

    // Closes the marker the moment its move ends: arrival, a newer tap
    // re-route, or the stuck guard (a tap the hero can't walk to).
    void UpdateClickMarker()
    {
        if (!_clickMarker.IsValid) return;
        // The AIPath reference is fetched lazily and cached for later ticks.
        if (_aiPath == null) _aiPath = GetComponent<AIPath>();
        // No active pathfinding or marker setting — close as never-resolved.
        if (_aiPath == null || !_aiPath.enabled || Click_Target == null || !Click_Target.activeInHierarchy)
        {
            CloseClickMarker(false);
            return;
        }
        Vector2 pos = transform.position;
        // Distances are compared squared to avoid square roots; the 0.0001 threshold on the
        // reroute check is a 0.01-unit move of the destination.
        float closeDist = _aiPath.endReachedDistance + MARKER_ARRIVE_MARGIN;
        // A newer tap or any other code that sets a different destination counts as a reroute and
        // closes this marker.
        bool rerouted = ((Vector2)_aiPath.destination - _clickDestination).sqrMagnitude > 0.0001f;
        bool arrived = (pos - _clickDestination).sqrMagnitude <= closeDist * closeDist;
        // The 0.5 s grace period keeps the marker from closing in the first ticks while the path
        // is still being computed and the hero has not started moving.
        bool stuck = Time.time - _clickMarkerAt > MARKER_STUCK_SECONDS
                     && !_aiPath.pathPending
                     && _aiPath.velocity.sqrMagnitude < 0.0001f;
        if (rerouted || arrived || stuck) CloseClickMarker(false);
    }

    // immediate=true skips the fade-out (despawn).
    void CloseClickMarker(bool immediate)
    {
        if (!_clickMarker.IsValid) return;
        VfxPlayer.Instance.Stop(_clickMarker, immediate);
        // Resetting to None makes the IsValid checks fail, so repeated closes are no-ops.
        _clickMarker = VfxHandle.None;
    }

    private void Awake()
    {
        // Fetched in Awake so the isLocalPlayer checks in Start, OnTick and OnDestroy can use it.
        NetworkIdentity = GetComponent<NetworkIdentity>();
    }

    void Start()
	{

		// Remote copies of the player never collect references or register for ticks, so every
		// handler below assumes the local player's components are set.
		if (NetworkIdentity.isLocalPlayer)
		{
			this.PlayerConditions = GetComponent<PlayerConditions>();
			this.PlayerGeneral = GetComponent<PlayerGeneral>();
			this.PlayerPVPDamage = GetComponent<PlayerPVPDamage>();
			this.PlayerTargetController = GetComponent<PlayerTargetController>();
			this.PlayerStats=GetComponent<PlayerStats>();
			this.PlayerAccountInfo = GetComponent<PlayerAccountInfo>();
			rb2D = GetComponent<Rigidbody2D>();
			this.PlayerInventory = GetComponent<PlayerInventory>();
			this.PlayerQuestInfo = GetComponent<PlayerQuestInfo>();
			
	        // Settings-driven marker: falls back to a stand-in that follows the
	        // saved movement preference.
	        Click_Target = GameObject.Find("TargetWalking");
	        // When the scene has no "TargetWalking" object, a new empty object is created whose
	        // active state is set once from the saved "Movement" preference, active only when it
	        // equals 2.
	        if (Click_Target == null)
	        {
	            Click_Target = new GameObject("ClickMarkerSetting");
	            Click_Target.SetActive(PlayerPrefs.GetInt("Movement", 0) == 2);
	        }
       		// Bound to the EventSystem current at Start; PointerOverUI raycasts through whatever
       		// EventSystem.current is at call time.
       		cachedEventData = new PointerEventData(EventSystem.current);
       		TickManager.Instance.RegisterTickable(this);
		}


	}

	public void OnTick(float deltaTime)
	{
		// Guard repeated from Start, since only local instances register for ticks.
		if (!NetworkIdentity.isLocalPlayer)
			return;
		// Pending walks are updated before new input is read, so a walk that ends this tick is
		// settled before a new tap can start another.
		UpdateClickMarker();
		UpdateStationWalk();
		UpdateMonsterWalk();
		// Multi-touch aware input handling
		int touchCount = Input.touchCount;
		bool hasTouch = touchCount > 0;
		bool hasMouse = Input.GetMouseButtonDown(0);

		if (!hasTouch && !hasMouse) return;

		// Process all active touches
		if (hasTouch)
		{
			// Only touches that began this tick count, so a held finger triggers one action, and
			// several fingers that begin together each go through GetDestinationOnClick in order.
			for (int i = 0; i < touchCount; i++)
			{
				Touch touch = Input.GetTouch(i);
				if (touch.phase != TouchPhase.Began) continue;
				if (!PointerOverUI(touch.position))
					GetDestinationOnClick(touch.position);
			}
		}

		// Mouse input (only if not already handled via touch)
		if (!hasTouch && hasMouse)
		{
			Vector3 mousePos = Input.mousePosition;
			if (!PointerOverUI(mousePos))
				GetDestinationOnClick(mousePos);
		}
	}

	void OnDestroy()
	{
		CloseClickMarker(immediate: true); // despawn — mid-fade marker must not linger
		// NetworkIdentity and TickManager.Instance are checked because either may already be gone
		// during scene teardown.
		if (NetworkIdentity != null && NetworkIdentity.isLocalPlayer &&
		    TickManager.Instance != null)
			TickManager.Instance.UnregisterTickable(this);
	}

	/// <summary>
	/// True when any raycaster registered with the EventSystem reports a hit at the screen point;
	/// callers then skip world handling for that tap.
	/// </summary>
	public bool PointerOverUI(Vector3 touchpoint)
	{
		cachedEventData.position = new Vector2(touchpoint.x, touchpoint.y);
		cachedRaycastResults.Clear();
		EventSystem.current.RaycastAll(cachedEventData, cachedRaycastResults);
		return cachedRaycastResults.Count > 0;
	}

	// Called by Unity by drawing all GameObjects Gizmos
	void OnDrawGizmosSelected()
	{
		// Draws a yellow box at a third of its alpha, 4 by 5 units and centered 2 units left of
		// the hero, in the Scene view while the object is selected.
		Vector3 CenterPoint = transform.position + new Vector3(-2, 0, 0);
		Vector2 boxSize = new Vector2(4, 5);
		//box drawer gizmos color
		Color GizmosColor = Color.yellow;
		GizmosColor.a /= 3;
		Gizmos.color = GizmosColor;
		Gizmos.DrawCube(CenterPoint, boxSize);
	}

	public void AutoAim()
	{
		// Collects decoy-layer colliders in a 6 by 6 box centered on the hero, unrotated, as
		// candidates for GetClosestEnemy.
		Collider2D[] allDecoys = Physics2D.OverlapBoxAll(transform.position, new Vector2(6, 6), 0f, LayerMask.GetMask("decoy"));
		// PvP: the nearest decoy owner competes with nearby monsters; the
		// nearer distance wins
		GameObject player = GetClosestEnemy(allDecoys);
		// The local pick is applied at once; the AutoTargeting.RequestPlayer reply may replace it
		// later through ApplyAutoAimReply.
		PlayerTargetController.SetTarget(player);
		// The "No target nearby" notice appears only when the request could not be sent and the
		// local pick found nothing.
		if (!AutoTargeting.RequestPlayer(gameObject, ApplyAutoAimReply) && player == null)
			PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => ArmoryLocalizationHelper.LocalizeWithFallback("ui.target.none.nearby", "No target nearby"));
	}

	/// <summary>
	/// Returns the nearest candidate between line-of-fire decoys, only while local PvP is enabled,
	/// and the monster chosen by AutoTargeting.Pick. Squared distances are compared: a decoy at 3
	/// units (9) loses to a monster at 2 units (4), and on an exact tie the decoy is kept because
	/// the monster must be strictly nearer.
	/// </summary>
	GameObject GetClosestEnemy(Collider2D[] decoys)
	{
		GameObject bestMatch = null;
		float bestDistanceSqr = Mathf.Infinity;
		Vector3 currentPosition = transform.position;
		if (PlayerPVPDamage.isPVPenabled)
		{
			// find the nearest decoy with a free line of fire
			foreach (Collider2D decoy in decoys)
			{ 
				if (decoy.CompareTag("decoy"))
				{
					var diff = (Vector2)(decoy.transform.position - currentPosition);
					// The ray stops at the first collider on these layers between hero and decoy;
					// only a first hit tagged Enemy, Player or decoy keeps the decoy as a
					// candidate.
					RaycastHit2D hit = Physics2D.Raycast(currentPosition, diff, diff.magnitude, LayerMask.GetMask("Coliders", "Enemy", "Player", "decoy"));
					if (hit.collider == null)
						continue; // no free line of fire
					if (hit.collider.CompareTag("Enemy") || hit.collider.CompareTag("Player") || hit.collider.CompareTag("decoy"))
					{
						float dSqr = diff.sqrMagnitude;
						if (dSqr < bestDistanceSqr)
						{
							bestDistanceSqr = dSqr;
							bestMatch = decoy.gameObject;
						}
					}
				}
			}
		}
		// PvM: the auto-targeted monster competes too — nearest wins by distance.
		GameObject monster = AutoTargeting.Pick(gameObject);
		if (monster != null)
		{
			float mDist = (monster.transform.position - currentPosition).sqrMagnitude;
			if (mDist < bestDistanceSqr) bestMatch = monster;
		}

		return bestMatch;
	}

	/// <summary>
	/// True when the target is not currently PK-flagged and the local mode is PassiveMode, or
	/// HuntMode with a target that is not a PK player. For example, in HuntMode an unflagged non-PK
	/// target is rejected while a PK target is not.
	/// </summary>
	private bool IsModeRejected(GameObject target)
	{
		PlayerAccountInfo targetAccount = target.GetComponent<PlayerAccountInfo>();
		string mode = PlayerGeneral.ObjectHelper.PVPmodeOn;
		return !targetAccount.PKflaggedNow
		    && (mode == "PassiveMode" || (mode == "HuntMode" && !targetAccount.isPlayerPK));
	}

	/// <summary>
	/// Server reply for AutoAim; it is dropped when the hero has died in the meantime.
	/// </summary>
	private void ApplyAutoAimReply(GameObject selected)
	{
		if (PlayerStats.CurrentHP <= 0f)
			return;
		GameObject current = PlayerTargetController.GetCurrentTarget();
		if (selected == null)
		{
			// nothing selected: keep the current target
			if (current == null)
				PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => ArmoryLocalizationHelper.LocalizeWithFallback("ui.target.none.nearby", "No target nearby"));
			return;
		}
		// no switch to a player over a monster in reach
		if (current != null && current.CompareTag("Enemy") &&
		    AutoTargeting.MonsterWins(Vector2.Distance(current.transform.position, transform.position),
		        Vector2.Distance(selected.transform.position, transform.position)))
			return;
		PlayerTargetController.SetCombatTarget(selected);
	}

	// revalidates player targets after the server round-trip (range, enable flags)
	private bool IsWorldPlayerValid(GameObject target)
	{
		if (target == null || !target.activeInHierarchy || target == gameObject || PlayerStats.CurrentHP <= 0f)
			return false;
		PlayerPVPDamage pvp = target.GetComponent<PlayerPVPDamage>();
		PlayerGeneral general = target.GetComponent<PlayerGeneral>();
		PlayerStats targetStats = target.GetComponent<PlayerStats>();
		PlayerDeath death = target.GetComponent<PlayerDeath>();
		return pvp != null && general != null && targetStats != null && death != null
			&& PlayerPVPDamage.isPVPenabled && pvp.isPVPenabled
			&& targetStats.CurrentHP > 0f && !death.isPlayerDead
			&& Vector2.Distance(transform.position, target.transform.position) <= PlayerStats.PlayerEnemySelectionRange;
	}

	/// <summary>
	/// Server reply for a tapped player: when the server selected the clicked player, a point
	/// raycast at that player's position must hit an object whose root is the clicked player before
	/// it becomes the combat target; any other reply, including null, opens the interaction panel
	/// instead.
	/// </summary>
	private void ApplyWorldReply(GameObject selected, GameObject clicked)
	{
		if (!IsWorldPlayerValid(clicked))
			return;
		if (selected == clicked)
		{
			// enemy / pvp
			RaycastHit2D rayHit2D = Physics2D.Raycast(clicked.transform.position, Vector2.zero, 10, ~(1 << LayerMask.NameToLayer("scan")));
			if (rayHit2D.collider != null && rayHit2D.transform.root.gameObject == clicked)
			{
				PlayerTargetController.SetTappedCombatTarget(clicked);
				return;
			}
		}
		else
		{
			// interaction dialog
			showInteractionPanel(clicked);
		}
	}


    public static bool IsSoulWarden(Transform hit)
        => hit != null && hit.GetComponentInParent<SoulWardenReception>() != null;

    // First living monster under the point that is neither a town banner nor
    // a town totem.
    public static GameObject MonsterSharingTotemTap(Vector2 point, int layerMask)
    {
        Collider2D[] hits = Physics2D.OverlapPointAll(point, layerMask);
        for (int i = 0; i < hits.Length; i++)
        {
            EnemyStats es = hits[i] != null ? hits[i].GetComponentInParent<EnemyStats>() : null;
            if (es == null || es.CurrentHP <= 0f || es.IsTownBanner || AutoTargeting.IsTownTotem(es))
                continue;
            return es.gameObject;
        }
        return null;
    }

    // A giver in range either hands in a ready quest or opens its offers.
    static bool TryOpenQuestGiver(PlayerQuestInfo quests, Transform tapped, Vector2 hero)
    {
        if (Vector2.Distance(tapped.position, hero) > STATION_OPEN_RANGE)
            return false;
        NPCdata data;
        if (!tapped.TryGetComponent<NPCdata>(out data))
            return false;
        if (NPCquestReception.TryClaimReadyAtGiver(quests, data.NPCID, tapped))
            return true;
        quests.RequestQuestOffers(data, true);
        return true;
    }

    /// <summary>
    /// Every tap first cancels a pending combat target selection and forgets the drop walk and
    /// monster walk, so only the handler that claims this tap can start a new one. Each handler
    /// below returns once it acts, which gives the priority order.
    /// </summary>
    public void GetDestinationOnClick(Vector3 touchPoint)
    {

    	Camera cam = UnityEngine.Camera.main;
    	
    
    	
        if (cam == null)
            return;

        PlayerTargetController.CancelCombatTargetSelection();
        PlayerInventory.WalkToDrop = null;
        walkMonster = null;

        // A dead hero's taps do nothing beyond the resets above.
        if (PlayerStats.CurrentHP > 0f)
        {


            Vector2 world = cam.ScreenToWorldPoint(touchPoint);
            if (BestiaryEntryPoints.TryOpenFromPlate(PlayerGeneral.ObjectHelper, world))
            {
                PlayerTargetController.DisableTargeting();
                return;
            }
            // fishing spots under the tap come first
            Collider2D[] walkHits = Physics2D.OverlapPointAll(world);
            foreach (Collider2D hit in walkHits)
            {
                FishingSpot spot;
                if (!hit.TryGetComponent<FishingSpot>(out spot))
                    continue;
                // An in-range spot opens the minigame unless the hero is in combat; out of range,
                // tap-to-move players fall through to the next hit and the later checks, while
                // joystick players get a notice.
                if (Vector2.Distance(hit.transform.position, transform.position) <= STATION_OPEN_RANGE)
                {
                    if (PlayerGeneral.IsInCombat)
                    {
                        PlayerGeneral.ObjectHelper.IRC_UI.inject_error(ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.cannot.fish.in.combat", "Cannot fish while in combat"));
                        return;
                    }
                    PlayerTargetController.DisableTargeting();
                    if (PlayerGeneral.ObjectHelper.FishingMinigameController != null)
                        PlayerGeneral.ObjectHelper.FishingMinigameController.ShowWithFishingSpot(spot.netId);
                    else
                        Debug.LogWarning("[FishingMinigameController] Not found!");
                    return;
                }
                else if (PlayerGeneral.joystickenabled)
                {
                    PlayerGeneral.ObjectHelper.NotificationHandler
                        .UpdateLocalizedWarningShort("ui.fishing.walk.closer.to.the.spot", () => ArmoryLocalizationHelper.LocalizeWithFallback("ui.fishing.walk.closer.to.the.spot", "Too far away. Walk closer to the fishing spot."), 3.0f);
                    return;
                }
            }
            GatheringNode gathered = GatheringNode.AtTap(world);
            if (gathered != null)
            {
                // A node with no Kind is treated as Mining for the start-range check.
                ProfessionSkill gatherSkill = gathered.Kind != null ? gathered.Kind.Skill : ProfessionSkill.Mining;
                if (!GatheringFeel.CanGather(PlayerGeneral, gathered.Kind))
                {
                    GatheringNodeKind lockedKind = gathered.Kind;
                    // The warning key combines the skill and the needed level, so each distinct
                    // requirement is shown once under its own key.
                    int cap = ProfessionRules.SkillCap(PlayerGeneral.ProfessionHighestTier);
                    PlayerGeneral.ObjectHelper.NotificationHandler
                        .UpdateLocalizedWarningOnce(
                            "gather.level." + (int)lockedKind.Skill + "." + lockedKind.NeededLevel,
                            () => GatheringFeel.NeedsText(lockedKind, cap), 3f, 10f);
                    return;
                }
                // A full bag of the material short-circuits the node (client
                // gate; the server reply keeps the same reason authoritative).
                string fullReason = gathered.Kind != null
                    ? MaterialLimitNotice.For(PlayerGeneral.ObjectHelper, gathered.Kind.Item, 1)
                    : null;
                if (fullReason != null)
                {
                	material.material_translation fullItem = gathered.Kind.Item;
                	PlayerGeneral.ObjectHelper.NotificationHandler
                        .UpdateLocalizedWarningOnce("material.full." + (int)fullItem,
                            () => MaterialLimitNotice.For(PlayerGeneral.ObjectHelper, fullItem, 1) ?? fullReason, 3f, 600f);
                    return;
                }
                if (GatheringFeel.InStartRange(transform.position, gathered.transform.position, gatherSkill))
                {
                    PlayerTargetController.DisableTargeting();
                    AIPath ai;
                    // Clearing the destination and path stops any walk in progress before the
                    // gathering request goes out.
                    if (TryGetComponent(out ai))
                    {
                        ai.destination = Vector3.positiveInfinity;
                        ai.SetPath(null);
                    }
                    CloseClickMarker(false);
                    PlayerGeneral.RequestGathering(gathered.netId);
                }
                else if (!PlayerGeneral.joystickenabled)
                {
                    SetTargetWalkingPos(gathered.transform.position, TargetIndicator: true);
                }
                else
                {
                    PlayerGeneral.ObjectHelper.NotificationHandler
                        .UpdateLocalizedWarningShort(GatherTooFarKey, () => ArmoryLocalizationHelper.LocalizeWithFallback(GatherTooFarKey, "Too far away. Walk closer to gather."), 3.0f);
                }
                return;
            }
            foreach (Collider2D hit in walkHits)
			{
                droppedItemInfo drop;
				if (hit.TryGetComponent<droppedItemInfo>(out drop))
				{
					// Any tap on a drop ends the tap here, even when SkillLoaded blocks pickup or
					// walking.
					if (!SkillLoaded)
					{
					    // Pickup needs the hero within 1 unit of the drop.
					    if (Vector2.Distance(transform.position, drop.transform.position) <= 1f)
						{
							PlayerGeneral.ObjectHelper.pickUpTapped(drop);
						}
						else if (!PlayerGeneral.joystickenabled)
						{
						    // walk over to the drop
						    SetTargetWalkingPos(drop.transform.position, TargetIndicator: true);
						    // Recorded after the walk is set, so other code can pick the drop up
						    // once the hero gets there.
						    PlayerInventory.WalkToDrop = drop;
						}
						else
						{
							PlayerGeneral.ObjectHelper.NotificationHandler
								.UpdateLocalizedWarningShort(LootTooFarKey, () => ArmoryLocalizationHelper.LocalizeWithFallback(LootTooFarKey, "Too far away. Walk closer to pick it up."), 3.0f);
						}
					}

					return;

				}

			}

			// All layers except "scan", the same mask used when looking for a monster under a
			// totem.
			LayerMask mask = (~(1 << LayerMask.NameToLayer("scan")));

			RaycastHit2D rayHit2D = Physics2D.Raycast(cam.ScreenToWorldPoint(touchPoint), Vector2.zero, 10, mask);



			// Null when the raycast hit nothing; the checks below use it only once rayHit2D is
			// true.
			Transform hitNpc = rayHit2D.transform;

			// a town totem yields the tap to a monster sharing the spot
			if (hitNpc != null && AutoTargeting.IsTownTotem(hitNpc.GetComponentInParent<EnemyStats>()))
			{
				GameObject sharing = MonsterSharingTotemTap(world, mask);
				if (sharing != null)
					hitNpc = sharing.transform;
			}
			// Truthy when the raycast hit a collider; otherwise the tap goes to the open-ground
			// handling further down.
			if (rayHit2D)
				{

				// The soul warden, story NPC and roster NPC branches return even when out of
				// range, so those taps never reach the monster or player checks below.
				if (IsSoulWarden(hitNpc))
				{
					if (Vector2.Distance(hitNpc.position, transform.position) <= STATION_OPEN_RANGE)
					{
						PlayerTargetController.DisableTargeting();
						MinionWindowController.TryOpen(PlayerGeneral.ObjectHelper, true, MinionWindowView.Tab.Bank);
					}
					return;
				}
				Transform dNpc = hitNpc;
				StorySceneNpcs direct = dNpc.GetComponentInParent<StorySceneNpcs>();
				if (direct != null && direct.IsAvailable)
				{
					if (Vector2.Distance(direct.transform.position, transform.position) <= STATION_OPEN_RANGE)
					{
						PlayerTargetController.DisableTargeting();
						direct.Interact(PlayerGeneral);
					}
					return;
				}
				CraftingStationVisual stationVisual;
				bool isStation = dNpc.TryGetComponent<CraftingStationVisual>(out stationVisual);

				// Any tap on a station or on one of these NPC kinds first closes the warden
				// window.
				if (isStation
					|| dNpc.TryGetComponent<NPCdetails>(out _)
					|| dNpc.TryGetComponent<NPCdata>(out _)
					|| dNpc.gameObject.name.StartsWith("newListingBoardNPC")
					|| dNpc.gameObject.name.StartsWith("showBoards")
					|| dNpc.gameObject.name.StartsWith("GuildMaster")
					|| dNpc.gameObject.name.StartsWith("Bank"))
				{
					MinionWindowController.CloseWarden();
				}

				// station: walk to its free side; the open fires on arrival
				if (isStation)
				{
					// Unlike the NPC branches, a station tap is not limited by range here;
					// WalkToStation decides whether to walk or open.
					WalkToStation(stationVisual);
				}
				else if (dNpc.gameObject.name.StartsWith("newListingBoardNPC"))
				{

					// Open the board UI client-side
					if (Vector2.Distance(dNpc.position, transform.position) <= 2.0f)
					{
						PlayerTargetController.DisableTargeting();
						PlayerGeneral.ObjectHelper.Inventory.populateBoardsInventory();
					}
				}
				else if (dNpc.gameObject.name.StartsWith("showBoards"))
				{
					if (Vector2.Distance(dNpc.position, transform.position) <= 2.0f)
					{
						PlayerTargetController.DisableTargeting();
						PlayerGeneral.ObjectHelper.Inventory._trigger_update_boards(true);
					}
				}
				else if (dNpc.TryGetComponent<NPCdetails>(out NPCdetails npcd) && npcd.NPC_type == "Broker")
				{
					// Open Market broker UI when clicked
					if (Vector2.Distance(dNpc.position, transform.position) <= 2.0f)
					{
						PlayerTargetController.DisableTargeting();
						// Request boards and open UI
						PlayerGeneral.ObjectHelper.Inventory._trigger_update_boards(true);
					}
				}
				else if (dNpc.TryGetComponent<NPCdetails>(out NPCdetails npcm) && npcm.NPC_type == "Market Manager")
				{
					if (Vector2.Distance(dNpc.position, transform.position) <= 2.0f)
					{
						PlayerTargetController.DisableTargeting();
						PlayerGeneral.ObjectHelper.Inventory.populateBoardsInventory();
					}
				}
				else if (dNpc.TryGetComponent<TownRosterNpc>(out TownRosterNpc mayorNpc))
				{
                    if (Vector2.Distance(dNpc.position, transform.position) <= 2.0f)
					{
						PlayerTargetController.DisableTargeting();
						mayorNpc.Interact(PlayerGeneral);
					}
					return;
				}
				else if (dNpc.TryGetComponent<NPCdetails>(out NPCdetails npcb) && npcb.NPC_type == "Bank")
				{
					if (Vector2.Distance(dNpc.position, transform.position) <= 2.0f)
					{
						GameObject npc = dNpc.gameObject;
						PlayerInventory.Inventory.OpenBankDialog(npc);
						PlayerTargetController.DisableTargeting();
					}
				}
				else if (dNpc.TryGetComponent<NPCdetails>(out NPCdetails npct)
				         && (npct.NPC_type == "Enchant Transfer" || npct.NPC_type == "Item Upgrade"))
				{
					if (Vector2.Distance(dNpc.position, transform.position) <= 2.0f)
					{
						PlayerTargetController.DisableTargeting();
						OpenEnchantUpgradeNpc(npct.NPC_type == "Item Upgrade");
					}
				}
				else if (dNpc.TryGetComponent<NPCdetails>(out NPCdetails npcTemper) && npcTemper.NPC_type == "Tempering")
				{
					if (Vector2.Distance(dNpc.position, transform.position) <= 2.0f)
					{
						PlayerTargetController.DisableTargeting();
						TemperingPanelController.TryOpenFromTemperingNpc();
					}
				}
				else if (dNpc.gameObject.name.StartsWith("GuildMaster"))
				{
					if (Vector2.Distance(dNpc.position, transform.position) <= 2.0f)
					{
						GuildPanelController.TryOpenCreateGuild(PlayerGeneral.ObjectHelper);
						PlayerTargetController.DisableTargeting();
					}
				}
				else if (dNpc.gameObject.name.StartsWith("QuestGiver"))
				{
					// Targeting is disabled only when the quest giver actually handled the tap.
					if (TryOpenQuestGiver(PlayerQuestInfo, dNpc, transform.position))
						PlayerTargetController.DisableTargeting();
				}
				else if (dNpc.gameObject.name.StartsWith("Bank"))
				{
					if (Vector2.Distance(dNpc.position, transform.position) <= 2.0f)
					{
						GameObject npc = dNpc.gameObject;
						PlayerInventory.Inventory.OpenBankDialog(npc);
						PlayerTargetController.DisableTargeting();
					}
				}

				// Tag and name checks from here on use the root of the hit object, not the
				// collider's own transform.
				GameObject HittedNPCs = dNpc.root.gameObject;
				PlayerEnemyActualSelectionRange = (Vector2.Distance(transform.position, HittedNPCs.transform.position));

				if (HittedNPCs.gameObject.tag == "Enemy")
				{
					EnemyStats clickedEnemy;
					if (HittedNPCs.TryGetComponent<EnemyStats>(out clickedEnemy)
						&& clickedEnemy.CurrentHP > 0f
						&& !clickedEnemy.IsTownBanner)
					{
						// Monsters can be picked up to TargetingSettings.PickRangeUnits away;
						// beyond that only a notice is shown.
						if (PlayerEnemyActualSelectionRange <= TargetingSettings.PickRangeUnits)
						{
							PlayerTargetController.SetTappedTarget(HittedNPCs);
							// walk toward the target when out of auto-attack range
							if (!SkillLoaded && !PlayerGeneral.joystickenabled
							    && PlayerEnemyActualSelectionRange > PlayerStats.AutoAttackRange)
							{
								walkMonster = HittedNPCs;
								SetTargetWalkingPos(HittedNPCs.transform.position, TargetIndicator: true);
							}
						}
						else
						{
							PlayerGeneral?.ObjectHelper?.NotificationHandler?.UpdateLocalizedWarningShort(TargetTooFarKey, () =>
								ArmoryLocalizationHelper.LocalizeWithFallback(TargetTooFarKey, "Target is too far away."), 3.0f);
						}
					}
				}
				else if (PlayerEnemyActualSelectionRange <= PlayerStats.PlayerEnemySelectionRange)
				{
					// Players are matched by root object name and only within
					// PlayerEnemySelectionRange; with no PlayerPVPDamage on the target, the tap
					// opens the interaction panel.
					if (HittedNPCs.name.StartsWith("Player"))
					{
						PlayerPVPDamage targetPvp = HittedNPCs.GetComponent<PlayerPVPDamage>();
						PlayerAccountInfo targetAccount = HittedNPCs.GetComponent<PlayerAccountInfo>();
						// In the arena both sides need the arena and PvP flags, and targeting then
						// depends only on IsArenaEnemyOf; tapping yourself clears the target.
						if (targetPvp != null
						    && PlayerPVPDamage.isInArena && targetPvp.isInArena
                         && PlayerPVPDamage.isPVPenabled && targetPvp.isPVPenabled)
						{
							if (HittedNPCs.gameObject != gameObject && IsArenaEnemyTarget(targetAccount))
								PlayerTargetController.SetTappedTarget(HittedNPCs);
							else
								PlayerTargetController.DisableTargeting();
                        }
                        else if (PlayerPVPDamage.isPVPenabled && targetPvp != null && targetPvp.isPVPenabled)
                        {
                            if (HittedNPCs.gameObject != gameObject)
                            {
                                // Players outside a party (both party ids equal to string.Empty)
                                // or in different parties go through the mode checks; players
                                // sharing a party id go to AskServerForPartyMate.
                                if (PlayerGeneral._partyID == string.Empty && HittedNPCs.GetComponent<PlayerGeneral>()._partyID == string.Empty)
                                {
                                    continueWithTargetChecks(HittedNPCs);
                                }
                                else if (HittedNPCs.GetComponent<PlayerGeneral>()._partyID != PlayerGeneral._partyID)
                                {
                                    continueWithTargetChecks(HittedNPCs);

                                }
                                else
                                {
                                    AskServerForPartyMate(HittedNPCs);
                                }
                            }
                        }
                        else if (HittedNPCs.gameObject != gameObject)
                        {
                            showInteractionPanel(HittedNPCs);
                        }
					}
					else if (HittedNPCs.name.StartsWith("NPC"))
					{
						// Check if player is in collider with NPC
						if (Vector2.Distance(HittedNPCs.transform.position, transform.position) <= 2.0f)
						{
							// Vendor types open the shop dialog and quest givers show an idle
							// bubble; either way targeting is disabled.
							GameObject realNpc = dNpc.gameObject;
							if (!realNpc.TryGetComponent(out NPCdetails npcDetails))
								return; // quest-only NPCs (TownRosterNpc) are handled earlier
							if (NPCdetails.IsVendorType(npcDetails.NPC_type))
							{
								PlayerInventory.Inventory.OpenNPCDialog(realNpc);
							}
							else if (npcDetails.NPC_type == "Quest Giver")
							{
							    BossShoutBubble.ShowNpcIdle(realNpc.transform);
							}
							PlayerTargetController.DisableTargeting();
						}
					}
				}

            }
            else
            {
	            // a banner on open ground is tapped like a monster
	            EnemyStats banner = EnemyStats.BannerAt(world);
	            if (banner != null)
	            {
		            PlayerTargetController.SetTappedTarget(banner.gameObject);
		            return;
	            }
	            if (!SkillLoaded)
	            {
		            // a ground tap clears the current target when enabled
		            if (TargetingSettings.GroundTapClears && PlayerTargetController.GetCurrentTarget() != null)
			            PlayerTargetController.ManualClear();
		            if (!PlayerGeneral.joystickenabled)
		            {
			            // Re-converts the screen point; this matches world above, which was taken
			            // from the same point.
			            Vector2 destination = cam.ScreenToWorldPoint(touchPoint);
			            SetTargetWalkingPos(destination, TargetIndicator: true);
		            }
		            if (PlayerAccountInfo.spectatorMode)
		            {
			            // A running camera move is stopped first so two coroutines never move the
			            // camera at once.
			            if (lerpingCamera != null)
				            StopCoroutine(lerpingCamera);
			            lerpingCamera = StartCoroutine(switchCamera(cam.ScreenToWorldPoint(touchPoint)));
		            }
	            }
            }
        }
    }

    static readonly WaitForEndOfFrame cameraFrameWait = new WaitForEndOfFrame();

    /// <summary>
    /// Moves the main camera from its current position to the point at z = -10 over about
    /// 1/animSpeed seconds (about 0.83 s at 1.2), then sets the exact end position so the move
    /// always finishes on the point.
    /// </summary>
    IEnumerator switchCamera(Vector3 here)
    {
        here = new Vector3(here.x, here.y, -10);
        Vector3 pos = Camera.main.transform.position;
        float progress = 0;

        while (progress < 1)
        {
            Camera.main.transform.position = Vector3.Lerp(pos, here, progress);
            yield return cameraFrameWait;
            progress += Time.deltaTime * animSpeed;
        }

        Camera.main.transform.position = here;


    }

    /// <summary>
    /// Opens the chat panel for the player's nickname; the object must carry a PlayerAccountInfo.
    /// </summary>
    void showInteractionPanel(GameObject EnemySelected)
    {
        ChatPanelController.TryShowPlayer(PlayerGeneral.ObjectHelper.IRC_UI, EnemySelected.GetComponent<PlayerAccountInfo>().PlayerNickname);
        PlayerTargetController.DisableTargeting();
    }

    /// <summary>
    /// Does nothing unless TargetIndicator is true, and every caller here passes true.
    /// </summary>
    public void SetTargetWalkingPos(Vector2 toFollow, bool TargetIndicator)
    {
        if (TargetIndicator)
        {
            Vector2 tapped = toFollow;
            // yep ! you are confused, everything is off tune
            if (PlayerConditions.confused)
                toFollow += Random.insideUnitCircle * 5;

            // Setting a new destination is what cancels a station or monster walk, since their
            // updates notice the destination no longer matches.
            GetComponent<AIPath>().destination = toFollow;
            ShowClickMarker(tapped, toFollow);
        }
    }

    // Stops the walk toward a tapped monster once it is in auto-attack range.
    void UpdateMonsterWalk()
    {
        if (walkMonster == null) return;
        // The walk is dropped without stopping the hero when the target changed or died, the hero
        // died, or the joystick took over.
        if (PlayerStats.CurrentHP <= 0f || PlayerGeneral.joystickenabled
            || PlayerTargetController.GetCurrentTarget() != walkMonster)
        {
            walkMonster = null; // died, gone, joystick, or another tap took over
            return;
        }
        if (Vector2.Distance(transform.position, walkMonster.transform.position)
            <= PlayerStats.AutoAttackRange)
        {
            walkMonster = null;
            if (_aiPath == null) _aiPath = GetComponent<AIPath>();
            if (_aiPath != null)
            {
                // An infinite destination plus a cleared path stops AIPath, so the hero halts at
                // attack range instead of walking onto the monster.
                _aiPath.destination = Vector3.positiveInfinity;
                _aiPath.SetPath(null);
            }
            CloseClickMarker(false);
        }
    }

    // open a station when already beside it, else walk to its side
    public void WalkToStation(CraftingStationVisual station)
    {
        if (station == null) return;
        PlayerTargetController?.DisableTargeting();
        if (PlayerGeneral != null && PlayerGeneral.joystickenabled)
        {
            // joystick players stay manual: tap within range to open, no walking
            if (Vector2.Distance(transform.position, station.transform.position) <= STATION_OPEN_RANGE)
            {
                // Set only so that ArriveAtStation, which reads and clears walkStation, can open
                // it right away.
                walkStation = station;
                ArriveAtStation();
            }
            else
            {
                walkStation = null;
                PlayerGeneral.ObjectHelper?.NotificationHandler
                    ?.UpdateLocalizedWarningShort(StationTooFarKey, () => ArmoryLocalizationHelper.LocalizeWithFallback(StationTooFarKey, "Too far away. Walk closer to the station."), 3.0f);
            }
            return;
        }
        // a tap that opens nothing must not walk the hero to a station either
        if (!CraftingController.CanOpenStation(PlayerGeneral?.ObjectHelper, station.Kind, station))
            return;
        // If the hero already stands within STATION_ARRIVE of the free spot, the station opens at
        // once without a walk.
        walkSpot = station.FreeSpot(transform);
        walkStation = station;
        if (Vector2.Distance(transform.position, walkSpot) <= STATION_ARRIVE)
        {
            ArriveAtStation();
            return;
        }
        SetTargetWalkingPos(walkSpot, TargetIndicator: true);
    }

    // opens the station on arrival; a moved destination cancels the walk
    void UpdateStationWalk()
    {
        if (walkStation == null) return;
        AIPath ai = GetComponent<AIPath>();
        // The walk ends when the hero dies or the AIPath destination has moved more than 0.01
        // units from the walk spot; without an AIPath only arrival is checked.
        if (PlayerStats.CurrentHP <= 0f || (ai != null && Vector2.Distance(ai.destination, walkSpot) > 0.01f))
        {
            walkStation = null; // chase or a manual tap moved the destination
            return;
        }
        if (Vector2.Distance(transform.position, walkSpot) <= STATION_ARRIVE)
            ArriveAtStation();
    }

    void ArriveAtStation()
    {
        // walkStation is cleared before AIPath is stopped; the stop sets an infinite destination,
        // which UpdateStationWalk would otherwise read as a foreign destination.
        CraftingStationVisual station = walkStation;
        walkStation = null;
        if (station == null) return;
        AIPath ai;
        if (TryGetComponent(out ai))
        {
            ai.destination = Vector3.positiveInfinity;
            ai.SetPath(null);
        }
        CloseClickMarker(false);
        ObjectHelper helper = PlayerGeneral.ObjectHelper;
        // re-verify at arrival so a station closed or locked mid-walk opens nothing
        if (!CraftingController.CanOpenStation(helper, station.Kind, station))
            return;
        // face the station's strike point
        PlayerGeneral.PlayerAnimatorC?.FacePosition(station.StrikePointFor(transform.position));
        CraftingStationVisual.Open = station;
        CraftingController.OpenStation(helper, station.Kind);
    }
/// <summary>
/// Fills the inventory view for item upgrade or enchant transfer from the hero's whole inventory
/// list.
/// </summary>
public void OpenEnchantUpgradeNpc(bool itemUpgrade)
{
	Inventory inv = this.PlayerGeneral.ObjectHelper.Inventory;
	inv.populateEnchantTransferBag(inv.InventoryList, itemUpgrade ? Inventory.itemLocation.item_upgrade : Inventory.itemLocation.enchant_transfer, inv.InventoryList.Count);
}


	/// <summary>
	/// Valid players that pass IsModeRejected are targeted, except unflagged players while the mode
	/// is none of PKMode, HuntMode or PassiveMode. For example, in PassiveMode an unflagged player
	/// is rejected and goes to a server combat selection.
	/// </summary>
	private void continueWithTargetChecks(GameObject EnemySelected)
	{
		if (!IsWorldPlayerValid(EnemySelected))
			return;
		if (!IsModeRejected(EnemySelected))
		{
			// an unflagged player outside the PK/Hunt/Passive modes is not targeted
			if (this.PlayerGeneral.ObjectHelper.PVPmodeOn != "PKMode" &&
			    EnemySelected.GetComponent<PlayerAccountInfo>().PKflaggedNow == false &&
			    this.PlayerGeneral.ObjectHelper.PVPmodeOn != "HuntMode" && this.PlayerGeneral.ObjectHelper.PVPmodeOn != "PassiveMode")
				PlayerTargetController.DisableTargeting();
			else
				PlayerTargetController.SetTappedTarget(EnemySelected);
		}
		else
		{
			// mode rejected: ask the server for a combat target selection
			PlayerTargetController.DisableTargeting();
			// When the server request cannot be sent, the tap opens the interaction panel instead.
			if (!PlayerTargetController.RequestCombatTargetSelection(new[] { EnemySelected },
				selected => ApplyWorldReply(selected, EnemySelected), true))
				showInteractionPanel(EnemySelected);
		}
	}




	/// <summary>
	/// The checks short-circuit in order (duel feature, validity, then the server request), and the
	/// first one that fails opens the interaction panel.
	/// </summary>
	private void AskServerForPartyMate(GameObject mate)
	{
		// party mates can only be attacked with dueling enabled; otherwise
		// the interaction panel opens
		if (!PlayerGeneral.FeatureOn("duel_v1")
			|| !IsWorldPlayerValid(mate)
			|| !PlayerTargetController.RequestCombatTargetSelection(new[] { mate },
				selected => ApplyWorldReply(selected, mate), true))
			showInteractionPanel(mate);
	}

	/// <summary>
	/// False when either account component is missing; otherwise the result of IsArenaEnemyOf on
	/// the local account.
	/// </summary>
	private bool IsArenaEnemyTarget(PlayerAccountInfo targetAccount)
	{
		if (targetAccount == null || PlayerAccountInfo == null)
			return false;
		return PlayerAccountInfo.IsArenaEnemyOf(targetAccount);
	}
}
