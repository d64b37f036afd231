/*
 * Holds a networked player's account-facing state on a Mirror NetworkBehaviour: synced nameplate
 * fields whose hooks rebuild a cached TextMeshPro nameplate string and refresh the minimap dot,
 * plus client flows that reach the server through Commands and come back through TargetRpcs. A gem
 * purchase is tracked as one pending request with a product, expected debit, kind and
 * unscaled-time deadline; a matching server reply, a refusing chat notice, the timeout check in
 * Update, or disabling the object releases it. Strike changes and strike lists go through the HUD
 * offer and the shared popup, each retried every half second by a single coroutine until the UI
 * can take them. It also writes VIP overlay and weapon glow values through one static
 * MaterialPropertyBlock shared by every player.
 */
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;

public class PlayerAccountInfo : NetworkBehaviour
{
	// Account info
	PlayerGeneral PlayerGeneral;
	/// <summary>
	/// Awake fills these sibling components with GetComponent; the hooks guard PlayerGeneral with
	/// null checks, while the TargetRpc handlers read PlayerGeneral.ObjectHelper directly.
	/// </summary>
	PlayerStats PlayerStats;
	PlayerGuild PlayerGuild;
	PlayerInventory PlayerInventory;

	// Nickname Plate
	[SyncVar(hook = nameof(NickNameChange))]
	public string PlayerNickname;
	/// <summary>
	/// Like the other hooked fields, NickColorChanged writes the new value into its field itself
	/// before acting, so the nameplate and minimap code it calls read the new value.
	/// </summary>
	[SyncVar(hook = nameof(NickColorChanged))]
	public Color PlayerNickColor;
	[SyncVar(hook = nameof(OnOutlawChanged))]
	public bool isPlayerPK;
	[SyncVar]
	public long PlayerKarma;
	[SyncVar(hook = nameof(OnFlagChanged))]
	public bool PKflaggedNow;
	[SyncVar(hook = nameof(OnGuildAcroChanged))]
	public string PlayerGuildAcro;
	[SyncVar(hook = nameof(OnCommunityHeroChanged))]
	public bool is_community_hero;
	[SyncVar]
	public float player_exp_buff_seconds_remaining;
	/// <summary>
	/// Read as a small bit set: OnLeagueChanged tests bit value 2, and LeagueBadge maps 1, 2 and 3
	/// to a badge, 3 joining the first two; any other value shows no badge.
	/// </summary>
	[SyncVar(hook = nameof(OnLeagueChanged))]
	public int League;
	/// <summary>
	/// Awake writes this into PlayerAccount, so the field is never null before account data
	/// arrives.
	/// </summary>
	public const string AnonymousAccountPlaceholder = "Anonimo";
	/// <summary>
	/// NameplateText caches this object's TextMeshPro and fetches it again whenever this reference
	/// is replaced.
	/// </summary>
	public GameObject NamePlate;

	// arrangement team for arena battle,player/enemy
	[SyncVar]
	public string arena_team = "targetable";
	// utility
	public string PlayerAccount;
	/// <summary>
	/// SetAccountReference keeps these two in step: a positive id with its invariant-culture text,
	/// or 0 with null.
	/// </summary>
	public long AccountReferenceId;
	public string AccountReferenceText;

	public int PlayerNickChangesAvail;
	/// <summary>
	/// Gem balance last pushed by TargetPlayerIAPcurrency; preCheckIAPBuySkin compares skin prices
	/// against it on the client.
	/// </summary>
	public int PlayerIAPcurrency;
	/// <summary>
	/// Switched by the admin commands miniMapOff and miniMapOn in TargetCommands_fromAdmin.
	/// </summary>
	public bool minimapVisible = true;
	/// <summary>
	/// Set and cleared by TargetModifySpectator together with the camera changes.
	/// </summary>
	public bool spectatorMode;

	// Body's effect
	public float _overlayBlend = 0.32f;
	/// <summary>
	/// Overlay blend written to the body renderer only while a Platinum plan is active; other plans
	/// write 0.
	/// </summary>
	[Header("VFX Settings")]
	[SerializeField]
	[Range(0f, 1f)]
	private float platinumBodyShininess = 0.25f;
	/// <summary>
	/// Seconds of Time.unscaledTime that RequestGemPurchase allows before Update gives up on a
	/// reply; unscaled time keeps a changed Time.timeScale from stretching or shrinking the wait.
	/// </summary>
	private const float GEM_PURCHASE_TIMEOUT = 10f;
	/// <summary>
	/// Built once and reused by WaitForStrikeNotice, so the retry loop does not create a new wait
	/// object every half second.
	/// </summary>
	private readonly WaitForSeconds _strikeNoticeRetryWait = new WaitForSeconds(0.5f);
	/// <summary>
	/// Product name of the one buy in flight; ReceiveGemPurchaseChat checks it to tell preset buys
	/// apart and TryParseGemProductRefusal results are matched against it.
	/// </summary>
	private string _pendingGemProduct;
	private int _pendingGemDebit;
	/// <summary>
	/// Absolute unscaled time at which Update treats the pending buy as unanswered; 0 when nothing
	/// is pending.
	/// </summary>
	private float _gemPurchaseDeadline;
	/// <summary>
	/// The PlayerGeneral whose ChatNoticeReceived event was subscribed, kept so
	/// ClearPendingGemPurchase unsubscribes from that same instance and Update can find its
	/// ObjectHelper.
	/// </summary>
	private PlayerGeneral _gemPurchaseGeneral;
	/// <summary>
	/// Slot count seen when an awakening-slot buy was sent; non-null means a larger count is still
	/// awaited, and it is cleared separately from the pending purchase.
	/// </summary>
	private int? _awakeningSlotCountBeforeBuy;
	/// <summary>
	/// _pendingStrikeVersion is a change not yet shown; _notifiedStrikeVersion is the last one
	/// shown and is used to drop repeats of that version.
	/// </summary>
	private string _pendingStrikeVersion;
	private string _notifiedStrikeVersion;
	/// <summary>
	/// Non-null while WaitForStrikeNotice runs, so ReceiveStrikeChange starts at most one retry
	/// loop.
	/// </summary>
	private Coroutine _strikeNoticeRoutine;

	/// <summary>
	/// The NamePlate object the cached _nameplateText was read from.
	/// </summary>
	private GameObject _nameplateSource;
	private TextMeshPro _nameplateText;

	// Strike warnings popup
	private StrikeList strikeList;
	/// <summary>
	/// True pages through every row of the list; false shows only active, unacknowledged warnings,
	/// always starting with the first.
	/// </summary>
	private bool strikeHistory;
	/// <summary>
	/// True only while the shared popup holds strike content, so the cancel callback,
	/// StrikeAcknowledged and CloseStrikePopup act only on a popup this class opened.
	/// </summary>
	private bool strikeOpen;
	/// <summary>
	/// Keeps WaitForStrikePopup to a single running instance.
	/// </summary>
	private bool strikeWaiting;
	/// <summary>
	/// Zero-based index into the history rows; ShowStrikePopup clamps it each time it shows.
	/// </summary>
	private int strikePage;
	/// <summary>
	/// strike_id of the acknowledgement sent and not yet answered; 0 means none, and a nonzero
	/// value makes StrikeAccept ignore further clicks.
	/// </summary>
	private int strikeAckPending;

	/// <summary>
	/// JsonUtility fills this class, so its field names must match the server's JSON keys exactly.
	/// Timestamps stay strings and StrikeStatus compares them ordinally with server_utc, which only
	/// orders correctly when both use the same fixed-width format.
	/// </summary>
	[Serializable]
	private class StrikeRow
	{
		public int strike_id;
		public int count;
		public string category;
		public string public_reason;
		public string issued_at;
		public string expires_at;
		public string revoked_at;
		public string acknowledged_at;
		public bool permanent;
	}

	/// <summary>
	/// JsonUtility needs an object at the root, so the rows arrive wrapped; server_utc is the
	/// server's current time and is used for expiry instead of the client clock.
	/// </summary>
	[Serializable]
	private class StrikeList
	{
		public string server_utc;
		public StrikeRow[] strikes;
	}

	// Helpers
	public void ThankHelper(string helperNickname)
	{
		// Blank names are ignored, and a name that matches your own nickname case-insensitively
		// after trimming is dropped, so you cannot thank yourself.
		if (string.IsNullOrWhiteSpace(helperNickname)) { return; }
		if (string.Equals(helperNickname.Trim(), PlayerNickname, StringComparison.OrdinalIgnoreCase)) { return; }
		CmdThankHelper(helperNickname.Trim());
	}

	[Command]
	public void CmdThankHelper(string helperNickname)
	{
	}

	[TargetRpc]
	public void TargetHelpThankResult(NetworkConnection target, string result, string helperName)
	{
		ShowHelpThankResult(result, helperName);
	}

	// The result is local feedback; localize the English text only when shown.
	public void ShowHelpThankResult(string result, string helperName)
	{
		ShowHelpLine("ui.help.thank.sent", "Thanks sent.", helperName);
	}

	[TargetRpc]
	public void TargetHelpThanked(NetworkConnection target, string askerName)
	{
		ShowHelpThanked(askerName);
	}

	public void ShowHelpThanked(string askerName)
	{
		if (string.IsNullOrEmpty(askerName)) { return; }
		// Thanks from a muted player are not shown.
		if (IsHelpThankerMuted(ObjectHelper.Current != null ? ObjectHelper.Current.IRC_UI : null, askerName)) { return; }
		ShowHelpLine("ui.help.thanked", "{0} thanked you for your help.", askerName);
	}

