using System.Collections.Generic;

/// <summary>
/// Reads a saved loadout against what the local player holds: which saved items are worn or in
/// the bag, which sit in the bank and which are gone.
/// </summary>
public static class ArmoryEquipmentAdapter
{
    /// <summary>
    /// Saved counts the saved items not at hand (Bank, Missing and the ones not yet found while
    /// the bank is unverified). Bank items can be equipped only with Platinum VIP (Remote);
    /// without it the set is TownOnly.
    /// </summary>
    public struct Availability
    {
        public int Saved;
        public int Bank;
        public int Missing;
        public bool Unverified;
        public bool Platinum;
        public bool Remote;
        public bool TownOnly;
        public string Text;
        public string BankText;
    }

    public static bool HasSaved(ArmoryLoadoutSlot slot)
    {
        if (slot?.itemUids == null) return false;
        foreach (int uid in slot.itemUids)
            if (uid > 0) return true;
        return false;
    }

    public static Availability Inspect(ArmoryLoadoutSlot slot, ObjectHelper helper, bool bankVerified, bool checkingBank)
    {
        var result = new Availability { Text = string.Empty, BankText = string.Empty };
        if (slot?.itemUids == null) return result;
        PlayerGeneral local = ArmoryIconHelper.FindLocalPlayer(helper);
        int unknown = 0;
        for (int i = 0; i < slot.itemUids.Length && i < ArmoryConstants.GEAR_SLOT_COUNT; i++)
        {
            if (slot.itemUids[i] <= 0) continue;
            ItemLocationTag location = ArmoryUidResolver.ResolveItemLocation(local, slot.itemUids[i]);
            if (location == ItemLocationTag.Bank) result.Bank++;
            else if (location == ItemLocationTag.Missing)
            {
                if (bankVerified) result.Missing++;
                else unknown++;
            }
        }
        result.Unverified = unknown > 0;
        result.Saved = result.Bank + result.Missing + unknown;
        result.Platinum = ArmoryUidResolver.IsPlatinumVip(local);
        result.Remote = result.Bank > 0 && result.Platinum;
        result.TownOnly = result.Bank > 0 && !result.Platinum;
        result.BankText = string.Format(L("ui.armory.bank.count", "{0} in bank"), result.Bank);
        result.Text = result.Unverified
                ? (checkingBank ? L("ui.armory.bank.checking", "Checking bank...") : L("ui.armory.bank.unverified", "Bank not verified"))
            : result.Missing > 0 ? string.Format(L("ui.armory.missing.count", "{0} missing"), result.Missing)
            : result.Bank > 0 ? result.BankText
            : L("ui.armory.ready", "Ready");
        return result;
    }

    /// <summary>
    /// The item saved in gear slot index: the player's own copy when found, else the copy kept in
    /// the slot's snapshot. Null for an empty slot.
    /// </summary>
    public static InventoryItem Resolve(ArmoryLoadoutSlot slot, int index, ObjectHelper helper)
    {
        if (slot?.itemUids == null || index < 0 || index >= slot.itemUids.Length || slot.itemUids[index] <= 0) return null;
        InventoryItem own = ArmoryUidResolver.ResolvePlayerItemByUid(ArmoryIconHelper.FindLocalPlayer(helper), slot.itemUids[index]);
        if (own != null) return own;
        if (slot.itemMetadata == null) return null;
        foreach (ArmorySnapshotItem item in slot.itemMetadata)
        {
            if (item == null || item.slotIndex != index || item.itemId <= 0) continue;
            return new InventoryItem(item.itemId, slot.itemUids[index], BuildViewerDecorationHelper.ParseMods(item.itemMods),
                item.itemUpgrade, 100, item.itemEnchants, item.itemQuality, item.itemElemental, item.itemMetaData ?? string.Empty);
        }
        return null;
    }

    /// <summary>What the local player wears now, or null without a local player.</summary>
    public static List<InventoryItem> Worn(ObjectHelper helper)
    {
        PlayerGeneral local = ArmoryIconHelper.FindLocalPlayer(helper);
        return local?.PlayerInventory?.Inventory?.EquippedList;
    }

    private static string L(string key, string fallback) => ArmoryLocalizationHelper.LocalizeWithFallback(key, fallback);
}
