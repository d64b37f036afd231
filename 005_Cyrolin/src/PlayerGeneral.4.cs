using Mirror;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using Pathfinding;
using Assets.SimpleLocalization;
using System;
using SkinFrames;
using FOW;

public partial class PlayerGeneral : NetworkBehaviour {

	// * * * * * * * * * CLIENT * * * * * * * * *
	public override void OnStartLocalPlayer()
    {
		PlayerCam.LocalHeroStarted(GetComponent<Rigidbody2D>());
		NetDebug.LoginAt = Time.realtimeSinceStartup;
		MinionRules.UsePreviousWildRoster = !FeatureOn("minion_wild_roster_v2");
		ObjectHelper?.ItemDatabase?.SetLegacyKarmaResetPotionLevel(!FeatureOn("karma_reset_level_one"));
		PotionPercentHeal.UseLegacyHealEnchantRules = !FeatureOn("heal_enchant_limits_v1");
		PotionPercentHeal.UseLegacyEnchantFixes = !FeatureOn("enchant_fixes_v2");
		ObjectHelper?.arm_enchant_descriptions();
		ItemLinkNames.Forget();
		SceneManager.sceneLoaded += StorySceneNpcs.OnSceneLoaded;
		StorySceneNpcs.ApplyLoaded(FeatureOn("story_npc_roster_v1"));
		UpdateParty("oldnewid", string.Empty);
		UpdatePartyLeader(true, false);
		ObjectHelper.updateInstanceStatistics("hide", null, null);
		pets_alive_UID.Callback += ObjectHelper.update_pet_list;
		if (!string.IsNullOrEmpty(ObjectHelper.current_instance_key))
		{
			CmdInstanceEntry(ObjectHelper.current_instance_key);
			ObjectHelper.current_instance_key = null;
			ObjectHelper.InstanceLeaveAvailable = true;
		}
		else
		{
			ObjectHelper.InstanceLeaveAvailable = false;
		}
		Camera trackedCamera = ObjectHelper.MainCamera;
		if (ObjectHelper.IsOtherHeroCamera(trackedCamera, this))
		{
			Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerGeneral][OnStartLocalPlayer] tracked camera belonged to another hero; the own camera is used");
			ObjectHelper.MainCamera = null;
			trackedCamera = null;
		}
		Camera localPlayerPrefabCamera = ObjectHelper.GetLocalPlayerPrefabCamera(this);
		Camera resolvedCamera = ObjectHelper.GetTrackedMainCamera(this);
		if (resolvedCamera != null)
		{
			PlayerCam resolvedPlayerCam = resolvedCamera.GetComponent<PlayerCam>();
			if (resolvedPlayerCam != null)
			{
				resolvedPlayerCam.BindHero(this);
			}
			else
			{
				Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerGeneral][OnStartLocalPlayer] Resolved gameplay camera is missing PlayerCam.");
			}

