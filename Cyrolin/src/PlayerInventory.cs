using System;
using Mirror;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using System.Runtime.CompilerServices;
#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine.Events;
using Firebase.Auth;
using System.Linq;
using UnityEngine.UI;


public partial class PlayerInventory : NetworkBehaviour
{
    private const float BankMoveReplyTimeout = 2f;

    private bool _guildEggInventoryConfirmed;
    private bool _guildEggStateReceived;
    private bool _guildEggActionPending;
    private bool _guildEggCanPurchase;
    private bool _guildEggCanPlace;
    private bool _guildEggReading;
    private float _nextGuildEggRead;
    private float _guildEggLastReply;
    internal const string MINION_PLANT_FLAG = "minion_seed_plant_v1";

    private bool GuildEggViewCurrent
    {
        get
        {
            if (isLocalPlayer && NetworkClient.active && NetworkClient.ready && _guildEggStateReceived
                && Time.unscaledTime - _guildEggLastReply < 10f) {
                if (GetComponent<PlayerGuild>() is PlayerGuild guild
                    && guild.PlayerGuildID == _guildEggView.guild && guild.PlayerGuildID > 0)
                    return guild.PlayerGuildRole >= 3;
            }
            return false;
        }
    }

    public IReadOnlyList<GuildEggInventoryView.Row> GuildEggRows =>
        GuildEggViewCurrent ? _guildEggView.rows : Array.Empty<GuildEggInventoryView.Row>();

    public string GuildEggSelectedId => GuildEggViewCurrent ? _guildEggView.selectedId : null;

    public long GuildEggLatestExpiry => GuildEggViewCurrent ? _guildEggView.selectedExpires : 0L;

    public string GuildEggSelectionState => GuildEggViewCurrent ? _guildEggView.selectedState : null;

    public int GuildEggReplyRevision { get; private set; }

    public bool GuildEggAvailable => HasGuildEggInventory && _guildEggView.available;

    public int GuildEggSelectedUid => HasGuildEggInventory ? _guildEggView.selectedUid : 0;

    public string GuildEggPlacementStatus => _guildEggView.placementStatus;

    public string GuildEggPlacementReason => _guildEggView.placementReason;

    public bool CanPurchaseGuildEgg => GuildEggClientReady() && !_guildEggReading && _guildEggCanPurchase;

    public bool CanPlaceGuildEgg => GuildEggClientReady() && !_guildEggReading && _guildEggCanPlace;

    public bool HasGuildEggInventory => GuildEggViewCurrent && _guildEggInventoryConfirmed;

    public bool CanSelectGuildEgg => GuildEggClientReady() && !_guildEggReading && _guildEggInventoryConfirmed;

    public int GuildEggPage => Math.Max(0, _guildEggCursors.IndexOf(_guildEggView.after));

    public bool GuildEggHasPrevious => GuildEggPage > 0;

    public bool GuildEggHasNext => !string.IsNullOrEmpty(_guildEggView.next);

    public string GuildEggStatusKey
    {
        get
        {
            if (GuildEggViewCurrent
                && (!_guildEggStateReceived || Time.unscaledTime - _guildEggLastReply < 10f))
                return _guildEggActionPending ? "ui.egg.request_pending" : _guildEggStatus;
            return "ui.egg.unconfirmed";
        }
    }

    public void RequestGuildEggState()
    {
        if (!isLocalPlayer || !NetworkClient.active || !NetworkClient.ready
            || Time.unscaledTime < _nextGuildEggRead) return;
        _nextGuildEggRead = Time.unscaledTime + 2f;
        CmdRequestGuildEggState();
    }

    public void RequestGuildEggPage(bool next)
    {
        if (!CanSelectGuildEgg || (next ? !GuildEggHasNext : !GuildEggHasPrevious)) return;
        _guildEggActionPending = true;
        CmdRequestGuildEggPage(next ? _guildEggView.next : _guildEggCursors[GuildEggPage - 1]);
    }

    public void RequestGuildEggSelection(string eggId)
    {
        if (!CanSelectGuildEgg || eggId == GuildEggSelectedId) return;
        _guildEggActionPending = true;
        CmdSelectGuildEgg(eggId);
    }

    public void RequestGuildEggPurchase(string payment)
    {
        if (!CanPurchaseGuildEgg || (payment != "gold" && payment != "gems")) return;
        _guildEggActionPending = true;
        CmdPurchaseGuildEgg(payment);
    }

    public void RequestGuildEggPlacement(string confirmedId)
    {
        if (!CanPlaceGuildEgg || confirmedId != GuildEggSelectedId) return;
        _guildEggActionPending = true;
        CmdPlaceGuildEgg();
    }

