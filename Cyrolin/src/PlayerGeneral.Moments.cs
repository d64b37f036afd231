using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using Cyrolin.UI;
using Cyrolin.UI.Hud;
using UnityEngine.Events;

public partial class PlayerGeneral : NetworkBehaviour
{
	// ---- GatheringProgress.V1 ----
	// A gathered node, as the instanced client and the legacy path both send it.
	[Command]
	void CmdStartGatheringWithProgress(uint nodeNetId) { }

	// Called by the harvesting UI instead of CmdStartGathering. Withholds the command until the new plan is connected,
	// so the same server never serves both shapes for one node.
	public void RequestGathering(uint nodeNetId)
	{
		if (GatherNodeId != nodeNetId)
		{
			// Only a different node resets; a re-send for the same one keeps the bar the server granted.
			GatherStart = GatherEnd = _gatherEnd = 0;
		}
		// Assigned only after the comparison above; assigning first would make every request look
		// like the same node and nothing would reset.
		GatherNodeId = nodeNetId;
		GatheringFeel.Target(nodeNetId);
		if (FeatureOn(GATHER_PROGRESS_CAPABILITY)) CmdStartGatheringWithProgress(nodeNetId);
		else CmdStartGathering(nodeNetId);
	}

	[TargetRpc]
	void TargetGatherProgress(NetworkConnection target, double start, double end, Vector2 origin) { }

	// Moving away from where the gather started cancels the bar.
	internal bool GatherMoved => Vector2.Distance(transform.position, _gatherOrigin) > 0.3f;

	internal float ReadGatherProgress()
	{
		// Also covers the reset state, where _gatherEnd is 0, and keeps the division below from
		// dividing by zero or a negative span.
		if (_gatherEnd <= _gatherStart) return -1f;
		double now = NetworkTime.time;
		// Clearing _gatherEnd makes later reads stop at the first check, so the bar stays gone
		// even if the player steps back.
		if (now >= _gatherEnd || GatherMoved)
		{
			_gatherEnd = 0;
			return -1f;
		}
		// For example, start 10, end 14 and now 11 gives 0.25.
		return Mathf.Clamp01((float)((now - _gatherStart) / (_gatherEnd - _gatherStart)));
	}

	// ---- In-game inbox ----
	public int MailUnread { get; private set; }
	public event Action<string, string, string> MailReplyReceived;
	public event Action<int> MailUnreadChanged;

	// Auth is the connection, never an argument the client could forge. Replies are target-only.
	[Command]
	public void CmdMailSend(string requestId, string json) { }
	[Command]
	public void CmdMailInbox(string requestId, int page) { }
	[Command]
	public void CmdMailRead(string requestId, long mailId) { }
	[Command]
	public void CmdMailCollect(string requestId, long mailId) { }
	[Command]
	public void CmdMailDelete(string requestId, long mailId) { }
	[Command]
	public void CmdMailBlock(string requestId, string name, bool blocked) { }
	[Command]
	public void CmdMailBlockedInbox(string requestId, int page) { }
	[Command]
	public void CmdMailBlocks(string requestId) { }

	// ---- The map's own weather ----
	public MapWeatherState CurrentMapWeather { get; private set; }
	public event Action MapWeatherChanged;

	void ClearMapWeather()
	{
		// A null MapId means nothing is set, so repeated clears raise no event.
		if (CurrentMapWeather.MapId == null) return;
		CurrentMapWeather = default;
		AmbienceLayer.SetMap(null, MapWeatherKind.None);
		MapWeatherChanged?.Invoke();
	}

	public override void OnStartClient()
    {
        base.OnStartClient();
		// A remote player appearing starts a 3 second window on the audio clock in which its
		// arrival sound stays silent.
		if (!isLocalPlayer) NoteMapChanged();
    }

	public void RecordTeleportDestination(Vector3 from, Vector3 to)
	{
		bool changed = IsMapChange(from, to);
		_suppressNextTeleportArrivalSound = changed;
		// An in-map teleport also cancels any window from NoteMapChanged, so a recent map change
		// does not silence it.
		if (!changed) _suppressTeleportArrivalUntil = double.NegativeInfinity;
	}

