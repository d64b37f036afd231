using Mirror;
using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// The player's level, class, vitals and derived stats, kept by the server in SyncVars. For the
/// local player it also carries the stat panel traffic: it asks the server to start or stop
/// sending when PlayerStatsCache wants it, and hands every sheet that arrives to the cache.
/// </summary>
public class PlayerStats : NetworkBehaviour
{
	/// <summary>
	/// Any is the class-free value used by items; nothing is a hero who has not picked a class.
	/// The order is used as an index, Any first.
	/// </summary>
	public enum PlayerClass
	{
		Any,
		Hunter,
		Wizard,
		Paladin,
		Warrior,
		nothing
	}

	/// <summary>Trainable stats, in stat index order.</summary>
	public enum stat_names
	{
		STR,
		DEX,
		INT,
		STA,
		WIS,
		DEF,
		MDEF,
		AGI
	}

	/// <summary>Difficulty echo: step, unlocked, kills, quality limit, table version.</summary>
	public static event Action<int, int, int, int, int> OnDifficultyState;

	[SyncVar(hook = nameof(OnLevelChanged))]
	public int PlayerLevel;
	// A ClassesCatalog wire name; empty before a class is picked.
	[SyncVar(hook = nameof(OnClassChanged))]
	public string PlayerSelectedClass;
	[SyncVar(hook = nameof(OnRebirthsChanged))]
	public int Total_rebirths;
	// What other players are shown on the nameplate.
	[SyncVar]
	public int RebirthsVisible;
	[SyncVar]
	public int DifficultyStepVisible;

	[SyncVar(hook = nameof(OnHPChanged))]
	public float CurrentHP;
	[SyncVar(hook = nameof(OnVitalsChanged))]
	public float MaxHealth;
	[SyncVar(hook = nameof(OnVitalsChanged))]
	public float CurrentMP;
	[SyncVar(hook = nameof(OnVitalsChanged))]
	public float MaxMana;

	[SyncVar]
	public long CurrentEXP;
	// EXP gained inside the current level, and what the whole level takes.
	[SyncVar]
	public long thisLevelExp;
	[SyncVar]
	public long Exp100;
	// Total EXP the next level needs; long.MaxValue at the level cap.
	[SyncVar]
	public long nextLevelExp;

	[SyncVar]
	public float Damage_str;
	[SyncVar]
	public float Damage_int;
	[SyncVar]
	public float AutoAttackRange;
	[SyncVar]
	public float AutoAttackSpeed;
	[SyncVar]
	public float SkillRange;
	[SyncVar]
	public float PlayerEnemySelectionRange;
	// Percent off cooldowns and cast times.
	[SyncVar]
	public float CD_reduction;
	[SyncVar]
	public float casting_reduction;
	[SyncVar(hook = nameof(OnAllowRespawnChanged))]
	public bool allow_respawn;

	[SyncVar]
	public string vip_sub_plan_name;
	[SyncVar]
	public string vip_next_billing_time;

	/// <summary>Worn enchant id to the number of worn pieces that carry it.</summary>
	public Dictionary<int, int> enchants_grouped = new Dictionary<int, int>();

	/// <summary>Set by the player's nameplate.</summary>
	public PlayerTag Tag;

	// The wire name's place in ClassesCatalog gives the class.
	public PlayerClass PlayerSelectedClass_now
	{
		get
		{
			int index = Array.IndexOf(ClassesCatalog.WireNames, PlayerSelectedClass);
			return index < 0 ? PlayerClass.nothing : Enum.Parse<PlayerClass>(ClassesCatalog.Names[index]);
		}
	}

	public float NetworkCurrentMP
	{
		get { return CurrentMP; }
		set { CurrentMP = value; }
	}

	public static int AsInt(stat_names stat) => (int)stat;

	public static long RoundExp(double exp) => (long)Math.Round(exp);

	public static int getLevelfromExp(long exp, int rebirths) => ProgressionLimits.LevelFromExp(exp, rebirths);

	public override void OnStartLocalPlayer()
	{
		PlayerStatsCache cache = PlayerStatsCache.Instance;
		cache.SubscribeRequested += CmdSubscribeStatsPanel;
		cache.UnsubscribeRequested += CmdUnsubscribeStatsPanel;
		cache.SetPlayerLevel(PlayerLevel);
		cache.SetPlayerClass(PlayerSelectedClass);
		cache.SetTotalRebirths(Total_rebirths);
		cache.SetVitals(CurrentHP, MaxHealth, CurrentMP, MaxMana);
		GetComponent<PlayerStatistics>().Changed += OnStatisticsChanged;
	}

	public override void OnStopLocalPlayer()
	{
		PlayerStatsCache.Instance.SubscribeRequested -= CmdSubscribeStatsPanel;
		PlayerStatsCache.Instance.UnsubscribeRequested -= CmdUnsubscribeStatsPanel;
		GetComponent<PlayerStatistics>().Changed -= OnStatisticsChanged;
	}

