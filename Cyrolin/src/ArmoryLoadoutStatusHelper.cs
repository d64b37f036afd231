/*
 * Works out which Armory loadout slots can still be equipped by checking each slot's item uids
 * against the local player's bags, equipment and bank. RevalidateLoadoutStatuses rewrites each
 * slot's status and fills the shared LoadoutBankItemCounts table. GetLoadoutBankItemCount reads
 * that table, so it reports only what the last revalidation found. The caller's callback runs only
 * when a status or a bank count has changed.
 */
using System.Collections.Generic;

/// <summary>
/// Centralizes loadout slot availability checks.
/// </summary>
public static class ArmoryLoadoutStatusHelper
{
    /// <summary>Number of loadout items held in the bank (Platinum VIP remote equip support).</summary>
    public static int GetLoadoutBankItemCount(int slotIndex)
    {
        if (slotIndex < 0)
        {
            return 0;
        }

        // A slot index that the last revalidation did not record reads as 0.
        return LoadoutBankItemCounts.TryGetValue(slotIndex, out int count) ? count : 0;
    }

    /// <summary>
    /// Re-checks every loadout slot against the live character inventory.
    /// </summary>
    public static void RevalidateLoadoutStatuses(System.Action onStatusesChanged)
    {
        PlayerGeneral local = ArmoryIconHelper.FindLocalPlayer(ObjectHelper.Current);

        if (local == null || local.armoryData == null || local.armoryData.slots == null ||
            local.PlayerInventory == null || local.PlayerInventory.Inventory == null)
        {
            // When the player or inventory cannot be found, stale counts are dropped without
            // invoking the callback.
            LoadoutBankItemCounts.Clear();
            return;
        }

        Inventory inventory = local.PlayerInventory.Inventory;
        HashSet<int> bagUids = new HashSet<int>();
        HashSet<int> bankUids = new HashSet<int>();
        ArmoryUidResolver.AddAvailableUids(bagUids, inventory.EquippedList);
        ArmoryUidResolver.AddAvailableUids(bagUids, inventory.InventoryList);
        ArmoryUidResolver.AddAvailableUids(bankUids, inventory.BankList);

        // The old counts are copied before clearing so each slot's new bank count can be compared
        // with its last value.
        Dictionary<int, int> previousBankCounts = new Dictionary<int, int>(LoadoutBankItemCounts);
        LoadoutBankItemCounts.Clear();

        bool statusChanged = false;
        bool platinumVip = ArmoryUidResolver.IsPlatinumVip(local);

        for (int i = 0; i < local.armoryData.slots.Count; i++)
        {
            ArmoryLoadoutSlot slot = local.armoryData.slots[i];

            if (slot == null || !slot.isUnlocked)
            {
                // Locked, empty or uid-less slots are stored as 0 without a comparison, so they
                // never raise the change callback by themselves.
                LoadoutBankItemCounts[i] = 0;
                continue;
            }

            if (slot.status == ArmorySlotStatus.Empty || slot.itemUids == null)
            {
                LoadoutBankItemCounts[i] = 0;
                continue;
            }

            ArmorySlotStatus derivedStatus = ArmorySlotStatus.Ready;
            int bankCount = 0;

            for (int j = 0; j < slot.itemUids.Length; j++)
            {
                int uid = slot.itemUids[j];

                // Uids of zero or less mark unused positions. Items already in the bags or
                // equipped never make a slot outdated.
                if (uid <= 0 || bagUids.Contains(uid))
                {
                    continue;
                }

                // Example: uids [0, 12, 30] with 12 in the bag and 30 in the bank give a bank
                // count of 1. The slot is Ready for a Platinum VIP and Outdated otherwise. A uid
                // found in neither place makes the slot Outdated in both cases.
                if (bankUids.Contains(uid))
                {
                    bankCount++;
                    if (!platinumVip)
                    {
                        derivedStatus = ArmorySlotStatus.Outdated;
                    }

                    continue;
                }

                derivedStatus = ArmorySlotStatus.Outdated;
            }

            LoadoutBankItemCounts[i] = bankCount;

            int prevBank = previousBankCounts.TryGetValue(i, out var pb) ? pb : 0;
            if (prevBank != bankCount)
            {
                statusChanged = true;
            }

            if (slot.status != derivedStatus)
            {
                slot.status = derivedStatus;
                statusChanged = true;
            }
        }

        if (statusChanged)
        {
            onStatusesChanged?.Invoke();
        }
    }

    /// <summary>
    /// Shared static table keyed by slot index; RevalidateLoadoutStatuses rebuilds it on each run.
    /// </summary>
    public static readonly Dictionary<int, int> LoadoutBankItemCounts = new Dictionary<int, int>();
}