	public static bool IsHelpThankerMuted(IRC_UI chat, string askerName)
	{
		// A null chat UI or empty name counts as not muted, so thanks still show when no chat UI
		// exists yet.
		return chat != null && !string.IsNullOrEmpty(askerName) && chat.IsMuted(askerName);
	}

	// Help lines are system toasts; localize only when shown in game.
	static void ShowHelpLine(string key, string english, string name)
	{
		IRC_engine engine = ObjectHelper.Current != null ? ObjectHelper.Current.IRC_engine : null;
		if (engine == null)
		{
			// Without a chat engine the line is dropped, with a warning.
			UnityEngine.Debug.LogWarning("[WARNING][Client][PlayerAccountInfo][ShowHelpLine] chat not ready, line dropped key=" + key);
			return;
		}
		// The name fills {0} of the localized text, with null turned into an empty string; for
		// example key ui.help.thanked with name Ann shows "Ann thanked you for your help." through
		// the English fallback text.
		engine.injectChat_text(
			string.Format(ArmoryLocalizationHelper.LocalizeWithFallback(key, english), name ?? ""),
			"System",
			"system");
	}

	// Kinds of gem purchase; only one may be pending at a time, so a double-click cannot send two requests.
	public enum GemPurchaseKind
	{
		/// <summary>
		/// None also marks an unknown product: GemPurchaseKindForProduct returns it and
		/// RequestGemPurchase refuses to send it.
		/// </summary>
		None,
		Utilities,
		ServerBuffs,
		Inventory,
		Bank,
		Service,
		/// <summary>
		/// AwakeningSlot and CarryPlace are the room purchases: when their reply times out they
		/// stay pending with GemPurchaseTimedOut set instead of being cleared.
		/// </summary>
		AwakeningSlot,
		CarryPlace
	}

	/// <summary>
	/// Set only by RequestGemPurchase and reset to None only by ClearPendingGemPurchase.
	/// </summary>
	public GemPurchaseKind PendingGemPurchase { get; private set; } = GemPurchaseKind.None;
	public bool GemPurchasePending => PendingGemPurchase != GemPurchaseKind.None;
	/// <summary>
	/// True only for a room purchase whose reply timed out; its kind stays set, so
	/// GemPurchasePending keeps blocking new buys until a reply, a refusal or ResetGemPurchase
	/// clears it.
	/// </summary>
	public bool GemPurchaseTimedOut { get; private set; }

	// An awakening-slot buy stays open until the server reports a slot count above the one seen before the buy.
	public bool AwakeningSlotAwaitingBook => _awakeningSlotCountBeforeBuy.HasValue;

	/// <summary>
	/// Starts a minion_slot buy and remembers gemSlots as the count before buying. It fails while
	/// an earlier slot buy still awaits its larger count, or while any other buy is pending.
	/// Example: sent with 3, a later ReceiveAwakeningSlotCount(4) ends the wait, while 3 again does
	/// not.
	/// </summary>
	public bool RequestAwakeningSlot(int gemSlots)
	{
		if (AwakeningSlotAwaitingBook || !RequestGemPurchase("minion_slot"))
		{
			return false;
		}
		// Stored only after the request went out, so a refused request leaves no slot wait behind.
		_awakeningSlotCountBeforeBuy = gemSlots;
		return true;
	}

	// Any strictly larger count completes the pending buy.
	public void ReceiveAwakeningSlotCount(int gemSlots)
	{
		// Only the awaited count is cleared here; the pending purchase itself ends through
		// ReceiveGemPurchaseResult, a refusal or the timeout.
		if (_awakeningSlotCountBeforeBuy.HasValue && gemSlots > _awakeningSlotCountBeforeBuy.Value)
		{
			_awakeningSlotCountBeforeBuy = null;
		}
	}