    private bool GuildEggClientReady()
    {
        PlayerGuild guild = GetComponent<PlayerGuild>();
        return isLocalPlayer && NetworkClient.active && NetworkClient.ready && _guildEggStateReceived
            && !_guildEggActionPending && Time.unscaledTime - _guildEggLastReply < 10f
            && guild != null && guild.PlayerGuildID == _guildEggView.guild && guild.PlayerGuildID > 0
            && guild.PlayerGuildRole >= 3;
    }

    public bool SmithingServerOn { get; private set; }
    public bool OrePiecesOn => PlayerGeneral != null && PlayerGeneral.FeatureOn("smith_ore_pieces_v1");
    public int SmithingLevel { get; private set; }
    internal PlayerGeneral SmithingOwner => PlayerGeneral;
    public event Action SmithingStateChanged;

    internal void SetSmithingState(bool on, int smithingLevel)
    {
        if (SmithingServerOn == on && SmithingLevel == smithingLevel) return;
        SmithingServerOn = on;
        SmithingLevel = smithingLevel;
        var changed = SmithingStateChanged;
        changed?.Invoke();
    }

    public static string SmithBarCostLine(Inventory inventory, SmithAction action, InventoryItem item, Item definition)
    {
        if (SmithingRules.KitAction(action) && inventory?.PlayerInventory?.SmithKitsServerOn == true)
        {
            return item != null && definition != null
                ? SmithKitCostLine(action, FittingKits(inventory, action, SmithingRules.ItemTier(definition, item.quality)).Count)
                : null;
        }
        if (!TrySmithBarCost(inventory, action, item, definition, out var bar, out var required, out var available)) return null;
        return string.Format(
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.smith.cost.bars", "Cost: {0} {1} (you have {2})"),
            required, PlainBarName(ArmoryLocalizationHelper.LocalizeWithFallback("material.name." + ((int)bar).ToString(), bar.ToString())), available);
    }

    public static string SmithKitName(SmithAction action)
    {
        return ArmoryLocalizationHelper.LocalizeWithFallback(
            "item.name." + SmithingRules.KitItemId(action),
            action + " Kit");
    }

    public static string SmithKitCostLine(SmithAction action, int fitting)
    {
        return string.Format(
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.smith.cost.kit", "Uses 1 {0} (you have {1} that fit)"),
            SmithKitName(action), fitting);
    }

    public static string SmithKitMissingLine(SmithAction action)
    {
        return string.Format(
            ArmoryLocalizationHelper.LocalizeWithFallback("ui.smith.gate.kit", "No fitting {0}. Smiths craft it."),
            SmithKitName(action));
    }

    public bool SmithUpgradeServerOn { get; private set; }

#region Death protection storage
    public const int ENCHANT_NOTHING_HAPPENED= -1;

#endregion

#region Boss keys

    private bool _totemOrbRequestPending;
    private float _totemOrbRequestSentAt;
    private string _totemOrbFeedbackKey;
    private float _totemOrbFeedbackAt;
    private const float TOTEM_ORB_REPLY_SECONDS = 30f;
    private const float TOTEM_ORB_RESULT_SECONDS = 15f;
#endregion

#region variables

    [HideInInspector]
    public Inventory Inventory;
    [HideInInspector]
    public ItemDatabase ItemDatabase;
    public int invSize;
    public int goldInvSize;
    public int goldBankSize;
    public int PlayerQualityScore = 0;
    private PlayerAccountInfo PlayerAccountInfo;
    private PlayerStats PlayerStats;
    private PlayerGeneral PlayerGeneral;
    public PlayerFriendsController PlayerFriendsController;
    [HideInInspector]
    public PlayerBuyingFromNPC PlayerBuyingFromNPC;
    public long Gold;
    private PlayerConditions PlayerConditions;
    private PlayerGuild PlayerGuild;
    public bool trade_locked = false;
    public bool remote_trade_locked = false;
    public string TradingWith;
    public int number_of_offered_items;
    public int LocalTradeGold = 0;
    public int RemoteTradeGold = 0;
    public int bankSize;
    public int SentOfferEdits;
    public int AnsweredOfferEdits;
    // The last observation drawn for the local player. Re-read at OK so a
    // counter-edit that changed the peer's slots cannot confirm unseen terms.
    public ShownOffer LastDrawnOffer;
    private int _lastOfferRevision;
    public const float TradeAnswerTimeoutSeconds = 6f;
    private UnityEngine.Coroutine _delayedItemDrawCoroutine;

    // Trash can actions. The explicit choice avoids the data loss of making
    // sale the default for every right-drag release.
    public const int TRASH_SALVAGE = 0;
    public const int TRASH_SELL = 1;
    public const int TRASH_DESTROY = 2;
#endregion

#region Locks

