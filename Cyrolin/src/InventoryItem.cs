using System;
using System.Collections.Generic;

// the containers that hold the individual types of contents that would be stored in an inventory.
// they also store more detailed information about the items, such as the enchantments on it, etc.
[Serializable]
public class InventoryItem {
    public int itemID;
    public int itemUniqueID;
    public List<int> itemMods = null;         // Keeping track of item mods
    public int itemUpgrade;   // item upgrade level
    public int itemDurability;
    public int enchants;          // item enchantments
    public int quality;           // item quality
    public int elemental;

    /// <summary>
    /// Not serialized, so this flag reads false after loading.
    /// </summary>
    [NonSerialized]
    public bool unknownSellPrice;

    public string meta_data = string.Empty;

    public InventoryItem() {
        // The default constructor leaves itemID at -1 rather than 0.
        itemID = -1;
    }

    public InventoryItem(int itemID, int itemUniqueID, List<int> itemMods, int itemUpgrade, int itemDurability, int enchants, int quality, int elemental, string meta_data) {
        this.itemID = itemID;
        this.itemUniqueID = itemUniqueID;
        // The list is stored by reference, so later changes by the caller show up here.
        this.itemMods = itemMods;
        this.itemUpgrade = itemUpgrade;
        this.itemDurability = itemDurability;
        this.enchants = enchants;
        this.quality = quality;
        this.elemental = elemental;
        this.meta_data = meta_data;
    }
    /// <summary>
    /// Reads the seed only from itemID and meta_data.
    /// </summary>
    public Item.MinionSeedData ReadMinionSeed() {
        return Item.ReadMinionSeed(itemID, meta_data);
    }
}