	// Moves within one map do not suppress the arrival sound.
	public void NoteMapChanged()
		=> _suppressTeleportArrivalUntil = GameAudio.Clock() + 3d;

	/// <summary>
	/// Only x and y are compared; z never makes a map change.
	/// </summary>
	public static bool IsMapChange(Vector3 from, Vector3 to) =>
		ZoneExits.ZoneAt(from.x, from.y) != ZoneExits.ZoneAt(to.x, to.y);

	// The one channel-moment entry.
	public void PlayMomentSound(VfxMoment kind)
	{
		var sound = MomentSound(kind);
		if (sound == null) return;
		// Only teleport arrival uses the suppression flags; the other moments always play their
		// sound.
		if (kind == VfxMoment.TeleportArrival && !ConsumeTeleportArrivalSoundAllowed()) return;
		GameAudio.Play(sound, transform.position, isLocalPlayer);
	}

	bool ConsumeTeleportArrivalSoundAllowed()
	{
		// The local player stays silent while the stored world is not yet ready for the
		// returning-hero update.
		bool restoringStoredWorld = isLocalPlayer && ObjectHelper != null && !ObjectHelper.WorldReadyForReturningHeroUpdate;
		bool suppressed = _suppressNextTeleportArrivalSound || GameAudio.Clock() < _suppressTeleportArrivalUntil || restoringStoredWorld;
		// Both flags clear whether or not this call was suppressed, so one suppression covers at
		// most the next arrival sound.
		_suppressNextTeleportArrivalSound = false;
		_suppressTeleportArrivalUntil = double.NegativeInfinity;
		return !suppressed;
	}

	public void PlayTeleportChannel(float seconds)
	{
		// A superseded cast replaces its channel.
		StopTeleportChannel();
		// Stopping comes first, so a call with zero or negative seconds works as a plain stop.
		if (seconds <= 0f) return;
		_teleportChannel = VfxPlayer.Instance.Play("teleport_channel",
			new VfxSpot { Follow = transform, Anchor = VfxAnchor.Body, Local = isLocalPlayer }, seconds);
		_teleportChannelSound = GameAudio.PlayLoop(TeleportChannelSound, transform, 0.25f, 1f);
		if (_teleportChannelSound != 0)
			_teleportChannelSoundEnd = StartCoroutine(StopTeleportChannelSoundAfter(seconds)); // No-op SFX have no child GameObject to destroy.
	}

	IEnumerator StopTeleportChannelSoundAfter(float seconds)
	{
		yield return new WaitForSecondsRealtime(seconds);
		// Cleared before the stop call so StopTeleportChannelSound does not try to stop the
		// coroutine that is running it.
		_teleportChannelSoundEnd = null;
		StopTeleportChannelSound();
	}

	void StopTeleportChannelSound()
	{
		// The pending timer is stopped first so a timer left from an earlier channel cannot later
		// stop a newer loop.
		if (_teleportChannelSoundEnd != null)
		{
			StopCoroutine(_teleportChannelSoundEnd);
			_teleportChannelSoundEnd = null;
		}
		if (_teleportChannelSound != 0)
		{
			GameAudio.StopLoop(_teleportChannelSound, 0.25f);
			_teleportChannelSound = 0;
		}
	}

	public void StopTeleportChannel()
	{
		StopTeleportChannelSound();
		// The handle is reset to None after stopping, so a second stop does nothing.
		if (!_teleportChannel.IsValid) return;
		VfxPlayer.Instance.Stop(_teleportChannel, true);
		_teleportChannel = VfxHandle.None;
	}

	// Effect and row for each moment. Declared outside the wire layer so the editor can preview what the client plays.
	public static string MomentEffect(VfxMoment moment, out int row)
	{
		// Only ManaPotion uses row 1; every other moment, including unknown ones, gets row 0.
		row = moment == VfxMoment.ManaPotion ? 1 : 0;
		switch (moment)
		{
			case VfxMoment.TeleportArrival: return "teleport_arrival";
			case VfxMoment.MapWarp: return "map_warp";
			case VfxMoment.Respawn: return "respawn";
			case VfxMoment.Revive: return "revive";
			case VfxMoment.PvpKill: return "wo_pvp_kill";
			// One effect, two colors.
			case VfxMoment.HealthPotion:
			case VfxMoment.ManaPotion: return "po_drink";
			default: return null;
		}
	}