	// The account statistics the server keeps reach the panel's Account section.
	void OnStatisticsChanged()
	{
		PlayerStatistics statistics = GetComponent<PlayerStatistics>();
		PlayerStatsCache.Instance.NotifyAccountStats(statistics.Data, statistics.LastUpdatedUtc);
	}

	void Update()
	{
		// Deferred resyncs and expired unsubscribes happen only in Tick.
		if (isLocalPlayer) PlayerStatsCache.Instance.Tick(Time.unscaledTime);
	}

	void OnLevelChanged(int oldLevel, int newLevel)
	{
		if (isLocalPlayer) PlayerStatsCache.Instance.SetPlayerLevel(newLevel);
	}

	void OnClassChanged(string oldClass, string newClass)
	{
		if (isLocalPlayer) PlayerStatsCache.Instance.SetPlayerClass(newClass);
	}

	void OnRebirthsChanged(int oldRebirths, int newRebirths)
	{
		if (isLocalPlayer) PlayerStatsCache.Instance.SetTotalRebirths(newRebirths);
	}

	void OnVitalsChanged(float oldValue, float newValue)
	{
		if (isLocalPlayer) PlayerStatsCache.Instance.SetVitals(CurrentHP, MaxHealth, CurrentMP, MaxMana);
	}

	// The hero dies at 0 HP and is back when HP returns.
	void OnHPChanged(float oldHP, float newHP)
	{
		OnVitalsChanged(oldHP, newHP);
		PlayerDeath death = GetComponent<PlayerDeath>();
		if (newHP <= 0f) death.triggerPlayerDeath();
		else if (death.isPlayerDead) death.triggerRevival();
	}

	void OnAllowRespawnChanged(bool oldValue, bool newValue) => GetComponent<PlayerDeath>().OnRespawnStateChanged(newValue);

	#region Commands

	[Command]
	public void CmdSetDifficulty(int step, int version)
	{
	}

	[Command]
	public void CmdRebirthNow(int confirm)
	{
	}

	[Command]
	public void CmdRequestRebirthState(int submittedRebirths)
	{
	}

	[Command]
	public void CmdSaveCustomStats(int[] levelStats, int[] rebirthStats)
	{
	}

	[Command]
	public void CmdChangeClassWithGems(string selectedClass)
	{
	}

	[Command]
	public void CmdPlayerCurrentSelectedClass(string selectedClass)
	{
	}

	/// <summary>Asks the server to send the stat panel sections for this protocol.</summary>
	[Command]
	public void CmdSubscribeStatsPanel(int protocol)
	{
	}

	[Command]
	public void CmdUnsubscribeStatsPanel()
	{
	}

	#endregion

	#region TargetRpc callbacks

	[TargetRpc]
	public void TargetStatSheet(NetworkConnection target, StatSheetDto sheet)
	{
		PlayerStatsCache.Instance.IngestSheet(sheet);
	}

	[TargetRpc]
	public void TargetElementSheet(NetworkConnection target, ElementSheetDto sheet)
	{
		PlayerStatsCache.Instance.IngestElements(sheet);
	}

	[TargetRpc]
	public void TargetSkillBuffTimers(NetworkConnection target, BuffTimersDto timers)
	{
		PlayerStatsCache.Instance.IngestSkillBuffs(timers, Time.unscaledTime);
	}

	[TargetRpc]
	public void TargetStatSpendResult(NetworkConnection target, StatSpendResultDto result)
	{
		PlayerStatsCache.Instance.IngestSpendResult(result);
	}

	[TargetRpc]
	public void TargetStatCore(NetworkConnection target, float[] statHash)
	{
		PlayerStatsCache.Instance.IngestCore(statHash);
	}

	[TargetRpc]
	public void TargetStatPoints(NetworkConnection target, int[] levelStats, int freeLevel, int[] rebirthStats, int freeRebirth)
	{
		PlayerStatsCache.Instance.IngestPoints(levelStats, freeLevel, rebirthStats, freeRebirth);
	}

	[TargetRpc]
	public void TargetStatTraining(NetworkConnection target, float[] statEffects, long[] trainingExp, int[] funnelBasisPoints)
	{
		PlayerStatsCache.Instance.IngestTraining(statEffects, trainingExp, funnelBasisPoints);
	}

	[TargetRpc]
	public void TargetDifficultyState(NetworkConnection target, int step, int unlocked, int kills, int qualityLimit, int tableVersion)
	{
		PlayerStatsCache.Instance.SetDifficultyState(new PlayerStatsCache.PlayerStatsDifficultySnapshot
		{
			step = step,
			unlocked = unlocked,
			kills = kills,
			qualityLimit = qualityLimit,
			tableVersion = tableVersion
		});
		OnDifficultyState?.Invoke(step, unlocked, kills, qualityLimit, tableVersion);
	}

	#endregion
}
