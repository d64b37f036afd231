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

public partial class PlayerInventory : NetworkBehaviour
{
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
}