	/// <summary>
	/// Runs each frame but returns at once unless a buy is pending, not yet flagged as timed out,
	/// and past its deadline; after the body runs, the buy is either cleared or flagged, so it runs
	/// once per purchase.
	/// </summary>
	void Update()
	{
		if (!GemPurchasePending || GemPurchaseTimedOut || Time.unscaledTime < _gemPurchaseDeadline)
		{
			return;
		}

		// The helper is read through the PlayerGeneral stored at request time, before
		// ClearPendingGemPurchase sets that reference to null.
		ObjectHelper helper = _gemPurchaseGeneral != null ? _gemPurchaseGeneral.ObjectHelper : null;
		UnityEngine.Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerAccountInfo][Update] Gem purchase got no server reply in {GEM_PURCHASE_TIMEOUT} s: product {_pendingGemProduct} debit {_pendingGemDebit}");
		// The kind is copied into a local because the notice lambda runs later, after
		// PendingGemPurchase may already be None.
		GemPurchaseKind timedOutKind = PendingGemPurchase;
		// Room purchases keep their pending state and only set the timed-out flag, so the shop
		// keeps refusing with the sign-in-again text from GemBlockedNotice; every other kind is
		// released so the player can try again.
		bool roomPurchase = timedOutKind == GemPurchaseKind.AwakeningSlot || timedOutKind == GemPurchaseKind.CarryPlace;
		if (roomPurchase)
		{
			GemPurchaseTimedOut = true;
		}
		else
		{
			ClearPendingGemPurchase();
		}
		// A text builder is passed instead of finished text, so the notification handler produces
		// the localized string itself.
		helper?.NotificationHandler?.UpdateLocalizedWarnings(() => roomPurchase ? GemRoomTimeoutNotice(timedOutKind) : GemPurchaseTimeoutNotice());
	}

	/// <summary>
	/// CarryPlace gets the carried-place key; every other kind, AwakeningSlot included, gets the
	/// slot key.
	/// </summary>
	internal static string GemTimeoutKey(GemPurchaseKind kind)
	{
		return kind == GemPurchaseKind.CarryPlace ? "ui.minions.carry.unlock.timeout" : "ui.minions.slot.unlock.timeout";
	}

	internal static string GemTimeoutFallback(GemPurchaseKind kind)
	{
		return kind == GemPurchaseKind.CarryPlace ? "Sign in again to check your carried place purchase." : "Sign in again to check your slot purchase.";
	}

	public static string GemTimeoutNotice(GemPurchaseKind kind)
	{
		return CollectionText.Localize(GemTimeoutKey(kind), GemTimeoutFallback(kind));
	}

	// The single shop-open refusal.
	public static string GemBlockedNotice(GemPurchaseKind pending, bool timedOut)
	{
		// A timed-out buy gets its sign-in-again text for that kind; a buy that is merely pending
		// gets the busy text.
		return timedOut ? GemTimeoutNotice(pending) : CollectionText.Localize("ui.minions.busy", "One moment, then try again.");
	}

	public string GemPurchaseBlockedNotice()
	{
		return GemBlockedNotice(PendingGemPurchase, GemPurchaseTimedOut);
	}

	internal static string GemRoomTimeoutNotice(GemPurchaseKind kind)
	{
		return GemTimeoutNotice(kind);
	}

	internal static string GemPurchaseTimeoutNotice()
	{
		return CollectionText.Localize("ui.playerstats.gem.timeout", "Sign in again to check your purchase.");
	}

	/// <summary>
	/// ResetGemPurchase also ends the slot wait and unsubscribes from PlayerGeneral's chat event.
	/// </summary>
	void OnDisable()
	{
		// A pending gem buy must not outlive its player object.
		ResetGemPurchase();
	}

	/// <summary>
	/// Price and kind come from two switches over the same product names; a price of 0 or kind None
	/// marks an unknown product, which is refused without sending, and any pending buy, timed out
	/// or not, also refuses. Example: exp_buff_60min gives price 450 and kind ServerBuffs, sets the
	/// deadline to now plus 10 seconds and sends CmdIAPbuyWithGems.
	/// </summary>
	public bool RequestGemPurchase(string product)
	{
		int price = GemPurchasePrice(product);
		GemPurchaseKind kind = GemPurchaseKindForProduct(product);
		if (GemPurchasePending || price == 0 || kind == GemPurchaseKind.None) { return false; }

		_pendingGemProduct = product;
		_pendingGemDebit = price;
		PendingGemPurchase = kind;
		_gemPurchaseDeadline = Time.unscaledTime + GEM_PURCHASE_TIMEOUT;
		// Uses the cached component, or looks it up when the field is still null.
		_gemPurchaseGeneral = PlayerGeneral != null ? PlayerGeneral : GetComponent<PlayerGeneral>();
		if (_gemPurchaseGeneral != null)
		{
			// Subscribing happens only when nothing is pending and ClearPendingGemPurchase always
			// unsubscribes, so at most one subscription exists at a time.
			_gemPurchaseGeneral.ChatNoticeReceived += ReceiveGemPurchaseChat;
		}
		UnityEngine.Debug.Log($"[INFO][{gameObject.scene.name}][PlayerAccountInfo][RequestGemPurchase] Sent: product {product} debit {price}");
		CmdIAPbuyWithGems(product);
		return true;
	}

	/// <summary>
	/// Reply shapes are checked in order: the bare cooldown refusal, a product-tagged refusal, then
	/// the OK debit confirmation. Any other message, or any message while nothing is pending,
	/// leaves the state untouched and the timeout remains the fallback.
	/// </summary>
	public void ReceiveGemPurchaseResult(string message)
	{
		if (!GemPurchasePending || string.IsNullOrEmpty(message)) { return; }

		if (IsGemPurchaseRefusal(message))
		{
			RefuseGemPurchase();
			return;
		}

		if (TryParseGemProductRefusal(message, out _, out string refusedProduct))
		{
			if (refusedProduct == _pendingGemProduct)
			{
				RefuseGemPurchase();
			}
			// A refusal for another product leaves this buy pending.
			return;
		}

		// Example: "OK%0%Deducted -450 gems" gives the debit text "450", which clears a pending
		// exp_buff_60min buy; a debit of 380 would not match, so that buy stays pending.
		const string okPrefix = "OK%0%Deducted -";
		const string okSuffix = " gems";
		if (!message.StartsWith(okPrefix, StringComparison.Ordinal) || !message.EndsWith(okSuffix, StringComparison.Ordinal))
		{
			return;
		}

		string debitText = message.Substring(okPrefix.Length, message.Length - okPrefix.Length - okSuffix.Length);
		// NumberStyles.None accepts plain digits only, so signs, spaces or group separators in the
		// debit text fail the parse and leave the buy pending.
		if (int.TryParse(debitText, NumberStyles.None, CultureInfo.InvariantCulture, out int debit) && debit == _pendingGemDebit)
		{
			UnityEngine.Debug.Log($"[INFO][{gameObject.scene.name}][PlayerAccountInfo][ReceiveGemPurchaseResult] Reply received: product {_pendingGemProduct} debit {debit}");
			ClearPendingGemPurchase();
		}
	}

	/// <summary>
	/// A refused awakening-slot buy also ends the slot wait, since no larger count will follow.
	/// </summary>
	void RefuseGemPurchase()
	{
		if (PendingGemPurchase == GemPurchaseKind.AwakeningSlot)
		{
			_awakeningSlotCountBeforeBuy = null;
		}
		ClearPendingGemPurchase();
	}

	internal static bool IsGemPurchaseRefusal(string message)
	{
		// The one server refusal (charge cooldown) that must release the pending buy immediately, so the
		// shop stays usable for whatever the player buys next; the wait timeout stays the fallback.
		return message == "Error%0%server.actions.purch.cd";
	}

	// A refusal tagged with the product it answers: Error%0%<reason>%<product>.
	internal static bool TryParseGemProductRefusal(string message, out string reason, out string product)
	{
		reason = null;
		product = null;
		if (string.IsNullOrEmpty(message) || !message.StartsWith("Error%0%", StringComparison.Ordinal)) { return false; }

		// Splitting on '%' must give exactly four parts: "Error%0%reason%product" matches, while
		// the untagged three-part "Error%0%server.actions.purch.cd" does not, and a reason or
		// product that itself contains '%' is rejected.
		string[] parts = message.Split('%');
		if (parts.Length != 4 || string.IsNullOrEmpty(parts[2]) || string.IsNullOrEmpty(parts[3])) { return false; }

		reason = parts[2];
		product = parts[3];
		return true;
	}

	// Takes the Error%0%<reason>%<product> wire shape; the OK%0% confirmation stays a separate path.
	internal static bool IsTaggedGemProductRefusal(string message)
	{
		return TryParseGemProductRefusal(message, out _, out _);
	}

	// True for the pet-buy cooldown refusal. Only this one refusal is swallowed by the pet shop handler:
	// every other tagged refusal keeps its localized server text.
	internal static bool IsPetCooldownRefusal(string message)
	{
		// Example: reason server.actions.purch.cd with a product starting pet_ returns true; the
		// same reason for inv_slot returns false.
		return TryParseGemProductRefusal(message, out string reason, out string product)
			&& reason == "server.actions.purch.cd"
			&& product.StartsWith("pet_", StringComparison.Ordinal);
	}

	/// <summary>
	/// Unlike ClearPendingGemPurchase, this also drops the awakening-slot wait; OnDisable and
	/// OnStopClient call it so nothing stays pending on a stopped player.
	/// </summary>
	public void ResetGemPurchase()
	{
		_awakeningSlotCountBeforeBuy = null;
		ClearPendingGemPurchase();
	}

	void ClearPendingGemPurchase()
	{
		// Calls with nothing pending return here, so the stored PlayerGeneral and event
		// subscription are only touched for a real buy.
		if (!GemPurchasePending) { return; }

		if (_gemPurchaseGeneral != null)
		{
			_gemPurchaseGeneral.ChatNoticeReceived -= ReceiveGemPurchaseChat;
		}
		_gemPurchaseGeneral = null;
		_pendingGemProduct = null;
		_pendingGemDebit = 0;
		PendingGemPurchase = GemPurchaseKind.None;
		_gemPurchaseDeadline = 0f;
		GemPurchaseTimedOut = false;
	}

	/// <summary>
	/// Handles PlayerGeneral.ChatNoticeReceived while a buy is pending. Each kind lists the exact
	/// notice texts that refuse it and any other text is ignored, so "Error: Max Bank size reached
	/// (300 slots)" releases a Bank buy but leaves an Inventory buy pending.
	/// </summary>
	void ReceiveGemPurchaseChat(string message)
	{
		// Within the Utilities kind only the preset products react to a full inventory; a nickname
		// buy ignores that notice.
		bool presetPurchase = _pendingGemProduct == "lpreset" || _pendingGemProduct == "rpreset";
		// Chat notices that refuse the pending buy release it at once instead of waiting for the timeout.
		if ((PendingGemPurchase == GemPurchaseKind.Utilities && presetPurchase && message == "ui.inventory.full") ||
			(PendingGemPurchase == GemPurchaseKind.Inventory && message == "Error: Max Inventory size reached (300 slots)") ||
			(PendingGemPurchase == GemPurchaseKind.Bank && message == "Error: Max Bank size reached (300 slots)") ||
			(PendingGemPurchase == GemPurchaseKind.Service && (message == "server.minion.service.owned" || message == "ui.gem_shop.unavailable" || message == "ui.iap.not.enoughgems" || message == "ui.gem_shop.failed")) ||
			(PendingGemPurchase == GemPurchaseKind.AwakeningSlot && (message == "server.minion.limit" || message == "ui.gem_shop.unavailable" || message == "ui.iap.not.enoughgems" || message == "ui.gem_shop.failed")) ||
			(PendingGemPurchase == GemPurchaseKind.CarryPlace && (message == "server.minion.limit" || message == "server.minion.carry.changed" || message == "ui.pets.buy.price" || message == "ui.gem_shop.unavailable" || message == "ui.iap.not.enoughgems" || message == "ui.gem_shop.failed")))
		{
			RefuseGemPurchase();
		}
	}

	/// <summary>
	/// Names outside the fixed list go to MinionRules: a positive carried place gives CarryPlace, a
	/// known service gives Service, anything else None.
	/// </summary>
	static GemPurchaseKind GemPurchaseKindForProduct(string product)
	{
		switch (product)
		{
			case "nickname":
			case "lpreset":
			case "rpreset":
				return GemPurchaseKind.Utilities;
			case "inv_slot":
				return GemPurchaseKind.Inventory;
			case "bank_slot":
				return GemPurchaseKind.Bank;
			case "minion_slot":
				return GemPurchaseKind.AwakeningSlot;
			case "exp_buff_20min":
			case "exp_buff_60min":
			case "exp_buff_120min":
			case "exp_buff_240min":
			case "exp_buff_360min":
				return GemPurchaseKind.ServerBuffs;
			default:
				// Carried places have their own wire product.
				if (MinionRules.CarryProductPlace(product) > 0)
				{
					return GemPurchaseKind.CarryPlace;
				}
				return MinionRules.ServiceOfProduct(product) == null ? GemPurchaseKind.None : GemPurchaseKind.Service;
		}
	}

	// Server authors the same charge price; the client value only gates retry while a purchase is pending.
	static int GemPurchasePrice(string product)
	{
		// Must agree with GemPurchaseKindForProduct: every product given a kind there has a
		// nonzero price here and 0 marks the unknown ones. The price is also the debit
		// ReceiveGemPurchaseResult expects, so a mismatch with the server leaves the buy pending
		// until the timeout.
		switch (product)
		{
			case "nickname": return 456;
			case "lpreset":
			case "rpreset": return 380;
			case "inv_slot": return 200;
			case "bank_slot": return 100;
			case "minion_slot": return 600;
			case "exp_buff_20min": return 180;
			case "exp_buff_60min": return 450;
			case "exp_buff_120min": return 780;
			case "exp_buff_240min": return 1320;
			case "exp_buff_360min": return 3000;
			default:
				// Carried places are checked before services in both switches, so a product
				// matching both is priced and kinded as a carried place.
				if (MinionRules.CarryProductPlace(product) > 0)
				{
					return 600;
				}
				return MinionRules.ServiceOfProduct(product) == null ? 0 : 949;
		}
	}

	public void RequestMyStrikes()
	{
		CmdRequestOwnStrikes();
	}

	[Command]
	public void CmdRequestOwnStrikes()
	{
	}

	[Command]
	public void CmdMarkStrikeVersionSeen(string version)
	{
	}

	/// <summary>
	/// The raw JSON goes to the strikes panel when one exists; otherwise it is dropped.
	/// </summary>
	[TargetRpc]
	public void TargetOwnStrikesPanel(NetworkConnection target, string json)
	{
		StrikesPanelController.Instance?.Receive(json);
	}

	[TargetRpc]
	public void TargetStrikeChanged(NetworkConnection target, string json)
	{
		ReceiveStrikeChange(json);
	}

	/// <summary>
	/// Only the snapshot's version is used: an empty version or the one already notified is
	/// ignored. A new version is tried at once and, if the HUD or panel is not ready, retried by
	/// one coroutine; a later version overwrites _pendingStrikeVersion, so the retry shows only the
	/// newest.
	/// </summary>
	public void ReceiveStrikeChange(string json)
	{
		MyStrikesSnapshot snapshot = MyStrikesSnapshot.Read(json);
		if (string.IsNullOrEmpty(snapshot?.version) || snapshot.version == _notifiedStrikeVersion)
		{
			return;
		}
		_pendingStrikeVersion = snapshot.version;
		if (TryShowStrikeChange())
		{
			return;
		}
		// StartCoroutine cannot run on an inactive or disabled behaviour, so the retry is skipped
		// there and the version waits in _pendingStrikeVersion.
		if (_strikeNoticeRoutine == null && isActiveAndEnabled)
		{
			_strikeNoticeRoutine = StartCoroutine(WaitForStrikeNotice());
		}
	}

	/// <summary>
	/// Polls every half second; TryShowStrikeChange also reports success when nothing is pending,
	/// which ends the loop after StopStrikeNotices clears the version.
	/// </summary>
	IEnumerator WaitForStrikeNotice()
	{
		while (!TryShowStrikeChange())
		{
			yield return _strikeNoticeRetryWait;
		}
		_strikeNoticeRoutine = null;
	}

	/// <summary>
	/// Returns true when done, either with nothing pending or after the HUD took the offer, and
	/// false to ask for a retry. On success the version is recorded as notified and reported to the
	/// server with CmdMarkStrikeVersionSeen.
	/// </summary>
	bool TryShowStrikeChange()
	{
		if (string.IsNullOrEmpty(_pendingStrikeVersion)) { return true; }
		Action open = () =>
		{
			StrikesPanelController.Instance?.Open();
		};
		ObjectHelper helper = ObjectHelper.Current;
		if (helper?.NotificationHandler == null || StrikesPanelController.Instance == null)
		{
			return false;
		}
		// The offer opens the strikes panel when accepted; only when Offer returns true does the
		// info toast show and the version count as delivered.
		bool owned = Cyrolin.UI.Hud.HudRuntimeController.Offer(
			helper,
			"System",
			StrikesView.Text("title", "My strikes"),
			"",
			0f,
			open,
			() => { },
			"ui.strikes.changed");
		if (owned)
		{
			helper.NotificationHandler.UpdateLocalizedInfo(() => StrikesView.Text("changed", "Your strikes changed"));
		}
		if (!owned)
		{
			return false;
		}
		_notifiedStrikeVersion = _pendingStrikeVersion;
		_pendingStrikeVersion = null;
		// Sent after both fields are updated, passing the version that was just shown.
		CmdMarkStrikeVersionSeen(_notifiedStrikeVersion);
		return true;
	}

	/// <summary>
	/// Clears both versions as well, so after a restart the next snapshot is shown even if it
	/// repeats the last one.
	/// </summary>
	void StopStrikeNotices()
	{
		if (_strikeNoticeRoutine != null)
		{
			StopCoroutine(_strikeNoticeRoutine);
		}
		_strikeNoticeRoutine = null;
		_pendingStrikeVersion = _notifiedStrikeVersion = null;
		// Only the local player's object closes the shared strikes panel; stopping a remote player
		// leaves it open.
		if (isLocalPlayer)
		{
			StrikesPanelController.Instance?.Close();
		}
	}

	/// <summary>
	/// Resets the account reference and caches sibling components before OnStartClient and Start,
	/// which read them.
	/// </summary>
	void Awake()
	{
		PlayerAccount = AnonymousAccountPlaceholder;
		AccountReferenceId = 0;
		AccountReferenceText = null;
		PlayerGeneral = GetComponent<PlayerGeneral>();
		PlayerGuild = GetComponent<PlayerGuild>();
		PlayerStats = GetComponent<PlayerStats>();
		PlayerInventory = GetComponent<PlayerInventory>();
	}

	public bool HasArenaTeam()
	{
		// targetable and spectator count as no team, as do null and empty, so teammate and enemy
		// checks need both players on a real team.
		return !string.IsNullOrEmpty(arena_team) && arena_team != "targetable" && arena_team != "spectator";
	}

	public void RequestAccountReference()
	{
		// Only the owning client sends the request; other copies of this player do nothing.
		if (!isLocalPlayer) { return; }
		CmdRequestAccountReference();
	}

	public void SetAccountReference(long accountReference)
	{
		// Zero or negative values clear both fields instead of storing an id.
		if (accountReference <= 0)
		{
			AccountReferenceId = 0;
			AccountReferenceText = null;
			return;
		}
		AccountReferenceId = accountReference;
		AccountReferenceText = accountReference.ToString(CultureInfo.InvariantCulture);
	}

	[Command]
	public void CmdRequestAccountReference()
	{
	}

	[TargetRpc]
	public void TargetAccountReference(NetworkConnection target, long accountReference)
	{
		// Parsed as (not owned and not local) or non-positive id: a reply on a non-owned copy or
		// with a non-positive id is ignored, so it cannot clear an existing reference.
		if (!isOwned && !isLocalPlayer || accountReference <= 0) { return; }
		SetAccountReference(accountReference);
	}

	/// <summary>
	/// Example: player and player are teammates, player and enemy are enemies, player and
	/// targetable are neither.
	/// </summary>
	public bool IsArenaTeammateOf(PlayerAccountInfo other)
	{
		return other != null && HasArenaTeam() && other.HasArenaTeam() && arena_team == other.arena_team;
	}

	public bool IsArenaEnemyOf(PlayerAccountInfo other)
	{
		return other != null && HasArenaTeam() && other.HasArenaTeam() && arena_team != other.arena_team;
	}

	/// <summary>
	/// NameplateText is used here without a NamePlate null check, so the prefab must assign
	/// NamePlate. The player registers as a HUD world label, and is removed from that set in
	/// OnStopClient and again in OnDestroy.
	/// </summary>
	public override void OnStartClient()
	{
		NameplateText().color = PlayerNickColor;
		NameplateText().text = BuildNameplateString();
		Nickchanged();
		Cyrolin.UI.Hud.HudWorldLabelSource.Live.Add(this);
		UpdateVipMaterialEffect();
	}

	public override void OnStartLocalPlayer()
	{
	}

	public override void OnStopClient()
	{
		Cyrolin.UI.Hud.HudWorldLabelSource.Live.Remove(this);
		ResetGemPurchase();
		// Saves the hero while PlayerGeneral, stats and the login form are still reachable, before
		// the strike UI is closed.
		CacheFrontDoorHero();
		CloseStrikePopup();
		StopStrikeNotices();
	}

	void OnDestroy()
	{
		// Removing twice is expected, since OnStopClient also removes this player.
		Cyrolin.UI.Hud.HudWorldLabelSource.Live.Remove(this);
	}

	void Start()
	{
		if (isLocalPlayer)
		{
			// The local player seeds the chat nickname from the synced name; NickNameChange later
			// fills it only if it is still empty.
			PlayerGeneral.ObjectHelper.IRC_engine.nickName = PlayerNickname;
		}
		ApplyNameTitleVisibility();
	}

	void NickColorChanged(Color oldColor, Color newColor)
	{
		PlayerNickColor = newColor;
		if (NamePlate != null)
		{
			NameplateText().color = PlayerNickColor;
		}
		// Refresh the minimap dot when the synced color lands.
		if (PlayerGeneral != null)
		{
			PlayerGeneral.RefreshMinimapDot();
		}
	}

	void OnOutlawChanged(bool oldValue, bool newValue)
	{
		isPlayerPK = newValue;
		// Outlaw state changes the minimap dot.
		if (PlayerGeneral != null)
		{
			PlayerGeneral.RefreshMinimapDot();
		}
	}

	void OnFlagChanged(bool oldValue, bool newValue)
	{
		PKflaggedNow = newValue;
		// PK flag changes the minimap dot.
		if (PlayerGeneral != null)
		{
			PlayerGeneral.RefreshMinimapDot();
		}
	}

	void NickNameChange(string oldnewNick, string newNick)
	{
		PlayerNickname = newNick;
		Nickchanged();
		if (isLocalPlayer)
		{
			EnemyStats.LocalIdentityChanged();
		}
		// Fills the chat nickname only when it is empty, so a name already set by Start or
		// TargetNewNickOk is kept.
		if (isLocalPlayer &&
			PlayerGeneral != null &&
			PlayerGeneral.ObjectHelper != null &&
			PlayerGeneral.ObjectHelper.IRC_engine != null &&
			string.IsNullOrEmpty(PlayerGeneral.ObjectHelper.IRC_engine.nickName))
		{
			PlayerGeneral.ObjectHelper.IRC_engine.nickName = newNick;
		}
	}

	/// <summary>
	/// Fetches the component again when NamePlate was replaced or the cached component is gone, as
	/// Unity's == null is also true for destroyed objects; ReferenceEquals compares the stored
	/// references themselves.
	/// </summary>
	TextMeshPro NameplateText()
	{
		if (!ReferenceEquals(_nameplateSource, NamePlate) || _nameplateText == null)
		{
			_nameplateText = NamePlate.GetComponent<TextMeshPro>();
			_nameplateSource = NamePlate;
		}
		return _nameplateText;
	}

	void Nickchanged()
	{
		if (NamePlate == null) { return; }
		TextMeshPro nameplateText = NameplateText();
		if (nameplateText == null) { return; }
		string text = BuildNameplateString();
		// Assigns only when the built text differs, so hooks that change nothing shown leave the
		// TextMeshPro text alone.
		if (nameplateText.text != text)
		{
			nameplateText.text = text;
		}
	}

	public string LeagueBadge
	{
		get
		{
			// Example: League 3 puts "[SF·HC] " before the guild tag; 0 or 4 add nothing.
			return League switch
			{
				1 => "[SF] ",
				2 => "[HC] ",
				3 => "[SF·HC] ",
				_ => string.Empty,
			};
		}
	}

	void OnLeagueChanged(int oldLeague, int newLeague)
	{
		League = newLeague;
		Nickchanged();
		// A local character that dropped out of Hardcore is told so once.
		if (netIdentity == null || !isLocalPlayer || (oldLeague & 2) == 0 || (newLeague & 2) != 0)
		{
			return;
		}
		if (PlayerGeneral == null || PlayerGeneral.ObjectHelper == null)
		{
			return;
		}
		SharedPopupController.Show(
			PlayerGeneral.ObjectHelper,
			() => new SharedPopupController.Content
			{
				TitleKey = "ui.frontdoor.character.league.hardcore",
				MessageKey = "ui.league.hardcore_fell",
			});
	}

	/// <summary>
	/// Only the local player's chat UI is updated. A known guild room name wins; otherwise the
	/// channel comes from the tag, unless the server names the guild room itself.
	/// </summary>
	void OnGuildAcroChanged(string oldTag, string newTag)
	{
		if (!isLocalPlayer || PlayerGeneral == null || PlayerGeneral.ObjectHelper == null || PlayerGeneral.ObjectHelper.IRC_UI == null)
		{
			return;
		}

		if (PlayerGuild != null && PlayerGuild.GuildChatRoom != string.Empty)
		{
			PlayerGeneral.ObjectHelper.IRC_UI.SetGuildChannel(PlayerGuild.GuildChatRoom, PlayerGuild.GuildChatRoom, newTag, false);
			return;
		}

		if (PlayerGuild == null || !PlayerGuild.ServerNamesGuildRoom)
		{
			PlayerGeneral.ObjectHelper.IRC_UI.SetGuildChannelFromTag(newTag);
		}
	}

	void OnCommunityHeroChanged(bool oldValue, bool newValue)
	{
		is_community_hero = newValue;
		Nickchanged();
	}

	[Command]
	public void CmdSetNewNick(string newNick)
	{
	}

	[Command]
	public void CmdSpectator(bool setUnset)
	{
	}

	[Command]
	public void CmdAdminCmd(string cmd, string[] opions)
	{
	}

	[Command]
	public void CmdIAPBuySkin(int skinID)
	{
	}

	[Command]
	public void CmdsignIn(string login_token, string version, string hwid, string build)
	{
	}

	[Command]
	public void CmdsendIAPreceipt(string PID, string TID)
	{
	}

	[Command]
	void CmdIAPbuyWithGems(string product)
	{
	}

	[Command]
	public void CmdIAPBuyPet(int petID)
	{
	}

	[Command]
	public void CmdPetShopQuote()
	{
	}

	[Command]
	public void CmdIAPBuyPetCopy(int petID, string purchaseId, int price)
	{
	}

	[TargetRpc]
	public void TargetIAPconfirmation(NetworkConnection target, string transactionID)
	{
		PlayerGeneral.ObjectHelper.IAPmanager.update_purchase_status(transactionID);
	}

	/// <summary>
	/// Receiving a balance also empties the stored last purchase ids in PlayerPrefs and saves them
	/// at once, then updates the title shop if it is open.
	/// </summary>
	[TargetRpc]
	public void TargetPlayerIAPcurrency(NetworkConnection target, int currency)
	{
		PlayerIAPcurrency = currency;
		PlayerPrefs.SetString("lastPurchasePID", "");
		PlayerPrefs.SetString("lastPurchaseTID", "");
		PlayerPrefs.Save();
		if (TitleShopController.Instance != null)
		{
			TitleShopController.Instance.UpdateGemAmount(currency);
		}
	}

	[TargetRpc]
	public void TargetPetShopState(NetworkConnection target, int price)
	{
		PetsShopController.ReceiveShopState(PlayerGeneral.ObjectHelper, price);
	}

	/// <summary>
	/// IAPmanager sees the message first and may claim it as a receipt failure, ending here.
	/// Otherwise the shop controller sees it, replyAnalizer localizes it, the pet shop may rewrite
	/// it, then it shows as a warning for Error% replies or as info otherwise, and finally goes to
	/// chat.
	/// </summary>
	[TargetRpc]
	public void TargetIAPcommChannel(NetworkConnection target, string msg)
	{
		if (PlayerGeneral.ObjectHelper.IAPmanager?.ReceiveReceiptVerificationFailure(msg) ?? false)
		{
			return;
		}
		ShopController.ReceiveGemPurchaseResult(this, msg);
		string replyFromServer = replyAnalizer(msg);
		// Product-tagged refusals skip the pet shop handler, except the pet cooldown refusal,
		// which the pet shop takes.
		bool taggedRefusal = IsTaggedGemProductRefusal(msg) && !IsPetCooldownRefusal(msg);
		if (!taggedRefusal)
		{
			replyFromServer = PetsShopController.ReceivePurchaseReply(PlayerGeneral.ObjectHelper, msg.StartsWith("OK%0%", StringComparison.Ordinal), replyFromServer, msg);
		}
		// Untagged pet-buy errors are left to the pet shop and get no toast here; they still reach
		// chat below.
		if (taggedRefusal || !msg.StartsWith("Error%0%ui.pets.buy.", StringComparison.Ordinal))
		{
			if (msg.StartsWith("Error%", StringComparison.Ordinal))
			{
				PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => replyFromServer);
			}
			else
			{
				PlayerGeneral.ObjectHelper.NotificationHandler.UpdateInfo(replyFromServer);
			}
		}
		// Successful replies go to the system notice; every other reply goes to all chats.
		if (msg.StartsWith("OK%0%", StringComparison.Ordinal))
		{
			PlayerGeneral.ObjectHelper.IRC_engine.inject_system_notice(replyFromServer);
			return;
		}
		PlayerGeneral.ObjectHelper.IRC_engine.inject_all_chats(replyFromServer);
	}

	[TargetRpc]
	public void TargetNickChangesAvail(NetworkConnection target, int changes)
	{
		PlayerNickChangesAvail = changes;
	}

	/// <summary>
	/// Entering spectator releases the camera projection and sets orthographic size 4; leaving
	/// restores the saved camera size and recentres the camera on this player at z -10.
	/// </summary>
	[TargetRpc]
	void TargetModifySpectator(NetworkConnection target, bool setUnset)
	{
		Camera mainCamera = PlayerGeneral.ObjectHelper.GetTrackedMainCamera(null);
		if (setUnset)
		{
			spectatorMode = true;
			PlayerCam.ReleaseProjectionForSpectator();
			if (mainCamera != null)
			{
				mainCamera.orthographicSize = 4f;
				return;
			}
			UnityEngine.Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerAccountInfo][TargetModifySpectator] Could not resolve the main camera while enabling spectator mode.");
			return;
		}
		spectatorMode = false;
		if (mainCamera != null)
		{
			PlayerGeneral.ObjectHelper.ApplySavedCameraSize(mainCamera);
			mainCamera.transform.position = new Vector3(transform.position.x, transform.position.y, -10f);
			return;
		}
		UnityEngine.Debug.LogWarning($"[WARNING][{gameObject.scene.name}][PlayerAccountInfo][TargetModifySpectator] Could not resolve the main camera while disabling spectator mode.");
	}

	[TargetRpc]
	public void TargetCommands_fromAdmin(NetworkConnection target, string cmd)
	{
		// Unknown commands are ignored; tradepost opens the buy tab only while the tradepost_v1
		// feature is on.
		switch (cmd)
		{
			case "miniMapOff":
				minimapVisible = false;
				break;
			case "miniMapOn":
				minimapVisible = true;
				break;
			case "tradepost":
				if (PlayerGeneral.FeatureOn("tradepost_v1"))
				{
					TradePostController.TryOpen(PlayerGeneral.ObjectHelper, TradeTab.Buy);
				}
				break;
		}
	}

	[TargetRpc]
	public void TargetNewNickOk(NetworkConnection target, string newNick)
	{
		PlayerGeneral.ObjectHelper.IRC_engine.GetComponent<IRC_engine>().setNewNickName(newNick);
		PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => { return Assets.SimpleLocalization.LocalizationManager.Localize("ui.nickname.saved"); });
		PlayerGeneral.ObjectHelper.ReceiveNicknameResult(true, newNick);
	}

	[TargetRpc]
	public void TargetNewNickError(NetworkConnection target, string msg)
	{
		PlayerGeneral.ObjectHelper.ReceiveNicknameResult(false, msg);
		PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarnings(() => { return PlayerGeneral.ObjectHelper.NicknameReply; });
	}

	[Command]
	public void CmdAcknowledgeStrike(int strikeId)
	{
	}

	[TargetRpc]
	public void TargetStrikeRows(NetworkConnection target, string rowsJson, bool history)
	{
		ReceiveStrikes(rowsJson, history);
	}

	[TargetRpc]
	public void TargetStrikeAcknowledged(NetworkConnection target, int strikeId, string acknowledgedAt)
	{
		StrikeAcknowledged(strikeId, acknowledgedAt);
	}

	/// <summary>
	/// JSON that JsonUtility rejects with ArgumentException, a null strikes array or an empty
	/// server_utc drops the reply and keeps any current popup. A valid list replaces the old one,
	/// starts at page 0, and if the popup cannot show yet one coroutine retries.
	/// </summary>
	public void ReceiveStrikes(string rowsJson, bool history)
	{
		StrikeList list;
		try
		{
			list = JsonUtility.FromJson<StrikeList>(rowsJson);
		}
		catch (ArgumentException)
		{
			return;
		}
		if (list == null || list.strikes == null || string.IsNullOrEmpty(list.server_utc))
		{
			return;
		}
		// Closing resets strikeList and strikeAckPending, so it has to run before the new list is
		// stored.
		CloseStrikePopup();
		strikeList = list;
		strikeHistory = history;
		strikePage = 0;
		if (!ShowStrikePopup() && !strikeWaiting && isActiveAndEnabled)
		{
			StartCoroutine(WaitForStrikePopup());
		}
	}

	/// <summary>
	/// strikeWaiting stops later lists from starting a second loop; the running loop shows
	/// whichever list is current when the popup becomes free.
	/// </summary>
	IEnumerator WaitForStrikePopup()
	{
		strikeWaiting = true;
		while (!ShowStrikePopup())
		{
			yield return new WaitForSeconds(0.5f);
		}
		strikeWaiting = false;
	}

	/// <summary>
	/// Revoked wins over everything; a permanent strike, one with no expiry, or one whose
	/// expires_at sorts after server_utc is Active; otherwise Expired. Strings are compared
	/// ordinally, so both timestamps must share one fixed-width format.
	/// </summary>
	string StrikeStatus(StrikeRow row)
	{
		if (!string.IsNullOrEmpty(row.revoked_at))
		{
			return "Revoked";
		}
		if (row.permanent || string.IsNullOrEmpty(row.expires_at) || string.CompareOrdinal(row.expires_at, strikeList.server_utc) > 0)
		{
			return "Active";
		}
		return "Expired";
	}

	/// <summary>
	/// Active rows without an acknowledgement, in list order; StrikeAccept always acknowledges the
	/// first of them.
	/// </summary>
	List<StrikeRow> PendingWarnings()
	{
		return strikeList.strikes.Where(r => StrikeStatus(r) == "Active" && string.IsNullOrEmpty(r.acknowledged_at)).ToList();
	}

	/// <summary>
	/// Keeps characters 0 to 9 and 11 to 15 of the timestamp, dropping the separator at index 10,
	/// and adds " UTC"; values shorter than 16 characters show "-".
	/// </summary>
	static string StrikeUtc(string value)
	{
		if (!string.IsNullOrEmpty(value) && value.Length >= 16)
		{
			return value.Substring(0, 10) + " " + value.Substring(11, 5) + " UTC";
		}
		return "-";
	}

	/// <summary>
	/// Returns true when there is nothing left to show or the popup is up, and false to ask for a
	/// retry. It waits while another popup or the nickname confirmation is open.
	/// </summary>
	bool ShowStrikePopup()
	{
		ObjectHelper helper = ObjectHelper.Current;
		if (strikeList == null) { return true; }
		if (helper == null) { return false; }
		SharedPopupController popup = helper.GetComponent<SharedPopupController>();
		if (popup == null) { return false; }
		// strikeOpen lets a refresh of our own strike popup through even though the popup then
		// reports IsShown.
		if (!strikeOpen && (popup.IsShown || helper.NicknameConfirmationOpen)) { return false; }

		List<StrikeRow> rows = strikeHistory ? strikeList.strikes.ToList() : PendingWarnings();
		// Warning mode with no pending rows closes and reports done; history mode with no rows
		// still shows the empty-history page.
		if (!strikeHistory && rows.Count == 0)
		{
			CloseStrikePopup();
			return true;
		}
		// The total sums the counts of every active row, acknowledged or not, even in warning
		// mode; active rows with counts 1 and 2 give 3.
		int total = strikeList.strikes.Where(r => StrikeStatus(r) == "Active").Sum(r => r.count);
		// Keeps the page valid if the list shrank; with no rows it becomes 0.
		strikePage = Mathf.Clamp(strikePage, 0, Mathf.Max(0, rows.Count - 1));

		// A factory the popup calls to build its content. Warning mode always shows rows[0] with
		// the pending count in the title, while history mode shows the current page as page N of
		// M.
		Func<SharedPopupController.Content> content = () =>
		{
			SharedPopupController.Content popupContent = new SharedPopupController.Content { ConfirmFirst = true };
			string confirm;
			string cancel;
			if (rows.Count == 0)
			{
				popupContent.Title = Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.history");
				popupContent.Message = Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.history.empty");
				confirm = Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.ok");
				cancel = Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.close");
			}
			else
			{
				StrikeRow row = rows[strikeHistory ? strikePage : 0];
				string status = StrikeStatus(row);
				popupContent.Title = strikeHistory
					? string.Format(Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.history.page"), strikePage + 1, rows.Count)
					: rows.Count == 1
						? Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.accountwarning")
						: string.Format(Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.accountwarning.page"), rows.Count);
				popupContent.Message = row.public_reason;
				popupContent.Detail =
					(strikeHistory ? Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.status", new object[] { Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.status." + status) }) + "   " : "")
					+ string.Format(Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.strikes"), row.count, total)
					+ "\n" + Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.issued", new object[] { StrikeUtc(row.issued_at) })
					+ "\n" + (row.permanent
						? Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.permanent")
						: Assets.SimpleLocalization.LocalizationManager.Localize(status == "Expired" ? "ui.popup.expired" : "ui.popup.expires", new object[] { StrikeUtc(row.expires_at) }))
					+ (status == "Revoked" ? "\n" + Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.revoked", new object[] { StrikeUtc(row.revoked_at) }) : "");
				popupContent.Caution = strikeHistory
					? (status == "Active" && string.IsNullOrEmpty(row.acknowledged_at) ? Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.notack") : null)
					: Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.ack.help");
				confirm = strikeHistory
					? (strikePage + 1 < rows.Count ? Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.next") : Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.done"))
					: Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.ack");
				cancel = strikeHistory
					? Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.close")
					: Assets.SimpleLocalization.LocalizationManager.Localize("ui.popup.later");
			}
			popupContent.Confirm = confirm;
			popupContent.Cancel = cancel;
			// Keeping the popup open on accept lets StrikeAccept page forward or wait for the
			// acknowledgement reply.
			popupContent.KeepOpenOnAccept = true;
			return popupContent;
		};

		// strikeOpen is cleared before Show and set only after it succeeds, so the cancel callback
		// closes the list only for a popup this call actually showed.
		strikeOpen = false;
		if (!SharedPopupController.Show(helper, content, StrikeAccept, () =>
		{
			if (strikeOpen)
			{
				CloseStrikePopup();
			}
		}))
		{
			return false;
		}
		strikeOpen = true;
		return true;
	}

	/// <summary>
	/// History mode moves to the next page or closes after the last one. Warning mode sends one
	/// acknowledgement for the first pending row and then waits; further clicks do nothing until
	/// StrikeAcknowledged answers.
	/// </summary>
	void StrikeAccept()
	{
		if (strikeList == null) { return; }
		if (strikeHistory)
		{
			if (strikePage + 1 < strikeList.strikes.Length)
			{
				strikePage++;
				ShowStrikePopup();
				return;
			}
			CloseStrikePopup();
			return;
		}
		List<StrikeRow> pending = PendingWarnings();
		if (pending.Count == 0 || strikeAckPending != 0) { return; }
		strikeAckPending = pending[0].strike_id;
		CmdAcknowledgeStrike(strikeAckPending);
	}

	/// <summary>
	/// Replies for any id other than the awaited one are dropped. An empty timestamp means the
	/// server did not record it: the row stays pending and a warning shows. Otherwise the row is
	/// stamped, so the next ShowStrikePopup moves to the next pending warning or closes when none
	/// remain.
	/// </summary>
	public void StrikeAcknowledged(int strikeId, string acknowledgedAt)
	{
		if (strikeList == null || strikeId != strikeAckPending) { return; }
		strikeAckPending = 0;
		ObjectHelper helper = ObjectHelper.Current;
		if (string.IsNullOrEmpty(acknowledgedAt))
		{
			if (helper != null && helper.NotificationHandler != null)
			{
				helper.NotificationHandler.UpdateLocalizedWarnings(() => { return Assets.SimpleLocalization.LocalizationManager.Localize("ui.notice.ack.failed"); });
			}
		}
		else
		{
			foreach (StrikeRow row in strikeList.strikes)
			{
				if (row.strike_id == strikeId)
				{
					row.acknowledged_at = acknowledgedAt;
				}
			}
		}
		if (strikeOpen)
		{
			ShowStrikePopup();
		}
	}

	/// <summary>
	/// Dismisses the shared popup only when strike content was on it, so another feature's popup
	/// stays; the list and any pending acknowledgement are always forgotten.
	/// </summary>
	void CloseStrikePopup()
	{
		ObjectHelper helper = ObjectHelper.Current;
		bool wasOpen = strikeOpen;
		strikeOpen = false;
		if (wasOpen && helper != null)
		{
			helper.GetComponent<SharedPopupController>()?.Dismiss();
		}
		strikeList = null;
		strikeAckPending = 0;
	}

	/// <summary>
	/// Plans are matched by name prefix, so any name starting with Silver, Gold or Platinum picks
	/// that plan's sprite; other names show no icon.
	/// </summary>
	private string GetVipNameplateIcon()
	{
		if (PlayerStats == null || string.IsNullOrEmpty(PlayerStats.vip_sub_plan_name))
		{
			return string.Empty;
		}

		string planName = PlayerStats.vip_sub_plan_name;
		if (planName.StartsWith("Silver")) { return "<size=1><sprite=\"nameplate_icons\" index=43></size> "; }
		else if (planName.StartsWith("Gold")) { return "<size=1><sprite=\"nameplate_icons\" index=44></size> "; }
		else if (planName.StartsWith("Platinum")) { return "<size=1><sprite=\"nameplate_icons\" index=45></size> "; }

		return string.Empty;
	}


	private string GetCommunityHeroIcon()
	{
		if (is_community_hero)
		{
			return "<size=1><sprite=\"nameplate_icons\" index=9></size> ";
		}
		return string.Empty;
	}

	// Rebirth milestone star beside names. Self reads the synced stats, remotes the status carried by PlayerGeneral.
	int GetNameplateMilestoneIndex()
	{
		// -1 means no milestone star; without stats nothing is shown.
		if (PlayerStats == null) { return -1; }
		int stars = -1;
		if (isLocalPlayer)
		{
			int starTier = ProgressionLimits.HighestMilestoneTierReached(PlayerStats.Total_rebirths);
			stars = ProgressionLimits.MilestoneIconIndex(starTier);
		}
		else if (PlayerGeneral != null)
		{
			stars = PlayerGeneral.MilestoneIconIndex;
		}
		return stars;
	}

	// Baked plate text, rebuilt only when a displayed term actually changed.
	string cachedNameplateText;
	string cachedNameplateNickname;
	string cachedNameplateGuild;
	string cachedNameplateVipPlan;
	int cachedNameplateLevel = 0;
	int cachedNameplateLeague;
	int cachedNameplateMilestone;
	bool cachedNameplateHero;

	string BuildNameplateString()
	{
		// Every nameplate term, including the VIP plan and the milestone star, must be covered by the cache check.
		int level = PlayerStats == null ? 0 : PlayerStats.PlayerLevel;
		string vipPlan = PlayerStats == null ? null : PlayerStats.vip_sub_plan_name;
		int milestone = GetNameplateMilestoneIndex();
		if (cachedNameplateText != null
			&& cachedNameplateNickname == PlayerNickname
			&& cachedNameplateGuild == PlayerGuildAcro
			&& cachedNameplateLevel == level
			&& cachedNameplateLeague == League
			&& cachedNameplateVipPlan == vipPlan
			&& cachedNameplateHero == is_community_hero
			&& cachedNameplateMilestone == milestone)
		{
			return cachedNameplateText;
		}

		string vipIcon = GetVipNameplateIcon();
		string communityHeroIcon = GetCommunityHeroIcon();
		string milestoneIcon = milestone < 0
			? string.Empty
			: "<size=1><sprite=\"nameplate_rebirth\" index=" + milestone + "></size> ";

		// Show guild name between brackets if player is in a guild
		string guildText = string.IsNullOrEmpty(PlayerGuildAcro) ? string.Empty : "[" + PlayerGuildAcro + "]";
		// Example: League 2, guild tag ABC and nickname Bob give the icons followed by
		// "<mark=#00000034>[HC] [ABC]Bob " plus ProgressionFormat.Level(level) and "</mark>", the
		// mark drawing a translucent black background.
		cachedNameplateText = vipIcon + communityHeroIcon + milestoneIcon + "<mark=#00000034>" + LeagueBadge + guildText + PlayerNickname + " " + ProgressionFormat.Level(level) + "</mark>";
		cachedNameplateNickname = PlayerNickname;
		cachedNameplateGuild = PlayerGuildAcro;
		cachedNameplateLevel = level;
		cachedNameplateLeague = League;
		cachedNameplateVipPlan = vipPlan;
		cachedNameplateHero = is_community_hero;
		cachedNameplateMilestone = milestone;
		return cachedNameplateText;
	}

	/// <summary>
	/// Only Platinum plans get the body overlay and weapon glow; every other plan writes zeros, so
	/// a lapsed plan clears the effect. For each equipped right- or left-hand item its upgrade
	/// level picks a tier, and a later item for the same hand overwrites an earlier one.
	/// </summary>
	public void UpdateVipMaterialEffect()
	{
		if (PlayerStats == null || PlayerGeneral == null || PlayerInventory == null || PlayerGeneral.PlayerAnimatorC == null)
		{
			return;
		}

		bool showPlatinumEffect = false;
		if (!string.IsNullOrEmpty(PlayerStats.vip_sub_plan_name))
		{
			showPlatinumEffect = PlayerStats.vip_sub_plan_name.StartsWith("Platinum");
		}

		PlayerAnimatorC avatar = PlayerGeneral.PlayerAnimatorC;
		if (showPlatinumEffect)
		{
			Color vipOutlineColor = new Color(1f, 0.63529414f, 0f);
			SetOverlayBlend(avatar.body_renderer, platinumBodyShininess);
			// Weapon glow tints each hand by the upgrade level of the equipped item.
			float rightGlow = 0f;
			float rightBlend = 0f;
			Color rightColor = Color.white;
			float rightOutlineAlpha = 0f;
			float leftGlow = 0f;
			float leftBlend = 0f;
			Color leftColor = Color.white;
			float leftOutlineAlpha = 0f;
			foreach (InventoryItem invItem in PlayerInventory.Inventory.EquippedList)
			{
				Item item = PlayerGeneral.ObjectHelper.ItemDatabase.FetchItemByID(invItem.itemID);
				if (item == null) { continue; }
				if (item.useAs != Item.UseAs.RightHand && item.useAs != Item.UseAs.LeftHand) { continue; }
				float itemGlow = 0f;
				float itemBlend = 0f;
				Color itemColor = Color.black;
				int upgrade = invItem.itemUpgrade;
				// Tiers: 1 to 3 white, 4 to 6 cyan, 7 to 10 yellow, 11 to 13 magenta, 14 to 15
				// orange; 0 or above 15 keeps 0 values with black. Only exactly 15 adds the
				// outline.
				if (upgrade >= 1 && upgrade <= 3)
				{
					itemGlow = 0.25f; itemBlend = 0.8f; itemColor = Color.white;
				}
				else if (upgrade >= 4 && upgrade <= 6)
				{
					itemGlow = 0.25f; itemBlend = 1f; itemColor = Color.cyan;
				}
				else if (upgrade >= 7 && upgrade <= 10)
				{
					itemGlow = 0.3f; itemBlend = 1.5f; itemColor = new Color(1f, 0.792f, 0.016f, 1f);
				}
				else if (upgrade >= 11 && upgrade <= 13)
				{
					itemGlow = 0.4f; itemBlend = 2f; itemColor = Color.magenta;
				}
				else if (upgrade >= 14 && upgrade <= 15)
				{
					itemGlow = 0.5f; itemBlend = 2.5f; itemColor = new Color(1f, 0.5f, 0f);
				}
				if (item.useAs == Item.UseAs.RightHand)
				{
					rightGlow = itemGlow; rightBlend = itemBlend; rightColor = itemColor;
					if (upgrade == 15) { rightOutlineAlpha = 1f; }
				}
				else
				{
					leftGlow = itemGlow; leftBlend = itemBlend; leftColor = itemColor;
					if (upgrade == 15) { leftOutlineAlpha = 1f; }
				}
			}
			SetWeaponLook(avatar.armar_renderer, rightGlow, rightBlend, rightColor, rightOutlineAlpha, vipOutlineColor);
			SetWeaponLook(avatar.armal_renderer, leftGlow, leftBlend, leftColor, leftOutlineAlpha, vipOutlineColor);
		}
		else
		{
			SetOverlayBlend(avatar.body_renderer, 0f);
			SetWeaponLook(avatar.armar_renderer, 0f, 0f, Color.black, 0f, Color.black);
			SetWeaponLook(avatar.armal_renderer, 0f, 0f, Color.black, 0f, Color.black);
		}
	}

	/// <summary>
	/// One block shared by all players and renderers; every use first reads the target renderer's
	/// current block into it, so values set for one renderer do not leak into another.
	/// </summary>
	static MaterialPropertyBlock vipBlock;
	static readonly int OverlayBlendId = Shader.PropertyToID("_OverlayBlend");
	static readonly int OverlayGlowId = Shader.PropertyToID("_OverlayGlow");
	static readonly int OverlayColorId = Shader.PropertyToID("_OverlayColor");
	static readonly int OutlineAlphaId = Shader.PropertyToID("_OutlineAlpha");
	static readonly int OutlineColorId = Shader.PropertyToID("_OutlineColor");
	static readonly int HitEffectBlendId = Shader.PropertyToID("_HitEffectBlend");
	/// <summary>
	/// Created lazily from the first outlined renderer's material and then shared by every +15
	/// outline; outline15Source is the material such renderers get back.
	/// </summary>
	static Material outline15Material;
	static Material outline15Source;

	// Writes the body overlay blend; zeroing clears the property block once no other effect uses it.
	static void SetOverlayBlend(SpriteRenderer renderer, float blend)
	{
		if (renderer == null) { return; }
		if (blend <= 0f)
		{
			if (vipBlock == null) { vipBlock = new MaterialPropertyBlock(); }
			renderer.GetPropertyBlock(vipBlock);
			// Nothing was written, nothing to clear.
			if (!vipBlock.HasFloat(OverlayBlendId)) { return; }
			// Release the block only when the hit effect and outline are idle too.
			if (vipBlock.GetFloat(HitEffectBlendId) <= 0f && vipBlock.GetFloat(OutlineAlphaId) <= 0f)
			{
				renderer.SetPropertyBlock(null);
				return;
			}
			vipBlock.SetFloat(OverlayBlendId, 0f);
			renderer.SetPropertyBlock(vipBlock);
			return;
		}
		// A positive blend switches the renderer to the effect material and writes the sprite rect
		// together with the blend.
		PlayerAnimatorC.UseEffectMaterial(renderer);
		if (vipBlock == null) { vipBlock = new MaterialPropertyBlock(); }
		renderer.GetPropertyBlock(vipBlock);
		vipBlock.SetFloat(OverlayBlendId, blend);
		PlayerAnimatorC.WriteSpriteRect(vipBlock, renderer.sprite);
		renderer.SetPropertyBlock(vipBlock);
	}

	// Weapon glow plus the +15 outline on a hand renderer. An outline swaps in a shared outline material
	// copy; without one the renderer goes back to its source material.
	public static void SetWeaponLook(SpriteRenderer renderer, float blend, float glow, Color color, float outlineAlpha, Color outlineColor)
	{
		if (renderer == null)
		{
			return;
		}
		// The effect material is needed for either a glow or an outline.
		if (blend > 0f || outlineAlpha > 0f)
		{
			PlayerAnimatorC.UseEffectMaterial(renderer);
		}
		if (outlineAlpha > 0f)
		{
			// The source is whatever shared material the first outlined renderer has at that
			// moment, after UseEffectMaterial ran.
			if (outline15Material == null)
			{
				outline15Source = renderer.sharedMaterial;
				outline15Material = new Material(outline15Source) { name = outline15Source.name + " +15" };
				outline15Material.DisableKeyword("OUTBASEPIXELPERF_ON");
				outline15Material.EnableKeyword("OUTTEXT_ON");
				outline15Material.EnableKeyword("OUTDIST_ON");
			}
			renderer.sharedMaterial = outline15Material;
		}
		else if (outline15Material != null && renderer.sharedMaterial == outline15Material)
		{
			// Only a renderer wearing the shared outline copy is set back; any other material is
			// left as it is.
			renderer.sharedMaterial = outline15Source;
		}
		if (blend <= 0f && outlineAlpha <= 0f)
		{
			if (vipBlock == null) { vipBlock = new MaterialPropertyBlock(); }
			renderer.GetPropertyBlock(vipBlock);
			// Skip the no-op write when nothing was written before.
			if (!vipBlock.HasFloat(OverlayBlendId) && !vipBlock.HasFloat(OutlineAlphaId)) { return; }
			// Release the block only when the hit effect is idle.
			if (vipBlock.GetFloat(HitEffectBlendId) <= 0f)
			{
				renderer.SetPropertyBlock(null);
				return;
			}
			// While a hit effect is still running the block is kept, with the overlay and outline
			// values zeroed and the passed colors written.
			vipBlock.SetFloat(OverlayBlendId, 0f);
			vipBlock.SetFloat(OverlayGlowId, 0f);
			vipBlock.SetColor(OverlayColorId, color);
			vipBlock.SetFloat(OutlineAlphaId, 0f);
			vipBlock.SetColor(OutlineColorId, outlineColor);
			renderer.SetPropertyBlock(vipBlock);
			return;
		}
		if (vipBlock == null) { vipBlock = new MaterialPropertyBlock(); }
		renderer.GetPropertyBlock(vipBlock);
		vipBlock.SetFloat(OverlayBlendId, blend);
		vipBlock.SetFloat(OverlayGlowId, glow);
		vipBlock.SetColor(OverlayColorId, color);
		vipBlock.SetFloat(OutlineAlphaId, outlineAlpha);
		vipBlock.SetColor(OutlineColorId, outlineColor);
		PlayerAnimatorC.WriteSpriteRect(vipBlock, renderer.sprite);
		renderer.SetPropertyBlock(vipBlock);
	}

	// Localize the server's reply text for display; unknown reply shapes get a generic error.
	static string replyAnalizer(string reply)
	{
		char delimiter = '%';
		// "OK%0%text", "Error%0%text" and "Error%9000%text" yield text, which is then localized
		// with itself as fallback; any other shape keeps the generic error. The reply needs at
		// least two '%' parts, and three when the code matches.
		string[] substrings = reply.Split(delimiter);
		string result = "Error - IAP#7000 - Please report this error";

		if (substrings[0] == "OK")
		{
			switch (substrings[1])
			{
				case "0":
					result = substrings[2];
					break;
			}
		}
		else if (substrings[0] == "Error")
		{
			switch (substrings[1])
			{
				case "0":
					result = substrings[2];
					break;
				case "9000":
					result = substrings[2];
					break;
			}
		}
		return ArmoryLocalizationHelper.LocalizeWithFallback(result, result);
	}

	// Remembers the local hero for the front door when the client stops.
	void CacheFrontDoorHero()
	{
		// Skipped unless this is the local player and the server load has finished, so a character
		// still loading is not saved.
		if (!isLocalPlayer || PlayerGeneral == null || !PlayerGeneral.server_load_finish || PlayerGeneral.ObjectHelper == null || PlayerStats == null)
		{
			return;
		}
		PlayerAnimatorC animator = GetComponent<PlayerAnimatorC>();
		// The class is stored as its index in ClassesCatalog.WireNames; an unknown class name
		// gives -1 and nothing is saved.
		int classIndex = System.Array.IndexOf(ClassesCatalog.WireNames, PlayerStats.PlayerSelectedClass);
		if (animator == null || classIndex < 0 || string.IsNullOrEmpty(PlayerNickname))
		{
			return;
		}
		new FrontDoorHeroData
		{
			Class = classIndex,
			Name = PlayerNickname,
			ArmorSkin = animator.PlayerArmorSkin,
			WeaponSkin = animator.PlayerWeaponSkin
		}.Save(PlayerGeneral.ObjectHelper.LoginForm.Email);
	}

	/// <summary>
	/// show_titles and show_nameplates share one scheme: -1 shows for everyone, 0 hides only on
	/// your own character, 1 hides for everyone, and other values leave the current state. A player
	/// with no title in use (0) always has the title section hidden.
	/// </summary>
	public void ApplyNameTitleVisibility()
	{
		if (PlayerGeneral == null || PlayerGeneral.ObjectHelper == null || PlayerGeneral.ObjectHelper.UserConfigs == null || PlayerGeneral.TitleSection == null || NamePlate == null)
		{
			return;
		}

		if (PlayerGeneral.PlayerTitleInUse != 0)
		{
			switch (PlayerGeneral.ObjectHelper.UserConfigs.show_titles)
			{
				case -1:
					PlayerGeneral.TitleSection.gameObject.SetActive(true);
					break;
				case 0:
					if (isLocalPlayer)
						PlayerGeneral.TitleSection.gameObject.SetActive(false);
					else
						PlayerGeneral.TitleSection.gameObject.SetActive(true);
					break;
				case 1:
					PlayerGeneral.TitleSection.gameObject.SetActive(false);
					break;
				default:
					break;
			}
		}
		else
		{
			PlayerGeneral.TitleSection.gameObject.SetActive(false);
		}

		switch (PlayerGeneral.ObjectHelper.UserConfigs.show_nameplates)
		{
			case -1:
				NamePlate.SetActive(true);
				break;
			case 0:
				if (isLocalPlayer)
					NamePlate.SetActive(false);
				else
					NamePlate.SetActive(true);
				break;
			case 1:
				NamePlate.SetActive(false);
				break;
			default:
				break;
		}
	}

	/// <summary>
	/// The checks run on the client: at least one free inventory slot first, then a gem balance
	/// covering the price, otherwise the gem shop opens. A full inventory shows the warning with a
	/// duration of 3, and confirming the dialog calls IAP_BuyNow.
	/// </summary>
	public void preCheckIAPBuySkin(int skinPrice, int skinID, string skinName)
	{

		if (PlayerInventory.inventoryFreeSpaces() > 0)
		{
			if (PlayerIAPcurrency >= skinPrice)
			{
				PlayerGeneral.ObjectHelper.ShowBuyConfirmation(
					() => string.Format(Assets.SimpleLocalization.LocalizationManager.Localize("ui.iap.buyskin"), skinPrice, skinName),
					() => IAP_BuyNow(skinID)
				);
			}
			else
			{
				PlayerGeneral.ObjectHelper.OpenGemShop();
			}
		}
		else
		{
			PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedWarningForKey("ui.inventory.full", () => { return Assets.SimpleLocalization.LocalizationManager.Localize("ui.inventory.full"); }, 3f);
		}
	}

	public void IAP_BuyNow(int skinID)
	{
		// Shows the buying notice first, then sends the skin request to the server.
		PlayerGeneral.ObjectHelper.NotificationHandler.UpdateLocalizedInfo(() => { return Assets.SimpleLocalization.LocalizationManager.Localize(string.Format("ui.buying.now", new object[] { })); });
		CmdIAPBuySkin(skinID);
	}
}
