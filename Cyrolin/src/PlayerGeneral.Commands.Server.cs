/*
 * Server-side Mirror command handlers for PlayerGeneral: a client calls them and they run on the
 * server, mostly handing work to ObjectHelper services (players list, instance generator,
 * database, IRC engine, tutorials) and answering through Target or Rpc calls. Party state lives in
 * _partyID and NetworkisPartyLeader. A request counts as pointing at a player when the requester's
 * _partyID equals that player's name. Declining or leaving gives the player a fresh random party
 * name as both gameObject.name and _partyID, so such a player's _partyID equals its own name.
 * Reward selection and instance commands read NetworkInstanceKey as an underscore-separated
 * string.
 */
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using Pathfinding;
using Assets.SimpleLocalization;
using System;
using FOW;

public partial class PlayerGeneral : NetworkBehaviour
{
    /// <summary>
    /// Replies only to the calling client with three counts (free, dungeon, dark), reading the
    /// players list once per count.
    /// </summary>
    [Command]
	public void CmdOnlinePlayerCount() {
		TargetOnlinePlayerCount(ObjectHelper.ServerNetworkManager.GetPlayersList().Count_free, ObjectHelper.ServerNetworkManager.GetPlayersList().Count_dungeon, ObjectHelper.ServerNetworkManager.GetPlayersList().Count_dark);
	}

	/// <summary>
	/// Opens an instance only when ServerManager allows this dungeon name; otherwise the player
	/// gets the localized too-late status message and nothing is opened.
	/// </summary>
	[Command]
	public void CmdInstanceRequest(string dungeonname, string gamemode, int tier) {
		if (ObjectHelper.ServerManager.ok_to_open_instance(dungeonname)) { // for Closing Time, no new dungeon allowed after 20:00
			if (ObjectHelper.ProceduralVoidGenerator != null) {
				ObjectHelper.ProceduralVoidGenerator.On_open_instance(dungeonname, gamemode, tier);
			}
			else {
				// With no cached generator, one is taken from a freshly fetched instanced panel
				// through the child path 0, 1, 0 and stored in ObjectHelper, so later requests go
				// through the first branch; a different panel hierarchy would break this lookup.
				Transform voidpanel = ObjectHelper.Instanced_ones.FetchToBeConfigured();
				ObjectHelper.ProceduralVoidGenerator = voidpanel.GetChild(0).GetChild(1).GetChild(0).GetComponent<ProceduralVoidGenerator>();
				ObjectHelper.ProceduralVoidGenerator.On_open_instance(dungeonname, gamemode, tier);
			}
		}
		else {
			ObjectHelper.updateStatusMessage("hide", null, LocalizationManager.Localize("NetworkServer.too_late"), null);
        }
	}

	/// <summary>
	/// TargetTitleInUse is called before NetworkPlayerTitleInUse is assigned at the end, so its
	/// second argument is the value held before this call. The IRC topic joins instance name,
	/// entity name and title with commas, then three fixed zero fields.
	/// </summary>
	[Command]
	public void CmdSetTitleInUse(int TitleID) {
		TargetTitleInUse(TitleID, NetworkPlayerTitleInUse);
		ObjectHelper.IRC_engine.sendCommand("TOPIC #PLAYER_STATUS " + ObjectHelper.NetworkInstanceName + "," + ObjectHelper.EntityStats.NetworkentityName + "," + ObjectHelper.NetworkPlayerTitleInUse + ",0,0,0", true);
		NetworkPlayerTitleInUse = TitleID;
	}

	[Command]
	public void CmdBuyIAPTitle(int titleID, int nowPrice) // these can never be tradeable
	{
		// Titles 234 to 238 and 1100 are refused with a localized notice to the target player;
		// every other id goes to IAP_scripts.CmdBuyTitle with the price the client sent.
		if (titleID == 234 || titleID == 235 || titleID == 236 || titleID == 237 || titleID == 238  // honors from gate of bombs
			|| titleID == 1100)  // kills in Void Testing - 39 total
        {
			ObjectHelper.TargetPlayer.GetComponent<ServerClient>().TargetChangesByPlayer(ObjectHelper.gameObject, LocalizationManager.Localize("server.special_title_only"));
		}
		else
		{
			ObjectHelper.gameObject.GetComponent<IAP_scripts>().CmdBuyTitle(titleID, nowPrice);
        }
	}