    public const float TRASH_SEND_IDLE_SECONDS = 1f;
    private const float LockReplyWaitSeconds = 15f;

    private string deviceLockImportKey;
    private string deviceLockEditsKey;

    // Each account has its own local view of which inventory rows are locked.
    // Lock/unlock RPCs already carry the authoritative item UID, and the
    // server checks file ownership before changing anything, so one player's
    // click cannot mutate another account's item.
    //
    // Login can parent a previously torn-down inventory row again. Apply the
    // known state to that concrete row; revisit when equip/stash movement can
    // recreate rather than reuse row identity.
    internal const string LOCK_EDITS_PREFIX = "inv_lock_edits_";
    internal const string LOCK_EDITS_BEFORE_LOGIN_KEY = LOCK_EDITS_PREFIX + "0";
    public const string LOCKS_SENT_PREFIX = "inv_locks_sent_";
    public const int SEALED_ORB_ITEM_ID = 29321;

#endregion

#region Nearby pickup

    private static int NearbyPickupMask;
    private static bool nearbyPickupMaskInitialized;
    private float nextNearbyPickup;

    // A manually activated pickup survives async item loads. Rescan only if
    // that one recorded drop disappears before its callback arrives.
    [System.NonSerialized]
    public droppedItemInfo WalkToDrop;
#endregion

#region Book of Shards legacy cleanup

    // Durable account-level safeguard. CmdShardUpgrade is not idempotent after
    // the upgraded shard is consumed, and the client server and caller can be
    // three different players after a redirect, relog or reconnect.
    private string _shardUpgradeAccount;
    private bool _shardRecoveryActive;
#endregion

#region Bag until space frees

    private const string TRADE_CANCEL_REMOTE_BAG = "Trade Cancelled: Remote player out of inventory space";
    private const string TRADE_CANCEL_LOCAL_BAG  = "Trade Cancelled: Not enough free inventory space";
    public const string PickupNothingNearKey = "ui.loot.nothing.near";
    public const string PickupRefusalSelfFound = "ui.loot.self.found";
    // Shared with the account guard. Five seconds gives a full inventory
    // time to drain before the same droppedItemInfo source is requested
    // again.
    public const float PICKUP_RETRY_SECONDS = 5f;

    public bool TrySendBankMove(int oper, InventoryItem item)
    {
        if (item == null) return false;
        if (Time.unscaledTime - bankMoveSentAt < BankMoveReplyTimeout)
        {
            PlayerGeneral?.ObjectHelper?.NotificationHandler
                ?.UpdateLocalizedWarningForKey("ui.bank.pending", () => CollectionText.Localize("ui.bank.pending",
                    "Another bank move is still running. Try again."), 3f);
            return false;
        }
        bankMoveSentAt = Time.unscaledTime;
        CmdOperBank(oper, item.itemUniqueID);
        return true;
    }

    public static string BankMoveText(int oper, int itemId, bool accepted, string reasonKey)
    {
        if (accepted)
        {
            string name = CollectionText.Localize("item.name." + itemId.ToString(), itemId.ToString());
            return oper == 1
                ? CollectionText.Format("ui.bank.deposited", "Deposited {0}.", name)
                : CollectionText.Format("ui.bank.withdrawn", "Withdrawn {0}.", name);
        }
        // The existing bank-denied event has no reason and is also useful for
        // distance races that the current client predicate cannot predict.
        if (reasonKey == "ui.bank.duplicate")
            return CollectionText.Localize(reasonKey,
                "This item is already in your bag, bank or equipment. The extra copy was removed.");
        if (oper == 0 && reasonKey == "ui.bank.no-access")
            return CollectionText.Localize(reasonKey, "You are too far from the bank.");
        string result = CollectionText.Localize("ui.bank.refused",
            "The bank refused the move. Nothing changed.");
        switch (reasonKey)
        {
        case "ui.bank.full.server": return result + " " + CollectionText.Localize(
            reasonKey, "The bank is full.");
        case "ui.bank.throttled": return result + " " + CollectionText.Localize(
            reasonKey, "You are moving items too fast. Try again.");
        case "ui.bank.pending": return result + " " + CollectionText.Localize(
            reasonKey, "Another bank move is still running. Try again.");
        case "ui.inventory.full": return result + " " + CollectionText.Localize(
            reasonKey, "Inventory Full");
        case "ui.pet-summoned": return result + " " + CollectionText.Localize(
            reasonKey, "This companion is still summoned");
        case "ui.bank.no-access": return result + " " + CollectionText.Localize(
            reasonKey, "You are too far from the bank.");
        default: return result;
        }
    }
#endregion
}
