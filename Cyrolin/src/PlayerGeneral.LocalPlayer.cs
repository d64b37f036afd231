/*
 * Sets up and tears down the client side of the locally owned hero in a Mirror networked game.
 * OnStartLocalPlayer runs when this client owns the hero: it sets rule flags from server feature
 * checks, binds the gameplay camera, sends sign-in and client stats, and picks manual or
 * pathfinding movement from a saved preference. OnStopLocalPlayer, OnStopClient and OnDestroy undo
 * the shared state it set, so a later hero starts from legacy defaults. Change handlers that take
 * old and new values keep difficulty, title, party and season in step with their chat and UI.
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

public partial class PlayerGeneral : NetworkBehaviour {

	// * * * * * * * * * CLIENT * * * * * * * * *
	public override void OnStartLocalPlayer()
    {
		PlayerCam.LocalHeroStarted(GetComponent<Rigidbody2D>());
		NetDebug.LoginAt = Time.realtimeSinceStartup;
		// Each flag is inverted, so legacy behaviour stays on unless the server enables the
		// feature. OnStopLocalPlayer sets every one of these back to legacy.
		MinionRules.UsePreviousWildRoster = !FeatureOn("minion_wild_roster_v2");
		ObjectHelper?.ItemDatabase?.SetLegacyKarmaResetPotionLevel(!FeatureOn("karma_reset_level_one"));
		PotionPercentHeal.UseLegacyHealEnchantRules = !FeatureOn("heal_enchant_limits_v1");
		PotionPercentHeal.UseLegacyEnchantFixes = !FeatureOn("enchant_fixes_v2");
		ObjectHelper?.arm_enchant_descriptions();
		ItemLinkNames.Forget();
		SceneManager.sceneLoaded += StorySceneNpcs.OnSceneLoaded;
		StorySceneNpcs.ApplyLoaded(FeatureOn("story_npc_roster_v1"));
		// The old and new values differ and the new one is empty, so this takes UpdateParty's
		// leave branch: it resets the reward tier, drops any party channel and clears party lists.
		UpdateParty("oldnewid", string.Empty);
		UpdatePartyLeader(true, false);
		ObjectHelper.updateInstanceStatistics("hide", null, null);
		pets_alive_UID.Callback += ObjectHelper.update_pet_list;
		// A stored instance key is sent once and then cleared, so a later start does not enter the
		// instance again.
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
		// A camera tracked for another hero is dropped here, so the lookup below resolves this
		// hero's own camera.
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

			// If the resolved camera is the one already tracked, a different prefab camera on this
			// hero is destroyed. Otherwise the resolved camera becomes the tracked one.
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


		// A music failure is only logged, so the rest of the bootstrap still runs.
		try
		{
			GameAudio.PlayMusic("normal_music", 0f);
		} catch (Exception e) {
			Debug.LogWarning("Could not play music: " + e.Message);
		}
        ObjectHelper.IAPmanager?.BeginPurchaseSession(ObjectHelper.GuestLoginToken);
        // The token is marked used only after the purchase session has been started with it.
        ObjectHelper.MarkLoginTokenUsed();

		int platform = StagePlatform(Application.platform);
		// StagePlatform returns 0 for platforms it does not map, and those are not reported.
		if (platform != 0) CmdTrackClientStat(STAGE_PLATFORM_CAPABILITY, platform);

		PlayerAccountInfo.CmdsignIn(ObjectHelper.login_token, ObjectHelper.ServerManager.client_for_game_version, SystemInfo.deviceUniqueIdentifier, LoginBuild());

		CmdTrackClientStat(-6385, 1);

		CmdTrackClientStat(TOWN_REFUSAL_TEXT_CAPABILITY, 1);

		ObjectHelper.LocalPlayerObject = this.gameObject;
		VfxPlayer.Instance.LocalPlayer = this.gameObject.transform;
		PreloadWorldFamilies();
		ObjectHelper.PlayerStats = PlayerStats;
		FrontDoorLoad.Get(ObjectHelper).Progress = 0f;
		
		ObjectHelper.update_pet_list((SyncList<int>.Operation)1, 0, 0, 0); // force pet list display when opening the UI for the first time after scene load

		
		
		// Looks up the object by name. If no "NetworkManager" object exists, GetComponent throws
		// and the rest of setup is skipped.
		ServerNetworkManager = GameObject.Find("NetworkManager").GetComponent<ServerNetworkManager>();
		// Defaults to 1. A value of 0 gives manual movement with the D-pad, and 1 gives manual
		// movement without it. Any other value, such as 2, turns on AIPath with the grid mover
		// following this hero.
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
		// On remote copies, objects meant only for the local player are destroyed and the fog
		// revealer is stopped, so other heroes do not reveal fog on this client.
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
		// Pairs with the += in OnStartLocalPlayer. Without it, each new local hero would add
		// another scene-loaded handler.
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

	/// <summary>
	/// Disables the shared grid mover only while it still targets this hero. A mover already
	/// retargeted to another hero keeps running.
	/// </summary>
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

	/// <summary>
	/// The change event fires only when the state was non-null. Cleanup that runs from several stop
	/// paths therefore notifies only once.
	/// </summary>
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

    /// <summary>
    /// Repeats the stop cleanup for objects destroyed without a stop callback.
    /// ReleaseMovementGraphTarget and ClearActiveEventsState do nothing on a second call.
    /// </summary>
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
		// Only the local player stores the difficulty and preloads hazard effects when the server
		// is tiered.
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
		// Stores the new title and then rebuilds the equipped title display from it.
		NetworkPlayerTitleInUse = newTitle;
		LoadEquippedTitle();
	}

	private void UpdateMilestoneIcon(int oldIndex, int newIndex)
	{
		NetworkMilestoneIconIndex = newIndex;
	}

	private void UpdateParty(string oldnewpartyid, string newPartyid)
	{
		// Any change resets the tier, including joining, leaving or switching parties.
		if (oldnewpartyid != newPartyid) ResetPartyRewardTier();  // the earning tier belongs to the party
		// Joining a different party clears the flag, so leaving it later shows the "party ended"
		// notice unless something sets the flag first.
		if (newPartyid != string.Empty && oldnewpartyid != newPartyid) partyExitHasLine = false;
		if (isLocalPlayer)
		{
			if (newPartyid != string.Empty)
			{
				// When the server names the room, the stored room is joined. Otherwise a channel
				// is prepared from the party ID.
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
				// Finds the channel by the server room name when one is known, and otherwise by
				// the user-facing name "Party".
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
			// Raid state is checked against the party ID field, not the new value passed in.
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
			// Bound badges are refreshed only on the owning client when the season changes.
			PlayerInventory.RefreshBoundBadgesForSeasonChange(newSeason);
        }
    }

    #region COMMANDS

	private string LoginBuild()
	{
		// The build version sent with sign-in is the application's version string.
		return Application.version;
	}

	#endregion //COMMANDS

	#region Tutorial Commands

    #endregion

    #region Client Stat Tracking

    // Which runtime family the reporting session runs under.
    static int StagePlatform(RuntimePlatform platform)
	{
		// Android gives 1, iPhone 2, Windows 3, macOS 4 and Linux 5. Everything else, such as the
		// editor, gives 0, which OnStartLocalPlayer does not send.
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

    #endregion
}