	[Command]
	public void CmdAcceptParty(string fromPlayer) {
		// Accepting is possible only with no party (_partyID empty) or as the owner of one's own
		// party (_partyID equal to this name); in any other state the command does nothing, not
		// even the count reply.
		if (_partyID == string.Empty || _partyID == name) {
			GameObject requestingPlayer = ObjectHelper.GetPlayerByName(fromPlayer);
			PlayerGeneral requestingpg = requestingPlayer != null ? requestingPlayer.GetComponent<PlayerGeneral>() : null;
			// The requester must exist and must already point its _partyID at this player. For
			// example, if A has an empty _partyID and B's _partyID is "A", A becomes leader with
			// _partyID "A" and takes B's serverDifficulty; any other case clears A's _partyID.
			if (requestingPlayer != null && requestingpg._partyID == name)
            {
				// if there is no party, create one. Then find the player requesting a party
				if (_partyID == name && requestingpg.TemporaryTimeUntilPartyExpires <= 0) {
					// reset TTL since we have a new active party
					TemporaryTimeUntilPartyExpires = requestingpg.TemporaryTimeUntilPartyExpires = TimeUntilPartyExpires;
				}
				// This check has to come before the assignment below, which overwrites _partyID
				// and would keep the leader flag from ever being set.
				if (_partyID == string.Empty) NetworkisPartyLeader = true;
				_partyID = name;
				NetworkserverDifficulty = requestingpg.serverDifficulty;
				RebroadcastOpenSceneContext();
			}
			else _partyID = string.Empty;
			// The counts go back to the caller whether or not the accept succeeded.
			TargetOnlinePlayerCount(ObjectHelper.ServerNetworkManager.GetPlayersList().Count_free, ObjectHelper.ServerNetworkManager.GetPlayersList().Count_dungeon, ObjectHelper.ServerNetworkManager.GetPlayersList().Count_dark);
		}
	}

	[Command]
	public void CmdDeclineRequest(string fromPlayer) {
		GameObject requestingPlayer = ObjectHelper.GetPlayerByName(fromPlayer);
		// Whatever the requester did, this player's party link is cleared and a new one-person
		// party is started under a random name, with the old object name kept in name_backup.
		PlayerGeneral requestingpg = requestingPlayer != null ? requestingPlayer.GetComponent<PlayerGeneral>() : null;
		// Only a player whose request names this one is taken out of the pending party.
		if (requestingPlayer != null && requestingpg._partyID == name) requestingpg._partyID = string.Empty;
		_partyID = string.Empty;
		NetworkisPartyLeader = false;
		// start new party
		name_backup = gameObject.name;
		// Renaming the object matters because party checks compare _partyID with name; after this
		// line the two are equal again, which is the owner state CmdAcceptParty accepts.
		gameObject.name = _partyID = ObjectHelper.RandomPartyName();
	}

	[Command]
	private void CmdInviteParty(string PlayerToInvite) {
		// The player found by name is handed straight to TargetPlayerInvite, then a coroutine
		// refreshes the online counts later; kicking below follows the same pattern with
		// TargetKickPlayer.
		GameObject LookingForParty = ObjectHelper.GetPlayerByName(PlayerToInvite);
		TargetPlayerInvite(LookingForParty);
		StartCoroutine(delayed_require_online_player_count());
	}

    [Command]
    public void CmdKickParty(string PlayerToKick)
    {
        GameObject ToBeKicked = ObjectHelper.GetPlayerByName(PlayerToKick);
        TargetKickPlayer(ToBeKicked);
        StartCoroutine(delayed_require_online_player_count());
    }

