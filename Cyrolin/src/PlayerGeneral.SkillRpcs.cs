/*
 * Relays skill combat effects from the server to every client: impact sound and hit effect, area
 * casts and projectiles. A teleport RPC plays the teleport channel and, for a positive duration,
 * drives the cast bar, closing the local player's item windows when the inventory reports it. A
 * TargetRpc records login-bundle statistics on the owning client. The remaining members are Mirror
 * commands through which the owning client asks the server to act on parties, chat, stats,
 * instances, tutorials, fishing and diagnostics.
 */
using Firebase.Extensions;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

public partial class PlayerGeneral : NetworkBehaviour
{
	/// <summary>
	/// Runs on every client. The same outcome byte goes to both the audio and the visual effect, so
	/// the two stay matched.
	/// </summary>
	[ClientRpc]
	void Rpc_skill_damage_animation(GameObject from, GameObject to, int skillID, byte outcome)
	{
		// Per-skill impact sound at the target.
		if (to != null)
		{
			// The sound is flagged as local only when a caster exists and VfxHits treats it as
			// local; a null caster gives false.
			CombatAudio.SkillImpact(skillID, to.transform.position, outcome, from != null && VfxHits.IsLocal(from));
		}

		// Skill-specific hit effect, keyed by skillID.
		VfxCombat.Instance.SkillImpact(from, to, skillID, outcome);
	}

	[ClientRpc]
	void Rpc_skills_AOE(int skillID, Vector2 place)
	{
		// The caster passed to the effect is always this player's own object, so only the target
		// point comes from the server.
		VfxCombat.Instance.SkillCast(gameObject, skillID, place);
	}

	[ClientRpc]
	void Rpc_skill_projectile(GameObject from, GameObject to, int projectil_id)
	{
		// The projectile id is passed on unchanged; the from and to objects may arrive as null on
		// clients that do not have them spawned.
		VfxCombat.Instance.SkillProjectile(from, to, projectil_id);
	}
    
    [ClientRpc]
    void Rpc_teleporting(float time)
    {
        // The channel effect plays even for a zero or negative time, before the early return
        // below.
        PlayTeleportChannel(time);
        // A time of zero or less skips both the cast bar and the window closing.
        if (time <= 0f) return;
        // Server-driven teleports drive the cast bar.
        this.PlayerSkills.kick_castingBar(time, PlayerSkills.IsAttackCast(-1));
        // Only the local player's client closes its item windows, and only when the inventory
        // exists and TakeTeleportUseClose returns true for the current unscaled time.
        if (isLocalPlayer
            && PlayerInventory != null
            && PlayerInventory.Inventory != null
            && PlayerInventory.Inventory.TakeTeleportUseClose(Time.unscaledTime))
        {
            ItemsWindowController.CloseOwned();
        }
    } 
    
    

    // Server tells the local client how many login-bundle RPC calls this server's
    // profile body fans out into, and how long it took.
    [TargetRpc]
    void TargetLoginBundleReady(NetworkConnection target, int calls, float seconds)
    {
        // Each call overwrites the previous values on the receiving client.
        LoginBundleCalls = calls;
        LoginBundleReadySeconds = seconds;
    }

    /// <summary>
    /// Mirror runs these commands on the server when the client that owns this player object calls
    /// them.
    /// </summary>
    [Command]
    public void CmdOnlinePlayerCount()
    {
    }
    
    [Command]
    public void CmdInstanceRequest(string dungeonname, string gamemode, int tier)
    {
    }

    [Command]
    public void CmdSetTitleInUse(int TitleID) {
    }

    [Command]
    public void CmdBuyIAPTitle(int titleID, int nowPrice) {
    }

    #region PartyManager

    [Command]
    void CmdAcceptParty(string fromPlayer)
    {
    }

    [Command]
    void CmdDeclineRequest(string fromPlayer)
    {
    }

    [Command]
    void CmdInviteParty(string PlayerToInvite)
    {
    }

    [Command]
    public void CmdKickParty(string PlayerToKick)
    {
    }

    [Command]
    void CmdTransferPartyLeader(string newLeader)
    {
    }

    [Command]
    public void CmdLeaveParty()
    {
    }
    #endregion

    #region Speachbubbles
    
    [Command]
    public void CmdLocalChat(string msg)
    {
    }
    
    [Command]
    public void CmdChatBubble(string msg)
    {
    }
	
	[Command]
    public void CmdChatSilenceLeft()
    {
    }

    [Command]
    public void CmdChatBadges(string nick)
    {
    }
    #endregion
    #region Stats
    [Command]
    public void CmdStats(int ai, int sk, int co, int bo, int mo)
    {
    }
    #endregion

    [Command]
    public void CmdLogOut()
    {
    }

    [Command]
    public void CmdCheckInPet(int pet_UID)
    {
    }

    [Command]
    public void CmdTeleportPet(int hub_id)
    {
    }

    [Command]
    public void CmdSceneLoad(bool finished)
    {
    }

    [Command]
    public void CmdAddTestData(int option, string data)
    {
    }
    
    #region Instances
    [Command]
    void CmdInstanceEntry(string key)
    {
    }
    
    [Command]
    public void CmdAcceptInstance()
    {
    }
    
    [Command]
    public void CmdInstanceSelectReward(string selectedOption)
    {
    }
    #endregion

    #region Tutorial
    [Command]
    void CmdCompleteTutorial(string tutorial_phase_completed)
    {
    }

    [Command]
    public void CmdResetTutorial(string tutorialId)
    {
    }

    [Command]
    public void CmdResetAllTutorials()
    {
    }
    #endregion

    #region Fishing
    [Command]
    public void CmdStartFishing(int baitMaterialId, float castDistance, uint fishingSpotNetId, string weather, bool isAFKMode)
    {
    }

    [Command]
    public void CmdCompleteFishing(bool success, bool perfectCatch, bool treasureCaught)
    {
    }

    [Command]
    public void CmdCancelFishing()
    {
    }

    [Command]
    public void CmdFishingReel()
    {
    }
    #endregion

    #region Feedback / Diagnostics

    [Command]
    public void CmdTrackClientStat(int statTypeId, int amount)
    {
    }

    [Command]
    void CmdReportConnectionSwitch(
        byte from, byte to, int beforeP95Ms, int afterP95Ms, bool kept)
    {
    }

    #endregion

    #region Skin Shop

    #endregion
}