	public static string MomentSound(VfxMoment moment) => moment switch
	{
		VfxMoment.TeleportArrival => "action_portal_enter",
		VfxMoment.HealthPotion or VfxMoment.ManaPotion => "action_potion_drink",
		_ => null,
	};

	void PlayPetSummon()
	{
		VfxPlayer.Instance.Play("pet_summon", PetSummonSpot(VfxTarget.Get(transform).Feet, isLocalPlayer), -1f);
	}

	// The magnetic field rises where the player stands, not a fixed height above the body's anchor.
	public static VfxSpot PetSummonSpot(Vector3 feet, bool local) =>
		new() { Position = new Vector2(feet.x, feet.y), Anchor = VfxAnchor.World, Row = 0, Local = local };

	public OrbEventSnapshot OrbEvents { get; private set; }
	public double OrbEventsElapsed =>
		Math.Max(0.0, Time.realtimeSinceStartupAsDouble - _orbEventsReceivedAt);
	/// <summary>
	/// Server-reported age plus local time since receipt; for example, age 30 received 61 seconds
	/// ago gives 91, which is stale.
	/// </summary>
	public bool OrbEventsStale =>
		OrbEvents != null && OrbEvents.available && OrbEvents.ageSeconds + OrbEventsElapsed > 90d;
	/// <summary>
	/// Extrapolates the server clock by local elapsed time, and is 0 when there is no snapshot.
	/// </summary>
	public double OrbEventsNow => OrbEvents == null ? 0.0 : OrbEvents.now + OrbEventsElapsed;
	void ClearOrbEventSnapshot()
	{
		OrbEvents = null;
		_orbEventsReceivedAt = 0;
	}
	PersonalElementVisuals PersonalVisuals()
	{
		// Unity's null check also matches a destroyed component, which is then added again.
		if (_personalVisuals == null) _personalVisuals = gameObject.AddComponent<PersonalElementVisuals>();
		return _personalVisuals;
	}

	[Command]
	public void CmdSummonPet(int uid) { }

	[Command]
	public void CmdPortalEntryConfirm(uint portalId, uint promptToken, bool confirm) { }

	// The first-play prompt: the caption and its line, ready together.
	internal static (string caption, string text) FirstReportTipCopy()
	{
		string language = Assets.SimpleLocalization.LocalizationManager.Language;
		// The copy is cached per language and rebuilt when the language changes.
		if (_firstReportTipText == null || language != _firstReportTipLanguage)
		{
			_firstReportTipLanguage = language;
			_firstReportTipCaption = ArmoryLocalizationHelper.LocalizeWithFallback("ui.bugreport.entry", "Report");
			_firstReportTipText = ArmoryLocalizationHelper.LocalizeWithFallback("ui.bugreport.tips.first", "Something odd? Tap the beetle to tell us.");
		}
		return (_firstReportTipCaption, _firstReportTipText);
	}

	internal bool ReportTeachingOn => FeatureOn(REPORT_REMINDER_CAPABILITY);

	internal void QueueFirstReportTip()
	{
		if (!_firstReportTipShown && ReportTeachingOn) _firstReportTipPending = true;
	}

	// One tip shows per session.
	internal bool ShowFirstReportTip(bool alive, string openPanel)
	{
		// Returns without clearing the pending flag, so a queued tip waits until these conditions
		// hold.
		if (!alive || !string.IsNullOrEmpty(openPanel) || !ReportTeachingOn) return false;
		double now = Time.realtimeSinceStartupAsDouble;
		if (_firstReportTipPending && CanShowReportTip(now) && !MessageOrder.StepWaits(ObjectHelper))
		{
			_firstReportTipPending = false;
			_firstReportTipShown = true;
			// The 5 seconds run from the first show, and time hidden by combat or panels still
			// counts.
			_firstReportTipUntil = now + 5d;
			BugReportPanelController.Instance?.HighlightReportEntry();
		}
		// Conditions are checked on every call, so the tip hides during a fight or an open panel
		// without extending its window.
		return _firstReportTipShown && now < _firstReportTipUntil && CanShowReportTip(now) && !MessageOrder.StepWaits(ObjectHelper);
	}