	[Command]
	public void CmdTransferPartyLeader(string newLeader)
	{
		// Only the current leader may hand over leadership, and only to a player found by name
		// whose _partyID matches this player's NetworkpartyID; any failed check returns without a
		// change.
		if (!NetworkisPartyLeader) return;
		GameObject target = ObjectHelper.GetPlayerByName(newLeader);
		if (target == null) return;
		PlayerGeneral tgt = target.GetComponent<PlayerGeneral>();
		if (tgt._partyID != NetworkpartyID) return;

		string oldLeader = name;
		NetworkisPartyLeader = false;
		tgt.NetworkisPartyLeader = true;
		// Three messages go out: a broadcast of the transfer, a note to this client through
		// connectionToClient, and a broadcast from the new leader naming the old one.
		RpcChatMessage(gameObject, string.Format(LocalizationManager.Localize("party.leader_transferred"), newLeader));
		TargetChatMessage(connectionToClient, gameObject, string.Format(LocalizationManager.Localize("party.you_are_leader"), newLeader));
		RpcChatMessage(target, string.Format(LocalizationManager.Localize("party.new_leader"), oldLeader));
		// The IRC engine then leaves this player's channel and joins the new leader's channel.
		ObjectHelper.IRC_engine.sendCommand("PART #" + PlayerChannel, false);
		ObjectHelper.IRC_engine.sendCommand("JOIN #" + tgt.PlayerChannel, false);
	}

	[Command]
	public void CmdLeaveParty() {
		// PartyMembersInThisScene runs while _partyID still names the old party, before the reset
		// to a new random one-person party below.
		ObjectHelper.PartyMembersInThisScene(true, true);
		_partyID = string.Empty;
		NetworkisPartyLeader = false;
		// start new party
		name_backup = gameObject.name;
		gameObject.name = _partyID = ObjectHelper.RandomPartyName();
	}

	[Command]
	public void CmdLocalChat(string msg) {
		// Inside an instance, the shortcuts ".job" and "J" are swapped for the instance's
		// job_classes text, the message is passed through NetChat.StripServerSpeak and broadcast
		// with the player's color or "white" when it is null; outside an instance the raw message
		// goes to ServerStatusMessagesInChat with "na" for the other two arguments.
		if (ObjectHelper.Instance != null) {
			string mess = (msg == ".job" || msg == "J") ? ObjectHelper.Instance.job_classes : msg;
			RpcLocalChat(color ?? "white", gameObject, NetChat.StripServerSpeak(mess));
        }
		else {
			ObjectHelper.ServerStatusMessagesInChat(msg, "na", "na");
        }
    }

	[Command]
	public void CmdChatBubble(string msg) {
		// The bubble text gets the same StripServerSpeak pass as local chat before it is
		// broadcast.
		RpcChatBubble(gameObject, NetChat.StripServerSpeak(msg));
	}

	[Command]
	public void CmdChatSilenceLeft() {
		TargetChatSilenceConfirmed(ObjectHelper.gameObject, LobbyMuteRemaining());
	}

	[Command]
	public void CmdChatBadges(string nick) {
		// Asking about oneself yields "missing_argument" and an unknown name yields
		// "missing_argument_player"; only a found player gets "ok" with the title and badge names
		// looked up through this player's PlayerInventory.
		if (nick == name) { TargetChatBadges("missing_argument", null, null, null); return; }
		GameObject target = ObjectHelper.GetPlayerByName(nick);
		if (target == null) { TargetChatBadges("missing_argument_player", null, null, null); return; }
		PlayerInventory pcinv = ObjectHelper.gameObject.GetComponent<PlayerInventory>();
		string titleName = pcinv.GetCurrentTitleName(target);
		Dictionary<string, string> result = pcinv.GetCurrentBadgeName(target);
		TargetChatBadges("ok", nick, titleName, result);
	}

	// WARNING : make sure stats are capped before reaching this command
	[Command]
	public void CmdStats(int ai, int sk, int co, int bo, int mo) {
		// Without EntityStats the call is logged and dropped; otherwise the five levels are
		// written to the synced fields exactly as the client sent them, so capping has to happen
		// before the command is sent.
		if (ObjectHelper.EntityStats == null) { Debug.Log("DEBUG Networkserver.EntityStats==null [" + ObjectHelper.NetworkInstanceName + "]"); return; }
		// Always accept command 
		ObjectHelper.EntityStats.NetworkAI_level = ai;
		ObjectHelper.EntityStats.NetworkSkill_level = sk;
		ObjectHelper.EntityStats.NetworkNormalCore_level = co;
		ObjectHelper.EntityStats.NetworkBossCore_level = bo;
		ObjectHelper.EntityStats.NetworkMetaCore_level = mo;

	}

