/*
 * Handles the local player walking into a quest giver's trigger, and offers static checks for
 * quests that must be handled at their giver. On entry it either shows a coming-soon popup for an
 * orb altar or sends an orb delivery, then requests quest offers and sends a claim, and records
 * the NPC id in a shared set. A player who enters outside the 6-unit talk range gets one delayed
 * claim once they come within range. Exit or disable clears that presence, and a coroutine
 * rechecks every 10 seconds to refresh or stop the quest marker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class NPCquestReception : MonoBehaviour
{
	public NPCdata NPCdata;
	/// <summary>
	/// Shared by every instance; ids are added on local-player entry and removed when presence is
	/// cleared.
	/// </summary>
	private static readonly HashSet<int> insideNpcIds = new HashSet<int>();

	public static bool IsLocalPlayerInside(int npcId)
	{
		return insideNpcIds.Contains(npcId);
	}

	public static bool AwayFromGiver(Quest quest)
	{
		// Returns false unless the quest is restricted to its giver, the feature switch is on and
		// a local player exists.
		if (quest == null || !quest.AtGiverOnly || !CodeSwitches.QuestAtGiverOn ||
			!NetworkClient.active || NetworkClient.localPlayer == null) return false;
		Vector3 p = NetworkClient.localPlayer.transform.position;
		return AwayFromGiver(quest, LocalScene(), p.x, p.y);
	}

	public static bool AwayFromGiver(Quest quest, string scene, float x, float y)
	{
		if (quest == null || !quest.AtGiverOnly) return false;
		// Treats the player as away unless TownQuestRoster places the quest's giver within 6 units
		// in this scene.
		return !TownQuestRoster.IsNearGiver(GiverFor(quest, scene), scene, x, y, 6f,
			CodeSwitches.TownQuestRosterOn, StorySceneNpcs.Enabled);
	}

	public static int GiverFor(Quest quest)
	{
		return GiverFor(quest, LocalScene());
	}

	public static int GiverFor(Quest quest, string scene)
	{
		return TownQuestRoster.Giver(quest._quest_ID, quest.given_by_this_NPC_ID,
			CodeSwitches.TownQuestRosterOn, StorySceneNpcs.Enabled, scene);
	}

	// A finished turn-in log at this giver, or null.
	public static QuestLogs ReadyClaimAtGiver(IEnumerable<QuestLogs> logs, int npcId,
		string scene, float x, float y)
	{
		if (logs == null || npcId == 0) return null;
		foreach (QuestLogs log in logs)
		{
			// Picks the first log that is done, belongs to this giver and is within range; reward
			// ids 2000 to 2999 and tier quests are skipped and never returned here.
			if (log == null || log.log != QuestLogs.status.done ||
				log.Quest == null || GiverFor(log.Quest, scene) != npcId ||
				AwayFromGiver(log.Quest, scene, x, y)) continue;
			int rewardId = log.Quest.rewardID;
			if (rewardId >= 2000 && rewardId <= 2999)
				continue;
			if (log.Quest.category == Quest.quest_categories.tier) continue;
			return log;
		}
		return null;
	}

	public static bool TryClaimReadyAtGiver(PlayerQuestInfo quests, int npcId, Transform giver)
	{
		if (quests == null || giver == null || !NetworkClient.active || !quests.isLocalPlayer)
			return false;
		Vector3 p = quests.transform.position;
		// Rejects a giver more than 6 units away before scanning logs; TryStartGiverClaim must
		// also accept before the TurnIn is sent with the log id.
		if (Vector2.Distance(giver.position, p) > 6f) return false;
		QuestLogs log = ReadyClaimAtGiver(quests.QuestLogs, npcId, LocalScene(), p.x, p.y);
		if (log == null || !quests.TryStartGiverClaim(npcId, log)) return false;
		quests.CmdQuestAction((int)PlayerQuestInfo.QuestEntryAction.TurnIn, new[] { log.id });
		return true;
	}

	public static string LocalScene()
	{
		if (!NetworkClient.active || NetworkClient.localPlayer == null) return null;
		PlayerGuild guild = NetworkClient.localPlayer.GetComponent<PlayerGuild>();
		return guild != null ? guild.player_location_scene_name : null;
	}
	UnityEngine.GameObject localplayer;
	private const float TalkRetryDelay = 0.3f;
	private bool talkRetryPending;
	private float talkRetryAt;

	// Job badge of the giver, attached at Start; hidden and shown with the giver.
	private NpcJobIcon jobIcon;

	private void Start()
	{
		if (NPCdata != null)
			jobIcon = NpcJobIcon.Attach(NPCdata.gameObject,
				NpcJobIcon.GiverJob(NPCdata.NPCID));
		// The coroutine restarts itself, so it runs for the life of this component.
		StartCoroutine(keepMarkerUpdated());
	}

	private void OnEnable()
	{
		// The badge was hidden in OnDisable; Start does not re-run.
		if (jobIcon != null) jobIcon.gameObject.SetActive(true);
	}

	void OnTriggerEnter2D(Collider2D player)
	{
		if (player.tag == "Player" && player.gameObject.GetComponent<Mirror.NetworkIdentity>().isLocalPlayer)
		{
			localplayer = player.gameObject;
			insideNpcIds.Add(NPCdata.NPCID);
			PlayerGeneral layerGeneral =
				player.gameObject.GetComponent<PlayerGeneral>();
			// An altar whose orb feature is still off shows only the coming-soon popup, and no orb
			// delivery is sent.
			if (layerGeneral != null &&
				FeatureStateReader.IsOrbAltar(layerGeneral.enabledFeatures,
					NPCdata.NPCID) &&
				!layerGeneral.FeatureOn("orb_loop_v1") &&
				FeatureStateReader.ShowOrbPresentation)
			{
				SharedPopupController.ShowComingSoon(layerGeneral.ObjectHelper,
					"orb_loop_v1",
					() => layerGeneral.enabledFeatures);
			}
			else
			{
				DispatchEntryCommand(player.gameObject,
					PlayerQuestInfo.QuestEntryAction.DeliverOrbs);
				PlayerOrbCarry layerCarry =
					player.gameObject.GetComponent<PlayerOrbCarry>();
				// The altar hint appears only when the player carries no orbs and the feature is
				// on.
				if (layerGeneral != null && layerCarry != null &&
					!layerCarry.HasOrbs &&
					layerGeneral.FeatureOn("orb_loop_v1") &&
					FeatureStateReader.IsOrbAltar(layerGeneral.enabledFeatures,
						NPCdata.NPCID))
					PlayerOrbCarry.Notice(layerGeneral, "ui.orb.hint.altar",
						"Orb altar. Bring orbs from this map's boss here to get a sealed orb.");
			}
			DispatchEntryCommand(
				player.gameObject,
				PlayerQuestInfo.QuestEntryAction.Open);
			// Entering the trigger does not mean being within talk range; when out of range the
			// claim sent next is followed later by one retry from OnTriggerStay2D.
			talkRetryPending = !InTalkRange(localplayer.transform.position);
			talkRetryAt = 0f;
			DispatchEntryCommand(
				player.gameObject,
				PlayerQuestInfo.QuestEntryAction.Claim);
			player.gameObject.GetComponent<PlayerQuestInfo>().NPCnear = NPCdata.gameObject;
		}
	}

	private bool InTalkRange(Vector2 position)
	{
		// 36 is 6 squared, the same radius used by TryClaimReadyAtGiver.
		return (position - (Vector2)NPCdata.transform.position).sqrMagnitude <=
			36f;
	}

	void OnTriggerStay2D(Collider2D player)
	{
		if (!talkRetryPending || player.gameObject != localplayer) return;
		// Leaving talk range resets the timer, so the player must stay in range for a full 0.3
		// seconds; coming into range at t=10.0 sends the claim at 10.3.
		if (!InTalkRange(localplayer.transform.position))
		{
			talkRetryAt = 0f;
			return;
		}
		if (talkRetryAt == 0f)
			talkRetryAt = Time.unscaledTime + TalkRetryDelay;
		if (Time.unscaledTime < talkRetryAt) return;
		talkRetryPending = false;
		DispatchEntryCommand(
			localplayer,
			PlayerQuestInfo.QuestEntryAction.Claim);
	}

	private void DispatchEntryCommand(GameObject player,
		PlayerQuestInfo.QuestEntryAction action)
	{
		// Orb delivery goes through the inventory and Open through a local offer request; Claim
		// and other actions are sent as quest commands carrying this NPC's id.
		if (action == PlayerQuestInfo.QuestEntryAction.DeliverOrbs)
		{
			player.GetComponent<PlayerInventory>()
				.CmdDeliverOrbs(NPCdata.NPCID);
			return;
		}
		if (action == PlayerQuestInfo.QuestEntryAction.Open)
		{
			player.GetComponent<PlayerQuestInfo>()
				.RequestQuestOffers(NPCdata, false);
			return;
		}
		player.GetComponent<PlayerQuestInfo>()
			.CmdQuestAction((int)action, new[] { NPCdata.NPCID });
	}

	void OnTriggerExit2D(Collider2D player)
	{
		if (player.tag == "Player" && player.gameObject.GetComponent<Mirror.NetworkIdentity>().isLocalPlayer)
		{
			ClearLocalPlayerPresence();
			// Roster NPCs keep their first child active; others have it hidden on exit.
			if (!NPCdata.TryGetComponent<TownRosterNpc>(out _))
				NPCdata.transform.GetChild(0).gameObject.SetActive(false);   // the exclamation mark prefab
		}
	}

	// Disabled inside the trigger: the exit that clears the player's
	// nearby-NPC reference never fires.
	private void OnDisable()
	{
		ClearLocalPlayerPresence();
		if (jobIcon != null) jobIcon.gameObject.SetActive(false);
	}

	private void ClearLocalPlayerPresence()
	{
		if (NPCdata != null)
		{
			insideNpcIds.Remove(NPCdata.NPCID);
			if (localplayer != null)
			{
				PlayerQuestInfo info = localplayer.GetComponent<PlayerQuestInfo>();
				if (info != null)
				{
					info.StopQuestMarker(NPCdata.gameObject);
					// NPCnear is cleared only if it still points at this NPC, so a nearer NPC set
					// by another trigger is left alone.
					if (info.NPCnear == NPCdata.gameObject) info.NPCnear = null;
				}
			}
		}
		talkRetryPending = false;
		localplayer = null;
	}

	IEnumerator keepMarkerUpdated()
	{
		yield return new WaitForSeconds(10f);
		if (localplayer != null)
		{
			// Uses 5 units here, less than the 6-unit talk range: within it offers are requested
			// again, otherwise the marker is stopped.
			if (Vector2.Distance(localplayer.transform.position, NPCdata.gameObject.transform.position) <=
				5f)    //if the local player is still near the npc after the wait, the marker is updated
			{
				DispatchEntryCommand(
					localplayer,
					PlayerQuestInfo.QuestEntryAction.Open);
			}
			else
			{
				localplayer.GetComponent<PlayerQuestInfo>().StopQuestMarker(NPCdata.gameObject);
				if (!NPCdata.TryGetComponent<TownRosterNpc>(out _))
					NPCdata.transform.GetChild(0).gameObject.SetActive(false);   // the exclamation mark prefab
			}
		}
		// Each pass starts a fresh coroutine and then ends.
		StartCoroutine(keepMarkerUpdated());
	}
}