	/// <summary>
	/// A missing EventSystemManager counts as no open windows.
	/// </summary>
	bool CanShowReportTip(double now) =>
		!IsInCombat && now - _lastReportCombat >= REPORT_TIP_QUIET_SECONDS &&
		(EventSystemManager.Instance == null || !EventSystemManager.Instance.HasActiveUIWindows());

	bool HasRecentReport(double now) => now - _lastReportSentAt < REPORT_TIP_AFTER_SEND_SECONDS;

	IEnumerator CheckReportReminderRoutine()
	{
		// Let login settle before asking. Never retry an account miss in a tight loop.
		yield return new WaitForSecondsRealtime(300f);
		WaitForSecondsRealtime wait = new WaitForSecondsRealtime(1f);
		double nextRequest = 0d;
		while (isLocalPlayer && server_load_finish)
		{
			double now = Time.realtimeSinceStartupAsDouble;
			// Comparing with true treats missing configs as tips turned off.
			if (ReportTeachingOn && ObjectHelper?.UserConfigs?.ReportTipsEnabled == true &&
				CanShowReportTip(now) && TryGetComponent(out PlayerDeath playerDeath) && !playerDeath.isPlayerDead)
			{
				var notices = ObjectHelper.NotificationHandler?.Notices;
				// The cached sign never sits above an announcement, a popup, or a reward's own display.
				if (_reportReminderPending && !HasRecentReport(now) && notices != null && notices.Current == null && !MessageOrder.RewardsShowing)
				{
					// Pending stays true when the enqueue fails, so it is retried on the next
					// one-second pass.
					_reportReminderPending = !EnqueueReportReminder(notices, () =>
						CanShowReportTip(Time.realtimeSinceStartupAsDouble) && !HasRecentReport(Time.realtimeSinceStartupAsDouble) &&
						playerDeath != null && !playerDeath.isPlayerDead && ReportTeachingOn &&
						ObjectHelper?.UserConfigs?.ReportTipsEnabled == true);
				}
				// The server decides whether the reminder is due.
				if (now >= nextRequest && DateTime.UtcNow.Date != _checkedReportDay)
				{
					// Requests go out at most once every 60 seconds, and only while
					// _checkedReportDay differs from today's UTC date.
					nextRequest = now + 60d;
					CmdCheckReportReminder();
				}
			}
			yield return wait;
		}
		// The field no longer points at the finished routine.
		_reportReminderRoutine = null;
	}

	// The tip's one message, handed to the HUD's own tip lane. The lane repeats its condition
	// while the line is up, so it vanishes the moment a fight, panel, or popup begins — and the
	// predicate still decides whether the player is up at all.
	internal static bool EnqueueReportReminder(HudNoticeQueue notices, Func<bool> visible) =>
		notices.TryEnqueueTipOnce(REPORT_REMINDER_KEY,
			() => ArmoryLocalizationHelper.LocalizeWithFallback(REPORT_REMINDER_KEY, "Saw a bug? Tap the beetle to tell us."),
			visible, "bug_report_v3");

	[Command]
	void CmdCheckReportReminder() { }

	// ---- In-game marketplace ----
	// Auth is this command's own connection. Sequence echoes navigation and request_id makes mutations idempotent.
	public event Action<int, string, string, string> TradeReadReceived;
	public event Action<string, string, string> TradeResultReceived;
	[Command] public void CmdTradeSearch(int seq, string json) { }
	[Command] public void CmdTradeMine(int seq) { }
	[Command] public void CmdTradeQuote(int seq, int itemUid) { }
	[Command] public void CmdTradeHistory(int seq, int itemId, int upgrade, int quality) { }
	[Command] public void CmdTradeList(string requestId, int itemUid, int price,
		string message, bool premium, int rateBpShown) { }
	[Command] public void CmdTradeBuy(string requestId, long listingId, int priceSeen) { }
}