	/// <summary>
	/// Logout is refused with a localized message while the player's z rotation is not zero;
	/// otherwise the client's connection is shut down through a coroutine that is given 2f.
	/// </summary>
	[Command]
	public void CmdLogOut() {
		// block deco yield out
		if (ObjectHelper.PlayerGeneral.transform.eulerAngles.z != 0) { TargetChangesByPlayer(ObjectHelper.gameObject, LocalizationManager.Localize("logout_blocked_flipped")); return; }
		ObjectHelper.StartCoroutine(ObjectHelper.ClientShutdownRespectingNetDrain(ObjectHelper.gameObject.GetComponent<NetworkIdentity>().connectionToClient, 2f));
	}

	[Command]
	public void CmdCheckInPet(int pet_UID) {
		GameObject this_pet = ObjectHelper.GetPet(pet_UID);
		if (this_pet == null) {
			ObjectHelper.LogServer("[ERROR][CheckInPet] null pet");
			return;
		}
		// The pet must exist and its pet_master must equal this object's name; otherwise the
		// command returns early, before saving or moving anything.
		if (this_pet.GetComponent<EntityStats>().Networkpet_master != gameObject.name) {
			// hacker or disconnect and reconnect again before the server disconnected the player client - no consequences if not hacking so just return
			return;
		}
		else {
			if (this_pet.GetComponent<PetInventory>() != null) this_pet.GetComponent<PetInventory>().SaveToDatabase();
			else ObjectHelper.LogServer("[ERROR][CheckInPet][no inventory]");
		}
		// A pet with a target UID gets that enemy resolved again; if the enemy is gone, the pet's
		// target is cleared and CurrentPetInUI is reset to 0.
		if (this_pet.GetComponent<EntityStats>().NetworktargetID != 0) {
			GameObject new_target = ObjectHelper.GetEnemyByUID(this_pet.GetComponent<EntityStats>().NetworktargetID);
			if (new_target != null) {
				this_pet.GetComponent<PetGeneral>().TargetObject = new_target;
				this_pet.GetComponent<PetGeneral>().TargetStats = ObjectHelper.StatsFetch(new_target);
			}
			else {
				this_pet.GetComponent<EntityStats>().clear_target(); // no more target for pets
				ObjectHelper.CurrentPetInUI = 0;
			}
		}
		// Relocating pets too far away
		Vector3 nodesnap = NearestWalkableSphericalLocationToGo(this_pet.transform.localPosition, 20);
		// A nearest walkable point within 20 of the pet becomes its waypoint with a temporary 1.5
		// speed factor for 5; a result of Vector3.zero is taken as no point found, and the pet is
		// not redirected.
		if (nodesnap != Vector3.zero && this_pet.GetComponent<AIPathAlignedScanSetter>() != null) {
			this_pet.GetComponent<AIPathAlignedScanSetter>().waypointrandom = nodesnap;
			this_pet.GetComponent<AIPathAlignedScanSetter>().NetworktempSpeedPercent = 1.5f;
			this_pet.GetComponent<AIPathAlignedScanSetter>().tempSpeedTime = 5;
			this_pet.GetComponent<AIPathAlignedScanSetter>().pfsInitiated = true;
		}
		this_pet.GetComponent<EntityStats>().clear_pet_UID();
			ObjectHelper.update_pet_list(1, 0, 0, 0); // force pet list display when opening the UI for the first time after scene load
	}

	[Command]
	public void CmdTeleportPet(int hub_id) {
		// A barred destination stops the whole command, so no pet moves; otherwise each UID in
		// pets_alive_UID is teleported to the hub.
		if (ServerTeleports.TeleportDestinationIsBarred(ObjectHelper.ServerTPController.GetCapedTeleporterByID(hub_id))) return;
		for (int i = 0; i < pets_alive_UID.Count; i++) {
			GameObject this_pet = ObjectHelper.GetPet(pets_alive_UID[i]);
			ObjectHelper.Teleport(this_pet, hub_id);
		}
	}

