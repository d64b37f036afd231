using System;
using Mirror;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using System.Runtime.CompilerServices;
#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Firebase.Auth;
using System.Linq;
using UnityEngine.UI;
using static NT_filter;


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

    [Command]
    public void CmdRequestGuildEggState()
    {
        PlayerGuild guild = GetComponent<PlayerGuild>();
        GuildEggInventoryView view =
            guild != null ? guild.GuildEggInventoryView() : GuildEggInventoryPolicy.NotConfirmed();
        TargetGuildEggState(view);
        _nextGuildEggRead = Time.unscaledTime + 2f;
    }

    [Command]
    public void CmdRequestGuildEggPage(string after)
    {
        PlayerGuild guild = GetComponent<PlayerGuild>();
        GuildEggInventoryView view = guild != null
            ? guild.GuildEggInventoryView(after)
            : GuildEggInventoryPolicy.NotConfirmed();
        TargetGuildEggState(view);
        _nextGuildEggRead = Time.unscaledTime + 2f;
    }

    [Command]
    public void CmdSelectGuildEgg(string eggId)
    {
        PlayerGuild guild = GetComponent<PlayerGuild>();
        GuildEggInventoryView? view = guild == null
            ? null
            : guild.SelectGuildEgg(eggId);
        if (view.HasValue)
            TargetGuildEggState(view.Value);
    }

    [Command]
    public void CmdPurchaseGuildEgg(string payment)
    {
        PlayerGuild guild = GetComponent<PlayerGuild>();
        GuildEggInventoryView? view = guild == null
            ? null
            : guild.PurchaseGuildEgg(payment);
        if (view.HasValue)
            TargetGuildEggState(view.Value);
    }

    [Command]
    public void CmdPlaceGuildEgg()
    {
        PlayerGuild guild = GetComponent<PlayerGuild>();
        GuildEggInventoryView? view = guild == null
            ? null
            : guild.PlaceGuildEgg(GetComponent<PlayerStats>());
        if (view.HasValue)
            TargetGuildEggState(view.Value);
    }

    [TargetRpc]
    private void TargetGuildEggState(int controls, string payload, string status)
    {
        if (!GuildEggInventoryPolicy.RestrictedKnown(controls))
            return;
        _guildEggInventoryConfirmed =
            GuildEggInventoryPolicy.RestrictedEnabled(controls);
        _guildEggCanPurchase =
            GuildEggInventoryPolicy.RestrictedCanPurchase(controls);
        _guildEggCanPlace = GuildEggInventoryPolicy.RestrictedCanPlace(controls);
        if (!_guildEggInventoryConfirmed) {
            status = "ui.egg.unconfirmed";
            _guildEggStateReceived = true;
        } else if (GuildEggInventoryPolicy.RestrictedReplyArrived(
                _guildEggStateReceived)) {
            _guildEggView = GuildEggInventoryPolicy.Decode(payload);
            _guildEggView.state = status;
            _guildEggLastReply = Time.unscaledTime;
            _guildEggStateReceived = true;
        }
        _guildEggActionPending = false;
        _guildEggReading = false;
        _guildEggStatus = status;
        GuildEggReplyRevision = unchecked(GuildEggReplyRevision + 1);
    }

    [Command]
    public void CmdRenameMinion(int number, string name)
    {
        PlayerGeneral g = GetComponent<PlayerGeneral>();
        PlayerStats st = GetComponent<PlayerStats>();
        if (st != null && g != null && g.ObjectHelper?.NotificationHandler != null
            && st.CommandRate("minion-rename", 2f, 128, false, false)) {
            g.ObjectHelper.NotificationHandler.RpcUpdateLocalizedWarningForKey(connectionToClient,
                "ui.ratelimit", 1f, "Too fast. Try again in a moment");
            return;
        }
        MinionSystem.Rename(st, number, name);
    }

    [Command]
    public void CmdMinionBook()
    {
        PlayerGeneral g = GetComponent<PlayerGeneral>();
        PlayerStats st = GetComponent<PlayerStats>();
        if (st != null && g != null && g.ObjectHelper?.NotificationHandler != null
            && st.CommandRate("minion-book", 0.75f, 128, false, false)) {
            g.ObjectHelper.NotificationHandler.RpcUpdateLocalizedWarningForKey(connectionToClient,
                "ui.ratelimit", 1f, "Too fast. Try again in a moment");
            return;
        }
        if (st != null && g != null && g.ObjectHelper?.NotificationHandler != null
            && st.CommandRate("minion-book-daily", 10f, 600, false, true)) {
            g.ObjectHelper.NotificationHandler.RpcUpdateLocalizedWarningForKey(connectionToClient,
                "ui.ratelimit.minion-book", 5f,
                "You can read the minion book again in a few minutes.");
            return;
        }
        StreamAccountSaveWithoutObjectState(
            MinionSystem.BookFromAccount(gameObject, st, SaveAccount, LoadAccount),
            TargetMinionBookPart);
    }

    [Command]
    public void CmdMinionBookClosed()
    {
        PlayerStats st = GetComponent<PlayerStats>();
        if (st != null) st.CommandRate("minion-book", 0f, 0);
        PlayerGeneral g = GetComponent<PlayerGeneral>();
        if (st != null && g != null && g.ObjectHelper != null)
            g.ObjectHelper.NotificationHandler.RpcRemoveLocalizedWarning(
                connectionToClient, "ui.ratelimit.minion-book");
    }

    [Command]
    public void CmdSetMinionsOut(int[] uids)
    {
        PlayerStats st = GetComponent<PlayerStats>();
        PlayerGeneral g = GetComponent<PlayerGeneral>();
        if (st != null && g != null && g.ObjectHelper?.NotificationHandler != null
            && st.CommandRate("minions-deploy", 1f, 128, false, false)) {
            g.ObjectHelper.NotificationHandler.RpcUpdateLocalizedWarningForKey(connectionToClient,
                "ui.ratelimit", 1f, "Too fast. Try again in a moment");
            return;
        }
        MinionSystem.SetActive(st, uids);
    }

    [Command]
    public void CmdCraftMinionCage()
    {
        PlayerGeneral g = GetComponent<PlayerGeneral>();
        PlayerStats st = GetComponent<PlayerStats>();
        if (st != null && g != null && g.ObjectHelper?.NotificationHandler != null
            && st.CommandRate("minion-cage", 1f, 128, false, false)) {
            g.ObjectHelper.NotificationHandler.RpcUpdateLocalizedWarningForKey(connectionToClient,
                "ui.ratelimit", 1f, "Too fast. Try again in a moment");
            return;
        }
        MinionSystem.CraftCage(st);
    }

    [Command]
    public void CmdCraftMinionCageOrder(int amount)
    {
    }

    [TargetRpc]
    public void TargetMinionCageOrderComplete(NetworkConnection target, string key)
    {
        NotificationManager n = GetComponent<PlayerGeneral>()?.ObjectHelper?.NotificationHandler;
        if (n != null) n.ShowLocalizedSuccessForKey(key,
            "Brenna finished the order. Bring the extra cages when you are ready.");
    }

    [Command]
    public void CmdCageMinion(int minionUid)
    {
        PlayerStats st = GetComponent<PlayerStats>();
        PlayerGeneral g = GetComponent<PlayerGeneral>();
        if (st != null && g != null && g.ObjectHelper?.NotificationHandler != null
            && st.CommandRate("minion-cage-use", 1f, 128, false, false)) {
            g.ObjectHelper.NotificationHandler.RpcUpdateLocalizedWarningForKey(connectionToClient,
                "ui.ratelimit", 1f, "Too fast. Try again in a moment");
            return;
        }
        MinionSystem.CageMinion(st, minionUid);
    }

    [Command]
    public void CmdOpenMinionCage(int itemUid)
    {
        PlayerStats stats = GetComponent<PlayerStats>();
        PlayerGeneral general = GetComponent<PlayerGeneral>();
        NotificationManager notices = general?.ObjectHelper?.NotificationHandler;
        if (stats != null && general != null && notices != null
            && stats.CommandRate("minion-cage-open", 1f, 128, false, false)) {
            notices.RpcUpdateLocalizedWarningForKey(connectionToClient, "ui.ratelimit", 1f,
                "Too fast. Try again in a moment");
            return;
        }
        MinionSystem.CaptureFromOpenedCage(stats, itemUid, notices);
    }

    [Command]
    public void CmdPlantMinionSeed(int itemUid)
    {
        if (!FeatureFlags.On(MINION_PLANT_FLAG)) return;
        PlayerStats stats = GetComponent<PlayerStats>();
        PlayerGeneral general = GetComponent<PlayerGeneral>();
        NotificationManager notices = general?.ObjectHelper?.NotificationHandler;
        if (stats?.AccountName == null || notices == null) return;
        if (stats.CommandRate("minion-seed", 1f, 128, false, false)) return;
        InventoryItem item = FindInventoryItem(stats, itemUid);
        if (item == null || item.itemId != MinionSystem.CARRIED_SEED_ID) return;
        MinionSystem.Captive rootless = MinionSeedPolicy.EffectiveCaptive(item);
        if (!MinionSeedPolicy.RootlessClone(rootless)) return;
        MinionSystem.Entry[] hiredAttempt = MinionSystem.All(stats);
        string plantError = MinionSeedPolicy.PlantPreflight(
            rootless, MinionSystem.CountHired(hiredAttempt),
            MinionSystem.CaptiveCap(hiredAttempt));
        if (plantError != null) {
            if (plantError != MinionSeedPolicy.ERR_ROSTER_FULL)
                general?.ObjectHelper?.CloseMinionSeedWindows(
                    connectionToClient, itemUid);
            notices.RpcUpdateLocalizedWarningForKey(connectionToClient,
                MinionSeedPolicy.EffectiveReasonKey(plantError), 1f,
                MinionSeedPolicy.EffectiveFallback(plantError));
            return;
        }
        StreamAccountSaveWithoutObjectState(delegate {
            MinionSystem.Entry[] hiredSet = MinionSystem.All(stats);
            byte[] refusedCompanions = CompanionPolicy.FilterHired(
                MinionSystem.GetLogbook(stats),
                MinionSystem.HiredUids(hiredSet));
            string error = MinionSeedPolicy.PlantPreflight(
                rootless, MinionSystem.CountHired(hiredSet),
                MinionSystem.CaptiveCap(hiredSet));
            if (error != null) return (error,
                MinionSeedPolicy.EffectiveReasonKey(error),
                MinionSeedPolicy.EffectiveFallback(error));
            ItemData baseItem = general.ItemDatabase
                .RequestItemByItemId(MinionSystem.SEED_BASE_ID);
            if (!baseItem.isItemInDB)
                return (MinionSeedPolicy.ERR_DEFINITION_MISSING,
                    "ui.minion-seed.definition",
                    "The Minion Seed definition is missing");
            int before = stats.GetItemAmount(MinionSystem.CARRIED_SEED_ID);
            // Consume first, then determine and store ownership in the same
            // serialized stream written by the save wrapper.
            InventoryItem source = stats.GetActualItemFromUniqueID(itemUid);
            if (source == null || source.itemId != MinionSystem.CARRIED_SEED_ID
                || stats.OpenCapacity() == 0
                || !stats.DebitItem(source, MinionSeedPolicy.APPROVED_AMOUNT,
                    general)) return (MinionSeedPolicy.ERR_CONSUME_FAILED,
                        "ui.minion-seed.consume",
                        "The transformation consumed nothing");
            (string err, MinionSystem.Captive result) =
                MinionSeedPolicy.TransformRootless(
                    source, stats.Username, hiredSet, plantAccount => {
                        // Keep at most three recent attempts. A seed can keep
                        // trying while its display window is open; new audit
                        // proof hashes must not grow the account document
                        // without bound.
                        string[] recent =
                            MinionSeedPolicy.RotateRecentPlantProofs(
                                plantAccount.minion_seed_plant_proofs,
                                source.uniqueID);
                        MinionSeedPolicy.RefusedPlantProofHex hex =
                            MinionSeedPolicy.ComposeRefusedPlantProofHex(
                                plantAccount.minion_seed_refused,
                                refusedCompanions, recent);
                        if (!hex.accepted) {
                            source.amount =
                                MinionSeedPolicy.APPROVED_AMOUNT;
                            return "minion_logbook";
                        }
                        plantAccount.minion_seed_refused = hex.value;
                        plantAccount.minion_seed_plant_proofs =
                            MinionSeedPolicy.RememberPlantProof(recent,
                                source.uniqueID);
                        return null;
                    },
                    (int uid, out string reason) =>
                        stats.AccountWriteInventoryItem(
                            base.gameObject, uid, exportingObjectState: false,
                            out reason));
            if (err != null) return (err,
                MinionSeedPolicy.EffectiveReasonKey(err),
                MinionSeedPolicy.EffectiveFallback(err));
            InventoryItem plantedItem = result.item;
            bool itemWriteFailed = !plantedItem.isItemStackable
                && plantedItem.uniqueID != 0
                && MinionSeedPolicy.ClaimsOwnedMinion(source, MinionSeedPolicy.CLAIM_AMBER);
            bool amounts = itemWriteFailed || !stats.AccountConservesItems(
                "minion_seed_plant", before, MinionSeedPolicy.ITEM_IDS, null, plantedItem,
                allowOperationTransfers: true);
            // An exported operation owns even a partial write. Return it until
            // the numeric export is missing, still open, or exactly accounted for.
            if (MinionSeedPolicy.ShouldClearFailedExport(amounts, stats.MinionSeedExportPresence())) stats.FinishMinionSeedExport();
            return (amounts
                ? MinionSeedPolicy.ConservationFailure(itemWriteFailed)
                : null,
                amounts
                ? MinionSeedPolicy.ConservationFailureReasonKey(result.id)
                : result.id ? "ui.minion-seed.planted" : "ui.minion-seed.exists",
                amounts
                ? MinionSeedPolicy.ConservationFallback(
                    MinionSeedPolicy.ConservationFailure(itemWriteFailed))
                : result.id ? "The Rootless Clone claims its first voice"
                : "This Minion Seed already speaks through your logbook");
        }, delegate (string error, string key, string fallback) {
            NotificationManager n = general?.ObjectHelper?.NotificationHandler;
            if (n == null) return;
            if (error == null || error == MinionSeedPolicy.ERR_PARTIAL_FAILURE) {
                (string reason, string[] args) =
                    MinionSeedPolicy.EffectiveReasonAndArgs(key, fallback);
                n.RpcDisplayStaticSuccessForLocalizedKey(ClientNotificationKey(reason),
                    ClientNotificationArgsJson(args));
                general?.ObjectHelper?.CloseMinionSeedWindows(
                    connectionToClient, itemUid);
            } else {
                (string reason, string[] args) =
                    MinionSeedPolicy.EffectiveReasonAndArgs(key, fallback);
                n.RpcUpdateLocalizedWarningForKey(connectionToClient,
                    reason, 5f, fallback, args);
            }
        });
    }

    [Command]
    public void CmdUseMinionTreat(int itemUid, int minionUid, int stat)
    {
        PlayerStats st = GetComponent<PlayerStats>();
        if (st != null && MinionSystem.UseTreat(st, itemUid, minionUid, stat,
                () => MinionSystem.TryTreatForLevel(GetComponent<PlayerInventory>(),
                    GetComponent<PlayerStats>(), GetComponent<PlayerQuests>(), gameObject),
                SaveAccount) != null) {
            TargetSoftSave();
            NotifyInventory();
        }
    }

    [Command]
    public void CmdCookTreat(int itemId, int attempts)
    {
        string kind = MinionSystem.TreatKind(itemId);
        StreamAccountSaveWithoutObjectState(delegate {
            string error = MinionSystem.CookTreat(gameObject, this, GetComponent<PlayerStats>(), itemId, attempts);
            return (error,
                error == null ? "ui.treat.cook-complete"
                : error == MinionSystem.ERR_INVENTORY_FULL ? "ui.treat.inventory-full" : "ui.treat.cook-failed");
        }, (error, key) => TargetMinionTreatCookResult(error, kind, key));
    }

    [Command]
    public void CmdEatWorkMeal(int itemUid)
    {
        PlayerGeneral general = GetComponent<PlayerGeneral>();
        PlayerStats stats = GetComponent<PlayerStats>();
        NotificationManager notices = general?.ObjectHelper?.NotificationHandler;
        if (stats != null && general != null && notices != null
            && stats.CommandRate("work-meal", 0.25f, 128, false, false)) {
            notices.RpcUpdateLocalizedWarningForKey(connectionToClient,
                "ui.ratelimit", 1f, "Too fast. Try again in a moment");
            return;
        }
        string reason = MinionWorkMealPolicy.ServerWorkplaceError(stats != null
            && Instancer.TryGetInstanceType(stats.sceneName, out var type) && type == InstType.Housing);
        if (reason != null) {
            notices.RpcUpdateLocalizedWarningForKey(connectionToClient,
                MinionWorkMealPolicy.FailureKey(reason), 2f,
                MinionWorkMealPolicy.FailureFallback(reason));
            return;
        }
        StreamAccountSaveWithoutObjectState(delegate {
            string error = MinionWorkMealPolicy.Validate(stats, itemUid);
            PotionData meal = error == null ? general.ItemDatabase?.RequestItemByItemId(
                stats.GetActualItemFromUniqueID(itemUid).itemId).data as PotionData : null;
            if (meal == null) return (error ?? MinionWorkMealPolicy.ERR_CONSUME_FAILED,
                "ui.minion.meal.unavailable", "The meal could not be read after the save barrier");
            int item = stats.GetActualItemFromUniqueID(itemUid).itemId;
            DateTime until = DateTime.UtcNow.AddSeconds(meal.workDurationSeconds);
            string[] expectedRefusals = MinionSystem.HiredUids(MinionSystem.All(stats));
            if (!stats.ModifyInventoryItem(InventoryAction.Remove, itemUid)) return (MinionWorkMealPolicy.ERR_CONSUME_FAILED,
                "ui.minion.meal.save-failed", "The meal could not be consumed before the guaranteed save");
            foreach (WorkMealAssignment assignment in MinionWorkMealPolicy.Preview(MinionSystem.All(stats), until)) {
                if (!MinionSystem.TrySetWorkMeal(stats, assignment.Uid, item, until,
                        out string mealError))
                    throw new InvalidOperationException("Minion work meal assignment failed: " + mealError);
            }
            string[] refused = CompanionPolicy.Uids(MinionSystem.GetLogbook(stats));
            if (!Enumerable.SequenceEqual(refused, expectedRefusals, StringComparer.Ordinal))
                throw new InvalidOperationException("A companion refusal changed during meal consumption");
            return (null, "ui.minion.meal.accepted", "The work meal is applied");
        }, delegate (string error, string key, string fallback) {
            if (error == null) notices.RpcShowLocalizedSuccessForKey(key, fallback);
            else notices.RpcUpdateLocalizedWarningForKey(connectionToClient,
                MinionWorkMealPolicy.FailureKey(error), 3f, fallback, null);
        });
    }

    /// <summary>Reads follow the book rate, not the minute-long save barrier.</summary>
    [TargetRpc]
    public void TargetMinionBook(NetworkConnection target, string json)
    {
        MinionBookGate g = GetComponent<MinionBookGate>();
        if (g == null) g = gameObject.AddComponent<MinionBookGate>();
        ((MinionBookUI)g).Show(json);
        NotificationManager notices = GetComponent<PlayerGeneral>()?.ObjectHelper?.NotificationHandler;
        if (notices != null) notices.RpcRemoveLocalizedWarning(connectionToClient, "ui.ratelimit.minion-book");
    }

    // The receiving client rebuilds the whole atomic string only after a
    // contiguous transfer. Mirror's byte cap is documented as > 64 KiB and
    // below 2 GiB. Book limits must be below that absolute cap; do not assume
    // a host MirrorTransport's configurable cap.
    [TargetRpc]
    public void TargetMinionBookPart(NetworkConnection target, int part, int parts, string text)
    {
        MinionBookGate g = GetComponent<MinionBookGate>();
        if (g == null) g = gameObject.AddComponent<MinionBookGate>();
        ((MinionBookUI)g).AcceptPart(part, parts, text);
    }

    public bool SmithingServerOn { get; private set; }
    public bool OrePiecesOn => PlayerGeneral != null && PlayerGeneral.FeatureOn("smith_ore_pieces_v1");
    public int SmithingLevel { get; private set; }
    internal PlayerGeneral SmithingOwner => PlayerGeneral;
    public event Action SmithingStateChanged;

    [TargetRpc]
    public void TargetSmithingState(NetworkConnection target, bool on, int smithingLevel)
    {
        SetSmithingState(on, smithingLevel);
    }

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

    [Command]
    public void CmdSetBossJewelBoost(int uid, bool enabled)
    {
        PlayerGeneral g = GetComponent<PlayerGeneral>();
        PlayerStats st = GetComponent<PlayerStats>();
        if (st != null && g != null && g.ObjectHelper?.NotificationHandler != null && st.CommandRate("jewel-boost", 0.75f, 128, false, false)) {
            g.ObjectHelper.NotificationHandler.RpcUpdateLocalizedWarningForKey(connectionToClient,
                "ui.ratelimit", 1f, "Too fast. Try again in a moment");
            return;
        }
        if (MinionSystem.SetBossJewelBoost(st, uid, enabled)) {
            TargetSoftSave();
            TargetInventoryUpdate();
        }
    }

    /// <summary>Unbind the per-character Master Bond summon from this account.</summary>
    [Command]
    public void CmdUnbindMinion(int uid)
    {
        MinionSystem.Unbind(GetComponent<PlayerStats>(), uid);
    }

    [Command]
    public void CmdBreakMinionSeed(int uid)
    {
        NotificationManager notices = GetComponent<PlayerGeneral>()?.ObjectHelper?.NotificationHandler;
        PlayerStats st = GetComponent<PlayerStats>();
        if (notices != null && st != null && st.CommandRate("broken-minion-seed", 1f, 128, false, false))
        {
            notices.RpcUpdateLocalizedWarningForKey(connectionToClient, "ui.ratelimit", 1f, "Too fast. Try again in a moment");
            return;
        }
        if (MinionSystem.BreakSeed(st, uid)) TargetInventoryUpdate();
    }

    [Command]
    public void CmdInfuseMinion(int uid, int draught)
    {
        NotificationManager notices = GetComponent<PlayerGeneral>()?.ObjectHelper?.NotificationHandler;
        PlayerStats st = GetComponent<PlayerStats>();
        if (notices != null && st != null && st.CommandRate("spirit-draught", 1f, 128, false, false)) {
            notices.RpcUpdateLocalizedWarningForKey(connectionToClient, "ui.ratelimit", 1f, "Too fast. Try again in a moment");
            return;
        }
        if (MinionSystem.InfuseName(st, uid, draught)) TargetInventoryUpdate();
    }

    [Command]
    public void CmdCookStock(int recipeId, int attempts, int firstMaterial, int secondMaterial)
    {
        PlayerGeneral g = GetComponent<PlayerGeneral>();
        PlayerStats st = GetComponent<PlayerStats>();
        if (st != null && g != null && g.ObjectHelper?.NotificationHandler != null && st.CommandRate("cook-stock", 1f, 128, false, false)) {
            g.ObjectHelper.NotificationHandler.RpcUpdateLocalizedWarningForKey(connectionToClient, "ui.ratelimit", 1f, "Too fast. Try again in a moment");
            return;
        }
        MinionSystem.Cook(st, recipeId, attempts, st.ScaleGoldDelta(-50L), n => NotifyGoldChange(null, n), filters => ReceiveFilterResult(null, filters), firstMaterial, secondMaterial);
    }

    [Command]
    public void CmdCookDraught(int recipeId, int attempts, int stock, int herb)
    {
        PlayerGeneral g = GetComponent<PlayerGeneral>();
        PlayerStats st = GetComponent<PlayerStats>();
        if (st != null && g != null && g.ObjectHelper?.NotificationHandler != null && st.CommandRate("spirit-cook", 1f, 128, false, false)) {
            g.ObjectHelper.NotificationHandler.RpcUpdateLocalizedWarningForKey(connectionToClient, "ui.ratelimit", 1f, "Too fast. Try again in a moment");
            return;
        }
        MinionSystem.CookDraught(st, recipeId, attempts, stock, herb);
    }

    [Command]
    public void CmdCarryMinion(int carryUid, int bankUid)
    {
        PlayerGeneral g = GetComponent<PlayerGeneral>();
        if (g == null) return;
        PlayerStats accountOwner = SharedAccountStats;
        PlayerStats store = BankStats;
        bool same = accountOwner != null && store != null
            && ReferenceEquals(accountOwner, store);
        // Debit the authoritative save account and operate on the bank stats
        // object that actually owns both rosters. Direct single-character
        // saves still use the local stats section.
        if (MinionCarryPolicy.RosterOwner(same, accountOwner != null,
                base.isLocalPlayer) == MinionCarryPolicy.USE_BANK) {
            StreamAccountSaveWithoutObjectState(delegate {
                (bool accepted, string message) =
                    MinionCarryPolicy.TransferRoster(accountOwner, this);
                return accepted
                    ? (null, "ui.minion.carry.accepted", message)
                    : ("refused", "ui.minion.carry.refused",
                        "The companions remain assigned to their current home");
            }, (error, key, fallback) =>
                g.ObjectHelper?.NotificationHandler?.RpcUpdateLocalizedWarningForKey(
                    connectionToClient, key, 4f, fallback));
            return;
        }
        if (!MinionCarryPolicy.DirectOwnerAvailable(same, false))
            return;
        PlayerStats st = accountOwner ?? store;
        if (MinionSystem.MoveBagToBank(store, st, carryUid, bankUid))
        { TargetSoftSave(); TargetInventoryUpdate(); }
    }

    private static InventoryItem FindInventoryItem(PlayerStats stats, int uid)
    {
        if (stats?.Inventory?.InventoryItems == null) return null;
        return stats.Inventory.InventoryItems.Find(member => member != null && member.uniqueID == uid);
    }

#region Death protection storage
    public const int ENCHANT_NOTHING_HAPPENED= -1;

    private static readonly Item Level100Gear = new Item(100, 0);
#endregion

#region Boss keys

    public static readonly int[] KIT_BAND_TIERS = { 1, 4, 7 };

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
    public static System.Func<int> FrameNow;
    private int _lastOfferRevision;
    public const float TradeAnswerTimeoutSeconds = 6f;
    public static System.Func<float> TradeAnswerClock;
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

    [TargetRpc]
    private void TargetBankMoveResult(NetworkConnection target, int oper, int itemUID, int itemId,
        bool accepted, string reasonKey)
    {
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
