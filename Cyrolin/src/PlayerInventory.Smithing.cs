/*
 * Client side of the smithing, smith kit, totem orb, trade offer and trash mark features on the
 * player's inventory. Smithing helpers work out bar costs and kit reach from SmithingRules, and
 * kit text is built from the same numbers. Command stubs write their arguments in a fixed order
 * and send them to the server; replies come back through PublishSmithResult, ApplyServerOffer and
 * ReceiveTotemOrbFeedback. Totem orb requests and trade offers keep local pending state,
 * timestamps and counters, so the UI can tell a sent request from an answered one. Trash marks are
 * queued locally and flushed after a one-second debounce.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using Firebase.Auth;
using Firebase.Extensions;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UIElements;

public partial class PlayerInventory : NetworkBehaviour
{
	/// <summary>
	/// Works out which bar a smith action needs, how many it costs and how many the player holds.
	/// Returns true only when the matching server switch is on, both item arguments are present, a
	/// bar material resolves and the cost is positive.
	/// </summary>
	internal static bool TrySmithBarCost(Inventory inventory, SmithAction action, InventoryItem item, Item definition, out material.material_translation bar, out long cost, out int held)
	{
		// The out values are set first, so every false return still leaves them defined: a default
		// bar and zero cost and held.
		bar = material.material_translation.eventA;
		cost = held = 0;
		PlayerInventory inv = inventory != null ? inventory.PlayerInventory : null;
		// Upgrade has its own switch and all other actions share the smithing switch. A null
		// inventory falls to false here, so inv is non-null below.
		if (!(action == SmithAction.Upgrade
			  ? (inv?.SmithUpgradeServerOn ?? false)
			  : (inv?.SmithingServerOn ?? false)))
			return false;
		if (item == null || definition == null)
			return false;
		if (!inv.SmithBarFor(item, definition, out bar))
			return false;
		// The item's mark is read from its metadata only for corrupting actions; every other
		// action prices as mark 0.
		int mark = SmithingRules.Corrupting(action) ? SmithingRules.ReadMark(item.meta_data).w : 0;
		cost = SmithingRules.BarCost(action, item.itemUpgrade, mark);
		material.material_translation m = bar;
		// Held is the Amount_held of the first material entry for this bar, or 0 when there is
		// none or the list is null.
		held = inventory.MaterialsList?.Find(x => x != null && x.Material_name == m)?.Amount_held ?? 0;
		return cost > 0;
	}
	public bool SmithBarFor(InventoryItem item, Item definition, out material.material_translation bar)
	{
		// When the feature flag is on, the graded high bar table is used; when it is off or there
		// is no PlayerGeneral, the basic table is used.
		bool high = PlayerGeneral?.FeatureOn("smith_grade_bars_v1") ?? false;
		int tier = SmithingRules.ItemTier(definition, item.quality);
		return SmithingRules.BarMaterialFor(SmithingRules.Grade(tier), high, out bar);
	}
	/// <summary>
	/// Strips markup tags and trims, so "&lt;b&gt;Bar&lt;/b&gt;" becomes "Bar". A null name gives
	/// an empty string.
	/// </summary>
	private static string PlainBarName(string name) => Regex.Replace(name ?? "", "<[^>]*>", "").Trim();

	public override void OnStopClient()
	{
		// Clears both smithing switches when the client stops, so a later session starts with them
		// off until the server sets them again.
		SmithUpgradeServerOn = false;
		SetSmithingState(false, 0);
		base.OnStopClient();
	}

	// Smith kits ride with Smithing; their own switch is optional, default off.
	public bool SmithKitsServerOn => SmithingServerOn && (PlayerGeneral?.FeatureOn("smith_kits_v1") ?? false);

	// The kits that work a gear point, best fit first.
	public static List<InventoryItem> FittingKits(Inventory inventory, SmithAction action, int tier)
	{
		// Returns a fresh empty list when there is no inventory, so callers can always enumerate
		// the result.
		if (inventory?.InventoryList == null) return new List<InventoryItem>();
		// A kit qualifies only if its item ID maps to this action, its UID is not locked and its
		// metadata fits the tier. The highest-level kit comes first, and among equal levels the
		// lower g value comes first.
		return inventory.InventoryList
			.Where(i => i != null
				&& SmithingRules.KitActionOf(i.itemID) == action
				&& !inventory.locked_items_UID.Contains(i.itemUniqueID)
				&& SmithingRules.KitFits(action, SmithingRules.ReadKit(i.meta_data), tier))
			.OrderByDescending(i => SmithingRules.ReadKit(i.meta_data).lv)
			.ThenBy(i => SmithingRules.ReadKit(i.meta_data).g)
			.ToList();
	}

	/// <summary>
	/// The first-try chance is the success chance times the lock chance, taken at the kit's level
	/// against the level needed for the kit's top tier, with the same slot assumed. Returns 0 when
	/// the kit fits no tier.
	/// </summary>
	public static double KitFirstTryCorruptionChance(SmithAction action, SmithKit kit)
	{
		int top = SmithingRules.KitTopTier(action, kit);
		if (top < 0) return 0;
		int needed = SmithingRules.NeededLevel(action, top);
		return SmithingRules.SuccessChance(action, kit.lv, needed, sameSlot: true)
			* SmithingRules.LockChance(action, kit.lv, needed, 0);
	}

	public static string KitFirstTryConditions(SmithAction action)
	{
		string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
		string s = L("ui.smith.kit.first_try_best", "First try on the best gear it fits");
		// Enchant moves add the matching-slots condition after the shared one, joined with a
		// middle dot.
		if (action == SmithAction.EnchantMove)
			s += " · " + L("ui.smith.kit.matching_slots", "Matching slots");
		return s;
	}

	// Gear point a kit works through: a level below the level-100 tier,
	// a quality on level-100 gear.
	public static int KitGearTop(SmithAction action, SmithKit kit, out bool level100)
	{
		// Tiers below 10 are read as levels. For example, top tier 3 gives 3 * 10 + 9 = 39. A
		// negative top returns -1, and level100 is still set to false in that case.
		int top = SmithingRules.KitTopTier(action, kit);
		level100 = top >= 10;
		if (top < 0) return -1;
		if (!level100) return top * 10 + 9;
		// A kit that fits tier 200 returns the highest quality. Otherwise the scan walks down from
		// there and returns the first quality whose tier on Level100Gear is within the kit's top.
		// It returns 0 if no quality qualifies.
		if (SmithingRules.KitFits(action, kit, 200)) return 247;
		for (int q = 247; q > 0; q--)
			if (SmithingRules.ItemTier(Level100Gear, q) <= top)
				return q;
		return 0;
	}

	public static string KitWorksOn(SmithAction action, SmithKit kit)
	{
		string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
		int gear = KitGearTop(action, kit, out bool level100);
		// A negative gear point means the kit fits nothing, so the tooltip says so instead of
		// formatting a number.
		if (gear < 0) return L("ui.smith.kit.tip.none", "Works on no gear.");
		return string.Format(
			L(level100 ? "ui.smith.kit.tip.quality" : "ui.smith.kit.tip.level", level100 ? "Works on all gear up to quality {0}." : "Works on gear up to level {0}."), gear);
	}

	// Band count and the tile's gear-point label.
	public static string KitTileMark(InventoryItem item, out int band)
	{
		// Band stays 0 whenever the method returns null.
		band = 0;
		SmithAction action = item != null ? SmithingRules.KitActionOf(item.itemID) : SmithAction.None;
		SmithKit kit = action == SmithAction.None ? null : SmithingRules.ReadKit(item.meta_data);
		if (kit == null) return null;
		int gear = KitGearTop(action, kit, out bool level100);
		if (gear < 0) return null;
		int top = SmithingRules.KitTopTier(action, kit);
		// Band counts how many KIT_BAND_TIERS thresholds the top tier reaches. A kit that fits
		// tier 200 is then forced to 4 whatever the count was.
		foreach (int red in KIT_BAND_TIERS)
			if (top >= red) band++;
		if (SmithingRules.KitFits(action, kit, 200)) band = 4;
		// The label uses the same gear point as the tooltip: a quality for level-100 reach, a
		// level otherwise.
		return string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(level100 ? "ui.smith.kit.tile.quality" : "ui.smith.kit.tile.level", level100 ? "Q{0}" : "Lv{0}"), gear);
	}

	public static string KitWorksOn(InventoryItem item)
	{
		// Items that are not kits, or whose metadata gives no kit, return null instead of tooltip
		// text.
		SmithAction action = item != null ? SmithingRules.KitActionOf(item.itemID) : SmithAction.None;
		SmithKit kit = action == SmithAction.None ? null : SmithingRules.ReadKit(item.meta_data);
		return kit == null ? null : KitWorksOn(action, kit);
	}

	// Tooltip body for one kit instance: material + level, the works-on
	// reach, the first-try chance with its conditions.
	public static string SmithKitDescription(InventoryItem item)
	{
		string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
		SmithAction action = item != null ? SmithingRules.KitActionOf(item.itemID) : SmithAction.None;
		SmithKit kit = action == SmithAction.None ? null : SmithingRules.ReadKit(item.meta_data);
		if (kit == null) return null;
		int top = SmithingRules.KitTopTier(action, kit);
		// The bar name comes from the localized material name with its markup stripped. The enum
		// name is the fallback, and "-" is shown when the kit's grade maps to no bar.
		string bar = SmithingRules.BarMaterial(kit.g, out material.material_translation m)
			? PlainBarName(L("material.name." + ((int)m).ToString(), m.ToString()))
			: "-";
		string works = KitWorksOn(action, kit);
		// A kit with no top tier shows no chance line. Otherwise the chance is shown as a percent
		// with at most one decimal, for example 0.125 becomes "12.5".
		string chance = top < 0
			? ""
			: string.Format(L("ui.smith.try_corruption", "Corruption chance: {0}%"), (KitFirstTryCorruptionChance(action, kit) * 100).ToString("0.#")) + "\n"
				+ KitFirstTryConditions(action) + "\n";
		return string.Format(L("ui.smith.kit.tip.made", "Made of {0} by a Smithing {1} smith."), bar, kit.lv) + "\n"
			+ works + "\n"
			+ chance + L("ui.smith.kit.tip.cost", "One kit per try. A kit always costs the same bars.");
	}

	/// <summary>
	/// Raised by PublishSmithResult with the attempt ID, action, target UID, outcome and message
	/// key, so listeners can match a reply to the attempt that sent it.
	/// </summary>
	public event Action<string, int, int, string, string> SmithResultReceived;
	[Command]
	public void CmdSmithKitAction(string attemptID, int action, int targetUID, int donorUID, int slot, int kitUID)
	{
		// Each stub takes a pooled writer, writes its arguments in parameter order and returns the
		// writer after sending. The receiving side reads them in that same order, so the order
		// must not change.
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		writer.WriteString(attemptID);
		writer.WriteInt(action);
		writer.WriteInt(targetUID);
		writer.WriteInt(donorUID);
		writer.WriteInt(slot);
		writer.WriteInt(kitUID);
		SendCommandInternal("System.Void PlayerInventory::CmdSmithKitAction(System.String,System.Int32,System.Int32,System.Int32,System.Int32,System.Int32)", 1060261804, writer, 0, true);
		NetworkWriterPool.Return(writer);
	}

	[Command]
	public void CmdSmithKitCraft(string attemptID, int action, int grade)
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		writer.WriteString(attemptID);
		writer.WriteInt(action);
		writer.WriteInt(grade);
		SendCommandInternal("System.Void PlayerInventory::CmdSmithKitCraft(System.String,System.Int32,System.Int32)", 1868283559, writer, 0, true);
		NetworkWriterPool.Return(writer);
	}

	[Command]
	public void CmdSmithAction(string attemptID, int action, int targetUID, int donorUID, int slot)
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		writer.WriteString(attemptID);
		writer.WriteInt(action);
		writer.WriteInt(targetUID);
		writer.WriteInt(donorUID);
		writer.WriteInt(slot);
		SendCommandInternal("System.Void PlayerInventory::CmdSmithAction(System.String,System.Int32,System.Int32,System.Int32,System.Int32)", 449201953, writer, 0, true);
		NetworkWriterPool.Return(writer);
	}
	[Command]
	public void CmdSmelt(string attemptId, int recipeId, int amount)
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		writer.WriteString(attemptId);
		writer.WriteInt(recipeId);
		writer.WriteInt(amount);
		SendCommandInternal("System.Void PlayerInventory::CmdSmelt(System.String,System.Int32,System.Int32)", -449889319, writer, 0, true);
		NetworkWriterPool.Return(writer);
	}
	internal void PublishSmithResult(string attemptID, int action, int targetUID, string outcome, string messageKey)
	{
		// The attempt ID is passed through unchanged; with no subscribers the result is dropped.
		SmithResultReceived?.Invoke(attemptID, action, targetUID, outcome, messageKey);
	}
	[Command]
	public void CmdStopStationWork()
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		// Carries no arguments, so the pooled writer is sent empty.
		SendCommandInternal("System.Void PlayerInventory::CmdStopStationWork()", 630256753, writer, 0, true);
		NetworkWriterPool.Return(writer);
	}

	public event Action<CraftingStations.Station, int, bool, CraftingStations.Stop> StationWorkReceived;

	/// <summary>
	/// True only when PlayerGeneral exists and the stations flag is on.
	/// </summary>
	public bool StationsOn => PlayerGeneral?.FeatureOn("crafting_stations_v1") ?? false;

	public bool TotemOrbRequestPending { get { return _totemOrbRequestPending; } }
	public int TotemOrbCarryCount { get { return GetComponent<PlayerOrbCarry>()?.Count ?? 0; } }
	public string TotemOrbStatusKey
	{
		get
		{
			ExpireTotemOrbState();
			// While a request is waiting with no reply, the key reads "sent" for the first 10
			// seconds and "unconfirmed" after that. The expiry call first turns an old request
			// into a stored result.
			if (_totemOrbRequestPending && _totemOrbFeedbackKey == null)
				return Time.unscaledTime - _totemOrbRequestSentAt >= 10f
					? "ui.orb.totem.unconfirmed"
					: "ui.orb.totem.sent";
			return _totemOrbFeedbackKey;
		}
	}

	void ExpireTotemOrbState()
	{
		float now = Time.unscaledTime;
		// A request with no reply after TOTEM_ORB_REPLY_SECONDS stops being pending and keeps
		// "unconfirmed" as its stored result, stamped now.
		if (_totemOrbRequestPending && _totemOrbFeedbackKey == null
			&& now - _totemOrbRequestSentAt >= TOTEM_ORB_REPLY_SECONDS)
		{
			_totemOrbRequestPending = false;
			_totemOrbFeedbackKey = "ui.orb.totem.unconfirmed";
			_totemOrbFeedbackAt = now;
		}
		// Any stored result is cleared 15 seconds after it was stamped, once nothing is pending.
		if (!_totemOrbRequestPending && _totemOrbFeedbackKey != null
			&& now - _totemOrbFeedbackAt >= 15f)
			_totemOrbFeedbackKey = null;
	}

	public TownRowWire NearbyOrbTotem()
	{
		PlayerGuild guild = GetComponent<PlayerGuild>();
		// Returns null inside map instances and when the client is not active and ready.
		if (guild == null || guild.is_map_instance
			|| !NetworkClient.active || !NetworkClient.ready)
			return null;

		TownRowWire best = null;
		// The limit is a squared distance, so 9 means 3 units, measured in 2D because the offset
		// is cast to Vector2 and z is dropped.
		float bestPlayerDistance = 9f;
		foreach (NetworkIdentity identity in NetworkClient.spawned.Values)
		{
			if (identity == null || !identity.gameObject.activeInHierarchy)
				continue;
			if (identity.gameObject.scene != gameObject.scene)
				continue;
			EnemyStats stats = identity.GetComponent<EnemyStats>();
			// Only live totems of mob ID 310 whose TownKey is a town count. The ID is matched as
			// it stands.
			if (stats == null || stats.MobID != 310
				|| stats.CurrentHP <= 0 || !TownTotems.IsTown(stats.TownKey))
				continue;
			float distance = (((Vector2)(stats.transform.position - transform.position)).sqrMagnitude);
			// The limit shrinks only when a totem also has a claimed guild row. So the nearest
			// claimed totem wins, and an unclaimed nearer one does not block a farther claimed
			// one.
			if (distance > bestPlayerDistance)
				continue;
			foreach (TownRowWire row in guild.TownRows)
			{
				// A row counts only for the same town, with a positive guild ID and a positive
				// claim time. The first such row is taken.
				if (row == null || row.town != stats.TownKey || row.guildId <= 0 || row.claimedAtMs <= 0)
					continue;
				best = row;
				bestPlayerDistance = distance;
				break;
			}
		}
		return best;
	}

	public bool CanRequestTotemOrbs(TownRowWire town)
	{
		PlayerGuild guild = GetComponent<PlayerGuild>();
		PlayerGeneral general = GetComponent<PlayerGeneral>();
		PlayerStats stats = GetComponent<PlayerStats>();
		PlayerDeath death = GetComponent<PlayerDeath>();
		// Runs expiry first, so a request that has already timed out no longer blocks a new one.
		ExpireTotemOrbState();
		return isLocalPlayer && NetworkClient.active && NetworkClient.ready
			&& !_totemOrbRequestPending && town != null
			&& guild != null && guild.PlayerGuildID > 0 && !guild.is_map_instance
			&& general != null && general.server_load_finish
			&& stats != null && stats.CurrentHP > 0
			&& general.FeatureOn("orb_totem_v1") && general.FeatureOn("orb_loop_v1")
			&& death != null && !death.isPlayerDead
			&& TotemOrbCarryCount > 0;
	}

	public void RequestTotemOrbs(string town)
	{
		// Re-resolve the nearby totem immediately before every press.
		TownRowWire nearby = NearbyOrbTotem();
		// The town name must match the totem found now. A press made after walking away, or at a
		// different totem, is dropped.
		if (nearby == null || nearby.town != town || !CanRequestTotemOrbs(nearby))
			return;
		// Pending is set and the old feedback cleared before the command is sent, so the status
		// reads "sent" at once.
		_totemOrbRequestPending = true;
		_totemOrbRequestSentAt = Time.unscaledTime;
		_totemOrbFeedbackKey = null;
		CmdDeliverTotemOrbs(town);
	}

	public void ReceiveTotemOrbFeedback(string key)
	{
		// "Pending" keeps the request in progress; the other known replies end it.
		if (!_totemOrbRequestPending)
			return;
		// Unknown keys are ignored, and so is any reply that arrives when no request is pending.
		bool terminal = key == "ui.orb.pending" || key == "ui.orb.delivered" ||
			key == "ui.orb.refused" || key == "ui.orb.unavailable" ||
			key == "ui.orb.bag_full";
		if (!terminal)
			return;
		if (key == "ui.orb.pending")
			_totemOrbFeedbackKey = key;
		else
		{
			_totemOrbFeedbackKey = key;
			_totemOrbFeedbackAt = Time.unscaledTime;
			_totemOrbRequestPending = false;
		}
	}

	public void SendOfferGold(int amount)
	{
		if (!HasServerOffer || string.IsNullOrEmpty(TradingWith))
			return;
		// The edit count goes up before sending. OfferEditPending compares it with the server's
		// answered count, so the edit stays pending until a reply covers it.
		SentOfferEdits++;
		CmdOfferGold(TradingWith, amount);
	}

	public void SendOfferItem(int itemUid)
	{
		if (!HasServerOffer || string.IsNullOrEmpty(TradingWith))
			return;
		SentOfferEdits++;
		CmdOfferItem(TradingWith, itemUid);
	}

	public int ReceivedOfferRevision { get; private set; }
	/// <summary>False until the server sends its current offer. Zero is
	/// never a usable revision.</summary>
	public bool HasServerOffer => ReceivedOfferRevision != 0;

	/// <summary>Asks the server for its current (possibly empty) offer when
	/// none has arrived yet.</summary>
	internal void RequestInitialTradeOffer()
	{
		if (HasServerOffer || string.IsNullOrEmpty(TradingWith))
			return;
		// Sends a zero lock with empty lists. It only asks the server for its current offer and is
		// skipped once any revision has arrived.
		var empty = Array.Empty<int>();
		CmdLockTradeShown(TradingWith, 0, 0, 0, empty, empty, empty, empty);
	}

	/// <summary>Mirror what THIS client is showing.</summary>
	public void RecordDrawnGold()
	{
		// The frame is restamped only when gold or revision changed. Redrawing the same content
		// keeps the earlier frame, which ConfirmReady depends on.
		var l = LastDrawnOffer ??= EmptyShown();
		if (l.ownGold == LocalTradeGold && l.partnerGold == RemoteTradeGold
			&& l.revision == ReceivedOfferRevision)
			return;
		l.ownGold = LocalTradeGold;
		l.partnerGold = RemoteTradeGold;
		l.revision = ReceivedOfferRevision;
		l.frame = FrameNow();
	}

	public void RecordDrawnItems()
	{
		var l = LastDrawnOffer ??= EmptyShown();
		// The count arrays hold item durability, so wear changes count as a different offer, not
		// just a different set of UIDs.
		var ownIds = TradeLocalItems.Select(i => i.itemUniqueID).ToArray();
		var ownWear = TradeLocalItems.Select(i => i.itemDurability).ToArray();
		var partnerIds = TradeRemoteItems.Select(i => i.itemUniqueID).ToArray();
		var partnerWear = TradeRemoteItems.Select(i => i.itemDurability).ToArray();
		if (l.revision == ReceivedOfferRevision
			&& l.ownUids.SequenceEqual(ownIds) && l.ownCounts.SequenceEqual(ownWear)
			&& l.partnerUids.SequenceEqual(partnerIds) && l.partnerCounts.SequenceEqual(partnerWear))
			return;
		l.ownUids = ownIds;
		l.ownCounts = ownWear;
		l.partnerUids = partnerIds;
		l.partnerCounts = partnerWear;
		l.revision = ReceivedOfferRevision;
		l.frame = FrameNow();
	}

	private ShownOffer EmptyShown()
		=> new ShownOffer { revision = -1, ownUids = new int[0], ownCounts = new int[0], partnerUids = new int[0], partnerCounts = new int[0] };

	/// <summary>Any offer edit sent by this client that the server has not
	/// yet answered. Counter-based, never frame-delta.</summary>
	public bool OfferEditPending => SentOfferEdits != AnsweredOfferEdits;
	/// <summary>Gives up on a missing answer: marks every sent edit as
	/// answered. Returns whether anything was pending.</summary>
	public bool DropMissingOfferAnswer()
	{
		if (!OfferEditPending) return false;
		// Catches the answered count up to the sent count, which clears OfferEditPending.
		AnsweredOfferEdits = SentOfferEdits;
		return true;
	}

	/// <summary>A confirm press is only valid once the server's offer has
	/// arrived, every edit is answered and the current revision has been
	/// drawn in an earlier frame.</summary>
	public bool ConfirmReady =>
		HasServerOffer
		&& !OfferEditPending
		&& LastDrawnOffer != null
		&& LastDrawnOffer.revision == ReceivedOfferRevision
		&& FrameNow() > LastDrawnOffer.frame;
	private void ResetTradeShown()
	{
		// A revision of 0 makes HasServerOffer false again until the server sends an offer.
		SentOfferEdits = AnsweredOfferEdits = 0;
		ReceivedOfferRevision = 0;
		LastDrawnOffer = null;
	}

	public void ApplyServerOffer(int revision, int answered, int ownGold, int partnerGold, List<InventoryItem> own, List<InventoryItem> partner)
	{
		// Revision 0 means no offer, so it is ignored along with any reply that arrives outside a
		// trade.
		if (string.IsNullOrEmpty(TradingWith) || revision == 0)
			return;
		// Older revisions (wrap-safe compare) are ignored.
		if (revision != ReceivedOfferRevision && _lastOfferRevision != 0 && revision - _lastOfferRevision <= 0)
			return;
		// The answered count is merged before the same-revision return. A reply that only confirms
		// edits still clears pending edits without a redraw.
		AnsweredOfferEdits = Math.Max(AnsweredOfferEdits, answered);
		if (revision == ReceivedOfferRevision)
			return;
		_lastOfferRevision = ReceivedOfferRevision = revision;
		// Any new revision clears both locks. If either side had locked, the player is told the
		// offer changed and has to confirm again.
		bool wasLocked = trade_locked || remote_trade_locked;
		trade_locked = remote_trade_locked = false;
		LocalTradeGold = ownGold;
		RemoteTradeGold = partnerGold;
		TradeLocalItems.Clear();
		TradeLocalItems.AddRange(own);
		TradeRemoteItems.Clear();
		TradeRemoteItems.AddRange(partner);
		number_of_offered_items = own.Count;
		if (wasLocked && PlayerGeneral != null && PlayerGeneral.ObjectHelper != null)
			PlayerGeneral.ObjectHelper.NotificationHandler?.UpdateLocalizedInfo(
				() => ArmoryLocalizationHelper.LocalizeWithFallback("ui.trade.changed", "The offer changed. Check it and confirm again."));
		// When the panel does not redraw, the new content is recorded here directly, so
		// ConfirmReady can still pass on a later frame.
		if (!TradePanelController.RedrawOffer(this))
		{
			RecordDrawnItems();
			RecordDrawnGold();
		}
	}

	private static List<InventoryItem> ReadOffer(byte[] bytes)
	{
		RearmReceivedItem(bytes, out MemoryStream s, out BinaryFormatter f);
		using (s)
			return f.Deserialize(s) as List<InventoryItem> ?? new List<InventoryItem>();
	}

	#region Trash marks + locks
	public bool TrashServerOn { get; private set; }
	public bool LockServerOn { get; private set; }

	/// <summary>Pending mark first, then the sent one, then the confirmed set.</summary>
	public bool IsTrash(int uid)
	{
		bool pending;
		if (trashPending.TryGetValue(uid, out pending)) return pending;
		bool sent;
		if (trashSent.TryGetValue(uid, out sent)) return sent;
		return trashUids.Contains(uid);
	}
	/// <summary>requestId of the unresolved batch, or null.</summary>
	public string TrashRequestPending { get; private set; }
	public event Action<int, int, int, int, string, int, int[], int[]> TrashResultReceived;

	public static bool TrashMarkable(Item item) => item != null && item.TrashMarkable;

	[Command]
	public void CmdTrashMarks(int[] mark, int[] unmark, int[] lockUids, int[] unlockUids)
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		writer.WriteArray(mark);
		writer.WriteArray(unmark);
		writer.WriteArray(lockUids);
		writer.WriteArray(unlockUids);
		SendCommandInternal("System.Void PlayerInventory::CmdTrashMarks(System.Int32[],System.Int32[],System.Int32[],System.Int32[])", -255524040, writer, 0, true);
		NetworkWriterPool.Return(writer);
	}

	public void RequestTrashMark(int[] uids, bool on)
	{
		if (uids == null || uids.Length == 0) return;
		foreach (int uid in uids)
		{
			// A new request replaces any earlier pending one. It is queued only when it differs
			// from the sent or confirmed state, so marking an item that is already trash queues
			// nothing.
			trashPending.Remove(uid);
			bool current = trashSent.TryGetValue(uid, out var s) ? s : trashUids.Contains(uid);
			if (current != on) trashPending[uid] = on;
		}
		Inventory.NotifyListsChanged();
		// Each call restarts a one-second timer, so quick changes are flushed together in one
		// batch.
		CancelInvoke("FlushTrashMarks");
		Invoke("FlushTrashMarks", 1f);
	}

	[Command]
	public void CmdTrashBatch(string requestId, int action, int[] uids)
	{
		NetworkWriterPooled writer = NetworkWriterPool.Get();
		writer.WriteString(requestId);
		writer.WriteInt(action);
		writer.WriteArray(uids);
		SendCommandInternal("System.Void PlayerInventory::CmdTrashBatch(System.String,System.Int32,System.Int32[])", 551950592, writer, 0, true);
		NetworkWriterPool.Return(writer);
	}
	#endregion
}