	[Command]
	public void CmdSceneLoad(bool finished) {
		// Both branches reset stat points; the finished branch also runs the falling entry, turns
		// the point teleporter off, plays music when music and IAPmanager exist and marks the
		// server as loaded, while the other branch only hides the current instance.
		if (finished) { // client sends command to server to let us know changing scene is completed
			// reset stat points
			if (ObjectHelper.EntityStats != null) ObjectHelper.EntityStats.Reset_stats();
			// new - client finished loading new scene
			ObjectHelper.FallingFromNowhere(ObjectHelper.gameObject);
			ObjectHelper.ProceduralLevelGenerator.PointTeleporterActive = false;
			if (ObjectHelper.ProceduralLevelGenerator.music != null && ObjectHelper.IAPmanager != null) // not for offline mode
				ObjectHelper.ProceduralLevelGenerator.PlayMusic(); // worldmap entered
																   // server load done
			ObjectHelper.ServerNetworkManager.isServerLoaded = true;

		}
		else {
			// reset stat points
			if (ObjectHelper.EntityStats != null) ObjectHelper.EntityStats.Reset_stats();
			// old - client changing scene
			if (ObjectHelper.Instance != null) ObjectHelper.Instance.gameObject.SetActive(false);
		}
	}

	[Command]
	public void CmdAddTestData(int option, string data) {
        switch (option) {
			case 1: {
				}break;

			default: break;

		}
    }

	[Command]
	public void CmdInstanceEntry(string key) {
		// Instance entry and owner acceptance both refresh the server date after the ObjectHelper
		// call.
		ObjectHelper.InstanceEntry(key);
		Set_time.Get_server_date();
	}

	[Command]
	public void CmdAcceptInstance() {
		ObjectHelper.InstanceAcceptedByOwner(ObjectHelper.EntityStats.NetworkentityName);
		Set_time.Get_server_date();
	}

	[Command]
	public void CmdInstanceSelectReward(string selectedOption) {
		Debug.Log("PlayerGeneral CmdInstanceSelectReward: " + selectedOption);
		// The key needs at least six underscore fields: field 1 is the scene, field 2 the game
		// mode and field 5 an expiry time whose dots become colons before parsing; a missing,
		// unparsable or past expiry ends the command.
		string sessionData = NetworkInstanceKey;
		if (string.IsNullOrEmpty(sessionData)) return;
		string[] parts = sessionData.Split('_');
		if (parts.Length < 6) return;
		string scene = parts[1];
		string gamemode = parts[2];
		DateTime expires;
		if (!DateTime.TryParse(parts[5].Replace(".", ":"), out expires) || DateTime.UtcNow > expires) return;
		string topic = scene + "_" + gamemode;

		// Each listed player in the same party whose key has the same scene and mode topic is sent
		// the selection, the caller included when listed; the scene-member check does not depend
		// on the loop player, so a count above zero means no one is sent anything.
		foreach (GameObject player in ObjectHelper.ServerNetworkManager.GetPlayersList().PlayersAdded) {
			PlayerGeneral pg = player.GetComponent<PlayerGeneral>();
			if (pg._partyID != _partyID) continue;
			string otherKey = pg.NetworkInstanceKey;
			if (string.IsNullOrEmpty(otherKey)) continue;
			string[] otherParts = otherKey.Split('_');
			if (otherParts.Length < 6) continue;
			string otherTopic = otherParts[1] + "_" + otherParts[2];
			if (otherTopic != topic) continue;
			if (ObjectHelper.PartyMembersInThisScene(false, false) > 0) continue;
			if (pg.connectionToClient != null) {
				pg.TargetInstanceSelectReward(selectedOption);
				Debug.Log("PlayerGeneral CmdInstanceSelectReward: selecting reward " + selectedOption + " for player " + player.name);
			}
		}
	}