			if (trackedCamera != null && resolvedCamera == trackedCamera)
			{
				if (localPlayerPrefabCamera != null && localPlayerPrefabCamera != resolvedCamera)
				{
					Destroy(localPlayerPrefabCamera.gameObject);
				}
			}
			else
			{
				ObjectHelper.MainCamera = resolvedCamera;
			}
			ObjectHelper.ApplySavedCameraSize(resolvedCamera);
		}
		else
		{
			Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerGeneral][OnStartLocalPlayer] Could not resolve the main camera during local player bootstrap.");
		}

		ObjectHelper.PlayerGeneral = this;


		try
		{
			GameAudio.PlayMusic("normal_music", 0f);
		} catch (Exception e) {
			Debug.LogWarning("Could not play music: " + e.Message);
		}
        ObjectHelper.IAPmanager?.BeginPurchaseSession(ObjectHelper.GuestLoginToken);
        ObjectHelper.MarkLoginTokenUsed();

		int platform = StagePlatform(Application.platform);
		if (platform != 0) CmdTrackClientStat(STAGE_PLATFORM_CAPABILITY, platform);

		PlayerAccountInfo.CmdsignIn(ObjectHelper.login_token, ObjectHelper.ServerManager.client_for_game_version, SystemInfo.deviceUniqueIdentifier, LoginBuild());

		CmdTrackClientStat(-6385, 1);

		CmdTrackClientStat(TOWN_REFUSAL_TEXT_CAPABILITY, 1);

		ObjectHelper.LocalPlayerObject = this.gameObject;
		VfxPlayer.Instance.LocalPlayer = this.gameObject.transform;
		PreloadWorldFamilies();
		ObjectHelper.PlayerStats = PlayerStats;
		FrontDoorLoad.Get(ObjectHelper).Progress = 0f;
		
		ObjectHelper.update_pet_list(1, 0, 0, 0); // force pet list display when opening the UI for the first time after scene load

		
		
		ServerNetworkManager = GameObject.Find("NetworkManager").GetComponent<ServerNetworkManager>();
		int movementPref = PlayerPrefs.GetInt("Movement", 1);
		if (movementPref == 0)
        {
			ObjectHelper.Astar_object.SetActive(false);
			PlayerManualMov.Dpad_enabled = true;
			PlayerManualMov.enabled = true;
			GetComponent<AIPath>().enabled = false;
			joystickenabled = true;
			ObjectHelper.ProceduralGridMover.enabled = false;
		}
		else if (movementPref == 1)
        {
			ObjectHelper.Astar_object.SetActive(false);
			PlayerManualMov.Dpad_enabled = false;
			PlayerManualMov.enabled = true;
			GetComponent<AIPath>().enabled = false;
			joystickenabled = true;
			ObjectHelper.ProceduralGridMover.enabled = false;
		}
		else
        {
			ObjectHelper.Astar_object.SetActive(true);
			PlayerManualMov.Dpad_enabled = false;
			PlayerManualMov.enabled = false;
			GetComponent<AIPath>().enabled = true;
			joystickenabled = false;
			ObjectHelper.ProceduralGridMover.target = this.gameObject.transform;
			ObjectHelper.ProceduralGridMover.enabled = true;
        }
		AssertSkillElements();
	}

	private void Start() {
		LoadEquippedTitle();
		PartyIndicators();
		if (!isLocalPlayer) {
			for (int i = 0; i < local_player_objects_only.Length; i++) {
				Destroy(local_player_objects_only[i]);
			}
			FogOfWarRevealer2D revealer = GetComponentInChildren<FogOfWarRevealer2D>(true);
			if (revealer != null) {
				revealer.StopAllCoroutines();
				revealer.enabled = false;
			}
		}
	}

	public override void OnStopLocalPlayer()
	{
		PlayerCam.LocalHeroStopped(GetComponent<Rigidbody2D>());
		CodeSwitches.ResetSession();
		NetDebugRecorder.SessionEnded();
		MinionRules.UsePreviousWildRoster = true;
		MinionWindowView.LastRuleVersion = 0;
		ObjectHelper?.ItemDatabase?.SetLegacyKarmaResetPotionLevel(true);
		PotionPercentHeal.UseLegacyHealEnchantRules = true;
		PotionPercentHeal.UseLegacyEnchantFixes = true;
		ObjectHelper?.arm_enchant_descriptions();
		WorkMealHud.Reset();
		_pendingStatPointRefund = null;
		SceneManager.sceneLoaded -= StorySceneNpcs.OnSceneLoaded;
		StorySceneNpcs.ApplyLoaded(false);
		ReleaseMovementGraphTarget();
		ClearActiveEventsState();
		_activeEventsServer = null;
		base.OnStopLocalPlayer();
	}

	public override void OnStopClient()
	{
		ReleaseMovementGraphTarget();
		ClearActiveEventsState();
		_activeEventsServer = null;
		StopTeleportChannel();
		base.OnStopClient();
	}

	private void ReleaseMovementGraphTarget()
	{
		if (ObjectHelper == null)
		{
			return;
		}

		var mover = ObjectHelper.ProceduralGridMover;
		if (mover == null || mover.target != transform)
		{
			return;
		}

		mover.enabled = false;
		mover.target = null;
	}

	private void ClearActiveEventsState()
	{
		ClearOrbEventSnapshot();
		ClearMapWeather();
		live_events_now = null;
		if (ActiveEventsState == null)
		{
			return;
		}

		ActiveEventsState = null;
		ActiveEventsStateChanged?.Invoke();
	}

    void OnDisable()
    {
		PlayerCam.LocalHeroDisabled(GetComponent<Rigidbody2D>());
    }

    private void OnDestroy() {
		if (ObjectHelper != null && ObjectHelper.PlayersAround != null)
		{
			ObjectHelper.PlayersAround.Remove(gameObject);
		}
		PlayerCam.LocalHeroStopped(GetComponent<Rigidbody2D>());
		bubbleLinks.Release();
		StopTeleportChannel();
		ReleaseMovementGraphTarget();
		ClearActiveEventsState();
	}

	private void UpdateServerDifficulty(string olddiff, string newdiff)
    {
		if (isLocalPlayer)
        {
			NetworkserverDifficulty = newdiff;
			if (VfxPreloadPlan.IsTieredServer(newdiff)) VfxLibrary.Preload("hazard");
        }
    }

	private void PreloadWorldFamilies()
	{
		foreach (var family in VfxPreloadPlan.AtWorldReady(null, serverDifficulty))
			VfxLibrary.Preload(family);
	}



	private void UpdateTitle(int oldnewtitle, int newTitle)
    {
		NetworkPlayerTitleInUse = newTitle;
		LoadEquippedTitle();
	}

	private void UpdateMilestoneIcon(int oldIndex, int newIndex)
	{
		NetworkMilestoneIconIndex = newIndex;
	}

	private void UpdateParty(string oldnewpartyid, string newPartyid)
	{
		if (oldnewpartyid != newPartyid) ResetPartyRewardTier();  // the earning tier belongs to the party
		if (newPartyid != string.Empty && oldnewpartyid != newPartyid) partyExitHasLine = false;
		if (isLocalPlayer)
		{
			if (newPartyid != string.Empty)
			{
				if (ServerNamesPartyRoom)
				{
					if (!string.IsNullOrEmpty(PartyChatRoom)) ObjectHelper.IRC_UI.SetPartyChannel(string.Empty, PartyChatRoom, false);
				}
				else
				{
					ObjectHelper.IRC_UI.PrepareNewchannel_UI("Party", newPartyid, IRC_UI.channel_type.irc, false, true, true);
				}
				FlushPartyRaidChatNotice();
			}
			else if (oldnewpartyid != string.Empty && newPartyid == string.Empty)
			{
				IRC_UI.ChatChannels channel = !string.IsNullOrEmpty(PartyChatRoom)
					? ObjectHelper.IRC_UI.FetchChannelByIRCchan(PartyChatRoom)
					: ObjectHelper.IRC_UI.FetchChannelByUserInput("Party");
				if (channel != null)
				{
					ObjectHelper.IRC_engine.sendCommand("PART #" + channel.irc_chan, false);
					ObjectHelper.IRC_UI.destroy_ui_elements(channel);
				}
				PartyChatRoom = string.Empty;
				PartyList.Clear();
				partyRosterNotices.Clear();
				if (!partyExitHasLine) ObjectHelper.IRC_UI.AddSystemNotice(LocalizationManager.Localize("ui.party.ended"));
			}
            StartCoroutine(delayed_playersInMyParty());
			if (_partyID == string.Empty) {
				PartyList.Clear();
				isPartyRaid = false;
				PartyRaidLowHealth.Clear();
				partyRaidNoticeUntil = 0f;
				_partyRaidChatPending = false;
			}
			EnemyStats.LocalIdentityChanged();
		}
		PartyIndicators();
	}

	private void UpdatePartyLeader(bool oldislead, bool isLead)
	{
		NetworkisPartyLeader = isLead;
		PartyIndicators();
	}

    private void UpdateSeasonalCurrentSeason(int oldSeason, int newSeason)
    {
        if (isLocalPlayer)
        {
			PlayerInventory.RefreshBoundBadgesForSeasonChange(newSeason);
        }
    }

    #region COMMANDS

    [Command]
	public void CmdOnlinePlayerCount() {
		TargetOnlinePlayerCount(ObjectHelper.ServerNetworkManager.GetPlayersList().Count_free, ObjectHelper.ServerNetworkManager.GetPlayersList().Count_dungeon, ObjectHelper.ServerNetworkManager.GetPlayersList().Count_dark);
	}
	
	[Command]
	public void CmdInstanceRequest(string dungeonname, string gamemode, int tier) {
		if (ObjectHelper.ServerManager.ok_to_open_instance(dungeonname)) { // for Closing Time, no new dungeon allowed after 20:00
			if (ObjectHelper.ProceduralVoidGenerator != null) {
				ObjectHelper.ProceduralVoidGenerator.On_open_instance(dungeonname, gamemode, tier);
			}
			else {
				Transform voidpanel = ObjectHelper.Instanced_ones.FetchToBeConfigured();
				ObjectHelper.ProceduralVoidGenerator = voidpanel.GetChild(0).GetChild(1).GetChild(0).GetComponent<ProceduralVoidGenerator>();
				ObjectHelper.ProceduralVoidGenerator.On_open_instance(dungeonname, gamemode, tier);
			}
		}
		else {
			ObjectHelper.updateStatusMessage("hide", null, LocalizationManager.Localize("NetworkServer.too_late"), null);
        }
	}
	
	[Command]
	public void CmdSetTitleInUse(int TitleID) {
		TargetTitleInUse(TitleID, NetworkPlayerTitleInUse);
		ObjectHelper.IRC_engine.sendCommand("TOPIC #PLAYER_STATUS " + ObjectHelper.NetworkInstanceName + "," + ObjectHelper.EntityStats.NetworkentityName + "," + ObjectHelper.NetworkPlayerTitleInUse + ",0,0,0", true);
		NetworkPlayerTitleInUse = TitleID;
	}

	[Command]
	public void CmdBuyIAPTitle(int titleID, int nowPrice) // these can never be tradeable
	{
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
		if (_partyID == string.Empty || _partyID == name) {
			GameObject requestingPlayer = ObjectHelper.GetPlayerByName(fromPlayer);
			PlayerGeneral requestingpg = requestingPlayer != null ? requestingPlayer.GetComponent<PlayerGeneral>() : null;
			if (requestingPlayer != null && requestingpg._partyID == name)
            {
				// if there is no party, create one. Then find the player requesting a party
				if (_partyID == name && requestingpg.TemporaryTimeUntilPartyExpires <= 0) {
					// reset TTL since we have a new active party
					TemporaryTimeUntilPartyExpires = requestingpg.TemporaryTimeUntilPartyExpires = TimeUntilPartyExpires;
				}
				if (_partyID == string.Empty) NetworkisPartyLeader = true;
				_partyID = name;
				NetworkserverDifficulty = requestingpg.serverDifficulty;
				RebroadcastOpenSceneContext();
			}
			else _partyID = string.Empty;
			TargetOnlinePlayerCount(ObjectHelper.ServerNetworkManager.GetPlayersList().Count_free, ObjectHelper.ServerNetworkManager.GetPlayersList().Count_dungeon, ObjectHelper.ServerNetworkManager.GetPlayersList().Count_dark);
		}
	}
	
	[Command]
	public void CmdDeclineRequest(string fromPlayer) {
		GameObject requestingPlayer = ObjectHelper.GetPlayerByName(fromPlayer);
		PlayerGeneral requestingpg = requestingPlayer != null ? requestingPlayer.GetComponent<PlayerGeneral>() : null;
		if (requestingPlayer != null) requestingpg._partyID = string.Empty;
		_partyID = string.Empty;
		NetworkisPartyLeader = false;
		// start new party
		name_backup = gameObject.name;
		gameObject.name = _partyID = ObjectHelper.RandomPartyName();
	}

	[Command]
	private void CmdInviteParty(string PlayerToInvite) {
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
		if (!NetworkisPartyLeader) return;
		GameObject target = ObjectHelper.GetPlayerByName(newLeader);
		if (target == null) return;
		PlayerGeneral tgt = target.GetComponent<PlayerGeneral>();
		if (tgt._partyID != NetworkpartyID) return;

		string oldLeader = name;
		NetworkisPartyLeader = false;
		tgt.NetworkisPartyLeader = true;
		RpcChatMessage(gameObject, string.Format(LocalizationManager.Localize("party.leader_transferred"), newLeader));
		TargetChatMessage(connectionToClient, gameObject, string.Format(LocalizationManager.Localize("party.you_are_leader"), newLeader));
		RpcChatMessage(target, string.Format(LocalizationManager.Localize("party.new_leader"), oldLeader));
		ObjectHelper.IRC_engine.sendCommand("PART #" + PlayerChannel, false);
		ObjectHelper.IRC_engine.sendCommand("JOIN #" + tgt.PlayerChannel, false);
	}

	[Command]
	public void CmdLeaveParty() {
		ObjectHelper.PartyMembersInThisScene(true, true);
		_partyID = string.Empty;
		NetworkisPartyLeader = false;
		// start new party
		name_backup = gameObject.name;
		gameObject.name = _partyID = ObjectHelper.RandomPartyName();
	}

	[Command]
	public void CmdLocalChat(string msg) {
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
		RpcChatBubble(gameObject, NetChat.StripServerSpeak(msg));
	}

	[Command]
	public void CmdChatSilenceLeft() {
		TargetChatSilenceConfirmed(ObjectHelper.gameObject, LobbyMuteRemaining());
	}

	[Command]
	public void CmdChatBadges(string nick) {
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
		if (ObjectHelper.EntityStats == null) { Debug.Log("DEBUG Networkserver.EntityStats==null [" + ObjectHelper.NetworkInstanceName + "]"); return; }
		// Always accept command 
		ObjectHelper.EntityStats.NetworkAI_level = ai;
		ObjectHelper.EntityStats.NetworkSkill_level = sk;
		ObjectHelper.EntityStats.NetworkNormalCore_level = co;
		ObjectHelper.EntityStats.NetworkBossCore_level = bo;
		ObjectHelper.EntityStats.NetworkMetaCore_level = mo;

	}
	
	[Command]
	public void CmdLogOut() {
		// block deco yield out
		if (ObjectHelper.PlayerGeneral.transform.eulerAngles.z != 0) { TargetChangesByPlayer(ObjectHelper.gameObject, LocalizationManager.Localize("logout_blocked_flipped")); return; }
		ObjectHelper.StartCoroutine(ObjectHelper.ClientShutdownRespectingNetDrain(ObjectHelper.gameObject.GetComponent<NetworkIdentity>().connectionToClient, 2f));
	}

	private string LoginBuild()
	{
		return Application.version;
	}

	[Command]
	public void CmdCheckInPet(int pet_UID) {
		GameObject this_pet = ObjectHelper.GetPet(pet_UID);
		if (this_pet == null) {
			ObjectHelper.LogServer("[ERROR][CheckInPet] null pet");
			return;
		}
		if (this_pet.GetComponent<EntityStats>().Networkpet_master != gameObject.name) {
			// hacker or disconnect and reconnect again before the server disconnected the player client - no consequences if not hacking so just return
			return;
		}
		else {
			if (this_pet.GetComponent<PetInventory>() != null) this_pet.GetComponent<PetInventory>().SaveToDatabase();
			else ObjectHelper.LogServer("[ERROR][CheckInPet][no inventory]");
		}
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
		if (ServerTeleports.TeleportDestinationIsBarred(ObjectHelper.ServerTPController.GetCapedTeleporterByID(hub_id))) return;
		for (int i = 0; i < pets_alive_UID.Count; i++) {
			GameObject this_pet = ObjectHelper.GetPet(pets_alive_UID[i]);
			ObjectHelper.Teleport(this_pet, hub_id);
		}
	}

	[Command]
	public void CmdSceneLoad(bool finished) {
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
		string sessionData = NetworkInstanceKey;
		if (string.IsNullOrEmpty(sessionData)) return;
		string[] parts = sessionData.Split('_');
		if (parts.Length < 6) return;
		string scene = parts[1];
		string gamemode = parts[2];
		DateTime expires;
		if (!DateTime.TryParse(parts[5].Replace(".", ":"), out expires) || DateTime.UtcNow > expires) return;
		string topic = scene + "_" + gamemode;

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

	#endregion //COMMANDS

	#region Tutorial Commands

	[Command]
	public void CmdCompleteTutorial(string tutorial_phase_completed) {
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

    #endregion

    #region Client Stat Tracking

    // Which runtime family the reporting session runs under.
    static int StagePlatform(RuntimePlatform platform)
	{
		switch (platform)
		{
			case RuntimePlatform.Android:              return 1;
			case RuntimePlatform.IPhonePlayer:         return 2;
			case RuntimePlatform.WindowsPlayer:        return 3;
			case RuntimePlatform.OSXPlayer:            return 4;
			case RuntimePlatform.LinuxPlayer:          return 5;
			default:                                   return 0;
		}
	}

	[Command]
	public void CmdTrackClientStat(int statTypeId, int amount)
	{
		ClientStatTracker.TrackFromCommand(ObjectHelper, statTypeId, amount);
	}

	[Command]
	public void CmdReportConnectionSwitch(byte from, byte to, int beforeP95Ms, int afterP95Ms, bool kept)
	{
		ConnectionSwitchReporter.ReportFromCommand(ObjectHelper, from, to, beforeP95Ms, afterP95Ms, kept);
	}

    #endregion
}