	[Command]
	public void CmdCompleteTutorial(string tutorial_phase_completed) {
		// Names that are empty, longer than 64 characters, unknown or already handled are dropped,
		// so repeating a completion writes nothing to the database.
		if (string.IsNullOrEmpty(tutorial_phase_completed)
			|| tutorial_phase_completed.Length > 64
			|| !Tutorials.IsKnown(tutorial_phase_completed)
			|| Tutorials.IsHandled(tutorial_phase_completed)) return;
		Debug.Log("PlayerGeneral CmdCompleteTutorial: " + tutorial_phase_completed);
		Tutorials.Mark(tutorial_phase_completed);
		ObjectHelper.DatabaseManager.StorePlayerTutorialStatus(ObjectHelper.EntityStats.NetworkentityName, tutorial_phase_completed);
	}

	[Command]
	public void CmdResetTutorial(string tutorialId) {
		// A single known tutorial is cancelled in memory, stored as reset, rewound in the manager
		// if it is the current phase and cancelled on the client.
		if (string.IsNullOrEmpty(tutorialId) || !Tutorials.IsKnown(tutorialId)) return;
		Debug.Log("PlayerGeneral CmdResetTutorial: " + tutorialId);
		Tutorials.Cancel(tutorialId);
		ObjectHelper.DatabaseManager.StorePlayerTutorialStatusReset(ObjectHelper.EntityStats.NetworkentityName, tutorialId);
		ObjectHelper.TutorialManager.RewindPhaseIfMatches(tutorialId);
		TargetCancelTutorialStep(ObjectHelper.gameObject, tutorialId);
	}

	[Command]
	public void CmdResetAllTutorials() {
		Debug.Log("PlayerGeneral CmdResetAllTutorials");
		// After the database bulk reset, five phases are marked in Tutorials and two
		// PlayerSwitches flags are stored; the manager is rewound to Zero when it matches, and
		// CmdLogOut is handed to SchedulePlayerCallback as the last step.
		ObjectHelper.DatabaseManager.StorePlayerAllTutorialsReset();

		Tutorials.Mark(TutorialPhases.ResetTutorialsOffering);
		Tutorials.Mark(TutorialPhases.FindSecretMerchant);
		Tutorials.Mark(TutorialPhases.WorldTeleportPortion1);
		Tutorials.Mark(TutorialPhases.WorldTeleportPortion2);
		Tutorials.Mark(TutorialPhases.WorldChestArrow);

		ObjectHelper.DatabaseManager.StorePlayerStatusStep("PlayerSwitches", "Key", "tutorials_bulk_reset_pending", "completed");
		ObjectHelper.DatabaseManager.StorePlayerStatusStep("PlayerSwitches", "Key", "tutorials_bulk_reset_restart", "resetting");

		ObjectHelper.TutorialManager.RewindPhaseIfMatches(TutorialPhases.Zero);

		ObjectHelper.SchedulePlayerCallback(null, this, "null_id", 1.5f, "point_teleporter", "CmdLogOut");
	}

	[Command]
	public void CmdStartFishing(int baitMaterialId, float castDistance, uint fishingSpotNetId, string weather, bool isAFKMode) {
		// The fishing commands pass the client's values straight to the matching Fishing methods
		// with no checks at this level.
		FishingStart(baitMaterialId, castDistance, fishingSpotNetId, weather, isAFKMode);
	}

	[Command]
	public void CmdCompleteFishing(bool success, bool perfectCatch, bool treasureCaught) {
		FishingComplete(success, perfectCatch, treasureCaught);
	}

	[Command]
	public void CmdCancelFishing() {
		FishingCancel();
	}

	[Command]
	public void CmdFishingReel() {
		FishingReel();
	}

	[Command]
	public void CmdTrackClientStat(int statTypeId, int amount)
	{
		// Stat tracking and connection-switch reports are forwarded with ObjectHelper as the first
		// argument, holding the client's values unchanged.
		ClientStatTracker.TrackFromCommand(ObjectHelper, statTypeId, amount);
	}

	[Command]
	public void CmdReportConnectionSwitch(byte from, byte to, int beforeP95Ms, int afterP95Ms, bool kept)
	{
		ConnectionSwitchReporter.ReportFromCommand(ObjectHelper, from, to, beforeP95Ms, afterP95Ms, kept);
	}
}
